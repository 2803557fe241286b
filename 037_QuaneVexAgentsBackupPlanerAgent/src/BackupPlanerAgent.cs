/*
 * Checks a remote backup planning service for tapes that have gone unacknowledged for a number of
 * days, and turns the answer into an agent result. execute validates the email and password
 * parameters and reads an optional day threshold. It hands these, along with its Result, to a
 * BackupPlanerFuncs instance. That helper builds a query URL, downloads JSON, and fills the same
 * Result with per-tape values, error values and a text report that becomes the message. execute
 * then adds a summary value that mirrors the final state.
 */
using System;
using QuaneVex.DataTypes.Agents;
using System.Text;
using log4net;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Web;

namespace QuaneVex.Agents.BackupPlanerAgent
{
	/// <summary>
	/// Agent for checking system for unacknowledged tapes
	/// </summary>
	[Agent("BackupPlanerAgent", "FA2FA5B9-EB6B-4592-B37A-BB61201A8A83", true,
	Author = "Alex Sample", Version = "1.0", CreateDate = "09.04.2015",
	Category = "backup")]
	public class BackupPlanerAgent : Agent.Generics.GenericAgent
	{
		/// <summary>
		/// Execute the agent
		/// </summary>
		/// <returns>Result of the Agent</returns>
		public override QuaneVex.DataTypes.Agents.Result execute()
		{
            // Created first because the early return below hands this same object back with state
            // Unknown.
            Result result = new Result("main", 1, this.Guid);

            // A missing email or password returns Unknown without contacting the service and
            // without the summary value added at the end.
            if (this.no_arguments())
            {
                result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                return result;
            }

			try
			{
                 // Threshold in days sent to the service; it stays 5 unless daysToAlert is given.
                 int daysToCheck = 5;
                 string username = this.Parameter["email"];
                 string password = this.Parameter["password"];
                 if (!this.isParameterEmpty("daysToAlert")){
                      int.TryParse(this.Parameter["daysToAlert"], out daysToCheck);
                 }                

                 // The helper fills and returns the same Result passed in. It catches exceptions
                 // from the download and parsing itself, so the catch below handles failures
                 // outside that work, such as parameter lookup.
                 result = this.funcs.getBackupPlanerStatus(username, password, daysToCheck, result);                
			}
			catch (Exception e)
			{
				log4.Error("BackupPlaner AGent, execute", e);
                result.State = ResultState.Failed;
                result.Message = "Could not init backup planer check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
			}

            // Every path past the argument check reaches here, so summary carries whichever state
            // the helper or the catch left behind.
            result.addValue("summary", new ResultValue(result.State));
            return result;
		}

		//PRIVATE MEMBER

		private bool no_arguments(){
            // True when either credential is missing; daysToAlert is optional.
            return this.isParameterEmpty("email") || this.isParameterEmpty("password");
		}

        private BackupPlanerFuncs funcs = new BackupPlanerFuncs();

		private static readonly ILog log4 = LogManager.GetLogger(typeof(BackupPlanerAgent));
	}

    /// <summary>
    /// Does the remote lookup and analysis for BackupPlanerAgent, keeping no state between calls
    /// besides the URL template and the logger.
    /// </summary>
    internal class BackupPlanerFuncs{


        /// <summary>
        /// Returns the passed-in result after adding values and setting Message to the built
        /// report; the state is only ever set to Failed here, never to Ok.
        /// </summary>
        public Result getBackupPlanerStatus(string email, string password, int daysToCheck, Result result){
            StringBuilder builder = new StringBuilder();									
			try
			{
				builder.AppendLine("Backup Planer Overview");
                builder.AppendLine("-------------------------------------------------------");




                //get web content
                WebClient webClient = new WebClient();
                // Email and password are URL-encoded for the query string; the day count is
                // inserted as is.
                string url = string.Format(BACKUP_URL, HttpUtility.UrlEncode(email), HttpUtility.UrlEncode(password), daysToCheck);
                string cont = webClient.DownloadString(url);
                
                //parse json;
                JObject json = JObject.Parse(cont);
                // If topics is missing or not an array, the code below throws and the catch
                // reports unknownErr.
                JArray topics = (JArray)json["topics"];

                //Analyse topics
                {
                    //Any unack tapes
                    if (topics.Count == 0)
                    {
                        ResultValue val = new ResultValue(ResultState.Ok);
                        val.addValue("days", daysToCheck);
                        result.addValue("noUnackTape", val);
                        builder.AppendLine("--OK: No unacknowlegded tapes found ( older than " + daysToCheck + " days )");  
                    }
                    else
                    {
                        int this_errorCounter = 0;
                        //Something went wrong
                        if (topics.First.First.Type == JTokenType.Property){						
                            //we have a property, so may this tag may have faild stuff
                            JProperty prop = (JProperty)topics.First.First;
                            if (prop.Name == "errorMsg") {
                                string errMsg = ((JValue)prop.Value).Value.ToString();
                                
                                
                                builder.AppendLine("--Error occured: " + errMsg );
                                result.State = ResultState.Failed;
                                // The error text is matched by substring to choose authErr or
                                // userNotFnd, or, for anything else, apiErr with the message
                                // attached.
                                if (errMsg.Contains("Password not correct")){                                   
                                    result.addValue("authErr", new ResultValue(ResultState.Failed));
                                } else if (errMsg.Contains("not found in backupplaner")){
                                    result.addValue("userNotFnd", new ResultValue(ResultState.Failed));
                                } else
                                {
                                    ResultValue val = new ResultValue(ResultState.Failed);
                                    val.addValue("msg", errMsg);
                                    result.addValue("apiErr", val);
                                }                                
                            }
                        }

                        //Get tape informations
                        if (result.State == ResultState.Ok) {                            
                            foreach (JObject tape in topics) {
                                // At most 10 tapes are reported; for example, with 14 entries the
                                // loop still visits all 14 but adds 10 badTapes values and 10
                                // report lines.
                                if(this_errorCounter < 10){
                                    ResultValue val = new ResultValue(ResultState.Failed);
                                    // Any reported tape marks the whole result Failed.
                                    result.State = ResultState.Failed;
                                    // Each entry needs volumeName, volumePoolName and diffDays; a
                                    // missing one makes the cast or Value access throw, and the
                                    // catch reports unknownErr.
                                    string tapeName = ((JValue)tape["volumeName"]).Value.ToString();
                                    string tapeStationName = ((JValue)tape["volumePoolName"]).Value.ToString();
                                    string days = ((JValue)tape["diffDays"]).Value.ToString();
                                    val.addValue("tape", tapeName);
                                    val.addValue("tapeStation", tapeStationName);
                                    val.addValue("diffDays", days);
                                    // Every tape is added under the same key, badTapes.
                                    result.addValue("badTapes", val);
                                    builder.AppendLine("--ERROR: Tape " + tapeName + " from tape station " + tapeStationName + " was not acknowlegde for " + days + " days");
                                    this_errorCounter++;
                                }                                    
                            }
                        }                        
                    }                    
                }                     
			}
			catch(Exception e){
				log4.Error("BackupPlaner, in funcs", e);
				// Lines already written stay in the report, so the message shows how far the check
				// got.
				builder.AppendLine("--Unknown error occured during the execution of our backup planer check");
                result.State = ResultState.Failed;
                result.addValue("unknownErr", new ResultValue(ResultState.Failed));
			}

            // Overwrites any earlier Message on the result with the report.
            result.Message = builder.ToString();
			return result;
        }

        /// <summary>
        /// Placeholders are filled by string.Format in getBackupPlanerStatus; the JSON answer's
        /// topics array is read there.
        /// </summary>
        private string BACKUP_URL = "https://app.backupplan.de/BackupManager/volumebackupcontroller.action?method=getVolumesNotConfirmed&email={0}&password={1}&daysToAlert={2}";

        		//PRIVATE MEMBER
		private readonly static ILog log4 = LogManager.GetLogger(typeof(BackupPlanerAgent));
    }

}
