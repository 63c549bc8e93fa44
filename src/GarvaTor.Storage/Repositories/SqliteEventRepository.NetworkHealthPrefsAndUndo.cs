/*
 * Stores and reads network health targets and their ping history, per-app inbound/outbound prompt
 * preferences, managed firewall rules and rule-change undo records in SQLite. Reads open a fresh
 * connection per call through OpenReadConnection and take no lock. Each write here takes the _sync
 * lock and runs on the shared _connection, most of them inside a transaction. All work runs
 * synchronously and the methods return already-completed tasks. Timestamps are written as UTC
 * round-trip ("O") strings, so the time-window filters compare text.
 */
using GarvaTor.Core.Models;
using Microsoft.Data.Sqlite;

namespace GarvaTor.Storage.Repositories;

public sealed partial class SqliteEventRepository : IEventRepository, IDisposable
{
    /// <summary>
    /// Builds one stats record per target from its pings inside the inclusive window. The windowed
    /// CTE filters by time. The latest CTE takes the highest ping_id per target as the "last" ping,
    /// not the latest ts_utc. The agg CTE counts successes and failures, and takes min/max latency
    /// only from successful pings that have a latency. Example: pings (10, ok, 20ms), (11, failed,
    /// null), (12, ok, 30ms) give success 2, failure 1, min 20, max 30, and a last ping of id 12. A
    /// target with no pings in the window is absent from the dictionary.
    /// </summary>
    public Task<IReadOnlyDictionary<long, NetworkHealthTargetWindowStatsRecord>> QueryNetworkHealthTargetWindowStatsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken cancellationToken)
    {
        using var readConnection = OpenReadConnection();
        using var command = readConnection.CreateCommand();
        command.CommandText =
            """
            WITH windowed AS (
                SELECT ping_id,
                       target_id,
                       ts_utc,
                       success,
                       latency_ms,
                       COALESCE(error, '') AS error
                FROM network_health_pings
                WHERE ts_utc >= $fromUtc
                  AND ts_utc <= $toUtc
            ),
            latest AS (
                SELECT target_id, MAX(ping_id) AS max_ping_id
                FROM windowed
                GROUP BY target_id
            ),
            agg AS (
                SELECT target_id,
                       SUM(CASE WHEN success <> 0 THEN 1 ELSE 0 END) AS success_count,
                       SUM(CASE WHEN success = 0 THEN 1 ELSE 0 END) AS failure_count,
                       MIN(CASE WHEN success <> 0 AND latency_ms IS NOT NULL THEN latency_ms END) AS min_latency_ms,
                       MAX(CASE WHEN success <> 0 AND latency_ms IS NOT NULL THEN latency_ms END) AS max_latency_ms
                FROM windowed
                GROUP BY target_id
            )
            SELECT agg.target_id,
                   agg.success_count,
                   agg.failure_count,
                   agg.min_latency_ms,
                   agg.max_latency_ms,
                   COALESCE(w.ts_utc, '') AS last_ts_utc,
                   w.success AS last_success,
                   w.latency_ms AS last_latency_ms,
                   COALESCE(w.error, '') AS last_error
            FROM agg
            LEFT JOIN latest ON latest.target_id = agg.target_id
            LEFT JOIN windowed w ON w.ping_id = latest.max_ping_id
            ORDER BY agg.target_id ASC;
            """;
        // The "O" form of a UTC DateTime is fixed-width text ending in Z, so the >= and <= text
        // comparisons follow time order as long as stored ts_utc uses the same form, which
        // InsertNetworkHealthPingsAsync writes.
        command.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        command.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));

        var results = new Dictionary<long, NetworkHealthTargetWindowStatsRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Cancellation is only checked between rows after the query has run, and throwing
            // discards any rows already read.
            cancellationToken.ThrowIfCancellationRequested();
            var targetId = Convert.ToInt64(reader["target_id"]);
            var successCount = Convert.ToInt64(reader["success_count"]);
            var failureCount = Convert.ToInt64(reader["failure_count"]);
            // Min and max are NULL when the target had no successful ping with a recorded latency
            // in the window, so they stay null here.
            double? minLatency = reader["min_latency_ms"] == DBNull.Value
                ? null
                : Convert.ToDouble(reader["min_latency_ms"]);
            double? maxLatency = reader["max_latency_ms"] == DBNull.Value
                ? null
                : Convert.ToDouble(reader["max_latency_ms"]);
            // The last timestamp is passed on as the stored string, unparsed, with an empty string
            // when the join found no row.
            var lastTsUtc = Convert.ToString(reader["last_ts_utc"]) ?? string.Empty;
            // Maps the stored integer to a bool, with any nonzero value counting as success, and
            // keeps it null when the joined row has no value.
            bool? lastSuccess = reader["last_success"] == DBNull.Value
                ? null
                : Convert.ToInt32(reader["last_success"]) != 0;
            double? lastLatency = reader["last_latency_ms"] == DBNull.Value
                ? null
                : Convert.ToDouble(reader["last_latency_ms"]);
            var lastError = Convert.ToString(reader["last_error"]) ?? string.Empty;

            var record = new NetworkHealthTargetWindowStatsRecord(
                targetId,
                successCount,
                failureCount,
                minLatency,
                maxLatency,
                lastTsUtc,
                lastSuccess,
                lastLatency,
                lastError);
            // GROUP BY target_id yields one row per target, so this indexer assignment never
            // overwrites an earlier entry.
            results[record.TargetId] = record;
        }

        return Task.FromResult<IReadOnlyDictionary<long, NetworkHealthTargetWindowStatsRecord>>(results);
    }

    public Task<IReadOnlyList<NetworkHealthPingRecord>> QueryNetworkHealthPingsAsync(
        long targetId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        CancellationToken cancellationToken)
    {
        // Keeps the row limit between 1 and 1,000,000. A limit of 0 or a negative limit still
        // returns up to one row, and 5,000,000 is cut to 1,000,000.
        var safeLimit = Math.Clamp(limit, 1, 1_000_000);
        using var readConnection = OpenReadConnection();
        using var command = readConnection.CreateCommand();
        command.CommandText =
            """
            SELECT ping_id,
                   target_id,
                   ts_utc,
                   success,
                   latency_ms,
                   COALESCE(error, '') AS error
            FROM network_health_pings
            WHERE target_id = $targetId
              AND ts_utc >= $fromUtc
              AND ts_utc <= $toUtc
            ORDER BY ts_utc ASC, ping_id ASC
            LIMIT $limit;
            """;
        // Negative target ids are sent as 0 rather than as their own value.
        command.Parameters.AddWithValue("$targetId", Math.Max(0, targetId));
        command.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        command.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        command.Parameters.AddWithValue("$limit", safeLimit);

        var results = new List<NetworkHealthPingRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rows come back oldest first, with ping_id breaking ties between equal timestamps.
            // DateTimeOffset.Parse throws if a stored ts_utc is not a parsable date, which ends
            // the whole query.
            results.Add(new NetworkHealthPingRecord(
                Convert.ToInt64(reader["ping_id"]),
                Convert.ToInt64(reader["target_id"]),
                DateTimeOffset.Parse(Convert.ToString(reader["ts_utc"]) ?? string.Empty),
                Convert.ToInt32(reader["success"]) != 0,
                reader["latency_ms"] == DBNull.Value ? null : Convert.ToDouble(reader["latency_ms"]),
                Convert.ToString(reader["error"]) ?? string.Empty));
        }

        return Task.FromResult<IReadOnlyList<NetworkHealthPingRecord>>(results);
    }

    /// <summary>
    /// Writes a target and returns the row as stored. A positive TargetId updates that row by id.
    /// Otherwise it inserts, and an existing row with the same ip_address is updated in place,
    /// keeping its id and created_utc. The row is then read back in the same transaction so the
    /// caller gets the database id and timestamps.
    /// </summary>
    public Task<NetworkHealthTargetRecord> UpsertNetworkHealthTargetAsync(
        NetworkHealthTargetRecord target,
        CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var safeLabel = (target.Label ?? string.Empty).Trim();
            var safeIp = (target.IpAddress ?? string.Empty).Trim();
            // The same timestamp serves as updated_utc for both paths and as created_utc for a new
            // insert, so a fresh row has equal created and updated values.
            var updateUtc = DateTimeOffset.UtcNow.ToString("O");
            if (string.IsNullOrWhiteSpace(safeLabel))
            {
                safeLabel = safeIp;
            }

            using var transaction = _connection.BeginTransaction();
            // An update with an id that matches no row changes nothing and does not insert. The
            // read-back below then looks only at id or IP.
            if (target.TargetId > 0)
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    """
                    UPDATE network_health_targets
                    SET label = $label,
                        ip_address = $ipAddress,
                        enabled = $enabled,
                        updated_utc = $updatedUtc
                    WHERE target_id = $targetId;
                    """;
                command.Parameters.AddWithValue("$label", safeLabel);
                command.Parameters.AddWithValue("$ipAddress", safeIp);
                command.Parameters.AddWithValue("$enabled", target.Enabled ? 1 : 0);
                command.Parameters.AddWithValue("$updatedUtc", updateUtc);
                command.Parameters.AddWithValue("$targetId", target.TargetId);
                _ = command.ExecuteNonQuery();
            }
            else
            {
                // Unique-index conflicts (ip_address) should update, not throw.
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    """
                    INSERT INTO network_health_targets(label, ip_address, enabled, created_utc, updated_utc)
                    VALUES($label, $ipAddress, $enabled, $createdUtc, $updatedUtc)
                    ON CONFLICT(ip_address) DO UPDATE SET
                        label = excluded.label,
                        enabled = excluded.enabled,
                        updated_utc = excluded.updated_utc;
                    """;
                command.Parameters.AddWithValue("$label", safeLabel);
                command.Parameters.AddWithValue("$ipAddress", safeIp);
                command.Parameters.AddWithValue("$enabled", target.Enabled ? 1 : 0);
                command.Parameters.AddWithValue("$createdUtc", updateUtc);
                command.Parameters.AddWithValue("$updatedUtc", updateUtc);
                _ = command.ExecuteNonQuery();
            }

            // This read runs on the same connection and transaction as the write, so it sees the
            // uncommitted change. When both id and IP match, the highest target_id wins.
            using var readCommand = _connection.CreateCommand();
            readCommand.Transaction = transaction;
            readCommand.CommandText =
                """
                SELECT target_id,
                       COALESCE(label, '') AS label,
                       COALESCE(ip_address, '') AS ip_address,
                       COALESCE(enabled, 0) AS enabled,
                       COALESCE(created_utc, '') AS created_utc,
                       COALESCE(updated_utc, '') AS updated_utc
                FROM network_health_targets
                WHERE ($targetId > 0 AND target_id = $targetId)
                   OR ip_address = $ipAddress
                ORDER BY target_id DESC
                LIMIT 1;
                """;
            readCommand.Parameters.AddWithValue("$targetId", target.TargetId);
            readCommand.Parameters.AddWithValue("$ipAddress", safeIp);

            using var reader = readCommand.ExecuteReader();
            // No stored row was found, so the method commits and returns the input values with id
            // 0 and the new timestamp in both time fields.
            if (!reader.Read())
            {
                transaction.Commit();
                return Task.FromResult(new NetworkHealthTargetRecord(0, safeLabel, safeIp, target.Enabled, updateUtc, updateUtc));
            }

            var stored = new NetworkHealthTargetRecord(
                Convert.ToInt64(reader["target_id"]),
                Convert.ToString(reader["label"]) ?? string.Empty,
                Convert.ToString(reader["ip_address"]) ?? string.Empty,
                Convert.ToInt32(reader["enabled"]) != 0,
                Convert.ToString(reader["created_utc"]) ?? string.Empty,
                Convert.ToString(reader["updated_utc"]) ?? string.Empty);
            transaction.Commit();
            return Task.FromResult(stored);
        }
    }

    public Task<int> DeleteNetworkHealthTargetAsync(long targetId, CancellationToken cancellationToken)
    {
        // Ids of zero or below return 0 deleted rows without taking the lock or touching the
        // database.
        if (targetId <= 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Only network_health_targets is touched here. Pings for the target are removed by
            // DeleteNetworkHealthPingsAsync.
            command.CommandText = "DELETE FROM network_health_targets WHERE target_id = $targetId;";
            command.Parameters.AddWithValue("$targetId", targetId);
            var deleted = command.ExecuteNonQuery();
            transaction.Commit();
            return Task.FromResult(deleted);
        }
    }

    /// <summary>
    /// Deletes every ping of one target and returns the number of rows removed. Ids of zero or
    /// below return 0 without any database work.
    /// </summary>
    public Task<int> DeleteNetworkHealthPingsAsync(long targetId, CancellationToken cancellationToken)
    {
        if (targetId <= 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM network_health_pings WHERE target_id = $targetId;";
            command.Parameters.AddWithValue("$targetId", targetId);
            var deleted = command.ExecuteNonQuery();
            transaction.Commit();
            return Task.FromResult(deleted);
        }
    }

    public Task InsertNetworkHealthPingsAsync(IReadOnlyList<NetworkHealthPingRecord> rows, CancellationToken cancellationToken)
    {
        // An empty batch returns at once, without taking the lock or opening a transaction.
        if (rows.Count == 0)
        {
            return Task.CompletedTask;
        }

        lock (_sync)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // INSERT ... SELECT ... WHERE EXISTS writes a ping only if its target row exists.
            // Pings for a missing or deleted target are skipped silently instead of failing the
            // batch.
            command.CommandText =
                """
                INSERT INTO network_health_pings(target_id, ts_utc, success, latency_ms, error)
                SELECT $targetId, $tsUtc, $success, $latencyMs, $error
                WHERE EXISTS (
                    SELECT 1
                    FROM network_health_targets
                    WHERE target_id = $targetId
                );
                """;

            // One command with typed parameters is created once and reused for every row, and only
            // the parameter values change per iteration.
            var targetIdParameter = command.Parameters.Add("$targetId", SqliteType.Integer);
            var tsUtcParameter = command.Parameters.Add("$tsUtc", SqliteType.Text);
            var successParameter = command.Parameters.Add("$success", SqliteType.Integer);
            var latencyParameter = command.Parameters.Add("$latencyMs", SqliteType.Real);
            var errorParameter = command.Parameters.Add("$error", SqliteType.Text);

            foreach (var row in rows)
            {
                // Cancelling mid-batch throws before Commit, and disposing an uncommitted
                // SqliteTransaction rolls it back, so no part of the batch is saved.
                cancellationToken.ThrowIfCancellationRequested();
                targetIdParameter.Value = Math.Max(0, row.TargetId);
                tsUtcParameter.Value = row.TimestampUtc.UtcDateTime.ToString("O");
                successParameter.Value = row.Success ? 1 : 0;
                // A missing latency is stored as SQL NULL, which the window stats query skips when
                // it computes min and max latency.
                latencyParameter.Value = row.LatencyMs.HasValue ? row.LatencyMs.Value : DBNull.Value;
                errorParameter.Value = row.Error ?? string.Empty;
                _ = command.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns whether to prompt for inbound and outbound traffic for an app. Both default to true
    /// when the identity normalizes to a blank key or when the apps table has no row for it.
    /// </summary>
    public Task<(bool NotifyIn, bool NotifyOut)> GetAppPromptPrefsAsync(string appIdentity, CancellationToken cancellationToken)
    {
        var appKey = AppIdentity.NormalizeForKey(appIdentity);
        if (string.IsNullOrWhiteSpace(appKey))
        {
            return Task.FromResult((true, true));
        }

        using var readConnection = OpenReadConnection();
        using var command = readConnection.CreateCommand();
        command.CommandText =
            """
            SELECT notify_in, notify_out
            FROM apps
            WHERE app_key = $appKey
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$appKey", appKey);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return Task.FromResult((true, true));
        }

        var notifyIn = Convert.ToInt32(reader["notify_in"]) != 0;
        var notifyOut = Convert.ToInt32(reader["notify_out"]) != 0;
        return Task.FromResult((notifyIn, notifyOut));
    }

    /// <summary>
    /// Saves both prompt flags for an app under the write lock as one upsert keyed by app_key,
    /// without an explicit transaction. A blank normalized key writes nothing.
    /// </summary>
    public Task SetAppPromptPrefsAsync(string appIdentity, bool notifyIn, bool notifyOut, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var appKey = AppIdentity.NormalizeForKey(appIdentity);
            if (string.IsNullOrWhiteSpace(appKey))
            {
                return Task.CompletedTask;
            }

            // The key used for lookup and the stored path come from two different normalizations
            // of the same identity.
            var appPath = AppIdentity.NormalizeForStorage(appIdentity);

            using var command = _connection.CreateCommand();
            // On conflict only app_path and the two flags are replaced, so other columns of an
            // existing apps row keep their values.
            command.CommandText =
                """
                INSERT INTO apps(app_key, app_path, notify_in, notify_out)
                VALUES($appKey, $appPath, $notifyIn, $notifyOut)
                ON CONFLICT(app_key) DO UPDATE SET
                    app_path = excluded.app_path,
                    notify_in = excluded.notify_in,
                    notify_out = excluded.notify_out;
                """;
            command.Parameters.AddWithValue("$appKey", appKey);
            command.Parameters.AddWithValue("$appPath", appPath);
            command.Parameters.AddWithValue("$notifyIn", notifyIn ? 1 : 0);
            command.Parameters.AddWithValue("$notifyOut", notifyOut ? 1 : 0);
            _ = command.ExecuteNonQuery();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// These managed-rule members only pass ManagedRulesTableName and their arguments through to
    /// the shared firewall-rule helpers, which select the table by that name.
    /// </summary>
    public Task UpsertManagedRuleAsync(ManagedFirewallRuleRecord rule, CancellationToken cancellationToken)
        => UpsertFirewallRuleAsync(ManagedRulesTableName, rule, cancellationToken);

    public Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryManagedRulesAsync(bool includeDeleted, CancellationToken cancellationToken)
        => QueryFirewallRulesAsync(ManagedRulesTableName, includeDeleted, cancellationToken);

    public Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryManagedRulesForAppsAsync(
        IReadOnlyCollection<string> appIdentities,
        bool includeDeleted,
        CancellationToken cancellationToken)
        => QueryFirewallRulesForAppsAsync(ManagedRulesTableName, appIdentities, includeDeleted, cancellationToken);

    public Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryManagedRulesForAppAsync(
        string appIdentity,
        bool includeDeleted,
        CancellationToken cancellationToken)
        => QueryFirewallRulesForAppAsync(ManagedRulesTableName, appIdentity, includeDeleted, cancellationToken);

    public Task<int> MarkManagedRulesDeletedByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
        => MarkFirewallRulesDeletedByNameAsync(ManagedRulesTableName, ruleNames, cancellationToken);

    public Task<int> MarkManagedRulesDeletedForAppAsync(string appIdentity, CancellationToken cancellationToken)
        => MarkFirewallRulesDeletedForAppAsync(ManagedRulesTableName, appIdentity, cancellationToken);

    public Task<int> SetManagedRulesEnabledByNameAsync(IReadOnlyCollection<string> ruleNames, bool enabled, CancellationToken cancellationToken)
        => SetFirewallRulesEnabledByNameAsync(ManagedRulesTableName, ruleNames, enabled, cancellationToken);

    /// <summary>
    /// Records one undoable rule change and returns its new undo_id. After trimming, a blank action
    /// or payload returns 0 and writes nothing. Inside one transaction the method inserts the
    /// record unapplied, with empty applied_utc and result_message, reads its id, and prunes old
    /// records. Readers therefore never see the new record without the pruning.
    /// </summary>
    public Task<long> CreateRuleChangeUndoRecordAsync(string action, string profile, string payloadJson, CancellationToken cancellationToken)
    {
        var normalizedAction = (action ?? string.Empty).Trim();
        var normalizedProfile = NormalizeManagedRuleProfile(profile);
        var normalizedPayload = (payloadJson ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedAction) || string.IsNullOrWhiteSpace(normalizedPayload))
        {
            return Task.FromResult(0L);
        }

        lock (_sync)
        {
            // Cancellation is checked once, before the transaction starts. After that the insert,
            // id lookup and prune always run to the commit.
            cancellationToken.ThrowIfCancellationRequested();

            var createdUtc = DateTimeOffset.UtcNow.ToString("O");
            using var transaction = _connection.BeginTransaction();

            using (var insert = _connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText =
                    """
                    INSERT INTO rule_change_undo_records(
                        created_utc, action, profile, payload_json, applied, applied_utc, result_message
                    ) VALUES(
                        $createdUtc, $action, $profile, $payloadJson, 0, '', ''
                    );
                    """;
                insert.Parameters.AddWithValue("$createdUtc", createdUtc);
                insert.Parameters.AddWithValue("$action", normalizedAction);
                insert.Parameters.AddWithValue("$profile", normalizedProfile);
                insert.Parameters.AddWithValue("$payloadJson", normalizedPayload);
                _ = insert.ExecuteNonQuery();
            }

            long undoId;
            // last_insert_rowid() is per connection. Holding _sync keeps other writers on
            // _connection from inserting between the insert and this query, which would change the
            // id returned.
            using (var lastId = _connection.CreateCommand())
            {
                lastId.Transaction = transaction;
                lastId.CommandText = "SELECT last_insert_rowid();";
                undoId = Convert.ToInt64(lastId.ExecuteScalar());
            }

            // Keeps only the newest RuleChangeUndoRetentionCount records by undo_id. If that count
            // were 3 and ids 1 to 4 existed after the insert, id 1 would be deleted. The record
            // just added has the highest id, so it survives whenever the count is at least 1.
            using (var prune = _connection.CreateCommand())
            {
                prune.Transaction = transaction;
                prune.CommandText =
                    """
                    DELETE FROM rule_change_undo_records
                    WHERE undo_id NOT IN (
                        SELECT undo_id
                        FROM rule_change_undo_records
                        ORDER BY undo_id DESC
                        LIMIT $keep
                    );
                    """;
                prune.Parameters.AddWithValue("$keep", RuleChangeUndoRetentionCount);
                _ = prune.ExecuteNonQuery();
            }

            transaction.Commit();
            return Task.FromResult(undoId);
        }
    }

    /// <summary>
    /// Loads one undo record by id. It returns null for ids of zero or below and when no row
    /// matches.
    /// </summary>
    public Task<RuleChangeUndoRecord?> GetRuleChangeUndoRecordAsync(long undoId, CancellationToken cancellationToken)
    {
        if (undoId <= 0)
        {
            return Task.FromResult<RuleChangeUndoRecord?>(null);
        }

        using var readConnection = OpenReadConnection();
        using var command = readConnection.CreateCommand();
        command.CommandText =
            """
            SELECT undo_id,
                   created_utc,
                   action,
                   profile,
                   payload_json,
                   applied,
                   applied_utc,
                   result_message
            FROM rule_change_undo_records
            WHERE undo_id = $undoId
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$undoId", undoId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return Task.FromResult<RuleChangeUndoRecord?>(null);
        }

        // Cancellation is checked only after the row has been fetched. A cancelled call then
        // throws instead of returning the mapped record.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<RuleChangeUndoRecord?>(ReadRuleChangeUndoRecord(reader));
    }
}
