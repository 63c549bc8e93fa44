namespace GarvaTor.Core.Models;

/// <summary>
/// A log entry that describes a reversible firewall rule change.
/// </summary>
public sealed record RuleChangeUndoRecord(
    long UndoId,
    string CreatedUtc,
    string Action,
    string Profile,
    string PayloadJson,
    bool Applied,
    string AppliedUtc,
    string ResultMessage);
