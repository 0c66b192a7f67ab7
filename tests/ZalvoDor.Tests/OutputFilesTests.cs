using System.Globalization;
using ZalvoDor.Capture;
using ZalvoDor.Services;

namespace ZalvoDor.Tests;

public sealed class OutputFilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zd-output-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Staging files are created beside the target under this name pattern.
    /// </summary>
    private string[] Staging() => Directory.GetFiles(_dir, ".ZalvoDor-*.tmp");

    [Fact]
    public void FileNameExpandsTokensAndReplacesForbiddenCharacters()
    {
        var name = OutputFiles.FileName("Shot {yyyy}-{MM}-{dd} {HH}{mm}{ss} {mode} {width}x{height} a:b",
            new DateTime(2026, 10, 13, 9, 5, 7), CaptureMode.Window, 800, 600, "png");
        // ':' is forbidden in Windows file names and becomes '_'.
        Assert.Equal("Shot 2026-10-13 090507 window 800x600 a_b.png", name);
        // '<', '|', '>' and the tab are replaced too, and {mode} for AllMonitors is "all".
        Assert.Equal("all _x_y_ _.jpg", OutputFiles.FileName("{mode} <x|y> \t", default, CaptureMode.AllMonitors, 1, 1, "jpg"));
    }

    [Fact]
    public void DateTokensUseTheGregorianCalendarWhateverTheCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // Thai culture defaults to the Buddhist calendar, where 2026 would be written as 2569.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try { Assert.Equal("2026-10-13.png", OutputFiles.FileName("{yyyy}-{MM}-{dd}", new DateTime(2026, 10, 13), CaptureMode.Region, 1, 1, "png")); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void NextPathReservesTheFirstFreeNameInANewFolder()
    {
        var folder = Path.Combine(_dir, "new");
        var first = OutputFiles.NextPath(folder, "a.png");
        var second = OutputFiles.NextPath(folder, "a.png");
        Assert.Equal(Path.Combine(folder, "a.png"), first);
        // The first call's file already exists, so the second call gets a " (2)" suffix.
        Assert.Equal(Path.Combine(folder, "a (2).png"), second);
        Assert.True(File.Exists(second));
        // The reserved name is held by an empty placeholder file.
        Assert.Equal(0, new FileInfo(second).Length);
    }

    [Fact]
    public void AFailingWriterLeavesTheOriginalAndNoStagingFile()
    {
        var path = Path.Combine(_dir, "existing.png");
        File.WriteAllText(path, "original");
        var failure = new IOException("Simulated interrupted write.");
        var thrown = Assert.Throws<IOException>(() => OutputFiles.WriteAtomic(path, true, stream =>
        {
            stream.WriteByte(1);
            throw failure;
        }));
        // The writer's own exception must surface, not a wrapper.
        Assert.Same(failure, thrown);
        Assert.Equal("original", File.ReadAllText(path));
        Assert.Empty(Staging());
    }

    [Fact]
    public void WriteAtomicReplacesOnlyWhenAsked()
    {
        var path = Path.Combine(_dir, "existing.png");
        File.WriteAllText(path, "original");
        // With replace false, an existing target is an error and stays untouched.
        Assert.Throws<IOException>(() => OutputFiles.WriteAtomic(path, false, stream => stream.WriteByte(2)));
        Assert.Equal("original", File.ReadAllText(path));

        OutputFiles.WriteAtomic(path, true, stream => stream.WriteByte(3));
        Assert.Equal([3], File.ReadAllBytes(path));
        Assert.Empty(Staging());
    }

    [Fact]
    public void PublishUniqueNeverReplacesAndMovesTheSource()
    {
        var prior = Path.Combine(_dir, "video.mp4");
        File.WriteAllText(prior, "prior");
        var source = OutputFiles.NextPath(Path.Combine(_dir, "stage"), "recording.mp4");
        File.WriteAllText(source, "complete");

        var published = OutputFiles.PublishUnique(source, _dir, "video.mp4");

        // The existing video.mp4 holds the name, so the source moves to "video (2).mp4".
        Assert.Equal(Path.Combine(_dir, "video (2).mp4"), published);
        Assert.Equal("prior", File.ReadAllText(prior));
        Assert.Equal("complete", File.ReadAllText(published));
        Assert.False(File.Exists(source));
    }

    [Fact]
    public void PublishUniqueOfAMissingSourceThrowsAndCreatesNothing()
    {
        Assert.Throws<FileNotFoundException>(() => OutputFiles.PublishUnique(Path.Combine(_dir, "gone.mp4"), _dir, "video.mp4"));
        // No placeholder is reserved when the source is missing.
        Assert.Empty(Directory.GetFiles(_dir));
    }
}
