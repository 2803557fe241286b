/*
 * Checks the health of a MailStore server and reports it as an agent result. execute reads the
 * agent's parameters, picks the SPE or standard branch from "isSPE", and applies defaults to each
 * threshold. It then passes them to MailStoreHealthFuncs, which fills in the Result, and adds a
 * "summary" value that copies the final state. getRemoteData lists SPE instances through
 * MailStoreHelper. getConfigurations offers a configuration only when MailStore is found on the
 * local machine. The remaining classes hold status, job, certificate and event data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Permissions;

using System.Management;
using System.ServiceProcess;
using System.Web;

using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.MailStoreHealthAgent
{
  /// <summary>
  /// Holds a status version, status code and token. The version starts at -1 and both strings start
  /// empty, so a value that was never set can be told apart from a real one.
  /// </summary>
  class APIStatus
  {
    private int statusVersion = -1;
    public int StatusVersion
    {
      get { return this.statusVersion; }
      set { this.statusVersion = value; }
    }

    private string statusCode = "";
    public string StatusCode
    {
      get { return this.statusCode; }
      set { this.statusCode = value; }
    }

    private string token = "";
    public string Token
    {
      get { return this.token; }
      set { this.token = value; }
    }
  }

  /// <summary>
  /// Describes one internal job result. All four fields are public strings that start empty, and
  /// the completion time is kept as text rather than as a DateTime.
  /// </summary>
  public class InternalJob
  {
    public string jobResultId = String.Empty;
    public string action = String.Empty;
    public string result = String.Empty;
    public string completeTime = String.Empty;
  }

  /// <summary>
  /// Describes one archive run: who ran it, which profile, the result, how many items were
  /// archived, and on which machine. Times are kept as strings, and itemsArchived starts at 0.
  /// </summary>
  public class ArchiveJob
  {
    public string id = String.Empty;
    public string userName = String.Empty;
    public string profileId = String.Empty;
    public string profileName = String.Empty;
    public string result = String.Empty;
    public int itemsArchived = 0;
    public string startTime = String.Empty;
    public string completeTime = String.Empty;
    public string machineName = String.Empty;
  }

  /// <summary>
  /// Outer shape of a certificate entry: an ID, a type, a description, and the nested settings that
  /// carry the thumbprint and expiration date.
  /// </summary>
  public class MailStoreCertificateRootObject
  {
    public int ID { get; set; }
    public string Type { get; set; }
    public string Description { get; set; }
    public MailStoreCertificateSettings Settings { get; set; }
  }

  public class MailStoreCertificateSettings
  {
    public string ApplicationId { get; set; }
    public string TenantId { get; set; }
    public string CertificateThumbprint { get; set; }
    public DateTime CertificateExpirationDate { get; set; }
  }

  /// <summary>
  /// Reduced certificate view that keeps only the description, the expiration date and a flag
  /// saying whether the certificate is still valid.
  /// </summary>
  public class MailStoreCertificate
  {
    public string Description { get; set; }
    public bool IsNotExpired { get; set; }
    public DateTime CertificateExpirationDate { get; set; }
  }

  /// <summary>
  /// Exception that carries a MailStoreError reason alongside the message. The constructor always
  /// sets the reason, so the Unknown initializer is replaced at construction; the reason can still
  /// be changed later through the setter.
  /// </summary>
  [Serializable()]
  public class MailStoreException : System.Exception
  {
    private MailStoreError errorReason = MailStoreError.Unknown;
    public MailStoreException(string message, MailStoreError errorReason)
      : base(message)
    {
      ErrorReason = errorReason;
    }
    public MailStoreError ErrorReason { get { return errorReason; } set { errorReason = value; } }
  }

  /// <summary>
  /// Registers the class as an agent under a fixed identifier. Parameter, isParameterEmpty, Guid
  /// and AgentType, used below, come from GenericAgent.
  /// </summary>
  [AgentAttribute("MailStoreHealthAgent", "AC7625BA-A401-44e6-AAA2-2840DAD6D5B5", true, Author = "John Doe", Version = "1.0.420.0", CreateDate = "13.08.2013", Category = "Network")]
  public class MailStoreHealthAgent : QuaneVex.Agent.Generics.GenericAgent
  {
    /// <summary>
    /// Created once per agent object, so every execute call on the same agent reuses this instance.
    /// </summary>
    MailStoreHealthFuncs funcs = new MailStoreHealthFuncs();

    private static readonly ILog log4 = LogManager.GetLogger(typeof(MailStoreHealthAgent));

    /// <summary>
    /// Builds the result for one run. Bad input for port, maxFailedArchiveCount, or (standard
    /// branch) maxDaysLeftLicense, ignoreLicenseUserLimit or checkConnectionPorts throws from a
    /// Parse call. The branch catch turns that into state Unknown with an "unknownInitErr" value.
    /// Optional values read with TryParse instead silently take 0 or false when the text cannot be
    /// parsed.
    /// </summary>
    public override Result execute()
    {
      Result r = null;

      Boolean isSPE = false;

      try
      {
        // Any non-empty "isSPE" value other than "false" selects the SPE branch. If the lookup throws,
        // the flag stays false and the standard branch runs.
        if (!isParameterEmpty("isSPE"))
        {
          isSPE = !String.Equals(Parameter["isSPE"].Trim(), "false", StringComparison.OrdinalIgnoreCase);
        }
      }
      catch (Exception e)
      {

      }

      if (isSPE)
      {
        // The result is created before the argument check so that the ConfigError return has an
        // object to carry its state.
        r = new Result("main", 101, Guid);
        // Returns early when username, password or instanceID is empty. This early return skips
        // the "summary" value added at the end.
        if (no_args_spe())
        {
          r.State = ResultState.ConfigError;
          return r;
        }
        try
        {
          string username = String.Empty;
          string password = String.Empty;
          string instanceIDname = String.Empty;

          // Default port for the SPE branch; the standard branch uses 8463 instead.
          int port = 8474;
          int maxFailedArchiveCount = 3; // default value
          double maxDaysWithoutAJob = -1; // disabled

          username = Parameter["username"];
          password = Parameter["password"];
          instanceIDname = Parameter["instanceID"];

          // Int32.Parse throws on text that is not a number; that exception is handled by the
          // catch around the whole branch, not by a local one.
          if (!isParameterEmpty("port")) port = Int32.Parse(Parameter["port"]);

          if (!isParameterEmpty("maxFailedArchiveCount")) maxFailedArchiveCount = int.Parse(Parameter["maxFailedArchiveCount"]);

          try
          {
            if (!isParameterEmpty("maxDaysWithoutAJob"))
            {
              string dDbl = Parameter["maxDaysWithoutAJob"];
              // Accepts a comma as the decimal separator: "1,5" becomes "1.5", which the invariant
              // culture reads as 1.5 days.
              if (dDbl.Contains(","))
              {
                dDbl = dDbl.Replace(",", ".");
              }
              // If parsing fails, TryParse sets the value to 0 rather than keeping -1. For
              // example, "abc" gives 0, not the disabled value.
              double.TryParse(dDbl, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutAJob);
            }
          }
          catch (Exception ex) { }
          
          int timeToCheckJobs = 24;
          try
          {
            if (!this.isParameterEmpty("timeToCheckJobs"))
            {
              // In this branch the job window is parsed as an integer, and unparseable text gives
              // 0 hours. The standard branch passes the same setting on as an unparsed string.
              int.TryParse(Parameter["timeToCheckJobs"], out timeToCheckJobs);
            }
          }
          catch (Exception ex) { }

          Boolean ignoreOffice365Backups = false;
          try
          {
            if (!isParameterEmpty("ignoreOffice365Jobs"))
            {
              bool.TryParse(Parameter["ignoreOffice365Jobs"], out ignoreOffice365Backups);
            }
          }
          catch (Exception ex) { }

          Boolean ignoreWarningEvent = false;
          try
          {
            if (!isParameterEmpty("ignoreWarnings"))
            {
              bool.TryParse(Parameter["ignoreWarnings"], out ignoreWarningEvent);
            }
          }
          catch (Exception ex) { }

          Boolean monitorInternalJobs = false;
          try
          {
            if (!isParameterEmpty("monitorInternalJobs"))
            {
              bool.TryParse(Parameter["monitorInternalJobs"], out monitorInternalJobs);
            }
          }
          catch (Exception ex) { }

          Boolean includeManualJobs = false;
          try
          {
            if (!isParameterEmpty("includeManualJobs"))
            {
              bool.TryParse(Parameter["includeManualJobs"], out includeManualJobs);
            }
          }
          catch (Exception ex) { }

          int timeToCheckEvents = 24;
          try
          {
            if (!this.isParameterEmpty("timeToCheckEvents"))
            {
              int.TryParse(Parameter["timeToCheckEvents"], out timeToCheckEvents);
            }
          }
          catch (Exception ex) { }

          Boolean ignoreSPEInstanceAndMail = false;
          try
          {
            if (!isParameterEmpty("ignoreSPEInstanceAndMail"))
            {
              bool.TryParse(Parameter["ignoreSPEInstanceAndMail"], out ignoreSPEInstanceAndMail);
            }
          }
          catch (Exception ex) { }

          // Defaults to -1 here, while the standard branch defaults to 5 days.
          int maxDaysLeftCertificate = -1;
          try
          {
            if (!isParameterEmpty("maxDaysLeftCertificate"))
            {
              int.TryParse(Parameter["maxDaysLeftCertificate"], out maxDaysLeftCertificate);
            }
          }
          catch (Exception ex) { }

          int minArchivedMessages = -1;
          try
          {
            if (!isParameterEmpty("minArchivedMessages"))
            {
              int.TryParse(Parameter["minArchivedMessages"], out minArchivedMessages);
            }
          }
          catch (Exception ex) { }

          // The current result is passed in and replaced by the returned one. If the call throws,
          // the assignment never happens, and the catch below updates the original object.
          r = funcs.getMailStoreSPEHealth(username, password, instanceIDname, port, maxFailedArchiveCount, maxDaysWithoutAJob, timeToCheckJobs, ignoreOffice365Backups, ignoreWarningEvent, includeManualJobs, monitorInternalJobs, timeToCheckEvents, ignoreSPEInstanceAndMail, maxDaysLeftCertificate, minArchivedMessages, r);
        }
        catch (Exception e)
        {
          // Any exception in this branch, whether from parameter parsing or from the health query,
          // ends up here and is reported as Unknown.
          log4.Error("MailStore SPE Health, execute", e);
          r.State = ResultState.Unknown;
          r.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
          r.Message = "Could not read status from MailStore SPE!";
        }
      }
      else
      {
        r = new Result("main", 101, Guid);
        if (no_args())
        {
          r.State = ResultState.ConfigError;
          return r;
        }
        try
        {
          string username = String.Empty;
          string password = String.Empty;

          // Default port for the standard branch, which differs from the 8474 used for SPE and for
          // getRemoteData.
          int port = 8463;
          int maxDaysLeftLicense = 30; // default value
          int maxFailedArchiveCount = 3; // default value
          double maxDaysWithoutAJob = -1; // disabled

          username = Parameter["username"];
          password = Parameter["password"];

          Boolean ignoreLicenseUserLimit = false;

          if (!isParameterEmpty("port")) port = Int32.Parse(Parameter["port"]);

          if (!isParameterEmpty("maxDaysLeftLicense")) maxDaysLeftLicense = int.Parse(Parameter["maxDaysLeftLicense"]);

          int maxLicenseSeatUsed = -1;
          try
          {
            if (!isParameterEmpty("maxLicenseSeatUsed")) int.TryParse(Parameter["maxLicenseSeatUsed"], out maxLicenseSeatUsed);
          }
          catch (Exception ex) { }

          if (!isParameterEmpty("maxFailedArchiveCount")) maxFailedArchiveCount = int.Parse(Parameter["maxFailedArchiveCount"]);

          // Boolean.Parse accepts only "true" or "false", ignoring case and surrounding
          // whitespace. Any other text throws and sends the whole run to the Unknown catch below.
          if (!isParameterEmpty("ignoreLicenseUserLimit")) ignoreLicenseUserLimit = Boolean.Parse(Parameter["ignoreLicenseUserLimit"]);
        
          Boolean checkConnectionPorts = false;

          if (!isParameterEmpty("checkConnectionPorts")) checkConnectionPorts = Boolean.Parse(Parameter["checkConnectionPorts"]);

          try
          {
            if (!isParameterEmpty("maxDaysWithoutAJob"))
            {
              string dDbl = Parameter["maxDaysWithoutAJob"];
              if (dDbl.Contains(","))
              {
                dDbl = dDbl.Replace(",", ".");
              }
              double.TryParse(dDbl, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutAJob);
            }
          }
          catch (Exception ex) { }
          
          // Kept as a string, unlike the SPE branch, and passed to getMailStoreHealthV2 exactly as
          // the parameter text was given.
          string timeToCheckJobs = "24";
          try
          {
            if (!isParameterEmpty("timeToCheckJobs"))
            {
              timeToCheckJobs = Parameter["timeToCheckJobs"];
            }
          }
          catch (Exception ex) { }
          
          Boolean ignoreOffice365Backups = false;
          try
          {
            if (!isParameterEmpty("ignoreOffice365Jobs"))
            {
              bool.TryParse(Parameter["ignoreOffice365Jobs"], out ignoreOffice365Backups);
            }
          }
          catch (Exception ex) { }

          Boolean ignoreWarningEvent = false;
          try
          {
            if (!isParameterEmpty("ignoreWarnings"))
            {
              bool.TryParse(Parameter["ignoreWarnings"], out ignoreWarningEvent);
            }
          }
          catch (Exception ex) { }

          Boolean includeManualJobs = false;
          try
          {
            if (!isParameterEmpty("includeManualJobs"))
            {
              bool.TryParse(Parameter["includeManualJobs"], out includeManualJobs);
            }
          }
          catch (Exception ex) { }

          Boolean monitorInternalJobs = false;
          try
          {
            if (!isParameterEmpty("monitorInternalJobs"))
            {
              bool.TryParse(Parameter["monitorInternalJobs"], out monitorInternalJobs);
            }
          }
          catch (Exception ex) { }

          int timeToCheckEvents = 24;
          try
          {
            if (!this.isParameterEmpty("timeToCheckEvents"))
            {
              int.TryParse(Parameter["timeToCheckEvents"], out timeToCheckEvents);
            }
          }
          catch (Exception ex) { }

          int maxDaysLeftCertificate = 5;
          try
          {
            if (!isParameterEmpty("maxDaysLeftCertificate"))
            {
              int.TryParse(Parameter["maxDaysLeftCertificate"], out maxDaysLeftCertificate);
            }
          }
          catch (Exception ex) { }

          int minArchivedMessages = -1;
          try
          {
            if (!isParameterEmpty("minArchivedMessages"))
            {
              int.TryParse(Parameter["minArchivedMessages"], out minArchivedMessages);
            }
          }
          catch (Exception ex) { }

          r = funcs.getMailStoreHealthV2(username, password, port, maxDaysLeftLicense, maxFailedArchiveCount, ignoreLicenseUserLimit, checkConnectionPorts, maxDaysWithoutAJob, timeToCheckJobs, ignoreOffice365Backups, ignoreWarningEvent, includeManualJobs, monitorInternalJobs, maxLicenseSeatUsed, timeToCheckEvents, maxDaysLeftCertificate, minArchivedMessages, r);
        }
        catch (Exception e)
        {
          log4.Error("MailStore Health, execute", e);
          r.State = ResultState.Unknown;
          r.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
          r.Message = "Could not read status from MailStore!";
        }
      }

      // Runs after both branches, so "summary" mirrors whatever state the health call or the catch
      // left behind. The early ConfigError returns never reach this point.
      ResultValue v = new ResultValue(r.State);
      r.addValue("summary", v);

      log4.Debug("JSON: " + r.ToString());

      return r;
    }

    /// <summary>
    /// Returns true when username or password is empty; the standard branch and getRemoteData both
    /// depend on it.
    /// </summary>
    private bool no_args()
    {

      if (isParameterEmpty("username") || isParameterEmpty("password"))
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Same check as no_args, but also requires instanceID, which the SPE health query needs.
    /// </summary>
    private bool no_args_spe()
    {
      if (isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("instanceID"))
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns every SPE instance with its status for the caller to choose from. The information
    /// argument is not read. Errors, including a bad port value, come back through setError instead
    /// of being thrown.
    /// </summary>
    public override RemoteData getRemoteData(string information)
    {
      RemoteData r = new RemoteData();
      try
      {
        // Uses no_args rather than no_args_spe, because an instance ID cannot be required before
        // the instances have been listed.
        if (no_args())
        {
          r.setError("Please fill out all the required parameters!");
          return r;
        }

        string username = Parameter["username"];
        string password = Parameter["password"];

        // Uses the SPE default port, since this method only queries SPE instances.
        int port = 8474;
        if (!isParameterEmpty("port")) port = Int32.Parse(Parameter["port"]);

        // Passes an empty instance name, because no instance has been chosen yet at this point.
        MailStoreHelper msHelp = new MailStoreHelper(username, password, "", port, true);

        List<MailStoreInstance> instances = msHelp.getMailStoreSPEInstances();

        // An empty list is reported as an error instead of returning empty data.
        if (instances.Count == 0)
        {
          r.setError("No instances found!");
          return r;
        }

        foreach (MailStoreInstance instance in instances)
        {
          // Each instance is keyed by its ID. If two instances share an ID, how the key clash is
          // handled is up to RemoteData.addValue.
          r.addValue(instance.instanceID, instance.status);
        }
      }
      catch (Exception e)
      {
        // Logged at Debug level only; the caller sees the exception message prefixed with "SPE
        // Error: ".
        log4.Debug("MailStore SPE , getInstances", e);
        r.setError("SPE Error: " + e.Message);
      }
      return r;
    }

    /// <summary>
    /// Returns an empty list when MailStore is not installed locally or when the check throws.
    /// Otherwise it returns a single configuration.
    /// </summary>
    public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
    {
      List<QuaneVex.Agent.AgentConfiguration> list = new List<QuaneVex.Agent.AgentConfiguration>();

      try
      {
        MailStoreHelper msHelp = new MailStoreHelper();
        if (msHelp.isLocalMailStoreInstalled())
        {
          Agent.AgentConfiguration c = new Agent.AgentConfiguration(this.AgentType, "MailStore Health", 30);

          list.Add(c);
        }
      }
      catch (Exception e)
      {
        log4.Debug("MailStore, isInstallable", e);
      }

      return list;
    }
  }

  /// <summary>
  /// Plain holder for one event: when it occurred, its text and its severity, all stored as
  /// strings.
  /// </summary>
  public class EventData
  {
    private string occured;
    public string Occured
    {
      get { return occured; }
      set { occured = value; }
    }

    private string text;
    public string Text
    {
      get { return text; }
      set { text = value; }
    }

    private string severity;
    public string Severity
    {
      get { return severity; }
      set { severity = value; }
    }
  }
}
