/*
 * Keeps one album in a single SQLite file opened with a key: the constructor opens and migrates
 * it, and the public methods then read rows or run writes. Every use of the connection holds the
 * lock in Gate. Every write goes through Write, which runs in one immediate transaction that
 * either commits whole or rolls back. Each change to a searchable field ends with Reindex, which
 * rebuilds that capture's full-text row from its window, process, note, recognised text, codes and
 * collection name. Rows in capture_ocr and capture_qr_scans record which captures have been read,
 * and saving marks deletes them so the new output is read again.
 */
using System.Globalization;
using System.Text;
using EvriFen.Qr;
using Microsoft.Data.Sqlite;

namespace ZalvoDor.Services;

/// <summary>
/// One open album file: its connection, schema and SQL. Images go in and out as PNG bytes so this stays free of WPF.
/// </summary>
internal sealed class CaptureStore : IDisposable
{
    public const string VideoMode = "video";
    /// <summary>
    /// Written to meta as the schema value by Migrate; a stored value is only checked to be a plain
    /// unsigned integer and is then overwritten with this one.
    /// </summary>
    private const int Schema = 3;
    /// <summary>
    /// Meta key whose presence records that the one-time removal of recognition results for marked
    /// captures has already run.
    /// </summary>
    private const string RecognitionSafeOutput = "recognition_safe_output_v1";
    /// <summary>
    /// Held around every use of _db. Write, Migrate and the readers take it, and the helpers they
    /// call (Execute, Scalar, Ids) run inside it; C# locks are re-entrant, so nesting is allowed.
    /// </summary>
    private readonly object Gate = new();
    private readonly SqliteConnection _db;

    /// <summary>Opens (creating or migrating) the album at <paramref name="path"/> with <paramref name="key"/>.
    /// A wrong key throws <see cref="SqliteException"/> with code 26.</summary>
    public CaptureStore(string path, string key)
    {
        Path = path;
        // With Pooling off, disposing the connection closes the file instead of returning it to a
        // pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Password = key,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 30
        }.ConnectionString);
        try
        {
            _db.Open();
            // Waits up to 30 seconds for another connection's lock instead of failing at once as
            // busy.
            Execute("PRAGMA busy_timeout = 30000");
            // The first real read of the file. With a wrong key this is where the SQLite error
            // code 26 described above is raised.
            Scalar("SELECT count(*) FROM sqlite_master");
            Migrate();
        }
        catch
        {
            // Releases the file before the error propagates, since no object is returned that
            // could dispose it later.
            _db.Dispose();
            throw;
        }
    }

    public string Path { get; }

    /// <summary>The change counter of the file, moved by every commit of any connection.</summary>
    public long DataVersion { get { lock (Gate) return Convert.ToInt64(Scalar("PRAGMA data_version")); } }

    /// <summary>
    /// Counts every row in captures, whether or not it has marks, text or codes.
    /// </summary>
    public int Count { get { lock (Gate) return Convert.ToInt32(Scalar("SELECT count(*) FROM captures")); } }

    private void Migrate()
    {
        lock (Gate)
        {
            Execute("CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT)");
            var schema = Scalar("SELECT value FROM meta WHERE key = 'schema'") as string;
            // NumberStyles.None rejects signs, spaces and separators, so a value such as "-1" or "
            // 3" stops the open.
            if (schema != null && !int.TryParse(schema, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                throw new InvalidDataException($"The album's schema '{schema}' is not readable.");
            // Table creation, cleanups and reindexing run in one transaction, so a failure leaves
            // the file as it was.
            using var tx = _db.BeginTransaction();
            // The prefix option builds indexes for one- to three-character prefixes, which serve
            // SearchQuery's prefix queries. Each search row's rowid is its capture id.
            Execute("""
                CREATE TABLE IF NOT EXISTS collections(id INTEGER PRIMARY KEY, name TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS captures(id INTEGER PRIMARY KEY, taken INTEGER NOT NULL, width INTEGER NOT NULL,
                    height INTEGER NOT NULL, mode TEXT NOT NULL, window TEXT NOT NULL, process TEXT NOT NULL,
                    collection_id INTEGER, note TEXT NOT NULL DEFAULT '', image BLOB NOT NULL, thumb BLOB);
                CREATE INDEX IF NOT EXISTS captures_taken ON captures(taken);
                CREATE VIRTUAL TABLE IF NOT EXISTS capture_search USING fts5(title, process, note, ocr, collection, prefix='1 2 3');
                CREATE TABLE IF NOT EXISTS capture_marks(capture_id INTEGER PRIMARY KEY, version INTEGER NOT NULL,
                    marks TEXT NOT NULL, base_image BLOB NULL, output_image BLOB NOT NULL);
                CREATE TABLE IF NOT EXISTS capture_ocr(capture_id INTEGER PRIMARY KEY, text TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS capture_qr_scans(capture_id INTEGER PRIMARY KEY);
                CREATE TABLE IF NOT EXISTS capture_qr(capture_id INTEGER NOT NULL, ordinal INTEGER NOT NULL, text TEXT NOT NULL,
                    version INTEGER NOT NULL, ec TEXT NOT NULL, corners TEXT NOT NULL, PRIMARY KEY(capture_id, ordinal));
                CREATE TABLE IF NOT EXISTS album_settings(key TEXT PRIMARY KEY, value TEXT NOT NULL);
                """);
            // Seeds the id counter from the highest existing id, or 0 for an empty album. With
            // captures 1 to 7 the counter starts at 7 and Insert issues 8.
            if (Scalar("SELECT value FROM meta WHERE key = 'capture_id'") == null)
                Execute("INSERT INTO meta(key, value) VALUES('capture_id', (SELECT coalesce(max(id), 0) FROM captures))");
            if (Scalar($"SELECT value FROM meta WHERE key = '{RecognitionSafeOutput}'") == null)
            {
                // Text read before marks were kept may show what the marks now hide: read it again from the output.
                Execute("""
                    DELETE FROM capture_ocr WHERE capture_id IN (SELECT capture_id FROM capture_marks);
                    DELETE FROM capture_qr_scans WHERE capture_id IN (SELECT capture_id FROM capture_marks);
                    DELETE FROM capture_qr WHERE capture_id IN (SELECT capture_id FROM capture_marks);
                    """);
                Execute($"INSERT INTO meta(key, value) VALUES('{RecognitionSafeOutput}', '1')");
                // Rebuilds the search rows so the deleted text and codes stop matching.
                foreach (var id in Ids("SELECT capture_id FROM capture_marks")) Reindex(id);
            }
            // Gives a search row to any capture that lacks one, such as those in a file written
            // before the search table existed.
            foreach (var id in Ids("SELECT id FROM captures WHERE id NOT IN (SELECT rowid FROM capture_search)")) Reindex(id);
            Execute("INSERT OR REPLACE INTO meta(key, value) VALUES('schema', $v)", ("$v", Schema.ToString(CultureInfo.InvariantCulture)));
            tx.Commit();
        }
    }

    /// <summary>
    /// A null match lists every capture. Rows come newest first, with id breaking ties; the last
    /// column tells whether any codes are stored. Ticks are read back as local time.
    /// </summary>
    public IReadOnlyList<CaptureItem> Items(string? search, long session)
    {
        var match = SearchQuery(search);
        lock (Gate)
        {
            using var command = Command("""
                SELECT c.id, c.taken, c.width, c.height, c.mode, c.window, c.process, c.collection_id, c.note,
                    EXISTS(SELECT 1 FROM capture_qr q WHERE q.capture_id = c.id)
                FROM captures c
                """ + (match == null ? "" : " WHERE c.id IN (SELECT rowid FROM capture_search WHERE capture_search MATCH $q)")
                + " ORDER BY c.taken DESC, c.id DESC", ("$q", match));
            using var reader = command.ExecuteReader();
            var items = new List<CaptureItem>();
            while (reader.Read())
                items.Add(new CaptureItem(reader.GetInt64(0), new DateTime(reader.GetInt64(1), DateTimeKind.Local),
                    reader.GetInt32(2), reader.GetInt32(3), reader.GetString(4), reader.GetString(5), reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetInt64(7), reader.GetString(8), reader.GetBoolean(9), session));
            return items;
        }
    }

    /// <summary>Every word must match the start of a word in the title, program, note, recognised text or collection.</summary>
    public static string? SearchQuery(string? search)
    {
        // A null separator array splits on whitespace. Words with no letter or digit, such as "-"
        // or "**", are dropped.
        var words = (search ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Any(char.IsLetterOrDigit)).ToArray();
        // Each word becomes a quoted FTS5 string with inner quotes doubled and a prefix star,
        // joined by AND, so operators typed by the user are matched as plain text. Example: ab x"y
        // gives "ab"* AND "x""y"*. With no words left the result is null.
        return words.Length == 0 ? null : string.Join(" AND ", words.Select(word => "\"" + word.Replace("\"", "\"\"") + "\"*"));
    }

    /// <summary>
    /// Sorted by name ignoring case, then by id, with each collection's member count.
    /// </summary>
    public IReadOnlyList<CaptureCollection> Collections(long session)
    {
        lock (Gate)
        {
            using var command = Command("""
                SELECT k.id, k.name, (SELECT count(*) FROM captures c WHERE c.collection_id = k.id)
                FROM collections k ORDER BY k.name COLLATE NOCASE, k.id
                """);
            using var reader = command.ExecuteReader();
            var list = new List<CaptureCollection>();
            while (reader.Read()) list.Add(new CaptureCollection(reader.GetInt64(0), reader.GetString(1), reader.GetInt32(2), session));
            return list;
        }
    }

    /// <summary>Stores a capture under the next id never issued in this album.</summary>
    public long Insert(DateTime taken, int width, int height, string mode, string? window, string? process, byte[] png, byte[]? thumb) =>
        Write(() =>
        {
            // Reads and raises the counter inside the write transaction, so ids are never reused.
            // If the counter is 12 and capture 12 is deleted, the next capture still gets 13.
            var id = Convert.ToInt64(Scalar("SELECT value FROM meta WHERE key = 'capture_id'"), CultureInfo.InvariantCulture) + 1;
            Execute("UPDATE meta SET value = $id WHERE key = 'capture_id'", ("$id", id.ToString(CultureInfo.InvariantCulture)));
            // A null window or process is stored as "" because those columns are NOT NULL; the
            // thumbnail may be null.
            Execute("""
                INSERT INTO captures(id, taken, width, height, mode, window, process, image, thumb)
                VALUES($id, $taken, $w, $h, $mode, $window, $process, $png, $thumb)
                """, ("$id", id), ("$taken", taken.Ticks), ("$w", width), ("$h", height), ("$mode", mode),
                ("$window", window ?? ""), ("$process", process ?? ""), ("$png", png), ("$thumb", thumb));
            Reindex(id);
            return id;
        });

    public long CreateCollection(string name, IEnumerable<long>? ids) => Write(() =>
    {
        // Takes the smallest free positive id, using 0 as a seed candidate. With ids 1, 2 and 4
        // the candidates whose successor is free are 2 and 4, so the new id is 3; an empty table
        // gives 1. Collection ids are therefore reused.
        var id = Convert.ToInt64(Scalar("SELECT coalesce(min(k.id + 1), 1) FROM (SELECT 0 AS id UNION ALL SELECT id FROM collections) k " +
            "WHERE NOT EXISTS(SELECT 1 FROM collections n WHERE n.id = k.id + 1)"));
        Execute("INSERT INTO collections(id, name) VALUES($id, $name)", ("$id", id), ("$name", name));
        foreach (var capture in ids ?? []) MoveOne(capture, id);
        return id;
    });

    public void RenameCollection(long id, string name) => Write(() =>
    {
        Execute("UPDATE collections SET name = $name WHERE id = $id", ("$id", id), ("$name", name));
        // The collection name is part of each member's search row, so every member is reindexed.
        foreach (var capture in Ids("SELECT id FROM captures WHERE collection_id = $k", ("$k", id))) Reindex(capture);
        return 0;
    });

    /// <summary>Unfiles the collection's captures and drops its colour in the same transaction.</summary>
    public void DeleteCollection(long id) => Write(() =>
    {
        // Members are read before they are unfiled; after the update this query would find none.
        var members = Ids("SELECT id FROM captures WHERE collection_id = $k", ("$k", id));
        Execute("UPDATE captures SET collection_id = NULL WHERE collection_id = $k", ("$k", id));
        Execute("DELETE FROM collections WHERE id = $k", ("$k", id));
        // The colour setting is removed because collection ids are reused, so a later collection
        // with this id would otherwise show the old colour.
        Execute("DELETE FROM album_settings WHERE key = $key", ("$key", "CollectionColor." + id.ToString(CultureInfo.InvariantCulture)));
        foreach (var capture in members) Reindex(capture);
        return 0;
    });

    public void Move(IEnumerable<long> ids, long? collectionId) => Write(() =>
    {
        foreach (var id in ids) MoveOne(id, collectionId);
        return 0;
    });

    private void MoveOne(long id, long? collectionId)
    {
        // Runs inside the caller's Write transaction. It reindexes because the collection name is
        // searchable.
        Execute("UPDATE captures SET collection_id = $k WHERE id = $id", ("$id", id), ("$k", collectionId));
        Reindex(id);
    }

    public void SetNote(long id, string? note) => Write(() =>
    {
        Execute("UPDATE captures SET note = $note WHERE id = $id", ("$id", id), ("$note", note ?? ""));
        Reindex(id);
        return 0;
    });

    /// <summary>Deletes captures with their marks, recognised text and search rows.</summary>
    public void Delete(IEnumerable<long> ids) => Write(() =>
    {
        foreach (var id in ids) DeleteOne(id);
        return 0;
    });

    private void DeleteOne(long id)
    {
        // The child rows go first, then the search row (the full-text table has no link to
        // captures), then the capture itself.
        foreach (var table in new[] { "capture_marks", "capture_ocr", "capture_qr_scans", "capture_qr" })
            Execute($"DELETE FROM {table} WHERE capture_id = $id", ("$id", id));
        Execute("DELETE FROM capture_search WHERE rowid = $id", ("$id", id));
        Execute("DELETE FROM captures WHERE id = $id", ("$id", id));
    }

    /// <summary>Keeps the newest <paramref name="count"/> captures; returns the ids removed.</summary>
    public IReadOnlyList<long> KeepNewest(int count) => Write(() =>
    {
        // In SQLite, LIMIT -1 means no limit, so the newest count rows are skipped and every older
        // one is returned. With 10 captures and count 3, the 7 oldest are removed; a count of 0
        // removes all.
        var old = Ids("SELECT id FROM captures ORDER BY taken DESC, id DESC LIMIT -1 OFFSET $n", ("$n", count));
        foreach (var id in old) DeleteOne(id);
        return old;
    });

    public byte[]? ImagePng(long id) => Blob("SELECT image FROM captures WHERE id = $id", id);
    public byte[]? ThumbPng(long id) => Blob("SELECT thumb FROM captures WHERE id = $id", id);
    /// <summary>
    /// Returns the flattened output when the capture has marks, otherwise the original image;
    /// recognition reads this.
    /// </summary>
    public byte[]? OutputPng(long id) =>
        Blob("SELECT coalesce((SELECT output_image FROM capture_marks WHERE capture_id = c.id), c.image) FROM captures c WHERE c.id = $id", id);

    public (int Version, string Marks, byte[]? BaseImage, byte[] Output)? Marks(long id)
    {
        lock (Gate)
        {
            using var command = Command("SELECT version, marks, base_image, output_image FROM capture_marks WHERE capture_id = $id", ("$id", id));
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            // The base image is null when the marks were drawn over the unchanged original.
            return (reader.GetInt32(0), reader.GetString(1), reader.IsDBNull(2) ? null : (byte[])reader[2], (byte[])reader[3]);
        }
    }

    /// <summary>Stores marks (or removes them when <paramref name="marks"/> is null) and forgets the capture's recognised
    /// text in the same transaction, so redacted text is unsearchable at once. False when the capture is gone.</summary>
    public bool SaveMarks(long id, string? marks, byte[]? baseImage, byte[]? output, byte[]? thumb) => Write(() =>
    {
        // A missing capture returns false; the transaction still commits, with nothing changed.
        if (Scalar("SELECT 1 FROM captures WHERE id = $id", ("$id", id)) == null) return false;
        if (marks == null) Execute("DELETE FROM capture_marks WHERE capture_id = $id", ("$id", id));
        else Execute("""
            INSERT INTO capture_marks(capture_id, version, marks, base_image, output_image) VALUES($id, 1, $marks, $base, $output)
            ON CONFLICT(capture_id) DO UPDATE SET version = 1, marks = excluded.marks, base_image = excluded.base_image,
                output_image = excluded.output_image
            """, ("$id", id), ("$marks", marks), ("$base", baseImage), ("$output", output));
        // Forgetting the text, scan records and codes puts the capture back into WithoutOcr and
        // WithoutQrScan, so background readers read the new output.
        foreach (var table in new[] { "capture_ocr", "capture_qr_scans", "capture_qr" })
            Execute($"DELETE FROM {table} WHERE capture_id = $id", ("$id", id));
        // A null thumb keeps the existing thumbnail.
        if (thumb != null) Execute("UPDATE captures SET thumb = $thumb WHERE id = $id", ("$id", id), ("$thumb", thumb));
        Reindex(id);
        return true;
    });

    /// <summary>Stores recognised text ("" = read, nothing found); ignored for a deleted capture.</summary>
    public void StoreOcr(long id, string text) => Write(() =>
    {
        // A read that finishes after its capture was deleted is dropped here.
        if (Scalar("SELECT 1 FROM captures WHERE id = $id", ("$id", id)) == null) return 0;
        Execute("INSERT OR REPLACE INTO capture_ocr(capture_id, text) VALUES($id, $text)", ("$id", id), ("$text", text));
        Reindex(id);
        return 0;
    });

    /// <summary>
    /// Null means the text was never read; "" means it was read and nothing was found.
    /// </summary>
    public string? Ocr(long id) { lock (Gate) return Scalar("SELECT text FROM capture_ocr WHERE capture_id = $id", ("$id", id)) as string; }

    /// <summary>Captures whose text was never read, oldest first.</summary>
    public IReadOnlyList<long> WithoutOcr() { lock (Gate) return Ids("SELECT id FROM captures WHERE id NOT IN (SELECT capture_id FROM capture_ocr) ORDER BY id"); }

    /// <summary>Stores the codes read from a capture (none = scanned, nothing found); ignored for a deleted capture.</summary>
    public void StoreQr(long id, IReadOnlyList<QrResult> codes) => Write(() =>
    {
        if (Scalar("SELECT 1 FROM captures WHERE id = $id", ("$id", id)) == null) return 0;
        // Replaces earlier codes. The scan row marks the capture as scanned even when no codes
        // were found.
        Execute("DELETE FROM capture_qr WHERE capture_id = $id", ("$id", id));
        Execute("INSERT OR IGNORE INTO capture_qr_scans(capture_id) VALUES($id)", ("$id", id));
        for (var i = 0; i < codes.Count; i++)
            Execute("INSERT INTO capture_qr(capture_id, ordinal, text, version, ec, corners) VALUES($id, $i, $text, $v, $ec, $corners)",
                ("$id", id), ("$i", i), ("$text", codes[i].Text), ("$v", codes[i].Version), ("$ec", codes[i].ErrorCorrection.ToString()),
                ("$corners", string.Join(' ', codes[i].Corners.Select(c => FormattableString.Invariant($"{c.X:R},{c.Y:R}")))));
        Reindex(id);
        return 0;
    });

    public IReadOnlyList<QrResult> Qr(long id)
    {
        lock (Gate)
        {
            using var command = Command("SELECT text, version, ec, corners FROM capture_qr WHERE capture_id = $id ORDER BY ordinal", ("$id", id));
            using var reader = command.ExecuteReader();
            var list = new List<QrResult>();
            while (reader.Read())
                list.Add(new QrResult(reader.GetString(0), reader.GetInt32(1), Enum.Parse<QrErrorCorrection>(reader.GetString(2)),
                    reader.GetString(3).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Corner).ToArray()));
            return list;
        }
    }

    private static QrPoint Corner(string pair)
    {
        // Splits on the first comma, matching how StoreQr writes each pair.
        var comma = pair.IndexOf(',');
        return new QrPoint(double.Parse(pair.AsSpan(0, comma), CultureInfo.InvariantCulture),
            double.Parse(pair.AsSpan(comma + 1), CultureInfo.InvariantCulture));
    }

    /// <summary>Captures never scanned for codes, oldest first.</summary>
    public IReadOnlyList<long> WithoutQrScan() { lock (Gate) return Ids("SELECT id FROM captures WHERE id NOT IN (SELECT capture_id FROM capture_qr_scans) ORDER BY id"); }

    /// <summary>
    /// Null when the key is absent, including after SetSetting stored "".
    /// </summary>
    public string? GetSetting(string key) { lock (Gate) return Scalar("SELECT value FROM album_settings WHERE key = $key", ("$key", key)) as string; }

    /// <summary>Sets an album setting; "" clears it.</summary>
    public void SetSetting(string key, string value) => Write(() => value.Length == 0
        ? Execute("DELETE FROM album_settings WHERE key = $key", ("$key", key))
        : Execute("INSERT OR REPLACE INTO album_settings(key, value) VALUES($key, $value)", ("$key", key), ("$value", value)));

    /// <summary>Writes a copy of the album, encrypted with <paramref name="key"/>, to <paramref name="path"/>.</summary>
    public void Export(string path, string key)
    {
        // Builds an SQLite URI filename: the path is percent-escaped, then slashes, colons and
        // backslashes (turned into slashes) are restored. Example: C:\a b\x.db becomes
        // file:C:/a%20b/x.db?key=… The key parameter sets the copy's key.
        var uri = new StringBuilder("file:").Append(Uri.EscapeDataString(path).Replace("%2F", "/").Replace("%5C", "/").Replace("%3A", ":"))
            .Append("?key=").Append(Uri.EscapeDataString(key)).ToString();
        lock (Gate) Execute("VACUUM INTO $uri", ("$uri", uri));
    }

    /// <summary>Puts one capture's searchable text together again.</summary>
    private void Reindex(long id)
    {
        // The old row is deleted before the insert. For a capture that no longer exists the insert
        // selects nothing, which leaves no search row.
        Execute("DELETE FROM capture_search WHERE rowid = $id", ("$id", id));
        // The ocr column holds the recognised text followed by every code's text, separated by
        // spaces.
        Execute("""
            INSERT INTO capture_search(rowid, title, process, note, ocr, collection)
            SELECT c.id, c.window, c.process, c.note,
                coalesce((SELECT text FROM capture_ocr WHERE capture_id = c.id), '') || ' ' ||
                coalesce((SELECT group_concat(text, ' ') FROM capture_qr WHERE capture_id = c.id), ''),
                coalesce((SELECT name FROM collections WHERE id = c.collection_id), '')
            FROM captures c WHERE c.id = $id
            """, ("$id", id));
    }

    /// <summary>Runs <paramref name="work"/> in one transaction; a failure rolls everything back and rethrows.</summary>
    private T Write<T>(Func<T> work)
    {
        lock (Gate)
        {
            // A non-deferred transaction takes the write lock at the start, so any busy wait
            // happens before work runs. If work throws, the transaction is disposed without a
            // commit and rolls back.
            using var tx = _db.BeginTransaction(deferred: false);
            var result = work();
            tx.Commit();
            return result;
        }
    }

    /// <summary>
    /// Null when the row is missing or the column is NULL.
    /// </summary>
    private byte[]? Blob(string sql, long id) { lock (Gate) return Scalar(sql, ("$id", id)) as byte[]; }

    private List<long> Ids(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        using var reader = command.ExecuteReader();
        var ids = new List<long>();
        while (reader.Read()) ids.Add(reader.GetInt64(0));
        return ids;
    }

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        var command = _db.CreateCommand();
        command.CommandText = sql;
        // A parameter is bound only if its name appears in the SQL, so callers such as Items can
        // pass $q when no search clause was added. Null is bound as DBNull.
        foreach (var (name, value) in parameters)
            if (sql.Contains(name, StringComparison.Ordinal)) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private int Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        return command.ExecuteNonQuery();
    }

    private object? Scalar(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        var value = command.ExecuteScalar();
        // DBNull becomes null, so a NULL value and a missing row look the same to callers.
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// Taking Gate makes Dispose wait for any command still running on another thread.
    /// </summary>
    public void Dispose() { lock (Gate) _db.Dispose(); }
}
