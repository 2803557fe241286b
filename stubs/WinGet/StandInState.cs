// stubs/WinGet: the data behind the winget stand-in. Real winget reads its catalogs (sources such as
// "winget") from the network and finds installed packages in the registry and the MSIX store; the
// stand-in has them from a JSON file that the user writes, named by the environment variable
// QUANEVEX_WINGET_STATE, or from WinGetStandInState.Current set by a test. Installs, upgrades and
// uninstalls change the installed list (and write it back to that file).
//
// {
//   "catalogs": { "winget": [ { "id": "Vendor.App", "name": "App",
//       "versions": [ { "version": "1.2.0", "installers": [ { "type": "Msi", "scope": "System" } ],
//                       "installStatus": "Ok", "installerErrorCode": 0, "rebootRequired": false,
//                       "installDurationMs": 200 } ] } ] },
//   "installed": [ { "id": "Vendor.App", "name": "App", "version": "1.1.0", "catalog": "winget" } ]
// }
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WindowsPackageManager.Interop;

public sealed class WinGetStandInState
{
    public const string EnvironmentVariable = "QUANEVEX_WINGET_STATE";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static WinGetStandInState? _current;
    private static readonly object Gate = new();

    public Dictionary<string, List<StandInPackage>> Catalogs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<StandInInstalled> Installed { get; set; } = new();

    /// <summary>The file this state was read from; changes are written back to it.</summary>
    [JsonIgnore]
    public string? FilePath { get; set; }

    /// <summary>The state that the factory serves: set by a test, or read once from the file named by QUANEVEX_WINGET_STATE.</summary>
    public static WinGetStandInState? Current
    {
        get
        {
            lock (Gate)
            {
                if (_current == null)
                {
                    var path = Environment.GetEnvironmentVariable(EnvironmentVariable);
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        _current = Load(path);
                    }
                }
                return _current;
            }
        }
        set { lock (Gate) { _current = value; } }
    }

    public static WinGetStandInState Load(string path)
    {
        var state = JsonSerializer.Deserialize<WinGetStandInState>(File.ReadAllText(path), JsonOptions) ?? new WinGetStandInState();
        state.Catalogs = new Dictionary<string, List<StandInPackage>>(state.Catalogs, StringComparer.OrdinalIgnoreCase);
        state.FilePath = path;
        return state;
    }

    internal void Save()
    {
        if (FilePath != null)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }
    }

    internal object SyncRoot => Gate;
}

public sealed class StandInPackage
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<StandInVersion> Versions { get; set; } = new();
}

public sealed class StandInVersion
{
    public string Version { get; set; } = "";
    public List<StandInInstaller> Installers { get; set; } = new();
    /// <summary>What installing this version reports (Ok unless the state says otherwise).</summary>
    public Microsoft.Management.Deployment.InstallResultStatus InstallStatus { get; set; } = Microsoft.Management.Deployment.InstallResultStatus.Ok;
    public uint InstallerErrorCode { get; set; }
    public bool RebootRequired { get; set; }
    /// <summary>How long installing this version takes once it reports Installing (an installer is not instant).</summary>
    public int InstallDurationMs { get; set; } = 200;
}

public sealed class StandInInstaller
{
    public Microsoft.Management.Deployment.PackageInstallerType Type { get; set; } = Microsoft.Management.Deployment.PackageInstallerType.Exe;
    public Microsoft.Management.Deployment.PackageInstallerScope Scope { get; set; } = Microsoft.Management.Deployment.PackageInstallerScope.Unknown;
}

public sealed class StandInInstalled
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>The catalog the package came from; null for a package that only the local machine knows.</summary>
    public string? Catalog { get; set; } = "winget";
}
