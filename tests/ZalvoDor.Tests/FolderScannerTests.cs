using ZalvoDor.Services;

namespace ZalvoDor.Tests;

public sealed class FolderScannerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zalvodor-folder").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Reads the disk, refusing the directories named in <see cref="Denied"/>.</summary>
    private sealed class DenyingReader : IFolderDirectoryReader
    {
        public HashSet<string> Denied { get; } = [];
        /// <summary>
        /// Records every options object so the test can check how the scanner enumerates.
        /// </summary>
        public List<EnumerationOptions> Options { get; } = [];

        public IEnumerable<FileInfo> EnumerateFiles(DirectoryInfo directory, EnumerationOptions options)
        {
            Options.Add(options);
            // Refusal matches the directory's own name, not its full path.
            if (Denied.Contains(directory.Name)) throw new UnauthorizedAccessException(directory.FullName);
            return directory.EnumerateFiles("*", options);
        }

        public IEnumerable<DirectoryInfo> EnumerateDirectories(DirectoryInfo directory, EnumerationOptions options) =>
            directory.EnumerateDirectories("*", options);
    }

    private string Touch(string relative)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [0]);
        return path;
    }

    [Fact]
    public void DeniedDirectoryKeepsSiblingsAndRetryKeepsIds()
    {
        Touch("a/one.png");
        Touch("b/two.JPG");
        Touch("b/notes.txt");
        var reader = new DenyingReader { Denied = { "a" } };
        var scanner = new FolderScanner(reader);
        // The root has a trailing separator here and none below, yet paths and ids must match
        // across both scans.
        var partial = scanner.Scan(_root + Path.DirectorySeparatorChar, recursive: true);
        // The refused folder makes the scan unavailable but keeps its siblings' files. The .txt
        // file is not listed, while the upper-case .JPG is.
        Assert.False(partial.Available);
        var two = Assert.Single(partial.Files);
        Assert.EndsWith("two.JPG", two.Path);
        Assert.True(two.Id < 0);
        // The scanner walks folders itself. It uses no built-in recursion and no silent skipping
        // of inaccessible folders, and it skips reparse points.
        Assert.All(reader.Options, options => Assert.False(options.RecurseSubdirectories || options.IgnoreInaccessible));
        Assert.All(reader.Options, options => Assert.True(options.AttributesToSkip.HasFlag(FileAttributes.ReparsePoint)));

        reader.Denied.Clear();
        var full = scanner.Scan(_root, recursive: true);
        Assert.True(full.Available);
        Assert.Equal(2, full.Files.Count);
        Assert.Equal(two.Id, full.Files.Single(f => f.Path == two.Path).Id);
        // IdOf normalises the path, so the "." segment maps to the same id.
        Assert.Equal(full.Files.Single(f => f.Path.EndsWith("one.png")).Id, scanner.IdOf(Path.Combine(_root, "a", ".", "one.png")));
    }

    [Fact]
    public void MissingRootIsEmptyAndAvailableAndTopLevelScanSkipsNested()
    {
        var scanner = new FolderScanner(new DenyingReader());
        var gone = scanner.Scan(Path.Combine(_root, "gone"), false);
        // A missing root reads as empty, available and missing.
        Assert.Equal((0, true, true), (gone.Files.Count, gone.Available, gone.Missing));
        Touch("top.png");
        Touch("nested/deep.png");
        var top = scanner.Scan(_root, recursive: false);
        Assert.False(top.Missing);
        Assert.Single(top.Files);
    }

    [Fact]
    public void ForgottenPathsGetNewIdsAndOthersKeepTheirs()
    {
        var scanner = new FolderScanner(new DenyingReader());
        var a = scanner.IdOf(Path.Combine(_root, "a.png"));
        var b = scanner.IdOf(Path.Combine(_root, "b.png"));
        scanner.Forget([Path.Combine(_root, "a.png")]);
        Assert.Equal(b, scanner.IdOf(Path.Combine(_root, "b.png")));
        Assert.NotEqual(a, scanner.IdOf(Path.Combine(_root, "a.png")));
        // A forgotten id no longer resolves to any path.
        Assert.Null(scanner.PathOf(a));
    }
}
