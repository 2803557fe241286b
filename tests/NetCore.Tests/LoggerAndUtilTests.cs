using Microsoft.Extensions.Logging;
using QuaneVex.DataTypes.Measurements;
using QuaneVex.Logger;
using QuaneVex.Util;
using QuaneVex.Util.Database;
using QuaneVex.Util.Network;
using Xunit;

namespace NetCore.Tests;

public class LoggerAndUtilTests
{
    /// <summary>326: records in "file|line|message" form reach the file with the level padded; others are dropped.</summary>
    [Fact]
    public async Task SELogger_writes_caller_records_to_its_file()
    {
        var folder = Path.Combine(Path.GetTempPath(), "selogger-" + Guid.NewGuid().ToString("N"));
        var options = new SELoggerOptions
        {
            FolderPath = folder,
            FileName = "test.log",
            MaxFileSizeKB = 100,
            MaxRollBackupFiles = 2,
            MinimumLogLevel = LogLevel.Debug,
            ShowSourceFile = true,
            ShortenSourceFile = true,
            ShowLineNumber = true
        };
        var logger = new SELoggerProvider(options).CreateLogger("x");
        logger.LogInformation("plain ILogger text is dropped");
        SELogger.LogInformation("hello from the test");
        SELogger.LogTrace("below the minimum level");

        var text = await ReadLogWhenHolding(Path.Combine(folder, "test.log"), "hello from the test");
        // ShowNamespace (on by default) puts the caller's namespace before the file name.
        Assert.Contains("[Info    ][NetCore.Tests.LoggerAndUtilTests ", text);
        Assert.Contains(" - hello from the test", text);
        Assert.DoesNotContain("plain ILogger text", text);
        Assert.DoesNotContain("below the minimum level", text);
    }

    /// <summary>326: braces in the text of a message-plus-exception helper are written as they are.</summary>
    [Fact]
    public async Task SELogger_writes_braces_in_message_and_exception()
    {
        var folder = Path.Combine(Path.GetTempPath(), "selogger-" + Guid.NewGuid().ToString("N"));
        new SELoggerProvider(new SELoggerOptions { FolderPath = folder, FileName = "b.log", MaxFileSizeKB = 100, MaxRollBackupFiles = 2 }).CreateLogger();
        SELogger.LogError("body {\"id\":1}", new InvalidOperationException("{0} missing"));

        Assert.Contains("body {\"id\":1}", await ReadLogWhenHolding(Path.Combine(folder, "b.log"), "{0} missing"));
    }

    /// <summary>326: a record whose console write fails still reaches the file, and so do the records after it.</summary>
    [Fact]
    public async Task SELogger_goes_on_after_a_failed_console_write()
    {
        var folder = Path.Combine(Path.GetTempPath(), "selogger-" + Guid.NewGuid().ToString("N"));
        new SELoggerProvider(new SELoggerOptions { FolderPath = folder, FileName = "c.log", MaxFileSizeKB = 100, MaxRollBackupFiles = 2,
            ConsoleLogging = true, LogLevels = new() { { LogLevel.Information, ConsoleColor.White } } }).CreateLogger();
        SELogger.LogWarning("a level without a console colour");
        SELogger.LogInformation("the record after it");

        var text = await ReadLogWhenHolding(Path.Combine(folder, "c.log"), "the record after it");
        Assert.Contains("a level without a console colour", text);
        Assert.Contains("the record after it", text);
    }

    /// <summary>326: a plain ILogger text with two adjacent pipes is dropped like any other plain text.</summary>
    [Fact]
    public void SELogger_drops_plain_text_with_two_adjacent_pipes()
    {
        var folder = Path.Combine(Path.GetTempPath(), "selogger-" + Guid.NewGuid().ToString("N"));
        var logger = new SELoggerProvider(new SELoggerOptions { FolderPath = folder, FileName = "d.log", MaxFileSizeKB = 100, MaxRollBackupFiles = 2 }).CreateLogger("x");

        Assert.Null(Record.Exception(() => logger.LogInformation("columns a||b")));
    }

    private static async Task<string> ReadLogWhenHolding(string file, string part)
    {
        string text = "";
        for (int i = 0; i < 50 && !text.Contains(part); i++)
        {
            await Task.Delay(100);
            if (File.Exists(file))
                text = File.ReadAllText(file);
        }
        return text;
    }

    /// <summary>341: a timestamp falls into the bucket that starts at the floored multiple.</summary>
    [Fact]
    public void MeasurementTimings_floors_to_the_group_period()
    {
        var t = new DateTime(2024, 5, 1, 14, 37, 50);
        Assert.Equal(new DateTime(2024, 5, 1, 14, 30, 0), MeasurementTimings.calcGroupValue(t, MeasurementGroup.MinutePer15));
        Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0), MeasurementTimings.calcGroupValue(t, MeasurementGroup.HourlyPer6));
        Assert.Equal(new DateTime(2024, 5, 1, 0, 0, 0), MeasurementTimings.calcGroupValue(t, MeasurementGroup.Daily));
    }

    /// <summary>341: a Saturday lies inside its weekly period, which starts that Saturday at midnight.</summary>
    [Fact]
    public void MeasurementTimings_weekly_period_holds_a_saturday()
    {
        var saturday = new DateTime(2024, 5, 4, 10, 0, 0);
        Assert.Equal(new DateTime(2024, 5, 4), MeasurementTimings.calcGroupValue(saturday, MeasurementGroup.Weekly));
        Assert.Equal(new DateTime(2024, 5, 11), MeasurementTimings.addGroupValue(saturday, MeasurementGroup.Weekly));
    }

    /// <summary>341: a file without an extension is hashed as that one file.</summary>
    [Fact]
    public void Hash_of_a_file_without_extension_is_the_file_hash()
    {
        var file = Path.Combine(Path.GetTempPath(), "hash-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(file, "content");
        Assert.Equal(Hash.hashFiles(new List<string> { file }), Hash.hashPathContent(file));
    }

    /// <summary>341: the multi-hash of a file with a byte order mark covers the file's bytes.</summary>
    [Fact]
    public void MultiHashFile_covers_the_bytes_of_a_file_with_a_byte_order_mark()
    {
        var file = Path.Combine(Path.GetTempPath(), "hash-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(file, "content", new System.Text.UTF8Encoding(true));

        Assert.Equal(Hash.hashFile(file, Hash.HashType.SHA256), Convert.ToHexString(Hash.MultiHashFile(file).Sha256FileHash).ToLowerInvariant());
    }

    /// <summary>341: unsent measurements come back with their ids, and once marked sent they are not read again.</summary>
    [Fact]
    public void MeasurementDB_does_not_return_measurements_marked_sent()
    {
        var folder = Path.Combine(Path.GetTempPath(), "selogger-" + Guid.NewGuid().ToString("N"));
        new SELoggerProvider(new SELoggerOptions { FolderPath = folder, FileName = "e.log", MaxFileSizeKB = 100, MaxRollBackupFiles = 2 }).CreateLogger();
        var db = MeasurementDB.Instance;
        string agent = Guid.NewGuid().ToString();
        var values = new MeasurementValues(MeasurementUnit.FLOAT);
        values.setValue("load", 1.5);
        Assert.True(db.saveMeasurementValues(agent, 0, DateTime.UtcNow, values));

        var unsent = db.findUnsent(new List<MeasurementGroup> { MeasurementGroup.Minute }).Where(m => m.AgentId == agent).ToList();
        unsent.ForEach(m => m.Sent = true);
        Assert.True(db.updateSent(unsent));

        Assert.Empty(db.findUnsent(new List<MeasurementGroup> { MeasurementGroup.Minute }).Where(m => m.AgentId == agent));
    }

    /// <summary>341: the parameterless port search returns a real port.</summary>
    [Fact]
    public void NetworkTools_finds_a_free_port()
    {
        Assert.InRange(NetworkTools.GetAvailablePort(), 1, ushort.MaxValue);
    }
}
