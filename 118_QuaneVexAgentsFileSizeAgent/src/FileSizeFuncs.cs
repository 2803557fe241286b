/*
 * Compares the sizes of one file, or of all files matching a wildcard, against a minimum and
 * maximum limit and records the outcome in a Result. getFileSizeInformation works in stages that
 * each run only while the result state is still Ok. First it parses the limits, then it optionally
 * logs on to a UNC share and builds the file list, and then it checks each file. Every stage
 * appends lines to a shared message and adds named error or info values to the result.
 * getLatestFileName supports the "latest" mode by picking the most recently written file.
 */
using System;
using System.Text;
using System.IO;

using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes;
using QuaneVex.Agents.Helpers.NetworkInfo;

using log4net;
using System.Collections.Generic;

namespace QuaneVex.Agents.FileSizeAgent
{
    public class FileSizeFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FileSizeAgent));

        /// <summary>
        /// Set by the UNC logon in getFileSizeInformation and kept on the instance after the call
        /// returns; it is only read right after being assigned, for its LastError.
        /// </summary>
        private NetworkShareAccesser netAccDir;

        /// <summary>
        /// Shortcut that uses check option "normal" and recursive search true; the agent itself
        /// passes recursive false unless told otherwise.
        /// </summary>
        public Result getFileSizeInformation(String filePath, String fileSizeMin, String fileSizeMax, String username, String password, String domain, Result result)
        {
            return getFileSizeInformation(filePath, fileSizeMin, fileSizeMax, username, password, domain, "normal", true, result);
        }

        /// <summary>
        /// The result passed in is both input and output: its state gates each later stage, and on
        /// return its Message holds the full text built here.
        /// </summary>
        public Result getFileSizeInformation(String filePath, String fileSizeMin, String fileSizeMax, String username, String password, String domain, String checkOption, bool recursive, Result result)
        {
           
            StringBuilder message = new StringBuilder();
            message.AppendLine("File Size Information");
            message.AppendLine("------------------------------------");

            GenericUnit sizeMaxU = null;
            GenericUnit sizeMinU = null;

            // A failure while parsing either limit marks the result Error, so the file listing and
            // checking stages are skipped.
            try
            {
                //sample 200|MByte
                if (fileSizeMax.Contains("|"))
                {
                    sizeMaxU = new GenericUnit(fileSizeMax.ToString());
                }
                else //no unit at all given assume MBYTE
                {
                    // A bare number is taken as MBytes, e.g. "200" becomes 200 MBytes, while
                    // "200|MByte" is handed to GenericUnit to parse unit and value.
                    sizeMaxU = new GenericUnit(Int64.Parse(fileSizeMax),MeasurementUnit.MBytes);
                }

                //sample 200|MByte
                if (fileSizeMin.Contains("|"))
                {
                    sizeMinU = new GenericUnit(fileSizeMin);
                }
                else //no unit at all given assume MBYTE
                {
                    sizeMinU = new GenericUnit(Int64.Parse(fileSizeMin), MeasurementUnit.MBytes);
                }

                // The maximum, converted to bytes, becomes the measurement reference; each checked
                // file's size is added to this same object later.
                result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues((Double)sizeMaxU.getAsByte(), MeasurementUnit.Byte);
            }
            catch (Exception e)
            {
                log4.Error("FileSizeAgent params",e);
                message.AppendLine("--ERROR: Failed to read entered size information");
                result.State = ResultState.Error;
                result.addValue("paramErr", new ResultValue(ResultState.Error));
            }

			// Stays empty if listing fails, which keeps the check stage from seeing stale data.
			string[] files = new string[0];

            if (result.State == ResultState.Ok)
            {
                try
                {
                    if (NetworkShareAccesser.isUNCPath(filePath))
                    {
                        try
                        {
                            // Without all three credentials no logon is attempted and the path is
                            // accessed with the current identity.
                            if (username != String.Empty && password != String.Empty && domain != String.Empty)
                            {
                                String computerName = NetworkShareAccesser.getComputerFromUNCPath(filePath);
                                netAccDir = NetworkShareAccesser.Access(computerName,domain, username, password);
                                
                                // The logon's error code is examined only when the path cannot be
                                // seen as a directory.
                                if (!Directory.Exists(filePath))
                                {
                                    int LastError = netAccDir.LastError;
                                    // Codes 0, 1219 and 85 do not mark the result as failed;
                                    // processing continues to the file listing.
                                    if (LastError != 0 && LastError != 1219 && LastError != 85)
                                    {
                                        // Codes 5, 1216 and 1326 are reported as a credential or
                                        // rights problem, and 67, 1203 and 1200 as an invalid
                                        // path. Any other code is stored in errCode under
                                        // uncUnkownErr.
                                        switch (LastError)
                                        {
                                            case 5:	//	Access Denied
                                            case 1216:
                                            case 1326:
                                                message.AppendLine("--ERROR: The given username password combination was not correct or the user has not the rights to access the given path!");
                                                result.addValue("uncPassErr", new ResultValue(ResultState.Error));
                                                break;
                                            case 67:	//	Network name not found
                                            case 1203:
                                            case 1200:
                                                message.AppendLine("--ERROR: The given unc path seems not to be valid. Could not access path");
                                                result.addValue("badPath", new ResultValue(ResultState.Error));
                                                break;
                                            default:
                                                message.AppendLine("--ERROR: Unknown error occured while trying to connect to unc path. Last error was: " + LastError + "!. Please check the msdn article for more information http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx");
                                                ResultValue uncErrRes = new ResultValue(ResultState.Error);
                                                uncErrRes.addValue("errCode", LastError);
                                                result.addValue("uncUnkownErr", uncErrRes);
                                                break;
                                        }
                                        // Any code outside the tolerated set fails the check,
                                        // which stops the file listing below.
                                        result.State = ResultState.Error;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions from the share logon are only logged at debug level, and
                            // listing still goes ahead with the current identity.
                            log4.Debug("UNC Exception dir in File Age check: " + e.ToString());
                        }
                    }

					// Wildcards are honoured only in the last path segment. For example,
					// \\srv\logs\*.log searches directory \\srv\logs with pattern *.log.
					if (filePath.Contains ("*") || filePath.Contains ("?")) {
						string directory = Path.GetDirectoryName (filePath);
						string fileNameToSearch = Path.GetFileName (filePath);
						// dir, with pattern, no recurisve scan / scan all Dirs recursive
						SearchOption searchMode = SearchOption.TopDirectoryOnly;
						if (recursive) {
							searchMode = SearchOption.AllDirectories;
						}

						// Returned entries include the searched directory; with AllDirectories
						// they may lie in subfolders.
						files = Directory.GetFiles (directory, fileNameToSearch, searchMode);
					} else {
						// assume we only want to scan one file
						files = new string[] { filePath };
					}

                }
                catch (UnauthorizedAccessException e)
                {
                    log4.Error("File Size getting Files", e);

                    message.AppendLine("---ERROR: Failure while receiving the file list (Permission denied). Please check if you have the sufficent rights to access this path/file!");
                    result.State = ResultState.Error;
                    result.addValue("fileListRightsErr", new ResultValue(ResultState.Error));
                }
                catch (Exception e)
                {
                    log4.Error("File Size getting Files", e);

                    message.AppendLine("---ERROR: Failure while receiving the file list! Please contact the QuaneVex support and provide us with the necessary log files!");
                    result.State = ResultState.Error;
                    result.addValue("fileListErr", new ResultValue(ResultState.Error));
                }
            }      
            
            if (result.State == ResultState.Ok)
            {
                try
                {
					// An empty list can only come from a wildcard search with no matches.
					if (files.Length == 0) {
                        result.State = ResultState.Error;
                        message.AppendLine("--ERROR: No file(s) found (or for your wildcard pattern)");
                        result.addValue("noFiles", new ResultValue(ResultState.Error));
					} else {

                        /**
                         * Check the latest file if the checkOption == latest
                         */
                        string latestFile = getLatestFileName(filePath, files);

						int currentSucVals = 0;
						List<ResultValue> fileRessInfList = new List<ResultValue> ();
						List<ResultValue> missOOItem = new List<ResultValue> ();

						foreach (string shortFile in files) {


							// Path.Combine returns the second part unchanged when it is rooted, so
							// entries from GetFiles or the plain path are normally used as given.
							string file = Path.Combine (Path.GetDirectoryName (filePath), shortFile);
							String filename = Path.GetFileName (shortFile);

                            // In "latest" mode every file except the one getLatestFileName chose
                            // is skipped; skipped files add no message, value or count.
                            if (! (checkOption.Equals("latest") && !file.Equals(latestFile)))
                            {
                                ResultValue rv = null;

                                /**
                                * Check if the file exists, if not report it as missing
                                */
                                if (File.Exists(file))
                                {


                                    GenericUnit fileSizeU = null;

                                    FileInfo fi = new FileInfo(file);

                                    fileSizeU = new GenericUnit(fi.Length, MeasurementUnit.Byte);


                                    result.MeasurementValues.setValue("FileSize(Bytes), " + filename, fileSizeU.getAsByte());

                                    // Both limits are inclusive: with min 1 and max 5 MBytes, a
                                    // file of exactly 5 MBytes is OK and one just over is an
                                    // Error.
                                    if (sizeMinU.getAsByte() > fileSizeU.CustomValue || sizeMaxU.getAsByte() < fileSizeU.CustomValue)
                                    {
                                        rv = new ResultValue(ResultState.Error);
                                        result.State = ResultState.Error;
                                        // Sizes are shown in the unit of the minimum limit,
                                        // whatever unit the maximum uses.
                                        message.AppendLine("--ERROR : File size of " + filename + " is " + fileSizeU.getAsCustom(sizeMinU.Unit).ToString() + " " + sizeMinU.UnitAsString);
                                    }
                                    else
                                    {
                                        rv = new ResultValue(ResultState.Ok);
                                        message.AppendLine("--OK : File size of " + filename + " is " + fileSizeU.getAsCustom(sizeMinU.Unit).ToString() + " " + sizeMinU.UnitAsString);
                                        currentSucVals++;
                                    }

                                    rv.addValue("size", fileSizeU.getAsCustom(sizeMinU.Unit).ToString());
                                    rv.addValue("unit", sizeMinU.UnitAsString);
                                    rv.addValue("name", filename);

                                    fileRessInfList.Add(rv);


                                }
                                else
                                {
                                    // Missing files are collected apart from measured ones, so
                                    // they count toward neither fileInf nor succCnt.
                                    message.AppendLine(filename + "  doesn't exist");

                                    result.State = ResultState.Error;
                                    ResultValue rvItem = new ResultValue(ResultState.Error);
                                    rvItem.addValue("name", filename);
                                    missOOItem.Add(rvItem);
                                }
                            }





						}

						// start adding objects to our ov values
						if (missOOItem.Count > 0) {
							// All missing files are nested as items under one missErr value.
							ResultValue missOOVal = new ResultValue (ResultState.Error);
							missOOItem.ForEach (delegate(ResultValue items) {
								missOOVal.addValue ("items", items);
							});
							result.addValue ("missErr", missOOVal);
						}

						// add the File Info OV
						if (fileRessInfList.Count > 0) {
							ResultValue fileOVValue = null;

							// fileInf is Ok only if every measured file was within limits; succCnt
							// tells how many were, e.g. 2 of 3 gives Error with succCnt 2.
							if (fileRessInfList.Count == currentSucVals) {
								fileOVValue = new ResultValue (ResultState.Ok);
							} else {
								fileOVValue = new ResultValue (ResultState.Error);
							}

							fileOVValue.addValue ("succCnt", currentSucVals);

							fileRessInfList.ForEach (delegate(ResultValue items) {
								fileOVValue.addValue ("items", items);
							});

							result.addValue ("fileInf", fileOVValue);
						}
                    }
                }
                catch (Exception e)
                {
                    // Catches failures while measuring, e.g. a file removed between the listing
                    // and FileInfo; values added before the failure remain in the result.
                    log4.Error("FileSize, funcs, logic", e);

                    message.AppendLine("An unknown error occured during the execution of our File size check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));

                    result.State = ResultState.Error;
                }
            }
            
            // The message is attached on every path, including parameter and listing failures.
            result.Message = message.ToString();
            
            return result;
            
        }

        /// <summary>
        /// Returns the full path of the entry with the newest last-write time, built with the same
        /// Path.Combine as the check loop so the string comparison there matches. An empty list
        /// returns String.Empty.
        /// </summary>
        private String getLatestFileName(string filePath, string[] fileNames)
        {
            string fileName = String.Empty;
            DateTime currDate = DateTime.MinValue;
            foreach (string shortFile in fileNames)
            {


                string file = Path.Combine(Path.GetDirectoryName(filePath), shortFile);
                DateTime fileDate = DateTime.MinValue;

                fileDate = File.GetLastWriteTime(file);

                // The first entry always seeds the candidate; after that only a strictly newer
                // time replaces it, so on ties the earlier entry wins.
                if (currDate == DateTime.MinValue)
                {
                    currDate = fileDate;
                    fileName = file;
                }
                else if (currDate < fileDate)
                {
                    currDate = fileDate;
                    fileName = file;
                }



            }
            return fileName;

        }
    }
}
