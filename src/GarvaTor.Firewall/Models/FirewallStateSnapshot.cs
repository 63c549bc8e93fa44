/*
 * Immutable record of profile state, default outbound text and own-rule enablement.
 */
namespace GarvaTor.Firewall.Models;

public sealed record FirewallStateSnapshot
(
    bool ProfilesEnabled,
    string DefaultOutbound,
    bool OurRulesEnabled
);
