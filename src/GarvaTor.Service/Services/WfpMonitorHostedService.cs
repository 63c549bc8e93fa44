/*
 * Turns Windows Security-log connection events (5156 allowed, 5157 blocked), DNS client query
 * events (3008) and kernel TCP/UDP trace events into security and DNS records, then stamps and
 * filters them before storage. The two poll methods read forward from a raw event-log record ID
 * and return the highest raw ID they consumed, so the caller can resume from that cursor on the
 * next poll. Parsed events then pass through blocklist and content-filter stamping, flow-state
 * classification and suppression of trace-sourced allows that sit near a block. Shared state
 * includes the runtime feature flags, a flow-state cache guarded by `_flowStateSync`, the last
 * loopback-trim time and a counter used to name trace sessions.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ServiceProcess;
using System.Threading.Channels;
using GarvaTor.Core.Models;
using GarvaTor.Storage.Repositories;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Win32;

namespace GarvaTor.Service.Services;

public sealed partial class WfpMonitorHostedService
{
    /// <summary>
    /// True only for events with a positive PID, a TCP or UDP protocol (matched after trimming and
    /// uppercasing) and at least one positive byte count. Negative counts are clamped to zero, so
    /// they never qualify. For example, PID 0 gives false, while protocol " udp " with OutBytes 120
    /// gives true.
    /// </summary>
    private static bool ShouldTrackRecentUsageEvent(SecurityEventRecord ev)
    {
        if ((ev.Pid ?? 0) <= 0)
        {
            return false;
        }

        var protocol = (ev.Protocol ?? string.Empty).Trim().ToUpperInvariant();
        if (protocol is not ("TCP" or "UDP"))
        {
            return false;
        }

        return Math.Max(0L, ev.InBytes) > 0 || Math.Max(0L, ev.OutBytes) > 0;
    }

    /// <summary>
    /// A positive RecordId means the event already has an ID from this service; events with ID 0
    /// are still unassigned and are rejected. Protocol, Direction and Provider must all be
    /// non-blank.
    /// </summary>
    private static bool ShouldTrackRecentTransientEvent(SecurityEventRecord ev)
    {
        if (ev.RecordId <= 0)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(ev.Protocol) || string.IsNullOrWhiteSpace(ev.Direction))
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(ev.Provider);
    }

    /// <summary>
    /// When the exclude-localhost flag is off, or the batch is empty, the same list instance is
    /// returned. Otherwise a new list is built in the original order, leaving out every event whose
    /// source or destination is loopback.
    /// </summary>
    private IReadOnlyList<SecurityEventRecord> FilterBandwidthStorageEvents(
        IReadOnlyList<SecurityEventRecord> events)
    {
        if (!_runtimeState.ExcludeLocalHostPermanentStorageEnabled || events.Count == 0)
        {
            return events;
        }

        var filtered = new List<SecurityEventRecord>(events.Count);
        foreach (var ev in events)
        {
            if (IsLoopbackTraffic(ev))
            {
                continue;
            }

            filtered.Add(ev);
        }

        return filtered;
    }

    /// <summary>
    /// Used when the exclude-localhost flag is on. It first strips loopback bandwidth usage from
    /// all stored rows up to the current highest record ID, then purges loopback events older than
    /// LoopbackRetention. The stripping step is skipped when the store reports an ID of 0 or less,
    /// for example when it is empty. On any failure the message is logged and swallowed, and
    /// `_lastLoopbackTrimUtc` is left unchanged, so the periodic trim will still run.
    /// </summary>
    private async Task EnsureLoopbackStoragePolicyAsync(CancellationToken cancellationToken)
    {
        if (!_runtimeState.ExcludeLocalHostPermanentStorageEnabled)
        {
            return;
        }

        try
        {
            var tipRecordId = await _eventRepository.GetLastRecordIdAsync(cancellationToken);
            if (tipRecordId > 0)
            {
                await _eventRepository.StripLoopbackBandwidthUsageUpToRecordIdAsync(tipRecordId, cancellationToken);
            }

            await _eventRepository.PurgeLoopbackEventsOlderThanAsync(LoopbackRetention, cancellationToken);
            _lastLoopbackTrimUtc = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Loopback storage policy warning: {ex.Message}");
        }
    }

    /// <summary>
    /// Throttles the loopback purge to once per LoopbackTrimInterval. `DateTimeOffset.MinValue`
    /// means no trim has run yet, so the first call purges at once. While the flag is off, the trim
    /// time keeps advancing. As a result, turning the flag on later waits a full interval before
    /// the first periodic purge.
    /// </summary>
    private async Task TrimLoopbackStorageIfDueAsync(DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        if (!_runtimeState.ExcludeLocalHostPermanentStorageEnabled)
        {
            _lastLoopbackTrimUtc = nowUtc;
            return;
        }

        if (_lastLoopbackTrimUtc != DateTimeOffset.MinValue && nowUtc - _lastLoopbackTrimUtc < LoopbackTrimInterval)
        {
            return;
        }

        // The time is recorded before the purge runs, so a purge that fails is not retried until
        // the next interval.
        _lastLoopbackTrimUtc = nowUtc;
        try
        {
            await _eventRepository.PurgeLoopbackEventsOlderThanAsync(LoopbackRetention, cancellationToken);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Loopback trim warning: {ex.Message}");
        }
    }

    private static bool IsLoopbackTraffic(SecurityEventRecord ev)
    {
        return IsLoopbackIp(ev.SrcIp) || IsLoopbackIp(ev.DstIp);
    }

    private static bool IsLoopbackIp(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return false;
        }

        return normalized.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("::1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Always returns a new list. When neither content-filter enforcement nor monitoring is on, the
    /// records are copied through unchanged. Otherwise each domain is classified with an empty
    /// address and port 53, and its Status, RuleListMatch and Category fields are overwritten.
    /// </summary>
    private List<DnsQueryRecord> StampContentFilterMatches(IReadOnlyList<DnsQueryRecord> events)
    {
        if (events.Count == 0)
        {
            return [];
        }

        var shouldEvaluateAgainstRuleList =
            _runtimeState.ContentFilterEnabled || _runtimeState.ContentFilterMonitorEnabled;
        if (!shouldEvaluateAgainstRuleList)
        {
            return events.ToList();
        }

        var stamped = new List<DnsQueryRecord>(events.Count);
        foreach (var ev in events)
        {
            var match = _contentFilterManager.ClassifyDnsTarget(string.Empty, 53, ev.Domain);
            if (!match.Matched)
            {
                stamped.Add(ev with
                {
                    Status = "NONE",
                    RuleListMatch = "None",
                    Category = string.Empty
                });
                continue;
            }

            // BLOCK requires both that enforcement is enabled and that the match is enforced;
            // monitor-only mode always reports ALLOW. For example, an enforced match in category
            // "ads" with the filter on gives Status "BLOCK" and RuleListMatch "BLOCK (ads)". A
            // blank category becomes "match".
            var mode = _runtimeState.ContentFilterEnabled && match.Enforced ? "BLOCK" : "ALLOW";
            var category = string.IsNullOrWhiteSpace(match.Category) ? "match" : match.Category;
            var ruleListMatch = $"{mode} ({category})";
            stamped.Add(ev with
            {
                Status = mode,
                RuleListMatch = ruleListMatch,
                Category = category
            });
        }

        return stamped;
    }

    /// <summary>
    /// Returns "Initiate", "Reply" or "Stateful" for an event, using a per-flow cache entry that
    /// remembers which direction started the flow and which sides have been seen. An event with no
    /// direction, or one for which no flow key can be built, is reported as "Initiate" and is not
    /// cached.
    /// </summary>
    private string ClassifyFlowState(SecurityEventRecord ev)
    {
        var direction = NormalizeDirectionToken(ev.Direction);
        if (string.IsNullOrWhiteSpace(direction))
        {
            return "Initiate";
        }

        var key = TryBuildFlowStateKey(ev);
        if (!key.HasValue)
        {
            return "Initiate";
        }

        // When the initiator direction cannot be inferred, the event's own direction is used,
        // which makes this event the initiator.
        var initiatorDirection = InferInitiatorDirection(ev, direction);
        if (string.IsNullOrWhiteSpace(initiatorDirection))
        {
            initiatorDirection = direction;
        }

        // Expiry is measured against the event's own timestamp, falling back to the current time
        // when the timestamp is unset.
        var nowUtc = ev.TimestampUtc == default ? DateTimeOffset.UtcNow : ev.TimestampUtc;

        // The cache is shared, so both the lookup and the update happen under `_flowStateSync`.
        lock (_flowStateSync)
        {
            if (_flowStateCache.TryGetValue(key.Value, out var existing) && existing.ExpiresUtc > nowUtc)
            {
                var isInitiator = string.Equals(direction, existing.InitiatorDirection, StringComparison.OrdinalIgnoreCase);
                // The state reflects the flags as they stood before this event, so "Stateful"
                // appears only once both sides were already seen. For example, an Out initiator
                // gives "Initiate"; the next In gives "Reply" and sets SeenResponder; any later
                // packet in either direction gives "Stateful". Each hit extends the expiry by
                // FlowStateCacheTtl.
                var flowState = existing.SeenInitiator && existing.SeenResponder
                    ? "Stateful"
                    : (isInitiator ? "Initiate" : "Reply");

                _flowStateCache[key.Value] = existing with
                {
                    SeenInitiator = existing.SeenInitiator || isInitiator,
                    SeenResponder = existing.SeenResponder || !isInitiator,
                    ExpiresUtc = nowUtc + FlowStateCacheTtl
                };

                CleanupFlowStateCacheNoLock(nowUtc);
                return flowState;
            }

            // Reached for a new flow or for one whose entry has expired; in both cases the entry
            // is replaced.
            _flowStateCache[key.Value] = new FlowStateEntry(
                InitiatorDirection: initiatorDirection,
                SeenInitiator: string.Equals(direction, initiatorDirection, StringComparison.OrdinalIgnoreCase),
                SeenResponder: !string.Equals(direction, initiatorDirection, StringComparison.OrdinalIgnoreCase),
                ExpiresUtc: nowUtc + FlowStateCacheTtl);

            CleanupFlowStateCacheNoLock(nowUtc);
            return string.Equals(direction, initiatorDirection, StringComparison.OrdinalIgnoreCase)
                ? "Initiate"
                : "Reply";
        }
    }

    /// <summary>
    /// Removes trace-sourced ALLOW events that have a BLOCK with the same flow key within one
    /// second on either side. The first pass collects the block timestamps for each key. BLOCK
    /// events, and allows from other sources, are always kept, and the original order is preserved.
    /// </summary>
    private List<SecurityEventRecord> SuppressAllowsShadowedByBlocks(IReadOnlyList<SecurityEventRecord> events)
    {
        if (events.Count == 0)
        {
            return [];
        }

        var blockedFlows = new Dictionary<ShadowedFlowKey, List<DateTimeOffset>>();
        foreach (var ev in events)
        {
            if (!ev.Verdict.Equals("BLOCK", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var key = CreateShadowedFlowKey(ev);
            if (!key.HasValue)
            {
                continue;
            }

            if (!blockedFlows.TryGetValue(key.Value, out var timestamps))
            {
                timestamps = [];
                blockedFlows[key.Value] = timestamps;
            }

            timestamps.Add(ev.TimestampUtc);
        }

        if (blockedFlows.Count == 0)
        {
            return events.ToList();
        }

        foreach (var timestamps in blockedFlows.Values)
        {
            // The timestamps are sorted ascending so the scan below can stop early.
            timestamps.Sort(static (a, b) => a.CompareTo(b));
        }

        var window = TimeSpan.FromMilliseconds(1_000);
        var filtered = new List<SecurityEventRecord>(events.Count);

        foreach (var ev in events)
        {
            if (!IsSuppressibleEtwAllow(ev))
            {
                filtered.Add(ev);
                continue;
            }

            var key = CreateShadowedFlowKey(ev);
            if (!key.HasValue ||
                !blockedFlows.TryGetValue(key.Value, out var timestamps) ||
                timestamps.Count == 0)
            {
                filtered.Add(ev);
                continue;
            }

            var shadowed = false;
            // The scan stops at the first block inside the window, or at the first block more than
            // one second after the event, because every later block is farther away. For example,
            // an allow at 10.0s with blocks at 8.5s and 10.7s: the 8.5s block is 1.5s away, but
            // the 10.7s block is 0.7s away, so the allow is dropped. With a single block at 12.0s
            // the scan stops and the allow is kept.
            foreach (var blockTimestamp in timestamps)
            {
                var delta = blockTimestamp - ev.TimestampUtc;
                if (delta.Duration() <= window)
                {
                    shadowed = true;
                    break;
                }

                if (blockTimestamp > ev.TimestampUtc && delta > window)
                {
                    break;
                }
            }

            if (!shadowed)
            {
                filtered.Add(ev);
            }
        }

        return filtered;
    }

    /// <summary>
    /// An event counts as a trace-sourced ALLOW when its verdict is ALLOW and either its provider
    /// or its rule name matches the trace constants.
    /// </summary>
    private static bool IsSuppressibleEtwAllow(SecurityEventRecord ev)
    {
        if (!ev.Verdict.Equals("ALLOW", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals(ev.Provider, EtwProvider, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(ev.RuleName, EtwRuleName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when the normalized app key, direction, protocol or either IP is blank, so such
    /// events can neither shadow nor be shadowed. Direction and protocol are uppercased, IPs are
    /// trimmed, and missing ports become 0. Both ports and the direction must match exactly for a
    /// block and an allow to pair.
    /// </summary>
    private static ShadowedFlowKey? CreateShadowedFlowKey(SecurityEventRecord ev)
    {
        var appPathKey = AppIdentity.NormalizeForKey(ev.AppPath ?? string.Empty);
        if (string.IsNullOrWhiteSpace(appPathKey))
        {
            return null;
        }

        var direction = (ev.Direction ?? string.Empty).Trim().ToUpperInvariant();
        var protocol = (ev.Protocol ?? string.Empty).Trim().ToUpperInvariant();
        var srcIp = (ev.SrcIp ?? string.Empty).Trim();
        var dstIp = (ev.DstIp ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(direction) ||
            string.IsNullOrWhiteSpace(protocol) ||
            string.IsNullOrWhiteSpace(srcIp) ||
            string.IsNullOrWhiteSpace(dstIp))
        {
            return null;
        }

        return new ShadowedFlowKey(
            AppKey: appPathKey,
            Direction: direction,
            Protocol: protocol,
            SrcIp: srcIp,
            SrcPort: ev.SrcPort ?? 0,
            DstIp: dstIp,
            DstPort: ev.DstPort ?? 0);
    }

    /// <summary>
    /// EventLogReader blocks, so the read runs on the thread pool. The query selects events 5156
    /// and 5157 with a record ID above the cursor, oldest first; a negative cursor is sent as 0.
    /// The returned ID is the highest raw ID among the events kept, or the input cursor when none
    /// were kept.
    /// </summary>
    private async Task<(List<SecurityEventRecord> Events, long LastRawRecordId)> PollSecurityBlocksAfterAsync(
        long afterRawRecordId,
        int limit,
        CancellationToken cancellationToken)
    {
        // The limit is clamped to between 1 and SecurityPollLimit, so for example a limit of 0
        // still reads one event.
        var max = Math.Clamp(limit, 1, SecurityPollLimit);

        return await Task.Run(() =>
        {
            var query = new EventLogQuery(
                path: SecurityChannel,
                pathType: PathType.LogName,
                $"*[System[((EventID=5156 or EventID=5157)) and EventRecordID>{Math.Max(0L, afterRawRecordId)}]]")
            {
                ReverseDirection = false,
                TolerateQueryErrors = true
            };

            var events = new List<SecurityEventRecord>(Math.Min(max, 1024));
            var lastRawId = afterRawRecordId;

            using var reader = new EventLogReader(query);
            while (events.Count < max)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var record = reader.ReadEvent();
                if (record is null)
                {
                    break;
                }

                var parsed = ParseSecurityBlock(record);
                // Records that fail to parse are skipped and do not advance the returned cursor.
                if (!parsed.HasValue || parsed.Value.RawRecordId <= afterRawRecordId)
                {
                    continue;
                }

                lastRawId = Math.Max(lastRawId, parsed.Value.RawRecordId);
                // The raw log ID serves only as the cursor. Each kept event receives a fresh
                // RecordId from AllocateRecordId.
                events.Add(parsed.Value.Event with
                {
                    RecordId = AllocateRecordId()
                });
            }

            return (events, lastRawId);
        }, cancellationToken);
    }

    /// <summary>
    /// Returns null for event IDs other than 5156 or 5157, or for a record without a positive
    /// record ID. Each field is read from the EventData XML by trying several alternative names in
    /// order, with FirstNonEmpty taking the first non-empty one. The PID falls back to the record
    /// header's ProcessId.
    /// </summary>
    private static ParsedSecurityBlock? ParseSecurityBlock(EventRecord record)
    {
        if (record.Id is not (5156 or 5157))
        {
            return null;
        }

        var rawRecordId = record.RecordId ?? 0L;
        if (rawRecordId <= 0)
        {
            return null;
        }

        var eventData = ParseEventData(record.ToXml());
        var direction = DecodeDirection(FirstNonEmpty(
            DataGet(eventData, "Direction"),
            DataGet(eventData, "direction")));
        var protocol = DecodeProtocol(FirstNonEmpty(
            DataGet(eventData, "Protocol"),
            DataGet(eventData, "protocol")));

        var srcIp = FirstNonEmpty(
            DataGet(eventData, "SourceAddress"),
            DataGet(eventData, "SrcAddress"),
            DataGet(eventData, "LocalAddress"));

        var dstIp = FirstNonEmpty(
            DataGet(eventData, "DestinationAddress"),
            DataGet(eventData, "DestAddress"),
            DataGet(eventData, "RemoteAddress"));

        var srcPort = ParseNullableInt(FirstNonEmpty(
            DataGet(eventData, "SourcePort"),
            DataGet(eventData, "SrcPort"),
            DataGet(eventData, "LocalPort")));

        var dstPort = ParseNullableInt(FirstNonEmpty(
            DataGet(eventData, "DestinationPort"),
            DataGet(eventData, "DestPort"),
            DataGet(eventData, "RemotePort")));

        var pid = ParseNullableInt(FirstNonEmpty(
            DataGet(eventData, "ProcessId"),
            DataGet(eventData, "ProcessID"),
            DataGet(eventData, "processId"),
            DataGet(eventData, "processid"),
            record.ProcessId?.ToString() ?? string.Empty));

        var rawApp = NormalizeAppPath(FirstNonEmpty(
            DataGet(eventData, "Application"),
            DataGet(eventData, "ProcessName")));

        // The app identity is resolved from the normalized raw path together with the PID and the
        // full event data.
        var app = AppEventIdentityResolver.Resolve(rawApp, pid, eventData);

        var filter = FirstNonEmpty(
            DataGet(eventData, "FilterName"),
            DataGet(eventData, "RuleName"),
            DataGet(eventData, "FilterRTID"),
            DataGet(eventData, "FilterRunTimeID"));

        var (bytesIn, bytesOut) = ResolveDirectionalBytes(eventData, direction);

        // RecordId stays 0 here; the poller assigns the real ID. Event 5157 becomes BLOCK and 5156
        // becomes ALLOW. A missing TimeCreated is replaced with the current time.
        var ev = new SecurityEventRecord(
            RecordId: 0,
            TimestampUtc: record.TimeCreated?.ToUniversalTime() ?? DateTimeOffset.UtcNow,
            Verdict: record.Id == 5157 ? "BLOCK" : "ALLOW",
            Protocol: protocol,
            SrcIp: srcIp,
            SrcPort: srcPort,
            DstIp: dstIp,
            DstPort: dstPort,
            AppPath: app,
            Pid: pid,
            RuleName: filter,
            Provider: SecurityChannel,
            EventId: record.Id,
            Direction: direction,
            InBytes: bytesIn,
            OutBytes: bytesOut,
            Listed: false);

        return new ParsedSecurityBlock(rawRecordId, ev);
    }

    /// <summary>
    /// Follows the same pattern as the Security poll, but reads event 3008 from the DNS client
    /// channel, with its own DnsPollLimit clamp.
    /// </summary>
    private async Task<(List<DnsQueryRecord> Events, long LastRawRecordId)> PollDnsQueriesAfterAsync(
        long afterRawRecordId,
        int limit,
        CancellationToken cancellationToken)
    {
        var max = Math.Clamp(limit, 1, DnsPollLimit);

        return await Task.Run(() =>
        {
            var query = new EventLogQuery(
                path: DnsClientChannel,
                pathType: PathType.LogName,
                $"*[System[EventID=3008 and EventRecordID>{Math.Max(0L, afterRawRecordId)}]]")
            {
                ReverseDirection = false,
                TolerateQueryErrors = true
            };

            var events = new List<DnsQueryRecord>(Math.Min(max, 1024));
            var lastRawId = afterRawRecordId;

            using var reader = new EventLogReader(query);
            while (events.Count < max)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var record = reader.ReadEvent();
                if (record is null)
                {
                    break;
                }

                // The cursor advances for every record with a positive ID, including records that
                // fail to parse or have no domain, so those records are not read again on the next
                // poll.
                var rawRecordId = record.RecordId ?? 0L;
                if (rawRecordId > 0)
                {
                    lastRawId = Math.Max(lastRawId, rawRecordId);
                }

                var parsed = ParseDnsQueryEvent(record);
                if (!parsed.HasValue || parsed.Value.RawRecordId <= afterRawRecordId)
                {
                    continue;
                }

                // DNS records keep the encoded form of their raw ID rather than an ID from
                // AllocateRecordId.
                events.Add(parsed.Value.Event);
            }

            return (events, lastRawId);
        }, cancellationToken);
    }

    /// <summary>
    /// An empty batch returns the same instance; otherwise a new list is built. Each event is
    /// stamped with a combined listed flag and level, plus separate source and destination flags
    /// and levels.
    /// </summary>
    private List<SecurityEventRecord> StampBlocklistMatches(List<SecurityEventRecord> events)
    {
        if (events.Count == 0)
        {
            return events;
        }

        // Flags events whose source or destination IP is on the blocklist; lookups are
        // memoized per unique IP within the batch.
        var cache = new Dictionary<string, DropManager.DropMatchResult>(StringComparer.OrdinalIgnoreCase);
        DropManager.DropMatchResult ResolveListed(string ip)
        {
            var key = (ip ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                return DropManager.DropMatchResult.NotListed;
            }

            if (cache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var result = _dropManager.MatchIp(key);
            cache[key] = result;
            return result;
        }

        // Combines the two sides' level tags. If only one side is listed, that side's tag is used.
        // If both are listed with equal tags (ignoring case), one tag is kept. If one tag is
        // blank, the other is used; otherwise they are joined, so "L1" and "L2" give "L1,L2".
        static string CombineListedLevels(
            DropManager.DropMatchResult src,
            DropManager.DropMatchResult dst)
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

                return $"{src.LevelTag},{dst.LevelTag}";
            }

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

        var stamped = new List<SecurityEventRecord>(events.Count);
        foreach (var ev in events)
        {
            var srcMatch = ResolveListed(ev.SrcIp);
            var dstMatch = ResolveListed(ev.DstIp);
            var listed = srcMatch.Listed || dstMatch.Listed;
            stamped.Add(ev with
            {
                Listed = listed,
                ListedLevel = listed ? CombineListedLevels(srcMatch, dstMatch) : string.Empty,
                SrcListed = srcMatch.Listed,
                SrcListedLevel = srcMatch.Listed ? (srcMatch.LevelTag ?? string.Empty) : string.Empty,
                DstListed = dstMatch.Listed,
                DstListedLevel = dstMatch.Listed ? (dstMatch.LevelTag ?? string.Empty) : string.Empty
            });
        }

        return stamped;
    }

    /// <summary>
    /// Returns null when the raw ID is not positive, when the XML cannot be parsed, or when no
    /// domain field is found. The app is taken from the first non-empty path field. If that is
    /// empty and the PID is positive, the app is resolved from the PID, and "unknown" is used as a
    /// last resort. Status fields start at "NONE"/"None" until StampContentFilterMatches overwrites
    /// them.
    /// </summary>
    private ParsedDnsQuery? ParseDnsQueryEvent(EventRecord record)
    {
        var rawRecordId = record.RecordId ?? 0L;
        if (rawRecordId <= 0)
        {
            return null;
        }

        Dictionary<string, string> data;
        try
        {
            data = ParseEventData(record.ToXml());
        }
        catch
        {
            return null;
        }

        var domain = NormalizeDomain(FirstNonEmpty(
            DataGet(data, "QueryName"),
            DataGet(data, "Query"),
            DataGet(data, "Name"),
            DataGet(data, "Hostname"),
            DataGet(data, "HostName"),
            DataGet(data, "QNAME"),
            DataGet(data, "QuestionName"),
            DataGet(data, "DomainName")));
        if (string.IsNullOrWhiteSpace(domain))
        {
            return null;
        }

        var pid = ParseNullableInt(FirstNonEmpty(
            DataGet(data, "ProcessId"),
            DataGet(data, "ProcessID"),
            DataGet(data, "Pid"),
            DataGet(data, "PID"),
            record.ProcessId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty));

        var app = NormalizePathForIdentity(NormalizeAppPath(FirstNonEmpty(
            DataGet(data, "ProcessPath"),
            DataGet(data, "Application"),
            DataGet(data, "AppName"),
            DataGet(data, "Image"),
            DataGet(data, "ProcessName"))));

        if (string.IsNullOrWhiteSpace(app) && pid is > 0)
        {
            app = ResolveAppIdentity(pid.Value);
        }

        if (string.IsNullOrWhiteSpace(app))
        {
            app = "unknown";
        }

        var encodedRecordId = EncodeDnsQueryRecordId(rawRecordId);
        var ev = new DnsQueryRecord(
            RecordId: encodedRecordId,
            TimestampUtc: record.TimeCreated?.ToUniversalTime() ?? DateTimeOffset.UtcNow,
            Domain: domain,
            SourceApp: app,
            Pid: pid,
            Status: "NONE",
            RuleListMatch: "None",
            Category: string.Empty);

        return new ParsedDnsQuery(rawRecordId, ev);
    }

    /// <summary>
    /// Keeps a kernel trace session running until cancellation. A normal return restarts it at once
    /// and resets the retry delay to 2s. Each failure waits the current delay and then doubles it,
    /// capped at 30s: 2, 4, 8, 16, 30, 30 and so on.
    /// </summary>
    private async Task RunEtwPumpLoopAsync(CancellationToken cancellationToken)
    {
        var delay = TimeSpan.FromSeconds(2);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                RunEtwPumpOnce(cancellationToken);
                delay = TimeSpan.FromSeconds(2);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ETW pump error: {ex.Message}");
                try
                {
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                var nextDelaySeconds = Math.Min(30, (int)Math.Ceiling(delay.TotalSeconds * 2d));
                delay = TimeSpan.FromSeconds(nextDelaySeconds);
            }
        }
    }

    /// <summary>
    /// The session name combines the prefix, the process ID and an interlocked counter, so a
    /// restarted session does not collide with the name of an earlier one. StopOnDispose stops the
    /// kernel session when this method exits, whether it returns normally or throws.
    /// </summary>
    private void RunEtwPumpOnce(CancellationToken cancellationToken)
    {
        var sessionName = $"{EtwSessionPrefix}-{Environment.ProcessId}-{Interlocked.Increment(ref _etwSessionSeq)}";
        using var session = new TraceEventSession(
            sessionName,
            TraceEventSessionOptions.Create);

        session.StopOnDispose = true;
        session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
        session.Source.Kernel.TcpIpSend += OnKernelTcpSend;
        session.Source.Kernel.TcpIpRecv += OnKernelTcpRecv;
        session.Source.Kernel.UdpIpSend += OnKernelUdpSend;
        session.Source.Kernel.UdpIpRecv += OnKernelUdpRecv;

        Console.WriteLine($"ETW session started: {sessionName}");

        // Cancellation stops Process(), which then returns normally; the loop then sees the
        // cancelled token and exits. Any exception thrown while stopping is ignored.
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                session.Source.StopProcessing();
            }
            catch
            {
            }
        });

        // Blocks the calling thread while kernel TCP and UDP events are dispatched to the handlers
        // registered above.
        session.Source.Process();
        Console.WriteLine($"ETW session stopped: {sessionName}");
    }

    /// <summary>
    /// Maps a kernel TCP send event to an outbound TCP record, using the packet size as the byte
    /// count and the kernel event's timestamp.
    /// </summary>
    private void OnKernelTcpSend(TcpIpSendTraceData data)
    {
        OnKernelNetworkEvent(
            pid: data.ProcessID,
            eventId: (int)data.ID,
            direction: "Out",
            protocol: "TCP",
            srcIp: data.saddr.ToString(),
            srcPort: data.sport,
            dstIp: data.daddr.ToString(),
            dstPort: data.dport,
            bytes: data.size,
            ts: data.TimeStamp);
    }
}
