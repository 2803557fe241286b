using Lextm.SharpSnmpLib;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.GigasetDectManagerAgent
{
    public class GigasetDectManagerFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(GigasetDectManagerAgent));
        /// <summary>
        /// OID which combines the id of all datasets to request (index of OID is reqeusted index)
        /// </summary>
        private string BASE_STATION_TABLE = ".1.3.6.1.4.1.32775.1.1.{0}";
        /// <summary>
        /// OID for DECT-Sync/BaseStation Column from date start
        /// </summary>
        private int BASE_STATION_FROMDATE = 2;
        /// <summary>
        /// OID for DECT-Sync/BaseStation to date end
        /// </summary>
        private int BASE_STATION_TODATE = 3;
        /// <summary>
        /// OID for  DECT-Sync/BaseStation Column for RPNs
        /// </summary>
        private int BASE_STATION_RPN = 4;
        /// <summary>
        /// OID for DECT-Sync/BaseStation Column for Name
        /// </summary>
        private int BASE_STATION_NAME = 5;
        /// <summary>
        /// OID for DECT-Sync/BaseStation Column for Synclevel
        /// </summary>
        private int BASE_STATION_SYNCLVL = 7;
        /// <summary>
        /// OID for DECT-Sync/BaseStation Column for amount of connections
        /// </summary>
        private int BASE_STATION_CONNCOUNTER = 8;
        /// <summary>
        /// OID for DECT-Sync/BaseStation Column for Call Drops
        /// </summary>
        private int BASE_STATION_CALLDROP = 11;
        /// <summary>
        /// OID for DECT-Sync/BaseStation Column for Asyncs
        /// </summary>
        private int BASE_STATION_ASYNC = 12;
        /// <summary>
        /// OID for DECT-Sync/BaseStation Column for busy counts
        /// </summary>
        private int BASE_STATION_BUSY = 13;
        /// <summary>
        /// OID for DECT-Sync/BaseStation Column for connection drops
        /// </summary>
        private int BASE_STATION_CONNDROP = 14;

        /// <summary>
        /// Works in two phases. Reachability and SNMP login are checked first, and stations are
        /// read only if the result state is still OK. Every error also sets result.State, so each
        /// later phase is skipped once an earlier one fails.
        /// </summary>
        public Result getGigasetDectManagerStatus(string ip, string snmpUsername, string snmpPassword, int maxBusy, int maxAsync, int maxConnAborts,int maxCallAborts, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("Gigaset Dect Manager Overview");
            message.AppendLine("---------------------------------------------");

            // Custom measurement values replace whatever the result held before, so the chart
            // series only ever come from this run.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Custom);

            IPAddress snmpIp = null;                                      
            SNMP snmp = null;               

            try
            {
                snmp = new SNMP();
                // Combined with RetryCount, one unanswered request can take several timeout
                // periods before it fails.
                snmp.Timeout = 25000; // set timeout in Case
                snmp.RetryCount = 3; //set retries in case
                // Only the SHA auth level is passed to the SNMP calls below, with the same
                // password used for both the auth and priv arguments.
                snmp.EncryptionV3 = SNMPV3Encryption.NoEncryption;
                snmpIp = SNMP.getIPFromHostName(ip);
                // A failed ping gets one retry after 10 s. Only a second failure is an error,
                // which costs the run at least 10 s.
                if (!snmp.isDeviceOnline(snmpIp))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(snmpIp))
                    {
                        message.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
                // This runs even after a failed ping, so both pingFail and snmpFail can be
                // reported in the same run.
                if (!snmp.isPossible(ip, "",snmpUsername,"AUTHPRIV","SHA",snmpPassword,snmpPassword))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, "", snmpUsername, "AUTHPRIV", "SHA", snmpPassword, snmpPassword))
                    {
                        message.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }

                }

            }
            catch (Exception e)
            {
                log4.Error("Gigaset Dect, init funcs. ", e);
                message.AppendLine("---ERROR: An unknown error occured during the initalisation of our Gigaset DectManager health!");
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            //if everything is still fine (result.state) start
            if (result.State == ResultState.OK)
            {
                // A throw while reading the stations is caught here. Only the message and an
                // unknownErr value show it, and it is logged at Debug level only.
                try
                {
                    //list to store all resultvalues for the basestations
                    List<ResultValue> basestationsValues = new List<ResultValue>();
                    //counter of ok basestations
                    int counterOkBs = 0;
                    //at most 61 basestations are checked
                    for (int i = 1; i <= 61; i++)
                    {
                        //get basestation based on index
                        BaseStation bs = getBaseStation(snmp, snmpIp, snmpUsername, snmpPassword, i);
                        // getBaseStation also returns null when parsing fails, so a single bad row
                        // ends the loop in the same way as the end of the table.
                        if (bs == null)
                        {
                            //if its null during itteration break, cauz no more Basestations
                            break;
                        }

                        ResultValue basestationVal = new ResultValue();
                        // isError is kept per station, while result.State is set to Error by any
                        // station. The two drive the per-station counter and the overall state
                        // separately.
                        bool isError = false;
                        message.AppendLine("---Check on " + bs.Name);
                        message.AppendLine("------INFO: Date is from " + bs.DateFrom + " to " + bs.DateTo);
                        message.AppendLine("------INFO: RPN is " + bs.Rpn);
                        message.AppendLine("------INFO: Sync is " + bs.SyncLevel);
                        message.AppendLine("------INFO: Connections are " + bs.Connections);

                        //add result values to base station result value
                        basestationVal.addValue("name", bs.Name);
                        // The date values below are already strings, so their ToString calls do
                        // not change them.
                        basestationVal.addValue("rpn",bs.Rpn);
                        basestationVal.addValue("sync", bs.SyncLevel);
                        basestationVal.addValue("cons", bs.Connections);
                        basestationVal.addValue("dateFrom", bs.DateFrom.ToString());
                        basestationVal.addValue("dateTo", bs.DateTo.ToString());

                        //Check if the amount of dropped call exceedes the threshhold
                        if (bs.CallDrops > maxCallAborts)
                        {
                            result.State = ResultState.Error;
                            isError = true;
                            message.AppendLine("------ERROR: " + bs.CallDrops + " calls were dropped");
                            basestationVal.addValue("callDropState", ResultState.Error);
                        }
                        else
                        {
                            message.AppendLine("------OK: " + bs.CallDrops + " calls were dropped");
                            basestationVal.addValue("callDropState", ResultState.OK);
                        }
                        basestationVal.addValue("callDrops", bs.CallDrops);

                        //check if Async cnt exceedes threshhold
                        if (bs.AysncCnt > maxAsync)
                        {
                            result.State = ResultState.Error;
                            isError = true;
                            message.AppendLine("------ERROR: " + bs.AysncCnt + " DECT-syncs were aysnc");
                            basestationVal.addValue("asyncState", ResultState.Error);
                        }
                        else
                        {
                            message.AppendLine("------OK: " + bs.AysncCnt + " DECT-syncs were aysnc");
                            basestationVal.addValue("asyncState", ResultState.OK);
                        }
                        basestationVal.addValue("asyncCnt", bs.AysncCnt);

                        // check if busy cnt level exceedes the threshhold
                        if (bs.BusyCnt > maxBusy)
                        {
                            result.State = ResultState.Error;
                            isError = true;
                            message.AppendLine("------ERROR: " + bs.BusyCnt + " busy counts");
                            basestationVal.addValue("busyState", ResultState.Error);
                        }
                        else
                        {
                            message.AppendLine("------OK: " + bs.BusyCnt + " busy counts");
                            basestationVal.addValue("busyState", ResultState.OK);
                        }
                        basestationVal.addValue("busyCnt", bs.BusyCnt);

                        //check if connection drops exceedes threshold
                        if (bs.ConnDrops > maxConnAborts)
                        {
                            result.State = ResultState.Error;
                            isError = true;
                            message.AppendLine("------ERROR: " + bs.ConnDrops + " connection drops");
                            basestationVal.addValue("connDropState", ResultState.Error);
                        }
                        else
                        {
                            message.AppendLine("------OK: " + bs.ConnDrops + " connection drops");
                            basestationVal.addValue("connDropState", ResultState.OK);
                        }
                        basestationVal.addValue("connDrops", bs.ConnDrops);

                        //if the checked basestation has no error raise ok ctn by one
                        if (!isError)
                            counterOkBs++;


                        //Add all data which is also displayed to the measurements
                        result.MeasurementValues.setValue(bs.Name+ " ( call drops )", bs.CallDrops);
                        result.MeasurementValues.setValue(bs.Name + " ( conn drops )", bs.ConnDrops);
                        result.MeasurementValues.setValue(bs.Name + " ( busy count )", bs.BusyCnt);
                        result.MeasurementValues.setValue(bs.Name + " ( async count )", bs.AysncCnt);

                        //Add value to basestations list
                        basestationsValues.Add(basestationVal);
                    }
                    //if no basestation was checked set state to error
                    if (basestationsValues.Count == 0)
                    {
                        result.State = ResultState.Error;
                        message.AppendLine("---ERROR: No base stations found!!");
                        result.addValue("noBs", new ResultValue(ResultState.Error));
                    }
                    else
                    {
                        ResultValue bsOVVal = null;
                        //if the counter of ok basestation is not equals basestation count set state to error
                        if (counterOkBs != basestationsValues.Count)
                        {
                            result.State = ResultState.Error;
                            bsOVVal = new ResultValue(ResultState.Error);
                        } 
                        else
                        {
                            bsOVVal = new ResultValue(ResultState.OK);
                        }
                        bsOVVal.addValue("succCnt",counterOkBs);
                        //add all basedstation data to the result
                        basestationsValues.ForEach(item => {
                            bsOVVal.addValue("items", item);
                        });
                        result.addValue("stations", bsOVVal);
                    }

                }
                catch (Exception e)
                {
                    log4.Debug("Gigaset Dect, exec", e);
                    message.AppendLine("---ERROR: An unknown error occured during the execution of our Gigaset DectManager check!");
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }
            result.Message = message.ToString();

            return result;
        }
        /// <summary>
        /// Gets a basestation based on the index of the current basestation by walking down the index
        /// </summary>
        /// <param name="snmp">SNMP-Class instance</param>
        /// <param name="address">IP-Adress of the endpoint</param>
        /// <param name="snmpUsername">SNMPv3 Username</param>
        /// <param name="snmpPassword">SNMPv3 Password</param>
        /// <param name="index">Current base station index</param>
        /// <returns>Returns BaseStation object filled with data</returns>
        private BaseStation getBaseStation(SNMP snmp, IPAddress address, string snmpUsername, string snmpPassword,int index)
        {
            BaseStation bs = null;
            try
            {
                //first get created OID:
                Variable[,] response = snmp.getSNMPTableViaWalkVersion3(address, string.Format(BASE_STATION_TABLE,index),"",1,14,snmpUsername,"AUTHPRIV","SHA",snmpPassword,snmpPassword);
                // The loop runs on dimension 0, but it reads rows through dimension 1 by i. The
                // indexing relies on this pairing, so change both together.
                int itterator = response.GetLength(0);
                for (int i = 0; i < itterator; i++) 
                {
                    // When several rows carry a name, bs is rebuilt for each one, so the last
                    // named row wins.
                    Variable val1 = response[BASE_STATION_NAME-1, i];
                    string nameVal = "";
                    if(val1 != null)
                        nameVal = val1.Data.ToString();
                    // Trimming means a name made only of spaces counts as no name, and no station
                    // is built from that row.
                    if (nameVal == null)
                        nameVal = "";
                    else
                        nameVal = nameVal.Trim();

                    //name needs to be present to continue the process
                    if (!string.IsNullOrEmpty(nameVal))
                    {
                        //save values in base station
                        bs = new BaseStation();
                        bs.Name = nameVal;
                        //dates can be stored as string or are a timestamp which can be parsed
                        try
                        {
                            // If the text does not parse as a date, the raw string is kept. If it
                            // does parse, it is formatted with the current culture.
                            bs.DateFrom = DateTime.Parse(response[BASE_STATION_FROMDATE - 1, i].Data.ToString()).ToString();
                        }
                        catch (Exception)
                        {
                            bs.DateFrom = response[BASE_STATION_FROMDATE - 1, i].Data.ToString();
                        }
                        try
                        {
                            bs.DateTo = DateTime.Parse(response[BASE_STATION_TODATE - 1, i].Data.ToString()).ToString();
                        }
                        catch (Exception)
                        {
                            bs.DateTo = response[BASE_STATION_TODATE - 1, i].Data.ToString();
                        }

                        // Any non-integer counter throws here. The outer catch then discards the bs
                        // built so far and null is returned.
                        bs.Rpn = int.Parse(response[BASE_STATION_RPN - 1, i].Data.ToString());
                        bs.SyncLevel = int.Parse(response[BASE_STATION_SYNCLVL - 1, i].Data.ToString());
                        bs.Connections = int.Parse(response[BASE_STATION_CONNCOUNTER - 1, i].Data.ToString());
                        bs.ConnDrops = int.Parse(response[BASE_STATION_CONNDROP - 1, i].Data.ToString());
                        bs.BusyCnt = int.Parse(response[BASE_STATION_BUSY - 1, i].Data.ToString());
                        bs.AysncCnt = int.Parse(response[BASE_STATION_ASYNC - 1, i].Data.ToString());
                        // The -1 default can never go over a non-negative limit, so a counter that
                        // was not read counts as OK.
                        bs.CallDrops = int.Parse(response[BASE_STATION_CALLDROP - 1, i].Data.ToString());

                    }
                }
                    
            }
            catch (Exception e)
            {
                log4.Debug("Gigaset Basestation parsing",e);
                bs = null;
            }



            return bs;
        }
    }
}
