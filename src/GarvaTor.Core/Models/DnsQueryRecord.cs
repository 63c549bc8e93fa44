/*
 * Sealed record; callers may omit the last three fields, which then take their declared defaults.
 */
namespace GarvaTor.Core.Models;

public sealed record DnsQueryRecord(
    long RecordId,
    DateTimeOffset TimestampUtc,
    string Domain,
    string? SourceApp,
    int? Pid,
    string Status = "NONE",
    string RuleListMatch = "None",
    string Category = "");
