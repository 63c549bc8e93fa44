using System.Globalization;
using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Managed app rules are named "AppAllowGUI-P2-In-R&lt;id&gt;" or "AppBlockGUI-…" (see
    /// LockdownGuardian.BuildManagedRuleName); the profile token is the second dash-separated part.
    /// </summary>
    private static bool IsProfileManagedRuleName(string? ruleName)
    {
        var name = (ruleName ?? string.Empty).Trim();
        return (name.StartsWith("AppAllowGUI-", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("AppBlockGUI-", StringComparison.OrdinalIgnoreCase)) &&
               ExtractRuleProfileToken(name).ToUpperInvariant() is "P1" or "P2" or "P3";
    }

    /// <summary>
    /// The profile token of a rule name with at least four dash-separated parts, else empty.
    /// </summary>
    private static string ExtractRuleProfileToken(string ruleName)
    {
        var parts = (ruleName ?? string.Empty).Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length >= 4 ? parts[1] : string.Empty;
    }

    private static bool RuleBelongsToProfile(string ruleName, string profile)
    {
        return FromRuleNameToProfile(ruleName).Equals(NormalizeProfile(profile), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The id that BuildManagedRuleName put after the "R" of the fourth name part, or empty when
    /// the name carries none.
    /// </summary>
    private static string ExtractManagedRuleIdFromRuleName(string ruleName)
    {
        var parts = (ruleName ?? string.Empty).Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length >= 4 && parts[3].Length > 1 && (parts[3][0] == 'R' || parts[3][0] == 'r')
            ? parts[3][1..].ToLowerInvariant()
            : string.Empty;
    }

    /// <summary>
    /// The live firewall may report a managed rule under an opaque name with the managed name as
    /// its display name; the managed name is preferred wherever it shows.
    /// </summary>
    private static string ResolveObservedManagedRuleName(FirewallRuleInfo rule)
    {
        var ruleName = (rule.RuleName ?? string.Empty).Trim();
        var displayName = (rule.DisplayName ?? string.Empty).Trim();
        return !IsProfileManagedRuleName(ruleName) && IsProfileManagedRuleName(displayName) ? displayName : ruleName;
    }

    private static FirewallRuleInfo ToFirewallRuleInfo(ManagedFirewallRuleRecord rule)
    {
        return new FirewallRuleInfo(
            rule.RuleName,
            rule.AppIdentity,
            rule.Action,
            rule.Direction,
            rule.Protocol,
            rule.Enabled,
            NormalizeScope(rule.Scope),
            NormalizeScope(rule.Ports),
            rule.RuleName);
    }

    /// <summary>
    /// Rebuilds the firewall request a stored managed rule was created from. The rule name doubles
    /// as the display name.
    /// </summary>
    private static bool TryBuildFirewallRequestFromManagedRule(
        ManagedFirewallRuleRecord rule,
        out string ruleName,
        out string displayName,
        out FirewallRuleRequest request,
        out string error)
    {
        ruleName = (rule.RuleName ?? string.Empty).Trim();
        displayName = ruleName;
        request = null!;
        var appIdentity = AppIdentity.NormalizeForStorage(rule.AppIdentity);
        var action = NormalizeAction((rule.Action ?? string.Empty).Trim());
        var direction = NormalizeDirection((rule.Direction ?? string.Empty).Trim());
        error = string.IsNullOrWhiteSpace(ruleName) ? "Missing rule name."
            : string.IsNullOrWhiteSpace(appIdentity) ? "Missing app identity."
            : action is null ? $"Unsupported action '{rule.Action}'."
            : direction is null ? $"Unsupported direction '{rule.Direction}'."
            : string.Empty;
        if (error.Length > 0)
        {
            return false;
        }

        request = new FirewallRuleRequest(
            appIdentity,
            action!,
            direction!,
            NormalizeScope(rule.Scope),
            NormalizeProtocol(rule.Protocol),
            NormalizeProfile(rule.Profile),
            NormalizeScope(rule.Ports));
        return true;
    }

    /// <summary>
    /// Looks the stored rules up by exact name in the live firewall.
    /// </summary>
    private async Task<ExactManagedRuleLookupResult> QueryManagedRulesByExactNameAsync(
        IReadOnlyList<ManagedFirewallRuleRecord> managedRows,
        CancellationToken cancellationToken)
    {
        var names = managedRows
            .Select(x => (x.RuleName ?? string.Empty).Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var result = await _firewallAdapter.QueryRulesByExactNameAsync(names, cancellationToken);
        return new ExactManagedRuleLookupResult(result.Success, result.Rules, result.MissingRuleNames, result.Backend, result.Message, result.PresenceOnly);
    }

    /// <summary>
    /// Verifies one profile's stored managed rules against the live firewall: only rules found
    /// there are summarised, with the live enabled state unless the lookup could only confirm
    /// presence. A failed lookup throws, so the refresh keeps its previous summaries and backs off.
    /// </summary>
    private async Task<VerifiedRuleSummarySnapshot> BuildVerifiedRuleSummarySnapshotAsync(string profile, CancellationToken cancellationToken)
    {
        var rows = (await _eventRepository.QueryManagedRulesAsync(false, cancellationToken))
            .Where(x => NormalizeProfile(x.Profile).Equals(profile, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var verified = new List<FirewallRuleInfo>();
        if (rows.Count > 0)
        {
            var lookup = await QueryManagedRulesByExactNameAsync(rows, cancellationToken);
            if (!lookup.Success)
            {
                throw new InvalidOperationException($"Exact rule lookup failed backend={lookup.Backend}: {lookup.Message}");
            }

            var liveByName = lookup.Rules
                .GroupBy(ResolveObservedManagedRuleName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                if (liveByName.TryGetValue((row.RuleName ?? string.Empty).Trim(), out var live))
                {
                    verified.Add(ToFirewallRuleInfo(row) with { Enabled = lookup.PresenceOnly ? row.Enabled : live.Enabled });
                }
            }
        }

        var displayByAppKey = verified
            .GroupBy(x => AppIdentity.NormalizeForKey(x.AppIdentity), StringComparer.OrdinalIgnoreCase)
            .Where(x => !string.IsNullOrWhiteSpace(x.Key))
            .ToDictionary(x => x.Key, x => AppIdentity.ToDisplay(x.First().AppIdentity), StringComparer.OrdinalIgnoreCase);
        return new VerifiedRuleSummarySnapshot(BuildRuleSummaryMap(verified, profile), displayByAppKey, verified);
    }

    private void InvalidateRuleSummaryCache()
    {
        lock (_ruleSummaryCacheSync)
        {
            _ruleSummaryCacheByProfile.Clear();
        }
    }

    /// <summary>
    /// A removal is confirmed when the adapter succeeded and none of the requested rules remain.
    /// </summary>
    private static bool IsConfirmedRuleRemoval(FirewallRuleRemovalResult result)
    {
        return result.Success && result.RemainingRuleNames.Count == 0;
    }

    /// <summary>
    /// Names the adapter removed or no longer found: both are gone from the firewall.
    /// </summary>
    private static IReadOnlyCollection<string> GetConfirmedDeletedRuleNames(FirewallRuleRemovalResult result)
    {
        return result.RemovedRuleNames
            .Concat(result.MissingRuleNames)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Reads "undoIds" (a list split on commas, semicolons or spaces) and "undoId"; only positive
    /// ids count, each once.
    /// </summary>
    private static IReadOnlyList<long> ParseUndoIdsArg(Dictionary<string, string> args)
    {
        var raw = new List<string>();
        if (TryGetString(args, "undoIds", out var list))
        {
            raw.AddRange(list.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        if (TryGetString(args, "undoId", out var single))
        {
            raw.Add(single);
        }

        return raw
            .Select(x => long.TryParse(x.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0)
            .Where(x => x > 0)
            .Distinct()
            .ToList();
    }
}
