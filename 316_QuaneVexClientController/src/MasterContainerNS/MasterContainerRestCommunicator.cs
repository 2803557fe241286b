/*
 * Implements the remote master-container interface over REST in one of two modes chosen at
 * construction: relaying requests through an OCC connector, or talking to the cloud endpoints
 * directly through OccCommunicator or from this machine. A single RestDispatcher is set up with a
 * credential interceptor that matches the mode, and both this class and OccCommunicator send
 * through it. Registration comes first and yields the container id, which later calls put into
 * their request paths via props.ContainerId. Notifications, measurements and remote-action results
 * bypass the dispatcher and use queue and push singletons. Update files are fetched with
 * WebClient, with a bounded number of retries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using QuaneVex.Utilities;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Communicator;
using QuaneVex.Client.Communicator.Message;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.RPC;
using QuaneVex.Client.Controller.Result;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.Remote;
using QuaneVex.Interfaces.Result;
using System.Security.Cryptography.X509Certificates;
using log4net;
using System.Net.Security;
using System.Threading;


namespace QuaneVex.Client.Controller.MasterContainerNS {
  public class MasterContainerRestCommunicator : IRemoteMasterContainer {
    private static readonly ILog log4 =
        LogManager.GetLogger(typeof(MasterContainerRestCommunicator));

    /// <summary>
    /// ContainerId is put into most request paths below, so it must be set before those calls are
    /// made; the field is protected so derived classes read the same instance.
    /// </summary>
    protected ClientContainerProperties props;
    private MasterContainerRestUrls urls;
    /// <summary>
    /// Read by the process-wide certificate callback installed in the constructor.
    /// </summary>
    private readonly string SSL_THUMBPRINT;
    private OccCommunicator occCommunicator;
    /// <summary>
    /// Each method uses this to choose between a relay through the connector over the dispatcher
    /// and the direct OccCommunicator or local path.
    /// </summary>
    private bool isOccConnector;
    private Enigma enigma;
    private Enigma2 enigma2;

    private RestDispatcher dispatcher;

    /// <summary>
    /// Keys removed from the local settings file before it is sent; matching uses exact string
    /// equality.
    /// </summary>
    private readonly string[] EXCLUDE_SETTINGS = { "guid", "name", "description", "customer", "secretKey", "proxyType", "proxyUrl", "proxyPort", "proxyDomain", "proxyUser", "proxyPassword" };


    public MasterContainerRestCommunicator(ClientContainerProperties props, MasterContainerRestUrls urls, string validSslThumbprint, bool isOccConnector) {
      this.props = props;
      this.urls = urls;
      this.isOccConnector = isOccConnector;
      SSL_THUMBPRINT = validSslThumbprint;

      // The OCC connector authenticates by container signature, while the direct path uses tokens
      // obtained through the config URL; the chosen interceptor is handed to the dispatcher that
      // every REST call here uses.
      ICredentialInterceptor credInterceptor;
      if (isOccConnector) {
        credInterceptor = new ContainerSignatureInterceptor(props);
      } else {
        credInterceptor = new TokenCredentialInterceptor(urls.Config, props);
      }

      dispatcher = new RestDispatcher(credInterceptor);

      // OccCommunicator is given this same dispatcher, so both paths share one credential setup.
      this.occCommunicator = new OccCommunicator(urls, props, dispatcher);

      // Replaces the ServicePointManager callback for the whole process, so every HTTPS connection
      // is then checked by validateSsl against this instance's thumbprint; constructing another
      // instance overwrites it.
      ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                                                                 NetworkTools.validateSsl(cert, sslPolicyErrors, this.SSL_THUMBPRINT);

      // Both are derived from the customer number and the secret key: checkSecretKey uses enigma,
      // and enigma2 supplies the public key sent with the container info.
      this.enigma = new Enigma(props.CustomerNr.ToString(), props.SecretKey);
      this.enigma2 = new Enigma2(enigma);
    }

    public void connect() {
      if (isOccConnector) {
        // OCC mode passes -1 and direct mode passes 60000; how that value is interpreted is up to
        // OccCommunicator.connect.
        occCommunicator.connect(-1);
      } else {
        occCommunicator.connect(60000);
      }
    }



    private void addBaseContainerInfo(Dictionary<string, object> data) {
      data.Add("customerId", props.CustomerNr);
      data.Add("parentId", props.ParentId);
      data.Add("containerId", props.ContainerId);
      data.Add("name", Environment.MachineName);
      data.Add("machineName", Environment.MachineName);
      data.Add("ip", NetworkTools.getAllLocalIpsAsString());
      data.Add("publicIp", NetworkTools.getPublicIp().ToString());
      data.Add("url", string.Format("http://{0}:{1}/", Environment.MachineName, props.PortInUse));
    }

    // extended container data are always sent
    // including on registration and attach
    private void addExtendedContainerInfo(Dictionary<string, object> data) {
      // OsInformation is a singleton; publicKey is the one entry that comes from enigma2 rather
      // than from the OS.
      OsInformation osi = OsInformation.Instance;
      data.Add("isServer", osi.IsServer);
      data.Add("isVm", osi.IsVm);
      data.Add("osName", osi.OsName);
      data.Add("osVersion", osi.OsVersion);
      data.Add("osServicePack", osi.OsServicePack);
      data.Add("numberOfProcessors", osi.NumberOfProcessors);
      data.Add("totalRam", osi.TotalRam);
      data.Add("architecture", osi.Architecture);
      data.Add("dotNetVersions", osi.DotNetVersions);
      data.Add("lastBootUpTime", osi.LastBootUpTime);
      data.Add("seVersion", osi.SeVersion);
      data.Add("pcvisitId", osi.PcvisitId);
      data.Add("publicKey", enigma2.PublicKey);
      data.Add("lastRebootInfo", osi.getLastRebootReason());
    }

    private void addLocalSettings(Dictionary<string, object> data) {
      PropertyReader reader = new PropertyReader("se3_cc.conf");
      Dictionary<string, object> settings = reader.readProperties();
      // ToArray takes a snapshot of the keys so entries can be removed inside the loop; removing
      // entries while enumerating Keys directly would throw InvalidOperationException.
      foreach (string key in settings.Keys.ToArray()) {
        if (isExcludedSetting(key)) {
          settings.Remove(key);
        }
      }
      data.Add("localSettings", settings);
    }


    private bool isExcludedSetting(string key) {
      return EXCLUDE_SETTINGS.Contains(key);
    }

    /// <summary>
    /// Only status 200 counts; every other code, other 2xx codes included, is treated as failure by
    /// every caller.
    /// </summary>
    private bool isSuccessfull(IRestResult result) {
      if (result.HttpStatus == HttpStatusCode.OK) {
        return true;
      }
      return false;
    }


    public IRegisterContainerResult registerClientContainer() {
      IRegisterContainerResult registerResult;
      // shortcut if already registered
      if (!string.IsNullOrEmpty(props.ContainerId)) {
        // No request is sent in this case, so the container info is not refreshed by registration.
        return new RegisterContainerResult(true, props.ContainerId);
      }

      // additional data
      Dictionary<string, object> data = new Dictionary<string, object>();
      addBaseContainerInfo(data);
      addExtendedContainerInfo(data);

      // Unlike attach, registration does not send the local settings.
      IRestResult result = dispatcher.post(urls.Config, "/2/container", data);

      if (isSuccessfull(result)) {
        try {
          // Success needs both status 200 and a non-empty id; a missing id is thrown into the
          // catch, so both failures end as an unsuccessful result.
          if (string.IsNullOrEmpty((string)result.Json["id"])) {
            log4.ErrorFormat("can not register container", result.Body);
            throw new Exception();
          }
          registerResult = new RegisterContainerResult(true, (string)result.Json["id"]);
        } catch {
          log4.ErrorFormat("can not register container", result.Body);
          registerResult = new RegisterContainerResult(false);
        }
      } else {
        log4.ErrorFormat("can not register container", result.Body);
        return new RegisterContainerResult(false);
      }
      return registerResult;
    }

    public bool attachClientContainer() {
      bool erg = false;
      Dictionary<string, object> data = new Dictionary<string, object>();
      // These run outside the try, so a failure in the IP lookup, the OS queries or reading the
      // config file reaches the caller instead of producing false.
      addBaseContainerInfo(data);
      addExtendedContainerInfo(data);
      addLocalSettings(data);
      try {

        // The id in the path is read from data, which addBaseContainerInfo filled from
        // props.ContainerId, so registration must already have produced an id.
        IRestResult result = dispatcher.put(urls.Config, string.Format("/2/container/{0}", data["containerId"]), data);

        erg = isSuccessfull(result);
        if (!erg) {
          try {
            log4.Error("attach container was not successfull");
            // The empty catch keeps a missing or malformed message field from turning a failed
            // attach into an exception.
            log4.Error((string)result.Json["message"]);
          } catch { }
        } else {
          log4.Info("attach container was successfull");
        }
      } catch (Exception ex) {
        log4.Error("error calling attachContainer", ex);
      }

      return erg;
    }

    /// <summary>
    /// Returns null on a non-200 status or on any exception, including a cast that fails because
    /// availableVersion or update is missing; callers must check for null.
    /// </summary>
    public UpdateInfo getUpdateInfo(int version) {
      try {
        Dictionary<string, object> data = new Dictionary<string, object>();
        data.Add("installedVersion", version);
        IRestResult result = dispatcher.get(urls.Config, string.Format("/2/update/{0}", props.ContainerId), data);
        if (isSuccessfull(result)) {
          return new UpdateInfo((int)result.Json["availableVersion"], (bool)result.Json["update"]);
        }
        log4.Error("Attempt to get updateInfo for requested version failed. HttpStatus:  " +
            result.HttpStatus + ". Body: " + result.Body);
        return null;
      } catch (Exception ex) {
        log4.Error("Attempt to get updateInfo for requested version failed due to exception: ", ex);
        return null;
      }
    }

    /// <summary>
    /// An empty or null agentId selects the container-level settings, any other value selects that
    /// agent's settings. Direct mode reads through OccCommunicator; OCC mode requests the matching
    /// path and returns its settings field, and throws on any non-200 status.
    /// </summary>
    public string loadAgents(string agentId) {
      string data;
      if (!isOccConnector) {
        if (string.IsNullOrEmpty(agentId)) {
          data = occCommunicator.readContainerSettings(props.ContainerId);
        } else {
          data = occCommunicator.readAgentSettings(agentId);
        }
      } else {
        string path;
        if (String.IsNullOrEmpty(agentId)) {
          path = String.Format("/2/container/{0}", props.ContainerId);
        } else {
          path = String.Format("/2/container/{0}/agent/{1}", props.ContainerId, agentId);
        }
        IRestResult result = dispatcher.get(urls.Config, path);
        if (isSuccessfull(result)) {
          data = (string)result.Json["settings"];
        } else {
          throw new Exception("have not been able to request container settings");
        }
      }
      return data;
    }

    public JArray loadJsonAgents(string containerId) {
      return occCommunicator.readJsonAgents(containerId);
    }

    public JArray loadJsonAgents(string containerId, string agentId) {
      return occCommunicator.readJsonAgents(containerId, agentId);
    }

    public JObject loadSettings(string containerId) {
      return occCommunicator.readSettings(containerId);
    }

    public void sendCleanShutdown() {
      this.occCommunicator.sendCleanShutdown(props.ContainerId);
    }

    public void keepRemoteActionAlive(string messageId, string containerGuid, string senderGuid) {
      // Acknowledges messageId to senderGuid through the PushCommunicator singleton rather than
      // through the dispatcher.
      PushCommunicator.Instance.Push.ack(messageId, senderGuid);
    }

    public void sendRemoteActionResult(string messageId, string containerGuid, string senderGuid,
                                       bool success, string msg) {
      // Uses an empty data array when the caller supplies none.
      this.sendRemoteActionResult(messageId, containerGuid, senderGuid, success, msg, new JArray());
    }

    public void sendRemoteActionResult(string messageId, string containerGuid, string senderGuid,
                                       bool success, string msg, JArray jData) {
      // jData is serialized to a JSON string before it is pushed.
      PushCommunicator.Instance.Push.remoteResult(messageId, senderGuid, success, msg, jData.ToString());
    }

    public void sendRemoteInformation2(string messageId, string guid, string agentId,
                                       string information) {
      // The first character decides the shape: '{' parses one object and wraps it in an array, '['
      // parses an array as it is, and anything else (null, empty, or text with leading whitespace)
      // becomes a one-element array holding the raw string. Example: {"a":1} is sent as [{"a":1}],
      // and ok is sent as ["ok"]. Malformed JSON that starts with a bracket makes the parse throw
      // to the caller.
      char firstChar = ' ';
      if (!string.IsNullOrEmpty(information)) {
        firstChar = information[0];
      }
      if (firstChar == '{') {
        this.sendRemoteActionResult(messageId, guid, agentId, true, string.Empty,
                                    new JArray(JObject.Parse(information)));
      } else if (firstChar == '[') {
        this.sendRemoteActionResult(messageId, guid, agentId, true, string.Empty, JArray.Parse(information));
      } else {
        this.sendRemoteActionResult(messageId, guid, agentId, true, string.Empty,
                                    new JArray(information));
      }
    }

    public void reportAgentError(AgentInfo agent) {
      // A failed send is only logged, so the caller gets no signal that the notification was lost.
      QueueMessage message = new NotifyMessage(this.props.CustomerNr, agent.guid, agent.error,
          agent.forceError, agent.message, agent.measurementValue, agent.rsmData, agent.stateHash);
      try {
        QueueCommunicator.Instance.send(message);
      } catch (Exception ex) {
        log4.Error("haven't been able to send notify", ex);
      }
    }

    public bool sendMeasurements(string measurementsJSON) {
      try {
        // Returns the queue's own result, or false if sending threw.
        return QueueCommunicator.Instance.send(new QueueMessage("measurement", measurementsJSON));
      } catch (Exception ex) {
        log4.Error("haven't been able to send measurement", ex);
      }
      return false;
    }


    /// <summary>
    /// The check runs only in OCC mode; direct mode returns true without sending a request. A fresh
    /// GUID is encrypted with enigma, and the connector must return the plaintext; a mismatch, a
    /// non-200 status or a parse error ends as false. An exception from the post itself is outside
    /// the try and propagates.
    /// </summary>
    public bool checkSecretKey() {
      if (isOccConnector) {
        string random = Guid.NewGuid().ToString();
        string enrypted = this.enigma.encrypt(random);
        // An unregistered container uses the literal path segment "empty".
        string containerId = string.IsNullOrEmpty(props.ContainerId) ? "empty" : props.ContainerId;
        Dictionary<string, object> d = new Dictionary<string, object>();
        d.Add("secret", enrypted);
        IRestResult res = dispatcher.post(urls.Config, string.Format("/2/container/{0}/validateSecret", containerId), d);
        try {
          if (isSuccessfull(res) && ((string)res.Json["secret"]) == random) {
            return true;
          } else {
            throw new Exception(String.Format("secret {0} does not match result {1}", random, res.Json["secret"]));
          }
        } catch (Exception ex) {
          log4.Error("have not been able to validate secrets with occ connector", ex);
          return false;
        }
      }
      return true;
    }


    /// <summary>
    /// Only OCC mode performs this lookup; direct mode and a failed request both return an empty
    /// string, which the log message treats as running without a filedepot.
    /// </summary>
    public string findFiledepot() {
      if (isOccConnector) {
        IRestResult res = dispatcher.get(urls.Config, string.Format("/2/container/{0}/filedepot", props.ContainerId));
        if (isSuccessfull(res)) {
          return (string)res.Json["data"];
        } else {
          log4.Error("have not been able to request filedepot. will continue without filedepot.");
          return string.Empty;
        }

      }
      return string.Empty;
    }

    /// <summary>
    /// Works like findFiledepot: only OCC mode asks, and an empty string means running without a
    /// proxy.
    /// </summary>
    public string getProxyData() {
      if (isOccConnector) {
        IRestResult res = dispatcher.get(urls.Config, string.Format("/2/container/{0}/proxydata", props.ContainerId));
        if (isSuccessfull(res)) {
          return (string)res.Json["data"];
        } else {
          log4.Error("have not been able to request proxydata. will continue without proxy.");
          return string.Empty;
        }

      }
      return string.Empty;
    }

    public bool managesPushConnection() {
      return true;
    }

    public bool sendHeartbeat() {
      // OCC mode posts with no body and returns the response's success flag, with a missing or
      // null flag read as false; direct mode delegates and returns true whatever happens there.
      if (isOccConnector) {
        IRestResult res = dispatcher.post(urls.Config, string.Format("/2/container/{0}/heartbeat", props.ContainerId), null);
        bool success = (bool?)res.Json["success"] ?? false;
        return success;
      } else {
        this.occCommunicator.sendHeartbeat(props.ContainerId);
      }
      return true;
    }

    /// <summary>
    /// Turns req.content into an array of key/value objects, e.g. content {"a":"1"} becomes
    /// [{"key":"a","value":"1"}], and adds the credentials, timeout and target url beside it.
    /// </summary>
    private Dictionary<string, object> prepareHttpMessageData(HttpRequest req) {
      Dictionary<string, object> d = new Dictionary<string, object>();
      JArray contents = new JArray();
      foreach (string key in req.content.Keys) {
        JObject jcontent = new JObject();
        jcontent.Add(new JProperty("key", key));
        jcontent.Add(new JProperty("value", req.content[key]));
        contents.Add(jcontent);
      }
      d.Add("content", contents);
      d.Add("user", req.reqUser);
      d.Add("password", req.reqPassword);
      d.Add("timeout", req.timeout);
      d.Add("url", req.url);
      return d;
    }

    /// <summary>
    /// OCC mode hands the request to the connector and returns its response field, or an empty
    /// string on failure; otherwise the request is sent from this machine.
    /// </summary>
    public string sendHttpMessage(HttpRequest req) {
      if (isOccConnector) {
        Dictionary<string, object> d = this.prepareHttpMessageData(req);
        IRestResult res = dispatcher.post(urls.Config, string.Format("/2/container/{0}/httpmessage", props.ContainerId), d);
        if (isSuccessfull(res)) {
          return (string)res.Json["response"];
        } else {
          log4.Error("have not been able to submit http message");
          return string.Empty;
        }
      }
      return req.send();
    }


    public string sendOCCMessage(HttpRequest req) {
      if (isOccConnector) {
        Dictionary<string, object> d = this.prepareHttpMessageData(req);
        IRestResult res = dispatcher.post(urls.Config, string.Format("/2/container/{0}/occmessage", props.ContainerId), d);
        if (isSuccessfull(res)) {
          return (string)res.Json["response"];
        } else {
          log4.Error("have not been able to submit http message");
          return string.Empty;
        }
      }
      // Before sending directly, calls req.prependUrl with the config base URL, which
      // sendHttpMessage does not do.
      req.prependUrl(urls.Config);
      return req.send();
    }


    /// <summary>
    /// Convert every kind of REST to an occc rest
    /// </summary>
    private IRestResult restToOccc(string method, string url, Dictionary<string, object> payload) {
      // Wraps the method, target url and payload in an envelope that is posted to the container's
      // restmessage endpoint.
      var d = new Dictionary<string, object> {
        { "method", method },
        { "url", url },
        { "payload", payload} };
      var res = dispatcher.post(urls.Config, string.Format("/2/container/{0}/restmessage", props.ContainerId), d);
      // The relayed status arrives as a string and is parsed with Enum.Parse, which accepts names
      // such as "NotFound" or numbers such as "404"; a missing statusCode makes Enum.Parse throw
      // to the caller.
      if (res.IsOK) {
        return new RestResult(
            (string)res.Json["body"],
            (HttpStatusCode)Enum.Parse(typeof(HttpStatusCode),
                                       (string)res.Json["statusCode"]));
      }
      log4.ErrorFormat("Rest {0} to {1} failed", method, url);
      // A connector failure becomes a synthetic 502 BadGateway, so the caller gets an ordinary
      // failed result instead of an exception.
      return new RestResult(
          httpStatus: HttpStatusCode.BadGateway,
          statusDescription: "call to occ connector failed");
    }


    /// <summary>
    /// Convert every kind of REST to an occc rest
    /// </summary>
    private IRestResult restToOccc(string method, string url, object payload) {
      // Builds the same envelope for payloads that are not a string/object dictionary; a
      // Dictionary argument binds to the overload above.
      var d = new Dictionary<string, object> {
        { "method", method },
        { "url", url },
        { "payload", payload} };
      var res = dispatcher.post(urls.Config, string.Format("/2/container/{0}/restmessage", props.ContainerId), d);
      if (res.IsOK) {
        return new RestResult(
            (string)res.Json["body"],
            (HttpStatusCode)Enum.Parse(typeof(HttpStatusCode),
                                       (string)res.Json["statusCode"]));
      }
      log4.ErrorFormat("Rest {0} to {1} failed", method, url);
      return new RestResult(
          httpStatus: HttpStatusCode.BadGateway,
          statusDescription: "call to occ connector failed");
    }


    /// <summary>
    /// OCC mode downloads from the connector itself, and direct mode first probes the configured
    /// update hosts. The method returns true or throws: any failure, exhausted retries included, is
    /// logged and rethrown as a generic exception.
    /// </summary>
    public bool startUpdate(int version) {
      try {
        string downloadHost = urls.Config;
        if (!isOccConnector) {
          downloadHost = findDownloadHost(props.UpdateDownloadHosts, urls.Config);
        }
        string updateHost = NetworkTools.combineUrl(downloadHost, "update");

        // The updater executable and its config go to the root path and the versioned zip goes to
        // the update path; e.g. version 42 fetches QuaneVexUpdate_42.zip.
        string rootPath = PathTools.getRootPath();
        string updatePath = PathTools.getUpdatePath();

        // create update directory if it is not exist. 
        if (!Directory.Exists(updatePath)) {
          Directory.CreateDirectory(updatePath);
        }

        //Downlaod updater and updater config (for logging)
        downloadFile(NetworkTools.combineUrl(updateHost, Constants.EXECUTABLE_UPDATER_NAME),
                     Path.Combine(rootPath, Constants.EXECUTABLE_UPDATER_NAME));

        downloadFile(NetworkTools.combineUrl(updateHost, Constants.EXECUTABLE_UPDATER_NAME + ".config"),
                     Path.Combine(rootPath, Constants.EXECUTABLE_UPDATER_NAME + ".config"));

        //Download update zip file.
        downloadFile(NetworkTools.combineUrl(updateHost, "QuaneVexUpdate_" + version + ".zip"),
                         Path.Combine(updatePath, "QuaneVexUpdate_" + version + ".zip"));

        return true;
      } catch (Exception ex) {
        log4.Error(ex);
        throw new Exception("Can't download update. Please contact the support");
      }
    }

    /// <summary>
    /// Tries the hosts in array order and returns the first whose validTarget probe answers OK; an
    /// empty array or no responding host falls back to defaultHost. A probe that throws ends the
    /// search and lands in startUpdate's catch.
    /// </summary>
    private string findDownloadHost(string[] hosts, string defaultHost) {
      foreach (string host in hosts) {
        IRestResult result = dispatcher.get(host, "/update/validTarget");
        if (result.IsOK) {
          return host;
        }
      }
      return defaultHost;
    }

    /// <summary>
    /// Blocks the calling thread and sleeps 5 seconds between attempts; it returns true or throws
    /// once tryDownloadFile gives up.
    /// </summary>
    private bool downloadFile(string url, string saveto) {
      int tries = 0;
      while (!tryDownloadFile(url, saveto, ref tries)) {
        Thread.Sleep(5000);
      }
      return true;
    }

    /// <summary>
    /// tries counts failures and is carried across attempts through ref. Trace: failures one to
    /// four raise it from 0 to 4, and the fifth failure sees 4 &gt; 3 and throws, so there are at
    /// most five attempts with four 5-second waits.
    /// </summary>
    private bool tryDownloadFile(string url, string saveto, ref int tries) {
      try {
        System.Net.WebClient client = new System.Net.WebClient();
        // A fresh GUID as the query string makes every attempt request a distinct URL.
        client.DownloadFile(url + "?" + Guid.NewGuid().ToString(), saveto);
        log4.InfoFormat("downloaded {0} to {1}", url, saveto);
        return true;
      } catch (Exception ex) {
        log4.ErrorFormat("failed download {0} to {1}", url, saveto);
        log4.Error(ex);
        if (tries > 3) {
          throw new Exception("Can't download update file. Too many retries");
        } else {
          tries++;
        }
      }
      return false;
    }



    public void uploadAgentShadows(JArray shadows) {
      // A failed upload is only logged; the caller is not told.
      if (!this.occCommunicator.uploadShadows(props.ContainerId, shadows.ToString())) {
        log4.Error("have not been able to upload shadows");
      }
    }

    public bool updateInventory(JObject data, bool isChangeset) {
      // Goes through OccCommunicator in both modes and passes isChangeset on unchanged.
      return this.occCommunicator.uploadInventory(this.props.ContainerId, data, isChangeset);
    }


    #region REST Functions

    /// <summary>
    /// In OCC mode each REST helper relays through the connector. Otherwise prepare resolves url
    /// against the config base into a base url, a path and whether to add credentials, and the
    /// shared dispatcher sends the request.
    /// </summary>
    public IRestResult restPost(string url, Dictionary<string, object> payload) {
      if (isOccConnector) return restToOccc("POST", url, payload);
      RestConfig config = RemoteRestCallPreparator.prepare(url, urls.Config, urls.Config);
      return dispatcher.post(config.url, config.path, payload, config.addCredentials);
    }

    public IRestResult restPut(string url, Dictionary<string, object> payload) {
      if (isOccConnector) return restToOccc("PUT", url, payload);
      RestConfig config = RemoteRestCallPreparator.prepare(url, urls.Config, urls.Config);
      return dispatcher.put(config.url, config.path, payload, config.addCredentials);
    }

    public IRestResult restGet(string url, Dictionary<string, object> payload) {
      if (isOccConnector) return restToOccc("GET", url, payload);
      RestConfig config = RemoteRestCallPreparator.prepare(url, urls.Config, urls.Config);
      return dispatcher.get(config.url, config.path, payload, config.addCredentials);
    }

    /// <summary>
    /// The object overloads mirror the dictionary ones for payloads of any type.
    /// </summary>
    public IRestResult restPost(string url, object data) {
      if (isOccConnector) return restToOccc("POST", url, data);
      RestConfig config = RemoteRestCallPreparator.prepare(url, urls.Config, urls.Config);
      return dispatcher.post(config.url, config.path, data, config.addCredentials);
    }

    public IRestResult restPut(string url, object data) {
      if (isOccConnector) return restToOccc("PUT", url, data);
      RestConfig config = RemoteRestCallPreparator.prepare(url, urls.Config, urls.Config);
      return dispatcher.put(config.url, config.path, data, config.addCredentials);
    }

    public IRestResult restGet(string url, object data) {
      if (isOccConnector) return restToOccc("GET", url, data);
      RestConfig config = RemoteRestCallPreparator.prepare(url, urls.Config, urls.Config);
      return dispatcher.get(config.url, config.path, data, config.addCredentials);
    }
    #endregion
  }
}
