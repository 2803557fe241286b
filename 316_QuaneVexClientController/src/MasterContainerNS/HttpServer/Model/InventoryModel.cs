/*
 * Request body with a container id and its inventory and changeset kept as raw JSON objects.
 */
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    public class InventoryModel
    {
        public String ContainerId { get; set; }
        public JObject Inventory { get; set; }
        public JObject Changeset { get; set; }
    }
}
