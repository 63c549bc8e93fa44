/*
 * Query, history-maintenance and network-health command handlers of the dispatcher. Most query
 * handlers follow one path: reject malformed numeric arguments, parse the time range and limit,
 * build a cache key, and return a cached JSON payload when one exists. On a miss they query the
 * event repository, serialize the rows with the IPC serializer options, store the JSON with a
 * short lifetime and wrap it in a ServiceResponse. The per-query caches and their lock objects are
 * shared state, as are the per-profile rule summary cache and the monitor's buffers. Handlers that
 * delete data clear the query caches and the managed-rules cache afterwards, so later reads
 * rebuild from the database.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Core.Models;
using Microsoft.Data.Sqlite;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Row cap for stored-event and app-detail queries when "limit" is absent; a supplied limit
    /// goes through ReadLimit's clamp instead.
    /// </summary>
    private const int DataQueryDefaultLimit = 1000;
    /// <summary>
    /// Ceiling for every "limit" read through ReadLimit, and the default for the transient, map and
    /// apps queries. For example, limit=50000 becomes 10000 and limit=0 becomes 1.
    /// </summary>
    private const int DataQueryMaxLimit = 10_000;
    /// <summary>
    /// Bucket width used when "bucketSeconds" is absent; a supplied value is passed to the
    /// repository as given, with no clamp here.
    /// </summary>
    private const int AppBandwidthDefaultBucketSeconds = 60;

    /// <summary>
    /// The map and bandwidth payloads are reused as briefly as the events and apps queries, so
    /// polling clients within one time bucket share one build.
    /// </summary>
    private static readonly TimeSpan QueryMapPayloadCacheTtl = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Lifetime of a cached bandwidth series payload, matching the map payload's lifetime.
    /// </summary>
    private static readonly TimeSpan QueryAppBandwidthSeriesCacheTtl = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Stored history only, kept apart from the monitor's transient buffer. "beforeRecordId" pages
    /// backwards and "afterRecordId" forwards; "offset", "searchText" or "latest" select the
    /// offset pages with a total count; with none of them the newest "limit" rows come back. Rows
    /// without a stored listing are stamped against the blocklist as it stands now.
    /// </summary>
    private async Task<ServiceResponse> HandleQueryEventsAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        // Rejected before any parsing or database work; for example limit=abc returns
        // ValidationFailed naming 'limit'.
        if (FindMalformedNumberArg(args, "limit", "afterRecordId", "beforeRecordId", "offset") is { } malformed)
        {
            return MalformedNumberResponse(malformed);
        }

        // The parsed range feeds both the repository queries and the cache key below.
        ParseTimeRange(args, out var fromUtc, out var toUtc);
        var limit = ReadLimit(args, DataQueryDefaultLimit);
        // Record ids of 0 or below count as unset in the branch tests that follow.
        TryGetLong(args, "afterRecordId", out var afterRecordId);
        TryGetLong(args, "beforeRecordId", out var beforeRecordId);
        TryGetBool(args, "listedOnly", out var listedOnly);
        // Either positive cursor wins over the offset path, so beforeRecordId=500 together with
        // offset=20 takes the cursor path and ignores the offset. Only the presence of a key is
        // tested, so even an empty "searchText" selects the offset path.
        if (beforeRecordId <= 0 && afterRecordId <= 0 &&
            (args.ContainsKey("offset") || args.ContainsKey("searchText") || args.ContainsKey("latest")))
        {
            TryGetInt(args, "offset", out var offset);
            TryGetStringAllowEmpty(args, "searchText", out var searchText);
            TryGetBool(args, "latest", out var latest);
            // This path neither reads nor fills the events cache, so every offset page is built
            // fresh.
            var page = await _eventRepository.QueryEventsPageAsync(fromUtc, toUtc, limit, offset, searchText, latest, listedOnly, cancellationToken);
            var pageRows = StampEventListings(page.Events);
            var pageData = BuildItemsData(JsonSerializer.Serialize(pageRows, IpcJson.SerializerOptions), pageRows.Count);
            // Both values come from the page result rather than being echoed from the request,
            // letting the client page on from what the repository actually used.
            pageData["totalCount"] = page.TotalCount.ToString(CultureInfo.InvariantCulture);
            pageData["offset"] = page.Offset.ToString(CultureInfo.InvariantCulture);
            return new ServiceResponse(true, "ok", null, pageData);
        }

        // The cursors and listedOnly are part of the key, so each cursor page caches separately.
        // Offset and search values need no place in it because requests carrying them returned
        // above.
        var key = $"{BuildTimeBucketedCacheKey(fromUtc, toUtc, limit)}|{afterRecordId}|{beforeRecordId}|{listedOnly}";
        // A hit needs both a true result and a non-null entry.
        if (TryGetCachedQueryPayload(_queryEventsCacheSync, _queryEventsCache, key, out var cached) && cached is not null)
        {
            return new ServiceResponse(true, "ok", null, BuildItemsData(cached.ItemsJson, cached.Count));
        }

        // When both cursors are positive, beforeRecordId is used and afterRecordId is ignored;
        // with neither, afterRecordId is passed as it stands.
        var rows = beforeRecordId > 0
            ? await _eventRepository.QueryEventsBeforeRecordAsync(fromUtc, toUtc, limit, beforeRecordId, listedOnly, cancellationToken)
            : await _eventRepository.QueryEventsAsync(fromUtc, toUtc, limit, afterRecordId, listedOnly, cancellationToken);
        // Stamping happens before caching, so the cached JSON carries the listing matches as they
        // were at build time for the whole cache lifetime.
        var stamped = StampEventListings(rows);
        var itemsJson = JsonSerializer.Serialize(stamped, IpcJson.SerializerOptions);
        SetCachedQueryPayload(_queryEventsCacheSync, key, itemsJson, stamped.Count, QueryEventsCacheTtl, SetQueryEventsCache);
        return new ServiceResponse(true, "ok", null, BuildItemsData(itemsJson, stamped.Count));
    }

    /// <summary>
    /// The monitor's recent events between the two times, stored or not; "limit" keeps the newest.
    /// </summary>
    private ServiceResponse HandleQueryTransientEvents(Dictionary<string, string> args)
    {
        if (FindMalformedNumberArg(args, "limit") is { } malformed)
        {
            return MalformedNumberResponse(malformed);
        }

        ParseTimeRange(args, out var fromUtc, out var toUtc);
        // Read straight from the monitor, with no cache, so every call reflects the buffer at that
        // moment.
        var rows = _monitor.GetRecentTransientEvents(fromUtc, toUtc);
        var limit = ReadLimit(args, DataQueryMaxLimit);
        // Keeps the last "limit" rows of the list. For example, with 12000 rows and limit 10000,
        // the first 2000 are skipped; with fewer rows than the limit, Math.Max makes the skip 0
        // and all are kept.
        var kept = rows.Skip(Math.Max(0, rows.Count - limit)).ToList();
        return new ServiceResponse(true, "ok", null, BuildItemsData(JsonSerializer.Serialize(kept, IpcJson.SerializerOptions), kept.Count));
    }

    /// <summary>
    /// One item per byte-carrying flow event of the monitor's recent-usage buffer.
    /// </summary>
    private ServiceResponse HandleQueryOpenConnectionUsage()
    {
        // Takes no arguments and uses no cache. A missing Pid is sent as 0 and missing addresses
        // as empty strings, so every item has concrete values.
        var items = _monitor.GetGlobalUsageSnapshot().Events
            .Select(ev =>
            {
                // The byte figures sent are the ones ResolveUsageForEvent derives from the event's
                // counters and direction, not the raw fields.
                var (inBytes, outBytes) = ResolveUsageForEvent(ev.InBytes, ev.OutBytes, ev.Direction);
                return new OpenConnectionUsageItem(ev.RecordId, ev.Pid ?? 0, ev.Protocol, ev.Direction, ev.SrcIp ?? string.Empty, ev.SrcPort,
                    ev.DstIp ?? string.Empty, ev.DstPort, inBytes, outBytes);
            })
            .ToList();
        return new ServiceResponse(true, "ok", null, BuildItemsData(JsonSerializer.Serialize(items, IpcJson.SerializerOptions), items.Count));
    }

    /// <summary>
    /// With include or exclude terms the map is built from the stored events, which carry the text
    /// the terms match; without them from the repository's per-route aggregates.
    /// </summary>
    private async Task<ServiceResponse> HandleQueryMapPayloadAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (FindMalformedNumberArg(args, "limit") is { } malformed)
        {
            return MalformedNumberResponse(malformed);
        }

        ParseTimeRange(args, out var fromUtc, out var toUtc);
        // ReadLimit defaults here to the maximum rather than the smaller stored-events default.
        var limit = ReadLimit(args, DataQueryMaxLimit);
        TryGetStringAllowEmpty(args, "includeText", out var includeText);
        TryGetStringAllowEmpty(args, "excludeText", out var excludeText);
        // Each of the four filters is on unless the request sets it otherwise.
        var allowOn = ReadBool(args, "allowOn", true);
        var blockOn = ReadBool(args, "blockOn", true);
        var inboundOn = ReadBool(args, "inboundOn", true);
        var outboundOn = ReadBool(args, "outboundOn", true);
        // The key holds the raw include and exclude text, not the split terms. "DNS" and "dns"
        // therefore cache separately even though both split to the same term.
        var key = $"{BuildTimeBucketedCacheKey(fromUtc, toUtc, limit)}|{includeText}|{excludeText}|{allowOn}|{blockOn}|{inboundOn}|{outboundOn}";
        if (TryGetCachedQueryPayload(_queryMapPayloadCacheSync, _queryMapPayloadCache, key, out var cached) && cached is not null)
        {
            return BuildMapPayloadResponse(cached.ItemsJson, cached.Count);
        }

        var includeTerms = SplitMapTerms(includeText);
        var excludeTerms = SplitMapTerms(excludeText);
        // The choice depends on the terms after splitting. Text made only of separators, such as "
        // , ;", gives no terms and takes the aggregate path.
        var payload = includeTerms.Count > 0 || excludeTerms.Count > 0
            ? BuildMapPayload(
                await _eventRepository.QueryEventsAsync(fromUtc, toUtc, limit, 0, false, cancellationToken),
                includeTerms, excludeTerms, allowOn, blockOn, inboundOn, outboundOn)
            : BuildMapPayloadFromRouteAggregates(
                await _eventRepository.QueryMapRouteAggregatesAsync(fromUtc, toUtc, limit, 0, 0, inboundOn, outboundOn, cancellationToken),
                allowOn, blockOn);
        var payloadJson = JsonSerializer.Serialize(payload, IpcJson.SerializerOptions);
        // The payload's EventCount is cached as the count, and a cache hit returns it unchanged.
        SetCachedQueryPayload(_queryMapPayloadCacheSync, key, payloadJson, payload.EventCount, QueryMapPayloadCacheTtl, SetQueryMapPayloadCache);
        return BuildMapPayloadResponse(payloadJson, payload.EventCount);
    }

    /// <summary>
    /// Map responses use "payloadJson" and "eventCount" rather than the "itemsJson" and "count"
    /// keys of BuildItemsData.
    /// </summary>
    private static ServiceResponse BuildMapPayloadResponse(string payloadJson, int eventCount) => new(true, "ok", null, new Dictionary<string, string>
    {
        ["payloadJson"] = payloadJson,
        ["eventCount"] = eventCount.ToString(CultureInfo.InvariantCulture)
    });

    private async Task<ServiceResponse> HandleQueryAppDetailEventsAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        // appKey is checked before the numeric arguments, so a request missing appKey and carrying
        // a malformed limit reports the missing appKey.
        if (!TryGetString(args, "appKey", out var appKey))
        {
            return new ServiceResponse(false, "Missing appKey.", "ValidationFailed");
        }

        if (FindMalformedNumberArg(args, "limit", "afterRecordId") is { } malformed)
        {
            return MalformedNumberResponse(malformed);
        }

        ParseTimeRange(args, out var fromUtc, out var toUtc);
        TryGetLong(args, "afterRecordId", out var afterRecordId);
        TryGetString(args, "ipTerm", out var ipTerm);
        TryGetString(args, "searchText", out var searchText);
        // Uses no cache. The key goes through NormalizeForKey, as in the bandwidth series, and
        // ipTerm and searchText are passed as read.
        var rows = await _eventRepository.QueryAppDetailEventsAsync(
            AppIdentity.NormalizeForKey(appKey), fromUtc, toUtc, ReadLimit(args, DataQueryDefaultLimit), afterRecordId, ipTerm, searchText, cancellationToken);
        var stamped = StampEventListings(rows);
        return new ServiceResponse(true, "ok", null, BuildItemsData(JsonSerializer.Serialize(stamped, IpcJson.SerializerOptions), stamped.Count));
    }

    /// <summary>
    /// A blank appKey gives the series of every app.
    /// </summary>
    private async Task<ServiceResponse> HandleQueryAppBandwidthSeriesAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (FindMalformedNumberArg(args, "bucketSeconds") is { } malformed)
        {
            return MalformedNumberResponse(malformed);
        }

        ParseTimeRange(args, out var fromUtc, out var toUtc);
        // bucketSeconds takes the place of the limit both here and in the cache key below.
        var bucketSeconds = TryGetInt(args, "bucketSeconds", out var requestedBucket) ? requestedBucket : AppBandwidthDefaultBucketSeconds;
        TryGetStringAllowEmpty(args, "appKey", out var appKey);
        TryGetStringAllowEmpty(args, "includeText", out var includeText);
        TryGetStringAllowEmpty(args, "excludeText", out var excludeText);
        // The key is normalized before it goes into the cache key, so app keys that normalize
        // alike share one cached series.
        var normalizedAppKey = AppIdentity.NormalizeForKey(appKey);
        var key = $"{BuildTimeBucketedCacheKey(fromUtc, toUtc, bucketSeconds)}|{normalizedAppKey}|{includeText}|{excludeText}";
        if (TryGetCachedQueryPayload(_queryAppBandwidthSeriesCacheSync, _queryAppBandwidthSeriesCache, key, out var cached) && cached is not null)
        {
            return new ServiceResponse(true, "ok", null, BuildItemsData(cached.ItemsJson, cached.Count));
        }

        var rows = await _eventRepository.QueryAppBandwidthSeriesAsync(normalizedAppKey, fromUtc, toUtc, bucketSeconds, includeText, excludeText, cancellationToken);
        var itemsJson = JsonSerializer.Serialize(rows, IpcJson.SerializerOptions);
        SetCachedQueryPayload(_queryAppBandwidthSeriesCacheSync, key, itemsJson, rows.Count, QueryAppBandwidthSeriesCacheTtl, SetQueryAppBandwidthSeriesCache);
        return new ServiceResponse(true, "ok", null, BuildItemsData(itemsJson, rows.Count));
    }

    /// <summary>
    /// One AppListItem per stored app with its rule summary in the profile: the live summary when
    /// one is cached for the profile, else one built from the stored managed rules.
    /// </summary>
    private async Task<ServiceResponse> HandleQueryAppsAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (FindMalformedNumberArg(args, "limit") is { } malformed)
        {
            return MalformedNumberResponse(malformed);
        }

        ParseTimeRange(args, out var fromUtc, out var toUtc);
        // The profile is part of the cache key, so each profile's rule summaries are cached apart.
        var profile = ResolveProfileArg(args);
        var limit = ReadLimit(args, DataQueryMaxLimit);
        var key = $"{BuildTimeBucketedCacheKey(fromUtc, toUtc, limit)}|{profile}";
        if (TryGetCachedQueryPayload(_queryAppsCacheSync, _queryAppsCache, key, out var cached) && cached is not null)
        {
            return BuildAppsResponse(cached.ItemsJson, cached.Count, profile);
        }

        IReadOnlyDictionary<string, string>? summaryMap = null;
        // The lock is held only to fetch the map reference; the map itself is read after the lock
        // is released.
        lock (_ruleSummaryCacheSync)
        {
            if (_ruleSummaryCacheByProfile.TryGetValue(profile, out var entry))
            {
                summaryMap = entry.Map;
            }
        }

        // A refresh is queued whether or not a cached summary was found. This request still uses
        // what it has, or falls back to building a summary below.
        QueueRuleSummaryRefreshIfNeeded(force: false);
        // Fallback built from the stored managed rules for this profile; it is not written back
        // into the summary cache here.
        summaryMap ??= BuildRuleSummaryMap(
            (await _eventRepository.QueryManagedRulesAsync(false, cancellationToken)).Select(ToFirewallRuleInfo).ToList(),
            profile);
        var items = (await _eventRepository.QueryAppsAsync(fromUtc, toUtc, limit, cancellationToken))
            .Select(app =>
            {
                // The storage-normalized path serves both as the item identity and as the lookup
                // key for its rule summary. An app with no summary shows "None".
                var identity = AppIdentity.NormalizeForStorage(app.AppPath);
                var (inBytes, outBytes) = ResolveUsageForApp(app.InBytes, app.OutBytes, app.InAllow, app.OutAllow, app.InBlock, app.OutBlock);
                return new AppListItem(
                    identity,
                    TryGetRuleSummary(summaryMap, identity, out var rules) ? rules : "None",
                    ToLocalDisplay(app.LastSeenUtc),
                    inBytes,
                    outBytes,
                    app.InAllow,
                    app.OutAllow,
                    app.InBlock,
                    app.OutBlock,
                    BuildFlowStatesSummary(app.InitiateCount, app.ReplyCount, app.StatefulCount));
            })
            .ToList();
        var itemsJson = JsonSerializer.Serialize(items, IpcJson.SerializerOptions);
        SetCachedQueryPayload(_queryAppsCacheSync, key, itemsJson, items.Count, QueryAppsCacheTtl, SetQueryAppsCache);
        return BuildAppsResponse(itemsJson, items.Count, profile);
    }

    /// <summary>
    /// The profile and rule summary source are added on every response, cache hits included. The
    /// source therefore reflects the moment of the reply, not the time the items were built.
    /// </summary>
    private ServiceResponse BuildAppsResponse(string itemsJson, int count, string profile)
    {
        var data = BuildItemsData(itemsJson, count);
        data["profile"] = profile;
        data["ruleSummarySource"] = GetRuleSummarySource();
        return new ServiceResponse(true, "ok", null, data);
    }

    /// <summary>
    /// Every target with its latest ping and its success, failure and latency figures over the time
    /// range; the disabled default target is seeded when none exists.
    /// </summary>
    private async Task<ServiceResponse> HandleQueryNetworkHealthTargetsAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        ParseTimeRange(args, out var fromUtc, out var toUtc);
        // The targets list comes from the seeding step, so a fresh database still returns the
        // default target.
        var targets = await EnsureDefaultNetworkHealthTargetAsync(cancellationToken);
        var latest = await _eventRepository.QueryLatestNetworkHealthPingsAsync(cancellationToken);
        var stats = await _eventRepository.QueryNetworkHealthTargetWindowStatsAsync(fromUtc, toUtc, cancellationToken);
        // Pings and window stats are joined by TargetId. A target with no ping gets empty strings
        // and null figures, and one with no window stats gets zero counts and null latency bounds.
        var items = targets.Select(target =>
        {
            latest.TryGetValue(target.TargetId, out var ping);
            stats.TryGetValue(target.TargetId, out var window);
            return new
            {
                targetId = target.TargetId,
                label = target.Label,
                ipAddress = target.IpAddress,
                enabled = target.Enabled,
                lastTsLocal = ping is null ? string.Empty : ToLocalDisplay(ping.TimestampUtc),
                lastSuccess = ping?.Success,
                lastLatencyMs = ping?.LatencyMs,
                lastLatencyDisplay = ping?.LatencyMs is { } latency ? FormatNetworkHealthLatencyDisplay(latency) : string.Empty,
                lastError = ping?.Error ?? string.Empty,
                successCount = window?.SuccessCount ?? 0,
                failureCount = window?.FailureCount ?? 0,
                minLatencyMs = window?.MinLatencyMs,
                maxLatencyMs = window?.MaxLatencyMs
            };
        }).ToList();
        var data = BuildItemsData(JsonSerializer.Serialize(items, IpcJson.SerializerOptions), items.Count);
        // Written with bool.ToString, giving "True" or "False".
        data["networkHealthPaused"] = _runtimeState.NetworkHealthPaused.ToString();
        return new ServiceResponse(true, "ok", null, data);
    }

    private async Task<ServiceResponse> HandleQueryNetworkHealthSeriesAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (FindMalformedNumberArg(args, "targetId", "limit") is { } malformed)
        {
            return MalformedNumberResponse(malformed);
        }

        // The malformed case was answered above, so reaching this point means targetId is absent
        // or not positive.
        if (!TryGetLong(args, "targetId", out var targetId) || targetId <= 0)
        {
            return new ServiceResponse(false, "Missing targetId.", "ValidationFailed");
        }

        ParseTimeRange(args, out var fromUtc, out var toUtc);
        // The requested limit, or NetworkHealthQueryMaxLimit when absent, is bounded by
        // ClampNetworkHealthSeriesLimit against the time range rather than by ReadLimit.
        var limit = ClampNetworkHealthSeriesLimit(fromUtc, toUtc, TryGetInt(args, "limit", out var requested) ? requested : NetworkHealthQueryMaxLimit);
        var rows = await _eventRepository.QueryNetworkHealthPingsAsync(targetId, fromUtc, toUtc, limit, cancellationToken);
        var data = BuildItemsData(SerializeNetworkHealthSeries(rows), rows.Count);
        data["targetId"] = targetId.ToString(CultureInfo.InvariantCulture);
        return new ServiceResponse(true, "ok", null, data);
    }

    /// <summary>
    /// A positive targetId updates that target; otherwise the address is added, or merged into the
    /// target that already has it. Moving a target onto another target's address is refused.
    /// </summary>
    private async Task<ServiceResponse> HandleUpsertNetworkHealthTargetAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (FindMalformedNumberArg(args, "targetId") is { } malformed)
        {
            return MalformedNumberResponse(malformed);
        }

        // IPAddress.TryParse only validates the address; the string as the client sent it is what
        // gets stored.
        if (!TryGetString(args, "ipAddress", out var ipAddress) || !IPAddress.TryParse(ipAddress, out _))
        {
            return new ServiceResponse(false, "A valid ipAddress is required.", "ValidationFailed");
        }

        // An absent or non-positive targetId selects the add-or-merge behaviour described above.
        TryGetLong(args, "targetId", out var targetId);
        TryGetString(args, "label", out var label);
        var enabled = ReadBool(args, "enabled", true);
        NetworkHealthTargetRecord stored;
        try
        {
            // The timestamps are sent empty; the response reports the values from the returned
            // record.
            stored = await _eventRepository.UpsertNetworkHealthTargetAsync(
                new NetworkHealthTargetRecord(targetId, label, ipAddress, enabled, string.Empty, string.Empty), cancellationToken);
        }
        catch (SqliteException ex) when (IsSqliteUniqueConstraintViolation(ex))
        {
            // A unique constraint violation during the upsert is answered as a validation failure
            // naming the address.
            return new ServiceResponse(false, $"Another network health target already uses {ipAddress}.", "ValidationFailed");
        }

        // A positive id that comes back as a different stored id is answered NotFound. This check
        // runs after the repository call.
        if (targetId > 0 && stored.TargetId != targetId)
        {
            return new ServiceResponse(false, $"Network health target {targetId} was not found.", "NotFound");
        }

        return new ServiceResponse(true, $"Network health target {stored.Label} ({stored.IpAddress}) saved.", null, new Dictionary<string, string>
        {
            ["targetId"] = stored.TargetId.ToString(CultureInfo.InvariantCulture),
            ["label"] = stored.Label,
            ["ipAddress"] = stored.IpAddress,
            ["enabled"] = stored.Enabled.ToString(),
            ["createdUtc"] = stored.CreatedUtc,
            ["updatedUtc"] = stored.UpdatedUtc
        });
    }

    /// <summary>
    /// The target goes with its ping history (the pings reference it with ON DELETE CASCADE).
    /// </summary>
    private async Task<ServiceResponse> HandleDeleteNetworkHealthTargetAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        // On failure, TryReadTargetId has already chosen between the malformed-number and
        // missing-id responses.
        if (!TryReadTargetId(args, out var targetId, out var invalid))
        {
            return invalid;
        }

        var deleted = await _eventRepository.DeleteNetworkHealthTargetAsync(targetId, cancellationToken);
        // A delete count of zero means no target had that id.
        return deleted > 0
            ? new ServiceResponse(true, $"Network health target {targetId} deleted.", null, new Dictionary<string, string> { ["targetId"] = targetId.ToString(CultureInfo.InvariantCulture) })
            : new ServiceResponse(false, $"Network health target {targetId} was not found.", "NotFound");
    }

    /// <summary>
    /// Drops the target's ping history and keeps the target.
    /// </summary>
    private async Task<ServiceResponse> HandleResetNetworkHealthTargetAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryReadTargetId(args, out var targetId, out var invalid))
        {
            return invalid;
        }

        // Disabled targets are listed too, so a disabled target can be reset.
        var targets = await _eventRepository.QueryNetworkHealthTargetsAsync(enabledOnly: false, cancellationToken);
        if (targets.All(x => x.TargetId != targetId))
        {
            return new ServiceResponse(false, $"Network health target {targetId} was not found.", "NotFound");
        }

        // The count may be 0 when the target had no pings; that is still a success.
        var removed = await _eventRepository.DeleteNetworkHealthPingsAsync(targetId, cancellationToken);
        return new ServiceResponse(true, $"Removed {removed} ping(s) of network health target {targetId}.", null, new Dictionary<string, string>
        {
            ["targetId"] = targetId.ToString(CultureInfo.InvariantCulture),
            ["removedPings"] = removed.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Removes events, DNS history, bandwidth and pings now; "wipeApps" also removes the app list
    /// and the stored managed rules.
    /// </summary>
    private async Task<ServiceResponse> HandleClearHistoryAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        var wipeApps = ReadBool(args, "wipeApps", false);
        // The caches are cleared only after the repository call returns, so payloads built before
        // the deletion are not served afterwards.
        var removed = await _eventRepository.ClearHistoryAsync(wipeApps, cancellationToken);
        ClearQueryCaches();
        InvalidateManagedRulesCache();
        return new ServiceResponse(true, $"Cleared {removed} history row(s).", null, new Dictionary<string, string>
        {
            ["removed"] = removed.ToString(CultureInfo.InvariantCulture),
            ["wipeApps"] = wipeApps.ToString()
        });
    }

    /// <summary>
    /// Deletes the apps, with their history, whose program file no longer exists. Services, the
    /// System process and blank identities have no file and are kept.
    /// </summary>
    private async Task<ServiceResponse> HandleCleanupOrphanedAppsAsync(CancellationToken cancellationToken)
    {
        // Epoch to now with int.MaxValue as the limit asks for every app seen over all stored
        // time, bypassing ReadLimit.
        var apps = await _eventRepository.QueryAppsAsync(DateTimeOffset.UnixEpoch, DateTimeOffset.UtcNow, int.MaxValue, cancellationToken);
        var orphaned = apps
            .Select(x => AppIdentity.NormalizeForStorage(x.AppPath))
            .Where(x => !string.IsNullOrWhiteSpace(x) &&
                        !x.StartsWith("svc:", StringComparison.OrdinalIgnoreCase) &&
                        !x.Equals("system", StringComparison.OrdinalIgnoreCase) &&
                        !File.Exists(AppIdentity.GetRuleTarget(x)))
            .ToList();
        var (historyDeleted, appsDeleted) = await _eventRepository.DeleteAppsAndHistoryAsync(orphaned, cancellationToken);
        // Done after the delete so that cached app lists no longer show the removed apps.
        ClearQueryCaches();
        InvalidateManagedRulesCache();
        return new ServiceResponse(true, $"Removed {appsDeleted} orphaned app(s) and {historyDeleted} event(s).", null, new Dictionary<string, string>
        {
            ["removedApps"] = appsDeleted.ToString(CultureInfo.InvariantCulture),
            ["removedEvents"] = historyDeleted.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Online maintenance only: the full vacuum would hold the database while the service runs.
    /// </summary>
    private async Task<ServiceResponse> HandleOptimizeDatabaseAsync(CancellationToken cancellationToken)
    {
        // Passes includeVacuum: false.
        var result = await _eventRepository.OptimizeDatabaseAsync(cancellationToken, includeVacuum: false);
        // Success and message come straight from the maintenance result; a missing optimize time
        // is sent as an empty string.
        return new ServiceResponse(result.Success, result.Message, null, new Dictionary<string, string>
        {
            ["lastOptimizedUtc"] = result.OptimizedAtUtc ?? string.Empty,
            ["dbBytesBefore"] = result.DbBytesBeforeVacuum.ToString(CultureInfo.InvariantCulture),
            ["dbBytesAfter"] = result.DbBytesAfterVacuum.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Rows that carry a stored listing keep it, split onto their endpoints; the others are matched
    /// against the blocklist now, each address once per pass.
    /// </summary>
    private List<SecurityEventRecord> StampEventListings(IReadOnlyList<SecurityEventRecord> rows)
    {
        // One match cache is shared by reference across all rows of this call, so an address seen
        // on many rows is matched once. A new cache starts on each call.
        var cache = new EventLookupMatchCache();
        var stamped = new List<SecurityEventRecord>(rows.Count);
        foreach (var ev in rows)
        {
            // Rows with stored evidence keep their stored Listed and ListedLevel; only the
            // per-endpoint fields are filled in.
            if (HasListedMapEvidence(ev))
            {
                var (srcListed, srcLevel, dstListed, dstLevel) = ResolveListedEndpoints(ev);
                stamped.Add(ev with { SrcListed = srcListed, SrcListedLevel = srcLevel, DstListed = dstListed, DstListedLevel = dstLevel });
                continue;
            }

            var src = MatchEventDropListMembership(ev.SrcIp, ref cache);
            var dst = MatchEventDropListMembership(ev.DstIp, ref cache);
            stamped.Add(ev with
            {
                Listed = src.Listed || dst.Listed,
                ListedLevel = MergeDropListTags(src, dst),
                SrcListed = src.Listed,
                SrcListedLevel = src.Listed ? src.LevelTag : string.Empty,
                DstListed = dst.Listed,
                DstListedLevel = dst.Listed ? dst.LevelTag : string.Empty
            });
        }

        return stamped;
    }

    /// <summary>
    /// Callers add further keys to the returned dictionary, such as totalCount, profile or
    /// targetId.
    /// </summary>
    private static Dictionary<string, string> BuildItemsData(string itemsJson, int count) => new()
    {
        ["itemsJson"] = itemsJson,
        ["count"] = count.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// The first of the keys whose value is present but not a whole number. TryGetInt and
    /// TryGetLong report such a value as absent, which would silently fall back to the default.
    /// </summary>
    private static string? FindMalformedNumberArg(Dictionary<string, string> args, params string[] keys)
    {
        // Empty or whitespace-only values count as absent, not malformed. Surrounding spaces are
        // trimmed, so " 25 " passes. NumberStyles.Integer allows a leading sign, so "-5" passes
        // here and is left to later range checks.
        return keys.FirstOrDefault(key => args.TryGetValue(key, out var raw) &&
                                          !string.IsNullOrWhiteSpace(raw) &&
                                          !long.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _));
    }

    private static ServiceResponse MalformedNumberResponse(string key)
        => new(false, $"Argument '{key}' must be a whole number.", "ValidationFailed");

    private static int ReadLimit(Dictionary<string, string> args, int fallback)
        => TryGetInt(args, "limit", out var limit) ? Math.Clamp(limit, 1, DataQueryMaxLimit) : fallback;

    private static bool ReadBool(Dictionary<string, string> args, string key, bool fallback)
        => TryGetBool(args, key, out var value) ? value : fallback;

    private static bool TryReadTargetId(Dictionary<string, string> args, out long targetId, out ServiceResponse invalid)
    {
        // invalid is always assigned, but callers use it only when the method returns false. A
        // malformed value gives the whole-number message, while an absent or non-positive id gives
        // "Missing targetId.".
        invalid = FindMalformedNumberArg(args, "targetId") is { } malformed
            ? MalformedNumberResponse(malformed)
            : new ServiceResponse(false, "Missing targetId.", "ValidationFailed");
        return TryGetLong(args, "targetId", out targetId) && targetId > 0;
    }

    /// <summary>
    /// Map terms are matched ordinally against lower-cased text, so they are lower-cased here.
    /// </summary>
    private static IReadOnlyList<string> SplitMapTerms(string text)
    {
        // Splits on space, tab, comma and semicolon, drops empty pieces and trims the rest.
        // Duplicates are removed after lower-casing, so "DNS, dns" yields the single term "dns".
        return text.ToLowerInvariant()
            .Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}
