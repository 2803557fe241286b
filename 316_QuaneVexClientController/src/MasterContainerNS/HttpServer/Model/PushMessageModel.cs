/*
 * Request body for a push message result: ids, message and sender ids, success flag, message and
 * data.
 */
using System;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    public class PushMessageModel
    {
        public String Ids { get; set; }
        public String MessageId { get; set; }
        public String SenderId { get; set; }
        public Boolean Success { get; set; }
        public String Message { get; set; }
        public String Data { get; set; }
    }
}
