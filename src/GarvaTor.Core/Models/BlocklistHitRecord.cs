/*
 * Sealed positional record: event id, timestamp and IP are non-nullable; every other field,
 * including Port, is nullable.
 */
namespace GarvaTor.Core.Models;

public sealed record BlocklistHitRecord(
    long EventRecordId,
    DateTimeOffset TimestampUtc,
    string Ip,
    string? Role,
    string? LevelTag,
    string? AppPath,
    string? Protocol,
    int? Port,
    string? Verdict,
    string? FlowState,
    string? Country,
    string? Asn,
    string? AsnOrg);
