/*
 * Decides whether managed blocklist firewall rules have drifted from the persisted rule names and
 * need repair, runs firewall calls one at a time behind a shared gate, and computes entry and
 * planned-rule counts. The repair check first reads persisted managed rules, then queries live
 * rules under the gate, handling level-based feed rules and custom rules separately. Rule counts
 * split enforceable CIDRs by address family into chunks, and each chunk yields an inbound and an
 * outbound rule. CountCidrsForLevels takes _sync itself, while RebuildSummaryCountsLocked reads
 * _cidrsByLevel and _customCidrs without taking it.
 */
using System.Collections.Concurrent;
using System.Collections;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.ServiceProcess;
using GarvaTor.Core;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using Microsoft.Win32;

namespace GarvaTor.Service.Services;

public sealed partial class DropManager
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan RefreshRetryInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan StartupDeferredWorkDelay = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Handed to the runtime state when a foreground mutation lease is released, which pushes
    /// optional background firewall work back by this delay.
    /// </summary>
    private static readonly TimeSpan ForegroundMutationResumeDelay = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Each level maps to an array of URIs, so a level could draw from several sources; levels 1 to
    /// 4 each have one.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, Uri[]> FeedUrisByLevel = new Dictionary<int, Uri[]>
    {
        [1] = new[] { new Uri("https://iplists.firehol.org/files/firehol_level1.netset") },
        [2] = new[] { new Uri("https://iplists.firehol.org/files/firehol_level2.netset") },
        [3] = new[] { new Uri("https://iplists.firehol.org/files/firehol_level3.netset") },
        [4] = new[] { new Uri("https://iplists.firehol.org/files/firehol_level4.netset") }
    };
    /// <summary>
    /// Provider keys match regardless of case, and each provider lists both IPv4 and IPv6
    /// addresses.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> SecureUpstreamWhitelistCidrs = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["cloudflare"] = ["1.1.1.1", "1.0.0.1", "2606:4700:4700::1111", "2606:4700:4700::1001"],
        ["quad9"] = ["9.9.9.9", "149.112.112.112", "2620:fe::fe", "2620:fe::9"],
        ["google"] = ["8.8.8.8", "8.8.4.4", "2001:4860:4860::8888", "2001:4860:4860::8844"],
        ["adguard"] = ["94.140.14.14", "94.140.15.15", "2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff"]
    };
    /// <summary>
    /// One static client shared by every DropManager instance.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    /// <summary>
    /// Returns true when live firewall rules disagree with the persisted managed rules. It returns
    /// false when background firewall work is not allowed or when neither blocklist kind is
    /// enforced.
    /// </summary>
    private async Task<bool> NeedsManagedBlocklistRepairAsync(CancellationToken cancellationToken)
    {
        if (!_runtimeState.IsOptionalFirewallBackgroundAllowed())
        {
            return false;
        }

        var fireholEnforced = _runtimeState.BlocklistEnabled;
        var customEnforced = _runtimeState.BlocklistCustomEnforced;
        if (!fireholEnforced && !customEnforced)
        {
            return false;
        }

        var managedRules = await QueryManagedBlocklistRulesAsync(cancellationToken);
        // Persisted names are canonicalized and blank results are dropped, so unrecognized names
        // never count as expected rules.
        var persistedFireholNames = managedRules
            .Where(x => LooksLikeManagedFireholRuleName(x.RuleName))
            .Select(x => TryCanonicalizeFireholRuleLabel(x.RuleName))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var persistedCustomNames = managedRules
            .Where(x => LooksLikeManagedCustomRuleName(x.RuleName))
            .Select(x => NormalizeCanonicalBlocklistName(x.RuleName))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (fireholEnforced)
        {
            // The query runs under the firewall gate so it cannot interleave with other gated
            // firewall operations.
            var liveFireholRules = (await WithBlocklistFirewallGateAsync(
                    ct => _firewallAdapter.QueryRulesByLabelAsync(BuildSpamhausDiscoveryLabels(null), ct),
                    cancellationToken))
                .Where(LooksLikeFireholOrLegacyBlocklistRule)
                .ToList();

            if (liveFireholRules.Count == 0)
            {
                // Persisted rules with no live counterpart mean rules were removed. If both sides
                // are empty, the check falls through to the custom rules.
                if (persistedFireholNames.Count > 0)
                {
                    return true;
                }
            }
            else
            {
                var liveFireholNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var rule in liveFireholRules)
                {
                    var currentRuleName = (rule.RuleName ?? string.Empty).Trim();
                    var canonicalRuleName = ResolveCanonicalFireholRuleName(rule);
                    if (string.IsNullOrWhiteSpace(currentRuleName) || string.IsNullOrWhiteSpace(canonicalRuleName))
                    {
                        continue;
                    }

                    liveFireholNames.Add(canonicalRuleName);
                    // Repair is needed if a live rule's canonical name was never persisted, or if
                    // its trimmed actual name differs from the canonical form, ignoring case.
                    if (!persistedFireholNames.Contains(canonicalRuleName) ||
                        !currentRuleName.Equals(canonicalRuleName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                // Catches persisted names that have no live rule. When nothing is persisted, the
                // first valid live rule has already returned true above.
                if (persistedFireholNames.Count > 0 && !persistedFireholNames.SetEquals(liveFireholNames))
                {
                    return true;
                }
            }
        }

        if (customEnforced)
        {
            // Discovery uses the persisted custom names, or the expected names snapshot when none
            // are persisted. Names are sorted so the label list is in a stable order.
            var discoveryLabels = persistedCustomNames.Count > 0
                ? persistedCustomNames.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()
                : SnapshotExpectedCustomRuleNames().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            if (discoveryLabels.Count == 0)
            {
                return false;
            }

            var liveCustomRules = (await WithBlocklistFirewallGateAsync(
                    ct => _firewallAdapter.QueryRulesByLabelAsync(discoveryLabels, ct),
                    cancellationToken))
                .Where(LooksLikeCustomBlocklistRule)
                .ToList();

            if (liveCustomRules.Count == 0)
            {
                // Live rules are missing, so repair is needed only if some were persisted.
                return persistedCustomNames.Count > 0;
            }

            var liveCustomNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in liveCustomRules)
            {
                var currentRuleName = (rule.RuleName ?? string.Empty).Trim();
                // The display name, when present, takes precedence over the rule name for the
                // canonical comparison.
                var canonicalRuleName = NormalizeCanonicalBlocklistName(string.IsNullOrWhiteSpace(rule.DisplayName) ? currentRuleName : rule.DisplayName);
                if (string.IsNullOrWhiteSpace(currentRuleName) || string.IsNullOrWhiteSpace(canonicalRuleName))
                {
                    continue;
                }

                liveCustomNames.Add(canonicalRuleName);
                if (!persistedCustomNames.Contains(canonicalRuleName) ||
                    !currentRuleName.Equals(canonicalRuleName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (persistedCustomNames.Count > 0 && !persistedCustomNames.SetEquals(liveCustomNames))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Background work is deferred before the gate is released, so gated background work waiting
    /// for the gate still sees the deferral.
    /// </summary>
    private void ReleaseForegroundMutationLease()
    {
        _runtimeState.DeferOptionalFirewallBackgroundWork(ForegroundMutationResumeDelay);
        try
        {
            // A gate that is already released or disposed throws here. The exception is swallowed
            // so the deferral bookkeeping still runs.
            _firewallOperationGate.Release();
        }
        catch
        {
            // Ignore unbalanced or disposed gate release.
        }
        DeferForForegroundMutation("foreground-mutation-release");
    }

    /// <summary>
    /// Cancellation is checked again after the wait, because the token may fire while waiting. The
    /// gate is released in finally even when the action throws.
    /// </summary>
    private async Task<T> WithBlocklistFirewallGateAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        await _firewallOperationGate.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            return await action(cancellationToken);
        }
        finally
        {
            _firewallOperationGate.Release();
        }
    }

    /// <summary>
    /// Sums stored CIDR counts for the normalized levels under _sync. Levels with no entry or a
    /// null list add zero.
    /// </summary>
    private int CountCidrsForLevels(IEnumerable<int> levels)
    {
        var normalizedLevels = NormalizeLevelsAllowEmpty(levels);
        lock (_sync)
        {
            var total = 0;
            foreach (var level in normalizedLevels)
            {
                if (_cidrsByLevel.TryGetValue(level, out var values))
                {
                    total += values?.Count ?? 0;
                }
            }
            return Math.Max(0, total);
        }
    }

    /// <summary>
    /// Predicts how many firewall rules the CIDRs will need. Non-enforceable entries are skipped,
    /// and each family is capped at chunkSize times MaxRuleChunksPerFamilyDirection entries;
    /// entries past the cap are not counted.
    /// </summary>
    private static int CountPlannedRulesForCidrs(IReadOnlyList<string> cidrs, int chunkSize, int maxScopeCharsPerChunk = 0)
    {
        var v4 = new List<string>();
        var v6 = new List<string>();
        foreach (var cidr in cidrs ?? Array.Empty<string>())
        {
            if (!IsEnforceableCidr(cidr))
            {
                continue;
            }

            if (IsIpv6Cidr(cidr))
            {
                v6.Add(cidr);
            }
            else
            {
                v4.Add(cidr);
            }
        }

        // A zero or negative chunk size is treated as 1, which keeps the divisions below valid.
        var safeChunkSize = Math.Max(1, chunkSize);
        var maxEntriesPerFamily = safeChunkSize * MaxRuleChunksPerFamilyDirection;
        if (v4.Count > maxEntriesPerFamily)
        {
            v4 = v4.Take(maxEntriesPerFamily).ToList();
        }

        if (v6.Count > maxEntriesPerFamily)
        {
            v6 = v6.Take(maxEntriesPerFamily).ToList();
        }

        // Uses count only: 361 items at 180 per chunk gives ceiling(2.006), which is 3 chunks.
        int CountChunksByCountOnly(int itemCount, int perChunk)
        {
            if (itemCount <= 0)
            {
                return 0;
            }

            return (int)Math.Ceiling(itemCount / (double)perChunk);
        }

        int CountChunksByCountAndScope(IReadOnlyList<string> items, int perChunk, int maxScopeChars)
        {
            var chunks = 0;
            var currentCount = 0;
            var currentScopeChars = 0;

            foreach (var item in items)
            {
                var normalized = (item ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                var scopeDelta = normalized.Length + (currentCount > 0 ? 1 : 0);
                var wouldExceedCount = currentCount >= perChunk;
                var wouldExceedScope = currentScopeChars + scopeDelta > maxScopeChars;
                // The currentCount > 0 guard means an item longer than the limit still gets a
                // chunk of its own instead of looping or being dropped.
                if ((wouldExceedCount || wouldExceedScope) && currentCount > 0)
                {
                    chunks += 1;
                    currentCount = 0;
                    currentScopeChars = 0;
                }

                currentCount += 1;
                // The separator is counted only from the second item in a chunk onward, matching
                // the scopeDelta computed above.
                currentScopeChars += normalized.Length + (currentCount > 1 ? 1 : 0);
            }

            if (currentCount > 0)
            {
                chunks += 1;
            }

            return chunks;
        }

        var v4ChunkCount = maxScopeCharsPerChunk > 0
            ? CountChunksByCountAndScope(v4, safeChunkSize, Math.Max(1, maxScopeCharsPerChunk))
            : CountChunksByCountOnly(v4.Count, safeChunkSize);
        var v6ChunkCount = maxScopeCharsPerChunk > 0
            ? CountChunksByCountAndScope(v6, safeChunkSize, Math.Max(1, maxScopeCharsPerChunk))
            : CountChunksByCountOnly(v6.Count, safeChunkSize);

        // One managed rule per family/direction chunk group.
        var total = 0;
        // Example: 361 IPv4 CIDRs, no IPv6 CIDRs and a chunk size of 180 give 3 chunks and 6
        // rules.
        if (v4ChunkCount > 0)
        {
            total += 2 * v4ChunkCount; // inbound + outbound for IPv4
        }
        if (v6ChunkCount > 0)
        {
            total += 2 * v6ChunkCount; // inbound + outbound for IPv6
        }
        return Math.Max(0, total);
    }

    /// <summary>
    /// Builds new dictionaries instead of clearing the old ones. Keys pass through ClampLevel, so
    /// if two stored keys clamp to the same level, the later one overwrites the earlier. Counts use
    /// a chunk size of 180 with no scope limit.
    /// </summary>
    private void RebuildSummaryCountsLocked()
    {
        _levelEntryCounts = new Dictionary<int, int>();
        _levelRuleCounts = new Dictionary<int, int>();

        foreach (var kv in _cidrsByLevel)
        {
            var level = ClampLevel(kv.Key);
            var cidrs = kv.Value ?? new List<string>();
            _levelEntryCounts[level] = Math.Max(0, cidrs.Count);
            _levelRuleCounts[level] = CountPlannedRulesForCidrs(cidrs, 180, 0);
        }

        _customRuleCount = CountPlannedRulesForCidrs(_customCidrs, 180, 0);
    }

    /// <summary>
    /// Walks the whole InnerException chain, so an access-denied socket error wrapped in other
    /// exceptions is still detected.
    /// </summary>
    private static bool IsSocketAccessDenied(Exception ex)
    {
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is SocketException socketEx && socketEx.SocketErrorCode == SocketError.AccessDenied)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Inclusive-looking start and end pairs for IPv4 addresses as 32-bit values and IPv6 addresses
    /// as 128-bit values.
    /// </summary>
    private readonly record struct RangeV4(uint Start, uint End);
    private readonly record struct RangeV6(UInt128 Start, UInt128 End);

    /// <summary>
    /// Holds the merged CIDR list, the per-level lists, and the HTTP cache validators keyed by feed
    /// URL.
    /// </summary>
    private sealed record FeedLoadResult(
        List<string> CombinedCidrs,
        Dictionary<int, List<string>> CidrsByLevel,
        Dictionary<string, FeedHttpCacheEntry> FeedHttpCacheByUrl);

    /// <summary>
    /// Stores the ETag and Last-Modified values from a feed response. Either may be null when the
    /// server did not send it.
    /// </summary>
    private sealed record FeedHttpCacheEntry(
        string? ETag,
        string? LastModifiedUtc);
}
