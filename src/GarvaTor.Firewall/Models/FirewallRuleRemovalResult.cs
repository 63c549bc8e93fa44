/*
 * Reports a rule removal's outcome by sorting the requested rule names into removed, missing and
 * remaining lists, alongside the backend used and a failure kind.
 */
namespace GarvaTor.Firewall.Models;

public sealed record FirewallRuleRemovalResult(
    bool Success,
    string Message,
    IReadOnlyList<string> RemovedRuleNames,
    IReadOnlyList<string> MissingRuleNames,
    IReadOnlyList<string> RemainingRuleNames,
    string Backend,
    FirewallRuleRemovalFailureKind FailureKind);
