/*
 * Checks a directory's access rights against a stored baseline. The agent takes the "dirPath"
 * parameter and passes it, with its own Guid and a fresh Result, to
 * DirectoryPermFuncs.getDirectoryPerm. That method reads the directory's access rules into one
 * DirectoryUserPermission record per identity. It then compares the records with a JSON baseline
 * file named after the Guid and reports new, deleted and changed identities as CRITICAL result
 * values. The baseline is written on the first run, when no file exists yet, and can be rewritten
 * on demand through getRemoteData.
 */
using System;
using System.Collections.Generic;
using System.Text;
using log4net;
using log4net.Config;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using Newtonsoft.Json;

namespace QuaneVex.Agents.DirectoryPermissionAgent
{
    /*
     *
     * Directory Rights
     *
     * */

    [AgentAttribute("DirectoryPermissionAgent", "9DD33B3B-4D67-40F1-8887-8FD638865C06", true, Author = "Alex Sample", Version = "6.0.0.0", CreateDate = "30.11.2022", Category = "Operating System")]

    public class DirectoryPermissionAgent : GenericAgent
    {
        /// <summary>
        /// One static logger is shared by all agent instances.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DirectoryPermissionAgent));
        /// <summary>
        /// One helper per agent instance; its savePath field is overwritten on every
        /// getDirectoryPerm call, so a single helper should not serve overlapping checks.
        /// </summary>
        private DirectoryPermFuncs funcs = new DirectoryPermFuncs();

        // Agent Executions
        public override Result execute()
        {
            // The agent Guid given here is also passed to getDirectoryPerm, where it names the
            // baseline file, so each agent instance keeps its own baseline.
            Result result = new Result("main", 100, this.Guid);

            // checks
            if (no_arguments())
            {
                // Without a directory there is nothing to compare, so the check returns at once
                // with NOT_IMPLEMENTED and gets no "summary" value.
                result.State = ResultState.NOT_IMPLEMENTED;
                return result;
            }

            try
            {
                // get arguments

                string dirPath = Parameter["dirPath"];

                // getDirectoryPerm fills in the same Result it is given and returns it, including
                // the state, the values and the Message text.
                result = funcs.getDirectoryPerm(dirPath, this.Guid, result);


            } catch (Exception ex)
            {
                log4.Debug("Directory Permission Health - inititialisation failed", ex);

                // Only exceptions that escape getDirectoryPerm end up here, because that method
                // already catches its own errors and reports them as "unknownErr".
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
                result.State = ResultState.CRITICAL;
                result.Message = "--Error: An unknown error has occured during the initialisation of our Directory Permission check!";
            }

            // The summary mirrors the final state, so a run that found permission changes reports
            // a CRITICAL summary.
            result.addValue("summary", new ResultValue(result.State));

            // The whole result is logged as JSON at debug level.
            log4.Debug("JSON: " + result.ToString());
            return result;
        }

        // Remote Agent Action to save user list
        public override RemoteData getRemoteData(string information)
        {

            // A RemoteData that never receives setError is treated as a successful remote action.
            RemoteData remoteData = new RemoteData();

            try
            {
                string directory = string.Empty;

                // The directory is read only when the parameter is set; otherwise it stays empty
                // and the else branch reports the error.
                if (!isParameterEmpty("dirPath"))
                {
                    directory = Parameter["dirPath"];
                }

                if (!string.IsNullOrEmpty(directory))
                {
                    // Replaces the baseline with a fresh snapshot of the directory's current
                    // rules, so later runs stop reporting the changes that existed up to now.
                    funcs.writeNewSaveListJSON(directory,this.Guid);
                } else
                {
                    remoteData.setError("No directory selected!");
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Directory Permission Remote Data error", ex);

                // The exception message is passed back to the caller; the full exception goes to
                // the debug log.
                remoteData.setError(ex.Message);
            }

            return remoteData;
        }
        

        // Helper Methods

        public bool no_arguments()
        {
            // "dirPath" is the only parameter the agent reads, so its absence alone decides that
            // there are no arguments.
            return (isParameterEmpty("dirPath"));
        }

        // generate list with configuration
        public override List<AgentConfiguration> getConfigurations()
        {
            // The agent offers no configurable settings, so the list is always empty.
            List<AgentConfiguration> list = new List<AgentConfiguration>();

            return list;
        }

    }

    /*
     * DirectoryPermissionFuncs
     * */
    public class DirectoryPermFuncs
    {
        /// <summary>
        /// This logger uses the agent's type, so helper messages appear under the agent's logger
        /// name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DirectoryPermissionAgent));
        /// <summary>
        /// Set at the start of every getDirectoryPerm call, then used there to test whether a
        /// baseline exists and to load it.
        /// </summary>
        private string savePath = string.Empty;

        //Savefile path
        private readonly string SAVE_FOLDER = PathTools.getDataFolder() + @"\DirectoryPermissions";



        /// <summary>
        /// Snapshots the directory's access rules and diffs them against the baseline by identity.
        /// Each non-empty difference becomes a group inside a "permissionChanges" value, plus
        /// counts, measurements and an "allUsers" list. A readable report is collected in parallel
        /// and becomes result.Message. The caller's result must still hold SUCCESS after the path
        /// check, because the comparison only runs in that state.
        /// </summary>
        public Result getDirectoryPerm(string pathDir, string guid, Result result)
        {

            // The text built here is always assigned to result.Message at the end, even when an
            // exception cut the run short.
            StringBuilder logMessage = new StringBuilder();
            // This path is built from PathTools.getDataFolder(), while saveListJSON builds its own
            // from CommonApplicationData plus "QuaneVex3". The baseline is only found again on the
            // next run if both resolve to the same folder.
            savePath = SAVE_FOLDER + "\\"
                        + "directory-"
                        + guid + ".dat";

            // The chosen path is logged, which helps match it against the folder where
            // saveListJSON actually writes.
            log4.Debug("save path " + savePath);

            logMessage.AppendLine("Directory Permission Overview");
            logMessage.AppendLine("-----------------------------------");



            try
            {

                // A missing directory sets the state to CRITICAL, and because the comparison below
                // requires SUCCESS, no rules are read for it.
                if (!System.IO.Directory.Exists(pathDir))
                {
                    result.State = ResultState.CRITICAL;
                    logMessage.AppendLine("---ERROR: Path does not exist");

                    ResultValue resultValue = new ResultValue(ResultState.CRITICAL);
                    result.addValue("pathNotExist", resultValue);

                }


                // generate Measurement
                if (result.MeasurementValues == null)
                {
                    // Created only when the caller's result has no measurement object yet, so an
                    // existing one is kept and filled.
                    result.MeasurementValues = new MeasurementValues(100, 1, MeasurementUnit.NUMBER);
                }

                // execute
                if (result.State == ResultState.SUCCESS)
                {

                    // The three diff lists start empty, so a skipped or failed diff counts as zero
                    // changes.
                    List<DirectoryUserPermission> actualUserlist = new List<DirectoryUserPermission>();
                    List<DirectoryUserPermission> loadedUserlist = new List<DirectoryUserPermission>();
                    
                    List<DirectoryUserPermission> newUserlist = new List<DirectoryUserPermission>();
                    List<DirectoryUserPermission> deletedUserList = new List<DirectoryUserPermission>();
                    List<DirectoryUserPermission> changedUserlist = new List<DirectoryUserPermission>();


                    // The current rules are read before the baseline check, so on a first run the
                    // same snapshot can serve as the baseline.
                    actualUserlist = getDirPermissionsFromDir(pathDir);

                    // if there is a savefile load the last save
                    if (System.IO.File.Exists(savePath))
                    {
                        // Creation and write times of the baseline are logged as a hint to its
                        // age; a failure to read them is ignored.
                        log4.Debug("Old userlist found in " + savePath);
                        try
                        {
                            log4.Debug("File Createdate: " + (System.IO.File.GetCreationTime(savePath)).ToString() +
                                        "; last write access: " + (System.IO.File.GetLastWriteTime(savePath)).ToString());
                        }
                        catch { }


                        // loadListJSON returns null when the file cannot be read or parsed; the
                        // Count check below then throws, and the outer catch reports "unknownErr".
                        loadedUserlist = loadListJSON(savePath);
                    }
                    // if there is not save file save the current permissions in a file for later comparison
                    else
                    {
                        // First run: the baseline is the current snapshot itself, so all three
                        // diffs come out empty and the run reports "no changes". The file is
                        // written only here, never on later runs with an existing baseline.
                        loadedUserlist = actualUserlist;
                        saveListJSON(actualUserlist, guid);
                    }


                    // if list has something work with results
                    if (loadedUserlist.Count > 0)
                    {

                        try
                        {
                            // Each diff has its own try block, so a failure in one leaves only
                            // that list empty while the other two are still reported.
                            newUserlist = findNewUsers(actualUserlist, loadedUserlist);
                        }
                        catch (Exception ex)
                        {
                            newUserlist = new List<DirectoryUserPermission>();
                            log4.Debug("Error while getting new users: ", ex);
                        }

                        try
                        {
                            deletedUserList = findDeletedUsers(actualUserlist, loadedUserlist);
                        }
                        catch (Exception ex)
                        {
                            deletedUserList = new List<DirectoryUserPermission>();
                            log4.Debug("Error while getting deleted users: ", ex);
                        }
                        
                        try
                        {
                            changedUserlist = findPermissionChangedUsers(actualUserlist, loadedUserlist);
                        }
                        catch (Exception ex)
                        {
                            changedUserlist = new List<DirectoryUserPermission>();
                            log4.Debug("Error while getting deleted users: ", ex);
                        }

                        // generate Returns

                        ResultValue permissionChanges = null;


                        // All up to date
                        if (newUserlist.Count == 0 && deletedUserList.Count == 0 && changedUserlist.Count == 0)
                        {
                            // With nothing changed, "permissionChanges" stays SUCCESS and the
                            // result state is left as it was.
                            permissionChanges = new ResultValue(ResultState.SUCCESS);

                            permissionChanges.addValue("stateStr", "no changes");
                        }
                        else
                        {

                            // Any single new, deleted or changed identity makes the permission
                            // value and the whole result CRITICAL.
                            permissionChanges = new ResultValue(ResultState.CRITICAL);
                            permissionChanges.addValue("stateStr", "changes found");

                            // set result critical
                            result.State = ResultState.CRITICAL;

                        }

                        // new users

                        if (newUserlist.Count > 0)
                        {
                            // Each group holds one CRITICAL child per identity, with its name and
                            // its rights string.
                            ResultValue newUsers = new ResultValue(ResultState.CRITICAL);
                            logMessage.AppendLine("-- New Users added:");

                            foreach (DirectoryUserPermission item in newUserlist)
                            {
                                ResultValue newUser = new ResultValue(ResultState.CRITICAL);

                                newUser.addValue("user", item.User);
                                newUser.addValue("permissionStr", item.RightsStr);

                                logMessage.AppendLine("----" + item.User);

                                newUsers.addValue("item", newUser);
                            }

                            permissionChanges.addValue("newUser", newUsers);
                        }


                        // deleted Users



                        if (deletedUserList.Count > 0)
                        {
                            ResultValue deletedUsers = new ResultValue(ResultState.CRITICAL);
                            logMessage.AppendLine("-- Users deleted:");
                            foreach (DirectoryUserPermission item in deletedUserList)
                            {
                                ResultValue deletedUser = new ResultValue(ResultState.CRITICAL);

                                deletedUser.addValue("user", item.User);
                                deletedUser.addValue("permissionStr", item.RightsStr);
                                logMessage.AppendLine("----" + item.User);

                                deletedUsers.addValue("item", deletedUser);
                            }

                            permissionChanges.addValue("delUser", deletedUsers);
                        }


                        // changedUsers 

                        if (changedUserlist.Count > 0)
                        {
                            ResultValue changedUsers = new ResultValue(ResultState.CRITICAL);
                            logMessage.AppendLine("-- Users Permission changed:");

                            foreach (DirectoryUserPermission item in changedUserlist)
                            {
                                ResultValue changedUser = new ResultValue(ResultState.CRITICAL);


                                changedUser.addValue("user", item.User);
                                changedUser.addValue("permissionStr", item.RightsStr);
                                // RightsBeforeChangeStr was filled in by
                                // findPermissionChangedUsers from the matching baseline record, so
                                // old and new rights show side by side.
                                changedUser.addValue("permissionOldStr", item.RightsBeforeChangeStr);
                                logMessage.AppendLine("----" + item.User);


                                changedUsers.addValue("item", changedUser);
                            }

                            permissionChanges.addValue("permUser", changedUsers);
                        }




                        // Total of all changes, e.g. 1 new, 0 deleted and 2 changed identities
                        // give a count of 3.
                        int count = changedUserlist.Count + newUserlist.Count + deletedUserList.Count;
                        permissionChanges.addValue("count", count);

                        // Long paths are shortened for display only; the comparison always uses
                        // the full pathDir.
                        permissionChanges.addValue("path", shortenFilePath(pathDir));
                        permissionChanges.addValue("newUserCount", newUserlist.Count);
                        permissionChanges.addValue("delUserCount", deletedUserList.Count);
                        permissionChanges.addValue("permChangedUserCount", changedUserlist.Count);

                        result.addValue("permissionChanges", permissionChanges);

                        // The three measurement names are written as they stand, and consumers
                        // must use the same spelling to find the values.
                        result.MeasurementValues.setValue("deleted Permissions", (double)deletedUserList.Count);
                        result.MeasurementValues.setValue("new Permissions", (double)newUserlist.Count);
                        result.MeasurementValues.setValue("cahnged Permissions", (double)changedUserlist.Count);




                        // Print all user information for log

                        logMessage.AppendLine();
                        logMessage.AppendLine("-- All User information");
                        // All user information for Log

                        ResultValue listAllUsers = new ResultValue(ResultState.INFO);

                        // Lists every identity of the current snapshot, changed or not, both in
                        // the report text and in the "allUsers" value.
                        foreach (DirectoryUserPermission item in actualUserlist)
                        {
                            ResultValue user2 = new ResultValue(ResultState.CRITICAL);

                            user2.addValue("user", item.User);
                            user2.addValue("permissionStr", item.RightsStr);
                            logMessage.AppendLine("----" + item.User);

                            listAllUsers.addValue("item", user2);

                        }

                        result.addValue("allUsers", listAllUsers);

                    }

                }

            } catch (Exception ex)
            {
                // Any unexpected failure in the check is reported as "unknownErr" with CRITICAL
                // state; the exception itself only goes to the debug log.
                result.addValue("unknownErr", new ResultValue(ResultState.CRITICAL));
                result.State = ResultState.CRITICAL;
                log4.Debug("--ERROR in get Directory Permission Agent: ", ex);
            }




            // Assigned after the try block, so a failed run still carries the report text gathered
            // up to the failure.
            result.Message = logMessage.ToString();

            return result;
        }


        // Helper functions

        public List<DirectoryUserPermission> findNewUsers(List<DirectoryUserPermission> actualList, List<DirectoryUserPermission> loadedList)
        {
            // Returns the identities in actualList whose User string has no exact, case-sensitive
            // match in loadedList. For example, current {A, B, C} against baseline {A, B} yields
            // {C}.
            List<DirectoryUserPermission> newUserlist = new List<DirectoryUserPermission>();

            try
            {

                // Search for new users
                foreach (DirectoryUserPermission item in actualList)
                {
                    bool userFound = false;
                    foreach (DirectoryUserPermission item2 in loadedList)
                    {
                        if (item.User.Equals(item2.User))
                        {
                            userFound = true;
                        }

                    }

                    if (!userFound)
                    {
                        newUserlist.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the comparison throws, for example on a null User, every current identity is
                // reported as new.
                log4.Debug("New users intersect error, there is no overlap in new list and old list, so using the current list as new userlist", ex);
                newUserlist = actualList;
            }



            return newUserlist;
        }


        /// <summary>
        /// Mirror of findNewUsers: returns the baseline identities missing from the current list.
        /// For example, baseline {A, B} against current {A} yields {B}.
        /// </summary>
        public List<DirectoryUserPermission> findDeletedUsers(List<DirectoryUserPermission> actualList, List<DirectoryUserPermission> loadedList)
        {
            List<DirectoryUserPermission> deletedUserlist = new List<DirectoryUserPermission>();

            try
            {

                // Search for deleted users
                foreach (DirectoryUserPermission item in loadedList)
                {
                    bool userFound = false;
                    foreach (DirectoryUserPermission item2 in actualList)
                    {
                        if (item.User.Equals(item2.User))
                        {
                            userFound = true;
                        }

                    }

                    if (!userFound)
                    {
                        deletedUserlist.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("All old users are deleted, no intersect possible", ex);
                // If the comparison throws, every baseline identity is reported as deleted.
                deletedUserlist = loadedList;
            }

            return deletedUserlist;
        }

        /// <summary>
        /// Pairs records by User and reports a change when the flag count differs or, failing that,
        /// when the chmod value differs. The matched current record is changed in place: it gets
        /// the old rights string and is added to the result. Because actualList holds those same
        /// objects, the records elsewhere in the report carry the old string too.
        /// </summary>
        public List<DirectoryUserPermission> findPermissionChangedUsers(List<DirectoryUserPermission> actualList, List<DirectoryUserPermission> loadedList)
        {
            List<DirectoryUserPermission> changedUserlist = new List<DirectoryUserPermission>();


            // search for changed users
            foreach (DirectoryUserPermission oldItem in loadedList)
            {

                foreach (DirectoryUserPermission newItem in actualList)
                {
                    if (newItem.User == oldItem.User)
                    {
                        if (newItem.PermissionCounter != oldItem.PermissionCounter)
                        {
                            newItem.RightsBeforeChangeStr = oldItem.RightsStr;

                            changedUserlist.Add(newItem);
                        }
                        else if (newItem.ChmodCounter != oldItem.ChmodCounter)
                        {
                            newItem.RightsBeforeChangeStr = oldItem.RightsStr;

                            changedUserlist.Add(newItem);
                        }

                    }
                }
            }

            return changedUserlist;
        }


        /// <summary>
        /// Reads the directory's current rules and saves them as the new baseline for this Guid,
        /// replacing any earlier baseline.
        /// </summary>
        public void writeNewSaveListJSON(string pathDir, string guid)
        {
            List<DirectoryUserPermission> actualUserlist = new List<DirectoryUserPermission>();

            actualUserlist = getDirPermissionsFromDir(pathDir);
            saveListJSON(actualUserlist, guid);

        }

        // Saving functions

        public bool saveListJSON(List<DirectoryUserPermission> localUserlist, string guid)
        {

            try
            {
                // One file per agent Guid, named "directory-<guid>.dat", which holds indented JSON
                // rather than binary data.
                var saveFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                        + "\\QuaneVex3\\DirectoryPermissions\\"
                        + "directory-" 
                        + guid + ".dat";

                // The folder is created on first save, so a fresh machine needs no setup.
                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(saveFilePath)))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(saveFilePath));
                }

                string json = JsonConvert.SerializeObject(localUserlist, Formatting.Indented);

                // WriteAllText replaces an existing baseline completely, so no earlier entries are
                // kept.
                System.IO.File.WriteAllText(saveFilePath, json);

                return true;

            }
            catch (Exception e)
            {
                // A failed save is only logged and signalled by returning false.
                log4.Debug("Could not save savefile. ", e);
                return false;
            }

        }

        public List<DirectoryUserPermission> loadListJSON(string filename)
        {
            // Returns null when the file does not exist or cannot be read or parsed, never an
            // empty list.
            List<DirectoryUserPermission> loadedList = null;
            try
            {
                // load file if exist

                if (System.IO.File.Exists(filename))
                {
                    // Newtonsoft.Json fills the public properties; fields that are missing from
                    // the file keep their defaults from DirectoryUserPermission.
                    loadedList = JsonConvert.DeserializeObject<List<DirectoryUserPermission>>(System.IO.File.ReadAllText(filename));
                }

            }
            catch (Exception e)
            {
                log4.Debug("Could not load old file ", e);
                loadedList = null;
            }

            return loadedList;
        }




        // collects all users and permissions in a folder
        private List<DirectoryUserPermission> getDirPermissionsFromDir(string pathDir)
        {
            // Builds one record per identity from the directory's access rules, merging several
            // rules for the same identity into one record.
            List<DirectoryUserPermission> actualUserlist = new List<DirectoryUserPermission>();
            
            // Directory Access --- 
            System.IO.DirectoryInfo dInfo = new System.IO.DirectoryInfo(pathDir);

            

            // Both explicit and inherited rules are read, and identities are translated to account
            // names. One identity can have several rules here, which is why the merge step
            // follows.
            foreach (var Rule in dInfo.GetAccessControl(System.Security.AccessControl.AccessControlSections.All).GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount)))
            {
                //Get info 

                DirectoryUserPermission userPerm = new DirectoryUserPermission();

                // The account name is the key that every later comparison matches on.
                userPerm.User = ((System.Security.AccessControl.FileSystemAccessRule)Rule).IdentityReference.ToString();

                // Each flag below is set only when all bits of the named right are present, since
                // some rights such as Read and Modify are combinations of several bits.
                // permissionCounter counts the set flags (0 to 6). chmodCounter adds 4 for read, 2
                // for write and 1 for execute.
                int chmodCounter = 0;
                int permissionCounter = 0;


                // Full Control
                userPerm.FullControl = (((System.Security.AccessControl.FileSystemAccessRule)Rule).FileSystemRights & System.Security.AccessControl.FileSystemRights.FullControl) == System.Security.AccessControl.FileSystemRights.FullControl;

                // Write
                userPerm.WriteRights = (((System.Security.AccessControl.FileSystemAccessRule)Rule).FileSystemRights & System.Security.AccessControl.FileSystemRights.Write) == System.Security.AccessControl.FileSystemRights.Write;

                // Read
                userPerm.ReadRights = (((System.Security.AccessControl.FileSystemAccessRule)Rule).FileSystemRights & System.Security.AccessControl.FileSystemRights.Read) == System.Security.AccessControl.FileSystemRights.Read;

                // Append
                userPerm.AppendData = (((System.Security.AccessControl.FileSystemAccessRule)Rule).FileSystemRights & System.Security.AccessControl.FileSystemRights.AppendData) == System.Security.AccessControl.FileSystemRights.AppendData;

                // Modify
                userPerm.Modify = (((System.Security.AccessControl.FileSystemAccessRule)Rule).FileSystemRights & System.Security.AccessControl.FileSystemRights.Modify) == System.Security.AccessControl.FileSystemRights.Modify;

                // Execute
                userPerm.ExecuteFils = (((System.Security.AccessControl.FileSystemAccessRule)Rule).FileSystemRights & System.Security.AccessControl.FileSystemRights.ExecuteFile) == System.Security.AccessControl.FileSystemRights.ExecuteFile;



                // generate permission string
                if (userPerm.FullControl)
                {
                    // Fixed-width rights string, one token per flag in the order FC, r, w, a, m,
                    // x. For example, full control with every flag set gives "FC r w a m x  (chmod
                    // 7)", and read-only gives "- r - - - -  (chmod 4)".
                    userPerm.RightsStr = "FC ";
                    permissionCounter++;
                }
                else
                {
                    userPerm.RightsStr = "- ";
                }


                if (userPerm.ReadRights)
                {
                    userPerm.RightsStr += "r ";
                    permissionCounter++;

                    //chmod read
                    chmodCounter = chmodCounter + 4;
                }
                else
                {
                    userPerm.RightsStr += "- ";
                }




                if (userPerm.WriteRights)
                {
                    userPerm.RightsStr += "w ";
                    permissionCounter++;

                    //chmod write
                    chmodCounter = chmodCounter + 2;
                }
                else
                {
                    userPerm.RightsStr += "- ";
                }




                if (userPerm.AppendData)
                {
                    userPerm.RightsStr += "a ";
                    permissionCounter++;
                }
                else
                {
                    userPerm.RightsStr += "- ";
                }


                if (userPerm.Modify)
                {
                    userPerm.RightsStr += "m ";
                    permissionCounter++;
                }
                else
                {
                    userPerm.RightsStr += "- ";
                }


                if (userPerm.ExecuteFils)
                {
                    userPerm.RightsStr += "x ";
                    permissionCounter++;

                    //chmod execute
                    chmodCounter++;
                }
                else
                {
                    userPerm.RightsStr += "- ";
                }


                //append chmod

                userPerm.RightsStr += " (chmod " + chmodCounter.ToString() + ")";
                // Example: read and execute without write give 4 + 1 = 5, like the octal digit of
                // a Unix mode.
                userPerm.ChmodCounter = chmodCounter;

                // Stored so that the merge below and findPermissionChangedUsers can compare rule
                // strength by flag count.
                userPerm.PermissionCounter = permissionCounter;
                // combine user Permissions if existing in list


                // get if in list ()
                DirectoryUserPermission permissionInArray = null;
                // Because of the merge, each identity appears at most once in the list, so this
                // finds either one match or none.
                foreach (DirectoryUserPermission user in actualUserlist)
                {
                    if (user.User == userPerm.User)
                    {
                        permissionInArray = user;
                    }
                }


                if (permissionInArray != null)
                {
                    // if rights available replace if more rights are given
                    if (permissionInArray.PermissionCounter < userPerm.PermissionCounter)
                    {
                        // The stored record is replaced only when the new rule sets strictly more
                        // flags; on a tie the earlier rule is kept. For example, a rule with 2
                        // flags is replaced by one with 4, and the identity is then reported with
                        // the 4-flag rights.
                        actualUserlist.Remove(permissionInArray);
                        actualUserlist.Add(userPerm);
                    }

                }
                else
                {
                    // user not in list so add user
                    actualUserlist.Add(userPerm);
                }

            }

            // The order of the records follows the order of the rules, except that replaced
            // records move to the end.
            return actualUserlist; 
        }

        public string shortenFilePath(string path)
        {

            // Paths longer than 78 characters keep their first and last 35 characters joined by
            // "(..)". For example, a 100-character path becomes 35 + 4 + 35 = 74 characters.
            if (path.Length > 78)
            {

                int cutfirst = 35;


                string firstPart = path.Substring(0, cutfirst);
                string secondPart = path.Substring(path.Length - 35);
                path = firstPart + "(..)" + secondPart;

            }
            return path;
        }

    }

    /*
     * HELPER CLASSES
     * */
    public class DirectoryUserPermission
    {


        /// <summary>
        /// Record for one identity's rights on the directory, built by getDirPermissionsFromDir and
        /// stored as JSON in the baseline file through its public properties.
        /// </summary>
        private string user = string.Empty;
        private string rightsStr = string.Empty;
        /// <summary>
        /// Empty unless findPermissionChangedUsers has found a change for this identity.
        /// </summary>
        private string rightsBeforeChangeStr = string.Empty;

        private bool fullControl = false;
        private bool writeRights = false;
        private bool readRights = false;
        private bool appendData = false;
        private bool modify = false;
        private bool executeFils = false;

        /// <summary>
        /// The two counters are the only values that findPermissionChangedUsers compares, so the
        /// string and flags alone never trigger a change.
        /// </summary>
        private int permissionCounter = 0;
        private int chmodCounter = 0;

        public string User { get => user; set => user = value; }
        public bool FullControl { get => fullControl; set => fullControl = value; }
        public bool WriteRights { get => writeRights; set => writeRights = value; }
        public bool ReadRights { get => readRights; set => readRights = value; }
        public bool AppendData { get => appendData; set => appendData = value; }
        public bool Modify { get => modify; set => modify = value; }
        public bool ExecuteFils { get => executeFils; set => executeFils = value; }
        public string RightsStr { get => rightsStr; set => rightsStr = value; }
        public int PermissionCounter { get => permissionCounter; set => permissionCounter = value; }
        public int ChmodCounter { get => chmodCounter; set => chmodCounter = value; }
        public string RightsBeforeChangeStr { get => rightsBeforeChangeStr; set => rightsBeforeChangeStr = value; }
    }

    


}
