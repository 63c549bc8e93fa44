using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Service.Services;

public sealed partial class LockdownGuardian
{
    /// <summary>
    /// Keeps a display-name hint only as a readable label. Blank hints, hints equal to the rule
    /// name, and unresolved resource references such as "@FirewallAPI.dll,-28502" (how Windows
    /// stores built-in rule names) give an empty string.
    /// </summary>
    private static string SanitizeExternalDisplayNameHint(string? displayNameHint, string ruleName)
    {
        var hint = (displayNameHint ?? string.Empty).Trim();
        return hint.StartsWith('@') || hint.Equals((ruleName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : hint;
    }

    /// <summary>
    /// Hints are useful when they name an application or give a label other than the rule name
    /// itself or a GUID.
    /// </summary>
    private static bool HasUsefulPromptHints(string? appIdentityHint, string? displayNameHint, string ruleName)
    {
        return !string.IsNullOrWhiteSpace(AppIdentity.NormalizeForStorage(appIdentityHint))
               || IsMeaningfulRuleLabel(displayNameHint, ruleName);
    }

    private static bool IsMeaningfulRuleLabel(string? label, string ruleName)
    {
        var text = (label ?? string.Empty).Trim();
        return text.Length > 0
               && !text.Equals((ruleName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
               && !Guid.TryParse(text, out _);
    }

    /// <summary>
    /// A rule looks unresolved when it carries nothing beyond its name: no application, no label
    /// other than the name or a GUID, and neither a known action nor a known direction, as a rule
    /// rebuilt from an empty hint ("Unknown" fields).
    /// </summary>
    private static bool RuleInfoLooksUnresolvedUnknown(FirewallRuleInfo rule, string ruleName)
    {
        return string.IsNullOrWhiteSpace(AppIdentity.NormalizeForStorage(rule.AppIdentity))
               && !IsMeaningfulRuleLabel(rule.DisplayName, ruleName)
               && string.IsNullOrEmpty(NormalizeRuleAction(rule.Action))
               && string.IsNullOrEmpty(NormalizeRuleDirection(rule.Direction));
    }

    private static bool PromptLooksUnresolvedUnknown(PendingExternalRulePrompt prompt)
    {
        return RuleInfoLooksUnresolvedUnknown(prompt.ToRuleInfo(false), prompt.RuleName);
    }

    /// <summary>
    /// Caches what is known about an external rule, so a later pass that can no longer read the
    /// live rule still prompts with it. The rule's own application and label win over the hints.
    /// Called under _externalRulePromptSync; over ExternalRulePromptHintsMaxCount the hints seen
    /// longest ago are dropped first, ties by name.
    /// </summary>
    private void RememberExternalRulePromptHintLocked(
        string ruleName,
        FirewallRuleInfo rule,
        string? appIdentityHint,
        string? displayNameHint,
        DateTimeOffset nowUtc)
    {
        var appIdentity = AppIdentity.NormalizeForStorage(rule.AppIdentity);
        if (string.IsNullOrWhiteSpace(appIdentity))
        {
            appIdentity = AppIdentity.NormalizeForStorage(appIdentityHint);
        }

        var displayName = IsMeaningfulRuleLabel(rule.DisplayName, ruleName)
            ? rule.DisplayName.Trim()
            : (displayNameHint ?? string.Empty).Trim();
        _externalRulePromptHints[ruleName] = new ExternalRulePromptHint(
            displayName,
            appIdentity,
            rule.Action,
            rule.Direction,
            rule.Protocol,
            rule.Scope,
            rule.Ports,
            nowUtc);

        var overflow = _externalRulePromptHints.Count - ExternalRulePromptHintsMaxCount;
        if (overflow <= 0)
        {
            return;
        }

        foreach (var staleName in _externalRulePromptHints
                     .OrderBy(static x => x.Value.LastSeenUtc)
                     .ThenBy(static x => x.Key, StringComparer.OrdinalIgnoreCase)
                     .Take(overflow)
                     .Select(static x => x.Key)
                     .ToList())
        {
            _ = _externalRulePromptHints.Remove(staleName);
        }
    }
}
