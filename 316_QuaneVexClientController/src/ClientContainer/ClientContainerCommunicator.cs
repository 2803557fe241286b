/*
 * Sends remote calls to a container over a UPnP service proxy as encrypted JSON. Each public
 * operation packs its arguments into a dictionary. sendData merges them with a "method" field into
 * one JObject, encrypts it with an Enigma keyed by customer number and secret key, and sends it
 * through Sync_sendData under props.ContainerId. It then decrypts the reply and parses it. A
 * failure to encrypt, call or decrypt comes back as a {success:false, message} object instead of
 * an exception, and isSuccessfull reduces any reply to a bool.
 */
using Newtonsoft.Json.Linq;
using OpenSource.UPnP;
using log4net;
using QuaneVex.Utilities;
using QuaneVex.DataTypes.RPC;
using System.Collections.Generic;
using System;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Remote;

namespace QuaneVex.Client.Controller.ClientContainer {

    /// <summary>
    /// Remote view of one client container; every call goes through the same encrypted sendData
    /// path.
    /// </summary>
    public class ClientContainerCommunicator: IRemoteClientContainer {
        
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ClientContainerCommunicator));

        /// <summary>
        /// Only returned by ContainerId(); the id sent with each request comes from props instead.
        /// </summary>
        private string containerId;
        private ContainerProperties props;

        private UPnP.Connector.CpSensorhubService container;
        private Enigma enigma;

        public ClientContainerCommunicator(MasterContainerProperties props, UPnP.Connector.CpSensorhubService container, string containerId) {
            this.props = props;
            this.container = container;
            this.containerId = containerId;

            // Built once per communicator from the customer number and secret key, so the
            // receiving side must decrypt with the same pair.
            enigma = new Enigma(props.CustomerNr.ToString(), props.SecretKey);
        }

        public bool receiveGuiMessage(string messageId, string occcontrol, string information, string senderGuid,
            string containerGuid) {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("messageId", messageId);
            data.Add("occcontrol", occcontrol);
            data.Add("information", information);
            data.Add("senderGuid", senderGuid);
            data.Add("containerGuid", containerGuid);
            JObject result = sendData("receiveGuiMessage", data);
            return isSuccessfull(result);
        }

        /// <summary>
        /// Sends one chunk per call with the file metadata repeated each time; the receiver is told
        /// the file is complete by last being true.
        /// </summary>
        public bool receiveFile(UpdateFileInfo fileinfo, byte[] chunk, bool last) {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("byteCount", fileinfo.byteCount);
            data.Add("chunksize", fileinfo.chunksize);
            data.Add("name", fileinfo.name);
            data.Add("package", fileinfo.package);
            data.Add("path", fileinfo.path);
            data.Add("last", last);
            // Raw bytes cannot go into the JSON body, so the chunk travels as Base64 text.
            data.Add("bytes", Base64.Encode(chunk));

            JObject result = sendData("receiveFile", data);

            return isSuccessfull(result);
        }
        
        public string ContainerId() {
            return containerId;
        }

        /// <summary>
        /// A missing "success" key yields null and the bool cast throws, so the catch turns both a
        /// missing and a non-boolean value into false.
        /// </summary>
        private bool isSuccessfull(JObject oResult) {
            try {
                return (bool) oResult["success"];
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Overload for a call with no arguments; the request then carries only "method".
        /// </summary>
        private JObject sendData(string method) {
            Dictionary<string, object> data = new Dictionary<string, object>();
            return sendData(method, data);
        }

        /// <summary>
        /// Overload for a single argument: wraps one key/value pair and delegates to the dictionary
        /// version.
        /// </summary>
        private JObject sendData(string method, string key, Object value) {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add(key, value);
            return sendData(method, data);
        }

        private JObject sendData(string method, Dictionary<string, object> data) {
            JObject result = new JObject();
            JObject json = new JObject();
            string enc, back;
            // The document id for the transport call is the container id from the properties, not
            // the id given to the constructor.
            var docid = props.ContainerId;



            json.Add("method", method);
            // Each argument becomes a top-level property beside "method"; a key already present in
            // the JObject, such as "method", makes JObject.Add throw.
            foreach(string key in data.Keys) {
                JProperty prop = new JProperty(key, data[key]);
                json.Add(prop);
            }

            try {
                enc = enigma.encrypt(json.ToString());
            } catch(Exception e) {
                log4.Error("error encrypting string", e);
                result.Add("success", false);
                result.Add("message", "error_encrypt");
                return result;
            }

            try {
                back = container.Sync_sendData(docid, enc);
            } catch(UPnPInvokeException ex) {
                log4.Error("error calling function", ex);
                log4.Error("inner exception", ex.InnerException);
                log4.Error("custom exception", ex.UPNP);

                // UPNP carries the remote error code and description only when the service
                // reported one, hence the null check before reading it.
                if(ex.UPNP != null) {
                    log4.Error(ex.UPNP.ErrorCode.ToString() + ": " + ex.UPNP.ErrorDescription);
                }

                result.Add("success", false);
                result.Add("message", "error_call_masterfunction");
                return result;
            } catch (Exception e) {
                log4.Error("error calling function", e);
                result.Add("success", false);
                result.Add("message", "error_call_masterfunction");
                return result;
            }

            try {
                back = enigma.decrypt(back);
            } catch (Exception e) {
                log4.Error("error decrypting result", e);
                result.Add("success", false);
                result.Add("message", "error_decrypt");
                return result;
            }
            
            // The decrypted text is returned as the reply object, so callers see whatever
            // success/message fields the remote side wrote.
            return JObject.Parse(back);
        }

    }
}
