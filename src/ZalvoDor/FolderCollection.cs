using System.IO;

namespace ZalvoDor;

/// <summary>A folder entry with its source, path and availability state.</summary>
internal sealed record FolderCollection(string Source, string Path, bool Available, bool Loading) {
    /// <summary>The folder's leaf name, or the whole path when it has none.</summary>
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : Path;
}
