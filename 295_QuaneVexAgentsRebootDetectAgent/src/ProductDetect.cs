/*
 * Maps registry entry paths to product display names by a case-insensitive substring search
 * against a fixed keyword table. createDictionary builds that keyword-to-name table anew on each
 * call, and both checkRegistryEntryForProducts overloads scan it. The list form collects each
 * distinct name found across many paths, while the string form returns the first name for one
 * path. createProductList builds a separate table keyed by short ids, where each Product groups
 * one or more keywords under a display name; the check methods here never read it.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVex.Agents.RebootDetectAgent {
    class ProductDetect {
        /// <summary>
        /// Named after RebootDetectAgent rather than this class, so these messages go to the
        /// agent's logger and follow its log settings.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(RebootDetectAgent));

        /// <summary>
        /// List of possible reasons for reboots.
        /// Contains the Keys and the corresponding values for the dictionary
        /// which contains all known reasons for the computer to need a reboot.
        /// </summary>
        private static Dictionary<string, string> createDictionary() {
            // Keys are path fragments and values are display names. Several keys may share a
            // value, such as "firefox" and "mozilla", so one product can be recognised from
            // different fragments.
            Dictionary<string, string> tmpDict = new Dictionary<string, string>();

            // Dictionary.Add throws ArgumentException on a key that is already present. The catch
            // below then returns only the entries added before that line, so every key added here
            // must be distinct.
            try {
                tmpDict.Add("adobe", "Adobe");
                tmpDict.Add("advoweb", "advoware Kanzleisoftware");
                tmpDict.Add("avast", "Avast Product");
                tmpDict.Add("avira", "Avira Product");
                tmpDict.Add("solrovio", "Solrovio/QuaneVex Patchmanagement");
                tmpDict.Add("chrome", "Chrome");
                // The doubled backslash is the C# escape for one path separator, so this key needs
                // the text epson\epson to appear in the path.
                tmpDict.Add("epson\\epson", "Epson Printer");
                tmpDict.Add("epson standardbusinessprinters", "Epson Printer");
                tmpDict.Add("flash", "Flash");
                tmpDict.Add("firefox", "Mozilla component (firefox,thunderbird,etc)");
                tmpDict.Add("java", "Java");
                tmpDict.Add("mozilla", "Mozilla component (firefox,thunderbird,etc)");
                tmpDict.Add("quicktime", "Quicktime");
                // Matching is by substring, so a short key like this one matches any path holding
                // these letters, for example a folder named "operations".
                tmpDict.Add("opera", "Opera");
                tmpDict.Add("owncloud", "ownCloud");
                tmpDict.Add("kmpjl64.dll", "KYOCERA KM language monitor");
                tmpDict.Add("internet explorer", "Internet Explorer");

                tmpDict.Add("kaspersky", "Kasperksy Product");
                // Any path holding kaspersky lab\kes also holds "kaspersky". Which of the two
                // names is reported depends on the order in which the dictionary is enumerated,
                // not on which key is more specific.
                tmpDict.Add("kaspersky lab\\kes", "Kaspersky Endpoint Security");
                tmpDict.Add("klupd_klif_kimul", "Kaspersky Anti-Virus");
                tmpDict.Add("kimul64.drv", "Kaspersky Anti-Virus");
                tmpDict.Add("norton", "Norton Product");
                tmpDict.Add("symantec", "Symantec Product");
                tmpDict.Add("teamviewer", "Teamviewer");
                tmpDict.Add("7-zip", "7-Zip");
                tmpDict.Add("trend micro\\client server security agent", "Trend Micro Client Server Security Agent");
                tmpDict.Add("trend micro\\officescan client", "Trend Micro OfficeScan");
                tmpDict.Add("trend micro\\security agent", "Trend Micro Security Agent");
                tmpDict.Add("f-secure", "F-Secure");

                tmpDict.Add("spool\\drivers", "Printer Driver related");
                tmpDict.Add("spool\\v4dirs", "Printer Driver related");
                // This key contains uppercase letters but still matches, because the callers
                // lowercase both the path and the key. It also contains spool\drivers, so the same
                // ordering question applies.
                tmpDict.Add("spool\\drivers\\x64\\V4Connections", "Printer Driver related");
                tmpDict.Add("hpmpm081", "HP Laserjet");
                tmpDict.Add("solrovioautologonprovider", "Solrovio Management Suite");
                tmpDict.Add("appcompat\\programs\\amcache", "Windows Installer");
                tmpDict.Add("virtualdrive", "SolarWinds Backup Virtual Drive");
                tmpDict.Add("Panda Security\\Panda Aether Agent\\rPatchManagement.tmp", "Panda Security");

                // amcache.hve.tmp and amcache.hve both contain appcompat\programs\amcache, which
                // maps to "Windows Installer". An amcache path can therefore give either display
                // name, depending on enumeration order.
                tmpDict.Add("appcompat\\programs\\amcache.hve.tmp", "Windows Application Cache");
                tmpDict.Add("appcompat\\programs\\amcache.hve", "Windows Application Cache");

                tmpDict.Add("malwarebytes", "Malwarebytes Product");
                // Same overlap as the Kaspersky keys: g data\avkproxy contains "g data".
                tmpDict.Add("g data\\avkproxy", "G Data AntiVirus Proxy Service");
                tmpDict.Add("g data", "G Data Security Software");

                tmpDict.Add("avg\\overseer", "AVG Overseer");
                tmpDict.Add("avg\\antivirus", "AVG Antivirus");

                tmpDict.Add("old_msedge.exe", "Microsoft Edge");
                tmpDict.Add("microsoftedgeupdate", "Microsoft Edge");
                tmpDict.Add("microsoft\\edgeupdate", "Microsoft Edge");
                tmpDict.Add("msedgeupdate", "Microsoft Edge");

                tmpDict.Add("microsoft shared\\clicktorun", "Microsoft click-to-run Installer");

                tmpDict.Add("windows\\fonts", "Windows Fonts");
                tmpDict.Add("microsoft onedrive", "Microsoft OneDrive");
                tmpDict.Add("wps office", "WPS Office");
                tmpDict.Add("microsoft office", "MS Office");

                tmpDict.Add("enginsight\\pulsar", "Enginsight Pulsar");

                tmpDict.Add("beyondtrust", "BeyondTrust");
            }catch (Exception ex) {
                // Only reached on a repeated key. It is logged at Debug level, and the caller gets
                // the shortened table with no error raised.
                log4.Debug("Found double entry! ", ex);
            }
            
            // A new dictionary is built on each call. The list overload below therefore rebuilds
            // it once for every path it checks.
            return tmpDict;
        }

        /// <summary>
        /// Create list of "base" products.
        /// SubList of Products will be checked for their keywords.
        /// </summary>
        /// <returns>BaseProduct List</returns>
        public static Dictionary<string, Product> createProductList() {
            // Keys are short ids used only in this table. Each value gathers all keywords for one
            // display name; for example, "epson" holds both Epson fragments that createDictionary
            // lists as two separate keys.
            Dictionary<string, Product> baseDict = new Dictionary<string, Product>();

            // As in createDictionary, a repeated id throws, and the catch returns only the entries
            // added before it.
            try {
                //Individual Products
                baseDict.Add("adobe",        new Product("Adobe"     ,new List<string>(){ "adobe" }));
                baseDict.Add("advoweb",      new Product("advoware Kanzleisoftware"     ,new List<string>(){ "advoweb" }));
                baseDict.Add("avast",        new Product("Avast Product"      ,new List<string>(){ "avast" }));
                baseDict.Add("avira",        new Product("Avira Product"   ,new List<string>(){ "avira" }));
                baseDict.Add("solrovio",    new Product("Solrovio/QuaneVex Patchmanagement" ,new List<string>(){ "solrovio" }));
                baseDict.Add("chrome",       new Product("Chrome"    ,new List<string>(){ "chrome" }));
                baseDict.Add("epson",        new Product("Epson Printer",new List<string>(){ "epson\\epson", "epson standardbusinessprinters" }));
                baseDict.Add("flash",        new Product("Flash"     ,new List<string>(){ "flash" }));
                baseDict.Add("mozilla",      new Product("Mozilla component (firefox,thunderbird,etc)"  ,new List<string>(){ "firefox", "mozilla" }));
                baseDict.Add("java",         new Product("Java"      ,new List<string>(){ "java" }));
                baseDict.Add("quicktime",    new Product("Quicktime" ,new List<string>(){ "quicktime" }));
                baseDict.Add("opera",        new Product("Opera"     ,new List<string>(){ "opera" }));
                baseDict.Add("owncloud",     new Product("ownCloud"  ,new List<string>(){ "owncloud" }));
                baseDict.Add("kyocera",      new Product("KYOCERA KM language monitor"   ,new List<string>(){ "kmpjl64.dll" }));
                // Empty keyword list: this entry carries only its display name.
                baseDict.Add("internetexplorer",     new Product("Internet Explorer"      ,new List<string>(){  }));
               
                baseDict.Add("kaspersky",    new Product("Kasperksy Product",       new List<string>(){ "kaspersky" }));
                // klupd_klif_kimul appears in this entry and in the next, so one keyword can
                // belong to more than one Product here.
                baseDict.Add("kasperskyes",  new Product("Kaspersky Endpoint Security",       new List<string>(){ "klupd_klif_kimul" }));
                baseDict.Add("kasperskyav",  new Product("Kaspersky Anti-Virus",       new List<string>(){ "klupd_klif_kimul", "kimul64.drv" }));
                baseDict.Add("norton",       new Product("Norton Product",       new List<string>(){ "norton" }));
                baseDict.Add("symantec",     new Product("Symantec Product",       new List<string>(){ "symantec" }));
                baseDict.Add("teamviewer",   new Product("Teamviewer",new List<string>(){ "teamviewer" }));
                baseDict.Add("7zip",         new Product("7-Zip",  new List<string>() { "7-zip" }));
                baseDict.Add("trendmicroclientserversecurityagent",  new Product("Trend Micro Client Server Security Agent", new List<string>() { "trend micro\\client server security agent"}));
                baseDict.Add("trendmicroofficescan", new Product("Trend Micro OfficeScan", new List<string>() { "trend micro\\officescan client"}));
                baseDict.Add("trendmicrosecurityagent", new Product("Trend Micro Security Agent", new List<string>() { "trend micro\\security agent"}));
                baseDict.Add("fsecure",      new Product("F-Secure", new List<string> { "f-secure" }));

                //Single  registry entries are combined with their reason

                baseDict.Add("spool",        new Product("Printer Driver related"   ,new List<string>(){ "spool\\drivers", "spool\\v4dirs", "spool\\drivers\\x64\\V4Connections" }));
                baseDict.Add("hplaserjet",   new Product("HP Laserjet"   ,new List<string>(){ "hpmpm081" }));
                baseDict.Add("solrovioautologonprovider",   new Product("Solrovio Management Suite"         ,new List<string>(){ "solrovioautologonprovider" }));
                baseDict.Add("virtualdrive", new Product("SolarWinds Backup Virtual Drive" ,new List<string>(){ "virtualdrive" }));
                baseDict.Add("pandasecurity",   new Product("Panda Security"         ,new List<string>(){ "panda security" }));

                baseDict.Add("windowsinstaller",   new Product("Windows Installer", new List<string>() { "appcompat\\programs\\amcache.hve.tmp", "appcompat\\programs\\amcache.hve", "appcompat\\programs\\amcache" }));
                // Same display name and keywords as the entry above, stored under a second id.
                baseDict.Add("amcache",   new Product("Windows Installer", new List<string>() { "appcompat\\programs\\amcache.hve.tmp", "appcompat\\programs\\amcache.hve", "appcompat\\programs\\amcache" }));


                baseDict.Add("malwarebytes", new Product("Malwarebytes Product", new List<string>() { "malwarebytes" }));
                baseDict.Add("gdataproxy",  new Product("G Data AntiVirus Proxy Service", new List<string>() { "g data\\avkproxy" }));
                baseDict.Add("gdatasec",  new Product("G Data Security Software", new List<string>() { "g data" }));
                baseDict.Add("avgoverseer",  new Product("AVG Overseer", new List<string>() { "avg\\overseer" }));
                baseDict.Add("avgantivirus",  new Product("AVG Antivirus", new List<string>() { "avg\\antivirus" }));
                // Keywords within one list may overlap: microsoft\edge is contained in
                // microsoft\edgeupdate.
                baseDict.Add("edge", new Product("Microsoft Edge", new List<string>() { "old_msedge.exe", "microsoftedgeupdate", "microsoft\\edgeupdate", "microsoft\\edge", "msedgeupdate"}));
                baseDict.Add("microsoftsharedclicktorun", new Product("Microsoft click-to-run Installer", new List<string>() { "microsoft shared\\clicktorun" }));

                baseDict.Add("windowsfonts", new Product("Windows Fonts", new List<string>() { "windows\\fonts" }));
                baseDict.Add("onedrive", new Product("Microsoft OneDrive", new List<string>() { "microsoft onedrive" }));
                baseDict.Add("wpsoffice", new Product("WPS Office", new List<string>() { "wps office" }));
                baseDict.Add("msoffice", new Product("MS Office", new List<string>() { "microsoft office" }));
                baseDict.Add("enginsight", new Product("Enginsight Pulsar", new List<string>() { "enginsight\\pulsar" }));

                baseDict.Add("beyondtrust", new Product("BeyondTrust", new List<string>() { "beyondtrust" }));
            }catch (Exception ex) {
                log4.Debug("Found double entry! ", ex);
            }
            return baseDict;
        }

        /// <summary>
        /// Loops through given registry keys, check them against dictionary and return found product(s)
        /// </summary>
        /// <param name="registryEntryPathsList">list of registry entries for WindowsUpdates</param>
        /// <returns>Products that have found in registry entries</returns>
        public static List<string> checkRegistryEntryForProducts(List<string> registryEntryPathsList) {
            // Holds display names in the order they are first found, each at most once.
            List<string> productsFound = new List<string>();

            // A null list throws at this foreach, and a null path throws at ToLower below.
            foreach (string registryEntryPath in registryEntryPathsList){
                bool ProductFound = false;
                // Keys are tried in the dictionary's enumeration order. The first key contained in
                // the lowercased path decides the outcome for that path.
                foreach (KeyValuePair<string, string> item in createDictionary()) {
                    // Both sides are lowercased, so a path ending in Program Files\7-Zip\7z.dll
                    // matches the key "7-zip" and yields "7-Zip".
                    if (registryEntryPath.ToLower().Contains(item.Key.ToLower())) {
                        if (productsFound.Contains(item.Value)) {
                            break;
                        }
                        log4.Debug(">> Found product: " + item.Value + " (Keyword: " + item.Key.ToLower() + ")");
                        ProductFound = true;
                        // A product is reported once even if many paths point to it; a path whose
                        // first match is an already reported product is also logged as not found.
                        productsFound.Add(item.Value);
                        // Stops at the first match so each path contributes at most one
                        // product.
                        break;
                    }
                }
                // Logged once per path that added nothing, whether no key matched at all or the
                // matched name was already in the list.
                if (!ProductFound) {
                    log4.Debug(">> Entry not found: " + registryEntryPath);
                }
            }

            // Example: for the paths ...\Avast\a.dll, ...\AVAST\b.sys and C:\Temp\x.tmp the result
            // is just ["Avast Product"]. The first path adds that name, the second repeats it, and
            // the third matches no key. An empty input list gives an empty result.
            return productsFound;
        }

        /// <summary>
        /// Override for only one single product.
        /// Loops through given registry key, check it against dictionary and return found product.
        /// </summary>
        /// <param name="registryEntryPath">list of registry entry: WindowsUpdateDirectory</param>
        /// <returns>Product that has found in registry entry</returns>
        public static string checkRegistryEntryForProducts(string registryEntryPath) {
            bool ProductFound = false;

            // Uses the same table and matching as the list overload, but the first matching key
            // ends the method at once. Nothing tracks names already reported.
            foreach (KeyValuePair<string, string> item in createDictionary()) {
                if (registryEntryPath.ToLower().Contains(item.Key.ToLower())) {
                    log4.Debug(">> Found product: " + item.Value + " (Keyword: " + item.Key.ToLower() + ")");
                    ProductFound = true;
                    // Example: C:\Program Files\Mozilla Firefox\xul.dll lowercased contains both
                    // "firefox" and "mozilla". Either key gives "Mozilla component
                    // (firefox,thunderbird,etc)", so the result does not depend on which one is
                    // tried first.
                    return item.Value;
                }
            }
            if (!ProductFound) {
                log4.Debug(">> Entry not found: " + registryEntryPath);
            }

            // An empty string, not null, means that no key matched.
            return string.Empty;
        }

    }
}
