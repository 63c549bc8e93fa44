/*
 * Keeps security event records and per-app bandwidth buckets in memory, with every read and write
 * taken under the single lock _sync and each method returning an already completed task. Inserted
 * events are deduplicated by record id through _eventRecordIds, while _lastRecordId holds the
 * highest id seen and only ever moves upward. Loopback traffic can be subtracted from
 * _appBandwidthBuckets in one-minute buckets keyed by app key and bucket start, tracked by a
 * record id watermark. Queries page through events by record id in either direction within a time
 * window.
 */
using GarvaTor.Core.Models;

namespace GarvaTor.Storage.Repositories;

/// <summary>
/// In-memory implementation of <see cref="IEventRepository"/>.
/// </summary>
public sealed partial class InMemoryEventRepository : IEventRepository
{
    private long _lastRecordId;
    /// <summary>
    /// Highest record id whose loopback bandwidth has already been subtracted, so each strip call
    /// only looks at events above it and does not subtract the same events twice.
    /// </summary>
    private long _loopbackBandwidthScrubbedThroughRecordId;

    public Task<long> CountAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            return Task.FromResult((long)_events.Count);
        }
    }

    public Task<long> GetLastRecordIdAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            return Task.FromResult(_lastRecordId);
        }
    }

    public Task SetLastRecordIdAsync(long recordId, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // Math.Max keeps the value from going backwards, so with a stored 50, setting 40
            // leaves 50.
            _lastRecordId = Math.Max(_lastRecordId, recordId);
        }

        return Task.CompletedTask;
    }

    public Task<int> InsertEventsAsync(
        IReadOnlyList<SecurityEventRecord> events,
        CancellationToken cancellationToken)
    {
        if (events.Count == 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            // Append only record ids we have not stored yet.
            foreach (var record in events.OrderBy(e => e.RecordId))
            {
                // Add returns false for an id already in the set, including a repeat inside the
                // same batch, so that record is skipped.
                if (!_eventRecordIds.Add(record.RecordId))
                {
                    continue;
                }

                _events.Add(record);
                if (record.RecordId > _lastRecordId)
                {
                    _lastRecordId = record.RecordId;
                }
            }

            // Keep memory bounded.
            if (_events.Count > 100_000)
            {
                // Drops the overflow from the front of the list, for example 100,050 events lose
                // the first 50, and the id set is rebuilt so it matches the list again and trimmed
                // ids can be inserted later.
                _events.RemoveRange(0, _events.Count - 100_000);
                RebuildEventRecordIdsLocked();
            }
        }

        return Task.FromResult(events.Count);
    }

    public Task InsertAppBandwidthUsageAsync(
        IReadOnlyList<SecurityEventRecord> events,
        CancellationToken cancellationToken)
    {
        if (events.Count == 0)
        {
            return Task.CompletedTask;
        }

        lock (_sync)
        {
            foreach (var record in events)
            {
                AccumulateAppBandwidthUsageLocked(record);
            }
        }

        return Task.CompletedTask;
    }

    public Task<int> StripLoopbackBandwidthUsageUpToRecordIdAsync(
        long upToRecordId,
        CancellationToken cancellationToken)
    {
        // A zero or negative bound means nothing to strip and returns 0 without taking the lock.
        var safeUpToRecordId = Math.Max(0, upToRecordId);
        if (safeUpToRecordId <= 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            var scrubbedThroughRecordId = Math.Max(0, _loopbackBandwidthScrubbedThroughRecordId);
            // Bounds at or below the watermark were already handled, so the call does no work.
            if (safeUpToRecordId <= scrubbedThroughRecordId)
            {
                return Task.FromResult(0);
            }

            // Only loopback events with ids in the range above the watermark up to the bound are
            // summed per app key and minute bucket.
            var loopbackContribs = _events
                .Where(e => e.RecordId > scrubbedThroughRecordId && e.RecordId <= safeUpToRecordId)
                .Where(IsLoopbackTraffic)
                .Select(e =>
                {
                    var (inBytes, outBytes) = ResolvePersistedBandwidthUsage(e);
                    var storedPath = AppIdentity.NormalizeForStorage(e.AppPath);
                    var appKey = AppIdentity.NormalizeForKey(storedPath);
                    // Events with a blank app key or no positive byte count add nothing and are
                    // dropped before grouping.
                    if (string.IsNullOrWhiteSpace(appKey) || (inBytes <= 0 && outBytes <= 0))
                    {
                        return null;
                    }

                    var timestampUnix = e.TimestampUtc.ToUnixTimeSeconds();
                    // Rounds down to the start of the minute, so a timestamp of 125 seconds lands
                    // in bucket 120.
                    var bucketUnix = timestampUnix - (timestampUnix % 60);
                    return new { AppKey = appKey, BucketUnix = bucketUnix, InBytes = inBytes, OutBytes = outBytes };
                })
                .Where(x => x is not null)
                .GroupBy(x => (x!.AppKey, x.BucketUnix))
                .Select(g => new
                {
                    g.Key.AppKey,
                    g.Key.BucketUnix,
                    InBytes = g.Sum(x => Math.Max(0, x!.InBytes)),
                    OutBytes = g.Sum(x => Math.Max(0, x!.OutBytes))
                })
                .ToList();

            var cleanedBucketRows = 0;
            foreach (var contrib in loopbackContribs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var key = (contrib.AppKey, contrib.BucketUnix);
                if (!_appBandwidthBuckets.TryGetValue(key, out var bucket))
                {
                    continue;
                }

                // Subtraction is clamped at zero, so a bucket holding 500 in-bytes reduced by 200
                // keeps 300, but reduced by 700 keeps 0.
                var nextIn = Math.Max(0, bucket.InBytes - Math.Max(0, contrib.InBytes));
                var nextOut = Math.Max(0, bucket.OutBytes - Math.Max(0, contrib.OutBytes));
                // Unchanged buckets, such as ones already at zero, are not counted as cleaned.
                if (nextIn == bucket.InBytes && nextOut == bucket.OutBytes)
                {
                    continue;
                }

                cleanedBucketRows++;
                // A bucket with nothing left on either side is removed rather than kept as an
                // empty row.
                if (nextIn <= 0 && nextOut <= 0)
                {
                    _appBandwidthBuckets.Remove(key);
                }
                else
                {
                    _appBandwidthBuckets[key] = bucket with { InBytes = nextIn, OutBytes = nextOut };
                }
            }

            // The watermark moves to the bound even when no bucket matched, so later calls start
            // after it.
            _loopbackBandwidthScrubbedThroughRecordId = safeUpToRecordId;
            return Task.FromResult(cleanedBucketRows);
        }
    }

    public Task<int> PurgeLoopbackEventsOlderThanAsync(
        TimeSpan retention,
        CancellationToken cancellationToken)
    {
        // A zero or negative retention falls back to 24 hours, so the cutoff is never the current
        // time or later.
        var safeRetention = retention > TimeSpan.Zero ? retention : TimeSpan.FromHours(24);
        var cutoffUtc = DateTimeOffset.UtcNow - safeRetention;
        lock (_sync)
        {
            var removed = _events.RemoveAll(e => e.TimestampUtc < cutoffUtc && IsLoopbackTraffic(e));
            if (removed > 0)
            {
                // Removed events leave stale ids in _eventRecordIds, so the set is rebuilt from
                // the remaining list.
                RebuildEventRecordIdsLocked();
            }

            return Task.FromResult(removed);
        }
    }

    public Task<IReadOnlyList<SecurityEventRecord>> QueryEventsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        long afterRecordId,
        bool listedOnly,
        CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // An afterRecordId of zero or less turns off the id filter, and the limit is raised to
            // at least 1, so a limit of 0 still returns one event.
            return Task.FromResult<IReadOnlyList<SecurityEventRecord>>(
                _events
                    .Where(e => e.TimestampUtc >= fromUtc && e.TimestampUtc <= toUtc)
                    .Where(e => afterRecordId <= 0 || e.RecordId > afterRecordId)
                    .Where(e => !listedOnly || e.Listed)
                    .OrderBy(e => e.RecordId)
                    .Take(Math.Max(1, limit))
                    .ToList());
        }
    }

    public Task<IReadOnlyList<SecurityEventRecord>> QueryEventsBeforeRecordAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        long beforeRecordId,
        bool listedOnly,
        CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // Takes the newest matching ids below beforeRecordId and then restores ascending
            // order, so ids 1 to 10 with beforeRecordId 8 and limit 3 yield 5, 6, 7.
            var page = Math.Max(1, limit);
            return Task.FromResult<IReadOnlyList<SecurityEventRecord>>(
                _events
                    .Where(e => e.TimestampUtc >= fromUtc && e.TimestampUtc <= toUtc)
                    .Where(e => beforeRecordId <= 0 || e.RecordId < beforeRecordId)
                    .Where(e => !listedOnly || e.Listed)
                    .OrderByDescending(e => e.RecordId)
                    .Take(page)
                    .OrderBy(e => e.RecordId)
                    .ToList());
        }
    }
}
