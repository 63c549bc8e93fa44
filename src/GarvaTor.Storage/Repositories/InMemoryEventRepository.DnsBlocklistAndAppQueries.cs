/*
 * Serves filtered, paged reads over the repository's in-memory security events, DNS query records
 * and per-app bandwidth buckets, and appends DNS records. Each public method touches the shared
 * collections only inside the _sync lock and returns an already-completed task. Event queries page
 * by record-id cursors. The DNS and blocklist queries page by a clamped offset and also report the
 * total match count and the offset actually used. App detail and bandwidth lookups work on
 * normalized app keys, and app detail widens one key into a family of keys that share an
 * executable file name.
 */
using GarvaTor.Core.Models;

namespace GarvaTor.Storage.Repositories;

public sealed partial class InMemoryEventRepository : IEventRepository
{
    /// <summary>
    /// Returns up to limit security events in ascending RecordId order, filtered by an inclusive
    /// time window, optional exclusive record-id bounds, the Listed flag and include/exclude search
    /// text. A cursor value of zero or less turns that bound off.
    /// </summary>
    public Task<IReadOnlyList<SecurityEventRecord>> QueryEventsFilteredAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        long afterRecordId,
        long beforeRecordId,
        bool listedOnly,
        string includeText,
        string excludeText,
        CancellationToken cancellationToken)
    {
        // Search text is split before the lock is taken, so parsing does not hold up other
        // callers.
        var includeTerms = SplitSearchTerms(includeText);
        var excludeTerms = SplitSearchTerms(excludeText);
        lock (_sync)
        {
            var query = _events
                .Where(e => e.TimestampUtc >= fromUtc && e.TimestampUtc <= toUtc)
                .Where(e => afterRecordId <= 0 || e.RecordId > afterRecordId)
                .Where(e => beforeRecordId <= 0 || e.RecordId < beforeRecordId)
                .Where(e => !listedOnly || e.Listed)
                .Where(e => MatchesMapTerms(e, includeTerms, excludeTerms));

            // A limit of zero or less still yields one record.
            var take = Math.Max(1, limit);
            // With a before cursor the page is the newest records just below it, so the query
            // takes the highest ids first and then flips them back to ascending; otherwise it
            // takes the lowest ids. Example: ids 1..10 with beforeRecordId 8 and limit 3 give
            // 5,6,7, while afterRecordId 2 and limit 3 give 3,4,5.
            var filtered = beforeRecordId > 0
                ? query.OrderByDescending(e => e.RecordId).Take(take).OrderBy(e => e.RecordId).ToList()
                : query.OrderBy(e => e.RecordId).Take(take).ToList();

            return Task.FromResult<IReadOnlyList<SecurityEventRecord>>(filtered);
        }
    }

    /// <summary>
    /// Adds DNS records to the in-memory list, skipping any whose RecordId is already stored, and
    /// keeps at most 200000 entries. The returned count is the size of the input batch.
    /// </summary>
    public Task<int> InsertDnsEventsAsync(IReadOnlyList<DnsQueryRecord> events, CancellationToken cancellationToken)
    {
        // An empty batch returns early without taking the lock.
        if (events.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            // Each batch is appended in ascending RecordId order.
            foreach (var ev in events.OrderBy(e => e.RecordId))
            {
                // The duplicate check scans the whole stored list for each incoming record, and it
                // also catches repeats within the same batch because earlier copies were just
                // added.
                if (_dnsEvents.Any(x => x.RecordId == ev.RecordId))
                {
                    continue;
                }

                _dnsEvents.Add(ev);
            }

            // Trimming removes from the front of the list, which holds the earliest appended
            // entries; for example, 200005 entries drop the first 5.
            if (_dnsEvents.Count > 200000)
            {
                _dnsEvents.RemoveRange(0, _dnsEvents.Count - 200000);
            }

            return Task.FromResult(events.Count);
        }
    }

    /// <summary>
    /// Returns one page of DNS records in ascending RecordId order, filtered by an inclusive time
    /// window and a domain substring, along with the total match count and the offset actually
    /// used.
    /// </summary>
    public Task<(IReadOnlyList<DnsQueryRecord> Events, int TotalCount, int Offset)> QueryDnsEventsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        int offset,
        string searchText,
        bool showOnlyBlocked,
        bool latest,
        CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var effectiveLimit = Math.Max(1, limit);
            // The search term is trimmed; a blank term matches every record, and records with no
            // domain match only a blank term.
            var normalizedSearchTerm = (searchText ?? string.Empty).Trim().ToLowerInvariant();

            var filtered = _dnsEvents.Where(e => e.TimestampUtc >= fromUtc && e.TimestampUtc <= toUtc)
                .Where(e => string.IsNullOrWhiteSpace(normalizedSearchTerm) ||
                            (!string.IsNullOrWhiteSpace(e.Domain) &&
                             e.Domain.Contains(normalizedSearchTerm, StringComparison.OrdinalIgnoreCase)))
                .Where(e => !showOnlyBlocked ||
                            string.Equals(e.Status, "ALLOW", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(e.Status, "BLOCK", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.RecordId)
                .ToList();
            var total = filtered.Count;
            var maxOffset = Math.Max(0, total - effectiveLimit);
            // Offsets are clamped so the page never runs past the end, and latest jumps to the
            // final page. Example: 250 matches with limit 100 give maxOffset 150; offset 400
            // becomes 150, offset -5 becomes 0, and latest also yields 150, returning records 150
            // to 249.
            var safeOffset = latest ? maxOffset : Math.Max(0, Math.Min(offset, maxOffset));
            var items = filtered.Skip(safeOffset).Take(effectiveLimit).ToList();
            return Task.FromResult<(IReadOnlyList<DnsQueryRecord> Items, int TotalCount, int EffectiveOffset)>((items, total, safeOffset));
        }
    }

    /// <summary>
    /// Builds one hit per listed side of each security event in the time window, so an event with
    /// both source and destination listed gives two hits. It then filters by search text and pages
    /// newest first. Each page comes back in ascending order, and the total counts hits, not
    /// events.
    /// </summary>
    public Task<(IReadOnlyList<BlocklistHitRecord> Hits, int TotalCount, int Offset)> QueryBlocklistHitsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        int offset,
        string searchText,
        bool latest,
        CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            var effectiveLimit = Math.Max(1, limit);
            var normalizedTerm = (searchText ?? string.Empty).Trim().ToLowerInvariant();

            var hits = new List<BlocklistHitRecord>(_events.Count);
            foreach (var ev in _events)
            {
                if (ev.TimestampUtc < fromUtc || ev.TimestampUtc > toUtc)
                {
                    continue;
                }

                // A side counts as listed when its flag is set or it carries a non-blank level
                // tag; null fields become empty strings in the hit.
                if (ev.SrcListed || !string.IsNullOrWhiteSpace(ev.SrcListedLevel))
                {
                    hits.Add(new BlocklistHitRecord(
                        ev.RecordId,
                        ev.TimestampUtc,
                        ev.SrcIp ?? string.Empty,
                        "src",
                        ev.SrcListedLevel ?? string.Empty,
                        ev.AppPath ?? string.Empty,
                        ev.Protocol ?? string.Empty,
                        ev.SrcPort,
                        ev.Verdict ?? string.Empty,
                        ev.FlowState ?? string.Empty,
                        ev.SrcCountry ?? string.Empty,
                        ev.SrcAsn ?? string.Empty,
                        ev.SrcAsnOrg ?? string.Empty));
                }

                if (ev.DstListed || !string.IsNullOrWhiteSpace(ev.DstListedLevel))
                {
                    hits.Add(new BlocklistHitRecord(
                        ev.RecordId,
                        ev.TimestampUtc,
                        ev.DstIp ?? string.Empty,
                        "dst",
                        ev.DstListedLevel ?? string.Empty,
                        ev.AppPath ?? string.Empty,
                        ev.Protocol ?? string.Empty,
                        ev.DstPort,
                        ev.Verdict ?? string.Empty,
                        ev.FlowState ?? string.Empty,
                        ev.DstCountry ?? string.Empty,
                        ev.DstAsn ?? string.Empty,
                        ev.DstAsnOrg ?? string.Empty));
                }
            }

            // The term is matched as a case-insensitive substring of the hit's IP, app path,
            // protocol, country, ASN organisation or level tag; port, verdict and flow state are
            // not searched.
            if (!string.IsNullOrWhiteSpace(normalizedTerm))
            {
                hits = hits.Where(r =>
                        (r.Ip ?? string.Empty).Contains(normalizedTerm, StringComparison.OrdinalIgnoreCase) ||
                        (r.AppPath ?? string.Empty).Contains(normalizedTerm, StringComparison.OrdinalIgnoreCase) ||
                        (r.Protocol ?? string.Empty).Contains(normalizedTerm, StringComparison.OrdinalIgnoreCase) ||
                        (r.Country ?? string.Empty).Contains(normalizedTerm, StringComparison.OrdinalIgnoreCase) ||
                        (r.AsnOrg ?? string.Empty).Contains(normalizedTerm, StringComparison.OrdinalIgnoreCase) ||
                        (r.LevelTag ?? string.Empty).Contains(normalizedTerm, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // Sorting is stable, so the source and destination hits of one event keep their
            // src-then-dst order in both this sort and the ascending re-sort below.
            var ordered = hits.OrderByDescending(r => r.EventRecordId)
                .ThenByDescending(r => r.TimestampUtc)
                .ToList();
            var total = ordered.Count;
            var maxOffset = Math.Max(0, total - effectiveLimit);
            // Same clamping as the DNS query, but applied to the newest-first order. Here "latest"
            // lands on the first page of that order, which holds the newest hits.
            var safeOffset = latest ? 0 : Math.Max(0, Math.Min(offset, maxOffset));
            // Example: 250 hits with limit 100 and offset 100 take the 100th to 199th newest hits
            // and return them oldest first; offset 400 clamps to 150, which selects the oldest 100
            // hits.
            var items = ordered.Skip(safeOffset)
                .Take(effectiveLimit)
                .OrderBy(r => r.EventRecordId)
                .ThenBy(r => r.TimestampUtc)
                .ToList();
            return Task.FromResult<(IReadOnlyList<BlocklistHitRecord> Items, int TotalCount, int EffectiveOffset)>((items, total, safeOffset));
        }
    }

    /// <summary>
    /// Returns up to limit events for one app and its related keys in ascending RecordId order.
    /// Events are filtered by time window, an optional record-id cursor, an exact
    /// source-or-destination IP and search terms.
    /// </summary>
    public Task<IReadOnlyList<SecurityEventRecord>> QueryAppDetailEventsAsync(
        string appKey,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        long afterRecordId,
        string ipTerm,
        string searchText,
        CancellationToken cancellationToken)
    {
        // A key that normalizes to blank returns an empty list without touching the store.
        var normalizedApp = AppIdentity.NormalizeForKey(appKey);
        if (string.IsNullOrWhiteSpace(normalizedApp))
        {
            return Task.FromResult<IReadOnlyList<SecurityEventRecord>>(Array.Empty<SecurityEventRecord>());
        }

        var terms = SplitSearchTerms(searchText);
        var ip = (ipTerm ?? string.Empty).Trim();
        // Family keys are resolved before this method takes the lock; the helper takes _sync
        // itself.
        var familyKeys = ResolveAppDetailFamilyKeys(normalizedApp);

        lock (_sync)
        {
            // Each event's AppPath is normalized the same way as the requested key, so both sides
            // compare in one form. The IP must equal the source or destination ignoring case, not
            // merely contain it.
            var query = _events
                .Where(e => e.TimestampUtc >= fromUtc && e.TimestampUtc <= toUtc)
                .Where(e => familyKeys.Contains(AppIdentity.NormalizeForKey(e.AppPath)))
                .Where(e => afterRecordId <= 0 || e.RecordId > afterRecordId)
                .Where(e => string.IsNullOrWhiteSpace(ip) ||
                            string.Equals(e.SrcIp, ip, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(e.DstIp, ip, StringComparison.OrdinalIgnoreCase))
                .Where(e => terms.Count == 0 || MatchesTerms(e, terms));

            var take = Math.Max(1, limit);
            // With an after cursor the page is the oldest records following it, for reading
            // forward; without one it is the newest records, still returned ascending. Example:
            // with ids 1..10 and limit 3, afterRecordId 4 gives 5,6,7 and no cursor gives 8,9,10.
            var filtered = afterRecordId > 0
                ? query.OrderBy(e => e.RecordId).Take(take).ToList()
                : query.OrderByDescending(e => e.RecordId).Take(take).OrderBy(e => e.RecordId).ToList();
            return Task.FromResult<IReadOnlyList<SecurityEventRecord>>(filtered);
        }
    }

    /// <summary>
    /// Collects the normalized app keys that count as the same program as the requested key. The
    /// set always holds the requested key and compares ignoring case.
    /// </summary>
    private HashSet<string> ResolveAppDetailFamilyKeys(string normalizedAppKey)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            normalizedAppKey
        };

        // Non-candidates return early with just the requested key.
        if (!IsProgramIdentityFamilyCandidate(normalizedAppKey))
        {
            return keys;
        }

        var baseName = GetExecutableBaseName(normalizedAppKey);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            return keys;
        }

        // A bare file name pulls in every stored key with that file name, while a key containing a
        // slash or backslash adds only itself and bare-name keys. Example: requesting app.exe
        // gathers c:\a\app.exe and d:\b\app.exe, but requesting c:\a\app.exe gathers app.exe and
        // not d:\b\app.exe.
        var identityIsBaseName = IsBaseNameOnlyIdentity(normalizedAppKey);
        lock (_sync)
        {
            foreach (var ev in _events)
            {
                var key = AppIdentity.NormalizeForKey(ev.AppPath);
                // Events whose key is blank or whose file name differs are skipped; the file name
                // is taken from the raw AppPath, not from the normalized key.
                if (string.IsNullOrWhiteSpace(key) || !GetExecutableBaseName(ev.AppPath).Equals(baseName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (identityIsBaseName ||
                    key.Equals(normalizedAppKey, StringComparison.OrdinalIgnoreCase) ||
                    IsBaseNameOnlyIdentity(key))
                {
                    keys.Add(key);
                }
            }
        }

        return keys;
    }

    /// <summary>
    /// Only blank text and the system, svc: and r32: identities are excluded; every other key can
    /// gather a family.
    /// </summary>
    private static bool IsProgramIdentityFamilyCandidate(string normalizedAppKey)
    {
        if (string.IsNullOrWhiteSpace(normalizedAppKey))
        {
            return false;
        }

        if (normalizedAppKey.Equals("system", StringComparison.OrdinalIgnoreCase) ||
            normalizedAppKey.StartsWith("svc:", StringComparison.OrdinalIgnoreCase) ||
            normalizedAppKey.StartsWith("r32:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// True for non-blank text containing neither a backslash nor a forward slash, such as app.exe
    /// but not c:\tools\app.exe.
    /// </summary>
    private static bool IsBaseNameOnlyIdentity(string normalizedAppKey)
    {
        return !string.IsNullOrWhiteSpace(normalizedAppKey) &&
               !normalizedAppKey.Contains('\\') &&
               !normalizedAppKey.Contains('/');
    }

    /// <summary>
    /// Returns the lower-cased file-name part of an identity, or empty for special identities and
    /// for input that throws during normalization. The name is the text after the last backslash
    /// or forward slash, on any platform.
    /// </summary>
    private static string GetExecutableBaseName(string appIdentity)
    {
        if (string.IsNullOrWhiteSpace(appIdentity))
        {
            return string.Empty;
        }

        try
        {
            var normalized = AppIdentity.NormalizeForStorage(appIdentity);
            if (normalized.StartsWith("svc:", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("system", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("r32:", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // When there is no separator, LastIndexOfAny gives -1 and the slice starts at 0,
            // keeping the whole text. Example: a normalized value of C:\Tools\App.EXE yields
            // app.exe.
            return normalized[(normalized.LastIndexOfAny(['\\', '/']) + 1)..].ToLowerInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Sums per-app inbound and outbound bytes into buckets of bucketSeconds over the given window.
    /// It returns one record per app and bucket, ordered by bucket start and then by app key
    /// ignoring case.
    /// </summary>
    public Task<IReadOnlyList<AppBandwidthBucketRecord>> QueryAppBandwidthSeriesAsync(
        string appKey,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int bucketSeconds,
        string includeText,
        string excludeText,
        CancellationToken cancellationToken)
    {
        // Bucket width is held between 30 seconds and one day, so 0 becomes 30 and 100000 becomes
        // 86400.
        var normalizedBucketSeconds = Math.Clamp(bucketSeconds, 30, 86400);
        // A blank key means all apps.
        var normalizedAppKey = AppIdentity.NormalizeForKey(appKey ?? string.Empty);
        var includeTerms = SplitSearchTerms(includeText);
        var excludeTerms = SplitSearchTerms(excludeText);

        lock (_sync)
        {
            var fromUnix = fromUtc.ToUnixTimeSeconds();
            var toUnix = toUtc.ToUnixTimeSeconds();

            // The window is checked against each stored bucket's start in Unix seconds before
            // re-bucketing, so a coarse bucket can start before fromUtc. With from at 1000 and
            // width 300, a stored bucket at 1000 lands in the bucket starting at 900.
            var query = _appBandwidthBuckets.Values
                .Where(x => x.BucketUnix >= fromUnix && x.BucketUnix <= toUnix)
                .Where(x => string.IsNullOrWhiteSpace(normalizedAppKey) || x.AppKey.Equals(normalizedAppKey, StringComparison.OrdinalIgnoreCase))
                .Where(x =>
                {
                    if (includeTerms.Count == 0 && excludeTerms.Count == 0)
                    {
                        return true;
                    }

                    // Every include term must appear and any exclude term rejects the bucket, both
                    // searched in the app path and key joined by a space.
                    var hay = (x.AppPath + " " + x.AppKey).ToLowerInvariant();
                    if (!includeTerms.All(term => hay.Contains(term, StringComparison.OrdinalIgnoreCase)))
                    {
                        return false;
                    }
                    if (excludeTerms.Any(term => hay.Contains(term, StringComparison.OrdinalIgnoreCase)))
                    {
                        return false;
                    }

                    return true;
                });

            // Stored buckets are floored to a multiple of the width (1000 with width 300 becomes
            // 900) and merged per app key. The app path comes from the first stored bucket in each
            // group, negative byte counts add as zero, and groups with no bytes in either
            // direction are dropped.
            var grouped = query
                .GroupBy(x => new
                {
                    x.AppKey,
                    BucketUnix = x.BucketUnix - (x.BucketUnix % normalizedBucketSeconds)
                })
                .OrderBy(g => g.Key.BucketUnix)
                .ThenBy(g => g.Key.AppKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => new AppBandwidthBucketRecord(
                    g.First().AppPath,
                    DateTimeOffset.FromUnixTimeSeconds(g.Key.BucketUnix),
                    g.Sum(x => Math.Max(0, x.InBytes)),
                    g.Sum(x => Math.Max(0, x.OutBytes))))
                .Where(x => x.InBytes > 0 || x.OutBytes > 0)
                .ToList();

            return Task.FromResult<IReadOnlyList<AppBandwidthBucketRecord>>(grouped);
        }
    }
}
