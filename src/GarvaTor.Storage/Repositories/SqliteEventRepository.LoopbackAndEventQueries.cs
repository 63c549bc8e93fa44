/*
 * Removes loopback traffic from per-app bandwidth totals, deletes aged loopback events, and pages
 * through stored events and per-route aggregates. Both write paths take the `_sync` lock and run
 * on the shared `_connection` inside one transaction. An exception thrown before `Commit`
 * therefore rolls the transaction back when it is disposed. The three queries open their own
 * connection through `OpenReadConnection` and take no lock. Every method does its work
 * synchronously and hands back an already completed `Task`.
 */
using GarvaTor.Core.Models;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace GarvaTor.Storage.Repositories;

public sealed partial class SqliteEventRepository : IEventRepository, IDisposable
{
    /// <summary>
    /// Subtracts loopback TCP/UDP byte totals from `app_bandwidth_usage` for events with
    /// `record_id` in the range (stored scrub marker, `upToRecordId`], then stores `upToRecordId`
    /// as the new marker. The result is the number of bucket rows updated, not a byte count.
    /// Because each call starts where the stored marker ends, repeated calls never subtract the
    /// same event twice, provided the marker is kept.
    /// </summary>
    public Task<int> StripLoopbackBandwidthUsageUpToRecordIdAsync(
        long upToRecordId,
        CancellationToken cancellationToken)
    {
        // Negative and zero cursors both collapse to 0 and return early, before the lock or a
        // transaction is taken.
        long scrubTo = Math.Max(0L, upToRecordId);
        if (scrubTo <= 0)
        {
            return Task.FromResult(0);
        }

        lock (_sync)
        {
            using SqliteTransaction tx = _connection.BeginTransaction();
            long scrubFrom = 0;
            // A missing or unparsable marker makes `TryParse` yield 0, so scrubbing then starts
            // from the first record.
            _ = long.TryParse(GetStateValue(_connection, tx, LoopbackBandwidthScrubRecordIdKey), out scrubFrom);
            scrubFrom = Math.Max(0L, scrubFrom);
            // The range is already covered: with a stored marker of 500, a call up to 400 or up to
            // 500 changes nothing and returns 0.
            if (scrubTo <= scrubFrom)
            {
                tx.Commit();
                return Task.FromResult(0);
            }

            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                """
                SELECT ea.app_key,
                       SUBSTR(e.ts_utc, 1, 17) || '00.0000000Z' AS bucket_utc,
                       SUM(COALESCE(e.in_bytes, 0)) AS in_bytes,
                       SUM(COALESCE(e.out_bytes, 0)) AS out_bytes
                FROM events e
                INNER JOIN event_apps ea ON ea.app_id = e.app_id
                INNER JOIN event_protocols p ON p.protocol_id = e.protocol_id
                WHERE e.record_id > $afterRecordId
                  AND e.record_id <= $upToRecordId
                  AND COALESCE(ea.app_key, '') <> ''
                  AND LOWER(COALESCE(p.name, '')) IN ('tcp', 'udp')
                  AND (COALESCE(e.in_bytes, 0) > 0 OR COALESCE(e.out_bytes, 0) > 0)
                  AND (
                        LOWER(COALESCE(e.src_ip, '')) IN ('127.0.0.1', '::1')
                     OR LOWER(COALESCE(e.dst_ip, '')) IN ('127.0.0.1', '::1')
                  )
                GROUP BY ea.app_key, bucket_utc;
                """;
            _ = cmd.Parameters.AddWithValue("$afterRecordId", scrubFrom);
            _ = cmd.Parameters.AddWithValue("$upToRecordId", scrubTo);

            // Rows are collected first so the reader is closed before the updates run on the same
            // connection and transaction.
            var toSubtract = new List<(string AppKey, string BucketUtc, long InBytes, long OutBytes)>();
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string appKey = Convert.ToString(reader["app_key"]) ?? string.Empty;
                    string bucketUtc = Convert.ToString(reader["bucket_utc"]) ?? string.Empty;
                    // Blank keys could never match a usage row, so they are dropped rather than
                    // sent as no-op updates.
                    if (string.IsNullOrWhiteSpace(appKey) || string.IsNullOrWhiteSpace(bucketUtc))
                    {
                        continue;
                    }

                    toSubtract.Add((
                        appKey,
                        bucketUtc,
                        DbNullableLong(reader["in_bytes"]) ?? 0,
                        DbNullableLong(reader["out_bytes"]) ?? 0));
                }
            }

            // Counts matched usage rows. A bucket with no usage row contributes 0.
            int affected = 0;
            if (toSubtract.Count > 0)
            {
                using SqliteCommand update = _connection.CreateCommand();
                update.Transaction = tx;
                // Each counter is clamped at zero. If a bucket holds 300 inbound bytes and its
                // loopback sum is 500, it ends at 0, not -200.
                update.CommandText =
                    """
                    UPDATE app_bandwidth_usage
                    SET in_bytes = MAX(0, COALESCE(in_bytes, 0) - $inBytes),
                        out_bytes = MAX(0, COALESCE(out_bytes, 0) - $outBytes)
                    WHERE app_key = $appKey
                      AND bucket_utc = $bucketUtc;
                    """;

                // The parameters are created once and only their values change per row, so one
                // command serves the whole loop.
                SqliteParameter appKeyParameter = update.Parameters.Add("$appKey", SqliteType.Text);
                SqliteParameter bucketParameter = update.Parameters.Add("$bucketUtc", SqliteType.Text);
                SqliteParameter inParameter = update.Parameters.Add("$inBytes", SqliteType.Integer);
                SqliteParameter outParameter = update.Parameters.Add("$outBytes", SqliteType.Integer);

                foreach (var row in toSubtract)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    appKeyParameter.Value = row.AppKey;
                    bucketParameter.Value = row.BucketUtc;
                    // Negative sums are floored at 0 so a subtraction can never increase a
                    // counter.
                    inParameter.Value = Math.Max(0L, row.InBytes);
                    outParameter.Value = Math.Max(0L, row.OutBytes);
                    affected += Math.Max(0, update.ExecuteNonQuery());
                }

                using SqliteCommand cleanup = _connection.CreateCommand();
                cleanup.Transaction = tx;
                cleanup.CommandText =
                    """
                    DELETE FROM app_bandwidth_usage
                    WHERE COALESCE(in_bytes, 0) <= 0
                      AND COALESCE(out_bytes, 0) <= 0;
                    """;
                _ = cleanup.ExecuteNonQuery();
            }

            // The marker advances even when nothing matched, so an empty range is not scanned
            // again. It is written in the same transaction as the subtractions, so the counters
            // and the marker either both commit or neither does.
            SetStateValue(_connection, tx, LoopbackBandwidthScrubRecordIdKey, scrubTo.ToString());
            tx.Commit();
            return Task.FromResult(affected);
        }
    }

    public Task<int> PurgeLoopbackEventsOlderThanAsync(TimeSpan retention, CancellationToken cancellationToken)
    {
        // A zero or negative retention falls back to 24 hours, so a bad setting cannot turn the
        // cutoff into now or a future time.
        TimeSpan safeRetention = retention > TimeSpan.Zero ? retention : TimeSpan.FromHours(24);
        DateTimeOffset cutoffUtc = DateTimeOffset.UtcNow - safeRetention;
        lock (_sync)
        {
            using SqliteTransaction tx = _connection.BeginTransaction();
            using SqliteCommand cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                """
                DELETE FROM events
                WHERE ts_utc < $cutoff
                  AND (
                        LOWER(COALESCE(src_ip, '')) IN ('127.0.0.1', '::1')
                     OR LOWER(COALESCE(dst_ip, '')) IN ('127.0.0.1', '::1')
                  );
                """;
            // The cutoff is compared to `ts_utc` as text. That ordering matches time order only
            // while stored timestamps share this "O" UTC format.
            _ = cmd.Parameters.AddWithValue("$cutoff", cutoffUtc.UtcDateTime.ToString("O"));

            int deleted = cmd.ExecuteNonQuery();
            CleanupNormalizedLookups(tx);

            // The persisted `event_count` is the cached count minus the rows deleted, floored at
            // 0. It is written inside the transaction so it commits together with the deletion.
            long nextCount = Math.Max(0L, Interlocked.Read(ref _eventCountCache) - deleted);
            SetStateValue(_connection, tx, "event_count", nextCount.ToString());
            tx.Commit();

            // The in-memory cache changes only after a successful commit, so a failed purge leaves
            // it as it was.
            if (deleted > 0)
            {
                AdjustEventCountCache(-deleted);
            }

            // Reloaded after the commit and while the lock is still held, so later writers see
            // lookups that match what was just committed.
            LoadEventLookupCaches();
            return Task.FromResult(deleted);
        }
    }
    /// <summary>
    /// Returns events in ascending `record_id` order in two modes. A positive `afterRecordId` pages
    /// forward: up to `limit` events after that id, oldest first. Otherwise it returns the newest
    /// `limit` events in the window. For example, if ids 1 through 10 match and `limit` is 3, the
    /// result is 8, 9, 10. `listedOnly` keeps only rows with `listed = 1`. A `limit` below 1 is
    /// raised to 1.
    /// </summary>
    public Task<IReadOnlyList<SecurityEventRecord>> QueryEventsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        long afterRecordId,
        bool listedOnly,
        CancellationToken cancellationToken)
    {
        using SqliteConnection connection = OpenReadConnection();
        using SqliteCommand cmd = connection.CreateCommand();
        if (afterRecordId > 0)
        {
            cmd.CommandText =
                """
                SELECT *
                FROM events_expanded
                WHERE record_id > $afterRecordId
                  AND ts_utc >= $fromUtc
                  AND ts_utc <= $toUtc
                  AND ($listedOnly = 0 OR listed = 1)
                ORDER BY record_id ASC
                LIMIT $limit;
                """;
        }
        else
        {
            // The inner query picks the newest rows and the outer query re-sorts them ascending,
            // so both modes hand back rows in the same order.
            cmd.CommandText =
                """
                SELECT *
                FROM (
                    SELECT *
                    FROM events_expanded
                    WHERE ts_utc >= $fromUtc AND ts_utc <= $toUtc
                      AND ($listedOnly = 0 OR listed = 1)
                    ORDER BY record_id DESC
                    LIMIT $limit
                )
                ORDER BY record_id ASC;
                """;
        }

        cmd.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$limit", Math.Max(1, limit));
        cmd.Parameters.AddWithValue("$afterRecordId", Math.Max(0L, afterRecordId));
        cmd.Parameters.AddWithValue("$listedOnly", listedOnly ? 1 : 0);

        var results = new List<SecurityEventRecord>();
        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(ReadSecurityEventRecord(reader));
        }

        return Task.FromResult<IReadOnlyList<SecurityEventRecord>>(results);
    }

    /// <summary>
    /// Pages backward: returns the newest `limit` events whose id is below `beforeRecordId` inside
    /// the time window, sorted ascending. A non-positive cursor is bound as 0, so only rows with
    /// `record_id` below 0 match.
    /// </summary>
    public Task<IReadOnlyList<SecurityEventRecord>> QueryEventsBeforeRecordAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        long beforeRecordId,
        bool listedOnly,
        CancellationToken cancellationToken)
    {
        using SqliteConnection connection = OpenReadConnection();
        using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT *
            FROM (
                SELECT *
                FROM events_expanded
                WHERE record_id < $beforeRecordId
                  AND ts_utc >= $fromUtc
                  AND ts_utc <= $toUtc
                  AND ($listedOnly = 0 OR listed = 1)
                ORDER BY record_id DESC
                LIMIT $limit
            )
            ORDER BY record_id ASC;
            """;

        cmd.Parameters.AddWithValue("$beforeRecordId", Math.Max(0L, beforeRecordId));
        cmd.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$limit", Math.Max(1, limit));
        cmd.Parameters.AddWithValue("$listedOnly", listedOnly ? 1 : 0);

        var results = new List<SecurityEventRecord>();
        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(ReadSecurityEventRecord(reader));
        }

        return Task.FromResult<IReadOnlyList<SecurityEventRecord>>(results);
    }

    /// <summary>
    /// Groups security "initiate" events by the (source IP, destination IP) pair. For each route it
    /// returns id range, event count, latest timestamp, listing flags and levels, allow/block
    /// counts by direction and flow state, distinct hex-encoded app paths, and geo data taken from
    /// the route's newest event. Routes with the most recent event come first. `limit` caps the
    /// events read before grouping, so at most that many routes can come back.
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
        using SqliteConnection connection = OpenReadConnection();
        using SqliteCommand cmd = connection.CreateCommand();
        // A positive `afterRecordId` takes the oldest `limit` events after it. Otherwise the
        // newest `limit` events are taken, bounded below `beforeRecordId` when that is nonzero.
        // Both forms drop loopback endpoints and apply the direction switches. With inbound off,
        // directions starting with "in" are removed. With outbound off, those starting with "out"
        // are removed. With both off, every row is removed. Rows whose direction matches neither
        // prefix survive a single switch being off.
        string baseFilter = afterRecordId > 0
            ? "SELECT *\r\nFROM events_expanded\r\nWHERE ts_utc >= $fromUtc\r\n  AND ts_utc <= $toUtc\r\n  AND record_id > $afterRecordId\r\n  AND LOWER(COALESCE(provider, '')) = 'security'\r\n  AND LOWER(COALESCE(flow_state, '')) = 'initiate'\r\n  AND LOWER(COALESCE(src_ip, '')) NOT IN ('127.0.0.1', '::1')\r\n  AND LOWER(COALESCE(dst_ip, '')) NOT IN ('127.0.0.1', '::1')\r\n  AND NOT (\r\n        ($inboundOn = 0 AND LOWER(COALESCE(direction, '')) LIKE 'in%')\r\n     OR ($outboundOn = 0 AND LOWER(COALESCE(direction, '')) LIKE 'out%')\r\n     OR ($inboundOn = 0 AND $outboundOn = 0)\r\n  )\r\nORDER BY record_id ASC\r\nLIMIT $limit"
            : "SELECT *\r\nFROM (\r\n    SELECT *\r\n    FROM events_expanded\r\n    WHERE ts_utc >= $fromUtc\r\n      AND ts_utc <= $toUtc\r\n      AND ($beforeRecordId = 0 OR record_id < $beforeRecordId)\r\n      AND LOWER(COALESCE(provider, '')) = 'security'\r\n      AND LOWER(COALESCE(flow_state, '')) = 'initiate'\r\n      AND LOWER(COALESCE(src_ip, '')) NOT IN ('127.0.0.1', '::1')\r\n      AND LOWER(COALESCE(dst_ip, '')) NOT IN ('127.0.0.1', '::1')\r\n      AND NOT (\r\n            ($inboundOn = 0 AND LOWER(COALESCE(direction, '')) LIKE 'in%')\r\n         OR ($outboundOn = 0 AND LOWER(COALESCE(direction, '')) LIKE 'out%')\r\n         OR ($inboundOn = 0 AND $outboundOn = 0)\r\n      )\r\n    ORDER BY record_id DESC\r\n    LIMIT $limit\r\n)";
        // Only the fixed filter text is spliced into the SQL. All caller values are bound as
        // parameters below.
        cmd.CommandText =
            $"""
            WITH base AS (
                {baseFilter}
            ),
            ranked AS (
                SELECT *,
                       ROW_NUMBER() OVER (
                           PARTITION BY COALESCE(src_ip, ''), COALESCE(dst_ip, '')
                           ORDER BY record_id DESC
                       ) AS group_row_num
                FROM base
                WHERE COALESCE(src_ip, '') <> '' OR COALESCE(dst_ip, '') <> ''
            ),
            grouped AS (
                SELECT
                    MIN(record_id) AS min_record_id,
                    MAX(record_id) AS max_record_id,
                    COUNT(*) AS event_count,
                    MAX(ts_utc) AS max_ts_utc,
                    COALESCE(src_ip, '') AS src_ip,
                    COALESCE(dst_ip, '') AS dst_ip,
                    MAX(CASE WHEN listed = 1 OR COALESCE(listed_level, '') <> '' THEN 1 ELSE 0 END) AS listed,
                    COALESCE(GROUP_CONCAT(DISTINCT NULLIF(listed_level, '')), '') AS listed_level,
                    MAX(CASE WHEN src_listed = 1 OR COALESCE(src_listed_level, '') <> '' THEN 1 ELSE 0 END) AS src_listed,
                    COALESCE(GROUP_CONCAT(DISTINCT NULLIF(src_listed_level, '')), '') AS src_listed_level,
                    MAX(CASE WHEN dst_listed = 1 OR COALESCE(dst_listed_level, '') <> '' THEN 1 ELSE 0 END) AS dst_listed,
                    COALESCE(GROUP_CONCAT(DISTINCT NULLIF(dst_listed_level, '')), '') AS dst_listed_level,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'ALLOW' AND LOWER(COALESCE(direction, '')) LIKE 'in%' THEN 1 ELSE 0 END) AS allow_in,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'ALLOW' AND LOWER(COALESCE(direction, '')) LIKE 'out%' THEN 1 ELSE 0 END) AS allow_out,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'BLOCK' AND LOWER(COALESCE(direction, '')) LIKE 'in%' THEN 1 ELSE 0 END) AS block_in,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'BLOCK' AND LOWER(COALESCE(direction, '')) LIKE 'out%' THEN 1 ELSE 0 END) AS block_out,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'ALLOW' AND LOWER(COALESCE(direction, '')) LIKE 'in%' AND LOWER(COALESCE(flow_state, '')) = 'initiate' THEN 1 ELSE 0 END) AS allow_in_initiate,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'ALLOW' AND LOWER(COALESCE(direction, '')) LIKE 'in%' AND LOWER(COALESCE(flow_state, '')) = 'reply' THEN 1 ELSE 0 END) AS allow_in_reply,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'ALLOW' AND LOWER(COALESCE(direction, '')) LIKE 'in%' AND LOWER(COALESCE(flow_state, '')) = 'stateful' THEN 1 ELSE 0 END) AS allow_in_stateful,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'ALLOW' AND LOWER(COALESCE(direction, '')) LIKE 'out%' AND LOWER(COALESCE(flow_state, '')) = 'initiate' THEN 1 ELSE 0 END) AS allow_out_initiate,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'ALLOW' AND LOWER(COALESCE(direction, '')) LIKE 'out%' AND LOWER(COALESCE(flow_state, '')) = 'reply' THEN 1 ELSE 0 END) AS allow_out_reply,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'ALLOW' AND LOWER(COALESCE(direction, '')) LIKE 'out%' AND LOWER(COALESCE(flow_state, '')) = 'stateful' THEN 1 ELSE 0 END) AS allow_out_stateful,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'BLOCK' AND LOWER(COALESCE(direction, '')) LIKE 'in%' AND LOWER(COALESCE(flow_state, '')) = 'initiate' THEN 1 ELSE 0 END) AS block_in_initiate,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'BLOCK' AND LOWER(COALESCE(direction, '')) LIKE 'in%' AND LOWER(COALESCE(flow_state, '')) = 'reply' THEN 1 ELSE 0 END) AS block_in_reply,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'BLOCK' AND LOWER(COALESCE(direction, '')) LIKE 'in%' AND LOWER(COALESCE(flow_state, '')) = 'stateful' THEN 1 ELSE 0 END) AS block_in_stateful,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'BLOCK' AND LOWER(COALESCE(direction, '')) LIKE 'out%' AND LOWER(COALESCE(flow_state, '')) = 'initiate' THEN 1 ELSE 0 END) AS block_out_initiate,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'BLOCK' AND LOWER(COALESCE(direction, '')) LIKE 'out%' AND LOWER(COALESCE(flow_state, '')) = 'reply' THEN 1 ELSE 0 END) AS block_out_reply,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'BLOCK' AND LOWER(COALESCE(direction, '')) LIKE 'out%' AND LOWER(COALESCE(flow_state, '')) = 'stateful' THEN 1 ELSE 0 END) AS block_out_stateful,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'ALLOW' THEN 1 ELSE 0 END) AS allow_total,
                    SUM(CASE WHEN UPPER(COALESCE(verdict, '')) = 'BLOCK' THEN 1 ELSE 0 END) AS block_total,
                    COALESCE(GROUP_CONCAT(DISTINCT NULLIF(HEX(COALESCE(app_path, '')), '')), '') AS app_path_hex_csv
                FROM ranked
                GROUP BY COALESCE(src_ip, ''), COALESCE(dst_ip, '')
            )
            SELECT
                g.min_record_id,
                g.max_record_id,
                g.event_count,
                g.max_ts_utc,
                g.src_ip,
                g.dst_ip,
                r.src_lat,
                r.src_lon,
                COALESCE(r.src_country, '') AS src_country,
                COALESCE(r.src_asn_org, '') AS src_asn_org,
                r.dst_lat,
                r.dst_lon,
                COALESCE(r.dst_country, '') AS dst_country,
                COALESCE(r.dst_asn_org, '') AS dst_asn_org,
                g.listed,
                g.listed_level,
                g.src_listed,
                g.src_listed_level,
                g.dst_listed,
                g.dst_listed_level,
                g.allow_in,
                g.allow_out,
                g.block_in,
                g.block_out,
                g.allow_in_initiate,
                g.allow_in_reply,
                g.allow_in_stateful,
                g.allow_out_initiate,
                g.allow_out_reply,
                g.allow_out_stateful,
                g.block_in_initiate,
                g.block_in_reply,
                g.block_in_stateful,
                g.block_out_initiate,
                g.block_out_reply,
                g.block_out_stateful,
                g.allow_total,
                g.block_total,
                g.app_path_hex_csv
            FROM grouped g
            INNER JOIN ranked r
                ON r.group_row_num = 1
               AND COALESCE(r.src_ip, '') = g.src_ip
               AND COALESCE(r.dst_ip, '') = g.dst_ip
            ORDER BY g.max_record_id DESC;
            """;

        cmd.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$limit", Math.Max(1, limit));
        // Both cursors are always bound. The base filter that was not chosen simply leaves its
        // cursor unused.
        cmd.Parameters.AddWithValue("$afterRecordId", Math.Max(0L, afterRecordId));
        cmd.Parameters.AddWithValue("$beforeRecordId", Math.Max(0L, beforeRecordId));
        // Booleans are bound as 1 or 0 because the filter compares the switches with 0.
        cmd.Parameters.AddWithValue("$inboundOn", inboundOn ? 1 : 0);
        cmd.Parameters.AddWithValue("$outboundOn", outboundOn ? 1 : 0);

        var results = new List<MapRouteAggregateRecord>();
        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(ReadMapRouteAggregateRecord(reader));
        }

        return Task.FromResult<IReadOnlyList<MapRouteAggregateRecord>>(results);
    }
}
