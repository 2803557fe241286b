/*
 * Connects to an Informix server over the managed provider and turns a series of system-catalog
 * queries into one health result: a readable summary text, structured values keyed by check,
 * measurement values and an overall state. getInformixDBHealth first makes sure the native client
 * folder is on PATH through addSdkToPath and detectSDKPath, then opens a connection. It runs the
 * checks only if the result state is still Running after that phase. Any failed check sets the
 * state to CriticalError, and nothing sets it back. getDatabaseSpaces reuses the PATH setup and
 * the free-space query to list dbspaces with their free percentage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using QuaneVex.Agent;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System.Data.SqlClient;
using QuaneVex.Agents.Helpers.OCC;
using IBM.Data.Informix;
using System.Data;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.InformixDBHealthAgent
{
    /// <summary>
    /// Holds no instance state apart from the shared static logger. Each public method builds,
    /// opens and closes its own connection, so calls do not depend on each other except through the
    /// process-wide PATH change.
    /// </summary>
    public class InformixDBFuncs
    {

        /// <summary>
        /// Fills the passed result and returns that same object. The checks run only if its State
        /// is Running after the connection phase, so the caller must pass it in that state. Each
        /// check section has its own try/catch. A query failure in one section is logged at debug
        /// level and leaves that section's result key out, without changing the state, and the
        /// later sections still run. A value of -1 for maxSessions or maxDaysSinceLastBackup turns
        /// that check off. The summary text is assigned to result.Message at the very end, on every
        /// path.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getInformixDBHealth(string host, string server, string service, string userID, string password, string dbName, string sdkPath, int minChunkFreePerc, int maxSessWaits, int minPercLogFree, int maxSessions, int maxTableExtents, string ignoredDbSpacesRAW, int maxDaysSinceLastBackup, QuaneVex.DataTypes.Agents.Result result)
        {
            // The summary collects every OK/ERROR line in order and becomes the result message at
            // the end. Section headers are appended even when a section's query later fails.
            StringBuilder summary = new StringBuilder();
            summary.AppendLine("Informix DB Health Overview");
            summary.AppendLine("----------------------------------------------");
            IfxConnection con = null;

            bool noValidCredentials = false;

            // The ignored dbspace names are parsed once up front. They are used only in the
            // free-space section, as exact, case-sensitive matches against the dbspace name as the
            // server returns it.
            List<string> ignoredDBSpaces = Helpers.OCC.OCCRemoteListParser.parseRemoteList(ignoredDbSpacesRAW);

            try
            {
                // PATH must contain the client library folder before the IfxConnection below is
                // created, so this call has to come first.
                this.addSdkToPath(sdkPath);

                // Measurement values are created fresh on every run, so values from an earlier run
                // never carry over. Only the performance section writes into them.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);
                // The connection string is built from the parameters, with the onsoctcp protocol
                // fixed. Creating the connection does not open it, so a bad host or bad
                // credentials only show up at Open.
                con = new IfxConnection(String.Format("Host={0};server={1};database={2};Service={3};UID={4};password={5};Protocol=onsoctcp;", host, server, dbName, service, userID, password));

                
                string additionalMsg = string.Empty;
                try
                {
                    // A failed Open is caught here and not in the outer handler. The connection
                    // state test below then decides between a credential error and a general
                    // connection error, and both keep the server's message.
                    con.Open();
                }
                catch (Exception e)
                {
                    log4.Error( "Informix DB login", e);
                    // A credential failure is told apart from other failures only by matching this
                    // text in the exception message. A different wording lands in the general
                    // connection error branch.
                    if(e.Message.Contains("Incorrect password or user"))
                    {
                        noValidCredentials = true;
                        additionalMsg = e.Message;
                    }
                    else
                    {
                        additionalMsg = e.Message;
                    }

                }
                // Setting CriticalError here is what stops every check below from running, because
                // the check phase is gated on the state still being Running.
                if (con.State != System.Data.ConnectionState.Open)
                {
                    result.State = DataTypes.Agents.ResultState.CriticalError;
                    if (noValidCredentials)
                    {
                        summary.AppendLine("--ERROR: The given user and password combination was invalid!");

                        ResultValue credErr = new ResultValue(ResultState.CriticalError);
                        if (!string.IsNullOrEmpty(additionalMsg))
                        {
                            credErr.addValue("message", additionalMsg);
                        }
                        result.addValue("credErr", credErr);
                    }
                    else
                    {
                        summary.AppendLine("--ERROR: Connection to the Informix DB failed!");

                        ResultValue connErr = new ResultValue(ResultState.CriticalError);
                        if (!string.IsNullOrEmpty(additionalMsg))
                        {
                            connErr.addValue("message", additionalMsg);
                        }
                        result.addValue("connErr", connErr);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Informix DB unknown error", e);
                result.State = DataTypes.Agents.ResultState.CriticalError;
                summary.AppendLine("--ERROR: An unknown error has occured during the initialisation of our Informix DB agent!");
                result.addValue("unknownInitErr", new ResultValue(ResultState.CriticalError));
            }

            
            try
            {
                // This is the only gate for the checks. Any init failure has already moved the
                // state away from Running, and so has a caller that passes a result in another
                // state.
                if (result.State == ResultState.Running/*Means no error at init phase*/)
                {
                    //Overall status
                    try
                    {
                        ResultValue overallStatusVal = null;
                        // Offline is the default, so an empty sysshmvals result is reported as an
                        // error, not as online.
                        OverallStatus overallStatus = OverallStatus.Offline;
                        // Only the first row is read. sh_mode is parsed as an integer and cast to
                        // OverallStatus, and any value other than Online counts as an error. A
                        // value that is not numeric throws, so no overallState key is added and
                        // the state is left unchanged.
                        using (var cmd = new IfxCommand("SELECT sh_mode from sysshmvals", con))
                        {
                            using (IfxDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    overallStatus = (OverallStatus)int.Parse(reader["sh_mode"].ToString());
                                    break;
                                }
                                reader.Close();
                            }
                        }
                        if (overallStatus == OverallStatus.Online)
                        {
                            overallStatusVal = new ResultValue(ResultState.Running);
                            summary.AppendLine("--OK: Overall state is " + overallStatus.ToString());
                        }
                        else
                        {
                            result.State = DataTypes.Agents.ResultState.CriticalError;
                            overallStatusVal = new ResultValue(ResultState.CriticalError);
                            summary.AppendLine("--ERROR: Overall state is " + overallStatus.ToString());
                        }

                        overallStatusVal.addValue("stateStr", overallStatus.ToString());
                        result.addValue("overallState", overallStatusVal);
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Informix DB ---> overall state error", e);
                    }



                    //Chunks state
                    List<ResultValue> chunkResults = new List<ResultValue>();

                    // Counts the chunks on which all five flags were zero. It is compared against
                    // the total number of chunks after the loop.
                    int successfulChunkCheck = 0;
                    summary.AppendLine();
                    summary.AppendLine("Chunk Status Overview");
                    summary.AppendLine("------------------------------------");

                    try
                    {
                        // Joins each chunk to its dbspace and reads five status flags per chunk.
                        // The rows are ordered by chunk number and then by the fifth selected
                        // column, is_inconsistent.
                        using (var cmd = new IfxCommand("SELECT chknum,fname,is_offline,is_recovering,is_inconsistent,mis_offline,mis_recovering from sysdbspaces, syschunks where sysdbspaces.dbsnum = syschunks.dbsnum order by 1,5", con))
                        {
                            using (IfxDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int chunkNr = int.Parse(reader["chknum"].ToString());
                                    // The file name is trimmed before it goes into the summary and
                                    // the result. The dbspace name in the free-space section below
                                    // is not trimmed.
                                    string path = reader["fname"].ToString().Trim();
                                    int isOfflineState = int.Parse(reader["is_offline"].ToString());
                                    int isRecovering = int.Parse(reader["is_recovering"].ToString());
                                    int isInconsistent = int.Parse(reader["is_inconsistent"].ToString());
                                    int isMirrorOffline = int.Parse(reader["mis_offline"].ToString());
                                    int isMirrorRecovering = int.Parse(reader["mis_recovering"].ToString());

                                    // chunkChecked becomes true as soon as any flag is nonzero. A
                                    // chunk counts as successful only if it stays false. For
                                    // example, a chunk with is_offline=1 and all other flags 0 is
                                    // not counted, and the run ends in CriticalError.
                                    bool chunkChecked = false;
                                    ResultValue chunkResult = new ResultValue();
                                    chunkResult.addValue("chunkNr", chunkNr);
                                    chunkResult.addValue("fName", path);
                                    chunkResult.addValue("isOff", isOfflineState);
                                    chunkResult.addValue("isRec", isRecovering);
                                    chunkResult.addValue("isIncon", isInconsistent);
                                    chunkResult.addValue("misOff", isMirrorOffline);
                                    chunkResult.addValue("misRec", isMirrorRecovering);
                                    summary.AppendLine("---Checking on chunk " + chunkNr.ToString() + " , path: " + path);
                                    // Each of the five flags follows the same rule: 0 is recorded
                                    // as Running, and anything else sets both this chunk's entry
                                    // and the whole result to CriticalError. All five are
                                    // evaluated and logged even after one of them fails.
                                    if (isOfflineState == 0)
                                    {
                                        chunkResult.addValue("offState", ResultState.Running);
                                        summary.AppendLine("---OK: Is offline ---> No!");
                                    }
                                    else
                                    {
                                        chunkChecked = true;
                                        result.State = DataTypes.Agents.ResultState.CriticalError;
                                        chunkResult.addValue("offState", ResultState.CriticalError);
                                        summary.AppendLine("---ERROR: Is offline ---> YES!");
                                    }

                                    if (isRecovering == 0)
                                    {
                                        chunkResult.addValue("recState", ResultState.Running);
                                        summary.AppendLine("---OK: Is recovering ---> No!");
                                    }
                                    else
                                    {
                                        chunkChecked = true;
                                        result.State = DataTypes.Agents.ResultState.CriticalError;
                                        chunkResult.addValue("recState", ResultState.CriticalError);
                                        summary.AppendLine("---ERROR: Is recovering ---> YES!");
                                    }

                                    if (isInconsistent == 0)
                                    {
                                        chunkResult.addValue("incState", ResultState.Running);
                                        summary.AppendLine("---OK: Is inconsistent ---> No!");
                                    }
                                    else
                                    {
                                        chunkChecked = true;
                                        result.State = DataTypes.Agents.ResultState.CriticalError;
                                        chunkResult.addValue("incState", ResultState.CriticalError);
                                        summary.AppendLine("---ERROR: Is inconsistent ---> YES!");
                                    }

                                    if (isMirrorOffline == 0)
                                    {
                                        chunkResult.addValue("mirrOffState", ResultState.Running);
                                        summary.AppendLine("---OK: Is mirror offline ---> No!");
                                    }
                                    else
                                    {
                                        chunkChecked = true;
                                        result.State = DataTypes.Agents.ResultState.CriticalError;
                                        chunkResult.addValue("mirrOffState", ResultState.CriticalError);
                                        summary.AppendLine("---ERROR: Is mirror offline ---> YES!");
                                    }

                                    if (isMirrorRecovering == 0)
                                    {
                                        chunkResult.addValue("mirrRecState", ResultState.Running);
                                        summary.AppendLine("---OK: Is mirror recovering ---> No!");
                                    }
                                    else
                                    {
                                        chunkChecked = true;
                                        result.State = DataTypes.Agents.ResultState.CriticalError;
                                        chunkResult.addValue("mirrRecState", ResultState.CriticalError);
                                        summary.AppendLine("---ERROR: Is mirror recovering ---> YES!");
                                    }

                                    if (!chunkChecked)
                                    {
                                        successfulChunkCheck++;
                                    }

                                    summary.AppendLine();
                                    chunkResults.Add(chunkResult);

                                }
                                reader.Close();
                            }
                        }

                        // With no chunk rows, no chunkInfo key is added and no error is raised.
                        // With four chunks and one bad one, succCnt is 3, which differs from 4, so
                        // the summary value is CriticalError.
                        if (chunkResults.Count > 0)
                        {
                            ResultValue chkOVVal = null;
                            if (successfulChunkCheck != chunkResults.Count)
                            {
                                result.State = DataTypes.Agents.ResultState.CriticalError;
                                chkOVVal = new ResultValue(ResultState.CriticalError);
                            }
                            else
                            {
                                chkOVVal = new ResultValue(ResultState.Running);
                            }
                            chkOVVal.addValue("succCnt", successfulChunkCheck);

                            // Every per-chunk value is attached under the same key, "items", on
                            // the summary value.
                            chunkResults.ForEach(item =>
                            {
                                chkOVVal.addValue("items", item);
                            });
                            result.addValue("chunkInfo", chkOVVal);
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Informix DB ---> chunk state error", e);
                    }




                    //Chunks Free Space State
                    List<ResultValue> chunkSpaceResults = new List<ResultValue>();

                    int successfulChunkSpacePercCheck = 0;
                    summary.AppendLine();
                    summary.AppendLine("Chunk Free Space Overview");
                    summary.AppendLine("------------------------------------");
                    try
                    {
                        // Three grouped queries are joined with UNION, one for ordinary dbspaces
                        // without smart blob chunks, one for blobspaces and one for smart blob
                        // chunks. Each returns the summed free pages and summed chunk size per
                        // dbspace. A dbspace with both ordinary and smart blob chunks can come
                        // back as two rows.
                        using (var cmd = new IfxCommand("SELECT d.dbsnum, name dbspace, sum(nfree),sum(chksize) FROM sysdbspaces d, syschunks c WHERE d.dbsnum = c.dbsnum AND d.is_blobspace = 0 AND c.is_sbchunk = 0 GROUP BY 1,2 union SELECT d.dbsnum, name dbspace, sum(nfree),sum(chksize) FROM sysdbspaces d, syschunks c WHERE d.dbsnum = c.dbsnum AND d.is_blobspace = 1 GROUP BY 1,2 union SELECT d.dbsnum, name dbspace, sum(nfree),sum(chksize) FROM sysdbspaces d, syschunks c WHERE d.dbsnum = c.dbsnum AND d.is_blobspace = 0 AND c.is_sbchunk = 1 GROUP BY 1,2 ORDER BY 1; ", con))
                        {
                            using (IfxDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int dbNo = int.Parse(reader["dbsnum"].ToString());
                                    string dbspace = reader["dbspace"].ToString();
                                    // A dbspace is checked when the ignore list is empty or does
                                    // not contain its name. Ignored spaces are skipped entirely,
                                    // so they count neither as successes nor as failures.
                                    if (ignoredDBSpaces.Count <= 0 || !ignoredDBSpaces.Contains(dbspace)) 
                                    {
                                        string sumFreeRaw = reader.GetValue(2).ToString();
                                        string sumChSizeRaw = reader.GetValue(3).ToString();
                                        log4.Debug("raw sumFree: " + sumFreeRaw + "," + sumChSizeRaw);
                                        // The free percentage is rounded to one decimal: nfree
                                        // 2500 out of chksize 10000 gives 25.0. With
                                        // minChunkFreePerc 30 that is an error, and with 20 it
                                        // passes. Because the values are doubles, a zero size
                                        // gives infinity or NaN instead of an exception, and NaN
                                        // fails the less-than test, so it takes the OK branch.
                                        double percentFree = Math.Round((double.Parse(sumFreeRaw) / double.Parse(sumChSizeRaw) * 100), 1);

                                        summary.AppendLine("---Checking on dbsnum " + dbNo.ToString() + " , space: " + dbspace);
                                        ResultValue chunkSpaceResult = null;
                                        // The comparison is strict. A space at exactly the
                                        // threshold, such as 30.0 against 30, passes.
                                        if (percentFree < minChunkFreePerc)
                                        {
                                            chunkSpaceResult = new ResultValue(ResultState.CriticalError);
                                            result.State = DataTypes.Agents.ResultState.CriticalError;
                                            summary.AppendLine("--------ERROR: Percent free is " + percentFree.ToString() + " %");
                                        }
                                        else
                                        {
                                            successfulChunkSpacePercCheck++;
                                            chunkSpaceResult = new ResultValue(ResultState.Running);
                                            summary.AppendLine("--------OK: Percent free is " + percentFree.ToString() + " %");
                                        }

                                        chunkSpaceResult.addValue("dbsNum", dbNo);
                                        chunkSpaceResult.addValue("dbspace", dbspace);
                                        chunkSpaceResult.addValue("percFree", percentFree);

                                        summary.AppendLine();
                                        chunkSpaceResults.Add(chunkSpaceResult);
                                    }
                                }
                                reader.Close();
                            }
                        }

                        // Works like the chunk summary above. If no space was checked, for example
                        // because all were ignored, no chunkSpaceInfo key is added.
                        if (chunkSpaceResults.Count > 0)
                        {
                            ResultValue chkOVSpaceVal = null;
                            if (successfulChunkSpacePercCheck != chunkSpaceResults.Count)
                            {
                                result.State = DataTypes.Agents.ResultState.CriticalError;
                                chkOVSpaceVal = new ResultValue(ResultState.CriticalError);
                            }
                            else
                            {
                                chkOVSpaceVal = new ResultValue(ResultState.Running);
                            }
                            chkOVSpaceVal.addValue("succCnt", successfulChunkSpacePercCheck);

                            chunkSpaceResults.ForEach(item =>
                            {
                                chkOVSpaceVal.addValue("items", item);
                            });
                            result.addValue("chunkSpaceInfo", chkOVSpaceVal);
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Informix DB ---> chunk space error", e);
                    }
                    

                                       

                    //Performance metrics
                    summary.AppendLine();
                    summary.AppendLine("Performance Overview");
                    summary.AppendLine("------------------------------------");

                    // All performance checks share one value and one try block. A failure in any
                    // of their queries skips the checks after it and leaves out the perfInfo key
                    // completely, while the measurement values already set stay in place.
                    ResultValue perfVal = new ResultValue();
                    bool itemDown = false;

                    // Counts transactions flagged as long. Any count above zero is an error, with
                    // no configurable threshold.
                    int longTrans = 0;
                    try
                    {
                        using (var cmd = new IfxCommand("select count(*) from systrans where tx_longtx != 0", con))
                        {
                            using (IfxDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    longTrans = int.Parse(reader[0].ToString());
                                    break;
                                }
                                reader.Close();
                            }
                        }

                        if (longTrans > 0)
                        {
                            result.State = DataTypes.Agents.ResultState.CriticalError;
                            summary.AppendLine("---ERROR: " + longTrans.ToString() + " long running transactions!!");
                            itemDown = true;
                            perfVal.addValue("longRunTransState", ResultState.CriticalError);
                        }
                        else
                        {
                            summary.AppendLine("---OK: " + longTrans.ToString() + " long running transactions!!");
                            perfVal.addValue("longRunTransState", ResultState.Running);
                        }

                        perfVal.addValue("longRunTransCnt", longTrans);
                        result.MeasurementValues.setValue("Long running transactions", longTrans);


                        // The count of session wait rows is compared strictly against
                        // maxSessWaits: with a limit of 5, five waits pass and six fail.
                        int sessWaits = 0;
                        using (var cmd = new IfxCommand("SELECT count(*) from sysseswts", con))
                        {
                            using (IfxDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    sessWaits = int.Parse(reader[0].ToString());
                                    break;
                                }
                                reader.Close();
                            }
                        }

                        if (sessWaits > maxSessWaits)
                        {
                            result.State = DataTypes.Agents.ResultState.CriticalError;
                            summary.AppendLine("---ERROR: " + sessWaits.ToString() + " session waits!!");
                            itemDown = true;
                            perfVal.addValue("sessWaitState", ResultState.CriticalError);
                        }
                        else
                        {
                            summary.AppendLine("---OK: " + sessWaits.ToString() + " session waits!!");
                            perfVal.addValue("sessWaitState", ResultState.Running);
                        }

                        perfVal.addValue("sessWaits", sessWaits);
                        result.MeasurementValues.setValue("Session waits", sessWaits);

                        //percent log free
                        double percLogFree = 0;
                        // The two sums are staged in temporary tables, t_tmp1 holding the total
                        // size of logs not marked new and t_tmp2 holding the used space of those
                        // not yet backed up. They are then read back together as one row.
                        using (var cmd = new IfxCommand("select sum(size) size from syslogs where is_new != 1 into temp t_tmp1;",con))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        using (var cmd = new IfxCommand("select sum(used) used from syslogs where is_backed_up = 0 and is_new != 1 into temp t_tmp2;", con))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        // Both temp tables hold a single aggregate row, so this cross join returns
                        // exactly one row.
                        using (var cmd = new IfxCommand("select t_tmp2.used,  t_tmp1.size from t_tmp1, t_tmp2; ", con))
                        {
                            using (IfxDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string usedSpaceStr = reader.GetValue(0).ToString();
                                    string logSizeStr = reader.GetValue(1).ToString();
                                    log4.Debug("raw percentFree: " + usedSpaceStr + "," + logSizeStr);
                                    // A SUM over no matching rows returns NULL, which reads as an
                                    // empty string. It is treated as 0 used, which gives 100%
                                    // free.
                                    double usedSpace = string.IsNullOrEmpty(usedSpaceStr) ? 0 : double.Parse(usedSpaceStr);
                                    // Free log space is 100 minus the used share, rounded to one
                                    // decimal. Used 250 out of size 1000 gives 75.0. If the read
                                    // returns no row, percLogFree stays 0 and fails any positive
                                    // minimum.
                                    percLogFree =  Math.Round(100 - (usedSpace / double.Parse(logSizeStr) * 100),1);
                                    break;
                                }
                                reader.Close();
                            }
                        }
                        // The temp tables are dropped right after being read so that their names
                        // are free again on this connection. A failed drop is only logged and does
                        // not affect the log check.
                        try
                        {
                            using (var cmd = new IfxCommand("Drop table t_tmp1;", con))
                            {
                                cmd.ExecuteNonQuery();
                            }
                            using (var cmd = new IfxCommand("Drop table t_tmp2;", con))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }
                        catch(Exception dropE)
                        {
                            log4.Debug("Drop table failed", dropE);
                        }
                        

                        // The comparison is strict. A value exactly equal to minPercLogFree
                        // passes.
                        if (percLogFree < minPercLogFree)
                        {
                            result.State = DataTypes.Agents.ResultState.CriticalError;
                            summary.AppendLine("---ERROR: " + percLogFree.ToString() + "% percent free space of logical logs!");
                            itemDown = true;
                            perfVal.addValue("logFreeState", ResultState.CriticalError);
                        }
                        else
                        {
                            summary.AppendLine("---OK: " + percLogFree.ToString() + "% percent free space of logical logs!");
                            perfVal.addValue("logFreeState", ResultState.Running);
                        }

                        perfVal.addValue("logFreePerc", percLogFree);
                        result.MeasurementValues.setValue("Logs (free space in %)", percLogFree);

                        int sessions = 0;
                        using (var cmd = new IfxCommand("select count(*) from syssessions", con))
                        {
                            using (IfxDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    sessions = int.Parse(reader[0].ToString());
                                    break;
                                }
                                reader.Close();
                            }
                        }

                        // With -1 the session count is only reported, with the Normal state, and
                        // is never an error. Otherwise counts strictly above maxSessions fail.
                        if (maxSessions != -1)
                        {
                            if (sessions > maxSessions)
                            {
                                result.State = DataTypes.Agents.ResultState.CriticalError;
                                summary.AppendLine("---ERROR: " + sessions.ToString() + " database sessions are active!");
                                itemDown = true;
                                perfVal.addValue("sessState", ResultState.CriticalError);
                            }
                            else
                            {
                                summary.AppendLine("---OK: " + sessions.ToString() + " database sessions are active!");
                                perfVal.addValue("sessState", ResultState.Running);
                            }
                        }
                        else
                        {
                            summary.AppendLine("---INFO: " + sessions.ToString() + " database sessions are active!");
                            perfVal.addValue("sessState", ResultState.Normal);
                        }

                        perfVal.addValue("sessions", sessions);
                        result.MeasurementValues.setValue("Sessions", sessions);


                        // itemDown records whether any performance check failed. It drives the
                        // summaryState stored on the performance value.
                        if (itemDown)
                        {
                            result.State = DataTypes.Agents.ResultState.CriticalError;
                            perfVal.addValue("summaryState", ResultState.CriticalError);
                        }
                        else
                        {
                            perfVal.addValue("summaryState", ResultState.Running);
                        }

                        result.addValue("perfInfo", perfVal);

                    }
                    catch (Exception e)
                    {
                        log4.Debug("Informix DB ---> performance state error", e);
                    }

                    
                    //Backup state
                    summary.AppendLine();
                    summary.AppendLine("Backup Overview");
                    summary.AppendLine("------------------------------------");
                    try
                    {
                        if (maxDaysSinceLastBackup != -1)
                        {
                            // The cutoff is the current local time minus the allowed days, as a
                            // Unix timestamp. With maxDaysSinceLastBackup 7 it is seven days
                            // before now. The query returns only non-temporary dbspaces whose
                            // level0 stamp is newer than that.
                            long minUnixTime = (long)QuaneVex.Utilities.DateTools.DateTimeToUnixTimestamp(DateTime.Now.AddDays(-maxDaysSinceLastBackup));
                            int goodBackupCnt = 0;
                            // The full SQL text with the cutoff value is logged at debug level so
                            // the exact query can be checked.
                            log4.Debug("SQL Query: select sysdbstab.dbsnum, sysdbspaces.name, level0 from sysdbstab, sysdbspaces where sysdbstab.dbsnum = sysdbspaces.dbsnum and sysdbspaces.is_temp = 0 and level0 > " + minUnixTime.ToString());
                            using (var cmd = new IfxCommand("select sysdbstab.dbsnum, sysdbspaces.name, level0 from sysdbstab, sysdbspaces where sysdbstab.dbsnum = sysdbspaces.dbsnum and sysdbspaces.is_temp = 0 and level0 > " + minUnixTime.ToString(), con))
                            {
                                using (IfxDataReader reader = cmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        // Only dbspaces with a recent enough backup come back, so
                                        // each row is a success. Dbspaces with older backups are
                                        // not listed or flagged one by one.
                                        goodBackupCnt++;
                                        ResultValue bkupVal = new ResultValue(ResultState.Running);

                                        int dbNo = int.Parse(reader["dbsnum"].ToString());
                                        string dbspace = reader["name"].ToString();
                                        // level0 is read as a Unix timestamp and converted back to
                                        // a DateTime for display, using the same utility that
                                        // produced the cutoff.
                                        DateTime lastBkup = DateTools.UnixTimeStampToDateTime(long.Parse(reader["level0"].ToString()));

                                        summary.AppendLine("--OK: " + dbspace + " last backup was on " + lastBkup.ToString());

                                        bkupVal.addValue("dbsNum", dbNo);
                                        bkupVal.addValue("dbspace", dbspace);
                                        bkupVal.addValue("lastBkup", lastBkup);

                                        result.addValue("bkupInfo", bkupVal);
                                    }
                                    reader.Close();
                                }
                            }
                            // The check fails only if no dbspace at all has a level-0 backup newer
                            // than the cutoff. One recent dbspace is enough for it to pass.
                            if(goodBackupCnt == 0)
                            {
                                result.State = DataTypes.Agents.ResultState.CriticalError;
                                summary.AppendLine("--ERROR: No backup done in the last " + maxDaysSinceLastBackup.ToString() + " days!");
                                ResultValue noBkupVal = new ResultValue(ResultState.CriticalError);
                                noBkupVal.addValue("maxDays", maxDaysSinceLastBackup);
                                result.addValue("noBkups", noBkupVal);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Informix DB ---> backup state error", e);
                    }

                    //Table extent count
                    summary.AppendLine();
                    summary.AppendLine("Table Extents too high");
                    summary.AppendLine("------------------------------------");
                    try
                    {
                        int badTabExt = 0;
                        // Lists user tables holding data whose extent count is above
                        // maxTableExtents, highest first. Tables whose names start with sys,
                        // rsccompdict, TBLSpace and the listed system databases are left out, and
                        // the threshold value is concatenated into the SQL text.
                        using (var cmd = new IfxCommand("select n.dbsname datenbank, n.tabname tabelle, h.nextns extents from sysptnhdr h, systabnames n, sysshmvals s where h.partnum = n.partnum AND n.tabname[1,3] != 'sys' AND n.tabname != 'rsccompdict' AND n.tabname != 'TBLSpace' AND h.npdata > 0 AND n.dbsname not in('sysmaster','sysuser','sysutils','sysadmin') AND h.nextns > " + maxTableExtents.ToString() + " order by h.nextns desc " , con))
                        {
                            using (IfxDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    ResultValue extVal = new ResultValue(ResultState.CriticalError);
                                    // Every returned row is a failure on its own: each one sets
                                    // CriticalError and adds its own badTableExt entry.
                                    result.State = DataTypes.Agents.ResultState.CriticalError;
                                    badTabExt++;
                                    string db = reader["datenbank"].ToString();
                                    string table = reader["tabelle"].ToString();
                                    int extCnt = int.Parse(reader["extents"].ToString());
                                    summary.AppendLine("---ERROR: DB ( " + db + " ) with table " + table + " has " + extCnt.ToString() + " extents");
                                    extVal.addValue("db", db);
                                    extVal.addValue("table", table);
                                    extVal.addValue("extCnt", extCnt);
                                    result.addValue("badTableExt", extVal);
                                }
                                reader.Close();
                            }
                        }
                        // The noBadTableExt key marks success only when the query ran and returned
                        // nothing. If the query fails, neither key is added.
                        if(badTabExt == 0)
                        {
                            result.addValue("noBadTableExt", new ResultValue(ResultState.Running));
                            summary.AppendLine("--OK: No bad table extents found!");
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Informix DB ---> table extent error", e);
                    }
                }

                
                
                try
                {

                    // The connection is closed and disposed only if it is open. Errors here are
                    // logged at debug level and do not change the result state.
                    if (con.State == System.Data.ConnectionState.Open)
                    {
                        log4.Debug("Trying to close connection");
                        con.Close();
                        log4.Debug("Closeed, State: " + con.State);
                        con.Dispose();
                        con = null;
                    }
                    else
                    {
                        log4.Debug("Connection not opened, State: " + con.State);
                    }
                }
                catch(Exception e)
                {
                    log4.Debug("_Connection close error", e);
                }
                


            }
            catch (Exception e)
            {
                log4.Error("Informix DB query error", e);
                result.State = DataTypes.Agents.ResultState.CriticalError;
                summary.AppendLine("--ERROR: An unknown error has occured during the execution of our Informix DB agent!");
                result.addValue("unknownErr", new ResultValue(ResultState.CriticalError));
            }
            

            // The message is assigned after all sections have run, so it contains the text of
            // every check that appended before a failure.
            result.Message = summary.ToString();
            return result;
        }


        /// <summary>
        /// Appends the detected SDK folder to PATH unless it is already present. The provider's
        /// native client libraries are found through PATH, so the folder must be on it before a
        /// connection is created. The Contains test matches substrings, so a longer path that
        /// contains this one also counts as present. The change lasts for the whole process,
        /// which is why it is guarded against being appended on every run. Nothing is changed
        /// when no SDK folder is detected.
        /// </summary>
        private void addSdkToPath(string sdkPath)
        {
            string finalSDKPath = this.detectSDKPath(sdkPath);
            if (!string.IsNullOrEmpty(finalSDKPath))
            {
                string currentPath = Environment.GetEnvironmentVariable("PATH");
                if (!currentPath.Contains(finalSDKPath))
                {
                    // A semicolon is used as the separator, matching the Windows-style backslash
                    // paths used in detectSDKPath.
                    Environment.SetEnvironmentVariable("PATH",currentPath + ";" + finalSDKPath);
                }
            }
        }

        /// <summary>
        /// Picks the client folder in order of preference: INFORMIXDIR plus bin if that folder
        /// exists, otherwise the default install folder if INFORMIXDIR is unset, and finally the
        /// caller's own path if nothing was found yet. Returns an empty string when none applies,
        /// which leaves PATH unchanged.
        /// </summary>
        private string detectSDKPath( string ownPath)
        {
            string finalPath = string.Empty;
            try
            {
                string informixDir = Environment.GetEnvironmentVariable("INFORMIXDIR");
                if (!string.IsNullOrEmpty(informixDir))
                {
                    // If INFORMIXDIR already ends in \bin, this branch leaves finalPath empty. The
                    // default install folder is then not tried either, because it is on the else
                    // branch, so only ownPath can still be used.
                    if (!informixDir.EndsWith(@"\bin"))
                    {
                        informixDir = Path.Combine(informixDir, @"bin");
                        if (Directory.Exists(informixDir))
                        {
                            finalPath = informixDir;
                        }
                    }
                }
                else if (Directory.Exists(@"C:\Program Files\IBM Informix Client-SDK\bin"))
                {
                    finalPath = @"C:\Program Files\IBM Informix Client-SDK\bin";
                }
                // The caller's path is a fallback only and is used solely when it exists as a
                // directory.
                if (string.IsNullOrEmpty(finalPath) && Directory.Exists(ownPath))
                {                   
                    finalPath = ownPath;
                }
            }
            catch (Exception detectE)
            {
                // Exceptions are logged and swallowed, so the method returns whatever had been
                // found before the failure, possibly empty.
                log4.Debug("Detect sdk paths", detectE);
            }
            log4.Debug("Detected sdk path: " + finalPath);
            return finalPath;
        }

        /// <summary>
        /// Returns dbspace name mapped to free percentage, formatted as text, using the same query
        /// and rounding as the health check's free-space section. Any failure, including a failed
        /// Open, is logged and yields an empty or partly filled dictionary instead of an exception.
        /// </summary>
        public Dictionary<string,string> getDatabaseSpaces( string host, string server, string service, string userID, string password, string dbName, string sdkPath)
        {
            Dictionary<string, string> allSpaces = new Dictionary<string, string>();
            try
            {
                this.addSdkToPath(sdkPath);
                var con = new IfxConnection(String.Format("Host={0};server={1};database={2};Service={3};UID={4};password={5};Protocol=onsoctcp;", host, server, dbName, service, userID, password));
                con.Open();
                if (con.State == System.Data.ConnectionState.Open)
                {
                    using (var cmd = new IfxCommand("SELECT d.dbsnum, name dbspace, sum(nfree),sum(chksize) FROM sysdbspaces d, syschunks c WHERE d.dbsnum = c.dbsnum AND d.is_blobspace = 0 AND c.is_sbchunk = 0 GROUP BY 1,2 union SELECT d.dbsnum, name dbspace, sum(nfree),sum(chksize) FROM sysdbspaces d, syschunks c WHERE d.dbsnum = c.dbsnum AND d.is_blobspace = 1 GROUP BY 1,2 union SELECT d.dbsnum, name dbspace, sum(nfree),sum(chksize) FROM sysdbspaces d, syschunks c WHERE d.dbsnum = c.dbsnum AND d.is_blobspace = 0 AND c.is_sbchunk = 1 GROUP BY 1,2 ORDER BY 1; ", con))
                    {
                        using (IfxDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                int dbNo = int.Parse(reader["dbsnum"].ToString());
                                string dbspace = reader["dbspace"].ToString();
                                string sumFreeRaw = reader.GetValue(2).ToString();
                                string sumChSizeRaw = reader.GetValue(3).ToString();

                                double percentFree = Math.Round((double.Parse(sumFreeRaw) / double.Parse(sumChSizeRaw) * 100),1);
                                // If a dbspace name comes back from more than one UNION branch,
                                // only the first row's percentage is kept, because Add would throw
                                // on the duplicate key.
                                if (!allSpaces.ContainsKey(dbspace))
                                {
                                    allSpaces.Add(dbspace, percentFree.ToString());
                                }
                            }
                        }
                    }
                    try
                    {
                        // Errors while closing are ignored, so the collected dictionary is still
                        // returned.
                        con.Close();
                        con = null;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception e)
            {
                log4.Debug("DataSpaces getRemoteData", e);
            }
            return allSpaces;
        }

        /// <summary>
        /// A single static logger shared by all instances, named after the InformixDBHealthAgent
        /// type.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(InformixDBHealthAgent));
    }
}
