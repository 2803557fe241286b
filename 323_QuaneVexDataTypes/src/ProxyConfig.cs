 /*
  * Holds a proxy's type, host, port and credentials and converts them to and from JSON. toObject
  * shapes the fields into an anonymous object with the keys Host, Port, Username, Password and
  * Type. toJson and toJsonString serialize that object, and fromJson reads it back by the same
  * keys. Domain is only set through its property and is left out of the JSON, so it does not
  * survive a round trip.
  */
 using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Enums;
using System;
using System.Web;

namespace QuaneVex.DataTypes
{
    public class ProxyConfig
    {
        private ProxyType type;
        private string host;
        private int port;
        private string username;
        private string domain;
        private string password;

        /// <summary>
        /// Credentials default to empty strings rather than null, while domain stays null.
        /// </summary>
        public ProxyConfig(ProxyType type, string host, int port)
            :this(type, host, port, "", "")
        { 
        }
        public ProxyConfig(ProxyType type, string host, int port, string username, string password)
        {
            this.type = type;
            this.host = host;
            this.port = port;
            this.username = username;
            this.password = password;
        }


        /// <summary>
        /// Type is written as its enum name so that fromJson can turn it back with Enum.Parse.
        /// </summary>
        public object toObject()
        {
            return new {
                Host = this.host,
                Port = this.port,
                Username = this.username,
                Password = this.password,
                Type = this.type.ToString()
            };
        }

        public JObject toJson()
        {
            return JObject.FromObject(toObject());
        }

        /// <summary>
        /// The same proxy without user name and password.
        /// </summary>
        public ProxyConfig withoutCredentials()
        {
            // The three-argument constructor sets username and password to empty strings, and the
            // object initializer carries domain over because no constructor takes it.
            return new ProxyConfig(type, host, port) { Domain = domain };
        }

        public string toJsonString()
        {
            return toJson().ToString();
        }

        public static ProxyConfig fromJson(JObject json)
        {
            // Enum.Parse needs the stored name to match a ProxyType member exactly and throws if
            // Type is absent or names no member.
            ProxyType type = (ProxyType)Enum.Parse(typeof(ProxyType),json.Value<string>("Type"));
            string host = json.Value<string>("Host");
            int port = json.Value<int>("Port");
            string username = json.Value<string>("Username");
            string password = json.Value<string>("Password");
            ProxyConfig proxyConfig = new ProxyConfig(type, host, port, username, password);
            return proxyConfig;
        }

        /// <summary>
        /// Malformed text fails in JObject.Parse before any field is read.
        /// </summary>
        public static ProxyConfig fromJsonString(string json)
        {
            JObject jObj = JObject.Parse(json);
            return fromJson(jObj);
        }
        #region properties
        public ProxyType Type
        {
            get
            {
                return type;
            }

            set
            {
                type = value;
            }
        }

        public string Host
        {
            get
            {
                return host;
            }

            set
            {
                host = value;
            }
        }

        public int Port
        {
            get
            {
                return port;
            }

            set
            {
                port = value;
            }
        }

        public string Username
        {
            get
            {
                return username;
            }

            set
            {
                username = value;
            }
        }

        public string Domain
        {
            get
            {
                return domain;
            }

            set
            {
                domain = value;
            }
        }

        public string Password
        {
            get
            {
                return password;
            }

            set
            {
                password = value;
            }
        }
        #endregion
    }
}
