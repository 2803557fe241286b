/*
 * Request body for an agent notification: guid, customer, error flags, message, optional state
 * data and two integer UTC fields.
 */
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using System;
using System.Runtime.CompilerServices;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    public class NotifyDataModel
    {
        public String Guid { get; set; }
        public int Customer { get; set; }
        public Boolean Error { get; set; }
        public Boolean ForceError { get; set; }
        public String Message { get; set; }
        public String RsmData { get; set; }
        public String StateHash { get; set; }
        public int UtcMs { get; set; }
        public int UtcO { get; set; }
    }
}
