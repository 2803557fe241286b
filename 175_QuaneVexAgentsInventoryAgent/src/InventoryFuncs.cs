/*
 * Turns an inventory changeset in JSON into a check result. getInventoryCheck takes the diff from
 * SensorDB under LatestDiff, which an earlier run saves when it finds differences. If that key is
 * empty, it reads changeset.json under the common application data folder, but only if the file
 * was written after the last reset. Entries from categories that are not ignored go into added and
 * removed buckets and keep only the fields that initCategoryKeywords lists for their category.
 * These buckets are then rendered as a text overview and as nested ResultValues. Any reported
 * difference makes the result Critical and is saved, so every run reports it again until
 * resetInventoryData clears it and records resetDate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers.Sensor;
using Newtonsoft.Json.Linq;
using System.IO;
using QuaneVex.Agents.Helpers.OCC;
using log4net;

using QuaneVex.Utilities;

namespace QuaneVex.Agents.InventoryAgent
{
    /// <summary>
    /// One changed inventory entry: its category plus keyword/value pairs copied from the JSON
    /// entry, in the order of that category's keyword list.
    /// </summary>
    public class InventoryItem
    {
        private string categoryName = string.Empty;
        public string CategoryName { get { return categoryName; } set { categoryName = value; } }

        private Dictionary<string, string> data = new Dictionary<string, string>();
        public Dictionary<string, string> Data { get { return data; } set { data = value; } }
    }

    public class InventoryFuncs
    {
        /// <summary>
        /// The logger is created for the InventoryAgent type, so entries from both classes appear
        /// under the same logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(InventoryAgent));

        /// <summary>
        /// Maps a category name to the JSON fields reported for it, and is filled once by the
        /// constructor. Entries of a category missing from this map still become items, but their
        /// Data stays empty.
        /// </summary>
        private Dictionary<string, List<string>> categoryKeywords = new Dictionary<string, List<string>>();
        public InventoryFuncs()
        {
            initCategoryKeywords();
        }

        /// <summary>
        /// Fills in and returns the result it is given, and replaces result.Message with the text
        /// built in OVoutput. The DB keys resetDate, LatestDiff and diffDate tie this method to
        /// earlier runs and to resetInventoryData.
        /// </summary>
        public Result getInventoryCheck(string ignoredCategoriesRAW, SensorDB db, Result result)
        {
            StringBuilder OVoutput = new StringBuilder();

            OVoutput.AppendLine("Inventory Overview");
            OVoutput.AppendLine("------------------------------------");


            //get the current file...
            string inventoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3\\inventory\\changeset.json");
            string rawDiffJson = string.Empty;

            // A non-empty LatestDiff means an earlier run reported differences that have not been
            // reset yet. The stored diff then takes the place of the file.
            string latestDiffDB = db.readFromDB("LatestDiff");
            DateTime diffDate = DateTime.MinValue;
            DateTime resetDate = DateTime.MinValue;
            // If resetDate is missing or can't be parsed, it stays DateTime.MinValue, so any
            // existing changeset file counts as newer.
            try
            {
                resetDate = DateTime.Parse(db.readFromDB("resetDate"));
            }
            catch (Exception)
            {

            }


            if (string.IsNullOrEmpty(latestDiffDB))
            {
                bool changesFound = false;
                if (File.Exists(inventoryPath))
                {
                    // Only a file written after the last reset counts. For example, with a reset
                    // at 10:00 and a file written at 09:55, the empty diff "{}" is used and the
                    // check comes out with no differences.
                    if(File.GetLastWriteTime(inventoryPath).CompareTo(resetDate) > 0)
                    {
                        changesFound = true;
                    }
                }

                if(changesFound)
                {
                    rawDiffJson = FileTools.ReadAllText(inventoryPath);
                    diffDate = File.GetLastWriteTime(inventoryPath);
                }
                else
                {
                    // Without a new file, the empty object parses to zero items, and the date
                    // shown is the current time.
                    diffDate = DateTime.Now;
                    rawDiffJson = "{}";
                }
            }
            else
            {
                // This Parse has no local try, so a stored value that fails to parse goes up to
                // the caller. DateTime.ToString and Parse both use the current culture, so the
                // stored text is read back correctly only under the same culture settings.
                diffDate = DateTime.Parse(db.readFromDB("diffDate"));

                rawDiffJson = latestDiffDB;
            }

            // List.Contains compares strings exactly and with case, so an ignored name must match
            // the JSON category name letter for letter.
            List<string> ignoredCategories = OCCRemoteListParser.parseRemoteList(ignoredCategoriesRAW);

            if (!ignoredCategories.Contains("MACHINE"))
                ignoredCategories.Add("MACHINE");
            if (!ignoredCategories.Contains("SYSTEM"))
                ignoredCategories.Add("SYSTEM");


            Dictionary<string, List<InventoryItem>> finalDeletedItems = new Dictionary<string, List<InventoryItem>>();
            Dictionary<string, List<InventoryItem>> finalAddedItems = new Dictionary<string, List<InventoryItem>>();


            // Created before parsing. The added and removed counts are written into it only when
            // differences exist.
            result.MeasurementValues = new MeasurementValues(1, MeasurementUnit.Count);

            try
            {
                // The JSON must be a top-level object whose property names are categories and
                // whose values are arrays of entry objects. Any other shape throws and ends up in
                // the parse-error catch below.
                foreach (JProperty item in JObject.Parse(rawDiffJson).Children())
                {

                    var currentCatName = item.Name;
                    // item.First is the property's value. Each element is cast to JObject, so an
                    // array holding non-objects throws and aborts the parse.
                    foreach (JObject value in item.First)
                    {
                        // ACTION is read for every entry, including entries of ignored categories.
                        // An entry without it makes the null cast throw on .Value, which aborts
                        // the whole parse.
                        string action = (((JValue)value["ACTION"]).Value).ToString();

                        InventoryItem newItem = new InventoryItem();
                        newItem.CategoryName = currentCatName;

                        // Entries of ignored categories are dropped here, before any keywords are
                        // copied, so they are neither counted nor put into a bucket.
                        if (!ignoredCategories.Contains(currentCatName))
                        {

                            log4.Debug("catName: " + currentCatName);
                            try
                            {
                                if (categoryKeywords.ContainsKey(currentCatName))
                                {
                                    foreach (string keyword in categoryKeywords[currentCatName])
                                    {
                                        // If the entry lacks a keyword, the cast gives null and
                                        // .Value throws, so the keyword is still added, with an
                                        // empty string. Every listed keyword therefore appears in
                                        // Data.
                                        try
                                        {
                                            newItem.Data.Add(keyword, (((JValue)value[keyword]).Value).ToString());
                                        }
                                        catch(Exception)
                                        {
                                            newItem.Data.Add(keyword, "");
                                        }
                                    }
                                }
                                else
                                {
                                    log4.Debug("Key-Error: ");
                                    log4.Debug(">> catName: " + currentCatName);
                                }
                            }
                            catch(KeyNotFoundException e)
                            {
                                log4.Debug("Key-Error: ");
                                log4.Debug(">> catName: " + currentCatName);
                                log4.Debug("Exception: ", e);
                            }

                            
                            // Only the exact string ADDED counts as an addition. Any other ACTION
                            // value files the entry as removed.
                            switch(action)
                            {
                                case "ADDED":

                                    if(!finalAddedItems.ContainsKey(currentCatName))
                                    {
                                        finalAddedItems.Add(currentCatName, new List<InventoryItem>() { newItem });
                                    }
                                    else
                                    {
                                        finalAddedItems[currentCatName].Add(newItem);
                                    }
                                    break;
                                default:

                                    if(!finalDeletedItems.ContainsKey(currentCatName))
                                    {
                                        finalDeletedItems.Add(currentCatName, new List<InventoryItem>() { newItem });
                                    }
                                    else
                                    {
                                        finalDeletedItems[currentCatName].Add(newItem);
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error text goes into the overview, which becomes result.Message at the end.
                log4.Debug("InventoryAgent, parsing failed", e);
                OVoutput.AppendLine("--ERROR: An unknown error occured during the parsing of the inventory data");

                result.addValue("parsErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // After a parse error the state is Critical, so this whole summary is skipped and
            // items collected before the failure are not reported.
            if (result.State == ResultState.OK)
            {
                try
                {
                    int countAdded = 0;
                    StringBuilder messageAdded = new StringBuilder();
                    foreach (KeyValuePair<string, List<InventoryItem>> category in finalAddedItems)
                    {
                        // The buckets already hold only categories that are not ignored, so every
                        // category that reaches here makes the result Critical.
                        if (!ignoredCategories.Contains(category.Key))
                        {

                            // Each category gets a Critical ResultValue that carries its name
                            // under catName and one Items child per entry.
                            ResultValue resultAddedCategory = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            messageAdded.AppendLine("---Category " + category.Key);
                            resultAddedCategory.addValue(category.Key, "catName");
                            foreach (InventoryItem item in category.Value)
                            {
                                // The count goes up per entry, so an entry from a category without
                                // keywords is counted even though it adds no lines.
                                countAdded++;
                                ResultValue resultAddedItem = new ResultValue(ResultState.Critical);
                                foreach (KeyValuePair<string, string> properties in item.Data)
                                {
                                    messageAdded.AppendLine("-----" + properties.Key + ": " + properties.Value);
                                    string dataName = properties.Key;
                                    // Keys of 25 or more characters are cut to their first 24.
                                    // PORTSLOTEXTERNALDESIGNATOR (26 characters) is stored as
                                    // PORTSLOTEXTERNALDESIGNAT, while a 24-character key such as
                                    // FULLLOCALIZELANGUAGENAME stays whole. The text message keeps
                                    // the full key.
                                    if (dataName.Length >= 25)
                                        dataName = dataName.Substring(0, 24);
                                    resultAddedItem.addValue(dataName, properties.Value);
                                    messageAdded.AppendLine();
                                }



                                resultAddedCategory.addValue("Items", resultAddedItem);

                            }

                            messageAdded.AppendLine();
                            result.addValue("addedItems", resultAddedCategory);
                        }
                    }

                    if (countAdded > 0)
                    {
                        OVoutput.AppendLine("Added Entries (" + countAdded + ")");
                        OVoutput.AppendLine("----------------------------------------------------------");
                        OVoutput.AppendLine(messageAdded.ToString());
                    }

                    // Removed entries are rendered exactly like added ones, with their own counter
                    // and message buffer.
                    int countRemoved = 0;
                    StringBuilder messageRemoved = new StringBuilder();
                    foreach (KeyValuePair<string, List<InventoryItem>> category in finalDeletedItems)
                    {
                        if (!ignoredCategories.Contains(category.Key))
                        {
                            ResultValue resultRemovedCategory = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            messageRemoved.AppendLine("---Category " + category.Key);
                            resultRemovedCategory.addValue(category.Key, "catName");
                            foreach (InventoryItem item in category.Value)
                            {
                                countRemoved++;
                                ResultValue resultRemovedItem = new ResultValue(ResultState.Critical);
                                foreach (KeyValuePair<string, string> properties in item.Data)
                                {
                                    messageRemoved.AppendLine("-----" + properties.Key + ": " + properties.Value);
                                    string dataName = properties.Key;
                                    if (dataName.Length >= 25)
                                        dataName = dataName.Substring(0, 24);
                                    resultRemovedItem.addValue(dataName, properties.Value);
                                    messageRemoved.AppendLine();
                                }



                                resultRemovedCategory.addValue("Items", resultRemovedItem);

                            }

                            messageRemoved.AppendLine();
                            result.addValue("removedItems", resultRemovedCategory);
                        }
                    }

                    if(countRemoved > 0)
                    {
                        OVoutput.AppendLine("Removed Entries (" + countRemoved + ")");
                        OVoutput.AppendLine("----------------------------------------------------------");
                        OVoutput.AppendLine(messageRemoved.ToString());
                    }


                    // When nothing is reportable, the stored diff is cleared, so the next run
                    // reads the changeset file again, subject to resetDate.
                    if ((countAdded + countRemoved) == 0)
                    {
                        OVoutput.AppendLine("--OK: No differences in inventory found!");
                        result.addValue("noDiffFnd", new ResultValue(ResultState.OK));
                        db.deleteFromDB("diffDate");
                        db.deleteFromDB("LatestDiff");
                    }
                    else
                    {
                        // Saving the raw diff makes later runs take the LatestDiff branch and
                        // report the same differences, with the same diffDate, until
                        // resetInventoryData is called.
                        db.saveInDB("LatestDiff", rawDiffJson);
                        db.saveInDB("diffDate", diffDate.ToString());
                    }

                    if (countAdded > 0 || countRemoved > 0)
                    {
                        // diffOV sums up both directions. Each side is Critical when its count is
                        // above zero and OK otherwise, next to the counts and the diff date. For
                        // example, 3 added and 0 removed give addState Critical and remState OK.
                        ResultValue resultOverview = new ResultValue(ResultState.Info);
                        if (countAdded > 0)
                        {
                            resultOverview.addValue("addState", ResultState.Critical);
                            result.State = ResultState.Critical;
                        }
                        else
                            resultOverview.addValue("addState", ResultState.OK);
                        resultOverview.addValue("addValue", countAdded);
                        if (countRemoved > 0)
                        {
                            resultOverview.addValue("remState", ResultState.Critical);
                            result.State = ResultState.Critical;
                        }
                        else
                            resultOverview.addValue("remState", ResultState.OK);
                        resultOverview.addValue("remValue", countRemoved);
                        resultOverview.addValue("difDate", diffDate.ToString());

                        // Written only when a difference exists. A run without differences keeps
                        // the MeasurementValues created before parsing.
                        result.MeasurementValues.setValue("added", countAdded);
                        result.MeasurementValues.setValue("removed", countRemoved);

                        result.addValue("diffOV", resultOverview);
                    }
                }
                catch (Exception e)
                {
                    // Failures while building the summary or writing to the DB end up here. Text
                    // already added to the overview stays in the message.
                    log4.Debug("InventoryAgent, unknown error", e);
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                    OVoutput.AppendLine("--ERROR: An unknown error occured during the execution of our Inventory check");
                }
            }

            // Message is replaced on every path that reaches this point, including the parse-error
            // path.
            result.Message = (OVoutput.ToString());

            return result;
        }

        /// <summary>
        /// Called from the agent's remote-data request. Clearing LatestDiff makes the next run fall
        /// back to the file, and the new resetDate means that file counts only if it is written
        /// later.
        /// </summary>
        public void resetInventoryData(SensorDB db)
        {
            db.deleteFromDB("diffDate");
            db.deleteFromDB("LatestDiff");
            db.saveInDB("resetDate", DateTime.Now.ToString());
        }

        /// <summary>
        /// The order of keywords here becomes the order of Data entries, and so of the printed
        /// lines. Clear lets a repeated call run without the duplicate-key exception that
        /// Dictionary.Add throws.
        /// </summary>
        private void initCategoryKeywords()
        {
            categoryKeywords.Clear();

            List<string> BIOSKeywords = new List<string>();
            BIOSKeywords.Add("BIOSVENDOR");
            BIOSKeywords.Add("BIOSDATE");
            categoryKeywords.Add("BIOS", BIOSKeywords);

            List<string> MEMORYMODULENeywords = new List<string>();
            MEMORYMODULENeywords.Add("MODULEBANK");
            MEMORYMODULENeywords.Add("MODULESIZE");
            categoryKeywords.Add("MEMORYMODULE", MEMORYMODULENeywords);

            List<string> MEMORYDEVICENeywords = new List<string>();
            MEMORYDEVICENeywords.Add("DEVICELOCATOR");
            MEMORYDEVICENeywords.Add("DEVICEMANUFACTURER");
            MEMORYDEVICENeywords.Add("DEVICESERIALNUMBER");
            categoryKeywords.Add("MEMORYDEVICE", MEMORYDEVICENeywords);

            List<string> PORTSLOTNeywords = new List<string>();
            PORTSLOTNeywords.Add("PORTSLOTEXTERNALDESIGNATOR");
            categoryKeywords.Add("PORTSLOT", PORTSLOTNeywords);

            List<string> SYSTEMSLOTNeywords = new List<string>();
            SYSTEMSLOTNeywords.Add("SYSTEMSLOTDESIGNATION");
            SYSTEMSLOTNeywords.Add("SYSTEMSLOTTYPE");
            categoryKeywords.Add("SYSTEMSLOT", SYSTEMSLOTNeywords);

            List<string> ONBOARDDEVICEKeywords = new List<string>();
            ONBOARDDEVICEKeywords.Add("ONBOARDDEVICENAME");
            ONBOARDDEVICEKeywords.Add("ONBOARDDEVICETYPE");
            categoryKeywords.Add("ONBOARDDEVICE", ONBOARDDEVICEKeywords);

            List<string> MEMORYKeywords = new List<string>();
            MEMORYKeywords.Add("PHYSICALTOTAL");
            MEMORYKeywords.Add("PAGEFILETOTAL");
            MEMORYKeywords.Add("VIRTUALTOTAL");
            categoryKeywords.Add("MEMORY", MEMORYKeywords);

            List<string> CPUKeywords = new List<string>();
            CPUKeywords.Add("CPU_COUNT");
            CPUKeywords.Add("CPU_PHYSICALCOUNT");
            CPUKeywords.Add("CPUNAME");
            categoryKeywords.Add("CPU", CPUKeywords);

            List<string> STARTUPKeywords = new List<string>();
            STARTUPKeywords.Add("STARTNAME");
            STARTUPKeywords.Add("DESCRIPTION");
            categoryKeywords.Add("STARTUP", STARTUPKeywords);

            List<string> OSKeywords = new List<string>();
            OSKeywords.Add("OSNAME");
            OSKeywords.Add("BUILD");
            categoryKeywords.Add("OS", OSKeywords);

            List<string> OS_HOTFIXKeywords = new List<string>();
            OS_HOTFIXKeywords.Add("HOTFIX_ID");
            OS_HOTFIXKeywords.Add("INSTALLDATE");
            categoryKeywords.Add("OS_HOTFIX", OS_HOTFIXKeywords);

            List<string> ENVIRONMENTKeywords = new List<string>();
            ENVIRONMENTKeywords.Add("ENVNAME");
            categoryKeywords.Add("ENVIRONMENT", ENVIRONMENTKeywords);

            List<string> LOCALINFOKeywords = new List<string>();
            LOCALINFOKeywords.Add("TIMEFORMAT");
            LOCALINFOKeywords.Add("YEARFORMAT");
            LOCALINFOKeywords.Add("FULLLOCALIZELANGUAGENAME");
            categoryKeywords.Add("LOCALINFO", LOCALINFOKeywords);

            List<string> MSPRODUKTKeywords = new List<string>();
            MSPRODUKTKeywords.Add("PRODUKTID");
            MSPRODUKTKeywords.Add("PRODUKTNAME");
            categoryKeywords.Add("MSPRODUKT", MSPRODUKTKeywords);

            List<string> PROGRAMSKeywords = new List<string>();
            PROGRAMSKeywords.Add("PRODUKT");
            PROGRAMSKeywords.Add("SWVERSION");
            categoryKeywords.Add("PROGRAMS", PROGRAMSKeywords);

            List<string> ENGINESKeywords = new List<string>();
            ENGINESKeywords.Add("MSI");
            ENGINESKeywords.Add("IE");
            ENGINESKeywords.Add("NET");
            categoryKeywords.Add("ENGINES", ENGINESKeywords);

            List<string> DEVICESKeywords = new List<string>();
            DEVICESKeywords.Add("DESCRIPTION");
            categoryKeywords.Add("DEVICES", DEVICESKeywords);

            List<string> PRINTERKeywords = new List<string>();
            PRINTERKeywords.Add("NAME");
            PRINTERKeywords.Add("DRIVER");
            categoryKeywords.Add("PRINTER", PRINTERKeywords);

            List<string> DISPLAYKeywords = new List<string>();
            DISPLAYKeywords.Add("CHIPSET");
            DISPLAYKeywords.Add("DEVICEDRIVERVERSION");
            DISPLAYKeywords.Add("HORIZONTALRESOLUTION");
            DISPLAYKeywords.Add("VERTICALRESOLUTION");
            categoryKeywords.Add("DISPLAY", DISPLAYKeywords);

            List<string> DISPLAYMODESKeywords = new List<string>();
            DISPLAYMODESKeywords.Add("MODE");
            categoryKeywords.Add("DISPLAYMODES", DISPLAYMODESKeywords);

            List<string> MONITORKeywords = new List<string>();
            MONITORKeywords.Add("NAME");
            MONITORKeywords.Add("PRODUCTNUMBER");
            MONITORKeywords.Add("MODEL");
            categoryKeywords.Add("MONITOR", MONITORKeywords);

            List<string> TCPIPKeywords = new List<string>();
            TCPIPKeywords.Add("HOSTNAME");
            TCPIPKeywords.Add("IPADDRESSES");
            categoryKeywords.Add("TCPIP", TCPIPKeywords);

            List<string> TCPIP_ADAPTERKeywords = new List<string>();
            TCPIP_ADAPTERKeywords.Add("ADAPTERNAME");
            TCPIP_ADAPTERKeywords.Add("ADDRESS");
            categoryKeywords.Add("TCPIP_ADAPTER", TCPIP_ADAPTERKeywords);

            List<string> LOCALUSERKeywords = new List<string>();
            LOCALUSERKeywords.Add("USERNAME");
            LOCALUSERKeywords.Add("COMMENT");
            categoryKeywords.Add("LOCALUSER", LOCALUSERKeywords);

            List<string> LOCALGROUPSKeywords = new List<string>();
            LOCALGROUPSKeywords.Add("NAME");
            LOCALGROUPSKeywords.Add("COMMENT");
            categoryKeywords.Add("LOCALGROUPS", LOCALGROUPSKeywords);

            List<string> NTSHAREKeywords = new List<string>();
            NTSHAREKeywords.Add("NAME");
            NTSHAREKeywords.Add("PATH");
            categoryKeywords.Add("NTSHARE", NTSHAREKeywords);

            List<string> DISKKeywords = new List<string>();
            DISKKeywords.Add("DISK");
            DISKKeywords.Add("VOLUMELABEL");
            DISKKeywords.Add("CAPACITY");
            categoryKeywords.Add("DISK", DISKKeywords);

            List<string> STORAGEKeywords = new List<string>();
            STORAGEKeywords.Add("PHYSICALINDEX");
            STORAGEKeywords.Add("DEVICE");
            STORAGEKeywords.Add("SERIALNUMBER");
            categoryKeywords.Add("STORAGE", STORAGEKeywords);

            List<string> STORAGEDEVICEKeywords = new List<string>();
            STORAGEDEVICEKeywords.Add("PHYSICALINDEX");
            STORAGEDEVICEKeywords.Add("DRIVE");
            categoryKeywords.Add("STORAGEDEVICE", STORAGEDEVICEKeywords);

            List<string> SYSTEMKeywords = new List<string>();
            SYSTEMKeywords.Add("HOSTNAME");
            SYSTEMKeywords.Add("REG_DOMAIN");
            SYSTEMKeywords.Add("PCSCANVER");
            categoryKeywords.Add("SYSTEM", SYSTEMKeywords);

            List<string> NEVIKeywords = new List<string>();
            NEVIKeywords.Add("IP");
            NEVIKeywords.Add("MAC");
            NEVIKeywords.Add("VENDOR");
            categoryKeywords.Add("NEVI", NEVIKeywords);
        }
    }




}
