/*
 * Writes batches of security events into SQLite, one transaction per call, and separately adds up
 * per-app bandwidth into time buckets. InsertEventsAsync takes the shared _sync lock and resolves
 * lookup ids for app, rule, verdict, protocol, direction and provider. It then inserts each event,
 * upserts the app's summary row and records blocklist hits for listed endpoints. Before
 * committing, it writes the running event count and last record id into state. Its in-memory
 * caches for those two values change only after the commit succeeds. InsertAppBandwidthUsageAsync
 * sums bytes per app and bucket in memory first, then takes the lock only to add those totals to
 * the stored rows.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using GarvaTor.Core.Models;

namespace GarvaTor.Storage.Repositories;

public sealed partial class SqliteEventRepository : IEventRepository, IDisposable
{
    /// <summary>
    /// Runs synchronously under the lock and returns an already-completed task. The result counts
    /// only the rows that INSERT OR IGNORE actually added, so an event skipped by a constraint adds
    /// 0.
    /// </summary>
    public Task<int> InsertEventsAsync(
        IReadOnlyList<SecurityEventRecord> events,
        CancellationToken cancellationToken)
    {
        // An empty batch returns before taking the lock or opening a transaction, so no state
        // values are touched.
        if (events.Count == 0)
            return Task.FromResult(0);

        // All writes share one connection, so the lock keeps this transaction from interleaving
        // with other calls on the same repository instance.
        lock (_sync)
        {
            // If any step throws before Commit, disposing the uncommitted transaction rolls back
            // every event, app and hit row of the batch.
            using var tx = _connection.BeginTransaction();
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"INSERT OR IGNORE INTO events(
    record_id, ts_utc, verdict_id, protocol_id, src_ip, src_port, dst_ip, dst_port,
    app_id, pid, rule_id, provider_id, event_id, direction_id, in_bytes, out_bytes,
    listed, listed_level, src_listed, src_listed_level, dst_listed, dst_listed_level,
    flow_state,
    src_country, src_asn, src_asn_org, src_lat, src_lon,
    dst_country, dst_asn, dst_asn_org, dst_lat, dst_lon
) VALUES(
    $record_id, $ts_utc, $verdict_id, $protocol_id, $src_ip, $src_port, $dst_ip, $dst_port,
    $app_id, $pid, $rule_id, $provider_id, $event_id, $direction_id, $in_bytes, $out_bytes,
    $listed, $listed_level, $src_listed, $src_listed_level, $dst_listed, $dst_listed_level,
    $flow_state,
    $src_country, $src_asn, $src_asn_org, $src_lat, $src_lon,
    $dst_country, $dst_asn, $dst_asn_org, $dst_lat, $dst_lon
);";

            // Parameters are created once and only their Value is reassigned per event, so the
            // same command is reused for the whole batch.
            var pRecordId = cmd.Parameters.Add("$record_id", SqliteType.Integer);
            var pTs = cmd.Parameters.Add("$ts_utc", SqliteType.Text);
            var pVerdictId = cmd.Parameters.Add("$verdict_id", SqliteType.Integer);
            var pProtocolId = cmd.Parameters.Add("$protocol_id", SqliteType.Integer);
            var pSrcIp = cmd.Parameters.Add("$src_ip", SqliteType.Text);
            var pSrcPort = cmd.Parameters.Add("$src_port", SqliteType.Integer);
            var pDstIp = cmd.Parameters.Add("$dst_ip", SqliteType.Text);
            var pDstPort = cmd.Parameters.Add("$dst_port", SqliteType.Integer);
            var pAppId = cmd.Parameters.Add("$app_id", SqliteType.Integer);
            var pPid = cmd.Parameters.Add("$pid", SqliteType.Integer);
            var pRuleId = cmd.Parameters.Add("$rule_id", SqliteType.Integer);
            var pProviderId = cmd.Parameters.Add("$provider_id", SqliteType.Integer);
            var pEventId = cmd.Parameters.Add("$event_id", SqliteType.Integer);
            var pDirectionId = cmd.Parameters.Add("$direction_id", SqliteType.Integer);
            var pInBytes = cmd.Parameters.Add("$in_bytes", SqliteType.Integer);
            var pOutBytes = cmd.Parameters.Add("$out_bytes", SqliteType.Integer);
            var pListed = cmd.Parameters.Add("$listed", SqliteType.Integer);
            var pListedLevel = cmd.Parameters.Add("$listed_level", SqliteType.Text);
            var pSrcListed = cmd.Parameters.Add("$src_listed", SqliteType.Integer);
            var pSrcListedLevel = cmd.Parameters.Add("$src_listed_level", SqliteType.Text);
            var pDstListed = cmd.Parameters.Add("$dst_listed", SqliteType.Integer);
            var pDstListedLevel = cmd.Parameters.Add("$dst_listed_level", SqliteType.Text);
            var pFlowState = cmd.Parameters.Add("$flow_state", SqliteType.Text);
            var pSrcCountry = cmd.Parameters.Add("$src_country", SqliteType.Text);
            var pSrcASN = cmd.Parameters.Add("$src_asn", SqliteType.Text);
            var pSrcAsnOrg = cmd.Parameters.Add("$src_asn_org", SqliteType.Text);
            var pSrcLat = cmd.Parameters.Add("$src_lat", SqliteType.Real);
            var pSrcLon = cmd.Parameters.Add("$src_lon", SqliteType.Real);
            var pDstCountry = cmd.Parameters.Add("$dst_country", SqliteType.Text);
            var pDstASN = cmd.Parameters.Add("$dst_asn", SqliteType.Text);
            var pDstAsnOrg = cmd.Parameters.Add("$dst_asn_org", SqliteType.Text);
            var pDstLat = cmd.Parameters.Add("$dst_lat", SqliteType.Real);
            var pDstLon = cmd.Parameters.Add("$dst_lon", SqliteType.Real);

            // A new app_key is inserted with seen_count 1. An existing one has seen_count
            // incremented and its path, last-seen time and verdict overwritten with the current
            // event's values.
            using var appUpsertCmd = _connection.CreateCommand();
            appUpsertCmd.Transaction = tx;
            appUpsertCmd.CommandText = @"INSERT INTO apps(app_key, app_path, last_seen_utc, seen_count, last_verdict)
VALUES($app_key, $app_path, $last_seen_utc, 1, $last_verdict)
ON CONFLICT(app_key) DO UPDATE SET
    app_path = excluded.app_path,
    last_seen_utc = excluded.last_seen_utc,
    seen_count = apps.seen_count + 1,
    last_verdict = excluded.last_verdict;";
            var ppAppKey = appUpsertCmd.Parameters.Add("$app_key", SqliteType.Text);
            var ppAppPath = appUpsertCmd.Parameters.Add("$app_path", SqliteType.Text);
            var ppAppLastSeen = appUpsertCmd.Parameters.Add("$last_seen_utc", SqliteType.Text);
            var ppAppLastVerdict = appUpsertCmd.Parameters.Add("$last_verdict", SqliteType.Text);

            using var blocklistHitCmd = _connection.CreateCommand();
            blocklistHitCmd.Transaction = tx;
            blocklistHitCmd.CommandText = @"INSERT OR IGNORE INTO blocklist_hits(
    event_record_id,
    ts_utc,
    ip,
    role,
    level_tag,
    app_path,
    protocol,
    port,
    verdict,
    flow_state,
    country,
    asn,
    asn_org
) VALUES(
    $event_record_id,
    $ts_utc,
    $ip,
    $role,
    $level_tag,
    $app_path,
    $protocol,
    $port,
    $verdict,
    $flow_state,
    $country,
    $asn,
    $asn_org
);";
            var bhEventRecordId = blocklistHitCmd.Parameters.Add("$event_record_id", SqliteType.Integer);
            var bhTs = blocklistHitCmd.Parameters.Add("$ts_utc", SqliteType.Text);
            var bhIp = blocklistHitCmd.Parameters.Add("$ip", SqliteType.Text);
            var bhRole = blocklistHitCmd.Parameters.Add("$role", SqliteType.Text);
            var bhLevelTag = blocklistHitCmd.Parameters.Add("$level_tag", SqliteType.Text);
            var bhAppPath = blocklistHitCmd.Parameters.Add("$app_path", SqliteType.Text);
            var bhProtocol = blocklistHitCmd.Parameters.Add("$protocol", SqliteType.Text);
            var bhPort = blocklistHitCmd.Parameters.Add("$port", SqliteType.Integer);
            var bhVerdict = blocklistHitCmd.Parameters.Add("$verdict", SqliteType.Text);
            var bhFlowState = blocklistHitCmd.Parameters.Add("$flow_state", SqliteType.Text);
            var bhCountry = blocklistHitCmd.Parameters.Add("$country", SqliteType.Text);
            var bhAsn = blocklistHitCmd.Parameters.Add("$asn", SqliteType.Text);
            var bhAsnOrg = blocklistHitCmd.Parameters.Add("$asn_org", SqliteType.Text);
            // Bundles the hit command and its parameters so InsertBlocklistHit can fill and run
            // the same command for each role.
            var hitCommand = new BlocklistHitCommand
            {
                EventRecordIdParameter = bhEventRecordId, TimestampParameter = bhTs, IpParameter = bhIp, RoleParameter = bhRole,
                LevelTagParameter = bhLevelTag, AppPathParameter = bhAppPath, ProtocolParameter = bhProtocol, PortParameter = bhPort,
                VerdictParameter = bhVerdict, FlowStateParameter = bhFlowState, CountryParameter = bhCountry, AsnParameter = bhAsn,
                AsnOrgParameter = bhAsnOrg, Command = blocklistHitCmd
            };

            var inserted = 0;
            // Ordering by RecordId writes events, app upserts and hits in ascending record order
            // within the transaction. As a result, the final upsert for an app leaves the verdict
            // of its highest record id in last_verdict.
            foreach (var ev in events.OrderBy(e => e.RecordId))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Storage form and key form are derived separately from the raw path; only a
                // non-blank key produces an app id and an app upsert.
                var appPath = AppIdentity.NormalizeForStorage(ev.AppPath);
                var appKey = AppIdentity.NormalizeForKey(ev.AppPath);
                var verdictName = NormalizeEventVerdict(ev.Verdict);
                var protocolName = NormalizeEventProtocol(ev.Protocol);
                var directionName = NormalizeEventDirection(ev.Direction);
                var providerName = NormalizeEventProvider(ev.Provider);
                var ruleName = NormalizeEventRuleName(ev.RuleName);
                // App and rule ids stay null, and are written as DBNull, when the key or rule name
                // is blank. The four remaining lookups are resolved for every event.
                long? appId = null;
                long? ruleId = null;
                if (!string.IsNullOrWhiteSpace(appKey))
                {
                    appId = EnsureEventAppId(appKey, appPath, tx);
                }
                if (!string.IsNullOrWhiteSpace(ruleName))
                {
                    ruleId = EnsureLookupId("event_rules", "rule_id", "rule_name", ruleName, _eventRuleIdsByName, tx);
                }

                var verdictId = EnsureLookupId("event_verdicts", "verdict_id", "name", verdictName, _eventVerdictIdsByName, tx);
                var protocolId = EnsureLookupId("event_protocols", "protocol_id", "name", protocolName, _eventProtocolIdsByName, tx);
                var directionId = EnsureLookupId("event_directions", "direction_id", "name", directionName, _eventDirectionIdsByName, tx);
                var providerId = EnsureLookupId("event_providers", "provider_id", "name", providerName, _eventProviderIdsByName, tx);

                pRecordId.Value = ev.RecordId;
                // The "O" format on the UTC DateTime yields fixed-width ISO 8601 text ending in Z,
                // so stored timestamps sort as text in time order.
                pTs.Value = ev.TimestampUtc.UtcDateTime.ToString("O");
                pVerdictId.Value = verdictId;
                pProtocolId.Value = protocolId;
                // Missing IPs become empty strings rather than NULL. Missing ports, pid and
                // coordinates become NULL.
                pSrcIp.Value = ev.SrcIp ?? string.Empty;
                pSrcPort.Value = ev.SrcPort.HasValue ? ev.SrcPort.Value : DBNull.Value;
                pDstIp.Value = ev.DstIp ?? string.Empty;
                pDstPort.Value = ev.DstPort.HasValue ? ev.DstPort.Value : DBNull.Value;
                pAppId.Value = appId.HasValue ? appId.Value : DBNull.Value;
                pPid.Value = ev.Pid.HasValue ? ev.Pid.Value : DBNull.Value;
                pRuleId.Value = ruleId.HasValue ? ruleId.Value : DBNull.Value;
                pProviderId.Value = providerId;
                pEventId.Value = ev.EventId;
                pDirectionId.Value = directionId;
                // Negative byte counts are clamped to 0; for example, InBytes -5 is stored as 0.
                pInBytes.Value = Math.Max(0, ev.InBytes);
                pOutBytes.Value = Math.Max(0, ev.OutBytes);
                pListed.Value = ev.Listed ? 1 : 0;
                // A level is kept only when its Listed flag is true, so a level on an unlisted
                // side is stored as an empty string.
                pListedLevel.Value = ev.Listed ? (ev.ListedLevel ?? string.Empty) : string.Empty;
                pSrcListed.Value = ev.SrcListed ? 1 : 0;
                pSrcListedLevel.Value = ev.SrcListed ? (ev.SrcListedLevel ?? string.Empty) : string.Empty;
                pDstListed.Value = ev.DstListed ? 1 : 0;
                pDstListedLevel.Value = ev.DstListed ? (ev.DstListedLevel ?? string.Empty) : string.Empty;
                pFlowState.Value = (ev.FlowState ?? string.Empty).Trim();
                pSrcCountry.Value = ev.SrcCountry ?? string.Empty;
                pSrcASN.Value = ev.SrcAsn ?? string.Empty;
                pSrcAsnOrg.Value = ev.SrcAsnOrg ?? string.Empty;
                pSrcLat.Value = ev.SrcLat.HasValue ? ev.SrcLat.Value : DBNull.Value;
                pSrcLon.Value = ev.SrcLon.HasValue ? ev.SrcLon.Value : DBNull.Value;
                pDstCountry.Value = ev.DstCountry ?? string.Empty;
                pDstASN.Value = ev.DstAsn ?? string.Empty;
                pDstAsnOrg.Value = ev.DstAsnOrg ?? string.Empty;
                pDstLat.Value = ev.DstLat.HasValue ? ev.DstLat.Value : DBNull.Value;
                pDstLon.Value = ev.DstLon.HasValue ? ev.DstLon.Value : DBNull.Value;
                // ExecuteNonQuery returns 1 for a new row and 0 when INSERT OR IGNORE skips it,
                // and inserted accumulates those results.
                inserted += cmd.ExecuteNonQuery();

                // This upsert runs whether or not the event row itself was new.
                if (!string.IsNullOrWhiteSpace(appKey))
                {
                    ppAppKey.Value = appKey;
                    ppAppPath.Value = appPath;
                    ppAppLastSeen.Value = ev.TimestampUtc.UtcDateTime.ToString("O");
                    ppAppLastVerdict.Value = verdictName;
                    appUpsertCmd.ExecuteNonQuery();
                }

                var hitEvent = new BlocklistHitEvent { SecurityEvent = ev };
                var hitValues = new BlocklistHitNormalizedValues { appPath = appPath, protocolName = protocolName, verdictName = verdictName };
                // Persist one blocklist hit row per listed endpoint.
                // If both sides are listed, persist both rows so role remains explicitly tagged.
                var wrotePerSide = false;
                // wrotePerSide records whether either side produced a hit, so the generic Listed
                // fallback below runs only when neither side qualified under IsListedOrTagged.
                if (IsListedOrTagged(ev.SrcListed, ev.SrcListedLevel))
                {
                    InsertBlocklistHit(
                        "src", ev.SrcIp, ev.SrcPort, ev.SrcListed, ev.SrcListedLevel, ev.SrcCountry, ev.SrcAsn, ev.SrcAsnOrg,
                        ref hitCommand, ref hitEvent, ref hitValues);
                    wrotePerSide = true;
                }

                if (IsListedOrTagged(ev.DstListed, ev.DstListedLevel))
                {
                    InsertBlocklistHit(
                        "dst", ev.DstIp, ev.DstPort, ev.DstListed, ev.DstListedLevel, ev.DstCountry, ev.DstAsn, ev.DstAsnOrg,
                        ref hitCommand, ref hitEvent, ref hitValues);
                    wrotePerSide = true;
                }

                // Fallback for events that only carry the generic Listed fields.
                if (!wrotePerSide && IsListedOrTagged(ev.Listed, ev.ListedLevel))
                {
                    // Without per-side data, the generic flag and level are applied to both
                    // endpoints. This gives one src row and one dst row, each with its own IP,
                    // port and geo fields.
                    InsertBlocklistHit(
                        "src", ev.SrcIp, ev.SrcPort, ev.Listed, ev.ListedLevel, ev.SrcCountry, ev.SrcAsn, ev.SrcAsnOrg,
                        ref hitCommand, ref hitEvent, ref hitValues);

                    InsertBlocklistHit(
                        "dst", ev.DstIp, ev.DstPort, ev.Listed, ev.ListedLevel, ev.DstCountry, ev.DstAsn, ev.DstAsnOrg,
                        ref hitCommand, ref hitEvent, ref hitValues);
                }
            }

            // Negative record ids are clamped to 0 before taking the maximum. Ids 5, -3 and 9 give
            // 9, while a batch of only non-positive ids gives 0 and leaves last_record_id
            // unwritten.
            var batchMaxRecordId = events.Count > 0
                ? events.Max(e => Math.Max(0, e.RecordId))
                : 0L;
            // The new total is the cached count plus the rows added in this batch, never below 0;
            // for example, a cache of 1000 and 3 new rows stores 1003. Interlocked.Read gives an
            // untorn 64-bit read of the cache field.
            var nextEventCount = Math.Max(0L, Interlocked.Read(ref _eventCountCache) + inserted);
            SetStateValue(_connection, tx, "event_count", nextEventCount.ToString());
            if (batchMaxRecordId > 0)
            {
                // The stored last_record_id never moves backward: a cached 120 with a batch
                // maximum of 90 still stores 120.
                var nextLastRecordId = Math.Max(Interlocked.Read(ref _lastRecordIdCache), batchMaxRecordId);
                SetStateValue(_connection, tx, "last_record_id", nextLastRecordId.ToString());
            }

            // Caches are adjusted only after Commit returns, so a commit that throws leaves them
            // unchanged.
            tx.Commit();
            if (inserted > 0)
                AdjustEventCountCache(inserted);
            if (batchMaxRecordId > 0)
                SetLastRecordIdCache(batchMaxRecordId);
            return Task.FromResult(inserted);
        }
    }

    /// <summary>
    /// Aggregation happens before the lock, so only the database writes are serialized, and
    /// cancellation during aggregation leaves the database untouched.
    /// </summary>
    public Task InsertAppBandwidthUsageAsync(
    IReadOnlyList<SecurityEventRecord> events,
    CancellationToken cancellationToken)
    {
        if (events.Count == 0)
            return Task.CompletedTask;

        // Keyed by app key and the aligned bucket's ISO text; each entry holds the latest
        // non-blank path and the summed in and out bytes.
        var buckets = new Dictionary<(string AppKey, string BucketUtc), (string AppPath, long InBytes, long OutBytes)>();

        foreach (var ev in events)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An event whose resolved in and out byte counts are both zero or negative contributes
            // nothing and is skipped.
            var (bandwidthInBytes, bandwidthOutBytes) = ResolvePersistedBandwidthUsage(ev);
            if (bandwidthInBytes <= 0 && bandwidthOutBytes <= 0)
                continue;

            var storedPath = AppIdentity.NormalizeForStorage(ev.AppPath);
            // Here the key is derived from the already normalized storage path, and events with a
            // blank key are dropped.
            var appKey = AppIdentity.NormalizeForKey(storedPath);
            if (string.IsNullOrWhiteSpace(appKey))
                continue;

            // Bucket text uses the same round-trip format as event timestamps, so events that
            // align to the same bucket share one dictionary key.
            var bucketUtc = AlignBandwidthBucketUtc(ev.TimestampUtc).UtcDateTime.ToString("O");
            var key = (appKey, bucketUtc);

            // Two events for one app in one bucket, carrying 100/0 and 50/20 bytes, merge into one
            // entry of 150 in and 20 out. A later event with a blank path keeps the earlier path.
            if (buckets.TryGetValue(key, out var existing))
            {
                buckets[key] = (
                    string.IsNullOrWhiteSpace(storedPath) ? existing.AppPath : storedPath,
                    Math.Max(0L, existing.InBytes) + bandwidthInBytes,
                    Math.Max(0L, existing.OutBytes) + bandwidthOutBytes);
            }
            else
            {
                buckets[key] = (storedPath, bandwidthInBytes, bandwidthOutBytes);
            }
        }

        // If every event was skipped, no lock or transaction is taken.
        if (buckets.Count == 0)
            return Task.CompletedTask;

        lock (_sync)
        {
            using var tx = _connection.BeginTransaction();
            using var cmd = _connection.CreateCommand();
            cmd.Transaction = tx;
            // On conflict, the incoming bytes are added to the stored totals rather than replacing
            // them, so repeated calls for the same bucket accumulate. A blank incoming path keeps
            // the stored path.
            cmd.CommandText = @"INSERT INTO app_bandwidth_usage(
    app_key,
    app_path,
    bucket_utc,
    in_bytes,
    out_bytes
) VALUES(
    $app_key,
    $app_path,
    $bucket_utc,
    $in_bytes,
    $out_bytes
)
ON CONFLICT(app_key, bucket_utc) DO UPDATE SET
    app_path = CASE
        WHEN TRIM(COALESCE(excluded.app_path, '')) <> '' THEN excluded.app_path
        ELSE app_bandwidth_usage.app_path
    END,
    in_bytes = COALESCE(app_bandwidth_usage.in_bytes, 0) + COALESCE(excluded.in_bytes, 0),
    out_bytes = COALESCE(app_bandwidth_usage.out_bytes, 0) + COALESCE(excluded.out_bytes, 0);";

            var pKey = cmd.Parameters.Add("$app_key", SqliteType.Text);
            var pPath = cmd.Parameters.Add("$app_path", SqliteType.Text);
            var pBucket = cmd.Parameters.Add("$bucket_utc", SqliteType.Text);
            var pIn = cmd.Parameters.Add("$in_bytes", SqliteType.Integer);
            var pOut = cmd.Parameters.Add("$out_bytes", SqliteType.Integer);

            // Cancellation between rows throws before Commit, so the transaction is rolled back
            // and none of the buckets are saved.
            foreach (var kvp in buckets)
            {
                cancellationToken.ThrowIfCancellationRequested();

                pKey.Value = kvp.Key.AppKey;
                pPath.Value = kvp.Value.AppPath ?? string.Empty;
                pBucket.Value = kvp.Key.BucketUtc;
                pIn.Value = Math.Max(0L, kvp.Value.InBytes);
                pOut.Value = Math.Max(0L, kvp.Value.OutBytes);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }

        return Task.CompletedTask;
    }
}
