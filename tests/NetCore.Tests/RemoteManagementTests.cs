using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities.NamedPipes;
using QuaneVex.RemoteManagement;
using QuaneVex.RemoteManagement.Authentication;
using QuaneVex.RemoteManagement.DataProvider;
using Xunit;

namespace NetCore.Tests;

/// <summary>336: commands go through CommandManager to their provider and the reply is published.</summary>
public class RemoteManagementTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "rmm-test-" + Guid.NewGuid().ToString("N"));

    public RemoteManagementTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "hello");
        File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "world123");
    }

    public void Dispose() => Directory.Delete(root, true);

    private static JObject Send(string room, string session, CommandType type, object payload, bool skipCredentials = true, LocalCredentials credentials = null)
    {
        var command = new DataCommand(room, session, credentials, null, type, skipCredentials)
        {
            RawRequestPayload = JObject.FromObject(payload)
        };
        JObject reply = null;
        CommandManager.Instance.receive(command, c => { reply = c.ResponsePayload.ToJson(); return true; });
        return reply;
    }

    [Fact]
    public void Explorer_lists_creates_copies_and_sizes_a_folder()
    {
        var listed = Send("r1", "s1", CommandType.LIST_FOLDER, new { File = new { Path = root, Type = "DIRECTORY" } });
        Assert.Equal("OK", (string)listed["Result"]["Type"]);
        var names = listed["File"]["Children"].Select(c => (string)c["Name"]).OrderBy(n => n).ToList();
        Assert.Equal(new[] { "a.txt", "sub" }, names);
        Assert.Equal("FILE", (string)listed["File"]["Children"].First(c => (string)c["Name"] == "a.txt")["Type"]);

        var target = Path.Combine(root, "new");
        Send("r1", "s1", CommandType.CREATE_FOLDER, new { File = new { Path = target, Type = "DIRECTORY" } });
        Assert.True(Directory.Exists(target));

        var copied = Send("r1", "s1", CommandType.COPY_FILE, new
        {
            File = new { Path = Path.Combine(root, "a.txt"), Type = "FILE" },
            To = new { Path = Path.Combine(target, "c.txt"), Type = "FILE" }
        });
        Assert.Equal("OK", (string)copied["Result"]["Type"]);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "c.txt")));

        var size = Send("r1", "s1", CommandType.SHOW_FOLDER_SIZE, new { File = new { Path = root, Type = "DIRECTORY" } });
        Assert.Equal(5 + 8 + 5, (long)size["File"]["SizeInBytes"]);
    }

    [Fact]
    public void A_command_without_credentials_is_refused()
    {
        var reply = Send("r2", "s1", CommandType.LIST_FOLDER, new { File = new { Path = root, Type = "DIRECTORY" } }, skipCredentials: false);
        Assert.Equal("ERROR", (string)reply["Result"]["Type"]);
        Assert.Equal("INVALID_CREDENTIALS", (string)reply["Result"]["Code"]);
    }

    [Fact]
    public void A_command_no_provider_serves_answers_command_not_found()
    {
        var reply = Send("r3", "s1", CommandType.UNKNOWN, new { });
        Assert.Equal("COMMAND_NOT_FOUND", (string)reply["Result"]["Code"]);
    }

    [Fact]
    public void Deleting_a_missing_file_reports_an_error_instead_of_throwing()
    {
        var reply = Send("r4", "s1", CommandType.DELETE_FILE, new { File = new { Path = Path.Combine(root, "nope.txt"), Type = "FILE" } });
        Assert.Equal("ERROR", (string)reply["Result"]["Type"]);
    }

    [Fact]
    public async Task ClientPipe_reads_the_framed_arguments_the_parent_writes()
    {
        var pipeId = "rmm-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        using var server = new NamedPipeServerStream(pipeId, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var received = new TaskCompletionSource<string>();
        var client = new ClientPipe(".", pipeId, p => p.StartStringReaderAsync());
        client.DataReceived += (s, e) => received.TrySetResult(e.String);
        var connect = Task.Run(client.Connect);
        await server.WaitForConnectionAsync();
        await connect;

        var json = "{\"containerId\":\"c1\",\"socketUrl\":\"http://127.0.0.1:1\"}";
        var body = Encoding.UTF8.GetBytes(json);
        await server.WriteAsync(BitConverter.GetBytes(body.Length));
        await server.WriteAsync(body);
        await server.FlushAsync();

        var got = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("c1", (string)JObject.Parse(got)["containerId"]);
        client.Close();
    }
}
