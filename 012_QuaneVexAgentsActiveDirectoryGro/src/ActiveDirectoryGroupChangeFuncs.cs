/*
 * Tracks membership changes in configured Active Directory groups. It splits the configured group
 * list, resolves each group's members to `SamAccountName`s through a domain `PrincipalContext`,
 * and compares them with a JSON reference kept in the sensor store. The first complete read with
 * no stored reference becomes the reference. Each later run loads it, computes per-group removed
 * and added names, and reports them as capped item lists, totals and per-group member counts.
 * `groupsWithErrors` is filled during the member read and cleared at the start of each comparison.
 * `oldMessage` only ever has lines appended. `UserDomainTest` checks that the machine is
 * domain-joined before WMI is asked for the domain name.
 */
using log4net;
using Newtonsoft.Json;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Management;
using System.Text;
using Principal = System.DirectoryServices.AccountManagement.Principal;

namespace QuaneVex.Agents.ActiveDirectoryGroupChangeAgent
{
    class ActiveDirectoryGroupChangeFuncs
    {
        /// <summary>
        /// Uses the agent's type, so these entries appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ActiveDirectoryGroupChangeAgent));
        /// <summary>
        /// Starts with a two-line header. Every method appends to it and nothing here clears it, so
        /// the text accumulates across runs.
        /// </summary>
        private StringBuilder oldMessage;
        /// <summary>
        /// Filled by `getNameList` with each group whose members could not be read. Only
        /// `getActiveDirectoryGroupChanges` clears it.
        /// </summary>
        private List<string> groupsWithErrors = new List<string>();

        public ActiveDirectoryGroupChangeFuncs()
        {
            this.oldMessage = new StringBuilder();
            this.oldMessage.AppendLine("ActiveDirectoryGroupChangeAgent");
            this.oldMessage.AppendLine("--------------------------------");
        }

        public Result getActiveDirectoryGroupChanges(bool recursive, bool alertNew, bool alertRemoved, string groups, SensorDB db, Result result)        
        {        
            // Cleared before the read so that only this run's failures are reported under
            // "groupErr" and block the comparison.
            this.groupsWithErrors.Clear();

            if (result.MeasurementValues == null)
            {
                // Per-group member counts are stored here later, in Count units.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);
            }
            List<string> parsedGroups = this.parseGroups(groups);

            // Null when the domain context cannot be opened. Empty when no group could be read or
            // none was configured.
            Dictionary<string, List<string>> currentList = getNameList(parsedGroups, recursive);
            if (currentList == null || currentList.Count == 0)
            {
                result.State = DataTypes.Agents.ResultState.Error;
                result.addValue("ADAccessErr", new ResultValue(DataTypes.Agents.ResultState.Error));
                log4.Error("Couldn't read current active directory");
                this.oldMessage.AppendLine("--ERROR: Couldn't read current active directory");
            }

            // A single unreadable group turns the whole run into Error, which also skips the
            // comparison below. The first-run branch sees the same condition and does not store a
            // partial reference.
            if (this.groupsWithErrors.Count != 0)
            {
                ResultValue errorEntry = new ResultValue(ResultState.Error);
                foreach(var group in this.groupsWithErrors)
                {
                    ResultValue entry = new ResultValue(ResultState.Error);
                    entry.addValue("group", group);
                    errorEntry.addValue("items", entry);
                    this.oldMessage.AppendLine("--ERROR: Couldn't fetch members for group " + group);
                }
                errorEntry.addValue("cnt", this.groupsWithErrors.Count);
                result.addValue("groupErr", errorEntry);
                result.State = DataTypes.Agents.ResultState.Error;
            }

            Dictionary<string, List<string>> reference;
            // Once the already-ran flag is set, the reference comes only from the store. An
            // unreadable or empty stored value makes the run an Error.
            if (db.checkIfSensorAlreadyRan())
            {
                reference = load(db);
                if (reference == null || reference.Count == 0)
                {
                    result.State = DataTypes.Agents.ResultState.Error;
                    result.addValue("DBError", new ResultValue(DataTypes.Agents.ResultState.Error));
                    log4.Error("Couldn't load reference from DB");
                    this.oldMessage.Append("--ERROR: Couldn't load reference from DB");
                }
            }
            else if (currentList == null || currentList.Count == 0 || this.groupsWithErrors.Count != 0)
            {
                // A missing or partial read is not stored, so a later run can still create the reference.
                reference = currentList;
            }
            else
            {
                // The reference is stored as indented JSON along with the local time, and the flag
                // is set so later runs load it. If saving throws, the flag stays unset and the
                // next run tries again. This run compares `currentList` with itself, so it reports
                // no changes.
                reference = currentList;
                try
                {
                    string nameListAsString = JsonConvert.SerializeObject(currentList, Formatting.Indented);
                    string time = System.DateTime.Now.ToString();
                    db.saveInDB("groupsAndMembers", nameListAsString);
                    db.saveInDB("RefCreationDate", time);
                    log4.Debug("Set Reference db at " + time);
                    db.setAlreadyRanFlag();
                }
                catch (Exception exp)
                {
                    log4.Error("Couldn't save current reference", exp);
                    this.oldMessage.AppendLine("--ERROR: Couldn't save current reference");
                }
            }

            // The diff runs only when no read, group or store error has been flagged. Otherwise
            // the result carries just the error values.
            if (result.State != DataTypes.Agents.ResultState.Error)
            {                
                Dictionary<string, List<string>> removed = new Dictionary<string, List<string>>();
                Dictionary<string, List<string>> added = new Dictionary<string, List<string>>();
                List<string> noRef = new List<string>();
                // `Except` is a distinct set difference. Example: reference A=[x,y] and current
                // A=[y,z] give removed A=[x] and added A=[z]. Groups that are only in the
                // reference are never visited. Groups that are only in the current read go to
                // `noRef`.
                foreach (var group in currentList)
                {
                    List<string> membersInRef;
                    if(reference.TryGetValue(group.Key, out membersInRef))
                    {
                        List<string> removedList = membersInRef.Except(group.Value).ToList();
                        if (removedList.Count != 0) {
                            removed.Add(group.Key, removedList);
                        }
                        List<string> addedList = group.Value.Except(membersInRef).ToList();
                        if (addedList.Count != 0)
                        {
                            added.Add(group.Key, addedList);
                        }
                    }
                    else
                    {
                        noRef.Add(group.Key);
                    }
                }

                foreach (var group in currentList)
                {
                    // One measurement per group holding its current member count, for example A →
                    // 2 in the example above.
                    result.MeasurementValues.setValue(group.Key, group.Value.Count);
                }
                ResultValue overallInfo = new ResultValue(ResultState.Info);
                // Reads the reference creation time back from the store, whether it was saved in
                // this run or an earlier one.
                var refDate = db.readFromDB("RefCreationDate");
                overallInfo.addValue("refDate", refDate);
                result.addValue("overallInfo", overallInfo);
                // `count` caps how many item entries are written, across all groups combined.
                // `cnt` totals every changed name, so the reported count can be larger than the
                // number of items listed.
                int count = 0, cnt = 0;
                if (removed.Count == 0)
                {
                    this.oldMessage.AppendLine("--OK: No useres have been removed");
                    ResultValue removedEntry = new ResultValue(ResultState.Ok);
                    result.addValue("noneRemoved", removedEntry);
                }
                else
                {
                    // With `alertRemoved` off, removals are still listed, but as Ok, and the
                    // overall state is left unchanged.
                    ResultState state = alertRemoved ? ResultState.Error : ResultState.Ok;
                    ResultValue removedEntry = new ResultValue(state);
                    foreach (var group in removed)
                    {
                        cnt += group.Value.Count;
                        foreach (var entity in group.Value)
                        {
                            // Only the first 20 removed names get an item and a message line. With
                            // 25 removals, for example, 20 items are written and "cnt" is 25.
                            if (count++ < 20)
                            {
                                ResultValue entry = new ResultValue(state);
                                entry.addValue("group", group.Key);
                                entry.addValue("name", entity);
                                removedEntry.addValue("items", entry);
                                if (alertRemoved)
                                {
                                    this.oldMessage.AppendLine("--ERROR:" + entity + " removed from " + group.Key);
                                }
                                else
                                {
                                    this.oldMessage.AppendLine("--OK: " + entity + " removed from " + group.Key);
                                }
                            }
                        }
                    }
                    removedEntry.addValue("cnt", cnt);
                    result.addValue("removed", removedEntry);
                    if (alertRemoved)
                    {
                        result.State = DataTypes.Agents.ResultState.Error;
                    }
                }

                
                // Counters restart so that added names get their own cap of 20 items.
                count = 0; cnt = 0;
                if (added.Count == 0)
                {
                    this.oldMessage.AppendLine("--OK: No useres have been added");
                    ResultValue addedEntry = new ResultValue(ResultState.Ok);
                    result.addValue("noneAdded", addedEntry);
                }
                else
                {
                    // Uses the same scheme as removals, controlled by `alertNew`.
                    ResultState state = alertNew ? ResultState.Error : ResultState.Ok;
                    ResultValue addedEntry = new ResultValue(state);
                    foreach (var group in added)
                    {
                        cnt += group.Value.Count;
                        foreach (var entity in group.Value)
                        {
                            if (count++ < 20)
                            {
                                ResultValue entry = new ResultValue(state);
                                entry.addValue("group", group.Key);
                                entry.addValue("name", entity);
                                addedEntry.addValue("items", entry);
                            }
                            // Unlike removals, a debug line is written for every added name, not
                            // just the first 20.
                            this.oldMessage.AppendLine("--DEBUG: " + entity + " added to " + group.Key);
                        }
                    }
                    addedEntry.addValue("cnt", cnt);
                    this.oldMessage.AppendLine($"--DEBUG: {cnt} users have been added");
                    result.addValue("added", addedEntry);
                    if (alertNew)
                    {
                        result.State = DataTypes.Agents.ResultState.Error;
                    }
                }

                count = 0;
                if(noRef.Count != 0)
                {
                    // A configured group with no stored member list forces Error whatever the
                    // alert options are. At most 10 groups are listed, and "cnt" holds the full
                    // number.
                    ResultValue noRefEntry = new ResultValue(ResultState.Error);
                    foreach(var group in noRef)
                    {                        
                        if (count++ < 10)
                        {
                            ResultValue entry = new ResultValue(ResultState.Error);
                            entry.addValue("group", group);
                            noRefEntry.addValue("items", entry);
                        }
                        this.oldMessage.AppendLine("--DEBUG: Group " + group + " has no stored reference");
                    }
                    noRefEntry.addValue("cnt", noRef.Count);
                    this.oldMessage.AppendLine($"--DEBUG: {noRef.Count} groups have no stored reference");
                    result.addValue("noRef", noRefEntry);
                    result.State = ResultState.Error;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the groups the same way a run does and overwrites the stored reference and date.
        /// It returns true only when at least one group was read and saved. It neither clears
        /// `groupsWithErrors` nor sets the already-ran flag, and if some groups fail it still saves
        /// those that succeeded.
        /// </summary>
        public bool setReference(bool recursive, string groups, SensorDB db)
        {
            bool retVal = false;
            try
            {
                List<string> parsedGroups = this.parseGroups(groups);
                var nameList = getNameList(parsedGroups, recursive);
                if (nameList == null || nameList.Count == 0)
                {
                    log4.Error("Couldn't save current reference, nothing found");
                    this.oldMessage.AppendLine("--ERROR: Couldn't read current active directory");
                }
                else
                {
                    string nameListAsString = JsonConvert.SerializeObject(nameList, Formatting.Indented);
                    db.saveInDB("groupsAndMembers", nameListAsString);
                    string time = System.DateTime.Now.ToString();
                    db.saveInDB("RefCreationDate", time);
                    log4.Debug("Set Reference db at " + time);
                    this.oldMessage.Append("--DEBUG: Set Reference db at " + time);
                    retVal = true;
                }
            }
            catch (Exception exp)
            {
                log4.Error("Couldn't save current reference", exp);
                this.oldMessage.AppendLine("--ERROR: Couldn't save current reference");
            }
            return retVal;
        }

        /// <summary>
        /// Any exception while reading or parsing returns the empty dictionary, which the caller
        /// treats as a store error.
        /// </summary>
        private Dictionary<string, List<string>> load(SensorDB db)
        {
            Dictionary<string, List<string>> stored = new Dictionary<string, List<string>>();
            try
            {
                stored = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(db.readFromDB("groupsAndMembers"));
            }
            catch { }
            return stored;
        }

        /// <summary>
        /// `GroupPrincipal` with a "*" name acts as a query-by-example filter that matches every
        /// group in the domain. The result maps group name to display name.
        /// </summary>
        public Dictionary<string, string> getGroups()
        {
            var allGroupsDN = new Dictionary<string, string>();
            try
            {
                using (var ctx = new PrincipalContext(ContextType.Domain, getMyDomain()))
                {
                    using (var group = new GroupPrincipal(ctx, "*"))
                    {
                        using (var searcher = new PrincipalSearcher(group))
                        {
                            using (var result = searcher.FindAll())
                            {
                                foreach (Principal item in result)
                                {
                                    try
                                    {
                                        // `Dictionary.Add` throws on a repeated name, so only the
                                        // first group with a given name is kept and the rest are
                                        // logged. A failure outside this loop returns whatever had
                                        // been collected so far.
                                        allGroupsDN.Add(item.Name, item.DisplayName);
                                    }
                                    catch(Exception)
                                    {
                                        log4.Debug("DUPLICATE FOUND: Couldn't add group " + item.Name + " to list");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                log4.Error("Couldn't fetch group names", exp);
                this.oldMessage.AppendLine("--ERROR: Couldn't fetch group names");
            }
            return allGroupsDN;
        }

        /// <summary>
        /// Drops blank entries and entries that repeat an earlier one after trimming. The order of
        /// first occurrence is kept.
        /// </summary>
        private List<string> parseGroups(string groupsRAW)
        {
            var tmp = OCCRemoteListParser.parseRemoteList(groupsRAW);
            List<string> retVal = new List<string>();
            foreach (var entry in tmp)
            {
                if (!String.IsNullOrWhiteSpace(entry))
                {
                    string trimEntry = entry.Trim();
                    if (!retVal.Contains(trimEntry))
                    {
                        retVal.Add(entry);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Opens one domain context for all groups. With `recursive` set, `GetMembers` also returns
        /// members of nested groups. A group that cannot be read is left out of the result and
        /// recorded in `groupsWithErrors`. A failure outside the per-group loop returns null.
        /// </summary>
        private Dictionary<string, List<string>> getNameList(List<string> groups, bool recursive)
        {
            var retVal = new Dictionary<string, List<string>>(); 
            try
            {
                using (var ctx = new PrincipalContext(ContextType.Domain, getMyDomain()))
                {
                    foreach (var group in groups)
                    {
                        try
                        {
                            List<string> accountnames = new List<string>();
                            // `FindByIdentity` returns null for an unknown group, and the member
                            // call on it then throws into the per-group catch.
                            using (var target = GroupPrincipal.FindByIdentity(ctx, group))
                            {
                                using (var members = target.GetMembers(recursive))
                                {                                    
                                    foreach (var member in members)
                                    {
                                        log4.Debug("found " + member.SamAccountName);
                                        accountnames.Add(member.SamAccountName);
                                    }
                                }
                            }
                            retVal.Add(group, accountnames);
                        }
                        catch (Exception)
                        {
                            log4.Error("Couldn't fetch members for group " + group);
                            this.groupsWithErrors.Add(group);
                        }
                    }
                }
            }
            catch 
            {
                retVal = null;
            }
            return retVal;
        }

        /// <summary>
        /// Returns null when the machine is not domain-joined or when the join check or WMI query
        /// throws.
        /// </summary>
        private string getMyDomain()
        {
            try
            {
                if (UserDomainTest.IsInDomain())
                {
                    using (var search = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_ComputerSystem"))
                    {
                        foreach (ManagementObject managementObject in search.Get())
                        {
                            using (managementObject)
                            {
                                // Takes the "Domain" property from the first
                                // `Win32_ComputerSystem` instance. The `using` disposes that
                                // object as the method returns.
                                return managementObject["Domain"].ToString();
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception) { return null; }
        }
    }

    public class UserDomainTest
    {
        /// <summary>
        /// Win32 success code that `NetGetJoinInformation` returns.
        /// </summary>
        public const int ErrorSuccess = 0;

        /// <summary>
        /// Values are implicit, 0 through 3 in declaration order, and they are compared against the
        /// join status the native call returns.
        /// </summary>
        public enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        /// <summary>
        /// On success the native call allocates a buffer holding the name, which must be released
        /// with `NetApiBufferFree`.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern int NetGetJoinInformation(
            string server,
            out IntPtr domain,
            out NetJoinStatus status);
        [System.Runtime.InteropServices.DllImport("Netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Returns true only for a domain join; an unjoined or workgroup machine returns false. A
        /// non-zero API result throws, which `getMyDomain` turns into null.
        /// </summary>
        public static bool IsInDomain()
        {
            NetJoinStatus status = NetJoinStatus.NetSetupUnknownStatus;
            IntPtr pDomain = IntPtr.Zero;
            int result = NetGetJoinInformation(null, out pDomain, out status);
            // The buffer is freed before the result is checked, so it is released on both the
            // success path and the throwing path.
            if (pDomain != IntPtr.Zero)
                NetApiBufferFree(pDomain);
            if (result == ErrorSuccess)
            {
                if (status == NetJoinStatus.NetSetupDomainName)
                    return true;
                else
                    return false;
            }
            else
                throw new Exception("Domain Info Get Failed");
        }
    }
}
