// Stands in for tik4net's ConnectionFactory, ITikConnection, ITikCommand and ITikReSentence (no registry
// serves tik4net), with the members 220 calls: the MikroTik RouterOS API over TCP port 8728 (sentences of
// length-prefixed words ending in an empty word; replies !re, !done, !trap, !fatal). Api logs in with the
// MD5 challenge of RouterOS before 6.43, Api_v2 with name and password in plain (6.43 and later).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace tik4net
{
    public enum TikConnectionType { Api, Api_v2 }

    public static class ConnectionFactory
    {
        public static ITikConnection CreateConnection(TikConnectionType connectionType)
        {
            return new ApiConnection(connectionType);
        }
    }

    public interface ITikConnection : IDisposable
    {
        bool IsOpened { get; }
        void Open(string host, string user, string password);
        ITikCommand CreateCommand(string commandText);
        void Close();
    }

    public interface ITikCommand
    {
        IEnumerable<ITikReSentence> ExecuteList();
    }

    /// <summary>One !re reply: its =name=value words.</summary>
    public interface ITikReSentence
    {
        /// <summary>Throws TikSentenceException when the reply has no such field.</summary>
        string GetResponseField(string fieldName);
    }

    public class TikConnectionException : Exception
    {
        public TikConnectionException(string message) : base(message) { }
    }

    /// <summary>A !trap or !fatal reply; Message is the router's =message=.</summary>
    public class TikCommandException : Exception
    {
        public TikCommandException(string message) : base(message) { }
    }

    public class TikSentenceException : Exception
    {
        public TikSentenceException(string message) : base(message) { }
    }

    internal class ApiConnection : ITikConnection
    {
        private const int API_PORT = 8728;
        private const int TIMEOUT = 10000;
        private readonly TikConnectionType type;
        private TcpClient tcp;
        private Stream stream;

        public ApiConnection(TikConnectionType type)
        {
            this.type = type;
        }

        public bool IsOpened { get; private set; }

        public void Open(string host, string user, string password)
        {
            tcp = new TcpClient { ReceiveTimeout = TIMEOUT, SendTimeout = TIMEOUT };
            tcp.Connect(host, API_PORT);
            stream = tcp.GetStream();
            if (type == TikConnectionType.Api_v2)
            {
                Execute("/login", "=name=" + user, "=password=" + password);
            }
            else
            {
                // The challenge comes as =ret=<hex>; the answer is "00" + hex(MD5(0x00 + password + challenge)).
                string challenge = Execute("/login").Done["ret"];
                byte[] challengeBytes = Enumerable.Range(0, challenge.Length / 2).Select(i => Convert.ToByte(challenge.Substring(i * 2, 2), 16)).ToArray();
                byte[] pass = Encoding.UTF8.GetBytes(password ?? string.Empty);
                byte[] hash;
                using (MD5 md5 = MD5.Create())
                {
                    hash = md5.ComputeHash(new byte[] { 0 }.Concat(pass).Concat(challengeBytes).ToArray());
                }
                Execute("/login", "=name=" + user, "=response=00" + string.Concat(hash.Select(b => b.ToString("x2"))));
            }
            IsOpened = true;
        }

        public ITikCommand CreateCommand(string commandText)
        {
            return new ApiCommand(this, commandText);
        }

        public void Close()
        {
            IsOpened = false;
            stream?.Dispose();
            tcp?.Close();
            stream = null;
            tcp = null;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>Sends one sentence and reads the replies up to !done; !trap and !fatal throw.</summary>
        internal Reply Execute(params string[] words)
        {
            if (stream == null) throw new TikConnectionException("Connection is not open.");
            foreach (string word in words) WriteWord(word);
            WriteWord(string.Empty);
            Reply reply = new Reply();
            while (true)
            {
                List<string> sentence = ReadSentence();
                Dictionary<string, string> fields = new Dictionary<string, string>();
                foreach (string word in sentence.Skip(1).Where(w => w.StartsWith("=")))
                {
                    int eq = word.IndexOf('=', 1);
                    fields[eq < 0 ? word.Substring(1) : word.Substring(1, eq - 1)] = eq < 0 ? string.Empty : word.Substring(eq + 1);
                }
                switch (sentence.FirstOrDefault())
                {
                    case "!re":
                        reply.Rows.Add(new ReSentence(fields));
                        break;
                    case "!done":
                        reply.Done = fields;
                        return reply;
                    case "!trap":
                        // A !done always follows a !trap: read it so the connection stays in step.
                        string message;
                        fields.TryGetValue("message", out message);
                        while (ReadSentence().FirstOrDefault() != "!done") { }
                        throw new TikCommandException(message ?? "trap");
                    case "!fatal":
                        Close();
                        throw new TikCommandException(sentence.Count > 1 ? sentence[1] : "fatal");
                }
            }
        }

        private List<string> ReadSentence()
        {
            List<string> words = new List<string>();
            string word;
            while ((word = ReadWord()).Length > 0) words.Add(word);
            return words;
        }

        private void WriteWord(string word)
        {
            byte[] data = Encoding.UTF8.GetBytes(word);
            long len = data.Length;
            byte[] prefix = len < 0x80 ? new[] { (byte)len }
                : len < 0x4000 ? new[] { (byte)((len >> 8) | 0x80), (byte)len }
                : len < 0x200000 ? new[] { (byte)((len >> 16) | 0xC0), (byte)(len >> 8), (byte)len }
                : len < 0x10000000 ? new[] { (byte)((len >> 24) | 0xE0), (byte)(len >> 16), (byte)(len >> 8), (byte)len }
                : new[] { (byte)0xF0, (byte)(len >> 24), (byte)(len >> 16), (byte)(len >> 8), (byte)len };
            stream.Write(prefix, 0, prefix.Length);
            stream.Write(data, 0, data.Length);
        }

        private string ReadWord()
        {
            int first = ReadByte();
            long len;
            if ((first & 0x80) == 0) len = first;
            else if ((first & 0xC0) == 0x80) len = ((first & 0x3F) << 8) | ReadByte();
            else if ((first & 0xE0) == 0xC0) len = ((first & 0x1F) << 16) | (ReadByte() << 8) | ReadByte();
            else if ((first & 0xF0) == 0xE0) len = ((long)(first & 0x0F) << 24) | (ReadByte() << 16) | (ReadByte() << 8) | ReadByte();
            else len = ((long)ReadByte() << 24) | (ReadByte() << 16) | (ReadByte() << 8) | ReadByte();
            byte[] data = new byte[len];
            for (int read = 0; read < len;)
            {
                int n = stream.Read(data, read, (int)len - read);
                if (n <= 0) throw new TikConnectionException("Connection closed by the router.");
                read += n;
            }
            return Encoding.UTF8.GetString(data);
        }

        private int ReadByte()
        {
            int b = stream.ReadByte();
            if (b < 0) throw new TikConnectionException("Connection closed by the router.");
            return b;
        }

        internal class Reply
        {
            public List<ITikReSentence> Rows = new List<ITikReSentence>();
            public Dictionary<string, string> Done = new Dictionary<string, string>();
        }
    }

    internal class ApiCommand : ITikCommand
    {
        private readonly ApiConnection connection;
        private readonly string commandText;

        public ApiCommand(ApiConnection connection, string commandText)
        {
            this.connection = connection;
            this.commandText = commandText;
        }

        public IEnumerable<ITikReSentence> ExecuteList()
        {
            return connection.Execute(commandText).Rows;
        }
    }

    internal class ReSentence : ITikReSentence
    {
        private readonly Dictionary<string, string> fields;

        public ReSentence(Dictionary<string, string> fields)
        {
            this.fields = fields;
        }

        public string GetResponseField(string fieldName)
        {
            string value;
            if (!fields.TryGetValue(fieldName, out value)) throw new TikSentenceException("Field '" + fieldName + "' not found in the reply.");
            return value;
        }
    }
}
