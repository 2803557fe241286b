// The host's implementations of 327's service interfaces: IShutdownHandler (hub: client asked to shut down, or the client connection is
// gone), IDiskChecker (free space before installs), ILegacyClientConfigReader (the proxy the
// installed client is configured with, for the backend HTTP client).
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using QuaneVex.Logger;
using QuaneVex.ManagedDeploy.WingetManagementService.Communication;
using QuaneVex.ManagedDeploy.WingetManagementService.Enums;
using QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;
using QuaneVex.ManagedDeploy.WingetManagementService.Options;

namespace QuaneVex.ManagedDeploy.WingetManagementService.Services;

/// <summary>Ends the process: stops the host, which then exits with the given code.</summary>
public sealed class ShutdownHandler : IShutdownHandler
{
    private readonly IHostApplicationLifetime _lifetime;

    public ShutdownHandler(IHostApplicationLifetime lifetime) => _lifetime = lifetime;

    public int ShutdownEnvironment(int exitCode)
    {
        SELogger.LogInformation($"Shutting down with exit code {exitCode}");
        Environment.ExitCode = exitCode;
        _lifetime.StopApplication();
        return exitCode;
    }
}

/// <summary>Free space of the system drive (C:\ on Windows, / elsewhere) against ManagedDeployOptions.MinDiskFreeInMB.</summary>
public sealed class DiskChecker : IDiskChecker
{
    private readonly ManagedDeployOptions _options;

    public DiskChecker(IOptions<ManagedDeployOptions> options) => _options = options.Value;

    public bool HasFreeSpace()
    {
        string root = OperatingSystem.IsWindows()
            ? Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\"
            : "/";
        long free = new DriveInfo(root).AvailableFreeSpace;
        return free >= (long)_options.MinDiskFreeInMB * 1024 * 1024;
    }
}

/// <summary>
/// The proxy of the installed client: its config folder is HKLM\SOFTWARE\QuaneVex "Path" + \config,
/// and se3_mac.conf (else se3_cc.conf) holds proxyType, proxyUrl, proxyPort, proxyDomain, proxyUser
/// and proxyPassword as key=value lines, the way the toolkit (340) and the client (315) read them.
/// Null when there is no such file, or off Windows.
/// </summary>
public sealed class LegacyClientConfigReader : ILegacyClientConfigReader
{
    private readonly IRegistryReader _registry;

    public LegacyClientConfigReader(IRegistryReader registry) => _registry = registry;

    public ProxySettings? GetProxySettings()
    {
        if (!OperatingSystem.IsWindows())
        {
            // The client's registry exists only on Windows (off it, Registry.LocalMachine is null).
            return null;
        }

        string? installPath;
        try
        {
            installPath = _registry.GetValueFromMachine("Path");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            SELogger.LogDebug("No client registry to read the proxy from: " + ex.Message);
            return null;
        }
        if (string.IsNullOrEmpty(installPath))
        {
            return null;
        }

        var folder = Path.Combine(installPath, "config");
        var file = new[] { "se3_mac.conf", "se3_cc.conf" }.Select(f => Path.Combine(folder, f)).FirstOrDefault(File.Exists);
        return file == null ? null : Parse(File.ReadAllLines(file));
    }

    public static ProxySettings Parse(IEnumerable<string> lines)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            int index = line.IndexOf('=');
            if (line.StartsWith('#') || index < 0) continue;
            values[line[..index].Trim()] = line[(index + 1)..].Trim();
        }
        string Get(string key) => values.TryGetValue(key, out var v) ? v : string.Empty;

        var url = Get("proxyUrl");
        ProxyType type;
        if (!Enum.TryParse(Get("proxyType"), true, out type))
        {
            // The client's own types (HTTP, SOCKS...) mean a proxy it was given.
            type = string.IsNullOrEmpty(url) ? ProxyType.NO : ProxyType.CUSTOM;
        }
        return new ProxySettings
        {
            Type = type,
            Url = url,
            Port = int.TryParse(Get("proxyPort"), out var port) ? port : null,
            Domain = Get("proxyDomain"),
            User = Get("proxyUser"),
            Password = Get("proxyPassword")
        };
    }
}
