/*
 * Entry point that reads a command, company and hotline from the command line, plus four more
 * arguments for forceReboot, then runs NotifierAppContext to show the matching notice. It returns
 * 1 for missing arguments, 2 in a remote session of any user not named administrator, and 3 when
 * another instance holds the named mutex. It returns 0 after the message loop ends. A one-shot
 * timer ends the message loop after 20 hours at the latest.
 */
using System;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using System.Threading;

namespace QuaneVex.Notifier
{
    /// <summary>
    /// Selects which notice NotifierAppContext opens; it is chosen from the first argument.
    /// </summary>
    public enum NotifierCommand
    {
        REBOOT,
        FORCEREBOOT,
        UPGRADE,
        FORCEUPGRADE
    }

    /// <summary>
    ///     Receives a command on the command line and notifies the user
    /// </summary>
    internal static class Program
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof (Program));

        /// <summary>
        /// Kept in a static field so the timer stays referenced while the message loop runs.
        /// </summary>
        static System.Threading.Timer shutdownTimer;
 
        [STAThread]
        private static int Main(string[] args)
        {
            XmlConfigurator.Configure();

            log4.Info("Notifier start with " + args.Length + " arguments:");
            foreach (var a in args)
            {
                log4.Info(a);
            }

            if (args.Length == 0)
            {
                log4.Error("No command line arguments");
                return 1;
            }

            // Company and hotline are required for every command, even those that take no further
            // arguments.
            if (args.Length < 3)
            {
                log4.Error("Wrong number of command line arguments - 3 required");
                return 1;
            }

            var commandString = args[0];
            var company = args[1];
            var hotline = args[2];
            var restartTime = DateTime.MinValue;
            var allowDelay = true;
            var allowClose = true;
            var delayOptions = "";


            var command = NotifierCommand.REBOOT;
            switch (commandString)
            {
                case "reboot":
                    log4.Info("command: reboot");
                    command = NotifierCommand.REBOOT;
                    break;

                case "forceReboot":
                    log4.Info("command: forceReboot");
                    // forceReboot expects the restart time, allow-delay flag, allow-close flag and
                    // delay options in positions 3 to 6.
                    if (args.Length < 7)
                    {
                        log4.Error("Wrong number of command line arguments for forceReboot - 7 required");
                        return 1;
                    }


                    var restartTimeStr = args[3];
                    var allowDelayStr = args[4];
                    var allowCloseStr = args[5];
                    var delayOptionsStr = args[6];


                    // An unparsable time leaves restartTime at DateTime.MinValue. bool.Parse
                    // throws for anything other than true or false, ignoring case and surrounding
                    // whitespace.
                    DateTime.TryParse(restartTimeStr, out restartTime);
                    allowDelay = bool.Parse(allowDelayStr);
                    allowClose = bool.Parse(allowCloseStr);
                    delayOptions = delayOptionsStr;
                    command = NotifierCommand.FORCEREBOOT;
                    break;

                case "upgrade":
                    log4.Info("command: upgrade");
                    command = NotifierCommand.UPGRADE;
                    break;

                case "forceupgrade":
                    log4.Info("command: forceupgrade");
                    command = NotifierCommand.FORCEUPGRADE;
                    break;

                // An unknown command is only logged; execution continues with the default REBOOT.
                default:
                    log4.ErrorFormat("Unknown command: {0}", commandString);
                    break;
            }

            log4.Debug("Before administrator command");
            // Exits only in remote sessions of users other than administrator; console sessions
            // continue for every user.
            if (!"administrator".Equals(SystemInformation.UserName, StringComparison.InvariantCultureIgnoreCase) && SystemInformation.TerminalServerSession)
            {
                log4.Info("Notifier is not shown in non administrator RDP sessions");
                return 2;
            }

            log4.Debug("Before mutex");
            // createdNew is false when another process already owns the mutex with this name.
            var mutex = new Mutex(true, "QuaneVex.Notifier", out var createdNew);
            log4.Debug("after mutex");
            if (!createdNew)
            {
                log4.Info("Notifier is already running, this instance will exit");
                return 3;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            log4.Debug("Before notifier app");
            var notifierApp = new NotifierAppContext(command, company, hotline, restartTime, allowDelay, allowClose, delayOptions);
            log4.Debug("Run app");

            try
            {
                // The due time is 60*60*1000*20 = 72,000,000 ms, i.e. 20 hours; a period of -1
                // makes the timer fire once.
                shutdownTimer = new System.Threading.Timer((state) =>
                {
                    Application.Exit();
                }, null, 60 * 60 * 1000 * 20, -1);

            }catch(Exception)
            {
                
            }

            Application.Run(notifierApp);
            // Reached after Application.Run returns; releasing the mutex frees the name for the
            // next instance.
            mutex.ReleaseMutex();
            log4.Info("Notfier end");
            return 0;
        }
    }
}
