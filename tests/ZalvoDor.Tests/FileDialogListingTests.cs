using ZalvoDor.Controls;

namespace ZalvoDor.Tests;

/// The file dialog's WPF-free parts: reading a folder and the folder tree's shared, retryable loads.
public sealed class FileDialogListingTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zalvodor-dlg-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void ListingPutsFoldersFirstAndHidesDotEntriesUnlessAsked()
    {
        Directory.CreateDirectory(Path.Combine(_root, "b-folder"));
        File.WriteAllText(Path.Combine(_root, "a.png"), "12345");
        File.WriteAllText(Path.Combine(_root, ".secret"), "");

        // Folders come first. Dot-named entries appear only when the second argument is true.
        var listing = DirectoryListing.Read(_root, false, CancellationToken.None);
        Assert.True(listing.Exists && listing.Readable);
        Assert.Equal(["b-folder", "a.png"], listing.Entries.Select(e => e.Name));
        Assert.Equal(5, listing.Entries[1].Size);
        Assert.Contains(DirectoryListing.Read(_root, true, CancellationToken.None).Entries, e => e.Name == ".secret");
    }

    [Fact]
    public void MissingFolderIsReportedNotThrown()
    {
        var listing = DirectoryListing.Read(Path.Combine(_root, "gone"), false, CancellationToken.None);
        // A missing folder gives empty results with no error instead of throwing.
        Assert.Equal((false, false, null, 0), (listing.Exists, listing.Readable, listing.Error, listing.Entries.Count));
    }

    [Fact]
    public async Task TreeNodeReadsSubfoldersSortedWithoutHiddenOnes()
    {
        foreach (var name in new[] { "zeta", "Alpha", ".cache" }) Directory.CreateDirectory(Path.Combine(_root, name));
        Directory.CreateDirectory(Path.Combine(_root, "zeta", "inner"));
        var node = new FolderNode("root", _root, true);
        // Children come out in name order with dot-named folders dropped. MayHaveChildren is true
        // only for the folder that holds a subfolder.
        await node.LoadChildrenAsync();
        Assert.Equal(["Alpha", "zeta"], node.Children.Select(c => c.Name));
        Assert.Equal([false, true], node.Children.Select(c => c.MayHaveChildren));
    }

    [Fact]
    public async Task ConcurrentLoadsShareOneRead()
    {
        var reads = 0;
        var gate = new TaskCompletionSource();
        var node = new FolderNode("root", "root", true)
        {
            ChildEnumerator = _ => { Interlocked.Increment(ref reads); gate.Task.Wait(); return [new FolderNode("c", "c", false)]; }
        };
        // The enumerator blocks on the gate, so the load must run it off the calling thread or
        // this line would hang.
        var first = node.LoadChildrenAsync();
        // A load started while another is pending joins it instead of reading again.
        var second = node.LoadChildrenAsync();
        Assert.False(second.IsCompleted);
        gate.SetResult();
        await Task.WhenAll(first, second);
        Assert.Equal(1, reads);
        Assert.True(node.IsLoaded);
        // Once the node is loaded, further loads do not read again.
        await node.LoadChildrenAsync();
        Assert.Equal(1, reads);
    }

    [Fact]
    public async Task FailedLoadCanBeRetried()
    {
        var attempts = 0;
        var node = new FolderNode("root", "root", true)
        {
            ChildEnumerator = _ => ++attempts == 1 ? throw new UnauthorizedAccessException("denied") : [new FolderNode("c", "c", false)]
        };
        // The error reaches the caller and the node stays unloaded, so the next load reads again.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(node.LoadChildrenAsync);
        Assert.False(node.IsLoaded);
        await node.LoadChildrenAsync();
        Assert.Equal((2, 1), (attempts, node.Children.Count));
    }

    [Fact]
    public async Task RefreshDuringALoadReadsAgainAfterItAndKeepsTheNewerChildren()
    {
        var gate = new TaskCompletionSource();
        var reads = 0;
        var node = new FolderNode("root", "root", true)
        {
            ChildEnumerator = _ =>
            {
                if (Interlocked.Increment(ref reads) == 1) { gate.Task.Wait(); return [new FolderNode("old", "old", false)]; }
                return [new FolderNode("old", "old", false), new FolderNode("new", "new", false)];
            }
        };
        var load = node.LoadChildrenAsync();
        // A refresh during a pending load reads again after that load, and the later read's
        // children win.
        var refresh = node.RefreshAsync();
        gate.SetResult();
        await Task.WhenAll(load, refresh);
        Assert.Equal(2, reads);
        Assert.Equal(["old", "new"], node.Children.Select(c => c.Name));
    }
}
