/*
 * Request body pairing a container id with its shadows as one string, the same pair
 * UploadAgentShadows sends on.
 */
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    public class ShadowModel
    {
        public String ContainerId { get; set; }
        public String Shadows { get; set; }
    }
}
