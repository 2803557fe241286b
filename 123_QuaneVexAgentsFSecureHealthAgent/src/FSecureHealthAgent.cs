/*
 * Runs the F-Secure health check as an agent. It reads the optional firewallcheck and
 * minDaysSinceLicenseExpiration parameters and hands one Result to FSecureHealthFuncs, which fills
 * that same object in place. It then appends a summary value that mirrors the final state, so any
 * exception that escapes the check ends up as an error result rather than propagating.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.FSecureHealthAgent
{
    [Agent("FSecureHealthAgent", "0F639021-6E14-4DFD-9A4C-FEDFF572EDF5", true, Author = "Jane Doe",
        Version = "1.0", CreateDate = "17.02.2014", Category = "Operating System")]
    public class FSecureHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FSecureHealthAgent));

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            try
            {
                // Check for firewall
                bool firewallCheck = false;
                if (!isParameterEmpty("firewallcheck"))
                {
                    // bool.TryParse accepts only "true" or "false" in any letter case; any other
                    // text leaves firewallCheck false.
                    bool.TryParse(Parameter["firewallcheck"], out firewallCheck);
                }

                // Defaults to 20, but int.TryParse writes 0 when parsing fails, so a value such as
                // "abc" gives 0, and then only licenses with negative days left count as errors.
                int minDaysSinceLicenseExpiration = 20;
                if (!isParameterEmpty("minDaysSinceLicenseExpiration"))
                {
                    int.TryParse(Parameter["minDaysSinceLicenseExpiration"], out minDaysSinceLicenseExpiration);
                }


                FSecureHealthFuncs fshf = new FSecureHealthFuncs();
                // The return value is ignored because getFSecureState changes and returns the same
                // Result instance.
                fshf.getFSecureState(result, firewallCheck, minDaysSinceLicenseExpiration);
            }
            catch (Exception ex)
            {
                log4.Error("Unknown Error occured." + Environment.NewLine + ex.Message, ex);
                result.Message = "Unknown Error occured.";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }

            // This runs after the catch, so the summary always reflects the final state, including
            // the error path.
            ResultValue valueOverall = new ResultValue(result.State);
            result.addValue("summary", valueOverall);
            log4.Debug("ResultValue: " + result.ToString());
            return result;
        }
    }
}
