/*
 * Soft-deletes and enables or disables firewall and port-block rule rows by rule name or app key,
 * and clears or purges event, DNS, bandwidth and ping history in the shared SQLite connection.
 * Every database step runs under the `_sync` lock inside one transaction, and each method returns
 * an already-completed task, so the work finishes before the caller awaits. The history methods
 * write the new event count to state inside the transaction, then adjust the in-memory counters
 * after commit. `Dispose` closes the shared connection once.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using GarvaTor.Core.Models;
using Microsoft.Data.Sqlite;

namespace GarvaTor.Storage.Repositories;

public sealed partial class SqliteEventRepository : IEventRepository, IDisposable
{
    /// <summary>
    /// Soft-deletes the live rows of `tableName` whose `rule_name` is in `ruleNames` and returns
    /// how many rows changed. Rows that are already deleted are skipped, so their original
    /// `deleted_utc` is kept and they are not counted again. Input is trimmed, blanks are dropped
    /// and case-insensitive duplicates are removed. For example, [" A ", "a", "", "B"] becomes
    /// ["A", "B"], because `Distinct` keeps the first spelling. When nothing is left, the method
    /// returns 0 without taking the lock.
    /// </summary>
    private Task<int> MarkFirewallRulesDeletedByNameAsync(
        string tableName,
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken)
    {
        var unique = (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (unique.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            // Cancellation is checked once, after the lock is acquired and before the transaction
            // opens. After this point the update runs to completion.
            cancellationToken.ThrowIfCancellationRequested();
            // The same round-trip timestamp is written to both `updated_utc` and `deleted_utc`, so
            // the two columns match for rows deleted in one call.
            var now = DateTimeOffset.UtcNow.ToString("O");
            using var tx = _connection.BeginTransaction();
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            // The placeholder text returned here is spliced into the IN clause, and the values are
            // bound on this same command. It has to be called on the command that executes the
            // query.
            var inList = BindInListParameters(cmd, "$n", unique);
            cmd.CommandText =
                $$"""
UPDATE {{tableName}}
SET enabled = 0,
    deleted = 1,
    updated_utc = $updatedUtc,
    deleted_utc = $deletedUtc
WHERE deleted = 0
  AND rule_name IN ({{inList}});
""";
            cmd.Parameters.AddWithValue("$updatedUtc", now);
            cmd.Parameters.AddWithValue("$deletedUtc", now);
            var updated = cmd.ExecuteNonQuery();
            tx.Commit();
            return Task.FromResult(updated);
        }
    }

    /// <summary>
    /// Does the same soft delete as the firewall variant, but is fixed to the port-block rules
    /// table. It uses the same name normalization, skips rows already deleted, and returns 0 for
    /// empty input.
    /// </summary>
    private Task<int> MarkPortBlockRuleRecordsDeletedByNameAsync(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken)
    {
        var unique = (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (unique.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var now = DateTimeOffset.UtcNow.ToString("O");
            using var tx = _connection.BeginTransaction();
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            var inList = BindInListParameters(cmd, "$n", unique);
            cmd.CommandText =
                $$"""
UPDATE {{PortBlockRulesTableName}}
SET enabled = 0,
    deleted = 1,
    updated_utc = $updatedUtc,
    deleted_utc = $deletedUtc
WHERE rule_name IN ({{inList}})
  AND deleted = 0;
""";
            cmd.Parameters.AddWithValue("$updatedUtc", now);
            cmd.Parameters.AddWithValue("$deletedUtc", now);
            var updated = cmd.ExecuteNonQuery();
            tx.Commit();
            return Task.FromResult(updated);
        }
    }

    /// <summary>
    /// Sets `enabled` on port-block rules that are not deleted and returns the number of rows
    /// matched. Because of the `deleted = 0` filter, a soft-deleted rule cannot be re-enabled
    /// through this method.
    /// </summary>
    private Task<int> SetPortBlockRuleRecordsEnabledByNameAsync(
        IReadOnlyCollection<string> ruleNames,
        bool enabled,
        CancellationToken cancellationToken)
    {
        var unique = (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (unique.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var now = DateTimeOffset.UtcNow.ToString("O");
            using var tx = _connection.BeginTransaction();
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            var inList = BindInListParameters(cmd, "$n", unique);
            cmd.CommandText =
                $$"""
UPDATE {{PortBlockRulesTableName}}
SET enabled = $enabled,
    updated_utc = $updatedUtc
WHERE rule_name IN ({{inList}})
  AND deleted = 0;
""";
            // SQLite has no boolean column type, so the flag is stored as the integer 1 or 0.
            cmd.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$updatedUtc", now);
            var updated = cmd.ExecuteNonQuery();
            tx.Commit();
            return Task.FromResult(updated);
        }
    }

    /// <summary>
    /// Soft-deletes every live rule in `tableName` for one application. The identity is normalized
    /// with `AppIdentity.NormalizeForKey` so that it matches the stored `app_key`. An identity that
    /// normalizes to blank returns 0 and leaves the database untouched.
    /// </summary>
    private Task<int> MarkFirewallRulesDeletedForAppAsync(
        string tableName,
        string appIdentity,
        CancellationToken cancellationToken)
    {
        var appKey = AppIdentity.NormalizeForKey(appIdentity);
        if (string.IsNullOrWhiteSpace(appKey))
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var now = DateTimeOffset.UtcNow.ToString("O");
            using var tx = _connection.BeginTransaction();
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                $$"""
UPDATE {{tableName}}
SET enabled = 0,
    deleted = 1,
    updated_utc = $updatedUtc,
    deleted_utc = $deletedUtc
WHERE deleted = 0
  AND app_key = $appKey;
""";
            cmd.Parameters.AddWithValue("$updatedUtc", now);
            cmd.Parameters.AddWithValue("$deletedUtc", now);
            cmd.Parameters.AddWithValue("$appKey", appKey);
            var updated = cmd.ExecuteNonQuery();
            tx.Commit();
            return Task.FromResult(updated);
        }
    }

    /// <summary>
    /// Enables or disables live rules in `tableName` by name and returns the number of rows
    /// matched. Deleted rows are left as they are.
    /// </summary>
    private Task<int> SetFirewallRulesEnabledByNameAsync(
        string tableName,
        IReadOnlyCollection<string> ruleNames,
        bool enabled,
        CancellationToken cancellationToken)
    {
        var unique = (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (unique.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var now = DateTimeOffset.UtcNow.ToString("O");
            using var tx = _connection.BeginTransaction();
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            var inList = BindInListParameters(cmd, "$n", unique);
            cmd.CommandText =
                $$"""
UPDATE {{tableName}}
SET enabled = $enabled,
    updated_utc = $updatedUtc
WHERE deleted = 0
  AND rule_name IN ({{inList}});
""";
            cmd.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$updatedUtc", now);
            var updated = cmd.ExecuteNonQuery();
            tx.Commit();
            return Task.FromResult(updated);
        }
    }

    /// <summary>
    /// Wipes all event history. The return value is the number of events, DNS events and pings that
    /// existed before the wipe. Bandwidth rows, app mappings and rule mappings are also deleted,
    /// but they are not included in the total.
    /// </summary>
    public Task<int> ClearHistoryAsync(bool wipeApps, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            using var tx = _connection.BeginTransaction();

            // The counts are read inside the transaction and before the deletes, so the total
            // describes exactly the rows that the following statements remove.
            var removedEvents = ExecuteScalarInt("SELECT COUNT(1) FROM events;", tx);
            var removedDnsEvents = ExecuteScalarInt("SELECT COUNT(1) FROM dns_events;", tx);
            var removedPings = ExecuteScalarInt("SELECT COUNT(1) FROM network_health_pings;", tx);

            ExecuteNonQuery("DELETE FROM events;", tx);
            ExecuteNonQuery("DELETE FROM dns_events;", tx);
            ExecuteNonQuery("DELETE FROM app_bandwidth_usage;", tx);
            ExecuteNonQuery("DELETE FROM network_health_pings;", tx);
            ExecuteNonQuery("DELETE FROM event_apps;", tx);
            ExecuteNonQuery("DELETE FROM event_rules;", tx);

            // When `wipeApps` is true, apps and managed rules are hard-deleted. Otherwise the app
            // rows survive, and only their last-seen time, seen count and last verdict are reset.
            if (wipeApps)
            {
                ExecuteNonQuery("DELETE FROM apps;", tx);
                ExecuteNonQuery("DELETE FROM managed_rules;", tx);
            }
            else
            {
                ExecuteNonQuery("UPDATE apps SET last_seen_utc=NULL, seen_count=0, last_verdict=NULL;", tx);
            }

            // The persisted counters are zeroed in the same transaction as the deletes, so the
            // stored counts cannot disagree with the tables after a commit.
            SetStateValue(_connection, tx, "event_count", "0");
            SetStateValue(_connection, tx, "dns_event_count", "0");
            tx.Commit();

            // The in-memory caches are reset only after the commit. If a statement throws earlier,
            // the transaction is disposed without committing and the caches stay as they were.
            SetEventCountCache(0);
            SetDnsEventCountCache(0);
            LoadEventLookupCaches();
            return Task.FromResult(removedEvents + removedDnsEvents + removedPings);
        }
    }

    /// <summary>
    /// Keeps only events whose `flow_state` is 'initiate' (case-insensitive) and whose provider
    /// name is 'security' or contains 'security-auditing'. Every other event is deleted. Because of
    /// the LEFT JOIN, an event with no matching provider row gets an empty name and is therefore
    /// deleted. The method returns the number of rows counted for removal.
    /// </summary>
    public Task<int> PurgeAdvancedFlowHistoryAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            using var tx = _connection.BeginTransaction();
            using var countCommand = _connection.CreateCommand();
            countCommand.Transaction = tx;
            countCommand.CommandText =
                """
SELECT COUNT(1)
FROM events e
LEFT JOIN event_providers p ON p.provider_id = e.provider_id
WHERE LOWER(COALESCE(e.flow_state, '')) <> 'initiate'
   OR NOT (
        LOWER(COALESCE(p.name, '')) = 'security'
        OR LOWER(COALESCE(p.name, '')) LIKE '%security-auditing%'
   );
""";
            // The count query uses the same predicate as the delete below and runs in the same
            // transaction, so `removed` matches the rows the delete removes.
            var removed = Convert.ToInt32(countCommand.ExecuteScalar() ?? 0);

            using var deleteCommand = _connection.CreateCommand();
            deleteCommand.Transaction = tx;
            deleteCommand.CommandText =
                """
DELETE FROM events
WHERE record_id IN (
    SELECT e.record_id
    FROM events e
    LEFT JOIN event_providers p ON p.provider_id = e.provider_id
    WHERE LOWER(COALESCE(e.flow_state, '')) <> 'initiate'
       OR NOT (
            LOWER(COALESCE(p.name, '')) = 'security'
            OR LOWER(COALESCE(p.name, '')) LIKE '%security-auditing%'
       )
);
""";
            deleteCommand.ExecuteNonQuery();
            CleanupNormalizedLookups(tx);

            // The new count is derived from the cached counter and floored at zero. For example, a
            // cache of 100 with 120 removed stores 0, not -20.
            var remaining = Math.Max(0L, Interlocked.Read(ref _eventCountCache) - removed);
            SetStateValue(_connection, tx, "event_count", remaining.ToString());
            tx.Commit();

            // The cache is adjusted only after the commit, and only when rows were actually
            // removed.
            if (removed > 0)
            {
                AdjustEventCountCache(-removed);
            }

            LoadEventLookupCaches();
            return Task.FromResult(removed);
        }
    }

    /// <summary>
    /// Removes the history and app rows for a set of app identities. It returns the number of
    /// events deleted and the number of `apps` rows deleted. Identities are normalized before the
    /// blank filter and the case-insensitive dedupe, so two spellings that normalize to the same
    /// key are processed once.
    /// </summary>
    public Task<(int HistoryDeleted, int AppsDeleted)> DeleteAppsAndHistoryAsync(
        IReadOnlyCollection<string> appIdentities,
        CancellationToken cancellationToken)
    {
        var keys = (appIdentities ?? Array.Empty<string>())
            .Select(AppIdentity.NormalizeForKey)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (keys.Count == 0)
        {
            return Task.FromResult((0, 0));
        }

        lock (_sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var tx = _connection.BeginTransaction();
            // The numeric `app_id` values must be read from `event_apps` before the mapping rows
            // are deleted further down, because events are matched by `app_id` rather than by key.
            using var appIdCommand = _connection.CreateCommand();
            appIdCommand.Transaction = tx;
            var keyInList = BindInListParameters(appIdCommand, "$k", keys);
            appIdCommand.CommandText = $"SELECT app_id FROM event_apps WHERE app_key IN ({keyInList});";

            var appIds = new List<long>();
            using (var reader = appIdCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    var appId = DbNullableLong(reader[0]);
                    // Null and non-positive ids are skipped. When no usable id remains, the event
                    // count and delete are skipped and `removedEvents` stays 0.
                    if (appId.HasValue && appId.Value > 0)
                    {
                        appIds.Add(appId.Value);
                    }
                }
            }

            var removedEvents = 0;
            if (appIds.Count > 0)
            {
                using var removeCountCommand = _connection.CreateCommand();
                removeCountCommand.Transaction = tx;
                var idInList = BindInListParameters(removeCountCommand, "$id", appIds);
                removeCountCommand.CommandText = $"SELECT COUNT(1) FROM events WHERE app_id IN ({idInList});";
                removedEvents = Convert.ToInt32(removeCountCommand.ExecuteScalar() ?? 0);

                using var removeEventsCommand = _connection.CreateCommand();
                removeEventsCommand.Transaction = tx;
                // The id list is bound again on this new command because bound parameters belong
                // to the command they were added to. The same applies to each key list below.
                var idDeleteInList = BindInListParameters(removeEventsCommand, "$id", appIds);
                removeEventsCommand.CommandText = $"DELETE FROM events WHERE app_id IN ({idDeleteInList});";
                removeEventsCommand.ExecuteNonQuery();
            }

            using var removeMappingsCommand = _connection.CreateCommand();
            removeMappingsCommand.Transaction = tx;
            var mappingsInList = BindInListParameters(removeMappingsCommand, "$k", keys);
            removeMappingsCommand.CommandText = $"DELETE FROM event_apps WHERE app_key IN ({mappingsInList});";
            removeMappingsCommand.ExecuteNonQuery();

            using var removeBandwidthCommand = _connection.CreateCommand();
            removeBandwidthCommand.Transaction = tx;
            var bandwidthInList = BindInListParameters(removeBandwidthCommand, "$k", keys);
            removeBandwidthCommand.CommandText = $"DELETE FROM app_bandwidth_usage WHERE app_key IN ({bandwidthInList});";
            removeBandwidthCommand.ExecuteNonQuery();

            using var removeAppsCommand = _connection.CreateCommand();
            removeAppsCommand.Transaction = tx;
            var appsInList = BindInListParameters(removeAppsCommand, "$k", keys);
            removeAppsCommand.CommandText = $"DELETE FROM apps WHERE app_key IN ({appsInList});";
            // Only this statement's row count is reported as `AppsDeleted`. Rows removed from
            // mappings and bandwidth are not counted.
            var removedApps = removeAppsCommand.ExecuteNonQuery();

            using var removeRulesCommand = _connection.CreateCommand();
            removeRulesCommand.Transaction = tx;
            var managedRulesInList = BindInListParameters(removeRulesCommand, "$k", keys);
            var now = DateTimeOffset.UtcNow.ToString("O");
            // Managed rules for the removed apps are soft-deleted rather than removed, which
            // matches the rule methods above.
            removeRulesCommand.CommandText =
                $$"""
UPDATE managed_rules
SET enabled = 0,
    deleted = 1,
    updated_utc = $updatedUtc,
    deleted_utc = $deletedUtc
WHERE deleted = 0
  AND app_key IN ({{managedRulesInList}});
""";
            removeRulesCommand.Parameters.AddWithValue("$updatedUtc", now);
            removeRulesCommand.Parameters.AddWithValue("$deletedUtc", now);
            removeRulesCommand.ExecuteNonQuery();

            CleanupNormalizedLookups(tx);

            // This is the same floored recount as in the purge methods. The state row is written
            // inside the transaction, and the cache is adjusted only after the commit.
            var remainingEvents = Math.Max(0L, Interlocked.Read(ref _eventCountCache) - removedEvents);
            SetStateValue(_connection, tx, "event_count", remainingEvents.ToString());
            tx.Commit();

            if (removedEvents > 0)
            {
                AdjustEventCountCache(-removedEvents);
            }

            LoadEventLookupCaches();
            return Task.FromResult((removedEvents, removedApps));
        }
    }

    /// <summary>
    /// Deletes events, bandwidth buckets and pings older than a cutoff and returns the number of
    /// events removed. `days` is raised to at least 1, so 0 or a negative value purges anything
    /// older than one day. With `days` = 30, the cutoff is the current UTC time minus 30 days.
    /// </summary>
    public Task<int> PurgeOlderThanAsync(int days, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            using var tx = _connection.BeginTransaction();
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;

            // The cutoff is passed as round-trip ("O") text. The `<` comparisons follow time order
            // only where the stored timestamps use this same text format.
            var cutoff = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, days)).UtcDateTime.ToString("O");
            cmd.CommandText = "DELETE FROM events WHERE ts_utc < $cutoff;";
            cmd.Parameters.AddWithValue("$cutoff", cutoff);
            var removed = cmd.ExecuteNonQuery();

            using var bandwidthCmd = _connection.CreateCommand();
            bandwidthCmd.Transaction = tx;
            // The bandwidth and ping deletes reuse the same cutoff. Their row counts are discarded
            // and do not affect the returned value or the event counter.
            bandwidthCmd.CommandText = "DELETE FROM app_bandwidth_usage WHERE bucket_utc < $cutoff;";
            bandwidthCmd.Parameters.AddWithValue("$cutoff", cutoff);
            bandwidthCmd.ExecuteNonQuery();

            using var pingsCmd = _connection.CreateCommand();
            pingsCmd.Transaction = tx;
            pingsCmd.CommandText = "DELETE FROM network_health_pings WHERE ts_utc < $cutoff;";
            pingsCmd.Parameters.AddWithValue("$cutoff", cutoff);
            pingsCmd.ExecuteNonQuery();

            CleanupNormalizedLookups(tx);

            var updatedCount = Math.Max(0L, Interlocked.Read(ref _eventCountCache) - removed);
            SetStateValue(_connection, tx, "event_count", updatedCount.ToString());
            tx.Commit();

            if (removed > 0)
            {
                AdjustEventCountCache(-removed);
            }

            LoadEventLookupCaches();
            return Task.FromResult(removed);
        }
    }

    /// <summary>
    /// Clears DNS history by dropping and rebuilding the tables rather than deleting rows. The
    /// returned count is taken from the cached DNS counter and clamped to `int`, not from a count
    /// query.
    /// </summary>
    public Task<int> ClearDnsHistoryAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var removed = ClampCountToInt(Interlocked.Read(ref _dnsEventCountCache));

            using var tx = _connection.BeginTransaction();
            // `content_filter_hits` is dropped before `dns_events`. Both are rebuilt through
            // `EnsureDnsHistoryTables` in the same transaction, before the commit.
            ExecuteNonQuery("DROP TABLE IF EXISTS content_filter_hits;", tx);
            ExecuteNonQuery("DROP TABLE IF EXISTS dns_events;", tx);
            EnsureDnsHistoryTables(_connection, tx);
            SetStateValue(_connection, tx, "dns_event_count", "0");
            tx.Commit();

            // The DNS counter cache is reset only after the commit succeeds.
            SetDnsEventCountCache(0);
            return Task.FromResult(removed);
        }
    }

    /// <summary>
    /// `Dispose` is idempotent: the `_disposed` flag makes any second call return without touching
    /// the connection again.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _connection.Dispose();
    }
}
