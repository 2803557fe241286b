/*
 * Runs the Synology C2 backup health check as an agent. execute reads the optional
 * maxDaysSinceLastBackup parameter and passes it, with a new Result, to SynologyC2BackupFuncs,
 * then adds a summary value that mirrors the final state. If parameter reading or the check
 * throws, the exception is logged and the result becomes Error with a fixed message instead of the
 * exception propagating.
 */
using Microsoft.Win32;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Data.SqlClient;
using System.Diagnostics;

namespace QuaneVex.Agents.SynologyC2BackupAgent
{
    [Agent("SynologyC2BackupAgent", "EAD64B30-8A9F-415F-9ABB-5D5E716EAC1E", false, 
        Author = "Alex Example",
        Version = "6.0.0.0", 
        CreateDate = "24.09.2025", 
        Category = "Operating System")]
    public class SynologyC2BackupAgent : GenericAgent
	{
        #region Instance vars
        static readonly log4net.ILog log4 = 
           log4net.LogManager.GetLogger(typeof(SynologyC2BackupAgent));
        /// <summary>
        /// A single helper is kept per agent instance, and it resets its message buffer at the
        /// start of each check.
        /// </summary>
        SynologyC2BackupFuncs funcs = new SynologyC2BackupFuncs();
        #endregion

		
        #region public methods
        /// <summary>
        /// Determines, whether no Arguments where passed and if so
        /// initializes the Result object correctly.
        /// </summary>
        /// <returns></returns>
        public override Result execute()
		{
			Result stResult = new Result("main", 100, Guid);

            if (this.no_arguments())
            {
                stResult.State = ResultState.Unknown;
                return stResult;
            }

            try
            {
                // The default of -1 means no age limit and is kept when the parameter is empty.
                // TryParse sets 0 on unparsable text, so a value such as "abc" becomes a limit of
                // zero days.
                int maxDaysSinceLastBackup = -1;
                if (!isParameterEmpty("maxDaysSinceLastBackup"))
                {
                    int.TryParse(Parameter["maxDaysSinceLastBackup"], out maxDaysSinceLastBackup);
                }
                stResult = funcs.getSynologyC2BackupHealth(maxDaysSinceLastBackup, stResult);
            }
            catch (System.Exception exc)
            {
                log4.Error("Synology C2 Backup Health, execute", exc);

                stResult.State = ResultState.Error;
                stResult.Message = "Could not init Synology C2 Backup Health check";
                stResult.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // This runs after the try/catch, so the summary carries whichever state the check or
            // the error path left on the result.
            stResult.addValue("summary", new ResultValue(stResult.State));
            log4.Debug("JSON: " + stResult);
            return stResult;
		}

		/// <summary>
		/// Returns values, that will be used to display the agent in 
		/// the TreeView of the management console
		/// </summary>
		/// <returns></returns>
		public override RemoteData getRemoteData(string information)
		{
            RemoteData stRemote = new RemoteData();

            try
            {
            }
            catch (System.Exception exc)
            {
                log4.Debug("Synology C2 Backup Health, getRemoteData error", exc);
                stRemote.setError(exc.Message);
            }

            return stRemote;
        }

        private bool no_arguments()
        {
            return false;
        }
        #endregion
    }
}
