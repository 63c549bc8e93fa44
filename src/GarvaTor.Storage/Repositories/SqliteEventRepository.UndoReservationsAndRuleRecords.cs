/*
 * Stores and reads rule-change undo markers, managed blocklist firewall rules and port-block rules
 * in SQLite. Writes take the shared _sync lock and run inside a transaction on the long-lived
 * _connection. Reads open a separate connection through OpenReadConnection and take no lock.
 * Public methods are thin wrappers that hand a table name or record to private helpers. Those
 * helpers normalise input, skip records missing required keys without error, and upsert by trying
 * an UPDATE first and inserting only when no row matched. Each method works synchronously and
 * returns an already completed task, so cancellation and database errors are thrown directly from
 * the call.
 */
using GarvaTor.Core;
using GarvaTor.Core.Models;
using Microsoft.Data.Sqlite;
using System.Data;

namespace GarvaTor.Storage.Repositories;

public sealed partial class SqliteEventRepository : IEventRepository, IDisposable
{
    /// <summary>
    /// Marks a batch of undo records as applied on an all-or-nothing basis: unless every requested
    /// id exists and is still unapplied, nothing is changed.
    /// </summary>
    public Task MarkRuleChangeUndoRecordsAppliedAsync(
        IReadOnlyCollection<long> undoIds,
        string resultMessage,
        CancellationToken cancellationToken)
    {
        // Ids of zero or below are dropped and duplicates collapsed, so the later count check is
        // against distinct positive ids; e.g. {7, 7, 0, 9} becomes [7, 9] and needs a count of 2.
        List<long> ids = (undoIds ?? Array.Empty<long>())
            .Where(static x => x > 0)
            .Distinct()
            .ToList();
        // With nothing left to mark, return without taking the lock or touching the database.
        if (ids.Count == 0)
        {
            return Task.CompletedTask;
        }

        // _sync serialises writes on the shared _connection, so the count check and the update
        // cannot interleave with another writer in this process that takes the same lock.
        lock (_sync)
        {
            // Cancellation is checked once, after the lock is acquired; once the transaction
            // starts, the statements run to completion.
            cancellationToken.ThrowIfCancellationRequested();
            // One round-trip ("O") timestamp is taken up front, so every row marked in this call
            // gets the same applied_utc.
            string nowUtc = DateTimeOffset.UtcNow.ToString("O");
            using SqliteTransaction tx = _connection.BeginTransaction();
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            // The returned placeholder text is spliced into the IN clause, while the ids
            // themselves go onto cmd as parameters rather than into the SQL text.
            string placeholders = BindInListParameters(cmd, "$c", ids);
            cmd.CommandText =
                $"""
                SELECT COUNT(*)
                FROM {RuleChangeUndoTableName}
                WHERE undo_id IN ({placeholders})
                  AND applied = 0;
                """;
            int currentCount = Convert.ToInt32(cmd.ExecuteScalar());
            // Counting only rows with applied = 0 means a missing or already-applied id lowers the
            // count; with ids [7, 9] and 9 already applied the count is 1, so the batch is
            // refused.
            if (currentCount != ids.Count)
            {
                // Nothing has been written yet; the explicit rollback just ends the transaction
                // before the early return.
                tx.Rollback();
                return Task.FromResult(currentCount);
            }

            using SqliteCommand update = _connection.CreateCommand();
            update.Transaction = tx;
            // The update is a separate command with its own parameter collection, so the ids are
            // bound again under another prefix.
            string updatePlaceholders = BindInListParameters(update, "$u", ids);
            update.CommandText =
                $"""
                UPDATE {RuleChangeUndoTableName}
                SET applied = 1,
                    applied_utc = $appliedUtc,
                    result_message = $resultMessage
                WHERE undo_id IN ({updatePlaceholders});
                """;
            update.Parameters.AddWithValue("$appliedUtc", nowUtc);
            // A null message is stored as an empty string, and surrounding whitespace is trimmed.
            update.Parameters.AddWithValue("$resultMessage", (resultMessage ?? string.Empty).Trim());
            update.ExecuteNonQuery();
            // Committing here makes the count check and the update one atomic step for other
            // writers.
            tx.Commit();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Reserves undo records by flipping them to applied, using the same all-or-nothing count check
    /// as the mark method, and returns the number of rows this call changed. A result equal to the
    /// number of distinct positive ids means the reservation succeeded. A smaller result is the
    /// count of ids still unapplied, and nothing was written. Empty or non-positive input returns
    /// 0.
    /// </summary>
    public Task<int> TryReserveRuleChangeUndoRecordsAsync(
        IReadOnlyCollection<long> undoIds,
        string resultMessage,
        CancellationToken cancellationToken)
    {
        List<long> ids = (undoIds ?? Array.Empty<long>())
            .Where(static x => x > 0)
            .Distinct()
            .ToList();
        if (ids.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string nowUtc = DateTimeOffset.UtcNow.ToString("O");
            using SqliteTransaction tx = _connection.BeginTransaction();

            using SqliteCommand countCmd = _connection.CreateCommand();
            countCmd.Transaction = tx;
            // Same count check as the mark method: a missing or already-applied id leaves the
            // count below ids.Count and refuses the whole batch.
            string placeholders = BindInListParameters(countCmd, "$c", ids);
            countCmd.CommandText =
                $"""
                SELECT COUNT(*)
                FROM {RuleChangeUndoTableName}
                WHERE undo_id IN ({placeholders})
                  AND applied = 0;
                """;
            int unappliedCount = Convert.ToInt32(countCmd.ExecuteScalar());
            if (unappliedCount != ids.Count)
            {
                // Returning the smaller count tells the caller how many of its ids were still
                // free, while the rollback ensures none were taken.
                tx.Rollback();
                return Task.FromResult(unappliedCount);
            }

            using SqliteCommand update = _connection.CreateCommand();
            update.Transaction = tx;
            string updateInList = BindInListParameters(update, "$u", ids);
            update.CommandText =
                $"""
                UPDATE {RuleChangeUndoTableName}
                SET applied = 1,
                    applied_utc = $appliedUtc,
                    result_message = $resultMessage
                WHERE undo_id IN ({updateInList})
                  AND applied = 0;
                """;
            update.Parameters.AddWithValue("$appliedUtc", nowUtc);
            update.Parameters.AddWithValue("$resultMessage", (resultMessage ?? string.Empty).Trim());
            // The extra applied = 0 guard in the UPDATE means affected counts only rows still
            // unapplied, so after a passing check it equals ids.Count.
            int affected = update.ExecuteNonQuery();
            tx.Commit();
            return Task.FromResult(affected);
        }
    }

    /// <summary>
    /// Blocklist rules reuse the generic managed-firewall helpers; only the table name passed in
    /// differs.
    /// </summary>
    public Task UpsertBlocklistRuleAsync(ManagedFirewallRuleRecord rule, CancellationToken cancellationToken)
    {
        return UpsertFirewallRuleAsync(BlocklistRulesTableName, rule, cancellationToken);
    }

    public Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryBlocklistRulesAsync(bool includeDeleted, CancellationToken cancellationToken)
    {
        return QueryFirewallRulesAsync(BlocklistRulesTableName, includeDeleted, cancellationToken);
    }

    public Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryBlocklistRulesForAppsAsync(
        IReadOnlyCollection<string> appIdentities,
        bool includeDeleted,
        CancellationToken cancellationToken)
    {
        return QueryFirewallRulesForAppsAsync(BlocklistRulesTableName, appIdentities, includeDeleted, cancellationToken);
    }

    /// <summary>
    /// Soft-deletion by name is delegated to the shared helper for the blocklist table, and its int
    /// result is passed straight back.
    /// </summary>
    public Task<int> MarkBlocklistRulesDeletedByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
    {
        return MarkFirewallRulesDeletedByNameAsync(BlocklistRulesTableName, ruleNames, cancellationToken);
    }

    /// <summary>
    /// Port-block rules have their own column layout, so these wrappers forward to dedicated
    /// port-block helpers instead of the table-name-driven ones.
    /// </summary>
    public Task UpsertPortBlockRuleAsync(PortBlockRuleRecord rule, CancellationToken cancellationToken)
    {
        return UpsertPortBlockRuleRecordAsync(rule, cancellationToken);
    }

    public Task<IReadOnlyList<PortBlockRuleRecord>> QueryPortBlockRulesAsync(bool includeDeleted, CancellationToken cancellationToken)
    {
        return QueryPortBlockRuleRecordsAsync(includeDeleted, cancellationToken);
    }

    public Task<int> MarkPortBlockRulesDeletedByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
    {
        return MarkPortBlockRuleRecordsDeletedByNameAsync(ruleNames, cancellationToken);
    }

    public Task<int> SetPortBlockRulesEnabledByNameAsync(IReadOnlyCollection<string> ruleNames, bool enabled, CancellationToken cancellationToken)
    {
        return SetPortBlockRuleRecordsEnabledByNameAsync(ruleNames, enabled, cancellationToken);
    }

    /// <summary>
    /// Upserts one managed firewall rule into the given table. The table name is interpolated into
    /// the SQL text, while all values are bound as parameters. A null rule is skipped without
    /// error, and so is one whose id, name, app identity or app key normalises to blank.
    /// </summary>
    private Task UpsertFirewallRuleAsync(string tableName, ManagedFirewallRuleRecord? rule, CancellationToken cancellationToken)
    {
        if (rule is null)
        {
            return Task.CompletedTask;
        }

        lock (_sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rule ids are trimmed and lower-cased, so " ABC " and "abc" address the same row;
            // names are only trimmed and keep their case.
            string ruleId = (rule.RuleId ?? string.Empty).Trim().ToLowerInvariant();
            string ruleName = (rule.RuleName ?? string.Empty).Trim();
            string appIdentity = AppIdentity.NormalizeForStorage(rule.AppIdentity);
            // An explicit AppKey wins; otherwise the key is derived from the already normalised
            // identity rather than the raw one.
            string appKey = !string.IsNullOrWhiteSpace(rule.AppKey)
                ? AppIdentity.NormalizeForKey(rule.AppKey)
                : AppIdentity.NormalizeForKey(appIdentity);
            if (string.IsNullOrWhiteSpace(ruleId) ||
                string.IsNullOrWhiteSpace(ruleName) ||
                string.IsNullOrWhiteSpace(appIdentity) ||
                string.IsNullOrWhiteSpace(appKey))
            {
                return Task.CompletedTask;
            }

            string nowUtc = DateTimeOffset.UtcNow.ToString("O");
            // Caller-supplied timestamps are kept as given, and only blank ones fall back to now.
            // createdUtc is used only by the insert, so an existing row keeps its original
            // created_utc.
            string createdUtc = string.IsNullOrWhiteSpace(rule.CreatedUtc) ? nowUtc : rule.CreatedUtc;
            string updatedUtc = string.IsNullOrWhiteSpace(rule.UpdatedUtc) ? nowUtc : rule.UpdatedUtc;

            using SqliteTransaction tx = _connection.BeginTransaction();
            using SqliteCommand update = _connection.CreateCommand();
            update.Transaction = tx;
            // The UPDATE matches on either id or name, so a rule saved again with a new id but the
            // same name, or the reverse, rewrites the existing row. It also clears deleted and
            // deleted_utc, so upserting a soft-deleted rule revives it.
            update.CommandText =
                $"""
                UPDATE {tableName}
                SET rule_id = $ruleId,
                    rule_name = $ruleName,
                    app_identity = $appIdentity,
                    app_key = $appKey,
                    action = $action,
                    direction = $direction,
                    protocol = $protocol,
                    scope = $scope,
                    ports = $ports,
                    profile = $profile,
                    enabled = $enabled,
                    deleted = 0,
                    deleted_utc = '',
                    updated_utc = $updatedUtc
                WHERE rule_id = $ruleId
                   OR rule_name = $ruleName;
                """;
            update.Parameters.AddWithValue("$ruleId", ruleId);
            update.Parameters.AddWithValue("$ruleName", ruleName);
            update.Parameters.AddWithValue("$appIdentity", appIdentity);
            update.Parameters.AddWithValue("$appKey", appKey);
            update.Parameters.AddWithValue("$action", NormalizeManagedRuleAction(rule.Action));
            update.Parameters.AddWithValue("$direction", NormalizeManagedRuleDirection(rule.Direction));
            update.Parameters.AddWithValue("$protocol", NormalizeManagedRuleProtocol(rule.Protocol));
            update.Parameters.AddWithValue("$scope", NormalizeManagedRuleScope(rule.Scope));
            update.Parameters.AddWithValue("$ports", NormalizeManagedRuleScope(rule.Ports));
            update.Parameters.AddWithValue("$profile", NormalizeManagedRuleProfile(rule.Profile));
            // Only an explicit false stores 0; any other value is stored as enabled.
            update.Parameters.AddWithValue("$enabled", rule.Enabled == false ? 0 : 1);
            update.Parameters.AddWithValue("$updatedUtc", updatedUtc);

            int rowsAffected = update.ExecuteNonQuery();
            // No row matched the id or the name, so the rule is inserted in the same transaction;
            // the insert is a separate command and binds its own copy of each parameter.
            if (rowsAffected == 0)
            {
                using SqliteCommand insert = _connection.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText =
                    $"""
                    INSERT INTO {tableName}(
                        rule_id, rule_name, app_identity, app_key, action, direction, protocol, scope, ports, profile,
                        enabled, deleted, created_utc, updated_utc, deleted_utc
                    ) VALUES(
                        $ruleId, $ruleName, $appIdentity, $appKey, $action, $direction, $protocol, $scope, $ports, $profile,
                        $enabled, 0, $createdUtc, $updatedUtc, ''
                    );
                    """;
                insert.Parameters.AddWithValue("$ruleId", ruleId);
                insert.Parameters.AddWithValue("$ruleName", ruleName);
                insert.Parameters.AddWithValue("$appIdentity", appIdentity);
                insert.Parameters.AddWithValue("$appKey", appKey);
                insert.Parameters.AddWithValue("$action", NormalizeManagedRuleAction(rule.Action));
                insert.Parameters.AddWithValue("$direction", NormalizeManagedRuleDirection(rule.Direction));
                insert.Parameters.AddWithValue("$protocol", NormalizeManagedRuleProtocol(rule.Protocol));
                insert.Parameters.AddWithValue("$scope", NormalizeManagedRuleScope(rule.Scope));
                insert.Parameters.AddWithValue("$ports", NormalizeManagedRuleScope(rule.Ports));
                insert.Parameters.AddWithValue("$profile", NormalizeManagedRuleProfile(rule.Profile));
                insert.Parameters.AddWithValue("$enabled", rule.Enabled == false ? 0 : 1);
                insert.Parameters.AddWithValue("$createdUtc", createdUtc);
                insert.Parameters.AddWithValue("$updatedUtc", updatedUtc);
                insert.ExecuteNonQuery();
            }

            // One commit covers the update and any insert; if either throws, the transaction is
            // disposed uncommitted and the table is left unchanged.
            tx.Commit();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Port-block counterpart of the firewall upsert, always writing to port_block_rules. It needs
    /// only a non-blank id and name; every other field is normalised and stored whatever it holds.
    /// </summary>
    private Task UpsertPortBlockRuleRecordAsync(PortBlockRuleRecord? rule, CancellationToken cancellationToken)
    {
        if (rule is null)
        {
            return Task.CompletedTask;
        }

        lock (_sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string ruleId = (rule.RuleId ?? string.Empty).Trim().ToLowerInvariant();
            string ruleName = (rule.RuleName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(ruleId) || string.IsNullOrWhiteSpace(ruleName))
            {
                return Task.CompletedTask;
            }

            string nowUtc = DateTimeOffset.UtcNow.ToString("O");
            string createdUtc = string.IsNullOrWhiteSpace(rule.CreatedUtc) ? nowUtc : rule.CreatedUtc;
            string updatedUtc = string.IsNullOrWhiteSpace(rule.UpdatedUtc) ? nowUtc : rule.UpdatedUtc;

            using SqliteTransaction tx = _connection.BeginTransaction();
            using SqliteCommand update = _connection.CreateCommand();
            update.Transaction = tx;
            // Same match-by-id-or-name and revive-on-upsert behaviour as the firewall upsert,
            // applied to the port-block columns.
            update.CommandText =
                $"""
                UPDATE port_block_rules
                SET rule_id = $ruleId,
                    rule_name = $ruleName,
                    name = $name,
                    direction = $direction,
                    protocol = $protocol,
                    local_scope = $localScope,
                    remote_scope = $remoteScope,
                    local_ports = $localPorts,
                    remote_ports = $remotePorts,
                    profile = $profile,
                    enabled = $enabled,
                    deleted = 0,
                    deleted_utc = '',
                    updated_utc = $updatedUtc
                WHERE rule_id = $ruleId
                   OR rule_name = $ruleName;
                """;
            update.Parameters.AddWithValue("$ruleId", ruleId);
            update.Parameters.AddWithValue("$ruleName", ruleName);
            update.Parameters.AddWithValue("$name", NormalizePortBlockName(rule.Name));
            update.Parameters.AddWithValue("$direction", NormalizeManagedRuleDirection(rule.Direction));
            update.Parameters.AddWithValue("$protocol", NormalizeManagedRuleProtocol(rule.Protocol));
            update.Parameters.AddWithValue("$localScope", NormalizeManagedRuleScope(rule.LocalScope));
            update.Parameters.AddWithValue("$remoteScope", NormalizeManagedRuleScope(rule.RemoteScope));
            update.Parameters.AddWithValue("$localPorts", NormalizeManagedRuleScope(rule.LocalPorts));
            update.Parameters.AddWithValue("$remotePorts", NormalizeManagedRuleScope(rule.RemotePorts));
            update.Parameters.AddWithValue("$profile", NormalizeManagedRuleProfile(rule.Profile));
            update.Parameters.AddWithValue("$enabled", rule.Enabled == false ? 0 : 1);
            update.Parameters.AddWithValue("$updatedUtc", updatedUtc);

            int rowsAffected = update.ExecuteNonQuery();
            // Insert only when nothing matched; created_utc is written here and never by the
            // update.
            if (rowsAffected == 0)
            {
                using SqliteCommand insert = _connection.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText =
                    """
                    INSERT INTO port_block_rules(
                        rule_id, rule_name, name, direction, protocol, local_scope, remote_scope, local_ports, remote_ports, profile,
                        enabled, deleted, created_utc, updated_utc, deleted_utc
                    ) VALUES(
                        $ruleId, $ruleName, $name, $direction, $protocol, $localScope, $remoteScope, $localPorts, $remotePorts, $profile,
                        $enabled, 0, $createdUtc, $updatedUtc, ''
                    );
                    """;
                insert.Parameters.AddWithValue("$ruleId", ruleId);
                insert.Parameters.AddWithValue("$ruleName", ruleName);
                insert.Parameters.AddWithValue("$name", NormalizePortBlockName(rule.Name));
                insert.Parameters.AddWithValue("$direction", NormalizeManagedRuleDirection(rule.Direction));
                insert.Parameters.AddWithValue("$protocol", NormalizeManagedRuleProtocol(rule.Protocol));
                insert.Parameters.AddWithValue("$localScope", NormalizeManagedRuleScope(rule.LocalScope));
                insert.Parameters.AddWithValue("$remoteScope", NormalizeManagedRuleScope(rule.RemoteScope));
                insert.Parameters.AddWithValue("$localPorts", NormalizeManagedRuleScope(rule.LocalPorts));
                insert.Parameters.AddWithValue("$remotePorts", NormalizeManagedRuleScope(rule.RemotePorts));
                insert.Parameters.AddWithValue("$profile", NormalizeManagedRuleProfile(rule.Profile));
                insert.Parameters.AddWithValue("$enabled", rule.Enabled == false ? 0 : 1);
                insert.Parameters.AddWithValue("$createdUtc", createdUtc);
                insert.Parameters.AddWithValue("$updatedUtc", updatedUtc);
                insert.ExecuteNonQuery();
            }

            tx.Commit();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Reads every rule in the given table, or only live ones when includeDeleted is false. It
    /// opens its own read connection and does not take _sync, so it does not wait for a write
    /// holding the lock.
    /// </summary>
    private Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryFirewallRulesAsync(
        string tableName,
        bool includeDeleted,
        CancellationToken cancellationToken)
    {
        using SqliteConnection connection = OpenReadConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Sorting on LOWER(...) makes the order case-insensitive, grouping rules by app identity,
        // then action, direction, protocol, ports and name.
        command.CommandText =
            $"""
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
            FROM {tableName}
            WHERE ($includeDeleted = 1 OR deleted = 0)
            ORDER BY LOWER(app_identity) ASC,
                     LOWER(action) ASC,
                     LOWER(direction) ASC,
                     LOWER(protocol) ASC,
                     LOWER(ports) ASC,
                     LOWER(rule_name) ASC;
            """;
        // The flag is bound as 1 or 0 so one WHERE clause covers both modes: with 1 every row
        // passes, with 0 only rows whose deleted is 0.
        command.Parameters.AddWithValue("$includeDeleted", includeDeleted ? 1 : 0);

        var rules = new List<ManagedFirewallRuleRecord>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Cancellation is checked before each row is mapped, so a large read can stop midway,
            // and the partial list is lost with the exception.
            cancellationToken.ThrowIfCancellationRequested();
            rules.Add(ReadManagedRuleRecord(reader));
        }

        return Task.FromResult<IReadOnlyList<ManagedFirewallRuleRecord>>(rules);
    }

    /// <summary>
    /// Reads rules whose stored app_key equals the key form of any of the given app identities,
    /// across the given table.
    /// </summary>
    private Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryFirewallRulesForAppsAsync(
        string tableName,
        IReadOnlyCollection<string> appIdentities,
        bool includeDeleted,
        CancellationToken cancellationToken)
    {
        // Each identity is converted to its key form, blanks are dropped and duplicates removed
        // ignoring case, so keys differing only in case bind a single parameter.
        List<string> appKeys = (appIdentities ?? Array.Empty<string>())
            .Select(AppIdentity.NormalizeForKey)
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no usable key the method returns an empty array without opening a connection.
        if (appKeys.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<ManagedFirewallRuleRecord>>(Array.Empty<ManagedFirewallRuleRecord>());
        }

        using SqliteConnection connection = OpenReadConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Keys are bound as parameters on this command, and the returned placeholders fill the IN
        // list.
        string inList = BindInListParameters(command, "$appKey", appKeys);
        command.CommandText =
            $"""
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
            FROM {tableName}
            WHERE app_key IN ({inList})
              AND ($includeDeleted = 1 OR deleted = 0)
            ORDER BY LOWER(app_identity) ASC,
                     LOWER(action) ASC,
                     LOWER(direction) ASC,
                     LOWER(protocol) ASC,
                     LOWER(ports) ASC,
                     LOWER(rule_name) ASC;
            """;
        command.Parameters.AddWithValue("$includeDeleted", includeDeleted ? 1 : 0);

        var rules = new List<ManagedFirewallRuleRecord>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            rules.Add(ReadManagedRuleRecord(reader));
        }

        return Task.FromResult<IReadOnlyList<ManagedFirewallRuleRecord>>(rules);
    }

    /// <summary>
    /// Single-app variant: it matches one normalised key by equality. Ordering leaves out
    /// app_identity because the rows are already filtered to that one key.
    /// </summary>
    private Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryFirewallRulesForAppAsync(
        string tableName,
        string? appIdentity,
        bool includeDeleted,
        CancellationToken cancellationToken)
    {
        string normalizedAppKey = AppIdentity.NormalizeForKey(appIdentity);
        // A blank key means no app was named, so an empty result is returned without querying.
        if (string.IsNullOrWhiteSpace(normalizedAppKey))
        {
            return Task.FromResult<IReadOnlyList<ManagedFirewallRuleRecord>>(Array.Empty<ManagedFirewallRuleRecord>());
        }

        using SqliteConnection connection = OpenReadConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            $"""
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
            FROM {tableName}
            WHERE app_key = $appKey
              AND ($includeDeleted = 1 OR deleted = 0)
            ORDER BY LOWER(action) ASC,
                     LOWER(direction) ASC,
                     LOWER(protocol) ASC,
                     LOWER(ports) ASC,
                     LOWER(rule_name) ASC;
            """;
        command.Parameters.AddWithValue("$appKey", normalizedAppKey);
        command.Parameters.AddWithValue("$includeDeleted", includeDeleted ? 1 : 0);

        var rules = new List<ManagedFirewallRuleRecord>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            rules.Add(ReadManagedRuleRecord(reader));
        }

        return Task.FromResult<IReadOnlyList<ManagedFirewallRuleRecord>>(rules);
    }

    /// <summary>
    /// Reads port-block rules on a separate read connection, using the same includeDeleted switch
    /// and per-row cancellation check as the firewall queries.
    /// </summary>
    private Task<IReadOnlyList<PortBlockRuleRecord>> QueryPortBlockRuleRecordsAsync(
        bool includeDeleted,
        CancellationToken cancellationToken)
    {
        using SqliteConnection connection = OpenReadConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Enabled rules (1) sort ahead of disabled ones (0), then case-insensitively by display
        // name, direction, protocol and rule name.
        command.CommandText =
            """
            SELECT rule_id,
                   rule_name,
                   name,
                   direction,
                   protocol,
                   local_scope,
                   remote_scope,
                   local_ports,
                   remote_ports,
                   profile,
                   enabled,
                   deleted,
                   created_utc,
                   updated_utc,
                   deleted_utc
            FROM port_block_rules
            WHERE ($includeDeleted = 1 OR deleted = 0)
            ORDER BY enabled DESC,
                     LOWER(name) ASC,
                     LOWER(direction) ASC,
                     LOWER(protocol) ASC,
                     LOWER(rule_name) ASC;
            """;
        // Bound as 1 or 0, so with 1 deleted rules are included and with 0 only rows whose deleted
        // is 0 are returned.
        command.Parameters.AddWithValue("$includeDeleted", includeDeleted ? 1 : 0);

        var rules = new List<PortBlockRuleRecord>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            rules.Add(ReadPortBlockRuleRecord(reader));
        }

        return Task.FromResult<IReadOnlyList<PortBlockRuleRecord>>(rules);
    }
}
