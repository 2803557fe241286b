/*
 * Exposes the printer alarm check as an agent. execute reads the host and options from Parameter,
 * delegates to one PrinterAlarmFuncs instance and appends a summary value carrying the final
 * state. getRemoteData supplies descriptions for the training-level names that problemLevel may
 * list.
 */
using System;
using log4net;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.PrinterAlarmStatusAgent
{
    [Agent("PrinterAlarmStatusAgent", "3D8D72B8-8698-4f58-B487-B9197A4934EA", false, Author = "Alex Sample", Version = "1.0.0.367", CreateDate = "05.12.2011", Category = "Network")]
    public class PrinterAlarmStatusAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PrinterAlarmStatusAgent));

        /// <summary>
        /// Held as a field so its cached last result carries over between execute calls on this
        /// agent object.
        /// </summary>
        PrinterAlarmFuncs funcs = new PrinterAlarmFuncs();
        public override Result execute()
        {
            Result res = new Result("main", 100, Guid);
            //Check for right paramers
            if (no_arguments())
            {
                res.State = ResultState.Unknown;
                return res;
            }

            try
            {
                string ip = Parameter["ip"];
                string problemLevel = string.Empty;
                bool offlineTimer = true;
                bool deviceCheckEnabled = true;
                string community = "public";

                if (!isParameterEmpty("problemLevel")) { problemLevel = Parameter["problemLevel"]; }
                // bool.TryParse sets its output to false when parsing fails, so a value such as
                // "yes" turns the option off instead of keeping the default true.
                if (!isParameterEmpty("offlineTimer")) { bool.TryParse(Parameter["offlineTimer"], out offlineTimer); }
                if (isParameterEmpty("addGlobalStatus")) { deviceCheckEnabled = true; }
                else { bool.TryParse(Parameter["addGlobalStatus"], out deviceCheckEnabled); }

                try
                {
                    if (!isParameterEmpty("community")) { community = Parameter["community"]; }
                }
                catch { }

                // Any exception escaping the check lands in the catch below and replaces the
                // message with a generic Critical error.
                res = funcs.getPrinterAlarmInfo(ip, deviceCheckEnabled, problemLevel, offlineTimer,community, res);

            }
            catch (Exception e)
            {
                log4.Error("PrinterAlarms funcs execute", e);
                res.Message = "Unknown error occured during the initialisation of our printer alarm check";
                res.State = ResultState.Critical;
                res.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // Added on every path except the missing-ip return, and always mirrors the final
            // state.
            ResultValue summary = new ResultValue(res.State);
            res.addValue("summary", summary);
            return res;
        }

        private bool no_arguments()
        {
            return isParameterEmpty("ip");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {

                // Keys are AlertTrainingLevel names, the same strings checkAlerts compares against
                // the chosen levels.
                data.addValue("Untrained" , "Can be solved by everyone");
                data.addValue("Trained", "Can be solved only by trained personal");
                data.addValue("FieldService" , "Can be solved only by field service");
                data.addValue("Manufacturer", "Can be solved only by the manufacturer");
                data.addValue("Unknown" , "No information");
                data.addValue("Other" , "No detailed information specified");

            }
            catch (Exception ex)
            {
            }

            return data;
        }
    }
}
