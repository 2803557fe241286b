using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Runtime.InteropServices;
using log4net;
using Microsoft.Win32.TaskScheduler;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask
{
    public class TaskManagement
    {
        private const int MAX_PATH = 260;
        private readonly PowerShellDetector powerShellDetector;

        [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
        private static extern bool PathFindOnPath([In, Out] StringBuilder pszFile, [In] string[] ppszOtherDirs);

        private IList<PowerShellInfo>? PowerShellRuntimes { get; set; }

        private static readonly ILog log = LogManager.GetLogger(typeof(TaskManagement));

        public readonly string TASK_FOLDER_NAME = "QuaneVex Tasks";
        private readonly string TASK_FILE_FOLDER = PathTools.getDataFolder("tasks");

        private readonly string[] POWERSHELL_NAMES = { "powershell.exe", "pwsh.exe" };



        private object lockObj = new object();

        private TaskManagement()
        {
            powerShellDetector = new PowerShellDetector();
            PowerShellRuntimes = powerShellDetector.Detect();

            if (!Directory.Exists(TASK_FILE_FOLDER))
                try { Directory.CreateDirectory(TASK_FILE_FOLDER); }
                catch (Exception ex)
                {
                    log.Error("have not been able to create task directory; task module will not run;", ex);
                }
        }


        public static readonly TaskManagement Instance = new TaskManagement();

        private String? GetPreferredExecutablePath(RemoteTask task)
        {
            log.InfoFormat($"Getting preferred executable path for task " + task.Id);
            log.InfoFormat($"Trying to get executable path for preferred PowerShell runtime {task.DefaultPowerShellKind} with fallback={task.PowerShellKindFallback}");

            // Runtimes are detected in the constructor and again at the start of each
            // validateLocalTasks call, so this reflects the most recent detection.
            if (PowerShellRuntimes == null || PowerShellRuntimes.Count == 0)
                throw new InvalidOperationException("No PowerShell runtime available.");

            if (task.DefaultPowerShellKind == PowerShellRuntimeKind.Unknown)
                throw new InvalidOperationException("Preferred PowerShell runtime kind is unknown.");

            // Try preferred kind first
            var preferred = PowerShellRuntimes.FirstOrDefault(r => r.RuntimeKind == task.DefaultPowerShellKind);

            if (preferred != null && !string.IsNullOrWhiteSpace(preferred.ExecutablePath))
            {
                log.InfoFormat($"Found executable path for preferred PowerShell runtime {task.DefaultPowerShellKind}: {preferred.ExecutablePath}");
                return preferred.ExecutablePath;
            }

            log.WarnFormat($"Preferred PowerShell runtime {task.DefaultPowerShellKind} is not available or has no executable path.");

            // Optional fallback
            if (!task.PowerShellKindFallback)
                throw new InvalidOperationException(
                    $"Preferred PowerShell runtime {task.DefaultPowerShellKind} is not available, and fallback is not allowed."
                );


            // Fallback: pick any other available runtime
            var fallback = PowerShellRuntimes.FirstOrDefault(r => r.RuntimeKind != task.DefaultPowerShellKind);

            if (fallback != null && !string.IsNullOrWhiteSpace(fallback.ExecutablePath))
            {
                log.InfoFormat($"Found executable path for alternative PowerShell runtime {fallback.RuntimeKind}: {fallback.ExecutablePath}");
                return fallback.ExecutablePath;
            }

            throw new InvalidOperationException("No available PowerShell runtime found.");

        }

        public void validateLocalTasks(List<RemoteTask> remoteTasks)
        {
            Dictionary<string, RemoteTask> remote = new Dictionary<string, RemoteTask>();
            Dictionary<string, Microsoft.Win32.TaskScheduler.Task> local = new Dictionary<string, Microsoft.Win32.TaskScheduler.Task>();
            HashSet<string> skipped = new HashSet<string>();
            log.DebugFormat("will process {0} remote tasks", remoteTasks.Count);

            // Refresh PowerShellInfo of this device because PowerShell detection is not periodic in Tasks. We have PowerShell detection only based on QuaneVex updates
            PowerShellRuntimes = powerShellDetector.Detect();


            foreach (RemoteTask rt in remoteTasks)
            {
                // Dictionary.Add throws on a duplicate id, which aborts the whole validation pass;
                // ids must be unique in the remote list.
                remote.Add(rt.Id, rt);

                /* Path where .xml and .ps1 files of the remote task should be saved */
                String xmlPath = Path.Combine(TASK_FILE_FOLDER, string.Format("{0}.xml", rt.Id));
                String ps1Path = Path.Combine(TASK_FILE_FOLDER, string.Format("{0}.ps1", rt.Id));
                // Placeholder replacement runs before the file comparison so the expanded XML, not
                // the raw template, is what gets compared with the saved file; a failure here (no
                // runtime, unknown kind) skips the task entirely, so it never gets CREATE or
                // UPDATE for this pass.
                try { rt.XmlContent = replaceXmlPlaceholders(rt, ps1Path, TASK_FILE_FOLDER); }
                catch (Exception e)
                {
                    log.Error(rt.Id + ": failed to replace XML placeholders for task.", e);
                    skipped.Add(rt.Id);
                    rt.Action = UpdateAction.NOTHING;
                    continue;
                }

                /* if there is no xml file referring to the remote task, assume it is new
                 * remember that the xml file name corresponds to the remote task id */
                if (!File.Exists(xmlPath) || !File.Exists(ps1Path))
                {
                    log.DebugFormat("{0}: xml or ps1 file of this task do not exist. Will create task.", rt.Id);
                    rt.Action = UpdateAction.CREATE;
                    continue;
                }

                /* Instead of checking the update parameter of a remote task we directly check if one of both files differs
                 * Although updating a remote task should overwrite both xml and ps1 file (if there were changes in the remote task)
                 * this way we gurantee to update local tasks where ...
                 * ... only the xml file has changed
                 * ... only the ps1 file has changed
                 * ... both files differ
                 */
                String oldXml = File.ReadAllText(xmlPath);
                String oldPs1 = File.ReadAllText(ps1Path);
                // The saved XML already has placeholders expanded with the current runtime path,
                // so a change in the detected PowerShell executable alone makes this comparison
                // differ and triggers an update.
                if (!oldXml.Equals(rt.XmlContent))
                {
                    log.DebugFormat("{0}: xml file of this task is different to the existing task. Will update task.", rt.Id);
                    rt.Action = UpdateAction.UPDATE;
                    continue;
                }
                else if (!oldPs1.Equals(RemoveBom(rt.ScriptContent)))
                {
                    log.DebugFormat("{0}: ps1 file of this task is different to the existing task. Will update task.", rt.Id);
                    rt.Action = UpdateAction.UPDATE;
                    continue;
                }
            }

            using (TaskService ts = new TaskService())
            {
                TaskFolder tf = getOrCreateTaskFolder(ts, TASK_FOLDER_NAME);
                log.DebugFormat("task folder contains {0} tasks", tf.Tasks.Count);

                /* delete all tasks in the folder which are not part of the remote tasks
                 * also create a dictionary of all tasks in the folder */
                foreach (var t in tf.Tasks.ToList())
                {
                    if (!remote.ContainsKey(t.Name))
                    {
                        log.DebugFormat("{0}: task does not exist in remote tasks. Will delete task.", t.Name);

                        try { tf.DeleteTask(t.Name); }
                        catch (Exception e)
                        {
                            log.ErrorFormat("{0}: have not been able to delete task", t.Name);
                            log.Error(e);
                        }

                        continue;
                    }

                    local.Add(t.Name, t);
                }

                // if a task does not exist in local tasks, set remote task update action to create task
                foreach (var rt in remoteTasks)
                {
                    // A task with matching files but no registered scheduler entry would otherwise
                    // keep its previous action; this forces it to be registered again.
                    if (!local.ContainsKey(rt.Id) && !skipped.Contains(rt.Id))
                        rt.Action = UpdateAction.CREATE;
                }

            }

            // delete all files in the tasks folder without a corresponding online task
            foreach (String file in Directory.GetFiles(TASK_FILE_FOLDER))
            {
                bool keep = false;
                foreach (RemoteTask t in remoteTasks)
                {
                    if (t.Id.Equals(Path.GetFileNameWithoutExtension(file)))
                    {
                        keep = true;
                        break;
                    }
                }

                if (!keep)
                {
                    try
                    {
                        log.InfoFormat("File '{0}' has no corresponding entry in remote tasks; deleting.", file);
                        File.Delete(file);
                    }
                    catch (Exception e) { Console.WriteLine("Unable to delete the task file '" + file + "': " + e.Message); }
                }
            }
        }


        public List<TaskEvent> updateOrCreateLocalTasks(QuaneVex.Agent.ContainerLink.IContainerLink containerLink, List<RemoteTask> remoteTasks)
        {
            List<TaskEvent> events = new List<TaskEvent>();

            using (TaskService ts = new TaskService())
            {
                TaskFolder tf = getOrCreateTaskFolder(ts, TASK_FOLDER_NAME);

                foreach (RemoteTask r in remoteTasks)
                {
                    // Authorization credentials are optional; when present, they must both
                    // validate and belong to an administrator, or the task is reported as an error
                    // event and skipped.
                    if (r.AuthorizationCredentials != null && (!SecurityTools.validateCredentials(r.AuthorizationCredentials.Domain, r.AuthorizationCredentials.UserName, r.AuthorizationCredentials.Password) ||
                        !SecurityTools.isAdministrator(r.AuthorizationCredentials.Domain, r.AuthorizationCredentials.UserName)))
                    {
                        log.ErrorFormat("{0}: user {1} not authorized", r.Id, r.AuthorizationCredentials.FullUserName);
                        TaskEvent te = new TaskEvent();
                        te.TaskName = r.Id;
                        te.Message = $"user {r.AuthorizationCredentials.FullUserName} not authorized to add a task";
                        te.EventLevel = StandardEventLevel.Error;
                        te.LevelDisplayName = "Error";
                        te.ExecutionCode = "1"; // Equals 'Task Registration'
                        events.Add(te);
                        continue; /* create task with next item in remote task; continue foreach loop */
                    }

                    String xmlPath = Path.Combine(TASK_FILE_FOLDER, String.Format("{0}.xml", r.Id));
                    String ps1Path = Path.Combine(TASK_FILE_FOLDER, String.Format("{0}.ps1", r.Id));
                    String stagedPath = Path.Combine(TASK_FILE_FOLDER, String.Format("{0}.new.ps1", r.Id));
                    bool scriptChanged = false;
                    try
                    {
                        // This comparison uses the raw script content without stripping a BOM,
                        // unlike the change check in validateLocalTasks, so a script that has a
                        // leading BOM is rewritten here even when that check saw no change.
                        scriptChanged = !File.Exists(ps1Path) || !File.ReadAllText(ps1Path).Equals(r.ScriptContent);
                        if (scriptChanged)
                            FileTools.WritePowerShellScript(containerLink.executeSignedOnly() ? stagedPath : ps1Path, Encoding.UTF8.GetBytes(r.ScriptContent), false);
                        if ((!File.Exists(xmlPath) || !File.ReadAllText(xmlPath).Equals(r.XmlContent)))
                            File.WriteAllText(xmlPath, r.XmlContent);
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("{0}: have not been able to finish writing local files for task due to an error:", r.Id);
                        log.Error(e);
                        continue; /* create task with next item in remote task; continue foreach loop */
                    }

                    // The signature check runs after the script has been written, so the file on
                    // disk is the one that gets checked; in signed-only mode a changed script is
                    // written to a staging file first and only copied over the task's script once
                    // it is signed, otherwise its task is neither created nor updated.
                    if (containerLink.executeSignedOnly() && !containerLink.isSignedAndValidFile(scriptChanged ? stagedPath : ps1Path))
                    {
                        log.WarnFormat("{0}: script file of task is not signed, but sensorhub allows only signed file execution. Will not create task.", r.Id);
                        continue; /* create task with next item in remote task; continue foreach loop */
                    }

                    if (containerLink.executeSignedOnly() && scriptChanged)
                    {
                        try
                        {
                            File.Copy(stagedPath, ps1Path, true);
                            File.Delete(stagedPath);
                        }
                        catch (Exception e)
                        {
                            log.ErrorFormat("{0}: have not been able to finish writing local files for task due to an error:", r.Id);
                            log.Error(e);
                            continue; /* create task with next item in remote task; continue foreach loop */
                        }
                    }

                    // Action is set only by validateLocalTasks, so that method has to run on the
                    // same list first; tasks it never marked keep whatever action they arrived
                    // with.
                    if (r.Action != UpdateAction.NOTHING)
                    {
                        try
                        {
                            // Without task credentials a group id takes priority over a user id;
                            // with credentials the task is registered under that user and
                            // password.
                            if (r.TaskCredentials == null)
                            {
                                if (r.GroupId != null)
                                {
                                    log.Debug("Registering task with GroupId");
                                    tf.RegisterTask(r.Id, r.XmlContent, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.Group);
                                }
                                else
                                {
                                    log.Debug("Registering task with UserId");
                                    tf.RegisterTask(r.Id, r.XmlContent, TaskCreation.CreateOrUpdate, r.UserId, null, TaskLogonType.ServiceAccount);
                                }
                            }
                            else
                            {
                                // Try to register with Username and Password
                                tf.RegisterTask(r.Id, r.XmlContent, TaskCreation.CreateOrUpdate, r.TaskCredentials.FullUserName, r.TaskCredentials.Password, TaskLogonType.Password);
                            }
                            log.DebugFormat("{0}: added task", r.Id);
                        }
                        catch (Exception e)
                        {
                            log.ErrorFormat("{0}: have not been able to add task", r.Id);
                            log.Error(e);
                        }
                    }
                }
            }

            try
            {
                CreateSUsignalFileIfRequired();
            }
            catch (Exception e)
            {
                log.Warn("armSignalIfImminent after task registration failed", e);
            }

            return events;
        }

        // Detects the inline shutdown/restart scripts by the marker log name in their content.
        private bool isShutdownRestartScript(string content)
        {
            // The check ignores case and needs non-empty content; null or empty content never
            // matches.
            return !string.IsNullOrEmpty(content)
                && content.IndexOf("QuaneVex.Task.RestartShutdown.log", StringComparison.OrdinalIgnoreCase) >= 0;
        }


        /*
         * Test if there are tasks in the given folder in the task scheduler.
         */
        public bool hasTasksInFolder(TaskService ts, string folderName)
        {
            TaskFolder tf = getOrCreateTaskFolder(ts, folderName);
            return tf.Tasks.Count > 0;
        }


        private TaskFolder getOrCreateTaskFolder(TaskService ts, String folderName)
        {
            // The lock keeps concurrent callers from each seeing no folder and both trying to
            // create it.
            lock (lockObj)
            {
                TaskFolder tf = null;
                foreach (TaskFolder t in ts.RootFolder.SubFolders)
                {
                    if (t.Name.Equals(folderName))
                    {
                        tf = t;
                        break;
                    }
                }

                if (tf == null)
                    tf = ts.RootFolder.CreateFolder(folderName, null, false);

                return tf;
            }
        }




        private string replaceXmlPlaceholders(RemoteTask remoteTask, string scriptPath, string path)
        {
            string output = remoteTask.XmlContent;
            // Arguments are replaced with their escaped form on the task object itself, so calling
            // this twice on the same task would escape an already escaped value a second time.
            remoteTask.Arguments = EncodeStringForXml(remoteTask.Arguments);

            /* REPLACE PLACEHOLDERS EXECUTABLE, SCRIPTPATH, ARGUMENTS */
            // The POWERSHELL_EXECUTABLE placeholder is replaced by the actual PowerShell executable path
            output = output.Replace("POWERSHELL_EXECUTABLE", GetPreferredExecutablePath(remoteTask));
            // The ampersand is written as an XML entity because the text is inserted into task
            // XML. For a script path C:\t\42.ps1 and arguments "-x 1", the result is -Command
            // "&amp; 'C:\t\42.ps1' -x 1".
            output = output.Replace("POWERSHELL_ARGUMENTS", "-ExecutionPolicy ByPass -NonInteractive -Command " + String.Format("\"&amp; '{0}' {1}\"", scriptPath, remoteTask.Arguments));
            output = output.Replace("WORKING_DIRECTORY", path);


            /* no service or user specified? run as system */
            if (remoteTask.TaskCredentials != null)
                output = output.Replace("EXECUTION_PRINCIPAL", String.Format("<Principal id=\"Author\">" + "<UserId>{0}</UserId>" + "<LogonType>Password</LogonType>" + "<RunLevel>LeastPrivilege</RunLevel>" + "</Principal>", remoteTask.TaskCredentials.FullUserName));
            else output = output.Replace("EXECUTION_PRINCIPAL", "<Principal id=\"Author\">" + "<UserId>SYSTEM</UserId>" + /* this does not need to be set explict since its default. but let's be safe here */ "<RunLevel>HighestAvailable</RunLevel>" + "</Principal>");

            return output;
        }


        private string EncodeStringForXml(string input)
        {
            // Null and empty both become an empty string, so the argument part of the command line
            // is simply left empty.
            if (string.IsNullOrEmpty(input)) return string.Empty;

            return SecurityElement.Escape(input);
        }


        private String RemoveBom(String content)
        {
            return content.TrimStart('\uFEFF');
        }


        public void CreateSUsignalFileIfRequired()
        {
        }
    }
}
