/*
 * Keeps app settings as JSON values in a key/value table, upserts known devices, and records
 * transfer history as rows that are first inserted and later updated with their outcome. The
 * constructor opens the single connection and creates the schema, so it must finish before any
 * other call. Every statement goes through Cmd, then Exec, Query, or an inline lock, all
 * serialized on _gate because the one connection is shared. The readers map columns by position,
 * so each SELECT's column order has to match Dev or Row.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Handoff.Core;

/// <summary>The local database: peers, trusted devices, app state, and the history. A connection per process (it is a
/// desktop app, not a server), behind a lock, WAL, one file under AppData.</summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// Opened in the constructor and closed only by Dispose; every command in this class is created
    /// on it.
    /// </summary>
    private readonly SqliteConnection _c;
    private const string Cols = "id, xfer, ts, dir, device_id, device_name, kind, items, summary, bytes, ms, result, detail, path, text";
    /// <summary>
    /// Monitor locks are reentrant, so SaveHistory can hold this lock and still call Exec, which
    /// takes it again on the same thread.
    /// </summary>
    private readonly object _gate = new();

    public Db()
    {
        // SQLite creates the database file on open but not its folder, so the folder has to exist
        // first.
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();

        // busy_timeout=5000 makes SQLite wait up to 5 seconds for a lock held by another
        // connection, rather than failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // IF NOT EXISTS lets this run safely on every start, but it never changes tables that
        // already exist.
        Exec("""
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS devices (id TEXT PRIMARY KEY, name TEXT NOT NULL, fingerprint TEXT NOT NULL, host TEXT NOT NULL DEFAULT '', port INTEGER NOT NULL DEFAULT 0,
                auto_accept INTEGER NOT NULL DEFAULT 0, manual INTEGER NOT NULL DEFAULT 0, added INTEGER NOT NULL, last_seen INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS transfers (id INTEGER PRIMARY KEY AUTOINCREMENT, xfer TEXT NOT NULL, ts INTEGER NOT NULL, dir TEXT NOT NULL, device_id TEXT NOT NULL,
                device_name TEXT NOT NULL, kind TEXT NOT NULL, items INTEGER NOT NULL, summary TEXT NOT NULL, bytes INTEGER NOT NULL, ms INTEGER NOT NULL, result TEXT NOT NULL,
                detail TEXT NOT NULL DEFAULT '', path TEXT NOT NULL DEFAULT '', text TEXT NOT NULL DEFAULT '');
            CREATE INDEX IF NOT EXISTS transfers_ts ON transfers (ts);
            """);
    }

    public void Dispose() => _c.Dispose();

    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        // A null value is bound as DBNull.Value so it reaches SQL as NULL.
        foreach (var (key, value) in args) cmd.Parameters.AddWithValue(key, value ?? DBNull.Value);
        return cmd;
    }

    private void Exec(string sql, params (string, object?)[] args)
    {
        lock (_gate) { using var cmd = Cmd(sql, args); cmd.ExecuteNonQuery(); }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        var rows = new List<T>();
        // The reader is drained and closed inside the lock, and map runs there too, so no other
        // command can use the connection while a read is in progress.
        lock (_gate)
        {
            using var cmd = Cmd(sql, args);
            using var r = cmd.ExecuteReader();
            while (r.Read()) rows.Add(map(r));
        }
        return rows;
    }

    // ---- state -------------------------------------------------------------------------------

    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    /// <summary>
    /// A missing key and a stored value that fails to deserialize both return null, so callers
    /// cannot tell the two cases apart.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        string? raw;
        lock (_gate)
        {
            using var cmd = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            raw = cmd.ExecuteScalar() as string;
        }
        if (raw == null) return null;
        try { return JsonSerializer.Deserialize<T>(raw); } catch { return null; }
    }

    /// <summary>
    /// Missing or unreadable settings fall back to defaults; nothing is written back until
    /// SaveSettings is called.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // ---- devices -----------------------------------------------------------------------------

    private static Device Dev(SqliteDataReader r) => new()
    {
        Id = r.GetString(0), Name = r.GetString(1), Fingerprint = r.GetString(2), Host = r.GetString(3), Port = r.GetInt32(4),
        AutoAccept = r.GetInt64(5) != 0, Manual = r.GetInt64(6) != 0, Added = r.GetInt64(7), LastSeen = r.GetInt64(8),
    };

    /// <summary>
    /// Dev reads by ordinal, so this SELECT must keep the columns in Dev's order. Sorting by name
    /// ignores case.
    /// </summary>
    public List<Device> Devices() => Query("SELECT id, name, fingerprint, host, port, auto_accept, manual, added, last_seen FROM devices ORDER BY name COLLATE NOCASE", Dev);

    /// <summary>
    /// The upsert is keyed by id. On conflict, added is left out of the update, so the first stored
    /// value survives later saves. Booleans are stored as 0/1.
    /// </summary>
    public void SaveDevice(Device d) => Exec("""
        INSERT INTO devices (id, name, fingerprint, host, port, auto_accept, manual, added, last_seen) VALUES (@id, @name, @fp, @host, @port, @auto, @manual, @added, @seen)
        ON CONFLICT(id) DO UPDATE SET name = excluded.name, fingerprint = excluded.fingerprint, host = excluded.host, port = excluded.port,
            auto_accept = excluded.auto_accept, manual = excluded.manual, last_seen = excluded.last_seen
        """, ("@id", d.Id), ("@name", d.Name), ("@fp", d.Fingerprint), ("@host", d.Host), ("@port", d.Port), ("@auto", d.AutoAccept ? 1 : 0), ("@manual", d.Manual ? 1 : 0), ("@added", d.Added), ("@seen", d.LastSeen));

    public void DeleteDevice(string id) => Exec("DELETE FROM devices WHERE id = @id", ("@id", id));

    // ---- history -----------------------------------------------------------------------------

    private static HistoryRow Row(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Xfer = r.GetString(1), Ts = r.GetInt64(2), Dir = r.GetString(3), DeviceId = r.GetString(4), DeviceName = r.GetString(5),
        Kind = r.GetString(6), Items = r.GetInt32(7), Summary = r.GetString(8), Bytes = r.GetInt64(9), Ms = r.GetInt64(10),
        Result = r.GetString(11), Detail = r.GetString(12), Path = r.GetString(13), Text = r.GetString(14),
    };

    /// <summary>Insert a row (assigning its id), or update an existing one (outcome recorded at the end).</summary>
    public long SaveHistory(HistoryRow h)
    {
        // The lock covers the whole method so that the INSERT and last_insert_rowid() run with no
        // other statement in between on the shared connection.
        lock (_gate)
        {
            // Id > 0 marks a row that was already inserted. Only outcome fields are updated, and
            // xfer, ts, dir, device, kind and text keep their values from the insert.
            if (h.Id > 0)
            {
                // If the row no longer exists, for example after ClearHistory, this changes
                // nothing and still returns h.Id.
                Exec("UPDATE transfers SET bytes = @bytes, ms = @ms, result = @result, detail = @detail, path = @path, items = @items, summary = @summary WHERE id = @id",
                    ("@bytes", h.Bytes), ("@ms", h.Ms), ("@result", h.Result), ("@detail", h.Detail), ("@path", h.Path), ("@items", h.Items), ("@summary", h.Summary), ("@id", h.Id));
                return h.Id;
            }
            using var cmd = Cmd("""
                INSERT INTO transfers (xfer, ts, dir, device_id, device_name, kind, items, summary, bytes, ms, result, detail, path, text)
                VALUES (@xfer, @ts, @dir, @did, @dname, @kind, @items, @summary, @bytes, @ms, @result, @detail, @path, @text); SELECT last_insert_rowid();
                """, ("@xfer", h.Xfer), ("@ts", h.Ts), ("@dir", h.Dir), ("@did", h.DeviceId), ("@dname", h.DeviceName), ("@kind", h.Kind), ("@items", h.Items),
                ("@summary", h.Summary), ("@bytes", h.Bytes), ("@ms", h.Ms), ("@result", h.Result), ("@detail", h.Detail), ("@path", h.Path), ("@text", h.Text));
            // The new id is written back into h. A first call with Id 0 inserts the row and gets,
            // say, 17; the next call with the same object takes the update path for id 17.
            return h.Id = (long)cmd.ExecuteScalar()!;
        }
    }

    /// <summary>
    /// Results are newest first, and id DESC orders rows that share a ts. Passing dir filters by
    /// that value, and limit caps the count (2000 by default).
    /// </summary>
    public List<HistoryRow> History(int limit = 2000, string? dir = null) => dir != null
        ? Query("SELECT id, xfer, ts, dir, device_id, device_name, kind, items, summary, bytes, ms, result, detail, path, text FROM transfers WHERE dir = @dir ORDER BY ts DESC, id DESC LIMIT @n", Row, ("@n", limit), ("@dir", dir))
        : Query("SELECT id, xfer, ts, dir, device_id, device_name, kind, items, summary, bytes, ms, result, detail, path, text FROM transfers ORDER BY ts DESC, id DESC LIMIT @n", Row, ("@n", limit));

    /// <summary>
    /// Because the table uses AUTOINCREMENT, ids of deleted rows are not reused after clearing.
    /// </summary>
    public void ClearHistory() => Exec("DELETE FROM transfers");
}
