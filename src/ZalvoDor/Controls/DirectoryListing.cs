using System.Security;

namespace ZalvoDor.Controls;

/// What reading one folder gave: its entries, whether it exists and could be read, and the reason when not.
internal sealed record DirectoryListing(IReadOnlyList<PickerEntry> Entries, bool Exists, bool Readable, string? Error)
{
    /// Reads a folder's files and subfolders, folders first, each group by name; hidden and system items only when asked.
    public static DirectoryListing Read(string path, bool showHidden, CancellationToken token)
    {
        var folder = new DirectoryInfo(path);
        if (!folder.Exists) return new(Array.Empty<PickerEntry>(), false, false, null);
        try
        {
            var entries = new List<PickerEntry>();
            foreach (var info in folder.EnumerateFileSystemInfos())
            {
                token.ThrowIfCancellationRequested();
                if (!showHidden && (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                entries.Add(info is FileInfo file
                    ? new PickerEntry(file.Name, file.FullName, false, file.Length, file.LastWriteTime)
                    : new PickerEntry(info.Name, info.FullName, true, 0, info.LastWriteTime));
            }
            entries.Sort((a, b) => a.IsFolder != b.IsFolder
                ? (a.IsFolder ? -1 : 1)
                : StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name));
            return new(entries, true, true, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return new(Array.Empty<PickerEntry>(), true, false, ex.Message);
        }
    }
}
