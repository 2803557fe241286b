/*
 * Performs the antivirus checks by reading the product's registry keys and comparing them with an
 * online version file. getMcAfeeVirusInfo is the entry point: it checks installation, reads local
 * DAT and engine data, fetches online versions through the container link or a direct request, and
 * judges update age against the day threshold. It then optionally checks the on-access scanner
 * flag and the access protection rules, writing values into the passed Result and building a text
 * message. Each registry reader takes the Wow6432Node path on 64-bit systems and closes its key in
 * a finally block.
 */
using log4net;
using log4net.Core;
using Microsoft.Win32;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.McAfeeVirusScanEnterprisolmeDor
{
    public class McAfeeVirusScanFuncs
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(McAfeeVirusScanEnterprisolmeDor));
        /// <summary>
        /// Online version file read when isViwas is false; getOnlineVersion scans it line by line
        /// for DATVersion and EngineVersion entries.
        /// </summary>
        private const string INET_PATH = @"http://update.nai.com/products/commonupdater/avvdat.ini"; //update.nai.com
        private const string VIWAS_PATH = @"http://download.datev.de/viwas/CommonUpdater/avvdat.ini";
        private const string TEMP_PROPERTY_PROCESS = @"UserEnforce ASW01";
        private const string TEMP_PROPERTY_SCRIPT = @"UserEnforce ASW02";

        /// <summary>
        /// Checks after installation run only while result.State is still Success, so a missing
        /// product or an init failure yields only the header and error lines. Each failing
        /// sub-check sets the overall state to Critical, and nothing here sets it back to Success.
        /// </summary>
        public Result getMcAfeeVirusInfo(double daysServer, IContainerLink link, bool isViwas, bool checkOnAccessProtection, string selectedRulesRaw, bool checkOnAccesScanner, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("McAfee Enterprise Overview");
            message.AppendLine("------------------------------------------------------");


            int[] onLineVersions;
            object[] locVer;
            List<string> selectedRules = new List<string>();
            try
            {
                if (!isInstalled())
                {
                    result.State = ResultState.Critical;
                    message.AppendLine("--No product found!");
                    result.addValue("noProd", new ResultValue(ResultState.Critical));
                }

                if (result.State == ResultState.Success)
                {
                    // A failing local-version read here marks the run Critical with unknownInitErr
                    // before the main block starts; the main block reads both versions again
                    // before using them.
                    locVer = getLocalVersion();
                    onLineVersions = getOnlineVersion(link, isViwas);
                }

                // Parsed regardless of installation; the list is consulted only by the access
                // protection check further down.
                selectedRules = OCCRemoteListParser.parseRemoteList(selectedRulesRaw);
            }
            catch (Exception execCatch)
            {
                log.Error("McAfee funcs, init", execCatch);
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                message.AppendLine("Initialisation of our McAfee check has failed");
            }

            if (result.State == ResultState.Success)
            {
                try
                {
                    // lastUpdateFile stays DateTime.MinValue when no DAT file path is known; that
                    // hides the file date in messages and makes the file age huge, so the registry
                    // date alone decides staleness.
                    DateTime lastUpdate,
                             lastUpdateFile = DateTime.MinValue;
                    bool gesAktual = true;
                    double daysLastUpdate,
                           daysLastUpdateFile;

                    try
                    {
                        // The product name is optional: an empty name or any error leaves prodInfo
                        // out without touching the state.
                        string prodInfo = getProductName(isViwas);
                        if (prodInfo != String.Empty)
                        {
                            message.AppendLine("--Product: " + prodInfo);

                            ResultValue prodInfoRVal = new ResultValue(ResultState.Info);
                            prodInfoRVal.addValue("info", prodInfo);
                            result.addValue("prodInfo", prodInfoRVal);
                        }
                    }
                    catch (Exception) { }

                    locVer = getLocalVersion();
                    onLineVersions = getOnlineVersion(link, isViwas);

                    // locVer layout from getLocalVersion: [0] DAT version or -1, [1] engine major,
                    // [2] engine minor, [3] DAT date, [4] DAT file path or empty.
                    lastUpdate = (Convert.ToDateTime(locVer[3]));
                    if (locVer[4].ToString() != String.Empty)
                    {
                        lastUpdateFile = File.GetLastWriteTime(locVer[4].ToString());
                    }

                    // Ages are rounded to one decimal before comparison; an update 4.26 days old
                    // becomes 4.3 and exceeds a threshold of 4, while 4.04 rounds to 4.0 and does
                    // not.
                    daysLastUpdate = Math.Round((DateTime.Now - lastUpdate).TotalDays, 1);
                    daysLastUpdateFile = Math.Round((DateTime.Now - lastUpdateFile).TotalDays, 1);

                    var pattInfo = new ResultValue(ResultState.Info);

                    // The DAT comparison is left out when the local DAT version could not be read
                    // (-1); the online value shown is 0 when the online file lacked it or could
                    // not be fetched.
                    if (Int32.Parse(locVer[0].ToString()) != -1)
                    {
                        pattInfo.addValue("datLoc", locVer[0].ToString());
                        pattInfo.addValue("datOn", onLineVersions[0].ToString());
                        message.AppendLine("--DAT Version: " + (locVer[0]) + "//" + onLineVersions[0] + " (local/online)");
                    }

                    // Only the major engine number is shown next to the online engine number.
                    message.AppendLine("--Engine Version: " + locVer[1] + "//" + onLineVersions[1] + "  (local/online)");
                    pattInfo.addValue("enLoc", locVer[1].ToString());
                    pattInfo.addValue("enOn", onLineVersions[1].ToString());

                    log.Debug("daysLastUpdate: " + daysLastUpdate);
                    log.Debug("daysFromUser: " + daysServer);

                    // Stale only when both ages exceed the threshold, so either a recent registry
                    // date or a recent DAT file date keeps the check green; with daysServer 4,
                    // registry age 6.0 and file age 2.5, the check still passes.
                    if (daysLastUpdate > daysServer &&
                        daysLastUpdateFile > daysServer)
                    {
                        result.State = ResultState.Critical;
                        gesAktual = false;

                        if (lastUpdateFile != DateTime.MinValue)
                        {
                            message.AppendLine("----ERROR: Last update is from " + lastUpdate.ToShortDateString() + " (DAT File from " + lastUpdateFile + ")");
                        }
                        else
                        {
                            message.AppendLine("----ERROR: Last update is from " + lastUpdate.ToShortDateString());
                        }
                        pattInfo.addValue("datState", ResultState.Critical);
                    }
                    else
                    {
                        if (lastUpdateFile != DateTime.MinValue)
                        {
                            message.AppendLine("----OK: Last update is from " + lastUpdate.ToShortDateString() + " (DAT File from " + lastUpdateFile + ")");
                        }
                        else
                        {
                            message.AppendLine("----OK: Last update is from " + lastUpdate.ToShortDateString());
                        }
                        pattInfo.addValue("datState", ResultState.Success);
                    }

                    if (lastUpdateFile != DateTime.MinValue)
                    {
                        pattInfo.addValue("datFileDate", lastUpdateFile.ToString());
                    }

                    if (gesAktual == true)
                    {
                        pattInfo.addValue("summaryState", ResultState.Success);
                    }
                    else
                    {
                        pattInfo.addValue("summaryState", ResultState.Critical);
                    }
                    pattInfo.addValue("datDate", lastUpdate.ToShortDateString().ToString());
                    result.addValue("pattInfo", pattInfo);

                    // IsOn access Scanner
                    if (checkOnAccesScanner == true)
                    {
                        RegistryKey reg = null;
                        try
                        {
                            // On 64-bit Windows the product's settings live under the 32-bit
                            // registry view (Wow6432Node); every registry reader in this class
                            // makes the same choice.
                            if (OSTools.getArchitecture() == 64)
                            {
                                reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\McAfee\SystemCore\VSCore\On Access Scanner\McShield\Configuration");
                            }
                            else
                            {
                                reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\McAfee\SystemCore\VSCore\On Access Scanner\McShield\Configuration");
                            }

                            // A missing key adds no guardInfo and leaves the state unchanged.
                            if (reg != null)
                            {
                                // OASEnabled defaults to 3 when absent, and only 3 counts as
                                // enabled; any other number sets the whole result Critical.
                                int guard = Int32.Parse(reg.GetValue("OASEnabled", 3).ToString());

                                ResultValue res = null;
                                if (guard == 3)
                                {
                                    res = new ResultValue(ResultState.Success);
                                    message.AppendLine("----OK: ON-Access Scanner is enabled!");
                                    res.addValue("isOn", "1");
                                }
                                else
                                {
                                    result.State = ResultState.Critical;
                                    res = new ResultValue(ResultState.Critical);
                                    message.AppendLine("----ERROR: ON-Access Scanner is not enabled!");
                                }

                                result.addValue("guardInfo", res);
                            }
                        }
                        catch (Exception innerexec)
                        {
                            // Read or parse errors here are logged at debug level only and leave
                            // the state unchanged.
                            log.Debug("McAfee OnAccess Scanner disabled", innerexec);
                        }
                        finally
                        {
                            try
                            {
                                if (reg != null)
                                {
                                    reg.Close();
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // Access Protection
                    if (checkOnAccessProtection == true)
                    {
                        message.AppendLine("");
                        message.AppendLine("On Access Protection Status");
                        message.AppendLine("--------------------------------------------------------");

                        RegistryKey reg = null;
                        try
                        {
                            if (OSTools.getArchitecture() == 64)
                            {
                                reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\McAfee\SystemCore\VSCore\On Access Scanner\BehaviourBlocking");
                            }
                            else
                            {
                                reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\McAfee\SystemCore\VSCore\On Access Scanner\BehaviourBlocking");
                            }

                            // If the key is missing, reg is null and this call throws, which the
                            // catch below reports as noOnAccess with a Critical state; a missing
                            // APEnabled value defaults to 0 and counts as off.
                            int guardOn = Int32.Parse(reg.GetValue("APEnabled", 0).ToString());
                            ResultValue protGval = null;

                            // Off is recorded as a Critical onAccInfo carrying onAccOff = 1.
                            if (guardOn == 0)
                            {
                                result.State = ResultState.Critical;
                                protGval = new ResultValue(ResultState.Critical);
                                protGval.addValue("onAccOff", 1);
                            }
                            else
                            {

                                message.AppendLine("--OK: On Access Protection activated");

                                // With no selected rules, protection being on is enough for
                                // Success; individual rules are checked only when a selection was
                                // given.
                                if (selectedRules.Count > 0)
                                {
                                    var ar = getAccessProtectionRules();

                                    var rulesVal = new List<ResultValue>();
                                    // An empty dictionary covers both a registry value without
                                    // rules and any parse failure, since getAccessProtectionRules
                                    // swallows its errors.
                                    if (ar.Count == 0)
                                    {
                                        result.State = ResultState.Critical;
                                        protGval = new ResultValue(ResultState.Critical);

                                        protGval.addValue("noRulesFnd", new ResultValue(ResultState.Critical));
                                        message.AppendLine("--ERROR: No user rules found!");
                                    }
                                    else
                                    {
                                        message.AppendLine();

                                        // succ counts selected rules that were found and are not
                                        // OFF. The rules verdict is Success only when succ equals
                                        // the number of selected rules; for example, 3 selected
                                        // with one OFF gives succ 2 and a Critical verdict.
                                        int succ = 0;
                                        foreach (string selectedRule in selectedRules)
                                        {
                                            ResultValue ruleVal = null;
                                            // Lookup is exact and case-sensitive against the
                                            // trimmed IDs parsed from the registry; a selected ID
                                            // absent there is reported as not active.
                                            if (ar.ContainsKey(selectedRule))
                                            {
                                                AccessProtectionUserRule rule = ar[selectedRule];
                                                // Only state 0 counts as off; any other parsed
                                                // number, including values outside the enum, is
                                                // treated as active.
                                                if (rule.State == RuleState.OFF)
                                                {
                                                    ruleVal = new ResultValue(ResultState.Critical);
                                                    result.State = ResultState.Critical;
                                                    ruleVal.addValue("notAct", ResultState.Critical);
                                                    message.AppendLine("----ERROR: " + selectedRule + " not active");
                                                }
                                                else
                                                {
                                                    ruleVal = new ResultValue(ResultState.Success);
                                                    message.AppendLine("----OK: " + selectedRule + " is active");
                                                    succ = succ + 1;
                                                }

                                                // nName is added only when a label exists, because
                                                // NiceName equals the ID for IDs without a label.
                                                if (rule.NiceName != selectedRule)
                                                {
                                                    ruleVal.addValue("nName", rule.NiceName);
                                                }
                                            }
                                            else
                                            {
                                                // A missing rule leaves result.State as it is here;
                                                // it counts through succ falling short of the rule
                                                // count, which makes the rules summary and onAccInfo
                                                // Critical.
                                                ruleVal = new ResultValue(ResultState.Critical);
                                                ruleVal.addValue("notAct", ResultState.Critical);
                                                message.AppendLine("----ERROR: " + selectedRule + " not active");
                                            }

                                            ruleVal.addValue("name", selectedRule);
                                            rulesVal.Add(ruleVal);
                                        }



                                        ResultValue ruleOVVal = null;
                                        if (succ == rulesVal.Count)
                                        {
                                            ruleOVVal = new ResultValue(ResultState.Success);
                                            protGval = new ResultValue(ResultState.Success);
                                        }
                                        else
                                        {
                                            ruleOVVal = new ResultValue(ResultState.Critical);
                                            protGval = new ResultValue(ResultState.Critical);
                                        }
                                        ruleOVVal.addValue("rulesSucc", succ);
                                        // Each per-rule value is added under the same key, items,
                                        // in selection order.
                                        rulesVal.ForEach(item => { ruleOVVal.addValue("items", item); });

                                        protGval.addValue("rules", ruleOVVal);
                                    }
                                }
                                else
                                {
                                    protGval = new ResultValue(ResultState.Success);
                                }
                            }
                            // protGval is assigned on every branch above, so onAccInfo is added
                            // whenever APEnabled could be read.
                            result.addValue("onAccInfo", protGval);
                        }
                        catch (Exception innerexec)
                        {
                            log.Debug("McAfee, on Access rule error", innerexec);
                            result.addValue("noOnAccess", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                            message.AppendLine("--ERROR: No information available!");
                        }
                        finally
                        {
                            try
                            {
                                if (reg != null)
                                {
                                    reg.Close();
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception execCatch)
                {
                    // An unexpected error in the main block, such as a failing local-version read,
                    // marks the run Critical with unknownErr; values added before the failure stay
                    // in the result.
                    log.Error("McAfee funcs, execute", execCatch);
                    result.State = ResultState.Critical;
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    message.AppendLine("Execution of our McAfee check has failed");
                }
            }
            // Assigned on every path, replacing any message the result carried in.
            result.Message = message.ToString();
            return result;
        }

        // to version number from the local Computer
        private object[] getLocalVersion()
        {
            RegistryKey reg = null;
            object[] versions = new object[3];
            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\McAfee\AVEngine");
                }
                else
                {
                    reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\McAfee\AVEngine");
                }

                // The DAT version is optional and stays -1 when missing or unparsable; the engine
                // numbers and the DAT date are required, and a failure reading them, including a
                // missing key, propagates to the caller.
                int avDat = -1;

                try
                {
                    avDat = Int32.Parse(reg.GetValue("AVDatVersion").ToString());
                }
                catch (Exception) { }
                int engVerMajor = Int32.Parse(reg.GetValue("EngineVersionMajor").ToString());
                int engVerMinor = Int32.Parse(reg.GetValue("EngineVersionMinor").ToString());
                DateTime avDatDate = (DateTime.Parse(reg.GetValue("AvDatDate").ToString()));

                // The DAT value is treated as a folder: the path is kept only if avvclean.dat
                // exists there, otherwise it becomes empty; a value that is not an existing folder
                // passes through unchanged.
                string avDatFile = reg.GetValue("DAT", "").ToString();
                if (Directory.Exists(avDatFile))
                {
                    avDatFile = Path.Combine(avDatFile, "avvclean.dat");
                    if (!File.Exists(avDatFile))
                    {
                        avDatFile = String.Empty;
                    }
                }

                // The caller indexes this five-element layout by position, so any change here must
                // be matched in getMcAfeeVirusInfo.
                versions = new object[] { avDat, engVerMajor, engVerMinor, avDatDate, avDatFile };
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                try
                {
                    if (reg != null)
                    {
                        reg.Close();
                    }
                }
                catch (Exception)
                { }
            }
            return versions;
        }

        /// <summary>
        /// Returns {DAT version, engine version} from the online version file. It asks the
        /// container link first and uses a direct web request only if that call throws. Errors
        /// while reading are logged and leave any number not yet found at 0.
        /// </summary>
        private int[] getOnlineVersion(IContainerLink link, bool isViwas)
        {
            HttpWebRequest req = null;
            if (isViwas)
            {
                req = (HttpWebRequest)HttpWebRequest.Create(VIWAS_PATH);
            }
            else
            {
                req = (HttpWebRequest)HttpWebRequest.Create(INET_PATH);
            }

            // contains config file information
            StringReader onlineSR = null;
            WebResponse response = null;

            int avDatOnline = 0;
            int avEngOnline = 0;
            try
            {
                // gets the information from the website
                try
                {
                    if (isViwas)
                    {
                        HttpRequest httpRequest = new HttpRequest(VIWAS_PATH);
                        string responseString = link.sendHttpMessage(httpRequest);
                        onlineSR = new StringReader(responseString);
                    }
                    else
                    {
                        HttpRequest httpRequest = new HttpRequest(INET_PATH);
                        string responseString = link.sendHttpMessage(httpRequest);
                        onlineSR = new StringReader(responseString);
                    }
                }
                catch (Exception)
                {
                    // Reached only when the link call throws; the request created above serves
                    // this case, and an exception here goes to the outer handler.
                    response = req.GetResponse();
                    onlineSR = new StringReader(readWebsite(response.GetResponseStream()).ToString());
                }

                string strLine = string.Empty;
                bool datversion = false,
                     avversion = false;

                // Scanning stops once both entries were seen, checked at the start of the next
                // line. For a line "DATVersion=1234" the field after the first '=' is parsed,
                // giving 1234. A later matching line read before both are found overwrites the
                // earlier value.
                while ((strLine = onlineSR.ReadLine()) != null)
                {
                    if ((datversion) & (avversion))
                    {
                        break;
                    }
                    else
                    {
                        if (strLine.Contains("DATVersion"))
                        {
                            // Non-numeric text makes Int32.Parse throw, ending the scan with
                            // whatever was parsed so far.
                            avDatOnline = Int32.Parse(strLine.Split('=')[1]);
                            datversion = true;
                        }

                        if (strLine.Contains("EngineVersion"))
                        {
                            avEngOnline = Int32.Parse(strLine.Split('=')[1]);
                            avversion = true;
                        }
                    }
                }
            }
            catch (Exception execCatch)
            {
                log.Error("McAfee read online version", execCatch);
            }
            finally
            {
                try
                {
                    if (response != null)
                    {
                        response.Close();
                    }

                    if (onlineSR != null)
                    {
                        onlineSR.Close();
                    }
                }
                catch (Exception)
                { }
            }

            return new int[] { avDatOnline, avEngOnline };
        }

        /// <summary>
        /// Reads the stream to its end in 8192-byte chunks and decodes each chunk as ASCII, so
        /// bytes above 127 become '?'; a Read returning 0 marks the end.
        /// </summary>
        private StringBuilder readWebsite(Stream webStream)
        {
            StringBuilder sb = new StringBuilder();
            String SReader = null;
            int length = 0;
            byte[] buffer = new byte[8192];

            do
            {
                length = webStream.Read(buffer, 0, buffer.Length);
                if (length != 0)
                {
                    SReader = Encoding.ASCII.GetString(buffer, 0, length);
                    sb.Append(SReader);
                }
            } while (length > 0); //Repeat until no data is read

            return sb;
        }

        /// <summary>
        /// Builds "name ( version )" from either the Viwas key or the desktop protection key; a
        /// name N and version V give "N ( V )". An empty name, a missing key or any error returns
        /// an empty string.
        /// </summary>
        private string getProductName(bool isViwas)
        {
            string name = String.Empty;

            RegistryKey reg = null;
            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    if (isViwas)
                    {
                        reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\DATEVeG\Components\B0000002\Versions\1.0");
                    }
                    else
                    {
                        reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\McAfee\DesktopProtection");
                    }
                }
                else
                {
                    if (isViwas)
                    {
                        reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DATEVeG\Components\B0000002\Versions\1.0");
                    }
                    else
                    {
                        reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\McAfee\DesktopProtection");
                    }
                }

                if (reg != null)
                {
                    if (isViwas)
                    {
                        name = reg.GetValue("ProductInfoName", "").ToString();
                        if (name != String.Empty)
                        {
                            name = name + " ( " + reg.GetValue("ProductInfoVersion", "").ToString() + " )";
                        }
                    }
                    else
                    {
                        name = reg.GetValue("Product", "").ToString();
                        if (name != String.Empty)
                        {
                            name = name + " ( " + reg.GetValue("szProductVer", "").ToString() + " )";
                        }
                    }
                }
            }
            catch (Exception execCatch)
            {
                log.Error("McAfeeEnterprise, getProdName", execCatch);
            }
            finally
            {
                try
                {
                    if (reg != null)
                    {
                        reg.Close();
                        reg = null;
                    }
                }
                catch (Exception)
                { }
            }
            return name;
        }

        /// <summary>
        /// True only when the engine key exists; any registry error is logged and reads as not
        /// installed.
        /// </summary>
        public bool isInstalled()
        {
            RegistryKey reg = null;
            bool install = false;
            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\McAfee\AVEngine");
                }
                else
                {
                    reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\McAfee\AVEngine");
                }

                if (reg != null)
                {
                    install = true;
                }
            }
            catch (Exception execCatch)
            {
                log.Error("McAfeeEnterprise, isInstalled", execCatch);
            }
            finally
            {
                try
                {
                    if (reg != null)
                    {
                        reg.Close();
                        reg = null;
                    }
                }
                catch (Exception)
                { }
            }

            return install;
        }

        /// <summary>
        /// If viwas is installed mcafee will not be installed!
        /// </summary>
        /// <returns></returns>
        public bool isViwasInstalled()
        {
            RegistryKey reg = null;
            bool install = false;
            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\DATEVeG\Components\B0000002\Versions\1.0");
                }
                else
                {
                    reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DATEVeG\Components\B0000002\Versions\1.0");
                }

                // The presence of the component's version key alone counts as installed; no values
                // are read.
                if (reg != null)
                {
                    install = true;
                }
            }
            catch (Exception execCatch)
            {
                log.Error("McAfeeEnterprise, viwas isInstalled", execCatch);
            }
            finally
            {
                try
                {
                    if (reg != null)
                    {
                        reg.Close();
                        reg = null;
                    }
                }
                catch (Exception)
                { }
            }

            return install;
        }

        /// <summary>
        /// Parses the binary AccessProtectionUserRules value into rules keyed by ID. The bytes are
        /// decoded as ASCII, the text after the first '{' and before the last '}' is kept, and each
        /// non-blank line containing UserEnforce is split on single spaces into an ID (second
        /// field) and a numeric state (third field); "UserEnforce ASW01 1" yields rule ASW01 in
        /// state ON. Any failure, such as a missing key or value, ends parsing silently and returns
        /// the rules collected so far.
        /// </summary>
        public Dictionary<string, AccessProtectionUserRule> getAccessProtectionRules()
        {
            RegistryKey reg = null;
            Dictionary<string, AccessProtectionUserRule> ruleStates = new Dictionary<string, AccessProtectionUserRule>();
            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\McAfee\SystemCore\VSCore\On Access Scanner\BehaviourBlocking");
                }
                else
                {
                    reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\McAfee\SystemCore\VSCore\On Access Scanner\BehaviourBlocking");
                }
                byte[] data = (byte[])reg.GetValue("AccessProtectionUserRules");
                string everything = Encoding.ASCII.GetString(data);
                // If the text has no '}', the computed length is negative and Substring throws,
                // ending in the empty catch with no rules.
                everything = everything.Substring(everything.IndexOf("{") + 1, everything.LastIndexOf("}") - everything.IndexOf("{") - 1);
                string line = string.Empty;
                using (StringReader sr = new StringReader(everything))
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.Trim() != string.Empty)
                        {
                            if (line.Contains("UserEnforce"))
                            {
                                AccessProtectionUserRule rule = new AccessProtectionUserRule();
                                // Splitting on single spaces keeps empty fields, so doubled or
                                // leading spaces shift the fields and can make the state parse
                                // throw.
                                string[] splitLine = line.Split(new string[] { " " }, StringSplitOptions.None);
                                rule.Name = splitLine[1].Trim();
                                rule.State = (RuleState)int.Parse(splitLine[2].Trim());
                                // Add throws on a repeated ID, which stops parsing at that line.
                                ruleStates.Add(rule.Name, rule);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (reg != null)
                    {
                        reg.Close();
                        reg = null;
                    }
                }
                catch (Exception)
                { }
            }

            return ruleStates;
        }
    }
}
