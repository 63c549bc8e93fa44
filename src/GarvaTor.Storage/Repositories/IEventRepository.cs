/*
 * Declares the asynchronous storage contract for security events, DNS queries, blocklist hits,
 * per-app bandwidth, network-health targets and pings, firewall and port-block rules, rule-change
 * undo records and database maintenance. Every member returns a Task, so implementations can be
 * awaited the same way. Two paging styles coexist: long record-id cursors for event streams and
 * map aggregates, and limit/offset tuples that report a total count and the offset used for
 * searchable lists. Rule queries take includeDeleted flags, and removals are expressed as marking
 * methods that return counts.
 */
using GarvaTor.Core.Models;
namespace GarvaTor.Storage.Repositories;

public interface IEventRepository
{
    Task<long> CountAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Read side of the single long that SetLastRecordIdAsync writes, giving callers a stored
    /// record-id position between calls.
    /// </summary>
    Task<long> GetLastRecordIdAsync(CancellationToken cancellationToken);
    Task SetLastRecordIdAsync(long recordId, CancellationToken cancellationToken);
    /// <summary>
    /// Both insert methods take the same SecurityEventRecord list, but only this one returns an
    /// int. InsertAppBandwidthUsageAsync returns a bare Task with no count.
    /// </summary>
    Task<int> InsertEventsAsync(IReadOnlyList<SecurityEventRecord> events, CancellationToken cancellationToken);
    Task InsertAppBandwidthUsageAsync(IReadOnlyList<SecurityEventRecord> events, CancellationToken cancellationToken);
    /// <summary>
    /// Bounded by a record id, whereas PurgeLoopbackEventsOlderThanAsync below is bounded by a
    /// TimeSpan retention. Callers pick the matching kind of bound.
    /// </summary>
    Task<int> StripLoopbackBandwidthUsageUpToRecordIdAsync(long upToRecordId, CancellationToken cancellationToken);
    Task<int> PurgeLoopbackEventsOlderThanAsync(TimeSpan retention, CancellationToken cancellationToken);
    /// <summary>
    /// Forward cursor on afterRecordId. The next method is the same shape with beforeRecordId, so a
    /// caller can page either way from a known record id within one time window.
    /// </summary>
    Task<IReadOnlyList<SecurityEventRecord>> QueryEventsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        long afterRecordId,
        bool listedOnly,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<SecurityEventRecord>> QueryEventsBeforeRecordAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        long beforeRecordId,
        bool listedOnly,
        CancellationToken cancellationToken);
    /// <summary>
    /// Takes both afterRecordId and beforeRecordId, so one call can bound a record-id range. The
    /// inboundOn and outboundOn flags choose directions, and the result is aggregate rows rather
    /// than events.
    /// </summary>
    Task<IReadOnlyList<MapRouteAggregateRecord>> QueryMapRouteAggregatesAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        long afterRecordId,
        long beforeRecordId,
        bool inboundOn,
        bool outboundOn,
        CancellationToken cancellationToken);
    /// <summary>
    /// The tuple gives the page rows plus the total match count and the offset actually used, so a
    /// caller can size paging without a second query. Paging is by limit and offset, unlike the
    /// record-id cursors of QueryEventsAsync.
    /// </summary>
    Task<(IReadOnlyList<SecurityEventRecord> Events, int TotalCount, int Offset)> QueryEventsPageAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        int offset,
        string searchText,
        bool latest,
        bool listedOnly,
        CancellationToken cancellationToken);
    /// <summary>
    /// Returns an int like InsertEventsAsync, while the DNS query below uses the same tuple paging
    /// shape as QueryEventsPageAsync plus a showOnlyBlocked flag.
    /// </summary>
    Task<int> InsertDnsEventsAsync(IReadOnlyList<DnsQueryRecord> events, CancellationToken cancellationToken);
    Task<(IReadOnlyList<DnsQueryRecord> Events, int TotalCount, int Offset)> QueryDnsEventsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        int offset,
        string searchText,
        bool showOnlyBlocked,
        bool latest,
        CancellationToken cancellationToken);
    Task<(IReadOnlyList<BlocklistHitRecord> Hits, int TotalCount, int Offset)> QueryBlocklistHitsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        int offset,
        string searchText,
        bool latest,
        CancellationToken cancellationToken);
    /// <summary>
    /// Unlike the page queries, ipTerm and searchText are nullable here, and paging uses the
    /// afterRecordId cursor rather than an offset.
    /// </summary>
    Task<IReadOnlyList<SecurityEventRecord>> QueryAppDetailEventsAsync(
        string appKey,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        long afterRecordId,
        string? ipTerm,
        string? searchText,
        CancellationToken cancellationToken);
    /// <summary>
    /// bucketSeconds sets the width of each series bucket. For example, a one-hour window with
    /// bucketSeconds 300 spans twelve buckets. includeText and excludeText are non-nullable
    /// strings.
    /// </summary>
    Task<IReadOnlyList<AppBandwidthBucketRecord>> QueryAppBandwidthSeriesAsync(
        string appKey,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int bucketSeconds,
        string includeText,
        string excludeText,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<NetworkHealthTargetRecord>> QueryNetworkHealthTargetsAsync(bool enabledOnly, CancellationToken cancellationToken);
    /// <summary>
    /// Both dictionaries are keyed by a long, the same type as the targetId parameters taken by the
    /// ping query and delete methods.
    /// </summary>
    Task<IReadOnlyDictionary<long, NetworkHealthPingRecord>> QueryLatestNetworkHealthPingsAsync(CancellationToken cancellationToken);
    Task<IReadOnlyDictionary<long, NetworkHealthTargetWindowStatsRecord>> QueryNetworkHealthTargetWindowStatsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<NetworkHealthPingRecord>> QueryNetworkHealthPingsAsync(
        long targetId,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        CancellationToken cancellationToken);
    /// <summary>
    /// Returns a NetworkHealthTargetRecord, unlike the rule upserts, which return a bare Task, so
    /// the caller receives a record back from the write.
    /// </summary>
    Task<NetworkHealthTargetRecord> UpsertNetworkHealthTargetAsync(NetworkHealthTargetRecord target, CancellationToken cancellationToken);
    /// <summary>
    /// Deleting a target and deleting its pings are separate calls, each returning its own int
    /// count.
    /// </summary>
    Task<int> DeleteNetworkHealthTargetAsync(long targetId, CancellationToken cancellationToken);
    Task<int> DeleteNetworkHealthPingsAsync(long targetId, CancellationToken cancellationToken);
    Task InsertNetworkHealthPingsAsync(IReadOnlyList<NetworkHealthPingRecord> rows, CancellationToken cancellationToken);
    Task<IReadOnlyList<AppSummaryRecord>> QueryAppsAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc, int limit, CancellationToken cancellationToken);
    /// <summary>
    /// Preferences come back as a named tuple of two bools keyed by an app identity string.
    /// SetAppPromptPrefsAsync writes the same pair.
    /// </summary>
    Task<(bool NotifyIn, bool NotifyOut)> GetAppPromptPrefsAsync(string appIdentity, CancellationToken cancellationToken);
    Task SetAppPromptPrefsAsync(string appIdentity, bool notifyIn, bool notifyOut, CancellationToken cancellationToken);
    Task UpsertManagedRuleAsync(ManagedFirewallRuleRecord rule, CancellationToken cancellationToken);
    Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryManagedRulesAsync(bool includeDeleted, CancellationToken cancellationToken);
    /// <summary>
    /// Collection form of QueryManagedRulesForAppAsync, taking many identities in one call instead
    /// of one string.
    /// </summary>
    Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryManagedRulesForAppsAsync(
        IReadOnlyCollection<string> appIdentities,
        bool includeDeleted,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryManagedRulesForAppAsync(string appIdentity, bool includeDeleted, CancellationToken cancellationToken);
    Task<int> MarkManagedRulesDeletedByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken);
    Task<int> MarkManagedRulesDeletedForAppAsync(string appIdentity, CancellationToken cancellationToken);
    Task<int> SetManagedRulesEnabledByNameAsync(IReadOnlyCollection<string> ruleNames, bool enabled, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the new record's long id, which is the key later passed to
    /// GetRuleChangeUndoRecordAsync and in the undoIds collections.
    /// </summary>
    Task<long> CreateRuleChangeUndoRecordAsync(string action, string profile, string payloadJson, CancellationToken cancellationToken);
    /// <summary>
    /// Nullable result, so a caller must handle an id with no record.
    /// </summary>
    Task<RuleChangeUndoRecord?> GetRuleChangeUndoRecordAsync(long undoId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns an int rather than a bool, so a caller passing several ids can compare it with
    /// undoIds.Count to see whether every id was reserved. MarkRuleChangeUndoRecordsAppliedAsync
    /// takes the same ids and a result message.
    /// </summary>
    Task<int> TryReserveRuleChangeUndoRecordsAsync(IReadOnlyCollection<long> undoIds, string resultMessage, CancellationToken cancellationToken);
    Task MarkRuleChangeUndoRecordsAppliedAsync(IReadOnlyCollection<long> undoIds, string resultMessage, CancellationToken cancellationToken);
    Task UpsertBlocklistRuleAsync(ManagedFirewallRuleRecord rule, CancellationToken cancellationToken);
    Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryBlocklistRulesAsync(bool includeDeleted, CancellationToken cancellationToken);
    Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryBlocklistRulesForAppsAsync(
        IReadOnlyCollection<string> appIdentities,
        bool includeDeleted,
        CancellationToken cancellationToken);
    Task<int> MarkBlocklistRulesDeletedByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken);
    Task UpsertPortBlockRuleAsync(PortBlockRuleRecord rule, CancellationToken cancellationToken);
    Task<IReadOnlyList<PortBlockRuleRecord>> QueryPortBlockRulesAsync(bool includeDeleted, CancellationToken cancellationToken);
    Task<int> MarkPortBlockRulesDeletedByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken);
    Task<int> SetPortBlockRulesEnabledByNameAsync(IReadOnlyCollection<string> ruleNames, bool enabled, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a nullable string rather than a DateTimeOffset, matching the string? OptimizedAtUtc
    /// element that OptimizeDatabaseAsync reports.
    /// </summary>
    Task<string?> GetLastOptimizedUtcAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The CancellationToken comes before includeVacuum in this signature, which differs from every
    /// other method, so callers must pass arguments in this order. The result carries the byte counts
    /// before and after for reporting size change alongside the timestamp string.
    /// </summary>
    Task<(bool Success, string Message, string? OptimizedAtUtc, long DbBytesBeforeVacuum, long DbBytesAfterVacuum)> OptimizeDatabaseAsync(CancellationToken cancellationToken, bool includeVacuum);
    /// <summary>
    /// The wipeApps flag widens the clear. DeleteAppsAndHistoryAsync instead targets named
    /// identities and reports apps and history separately.
    /// </summary>
    Task<int> ClearHistoryAsync(bool wipeApps, CancellationToken cancellationToken);
    Task<int> PurgeAdvancedFlowHistoryAsync(CancellationToken cancellationToken);
    Task<int> ClearDnsHistoryAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Returns two separate counts, events first, because apps and their events are removed
    /// together in one call.
    /// </summary>
    Task<(int HistoryDeleted, int AppsDeleted)> DeleteAppsAndHistoryAsync(IReadOnlyCollection<string> appIdentities, CancellationToken cancellationToken);
    /// <summary>
    /// Retention is given in whole days as an int here, unlike the TimeSpan taken by
    /// PurgeLoopbackEventsOlderThanAsync.
    /// </summary>
    Task<int> PurgeOlderThanAsync(int days, CancellationToken cancellationToken);
}
