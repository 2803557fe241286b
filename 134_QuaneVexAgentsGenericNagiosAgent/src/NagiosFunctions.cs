using log4net;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.SSHWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuaneVex.Agents.GenericNagiosAgent
{
	/// <summary>
	/// Runs the configured commands over one SSH session and writes per-command values, an overview
	/// message and, for a single command, measurements into the given result.
	/// </summary>
	public class NagiosFunctions
	{
		private SSH sshClient;
		private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(GenericNagiosAgent));
		private static readonly NumberFormatInfo commaDecimalFormat = new NumberFormatInfo() { NumberDecimalSeparator = "," };

		/// <summary>
		/// Connects to the ssh server, runs the given Nagios commands and fills the result
		/// </summary>
		/// <param name="sshServer"></param>
		/// <param name="username"></param>
		/// <param name="password"></param>
		/// <param name="port"></param>
		/// <param name="keyFile"></param>
		/// <param name="nagiosCommandsRAW"></param>
		/// <param name="result"></param>
		/// <returns></returns>
		public Result getNagiosInformation(string sshServer, string username, string password, int port, string keyFile, string nagiosCommandsRAW, Result result)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Nagios Check Overview");
			sb.AppendLine("-------------------------------------");

			// Falls back to the raw string as one command if parsing the list throws.
			List<string> commands = new List<string>() { nagiosCommandsRAW };

			try
			{
				commands = OCCRemoteListParser.parseRemoteList(nagiosCommandsRAW);
			}
			catch (Exception ex)
			{
				log4.Debug("Nagios command list could not be parsed: ", ex);
			}

			try
			{

				if (port != SSH.SSH_DEFAULT_PORT)
				{
					sshClient = new SSH(sshServer, username, password, keyFile, port, false, true);
				}
				else
				{
					sshClient = new SSH(sshServer, username, password, keyFile, SSH.SSH_DEFAULT_PORT, false, true);
				}

				if(!sshClient.connect())
				{
					//Error occured so let's retry
					log4.Debug("Nagios first connect retry without exception");
					// The single reconnect attempt comes after a fixed pause of 10 seconds.
					System.Threading.Thread.Sleep(10000);
					if (!sshClient.connect())
					{
						log4.Debug("Nagios second connect retry without exception");
						result.State = ResultState.Critical;

						sb.AppendLine("--ERROR: Connection to the ssh server was not possible");
						result.addValue("noConn", new ResultValue(ResultState.Critical));
					}
				}
				
			}
			catch (Exception ex)
			{
				log4.Debug("Nagios first connect retry: ", ex);
				System.Threading.Thread.Sleep(10000);
				try
				{
					// Here the return value of connect is ignored, so a second attempt that fails
					// without throwing leaves the state unchanged.
					sshClient.connect();
				}
				catch (Exception exx)
				{
					log4.Debug("Nagios second connect retry: ", exx);
					result.State = ResultState.Critical;

					sb.AppendLine("--ERROR: Connection to the ssh server was not possible");
					sb.AppendLine("--------MSG from SSH Server: " + exx.Message);

					ResultValue noConnErr = new ResultValue(ResultState.Critical);
					noConnErr.addValue("msg", exx.Message);

					result.addValue("noConn", noConnErr);
				}
			}

			try
			{
				// Any earlier Critical state, from connection or otherwise, skips all commands.
				if (result.State == ResultState.OK) //Nagios commands will also be only executed, if there was a connection at all
				{
					List<ResultValue> allCommands = new List<ResultValue>();
					int succCnt = 0;
					foreach (string nagiosCmd in commands)
					{
						object[] nagiosRes = null;
						string cmdRes = string.Empty;
						// This value stays in place when no output came back, so the command
						// counts as failed.
						int exitCode = -99999;

						try
						{
							nagiosRes = sshClient.runCommand2(nagiosCmd, 40000);

							//Sometimes the message is empty, so let's give it some time and retry
							if (nagiosRes != null && string.IsNullOrEmpty(nagiosRes[0].ToString()))
							{
								// An empty first output line triggers one more run after 20
								// seconds; the second output is taken as it is.
								System.Threading.Thread.Sleep(20000);
								nagiosRes = sshClient.runCommand2(nagiosCmd, 40000);
							}
						}
						catch(Exception)
						{
						System.Threading.Thread.Sleep(20000);
						// Throwing here goes to the outer catch, which aborts all remaining
						// commands.
						nagiosRes = sshClient.runCommand2(nagiosCmd, 40000);
						}
						

						if (nagiosRes != null)
						{
							cmdRes = nagiosRes[0].ToString();
							// Element 0 is the output text and element 1 the exit code; int.Parse
							// throws if the code is not numeric.
							exitCode = int.Parse(nagiosRes[1].ToString());
						}

						string perf = string.Empty;
						string mainCmdRes = string.Empty;

						//Different line returns can appear, so we have to split according to them and concatenate the rest
						string[] cmdResArr = cmdRes.Split(new string[] { "\n", "\r","\\r", "\\n" }, StringSplitOptions.None);

						//First part is important, because this is us actually the cmd result
						mainCmdRes = cmdResArr[0];

						//Check if this part has performance values included or even contains them
						if (mainCmdRes.Contains("|"))
						{
							// Plugin output follows the Nagios convention "text|perfdata", so
							// everything after the first pipe on the first line is perf data.
							// Example: "OK - load 0.5|load1=0.5;1;2" gives text "OK - load 0.5"
							// and perf "load1=0.5;1;2".
							perf = mainCmdRes.Substring(mainCmdRes.IndexOf("|") + 1);
							mainCmdRes = mainCmdRes.Substring(0, mainCmdRes.IndexOf("|"));
						}

						//Reset cmdRes, because we will include the prepared mainCmdRes and also the next array, this time however, we don't need the first array element
						cmdRes = string.Empty;

						int i = 0;
						foreach (string res in cmdResArr)
						{
							if (i == 0)
							{
								//In case we have something prepared (removed performance values), we need the prepared mainCmdRes
								cmdRes = cmdRes + mainCmdRes + Environment.NewLine;
							}
							else
							{
								cmdRes = cmdRes + res + Environment.NewLine;
							}

							i++;
						}

						//Prepare results
						ResultValue actCmdVal = null;
						// Only exit code 0 counts as success; warning (1) is reported as Critical
						// too.
						if (exitCode != 0)
						{
							result.State = ResultState.Critical;

							sb.AppendLine("--ERROR: " + cmdRes);
							sb.AppendLine("---------Exit Code: " + exitCode.ToString());

							actCmdVal = new ResultValue((ResultState.Critical));
						}
						else
						{
							actCmdVal = new ResultValue((ResultState.OK));

							sb.AppendLine("--OK: " + cmdRes);
							succCnt = succCnt + 1;
						}

						string[] pluginAndArgs = getPluginAndArguments(nagiosCmd);
						string plugin = pluginAndArgs[0];
						string pluginArgs = pluginAndArgs[1];

						actCmdVal.addValue("name", plugin);
						actCmdVal.addValue("args", pluginArgs);
						actCmdVal.addValue("msg", cmdRes);
						actCmdVal.addValue("exitCode", exitCode);

						//At the moment we can only merge with ONE series of PerformanceValues so we need only to pull up one
						if (perf != string.Empty && commands.Count == 1)
						{
							// Measurements are taken only when exactly one command is configured,
							// since the result holds a single series.
							result.MeasurementValues = getMeasurementsFromString(perf);
						}

						//Add Result
						allCommands.Add(actCmdVal);
					}

					if (allCommands.Count > 0)
					{
						//First create the wrapper object, which only gives us the information whether all checks where OK or not
						ResultValue cmdOVVal = null;

						// Any failed command makes the wrapper and the overall result Critical.
						if (succCnt != allCommands.Count)
						{
							result.State = ResultState.Critical;
							cmdOVVal = new ResultValue(ResultState.Critical);
						}
						else
						{
							cmdOVVal = new ResultValue(ResultState.OK);
						}

						cmdOVVal.addValue("succCnt", succCnt);

						//Attach all specific Results
						allCommands.ForEach(item => cmdOVVal.addValue("items", item));

						//Attach wrapper to our Main Result
						result.addValue("nagiosCmds", cmdOVVal);
					}
				}
			}
			catch (Exception ex)
			{
				result.State = ResultState.Critical;

				sb.AppendLine("--ERROR: An unknown error occured during the execution of the nagios script!");
				sb.AppendLine("--------MSG from SSH Server: " + ex.Message);

				ResultValue unknownErr = new ResultValue(ResultState.Critical);
				unknownErr.addValue("msg", ex.Message);

				result.addValue("unknownErr", unknownErr);
			}

			try
			{
				// Runs even after errors; a failure here is ignored so the message is still set.
				sshClient.DisconnectAndDispose();
			}
			catch (Exception) { }


			result.Message = sb.ToString();
			return result;
		}

		/// <summary>
		/// Method to extract the plugin and the arguments
		/// </summary>
		/// <param name="nagiosCmdString"></param>
		/// <returns></returns>
		private string[] getPluginAndArguments(string nagiosCmdString)
		{
			string[] ret = new string[2];
			string plugin = nagiosCmdString, pluginArgs = string.Empty;

			try
			{
				//Remove "sudo" since this is not the plugin to monitor
				if (plugin.StartsWith("sudo"))
				{
					// Replace removes every occurrence of "sudo", not only the prefix.
					plugin = plugin.Replace("sudo", "").Trim();
				}

				//Check whether plugin is the full path or not
				if (plugin.Contains("/"))
				{
					bool hasArgs = false;
					if (plugin.Contains(" "))
					{
						//Plugin and arguments mixed
						plugin = plugin.Substring(0, plugin.IndexOf(" "));
						hasArgs = true;
					}

					int lastSlash = plugin.LastIndexOf("/");

					// The kept part still starts with the slash. Example: "/usr/lib/check_disk -w
					// 10" gives plugin "/check_disk" and args " -w 10".
					plugin = plugin.Substring(lastSlash);

					if (hasArgs)
					{
						// lastSlash was measured on the command with "sudo" removed, so on the raw
						// string it points to a different place.
						pluginArgs = nagiosCmdString.Substring(lastSlash);
						pluginArgs = pluginArgs.Substring(pluginArgs.IndexOf(" "));
					}
				}
			}
			catch (Exception)
			{
				log4.Debug("Cant get plugin name from " + nagiosCmdString);
			}

			ret[0] = plugin;
			ret[1] = pluginArgs;

			return ret;
		}

		/// <summary>
		/// Method to get the Performance Data out of the Nagios check
		/// </summary>
		/// <param name="mRaw">Raw output</param>
		/// <returns></returns>
		private MeasurementValues getMeasurementsFromString(string mRaw)
		{
			MeasurementValues mVal = null;
			try
			{
				List<string> parts = new List<string>();

				//Check whether there are more than 1 perfdata points and store them then in a list 
				if (!mRaw.Contains(" "))
				{
					parts.Add(mRaw);
				}
				else
				{
					string[] splitted = mRaw.Split(new[] { " " }, StringSplitOptions.None);
					foreach (string partt in splitted)
					{
						parts.Add(partt);
					}
				}

				foreach (string part in parts)
				{
					if (part.Contains("="))
					{
						//Perform with key and value area (usually "value;warn;error;min;max")
						string key = "Unknown";
						string[] keyVal = part.Split(new string[] { "=" }, StringSplitOptions.None);

						key = keyVal[0];

						string[] valueArea = keyVal[1].Split(new string[] { ";" }, StringSplitOptions.None);

						//Perform min/max/warn/critical stuff after all
						double min = -1, max = -1, warn = -1, critical = -1;

						// Dots are turned into commas, which double.TryParse reads with the comma
						// decimal format.
						if (valueArea[0].Contains("."))
						{
							valueArea[0] = valueArea[0].Replace(".", ",");
						}

						//Warn value
						if (valueArea.Length > 1)
						{
							if (valueArea[1].Contains("."))
							{
								valueArea[1] = valueArea[1].Replace(".", ",");
							}

							// Position 1 is stored in min, 2 in max, 3 in warn and 4 in critical,
							// though the comments above name them warn, critical, min and max. -1
							// means absent.
							double.TryParse(valueArea[1], NumberStyles.Float, commaDecimalFormat, out min);
						}
						//Critical value
						if (valueArea.Length > 2)
						{
							if (valueArea[2].Contains("."))
							{
								valueArea[2] = valueArea[2].Replace(".", ",");
							}

							double.TryParse(valueArea[2], NumberStyles.Float, commaDecimalFormat, out max);
						}
						//Min value
						if (valueArea.Length > 3)
						{
							if (valueArea[3].Contains("."))
							{
								valueArea[3] = valueArea[3].Replace(".", ",");
							}

							double.TryParse(valueArea[3], NumberStyles.Float, commaDecimalFormat, out warn);
						}
						//Max value
						if (valueArea.Length == 5)
						{
							if (valueArea[4].Contains("."))
							{
								valueArea[4] = valueArea[4].Replace(".", ",");
							}

							double.TryParse(valueArea[4], NumberStyles.Float, commaDecimalFormat, out critical);
						}

						string unit = string.Empty;
						double multiplier = 1;

						// The unit is looked for in the value of this key.
						if (valueArea[0].Contains("MB"))
						{
							unit = "MB";

							//If its not initialized yet, create a new object
							if (mVal == null)
							{
								if (min != -1)
								{
									// The series is created from the first key only; later keys
									// reuse it with its unit.
									mVal = new MeasurementValues(min * 1024 * 1024, MeasurementUnit.MB);
								}
								else
								{
									mVal = new MeasurementValues(MeasurementUnit.MB);
								}
							}

							multiplier = (1024 * 1024);
						}
						else if (valueArea[0].Contains("kB"))
						{
							unit = "kB";

							//If its not initialized yet, create a new object
							if (mVal == null)
							{
								if (min != -1)
								{
									mVal = new MeasurementValues(min * 1024, MeasurementUnit.kB);
								}
								else
								{
									mVal = new MeasurementValues(MeasurementUnit.kB);
								}
							}

							multiplier = 1024;
						}
						else if (valueArea[0].Contains("bytes"))
						{
							unit = "bytes";

							//If its not initialized yet, create a new object
							if (mVal == null)
							{
								if (min != -1)
								{
									mVal = new MeasurementValues(min, MeasurementUnit.bytes);
								}
								else
								{
									mVal = new MeasurementValues(MeasurementUnit.bytes);
								}
							}

							multiplier = 1;
						}
						else if (valueArea[0].Contains("GB"))
						{
							unit = "GB";

							//If its not initialized yet, create a new object
							if (mVal == null)
							{
								if (min != -1)
								{
									mVal = new MeasurementValues(min * 1024 * 1024 * 1024, MeasurementUnit.GB);
								}
								else
								{
									mVal = new MeasurementValues(MeasurementUnit.GB);
								}
							}

							multiplier = (1024 * 1024 * 1024);
						}
						else if (valueArea[0].Contains("TB"))
						{
							unit = "TB";

							//If its not initialized yet, create a new object
							if (mVal == null)
							{
								if (min != -1)
								{
									// TB input is stored under the GB unit.
									mVal = new MeasurementValues(min * 1024 * 1024 * 1024 * 1024, MeasurementUnit.GB);
								}
								else
								{
									mVal = new MeasurementValues(MeasurementUnit.GB);
								}
							}

							multiplier = (1024d * 1024 * 1024 * 1024);
						}
						else
						{
							//If its not initialized yet, create a new object
							if (mVal == null)
							{
								if (min != -1)
								{
									mVal = new MeasurementValues(min, MeasurementUnit.None);
								}
								else
								{
									mVal = new MeasurementValues(MeasurementUnit.None);
								}
							}

							multiplier = 1;
						}

						//Cut off what's behind
						double val = 0;
						if (unit != string.Empty)
						{
							// The number is the part of the value before the unit text.
							string val2 = valueArea[0].Substring(0, valueArea[0].IndexOf(unit));
							//Check if the number ends with a comma (sometimes happens)
							if (val2.EndsWith(","))
							{
								val2 = val2.Substring(0, val2.Length - 1);
							}

							double.TryParse(val2, NumberStyles.Float, commaDecimalFormat, out val);
						}
						else
						{
							string val2 = valueArea[0];
							//Check if the number ends with a comma (sometimes happens)
							if (val2.EndsWith(","))
							{
								val2 = val2.Substring(0, val2.Length - 1);
							}

							//Take regex to extract real numbers
							val2 = ExecuteRegEx(val2);

							double.TryParse(val2, NumberStyles.Float, commaDecimalFormat, out val);
						}

						// Example: "used=2,5MB" gives 2.5 × 1048576 = 2621440 where commas parse
						// as decimals.
						mVal.setValue(key, val * multiplier);
					}
				}
			}
			catch (Exception ex)
			{
				log4.Error("Nagios getMeasurementValue", ex);
			}

			return mVal;
		}

		/// <summary>
		/// Executes our regex term on the given input string and returns its cleared output only consisting of digits and commas
		/// </summary>
		/// <param name="inputString">String which we want to check</param>
		/// <returns>Filtered output</returns>
		private string ExecuteRegEx(string inputString)
		{
			// Matches one digit or comma at a time; the matches are joined in order.
			Regex checkers = new Regex("[0-9,]");
			MatchCollection results = checkers.Matches(inputString);

			string outputString = string.Empty;
			for (int i = 0; i < results.Count; i++)
			{
				outputString += results[i].Value;
			}

			return outputString;
		}
		/// <summary>
		/// Returns false when the file contains "PuTTY" and true otherwise; a read error is
		/// rethrown as a general exception.
		/// </summary>
		private bool checkForRightKeyFile(string keyPath)
		{
			try
			{
				using (System.IO.StreamReader sr = new System.IO.StreamReader(keyPath))
				{
					string fileContent = sr.ReadToEnd();
					if (fileContent.Contains("PuTTY"))
					{
						//Is putty file, return false
						return false;
					}

					//Its no putty file return true
					return true;
				}
			}
			catch (Exception)
			{
				throw new Exception("Could not access provided keyfile");
			}
		}
		
	}
}
