using System.Runtime.InteropServices;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace ZalvoDor.Services;

/// The shell's own data object for files, as Explorer hands out: it offers the files as a file drop and as
/// shell items, and accepts the drag helper's picture.
internal static class ShellDataObject
{
    private static readonly Guid IID_IDataObject = new("0000010E-0000-0000-C000-000000000046");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, nint bindContext, out nint pidl, uint attributesIn, out uint attributesOut);

    [DllImport("shell32.dll")]
    private static extern int SHCreateDataObject(nint folder, uint count, nint[] children, nint inner, in Guid iid, out nint dataObject);

    [DllImport("shell32.dll")]
    private static extern nint ILFindLastID(nint pidl);

    /// A data object over files that share one folder; null when they don't or Windows refuses.
    public static ComTypes.IDataObject? Create(string[] paths)
    {
        if (paths.Length == 0) return null;
        var full = paths.Select(Path.GetFullPath).ToArray();
        string? folder = Path.GetDirectoryName(full[0]);
        if (folder is null || full.Any(p => !string.Equals(Path.GetDirectoryName(p), folder, StringComparison.OrdinalIgnoreCase)))
            return null;
        nint folderId = 0, dataObject = 0;
        var items = new nint[full.Length];
        try
        {
            if (SHParseDisplayName(folder, 0, out folderId, 0, out _) < 0) return null;
            for (int i = 0; i < full.Length; i++)
                if (SHParseDisplayName(full[i], 0, out items[i], 0, out _) < 0) return null;
            var children = items.Select(ILFindLastID).ToArray();
            if (SHCreateDataObject(folderId, (uint)children.Length, children, 0, in IID_IDataObject, out dataObject) < 0 || dataObject == 0)
                return null;
            return Marshal.GetObjectForIUnknown(dataObject) as ComTypes.IDataObject;
        }
        catch { return null; }
        finally
        {
            if (dataObject != 0) Marshal.Release(dataObject);
            foreach (nint item in items) if (item != 0) Marshal.FreeCoTaskMem(item);
            if (folderId != 0) Marshal.FreeCoTaskMem(folderId);
        }
    }
}
