/*
 * Runs a MasterContainerController as a Windows service named "MACService". Main writes the
 * service description into the registry and then hands the service to the service control manager.
 * OnStart configures logging, hooks unhandled exceptions, checks that the config file exists,
 * raises the thread-pool minimum and locks down data directories, then queues the controller start
 * on a pool thread, so OnStart returns without waiting for it. OnStop and OnShutdown both go
 * through doStop. A terminating exception, or one that asks for a restart, triggers a controller
 * restart.
 */
using System;
using log4net;
using QuaneVex.Utilities;
using System.ServiceProcess;
using System.Diagnostics;
using QuaneVex.Database.Log;
using QuaneVex.Database;
using QuaneVex.DataTypes.Xception;
using System.Threading;
using Microsoft.Win32;
using QuaneVex.Client.OccConnectorService;
using System.Net;
using QuaneVex.Client.OccConnector.Service.Properties;
using QuaneVex.Client.Controller.MasterContainerNS;
using System.Security;
using System.Security.Principal;

namespace QuaneVex.Client.OccConnectorService
{
    public class MasterServerService : ServiceBase
    {

        #region attributes

        private static readonly ILog log4 = LogManager.GetLogger(typeof(MasterServerService));

        /// <summary>
        /// Created in the constructor and shared by startServer, doStop and the unhandled-exception
        /// handler, which may call it from different threads.
        /// </summary>
        private MasterContainerController controller;

        private System.ComponentModel.IContainer components;

        #endregion

        #region constructor
        public MasterServerService()
        {
            InitializeComponent();
            controller = new MasterContainerController();
            // enable TLS 1.2 protocol.
            System.Net.ServicePointManager.Expect100Continue = false;
            // The flags enable TLS 1.0 and TLS 1.2 together, and the setting applies to every
            // later ServicePointManager connection in this process, not only the controller's.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
        }

        #endregion
        #region events

        /// <summary>
        /// Registered in OnStart, so it only sees exceptions raised after the service has started.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            bool isTerminating = false;
            bool forceRestart = false;
            // get the state of IsTerminating
            isTerminating = e.IsTerminating;
            // Only a MainException can request a restart; for any other exception type
            // forceRestart stays false and IsTerminating alone decides.
            if (e.ExceptionObject is MainException)
            {
                log4.Error("exception is MainException");
                try
                {
                    forceRestart = ((MainException)e.ExceptionObject).ForceServiceRestart;
                }
                catch 
                {
                    //ignore
                }
            }

            // For example, a MainException with ForceServiceRestart true restarts the controller
            // even when IsTerminating is false, while a plain exception that is not terminating is
            // only logged.
            if (isTerminating || forceRestart)
            {
                log4.Error("general error, application is terminating", e.ExceptionObject as Exception);
                if (controller != null)
                {
                    log4.Error("perform restart");
                    LogDB.Instance.log(LogCat.Unknown, LogType.Exception, (Exception)e.ExceptionObject);
                    controller.restart();
                }
                else
                {
                    log4.Error("perform stop");
                    LogDB.Instance.log(LogCat.Unknown, LogType.Error, (Exception)e.ExceptionObject);
                    Stop();
                }
            }
            else
            {
                log4.Error("general error, but application is not terminating", e.ExceptionObject as Exception);
                // controller did not stop the application -> nothing to do
            }
        }

        protected override void OnStart(string[] args)
        {
            // Logging is configured first so that every later log call in OnStart uses the loaded
            // configuration.
            log4net.Config.XmlConfigurator.Configure();
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            log4.Info("start service");
            LogDB.Instance.log(LogCat.Unknown, LogType.Message, this.ToString(), "Service start");
            string configFile = System.IO.Path.Combine(PathTools.getConfigPath(), "se3_mac.conf");
            log4.Debug("looking for config file: " + configFile);
            // When the file is missing, the service stops and returns at once, so no thread-pool
            // change, directory lockdown or controller start happens.
            if (!System.IO.File.Exists(configFile))
            {
                log4.Error("configuration file not found");
                Stop();
                return;
            }

            // Increase minimum worker threads in thread pool.
            int workerThreads, completionPortThreads;
            ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
            // Only the worker minimum changes, to 50; the completion-port minimum is passed back
            // unchanged from the value just read.
            ThreadPool.SetMinThreads(50, completionPortThreads);

            // Runs synchronously before the controller is queued, so the directories are locked
            // down before the controller can use them.
            secureDataDirectories();

            // start main Controller
            ThreadPool.QueueUserWorkItem(startServer);
        }

        /// <summary>
        /// Ensures that the directories are set to lockdown to admins only.
        /// </summary>
        private void secureDataDirectories()
        {
            string[] dirsOfInterest = new string[] { PathTools.getUpdateV2Path(), PathTools.getRemoteActionPath(), PathTools.getConfigPath() };
            foreach (string currDir in dirsOfInterest)
            {
                try
                {
                    // Each directory is handled on its own, so a failure on one is logged and the
                    // loop still tries the rest.
                    bool wasModified = SecurityTools.EnsureDirectoryLockedDownToAdminsOnly(currDir);
                    log4.Debug(String.Format("ProgramData--> {0} permissions needed change: {1}", currDir, wasModified));
                }
                catch (Exception ex)
                {
                    log4.Error("could not secure " + currDir, ex);
                }
            }
        }
        /// <summary>
        /// Used to start controller in separate thread.
        /// </summary>
        /// <param name="state"></param>
        private void startServer(Object state)
        {
            // Runs on a thread-pool thread, so an exception it lets escape goes unhandled and
            // reaches CurrentDomain_UnhandledException.
            controller.start();
        }

        protected override void OnStop()
        {
            doStop();
        }

        /// <summary>
        /// Called only because InitializeComponent sets CanShutdown to true; a system shutdown then
        /// stops the controller the same way as a normal stop.
        /// </summary>
        protected override void OnShutdown()
        {
            doStop();
        }

        //shutdown service
        private void doStop()
        {
            log4.Info("stopping service");
            LogDB.Instance.log(LogCat.Unknown, LogType.Warning, this.ToString(), "Service stop");

            if (controller != null)
            {
                controller.stop();
            }
        }

        #endregion
        #region main
        private static void Main()
        {
            try
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                new MasterServerService()
                };
                // The key name must match the ServiceName set in InitializeComponent. Any
                // exception here is caught below, which prints its message and ends Main without
                // running the service.
                SetServiceDescription("MACService");
                // Blocks until the service has stopped; Exit(0) then ends the process with a
                // success code.
                ServiceBase.Run(ServicesToRun);

                System.Environment.Exit(0);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
    #endregion

        }

        private static void SetServiceDescription(string serviceName)
        {
            string Description = Resources.serviceDescription;
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName, true))
            {
                regKey.SetValue("Description", Description, RegistryValueKind.String);
            }
        }


        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // MasterServerService
            // 
            this.CanShutdown = true;
            this.ServiceName = "MACService";

        }
        #endregion
    }
}
