/*
 * Checks the local machine's Windows private message queues against a maximum message count and
 * reports a state for each queue and for the whole check. execute reads the maxQueueCnt and
 * selectedQueue parameters and hands them, with a new Result, to getWindowsQueues. That method
 * enumerates the private queues, keeps those named in the selection (or all of them when "All" is
 * selected), marks each one ok or critical, and records its name, path and message count.
 * getRemoteData calls getRemoteWindowsQueues, which returns every private queue name mapped to its
 * path, after a leading "All" entry.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.WindowsPrivateQueueAgent
{

    [QuaneVex.DataTypes.Agents.Agent("WindowsPrivateQueueAgent", "7E7ABBAA-7C28-4617-929B-F4C2A4391953", false, Author = "Alex Example", Version = "1.0", CreateDate = "2.08.2023", Category = "Operating System")]
    public class WindowsPrivateQueueAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(WindowsPrivateQueueAgent));

        private WindowsPrivateQueueFuncs funcs = new WindowsPrivateQueueFuncs();

        public override Result execute()
        {
            // getWindowsQueues fills in and returns this same object, and the assignment at the
            // call replaces it.
            Result result = new Result("main", 100, base.Guid);

            // With the default of 0, any queue holding a message is critical: 1 message gives 1 >
            // 0, while an empty queue gives 0 > 0, which is false, so it stays ok.
            int maxQueueCnt = 0;

            try
            {
                // A missing or non-numeric value lands in the empty catch and leaves the limit at
                // 0.
                if (!base.isParameterEmpty("maxQueueCnt"))
                {
                    maxQueueCnt = Int32.Parse(base.Parameter["maxQueueCnt"]);
                }
            } catch (Exception) { }

            // When the parameter is missing, an empty string is passed on to the list parser.
            string selectedQueue = string.Empty;
            try
            {
                if (!isParameterEmpty("selectedQueue"))
                {
                    selectedQueue = base.Parameter["selectedQueue"];
                }
            }
            catch (Exception) { }

            try
            {
                // If enumerating or reading a queue throws, the whole check becomes critical and
                // gets an "unknownInitErr" value instead of per-queue data.
                result = funcs.getWindowsQueues(selectedQueue, maxQueueCnt, result);
            }
            catch (Exception ex)
            {
                log4.Error("-- Kentix Alarm Manager information was not available", ex);

                result.Message = "-- Kentix Alarm Manager information was not available";
                ResultValue unknownMessage = new ResultValue(ResultState.state_critical);
                result.addValue("unknownInitErr", unknownMessage);
                result.State = ResultState.state_critical;
            }

            // The summary value is added on both the success path and the exception path, and it
            // copies whatever overall state was reached.
            ResultValue sumValue = new ResultValue(result.State);
            result.addValue("summary", sumValue);

            log4.Debug("result json: " + result);

            return result;
        }


        public override RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData remoteData = new RemoteData();

            try
            {
                // If this throws, the exception message is set as the error, and finished is still
                // called on the returned data.
                Dictionary<string, string> funcResult = funcs.getRemoteWindowsQueues();
                foreach (KeyValuePair<string, string> item in funcResult)
                {
                    remoteData.addValue(item.Key, item.Value);
                }
            }
            catch (Exception e)
            {
                remoteData.setError(e.Message);
            }

            remoteData.finished();
            return remoteData;
        }
    }


    class WindowsPrivateQueueFuncs
    {
        StringBuilder oldAgentMessage = new StringBuilder();


        public Result getWindowsQueues(string selectedQueuesRaw, int maxQueueCnt, Result result)
        {

            oldAgentMessage.AppendLine("Windows Private Queue Check Overview");
            oldAgentMessage.AppendLine("--------------------------------------");

            // The measurement container must exist before setValue is called for each queue
            // further down.
            if (result.MeasurementValues == null)
                result.MeasurementValues = new MeasurementValues(100, MeasurementUnit.NotDefined);


            // Queue names are compared exactly, by QueueName, against the entries of this list.
            List<string> selectedQueues = Agents.Helpers.OCC.OCCRemoteListParser.parseRemoteList(selectedQueuesRaw);

            // "." addresses the local machine.
            System.Messaging.MessageQueue[] queueCollection = System.Messaging.MessageQueue.GetPrivateQueuesByMachine(".");

            int successCnt = 0;

            List<ResultValue> queues = new List<ResultValue>();

            foreach (System.Messaging.MessageQueue mq in queueCollection)
            {

                ResultValue curItem = null;
                // An "All" entry selects every queue, whatever other names are listed.
                if (selectedQueues.Contains(mq.QueueName) || selectedQueues.Contains("All"))
                {
                    // The comparison is strict. With a limit of 5, a queue with 5 messages is ok
                    // and one with 6 is critical.
                    if(mq.GetAllMessages().Length > maxQueueCnt)
                    {
                        curItem = new ResultValue(ResultState.state_critical);
                        oldAgentMessage.AppendLine("----ERROR: Queue " + mq.QueueName + " has to many messages!");
                    }
                    else
                    {
                        curItem = new ResultValue(ResultState.state_ok);
                        oldAgentMessage.AppendLine("----OK: Queue " + mq.QueueName + " has to many messages!");
                        successCnt++;
                    }


                    // Everything up to and including the first backslash is dropped, so
                    // "private$\orders" becomes "orders".
                    string tmpName = String.Copy(mq.QueueName);
                    if (tmpName.Contains('\\'))
                    {
                        tmpName = tmpName.Remove(0, tmpName.IndexOf('\\') + 1);
                    }

                    // Only the text after the last colon is kept, so "x:y:z" becomes "z".
                    string foundPath = String.Copy(mq.Path);
                    if (foundPath.Contains(':'))
                    {
                        foundPath = foundPath.Remove(0, foundPath.LastIndexOf(':') + 1);
                    }

                    // The messages are read a second time here to get the count that is reported.
                    int currentMessages = mq.GetAllMessages().Length;

                    // The measurement is keyed by the shortened name, which matches the "name"
                    // value of the item.
                    result.MeasurementValues.setValue(tmpName, currentMessages);

                    curItem.addValue("name", tmpName);
                    curItem.addValue("path", foundPath);
                    curItem.addValue("messages", currentMessages);


                    oldAgentMessage.AppendLine("----Queue: Name " + tmpName);
                    oldAgentMessage.AppendLine("---------- Messages " + currentMessages.ToString());
                    oldAgentMessage.AppendLine("---------- Path " + foundPath);

                    queues.Add(curItem);
                }
            }


            // The group is ok only when every matched queue passed. For example, with 3 matched
            // queues and 2 ok, the group and the result are both critical and succCnt is 2.
            if (queues.Count > 0)
            {
                ResultValue queueOOVal = null;
                if (queues.Count == successCnt)
                {
                    queueOOVal = new ResultValue(ResultState.state_ok);
                }
                else
                {
                    queueOOVal = new ResultValue(ResultState.state_critical);
                    result.State = ResultState.state_critical;
                }

                queues.ForEach(item =>
                {
                    queueOOVal.addValue("item", item);
                });
                queueOOVal.addValue("succCnt", successCnt);
                result.addValue("queues", queueOOVal);
            }
            else
            {
                
                // This branch runs when no private queue matched the selection, or when there are
                // no queues at all, and either case counts as critical.
                ResultValue noQueueFoundVal = new ResultValue(ResultState.state_critical);
                result.addValue("noQueueFound", noQueueFoundVal);
                result.State = ResultState.state_critical;
            }
            

            return result;
        }

        public Dictionary<string, string> getRemoteWindowsQueues()
        {
            // "All" goes in first. Because Dictionary.Add throws on a duplicate key, a queue whose
            // name is "All" would make this method throw, and getRemoteData would then report the
            // error.
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "All", "All" }
            };
            System.Messaging.MessageQueue[] queueCollection = System.Messaging.MessageQueue.GetPrivateQueuesByMachine(".");

            foreach (System.Messaging.MessageQueue mq in queueCollection)
            {
                data.Add(mq.QueueName, mq.Path);
            }

            return data;
        }
    }
}
