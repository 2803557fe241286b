/*
 * Checks whether a server is registered with the vendor, checks its warranty and booked service,
 * then checks the health of one RAID controller, and writes everything into the caller's Result
 * along with a readable report. The overloads of getMisaviaRaidInfo fill in default values and
 * each one passes on to the next, ending in the longest overload. That method first verifies the
 * machine through MisaviaInformation, with optional SensorDB storage of the warranty date for 72
 * hours. It runs an Intel, MegaRaid or Adaptec helper only if the Result's state is still Ok after
 * that step, and copies the helper's JSON output into result values. The instance keeps the vendor
 * decision, the fetched vendor data and the warranty date between calls, so reusing one object
 * avoids fetching the data again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.Misavia;
using Newtonsoft.Json.Linq;
using log4net;
using QuaneVex.Agents.Helpers.Sensor;

using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agents.IntelRAIDStatusAgent;
using QuaneVex.Agents.MegaRaidCLICheckAgent;
using QuaneVex.Agents.AdaptecRaidControllerAgent;
using QuaneVex.Agent.ContainerLink;


namespace QuaneVex.Agents.WelteRix {

    /// <summary>
    /// Holds vendor-verification state across calls, so one instance should be reused for a given
    /// machine rather than created fresh each time.
    /// </summary>
    class MisaviaRaidFuncs {

        /// <summary>
        /// Logs under the WelteRix logger, so entries from this class appear under that name rather
        /// than under MisaviaRaidFuncs.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WelteRix));

        /// <summary>
        /// Tri-state: -1 means not yet decided, 0 means not a vendor system, 1 means a vendor
        /// system. Once it is set to 1 it is never recomputed for this instance.
        /// </summary>
        private int isMisaVia = -1;

        /// <summary>
        /// Starts at DateTime.MinValue and keeps the last known warranty date between calls. It
        /// comes either from the database cache or from the vendor data, and stays MinValue until
        /// one of them supplies a value.
        /// </summary>
        private DateTime warrantyDate = DateTime.MinValue;

        /// <summary>
        /// Vendor data fetched for the current serial. It stays null until a non-empty serial is
        /// seen, and it is reloaded once its TimeStamp is more than 72 hours old.
        /// </summary>
        private MisaviaInformation blueData;

        /// <summary>
        /// Shortest overload: it uses a warranty threshold of 30 days and otherwise passes its
        /// arguments through unchanged.
        /// </summary>
        public Result getMisaviaRaidInfo(
            string chosenController, string consolePath, bool ignoreBattery,
            bool ignoreSmart, string serialNumber,
            bool useMisaviaService, int mediaErrThresh, Agent.ContainerLink.IContainerLink link, Result result
        ){
            // Passes 30 as warrantyMinDays. With the default, a warranty fewer than 30 days away
            // is reported as an error.
            return getMisaviaRaidInfo ( chosenController,  consolePath,  ignoreBattery,
            ignoreSmart,  serialNumber, useMisaviaService, mediaErrThresh, 30, link, result );
        }

        /// <summary>
        /// Adds an explicit warranty threshold and turns off ignoring of Adaptec cache events.
        /// </summary>
        public Result getMisaviaRaidInfo(
            string chosenController, string consolePath, bool ignoreBattery,
            bool ignoreSmart, string serialNumber,
            bool useMisaviaService, int mediaErrThresh, int warrantyMinDays, Agent.ContainerLink.IContainerLink link, Result result
        ){
            // Passes ignoreAdaptecCache as false, so the Adaptec branch skips its ignored-event
            // section.
            return getMisaviaRaidInfo ( chosenController,  consolePath,  ignoreBattery,
            ignoreSmart,  serialNumber, useMisaviaService, mediaErrThresh, warrantyMinDays, false, link, result );

        }


        /// <summary>
        /// Adds the Adaptec cache flag and passes "warn" as the report level for controller events.
        /// </summary>
        public Result getMisaviaRaidInfo(
            string chosenController, string consolePath, bool ignoreBattery,
            bool ignoreSmart, string serialNumber,
            bool useMisaviaService, int mediaErrThresh, int warrantyMinDays,
            bool ignoreAdaptecCache, Agent.ContainerLink.IContainerLink link,
            Result result
        ) {
            // The "warn" string is handed unchanged to the Intel, MegaRaid and Adaptec helpers; it
            // is not read here.
            return getMisaviaRaidInfo ( chosenController, consolePath, ignoreBattery, ignoreSmart, serialNumber, useMisaviaService, mediaErrThresh, warrantyMinDays, ignoreAdaptecCache, link, "warn", result );
        }

        /// <summary>
        /// Adds the report level and calls the full overload without a SensorDB, so the 72-hour
        /// warranty cache is neither read nor written.
        /// </summary>
        public Result getMisaviaRaidInfo(
            string chosenController, string consolePath, bool ignoreBattery,
            bool ignoreSmart, string serialNumber,
            bool useMisaviaService, int mediaErrThresh, int warrantyMinDays,
            bool ignoreAdaptecCache, Agent.ContainerLink.IContainerLink link,
            string reportLevelEventsRaw, Result result
        ) {
            // A null db makes the full overload skip both the cache read and the cache write, so
            // vendor data decides the warranty date every time.
            return getMisaviaRaidInfo ( chosenController, consolePath, ignoreBattery, ignoreSmart, serialNumber, useMisaviaService, mediaErrThresh, warrantyMinDays, ignoreAdaptecCache, link, reportLevelEventsRaw, null, result );
        }

        /// <summary>
        /// Runs vendor verification first and then, if the state is still Ok, one controller check.
        /// It mutates and returns the same Result that was passed in, and overwrites its Message
        /// with the report built here.
        /// </summary>
        public Result getMisaviaRaidInfo(
            string chosenController, string consolePath, bool ignoreBattery,
            bool ignoreSmart, string serialNumber,
            bool useMisaviaService, int mediaErrThresh, int warrantyMinDays,
            bool ignoreAdaptecCache, Agent.ContainerLink.IContainerLink link,
            string reportLevelEventsRaw, SensorDB db, Result result
        ) {
            StringBuilder message = new StringBuilder();

            // A serial must be exactly seven digits. Anything else is cleared so that it cannot be
            // sent to the vendor lookup, though the machine's own vendor serial may replace it
            // below.
            if ( !checkSerialValidation ( serialNumber ) ) {
                log4.Debug ( "No valid serial entered" );
                serialNumber = string.Empty;
            }

            message.AppendLine( "Misavia RAID Overview" );
            message.AppendLine( "------------------------------------" );

            try {
                // Stays true unless a fresh database entry supplies the warranty date. While true,
                // the date is taken from the vendor data and written back to the database.
                bool dataUpd = true;

                try {
                    if ( db != null ) {
                        // Both keys are written with DateTime.ToString() further down and read
                        // back with DateTime.Parse, so they round-trip under the same current
                        // culture.
                        string dbData = db.readFromDB ( "lastSuccessfullVerification" );

                        if ( !string.IsNullOrEmpty ( dbData ) ) {
                            DateTime lastCheck = DateTime.Parse( dbData );

                            // Example: a stored check from 50 hours ago is still fresh, so the
                            // cached date is used and dataUpd becomes false. A check from 80 hours
                            // ago falls through and keeps dataUpd true.
                            if ( ( DateTime.Now - lastCheck ).TotalHours < 72 ) {
                                // If the stored warranty text fails to parse, the exception is
                                // caught below before dataUpd is cleared, so the vendor data is
                                // used instead.
                                warrantyDate = DateTime.Parse ( db.readFromDB ( "WarrantyTime" ) );
                                dataUpd = false;
                            }
                        }
                    }
                }
                catch ( Exception ) {
                    log4.Debug("Blue-RAID - read data from database failed");
                }

                // A serial reported by the machine itself takes precedence over the entered one,
                // and it is used without the seven-digit check.
                string MisaviaSerial = MisaviaInformation.getMisaviaSerialNumber ();
                if ( !string.IsNullOrEmpty ( MisaviaSerial ) )
                    serialNumber = MisaviaSerial;

                try {
                    // With no serial, nothing is loaded. blueData then keeps whatever it held from
                    // an earlier call, or stays null.
                    if (!string.IsNullOrEmpty(serialNumber)) {
                        if (blueData == null) {
                            log4.Debug ( "Blue-RAID - init misavia data" );
                            blueData = new MisaviaInformation();
                            blueData.loadInformationFromWebInterface(link, serialNumber);
                        }
                        else if ( blueData.Data.TimeStamp < DateTime.Now.AddHours(-72) ) {
                            log4.Debug ( "Blue-RAID - misavia data too old, re-init" );
                            blueData.loadInformationFromWebInterface(link, serialNumber);
                        }
                    }

                    // When blueData is still null, this line throws and the exception is swallowed
                    // below. When the warranty date is unset, the thread blocks for 20 seconds and
                    // tries one more load, on every call while the date stays unset.
                    if ( blueData.Data.WarrantyDate.Date == DateTime.MinValue ) {
                        System.Threading.Thread.Sleep ( 20 * 1000 );
                        log4.Debug("Blue-RAID - reload when WarrantyDate is invalid");
                        blueData.loadInformationFromWebInterface(link, serialNumber);
                    }
                }
                catch (Exception ) {
                    //We couldn't retrieve the misavia data; we will retry next time.
                }

                // Decided again on each call until the machine counts as a vendor system. Either
                // the local check or a successful vendor detection marks it as one. If blueData is
                // still null here and the local check is false, this throws into the outer catch
                // and the value stays as it was.
                if (this.isMisaVia != 1)
                    this.isMisaVia = 
                            MisaviaInformation.isMisaViaServer() || 
                            blueData.Detected 
                            ? 1 : 0;
                    
                // A machine that is not a vendor system gets an Error state here, which also
                // prevents any RAID controller check further down.
                if (this.isMisaVia == 0) {
                    ResultValue rvError = new ResultValue(ResultState.Error);
                    result.addValue("blueVerErr",rvError);
                    result.State = ResultState.Error;
                    message.AppendLine("-No Misavia system detected!");
                    
                }
                else if(blueData != null) {
                    // The service details are reported only when the vendor lookup recognised the
                    // serial; otherwise a bare noValidSerialInfo marker is added.
                    if (blueData.Detected) {
                        if ( dataUpd ) {
                            // Only on a cache miss is the vendor's warranty date adopted. On a
                            // cache hit the date read from the database is kept.
                            warrantyDate = blueData.Data.WarrantyDate;

                            log4.Debug("Warranty Date: " + warrantyDate.ToString());

                            try {
                                // An unset warranty date is never stored, so the 72-hour cache
                                // only ever holds a date that came from a successful lookup.
                                if ( db != null && warrantyDate.Date != DateTime.MinValue ) {
                                    db.saveInDB("lastSuccessfullVerification", DateTime.Now.ToString());
                                    db.saveInDB ("WarrantyTime", warrantyDate.ToString () );
                                }
                            }
                            catch ( Exception ) {
                                log4.Debug("Blue-RAID - wirte data in database failed");
                            }
                        }

                        // With no serial, no misaviaSvcInfo block is added at all, even for a
                        // detected system.
                        if ( !string.IsNullOrEmpty ( serialNumber ) ) {
                            ResultValue resultValue = new ResultValue(ResultState.Info);
                            // Cleared by either a warranty failure or a booking mismatch, and
                            // turned into summaryState at the end of this block.
                            bool success = true;
                        
                            try {
                                message.AppendLine("--INFO: Serial number is " + serialNumber);
                            
                                resultValue.addValue("serial", serialNumber);
                            }
                            catch(Exception ) { }
                    
                        
                            // Example: a date 10 days and 12 hours away gives 10.5. With the
                            // default threshold of 30, that is below the threshold and takes the
                            // error branch. An unset date gives a large negative value and falls
                            // there too.
                            double days = Math.Round(( warrantyDate - DateTime.Now ).TotalDays, 1);

                            // A threshold of zero or less turns off the warranty comparison, and
                            // the date is reported as information only.
                            if (warrantyMinDays > 0) {
                                if (days < warrantyMinDays) {
                                    resultValue.addValue("warrState", ResultState.Error);

                                    message.AppendLine("--ERROR: Warranty date expired on " + warrantyDate.ToString());
                                    result.State = ResultState.Error;
                                    success = false;
                                }
                                else {
                                    resultValue.addValue("warrState", ResultState.Ok);
                                    message.AppendLine("--OK: Warranty date expires on " + warrantyDate.ToString());
                                 }
                                resultValue.addValue("warrDate", warrantyDate.ToString());
                            }
                            else {
                                resultValue.addValue("warrState", ResultState.Info);
                                message.AppendLine("--Info: Warranty date expires on " + warrantyDate.ToString());
                                resultValue.addValue("warrDate", warrantyDate.ToString());
                            }

                            // Both directions of mismatch are errors: booked with the vendor but
                            // not configured, or configured but not booked. isBooked records which
                            // side holds the booking.
                            if ( blueData.Data.BookedService != useMisaviaService ) {
                                resultValue.addValue("bookState", ResultState.Error);
                                message.AppendLine("--ERROR: Service mismatch!! Please match the Misavia service booked setting.");
                                result.State = ResultState.Error;
                                success = false;
                                if ( blueData.Data.BookedService ) {
                                    resultValue.addValue("isBooked", 1);
                                    message.AppendLine("------Service is booked on Misavia side.");
                                }
                                else {
                                    resultValue.addValue("isBooked", 0);
                                    message.AppendLine("------Service is not booked on Misavia side.");
                                }
                            }
                            else {
                                // When the settings match, isBooked still records whether the
                                // service is booked, for display.
                                resultValue.addValue("bookState", ResultState.Ok);

                                if ( blueData.Data.BookedService ) {
                                    resultValue.addValue("isBooked", 1);
                                    message.AppendLine("--OK: Service booked!! ");
                                }
                                else {
                                    message.AppendLine("--OK: Service not booked!! ");
                                    resultValue.addValue("isBooked", 0);
                                }
                            }

                            try {
                                // Kept inside its own try, so a failure here only drops the
                                // timestamp field and leaves the rest of the block intact.
                                resultValue.addValue("timestamp", blueData.Data.TimeStamp.ToString());
                            }
                            catch (Exception ) { }

                            // summaryState is Error if either the warranty check or the booking
                            // check failed; otherwise it is Ok.
                            if ( success )
                                resultValue.addValue("summaryState", ResultState.Ok );
                            else
                                resultValue.addValue("summaryState", ResultState.Error );
                                
                            result.addValue("misaviaSvcInfo", resultValue);
                        }
                    }
                    else {
                        // Added when a vendor system was confirmed, for example by the local
                        // check, but the lookup did not recognise the serial.
                        result.addValue("noValidSerialInfo", new ResultValue() );
                    }
                }
                else {
                    // Reached when the machine counts as a vendor system but no vendor data
                    // exists, usually because no serial was available. This is an error only when
                    // the service is expected to be booked.
                    if (useMisaviaService) {
                        result.State = ResultState.Error;
                        result.addValue("serialErr", new ResultValue(ResultState.Error));
                        message.AppendLine("--ERROR: No serial number detected. Please enter the serial number manually.");
                    }
                    
                }


            }
            catch(Exception ex) {
                // Reached for any exception from the verification block, including the null vendor
                // data case described in the comment above the vendor decision.
                log4.Error("Misavia wmi ident failed", ex);
                message.AppendLine("-Verification failed for Misavia system. Please contact support if this problem is not just temporarely.");
                result.State = ResultState.Error;
                result.addValue("unknownVeriErr", new ResultValue(ResultState.Error));
            }
            

          
                // Only a still-Ok result goes on to check a controller. Any verification error, or
                // a non-Ok state passed in by the caller, leaves the report with the verification
                // section alone.
                if(result.State == ResultState.Ok) {
                try {
                    // In auto mode, counts how many controller families appear to be installed.
                    // More than one adds an informational autoDetIn flag, because only the first
                    // match below is checked.
                    if(chosenController == "auto") {
                        int opts = 0;
                        bool isIntelVROC = DetectFunctions.hasIntelRaidInstalled() ||
                                   DetectFunctions.hasIntelRaidWebConsoleInstalled() ||
                                   IntelRAIDStatusFuncs.isIntelVROC();
                        if (isIntelVROC)
                            opts++;
                        if(DetectFunctions.isAdaptecInstalled())
                            opts++;
                        if(DetectFunctions.isMegaRaidInstalled())
                            opts++;
                        if(opts > 1) {
                            result.addValue("autoDetIn", new ResultValue(ResultState.Info));
                        }
                    }
                }
                catch (Exception) { }

                // Added as raidInfo after the branch below. Its opt value is set only when a
                // controller family was actually chosen.
                ResultValue rvRaidType = new ResultValue(ResultState.Info);

                // Auto mode checks the families in fixed order: Intel first, then MegaRaid, then
                // Adaptec. Naming a family explicitly always enters its branch, even if detection
                // would find nothing.
                if (chosenController == "intel"
                    || (( DetectFunctions.hasIntelRaidInstalled() || DetectFunctions.hasIntelRaidWebConsoleInstalled() || IntelRAIDStatusFuncs.isIntelVROC() ) 
                        && chosenController == "auto")) {
                    try {
                        log4.Debug("in intel raid check");
                        
                        IntelRAIDStatusFuncs intelRaidFuncs = new IntelRAIDStatusFuncs();
                        Result intelStResult = new Result("", -1, "");
                        // Replaces the placeholder Result with the helper's own Result. The
                        // constant 2 and the other arguments are passed through as they stand.
                        intelStResult = intelRaidFuncs.getIntelRaidFuncsV2 ( 2, ignoreSmart, reportLevelEventsRaw, consolePath , ignoreBattery, intelStResult);
                        message.AppendLine("--chosenOption: Intel Raid");
                        message.AppendLine();
                        rvRaidType.addValue("opt","Intel Raid");

                        // Any non-Ok Intel state becomes Error in the overall result, whereas the
                        // MegaRaid and Adaptec branches copy the helper's state as it is.
                        if(intelStResult.State != ResultState.Ok) {
                            result.State = ResultState.Error;
                        }
                    
                        JObject jData = intelStResult.toJson();
                        JToken jdatas = jData["data"];

                        // Without a console path, the helper's event summary is read. With one,
                        // its per-controller VROC data is read instead.
                        if(string.IsNullOrEmpty(consolePath)) {
                            JArray jEvents = (JArray) jdatas["eventCnt"];
                            if(jEvents == null) {
                                message.AppendLine("--No data available! Please contact our support team!");
                                result.State = ResultState.Error;
                                result.addValue("intelRaidErr", new ResultValue(ResultState.Error));
                                log4.Debug("Extra, Intel json: "+jData.ToString());
                            }
                            else {
                                // Only the first entry is used. Its state text must match a
                                // ResultState name exactly, or Enum.Parse throws into the
                                // intelRaidErr catch.
                                JObject jEvt = (JObject) jEvents[0];
                                ResultState rState = (ResultState) Enum.Parse(typeof(ResultState),((JValue)jEvt["state"]).Value.ToString());
                                ResultValue rvEvent = new ResultValue(rState);
                                string lastHours = ((JValue)jEvt["hours"]).Value.ToString();
                                try{
                                    string evtCnt = ((JValue)jEvt["count"]).Value.ToString();
                                    rvEvent.addValue("count", evtCnt );
                                } catch ( Exception ex) {
                                    log4.Debug("cant read count value", ex );
                                }

                                if(rState == ResultState.Ok)
                                    message.AppendLine("--OK: No bad event occured in the last " + lastHours + " hours");

                                result.addValue("eventCnt", rvEvent);

                                // The list is present only when there are events to report, so its
                                // presence alone adds the error heading.
                                JArray jEventList = (JArray) jdatas["eventList"];
                                if (jEventList != null) {
                                    // The heading gives the full count, but at most 10 entries are
                                    // stored and printed. For 15 events the heading says 15 and
                                    // lists the first 10.
                                    message.AppendLine("ERROR: " + jEventList.Count + " bad events occured in the last " + lastHours + " hours");
                                    message.AppendLine();
                                    message.AppendLine("Event List:");
                                    message.AppendLine("------------------------------------");

                                    int evCnt = 0;
                                    foreach (JObject o in jEventList) {
                                        if (evCnt < 10) {
                                            ResultValue rvE = new ResultValue(ResultState.Info);
                                            string eTime = ((JValue) o["date"]).Value.ToString();
                                            string eText = ((JValue) o["msg"]).Value.ToString();
                                        
                                            rvE.addValue("date", eTime);
                                            rvE.addValue("msg", eText);
                                            result.addValue("eventList", rvE);
                                        
                                            message.AppendLine("--Time written :" + eTime);
                                            message.AppendLine("--Message      : " + eText);
                                            message.AppendLine();
                                        }
                                        evCnt++;
                                    }
                                }  
                            }
                        }
                        else {
                            JArray jEvents = (JArray) jdatas["vrocCtrlInfo"];

                            if (jEvents == null) {
                                result.State = ResultState.Error;
                                // Carries ResultState.Ok while the overall state is set to Error
                                // just above it.
                                result.addValue("noCtrlsFnd", new ResultValue(ResultState.Ok));
                                message.AppendLine("--ERROR: No controllers found!");

                                // Searches the serialized data for the marker text, so it matches
                                // the marker anywhere in the data, as a key or as a value.
                                if (jdatas.ToString().Contains("vrocDrvErr")) {
                                    result.State = ResultState.Error;
                                    message.AppendLine("--ERROR: CLI is incompatible with the current Intel VROC driver!!");
                                    result.addValue("vrocDrvErr", new ResultValue(ResultState.Error));
                                }
                            }
                            else {
                                // Each controller's state becomes the ResultValue state. Every
                                // other scalar property is stored as a string, and each object in
                                // an array property is added under that property's name.
                                foreach (JObject jCtrl in jEvents) {
                                    ResultState rState = (ResultState) Enum.Parse(typeof (ResultState),
                                                                                   ((JValue) jCtrl["state"]).Value.
                                                                                       ToString());
                                    ResultValue rv = new ResultValue(rState);

                                    foreach (var prop in jCtrl.Children()) {
                                        JProperty jProp = (JProperty) prop;

                                        if (jProp.Name != "state") {
                                            if (jProp.Value.Type != JTokenType.Array) {
                                                // A JSON null value would make the ToString call
                                                // below throw, which ends the whole Intel branch in
                                                // its catch.
                                                JValue jVal = (JValue) jProp.Value;
                                                rv.addValue(jProp.Name, jVal.Value.ToString());
                                            }
                                            else {
                                                JArray jList = (JArray) jProp.Value;

                                                foreach (JObject l in jList) {
                                                    rv.addValue(jProp.Name, l);
                                                }
                                            }
                                        }
                                    }

                                    result.addValue("vrocCtrlInfo", rv);
                                }
                            }
                        }
                        
                    }   
                    catch(Exception ex) {
                        log4.Error("Misavia Raid, intel", ex);
                        message.AppendLine("--No data available! Please contact our support team!");
                        result.State = ResultState.Error;
                        result.addValue("intelRaidErr", new ResultValue(ResultState.Error));
                    }
                }
                else if (chosenController == "mega" || ( DetectFunctions.isMegaRaidInstalled() && chosenController == "auto") ) {
                
                    message.AppendLine("--chosenOption: MegaRaid");
                    message.AppendLine();
                    rvRaidType.addValue("opt", "MegaRaid");
                    try {
                        Result megaResult = new Result("",1,"");
                        MegaRaidFuncs megaStFuncs = new MegaRaidFuncs();

                        // Passes an empty string and -1 as they stand. The media-error threshold
                        // and report level come from the caller.
                        megaResult = megaStFuncs.getMegaRaidHealth ( consolePath, ignoreBattery, string.Empty, mediaErrThresh, reportLevelEventsRaw, -1, megaResult );

                        // Copies any non-Ok MegaRaid state into the overall result as it is,
                        // rather than forcing Error.
                        if(megaResult.State != ResultState.Ok) {
                            result.State = megaResult.State;
                        }

                        JObject megaData = megaResult.toJson();
                        log4.Debug( "MegaRaid JSON: " + megaData );
                        JObject megaJeData = (JObject)megaData["data"];

                        // These three keys are markers: only whether each one is present is
                        // checked, not its contents.
                        JArray utlErr = (JArray)megaJeData["utilNotFound"];
                        JArray utlNamErr = (JArray)megaJeData["utilNoExe"];
                        JArray unspCtrlErr = (JArray)megaJeData["unspCtrl"];

                        // A missing utility takes precedence over an unsupported controller. In
                        // either case the controller data and events are skipped, and the state
                        // set by the helper stays as it was.
                        if (utlErr != null || utlNamErr != null) {
                            result.addValue("utilNotFound", new ResultValue(ResultState.Error));
                            message.AppendLine("--Utility not found (megaCLI.exe or megaCLI64.exe). Please visit the LSI download page and search for megacli in the download section of your controller");
                        }
                        else if (unspCtrlErr != null) {
                            result.addValue("unspCtrl", new ResultValue(ResultState.Error));
                            message.AppendLine("--No supported controller found ( detected by cli ). Please make sure that you have the correct version of megacli.exe for your controller. Also consider that newer controllers (or firmwares) use storcli.exe as the CLI. In this case please download the latest version and include the path in our sensor.");
                        }
                        else {
                            // The helper's own message text is added to the report before the
                            // controller details.
                            message.AppendLine(megaResult.Message);
                            JArray jEvents = (JArray) megaJeData["adaptInfo"];
                            if(jEvents == null) {
                                message.AppendLine("--No data available! Please contact our support team!");
                                result.State = ResultState.Error;
                                result.addValue("megaErr", new ResultValue(ResultState.Error));
                            }
                            else {
                                foreach (JObject jCtrl in jEvents) {
                                    ResultState rState = (ResultState)Enum.Parse(typeof(ResultState), ((JValue)jCtrl["state"]).Value.ToString());
                                    ResultValue rv = new ResultValue(rState);

                                    foreach (var prop in jCtrl.Children()) {

                                        JProperty jProp = (JProperty)prop;
                                        if (jProp.Name != "state") {

                                            if (jProp.Value.Type != JTokenType.Array) {
                                                JValue jVal = (JValue)jProp.Value;
                                                rv.addValue(jProp.Name, jVal.Value.ToString() );
                                            }
                                            else {
                                                JArray jList = (JArray)jProp.Value;

                                                foreach (JObject l in jList) {
                                                    rv.addValue(jProp.Name, l);
                                                }
                                            }
                                        }
                                    }

                                    result.addValue("adaptInfo", rv);
                                }
                            }

                            // Events are read in their own try, so missing or malformed event data
                            // is only logged. The controller data already added stays, and no
                            // error state is set.
                            try {

                                JArray jEventsT = (JArray) megaJeData["eventCnt"];
                                JObject jEvt = (JObject) jEventsT[0];
                                ResultState rState = (ResultState) Enum.Parse(typeof(ResultState),((JValue)jEvt["state"]).Value.ToString());
                                ResultValue rvEvent = new ResultValue(rState);
                            
                                try{
                                    string evtCnt = ((JValue)jEvt["count"]).Value.ToString();
                                    rvEvent.addValue("count", evtCnt );
                                }
                                catch(Exception ) {}

                                if(rState == ResultState.Ok)
                                    message.AppendLine("--OK: No bad event occured in the last 24 hours");

                                result.addValue("eventCnt", rvEvent);

                                JArray jEventList = (JArray) megaJeData["eventList"];
                                if(jEventList != null) {
                                    message.AppendLine("ERROR: " + jEventList.Count + " bad events occured in the last 24 hours");
                                    message.AppendLine();
                                    message.AppendLine("Event List:");
                                    message.AppendLine("------------------------------------");
                            
                                    // Unlike the Intel branch, every event is stored and printed,
                                    // with no limit of 10.
                                    foreach (JObject o in jEventList) {
                                        ResultValue rvE = new ResultValue(ResultState.Info);
                                        string eTime = ((JValue) o["date"]).Value.ToString();
                                        string eText = ((JValue) o["msg"]).Value.ToString();
                                    
                                        rvE.addValue("date", eTime);
                                        rvE.addValue("msg", eText);
                                        result.addValue("eventList", rvE);
                                    
                                        message.AppendLine("--Time written :" + eTime);
                                        message.AppendLine("--Message      : "+ eText);
                                        message.AppendLine();
                                    }
                                }  
                            }
                            catch(Exception ex) {
                                log4.Error("Misavia, megaraid events", ex);
                            }
                        }
                    
                    }   
                    catch(Exception ex) {
                        log4.Error("Misavia Raid, megaRaid", ex);
                        message.AppendLine("--No data available! Please contact our support team!");
                        result.State = ResultState.Error;
                        result.addValue("megaErr", new ResultValue(ResultState.Error));
                    }
                
                } else if (chosenController == "adaptec" || (DetectFunctions.isAdaptecInstalled() && chosenController == "auto") ) {
                    message.AppendLine("--chosenOption: Adaptec");
                    message.AppendLine();
                    rvRaidType.addValue("opt", "Adaptec");
                    try {
                        AdaptecRaidFuncs adaptecFuncs = new AdaptecRaidFuncs();
                        Result adaptecResult = new Result("",1,"");
                    
                        // The false argument is passed as it stands. ignoreAdaptecCache controls
                        // whether the helper reports ignored cache events separately.
                        adaptecResult = adaptecFuncs.getAdaptecRaidHealth(consolePath, ignoreBattery, ignoreSmart, false, ignoreAdaptecCache, reportLevelEventsRaw, adaptecResult);

                        JToken adaptecData = adaptecResult.toJson()["data"];
                        JArray jEvents = (JArray) adaptecData["ctrlInfo"];

                        // The helper's state is copied before the null check, so missing ctrlInfo
                        // still ends as Error through the branch below.
                        if(adaptecResult.State != ResultState.Ok) {
                            result.State = adaptecResult.State;
                        }

                        if(jEvents == null) {
                            message.AppendLine("--No data available! Please contact our support team!");
                            result.State = ResultState.Error;
                            result.addValue("adaptecErr", new ResultValue(ResultState.Error));
                        }
                        else {
                            message.AppendLine();
                            message.AppendLine(adaptecResult.Message);

                            // Flattens each controller object the same way as the other branches:
                            // state becomes the ResultValue state, and the other properties become
                            // values.
                            foreach(JObject jCtrl in jEvents) {
                                ResultState rState = (ResultState) Enum.Parse(typeof(ResultState),((JValue)jCtrl["state"]).Value.ToString());
                                ResultValue rv = new ResultValue(rState);

                                foreach(var prop in jCtrl.Children()) {
                                
                                    JProperty jProp = (JProperty) prop;
                                    if(jProp.Name != "state")
                                    {

                                        if ( jProp.Value.Type != JTokenType.Array ) {
                                            JValue jVal = (JValue) jProp.Value;
                                            rv.addValue(jProp.Name, jVal.Value.ToString());
                                        }
                                        else {
                                            JArray jList = (JArray) jProp.Value;
                                        
                                            foreach(JObject l in jList) {
                                                rv.addValue(jProp.Name, l);
                                            }
                                        }
                                    }
                                }
                            
                                result.addValue("ctrlInfo", rv);
                            }
                        }
                    
                        // A failure here is only logged, so controller data stays and the state is
                        // not changed.
                        try {
                            JArray jEventsT = (JArray) adaptecData["eventCnt"];
                            JObject jEvt = (JObject) jEventsT[0];
                            ResultState rState = (ResultState) Enum.Parse(typeof(ResultState),((JValue)jEvt["state"]).Value.ToString());
                            ResultValue rvEvent = new ResultValue(rState);
                            
                            try{
                                string evtCnt = ((JValue)jEvt["count"]).Value.ToString();
                                rvEvent.addValue("count", evtCnt );
                            }
                            catch(Exception ) {}

                            if(rState == ResultState.Ok)
                                message.AppendLine("--OK: No bad event occured in the last 24 hours");

                            result.addValue("eventCnt", rvEvent);

                            JArray jEventList = (JArray) adaptecData["eventList"];
                            if(jEventList != null) {
                                message.AppendLine("ERROR: " + jEventList.Count + " bad events occured in the last 24 hours");
                                message.AppendLine();
                                message.AppendLine("Event List:");
                                message.AppendLine("------------------------------------");
                            
                                foreach (JObject o in jEventList) {
                                    ResultValue rvE = new ResultValue(ResultState.Info);
                                    string eTime = ((JValue) o["date"]).Value.ToString();
                                    string eText = ((JValue) o["msg"]).Value.ToString();
                                    
                                    rvE.addValue("date", eTime);
                                    rvE.addValue("msg", eText);
                                    result.addValue("eventList", rvE);
                                    
                                    message.AppendLine("--Time written :" + eTime);
                                    message.AppendLine("--Message      : "+ eText);
                                    message.AppendLine();
                                }
                            }  
                        }
                        catch(Exception ex) {
                            log4.Error("BluecRaid, adaptec events", ex);
                        }

                        // Ignored events are always Info and never change the state. A second
                        // eventCnt value is added, alongside the one above.
                        if(ignoreAdaptecCache) {
                            try {
                                JArray jEventsT = (JArray) adaptecData["ignEvents"];
                                JObject jEvt = (JObject) jEventsT[0];
                                ResultValue rvEvent = new ResultValue(ResultState.Info);
                            
                                try{
                                    string evtCnt = ((JValue)jEvt["count"]).Value.ToString();
                                    rvEvent.addValue("count", evtCnt );
                                }
                                catch(Exception ) {}

                                result.addValue("eventCnt", rvEvent);

                                // Printed under an "Information" heading rather than as errors, so
                                // they stay visible without counting as bad events.
                                JArray jEventList = (JArray) adaptecData["ignEvtList"];
                                if(jEventList != null) {
                                    message.AppendLine();
                                    message.AppendLine("Information: "+jEventList.Count + " ignored events (last 24 hours)");

                                    foreach (JObject o in jEventList) {
                                        ResultValue rvE = new ResultValue(ResultState.Info);
                                        string eTime = ((JValue) o["date"]).Value.ToString();
                                        string eText = ((JValue) o["msg"]).Value.ToString();
                                    
                                        rvE.addValue("date", eTime);
                                        rvE.addValue("msg", eText);
                                        result.addValue("ignEvtList", rvE);
                                    
                                        message.AppendLine("--Time written :" + eTime);
                                        message.AppendLine("--Message      : "+ eText);
                                        message.AppendLine();
                                    }
                                }  
                            }
                            catch(Exception ex) {
                                log4.Debug("Raid, adaptec ignore events",ex);
                            }
                        }
                    }
                    catch(Exception ex) {
                        log4.Error("BluecRaid, adaptec", ex);
                        message.AppendLine("--No data available! Please contact our support team!");
                        result.State = ResultState.Error;
                        result.addValue("adaptecErr", new ResultValue(ResultState.Error));
                    }
                }
                else {
                    // Reached only when no family matched: either auto mode found no installed
                    // controller, or chosenController is a name none of the branches recognise.
                    result.State = ResultState.Error;
                    // A name that is not recognised is echoed back in selRaidNotFound so that the
                    // report shows what was requested.
                    if(chosenController != "auto") {
                        ResultValue se = new ResultValue(ResultState.Error);
                        se.addValue("opt", chosenController);
                        result.addValue("selRaidNotFound", se);
                        message.AppendLine("--Could not locate the selected ( "+ chosenController +" ) Misavia Raid adapter");
                    }
                    else {
                        result.addValue("noRaidFound", new ResultValue(ResultState.Error));
                        message.AppendLine("--Could not locate any common(Intel,LSI/MegaRAID) Misavia Raid adapter");
                    }
                }
                // raidInfo is added in every controller branch, including the not-found case,
                // where opt stays unset.
                result.addValue("raidInfo", rvRaidType);
            }

            // Replaces any message the caller put on the Result with the report built during this
            // call.
            result.Message = message.ToString();
            return result;
        }

       

        /// <summary>
        /// True only for exactly seven digits: "1234567" passes, while "123456" and "12345678"
        /// fail. In .NET, \d also matches other Unicode decimal digits, and $ also accepts a single
        /// trailing newline.
        /// </summary>
        public bool checkSerialValidation( string input ) {
            // Null and empty input return false before the regex runs.
            if ( string.IsNullOrEmpty(input) )
                return false;

            return Regex.IsMatch ( input, @"^\d{7}$" );
        }
    }
}
