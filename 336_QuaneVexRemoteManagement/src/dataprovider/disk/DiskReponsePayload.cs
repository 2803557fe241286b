/*
 * Collects DiskPayload entries and a Result. ToJson serializes the whole object, so both DiskList
 * and Result appear, with Result as null unless it has been set.
 */
using QuaneVex.RemoteManagement.DataProvider.cpu;
using System.Collections.Generic;

namespace QuaneVex.RemoteManagement.DataProvider.disk
{
    class DiskReponsePayload : IResponsePayload
    {
        public List<DiskPayload> DiskList { get; } = new List<DiskPayload>();
        public ResultPayload Result { get; set; }

        public void addDisk(DiskPayload disk)
        {
            this.DiskList.Add(disk);
        }

        public Newtonsoft.Json.Linq.JObject ToJson()
        {
            return Newtonsoft.Json.Linq.JObject.FromObject(this);
        }
    }
}
