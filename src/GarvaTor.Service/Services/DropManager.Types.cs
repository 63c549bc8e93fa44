/*
 * Nested helper types for DropManager: a persisted cache shape, a match result, planned and
 * referenced firewall rules, a feed download outcome, and a disposable lease that hands a
 * foreground mutation back to its owner at most once.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage;

namespace GarvaTor.Service.Services;

public sealed partial class DropManager
{
    /// <summary>
    /// Cache state with init-only properties; timestamps and the last error are kept as strings
    /// that default to empty.
    /// </summary>
    private sealed class DropCacheDocument
    {
        public int Level { get; init; }
        public string LevelsCsv { get; init; } = string.Empty;
        public List<string> Cidrs { get; init; } = new();
        public Dictionary<string, List<string>>? LevelCidrs { get; init; }
        public Dictionary<string, FeedHttpCacheEntry>? FeedHttpCache { get; init; }
        public string LastRefreshAttemptUtc { get; init; } = string.Empty;
        public string LastRefreshSuccessUtc { get; init; } = string.Empty;
        public string NextRefreshUtc { get; init; } = string.Empty;
        public string LastRefreshError { get; init; } = string.Empty;
    }

    public readonly record struct DropMatchResult(bool Listed, string LevelTag)
    {
        /// <summary>
        /// Shared result for an address that is not listed, carrying an empty level tag.
        /// </summary>
        public static readonly DropMatchResult NotListed = new(false, string.Empty);
    }

    private sealed record PlannedRule(
        string RuleName,
        string DisplayName,
        FirewallRuleRequest Request);

    private sealed record BlocklistRuleReference(
        string ActualRuleName,
        string CanonicalRuleName);

    private sealed record FeedDownloadResult(
        bool NotModified,
        string Content,
        FeedHttpCacheEntry NextCacheEntry);

    private sealed class ForegroundMutationLease(DropManager owner) : IDisposable
    {
        private DropManager? _owner = owner;

        public void Dispose()
        {
            // Swapping in null means repeated or concurrent Dispose calls release the lease at
            // most once.
            DropManager? owner = Interlocked.Exchange(ref _owner, null);
            owner?.ReleaseForegroundMutationLease();
        }
    }
}
