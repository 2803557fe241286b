/*
 * Runs a health check of Trend Micro ScanMail for Exchange on the local machine and returns a
 * readable report plus structured values. Both public overloads follow the same path: registry
 * checks for install state, version and SQL instance, then a check of the ScanMail services, then
 * queries of the product's log database for pattern status and the last day's filter entries, then
 * totals from its report database. The Result overload also reads the product's config files and
 * overwrites the PATT_DB and STAT_DB fields, so on a shared instance it changes which databases a
 * later AgentResult call opens. Each registry helper opens and closes the product key on its own.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using QuaneVex.Utilities;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Text;
using log4net;
using Microsoft.Win32;
using System.ServiceProcess;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using System.Data;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers;

namespace QuaneVex.Agents.TrendMicroScanMailAgent
{
	/// <summary>
	/// Holds the check logic for both result models; the instance keeps only the two database name
	/// fields and an unused-by-the-checks productVersion string.
	/// </summary>
	internal class TrendMicroScanMailFuncs
	{
		#region members

		// services
		private const String SCAN_MAIL_MASTER_SVC = "ScanMail_Master";
		/// <summary>
		/// These three names are used only by the AgentResult overload, which checks each service
		/// by fixed name instead of discovering them.
		/// </summary>
		private const String SCAN_MAIL_REMOTE_CONFIG = "ScanMail_RemoteConfig";
        private const String SCAN_MAIL_SYS_WATCH = "ScanMail_SystemWatcher";

		// databases
		private String PATT_DB = "Log_" + Dns.GetHostName().ToUpper();
		/// <summary>
		/// PATT_DB and STAT_DB default to "Log_" and "Report_" plus the upper-cased host name; they
		/// are not const because the Result overload can replace them with names read from the
		/// product's config folder.
		/// </summary>
		private String STAT_DB = "Report_" + Dns.GetHostName().ToUpper();

		// registry
		private const String REG_ROOT = "SOFTWARE\\TrendMicro\\ScanMail for Exchange\\CurrentVersion";

		// misc
		private string productVersion = String.Empty;

		// logger
		private static readonly ILog   log4 = LogManager.GetLogger(typeof(TrendMicroScanMailAgent));

		// sql commands
		private const String PATTERN_INFO = @"Select [pei_type],[pei_current_version],[pei_latest_version],[pei_last_query_time],[pei_last_update_time],[pei_last_successful_update_time] ,[pei_last_upate_status],[pei_last_update_status_description] From {0}";
		/// <summary>
		/// {0} is filled with the table name by String.Format; in SQL Server, GETUTCDATE() - 1
		/// subtracts one day, so only summary rows from the last 24 hours come back.
		/// </summary>
		private const String STATISTICS = @"SELECT [id],[summary_datetime],[summary_total_message_count],[summary_total_attachment_count],[summary_virus_detected_count],[summary_virus_uncleanable_count],[summary_attachment_blocked_count] ,[summary_content_filtered_count],[summary_spam_detected_count],[summary_phish_detected_count],[summary_false_positive_count],[summary_unscannable_entity_count] FROM {0} where summary_datetime  > (GETUTCDATE() - 1)";
		/// <summary>
		/// SELECT * means the column set depends on the product version, which is why the readers
		/// below look up optional columns such as filter_original inside try blocks.
		/// </summary>
		private const String VIRUS_INFOS = @"SELECT * FROM {0} where [filter_scan_time]  > (GETUTCDATE()-1)";

		#endregion


		#region api impl

		/// <summary>
		/// gets the health of a trendmicro product
		/// </summary>
		/// <param name="unhandledTresh">threshold for unhandledTresh</param>
		/// <param name="daysServer">threshold for server outdated (pattern file)</param>
		/// <returns></returns>
		public Result getTrendMicroScanMailHealth(int unhandledTresh, int daysServer, Result result)
		{
			// The report text is collected here and written to result.Message only once at the
			// end, so every section, including error paths, appends in order.
			StringBuilder msgBuilder = new StringBuilder();
			msgBuilder.AppendLine("Trend Micro Scan Mail Overview");
			msgBuilder.AppendLine("------------------------------------------------");

			// sql instance
			String sqlServer = Dns.GetHostName();

			// newer version?
			bool is12 = false;

			// Initialization phase: any error here sets State to Error, which skips the whole
			// check phase below.
			try
			{
				// Created before any check so the statistics section can later store its counts
				// and percentages in it.
				result.MeasurementValues = new MeasurementValues(MeasurementUnit.Number);

				// check if product is installed
				if (!this.isInstalled())
				{
                    // Not being installed leaves State as Error, so no service or database check
                    // is attempted.
                    result.State = ResultState.Error;
                    msgBuilder.AppendLine("--ERROR: No Trend Micro Scan Mail found");
					result.addValue("notInstalled", new ResultValue(ResultState.Error));
				}
				else
				{
					// version check
					String version = this.getTrendMicroVersion();
					if (version != String.Empty)
					{
						msgBuilder.AppendLine("---Version: " + version);
						var v = new ResultValue(ResultState.Info);
						v.addValue("vers", version);
						result.addValue("versionInfo", v);
						// A version starting with "12." switches all three queries to per-host
						// table names; for example "12.5" sets is12, while "11.0" keeps the plain
						// table names unless the config files say otherwise.
						if (version.StartsWith("12."))
						{
							is12 = true;
						}
					}

					// get additional informations (on-premise configuration)
					String sqlIstance = this.getSQLInstance();
					if (sqlIstance != String.Empty)
					{
						// A named instance is appended after a backslash, so host MAILSRV with
						// instance SCANMAIL gives MAILSRV\SCANMAIL; an empty instance keeps the
						// default instance on the host.
						sqlServer = sqlServer + "\\" + sqlIstance;
					}
					log4.Debug("SQL instance: "+sqlServer);

					Dictionary<String, String> dbCfg = this.getDBConfig();
					// Entries are applied only when at least two of the three possible ones were
					// found; a config folder with just one of the files leaves the default
					// database names in place. File text is used untrimmed as the database name.
					if (dbCfg.Count >= 2)
					{
						if (dbCfg.ContainsKey("logDbName")) PATT_DB = dbCfg["logDbName"];
						if (dbCfg.ContainsKey("repDbName")) STAT_DB = dbCfg["repDbName"];
						if (dbCfg.ContainsKey("useTableNamesWithServer"))
						{
							is12 = true;
						}
					} 
				}
			}
			catch (Exception e)
			{
				// Logged at Error level; the unknownInitErr value lets consumers tell an init
				// failure from a missing product.
				log4.Error("Trend Micro ScanMail install check", e);
				result.State = ResultState.Error;
				msgBuilder.AppendLine("An unknown error has occured during the initializing of the Trend Micro Scan Mail check!");
				result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
			}

			// no errors occured while init. proceed checking
			if (result.State == ResultState.Ok)
			{
				try
				{
					// service state
					msgBuilder.AppendLine();
					msgBuilder.AppendLine("Service Overview");
					msgBuilder.AppendLine("---------------------------------");

					// get the trendmicro services and store their status
					var svcs = Helpers.ServiceInfo.Services.getAutomaticServices(new List<string>() { "ScanMail_" }, false);
					if (svcs.Count == 0)
					{
						msgBuilder.AppendLine("--ERROR: No services found");
						result.State = ResultState.Error;
						result.addValue("noSvc", new ResultValue(ResultState.Error));
					}
					else
					{
						List<ResultValue> svcVals = new List<ResultValue>();
						int svcRunning = 0;
						// Every service that is not Running, whether stopped, paused or pending,
						// turns the overall State to Error.
						foreach (ServiceController svc in svcs)
						{
							ResultValue svcVal = null;
							if (svc.Status != System.ServiceProcess.ServiceControllerStatus.Running)
							{
								result.State = ResultState.Error;
								svcVal = new ResultValue(ResultState.Error);
								msgBuilder.AppendLine("---ERROR: Service " + svc.DisplayName + " state is " + svc.Status.ToString());
							}
							else
							{
								svcRunning++;
								svcVal = new ResultValue(ResultState.Ok);
								msgBuilder.AppendLine("---OK: Service " + svc.DisplayName + " state is " + svc.Status.ToString());
							}
							svcVal.addValue("svcName", svc.ServiceName);
							svcVal.addValue("dispName", svc.DisplayName);
							svcVal.addValue("svcState", svc.Status.ToString());
							svcVals.Add(svcVal);
						}

						ResultValue svcOVVal = null;
						// A mismatch means at least one service was not running; the overview
						// value carries the running count and all per-service values.
						if (svcRunning != svcVals.Count)
						{
							result.State = ResultState.Error;
							svcOVVal = new ResultValue(ResultState.Error);
						}
						else
						{
							svcOVVal = new ResultValue(ResultState.Ok);
						}
						svcOVVal.addValue("startCnt", svcRunning);
						// Each per-service value is added under the same "items" key on the
						// overview value.
						svcVals.ForEach(item => svcOVVal.addValue("items", item));
						result.addValue("svcInfo", svcOVVal);
					}

					// get pattern infos
					msgBuilder.AppendLine("");
					msgBuilder.AppendLine("Pattern Summary");
					msgBuilder.AppendLine("----------------------------------");

					// First connection goes to the log database (PATT_DB), which holds both the
					// pattern table and the filter entries.
					var dbm = new QuaneVex.Agent.Common.Database.DatabaseManager(
						new QuaneVex.Agent.Common.Database.MsSql(PATT_DB, sqlServer, 0,
						string.Empty, string.Empty, true));

					try
					{
						// A false return and an exception are reported the same way; either way
						// IsConnected stays false and the pattern and virus sections are skipped,
						// while statistics are still tried.
						if (!dbm.dbConnect())
						{
							result.State = ResultState.Error;
							msgBuilder.AppendLine("--ERROR: No connection to the database was possible!");
							result.addValue("dbConErr", new ResultValue(ResultState.Error));
						}
					}
					catch (Exception e)
					{
						log4.Error("TrendMicroScan database conn", e);
						result.State = ResultState.Error;
						msgBuilder.AppendLine("--ERROR: No connection to the database was possible!");
						result.addValue("dbConErr", new ResultValue(ResultState.Error));
					}


					if (dbm.IsConnected)
					{
						// For per-host tables, hyphens in the host name become underscores and the
						// case is kept, so host MAIL-01 queries tblPatternEngineInfo_MAIL_01.
						var strSql = String.Format(PATTERN_INFO, "tblPatternEngineInfo");
						if (is12)
						{
							strSql = String.Format(PATTERN_INFO, "tblPatternEngineInfo_" + Dns.GetHostName().Replace("-", "_"));
						}

						var dt = dbm.sendSqlCommandV2(strSql, false);
						List<ResultValue> patternVals = new List<ResultValue>();
						int succCnt = 0;
						foreach (DataRow dr in dt.Rows)
						{
							// Values are parsed from their string form; a non-numeric type or a
							// null update time makes a parse or cast throw, which ends the whole
							// check phase, statistics included, in the outer catch.
							Int32 type = Int32.Parse(dr["pei_type"].ToString());
							var currVersion = dr["pei_current_version"].ToString();
							var latestVersion = dr["pei_latest_version"].ToString();
							var lastUpdate = ((DateTime)dr["pei_last_successful_update_time"]);
							var lastUpdateRes = Int32.Parse(dr["pei_last_upate_status"].ToString());

							// A type number with no matching PatternType member still casts and
							// prints as the bare number.
							PatternType patt = (PatternType)type;

							ResultValue pVal = null;
							if (currVersion != latestVersion)
							{
								var updLastRes = dr["pei_last_update_status_description"].ToString();
								// Grace window: with daysServer = 2, an outdated pattern last
								// updated successfully 49 hours ago is older than now minus 2 days
								// and is an error; one updated 47 hours ago only gives Info and
								// counts as a success.
								if (lastUpdate < DateTime.Now.AddDays(-daysServer))
								{
									msgBuilder.AppendLine("--ERROR: Pattern {" + patt.ToString() + "} is not up to date.");
									pVal = new ResultValue(ResultState.Error);
									result.State = ResultState.Error;
									msgBuilder.AppendLine("------Last update: " + lastUpdate.ToString());
									msgBuilder.AppendLine("------Last update result: " + updLastRes);
									pVal.addValue("lUpdErr", updLastRes);
								}
								else
								{
									pVal = new ResultValue(ResultState.Info);
									// The window is shown in hours, so daysServer = 2 prints 48.
									msgBuilder.AppendLine("--INFO: Pattern {" + patt.ToString() + "} is not up to date (but last update was in the last " + (daysServer * 24).ToString() + " hours)");
									msgBuilder.AppendLine("------Last update: " + lastUpdate.ToString());
									succCnt++;
								}
							} 
							else
							{
								msgBuilder.AppendLine("--OK: Pattern {" + patt.ToString() + "} is up to date");
								msgBuilder.AppendLine("------Last update: " + lastUpdate.ToString()); 
								pVal = new ResultValue(ResultState.Ok);
								succCnt++;
							}
							pVal.addValue("name", patt.ToString());
							pVal.addValue("lUpd", lastUpdate.ToString());
							patternVals.Add(pVal);
						}

						// An empty pattern table adds no pattInf value and raises no error.
						if (patternVals.Count > 0)
						{
							// must be updated if count is higher than zero count
							ResultValue patOVVal = null;
							// succCnt counts both OK and Info rows, so the overview is an error
							// only when some row fell outside the grace window.
							if (succCnt != patternVals.Count)
							{
								result.State = ResultState.Error;
								patOVVal = new ResultValue(ResultState.Error);
							}
							else
							{
								patOVVal = new ResultValue(ResultState.Ok);
							}
							patOVVal.addValue("succCnt", succCnt);
							patternVals.ForEach(item => patOVVal.addValue("items", item));
							result.addValue("pattInf", patOVVal);
						}

						// virus summary
						msgBuilder.AppendLine();
						msgBuilder.AppendLine("Virus Summary ( of the last 24 hours )");

						// virus summary
						strSql = String.Format(VIRUS_INFOS, "tblFilterEntries");
						if (is12)
						{
							strSql = String.Format(VIRUS_INFOS, "tblFilterEntries_" + Dns.GetHostName().Replace("-", "_"));
						}
						var dt2 = dbm.sendSqlCommandV2(strSql, false);

						bool outdated = false;
						int handledCount = 0;
						foreach (DataRow drr in dt2.Rows)
						{
							DateTime scanDatetime = DateTime.MinValue;
							// A null scan time stays DateTime.MinValue and is printed that way.
							if (!drr.IsNull("filter_scan_time"))
							{
								scanDatetime = ((DateTime)drr["filter_scan_time"]);
							}

							String fileName = "unknown";
							// If filter_original is not among the returned columns, the lookup
							// throws and the name is taken from file_original instead.
							try
							{
								if (!drr.IsNull("filter_original"))
								{
									fileName = drr["filter_original"].ToString();
								}
							}
							catch (Exception)
							{
								if (!drr.IsNull("file_original"))
								{
									fileName = drr["file_original"].ToString();
								}
							}

							DetectionSource detectionType = DetectionSource.Unknown;
							RiskLevel riskLvl = RiskLevel.Unknown;
							// A missing column or bad number leaves the value Unknown; since both
							// reads share one try, a failure on detected_by also skips risk_level.
							try
							{
								if (!drr.IsNull("detected_by"))
								{
									detectionType = (DetectionSource)Int32.Parse(drr["detected_by"].ToString());
								}
								if (!drr.IsNull("risk_level"))
								{
									riskLvl = (RiskLevel)Int32.Parse(drr["risk_level"].ToString());
								}
							}
							catch (Exception)
							{
							}
							QuaneVex.Agents.TrendMicroScanMailAgent.Action action1 = QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_UNKNOWN;
							// A null action stays ID_UNKNOWN, which badAction counts as unhandled.
							if (!drr.IsNull("filter_action"))
							{
								action1 = (QuaneVex.Agents.TrendMicroScanMailAgent.Action)Int32.Parse(drr["filter_action"].ToString());
							}

							String reason = string.Empty;
							try
							{
								if (!drr.IsNull("filter_reason"))
								{
									reason = drr["filter_reason"].ToString();
								}
							}
							catch (Exception)
							{
							}
							// Each unhandled detection adds its own virInf value and turns State
							// to Error; handled ones are only counted.
							if (badAction(action1))
							{
								// Set for any unhandled detection, which stops the noInfect
								// summary below from being added.
								outdated = true;
								result.State = ResultState.Error;
								msgBuilder.AppendLine("--ERROR: Found virus " + fileName + " at " + scanDatetime.ToString());
								msgBuilder.AppendLine("--------Action : " + action1.ToString());
								msgBuilder.AppendLine("--------Details: Detected by " + detectionType.ToString() + ", level is " + riskLvl.ToString());
								var vVal = new ResultValue(ResultState.Error);
								vVal.addValue("file", fileName);
								vVal.addValue("scanTime", scanDatetime.ToString());
								vVal.addValue("action", action1.ToString());
								vVal.addValue("source", detectionType.ToString());
								vVal.addValue("riskLvl", riskLvl.ToString());
								result.addValue("virInf", vVal);
							}
							else
							{
								handledCount++;
							}
						}

						if (!outdated)
						{
							msgBuilder.AppendLine("--OK: no unhandled infections found!");
							msgBuilder.AppendLine("-------" + handledCount.ToString() + " detections handled!");
							var vVal2 = new ResultValue(ResultState.Ok);
							vVal2.addValue("handled", handledCount);
							result.addValue("noInfect", vVal2);
						}

						// Disconnect errors are ignored; dbm is reused below for the report
						// database.
						try {
							dbm.dbDisconnect();
							dbm = null;
						}catch (Exception)
						{}
					}

					// stat info
					try
					{
						msgBuilder.AppendLine("");
						msgBuilder.AppendLine("Statistic Summary ( of the last 24 hours )");
						 // Second connection goes to the report database (STAT_DB) on the same SQL
						 // server.
						 dbm = new QuaneVex.Agent.Common.Database.DatabaseManager(
							new QuaneVex.Agent.Common.Database.MsSql(STAT_DB, sqlServer, 0,
							string.Empty, string.Empty, true));
						// The return value is not checked here; IsConnected alone decides whether
						// statistics are read, and a failed connection adds no error.
						dbm.dbConnect();
						if (dbm.IsConnected)
						{
							var strSql = String.Format(STATISTICS, "tblSummary");
							if (is12)
							{
								strSql = String.Format(STATISTICS, "tblSummary_" + Dns.GetHostName().Replace("-", "_"));
							}

							var dt = dbm.sendSqlCommandV2(strSql, false);

							int totaltMessageCount = 0;
							int totaltAttachmentCount = 0;
							int totalVirusDetectedCount = 0;
							int totalVirusUncleanableCount = 0;
							int totalAttachmentBlockedCount = 0;
							int totalContentFiltered = 0;
							int totalSpamDetected = 0;
							int totalPhishingDetected = 0;
							int totalFalsePos = 0;
							int totalUnscannable = 0;
							foreach(DataRow dr in dt.Rows)
							{
								// Null columns are skipped and values parsed from their string
								// form; the ten totals are summed over every summary row of the
								// last day.
								if (!dr.IsNull("summary_total_message_count"))
								{
									totaltMessageCount += Int32.Parse(dr["summary_total_message_count"].ToString());
								}
									
								if (!dr.IsNull("summary_total_attachment_count"))
								{
									totaltAttachmentCount += Int32.Parse(dr["summary_total_attachment_count"].ToString());
								}
									
								if (!dr.IsNull("summary_virus_detected_count"))
								{
									totalVirusDetectedCount += Int32.Parse(dr["summary_virus_detected_count"].ToString());
								}
									
								if (!dr.IsNull("summary_virus_uncleanable_count"))
								{
									totalVirusUncleanableCount += Int32.Parse(dr["summary_virus_uncleanable_count"].ToString());
								}
									
								if (!dr.IsNull("summary_attachment_blocked_count"))
								{
									totalAttachmentBlockedCount += Int32.Parse(dr["summary_attachment_blocked_count"].ToString());
								}
									
								if (!dr.IsNull("summary_content_filtered_count"))
								{
									totalContentFiltered += Int32.Parse(dr["summary_content_filtered_count"].ToString());
								}
									
								if (!dr.IsNull("summary_spam_detected_count"))
								{
									totalSpamDetected += Int32.Parse(dr["summary_spam_detected_count"].ToString());
								}
									
								if (!dr.IsNull("summary_phish_detected_count"))
								{
									totalPhishingDetected += Int32.Parse(dr["summary_phish_detected_count"].ToString());
								}
									
								if (!dr.IsNull("summary_false_positive_count"))
								{
									totalFalsePos += Int32.Parse(dr["summary_false_positive_count"].ToString());
								}
									
								if (!dr.IsNull("summary_unscannable_entity_count"))
								{
									totalUnscannable += Int32.Parse(dr["summary_unscannable_entity_count"].ToString());
								}
							}

							// The connection is closed before the report lines are built, since
							// only the totals are still needed.
							try
							{
								dbm.dbDisconnect();
								dbm = null;
							}
							catch (Exception)
							{ }


							msgBuilder.AppendLine("--INFO: Total messages: " + totaltMessageCount);
							// Share of detected viruses that were uncleanable, for example 3 of 40
							// gives 7.5.
							double percUnhandledVirus = this.calculatePercentage(totalVirusUncleanableCount, totalVirusDetectedCount);
							{
								var vVal = new ResultValue(ResultState.Info);
								vVal.addValue("totalVir", totalVirusDetectedCount);
								vVal.addValue("perc", percUnhandledVirus);
								vVal.addValue("totalVirUnres", totalVirusUncleanableCount);
								msgBuilder.AppendLine("--INFO: " + percUnhandledVirus.ToString() + " % unhandled virus infections ( " + totalVirusUncleanableCount + " of " + totalVirusDetectedCount + " )");
								result.MeasurementValues.setValue("Virus infections", totalVirusDetectedCount);
								result.MeasurementValues.setValue("Virus infections unhandled", totalVirusUncleanableCount);

								// attachment blocked
								double percAttlbocked = this.calculatePercentage(totalAttachmentBlockedCount, totaltAttachmentCount);
								vVal.addValue("totalAttBl", totalAttachmentBlockedCount);
								vVal.addValue("percAtt", percAttlbocked);
								vVal.addValue("totalAtt", totaltAttachmentCount);
								msgBuilder.AppendLine("--Attachments blocked: " + percAttlbocked.ToString() + " % ( " + totalAttachmentBlockedCount + " of " + totaltAttachmentCount + " )");
								result.MeasurementValues.setValue("Attachments", totaltAttachmentCount);
								result.MeasurementValues.setValue("Attachments blocked", totalAttachmentBlockedCount);

								// spam
								double percSpam = this.calculatePercentage(totalSpamDetected, totaltMessageCount);
								vVal.addValue("percSpam", percSpam);
								vVal.addValue("totalSpam", totalSpamDetected);
								vVal.addValue("totalMess", totaltMessageCount);
								msgBuilder.AppendLine("--Spam: " + percSpam.ToString() + " % ( " + totalSpamDetected + " of " + totaltMessageCount + " )");
								result.MeasurementValues.setValue("Spam detected", totalSpamDetected);

								// phishing
								double percPhishing = this.calculatePercentage(totalPhishingDetected, totaltMessageCount);
								vVal.addValue("percPhish", percPhishing);
								vVal.addValue("totalPhish", totalPhishingDetected);
								msgBuilder.AppendLine("--Phishing: " + percPhishing.ToString() + " % ( " + totalPhishingDetected + " of " + totaltMessageCount + " )");
								result.MeasurementValues.setValue("Phishing detected", totalPhishingDetected);

								// content filter
								double percContFilter = this.calculatePercentage(totalContentFiltered, totaltMessageCount);
								vVal.addValue("percCntFilt", percContFilter);
								vVal.addValue("totalCntFilt", totalContentFiltered);
								msgBuilder.AppendLine("--Content Filter: " + percContFilter.ToString() + " % ( " + totalContentFiltered + " of " + totaltMessageCount + " )");
								// Unlike the virus, attachment, spam and phishing entries, this
								// measurement stores the percentage rather than the count;
								// Unscannable and False-Positive below do the same.
								result.MeasurementValues.setValue("Content-Filtered", percContFilter);

								// unscannable
								double percUnscannable = this.calculatePercentage(totalUnscannable, totaltMessageCount);
								vVal.addValue("percUnscan", percUnscannable);
								vVal.addValue("totalUnscan", totalUnscannable); 
								msgBuilder.AppendLine("--Unscannable: " + percUnscannable.ToString() + " % ( " + totalUnscannable + " of " + totaltMessageCount + " )");
								result.MeasurementValues.setValue("Unscannable", percUnscannable);

								// false positives
								double percFalsePos = this.calculatePercentage(totalFalsePos, totaltMessageCount);
								vVal.addValue("percFalsePos", percFalsePos);
								vVal.addValue("totalFalsePos", totalFalsePos);
								msgBuilder.AppendLine("--False Positive: " + percFalsePos.ToString() + " % ( " + totalFalsePos + " of " + totaltMessageCount + " )");
								result.MeasurementValues.setValue("False-Positive", percFalsePos);
								result.addValue("statInfo", vVal);
							}
						}
					}
					catch (Exception e)
					{
						log4.Debug("TrendMicro ScanMail, no statistics", e);
					}
				}
				catch (Exception e)
				{
					// Catches anything thrown in the service, pattern or virus sections; whatever
					// text was appended before the failure stays in the report.
					log4.Error("Trend Micro ScanMail execute check", e);
					result.State = ResultState.Error;
					msgBuilder.AppendLine("An unknown error has occured during the execution of the Trend Micro Scan Mail check!");
					result.addValue("unknownErr", new ResultValue(ResultState.Error));
				}
			}


			// The same Result instance that was passed in is filled and returned.
			result.Message = msgBuilder.ToString();
			return result;
		}

		/// <summary>
		/// Variant for the AgentResult model: it signals failure through IsError, checks three
		/// services by fixed name, reads with data readers instead of DataTables, and always uses
		/// the plain table names, since it reads neither the version prefix nor the config files.
		/// Its database names are the field values, which are the defaults unless the Result
		/// overload ran first on this instance.
		/// </summary>
		public AgentResult getTrendMicroScanMailHealth(int unhandledTresh, int daysServer)
		{
			AgentResult result = new AgentResult();
			result.MValues = new MeasurementValues(MeasurementUnit.Number);

			// sql instance
			String sqlServer = Dns.GetHostName();

			try
			{
				result.Message.AppendLine("Trend Micro Scan Mail Overview");
				result.Message.AppendLine("-----------------------------------");
				// Not being installed sets IsError, which skips every later section.
				if (!this.isInstalled())
				{
					result.IsError = true;
					result.Message.AppendLine("No Trend Micro Scan Mail found");
				}
				else
				{
					// get additional informations
					String version = this.getTrendMicroVersion();
					if (version != String.Empty)
					{
						result.Message.AppendLine("  -Version: " + version);
					}

					String sqlIstance = this.getSQLInstance();
					if (sqlIstance != String.Empty)
					{
						sqlServer = sqlServer + "\\" + sqlIstance;
					}

				}
				// Logged at Error level here, unlike the Debug log of the same value in the other
				// overload.
				log4.Error("SQL instance: " + sqlServer);
				
			}
			catch (Exception e)
			{
				log4.Error("Trend Micro Scan Mail, init", e);
				result.IsError = true;
				result.Message.AppendLine("No Trend Micro Scan Mail found");
			}

			// Each section below has its own try, so one failing section does not stop the next.
			if (!result.IsError)
			{
				// service state
				try
				{
					// service master
					try
					{
						// Constructing the controller for a missing service does not fail by
						// itself; reading Status does, and the catch reports any such exception as
						// "not installed".
						ServiceController svc = new ServiceController(SCAN_MAIL_MASTER_SVC);
						if (svc.Status != System.ServiceProcess.ServiceControllerStatus.Running)
						{
							result.IsError = true;
							result.Message.AppendLine("   -ERROR: Service " + svc.DisplayName + " is not running!");
						}
						// Close is skipped when Status throws, because the exception jumps
						// straight to the catch.
						svc.Close();
					}
					catch (Exception)
					{
						result.IsError = true;
						result.Message.AppendLine("   -ERROR: Service ScanMail_Master is not installed!");
					}

					// service remote config
					try
					{
						ServiceController svc = new ServiceController(SCAN_MAIL_REMOTE_CONFIG);
						// RemoteConfig must be running only when ServiceControllerEx reports it as
						// automatic; Master and SystemWatcher must always be running.
						ServiceControllerEx svcEx = new ServiceControllerEx(SCAN_MAIL_REMOTE_CONFIG);
						if (svcEx.isAutomatic())
						{
							if (svc.Status != System.ServiceProcess.ServiceControllerStatus.Running)
							{
								result.IsError = true;
								result.Message.AppendLine("   -ERROR: Service " + svc.DisplayName + " is not running!");
							}
						}
						svc.Close();
					}
					catch (Exception)
					{
						result.IsError = true;
						result.Message.AppendLine("   -ERROR: Service ScanMail_RemoteConfig is not installed!");
					}

					// service system watcher
					try
					{
						ServiceController svc = new ServiceController(SCAN_MAIL_SYS_WATCH);
						if (svc.Status != System.ServiceProcess.ServiceControllerStatus.Running)
						{
							result.IsError = true;
							result.Message.AppendLine("   -ERROR: Service " + svc.DisplayName + " is not running!");
						}
						svc.Close();
					}
					catch (Exception)
					{
						result.IsError = true;
						result.Message.AppendLine("   -ERROR: Service ScanMail_SystemWatcher is not installed!");
					}

				}
				catch (Exception e)
				{
					log4.Error("Trend Micro Scan Mail, serviceCheck", e);
					result.IsError = true;
					result.Message.AppendLine("   -ERROR: No service check done!");
				}

				// pattern info
				try
				{
					result.Message.AppendLine("");
					result.Message.AppendLine("Pattern Summary");
					// Database and instance are logged at Error level before connecting.
					log4.Error("db: " + this.PATT_DB + " sqlInstance: " + sqlServer);
					var dbm = new QuaneVex.Agent.Common.Database.DatabaseManager(
						new QuaneVex.Agent.Common.Database.MsSql(PATT_DB,  sqlServer, 0,
						string.Empty, string.Empty, true));

					try
					{
						if (!dbm.dbConnect())
						{
							result.IsError = true;
							result.Message.AppendLine("  -ERROR: No connection to the database was possible");
						}
					} catch (Exception e)
					{
						log4.Error("TrendMicroScan database conn", e);
						result.IsError = true;
						result.Message.AppendLine("  -ERROR: No connection to the database was possible");
					}
				

					// Without a connection both pattern and virus sections are skipped; the error
					// was already recorded above.
					if (dbm.IsConnected)
					{
						// Typed getters need the exact column types and non-null values; anything
						// else throws into the dbInfo catch, which reports that no health
						// information is available.
						var reader = dbm.sendSqlCommand(String.Format(PATTERN_INFO, "tblPatternEngineInfo"), false);
						while (reader.Read())
						{
							Int32 type = reader.GetInt32(reader.GetOrdinal("pei_type"));
							var currVersion = reader.GetString(reader.GetOrdinal("pei_current_version"));
							var latestVersion = reader.GetString(reader.GetOrdinal("pei_latest_version"));
							var lastUpdate = reader.GetDateTime(reader.GetOrdinal("pei_last_successful_update_time"));
							var lastUpdateRes = reader.GetInt32(reader.GetOrdinal("pei_last_upate_status"));

							PatternType patt = (PatternType)type;
							if (currVersion != latestVersion)
							{
								var updLastRes = reader.GetString(reader.GetOrdinal("pei_last_update_status_description"));
								// Same grace window as the other overload, but rows inside it only
								// add text and never set IsError.
								if (lastUpdate < DateTime.Now.AddDays(-daysServer))
								{
									result.Message.AppendLine("    --ERROR: Pattern {" + patt.ToString() + "} is not up to date.");
									result.Message.AppendLine("         --Last update: " + lastUpdate.ToString());
									result.Message.AppendLine("         --Last update result: " + updLastRes );
									result.IsError = true;
								}
								else {
									result.Message.AppendLine("    --INFO: Pattern {" + patt.ToString() + "} is not up to date (but last update was in the last " + (daysServer * 24).ToString() +  " hours)");
									result.Message.AppendLine("         --Last update: " + lastUpdate.ToString());
								}
							}
							else
							{
								result.Message.AppendLine("    --OK: Pattern {" + patt.ToString() + "} is up to date");
								result.Message.AppendLine("         --Last update: " + lastUpdate.ToString());
							}
						}
						// The pattern reader must be closed before the next command, since a SQL
						// Server connection allows only one open reader unless multiple active
						// result sets are enabled.
						try
						{
							reader.Close();
						}
						catch (Exception) { }

						// virus summary
						result.Message.AppendLine("");
						result.Message.AppendLine("Virus Summary ( of the last 24 hours )");
						var reader2 = dbm.sendSqlCommand(String.Format(VIRUS_INFOS, "tblFilterEntries"), false);
						bool outdated = false;

						while (reader2.Read())
						{
							// Set for every returned row, handled or not, so the "no infections"
							// line appears only when the last day has no filter entries at all.
							outdated = true;
							DateTime scanDatetime = DateTime.MinValue;
							if (!reader2.IsDBNull(reader2.GetOrdinal("filter_scan_time")))
							{
								scanDatetime = reader2.GetDateTime(reader2.GetOrdinal("filter_scan_time"));
								// ToLocalTime treats the unspecified kind read from the database
								// as UTC, so the printed time is local; the other overload prints
								// the raw value.
								scanDatetime = scanDatetime.ToLocalTime();
							}

							String fileName = "unknown";
							try
							{
								if (!reader2.IsDBNull(reader2.GetOrdinal("filter_original")))
								{
									fileName = reader2.GetString(reader2.GetOrdinal("filter_original"));
								}
							} catch (Exception) {
								if (!reader2.IsDBNull(reader2.GetOrdinal("file_original")))
								{
									fileName = reader2.GetString(reader2.GetOrdinal("file_original"));
								}
							}

							DetectionSource detectionType = DetectionSource.Unknown;
							RiskLevel riskLvl = RiskLevel.Unknown;
							try
							{
								if (!reader2.IsDBNull(reader2.GetOrdinal("detected_by")))
								{
									detectionType = (DetectionSource)reader2.GetInt32(reader2.GetOrdinal("detected_by"));
								}
								if (!reader2.IsDBNull(reader2.GetOrdinal("risk_level")))
								{
									riskLvl = (RiskLevel)reader2.GetInt32(reader2.GetOrdinal("risk_level"));
								}
							}
							catch (Exception) {
							}

							QuaneVex.Agents.TrendMicroScanMailAgent.Action action1 = QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_UNKNOWN;
							if (!reader2.IsDBNull(reader2.GetOrdinal("filter_action")))
							{
								action1 = (QuaneVex.Agents.TrendMicroScanMailAgent.Action)reader2.GetInt32(reader2.GetOrdinal("filter_action"));
							}
							
							String reason = string.Empty;
							try {
								if (!reader2.IsDBNull(reader2.GetOrdinal("filter_reason")))
								{
									reason = reader2.GetString(reader2.GetOrdinal("filter_reason"));
								}
							}catch (Exception)
							{}

							// Unhandled actions set IsError; handled ones are still listed as OK
							// lines with their action.
							if (this.badAction(action1))
							{
								result.IsError = true;
								result.Message.AppendLine("--ERROR: Found virus " + fileName + " at " + scanDatetime.ToString());
								result.Message.AppendLine("--------Action : " + action1.ToString());
								result.Message.AppendLine("--------Details: Detected by " + detectionType.ToString() + ", level is " + riskLvl.ToString());
							}
							else
							{

								// The case-insensitive reason "protected file" marks an encrypted
								// file that could not be scanned, reported with its own wording.
								if (reason.ToLower() == "protected file")
								{
									result.Message.AppendLine("------OK: Found password protected file " + fileName + " at " + scanDatetime.ToString() +" (not scannable)");
								}
								else
								{
									result.Message.AppendLine("------OK: Found virus " + fileName + " at " + scanDatetime.ToString());
								}
								result.Message.AppendLine("--------Action : " + action1.ToString());
							}
						}

						if (!outdated)
						{
							result.Message.AppendLine("--OK: no infections found!");
						}

						// Reader close and disconnect share one try, so a failing Close also skips
						// the disconnect.
						try
						{
							reader2.Close();

							dbm.dbDisconnect();
							dbm = null;
						}
						catch (Exception) { }


					}

				}
				catch (Exception e)
				{
					log4.Error("Trend Micro Scan Mail, dbInfo", e);
					result.IsError = true;
					result.Message.AppendLine("   -No health information available from database!");
				}

				// statistic info
				try
				{
					result.Message.AppendLine("");
					result.Message.AppendLine("Statistic Summary ( of the last 24 hours )");
					var dbm = new QuaneVex.Agent.Common.Database.DatabaseManager(
						new QuaneVex.Agent.Common.Database.MsSql(STAT_DB, sqlServer, 0,
						string.Empty, string.Empty, true));

					try
					{
						// Here a failed connection does set IsError, unlike the statistics section
						// of the Result overload.
						if (!dbm.dbConnect())
						{
							result.IsError = true;
							result.Message.AppendLine("  -ERROR: No connection to the database was possible");
						}
					}
					catch (Exception)
					{
						result.IsError = true;
						result.Message.AppendLine("  -ERROR: No connection to the database was possible");
					}

					if (dbm.IsConnected)
					{
						// Same aggregation as the other overload, but only over the plain
						// tblSummary table.
						var reader = dbm.sendSqlCommand(String.Format(STATISTICS, "tblSummary"), false);
						int totaltMessageCount = 0;
						int totaltAttachmentCount = 0;
						int totalVirusDetectedCount = 0;
						int totalVirusUncleanableCount = 0;
						int totalAttachmentBlockedCount = 0;
						int totalContentFiltered = 0;
						int totalSpamDetected = 0;
						int totalPhishingDetected = 0;
						int totalFalsePos = 0;
						int totalUnscannable = 0;
						while (reader.Read())
						{
							if (!reader.IsDBNull(reader.GetOrdinal("summary_total_message_count")))
							{
								totaltMessageCount += reader.GetInt32(reader.GetOrdinal("summary_total_message_count"));
							}
							if (!reader.IsDBNull(reader.GetOrdinal("summary_total_attachment_count")))
							{
								totaltAttachmentCount += reader.GetInt32(reader.GetOrdinal("summary_total_attachment_count"));
							}
							if (!reader.IsDBNull(reader.GetOrdinal("summary_virus_detected_count")))
							{
								totalVirusDetectedCount += reader.GetInt32(reader.GetOrdinal("summary_virus_detected_count"));
							}
							if (!reader.IsDBNull(reader.GetOrdinal("summary_virus_uncleanable_count")))
							{
								totalVirusUncleanableCount += reader.GetInt32(reader.GetOrdinal("summary_virus_uncleanable_count"));
							}
							if (!reader.IsDBNull(reader.GetOrdinal("summary_attachment_blocked_count")))
							{
								totalAttachmentBlockedCount += reader.GetInt32(reader.GetOrdinal("summary_attachment_blocked_count"));
							}
							if (!reader.IsDBNull(reader.GetOrdinal("summary_content_filtered_count")))
							{
								totalContentFiltered += reader.GetInt32(reader.GetOrdinal("summary_content_filtered_count"));
							}
							if (!reader.IsDBNull(reader.GetOrdinal("summary_spam_detected_count")))
							{
								totalSpamDetected += reader.GetInt32(reader.GetOrdinal("summary_spam_detected_count"));
							}
							if (!reader.IsDBNull(reader.GetOrdinal("summary_phish_detected_count")))
							{
								totalPhishingDetected += reader.GetInt32(reader.GetOrdinal("summary_phish_detected_count"));
							}
							if (!reader.IsDBNull(reader.GetOrdinal("summary_false_positive_count")))
							{
								totalFalsePos += reader.GetInt32(reader.GetOrdinal("summary_false_positive_count"));
							}
							if (!reader.IsDBNull(reader.GetOrdinal("summary_unscannable_entity_count")))
							{
								totalUnscannable += reader.GetInt32(reader.GetOrdinal("summary_unscannable_entity_count"));
							}
						}
						try
						{
							reader.Close();

							dbm.dbDisconnect();
							dbm = null;
						}
						catch (Exception) { }

						// The percentages use calculatePercentage, so a zero total prints 0 rather
						// than failing.
						double percUnhandledVirus = this.calculatePercentage(totalVirusUncleanableCount, totalVirusDetectedCount);
						result.Message.AppendLine("    --INFO: " + percUnhandledVirus.ToString() + " % unhandled virus infections ( " + totalVirusUncleanableCount + " of " + totalVirusDetectedCount + " )");
						result.MValues.setValue("Virus infections", totalVirusDetectedCount);
						result.MValues.setValue("Virus infections unhandled", totalVirusUncleanableCount);
						result.Message.AppendLine("    --INFO: Total messages: " + totaltMessageCount);

						// attachment blocked
						double percAttlbocked = this.calculatePercentage(totalAttachmentBlockedCount, totaltAttachmentCount);
						result.Message.AppendLine("        --Attachments blocked: " + percAttlbocked.ToString() + " % ( " + totalAttachmentBlockedCount + " of " + totaltAttachmentCount  + " )");
						result.MValues.setValue("Attachments", totaltAttachmentCount);
						result.MValues.setValue("Attachments blocked", totalAttachmentBlockedCount);

						// spam
						double percSpam = this.calculatePercentage(totalSpamDetected, totaltMessageCount);
						result.Message.AppendLine("        --Spam: " + percSpam.ToString() + " % ( " + totalSpamDetected + " of " + totaltMessageCount + " )");
						result.MValues.setValue("Spam detected", totalSpamDetected);

						// phishing
						double percPhishing = this.calculatePercentage(totalPhishingDetected, totaltMessageCount);
						result.Message.AppendLine("        --Phishing: " + percPhishing.ToString() + " % ( " + totalPhishingDetected + " of " + totaltMessageCount + " )");
						result.MValues.setValue("Phishing detected", totalPhishingDetected);

						double percContFilter = this.calculatePercentage(totalContentFiltered, totaltMessageCount);
						result.Message.AppendLine("        --Content Filter: " + percContFilter.ToString() + " % ( " + totalContentFiltered + " of " + totaltMessageCount + " )");
						// As in the other overload, Content-Filtered, Unscannable and
						// False-Positive store percentages while the other measurements store
						// counts.
						result.MValues.setValue("Content-Filtered", percContFilter);

						// unscannable
						double percUnscannable = this.calculatePercentage(totalUnscannable, totaltMessageCount);
						result.Message.AppendLine("        --Unscannable: " + percUnscannable.ToString() + " % ( " + totalUnscannable + " of " + totaltMessageCount + " )");
						result.MValues.setValue("Unscannable", percUnscannable);

						// false positives
						double percFalsePos = this.calculatePercentage(totalFalsePos, totaltMessageCount);
						result.Message.AppendLine("        --False Positive: " + percFalsePos.ToString() + " % ( " + totalFalsePos + " of " + totaltMessageCount + " )");
						result.MValues.setValue("False-Positive", percFalsePos);

					}
				}
				catch (Exception e)
				{
					// A statistics failure adds a text line but does not set IsError.
					log4.Error("Trend Micro Scan Mail, statInfo", e);
					result.Message.AppendLine("   -No statistic information available from database!");
				}

			}

			// Message and MValues are filled in place on the new AgentResult.
			return result;
		}

		#endregion


		#region private helper

		/// <summary>
		/// determines if the actin is a bad one
		/// </summary>
		/// <param name="action"></param>
		/// <returns></returns>
		private bool badAction(QuaneVex.Agents.TrendMicroScanMailAgent.Action action)
		{
			// Starts as unhandled, so only an exact match against the list below clears it.
			bool result = true;
			// Any action not listed here counts as unhandled, including ID_UNKNOWN (used when
			// filter_action is null) and any unlisted numeric value cast from the database. Only
			// the listed success results, 222 and 223 among them, count as handled.
			if ( (action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_CLEAN_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_DELETE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_QUARANTINE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_PASS_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_CLEAN_FAIL_PASS_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_CLEAN_FAIL_DELETE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_CLEAN_FAIL_REPLACE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_CLEAN_FAIL_QUARANTINE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_REPLACE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_ARCHIVE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_PASS_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_DELETE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_REPLACE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_CLEAN_FAIL_MESSAGE_QUARANTINE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_CLEAN_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_DELETE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_QUARANTINE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_PASS_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_PASS_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_DELETE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_REPLACE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_CLEAN_FAIL_QUARANTINE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_REPLACE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_ARCHIVE_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_TAG_AND_DELIVER_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_QUARANTINE_TO_USER_SPAM_FOLDER_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_TEMP_QUARANTINE_FOR_DDA_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_COPY_CONT_FOR_DDA_SUCCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_DISCONNECT_SUCESS) ||
					(action == QuaneVex.Agents.TrendMicroScanMailAgent.Action.ID_SCAN_RESULT_MESSAGE_PASS_CONNECTION_SUCESS)
					)
			{
				result = false; //handled
			}
			return result;
		}

		/// <summary>
		/// calculate percentage
		/// </summary>
		/// <param name="val1"></param>
		/// <param name="val2"></param>
		/// <returns></returns>
		private double calculatePercentage(double val1, double val2)
		{
			// A zero denominator returns 0, so days with no messages or no attachments give 0 %
			// instead of NaN or infinity.
			if (val2 == 0)
			{
				return 0;
			}
			else
			{
				// The int counts arrive widened to double, so no integer division occurs; the
				// result is rounded to two decimals, for example 1 of 3 gives 33.33.
				return Math.Round( (val1 / val2) * 100, 2);
			}
			
		}

		/// <summary>
		/// checks if trend micro is install on the machine
		/// </summary>
		/// <returns></returns>
		public bool isInstalled()
		{
			// The product counts as installed when its registry key exists under HKLM; the values
			// inside it are not checked.
			RegistryKey rkProductRoot = null;
			bool result = false;
			try
			{
				// Any exception while opening the key, such as denied access, leaves the result
				// false.
				rkProductRoot = Registry.LocalMachine.OpenSubKey(REG_ROOT);
				if (rkProductRoot != null)
				{
					result = true;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// The key is closed in finally so it is released on both the found and the failed
				// path; errors while closing are ignored.
				try
				{
					if (rkProductRoot != null)
					{
						rkProductRoot.Close();
					}
					rkProductRoot = null;
				}
				catch (Exception)
				{

				}
			}
			return result;
		}

		private String getTrendMicroVersion()
		{
			RegistryKey rkProductRoot = null;
			String result = string.Empty;
			try
			{
				rkProductRoot = Registry.LocalMachine.OpenSubKey(REG_ROOT);
				if (rkProductRoot != null)
				{
					// A missing Version value falls back to "", which callers treat as no version
					// to show.
					result = rkProductRoot.GetValue("Version", "").ToString();
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (rkProductRoot != null)
					{
						rkProductRoot.Close();
					}
					rkProductRoot = null;
				}
				catch (Exception)
				{

				}
			}
			return result;
		}

		/// <summary>
		/// Builds the database config from files in HomeDir\config: the log and report database
		/// names from two text files, and a marker when dbconf_Log.xml uses per-server table names.
		/// Keys are added only for files that exist.
		/// </summary>
		private Dictionary<String, String> getDBConfig()
		{
			RegistryKey rkProductRoot = null;
			Dictionary<String, String> result = new Dictionary<string, string>();
			// Any exception while reading stops the scan and returns whatever entries were added
			// so far.
			try
			{
				rkProductRoot = Registry.LocalMachine.OpenSubKey(REG_ROOT);
				if (rkProductRoot != null)
				{
					// products
					String path = rkProductRoot.GetValue("HomeDir", "").ToString();
					path = Path.Combine(path, "config");
					if (Directory.Exists(path))
					{
						String logDbName = Path.Combine(path, "dbcfg_LogDBName.txt");
						if (File.Exists(logDbName))
						{
							// Opened with FileShare.ReadWrite so the file can be read while
							// another process holds it open for writing.
							using (StreamReader reader = new StreamReader(File.Open(logDbName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
							{
								String res = reader.ReadToEnd();
								result.Add("logDbName", res);
							}
						}

						String repDB = Path.Combine(path, "dbcfg_ReportDBName.txt");
						if (File.Exists(repDB))
						{
							using (StreamReader reader = new StreamReader(File.Open(repDB, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
							{
								String res = reader.ReadToEnd();
								result.Add("repDbName", res);
							}
						}

						String dbLog = Path.Combine(path, "dbconf_Log.xml");
						if (File.Exists(dbLog))
						{
							using (StreamReader reader = new StreamReader(File.Open(dbLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
							{
								String res = reader.ReadToEnd();
								// The placeholder "tblPatternEngineInfo_&SERVER_NAME" in the log
								// database config means tables carry the server name; only the
								// key's presence matters, its "true" value is not read.
								if (res.Contains("tblPatternEngineInfo_&SERVER_NAME"))
								{
									result.Add("useTableNamesWithServer", "true");
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (rkProductRoot != null)
					{
						rkProductRoot.Close();
					}
					rkProductRoot = null;
				}
				catch (Exception)
				{

				}
			}
			return result;
		}

		/// <summary>
		/// Returns the SQL instance name from the product key, or empty when the key or value is
		/// missing or unreadable.
		/// </summary>
		private String getSQLInstance()
		{
			RegistryKey rkProductRoot = null;
			String result = string.Empty;
			try
			{
				rkProductRoot = Registry.LocalMachine.OpenSubKey(REG_ROOT);
				if (rkProductRoot != null)
				{
					// An empty value means the default instance, so the caller connects to the
					// bare host name.
					result = rkProductRoot.GetValue("SQLInstanceName", "").ToString();
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (rkProductRoot != null)
					{
						rkProductRoot.Close();
					}
					rkProductRoot = null;
				}
				catch (Exception)
				{

				}
			}
			return result;
		}
		#endregion

	}

}
