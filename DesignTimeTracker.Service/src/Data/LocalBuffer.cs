/*
 * Keeps tracking events and agent connection records in a local SQLite file, so events survive
 * until a sync worker uploads them. Initialize opens the single connection and creates the tables,
 * and every other method does nothing and returns an empty result until it has run. Pipe clients
 * write rows through InsertEvent, RegisterAgent, UpdateHeartbeat and DisconnectAgent. The sync
 * side reads pending rows oldest first with GetPendingEvents, flags them with MarkEventsSynced,
 * and later removes old flagged rows with PurgeOldSyncedEvents. Every method serialises its use of
 * the connection through one lock.
 */
using DesignTimeTracker.Contracts.Messages;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DesignTimeTracker.Service.Data;

public sealed class LocalBuffer : IDisposable
{
    private readonly string _dbPath;
    private readonly ILogger<LocalBuffer> _logger;
    /// <summary>
    /// Stays null until Initialize runs, which is why each method checks it first.
    /// </summary>
    private SqliteConnection? _connection;
    // The one connection is shared by every pipe client and the sync worker, and is not
    // thread-safe, so each method holds this lock while it uses it.
    private readonly Lock _lock = new();

    /// <summary>
    /// Only works out the path and makes sure the folder exists; SQLite creates buffer.db itself
    /// the first time the connection opens.
    /// </summary>
    public LocalBuffer(ILogger<LocalBuffer> logger)
    {
        _logger = logger;
        var commonDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DesignTimeTracker");
        Directory.CreateDirectory(commonDir);
        _dbPath = Path.Combine(commonDir, "buffer.db");
    }

    /// <summary>
    /// This must run before the buffer is shared, because it assigns the connection without taking
    /// the lock. CREATE ... IF NOT EXISTS lets it run safely against a database file that already
    /// exists.
    /// </summary>
    public void Initialize()
    {
        _connection = new SqliteConnection($"Data Source={_dbPath}");
        _connection.Open();

        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS buffered_events (
                id                  INTEGER PRIMARY KEY AUTOINCREMENT,
                received_at         TEXT NOT NULL,
                session_id          INTEGER NOT NULL,
                user_name           TEXT NOT NULL,
                provider            TEXT NOT NULL,
                project_name        TEXT,
                document_name       TEXT NOT NULL,
                file_path           TEXT,
                parent_file         TEXT,
                event_type          INTEGER NOT NULL,
                event_timestamp     TEXT NOT NULL,
                accumulated_seconds REAL NOT NULL DEFAULT 0,
                synced              INTEGER NOT NULL DEFAULT 0
            );

            CREATE INDEX IF NOT EXISTS idx_buffered_events_synced
                ON buffered_events(synced) WHERE synced = 0;

            CREATE TABLE IF NOT EXISTS agent_sessions (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                session_id      INTEGER NOT NULL,
                user_name       TEXT NOT NULL,
                machine_name    TEXT NOT NULL,
                agent_version   TEXT NOT NULL,
                connected_at    TEXT NOT NULL,
                disconnected_at TEXT,
                last_heartbeat  TEXT
            );
            """;
        cmd.ExecuteNonQuery();

        _logger.LogInformation("SQLite buffer initialized: {Path}", _dbPath);
    }

    /// <summary>
    /// When a message carries accumulated time, this deletes and inserts so that at most one
    /// unsynced accumulated row is kept per provider and document name. Rows that are already
    /// synced are never touched by the delete.
    /// </summary>
    public void InsertEvent(int sessionId, string userName, TrackingEventMessage msg)
    {
        using var scope = _lock.EnterScope();
        if (_connection is null)
            return;

        // Replace previous accumulated time for this document (app crash recovery).
        // If the agent restarted before syncing, delete the old accumulated event so only the new one remains.
        if (msg.EventType == TrackingEventType.AccumulatedTimeUpdate)
        {
            using var del = _connection.CreateCommand();
            // The literal 6 is compared with the stored (int)EventType, so it only matches these
            // messages if AccumulatedTimeUpdate has the numeric value 6.
            del.CommandText = """
                DELETE FROM buffered_events
                WHERE synced = 0 AND event_type = 6
                  AND provider = @provider AND document_name = @doc
                """;
            del.Parameters.AddWithValue("@provider", msg.Provider);
            del.Parameters.AddWithValue("@doc", msg.DocumentName);
            del.ExecuteNonQuery();
        }

        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO buffered_events
                (received_at, session_id, user_name, provider, project_name, document_name,
                 file_path, parent_file, event_type, event_timestamp, accumulated_seconds)
            VALUES
                (@received, @session, @user, @provider, @project, @doc,
                 @path, @parent, @type, @timestamp, @seconds)
            """;
        // received_at records when the service stored the row, not when the event happened.
        // PurgeOldSyncedEvents ages rows by this value.
        cmd.Parameters.AddWithValue("@received", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("@session", sessionId);
        cmd.Parameters.AddWithValue("@user", userName);
        cmd.Parameters.AddWithValue("@provider", msg.Provider);
        // Null optional fields must be passed as DBNull.Value so they are stored as SQL NULL,
        // which is what GetPendingEvents checks with IsDBNull.
        cmd.Parameters.AddWithValue("@project", (object?)msg.ProjectName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@doc", msg.DocumentName);
        cmd.Parameters.AddWithValue("@path", (object?)msg.FilePath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@parent", (object?)msg.ParentFileName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@type", (int)msg.EventType);
        // TimestampUtc is read as Unix milliseconds and stored as an ISO 8601 string with a +00:00
        // offset.
        cmd.Parameters.AddWithValue("@timestamp", DateTimeOffset.FromUnixTimeMilliseconds(msg.TimestampUtc).ToString("o"));
        cmd.Parameters.AddWithValue("@seconds", msg.AccumulatedSeconds);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Each registration adds a new row, so a session id that connects again gets another row
    /// instead of reopening the old one.
    /// </summary>
    public void RegisterAgent(AgentRegistrationMessage msg)
    {
        using var scope = _lock.EnterScope();
        if (_connection is null)
            return;

        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO agent_sessions (session_id, user_name, machine_name, agent_version, connected_at)
            VALUES (@session, @user, @machine, @version, @connected)
            """;
        cmd.Parameters.AddWithValue("@session", msg.SessionId);
        cmd.Parameters.AddWithValue("@user", msg.UserName);
        cmd.Parameters.AddWithValue("@machine", msg.MachineName);
        cmd.Parameters.AddWithValue("@version", msg.AgentVersion);
        cmd.Parameters.AddWithValue("@connected", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public void UpdateHeartbeat(int sessionId)
    {
        using var scope = _lock.EnterScope();
        if (_connection is null)
            return;

        // Only rows with no disconnected_at are updated. A session that has already disconnected
        // keeps its last heartbeat, and if several open rows share the id, all of them are
        // updated.
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            UPDATE agent_sessions SET last_heartbeat = @hb
            WHERE session_id = @session AND disconnected_at IS NULL
            """;
        cmd.Parameters.AddWithValue("@hb", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("@session", sessionId);
        cmd.ExecuteNonQuery();
    }

    public void DisconnectAgent(int sessionId)
    {
        using var scope = _lock.EnterScope();
        if (_connection is null)
            return;

        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            UPDATE agent_sessions SET disconnected_at = @dc
            WHERE session_id = @session AND disconnected_at IS NULL
            """;
        cmd.Parameters.AddWithValue("@dc", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("@session", sessionId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// COUNT(*) comes back as a 64-bit value, so Convert.ToInt32 is used to narrow it to the int
    /// this method returns.
    /// </summary>
    public int GetPendingEventCount()
    {
        using var scope = _lock.EnterScope();
        if (_connection is null)
            return 0;

        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM buffered_events WHERE synced = 0";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public List<BufferedEventRecord> GetPendingEvents(int batchSize)
    {
        using var scope = _lock.EnterScope();
        var results = new List<BufferedEventRecord>();
        if (_connection is null)
            return results;

        using var cmd = _connection.CreateCommand();
        // Ordering by the autoincrement id returns the oldest unsynced rows first. The partial
        // index on synced = 0 serves this filter.
        cmd.CommandText = """
            SELECT id, received_at, session_id, user_name, provider, project_name,
                   document_name, file_path, parent_file, event_type, event_timestamp, accumulated_seconds
            FROM buffered_events
            WHERE synced = 0
            ORDER BY id ASC
            LIMIT @limit
            """;
        cmd.Parameters.AddWithValue("@limit", batchSize);

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // DateTime.Parse on the stored ISO strings turns their Z or +00:00 offset into
            // local-time values.
            results.Add(new BufferedEventRecord(
                Id: reader.GetInt64(0),
                ReceivedAt: DateTime.Parse(reader.GetString(1)),
                SessionId: reader.GetInt32(2),
                UserName: reader.GetString(3),
                Provider: reader.GetString(4),
                ProjectName: reader.IsDBNull(5) ? null : reader.GetString(5),
                DocumentName: reader.GetString(6),
                FilePath: reader.IsDBNull(7) ? null : reader.GetString(7),
                ParentFile: reader.IsDBNull(8) ? null : reader.GetString(8),
                EventType: reader.GetInt32(9),
                EventTimestamp: DateTime.Parse(reader.GetString(10)),
                AccumulatedSeconds: reader.GetDouble(11)));
        }

        return results;
    }

    public void MarkEventsSynced(IReadOnlyList<long> ids)
    {
        using var scope = _lock.EnterScope();
        if (_connection is null || ids.Count == 0)
            return;

        using var cmd = _connection.CreateCommand();
        var paramNames = new string[ids.Count];
        for (var i = 0; i < ids.Count; i++)
        {
            paramNames[i] = $"@id{i}";
            cmd.Parameters.AddWithValue(paramNames[i], ids[i]);
        }

        cmd.CommandText = $"UPDATE buffered_events SET synced = 1 WHERE id IN ({string.Join(",", paramNames)})";
        cmd.ExecuteNonQuery();
    }

    public void PurgeOldSyncedEvents(int keepDays = 7)
    {
        using var scope = _lock.EnterScope();
        if (_connection is null)
            return;

        using var cmd = _connection.CreateCommand();
        // Rows that are still unsynced are never purged, however old they are. The cutoff
        // comparison works on text, and that matches time order because both sides are UTC
        // round-trip strings in the same fixed format.
        cmd.CommandText = "DELETE FROM buffered_events WHERE synced = 1 AND received_at < @cutoff";
        // With the default keepDays of 7, the cutoff is the current UTC time minus 7 days. Synced
        // rows received before that moment are deleted.
        cmd.Parameters.AddWithValue("@cutoff", DateTime.UtcNow.AddDays(-keepDays).ToString("o"));
        var deleted = cmd.ExecuteNonQuery();
        if (deleted > 0)
        {
            _logger.LogInformation("Purged {Count} old synced events", deleted);
        }
    }

    public string? GetActiveUserName()
    {
        using var scope = _lock.EnterScope();
        if (_connection is null)
            return null;

        using var cmd = _connection.CreateCommand();
        // This picks the user of the open session that connected most recently, and sorting the
        // ISO strings puts them in time order. It returns null when no session is open.
        cmd.CommandText = """
            SELECT user_name FROM agent_sessions
            WHERE disconnected_at IS NULL
            ORDER BY connected_at DESC
            LIMIT 1
            """;
        return cmd.ExecuteScalar() as string;
    }

    public void Dispose()
    {
        // Taking the lock makes disposal wait for any method that is still using the connection.
        using var scope = _lock.EnterScope();
        _connection?.Dispose();
    }
}
