/*
 * Inspects the local Windows machine and reports what is installed or what role it plays, mostly
 * by checking whether particular keys exist under HKEY_LOCAL_MACHINE, and in places by looking up
 * event-log sources, services, WMI BIOS data, Active Directory and a SQL Server database. Each
 * public method is an independent static probe. The probes share only two static path fields and a
 * few private helpers, so no call order is required. Most probes catch every exception and report
 * false or an empty list. isWorkstation, isIntelRaidEventLogUsed, isBlackBerryEnterpriseServer and
 * hasOracleServerLocal have no catch of their own, so any exception they meet reaches the caller.
 */
using Microsoft.Win32;
using QuaneVex.Agent.Common.Database;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.ServiceProcess;

namespace QuaneVex.Agent.Common.DetectFunctions
{
	public class DetectFunctions
	{
		/// <summary>
		/// Computed once, when the type is first used, from the Program Files folder of the running
		/// process; determineUtilityPath checks this folder before it falls back to the registry.
		/// </summary>
		private static string DEFAULT_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Adaptec Storage Manager");

		/// <summary>
		/// Bare file name that determineUtilityPath joins to either the default folder or the
		/// registry-supplied folder.
		/// </summary>
		private static string UTILITY = "arcconf.exe";

		/// <summary>
		/// Maps PROCESSOR_ARCHITECTURE to 32 or 64 by comparing only its first three characters
		/// with "x86", ignoring case. For example, "x86" or "X86" gives 32, while "AMD64" or
		/// "ARM64" gives 64. A missing or empty variable also gives 32. Some probes below call
		/// OSTools.getArchitecture instead of this helper.
		/// </summary>
		private static int getArchitecture()
		{
			string environmentVariable = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
			bool is64Bit = !string.IsNullOrEmpty(environmentVariable) && string.Compare(environmentVariable, 0, "x86", 0, 3, true) != 0;
			int result;
			if (is64Bit)
			{
				result = 64;
			}
			else
			{
				result = 32;
			}
			return result;
		}

		/// <summary>
		/// Returns the full path of the utility in the default folder when that file exists.
		/// Otherwise it reads TOP_PATH from the vendor key. For example, a TOP_PATH of "D:\Tools"
		/// gives "D:\Tools\arcconf.exe". The result is the empty string when the key is missing, or
		/// when TOP_PATH is absent, because ToString on the null value throws and the catch returns
		/// the unchanged empty path. The finally block still closes the key before either return
		/// takes effect.
		/// </summary>
		private static string determineUtilityPath()
		{
			string utilityPath = string.Empty;
			if (!File.Exists(Path.Combine(DetectFunctions.DEFAULT_PATH, DetectFunctions.UTILITY)))
			{
				RegistryKey registryKey = null;
				try
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Adaptec\\RAIDController\\AAC\\");
					if (registryKey != null)
					{
						utilityPath = Path.Combine(registryKey.GetValue("TOP_PATH").ToString(), DetectFunctions.UTILITY);
					}
					return utilityPath;
				}
				catch (Exception)
				{
					return utilityPath;
				}
				finally
				{
					try
					{
						if (registryKey != null)
						{
							registryKey.Close();
						}
					}
					catch (Exception)
					{
					}
				}
			}
			return Path.Combine(DetectFunctions.DEFAULT_PATH, DetectFunctions.UTILITY);
		}

		/// <summary>
		/// On a 64-bit result the 32-bit registry view is tried first and the native path second,
		/// so either one counts. On 32-bit only the native path is opened. Any exception leaves the
		/// result false.
		/// </summary>
		public static bool isMovieStarInstalled()
		{
			RegistryKey registryKey = null;
			bool result = false;
			try
			{
				if (OSTools.getArchitecture() == 64)
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\CG\\PACS");
					if (registryKey == null)
					{
						registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CG\\PACS");
					}
					if (registryKey != null)
					{
						result = true;
					}
				}
				else
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CG\\PACS");
					if (registryKey != null)
					{
						result = true;
					}
				}
				return result;
			}
			catch (Exception)
			{
				return result;
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
						registryKey = null;
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Reports true purely from the presence of the key; no value inside it is read.
		/// </summary>
		public static bool isVirtual()
		{
			bool result = false;
			RegistryKey registryKey = null;
			try
			{
				string name = "SOFTWARE\\Microsoft\\Virtual Machine";
				registryKey = Registry.LocalMachine.OpenSubKey(name);
				if (registryKey != null)
				{
					result = true;
				}
				else
				{
					result = false;
				}
				return result;
			}
			catch (Exception)
			{
				result = false;
				return result;
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Only the short host name from Dns.GetHostName is compared, so the domain suffix of the
		/// local machine plays no part in the match.
		/// </summary>
		public static bool isDomainController()
		{
			bool result = false;
			try
			{
				string hostName = Dns.GetHostName();
				Domain computerDomain = Domain.GetComputerDomain();
				foreach (DomainController domainController in computerDomain.DomainControllers)
				{
					// Controller names are fully qualified. Removing ".<domain>" leaves the short
					// name, e.g. "dc1.corp.local" with domain "corp.local" gives "dc1". This is
					// compared case-insensitively with Dns.GetHostName. A machine outside a
					// domain throws inside GetComputerDomain and ends up false.
					if (string.Equals(domainController.Name.Replace("." + domainController.Domain.Name, ""), hostName, StringComparison.OrdinalIgnoreCase))
					{
						result = true;
						break;
					}
				}
			}
			catch (Exception)
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Each name is shortened the same way as in isDomainController, so callers can compare the
		/// entries with a bare host name. If enumeration throws partway through, the names gathered
		/// so far are still returned; an error before the loop gives an empty list.
		/// </summary>
		public static List<string> getDomainControllers()
		{
			List<string> controllerNames = new List<string>();
			try
			{
				Domain computerDomain = Domain.GetComputerDomain();
				foreach (DomainController domainController in computerDomain.DomainControllers)
				{
					controllerNames.Add(domainController.Name.Replace("." + domainController.Domain.Name, ""));
				}
			}
			catch (Exception)
			{
			}
			return controllerNames;
		}

		/// <summary>
		/// The 64-bit branch opens only the 32-bit registry view, and the 32-bit branch only the
		/// native path; neither falls back to the other.
		/// </summary>
		public static bool isMDeamonInstalled()
		{
			RegistryKey registryKey = null;
			try
			{
				if (DetectFunctions.getArchitecture() == 64)
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Alt-N Technologies\\MDaemon");
				}
				else
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Alt-N Technologies\\MDaemon");
				}
				if (registryKey != null)
				{
					return true;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Follows the same pattern as isMDeamonInstalled: presence of the key for the detected
		/// architecture means true, and anything else, including an exception, means false.
		/// </summary>
		public static bool isAVMKENInstalled()
		{
			RegistryKey registryKey = null;
			try
			{
				if (DetectFunctions.getArchitecture() == 64)
				{
					registryKey = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\\\AVM\\KEN");
				}
				else
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\AVM\\KEN");
				}
				if (registryKey != null)
				{
					return true;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Only the native registry path is opened, whatever the architecture.
		/// </summary>
		public static bool isEsetInstalled()
		{
			bool result = false;
			RegistryKey registryKey = null;
			try
			{
				registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ESET\\ESET Security\\CurrentVersion\\InstalledVersionInfo");
				if (registryKey != null)
				{
					result = true;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return result;
		}

		/// <summary>
		/// Finds server objects that belong to this computer's Active Directory site. The site's
		/// distinguished name comes from the current computer's site entry. The search base is the
		/// configuration naming context read from RootDSE. The filter requires both the server
		/// object class and msExchServerSite equal to that site's distinguished name.
		/// </summary>
		public static List<string> getExchangeServersInDomain()
		{
			List<string> serverNames = new List<string>();
			SearchResultCollection searchResultCollection = null;
			DirectorySearcher directorySearcher = null;
			try
			{
				string friendlyName = ActiveDirectorySite.GetComputerSite().GetDirectoryEntry().Properties["distinguishedName"].Value.ToString();
				DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://RootDse");
				directorySearcher = new DirectorySearcher(new DirectoryEntry("LDAP://" + directoryEntry.Properties["configurationNamingContext"].Value));
				string classFilter = "objectClass=msExchExchangeServer";
				string siteFilter = "msExchServerSite=" + friendlyName;
				directorySearcher.Filter = string.Format("(&({0})({1}))", classFilter, siteFilter);
				// Three properties are loaded, but only "name" is read from each result.
				directorySearcher.PropertiesToLoad.Add("name");
				directorySearcher.PropertiesToLoad.Add("msexchcurrentserverroles");
				directorySearcher.PropertiesToLoad.Add("networkaddress");
				// A non-zero PageSize makes DirectorySearcher run a paged search, so results
				// beyond a single server page are still returned.
				directorySearcher.PageSize = 1000;
				searchResultCollection = directorySearcher.FindAll();
				// A failure partway through keeps the names already added; a failure before the
				// search yields an empty list.
				foreach (SearchResult searchResult in searchResultCollection)
				{
					serverNames.Add(searchResult.Properties["name"][0].ToString());
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					searchResultCollection.Dispose();
					directorySearcher.Dispose();
				}
				catch (Exception)
				{
				}
			}
			return serverNames;
		}

		/// <summary>
		/// Three independent registry checks run in sequence, and any one of them can set the
		/// result to true; a later miss never resets it to false. The first two checks look for a
		/// substring among the subkey names, and the third only needs the key to exist. If an
		/// exception stops the sequence, whatever earlier checks found is returned.
		/// </summary>
		public static bool isMegaRaidInstalled()
		{
			bool result = false;
			RegistryKey registryKey = null;
			RegistryKey localMachine = null;
			try
			{
				localMachine = Registry.LocalMachine;
				if (DetectFunctions.getArchitecture() == 64)
				{
					registryKey = localMachine.OpenSubKey("Software\\Wow6432Node\\LSICorp");
				}
				else
				{
					registryKey = localMachine.OpenSubKey("Software\\LSICorp");
				}
				if (registryKey != null)
				{
					string[] subKeyNames = registryKey.GetSubKeyNames();
					// The loop does not stop at the first match; further matches only set the same
					// flag again.
					for (int i = 0; i < subKeyNames.Length; i++)
					{
						string subKeyName = subKeyNames[i];
						if (subKeyName.Contains("MegaRAID"))
						{
							result = true;
						}
					}
				}
				if (DetectFunctions.getArchitecture() == 64)
				{
					registryKey = localMachine.OpenSubKey("Software\\Wow6432Node\\LSI Logic Corporation");
				}
				else
				{
					registryKey = localMachine.OpenSubKey("Software\\LSI Logic Corporation");
				}
				if (registryKey != null)
				{
					// Same subkey-name scan as above, against the second vendor key and a
					// different substring; Contains is case-sensitive.
					foreach (string subKeyName in registryKey.GetSubKeyNames())
					{
						if (subKeyName.Contains("QWERTYUIOP"))
						{
							result = true;
						}
					}
				}
				if (DetectFunctions.getArchitecture() == 64)
				{
					registryKey = localMachine.OpenSubKey("Software\\Wow6432Node\\LSI\\LSA");
				}
				else
				{
					registryKey = localMachine.OpenSubKey("Software\\LSI\\LSA");
				}
				if (registryKey != null)
				{
					result = true;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (localMachine != null)
					{
						localMachine.Close();
					}
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return result;
		}

		/// <summary>
		/// The second key is opened only when the first is absent. Both are native-view paths under
		/// HKEY_LOCAL_MACHINE.
		/// </summary>
		public static bool isMozyProInstalled()
		{
			bool result = false;
			RegistryKey localMachine = null;
			RegistryKey mozyKey = null;
			try
			{
				localMachine = Registry.LocalMachine;
				mozyKey = localMachine.OpenSubKey("Software\\mozy");
				if (mozyKey != null)
				{
					result = true;
				}
				if (!result)
				{
					mozyKey = localMachine.OpenSubKey("Software\\mozypro");
					if (mozyKey != null)
					{
						result = true;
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
					if (localMachine != null)
					{
						localMachine.Close();
					}
					if (mozyKey != null)
					{
						mozyKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return result;
		}

		/// <summary>
		/// Either the utility file or one of the two product keys is enough. When
		/// determineUtilityPath returns the empty string, File.Exists reports false, so detection
		/// then rests on the registry keys alone.
		/// </summary>
		public static bool isAdaptecInstalled()
		{
			bool result = false;
			RegistryKey localMachine = null;
			RegistryKey storageManagerKey = null;
			try
			{
				localMachine = Registry.LocalMachine;
				storageManagerKey = localMachine.OpenSubKey("Software\\Adaptec\\Adaptec Storage Manager");
				if (storageManagerKey == null)
				{
					storageManagerKey = localMachine.OpenSubKey("Software\\Adaptec\\maxView Storage Manager");
				}
				if (File.Exists(DetectFunctions.determineUtilityPath()) || storageManagerKey != null)
				{
					result = true;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (localMachine != null)
					{
						localMachine.Close();
					}
					if (storageManagerKey != null)
					{
						storageManagerKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return result;
		}

		/// <summary>
		/// Existence of the Install subkey alone decides the result.
		/// </summary>
		public static bool hasVCenterInstalled()
		{
			RegistryKey registryKey = null;
			try
			{
				registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\VMware, Inc.\\VMware VirtualCenter\\Install");
				if (registryKey != null)
				{
					return true;
				}
				return false;
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Classifies the machine as a workstation by exact, case-sensitive comparison of the OS
		/// version string with seven fixed names. Any other string, such as a server edition, gives
		/// false. This result gates isIntelServer.
		/// </summary>
		public static bool isWorkstation()
		{
			QuaneVex.Agent.Common.OSInformation.OSInformation osInformation = new QuaneVex.Agent.Common.OSInformation.OSInformation();
			string osVersionString = osInformation.getOSVersionString(false);
			bool result;
			if (!(osVersionString == "Windows Vista") && !(osVersionString == "Windows 98") && !(osVersionString == "Windows Me") && !(osVersionString == "Windows 7") && !(osVersionString == "Windows XP") && !(osVersionString == "Windows XP Professional x64 Edition") && !(osVersionString == "Windows 8"))
			{
				result = false;
			}
			else
			{
				result = true;
			}
			return result;
		}

		/// <summary>
		/// The key must exist and must contain a value named ContentDir. The name test uses
		/// List.Contains, so it is case-sensitive.
		/// </summary>
		public static bool isWSUS()
		{
			RegistryKey registryKey = null;
			try
			{
				registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Update Services\\Server\\Setup");
				if (registryKey != null)
				{
					if (new List<string>(registryKey.GetValueNames()).Contains("ContentDir"))
					{
						return true;
					}
					return false;
				}
				return false;
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Either of the two event-log sources is enough. The second source is queried only if the
		/// first is absent.
		/// </summary>
		public static bool isIntelRaidEventLogUsed()
		{
			bool result;
			if (!EventLog.SourceExists("IAANTmon") && !EventLog.SourceExists("IAStorDataMgrSvc"))
			{
				result = false;
			}
			else
			{
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Event-log sources are checked first, and finding either one returns true without opening
		/// any key. Otherwise, on 64-bit, only the two 32-bit-view keys are tried. On 32-bit, both
		/// the native and the WOW6432Node paths are tried, four keys in all. Any key found gives
		/// true. An exception, for example from SourceExists, gives false.
		/// </summary>
		public static bool hasIntelRaidInstalled()
		{
			RegistryKey irstKey = null;
			RegistryKey matrixStorageKey = null;
			RegistryKey wowIrstKey = null;
			RegistryKey wowMatrixStorageKey = null;
			try
			{
				if (!EventLog.SourceExists("IAANTmon") && !EventLog.SourceExists("IAStorDataMgrSvc"))
				{
					if (OSTools.getArchitecture() == 64)
					{
						irstKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Intel\\IRST");
						matrixStorageKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Intel\\Intel Matrix Storage Manager");
						if (irstKey != null || matrixStorageKey != null)
						{
							return true;
						}
						return false;
					}
					else
					{
						irstKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Intel\\IRST");
						matrixStorageKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Intel\\Intel Matrix Storage Manager");
						wowIrstKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Intel\\IRST");
						wowMatrixStorageKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Intel\\Intel Matrix Storage Manager");
						if (irstKey != null || matrixStorageKey != null || wowIrstKey != null || wowMatrixStorageKey != null)
						{
							return true;
						}
						return false;
					}
				}
				else
				{
					return true;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (irstKey != null)
					{
						irstKey.Close();
					}
					if (matrixStorageKey != null)
					{
						matrixStorageKey.Close();
					}
					if (wowIrstKey != null)
					{
						wowIrstKey.Close();
					}
					if (wowMatrixStorageKey != null)
					{
						wowMatrixStorageKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// The key path is fixed to the 32-bit registry view. GetValue falls back to "" so a
		/// missing "Product Name" value reads as empty rather than null. The match is a
		/// case-sensitive substring test.
		/// </summary>
		public static bool hasIntelRaidWebConsoleInstalled()
		{
			RegistryKey registryKey = null;
			bool result = false;
			try
			{
				registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\LSI Logic Corporation\\QWERTYUIOP");
				if (registryKey != null && registryKey.GetValue("Product Name", "").ToString().Contains("RAID Web Console 2"))
				{
					result = true;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return result;
		}

		/// <summary>
		/// Both registry paths are opened regardless of architecture. The event-log sources are
		/// queried only when neither key exists, because || stops at the first true operand.
		/// </summary>
		public static bool hasThirdWareRaidInstalled()
		{
			RegistryKey nativeKey = null;
			RegistryKey wowKey = null;
			try
			{
				nativeKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\3ware");
				wowKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\3ware");
				if (nativeKey != null || wowKey != null || EventLog.SourceExists("3DM2") || EventLog.SourceExists("3wareDrv") || EventLog.SourceExists("3wDrv"))
				{
					return true;
				}
				return false;
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (nativeKey != null)
					{
						nativeKey.Close();
					}
					if (wowKey != null)
					{
						wowKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// The CurrentUser hive belongs to the account the process runs under, so the result can
		/// differ between a service account and an interactive user.
		/// </summary>
		public static bool isXenCenterInstalled()
		{
			RegistryKey machineKey = null;
			RegistryKey userKey = null;
			try
			{
				machineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Citrix\\XenCenter");
				userKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Citrix\\XenCenter");
				if (machineKey != null || userKey != null)
				{
					return true;
				}
				return false;
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (machineKey != null)
					{
						machineKey.Close();
					}
					if (userKey != null)
					{
						userKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Matches the service name exactly, case included, against every installed service;
		/// display names are not checked.
		/// </summary>
		public static bool isBlackBerryEnterpriseServer()
		{
			ServiceController[] services = ServiceController.GetServices();
			for (int i = 0; i < services.Length; i++)
			{
				if (services[i].ServiceName == "BAS-AS")
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True when any service whose name contains "Oracle" (case-sensitive) is set to start
		/// automatically. Because isStartupType comes first in the &amp;&amp;, it is evaluated for
		/// every service, not only the matching ones.
		/// </summary>
		public static bool hasOracleServerLocal()
		{
			foreach (ServiceController serviceController in new List<ServiceController>(ServiceController.GetServices()))
			{
				if (new ServiceControllerEx(serviceController.ServiceName).isStartupType("Automatic") && serviceController.ServiceName.Contains("Oracle"))
				{
					return true;
				}
			}
			return false;
		}

		public static bool hasFujitsuServerViewSuiteInstalled()
		{
			RegistryKey registryKey = null;
			try
			{
				if (OSTools.getArchitecture() == 64)
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Fujitsu\\ServerView Suite");
				}
				else
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Fujitsu\\ServerView Suite");
				}
				if (registryKey != null)
				{
					return true;
				}
				return false;
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Workstations are excluded first. Then the Manufacturer of the first Win32_BIOS instance
		/// is lower-cased and searched for "intel". If WMI returns no instance, the manufacturer
		/// stays empty and the result is false. A null Manufacturer throws on ToLower and ends up
		/// false through the catch.
		/// </summary>
		public static bool isIntelServer()
		{
			try
			{
				if (!DetectFunctions.isWorkstation())
				{
					string manufacturer = string.Empty;
					using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS"))
					{
						using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = managementObjectSearcher.Get().GetEnumerator())
						{
							if (enumerator.MoveNext())
							{
								ManagementBaseObject managementBaseObject = enumerator.Current;
								manufacturer = (string)((ManagementObject)managementBaseObject)["Manufacturer"];
							}
						}
					}
					if (manufacturer.ToLower().Contains("intel"))
					{
						return true;
					}
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Same architecture-dependent single-key check as hasFujitsuServerViewSuiteInstalled,
		/// against a different subkey.
		/// </summary>
		public static bool hasFujitsuServerViewRaidInstalled()
		{
			RegistryKey registryKey = null;
			try
			{
				if (OSTools.getArchitecture() == 64)
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Fujitsu\\ServerView RAID");
				}
				else
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Fujitsu\\ServerView RAID");
				}
				if (registryKey != null)
				{
					return true;
				}
				return false;
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// On 64-bit only the 32-bit registry view is opened; on 32-bit only the native path.
		/// </summary>
		public static bool hasHPInsightInstalled()
		{
			RegistryKey registryKey = null;
			try
			{
				if (OSTools.getArchitecture() == 64)
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Compaq Insight Agent");
				}
				else
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Compaq Insight Agent");
				}
				if (registryKey != null)
				{
					return true;
				}
				return false;
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the names of the direct subkeys as found, with no filtering. The list is empty
		/// when the key is missing or reading fails.
		/// </summary>
		public static List<string> getHPToolInstalled()
		{
			List<string> toolNames = new List<string>();
			RegistryKey registryKey = null;
			try
			{
				if (OSTools.getArchitecture() == 64)
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Hewlett-Packard\\Version Control\\HPRevisionManagement");
				}
				else
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Hewlett-Packard\\Version Control\\HPRevisionManagement");
				}
				if (registryKey != null)
				{
					foreach (string toolName in registryKey.GetSubKeyNames())
					{
						toolNames.Add(toolName);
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
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return toolNames;
		}

		/// <summary>
		/// Connects only when getVCenterDBConfig yields a non-empty instance string, and reads
		/// every datastore name from the fixed database. Duplicates are dropped while first-seen
		/// order is kept; each List.Contains check scans the list so far. Any failure returns the
		/// names collected up to that point. The finally block disconnects only if a connection is
		/// still open.
		/// </summary>
		public static List<string> getDataStoreFromVCenterDB()
		{
			List<string> dataStoreNames = new List<string>();
			DatabaseManager databaseManager = null;
			try
			{
				string vcenterDBConfig = DetectFunctions.getVCenterDBConfig();
				string databaseName = "VIM_VCDB";
				if (vcenterDBConfig != string.Empty)
				{
					databaseManager = new DatabaseManager(new MsSql(databaseName, vcenterDBConfig, 0, "", "", true));
					if (databaseManager.dbConnect())
					{
						DbDataReader dbDataReader = databaseManager.sendSqlCommand("Select name from [dbo].[VPX_DATASTORE]", false);
						while (dbDataReader.Read())
						{
							string dataStoreName = dbDataReader.GetString(dbDataReader.GetOrdinal("name"));
							if (!dataStoreNames.Contains(dataStoreName))
							{
								dataStoreNames.Add(dataStoreName);
							}
						}
						dbDataReader.Close();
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
					if (databaseManager != null)
					{
						if (databaseManager.IsConnected)
						{
							databaseManager.dbDisconnect();
						}
						databaseManager = null;
					}
				}
				catch (Exception)
				{
				}
			}
			return dataStoreNames;
		}

		/// <summary>
		/// Same flow as getDataStoreFromVCenterDB, but it reads DNS_NAME from the host table. For
		/// example, rows "esx1", "esx2", "esx1" give ["esx1", "esx2"].
		/// </summary>
		public static List<string> getESXHostsFromVCenterDB()
		{
			List<string> hostNames = new List<string>();
			DatabaseManager databaseManager = null;
			try
			{
				string vcenterDBConfig = DetectFunctions.getVCenterDBConfig();
				string databaseName = "VIM_VCDB";
				if (vcenterDBConfig != string.Empty)
				{
					databaseManager = new DatabaseManager(new MsSql(databaseName, vcenterDBConfig, 0, "", "", true));
					if (databaseManager.dbConnect())
					{
						DbDataReader dbDataReader = databaseManager.sendSqlCommand("Select DNS_NAME from [dbo].[VPX_HOST]", false);
						while (dbDataReader.Read())
						{
							string hostName = dbDataReader.GetString(dbDataReader.GetOrdinal("DNS_NAME"));
							if (!hostNames.Contains(hostName))
							{
								hostNames.Add(hostName);
							}
						}
						dbDataReader.Close();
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
					if (databaseManager != null)
					{
						if (databaseManager.IsConnected)
						{
							databaseManager.dbDisconnect();
						}
						databaseManager = null;
					}
				}
				catch (Exception)
				{
				}
			}
			return hostNames;
		}

		/// <summary>
		/// Builds a SQL Server instance string from the local host name and the DbInstanceName
		/// registry value. For example, host "HOST01" with value "INST" gives "HOST01\INST". A
		/// missing key or an empty value leaves the empty string, which the two database readers
		/// take as the signal to skip the connection.
		/// </summary>
		private static string getVCenterDBConfig()
		{
			RegistryKey registryKey = null;
			string instanceName = string.Empty;
			try
			{
				registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\VMware, Inc.\\VMware VirtualCenter");
				if (registryKey != null)
				{
					instanceName = registryKey.GetValue("DbInstanceName", "").ToString();
				}
				if (instanceName != string.Empty)
				{
					instanceName = Dns.GetHostName() + "\\" + instanceName;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return instanceName;
		}

		/// <summary>
		/// The 32-bit-view path is tried first on every architecture, and the native path only if
		/// that one is missing; either one is enough.
		/// </summary>
		public static bool isPowerCLIInstalled()
		{
			bool result = false;
			string wowKeyPath = "SOFTWARE\\Wow6432Node\\VMware, Inc.\\VMware vSphere PowerCLI";
			string nativeKeyPath = "SOFTWARE\\VMware, Inc.\\VMware vSphere PowerCLI";
			try
			{
				if (Registry.LocalMachine.OpenSubKey(wowKeyPath) != null)
				{
					result = true;
				}
				else
				{
					if (Registry.LocalMachine.OpenSubKey(nativeKeyPath) != null)
					{
						result = true;
					}
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		/// <summary>
		/// Uses OSTools.getArchitecture to choose between the 32-bit-view path and the native path;
		/// only the chosen one is checked.
		/// </summary>
		public static bool isSuperMicroUsed()
		{
			RegistryKey registryKey = null;
			try
			{
				if (OSTools.getArchitecture() == 64)
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\SUPERMICRO\\SuperDoctor III");
				}
				else
				{
					registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\SUPERMICRO\\SuperDoctor III");
				}
				if (registryKey != null)
				{
					return true;
				}
				return false;
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					if (registryKey != null)
					{
						registryKey.Close();
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}
	}
}
