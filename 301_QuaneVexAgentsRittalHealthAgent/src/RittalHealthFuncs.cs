using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Linq;
using log4net;

namespace QuaneVex.Agents.RittalHealthAgent
{

    /// <summary>
    /// This monitoring agent checks Rittal climates.
    /// </summary>
    public class RittalHealthFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(RittalHealthFuncs));

        private StringBuilder oldMessage = new StringBuilder();

        // Summary
        const string OVERALL_DEVICE_STATE = ".1.3.6.1.4.1.2606.7.4.1.1.1.0"; //gives us the NUMBER of our overall device state .. NOT the string
        const string DEV_COUNT = ".1.3.6.1.4.1.2606.7.4.1.1.2.0"; //number of devices

        // Device
        const string DEV_TABLE = ".1.3.6.1.4.1.2606.7.4.1.2";
        const int DEV_NAME = 2; //Name of Device
        const int DEV_STATUS = 6; //How the device is currently doing (the status/firmware state of the device)
        const int DEV_FIRMWARE = 11; //Firmware version of the device


        // Var
        const string VAR_TABLE = ".1.3.6.1.4.1.2606.7.4.2.2";
        const int VAR_NAME = 3; //The name of the variable
        const int VAR_VAL_INT = 11; //If the var is Integer
        const int VAR_VAL_STR = 10; //if the var is a String

        /// <summary>
        /// This method is our main check method for our Rittal Health.
        /// We'll check multiple things here, like some basic availibility, Device Checks, ACs and Temp Alert System.
        /// We'll run the agent with sent arguments and will return a Result, with a State and maybe even a message..
        /// 
        /// This agent uses some custom included methods to genereate our quite big SNMP fest :) with tables etc.
        /// 
        /// Important: AC_Status value will just show us 0 (OK) or 1 (not OK).. The string is not send via the SNMP.. But there's a way around this, cause
        /// there are two tables. One for the actual Status (OK/Error)
        /// </summary>
        /// <param name="ip">IP of our Rittal Health Device.</param>
        /// <param name="community">SNMP Community</param>
        /// <param name="ignoreWarning">This bool should be used, so we won't get angry mails */texts, while the climate has just a small hiccup.
        /// The device won't ignore warnings.. it has an extra "DeviceWarning status". using ignoreWarning will ignore this and return a OK.</param>
        /// <param name="ignoreNullTemp"> Sometimes it makes sense to do the same.. (By default this is false). If the value is 0, we wont let :( it come through.. and will
        /// return a OK. It's important to check if this is really needed.</param>
        /// <param name="result">A prefilled QuaneVex QuaneVex.DataTypes.Agent.Result from our parent function.</param>
        /// <returns>Again the QuaneVex Result type.. a good example, how our lives get crazy. So we use this method to
        /// get the SNMP table of this device.. We filled the result.. and return it back to our parent function, who.. created it in the first place!</returns>
        public QuaneVex.DataTypes.Agents.Result getRittalInformation(string ip, string community, bool ignoreWarning, bool ignoreNullTemp, QuaneVex.DataTypes.Agents.Result result)
        {
            // The report builder is a field reset on each call, so one instance must not run two
            // checks at the same time.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Rittal Health Overview");
            oldMessage.AppendLine("----------------------------------------------------");
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Temperature);

            // Retries and a long timeout are used because these units answer slowly; with 3
            // retries at 25 seconds, one get can block for well over a minute.
            SNMP snmp = new SNMP(2);
            snmp.RetryCount = 3; //we can bump up our retrys!
            snmp.Timeout = 25000;

            //Extra: Lets also check if our SNMP actually works
            IPAddress ipAdrr = SNMP.getIPFromHostName(ip); //getIP from domain or IP after VALIDATING that we actually get an IP to begin with..

            //1. ping and isDeviceOnline and isPossible
            try
            {
                // A failed ping is retried once after ten seconds, and only the second failure
                // sets Critical.
                if (!snmp.isDeviceOnline(ip))
                { //Ping will return false..
                    log4.Debug("Device not online, ping failed, doing retry");


                    System.Threading.Thread.Sleep(10000); //sleep for ten seconds, this seems to be the time it takes for those devices to check the state

                    //2 times..
                    if (!snmp.isDeviceOnline(ip))
                    {
                        log4.Debug("Device not online, ping failed twice");
                        oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }

                }

                // The SNMP probe runs even after a failed ping, so both failures can be reported
                // together.
                if (!snmp.isPossible(ip, community))
                {
                    log4.Debug("SNMP isPossible failed");
                    System.Threading.Thread.Sleep(10000);

                    //Seems this agent uses strange NanoSNMP Agents.. and simple gets are not always working.. I would recommend, always to do 2 tests..
                    if (!snmp.isPossible(ip, community))
                    {
                        log4.Debug("SNMP isPossible failed twice");
                        oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }
            }
            catch (Exception e)
            {

                // Any exception during the probes counts as Critical and skips the detailed checks
                // below.
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }

            // Detailed checks run only while the state is still OK, so the prefilled result must
            // arrive with State OK.
            if (result.State == ResultState.OK)
            { //IS ALIVE?

                try
                {
                    //First we gonna check if our whole uafhängig rittal device is in a good state..
                    OverallState state = (OverallState)int.Parse(snmp.getSNMPValue(ipAdrr, OVERALL_DEVICE_STATE, community)); //since it's an int, we actually gonna map it to our struct...
                    ResultValue healthVal = null;

                    /*
                      #1: Health Status
                      State we get from SNMP is an int.. normal states are OK or warn.. basically anything else is an error..
                      We dont have to check the nonSerious Reason do we? CAUSE EVERYHING WILL FIRE AN ERROR ANYWAY



                      Ok :|         = 1
                     Warnung :|     = 2
                   * Alarm :|       = 3
                   * Device_detected = 4  -> found a new device :) check devices! yay!
                   * Device_lost     = 5    -> lost a device :( sadly this is an important state.. so we will NOT exclude this
                   * Device_changed  = 6    -> device had been changed
                   * Update = 7            -> device is upgrading its firmware

                     */

                    //so here, we maybe not ignore warnings, we're now checking every state to know... like everyone does..
                    //if the warning setting is set to ignore.. we can simply create a health val with state ok...
                    if (!ignoreWarning)
                    {
                        if (state == OverallState.ok)
                        {
                            healthVal = new ResultValue(ResultState.OK);
                            oldMessage.AppendLine("--OK: Rittal Summary State is" + state.ToString());
                        }
                        else
                        {
                            healthVal = new ResultValue(ResultState.Critical);
                            oldMessage.AppendLine("--ERROR: Rittal Summary State is" + state.ToString());
                            result.State = ResultState.Critical;
                        }
                    }
                    else
                    {
                        //only do this if the warning not hit device_lost or alarm.. (any serious state, eh?)
                        if ((state == OverallState.ok) || (state == OverallState.warning))
                        {
                            healthVal = new ResultValue(ResultState.OK);
                            oldMessage.AppendLine("--OK: Rittal Summary State is" + state.ToString());
                        }
                        else
                        {
                            healthVal = new ResultValue(ResultState.Critical);
                            oldMessage.AppendLine("--ERROR: Rittal Summary State is" + state.ToString());
                            result.State = ResultState.Critical;
                        }
                    }

                    healthVal.addValue("stateStr", state.ToString());

                    //2: Device Count: How many devices does this Standalone device has? Luckly the Rittal Device knows it... and let us know trough this oid

                    int deviceCnt = int.Parse(snmp.getSNMPValue(ipAdrr, DEV_COUNT, community));
                    oldMessage.AppendLine("--Number of Devices:" + deviceCnt.ToString());
                    healthVal.addValue("devicesCnt", deviceCnt);
                    result.addValue("health", healthVal);
                    oldMessage.AppendLine();

                    //start with the devices..

                    oldMessage.AppendLine("Device Overview");
                    oldMessage.AppendLine("-------------------------------------------");
                    // The device walk is read as a table of 15 columns; the column constants are
                    // 1-based, hence the minus one.
                    Variable[,] rittalTable = snmp.getSnmpTableViaWalk(ipAdrr, DEV_TABLE, community, DEV_NAME - 1, 15);

                    //Loop trough our devices..

                    int devsTrough = 0; //count how many devs are passing our requirements.. if we are passing th ekaf anyway..

                    //first do this, because we wanna count how many devs we really have..
                    int intenalDevCount = rittalTable.GetLength(0); //amount of roles 

                    int devOOcnt = 0; //how many devices pass our out of check

                    List<ResultValue> devResVals = new List<ResultValue>(); //just store our message here with the following structure

                    // <resultValue state="Critical" id="defaultID" triggerTime="">
                    //    <items state="Critical">
                    //        <stateStr>Device_detected_confirmation_required</stateStr>
                    //       <firmware>2.43</firmware>
                    //       <name>Test</name>
                    //    </items>
                    //    <succCnt>17</succCnt>
                    //</resultValue>
                    for (int i = 0; i < deviceCnt && i < intenalDevCount; i++)
                    {
                        ResultValue devRveMsg = null;

                        string name = "N/A";

                        try
                        {
                            name = rittalTable[i, DEV_NAME - 1].Data.ToString();
                        }
                        catch (Exception e) { }

                        string firmware = rittalTable[i, DEV_FIRMWARE - 1].Data.ToString();
                        // Name is guarded, but firmware and status are not, so a missing cell or a
                        // non-numeric status aborts the device section and everything after it.
                        DevState devState = (DevState)int.Parse(rittalTable[i, DEV_STATUS - 1].Data.ToString());

                        oldMessage.AppendLine("--Name: " + name);
                        oldMessage.AppendLine("----Firmware: " + firmware);

                        // A running firmware update counts as healthy here, while a pending update
                        // falls through to Critical.
                        if (devState == DevState.OK || devState == DevState.Firmware_update_running)
                        {
                            devRveMsg = new ResultValue(ResultState.OK);
                            oldMessage.AppendLine("----OK: Device has the state " + devState.ToString());

                            devOOcnt++;
                        }
                        else
                        {
                            devRveMsg = new ResultValue(ResultState.Critical);
                            oldMessage.AppendLine("----ERROR: Device has a bad state " + devState.ToString());
                            result.State = ResultState.Critical;
                        }

                        devRveMsg.addValue("name", name);
                        devRveMsg.addValue("firmware", firmware);
                        devRveMsg.addValue("devStateStr", devState.ToString());
                        devResVals.Add(devRveMsg);
                    }

                    //are we having devices?
                    if (devResVals.Count > 0)
                    {

                        ResultValue devOOVal = null;

                        // The summary is OK only when every device row passed, for example 3 rows
                        // with devOOcnt 3; a single failure makes it Critical.
                        if (devResVals.Count == devOOcnt)
                        {
                            //everything ok
                            devOOVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            //just one is failing.. no importan whih one - alert
                            devOOVal = new ResultValue(ResultState.Critical);
                        }

                        devResVals.ForEach((items) =>
                        {
                            devOOVal.addValue("items", items);
                        });

                        //append # of devices in a good state
                        devOOVal.addValue("succCnt", devOOcnt);

                        //finish it off..
                        result.addValue("device", devOOVal);
                    }
                    else
                    {
                        //err our agent found no devices..
                        result.addValue("noDevErr", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }



                    //Walk our all available things..
                    rittalTable = snmp.getSnmpTableViaWalk(ipAdrr, VAR_TABLE, community, VAR_NAME - 1, 23);
                    // An empty variable table gets one retry after ten seconds; if the retry is
                    // still empty, no temperature entries are found and noTempErr is raised below.
                    if (rittalTable.GetLength(0) == 0)
                    {
                        //so empty.. and state should be critical
                        //do retry -10 seconds sleep..
                        System.Threading.Thread.Sleep(10000);

                        rittalTable = snmp.getSnmpTableViaWalk(ipAdrr, VAR_TABLE, community, VAR_NAME - 1, 23);
                    }

                    List<ResultValue> tempResVals = new List<ResultValue>();
                    List<TempAlert> tempalertObjs = getTempFromResult(rittalTable, ignoreNullTemp);
                    AirCondition airCon = getAirFromResult(rittalTable);

                    if (tempalertObjs.Count > 0)
                    {
                        //we actually have temps here.. do go trough them and set them..
                        devsTrough = 0; //reuse this.. to count how many things are passing.. if we are passing th ekaf anyway..

                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Temperature Overview");
                        oldMessage.AppendLine("-------------------------------------------");


                        foreach (TempAlert item in tempalertObjs)
                        {

                            log4.Debug("TempObj-Output: " + item.ToString());
                            ResultValue tempResult = new ResultValue(ResultState.Warning);
                            bool isInRange = false;

                            //only check triggered alert if the warning is not ignored..
                            if (!ignoreWarning)
                            {
                                // All four limits are strict, so a reading exactly on a limit
                                // counts as out of range. With unset limits of 0 every reading
                                // fails, since TempNow must be below 0 and above 0 at once.
                                if ((item.TempNow < item.TempHighAlarm) && (item.TempNow < item.TempHighWarning) && (item.TempNow > item.TempLowAlarm) &&
                                        (item.TempNow > item.TempLowWarning))
                                {
                                    isInRange = true; //value is in range.. soo  .. everything ok actully..
                                }
                            }
                            else
                            {
                                if ((item.TempNow < item.TempHighAlarm) && (item.TempNow > item.TempLowAlarm))
                                { //just check about alarms
                                    isInRange = true; //value is in range.. soo  .. everything ok actully..
                                }

                                // With warnings ignored, any status text containing "warn" passes
                                // regardless of the measured value, so only alarm-level states can
                                // fail the sensor.
                                if (item.State.ToLower().Contains("warn"))
                                {
                                    //no matter if the values are higher.. we should return it as a "OK" if the warning is ignored..
                                    isInRange = true;
                                }
                            }


                            //17.10.2019: Bugfix. Rittal devices may always return temps of "0"
                            //So that is why we are implementing an "ignoreNullTemp" option.. so that we can globaly ingore absolute bullshit values coming from any temp sensor..
                            //i.E. : Temperature is actually "0", but the sensor reports it just as 00022 with the Type "Temprature", this Agent here wll report a false positive and say
                            //the temperature is critical..


                            String temp_name_for_log = string.Empty;

                            if (!string.IsNullOrEmpty(item.DisplayName)) {
                                temp_name_for_log = item.DisplayName;
                            } else {
                                temp_name_for_log = item.Desc;
                            }
                            
                            oldMessage.AppendLine("--Check on: " + temp_name_for_log);
                            oldMessage.AppendLine("-----Temperature Value: " + item.TempNow.ToString());
                            // An ignored zero reading is counted as passing, yet its per-item
                            // state is Warning rather than OK, so it stays visible in the result.
                            if (item.IgnoreAlert)
                            {
                                tempResult.addValue("summaryState", ResultState.Warning);
                                tempResult.addValue("tempState", ResultState.Warning);
                                devsTrough++;
                                oldMessage.AppendLine("-----OK: Temperature Status is " + item.State);
                                

                            }
                            else if (isInRange)
                            {
                                tempResult.addValue("summaryState", ResultState.OK);
                                tempResult.addValue("tempState", ResultState.OK);

                                devsTrough++;

                                oldMessage.AppendLine("-----OK: Temperature Status is " + item.State);
                            }
                            else
                            {
                                tempResult.addValue("summaryState", ResultState.Critical);
                                tempResult.addValue("tempState", ResultState.Critical);
                                result.State = ResultState.Critical;
                                oldMessage.AppendLine("-----ERROR: Temperature Status is " + item.State);
                            }
                            tempResult.addValue("stateStr", item.State);
                            tempResult.addValue("currentTemp", item.TempNow);

                            

                            tempResult.addValue("desc", temp_name_for_log);
                            // Measurements are keyed by the raw Desc row name, not the display
                            // name, so two sensors with equal Desc share one measurement key.
                            result.MeasurementValues.setValue(item.Desc, item.TempNow);

                            tempResVals.Add(tempResult);
                        }

                        if (tempResVals.Count > 0)
                        {
                            //check if everything is ok (from temp.Desc)..
                            ResultValue tempOOVal = null;

                            // The temperature summary is OK only when every sensor passed, either
                            // by range or by an ignored alert.
                            if (tempResVals.Count == devsTrough)
                            {
                                //everything ok
                                tempOOVal = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                //just one is failing.. no importan whih one - alert
                                tempOOVal = new ResultValue(ResultState.Critical);
                            }

                            tempResVals.ForEach((items) =>
                            {
                                tempOOVal.addValue("items", items);
                            });

                            //append # of temperature checks that passed
                            tempOOVal.addValue("succCnt", devsTrough);

                            //finish it off..
                            result.addValue("tempAlert", tempOOVal);
                        }


                    } //all alerts ...
                    else
                    {
                        result.addValue("noTempErr", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }

                    // The airflow section is optional; without airflow rows the check neither
                    // passes nor fails on it.
                    if (airCon != null)
                    {
                        //we actually have an air condition here.. check it

                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Air Condition Overview");
                        oldMessage.AppendLine("-------------------------------------------");

                        ResultValue ac = null;


                        oldMessage.AppendLine("--Check on: " + airCon.State);
                        //check for the AC
                        if (airCon.State.Contains("OK"))
                        {
                            ac = new ResultValue(ResultState.OK);
                            oldMessage.AppendLine("-----OK: Air Status is " + airCon.State);
                        }
                        else
                        {
                            ac = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            oldMessage.AppendLine("-----ERROR: Air Status is " + airCon.State);
                        }

                        ac.addValue("desc", airCon.Desc);
                        ac.addValue("stateStr", airCon.State);

                        result.addValue("airCon", ac);


                    }

                }
                catch (Exception e)
                {
                    result.State = ResultState.Critical;
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured during the execution of our rittal device check!");
                    log4.Debug("RittalHealthAgent unknown error: ", e);
                }
            }

            // The report is written on every path, including the offline and SNMP failure paths,
            // because result.State alone decides whether the detailed section runs.
            result.Message = oldMessage.ToString();
            return result;
        }

        private class AirCondition
        {
            private string desc = string.Empty;
            private string state = string.Empty;


            public AirCondition()
            {
            }


            public string Desc
            {
                get => desc;
                set => desc = value;
            }
            public string State { get => state; set => state = value; }
        }

        /// <summary>
        /// This method will generall check if the SNMP Table has an AC entry in it, and will return an AC Object if so, or just a NULL.
        /// </summary>
        /// <param name="tableResult"></param>
        /// <returns></returns>
        private AirCondition getAirFromResult(Variable[,] tableResult)
        {
            //Important structure:
            int len = tableResult.GetLength(0);
            // Rows are scanned across the whole table, and a later match overwrites an earlier
            // one, so with several airflow units only the last one's values survive.
            AirCondition ac = new AirCondition();
            for (int i = 0; i < len; i++)
            {
                String name = "N/A";
                try
                {
                    name = tableResult[i, 2].Data.ToString();
                }
                catch (Exception e) { }
                string valStr = tableResult[i, VAR_VAL_STR - 1].Data.ToString();
                // A non-numeric cell leaves 0. The parsed value is not used.
                int valInt = 0;
                int.TryParse(tableResult[i, VAR_VAL_INT - 1].Data.ToString(), out valInt);

                if (name.Contains("Air flow.Desc"))
                {
                    ac.Desc = valStr;
                }
                else if (name.Contains("Air flow.Status"))
                {
                    ac.State = valStr;
                }
            }

            // Null is returned only when neither description nor status was found; a description
            // without a status returns an object whose State is empty, and empty State fails the
            // OK check.
            if (string.IsNullOrEmpty(ac.State) && string.IsNullOrEmpty(ac.Desc))
            {
                return null; //no AC is found..
            }

            return ac;

        }


        /// <summary>
        /// The holder for one sensor assembled from several variable rows; limits default to 0
        /// until their rows are seen.
        /// </summary>
        private class TempAlert
        {

            private string desc = string.Empty;
            private string displayName = string.Empty;
            private string state = string.Empty;
            private double tempNow = 0.0d;
            private double tempHighWarning = 0.0d;
            private double tempLowWarning = 0.0d;
            private double tempHighAlarm = 0.0d;
            private double tempLowAlarm = 0.0d;
            private bool ignoreAlert = false;

            public string Desc { get => desc; set => desc = value; }
            public double TempNow { get => tempNow; set => tempNow = value; }
            public double TempHighAlarm { get => tempHighAlarm; set => tempHighAlarm = value; }
            public double TempLowAlarm { get => tempLowAlarm; set => tempLowAlarm = value; }
            public double TempHighWarning { get => tempHighWarning; set => tempHighWarning = value; }
            public double TempLowWarning { get => tempLowWarning; set => tempLowWarning = value; }
            public string State { get => state; set => state = value; }
            public bool IgnoreAlert { get => ignoreAlert; set => ignoreAlert = value; }
            public string DisplayName
            {
                get => displayName;
                set => displayName = value;
            }

            public override string ToString()
            {
                return $"ignoreAlert: {ignoreAlert}; desc: {desc}; state: {state}; tempNow: {tempNow}; tempHighWarning: {tempHighWarning}; tempLowWarning: {tempLowWarning}; tempHighAlarm: {tempHighAlarm}; tempLowAlarm: {tempLowAlarm};";

            }
        }



        /// <summary>
        /// This method will generall check if the SNMP Table has an Temperature Entry in it.., and will return an temp alert object from .. that temp obj..
        /// </summary>
        /// <param name="tableResult"></param>
        /// <returns></returns>
        private List<TempAlert> getTempFromResult(Variable[,] tableResult, bool ignoreNullTemp)
        {
            //so how is this device handling this Alert set point warning system? It does this with multiple SNMP Entries..

            //1. First we resolve our temperature that is currently messured.. (and the status of messuring)
            //2. Then we get the Default Temps which are the lower/higher temperatures without a problem..
            //3. Then we compare .. and check if something is weird with our current temperatures.. :)

            // Type and Num and description matches so, we got multiple entries - all foreach with the type too.. so that means, prefilled our entyr and return the TempAlert..
            //also check if the status matches what we get, not much of a purpose here, think we gonna reduce the complexity.. so we just ignore this in the first place and
            //try to solve this alert with the set rules

            //Important structure:
            // [n][0] ..
            // [n][2] .. Desc like : Temperature.Value 
            // [n][9] .. Str  unit like: °C / %RH .. and maybe the status string
            // [n][10] ..int value

            int len = tableResult.GetLength(0);
            List<TempAlert> tempAlertSet = new List<TempAlert>();
            TempAlert newSet = new TempAlert();

            for (int i = 0; i < len; i++)
            {

                string name = "N/A";
                try
                {
                    name = tableResult[i, 2].Data.ToString();
                }
                catch (Exception e) {
                    //this -.-
                }

                newSet.Desc = name;

                string strVal = string.Empty;
                try
                {
                    strVal = tableResult[i, 9].Data.ToString();
                }
                catch (Exception e) {
                    //this -.-
                }

                //if the name contains the .DescName thing..
                if (name.Contains("Temperature.DescName"))
                {
                    //we have now the description saved..
                    try {
                        newSet.DisplayName = tableResult[i, 9].Data.ToString();
                    } catch (Exception excp) {
                    }
                    
                }

                int valInt = 0;
                try
                {
                    // A parse failure leaves 0, which becomes a 0 reading or a 0 limit.
                    valInt = int.Parse(tableResult[i, VAR_VAL_INT - 1].Data.ToString());
                } catch (Exception e) {
                    //lol -.-
                }

                //my favourite.. -.-
                //set our values with division by 100 because of definition..
                if (name.Contains("SetPtHighAlarm"))
                {
                    // Values are in hundredths, so 2350 becomes 23.5.
                    newSet.TempHighAlarm = valInt / 100d;
                }
                else if (name.Contains("SetPtLowAlarm"))
                {
                    newSet.TempLowAlarm = valInt / 100d;
                }
                else if (name.Contains("SetPtHighWarning"))
                {
                    newSet.TempHighWarning = valInt / 100d;
                }
                else if (name.Contains("SetPtLowWarning"))
                {
                    newSet.TempLowWarning = valInt / 100d;
                }
                else if (name.Contains("Temperature.Value"))
                {
                    newSet.TempNow = valInt / 100d;
                }
                else if (name.Contains("Temperature.Status"))
                {
                    //bugfix for 0 Temps.. bleh

                    if (ignoreNullTemp) {
                        //only do this if the setting is on
                        if (newSet.TempNow == 0.0d) {
                            //bugfix.. sometimes there's no error.. or warning just a status of "Temp" lol.. so the user wants to ignore that
                            //also the temprature is 0... so, it's a bug and should also be fixable with a terminall command..
                            newSet.IgnoreAlert = true;
                        }
                    }



                    newSet.State = strVal;
                    tempAlertSet.Add(newSet);
                    // A fresh object starts the next sensor, so no values leak between sensors.
                    newSet = new TempAlert();

                    //temprature at the end of loop, cause theoretically, we should have all our temp informattion, the status is important
                    oldMessage.AppendLine(); //APPEND NEW LINE
                }
            }
            return tempAlertSet;
        }

        /// <summary>
        /// Returns an empty set of remote devices.
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="community"></param>
        /// <returns></returns>
        public Dictionary<string, string> getRemoteDevices(string ip, string community)
        {
            // Always returns an empty dictionary; the parameters are unused.
            Dictionary<string, string> remote_devices = new Dictionary<string, string>();
            try
            {
                remote_devices = new Dictionary<string, string>();
            }
            catch (Exception e)
            {
                log4.Debug("Cisco Meraki remoteDevice Exception: ", e);

            }
            return remote_devices;
        }



        private enum DevState
        {
            Device_not_available = 1,
            OK = 2,
            Device_detected_confirmation_required = 3,
            Device_lost = 4,
            Device_changed = 5,
            Error = 6,
            Firmware_update_pending = 7,
            Firmware_update_running = 8
        };

        private enum OverallState
        {
            ok = 1,
            warning = 2,
            alarm = 3,
            detected = 4,
            lost = 5,
            changed = 6,
            update = 7
        }

    }
}
