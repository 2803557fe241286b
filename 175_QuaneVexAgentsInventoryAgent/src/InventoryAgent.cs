/*
 * Runs the inventory check as an agent and offers a way to reset it. execute opens a SensorDB for
 * this agent and picks the ignored categories from the ignoredCategories parameter or a default.
 * It then passes the result to InventoryFuncs.getInventoryCheck, which fills it in. getRemoteData
 * clears the stored diff, so later runs only report a changeset file written after the reset. Both
 * entry points share one InventoryFuncs instance and assign a new SensorDB to db on each call.
 */
using System;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers.Sensor;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.OCC;
using log4net;

using QuaneVex.Utilities;

namespace QuaneVex.Agents.InventoryAgent
{
    [Agent("InventoryAgent", "B3206382-C7BA-47B9-ADA2-6FA7CFF06A5F", true,
           Author = "Alex Example",
           Version = "6.0.0.0",
           CreateDate = "09.08.2018",
           Category = "Operating System"
    )]
    public class InventoryAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(InventoryAgent));

        InventoryFuncs funcs = new InventoryFuncs();
        private SensorDB db;

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            try
            {
                db = new SensorDB(this.GetType().Name, Guid);

                // getInventoryCheck appends SYSTEM and MACHINE in any case, so a supplied
                // parameter can add ignored categories but can never remove those two.
                string ignoredCategoriesRAW = "SYSTEM|,|MACHINE";
                if (!isParameterEmpty("ignoredCategories"))
                {
                    ignoredCategoriesRAW = Parameter["ignoredCategories"];
                }

                result = funcs.getInventoryCheck(ignoredCategoriesRAW, db, result);
            }
            catch (Exception e)
            {
                // This catches failures that escape getInventoryCheck, such as opening the
                // SensorDB or parsing a stored diffDate. The message is replaced and the state is
                // forced to Critical.
                log4.Debug("InventoryAgent, unknown init error", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                result.Message = "--ERROR: An unknown error occured during the initalisation of our Inventory check";
            }
            result.addValue("summary", new ResultValue(result.State));

            log4.Debug("InvenJSON: " + result.ToString());

            return result;
        }

        /// <summary>
        /// The information argument is not read, so every call resets. A failure is reported
        /// through remoteData instead of being thrown.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();

            try
            {
                db = new SensorDB(this.GetType().Name, Guid);
                funcs.resetInventoryData(db);
            }
            catch (Exception e)
            {
                log4.Debug("InventoryAgent, reset data", e);
                remoteData.setError("Error resetting inventory data");
            }

            return remoteData;
        }
    }


}
