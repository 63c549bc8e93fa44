namespace GarvaTor.Firewall.Models;

/// <summary>
/// Holds the outcome of an exact-name rule lookup; PresenceOnly and UsedFallback default to false
/// unless a caller sets them.
/// </summary>
public sealed record FirewallExactRuleQueryResult(
    bool Success,
    IReadOnlyList<FirewallRuleInfo> Rules,
    IReadOnlyList<string> MissingRuleNames,
    string Backend,
    string Message,
    bool PresenceOnly = false,
    bool UsedFallback = false);
