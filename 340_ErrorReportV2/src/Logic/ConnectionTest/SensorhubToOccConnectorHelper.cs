/*
 * Declares an empty helper class in the connection-test namespace; it has no members.
 */
using log4net;
using System.Net.Http;
using Newtonsoft.Json;

namespace ErrorReportV2.Logic.ConnectionTest
{
    class SensorhubToOccConnectorHelper
    {
    }
}
