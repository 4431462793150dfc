using System.Data;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;

namespace Shutter.Core;

// The library query: what a view asks the library for.
public sealed record LibraryQuery(
    string Text = "",
    string App = "",
    string Tag = "",
    bool FavouritesOnly = false,
    long From = 0, long To = 0,
    string Sort = "newest",
    int Limit = 120);

// The library in a SQLite file.
public sealed class Db : IDisposable
{
    private readonly SqliteConnection _c;
    private readonly object _gate = new();
    private Settings? _settings;

    public Db()
    {
        Paths.EnsureDataDir();
        Directory.CreateDirectory(Paths.StoreDir);
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();

        // WAL lets readers keep going while a write is in progress, and busy_timeout makes a
        // locked database wait up to 5000 ms instead of failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        Exec("""
            CREATE TABLE IF NOT EXISTS captures (id INTEGER PRIMARY KEY AUTOINCREMENT, created INTEGER NOT NULL, mode TEXT NOT NULL DEFAULT '',
                app TEXT NOT NULL DEFAULT '', title TEXT NOT NULL DEFAULT '', width INTEGER NOT NULL, height INTEGER NOT NULL,
                export TEXT NOT NULL DEFAULT '', bytes INTEGER NOT NULL DEFAULT 0, favourite INTEGER NOT NULL DEFAULT 0,
                tags TEXT NOT NULL DEFAULT '', edited INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS captures_created ON captures (created);
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            """);
    }

    public void Dispose() => _c.Dispose();

    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd;
    }

    private void Exec(string sql, params (string, object?)[] args)
    {
        // Every command runs on the one shared connection, so each use holds _gate for the whole
        // command.
        lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); }
    }

    // State lives as JSON under one key.
    public string? GetState(string key)
    {
        lock (_gate) { using var c = Cmd("SELECT value FROM state WHERE key = $k", ("$k", key)); return c.ExecuteScalar() as string; }
    }

    public void SetState(string key, string value) =>
        Exec("INSERT INTO state (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$k", key), ("$v", value));

    public Settings Settings
    {
        get
        {
            if (_settings != null) return _settings;
            // Missing or unreadable settings JSON leaves _settings null, and the defaults below
            // take over.
            try { _settings = GetState("settings") is { } s ? System.Text.Json.JsonSerializer.Deserialize<Settings>(s) : null; }
            catch (System.Text.Json.JsonException) { }
            _settings ??= new Settings();
            // TryAdd only fills hotkeys that are absent, so user-set bindings survive while
            // hotkeys added later still appear.
            foreach (var (c, h) in Settings.DefaultHotkeys()) _settings.Hotkeys.TryAdd(c, h);
            return _settings;
        }
    }

    public void SaveSettings() => SetState("settings", System.Text.Json.JsonSerializer.Serialize(Settings));

    // Returns the new row's id.
    public long Add(CaptureRow r)
    {
        lock (_gate)
        {
            using var c = Cmd("""
                INSERT INTO captures (created, mode, app, title, width, height, export, bytes, favourite, tags, edited)
                VALUES ($created, $mode, $app, $title, $w, $h, $export, $bytes, $fav, $tags, $edited); SELECT last_insert_rowid();
                """,
                ("$created", r.Created), ("$mode", r.Mode), ("$app", r.App), ("$title", r.Title), ("$w", r.Width), ("$h", r.Height),
                ("$export", r.Export), ("$bytes", r.Bytes), ("$fav", r.Favourite ? 1 : 0), ("$tags", r.Tags), ("$edited", r.Edited ? 1 : 0));
            // The generated id is written back onto the row as well as returned, so the caller's
            // object can be passed straight to Update.
            return r.Id = (long)c.ExecuteScalar()!;
        }
    }

    public void Update(CaptureRow r) => Exec(
        "UPDATE captures SET export = $export, bytes = $bytes, favourite = $fav, tags = $tags, edited = $edited, width = $w, height = $h WHERE id = $id",
        ("$export", r.Export), ("$bytes", r.Bytes), ("$fav", r.Favourite ? 1 : 0), ("$tags", r.Tags), ("$edited", r.Edited ? 1 : 0),
        ("$w", r.Width), ("$h", r.Height), ("$id", r.Id));

    public void Remove(long id) => Exec("DELETE FROM captures WHERE id = $id", ("$id", id));

    private const string Columns = "id, created, mode, app, title, width, height, export, bytes, favourite, tags, edited";

    /// <summary>
    /// The ordinals follow the order in Columns, so both must change together.
    /// </summary>
    private static CaptureRow Read(SqliteDataReader r) => new CaptureRow
    {
        Id = r.GetInt64(0), Created = r.GetInt64(1), Mode = r.GetString(2), App = r.GetString(3), Title = r.GetString(4),
        Width = r.GetInt32(5), Height = r.GetInt32(6), Export = r.GetString(7), Bytes = r.GetInt64(8),
        Favourite = r.GetInt64(9) != 0, Tags = r.GetString(10), Edited = r.GetInt64(11) != 0,
    };

    public CaptureRow? Get(long id)
    {
        lock (_gate) { using var c = Cmd($"SELECT {Columns} FROM captures WHERE id = $id", ("$id", id)); using var r = c.ExecuteReader(); return r.Read() ? Read(r) : null; }
    }

    // Newest first, filtered by whatever the view asks for.
    public List<CaptureRow> Find(LibraryQuery q)
    {
        var where = new List<string>();
        var args = new List<(string, object?)>();

        // Every term must match - a multi-word query narrows rather than widens.
        int n = 0;
        foreach (var term in q.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each term gets its own parameter name ($t0, $t1, ...) because all of them share one
            // command.
            var p = $"$t{n++}";
            where.Add($@"(title LIKE {p} ESCAPE '\' OR app LIKE {p} ESCAPE '\' OR tags LIKE {p} ESCAPE '\' OR strftime('%Y-%m-%d', created / 1000, 'unixepoch', 'localtime') LIKE {p} ESCAPE '\' OR mode LIKE {p} ESCAPE '\')");
            // The backslash is doubled first; escaping % or _ first would have their new
            // backslashes doubled again. For example, "50%" becomes "%50\%%".
            args.Add((p, "%" + term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%"));
        }
        if (q.App.Length > 0) { where.Add("app = $app"); args.Add(("$app", q.App)); }
        // Wrapping both sides in commas matches only whole tags. Stored tags "a,bc" give ",a,bc,",
        // which doesn't contain ",b,".
        if (q.Tag.Length > 0) { where.Add("(',' || tags || ',') LIKE $tag"); args.Add(("$tag", "%," + q.Tag + ",%")); }
        if (q.FavouritesOnly) where.Add("favourite = 1");
        // Zero means unbounded on either side, and the range is half-open: From is included, To is
        // not.
        if (q.From > 0) { where.Add("created >= $from"); args.Add(("$from", q.From)); }
        if (q.To > 0) { where.Add("created < $to"); args.Add(("$to", q.To)); }

        // Any unknown sort name falls back to newest first.
        var order = q.Sort switch
        {
            "oldest" => "created ASC",
            "largest" => "width * height DESC, created DESC",
            "app" => "app COLLATE NOCASE ASC, created DESC",
            "title" => "title COLLATE NOCASE ASC, created DESC",
            _ => "created DESC",
        };

        var rows = new List<CaptureRow>();
        lock (_gate)
        {
            // With no filters the WHERE clause is left out entirely, so the query lists every
            // capture.
            using var c = Cmd($"SELECT {Columns} FROM captures {(where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "")} ORDER BY {order} LIMIT {q.Limit}", args.ToArray());
            using var r = c.ExecuteReader();
            while (r.Read()) rows.Add(Read(r));
        }
        return rows;
    }

    public long Count()
    {
        lock (_gate) { using var c = Cmd("SELECT count(*) FROM captures"); return (long)c.ExecuteScalar()!; }
    }

    public List<string> Apps() => Strings("SELECT DISTINCT app FROM captures WHERE app <> '' ORDER BY app COLLATE NOCASE");

    // Tags are stored joined, so the distinct set has to be built out of them.
    public List<string> Tags()
    {
        // Tag case is ignored both when removing duplicates and when sorting, so "Work" and "work"
        // appear once.
        var set = Strings("SELECT tags FROM captures WHERE tags <> ''")
            .SelectMany(t => t.Split(',', StringSplitOptions.RemoveEmptyEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase);
        return [.. set];
    }

    private List<string> Strings(string sql)
    {
        var list = new List<string>();
        lock (_gate) { using var c = Cmd(sql); using var r = c.ExecuteReader(); while (r.Read()) list.Add(r.GetString(0)); }
        return list;
    }

    // What a retention pass takes: everything captured before `before`, except
    // what's been starred - a favourite is the one thing the user said to keep.
    public List<CaptureRow> Expired(long before) => [.. Find(new LibraryQuery(To: before, Sort: "newest", Limit: 100000)).Where(r => !r.Favourite)];
}

/// <summary>
/// Every capture, kept: the original and its thumbnail in the store, the annotations beside them, the row in the
/// database. Its settings (folder, name pattern, counter, format, quality, retention) come from the Db it is given.
/// </summary>
public sealed class Library(Db db)
{
    private const int ThumbBox = 320;

    /// <summary>Raised after every change, on whatever thread made it.</summary>
    public event Action? Changed;

    private Settings Cfg => db.Settings;

    public CaptureRow Add(Shot shot)
    {
        var row = new CaptureRow
        {
            Created = shot.TakenMs, Mode = shot.Mode, App = shot.App, Title = shot.Title,
            Width = shot.Image.PixelWidth, Height = shot.Image.PixelHeight,
        };
        // The row comes first: its id names the files.
        db.Add(row);
        File.WriteAllBytes(row.Original, Export.Encode(shot.Image, "png", 0));
        WriteThumb(row, shot.Image);
        row.Bytes = new FileInfo(row.Original).Length;
        db.Update(row);
        Changed?.Invoke();
        return row;
    }

    /// <summary>The finished picture written to the user's folder (or to <paramref name="exactPath"/>). Throws
    /// when it cannot be written.</summary>
    public string Save(CaptureRow row, BitmapSource image, string? format = null, string? exactPath = null)
    {
        var cfg = Cfg;
        format ??= cfg.Format;
        var path = exactPath ?? Export.FreePath(cfg.Folder, Export.Name(cfg.NamePattern, row, cfg.Counter), format);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Export.Encode(image, format, cfg.JpegQuality));
        cfg.Counter++;
        db.SaveSettings();
        row.Export = path;
        WriteThumb(row, image);
        db.Update(row);
        Changed?.Invoke();
        return path;
    }

    /// <summary>The original with its saved annotations; null when the original is gone.</summary>
    public Doc? Open(CaptureRow row)
    {
        if (!File.Exists(row.Original)) return null;
        var annotations = File.Exists(row.Annotations) ? File.ReadAllText(row.Annotations) : null;
        return new Doc(Pix.Load(row.Original), annotations);
    }

    /// <summary>The picture as it stands now: with the annotations drawn in when it was edited.</summary>
    public BitmapSource? Current(CaptureRow row)
    {
        var doc = Open(row);
        if (doc is null) return null;
        return row.Edited ? new Renderer().Flatten(doc) : doc.Base;
    }

    public void SetFavourite(CaptureRow row, bool on)
    {
        row.Favourite = on;
        db.Update(row);
        Changed?.Invoke();
    }

    /// <summary>The tags as typed ("a, b"), kept as the trimmed, non-empty entries joined by commas, so that the
    /// tag filter can match each one whole.</summary>
    public void SetTags(CaptureRow row, string text)
    {
        row.Tags = string.Join(",", text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        db.Update(row);
        Changed?.Invoke();
    }

    /// <summary>Each capture's stored files to the Recycle Bin and its row removed. False, with nothing deleted,
    /// when a file could not be moved.</summary>
    public bool Delete(IEnumerable<CaptureRow> rows)
    {
        var list = rows.ToList();
        var files = list.SelectMany(r => new[] { r.Original, r.Annotations, r.Thumb }).Where(File.Exists).ToList();
        // A file held open by another program would stop the Recycle Bin half way, so all are checked first.
        if (files.Any(InUse) || files.Count > 0 && !Native.Recycle(files)) return false;
        foreach (var row in list) db.Remove(row.Id);
        Changed?.Invoke();
        return true;
    }

    private static bool InUse(string file)
    {
        try
        {
            using var _ = File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    public void SaveAnnotations(CaptureRow row, Doc doc)
    {
        File.WriteAllText(row.Annotations, doc.Snapshot());
        row.Edited = !doc.Untouched;
        db.Update(row);
        Changed?.Invoke();
    }

    public static void WriteThumb(CaptureRow row, BitmapSource image) =>
        File.WriteAllBytes(row.Thumb, Export.Encode(Pix.Thumbnail(image, ThumbBox), "jpg", 85));

    /// <summary>The bytes of the finished pictures still in the user's folder, the bytes of the store, and the
    /// number of captures.</summary>
    public (long files, long originals, long count) Usage()
    {
        var exports = db.Find(new LibraryQuery(Limit: int.MaxValue)).Where(r => r.ExportExists).Select(r => r.Export)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        long files = exports.Sum(f => new FileInfo(f).Length);
        var store = new DirectoryInfo(Paths.StoreDir);
        long originals = store.Exists ? store.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        return (files, originals, db.Count());
    }

    /// <summary>With a retention period set, every capture older than that which is not a favourite is deleted,
    /// one at a time, so that one file in use keeps only its own capture.</summary>
    public void ApplyRetention()
    {
        if (Cfg.RetentionDays <= 0) return;
        foreach (var row in db.Expired(Fmt.NowMs - Cfg.RetentionDays * 86_400_000L)) Delete([row]);
    }
}
