/*
 * Holds the in-memory state and the filter helpers of the event repository. It declares the lists,
 * dictionaries and id counters the repository keeps, plus a lock object. The static helpers decide
 * whether a security event matches free-text map terms or a direction choice, and join strings
 * into a deduplicated comma list.
 */
using GarvaTor.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarvaTor.Storage.Repositories;

// Lightweight in-memory repository.
public sealed partial class InMemoryEventRepository : IEventRepository
{
    /// <summary>
    /// Any one include term is enough to keep an event, and any one exclude term drops it. An empty
    /// list skips its check. Matching is by ordinal substring against lowercased text, so only
    /// lowercase terms can match.
    /// </summary>
    private static bool MatchesMapTerms(
        SecurityEventRecord ev,
        IReadOnlyList<string> includeTerms,
        IReadOnlyList<string> excludeTerms)
    {
        // The fixed words "src", "source", "dst" and "destination" are always present, so for
        // example the include term "dst" matches every event. Null fields become empty strings.
        var haystack = string.Join(
            ' ',
            [
                ev.SrcIp ?? string.Empty,
                ev.SrcPort?.ToString() ?? string.Empty,
                "src",
                "source",
                ev.DstIp ?? string.Empty,
                ev.DstPort?.ToString() ?? string.Empty,
                "dst",
                "destination",
                ev.Protocol ?? string.Empty,
                ev.Direction ?? string.Empty,
                ev.Verdict ?? string.Empty,
                ev.AppPath ?? string.Empty,
                AppIdentity.ToDisplay(ev.AppPath ?? string.Empty),
                ev.RuleName ?? string.Empty,
                ev.Provider ?? string.Empty,
                ev.FlowState ?? string.Empty
            ])
                .ToLowerInvariant();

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

    /// <summary>
    /// Lock object.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<SecurityEventRecord> _events = [];
    private readonly HashSet<long> _eventRecordIds = [];
    private readonly List<DnsQueryRecord> _dnsEvents = [];
    /// <summary>
    /// Keyed by both app key and bucket time, so each app has one entry per bucket.
    /// </summary>
    private readonly Dictionary<(string AppKey, long BucketUnix), AppBandwidthBucketState> _appBandwidthBuckets = [];
    private readonly Dictionary<long, NetworkHealthTargetRecord> _networkHealthTargetsById = [];
    private readonly List<NetworkHealthPingRecord> _networkHealthPings = [];
    /// <summary>
    /// Case-insensitive keys make app names differing only by case share one entry.
    /// </summary>
    private readonly Dictionary<string, PromptPrefs> _promptPrefsByApp = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ManagedFirewallRuleRecord> _managedRulesById = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ManagedFirewallRuleRecord> _blocklistRulesById = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PortBlockRuleRecord> _portBlockRulesById = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<long, RuleChangeUndoRecord> _ruleChangeUndoRecordsById = [];
    /// <summary>
    /// Ids start at 1 for each kind of record.
    /// </summary>
    private long _nextNetworkHealthTargetId = 1;
    private long _nextNetworkHealthPingId = 1;
    private long _nextRuleChangeUndoId = 1;
    private string _lastOptimizedUtc = string.Empty;

    private sealed record PromptPrefs(bool NotifyIn, bool NotifyOut);

    private sealed record AppBandwidthBucketState(
        string AppKey,
        string AppPath,
        long BucketUnix,
        long InBytes,
        long OutBytes);

    /// <summary>
    /// Returns false when neither flag is set. " Inbound " trims and lowercases to "inbound", so it
    /// returns the inbound flag. A null or unrecognised direction passes whenever a flag is set.
    /// </summary>
    internal static bool MatchesDirection(SecurityEventRecord ev, bool inbound, bool outbound)
    {
        if (!inbound && !outbound)
        {
            return false;
        }

        var direction = (ev.Direction ?? string.Empty).Trim().ToLowerInvariant();
        if (direction.StartsWith("in", StringComparison.Ordinal))
        {
            return inbound;
        }

        if (direction.StartsWith("out", StringComparison.Ordinal))
        {
            return outbound;
        }

        return true;
    }

    /// <summary>
    /// Trims each value and drops blanks. Duplicates are removed ignoring case, keeping the first
    /// spelling, so [" TCP", "tcp", "", "UDP"] gives "TCP,UDP".
    /// </summary>
    internal static string JoinDistinctValues(IEnumerable<string> values)
    {
        return string.Join(",", values
            .Select(v => (v ?? string.Empty).Trim())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }
}
