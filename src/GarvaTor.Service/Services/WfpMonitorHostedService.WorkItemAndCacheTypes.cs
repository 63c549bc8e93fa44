/*
 * Declares small immutable record-struct types for persistence work, expiring cache entries and
 * parsed event records; as record structs, each compares and hashes by its field values.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Channels;
using GarvaTor.Core.Models;

namespace GarvaTor.Service.Services;

public sealed partial class WfpMonitorHostedService
{
    /// <summary>
    /// Each factory fills exactly one list and leaves the other null, so a consumer can tell the
    /// item's kind by which field is set, though the positional constructor still allows both or
    /// neither.
    /// </summary>
    private readonly record struct PersistWorkItem(
        IReadOnlyList<SecurityEventRecord>? SecurityEvents,
        IReadOnlyList<DnsQueryRecord>? DnsEvents)
    {
        public static PersistWorkItem ForSecurityEvents(IReadOnlyList<SecurityEventRecord> events)
            => new(events, null);

        public static PersistWorkItem ForDns(IReadOnlyList<DnsQueryRecord> events)
            => new(null, events);
    }

    private readonly record struct ProcessCacheEntry(
        string Identity,
        DateTimeOffset ExpiresUtc);

    private readonly record struct IndexedEvent(
        int Index,
        SecurityEventRecord Event);

    private readonly record struct ParsedSecurityBlock(
        long RawRecordId,
        SecurityEventRecord Event);

    private readonly record struct ParsedDnsQuery(
        long RawRecordId,
        DnsQueryRecord Event);

    private readonly record struct AuditPolicyChangeInfo(
        long RecordId,
        DateTimeOffset? TimeCreated,
        string Description);

    /// <summary>
    /// Value equality over all five fields makes this usable as a dictionary key; swapping the A
    /// and B endpoints yields a different key.
    /// </summary>
    private readonly record struct FlowOwnerKey(
        string Protocol,
        string IpA,
        int PortA,
        string IpB,
        int PortB);

    private readonly record struct FlowOwnerEntry(
        int Pid,
        DateTimeOffset ExpiresUtc);
}
