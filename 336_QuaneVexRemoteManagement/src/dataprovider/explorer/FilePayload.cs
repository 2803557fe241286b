using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaneVex.RemoteManagement.DataProvider.explorer
{
    class FilePayload
    {
        public List<FilePayload> Children { get; set; } = new List<FilePayload>();
        public String Name { get; set; }
        public String Path { get; set; }
        public String Parent { get; set; }
        public String Extension { get; set; }
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        public FileType Type { get; set; }
        public ulong UsedSizeInBytes { get; set; }
        public ulong SizeInBytes { get; set; }
        public DateTime LastModified { get; set; }
    }
}
