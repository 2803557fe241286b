using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.DHCPAddressAgent {
    /// <summary>
    /// Agent to calculate the address usage of an dhcp server
    /// </summary>
    [Agent("DHCPAddressAgent", "BE1E1B24-AD44-4535-8D40-B0EDBDFE717E", false,
    Author = "Alex Sample", Version = "1.0", CreateDate = "06.01.2014", Category = "Operating System")]
    public class DHCPAddressAgent : GenericAgent {

        /// <summary>
        /// Function to check if there are no arguments are passed
        /// </summary>
        /// <returns>true if there are no arguments; else false</returns>
        private bool no_args() {
            // Only "maxUsage" decides whether the agent runs; "dhcpServer" is optional.
            return isParameterEmpty("maxUsage");
        }

        /// <summary>
        /// Implementation of the SE-API agent
        /// @see QuaneVex.Agents.DHCPAddressAgent.DhcpAddressFuncs
        /// </summary>
        /// <returns>The result of the calculation as SE-API conform object</returns>
        public override Result execute() {
            var result = new Result("main", 101, Guid);
            // Without "maxUsage" the result is returned as Unknown, with no summary value and no
            // message.
            if (no_args()) {
                result.State = ResultState.Unknown;
                return result;
            }
            try {

                // An empty server name is passed on and later replaced by the local host name.
                string server = string.Empty;

                if (!isParameterEmpty("dhcpServer")) {
                    server = Parameter["dhcpServer"];
                }

                int maxUsage = 90;
                // Parses the configured limit in percent; 90 is used when parsing fails.
                if (!int.TryParse(Parameter["maxUsage"], out maxUsage)) {
                    maxUsage = 90;
                }

                result = funcs.getDhcpAddressUsage(server, maxUsage, result);

            } catch (Exception e) {
                log4.Error("DHCPAddress agent, execute", e);
                result.State = ResultState.Error;
                result.Message = "Failed to initialize dhcp server check!";
                // The catch marks failures outside the calculation, which handles and reports its
                // own exceptions.
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // The summary mirrors the final state, after any error set in the calculation or in
            // the catch below, so it must be added last.
            var summary = new ResultValue(result.State);
            result.addValue("summary", summary);
            return result;
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(DHCPAddressAgent));

       /// <summary>
       /// Object to get the information about the dhcp usages
       /// </summary>
        private DhcpAddressFuncs funcs = new DhcpAddressFuncs();
    }

    /// <summary>
    /// Object to store the important dhcp informations
    /// </summary>
    public class DHCPInfo {

        /// <summary>
        /// Container, which stores all dhcp subnets
        /// </summary>
        public Dictionary<string, SubnetInfo> Subnets { get { return subnets; } set { subnets = value; } }
        private Dictionary<string, SubnetInfo> subnets = new Dictionary<string, SubnetInfo>();
    }

    /// <summary>
    /// Object to store the informations about the dhcp subnets
    /// </summary>
    public class SubnetInfo {

        /// <summary>
        /// Property | Write, read used dhcp addresses
        /// </summary>
        public int UsedAddresses { get { return usedAddresses; } set { usedAddresses = value; } }

        /// <summary>
        /// Property | Write, read free dhcp addresses
        /// </summary>
        public int FreeAddresses { get { return freeAddresses; } set { freeAddresses = value; } }
        private int usedAddresses;
        private int freeAddresses;
    }
}
