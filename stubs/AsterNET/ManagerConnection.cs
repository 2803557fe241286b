// Stand-in for AsterNET.Manager.ManagerConnection: an Asterisk Manager Interface (AMI) client over TCP.
// Packets are "Key: Value" lines ended by an empty line; every action carries an ActionID that its
// response and its events repeat.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using AsterNET.Manager.Action;
using AsterNET.Manager.Event;
using AsterNET.Manager.Response;

namespace AsterNET.Manager
{
    public class ManagerConnection
    {
        private readonly string hostname, username, password;
        private readonly int port;
        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;
        private int actionId;

        public ManagerConnection(string hostname, int port, string username, string password)
        {
            this.hostname = hostname;
            this.port = port;
            this.username = username;
            this.password = password;
        }

        /// <summary>Connects, reads the greeting and logs in; throws when the login is refused.</summary>
        public void Login()
        {
            client = new TcpClient(hostname, port) { ReceiveTimeout = 15000 };
            NetworkStream stream = client.GetStream();
            reader = new StreamReader(stream, Encoding.ASCII);
            writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            string greeting = reader.ReadLine();
            if (greeting == null || !greeting.StartsWith("Asterisk Call Manager"))
                throw new Exception("No Asterisk Call Manager at " + hostname + ":" + port);
            ManagerResponse r = send("Login", new Dictionary<string, string> { { "Username", username }, { "Secret", password } }, 15000, false);
            if (!r.IsSuccess())
                throw new Exception("Login failed: " + r.Message);
        }

        public void Logoff()
        {
            if (client == null) return;
            try { send("Logoff", new Dictionary<string, string>(), 5000, false); }
            finally { client.Close(); client = null; }
        }

        /// <summary>Sends the action and waits up to timeout ms for its response.</summary>
        public ManagerResponse SendAction(ManagerAction action, int timeout)
        {
            return send(action.Action, action.Fields, timeout, action is CommandAction);
        }

        /// <summary>Sends the action and collects its events up to the one that completes the list.</summary>
        public ResponseEvents SendEventGeneratingAction(ManagerAction action, int timeout)
        {
            ResponseEvents result = new ResponseEvents();
            result.Response = send(action.Action, action.Fields, timeout, false);
            if (!result.Response.IsSuccess()) return result;
            string id = actionId.ToString();
            while (true)
            {
                Dictionary<string, string> packet = readPacket(null);
                if (!packet.ContainsKey("Event") || get(packet, "ActionID") != id) continue;
                if (get(packet, "EventList") == "Complete" || packet["Event"].EndsWith("Complete")) break;
                ResponseEvent e = packet["Event"] == "PeerEntry"
                    ? new PeerEntryEvent { ObjectName = get(packet, "ObjectName"), Status = get(packet, "Status") }
                    : new ResponseEvent();
                e.Name = packet["Event"];
                result.Events.Add(e);
            }
            return result;
        }

        private ManagerResponse send(string action, IDictionary<string, string> fields, int timeout, bool command)
        {
            if (client == null) throw new InvalidOperationException("Not connected");
            client.ReceiveTimeout = timeout;
            string id = (++actionId).ToString();
            StringBuilder sb = new StringBuilder();
            sb.Append("Action: ").Append(action).Append("\r\nActionID: ").Append(id).Append("\r\n");
            foreach (KeyValuePair<string, string> f in fields) sb.Append(f.Key).Append(": ").Append(f.Value).Append("\r\n");
            writer.Write(sb.Append("\r\n").ToString());
            while (true)
            {
                List<string> output = new List<string>();
                Dictionary<string, string> packet = readPacket(output);
                if (!packet.ContainsKey("Response") || get(packet, "ActionID") != id) continue;
                ManagerResponse r = command ? new CommandResponse() : new ManagerResponse();
                r.Response = packet["Response"];
                r.Message = get(packet, "Message");
                if (command) foreach (string line in output) ((CommandResponse)r).Result.Add(line);
                return r;
            }
        }

        /// <summary>
        /// Reads one packet. Output lines of a command (the "Output:" fields, or the free lines up to
        /// "--END COMMAND--" of a "Response: Follows") go to output.
        /// </summary>
        private Dictionary<string, string> readPacket(List<string> output)
        {
            Dictionary<string, string> packet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool follows = false;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int colon = line.IndexOf(": ");
                if (follows && !line.StartsWith("ActionID: ") && !line.StartsWith("Privilege: "))
                {
                    int end = line.IndexOf("--END COMMAND--");
                    if (end < 0) { if (output != null) output.Add(line); continue; }
                    if (end > 0 && output != null) output.Add(line.Substring(0, end));
                    follows = false;
                    continue;
                }
                if (line.Length == 0)
                {
                    if (packet.Count > 0) return packet;
                    continue;
                }
                string key = colon > 0 ? line.Substring(0, colon) : line.TrimEnd(':');
                string value = colon > 0 ? line.Substring(colon + 2) : string.Empty;
                if (key.Equals("Output", StringComparison.OrdinalIgnoreCase))
                {
                    if (output != null) output.Add(value);
                    continue;
                }
                packet[key] = value;
                if (key.Equals("Response", StringComparison.OrdinalIgnoreCase) && value == "Follows") follows = true;
            }
            throw new IOException("Connection closed by Asterisk");
        }

        private static string get(Dictionary<string, string> packet, string key)
        {
            string v;
            return packet.TryGetValue(key, out v) ? v : null;
        }
    }
}
