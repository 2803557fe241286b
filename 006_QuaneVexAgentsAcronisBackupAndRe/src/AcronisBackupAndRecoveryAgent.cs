/*
 * Runs a monitoring agent that checks Acronis backup health and lists Acronis plans and tasks for
 * remote selection. execute reads the agent's parameters, resolves defaults and hands them all to
 * AcronisFuncs.getAcronisHealth, which fills the Result. getRemoteData builds an Acronis object
 * from the same connection parameters and flattens each plan and its backup tasks into name/status
 * pairs. getConfigurations offers one configuration when an Acronis registry key exists.
 * AcronisSettingItem holds a chosen plan/task pair and matches those pairs against names by exact
 * or umlaut-normalized comparison. AcronisBackupTask is a data holder, and AcronisException marks
 * Acronis-specific failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using System.Timers;
using QuaneVex.DataTypes;
using Microsoft.Win32;
using QuaneVex.Agent.Generics;
using QuaneVex.Utilities;


namespace QuaneVex.Agents.AcronisBackupAndRecoveryAgent
{
    /// <summary>
    /// The agent checks the status of backups that were saved using acronis
    /// </summary>

    [Agent("AcronisBackupAndRecoveryAgent","EA7E16BA-7CC0-4bcc-8E75-BF79B3CE49EF",true,Author="John Example",Version="1.0.511.0",CreateDate="22.10.2010",Category="Operating System")]
    public class AcronisBackupAndRecoveryAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AcronisBackupAndRecoveryAgent));
        /// <summary>
        /// Set from the "chosenOp" parameter on every execute call and passed unchanged to
        /// getAcronisHealth.
        /// </summary>
        private string chosenOp;
        /// <summary>
        /// These fields live as long as the agent instance. maxDaysWithoutBackup is reset to 4 on
        /// each call that lacks the parameter, but maxRuntime is only assigned when "maxRuntime" is
        /// present, so it keeps the value from an earlier call.
        /// </summary>
        private double maxDaysWithoutBackup = 4;
        private int maxRuntime = 8;    

               

        public AcronisBackupAndRecoveryAgent()
        {

        }

        /// <summary>
        /// Execution method of the agent. Continuously called by the framework in
        /// pre-defined intervals. Charged with performing the checks.
        /// </summary>
        /// <returns>Resultformat according result-guidelines of agent-development-documentation</returns>
        public override Result execute()
        {
            // Starts with the "main" result. Every exit path returns this object or the one
            // getAcronisHealth hands back.
            Result vRes = new Result("main", 100, Guid);
            // Without a "chosenOp" parameter the check is reported as inactive. No summary value
            // is added on this path.
            if (no_arguments())
            {
                vRes.State = ResultState.Inactive;
                return vRes;
            }
            // Both flags stay false when their parameter is missing. Boolean.TryParse also sets
            // them to false on unparsable text, such as "yes".
            bool useAMS = false;
            bool ignoreBackupWarnings = false;
            try
            {
                //Parameter einlsen
                if (!isParameterEmpty("maxDaysWithoutBackup"))
                {
                    // Example: "2,5" becomes "2.5" and parses to 2.5 days.
                    string tempnumber = Parameter["maxDaysWithoutBackup"];
                    // A comma is replaced by a dot before parsing, and the value is parsed
                    // with the invariant culture regardless of the agent's culture. If parsing fails,
                    // TryParse sets maxDaysWithoutBackup to 0 instead of keeping 4.
                    if (tempnumber.Contains(','))
                    {
                        tempnumber = tempnumber.Replace(",", ".");
                    }
                    double.TryParse(tempnumber, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutBackup);
                }
                else
                {
                    // Resets the value so a threshold parsed on an earlier call does not carry
                    // over.
                    maxDaysWithoutBackup = 4;
                }
                //Use AMS
                if (!isParameterEmpty("useAMS"))
                {
                    Boolean.TryParse(Parameter["useAMS"], out useAMS);
                }
              //Ignore backup warnings
                if (!isParameterEmpty("ignoreWarnings"))
                {
                    Boolean.TryParse(Parameter["ignoreWarnings"], out ignoreBackupWarnings);
                }
                if (!isParameterEmpty("maxRuntime"))
                {
                    // A non-integer value such as "8h" makes TryParse store 0 in maxRuntime.
                    Int32.TryParse(Parameter["maxRuntime"], out maxRuntime);
                }
                // no_arguments has already confirmed that this parameter is not empty.
                chosenOp = Parameter["chosenOp"];
                //remote
                //Server
                string host = string.Empty;
                string username = string.Empty;
                string pass = string.Empty;
                // Any of host, username and password that is absent stays an empty string and is
                // passed on as such.
                if (!isParameterEmpty("host"))
                {
                    host = Parameter["host"];
                }
                if(!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }
                if (!isParameterEmpty("password"))
                {
                    pass = Parameter["password"];
                }
                string procUser=String.Empty;
                string procPass=String.Empty;
               
                // An exception while reading the process credentials is swallowed, so both stay
                // empty and the health check still runs.
                try
                {
                    if (!isParameterEmpty("procUser"))
                    {
                        procUser = Parameter["procUser"];
                    }
                    if (!isParameterEmpty("procPW"))
                    {
                        procPass = Parameter["procPW"];
                    }
                    
                }
                catch (Exception) { }

                AcronisFuncs acronFuncs = new AcronisFuncs();
                // The result object is passed in and replaced by the returned one, so its state
                // and values come from getAcronisHealth.
                vRes = acronFuncs.getAcronisHealth(maxDaysWithoutBackup,maxRuntime,chosenOp,useAMS,ignoreBackupWarnings,host,username,pass,procUser,procPass,vRes);
                
                
           }
            catch (Exception e)
            {
                // Any failure while reading parameters or running the check lands here and turns
                // the result into an error with a fixed message and an "unknownInitErr" value.
                log4.Error("AcronisBackup create Acronis", e);
                vRes.State = ResultState.Error;
                vRes.Message = "Failed to initalize Acronis Backup check!";
                vRes.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // The summary mirrors the final state of the result on both the success path and the
            // error path.
            ResultValue summary = new ResultValue(vRes.State);
            vRes.addValue("summary", summary);

            return vRes;        
        }

        /// <summary>
        /// Reads all the remote data (everything that is saved at the plans and taks xml files).
        /// </summary>
        /// <param name="information"></param>
        /// <returns></returns>
        public override RemoteData getRemoteData(string information)
        {
            // Errors are reported through vData.setError rather than thrown, so the caller always
            // gets a RemoteData back.
            RemoteData vData = new RemoteData();
            Acronis acro=null;
            // Splits the work into two phases: building the Acronis object, then reading plans
            // only if building succeeded. This keeps acro non-null in the second phase.
            bool wasErr = false;
            try
            {
                //remote var
                bool useAMS = false;
                //Wenn angegeben, lese useAMS
                if (!isParameterEmpty("useAMS"))
                {
                    // Same parameter handling as in execute, but here only the connection settings
                    // are needed.
                    Boolean.TryParse(Parameter["useAMS"], out useAMS);
                }
                
                //Server
                string host = string.Empty;
                string username = string.Empty;
                string pass = string.Empty;
                if (!isParameterEmpty("host"))
                {
                    host = Parameter["host"];
                }
                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }
                if (!isParameterEmpty("password"))
                {
                    pass = Parameter["password"];
                }
                //erstellt das Acronis Objekt
                acro = new Acronis();
                // The connection settings are assigned before the plans are read further down.
                acro.UseAMS=useAMS;
                acro.Host=host;
                acro.Username=username;
                acro.Password=pass;

                String procUser = string.Empty;
                String procPass = string.Empty;
                try
                {
                    if (!isParameterEmpty("procUser"))
                    {
                        procUser = Parameter["procUser"];
                    }
                    if (!isParameterEmpty("procPW"))
                    {
                        procPass = Parameter["procPW"];
                    }
                }catch(Exception){}
                
                // Empty strings are assigned when the credentials are missing or reading them
                // threw.
                acro.ProcUser = procUser;
                acro.ProcPass = procPass;
              

            }
            catch (AcronisException ex)
            {
                // AcronisException is caught before the general handler so missing Acronis
                // information gets its own message.
                wasErr = true;
                log4.Error("Acronis RemoteData error,acroEx", ex);        
                vData.setError("Data could not be received, not all of the needed Acronis information was found");
            }
            catch (Exception e)
            {
                wasErr = true;
                log4.Error("Acronis RemoteData error",e);
                vData.setError("An error has occured while reading the requested information");
            }
            if (!wasErr)
            {
                try
                {
                    // only accept v11 or higher, due to API differences
                    if (!acro.Is2011)
                    {
                        // Returns with only this error and no plan values.
                        vData.setError("Older versions of Acronis than V11 are not supported!");
                        return vData;
                    }
                    // Starts empty so that a failed getAcronisPlans call leaves an empty list
                    // instead of null.
                    List<AcronisPlan> plans = new List<AcronisPlan>();
                    try
                    {
                        //No AMS Usage
                        plans = acro.getAcronisPlans(false);
                    }
                    catch (Exception e)
                    {
                        // The failure is only logged here. The empty list then triggers the "No
                        // plans found!" error below.
                        log4.Error("Acronis RemoteData error, receiving plans ,v11", e);
                    }
                    // The error is set, but the method still runs on and returns vData, and the
                    // loop below adds nothing.
                    if (plans.Count == 0)
                    {
                        vData.setError("No plans found!");
                    }

                    foreach (AcronisPlan p in plans)
                    {
                        // Three kinds of key are produced per plan: the plan name, "plan||task"
                        // for each backup task, and "plan|=|GVS-MODE". Example: plan "Daily" with
                        // task "Full" yields "Daily", "Daily||Full" and "Daily|=|GVS-MODE", each
                        // mapped to a status.
                        vData.addValue(p.Name, p.Status);
                        log4.Debug("Backup count: "+p.Backups.Count.ToString());
                        foreach (AcronisBackupTask b in p.Backups)
                        {
                            //Alle Results anfügen
                            vData.addValue(p.Name +"||"+ b.Name, b.Status);

                        }
                        //Dirty hack to make whole plans,easily selectable by Summary Cockpit
                        vData.addValue(p.Name + "|=|" + "GVS-MODE", p.Status);
                    }
                }
                catch (Exception e)
                {
                    // Values added before the exception stay in vData next to the error message.
                    log4.Error("Acronis RemoteData error second Part", e);
                    vData.setError("An error has occured while reading the requested information");
                }
            }

           
            return vData;
        }

        /// <summary>
        /// The agent counts as unconfigured only when "chosenOp" is empty. The other parameters all
        /// have defaults.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("chosenOp");
        }  

        /// <summary>
        /// Returns at most one configuration: one entry when an Acronis registry key is found,
        /// otherwise an empty list, including when the registry access throws.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations(List<Object> virtualSettings)
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            RegistryKey lm = null;
            RegistryKey agent= null;
            try
            {
                lm = Registry.LocalMachine;
                // On a 64-bit system the key is looked up under the 32-bit registry view,
                // Wow6432Node. Otherwise it is looked up in the normal SOFTWARE path.
                if (OSTools.getArchitecture() == 64)
                {
                    agent = lm.OpenSubKey(@"SOFTWARE\Wow6432Node\Acronis\",false);
                }
                else
                {
                    agent = lm.OpenSubKey(@"SOFTWARE\Acronis\",false);
                }
                // OpenSubKey returns null when the key does not exist, so only an existing key
                // produces a configuration.
                if (agent != null)
                {
                    AgentConfiguration config = new AgentConfiguration(AgentType, "Acronis Backup", 10);
                    configs.Add(config);
                }
            }
            catch (Exception e)
            {
                log4.Error("AcronisBackup isInstallable",e);
            }
            finally
            {
                // Errors while closing the keys are swallowed so they cannot replace the list
                // being returned.
                try
                {
                    if (lm != null)
                        lm.Close();
                    if (agent != null)
                        agent.Close();
                }
                catch (Exception) { }
            }
            return configs;
        }
    }

    /// <summary>
    /// Plain container for one backup task's identifiers, timing, status and progress. Every
    /// property reads and writes its backing field directly, with no checks.
    /// </summary>
    public class AcronisBackupTask
    {
        /// <summary>
        /// The Guid and DateTime fields default to Guid.Empty and DateTime.MinValue, and the
        /// strings to null, until they are set.
        /// </summary>
        private Guid id;
        private string name;
        private string state;
        private string status;
        private DateTime lastFinish;
        private string taskGuid;
        private string parentGuid;
        private string lastError;
        private DateTime lastRunTime;
        private Guid policyID;
        private string lastResult;
        private int progress;

        public Guid Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
        public string State
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }
        public string Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }
        public DateTime LastFinish
        {
            get
            {
                return lastFinish;
            }
            set
            {
                lastFinish = value;
            }
        }
        public string TaskGuid
        {
            get
            {
                return taskGuid;
            }
            set
            {
                taskGuid = value;
            }
        }
        public string ParentGuid
        {
            get
            {
                return parentGuid;
            }
            set
            {
                parentGuid = value;
            }
        }
        public string LastError
        {
            get
            {
                return lastError;
            }
            set
            {
                lastError = value;
            }
        }
        public DateTime LastRunTime
        {
            get
            {
                return lastRunTime;
            }
            set
            {
                lastRunTime = value;
            }
        }
        public Guid PolicyID
        {
            get
            {
                return policyID;
            }
            set
            {
                policyID = value;
            }
        }
        public string LastResult
        {
            get
            {
                return lastResult;
            }
            set
            {
                lastResult = value;
            }
        }
        public int Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
            }
        }
        public AcronisBackupTask()
        {
        }
       
    }

    /// <summary>
    /// Carries an Acronis-specific message and keeps the causing exception as InnerException.
    /// getRemoteData catches it separately from other exceptions.
    /// </summary>
    public class AcronisException : Exception
    {
        public AcronisException(string message, Exception innerException) : base(message, innerException)
        {
            
        }
    }

    /// <summary>
    /// Class that defines a setting item, which is usually build up by a plan AND a task
    /// </summary>
    class AcronisSettingItem
    {
        public string ChosenPlan
        {
            get { return chosenPlan; }
        }
        public string ChosenTask
        {
            get { return chosenTask; }
        }
        private string chosenPlan=string.Empty;
        private string chosenTask=string.Empty;
        /// <summary>
        /// The plan and task names are fixed at construction. An empty string in either means that
        /// part was not chosen.
        /// </summary>
        public AcronisSettingItem(string plan,string task)
        {
            chosenPlan = plan;
            chosenTask = task;
        }

       /// <summary>
       /// Checks if a currently selected task item is part of the chosen item (name based)
       /// </summary>
       /// <param name="items"></param>
       /// <param name="currentItem"></param>
       /// <returns></returns>
        public static bool isItemFoundInSetting(List<AcronisSettingItem> items,string currentItem, string currentTaskItem)
        {
            // Returns true on the first item whose plan and task both match, and skips items with
            // an empty plan or empty task. It returns false when no item matches, and also when
            // the loop throws. For example, a null items list or a null currentItem makes Replace
            // throw and ends the scan with false.
            bool foundItem = false;
            try
            {
                foreach (AcronisSettingItem choice in items)
                {
                    //Wichtig ist erster String muss geändert werden
                    string here = string.Empty;
                    string thisStr = string.Empty;
                    //Vergleich, falls HTML/xml spezial darstellung nötig ist wegen der Umlaute!
                    if (choice.ChosenPlan != string.Empty)
                    {
                        // Each of ä, ö and ü is replaced by the same character in both strings.
                        // Example: "Mä" and "Mö" both become "M„" and therefore compare equal.
                        here = choice.ChosenPlan;
                        thisStr = currentItem;
                        //Zuerst String an sich prüfen, ist unschön
                        here = here.Replace("ä", "„");
                        here = here.Replace("ö", "„");
                        here = here.Replace("ü", "„");
                        thisStr = thisStr.Replace("ä", "„");
                        thisStr = thisStr.Replace("ö", "„");
                        thisStr = thisStr.Replace("ü", "„");

                        // The exact comparison is tried first, and the normalized strings are used
                        // as a second chance.
                        if (choice.ChosenPlan == currentItem || here==thisStr)
                        {
                            // An item without a task never matches in this overload, even when its
                            // plan matches.
                            if (choice.ChosenTask != string.Empty)
                            {
                                here = choice.ChosenTask;
                                thisStr = currentTaskItem;
                                //Zuerst String an sich prüfen, ist unschön
                                here = here.Replace("ä", "„");
                                here = here.Replace("ö", "„");
                                here = here.Replace("ü", "„");
                                thisStr = thisStr.Replace("ä", "„");
                                thisStr = thisStr.Replace("ö", "„");
                                thisStr = thisStr.Replace("ü", "„");


                                // The task names get the same exact-or-normalized comparison as
                                // the plan names.
                                if (choice.ChosenTask == currentTaskItem || here==thisStr)
                                {
                                    foundItem = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            // When several items match, only the first match counts, because of the break.
            return foundItem;

        }
        
        /// <summary>
        /// Checks of the currently selected plan is part of the chosen items
        /// </summary>
        /// <param name="items"></param>
        /// <param name="currentItem"></param>
        /// <returns></returns>
        public static bool isItemFoundInSetting(List<AcronisSettingItem> items, string currentItem)
        {
            // Plan-only variant: an item matches when its non-empty plan equals currentItem,
            // exactly or after normalization. The item's task is ignored.
            bool foundItem = false;
            try
            {
                foreach (AcronisSettingItem choice in items)
                {
                    //Wichtig ist erster String muss geändert werden
                    string here = string.Empty;
                    string thisStr = string.Empty;
                    //Vergleich, falls HTML/xml spezial darstellung nötig ist wegen der Umlaute!
                    if (choice.ChosenPlan != string.Empty)
                    {
                        here = choice.ChosenPlan;
                        thisStr = currentItem;
                        //Zuerst String an sich prüfen, ist unschön
                        here = here.Replace("ä", "„");
                        here = here.Replace("ö", "„");
                        here = here.Replace("ü", "„");
                        thisStr = thisStr.Replace("ä", "„");
                        thisStr = thisStr.Replace("ö", "„");
                        thisStr = thisStr.Replace("ü", "„");

                        // Example: an item ("Daily", "Full") matches currentItem "Daily" here,
                        // while the three-argument overload would also need the task "Full".
                        if (choice.ChosenPlan == currentItem || here == thisStr)
                        {
                            foundItem = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception) { }
            // Exceptions, such as a null currentItem, are swallowed and give false.
            return foundItem;


        }
        
        /// <summary>
        /// return all the tasks that are chosen for the given plan from the provided items
        /// </summary>
        /// <param name="items"></param>
        /// <param name="plan"></param>
        /// <returns></returns>
        public static List<string> getTaskItemsForPlan(List<AcronisSettingItem> items, string plan)
        {
            // Collects the non-empty task names of every item whose plan matches. Duplicate items
            // give duplicate entries, and an unknown plan gives an empty list.
            List<string> planTasks = new List<string>();
            try
            {
                foreach (AcronisSettingItem item in items)
                {
                    //Wichtig ist erster String muss geändert werden
                    string here = string.Empty;
                    string thisStr = string.Empty;
                    //Vergleich, falls HTML/xml spezial darstellung nötig ist wegen der Umlaute!
                    here = item.ChosenPlan;
                    thisStr = plan;
                    //Zuerst String an sich prüfen, ist unschön
                    here = here.Replace("ä", "„");
                    here = here.Replace("ö", "„");
                    here = here.Replace("ü", "„");
                    thisStr = thisStr.Replace("ä", "„");
                    thisStr = thisStr.Replace("ö", "„");
                    thisStr = thisStr.Replace("ü", "„");


                    // Unlike the two overloads above, an item with an empty plan is not skipped,
                    // so it matches when plan is also empty.
                    if (item.chosenPlan == plan || here == thisStr)
                    {
                        // Items that name only a plan add nothing to the list.
                        if (item.chosenTask != string.Empty)
                        {
                            planTasks.Add(item.chosenTask);
                        }
                    }
                }
            }
            catch (Exception) { }
            // If the loop throws midway, for example on a null plan, the names gathered so far are
            // returned.
            return planTasks;
        }
    }
}
