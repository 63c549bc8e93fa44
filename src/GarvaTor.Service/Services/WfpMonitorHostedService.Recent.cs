using GarvaTor.Core.Models;

namespace GarvaTor.Service.Services;

public sealed partial class WfpMonitorHostedService
{
    private readonly object _recentSync = new();
    private readonly Queue<SecurityEventRecord> _recentUsageEvents = new();
    private readonly Queue<SecurityEventRecord> _recentTransientEvents = new();

    /// <summary>
    /// The recent-usage events of one read, each stamped against the blocklist as it stands now;
    /// DropMatchCache memoizes the lookups of that one stamping.
    /// </summary>
    internal sealed class GlobalUsageSnapshot
    {
        public List<SecurityEventRecord> Events { get; } = [];

        public Dictionary<string, DropManager.DropMatchResult> DropMatchCache { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Spill-file backlog and event loss of the kernel event path, for the service health.
    /// </summary>
    public EtwIngestSnapshot GetEtwIngestSnapshot()
    {
        var snapshot = _etwOverflowStore.GetSnapshot();
        return new EtwIngestSnapshot(
            Degraded: snapshot.HasPendingOverflow || snapshot.CatastrophicDropCount > 0,
            SpooledEventCount: snapshot.SpooledEventCount,
            CatastrophicDropCount: snapshot.CatastrophicDropCount,
            LastOverflowUtc: snapshot.LastOverflowUtc,
            OverflowPath: snapshot.OverflowPath,
            HasPendingOverflow: snapshot.HasPendingOverflow);
    }

    /// <summary>
    /// Events of the last RecentTransientBufferTtl between the two times, oldest first, whether
    /// or not they went to permanent storage.
    /// </summary>
    internal IReadOnlyList<SecurityEventRecord> GetRecentTransientEvents(DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        lock (_recentSync)
        {
            PruneRecentNoLock(DateTimeOffset.UtcNow);
            return _recentTransientEvents.Where(x => x.TimestampUtc >= fromUtc && x.TimestampUtc <= toUtc).ToList();
        }
    }

    /// <summary>
    /// The byte-carrying events of the last RecentUsageBufferTtl, for the open-connection usage.
    /// </summary>
    internal GlobalUsageSnapshot GetGlobalUsageSnapshot()
    {
        List<SecurityEventRecord> events;
        lock (_recentSync)
        {
            PruneRecentNoLock(DateTimeOffset.UtcNow);
            events = _recentUsageEvents.ToList();
        }

        var snapshot = new GlobalUsageSnapshot();
        foreach (var ev in events)
        {
            var src = GetCachedDropMatch(ev.SrcIp, snapshot);
            var dst = GetCachedDropMatch(ev.DstIp, snapshot);
            snapshot.Events.Add(ev with
            {
                Listed = src.Listed || dst.Listed,
                ListedLevel = CombinePairLevelTags(src, dst),
                SrcListed = src.Listed,
                SrcListedLevel = src.Listed ? src.LevelTag : string.Empty,
                DstListed = dst.Listed,
                DstListedLevel = dst.Listed ? dst.LevelTag : string.Empty
            });
        }

        return snapshot;
    }

    private void TrackRecentEvents(IReadOnlyList<SecurityEventRecord> events, DateTimeOffset nowUtc)
    {
        lock (_recentSync)
        {
            foreach (var ev in events)
            {
                if (ShouldTrackRecentUsageEvent(ev))
                {
                    _recentUsageEvents.Enqueue(ev);
                }

                if (ShouldTrackRecentTransientEvent(ev))
                {
                    _recentTransientEvents.Enqueue(ev);
                }
            }

            PruneRecentNoLock(nowUtc);
        }
    }

    /// <summary>
    /// Events join the buffers in pass order, so the oldest sit at the front and pruning stops at
    /// the first one still inside its TTL.
    /// </summary>
    private void PruneRecentNoLock(DateTimeOffset nowUtc)
    {
        while (_recentUsageEvents.TryPeek(out var oldest) && oldest.TimestampUtc < nowUtc - RecentUsageBufferTtl)
        {
            _recentUsageEvents.Dequeue();
        }

        while (_recentTransientEvents.TryPeek(out var oldest) && oldest.TimestampUtc < nowUtc - RecentTransientBufferTtl)
        {
            _recentTransientEvents.Dequeue();
        }
    }
}
