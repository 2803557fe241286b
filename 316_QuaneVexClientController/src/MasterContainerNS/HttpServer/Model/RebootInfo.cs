/*
 * Details of a reboot: reason, action, comment and user, all as strings.
 */
using System;

namespace QuaneVex.Client.Controller.MasterContainerNS.HttpServer.Model
{
    public class RebootInfo
    {
        public String Reason { get; set; }
        public String Action { get; set; }
        public String Comment { get; set; }
        public String User { get; set; }
    }
}
