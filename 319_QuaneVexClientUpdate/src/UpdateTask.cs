/*
 * Runs a recurring update check through two protocols. start passes run to the base class's
 * doStart with timing values from Constants.GetMSecByMin(0) and GetMSecByMin(370). Each run looks
 * up a file depot URL and builds an Updater, which loads a JSON manifest and stages the files it
 * lists. It falls back to the older remote protocol in checkForUpdate unless the manifest
 * suppresses it. On that older path the remote master is asked for UpdateInfo, told to start a
 * required update, and installUpdate then records the version with UpdateFileWriter.
 */
using System;

using log4net;

using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.RPC;
using QuaneVex.DataTypes.Xception;
using QuaneVex.Interfaces.Remote;
using QuaneVex.Interfaces.Task;
using QuaneVex.Utilities;
using QuaneVex.Utilities.FileWriter;

namespace QuaneVex.Client.Update
{
    public class UpdateTask : GenericTask
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(UpdateTask));

        private readonly int currentContainerVersion;
        private readonly int customerNr;
        private readonly IContainerLink containerLink;
        private readonly IRemoteMasterContainer communication;

        public UpdateTask(int currentContainerVersion, int customerNr, IContainerLink containerLink, IRemoteMasterContainer communication)
        {
            this.currentContainerVersion = currentContainerVersion;
            this.customerNr = customerNr;
            this.containerLink = containerLink;
            this.communication = communication;
        }

        public override ITask start()
        {
            log.Debug("start updateTask");
            return doStart(run, null, Constants.GetMSecByMin(0), Constants.GetMSecByMin(370));
        }

        private void run(object state)
        {
            log.Info("starting update check");

            string fileDepotUrl = null;
            try
            {
                // If the depot lookup throws, fileDepotUrl stays null and Updater is still built
                // with that null value.
                fileDepotUrl = containerLink.findFiledepot();
            }
            catch (Exception) { }

            // Use new updater
            try
            {
                var updater = new Updater(currentContainerVersion, customerNr, fileDepotUrl);
                if (updater.UpdateRequired)
                {
                    log.Info("A new update was found. Restarting to perform update.");
                    // ReviveFileWriter is signalled before performUpdate, which repeats the same
                    // call before each download.
                    ReviveFileWriter.Instance.setLong(false);
                    updater.performUpdate();
                    // RestartRequired is set only at the end of performUpdate, after
                    // update_available has been written.
                    if (updater.RestartRequired)
                    {
                        log.Info("Updater requested service restart.");
                        ReviveFileWriter.Instance.setNow(true);
                    }
                }

                // SupressOldUpdate starts false and is set only from the manifest, so the old
                // protocol also runs when no manifest was loaded or the six-hour throttle skipped
                // loading.
                if (!updater.SupressOldUpdate)
                {
                    checkForUpdate();
                }
            }
            catch (Exception e)
            {
                log.Error("Update V2 malfunctioned.", e);
                // Just in case Updater does not work anymore do the old job
                log.Error("Doing old style Update just to be safe.");
                checkForUpdate();
            }

            log.Info("finished update check");
        }

        private void checkForUpdate()
        {
            // Use old update protocol
            UpdateInfo availableUpdateInfos = communication.getUpdateInfo(currentContainerVersion);
            // A null UpdateInfo ends the check without contacting the master again.
            if (availableUpdateInfos == null)
            {
                log.Warn("remote version information is empty, no update possible");
                return;
            }

            log.InfoFormat("current available version {0}; required: {1}", availableUpdateInfos.version,
                availableUpdateInfos.required);
            // When an update is available but not marked required, nothing is started or
            // installed.
            if (!availableUpdateInfos.required)
            {
                return;
            }

            try
            {
                log.InfoFormat("start update to version {0}", availableUpdateInfos.version);
                communication.startUpdate(availableUpdateInfos.version);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // Any failure of startUpdate is logged and rethrown as MainException, so
                // installUpdate is not reached.
                throw new MainException("can not start update, unkown reason", true);
            }

            // The bool returned by installUpdate is discarded here.
            installUpdate(availableUpdateInfos.version);
        }

        public bool installUpdate(int version)
        {
            string updateFile = System.IO.Path.Combine(PathTools.getRootPath(), Constants.EXECUTABLE_UPDATER_NAME);
            log.Info("install update");
            // The version is recorded only if the updater executable exists in the root path;
            // otherwise the call returns false.
            if (System.IO.File.Exists(updateFile))
            {
                return UpdateFileWriter.Instance.setVersion(version);
            }

            log.Error("updater does not exist");
            return false;
        }
    }
}
