using System.Text.Json;
using Microsoft.Extensions.Options;
using QuaneVex.ManagedDeploy.WingetManagementService.Options;
using QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement.Wishlist;

namespace QuaneVex.ManagedDeploy.WingetManagementService.PatchManagement;

/// <summary>One stored package report, as the JSON of its PackageWishlistResponseReportDTO.</summary>
public class WishlistResult
{
    public WishlistResult(string resultJson)
    {
        ResultJson = resultJson;
        CreatedAt = DateTime.Now;
    }

    public string ResultJson { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class PackageAttemptRecord
{
    public string PackageId { get; set; } = string.Empty;
    public string? DesiredVersion { get; set; }
    public int Attempts { get; set; }
    public int? LastStatus { get; set; }
}

public class OSUpdateAttemptRecord
{
    public string UpdateId { get; set; } = string.Empty;
    public int ResultCode { get; set; }
    public OSUpdateStage Stage { get; set; }
    public int Count { get; set; }
}

/// <summary>
/// The status store that PatchManagementService, WishlistHandler, WishlistStatusTracker and
/// OSUpdateHandler share. It keeps what must outlive a restart: wishlist results not yet accepted
/// by the backend (resent at the next start), the attempt counts per package and desired version,
/// and the OS update attempt counters, in a JSON file (ManagedDeployOptions.StatusDatabasePath)
/// written on each change.
/// </summary>
public class WishlistStatusDBContext
{
    private sealed class Content
    {
        public List<WishlistResult> WishlistResults { get; set; } = [];
        public List<PackageAttemptRecord> PackageAttempts { get; set; } = [];
        public List<OSUpdateAttemptRecord> OSUpdateAttempts { get; set; } = [];
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _lock = new();
    private readonly string _path;
    private readonly Content _content;

    public WishlistStatusDBContext(IOptions<ManagedDeployOptions> options)
    {
        var configured = options?.Value?.StatusDatabasePath ?? throw new ArgumentNullException(nameof(options));
        _path = Path.IsPathRooted(configured) ? configured : Path.Combine(AppContext.BaseDirectory, configured);
        _content = Load(_path);
    }

    public string FilePath => _path;

    public List<WishlistResult> GetWishlistResults()
    {
        lock (_lock) return _content.WishlistResults.ToList();
    }

    public void AddWishlistResult(WishlistResult result)
    {
        lock (_lock)
        {
            _content.WishlistResults.Add(result);
            Save();
        }
    }

    public void FlushWishlistResults()
    {
        lock (_lock)
        {
            _content.WishlistResults.Clear();
            Save();
        }
    }

    /// <summary>Counts one more attempt for this update, result code and stage, and returns the count.</summary>
    public int CountOSUpdateAttempt(string updateId, int resultCode, OSUpdateStage stage)
    {
        lock (_lock)
        {
            var record = _content.OSUpdateAttempts.FirstOrDefault(r => r.UpdateId == updateId && r.ResultCode == resultCode && r.Stage == stage);
            if (record == null)
            {
                record = new OSUpdateAttemptRecord { UpdateId = updateId, ResultCode = resultCode, Stage = stage };
                _content.OSUpdateAttempts.Add(record);
            }
            record.Count++;
            Save();
            return record.Count;
        }
    }

    public PackageAttemptRecord? GetPackageAttempt(string packageId)
    {
        lock (_lock) return _content.PackageAttempts.FirstOrDefault(r => string.Equals(r.PackageId, packageId, StringComparison.OrdinalIgnoreCase));
    }

    public void SetPackageAttempt(PackageAttemptRecord record)
    {
        lock (_lock)
        {
            _content.PackageAttempts.RemoveAll(r => string.Equals(r.PackageId, record.PackageId, StringComparison.OrdinalIgnoreCase));
            _content.PackageAttempts.Add(record);
            Save();
        }
    }

    public void KeepPackageAttempts(ICollection<string> packageIds)
    {
        lock (_lock)
        {
            _content.PackageAttempts.RemoveAll(r => !packageIds.Contains(r.PackageId, StringComparer.OrdinalIgnoreCase));
            Save();
        }
    }

    private static Content Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<Content>(File.ReadAllText(path), JsonOptions) ?? new Content();
            }
        }
        catch (JsonException)
        {
            // An unreadable store starts empty; the next write replaces it.
        }
        return new Content();
    }

    private void Save()
    {
        var folder = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        File.WriteAllText(_path, JsonSerializer.Serialize(_content, JsonOptions));
    }
}
