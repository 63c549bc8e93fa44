/*
 * Keeps network health targets, their ping history, per-app traffic summaries, per-app prompt
 * preferences and managed firewall rules in in-memory collections. Every method body here that
 * reads or changes those collections does so while holding the shared _sync lock, and it returns a
 * task that has already completed. Pings point at targets through TargetId. Deleting a target
 * removes its pings, and pings for unknown targets are skipped on insert. App summaries link
 * events to bandwidth buckets through the key from AppIdentity.NormalizeForKey, and prompt
 * preferences use the same key. The managed-rule methods pass _managedRulesById and their
 * arguments on to generic rule-record helpers.
 */
using GarvaTor.Core.Models;

namespace GarvaTor.Storage.Repositories;

/// <summary>
/// In-memory storage for flattened event records and queryable summaries.
/// </summary>
public sealed partial class InMemoryEventRepository : IEventRepository
{
    /// <summary>
    /// Enabled targets come first, because descending order on a bool puts true before false.
    /// Within each group the order is by label, then by IP address, both case-insensitive. When
    /// enabledOnly is false, disabled targets are included rather than filtered out.
    /// </summary>
    public Task<IReadOnlyList<NetworkHealthTargetRecord>> QueryNetworkHealthTargetsAsync(bool enabledOnly, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // ToList builds a new list while the lock is held, so later changes to the dictionary
            // do not alter the list the caller gets.
            IReadOnlyList<NetworkHealthTargetRecord> results = _networkHealthTargetsById.Values
            .Where(x => !enabledOnly || x.Enabled)
            .OrderByDescending(x => x.Enabled)
            .ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.IpAddress, StringComparer.OrdinalIgnoreCase)
            .ToList();

            return Task.FromResult(results);
        }
    }

    /// <summary>
    /// The result has one entry for each target that has at least one stored ping, and targets with
    /// no pings are absent. The newest ping is chosen by timestamp, and a tie goes to the higher
    /// PingId. For example, two pings with the same timestamp and ids 7 and 9 yield ping 9.
    /// </summary>
    public Task<IReadOnlyDictionary<long, NetworkHealthPingRecord>> QueryLatestNetworkHealthPingsAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            IReadOnlyDictionary<long, NetworkHealthPingRecord> results = _networkHealthPings
            .GroupBy(x => x.TargetId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(x => x.TimestampUtc).ThenByDescending(x => x.PingId).First());

            return Task.FromResult(results);
        }
    }

    /// <summary>
    /// Failed pings are still counted in the latency minimum and maximum, because those are taken
    /// over every ping in the group. LastTimestampUtc is the UTC round-trip ("O") text of the
    /// chosen ping's timestamp.
    /// </summary>
    public Task<IReadOnlyDictionary<long, NetworkHealthTargetWindowStatsRecord>> QueryNetworkHealthTargetWindowStatsAsync(
    DateTimeOffset fromUtc,
    DateTimeOffset toUtc,
    CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // Both window bounds are inclusive. Targets with no pings in the window are absent
            // from the dictionary rather than reported with zero counts, so Min/Max never run on
            // an empty group. The last-ping fields come from the newest ping id.
            IReadOnlyDictionary<long, NetworkHealthTargetWindowStatsRecord> results = _networkHealthPings
            .Where(x => x.TimestampUtc >= fromUtc && x.TimestampUtc <= toUtc)
            .GroupBy(x => x.TargetId)
            .ToDictionary(
                g => g.Key,
                g => new NetworkHealthTargetWindowStatsRecord(
                    TargetId: g.Key,
                    SuccessCount: g.Count(x => x.Success),
                    FailureCount: g.Count(x => !x.Success),
                    MinLatencyMs: g.Min(x => x.LatencyMs),
                    MaxLatencyMs: g.Max(x => x.LatencyMs),
                    LastTimestampUtc: g.MaxBy(x => x.PingId)!.TimestampUtc.UtcDateTime.ToString("O"),
                    LastSuccess: g.MaxBy(x => x.PingId)!.Success,
                    LastLatencyMs: g.MaxBy(x => x.PingId)!.LatencyMs,
                    LastError: g.MaxBy(x => x.PingId)!.Error));

            return Task.FromResult(results);
        }
    }

    public Task<IReadOnlyList<NetworkHealthPingRecord>> QueryNetworkHealthPingsAsync(
    long targetId,
    DateTimeOffset fromUtc,
    DateTimeOffset toUtc,
    int limit,
    CancellationToken cancellationToken)
    {
        // A zero or negative limit becomes 1, so a call with limit -5 still returns the earliest
        // matching ping. Limits above one million are cut to one million.
        int normalizedLimit = Math.Clamp(limit, 1, 1_000_000);

        lock (_sync)
        {
            // Rows are sorted oldest first before Take runs, so a limit keeps the earliest pings
            // in the window. For example, with 10 matches and a limit of 3, the three oldest are
            // returned.
            IReadOnlyList<NetworkHealthPingRecord> results = _networkHealthPings
            .Where(x => x.TargetId == targetId)
            .Where(x => x.TimestampUtc >= fromUtc && x.TimestampUtc <= toUtc)
            .OrderBy(x => x.TimestampUtc)
            .ThenBy(x => x.PingId)
            .Take(normalizedLimit)
            .ToList();

            return Task.FromResult(results);
        }
    }


    public Task<NetworkHealthTargetRecord> UpsertNetworkHealthTargetAsync(NetworkHealthTargetRecord target, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // A null IP address or label is treated as empty, and both are trimmed before any
            // comparison or storage.
            string ipAddress = (target.IpAddress ?? string.Empty).Trim();
            string label = (target.Label ?? string.Empty).Trim();
            // A single timestamp is used for every field the call writes, so an inserted target
            // gets identical CreatedUtc and UpdatedUtc text.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            string nowText = now.ToString("O");

            // A blank label falls back to the trimmed IP address.
            if (string.IsNullOrWhiteSpace(label))
            {
                label = ipAddress;
            }

            // The IP match is looked up before the id branch, because an update by id can move a
            // target onto an address another target already holds.
            NetworkHealthTargetRecord? existing = _networkHealthTargetsById.Values.FirstOrDefault(x =>
                x.IpAddress.Equals(ipAddress, StringComparison.OrdinalIgnoreCase));

            // A positive TargetId that is not stored does not create that id. The call falls
            // through to the IP match or to an insert with a freshly generated id.
            if (target.TargetId > 0 && _networkHealthTargetsById.TryGetValue(target.TargetId, out NetworkHealthTargetRecord? byId))
            {
                NetworkHealthTargetRecord updated = byId with
                {
                    Label = label,
                    IpAddress = ipAddress,
                    Enabled = target.Enabled,
                    UpdatedUtc = nowText
                };

                _networkHealthTargetsById[target.TargetId] = updated;

                // When the new IP belonged to a different target, that target's dictionary entry
                // is dropped so the address maps to one target. Pings recorded under the dropped
                // id stay in the ping list.
                if (existing is not null && existing.TargetId != target.TargetId)
                {
                    _networkHealthTargetsById.Remove(existing.TargetId);
                }

                return Task.FromResult(updated);
            }

            // A match by IP keeps the stored target's id, its CreatedUtc and the casing of its
            // stored IP text. Only the label, the enabled flag and UpdatedUtc change.
            if (existing is not null)
            {
                NetworkHealthTargetRecord updated = existing with
                {
                    Label = label,
                    Enabled = target.Enabled,
                    UpdatedUtc = nowText
                };

                _networkHealthTargetsById[updated.TargetId] = updated;
                return Task.FromResult(updated);
            }

            // The id counter is post-incremented, so this target takes the current value and the
            // next insert gets the following one.
            NetworkHealthTargetRecord inserted = new(
                TargetId: _nextNetworkHealthTargetId++,
                Label: label,
                IpAddress: ipAddress,
                Enabled: target.Enabled,
                CreatedUtc: nowText,
                UpdatedUtc: nowText);

            _networkHealthTargetsById[inserted.TargetId] = inserted;
            return Task.FromResult(inserted);
        }
    }

    public Task<int> DeleteNetworkHealthTargetAsync(long targetId, CancellationToken cancellationToken)
    {
        // Ids of zero or less can never be stored, so the method returns 0 without taking the
        // lock.
        if (targetId <= 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            // The result is 1 or 0. The target's pings are removed only when the target actually
            // existed.
            int deleted = _networkHealthTargetsById.Remove(targetId) ? 1 : 0;
            if (deleted > 0)
            {
                _networkHealthPings.RemoveAll(x => x.TargetId == targetId);
            }

            return Task.FromResult(deleted);
        }
    }

    /// <summary>
    /// Only the ping history is cleared and the target stays. The returned value is how many pings
    /// were removed.
    /// </summary>
    public Task<int> DeleteNetworkHealthPingsAsync(long targetId, CancellationToken cancellationToken)
    {
        if (targetId <= 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            int before = _networkHealthPings.Count;
            _networkHealthPings.RemoveAll(x => x.TargetId == targetId);
            return Task.FromResult(Math.Max(0, before - _networkHealthPings.Count));
        }
    }

    public Task InsertNetworkHealthPingsAsync(IReadOnlyList<NetworkHealthPingRecord> rows, CancellationToken cancellationToken)
    {
        // An empty batch returns at once without taking the lock.
        if (rows.Count == 0)
        {
            return Task.CompletedTask;
        }

        lock (_sync)
        {
            foreach (NetworkHealthPingRecord row in rows)
            {
                // Rows for a target id that is not stored are skipped silently, so pings inserted
                // before their target is upserted are lost.
                if (!_networkHealthTargetsById.ContainsKey(row.TargetId))
                {
                    continue;
                }

                // A positive PingId supplied by the caller is kept, and any other row takes the
                // next generated id.
                long assignedId = row.PingId > 0
                    ? row.PingId
                    : _nextNetworkHealthPingId++;

                // The counter is moved past any id the caller supplied so that later generated ids
                // do not reuse it. For example, with the counter at 5, a row with PingId 20 sets
                // it to 21, and a following row with PingId 0 gets 21.
                _nextNetworkHealthPingId = Math.Max(_nextNetworkHealthPingId, assignedId + 1);

                // The stored row is a copy made by the with expression carrying the assigned id,
                // and the caller's row is left unchanged.
                _networkHealthPings.Add(row with { PingId = assignedId });
            }
        }

        return Task.CompletedTask;
    }


    /// <summary>
    /// Each term must appear somewhere in the joined field text, compared case-insensitively, so
    /// several terms act as AND. An empty term list matches every record, and null fields become
    /// empty text.
    /// </summary>
    private static bool EventMatchesSearch(SecurityEventRecord record, IReadOnlyList<string> terms)
    {
        if (terms.Count == 0)
        {
            return true;
        }

        // Fields are joined with single spaces, so a term containing a space can span two adjacent
        // fields. For example, "allow out" matches a Verdict of "Allow" followed by a Direction of
        // "Out".
        string hay = string.Join(
            " ",
            record.TimestampUtc.ToString("O"),
            record.RecordId.ToString(),
            record.Verdict ?? string.Empty,
            record.Direction ?? string.Empty,
            record.Protocol ?? string.Empty,
            record.SrcIp ?? string.Empty,
            record.SrcPort?.ToString() ?? string.Empty,
            record.DstIp ?? string.Empty,
            record.DstPort?.ToString() ?? string.Empty,
            record.AppPath ?? string.Empty,
            record.Pid?.ToString() ?? string.Empty,
            record.RuleName ?? string.Empty,
            record.Provider ?? string.Empty,
            record.EventId.ToString(),
            record.InBytes.ToString(),
            record.OutBytes.ToString(),
            record.FlowState ?? string.Empty).ToLowerInvariant();

        return terms.All(term => hay.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Allow and block counts only include events whose provider is "Security". The Initiate, Reply
    /// and Stateful counts include every provider. Byte totals come from bandwidth buckets, not
    /// from the events' own byte fields.
    /// </summary>
    public Task<IReadOnlyList<AppSummaryRecord>> QueryAppsAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc, int limit, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            IReadOnlyList<AppSummaryRecord> results = _events
            .Where(e => e.TimestampUtc >= fromUtc && e.TimestampUtc <= toUtc)
            .GroupBy(e => AppIdentity.NormalizeForKey(e.AppPath))
            .Select(g =>
            {
                string appPath = g.Key;
                string last = g.Max(x => x.TimestampUtc).ToString("O");
                int inAllow = g.Count(x => IsDirectionIn(x.Direction) && IsVerdictAllow(x.Verdict) && string.Equals(x.Provider, "Security", StringComparison.OrdinalIgnoreCase));
                int outAllow = g.Count(x => IsDirectionOut(x.Direction) && IsVerdictAllow(x.Verdict) && string.Equals(x.Provider, "Security", StringComparison.OrdinalIgnoreCase));
                int inBlock = g.Count(x => IsDirectionIn(x.Direction) && IsVerdictBlock(x.Verdict) && string.Equals(x.Provider, "Security", StringComparison.OrdinalIgnoreCase));
                int outBlock = g.Count(x => IsDirectionOut(x.Direction) && IsVerdictBlock(x.Verdict) && string.Equals(x.Provider, "Security", StringComparison.OrdinalIgnoreCase));
                int initiate = g.Count(x => string.Equals(x.FlowState, "Initiate", StringComparison.OrdinalIgnoreCase));
                int reply = g.Count(x => string.Equals(x.FlowState, "Reply", StringComparison.OrdinalIgnoreCase));
                int stateful = g.Count(x => string.Equals(x.FlowState, "Stateful", StringComparison.OrdinalIgnoreCase));
                string appKey = AppIdentity.NormalizeForKey(appPath);
                // Bucket bounds are compared in whole Unix seconds, and both ends are inclusive,
                // so a bucket stamped exactly at toUnix is included. Negative bucket byte values
                // count as zero.
                long fromUnix = fromUtc.ToUnixTimeSeconds();
                long toUnix = toUtc.ToUnixTimeSeconds();
                long inBytes = _appBandwidthBuckets.Values
                    .Where(x => x.AppKey.Equals(appKey, StringComparison.OrdinalIgnoreCase))
                    .Where(x => x.BucketUnix >= fromUnix && x.BucketUnix <= toUnix)
                    .Sum(x => Math.Max(0, x.InBytes));
                long outBytes = _appBandwidthBuckets.Values
                    .Where(x => x.AppKey.Equals(appKey, StringComparison.OrdinalIgnoreCase))
                    .Where(x => x.BucketUnix >= fromUnix && x.BucketUnix <= toUnix)
                    .Sum(x => Math.Max(0, x.OutBytes));

                return new AppSummaryRecord(appPath, last, inAllow, outAllow, inBlock, outBlock, inBytes, outBytes, initiate, reply, stateful);
            })
            .OrderBy(x => x.AppPath)
            .Take(Math.Max(1, limit))
            .ToList();

            return Task.FromResult(results);
        }
    }

    public Task<(bool NotifyIn, bool NotifyOut)> GetAppPromptPrefsAsync(string? appIdentity, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            string normalizedAppKey = AppIdentity.NormalizeForKey(appIdentity);
            // An app with no stored preferences, or an identity that normalizes to blank, defaults
            // to notifying in both directions.
            if (string.IsNullOrWhiteSpace(normalizedAppKey) || !_promptPrefsByApp.TryGetValue(normalizedAppKey, out PromptPrefs? prefs))
            {
                return Task.FromResult((true, true));
            }

            return Task.FromResult((prefs.NotifyIn, prefs.NotifyOut));
        }
    }

    public Task SetAppPromptPrefsAsync(string? appIdentity, bool notifyIn, bool notifyOut, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // Identities that normalize to blank are ignored. Otherwise the new pair replaces any
            // earlier preferences stored under the same normalized key.
            string normalizedAppKey = AppIdentity.NormalizeForKey(appIdentity);
            if (string.IsNullOrWhiteSpace(normalizedAppKey))
            {
                return Task.CompletedTask;
            }

            _promptPrefsByApp[normalizedAppKey] = new PromptPrefs(notifyIn, notifyOut);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Each managed-rule method passes _managedRulesById as the store to the matching generic
    /// rule-record helper, along with its own arguments and cancellation token.
    /// </summary>
    public Task UpsertManagedRuleAsync(ManagedFirewallRuleRecord rule, CancellationToken cancellationToken)
        => UpsertRuleRecordAsync(_managedRulesById, rule, cancellationToken);

    public Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryManagedRulesAsync(bool includeDeleted, CancellationToken cancellationToken)
        => QueryRuleRecordsAsync(_managedRulesById, includeDeleted, cancellationToken);

    public Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryManagedRulesForAppsAsync(IReadOnlyCollection<string> appIdentities, bool includeDeleted, CancellationToken cancellationToken)
        => QueryRuleRecordsForAppsAsync(_managedRulesById, appIdentities, includeDeleted, cancellationToken);

    public Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryManagedRulesForAppAsync(string? appIdentity, bool includeDeleted, CancellationToken cancellationToken)
        => QueryRuleRecordsForAppAsync(_managedRulesById, appIdentity, includeDeleted, cancellationToken);

    public Task<int> MarkManagedRulesDeletedByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
        => MarkRuleRecordsDeletedByNameAsync(_managedRulesById, ruleNames, cancellationToken);

    public Task<int> MarkManagedRulesDeletedForAppAsync(string? appIdentity, CancellationToken cancellationToken)
        => MarkRuleRecordsDeletedForAppAsync(_managedRulesById, appIdentity, cancellationToken);
}
