/*
 * Reads the LUN table of a NAS by SNMP walk and turns each row into a LUNObject. getLunStatus
 * reads the older vendor tree and getLunStatusQTS reads the QTS tree. Both follow the same steps:
 * they switch off empty-table retries on the shared SNMP client, walk the table, wait 25 seconds
 * and walk once more if it came back empty, then map columns by fixed positions. Errors are logged
 * at debug level and produce an empty or partial list rather than an exception.
 */
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Security;
using System;
using System.Collections.Generic;
using log4net;
using System.Diagnostics;
using System.Threading;
using QuaneVex.Agents.Helpers.Windows;
using System.Collections.Concurrent;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.GenericNASHealthAgent
{
    public class LunHelper
    {
        //OIDs
        private const string LUN_TABLE = ".1.3.6.1.4.1.24681.1.4.1.1.2.1.10.2";
        /// <summary>
        /// Column constants are 1-based, while the walked array is 0-based, so the code subtracts
        /// 1. For example, LUN_NAME 6 is read from table[i, 5].
        /// </summary>
        private const int LUN_ID = 2;
        private const int LUN_CAPACITY = 3;
        private const int LUN_USED_PERCENT = 4; //LUN_FLAG
        private const int LUN_STATE = 5;
        private const int LUN_NAME = 6;
        private const int LUN_BACKUP_STATE = 7; //LUN_RAIDTYPE
        private const int LUN_IS_MAPPED = 8;

        private const string LUN_TABLE_QTS = ".1.3.6.1.4.1.55062.1.10.20";
        private const int LUN_TABLE_ID_QTS = 2;
        private const int LUN_TABLE_CAPACITY_QTS = 3;
        private const int LUN_TABLE_USED_PERCENT_QTS = 4; //LUN_FLAG
        private const int LUN_TABLE_STATE_QTS = 5;
        private const int LUN_TABLE_NAME_QTS = 6;
        private const int LUN_TABLE_BACKUP_STATE_QTS = 7; //LUN_RAIDTYPE
        private const int LUN_TABLE_IS_MAPPED_QTS = 8;

        private static readonly ILog log = LogManager.GetLogger(typeof(GenericNASHealthAgent));

        /// <summary>
        /// Needs qnapSNMP.snmp to be set, which Initialize does. A null client throws inside the
        /// try, and the method returns an empty list.
        /// </summary>
        public List<LUNObject> getLunStatus(QnapSNMP qnapSNMP)
        {
            List<LUNObject> list = new List<LUNObject>();
            try
            {
                //Important for some devices!
                qnapSNMP.snmp.RetryOnEmptyTableResult = false;
                // This change persists on the shared client, so later table walks through the same
                // QnapSNMP also skip the retry on an empty result.
                Variable[,] table = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, LUN_TABLE, qnapSNMP.Community, 1, 8);

                int max = table.GetLength(0);
				
				// A second walk is made only when the first returns no rows. This can stall the
				// caller for 25 seconds plus the walk time.
				if (max == 0)
                {	
					//Because of lazy qnap cpu
					System.Threading.Thread.Sleep(25 * 1000);
					table = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, LUN_TABLE, qnapSNMP.Community, 1, 8);
                    max = table.GetLength(0);
                }
				
                for (int i = 0; i < max; i++)
                {
                    LUNObject lObj = new LUNObject();

                    string flag = table[i, LUN_STATE - 1].Data.ToString();

                    // Column index 1 is LUN_ID (2) minus one.
                    lObj.Id = table[i, 1].Data.ToString();

                    // int.Parse throws on non-numeric text. That exits the loop into the outer
                    // catch, which keeps only the rows already added.
                    int capacityPerc = int.Parse(table[i, LUN_USED_PERCENT - 1].Data.ToString());
                    lObj.UsedPercent = 100 - capacityPerc;

                    lObj.Description = table[i, LUN_NAME - 1].Data.ToString();
                    lObj.BackupState= table[i, LUN_BACKUP_STATE - 1].Data.ToString();
                    lObj.Mapped = table[i, LUN_IS_MAPPED - 1].Data.ToString();

                    // Only the capacity read has its own catch, so a missing capacity cell does
                    // not drop the row.
                    try
                    {
                        lObj.Capacity = table[i, LUN_CAPACITY - 1].Data.ToString();
                    }
                    catch
                    {
                        //mbit-files do not support this OIDs just use lunspace/percent
                        log.Debug("No capacity available. Using percent only. ");
                        lObj.Capacity = "-1";
                    }

                    list.Add(lObj);
                }
            }
            catch (Exception ex)
            {
                // The caller cannot tell a failure from a device with no LUNs; both return an
                // empty list.
                log.Debug("No lun info available, snmp exception, it's ok ", ex);
            }

            return list;
        }

        /// <summary>
        /// Same steps as getLunStatus, but against the QTS table with its own column constants.
        /// </summary>
        public List<LUNObject> getLunStatusQTS(QnapSNMP qnapSNMP)
        {
            List<LUNObject> list = new List<LUNObject>();
            try
            {
                //Important for some devices!
                qnapSNMP.snmp.RetryOnEmptyTableResult = false;
                Variable[,] table = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, LUN_TABLE_QTS, qnapSNMP.Community, 1, 8); 

                int max = table.GetLength(0);

                if (max == 0)
                {
                    System.Threading.Thread.Sleep(25 * 1000);
                    table = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, LUN_TABLE_QTS, qnapSNMP.Community, 1, 8);
                    max = table.GetLength(0);
                }

                for (int i = 0; i < max; i++)
                {
                    LUNObject lObj = new LUNObject();

                    string flag = table[i, LUN_TABLE_STATE_QTS - 1].Data.ToString();

                    lObj.Id = table[i, 1].Data.ToString();

                    int capacityPerc = int.Parse(table[i, LUN_TABLE_USED_PERCENT_QTS - 1].Data.ToString());
                    lObj.UsedPercent = 100 - capacityPerc;

                    lObj.Description = table[i, LUN_TABLE_NAME_QTS - 1].Data.ToString();
                    lObj.BackupState = table[i, LUN_TABLE_BACKUP_STATE_QTS - 1].Data.ToString();
                    lObj.Mapped = table[i, LUN_TABLE_IS_MAPPED_QTS - 1].Data.ToString();

                    try
                    {
                        lObj.Capacity = table[i, LUN_TABLE_CAPACITY_QTS - 1].Data.ToString();
                    }
                    catch
                    {
                        //mbit-files do not support this OIDs just use lunspace/percent
                        log.Debug("No capacity available. Using percent only. ");
                        lObj.Capacity = "-1";
                    }

                    list.Add(lObj);
                }
            }
            catch (Exception ex)
            {
                log.Debug("No lun info available, snmp exception, it's ok ", ex);
            }

            return list;
        }
    }
}
