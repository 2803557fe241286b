using System;
using System.Collections.Generic;
using System.Threading;

using WUApiLib;

namespace QuaneVex.Agents.WindowsUpdateAgent
{
    /// <summary>
    /// Callback handler.
    /// Signals the event once the update search has completed.
    /// </summary>
	public class UpdateSearchCallback : ISearchCompletedCallback
	{
		/// <summary>
		/// Created unsignalled, so a waiter blocks until Invoke sets it; it stays set afterwards
		/// and is never reset here.
		/// </summary>
		public ManualResetEvent wuEvent = new ManualResetEvent(false);
		#region ISearchCompletedCallback Members
		void ISearchCompletedCallback.Invoke(ISearchJob searchJob, ISearchCompletedCallbackArgs callbackArgs)
		{
			// Only signals completion; the search results must be read from the job by whoever
			// waits on the event.
			wuEvent.Set();
		}
		#endregion
	}

    public class UpdateResult
    {
        //--
        #region Properties
        /// <summary>
        /// Get the number of updates required based on the current
        /// state of the updateList.
        /// </summary>
        public int updateCount
        {
            // Derived from updateList on every read, so the count can never drift from the list
            // contents.
            get { return updateList.Count; }
        }
        //--
        #endregion

        // The 'restart is required' flag
        public bool restartRequired = false;
        // the oldest time of this updates cycle
        public DateTime oldestUpdateTime = DateTime.MinValue;
        // The result code to print / report on
        public OperationResultCode resultCode = OperationResultCode.orcSucceeded;
        // The list of updates
        public System.Collections.Generic.List<IUpdate2> updateList = new System.Collections.Generic.List<IUpdate2>();

        /// <summary>
        /// Starts empty rather than null, so text can be appended without a null check.
        /// </summary>
        public String exceptionList = String.Empty;
    }
}
