/*
 * Names why removing a firewall rule failed; None is the default value.
 */
namespace GarvaTor.Firewall.Models;

public enum FirewallRuleRemovalFailureKind
{
    None,
    RemainingRules,
    BackendFailure,
    Canceled,
    ParseFailure,
    ResolveFailure,
    Unknown,
    AccessDenied,
    NotRemovable
}
