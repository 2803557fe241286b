/*
 * Plain data holders for the second version of the Fujitsu warranty lookup. Every string defaults
 * to empty and every date to DateTime.MinValue, so fields the lookup never fills read as empty or
 * minimum rather than null.
 */
using log4net;
using System;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.FendeTec {
    public class FujitsuWarrantyV2 {
        public string SerialNo { get; set; } = string.Empty;
        
        public string Product { get; set; } = string.Empty;

        public string ProductFamily { get; set; } = string.Empty;

        public string PartNumber { get; set; } = string.Empty;
        
        public string ServiceLevelCode { get; set; } = string.Empty;

        public string ServiceLevelDesc { get; set; } = string.Empty;

        public string ObligationStatus { get; set; } = string.Empty;

        public string ResponseTime { get; set; } = string.Empty;

        public string SupportLocation { get; set; } = string.Empty;
        
        public DateTime DeliveryDate { get; set; } = DateTime.MinValue;
        
        public DateTime WarrantyStart { get; set; } = DateTime.MinValue;
        
        /// <summary>
        /// This is the only date the warranty check reads; it subtracts today's date from it to get
        /// the days left.
        /// </summary>
        public DateTime WarrantyEnd { get; set; } = DateTime.MinValue;
       
        /// <summary>
        /// Initialised so that Status is not null on a new object and callers can read Status.Code
        /// directly.
        /// </summary>
        public FujitsuStatusCodeV2 Status { get; set; } = new FujitsuStatusCodeV2();

    }

    /// <remarks>
    /// Holds information about the results of a web service call to Fujitsu API.
    /// </remarks>
    public class FujitsuStatusCodeV2 {

        /// <summary>
        /// Starts at -1, so a status that is never filled in is nonzero, and the warranty check
        /// treats that as a failed lookup; 0 means success.
        /// </summary>
        public int Code { get; set; } = -1;

        public string StatusMessage { get; set; } = string.Empty;
    }   
}
