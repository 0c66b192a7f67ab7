using ZalvoDor;

namespace ZalvoDor.Tests;

/// Settings is one static store; the tests that use it run one at a time.
[CollectionDefinition("Settings", DisableParallelization = true)]
public sealed class SettingsCollection;

[Collection("Settings")]
public sealed class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zd-settings-").FullName;

    public SettingsTests() => Settings.UseFolder(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ValueRoundTripsThroughTheFileAndNullRemovesIt()
    {
        Settings.Set("Format", "jpg");
        // UseFolder rereads the file, so this checks what was written rather than the copy in
        // memory.
        Settings.UseFolder(_dir);
        Assert.Equal("jpg", Settings.Get("Format"));
        Assert.Contains("\"Format\"", File.ReadAllText(Path.Combine(_dir, "settings.json")));

        // A null value removes the key.
        Settings.Set("Format", null);
        Settings.UseFolder(_dir);
        Assert.Null(Settings.Get("Format"));
    }

    [Fact]
    public void UnchangedValueDoesNotRewriteTheFile()
    {
        Settings.Set("Key", "v");
        string path = Path.Combine(_dir, "settings.json");
        // The file is stamped with a past time, so any rewrite by the second Set shows up as a
        // changed time.
        DateTime written = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(path, written);
        Settings.Set("Key", "v");
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));
    }

    [Fact]
    public void GetBoolReadsOneAndZeroAndFallsBackOtherwise()
    {
        Settings.Set("A", "1");
        Settings.Set("B", "0");
        // Only "1" and "0" are read; "yes" gives the fallback.
        Settings.Set("C", "yes");
        Assert.True(Settings.GetBool("A", false));
        Assert.False(Settings.GetBool("B", true));
        Assert.True(Settings.GetBool("C", true));
    }

    [Fact]
    public void CorruptFileReadsAsEmpty()
    {
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ not json");
        Settings.UseFolder(_dir);
        Assert.Null(Settings.Get("Anything"));
    }

    [Fact]
    public void RequiredWriteGivesUpWhileAnotherProcessHoldsTheLock()
    {
        using FileStream held = new(Path.Combine(_dir, "settings.json.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // With the lock file held exclusively, SetRequired keeps trying and then throws. The range
        // asks for at least 4.5 seconds of waiting.
        Assert.ThrowsAny<IOException>(() => Settings.SetRequired("Key", "v"));
        Assert.InRange(clock.Elapsed.TotalSeconds, 4.5, 30);
    }
}
