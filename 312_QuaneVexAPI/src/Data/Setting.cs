/*
 * Key/value pair whose two public fields Newtonsoft.Json writes as {"key":...,"value":...}, and
 * toJsonString serializes this single instance.
 */
using Newtonsoft.Json;

namespace QuaneVex.API.Data
{
    public class Setting
    {
		public string key;
		public object value;

		public Setting(string key, object value)
		{
			this.key = key;
			this.value = value;
		}

        public string toJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
