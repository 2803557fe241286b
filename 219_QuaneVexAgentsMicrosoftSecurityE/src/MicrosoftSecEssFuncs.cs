/*
 * Checks the local Microsoft Antimalware installation by reading values under HKEY_LOCAL_MACHINE
 * and the engine executable's file version, then fills a caller-supplied Result with a text report
 * and structured values. getMicrosoftSecHealth drives the flow: isInstalled (through
 * getInstallPath) gates everything, then the product version, signature versions and dates, and
 * last scan details are read in turn, each in its own try so one missing piece does not stop the
 * others. Binary registry timestamps go through getDateFromReg and numeric scan codes through
 * getScanType. Each registry key opened is closed in a finally block, and the report text is
 * copied to result.Message only at the very end.
 */
using Microsoft.Win32;
using QuaneVex.DataTypes.Agents;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace QuaneVex.Agents.MicrosoftSecurityEssentialsAgent
{
    public class MicrosoftSecEssFuncs
    {
        #region Registry Path's

        // Registry path to the product
        private const string REGISTRY_ROOT = @"SOFTWARE\Microsoft\Microsoft Antimalware\";

        // Registry path to the signature update information
        private const string SIGNATURES_ROOT = @"SOFTWARE\Microsoft\Microsoft Antimalware\Signature Updates\";

        // Registry key to get the install location
        private const string INSTALL_LOC = "InstallLocation";

        // Registry key to get the version of the last signature update (av)
        private const string AV_VERSION = "AVSignatureVersion";

        // Registry key to get the version of the last signature update (as)
        private const string AS_VERSION = "ASSignatureVersion";

        // Registry key to get the version of the currently installed engine
        private const string ENGINE_VERSION = "EngineVersion";

        // Registry key to get the date of the last signature update (av) (binary)
        private const string AV_DATE = "AVSignatureApplied";

        // Registry key to get the date of the last signature update (as) (binary)
        private const string AS_DATE = "ASSignatureApplied";

        // Registry path to scan infos
        private const string SCAN_ROOT = @"SOFTWARE\Microsoft\Microsoft Antimalware\Scan\";

        // Registry key for scan type
        private const string SCAN_TYPE = "LastScanType";

        // Registry key for scan date
        private const string SCAN_DATE = "LastScanRun";

        #endregion

        // Get logging
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(MicrosoftSecurityEssentialsAgent));

        #region Functions

        /// <summary>
        /// Get the health of microsoft security essentials
        /// </summary>
        /// <param name="warnUpdate">time before warn update</param>
        /// <param name="result">result</param>
        /// <returns>result</returns>
        public Result getMicrosoftSecHealth(int warnUpdate, Result result)
        {
            #region intialize

            // The report is built up here across all sections and written to result.Message only
            // after every section has run, so text from partially failed sections still appears.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Microsoft Security Essentials");
            sb.AppendLine("-----------------------------------");

            #region is installed

            // isInstalled swallows registry errors and returns false, so an unreadable registry is
            // reported the same way as an absent product.
            if (!isInstalled())
            {
                sb.AppendLine("No product found!");
                result.State = ResultState.failure;
                result.addValue("notInstalled", new ResultValue(ResultState.failure));
            }
            #endregion

            #endregion

            #region get information

            // Every registry read below runs only while the incoming state is still ok, so a
            // not-installed product skips the rest and returns just the "No product found!"
            // report.
            if (result.State == ResultState.ok)
            {
                // Declared outside the try so the outer finally can close it even when a later
                // step throws.
                RegistryKey pkey = null;

                try
                {
                    #region get product information

                    try
                    {
                        // An empty install path or a missing executable throws here, and the empty
                        // catch below simply leaves "prodInf" out of the result.
                        string prodVers = getProductVersion(getInstallPath());

                        if (prodVers != String.Empty)
                        {
                            sb.AppendLine("--Product Version: " + prodVers);

                            ResultValue prodInfRes = new ResultValue(ResultState.info);
                            prodInfRes.addValue("fileVers", prodVers);

                            result.addValue("prodInf", prodInfRes);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    #endregion

                    #region get update information

                    // OpenSubKey returns null when the key does not exist; that case is handled by
                    // the else branch as missing status information.
                    pkey = Registry.LocalMachine.OpenSubKey(SIGNATURES_ROOT);

                    if (pkey != null)
                    {
                        ResultValue updInfRes = new ResultValue(ResultState.info);

                        // The "N/A" default means an absent value gives placeholder text instead
                        // of null, so ToString cannot throw here.
                        string engineVersion = pkey.GetValue(ENGINE_VERSION, "N/A").ToString();
                        sb.AppendLine("--Engine Version: " + engineVersion);
                        sb.AppendLine();

                        updInfRes.addValue("engVers", engineVersion);
                        
                        try
                        {
                            // A missing date value makes ToString throw on null; the catch keeps
                            // that from stopping the check, and it also skips the second log line.
                            log4.Error("avDate: " + pkey.GetValue(AV_DATE, null).ToString());
                            log4.Error("asDate: " + pkey.GetValue(AS_DATE, null).ToString());
                        }
                        catch (Exception)
                        {
                        }
                

                        // get the date of last update

                        DateTime avDate = DateTime.MinValue;

                        try
                        {
                            // A missing value makes getDateFromReg return its earliest-possible
                            // date, and a value that is not a byte array throws and is swallowed;
                            // either way avDate stays ancient and the age test below reports
                            // failure.
                            avDate = getDateFromReg(pkey.GetValue(AV_DATE, null)).ToLocalTime();
                        }
                        catch (Exception)
                        {
                        }

                        DateTime asDate = DateTime.MinValue;

                        try
                        {
                            asDate = getDateFromReg(pkey.GetValue(AS_DATE, null)).ToLocalTime();
                        }
                        catch (Exception)
                        {
                        }



                        // Get the signature version

                        string avVersion = pkey.GetValue(AV_VERSION, "N/A").ToString();
                        string asVersion = pkey.GetValue(AS_VERSION, "N/A").ToString();

                        // Example: with warnUpdate 7, a signature applied 10 days ago is before
                        // Now minus 7 days, so the overall state becomes failure; one applied 3
                        // days ago is reported as OK.
                        if (avDate < DateTime.Now.AddDays(-warnUpdate))
                        {
                            result.State = ResultState.failure;
                            sb.AppendLine("---ERROR: Anti Virus version: " + avVersion);
                            sb.AppendLine("       from " + avDate.ToString() + 
                                " ( patterns are older than " + warnUpdate.ToString() + " days! )");

                            updInfRes.addValue("avState", ResultState.failure);
                        }
                        else
                        {
                            sb.AppendLine("---OK: Anti Virus version: " + avVersion);
                            sb.AppendLine("       from " + avDate.ToString());

                            updInfRes.addValue("avState", ResultState.ok);
                        }
                        updInfRes.addValue("avStateStr", avVersion);
                        updInfRes.addValue("avDate", avDate.ToString());

                        // Same age rule for anti-spyware signatures; either stale date sets the
                        // overall failure, and nothing in this method sets the state back to ok.
                        if (asDate < DateTime.Now.AddDays(-warnUpdate))
                        {
                            result.State = ResultState.failure;
                            sb.AppendLine("---ERROR: Anti Spyware version: " + asVersion);
                            sb.AppendLine("       from " + asDate.ToString() + 
                                " ( patterns are older than " + warnUpdate.ToString() + " days! )");

                            updInfRes.addValue("aspState", ResultState.failure);
                        }
                        else
                        {
                            sb.AppendLine("---OK: Anti Spyware version: " + asVersion);
                            sb.AppendLine("       from " + asDate.ToString());

                            updInfRes.addValue("aspState", ResultState.ok);
                        }
                        updInfRes.addValue("aspStateStr", asVersion);
                        updInfRes.addValue("aspDate", asDate.ToString());

                        result.addValue("updInf", updInfRes);
                    }
                    else
                    {
                        // Without the signature key there are no versions or dates to judge, so
                        // the whole check is treated as failed.
                        sb.AppendLine("---ERROR: No status information available!");
                        result.State = ResultState.failure;
                        result.addValue("noUpdInfo", new ResultValue(ResultState.failure));
                    }
                    #endregion

                    #region get scan information

                    // Scan data uses its own key and try/finally, so scan errors never affect the
                    // update results gathered above.
                    RegistryKey skey = null;

                    try
                    {
                        // The scan heading is appended before the key is read, so it appears in
                        // the report even when scan details end up missing.
                        sb.AppendLine();
                        sb.AppendLine("Scan information");
                        sb.AppendLine("-----------------------------------");

                        skey = Registry.LocalMachine.OpenSubKey(SCAN_ROOT);
                        if (skey != null)
                        {
                            DateTime scanDate = getDateFromReg(skey.GetValue(SCAN_DATE, null)).ToLocalTime();
                            // A missing LastScanType defaults to 0, which maps to "Unknown Scan
                            // type"; a value that does not parse throws into the empty catch and
                            // "scanInfo" is omitted.
                            string scanType = getScanType(Int32.Parse(skey.GetValue(SCAN_TYPE, 0).ToString()));

                            ResultValue scanInf = new ResultValue(ResultState.info);
                            
                            // This compares against the exact default text returned by
                            // getScanType, so the two strings must be changed together.
                            if (scanType == "Unknown Scan type")
                            {
                                sb.AppendLine("INFO: No scan information available!");

                                scanInf.addValue("unkownInfo", 1);
                            }
                            else
                            {
                                sb.AppendLine("INFO: Last scan ( " + scanType + " ) was done at " + scanDate.ToString());
                            
                                scanInf.addValue("scanType", scanType);
                                scanInf.addValue("time", scanDate.ToString());
                            }

                            result.addValue("scanInfo", scanInf);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        try
                        {
                            if (skey != null)
                            {
                                skey.Close();
                                skey = null;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    #endregion
                }
                catch (Exception e)
                {
                    // Catches anything the inner tries did not, marking the whole check failed
                    // while keeping the text gathered so far.
                    log4.Error("Microsoft Security Essentials, init funcs. ", e);

                    sb.AppendLine("An unknown error occured during the execution of our Microsoft Security Essentials check.");

                    result.State = ResultState.failure;
                    result.addValue("unknownErr", new ResultValue(ResultState.failure));
                }
                finally
                {
                    try
                    {
                        // Closing is wrapped in its own try so a failure while releasing the key
                        // cannot escape the method.
                        if (pkey != null)
                        {
                            pkey.Close();
                            pkey = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            #endregion

            // The stored message includes every section appended above, whatever state the result
            // ended in.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Provides the product version of the given parameter.
        /// </summary>
        /// <param name="installPath">Path to the product</param>
        /// <returns>Version</returns>
        private string getProductVersion(string installPath)
        {
            // FileVersionInfo.GetVersionInfo throws FileNotFoundException when the executable is
            // absent; the caller catches it.
            return FileVersionInfo.GetVersionInfo(Path.Combine(installPath, "msmpeng.exe")).FileVersion;
        }


        /// <summary>
        /// Is the product installed or not
        /// </summary>
        /// <returns>status about the installation</returns>
        public bool isInstalled()
        {
            bool result = false;
            try
            {
                // An empty string from getInstallPath covers a missing key, a missing
                // InstallLocation value and any read error.
                if (getInstallPath() != String.Empty)
                {
                    result = true;
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Get the installation path of microsoft security essentials
        /// </summary>
        /// <returns>installation path</returns>
        private string getInstallPath()
        {
            string result = String.Empty;
            RegistryKey key = null;

            try
            {
                // The key and value are read under HKEY_LOCAL_MACHINE; a missing InstallLocation
                // yields the empty-string default.
                key = Registry.LocalMachine.OpenSubKey(REGISTRY_ROOT);
                if (key != null)
                {
                    log4.Error("Key is not null");
                    result = key.GetValue(INSTALL_LOC, "").ToString();
                }

                log4.Error("get path: " + result);
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                        key = null;
                    }
                }
                catch (Exception)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Create a date from a binary registry value
        /// </summary>
        /// <returns>date</returns>
        private DateTime getDateFromReg(object value)
        {
            // A null value returns DateTime.MinValue unchanged, which callers treat as a very old
            // date.
            DateTime result = DateTime.MinValue;

            if (value != null)
            {
                // The first eight bytes are read as a little-endian count of 100-nanosecond ticks,
                // and a shorter array throws to the caller.
                result = result.AddTicks(BitConverter.ToInt64((byte[])value, 0));
                // Shifts the result from year 1 to year 1601, the Windows FILETIME epoch; e.g.
                // zero ticks becomes 1 January 1601. The Kind stays Unspecified, so the callers'
                // ToLocalTime treats it as UTC.
                result = result.AddYears(1600);
            }

            return result;
        }

        /// <summary>
        /// Convert value to a type name
        /// </summary>
        /// <param name="scanValue">type in numbers</param>
        /// <returns>type of scans</returns>
        private string getScanType(int scanValue)
        {
            // Only codes 1 to 3 are recognised; 0 (the caller's default for a missing value) and
            // any other number map to the unknown text.
            switch (scanValue)
            {
                case 1:
                    return "Quick Scan";
                case 2:
                    return "Full Scan";
                case 3:
                    return "Custom Scan";
                default:
                    return "Unknown Scan type";
            }
        }
        #endregion
    }
}
