/*
 * Runs the UPS health check: reads the optional parameters, passes them to
 * UPSManHealthFuncs.getUPSHealth, and appends a summary entry that mirrors the final state.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using log4net;

namespace QuaneVex.Agents.UPSHealthOverUPSManAgent
{
    [QuaneVex.DataTypes.Agents.Agent("UPSHealthOverUPSManAgent", "FF79C33E-38BB-48b1-B39F-23314553FBDB", true, Author = "Max Example", Version = "1.0.511.0", CreateDate = "12.02.2013", Category = "Network")]
    public class UPSHealthOverUPSManAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UPSHealthOverUPSManAgent));
        /// <summary>
        /// A single helper per agent instance, reused by every execute call.
        /// </summary>
        private UPSManHealthFuncs funcs = new UPSManHealthFuncs();
        public UPSHealthOverUPSManAgent()
        {
        }

        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            try
            {
                bool ignoreAlarms = false;
                bool ignoreSelfTest = false;
                // -1 means no replacement threshold, so the check only reports the recommended
                // replacement date.
                int remainingBatteryLife = -1;
                if (!isParameterEmpty("ignoreSelftest"))
                {
                    // A value that does not parse as a bool leaves the flag false, so self-test
                    // failures still count.
                    bool.TryParse(Parameter["ignoreSelftest"], out ignoreSelfTest);
                }
                if (!isParameterEmpty("ignoreAlarms"))
                {
                    bool.TryParse(Parameter["ignoreAlarms"], out ignoreAlarms);
                }
                try
                {
                    if (!isParameterEmpty("remainingBatteryLife"))
                    {
                        // A value that does not parse gives 0, which is not above zero and so also
                        // disables the threshold.
                        int.TryParse(Parameter["remainingBatteryLife"], out remainingBatteryLife);
                    }
                }
                catch { }
                result = funcs.getUPSHealth(ignoreSelfTest, ignoreAlarms, remainingBatteryLife, result);
            }
            catch (Exception ex)
            {
                log4.Error("UPS Health Over UPSMan action", ex);
                // The message is replaced, so any partial report text from the check is dropped.
                result.Message = "An unknown error occured during the initialisation of our UPS Health Over UPSMan check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // The summary entry is added on every path and copies whatever state the result ended
            // with.
            ResultValue resultValue = new ResultValue(result.State);
            result.addValue("summary", resultValue);
            log4.Debug("Test-RSM: " + result.ToString());
            return result;
        }
    }
}
