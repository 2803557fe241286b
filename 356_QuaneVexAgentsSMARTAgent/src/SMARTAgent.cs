/*
 * Reports the health of local disks that support SMART to the agent host. The agent's `execute`
 * reads an optional `ignoredDisks` parameter and passes it to `SmartHealthFuncs.getSMARTHealth`.
 * That method fills the same `Result` object with a text report, one value per disk and an
 * overview value, and only ever lowers its state to Unknown. `getRemoteData` uses the same disk
 * query but returns only each drive's health as a string. Both paths stop early on a virtual
 * machine.
 */
using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using QuaneVex.Agents.Helpers.HDD;
using System.Threading;
using System.Text;

namespace QuaneVex.Agents.SMARTAgent
{
    [QuaneVex.DataTypes.Agents.Agent("SMARTAgent", "1DC1EE20-92CF-4fa6-9B4D-4F794589C56D", false, Author = "Alex Example", Version = "1.0",
        CreateDate = "02.03.2020", Category = "Operating System")]
    public class SMARTAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SMARTAgent));

        /// <summary>
        /// One helper instance is shared by `execute` and `getRemoteData`; it holds no state of its
        /// own.
        /// </summary>
        private SmartHealthFuncs funcs = new SmartHealthFuncs();

        public override Result execute()
        {
            // This object is handed to `getSMARTHealth`, which mutates and returns it, so values
            // added there and the error values below land on the same result.
            Result result = new Result("main", 100, this.Guid);

            try
            {
                // An empty string is passed on when the parameter is absent, so no disk is
                // skipped.
                String ignoredDisks = string.Empty;
                if (!isParameterEmpty("ignoredDisks"))
                {
                    ignoredDisks = Parameter["ignoredDisks"];
                }

                result = funcs.getSMARTHealth(ignoredDisks, result);

            }
            catch (Exception ex)
            {
                log4.Error("SMART Agent, execute", ex);
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our SMART check!";
                result.State = ResultState.Unknown;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
            }

            // This is added after both the normal and the failure path, so `summary` always
            // mirrors the final state, including any Unknown set inside `getSMARTHealth`.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override QuaneVex.DataTypes.Agents.RemoteData getRemoteData(string information)
        {
            // Every failure path returns this object with an error set instead of throwing, so the
            // caller always gets a `RemoteData`.
            RemoteData remoteData = new RemoteData();

            try
            {
                //Check if this is a virtual machine
                if (SystemInfo.isVM())
                {
                    remoteData.setError("No SMART data on VMs");
                    return remoteData;
                }

                List<CrystalResult> smartResults = funcs.getSMARTDisks();

                if (smartResults.Count == 0)
                {
                    remoteData.setError("No SMART disks found!");
                    return remoteData;
                }

                foreach (CrystalResult cR in smartResults)
                {
                    // Each drive name becomes a key with its health enum name as the value; there
                    // is no ignore list here, so all detected drives are reported.
                    remoteData.addValue(cR.Drive, cR.Health.ToString());
                }
            }
            catch (Exception ex)
            {
                log4.Debug("SMART remoteData", ex);
                // The exception is only logged at Debug level, and the caller sees a generic
                // message.
                remoteData.setError("No SMART data available!");
            }

            return remoteData;
        }
    }

    public class SmartHealthFuncs
    {
        /// <summary>
        /// This logger uses the agent's type, so its entries appear under the same logger name as
        /// `SMARTAgent`.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SMARTAgent));

        public Result getSMARTHealth (string ignoredDisksRAW, Result result)
        {
            StringBuilder messageBuilder = new StringBuilder();

            messageBuilder.AppendLine("SMART Overview");
            messageBuilder.AppendLine("----------------------------------");

            try
            {
                // Any exception from parsing is caught below and reported as "No SMART information
                // available".
                List<string> ignoredDisks = OCCRemoteListParser.parseRemoteList(ignoredDisksRAW);

                //Check if this is a virtual machine
                if (SystemInfo.isVM())
                {
                    result.State = ResultState.Unknown;
                    messageBuilder.AppendLine("--ERROR: VM detected, no SMART check done!");
                    result.addValue("vmDet", new ResultValue(ResultState.Unknown));
                    result.Message = messageBuilder.ToString();
                    return result;
                }

                List<CrystalResult> smartResults = getSMARTDisks();

                //Mostly on timeSync is the first check not succesful (no or wrong results), so we retry the check
                if(smartResults.Count == 0)
                {
                    // The query is retried exactly once after a 15-second wait, so an empty first
                    // result delays the check by at least that long.
                    Thread.Sleep(15000);
                    smartResults = getSMARTDisks();
                }

                if(smartResults.Count == 0)
                {
                    result.State = ResultState.Unknown;
                    result.addValue("noSuppDskFnd", new ResultValue(ResultState.Unknown));
                    messageBuilder.AppendLine("--ERROR: No supported disk found!!");
                    result.Message = messageBuilder.ToString();
                    return result;
                }

                List<ResultValue> diskValues = new List<ResultValue>();
                int succCnt = 0;
                foreach (CrystalResult cR in smartResults)
                {
                    //Check if the disk should be ignored
                    if (ignoredDisks.Count > 0 && ignoredDisks.Contains(cR.Drive))
                        continue;

                    ResultValue diskValue = null;

                    // Any health other than `GOOD` counts as a failure and forces the whole result
                    // to Unknown.
                    if (cR.Health != HealthState.GOOD)
                    {
                        result.State = ResultState.Unknown;
                        diskValue = new ResultValue(ResultState.Unknown);
                        messageBuilder.AppendLine("--ERROR: Disk " + cR.Drive + " has a state " + cR.Health.ToString());
                    }
                    else
                    {
                        succCnt++;
                        diskValue = new ResultValue(ResultState.Successfull);
                        messageBuilder.AppendLine("--OK: Disk " + cR.Drive + " has a state " + cR.Health.ToString());
                    }

                    // if we have a value from the SSD life, we add this value to the dataset
                    // and print it to the long description
                    if (cR.SsdLife != -1)
                    {
                        messageBuilder.AppendLine("----SSD Life: " + cR.SsdLife.ToString() + "%");
                        diskValue.addValue("ssdLife", cR.SsdLife);
                    }
                    diskValue.addValue("name", cR.Drive);
                    diskValue.addValue("stateStr", cR.Health.ToString());
                    diskValues.Add(diskValue);
                }

                // If every detected disk was ignored, `diskValues` is empty, no `smartDisks` value
                // is added, and the incoming state is left as it was.
                if (diskValues.Count > 0)
                {
                    ResultValue smartOVVal = null;

                    // Example: three disks are found and one is ignored, leaving two values; one
                    // of them is `GOOD`. Then `succCnt` is 1, which is not 2, so the overview is
                    // Unknown.
                    if(succCnt != diskValues.Count)
                    {
                        result.State = ResultState.Unknown;
                        smartOVVal = new ResultValue(ResultState.Unknown);
                    }
                    else
                    {
                        smartOVVal = new ResultValue(ResultState.Successfull);
                    }

                    smartOVVal.addValue("succCnt", succCnt);
                    // Each disk value is added under the same `items` key, so the overview holds a
                    // list of disks.
                    diskValues.ForEach(item => smartOVVal.addValue("items", item));
                    result.addValue("smartDisks", smartOVVal);
                }
            }
            catch (Exception ex)
            {
                log4.Error("SMART Agent, no data", ex);
                result.addValue("smartNoData", new ResultValue(ResultState.Unknown));

                result.State = ResultState.Unknown;
                // The message keeps any disk lines appended before the exception, followed by this
                // line.
                messageBuilder.AppendLine("No SMART information available");
            }

            result.Message = messageBuilder.ToString();

            return result;
        }

        public List<CrystalResult> getSMARTDisks()
        {
            // A new helper object is created on each call, so nothing is cached between the retry
            // and later checks.
            CrystalDiskInfo cCaller = new CrystalDiskInfo();

            return cCaller.getDiskInfo();
        }   
    }
}
