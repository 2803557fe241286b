/*
 * Reads a registry key, and optionally its whole subtree, into RegistryNameValuePair records, one
 * per key, each holding that key's values as strings. It then compares these records with a
 * baseline kept in SensorDB under "registryList". getRegistry stores the first accepted snapshot
 * as that baseline and sets the already-ran flag; later calls load it and report keys and values
 * that were added, removed or changed, plus an INFO listing of the baseline. ReadSubKeys does the
 * traversal for both getRegistry and getRegistryData, which returns a snapshot without comparing
 * it. Findings go both into the Result's value tree and into a text report that becomes
 * Result.Message.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.RegistryWatchAgent
{
    public class RegistryWatchFuncs
    {
        static readonly ILog log4 = LogManager.GetLogger(typeof(RegistryWatchAgent));
        /// <summary>
        /// Fills the passed-in result and returns it. The steps run in order: snapshot the key,
        /// reject an empty snapshot or one with more than 50 values, load or create the baseline,
        /// then diff only while result.State is not ERROR. Any failed check sets State to ERROR,
        /// which also skips every later step that tests it.
        /// </summary>
        public Result getRegistry(string path, bool recursive, SensorDB db, string registrySection, Result result)
        {
            // Define output strings
            StringBuilder output = new StringBuilder();

            // Building the deault agent output
            output.AppendLine("RegistryWatchAgent");
            output.AppendLine("--------------------------------");

            try
            {
                List<RegistryNameValuePair> savedRegistryList = new List<RegistryNameValuePair>(); ;

                List<RegistryNameValuePair> currentRegistryList = new List<RegistryNameValuePair>();

                // Section names match exactly and case-sensitively. There is no default, so an
                // unknown name such as "LocalMachine" leaves the list empty and is reported as
                // noKey below.
                switch (registrySection)
                {
                    case "localmachine":
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                        {
                            // OpenSubKey returns null when the path does not exist, which likewise
                            // ends as noKey.
                            if (key != null)
                            {
                                ReadSubKeys(key, recursive, currentRegistryList);
                            }
                        }
                        break;
                    case "classesroot":
                        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(path))
                        {
                            if (key != null)
                            {
                                ReadSubKeys(key, recursive, currentRegistryList);
                            }
                        }
                        break;
                    case "currentuser":
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                        {
                            if (key != null)
                            {
                                ReadSubKeys(key, recursive, currentRegistryList);
                            }
                        }
                        break;
                    case "users":
                        using (RegistryKey key = Registry.Users.OpenSubKey(path))
                        {
                            if (key != null)
                            {
                                ReadSubKeys(key, recursive, currentRegistryList);
                            }
                        }
                        break;
                    case "currentconfig":
                        using (RegistryKey key = Registry.CurrentConfig.OpenSubKey(path))
                        {
                            if (key != null)
                            {
                                ReadSubKeys(key, recursive, currentRegistryList);
                            }
                        }
                        break;
                }



                // Nothing was read, because the section name is unknown or the key does not exist.
                if (currentRegistryList.Count == 0)
                {
                    result.State = ResultState.ERROR;
                    ResultValue resValNoKey = new ResultValue(ResultState.ERROR);
                    result.addValue("noKey", resValNoKey);
                }
                else if (getCurrentRegCounter(currentRegistryList) is int currentRegistryCounter && currentRegistryCounter > 50)
                {
                    result.State = ResultState.ERROR;
                    ResultValue tooMuchValuesVal = new ResultValue(ResultState.ERROR);
                    result.addValue("toMuchValues", tooMuchValuesVal);
                }


                // Repeats both checks above, so an empty or oversized snapshot is neither compared
                // nor stored as the baseline.
                if (currentRegistryList.Count > 0 && getCurrentRegCounter(currentRegistryList) <= 50)
                {
                    if (db.checkIfSensorAlreadyRan())
                    {
                        // A baseline exists from an earlier run, so the snapshot is compared with
                        // it and the baseline is not overwritten here.
                        savedRegistryList = load(db);

                        // load yields an empty list when reading or parsing fails, and null when
                        // the stored JSON is null. Both are treated as a lost baseline.
                        if (savedRegistryList == null || savedRegistryList.Count == 0)
                        {
                            result.State = ResultState.ERROR;
                            result.addValue("DBError", new ResultValue(ResultState.ERROR));
                            log4.Error("Couldn't load reference from DB");
                            output.Append("--ERROR: Couldn't load reference from DB");
                        }
                    }
                    else
                    {
                        // First run: the snapshot becomes the baseline, so the comparison below
                        // finds nothing and the run reports OK.
                        savedRegistryList = currentRegistryList;

                        var jsonResult = JsonConvert.SerializeObject(savedRegistryList, Newtonsoft.Json.Formatting.Indented);
                        db.saveInDB("registryList", jsonResult);
                        db.setAlreadyRanFlag();
                    }
                }

                // Skipped after any error above, so no diff is built against a missing or rejected
                // snapshot.
                if (result.State != ResultState.ERROR)
                {
                    // Keys are matched by their full name. Keys present only now count as added,
                    // keys present only in the baseline count as deleted, and keys present in both
                    // go to intersections for a value-by-value check.
                    List<RegistryNameValuePair> addedEntries = currentRegistryList.Where(cur => !savedRegistryList.Any(saved => saved.Name == cur.Name)).ToList();

                    List<RegistryNameValuePair> deletedEntries = savedRegistryList.Where(saved => !currentRegistryList.Any(cur => cur.Name == saved.Name)).ToList();

                    // Each intersection pairs a current key with the first baseline record of the
                    // same name. The anonymous type is read back through dynamic, so Current and
                    // Saved are resolved at run time.
                    List<dynamic> intersections = (from cur in currentRegistryList
                                                   where savedRegistryList.Any(saved => saved.Name == cur.Name)
                                                   select new { Current = cur, Saved = savedRegistryList.First(saved => saved.Name == cur.Name) })
                                                   .ToList<dynamic>();

                    bool noChanges = true;

                    List<ResultValue> addedEntriesVal = new List<ResultValue>();
                    List<ResultValue> deletedEntriesVal = new List<ResultValue>();
                    List<ResultValue> modifiedEntriesVal = new List<ResultValue>();

                    if (intersections.Count > 0)
                    {
                        foreach (var item in intersections)
                        {
                            // Within one key, take a baseline of {A:1, B:2} and a current state of
                            // {B:3, C:4}. C is added, A is removed, and B is modified from 2 to 3.
                            Dictionary<string, string> currentKeyValuePair = item.Current.Value;
                            Dictionary<string, string> savedKeyValuePair = item.Saved.Value;

                            // Find keys that were added
                            IEnumerable<string> addKeys = currentKeyValuePair.Keys.Except(savedKeyValuePair.Keys);
                            foreach (var addedKey in addKeys)
                            {
                                ResultValue resVal = new ResultValue(ResultState.ERROR);
                                resVal.addValue("path", item.Current.Path);
                                resVal.addValue("new", addedKey);
                                resVal.addValue("value", currentKeyValuePair[addedKey]);
                                addedEntriesVal.Add(resVal);

                                output.AppendLine("--ERROR: " + addedKey + " was added  on path " + path);
                            }

                            // Find keys that were removed
                            IEnumerable<string> removedKeys = savedKeyValuePair.Keys.Except(currentKeyValuePair.Keys);
                            foreach (var removedKey in removedKeys)
                            {
                                ResultValue resVal = new ResultValue(ResultState.ERROR);
                                resVal.addValue("path", item.Saved.Path);
                                resVal.addValue("removed", removedKey);
                                resVal.addValue("value", savedKeyValuePair[removedKey]);
                                deletedEntriesVal.Add(resVal);

                                output.AppendLine("--ERROR: Key" + removedKey + " with Value " + savedKeyValuePair[removedKey] + " was removed on path" + path);
                            }

                            // Find intersecting keys (keys that exists in both sets)
                            IEnumerable<string> intersectionKeys = currentKeyValuePair.Keys.Intersect(savedKeyValuePair.Keys);
                            foreach (var intersectionKey in intersectionKeys)
                            {
                                // Values are compared as strings, so only differences in their
                                // string form count.
                                if (currentKeyValuePair[intersectionKey] != savedKeyValuePair[intersectionKey])
                                {
                                    ResultValue resVal = new ResultValue(ResultState.ERROR);
                                    resVal.addValue("path", item.Current.Path);
                                    resVal.addValue("changed", intersectionKey);
                                    resVal.addValue("before", savedKeyValuePair[intersectionKey]);
                                    resVal.addValue("after", currentKeyValuePair[intersectionKey]);
                                    modifiedEntriesVal.Add(resVal);

                                    output.AppendLine("--ERROR: Key was modified");
                                    output.AppendLine("-----Path: " + path);
                                    output.AppendLine("-----Key:" + intersectionKey);
                                    output.AppendLine("-----before / after: " + savedKeyValuePair[intersectionKey] + " / " + currentKeyValuePair[intersectionKey]); ;
                                }
                            }
                        }
                    }
                    // Whole new keys and new values inside existing keys go into the same
                    // addedEntries node, with whole keys first.
                    if (addedEntries.Count > 0 || addedEntriesVal.Count > 0)
                    {
                        noChanges = false;
                        ResultValue addedEntriesVal2 = new ResultValue(ResultState.ERROR);
                        if (addedEntries.Count > 0)
                        {
                            foreach (var item in addedEntries)
                            {
                                ResultValue resVal = new ResultValue(ResultState.ERROR);
                                resVal.addValue("path", item.Path);
                                resVal.addValue("new", item.Name);
                                resVal.addValue("value", item.Value);

                                addedEntriesVal2.addValue("item", resVal);

                                output.AppendLine("--ERROR: " + item.Name + " was added on path" + path);
                            }
                        }
                        if (addedEntriesVal.Count > 0)
                        {
                            foreach (var item in addedEntriesVal)
                            {
                                addedEntriesVal2.addValue("item", item);
                            }
                        }
                        result.addValue("addedEntries", addedEntriesVal2);
                    }
                    // Removed keys and removed values are merged into removedEntries the same way.
                    // Whole keys carry their name under "delete", and values under "removed".
                    if (deletedEntries.Count > 0 || deletedEntriesVal.Count > 0)
                    {
                        noChanges = false;
                        ResultValue deletedEntriesVal2 = new ResultValue(ResultState.ERROR);
                        if (deletedEntries.Count > 0)
                        {
                            foreach (var item in deletedEntries)
                            {
                                ResultValue resVal = new ResultValue(ResultState.ERROR);
                                resVal.addValue("path", item.Path);
                                resVal.addValue("delete", item.Name);
                                resVal.addValue("value", item.Value);

                                deletedEntriesVal2.addValue("item", resVal);

                                output.AppendLine("--ERROR: Key" + item.Name + " with Value " + item.Value + " was removed on path " + path);
                            }
                        }
                        if (deletedEntriesVal.Count > 0)
                        {
                            foreach (var item in deletedEntriesVal)
                            {
                                deletedEntriesVal2.addValue("item", item);
                            }
                        }
                        result.addValue("removedEntries", deletedEntriesVal2);
                    }

                    // modifiedEntries holds only the value-level changes from the loop above.
                    if (modifiedEntriesVal.Count > 0)
                    {
                        ResultValue modifiedEntriesVal2 = new ResultValue(ResultState.ERROR);
                        noChanges = false;
                        modifiedEntriesVal.ForEach(item => modifiedEntriesVal2.addValue("item", item));
                        result.addValue("modifiedEntries", modifiedEntriesVal2);
                    }


                    // regVal is the overall verdict. It is OK with noChanges 1 when the diff is
                    // empty; otherwise it is ERROR with noChanges 0, which also sets the result to
                    // ERROR.
                    ResultValue regVal = null;

                    if (noChanges == true)
                    {
                        regVal = new ResultValue(ResultState.OK);
                        output.AppendLine("--OK: No changes found");
                        regVal.addValue("noChanges", 1);
                    }
                    else
                    {
                        regVal = new ResultValue(ResultState.ERROR);
                        output.AppendLine("--ERROR: Changes found");
                        regVal.addValue("noChanges", 0);
                        result.State = ResultState.ERROR;
                    }

                    // Lists the baseline's values, not the current snapshot's, as INFO items under
                    // the verdict.
                    foreach (RegistryNameValuePair kvp in savedRegistryList)
                    {
                        int valCounter = 0;
                        if (valCounter < 20)
                        {
                            foreach (KeyValuePair<string, string> item in kvp.Value)
                            {
                                ResultValue resVal = new ResultValue(ResultState.INFO);

                                resVal.addValue("path", kvp.Path);
                                resVal.addValue("key", item.Key);
                                resVal.addValue("value", item.Value);

                                regVal.addValue("item", resVal);

                                valCounter++;
                            }

                        }
                    }

                    result.addValue("registryCheck", regVal);
                }

            }
            catch (Exception ex)
            {
                // Any exception, including a registry access failure on the root key, marks the
                // run as ERROR with unknownErr. The partial text report is still kept.
                log4.Error("Registry Watch Funcs", ex);
                result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                output.AppendLine("--An error has occured during the execution of our Registry Watch check!");
                result.State = ResultState.ERROR;
            }

            // The text report becomes the message in every outcome, overwriting any message the
            // result held before.
            result.Message = output.ToString();
            return result;
        }

        /// <summary>
        /// Sums the value counts of all keys. Keys themselves are not counted, so a key with no
        /// values adds 0.
        /// </summary>
        private int getCurrentRegCounter(List<RegistryNameValuePair> currentList)
        {
            int regCounter = 0;
            foreach (var item in currentList)
            {
                regCounter += item.Value.Count();
            }

            return regCounter;
        }

        /// <summary>
        /// Reads the stored JSON baseline. Any exception is swallowed and leaves the empty list, so
        /// a read or parse failure looks the same to the caller as an empty baseline.
        /// </summary>
        private List<RegistryNameValuePair> load(SensorDB db)
        {
            List<RegistryNameValuePair> loadedList = new List<RegistryNameValuePair>();
            try
            {
                loadedList = JsonConvert.DeserializeObject<List<RegistryNameValuePair>>(db.readFromDB("registryList"));
            }
            catch { }

            return loadedList;
        }

        /// <summary>
        /// Adds one record for key and then, when recursive is set, descends into each subkey
        /// depth-first, so a parent always precedes its children in regList. Every value is
        /// converted to a string so that snapshots can be serialized and compared. Subkeys are
        /// opened read-only and closed once their subtree has been read.
        /// </summary>
        private void ReadSubKeys(RegistryKey key, bool recursive, List<RegistryNameValuePair> regList)
        {
            RegistryNameValuePair reg = new RegistryNameValuePair();
            // Name is the full key path including the hive, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\X,
            // and snapshots are matched on it.
            reg.Name = key.Name;

            foreach (string valueName in key.GetValueNames())
            {
                var value = key.GetValue(valueName);

                // GetValue returns the stored object. Binary values are kept as hex bytes and
                // multi-string values as their lines, so changes inside them are seen.
                reg.Value.Add(valueName, value is byte[] bytes ? BitConverter.ToString(bytes) : value is string[] lines ? string.Join(", ", lines) : value.ToString());
                // Path is set only inside this loop, so a key without values keeps an empty Path
                // while its Name is still set.
                reg.Path = key.Name;
            }

            // Added even when the key has no values, so an existing but empty key still makes the
            // snapshot non-empty.
            regList.Add(reg);

            if (recursive)
            {
                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    // A subkey that cannot be opened, for example for lack of permission, is
                    // skipped along with its whole subtree, and the scan continues.
                    try
                    {
                        using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                        {
                            if (subKey != null)
                            {
                                ReadSubKeys(subKey, recursive, regList);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Takes a snapshot without comparing or storing it; getRemoteData serializes the result.
        /// Returns an empty list when the key does not exist.
        /// </summary>
        public List<RegistryNameValuePair> getRegistryData(string path, bool recursive, string registrySection)
        {
            List<RegistryNameValuePair> currentRegistryList = new List<RegistryNameValuePair>();

            // Unlike getRegistry, any unmatched section name falls back to LocalMachine, just as
            // "localmachine" does.
            RegistryKey hive = Registry.LocalMachine;
            switch (registrySection)
            {
                case "classesroot": hive = Registry.ClassesRoot; break;
                case "currentuser": hive = Registry.CurrentUser; break;
                case "users": hive = Registry.Users; break;
                case "currentconfig": hive = Registry.CurrentConfig; break;
            }

            using (RegistryKey key = hive.OpenSubKey(path))
            {
                if (key != null)
                {
                    ReadSubKeys(key, recursive, currentRegistryList);
                }
            }

            return currentRegistryList;
        }
    }

    /// <summary>
    /// One registry key in a snapshot, serialized as JSON for the baseline. Value maps each value
    /// name to its string form.
    /// </summary>
    public class RegistryNameValuePair
    {
        public string Name { get; set; } = string.Empty;

        public Dictionary<string, string> Value { get; set; } = new Dictionary<string, string>();

        public string Path { get; set; } = string.Empty;
    }
}
