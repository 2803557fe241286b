/*
 * Runs a tape-drive check for the backup software's database and reports, per drive, which media
 * is loaded and how many hours ago it was mounted. SymantecTapeInsertedAgent.execute reads the
 * agent parameters, applies defaults and hands them to
 * TapeInsertFuncs.getSymantecTapeInsertedStatus, which fills the shared Result. Inside the helper
 * the order is fixed: getDBServerConfig finds the server in the registry, isConnectionPossible
 * tests a login, and the drive queries run only while the result state is still OK. A SensorDB
 * store keeps the last tape label and mount date between runs, so a tape that stays loaded keeps
 * its first recorded mount time. getRemoteData reuses the same helpers to list drive names with
 * their loaded media.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using System.Data;
using log4net;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.Database;
using QuaneVex.Agents.Helpers.Sensor;
using System.Net;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace QuaneVex.Agents.SymantecTapeInsertedAgent
{
    [AgentAttribute("SymantecTapeInsertedAgent", "DC7B2E4B-6C53-4DB3-8CF9-97A2863C6E9D", true, Author = "Jane Doe", Version = "1.0", CreateDate = "02.05.2014", Category = "Backup")]
    public class SymantecTapeInsertedAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SymantecTapeInsertedAgent));
        /// <summary>
        /// Shared by execute and getRemoteData; TapeInsertFuncs has no instance fields, so one
        /// instance serves both calls.
        /// </summary>
        TapeInsertFuncs funcs = new TapeInsertFuncs();
        /// <summary>
        /// Assigned anew on each execute call and passed into the helper; getRemoteData never sets
        /// or reads it.
        /// </summary>
        SensorDB db;
        public SymantecTapeInsertedAgent(): base(){}
        /// <summary>
        /// Returns the "main" result. It returns WARNING early, without a "summary" value, when a
        /// required parameter is empty; otherwise it always ends with a "summary" value that
        /// mirrors the final state.
        /// </summary>
        public override Result execute()
        {
            // The helper queries drives only while this result's State is OK, so any state set on
            // it before the call decides whether drives are checked at all.
            Result resultMainMessage = new Result("main", 100, this.Guid);

            if (no_arguments())
            {
                resultMainMessage.State = ResultState.WARNING;
                return resultMainMessage;
            }
            else
            {
                try{
                    // Keyed by this class's name and the agent Guid; the helper reads and writes
                    // "lastLoadedTape" and "lastMountDate" through it.
                    db = new SensorDB(this.GetType().Name, this.Guid);
                    // A maxHours value that fails to parse keeps the default of 24.
                    int maxHours = 24 ;
                    if (!isParameterEmpty("maxHours")){
                        // TryParse writes 0 into maxHours when parsing fails, so the reset is
                        // needed; for example "abc" gives 0, then 24. A parsed negative value such
                        // as "-1" is kept, and then any loaded tape exceeds it.
                        if (!Int32.TryParse(Parameter["maxHours"], out maxHours))
                            maxHours = 24;
                    }

                    bool useWindowsAuth = true;
                    
                    if (!isParameterEmpty("UseWindowsAuthentication")){
                        // Boolean.TryParse sets the out value to false on failure, so text such as
                        // "yes" selects username/password login rather than keeping the default of
                        // true.
                        Boolean.TryParse(Parameter["UseWindowsAuthentication"], out useWindowsAuth);
                    }
                    string username= string.Empty;
                    string password = string.Empty;
                    if (!isParameterEmpty("pass")){
                        password = Parameter["pass"];
                    }
                    if (!isParameterEmpty("user")){
                        username = Parameter["user"];
                    }

                    bool ignoreNoTape = false;
                    if (!isParameterEmpty("ignoreNoTape")){
                        // A value that fails to parse also yields false, which matches the
                        // default.
                        Boolean.TryParse(Parameter["ignoreNoTape"], out ignoreNoTape);
                    }

                    // Empty means every tape device is checked; otherwise only devices whose
                    // DeviceName equals this text exactly, case included, are kept.
                    string chosenDrive = string.Empty;
                    if (!isParameterEmpty("chosenDrive")){
                        chosenDrive = Parameter["chosenDrive"];
                    }                   
                    // The helper fills the passed result and returns it, including its Message
                    // text.
                    resultMainMessage = funcs.getSymantecTapeInsertedStatus(maxHours, useWindowsAuth, username, password,ignoreNoTape,chosenDrive, db, resultMainMessage);
                }catch(Exception e){
                    log4.Error("Symantec Tape insert, main", e);
                    resultMainMessage.State = ResultState.ERROR;
                    resultMainMessage.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                    resultMainMessage.Message = "An unknown error has occured during the initialisation of the Tape Insert check for Symantec!";
                }
            }
            // The summary value copies whatever state the helper or the catch block left.
            ResultValue rv = new ResultValue(resultMainMessage.State);
            resultMainMessage.addValue("summary", rv);
            log4.Debug("JSON:" + resultMainMessage.ToString());
            return resultMainMessage;
        }

        /// <summary>
        /// Übeprüft ob alle Parameter übergeben wurden. Rückgabewert ist true wenn mindestens ein Parameter nicht gesetz ist.
        /// </summary>
        public bool no_arguments(){
            // Only maxHours and UseWindowsAuthentication are required; user, pass, ignoreNoTape
            // and chosenDrive may be empty and then fall back to defaults in execute.
            return isParameterEmpty("maxHours") || isParameterEmpty("UseWindowsAuthentication");
        }

        /// <summary>
        /// Listing drives only needs the authentication mode, so maxHours is not required here.
        /// </summary>
        public bool no_arguments_list(){
            return isParameterEmpty("UseWindowsAuthentication");
        }
        
        /// <summary>
        /// Fills RemoteData with one entry per drive, mapping the drive name to its media label or
        /// to "No media loaded". Any exception message, such as Dictionary.Add throwing on a
        /// repeated drive name, is returned as the error instead.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData(); 
            if (no_arguments_list()){
                remoteData.setError("Please fill out all params for db connection first ");
                return remoteData;
            }
            try{
                bool useWindowsAuth = true;
                if (!isParameterEmpty("UseWindowsAuthentication")){
                    Boolean.TryParse(Parameter["UseWindowsAuthentication"], out useWindowsAuth);
                }
                string username= string.Empty;
                string password = string.Empty;
                if (!isParameterEmpty("pass")){
                    password = Parameter["pass"];
                }
                if (!isParameterEmpty("user")){
                    username = Parameter["user"];
                }
                // The argument order here is username, password, then the Windows-authentication
                // flag.
                Dictionary<string,string> drives = funcs.getTapeDrives(username,password,useWindowsAuth);
                foreach(KeyValuePair<string,string> drv in drives){
                    remoteData.addValue(drv.Key,drv.Value);
                }
            }catch(Exception e){
                remoteData.setError(e.Message);
                return remoteData;
            }                       
            return remoteData;
        }
    }
    /// <summary>
    /// Each public method opens its own DatabaseManager and disconnects it before returning;
    /// nothing is kept between calls apart from the static logger and the query constants.
    /// </summary>
    class TapeInsertFuncs{
        /// <summary>
        /// Results of the login test; in the status method USER_PASS_ERR, PIPE_ERROR and UNKNOWN
        /// become the result keys "userpasserr", "pipeerr" and "unknownconnerr", and OK adds
        /// nothing.
        /// </summary>
        public enum ConnectionStatus{
            OK = 1,
            USER_PASS_ERR = 2,
            PIPE_ERROR = 3,
            UNKNOWN = 4
        }
        /// <summary>
        /// Typed with the agent class, so these log lines appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SymantecTapeInsertedAgent));
        private const string DATABASE_NAME = "BEDB";
        /// <summary>
        /// Each row gives a device's current MediaID, its DeviceID and its DeviceName, filtered by
        /// a fixed DeviceType code.
        /// </summary>
        private const string TAPE_DEVICE = "Select MediaID,DeviceID,DeviceName from [Device_View] where DeviceType = 2";
        /// <summary>
        /// {0} is filled by String.Format with the MediaID text taken from a TAPE_DEVICE row.
        /// </summary>
        private const string MOUNTED_MEDIA_INFO = "Select MediaLabel,MediaID from [Media] where MediaID = {0}";
        /// <summary>
        /// {0} is filled with the DeviceID from Device_View, matched here against DriveID.
        /// </summary>
        private const string DRIVE_INFO = "Select LastMountDateTime,DriveID from [Drive] where DriveID = {0}";
        /// <summary>
        /// Works in stages: locate the server, test the login, then query each drive. Every failed
        /// stage sets ERROR and adds an error key, and later stages run only while State is still
        /// OK. All text goes into one StringBuilder that becomes result.Message at the end, on
        /// every path.
        /// </summary>
        public Result getSymantecTapeInsertedStatus(int maxHours, bool useWindowsAuth, string username, string password, bool ignoreNoTape, string chosenDrive, SensorDB db, Result result)
        {
            // Created only when missing, so values already on the result are kept; it is seeded
            // with maxHours in hours, and "Hours loaded" is set for each drive later.
            if (result.MeasurementValues == null){
                result.MeasurementValues = new MeasurementValues((double)maxHours, MeasurementUnit.HOURS);
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Symantec Tape Insert Overview");
            sb.AppendLine("--------------------------------------");

            string dbserver = string.Empty;
            try{
                // Lookup exceptions are swallowed; an empty server string is treated as "no
                // database information found".
                dbserver = getDBServerConfig();
            }catch(Exception){}
            log4.Debug("dbserver tapeinserted: "+dbserver);
            if (dbserver == string.Empty){
                ResultValue rv = new ResultValue(ResultState.ERROR);
                result.addValue("nosymantecdb", rv);
                sb.AppendLine("No Symantec database information could be found. "+
                          "If Symantec Backup Exec is installed please contact support at support@monitoring.example!");
                result.State = ResultState.ERROR;
            }else{
                try{
                    ConnectionStatus connStatus = ConnectionStatus.UNKNOWN;
                    if (!useWindowsAuth){
                        // Missing credentials set ERROR, but the login test below still runs; the
                        // ERROR state alone is enough to skip the drive queries.
                        if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
                        {
                            ResultValue rv = new ResultValue(ResultState.ERROR);
                            result.addValue("needauth", rv);
                            sb.AppendLine("Please enter username/password to establish the connection to the Symantec database.");
                            result.State = ResultState.ERROR;
                        }
                        connStatus = isConnectionPossible(dbserver, username, password, useWindowsAuth);
                    }else{
                        connStatus = isConnectionPossible(dbserver, string.Empty, string.Empty, useWindowsAuth);
                    }

                    // OK leaves the state untouched; each other status overwrites it with ERROR
                    // and adds its own key.
                    switch(connStatus){
                        case ConnectionStatus.USER_PASS_ERR:
                            result.State = ResultState.ERROR;
                            ResultValue rv = new ResultValue(ResultState.ERROR);
                            result.addValue("userpasserr", rv);
                            sb.AppendLine("Connection to Symantec Database is not possible due to username//password problems." +
                                          " Please make sure youre entered credentials are correct.");
                            break;
                        case ConnectionStatus.PIPE_ERROR:
                            result.State = ResultState.ERROR;
                            ResultValue rv2 = new ResultValue(ResultState.ERROR);
                            result.addValue("pipeerr", rv2);
                            sb.AppendLine("Symantec database is not configured for remote access. "+
                                          "Please install SQL Management Studio Express (for your sql server version), connect "+
                                         "once to the Symantec Database and restart QuaneVex services to resolve this issue.");
                            break;
                        case ConnectionStatus.UNKNOWN:
                            {
                                result.State = ResultState.ERROR;
                                ResultValue rv3 = new ResultValue(ResultState.ERROR);
                                result.addValue("unknownconnerr", rv3);
                                sb.AppendLine("No connection to the database was possible. "+
                                          "If Symantec Backup Exec is installed please contact support at support@monitoring.example!");
                                break;
                            }
                        case ConnectionStatus.OK:
                        default:
                            break;                            
                    }
                }catch(Exception e){
                    log4.Error("Symantec Tape Insert Funcs, init settings,test DB", e);
                    result.State = ResultState.ERROR;
                    result.addValue("unknownErr",new ResultValue(ResultState.ERROR));
                    sb.AppendLine("Information was not available! If Symantec Backup Exec is installed please contact support at support@monitoring.example!");
                }

                // Only reached with OK when a server was found, the credentials check passed and
                // the login test returned OK.
                if (result.State == ResultState.OK){
                    DatabaseManager dbMan = null;
                    try{
                        dbMan = new DatabaseManager(new MsSql(DATABASE_NAME, dbserver, 0, username, password, useWindowsAuth));
                        if (dbMan.dbConnect()){
                            List<DeviceIndexData> idxList = new List<DeviceIndexData>();
                            foreach (DataRow row in dbMan.sendSqlCommandV2(TAPE_DEVICE , false).Rows)
                            {
                                DeviceIndexData di = new DeviceIndexData();
                                string mediaID = row["MediaID"].ToString();
                                string deviceID = row["DeviceID"].ToString();
                                string deviceName = row["DeviceName"].ToString();
                                di.DeviceID = deviceID;
                                di.MediaID = mediaID;
                                di.Name = deviceName;
                                // For example, chosenDrive "Tape 1" keeps a row named "Tape 1" but
                                // drops "tape 1" and "Tape 10".
                                if (chosenDrive != string.Empty){
                                    if (di.Name != chosenDrive){
                                        continue;
                                    }
                                }
                                idxList.Add(di);
                            }

                            // With no devices left, items stays empty, so no "devInfo" value is
                            // added below.
                            if (idxList.Count == 0){
                                sb.AppendLine("--ERROR: No tape drives found!!");
                                result.State = ResultState.ERROR;
                                result.addValue("noDrvs",new ResultValue(ResultState.ERROR));
                            }

                            List<ResultValue> items = new List<ResultValue>();
                            int succCnt = 0;
                            foreach (DeviceIndexData idx in idxList){
                                sb.AppendLine("--Check on Drive "+idx.Name);
                                sb.AppendLine("-------ID:                       "+idx.DeviceID);
                                ResultValue itemVal = null;
                                DataTable mtable = dbMan.sendSqlCommandV2(String.Format(MOUNTED_MEDIA_INFO,idx.MediaID),false);
                                string TapeName = string.Empty;
                                string lastTapeName = string.Empty;
                                // If several rows come back the last label wins; no rows leaves
                                // TapeName empty, which means no media.
                                foreach(DataRow dr in mtable.Rows){
                                    TapeName = dr["MediaLabel"].ToString();
                                }
                                bool newTapeLoaded = true;
                                // The stored keys are not per drive, so with several drives each
                                // one compares against the tape saved by whichever drive last
                                // stored one.
                                if (db != null){
                                    try{
                                        lastTapeName = db.readFromDB("lastLoadedTape");
                                        log4.Debug("db not null, lastloadet tape "+lastTapeName);
                                        if (lastTapeName == TapeName){
                                            newTapeLoaded = false;
                                            log4.Debug("isTheSameTape");
                                        }
                                    }catch(Exception ){}
                                }
                                bool foundError = false;
                                // With ignoreNoTape the drive counts as a success and State is set
                                // to OK, even after an earlier drive set ERROR. The succCnt check
                                // after the loop restores ERROR in that case. The text still says
                                // "ERROR: Tape loaded" with the label "no media found".
                                if (TapeName == string.Empty){
                                    if (ignoreNoTape){
                                        result.State = ResultState.OK;
                                        itemVal = new ResultValue(ResultState.INFO);
                                        itemVal.addValue("loadState", ResultState.INFO);
                                    }else{
                                        foundError = true;
                                        result.State = ResultState.ERROR;
                                        itemVal = new ResultValue(ResultState.ERROR);
                                        itemVal.addValue("loadState", ResultState.ERROR);
                                    }
                                    TapeName = "no media found";
                                    sb.AppendLine("-------ERROR: Tape loaded:              "+TapeName);
                                }else{
                                    sb.AppendLine("-------OK:    Tape loaded:              "+TapeName);
                                    // Last row wins; no row leaves DateTime.MinValue, and the span
                                    // then far exceeds any maxHours. A null LastMountDateTime
                                    // makes the cast throw, which the outer catch turns into
                                    // "unknownErr".
                                    DataTable dtable = dbMan.sendSqlCommandV2(String.Format(DRIVE_INFO,idx.DeviceID),false);
                                    DateTime localMountTime = DateTime.MinValue;
                                    foreach(DataRow dr in dtable.Rows){
                                        // Values from the query come back with an unspecified
                                        // Kind, which ToLocalTime treats as UTC before converting
                                        // to local time.
                                        localMountTime = ((DateTime)dr["LastMountDateTime"]).ToLocalTime();
                                    }
                                    if (db != null){
                                        // The same tape as last run reuses the stored mount date
                                        // instead of the database value; if reading or parsing it
                                        // fails, the database value is kept.
                                        if (!newTapeLoaded){
                                            if (db != null){
                                                try{
                                                    // The stored text was written with DateTime.ToString
                                                    // under the current culture, so parsing depends on
                                                    // that culture staying the same between runs.
                                                    localMountTime = DateTime.Parse(db.readFromDB("lastMountDate"));
                                                    log4.Debug("localMountTime from db "+localMountTime.ToString());
                                                }catch(Exception ){}
                                            }
                                        }else{      
                                            // A new or changed tape label stores both the mount
                                            // date and the label, so later runs keep this mount
                                            // time while the tape stays.
                                            try{
                                                db.saveInDB("lastMountDate", localMountTime.ToString());
                                                db.saveInDB("lastLoadedTape", TapeName);
                                            }catch(Exception ){}                                  
                                        }
                                    }else{
                                        log4.Debug("db is null");
                                    }
                                    sb.AppendLine("-------Last mount date of tape: "+localMountTime.DayOfWeek.ToString()+", "+localMountTime.ToString());                                
                                    // The hours are rounded to one decimal before the check, so 24
                                    // h 2 min gives 24.0, which is not above 24 and counts as OK,
                                    // while 30 h 10 min gives 30.2 and counts as ERROR.
                                    double tapeLoadedSpan = Math.Round((DateTime.Now-localMountTime).TotalHours,1);
                                    if(tapeLoadedSpan > maxHours){
                                        foundError = true;
                                        itemVal = new ResultValue(ResultState.ERROR);
                                        result.State = ResultState.ERROR;
                                        sb.AppendLine("-------ERROR: Tape is loaded for "+tapeLoadedSpan.ToString()+" hours");
                                    }else{
                                        itemVal = new ResultValue(ResultState.OK);
                                        sb.AppendLine("-------OK: Tape is loaded for "+tapeLoadedSpan.ToString()+" hours");
                                    }
                                    // loadState stays OK even when the span is too long; that
                                    // failure shows only in itemVal's own state and in foundError.
                                    itemVal.addValue("loadState",ResultState.OK);
                                    itemVal.addValue("lastMountDate",localMountTime.ToString());
                                    itemVal.addValue("dayOfWeek",localMountTime.DayOfWeek.ToString());
                                    itemVal.addValue("hoursLoaded",tapeLoadedSpan);
                                    // Set under the same name for every drive that has a loaded
                                    // tape.
                                    result.MeasurementValues.setValue("Hours loaded", tapeLoadedSpan);
                                }
                                itemVal.addValue("drvName", idx.Name);
                                itemVal.addValue("drvID", idx.DeviceID);
                                itemVal.addValue("tape", TapeName);
                                if (!foundError){
                                    succCnt++;
                                }
                                items.Add(itemVal);
                            }
                            // For example, three drives with one failure give succCnt 2, which
                            // differs from 3, so both the overview value and the result become
                            // ERROR; every item is added under the repeated key "items".
                            if (items.Count > 0){
                                ResultValue tapeOVVal = null;
                                if (succCnt != items.Count){
                                    result.State = ResultState.ERROR;
                                    tapeOVVal = new ResultValue(ResultState.ERROR);
                                }else{
                                    tapeOVVal = new ResultValue(ResultState.OK);
                                }
                                tapeOVVal.addValue("succCnt", succCnt);
                                items.ForEach(delegate(ResultValue item)
                                    {
                                        tapeOVVal.addValue("items", item);                                        
                                    });
                                result.addValue("devInfo", tapeOVVal);
                            }
                        }else{
                            result.State = ResultState.ERROR;
                            sb.AppendLine("-ERROR: No connection to the symantec db possible!");
                            result.addValue("unknownconnerr", new ResultValue(ResultState.ERROR));
                        }
                        // Disconnect runs whether or not dbConnect succeeded, but not after an
                        // exception in the block above.
                        try{
                            dbMan.dbDisconnect();
                            dbMan = null;
                        }catch(Exception){}
                    }catch(Exception wqe){
                        log4.Error("Symantec Tape Insert Funcs, read info", wqe);                        
                        ResultValue err = new ResultValue(ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        result.addValue("unknownErr",err);
                        sb.AppendLine("-ERROR: No tape information available!");
                    }
                }
            }
            result.Message = sb.ToString();
            log4.Debug("before return execute");
            return result;
        }

        /// <summary>
        /// Lists every tape device with no chosenDrive filter. The server is looked up again, and
        /// an empty name is not rejected before connecting. A failed connect returns an empty
        /// dictionary, and exceptions are logged and rethrown to getRemoteData.
        /// </summary>
        public  Dictionary<string,string> getTapeDrives(string username, string password, bool integrated){
            Dictionary<string,string> drives = new Dictionary<string,string>();
            try{
                string dbserver = string.Empty;
                try{
                    dbserver = getDBServerConfig();
                }catch(Exception){}
                log4.Debug("dbserver tapeinserted: "+dbserver);
                DatabaseManager dbMan = null;
                dbMan = new DatabaseManager(new MsSql(DATABASE_NAME, dbserver, 0, username, password, integrated));
                if (dbMan.dbConnect()){
                    List<DeviceIndexData> idxList = new List<DeviceIndexData>();
                    foreach (DataRow row in dbMan.sendSqlCommandV2(TAPE_DEVICE , false).Rows){
                        DeviceIndexData di = new DeviceIndexData();
                        string mediaID = row["MediaID"].ToString();
                        string deviceID = row["DeviceID"].ToString();
                        string deviceName = row["DeviceName"].ToString();
                        di.DeviceID = deviceID;
                        di.MediaID = mediaID;
                        di.Name = deviceName;
                        idxList.Add(di);
                    }
                    foreach (DeviceIndexData idx in idxList){
                        DataTable mtable = dbMan.sendSqlCommandV2(String.Format(MOUNTED_MEDIA_INFO,idx.MediaID),false);
                        string TapeName = string.Empty;
                        foreach(DataRow dr in mtable.Rows){
                            TapeName = dr["MediaLabel"].ToString();
                        }
                        if (TapeName == string.Empty){
                            drives.Add(idx.Name,"No media loaded");
                        }else{
                            drives.Add(idx.Name,TapeName);
                        }
                    }
                }
                try{
                    dbMan.dbDisconnect();
                    dbMan = null;
                }catch(Exception){}
            }catch(Exception e){
                log4.Error("TapeInsertFuncs, getDrives",e);
                throw e;
            }            
            return drives;
        }

        /// <summary>
        /// Opens a throwaway connection and sorts failures by exception text. An English "Login
        /// Failed" match (case-insensitive) or the German login message gives USER_PASS_ERR, and
        /// the pipes-provider error 40 text gives PIPE_ERROR. dbConnect returning false, or any
        /// other exception, gives UNKNOWN. The finally block disconnects even after returning OK.
        /// </summary>
        public ConnectionStatus isConnectionPossible(String dbserver , String username, String password, bool integrated){
            DatabaseManager  dbMan = null;
            try{
                dbMan = new DatabaseManager(new MsSql(DATABASE_NAME, dbserver, 0, username, password, integrated));
                log4.Debug("BEDB,"+dbserver+"," + integrated.ToString());
                if (dbMan.dbConnect()){
                    return ConnectionStatus.OK;
                }
                return ConnectionStatus.UNKNOWN;
            }catch(Exception exe){
                if (exe.Message.IndexOf("Login Failed", StringComparison.OrdinalIgnoreCase) >= 0 ||exe.Message.Contains("Fehler bei der Anmeldung")){
                    log4.Error("SymantecBackupExec isConnection Possible, authentication failed. No access!");
                    return ConnectionStatus.USER_PASS_ERR;
                }else if (exe.Message.Contains("Pipes-Provider, error: 40")){
				    log4.Error("SymantecBackupExec isConnection Possible, Not configured for remote acces. "+
                               "Please install SQL Management Studio Express (for your sql server version), connect once"+
                              " to the Symantec Database and restart QuaneVex services to resolve this issue.");
                    return ConnectionStatus.PIPE_ERROR;
                }else{
    				log4.Error("SymantecBackupExec isConnectionPossible",exe);
                }
            }finally{
                try{
                    if (dbMan != null){
                        dbMan.dbDisconnect();
                        dbMan = null;
                    }
                }catch(Exception){}
            }
            return ConnectionStatus.UNKNOWN;
        }
        
        /// <summary>
        /// Tries six HKLM key paths in order, each under two vendor folders in both the native and
        /// the Wow6432Node (32-bit) registry views, and stops at the first one that exists. No key
        /// found, or an exception, returns an empty string.
        /// </summary>
        private string getDBServerConfig()
        {
            RegistryKey regKey = null;
            RegistryKey root = null;
            try{
                root = Registry.LocalMachine;
                regKey = root.OpenSubKey("SOFTWARE\\Symantec\\Backup Exec For Windows\\BEDatabase", false);
                if (regKey == null){
                    regKey = root.OpenSubKey("SOFTWARE\\Wow6432Node\\Symantec\\Backup Exec For Windows\\BEDatabase", false);
                }
                if (regKey == null){
                    regKey = root.OpenSubKey("SOFTWARE\\VERITAS\\Backup Exec For Windows\\BEDatabase", false);
                }
                if (regKey == null){
                    regKey = root.OpenSubKey("SOFTWARE\\Wow6432Node\\VERITAS\\Backup Exec For Windows\\BEDatabase", false);
                }
                if (regKey == null){
                    regKey = root.OpenSubKey("SOFTWARE\\VERITAS\\BEDatabase", false);
                }
                if (regKey == null){
                    regKey = root.OpenSubKey("SOFTWARE\\Wow6432Node\\VERITAS\\BEDatabase", false);
                }
                if (regKey == null){
                    return string.Empty;
                }
                string dbserver = string.Empty;
                try{
                    // A missing value falls back to the empty default rather than null.
                    dbserver = regKey.GetValue("Server Database Server Name",string.Empty).ToString();
                }catch(Exception){}
                string instance = string.Empty;
                // The instance name defaults to "BKUPEXEC" only when the value is absent; a value
                // that is present but empty stays empty.
                if (new List<string>(regKey.GetValueNames()).Contains("Server Database Instance Name")){
                    try{
                        instance = regKey.GetValue("Server Database Instance Name",string.Empty).ToString();
                    }catch(Exception ){
                    }
                }else{
                    instance = "BKUPEXEC";
                }
                // Worked cases: no server with no instance value gives host\BKUPEXEC; no server
                // with an empty instance gives the host name; "SRV" with an empty instance gives
                // "SRV"; "SRV" with "X" gives "SRV\X".
                if (dbserver == string.Empty && instance == string.Empty){
                    dbserver = Dns.GetHostName();
                    log4.Debug("Symantec, both Empty.. so use default: "+dbserver);
                }else if (instance != string.Empty){
                    if (dbserver == string.Empty){
                       dbserver = Dns.GetHostName();
                    }
                    dbserver = dbserver+ "\\"+ instance;
                }
                return dbserver;
            }catch(Exception e){
                log4.Error("Symantec Backup Exec Tape inserted, config detection failed",e);
                return string.Empty;
            }finally{
                // Closing errors are ignored so that cleanup never replaces the value already
                // chosen for return.
                try{
                    if (root != null){
                        root.Close();
                    }
                    if (regKey != null)
                    {
                        regKey.Close();
                    }
                }catch(Exception){}
            }
        }
    }
}
