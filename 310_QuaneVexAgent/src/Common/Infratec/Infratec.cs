/*
 * Resolves which SNMP OIDs to poll on an environment-monitoring device for a requested measurement
 * category. Construction reads the device's MIB-II sysObjectID with up to five attempts and keeps
 * it as the base for most sensor tables. Each getOIDbyDescription call then reads sysDescr,
 * matches model names by substring and returns a pair of OIDs: a value column and a description
 * column. It throws instead when the model lacks that category. The same call sets the rms200 and
 * rms300 flags that isRMS200 and isRMS300 report, so those flags only mean something after it has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using System.Threading;

namespace QuaneVex.Agent.Common.Infratec
{
    public class Infratec
    {
        /// <summary>
        /// Standard MIB-II sysObjectID.0. setDevice reads its value once, and that value becomes
        /// the text prefix for every non-RMS200 table OID.
        /// </summary>
        private const string SYS_OBJ_0 = "1.3.6.1.2.1.1.2.0";

        private const string INFRA_VALUE = "1.1.3";
        private const string INFRA_ALARM_VALUE = "2.1.3";
        private const string INFRA_UPS_VALUE = "3.1.3";

        private const string INFRA_DESCR = "1.1.2";
        private const string INFRA_ALARM_DESCR = "2.1.2";
        private const string INFRA_UPS_DESCR = "3.1.2";

        private const string TEMP_CAT = "4";
        private const string HUM_CAT = "5";
        private const string DIG_INPUT_CAT = "2";
        private const string MAINS_MONITORING_CAT = "6";
        private const string UPS_CAT = "2";
        private const string ALARM_CAT = "2";

        /// <summary>
        /// Standard MIB-II sysDescr.0. It is read fresh on every getOIDbyDescription call and
        /// searched for the model names below.
        /// </summary>
        private const string INFRATEC_SYS_DESCR = "1.3.6.1.2.1.1.1.0";

        /// <summary>
        /// Fixed OIDs used only when sysDescr contains RMS200-TH, with no sysObjectID prefix. The
        /// ACTUAL_VALUE constant goes into element 0 of the returned pair and the DESCR constant
        /// into element 1.
        /// </summary>
        private const string RMS_200_TH_TEMP_SENSOR_ACTUAL_VALUE = "1.3.6.1.4.1.1909.13.1.1.1.5";
        private const string RMS_200_TH_TEMP_DESCR = "1.3.6.1.4.1.1909.13.1.1.1.2";
        private const string RMS_200_TH_HUM_SENSOR_ACTUAL_VALUE = "1.3.6.1.4.1.1909.13.2.1.1.5";
        private const string RMS_200_TH_HUM_DESCR = "1.3.6.1.4.1.1909.13.2.1.1.2";
        /// <summary>
        /// Exposed through RMS200DividingFactor. For example, a caller dividing a raw reading of
        /// 2350 by it gets 23.5.
        /// </summary>
        private const int RMS_200_TH_DIVIDING_FACTOR = 100;

        /// <summary>
        /// Used only for DIGITAL_INPUT on an RMS200-IO, again without the sysObjectID prefix.
        /// </summary>
        private const string RMS_200_IO_DIGITAL_INPUT = "1.3.6.1.4.1.1909.14.1.1.1.3";
        private const string RMS_200_IO_DIGITAL_INPUT_DESCR = "1.3.6.1.4.1.1909.14.1.1.1.2";

        /// <summary>
        /// Model names are matched against sysDescr with case-sensitive string.Contains. Any
        /// description containing the text matches, whatever surrounds it.
        /// </summary>
        private const string RMS_200_TH = "RMS200-TH";
        private const string RMS_200_IO = "RMS200-IO";

        private const string RMS_EC = "RMSEC";
        private const string RMS_ADVANCED = "RMSADVANCED";
        private const string RMS_STANDARD = "RMSSTANDARD";
        private const string RMS_300 = "RMS300";
        private const string RMS_310 = "RMS310";
        private const string RMS_320 = "RMS320";
        /// <summary>
        /// Total number of attempts setDevice makes. With 5 it tries five times, with a one-second
        /// pause after each of the first four failures, so about four seconds pass before the
        /// exception.
        /// </summary>
        private const int RETRY_COUNT = 5;
        /// <summary>
        /// Failure counter for setDevice's recursive retries. It is set back to zero when the limit
        /// is reached.
        /// </summary>
        private int retries;
        /// <summary>
        /// Set as a side effect of getOIDbyDescription and read through isRMS200.
        /// </summary>
        private bool rms200;
        /// <summary>
        /// Reset to false at the start of each getOIDbyDescription call. It becomes true only
        /// through the per-category model checks there.
        /// </summary>
        private bool rms300;


        private System.Net.IPAddress ipAdr;
        private System.Collections.Generic.Dictionary<string, string> modelOID = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Holds the sysObjectID text read by setDevice in the constructor, before any lookup can
        /// run. Category suffixes such as .4.1.1.3 are appended to it directly.
        /// </summary>
        private string INFRA_OID = string.Empty;
        /// <summary>
        /// Community string used for both the sysObjectID read and the sysDescr read. It stays
        /// public when the one-argument constructor is used.
        /// </summary>
        private string community = "public";
        /// <summary>
        /// Connects to the infratec device
        /// </summary>
        /// <param name="ipAdr">IP address of the device</param>
        public Infratec(IPAddress ipAdr)
        {
            // The device is queried here, so construction blocks on the network and throws after
            // the fifth failed read.
            setDevice(ipAdr);
            this.ipAdr = ipAdr;
        }//Infratec


        /// <summary>
        /// Same as the one-argument constructor, but with a caller-supplied community string.
        /// </summary>
        public Infratec(IPAddress ipAdr, string community)
        {
            this.ipAdr = ipAdr;
            // The community must be assigned before setDevice runs, because setDevice reads this
            // field for its SNMP request.
            this.community = community;
            setDevice(ipAdr);
        }

        /// <summary>
        /// discover the OID needed to monitor the wanted measurement type
        /// </summary>
        /// <param name="category">category to discover</param>
        /// <returns>OID for the requested category</returns>
        public string[] getOIDbyDescription(InfratecCategory category)
        {
            // Cleared first so a previous call's result never carries over into this one.
            rms300 = false;

            string descr = string.Empty;
            try
            {
                QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP();
                // Any SNMP failure is rethrown as a plain Exception carrying only the original
                // message. Unlike setDevice, this read is attempted once with no retry.
                descr = snmp.getSNMPValue(ipAdr, INFRATEC_SYS_DESCR, community);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }

            // Each case either returns a two-element array or throws. Element 0 is the table's .3
            // column and element 1 its .2 column. For example, TEMPERATURE on an RMS310 whose
            // sysObjectID read returned X gives X.4.1.1.3 and X.4.1.1.2.
            switch (category)
            {
                case InfratecCategory.TEMPERATURE:
                    // RMS200-TH is checked first, so a description naming it gets the fixed OIDs
                    // even if it also contains another model name.
                    if (descr.Contains(RMS_200_TH))
                    {
                        rms200 = true;
                        string[] rms200retvalue = new string[2];
                        rms200retvalue[0] = RMS_200_TH_TEMP_SENSOR_ACTUAL_VALUE;
                        rms200retvalue[1] = RMS_200_TH_TEMP_DESCR;
                        return rms200retvalue;
                    }
                    else
                    {
                        rms200 = false;
                        if (descr.Contains(RMS_200_IO))
                        {

                            throw new Exception("RMS200-IO doesnt support temp sensors");
                        }
                        // A description naming none of the listed models, including an empty one,
                        // ends in an Unsupported Device Type exception.
                        if (descr.Contains(RMS_EC) || descr.Contains(RMS_STANDARD) || descr.Contains(RMS_ADVANCED) || descr.Contains(RMS_300) || descr.Contains(RMS_310) || descr.Contains(RMS_320))
                        {
                            // For temperature, humidity and digital input, only a match on RMS320
                            // sets rms300.
                            if (descr.Contains(RMS_320))
                            {
                                rms300 = true;
                            }
                            string[] retvalue = new string[2];
                            retvalue[0] = INFRA_OID + ".4.1.1.3";
                            retvalue[1] = INFRA_OID + ".4.1.1.2";
                            return retvalue;
                        }
                        else
                        {
                            throw new Exception("Unsupported Device Type: " + descr);
                        }
                    }


                case InfratecCategory.HUMIDITY:
                    if (descr.Contains(RMS_200_TH))
                    {
                        rms200 = true;
                        string[] rms200retvalue = new string[2];
                        rms200retvalue[0] = RMS_200_TH_HUM_SENSOR_ACTUAL_VALUE;
                        rms200retvalue[1] = RMS_200_TH_HUM_DESCR;
                        return rms200retvalue;
                    }
                    else
                    {
                        rms200 = false;
                        if (descr.Contains(RMS_200_IO))
                        {

                            throw new Exception("RMS200-IO doesnt support humidity sensors");
                        }
                        if (descr.Contains(RMS_EC) || descr.Contains(RMS_STANDARD) || descr.Contains(RMS_ADVANCED) || descr.Contains(RMS_300) || descr.Contains(RMS_310) || descr.Contains(RMS_320))
                        {
                            if (descr.Contains(RMS_320))
                            {
                                rms300 = true;
                            }
                            string[] retvalue = new string[2];
                            retvalue[0] = INFRA_OID + ".5.1.1.3";
                            retvalue[1] = INFRA_OID + ".5.1.1.2";
                            return retvalue;
                        }
                        else
                        {
                            throw new Exception("Unsupported Device Type: " + descr);
                        }
                    }


                // Digital input is the only category that an RMS200-IO supports. An RMS200-TH is
                // rejected after rms200 is set.
                case InfratecCategory.DIGITAL_INPUT:
                    if (descr.Contains(RMS_200_TH))
                    {
                        rms200 = true;
                        throw new Exception("RMS200-TH doesnt support digital input");


                    }
                    if (descr.Contains(RMS_200_IO))
                    {
                        string[] rms200retvalue = new string[2];
                        rms200retvalue[0] = RMS_200_IO_DIGITAL_INPUT;
                        rms200retvalue[1] = RMS_200_IO_DIGITAL_INPUT_DESCR;
                        return rms200retvalue;
                    }
                    else
                    {
                        rms200 = false;
                        if (descr.Contains(RMS_EC) || descr.Contains(RMS_STANDARD) || descr.Contains(RMS_ADVANCED) || descr.Contains(RMS_300) || descr.Contains(RMS_310) || descr.Contains(RMS_320))
                        {
                            if (descr.Contains(RMS_320))
                            {
                                rms300 = true;
                            }
                            string[] retvalue = new string[2];
                            retvalue[0] = INFRA_OID + ".2.1.1.3";
                            retvalue[1] = INFRA_OID + ".2.1.1.2";
                            return retvalue;
                        }
                        else
                        {
                            throw new Exception("Unsupported Device Type: " + descr);
                        }
                    }


                // Mains monitoring, UPS input and alert input share one shape. Both RMS200 models
                // are rejected, and the supported models get the prefix with suffixes .6.1.1,
                // .2.3.1 and .2.2.1 respectively.
                case InfratecCategory.MAINS_MONITORING:
                    if (descr.Contains(RMS_200_TH))
                    {
                        rms200 = true;
                        throw new Exception("RMS200-TH doesnt support Mains monitoring");

                    }
                    if (descr.Contains(RMS_200_IO))
                    {

                        throw new Exception("RMS200-IO doesnt support Mains monitoring");
                    }
                    else
                    {
                        rms200 = false;
                        if (descr.Contains(RMS_EC) || descr.Contains(RMS_STANDARD) || descr.Contains(RMS_ADVANCED) || descr.Contains(RMS_300) || descr.Contains(RMS_310) || descr.Contains(RMS_320))
                        {
                            // In this category and the two after it, rms300 follows a match on
                            // RMS300 rather than RMS320.
                            if (descr.Contains(RMS_300))
                            {
                                rms300 = true;
                            }
                            string[] retvalue = new string[2];
                            retvalue[0] = INFRA_OID + ".6.1.1.3";
                            retvalue[1] = INFRA_OID + ".6.1.1.2";
                            return retvalue;
                        }
                        else
                        {
                            throw new Exception("Unsupported Device Type: " + descr);
                        }
                    }


                case InfratecCategory.UPS_INPUT:
                    if (descr.Contains(RMS_200_TH))
                    {
                        rms200 = true;
                        throw new Exception("RMS200-TH doesnt support ups input");
                    }
                    if (descr.Contains(RMS_200_IO))
                    {

                        throw new Exception("RMS200-IO doesnt support ups input");
                    }
                    else
                    {
                        rms200 = false;
                        if (descr.Contains(RMS_EC) || descr.Contains(RMS_STANDARD) || descr.Contains(RMS_ADVANCED) || descr.Contains(RMS_300) || descr.Contains(RMS_310) || descr.Contains(RMS_320))
                        {
                            if (descr.Contains(RMS_300))
                            {
                                rms300 = true;
                            }
                            string[] retvalue = new string[2];
                            retvalue[0] = INFRA_OID + ".2.3.1.3";
                            retvalue[1] = INFRA_OID + ".2.3.1.2";
                            return retvalue;
                        }
                        else
                        {
                            throw new Exception("Unsupported Device Type: " + descr);
                        }

                    }

                case InfratecCategory.ALERT_INPUT:
                    if (descr.Contains(RMS_200_TH))
                    {
                        rms200 = true;
                        throw new Exception("RMS200-TH doesnt support alarm input");
                    }
                    if (descr.Contains(RMS_200_IO))
                    {

                        throw new Exception("RMS200-IO doesnt support alarm input");
                    }
                    else
                    {
                        rms200 = false;
                        if (descr.Contains(RMS_EC) || descr.Contains(RMS_STANDARD) || descr.Contains(RMS_ADVANCED) || descr.Contains(RMS_300) || descr.Contains(RMS_310) || descr.Contains(RMS_320))
                        {
                            if (descr.Contains(RMS_300))
                            {
                                rms300 = true;
                            }
                            string[] retvalue = new string[2];
                            retvalue[0] = INFRA_OID + ".2.2.1.3";
                            retvalue[1] = INFRA_OID + ".2.2.1.2";
                            return retvalue;
                        }
                        else
                        {
                            throw new Exception("Unsupported Device Type: " + descr);
                        }
                    }
                // Reached only for enum values that have no case here; every named case above
                // returns or throws.
                default:
                    throw new Exception("Unsupported Infratec category..");
            }
        }//getOIDbyDescription


        /// <summary>
        /// reads the object id of the device
        /// </summary>
        /// <param name="ipAddress">IP address of the device</param>
        private void setDevice(IPAddress ipAddress)
        {
            // Retrying is done by recursion. Each failure increments retries, sleeps one second
            // and calls setDevice again, until the counter equals RETRY_COUNT.
            try
            {
                QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP();
                // The returned sysObjectID string is stored unchanged and later used purely as a
                // text prefix.
                INFRA_OID = snmp.getSNMPValue(ipAddress, SYS_OBJ_0, community);
            }
            catch (Exception e)
            {
                this.retries += 1;
                // Equality test: the fifth failure resets the counter to 0 and rethrows with only
                // the last message.
                if (this.retries == RETRY_COUNT)
                {
                    this.retries = 0;
                    throw new Exception(e.Message);
                }
                else
                {
                    // This blocks the calling thread, which here is the constructor's thread.
                    Thread.Sleep(1000);
                    this.setDevice(ipAddress);
                }

            }
        }//setDevice

        /// <summary>
        /// Reflects the most recent getOIDbyDescription call, and is false before any call.
        /// </summary>
        public bool isRMS200()
        {
            return this.rms200;
        }

        /// <summary>
        /// Also reflects only the most recent getOIDbyDescription call.
        /// </summary>
        public bool isRMS300()
        {
            return this.rms300;
        }

        /// <summary>
        /// Constant 100, whatever model was detected.
        /// </summary>
        public int RMS200DividingFactor
        {
            get { return RMS_200_TH_DIVIDING_FACTOR; }
        }


        private void initList()
        {
            modelOID.Add(RMS_300, "30");
            modelOID.Add(RMS_310, "31");
            modelOID.Add(RMS_320, "32");
            modelOID.Add(RMS_EC, "10");
            modelOID.Add(RMS_STANDARD, "10");
            modelOID.Add(RMS_ADVANCED, "10");
        }

    }//Infratec

} //Common.Infratac
