using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;

namespace QuaneVex.Agents.MXToolboxAgent
{
    public partial class MXToolboxFuncs
    {
        /// <summary>
        /// What a record points to, as compared with the expected entries: the mail server of an MX, the
        /// address of an A/AAAA, the target of a CNAME/PTR, the primary name server of an SOA, the text of
        /// a TXT. Names go without the root's trailing dot ("mail.example.com").
        /// </summary>
        private string getNameFromRecord(DnsRecordBase record)
        {
            if (record is MxRecord mx) return toName(mx.ExchangeDomainName);
            if (record is ARecord a) return a.Address.ToString();
            if (record is AaaaRecord aaaa) return aaaa.Address.ToString();
            if (record is CNameRecord cname) return toName(cname.CanonicalName);
            if (record is PtrRecord ptr) return toName(ptr.PointerDomainName);
            if (record is SoaRecord soa) return toName(soa.MasterName);
            if (record is TxtRecord txt) return txt.TextData;
            return toName(record.Name);
        }

        private static string toName(DomainName name)
        {
            return name.ToString().TrimEnd('.');
        }
    }
}
