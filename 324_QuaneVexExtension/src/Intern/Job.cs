/*
 * Holds a scheduled job's data and its key/value parameters. CommandQueue reads JobId for
 * duplicate checks, and compares ExecutionTime with UTC now to decide when a job may run.
 */
using System;
using log4net;

namespace QuaneVex.Extension.Intern
{
		class Job
		{
				private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

				public Job() { }
				

				/// <summary>
				/// Only this constructor sets State to Queued; the parameterless one leaves State
				/// unset.
				/// </summary>
				public Job(string id)
				{
						JobId = id;
						State = JobState.Queued;
				}

			public string JobId { get; set; }
			public string ThirdPartyJobId { get; set; }
			public string ClientId { get; set; }
		
			public JobState State { get; set; }
			public string Command { get; set; }
			public DateTime ExecutionTime { get; set; }
			public DateTime LastUpdated { get; set; }
			public PatchManagementConfig Config { get; set; }

			public PostAction PostAction { get; set; }

		}

		class JobParameter
		{
			public string Id { get; set; }
			public string JobId { get; set; }
			public string Key { get; set;  }
			public string Value { get; set; }
		}
}
