/*
 * Declares private nested data shapes for the dispatcher: a cached query result with an expiry
 * time, one connection's byte counts, a cached rule-summary map with expiry and update times, a
 * serializable per-profile summary snapshot, and a bucket that collects protocols and scoped
 * values.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    private sealed record CachedQueryPayload(
        string Key,
        string ItemsJson,
        int Count,
        DateTimeOffset ExpiresUtc);

    private sealed record OpenConnectionUsageItem(
        long RecordId,
        int Pid,
        string Protocol,
        string Direction,
        string SrcIp,
        int? SrcPort,
        string DstIp,
        int? DstPort,
        long InBytes,
        long OutBytes);

    private sealed record RuleSummaryCacheEntry(
        IReadOnlyDictionary<string, string> Map,
        DateTimeOffset ExpiresUtc,
        DateTimeOffset UpdatedUtc);

    private sealed class RuleSummarySnapshotDocument
    {
        public string UpdatedAtUtc { get; init; } = string.Empty;

        /// <summary>
        /// Profile names match case-insensitively, but the inner maps use the default
        /// case-sensitive comparer.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Profiles { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class RuleSummaryBucket
    {
        /// <summary>
        /// Values differing only in case collapse, so "TCP" and "tcp" count once.
        /// </summary>
        public HashSet<string> Protocols { get; } = new(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> ScopedValues { get; } = new(StringComparer.OrdinalIgnoreCase);

        public bool HasAnyScopeRule { get; set; }

        public bool HasPortScopedRule { get; set; }
    }
}
