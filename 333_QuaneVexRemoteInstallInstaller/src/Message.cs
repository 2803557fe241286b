/*
 * Defines progress messages sent from an install job, and the fixed catalog of them. Each Message
 * pairs a stable id with display text, an optional extra detail and a MessageState. asJson turns a
 * Message into the JSON object that Answer.send writes as one pipe line. Catalog entries are
 * static shared instances, so addExtra changes the extra stored on that instance for every later
 * send of it until it is set again. A process-wide counter numbers the serialized messages in the
 * order asJson() is called.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;
using System;
using System.Linq;

namespace QuaneVex.RemoteInstall.Installer
{
    public class Message
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Message));
        /// <summary>
        /// Stable machine key such as remoteInstall.start, while text holds the human-readable
        /// line.
        /// </summary>
        private string id;
        private string text;
        private string extra;
        /// <summary>
        /// Serialized by its enum name.
        /// </summary>
        private MessageState state;
        /// <summary>
        /// Shared by every Message, so numbering runs across all messages of the process, not per
        /// instance. It starts at 0, so the first serialized message gets 1.
        /// </summary>
        private static uint count = 0;

        /// <summary>
        /// Private so a Message can only be built with an id, text and state.
        /// </summary>
        private Message()
        {
        }

        internal Message(string id, string text, string extra, MessageState state)
        {
            this.id = id;
            this.text = text;
            this.extra = extra;
            this.state = state;

        }

        /// <summary>
        /// Defaults extra to the empty string, which asJson leaves out of the JSON.
        /// </summary>
        internal Message(string id, string text, MessageState state)
            : this(id, text, String.Empty, state)
        {
        }

        /// <summary>
        /// Returns the same instance, allowing answer.send(Messages.X.addExtra(...)). On a catalog
        /// entry the value persists, so a later send of that entry without addExtra repeats the old
        /// detail.
        /// </summary>
        public Message addExtra(String extra)
        {
            this.extra = extra;
            return this;
        }
        public string Id
        {
            get { return this.id; }
        }

        public string Text
        {
            get { return this.text; }
        }

        /// <summary>
        /// Unlike Id and Text, Extra is writable, both here and through addExtra.
        /// </summary>
        public string Extra
        {
            get { return this.extra; }
            set { this.extra = value; }
        }

        /// <summary>
        /// Adds keys in a fixed order: id, count, text, extra only when non-empty, date and state.
        /// date is the current local time passed through DateTools.getMilliseconds, and state is
        /// the enum name, such as ERROR. The order argument is written as given and does not touch
        /// the shared counter.
        /// </summary>
        public JObject asJson(uint order)
        {
            JObject obj = new JObject();
            obj.Add("id", this.Id);
            obj.Add("count", order);
            obj.Add("text", this.Text);
            if (!String.IsNullOrEmpty(this.Extra))
            {
                obj.Add("extra", this.Extra);
            }
            obj.Add("date", DateTools.getMilliseconds(DateTime.Now, false));
            obj.Add("state", this.state.ToString());
            return obj;
        }

        public JObject asJson()
        {
            // Pre-increments the shared counter: with count at 0, the first call serializes count
            // 1 and the next serializes 2.
            return asJson(++count);
        }
    }

    /// <summary>
    /// Catalog of the predefined messages, grouped by step. The id string is the stable key a
    /// reader can match on, and the MessageState gives the severity.
    /// </summary>
    public static class Messages
    {
        public static readonly Message START = new Message("remoteInstall.start", "Remote install started", MessageState.INFORMATION);

        public static readonly Message COULD_NOT_PARSE_PARAMETERS = new Message("remoteInstall.parse_error", "Could not parse command arguments.", MessageState.ERROR);
        public static readonly Message EXIT_FAIL = new Message("remoteInstall.exit_fail", "Exiting with errors", MessageState.ERROR);
        public static readonly Message EXIT_OK = new Message("remoteInstall.exit_OK", "Exiting successfuly", MessageState.OK);

        public static readonly Message REMOTE_HOST = new Message("remoteInstall.remote_host", "using remote host", MessageState.INFORMATION);

        public static readonly Message ACCESS_DENIED = new Message("remoteInstall.access_denied", "Could not start remote install process, access was denied.", MessageState.ERROR);

        public static readonly Message STEP_PREFLIGHT = new Message("remoteInstall.step_preflight", "Preflight check, checking for requirements", MessageState.INFORMATION);
        public static readonly Message STEP_UNINSTALL = new Message("remoteInstall.step_uninstall", "Uninstalling QuaneVex", MessageState.INFORMATION);
        public static readonly Message STEP_COPY_MSI = new Message("remoteInstall.step_copy_msi", "Copying MSI files to target system", MessageState.INFORMATION);
        public static readonly Message STEP_INSTALL = new Message("remoteInstall.step_install", "Installing QuaneVex", MessageState.INFORMATION);
        public static readonly Message STEP_CREATE_CONFIG = new Message("remoteInstall.step_create_config", "Creating config files", MessageState.INFORMATION);
        public static readonly Message STEP_START_SERVICE = new Message("remoteInstall.step_start_service", "Starting QuaneVex services", MessageState.INFORMATION);
        public static readonly Message STEP_DELETE_TEMP = new Message("remoteInstall.step_delete_temp", "Deleting temporary files", MessageState.INFORMATION);

        public static readonly Message FAIL_GENERIC = new Message("remoteInstall.fail_generic", "Something unexpected happend. Sorry the install has been aborted.", MessageState.ERROR);
        public static readonly Message FAIL_PREFLIGHT = new Message("remoteInstall.fail_preflight", "Preflight check failed.", MessageState.ERROR);

        /// <summary>
        /// Sent by preFlightCheck for the write test on C$; the IO and generic failure entries
        /// carry the exception message as extra.
        /// </summary>
        public static readonly Message CHECK_FILE_ACCESS = new Message("remoteInstall.check_file_access", "Checking for file access on the the remote system", MessageState.INFORMATION);
        public static readonly Message FAIL_FILE_ACCESS_RIGHTS = new Message("remoteInstall.fail_file_access_rights", "Insufficent rights to access the remote filesystem", MessageState.ERROR);
        public static readonly Message FAIL_FILE_ACCESS_IO = new Message("remoteInstall.fail_file_access_io", "Could not access remote filesystem, the most likely cause is insufficent rights", MessageState.ERROR);
        public static readonly Message FAIL_FILE_ACCESS_GENERIC = new Message("remoteInstall.fail_file_access_generic", "Could not access remote filesystem but I don't know why.", MessageState.ERROR);
        public static readonly Message OK_FILE_ACCESS = new Message("remoteInstall.ok_file_access", "File access on remote system granted", MessageState.OK);

        /// <summary>
        /// The RPC check sends CHECK_RPC, then OK_CHECK_RPC or FAIL_CHECK_RPC, the latter with the
        /// socket error code name as extra.
        /// </summary>
        public static readonly Message CHECK_RPC = new Message("remoteInstall.check_rpc", "Checking for access to the RPC service on the remote system", MessageState.INFORMATION);
        public static readonly Message OK_CHECK_RPC = new Message("remoteInstall.ok_check_rpc", "RPC access granted", MessageState.OK);
        public static readonly Message FAIL_CHECK_RPC_REFUSED = new Message("remoteInstall.fail_check_rpc_refused", "The remote system refused access to the RPC service, please use a user account with administrative rights on the target system", MessageState.ERROR);
        public static readonly Message FAIL_CHECK_RPC = new Message("remoteInstall.fail_check_rpc", "Could not access the RPC service on the remote system", MessageState.ERROR);

        /// <summary>
        /// NO_FRAMEWORK_FOUND and STEP_INSTALL_FRAMEWORK precede an install attempt in
        /// preFlightCheck. OK_CHECK_FRAMEWORK closes the check whether or not an install was
        /// needed.
        /// </summary>
        public static readonly Message CHECK_FRAMEWORK = new Message("remoteInstall.check_framework", "Checking for .NET Framework 4.5.1 on remote system", MessageState.INFORMATION);
        public static readonly Message STEP_INSTALL_FRAMEWORK = new Message("remoteInstall.step_install_framework", "Installing .NET Framework 4.5.1 on remote system", MessageState.INFORMATION);
        public static readonly Message NO_FRAMEWORK_FOUND = new Message("remoteInstall.no_framework_found", ".NET Framework 4.5.1 is not installed", MessageState.INFORMATION);
        public static readonly Message FAIL_STEP_INSTALL_FRAMEWORK = new Message("remoteInstall.fail_step_install_framework", "The .NET Framework 4.5.1 could not be installed", MessageState.ERROR);
        public static readonly Message FAIL_STEP_INSTALL_FRAMEWORK_GENERIC = new Message("remoteInstall.fail_step_install_framework_generic", "The .NET Framework 4.5.1 could not be installed", MessageState.ERROR);
        public static readonly Message OK_CHECK_FRAMEWORK = new Message("remoteInstall.ok_check_framework", ".NET Framework 4.5.1 found", MessageState.OK);

        /// <summary>
        /// OK_FILE_COPY is sent after each copied file with the destination path as extra;
        /// FAIL_FILE_COPY carries the exception message.
        /// </summary>
        public static readonly Message OK_FILE_COPY = new Message("remoteInstall.ok_file_copy", "File copied", MessageState.OK);
        public static readonly Message FAIL_FILE_COPY = new Message("remoteInstall.fail_file_copy", "File copy failed", MessageState.ERROR);

        /// <summary>
        /// WARNING rather than ERROR: sent once per setup file that could not be removed, with that
        /// file's path as extra.
        /// </summary>
        public static readonly Message FAIL_DELETE_REMOTE_INSTALL_FILES = new Message("remoteInstall.fail_delete_remote_install_files", "Could not delete the remote install files", MessageState.WARNING);        

        /// <summary>
        /// Sent by createConfig with the exception message as extra, including the text of the
        /// failed install-folder lookup.
        /// </summary>
        public static readonly Message FAIL_CREATE_CONFIG = new Message("remoteInstall.fail_create_config", "Could not create config file on the remote system", MessageState.ERROR);

        /// <summary>
        /// Exactly one of the three strategy messages is sent per selectInstallerStrategy call,
        /// before the chosen strategy is stored.
        /// </summary>
        public static readonly Message STRATEGY_WMI = new Message("remoteInstall.strategy_wmi", "Using install strategy W-1", MessageState.INFORMATION);
        public static readonly Message STRATEGY_SERVICE = new Message("remoteInstall.strategy_service", "Using install strategy S-2", MessageState.INFORMATION);
        
        public static readonly Message STRATEGY_TASK = new Message("remoteInstall.strategy_task", "Using install strategy T-3", MessageState.INFORMATION);

        public static readonly Message FAIL_STEP_UNINSTALL = new Message("remoteInstall.fail_step_uninstall", "Could not uninstall QuaneVex", MessageState.ERROR);
        public static readonly Message FAIL_STEP_COPY_MSI = new Message("remoteInstall.fail_step_copy_msi", "Could not copy MSI files to remote system", MessageState.ERROR);
        public static readonly Message FAIL_STEP_INSTALL = new Message("remoteInstall.fail_step_install", "Could not install QuaneVex", MessageState.ERROR);
        public static readonly Message FAIL_STEP_START_SERVICE = new Message("remoteInstall.fail_step_start_service", "Could not start the QuaneVex services", MessageState.ERROR);
        public static readonly Message FAIL_STEP_CREATE_CONFIG = new Message("remoteInstall.fail_step_create_config", "Could not create the config files", MessageState.ERROR);
        public static readonly Message FAIL_STEP_DELETE_TEMP = new Message("remoteInstall.fail_step_delete_temp", "Could not delete temporary files", MessageState.WARNING);

        /// <summary>
        /// Sent by the best-effort hostname comparison with "Actual hostname: " plus the name read
        /// from netsetup.log as extra. Nothing follows the prefix when no name was found.
        /// </summary>
        public static readonly Message FAIL_HOSTNAME_MISMATCH = new Message("remoteInstall.fail_hostname_mismatch", "The hostname of the remote computer does not match the name in the ActiveDirectory.", MessageState.ERROR);

        public static readonly Message OK_INSTALL_CORE = new Message("remoteInstall.ok_install_core", "QuaneVex Core installed", MessageState.OK);
        public static readonly Message OK_INSTALL_VENDOR = new Message("remoteInstall.ok_install_vendor", "QuaneVex Vendor installed", MessageState.OK);

        public static readonly Message WARN_INSTALL_CORE = new Message("remoteInstall.warn_install_core", "QuaneVex Core installed with warnings", MessageState.WARNING);
        public static readonly Message WARN_INSTALL_VENDOR = new Message("remoteInstall.warn_install_vendor", "QuaneVex Vendor installed with warnings", MessageState.WARNING);

        public static readonly Message UNKOWN_ACTION = new Message("remoteInstall.unkown_action", "The action requested is unknown.", MessageState.ERROR);
        
        public static readonly Message FAIL_PROCCES_OCC_MESSAGE = new Message("remoteInstall.fail_proccess_occ_message", "The message send from the OCC caused a generic error.", MessageState.ERROR);
        public static readonly Message DOWNLOADING_PACKAGES = new Message("remoteInstall.downloading_packages", "The download of the setup files has started.", MessageState.INFORMATION);
        public static readonly Message DELETED_CACHED_PACKAGES = new Message("remoteInstall.deleted_cached_packages", "The cached setup file have been deleted.", MessageState.OK);

        /// <summary>
        /// Despite its id, FAIL_SE_NOT_INSTALLED means an install folder was found, and
        /// OK_SE_NOT_INSTALLED means none was; both follow CHECK_SE_NOT_INSTALLED in
        /// preFlightCheck.
        /// </summary>
        public static readonly Message CHECK_SE_NOT_INSTALLED = new Message("remoteInstall.check_se_not_installed", "Checking to see if QuaneVex is already installed on this system.", MessageState.INFORMATION);
        public static readonly Message FAIL_SE_NOT_INSTALLED = new Message("remoteInstall.fail_se_not_installed", "QuaneVex is already installed.", MessageState.ERROR);
        public static readonly Message OK_SE_NOT_INSTALLED = new Message("remoteInstall.ok_se_not_installed", "QuaneVex is not installed.", MessageState.OK);

        public static readonly Message FAIL_START_INSTALLER = new Message("remoteInstall.failStartInstaller", "Cannot start installer instance.", MessageState.ERROR);

        public static readonly Message FAIL_PIPE = new Message("remoteInstall.failPipe", "Communication with the remote installer failed.", MessageState.ERROR);
    }
}
