/*
 * Keeps drive health history in a SQLite file. The constructor creates the directory and the
 * schema, and every public method then opens its own pooled connection through Open. Drives are
 * stored by their text key and given integer ids. Writers create or refresh that row through
 * DriveId, while readers only look it up through FindDriveId, so a read never adds a drive. Each
 * health reading becomes a sample row, with its counters as child rows written in one transaction.
 * LoadContext joins the latest sample, its counters and a window of points. PerDay works only on
 * points already loaded, and Prune deletes old samples and events.
 */
using System.Text.Json;
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Benchmark;
using DiskGuard.Core.Health;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DiskGuard.Data;

public sealed class HistoryStore
{
    private const int SchemaVersion = 1;
    private readonly string _connectionString;
    private readonly ILogger _logger;

    /// <summary>
    /// Uses the history database path from AppPaths and passes on to the path constructor.
    /// </summary>
    public HistoryStore(AppPaths paths, ILogger<HistoryStore>? logger = null)
        : this(paths.HistoryDatabase, logger)
    {
    }

    public HistoryStore(string databasePath, ILogger<HistoryStore>? logger = null)
    {
        _logger = logger ?? NullLogger<HistoryStore>.Instance;
        // GetFullPath is needed because a bare file name such as "history.db" has an empty
        // directory name, and CreateDirectory would throw on that; the full path puts it under the
        // current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        // Pooling lets the open-per-call pattern reuse connections, and the shared cache lets
        // those connections share one cache.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true,
        }.ToString();
        // Runs at construction so every other method can assume the tables exist.
        Initialize();
    }

    /// <summary>
    /// The caller owns the returned connection and disposes it. SQLite turns foreign_keys off by
    /// default and the setting applies to one connection only, so it is set on every open. Without
    /// it, ON DELETE CASCADE would not fire and Prune would leave orphaned counter rows.
    /// busy_timeout makes a locked database wait up to 5000 ms instead of failing at once.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;";
            pragma.ExecuteNonQuery();
        }
        return connection;
    }

    private void Initialize()
    {
        using var c = Open();
        using (var schema = c.CreateCommand())
        {
            // Every statement is idempotent, so this runs safely on each start. WAL mode is stored
            // in the database file itself. Every ts column holds Unix milliseconds in UTC.
            schema.CommandText = """
                PRAGMA journal_mode = WAL;
                CREATE TABLE IF NOT EXISTS drives (
                    id         INTEGER PRIMARY KEY,
                    drive_key  TEXT NOT NULL UNIQUE,
                    model      TEXT,
                    first_seen INTEGER NOT NULL,
                    last_seen  INTEGER NOT NULL
                );
                CREATE TABLE IF NOT EXISTS samples (
                    id             INTEGER PRIMARY KEY,
                    drive_id       INTEGER NOT NULL REFERENCES drives(id) ON DELETE CASCADE,
                    ts             INTEGER NOT NULL,
                    temperature    INTEGER,
                    host_written   REAL,
                    host_read      REAL,
                    wear_used      REAL,
                    power_on_hours INTEGER,
                    power_cycles   INTEGER,
                    score          INTEGER,
                    status         INTEGER NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_samples_drive_ts ON samples(drive_id, ts);
                CREATE TABLE IF NOT EXISTS counters (
                    sample_id INTEGER NOT NULL REFERENCES samples(id) ON DELETE CASCADE,
                    key       TEXT NOT NULL,
                    value     INTEGER NOT NULL,
                    PRIMARY KEY (sample_id, key)
                );
                CREATE TABLE IF NOT EXISTS events (
                    id       INTEGER PRIMARY KEY,
                    drive_id INTEGER NOT NULL REFERENCES drives(id) ON DELETE CASCADE,
                    ts       INTEGER NOT NULL,
                    kind     TEXT NOT NULL,
                    detail   TEXT
                );
                CREATE INDEX IF NOT EXISTS ix_events_drive_kind ON events(drive_id, kind, ts);
                CREATE TABLE IF NOT EXISTS benchmarks (
                    id       INTEGER PRIMARY KEY,
                    drive_id INTEGER NOT NULL REFERENCES drives(id) ON DELETE CASCADE,
                    ts       INTEGER NOT NULL,
                    volume   TEXT NOT NULL,
                    json     TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_benchmarks_drive_ts ON benchmarks(drive_id, ts);
                """;
            schema.ExecuteNonQuery();
        }
        using var pragma = c.CreateCommand();
        pragma.CommandText = $"PRAGMA user_version = {SchemaVersion};";
        pragma.ExecuteNonQuery();
    }

    /// <summary>
    /// Upserts the drive. A new key gets first_seen and last_seen equal to nowMs. A known key gets
    /// last_seen set to nowMs as given, which is not the larger of old and new. The model changes
    /// only when one is passed, because COALESCE keeps the stored model when $model is null. The
    /// trailing SELECT supplies the id in both cases.
    /// </summary>
    private static long DriveId(SqliteConnection c, SqliteTransaction? tx, string driveKey, string? model, long nowMs)
    {
        using var cmd = c.CreateCommand();
        // A null tx leaves the command in autocommit mode, which is how RecordEvent and
        // SaveBenchmark call it.
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO drives (drive_key, model, first_seen, last_seen) VALUES ($key, $model, $now, $now)
            ON CONFLICT(drive_key) DO UPDATE SET last_seen = $now, model = COALESCE($model, model);
            SELECT id FROM drives WHERE drive_key = $key;
            """;
        cmd.Parameters.AddWithValue("$key", driveKey);
        cmd.Parameters.AddWithValue("$model", model is null ? DBNull.Value : model);
        cmd.Parameters.AddWithValue("$now", nowMs);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Lookup only: an unknown key returns null and writes no row.
    /// </summary>
    private static long? FindDriveId(SqliteConnection c, string driveKey)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id FROM drives WHERE drive_key = $key";
        cmd.Parameters.AddWithValue("$key", driveKey);
        return cmd.ExecuteScalar() is long id ? id : null;
    }

    /// <summary>
    /// The drive upsert, the sample and all counters share one transaction. If any insert throws,
    /// disposing tx without Commit rolls everything back, so a sample never exists without its
    /// counters. Returns the new sample id.
    /// </summary>
    public long RecordSample(string driveKey, string? model, DriveSample s,
                             IReadOnlyDictionary<string, ulong> counters)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        var ts = s.Timestamp.ToUnixTimeMilliseconds();
        var driveId = DriveId(c, tx, driveKey, model, ts);

        using var insert = c.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = """
            INSERT INTO samples (drive_id, ts, temperature, host_written, host_read, wear_used,
                                 power_on_hours, power_cycles, score, status)
            VALUES ($d, $ts, $t, $w, $r, $wear, $poh, $pc, $score, $status);
            SELECT last_insert_rowid();
            """;
        insert.Parameters.AddWithValue("$d", driveId);
        insert.Parameters.AddWithValue("$ts", ts);
        insert.Parameters.AddWithValue("$t", (object?)s.TemperatureCelsius ?? DBNull.Value);
        insert.Parameters.AddWithValue("$w", (object?)s.HostWrittenBytes ?? DBNull.Value);
        insert.Parameters.AddWithValue("$r", (object?)s.HostReadBytes ?? DBNull.Value);
        insert.Parameters.AddWithValue("$wear", (object?)s.WearUsedPercent ?? DBNull.Value);
        // SQLite integers are signed 64-bit, so unsigned values are clamped. For example,
        // ulong.MaxValue is stored as 9223372036854775807.
        insert.Parameters.AddWithValue("$poh", s.PowerOnHours is { } p ? (long)Math.Min(p, long.MaxValue) : DBNull.Value);
        insert.Parameters.AddWithValue("$pc", s.PowerCycles is { } pc ? (long)Math.Min(pc, long.MaxValue) : DBNull.Value);
        insert.Parameters.AddWithValue("$score", (object?)s.HealthScore ?? DBNull.Value);
        // Status is stored as its integer value and cast back in LoadContext, so renumbering
        // HealthStatus would change the meaning of rows already stored.
        insert.Parameters.AddWithValue("$status", (int)s.Status);
        var sampleId = (long)insert.ExecuteScalar()!;

        foreach (var (key, value) in counters)
        {
            using var counter = c.CreateCommand();
            counter.Transaction = tx;
            counter.CommandText = "INSERT INTO counters (sample_id, key, value) VALUES ($s, $k, $v)";
            counter.Parameters.AddWithValue("$s", sampleId);
            counter.Parameters.AddWithValue("$k", key);
            // Same clamp as power-on hours: a counter above long.MaxValue reads back as
            // long.MaxValue.
            counter.Parameters.AddWithValue("$v", (long)Math.Min(value, long.MaxValue));
            counter.ExecuteNonQuery();
        }

        tx.Commit();
        return sampleId;
    }

    /// <summary>
    /// Both bounds are inclusive, and a null to means no upper bound. Points come back oldest
    /// first, with local-time timestamps. An unknown drive gives an empty list.
    /// </summary>
    public IReadOnlyList<HistoryPoint> LoadPoints(string driveKey, DateTimeOffset from, DateTimeOffset? to = null)
    {
        using var c = Open();
        if (FindDriveId(c, driveKey) is not { } driveId) return [];

        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT ts, temperature, host_written, host_read, wear_used, power_on_hours, score
            FROM samples WHERE drive_id = $d AND ts >= $from AND ts <= $to ORDER BY ts
            """;
        cmd.Parameters.AddWithValue("$d", driveId);
        cmd.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
        // DateTimeOffset.MaxValue converts to 253402300799999 ms, which fits in a long.
        cmd.Parameters.AddWithValue("$to", (to ?? DateTimeOffset.MaxValue).ToUnixTimeMilliseconds());

        var points = new List<HistoryPoint>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Only the columns HistoryPoint carries are read, so power cycles, status and counters
            // are left out.
            points.Add(new HistoryPoint(DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(0)).ToLocalTime())
            {
                TemperatureCelsius = r.IsDBNull(1) ? null : r.GetInt32(1),
                HostWrittenBytes = r.IsDBNull(2) ? null : r.GetDouble(2),
                HostReadBytes = r.IsDBNull(3) ? null : r.GetDouble(3),
                WearUsedPercent = r.IsDBNull(4) ? null : r.GetDouble(4),
                PowerOnHours = r.IsDBNull(5) ? null : (ulong)r.GetInt64(5),
                HealthScore = r.IsDBNull(6) ? null : r.GetInt32(6),
            });
        }
        return points;
    }

    /// <summary>
    /// Returns HistoryContext.Empty when the drive is unknown or has no samples. Otherwise it
    /// returns the newest sample's status, time and counters, plus the points for the window.
    /// </summary>
    public HistoryContext LoadContext(string driveKey, TimeSpan window)
    {
        using var c = Open();
        if (FindDriveId(c, driveKey) is not { } driveId)
            return HistoryContext.Empty;

        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, ts, status FROM samples WHERE drive_id = $d ORDER BY ts DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$d", driveId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return HistoryContext.Empty;
        var sampleId = r.GetInt64(0);
        var ts = DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(1)).ToLocalTime();
        var status = (HealthStatus)r.GetInt32(2);
        // Ends the latest-sample read before the counters query runs on the same connection.
        r.Close();

        // Keys compare ordinally, matching the exact text stored by RecordSample.
        var counters = new Dictionary<string, ulong>(StringComparer.Ordinal);
        using (var cc = c.CreateCommand())
        {
            cc.CommandText = "SELECT key, value FROM counters WHERE sample_id = $s";
            cc.Parameters.AddWithValue("$s", sampleId);
            using var cr = cc.ExecuteReader();
            while (cr.Read()) counters[cr.GetString(0)] = (ulong)cr.GetInt64(1);
        }

        return new HistoryContext
        {
            PreviousCounters = counters,
            PreviousTimestamp = ts,
            PreviousStatus = status,
            Points = LoadPoints(driveKey, DateTimeOffset.Now - window),
        };
    }

    /// <summary>Per-day deltas of a cumulative counter across consecutive points.</summary>
    public static IReadOnlyList<DailyAmount> PerDay(IReadOnlyList<HistoryPoint> points,
        Func<HistoryPoint, double?> cumulative)
    {
        var days = new List<DailyAmount>();
        double? previousDayEnd = null;
        // Points with no value are dropped. The rest are grouped by local calendar date and
        // processed in date order, so a day with no points produces no entry.
        foreach (var day in points.Where(p => cumulative(p) is not null).GroupBy(p => DateOnly.FromDateTime(p.Timestamp.LocalDateTime)).OrderBy(g => g.Key))
        {
            var values = day.Select(p => cumulative(p)!.Value).ToList();
            // The first day starts at its own minimum. Each later day starts at the previous day's
            // maximum, so growth across midnight counts toward the later day. Example: day one
            // holds 100 and 150, giving 50; day two holds 170 and 200, giving 200 − 150 = 50.
            var start = previousDayEnd ?? values.Min();
            var end = values.Max();
            // A counter that drops clamps to zero. For example, with a previous end of 500 and a
            // day of 20 and 30, the difference is −470, which becomes 0, and 30 becomes the next
            // start.
            days.Add(new DailyAmount(day.Key, Math.Max(0, end - start)));
            previousDayEnd = end;
        }
        return days;
    }

    /// <summary>
    /// Defaults to the current time. Passing a null model keeps any stored model. The drive upsert
    /// and the insert run as separate autocommit statements.
    /// </summary>
    public void RecordEvent(string driveKey, string kind, string? detail, DateTimeOffset? at = null)
    {
        using var c = Open();
        var ts = (at ?? DateTimeOffset.Now).ToUnixTimeMilliseconds();
        var driveId = DriveId(c, null, driveKey, null, ts);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO events (drive_id, ts, kind, detail) VALUES ($d, $ts, $k, $detail)";
        cmd.Parameters.AddWithValue("$d", driveId);
        cmd.Parameters.AddWithValue("$ts", ts);
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$detail", (object?)detail ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// MAX over no rows yields NULL, which fails the long pattern, so a drive with no events of
    /// this kind returns null, as an unknown drive does.
    /// </summary>
    public DateTimeOffset? LastEvent(string driveKey, string kind)
    {
        using var c = Open();
        if (FindDriveId(c, driveKey) is not { } driveId) return null;
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT MAX(ts) FROM events WHERE drive_id = $d AND kind = $k";
        cmd.Parameters.AddWithValue("$d", driveId);
        cmd.Parameters.AddWithValue("$k", kind);
        return cmd.ExecuteScalar() is long ts ? DateTimeOffset.FromUnixTimeMilliseconds(ts).ToLocalTime() : null;
    }

    /// <summary>
    /// The row id is the record's real id and is applied again on load, so the JSON is written with
    /// Id zeroed. The returned value is the new row id.
    /// </summary>
    public long SaveBenchmark(BenchmarkRecord record)
    {
        using var c = Open();
        var ts = record.Timestamp.ToUnixTimeMilliseconds();
        var driveId = DriveId(c, null, record.DriveKey, record.Model, ts);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO benchmarks (drive_id, ts, volume, json) VALUES ($d, $ts, $v, $j); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$d", driveId);
        cmd.Parameters.AddWithValue("$ts", ts);
        cmd.Parameters.AddWithValue("$v", record.Volume);
        cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(record with { Id = 0 }, BenchmarkJson));
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Returns at most limit records, newest first.
    /// </summary>
    public IReadOnlyList<BenchmarkRecord> LoadBenchmarks(string driveKey, int limit = 50)
    {
        using var c = Open();
        if (FindDriveId(c, driveKey) is not { } driveId) return [];
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, json FROM benchmarks WHERE drive_id = $d ORDER BY ts DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$d", driveId);
        cmd.Parameters.AddWithValue("$n", limit);
        var records = new List<BenchmarkRecord>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            try
            {
                // A JSON null deserializes to null and is skipped without a log entry.
                if (JsonSerializer.Deserialize<BenchmarkRecord>(r.GetString(1), BenchmarkJson) is { } record)
                    records.Add(record with { Id = r.GetInt64(0) });
            }
            catch (JsonException ex)
            {
                // A row that fails to parse is logged and skipped, so one bad row never hides the
                // rest.
                _logger.LogWarning(ex, "Skipping unreadable benchmark record {Id}", r.GetInt64(0));
            }
        }
        return records;
    }

    /// <summary>
    /// The cutoff is now minus retention. Counters of deleted samples go through the cascade.
    /// Benchmarks and drive rows are never deleted here. The count returned is whatever
    /// ExecuteNonQuery reports for the two DELETE statements.
    /// </summary>
    public int Prune(TimeSpan retention)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM samples WHERE ts < $cut; DELETE FROM events WHERE ts < $cut;";
        cmd.Parameters.AddWithValue("$cut", (DateTimeOffset.Now - retention).ToUnixTimeMilliseconds());
        var deleted = cmd.ExecuteNonQuery();
        if (deleted > 0)
            _logger.LogInformation("Pruned {Count} history rows older than {Days} days", deleted, retention.TotalDays);
        return deleted;
    }

    /// <summary>
    /// Enums are written as member names, so reordering enum values keeps old JSON readable.
    /// Renaming a member makes old rows throw JsonException, and LoadBenchmarks then skips them.
    /// </summary>
    private static readonly JsonSerializerOptions BenchmarkJson = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
}
