/*
 * Looks up DNS records of one type, through ARSoft's DnsClient, for a host name or for the
 * reverse-lookup domain of a dotted IPv4 address, using either a given DNS server or the default
 * client. getMXToolboxInformation compares each answer's name, as returned by getNameFromRecord,
 * with the expected list. It writes an OK or ERROR line per record into a text report stored in
 * Result.Message and adds per-record, overview and difference values to the Result.
 * resolveRecordFromHost repeats the same record-type mapping and lookup but only returns the
 * distinct names. A mismatch, an empty answer, a failed lookup or an exception sets IterableError,
 * and nothing here ever sets the state back to Success.
 */
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using log4net;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaneVex.Agents.MXToolboxAgent
{
    public partial class MXToolboxFuncs
    {
        ///<summary>
        /// LOG4NET
        ///</summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MXToolboxAgent));

        /// <summary>
        /// Works on the caller's Result and returns that same instance. Parsing and type selection
        /// come first, and the DNS query is only made if the state is still Success afterwards, so
        /// a Result arriving in any other state gets nothing more than the report header as its
        /// message.
        /// </summary>
        public Result getMXToolboxInformation(string host, string recordType, string expectedResult, string customInternalDNS, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("MX Lookup");
            sb.AppendLine("----------------------------------------------");
            /* Define record type based on selected record type */
            RecordType record = RecordType.Unknown;
            List<string> expectedResultList = new List<string>();
            // A failure while parsing expectedResult is caught below: it flags unknownInitErr and
            // skips the lookup.
            try
            {
                /* Parse expected results in case of multiple entries */
                expectedResultList = OCCRemoteListParser.parseRemoteList(expectedResult);

                // Matching is exact and case-sensitive, so "mx" or "SRV" leaves record at Unknown
                // and triggers the error below.
                switch (recordType)
                {
                    case "A":
                        record = RecordType.A;
                        break;
                    case "MX":
                        record = RecordType.Mx;
                        break;
                    case "CNAME":
                        record = RecordType.CName;
                        break;
                    case "SOA":
                        record = RecordType.Soa;
                        break;
                    case "TXT":
                        record = RecordType.Txt;
                        break;
                    case "PTR":
                        record = RecordType.Ptr;
                        break;
                    case "AAAA":
                        record = RecordType.Aaaa;
                        break;
                }

                // Setting IterableError here is what keeps the lookup block from running.
                if (record == RecordType.Unknown)
                {
                    result.State = ResultState.IterableError;
                    sb.AppendLine("--ERROR: Selected record type is currently not supported!");
                    result.addValue("recTypeNotSup", (new ResultValue(ResultState.IterableError)));
                }
            }
            catch (Exception e)
            {
                log4.Debug("MXToolbox , init", e);
                sb.AppendLine("An unknown error occured during the initialisation of our MX Lookup check");
                result.addValue("unknownInitErr", (new ResultValue(ResultState.IterableError)));
                result.State = ResultState.IterableError;
            }

            if (result.State == ResultState.Success)
            {
                try
                {
                    /* Resolving host or IP to its records with ARSoft */
                    DnsMessage dnsMessage = null;
                    // Any host containing four dot-separated groups of one to three digits takes
                    // the reverse-lookup path.
                    Match match = Regex.Match(host, @"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");

                    DnsClient client;
                    // A custom server must be an IP address literal; otherwise IPAddress.Parse
                    // throws and the catch below reports unknownErr. 10000 is passed as the query
                    // timeout.
                    if (!string.IsNullOrEmpty(customInternalDNS))
                    {
                        client = new DnsClient(IPAddress.Parse(customInternalDNS), 10000);
                    }
                    else
                    {
                        // DnsClient.Default queries the DNS servers configured on the machine.
                        client = DnsClient.Default;
                    }

                    if (match.Success)
                    {
                        /* Resolve IP by doing a reverse search -> needs to look for ptr records */
                        dnsMessage = client.Resolve(IPAddress.Parse(host).GetReverseLookupDomain(), record);
                    }
                    else
                    {
                        dnsMessage = client.Resolve(DomainName.Parse(host), record);
                    }
                    // NxDomain counts as a usable response; its empty answer section then ends in
                    // the noRecFound error rather than lookupFailed.
                    if (dnsMessage != null && (dnsMessage.ReturnCode == ReturnCode.NoError || dnsMessage.ReturnCode == ReturnCode.NxDomain))
                    {
                        /* Check if any entry was given (no error?) */
                        if (dnsMessage.AnswerRecords.Count == 0)
                        {
                            sb.AppendLine("--ERROR: We could not find any entries for the selected record type");
                            result.addValue("noRecFound", (new ResultValue(ResultState.IterableError)));
                            result.State = ResultState.IterableError;
                        }
                        else
                        {
                            /* Iterate through all returned entries */
                            List<string> list_of_names = new List<string>();
                            // list_of_names keeps each distinct name once for the count comparison
                            // below, while values and succCount count every answer record,
                            // duplicates included.
                            List<ResultValue> values = new List<ResultValue>();
                            int succCount = 0;
                            foreach (DnsRecordBase record_item in dnsMessage.AnswerRecords)
                            {
                                ResultValue recOVVal = null;
                                string mx_name = getNameFromRecord(record_item);
                                /* Add all records to a list */
                                if (!list_of_names.Contains(mx_name))
                                    list_of_names.Add(mx_name);

                                /* Check if mail server is in expected results */
                                if (expectedResultList.Contains(mx_name))
                                {
                                    // The name must equal an expected entry exactly, case
                                    // included; each matching record adds one to succCount.
                                    succCount++;
                                    recOVVal = new ResultValue(ResultState.Success);
                                    sb.AppendLine("--OK: " + host + " matches " + mx_name + " (TTL " + record_item.TimeToLive + ")");
                                }
                                else
                                {
                                    recOVVal = new ResultValue(ResultState.IterableError);
                                    // One unmatched record is enough to mark the whole result as
                                    // failed, even if every other record matches.
                                    result.State = ResultState.IterableError;
                                    sb.AppendLine("--ERROR: " + host + " does not match, resolved to " + mx_name + " (TTL " + record_item.TimeToLive + ")");
                                }

                                // Only the stored resName is shortened, and the report lines above
                                // keep the full name. A 150-character name is cut to its first 75
                                // characters, a 101-character one to 50.
                                if (mx_name.Length > 100)
                                    mx_name = mx_name.Substring(0, (mx_name.Length / 2));

                                recOVVal.addValue("host", host);
                                recOVVal.addValue("resName", mx_name);
                                recOVVal.addValue("ttl", record_item.TimeToLive);
                                values.Add(recOVVal);
                            }
                            if(values.Count > 0)
                            {
                                ResultValue recOVVal = null;
                                // For example, three records with two matches give succCnt 2 and
                                // an IterableError overview; all three matching give Success.
                                if (succCount != values.Count)
                                {
                                    result.State = ResultState.IterableError;
                                    recOVVal = new ResultValue(ResultState.IterableError);
                                }
                                else
                                {
                                    recOVVal = new ResultValue(ResultState.Success);
                                }
                                recOVVal.addValue("succCnt", succCount);
                                // Every per-record value is attached to the overview under the
                                // same key, items.
                                values.ForEach(item =>
                                {
                                    recOVVal.addValue("items", item);
                                });

                                result.addValue("recInfo", recOVVal);
                            }
                            /* Check if the number of resolved records differs from the given records */
                            if (expectedResultList.Count != list_of_names.Count)
                            {
                                /* Check which host are missing */
                                result.State = ResultState.IterableError;
                                // This block only runs when the number of expected entries differs
                                // from the number of distinct resolved names. Expected [a, b]
                                // against resolved [a, c] lists nothing here, because the mismatch
                                // on c was already flagged above. The difference is symmetric:
                                // expected [a, b] against resolved [a, c, d] yields b, then c and
                                // d.
                                var common = expectedResultList.Intersect(list_of_names);
                                List<string> diff = expectedResultList.Except(common).ToList();
                                diff.AddRange(list_of_names.Except(common).ToList());

                                sb.AppendLine("");
                                sb.AppendLine("Entries not found/or new");
                                sb.AppendLine("-----------------------------------------");
                                foreach (string miss in diff)
                                {
                                    sb.AppendLine("---Name: " + miss);
                                    ResultValue miss_value = new ResultValue(ResultState.IterableError);
                                    miss_value.addValue("name", miss);
                                    // One diffList value is added per name, all under the same
                                    // key.
                                    result.addValue("diffList", miss_value);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached for return codes other than NoError and NxDomain, such as
                        // ServerFailure or Refused; the code's name goes into both the report and
                        // the returnCode value.
                        sb.AppendLine("--ERROR: MX lookup failed, Response from lookup is " + dnsMessage.ReturnCode);
                        ResultValue retValue = new ResultValue(ResultState.IterableError);
                        retValue.addValue("returnCode", dnsMessage.ReturnCode.ToString());
                        result.addValue("lookupFailed", retValue);
                        result.State = ResultState.IterableError;
                    }
                }
                catch (Exception e)
                {
                    log4.Debug("MXToolbox , exec", e);
                    sb.AppendLine("An unknown error occured during the execution of our MX Lookup check");
                    result.addValue("unknownErr", (new ResultValue(ResultState.IterableError)));
                    result.State = ResultState.IterableError;
                }
            }
            // The report is stored on every path, so even an early failure leaves the header plus
            // its error line.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Unlike getMXToolboxInformation, this method catches nothing. An unsupported type throws
        /// explicitly, and parse failures of the host or DNS server reach the caller. A response
        /// with a failure code, or no response at all, is only logged and yields an empty list.
        /// </summary>
        public List<string> resolveRecordFromHost(string host, string record, string customInternalDNS)
        {
            List<string> ret = new List<string>();
            /* Define record type based on selected record type */
            RecordType _recordType = RecordType.Unknown;

            switch (record)
            {
                case "A":
                    _recordType = RecordType.A;
                    break;
                case "MX":
                    _recordType = RecordType.Mx;
                    break;
                case "CNAME":
                    _recordType = RecordType.CName;
                    break;
                case "SOA":
                    _recordType = RecordType.Soa;
                    break;
                case "TXT":
                    _recordType = RecordType.Txt;
                    break;
                case "PTR":
                    _recordType = RecordType.Ptr;
                    break;
                case "AAAA":
                    _recordType = RecordType.Aaaa;
                    break;
            }

            if (_recordType == RecordType.Unknown)
            {
                throw new Exception("--ERROR: Selected record type is currently not supported!");
            }

            /* Resolving host or IP to its records with ARSoft */
            DnsMessage dnsMessage = null;
            Match match = Regex.Match(host, @"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");

            DnsClient client;
            if (!string.IsNullOrEmpty(customInternalDNS))
            {
                client = new DnsClient(IPAddress.Parse(customInternalDNS), 10000);
            }
            else
            {
                client = DnsClient.Default;
            }

            if (match.Success)
            {
                /* Resolve IP by doing a reverse search -> needs to look for ptr records */
                dnsMessage = client.Resolve(IPAddress.Parse(host).GetReverseLookupDomain(), _recordType);
            }
            else
            {
                dnsMessage = client.Resolve(DomainName.Parse(host), _recordType);
            }
            // An NxDomain response has no answer records, so it also returns an empty list.
            if (dnsMessage != null && (dnsMessage.ReturnCode == ReturnCode.NoError || dnsMessage.ReturnCode == ReturnCode.NxDomain))
            {
                /* Iterate through all returned entries */
                foreach (DnsRecordBase record_item in dnsMessage.AnswerRecords)
                {
                    string _mx_name = getNameFromRecord(record_item);
                    /* Add each name only once */
                    if (!ret.Contains(_mx_name))
                        ret.Add(_mx_name);

                }
            }
            else
            {
                log4.Debug("MX Toolbox, resolve error: " + (dnsMessage == null ? "no response" : dnsMessage.ReturnCode.ToString()));
            }
            return ret;
        }
    }
}
