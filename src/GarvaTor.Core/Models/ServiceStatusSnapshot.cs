/*
 * Immutable point-in-time view of service start time and firewall state.
 */
namespace GarvaTor.Core.Models;

public sealed record ServiceStatusSnapshot(
    DateTimeOffset StartedAtUtc,
    DateTimeOffset NowUtc,
    bool FirewallProfilesEnabled,
    string DefaultOutbound,
    bool OurRulesEnabled);
