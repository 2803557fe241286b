using System.Net;
using System.Text;
using Microsoft.Extensions.Options;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using QuaneVex.ManagedDeploy.WingetManagementService.Options;
using WindowsPackageManager.Interop;

// The winget stand-in's state and SELogger's writer are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagedDeploy.Tests;

internal static class Support
{
    private static readonly object Gate = new();
    private static bool _loggerReady;

    /// <summary>SELogger's static Log* methods need one SELogger made first (the host makes it at start).</summary>
    public static void EnsureLogger()
    {
        lock (Gate)
        {
            if (_loggerReady) return;
            var folder = Path.Combine(Path.GetTempPath(), "md-tests-logs");
            new SELoggerProvider(new SELoggerOptions { FolderPath = folder, FileName = "tests.log", MaxFileSizeKB = 1024, MaxRollBackupFiles = 1 }).CreateLogger("tests");
            _loggerReady = true;
        }
    }

    public static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("md-tests").FullName, name);

    public static IOptions<ManagedDeployOptions> Options(int maxAttempts = 3) => Microsoft.Extensions.Options.Options.Create(new ManagedDeployOptions
    {
        MaxAttempts = maxAttempts,
        MinDiskFreeInMB = 1,
        WingetOpTimeoutInMins = 5,
        PathForInstallerLog = Directory.CreateTempSubdirectory("md-tests-installerlogs").FullName,
        StatusDatabasePath = TempFile("status.json")
    });

    /// <summary>A machine with winget: catalog "winget" and what is installed.</summary>
    public static WinGetStandInState State(IEnumerable<StandInPackage> catalog, params (string Id, string Version)[] installed) => new()
    {
        Catalogs = new(StringComparer.OrdinalIgnoreCase) { ["winget"] = catalog.ToList() },
        Installed = installed.Select(i => new StandInInstalled { Id = i.Id, Name = i.Id, Version = i.Version }).ToList()
    };

    public static StandInPackage Package(string id, params string[] versions) => new()
    {
        Id = id,
        Name = id,
        Versions = versions.Select(v => new StandInVersion
        {
            Version = v,
            Installers = [new StandInInstaller { Type = Microsoft.Management.Deployment.PackageInstallerType.Exe }]
        }).ToList()
    };
}

internal sealed class FreeDisk : IDiskChecker
{
    public bool HasFreeSpace() => true;
}

/// <summary>Stands in for the backend's HTTP: records each request and answers GET wishlist with the given JSON.</summary>
internal sealed class RecordingBackend : HttpMessageHandler, IHttpClientFactory
{
    public string WishlistJson { get; set; } = "{\"packages\":[]}";
    /// <summary>How many of the next requests are answered 401.</summary>
    public int Unauthorized { get; set; }
    public List<(HttpMethod Method, string Url, string Token, string Body)> Requests { get; } = new();

    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests)
        {
            Requests.Add((request.Method, request.RequestUri!.ToString(), request.Headers.GetValues("token").Single(), body));
            if (Unauthorized-- > 0) return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }
        var answer = request.Method == HttpMethod.Get && request.RequestUri!.AbsolutePath.EndsWith("/wishlist") ? WishlistJson : "{}";
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
    }
}
