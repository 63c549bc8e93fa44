/*
 * Keeps rule-change undo records and firewall rule records (blocklist rules and port-block rules)
 * in dictionaries that every method here reads or writes only while holding the shared _sync lock.
 * The public blocklist and port-block methods pass straight through to private helpers, and the
 * managed/blocklist helpers take the target dictionary as a parameter so both rule sets share one
 * code path. Undo records follow a lifecycle: created unapplied, then either reserved
 * all-or-nothing or marked applied one by one, with only the newest 100 ids kept. Upserts
 * normalize their input, keep rule names unique per dictionary and revive deleted rows, while
 * queries return sorted lists built inside the lock. The helpers shown here finish their work
 * synchronously and return already-completed tasks.
 */
using GarvaTor.Core.Models;

namespace GarvaTor.Storage.Repositories;

public sealed partial class InMemoryEventRepository : IEventRepository
{
    public Task<int> SetManagedRulesEnabledByNameAsync(IReadOnlyCollection<string> ruleNames, bool enabled, CancellationToken cancellationToken)
    {
        return SetRuleRecordsEnabledByNameAsync(_managedRulesById, ruleNames, enabled, cancellationToken);
    }

    /// <summary>
    /// Returns 0 without storing anything when the trimmed action or payload is blank, so 0 means
    /// "not recorded"; the reserve and mark methods drop ids that are not positive, so passing that
    /// 0 on has no effect.
    /// </summary>
    public Task<long> CreateRuleChangeUndoRecordAsync(string action, string profile, string payloadJson, CancellationToken cancellationToken)
    {
        var normalizedAction = (action ?? string.Empty).Trim();
        var normalizedPayloadJson = (payloadJson ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedAction) || string.IsNullOrWhiteSpace(normalizedPayloadJson))
        {
            return Task.FromResult(0L);
        }

        lock (_sync)
        {
            // The id is read and the counter advanced under the lock, so concurrent creators never
            // receive the same id.
            var undoId = _nextRuleChangeUndoId++;
            _ruleChangeUndoRecordsById[undoId] = new RuleChangeUndoRecord(
                UndoId: undoId,
                CreatedUtc: DateTimeOffset.UtcNow.ToString("O"),
                Action: normalizedAction,
                Profile: NormalizeManagedRuleProfile(profile),
                PayloadJson: normalizedPayloadJson,
                Applied: false,
                ResultMessage: string.Empty,
                AppliedUtc: string.Empty);

            // Keeps only the 100 highest ids, applied or not; e.g. with ids 1..101 present,
            // descending order skips 101..2 and leaves [1] to remove. The list is materialized
            // first because removing keys while enumerating the dictionary would throw.
            var staleIds = _ruleChangeUndoRecordsById.Keys
                .OrderByDescending(x => x)
                .Skip(100)
                .ToList();
            foreach (var staleId in staleIds)
            {
                _ruleChangeUndoRecordsById.Remove(staleId);
            }

            return Task.FromResult(undoId);
        }
    }

    /// <summary>
    /// Returns null both for ids never created and for ids already pruned by the 100-record cap.
    /// </summary>
    public Task<RuleChangeUndoRecord?> GetRuleChangeUndoRecordAsync(long undoId, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            return Task.FromResult(_ruleChangeUndoRecordsById.TryGetValue(undoId, out var record)
                ? record
                : null);
        }
    }

    /// <summary>
    /// All-or-nothing claim: if any requested id is missing, pruned or already applied, nothing
    /// changes and 0 is returned; otherwise every record is marked applied and the distinct count
    /// is returned. Because checking and marking share one lock, two callers racing for the same id
    /// cannot both get a non-zero result.
    /// </summary>
    public Task<int> TryReserveRuleChangeUndoRecordsAsync(
        IReadOnlyCollection<long> undoIds,
        string resultMessage,
        CancellationToken cancellationToken)
    {
        // Null is treated as empty, ids that are not positive are dropped and duplicates removed;
        // e.g. [3, 3, -1, 5] becomes [3, 5], and the result is 2 only if both 3 and 5 exist
        // unapplied.
        var normalizedUndoIds = (undoIds ?? Array.Empty<long>())
            .Where(x => x > 0)
            .Distinct()
            .ToList();
        if (normalizedUndoIds.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            // Records are collected before any write so an early rejection leaves every record
            // untouched.
            var candidates = new List<RuleChangeUndoRecord>(normalizedUndoIds.Count);
            foreach (var undoId in normalizedUndoIds)
            {
                if (!_ruleChangeUndoRecordsById.TryGetValue(undoId, out var record) ||
                    record.Applied)
                {
                    return Task.FromResult(0);
                }

                candidates.Add(record);
            }

            // One timestamp is shared by the whole batch so the reserved records show the same
            // AppliedUtc.
            var appliedUtc = DateTimeOffset.UtcNow.ToString("O");
            foreach (var record in candidates)
            {
                // The with expression builds a new instance that replaces the stored entry under
                // the same key.
                _ruleChangeUndoRecordsById[record.UndoId] = record with
                {
                    Applied = true,
                    AppliedUtc = appliedUtc,
                    ResultMessage = (resultMessage ?? string.Empty).Trim()
                };
            }

            return Task.FromResult(candidates.Count);
        }
    }

    /// <summary>
    /// Unlike the reserve method this is best-effort: unknown or pruned ids are skipped, the rest
    /// are marked, and records already applied are overwritten with the new message and time.
    /// </summary>
    public Task MarkRuleChangeUndoRecordsAppliedAsync(IReadOnlyCollection<long> undoIds, string resultMessage, CancellationToken cancellationToken)
    {
        var normalizedUndoIds = (undoIds ?? Array.Empty<long>())
            .Where(x => x > 0)
            .Distinct()
            .ToList();
        if (normalizedUndoIds.Count == 0)
        {
            return Task.CompletedTask;
        }

        lock (_sync)
        {
            var appliedUtc = DateTimeOffset.UtcNow.ToString("O");
            foreach (var undoId in normalizedUndoIds)
            {
                if (!_ruleChangeUndoRecordsById.TryGetValue(undoId, out var record))
                {
                    continue;
                }

                _ruleChangeUndoRecordsById[undoId] = record with
                {
                    Applied = true,
                    AppliedUtc = appliedUtc,
                    ResultMessage = (resultMessage ?? string.Empty).Trim()
                };
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Blocklist rules go through the same shared helpers as managed rules, differing only in the
    /// dictionary passed in.
    /// </summary>
    public Task UpsertBlocklistRuleAsync(ManagedFirewallRuleRecord rule, CancellationToken cancellationToken)
    {
        return UpsertRuleRecordAsync(_blocklistRulesById, rule, cancellationToken);
    }

    public Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryBlocklistRulesAsync(bool includeDeleted, CancellationToken cancellationToken)
    {
        return QueryRuleRecordsAsync(_blocklistRulesById, includeDeleted, cancellationToken);
    }

    public Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryBlocklistRulesForAppsAsync(
        IReadOnlyCollection<string> appIdentities,
        bool includeDeleted,
        CancellationToken cancellationToken)
    {
        return QueryRuleRecordsForAppsAsync(_blocklistRulesById, appIdentities, includeDeleted, cancellationToken);
    }

    public Task<int> MarkBlocklistRulesDeletedByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
    {
        return MarkRuleRecordsDeletedByNameAsync(_blocklistRulesById, ruleNames, cancellationToken);
    }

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
    /// A null rule, or one whose id, name, app identity or app key is blank after normalization, is
    /// ignored without error.
    /// </summary>
    private Task UpsertRuleRecordAsync(Dictionary<string, ManagedFirewallRuleRecord> target, ManagedFirewallRuleRecord? rule, CancellationToken cancellationToken)
    {
        if (rule is null)
        {
            return Task.CompletedTask;
        }

        lock (_sync)
        {
            // Ids are trimmed and lowercased before use as keys, so "R1" and " r1 " address the
            // same entry.
            var ruleId = (rule.RuleId ?? string.Empty).Trim().ToLowerInvariant();
            var ruleName = (rule.RuleName ?? string.Empty).Trim();
            var appIdentity = AppIdentity.NormalizeForStorage(rule.AppIdentity);
            // When AppKey is blank the key is derived from the normalized app identity, which is
            // what the per-app queries match on.
            var appKey = AppIdentity.NormalizeForKey(string.IsNullOrWhiteSpace(rule.AppKey) ? appIdentity : rule.AppKey);
            if (string.IsNullOrWhiteSpace(ruleId) ||
                string.IsNullOrWhiteSpace(ruleName) ||
                string.IsNullOrWhiteSpace(appIdentity) ||
                string.IsNullOrWhiteSpace(appKey))
            {
                return Task.CompletedTask;
            }

            var now = DateTimeOffset.UtcNow.ToString("O");
            // Timestamps supplied by the caller are kept as given; only blank ones are filled with
            // the current UTC time, so UpdatedUtc is not refreshed automatically.
            var createdUtc = string.IsNullOrWhiteSpace(rule.CreatedUtc) ? now : rule.CreatedUtc;
            var updatedUtc = string.IsNullOrWhiteSpace(rule.UpdatedUtc) ? now : rule.UpdatedUtc;
            // Rule names stay unique within the dictionary, ignoring case: e.g. with "r1" named
            // "Block X" stored, upserting id "r2" named "block x" removes "r1" and stores "r2".
            // FirstOrDefault yields a pair with a null key when nothing matches, which the blank
            // check below handles.
            var existingByName = target.FirstOrDefault(x => x.Value.RuleName.Equals(ruleName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(existingByName.Key) &&
                !existingByName.Key.Equals(ruleId, StringComparison.OrdinalIgnoreCase))
            {
                target.Remove(existingByName.Key);
            }

            // An upsert always clears Deleted and DeletedUtc. Saving a rule that was marked deleted
            // brings it back.
            target[ruleId] = new ManagedFirewallRuleRecord(
                RuleId: ruleId,
                RuleName: ruleName,
                AppIdentity: appIdentity,
                AppKey: appKey,
                Action: NormalizeManagedRuleAction(rule.Action),
                Direction: NormalizeManagedRuleDirection(rule.Direction),
                Protocol: NormalizeManagedRuleProtocol(rule.Protocol),
                Scope: NormalizeManagedRuleScope(rule.Scope),
                Ports: NormalizeManagedRuleScope(rule.Ports),
                Profile: NormalizeManagedRuleProfile(rule.Profile),
                Enabled: rule.Enabled,
                Deleted: false,
                CreatedUtc: createdUtc,
                UpdatedUtc: updatedUtc,
                DeletedUtc: string.Empty);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Port-block variant of the upsert: only the id and name are required, and the same
    /// name-uniqueness and timestamp rules apply to _portBlockRulesById.
    /// </summary>
    private Task UpsertPortBlockRuleRecordAsync(PortBlockRuleRecord? rule, CancellationToken cancellationToken)
    {
        if (rule is null)
        {
            return Task.CompletedTask;
        }

        lock (_sync)
        {
            var ruleId = (rule.RuleId ?? string.Empty).Trim().ToLowerInvariant();
            var ruleName = (rule.RuleName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(ruleId) || string.IsNullOrWhiteSpace(ruleName))
            {
                return Task.CompletedTask;
            }

            var now = DateTimeOffset.UtcNow.ToString("O");
            var createdUtc = string.IsNullOrWhiteSpace(rule.CreatedUtc) ? now : rule.CreatedUtc;
            var updatedUtc = string.IsNullOrWhiteSpace(rule.UpdatedUtc) ? now : rule.UpdatedUtc;
            var existingByName = _portBlockRulesById.FirstOrDefault(x => x.Value.RuleName.Equals(ruleName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(existingByName.Key) &&
                !existingByName.Key.Equals(ruleId, StringComparison.OrdinalIgnoreCase))
            {
                _portBlockRulesById.Remove(existingByName.Key);
            }

            // As with managed rules, an upsert clears the deleted flag and its time.
            _portBlockRulesById[ruleId] = new PortBlockRuleRecord(
                RuleId: ruleId,
                RuleName: ruleName,
                Name: NormalizePortBlockName(rule.Name),
                Direction: NormalizeManagedRuleDirection(rule.Direction),
                Protocol: NormalizeManagedRuleProtocol(rule.Protocol),
                LocalScope: NormalizeManagedRuleScope(rule.LocalScope),
                RemoteScope: NormalizeManagedRuleScope(rule.RemoteScope),
                LocalPorts: NormalizeManagedRuleScope(rule.LocalPorts),
                RemotePorts: NormalizeManagedRuleScope(rule.RemotePorts),
                Profile: NormalizeManagedRuleProfile(rule.Profile),
                Enabled: rule.Enabled,
                Deleted: false,
                CreatedUtc: createdUtc,
                UpdatedUtc: updatedUtc,
                DeletedUtc: string.Empty);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Deleted rows are left out unless includeDeleted is set; rows are sorted case-insensitively
    /// by app identity, action, direction, protocol, ports and then rule name. The list is built
    /// inside the lock so enumeration never overlaps a write.
    /// </summary>
    private Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryRuleRecordsAsync(Dictionary<string, ManagedFirewallRuleRecord> source, bool includeDeleted, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var rows = source.Values
                .Where(x => includeDeleted || !x.Deleted)
                .OrderBy(x => x.AppIdentity, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Action, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Direction, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Protocol, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Ports, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.RuleName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return Task.FromResult((IReadOnlyList<ManagedFirewallRuleRecord>)rows);
        }
    }

    /// <summary>
    /// OrderByDescending on the bool puts enabled rules before disabled ones, then sorts by name,
    /// direction, protocol and rule name.
    /// </summary>
    private Task<IReadOnlyList<PortBlockRuleRecord>> QueryPortBlockRuleRecordsAsync(bool includeDeleted, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var rows = _portBlockRulesById.Values
                .Where(x => includeDeleted || !x.Deleted)
                .OrderByDescending(x => x.Enabled)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Direction, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Protocol, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.RuleName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return Task.FromResult((IReadOnlyList<PortBlockRuleRecord>)rows);
        }
    }

    private Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryRuleRecordsForAppsAsync(
        Dictionary<string, ManagedFirewallRuleRecord> source,
        IReadOnlyCollection<string> appIdentities,
        bool includeDeleted,
        CancellationToken cancellationToken)
    {
        // Requested identities are normalized to the same key form stored in AppKey; if none
        // survive, an empty list is returned without taking the lock. The case-insensitive set
        // gives fast membership checks for each stored row.
        var appKeys = (appIdentities ?? Array.Empty<string>())
            .Select(AppIdentity.NormalizeForKey)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (appKeys.Count == 0)
        {
            return Task.FromResult((IReadOnlyList<ManagedFirewallRuleRecord>)Array.Empty<ManagedFirewallRuleRecord>());
        }

        lock (_sync)
        {
            var rows = source.Values
                .Where(x => appKeys.Contains(x.AppKey))
                .Where(x => includeDeleted || !x.Deleted)
                .OrderBy(x => x.AppIdentity, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Action, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Direction, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Protocol, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Ports, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.RuleName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return Task.FromResult((IReadOnlyList<ManagedFirewallRuleRecord>)rows);
        }
    }

    /// <summary>
    /// Single-app variant: an identity that normalizes to a blank key yields an empty list. Sorting
    /// starts at Action because every row already shares one app key.
    /// </summary>
    private Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryRuleRecordsForAppAsync(
        Dictionary<string, ManagedFirewallRuleRecord> source,
        string appIdentity,
        bool includeDeleted,
        CancellationToken cancellationToken)
    {
        var appKey = AppIdentity.NormalizeForKey(appIdentity);
        if (string.IsNullOrWhiteSpace(appKey))
        {
            return Task.FromResult((IReadOnlyList<ManagedFirewallRuleRecord>)Array.Empty<ManagedFirewallRuleRecord>());
        }

        lock (_sync)
        {
            var rows = source.Values
                .Where(x => x.AppKey.Equals(appKey, StringComparison.OrdinalIgnoreCase))
                .Where(x => includeDeleted || !x.Deleted)
                .OrderBy(x => x.Action, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Direction, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Protocol, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Ports, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.RuleName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return Task.FromResult((IReadOnlyList<ManagedFirewallRuleRecord>)rows);
        }
    }
}
