/*
 * Turns firewall rules into canonical blocklist names, finds which blocklist rules already exist,
 * checks them against the rules the in-memory feed data calls for, plans chunked block rules, and
 * downloads feeds per level. GetSpamhausRuleReferencesAsync merges persisted references with live
 * firewall rules and keys them by the names ResolveCanonicalFireholRuleName produces.
 * HasRuleDriftAsync compares those names with SnapshotExpectedRuleNamesForEnforcedLevels, which
 * runs BuildPlannedRulesForLevel again on a copy of the per-level CIDRs. The shared fields
 * (_cidrsByLevel, ranges, custom data) are read and replaced only under _sync.
 * DownloadAndParseFeedsAsync produces the per-level lists and the HTTP cache entries that the next
 * download run takes as input.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using GarvaTor.Contracts;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Service.Services;

public sealed partial class DropManager
{
    // normalize FireHOL display names
    private static string TryCanonicalizeFireholRuleLabel(string value)
    {
        // Normalization comes first; a blank result returns the empty string, which callers treat
        // as "no canonical name".
        var normalized = NormalizeCanonicalBlocklistName(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // Names already in one of the known rule-name or feed-allow forms are returned as
        // normalized, so canonical names map to themselves.
        if (normalized.StartsWith(RuleNamePrefix, StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(LegacyRuleNamePrefix, StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("GarvaTor-Blocklist-FireHOL-Hot-", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(FeedAllowRuleServiceName, StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(FeedAllowRuleProgramName, StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(LegacyFeedAllowRuleServiceName, StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(LegacyFeedAllowRuleProgramName, StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        // Splitting with RemoveEmptyEntries and TrimEntries makes repeated spaces harmless, so the
        // token counts below depend only on the words.
        var parts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 6
            && parts[0].Equals("GarvaTor", StringComparison.OrdinalIgnoreCase)
            && (parts[1].Equals("BlockList", StringComparison.OrdinalIgnoreCase) || parts[1].Equals("Blocklist", StringComparison.OrdinalIgnoreCase))
            && parts[2].Equals("Level", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lvl)
            && (parts[4].Equals("In", StringComparison.OrdinalIgnoreCase) || parts[4].Equals("Out", StringComparison.OrdinalIgnoreCase))
            && (parts[5].Equals("V4", StringComparison.OrdinalIgnoreCase) || parts[5].Equals("V6", StringComparison.OrdinalIgnoreCase)))
        {
            // "GarvaTor BlockList Level 2 out V4" becomes "{prefix}-L2-Out-v4". This form has no
            // chunk suffix.
            return $"{RuleNamePrefix}-L{lvl}-{CultureInfo.InvariantCulture.TextInfo.ToTitleCase(parts[4].ToLowerInvariant())}-{parts[5].ToLowerInvariant()}";
        }

        // The seven-token form carries a trailing chunk number. "GarvaTor BlockList Level 3 in v6
        // 2" becomes "{prefix}-L3-In-v6-002", the same shape BuildPlannedRulesForLevel gives its
        // rule names.
        if (parts.Length == 7
            && parts[0].Equals("GarvaTor", StringComparison.OrdinalIgnoreCase)
            && (parts[1].Equals("BlockList", StringComparison.OrdinalIgnoreCase) || parts[1].Equals("Blocklist", StringComparison.OrdinalIgnoreCase))
            && parts[2].Equals("Level", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lvlPart)
            && (parts[4].Equals("In", StringComparison.OrdinalIgnoreCase) || parts[4].Equals("Out", StringComparison.OrdinalIgnoreCase))
            && (parts[5].Equals("V4", StringComparison.OrdinalIgnoreCase) || parts[5].Equals("V6", StringComparison.OrdinalIgnoreCase))
            && int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var partNo))
        {
            // The 000 format only sets a minimum width: chunk 2 gives "002" and chunk 1234 stays
            // "1234". The level is not clamped here.
            return $"{RuleNamePrefix}-L{lvlPart}-{CultureInfo.InvariantCulture.TextInfo.ToTitleCase(parts[4].ToLowerInvariant())}-{parts[5].ToLowerInvariant()}-{partNo:000}";
        }

        // Any other label is not recognized and yields the empty string.
        return string.Empty;
    }

    // prefer ruleName
    private static string ResolveCanonicalFireholRuleName(FirewallRuleInfo rule)
    {
        if (rule is null)
        {
            return string.Empty;
        }

        var fromRuleName = TryCanonicalizeFireholRuleLabel(rule.RuleName);
        if (!string.IsNullOrWhiteSpace(fromRuleName))
        {
            return fromRuleName;
        }

        // DisplayName is only the fallback, used when RuleName does not canonicalize.
        var fromDisplayName = TryCanonicalizeFireholRuleLabel(rule.DisplayName);
        if (!string.IsNullOrWhiteSpace(fromDisplayName))
        {
            return fromDisplayName;
        }

        return string.Empty;
    }

    // discover persisted + firewall rules
    private async Task<List<BlocklistRuleReference>> GetSpamhausRuleReferencesAsync(CancellationToken cancellationToken)
    {
        var timer = Stopwatch.StartNew();
        // Keys are compared case-insensitively. A later entry with the same canonical name
        // replaces an earlier one, so a live rule found below overrides a persisted reference.
        var refsByCanonical = new Dictionary<string, BlocklistRuleReference>(StringComparer.OrdinalIgnoreCase);

        var persistedRefs = await GetPersistedSpamhausRuleReferencesAsync(cancellationToken);
        var persistedCount = 0;
        foreach (var persisted in persistedRefs)
        {
            // A persisted reference with no canonical name is dropped, because it could not be
            // keyed or compared.
            if (string.IsNullOrWhiteSpace(persisted.CanonicalRuleName))
            {
                continue;
            }

            refsByCanonical[persisted.CanonicalRuleName] = persisted;
            persistedCount++;
        }

        var discoveryLabels = BuildSpamhausDiscoveryLabels();
        var liveRules = await WithBlocklistFirewallGateAsync(
            ct => _firewallAdapter.QueryRulesByLabelAsync(discoveryLabels, ct),
            cancellationToken);
        var discovered = 0;
        // Only rules passing LooksLikeFireholOrLegacyBlocklistRule are taken; custom blocklist
        // rules are not part of this set.
        foreach (var rule in liveRules.Where(LooksLikeFireholOrLegacyBlocklistRule))
        {
            var actualRuleName = (rule?.RuleName ?? string.Empty).Trim();
            // When canonicalization fails, the real rule name becomes the key. Matching rules with
            // unrecognized labels, such as "GarvaTor Spamhaus ..." display names, are still
            // tracked.
            var canonicalRuleName = ResolveCanonicalFireholRuleName(rule);
            if (string.IsNullOrWhiteSpace(canonicalRuleName))
            {
                canonicalRuleName = actualRuleName;
            }

            // A rule with no real name is skipped, since the reference must name an actual rule to
            // address it.
            if (string.IsNullOrWhiteSpace(actualRuleName) || string.IsNullOrWhiteSpace(canonicalRuleName))
            {
                continue;
            }

            refsByCanonical[canonicalRuleName] = new BlocklistRuleReference(actualRuleName, canonicalRuleName);
            discovered++;
        }

        // The result is sorted by canonical name, then by actual name, so the order does not
        // depend on the order of the query results.
        var refs = refsByCanonical.Values
            .OrderBy(x => x.CanonicalRuleName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ActualRuleName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        timer.Stop();
        Console.WriteLine($"Blocklist rule-name query complete: persisted={persistedCount}, discovered={discovered}, matched={refs.Count}, elapsedMs={timer.ElapsedMilliseconds}.");
        return refs;
    }

    private async Task<List<string>> GetSpamhausRuleNamesAsync(CancellationToken cancellationToken)
    {
        var refs = await GetSpamhausRuleReferencesAsync(cancellationToken);
        // Only canonical names are returned, so drift checks compare normalized forms and not
        // whatever name each rule carries.
        return refs
            .Select(x => x.CanonicalRuleName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // matches hot and main rules
    private static bool LooksLikeFireholOrLegacyBlocklistRule(FirewallRuleInfo rule)
    {
        if (rule is null)
        {
            return false;
        }

        // RuleName prefixes are checked first; the display-name patterns are tried only when
        // RuleName matches neither prefix.
        var ruleName = (rule.RuleName ?? string.Empty).Trim();
        if (ruleName.StartsWith(RuleNamePrefix, StringComparison.OrdinalIgnoreCase)
            || ruleName.StartsWith(LegacyRuleNamePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var displayName = (rule.DisplayName ?? string.Empty).Trim();
        // The display patterns also accept hot, feed-allow and Spamhaus labels. Discovery
        // therefore returns rules that HasRuleDriftAsync later filters out.
        return displayName.StartsWith("GarvaTor-Blocklist-FireHOL-", StringComparison.OrdinalIgnoreCase)
               || displayName.StartsWith("GarvaTor-BlockList-FireHOL-", StringComparison.OrdinalIgnoreCase)
               || displayName.StartsWith("GarvaTor BlockList Level ", StringComparison.OrdinalIgnoreCase)
               || displayName.StartsWith("GarvaTor FireHOL Hot ", StringComparison.OrdinalIgnoreCase)
               || displayName.StartsWith("GarvaTor Blocklist Feed Allow Out", StringComparison.OrdinalIgnoreCase)
               || displayName.StartsWith("GarvaTor Spamhaus ", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeCustomBlocklistRule(FirewallRuleInfo rule)
    {
        if (rule is null)
        {
            return false;
        }

        var ruleName = (rule.RuleName ?? string.Empty).Trim();
        // This matches custom rules by the same RuleName-then-DisplayName order, but with the
        // custom prefixes only.
        if (ruleName.StartsWith(CustomRuleNamePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var displayName = (rule.DisplayName ?? string.Empty).Trim();
        return displayName.StartsWith("GarvaTor-Blocklist-Custom-", StringComparison.OrdinalIgnoreCase)
               || displayName.StartsWith("GarvaTor BlockList Custom ", StringComparison.OrdinalIgnoreCase);
    }

    // wipe in-memory state
    private void ClearBlocklistMemory()
    {
        // Everything is reset inside one lock, so readers taking _sync never see a half-cleared
        // state. Most collections are replaced with new instances, while _hotPromotedCidrs is
        // cleared in place. The MinValue refresh times are earlier than any real timestamp.
        lock (_sync)
        {
            _cidrs = new List<string>();
            _cidrsByLevel = new Dictionary<int, List<string>>();
            RebuildSummaryCountsLocked();
            _previewLevelEntryCounts = new Dictionary<int, int>();
            _rangesV4 = new List<RangeV4>();
            _rangesV6 = new List<RangeV6>();
            _rangesV4ByLevel = new Dictionary<int, List<RangeV4>>();
            _rangesV6ByLevel = new Dictionary<int, List<RangeV6>>();
            _nextRefreshUtc = DateTimeOffset.MinValue;
            _customCidrs = new List<string>();
            RebuildSummaryCountsLocked();
            _customRangesV4 = new List<RangeV4>();
            _customRangesV6 = new List<RangeV6>();
            _customSourceFingerprint = string.Empty;
            _customNextRefreshUtc = DateTimeOffset.MinValue;
            _customAppliedRuleCount = 0;
            _hotPromotedCidrs.Clear();
            ClearMatchCacheLocked();
        }
    }

    /// <summary>
    /// Takes _sync and delegates. The Locked variant assumes the caller already holds the lock.
    /// </summary>
    private bool HasLevelCoverage(IReadOnlyCollection<int> levels)
    {
        lock (_sync)
        {
            return HasLevelCoverageLocked(levels);
        }
    }

    private bool HasLevelCoverageLocked(IReadOnlyCollection<int> levels)
    {
        // Every requested level needs at least one stored CIDR. A missing, null or empty list
        // returns false at once. If normalization yields no levels, the loop does not run and the
        // result is true.
        var normalized = NormalizeLevelsAllowEmpty(levels);
        foreach (var level in normalized)
        {
            if (!_cidrsByLevel.TryGetValue(level, out var entries) || entries is null || entries.Count == 0)
            {
                return false;
            }
        }

        return true;
    }

    private HashSet<string> SnapshotExpectedRuleNamesForEnforcedLevels(IReadOnlyCollection<int>? enforceLevels = null)
    {
        // When no levels are passed, the enforced levels from runtime state are used.
        var normalizedLevels = NormalizeLevelsAllowEmpty(enforceLevels ?? _runtimeState.BlocklistEnforcedLevels);
        Dictionary<int, List<string>> memory;
        lock (_sync)
        {
            // Each level's list is copied under the lock, so the planning below runs outside the
            // lock on a stable snapshot.
            memory = _cidrsByLevel.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        }

        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var level in normalizedLevels)
        {
            // A level with no stored data plans no rules, so none of its names are expected.
            var levelCidrs = memory.TryGetValue(level, out var entries) ? entries : new List<string>();
            levelCidrs = ApplyWhitelistToCidrs(levelCidrs);
            // Null is passed for truncatedLevels, so truncation is not recorded here. The
            // whitelist is applied first, just as before planning real rules, so the names line
            // up.
            var plannedRules = BuildPlannedRulesForLevel(level, levelCidrs, null);
            foreach (var plan in plannedRules)
            {
                expected.Add(plan.RuleName);
            }
        }

        return expected;
    }

    private async Task<bool> HasRuleDriftAsync(IReadOnlyCollection<string> expectedRuleNames, CancellationToken cancellationToken)
    {
        // Expected names are trimmed and blanks dropped, so stray whitespace does not count as
        // drift.
        var expected = new HashSet<string>(expectedRuleNames.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
        var actualRuleNames = await GetSpamhausRuleNamesAsync(cancellationToken);

        var actual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var actualRule in actualRuleNames)
        {
            // A legacy shared rule name counts as drift right away, whatever the other rules are.
            if (IsLegacySharedRuleName(actualRule))
            {
                return true;
            }

            // hot hit block is handled by hot enforcement
            if (actualRule.StartsWith("GarvaTor-Blocklist-FireHOL-Hot-", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only names that yield a positive level are compared. For example,
            // "GarvaTor-Blocklist-FireHOL-L2-Out-v4-001" gives 2, while custom, feed-allow and
            // unparseable names give 0 and are ignored.
            var parsedLevel = TryExtractRuleLevel(actualRule);
            if (parsedLevel <= 0)
            {
                continue;
            }

            actual.Add(actualRule);
        }

        // Drift means the sets differ in either direction: an expected rule is missing or an extra
        // level rule exists.
        return !actual.SetEquals(expected);
    }

    private static int TryExtractRuleLevel(string ruleName)
    {
        var normalized = (ruleName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return 0;
        }

        var prefix = "GarvaTor-Blocklist-FireHOL-L";
        if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var start = prefix.Length;
        var p = start;
        while (p < normalized.Length && char.IsDigit(normalized[p]))
        {
            p++;
        }

        // At least one digit is required, followed at once by a hyphen. "…-L12-Out" passes, while
        // "…-L-Out" and a name ending in "…-L12" return 0.
        if (p <= start || p >= normalized.Length || normalized[p] != '-')
        {
            return 0;
        }

        var levelRaw = normalized[start..p];
        // A digit run too long for int fails the parse and returns 0 instead of throwing.
        if (!int.TryParse(levelRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
        {
            return 0;
        }

        return ClampLevel(level);
    }

    private static List<PlannedRule> BuildPlannedRulesForLevel(int level, IReadOnlyList<string> levelCidrs, ISet<int>? truncatedLevels)
    {
        var v4 = new List<string>();
        var v6 = new List<string>();
        // A null list plans no rules. CIDRs that IsEnforceableCidr rejects are dropped before they
        // are sorted by family.
        foreach (var candidate in levelCidrs ?? Array.Empty<string>())
        {
            if (!IsEnforceableCidr(candidate))
            {
                continue;
            }

            if (IsIpv6Cidr(candidate))
            {
                v6.Add(candidate);
            }
            else
            {
                v4.Add(candidate);
            }
        }

        // Each family keeps at most its first 14,400 CIDRs in input order, and the level is
        // recorded when a set is given. At 180 per chunk, that is at most 80 rules per direction
        // per family.
        const int MaxCidrsPerSide = 14_400;
        if (v4.Count > MaxCidrsPerSide)
        {
            v4 = v4.Take(MaxCidrsPerSide).ToList();
            truncatedLevels?.Add(level);
        }

        if (v6.Count > MaxCidrsPerSide)
        {
            v6 = v6.Take(MaxCidrsPerSide).ToList();
            truncatedLevels?.Add(level);
        }

        var plannedRules = new List<PlannedRule>();
        // Rules come out in the order Out v4, Out v6, In v4, In v6, and chunk numbers restart at 1
        // for each pair. For example, 400 v4 CIDRs give chunks of 180, 180 and 40, named
        // Out-v4-001 to 003 and In-v4-001 to 003.
        foreach (var direction in new[] { "Out", "In" })
        {
            foreach (var family in new[] { ("v4", v4), ("v6", v6) })
            {
                var ruleFamily = family.Item1;
                var familyCidrs = family.Item2;
                if (familyCidrs.Count == 0)
                {
                    continue;
                }

                var chunkIndex = 1;
                foreach (var chunk in ChunkCidrs(familyCidrs, 180))
                {
                    var remoteAddress = string.Join(",", chunk);
                    if (string.IsNullOrWhiteSpace(remoteAddress))
                    {
                        continue;
                    }

                    // This name is the seven-token canonical form, which lets discovery and drift
                    // checks match planned rules to live ones.
                    var ruleName = $"{RuleNamePrefix}-L{level}-{direction}-{ruleFamily}-{chunkIndex:000}";
                    var displayName = ruleName;
                    // Each rule blocks all protocols and ports toward its comma-joined scope. Both
                    // directions get identical scopes.
                    var request = new FirewallRuleRequest(
                        AppIdentity: AnyIdentity,
                        Action: "Block",
                        Direction: direction,
                        Scope: remoteAddress,
                        Protocol: "All",
                        Profile: "profile1",
                        LocalScope: "ANY",
                        LocalPorts: "ANY",
                        RemotePorts: "ANY");

                    plannedRules.Add(new PlannedRule(ruleName, displayName, request));
                    chunkIndex++;
                }
            }
        }

        return plannedRules;
    }

    /// <summary>
    /// This follows the same scheme as BuildPlannedRulesForLevel, but names have no level and
    /// truncation is not reported.
    /// </summary>
    private static List<PlannedRule> BuildPlannedCustomRules(IReadOnlyList<string> customCidrs)
    {
        var v4 = new List<string>();
        var v6 = new List<string>();
        foreach (var candidate in customCidrs ?? Array.Empty<string>())
        {
            if (!IsEnforceableCidr(candidate))
            {
                continue;
            }

            if (IsIpv6Cidr(candidate))
            {
                v6.Add(candidate);
            }
            else
            {
                v4.Add(candidate);
            }
        }

        const int maxCidrsPerSide = 14_400;
        if (v4.Count > maxCidrsPerSide)
        {
            v4 = v4.Take(maxCidrsPerSide).ToList();
        }

        if (v6.Count > maxCidrsPerSide)
        {
            v6 = v6.Take(maxCidrsPerSide).ToList();
        }

        var plannedRules = new List<PlannedRule>();
        foreach (var direction in new[] { "Out", "In" })
        {
            foreach (var family in new[] { ("v4", v4), ("v6", v6) })
            {
                var ruleFamily = family.Item1;
                var familyCidrs = family.Item2;
                if (familyCidrs.Count == 0)
                {
                    continue;
                }

                var chunkIndex = 1;
                foreach (var chunk in ChunkCidrs(familyCidrs, 180))
                {
                    var remoteAddress = string.Join(",", chunk);
                    if (string.IsNullOrWhiteSpace(remoteAddress))
                    {
                        continue;
                    }

                    var ruleName = $"{CustomRuleNamePrefix}-{direction}-{ruleFamily}-{chunkIndex:000}";
                    var displayName = ruleName;
                    var request = new FirewallRuleRequest(
                        AppIdentity: AnyIdentity,
                        Action: "Block",
                        Direction: direction,
                        Scope: remoteAddress,
                        Protocol: "All",
                        Profile: "profile1",
                        LocalScope: "ANY",
                        LocalPorts: "ANY",
                        RemotePorts: "ANY");

                    plannedRules.Add(new PlannedRule(ruleName, displayName, request));
                    chunkIndex++;
                }
            }
        }

        return plannedRules;
    }

    /// <summary>
    /// Chunks keep the input order, and the last one holds the remainder: 181 CIDRs at size 180
    /// give 180 and 1. An empty list or a size of zero or less yields nothing. Chunks are produced
    /// lazily as the caller iterates.
    /// </summary>
    private static IEnumerable<List<string>> ChunkCidrs(IReadOnlyList<string> cidrs, int chunkSize)
    {
        if (cidrs.Count == 0 || chunkSize <= 0)
        {
            yield break;
        }

        for (var offset = 0; offset < cidrs.Count; offset += chunkSize)
        {
            var take = Math.Min(chunkSize, cidrs.Count - offset);
            var chunk = new List<string>(take);
            for (var i = 0; i < take; i++)
            {
                chunk.Add(cidrs[offset + i]);
            }

            yield return chunk;
        }
    }

    /// <summary>
    /// A chunk is closed on either limit: its item count, or the length of its comma-joined text.
    /// Blank entries are skipped and the rest are trimmed.
    /// </summary>
    private static IEnumerable<List<string>> ChunkCidrsWithScopeLimit(
        IReadOnlyList<string> cidrs,
        int maxItemsPerChunk,
        int maxScopeCharsPerChunk)
    {
        if (cidrs.Count == 0 || maxItemsPerChunk <= 0)
        {
            yield break;
        }

        // The character limit is at least 1, so a zero or negative limit cannot stop progress.
        var maxChars = Math.Max(1, maxScopeCharsPerChunk);
        var chunk = new List<string>(Math.Min(maxItemsPerChunk, cidrs.Count));
        var currentChars = 0;

        foreach (var raw in cidrs)
        {
            var cidr = (raw ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cidr))
            {
                continue;
            }

            // The candidate's cost includes the comma that will precede it when the chunk already
            // has items.
            var candidateChars = cidr.Length + (chunk.Count > 0 ? 1 : 0);
            var exceedsItemLimit = chunk.Count >= maxItemsPerChunk;
            var exceedsScopeLimit = currentChars + candidateChars > maxChars;
            if ((exceedsItemLimit || exceedsScopeLimit) && chunk.Count > 0)
            {
                yield return chunk;
                chunk = new List<string>(Math.Min(maxItemsPerChunk, cidrs.Count));
                currentChars = 0;
            }

            chunk.Add(cidr);
            // The running length matches the joined text, counting a comma for every item after
            // the first.
            currentChars += cidr.Length + (chunk.Count > 1 ? 1 : 0);
        }

        if (chunk.Count > 0)
        {
            yield return chunk;
        }
    }

    // parse levels
    private static async Task<FeedLoadResult> DownloadAndParseFeedsAsync(
        IReadOnlyList<int> levels,
        IReadOnlyDictionary<int, List<string>> previousByLevel,
        IReadOnlyDictionary<string, FeedHttpCacheEntry> previousFeedHttpCacheByUrl,
        CancellationToken cancellationToken,
        Action<int, int, int>? progress = null)
    {
        // allUnique spans all levels, so a CIDR listed in several levels counts once in the
        // combined list and in progress totals. levelUnique still keeps it in each level's own
        // list.
        var allUnique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byLevel = new Dictionary<int, List<string>>();
        var nextFeedHttpCacheByUrl = new Dictionary<string, FeedHttpCacheEntry>(StringComparer.OrdinalIgnoreCase);
        var lastReportedCount = 0;

        foreach (var level in NormalizeLevels(levels))
        {
            var levelUnique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var feedUris = GetFeedUrisForLevel(level);
            var levelHasSingleSource = feedUris.Count == 1;

            // This receives each normalized CIDR. Only CIDRs new across all levels advance
            // progress, and a report goes out once FeedPreviewProgressBatch new ones have arrived
            // since the last report. Exceptions from the callback are swallowed, so progress
            // reporting cannot abort the download.
            void HandleNormalizedCidr(string normalized)
            {
                if (!allUnique.Add(normalized))
                {
                    return;
                }

                var reportCount = allUnique.Count;
                if (reportCount - lastReportedCount < FeedPreviewProgressBatch)
                {
                    return;
                }

                lastReportedCount = reportCount;
                try
                {
                    progress?.Invoke(level, levelUnique.Count, reportCount);
                }
                catch
                {
                }
            }

            foreach (var uri in feedUris)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var uriKey = uri.AbsoluteUri;
                // The previous cache entry only pairs with reuse of previousByLevel, which holds
                // the merged list for the whole level. With several URLs, a not-modified answer
                // for one could not be matched to its share of that list.
                previousFeedHttpCacheByUrl.TryGetValue(uriKey, out var previousHttpCache);
                // conditional only when one URL in level
                var download = await DownloadFeedWithConditionalAsync(
                    uri,
                    levelHasSingleSource ? previousHttpCache : null,
                    cancellationToken);
                // The new cache entry is stored for every URL, including those fetched without
                // validators, so the next run has one to use.
                nextFeedHttpCacheByUrl[uriKey] = download.NextCacheEntry;

                if (download.NotModified)
                {
                    // The previous entries are added directly, not through HandleNormalizedCidr.
                    // The reused CIDRs therefore reach byLevel and the combined list without
                    // triggering batched progress reports.
                    if (previousByLevel.TryGetValue(level, out var previousLevelCidrs) && previousLevelCidrs is not null)
                    {
                        foreach (var prev in previousLevelCidrs)
                        {
                            if (!string.IsNullOrWhiteSpace(prev))
                            {
                                levelUnique.Add(prev);
                                allUnique.Add(prev);
                            }
                        }

                        // The reused level list stands in for this URL's content, and the loop
                        // moves on to the next URL.
                        continue;
                    }

                    // no previous entries to reuse: fetch again without validators
                    var fullDownload = await DownloadFeedWithConditionalAsync(uri, null, cancellationToken);
                    // The full download's entry replaces the one stored above. If it still reports
                    // not modified, nothing is parsed for this URL.
                    nextFeedHttpCacheByUrl[uriKey] = fullDownload.NextCacheEntry;
                    if (!fullDownload.NotModified)
                    {
                        ParseFeed(fullDownload.Content, levelUnique, HandleNormalizedCidr);
                    }

                    continue;
                }

                ParseFeed(download.Content, levelUnique, HandleNormalizedCidr);
            }

            // Each level's list is sorted with an ordinal, case-insensitive comparer, which gives
            // the planned rule chunks a stable order.
            var levelCidrs = levelUnique.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            byLevel[level] = levelCidrs;
            // Resetting the mark lets the next level's batching count from the current total. The
            // report right after always goes out once per level, whatever the batch size.
            lastReportedCount = allUnique.Count;
            try
            {
                progress?.Invoke(level, levelUnique.Count, allUnique.Count);
            }
            catch
            {
            }
        }

        // The result holds the sorted combined list, the per-level lists and a cache map that has
        // only the URLs visited in this run.
        return new FeedLoadResult(
            allUnique.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(),
            byLevel,
            nextFeedHttpCacheByUrl);
    }
}
