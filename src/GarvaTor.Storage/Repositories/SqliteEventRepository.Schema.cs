using Microsoft.Data.Sqlite;

namespace GarvaTor.Storage.Repositories;

/// <summary>
/// SQLite-based implementation of <see cref="IEventRepository"/>.
/// </summary>
public sealed partial class SqliteEventRepository : IEventRepository, IDisposable
{
    /// <summary>
    /// Safe to call on every open: each statement is idempotent, so a fresh file and an existing
    /// one end in the same shape. Passing allowHeavyMaintenance as false skips only the post-commit
    /// compaction and leaves its marker unset, so a later call with true still performs it.
    /// </summary>
    private static void InitializeSchema(SqliteConnection connection, bool allowHeavyMaintenance = true)
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA foreign_keys=ON;";

            cmd.ExecuteNonQuery();
        }

        // Everything from table creation to the version stamp commits or rolls back together. A
        // failure part way, such as during the rule migration, leaves the file as it was before
        // the call.
        using (var tx = connection.BeginTransaction())
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // CREATE TABLE IF NOT EXISTS never alters a table that already exists, so editing
                // a column here changes only new databases. Existing files need an explicit step,
                // as EnsureEventsColumn does for events. Each DROP INDEX removes an index that
                // duplicates one SQLite already keeps for a UNIQUE column.
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS apps(
    app_key TEXT PRIMARY KEY,
    app_path TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'None',
    rule_source TEXT,
    last_seen_utc TEXT,
    seen_count INTEGER NOT NULL DEFAULT 0,
    last_verdict TEXT,
    notify_in INTEGER NOT NULL DEFAULT 1,
    notify_out INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS dns_events(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    record_id INTEGER NOT NULL UNIQUE,
    ts_utc TEXT NOT NULL,
    domain TEXT NOT NULL,
    source_app TEXT,
    pid INTEGER
);

CREATE INDEX IF NOT EXISTS ix_dns_events_ts ON dns_events(ts_utc);
CREATE INDEX IF NOT EXISTS ix_dns_events_domain ON dns_events(domain);
DROP INDEX IF EXISTS ix_dns_events_record_id;

CREATE TABLE IF NOT EXISTS content_filter_hits(
    hit_id INTEGER PRIMARY KEY AUTOINCREMENT,
    dns_record_id INTEGER NOT NULL UNIQUE,
    ts_utc TEXT NOT NULL,
    domain TEXT NOT NULL,
    source_app TEXT NOT NULL DEFAULT '',
    pid INTEGER,
    status TEXT NOT NULL DEFAULT 'NONE',
    category TEXT NOT NULL DEFAULT '',
    rule_list_match TEXT NOT NULL DEFAULT '',
    FOREIGN KEY(dns_record_id) REFERENCES dns_events(record_id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS ix_content_filter_hits_ts ON content_filter_hits(ts_utc);
CREATE INDEX IF NOT EXISTS ix_content_filter_hits_domain ON content_filter_hits(domain);
CREATE INDEX IF NOT EXISTS ix_content_filter_hits_status ON content_filter_hits(status);

CREATE TABLE IF NOT EXISTS managed_rules(
    rule_id TEXT PRIMARY KEY,
    rule_name TEXT NOT NULL UNIQUE,
    app_identity TEXT NOT NULL,
    app_key TEXT NOT NULL,
    action TEXT NOT NULL,
    direction TEXT NOT NULL,
    protocol TEXT NOT NULL,
    scope TEXT NOT NULL DEFAULT 'ANY',
    ports TEXT NOT NULL DEFAULT 'ANY',
    profile TEXT NOT NULL DEFAULT 'profile1',
    enabled INTEGER NOT NULL DEFAULT 1,
    deleted INTEGER NOT NULL DEFAULT 0,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    deleted_utc TEXT NOT NULL DEFAULT ''
);

CREATE INDEX IF NOT EXISTS ix_managed_rules_app_key ON managed_rules(app_key, deleted, enabled);
CREATE INDEX IF NOT EXISTS ix_managed_rules_profile ON managed_rules(profile, deleted, enabled);
CREATE INDEX IF NOT EXISTS ix_managed_rules_rule_name ON managed_rules(rule_name);

CREATE TABLE IF NOT EXISTS blocklist_rules(
    rule_id TEXT PRIMARY KEY,
    rule_name TEXT NOT NULL UNIQUE,
    app_identity TEXT NOT NULL,
    app_key TEXT NOT NULL,
    action TEXT NOT NULL,
    direction TEXT NOT NULL,
    protocol TEXT NOT NULL,
    scope TEXT NOT NULL DEFAULT 'ANY',
    ports TEXT NOT NULL DEFAULT 'ANY',
    profile TEXT NOT NULL DEFAULT 'profile1',
    enabled INTEGER NOT NULL DEFAULT 1,
    deleted INTEGER NOT NULL DEFAULT 0,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    deleted_utc TEXT NOT NULL DEFAULT ''
);

CREATE INDEX IF NOT EXISTS ix_blocklist_rules_app_key ON blocklist_rules(app_key, deleted, enabled);
CREATE INDEX IF NOT EXISTS ix_blocklist_rules_profile ON blocklist_rules(profile, deleted, enabled);
CREATE INDEX IF NOT EXISTS ix_blocklist_rules_rule_name ON blocklist_rules(rule_name);

CREATE TABLE IF NOT EXISTS port_block_rules(
    rule_id TEXT PRIMARY KEY,
    rule_name TEXT NOT NULL UNIQUE,
    name TEXT NOT NULL DEFAULT 'Port Block',
    direction TEXT NOT NULL,
    protocol TEXT NOT NULL,
    local_scope TEXT NOT NULL DEFAULT 'ANY',
    remote_scope TEXT NOT NULL DEFAULT 'ANY',
    local_ports TEXT NOT NULL DEFAULT 'ANY',
    remote_ports TEXT NOT NULL DEFAULT 'ANY',
    profile TEXT NOT NULL DEFAULT 'profile1',
    enabled INTEGER NOT NULL DEFAULT 1,
    deleted INTEGER NOT NULL DEFAULT 0,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    deleted_utc TEXT NOT NULL DEFAULT ''
);

CREATE INDEX IF NOT EXISTS ix_port_block_rules_profile ON port_block_rules(profile, deleted, enabled);
CREATE INDEX IF NOT EXISTS ix_port_block_rules_rule_name ON port_block_rules(rule_name);

CREATE TABLE IF NOT EXISTS rule_change_undo_records(
    undo_id INTEGER PRIMARY KEY AUTOINCREMENT,
    created_utc TEXT NOT NULL,
    action TEXT NOT NULL,
    profile TEXT NOT NULL DEFAULT 'profile1',
    payload_json TEXT NOT NULL,
    applied INTEGER NOT NULL DEFAULT 0,
    applied_utc TEXT NOT NULL DEFAULT '',
    result_message TEXT NOT NULL DEFAULT ''
);

CREATE INDEX IF NOT EXISTS ix_rule_change_undo_created ON rule_change_undo_records(created_utc);
CREATE INDEX IF NOT EXISTS ix_rule_change_undo_applied ON rule_change_undo_records(applied, undo_id);

CREATE TABLE IF NOT EXISTS state(
    key TEXT PRIMARY KEY,
    value TEXT
);";

                cmd.ExecuteNonQuery();
            }

            // Chooses between a destructive rebuild and an additive top-up of the normalized event
            // tables. If the rebuild branch is taken, all existing event rows and lookup ids are
            // lost.
            if (!IsNormalizedEventStorage(connection, tx))
            {
                RebuildNormalizedEventStorage(connection, tx);
            }
            else
            {
                EnsureNormalizedEventStorage(connection, tx);
            }

            // Runs after the tables above exist, because it reads managed_rules and writes
            // blocklist_rules.
            MigrateManagedBlocklistRules(connection, tx);

            // The version key is written on every call. The compaction marker read next is written
            // only after maintenance has finished, so the two keys differ until compaction has run
            // at least once for this version.
            SetStateValue(connection, tx, EventStorageSchemaVersionKey, CurrentEventStorageSchemaVersion);
            // GetStateValue returns an empty string for a missing key, so a database that has
            // never been compacted compares as not equal here.
            bool needsCompaction = !string.Equals(
                GetStateValue(connection, tx, EventStorageCompactedVersionKey),
                CurrentEventStorageSchemaVersion,
                StringComparison.Ordinal);

            // The commit must come first because VACUUM cannot run while a transaction is open on
            // the connection.
            tx.Commit();

            if (needsCompaction && allowHeavyMaintenance)
            {
                // Checkpointing with TRUNCATE before VACUUM folds the WAL into the main file. The
                // second checkpoint empties the WAL again after VACUUM and ANALYZE have written to
                // it.
                ExecuteNonQuery(connection, "PRAGMA wal_checkpoint(TRUNCATE);", 600);
                ExecuteNonQuery(connection, "VACUUM;", 3600);
                ExecuteNonQuery(connection, "ANALYZE;", 600);
                ExecuteNonQuery(connection, "PRAGMA optimize;", 600);
                ExecuteNonQuery(connection, "PRAGMA wal_checkpoint(TRUNCATE);", 600);

                // The marker is stored in its own short transaction only after every maintenance
                // statement has returned. If one of them throws, the marker stays unset and the
                // next InitializeSchema call with maintenance allowed tries again.
                using var compactTx = connection.BeginTransaction();
                SetStateValue(connection, compactTx, EventStorageCompactedVersionKey, CurrentEventStorageSchemaVersion);
                compactTx.Commit();
            }
        }
    }

    /// <summary>
    /// Creates the DNS history tables and their indexes inside the caller's transaction. The DDL
    /// matches what InitializeSchema creates, so running either first leaves the same result.
    /// </summary>
    private static void EnsureDnsHistoryTables(SqliteConnection connection, SqliteTransaction tx)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // content_filter_hits.dns_record_id points at dns_events.record_id, which is UNIQUE and so
        // valid as a parent key. When foreign_keys is on, deleting a DNS event also removes its
        // hit row.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS dns_events(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    record_id INTEGER NOT NULL UNIQUE,
    ts_utc TEXT NOT NULL,
    domain TEXT NOT NULL,
    source_app TEXT,
    pid INTEGER
);

CREATE INDEX IF NOT EXISTS ix_dns_events_ts ON dns_events(ts_utc);
CREATE INDEX IF NOT EXISTS ix_dns_events_domain ON dns_events(domain);
DROP INDEX IF EXISTS ix_dns_events_record_id;

CREATE TABLE IF NOT EXISTS content_filter_hits(
    hit_id INTEGER PRIMARY KEY AUTOINCREMENT,
    dns_record_id INTEGER NOT NULL UNIQUE,
    ts_utc TEXT NOT NULL,
    domain TEXT NOT NULL,
    source_app TEXT NOT NULL DEFAULT '',
    pid INTEGER,
    status TEXT NOT NULL DEFAULT 'NONE',
    category TEXT NOT NULL DEFAULT '',
    rule_list_match TEXT NOT NULL DEFAULT '',
    FOREIGN KEY(dns_record_id) REFERENCES dns_events(record_id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS ix_content_filter_hits_ts ON content_filter_hits(ts_utc);
CREATE INDEX IF NOT EXISTS ix_content_filter_hits_domain ON content_filter_hits(domain);
CREATE INDEX IF NOT EXISTS ix_content_filter_hits_status ON content_filter_hits(status);";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Moves rules whose names match the blocklist and Spamhaus patterns from managed_rules into
    /// blocklist_rules, copying before deleting inside the caller's transaction. A second run finds
    /// no matching rows and changes nothing.
    /// </summary>
    private static void MigrateManagedBlocklistRules(SqliteConnection connection, SqliteTransaction tx)
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = tx;
            // INSERT OR REPLACE overwrites any blocklist_rules row that shares the rule_id or the
            // unique rule_name, so the managed_rules copy wins. For example, a row named
            // GarvaTor-Blocklist-Custom-1 matches the second LIKE prefix. SQLite's LIKE ignores
            // ASCII case by default.
            cmd.CommandText = @"INSERT OR REPLACE INTO blocklist_rules(
    rule_id, rule_name, app_identity, app_key, action, direction, protocol, scope, ports, profile,
    enabled, deleted, created_utc, updated_utc, deleted_utc
)
SELECT rule_id,
       rule_name,
       app_identity,
       app_key,
       action,
       direction,
       protocol,
       scope,
       ports,
       profile,
       enabled,
       deleted,
       created_utc,
       updated_utc,
       deleted_utc
FROM managed_rules
WHERE rule_name LIKE 'GarvaTor-Blocklist-FireHOL%'
   OR rule_name LIKE 'GarvaTor-Blocklist-Custom%'
   OR rule_name LIKE 'GarvaTor-Spamhaus-DROP%'
   OR rule_name IN (
        'GarvaTor-Blocklist-Feed-Allow-Out-Service',
        'GarvaTor-Blocklist-Feed-Allow-Out-Program',
        'GarvaTor-Spamhaus-Feed-Allow-Out-Service',
        'GarvaTor-Spamhaus-Feed-Allow-Out-Program'
   );";
            cmd.ExecuteNonQuery();
        }

        // Uses exactly the same WHERE clause as the copy above. If the two clauses drift apart,
        // rows could be deleted without first being copied.
        using var emptyLegacy = connection.CreateCommand();
        emptyLegacy.Transaction = tx;
        emptyLegacy.CommandText = @"DELETE FROM managed_rules
WHERE rule_name LIKE 'GarvaTor-Blocklist-FireHOL%'
   OR rule_name LIKE 'GarvaTor-Blocklist-Custom%'
   OR rule_name LIKE 'GarvaTor-Spamhaus-DROP%'
   OR rule_name IN (
        'GarvaTor-Blocklist-Feed-Allow-Out-Service',
        'GarvaTor-Blocklist-Feed-Allow-Out-Program',
        'GarvaTor-Spamhaus-Feed-Allow-Out-Service',
        'GarvaTor-Spamhaus-Feed-Allow-Out-Program'
   );";
        emptyLegacy.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true only when the events table uses integer foreign keys into the lookup tables and
    /// has none of the older inline text columns.
    /// </summary>
    private static bool IsNormalizedEventStorage(SqliteConnection connection, SqliteTransaction tx)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // For a missing events table, table_info returns no rows, so the set stays empty and the
        // method returns false, which leads to a rebuild.
        cmd.CommandText = "PRAGMA table_info(events);";
        using var reader = cmd.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            // Column names go into a case-insensitive set, so APP_ID and app_id count as the same
            // column.
            string name = Convert.ToString(reader["name"]) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(name))
            {
                columns.Add(name);
            }
        }

        // Worked case: a table that has all six _id columns but still has app_key fails the check
        // on the first negated term, and the caller then drops and recreates all event storage.
        return columns.Contains("app_id") &&
               columns.Contains("rule_id") &&
               columns.Contains("verdict_id") &&
               columns.Contains("protocol_id") &&
               columns.Contains("direction_id") &&
               columns.Contains("provider_id") &&
               !columns.Contains("app_key") &&
               !columns.Contains("app_path") &&
               !columns.Contains("rule_name") &&
               !columns.Contains("verdict");
    }

    /// <summary>
    /// Discards the event tables, the lookup tables and the view, then recreates them. Lookup ids
    /// therefore start again from the first id on each table.
    /// </summary>
    private static void RebuildNormalizedEventStorage(SqliteConnection connection, SqliteTransaction tx)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // Drop order follows the dependencies. The view goes first because it reads the tables,
        // and blocklist_hits goes before events because it references events.record_id.
        cmd.CommandText = @"DROP VIEW IF EXISTS events_expanded;
DROP TABLE IF EXISTS blocklist_hits;
DROP TABLE IF EXISTS events;
DROP TABLE IF EXISTS event_apps;
DROP TABLE IF EXISTS event_rules;
DROP TABLE IF EXISTS event_verdicts;
DROP TABLE IF EXISTS event_protocols;
DROP TABLE IF EXISTS event_directions;
DROP TABLE IF EXISTS event_providers;";
        cmd.ExecuteNonQuery();

        EnsureNormalizedEventStorage(connection, tx);
    }

    /// <summary>
    /// Creates every normalized event table, index and view if missing, adds any absent events
    /// columns, and seeds the lookup rows. It also serves as the second half of
    /// RebuildNormalizedEventStorage.
    /// </summary>
    private static void EnsureNormalizedEventStorage(SqliteConnection connection, SqliteTransaction tx)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // events.record_id is an INTEGER PRIMARY KEY, so it aliases the rowid. That makes the
        // dropped ix_events_record_id redundant, and ix_events_app is covered by the composite
        // indexes that lead with app_id. The view is dropped and recreated on every call, so its
        // definition always follows this text. Its LEFT JOINs keep events whose app_id or rule_id
        // has been set to NULL, and COALESCE turns those gaps into empty strings or 0.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS event_apps(
    app_id INTEGER PRIMARY KEY AUTOINCREMENT,
    app_key TEXT NOT NULL UNIQUE,
    app_path TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS event_rules(
    rule_id INTEGER PRIMARY KEY AUTOINCREMENT,
    rule_name TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS event_verdicts(
    verdict_id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS event_protocols(
    protocol_id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS event_directions(
    direction_id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS event_providers(
    provider_id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS app_bandwidth_usage(
    app_key TEXT NOT NULL,
    app_path TEXT NOT NULL,
    bucket_utc TEXT NOT NULL,
    in_bytes INTEGER NOT NULL DEFAULT 0,
    out_bytes INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(app_key, bucket_utc)
);

CREATE INDEX IF NOT EXISTS ix_app_bandwidth_usage_ts ON app_bandwidth_usage(bucket_utc);
CREATE INDEX IF NOT EXISTS ix_app_bandwidth_usage_app_ts ON app_bandwidth_usage(app_key, bucket_utc);

CREATE TABLE IF NOT EXISTS network_health_targets(
    target_id INTEGER PRIMARY KEY AUTOINCREMENT,
    label TEXT NOT NULL,
    ip_address TEXT NOT NULL UNIQUE,
    enabled INTEGER NOT NULL DEFAULT 1,
    created_utc TEXT NOT NULL,
    updated_utc TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_network_health_targets_enabled ON network_health_targets(enabled);

CREATE TABLE IF NOT EXISTS network_health_pings(
    ping_id INTEGER PRIMARY KEY AUTOINCREMENT,
    target_id INTEGER NOT NULL,
    ts_utc TEXT NOT NULL,
    success INTEGER NOT NULL DEFAULT 0,
    latency_ms REAL,
    error TEXT NOT NULL DEFAULT '',
    FOREIGN KEY(target_id) REFERENCES network_health_targets(target_id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS ix_network_health_pings_target_ts ON network_health_pings(target_id, ts_utc);
CREATE INDEX IF NOT EXISTS ix_network_health_pings_ts ON network_health_pings(ts_utc);

CREATE TABLE IF NOT EXISTS events(
    record_id INTEGER PRIMARY KEY,
    ts_utc TEXT NOT NULL,
    verdict_id INTEGER NOT NULL,
    protocol_id INTEGER NOT NULL,
    src_ip TEXT,
    src_port INTEGER,
    dst_ip TEXT,
    dst_port INTEGER,
    app_id INTEGER,
    pid INTEGER,
    rule_id INTEGER,
    provider_id INTEGER NOT NULL,
    event_id INTEGER,
    direction_id INTEGER NOT NULL,
    in_bytes INTEGER NOT NULL DEFAULT 0,
    out_bytes INTEGER NOT NULL DEFAULT 0,
    listed INTEGER NOT NULL DEFAULT 0,
    listed_level TEXT NOT NULL DEFAULT '',
    src_listed INTEGER NOT NULL DEFAULT 0,
    src_listed_level TEXT NOT NULL DEFAULT '',
    dst_listed INTEGER NOT NULL DEFAULT 0,
    dst_listed_level TEXT NOT NULL DEFAULT '',
    flow_state TEXT NOT NULL DEFAULT '',
    src_country TEXT NOT NULL DEFAULT '',
    src_asn TEXT NOT NULL DEFAULT '',
    src_asn_org TEXT NOT NULL DEFAULT '',
    src_lat REAL,
    src_lon REAL,
    dst_country TEXT NOT NULL DEFAULT '',
    dst_asn TEXT NOT NULL DEFAULT '',
    dst_asn_org TEXT NOT NULL DEFAULT '',
    dst_lat REAL,
    dst_lon REAL,
    FOREIGN KEY(app_id) REFERENCES event_apps(app_id) ON DELETE SET NULL,
    FOREIGN KEY(rule_id) REFERENCES event_rules(rule_id) ON DELETE SET NULL,
    FOREIGN KEY(verdict_id) REFERENCES event_verdicts(verdict_id),
    FOREIGN KEY(protocol_id) REFERENCES event_protocols(protocol_id),
    FOREIGN KEY(direction_id) REFERENCES event_directions(direction_id),
    FOREIGN KEY(provider_id) REFERENCES event_providers(provider_id)
);

CREATE INDEX IF NOT EXISTS ix_events_ts ON events(ts_utc);
CREATE INDEX IF NOT EXISTS ix_events_app_ts ON events(app_id, ts_utc);
CREATE INDEX IF NOT EXISTS ix_events_app_record_id ON events(app_id, record_id);
CREATE INDEX IF NOT EXISTS ix_events_verdict_ts ON events(verdict_id, ts_utc);
CREATE INDEX IF NOT EXISTS ix_events_listed_ts ON events(listed, ts_utc);
DROP INDEX IF EXISTS ix_events_app;
DROP INDEX IF EXISTS ix_events_record_id;

CREATE TABLE IF NOT EXISTS blocklist_hits(
    hit_id INTEGER PRIMARY KEY AUTOINCREMENT,
    event_record_id INTEGER NOT NULL,
    ts_utc TEXT NOT NULL,
    ip TEXT NOT NULL,
    role TEXT NOT NULL,
    level_tag TEXT NOT NULL DEFAULT '',
    app_path TEXT NOT NULL DEFAULT '',
    protocol TEXT NOT NULL DEFAULT '',
    port INTEGER,
    verdict TEXT NOT NULL DEFAULT '',
    flow_state TEXT NOT NULL DEFAULT '',
    country TEXT NOT NULL DEFAULT '',
    asn TEXT NOT NULL DEFAULT '',
    asn_org TEXT NOT NULL DEFAULT '',
    FOREIGN KEY(event_record_id) REFERENCES events(record_id) ON DELETE CASCADE,
    UNIQUE(event_record_id, role, ip)
);

CREATE INDEX IF NOT EXISTS ix_blocklist_hits_ts ON blocklist_hits(ts_utc);
CREATE INDEX IF NOT EXISTS ix_blocklist_hits_ip ON blocklist_hits(ip);
CREATE INDEX IF NOT EXISTS ix_blocklist_hits_level ON blocklist_hits(level_tag);

DROP VIEW IF EXISTS events_expanded;
CREATE VIEW events_expanded AS
SELECT e.record_id,
       e.ts_utc,
       COALESCE(v.name, '') AS verdict,
       COALESCE(p.name, '') AS protocol,
       COALESCE(e.src_ip, '') AS src_ip,
       e.src_port,
       COALESCE(e.dst_ip, '') AS dst_ip,
       e.dst_port,
       COALESCE(a.app_path, '') AS app_path,
       COALESCE(a.app_key, '') AS app_key,
       e.pid,
       COALESCE(r.rule_name, '') AS rule_name,
       COALESCE(pr.name, '') AS provider,
       COALESCE(e.event_id, 0) AS event_id,
       COALESCE(d.name, '') AS direction,
       COALESCE(e.in_bytes, 0) AS in_bytes,
       COALESCE(e.out_bytes, 0) AS out_bytes,
       COALESCE(e.listed, 0) AS listed,
       COALESCE(e.listed_level, '') AS listed_level,
       COALESCE(e.src_listed, 0) AS src_listed,
       COALESCE(e.src_listed_level, '') AS src_listed_level,
       COALESCE(e.dst_listed, 0) AS dst_listed,
       COALESCE(e.dst_listed_level, '') AS dst_listed_level,
       COALESCE(e.flow_state, '') AS flow_state,
       COALESCE(e.src_country, '') AS src_country,
       COALESCE(e.src_asn, '') AS src_asn,
       COALESCE(e.src_asn_org, '') AS src_asn_org,
       e.src_lat AS src_lat,
       e.src_lon AS src_lon,
       COALESCE(e.dst_country, '') AS dst_country,
       COALESCE(e.dst_asn, '') AS dst_asn,
       COALESCE(e.dst_asn_org, '') AS dst_asn_org,
       e.dst_lat AS dst_lat,
       e.dst_lon AS dst_lon
FROM events e
LEFT JOIN event_apps a ON a.app_id = e.app_id
LEFT JOIN event_rules r ON r.rule_id = e.rule_id
LEFT JOIN event_verdicts v ON v.verdict_id = e.verdict_id
LEFT JOIN event_protocols p ON p.protocol_id = e.protocol_id
LEFT JOIN event_directions d ON d.direction_id = e.direction_id
LEFT JOIN event_providers pr ON pr.provider_id = e.provider_id;";
        // Each name and definition passed here repeats the matching column in the CREATE TABLE
        // above, so keep the two in step. These calls run before the batch below executes, so they
        // see the events table as it stood on entry.
        EnsureEventsColumn(connection, tx, "listed", "INTEGER NOT NULL DEFAULT 0");
        EnsureEventsColumn(connection, tx, "listed_level", "TEXT NOT NULL DEFAULT ''");
        EnsureEventsColumn(connection, tx, "src_listed", "INTEGER NOT NULL DEFAULT 0");
        EnsureEventsColumn(connection, tx, "src_listed_level", "TEXT NOT NULL DEFAULT ''");
        EnsureEventsColumn(connection, tx, "dst_listed", "INTEGER NOT NULL DEFAULT 0");
        EnsureEventsColumn(connection, tx, "dst_listed_level", "TEXT NOT NULL DEFAULT ''");
        EnsureEventsColumn(connection, tx, "flow_state", "TEXT NOT NULL DEFAULT ''");
        EnsureEventsColumn(connection, tx, "src_country", "TEXT NOT NULL DEFAULT ''");
        EnsureEventsColumn(connection, tx, "src_asn", "TEXT NOT NULL DEFAULT ''");
        EnsureEventsColumn(connection, tx, "src_asn_org", "TEXT NOT NULL DEFAULT ''");
        EnsureEventsColumn(connection, tx, "src_lat", "REAL");
        EnsureEventsColumn(connection, tx, "src_lon", "REAL");
        EnsureEventsColumn(connection, tx, "dst_country", "TEXT NOT NULL DEFAULT ''");
        EnsureEventsColumn(connection, tx, "dst_asn", "TEXT NOT NULL DEFAULT ''");
        EnsureEventsColumn(connection, tx, "dst_asn_org", "TEXT NOT NULL DEFAULT ''");
        EnsureEventsColumn(connection, tx, "dst_lat", "REAL");
        EnsureEventsColumn(connection, tx, "dst_lon", "REAL");
        // This executes the whole DDL batch above as a single command.
        cmd.ExecuteNonQuery();

        // Seeds run after the tables exist. On a freshly created table, ALLOW receives verdict_id
        // 1 and BLOCK receives 2. On an existing table, INSERT OR IGNORE keeps the current ids.
        SeedLookupTable(connection, tx, "event_verdicts", "name", new[] { "ALLOW", "BLOCK" });
        SeedLookupTable(connection, tx, "event_protocols", "name", new[] { "ALL", "TCP", "UDP", "ICMP", "ICMPV6", "RAW" });
        SeedLookupTable(connection, tx, "event_directions", "name", new[] { "In", "Out" });
        SeedLookupTable(connection, tx, "event_providers", "name", new[] { "Security", "WFP", "ETW", "FireHOL" });
    }

    /// <summary>
    /// Inserts each distinct, non-blank value into a lookup table whose value column is UNIQUE. The
    /// caller supplies the table and column names.
    /// </summary>
    private static void SeedLookupTable(
        SqliteConnection connection,
        SqliteTransaction tx,
        string tableName,
        string valueColumn,
        IEnumerable<string> values)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // Identifiers cannot be bound as parameters, so the table and column names are
        // interpolated into the SQL text, while the value itself stays parameterized. One command
        // is reused for every value, and only the parameter's Value changes each time.
        cmd.CommandText = $"INSERT OR IGNORE INTO {tableName}({valueColumn}) VALUES($value);";
        var p = cmd.Parameters.Add("$value", SqliteType.Text);
        foreach (var raw in values)
        {
            // A null or whitespace-only entry is skipped, and other entries are trimmed, so " TCP
            // " is stored as "TCP".
            string value = (raw ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                continue;
            }

            p.Value = value;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts one key in the state table within the given transaction. A null value is stored as
    /// an empty string.
    /// </summary>
    private static void SetStateValue(SqliteConnection connection, SqliteTransaction tx, string key, string value)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // ON CONFLICT on the primary key updates only the value, so a single row per key remains.
        cmd.CommandText = @"INSERT INTO state(key, value)
VALUES($key, $value)
ON CONFLICT(key) DO UPDATE SET value=excluded.value;";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value ?? string.Empty);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads one state value within the given transaction.
    /// </summary>
    private static string GetStateValue(SqliteConnection connection, SqliteTransaction tx, string key)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT value
FROM state
WHERE key = $key
LIMIT 1;";
        cmd.Parameters.AddWithValue("$key", key);
        object? value = cmd.ExecuteScalar();
        // ExecuteScalar returns null when no row matches, and Convert.ToString maps both null and
        // DBNull to an empty string. A missing key and a NULL value therefore look the same to
        // callers.
        return Convert.ToString(value) ?? string.Empty;
    }
}
