namespace ZalvoDor.Tests;

/// The repository's src/ folder, found upward from the test binaries, for the tests that read the sources as text.
internal static class SourceTree
{
    internal static readonly string Src = Find();

    private static string Find()
    {
        // Walks up from the test binaries' folder to the first one holding src/ZalvoDor.csproj.
        // Reaching the root without one throws.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "ZalvoDor.csproj"))) return Path.Combine(dir.FullName, "src");
        throw new DirectoryNotFoundException("src/ZalvoDor.csproj");
    }
}
