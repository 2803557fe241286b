/*
 * Queries the Windows Update Agent through COM for two things: when updates last installed
 * successfully, and which updates are still pending, searched by category. The constructor creates
 * an update session, possibly on another computer, and optionally sets a proxy on it. That session
 * must exist before DetectUpdates or the cluster-aware branch of lastSuccessfullUpdate can run.
 * DetectUpdates runs one asynchronous search per category ID and blocks on the callback's event
 * until it is signalled or a timeout expires. It merges the results without duplicates into one
 * UpdateResult, and collects warning texts and an overall result code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WUApiLib;
using log4net;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuaneVex.Agents.WindowsUpdateAgent
{
    public class WindowsUpdateInfo
    {
        #region logging
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(WindowsUpdateAgent));
        #endregion
        #region WindowsUpdateCategories
        private const string CATEGORY_SERVICEPACK = "68C5B0A3-D1A6-4553-AE49-01D3A7827828";
        private const string CATEGORY_SECURITYPATCH = "0fa1201d-4330-4fa8-8ae9-b877473b6441";
        private const string CATEGORY_CRITICALUPDATE = "e6cf1350-c01b-414d-a61f-263d14d133b4";
        private const string CATEGORY_UPDATE = "cd5ffd1e-e932-4e3a-bf74-18bf0b1bbd83";
        private const string CATEGORY_UPDATE_ROLLUP = "28bc880e-0592-4cbf-8f95-c79b17911d5f";
        private const string CATEGORY_DEFINITION = "e0789628-ce08-4437-be74-2495b842f43b";
        private const string CATEGORY_DRIVERS = "ebfc1fc5-71a4-4f7b-9aca-3b9a503104a0";
        private const string CATEGORY_TOOLS = "b4832bd8-e735-4761-8daf-37f882276dab";
        private const string CATEGORY_FEATURE_PACK = "b54e7d24-7add-428f-8b75-90a396fa584f";
        private const string CATEGORY_MICROSOFT = "56309036-4c77-4dd9-951a-99ee9c246a94";

        //the names are different when selecting the software updates in gui or api...
        //API get more results then the GUI..(incl. BrowseOnly , Hidden etc.)
        //https://social.technet.microsoft.com/Forums/ie/en-US/10265ba7-6aca-43ec-b36a-f1907ace6b9b/windows-update-api-getallupdatescategories-catid-not-identical-with-microsoft-windows-update?forum=itprovistask
        //guid for the view in UI "Windows Updates -> Installed Updates -> All Windows.." "0fa1201d-4330-4fa8-8ae9-b877473b6441" //"Windows-Updates -> Installierte Updates -> Alle Windows-Updates
        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa386526(v=vs.85).aspx
        private const string CATEGORY_MICROSOFT_VIEW = "Automatic Updates";
        /// <summary>
        /// Same query as the view above, but DetectUpdates drops BrowseOnly updates that come back
        /// for this ID.
        /// </summary>
        private const string CATEGORY_MICROSOFT_VIEW_WITHOUT_OPTIONALS = "Automatic Updates (Important)";

        #endregion WindowsUpdateCategories

        /// <summary>
        /// Stored here, but read in this class only by the constructor's ProgID lookup.
        /// </summary>
        private string computerName;
        private WUApiLib.UpdateSession session;
        public WUApiLib.UpdateSession Session
        {
            get
            {
                return session;
            }
            set
            {
                session = value;
            }
        }

        /// <summary>
        /// Chooses the source for lastSuccessfullUpdate: false reads the automatic-updates results,
        /// true scans the search history of the session.
        /// </summary>
        private bool useClusterAware;

        public WindowsUpdateInfo(string computerName) : this(computerName, string.Empty, string.Empty, string.Empty, false)
        {
        }

        /// <summary>
        /// Replaced by a new instance with a fresh event at the start of each DetectUpdates call,
        /// so this initial instance is never waited on there.
        /// </summary>
        private  UpdateSearchCallback callback = new UpdateSearchCallback();

        public WindowsUpdateInfo(string computerName, string proxy, string proxyUser, string proxyPass, bool useClusterWare)
        {


            this.computerName = computerName;
            this.useClusterAware = useClusterWare;

            try
            {
                // Passing computerName as the server makes the COM object be created on that
                // machine, and throwOnError makes an unknown ProgID throw instead of returning
                // null.
                Type WindowsUpdateType = Type.GetTypeFromProgID("Microsoft.Update.Session", computerName, true);
                Session = (WUApiLib.UpdateSession)Activator.CreateInstance(WindowsUpdateType);

                // The proxy is configured only when address, user and password are all non-empty;
                // if any one is missing, the session keeps its default proxy settings.
                if (!string.IsNullOrEmpty(proxy) && !string.IsNullOrEmpty(proxyUser) && !string.IsNullOrEmpty(proxyPass))
                {

                    Session.WebProxy.Address = proxy;
                    Session.WebProxy.UserName = proxyUser;
                    Session.WebProxy.SetPassword(proxyPass);
                }


            }
            catch (COMException com)
            {
                // Only COMException is caught; it is logged with its code and replaced by a plain
                // Exception that does not carry it as inner exception. Other exceptions propagate
                // unchanged.
                log4.Error("Windows Update Agent UpdateInfo constructor  Code: " + com.ErrorCode, com);

                throw new Exception("Could not initialize Windows Update Session");
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when nothing is found or any exception occurs, because both
        /// branches swallow every exception and leave retVal at its initial value.
        /// </summary>
        public DateTime lastSuccessfullUpdate()
        {
            DateTime retVal = DateTime.MinValue;
            if (!useClusterAware)
            {
                try
                {
                    WUApiLib.IAutomaticUpdates2 automaticUpdateSvc = new WUApiLib.AutomaticUpdates();
                    // Only this branch converts to local time; the history branch returns the
                    // entry's Date as the API gives it.
                    retVal = ((DateTime)automaticUpdateSvc.Results.LastInstallationSuccessDate).ToLocalTime(); //returns Utc here
                    log4.Debug("lastSuccessfull Update via api: " + retVal);

                }
                catch (Exception)
                {
                }
            }
            else
            {
                try
                {//Windows Update Agent will not show last successfull Update when updates are moved via cluster update manager...So we need cluster aware solution here..
                    var results = Session.CreateUpdateSearcher();
                    // Reads history entries 0 to 19 and takes the first one, in the order
                    // returned, whose result code is orcSucceeded.
                    var historyList = results.QueryHistory(0, 20);

                    for (var i = 0; i < 20; i++)
                    {
                        if (historyList[i].ResultCode == WUApiLib.OperationResultCode.orcSucceeded)
                        {
                            log4.Debug("lastSuccessfull Update via cluster aware: " + historyList[i].Date + " , Name: " + historyList[i].Title);
                            retVal = historyList[i].Date;
                            break;

                        }
                    }

                }
                catch (Exception)
                {
                }
            }
            return retVal;
        }

        /// <summary>
        /// Each ID in categoryIDs is either one of the two view strings or a category GUID. The
        /// returned resultCode is the last non-succeeded code of any category. skipSearch forces
        /// orcFailed from its category on; since it is never cleared, every later category keeps
        /// orcFailed. A timeout anywhere makes the final code orcAborted.
        /// </summary>
        public UpdateResult DetectUpdates(List<string> categoryIDs)
        {
            UpdateResult finalUpdateResult = new UpdateResult();
            StringBuilder Warnings = new StringBuilder();
            WUApiLib.IUpdateSearcher searcher = Session.CreateUpdateSearcher();

            searcher.ServerSelection = WUApiLib.ServerSelection.ssDefault;
            searcher.ClientApplicationID = "WindowsUpdateAgent";
            // Set by the known warning and COM error cases below.
            bool skipSearch = false;
            bool aborted = false;
            // A fresh callback with an unsignalled event is created for each DetectUpdates call.
            // The same event is reused across all categories in the loop below and reset before
            // each search.
            callback = new UpdateSearchCallback
            {
                wuEvent = new ManualResetEvent(false)
            };


            log4.Debug("catCount after Filter: " + categoryIDs.Count);

            foreach (string catId in categoryIDs)
            {
                ISearchResult searchResult = null;
                ISearchJob job = null;

                log4.Debug("selected catID: " + catId + " |||");
                // A ManualResetEvent stays signalled once set, so without this reset a wait for a
                // later category could return at once if an earlier search left the event
                // signalled.
                callback.wuEvent.Reset();

                try
                {
                    if (catId == CATEGORY_MICROSOFT_VIEW || catId == CATEGORY_MICROSOFT_VIEW_WITHOUT_OPTIONALS)
                    {
                        log4.Debug("in automatic updates, BeginSearch");


                        // Each line of the criteria is one alternative joined by or: updates to
                        // install, present updates to uninstall, and installs or uninstalls that
                        // still need a reboot.
                        job = searcher.BeginSearch(
                    "IsInstalled=0 and DeploymentAction='Installation' or " +
                    "IsPresent=1 and DeploymentAction='Uninstallation' or " +
                    "IsInstalled=1 and DeploymentAction='Installation' and RebootRequired=1 or " +
                    "IsInstalled=0 and DeploymentAction='Uninstallation' and RebootRequired=1",
                    callback,
                    null);





                    }
                    else
                    {
                        log4.Debug("in category updates");
                        // The category ID is inserted into the criteria text as is. Only software
                        // updates in that category that are assigned and not yet installed are
                        // matched.
                        job = searcher.BeginSearch("Type='Software' AND CategoryIDs contains '" + catId + "' AND IsAssigned=1 AND IsInstalled=0", callback, null);




                    }



                    // The timeout is 1800 * 1000 = 1,800,000 ms, which is 30 minutes. On timeout
                    // the job is asked to abort, and the following EndSearch is expected to report
                    // orcAborted.
                    if (WaitHandle.WaitAny(new WaitHandle[] { callback.wuEvent }, 1800 * 1000) == WaitHandle.WaitTimeout)
                    {

                        log4.Debug("Aborted Windows Update Search after 30 Minutes");
                        job.RequestAbort();
                    }
                    else
                    {
                        job.CleanUp();
                    }



                    log4.Debug("leaving automatic updates, now EndSearch");
                    // EndSearch runs on both paths. If it or anything earlier throws a
                    // COMException, searchResult stays null and the category is skipped after the
                    // catch.
                    searchResult = searcher.EndSearch(job);
                    log4.Debug("SearchResult Code: " + searchResult.ResultCode);

                    if (searchResult.ResultCode == OperationResultCode.orcAborted)
                    {
                        aborted = true;
                        Warnings.AppendLine("Timeout!! Search for windows updates took longer than 30 minutes (Please make sure WU is working)");
                    }

                    // This pass only looks for one specific driver warning text. The pass further
                    // down appends every warning, so this one also appears there in its generic
                    // form.
                    foreach (IUpdateException warning in searchResult.Warnings)
                    {
                        try
                        {
                            if (warning.Message.Contains("Warning occured during uecWindowsDriver(Error Code -2145124338"))
                            {
                                Warnings.AppendLine("Warning occured during uecWindowsDriver(Error Code - 2145124338). A possible reason can be the Windows 10 anniversary missing and no further update support is available for this machine)");
                                skipSearch = true;
                            }

                        }
                        catch (Exception)
                        { }

                    }

                }
                catch (COMException com)
                {
                    log4.Error("WUAPi search", com);
                    log4.Error("COM Error Code: " + com.ErrorCode);

                    // Each decimal code below is the signed form of the hexadecimal code quoted in
                    // its message. A match adds a hint text and sets skipSearch; any other COM
                    // error is only logged.
                    if (com.ErrorCode == -2145107964)
                    {
                        Warnings.AppendLine("Warning occured during update search (Error Code 0x80244004 Message: you can find help under  http://answers.microsoft.com/de-de/windows/forum/windows_vista-windows_update/code-80244004/d02753a7-9c47-4f01-9ebf-92eee9d23758");
                        skipSearch = true;
                    }

                    if (com.ErrorCode == -2147943458)
                    {
                        Warnings.AppendLine("Warning occured during update search (Error Code 0x80070422 Message: you can find help under  http://windows.microsoft.com/de-de/windows7/windows-update-error-80070422");
                        skipSearch = true;
                    }


                    if (com.ErrorCode == -2145124322)
                    {
                        skipSearch = true;
                        Warnings.AppendLine("Error occured during update search (Error Code 0x8024001E Message: Please fix your windows update for example with rebuilding the softwaredistribution: 'net stop wuauserv rename c:\\windows\\SoftwareDistribution softwaredistribution.old net start wuauserv'");
                    }

                    if (com.ErrorCode == -2147012866)
                    {
                        Warnings.AppendLine("Error occured during update search (Error Code 0x80072EFE Message: you can find help under  http://http://windows.microsoft.com/de-de/windows7/windows-update-error-80072efe-or-80072f76");
                        skipSearch = true;
                    }

                    if (com.ErrorCode == -2145123272)
                    {
                        Warnings.AppendLine("Error occured during update search, wrong Windows Update Server? (Error Code 0x80240438 Message: you can find help under  https://answers.microsoft.com/en-us/insider/forum/insider_wintp-insider_update/windows-update-client-failed-to-detect-with-error/359978a6-5bb5-4d15-90f7-98482b11dee1?auth=1");
                        skipSearch = true;
                    }





                }

                // Reached with null only when a COMException occurred before EndSearch returned,
                // so failed categories add no updates and do not touch resultCode.
                if (searchResult == null)
                {
                    log4.Debug("SEARCH RESULT IS NULL");
                    continue; //this category has no results....next category (e.g. WUAPI) may have
                }

                log4.Debug("SEARCH RESULT update count is: " + searchResult.Updates.Count);

                foreach (IUpdateException Warning in searchResult.Warnings)
                {
                    Warnings.AppendLine(String.Format("Warning occured during {0} (Error Code {1} Message: {2}", Warning.Context, Warning.HResult, Warning.Message));
                }

                try
                {
                    foreach (WUApiLib.IUpdate3 update in searchResult.Updates)
                    {
                        // Duplicates are checked by UpdateID across all categories searched so
                        // far, so an update matched by two categories is listed only once.
                        if (updateAlreadySeen(finalUpdateResult, update))
                        {
                            log4.Debug(update.Identity.UpdateID + " duplicate");
                            continue;
                        }

                        if (catId == CATEGORY_MICROSOFT_VIEW_WITHOUT_OPTIONALS && update.BrowseOnly)
                        {
                            log4.Debug(update.Identity.UpdateID + " BrowseOnly");
                            continue; //do not display any optionals (e.g. skype)
                        }

                        log4.Debug(update.Identity.UpdateID + " added");
                        finalUpdateResult.updateList.Add(update);

                        if (update.RebootRequired)
                        {
                            finalUpdateResult.restartRequired = true;
                        }

                        // MinValue marks "not yet set". Example: times T1 and then an earlier T2
                        // give T1 first and then T2, so the field ends at the earliest
                        // LastDeploymentChangeTime.
                        if (finalUpdateResult.oldestUpdateTime == DateTime.MinValue)
                        {
                            finalUpdateResult.oldestUpdateTime = update.LastDeploymentChangeTime;
                        }
                        else if (finalUpdateResult.oldestUpdateTime > update.LastDeploymentChangeTime)
                        {
                            finalUpdateResult.oldestUpdateTime = update.LastDeploymentChangeTime;
                        }
                    }

                }
                catch (Exception)
                {//If OS older then WIndows 10 1511 (11-2015) interface Iupdate3 is not supported. use instead IUpdate2 as type
                    // A cast failure can happen partway through the list. Updates added before the
                    // failure are skipped here by updateAlreadySeen and are not added twice.
                    log4.Debug("WindowsUpdate.. IUpdate 3 failed, use IUpdate2");
                    // Same bookkeeping as the IUpdate3 loop, but without the BrowseOnly filter for
                    // the view without optionals.
                    foreach (WUApiLib.IUpdate2 update in searchResult.Updates)
                    {
                        if (updateAlreadySeen(finalUpdateResult, update))
                        {
                            continue;
                        }

                        finalUpdateResult.updateList.Add(update);

                        if (update.RebootRequired)
                        {
                            finalUpdateResult.restartRequired = true;
                        }

                        if (finalUpdateResult.oldestUpdateTime == DateTime.MinValue)
                        {
                            finalUpdateResult.oldestUpdateTime = update.LastDeploymentChangeTime;
                        }
                        else if (finalUpdateResult.oldestUpdateTime > update.LastDeploymentChangeTime)
                        {
                            finalUpdateResult.oldestUpdateTime = update.LastDeploymentChangeTime;
                        }

                    }

                }

                //take last orcFailed OpCode, just to pass the info out that updates are missing....
                if (searchResult.ResultCode != OperationResultCode.orcSucceeded)
                {
                    finalUpdateResult.resultCode = searchResult.ResultCode;
                }

                // Runs after the line above, so a known-problem flag wins over any code the search
                // itself returned.
                if (skipSearch) //override and set orcFailed, because in this case we have a relibale problem
                {
                    finalUpdateResult.resultCode = OperationResultCode.orcFailed;
                }
                log4.Debug("updateResultCode: " + finalUpdateResult.resultCode);
            }

            // Applied after the loop, so a timeout in any category outranks every other result
            // code.
            if (aborted)
            {
                finalUpdateResult.resultCode = OperationResultCode.orcAborted;
            }

            // All warning and hint texts, one per line; empty if none were collected.
            finalUpdateResult.exceptionList = Warnings.ToString();

            return finalUpdateResult;

        }

        private bool updateAlreadySeen(UpdateResult updateResult, IUpdate update)
        {
            return updateAlreadySeen(updateResult.updateList, update);
        }

        private bool updateAlreadySeen(List<WUApiLib.IUpdate2> updateList, WUApiLib.IUpdate update)
        {
            // Linear scan by UpdateID, so checking n updates against the growing list costs on the
            // order of n² comparisons.
            return updateList.Any(i => i.Identity.UpdateID == update.Identity.UpdateID);
        }

        /// <summary>
        /// When neither view string is combined with other IDs, the caller's own list instance is
        /// returned, not a copy.
        /// </summary>
        private List<string> filterCatIDs(List<string> filterCatIDs)
        {

            List<string> catIDsToRetuen = new List<string>();

            if (filterCatIDs.Contains(CATEGORY_MICROSOFT_VIEW) && filterCatIDs.Count > 1)
            {
                filterCatIDs = new List<string> { CATEGORY_MICROSOFT_VIEW };

            }
            else if (filterCatIDs.Contains(CATEGORY_MICROSOFT_VIEW_WITHOUT_OPTIONALS) && filterCatIDs.Count > 1)
            {
                filterCatIDs = new List<string> { CATEGORY_MICROSOFT_VIEW_WITHOUT_OPTIONALS };

            }
            else
            {
                catIDsToRetuen = filterCatIDs;
            }
            return catIDsToRetuen;

        }


    }
}
