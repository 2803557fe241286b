/*
 * Hosts the full-screen, borderless splash and moves it from the first stage to the second. The
 * constructor shows FirstUC and publishes _UpdateHandler as the static UpdateHandler, and invoking
 * that handler swaps in a SecondUC and starts the update runner's task. The runner's calls arrive
 * through the public methods, which forward to the current SecondUC; the show methods first
 * marshal onto the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using QuaneVex.Utilities;

namespace QuaneVex.SmartUpdates.UpdateSplash
{
    public partial class Splash : Form
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Splash));
        /// <summary>
        /// Static and checked under a lock in _UpdateHandler, so the runner's task starts at most
        /// once even if the handler fires again.
        /// </summary>
        public static Task updateTask = null;
        public static EventHandler UpdateHandler;
        UpdateRunner updateRunner;
        private SecondUC updateUC;
        readonly string updatesAvailable;
        readonly int numOfUpdates;

        public Splash(UpdateRunner updateRunner, bool forceUpdateOnReboot) : this(forceUpdateOnReboot)
        {
            this.updateRunner = updateRunner;
            this.updateRunner.UI = this;
        }

        public Splash(bool forceUpdateOnReboot)
        {
            InitializeComponent();

            // −1 means unknown: a missing or empty file, the content "-1" or a parse failure all
            // leave it there, and SecondUC then uses its default estimate.
            numOfUpdates = -1;
            updatesAvailable = PathTools.getDataFolder("updates.available");
            if (File.Exists(updatesAvailable))
            {
                try
                {
                    string fileContent = File.ReadAllText(updatesAvailable);
                    if (!string.IsNullOrEmpty(fileContent) && fileContent != "-1")
                    {
                        numOfUpdates = Convert.ToInt32(fileContent);
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("updates.available file exits, but can't be read: ", ex);
                }
            }
            FirstUC firstUC = new FirstUC(forceUpdateOnReboot);
            panel1.Controls.Add(firstUC);

            UpdateHandler = new EventHandler(_UpdateHandler);
        }

        private void _UpdateHandler(object sender, EventArgs e)
        {
            // Each call replaces the second stage with a fresh SecondUC, while the lock keeps the
            // task from being started twice.
            panel1.Controls.Clear();
            updateUC = new SecondUC(numOfUpdates);
            updateUC.Dock = DockStyle.Fill;
            panel1.Controls.Add(updateUC);

            lock (updateRunner)
            {
                if (updateTask == null)
                {
                    updateTask = updateRunner.start();
                }
            }
        }

        public void showUpdatesFound()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => showUpdatesFound()));
                return;
            }
            updateUC?.showUpdatesFound();
        }

        public void showAllUpdatesInstalled()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => showAllUpdatesInstalled()));
                return;
            }
            updateUC?.showAllUpdatesInstalled();
        }  

        public void showNoUpdatesAvailable()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => showNoUpdatesAvailable()));
                return;
            }
            updateUC?.showNoUpdatesAvailable();
        }  

        public bool WereUpdatesShown()
        {
            return updateUC?.UpdatesFound ?? false;
        }

        /// <summary>
        /// This method and setPatchInformations both need _UpdateHandler to have run, since
        /// updateUC is used without a null check; FinishUpProgress is also reached without
        /// marshaling to the UI thread.
        /// </summary>
        public void signalPatchFinished(int timeToFinishUp)
        {
            updateUC.FinishUpProgress(timeToFinishUp);
        }

        public void setPatchInformations(string message, int currentUpdate)
        {
            updateUC.setPatchInformations(message, currentUpdate);
        }

    }
}
