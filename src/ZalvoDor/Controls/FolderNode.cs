using System.Collections.ObjectModel;
using System.Security;

namespace ZalvoDor.Controls;

/// A folder in the file dialog's tree whose subfolders are read off the UI thread on first need.
internal sealed class FolderNode(string name, string path, bool mayHaveChildren)
{
    private Task? _loading;

    /// Whether hidden and system folders are listed; a change applies to folders read afterwards.
    public static bool ShowHidden { get; set; }

    public string Name { get; } = name;
    public string Path { get; } = path;
    public bool MayHaveChildren { get; } = mayHaveChildren;

    /// Reads the subfolders of a path; runs on a worker thread.
    public Func<string, IEnumerable<FolderNode>> ChildEnumerator { get; init; } = ReadFolders;

    public ObservableCollection<FolderNode> Children { get; } = [];
    public bool IsLoaded { get; private set; }

    /// Loads the children once; callers during a running load share it, and a failed load may be tried again.
    public Task LoadChildrenAsync() => IsLoaded ? Task.CompletedTask : Shared();

    /// Reads the children again, after any running load, so that the newest read is the one that stays.
    public async Task RefreshAsync()
    {
        if (_loading is { IsCompleted: false } running)
        {
            try { await running; }
            catch (Exception) { } // the running load's own caller sees its failure; this read starts afresh
        }
        await Shared();
    }

    private Task Shared() => _loading is { IsCompleted: false } running ? running : _loading = Load();

    private async Task Load()
    {
        var read = ChildEnumerator;
        var path = Path;
        var children = await Task.Run(() => read(path).ToList());
        Children.Clear();
        foreach (var child in children) Children.Add(child);
        IsLoaded = true;
    }

    private static IEnumerable<FolderNode> ReadFolders(string path)
    {
        var nodes = new List<FolderNode>();
        foreach (var folder in new DirectoryInfo(path).EnumerateDirectories())
        {
            if (!ShowHidden && (folder.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
            nodes.Add(new FolderNode(folder.Name, folder.FullName, HasSubfolders(folder)));
        }
        nodes.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name));
        return nodes;
    }

    private static bool HasSubfolders(DirectoryInfo folder)
    {
        try { return folder.EnumerateDirectories().Any(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return false; }
    }
}
