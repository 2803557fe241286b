/*
 * Checks and drives BitLocker encryption for the agent and answers manual requests from the
 * portal. execute ignores the run unless encryptionMethod, password and passwordRetype are all
 * set. Otherwise it opens a SensorDB, reads the optional volumes and showOSRecovery parameters
 * with empty-string defaults, and hands all of it to the shared BitlockerEncryptFuncs, whose
 * returned Result becomes the answer. getRemoteData switches on the requested mode (recovery key,
 * reset or volume list) and calls the same helper. Both methods set the db field when they need
 * storage.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace QuaneVex.Agents.BitlockerEncryptionAgent
{
    
    [Agent("BitlockerEncryptionAgent", "078B5C60-D348-4A2B-971E-DAB99EA34CB0", true, Author = "Alex Example", Version = "6.0.0.0", CreateDate = "02.02.2024", Category = "Operating System")]
    public class BitlockerEncryptionAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(BitlockerEncryptionAgent));
        /// <summary>
        /// Stays null until execute passes the argument check or a reset request arrives. Each of
        /// those calls replaces it with a new SensorDB.
        /// </summary>
        private SensorDB db;

        /// <summary>
        /// One helper instance serves execute and every getRemoteData mode.
        /// </summary>
        private BitlockerEncryptFuncs funcs = new BitlockerEncryptFuncs();

        /// <summary>
        /// Main function of the BitLocker encryption agent, checks and triggers the encryption based on the given parameters.
        /// </summary>
        /// <returns>Result with the status of the encryption.</returns>
        public override Result execute()
        {
            // Starting result. The helper may return a different object at the delegation call,
            // and from then on that object is used.
            Result result = new Result("main", 100, Guid);
            try
            {
                // This early return skips creating the DB and adding the summary value, so an
                // ignored result carries no values.
                if (no_arguments())
                {
                    result.State = ResultState.Ignored;
                    return result;
                }
                db = new SensorDB(this.GetType().Name, this.Guid);

                string encryptionMethod = Parameter["encryptionMethod"];
                string password = Parameter["password"];
                string passwordRetype = Parameter["passwordRetype"];

                // Default Values
                string volumes = string.Empty;
                // volumes and showOSRecovery are optional. When they are unset, they reach the
                // helper as empty strings.
                if (!isParameterEmpty("volumes"))
                {
                    volumes = Parameter["volumes"];
                }
                string showRecoveryKey = string.Empty;
                if (!isParameterEmpty("showOSRecovery"))
                {
                    showRecoveryKey = Parameter["showOSRecovery"];
                }

                result = funcs.getBitlockerEncyptionStatus(volumes, password, passwordRetype, encryptionMethod, showRecoveryKey, db, ContainerLink, Guid, result);
            }
            catch (Exception initErr)
            {

                // If the helper throws, result still refers to the starting object, so the failure
                // details below are written onto that one.
                log4.Debug("BitLocker Encrypt - inititialisation failed", initErr);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
                result.State = ResultState.Failed;
                result.Message = "--Error: An unknown error has occured during the initialisation of our BitLocker encryption check!";
            }
            // Mirrors the final State, which is Failed after a caught error and the helper's state
            // otherwise.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("Bitlocker JSON: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Function to check if "encryptionMethod," "password," and "passwordRetype" are not empty sttrings (no arguments given by user)
        /// </summary>
        /// <returns>Returns true if one of the params are empty</returns>
        public Boolean no_arguments()
        {
            // Stops at the first empty parameter. Any single empty one makes the whole run count
            // as having no arguments.
            return isParameterEmpty("encryptionMethod") || isParameterEmpty("password") || isParameterEmpty("passwordRetype");
        }

        /// <summary>
        /// Method called for manual executions of the agent from the online portal.
        /// Currently supports Recovery key and Reset mode.
        /// </summary>
        /// <param name="information">String telling which return details should be returned</param>
        /// <returns></returns>
        public override RemoteData getRemoteData(String information)
        {
            RemoteData returnData = new RemoteData();
            try
            {
                Dictionary<string, string> validvolumes = new Dictionary<string, string>();

                // A null or unrecognized information string falls through to the default branch
                // and lists volumes.
                switch (information)
                {
                    //get recovery key
                    case "recovery":
                        string Recoverylist = funcs.getOSRecoveryKey();

                        // A null or empty key string is reported as an error rather than added as
                        // a value.
                        if (string.IsNullOrEmpty(Recoverylist))
                        {
                            returnData.setError("No recovery key found!!");
                        }
                        else
                        {
                            returnData.addValue(Recoverylist, "Recovery Key");
                        }
                        break;

                    //remove custom values
                    case "reset":
                        // Reset builds its own SensorDB because execute may never have run in this
                        // instance.
                        db = new SensorDB(this.GetType().Name, this.Guid);
                        funcs.resetEncryption(db);
                        // restart runs in the background, so the portal call returns without
                        // waiting for it. Any exception it throws is discarded and never reaches
                        // returnData.
                        Task.Run(() =>
                        {
                            try
                            {
                                restart(Interval);
                            }
                            catch (Exception) { }
                        });
                        break;
                    case "volumes":
                    default:
                        validvolumes = funcs.getVolumes();

                        // An empty dictionary becomes an error. Otherwise each pair is copied as
                        // key and value.
                        if (validvolumes.Count == 0)
                        {
                            returnData.setError("No entries found!");
                        }
                        else
                        {
                            foreach (KeyValuePair<string, string> keyValPair in validvolumes)
                            {
                                returnData.addValue(keyValPair.Key, keyValPair.Value);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                log4.Debug("BitLocker Health Remote Data error", ex);
                // The exception text itself becomes the error returned to the caller.
                returnData.setError(ex.Message);
            }

            return returnData;
        }

        /// <summary>
        /// Called by system proble.
        /// No need for agent configuration.Everything is done automatically.
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            // An empty list, so the agent offers no configurations.
            return new List<AgentConfiguration>() { };
        }
    }
}
