/*
 * Keeps the in-memory repository's state in step when rules and history change. It soft-deletes,
 * enables or disables managed firewall rule records and port-block rule records, matched by rule
 * name or by app. It also clears or purges history, and holds static helpers that normalize rule
 * fields and match events against search terms. Every shown method that touches shared state does
 * so inside `lock (_sync)` and returns an already-completed task without reading its cancellation
 * token. `_events` has two derived indexes, `_eventRecordIds` and the per-minute
 * `_appBandwidthBuckets`; after events are removed, these must be rebuilt or pruned by the
 * `*Locked` helpers, which expect the caller to already hold the lock.
 */
using System.Data;
using GarvaTor.Core.Models;
using GarvaTor.Storage;
using Microsoft.Data.Sqlite;

namespace GarvaTor.Storage.Repositories;

public sealed partial class InMemoryEventRepository : IEventRepository
{
    /// <summary>
    /// Soft-deletes every live record in the given dictionary whose RuleName is in the requested
    /// set and returns how many records changed. Example: input `[" Foo ", "foo", ""]` becomes the
    /// set {"Foo"}, and a record named "FOO" matches because the set ignores case.
    /// </summary>
    private Task<int> MarkRuleRecordsDeletedByNameAsync(
        Dictionary<string, ManagedFirewallRuleRecord> source,
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken)
    {
        // A null collection is treated as empty, and blank names are dropped. The rest are trimmed
        // and deduplicated ignoring case; stored RuleName values are compared as they are, without
        // trimming.
        var names = (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // With nothing to match, the method returns 0 without taking the lock.
        if (names.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            // One round-trip ("O") UTC timestamp is shared by every record changed in this call,
            // so UpdatedUtc and DeletedUtc are identical across the batch.
            var now = DateTimeOffset.UtcNow.ToString("O");
            var changed = 0;

            // The loop runs over a snapshot of the entries, so the dictionary can be written to
            // inside it.
            foreach (var (key, rule) in source.ToList())
            {
                // Skipping records that are already deleted keeps their first DeletedUtc and makes
                // the count reflect only newly deleted records.
                if (!names.Contains(rule.RuleName) || rule.Deleted)
                {
                    continue;
                }

                // The `with` expression stores a modified copy of the record under the same key; a
                // deleted record is always disabled as well.
                source[key] = rule with
                {
                    Enabled = false,
                    Deleted = true,
                    UpdatedUtc = now,
                    DeletedUtc = now
                };
                changed++;
            }

            return Task.FromResult(changed);
        }
    }

    /// <summary>
    /// Same soft-delete-by-name logic, applied to `_portBlockRulesById`.
    /// </summary>
    private Task<int> MarkPortBlockRuleRecordsDeletedByNameAsync(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken)
    {
        var names = (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (names.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow.ToString("O");
            var changed = 0;

            foreach (var (key, rule) in _portBlockRulesById.ToList())
            {
                if (!names.Contains(rule.RuleName) || rule.Deleted)
                {
                    continue;
                }

                _portBlockRulesById[key] = rule with
                {
                    Enabled = false,
                    Deleted = true,
                    UpdatedUtc = now,
                    DeletedUtc = now
                };
                changed++;
            }

            return Task.FromResult(changed);
        }
    }

    /// <summary>
    /// Sets Enabled on live port-block records matched by name. Deleted records are never
    /// re-enabled by this method.
    /// </summary>
    private Task<int> SetPortBlockRuleRecordsEnabledByNameAsync(
        IReadOnlyCollection<string> ruleNames,
        bool enabled,
        CancellationToken cancellationToken)
    {
        var names = (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (names.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow.ToString("O");
            var changed = 0;

            foreach (var (key, rule) in _portBlockRulesById.ToList())
            {
                // Records already in the requested state are skipped. The count therefore reports
                // only real transitions, and UpdatedUtc stays unchanged on records that did not
                // change.
                if (!names.Contains(rule.RuleName) || rule.Deleted || rule.Enabled == enabled)
                {
                    continue;
                }

                _portBlockRulesById[key] = rule with
                {
                    Enabled = enabled,
                    UpdatedUtc = now
                };
                changed++;
            }

            return Task.FromResult(changed);
        }
    }

    /// <summary>
    /// Soft-deletes every live record whose AppKey equals the normalized app identity (ignoring
    /// case) and returns the number changed.
    /// </summary>
    private Task<int> MarkRuleRecordsDeletedForAppAsync(
        Dictionary<string, ManagedFirewallRuleRecord> source,
        string appIdentity,
        CancellationToken cancellationToken)
    {
        // The identity is reduced to its key form first; if that form is blank, no record is
        // touched and the result is 0.
        var key = AppIdentity.NormalizeForKey(appIdentity);
        if (string.IsNullOrWhiteSpace(key))
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow.ToString("O");
            var changed = 0;

            foreach (var (id, rule) in source.ToList())
            {
                if (!rule.AppKey.Equals(key, StringComparison.OrdinalIgnoreCase) || rule.Deleted)
                {
                    continue;
                }

                source[id] = rule with
                {
                    Enabled = false,
                    Deleted = true,
                    UpdatedUtc = now,
                    DeletedUtc = now
                };
                changed++;
            }

            return Task.FromResult(changed);
        }
    }

    /// <summary>
    /// Sets Enabled on live records matched by name. Unlike the port-block variant, it does not
    /// check the current state: every matching live record gets a new UpdatedUtc and is counted,
    /// even if Enabled already had the requested value.
    /// </summary>
    private Task<int> SetRuleRecordsEnabledByNameAsync(
        Dictionary<string, ManagedFirewallRuleRecord> source,
        IReadOnlyCollection<string> ruleNames,
        bool enabled,
        CancellationToken cancellationToken)
    {
        var names = (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (names.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow.ToString("O");
            var changed = 0;

            foreach (var (key, rule) in source.ToList())
            {
                if (rule.Deleted || !names.Contains(rule.RuleName))
                {
                    continue;
                }

                source[key] = rule with
                {
                    Enabled = enabled,
                    UpdatedUtc = now
                };
                changed++;
            }

            return Task.FromResult(changed);
        }
    }

    /// <summary>
    /// Reads `_lastOptimizedUtc` under the lock, so the read cannot interleave with the write in
    /// OptimizeDatabaseAsync.
    /// </summary>
    public Task<string?> GetLastOptimizedUtcAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            return Task.FromResult(_lastOptimizedUtc);
        }
    }

    /// <summary>
    /// No storage is involved here. The method stamps `_lastOptimizedUtc` with the current UTC time
    /// and reports success with both byte sizes set to 0; `includeVacuum` is not read.
    /// </summary>
    public Task<(bool Success, string Message, string? OptimizedAtUtc, long DbBytesBeforeVacuum, long DbBytesAfterVacuum)> OptimizeDatabaseAsync(
        CancellationToken cancellationToken,
        bool includeVacuum)
    {
        lock (_sync)
        {
            _lastOptimizedUtc = DateTimeOffset.UtcNow.ToString("O");
            return Task.FromResult<(bool, string, string?, long, long)>((
                true,
                "In-memory repository optimization completed.",
                _lastOptimizedUtc,
                0,
                0));
        }
    }

    /// <summary>
    /// Empties all history collections and returns the combined count of events, DNS events and
    /// health pings taken before clearing. Bandwidth buckets and record ids are cleared but not
    /// counted.
    /// </summary>
    public Task<int> ClearHistoryAsync(bool wipeApps, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var total = _events.Count + _dnsEvents.Count + _networkHealthPings.Count;
            _events.Clear();
            _eventRecordIds.Clear();
            _dnsEvents.Clear();
            _appBandwidthBuckets.Clear();
            _networkHealthPings.Clear();
            // With `wipeApps`, prompt preferences and managed rules are removed outright rather
            // than soft-deleted. Port-block rules are untouched either way.
            if (wipeApps)
            {
                _promptPrefsByApp.Clear();
                _managedRulesById.Clear();
            }

            return Task.FromResult(total);
        }
    }

    /// <summary>
    /// Keeps only events that IsSecurityInitiate accepts and returns how many were dropped.
    /// </summary>
    public Task<int> PurgeAdvancedFlowHistoryAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var before = _events.Count;
            _events.RemoveAll(ev => !IsSecurityInitiate(ev));
            // Both derived indexes are rebuilt from the surviving events, because they are
            // computed from `_events` and would otherwise still reflect removed entries.
            RebuildEventRecordIdsLocked();
            RebuildAppBandwidthBucketsLocked();
            return Task.FromResult(Math.Max(0, before - _events.Count));
        }
    }

    /// <summary>
    /// Clears only the DNS event list and returns its size before clearing.
    /// </summary>
    public Task<int> ClearDnsHistoryAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var count = _dnsEvents.Count;
            _dnsEvents.Clear();
            return Task.FromResult(count);
        }
    }

    /// <summary>
    /// Removes history, bandwidth buckets and prompt preferences for the given apps and
    /// soft-deletes their managed rules. It returns the number of events removed and the number of
    /// prompt-preference entries removed; soft-deleted rules are not counted.
    /// </summary>
    public Task<(int HistoryDeleted, int AppsDeleted)> DeleteAppsAndHistoryAsync(
        IReadOnlyCollection<string> appIdentities,
        CancellationToken cancellationToken)
    {
        // Each identity is normalized before the blank filter, so an input that normalizes to
        // blank is dropped.
        var keys = (appIdentities ?? Array.Empty<string>())
            .Select(AppIdentity.NormalizeForKey)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (keys.Count == 0)
        {
            return Task.FromResult((0, 0));
        }

        lock (_sync)
        {
            // Events are matched by normalizing their AppPath the same way as the requested
            // identities.
            var historyDeleted = _events.RemoveAll(e =>
                keys.Contains(AppIdentity.NormalizeForKey(e.AppPath)));
            // The record-id index is rebuilt only when something was actually removed.
            if (historyDeleted > 0)
            {
                RebuildEventRecordIdsLocked();
            }

            // Buckets are removed directly instead of rebuilt, because each bucket key already
            // carries its app key.
            foreach (var key in _appBandwidthBuckets.Keys.Where(k => keys.Contains(k.AppKey)).ToList())
            {
                _appBandwidthBuckets.Remove(key);
            }

            var appsDeleted = 0;
            foreach (var key in keys)
            {
                if (_promptPrefsByApp.Remove(key))
                {
                    appsDeleted++;
                }
            }

            // Managed rules are soft-deleted here with the same field changes as
            // MarkRuleRecordsDeletedForAppAsync, all sharing one timestamp.
            var now = DateTimeOffset.UtcNow.ToString("O");
            foreach (var (id, rule) in _managedRulesById.ToList())
            {
                if (!keys.Contains(rule.AppKey) || rule.Deleted)
                {
                    continue;
                }

                _managedRulesById[id] = rule with
                {
                    Enabled = false,
                    Deleted = true,
                    UpdatedUtc = now,
                    DeletedUtc = now
                };
            }

            return Task.FromResult((historyDeleted, appsDeleted));
        }
    }

    /// <summary>
    /// Removes events, bandwidth buckets and health pings older than the cutoff and returns only
    /// the number of events removed.
    /// </summary>
    public Task<int> PurgeOlderThanAsync(int days, CancellationToken cancellationToken)
    {
        // `days` is clamped to at least 1; for example, 0 or -5 both produce a cutoff one day
        // before now.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, days));
        lock (_sync)
        {
            var eventsRemoved = _events.RemoveAll(e => e.TimestampUtc < cutoff);
            if (eventsRemoved > 0)
            {
                RebuildEventRecordIdsLocked();
            }

            var cutoffUnix = cutoff.ToUnixTimeSeconds();
            // Buckets are compared by the Unix second at which their minute starts. A bucket whose
            // minute begins before the cutoff is dropped whole, even if some of its minute falls
            // after the cutoff.
            foreach (var key in _appBandwidthBuckets.Keys.Where(k => k.BucketUnix < cutoffUnix).ToList())
            {
                _appBandwidthBuckets.Remove(key);
            }

            _networkHealthPings.RemoveAll(x => x.TimestampUtc < cutoff);

            return Task.FromResult(eventsRemoved);
        }
    }

    /// <summary>
    /// True only when the provider, trimmed and lowercased, is exactly "security" or contains
    /// "security-auditing", and the flow state is "initiate".
    /// </summary>
    private static bool IsSecurityInitiate(SecurityEventRecord ev)
    {
        var provider = (ev.Provider ?? string.Empty).Trim().ToLowerInvariant();
        var isSecurity = provider == "security" || provider.Contains("security-auditing", StringComparison.OrdinalIgnoreCase);
        var flowState = (ev.FlowState ?? string.Empty).Trim().ToLowerInvariant();
        return isSecurity && flowState == "initiate";
    }

    /// <summary>
    /// The caller must hold `_sync`. The method refills the record-id index from the current
    /// `_events`.
    /// </summary>
    private void RebuildEventRecordIdsLocked()
    {
        _eventRecordIds.Clear();
        foreach (var ev in _events)
        {
            _eventRecordIds.Add(ev.RecordId);
        }
    }

    /// <summary>
    /// The caller must hold `_sync`. The method rebuilds all buckets from scratch by replaying
    /// every remaining event.
    /// </summary>
    private void RebuildAppBandwidthBucketsLocked()
    {
        _appBandwidthBuckets.Clear();
        foreach (var ev in _events)
        {
            AccumulateAppBandwidthUsageLocked(ev);
        }
    }

    /// <summary>
    /// Adds an event's byte counts to the bucket keyed by (app key, start of its UTC minute in Unix
    /// seconds). Example: a timestamp of 1700000125 gives 1700000125 - 25 = 1700000100.
    /// </summary>
    private void AccumulateAppBandwidthUsageLocked(SecurityEventRecord ev)
    {
        var (inBytes, outBytes) = ResolvePersistedBandwidthUsage(ev);
        // Events that ResolvePersistedBandwidthUsage reduces to zero bytes create no bucket.
        if (inBytes <= 0 && outBytes <= 0)
        {
            return;
        }

        var normalizedApp = AppIdentity.NormalizeForStorage(ev.AppPath);
        var appKey = AppIdentity.NormalizeForKey(normalizedApp);
        if (string.IsNullOrWhiteSpace(appKey))
        {
            return;
        }

        var minute = ev.TimestampUtc.ToUnixTimeSeconds();
        minute -= minute % 60;
        var key = (appKey, minute);
        // For an existing bucket, stored byte counts are floored at zero before the new bytes are
        // added. AppPath is replaced by the latest non-blank normalized path.
        if (_appBandwidthBuckets.TryGetValue(key, out var current))
        {
            _appBandwidthBuckets[key] = current with
            {
                AppPath = string.IsNullOrWhiteSpace(normalizedApp) ? current.AppPath : normalizedApp,
                InBytes = Math.Max(0, current.InBytes) + inBytes,
                OutBytes = Math.Max(0, current.OutBytes) + outBytes
            };
            return;
        }

        _appBandwidthBuckets[key] = new AppBandwidthBucketState(
            appKey,
            normalizedApp,
            minute,
            inBytes,
            outBytes);
    }

    /// <summary>
    /// Returns the event's byte counts only for transport flows with a non-blank app key.
    /// Otherwise, or when both counts are zero or less, it returns (0, 0); a negative count is
    /// clamped to zero.
    /// </summary>
    private static (long InBytes, long OutBytes) ResolvePersistedBandwidthUsage(SecurityEventRecord ev)
    {
        if (string.IsNullOrWhiteSpace(AppIdentity.NormalizeForKey(ev.AppPath ?? string.Empty)))
        {
            return (0, 0);
        }

        var protocol = (ev.Protocol ?? string.Empty).Trim().ToUpperInvariant();
        // The protocol is trimmed and uppercased first, so " tcp" qualifies while "ICMP" or a
        // blank protocol does not.
        var isTransportFlow = protocol is "TCP" or "UDP";
        if (!isTransportFlow)
        {
            return (0, 0);
        }

        var inBytes = Math.Max(0, ev.InBytes);
        var outBytes = Math.Max(0, ev.OutBytes);
        if (inBytes <= 0 && outBytes <= 0)
        {
            return (0, 0);
        }

        return (inBytes, outBytes);
    }

    /// <summary>
    /// True when either the source or the destination address is loopback.
    /// </summary>
    private static bool IsLoopbackTraffic(SecurityEventRecord ev)
    {
        return IsLoopbackIp(ev.SrcIp) || IsLoopbackIp(ev.DstIp);
    }

    private static bool IsLoopbackIp(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return false;
        }

        return text.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
               text.Equals("::1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only "allow" (any case) maps to "Allow"; any other value, including null or blank, maps to
    /// "Block".
    /// </summary>
    private static string NormalizeManagedRuleAction(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return normalized.Equals("allow", StringComparison.OrdinalIgnoreCase)
            ? "Allow"
            : "Block";
    }

    /// <summary>
    /// "in" or "inbound" map to "In"; every other value, including blank, maps to "Out".
    /// </summary>
    private static string NormalizeManagedRuleDirection(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Equals("in", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("inbound", StringComparison.OrdinalIgnoreCase))
        {
            return "In";
        }

        return "Out";
    }

    /// <summary>
    /// Blank, "all" and "any" map to "ALL". Any other value is trimmed and uppercased, for example
    /// "icmpv6" becomes "ICMPV6" and "gre" becomes "GRE".
    /// </summary>
    private static string NormalizeManagedRuleProtocol(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "ALL";
        }

        if (normalized.Equals("all", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("any", StringComparison.OrdinalIgnoreCase))
        {
            return "ALL";
        }

        if (normalized.Equals("tcp", StringComparison.OrdinalIgnoreCase))
        {
            return "TCP";
        }

        if (normalized.Equals("udp", StringComparison.OrdinalIgnoreCase))
        {
            return "UDP";
        }

        if (normalized.Equals("icmp", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("icmpv6", StringComparison.OrdinalIgnoreCase))
        {
            return normalized.ToUpperInvariant();
        }

        return normalized.ToUpperInvariant();
    }

    /// <summary>
    /// A blank scope becomes "ANY"; otherwise the trimmed value is kept with its original case.
    /// </summary>
    private static string NormalizeManagedRuleScope(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? "ANY" : normalized;
    }

    /// <summary>
    /// "profile2"/"p2" and "profile3"/"p3" are recognized ignoring case; every other value,
    /// including unknown names, maps to "profile1".
    /// </summary>
    private static string NormalizeManagedRuleProfile(string? value)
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

    /// <summary>
    /// A blank name falls back to "Port Block".
    /// </summary>
    private static string NormalizePortBlockName(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? "Port Block" : normalized;
    }

    /// <summary>
    /// `value` must not be null, because Equals is called on it directly.
    /// </summary>
    private static bool IsVerdictAllow(string value)
    {
        return value.Equals("ALLOW", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsVerdictBlock(string value)
    {
        return value.Equals("BLOCK", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts both the short and long spellings, ignoring case; `value` must not be null.
    /// </summary>
    private static bool IsDirectionIn(string value)
    {
        return value.Equals("In", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Inbound", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDirectionOut(string value)
    {
        return value.Equals("Out", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Outbound", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Treats traffic as DNS when either port is 53 or 853.
    /// </summary>
    private static bool IsDnsEvent(SecurityEventRecord ev)
    {
        return ev.SrcPort == 53 || ev.SrcPort == 853 || ev.DstPort == 53 || ev.DstPort == 853;
    }

    /// <summary>
    /// Splitting with an empty separator array splits on whitespace. Terms are lowercased and
    /// deduplicated; for example, "TCP  tcp 443" gives ["tcp", "443"].
    /// </summary>
    private static List<string> SplitSearchTerms(string raw)
    {
        return (raw ?? string.Empty)
            .ToLowerInvariant()
            .Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Requires every term to appear as a substring of one lowercased text built from the event's
    /// fields, so terms must already be lowercase. Both the local and the round-trip UTC forms of
    /// the timestamp are included, so a term can match either form.
    /// </summary>
    private static bool MatchesTerms(SecurityEventRecord ev, IReadOnlyList<string> terms)
    {
        var haystack = string.Join(
            ' ',
            ev.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            ev.TimestampUtc.ToString("O"),
            ev.Verdict ?? string.Empty,
            ev.Direction ?? string.Empty,
            ev.Protocol ?? string.Empty,
            ev.SrcIp ?? string.Empty,
            ev.SrcPort?.ToString() ?? string.Empty,
            ev.DstIp ?? string.Empty,
            ev.DstPort?.ToString() ?? string.Empty,
            ev.RuleName ?? string.Empty,
            ev.Provider ?? string.Empty,
            ev.FlowState ?? string.Empty).ToLowerInvariant();

        return terms.All(term => haystack.Contains(term, StringComparison.Ordinal));
    }

    /// <summary>
    /// Passes when at least one include term matches (or there are none) and no exclude term
    /// matches. The searched text covers the raw app path and its display form, but not the verdict
    /// or provider.
    /// </summary>
    private static bool MatchesLiveGraphTerms(
        SecurityEventRecord ev,
        IReadOnlyList<string> includeTerms,
        IReadOnlyList<string> excludeTerms)
    {
        var haystack = string.Join(
            ' ',
            ev.AppPath ?? string.Empty,
            AppIdentity.ToDisplay(ev.AppPath ?? string.Empty),
            ev.Protocol ?? string.Empty,
            ev.Direction ?? string.Empty,
            ev.SrcIp ?? string.Empty,
            ev.SrcPort?.ToString() ?? string.Empty,
            ev.DstIp ?? string.Empty,
            ev.DstPort?.ToString() ?? string.Empty,
            ev.RuleName ?? string.Empty,
            ev.FlowState ?? string.Empty).ToLowerInvariant();

        if (includeTerms.Count > 0 && !includeTerms.Any(term => haystack.Contains(term, StringComparison.Ordinal)))
        {
            return false;
        }

        if (excludeTerms.Count > 0 && excludeTerms.Any(term => haystack.Contains(term, StringComparison.Ordinal)))
        {
            return false;
        }

        return true;
    }
}
