/*
 * Checks whether a chosen antivirus product is current and has its scan engine running, using the
 * product entries Windows Security Center exposes through WMI, and reports the outcome as an agent
 * Result. execute reads the antivirProduct and maxHours parameters and hands the product name to
 * AntiVirusFuncs.getAntiVirusResult. That method rejects non-workstation systems, asks
 * SecurityCenter which WMI namespace holds products, loads the list and fills the Result with
 * values and a message. SecurityCenter turns each AntiVirusProduct WMI object into an
 * AntiVirusObject, whose constructor decodes the raw productstate number into the up-to-date and
 * scan-engine flags. getConfigurations and getRemoteData reuse the same lookup to offer one
 * configuration per installed product and to list every product with its state text. Most failures
 * are logged and turned into Error states or error texts rather than propagated.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.DataTypes.Agents;
namespace QuaneVex.Agents.AntivirusCheckAgent {
/// <summary>
/// Marks the class as an agent with a name, an identifier string and metadata properties; the class
/// derives from GenericAgent and supplies the execute, getRemoteData and getConfigurations
/// overrides.
/// </summary>
[AgentAttribute("AntivirusCheckAgent", "C0340EC8-D344-4bb6-8E61-625ED3D23FD1", true, Author = "Alex Sample", Version = "1.0", CreateDate = "17.1.2010", Category = "Operating System")]
public class AntivirusCheckAgent: QuaneVex.Agent.Generics.GenericAgent {
                /// <summary>
                /// Product display name taken from the antivirProduct parameter; it must equal an
                /// AntiVirusObject.Name exactly, case included, for the check to find the product.
                /// </summary>
                private string chosenProduct;
                /// <summary>
                /// Entry point of a check run. It returns Warning with no values when
                /// antivirProduct is missing. Otherwise the result comes from AntiVirusFuncs, and a
                /// final summary value mirroring the result's state is appended.
                /// </summary>
                public override  DataTypes. Agents. Result execute() {
                                  DataTypes.Agents.Result result = new DataTypes.Agents.Result("main", 100, base.Guid);
                                log4.Debug("Starting REBUILD version of agent...");
                                  // The early return also skips the summary value, so a run
                                  // without a product parameter yields a bare Warning result.
                                  if (no_arguments()) {
                                            result.State = DataTypes.Agents.ResultState.Warning;
                                            return result;
                                  }

                  // The parameter reads and the whole product check share one handler, so an
                  // exception from any of them ends in an Error result instead of leaving execute.
                  try {
                    chosenProduct = Parameter["antivirProduct"];
                    // An empty maxHours falls back to 8; a non-numeric value leaves maxHours at 0,
                    // because int.TryParse writes 0 to its out argument when parsing fails.
                    if (isParameterEmpty("maxHours")) {
                                      maxHours = 8;
                    } else {
                                      int.TryParse(Parameter["maxHours"], out maxHours);
                    }

                    // getAntiVirusResult fills in the same Result it receives and returns it, so
                    // anything added to result before the call is kept.
                    result = funcs.getAntiVirusResult(chosenProduct, result);

                  } catch (Exception ex) {
                      // Reached for exceptions from the parameter reads or from whatever escapes
                      // getAntiVirusResult, which catches most of its own errors. The result is
                      // forced to Error with an unknownInitErr value.
                      log4.Error("AntiVirus , execute", ex);
                      result.addValue("unknownInitErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                      result.Message = "Could not initialize AntiVirus check!!";
                      result.State = DataTypes.Agents.ResultState.Error;
                  }

                  // The summary value is added after both paths so it reflects the final state,
                  // including an Error set in the catch above.
                  DataTypes.Agents.ResultValue val = new DataTypes.Agents.ResultValue(result.State);
                  result.addValue("summary",val );
                                return result;
                }

  /// <summary>
  /// Lists every product Security Center reports, keyed by display name, with GetStateString text
  /// such as "up to date, inactive". A missing namespace, an empty list and any exception all end
  /// in the same error text. A null list from a failed query throws on avs.Count and lands in the
  /// catch.
  /// </summary>
  public override  DataTypes.Agents.RemoteData getRemoteData(string information) {
                  DataTypes.Agents.RemoteData data = new DataTypes.Agents.RemoteData();
                  try {
                                  // NOT_FOUND is answered directly, without a second product
                                  // query.
                                  SecurityCenterVersion vers = SecurityCenter.DetermineSecurityCenter();
                                if (vers != SecurityCenterVersion.NOT_FOUND) {
                                    List < AntiVirusObject > avs = SecurityCenter.GetAllAVsFromWMIList(vers);
                                    if (avs.Count == 0) {
                                            data.setError("No AntiVirus Product found");
                                    } else {
                                            foreach (AntiVirusObject obj in avs) {
                                                    data.addValue(obj.Name, obj.GetStateString());
                                            }
                                    }
                                  } else {
                                                data.setError("No AntiVirus Product found");
                                  }
                  } catch (Exception ex) {
                                  log4.Error("AntiVirus getRemoteData", ex);
                                  data.setError("No AntiVirus Product found");
                  }

                  return data;
  }

  /// <summary>
  /// Offers one configuration per installed product, named after it and carrying antivirProduct set
  /// to its display name. Returns an empty list when no namespace has products or when the lookup
  /// throws, including the case of a null list from a failed query.
  /// </summary>
  public override  List < AgentConfiguration > getConfigurations(List < object > virtualSettings) {
                  List<AgentConfiguration> configurations = new List<AgentConfiguration>();
                  try {
                                  SecurityCenterVersion vers = SecurityCenter.DetermineSecurityCenter();
                                  if (vers != SecurityCenterVersion.NOT_FOUND) {
                                                  List<AntiVirusObject> avs = SecurityCenter.GetAllAVsFromWMIList(vers);
                                                  foreach (AntiVirusObject obj in avs) {
                                                      DataTypes.Agents.AgentSetting setting = new DataTypes.Agents.AgentSetting("antivirProduct", obj.Name);
                                                      AgentConfiguration config = new AgentConfiguration(base.AgentType, obj.Name, 5);
                                                      // Copying key and value from the AgentSetting stores
                                                      // antivirProduct, the same key that execute and
                                                      // no_arguments read.
                                                      config.Settings.Add(setting.key, setting.value);
                                                      configurations.Add(config);
                                                  }
                                  }
                  } catch (Exception ex) {
                      log4.Error("AntiVirus checkForProduct", ex);
                  }

                  return configurations;
  }

  /// <summary>
  /// Tells whether at least durationInHours have passed since the time stored under
  /// AntivirFailureDate. The first call only stores currentDateTime and returns false. Later calls
  /// compare without overwriting it, so the stored time stays the start of the interval. Example: a
  /// time stored 10 hours before currentDateTime with durationInHours 8 gives TotalHours 10, which
  /// is at least 8, so true.
  /// </summary>
  private bool compareDateWithSaved(DateTime currentDateTime, int durationInHours) {
                string SavedDate = readDbColumn("AntivirFailureDate");

                if (SavedDate.Equals(string.Empty)) {
                    // first run, save time and return
                    saveInDB("AntivirFailureDate", currentDateTime.ToString());
                    return false;
                }

                // The stored text was written by DateTime.ToString under the current culture, and
                // Convert.ToDateTime parses with the current culture too, so the round trip
                // depends on the culture staying the same between runs.
                DateTime dt = Convert.ToDateTime(SavedDate);
                TimeSpan ts = currentDateTime - dt;

                // The comparison is inclusive, so exactly durationInHours elapsed already counts.
                // A stored time later than currentDateTime gives negative hours and false.
                if (ts.TotalHours >= durationInHours)
                    return true;

                return false;
  }

  /// <summary>
  /// True when the antivirProduct parameter is empty, which makes execute stop early with a
  /// Warning.
  /// </summary>
  public bool no_arguments() {
                if (isParameterEmpty("antivirProduct")) {
                    return true;
                }

                return false;
  }

  /// <summary>
  /// Default of 8 hours, replaced in execute by the maxHours parameter when one is given.
  /// </summary>
  private int maxHours = 8;
  /// <summary>
  /// One helper per agent instance; AntiVirusFuncs keeps no per-run fields, so reusing it across
  /// execute calls carries nothing over.
  /// </summary>
  private AntiVirusFuncs funcs = new AntiVirusFuncs();
  /// <summary>
  /// Static logger shared by all agent instances; the other classes in this file log under this
  /// same logger type.
  /// </summary>
  private static readonly ILog log4 = LogManager.GetLogger(typeof (AntivirusCheckAgent));
}
}

namespace QuaneVex.Agents.AntivirusCheckAgent {
/// <summary>
/// Runs the product check for execute and offers a standalone product listing.
/// </summary>
internal class AntiVirusFuncs {
  /// <summary>
  /// Builds the check result in stages: a platform check, a product list load, then, only while the
  /// result's State is still Ok, the lookup of chosenProduct and the reading of its two flags. Each
  /// stage adds named values and appends lines to a buffer that becomes result.Message at the end,
  /// so earlier lines survive a later failure. The Result passed in is modified and returned.
  /// </summary>
  public DataTypes.Agents.Result getAntiVirusResult(String chosenProduct, DataTypes.Agents.Result result) {
                  StringBuilder returnString = new StringBuilder();
                  List < AntiVirusObject > avs = null;
                  try {
                  try {
                                // Non-workstation systems are rejected up front. The state becomes
                                // Error and a noworkstation value carries the OS version string,
                                // so the product stage below is skipped.
                                if (!(DetectFunctions.isWorkstation())) {
                                          result.State = DataTypes.Agents.ResultState.Error;
                                          DataTypes.Agents.ResultValue val = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error);
                                          OSInformation info = new OSInformation();
                                            val.addValue("os", info.getOSVersionString(false));
                                          result.addValue("noworkstation", val);
                                            returnString.AppendLine("Only workstation operating systems are supported. You are using : " + info.getOSVersionString(false));
                                } else {
                                                // The value from DetermineSecurityCenter is passed
                                                // along and picks the namespace the list is read
                                                // from. A null list means the query
                                                // failed, not that no product exists.
                                                avs = SecurityCenter.GetAllAVsFromWMIList(SecurityCenter.DetermineSecurityCenter());
                                                // An empty list passes this test and is handled
                                                // below, where no match is found.
                                                if (avs == null) {
                                                                result.State = DataTypes.Agents.ResultState.Error;
                                                                result.addValue("noprodFound", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                                                                returnString.AppendLine("No AntiVirus Product found");
                                                }
                                }
                  } catch (Exception ex) {
                      // Failures while detecting the OS or loading the list end here with an
                      // unknowniniterr value and an Error state.
                      log4.Error("AntiVirus funcs, make initial checks", ex);

                      result.addValue("unknowniniterr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                      returnString.AppendLine("Could not initialize AntiVirus check!!");

                      result.State = DataTypes.Agents.ResultState.Error;
                  }

                  // This gate depends on the State the caller's Result carries in. Any Error set
                  // above also means avs may still be null, and skipping here keeps the loop from
                  // touching it.
                  if (result.State == DataTypes.Agents.ResultState.Ok) {
                                // handle stuff
                                try {
                                                AntiVirusObject myAntiVirus = null;

                                                // Matching uses string.Equals, so it is exact and
                                                // case-sensitive, and the first product with that
                                                // name wins. A product whose Name is null throws
                                                // here and is caught below as unknownError.
                                                foreach (AntiVirusObject av in avs) {
                                                                if (av.Name.Equals(chosenProduct)) {
                                                                                myAntiVirus = av;
                                                                                break;
                                                                }
                                                }

                                                // No match, whether the list was empty or held only
                                                // other names, is an Error with noproductInfo.
                                                if (myAntiVirus == null) {
                                                                result.State = DataTypes.Agents.ResultState.Error;
                                                                returnString.AppendLine("No product information available!");
                                                                result.addValue("noproductInfo", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                                                } else {
                                                                DataTypes.Agents.ResultValue val = null;
                                                                // The avInfo value starts as Ok only when both flags
                                                                // hold. The two checks below also push the overall
                                                                // result to Error for each failed flag.
                                                                if (myAntiVirus.ProductUpToDate && myAntiVirus.ScanEngineActive) {
                                                                                val = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Ok);
                                                                } else {
                                                                                val = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error);
                                                                }

                                                                val.addValue("product", myAntiVirus.Name);
                                                                val.addValue("version", myAntiVirus.ProductVersion);

                                                                returnString.AppendLine("Check on Product " + myAntiVirus.Name);

                                                                // Skipped while ProductVersion still holds its empty
                                                                // default.
                                                                if (myAntiVirus.ProductVersion != string.Empty)
                                                                    returnString.AppendLine("-Product Version is: " + myAntiVirus.ProductVersion);

                                                                // Each flag is recorded twice in the value: as
                                                                // readable text and as a ResultState.
                                                                if (myAntiVirus.ProductUpToDate) {
                                                                                val.addValue("productstatus", "Current");
                                                                                val.addValue("productState", DataTypes.Agents.ResultState.Ok);
                                                                                returnString.AppendLine("-OK: Product is up to date!");
                                                                } else {
                                                                                val.addValue("productstatus", "Out of date");
                                                                                val.addValue("productState", DataTypes.Agents.ResultState.Error);
                                                                                returnString.AppendLine("-Error: Product is out of date!");
                                                                                result.State = DataTypes.Agents.ResultState.Error;
                                                                }

                                                                if (myAntiVirus.ScanEngineActive) {
                                                                                val.addValue("scanstatus", "Active");
                                                                                val.addValue("scanState", DataTypes.Agents.ResultState.Ok);
                                                                                returnString.AppendLine("-OK: Scan Engine is active!");
                                                                } else {
                                                                                val.addValue("scanstatus", "Disabled");
                                                                                val.addValue("scanState", DataTypes.Agents.ResultState.Error);
                                                                                returnString.AppendLine("-Error: Scan Engine is disabled!");
                                                                                result.State = DataTypes.Agents.ResultState.Error;
                                                                }

                                                                // All details for the chosen product are grouped
                                                                // under one avInfo value on the result.
                                                                result.addValue("avInfo", val);
                                                }
                                } catch (Exception ex) {
                                                // Exceptions during the lookup, such as a null Name,
                                                // are logged and reported as unknownError with an
                                                // Error state, while lines already appended stay in
                                                // the message.
                                                log4.Error("AntiVirus funcs, read status", ex);

                                                result.addValue("unknownError", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                                                returnString.AppendLine("Could not read AntiVirus information!!");
                                                result.State = DataTypes.Agents.ResultState.Error;
                                }
                  }

                  } catch (Exception ex) {
                      // The outer handler covers anything escaping both inner blocks and reports
                      // it with the same key and message as the inner one.
                      log4.Error("AntiVirus funcs, read status", ex);

                      result.addValue("unknownError", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                      returnString.AppendLine("Could not read AntiVirus information!!");
                      result.State = DataTypes.Agents.ResultState.Error;
                  }

                  // Each AppendLine ends with a line break, so the message holds one line per step
                  // taken.
                  result.Message = returnString.ToString();
                  return result;
  }


  /// <summary>
  /// Reads products from the SecurityCenter2 namespace regardless of what DetermineSecurityCenter
  /// would pick. It returns null when the load fails, matching what GetAllAVsFromWMIList returns
  /// for a failed query.
  /// </summary>
  public List < AntiVirusObject > getAllAVs() {
                List<AntiVirusObject> ret = null;
                try {
                    ret = SecurityCenter.GetAllAVsFromWMIList(SecurityCenterVersion.SECURITY_CENTER_V2);
                } catch (Exception ex) {
                    log4.Debug("Could not get all AVs, aborting... ", ex);
                    ret = null;
                }

                return ret;
  }

  private static readonly ILog log4 = LogManager.GetLogger(typeof (AntivirusCheckAgent));
}
}

namespace QuaneVex.Agents.AntivirusCheckAgent {
/// <summary>
/// One Security Center product entry: its display name, the raw productstate text and the two flags
/// decoded from it. Both flags have public setters so the V1 loader can overwrite them with boolean
/// WMI properties.
/// </summary>
public class AntiVirusObject {
                private string name;
                private bool productUpToDate;
                private bool scanEngineActive;
                private DateTime timeStamp;
                private string productState;
                /// <summary>
                /// Starts as the empty string, which getAntiVirusResult treats as no version to
                /// report.
                /// </summary>
                private string productVersion = string.Empty;
                public string Name {
                                get {
                                                return name;
                                }
                                set {
                                                this.name = value;
                                }
                }

                public string ProductVersion {
                                get {
                                                return productVersion;
                                }
                                set {
                                                productVersion = value;
                                }
                }

                public bool ProductUpToDate {
                                get {
                                                return productUpToDate;
                                }
                                set {
                                                this.productUpToDate = value;
                                }
                }

                public bool ScanEngineActive {
                                get {
                                                return scanEngineActive;
                                }
                                set {
                                                this.scanEngineActive = value;
                                }
                }

                public DateTime TimeStamp {
                                get {
                                                return timeStamp;
                                }
                                set {
                                                this.timeStamp = value;
                                }
                }

                public string ProductState {
                                get {
                                                return productState;
                                }
                                set {
                                                this.productState = value;
                                }
                }

                /// <summary>
                /// The name and raw state are stored before decoding, so ToString can show the raw
                /// code even when decoding fails. If resolveCode throws, both flags are forced to
                /// false, so an undecodable product counts as outdated and inactive.
                /// </summary>
                public AntiVirusObject(string name, String productStateRaw) {
                                this.productState = productStateRaw;
                                this.name = name;
                                try {
                                                resolveCode(productStateRaw);
                                } catch (Exception) {
                                                log4.Debug("Could not resolve product state code");
                                                scanEngineActive = false;
                                                productUpToDate = false;
                                }
                }

                /// <summary>
                /// Used for debug logging when a product is added; the booleans print as True or
                /// False.
                /// </summary>
                public override string ToString() {
                                return "Product " + this.Name + ", ProductCode " + this.productState + " - defined as active=" + this.scanEngineActive.ToString() + ", UpToDate=" + this.productUpToDate.ToString();
                }

                /// <summary>
                /// True only when the product is up to date and its scan engine is active, the same
                /// condition getAntiVirusResult uses for an Ok avInfo value.
                /// </summary>
                public bool IsActiveAndAlive() {
                                if ((productUpToDate && scanEngineActive)) {
                                    return true;
                                }

                                return false;
                }

                /// <summary>
                /// Produces the text getRemoteData shows per product: the update state, a comma,
                /// then the engine state. For example, a product with only the scan engine flag set
                /// gives "outdated, active".
                /// </summary>
                public string GetStateString() {
                                StringBuilder sb = new StringBuilder();
                                if (this.productUpToDate) {
                                                sb.Append("up to date");
                                } else {
                                                sb.Append("outdated");
                                }

                                sb.Append(", ");

                                if (this.scanEngineActive) {
                                                sb.Append("active");
                                } else {
                                                sb.Append("inactive");
                                }

                                return sb.ToString();
                }

                /// <summary>
                /// Decodes productstate by reading its low three bytes as hex digits: the middle
                /// byte gives the scan engine state and the lowest byte gives the update state. The
                /// two listed codes skip decoding and mark the product active and current. Example:
                /// 397312 formats as "061000", so the engine byte "10" sets active and the update
                /// byte "00" sets up to date.
                /// </summary>
                private void resolveCode(string productStateRaw) {
                                List<string> specialCodes = new List<string>();
                                specialCodes.Add("335872");
                                // sophos : active, up to date
                                specialCodes.Add("327696");
                                // avira: active, up to date
                                long producStateLong = 0;
                                // Text that is not a number, including the empty state the V1
                                // loader passes, parses to 0 and decodes as "000000", meaning up
                                // to date but inactive.
                                long.TryParse(productStateRaw, out producStateLong);
                                // 262160 = 0x40010
                                // 266256 = 0x41010
                                if ((!(specialCodes.Contains(productStateRaw)))) {
                                                // convert long to hex string
                                                string hexValue = string.Format("{0:X6}", producStateLong);
                                                // Width 6 is a minimum, so these offsets assume a
                                                // value no larger than 0xFFFFFF. A larger or
                                                // negative number formats longer and shifts which
                                                // digits are read.
                                                string updateState = hexValue.Substring(4, 2);
                                                string scanEngineState = hexValue.Substring(2, 2);
                                                // Only "00" counts as up to date; "10" and every
                                                // other byte value mean out of date.
                                                switch (updateState) {
                                                                case "00":
                                                                                this.ProductUpToDate = true;
                                                                break;
                                                                case "10":
                                                                                this.ProductUpToDate = false;
                                                                break;
                                                                default:
                                                                                this.ProductUpToDate = false;
                                                                                break;
                                                }

                                                log4.Debug("UpdateState: " + updateState);

                                                // Engine bytes "10", "11" and "20" count as active;
                                                // "00", "01" and any other value count as inactive.
                                                switch (scanEngineState) {
                                                                case "10":
                                                                                this.ScanEngineActive = true;
                                                                break;
                                                                case "11":
                                                                                this.ScanEngineActive = true;
                                                                break;
                                                                case "20":
                                                                                this.ScanEngineActive = true;
                                                                break;
                                                                case "00":
                                                                                this.ScanEngineActive = false;
                                                                break;
                                                                case "01":
                                                                                this.ScanEngineActive = false;
                                                                break;
                                                                default:
                                                                                this.ScanEngineActive = false;
                                                                                break;
                                                }

                                                log4.Debug("ScanEngineState: " + scanEngineState);

                                } else {
                                                // handle special return codes from known products
                                                log4.Debug("Not normed codes from sophos or avira");
                                                // Inside this branch the raw text is one of the two
                                                // listed codes, so both flags are set true.
                                                if (productStateRaw == "335872" || productStateRaw == "327696") {
                                                                this.ScanEngineActive = true;
                                                                this.ProductUpToDate = true;
                                                }
                                }
                }

  private static readonly ILog log4 = LogManager.GetLogger(typeof (AntivirusCheckAgent));
}
}

namespace QuaneVex.Agents.AntivirusCheckAgent {
/// <summary>
/// Finds which WMI namespace on the local machine holds AntiVirusProduct entries and loads those
/// entries as AntiVirusObject lists.
/// </summary>
public static class SecurityCenter {
  /// <summary>
  /// Probes SecurityCenter2 first, then SecurityCenter, and returns the first namespace whose
  /// AntiVirusProduct query yields at least one entry. Query failures are swallowed, so a missing
  /// namespace and an empty one both fall through. NOT_FOUND means neither namespace gave a
  /// product.
  /// </summary>
  public static SecurityCenterVersion DetermineSecurityCenter() {
                  Agent.Common.WMI.WMI wmi = new Agent.Common.WMI.WMI("localhost", "SecurityCenter2");
                  try {
                                  ManagementObjectCollection avs = wmi.query("select * from AntiVirusProduct");
                                  if (avs.Count >= 1) {
                                                  log4.Debug("In Security Center V2");
                                                  return SecurityCenterVersion.SECURITY_CENTER_V2;
                                  }
                  } catch (Exception) {
                      // swallow it. we ask later for the security center
                  }

                  // Reached when SecurityCenter2 threw or reported no product; a fresh WMI object
                  // targets the older namespace.
                  wmi = new Agent.Common.WMI.WMI("localhost", "SecurityCenter");
                  try {
                                  if (wmi.query("select * from AntiVirusProduct").Count >= 1) {
                                                  log4.Debug("In Security Center V1");
                                                  return SecurityCenterVersion.SECURITY_CENTER_V1;
                                  }
                  } catch (Exception) {
                  }

                  return SecurityCenterVersion.NOT_FOUND;
  }

  /// <summary>
  /// The query goes to SecurityCenter for V1 and to SecurityCenter2 otherwise. This returns an empty list
  /// when no product is registered, but null when the query itself fails. Callers must tell these
  /// two cases apart.
  /// </summary>
  public static List < AntiVirusObject > GetAllAVsFromWMIList(SecurityCenterVersion vers = SecurityCenterVersion.SECURITY_CENTER_V2) {
                  List<AntiVirusObject> ret = new List<AntiVirusObject>();

                  Agent.Common.WMI.WMI wmi = new Agent.Common.WMI.WMI("localhost", vers == SecurityCenterVersion.SECURITY_CENTER_V1 ? "SecurityCenter" : "SecurityCenter2");
                  try {
                                  ManagementObjectCollection avs = wmi.query("select * from AntiVirusProduct");
                                  // An empty collection leaves ret as an empty, non-null list.
                                  if (avs.Count >= 1) {
                                                  foreach (ManagementBaseObject avObject in avs) {
                                                                  // Each product is read in its own try, so an entry
                                                                  // with a missing or unreadable property is logged
                                                                  // and skipped while the rest are still added.
                                                                  try {
                                                                                  string name = string.Empty;
                                                                                  string version = string.Empty;
                                                                                  string state = string.Empty;
                                                                                  DateTime timestamp = DateTime.MinValue;

                                                                                  // A null displayName makes ToString throw, which
                                                                                  // drops only this entry.
                                                                                  name = avObject.GetPropertyValue("displayName").ToString();
                                                                                  // The older namespace has no productstate; it gives the
                                                                                  // update and scan engine states as two boolean properties.
                                                                                  if (vers == SecurityCenterVersion.SECURITY_CENTER_V1) {
                                                                                                  // The object is built with an empty state, which
                                                                                                  // decodes as up to date and inactive, and then both
                                                                                                  // flags are overwritten from the properties.
                                                                                                  // Boolean.Parse accepts only true or false text,
                                                                                                  // ignoring case, so any other text throws and skips
                                                                                                  // the entry.
                                                                                                  AntiVirusObject oldAntiVirus = new AntiVirusObject(name, state);
                                                                                                  oldAntiVirus.ProductUpToDate = Boolean.Parse(avObject.GetPropertyValue("productUpToDate").ToString());
                                                                                                  oldAntiVirus.ScanEngineActive = Boolean.Parse(avObject.GetPropertyValue("onAccessScanningEnabled").ToString());
                                                                                                  ret.Add(oldAntiVirus);
                                                                                                  continue;
                                                                                  }
                                                                                  // From here on only SecurityCenter2 entries are
                                                                                  // handled; the AntiVirusObject constructor decodes
                                                                                  // their single productstate number.
                                                                                  state = avObject.GetPropertyValue("productstate").ToString();

                                                                                  try {
                                                                                                  // A missing or unparsable timestamp is ignored and
                                                                                                  // leaves the local at DateTime.MinValue.
                                                                                                  timestamp = DateTime.Parse(avObject.GetPropertyValue("timestamp").ToString());
                                                                                  } catch {
                                                                                  }

                                                                                  AntiVirusObject antiVirus = new AntiVirusObject(name, state);

                                                                                  log4.Debug("-> " + antiVirus.ToString() + " <- added to internal list");

                                                                                  ret.Add(antiVirus);
                                                                  } catch (Exception ex) {
                                                                      log4.Debug("Could not add AV", ex);
                                                                  }
                                                  }
                                  }
                  } catch (Exception ex) {
                      // A failed query or enumeration discards any entries already collected and
                      // returns null rather than a partial list.
                      log4.Debug("Error calling AVs, clearing list...", ex);
                      ret = null;
                  }

                  return ret;
  }


  /// <summary>
  /// Wraps GetAllAVsFromWMIList in a dictionary keyed by display name. Duplicate names get a suffix
  /// from one counter shared by all duplicates, so names A, A, B, B become keys A, A1, B and B2.
  /// The list is iterated directly, so the null list of a failed query reaches the caller as a
  /// NullReferenceException.
  /// </summary>
  [Obsolete("This is only a fallback, please use GetAllAVsFromWMIList", false)]
  public static Dictionary < string, AntiVirusObject > GetAllAVsFromWMI(SecurityCenterVersion vers = SecurityCenterVersion.SECURITY_CENTER_V2) {
                  List<AntiVirusObject> avs = SecurityCenter.GetAllAVsFromWMIList(vers);
                  Dictionary<string, AntiVirusObject> ret = new Dictionary<string, AntiVirusObject>();
                  int counter = 0;

                  foreach (AntiVirusObject av in avs) {
                                  try {
                                                  // Dictionary.Add throws ArgumentException on a
                                                  // repeated key, and the catch relies on that to
                                                  // detect duplicate names.
                                                  ret.Add(av.Name, av);
                                  } catch (Exception) {
                                                  counter = counter + 1;
                                                  log4.Debug("multiple keys, adding index " + counter.ToString());
                                                  ret.Add((av.Name + counter.ToString()), av);
                                  }
                  }

                  return ret;
  }

  private static readonly ILog log4 = LogManager.GetLogger(typeof (AntivirusCheckAgent));
}
}

namespace QuaneVex.Agents.AntivirusCheckAgent {
/// <summary>
/// Enum for the AntiVirus WMI Security Center Versions
/// </summary>
/// <remarks></remarks>
public enum SecurityCenterVersion {
  /// <summary>
  /// Products live in the older SecurityCenter namespace and are read through two boolean
  /// properties.
  /// </summary>
  SECURITY_CENTER_V1,
  /// <summary>
  /// Products live in SecurityCenter2 and are read through the productstate number.
  /// </summary>
  SECURITY_CENTER_V2,
  /// <summary>
  /// Returned by DetermineSecurityCenter when neither namespace yields a product or both queries
  /// fail; getAntiVirusResult passes it on without checking it.
  /// </summary>
  NOT_FOUND,
}
}
