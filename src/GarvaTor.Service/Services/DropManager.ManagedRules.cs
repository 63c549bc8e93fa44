/*
 * Manages the blocklist firewall rules the service creates: it normalizes and classifies their
 * names, records them as managed rule records in the event repository, and removes them from the
 * firewall. Firewall changes go through WithBlocklistFirewallGateAsync and the firewall adapter.
 * In the upsert and removal paths here, repository records are written or marked deleted only
 * after the adapter reports success. Names pass through NormalizeCanonicalBlocklistName before
 * they are classified, hashed or stored, so names that differ only in the case of the
 * "GarvaTor-BlockList-" prefix match one record. Builders produce exact, wildcard and
 * display-style candidate names for current and older naming patterns so cleanup can find rules by
 * name.
 */
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage.Repositories;

namespace GarvaTor.Service.Services;

public sealed partial class DropManager
{
    private async Task<List<string>> GetPersistedCustomRuleLabelsAsync(CancellationToken cancellationToken)
    {
        // Reads the persisted references and returns their canonical names, skipping blank ones,
        // deduplicated case-insensitively and sorted so callers get a stable order.
        var references = await GetPersistedCustomRuleReferencesAsync(cancellationToken);
        return references
            .Select(static x => x.CanonicalRuleName)
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private async Task UpsertManagedBlocklistRuleAsync(string ruleName, FirewallRuleRequest request, CancellationToken cancellationToken, bool enabled = true)
    {
        // The name is canonicalized before it is hashed into RuleId, so the id depends on the
        // normalized prefix casing; a blank name is skipped and nothing is written.
        var canonicalName = NormalizeCanonicalBlocklistName(ruleName);
        if (string.IsNullOrWhiteSpace(canonicalName))
        {
            return;
        }

        // An identity that normalizes to blank is stored as AnyIdentity, and AppKey is derived
        // from that stored value, so the two always describe the same identity.
        var identity = AppIdentity.NormalizeForStorage(request.AppIdentity);
        if (string.IsNullOrWhiteSpace(identity))
        {
            identity = AnyIdentity;
        }

        // The "O" round-trip format gives an ISO 8601 UTC string; CreatedUtc and UpdatedUtc both
        // receive this same value on every upsert.
        var now = DateTimeOffset.UtcNow.ToString("O");
        await _eventRepository.UpsertBlocklistRuleAsync(new ManagedFirewallRuleRecord(
            RuleId: BuildManagedBlocklistRuleId(canonicalName),
            RuleName: canonicalName,
            AppIdentity: identity,
            AppKey: AppIdentity.NormalizeForKey(identity),
            Action: (request.Action ?? string.Empty).Trim(),
            Direction: (request.Direction ?? string.Empty).Trim(),
            Protocol: (request.Protocol ?? string.Empty).Trim(),
            Scope: (request.Scope ?? string.Empty).Trim(),
            Ports: (request.Ports ?? string.Empty).Trim(),
            Profile: string.IsNullOrWhiteSpace(request.Profile) ? "profile1" : request.Profile.Trim(),
            Enabled: enabled,
            Deleted: false,
            CreatedUtc: now,
            UpdatedUtc: now,
            DeletedUtc: string.Empty), cancellationToken);
    }

    /// <summary>
    /// Names that are blank, or that are not recognized by IsBlocklistManagedRuleName after
    /// normalization, are dropped without error. Only the remaining names reach the repository.
    /// </summary>
    private async Task MarkManagedBlocklistRulesDeletedAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
    {
        if (ruleNames is null || ruleNames.Count == 0)
        {
            return;
        }

        // Normalizing before the managed check and the Distinct means "GarvaTor-BlockList-x" and
        // "GarvaTor-Blocklist-x" collapse into one entry.
        var deduped = ruleNames
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Select(NormalizeCanonicalBlocklistName)
            .Where(IsBlocklistManagedRuleName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (deduped.Count == 0)
        {
            return;
        }

        await _eventRepository.MarkBlocklistRulesDeletedByNameAsync(deduped, cancellationToken);
    }

    /// <summary>
    /// Derives a stable id: the trimmed name is hashed with SHA-256 over UTF-8, and only the first
    /// 12 of the 32 bytes are kept. This gives 24 lowercase hex characters. The hash is
    /// case-sensitive, so callers pass the canonical name to keep one id per rule.
    /// </summary>
    private static string BuildManagedBlocklistRuleId(string ruleName)
    {
        var normalized = (ruleName ?? string.Empty).Trim();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(bytes[..12]).ToLowerInvariant();
    }

    /// <summary>
    /// True for rule names in the Firehol prefix family, the custom prefix family, or one of the
    /// four exact feed-allow names. All checks ignore case.
    /// </summary>
    private static bool IsBlocklistManagedRuleName(string ruleName)
    {
        var normalized = NormalizeCanonicalBlocklistName(ruleName ?? string.Empty);
        return LooksLikeManagedFireholRuleName(normalized) ||
               LooksLikeManagedCustomRuleName(normalized) ||
               normalized.Equals(FeedAllowRuleServiceName, StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(FeedAllowRuleProgramName, StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(LegacyFeedAllowRuleServiceName, StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(LegacyFeedAllowRuleProgramName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches names that start with the current or legacy rule prefix, plus the four feed-allow
    /// names, compared case-insensitively after canonicalization.
    /// </summary>
    private static bool LooksLikeManagedFireholRuleName(string ruleName)
    {
        var normalized = NormalizeCanonicalBlocklistName(ruleName ?? string.Empty);
        return normalized.StartsWith(RuleNamePrefix, StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith(LegacyRuleNamePrefix, StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(FeedAllowRuleServiceName, StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(FeedAllowRuleProgramName, StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(LegacyFeedAllowRuleServiceName, StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(LegacyFeedAllowRuleProgramName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeManagedCustomRuleName(string ruleName)
    {
        var normalized = NormalizeCanonicalBlocklistName(ruleName ?? string.Empty);
        return normalized.StartsWith(CustomRuleNamePrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the custom CIDR list under _sync, then releases the lock. The whitelist filtering and
    /// rule planning therefore run on the copy, not the shared list.
    /// </summary>
    private HashSet<string> SnapshotExpectedCustomRuleNames()
    {
        List<string> snapshotCidrs;
        lock (_sync)
        {
            snapshotCidrs = _customCidrs.ToList();
        }

        snapshotCidrs = ApplyWhitelistToCidrs(snapshotCidrs);
        // Returns only the planned rule names, as a case-insensitive set, for comparison by
        // HasCustomRuleDriftAsync.
        return BuildPlannedCustomRules(snapshotCidrs)
            .Select(static x => x.RuleName)
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drift means the two name sets differ in either direction, ignoring case. For example,
    /// expected {A, B} against existing {a} is drift because B is missing. Expected {A} against
    /// existing {A, C} is also drift because of the extra C.
    /// </summary>
    private async Task<bool> HasCustomRuleDriftAsync(IReadOnlyCollection<string> expectedRuleNames, CancellationToken cancellationToken)
    {
        var expected = new HashSet<string>(
            expectedRuleNames
                .Where(static x => !string.IsNullOrWhiteSpace(x))
                .Select(static x => x.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var references = await GetCustomRuleReferencesAsync(cancellationToken);
        var existing = references
            .Select(static x => x.CanonicalRuleName)
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return !existing.SetEquals(expected);
    }

    private async Task<List<string>> LoadCustomCidrsAsync(IReadOnlyList<string> urls, string inlineText, CancellationToken cancellationToken)
    {
        // Inline text is parsed first, then each URL's body, all into one case-insensitive set, so
        // an entry present in several sources appears once.
        var allUnique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(inlineText))
        {
            ParseFeed(inlineText, allUnique);
        }

        foreach (var url in urls ?? Array.Empty<string>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normalized = (url ?? string.Empty).Trim();
            // Blank or non-absolute URLs are skipped silently rather than failing the load.
            if (string.IsNullOrWhiteSpace(normalized) || !Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            {
                continue;
            }

            // The headers-read option returns as soon as headers arrive. EnsureSuccessStatusCode
            // then throws on a non-success status, which aborts the whole load, so no partial list
            // is returned.
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            ParseFeed(text, allUnique);
        }

        // The result is sorted case-insensitively so the same sources always yield the same order.
        return allUnique.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Removes rules in slices of batchSize through the firewall gate and collects the names the
    /// adapter reports as removed, not the names requested. On a failed batch it returns false with
    /// the names removed by earlier batches only.
    /// </summary>
    private async Task<(bool Ok, string Message, IReadOnlyList<string> Removed)> RemoveRulesInBatchesAsync(
        IReadOnlyList<string> ruleNames,
        int batchSize,
        CancellationToken cancellationToken)
    {
        if (ruleNames is null || ruleNames.Count == 0)
        {
            return (true, "No rules requested.", Array.Empty<string>());
        }

        // A batch size of zero or less is raised to 1. For example, 250 names with size 100 give
        // batches of 100, 100 and 50.
        var size = Math.Max(1, batchSize);
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var offset = 0; offset < ruleNames.Count; offset += size)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remaining = ruleNames.Count - offset;
            var take = Math.Min(size, remaining);
            var batch = new List<string>(take);
            for (var i = 0; i < take; i++)
            {
                batch.Add(ruleNames[offset + i]);
            }

            var result = await WithBlocklistFirewallGateAsync(
                ct => _firewallAdapter.RemoveRulesByNameAsync(batch, ct),
                cancellationToken);
            if (!result.Success)
            {
                return (false, result.Message, removed.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToList());
            }

            foreach (var name in result.RemovedRuleNames)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    removed.Add(name.Trim());
                }
            }
        }

        return (true, $"Removed {removed.Count} rule(s).", removed.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Wildcard patterns covering every name under the current and legacy prefixes.
    /// </summary>
    private static List<string> BuildSpamhausWildcardRuleNames()
    {
        return
        [
            $"{RuleNamePrefix}-*",
            $"{LegacyRuleNamePrefix}-*"
        ];
    }

    /// <summary>
    /// For each level returned by NormalizeLevels, it adds four patterns. The first two match names
    /// where that level is the first label, followed by "-" or "+". The other two match names where
    /// the level follows a "+" inside a combined label.
    /// </summary>
    private static List<string> BuildSpamhausWildcardRuleNamesForLevels(IReadOnlyCollection<int> levels)
    {
        var normalized = NormalizeLevels(levels);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var level in normalized)
        {
            names.Add($"{RuleNamePrefix}-L{level}-*");
            names.Add($"{RuleNamePrefix}-L{level}+*");
            names.Add($"{RuleNamePrefix}-*+L{level}+*");
            names.Add($"{RuleNamePrefix}-*+L{level}-*");
        }

        return names.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Enumerates exact candidate names, because a wildcard may not match these rules. For levels 1
    /// to 4, both directions and chunks 1 to MaxRuleChunksPerFamilyDirection, it builds v4, v6 and
    /// unsuffixed names. It adds the same three forms under the legacy prefix without a level. The
    /// chunk index is padded to three digits, so 7 becomes "007".
    /// </summary>
    private static List<string> BuildSpamhausFallbackRuleNames()
    {
        // Support multiple historical patterns (v4/v6 chunk labels and legacy single-family labels).
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var level in new[] { 1, 2, 3, 4 })
        {
            foreach (var direction in new[] { "Out", "In" })
            {
                for (var i = 1; i <= MaxRuleChunksPerFamilyDirection; i++)
                {
                    names.Add($"{RuleNamePrefix}-L{level}-{direction}-v4-{i:000}");
                    names.Add($"{RuleNamePrefix}-L{level}-{direction}-v6-{i:000}");
                    names.Add($"{RuleNamePrefix}-L{level}-{direction}-{i:000}");
                }
            }
        }

        foreach (var direction in new[] { "Out", "In" })
        {
            for (var i = 1; i <= MaxRuleChunksPerFamilyDirection; i++)
            {
                names.Add($"{LegacyRuleNamePrefix}-{direction}-v4-{i:000}");
                names.Add($"{LegacyRuleNamePrefix}-{direction}-v6-{i:000}");
                names.Add($"{LegacyRuleNamePrefix}-{direction}-{i:000}");
            }
        }

        return names.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The same exact-name enumeration as BuildSpamhausFallbackRuleNames, restricted to the
    /// normalized levels and without the legacy-prefix names.
    /// </summary>
    private static List<string> BuildSpamhausFallbackRuleNamesForLevels(IReadOnlyCollection<int> levels)
    {
        var normalized = NormalizeLevels(levels);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var level in normalized)
        {
            foreach (var direction in new[] { "Out", "In" })
            {
                for (var i = 1; i <= MaxRuleChunksPerFamilyDirection; i++)
                {
                    names.Add($"{RuleNamePrefix}-L{level}-{direction}-v4-{i:000}");
                    names.Add($"{RuleNamePrefix}-L{level}-{direction}-v6-{i:000}");
                    names.Add($"{RuleNamePrefix}-L{level}-{direction}-{i:000}");
                }
            }
        }

        return names.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static List<string> BuildSpamhausDiscoveryLabels(IReadOnlyCollection<int>? levels = null)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An empty or null level list falls back to all levels plus legacy names, not to no names.
        var candidateNames = levels is not null && levels.Count > 0
            ? BuildSpamhausFallbackRuleNamesForLevels(levels)
            : BuildSpamhausFallbackRuleNames();
        foreach (var label in candidateNames)
        {
            if (!string.IsNullOrWhiteSpace(label))
            {
                names.Add(label.Trim());
            }

            // Each canonical label also contributes up to two display-style aliases, one with the
            // chunk index and one without.
            foreach (var alias in BuildSpamhausLegacyDiscoveryAliases(label))
            {
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    names.Add(alias.Trim());
                }
            }
        }

        // The six feed-allow names, including both display names, are always added so discovery
        // also finds those rules.
        names.Add(FeedAllowRuleServiceName);
        names.Add(FeedAllowRuleProgramName);
        names.Add(LegacyFeedAllowRuleServiceName);
        names.Add(LegacyFeedAllowRuleProgramName);
        names.Add(FeedAllowRuleServiceDisplayName);
        names.Add(FeedAllowRuleProgramDisplayName);

        // The final blank filter and case-insensitive sort give a deduplicated, ordered list.
        return names
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Yields the indexed alias first and then the unindexed one. A label that
    /// TryBuildLegacyFireholDisplayLabel rejects yields nothing.
    /// </summary>
    private static IEnumerable<string> BuildSpamhausLegacyDiscoveryAliases(string canonicalLabel)
    {
        if (TryBuildLegacyFireholDisplayLabel(canonicalLabel, includeIndex: true, out var withIndex) &&
            !string.IsNullOrWhiteSpace(withIndex))
        {
            yield return withIndex;
        }

        if (TryBuildLegacyFireholDisplayLabel(canonicalLabel, includeIndex: false, out var withoutIndex) &&
            !string.IsNullOrWhiteSpace(withoutIndex))
        {
            yield return withoutIndex;
        }
    }

    private static bool TryBuildLegacyFireholDisplayLabel(string canonicalLabel, bool includeIndex, out string displayLabel)
    {
        displayLabel = string.Empty;
        var normalized = NormalizeCanonicalBlocklistName(canonicalLabel);
        if (!normalized.StartsWith(RuleNamePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Parts are split on '-' with empty and padded parts discarded. The label needs at least
        // six parts, and the fourth part must be "L" followed by an integer.
        var parts = normalized.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 6)
        {
            return false;
        }

        if (!parts[3].StartsWith("L", StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(parts[3][1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
        {
            return false;
        }

        // The fifth part becomes the name and the sixth, upper-cased, the direction. For example,
        // "A-B-C-L2-Out-v4-007" gives level 2, name "Out", direction "V4" and part seven "007".
        var name = (parts[4] ?? string.Empty).Trim();
        var direction = (parts[5] ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(direction))
        {
            return false;
        }

        // Without includeIndex, or without a parsable seventh part, the label ends after the
        // direction.
        if (includeIndex && parts.Length >= 7 && int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
        {
            // For example, level 2, name "Out", direction "v4" and index 7 give "GarvaTor
            // BlockList Level 2 OUT V4 007". The direction part is upper-cased and the index is
            // zero-padded to three digits.
            displayLabel = $"GarvaTor BlockList Level {level} {name} {direction} {index:000}";
            return true;
        }

        displayLabel = $"GarvaTor BlockList Level {level} {name} {direction}";
        return true;
    }

    private async Task<(bool Ok, string Message)> RemoveLegacySharedSpamhausRulesAsync(CancellationToken cancellationToken)
    {
        // Legacy shared rules are found among the rule names currently reported by
        // GetSpamhausRuleNamesAsync, not in the repository.
        var existing = await GetSpamhausRuleNamesAsync(cancellationToken);
        if (existing.Count == 0)
        {
            return (true, "No legacy shared blocklist rules found.");
        }

        var legacyNames = existing
            .Where(IsLegacySharedRuleName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (legacyNames.Count == 0)
        {
            return (true, "No legacy shared blocklist rules found.");
        }

        var removed = await WithBlocklistFirewallGateAsync(
            ct => _firewallAdapter.RemoveRulesByNameAsync(legacyNames, ct),
            cancellationToken);
        if (!removed.Success)
        {
            return (false, "Failed removing legacy shared blocklist rules: " + removed.Message);
        }

        // Records are marked deleted for every requested legacy name after a successful call. The
        // reported count comes from the adapter's RemovedRuleNames, so the two can differ.
        await MarkManagedBlocklistRulesDeletedAsync(legacyNames, cancellationToken);

        Console.WriteLine(
            $"Blocklist legacy cleanup complete: removed={removed.RemovedRuleNames.Count}.");
        return (true, $"Removed {removed.RemovedRuleNames.Count} legacy shared blocklist rule(s).");
    }

    /// <summary>
    /// Classifies a name as legacy shared when it starts with the legacy prefix. It also does so
    /// when it starts with the current prefix but is neither a Hot rule nor a per-level L1 to L4
    /// rule. For example, "{prefix}-L2-Out-v4-001" returns false, while "{prefix}-Out-001" returns
    /// true.
    /// </summary>
    private static bool IsLegacySharedRuleName(string ruleName)
    {
        var normalized = (ruleName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        if (normalized.StartsWith(LegacyRuleNamePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!normalized.StartsWith(RuleNamePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Hot rules share the same prefix but must never be treated as legacy shared.
        if (normalized.StartsWith("GarvaTor-Blocklist-FireHOL-Hot-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only levels 1 to 4 are exempt, so a name under the current prefix with "-L5-" would
        // count as legacy shared.
        for (var level = 1; level <= 4; level++)
        {
            if (normalized.StartsWith($"{RuleNamePrefix}-L{level}-", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Ensures an outbound allow-all rule for the service identity, plus one for the running
    /// executable when its path is known.
    /// </summary>
    private async Task<(bool Ok, string Message)> EnsureFeedAccessRuleAsync(CancellationToken cancellationToken)
    {
        var entries = new List<(string Name, string DisplayName, string Program)>
        {
            (FeedAllowRuleServiceName, FeedAllowRuleServiceDisplayName, ServiceIdentity)
        };

        var processPath = (Environment.ProcessPath ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            entries.Add((FeedAllowRuleProgramName, FeedAllowRuleProgramDisplayName, processPath));
        }

        var successCount = 0;
        var errors = new List<string>();
        foreach (var entry in entries)
        {
            var request = new FirewallRuleRequest(
                AppIdentity: entry.Program,
                Action: "Allow",
                Direction: "Out",
                Scope: "*",
                Protocol: "All",
                Profile: "profile1",
                Ports: "ANY");

            var result = await WithBlocklistFirewallGateAsync(
                ct => _firewallAdapter.UpsertNamedRuleAsync(entry.Name, entry.DisplayName, request, ct),
                cancellationToken);
            // The managed record is written only after the firewall upsert succeeds, so a failed
            // entry leaves no repository record.
            if (result.Item1)
            {
                await UpsertManagedBlocklistRuleAsync(entry.Name, request, cancellationToken, enabled: true);
                successCount++;
            }
            else
            {
                var message = string.IsNullOrWhiteSpace(result.Item2) ? "Unknown firewall error." : result.Item2;
                errors.Add(entry.Name + ": " + message);
            }
        }

        // The call counts as successful if at least one entry succeeded. The collected errors are
        // reported only when every entry failed.
        return successCount > 0
            ? (true, "OK")
            : (false, "Failed to ensure blocklist feed outbound allow rule(s): " + string.Join(" | ", errors));
    }

    private async Task<(bool Ok, string Message)> RemoveFeedAccessRuleAsync(CancellationToken cancellationToken)
    {
        // Current and legacy feed-allow names are removed in one call. Their records are marked
        // deleted only if that call succeeds; on failure the adapter message is returned and the
        // records stay.
        var removed = await WithBlocklistFirewallGateAsync(
            ct => _firewallAdapter.RemoveRulesByNameAsync(new[]
            {
                FeedAllowRuleServiceName,
                FeedAllowRuleProgramName,
                LegacyFeedAllowRuleServiceName,
                LegacyFeedAllowRuleProgramName
            }, ct),
            cancellationToken);
        if (removed.Success)
        {
            await MarkManagedBlocklistRulesDeletedAsync(new[]
            {
                FeedAllowRuleServiceName,
                FeedAllowRuleProgramName,
                LegacyFeedAllowRuleServiceName,
                LegacyFeedAllowRuleProgramName
            }, cancellationToken);
        }

        return removed.Success ? (true, "OK") : (false, removed.Message);
    }

    /// <summary>
    /// Trims the value and rewrites a case-insensitive "GarvaTor-BlockList-" prefix to the fixed
    /// casing "GarvaTor-Blocklist-", leaving the rest unchanged. For example,
    /// "garvator-blocklist-X" becomes "GarvaTor-Blocklist-X". Null or whitespace input returns an
    /// empty string.
    /// </summary>
    private static string NormalizeCanonicalBlocklistName(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        const string displayCasePrefix = "GarvaTor-BlockList-";
        if (normalized.StartsWith(displayCasePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return "GarvaTor-Blocklist-" + normalized[displayCasePrefix.Length..];
        }

        return normalized;
    }
}
