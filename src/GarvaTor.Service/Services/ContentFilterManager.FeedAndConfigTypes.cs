/*
 * Holds the private data shapes that ContentFilterManager uses for category feeds and filter
 * settings: a feed's definition, its cached domain list with ETag and last-modified values, a
 * download result, a refresh outcome, a settings snapshot, and a before/after snapshot of a filter
 * change.
 */
using System.Text.Json;

namespace GarvaTor.Service.Services;

public sealed partial class ContentFilterManager
{
    private sealed record CategoryFeedDefinition(
        string Key,
        string DisplayName,
        string Url,
        TimeSpan RefreshInterval);

    /// <summary>
    /// ETag and LastModifiedUtc default to empty strings, so an entry can be built without them;
    /// all times are kept as strings, not DateTime values.
    /// </summary>
    private sealed record FeedCacheEntry(
        string Url,
        string FetchedUtc,
        List<string> Domains,
        string ETag = "",
        string LastModifiedUtc = "");

    private sealed record DownloadCategoryFeedResult(
        bool NotModified,
        List<string> Domains,
        string ETag,
        string LastModifiedUtc);

    private readonly record struct FeedRefreshOutcome(bool Success, string Message);

    /// <summary>
    /// As a record struct it compares by value field by field, but the three lists compare by
    /// reference, so equal contents in different list instances are unequal.
    /// </summary>
    private readonly record struct ContentFilterConfigState(
        bool Enabled,
        bool MonitorEnabled,
        bool DnsHistoryEnabled,
        bool CustomDomainsEnabled,
        bool DnsLockdownEnabled,
        IReadOnlyList<string> Categories,
        IReadOnlyList<string> CustomDomains,
        IReadOnlyList<string> ExcludedDomains,
        string SecureUpstreamProvider);

    private readonly partial record struct ContentFilterTransitionSnapshot(
        bool PreviousEnabled,
        bool RequestedEnabled,
        bool UnboundWasActive,
        int SavedExternalDnsCount,
        int CurrentExternalDnsCount);
}
