// Stand-in for a host program: the central server (OCC connector) that the QuaneVex client registers with.
// Answers the connector-mode endpoints the client calls (survey/client_chain.md 2.2 and 5.2) over plain HTTP on 127.0.0.1,
// the token handshake of cloud mode (5.3) that an OCC connector (212) uses towards the OCC, the inventory upload,
// the update check with its files (from the folder --update names) and the http/occ messages it performs for the client.
// Every answer is computed from the request, the options and the user's agent list file.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Stubs.CentralServer
{
    public sealed class StandInServer : IDisposable
    {
        private readonly ServerOptions options;
        private readonly HttpListener listener = new HttpListener();
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private readonly ConcurrentDictionary<string, JObject> containers = new ConcurrentDictionary<string, JObject>();
        private readonly SecretCipher cipher;
        private readonly ConcurrentDictionary<string, string> challenges = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, string> refreshTokens = new ConcurrentDictionary<string, string>();

        public StandInServer(ServerOptions options, TextWriter console)
        {
            this.options = options;
            Agents = new AgentList(options.AgentsFile);
            Log = new ReceivedLog(options.LogFile, console);
            if (!string.IsNullOrEmpty(options.Customer) && !string.IsNullOrEmpty(options.SecretKey))
            {
                cipher = new SecretCipher(options.Customer, options.SecretKey);
            }
            BaseUrl = $"http://127.0.0.1:{options.Port}/";
            listener.Prefixes.Add(BaseUrl);
            listener.Prefixes.Add($"http://localhost:{options.Port}/");
        }

        public string BaseUrl { get; }
        public AgentList Agents { get; }
        public ReceivedLog Log { get; }

        public void Start()
        {
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            stopping.Cancel();
            try { listener.Close(); } catch (ObjectDisposedException) { }
        }

        private async Task AcceptLoop()
        {
            while (!stopping.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch (Exception) when (stopping.IsCancellationRequested)
                {
                    return;
                }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private async Task Serve(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }
                string path = ctx.Request.Url.AbsolutePath;
                Log.FileOnly($"RECV {ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} {body}");
                reply = await Handle(ctx.Request.HttpMethod, path, ctx.Request.QueryString, body);
            }
            catch (Exception ex)
            {
                Log.Line($"ERROR {ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath}: {ex.Message}");
                reply = Reply.Json(HttpStatusCode.InternalServerError, new JObject { ["message"] = ex.Message });
            }
            try
            {
                byte[] bytes = reply.File ?? Encoding.UTF8.GetBytes(reply.Body);
                ctx.Response.StatusCode = (int)reply.Status;
                ctx.Response.ContentType = reply.File == null ? "application/json; charset=utf-8" : "application/octet-stream";
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                // the client went away (for example an aborted push poll)
            }
        }

        private async Task<Reply> Handle(string method, string path, System.Collections.Specialized.NameValueCollection query, string body)
        {
            string[] s = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            string route = method + " " + string.Join("/", s.Select((part, i) => Placeholder(s, i)));
            string id = s.Length > 2 ? s[2] : null;
            switch (route)
            {
                case "POST 2/container/{id}/validateSecret": return ValidateSecret(id, body);
                case "POST 2/container": return Register(body);
                case "PUT 2/container/{id}": return Attach(id, body);
                case "GET 2/container/{id}": return AgentsOf(id);
                case "GET 2/container/{id}/agent/{agentId}": return OneAgent(id, s[4]);
                case "GET 2/container/{id}/settings": return Settings(id);
                case "GET 2/container/{id}/proxydata":
                    Log.Line($"PROXYDATA {id}");
                    return Reply.Json(HttpStatusCode.OK, new JObject { ["data"] = "" });
                case "POST 2/container/{id}/heartbeat":
                    Log.Line($"HEARTBEAT {id}{Known(id)}");
                    return Reply.Json(HttpStatusCode.OK, new JObject { ["success"] = true });
                case "POST 2/container/{id}/sendCleanShutdown":
                    Log.Line($"CLEANSHUTDOWN {id}");
                    return Reply.Json(HttpStatusCode.OK, new JObject());
                case "POST 3/connect/{id}":
                    Log.Line($"CONNECT {id}{Known(id)}");
                    return Reply.Json(HttpStatusCode.OK, new JObject());
                case "POST 3/notify/{id}": return Notify(id, body);
                case "POST 3/measurement/{id}": return Measurement(id, body);
                case "GET 2/push/{id}": return await Push(id, query["ids"]);
                case "GET 2/auth": return Challenge(query["customerId"], query["containerId"]);
                case "POST 2/auth/token": return Token(body);
                case "POST 2/auth/refresh": return Refresh(body);
                case "POST 2/container/{id}/inventory":
                case "PUT 2/container/{id}/inventory": return Inventory(id, body);
                case "GET 2/update/{id}": return UpdateCheck(id, query["installedVersion"]);
                case "GET update/{file}": return UpdateFile(s[1]);
                case "POST 2/container/{id}/httpmessage":
                case "POST 2/container/{id}/occmessage": return await HttpMessage(id, s[3], body);
                case "POST 2/push/{id}/ack/{agentId}":
                case "POST 2/push/{id}/result/{agentId}":
                case "POST 2/push/{id}/signoff":
                    Log.Line($"PUSH-{s[3].ToUpperInvariant()} {id}{(s.Length > 4 ? " message=" + s[4] : "")} {OneLine(body)}");
                    return Reply.Json(HttpStatusCode.OK, new JObject());
                default:
                    Log.Line($"UNKNOWN {method} {path}");
                    return Reply.Json(HttpStatusCode.NotFound, new JObject { ["message"] = $"no route {method} {path}" });
            }
        }

        /// <summary>The route pattern of a path: the third part is the container, the fifth an agent or message id.</summary>
        private static string Placeholder(string[] s, int i)
        {
            if (i == 2 && (s[0] == "2" || s[0] == "3") && s[1] != "auth") return "{id}";
            if (i == 4 && s[0] == "2") return "{agentId}";
            if (i == 1 && s[0] == "update") return "{file}";
            return s[i];
        }

        private Reply ValidateSecret(string id, string body)
        {
            if (cipher == null)
            {
                Log.Line($"VALIDATESECRET {id} failed: the stand-in has no customer/secretKey");
                return Reply.Json(HttpStatusCode.InternalServerError, new JObject { ["message"] = "no customer/secretKey configured" });
            }
            string secret = (string)ParseObject(body)?["secret"];
            try
            {
                string plain = cipher.Decrypt(secret ?? "");
                Log.Line($"VALIDATESECRET {id} ok");
                return Reply.Json(HttpStatusCode.OK, new JObject { ["secret"] = plain });
            }
            catch (Exception ex) when (ex is FormatException || ex is System.Security.Cryptography.CryptographicException)
            {
                Log.Line($"VALIDATESECRET {id} failed: the secret does not decrypt with customer {options.Customer} and the secretKey");
                return Reply.Json(HttpStatusCode.Forbidden, new JObject { ["message"] = "secret does not match" });
            }
        }

        /// <summary>GET /2/auth?customerId=..: a challenge the container answers with HEX(SHA1(ASCII(secretKey + auth))).</summary>
        private Reply Challenge(string customer, string containerId)
        {
            if (!string.IsNullOrEmpty(options.Customer) && customer != options.Customer)
            {
                Log.Line($"AUTH rejected: customerId {customer} is not {options.Customer}");
                return Reply.Json(HttpStatusCode.Forbidden, new JObject { ["error"] = "unknown customer" });
            }
            string id = Guid.NewGuid().ToString("N");
            string auth = Guid.NewGuid().ToString("N");
            challenges[id] = auth;
            Log.Line($"AUTH challenge for customer {customer}{(string.IsNullOrEmpty(containerId) ? "" : " container " + containerId)}");
            return Reply.Json(HttpStatusCode.OK, new JObject { ["id"] = id, ["auth"] = auth });
        }

        /// <summary>POST /2/auth/token {customerId, id, auth}: a token once auth answers the challenge with the secretKey.</summary>
        private Reply Token(string body)
        {
            JObject data = ParseObject(body) ?? new JObject();
            string id = (string)data["id"] ?? "";
            if (string.IsNullOrEmpty(options.SecretKey) || !challenges.TryRemove(id, out string challenge))
            {
                Log.Line("TOKEN rejected: unknown challenge or no secretKey configured");
                return Reply.Json(HttpStatusCode.Unauthorized, new JObject { ["error"] = "unknown challenge" });
            }
            string expected = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.ASCII.GetBytes(options.SecretKey + challenge)));
            if ((string)data["auth"] != expected)
            {
                Log.Line($"TOKEN rejected for customer {data["customerId"]}: auth does not answer the challenge with the secretKey");
                return Reply.Json(HttpStatusCode.Unauthorized, new JObject { ["error"] = "auth does not match" });
            }
            return NewToken($"TOKEN issued to customer {data["customerId"]}");
        }

        /// <summary>POST /2/auth/refresh {containerId, token, refreshToken}: a new pair for a refresh token this run issued.</summary>
        private Reply Refresh(string body)
        {
            JObject data = ParseObject(body) ?? new JObject();
            if (!refreshTokens.TryRemove((string)data["refreshToken"] ?? "", out _))
            {
                Log.Line($"REFRESH rejected for container {data["containerId"]}");
                return Reply.Json(HttpStatusCode.Unauthorized, new JObject { ["error"] = "unknown refresh token" });
            }
            return NewToken($"REFRESH container {data["containerId"]}");
        }

        private Reply NewToken(string line)
        {
            string token = Guid.NewGuid().ToString("N");
            string refresh = Guid.NewGuid().ToString("N");
            refreshTokens[refresh] = token;
            Log.Line(line);
            return Reply.Json(HttpStatusCode.OK, new JObject { ["token"] = token, ["refreshToken"] = refresh });
        }

        private Reply Register(string body)
        {
            JObject data = ParseObject(body);
            if (data == null)
            {
                Log.Line("REGISTER rejected: the body is not a JSON object");
                return Reply.Json(HttpStatusCode.BadRequest, new JObject { ["message"] = "JSON object expected" });
            }
            string customer = (string)data["customerId"];
            if (!string.IsNullOrEmpty(options.Customer) && customer != options.Customer)
            {
                Log.Line($"REGISTER rejected: customerId {customer} is not {options.Customer}");
                return Reply.Json(HttpStatusCode.Forbidden, new JObject { ["message"] = "unknown customer" });
            }
            string id = Guid.NewGuid().ToString();
            containers[id] = data;
            Log.Line($"REGISTER {id} customer={customer} machineName={data["machineName"]} ip={data["ip"]} os={data["osName"]}" +
                     (data["isOccConnector"] != null ? $" isOccConnector={Text(data["isOccConnector"])} parentId={Text(data["parentId"])}" : ""));
            return Reply.Json(HttpStatusCode.OK, new JObject { ["id"] = id });
        }

        private Reply Attach(string id, string body)
        {
            JObject data = ParseObject(body) ?? new JObject();
            string known = Known(id);
            containers[id] = data;
            int local = (data["localSettings"] as JObject)?.Count ?? 0;
            Log.Line($"ATTACH {id}{known} machineName={data["machineName"]} seVersion={data["seVersion"]} localSettings={local}");
            return Reply.Json(HttpStatusCode.OK, new JObject());
        }

        private Reply AgentsOf(string id)
        {
            JArray agents = Agents.ForContainer(id);
            Log.Line($"AGENTS {id} -> {agents.Count}: " +
                     string.Join(", ", agents.Select(a => $"{a["id"]} {a["agentTypeName"]} every {a["interval"]} min")));
            return new Reply(HttpStatusCode.OK, agents.ToString(Formatting.None));
        }

        private Reply OneAgent(string id, string agentId)
        {
            JObject agent = Agents.Agent(id, agentId);
            Log.Line($"AGENT {id} {agentId} {(agent == null ? "not in the list" : (string)agent["agentTypeName"])}");
            return agent == null
                ? Reply.Json(HttpStatusCode.NotFound, new JObject { ["message"] = $"no agent {agentId}" })
                : new Reply(HttpStatusCode.OK, agent.ToString(Formatting.None));
        }

        private Reply Settings(string id)
        {
            JObject settings = string.IsNullOrEmpty(options.SettingsFile)
                ? new JObject()
                : JObject.Parse(File.ReadAllText(options.SettingsFile));
            Log.Line($"SETTINGS {id} -> {settings.Count} keys");
            return new Reply(HttpStatusCode.OK, settings.ToString(Formatting.None));
        }

        private async Task<Reply> Push(string id, string ids)
        {
            Log.Line($"PUSH {id} ids={ids} (held {options.PushHoldSeconds} s)");
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(options.PushHoldSeconds), stopping.Token);
            }
            catch (TaskCanceledException)
            {
            }
            return new Reply(HttpStatusCode.OK, "");
        }

        /// <summary>POST /3/notify: {"customer", "data": "&lt;JSON text&gt;"}; data holds guid, error, forceError, message, ...</summary>
        private Reply Notify(string id, string body)
        {
            JObject data = InnerData(body);
            if (data == null)
            {
                Log.Line($"NOTIFY {id} rejected: no JSON object in 'data'");
                return Reply.Json(HttpStatusCode.BadRequest, new JObject { ["message"] = "data must be a JSON object text" });
            }
            var line = new StringBuilder($"NOTIFY {data["guid"]}");
            foreach (JProperty p in data.Properties())
            {
                if (p.Name is "guid" or "customer" or "message" or "utcMs" or "utcO") continue;
                line.Append($" {p.Name}={Text(p.Value)}");
            }
            line.Append($" message={OneLine((string)data["message"])}");
            Log.Line(line.ToString());
            return Reply.Json(HttpStatusCode.OK, new JObject());
        }

        /// <summary>POST /3/measurement: {"customer", "data": "{\"measurements\":[{unit,name,value,msDate,agentId,...}]}"}.</summary>
        private Reply Measurement(string id, string body)
        {
            JArray rows = InnerData(body)?["measurements"] as JArray;
            if (rows == null)
            {
                Log.Line($"MEASUREMENT {id} rejected: no 'measurements' array in 'data'");
                return Reply.Json(HttpStatusCode.BadRequest, new JObject { ["message"] = "data must hold a measurements array" });
            }
            foreach (JObject m in rows.OfType<JObject>())
            {
                Log.Line($"MEASUREMENT {m["agentId"]} {m["name"]}={Text(m["value"])} unit={Text(m["unit"])}" +
                         $" min={Text(m["minValue"])} max={Text(m["maxValue"])} errors={Text(m["errors"])} at={Date(m["msDate"])}");
            }
            return Reply.Json(HttpStatusCode.OK, new JObject());
        }

        /// <summary>POST (full, "inventory") or PUT (changeset, "changeset") /2/container/{id}/inventory {"containerId", ...}.</summary>
        private Reply Inventory(string id, string body)
        {
            JObject data = ParseObject(body);
            string kind = data?["changeset"] != null ? "changeset" : "inventory";
            if (data?[kind] is not JObject inventory)
            {
                Log.Line($"INVENTORY {id} rejected: no 'inventory' or 'changeset' object");
                return Reply.Json(HttpStatusCode.BadRequest, new JObject { ["message"] = "inventory or changeset object expected" });
            }
            // each section is an array of entries (the scanner's HASH per entry)
            Log.Line($"INVENTORY {id}{Known(id)} {kind} containerId={data["containerId"]} " +
                     string.Join(" ", inventory.Properties().Select(p => $"{p.Name}={(p.Value as JArray)?.Count ?? 1}")));
            foreach (JProperty section in inventory.Properties())
            {
                Log.FileOnly($"INVENTORY {id} {section.Name} {section.Value.ToString(Formatting.None)}");
            }
            return Reply.Json(HttpStatusCode.OK, new JObject());
        }

        /// <summary>The highest version N of the QuaneVexUpdate_N.zip files in the --update folder, 0 without one.</summary>
        private int OfferedVersion() =>
            string.IsNullOrEmpty(options.UpdateFolder) || !Directory.Exists(options.UpdateFolder) ? 0
                : Directory.GetFiles(options.UpdateFolder, "QuaneVexUpdate_*.zip")
                    .Select(f => Regex.Match(Path.GetFileName(f), @"^QuaneVexUpdate_(\d+)\.zip$"))
                    .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
                    .DefaultIfEmpty(0).Max();

        /// <summary>GET /2/update/{id}?installedVersion=n: an update only when the --update folder offers a higher version.</summary>
        private Reply UpdateCheck(string id, string installedVersion)
        {
            if (!int.TryParse(installedVersion, NumberStyles.Integer, CultureInfo.InvariantCulture, out int installed))
            {
                Log.Line($"UPDATE {id} rejected: installedVersion '{installedVersion}' is not a number");
                return Reply.Json(HttpStatusCode.BadRequest, new JObject { ["message"] = "installedVersion must be a number" });
            }
            int offered = OfferedVersion();
            bool update = offered > installed;
            Log.Line($"UPDATE {id}{Known(id)} installed={installed} offered={offered} update={update}");
            return Reply.Json(HttpStatusCode.OK, new JObject { ["availableVersion"] = update ? offered : installed, ["update"] = update });
        }

        /// <summary>GET /update/{file}: a file of the --update folder (the client adds ?&lt;guid&gt;).</summary>
        private Reply UpdateFile(string name)
        {
            string file = string.IsNullOrEmpty(options.UpdateFolder) ? null : Path.Combine(options.UpdateFolder, Path.GetFileName(name));
            if (file == null || !File.Exists(file))
            {
                Log.Line($"UPDATE-FILE {name} not found{(file == null ? " (no --update folder)" : "")}");
                return Reply.Json(HttpStatusCode.NotFound, new JObject { ["message"] = $"no update file {name}" });
            }
            byte[] bytes = File.ReadAllBytes(file);
            Log.Line($"UPDATE-FILE {name} {bytes.Length} bytes");
            return new Reply(HttpStatusCode.OK, null) { File = bytes };
        }

        /// <summary>
        /// POST /2/container/{id}/httpmessage and /occmessage {"content":[{key,value}],"user","password","timeout","url"}:
        /// the request is sent as the client's HttpRequest sends it (content as a form POST, none as GET; an occmessage
        /// URL is relative to this server, the OCC), and its text comes back as "response" ("" when it fails).
        /// </summary>
        private async Task<Reply> HttpMessage(string id, string kind, string body)
        {
            JObject data = ParseObject(body) ?? new JObject();
            string url = (string)data["url"] ?? "";
            if (kind == "occmessage")
            {
                url = BaseUrl + url.TrimStart('/');
            }
            string form = string.Join("&", (data["content"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(c => $"{c["key"]}={Text(c["value"])}"));
            string user = (string)data["user"];
            using var handler = new HttpClientHandler { UseProxy = false };
            if (!string.IsNullOrEmpty(user))
            {
                handler.Credentials = new NetworkCredential(user, (string)data["password"]);
            }
            int timeout = (int?)data["timeout"] ?? 0;
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeout > 0 ? timeout : 30000) };
            string method = form.Length > 0 ? "POST" : "GET";
            string response = "";
            try
            {
                HttpResponseMessage rsp = form.Length > 0
                    ? await http.PostAsync(url, new StringContent(form, Encoding.ASCII, "application/x-www-form-urlencoded"))
                    : await http.GetAsync(url);
                rsp.EnsureSuccessStatusCode();
                response = await rsp.Content.ReadAsStringAsync();
                Log.Line($"{kind.ToUpperInvariant()} {id} {method} {url} -> {(int)rsp.StatusCode}, {response.Length} chars");
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is UriFormatException || ex is InvalidOperationException)
            {
                Log.Line($"{kind.ToUpperInvariant()} {id} {method} {url} failed: {ex.Message}");
            }
            return Reply.Json(HttpStatusCode.OK, new JObject { ["response"] = response });
        }

        private static JObject InnerData(string body)
        {
            JToken data = ParseObject(body)?["data"];
            return data?.Type == JTokenType.String ? ParseObject((string)data) : data as JObject;
        }

        private static JObject ParseObject(string text)
        {
            try
            {
                return JToken.Parse(text) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private string Known(string id) => containers.ContainsKey(id) ? "" : " (not registered in this run)";

        private static string Text(JToken t) =>
            t == null ? "" : t.Type == JTokenType.Float ? ((double)t).ToString("R", CultureInfo.InvariantCulture)
                : t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);

        private static string Date(JToken msDate)
        {
            try
            {
                return DateTimeOffset.FromUnixTimeMilliseconds((long)msDate).UtcDateTime.ToString("O");
            }
            catch (Exception)
            {
                return Text(msDate);
            }
        }

        private static string OneLine(string text) =>
            (text ?? "").Replace("\r", "").Trim().Replace("\n", " | ");

        private sealed class Reply
        {
            public Reply(HttpStatusCode status, string body)
            {
                Status = status;
                Body = body;
            }

            public HttpStatusCode Status { get; }
            public string Body { get; }
            public byte[] File { get; init; }

            public static Reply Json(HttpStatusCode status, JObject body) => new Reply(status, body.ToString(Formatting.None));
        }
    }
}
