namespace GarvaTor.Core.Models;

/// <summary>
/// One installed port-block rule.
/// </summary>
public sealed record PortBlockRuleRecord(
    string RuleId,
    string RuleName,
    string Name,
    string Direction,
    string Protocol,
    string LocalScope,
    string RemoteScope,
    string LocalPorts,
    string RemotePorts,
    string Profile,
    bool Enabled,
    bool Deleted,
    string CreatedUtc,
    string UpdatedUtc,
    string DeletedUtc);
