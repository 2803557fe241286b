using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaneVex.ManagedDeploy.WingetManagementService;
using QuaneVex.ManagedDeploy.WingetManagementService.Helper;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using QuaneVex.SmartDeploy.Intercom;
using WindowsPackageManager.Interop;
using Host = QuaneVex.ManagedDeploy.WingetManagementService.Host.Program;

namespace ManagedDeploy.Tests;

internal sealed class RecordingShutdown : IShutdownHandler
{
    public List<int> ExitCodes { get; } = new();
    public int ShutdownEnvironment(int exitCode) { lock (ExitCodes) ExitCodes.Add(exitCode); return exitCode; }
}

/// <summary>The program as the client (315's ManagedDeployModule) meets it: the host's hub on /SDHub, reached over SignalR.</summary>
public class HubTests
{
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task InitData_and_NewToken_set_the_container_and_the_token_the_backend_calls_carry()
    {
        WinGetStandInState.Current = Support.State([Support.Package("Vendor.App", "1.0")], ("Vendor.App", "1.0"));
        int port = FreePort();
        var backend = new RecordingBackend();
        var shutdown = new RecordingShutdown();
        var app = Host.Build(
            [$"--Urls=http://127.0.0.1:{port}", $"--ManagedDeployOptions:StatusDatabasePath={Support.TempFile("status.json")}", "--SELogger:ConsoleLogging=false"],
            services =>
            {
                services.AddSingleton<IHttpClientFactory>(backend);
                services.AddSingleton<IShutdownHandler>(shutdown);
            });
        await app.StartAsync();
        try
        {
            var com = app.Services.GetRequiredService<IComService>();
            Assert.False(com.IsInitialized);

            await using var client = new HubConnectionBuilder().WithUrl($"http://127.0.0.1:{port}{Host.HubPath}").Build();
            await client.StartAsync();
            await client.InvokeAsync("InitData", new InitData { ContainerId = "C-42", ConfigUrl = "http://ignored.example/", Token = "t1" });

            Assert.True(com.IsInitialized);
            Assert.Equal("C-42", com.ContainerId);

            await client.InvokeAsync("NewToken", "t2");
            await com.GetPackageWishlist();
            (HttpMethod method, string url, string token, string _) = backend.Requests.Last(r => r.Url.EndsWith("/wishlist"));
            Assert.Equal((HttpMethod.Get, "https://beta-config.example/managed-deploy/C-42/wishlist", "t2"), (method, url, token));

            // After InitData the hosted service sends its first scan (the stand-in's installed package).
            for (int i = 0; i < 100 && !backend.Requests.ToList().Any(r => r.Url.EndsWith("/scanresult")); i++) await Task.Delay(100);
            var scan = backend.Requests.ToList().First(r => r.Url.EndsWith("/scanresult"));
            Assert.Contains("Vendor.App", scan.Body);
            Assert.Contains("\"containerId\":\"C-42\"", scan.Body);

            await client.InvokeAsync("Shutdown", new ShutdownRequest { Reason = "test" });
            Assert.Contains(0, shutdown.ExitCodes);
        }
        finally
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    [Fact]
    public async Task A_401_after_a_token_refresh_the_client_never_answered_asks_for_a_token_again()
    {
        int port = FreePort();
        var app = Host.Build([$"--Urls=http://127.0.0.1:{port}", $"--ManagedDeployOptions:StatusDatabasePath={Support.TempFile("status.json")}", "--SELogger:ConsoleLogging=false"],
            services =>
            {
                services.AddSingleton<IHttpClientFactory>(new RecordingBackend { Unauthorized = 100 });
                services.AddSingleton<IShutdownHandler>(new RecordingShutdown());
            });
        await app.StartAsync();
        try
        {
            var com = app.Services.GetRequiredService<IComService>();
            await using var client = new HubConnectionBuilder().WithUrl($"http://127.0.0.1:{port}{Host.HubPath}").Build();
            int refreshes = 0;
            client.On("RefreshToken", () => Interlocked.Increment(ref refreshes));
            await client.StartAsync();
            await client.InvokeAsync("InitData", new InitData { ContainerId = "C-42", Token = "old" });

            _ = com.GetPackageWishlist();
            await Task.Delay(TimeSpan.FromSeconds(32));
            _ = com.GetPackageWishlist();
            for (int i = 0; i < 50 && refreshes < 2; i++) await Task.Delay(100);

            Assert.Equal(2, refreshes);
        }
        finally
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    [Fact]
    public void A_settings_file_without_the_ManagedDeployOptions_section_keeps_its_other_sections_and_loads()
    {
        var path = Support.TempFile("ManagedDeployConfig.json");
        File.WriteAllText(path, "{\"SELogger\":{\"FileName\":\"own.log\"}}");

        ManagedDeployLocalConfigHelper.CreateOrUpdateLocalConfig(path);
        var builder = new ConfigurationBuilder();
        builder.AddJsonFileWithFilteredDefaults(path);
        var config = builder.Build();

        Assert.Equal("own.log", config["SELogger:FileName"]);
    }
}

public class ProxyTests
{
    [Fact]
    public void The_clients_proxy_lines_become_ProxySettings()
    {
        var proxy = QuaneVex.ManagedDeploy.WingetManagementService.Services.LegacyClientConfigReader.Parse(
            ["# client", "proxyType=CUSTOM", "proxyUrl=proxy.lan", "proxyPort=3128", "proxyUser=u", "proxyDomain=d", "proxyPassword=p"]);
        Assert.Equal((QuaneVex.ManagedDeploy.WingetManagementService.Enums.ProxyType.CUSTOM, "proxy.lan", (int?)3128, "u", "d", "p"),
            (proxy.Type, proxy.Url, proxy.Port, proxy.User, proxy.Domain, proxy.Password));

        var legacyType = QuaneVex.ManagedDeploy.WingetManagementService.Services.LegacyClientConfigReader.Parse(["proxyType=HTTP", "proxyUrl=proxy.lan"]);
        Assert.Equal(QuaneVex.ManagedDeploy.WingetManagementService.Enums.ProxyType.CUSTOM, legacyType.Type);
    }
}
