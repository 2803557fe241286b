// Tests of the central server stand-in's own rules that the client's job rests on.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using QuaneVex.Stubs.CentralServer;
using Xunit;

public class StandInServerTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("central-").FullName;
    private readonly StandInServer server;
    private readonly HttpClient http = new HttpClient();

    public StandInServerTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new StandInServer(new ServerOptions
        {
            Port = port, Customer = "12345678", SecretKey = "s3cret",
            AgentsFile = Path.Combine(dir, "agents.json"), LogFile = Path.Combine(dir, "received.log"),
        }, null);
        server.Start();
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, true);
    }

    private (HttpStatusCode, string) Send(HttpMethod method, string path, string body = null)
    {
        var req = new HttpRequestMessage(method, server.BaseUrl + path);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        HttpResponseMessage rsp = http.Send(req);
        return (rsp.StatusCode, rsp.Content.ReadAsStringAsync().Result);
    }

    // What Enigma.encrypt does on the client: AES-128-CBC, PKCS7, fixed IV, PBKDF2-SHA1(secretKey, ASCII(customer), 1000).
    private static string EnigmaEncrypt(string customer, string secretKey, string text)
    {
        using var aes = Aes.Create();
        aes.Key = new Rfc2898DeriveBytes(secretKey, Encoding.ASCII.GetBytes(customer), 1000, HashAlgorithmName.SHA1).GetBytes(16);
        aes.IV = Convert.FromHexString("12D723DFAE902390543F8AEE3423478E");
        byte[] plain = Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
    }

    [Fact]
    public void ValidateSecretAnswersThePlaintextOnlyForTheRightKey()
    {
        string random = Guid.NewGuid().ToString();
        var (status, body) = Send(HttpMethod.Post, "2/container/empty/validateSecret",
            new JObject { ["secret"] = EnigmaEncrypt("12345678", "s3cret", random) }.ToString());
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(random, (string)JObject.Parse(body)["secret"]);

        (status, body) = Send(HttpMethod.Post, "2/container/empty/validateSecret",
            new JObject { ["secret"] = EnigmaEncrypt("12345678", "other", random) }.ToString());
        // A wrong key fails the padding check or yields other text; either way the client sees no match.
        Assert.False(status == HttpStatusCode.OK && (string)JObject.Parse(body)["secret"] == random);
    }

    [Fact]
    public void AgentListComesFromTheUsersFile()
    {
        File.WriteAllText(Path.Combine(dir, "agents.json"),
            "// agents\n[{\"agentTypeName\":\"PingAgent\",\"id\":\"A-2\",\"name\":\"p\",\"interval\":5,\"settings\":{\"ip\":\"127.0.0.1\",\"count\":3}}]");
        var (status, body) = Send(HttpMethod.Get, "2/container/C-7");
        Assert.Equal(HttpStatusCode.OK, status);
        JObject agent = (JObject)Assert.Single(JArray.Parse(body));
        Assert.Equal("PingAgent", (string)agent["agentTypeName"]);
        Assert.Equal("C-7", (string)agent["parentId"]);
        Assert.Equal(5, (int)agent["interval"]);
        Assert.Equal("[]", (string)agent["pause"]);
        Assert.Equal(JTokenType.String, agent["settings"]["count"].Type);

        (status, _) = Send(HttpMethod.Get, "2/container/C-7/agent/A-9");
        Assert.Equal(HttpStatusCode.NotFound, status);
    }

    [Fact]
    public void MeasurementDataStringIsParsedAndLogged()
    {
        string data = "{\"measurements\":[{\"unit\":3,\"name\":\"size\",\"value\":267.5,\"msDate\":0,\"agentId\":\"A-1\"}]}";
        var (status, _) = Send(HttpMethod.Post, "3/measurement/C-7", new JObject { ["customer"] = "12345678", ["data"] = data }.ToString());
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("MEASUREMENT A-1 size=267.5 unit=3", File.ReadAllText(Path.Combine(dir, "received.log")));

        (status, _) = Send(HttpMethod.Post, "3/measurement/C-7", "{\"customer\":\"12345678\",\"data\":\"not json\"}");
        Assert.Equal(HttpStatusCode.BadRequest, status);
    }

    [Fact]
    public void TokenIsIssuedOnlyForTheChallengeAnsweredWithTheSecretKey()
    {
        // cloud mode (TokenCredentialInterceptor): GET /2/auth, then auth = HEX(SHA1(ASCII(secretKey + challenge)))
        var (status, body) = Send(HttpMethod.Get, "2/auth?customerId=12345678");
        Assert.Equal(HttpStatusCode.OK, status);
        JObject challenge = JObject.Parse(body);
        string Answer(string key) => Convert.ToHexString(SHA1.HashData(Encoding.ASCII.GetBytes(key + (string)challenge["auth"])));

        (status, body) = Send(HttpMethod.Post, "2/auth/token",
            new JObject { ["customerId"] = 12345678, ["id"] = challenge["id"], ["auth"] = Answer("wrong") }.ToString());
        Assert.Equal(HttpStatusCode.Unauthorized, status);

        challenge = JObject.Parse(Send(HttpMethod.Get, "2/auth?customerId=12345678").Item2);
        (status, body) = Send(HttpMethod.Post, "2/auth/token",
            new JObject { ["customerId"] = 12345678, ["id"] = challenge["id"], ["auth"] = Answer("s3cret") }.ToString());
        Assert.Equal(HttpStatusCode.OK, status);
        JObject token = JObject.Parse(body);
        Assert.False(string.IsNullOrEmpty((string)token["token"]));

        (status, body) = Send(HttpMethod.Post, "2/auth/refresh",
            new JObject { ["containerId"] = "C", ["token"] = token["token"], ["refreshToken"] = token["refreshToken"] }.ToString());
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.NotEqual((string)token["token"], (string)JObject.Parse(body)["token"]);
    }
    [Fact]
    public void UpdateIsOfferedOnlyAboveTheInstalledVersionAndItsFilesComeFromTheFolder()
    {
        string folder = Directory.CreateDirectory(Path.Combine(dir, "update")).FullName;
        File.WriteAllText(Path.Combine(folder, "QuaneVexUpdate_12.zip"), "zip");
        server.Dispose();
        var withUpdate = new StandInServer(new ServerOptions
        {
            Port = new Uri(server.BaseUrl).Port, AgentsFile = Path.Combine(dir, "agents.json"),
            LogFile = Path.Combine(dir, "received.log"), UpdateFolder = folder,
        }, null);
        withUpdate.Start();
        try
        {
            JObject answer = JObject.Parse(Send(HttpMethod.Get, "2/update/C-7?installedVersion=12").Item2);
            Assert.False((bool)answer["update"]);
            answer = JObject.Parse(Send(HttpMethod.Get, "2/update/C-7?installedVersion=11").Item2);
            Assert.True((bool)answer["update"]);
            Assert.Equal(12, (int)answer["availableVersion"]);
            Assert.Equal((HttpStatusCode.OK, "zip"), Send(HttpMethod.Get, "update/QuaneVexUpdate_12.zip?" + Guid.NewGuid()));
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "update/QuaneVexUpdater.exe").Item1);
        }
        finally
        {
            withUpdate.Dispose();
        }
    }

    [Fact]
    public void HttpMessageAnswersWhatTheDescribedRequestReturns()
    {
        // an occmessage URL is relative to the stand-in itself; a request that fails answers ""
        string body = new JObject { ["content"] = new JArray(), ["url"] = "2/update/C-7?installedVersion=3", ["timeout"] = 5000 }.ToString();
        var (status, answer) = Send(HttpMethod.Post, "2/container/C-7/occmessage", body);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False((bool)JObject.Parse((string)JObject.Parse(answer)["response"])["update"]);

        body = new JObject { ["content"] = new JArray(), ["url"] = server.BaseUrl + "no/route" }.ToString();
        Assert.Equal("", (string)JObject.Parse(Send(HttpMethod.Post, "2/container/C-7/httpmessage", body).Item2)["response"]);
    }
}
