namespace GarvaTor.Core.Models;

/// <summary>
/// Row in the GarvaTor-owned managed firewall shadow ledger.
/// Windows remains the OS source of truth; this table preserves stable SQL-side identity,
/// duplicate safety, app intent, and soft-delete history for every GarvaTor-managed rule.
/// </summary>
public sealed record ManagedFirewallRuleRecord(
    string RuleId,
    string RuleName,
    string AppIdentity,
    string? AppKey,
    string Action,
    string Direction,
    string Protocol,
    string Scope,
    string? Ports,
    string Profile,
    bool Enabled,
    bool Deleted,
    string CreatedUtc,
    string UpdatedUtc,
    string? DeletedUtc);
