using System.Globalization;
using System.IO;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// Records the demo run used by the website and landing recordings. The
/// command line selects this mode before Settings and the capture library
/// queue their first file write; the normal application configuration stays
/// untouched.
internal static class DemoMode
{
    private static string? _source;
    public static bool IsDemo { get; private set; }

    /// Recognizes "--demo" anywhere on the command line. The folder argument
    /// is an optional absolute path; otherwise LocalAppData/ZalvoDor receives
    /// the simulation.
    public static bool TryEnter(string[] args, string folder = "Demo")
    {
        // Matches "--demo" or "/demo" in any case and at any position. Without either switch, no
        // state is touched and the normal configuration stays in effect.
        if (!args.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase) ||
                           a.Equals("/demo", StringComparison.OrdinalIgnoreCase)))
            return false;
        IsDemo = true;
        // A relative folder name is placed under LocalAppData; the default "Demo" becomes
        // LocalAppData\ZalvoDor\Demo.
        var root = Path.IsPathFullyQualified(folder)
            ? Path.GetFullPath(folder)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalvoDor", folder);
        var library = Path.Combine(root, "Library");
        // Only Library is cleared on each entry, so seeding always starts from an empty library
        // while Settings and Screenshots carry over between runs.
        try { if (Directory.Exists(library)) Directory.Delete(library, recursive: true); }
        catch { /* last run remains usable if a preview still owns a file */ }

        // Settings must be redirected before the Set calls below, otherwise the demo values would
        // be written to the normal configuration.
        Settings.UseFolder(Path.Combine(root, "Settings"));
        Settings.Set("ActiveAlbum", "Library.kshot");
        CaptureLibrary.UseFolder(library);
        // Seed reads _source later. When it is null, Seed adds nothing and Screenshots falls back
        // to the demo root.
        _source = SourceFolder();
        var recent = _source is null ? Path.Combine(root, "Screenshots") : Path.Combine(_source, "Screenshots");
        Directory.CreateDirectory(recent);
        FolderCaptures.UseFolder(recent);
        Settings.Set("OutputFolder", Path.Combine(root, "Output"));
        return true;
    }

    public static void BeginSeed() => CaptureLibrary.BeginOpen(Seed);

    /// Development runs execute from the project output. Releases ship the
    /// same folder beside the application, so both layouts are recognized.
    private static string? SourceFolder()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Starts at the application folder and climbs at most seven levels. At each level it
        // checks Demo\ZalvoDor inside that folder and beside it.
        for (var depth = 0; depth < 7 && directory is not null; depth++, directory = directory.Parent)
            foreach (var candidate in new[]
            {
                Path.Combine(directory.FullName, "Demo", "ZalvoDor"),
                Path.Combine(directory.FullName, "..", "Demo", "ZalvoDor")
            })
                if (Directory.Exists(candidate)) return Path.GetFullPath(candidate);
        return null;
    }

    /// The manifest columns are file, collection, process, window, age in days,
    /// and optional note. Files stay on disk, so the demo library exercises the
    /// real loading and decoding path without depending on the author's
    /// captures.
    private static void Seed()
    {
        if (_source is null) return;
        var manifest = Path.Combine(_source, "Library", "demo.txt");
        if (!File.Exists(manifest)) return;
        Dictionary<string, long> collections = new(StringComparer.OrdinalIgnoreCase);
        var now = DateTime.Now;
        foreach (var line in File.ReadAllLines(manifest))
        {
            // Blank lines, lines starting with '#', rows with fewer than five tab-separated fields
            // and rows naming a missing file are all skipped.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var fields = line.Split('\t');
            if (fields.Length < 5) continue;
            var file = Path.Combine(_source, "Library", fields[0]);
            if (!File.Exists(file)) continue;

            try
            {
                var image = ImageOutput.Load(file);
                // The age is parsed with the invariant culture, so "1.5" backdates the capture by
                // 36 hours. An unparseable age stamps the capture with the current time.
                var age = double.TryParse(fields[4], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var days) ? days : 0;
                var item = CaptureLibrary.AddNow(image, now.AddDays(-age), "window", fields[3], fields[2]);
                if (fields[1].Length > 0)
                {
                    // Names are matched case-insensitively, so every row naming the same
                    // collection joins the one collection created the first time it appears.
                    if (!collections.TryGetValue(fields[1], out long id))
                        collections[fields[1]] = id = CaptureLibrary.CreateCollection(fields[1]);
                    CaptureLibrary.Move([item], id);
                }
                if (fields.Length > 5 && fields[5].Length > 0) CaptureLibrary.SetNote(item, fields[5]);
            }
            catch { /* Skip a malformed manifest entry instead of stopping the demo. */ }
        }
    }
}
