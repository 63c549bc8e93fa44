/*
 * Declares the private data shapes the monitor uses: raw event fields, value-equal keys that group
 * events into flows, a mutable per-flow byte and last-seen tally, and results for audit-policy
 * checks.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Eventing;
using System.Diagnostics.Tracing;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Security.Principal;
using GarvaTor.Core.Models;
using GarvaTor.Storage;
using Microsoft.Win32;

namespace GarvaTor.Service.Services;

public sealed partial class WfpMonitorHostedService
{
    private sealed partial record AuditPolicyEnsureResult(AuditPolicyEnsureState State, string Message);
    private sealed record AuditSubcategoryState(string Subcategory, bool Enabled, string Detail);

    private readonly record struct RawEtwEvent(
        DateTimeOffset TimestampUtc,
        int EventId,
        string Direction,
        string Protocol,
        string SrcIp,
        int? SrcPort,
        string DstIp,
        int? DstPort,
        int Pid,
        long Bytes);

    /// <summary>
    /// Record-struct value equality makes every field part of the identity, so the same endpoints
    /// seen with a different Pid or EventId, or with a null versus a set port, count as separate
    /// flows.
    /// </summary>
    private readonly record struct FlowKey(
        string AppPath,
        int? Pid,
        string Direction,
        string Protocol,
        string SrcIp,
        int? SrcPort,
        string DstIp,
        int? DstPort,
        int EventId);

    /// <summary>
    /// Unlike FlowKey, ports must have values and there is no Pid or EventId, so flows that differ
    /// only in those fields share one key.
    /// </summary>
    private readonly record struct ShadowedFlowKey(
        string AppKey,
        string Direction,
        string Protocol,
        string SrcIp,
        int SrcPort,
        string DstIp,
        int DstPort);

    private sealed class FlowAggregate
    {
        public FlowAggregate(DateTimeOffset lastSeenUtc)
        {
            LastSeenUtc = lastSeenUtc;
        }

        public DateTimeOffset LastSeenUtc { get; set; }

        /// <summary>
        /// InBytes and OutBytes are separate counters, and both start at zero.
        /// </summary>
        public long InBytes { get; set; }

        public long OutBytes { get; set; }
    }
}
