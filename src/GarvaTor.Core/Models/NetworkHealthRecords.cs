/*
 * Immutable records for network health data: monitored targets, single ping results and per-target
 * aggregates over a time window.
 */
namespace GarvaTor.Core.Models;

public sealed record NetworkHealthTargetRecord(
    long TargetId,
    string Label,
    string IpAddress,
    bool Enabled,
    string CreatedUtc,
    string UpdatedUtc);

/// <summary>
/// LatencyMs can be null and Error defaults to empty, so a ping can be recorded without them.
/// </summary>
public sealed record NetworkHealthPingRecord(
    long PingId,
    long TargetId,
    DateTimeOffset TimestampUtc,
    bool Success,
    double? LatencyMs,
    string Error = "");

/// <summary>
/// The latency and Last fields are nullable, so stats can be represented when no value exists for
/// them.
/// </summary>
public sealed record NetworkHealthTargetWindowStatsRecord(
    long TargetId,
    long SuccessCount,
    long FailureCount,
    double? MinLatencyMs,
    double? MaxLatencyMs,
    string LastTimestampUtc,
    bool? LastSuccess,
    double? LastLatencyMs,
    string LastError = "");
