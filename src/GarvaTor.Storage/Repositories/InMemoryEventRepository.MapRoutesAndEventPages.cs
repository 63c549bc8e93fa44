/*
 * Answers two read-only queries over the in-memory `_events` list, each holding the `_sync` lock
 * while it filters and fully materialises its result. Both keep events whose timestamps fall
 * inside an inclusive time window and clamp the limit to at least 1.
 * `QueryMapRouteAggregatesAsync` takes one page of events by record-id cursor and collapses it
 * into one summary row per source/destination pair. `QueryEventsPageAsync` filters with search
 * terms and the listed flag, then pages by offset counted from the newest event. Both return
 * results already completed through `Task.FromResult`.
 */
using System.Text;
using GarvaTor.Core.Models;

namespace GarvaTor.Storage.Repositories;

public sealed partial class InMemoryEventRepository : IEventRepository
{
    /// <summary>
    /// Builds route rows from one page of raw events. The limit caps events, not routes, so a page
    /// of 50 events between one address pair yields a single row. Rows come back ordered by
    /// `MaxRecordId` descending.
    /// </summary>
    public Task<IReadOnlyList<MapRouteAggregateRecord>> QueryMapRouteAggregatesAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        long afterRecordId,
        long beforeRecordId,
        bool inboundOn,
        bool outboundOn,
        CancellationToken cancellationToken)
    {
        // The whole query, including every `ToList`, runs inside the lock, so the lazy `filtered`
        // query is evaluated before the lock is released.
        lock (_sync)
        {
            // A zero or negative limit still returns one event, for example a limit of -5 gives a
            // take of 1.
            var take = Math.Max(1, limit);
            // A cursor of zero or less switches its filter off. Both bounds are exclusive, so
            // setting both selects the open range between them.
            var filtered = _events
                .Where(e => e.TimestampUtc >= fromUtc && e.TimestampUtc <= toUtc)
                .Where(e => afterRecordId <= 0 || e.RecordId > afterRecordId)
                .Where(e => beforeRecordId <= 0 || e.RecordId < beforeRecordId)
                .Where(e => MatchesDirection(e, inboundOn, outboundOn));

            // `beforeRecordId` wins when it is set. With ids 1..10 and take 3: before=8 gives
            // 7,6,5; after=4 alone gives 5,6,7; neither gives 10,9,8. This means a set
            // `afterRecordId` is only a lower bound whenever `beforeRecordId` is also set.
            var page = beforeRecordId > 0
                ? filtered.OrderByDescending(e => e.RecordId).Take(take).ToList()
                : afterRecordId > 0
                    ? filtered.OrderBy(e => e.RecordId).Take(take).ToList()
                    : filtered.OrderByDescending(e => e.RecordId).Take(take).ToList();

            // Groups by trimmed source and destination, with null treated as empty, joined by
            // U+001F so that "ab"+"c" and "a"+"bc" do not collide. Matching ignores case. A→B and
            // B→A are separate routes.
            IReadOnlyList<MapRouteAggregateRecord> rows = page
                .GroupBy(static e => (e.SrcIp ?? string.Empty).Trim() + "\u001F" + (e.DstIp ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // Materialised once because each field below enumerates the group again.
                    // `GroupBy` never yields an empty group, so the `Min`, `Max` and `First` calls
                    // below always have an element.
                    var groupEvents = g.ToList();
                    // The event with the highest record id supplies the displayed addresses and
                    // the geo/ASN fields, so a route shows the location data from its most recent
                    // event.
                    var sample = groupEvents.OrderByDescending(static e => e.RecordId).First();
                    // The sample's own casing is kept, even though grouping ignored case.
                    var src = (sample.SrcIp ?? string.Empty).Trim();
                    var dst = (sample.DstIp ?? string.Empty).Trim();
                    // App paths are normalised, blanks dropped, deduplicated ignoring case, and
                    // then each is written as uppercase hex of its UTF-8 bytes before
                    // comma-joining. Hex keeps commas inside a path from splitting the list, for
                    // example "C:\a" becomes "433A5C61". The result is an empty string when no
                    // event has a path.
                    var appPathHexCsv = string.Join(",",
                        groupEvents
                            .Select(static e => AppIdentity.NormalizeForStorage(e.AppPath))
                            .Where(static x => !string.IsNullOrWhiteSpace(x))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Select(static x => Convert.ToHexString(Encoding.UTF8.GetBytes(x))));

                    // A listed flag is true when any event has the flag or a non-blank level.
                    // Verdicts must equal ALLOW or BLOCK after trimming, ignoring case, while
                    // direction only needs to start with "In" or "Out", so "Inbound" counts. Flow
                    // state must equal Initiate, Reply or Stateful. Events outside these values
                    // count only toward `EventCount`, so the split counters may sum to less than
                    // their totals.
                    return new MapRouteAggregateRecord(
                        MinRecordId: groupEvents.Min(static e => e.RecordId),
                        MaxRecordId: groupEvents.Max(static e => e.RecordId),
                        EventCount: groupEvents.Count,
                        LastTimestampUtc: groupEvents.Max(static e => e.TimestampUtc),
                        SrcIp: src,
                        DstIp: dst,
                        SrcLat: sample.SrcLat,
                        SrcLon: sample.SrcLon,
                        SrcCountry: sample.SrcCountry ?? string.Empty,
                        SrcAsnOrg: sample.SrcAsnOrg ?? string.Empty,
                        DstLat: sample.DstLat,
                        DstLon: sample.DstLon,
                        DstCountry: sample.DstCountry ?? string.Empty,
                        DstAsnOrg: sample.DstAsnOrg ?? string.Empty,
                        Listed: groupEvents.Any(static e => e.Listed || !string.IsNullOrWhiteSpace(e.ListedLevel)),
                        ListedLevel: JoinDistinctValues(groupEvents.Select(static e => e.ListedLevel ?? string.Empty)),
                        SrcListed: groupEvents.Any(static e => e.SrcListed || !string.IsNullOrWhiteSpace(e.SrcListedLevel)),
                        SrcListedLevel: JoinDistinctValues(groupEvents.Select(static e => e.SrcListedLevel ?? string.Empty)),
                        DstListed: groupEvents.Any(static e => e.DstListed || !string.IsNullOrWhiteSpace(e.DstListedLevel)),
                        DstListedLevel: JoinDistinctValues(groupEvents.Select(static e => e.DstListedLevel ?? string.Empty)),
                        AllowIn: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "ALLOW", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("In", StringComparison.OrdinalIgnoreCase)),
                        AllowOut: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "ALLOW", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("Out", StringComparison.OrdinalIgnoreCase)),
                        BlockIn: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "BLOCK", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("In", StringComparison.OrdinalIgnoreCase)),
                        BlockOut: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "BLOCK", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("Out", StringComparison.OrdinalIgnoreCase)),
                        AllowInInitiate: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "ALLOW", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("In", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Initiate", StringComparison.OrdinalIgnoreCase)),
                        AllowInReply: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "ALLOW", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("In", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Reply", StringComparison.OrdinalIgnoreCase)),
                        AllowInStateful: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "ALLOW", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("In", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Stateful", StringComparison.OrdinalIgnoreCase)),
                        AllowOutInitiate: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "ALLOW", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("Out", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Initiate", StringComparison.OrdinalIgnoreCase)),
                        AllowOutReply: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "ALLOW", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("Out", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Reply", StringComparison.OrdinalIgnoreCase)),
                        AllowOutStateful: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "ALLOW", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("Out", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Stateful", StringComparison.OrdinalIgnoreCase)),
                        BlockInInitiate: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "BLOCK", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("In", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Initiate", StringComparison.OrdinalIgnoreCase)),
                        BlockInReply: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "BLOCK", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("In", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Reply", StringComparison.OrdinalIgnoreCase)),
                        BlockInStateful: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "BLOCK", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("In", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Stateful", StringComparison.OrdinalIgnoreCase)),
                        BlockOutInitiate: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "BLOCK", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("Out", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Initiate", StringComparison.OrdinalIgnoreCase)),
                        BlockOutReply: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "BLOCK", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("Out", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Reply", StringComparison.OrdinalIgnoreCase)),
                        BlockOutStateful: groupEvents.Count(static e =>
                            string.Equals((e.Verdict ?? string.Empty).Trim(), "BLOCK", StringComparison.OrdinalIgnoreCase)
                            && (e.Direction ?? string.Empty).Trim().StartsWith("Out", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((e.FlowState ?? string.Empty).Trim(), "Stateful", StringComparison.OrdinalIgnoreCase)),
                        AllowTotal: groupEvents.Count(static e => string.Equals((e.Verdict ?? string.Empty).Trim(), "ALLOW", StringComparison.OrdinalIgnoreCase)),
                        BlockTotal: groupEvents.Count(static e => string.Equals((e.Verdict ?? string.Empty).Trim(), "BLOCK", StringComparison.OrdinalIgnoreCase)),
                        AppPathHexCsv: appPathHexCsv);
                })
                .OrderByDescending(static x => x.MaxRecordId)
                .ToList();

            // The returned order is newest route first by its latest event, whichever cursor
            // direction fetched the page.
            return Task.FromResult(rows);
        }
    }

    /// <summary>
    /// Offset paging over search results, returning the page, the total number of matches and the
    /// offset actually used. `listedOnly` tests only `Listed`, unlike the route aggregates, which
    /// also treat a non-blank level as listed.
    /// </summary>
    public Task<(IReadOnlyList<SecurityEventRecord> Events, int TotalCount, int Offset)> QueryEventsPageAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        int offset,
        string searchText,
        bool latest,
        bool listedOnly,
        CancellationToken cancellationToken)
    {
        // Held across filtering, counting and slicing, so `total` and the page describe the same
        // snapshot of `_events`.
        lock (_sync)
        {
            // Same clamp as the route query: any limit below 1 becomes 1.
            var take = Math.Max(1, limit);
            // An empty term list turns the search filter off entirely.
            var terms = SplitSearchTerms(searchText);
            // Sorted newest first and materialised so offsets count back from the newest match,
            // and so `Count` and `Skip` do not re-run the filters.
            var filtered = _events
                .Where(e => e.TimestampUtc >= fromUtc && e.TimestampUtc <= toUtc)
                .Where(e => !listedOnly || e.Listed)
                .Where(e => terms.Count == 0 || EventMatchesSearch(e, terms))
                .OrderByDescending(e => e.RecordId)
                .ToList();

            // Counts all matches, not just the page, so callers can work out how many pages exist.
            var total = filtered.Count;
            // With 25 matches and take 10, maxOffset is 15. With 5 matches it is 0, so the single
            // page holds everything.
            var maxOffset = Math.Max(0, total - take);
            // latest always takes the newest page, offset 0. Otherwise a negative offset becomes 0
            // and an offset past the end becomes maxOffset.
            var effectiveOffset = latest ? 0 : Math.Max(0, Math.Min(offset, maxOffset));
            // Slices the newest-first list and then re-sorts the page ascending. With ids 1..25,
            // offset 0 and take 10, the slice is 25..16 and the page is returned as 16..25.
            var page = filtered.Skip(effectiveOffset).Take(take).OrderBy(e => e.RecordId).ToList();
            // The clamped offset is returned so the caller can correct a requested offset that ran
            // past either end.
            return Task.FromResult<(IReadOnlyList<SecurityEventRecord>, int, int)>((page, total, effectiveOffset));
        }
    }
}
