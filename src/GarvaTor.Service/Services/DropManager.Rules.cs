using System.Security.Cryptography;
using System.Text;
using GarvaTor.Core.Models;

namespace GarvaTor.Service.Services;

public sealed partial class DropManager
{
    private Task<IReadOnlyList<ManagedFirewallRuleRecord>> QueryManagedBlocklistRulesAsync(CancellationToken cancellationToken)
    {
        return _eventRepository.QueryBlocklistRulesAsync(includeDeleted: false, cancellationToken);
    }

    /// <summary>
    /// FireHOL, legacy and feed-access rules the repository still records as live, each under the
    /// name it was stored with and its canonical FireHOL name.
    /// </summary>
    private async Task<List<BlocklistRuleReference>> GetPersistedSpamhausRuleReferencesAsync(CancellationToken cancellationToken)
    {
        var managedRules = await QueryManagedBlocklistRulesAsync(cancellationToken);
        var references = new List<BlocklistRuleReference>();
        foreach (var rule in managedRules.Where(static x => LooksLikeManagedFireholRuleName(x.RuleName)))
        {
            var actual = (rule.RuleName ?? string.Empty).Trim();
            var canonical = TryCanonicalizeFireholRuleLabel(actual);
            references.Add(new BlocklistRuleReference(actual, string.IsNullOrWhiteSpace(canonical) ? actual : canonical));
        }

        return references;
    }

    private async Task<List<BlocklistRuleReference>> GetPersistedCustomRuleReferencesAsync(CancellationToken cancellationToken)
    {
        var managedRules = await QueryManagedBlocklistRulesAsync(cancellationToken);
        return managedRules
            .Where(static x => LooksLikeManagedCustomRuleName(x.RuleName))
            .Select(static x => new BlocklistRuleReference((x.RuleName ?? string.Empty).Trim(), NormalizeCanonicalBlocklistName(x.RuleName ?? string.Empty)))
            .ToList();
    }

    /// <summary>
    /// Custom rules from the repository and from the firewall. The firewall is asked for the
    /// persisted names and every name the planner can produce, so rules left by a run whose
    /// records are gone are still found. A live rule replaces the persisted entry of its name.
    /// </summary>
    private async Task<List<BlocklistRuleReference>> GetCustomRuleReferencesAsync(CancellationToken cancellationToken)
    {
        var refsByCanonical = new Dictionary<string, BlocklistRuleReference>(StringComparer.OrdinalIgnoreCase);
        foreach (var persisted in await GetPersistedCustomRuleReferencesAsync(cancellationToken))
        {
            if (!string.IsNullOrWhiteSpace(persisted.CanonicalRuleName))
            {
                refsByCanonical[persisted.CanonicalRuleName] = persisted;
            }
        }

        var labels = new HashSet<string>(await GetPersistedCustomRuleLabelsAsync(cancellationToken), StringComparer.OrdinalIgnoreCase);
        foreach (var direction in new[] { "Out", "In" })
        {
            foreach (var family in new[] { "v4", "v6" })
            {
                for (var i = 1; i <= MaxRuleChunksPerFamilyDirection; i++)
                {
                    labels.Add($"{CustomRuleNamePrefix}-{direction}-{family}-{i:000}");
                }
            }
        }

        var liveRules = await WithBlocklistFirewallGateAsync(
            ct => _firewallAdapter.QueryRulesByLabelAsync(labels.ToList(), ct),
            cancellationToken);
        foreach (var rule in liveRules.Where(LooksLikeCustomBlocklistRule))
        {
            var actual = (rule.RuleName ?? string.Empty).Trim();
            var canonical = NormalizeCanonicalBlocklistName(actual);
            if (!string.IsNullOrWhiteSpace(canonical))
            {
                refsByCanonical[canonical] = new BlocklistRuleReference(actual, canonical);
            }
        }

        return refsByCanonical.Values
            .OrderBy(static x => x.CanonicalRuleName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Writes the planned custom rules (after the whitelist) and records them, then removes and
    /// marks deleted every custom rule no longer planned. The first failed firewall step ends the
    /// pass with its error.
    /// </summary>
    private async Task<(bool Ok, string Error)> ApplyCustomRulesAsync(CancellationToken cancellationToken)
    {
        List<string> cidrs;
        lock (_sync)
        {
            cidrs = _customCidrs.ToList();
        }

        var planned = BuildPlannedCustomRules(ApplyWhitelistToCidrs(cidrs));
        var desired = planned.Select(static x => x.RuleName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in planned)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var upsert = await WithBlocklistFirewallGateAsync(
                ct => _firewallAdapter.UpsertNamedRuleAsync(item.RuleName, item.DisplayName, item.Request, ct),
                cancellationToken);
            if (!upsert.Success)
            {
                return (false, $"Failed applying {item.RuleName}: {upsert.Message}");
            }

            await UpsertManagedBlocklistRuleAsync(item.RuleName, item.Request, cancellationToken, true);
        }

        var stale = (await GetCustomRuleReferencesAsync(cancellationToken))
            .Where(x => !desired.Contains(x.CanonicalRuleName))
            .ToList();
        if (stale.Count > 0)
        {
            var removed = await RemoveRulesInBatchesAsync(
                stale.Select(static x => x.ActualRuleName).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                RuleRemoveBatchSize,
                cancellationToken);
            if (!removed.Ok)
            {
                return (false, removed.Message);
            }

            await MarkManagedBlocklistRulesDeletedAsync(stale.Select(static x => x.CanonicalRuleName).ToList(), cancellationToken);
        }

        lock (_sync)
        {
            _customAppliedRuleCount = planned.Count;
            _customRuleConfigDirty = false;
        }

        Console.WriteLine($"Blocklist custom apply complete: rules={planned.Count}, staleRemoved={stale.Count}.");
        return (true, $"Applied {planned.Count} custom blocklist rule(s).");
    }

    private async Task<(bool Ok, string Error)> RemoveCustomRulesAsync(CancellationToken cancellationToken)
    {
        var references = await GetCustomRuleReferencesAsync(cancellationToken);
        var removed = await RemoveRulesInBatchesAsync(
            references.Select(static x => x.ActualRuleName).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            RuleRemoveBatchSize,
            cancellationToken);
        if (!removed.Ok)
        {
            return (false, "Failed removing custom blocklist rules: " + removed.Message);
        }

        await MarkManagedBlocklistRulesDeletedAsync(references.Select(static x => x.CanonicalRuleName).ToList(), cancellationToken);
        lock (_sync)
        {
            _customAppliedRuleCount = 0;
        }

        return (true, $"Removed {references.Count} custom blocklist rule(s).");
    }

    /// <summary>
    /// Removes every FireHOL rule (levels, hot and legacy rules, by the names found and by the
    /// prefix wildcards where the firewall supports them) and marks their records deleted. A failed
    /// removal keeps a disable cleanup pending for the next pass unless persistCleanupFlag is false
    /// (routine reconciliation). preserveOperationState keeps the label the caller already set.
    /// </summary>
    private async Task<(bool Ok, string Message)> RemoveSpamhausRulesAsync(
        CancellationToken cancellationToken,
        bool? persistCleanupFlag = null,
        bool preserveOperationState = false)
    {
        if (!preserveOperationState)
        {
            List<int> loadedLevels;
            lock (_sync)
            {
                loadedLevels = _activeLevels.ToList();
            }

            SetOperationState("remove", BuildLevelTargetLabel(loadedLevels));
        }

        var references = await GetSpamhausRuleReferencesAsync(cancellationToken);
        var names = references
            .Select(static x => x.ActualRuleName)
            .Concat(BuildSpamhausWildcardRuleNames())
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var removed = await RemoveRulesInBatchesAsync(names, RuleRemoveBatchSize, cancellationToken);
        if (!removed.Ok)
        {
            if (persistCleanupFlag != false)
            {
                Interlocked.Exchange(ref _pendingDisableCleanup, 1);
            }

            return (false, "Failed removing blocklist rules: " + removed.Message);
        }

        await MarkManagedBlocklistRulesDeletedAsync(references.Select(static x => x.CanonicalRuleName).ToList(), cancellationToken);
        lock (_sync)
        {
            _appliedRuleCount = 0;
            _hotPromotedCidrs.Clear();
        }

        Console.WriteLine($"Blocklist FireHOL rules removed: count={removed.Removed.Count}.");
        return (true, $"Removed {removed.Removed.Count} blocklist rule(s).");
    }

    /// <summary>
    /// A short stable token for a hot rule name: the first 12 hex characters of SHA-256 over the
    /// normalised CIDR, so the same CIDR always maps to the same rule.
    /// </summary>
    private static string BuildHotRuleToken(string cidr)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes((cidr ?? string.Empty).Trim().ToLowerInvariant()));
        return Convert.ToHexString(bytes, 0, 6).ToLowerInvariant();
    }

    private static IReadOnlyList<Uri> GetFeedUrisForLevel(int level)
    {
        return FeedUrisByLevel.TryGetValue(ClampLevel(level), out var uris) ? uris : Array.Empty<Uri>();
    }
}
