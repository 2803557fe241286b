/*
 * Static helpers shared by the health check. One converts size text with a GB or TB suffix into a
 * number, either in GB or in bytes. The other decides from a firmware version string whether the
 * device uses the special MIB layout.
 */
using System;
using System.Linq;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using log4net;
using Version = System.Version;
using log4net.Core;
using Level = log4net.Core.Level;

namespace QuaneVex.Agents.GenericNASHealthAgent
{
    internal static class QNAPTools
    {

        private static readonly ILog log = LogManager.GetLogger(typeof(GenericNASHealthAgent));

        //used by volume hepler -> sdcard or flash disk
        public static double convertSNMPSpaceValToDouble(string spaceStr, bool fromGB)
        {
            double doubleResult = -1.0;
            
            log.Debug("spaceStr: " + spaceStr);

            //<!> If always works only with GB earlier had the values of 2020.54 GB
            if (spaceStr.Contains("GB"))
            {
                spaceStr = spaceStr.Substring(0, spaceStr.IndexOf("GB")).Trim();

                if (fromGB)
                {
                    doubleResult = DoubleParser.parseDouble(spaceStr);
                }
                else
                {
                    doubleResult = (DoubleParser.parseDouble(spaceStr) * 1024 * 1024 * 1024);
                }
            }
            
            // Runs on the possibly trimmed string, so after a GB match this check finds no "TB".
            if (spaceStr.Contains("TB"))
            {
                spaceStr = spaceStr.Substring(0, spaceStr.IndexOf("TB")).Trim();

                if (fromGB)
                {
                    doubleResult = DoubleParser.parseDouble(spaceStr) * 1024; ;
                }
                else
                {
                    doubleResult = (DoubleParser.parseDouble(spaceStr) * 1024 * 1024 * 1024 * 1024);
                }
            }
            

            return doubleResult;
        }
		   
		//Network Actual Special check for some QNAPs
		//4.3.6, and 4.5.2 or later
		public static bool isSpecialMIB(string firmware)
		{
			bool isSpecial = false;
			try
			{
				Version v1 = Version.Parse(firmware);
				Version v2 = Version.Parse("4.3.6");
				Version v3 = Version.Parse("4.5.2");
                Version v4 = Version.Parse("5.0.0");
                if ((v1.Major == v2.Major && v1.Minor == v2.Minor && v1.Build == v2.Build) || v1.CompareTo(v3) >= 0 || v1.CompareTo(v4) == 0)
                {
					isSpecial = true;
				}
			}
			catch (Exception)
			{
				log.Debug("Version parsing failed for firmware " + firmware + ", assuming: not special");
			}

			log.Debug("isSpecial: "+ isSpecial);
			
			return isSpecial;
		}


       
    }
}
