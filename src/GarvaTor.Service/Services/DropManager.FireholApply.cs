/*
 * Reconciles the host firewall's managed FireHOL blocklist rules with the enforced levels (1-4)
 * and the cached CIDR lists for each level. ApplySpamhausRulesAsync copies shared state under
 * _sync, clears hot rules if a cleanup was flagged, and removes legacy shared rules. It then
 * removes rules for levels no longer enforced, priority levels first. Last, for each enforced
 * level it upserts the planned rules and then deletes that level's alias and stale rules. Every
 * failed removal or upsert returns (false, message) at once and leaves earlier firewall changes in
 * place; on success it stores the applied rule count and clears the priority level set.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using GarvaTor.Contracts;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage.Repositories;

namespace GarvaTor.Service.Services;

public sealed partial class DropManager
{
    private async Task<(bool, string)> ApplySpamhausRulesAsync(CancellationToken cancellationToken)
    {
        // An empty result means no level is enforced, which sends the method down the
        // remove-everything path below.
        var enforceLevels = NormalizeLevelsAllowEmpty(_runtimeState.BlocklistEnforcedLevels);
        bool shouldCleanupHotRules;
        // The flag is read and reset in one locked step, so only one apply run consumes a pending
        // hot-rule cleanup.
        lock (_sync)
        {
            shouldCleanupHotRules = _pendingHotRuleCleanup;
            _pendingHotRuleCleanup = false;
        }

        // With nothing enforced, every managed rule is removed.
        // TrySetConfiguredRefreshOperationState decides whether RemoveSpamhausRulesAsync keeps the
        // current operation state, and it also picks which success message is returned.
        if (enforceLevels.Count == 0)
        {
            var preserveConfiguredStatus = TrySetConfiguredRefreshOperationState();
            var removed = await RemoveSpamhausRulesAsync(cancellationToken, preserveOperationState: preserveConfiguredStatus);
            return removed.Ok
                ? (true, preserveConfiguredStatus ? "Block list refresh completed and existing enforced rules were reconciled." : "Block list disabled; skipped apply and cleaned up rules.")
                : removed;
        }

        if (shouldCleanupHotRules)
        {
            // Hot rules are matched by a wildcard name through the blocklist firewall gate.
            // _hotPromotedCidrs is cleared only after the firewall removal succeeds.
            var removeHot = await WithBlocklistFirewallGateAsync(
                ct => _firewallAdapter.RemoveRulesByNameAsync(["GarvaTor-Blocklist-FireHOL-Hot-*"], ct),
                cancellationToken);
            if (!removeHot.Success)
            {
                return (false, removeHot.Message);
            }
            lock (_sync)
            {
                _hotPromotedCidrs.Clear();
            }
        }

        Dictionary<int, List<string>> cidrsByLevel;
        HashSet<int> priorityLevels;
        lock (_sync)
        {
            // The lists are copied into new collections, so the long-running work below needs no
            // lock and sees a stable set of CIDRs.
            cidrsByLevel = _cidrsByLevel.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            priorityLevels = _priorityApplyLevels.ToHashSet();
        }

        // Legacy shared rules are removed before the rule listing below, and the grouping loop
        // skips any that remain.
        var cleanupLegacy = await RemoveLegacySharedSpamhausRulesAsync(cancellationToken);
        if (!cleanupLegacy.Item1)
        {
            return (false, cleanupLegacy.Item2);
        }

        var applyTimer = Stopwatch.StartNew();
        // Groups existing managed rules by the level parsed from their canonical name. Legacy
        // shared rules, hot rules and names without a positive level are left out, so later steps
        // never remove them.
        var allRules = await GetSpamhausRuleReferencesAsync(cancellationToken);
        var existingByLevel = new Dictionary<int, List<BlocklistRuleReference>>();
        foreach (var existing in allRules)
        {
            var ruleName = existing.CanonicalRuleName;
            if (IsLegacySharedRuleName(ruleName)
                || ruleName.StartsWith("GarvaTor-Blocklist-FireHOL-Hot-", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var level = TryExtractRuleLevel(ruleName);
            if (level > 0)
            {
                if (!existingByLevel.TryGetValue(level, out var ruleList))
                {
                    ruleList = [];
                    existingByLevel[level] = ruleList;
                }

                ruleList.Add(existing);
            }
        }

        // Blocklist enforcement is only FireHOL Level 1-4. Remove any managed rules for levels
        // that are not currently enforced.
        var allLevels = new[] { 1, 2, 3, 4 };
        // Example: enforced {1,3} with priority {2} gives non-enforced [2,4], of which [2] is
        // removed first and [4] in the second pass.
        var nonEnforcedLevels = allLevels.Where(l => !enforceLevels.Contains(l)).ToList();
        var nonEnforcedPriority = nonEnforcedLevels.Where(priorityLevels.Contains).ToList();
        if (nonEnforcedPriority.Count > 0)
        {
            // Firewall removal uses the actual rule names, deduplicated case-insensitively and
            // sorted. Storage bookkeeping uses the canonical names gathered next.
            var removeRuleNames = nonEnforcedPriority
                .SelectMany(level =>
                {
                    if (!existingByLevel.TryGetValue(level, out var levelRules))
                    {
                        return Enumerable.Empty<string>();
                    }

                    return levelRules
                        .Select(x => x.ActualRuleName)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var removePriorityCanonicalNames = nonEnforcedPriority
                .SelectMany(level => existingByLevel.TryGetValue(level, out var levelRules)
                    ? levelRules.Select(x => x.CanonicalRuleName).Where(x => !string.IsNullOrWhiteSpace(x))
                    : Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (removeRuleNames.Count > 0)
            {
                var target = enforceLevels.Count > 0
                    ? BuildLevelTargetLabel(enforceLevels)
                    : BuildLevelTargetLabel(nonEnforcedPriority);
                // The reported CIDR count covers the levels being removed, while the target label
                // names the levels still enforced.
                SetOperationState(
                    enforceLevels.Count > 0 ? "apply" : "remove",
                    target,
                    CountCidrsForLevels(nonEnforcedPriority));
                var removePriority = await RemoveRulesInBatchesAsync(removeRuleNames, RuleRemoveBatchSize, cancellationToken);
                if (!removePriority.Item1)
                {
                    return (false, removePriority.Item2);
                }
                // Storage records are marked deleted only after the firewall removal succeeded, so
                // a failed batch leaves them as they were.
                await MarkManagedBlocklistRulesDeletedAsync(removePriorityCanonicalNames, cancellationToken);
            }
        }

        // The remaining non-enforced levels go through the same removal steps after the priority
        // ones.
        var nonEnforcedOther = nonEnforcedLevels.Where(x => !nonEnforcedPriority.Contains(x)).ToList();
        if (nonEnforcedOther.Count > 0)
        {
            var removeRuleNames = nonEnforcedOther
                .SelectMany(level =>
                {
                    if (!existingByLevel.TryGetValue(level, out var levelRules))
                    {
                        return Enumerable.Empty<string>();
                    }

                    return levelRules
                        .Select(x => x.ActualRuleName)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var removeOtherCanonicalNames = nonEnforcedOther
                .SelectMany(level => existingByLevel.TryGetValue(level, out var levelRules)
                    ? levelRules.Select(x => x.CanonicalRuleName).Where(x => !string.IsNullOrWhiteSpace(x))
                    : Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (removeRuleNames.Count > 0)
            {
                var target = enforceLevels.Count > 0
                    ? BuildLevelTargetLabel(enforceLevels)
                    : BuildLevelTargetLabel(nonEnforcedOther);
                SetOperationState(
                    enforceLevels.Count > 0 ? "apply" : "remove",
                    target,
                    CountCidrsForLevels(nonEnforcedOther));
                var removeOther = await RemoveRulesInBatchesAsync(removeRuleNames, RuleRemoveBatchSize, cancellationToken);
                if (!removeOther.Item1)
                {
                    return (false, removeOther.Item2);
                }
                await MarkManagedBlocklistRulesDeletedAsync(removeOtherCanonicalNames, cancellationToken);
            }
        }

        var writeOps = 0;
        var createdOut = 0;
        var createdIn = 0;
        var truncatedLevels = new HashSet<int>();
        var expectedRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // OrderByDescending on a bool puts priority levels first, then ascending order. Example:
        // enforced {1,2,4} with priority {4} gives [4,1,2].
        var levels = enforceLevels
            .OrderByDescending(priorityLevels.Contains)
            .ThenBy(x => x)
            .ToList();
        foreach (var level in levels)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SetOperationState("apply", BuildLevelTargetLabel(new[] { level }));
            // The enabled flag is checked before each level and before each rule. If it is turned
            // off mid-apply, every managed rule is removed and the call still reports success.
            if (!_runtimeState.BlocklistEnabled)
            {
                var cleanupDisabled = await RemoveSpamhausRulesAsync(cancellationToken);
                if (!cleanupDisabled.Ok)
                {
                    return cleanupDisabled;
                }
                return (true, "Block list disabled during apply; removed partially applied rules.");
            }

            var cidrs = cidrsByLevel.TryGetValue(level, out var values)
                ? values
                : [];
            // Whitelisted ranges are filtered out before planning. BuildPlannedRulesForLevel
            // receives truncatedLevels and may record this level in it.
            cidrs = ApplyWhitelistToCidrs(cidrs);
            var planned = BuildPlannedRulesForLevel(level, cidrs, truncatedLevels);
            var desiredForLevel = planned
                .Select(x => x.RuleName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var removedLegacyAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (existingByLevel.TryGetValue(level, out var existingForLevel))
            {
                // Aliases are existing rules whose actual firewall name differs from their
                // canonical name. They are removed before the upserts and remembered, so the stale
                // pass below does not try to remove them again.
                var legacyAliases = existingForLevel
                    .Where(x => !x.ActualRuleName.Equals(x.CanonicalRuleName, StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.ActualRuleName)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (legacyAliases.Count > 0)
                {
                    var removeLegacyAliases = await RemoveRulesInBatchesAsync(legacyAliases, RuleRemoveBatchSize, cancellationToken);
                    if (!removeLegacyAliases.Item1)
                    {
                        return (false, removeLegacyAliases.Item2);
                    }
                    foreach (var alias in legacyAliases)
                    {
                        removedLegacyAliases.Add(alias);
                    }
                }
            }

            foreach (var item in planned)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!_runtimeState.BlocklistEnabled)
                {
                    var cleanupDisabled = await RemoveSpamhausRulesAsync(cancellationToken);
                    if (!cleanupDisabled.Ok)
                    {
                        return cleanupDisabled;
                    }
                    return (true, "Block list disabled during apply; removed partially applied rules.");
                }
                // Each planned rule is upserted by name through the firewall gate, so an existing
                // rule with that name is updated in place.
                var upsert = await WithBlocklistFirewallGateAsync(
                    ct => _firewallAdapter.UpsertNamedRuleAsync(item.RuleName, item.DisplayName, item.Request, ct),
                    cancellationToken);
                if (!upsert.Success)
                {
                    // On failure the applied count reflects only the rules written so far in this
                    // run.
                    lock (_sync)
                    {
                        _appliedRuleCount = expectedRuleNames.Count;
                    }
                    return (false, $"Failed applying {item.RuleName}: {upsert.Message}");
                }
                // The storage record is written only after the firewall upsert succeeds, which
                // keeps storage from listing rules the firewall lacks.
                await UpsertManagedBlocklistRuleAsync(item.RuleName, item.Request, cancellationToken, true);

                writeOps++;
                // Any direction other than "Out", compared case-insensitively, is counted as
                // inbound.
                if (item.Request.Direction.Equals("Out", StringComparison.OrdinalIgnoreCase))
                {
                    createdOut++;
                }
                else
                {
                    createdIn++;
                }

                expectedRuleNames.Add(item.RuleName);
            }

            if (existingByLevel.TryGetValue(level, out var stale))
            {
                // Stale rules are this level's existing rules whose canonical name is not in the
                // current plan, for example chunks left over after the level's CIDR list shrank.
                // Already-removed aliases are excluded.
                var staleOnly = stale
                    .Where(x => !desiredForLevel.Contains(x.CanonicalRuleName))
                    .Select(x => x.ActualRuleName)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Where(x => !removedLegacyAliases.Contains(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var staleOnlyCanonicalNames = stale
                    .Where(x => !desiredForLevel.Contains(x.CanonicalRuleName))
                    .Select(x => x.CanonicalRuleName)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (staleOnly.Count > 0)
                {
                    var removeStale = await RemoveRulesInBatchesAsync(staleOnly, RuleRemoveBatchSize, cancellationToken);
                    if (!removeStale.Item1)
                    {
                        return (false, removeStale.Item2);
                    }
                    // Only the canonical names of stale rules are marked deleted in storage,
                    // matching the names the upserts record.
                    await MarkManagedBlocklistRulesDeletedAsync(staleOnlyCanonicalNames, cancellationToken);
                }
            }
        }

        // The priority level set is cleared only on full success; an early return leaves it for
        // the next run.
        lock (_sync)
        {
            _appliedRuleCount = expectedRuleNames.Count;
            _priorityApplyLevels.Clear();
        }

        applyTimer.Stop();
        var levelSummary = LevelsToCsv(enforceLevels);
        Console.WriteLine(
            $"Blocklist apply complete: levels={levelSummary}, rules={expectedRuleNames.Count}, writes={writeOps}, out={createdOut}, in={createdIn}, truncatedLevels={string.Join(",", truncatedLevels.OrderBy(x => x))}, elapsedMs={applyTimer.ElapsedMilliseconds}.");
        // The message adds a coverage note when any level was recorded as truncated during
        // planning.
        var message = truncatedLevels.Count <= 0
            ? $"Applied {expectedRuleNames.Count} FireHOL levels {string.Join(", ", enforceLevels.Select(x => $"L{x}"))} blocklist rule(s)."
            : $"Applied {expectedRuleNames.Count} FireHOL levels {string.Join(", ", enforceLevels.Select(x => $"L{x}"))} blocklist rule(s). Coverage capped for stability.";
        return (true, message);
    }
}
