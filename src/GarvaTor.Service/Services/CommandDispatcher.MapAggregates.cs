/*
 * Builds the traffic map payload from per-pair route aggregate rows. Each row's counts are clamped
 * to zero or more. For a listed pair under blocklist enforcement, its allowed counts are moved to
 * block. The allow/block view switches then apply, and the result is summed into global totals,
 * one marker per public source, per-verdict markers for public destinations, and a route for each
 * pair whose ends are both public. A blocklist lookup cache lives for one build. Shared helpers
 * create, increment and clone the fixed twelve-key flow breakdown dictionaries. Other helpers
 * decide which addresses count as public and shape app labels, verdicts, listing levels and event
 * eligibility.
 */
using System.Data;
using System.Data.Common;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using GarvaTor.Core;
using GarvaTor.Core.Models;
using MsSqliteConnection = Microsoft.Data.Sqlite.SqliteConnection;
using MsSqliteCommand = Microsoft.Data.Sqlite.SqliteCommand;
using MsSqliteParameter = Microsoft.Data.Sqlite.SqliteParameter;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Folds the aggregate rows into one response. Totals, markers and routes all take the same
    /// per-row figures, after the blocklist override and the allowOn/blockOn switches. A row whose
    /// adjusted total is zero or less adds nothing anywhere. Accumulators are changed in place
    /// across rows and copied into response items at the end.
    /// </summary>
    private CommandDispatcher.MapPayloadResponse BuildMapPayloadFromRouteAggregates(
        IReadOnlyList<MapRouteAggregateRecord> rows,
        bool allowOn,
        bool blockOn)
    {
        // Running totals over all kept rows. totalCount also takes the legacy remainders, which no
        // in/out counter receives.
        var totalCount = 0;
        var allowInCount = 0;
        var allowOutCount = 0;
        var blockInCount = 0;
        var blockOutCount = 0;
        var flowBreakdown = CreateMapFlowBreakdown();
        // Keyed by "src->dst". The key match ignores case, so the same address text in different
        // letter case merges into one route.
        var routes = new Dictionary<string, MapRouteAccumulator>(StringComparer.OrdinalIgnoreCase);
        // Holds both kinds of marker: "S|ip" for sources and "D|verdict|ip" for destinations. So
        // one destination IP can have a separate ALLOW marker and BLOCK marker.
        var markers = new Dictionary<string, MapMarkerAccumulator>(StringComparer.OrdinalIgnoreCase);
        // A lookup cache that lasts only for this call, so each distinct IP is matched against the
        // drop manager at most once per build.
        var listedCache = new Dictionary<string, DropManager.DropMatchResult>(StringComparer.OrdinalIgnoreCase);
        var blocklistEnabled = _runtimeState.BlocklistEnabled;
        // Lookups run when the blocklist is either enforced or only monitored. Only enforcement,
        // through blocklistEnabled, later moves allow counts to block.
        var monitorBlocklist = blocklistEnabled || _runtimeState.BlocklistMonitorEnabled;
        // A listing stored on the row wins outright. Otherwise the IP is matched live, but only
        // when monitoring is on, and a blank IP counts as not listed without any lookup.
        DropManager.DropMatchResult ResolveListed(string? ip, bool persistedListed, string? persistedLevel)
        {
            if (persistedListed)
            {
                // A null stored level becomes an empty tag rather than null.
                return new DropManager.DropMatchResult(true, persistedLevel ?? string.Empty);
            }

            if (!monitorBlocklist)
            {
                return DropManager.DropMatchResult.NotListed;
            }

            // Trimmed before caching, so " x" and "x" share one cache entry.
            var key = (ip ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                return DropManager.DropMatchResult.NotListed;
            }

            if (listedCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // The result is cached whether or not the IP is listed, so a repeated unlisted IP
            // skips the match too.
            var resolved = _dropManager.MatchIp(key);
            listedCache[key] = resolved;
            return resolved;
        }
        // Adds all twelve verdict/direction/state figures to one breakdown.
        // IncrementMapFlowBreakdown skips zero counts, so passing zeros leaves the keys unchanged.
        static void AddFullFlowBreakdown(
            Dictionary<string, int> target,
            int allowInInitiate,
            int allowInReply,
            int allowInStateful,
            int allowOutInitiate,
            int allowOutReply,
            int allowOutStateful,
            int blockInInitiate,
            int blockInReply,
            int blockInStateful,
            int blockOutInitiate,
            int blockOutReply,
            int blockOutStateful)
        {
            IncrementMapFlowBreakdown(target, "ALLOW", "In", "Initiate", allowInInitiate);
            IncrementMapFlowBreakdown(target, "ALLOW", "In", "Reply", allowInReply);
            IncrementMapFlowBreakdown(target, "ALLOW", "In", "Stateful", allowInStateful);
            IncrementMapFlowBreakdown(target, "ALLOW", "Out", "Initiate", allowOutInitiate);
            IncrementMapFlowBreakdown(target, "ALLOW", "Out", "Reply", allowOutReply);
            IncrementMapFlowBreakdown(target, "ALLOW", "Out", "Stateful", allowOutStateful);
            IncrementMapFlowBreakdown(target, "BLOCK", "In", "Initiate", blockInInitiate);
            IncrementMapFlowBreakdown(target, "BLOCK", "In", "Reply", blockInReply);
            IncrementMapFlowBreakdown(target, "BLOCK", "In", "Stateful", blockInStateful);
            IncrementMapFlowBreakdown(target, "BLOCK", "Out", "Initiate", blockOutInitiate);
            IncrementMapFlowBreakdown(target, "BLOCK", "Out", "Reply", blockOutReply);
            IncrementMapFlowBreakdown(target, "BLOCK", "Out", "Stateful", blockOutStateful);
        }
        // An allow-only variant used for destination markers, which are split by verdict and take
        // only the half that matches their verdict.
        static void AddAllowFlowBreakdown(
            Dictionary<string, int> target,
            int allowInInitiate,
            int allowInReply,
            int allowInStateful,
            int allowOutInitiate,
            int allowOutReply,
            int allowOutStateful)
        {
            IncrementMapFlowBreakdown(target, "ALLOW", "In", "Initiate", allowInInitiate);
            IncrementMapFlowBreakdown(target, "ALLOW", "In", "Reply", allowInReply);
            IncrementMapFlowBreakdown(target, "ALLOW", "In", "Stateful", allowInStateful);
            IncrementMapFlowBreakdown(target, "ALLOW", "Out", "Initiate", allowOutInitiate);
            IncrementMapFlowBreakdown(target, "ALLOW", "Out", "Reply", allowOutReply);
            IncrementMapFlowBreakdown(target, "ALLOW", "Out", "Stateful", allowOutStateful);
        }
        // The block-only counterpart, used for BLOCK destination markers.
        static void AddBlockFlowBreakdown(
            Dictionary<string, int> target,
            int blockInInitiate,
            int blockInReply,
            int blockInStateful,
            int blockOutInitiate,
            int blockOutReply,
            int blockOutStateful)
        {
            IncrementMapFlowBreakdown(target, "BLOCK", "In", "Initiate", blockInInitiate);
            IncrementMapFlowBreakdown(target, "BLOCK", "In", "Reply", blockInReply);
            IncrementMapFlowBreakdown(target, "BLOCK", "In", "Stateful", blockInStateful);
            IncrementMapFlowBreakdown(target, "BLOCK", "Out", "Initiate", blockOutInitiate);
            IncrementMapFlowBreakdown(target, "BLOCK", "Out", "Reply", blockOutReply);
            IncrementMapFlowBreakdown(target, "BLOCK", "Out", "Stateful", blockOutStateful);
        }
        // Markers flash for rows whose last timestamp falls within the 60 seconds before this
        // call. The cutoff is taken once, so every row is judged against the same instant.
        var cutoffUtc = DateTimeOffset.UtcNow.AddSeconds(-60);
        foreach (var row in rows)
        {
            var srcIp = (row.SrcIp ?? string.Empty).Trim();
            var dstIp = (row.DstIp ?? string.Empty).Trim();
            // A row needs at least one endpoint. A row with one blank side still counts in the
            // totals, but the blank side is not public, so it gets no marker or route.
            if (string.IsNullOrWhiteSpace(srcIp) && string.IsNullOrWhiteSpace(dstIp))
            {
                continue;
            }

            var srcListed = ResolveListed(srcIp, row.SrcListed, row.SrcListedLevel);
            var dstListed = ResolveListed(dstIp, row.DstListed, row.DstListedLevel);
            // The pair is listed if the row says so or if either endpoint resolves as listed.
            var listed = row.Listed || srcListed.Listed || dstListed.Listed;
            // Only enforcement turns a listed pair's allowed traffic into block counts; monitor
            // mode leaves it allowed.
            var blocklistOverride = listed && blocklistEnabled;

            // Negative stored counts are clamped to zero so they cannot lower any total.
            var rawAllowIn = Math.Max(0, row.AllowIn);
            var rawAllowOut = Math.Max(0, row.AllowOut);
            var rawBlockIn = Math.Max(0, row.BlockIn);
            var rawBlockOut = Math.Max(0, row.BlockOut);

            var rawAllowInInitiate = Math.Max(0, row.AllowInInitiate);
            var rawAllowInReply = Math.Max(0, row.AllowInReply);
            var rawAllowInStateful = Math.Max(0, row.AllowInStateful);
            var rawAllowOutInitiate = Math.Max(0, row.AllowOutInitiate);
            var rawAllowOutReply = Math.Max(0, row.AllowOutReply);
            var rawAllowOutStateful = Math.Max(0, row.AllowOutStateful);
            var rawBlockInInitiate = Math.Max(0, row.BlockInInitiate);
            var rawBlockInReply = Math.Max(0, row.BlockInReply);
            var rawBlockInStateful = Math.Max(0, row.BlockInStateful);
            var rawBlockOutInitiate = Math.Max(0, row.BlockOutInitiate);
            var rawBlockOutReply = Math.Max(0, row.BlockOutReply);
            var rawBlockOutStateful = Math.Max(0, row.BlockOutStateful);

            // This is traffic counted in the row totals but with no direction. For example,
            // AllowTotal 10 with AllowIn 3 and AllowOut 4 leaves legacyAllow 3. That amount counts
            // in the totals and the ALLOW destination marker, but in no in/out counter or flow
            // breakdown. A total below the directional sum clamps to 0.
            var legacyAllow = Math.Max(0, row.AllowTotal - rawAllowIn - rawAllowOut);
            var legacyBlock = Math.Max(0, row.BlockTotal - rawBlockIn - rawBlockOut);

            // Moves every allow figure onto its block counterpart and zeroes the allow side;
            // AllowIn 5 with BlockIn 2 becomes AllowIn 0 and BlockIn 7. This runs before the
            // switches below, so with blockOn false the moved traffic disappears rather than
            // showing as allowed.
            if (blocklistOverride)
            {
                rawBlockIn += rawAllowIn;
                rawBlockOut += rawAllowOut;
                rawBlockInInitiate += rawAllowInInitiate;
                rawBlockInReply += rawAllowInReply;
                rawBlockInStateful += rawAllowInStateful;
                rawBlockOutInitiate += rawAllowOutInitiate;
                rawBlockOutReply += rawAllowOutReply;
                rawBlockOutStateful += rawAllowOutStateful;
                legacyBlock += legacyAllow;
                rawAllowIn = 0;
                rawAllowOut = 0;
                rawAllowInInitiate = 0;
                rawAllowInReply = 0;
                rawAllowInStateful = 0;
                rawAllowOutInitiate = 0;
                rawAllowOutReply = 0;
                rawAllowOutStateful = 0;
                legacyAllow = 0;
            }

            // Each view switch zeroes a whole verdict at once: the directional, per-state and
            // legacy figures together. So totals and breakdowns drop the same traffic.
            if (!allowOn)
            {
                rawAllowIn = 0;
                rawAllowOut = 0;
                rawAllowInInitiate = 0;
                rawAllowInReply = 0;
                rawAllowInStateful = 0;
                rawAllowOutInitiate = 0;
                rawAllowOutReply = 0;
                rawAllowOutStateful = 0;
                legacyAllow = 0;
            }

            if (!blockOn)
            {
                rawBlockIn = 0;
                rawBlockOut = 0;
                rawBlockInInitiate = 0;
                rawBlockInReply = 0;
                rawBlockInStateful = 0;
                rawBlockOutInitiate = 0;
                rawBlockOutReply = 0;
                rawBlockOutStateful = 0;
                legacyBlock = 0;
            }

            // The pair's total after the override and the switches. It is the amount that source
            // markers and routes add to their Count.
            var totalForPair = rawAllowIn + rawAllowOut + legacyAllow + rawBlockIn + rawBlockOut + legacyBlock;
            if (totalForPair <= 0)
            {
                continue;
            }

            totalCount += totalForPair;
            allowInCount += rawAllowIn;
            allowOutCount += rawAllowOut;
            blockInCount += rawBlockIn;
            blockOutCount += rawBlockOut;
            // The global breakdown takes only the per-state figures, so its sum can differ from
            // totalCount by the legacy amounts.
            AddFullFlowBreakdown(
                flowBreakdown,
                rawAllowInInitiate,
                rawAllowInReply,
                rawAllowInStateful,
                rawAllowOutInitiate,
                rawAllowOutReply,
                rawAllowOutStateful,
                rawBlockInInitiate,
                rawBlockInReply,
                rawBlockInStateful,
                rawBlockOutInitiate,
                rawBlockOutReply,
                rawBlockOutStateful);

            // tsLocal is the display string, compared ordinally below to keep the largest LastTs.
            // isRecentEvent uses the raw UTC value instead.
            var tsLocal = ToLocalDisplay(row.LastTimestampUtc);
            var isRecentEvent = row.LastTimestampUtc >= cutoffUtc;
            var publicSrc = IsPublicMapIp(srcIp);
            var publicDst = IsPublicMapIp(dstIp);
            // If neither endpoint gave a level but the pair is listed, for instance only
            // row.Listed was set, the row's own level is used.
            var resolvedListedLevel = CombineListedLevels(srcListed, dstListed);
            if (string.IsNullOrWhiteSpace(resolvedListedLevel) && listed)
            {
                resolvedListedLevel = row.ListedLevel ?? string.Empty;
            }

            // App paths arrive as a comma list of hex-encoded values. Each decoded path adds a
            // display short name and a normalised key, and blanks are skipped. The sets drop
            // duplicates regardless of case.
            var appPaths = DecodeHexCsv(row.AppPathHexCsv);
            var appShorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var appIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in appPaths)
            {
                var normalized = AppIdentity.NormalizeForStorage(raw);
                var shortName = GetMapShortAppName(normalized);
                if (!string.IsNullOrWhiteSpace(shortName))
                {
                    appShorts.Add(shortName);
                }

                var appId = AppIdentity.NormalizeForKey(normalized);
                if (!string.IsNullOrWhiteSpace(appId))
                {
                    appIds.Add(appId);
                }
            }

            // There is one source marker per public source IP, whatever the verdict, so it gathers
            // allowed and blocked traffic from every row with that source.
            if (publicSrc)
            {
                // The "S|" prefix keeps a source marker apart from a destination marker for the
                // same IP.
                var sourceMarkerKey = "S|" + srcIp;
                if (!markers.TryGetValue(sourceMarkerKey, out var sourceMarker))
                {
                    sourceMarker = new MapMarkerAccumulator(
                        sourceMarkerKey,
                        srcIp,
                        Role: "src",
                        Verdict: string.Empty,
                        Lat: row.SrcLat,
                        Lon: row.SrcLon,
                        Country: row.SrcCountry,
                        LocalOwner: row.SrcAsnOrg,
                        Count: 0,
                        FlashRecent: false,
                        LastTs: tsLocal,
                        Listed: srcListed.Listed,
                        ListedLevel: srcListed.Listed ? srcListed.LevelTag : string.Empty,
                        AllowIn: 0,
                        AllowOut: 0,
                        BlockIn: 0,
                        BlockOut: 0,
                        FlowBreakdown: CreateMapFlowBreakdown());
                    markers[sourceMarkerKey] = sourceMarker;
                }

                // Location, country and owner come from the first row that has them. Later rows
                // never overwrite them.
                if (!sourceMarker.Lat.HasValue && row.SrcLat.HasValue)
                {
                    sourceMarker.Lat = row.SrcLat;
                }

                if (!sourceMarker.Lon.HasValue && row.SrcLon.HasValue)
                {
                    sourceMarker.Lon = row.SrcLon;
                }

                if (string.IsNullOrWhiteSpace(sourceMarker.Country) && !string.IsNullOrWhiteSpace(row.SrcCountry))
                {
                    sourceMarker.Country = row.SrcCountry;
                }

                if (string.IsNullOrWhiteSpace(sourceMarker.LocalOwner) && !string.IsNullOrWhiteSpace(row.SrcAsnOrg))
                {
                    sourceMarker.LocalOwner = row.SrcAsnOrg;
                }

                // Count includes the legacy remainders but the four quadrant fields do not, so
                // Count can exceed their sum.
                sourceMarker.Count += totalForPair;
                {
                    sourceMarker.AllowIn += rawAllowIn;
                    sourceMarker.AllowOut += rawAllowOut;
                    sourceMarker.BlockIn += rawBlockIn;
                    sourceMarker.BlockOut += rawBlockOut;
                }
                AddFullFlowBreakdown(
                    sourceMarker.FlowBreakdown,
                    rawAllowInInitiate,
                    rawAllowInReply,
                    rawAllowInStateful,
                    rawAllowOutInitiate,
                    rawAllowOutReply,
                    rawAllowOutStateful,
                    rawBlockInInitiate,
                    rawBlockInReply,
                    rawBlockInStateful,
                    rawBlockOutInitiate,
                    rawBlockOutReply,
                    rawBlockOutStateful);
                // Keeps the ordinally largest display timestamp seen for this marker.
                if (string.CompareOrdinal(tsLocal, sourceMarker.LastTs) > 0)
                {
                    sourceMarker.LastTs = tsLocal;
                }

                // Once any row is recent, the marker flashes; later older rows do not clear it.
                if (isRecentEvent)
                {
                    sourceMarker.FlashRecent = true;
                }

                // Listing is sticky: once any row marks the source listed it stays listed, and the
                // level comes from the latest listed row.
                if (srcListed.Listed)
                {
                    sourceMarker.Listed = true;
                    sourceMarker.ListedLevel = srcListed.LevelTag;
                }

                // App names and keys from every contributing row are merged into the marker's
                // sets.
                sourceMarker.Apps.UnionWith(appShorts);
                sourceMarker.AppIds.UnionWith(appIds);
            }

            if (publicDst)
            {
                // Adds one verdict's share of the row to that verdict's destination marker. A zero
                // share creates no marker, so a destination with only blocked traffic has no ALLOW
                // marker.
                void AddDestinationMarker(string verdict, int count, int addAllowIn, int addAllowOut, int addBlockIn, int addBlockOut)
                {
                    if (count <= 0)
                    {
                        return;
                    }

                    // The verdict is part of the key, which is what splits a destination into
                    // separate ALLOW and BLOCK markers.
                    var destMarkerKey = "D|" + verdict + "|" + dstIp;
                    if (!markers.TryGetValue(destMarkerKey, out var destMarker))
                    {
                        destMarker = new MapMarkerAccumulator(
                            destMarkerKey,
                            dstIp,
                            Role: "dst",
                            Verdict: verdict,
                            Lat: row.DstLat,
                            Lon: row.DstLon,
                            Country: row.DstCountry,
                            LocalOwner: row.DstAsnOrg,
                            Count: 0,
                            FlashRecent: false,
                            LastTs: tsLocal,
                            Listed: dstListed.Listed,
                            ListedLevel: dstListed.Listed ? dstListed.LevelTag : string.Empty,
                            AllowIn: 0,
                            AllowOut: 0,
                            BlockIn: 0,
                            BlockOut: 0,
                            FlowBreakdown: CreateMapFlowBreakdown());
                        markers[destMarkerKey] = destMarker;
                    }

                    if (!destMarker.Lat.HasValue && row.DstLat.HasValue)
                    {
                        destMarker.Lat = row.DstLat;
                    }

                    if (!destMarker.Lon.HasValue && row.DstLon.HasValue)
                    {
                        destMarker.Lon = row.DstLon;
                    }

                    if (string.IsNullOrWhiteSpace(destMarker.Country) && !string.IsNullOrWhiteSpace(row.DstCountry))
                    {
                        destMarker.Country = row.DstCountry;
                    }

                    if (string.IsNullOrWhiteSpace(destMarker.LocalOwner) && !string.IsNullOrWhiteSpace(row.DstAsnOrg))
                    {
                        destMarker.LocalOwner = row.DstAsnOrg;
                    }

                    // Count takes the verdict's share including legacy traffic, while the quadrant
                    // fields take only directional counts.
                    destMarker.Count += count;
                    destMarker.AllowIn += addAllowIn;
                    destMarker.AllowOut += addAllowOut;
                    destMarker.BlockIn += addBlockIn;
                    destMarker.BlockOut += addBlockOut;
                    // Any verdict other than ALLOW gets the block half of the per-state figures.
                    if (string.Equals(verdict, "ALLOW", StringComparison.OrdinalIgnoreCase))
                    {
                        AddAllowFlowBreakdown(
                            destMarker.FlowBreakdown,
                            rawAllowInInitiate,
                            rawAllowInReply,
                            rawAllowInStateful,
                            rawAllowOutInitiate,
                            rawAllowOutReply,
                            rawAllowOutStateful);
                    }
                    else
                    {
                        AddBlockFlowBreakdown(
                            destMarker.FlowBreakdown,
                            rawBlockInInitiate,
                            rawBlockInReply,
                            rawBlockInStateful,
                            rawBlockOutInitiate,
                            rawBlockOutReply,
                            rawBlockOutStateful);
                    }
                    if (string.CompareOrdinal(tsLocal, destMarker.LastTs) > 0)
                    {
                        destMarker.LastTs = tsLocal;
                    }

                    if (isRecentEvent)
                    {
                        destMarker.FlashRecent = true;
                    }

                    // As with sources, the listed flag only turns on, and the level follows the
                    // latest listed row.
                    if (dstListed.Listed)
                    {
                        destMarker.Listed = true;
                        destMarker.ListedLevel = dstListed.LevelTag;
                    }

                    destMarker.Apps.UnionWith(appShorts);
                    destMarker.AppIds.UnionWith(appIds);
                }

                // The ALLOW share is allowed in, out and legacy traffic. After a blocklist
                // override it is zero, so everything goes to the BLOCK call.
                AddDestinationMarker("ALLOW", rawAllowIn + rawAllowOut + legacyAllow, rawAllowIn, rawAllowOut, 0, 0);
                AddDestinationMarker("BLOCK", rawBlockIn + rawBlockOut + legacyBlock, 0, 0, rawBlockIn, rawBlockOut);
            }

            // A route needs both ends public. Rows with a private or blank side still feed the
            // totals and the public side's marker.
            if (publicSrc && publicDst)
            {
                // Direction matters: A->B and B->A are separate routes.
                var key = srcIp + "->" + dstIp;
                if (!routes.TryGetValue(key, out var route))
                {
                    route = new MapRouteAccumulator(
                        key,
                        srcIp,
                        dstIp,
                        row.SrcLat,
                        row.SrcLon,
                        row.SrcCountry,
                        row.DstLat,
                        row.DstLon,
                        row.DstCountry,
                        Count: 0,
                        LastTs: tsLocal,
                        Listed: listed,
                        ListedLevel: listed ? resolvedListedLevel : string.Empty,
                        SrcListed: srcListed.Listed,
                        SrcListedLevel: srcListed.Listed ? srcListed.LevelTag : string.Empty,
                        DstListed: dstListed.Listed,
                        DstListedLevel: dstListed.Listed ? dstListed.LevelTag : string.Empty,
                        AllowIn: 0,
                        AllowOut: 0,
                        BlockIn: 0,
                        BlockOut: 0,
                        FlowBreakdown: CreateMapFlowBreakdown());
                    routes[key] = route;
                }

                // As with markers, endpoint coordinates and countries come from the first row that
                // has them.
                if (!route.SrcLat.HasValue && row.SrcLat.HasValue)
                {
                    route.SrcLat = row.SrcLat;
                }

                if (!route.SrcLon.HasValue && row.SrcLon.HasValue)
                {
                    route.SrcLon = row.SrcLon;
                }

                if (string.IsNullOrWhiteSpace(route.SrcCountry) && !string.IsNullOrWhiteSpace(row.SrcCountry))
                {
                    route.SrcCountry = row.SrcCountry;
                }

                if (!route.DstLat.HasValue && row.DstLat.HasValue)
                {
                    route.DstLat = row.DstLat;
                }

                if (!route.DstLon.HasValue && row.DstLon.HasValue)
                {
                    route.DstLon = row.DstLon;
                }

                if (string.IsNullOrWhiteSpace(route.DstCountry) && !string.IsNullOrWhiteSpace(row.DstCountry))
                {
                    route.DstCountry = row.DstCountry;
                }

                // Like source markers, Count includes legacy traffic that the quadrant fields
                // leave out.
                route.Count += totalForPair;
                {
                    route.AllowIn += rawAllowIn;
                    route.AllowOut += rawAllowOut;
                    route.BlockIn += rawBlockIn;
                    route.BlockOut += rawBlockOut;
                }
                AddFullFlowBreakdown(
                    route.FlowBreakdown,
                    rawAllowInInitiate,
                    rawAllowInReply,
                    rawAllowInStateful,
                    rawAllowOutInitiate,
                    rawAllowOutReply,
                    rawAllowOutStateful,
                    rawBlockInInitiate,
                    rawBlockInReply,
                    rawBlockInStateful,
                    rawBlockOutInitiate,
                    rawBlockOutReply,
                    rawBlockOutStateful);
                if (string.CompareOrdinal(tsLocal, route.LastTs) > 0)
                {
                    route.LastTs = tsLocal;
                }

                // The listing flags here only turn on. A later unlisted row leaves them set, and
                // each level comes from the latest listed row.
                if (listed)
                {
                    route.Listed = true;
                    route.ListedLevel = resolvedListedLevel;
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

                route.Apps.UnionWith(appShorts);
                route.AppIds.UnionWith(appIds);
            }
        }

        // Routes with the largest counts come first. Each item gets its own copy of the breakdown,
        // so the response holds no reference to accumulator state.
        var routeItems = routes.Values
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
                CompactStringList(x.Apps, limit: 0, useEllipsis: false),
                CompactStringList(x.AppIds, limit: 0, useEllipsis: false),
                x.AllowIn,
                x.AllowOut,
                x.BlockIn,
                x.BlockOut,
                CloneMapFlowBreakdown(x.FlowBreakdown)))
            .ToList();
        // Markers are sorted the same way, with sources and destinations mixed in one list.
        var markerItems = markers.Values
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
                CompactStringList(x.Apps, limit: 0, useEllipsis: false),
                CompactStringList(x.AppIds, limit: 0, useEllipsis: false),
                x.AllowIn,
                x.AllowOut,
                x.BlockIn,
                x.BlockOut,
                CloneMapFlowBreakdown(x.FlowBreakdown)))
            .ToList();

        // The top-level breakdown is cloned too, which clamps its values and keeps exactly the
        // twelve standard keys.
        return new CommandDispatcher.MapPayloadResponse(
            totalCount,
            routeItems,
            markerItems,
            allowInCount,
            allowOutCount,
            blockInCount,
            blockOutCount,
            CloneMapFlowBreakdown(flowBreakdown));
    }

    /// <summary>
    /// Turns a comma list of hex-encoded UTF-8 strings into distinct texts. Tokens are trimmed and
    /// empty ones dropped. A token that is not valid hex, such as an odd length or a non-hex
    /// character, throws inside the try and is skipped. Whitespace-only results are dropped, and
    /// null or blank input returns an empty array.
    /// </summary>
    private static IReadOnlyList<string> DecodeHexCsv(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
        {
            return Array.Empty<string>();
        }

        var results = new List<string>();
        var tokens = csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var token in tokens)
        {
            try
            {
                var bytes = Convert.FromHexString(token);
                var text = System.Text.Encoding.UTF8.GetString(bytes);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    results.Add(text);
                }
            }
            catch
            {
                // Ignore malformed hex fragments.
            }
        }

        // Distinct keeps the first spelling among duplicates that differ only in case, in input
        // order.
        return results.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// True when the haystack contains at least one include term, if any are given, and none of the
    /// exclude terms. The haystack is lower-cased, and the terms are compared ordinally as given. A
    /// null or empty list turns that check off.
    /// </summary>
    private static bool MatchesMapTerms(
        string haystack,
        IReadOnlyList<string>? includeTerms,
        IReadOnlyList<string>? excludeTerms)
    {
        var hay = (haystack ?? string.Empty).ToLowerInvariant();
        if (includeTerms is { Count: > 0 } &&
            !includeTerms.Any(t => hay.Contains(t, StringComparison.Ordinal)))
        {
            return false;
        }

        if (excludeTerms is { Count: > 0 } &&
            excludeTerms.Any(t => hay.Contains(t, StringComparison.Ordinal)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Normalises a verdict to ALLOW or BLOCK. Input is trimmed and upper-cased, and anything else,
    /// including null or empty, becomes ALLOW; " block " gives BLOCK. With the promote flag, ALLOW
    /// becomes BLOCK, including a value that was defaulted to ALLOW.
    /// </summary>
    private static string ResolveMapVerdict(string? rawVerdict, bool promoteListedAllowToBlock)
    {
        var verdict = (rawVerdict ?? string.Empty).Trim().ToUpperInvariant();
        if (verdict != "ALLOW" && verdict != "BLOCK")
        {
            verdict = "ALLOW";
        }

        if (promoteListedAllowToBlock && verdict == "ALLOW")
        {
            return "BLOCK";
        }

        return verdict;
    }

    /// <summary>
    /// An event qualifies only if its provider is "Security" and its flow state is "Initiate", both
    /// trimmed and matched regardless of case, and neither endpoint is loopback. An address that
    /// does not parse is not loopback, so it does not exclude the event.
    /// </summary>
    private static bool IsMapEligibleEvent(SecurityEventRecord? ev)
    {
        if (ev is null)
        {
            return false;
        }

        if (!string.Equals((ev.Provider ?? string.Empty).Trim(), "Security", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals((ev.FlowState ?? string.Empty).Trim(), "Initiate", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (IsLoopbackMapIp(ev.SrcIp) || IsLoopbackMapIp(ev.DstIp))
        {
            return false;
        }

        return true;
    }

    private static bool IsLoopbackMapIp(string? ipText)
    {
        var trimmed = (ipText ?? string.Empty).Trim();
        return !string.IsNullOrWhiteSpace(trimmed) &&
               IPAddress.TryParse(trimmed, out var ip) &&
               IPAddress.IsLoopback(ip);
    }

    /// <summary>
    /// Every breakdown starts with these twelve keys at zero, one per verdict, direction and flow
    /// state, so consumers always see the full set. The names match the keys
    /// IncrementMapFlowBreakdown builds. Lookups ignore case.
    /// </summary>
    private static Dictionary<string, int> CreateMapFlowBreakdown()
    {
        return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["allow_in_initiate"] = 0,
            ["allow_in_reply"] = 0,
            ["allow_in_stateful"] = 0,
            ["allow_out_initiate"] = 0,
            ["allow_out_reply"] = 0,
            ["allow_out_stateful"] = 0,
            ["block_in_initiate"] = 0,
            ["block_in_reply"] = 0,
            ["block_in_stateful"] = 0,
            ["block_out_initiate"] = 0,
            ["block_out_reply"] = 0,
            ["block_out_stateful"] = 0
        };
    }

    /// <summary>
    /// Returns a new twelve-key dictionary with the source values copied. Negatives are clamped to
    /// zero and unknown keys are ignored, and a null source gives all zeros.
    /// </summary>
    private static IReadOnlyDictionary<string, int> CloneMapFlowBreakdown(Dictionary<string, int> source)
    {
        var cloned = CreateMapFlowBreakdown();
        if (source is null)
        {
            return cloned;
        }

        foreach (var kv in source)
        {
            if (cloned.ContainsKey(kv.Key))
            {
                cloned[kv.Key] = Math.Max(0, kv.Value);
            }
        }

        return cloned;
    }

    /// <summary>
    /// Adds count to one key built as verdict_direction_state; ("BLOCK", "Out", "Reply", 3) adds 3
    /// to block_out_reply. Any verdict other than BLOCK counts as allow. Nothing changes for a
    /// direction that does not normalise to In or Out, a flow state outside
    /// initiate/reply/stateful, a null target, or a count of zero or less.
    /// </summary>
    private static void IncrementMapFlowBreakdown(
        Dictionary<string, int>? target,
        string verdict,
        string direction,
        string flowState,
        int count = 1)
    {
        if (target is null || count <= 0)
        {
            return;
        }

        var normalizedDirection = NormalizeDirection(direction ?? string.Empty);
        var verdictPrefix = string.Equals(verdict, "BLOCK", StringComparison.OrdinalIgnoreCase)
            ? "block"
            : "allow";
        string directionSuffix;
        if (string.Equals(normalizedDirection, "In", StringComparison.OrdinalIgnoreCase))
        {
            directionSuffix = "in";
        }
        else if (string.Equals(normalizedDirection, "Out", StringComparison.OrdinalIgnoreCase))
        {
            directionSuffix = "out";
        }
        else
        {
            return;
        }

        // The flow state is trimmed and lower-cased, so " Reply " and "REPLY" both map to reply.
        var normalizedFlow = (flowState ?? string.Empty).Trim().ToLowerInvariant();
        if (normalizedFlow is not ("initiate" or "reply" or "stateful"))
        {
            return;
        }

        var key = $"{verdictPrefix}_{directionSuffix}_{normalizedFlow}";
        // A missing key reads as 0, so a dictionary not made by CreateMapFlowBreakdown gets the
        // key added with the count.
        target.TryGetValue(key, out var current);
        target[key] = current + Math.Max(0, count);
    }

    /// <summary>
    /// Adds one to the route quadrant for this verdict and direction. Verdicts other than BLOCK
    /// count as allow, and a direction other than In or Out is ignored.
    /// </summary>
    private static void IncrementMapQuadrantCounts(string verdict, string direction, MapRouteAccumulator target)
    {
        var normalizedDirection = NormalizeDirection(direction ?? string.Empty);
        var isBlock = string.Equals(verdict, "BLOCK", StringComparison.OrdinalIgnoreCase);

        if (string.Equals(normalizedDirection, "In", StringComparison.OrdinalIgnoreCase))
        {
            if (isBlock)
            {
                target.BlockIn++;
            }
            else
            {
                target.AllowIn++;
            }

            return;
        }

        if (string.Equals(normalizedDirection, "Out", StringComparison.OrdinalIgnoreCase))
        {
            if (isBlock)
            {
                target.BlockOut++;
            }
            else
            {
                target.AllowOut++;
            }
        }
    }

    /// <summary>
    /// Applies the same rule as the route overload to a marker accumulator.
    /// </summary>
    private static void IncrementMapQuadrantCounts(string verdict, string direction, MapMarkerAccumulator target)
    {
        var normalizedDirection = NormalizeDirection(direction ?? string.Empty);
        var isBlock = string.Equals(verdict, "BLOCK", StringComparison.OrdinalIgnoreCase);

        if (string.Equals(normalizedDirection, "In", StringComparison.OrdinalIgnoreCase))
        {
            if (isBlock)
            {
                target.BlockIn++;
            }
            else
            {
                target.AllowIn++;
            }

            return;
        }

        if (string.Equals(normalizedDirection, "Out", StringComparison.OrdinalIgnoreCase))
        {
            if (isBlock)
            {
                target.BlockOut++;
            }
            else
            {
                target.AllowOut++;
            }
        }
    }

    /// <summary>
    /// Decides whether an address can get a marker or a route. Blank, unparseable and loopback text
    /// is not public.
    /// </summary>
    private static bool IsPublicMapIp(string? ipText)
    {
        var trimmed = (ipText ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        if (!IPAddress.TryParse(trimmed, out var ip))
        {
            return false;
        }

        if (IPAddress.IsLoopback(ip))
        {
            return false;
        }

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b.Length != 4)
            {
                return false;
            }

            if (b[0] == 10 || b[0] == 127 || b[0] == 0 ||
                (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                (b[0] == 192 && b[1] == 168) ||
                (b[0] == 169 && b[1] == 254) ||
                b[0] >= 224)
            {
                return false;
            }

            return true;
        }

        // IPv6 excludes link-local, multicast, site-local and Teredo addresses. It then excludes
        // unique-local fc00::/7 by masking the top seven bits, and finally the unspecified address
        // ::.
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal || ip.IsIPv6Multicast || ip.IsIPv6SiteLocal || ip.IsIPv6Teredo)
            {
                return false;
            }

            var b = ip.GetAddressBytes();
            if (b.Length > 0 && ((b[0] & 0xFE) == 0xFC))
            {
                return false;
            }

            return !ip.Equals(IPAddress.IPv6None);
        }

        // Any other address family is not public.
        return false;
    }

    /// <summary>
    /// Produces the short label shown for an app. "system" becomes "System", an "svc:" identity
    /// gives the trimmed text after the prefix, and a rundll32 pseudo identity gives its short tag.
    /// A blank identity gives an empty string.
    /// </summary>
    private static string GetMapShortAppName(string appIdentity)
    {
        var normalized = AppIdentity.NormalizeForStorage(appIdentity ?? string.Empty);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (normalized.Equals("system", StringComparison.OrdinalIgnoreCase))
        {
            return "System";
        }

        if (normalized.StartsWith("svc:", StringComparison.OrdinalIgnoreCase))
        {
            // Slices off the four characters of "svc:", so "svc: foo" gives "foo".
            return normalized[4..].Trim();
        }

        if (AppIdentity.TryParseRundll32Pseudo(normalized, out _, out var shortTag))
        {
            return shortTag;
        }

        // The file name is the text after the last backslash or forward slash, on any platform. An
        // empty one or any failure falls back to the whole normalised identity.
        try
        {
            var fileName = normalized[(normalized.LastIndexOfAny(['\\', '/']) + 1)..];
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }
        }
        catch
        {
            // ignore malformed paths
        }

        return normalized;
    }

    /// <summary>
    /// Merges the two endpoints' listing levels for a pair. If both are listed with equal tags,
    /// ignoring case, the result is one tag. If one tag is blank the other is used; otherwise both
    /// are joined source first, so "A" and "B" give "A,B".
    /// </summary>
    private static string CombineListedLevels(DropManager.DropMatchResult src, DropManager.DropMatchResult dst)
    {
        if (src.Listed && dst.Listed)
        {
            if (string.Equals(src.LevelTag, dst.LevelTag, StringComparison.OrdinalIgnoreCase))
            {
                return src.LevelTag;
            }

            if (string.IsNullOrWhiteSpace(src.LevelTag))
            {
                return dst.LevelTag;
            }

            if (string.IsNullOrWhiteSpace(dst.LevelTag))
            {
                return src.LevelTag;
            }

            return src.LevelTag + "," + dst.LevelTag;
        }

        // With only one side listed, that side's tag is returned, even if blank. With neither
        // listed, the result is empty.
        if (src.Listed)
        {
            return src.LevelTag;
        }

        if (dst.Listed)
        {
            return dst.LevelTag;
        }

        return string.Empty;
    }
}
