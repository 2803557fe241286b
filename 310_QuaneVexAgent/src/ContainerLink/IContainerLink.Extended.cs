using Lextm.SharpSnmpLib.Messaging;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Interfaces.SyslogServer;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace QuaneVex.Agent.ContainerLink
{
    /// <summary>
    /// Host services that an agent plugin calls into: messaging, PowerShell, syslog, downloads,
    /// REST and signature checks.
    /// </summary>
    public interface IContainerLink : Interfaces.Container.IContainerLink
    {
        #region HTTP

        /// <summary>
        /// Sends a message using OCC protocol, uses protocol version V1.
        /// </summary>
        /// <param name="req">Request with message and URL</param>
        /// <returns>HTTP response</returns>
        string sendOCCMessage(HttpRequest req);

        /// <summary>
        /// Sends an HTTP message, common protocol version.
        /// </summary>
        /// <param name="req">Request with message and URL</param>
        /// <returns>HTTP response</returns>
        string sendHttpMessage(HttpRequest req);

        #endregion HTTP

        #region OCC

        /// <summary>
        /// Acknowledges that an OCC message was properly processed allowing us not to queue up the same OCC message again.
        /// </summary>
        /// <param name="messageId">MessageId</param>
        /// <param name="senderId">SenderId</param>
        /// <param name="remoteData">Decoded &amp; Decrypted RemoteData</param>
        void ackMessageProcessing(string messageId, string senderId, RemoteData remoteData);

        /// <summary>
        /// Sends a result to the monitoring server.
        /// </summary>
        /// <param name="result">Result to send</param>
        void sendResult(Result result);

        #endregion OCC

        #region PowerShell

        /// <summary>
        /// Kills all PowerShell processes of a given type.
        /// </summary>
        /// <param name="initArgs">Initial Arguments (to identify the docker parent shell)</param>
        /// <param name="type">Types of shells that will be killed (if the process is a child of the initial args)</param>
        /// <returns>TRUE if any have been killed</returns>
        bool KillPowerShell(PSInitArgs initArgs, ShellType type);

        /// <summary>
        /// Executes a PowerShell script bypassing the shell queue (BLOCKING).
        /// </summary>
        /// <param name="agentID">AgentID</param>
        /// <param name="scriptFile">Script file</param>
        /// <param name="scriptArgs">Argument as (Name, Value) Tuple</param>
        /// <param name="result">Current PSResult used for self reference</param>
        /// <returns>Filled PSResult (same object)</returns>
        /// <remarks>default is now V2</remarks>
        PSResult DirectPowerShell(string agentID, byte[] scriptFile, Dictionary<string, object> scriptArgs, PSResult result);

        /// <summary>
        /// Same as the overload without useV2, but lets the caller choose the script engine version
        /// instead of the V2 default.
        /// </summary>
        PSResult DirectPowerShell(string agentID, byte[] scriptFile, Dictionary<string, object> scriptArgs, bool useV2, PSResult result);

        /// <summary>
        /// Enqueues a PowerShell script for later execution (BLOCKING).
        /// </summary>
        /// <param name="agentID">AgentID</param>
        /// <param name="scriptFile">Script file</param>
        /// <param name="scriptArgs">Argument as (Name, Value) Tuple</param>
        /// <param name="initArgs">Current PSInitArgs used for shell initialization and verification</param>
        /// <param name="type">ShellType to use</param>
        /// <param name="result">Current PSResult used for self reference</param>
        /// <returns>Filled PSResult (same object)</returns>
        PSResult EnqueuePowerShell(string agentID, byte[] scriptFile, Dictionary<string, object> scriptArgs, PSInitArgs initArgs, ShellType type, PSResult result);

        #endregion PowerShell

        #region Syslog

        /// <summary>
        /// Executes a query on the syslog servers DB given a source filter and other options.
        /// </summary>
        /// <param name="sourceName">Source String for name resolution</param>
        /// <param name="source">Source as IP-Address</param>
        /// <param name="timePeriodInDays">Time period to query</param>
        /// <param name="messageKeywords">Only specific keywords or keyword combinations to search for</param>
        /// <param name="explicitMessageCompare">Compare explicit equal or inexplicit using text like</param>
        /// <param name="priorityList">Message severity list to filter for</param>
        /// <param name="facilityList">List of syslog process/service facilities to filter for</param>
        /// <param name="severityList">Severity list of messages to filter for</param>
        /// <returns>List of ISyslogMessages containing the requested data</returns>
        List<ISyslogMessage> syslogQuery(string sourceName, string source, TimeSpan timePeriodInDays, List<string> messageKeywords, bool explicitMessageCompare, List<int> priorityList, List<int> facilityList, List<int> severityList);

        /// <summary>
        /// Returns the total count of syslog messages in the syslog tables of this proxy.
        /// </summary>
        /// <returns>Message count</returns>
        int getSyslogTotalMessageCount();

        /// <summary>
        /// Fetch the last 5 messages of the syslog tables of this proxy.
        /// </summary>
        /// <returns>A list of the last 5 messages stored</returns>
        List<ISyslogMessage> getLast5SyslogMessages();

        #endregion Syslog

        #region General

        /// <summary>
        /// Returns the path of an available filedepot of an agent.
        /// </summary>
        /// <returns></returns>
        string findFiledepot();

        /// <summary>
        /// Returns the proxy data for this agent.
        /// </summary>
        /// <returns></returns>
        string getProxyData();

        #endregion General

        /// <summary>
        /// Asynchronuous download of data using different means of communication.
        /// </summary>
        /// <param name="url">URL to download</param>
        /// <param name="cacheFor">Returns cached data if not older than given timespan</param>
        /// <param name="done">Functions done, gives string of the result</param>
        /// <param name="fail">Functions fail if error occours, gives Exception</param>
        /// <param name="next">Function called once done, if fail was triggered done or cache is not called</param>
        /// <remarks>When calling the done / fail function as a failsafe the done or fail flag can be set to false in order to
        /// prevent multiple downloads to the channel given</remarks>
        void download(string url, [Optional] TimeSpan cacheFor, Action<string> done, [Optional] Action<Exception> fail, [Optional] Action next);

        /// <summary>
        /// Download of data directly from the source.
        /// </summary>
        /// <param name="url">URL to download</param>
        /// <param name="done">Functions done, gives string of the result</param>
        /// <param name="fail">Functions fail if error occours, gives Exception</param>
        /// <param name="next">Function called once done, if fail was triggered done or cache is not called</param>
        /// <remarks>When calling the done / fail function as a failsafe the done or fail flag can be set to false in order to
        /// prevent multiple downloads to the channel given,
        /// it uses direct communication via proxy and svp and do not use any caching </remarks>
        void downloadDirect(string url, Action<string> done, [Optional] Action<Exception> fail, [Optional] Action next);

        #region REST

        /// <summary>
        /// Proxies a HTTP POST request to the <c>url</c> given, with <c>data</c> as a dictionary
        /// containing all HTTP POST arguments needed.
        /// </summary>
        /// <param name="url">URL to call</param>
        /// <param name="data">Dictionary containing POST arguments</param>
        /// <returns>Result - via Proxy</returns>
        IRestResult restPost(string url, Dictionary<string, object> data);

        /// <summary>
        /// Proxies a HTTP PUT request to the <c>url</c> given, with <c>data</c> as a dictionary
        /// containing all HTTP POST arguments needed.
        /// </summary>
        /// <param name="url">URL to call</param>
        /// <param name="data">Dictionary containing POST arguments</param>
        /// <returns>Result - via Proxy</returns>
        IRestResult restPut(string url, Dictionary<string, object> data);

        /// <summary>
        /// Proxies a HTTP GET request to the <c>url</c> given, with <c>data</c> as a dictionary
        /// containing all HTTP GET arguments needed.
        /// </summary>
        /// <param name="url">URL to call</param>
        /// <param name="data">Dictionary containing GET arguments</param>
        /// <returns>Result - via Proxy</returns>
        IRestResult restGet(string url, Dictionary<string, object> data);

        /// <summary>
        /// Proxies a HTTP POST request to the <c>url</c> given, with <c>data</c> as an object
        /// containing all POST arguments that will be serialized automatically via newtonsoft.json.
        /// </summary>
        /// <param name="url">URL to call</param>
        /// <param name="data">Object containing POST data via newtonsoft.json serialisation</param>
        /// <returns>Result - via Proxy</returns>
        IRestResult restPost(string url, object data);

        /// <summary>
        /// Proxies a HTTP PUT request to the <c>url</c> given, with <c>data</c> as an object
        /// containing all POST arguments that will be serialized automatically via newtonsoft.json.
        /// </summary>
        /// <param name="url">URL to call</param>
        /// <param name="data">Object containing POST data via newtonsoft.json serialisation</param>
        /// <returns>Result - via Proxy</returns>
        IRestResult restPut(string url, object data);

        /// <summary>
        /// Proxies a HTTP GET request to the <c>url</c> given, with <c>data</c> as an object
        /// containing all GET arguments that will be serialized automatically via newtonsoft.json.
        /// </summary>
        /// <param name="url">URL to call</param>
        /// <param name="data">Object containing GET data via newtonsoft.json serialisation</param>
        /// <returns>Result - via Proxy</returns>
        IRestResult restGet(string url, object data);

        #endregion REST

        #region SVP

        /// <summary>
        /// Checks if executing only signed files is allowed by this agents
        /// patch engine. 
        /// </summary>
        /// <returns></returns>
        bool executeSignedOnly();

        /// <summary>
        /// Checks if a file is signed and the signature matches.
        /// Returns true if it is a valid file.
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns></returns>
        bool isSignedAndValidFile(string filepath);

        #endregion SVP

        #region Patch Handling

        /// <summary>
        /// Triggers the immediate patch run.
        /// </summary>
        void triggerPatchRun();

        #endregion Patch Handling
    }
}
