/*
 * Agent entry point: reads its string parameters, falls back to defaults (port 161, community
 * "public", version 2, encryption "Default"), and hands everything to
 * SNMPAgentFuncs.getSNMPInformation, which fills and returns the same Result. A missing ip or
 * condition returns NO_ARGUMENTS at once. Any other exception becomes CRITICAL with an
 * "unknownInitErr" value. Every result past that early return gets a final "summary" value
 * carrying its state.
 */
using System;

using log4net;

using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

using static QuaneVex.DataTypes.Agents.ResultState;
using static System.Int32;
using static System.String;

namespace QuaneVex.Agents.SNMPAgent
{
    /// <summary>
    /// Agent to get SNMP information
    /// </summary>
    [Agent("SNMPAgent", "F92A57AE-EAC7-4d16-96CF-C2BE465CFD26", true, Author = "Jane,John", Version = "1.0.511.0", CreateDate = "09.04.2015", Category = "Network")]
    public class SNMPAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SNMPAgent));

        /// <summary>
        /// SNMPAgentFuncs holds only static fields, so one instance per agent can serve every
        /// execute call.
        /// </summary>
        private SNMPAgentFuncs funcs = new SNMPAgentFuncs();

        /// <summary>
        /// Initializes the agent and gets the SNMP information
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            // Returns before the "summary" value is added, so NO_ARGUMENTS results carry none.
            if (no_arguments())
            {
                result.State = NO_ARGUMENTS;
                return result;
            }

            // The v3 fields keep these defaults unless version is exactly 3. getSNMPInformation
            // still sends any version other than 1 or 2 down its v3 path, where an empty username
            // becomes CRITICAL.
            int    port               = 161;
            string authentication     = string.Empty;
            string privatephrase      = string.Empty;
            string phrase             = string.Empty;
            string community          = "public";
            string securityMode       = string.Empty;
            string username           = string.Empty;
            string encryption         = "Default";
            string targetAddress      = string.Empty;
            int    version            = 2;
            string oid                = string.Empty;
            bool   multipleOids       = false;

            try
            {
                // Parse failures here are swallowed. For example, multipleOids = "yes" makes
                // bool.Parse throw, which leaves multipleOids false and oid empty, because oid is
                // read after the parse.
                try
                {
                    if (!isParameterEmpty("multipleOids"))
                    {
                        multipleOids = bool.Parse(Parameter["multipleOids"]);
                    }

                    // In multi-OID mode the OIDs come from the bracketed parts of condition
                    // instead.
                    if (!multipleOids)
                    {
                        if (!isParameterEmpty("oid"))
                        {
                            oid = Parameter["oid"];
                        }
                    }
                }
                catch
                {
                }

                // Non-empty here, since no_arguments has already checked it.
                string condition = Parameter["condition"];

                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }

                if (!isParameterEmpty("port"))
                {
                    // Parse is Int32.Parse; a value such as "abc" throws into the outer catch, and
                    // the whole run reports "Could not initialize".
                    port = Parse(Parameter["port"]);
                }

                string successMessage = string.Empty;
                if (!isParameterEmpty("successMessage"))
                {
                    successMessage = Parameter["successMessage"];
                }

                string errorMessage = string.Empty;
                if (!isParameterEmpty("errorMessage"))
                {
                    errorMessage = Parameter["errorMessage"];
                }

                targetAddress = Parameter["ip"];

                if (!isParameterEmpty("version"))
                {
                    version = Parse(Parameter["version"]);
                }

                // Exceptions while reading the v3 parameters are swallowed, keeping whatever
                // defaults remain.
                try
                {
                    if (version == 3)
                    {
                        if (!isParameterEmpty("securityMode"))
                        {
                            securityMode = Parameter["securityMode"];
                        }

                        if (!isParameterEmpty("username"))
                        {
                            username = Parameter["username"];
                        }

                        if (!isParameterEmpty("authentication"))
                        {
                            authentication = Parameter["authentication"];
                        }

                        if (!isParameterEmpty("phrase"))
                        {
                            phrase = Parameter["phrase"];
                        }

                        if (!isParameterEmpty("privatephrase"))
                        {
                            privatephrase = Parameter["privatephrase"];
                        }

                        if (!isParameterEmpty("encryption"))
                        {
                            encryption = Parameter["encryption"];
                        }
                    }
                }
                catch (System.Exception)
                {
                }

                // The call returns the Result it was given, now holding the state, the values and
                // the accumulated message.
                result = funcs.getSNMPInformation(
                    port,
                    oid,
                    community,
                    targetAddress,
                    condition,
                    version,
                    successMessage,
                    errorMessage,
                    username,
                    authentication,
                    phrase,
                    privatephrase,
                    securityMode,
                    encryption,
                    multipleOids,
                    result);
            }
            catch (Exception e)
            {
                log4.Error("Could not initialize", e);
                result.Message = "Could not initialize" + Environment.NewLine;
                result.State = CRITICAL;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }
            // Runs after the catch too, so a CRITICAL initialization failure still gets its
            // "summary".
            ResultValue resultValue = new ResultValue(result.State);
            result.addValue("summary", resultValue);

            return result;
        }

        /// <summary>
        /// Checks if parameter IP or condition are empty
        /// </summary>
        /// <returns></returns>
        public bool no_arguments()
        {
            // Either parameter missing is enough to stop execute before any SNMP work.
            return isParameterEmpty("ip") || isParameterEmpty("condition");
        }
    }

}
