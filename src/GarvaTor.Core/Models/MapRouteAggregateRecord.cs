/*
 * Defines an immutable data shape for one aggregated map route: the record-id range and event
 * count it covers, its latest timestamp, each endpoint's IP, location, country and ASN
 * organisation, listing flags and levels, and allow and block counters.
 */
namespace GarvaTor.Core.Models;

/// <summary>
/// Being a positional record, two instances are equal only when every component matches, and the
/// AppPathHexCsv string is compared by value.
/// </summary>
public sealed record MapRouteAggregateRecord(
    long MinRecordId,
    long MaxRecordId,
    int EventCount,
    DateTimeOffset LastTimestampUtc,
    string? SrcIp,
    string? DstIp,
    double? SrcLat,
    double? SrcLon,
    string? SrcCountry,
    string? SrcAsnOrg,
    double? DstLat,
    double? DstLon,
    string? DstCountry,
    string? DstAsnOrg,
    bool Listed,
    string? ListedLevel,
    bool SrcListed,
    string? SrcListedLevel,
    bool DstListed,
    string? DstListedLevel,
    int AllowIn,
    int AllowOut,
    int BlockIn,
    int BlockOut,
    int AllowInInitiate,
    int AllowInReply,
    int AllowInStateful,
    int AllowOutInitiate,
    int AllowOutReply,
    int AllowOutStateful,
    int BlockInInitiate,
    int BlockInReply,
    int BlockInStateful,
    int BlockOutInitiate,
    int BlockOutReply,
    int BlockOutStateful,
    int AllowTotal,
    int BlockTotal,
    string? AppPathHexCsv);
