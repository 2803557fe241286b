using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using static QuaneVex.Utilities.LanguageUtils;
using static QuaneVex.Utilities.PathTools;


namespace QuaneVex.SmartUpdates.UpdateSplash
{
  /// <summary>
  /// Drives the splash from the service's progress files. It asks the service to shut down and
  /// patch, then polls until the done marker appears or the agent exits.
  /// </summary>
  public class UpdateRunner
  {
    private static readonly ILog log4 = LogManager.GetLogger(typeof(UpdateRunner));

    public Splash UI { get; internal set; }

    private readonly string doneFile = getDataFolder("patchRun.done");
    private readonly string jobFile  = getDataFolder("current.job");
    private readonly string forceEnabled = getDataFolder("suEnabled.force");
    private readonly string signalReceived = getDataFolder("suSignal.received");
    private readonly string splashRequired = getDataFolder("suSplashRequired.signal");

    // init start
    private string currentJob = string.Empty;
    private int signalCounter = 0;
    private int currentUpdate = 0;
    private bool updatesFoundShown = false;

    //  UpdateService Shutdown
    private const int SHUTDOWN_COMMAND = 200;

    /// <summary>
    /// Runs on a pool thread and completes only after the done event is set, then removes the
    /// signal, splash and job files.
    /// </summary>
    public Task start()
    {
      return Task.Run(() =>
      {
        Process sensorhub = null;
        ManualResetEvent done = new ManualResetEvent(false);
        Stopwatch sw = Stopwatch.StartNew();
        bool stopPending = false;
        try
        {
          using (var service = new ServiceController("CCService"))
          {
            // StopPending means the service is already patching during its own shutdown, so no
            // command is sent and the done marker is left alone.
            stopPending = service.Status == ServiceControllerStatus.StopPending;
          }
        }
        catch (Exception e)
        {
          log4.Debug("Could not check CCService status", e);
        }

        // Otherwise the done marker from an earlier run is removed first, so that the poll does
        // not end at once.
        if (stopPending)
        {
          log4.Info("CCService is StopPending — preshutdown is handling patches. Skipping delete and signal.");
        }
        else
        {
          // prevent Closing by deleting done File
          IgnoreErrors(() => { File.Delete(doneFile); });
        }

        // exit if no sensorhub is running
        try
        {
          // If several processes match, the last one listed is watched. If none match, the run
          // aborts before any command is sent.
          foreach (var process in Process.GetProcessesByName("clientagentcontainerservice"))
          {
            sensorhub = process;
          }
        }
        catch (Exception e)
        {
          log4.Fatal("Error finding Sensorhub. Aborting.", e);
          return;
        }

        if (sensorhub == null)
        {
          log4.Fatal("Sensorhub service not found. Aborting.");
          return;
        }

        // if not stopPending, send shutdown command
        if (!stopPending)
        {
          log4.Debug("try to send SHUTDOWN signal to Sensorhub");
          // Sent before the timer starts, so the first poll can already see the signalReceived
          // file.
          triggerShutdownEvent();
        }
        // if done, stop
        // Creating a timer with a 2 second interval.
        var updateStatusTimer = new System.Timers.Timer(2000) { AutoReset = false };
        ElapsedEventHandler poll = delegate (object sender, ElapsedEventArgs e)
        {
          // Runs every 2000 ms until the done event is set.
          string foundJobContent;
          try
          {
            // Check for progress
            if (File.Exists(jobFile))
            {
              foundJobContent = File.ReadAllText(jobFile);
              log4.Info("current.job content: " + foundJobContent);
              // new job found, create message for splash
              if (foundJobContent != currentJob)
              {
                currentJob = foundJobContent;
                currentUpdate++;
                // show updates found to user since there is at least one update
                if (currentUpdate == 1 && updatesFoundShown == false)
                {
                  updatesFoundShown = true;
                  UI.showUpdatesFound();
                  Thread.Sleep(2000);
                }
              }
              // Progress is refreshed on every poll, not only when the job changes.
              UI.setPatchInformations(foundJobContent, currentUpdate);
            }
          }
          catch (Exception ex)
          {
            log4.Error(ex);
          }
          // check finish first..
          if (File.Exists(doneFile))
          {
            log4.Debug("done Marker found ---> Exit");
            // log info only if we got info from the service
            try
            {
              String DoneContent = File.ReadAllText(doneFile);
              log4.Info("Total jobs processed: " + currentUpdate.ToString());
              log4.Info("done Marker content: " + DoneContent);
              log4.Info("done Marker last write time: " + File.GetLastWriteTime(doneFile).ToString());
            }
            catch (Exception)
            {
            }
            // The final screen depends on what the UI reports was shown, not on currentUpdate.
            if (UI.WereUpdatesShown() == false)
            {
              log4.Info("No updates were displayed in UI");
              UI.showNoUpdatesAvailable();
              Thread.Sleep(4000);
            }
            else
            {
              UI.showAllUpdatesInstalled();
              Thread.Sleep(3000);
            }

            try
            {
              String DoneContent = File.ReadAllText(doneFile);
              log4.Info("Total jobs processed: " + currentUpdate.ToString());
              log4.Info("done Marker content: " + DoneContent);
              log4.Info("done Marker last write time: " + File.GetLastWriteTime(doneFile).ToString());
            }
            catch (Exception)
            {
            }
            // Setting the event releases WaitOne in start, which stops the timer and runs the
            // cleanup.
            UI.signalPatchFinished(1000);
            done.Set();
          }
          else
          {
            log4.Debug("Sensorhub service exists: " + sensorhub.Id + " , exited: " + sensorhub.HasExited);
            // An exited agent ends the run unless a welrato process is present, because patching may
            // have been restarted through this tool.
            if (sensorhub.HasExited)
            {
              bool bReplacementAgentRunning = false; 
              try
              {
                foreach (var process in Process.GetProcessesByName("welrato"))
                {
                  bReplacementAgentRunning=true;
                  log4.Debug("Sensorhub exited, but welrato found!");
                }
              }
              catch (Exception)
              {

              }
              if (!bReplacementAgentRunning)
                done.Set();
              // Exception: check if welrato is running, since patching may be restarted manually using this tool!
            }
            else if (!stopPending && !File.Exists(signalReceived) && signalCounter == 0)
            {
              // The command is re-sent at most once, when the service has not confirmed receipt by
              // the first poll that finds it missing.
              log4.Warn("signalReceived file not found after initial signal.");
              triggerShutdownEvent();
              signalCounter++;
            }
          }
        };
        // Hook up the Elapsed event for the timer. One poll runs at a time: the timer is started
        // again once the poll has returned, also after it threw, until the done event is set.
        updateStatusTimer.Elapsed += (sender, e) =>
        {
          try { poll(sender, e); }
          finally { if (!done.WaitOne(0)) updateStatusTimer.Start(); }
        };
        updateStatusTimer.Start();
        // wait for done signal

        done.WaitOne();
        log4.Info("UpdateRunner finished after " + sw.Elapsed.TotalSeconds.ToString() + " second; jobs processed: " + currentUpdate.ToString());
        // Cleanup runs only after completion, so later runs start without stale signal or job
        // files.
        updateStatusTimer.Stop();
        try { if (File.Exists(signalReceived)) File.Delete(signalReceived); } catch (Exception e) { log4.Debug("Deletion of signalReceived file failed", e); }
        try { if (File.Exists(splashRequired)) File.Delete(splashRequired); } catch (Exception e) { log4.Debug("Deletion of splashRequired file failed", e); }
        try { if (File.Exists(jobFile)) File.Delete(jobFile); } catch (Exception e) { log4.Debug("Deletion of jobFile file failed", e); }

      });
    }

    /// <summary>
    /// Trigger the shutdown of the service via a command send to it
    /// </summary>
    private void triggerShutdownEvent()
    {
      // Only a service named exactly CCService receives the command.
      foreach (var service in ServiceController.GetServices())
      {
        if (service.ServiceName == "CCService")
        {
          // The force file is created before the command, so it exists when the service handles
          // the command.
          try { using (File.Create(forceEnabled)) { } }
          catch (Exception e) { log4.Debug("Could not write suEnable.force", e); }
          try
          {
            // 200 lies in the 128–255 range that Windows allows for custom service control codes.
            service.ExecuteCommand(SHUTDOWN_COMMAND);
            log4.Debug("Service found, shutdown signal send. Service status: " + service.Status.ToString());
          }
          catch (Exception e)
          {
            log4.Error("SHUTDOWN command failed", e);
          }
        }
      }
    }
  }
}
