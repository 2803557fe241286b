/*
 * Extension methods that convert between Windows Update Agent COM collections and .NET lists.
 * ToCollection builds a COM update collection from inventoried updates and accepts each pending
 * EULA on the way. The ToEnumerable overloads copy per-update download results, installation
 * results or search hits into lists, and ContainsUpgrade scans a collection's categories for the
 * upgrade category ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using WUApiLib;

namespace Solrovio.WELRATO.Helper
{
    //https://msdn.microsoft.com/en-us/library/windows/desktop/aa387275(v=vs.85).aspx
    public static class WUACollectionHelper
    {
        private const string UpgradeCategoryId = "3689bdc8-b205-4af4-8d4a-a63924c5e9d5";

        public static UpdateCollection ToCollection(this IEnumerable<InventoriedUpdate> inventoriedUpdates)
        {
            // The COM update collection is created from its registered class ID.
            var searcherResult = (UpdateCollection)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("13639463-00DB-4646-803D-528026140D88")));

            foreach (var update in inventoriedUpdates.Select(u => u.Update))
            {
                // The EULA is accepted before the update is added, so the collection is returned
                // only after every update's EULA has been handled.
                AcceptEulaForUpdate(update);

                searcherResult.Add(update);
            }

            var result = searcherResult;
            return result;
        }

        /// <summary>
        /// Results are fetched for indexes 0 to count-1, so count must not exceed the number of
        /// updates in the operation; a count of 0 yields an empty list.
        /// </summary>
        public static IEnumerable<IUpdateDownloadResult> ToEnumerable(this IDownloadResult downloadResult, int count)
        {
            var downloadUpdateResult = new List<IUpdateDownloadResult>();

            for (int i = 0; i < count; i++)
            {
                downloadUpdateResult.Add(downloadResult.GetUpdateResult(i));
            }
            return downloadUpdateResult;
        }

        public static IEnumerable<IUpdateInstallationResult> ToEnumerable(this IInstallationResult installationResult, int count)
        {
            var instUpdateCollection = new List<IUpdateInstallationResult>();

            for (int i = 0; i < count; i++)
            {
                instUpdateCollection.Add(installationResult.GetUpdateResult(i));
            }
            return instUpdateCollection;
        }

        /// <summary>
        /// Each entry is cast to IUpdate5 while copying, so the list is built eagerly at call time.
        /// </summary>
        public static IEnumerable<IUpdate5> ToEnumerable(this ISearchResult searchResult)
        {
            var instUpdateCollection = new List<IUpdate5>();

            foreach (IUpdate5 foundUpdate in searchResult.Updates)
            {
                instUpdateCollection.Add(foundUpdate);
            }

            return instUpdateCollection;
        }

        /// <summary>
        /// Determines, whether the PatchActionFile or Patchscan contains an upgrade.
        /// </summary>
        public static bool ContainsUpgrade(this UpdateCollection collection)
        {
            foreach (IUpdate5 foundUpdate in collection)
            {
                foreach (ICategory c in foundUpdate.Categories)
                {
                    // Category IDs are compared case-insensitively; the first match in any update
                    // returns true, and an empty collection returns false.
                    if (c.CategoryID.Equals(UpgradeCategoryId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This function calls AcceptEula if the Update needs it.
        /// </summary>
        /// <param name="update">The update to check, perform, and optionally accept the EULA for.</param>
        private static void AcceptEulaForUpdate(IUpdate5 update)
        {
            if (!update.EulaAccepted)
            {
                update.AcceptEula();
            }
        }
    }
}
