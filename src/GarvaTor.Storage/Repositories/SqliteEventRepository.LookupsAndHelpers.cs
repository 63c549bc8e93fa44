/*
 * Resolves and caches the numeric ids of normalized lookup rows for events (apps, rules, verdicts,
 * protocols, directions, providers) and maps database rows into firewall-rule and undo records.
 * LoadEventLookupCaches fills the shared dictionaries from the database. The Ensure methods then
 * serve ids from those dictionaries or insert and re-select inside the caller's transaction,
 * writing each new id back into the cache. Static normalizers bring strings into one canonical
 * form before lookup or storage. The DbNullable converters turn loose column values into typed
 * results, and small command helpers run SQL on the shared connection.
 */
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using GarvaTor.Core.Models;

namespace GarvaTor.Storage.Repositories;

public sealed partial class SqliteEventRepository : IEventRepository, IDisposable
{
    /// <summary>
    /// Clears all seven caches before refilling them, so a row removed from the database since the
    /// last load also drops out of memory. App rows are kept only when app_id converts to a
    /// positive number and app_key is not blank; for such rows the path is cached under the same
    /// key.
    /// </summary>
    private void LoadEventLookupCaches()
    {
        _eventAppIdsByKey.Clear();
        _eventAppPathsByKey.Clear();
        _eventRuleIdsByName.Clear();
        _eventVerdictIdsByName.Clear();
        _eventProtocolIdsByName.Clear();
        _eventDirectionIdsByName.Clear();
        _eventProviderIdsByName.Clear();

        using (var cmd = _connection.CreateCommand())
        {
            cmd.CommandText = """
SELECT app_id, app_key, app_path
FROM event_apps;
""";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var appId = DbNullableLong(reader["app_id"]);
                var appKey = Convert.ToString(reader["app_key"]) ?? string.Empty;
                var appPath = Convert.ToString(reader["app_path"]) ?? string.Empty;
                // Example: a row (app_id 7, app_key "k", app_path null) caches 7 and an empty path
                // under "k". A row with app_id 0 or a blank key is skipped.
                if (appId.HasValue && appId.Value > 0 && !string.IsNullOrWhiteSpace(appKey))
                {
                    _eventAppIdsByKey[appKey] = appId.Value;
                    _eventAppPathsByKey[appKey] = appPath;
                }
            }
        }

        // Each of these tables holds just an id and a unique text value, so they share one generic
        // loader.
        LoadLookupCache("event_rules", "rule_id", "rule_name", _eventRuleIdsByName);
        LoadLookupCache("event_verdicts", "verdict_id", "name", _eventVerdictIdsByName);
        LoadLookupCache("event_protocols", "protocol_id", "name", _eventProtocolIdsByName);
        LoadLookupCache("event_directions", "direction_id", "name", _eventDirectionIdsByName);
        LoadLookupCache("event_providers", "provider_id", "name", _eventProviderIdsByName);
    }

    /// <summary>
    /// Table and column names are spliced into the SQL text, so callers must pass fixed
    /// identifiers. This method adds to the given cache without clearing it; LoadEventLookupCaches
    /// clears first. A null value becomes the empty-string key.
    /// </summary>
    private void LoadLookupCache(string tableName, string idColumn, string valueColumn, Dictionary<string, long> cache)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = $"SELECT {idColumn}, {valueColumn} FROM {tableName};";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var id = DbNullableLong(reader[idColumn]);
            var value = Convert.ToString(reader[valueColumn]) ?? string.Empty;
            if (id.HasValue && id.Value > 0)
            {
                // If two rows carry the same value, the later row read overwrites the earlier id.
                cache[value] = id.Value;
            }
        }
    }

    /// <summary>
    /// Returns the id for an app key, keeping the stored path current. On a cache hit the database
    /// is touched only when the path differs. On a miss the row is upserted and its id read back,
    /// then both caches are updated.
    /// </summary>
    private long EnsureEventAppId(string appKey, string appPath, SqliteTransaction tx)
    {
        if (_eventAppIdsByKey.TryGetValue(appKey, out var cachedId))
        {
            // The path comparison ignores case, so a change from "C:\App.exe" to "c:\app.exe"
            // writes nothing. A key cached with no path entry always triggers the update.
            if (!_eventAppPathsByKey.TryGetValue(appKey, out var cachedPath) ||
                !string.Equals(cachedPath, appPath, StringComparison.OrdinalIgnoreCase))
            {
                using var updateCmd = _connection.CreateCommand();
                updateCmd.Transaction = tx;
                updateCmd.CommandText = """
UPDATE event_apps
SET app_path = $appPath
WHERE app_key = $appKey;
""";
                updateCmd.Parameters.AddWithValue("$appKey", appKey);
                updateCmd.Parameters.AddWithValue("$appPath", appPath);
                updateCmd.ExecuteNonQuery();
                _eventAppPathsByKey[appKey] = appPath;
            }

            return cachedId;
        }

        // The upsert also covers a key that exists in the table but not yet in the cache; it
        // refreshes the path instead of failing on the unique key.
        using (var insertCmd = _connection.CreateCommand())
        {
            insertCmd.Transaction = tx;
            insertCmd.CommandText = """
INSERT INTO event_apps(app_key, app_path)
VALUES($appKey, $appPath)
ON CONFLICT(app_key) DO UPDATE SET app_path = excluded.app_path;
""";
            insertCmd.Parameters.AddWithValue("$appKey", appKey);
            insertCmd.Parameters.AddWithValue("$appPath", appPath);
            insertCmd.ExecuteNonQuery();
        }

        // The id is read back by key because the upsert does not return it. The same query works
        // whether the row was just inserted or already existed.
        using var selectCmd = _connection.CreateCommand();
        selectCmd.Transaction = tx;
        selectCmd.CommandText = """
SELECT app_id
FROM event_apps
WHERE app_key = $appKey
LIMIT 1;
""";
        selectCmd.Parameters.AddWithValue("$appKey", appKey);
        // A missing row gives a null scalar, which becomes 0 and raises the exception below.
        var appId = Convert.ToInt64(selectCmd.ExecuteScalar() ?? 0L);
        if (appId <= 0)
        {
            throw new InvalidOperationException($"Failed to resolve normalized event app id for '{appKey}'.");
        }

        // The caches are written before the caller's transaction commits, so these entries are
        // present even if that transaction later rolls back.
        _eventAppIdsByKey[appKey] = appId;
        _eventAppPathsByKey[appKey] = appPath;
        return appId;
    }

    /// <summary>
    /// Get-or-create for a single-value lookup table. A cache hit returns at once with no SQL.
    /// Otherwise INSERT OR IGNORE skips the insert when a constraint rejects it, and the SELECT
    /// reads the matching row's id. LIMIT 1 picks one row if several match.
    /// </summary>
    private long EnsureLookupId(
        string tableName,
        string idColumn,
        string valueColumn,
        string value,
        Dictionary<string, long> cache,
        SqliteTransaction tx)
    {
        if (cache.TryGetValue(value, out var cachedId))
        {
            return cachedId;
        }

        using (var insertCmd = _connection.CreateCommand())
        {
            insertCmd.Transaction = tx;
            insertCmd.CommandText = $"INSERT OR IGNORE INTO {tableName}({valueColumn}) VALUES($value);";
            insertCmd.Parameters.AddWithValue("$value", value);
            insertCmd.ExecuteNonQuery();
        }

        using var selectCmd = _connection.CreateCommand();
        selectCmd.Transaction = tx;
        selectCmd.CommandText =
            $"SELECT {idColumn} FROM {tableName} WHERE {valueColumn} = $value LIMIT 1;";
        selectCmd.Parameters.AddWithValue("$value", value);
        var id = Convert.ToInt64(selectCmd.ExecuteScalar() ?? 0L);
        if (id <= 0)
        {
            throw new InvalidOperationException($"Failed to resolve normalized lookup id for table '{tableName}' value '{value}'.");
        }

        cache[value] = id;
        return id;
    }

    /// <summary>
    /// Deletes rule and app rows that no event references. Verdicts, protocols, directions and
    /// providers are left alone, and the in-memory caches are not changed here.
    /// </summary>
    private void CleanupNormalizedLookups(SqliteTransaction tx)
    {
        // The IS NOT NULL filter matters: a NULL in a NOT IN list makes the test unknown for every
        // row, so nothing would be deleted.
        ExecuteNonQuery(
            """
DELETE FROM event_rules
WHERE rule_id NOT IN (
    SELECT DISTINCT rule_id
    FROM events
    WHERE rule_id IS NOT NULL
);
""",
            tx);

        ExecuteNonQuery(
            """
DELETE FROM event_apps
WHERE app_id NOT IN (
    SELECT DISTINCT app_id
    FROM events
    WHERE app_id IS NOT NULL
);
""",
            tx);
    }

    /// <summary>
    /// Example: " tcp " becomes "TCP" and null becomes "".
    /// </summary>
    private static string NormalizeEventVerdict(string value) => (value ?? string.Empty).Trim().ToUpperInvariant();
    private static string NormalizeEventProtocol(string value) => (value ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Only the long forms are mapped. " outbound " becomes "Out", while "in" stays "in" with its
    /// case unchanged.
    /// </summary>
    private static string NormalizeEventDirection(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Equals("Inbound", StringComparison.OrdinalIgnoreCase)) return "In";
        if (normalized.Equals("Outbound", StringComparison.OrdinalIgnoreCase)) return "Out";
        return normalized;
    }

    /// <summary>
    /// A blank or null provider becomes "Security"; any other value is only trimmed.
    /// </summary>
    private static string NormalizeEventProvider(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return normalized.Length == 0 ? "Security" : normalized;
    }

    private static string NormalizeEventRuleName(string value) => (value ?? string.Empty).Trim();

    /// <summary>
    /// Truncates to the start of the minute in UTC. Example: 10:42:59.9 at +02:00 becomes 08:42:00
    /// at offset zero.
    /// </summary>
    private static DateTimeOffset AlignBandwidthBucketUtc(DateTimeOffset value)
    {
        var utc = value.ToUniversalTime();
        return new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, TimeSpan.Zero);
    }

    /// <summary>
    /// Bandwidth counts only when the app path normalizes to a non-blank key and the protocol is
    /// TCP or UDP; otherwise both values are zero. Negative values are clamped to zero. Example:
    /// InBytes -5 and OutBytes 300 give (0, 300).
    /// </summary>
    private static (long inBytes, long outBytes) ResolvePersistedBandwidthUsage(SecurityEventRecord ev)
    {
        if (string.IsNullOrWhiteSpace(AppIdentity.NormalizeForKey(ev.AppPath ?? string.Empty)))
        {
            return (0, 0);
        }

        var protocol = (ev.Protocol ?? string.Empty).Trim().ToUpperInvariant();
        if (!protocol.Equals("TCP", StringComparison.OrdinalIgnoreCase) &&
            !protocol.Equals("UDP", StringComparison.OrdinalIgnoreCase))
        {
            return (0, 0);
        }

        var inBytes = Math.Max(0L, ev.InBytes);
        var outBytes = Math.Max(0L, ev.OutBytes);
        return inBytes <= 0L && outBytes <= 0L
            ? (0L, 0L)
            : (inBytes, outBytes);
    }

    /// <summary>
    /// Adds a column to events only when both arguments are non-blank, the table exists and no
    /// column of that name exists yet (case-insensitive). Name and definition are spliced directly
    /// into the ALTER statement.
    /// </summary>
    private static void EnsureEventsColumn(SqliteConnection connection, SqliteTransaction tx, string columnName, string sqlDefinition)
    {
        if (string.IsNullOrWhiteSpace(columnName) || string.IsNullOrWhiteSpace(sqlDefinition))
        {
            return;
        }

        using var existsCmd = connection.CreateCommand();
        existsCmd.Transaction = tx;
        existsCmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='events';";
        var exists = Convert.ToInt32(existsCmd.ExecuteScalar() ?? 0) > 0;
        if (!exists)
        {
            return;
        }

        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "PRAGMA table_info(events);";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var existingName = Convert.ToString(reader["name"]) ?? string.Empty;
            if (existingName.Equals(columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        using var alter = connection.CreateCommand();
        alter.Transaction = tx;
        alter.CommandText = $"ALTER TABLE events ADD COLUMN {columnName} {sqlDefinition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Null and DBNull give null, and so does any value Convert cannot turn into a long. Example:
    /// "42" gives 42, "abc" gives null, and the double 2.5 gives 2 because Convert rounds half to
    /// even.
    /// </summary>
    private static long? DbNullableLong(object value)
    {
        if (value == null || value == DBNull.Value)
        {
            return null;
        }

        try
        {
            return Convert.ToInt64(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Integer interpretation comes first, with any nonzero value true. If that throws, a Boolean
    /// parse is tried: the string "true" fails ToInt64 and then parses as true, while "yes" fails
    /// both and gives false. A null value also gives false.
    /// </summary>
    private static bool DbNullableBool(object value)
    {
        if (value == null || value == DBNull.Value)
        {
            return false;
        }

        try
        {
            return Convert.ToInt64(value) != 0L;
        }
        catch
        {
            try
            {
                return Convert.ToBoolean(value);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A value outside the int range, such as 3000000000, throws OverflowException and yields null.
    /// </summary>
    private static int? DbNullableInt(object value)
    {
        if (value == null || value == DBNull.Value)
        {
            return null;
        }

        try
        {
            return Convert.ToInt32(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same null-on-failure rule as the other converters; a non-numeric string gives null.
    /// </summary>
    private static double? DbNullableDouble(object value)
    {
        if (value == null || value == DBNull.Value)
        {
            return null;
        }

        try
        {
            return Convert.ToDouble(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rule ids are lower-cased so lookups by id do not depend on stored case. Blank ports, like
    /// blank scopes, become "ANY" because they use the scope normalizer.
    /// </summary>
    private static ManagedFirewallRuleRecord ReadManagedRuleRecord(SqliteDataReader reader)
    {
        var ruleId = (Convert.ToString(reader["rule_id"]) ?? string.Empty).Trim().ToLowerInvariant();
        var ruleName = (Convert.ToString(reader["rule_name"]) ?? string.Empty).Trim();
        var appIdentity = AppIdentity.NormalizeForStorage(Convert.ToString(reader["app_identity"]) ?? string.Empty);
        // A null app_key falls back to the identity before normalizing; an empty string does not,
        // since only a database null is tested.
        var appKey = AppIdentity.NormalizeForKey(reader["app_key"] is DBNull ? appIdentity : Convert.ToString(reader["app_key"]) ?? appIdentity);
        var action = NormalizeManagedRuleAction(Convert.ToString(reader["action"]) ?? string.Empty);
        var direction = NormalizeManagedRuleDirection(Convert.ToString(reader["direction"]) ?? string.Empty);
        var protocol = NormalizeManagedRuleProtocol(Convert.ToString(reader["protocol"]) ?? string.Empty);
        var scope = NormalizeManagedRuleScope(Convert.ToString(reader["scope"]) ?? string.Empty);
        var ports = NormalizeManagedRuleScope(Convert.ToString(reader["ports"]) ?? string.Empty);
        var profile = NormalizeManagedRuleProfile(Convert.ToString(reader["profile"]) ?? string.Empty);
        // Null or unreadable flags read as false, so such a rule counts as disabled and not
        // deleted.
        var enabled = DbNullableBool(reader["enabled"]);
        var deleted = DbNullableBool(reader["deleted"]);
        var createdUtc = (Convert.ToString(reader["created_utc"]) ?? string.Empty).Trim();
        var updatedUtc = (Convert.ToString(reader["updated_utc"]) ?? string.Empty).Trim();
        var deletedUtc = (Convert.ToString(reader["deleted_utc"]) ?? string.Empty).Trim();

        return new ManagedFirewallRuleRecord(
            ruleId,
            ruleName,
            appIdentity,
            appKey,
            action,
            direction,
            protocol,
            scope,
            ports,
            profile,
            enabled,
            deleted,
            createdUtc,
            updatedUtc,
            deletedUtc);
    }

    /// <summary>
    /// undo_id is converted with no null guard, so a null value throws here instead of defaulting.
    /// The text columns are trimmed, with null read as "".
    /// </summary>
    private static RuleChangeUndoRecord ReadRuleChangeUndoRecord(SqliteDataReader reader)
    {
        return new RuleChangeUndoRecord(
            Convert.ToInt64(reader["undo_id"]),
            (Convert.ToString(reader["created_utc"]) ?? string.Empty).Trim(),
            (Convert.ToString(reader["action"]) ?? string.Empty).Trim(),
            NormalizeManagedRuleProfile(Convert.ToString(reader["profile"]) ?? string.Empty),
            (Convert.ToString(reader["payload_json"]) ?? string.Empty).Trim(),
            DbNullableBool(reader["applied"]),
            (Convert.ToString(reader["applied_utc"]) ?? string.Empty).Trim(),
            (Convert.ToString(reader["result_message"]) ?? string.Empty).Trim());
    }

    /// <summary>
    /// Uses the same normalizers as managed rules. A blank name becomes "Port Block", and each
    /// blank scope or port list becomes "ANY".
    /// </summary>
    private static PortBlockRuleRecord ReadPortBlockRuleRecord(SqliteDataReader reader)
    {
        var ruleId = (Convert.ToString(reader["rule_id"]) ?? string.Empty).Trim().ToLowerInvariant();
        var ruleName = (Convert.ToString(reader["rule_name"]) ?? string.Empty).Trim();
        var name = NormalizePortBlockName(Convert.ToString(reader["name"]) ?? string.Empty);
        var direction = NormalizeManagedRuleDirection(Convert.ToString(reader["direction"]) ?? string.Empty);
        var protocol = NormalizeManagedRuleProtocol(Convert.ToString(reader["protocol"]) ?? string.Empty);
        var localScope = NormalizeManagedRuleScope(Convert.ToString(reader["local_scope"]) ?? string.Empty);
        var remoteScope = NormalizeManagedRuleScope(Convert.ToString(reader["remote_scope"]) ?? string.Empty);
        var localPorts = NormalizeManagedRuleScope(Convert.ToString(reader["local_ports"]) ?? string.Empty);
        var remotePorts = NormalizeManagedRuleScope(Convert.ToString(reader["remote_ports"]) ?? string.Empty);
        var profile = NormalizeManagedRuleProfile(Convert.ToString(reader["profile"]) ?? string.Empty);
        var enabled = DbNullableBool(reader["enabled"]);
        var deleted = DbNullableBool(reader["deleted"]);
        var createdUtc = (Convert.ToString(reader["created_utc"]) ?? string.Empty).Trim();
        var updatedUtc = (Convert.ToString(reader["updated_utc"]) ?? string.Empty).Trim();
        var deletedUtc = (Convert.ToString(reader["deleted_utc"]) ?? string.Empty).Trim();

        return new PortBlockRuleRecord(
            ruleId,
            ruleName,
            name,
            direction,
            protocol,
            localScope,
            remoteScope,
            localPorts,
            remotePorts,
            profile,
            enabled,
            deleted,
            createdUtc,
            updatedUtc,
            deletedUtc);
    }

    /// <summary>
    /// Anything other than "allow" in any case, blank included, maps to "Block".
    /// </summary>
    private static string NormalizeManagedRuleAction(string value)
        => (value ?? string.Empty).Trim().Equals("allow", StringComparison.OrdinalIgnoreCase) ? "Allow" : "Block";

    /// <summary>
    /// Only "in" and "inbound" map to "In". Every other value, blank included, becomes "Out"; this
    /// differs from NormalizeEventDirection, which keeps unknown text as given.
    /// </summary>
    private static string NormalizeManagedRuleDirection(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return normalized.Equals("in", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("inbound", StringComparison.OrdinalIgnoreCase)
            ? "In"
            : "Out";
    }

    /// <summary>
    /// Blank, "all" and "any" become "ALL", and the known names get fixed upper-case forms. Any
    /// other text is upper-cased as is, so "gre" gives "GRE".
    /// </summary>
    private static string NormalizeManagedRuleProtocol(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "ALL";
        }

        if (normalized.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            return "ALL";
        }

        if (normalized.Equals("any", StringComparison.OrdinalIgnoreCase))
        {
            return "ALL";
        }

        if (normalized.Equals("icmpv6", StringComparison.OrdinalIgnoreCase))
        {
            return "ICMPV6";
        }

        if (normalized.Equals("icmp", StringComparison.OrdinalIgnoreCase))
        {
            return "ICMP";
        }

        if (normalized.Equals("udp", StringComparison.OrdinalIgnoreCase))
        {
            return "UDP";
        }

        if (normalized.Equals("tcp", StringComparison.OrdinalIgnoreCase))
        {
            return "TCP";
        }

        return normalized.ToUpperInvariant();
    }

    /// <summary>
    /// Blank or null becomes "ANY"; other text is only trimmed.
    /// </summary>
    private static string NormalizeManagedRuleScope(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? "ANY" : normalized;
    }

    /// <summary>
    /// "p2"/"profile2" and "p3"/"profile3" map to their long names in any case. Everything else,
    /// blank included, falls back to "profile1".
    /// </summary>
    private static string NormalizeManagedRuleProfile(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Equals("profile2", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("p2", StringComparison.OrdinalIgnoreCase))
        {
            return "profile2";
        }

        if (normalized.Equals("profile3", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("p3", StringComparison.OrdinalIgnoreCase))
        {
            return "profile3";
        }

        return "profile1";
    }

    private static string NormalizePortBlockName(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? "Port Block" : normalized;
    }

    /// <summary>
    /// A null separator array splits on whitespace. Example: "Foo  bar foo" gives ["foo", "bar"],
    /// with duplicates removed after lower-casing.
    /// </summary>
    private static List<string> SplitSearchTerms(string? raw)
    {
        return (raw ?? string.Empty)
            .ToLowerInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Adds one parameter per value and returns the placeholder list for an IN clause. Example:
    /// prefix "$id" and values [5, 9] give "$id0, $id1". Null values are bound as DBNull, and an
    /// empty list returns "". Two calls with the same prefix on one command would create parameters
    /// with the same names.
    /// </summary>
    private static string BindInListParameters<T>(
        SqliteCommand command,
        string prefix,
        IReadOnlyList<T> values)
    {
        var tokens = new List<string>(values.Count);
        for (var i = 0; i < values.Count; i++)
        {
            var paramName = $"{prefix}{i}";
            command.Parameters.AddWithValue(paramName, (object?)values[i] ?? DBNull.Value);
            tokens.Add(paramName);
        }

        return string.Join(", ", tokens);
    }

    /// <summary>
    /// Runs inside the given transaction. A null scalar, as when no row comes back, gives 0.
    /// </summary>
    private int ExecuteScalarInt(string sql, SqliteTransaction tx)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// Example: -3 gives 0 and 5000000000 gives int.MaxValue; values in range pass through
    /// unchanged.
    /// </summary>
    private static int ClampCountToInt(long value)
    {
        if (value <= 0L)
        {
            return 0;
        }

        return value >= int.MaxValue ? int.MaxValue : (int)value;
    }

    /// <summary>
    /// Uses the connection passed in and sets no transaction on the command.
    /// </summary>
    private static long ExecuteScalarLong(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// The command joins the caller's transaction, so its effect commits or rolls back with the
    /// other work in that transaction.
    /// </summary>
    private void ExecuteNonQuery(string sql, SqliteTransaction tx)
    {
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Built once from a fixed string when the type initializes and shared by reference, so writing
    /// into the array would affect every later reader.
    /// </summary>
    private static readonly byte[] DatabaseKeyEntropy = Encoding.UTF8.GetBytes("GarvaTorWFP.SqliteKey.v1");

    /// <summary>
    /// True when the flag is set or the tag has any non-whitespace text. Example: (false, " ")
    /// gives false and (false, "L2") gives true.
    /// </summary>
    internal static bool IsListedOrTagged(bool listedFlag, string levelTag)
    {
        return listedFlag || !string.IsNullOrWhiteSpace(levelTag);
    }

    /// <summary>
    /// Writes one hit row through a reused command whose parameters the caller prepared. Nothing is
    /// written unless the address is listed or tagged and is not blank. The structs are passed by
    /// ref, so the caller's instances are used directly rather than copied for each call.
    /// </summary>
    private static void InsertBlocklistHit(
        string role,
        string ip,
        int? port,
        bool listedFlag,
        string levelTag,
        string country,
        string asn,
        string asnOrg,
        ref BlocklistHitCommand hitCommand,
        ref BlocklistHitEvent hitEvent,
        ref BlocklistHitNormalizedValues hitValues)
    {
        if (!IsListedOrTagged(listedFlag, levelTag))
        {
            return;
        }

        var normalizedIp = (ip ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedIp))
        {
            return;
        }

        // Every parameter is reassigned on each call, so no value carries over from the previous
        // hit.
        hitCommand.EventRecordIdParameter.Value = hitEvent.SecurityEvent.RecordId;
        // Stored in the round-trip "O" format of the UTC time, so the text keeps full precision
        // and sorts in time order.
        hitCommand.TimestampParameter.Value = hitEvent.SecurityEvent.TimestampUtc.UtcDateTime.ToString("O");
        hitCommand.IpParameter.Value = normalizedIp;
        hitCommand.RoleParameter.Value = role;
        hitCommand.LevelTagParameter.Value = (levelTag ?? string.Empty).Trim();
        // These three values are copied as given, without the trimming applied to ip, level tag
        // and flow state.
        hitCommand.AppPathParameter.Value = hitValues.appPath;
        hitCommand.ProtocolParameter.Value = hitValues.protocolName;
        // A missing port is stored as SQL NULL rather than 0.
        hitCommand.PortParameter.Value = port.HasValue ? port.Value : DBNull.Value;
        hitCommand.VerdictParameter.Value = hitValues.verdictName;
        hitCommand.FlowStateParameter.Value = (hitEvent.SecurityEvent.FlowState ?? string.Empty).Trim();
        hitCommand.CountryParameter.Value = country ?? string.Empty;
        hitCommand.AsnParameter.Value = asn ?? string.Empty;
        hitCommand.AsnOrgParameter.Value = asnOrg ?? string.Empty;
        hitCommand.Command.ExecuteNonQuery();
    }

    /// <summary>
    /// Sequential layout keeps the fields in declared order, a count followed by a pointer-sized
    /// field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int cbData;
        public nint pbData;
    }

    /// <summary>
    /// Auto layout lets the runtime arrange the fields, so this struct cannot be marshaled to
    /// native code.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct BlocklistHitCommand
    {
        public SqliteParameter EventRecordIdParameter;
        public SqliteParameter TimestampParameter;
        public SqliteParameter IpParameter;
        public SqliteParameter RoleParameter;
        public SqliteParameter LevelTagParameter;
        public SqliteParameter AppPathParameter;
        public SqliteParameter ProtocolParameter;
        public SqliteParameter PortParameter;
        public SqliteParameter VerdictParameter;
        public SqliteParameter FlowStateParameter;
        public SqliteParameter CountryParameter;
        public SqliteParameter AsnParameter;
        public SqliteParameter AsnOrgParameter;
        /// <summary>
        /// Must be the command that owns the parameter objects above, because InsertBlocklistHit
        /// sets those objects and then executes this command.
        /// </summary>
        public SqliteCommand Command;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct BlocklistHitEvent
    {
        /// <summary>
        /// The record supplies the record id, timestamp and flow state written with each hit.
        /// </summary>
        public SecurityEventRecord SecurityEvent;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct BlocklistHitNormalizedValues
    {
        /// <summary>
        /// Each field is written straight into its matching parameter for every hit of the same
        /// event.
        /// </summary>
        public string appPath;
        public string protocolName;
        public string verdictName;
    }
}
