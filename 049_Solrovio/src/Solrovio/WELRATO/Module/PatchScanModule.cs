using Solrovio.WELRATO.ActionResultData;
using Solrovio.WELRATO.Exceptions.ModuleExceptions;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using Solrovio.WELRATO.TransferData.RequestData;
using Solrovio.WELRATO.TransferData.ResponseData;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solrovio.WELRATO.Module
{
	/// <summary>
	/// Module to perform a scan
	/// </summary>
	public class PatchScanModule : BasePatchModule
	{
		/// <summary>
		/// Source that wins when FilterInventoriedUpdateDuplicates sees the same update ID from
		/// several sources.
		/// </summary>
		private static readonly ServerSelection _preferredServerSelection = ServerSelection.WindowsUpdate;

		/// <summary>
		/// Delegate to convert windows update object to dto
		/// </summary>
		/// <param name="u"></param>
		/// <returns></returns>
		public delegate Update ConvertUpdate5(WUApiLib.IUpdate5 u);

		/// <summary>
		/// Create the result for the scan.
		/// After the disinct inventoried updates are inverted it has to be checked whether there
		/// are different server selects for the same update. If there are differences the enums
		/// need to be merged.
		/// </summary>
		/// <param name="inventoriedUpdates">The updates that are relevant for the scan}</param>
		/// <param name="convert">The method to convert the update to transfer</param>
		public static IEnumerable<Update> GetScanResult(IEnumerable<InventoriedUpdate> inventoriedUpdates, ConvertUpdate5 convert)
		{
			// We can have one update that is available from
			// multiple sources and first we want to gather those
			// together
			Dictionary<string, Update> scanResult = inventoriedUpdates
				.GroupBy(u => u.ID) // WU API guaranteese ID is unique but key selector is required
				.ToDictionary(g => g.Key, g => convert(g.First().Update));

			// Now we update our scan result with server selection flags
			foreach (InventoriedUpdate inventoriedUpdate in inventoriedUpdates)
			{
				// Every occurrence adds its source, so an ID found through two sources ends up
				// with both flags on the single converted update.
				scanResult[inventoriedUpdate.ID].ServerSelection.Add(inventoriedUpdate.ServerSelection);
			}

			// Materialised so that callers get a fixed list rather than a live view of the
			// dictionary.
			IEnumerable<Update> collection = scanResult.Values.ToList();

			return collection;
		}

		/// <summary>
		/// Filters all inventoried updates that are duplicates. A update can occure more than One time if
		/// it is available from different sources
		/// </summary>
		/// <param name="inventoriedUpdates">Updates to be filtered</param>
		/// <param name="preferredSource">Preferred ServerSelection for the update</param>
		/// <returns></returns>
		public static IEnumerable<InventoriedUpdate> FilterInventoriedUpdateDuplicates(IEnumerable<InventoriedUpdate> inventoriedUpdates, ServerSelection preferredSource)
		{
			IEnumerable<InventoriedUpdate> preferredSourceUpdates =
				inventoriedUpdates.Where(i => i.ServerSelection == preferredSource);

			// Which updates don't have a preferredSource
			IEnumerable<InventoriedUpdate> updatesToFilter =
				  inventoriedUpdates.Where(i => i.ServerSelection != preferredSource);

			// Keeps every preferred-source entry, plus non-preferred entries whose ID has no
			// preferred entry. Example: A from WindowsUpdate and Other plus B from Other gives
			// A(WindowsUpdate) and B(Other). The result is lazy and rescans preferredSourceUpdates
			// for each candidate.
			return
				preferredSourceUpdates.Concat(
					updatesToFilter.Where(
						u => !preferredSourceUpdates.Where(p => p.ID == u.ID).Any()));
		}

		/// <summary>
		/// Performs the scan
		/// </summary>
		/// <param name="patchRequestData"></param>
		public PatchScanResult PerformPatchScan(PatchRequestData patchRequestData)
		{
			using (_log.Method("PerformPatchScan"))
			{
				// The Windows Update service helper is held in a using block around the search so
				// that whatever it sets up is disposed once the scan ends, even on failure.
				using (Helper.WindowsUpdateServiceHelper.RunWindowsUpdateService())
				{
					try
					{
						_log.Info("Patch scan" + (patchRequestData.IncludeSupersededUpdates ? " including superseded updates" : string.Empty) + " started with search query: '" + patchRequestData.Query + "'");

						IEnumerable<InventoriedUpdate> inventoriedUpdates = WindowsUpdateAgentWrapper.SearchForUpdates(patchRequestData);

						IEnumerable<Update> scanResult = GetScanResult(inventoriedUpdates, Update5ToDto);

						return new PatchScanResult
						{
							ScanResult = scanResult,
							// Further we need the inventoried Updates,
							// because the patch install needs the update size
							InventoriedUpdates = FilterInventoriedUpdateDuplicates(inventoriedUpdates, _preferredServerSelection),
						};
					}
					catch (TerminationException)
					{
						throw;
					}
					catch (System.Exception exception)
					{
						// The HResult is cast to uint so that negative COM error codes map to
						// their Windows exit code descriptions.
						_log.Error("Patch scan failed with error: " + Helper.ExitCodeHelper.GetWindowsExitCodeDescription((uint)exception.HResult));
						throw new ScanModuleException(exception);
					}
				}
			}
		}

		private static Update Update5ToDto(WUApiLib.IUpdate5 iUpdate)
		{
			Update update = new Update
			{
				UpdateIdentity = new UpdateIdentity(iUpdate.Identity.UpdateID, iUpdate.Identity.RevisionNumber),
				Title = iUpdate.Title,
				Description = iUpdate.Description,
				Type = (UpdateType)iUpdate.Type,
				SupportURL = iUpdate.SupportUrl,
				LastDeploymentChangeTime = iUpdate.LastDeploymentChangeTime,
				MsrcSeverity = iUpdate.MsrcSeverity,
				KBArticleIDs = iUpdate.KBArticleIDs.Cast<string>().ToList(),
				MoreInfoUrls = iUpdate.MoreInfoUrls.Cast<string>().ToList(),
				SecurityBulletinIds = iUpdate.SecurityBulletinIDs.Cast<string>().ToList(),
				CveIDs = iUpdate.CveIDs.Cast<string>().ToList(),
				SupersededUpdateIDs = iUpdate.SupersededUpdateIDs.Cast<string>().ToList(),
				RebootRequired = iUpdate.RebootRequired,
				InstallationImpact = (InstallationImpact)iUpdate.InstallationBehavior.Impact,
				IsHidden = iUpdate.IsHidden,
				IsInstalled = iUpdate.IsInstalled
			};
			// Categories are added one by one; the Update object is assumed to come with a
			// Categories collection already created.
			foreach (WUApiLib.ICategory category in iUpdate.Categories)
			{
				update.Categories.Add(new Category
				{
					CategoryId = category.CategoryID,
					Name = category.Name,
					Description = category.Description,
					Type = category.Type
				});
			}
			return update;
		}

		private static ILog _log = LogManager.GetLogger(typeof(PatchScanModule));
	}
}
