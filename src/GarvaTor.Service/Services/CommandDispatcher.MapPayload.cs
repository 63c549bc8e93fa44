/*
 * Turns stored security event rows into the map view's payload. Each row is filtered by search
 * terms, by the direction toggles and by the verdict toggles. Rows that pass are added to overall
 * counters, to per-IP markers and to per source-destination routes. Blocklist status comes from
 * values saved on the row first, and otherwise from the drop manager through a cache that lasts
 * for one call. Markers and routes live in case-insensitive dictionaries while the rows are read,
 * then are sorted by count and copied into response items.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection.PortableExecutable;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Win32;
using GarvaTor.Core.Models;
using GarvaTor.Contracts;
using GarvaTor.Storage;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Makes one pass over the rows; a row can be dropped at each filter stage. The four bool flags
    /// switch allowed traffic, blocked traffic, inbound and outbound on or off on the map.
    /// </summary>
    private CommandDispatcher.MapPayloadResponse BuildMapPayload(IReadOnlyList<SecurityEventRecord> rows, IReadOnlyList<string> includeTerms, IReadOnlyList<string> excludeTerms, bool allowOn, bool blockOn, bool inboundOn, bool outboundOn)
    {
        // Top-level totals over every row that passes all filters, whether or not either endpoint
        // is public.
        int totalCount = 0;
        int allowInCount = 0;
        int allowOutCount = 0;
        int blockInCount = 0;
        int blockOutCount = 0;
        // Flow-state breakdown for the whole payload; each marker and route also keeps its own
        // breakdown.
        var flowBreakdown = CreateMapFlowBreakdown();
        // Keyed by "src->dst", so traffic in each direction between two IPs is a separate route.
        var routeAccumulators = new Dictionary<string, MapRouteAccumulator>(StringComparer.OrdinalIgnoreCase);
        // Source markers use "S|ip", while destination markers use "D|verdict|ip". The verdict in
        // the destination key means one destination IP can appear twice, once allowed and once
        // blocked, but a source IP appears only once.
        var markerAccumulators = new Dictionary<string, MapMarkerAccumulator>(StringComparer.OrdinalIgnoreCase);
        // Caches drop manager results per trimmed IP for this call, so an IP repeated across many
        // rows is looked up only once.
        var listedCache = new Dictionary<string, DropManager.DropMatchResult>(StringComparer.OrdinalIgnoreCase);
        // Read once before the loop so every row in this call is judged against the same
        // enforcement setting.
        bool blocklistEnabled = _runtimeState.BlocklistEnabled;
        // Lookups run when the blocklist is enforced or only monitored. The ResolveMapVerdict call
        // below lets a listing affect the verdict only when it is enforced.
        bool monitorBlocklist = blocklistEnabled || _runtimeState.BlocklistMonitorEnabled;

        // A listing saved on the row takes priority over everything else. If there is none, a live
        // lookup happens only while the blocklist is enforced or monitored, and only for a
        // non-blank IP.
        DropManager.DropMatchResult ResolveListed(string ip, bool persistedListed, string persistedLevel)
        {
            if (persistedListed)
            {
                // A null saved level becomes an empty string, so later level handling never sees
                // null.
                return new DropManager.DropMatchResult(true, persistedLevel ?? string.Empty);
            }

            if (!monitorBlocklist)
            {
                return DropManager.DropMatchResult.NotListed;
            }

            string normalizedIp = (ip ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedIp))
            {
                return DropManager.DropMatchResult.NotListed;
            }

            if (listedCache.TryGetValue(normalizedIp, out var cachedMatch))
            {
                return cachedMatch;
            }

            var match = _dropManager.MatchIp(normalizedIp);
            // Both listed and not-listed results are cached, so a miss is not looked up again
            // either.
            listedCache[normalizedIp] = match;
            return match;
        }

        // Rows with a UTC timestamp at or after this cutoff are "fresh". For example, if the call
        // runs at 12:00:00 UTC, a row stamped 11:59:30 is fresh and a row stamped 11:58:59 is not.
        var freshCutoff = DateTimeOffset.UtcNow.AddSeconds(-60d);

        foreach (var row in rows)
        {
            // Rows that fail IsMapEligibleEvent are dropped before any search, counting or lookup.
            if (!IsMapEligibleEvent(row))
            {
                continue;
            }

            string srcIpForMap = (row.SrcIp ?? string.Empty).Trim();
            string dstIpForMap = (row.DstIp ?? string.Empty).Trim();
            // A row needs at least one endpoint IP; one blank side is allowed because the other
            // side can still give a marker.
            if (string.IsNullOrWhiteSpace(srcIpForMap) && string.IsNullOrWhiteSpace(dstIpForMap))
            {
                continue;
            }

            // The storage form of the app path drives both the AppIds key form and the short name
            // shown in Apps.
            string appIdentityForMap = AppIdentity.NormalizeForStorage(row.AppPath);
            string appIdForMap = AppIdentity.NormalizeForKey(appIdentityForMap);
            string shortAppName = GetMapShortAppName(appIdentityForMap);
            // Null fields become empty strings, so the joined blob keeps its field order, with
            // extra spaces where a field is missing.
            string[] mapSearchParts = new string[] { srcIpForMap, row.SrcPort?.ToString() ?? string.Empty, dstIpForMap, row.DstPort?.ToString() ?? string.Empty, row.Protocol ?? string.Empty, row.Direction ?? string.Empty, row.FlowState ?? string.Empty, row.Verdict ?? string.Empty, appIdentityForMap, shortAppName, AppIdentity.ToDisplay(appIdentityForMap) };
            var mapSearchBlob = string.Join(' ', mapSearchParts).ToLowerInvariant();
            // Each side gets its own copy with role words added, so terms such as "source" or
            // "dst" can give different results for the two sides, and srcMatch and dstMatch can
            // differ on the same row.
            var srcSearchBlob = mapSearchBlob + " src source";
            var dstSearchBlob = mapSearchBlob + " dst destination";
            bool srcMatch = MatchesMapTerms(srcSearchBlob, includeTerms, excludeTerms);
            bool dstMatch = MatchesMapTerms(dstSearchBlob, includeTerms, excludeTerms);
            // A row is dropped only when neither side matches; a one-sided match still counts and
            // can still produce that side's marker.
            if (!srcMatch && !dstMatch)
            {
                continue;
            }

            string direction = (row.Direction ?? string.Empty).Trim().ToLowerInvariant();
            var normalizedDirection = NormalizeDirection(direction);
            // Matching is by prefix on the lower-cased raw direction, so "inbound" is treated as
            // in. A blank or unknown direction is kept while either toggle is on.
            if (direction.StartsWith("in", StringComparison.Ordinal))
            {
                if (!inboundOn)
                {
                    continue;
                }
            }
            else if (direction.StartsWith("out", StringComparison.Ordinal))
            {
                if (!outboundOn)
                {
                    continue;
                }
            }
            else if (!inboundOn && !outboundOn)
            {
                continue;
            }

            (bool persistedSrcListed, string persistedSrcListedLevel, bool persistedDstListed, string persistedDstListedLevel) = ResolveListedEndpoints(row);
            var srcListed = ResolveListed(srcIpForMap, persistedSrcListed, persistedSrcListedLevel);
            var dstListed = ResolveListed(dstIpForMap, persistedDstListed, persistedDstListedLevel);
            // A route counts as listed when either endpoint is listed.
            bool routeListed = srcListed.Listed || dstListed.Listed;
            var verdict = ResolveMapVerdict(row.Verdict, routeListed && blocklistEnabled);
            // These checks compare exactly against "ALLOW" and "BLOCK", so any other verdict
            // string passes both toggles.
            if (verdict == "ALLOW" && !allowOn)
            {
                continue;
            }

            if (verdict == "BLOCK" && !blockOn)
            {
                continue;
            }

            // The local display string is also used as LastTs and compared ordinally below.
            string tsLocal = ToLocalDisplay(row.TimestampUtc);
            bool fresh = row.TimestampUtc >= freshCutoff;
            bool srcPublic = IsPublicMapIp(srcIpForMap);
            bool dstPublic = IsPublicMapIp(dstIpForMap);
            // The combined level is used only for routes; markers keep their own side's level.
            string listedLevel = CombineListedLevels(srcListed, dstListed);
            // The total is counted after every filter but before the public-IP checks. A row with
            // no public endpoint still adds to the totals and the breakdown.
            totalCount++;
            // Any verdict other than BLOCK counts as allow. A row whose direction does not
            // normalize to In or Out adds to totalCount but to none of the four direction
            // counters.
            if (string.Equals(normalizedDirection, "In", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(verdict, "BLOCK", StringComparison.OrdinalIgnoreCase))
                {
                    blockInCount++;
                }
                else
                {
                    allowInCount++;
                }
            }
            else if (string.Equals(normalizedDirection, "Out", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(verdict, "BLOCK", StringComparison.OrdinalIgnoreCase))
                {
                    blockOutCount++;
                }
                else
                {
                    allowOutCount++;
                }
            }
            IncrementMapFlowBreakdown(flowBreakdown, verdict, normalizedDirection, row.FlowState, 1);

            // A source marker needs the source side to match the terms and IsPublicMapIp to accept
            // its IP.
            if (srcMatch && srcPublic)
            {
                string srcKey = $"S|{srcIpForMap}";
                if (!markerAccumulators.TryGetValue(srcKey, out var srcMarker))
                {
                    // The marker starts with zero counts and is counted just below, like every
                    // later row for the same key. Its first listing state comes from this row.
                    srcMarker = new MapMarkerAccumulator(srcKey, srcIpForMap, "src", string.Empty, row.SrcLat, row.SrcLon, row.SrcCountry, row.SrcAsnOrg, 0, false, tsLocal, srcListed.Listed, srcListed.Listed ? srcListed.LevelTag : string.Empty, 0, 0, 0, 0, CreateMapFlowBreakdown());
                    markerAccumulators[srcKey] = srcMarker;
                }
                srcMarker.Count++;
                // Location, country and owner come from the first row that has them. Later rows
                // only fill gaps and never overwrite a value.
                if (srcMarker.Lat is null && row.SrcLat is not null)
                {
                    srcMarker.Lat = row.SrcLat;
                }
                if (srcMarker.Lon is null && row.SrcLon is not null)
                {
                    srcMarker.Lon = row.SrcLon;
                }
                if (string.IsNullOrWhiteSpace(srcMarker.Country) && !string.IsNullOrWhiteSpace(row.SrcCountry))
                {
                    srcMarker.Country = row.SrcCountry;
                }
                if (string.IsNullOrWhiteSpace(srcMarker.LocalOwner) && !string.IsNullOrWhiteSpace(row.SrcAsnOrg))
                {
                    srcMarker.LocalOwner = row.SrcAsnOrg;
                }
                IncrementMapQuadrantCounts(verdict, normalizedDirection, srcMarker);
                IncrementMapFlowBreakdown(srcMarker.FlowBreakdown, verdict, normalizedDirection, row.FlowState, 1);
                // Keeps the ordinally greatest timestamp string seen for this marker.
                if (string.CompareOrdinal(tsLocal, srcMarker.LastTs) > 0)
                {
                    srcMarker.LastTs = tsLocal;
                }
                if (fresh)
                {
                    srcMarker.FlashRecent = true;
                }
                // Once a marker is listed it stays listed. Its level is the one from the most
                // recent listed row.
                if (srcListed.Listed)
                {
                    srcMarker.Listed = true;
                    srcMarker.ListedLevel = srcListed.LevelTag;
                }
                if (!string.IsNullOrWhiteSpace(shortAppName))
                {
                    srcMarker.Apps.Add(shortAppName);
                }
                if (!string.IsNullOrWhiteSpace(appIdForMap))
                {
                    srcMarker.AppIds.Add(appIdForMap);
                }
            }

            // Destination markers follow the same rules as source markers, but their key and
            // stored Verdict include the verdict.
            if (dstMatch && dstPublic)
            {
                string dstKey = $"D|{verdict}|{dstIpForMap}";
                if (!markerAccumulators.TryGetValue(dstKey, out var dstMarker))
                {
                    dstMarker = new MapMarkerAccumulator(dstKey, dstIpForMap, "dst", verdict, row.DstLat, row.DstLon, row.DstCountry, row.DstAsnOrg, 0, false, tsLocal, dstListed.Listed, dstListed.Listed ? dstListed.LevelTag : string.Empty, 0, 0, 0, 0, CreateMapFlowBreakdown());
                    markerAccumulators[dstKey] = dstMarker;
                }
                dstMarker.Count++;
                if (dstMarker.Lat is null && row.DstLat is not null)
                {
                    dstMarker.Lat = row.DstLat;
                }
                if (dstMarker.Lon is null && row.DstLon is not null)
                {
                    dstMarker.Lon = row.DstLon;
                }
                if (string.IsNullOrWhiteSpace(dstMarker.Country) && !string.IsNullOrWhiteSpace(row.DstCountry))
                {
                    dstMarker.Country = row.DstCountry;
                }
                if (string.IsNullOrWhiteSpace(dstMarker.LocalOwner) && !string.IsNullOrWhiteSpace(row.DstAsnOrg))
                {
                    dstMarker.LocalOwner = row.DstAsnOrg;
                }
                IncrementMapQuadrantCounts(verdict, normalizedDirection, dstMarker);
                IncrementMapFlowBreakdown(dstMarker.FlowBreakdown, verdict, normalizedDirection, row.FlowState, 1);
                if (string.CompareOrdinal(tsLocal, dstMarker.LastTs) > 0)
                {
                    dstMarker.LastTs = tsLocal;
                }
                if (fresh)
                {
                    dstMarker.FlashRecent = true;
                }
                if (dstListed.Listed)
                {
                    dstMarker.Listed = true;
                    dstMarker.ListedLevel = dstListed.LevelTag;
                }
                if (!string.IsNullOrWhiteSpace(shortAppName))
                {
                    dstMarker.Apps.Add(shortAppName);
                }
                if (!string.IsNullOrWhiteSpace(appIdForMap))
                {
                    dstMarker.AppIds.Add(appIdForMap);
                }
            }

            // A route needs both sides to match the terms and both IPs to be public. Rows that
            // fail this can still add one or two markers.
            if (srcMatch && dstMatch && srcPublic && dstPublic)
            {
                string routeKey = srcIpForMap + "->" + dstIpForMap;
                if (!routeAccumulators.TryGetValue(routeKey, out var route))
                {
                    // The route starts with this row's listing state for the route and for each
                    // end, and is counted below like later rows.
                    route = new MapRouteAccumulator(routeKey, srcIpForMap, dstIpForMap, row.SrcLat, row.SrcLon, row.SrcCountry, row.DstLat, row.DstLon, row.DstCountry, 0, tsLocal, routeListed, routeListed ? listedLevel : string.Empty, srcListed.Listed, srcListed.Listed ? srcListed.LevelTag : string.Empty, dstListed.Listed, dstListed.Listed ? dstListed.LevelTag : string.Empty, 0, 0, 0, 0, CreateMapFlowBreakdown());
                    routeAccumulators[routeKey] = route;
                }
                route.Count++;
                if (route.SrcLat is null && row.SrcLat is not null)
                {
                    route.SrcLat = row.SrcLat;
                }
                if (route.SrcLon is null && row.SrcLon is not null)
                {
                    route.SrcLon = row.SrcLon;
                }
                if (string.IsNullOrWhiteSpace(route.SrcCountry) && !string.IsNullOrWhiteSpace(row.SrcCountry))
                {
                    route.SrcCountry = row.SrcCountry;
                }
                if (route.DstLat is null && row.DstLat is not null)
                {
                    route.DstLat = row.DstLat;
                }
                if (route.DstLon is null && row.DstLon is not null)
                {
                    route.DstLon = row.DstLon;
                }
                if (string.IsNullOrWhiteSpace(route.DstCountry) && !string.IsNullOrWhiteSpace(row.DstCountry))
                {
                    route.DstCountry = row.DstCountry;
                }
                IncrementMapQuadrantCounts(verdict, normalizedDirection, route);
                IncrementMapFlowBreakdown(route.FlowBreakdown, verdict, normalizedDirection, row.FlowState, 1);
                // Unlike markers, LastTs here is set from whichever row was processed last for
                // this route, in the order the rows arrive.
                route.LastTs = tsLocal;
                // Listing flags only change from false to true. Each level is replaced by the one
                // from the latest listed row.
                if (routeListed)
                {
                    route.Listed = true;
                    route.ListedLevel = listedLevel;
                }
                if (srcListed.Listed)
                {
                    route.SrcListed = true;
                    route.SrcListedLevel = srcListed.LevelTag;
                }
                if (dstListed.Listed)
                {
                    route.DstListed = true;
                    route.DstListedLevel = dstListed.LevelTag;
                }
                if (!string.IsNullOrWhiteSpace(shortAppName))
                {
                    route.Apps.Add(shortAppName);
                }
                if (!string.IsNullOrWhiteSpace(appIdForMap))
                {
                    route.AppIds.Add(appIdForMap);
                }
            }
        }

        // Routes with the most rows come first. Apps and AppIds pass through CompactStringList
        // before being placed in the response item.
        var routes = routeAccumulators.Values
            .OrderByDescending(x => x.Count)
            .Select(x => new MapRouteItem(
                x.Key,
                x.SrcIp,
                x.DstIp,
                x.SrcLat,
                x.SrcLon,
                x.SrcCountry,
                x.DstLat,
                x.DstLon,
                x.DstCountry,
                x.Count,
                x.LastTs,
                x.Listed,
                x.ListedLevel,
                x.SrcListed,
                x.SrcListedLevel,
                x.DstListed,
                x.DstListedLevel,
                CompactStringList(x.Apps),
                CompactStringList(x.AppIds),
                x.AllowIn,
                x.AllowOut,
                x.BlockIn,
                x.BlockOut,
                CloneMapFlowBreakdown(x.FlowBreakdown)))
            .ToList();
        // Markers are sorted the same way, by row count, highest first.
        var markers = markerAccumulators.Values
            .OrderByDescending(x => x.Count)
            .Select(x => new MapMarkerItem(
                x.Key,
                x.Ip,
                x.Role,
                x.Verdict,
                x.Lat,
                x.Lon,
                x.Country,
                x.LocalOwner,
                x.Count,
                x.FlashRecent,
                x.LastTs,
                x.Listed,
                x.ListedLevel,
                CompactStringList(x.Apps),
                CompactStringList(x.AppIds),
                x.AllowIn,
                x.AllowOut,
                x.BlockIn,
                x.BlockOut,
                CloneMapFlowBreakdown(x.FlowBreakdown)))
            .ToList();

        // The top-level breakdown goes through CloneMapFlowBreakdown, the same as each item's
        // breakdown.
        return new MapPayloadResponse(totalCount, routes, markers, allowInCount, allowOutCount, blockInCount, blockOutCount, CloneMapFlowBreakdown(flowBreakdown));
    }
}
