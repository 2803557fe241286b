namespace QuaneVex.Agents.LogDirectoryKeywordAgent
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Runtime;
	using System.ComponentModel;
	using System.Security.Principal;
	using System.Diagnostics;
	using System.IO;
	using System.Security.Cryptography;
	using log4net;
	using QuaneVex.DataTypes.Agents;
	using QuaneVex.DataTypes.Events;
	using QuaneVex.Agent.Generics;

	/// <summary>
	/// This Agents checks if new contents have been appended to a logfile.
	/// The execute method is called by the QuaneVex core at runtime. It checks if the given log has been chaned.
	/// The functions for this are provided by the superior class(GenericAgent).
	/// </summary>
	[Agent("LogDirectoryKeywordAgent","57F18188-76E0-467f-AC93-917C240ECE0D",false, Author = "Alex Sample", Version = "1.0", CreateDate = "19.08.2008",Category="Operating System")]
	public class LogDirectoryKeywordAgent : GenericAgent
	{
		private static readonly ILog log4 =
			LogManager.GetLogger(typeof(LogDirectoryKeywordAgent));

		/// <summary>
		/// string, for reading the last Date.
		/// </summary>
		private const string START_DATE = "startDate";
		/// <summary>
		/// An object of type MD5 to hash files for easier and faster comparison.
		/// </summary>
		private System.Security.Cryptography.MD5 md5;
		/// <summary>
		/// Contains last read line for every file.
		/// </summary>
		private List<long> lastPosition;
		/// <summary>
		/// directory path which is to be checked.
		/// </summary>
		private string dirpath;
		/// <summary>
		/// Indicator if the file has been read entirely, here special loading rules have to be present, if the file isn't fully loaded.
		/// </summary>
		private bool fullyRead;
		/// <summary>
		/// container for hashed files the old state.
		/// </summary>
		private List<string> hashCode1;
		/// <summary>
		/// container for hashed files the new state.
		/// </summary>
		private List<string> hashCode2;
		/// <summary>
		/// container for positive strings states.
		/// </summary>
		private string[] keywordPositive;
		/// <summary>
		/// container for negative strings states.
		/// </summary>
		private string[] keywordNegative;
		/// <summary>
		/// bool for detecting if the agents runs first time. In first time, the size of all logs in the dir will be check and frow if the logs are
		/// from a different day.
		/// </summary>
		private bool firstStart;
		/// <summary>
		/// Medium of saving the file encoding.
		/// </summary>
		private string fileEncoding;
		/// <summary>
		/// Recursive?
		/// </summary>
		private System.IO.SearchOption opt;

		public LogDirectoryKeywordAgent()
		{
			// The identifier is built as the text "2" followed by "013", so UniqueNumber becomes
			// 2013.
			String ident = 2.ToString() + "013";
			UniqueNumber = Int32.Parse(ident);
			md5 = new MD5CryptoServiceProvider();
			hashCode1 = new List<string>();
			hashCode2 = new List<string>();
			lastPosition = new List<long>();
			firstStart = true;
			try
			{
				// The start date is stored once per instance, and getLogs compares it on the first
				// run to choose where reading begins in each file.
				saveInDB(START_DATE, DateTime.Now.Day.ToString() + ","+
				DateTime.Now.Month.ToString() + "," + DateTime.Now.Year.ToString());
				log4.Debug(" SAVE IN DB AGENT " + Guid.ToString());
			}
			catch (Exception e)
			{
				FireExecuteFailedEvent(this,
					new ExecuteEventArgs(ExecuteCode(1), Guid, e.Message));
			}
		}

		/// <summary>
		/// The execute method is called by the QuaneVex core at his runtime. It checks if something about provided directory has changed
		/// and send a warning to the QuaneVex core. The functions for this are provided by the superior class(GenericAgent).
		/// </summary>
		public override void action()
		{
			// Without a dirpath the run is skipped silently, with no event fired.
			if (no_arguments())
			{
				return;
			}
			if (!Directory.Exists(Parameter["dirpath"]))
			{
				FireExecuteFailedEvent(this,
					new ExecuteEventArgs(ExecuteCode(2), Guid,
						"Directory doesn't exist"));
				return;
			}
			Boolean recursive = false;
			try
			{
				// If the value is missing or not "true" or "false", a failure event is raised, but
				// the run continues non-recursively.
				recursive = Boolean.Parse(Parameter["recursive"]);
			}
			catch (Exception e)
			{
				log4.Debug("Agent Error",e);
				FireExecuteFailedEvent(this,
					new ExecuteEventArgs(ExecuteCode(3), Guid, e.Message));

			}
			dirpath = Parameter["dirpath"];
			try
			{
				if (isParameterEmpty("Encoding"))
				{
					fileEncoding = "default";
				}
				else
				{
					fileEncoding = Parameter["Encoding"];
				}
				// A value without commas yields a single keyword. An empty allowed keyword matches
				// every line, because Contains("") is always true.
				if (!Parameter["keywordAllow"].ToString().Contains(","))
				{
					keywordPositive = new string[1];
					keywordPositive[0] = Parameter["keywordAllow"].ToString();
				}
				else
				{
					keywordPositive = Parameter["keywordAllow"].ToString().Split(',');

				}
				if (!Parameter["keywordIgnore"].ToString().Contains(","))
				{
					keywordNegative = new string[1];
					keywordNegative[0] = Parameter["keywordIgnore"].ToString();
				}
				else
				{
					keywordNegative = Parameter["keywordIgnore"].ToString().Split(',');
				}
			}
			catch (Exception e)
			{
				FireExecuteFailedEvent(this,
					new ExecuteEventArgs(ExecuteCode(4), Guid, e.Message));
			}
			// The hashes are rebuilt from scratch each run. The previous run's hashes stay in
			// hashCode2 for compareLogs.
			hashCode1.Clear();
			getLogs(recursive);
			// On the first run of an instance no previous hashes exist, so it only records a
			// baseline. Changes are reported from the second run on.
			if (fullyRead)
			{
				compareLogs();
			}
			fullyRead = true;
			// This copy becomes the "old" state for the next run.
			hashCode2 = new List<string>(hashCode1);
		}
		/// <summary>
		/// get hashCodes from all logs in directory and chose from right position and read from right files.
		/// </summary>
		/// <param name="recursive">Reading recursiv?</param>
		private void getLogs(bool recursive)
		{
			System.IO.DirectoryInfo di = null;
			try
			{
				di = new System.IO.DirectoryInfo(dirpath);
			}
			catch (Exception e)
			{
				log4.Debug("Agent Error", e);
				FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(5), Guid, e.Message));
				return;
			}
			if (recursive)
			{
				opt = SearchOption.AllDirectories;
			}
			else
			{
				opt = SearchOption.TopDirectoryOnly;
			}
			try
			{
				// The index of a file in this enumeration is its index in hashCode1 and
				// lastPosition. Both runs must list the files in the same order for the indexes to
				// refer to the same file.
				if (firstStart)
				{
					lastPosition.Clear();
				}
				foreach (FileInfo fi in di.GetFiles("*.*", opt))
				{
					string ss = String.Empty;
					byte[] bb = File.ReadAllBytes(fi.FullName);
					// This gives the MD5 of the whole file as lowercase hex without dashes, for
					// example 32 characters.
					ss = BitConverter.ToString(md5.ComputeHash(bb)).Replace("-", "").ToLower();
					//Check, if the file length is bigger then the last time,
					//		 if the files day isn't the same day.
					if (firstStart)
					{
						// Start offsets are only recorded on the first run. If the stored date
						// differs from today, reading starts at the current end, so existing
						// content is not reported. Otherwise it starts at 0.
						FileStream fs = fi.OpenRead();
						// check if the log file has been created after the Agent had been stopped and the logfile has changed
						string time = readDbColumn(START_DATE);
						string actTime = DateTime.Now.Day.ToString() + ","+
						DateTime.Now.Month.ToString() + "," + DateTime.Now.Year.ToString();
						if (!time.Equals(actTime))
						{
							lastPosition.Add(fs.Length);
						}
						// if werent no changes set position to 0.
						else
						{
							lastPosition.Add(0);
						}
						fs.Close();
					}
					hashCode1.Add(ss);
				}
				if (firstStart)
				{
					firstStart = false;
					FireExecuteSuccessEvent(this, new ExecuteEventArgs(ExecuteCode(0), Guid,"Monitoring started") );
				}
			}
			catch (Exception e)
			{
				log4.Debug("Agent Error", e);
				FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(6), Guid, e.Message));
			}
		}
		/// <summary>
		/// Compare logs, if logs has changed, read from right position and compare given patterns.
		/// </summary>
		private void compareLogs()
		{
			System.IO.DirectoryInfo di = null;
			try
			{
				di = new System.IO.DirectoryInfo(dirpath);
			}
			catch (Exception e)
			{
				log4.Debug("Agent Error", e);
				FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(7), Guid, e.Message));
				return;
			}
			List<int> changedPos = new List<int>();
			// An index missing from hashCode2 throws and is caught below, so a newly appeared file
			// counts as changed.
			for (int i = 0; i < hashCode1.Count; i++)
			{
				try
				{
					string ss1 = hashCode2[i];
					if (hashCode1[i].CompareTo(ss1) != 0)
					{
						changedPos.Add(i);
					}
				}
				catch (Exception)
				{
					changedPos.Add(i);
					continue;
				}
			}
			int filepos = 0;
			try
			{
				// filepos follows the same enumeration order as getLogs, so it lines up with the
				// hash indexes in changedPos.
				foreach (FileInfo fi in di.GetFiles("*.*", opt))
				{
					if (changedPos.Contains(filepos))
					{
						// read the file from lastPosition
						FileStream fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
						outputDifference(fs, filepos);
						fs.Close();
					}
					filepos++;
				}
			}
			catch (Exception e)
			{
				log4.Debug("Agent Error", e);
				FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(8), Guid, e.Message));
			}
		}
		/// <summary>
		/// If the file has been changed, read the file from given positon, search for patterns.
		/// </summary>
		/// <param name="changedFile">The file which has been changed.</param>
		/// <param name="filePos">The position if the file in saved container lastPosition.</param>
		private void outputDifference(FileStream changedFile, int filePos)
		{
			string str = string.Empty;
			StreamReader s = null;
			try
			{
				Encoding tyEncode;
				// Any unrecognised encoding name falls through to Encoding.Default.
				switch(fileEncoding)
				{
				case "utf7":
					tyEncode = Encoding.UTF7;
					break;
				case "utf8":
					tyEncode = Encoding.UTF8;
					break;
				case "utf32":
					tyEncode = Encoding.UTF32;
					break;
				case "uni":
					tyEncode = Encoding.Unicode;
					break;
				case "bigendian":
					tyEncode = Encoding.BigEndianUnicode;
					break;
				case "ascii":
					tyEncode = Encoding.ASCII;
					break;
				case "default":
				default:
					tyEncode = Encoding.Default;
					break;
				}
				s = new StreamReader(changedFile, tyEncode);
				// If the file has been decreased since the Agent last reading, the new file will be loaden from position 0.
				if (s.BaseStream.Length < lastPosition[filePos])
				{
					s.BaseStream.Position = 0;
				}
				else
				{
					s.BaseStream.Position = lastPosition[filePos];
				}
				string message = changedFile.Name + " changed with Keywords: ";
				bool fillMsg = false;
				while ((str = s.ReadLine()) != null)
				{
					Boolean negativeFound = false;
					Boolean positiveNotFound = true;
					// Matching ignores case. A line that matches several ignore keywords is
					// appended once for each of them. An empty ignore keyword matches no line.
					foreach (string checkString in keywordNegative)
					{
						//negative keywords are not OK
						if (checkString.Length > 0 && str.ToLower().Contains(checkString.ToLower()))
						{
							negativeFound = true;
							fillMsg = true;
							if (!String.Empty.Equals(str))
							{
								message += str + "<br/>";
							}
						}
					}
					// A line matching an ignore keyword is not checked against the allowed
					// keywords. Otherwise it is reported when none of the allowed keywords occurs
					// in it. Empty lines are never added.
					if (!negativeFound)
					{
						foreach (string checkString in keywordPositive)
						{
							if (str.ToLower().Contains(checkString.ToLower()))
							{
								positiveNotFound = false;
							}
						}
						if (positiveNotFound && !String.Empty.Equals(str))
						{
							fillMsg = true;
							message += str + "<br/>";
						}
					}
				}
				// At most one alert is sent per changed file, collecting all its reported lines
				// separated by "<br/>".
				if (fillMsg)
				{
					FireExecuteForceFailedEvent(this, new ExecuteEventArgs(ExecuteCode(10), Guid,
						message));
				}
				// The offset is saved only after the whole read succeeds. If it fails, the same
				// region is read again next time.
				lastPosition[filePos] = s.BaseStream.Position;
			}
			catch (Exception e)
			{
				log4.Debug("Agent Error", e);
				FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(11), Guid, e.Message));
			}
			s.Close();
		}
		/// <summary>
		/// not implemented.
		/// </summary>
		/// <param name="information"></param>
		/// <returns>not implemented</returns>
		public override string getList(string information)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Check if the agent has been provided with the necessary parameters.
		/// </summary>
		/// <returns>true: the parameters necessary for the agent could not be read out. Otherwise: false</returns>
		public bool no_arguments()
		{
			if (isParameterEmpty("dirpath"))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// The method or operation is not implemented.
		/// </summary>
		/// <returns>This function is not implemented.</returns>
		public override System.Collections.Generic.List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
