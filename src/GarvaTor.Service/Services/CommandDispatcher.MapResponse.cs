/*
 * Defines the records that carry map data, with counts split by allow or block and by direction
 * plus a flow breakdown, and helpers that decide which end of a security event is listed.
 * ResolveListedEndpoints calls HasListedMapEvidence first, then works out each side's listing and
 * level, falling back to the event's generic listing when neither side is marked.
 */
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using GarvaTor.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    sealed record MapPayloadResponse(
        int EventCount,
        IReadOnlyList<MapRouteItem> Routes,
        IReadOnlyList<MapMarkerItem> Markers,
        int AllowIn,
        int AllowOut,
        int BlockIn,
        int BlockOut,
        IReadOnlyDictionary<string, int> FlowBreakdown);

    sealed record MapRouteItem(
        string Key,
        string SrcIp,
        string DstIp,
        double? SrcLat,
        double? SrcLon,
        string SrcCountry,
        double? DstLat,
        double? DstLon,
        string DstCountry,
        int Count,
        string LastTs,
        bool Listed,
        string ListedLevel,
        bool SrcListed,
        string SrcListedLevel,
        bool DstListed,
        string DstListedLevel,
        IReadOnlyList<string> Apps,
        IReadOnlyList<string> AppIds,
        int AllowIn,
        int AllowOut,
        int BlockIn,
        int BlockOut,
        IReadOnlyDictionary<string, int> FlowBreakdown);

    /// <summary>
    /// Any true flag or any non-blank level counts as evidence, so a level string alone marks the
    /// event.
    /// </summary>
    internal static bool HasListedMapEvidence(SecurityEventRecord ev)
    {
        return ev.Listed ||
               ev.SrcListed ||
               ev.DstListed ||
               !string.IsNullOrWhiteSpace(ev.ListedLevel) ||
               !string.IsNullOrWhiteSpace(ev.SrcListedLevel) ||
               !string.IsNullOrWhiteSpace(ev.DstListedLevel);
    }

    internal static (bool SrcListed, string SrcLevel, bool DstListed, string DstLevel) ResolveListedEndpoints(SecurityEventRecord ev)
    {
        // Without evidence both sides come back unlisted with empty levels, so the fallback below
        // never runs.
        if (!HasListedMapEvidence(ev))
            return (false, string.Empty, false, string.Empty);

        var srcListed = ev.SrcListed || !string.IsNullOrWhiteSpace(ev.SrcListedLevel);
        var srcLevel = ev.SrcListedLevel ?? string.Empty;
        var dstListed = ev.DstListed || !string.IsNullOrWhiteSpace(ev.DstListedLevel);
        var dstLevel = ev.DstListedLevel ?? string.Empty;
        var genericListed = ev.Listed || !string.IsNullOrWhiteSpace(ev.ListedLevel);
        var genericLevel = ev.ListedLevel ?? string.Empty;

        // Only generic evidence is left, so one side is chosen. A direction of " Inbound " becomes
        // "inbound" and marks the source. Without a direction prefix, the destination is tried
        // with IsPublicMapIp before the source.
        if (!srcListed && !dstListed && genericListed)
        {
            var dir = (ev.Direction ?? string.Empty).Trim().ToLowerInvariant();
            if (dir.StartsWith("in", StringComparison.Ordinal))
                srcListed = true;
            else if (dir.StartsWith("out", StringComparison.Ordinal))
                dstListed = true;
            else if (IsPublicMapIp(ev.DstIp))
                dstListed = true;
            else if (IsPublicMapIp(ev.SrcIp))
                srcListed = true;
        }

        // A listed side with no level of its own takes the generic level, which may also be empty.
        if (srcListed && string.IsNullOrWhiteSpace(srcLevel))
            srcLevel = genericLevel;
        if (dstListed && string.IsNullOrWhiteSpace(dstLevel))
            dstLevel = genericLevel;

        return (srcListed, srcLevel, dstListed, dstLevel);
    }
}
