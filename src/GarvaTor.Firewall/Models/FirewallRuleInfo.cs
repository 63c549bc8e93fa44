/*
 * Immutable description of one firewall rule; Scope and Ports fall back to "ANY" when a caller
 * omits them.
 */
namespace GarvaTor.Firewall.Models;

public sealed record FirewallRuleInfo(
    string RuleName,
    string AppIdentity,
    string Action,
    string Direction,
    string Protocol,
    bool Enabled,
    string Scope = "ANY",
    string Ports = "ANY",
    string DisplayName = "");
