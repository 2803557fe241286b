using QuaneVex.Utilities.Firewall;
using CommandLine;
using log4net;
using log4net.Config;
using log4net.Repository;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Threading;

namespace QuaneVex.RemoteInstall.Installer
{
    /// <summary>
    /// Entry point for one remote install or uninstall job. Each step reports progress through
    /// Answer, and the process exit code summarises the outcome.
    /// </summary>
    class Program
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));
        private static string jobID;
        private static Answer answer = null;
        /// <summary>
        /// Step order is preflight, then uninstall, then install. The install steps are copy,
        /// vendor MSI, core MSI, config, services and cleanup. Each failing step sets its own exit
        /// code, and later steps still run.
        /// </summary>
        public static int Main(string[] args)
        {
            // This is registered before anything else so that even a failure during parsing ends
            // with GENERIC_ERROR and a FAIL_GENERIC message.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            log.Debug("Remote Installer started");
            int exitCode = ExitCodes.OK;

            // HelpWriter is null so the parser writes nothing to the console. Parse errors are
            // logged in WithNotParsed instead.
            var parser = new Parser(with => with.HelpWriter = null);
            var parserResult = parser.ParseArguments<Options>(args);
            parserResult
              .WithParsed(options => {

                  jobID = options.JobId;
                  log.Debug("Job ID: " + jobID);

                  // Answer is created only after a job id exists. Until then the
                  // unhandled-exception handler has nothing to report to.
                  answer = new Answer(options.JobId);
                  answer.send(Messages.START);

                  Installer installer = new Installer(jobID, options.Host, answer);
                  answer.send(Messages.REMOTE_HOST.addExtra(options.Host));

                  // A strategy must be chosen before any installer step runs, because every step
                  // delegates to it.
                  installer.selectInstallerStrategy();

                  answer.send(Messages.STEP_PREFLIGHT);
                  if (!installer.preFlightCheck())
                  {
                      answer.send(Messages.FAIL_PREFLIGHT);
                      answer.send(Messages.EXIT_FAIL);
                      exitCode = ExitCodes.PREFLIGHT_FAILED;
                  }

                  // Uninstall runs before install when both flags are given, so a reinstall starts
                  // from a removed agent.
                  if (options.Uninstall)
                  {
                      answer.send(Messages.STEP_UNINSTALL);
                      if (!installer.uninstall())
                      {
                          answer.send(Messages.FAIL_STEP_UNINSTALL);
                          exitCode = ExitCodes.UNINSTALL_FAILED;
                      }
                      // Leftover program data is removed even when uninstall reports failure.
                      installer.deleteQuanevexProgramData();
                  }

                  if (options.Install)
                  {
                      answer.send(Messages.STEP_COPY_MSI);
                      var localPath = options.LocalPath;
                      log.Debug("[DEBUG] raw localPath argument: " + localPath);
                      log.Debug($"[DEBUG] Path.IsPathRooted: {System.IO.Path.IsPathRooted(localPath)}");
                      log.Debug("[DEBUG] Environment.CurrentDirectory: " + Environment.CurrentDirectory);
                      log.Debug("[DEBUG] AppDomain.BaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory);
                      log.Debug("[DEBUG] resolved path: " + (localPath != null ? System.IO.Path.GetFullPath(localPath) : "(none)"));
                      log.Debug("[DEBUG] resolved remoteIntallerPackage path: " + QuaneVex.Utilities.PathTools.getRemoteInstallSetupPath());
                      log.Debug("[DEBUG] resolved getService path: " + QuaneVex.Utilities.PathTools.getServicePath());
                      if (!installer.copyFile(options.LocalPath))
                      {
                          answer.send(Messages.FAIL_STEP_COPY_MSI);
                          exitCode = ExitCodes.COPY_MSI_FAILED;
                      }

                      answer.send(Messages.STEP_INSTALL);
                      // Program data is cleared again before installing, so a plain install
                      // without --uninstall also starts without old data.
                      installer.deleteQuanevexProgramData();

                      // Port 2869/TCP and 1900/UDP are the UPnP ports named in the rule
                      // descriptions. These rules are added through FirewallManager before either
                      // MSI runs.
                      FirewallManager.Instance.addRule("QuaneVex (TCP)", "This is required for automatic OCC Connector discovery via UPnP", 2869, FirewallProtocolType.TCP);
                      FirewallManager.Instance.addRule("QuaneVex (UDP)", "This is required for automatic OCC Connector discovery via UPnP", 1900, FirewallProtocolType.UDP);

                      // The vendor package is installed before the core package. OK and WARNING
                      // are both reported but only ERROR sets INSTALL_FAILED; the Result message
                      // carries the installer code.
                      Result vendorResult = installer.installVendor();
                      switch (vendorResult.State)
                      {
                          case ResultState.OK:
                              answer.send(Messages.OK_INSTALL_VENDOR.addExtra("Code: " + vendorResult.Message));
                              break;
                          case ResultState.WARNING:
                              answer.send(Messages.WARN_INSTALL_VENDOR.addExtra("Code: " + vendorResult.Message));
                              break;
                          case ResultState.ERROR:
                          default:
                              answer.send(Messages.FAIL_STEP_INSTALL.addExtra("Vendor - Code: " + vendorResult.Message));
                              exitCode = ExitCodes.INSTALL_FAILED;
                              break;
                      }

                      // This pause separates the vendor and core installs on the remote host.
                      Thread.Sleep(2000);

                      Result coreResult = installer.installCore();
                      switch (coreResult.State)
                      {
                          case ResultState.OK:
                              answer.send(Messages.OK_INSTALL_CORE.addExtra("Code: " + coreResult.Message));
                              break;
                          case ResultState.WARNING:
                              answer.send(Messages.WARN_INSTALL_CORE.addExtra("Code: " + coreResult.Message));
                              break;
                          case ResultState.ERROR:
                          default:
                              answer.send(Messages.FAIL_STEP_INSTALL.addExtra("Core - Code: " + coreResult.Message));
                              exitCode = ExitCodes.INSTALL_FAILED;
                              break;
                      }

                      // Gives the core install time to settle before its configuration is written.
                      Thread.Sleep(5000);
                      answer.send(Messages.STEP_CREATE_CONFIG);
                      if (!installer.createConfig(options.Customer, options.Secret, options.Parent))
                      {
                          answer.send(Messages.FAIL_STEP_CREATE_CONFIG);
                          exitCode = ExitCodes.CREATE_CONFIG_FAILED;
                      }

                      answer.send(Messages.STEP_START_SERVICE);
                      if (!installer.startServices())
                      {
                          answer.send(Messages.FAIL_STEP_START_SERVICE);
                          exitCode = ExitCodes.START_SERVICE_FAILED;
                      }

                      answer.send(Messages.STEP_DELETE_TEMP);
                      if (!installer.cleanUp())
                      {
                          answer.send(Messages.FAIL_STEP_DELETE_TEMP);
                          exitCode = ExitCodes.DELETE_TEMP_FAILED;
                      }
                  }

                  if (exitCode == ExitCodes.OK)
                  {
                      answer.send(Messages.EXIT_OK);
                  }
                  else
                  {
                      answer.send(Messages.EXIT_FAIL);
                  }
              })
              .WithNotParsed(x => {
                  // Builds the parse-error text without the automatic help and version entries,
                  // and only logs it.
                  var helpText = CommandLine.Text.HelpText.AutoBuild(parserResult, h => {
                      h.AutoHelp = false;
                      h.AutoVersion = false;
                      return CommandLine.Text.HelpText.DefaultParsingErrorsHandler(parserResult, h);
                  }, e => e);
                  log.Error(helpText);
              });

            return exitCode;
        }

        /// <summary>
        /// Last-resort handler: logs the exception, tries to tell the caller, then ends the process
        /// with GENERIC_ERROR.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string errorMessage = "No further information available.";
            if (e != null && e.ExceptionObject != null && e.ExceptionObject is Exception)
            {
                Exception ex = (Exception)e.ExceptionObject;
                errorMessage = ex.Message;
                log.Fatal("This should not have happend. I am sorry but the installation has been aborted.", ex);
            }
            else
            {
                log.Fatal("This should not have happend. I am sorry but the installation has been aborted. There was no Exception.");
            }

            // Reporting may itself fail, for example if the failure came from Answer. It is
            // swallowed so that Exit is still reached.
            try
            {
                if(answer != null)
                {
                    answer.send(Messages.FAIL_GENERIC.addExtra(errorMessage));
                }

            }
            catch (Exception)
            {
            }


            Console.WriteLine("This should not have happend. I am sorry but the installation has been aborted.");
            // Environment.Exit is used so the exit code is set from inside the handler, regardless
            // of where the exception was thrown.
            Environment.Exit(ExitCodes.GENERIC_ERROR);
        }

    }
}
