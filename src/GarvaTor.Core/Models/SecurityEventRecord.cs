/*
 * Immutable record of one network security event: verdict, protocol, endpoints, owning process,
 * matched rule and source event, plus optional traffic, list-match and geolocation fields per
 * endpoint.
 */
namespace GarvaTor.Core.Models;

/// <summary>
/// The first fourteen parameters have no default, so nullable ones must still be passed, while
/// trailing fields default to zero, false, empty string or null.
/// </summary>
public sealed record SecurityEventRecord(
    long RecordId,
    DateTimeOffset TimestampUtc,
    string Verdict,
    string Protocol,
    string? SrcIp,
    int? SrcPort,
    string? DstIp,
    int? DstPort,
    string? AppPath,
    int? Pid,
    string? RuleName,
    string Provider,
    int EventId,
    string Direction,
    long InBytes = 0,
    long OutBytes = 0,
    bool Listed = false,
    string ListedLevel = "",
    bool SrcListed = false,
    string SrcListedLevel = "",
    bool DstListed = false,
    string DstListedLevel = "",
    string SrcCountry = "",
    string SrcAsn = "",
    string SrcAsnOrg = "",
    double? SrcLat = null,
    double? SrcLon = null,
    string DstCountry = "",
    string DstAsn = "",
    string DstAsnOrg = "",
    double? DstLat = null,
    double? DstLon = null,
    string FlowState = "");
