/*
 * Runs a health check of an Astaro/Sophos UTM and answers lookup requests for its configuration
 * screen. execute reads connection settings and check options from the agent parameters, hands
 * them to the shared AstaroHealthFuncsV2 helper and returns its Result with a "summary" value
 * added. getRemoteData acknowledges the request first, then, by the requested information key,
 * lists optional tests, fetches apps, licenses, tunnels, WLAN access points or interfaces from the
 * device through the same helper, or resets an ATP date in the sensor store. Both entry points
 * require ip, username, password and suPW, checked by no_arguments.
 */
using QuaneVex.Agents.Helpers.SSHWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.Sensor;
using System;

namespace QuaneVex.Agents.AstaroHealthAgent
{
    /// <summary>
    /// Agent metadata attached to the class; the values are given as literals and nothing in this
    /// class reads them.
    /// </summary>
    [Agent("AstaroHealthAgent", "CEE11483-F580-44bf-A4B9-20C0FD64666D", true,
        Version = "1.0.511.0",
        Author = "John Example",
        CreateDate = "06.08.2012",
        Category = "Network")]
    public class AstaroHealthAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        #region "Variables"
        /// <summary>
        /// One logger shared by all instances, keyed to this type.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(AstaroHealthAgent));
        /// <summary>
        /// Single helper instance per agent, reused by execute and getRemoteData for every device
        /// call.
        /// </summary>
        private readonly AstaroHealthFuncsV2 funcs = new AstaroHealthFuncsV2();
        /// <summary>
        /// Assigned anew in execute and in the fallback branch of getRemoteData before use, so no
        /// call depends on a store left by an earlier call.
        /// </summary>
        private SensorDB db;
        #endregion

        /// <summary>
        /// Builds the check result. Missing credentials give Disabled; any exception during
        /// parameter reading or in the helper gives Unknown. Otherwise the helper's returned Result
        /// is used.
        /// </summary>
        public override Result execute()
        {
            // Initial result, later replaced by the helper's return value or filled in by the
            // catch block below.
            QuaneVex.DataTypes.Agents.Result result = new Result("main", 100, base.Guid);

            // Returns early without contacting the device and without adding the "summary" value
            // that other paths get.
            if (no_arguments())
            {
                result.State = ResultState.Disabled;
                return result;
            }

            try
            {
                db = new SensorDB(this.GetType().Name, base.Guid);

                // Default of 30 stays only if the parameter is absent. int.TryParse writes 0 on
                // failure, so a value such as "abc" yields 0, not 30.
                int minLicenseDays = 30;

                string ip = base.Parameter["ip"];
                string username = base.Parameter["username"];
                string password = base.Parameter["password"];
                string suPW = base.Parameter["suPW"];
                string selectedLicenses = String.Empty;
                if (!isParameterEmpty("minLicenseDays"))
                    int.TryParse(base.Parameter["minLicenseDays"], out minLicenseDays);

                // Exceptions while reading this optional parameter are swallowed and the value
                // stays empty. The same pattern wraps ipSecTunnel, openVPNTunnel, optionalTests,
                // ignoredWLANAPs, port and keyFile.
                try
                {
                if (!isParameterEmpty("selectedLicenses"))
                    selectedLicenses = base.Parameter["selectedLicenses"];
                }
                catch (Exception)
                { }
                // This read and those for offlineInterfaces and apps are not wrapped, so an
                // exception here goes to the outer catch and the whole result becomes Unknown.
                string ethernetInterfaces = String.Empty;
                if (!isParameterEmpty("interfaces"))
                    ethernetInterfaces = base.Parameter["interfaces"];
                string offlineethernetInterfaces = String.Empty;
                if (!isParameterEmpty("offlineInterfaces"))
                    offlineethernetInterfaces = base.Parameter["offlineInterfaces"];

                string ipsecTunnel = String.Empty;
                try
                {
                if (!isParameterEmpty("ipSecTunnel"))
                    ipsecTunnel = base.Parameter["ipSecTunnel"];
                }
                catch (Exception)
                { }

                string openVPNTunnel = String.Empty;
                try
                {
                if (!isParameterEmpty("openVPNTunnel"))
                    openVPNTunnel = base.Parameter["openVPNTunnel"];
                }
                catch (Exception)
                { }

                string apps = String.Empty;
                if (!isParameterEmpty("apps"))
                    apps = base.Parameter["apps"];


                string optionalTests = String.Empty;
                try
                {
                if (!isParameterEmpty("optionalTests"))
                    optionalTests = base.Parameter["optionalTests"];
                }
                catch (Exception)
                { }

                string ignoredWLANAps = String.Empty;
                try
                {
                if (!isParameterEmpty("ignoredWLANAPs"))
                    ignoredWLANAps = base.Parameter["ignoredWLANAPs"];
                }
                catch (Exception)
                { }

                // Same TryParse rule as minLicenseDays: an absent parameter keeps the default
                // port, while a non-numeric value such as "22x" sets port to 0.
                int port = SSH.SSH_DEFAULT_PORT;
                try
                {
                if (!isParameterEmpty("port"))
                    int.TryParse(base.Parameter["port"], out port);
                }
                catch (Exception)
                { }

                string keyfile = String.Empty;
                try
                {
                if (!isParameterEmpty("keyFile"))
                    keyfile = base.Parameter["keyFile"];
                }
                catch (Exception)
                { }

                // The helper receives the current result and returns the one used from here on.
                // The positional argument order must match the helper's parameter list, since
                // several arguments share the string type.
                result = funcs.getAstaroHealthInformation(ip, username, password, suPW, keyfile, apps, ethernetInterfaces,
                    offlineethernetInterfaces, minLicenseDays,
                    selectedLicenses, ipsecTunnel, openVPNTunnel, optionalTests, ignoredWLANAps, port, db,
                    result);
            }
            catch (Exception ex)
            {
                // Any failure before or inside the helper ends here and marks the result Unknown
                // with a marker value and a fixed message.
                log4.Error("Astaro init, execute", ex);
                result.State = ResultState.Unknown;
                ResultValue rv = new ResultValue(ResultState.Unknown);
                result.addValue("unknownInitErr", rv);
                result.Message = "Initialisation of our Astaro/Sophos UTM check has failed";
            }

            // Added on both the success and the failure path, so the summary mirrors the state at
            // this point, e.g. Unknown after the catch.
            ResultValue summaryValue = new ResultValue(result.State);
            result.addValue("summary", summaryValue);

            return result;
        }


        /// <summary>
        /// True if any of the four required parameters is empty. Both execute and getRemoteData use
        /// it to refuse work without credentials.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("ip") || isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("suPW");
        }



        /// <summary>
        /// Answers a configuration lookup named by information and returns the collected key/value
        /// pairs or an error. Every path ends in data.finished().
        /// </summary>
        public override RemoteData getRemoteData(string information, string messageId)
        {
            // 180000 is passed to the RemoteData constructor as given.
            var data = new RemoteData(180000);
            // The acknowledgement goes out before any work, so it is sent even when a later branch
            // fails.
            this.ContainerLink.ackMessageProcessing(messageId, Guid, data);


            // Checked before no_arguments, so the list of optional tests is available without
            // entering credentials; each test name is used as both key and value.
            if (information == "tests")
            {
                foreach (var test in funcs.getAllOptionalTests())
                {
                    data.addValue(test, test);
                }
            }
            else if (no_arguments())
            {
                data.setError("Please fill out username,password,ip and su password first!");
            }
            else
            {
                // Start empty so that a failed read below leaves defined values. Execution
                // continues after the error is set and the device call then runs with whatever was
                // read.
                string ip = String.Empty;
                string username = String.Empty;
                string password = String.Empty;
                string suPW = String.Empty;


                // Same port handling as in execute, including 0 for a non-numeric value.
                int port = SSH.SSH_DEFAULT_PORT;
                try
                {
                    if (!isParameterEmpty("port"))
                        int.TryParse(base.Parameter["port"], out port);
                }
                catch (Exception)
                { }

                try
                {
                    ip = base.Parameter["ip"];
                    username = base.Parameter["username"];
                    password = base.Parameter["password"];
                    suPW = base.Parameter["suPW"];
                }
                catch (Exception ex)
                {
                    log4.Error("Astaro Health getList params", ex);
                    data.setError("Could not read entered params. Please make sure everything is entered correctly");
                }


                string keyfile = String.Empty;
                try
                {
                    if (!isParameterEmpty("keyFile"))
                        keyfile = base.Parameter["keyFile"];
                }
                catch (Exception)
                {
                }

                // Each lookup branch follows one pattern. It passes a request key to the helper,
                // reports a branch-specific error when the mapping is empty, and otherwise copies
                // every pair into data. Exceptions are logged and their message becomes the error.
                if (information == "app")
                {
                    try
                    {
                        log4.Debug("Started remote apps Sophos UTM");
                        var mappings = funcs.getRemoteDataFromAstaro(ip, username, password, suPW, keyfile, "apps",port);
                        log4.Debug("Finished remote apps Sophos UTM");
                        if (mappings.Count == 0)
                        {
                            data.setError("No applications found");
                        }
                        else
                        {
                            foreach (var pair in mappings)
                            {
                                data.addValue(pair.Key, pair.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Astaro Health getList app", ex);
                        data.setError(ex.Message);
                    }
                }
                else if (information == "license")
                {
                    try
                    {
                        // Same pattern as the app branch, with the request key "license".
                        var mappings = funcs.getRemoteDataFromAstaro(ip, username, password, suPW, keyfile, "license",port);
                        if (mappings.Count == 0)
                        {
                            data.setError("No licenses found");
                        }
                        else
                        {
                            foreach (var pair in mappings)
                            {
                                data.addValue(pair.Key, pair.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Astaro Health getList license", ex);
                        data.setError(ex.Message);
                    }
                }
                else if (information == "ipsec")
                {
                    try
                    {
                        // The request key here matches the information value "ipsec"; only app and
                        // ifcs use different keys.
                        var mappings = funcs.getRemoteDataFromAstaro(ip, username, password, suPW, keyfile, "ipsec",port);
                        if (mappings.Count == 0)
                        {
                            data.setError("No IPSec tunnels found");
                        }
                        else
                        {
                            foreach (var pair in mappings)
                            {
                                data.addValue(pair.Key, pair.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Astaro Health getList ipsec", ex);
                        data.setError(ex.Message);
                    }
                }
                else if (information == "ovpn")
                {
                    try
                    {
                        // Same pattern, fetching OpenVPN tunnels with the key "ovpn".
                        var mappings = funcs.getRemoteDataFromAstaro(ip, username, password, suPW, keyfile, "ovpn",port);
                        if (mappings.Count == 0)
                        {
                            data.setError("No OpenVPN tunnels found");
                        }
                        else
                        {
                            foreach (var pair in mappings)
                            {
                                data.addValue(pair.Key, pair.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Astaro Health getList ovpn", ex);
                        data.setError(ex.Message);
                    }
                }
                else if (information == "wlanaps")
                {
                    try
                    {
                        // Same pattern with the key "wlanaps"; the result is the list offered for
                        // ignoredWLANAPs in execute.
                        var mappings = funcs.getRemoteDataFromAstaro(ip, username, password, suPW, keyfile, "wlanaps",port);
                        if (mappings.Count == 0)
                        {
                            data.setError("No APs found");
                        }
                        else
                        {
                            foreach (var pair in mappings)
                            {
                                data.addValue(pair.Key, pair.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Astaro Health getList wlanAP", ex);
                        data.setError(ex.Message);
                    }
                }
                else if (information == "ifcs")
                {
                    try
                    {
                        // The information value is "ifcs" but the helper is asked for
                        // "interfaces", just as "app" maps to "apps".
                        var mappings = funcs.getRemoteDataFromAstaro(ip, username, password, suPW, keyfile, "interfaces",port);
                        if (mappings.Count == 0)
                        {
                            data.setError("No interfaces found");
                        }
                        else
                        {
                            foreach (var pair in mappings)
                            {
                                data.addValue(pair.Key, pair.Value);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        log4.Error("Astaro Health getList if", ex);
                        data.setError(ex.Message);
                    }

                }
                else
                {
                    // Any information value not matched above lands here, an unknown or mistyped
                    // one included, and resets the ATP date in a freshly created sensor store.
                    try
                    {
                        db = new SensorDB(this.GetType().Name, base.Guid);
                        funcs.setATPDate(db);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Astaro Health resetATP", ex);
                        data.setError(ex.Message);
                    }
                }
            }

            // Reached on every path, including the error paths, before the data is returned.
            data.finished();
            return data;
        }
    }
}
