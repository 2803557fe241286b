/*
 * Implements an agent that checks whether a named, connected network has the expected category
 * (public, private or domain). execute reads the profile and network parameters and passes them to
 * NetworkInterfaceProfileFuncs.getNetworkInfo. That method queries the COM NetworkListManager,
 * retries once after a pause if the network is missing, and writes values, a state and a text
 * report into the shared Result. getRemoteData uses the same helper to list every connected
 * network with its category. NetworkClass carries the outcome of one lookup from findNetwork back
 * to getNetworkInfo.
 */
using log4net;
using NETWORKLIST;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.NetworkInterfaceProfileAgent
{
    [Agent("NetworkInterfaceProfileAgent", "23CAB2A7-A509-4E3D-A477-41E13DE8F3BD", true, Author = "Jane Doe, John Roe", Version = "1.0", CreateDate = "14.04.2016", Category = "Network")]
    public class NetworkInterfaceProfileAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetworkInterfaceProfileAgent));
        /// <summary>
        /// One helper instance serves both execute and getRemoteData; it has no instance fields, so
        /// sharing it carries no state between calls.
        /// </summary>
        private NetworkInterfaceProfileFuncs funcs = new NetworkInterfaceProfileFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            try
            {
                
                // If either parameter is missing, the check returns Unknown before any network
                // query, and the summary value below is not added.
                if (this.no_arguments())
                {
                    result.State = ResultState.Unknown;
                    return result;
                }
                else
                {
                    string profile = base.Parameter["profile"];
                    string network = base.Parameter["network"];
                    
                    // getNetworkInfo sets the state only on failure, so a found network in the
                    // right category leaves the state as constructed above.
                    result = funcs.getNetworkInfo(profile, network, result);
                }
                
            }
            catch (Exception e)
            {
                // getNetworkInfo catches errors inside its own body, so failures that reach here
                // come from parameter access or from outside that try.
                log4.Error("NetworkInterfaceProfile execute, init", e);
                result.Message = "An unknown error has occured during the initialisation of our Network Interface Profile check! Please zip the QuaneVex log files and send them to our support";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }
            // The summary mirrors the final state, whichever path set it, so consumers can read
            // the overall outcome from one value.
            ResultValue value = new ResultValue(result.State);
            result.addValue("summary", value);

            return result;
        }

        /// <summary>
        /// Returns true when either the profile or the network parameter is empty, so both are
        /// required.
        /// </summary>
        public bool no_arguments()
        {
            if (base.isParameterEmpty("profile") || base.isParameterEmpty("network"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns connected networks as name-to-category pairs, such as a network name mapped to
        /// PRIVATE. An empty list and any exception during the query both become an error on the
        /// returned data.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();

            try
            {
                Dictionary<string, string> networks = funcs.getNetworks();
                if(networks.Count == 0)
                {
                    remoteData.setError("No networks found!");
                }
                else
                {
                    foreach(KeyValuePair<string, string> network in networks)
                    {
                        remoteData.addValue(network.Key, network.Value);
                    }
                }
            }
            catch (Exception e)
            {
                remoteData.setError("Could not obtain networks");
                log4.Debug("Could not obtain networks", e);
            }

            return remoteData;
        }

    }

    /// <summary>
    /// Holds the COM queries and the profile comparison behind the agent; each call builds its own
    /// local state.
    /// </summary>
    class NetworkInterfaceProfileFuncs
    {
        /// <summary>
        /// Logs under the agent's type, so messages from both classes share one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetworkInterfaceProfileAgent));

        /// <summary>
        /// Builds a text report and per-network values in result and returns the same object. If
        /// the network is not among the connected ones, it waits waitFor milliseconds and looks
        /// once more, which gives a network that is still connecting a second chance. A second miss
        /// records netNotFound and sets Error. This method only ever sets result.State to Error,
        /// never to Ok.
        /// </summary>
        public Result getNetworkInfo(string profile, string network, Result result)
        {
            StringBuilder sb = new StringBuilder();

            // Milliseconds to wait before the single retry; the calling thread is blocked for the
            // whole 5000 ms.
            int waitFor = 5000;

            try
            {
                sb.AppendLine("Network Overview");
                sb.AppendLine("------------------------------------");

                NetworkClass netClass = findNetwork(profile, network);
                ResultValue val = null;


                // A found network produces networkVal with its name and category; its state is Ok
                // only when the category matches the requested profile.
                if (netClass.found)
                {
                    if (netClass.inProfile)
                    {
                        val = new ResultValue(ResultState.Ok);
                        sb.AppendLine("--OK: Network " + netClass.name + " in profile " + netClass.catString);
                    }
                    else
                    {
                        val = new ResultValue(ResultState.Error);
                        sb.AppendLine("--Error: Network " + netClass.name + " in profile " + netClass.catString);
                        result.State = ResultState.Error;
                    }
                    val.addValue("name", netClass.name);
                    val.addValue("profile", netClass.catString);
                    result.addValue("networkVal", val);
                }
                else
                {
                    // Second and final lookup; the branches below repeat the first-pass handling.
                    Thread.Sleep(waitFor);
                    netClass = findNetwork(profile, network);

                    if (netClass.found)
                    {
                        if (netClass.inProfile)
                        {
                            val = new ResultValue(ResultState.Ok);
                            sb.AppendLine("--OK: Network " + netClass.name + " in profile " + netClass.catString);
                        }
                        else
                        {
                            val = new ResultValue(ResultState.Error);
                            sb.AppendLine("--Error: Network " + netClass.name + " in profile " + netClass.catString);
                            result.State = ResultState.Error;
                        }
                        val.addValue("name", netClass.name);
                        val.addValue("profile", netClass.catString);
                        result.addValue("networkVal", val);
                    }
                    else
                    {
                        result.State = ResultState.Error;
                        ResultValue value = new ResultValue(ResultState.Error);
                        value.addValue("network", network);
                        sb.AppendLine("--Error: Network " + network + " not found!");
                        result.addValue("netNotFound", value);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including COM failures in findNetwork, becomes an Error state and
                // an unknownErr value, and the partial report is kept.
                log4.Error("NetworkInterfaceProfile, funcs, unknown error", e);
                sb.AppendLine("An unknown error occured during the execution of our Network Interface Profile check");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;                
            }


            // The message is assigned after the catch, so the report text is kept on both success
            // and failure.
            result.Message = sb.ToString();

            return result;
        }

        /// <summary>
        /// Maps a category to the profile names it accepts, compared without regard to case through
        /// ToLower. DOMAIN_AUTHENTICATED accepts domain or domain_authenticated, PRIVATE accepts
        /// private, and PUBLIC accepts public. Any other category value falls through the switch
        /// and gives false; for example, profile Public with category PRIVATE also gives false.
        /// </summary>
        private bool isInProfile(NETWORKLIST.NLM_NETWORK_CATEGORY cat, string chosenProfile)
        {
            bool isInProfile = false;
            switch (cat)
            {
                case NETWORKLIST.NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED:
                    if (chosenProfile.ToLower() == "domain" || chosenProfile.ToLower() == "domain_authenticated")
                    {
                        isInProfile = true;
                    }
                    break;
                case NETWORKLIST.NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_PRIVATE:
                    if (chosenProfile.ToLower() == "private")
                    {
                        isInProfile = true;
                    }
                    break;
                case NETWORKLIST.NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_PUBLIC:
                    if (chosenProfile.ToLower() == "public")
                    {
                        isInProfile = true;
                    }
                    break;
            }
            return isInProfile;
        }

        /// <summary>
        /// Creates a NetworkListManager from its CLSID on every call and enumerates connected
        /// networks only.
        /// </summary>
        public Dictionary<string, string> getNetworks()
        {
            Guid CLSID_NetworkListManager = new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B");
            Type t = Type.GetTypeFromCLSID(CLSID_NetworkListManager);

            NetworkListManager m = (NetworkListManager)Activator.CreateInstance(t);

            Dictionary<string, string> output = new Dictionary<string, string>();
            foreach (INetwork network in m.GetNetworks(NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_CONNECTED).Cast<INetwork>())
            {
                string name = network.GetName();
                NLM_NETWORK_CATEGORY cat = network.GetCategory();
                // Strips the enum prefix, so NLM_NETWORK_CATEGORY_PRIVATE becomes PRIVATE; a value
                // outside the declared members prints as its number and is left unchanged.
                string catString = cat.ToString().Replace("NLM_NETWORK_CATEGORY_", "");

                // When two connected networks share a name, the first one enumerated keeps its
                // entry and later ones are skipped, which avoids the exception Add throws on a
                // duplicate key.
                if (!output.ContainsKey(name))
                {
                    output.Add(name, catString);
                }
            }

            return output;
        }

        /// <summary>
        /// Finds a connected network by exact, case-sensitive name and reports whether it exists
        /// and whether its category fits profile. The loop does not stop at a match, so if several
        /// networks share the name, the last one enumerated decides the result.
        /// </summary>
        public NetworkClass findNetwork(string profile, string network)
        {
            NetworkClass netClass = new NetworkClass();

            Guid CLSID_NetworkListManager = new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B");
            Type t = Type.GetTypeFromCLSID(CLSID_NetworkListManager);

            NetworkListManager m = (NetworkListManager)Activator.CreateInstance(t);

            foreach (INetwork network2 in m.GetNetworks(NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_CONNECTED).Cast<INetwork>())
            {
                string name = network2.GetName();
                if (name.Equals(network))
                {
                    netClass.name = name;
                    netClass.found = true;

                    NLM_NETWORK_CATEGORY cat = network2.GetCategory();
                    netClass.catString = cat.ToString().Replace("NLM_NETWORK_CATEGORY_", "");
                    if (isInProfile(cat, profile))
                    {
                        netClass.inProfile = true;
                    }
                    else
                    {
                        netClass.inProfile = false;
                    }

                }
            }

            return netClass;
        }
    }

    /// <summary>
    /// Outcome of one findNetwork call; the defaults describe a network that was not found, so a
    /// miss needs no further assignment.
    /// </summary>
    public class NetworkClass
    {
        public bool found = false;
        public bool inProfile = false;
        public string name = string.Empty;
        public string network = string.Empty;
        public string catString = string.Empty;
    }
}
