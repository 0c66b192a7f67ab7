using System.Text;
using EvriFen.Qr;
using Microsoft.Data.Sqlite;
using ZalvoDor.Services;

namespace ZalvoDor.Tests;

/// <summary>
/// The tests replace the static AlbumFiles.Protect and Unprotect hooks, so every class that touches
/// them must share this collection and never run in parallel.
/// </summary>
[Collection("AlbumFiles")]
public sealed class LibraryStorageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zalvodor-album").FullName;
    private string Album => Path.Combine(_dir, "Library.kshot");

    public LibraryStorageTests()
    {
        SQLitePCL.Batteries_V2.Init();
        // DPAPI is Windows-only: the key file is wrapped reversibly here.
        AlbumFiles.Protect = data => data.Reverse().ToArray();
        AlbumFiles.Unprotect = data => data.Reverse().ToArray();
    }

    /// <summary>
    /// Pooled connections keep the album file open, so clearing them first lets the temp directory
    /// be deleted.
    /// </summary>
    public void Dispose() { SqliteConnection.ClearAllPools(); Directory.Delete(_dir, true); }

    private static long Add(CaptureStore store, string window, string? process = null) =>
        store.Insert(DateTime.Now, 1, 1, "region", window, process, [1, 2, 3], null);

    private CaptureStore Open() => AlbumFiles.OpenWithKeyFile(Album) ?? throw new InvalidOperationException("no key");

    [Fact]
    public void NewAlbumIsEncryptedAndKeyedThroughItsKeyFile()
    {
        using (var store = Open()) Add(store, "Secret invoice title");
        Assert.True(File.Exists(Path.Combine(_dir, "Library.key")));
        var bytes = File.ReadAllBytes(Album);
        // An unencrypted SQLite file starts with the "SQLite format 3" header, so its absence
        // shows the pages are encrypted.
        Assert.DoesNotContain("SQLite format 3", Encoding.ASCII.GetString(bytes, 0, 16));
        Assert.DoesNotContain("Secret invoice", Encoding.ASCII.GetString(bytes));
        using var again = Open();
        // A fresh connection can read the row only if the key file written on creation unwraps to
        // the same key.
        Assert.Equal("Secret invoice title", again.Items(null, 7).Single().Window);
    }

    [Fact]
    public void CaptureIdsAreNeverReusedButCollectionIdsAre()
    {
        using var store = Open();
        var first = Add(store, "a");
        store.Delete([first, Add(store, "b")]);
        // Ids 1 and 2 are deleted, yet the next capture gets 3. A deleted collection's id, by
        // contrast, is handed out again.
        Assert.Equal(3, Add(store, "c"));
        var collection = store.CreateCollection("one", null);
        store.DeleteCollection(collection);
        Assert.Equal(collection, store.CreateCollection("two", null));
    }

    [Fact]
    public void SchemaTwoWithoutCaptureIdMigratesFromHighestId()
    {
        using (var store = Open())
        {
            Add(store, "a");
            Add(store, "b");
        }
        var key = AlbumFiles.ReadKey(AlbumFiles.KeyPath(Album));
        // Opens with the album's own key and without pooling, so the handle is gone before the
        // store reopens the file.
        using (var raw = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Album, Password = key, Pooling = false }.ToString()))
        {
            raw.Open();
            using var command = raw.CreateCommand();
            // Recreates a schema 2 file, which has no capture_id counter and an empty search
            // table.
            command.CommandText = "DELETE FROM meta WHERE key = 'capture_id'; UPDATE meta SET value = '2' WHERE key = 'schema'; DELETE FROM capture_search;";
            command.ExecuteNonQuery();
        }
        using var reopened = Open();
        // Migration seeds the counter from the highest existing id (2), and the rebuilt index
        // makes both old captures findable.
        Assert.Equal(3, Add(reopened, "c"));
        Assert.Equal(2, reopened.Items("a", 1).Count + reopened.Items("b", 1).Count);
    }

    [Fact]
    public void SearchMatchesEveryWordByPrefixAcrossFields()
    {
        using var store = Open();
        var invoice = Add(store, "Invoice invoice-b-7129", "excel");
        var pipeline = Add(store, "Build", "devenv");
        store.SetNote(pipeline, "pipeline broke");
        store.StoreOcr(invoice, "see example.com");
        var receipts = store.CreateCollection("Receipts", [invoice]);
        Assert.Equal([pipeline], store.Items("pipel", 1).Select(i => i.Id));
        Assert.Equal([invoice], store.Items("invoice-b-7129", 1).Select(i => i.Id));
        Assert.Equal([invoice], store.Items("example.com recei", 1).Select(i => i.Id));
        // Every word must match the same capture, and here each word matches a different one.
        Assert.Empty(store.Items("pipel excel", 1));
        store.RenameCollection(receipts, "Bills");
        // Renaming reindexes the capture, so the old collection name no longer finds it.
        Assert.Empty(store.Items("recei", 1));
        store.DeleteCollection(receipts);
        // Deleting a collection keeps its captures and only clears their CollectionId.
        Assert.Null(store.Items(null, 1).Single(i => i.Id == invoice).CollectionId);
    }

    [Fact]
    public void FailingWriteRollsBackTheWholeOperation()
    {
        using var store = Open();
        var id = Add(store, "kept");
        var key = AlbumFiles.ReadKey(AlbumFiles.KeyPath(Album));
        using (var raw = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Album, Password = key, Pooling = false }.ToString()))
        {
            raw.Open();
            using var command = raw.CreateCommand();
            // Makes any UPDATE on captures fail, so Move fails partway through.
            command.CommandText = "CREATE TRIGGER refuse BEFORE UPDATE ON captures BEGIN SELECT RAISE(ABORT, 'refused'); END;";
            command.ExecuteNonQuery();
        }
        var collection = store.CreateCollection("Target", null);
        Assert.Throws<SqliteException>(() => store.Move([id], collection));
        // Neither the search index nor the capture row may keep any part of the failed move.
        Assert.Null(store.Items("target", 1).SingleOrDefault());
        Assert.Null(store.Items(null, 1).Single().CollectionId);
    }

    [Fact]
    public void MarksClearRecognisedTextSoRedactedTextIsUnsearchable()
    {
        using var store = Open();
        var id = Add(store, "shot");
        store.StoreOcr(id, "password hunter2");
        Assert.True(store.SaveMarks(id, "{\"v\":1,\"marks\":[]}", null, [9], null));
        // Saving marks discards the stored OCR text.
        Assert.Empty(store.Items("hunter2", 1));
        Assert.Equal([9], store.OutputPng(id));
        Assert.False(store.SaveMarks(999, "{}", null, [9], null));
    }

    [Fact]
    public void QrCodesKeepTheirCornersAndAreSearchableOnlyWhileFound()
    {
        using var store = Open();
        var id = Add(store, "poster");
        var empty = Add(store, "plain");
        QrPoint[] corners = [new(1.5, 2.25), new(30.125, 2), new(30, 31.1), new(1, 31)];
        store.StoreQr(id, [new QrResult("https://zalvodor.net/a", 3, QrErrorCorrection.Q, corners)]);
        store.StoreQr(empty, []);
        // Results for an unknown id are dropped and never become searchable.
        store.StoreQr(999, [new QrResult("https://stale.example", 1, QrErrorCorrection.L, [])]);
        var read = store.Qr(id).Single();
        Assert.Equal(("https://zalvodor.net/a", 3, QrErrorCorrection.Q), (read.Text, read.Version, read.ErrorCorrection));
        Assert.Equal(corners, read.Corners);
        Assert.Equal(id, store.Items("zalvodor.net", 1).Single().Id);
        Assert.Equal([true, false], store.Items(null, 1).OrderBy(i => i.Id).Select(i => i.HasQr));
        // A capture with an empty result still counts as scanned.
        Assert.Empty(store.WithoutQrScan());
        Assert.Empty(store.Items("stale", 1));
    }

    [Fact]
    public void PasswordChangeRecoversFromRenamedOriginalAndLocksOutOldKey()
    {
        var store = Open();
        var id = Add(store, "shot");
        var calls = 0;
        var key = AlbumFiles.ChangeKey(store, "new pass", (source, destination, backup) =>
        {
            // The first swap renames the album to the backup and then fails, so ChangeKey must
            // restore it and retry.
            if (++calls == 1)
            {
                File.Move(destination, backup);
                throw new IOException("renamed", unchecked((int)0x80070499));
            }
            File.Replace(source, destination, backup);
        }, null, store.Dispose);
        Assert.Equal(("new pass", 2), (key, calls));
        // A password album keeps no key file, and no swap leftovers remain.
        Assert.False(File.Exists(Album + ".bak") || File.Exists(Album + ".rekey") || File.Exists(AlbumFiles.KeyPath(Album)));
        Assert.Null(AlbumFiles.OpenWithKeyFile(Album));
        // Passwords are case-sensitive.
        Assert.Null(AlbumFiles.OpenWithPassword(Album, "New pass"));
        using var reopened = AlbumFiles.OpenWithPassword(Album, "new pass")!;
        Assert.Equal(id, reopened.Items(null, 1).Single().Id);
    }

    [Fact]
    public void UnrestorableSwapKeepsEveryRecoveryFileAndNamesThem()
    {
        var store = Open();
        Add(store, "shot");
        var refused = new List<string>();
        var error = Assert.Throws<IOException>(() => AlbumFiles.ChangeKey(store, null, (_, destination, backup) =>
        {
            File.Move(destination, backup);
            // A directory at the album path makes every restore impossible.
            Directory.CreateDirectory(destination);
            throw new IOException("renamed", unchecked((int)0x80070499));
        }, copy => { refused.Add(copy); throw new UnauthorizedAccessException("refused"); }, store.Dispose));
        Assert.Equal(2, refused.Distinct().Count());
        Assert.IsType<AggregateException>(error.InnerException);
        // Each recovery file must survive and be named in the error.
        foreach (var kept in refused.Append(Album + ".bak").Append(Album + ".rekey").Append(AlbumFiles.StagedKeyPath(Album)))
        {
            Assert.True(File.Exists(kept));
            Assert.Contains(kept, error.Message);
        }
    }

    [Fact]
    public void SharingViolationsRetryEightTimesThenMoveAndPromoteStagedKey()
    {
        var store = Open();
        var id = Add(store, "shot");
        var attempts = 0;
        AlbumFiles.ChangeKey(store, null, (_, _, _) =>
        {
            attempts++;
            // Every swap fails with this HResult. After eight tries ChangeKey moves the file
            // instead and still promotes the staged key.
            throw new IOException("busy", unchecked((int)0x80070020));
        }, null, store.Dispose);
        Assert.Equal(8, attempts);
        Assert.False(File.Exists(AlbumFiles.StagedKeyPath(Album)));
        using var reopened = Open();
        Assert.Equal(id, reopened.Items(null, 1).Single().Id);
        Assert.False(File.Exists(Album + ".bak"));
    }

    [Fact]
    public void StagedKeyOpensAnInterruptedSwapAndIsPromoted()
    {
        using (var store = Open()) store.Export(Album + ".new", "staged-key");
        // Leaves the album encrypted with the staged key while the key file still holds the
        // previous key.
        File.Move(Album + ".new", Album, overwrite: true);
        AlbumFiles.WriteKey(AlbumFiles.StagedKeyPath(Album), "staged-key");
        using var opened = Open();
        // Opening succeeds with the staged key and promotes it over the key file.
        Assert.False(File.Exists(AlbumFiles.StagedKeyPath(Album)));
        Assert.Equal("staged-key", AlbumFiles.ReadKey(AlbumFiles.KeyPath(Album)));
    }

    [Fact]
    public void RetentionKeepsTheNewest()
    {
        using var store = Open();
        var ids = Enumerable.Range(0, 4).Select(i => store.Insert(DateTime.Today.AddMinutes(i), 1, 1, "region", "w" + i, null, [1], null)).ToArray();
        // KeepNewest returns the removed ids newest first, and Items also lists newest first.
        Assert.Equal(ids[..2].Reverse(), store.KeepNewest(2));
        Assert.Equal(ids[2..].Reverse(), store.Items(null, 1).Select(i => i.Id));
    }
}
