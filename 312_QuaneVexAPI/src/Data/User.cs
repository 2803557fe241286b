/*
 * User profile model with nested types for an API key target, a distributor and an access list.
 * The User and UserAccessTo constructors create each nested object and list up front, so a freshly
 * built User has non-null apiKey, distributor, accessTo, roles and accessTo.customers until a
 * caller assigns null. It carries both an integer role and a list of role strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace QuaneVex.API.Data
{
    public class User
    {
        /// <summary>
        /// Nested objects start empty rather than null, and their own string fields stay null and
        /// numbers zero until set.
        /// </summary>
        public User()
        {
            apiKey = new UserApiKey();
            distributor = new UserDistributor();
            accessTo = new UserAccessTo();
            roles = new List<string>();
        }

        public string userId { get; set; }
        public UserApiKey apiKey { get; set; }
        public string customerId { get; set; }
        public string substitudeId { get; set; }
        public string customerNumberExtern { get; set; }
        public string companyName { get; set; }
        public string country { get; set; }
        public string street { get; set; }
        public string streetNumber { get; set; }
        public string zipCode { get; set; }
        public string city { get; set; }
        public int licenseType { get; set; }
        public int role { get; set; }
        public List<string> roles { get; set; }
        public string surname { get; set; }
        public string prename { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public UserDistributor distributor { get; set; }
        public UserAccessTo accessTo { get; set; }
    }

    public class UserApiKey
    {
        public UserApiKey()
        {
        }

        public string targetId { get; set; }
        public string targetType { get; set; }
    }

    public class UserDistributor
    {
        public UserDistributor()
        {
        }

        public string id { get; set; }
        /// <summary>
        /// Held as a long here, whereas CustomerDistributor keeps customerNumberExtern as a string.
        /// </summary>
        public long customerNumberExtern { get; set; }
    }

    public class UserAccessTo
    {
        public UserAccessTo()
        {
            // Starts as an empty list, so an unset access list reads as zero customers rather than
            // null.
            customers = new List<string>();
        }

        public List<string> customers { get; set; }
    }
}
