/*
 * Runs one check per execute call: it reads connection settings from the agent's Parameter
 * collection, opens a SensorDB store keyed by the agent's type name and Guid, and passes
 * everything to ExchangeCVEFuncs.getExchangeCVEResult. The Result that call returns replaces the
 * initial one. Missing required settings end the run early with an Error result, and any exception
 * thrown inside the try block turns the result into a Warning. Except on the early Error return, a
 * "summary" value mirroring the final state is added before returning.
 */
using log4net;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using System;

namespace QuaneVex.Agents.ExchangeCVEHealthAgent
{
    // Attribute values can only be strings!
    [Agent("ExchangeCVEHealthAgent",
        // A unique guid to identify this agent.
        "0AB3C1A9-4EA6-425E-90C0-2C1DC8163A0F",
        // False because we want a software and not a hardware agent.
        false, // This is the standard for pure software agents
                            // Optional, Author of this agent.

        Author =
            "Jane Doe",
        // Optional, current Version of this agent.
        Version = "6.0.0.0",
        CreateDate = "08.10.2022",
        Category = "Email")]

    public class ExchangeCVEHealthAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private readonly ExchangeCVEFuncs funcs = new ExchangeCVEFuncs();
        private SensorDB db;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(ExchangeCVEHealthAgent));

        public override Result execute()
        {

            Result overallResult = new Result("main", 100, Guid);

            // Main part of the Agent
            // Define parameters and check for null values

            try
            {
                // The method returns here with Error state, so this path never gets the "summary"
                // value that is added at the end.
                if (no_arguments())
                {
                    overallResult.State = ResultState.Error;
                    return overallResult;
                }

                String username = String.Empty;
                String password = String.Empty;
                String domain = String.Empty;

                if (!isParameterEmpty("password")) password = Parameter["password"];
                if (!isParameterEmpty("username")) username = Parameter["username"];
                if (!isParameterEmpty("domain")) domain = Parameter["domain"];

                String server = String.Empty;

                // For these optional settings, an exception while reading the value is swallowed,
                // so the default assigned just above stays in place.
                try
                {
                    if (!isParameterEmpty("server")) server = Parameter["server"];
                }
                catch (Exception) { }

                String authMethod = "Kerberos";

                try
                {
                    if (!isParameterEmpty("authMethod")) authMethod = Parameter["authMethod"];
                }
                catch (Exception) { }

                // CVE numbers that are to be ignored by the check

                String ignoredCVEs = String.Empty;

                try
                {
                    if (!isParameterEmpty("ignoredCVEs")) ignoredCVEs = Parameter["ignoredCVEs"];
                }
                catch (Exception) { }

                // A new SensorDB is created on every call and stored in the db field.
                db = new SensorDB(GetType().Name, Guid);

                // The result passed in is replaced by the one this call returns, so the returned
                // state is what the summary reports.
                overallResult = funcs.getExchangeCVEResult(
                    Interval,
                    Guid,
                    username,
                    password,
                    domain,
                    server,
                    authMethod,
                    ignoredCVEs,
                    ContainerLink,
                    db,
                    overallResult
                    );

            }

            catch (Exception e)
            {
                log4.Error("Exchange CVE scan execute", e);
                // Any failure after the argument check becomes a Warning rather than an Error and
                // is marked with a fixed unknownInitErr value.
                overallResult.State = ResultState.Warning;
                overallResult.addValue("unknownInitErr", new ResultValue(ResultState.Warning));
                overallResult.Message = "--ERROR: An unknown error occured during the initialisation of our Exchange CVE check";
            }

            ResultValue overallState = new ResultValue(overallResult.State);
            overallResult.addValue("summary", overallState);
            return overallResult;
        }



        /// <summary>
        /// True when at least one of the four required parameters is empty; server and ignoredCVEs
        /// are not required.
        /// </summary>
        public bool no_arguments()
        {
            return (isParameterEmpty("username") ||
                isParameterEmpty("password") ||
                isParameterEmpty("domain") ||
                isParameterEmpty("authMethod")
                );
        }

    }

}
