/*
 * Reads Windows "Network Interface" performance counters. getInstanceNames lists the adapters,
 * initMeasurement binds one counter name to one adapter, and getNextValue samples it.
 * initMeasurement must therefore run before getNextValue.
 */
using System;
using System.Diagnostics;

namespace QuaneVex.Agent.Common.NetworkMeasurement
{
    public class NetworkMeasurement
    {

        private const string PERF_CATEGORY = "Network Interface";
        private PerformanceCounter performance;

        public NetworkMeasurement() { }

        public static string[] getInstanceNames()
        {
            try
            {
                PerformanceCounterCategory pc = new PerformanceCounterCategory(PERF_CATEGORY);
                return pc.GetInstanceNames();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public void initMeasurement(string measureUnit, string instanceName)
        {
            try
            {
                // Creating the counter can throw for an unknown counter name or instance. The
                // failure is rethrown with only its message.
                performance = new PerformanceCounter(PERF_CATEGORY, measureUnit, instanceName);
            }
            catch (Exception e)
            {

                throw new Exception(e.Message);
            }
        }
        public long getNextValue()
        {
            try
            {
                long value;
                // The float sample is truncated toward zero, so 12.9 becomes 12. Without a prior
                // initMeasurement the counter is null, and the resulting exception is rethrown the
                // same way.
                value = (long)this.performance.NextValue();
                return value;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

    }
}
