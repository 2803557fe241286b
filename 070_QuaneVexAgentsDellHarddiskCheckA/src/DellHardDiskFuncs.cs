/*
 * Checks the health of Dell OpenManage storage on the local machine over SNMP and records the
 * findings in a Result supplied by the caller. getDellHardDiskHealth first reads one global-status
 * value as a probe. If that read fails, it works out what is wrong with the SNMP setup and marks
 * the result Critical, which skips everything else. Otherwise it reads the controller, array and
 * virtual-disk tables in that order, builds a ResultValue for each row plus a summary entry with a
 * success count, and appends one readable line per item. A Critical finding sets result.State but
 * lets later sections run, while an unexpected exception ends the check where it happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Net;
using QuaneVex.DataTypes.Agents;
using log4net;
using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.DellHarddiskCheckAgent
{

  /// <summary>
  /// Controller status codes from the state column; only Ready and Online count as healthy. A
  /// numeric code not listed here still casts without error and prints as its number.
  /// </summary>
  public enum ControllerState { Ready = 1,
    Failed = 2,
    Online = 3,
    Offline = 4,
    Degraded = 6
  }
  /// <summary>
  /// Controller type codes, used only in the message text and the 'type' value.
  /// </summary>
  public enum ControllerType { SCSI = 1,
    PV660F = 2,
    PV662F = 3,
    IDE = 4,
    SATA = 5,
    SAS = 6,
    PCIESSD = 9,
    UNKNOWN = 46
  }
  /// <summary>
  /// Array status codes; READY, ONLINE and OK_STORAGE_SPACES are the only values treated as healthy
  /// by the array check.
  /// </summary>
  public enum ArrayState
  {
    READY = 1,
    FAILED = 2,
    ONLINE = 3,
    OFFLINE = 4,
    DEGRADED = 6,
    RECOVERING = 7,
    REMOVED = 11,
    OK_STORAGE_SPACES = 13,
    RESYNCHING = 15,
    REBUILDING = 24,
    NO_MEDIA = 25,
    FORMATTING = 26,
    DIAGNOSTICS = 28,
    PREDICTIVE_FAILURE = 34,
    INITIALIZING = 35,
    FOREIGN = 39,
    CLEAR = 40,
    UNSUPPORTED = 41,
    INCOMPATIBLE = 53,
    READ_ONLY = 56
  }

  /// <summary>
  /// Shared scale for the rollup and component columns: OK and Unknown pass, NonCritical can be
  /// downgraded to Ignored by a flag, and every other value is Critical.
  /// </summary>
  public enum GenericState
  {
    Other = 1,
    Unknown = 2,
    OK = 3,
    NonCritical = 4,
    Critical = 5,
    NonRecoverable = 6
  }

  /// <summary>
  /// SMART predictive-failure flag; Yes makes the array Critical.
  /// </summary>
  public enum SMARTAlert
  {
    No = 1,
    Yes = 2
  }

  /// <summary>
  /// Virtual disk layout codes, shown only in the text and the 'type' value.
  /// </summary>
  public enum VirtualDiskLabel { 
    CONCATENDATED = 0,
    RAID0 = 2,
    RAID1 = 3,
    RAID2 = 4,
    RAID3 = 5,
    RAID4 = 6,
    RAID5 = 7,
    RAID6 = 8,
    RAID7 = 9,
    RAID10 = 10,
    RAID30 = 11,
    RAID50 = 12,
    ADD_SPARES = 13,
    DELETE_LOGICAL = 14,
    TRANSFORM_LOGICAL = 15,
    RAID0_PLUS_1 = 18,
    CONCAT_RAID1 = 19,
    CONCAT_RAID5 = 20,
    NO_RAID = 21,
    VOLUME = 22,
    RAID_MORPH = 23,
    RAID60 = 24,
    CacheCade = 25
  }
  /// <summary>
  /// Virtual disk status codes; only READY and ONLINE count as healthy.
  /// </summary>
  public enum VirtualDiskState
  {
    READY = 1,
    FAILED = 2,
    ONLINE = 3,
    OFFLINE = 4,
    DEGRADED = 6,
    VERIFYING = 7,
    RESYNCHING = 15,
    REGENERATING = 16,
    FAILED_REDUNDANCY = 18,
    REBUILDING = 24,
    FORMATTING = 26,
    RECONSTRUCTING = 32,
    INITIALIZING = 35,
    BACKGROUND_INIT = 36,
    PERMANENTLY_DEGRADED = 52
  }

  /// <summary>
  /// Apart from snmpSuccessfull it keeps no state between calls, so the agent reuses one instance
  /// for every run.
  /// </summary>
  public class DellHardDiskFuncs
  {
    /// <summary>
    /// Logs under the agent class's logger, so entries from here appear alongside the agent's own.
    /// </summary>
    private static readonly ILog log4 = LogManager.GetLogger(typeof(DellHarddiskCheckAgent));
    private const string GLOBAL_STATUS = ".1.3.6.1.4.1.674.10893.1.20.110.13.0";
    private const string CONTROLLER_TABLE = ".1.3.6.1.4.1.674.10893.1.20.130.1";
    /// <summary>
    /// Column constants are 1-based and every read subtracts 1 to index the 0-based table, so
    /// CONTROLLER_STATE 5 reads column index 4.
    /// </summary>
    private const int CONTROLLER_NAME = 2;
    private const int CONTROLLER_STATE = 5;
    private const int CONTROLLER_TYPE = 4;
    private const string CONTROLLER_MSG = "Controller ({0}, Type: {1} ) is in a bad state: {2}";
    private const string ARRAY_TABLE = ".1.3.6.1.4.1.674.10893.1.20.130.4";
    private const int ARRAY_NAME = 2;
    private const int ARRAY_STATE = 4;
    private const int ARRAY_ROLLUP_STATE = 23;
    private const int ARRAY_COMP_STATE = 24;
    private const int ARRAY_SMART_PREFAIL = 31;
    private const string ARRAY_STATE_MSG = "Array({0}) is in a bad state: {1}";
    private const string VITUAL_DISK_TABLE = ".1.3.6.1.4.1.674.10893.1.20.140.1";
    private const int VITUAL_DISK_NAME = 2;
    private const int VITUAL_DISK_STATE = 4;
    private const int VIRTUAL_DISK_LAYOUT = 13;
    private const string VD_STATE_MSG = "Virtudal Disk({0}/Layout:{2}) is in a bad state: {1}";
    /// <summary>
    /// Selects the message when the global-status probe fails: while false, the SNMP requirement
    /// check runs to explain the failure; when true, a "temporarily unavailable" text is used.
    /// </summary>
    private bool snmpSuccessfull = false;

    /// <summary>
    /// Modifies the passed-in result in place and returns it; the table checks run only if its
    /// State is still OK after the probe. ignoreCtrlStatus turns unhealthy controllers into Ignored
    /// items that still count as successes, and ignoreNonCritical does the same for NonCritical
    /// rollup or component states.
    /// </summary>
    public Result getDellHardDiskHealth(string community, bool ignoreCtrlStatus, bool ignoreNonCritical, Result result)
    {
      StringBuilder resultSB = new StringBuilder();

      resultSB.AppendLine("Dell OpenManage Hard Disk Overview");
      resultSB.AppendLine("--------------------------------------------------");

      SNMP snmp = new SNMP(2);
      snmp.Timeout = 50000;
      snmp.RetryCount = 3;
      snmp.Port = 161;
      IPAddress ip = null;
      try
      {
        // Always queries the loopback address, so the check targets the OpenManage agent on the
        // machine running this code.
        ip = SNMP.getIPFromHostName("127.0.0.1");

        try
        {
          // The unit is set before the probe, so a failed run still carries a STATE measurement.
          result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.STATE);
          // This read is the proof that SNMP and OpenManage answer; any exception from it is
          // handled by the catch below.
          OctetString os = new OctetString(snmp.getSNMPValueRAW(ip, GLOBAL_STATUS, community).ToString());
        }
        catch (Exception e)
        {
          log4.Error("Dell Hard Disk funcs, init", e);
          if (!snmpSuccessfull)
          {
            // Asks the wrapper why SNMP is unusable; each missing requirement becomes its own
            // "Yes" flag inside snmpReqErr.
            ManagementRequirementResult snmpState = snmp.isSNMPForManagementSoftwareValid("DELL Open Manage");
            if (snmpState.RequirementFailed)
            {
              resultSB.AppendLine(snmpState.Reason.ToString());

              ResultValue snmpReq = new ResultValue(ResultState.Critical);

              if (snmpState.CommunityError)
              {
                snmpReq.addValue("comMiss", "Yes");
              }
              if (snmpState.IpConfigMissing)
              {
                snmpReq.addValue("ipMiss", "Yes");
              }
              if (snmpState.SnmpAgentMissing)
              {
                snmpReq.addValue("agentMiss", "Yes");
              }
              if (snmpState.SvcMissing)
              {
                snmpReq.addValue("svMiss", "Yes");
              }
              result.addValue("snmpReqErr", snmpReq);
            }
            else
            {
              // The requirements look satisfied yet the read failed, so only a generic unknSnmpErr
              // is recorded.
              resultSB.AppendLine("Could not read Global status. Are the Dell OpenManage SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://helpdesk.example/support/solutions/articles/snmp-settings");
              result.addValue("unknSnmpErr", new ResultValue(ResultState.Critical));
            }
          }
          else
          {
            resultSB.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
            result.addValue("unknSnmpErr", new ResultValue(ResultState.Critical));
          }
          // Setting Critical here is what makes the State == OK gate below skip every table read.
          result.State = ResultState.Critical;
        }
      }
      catch (Exception e)
      {
        // Reached for failures outside the probe, such as resolving the address, or an exception
        // raised while handling the probe failure.
        log4.Error("Dell Hard Disk, funcs, init", e);
        resultSB.AppendLine("An unknown error occured during the initialisation of our Dell OpenManage Hard Disk Health check");
        result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
        result.State = ResultState.Critical;
      }

      // All three table sections share one try, so an unexpected exception in any of them aborts
      // the ones after it.
      if (result.State == ResultState.OK)
      {
        try
        {
          // lenTable is the row count; with zero rows no ctrlInfo entry is added at all.
          Variable[,] table = snmp.getSNMPTable(ip, CONTROLLER_TABLE, community);
          int lenTable = table.GetLength(0);

          List<ResultValue> ctrlVals = new List<ResultValue>();
          int ctrlSuccCnt = 0;

          for (int i = 0; i <= lenTable - 1; i++)
          {
            string ctrlName = table[i, CONTROLLER_NAME - 1].Data.ToString();
            // int.Parse throws on non-numeric data, which ends the whole check through the outer
            // catch.
            ControllerState ctrlState = (ControllerState)int.Parse(table[i, CONTROLLER_STATE - 1].Data.ToString());
            ControllerType ctrlType = (ControllerType)int.Parse(table[i, CONTROLLER_TYPE - 1].Data.ToString());
            ResultValue ctrlVal = null;
            switch (ctrlState)
            {
              case ControllerState.Ready:
              case ControllerState.Online:
                ctrlSuccCnt++;
                resultSB.AppendLine("--OK: Controller " + ctrlName + "(" + ctrlType.ToString() + ") state is " + ctrlState.ToString());
                ctrlVal = new ResultValue(ResultState.OK);
                break;
              default:
                // With the flag off, any state other than Ready or Online, including an unlisted
                // code, makes the whole result Critical.
                if (!ignoreCtrlStatus)
                {
                  resultSB.AppendLine("--ERROR: Controller " + ctrlName + "(" + ctrlType.ToString() + ") state is " + ctrlState.ToString());
                  result.State = ResultState.Critical;
                  ctrlVal = new ResultValue(ResultState.Critical);
                }
                else
                {
                  // Ignored controllers still count as successes so the overview below can stay
                  // OK.
                  ctrlSuccCnt++;
                  resultSB.AppendLine("--INFO: Controller " + ctrlName + "(" + ctrlType.ToString() + ") state is " + ctrlState.ToString());
                  ctrlVal = new ResultValue(ResultState.Ignored);
                }
                break;
            }
            ctrlVal.addValue("name", ctrlName);
            ctrlVal.addValue("type", ctrlType.ToString());
            ctrlVal.addValue("stateStr", ctrlState.ToString());
            ctrlVals.Add(ctrlVal);
          }

          if (ctrlVals.Count > 0)
          {
            ResultValue ctrlOVVal = null;
            // Example: three controllers, one Failed, ignoreCtrlStatus false gives succCnt 2,
            // which differs from 3, so ctrlInfo is Critical.
            if (ctrlSuccCnt != ctrlVals.Count)
            {
              result.State = ResultState.Critical;
              ctrlOVVal = new ResultValue(ResultState.Critical);
            }
            else
            {
              ctrlOVVal = new ResultValue(ResultState.OK);
            }
            ctrlOVVal.addValue("succCnt", ctrlSuccCnt);

            ctrlVals.ForEach(item =>
            {
              ctrlOVVal.addValue("items", item);
            });


            result.addValue("ctrlInfo", ctrlOVVal);
          }

          resultSB.AppendLine();
          resultSB.AppendLine("Array Overview");
          resultSB.AppendLine("---------------------------------");
          List<DellArray> darrs = new List<DellArray>();

          try
          {
            // Reads the array table by walk first; if the walk itself fails or row 0 cannot be
            // parsed, the catch below retries with getSNMPTable. The highest column read is
            // ARRAY_SMART_PREFAIL, 31.
            table = snmp.getSnmpTableViaWalk(ip, ARRAY_TABLE, community, 1, 35);
            lenTable = table.GetLength(0);
            for (int i = 0; i < lenTable; i++)
            {
              try
              {
                string arrName = table[i, ARRAY_NAME - 1].Data.ToString();
                ArrayState arrState = (ArrayState)int.Parse(table[i, ARRAY_STATE - 1].Data.ToString());
                // If the rollup, component or SMART columns can't be read, the array is still kept
                // with Unknown, Unknown and No. The checks below let all three pass, so only the
                // main state decides that array.
                try
                {
                  GenericState arrRollupState = (GenericState)int.Parse(table[i, ARRAY_ROLLUP_STATE - 1].Data.ToString());
                  GenericState arrCmpState = (GenericState)int.Parse(table[i, ARRAY_COMP_STATE - 1].Data.ToString());
                  SMARTAlert arrPrefailState = (SMARTAlert)int.Parse(table[i, ARRAY_SMART_PREFAIL - 1].Data.ToString());
                  darrs.Add(new DellArray(arrName, arrState, arrRollupState, arrCmpState, arrPrefailState));
                }
                catch (Exception) { darrs.Add(new DellArray(arrName, arrState, GenericState.Unknown, GenericState.Unknown, SMARTAlert.No)); }
              }
              catch (Exception e)
              {
                // A failing first row means the table is unusable, so the exception is rethrown to
                // reach the fallback. A failure on a later row just ends the list and keeps the
                // rows already read.
                if (i == 0)
                {
                  throw e;
                }
                else
                {
                  break;
                }
              }
            }
          }
          catch (Exception) 
          {
            // Row 0 fails before anything is added to darrs, so the fallback always starts from an
            // empty list and cannot add an array twice.
            log4.Debug("Dell HardDisk array snmp walk failed, try getTable");
            table = snmp.getSNMPTable(ip, ARRAY_TABLE, community);
            lenTable = table.GetLength(0);
            for (int i = 0; i < lenTable; i++)
            {
              try
              {
                string arrName = table[i, ARRAY_NAME - 1].Data.ToString();
                ArrayState arrState = (ArrayState)int.Parse(table[i, ARRAY_STATE - 1].Data.ToString());
                try
                {
                  GenericState arrRollupState = (GenericState)int.Parse(table[i, ARRAY_ROLLUP_STATE - 1].Data.ToString());
                  GenericState arrCmpState = (GenericState)int.Parse(table[i, ARRAY_COMP_STATE - 1].Data.ToString());
                  SMARTAlert arrPrefailState = (SMARTAlert)int.Parse(table[i, ARRAY_SMART_PREFAIL - 1].Data.ToString());
                  darrs.Add(new DellArray(arrName, arrState, arrRollupState, arrCmpState, arrPrefailState));
                }
                catch (Exception) { darrs.Add(new DellArray(arrName, arrState, GenericState.Unknown, GenericState.Unknown, SMARTAlert.No)); }
              }
              catch (Exception e)
              {
                if (i == 0)
                {
                  // In the fallback, a row-0 failure escapes to the outer catch and ends the
                  // check.
                  throw e;
                }
                else
                {
                  break;
                }
              }
            }
          }

          List<ResultValue> arrVals = new List<ResultValue>();
          int arrCnt = 0;
          foreach (DellArray arr in darrs)
          {
            ResultValue arrVal = null;
            // Gathers failures from the state, rollup, component and SMART checks; an array counts
            // toward arrCnt only if all four pass.
            bool hasError = false;
            if (arr.State != ArrayState.READY && arr.State != ArrayState.ONLINE && arr.State != ArrayState.OK_STORAGE_SPACES)
            {
              arrVal = new ResultValue(ResultState.Critical);
              resultSB.AppendLine("--ERROR: " + arr.Name + " state is " + arr.State.ToString());
              result.State = ResultState.Critical;
              hasError = true;
            }
            else
            {
              arrVal = new ResultValue(ResultState.OK);
              resultSB.AppendLine("--OK: " + arr.Name + " state is " + arr.State.ToString());
            }



            // Example: a NonCritical rollup with ignoreNonCritical true records Ignored and no
            // error; with the flag false it is Critical and sets hasError.
            if (arr.RollupState != GenericState.OK && arr.RollupState != GenericState.Unknown)
            {
              if (arr.RollupState == GenericState.NonCritical && ignoreNonCritical != false)
              {
                resultSB.AppendLine("--------INFO: Rollup state is " + arr.RollupState.ToString());
                arrVal.addValue("rollState", ResultState.Ignored);
              }
              else
              {
                resultSB.AppendLine("--------ERROR: Rollup state is " + arr.RollupState.ToString());
                result.State = ResultState.Critical;
                arrVal.addValue("rollState", ResultState.Critical);
                hasError = true;
              }
            }
            else
            {
              resultSB.AppendLine("--------OK: Rollup state is " + arr.RollupState.ToString());
              arrVal.addValue("rollState", ResultState.OK);
            }
            arrVal.addValue("rollStateStr", arr.RollupState.ToString());

            // Same rules as the rollup state, applied to the component state.
            if (arr.CompState != GenericState.OK && arr.CompState != GenericState.Unknown)
            {
              if (arr.CompState == GenericState.NonCritical && ignoreNonCritical != false)
              {
                resultSB.AppendLine("--------INFO: Component state is " + arr.CompState.ToString());
                arrVal.addValue("cmpState", ResultState.Ignored);
              }
              else
              {
                resultSB.AppendLine("--------ERROR: Component state is " + arr.CompState.ToString());
                result.State = ResultState.Critical;
                arrVal.addValue("cmpState", ResultState.Critical);
                hasError = true;
              }
            }
            else
            {
              resultSB.AppendLine("--------OK: Component state is " + arr.CompState.ToString());
              arrVal.addValue("cmpState", ResultState.OK);
            }
            arrVal.addValue("cmpStateStr", arr.CompState.ToString());

            // isSmartPreFail is added only when a prefail is reported, while smartState is always
            // present.
            if (arr.SmartAlert == SMARTAlert.Yes)
            {
              resultSB.AppendLine("--------ERROR: SMART prefail detected!");
              result.State = ResultState.Critical;
              arrVal.addValue("isSmartPreFail", ResultState.Critical);
              arrVal.addValue("smartState", ResultState.Critical);
              hasError = true;
            }
            else
            {
              arrVal.addValue("smartState", ResultState.OK);
            }

            if (!hasError)
            {
              arrCnt++;
            }

            arrVal.addValue("name", arr.Name);
            arrVal.addValue("stateStr", arr.State.ToString());
            arrVals.Add(arrVal);
          }

          if (arrVals.Count > 0)
          {
            ResultValue arrOVVal = null;
            // Example: four arrays, one with a Critical component state, give arrCnt 3, so arrInfo
            // is Critical.
            if (arrCnt != arrVals.Count)
            {
              result.State = ResultState.Critical;
              arrOVVal = new ResultValue(ResultState.Critical);
            }
            else
            {
              arrOVVal = new ResultValue(ResultState.OK);
            }
            arrOVVal.addValue("succCnt", arrCnt);

            arrVals.ForEach(item =>
            {
              arrOVVal.addValue("items", item);
            });


            result.addValue("arrInfo", arrOVVal);
          }

          resultSB.AppendLine();
          resultSB.AppendLine("Virtual Disk Overview");
          resultSB.AppendLine("---------------------------------");

          List<DellVirtualDisk> vdisk = new List<DellVirtualDisk>();
          // Unlike the array section, this walk sits outside the try. A failing walk goes straight
          // to the outer catch, and only a row-0 parse failure leads to the getSNMPTable fallback.
          // The highest column read is VIRTUAL_DISK_LAYOUT, 13.
          table = snmp.getSnmpTableViaWalk(ip, VITUAL_DISK_TABLE, community, 1, 22);
          lenTable = table.GetLength(0);
          try
          {
            for (int i = 0; i < lenTable; i++)
            {
              try
              {
                // Despite the ctrl prefix, these hold the virtual disk's name, state and layout.
                string ctrlName = table[i, VITUAL_DISK_NAME - 1].Data.ToString();
                VirtualDiskState ctrlState = (VirtualDiskState)int.Parse(table[i, VITUAL_DISK_STATE - 1].Data.ToString());
                VirtualDiskLabel ctrlLabel = (VirtualDiskLabel)int.Parse(table[i, VIRTUAL_DISK_LAYOUT - 1].Data.ToString());

                vdisk.Add(new DellVirtualDisk(ctrlName, ctrlLabel, ctrlState));
              }
              catch (Exception e)
              {
                // Same row rule as the array table: rethrow on row 0 to reach the fallback, stop
                // quietly on a later row.
                if (i == 0)
                {
                    throw e;
                }
                else
                {
                    break;
                }
              }
            }
          }
          catch (Exception) 
          {
            log4.Debug("Dell HardDisk virtual disk snmp walk failed, try getTable");
            // Fallback read; a row-0 failure here ends the check through the outer catch.
            table = snmp.getSNMPTable(ip, VITUAL_DISK_TABLE, community);
            lenTable = table.GetLength(0);
            for (int i = 0; i < lenTable; i++)
            {
              try
              {
                string ctrlName = table[i, VITUAL_DISK_NAME - 1].Data.ToString();
                VirtualDiskState ctrlState = (VirtualDiskState)int.Parse(table[i, VITUAL_DISK_STATE - 1].Data.ToString());
                VirtualDiskLabel ctrlLabel = (VirtualDiskLabel)int.Parse(table[i, VIRTUAL_DISK_LAYOUT - 1].Data.ToString());

                vdisk.Add(new DellVirtualDisk(ctrlName, ctrlLabel, ctrlState));
              }
              catch (Exception e)
              {
                if (i == 0)
                {
                    throw e;
                }
                else
                {
                    break;
                }
              }
            }
          }

          List<ResultValue> virtVals = new List<ResultValue>();
          int virtSuccCnt = 0;
          foreach (DellVirtualDisk virt in vdisk)
          {
            ResultValue virtDiskVal = null;

            // Only ONLINE and READY pass; states such as DEGRADED, REBUILDING or an unlisted code
            // are Critical.
            if (virt.State != VirtualDiskState.ONLINE && virt.State != VirtualDiskState.READY)
            {
              virtDiskVal = new ResultValue(ResultState.Critical);
              resultSB.AppendLine("--ERROR: " + virt.Name + "(" + virt.DiskLabel.ToString() + ") state is " + virt.State.ToString());
              result.State = ResultState.Critical;
            }
            else
            {
              virtDiskVal = new ResultValue(ResultState.OK);
              virtSuccCnt++;
              resultSB.AppendLine("--OK: " + virt.Name + "(" + virt.DiskLabel.ToString() + ") state is " + virt.State.ToString());
            }
            virtDiskVal.addValue("name", virt.Name);
            virtDiskVal.addValue("type", virt.DiskLabel.ToString());
            virtDiskVal.addValue("stateStr", virt.State.ToString());

            virtVals.Add(virtDiskVal);
          }

          if (virtVals.Count > 0)
          {
            ResultValue virtOVVal = null;
            // Example: two virtual disks, one DEGRADED, give virtSuccCnt 1, so virtualInfo is
            // Critical.
            if (virtSuccCnt != virtVals.Count)
            {
              result.State = ResultState.Critical;
              virtOVVal = new ResultValue(ResultState.Critical);
            }
            else
            {
              virtOVVal = new ResultValue(ResultState.OK);
            }
            virtOVVal.addValue("succCnt", virtSuccCnt);

            virtVals.ForEach(item =>
            {
              virtOVVal.addValue("items", item);
            });


            result.addValue("virtualInfo", virtOVVal);
          }

        }
        catch (Exception e)
        {
          // Values already added to result by earlier sections stay in place; only the state
          // becomes Critical and unknownErr is added.
          log4.Error("Dell Hard Disk, funcs, exec", e);
          resultSB.AppendLine("An unknown error occured during the execution of our Dell OpenManage Hard Disk check");
          result.addValue("unknownErr", new ResultValue(ResultState.Critical));
          result.State = ResultState.Critical;
        }

      }

      // Set on every path, including probe failures, so the report text always reaches the caller.
      result.Message = resultSB.ToString();
      return result;
    }

  }

}
