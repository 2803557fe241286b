using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using QuaneVex.Agents.IpmiQueryAgent;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The IPMI query agent's reading of the tool's sensor table.</summary>
    public class IpmiQueryAgentTests
    {
        [Fact]
        public void Fractional_readings_keep_their_value_under_a_dot_culture()
        {
            const string output =
                "ID | SDRType | Type            |SNum| Name             |Status| Reading\n" +
                "0031 | Full  | Temperature     | 30 | CPU1 Temp        | OK   | 45.50 degrees C\n" +
                "0032 | Full  | Voltage         | 31 | 12V              | OK   | 12.10 Volts\n";
            var funcsType = typeof(IpmiQueryAgent).Assembly.GetType("QuaneVex.Agents.IpmiQueryAgent.IpmiQueryFuncs");
            var funcs = Activator.CreateInstance(funcsType, true);
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                var sensors = (Dictionary<string, IPMISensor>)funcsType.GetMethod("parseSensorDataFromRawResult").Invoke(funcs, new object[] { output });

                Assert.Equal(45.5, sensors["30|-|CPU1 Temp"].MeasurementData.Key);
                Assert.Equal(12.1, sensors["31|-|12V"].MeasurementData.Key);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
