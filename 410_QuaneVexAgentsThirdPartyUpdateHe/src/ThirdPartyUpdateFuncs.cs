using Microsoft.Win32;
using QuaneVex.Agent.Common.Database;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using log4net;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Text;

namespace QuaneVex.Agents.ThirdPartyUpdateHealthAgent {
	/// <summary>
	/// Class contains necessary funcs to use within the ThirdPartyUpdateHealthAgent
	/// </summary>
	public class ThirdPartyUpdateFuncs {
		// Get logger
		private static readonly ILog log4 = LogManager.GetLogger(typeof(ThirdPartyUpdateFuncs));

		// Get StringTable
		private ResourceManager stringTable = new ResourceManager("ThirdPartyUpdateHealthAgent.ThirdPartyMessages", System.Reflection.Assembly.GetExecutingAssembly());

		// Constants - The software to look for
		private const string MOZILLA_FIREFOX = "Mozilla Firefox";
		/// <summary>
		/// Titles are matched with Contains, so any display name that includes one of these strings
		/// counts. For example, every title containing "Opera" counts.
		/// </summary>
		private const string MOZILLA_THUNDERBIRD = "Mozilla Thunderbird";
		private const string QUICKTIME = "Quick Time";
		private const string ADOBE_FLASH = "Adobe Flash Player";
		private const string ADOBE_READER = "Adobe Reader";
		private const string ADOBE_SHOCKWAVE = "Adobe Shockwave Player";
		private const string GOOGLE_CHROME = "Google Chrome";
		private const string OPERA = "Opera";
		private const string SAFARI = "Safari";
		private const string JAVA = "Java SE Development Kit";

		#region Getter methods
		/// <summary>
		/// This function starts the whole logic of the plugin
		/// </summary>
		/// <returns>AgentResult filled with necessary information</returns>
		public AgentResult getThirdPartyUpdateHealth() {
			// Instantiate variables
			AgentResult results = new AgentResult();
			// The run is reported as a boolean measurement that always starts at 0. Success or
			// failure is carried by IsError and the message text.
			results.MValues = new MeasurementValues(0, MeasurementUnit.boolean);

			#region Get Software lists
			// Instantiate the variables necessary for getting local data
			Dictionary<String, String> localSoftwareList = new Dictionary<String, String>();
			Dictionary<String, String> remoteSoftwareList = new Dictionary<String, String>();
			try {
				// Look if we're on a 64Bit or 32Bit system
				if (OSTools.getArchitecture() == 64) {
					// On 64-bit Windows, 32-bit programs register under Wow6432Node. This view is
					// read first, so its version wins when both views list the same program.
					String subKey = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

					// The local host name is passed to the remote-registry API, so this reads the
					// current machine.
					Dictionary<string, string> localList = this.getSoftwareListFromRemoteSubKey(Dns.GetHostName(), RegistryHive.LocalMachine, subKey);
					foreach(KeyValuePair<string, string> item in localList) {
						// If the Dictionary not yet contains the Key, set it
						if(!localSoftwareList.ContainsKey(item.Key)) {
							localSoftwareList.Add(item.Key, item.Value);
						}
					}
				}

				// Update the List (for 32Bit or other systems)
				String subKey2 = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

				// Entries already taken from the 32-bit view are skipped here, so only programs
				// not yet found are added.
				Dictionary<string, string> localList2 = this.getSoftwareListFromRemoteSubKey(Dns.GetHostName(), RegistryHive.LocalMachine, subKey2);
				foreach(KeyValuePair<string, string> item in localList2) {
					// If the Dictionary not yet contains the Key, set it
					if(!localSoftwareList.ContainsKey(item.Key)) {
						localSoftwareList.Add(item.Key, item.Value);
					}
				}
			}
			catch(Exception e) {
				log4.Error("ThirdPartyUpdateFuncs, get all the local results", e);
				results.IsError = true;
				results.Message.AppendLine(stringTable.GetString("GENERIC_ERROR1"));
			}

			// Instantiate the variables necessary for getting remote data
			DatabaseManager dbm = null;
			// remoteSoftwareList is never filled here, so it stays empty for the comparison below.
			try {
			}
			finally {
				try {
					//Close any remaining connection
					if (dbm != null) {
						dbm.dbDisconnect();
						dbm = null;
					}
				}
				catch {
				}
			}
			#endregion

			#region Compare local with remote
			// The comparison runs only when collecting local data succeeded. Otherwise the run
			// reports just the collection error.
			if (!results.IsError) {
				// Everythng should be done, compare the lists
				try {
					foreach (KeyValuePair<String, String> software in localSoftwareList) {
						String title = software.Key;
						String localVersion = software.Value;
						// The indexer throws KeyNotFoundException when the title is absent from
						// remoteSoftwareList. The catch below turns that into GENERIC_ERROR3.
						String remoteVersion = remoteSoftwareList[title];

						// Any single outdated program marks the whole run as failed. Every program
						// still gets its own message line.
						if (!this.isLocalNewerOrEqual(localVersion, remoteVersion)) {
							results.IsError = true;
							results.Message.AppendLine(String.Format(stringTable.GetString("SOFTWARE_VERSION_OLD"), title, localVersion, remoteVersion));
						}
						else {
							results.Message.AppendLine(String.Format(stringTable.GetString("SOFTWARE_VERSION_OK"), title));
						}
					}
				}
				catch (Exception e) {
					log4.Error("ThirdPartyUpdateFuncs, comparism", e);
					results.IsError = true;
					results.Message.AppendLine(stringTable.GetString("GENERIC_ERROR3"));
				}
			}
			#endregion

			// Return the results
			return results;
		}
		#endregion

		#region Getter methods
		/// <summary>
		/// This function gets the Registry Keys of the given software given in a SubKey
		/// </summary>
		/// <param name="p_machineName">Name of the machine</param>
		/// <param name="p_hive">Hive, from where to look it up</param>
		/// <param name="p_subKeyName">The Key where the provided software is stored in</param>
		/// <returns>Dictionary where: Key -> name of the software; Value -> version of the software</returns>
		private Dictionary<String, String> getSoftwareListFromRemoteSubKey(String p_machineName, RegistryHive p_hive, String p_subKeyName) {
			// These keys are kept outside the using blocks so the finally block can close them
			// even if an exception is thrown part-way.
			RegistryKey subKey = null;
			String title;
			String version;
			Dictionary<String, String> returnSoftwares = new Dictionary<String, String>();

			// Instantiate necessary keys which has to be closed explicit afterwards
			RegistryKey localKey = null;
			RegistryKey remoteKey = null;
			try {
				// Instantiate a RegistryKey instace in a using mode
				using (RegistryKey localMachineKey = localKey = RegistryKey.OpenRemoteBaseKey(p_hive, p_machineName)) {
					// Instantiate a RegistryKey instace in a using mode
					using (RegistryKey lookUpKey = remoteKey = localKey.OpenSubKey(p_subKeyName)) {
						// OpenSubKey returns null when the key does not exist, which yields an
						// empty dictionary.
						if(remoteKey != null) {
							// Iterate over sub keys and get values
							foreach (String name in remoteKey.GetSubKeyNames()) {
								// Instantiate a RegistryKey instace in a using mode
								using (RegistryKey keyInstance = subKey = remoteKey.OpenSubKey(name)) {
									// Get data		
									title = subKey.GetValue("DisplayName") as String;
									// Entries lacking a string DisplayName or DisplayVersion are
									// skipped. Updates and components often have no version.
									version = subKey.GetValue("DisplayVersion") as String;

									// If something was found, process it
									if (title != null && version != null) {

										// Now parse the found software with the updates in we are interested in
										if (title.Contains(MOZILLA_FIREFOX) && !returnSoftwares.ContainsKey(MOZILLA_FIREFOX)) {
											// If a second registry entry matches the same
											// constant, the first one found is kept.
											returnSoftwares.Add(MOZILLA_FIREFOX, version);
										}
										if (title.Contains(OPERA) && !returnSoftwares.ContainsKey(OPERA)) {
											returnSoftwares.Add(OPERA, version);
										}
										if (title.Contains(JAVA) && !returnSoftwares.ContainsKey(JAVA)) {
											returnSoftwares.Add(JAVA, version);
										}
										if (title.Contains(ADOBE_FLASH) && !returnSoftwares.ContainsKey(ADOBE_FLASH)) {
											returnSoftwares.Add(ADOBE_FLASH, version);
										}
										if (title.Contains(ADOBE_READER) && !returnSoftwares.ContainsKey(ADOBE_READER)) {
											returnSoftwares.Add(ADOBE_READER, version);
										}
										if (title.Contains(ADOBE_SHOCKWAVE) && !returnSoftwares.ContainsKey(ADOBE_SHOCKWAVE)) {
											returnSoftwares.Add(ADOBE_SHOCKWAVE, version);
										}
										if (title.Contains(MOZILLA_THUNDERBIRD) && !returnSoftwares.ContainsKey(MOZILLA_THUNDERBIRD)) {
											returnSoftwares.Add(MOZILLA_THUNDERBIRD, version);
										}
										if (title.Contains(GOOGLE_CHROME) && !returnSoftwares.ContainsKey(GOOGLE_CHROME)) {
											returnSoftwares.Add(GOOGLE_CHROME, version);
										}
										if (title.Contains(QUICKTIME) && !returnSoftwares.ContainsKey(QUICKTIME)) {
											returnSoftwares.Add(QUICKTIME, version);
										}
										if (title.Contains(SAFARI) && !returnSoftwares.ContainsKey(SAFARI)) {
											returnSoftwares.Add(SAFARI, version);
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception e) {
				// Something should not happen, NOW... SOMETHING IS WRONG WITH THE WORLD !!! o.o
				log4.Error("ThirdPartyUpdateFuncs, read software list from " + p_subKeyName, e);
				throw;
			}
			finally {
				// Close the connection
				try {
					// If it's in use, close it
					if(localKey != null) {
						// The using blocks have usually disposed these keys already. Closing them
						// again has no effect.
						localKey.Close();
					}
					if(remoteKey != null) {
						remoteKey.Close();
					}
					if(subKey != null) {
						subKey.Close();
					}
				}
				catch {
					// There is nothing to do, since the connection should be closed anyway
				}
			}
			// Any registry error is logged and passed on to the caller.
			return returnSoftwares;
		}

		/// <summary>
		/// Checks if the local version is newr or equal
		/// </summary>
		/// <param name="versionLoc">String with the local version</param>
		/// <param name="versionOn">String with the remote version</param>
		/// <returns>Boolean that tells, if the searched software is newer or equal, than the remote one</returns>
		private bool isLocalNewerOrEqual(String versionLoc, String versionOn) {
			// Instantiate the return value
			bool returnValue = false;

			// Look if they are simply equal to each other
			if (versionLoc == versionOn) {
				// Yes, they are, set return true
				returnValue = true;
			}
			else {
				// Split both versions to get the pieces
				String[] pieceLoc = versionLoc.Split(new String[]{"."}, StringSplitOptions.None);
				String[] pieceOn = versionOn.Split(new String[]{"."}, StringSplitOptions.None);

			    // Count it up to get the number and compare the piece
				int iterator = 0;
				// If all local pieces equal the leading remote pieces, the result stays false. For
				// example, "1.2" vs "1.2.1" is false, and "1.2" vs "1.2.0" is false too.
				foreach(String piece in pieceLoc) {
					iterator++;
					// A local version with more pieces than the remote one throws
					// IndexOutOfRangeException. A non-numeric piece such as "5b" throws
					// FormatException. Both propagate to the caller.
					if(int.Parse(piece) > int.Parse(pieceOn[iterator - 1])) {
						// Local is newer, return true
						returnValue = true;
						break;
					}
					else if(int.Parse(piece) == int.Parse(pieceOn[iterator - 1])) {
						continue;
					}
					else if(int.Parse(piece) < int.Parse(pieceOn[iterator - 1])) {
						// Local is older, return fale
						returnValue = false;
						break;
					}
				}
			}
			return returnValue;
		}
		#endregion
	}
}
