/*
 * Checks the health of an installed endpoint security product and builds both a structured Result
 * and a plain-text report. getMcAfeeEndpSecFuncs is the entry point. It confirms that the agent
 * registry key exists and reads product data from the registry. Only if the result state is still
 * OK does it run the update-age check, the module checks and the detection step on the ProgramData
 * folder, in that order. The module checks read web control settings from sp.xml and access
 * protection settings from ap.xml, which may be plain XML or base64 AES text. Every step appends
 * to the shared oldMessage buffer, which is reset on entry and copied into result.Message at the
 * end, so the helpers only produce a complete report when called through the entry method.
 */
using Microsoft.Win32;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using QuaneVex.Agents.Helpers.OCC;
using Newtonsoft.Json;

namespace QuaneVex.Agents.McAfeeEpoHealthAgent
{
    public partial class McAfeeEndpointSecFuncs
    {
        #region McAfee Endpoint Security
        /// <summary>
        /// The logger is keyed to the agent class type, so these entries appear under the agent's
        /// logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(McAfeeEndpointSecHealthAgent));

        /// <summary>
        /// Report text shared by every method of the instance; each helper appends its own section
        /// in the order the entry method calls them.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// File names are appended by plain string concatenation to a folder path that must already
        /// end in a backslash.
        /// </summary>
        private static string webcontrollXML = "sp.xml";
        private static string accessProtectionXML = "ap.xml";
        private static string virusEventDB = "DADEvents.db";

        //access/virus findings
        // ProgramData path
        private string programData = @"C:\ProgramData\McAfee\Endpoint Security";

        /// <summary>
        /// Key for DecryptBase64AesToXmlFile; 32 bytes, so the AES object runs as AES-256.
        /// </summary>
        public static byte[] decodeKey = new byte[]
        {
          0x00,0x00,0x00,0x00,
          0x00,0x00,0x00,0x00,
          0x00,0x00,0x00,0x00,
          0x00,0x00,0x00,0x00,
          0x00,0x00,0x00,0x00,
          0x00,0x00,0x00,0x00,
          0x00,0x00,0x00,0x00,
          0x00,0x00,0x00,0x00
        };

        /// <summary>
        /// Returns the Result it was given, updated by each step; a step can set State to Error but
        /// nothing here sets it back to OK. lastmaxUpdateDays is the largest allowed content age in
        /// whole days, and selectedRulesRaw is turned into the list of access protection rule names
        /// to verify.
        /// </summary>
        public Result getMcAfeeEndpSecFuncs(int lastmaxUpdateDays, string selectedRulesRaw, bool checkWebProt, bool checkOnAccProt, Result result)
        {
            // A fresh buffer keeps the report of an earlier call on the same instance out of this
            // one.
            oldMessage = new StringBuilder();
            Dictionary<string, string> prodInfo = new Dictionary<string, string>();
            List<string> selectedRules = new List<string>();
            selectedRules = OCCRemoteListParser.parseRemoteList(selectedRulesRaw);
            try
            {
                oldMessage.AppendLine();
                oldMessage.AppendLine("McAfee Endpoint Security Overview");
                oldMessage.AppendLine("------------------------------------");
                oldMessage.AppendLine();

                // Installation is judged by the agent registry key, not by the Endpoint key that
                // getProductInfoFromRegistry reads.
                if (!isInstalled())
                {
                    oldMessage.AppendLine("The product is not installed!");
                    result.State = ResultState.Error;
                    result.addValue("notInstalled", new ResultValue(ResultState.Error));
                }
                else
                {
                    //get McAfee ProductInfo
                    //version 
                    try
                    {
                        ResultValue productInfoVal = new ResultValue(ResultState.Info);
                        prodInfo = getProductInfoFromRegistry();

                        // An empty map means the Endpoint keys were missing or unreadable. Then no
                        // productInfo is added and State is not changed, so the status block still
                        // runs and fails on prodInfo["InstallPath"], which is reported as
                        // unknownErr.
                        if (prodInfo.Count != 0)
                        {
                            // A missing AVProductVers or InstallPath entry throws
                            // KeyNotFoundException, handled by the catch below as
                            // noProductInfoErr.
                            productInfoVal.addValue("productVersion", prodInfo["AVProductVers"]);
                            // Example: InstallPath "C:\X" gives "C:\X\Endpoint Security
                            // Platform\mfeesp.exe"; Path.Combine supplies the folder with its
                            // trailing backslash and the file name is concatenated.
                            var fileToCheck = Path.Combine(prodInfo["InstallPath"], "Endpoint Security Platform\\") + "mfeesp.exe";
                            // GetVersionInfo throws when the file does not exist, which also lands
                            // in the noProductInfoErr branch.
                            var versionInfo = FileVersionInfo.GetVersionInfo(fileToCheck).FileVersion;
                            log4.Debug(" path to file: " + fileToCheck);
                            log4.Debug("fileversion of mfeesp.exe :" + versionInfo);
                            productInfoVal.addValue("fullVersion", versionInfo);


                            result.addValue("productInfo", productInfoVal);
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("McAfee Endpoint Security", e);
                        oldMessage.AppendLine("Could not retrieve product information about your McAfee Endpoint Security device!");
                        result.State = ResultState.Error;
                        result.addValue("noProductInfoErr", new ResultValue(ResultState.Error));
                    }
                }
            }
            catch (Exception err)
            {
                log4.Debug("McAfee Endpoint Security init", err);
                oldMessage.AppendLine("An unknown error has occured in during the initialisation of our Sophos AV Cloud check!");
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Every check below is skipped once any earlier step has set Error.
            if (result.State == ResultState.OK) // Statuscheck
            {
                // The helpers run in a fixed order and each receives and returns result; an
                // exception in any of them stops the rest and is reported as unknownErr.
                try
                {
                    //Check update status
                    string mcafeeInstallationPath = prodInfo["InstallPath"];
                    // The trailing backslash is required because the helpers append file names to
                    // this path without a separator.
                    mcafeeInstallationPath = Path.Combine(mcafeeInstallationPath, "Endpoint Security Platform\\");
                    log4.Debug("Endpoint path: " + mcafeeInstallationPath);


                    //get last Update
                    result = getLastUpdate(lastmaxUpdateDays, mcafeeInstallationPath, prodInfo, result);

                    //webprot & on-access Protection
                    result = getModuleInformation(mcafeeInstallationPath, selectedRules, checkWebProt, checkOnAccProt, prodInfo, result);

                    //virus & on-access findings
                    result = getVirusDetailsFromDB(programData, result);

                }
                catch (Exception e)
                {
                    log4.Debug("McAfee Endpoint Security funcs: ", e);
                    oldMessage.AppendLine("An unknown error has occured in during the execution of our McAfee Endpoint Security check!");
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }
            // Runs on every path, so the report is attached even after errors.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Web control and access protection are checked independently, each only when its flag is
        /// set. Exceptions in the web control part are not caught here and reach the caller's
        /// catch. Errors in the access protection part are caught locally and stored as an Error
        /// accessProtection value.
        /// </summary>
        private Result getModuleInformation(string path, List<string> selectedRules, bool checkWebProtection, bool checkOnAccessProtection, Dictionary<string, string> prodInfo, Result result)
        {
            oldMessage.AppendLine("Module Overview");
            oldMessage.AppendLine("-----------------------");
            ResultValue webControlVal = null;
            ResultValue accessProtVal = null;
            XmlDocument weborigDoc = new XmlDocument();
            XmlDocument aporigDoc;
            //check if WebControl is on
            if (checkWebProtection)
            {
                // With a single argument Path.Combine returns the concatenated string unchanged,
                // so path must end with a separator.
                weborigDoc.Load(Path.Combine(path + webcontrollXML));

                var version = weborigDoc.DocumentElement.SelectSingleNode("/businessObject/General/AacCoreVersion").InnerText;
                // Example: "SYSCORE.10.5.0" becomes "10.5.0".
                version = version.Replace("SYSCORE.", "");

                // bool.Parse accepts only "true" or "false", ignoring case. Any other text, or a
                // missing node, throws.
                if (bool.Parse(weborigDoc.DocumentElement.SelectSingleNode("//Group[@id='WCPluginRegistryGroup']/Enable").InnerText))
                {
                    webControlVal = new ResultValue(ResultState.OK);
                    webControlVal.addValue("active", ResultState.OK);
                    oldMessage.AppendLine("--OK: Web Control Status is OK");
                }
                else
                {
                    webControlVal = new ResultValue(ResultState.Error);
                    webControlVal.addValue("active", ResultState.Error);
                    oldMessage.AppendLine("--Error: Web Control Status is Error");
                    result.State = ResultState.Error;
                }
                webControlVal.addValue("version", version);
                result.addValue("webControl", webControlVal);
            }

            //check if On-Access-Protection is on

            aporigDoc = new XmlDocument();
            // Errors in this block are logged and reported as an Error accessProtection value, so a
            // broken ap.xml sets the state to Error.
            if (checkOnAccessProtection)
            {
                //load ap.xml
                try
                {
                    string s = File.ReadAllText(path + accessProtectionXML);


                    // A true result means the text already contains the XML root marker, so the
                    // file is loaded as plain XML; otherwise the text is decrypted first.
                    if (IsDecoded(s, "<businessObject"))
                    {
                        aporigDoc.Load(path + accessProtectionXML);
                    }
                    else
                    {
                        // If decryption fails this returns an empty string, and LoadXml then
                        // throws, which leads to the catch below.
                        s = DecryptBase64AesToXmlFile(s);
                        aporigDoc.LoadXml(s);
                    }


                    // Example: ProductVersion "10.7" and BuildNumber "1234" give "10.7.1234".
                    var version = prodInfo["AVProductVers"] + "." + prodInfo["AVBuildNumber"];

                    if (bool.Parse(aporigDoc.DocumentElement.SelectSingleNode("/businessObject/EP_TOPIC_NAME_TECHNOLOGY/EP_BO_TECHNOLOGY_ENABLE").InnerText))
                    {
                        accessProtVal = new ResultValue(ResultState.OK);
                        accessProtVal.addValue("active", ResultState.OK);
                        oldMessage.AppendLine("--OK: Access Protection Status is OK");

                        //check if selectedRules is not 0
                        if (selectedRules.Count > 0)
                        {
                            // getRules reads and, if needed, decrypts ap.xml again on its own, and
                            // it swallows its errors, so a read failure there also shows up as an
                            // empty map.
                            Dictionary<string, Rule> rules = getRules(path);
                            List<ResultValue> ruleVals = new List<ResultValue>();
                            if (rules.Count == 0)
                            {
                                result.State = ResultState.Error;
                                // This replaces the OK value built above, so the "active" entry
                                // recorded there is dropped.
                                accessProtVal = new ResultValue(ResultState.Error);
                                accessProtVal.addValue("noRulesFnd", new ResultValue(ResultState.Error));
                                oldMessage.AppendLine("--ERROR: No user rules found!");
                            }
                            else
                            {
                                oldMessage.AppendLine();
                                int ruleSucc = 0;
                                List<string> notFoundRules = new List<string>();

                                // Lookups use the dictionary's default comparer, so names must
                                // match exactly, including case.
                                foreach (String ruleName in selectedRules)
                                {
                                    ResultValue ruleVal = null;

                                    if (rules.ContainsKey(ruleName))
                                    {
                                        var rule = rules[ruleName];

                                        // A rule counts as active only when its Block flag is
                                        // true; Report is not considered.
                                        if (!rule.Block)
                                        {
                                            ruleVal = new ResultValue(ResultState.Error);
                                            result.State = ResultState.Error;
                                            ruleVal.addValue("active", ResultState.Error);
                                            oldMessage.AppendLine("----ERROR: " + ruleName + " not active");
                                        }
                                        else
                                        {
                                            ruleVal = new ResultValue(ResultState.OK);
                                            ruleVal.addValue("active", ResultState.OK);
                                            oldMessage.AppendLine("----OK: " + ruleName + " is active");
                                            ruleSucc++;
                                        }

                                        if (!rule.Name.Equals(ruleName))
                                        {
                                            ruleVal.addValue("Name", rule.Name);
                                        }
                                        ruleVal.addValue("name", ruleName);
                                        ruleVals.Add(ruleVal);
                                    }
                                    else
                                    {
                                        result.State = ResultState.Error;
                                        oldMessage.AppendLine("----ERROR: " + ruleName + " not found");
                                        notFoundRules.Add(ruleName);
                                    }
                                }
                                ResultValue ruleOVVal = null;
                                // Example: three selected names, two found with Block true and one
                                // missing, give ruleSucc 2, which equals ruleVals.Count 2, but
                                // notFoundRules.Count is 1, so the overview becomes Error.
                                if (ruleSucc == ruleVals.Count && notFoundRules.Count == 0)
                                {
                                    ruleOVVal = new ResultValue(ResultState.OK);

                                }
                                else
                                {
                                    ruleOVVal = new ResultValue(ResultState.Error);
                                    // Access protection itself is enabled, so the replacement
                                    // value keeps "active" OK while its own state becomes Error
                                    // because of the rule results.
                                    accessProtVal = new ResultValue(ResultState.Error);
                                    accessProtVal.addValue("active", ResultState.OK);
                                }

                                ruleOVVal.addValue("rulesSucc", ruleSucc);
                                ruleVals.ForEach(item => { ruleOVVal.addValue("items", item); });
                                accessProtVal.addValue("rules", ruleOVVal);
                                if (notFoundRules.Count > 0)
                                {
                                    ResultValue noRulesOVVal = new ResultValue(ResultState.Error);
                                    notFoundRules.ForEach(item => { noRulesOVVal.addValue("name", item); });
                                    accessProtVal.addValue("notFound", noRulesOVVal);
                                }
                            }
                        }
                    }
                    else
                    {
                        result.State = ResultState.Error;
                        accessProtVal = new ResultValue(ResultState.Error);
                        accessProtVal.addValue("active", ResultState.Error);
                        oldMessage.AppendLine("--" + ResultState.Error + ": Access Protection Status is Error");
                    }
                    // The version is attached to whichever accessProtVal remains after the rule
                    // handling.
                    accessProtVal.addValue("version", version);
                    result.addValue("accessProtection", accessProtVal);
                }
                catch (Exception e)
                {
                    log4.Debug("Error during analyzing ap.xml", e);
                    oldMessage.AppendLine("--Error: Access Protection Status could not be read");
                    result.State = ResultState.Error;
                    result.addValue("accessProtection", new ResultValue(ResultState.Error));
                }
            }

            oldMessage.AppendLine();
            return result;
        }

        /// <summary>
        /// Compares the content date from the registry with today's date. Missing AMCDate or
        /// AMCVers entries throw KeyNotFoundException, which reaches the caller's catch.
        /// </summary>
        private Result getLastUpdate(int lastmaxUpdateDays, string path, Dictionary<string, string> prodInfo, Result result)
        {
            oldMessage.AppendLine("Update Overview");
            oldMessage.AppendLine("-----------------------");
            //Last Updatesettings
            var daatDate = prodInfo["AMCDate"];
            log4.Debug("prodInfo AMCDAte " + daatDate);
            // DateTime.Parse uses the current culture, and text that cannot be parsed throws.
            DateTime prodInfoExtDate = DateTime.Parse(daatDate);
            // DateTime.Today is midnight and Days is truncated. Example: content dated yesterday
            // at 18:00 gives 6 hours, so Days is 0.
            TimeSpan dayDifference = DateTime.Today.Subtract(prodInfoExtDate);
            ResultValue lastUpdateVal = null;

            // The limit itself is allowed: with lastmaxUpdateDays 5, a 5-day age is OK and a 6-day
            // age is Error.
            if (dayDifference.Days > lastmaxUpdateDays)
            {
                lastUpdateVal = new ResultValue(ResultState.Error);
                oldMessage.AppendLine("--Error: Last Update " + dayDifference.Days + " Days ago");
                result.State = ResultState.Error;
            }
            else
            {
                lastUpdateVal = new ResultValue(ResultState.OK);
                oldMessage.AppendLine("--OK: Last Update " + dayDifference.Days + " Days ago");
            }

            lastUpdateVal.addValue("date", daatDate);
            log4.Debug("version: " + prodInfo["AMCVers"]);
            lastUpdateVal.addValue("amcVers", prodInfo["AMCVers"]);

            result.addValue("lastUpdate", lastUpdateVal);

            oldMessage.AppendLine();
            return result;
        }

        /// <summary>
        /// Returns the rules of ap.xml keyed by their Name. An empty pathStr makes the method look
        /// up the install folder in the registry; otherwise pathStr must already end with a
        /// separator. Any exception is logged and swallowed, so the caller gets whatever rules were
        /// added before the failure, possibly none.
        /// </summary>
        public Dictionary<string, Rule> getRules(string pathStr)
        {
            Dictionary<string, Rule> retmap = new Dictionary<string, Rule>();

            string fishPath = "";
            try
            {
                if (pathStr == String.Empty)
                {
                    var paths = getProductInfoFromRegistry();
                    pathStr = paths["InstallPath"];
                    fishPath = Path.Combine(pathStr, "Endpoint Security Platform\\");
                }
                else
                {
                    fishPath = pathStr;
                }

                //XML-Document von ap.xml
                //XML-File einlesen
                XmlDocument ap_doc = null;
                // The raw text is read first so that the marker test can decide between loading
                // the file directly and decrypting it.
                string s = File.ReadAllText(fishPath + accessProtectionXML);


                if (IsDecoded(s, "<businessObject"))
                {
                    ap_doc = new XmlDocument();
                    ap_doc.Load(fishPath + accessProtectionXML);
                }
                else
                {
                    ap_doc = new XmlDocument();
                    s = DecryptBase64AesToXmlFile(s);
                    ap_doc.LoadXml(s);
                }


                // Only the direct children of /businessObject/Rules are treated as rules.
                XmlNode ruleNode = ap_doc.SelectSingleNode("/businessObject/Rules");


                if (ruleNode != null && ruleNode.ChildNodes.Count > 0)
                {

                    foreach (XmlNode node in ruleNode)
                    {
                        //erstelle neue Node rule
                        var rule = new Rule();

                        //setze Eigenschaften

                        //Name
                        XmlNode nameNode = node.SelectSingleNode("Name");
                        // Each rule node needs Name, Module, Block and Report children. A missing
                        // child throws NullReferenceException and ends the loop with the rules
                        // collected so far.
                        rule.Name = nameNode.InnerText;
                        //module
                        XmlNode moduleNode = node.SelectSingleNode("Module");
                        rule.Module = moduleNode.InnerText;
                        // Block
                        XmlNode blockNode = node.SelectSingleNode("Block");
                        // Block and Report must hold "true" or "false" text, or bool.Parse throws.
                        rule.Block = bool.Parse(blockNode.InnerText);
                        //Report
                        XmlNode reportNode = node.SelectSingleNode("Report");
                        rule.Report = bool.Parse(reportNode.InnerText);

                        //set rule into map
                        retmap.Add(rule.Name, rule);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("getRules() get Paths from registry: " + e.Message);
            }

            return retmap;
        }
        /// <summary>
        /// Opens the 64-bit view of HKLM regardless of the process bitness. A missing key just
        /// leaves its entries out. A present key that lacks a value gives null from GetValue, and
        /// ToString then throws, so the catch returns the entries added so far and skips the later
        /// keys.
        /// </summary>
        private Dictionary<string, string> getProductInfoFromRegistry()
        {
            var retmap = new Dictionary<string, string>();
            string regpath = "";

            try
            {
                regpath = "SOFTWARE\\McAfee\\Endpoint";
                using (RegistryKey regEndp = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Open Endpoint -> Install_path
                    using (RegistryKey regkey = regEndp.OpenSubKey(regpath))
                    {
                        // Read Path
                        if (regkey != null)
                        {
                            retmap.Add("InstallPath", regkey.GetValue("szInstallDir64").ToString());
                        }
                    }

                    // Appending to the previous path reaches the AV subkey below Endpoint.
                    regpath += "\\AV";
                    // Open Endpoint -> AV
                    using (RegistryKey regkey = regEndp.OpenSubKey(regpath))
                    {
                        if (regkey != null)
                        {
                            retmap.Add("AVBuildNumber", regkey.GetValue("BuildNumber").ToString());
                            retmap.Add("AVProductVers", regkey.GetValue("ProductVersion").ToString());
                            retmap.Add("AVHotfixVers", regkey.GetValue("HotfixVersion").ToString());
                        }
                    }

                    // Open EndpointSec -> Content Date and Version
                    regpath = "SOFTWARE\\McAfee\\AVSolution\\DS\\DS";
                    using (RegistryKey regkey = regEndp.OpenSubKey(regpath))
                    {
                        if (regkey != null)
                        {
                            retmap.Add("AMCDate", regkey.GetValue("szContentCreationDate").ToString());

                            string amcvers = "";
                            try
                            {
                                // This read has its own catch, so a missing major-version value
                                // leaves AMCVers as an empty string instead of ending the whole
                                // registry read.
                                amcvers = regkey.GetValue("dwContentMajorVersion").ToString();
                            }
                            catch (Exception e)
                            {

                            }
                            retmap.Add("AMCVers", amcvers);
                        }
                    }
                    // Open Endpoint -> Logger
                    regpath = "SOFTWARE\\McAfee\\Endpoint\\Common\\LOGGER";
                    using (RegistryKey regkey = regEndp.OpenSubKey(regpath))
                    {
                        if (regkey != null)
                        {
                            var path = regkey.GetValue("LogPath").ToString();
                            // Example: "C:\Program Files\X\Logs" becomes "C:\Program Files\X " and
                            // then "C:\ProgramData\X ", since "\Logs" is replaced by a space.
                            path = path.Replace("\\Logs", " ");
                            path = path.Replace("Program Files", "ProgramData");
                            log4.Debug("dataPath: " + path);
                            retmap.Add("DataPath", path);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("get paths from reg: " + e.Message);
            }
            return retmap;
        }
        #endregion

        /// <summary>
        /// Returns true only when the agent key can be opened; a missing key or any exception gives
        /// false.
        /// </summary>
        public bool isInstalled()
        {
            bool installed = false;
            String mcafeeAgentKey;

            try
            {
                //switch 32/64Bit
                if (OSTools.getArchitecture() == 64)
                {
                    // On a 64-bit OS the agent key is looked up under Wow6432Node through the
                    // default registry view.
                    mcafeeAgentKey = "SOFTWARE\\Wow6432Node\\McAfee\\Agent";
                }
                else
                {
                    mcafeeAgentKey = "SOFTWARE\\McAfee\\Agent";
                }

                //check if McAfee Agent Key exists
                using (RegistryKey mcafeeAgent = Registry.LocalMachine.OpenSubKey(mcafeeAgentKey))
                {
                    if (mcafeeAgent != null)
                    {
                        installed = true;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("path not found " + e.Message.ToString());
            }
            return installed;
        }
        /// <summary>
        /// Returns true when the text contains the given marker. The callers treat true as plain
        /// XML that needs no decryption.
        /// </summary>
        public bool IsDecoded(string encryptedBase64, string element)
        {
            bool crypted = false;

            if (encryptedBase64.Contains(element))
            {
                crypted = true;
            }
            return crypted;
        }


        /// <summary>
        /// Decodes base64, decrypts it with AES in ECB mode with PKCS7 padding using decodeKey, and
        /// reads the bytes as UTF-8. Any failure, such as bad base64 or bad padding, is logged and
        /// yields an empty string.
        /// </summary>
        public string DecryptBase64AesToXmlFile(string encryptedBase64)
        {
            string decText = string.Empty;
            try
            {
                // Pads the text to a multiple of 4 characters. Example: length 10 gives (4 - 2) %
                // 4 = 2, so two '=' are added; length 8 gives 0.
                encryptedBase64 = encryptedBase64.PadRight(encryptedBase64.Length + (4 - encryptedBase64.Length % 4) % 4, '=');
                byte[] cipherBytes = Convert.FromBase64String(encryptedBase64);

                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = decodeKey;
                    aesAlg.Mode = CipherMode.ECB;
                    aesAlg.Padding = PaddingMode.PKCS7;

                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                    using (MemoryStream memoryStream = new MemoryStream(cipherBytes))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (MemoryStream outputStream = new MemoryStream())
                            {
                                //write plain text to MemoryStream
                                cryptoStream.CopyTo(outputStream);
                                decText = Encoding.UTF8.GetString(outputStream.ToArray());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("error by decrypt", e);
            }
            return decText;
        }
    }

    /// <summary>
    /// Holds one access protection rule as read by getRules; Block decides whether the module
    /// checks count the rule as active.
    /// </summary>
    public class Rule
    {
        private string name = "";
        private string module = "";
        private bool block;

        private bool report;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Module
        {
            get { return module; }
            set { module = value; }
        }

        public bool Block
        {
            get { return block; }
            set { block = value; }
        }

        public bool Report
        {
            get { return report; }
            set { report = value; }
        }
    }

    /// <summary>
    /// Holds a single detection record: threat name, user, severity, whether it was handled and a
    /// timestamp kept as text.
    /// </summary>
    public class VirusData
    {
        private string virusName = "";
        private string userName = "";
        private ThreatSeverity severity;
        private bool virusHandled;
        private string timestamp = "";

        public string VirusName
        {
            get
            {
                return virusName;
            }

            set
            {
                virusName = value;
            }
        }
        public string UserName
        {
            get
            {
                return userName;
            }

            set
            {
                userName = value;
            }
        }
        public bool VirusHandled
        {
            get { return virusHandled; }
            set { virusHandled = value; }
        }
        public string Timestamp
        {
            get
            {
                return timestamp;
            }

            set
            {
                timestamp = value;
            }
        }

        /// <summary>
        /// Internal because ThreatSeverity has no access modifier and so is internal; a public
        /// property of that type would not compile.
        /// </summary>
        internal ThreatSeverity Severity
        {
            get
            {
                return severity;
            }

            set
            {
                severity = value;
            }
        }

        public VirusData()
        {

        }
    }
}
