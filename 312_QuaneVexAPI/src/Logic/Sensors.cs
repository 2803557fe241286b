/*
 * Builds Agent objects for a sensor hub without sending them anywhere. The constructor stores the
 * hub id, and each method that builds an agent sets a fixed name and type string, copies that id
 * into parentId and serializes an ordered array of Setting key/value pairs into the agent's
 * settings string. Thresholds that carry a unit are packed into one string such as "20|GB". Some
 * booleans are written as lowercase strings and others as JSON booleans. The string overload of
 * createSnmpSensor and the short createDiscSpaceSensor delegate to their full overloads, and
 * parseExchangeAuth turns the enum into authMethod text.
 */
using Newtonsoft.Json;
using RestSharp.Deserializers;
using QuaneVex.API.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVex.API.Logic
{
    public class Sensors
    {
        /// <summary>
        /// Hub id given to the constructor and never changed afterward, so one Sensors instance
        /// tags all its agents with the same parent. A null hub gives every agent a null parentId,
        /// because nothing checks it.
        /// </summary>
        private string parentId;

        /// <summary>
        /// Type strings for three agent kinds. The other builders write their type strings inline
        /// instead of using constants.
        /// </summary>
        public const string SNMP_AGENT_TYPE = "F92A57AE-EAC7-4d16-96CF-C2BE465CFD26";
        public const string DRIVESPACE_AGENT_TYPE = "9bb0b56d-f012-456f-8e20-f3e37e8166d9";
        public const string WINDOWS_SERVICE_HEALTH_AGENT_TYPE = "43C5B1C4-EF06-4117-B84A-7057EA3B31CF";

        public Sensors(string sensorHub)
        {
            this.parentId = sensorHub;
        }

		public Data.Agent createSnmpSensor(string deviceName, string ip, int port, string oid, string condition, string community, int version, string errorMessage, string successMessage)
		{
			Data.Agent sensor = new Data.Agent();
			// String concatenation treats a null deviceName as empty, giving "SNMP for ".
			sensor.name = "SNMP for " + deviceName;
			sensor.type = SNMP_AGENT_TYPE;
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("ip", ip), new Data.Setting("port", port), new Data.Setting("oid", oid), new Data.Setting("condition", condition), new Data.Setting("community", community), new Data.Setting("version", version), new Data.Setting("errorMessage", errorMessage), new Data.Setting("successMessage", successMessage) };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		/// <summary>
		/// Accepts port and version as text, substitutes defaults when parsing fails, then
		/// delegates to the int overload.
		/// </summary>
		public Data.Agent createSnmpSensor(string deviceName, string ip, string portAsString, string oid, string condition, string community, string versionAsString, string errorMessage, string successMessage)
		{
			int version = 0;
			// Any parse failure yields version 2: null (ArgumentNullException), "abc"
			// (FormatException) or a number too large for int (OverflowException). int.Parse still
			// accepts surrounding whitespace and a sign, so " -1 " becomes -1 with no range check.
			try {
				version = int.Parse(versionAsString);
			} catch (Exception) {
				version = 2;
			}
			int port = 0;
			// Same rule for the port: "abc" or null becomes 161, while "0" or "99999" parse and
			// pass through unchanged.
			try {
				port = int.Parse(portAsString);
			} catch (Exception) {
				port = 161;
			}
			return createSnmpSensor(deviceName, ip, port, oid, condition, community, version, errorMessage, successMessage);
		}

        /// <summary>
        /// Joins the excluded service names with the three-character separator "|,|" into one
        /// serviceList value, so ["svcA","svcB"] becomes "svcA|,|svcB".
        /// </summary>
        public Data.Agent createServiceHealthSensor(IEnumerable<string> excludedServices)
        {
            Data.Agent sensor = new Data.Agent();
            sensor.name = "Windows Services";
            sensor.type = WINDOWS_SERVICE_HEALTH_AGENT_TYPE;
            sensor.parentId = this.parentId;
            // An empty sequence gives "", and a null sequence makes ToArray throw
            // ArgumentNullException. A name that itself contains "|,|" cannot be told apart from
            // two names once joined.
            string exclusion = String.Join("|,|", excludedServices.ToArray());
            Data.Setting[] settings = { new Data.Setting("serviceList", exclusion ) };
            sensor.settings = JsonConvert.SerializeObject(settings);
            return sensor;
        }


        /// <summary>
        /// Fixes the unit to GB, so createDiscSpaceSensor("C:", 20) stores the threshold as
        /// "20|GB".
        /// </summary>
        public Data.Agent createDiscSpaceSensor(string drive, int minFreeGb)
        {
            return createDiscSpaceSensor(drive, minFreeGb, "GB");
        }

		/// <summary>
		/// Value and unit are joined with "|", so ("D:", 500, "MB") gives the name "Free Space on
		/// D:" and the threshold "500|MB".
		/// </summary>
		public Data.Agent createDiscSpaceSensor(string drive, int value, string unit)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Free Space on " + drive;
			sensor.type = DRIVESPACE_AGENT_TYPE;
			sensor.parentId = this.parentId;
			// The threshold is stored under the key "freeRAM", the same key createRamSensor uses,
			// with the drive under "disc".
			Data.Setting[] settings = new[] { new Data.Setting("disc", drive), new Data.Setting("freeRAM",String.Format("{0}|{1}",value,unit)) }; 
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}


		/// <summary>
		/// Single-setting agent whose threshold is always in MB, so 512 becomes "512|MB".
		/// </summary>
		public Data.Agent createRamSensor(int minFreeMB)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "free RAM";
			sensor.type = "B6F8148B-4BA4-4f02-9950-8BB680810978";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("freeRAM", String.Format("{0}|MB", minFreeMB)) };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}


		/// <summary>
		/// ignoreSearch is passed as a bool, so it serializes as JSON true or false.
		/// createNetmailMailRoundtrip and createNetmailExchangeHealth instead store lowercase
		/// strings.
		/// </summary>
		public Data.Agent createNetmailArchiveHealth(string ip, bool ignoreSearch)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Archive Health";
			sensor.type = "3BB444CF-DE4C-400d-BD6D-D0C9E5CFEA60";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("ip", ip), new Data.Setting("ignoreSearch", ignoreSearch) };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		/// <summary>
		/// One-setting agent holding only the ip. The secure messages, store, CSN and secure health
		/// builders below follow the same shape with their own name and type.
		/// </summary>
		public Data.Agent createNetmailArchiveIndex(string ip)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Archive Index";
			sensor.type = "9BDA0163-435D-4CBA-835B-AD4AD9AFE1E8";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("ip", ip) };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		/// <summary>
		/// Maps parameters to differently named keys: email to senderEmail, user to loginName, pw
		/// to loginPass and server to usedExchange.
		/// </summary>
		public Data.Agent createNetmailMailRoundtrip(string email, string user, string pw, string server, bool deleteSpam)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Mail Rountrip";
			sensor.type = "17C3467E-517B-4678-A3AA-AFCEF63D73C7";
			sensor.parentId = this.parentId;
			// deleteSpam goes through ToString().ToLower(), so true is stored as the string
			// "true", not a JSON boolean.
			Data.Setting[] settings = new[] { new Data.Setting("senderEmail", email), new Data.Setting("loginName", user), new Data.Setting("loginPass", pw), new Data.Setting("deleteSpam", deleteSpam.ToString().ToLower()), new Data.Setting("usedExchange", server) };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		/// <summary>
		/// The only builder that takes the auth method as a parameter, defaulting to BASIC. maxSize
		/// is in GB, so 50 becomes "50|GB", and parseExchangeAuth turns the enum into text.
		/// </summary>
		public Data.Agent createNetmailExchangeMailboxOverview(int maxSize, string user, string pw, string domain, string server, ExchangeAuthType auth = ExchangeAuthType.BASIC)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Exchange Mailbox Overview";
			sensor.type = "05EA905A-C271-437f-9F52-D40E45FE29F4";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("maxSize", String.Format("{0}|GB",maxSize)), new Data.Setting("username", user), new Data.Setting("password", pw), new Data.Setting("domain", domain), new Data.Setting("server", server), new Data.Setting("authMethod", parseExchangeAuth(auth)) };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		public Data.Agent createNetmailSecureMessagesOverview(string ip)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Secure Messages Overview";
			sensor.type = "D565F454-248A-493e-8187-921FC3583CDD";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("ip", ip) };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		public Data.Agent createNetmailStoreHealth(string ip)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Store Health";
			sensor.type = "FC16C3F7-6771-4216-9682-31E02A90819E";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("ip", ip) };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		public Data.Agent createNetmailStoreCsnHealth(string ip)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "CSN Health";
			sensor.type = "9A25C92B-2970-473E-81F5-8D760DE2F676";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("ip", ip) };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		public Data.Agent createNetmailSecureHealth(string ip)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Secure Health";
			sensor.type = "DC691365-B970-4ad1-B374-5C53B56230AA";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("ip", ip) };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		/// <summary>
		/// Uses the same type string and single ip setting as createNetmailArchiveIndex, so the two
		/// agents differ only in name.
		/// </summary>
		public Data.Agent createNetmailArchiveIndexHealth(string ip)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Archive Index Health";
			sensor.type = "9BDA0163-435D-4CBA-835B-AD4AD9AFE1E8";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("ip", ip) };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		/// <summary>
		/// Always selects all databases through the fixed chosenDatabases value "AllDbs" and
		/// hard-codes authMethod "Basic". maxDaysSinceLastBackup is stored as a JSON number.
		/// </summary>
		public Data.Agent createNetmailExchangeDbBackupStatus(string username, string password, string domain, int maxDaysSinceLastBackup, string server)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Exchange DB Backup Status";
			sensor.type = "B5AD32DE-AC85-4272-A826-0288BF149B57";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("chosenDatabases", "AllDbs"), new Data.Setting("username", username), new Data.Setting("password", password), new Data.Setting("domain", domain), new Data.Setting("maxDaysSinceLastBackup", maxDaysSinceLastBackup), new Data.Setting("server", server), new Data.Setting("authMethod", "Basic") };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}
		/// <summary>
		/// The four flags are written as lowercase strings, and enableDbCheck is stored under the
		/// key enableExchangeDBCheck. authMethod is fixed to "Basic".
		/// </summary>
		public Data.Agent createNetmailExchangeHealth(string username, string password, string domain, string server, bool ignoreSBSMigrationFault, bool enableDbCheck, bool ignorePublicFolder, bool ignoreValidationError)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Exchange Health";
			sensor.type = "26EE577E-D591-4605-9F2D-04786F0799B8";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("username", username), new Data.Setting("password", password), new Data.Setting("domain", domain), new Data.Setting("server", server), new Data.Setting("ignoreSBSMigrationFault", ignoreSBSMigrationFault.ToString().ToLower()), new Data.Setting("enableExchangeDBCheck", enableDbCheck.ToString().ToLower()), new Data.Setting("ignorePublicFolder", ignorePublicFolder.ToString().ToLower()), new Data.Setting("ignoreValidationError", ignoreValidationError.ToString().ToLower()), new Data.Setting("authMethod", "Basic") };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		/// <summary>
		/// Credentials plus server with a fixed "Basic" auth method and no threshold setting.
		/// </summary>
		public Data.Agent createNetmailExchangeConnectionOverview(string username, string password, string domain, string server)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Exchange Connection Overview";
			sensor.type = "CE32B3A2-72C9-4009-B7B1-C5B98EF6877F";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("username", username), new Data.Setting("password", password), new Data.Setting("domain", domain), new Data.Setting("server", server), new Data.Setting("authMethod", "Basic") };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		/// <summary>
		/// Queue selection is fixed to "ALL", and messageMax is written as a JSON number.
		/// </summary>
		public Data.Agent createNetmailExchangeQueues(string username, string password, string domain, string server, int messageMax)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Exchange Queues";
			sensor.type = "B0248BDC-4A1D-4476-9CAF-732336F986B1";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("username", username), new Data.Setting("password", password), new Data.Setting("domain", domain), new Data.Setting("server", server), new Data.Setting("queue", "ALL"), new Data.Setting("messageMax", messageMax), new Data.Setting("authMethod", "Basic") };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		/// <summary>
		/// Both free-space limits become MB strings, so 1024 and 256 give "1024|MB" and "256|MB".
		/// Databases are fixed to "AllDbs".
		/// </summary>
		public Data.Agent createNetmailExchangeDbStatus(string username, string password, string domain, string server, int minFreeEdbInMB, int minFreeLogInMB)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Exchange DB Status";
			sensor.type = "35B575E0-F501-46ff-957F-DF67FFBB6201";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("username", username), new Data.Setting("password", password), new Data.Setting("domain", domain), new Data.Setting("server", server), new Data.Setting("chosenDatabases", "AllDbs"), new Data.Setting("minFreeEDB", String.Format("{0}|MB", minFreeEdbInMB)), new Data.Setting("minFreeLOG", String.Format("{0}|MB",minFreeLogInMB)), new Data.Setting("authMethod", "Basic") };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		/// <summary>
		/// The six integer limits are stored as JSON numbers. The settings array lists maxRecMB
		/// before maxSendMB, the reverse of the parameter order, but each key still receives its
		/// matching parameter.
		/// </summary>
		public Data.Agent createNetmailExchangeMessageOverview(string username, string password, string domain, string server, int maxCountReceived, int maxCountSend, int maxFailed, int maxPoisoned, int maxSendMB, int maxRecMB)
		{
			Data.Agent sensor = new Data.Agent();
			sensor.name = "Exchange Messages";
			sensor.type = "6ACD0E51-502E-4b71-995E-A0E43E47E3C1";
			sensor.parentId = this.parentId;
			Data.Setting[] settings = new[] { new Data.Setting("username", username), new Data.Setting("password", password), new Data.Setting("domain", domain), new Data.Setting("server", server), new Data.Setting("maxCountReceived", maxCountReceived), new Data.Setting("maxCountSend", maxCountSend), new Data.Setting("maxFailed", maxFailed), new Data.Setting("maxPoisoned", maxPoisoned), new Data.Setting("maxRecMB", maxRecMB), new Data.Setting("maxSendMB", maxSendMB), new Data.Setting("authMethod", "Basic") };
			sensor.settings = JsonConvert.SerializeObject(settings);
			return sensor;
		}

		/// <summary>
		/// Maps the enum to the authMethod text: BASIC gives "Basic" and KERBEROS gives "Kerberos".
		/// </summary>
		private string parseExchangeAuth(ExchangeAuthType auth)
		{
			switch (auth)
			{
				case ExchangeAuthType.BASIC: return "Basic";
				case ExchangeAuthType.KERBEROS: return "Kerberos";
				// Reached only by a value outside the declared members, such as
				// (ExchangeAuthType)7, which is also written as "Kerberos".
				default: return "Kerberos";
			}

		}

	}

    /// <summary>
    /// Used only by createNetmailExchangeMailboxOverview through parseExchangeAuth. The other
    /// builders write "Basic" directly.
    /// </summary>
    public enum ExchangeAuthType { BASIC, KERBEROS }
}
