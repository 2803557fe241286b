/*
 * Checks a Windows performance counter against a condition and writes the outcome into a Result.
 * getPerformanceCounterInfo validates category, counter and instances, then samples through
 * getPerformanceResults, which adds each reading to monitoredValueDict and counts samples in
 * countChecks. createResult then puts each average in front of the condition and evaluates it with
 * RpnParser. Without averaging, one sample is taken and judged in the same call. With averaging,
 * the first call only starts a ten-second timer that samples in the background, and each later
 * call stops it, judges the averages, clears them and restarts it.
 */
using System;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Generics;
using System.Collections.Generic;
using log4net;
using System.Linq;
using System.Diagnostics;
using System.Text;
using QuaneVex.DataTypes.Agents;
using System.Timers;
using System.Threading;

namespace QuaneVex.Agents.PerformanceCounterAgent
{
    class PerformanceCounterAgentFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PerformanceCounterAgent));
        /// <summary>
        /// Holds the readable report for one call. It is recreated at the start of
        /// getPerformanceCounterInfo, createResult appends to it, and it becomes result.Message at
        /// the end.
        /// </summary>
        StringBuilder oldMessageBuilder;

        /// <summary>
        /// Each instance sampled costs this much sleep, so three instances take about three seconds
        /// per sample.
        /// </summary>
        const int WAIT_FOR_COUNTER = 1000; // is necessary MS between start and stop of counter to deliver a right value
        /// <summary>
        /// Number of samples summed into monitoredValueDict since the last evaluation. It is the
        /// divisor for every average and is reset to 0 after results are produced.
        /// </summary>
        int countChecks;
        /// <summary>
        /// Created on the first averaging call and kept afterwards. Whether it exists decides if a
        /// call starts monitoring or evaluates it.
        /// </summary>
        System.Timers.Timer timerTask;
        /// <summary>
        /// True when this call should evaluate the samples and then restart sampling; false on the
        /// call that only starts the timer.
        /// </summary>
        bool doResults;
        /// <summary>
        /// Shared by the timer tick and the Stop in an evaluating call, so a Stop waits until a
        /// sample in progress has been written.
        /// </summary>
        readonly object sampleLock = new object();

        /**
         * Saves all permanent Counter data and initiates the start of the performance counter information acquisition.
         */
        public Result getPerformanceCounterInfo(Result result, string categoryName, string counterName, string instanceNames, string condition, bool useAverage)
        {
            // A fresh builder per call keeps the report to this call's lines only.
            oldMessageBuilder = new StringBuilder();

            // Stored in fields because getPerformanceResults, including its runs from the timer,
            // reads them from there rather than from the parameters.
            this.categoryName = categoryName;
            this.counterName = counterName;
            // Becomes false when a sample taken during this call fails.
            bool getPerformanceCheckOkay = true;

            oldMessageBuilder.AppendLine("PerformanceCounter Overview");
            oldMessageBuilder.AppendLine("----------------------------------------");

            try
            {
                // Values are published as counts: one value per instance, or a single "Value", is
                // set later.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);
                bool validCategory = false;
                bool validCounter = false;

                // Category/Counter exists
                try
                {
                    // Any throw from the existence check counts as a missing category.
                    validCategory = categoryExists(categoryName);
                }
                catch (System.Exception ex)
                {
                    validCategory = false;
                    log4.Debug("EX: Category " + categoryName + " does NOT exist", ex);
                }

                try
                {
                    validCounter = counterExists(categoryName, counterName);
                }
                catch (System.Exception ex)
                {
                    validCounter = false;
                    log4.Debug("EX: Counter " + categoryName + "->" + counterName + " does NOT exist", ex);
                }

                // Only the first failure is reported: when the category is missing, the counter
                // result is not looked at.
                if (!validCategory)
                {
                    oldMessageBuilder.AppendLine("--ERROR: Selected category does not exist");

                    result.addValue("wrongCat", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
                else if (!validCounter)
                {
                    oldMessageBuilder.AppendLine("--ERROR: Selected counter does not exist");

                    result.addValue("wrongCounter", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }


                // No errors occured: instance != given, do it now
                if (result.State == ResultState.Ok)
                {
                    // correcly split up the instance arguments
                    if (instances.Count > 0)
                    {
                        // Clearing keeps instances from the previous call out of this one; the
                        // field is then refilled or replaced.
                        instances.Clear();
                    }
                    if (!string.IsNullOrEmpty(instanceNames))
                    {
                        // Several instances arrive joined by "|,|": "A|,|B" becomes ["A", "B"].
                        // Without that separator the whole text is one instance.
                        if (instanceNames.Contains("|,|"))
                        {
                            instances = instanceNames.Split(new string[] { "|,|" }, StringSplitOptions.None).ToList();
                        }
                        else
                        {
                            instances.Add(instanceNames);
                        }

                        // Check if instances are okay, otherwise error
                        if (!allInstancesExists(categoryName))
                        {
                            oldMessageBuilder.AppendLine("--ERROR: At least one chosen instance does not exist (anymore)");

                            result.addValue("badInstance", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                        }

                    }

                    // As we realised there are no non-existing instances or category combination, we can now take our time

                    if (result.State == ResultState.Ok)
                    {
                        if (useAverage)
                        {

                            // No timer yet means this is the first averaging call: it starts
                            // background sampling and produces no averages.
                            if (timerTask == null)
                            {
                                // Interval in milliseconds: a sample every ten seconds, each
                                // lasting about one second per instance.
                                timerTask = new System.Timers.Timer(1000 * 10);

                                timerTask.Elapsed += (object sender, ElapsedEventArgs e) =>
                                {
                                    lock (sampleLock)
                                    {
                                        // A tick already queued could still arrive after Stop;
                                        // checking Enabled inside the lock makes it skip sampling
                                        // once the timer is stopped.
                                        if (timerTask.Enabled)
                                        {
                                            getPerformanceCheckOkay = this.getPerformanceResults();
                                        }
                                    }
                                };

                                try
                                {
                                    // Hit it and e.g. after 10 seconds, the timer triggers and so reads the performance information
                                    timerTask.Start();
                                    oldMessageBuilder.AppendLine("Monitoring  started");

                                    // No evaluation on this call, and the reset block at the end
                                    // leaves the timer running.
                                    doResults = false;
                                    result.addValue("monStarted", new ResultValue(ResultState.Ok));
                                }
                                catch (System.Exception e)
                                {
                                    log4.Debug("PerfCount start timer", e);
                                }


                            }
                            else
                            {
                                // A later averaging call: the lock waits out any sample in
                                // progress, so the dictionary does not change while it is read
                                // below.
                                lock (sampleLock)
                                {
                                    timerTask.Stop();
                                }
                                doResults = true;
                            }
                        }
                        else
                        {
                            // Immediate mode takes one primed sample, so countChecks is 1 and each
                            // average equals that single reading.
                            getPerformanceCheckOkay = this.getPerformanceResults();
                            doResults = true;
                        }
                    }
                }
            }


            /* Timer and performance thingy */
            catch (Exception e)
            {
                // Any unexpected throw during validation or sampling marks the whole check
                // Critical.
                result.State = ResultState.Critical;

                log4.Debug("PerfCount start timer, get Results", e);
                oldMessageBuilder.AppendLine("An unknown error occured during the initialisation of our performance counter check");

                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // Something weird was happening
            if (!getPerformanceCheckOkay)
            {
                // A failed sample makes the check Critical even though the earlier validation
                // passed.
                result.State = ResultState.Critical;
                oldMessageBuilder.Append("Something went wrong while getting the performance information.");

                result.addValue("checkSelection", new ResultValue(ResultState.Critical));
            }


            // if result hasn't an error state yet due to wrong values and the isn't any error yet
            if (result.State != ResultState.Critical && doResults)
            {
                // Evaluation needs both a state that is not Critical and a call meant to produce
                // results.
                try
                {
                    ResultValue condValue = new ResultValue(ResultState.Ok);
                    condValue.addValue("condition", condition);
                    condValue.addValue("category", this.categoryName);
                    condValue.addValue("counter", this.counterName);

                    // Records the condition, category and counter as an Ok value ahead of the
                    // per-instance results.
                    result.addValue("infoHeader", condValue);
                    oldMessageBuilder.AppendLine("Counter: " + this.categoryName + "->" + this.counterName);
                    oldMessageBuilder.AppendLine("Condition: \"" + condition + "\"");
                    oldMessageBuilder.AppendLine("");

                    List<ResultValue> perfObjList = new List<ResultValue>();
                    // createResult increments this through ref for each item whose condition
                    // holds.
                    int succCnt = 0; // counts the sucessful performance objects

                    // Instances given
                    if (!string.IsNullOrEmpty(instanceNames))
                    {
                        oldMessageBuilder.AppendLine("Instances:");
                        oldMessageBuilder.AppendLine("----------------------------");

                        log4.Debug("# of Elements in monitoredValueDict " + monitoredValueDict.Count + ":");

                        foreach (var kvp in monitoredValueDict)
                        {
                            log4.Debug(kvp.Key + ": " + kvp.Value);


                            // Averages the summed readings: samples 10, 20 and 33 with countChecks
                            // 3 give 63 / 3 = 21.0, rounded to one decimal.
                            double experiencedPerformanceValue = Math.Round(kvp.Value / (double)countChecks, 1);
                            // createResult returns the same Result it was given, after adding
                            // items, state and report lines.
                            result = this.createResult(condition, this.categoryName, this.counterName
                                                            , experiencedPerformanceValue, ref succCnt, perfObjList, result, kvp.Key);


                            // Each instance becomes its own measurement, keyed by the instance
                            // name.
                            result.MeasurementValues.setValue(kvp.Key, experiencedPerformanceValue);
                        }
                        // Reset all instance/values
                        if (monitoredValueDict.Count > 0)
                        {
                            log4.Debug("Resetting results (instanced version)");
                            monitoredValueDict.Clear();
                        }
                    }
                    else
                    {

                        // Non-instanced readings sit under the fixed key SE_DEFAULT_INSTANCE. If
                        // no sample was taken, the key is absent and the KeyNotFoundException
                        // handler below reports a changed selection.
                        double experiencedPerformanceValue = Math.Round(monitoredValueDict["SE_DEFAULT_INSTANCE"] / (double)countChecks, 1);

                        result = this.createResult(condition, this.categoryName, this.counterName
                                            , experiencedPerformanceValue, ref succCnt, perfObjList, result);

                        result.MeasurementValues.setValue("Value", experiencedPerformanceValue);
                        // reset 
                        if (monitoredValueDict.Count > 0)
                        {
                            log4.Debug("Resetting results (not instanced version)");
                            monitoredValueDict.Clear();
                        }
                    }

                    // Overall value for the performance overview: okay only if every instance met the condition
                    if (perfObjList.Count > 0)
                    {
                        ResultValue perfOOValue = null;
                        // With three items and succCnt 2 this test fails, and the overall value is
                        // Critical.
                        if (perfObjList.Count == succCnt)
                        {
                            perfOOValue = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            perfOOValue = new ResultValue(ResultState.Critical);
                        }

                        // Every item is added under the same key, items, after the success count.
                        perfOOValue.addValue("succCnt", succCnt);

                        perfObjList.ForEach((ResultValue items) =>
                        {
                            perfOOValue.addValue("items", items);
                        });

                        result.addValue("performanceValue", perfOOValue);
                    }

                }
                catch (KeyNotFoundException e)
                {
                    // Reached when an expected key is missing, e.g. on an averaging call without
                    // instances when no sample has completed.
                    log4.Debug("Selection changed! " + e.Message, e);
                    oldMessageBuilder.AppendLine("Selection of instances has changed");

                    result.State = ResultState.Critical;

                    result.addValue("createResultErr", new ResultValue(ResultState.Critical));
                }
                catch (Exception e)
                {
                    log4.Debug("Error while writing result: " + e.Message, e);
                    oldMessageBuilder.AppendLine("Error while writing result");

                    result.State = ResultState.Critical;

                    result.addValue("createResultErr", new ResultValue(ResultState.Critical));
                }
            }

            // Resetting our hot objects
            try
            {
                log4.Debug("Reset Counter");
                // start timer and change boolean and clearlist etc 
                if (doResults)
                {
                    // When no timer exists, as in immediate mode when averaging was never used,
                    // only countChecks is reset.
                    if (timerTask != null)
                    {
                        timerTask.Start();

                        monitoredValueDict = new Dictionary<string, double>();
                        log4.Debug("in reset");
                    }
                    else
                    {
                        log4.Debug("timer null");
                    }


                    countChecks = 0;
                }
                else
                {
                    log4.Debug("doResults false");
                }
            }
            catch (System.Exception)
            {

            }

            // The report built over all the steps becomes the message, whatever the final state.
            result.Message = oldMessageBuilder.ToString();
            return result;
        }

        #region conditions
        /**
         * Checks if the performance counter exists.
         * Prevents also null/undefined/"" objects
         */
        private bool counterExists(string category, string counter)
        {
            bool exists = false;
            try
            {
                // CounterExists takes the counter name first, then the category; any throw is
                // turned into false.
                exists = PerformanceCounterCategory.CounterExists(counter, category);
            }
            catch
            {
                exists = false;
            }

            return exists;
        }

        /**
         * Checks if the category actually exists. 
         */
        private bool categoryExists(string category)
        {
            // Unlike counterExists, this lets exceptions through; the caller catches them.
            return PerformanceCounterCategory.Exists(category);
        }

        /**
         * Does the opposite, checks if there is an instance chosen, but no category,
         * or rather in another category.
         */
        private bool allInstancesExists(string category)
        {
            // Starts true, so an empty selection passes. One missing name flips it to false, and a
            // failure reading the category also counts as missing.
            bool exists = true;
            try
            {
                PerformanceCounterCategory counterCategory
                    = new PerformanceCounterCategory(category);

                // This local list of live names hides the field; this.instances is the chosen
                // selection.
                List<string> instances
                    = new List<string>(counterCategory.GetInstanceNames());
                foreach (var instance in this.instances)
                {
                    if (!instances.Contains(instance))
                    {
                        exists = false;
                    }
                }
                
            }
            catch (Exception)
            {
                exists = false;
            }

            return exists;
        }
        #endregion

        /**
        * Gets the performance counter (average).
        */
        private bool getPerformanceResults()
        {
            try
            {
                // start/stop or so of counter need a break
                if (instances.Count > 0)
                {
                    // Go through all possible instances
                    foreach (var instance in instances)
                    {
                        // Each instance gets its own counter, which is disposed after its two
                        // reads.
                        using (PerformanceCounter counter = new PerformanceCounter(categoryName, counterName, instance))
                        {


                            //first chance: press the button
                            counter.NextValue();

                            //wait a little (backend needs time)
                            Thread.Sleep(WAIT_FOR_COUNTER);

                            // 2nd chance: read the button
                            if (monitoredValueDict.ContainsKey(instance))
                            {
                                // Readings are summed, not stored, so the caller divides by
                                // countChecks to get the average.
                                monitoredValueDict[instance] += counter.NextValue();
                            }
                            else
                            {
                                monitoredValueDict.Add(instance, counter.NextValue());
                            }
                        }
                    }
                }
                else
                {
                    using (PerformanceCounter counter = new PerformanceCounter(categoryName, counterName))
                    {



                        //first chance: press the button
                        try
                        {
                            // If the first read throws, for example because the category needs an
                            // instance, false is returned and no sample is counted.
                            counter.NextValue();
                        }
                        catch (System.Exception ex)
                        {
                            log4.Debug("You really should enter a valid instance for this category & counter combination. ", ex);
                            return false;
                        }

                        //wait a little (backend needs time)
                        Thread.Sleep(WAIT_FOR_COUNTER);

                        // 2nd chance: read the button
                        if (monitoredValueDict.ContainsKey("SE_DEFAULT_INSTANCE"))
                        {
                            // SE_DEFAULT_INSTANCE is the key the evaluating code reads back for
                            // the average when there are no instances.
                            monitoredValueDict["SE_DEFAULT_INSTANCE"] += counter.NextValue();
                        }
                        else
                        {
                            monitoredValueDict.Add("SE_DEFAULT_INSTANCE", counter.NextValue());
                        }
                    }
                }


                // + 1 condition check done
                countChecks++;
                // countChecks rises once per call, not per instance, so every instance shares the
                // same divisor.
                return true;
            }
            // if it has various errors (e.g. instance dictionary),
            // fill the default value with 0 and don't mind if that fails as well
            catch (Exception e)
            {

                log4.Error("PerfCounter, getting PerfResults..failed", e);

                try
                {
                    // A failed sample still counts: a zero reading and one more check keep the
                    // divisor in step with the sums, and false is returned either way.
                    if (monitoredValueDict.ContainsKey("SE_DEFAULT_INSTANCE"))
                    {
                        monitoredValueDict["SE_DEFAULT_INSTANCE"] += 0;
                    }
                    else
                    {
                        monitoredValueDict.Add("SE_DEFAULT_INSTANCE", 0);
                    }

                    // + 1 condition check done
                    countChecks++;
                }
                catch
                {
                    return false;
                }
                return false;
            }


        }

        /**
         * Creates a performance-value object.
         */
        private Result createResult(string condition, string categoryName, string counterName
            , double performanceValue, ref int succCnt, List<ResultValue> perfObjList, Result result, string instance = null)
        {
            try
            {
                bool conditionValidity = false;
                // The formatted value goes in front of the condition: value 21.0 with condition
                // "<50" gives "21.00<50". In a culture with a comma decimal separator it gives
                // "21,00<50", which RpnParser turns back into a point.
                string mathCondition = performanceValue.ToString("F") + condition;
                RpnParser parser = null;

                // read condition
                try
                {
                    parser = new RpnParser(mathCondition);
                    // Convert.ToBoolean turns the evaluated object into the pass or fail flag; a
                    // value it cannot convert throws and is handled as a parse error.
                    conditionValidity = Convert.ToBoolean(parser.getConditionValue());
                }
                catch (Exception ex)
                {
                    log4.Debug("--Error reading condition: " + ex.Message, ex);

                    result.State = ResultState.Critical;
                    ResultValue rpnParsingErr = new ResultValue(ResultState.Critical);
                    result.addValue("rpnParsingErr", rpnParsingErr);
                }

                // A non-empty error message means the expression could not be parsed, so no item
                // is recorded for this value.
                if (string.IsNullOrEmpty(parser.getErrorMessage()))
                {
                    ResultValue perfObj = null;

                    if (conditionValidity)
                    {
                        perfObj = new ResultValue(ResultState.Ok);
                        oldMessageBuilder.Append("--OK: ");

                        // Counts passing items for the all-passed test in the caller.
                        ++succCnt;
                    }
                    else
                    {
                        perfObj = new ResultValue(ResultState.Critical);
                        // A single failing item makes the overall check Critical.
                        result.State = ResultState.Critical;
                        oldMessageBuilder.Append("--Error: ");
                    }

                    if (string.IsNullOrEmpty(instance))
                    {
                        oldMessageBuilder.AppendLine(performanceValue.ToString("F"));
                    }
                    else
                    {
                        oldMessageBuilder.AppendLine(instance + ": " + performanceValue.ToString("F"));
                        perfObj.addValue("instance", instance);
                    }


                    perfObj.addValue("value", performanceValue.ToString("F"));
                    // The full expression is stored, so the item shows the exact text that was
                    // judged.
                    perfObj.addValue("condition", mathCondition);
                    
                    perfObjList.Add(perfObj);
                }
                else
                {
                    log4.Debug("--Error creating result: " + parser.getErrorMessage());

                    result.State = ResultState.Critical;
                    ResultValue invalidCondition = new ResultValue(ResultState.Critical);
                    invalidCondition.addValue("invalidCondition", condition);

                    oldMessageBuilder.AppendLine("Could not read condition: " + condition);

                    result.addValue("createResultErr", invalidCondition);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("--Error creating result: " + ex.Message, ex);
                oldMessageBuilder.AppendLine("Error while writing result.");

                result.State = ResultState.Critical;
                ResultValue unknownResult = new ResultValue(ResultState.Critical);
                result.addValue("createResultErr", unknownResult);
            }

            return result;

        }

        /**
         * Gets all categories of the performance counter and sorts them by name.
         */
        public List<PerformanceCounterCategory> getCategories()
        {
            List<PerformanceCounterCategory> list = null;

            try
            {
                // Sorted by name; any failure returns null instead of a list.
                list = PerformanceCounterCategory.GetCategories().OrderBy(x => x.CategoryName).ToList();
            }
            catch
            {
                list = null;
            }

            return list;

        }

        /**
         * Gets all counter to a given category and sorts them by name.
         */
        public List<PerformanceCounter> getCounters(string categoryName)
        {
            // First throws if no category has that exact name; the agent catches this in
            // getRemoteData.
            PerformanceCounterCategory category =
                    PerformanceCounterCategory.GetCategories().First(c => c.CategoryName == categoryName);
            PerformanceCounter[] counters = null;
            string[] instanceNames = category.GetInstanceNames();

            // Each pass replaces counters, so for a category with instances the list comes from
            // the last instance name. A category without instances is asked for its counters
            // directly.
            if (instanceNames.Length > 0)
            {
                foreach (string instanceName in instanceNames)
                {
                    counters = category.GetCounters(instanceName);
                }
            }
            else
            {
                counters = category.GetCounters();
            }

            return counters.OrderBy(x => x.CounterName).ToList();
        }

        /**
         * Gets all instance-names.
         */
        public List<string> getInstances(string categoryName)
        {
            PerformanceCounterCategory category =
                    PerformanceCounterCategory.GetCategories().First(c => c.CategoryName == categoryName);

            // The category's current instance names, in the order the category returns them.
            return category.GetInstanceNames().ToList();
        }

        // Permanent variables
        // PerfInformation
        string categoryName = string.Empty;
        string counterName = string.Empty;
        /// <summary>
        /// The chosen instance names; when empty, the counter is read without an instance.
        /// </summary>
        List<string> instances = new List<string>();
        /// <summary>
        /// Running sum of readings per instance name, or under SE_DEFAULT_INSTANCE when there are
        /// no instances; cleared or replaced after each evaluation.
        /// </summary>
        Dictionary<string, double> monitoredValueDict = new Dictionary<string, double>();
    }
}
