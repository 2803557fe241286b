/*
 * Sends customer-level operations through the owning Connect's Execute, which supplies the
 * credential and the {version} segment and throws on any status other than 200. Each method builds
 * one RestRequest, fills the {id} segment (and {email} for addManager), and returns the
 * deserialized body. Only addManager inspects the body any further.
 */
using log4net;
using RestSharp;
using QuaneVex.API.Data;
using System.Collections.Generic;

namespace QuaneVex.API.Logic
{
    public class CustomerCalls
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(CustomerCalls));
        private Connect api;

        
        public CustomerCalls(Connect api)
        {
            this.api = api;
        }

        /// <summary>
        /// Posts the code as the JSON object {"couponCode": ...} and returns the reply body read as
        /// a bool.
        /// </summary>
        public bool redeemCoupon(string customerId, string couponCode)
        {
            var request = new RestRequest();
            request.Resource = "/{version}/customer/{id}/coupon";
            request.AddParameter("id", customerId, ParameterType.UrlSegment);
            request.Method = Method.POST;
            request.RequestFormat = DataFormat.Json;
            request.AddBody(new { couponCode = couponCode });

            return api.Execute<bool>(request);
        }
        
        /// <summary>
        /// Sends all fields as one JSON object whose property names match the parameter names, and
        /// returns the customer the server created.
        /// </summary>
        public Customer createCustomer(string companyName, string street, string streetNumber, string zipCode, string city, string country, string email, string phone, string couponCode)
        {
            var request = new RestRequest();
            request.Resource = "/{version}/customer";
            request.Method = Method.POST;
            request.RequestFormat = DataFormat.Json;
            request.AddBody(new { companyName = companyName, street = street, streetNumber = streetNumber, zipCode = zipCode, city = city, country = country, email = email, phone = phone , couponCode= couponCode});

            return api.Execute<Customer>(request);
        }

        public List<User> getCustomerUser(string customerId)
        {
            var request = new RestRequest();
            request.Resource = "/{version}/customer/{id}/user";
            // This URL-segment parameter fills the {id} placeholder in the resource.
            request.AddParameter("id", customerId, ParameterType.UrlSegment);
            request.Method = Method.GET;

            var result = api.Execute<List<User>>(request);

            return result;
        }




        /// <summary>
        /// Uses the customer.secret path instead of customer/{id}, so id "42" becomes
        /// /2/customer.secret/42.
        /// </summary>
        public Customer getCustomerSecret(string customerId)
        {
            var request = new RestRequest();
            request.Resource = "/{version}/customer.secret/{id}";
            request.AddParameter("id", customerId, ParameterType.UrlSegment);
            request.Method = Method.GET;

            return api.Execute<Customer>(request);
        }

        public List<Container> getCustomerContainer(string customerId)
        {
            var request = new RestRequest();
            request.Resource = "/{version}/customer/{id}/containers";
            request.AddParameter("id", customerId, ParameterType.UrlSegment);
            request.Method = Method.GET;

            return api.Execute<List<Container>>(request);
        }

        /// <summary>
        /// Returns false only when a 200 reply carries the message "server_error", logging the
        /// server's error text. Any other body, null included, counts as success. Non-200 replies
        /// throw from Execute before this check runs.
        /// </summary>
        public bool addManager(string customerId, string email)
        {
            var request = new RestRequest();
            request.Resource = "/{version}/customer/{id}/manager/{email}";
            request.AddParameter("id", customerId, ParameterType.UrlSegment);
            request.AddParameter("email", email, ParameterType.UrlSegment);

            request.Method = Method.PUT;
            var response = api.Execute<SimpleMessage>(request);

            if (response != null && !string.IsNullOrEmpty(response.message) && response.message == "server_error")
            {
                log4.ErrorFormat(
                    "The user {0} was not added. This is what the server had to say: {1}", email, response.error);
                return false;
            }

            return true;
        }
    }
}
