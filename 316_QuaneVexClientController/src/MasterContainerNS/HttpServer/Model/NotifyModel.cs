/*
 * Request body with a container id, a customer number and a data string.
 */
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using System;
using System.Runtime.CompilerServices;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    public class NotifyModel
    {
        public String ContainerId { get; set; }
        public int Customer { get; set; }
        public String Data { get; set; }
    }
}
