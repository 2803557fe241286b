/*
 * Request body describing a container to add or update. It carries identity, customer, parent and
 * the OCC-connector flag, network addresses, hardware and OS inventory, the SE version and the
 * last reboot details. Many fields share names with the JSON keys that AttachContainerCommand
 * reads.
 */
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using System;
using System.Runtime.CompilerServices;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    public class AddOrUpdateContainerModel
    {
        public String ContainerId { get; set; }
        public String CustomerId { get; set; }
        public Boolean OccConnector { get; set; }
        public String ParentId { get; set; }
        public String Name { get; set; }
        public String MachineName { get; set; }
        public String Ip { get; set; }
        public String MacAddresses { get; set; }
        public String PublicIp { get; set; }
        public Boolean IsServer { get; set; }
        public Boolean IsVm { get; set; }
        public String PublicKey { get; set; }
        public String OsName { get; set; }
        public String OsVersion { get; set; }
        public String OsServicePack { get; set; }
        public int NumberOfProcessors { get; set; }
        public long TotalRam { get; set; }
        public int Architecture { get; set; }
        public String DotNetVersions { get; set; }
        public String PcvisitId { get; set; }
        public long LastBootUpTime { get; set; }
        public int SeVersion { get; set; }
        /// <summary>
        /// A nested object, null when the body does not carry it.
        /// </summary>
        public RebootInfo LastRebootInfo { get; set; }
    }
}
