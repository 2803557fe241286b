using System.Collections.Generic;
using System.Linq;
using log4net;
using Solrovio.WELRATO.Exceptions.ModuleExceptions;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using Solrovio.WELRATO.TransferData.RequestData;
using Solrovio.WELRATO.TransferData.ResponseData;
using OperationResultCode = Solrovio.WELRATO.TransferData.ResponseData.OperationResultCode;

namespace Solrovio.WELRATO.Module
{
	/// <summary>
	/// Micropatch installation module
	/// </summary>
	public class InstallPatchModule : BasePatchModule
	{
		/// <summary>
		/// Reset to zero at the start of every PerformInstallPatches call, so it holds only the
		/// counts of the latest run.
		/// </summary>
		private int _lastPatchesInstalled;
		/// <summary>
		/// Gets the number of last installed patches
		/// </summary>
		public int PatchesSucceeded { get { return _lastPatchesInstalled; } }

		private int _lastPatchesFailed;
		/// <summary>
		/// Gets the number of last failed patches
		/// </summary>
		public virtual int PatchesFailed { get { return _lastPatchesFailed; } }


		/// <summary>
		/// Installs micropatches
		/// </summary>
		/// <param name="requestedInventoriedUpdates"></param>
		/// <param name="notInventoriedUpdates"></param>
		/// <param name="patchRequestData"></param>
		/// <returns></returns>
		/// <exception cref="TerminationException"></exception>
		/// <exception cref="System.Exception"></exception>
		public IEnumerable<UpdateInstallationResult> PerformInstallPatches(
			IEnumerable<InventoriedUpdate> requestedInventoriedUpdates,
			IEnumerable<UpdateItemRequestData> notInventoriedUpdates,
			PatchRequestData patchRequestData)
		{
			using (_log.Method("PerformInstallPatches"))
			{
				try
				{
					// Counters are cleared before any work, so a run that throws leaves both at
					// zero rather than at the previous run's values.
					_lastPatchesFailed = 0;
					_lastPatchesInstalled = 0;
					InstallUpdateOptions installOptions = new InstallUpdateOptions
					{
						IsForced = patchRequestData.IsForced,
						ForceQuiet = patchRequestData.ForceQuiet,
						AttemptCloseBlockingApps = patchRequestData.AttemptCloseBlockingApps
					};

					// Updates that were requested but not inventoried come first as NotStarted
					// results, so they count as failures and appear in the returned list next to
					// the real installation results.
					List<UpdateInstallationResult> updateResult = notInventoriedUpdates
						 .Select(CreateInstallationResultForNotFoundUpdate)
						 .Concat(WindowsUpdateAgentWrapper.InstallUpdates(requestedInventoriedUpdates, installOptions))
						 .ToList();

					// Every result counts exactly once: anything other than Succeeded, including
					// NotStarted, is counted as failed, so the two counters always add up to the
					// result count.
					_lastPatchesInstalled = updateResult.Count(p => p.OperationResultCode == OperationResultCode.Succeeded);
					_lastPatchesFailed = updateResult.Count(p => p.OperationResultCode != OperationResultCode.Succeeded);

					// OR-assigned so that a reboot requirement from an earlier module run is never
					// cleared by a later run that needs none.
					RebootRequiredGlobal |= updateResult.Any(x => x.RebootRequired);

					return updateResult;
				}
				catch (TerminationException)
				{
					// Termination is rethrown unchanged so it is not wrapped as an
					// InstallModuleException by the general handler below.
					throw;
				}
				catch (System.Exception exception)
				{
					throw new InstallModuleException(exception);
				}
			}
		}

		/// <summary>
		/// Builds the result for an update that was requested but not found in the inventory;
		/// nothing was attempted for it, so it is reported as NotStarted.
		/// </summary>
		private static UpdateInstallationResult CreateInstallationResultForNotFoundUpdate(UpdateItemRequestData notFoundUpdate)
		{
			return
				 new UpdateInstallationResult
				 {
					 UpdateID = notFoundUpdate.UpdateID,
					 OperationResultCode = OperationResultCode.NotStarted
				 };
		}

		private static ILog _log = LogManager.GetLogger(typeof(InstallPatchModule));

		/// <summary>
		/// Install Options used for the PatchInstallation.
		/// </summary>
		public struct InstallUpdateOptions
		{
			/// <summary>
			/// Sets a flag whether installation should be forced(Alias Advanced mode)
			/// </summary>
			public bool IsForced { get; internal set; }

			/// <summary>
			/// Sets a flag whether installation interface should be shown
			/// </summary>
			public bool ForceQuiet { get; internal set; }

			/// <summary>
			/// Sets a flag whether installation of blocking apps cab be attemted to close
			/// </summary>
			public bool AttemptCloseBlockingApps { get; internal set; }
		}
	}
}
