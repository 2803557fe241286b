/*
 * Runs one log check. It returns Unknown at once when a mandatory parameter is missing. Otherwise
 * it reads the optional parameters, falling back to defaults, and passes everything to
 * UltimateLoggerFuncs.getLogKeywordInformation along with a SensorDB keyed by class name and Guid.
 * That call returns the Result that is kept. An exception anywhere in this sequence is logged and
 * makes the result Critical.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using System;

namespace QuaneVex.Agents.UltimateLogSensorAgent 
{
    [Agent("UltimateLogSensorAgent", "992C8423-83E1-49B5-91CA-DD331C996B2B", true, Author = "Alex Example", Version = "1.0.511.0", CreateDate = "05.07.2016", Category = "Operating System")]
    public class UltimateLogSensorAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(UltimateLogSensorAgent));
        private UltimateLoggerFuncs funcs = new UltimateLoggerFuncs();
        private SensorDB db;

        /*
         *  Called on Agent start, 
         *  will be overwritten in order to implement Agent behavior 
         */
        public override Result execute()
        {
            // The check call receives this result and returns the one that replaces it.
            Result result = new Result ("main", 100, Guid);

            if (no_arguments()) {
                result.State = ResultState.Unknown;
                return result;
            }

            try 
            {
                // Created on every execute call, so each run gets its own SensorDB instance.
                db = new SensorDB(this.GetType().Name, Guid);

                //Mandatory parameters
                string logFile =                    Parameter["logfile"];
                string kindOfCheck =                Parameter["kindOfCheck"];
                // Boolean.Parse throws on anything but true or false, which lands in the catch
                // below and yields Critical.
                Boolean fileDoesNotExistIsError =   Boolean.Parse(Parameter["fileDoesNotExistIsError"]);

                //Optional parameters
                string posKeysString = String.Empty;
                string badKeysString = String.Empty;
                string wildCardOptions = String.Empty;
                string username = String.Empty;
                string password = String.Empty;
                // This default is passed on unchanged when no fileAge parameter is given.
                string fileAge = "0|-|notchecked";
                int maxOutputLines = 10;

                if (!isParameterEmpty("wildcardOptions"))
                {
                    wildCardOptions =               Parameter["wildcardOptions"];
                }
                if (!isParameterEmpty("posKeys"))
                {
                    posKeysString =                 Parameter["posKeys"];
                }
                if (!isParameterEmpty("badKeys"))
                {
                    badKeysString =                 Parameter["badKeys"];
                }
                if (!isParameterEmpty("fileAge"))
                {
                    fileAge =                       Parameter["fileAge"];
                }
                if (!isParameterEmpty("username"))
                {
                    username =                      Parameter["username"];
                }
                if (!isParameterEmpty("password"))
                {
                    password =                      Parameter["password"];
                }
                if (!isParameterEmpty("maxOutputLines"))
                {
                    try
                    {
                        // A non-numeric value is ignored by the empty catch, leaving the default
                        // of 10 before clamping.
                        maxOutputLines =            Int32.Parse(Parameter["maxOutputLines"]);
                    }
                    catch { }
                    // Out-of-range values become 20 at both ends, so 50 gives 20, 0 gives 20 and 5
                    // stays 5; without the parameter this clamp is skipped and 10 remains.
                    maxOutputLines = maxOutputLines > 20 ? 20 : maxOutputLines < 1 ? 20 : maxOutputLines;
                }

                //Give the variables to the function which checks the logfile.
                result = funcs.getLogKeywordInformation(logFile, kindOfCheck, wildCardOptions, badKeysString, posKeysString, fileDoesNotExistIsError, fileAge, username, password, db, maxOutputLines, result);
            }
            catch (Exception e) {
                log4.Error("UltimateLogSensorAgent, execute", e);
                result.Message = "An unknown error occured during the initalisation of our Ultimate Log Sensor check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // This runs after the catch, so a failed check also gets a summary, but the early
            // Unknown return above does not.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        public Boolean no_arguments()
        {
            // Only these three parameters are required; every other one has a default in execute.
            return isParameterEmpty("logfile") || isParameterEmpty("kindOfCheck") || isParameterEmpty("fileDoesNotExistIsError");
        }
    }
}
