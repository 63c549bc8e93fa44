/*
 * Turns kernel TCP/UDP ETW callbacks and generic TraceEvent records into normalized RawEtwEvent
 * values and pushes them onto the _pendingEtwEvents channel. When the channel refuses a write, the
 * event is spilled to _etwOverflowStore, and any failure along that path is counted there as a
 * catastrophic drop. Two lock-guarded TTL caches attribute flows to processes: one maps a
 * direction-independent endpoint tuple to the last real PID, the other maps a PID to its resolved
 * app identity. The rest encodes record ids with a channel prefix, applies a firewall baseline,
 * and checks or repairs the Filtering Platform audit subcategories through auditpol.exe.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
namespace GarvaTor.Service.Services;
public sealed partial class WfpMonitorHostedService
{
    /// <summary>
    /// Reports a kernel TCP receive as an inbound TCP event, passing saddr/sport and daddr/dport
    /// through unchanged as the source and destination fields.
    /// </summary>
    private void OnKernelTcpRecv(TcpIpTraceData data)
    {
        OnKernelNetworkEvent(
            data.ProcessID,
            (int)data.ID,
            "In",
            "TCP",
            data.saddr.ToString(),
            data.sport,
            data.daddr.ToString(),
            data.dport,
            data.size,
            data.TimeStamp);
    }

    /// <summary>
    /// Reports a kernel UDP send as an outbound UDP event, with the same field mapping as the TCP
    /// handler.
    /// </summary>
    private void OnKernelUdpSend(UdpIpTraceData data)
    {
        OnKernelNetworkEvent(
            data.ProcessID,
            (int)data.ID,
            "Out",
            "UDP",
            data.saddr.ToString(),
            data.sport,
            data.daddr.ToString(),
            data.dport,
            data.size,
            data.TimeStamp);
    }

    /// <summary>
    /// Reports a kernel UDP receive as an inbound UDP event; only the direction token differs from
    /// the send handler.
    /// </summary>
    private void OnKernelUdpRecv(UdpIpTraceData data)
    {
        OnKernelNetworkEvent(
            data.ProcessID,
            (int)data.ID,
            "In",
            "UDP",
            data.saddr.ToString(),
            data.sport,
            data.daddr.ToString(),
            data.dport,
            data.size,
            data.TimeStamp);
    }

    /// <summary>
    /// Common sink for the typed kernel handlers, which normalizes their values into a RawEtwEvent
    /// and queues it without ever throwing back into the ETW callback.
    /// </summary>
    private void OnKernelNetworkEvent(
        int pid,
        int eventId,
        string direction,
        string protocol,
        string srcIp,
        int srcPort,
        string dstIp,
        int dstPort,
        int bytes,
        DateTime ts)
    {
        // Any exception, including one raised while spilling to the overflow store, is swallowed
        // and counted as a catastrophic drop so the trace session keeps running.
        try
        {
            // A negative PID becomes 0, a non-positive port becomes null and a negative size
            // becomes 0, so downstream code never sees negative values.
            pid = Math.Max(0, pid);
            int? localPort = srcPort > 0 ? srcPort : null;
            int? remotePort = dstPort > 0 ? dstPort : null;
            long safeBytes = Math.Max(0, bytes);
            // Local and Unspecified kinds both go through ToUniversalTime, which treats
            // Unspecified as local time. For example, 10:00 Local on a UTC+2 machine becomes 08:00
            // +00:00.
            var timestampUtc = ts.Kind == DateTimeKind.Utc
                ? new DateTimeOffset(ts, TimeSpan.Zero)
                : new DateTimeOffset(ts.ToUniversalTime(), TimeSpan.Zero);
            var raw = new RawEtwEvent(
                timestampUtc,
                eventId,
                direction,
                protocol,
                srcIp,
                localPort,
                dstIp,
                remotePort,
                pid,
                safeBytes);
            // TryWrite returns false when the channel cannot take the item right now; the event
            // then goes to the overflow spill instead of being lost.
            if (!_pendingEtwEvents.Writer.TryWrite(raw))
            {
                HandleEtwOverflow(raw);
            }
        }
        catch
        {
            _etwOverflowStore.MarkCatastrophicDrop();
        }
    }

    /// <summary>
    /// Entry point for generic TraceEvent callbacks. Events that TryParseEtwEvent rejects are
    /// ignored without being counted as drops.
    /// </summary>
    private void OnEtwEvent(TraceEvent traceEvent)
    {
        try
        {
            // A rejected event is one whose direction or protocol could not be resolved.
            if (!TryParseEtwEvent(traceEvent, out var parsed))
            {
                return;
            }

            // Uses the same enqueue-or-spill path as the kernel handlers.
            if (!_pendingEtwEvents.Writer.TryWrite(parsed))
            {
                HandleEtwOverflow(parsed);
            }
        }
        catch
        {
            _etwOverflowStore.MarkCatastrophicDrop();
        }
    }

    /// <summary>
    /// Builds a RawEtwEvent from a generic trace event by reading payload fields under several
    /// alternative names, and fails only when direction or protocol cannot be resolved.
    /// </summary>
    private static bool TryParseEtwEvent(TraceEvent traceEvent, out RawEtwEvent parsed)
    {
        parsed = default;

        var opcode = Convert.ToInt32(traceEvent.Opcode);
        // If the header ID does not parse to a positive number, the opcode stands in as the event
        // id for the resolvers and the stored record.
        var eventId = ParseEventId(traceEvent.ID);
        if (eventId <= 0)
        {
            eventId = opcode;
        }

        var direction = ResolveDirection(opcode, eventId, traceEvent.EventName);
        var protocol = ResolveProtocol(opcode, eventId, traceEvent.EventName);
        if (string.IsNullOrWhiteSpace(direction) || string.IsNullOrWhiteSpace(protocol))
        {
            return false;
        }

        // A PID in the payload is preferred over the header ProcessID. The header value is used
        // only when no positive payload PID exists, and it is clamped to at least 0.
        var pid = ParsePositiveInt(GetPayload(traceEvent, "PID", "pid", "ProcessId", "processid"));
        if (pid <= 0)
        {
            pid = Math.Max(0, traceEvent.ProcessID);
        }

        var bytes = ParseNonNegativeLongObject(GetPayload(traceEvent, "size", "Size", "Bytes", "ByteCount", "PayloadLength"));
        var srcIp = ParseIp(GetPayload(traceEvent, "saddr", "SAddr", "srcaddr", "SourceAddress"));
        var dstIp = ParseIp(GetPayload(traceEvent, "daddr", "DAddr", "dstaddr", "DestinationAddress"));
        var srcPort = ParseNullablePort(GetPayload(traceEvent, "sport", "SPort", "srcport", "SourcePort"));
        var dstPort = ParseNullablePort(GetPayload(traceEvent, "dport", "DPort", "dstport", "DestinationPort"));

        // Converts the timestamp to UTC with the same rule as the kernel path, so records from
        // both paths compare consistently.
        var timestampUtc = traceEvent.TimeStamp.Kind == DateTimeKind.Utc
            ? new DateTimeOffset(traceEvent.TimeStamp, TimeSpan.Zero)
            : new DateTimeOffset(traceEvent.TimeStamp.ToUniversalTime(), TimeSpan.Zero);

        parsed = new RawEtwEvent(
            timestampUtc,
            eventId,
            direction,
            protocol,
            srcIp,
            srcPort,
            dstIp,
            dstPort,
            pid,
            bytes);
        return true;
    }

    /// <summary>
    /// Returns the value of the first payload field, in the event's own field order, whose name
    /// matches any candidate case-insensitively. Returns null if nothing matches.
    /// </summary>
    private static object? GetPayload(TraceEvent traceEvent, params string[] candidateNames)
    {
        var names = traceEvent.PayloadNames;
        for (var index = 0; index < names.Length; index++)
        {
            foreach (var candidate in candidateNames)
            {
                if (!string.Equals(names[index], candidate, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    // If reading the matched field throws, null is returned at once; later fields
                    // that might also match are not tried.
                    return traceEvent.PayloadValue(index);
                }
                catch
                {
                    return null;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Chooses the PID to attribute an event to. A real PID (not 0 and not the System PID 4) is
    /// returned and recorded for its flow. A PID of 0 or 4 is replaced by the cached owner of the
    /// same flow, if there is one.
    /// </summary>
    private int ResolveEffectivePid(RawEtwEvent ev)
    {
        var now = DateTimeOffset.UtcNow;
        var flowKey = TryBuildFlowOwnerKey(ev.Protocol, ev.SrcIp, ev.SrcPort, ev.DstIp, ev.DstPort);

        if (ev.Pid > 0 && ev.Pid != 4)
        {
            if (flowKey.HasValue)
            {
                var key = flowKey.Value;
                lock (_flowOwnerSync)
                {
                    // Each sighting overwrites the entry and pushes its expiry to now plus
                    // _flowOwnerCacheTtl.
                    _flowOwnerCache[key] = new FlowOwnerEntry(ev.Pid, now + _flowOwnerCacheTtl);
                    CleanupFlowOwnerCacheNoLock(now);
                }
            }

            return ev.Pid;
        }

        if (flowKey.HasValue)
        {
            var key = flowKey.Value;
            lock (_flowOwnerSync)
            {
                // Entries that have expired but not yet been swept are ignored here, so lookups
                // never depend on the cleanup having run.
                if (_flowOwnerCache.TryGetValue(key, out var cached)
                    && cached.ExpiresUtc > now
                    && cached.Pid > 0)
                {
                    return cached.Pid;
                }

                CleanupFlowOwnerCacheNoLock(now);
            }
        }

        // With no usable key or no live cache entry, the original 0 or 4 is returned unchanged.
        return ev.Pid;
    }

    /// <summary>
    /// Removes expired flow-owner entries, but only when 30 seconds have passed since the last
    /// sweep and the cache holds at least PersistQueueCapacity entries. Callers must already hold
    /// _flowOwnerSync.
    /// </summary>
    private void CleanupFlowOwnerCacheNoLock(DateTimeOffset now)
    {
        if (now - _lastFlowOwnerCleanupUtc < TimeSpan.FromSeconds(30) || _flowOwnerCache.Count < PersistQueueCapacity)
        {
            return;
        }

        // Collects the expired keys into a list before removing any, so the cache is not modified
        // while it is being enumerated.
        var expired = _flowOwnerCache
            .Where(x => x.Value.ExpiresUtc <= now)
            .Select(x => x.Key)
            .ToList();

        foreach (var key in expired)
        {
            _flowOwnerCache.Remove(key);
        }

        _lastFlowOwnerCleanupUtc = now;
    }

    /// <summary>
    /// Builds a key that is the same for both directions of a flow. It returns null unless the
    /// protocol is non-blank, both ports are positive and both addresses are non-empty.
    /// </summary>
    private static FlowOwnerKey? TryBuildFlowOwnerKey(
        string? protocol,
        string? srcIp,
        int? srcPort,
        string? dstIp,
        int? dstPort)
    {
        var proto = (protocol ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(proto)
            || srcPort is null or <= 0
            || dstPort is null or <= 0)
        {
            return null;
        }

        var srcNormalized = NormalizeIpForKey(srcIp);
        var dstNormalized = NormalizeIpForKey(dstIp);
        if (string.IsNullOrWhiteSpace(srcNormalized) || string.IsNullOrWhiteSpace(dstNormalized))
        {
            return null;
        }

        var ipA = srcNormalized;
        var portA = srcPort.Value;
        var ipB = dstNormalized;
        var portB = dstPort.Value;
        if (string.CompareOrdinal(ipA, ipB) > 0
            || (string.Equals(ipA, ipB, StringComparison.Ordinal) && portA > portB))
        {
            (ipA, ipB) = (ipB, ipA);
            (portA, portB) = (portB, portA);
        }

        return new FlowOwnerKey(proto, ipA, portA, ipB, portB);
    }

    /// <summary>
    /// Reduces an address to IPAddress's canonical text, so that "2001:0db8::0001" and
    /// "2001:db8::1" give equal keys. Text that does not parse is kept as trimmed text, and null or
    /// blank input gives an empty string.
    /// </summary>
    private static string NormalizeIpForKey(string? ipText)
    {
        var text = (ipText ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        return IPAddress.TryParse(text, out var parsed)
            ? parsed.ToString()
            : text;
    }

    /// <summary>
    /// Maps any token starting with "in" or "out", ignoring case, to "In" or "Out"; for example
    /// "Inbound" becomes "In". Any other value gives an empty string.
    /// </summary>
    private static string NormalizeDirectionToken(string? direction)
    {
        var normalized = (direction ?? string.Empty).Trim();
        if (normalized.StartsWith("in", StringComparison.OrdinalIgnoreCase))
        {
            return "In";
        }

        if (normalized.StartsWith("out", StringComparison.OrdinalIgnoreCase))
        {
            return "Out";
        }

        return string.Empty;
    }

    /// <summary>
    /// Guesses which side opened the flow from its port numbers and falls back to the given
    /// direction when the ports are missing or inconclusive.
    /// </summary>
    private static string InferInitiatorDirection(SecurityEventRecord ev, string fallbackDirection)
    {
        // Prefer internal endpoint ownership to classify the side that likely initiated the flow.
        var localPort = string.Equals(fallbackDirection, "In", StringComparison.OrdinalIgnoreCase)
            ? (ev.DstPort ?? 0)
            : (ev.SrcPort ?? 0);
        // With fallback "In", the destination is taken as the local side. Example: SrcPort 443 and
        // DstPort 51000 give local 51000 (ephemeral) and remote 443, so the result is "Out".
        var remotePort = string.Equals(fallbackDirection, "In", StringComparison.OrdinalIgnoreCase)
            ? (ev.SrcPort ?? 0)
            : (ev.DstPort ?? 0);

        // If both ports are ephemeral, neither is, or either one is missing (0), the fallback
        // direction is kept.
        if (localPort > 0 && remotePort > 0)
        {
            var localEphemeral = IsLikelyEphemeralPort(localPort);
            var remoteEphemeral = IsLikelyEphemeralPort(remotePort);

            // Typical client app: ephemeral local port connecting to stable remote service port.
            if (localEphemeral && !remoteEphemeral)
            {
                return "Out";
            }

            // Typical inbound service accepted from an ephemeral remote client port.
            if (!localEphemeral && remoteEphemeral)
            {
                return "In";
            }
        }

        return fallbackDirection;
    }

    /// <summary>
    /// The range is inclusive at both ends: 49152 through 65535.
    /// </summary>
    private static bool IsLikelyEphemeralPort(int port)
    {
        // Microsoft dynamic/private range commonly used by Windows/.NET clients.
        return port >= 49152 && port <= 65535;
    }

    /// <summary>
    /// Builds a per-app flow key. Unlike the owner key, it includes the normalized app path, keeps
    /// ports of 0 and accepts one missing address. It returns null only when both addresses are
    /// empty.
    /// </summary>
    private static FlowStateKey? TryBuildFlowStateKey(SecurityEventRecord ev)
    {
        var protocol = (ev.Protocol ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(protocol))
        {
            // A blank protocol becomes "UNKNOWN" instead of rejecting the key, so events without a
            // protocol still pair with each other.
            protocol = "UNKNOWN";
        }

        var appId = AppIdentity.NormalizeForKey(ev.AppPath);
        var srcIp = NormalizeIpForKey(ev.SrcIp);
        var dstIp = NormalizeIpForKey(ev.DstIp);

        // Need at least one endpoint to form a stable flow-state key.
        if (string.IsNullOrWhiteSpace(srcIp) && string.IsNullOrWhiteSpace(dstIp))
        {
            return null;
        }

        var srcPort = ev.SrcPort ?? 0;
        var dstPort = ev.DstPort ?? 0;

        // Canonicalize endpoint order to pair inbound/outbound for the same session.
        if (string.CompareOrdinal(srcIp, dstIp) > 0
            || (string.Equals(srcIp, dstIp, StringComparison.Ordinal) && srcPort > dstPort))
        {
            (srcIp, dstIp) = (dstIp, srcIp);
            (srcPort, dstPort) = (dstPort, srcPort);
        }

        return new FlowStateKey(appId, protocol, srcIp, srcPort, dstIp, dstPort);
    }

    /// <summary>
    /// Follows the same sweep rule as the flow-owner cache (30 seconds and at least
    /// PersistQueueCapacity entries) but over _flowStateCache. Callers must already hold that
    /// cache's lock.
    /// </summary>
    private void CleanupFlowStateCacheNoLock(DateTimeOffset now)
    {
        if (now - _lastFlowStateCleanupUtc < TimeSpan.FromSeconds(30) || _flowStateCache.Count < PersistQueueCapacity)
        {
            return;
        }

        var expired = _flowStateCache
            .Where(x => x.Value.ExpiresUtc <= now)
            .Select(x => x.Key)
            .ToList();

        foreach (var key in expired)
        {
            _flowStateCache.Remove(key);
        }

        _lastFlowStateCleanupUtc = now;
    }

    /// <summary>
    /// Maps a PID to an app identity string. It returns empty for PIDs of 0 or less and "system"
    /// for PID 4, and caches neither. Other PIDs are read from the process cache or resolved from
    /// the live process.
    /// </summary>
    private string ResolveAppIdentity(int pid)
    {
        if (pid <= 0)
        {
            return string.Empty;
        }

        if (pid == 4)
        {
            return "system";
        }

        var now = DateTimeOffset.UtcNow;
        // The lock covers only the lookup. Resolving the process happens outside it, so two
        // threads can resolve the same PID at once; the later write wins.
        lock (_processCacheSync)
        {
            if (_processCache.TryGetValue(pid, out var cached) && cached.ExpiresUtc > now)
            {
                return cached.Identity;
            }
        }

        string identity;
        try
        {
            // GetProcessById throws when no process has that id, for example when the process has
            // already exited. The outer catch turns that into an empty identity.
            using var process = Process.GetProcessById(pid);
            var imagePath = string.Empty;
            try
            {
                imagePath = process.MainModule?.FileName ?? string.Empty;
            }
            catch
            {
                // Some system/protected processes deny module enumeration.
            }

            // When the image path cannot be read, the process name with ".exe" appended stands in;
            // for example "svchost" becomes "svchost.exe".
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                var processName = process.ProcessName ?? string.Empty;
                imagePath = string.IsNullOrWhiteSpace(processName)
                    ? string.Empty
                    : processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? processName
                        : processName + ".exe";
            }

            imagePath = NormalizePathForIdentity(imagePath);
            identity = AppEventIdentityResolver.Resolve(imagePath, pid, null);
        }
        catch
        {
            identity = string.Empty;
        }

        // Empty results are not cached, so a PID that fails to resolve is queried again on every
        // call.
        if (string.IsNullOrWhiteSpace(identity))
        {
            return string.Empty;
        }

        lock (_processCacheSync)
        {
            _processCache[pid] = new ProcessCacheEntry(identity, now + _processCacheTtl);
            CleanupProcessCacheNoLock(now);
        }

        return identity;
    }

    /// <summary>
    /// Same sweep rule as the other caches, except the minimum interval is _processCacheTtl instead
    /// of 30 seconds.
    /// </summary>
    private void CleanupProcessCacheNoLock(DateTimeOffset now)
    {
        if (now - _lastProcessCacheCleanupUtc < _processCacheTtl || _processCache.Count < PersistQueueCapacity)
        {
            return;
        }

        var expired = _processCache
            .Where(x => x.Value.ExpiresUtc <= now)
            .Select(x => x.Key)
            .ToList();

        foreach (var key in expired)
        {
            _processCache.Remove(key);
        }

        _lastProcessCacheCleanupUtc = now;
    }

    /// <summary>
    /// Logs catastrophic drops at most once every 10 seconds. The check time advances even when
    /// there was nothing to log.
    /// </summary>
    private void LogDroppedIfNeeded(DateTimeOffset now)
    {
        if (now - _lastDropLogUtc < TimeSpan.FromSeconds(10))
        {
            return;
        }

        // Takes the drop delta reported by the overflow store and prints it only when it is
        // positive.
        var droppedRaw = _etwOverflowStore.TakeCatastrophicDropLogDelta();

        if (droppedRaw > 0)
        {
            Console.WriteLine($"ETW queue overflow warning: irrecoverably dropped {droppedRaw} events.");
        }

        _lastDropLogUtc = now;
    }

    /// <summary>
    /// Copies every field of the event into an overflow record for the spill store. If the append
    /// is refused, the event counts as a catastrophic drop.
    /// </summary>
    private void HandleEtwOverflow(RawEtwEvent ev)
    {
        var overflow = new EtwOverflowEventRecord(
            ev.TimestampUtc,
            ev.EventId,
            ev.Direction,
            ev.Protocol,
            ev.SrcIp,
            ev.SrcPort,
            ev.DstIp,
            ev.DstPort,
            ev.Pid,
            ev.Bytes);

        if (!_etwOverflowStore.TryAppend(overflow, out _))
        {
            _etwOverflowStore.MarkCatastrophicDrop();
        }
    }

    /// <summary>
    /// Sets two critical alerts from a single snapshot of the overflow store. Each alert's active
    /// flag follows the snapshot, so it clears by itself once the condition ends, and its details
    /// are empty while inactive.
    /// </summary>
    private void UpdateEtwOverflowHealth()
    {
        var snapshot = _etwOverflowStore.GetSnapshot();
        _criticalAlertStore.SetActive(
            id: "etw-overflow-backlog",
            action: "ETW Overflow Backlog",
            details: snapshot.HasPendingOverflow
                ? $"ETW overflow backlog is active. Spill file={snapshot.OverflowPath}"
                : string.Empty,
            active: snapshot.HasPendingOverflow);

        _criticalAlertStore.SetActive(
            id: "etw-overflow-catastrophic-drop",
            action: "ETW Event Loss",
            details: snapshot.CatastrophicDropCount > 0
                ? $"ETW overflow spill failed and {snapshot.CatastrophicDropCount} event(s) were lost."
                : string.Empty,
            active: snapshot.CatastrophicDropCount > 0);
    }

    /// <summary>
    /// Issues the next ETW record id. The raw counter is always kept below ChannelRecordStride so
    /// that the channel prefix stays decodable.
    /// </summary>
    private long AllocateRecordId()
    {
        var raw = System.Threading.Interlocked.Increment(ref _nextRawRecordId);
        // Example: with the counter at ChannelRecordStride - 1, the next increment reaches the
        // stride, so the counter is reset to 1 and the encoded id is 5 * stride + 1.
        if (raw >= ChannelRecordStride)
        {
            System.Threading.Interlocked.Exchange(ref _nextRawRecordId, 1);
            raw = 1;
        }

        return EncodeRecordId(raw);
    }

    /// <summary>
    /// Recovers the raw counter from a stored id so numbering can resume where it stopped. It
    /// returns 0 for non-positive ids, ids below the stride (no prefix) and any prefix other than
    /// 5.
    /// </summary>
    private static long ResolveStartRawRecordId(long storedRecordId)
    {
        if (storedRecordId <= 0)
        {
            return 0;
        }

        // Lightweight ETW channel-prefixed encoding.
        if (storedRecordId < ChannelRecordStride)
        {
            return 0;
        }

        // Example: a stored id of 5 * stride + 42 gives 42, while 6 * stride + 10 (a DNS-query id)
        // gives 0.
        var channel = storedRecordId / ChannelRecordStride;
        if (channel != 5)
        {
            return 0;
        }

        return storedRecordId % ChannelRecordStride;
    }

    private static long EncodeRecordId(long rawRecordId)
    {
        if (rawRecordId <= 0)
        {
            return 0;
        }

        // Prefix 5 marks ETW records. A non-positive raw id encodes to 0, and checked arithmetic
        // throws OverflowException instead of wrapping.
        return checked((5 * ChannelRecordStride) + rawRecordId);
    }

    private static long EncodeDnsQueryRecordId(long rawRecordId)
    {
        if (rawRecordId <= 0)
        {
            return 0;
        }

        // Same scheme as EncodeRecordId but with prefix 6, which keeps DNS-query ids in their own
        // range.
        return checked((6 * ChannelRecordStride) + rawRecordId);
    }

    /// <summary>
    /// Applies the baseline in a fixed order: enable profiles, enable our rules, re-query our
    /// rules, then set the default outbound policy. A failed step is logged and the remaining steps
    /// still run.
    /// </summary>
    private async Task EnsureStrictFirewallBaselineAsync(CancellationToken cancellationToken)
    {
        try
        {
            var profilesResult = await _firewallAdapter.SetProfilesEnabledAsync(true, cancellationToken);
            if (!profilesResult.Success)
            {
                Console.WriteLine("Strict baseline warning (profiles): " + profilesResult.Message);
            }

            var ourRulesResult = await _firewallAdapter.EnableOurRulesAsync(true, cancellationToken);
            if (!ourRulesResult.Success)
            {
                Console.WriteLine("Strict baseline warning (our rules): " + ourRulesResult.Message);
            }

            var ourRules = await _firewallAdapter.QueryOurRulesAsync(cancellationToken, false);
            // The outbound call receives whether any of the rules just queried is enabled, so this
            // query must come after the enable step.
            var hasEnabledOurRules = ourRules.Any(x => x.Enabled);

            var outboundResult = await _firewallAdapter.SetDefaultOutboundAsync(hasEnabledOurRules, cancellationToken);
            if (!outboundResult.Success)
            {
                Console.WriteLine("Strict baseline warning (outbound): " + outboundResult.Message);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Strict baseline error: " + ex.Message);
        }
    }

    /// <summary>
    /// Enables both Filtering Platform subcategories one after the other without checking their
    /// current state first.
    /// </summary>
    private static async Task EnsureSecurityAuditPolicyAsync(CancellationToken cancellationToken)
    {
        await EnsureAuditSubcategoryEnabledAsync("Filtering Platform Connection", cancellationToken);
        await EnsureAuditSubcategoryEnabledAsync("Filtering Platform Packet Drop", cancellationToken);
    }

    /// <summary>
    /// Checks the two subcategories, re-enables only the disabled ones, then checks again. The
    /// result is Healthy if nothing needed fixing, Repaired if everything is enabled afterwards,
    /// and Failed otherwise.
    /// </summary>
    private static async Task<AuditPolicyEnsureResult> EnsureSecurityAuditPolicyHealthyAsync(CancellationToken cancellationToken)
    {
        var before = new List<AuditSubcategoryState>(2)
        {
            await QueryAuditSubcategoryStateAsync("Filtering Platform Connection", cancellationToken),
            await QueryAuditSubcategoryStateAsync("Filtering Platform Packet Drop", cancellationToken)
        };
        var unhealthyBefore = before.Where(x => !x.Enabled).ToList();
        if (unhealthyBefore.Count == 0)
        {
            return new AuditPolicyEnsureResult(AuditPolicyEnsureState.Healthy, "Audit subcategories healthy.");
        }

        foreach (var state in unhealthyBefore)
        {
            await EnsureAuditSubcategoryEnabledAsync(state.Subcategory, cancellationToken);
        }

        var after = new List<AuditSubcategoryState>(2)
        {
            await QueryAuditSubcategoryStateAsync("Filtering Platform Connection", cancellationToken),
            await QueryAuditSubcategoryStateAsync("Filtering Platform Packet Drop", cancellationToken)
        };
        var unhealthyAfter = after.Where(x => !x.Enabled).ToList();
        if (unhealthyAfter.Count == 0)
        {
            // The Repaired message reports the details gathered before the repair, which record
            // why each subcategory had been disabled.
            var repairedDetails = string.Join(" | ", unhealthyBefore.Select(x => x.Subcategory + ": " + x.Detail)
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            return new AuditPolicyEnsureResult(
                AuditPolicyEnsureState.Repaired,
                string.IsNullOrWhiteSpace(repairedDetails)
                    ? "Audit subcategories were re-enabled."
                    : repairedDetails);
        }

        var failedDetails = string.Join(" | ", unhealthyAfter.Select(x => x.Subcategory + ": " + x.Detail)
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        return new AuditPolicyEnsureResult(
            AuditPolicyEnsureState.Failed,
            string.IsNullOrWhiteSpace(failedDetails)
                ? "Audit subcategories remain disabled."
                : failedDetails);
    }

    /// <summary>
    /// Runs auditpol.exe /get for a single subcategory and turns every failure other than
    /// cancellation into a disabled state carrying a detail message.
    /// </summary>
    private static async Task<AuditSubcategoryState> QueryAuditSubcategoryStateAsync(
        string subcategory,
        CancellationToken cancellationToken)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "auditpol.exe",
                    Arguments = "/get /subcategory:\"" + subcategory + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            if (!process.Start())
            {
                return new AuditSubcategoryState(subcategory, false, "auditpol start failed");
            }

            // The process exit is awaited first, and then both output streams are read in full.
            await process.WaitForExitAsync(cancellationToken);
            var stdout = await process.StandardOutput.ReadToEndAsync();
            var stderr = await process.StandardError.ReadToEndAsync();

            // A non-zero exit code yields a disabled state whose detail is stderr, or stdout when
            // stderr is blank.
            if (process.ExitCode != 0)
            {
                var message = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                return new AuditSubcategoryState(subcategory, false, $"auditpol exit {process.ExitCode}: {message.Trim()}");
            }

            if (TryParseAuditSubcategoryEnabled(stdout, subcategory, out var enabled, out var parsedDetail))
            {
                return new AuditSubcategoryState(subcategory, enabled, parsedDetail);
            }

            // Output that parses but does not mention the subcategory also counts as disabled,
            // with the raw output as the detail.
            var unparsedDetail = string.IsNullOrWhiteSpace(stdout) ? "unparseable output" : stdout.Trim();
            return new AuditSubcategoryState(subcategory, false, unparsedDetail);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new AuditSubcategoryState(subcategory, false, ex.Message);
        }
    }

    /// <summary>
    /// Reads the setting from the first output line that mentions the subcategory. It returns false
    /// only for blank input or when no line names the subcategory.
    /// </summary>
    private static bool TryParseAuditSubcategoryEnabled(
        string output,
        string subcategory,
        out bool enabled,
        out string detail)
    {
        enabled = false;
        detail = string.Empty;
        if (string.IsNullOrWhiteSpace(output) || string.IsNullOrWhiteSpace(subcategory))
        {
            return false;
        }

        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            if (line.IndexOf(subcategory, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            var trimmed = line.Trim();
            var settingStart = trimmed.IndexOf(subcategory, StringComparison.OrdinalIgnoreCase);
            // The setting is taken as the text after the subcategory name. If nothing follows the
            // name, the whole line becomes the detail.
            var remainder = settingStart >= 0
                ? trimmed[(settingStart + subcategory.Length)..].Trim()
                : string.Empty;
            detail = string.IsNullOrWhiteSpace(remainder) ? trimmed : remainder;

            var normalized = detail.ToLowerInvariant();
            // Only a setting naming both success and failure, such as "Success and Failure",
            // counts as enabled. "Success" alone is parsed but reported as disabled.
            if (normalized.Contains("success", StringComparison.Ordinal)
                && normalized.Contains("failure", StringComparison.Ordinal))
            {
                enabled = true;
                return true;
            }

            if (normalized.Contains("no auditing", StringComparison.Ordinal))
            {
                enabled = false;
                return true;
            }

            // Any other setting text is still treated as parsed, with enabled left false.
            enabled = false;
            return true;
        }

        return false;
    }
}
