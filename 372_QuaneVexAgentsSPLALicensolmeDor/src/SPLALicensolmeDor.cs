/*
 * Serves as the agent entry point: it reads optional credential and flag parameters and hands them
 * to a long-lived SPLALicenseFuncs instance, which runs the licence check and fills the result.
 * After that call, or after any failure during setup, a summary value carrying the final state is
 * added.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;

namespace QuaneVex.Agents.SPLALicensolmeDor
{
    [Agent("SPLALicensolmeDor", "5658C298-4567-48E7-A650-13FA6657AB7C", true, Version = "1.0", CreateDate = "17.01.2017", Author = "Alex Example", Category = "Operating System")]
    public class SPLALicensolmeDor : GenericAgent

    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SPLALicensolmeDor));

        /// <summary>
        /// Held for the agent's lifetime, so the helper's empty-output counter carries across
        /// executions.
        /// </summary>
        private SPLALicenseFuncs funcs = new SPLALicenseFuncs();

        public SPLALicensolmeDor()
            : base()
        {
        }

        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            try
            {

                // Missing parameters stay empty strings; the helper sends credentials only when
                // all three are set.
                string username = string.Empty;
                string password = string.Empty;
                string domain = string.Empty;

                if (!base.isParameterEmpty("username")) {
                    username = base.Parameter["username"];
                }

                if (!base.isParameterEmpty("password"))
                {
                    password = base.Parameter["password"];
                }

                if (!base.isParameterEmpty("domain"))
                {
                    domain = base.Parameter["domain"];
                }

                bool ignoreTSExpire = false;


                try
                {
                    // bool.TryParse leaves ignoreTSExpire false for any text other than "true" or
                    // "false" (in any case).
                    if (!base.isParameterEmpty("ignoreTSExpire"))
                    {
                        bool.TryParse(base.Parameter["ignoreTSExpire"], out ignoreTSExpire);
                    }
                }
                catch (Exception) { }


                result = funcs.getSPLALicenseInformation(username, password, domain, ignoreTSExpire, base.ContainerLink, this.Guid, result);
            }
            catch (Exception ex)
            {
                log4.Debug("SPLALicensolmeDor, execute", ex);
                result.State = ResultState.Unknown;
                result.Message = "--Unknown error occured during the initialisation of our SPLA License check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
            }

            // The string form is used only for the debug log.
            string rsmMsg = result.ToString();

            log4.Debug("SPLA RSM: " + rsmMsg);

            // The summary value mirrors the final state and is added on both the success and the
            // failure paths.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }
    }
}
