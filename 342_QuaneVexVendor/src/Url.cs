/*
 * Gathers the fixed service and download locations, and builds the two versioned download
 * locations from templates each time they are read. The build number comes from Version. It reads
 * a text file in the application's base directory. If that gives no usable number, it falls back
 * to the running assembly's revision.
 */
using System;
using System.IO;
using System.Reflection;

namespace QuaneVex.Vendor
{
	public static class Url
	{
		public static readonly string WILDCARD             = "https://*.sentinelhub.example/";
		public static readonly string WEB                  = "http://www.sentinelhub.example/";
		public static readonly string API                  = "https://api.sentinelhub.example/";
		public static readonly string OCC                  = "https://occ.sentinelhub.example/";
		public static readonly string CONFIG               = "https://config.sentinelhub.example/";
		public static readonly string QUEUE                = "https://queue.sentinelhub.example/";
		public static readonly string PUSH                 = "https://push.sentinelhub.example/";
		public static readonly string SUPPORT              = "https://support.sentinelhub.example/";
		public static readonly string UPDATE_CHECK         = "https://update.sentinelhub.example/download/se/currentVersion";
		public static readonly string UPDATE_CHECK_FALLBACK = "https://config.sentinelhub.example/download/se/currentVersion";
		public static readonly string DOWNLOAD_SETUP       = "https://update.sentinelhub.example/download/se/QuaneVexSetup.exe";
		public static readonly string DOWNLOAD_SETUP_FALLBACK   = "https://config.sentinelhub.example/download/se/QuaneVexSetup.exe";
		public static readonly string DOWNLOAD_VENDOR = "https://update.sentinelhub.example/download/vendor/Vendor.QuaneVex/Vendor.msi";

		/// <summary>
		/// The {0} placeholder takes the build number from Version, filled through DOWNLOAD_CORE.
		/// </summary>
		public static readonly string _DOWNLOAD_CORE       = "https://update.sentinelhub.example/download/{0}/QuaneVex.msi";
		/// <summary>
		/// Built on each read, so it follows the current version file; build 1234 gives
		/// ".../download/1234/QuaneVex.msi".
		/// </summary>
		public static          string DOWNLOAD_CORE       => string.Format(_DOWNLOAD_CORE, Version);

		public static readonly string _DOWNLOAD_UPDATE     = "https://update.sentinelhub.example/download/{0}/QuaneVexUpdate.zip";
		/// <summary>
		/// As with DOWNLOAD_CORE, the version file is read again on every access.
		/// </summary>
		public static          string DOWNLOAD_UPDATE     => string.Format(_DOWNLOAD_UPDATE, Version);

		public static readonly string DOWNLOAD_UPDATER     = "https://update.sentinelhub.example/download/updater/QuaneVexUpdater.exe";

		static int Version
		{
			get
			{
				// If the base directory ends in a separator, GetDirectoryName returns that
				// directory itself, so the file is looked for beside the program.
				string file = Path.Combine( Path.GetDirectoryName( AppDomain.CurrentDomain.BaseDirectory ), "version.txt");

				int version = 0;

				if ( File.Exists( file ) )
				{
					// A failed parse sets version to 0, for example with text such as "abc", so
					// the fallback below runs.
					int.TryParse( File.ReadAllText( file ), out version );
				}

				if ( version == 0 )
				{
					version = Assembly.GetExecutingAssembly().GetName().Version.Revision;
				}

				return version;
			}
		}
	}
}
