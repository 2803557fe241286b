/*
 * Creates the first user and company account with a new RestClient that carries no API key or
 * cookies, so it can run before any credential exists. Connect.createFirstUser forwards here.
 */
using System;
using log4net;
using RestSharp;
using QuaneVex.API.Data;
using QuaneVex.API.Data.Exceptions;
using QuaneVex.Vendor;

namespace QuaneVex.API.Logic
{
    public class SetupCalls
    {
        static readonly ILog log4 = LogManager.GetLogger(typeof(SetupCalls));

        public static FirstUserResponse createFirstUser(string companyName, string street, string streetNumber, string zipCode, string city, string country, string email, string password, string phone, string prename, string surname, string setupSource, string language, string apiUrl=null)
        {
            // A null or empty apiUrl falls back to Url.API.
            if (string.IsNullOrEmpty(apiUrl))
            {
                apiUrl = Url.API;
            }

            var client = new RestClient(apiUrl);

            // The anonymous object's property names become the JSON field names sent to the
            // server, so renaming them changes what the server receives.
            var createUser = new {companyName= companyName, street=street , streetNumber=streetNumber, zipCode=zipCode , city=city , country=country, email=email , password=password , phone=phone, prename=prename , surname=surname, setupSource= setupSource, language= language};

            // The version is written as 2 in the path because this client has no default {version}
            // segment.
            var req = new RestRequest
            {
                Resource = "/2/setup/firstUser",
                Method = Method.POST,
                RequestFormat = DataFormat.Json,
            }.AddBody(createUser);

            var response = client.Execute<FirstUserResponse>(req);
            // Transport errors are wrapped first. After that, any status other than 200 is logged
            // with the body and raised as ApplicationException, and otherwise the parsed
            // FirstUserResponse is returned.
            if (response.ErrorException != null)
                throw new ApplicationException("Error retrieving response.  Check inner details for more info.",
                                               response.ErrorException);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                log4.ErrorFormat("Could not create first user. Status: {0} Message: {1}", response.StatusCode, response.Content);
                throw new ApplicationException("Could not create first user.");
            }
            return response.Data;
        }
    }
}
