/*
 * Queries an AppTec360 MDM server for its APNS certificate expiry and turns the answer into
 * monitoring results. getAppTec360MDMStatus first checks that the key file exists. It then calls
 * getAppTecApiResult, which builds a JSON request, signs it with SignMessage and POSTs it with
 * auth and signature headers. The method classifies the returned text as valid, expired or
 * unavailable and parses the date. It then compares the days left with the threshold. Findings go
 * both into a text report that becomes Result.Message and into named ResultValues.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace QuaneVex.Agents.AppTec360MDMAgent
{
    public class AppTec360MDMFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The method only ever raises the state to Critical and never sets it to OK, so the
        /// caller's initial state stands when nothing fails. Every path, including exceptions, ends
        /// with the report text as the message.
        /// </summary>
        public Result getAppTec360MDMStatus(string domainURL, string privateKey, string apiAuthToken, int minLicenseDays, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("AppTec 360 MDM Status Overview");
            sb.AppendLine("-----------------------------------------------------");

            int daysUntilExpiration = 0;
            // The default DateTime (DateTime.MinValue) is what expDate reports when no date could
            // be read.
            DateTime expirationDate = new DateTime();
            Boolean hasToFinish = false;

            try
            {
                // privateKey is a path to a PEM file, not the key text. If the file is missing, no
                // request is made and noFileFound records the path.
                if (File.Exists(privateKey))
                {
                    string apiExpirateResult = getAppTecApiResult(domainURL, privateKey, apiAuthToken);

                    // An empty string means the request, the signing or the response parsing
                    // failed, because getAppTecApiResult logs the error and returns "".
                    if (apiExpirateResult == "")
                    {
                        sb.AppendLine("--Error: API request not return data");
                        result.State = ResultState.Critical;
                        result.addValue("noApiRequest", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        log4.Debug("API Request: "+ apiExpirateResult);
                        // The server's text is matched by its label, and the label is stripped so
                        // only the date remains. For example, "APNS expiration date: X" becomes "
                        // X", and DateTime.Parse ignores the leading space.
                        if (apiExpirateResult.Contains("APNS expiration date"))
                        {
                            apiExpirateResult = apiExpirateResult.Replace("APNS expiration date:", "");
                            sb.AppendLine("--OK: APNS is not expied");
                        }
                        else if (apiExpirateResult.Contains("APNS certificate has already expired. Expiry date"))
                        {
                            apiExpirateResult = apiExpirateResult.Replace("APNS certificate has already expired. Expiry date:", "");
                            sb.AppendLine("--Error: APNS is expied");
                            hasToFinish = true;
                        }
                        else
                        {
                            // For unrecognised text, the value is cleared so no date parse is
                            // attempted, and the run becomes Critical.
                            apiExpirateResult = "";
                            sb.AppendLine("--Error: APNS certificate not available");
                            hasToFinish = true;
                        }

                        //Apns Info
                        if (apiExpirateResult != "")
                        {
                            // DateTime.Parse uses the current culture. Text that is not a date
                            // throws to the outer catch, which produces unknownErr.
                            expirationDate = DateTime.Parse(apiExpirateResult);
                            // TimeSpan.Days truncates toward zero, so 45 days and 20 hours gives
                            // 45. Math.Abs keeps the count non-negative.
                            daysUntilExpiration = Math.Abs((expirationDate - DateTime.Now).Days);

                            sb.AppendLine("--INFO: APNS expiration date is " + expirationDate.ToString());
                        }
                        else
                        {
                            sb.AppendLine("--INFO: APNS no expiration date available");
                            // The value -1 only occurs together with hasToFinish, so the threshold
                            // comparison below never sees it.
                            daysUntilExpiration = -1;
                        }

                        //Results
                        ResultValue apnsInfo = new ResultValue(ResultState.OK);
                        // An expired or missing certificate is Critical with isExpirate 1 whatever
                        // the threshold is.
                        if (hasToFinish)
                        {
                            result.State = ResultState.Critical;
                            apnsInfo = new ResultValue(ResultState.Critical);
                            apnsInfo.addValue("isExpirate", 1);
                        }
                        else
                        {
                            // With 20 days left and a threshold of 30, the run becomes Critical
                            // but isExpirate stays 0. With exactly 30 days left, the OK value is
                            // kept.
                            if(daysUntilExpiration < minLicenseDays)
                            {
                                result.State = ResultState.Critical;
                                apnsInfo = new ResultValue(ResultState.Critical);
                            }
                            apnsInfo.addValue("isExpirate", 0);
                        }
                        // dayDiff and expDate are attached in both branches once a response has
                        // been received.
                        apnsInfo.addValue("dayDiff", daysUntilExpiration);
                        apnsInfo.addValue("expDate", expirationDate);
                        result.addValue("apnsInfo", apnsInfo);
                    }
                }
                else
                {
                    sb.AppendLine("--Error: privateKey file not exist");
                    result.State = ResultState.Critical;

                    ResultValue noPrivateKeyFileFound = new ResultValue(ResultState.Critical);
                    noPrivateKeyFileFound.addValue("filePath", privateKey);
                    result.addValue("noFileFound", noPrivateKeyFileFound);
                }
            }
            catch (Exception ex)
            {
                log4.Error("AppTec360MDM Status, unknownErr", ex);
                sb.AppendLine("--ERROR: An unknown error has occured during the execution of our AppTec360MDM check!");
                // Values added before the exception stay in the result alongside unknownErr.
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }

            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// The method returns the text of the response's "result" field, or "" on any failure.
        /// </summary>
        private string getAppTecApiResult(string domainURL, string privateKey, string apiAuthToken)
        {
            try
            {
                // The body is {"api":"v2/checkapnsexpiration","time":<Unix seconds>}, with the
                // time cast to int.
                string jsonRequest = JsonConvert.SerializeObject(new Dictionary<string, object>()
                {
                    { "api","v2/checkapnsexpiration" },
                    { "time", (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() }
                });

                // The signature covers exactly the bytes sent as the body, because the same string
                // is UTF-8 encoded again below.
                byte[] signature = SignMessage(Encoding.UTF8.GetBytes(jsonRequest), privateKey);

                string signatureBase64 = Convert.ToBase64String(signature);


                var httpWebRequest = (HttpWebRequest)WebRequest.Create("https://"+domainURL+"/public/external/api");
                // The timeout is in milliseconds, so this is 60 seconds.
                httpWebRequest.Timeout = 60000;
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Headers.Add("auth", apiAuthToken);
                httpWebRequest.Headers.Add("signature", signatureBase64); //<- base64-signatur

                var data = Encoding.UTF8.GetBytes(jsonRequest);
                // HttpWebRequest needs this set before GetRequestStream is called.
                httpWebRequest.ContentLength = data.Length;
                using (var stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                // A non-success HTTP status throws a WebException, which ends in the catch and
                // returns "".
                var response = (HttpWebResponse)httpWebRequest.GetResponse();

                string responseString = string.Empty;
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    // If the "result" field is missing, the indexer yields null and ToString
                    // throws, which also leads to "".
                    responseString = JObject.Parse(streamReader.ReadToEnd())["result"].ToString();
                }

                return responseString;
            }
            catch (Exception ex)
            {
                log4.Error("AppTec360MDM Status, Webrequest Error", ex);
                return "";
            }
        }

        /// <summary>
        /// The method expects the PEM object read to be RSA private CRT key parameters; otherwise
        /// the cast throws. The key's BigIntegers are copied into .NET RSAParameters, and the
        /// SHA-512 digest of the message is signed with PKCS#1 v1.5 padding.
        /// </summary>
        static byte[] SignMessage(byte[] message, string privateKey)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    // Lade den Private Key
                    var rsaParameters = (RsaPrivateCrtKeyParameters)new PemReader(new StringReader(File.ReadAllText(privateKey))).ReadObject();
                    // ToByteArrayUnsigned gives big-endian bytes without a sign byte, as
                    // RSAParameters requires. The BouncyCastle Exponent is the private exponent
                    // and maps to D, while PublicExponent maps to Exponent.
                    var parameters = new RSAParameters
                    {
                        Modulus = rsaParameters.Modulus.ToByteArrayUnsigned(),
                        Exponent = rsaParameters.PublicExponent.ToByteArrayUnsigned(),
                        D = rsaParameters.Exponent.ToByteArrayUnsigned(),
                        P = rsaParameters.P.ToByteArrayUnsigned(),
                        Q = rsaParameters.Q.ToByteArrayUnsigned(),
                        DP = rsaParameters.DP.ToByteArrayUnsigned(),
                        DQ = rsaParameters.DQ.ToByteArrayUnsigned(),
                        InverseQ = rsaParameters.QInv.ToByteArrayUnsigned()
                    };

                    rsa.ImportParameters(parameters);

                    // Erstelle den SHA-512-Hash des Payloads
                    using (SHA512 sha512 = SHA512.Create())
                    {
                        byte[] messageHash = sha512.ComputeHash(message);
                        return rsa.SignHash(messageHash, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
                    }
                }
            } 
            catch (Exception ex)
            {
                // Errors propagate to getAppTecApiResult, which logs them and returns "".
                throw ex;
            }
        }
    }
}
