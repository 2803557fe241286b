/*
 * Request body carrying one secret string.
 */
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using System;
using System.Runtime.CompilerServices;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    public class CheckSecreatKeyModel
    {
        public String Secret { get; set; }
    }
}
