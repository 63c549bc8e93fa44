/*
 * Runs read-only SQLite queries behind an app detail event list, a per-app summary table, per-app
 * bandwidth chart series, Network Health target lists and the latest ping for each target. Each
 * public method opens its own connection through OpenReadConnection and builds a parameterized
 * command. It reads every row synchronously, checking the cancellation token once per row, and
 * returns an already completed Task. Before querying, the detail-event query widens the requested
 * app key into related keys through ResolveAppDetailQueryKeys, which uses the three private
 * identity helpers to match event_apps rows that share one executable base name. Free-text filters
 * are split by SplitSearchTerms, and each term gets its own numbered LIKE parameter.
 */
using System.IO;
using System.Text;
using GarvaTor.Core.Models;
using Microsoft.Data.Sqlite;

namespace GarvaTor.Storage.Repositories;

public sealed partial class SqliteEventRepository : IEventRepository, IDisposable
{
    /// <summary>
    /// Loads all persisted events for one app over a UTC date window for Details table rendering.
    /// </summary>
    /// <param name="appKey">Normalized app identity key.</param>
    /// <param name="fromUtc">Inclusive UTC window start.</param>
    /// <param name="toUtc">Inclusive UTC window end.</param>
    /// <param name="limit">Maximum rows to return, newest first before final ascending sort by record id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Persisted security events in ascending <c>record_id</c> order.</returns>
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
        // A key that normalizes to blank returns an empty list before any connection is opened.
        string normalizedAppKey = AppIdentity.NormalizeForKey(appKey);
        if (string.IsNullOrWhiteSpace(normalizedAppKey))
        {
            return Task.FromResult<IReadOnlyList<SecurityEventRecord>>(Array.Empty<SecurityEventRecord>());
        }

        // A null or whitespace IP term becomes empty, which turns the IP filter off below.
        string normalizedIpTerm = (ipTerm ?? string.Empty).Trim();
        List<string> searchTerms = SplitSearchTerms(searchText);
        // Negative cursors are clamped to 0, and 0 selects the newest-window mode instead of
        // paging forward from a record id.
        long normalizedAfterRecordId = Math.Max(0L, afterRecordId);

        using SqliteConnection conn = OpenReadConnection();
        // Each resolved key gets its own numbered parameter; three keys give $appKey0, $appKey1
        // and $appKey2, so key values never enter the SQL text.
        List<string> matchingAppKeys = ResolveAppDetailQueryKeys(conn, normalizedAppKey);
        using SqliteCommand cmd = conn.CreateCommand();
        List<string> keyParameterNames = new();
        for (int i = 0; i < matchingAppKeys.Count; i++)
        {
            string parameterName = $"$appKey{i}";
            keyParameterNames.Add(parameterName);
            cmd.Parameters.AddWithValue(parameterName, matchingAppKeys[i]);
        }

        // The stored column is lowercased before comparison; ResolveAppDetailQueryKeys lowercases
        // the keys it adds from event_apps.
        string appKeyPredicate = "LOWER(app_key) IN (" + string.Join(", ", keyParameterNames) + ")";

        StringBuilder sql = new();
        // With a cursor, the query returns the oldest matching rows after that record id in
        // ascending order. Without one, an inner subquery takes the newest rows and the outer
        // query re-sorts them ascending. Example: with limit 100 and 250 matches, the newest 100
        // by record_id come back, oldest first.
        if (normalizedAfterRecordId > 0L)
        {
            sql.AppendLine("""
SELECT *
FROM events_expanded
WHERE
""");
            sql.Append("  ").Append(appKeyPredicate).AppendLine();
            sql.AppendLine("""
  AND record_id > $afterRecordId
  AND ts_utc >= $fromUtc
  AND ts_utc <= $toUtc
""");
        }
        else
        {
            // This opens a subquery that is closed only by the final ORDER BY block, so the IP and
            // text filters appended in between apply inside it, before the DESC limit.
            sql.AppendLine("""
SELECT *
FROM (
    SELECT *
    FROM events_expanded
    WHERE
""");
            sql.Append("  ").Append(appKeyPredicate).AppendLine();
            sql.AppendLine("""
      AND ts_utc >= $fromUtc
      AND ts_utc <= $toUtc
""");
        }

        // IP filtering is exact equality against either endpoint; partial addresses do not match.
        if (!string.IsNullOrWhiteSpace(normalizedIpTerm))
        {
            sql.AppendLine("  AND (src_ip = $ipTerm OR dst_ip = $ipTerm)");
        }

        // Each term adds its own AND clause, so every term must appear somewhere in the
        // space-joined text of all listed columns. NULL columns contribute empty text, and numeric
        // columns are cast to text so ports and coordinates are searchable.
        for (int i = 0; i < searchTerms.Count; i++)
        {
            sql.AppendLine($"""
  AND LOWER(COALESCE(ts_utc,'') || ' ' || COALESCE(verdict,'') || ' ' || COALESCE(direction,'') || ' ' || COALESCE(protocol,'') || ' ' || COALESCE(src_ip,'') || ' ' || COALESCE(CAST(src_port AS TEXT),'') || ' ' || COALESCE(dst_ip,'') || ' ' || COALESCE(CAST(dst_port AS TEXT),'') || ' ' || COALESCE(rule_name,'') || ' ' || COALESCE(provider,'') || ' ' || COALESCE(flow_state,'') || ' ' || COALESCE(src_country,'') || ' ' || COALESCE(src_asn,'') || ' ' || COALESCE(src_asn_org,'') || ' ' || COALESCE(CAST(src_lat AS TEXT),'') || ' ' || COALESCE(CAST(src_lon AS TEXT),'') || ' ' || COALESCE(dst_country,'') || ' ' || COALESCE(dst_asn,'') || ' ' || COALESCE(dst_asn_org,'') || ' ' || COALESCE(CAST(dst_lat AS TEXT),'') || ' ' || COALESCE(CAST(dst_lon AS TEXT),'')) LIKE $term{i}
""");
            // The term is wrapped in % for a substring match; any % or _ inside it keeps its LIKE
            // wildcard meaning. SQLite LIKE is case-insensitive for ASCII letters by default.
            cmd.Parameters.AddWithValue($"$term{i}", "%" + searchTerms[i] + "%");
        }

        if (normalizedAfterRecordId > 0L)
        {
            sql.AppendLine("""
ORDER BY record_id ASC
LIMIT $limit;
""");
        }
        else
        {
            sql.AppendLine("""
    ORDER BY record_id DESC
    LIMIT $limit
)
ORDER BY record_id ASC;
""");
        }

        cmd.CommandText = sql.ToString();
        // The window bounds are bound as round-trip ("O") strings of the UTC instants, and ts_utc
        // is compared to them as text.
        cmd.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        // A limit of zero or less still returns at most one row.
        cmd.Parameters.AddWithValue("$limit", Math.Max(1, limit));
        // These two parameters are bound every time, but they are referenced only when the cursor
        // clause or the IP clause was appended.
        cmd.Parameters.AddWithValue("$afterRecordId", normalizedAfterRecordId);
        cmd.Parameters.AddWithValue("$ipTerm", normalizedIpTerm);

        var rows = new List<SecurityEventRecord>();
        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Cancellation is checked after each row is read; the exception discards the rows
            // collected so far.
            cancellationToken.ThrowIfCancellationRequested();
            rows.Add(ReadSecurityEventRecord(reader));
        }

        return Task.FromResult<IReadOnlyList<SecurityEventRecord>>(rows);
    }

    /// <summary>
    /// Heuristic: display path or app key looks like a local exe identity (not the system, service or r32: identities).
    /// When true, Details queries also include rows that share the same executable basename.
    /// </summary>
    private static bool IsProgramIdentityFamilyCandidate(string normalizedAppKey)
    {
        // The prefix and "system" checks ignore case, so "SVC:x" is also rejected. Any other
        // non-blank key, with or without a directory part, counts as a candidate.
        if (string.IsNullOrWhiteSpace(normalizedAppKey))
            return false;

        if (normalizedAppKey.Equals("system", StringComparison.OrdinalIgnoreCase))
            return false;
        if (normalizedAppKey.StartsWith("svc:", StringComparison.OrdinalIgnoreCase) ||
            normalizedAppKey.StartsWith("r32:", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// "powershell.exe" counts as base-name-only, while any key containing a backslash or forward
    /// slash does not.
    /// </summary>
    private static bool IsBaseNameOnlyIdentity(string normalizedAppKey)
    {
        return !string.IsNullOrWhiteSpace(normalizedAppKey) &&
               !normalizedAppKey.Contains('\\') &&
               !normalizedAppKey.Contains('/');
    }

    private static string GetExecutableBaseName(string appIdentity)
    {
        if (string.IsNullOrWhiteSpace(appIdentity))
            return string.Empty;

        try
        {
            // The reserved-identity checks run on the storage-normalized form, so a raw identity
            // that normalizes to a service or r32 key yields no base name.
            string normalized = AppIdentity.NormalizeForStorage(appIdentity);
            if (normalized.StartsWith("svc:", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("system", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("r32:", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            // The name is the text after the last backslash or forward slash, on any platform.
            // Any exception from normalization yields an empty string, and callers treat that as
            // "no family".
            string fileName = normalized[(normalized.LastIndexOfAny(['\\', '/']) + 1)..];
            // A full path ending in \powershell.exe yields "powershell.exe". A path ending in a
            // separator yields an empty name, which callers treat as having no family.
            return fileName.ToLowerInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Expands Details query scope to rows whose display path or app key is either exactly the requested
    /// identity, or the same executable basename (case-insensitive), anchored on the <c>event_apps</c> table.
    /// Callers that select a base-name-only row (for example <c>powershell.exe</c>) still match full paths.
    /// </summary>
    private static List<string> ResolveAppDetailQueryKeys(SqliteConnection conn, string normalizedAppKey)
    {
        // The set ignores case, so keys differing only in letter case collapse into one query key.
        // The requested key is always in the result.
        HashSet<string> merged = new(StringComparer.OrdinalIgnoreCase)
        {
            normalizedAppKey
        };

        // Non-candidates skip the lookup and return only the requested key.
        if (!IsProgramIdentityFamilyCandidate(normalizedAppKey))
            return new List<string>(merged);

        string targetBaseName = GetExecutableBaseName(normalizedAppKey);
        // An empty base name stops the lookup, because a suffix pattern of just a backslash would
        // match every path.
        if (string.IsNullOrWhiteSpace(targetBaseName))
            return new List<string>(merged);

        // The shape of the selected identity decides how wide the family is; see the inclusion
        // rule in the loop below.
        bool selectedIsBaseOnlyIdentity = IsBaseNameOnlyIdentity(normalizedAppKey);

        using SqliteCommand cmd = conn.CreateCommand();
        // The SQL is only a prefilter: exact key or path, the bare base name, or a
        // backslash-separated path ending in that name. The loop below re-checks each row.
        cmd.CommandText = """
SELECT app_key, app_path
FROM event_apps
WHERE LOWER(app_key) = $exactKey
   OR LOWER(app_path) = $exactKey
   OR LOWER(app_key) = $baseKey
   OR LOWER(app_path) = $baseKey
   OR LOWER(app_key) LIKE $suffixKey
   OR LOWER(app_path) LIKE $suffixKey;
""";
        cmd.Parameters.AddWithValue("$exactKey", normalizedAppKey);
        cmd.Parameters.AddWithValue("$baseKey", targetBaseName);
        // The suffix pattern uses a backslash separator, so forward-slash paths match only through
        // the exact or bare-name conditions. Any _ in the base name acts as a LIKE wildcard, and
        // rows it over-matches fail the loop's base-name check.
        cmd.Parameters.AddWithValue("$suffixKey", "%\\" + targetBaseName);

        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string appKey = (Convert.ToString(reader["app_key"]) ?? string.Empty).Trim();
            string appPath = (Convert.ToString(reader["app_path"]) ?? string.Empty).Trim();
            // The stored path is preferred over the key as the identity to compare, falling back
            // to the key when the path is blank.
            string displayPath = string.IsNullOrWhiteSpace(appPath) ? appKey : appPath;

            // The base names must be exactly equal (ignoring case). A row that slipped through a
            // LIKE wildcard but has a different file name is dropped here.
            if (!GetExecutableBaseName(displayPath).Equals(targetBaseName, StringComparison.OrdinalIgnoreCase))
                continue;

            string candidateNormalized = AppIdentity.NormalizeForKey(displayPath);
            if (string.IsNullOrWhiteSpace(candidateNormalized))
                continue;

            // Selecting a bare name pulls in every full path with that name. Selecting a full path
            // adds only itself and bare-name rows; for example, selecting the tool.exe under
            // folder a includes "tool.exe" rows but not the tool.exe under folder b.
            bool include =
                selectedIsBaseOnlyIdentity ||
                candidateNormalized.Equals(normalizedAppKey, StringComparison.OrdinalIgnoreCase) ||
                IsBaseNameOnlyIdentity(candidateNormalized);

            if (!include)
                continue;

            // The stored app_key is preferred and lowercased, because the detail predicate
            // compares LOWER(app_key) against these values.
            string queryKey = (string.IsNullOrWhiteSpace(appKey) ? candidateNormalized : appKey)
                .Trim()
                .ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(queryKey))
                merged.Add(queryKey);
        }

        return new List<string>(merged);
    }

    /// <summary>
    /// Loads per-app summary counters and optional utilization totals over a UTC date window.
    /// </summary>
    /// <param name="fromUtc">Inclusive UTC window start.</param>
    /// <param name="toUtc">Inclusive UTC window end.</param>
    /// <param name="limit">Maximum summary rows to return.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Per-app summary projection stored in SQLite.</returns>
    public Task<IReadOnlyList<AppSummaryRecord>> QueryAppsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        CancellationToken cancellationToken)
    {
        using SqliteConnection conn = OpenReadConnection();
        using SqliteCommand cmd = conn.CreateCommand();
        // The allow/block direction counters count only rows whose provider is "security", while
        // the flow-state counters count any provider. The WHERE clause on v.name drops events
        // without a known allow or block verdict even though the join is LEFT. Every app row is
        // listed, with zeros when it has no events or bandwidth in the window. The limit applies
        // after sorting by lowercased path.
        cmd.CommandText = """
WITH event_counts AS (
    SELECT e.app_id,
           SUM(CASE WHEN LOWER(COALESCE(p.name, ''))='security' AND LOWER(v.name)='allow' AND LOWER(d.name) IN ('in', 'inbound') THEN 1 ELSE 0 END) AS in_allow,
           SUM(CASE WHEN LOWER(COALESCE(p.name, ''))='security' AND LOWER(v.name)='allow' AND LOWER(d.name) IN ('out', 'outbound') THEN 1 ELSE 0 END) AS out_allow,
           SUM(CASE WHEN LOWER(COALESCE(p.name, ''))='security' AND LOWER(v.name)='block' AND LOWER(d.name) IN ('in', 'inbound') THEN 1 ELSE 0 END) AS in_block,
           SUM(CASE WHEN LOWER(COALESCE(p.name, ''))='security' AND LOWER(v.name)='block' AND LOWER(d.name) IN ('out', 'outbound') THEN 1 ELSE 0 END) AS out_block,
           SUM(CASE WHEN LOWER(COALESCE(e.flow_state, '')) = 'initiate' THEN 1 ELSE 0 END) AS initiate_count,
           SUM(CASE WHEN LOWER(COALESCE(e.flow_state, '')) = 'reply' THEN 1 ELSE 0 END) AS reply_count,
           SUM(CASE WHEN LOWER(COALESCE(e.flow_state, '')) = 'stateful' THEN 1 ELSE 0 END) AS stateful_count
    FROM events e
    LEFT JOIN event_verdicts v ON v.verdict_id = e.verdict_id
    LEFT JOIN event_directions d ON d.direction_id = e.direction_id
    LEFT JOIN event_providers p ON p.provider_id = e.provider_id
    WHERE LOWER(v.name) IN ('allow', 'block') AND e.ts_utc >= $fromUtc AND e.ts_utc <= $toUtc
    GROUP BY e.app_id
),
app_usage AS (
    SELECT abu.app_key,
           SUM(COALESCE(abu.in_bytes, 0)) AS in_bytes,
           SUM(COALESCE(abu.out_bytes, 0)) AS out_bytes
    FROM app_bandwidth_usage abu
    WHERE abu.bucket_utc >= $fromUtc AND abu.bucket_utc <= $toUtc
    GROUP BY abu.app_key
)
SELECT a.app_path,
       COALESCE(a.last_seen_utc, ''),
       COALESCE(ec.in_allow, 0),
       COALESCE(ec.out_allow, 0),
       COALESCE(ec.in_block, 0),
       COALESCE(ec.out_block, 0),
       COALESCE(ec.initiate_count, 0),
       COALESCE(ec.reply_count, 0),
       COALESCE(ec.stateful_count, 0),
       COALESCE(au.in_bytes, 0),
       COALESCE(au.out_bytes, 0)
FROM apps a
LEFT JOIN event_apps ea ON ea.app_key = a.app_key
LEFT JOIN event_counts ec ON ec.app_id = ea.app_id
LEFT JOIN app_usage au ON au.app_key = a.app_key
ORDER BY LOWER(a.app_path)
LIMIT $limit;
""";
        cmd.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        // As in the detail query, a limit of zero or less still returns one row.
        cmd.Parameters.AddWithValue("$limit", Math.Max(1, limit));

        var rows = new List<AppSummaryRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Columns are read by position, so any change to the SELECT order must be matched
            // here. A count above Int32.MaxValue would make Convert.ToInt32 throw
            // OverflowException.
            rows.Add(new AppSummaryRecord(
                AppPath: Convert.ToString(reader[0]) ?? string.Empty,
                LastSeenUtc: Convert.ToString(reader[1]) ?? string.Empty,
                InAllow: Convert.ToInt32(reader[2]),
                OutAllow: Convert.ToInt32(reader[3]),
                InBlock: Convert.ToInt32(reader[4]),
                OutBlock: Convert.ToInt32(reader[5]),
                InitiateCount: Convert.ToInt32(reader[6]),
                ReplyCount: Convert.ToInt32(reader[7]),
                StatefulCount: Convert.ToInt32(reader[8]),
                InBytes: Convert.ToInt64(reader[9]),
                OutBytes: Convert.ToInt64(reader[10])));
        }

        return Task.FromResult<IReadOnlyList<AppSummaryRecord>>(rows);
    }

    /// <summary>
    /// Loads persisted per-app per-bucket bandwidth usage samples within a UTC window.
    /// Data is only available for windows where bandwidth telemetry was persisted at the time.
    /// Aggregates to the requested bucket size so repeated polling produces a stable chart series.
    /// </summary>
    /// <param name="appKey">Normalized app identity key.</param>
    /// <param name="fromUtc">Inclusive UTC window start.</param>
    /// <param name="toUtc">Inclusive UTC window end.</param>
    /// <param name="bucketSeconds">Target aggregation bucket size in seconds.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Ordered bandwidth bucket records for the requested app and window.</returns>
    public Task<IReadOnlyList<AppBandwidthBucketRecord>> QueryAppBandwidthSeriesAsync(
        string appKey,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int bucketSeconds,
        string includeText,
        string excludeText,
        CancellationToken cancellationToken)
    {
        // The bucket size is held between 30 seconds and one day; for example, 10 becomes 30 and
        // 100000 becomes 86400.
        int normalizedBucketSeconds = Math.Clamp(bucketSeconds, 30, 86400);
        // A null key becomes empty, and an empty normalized key makes the SQL condition "$appKey =
        // ''" true, returning every app.
        string normalizedAppKey = AppIdentity.NormalizeForKey(appKey ?? string.Empty);
        List<string> includeTerms = SplitSearchTerms(includeText);
        List<string> excludeTerms = SplitSearchTerms(excludeText);
        using SqliteConnection conn = OpenReadConnection();
        using SqliteCommand cmd = conn.CreateCommand();
        var sql = new StringBuilder();
        // strftime('%s') turns bucket_utc into Unix seconds. A value it cannot parse gives NULL,
        // which the outer query drops with "unix_ts IS NOT NULL".
        sql.AppendLine("""
WITH filtered AS (
    SELECT abu.app_key,
           abu.app_path,
           CAST(strftime('%s', abu.bucket_utc) AS INTEGER) AS unix_ts,
           COALESCE(abu.in_bytes, 0) AS in_usage,
           COALESCE(abu.out_bytes, 0) AS out_usage
    FROM app_bandwidth_usage abu
    WHERE abu.bucket_utc >= $fromUtc AND abu.bucket_utc <= $toUtc
      AND ($appKey = '' OR abu.app_key = $appKey)
""");

        // Include terms are ORed, so a row is kept when any one matches its path or key.
        if (includeTerms.Count > 0)
        {
            sql.Append("  AND (");
            for (int i = 0; i < includeTerms.Count; i++)
            {
                if (i > 0)
                {
                    sql.Append(" OR ");
                }

                sql.Append($"LOWER(COALESCE(abu.app_path,'') || ' ' || COALESCE(abu.app_key,'')) LIKE $includeTerm{i}");
                cmd.Parameters.AddWithValue($"$includeTerm{i}", "%" + includeTerms[i] + "%");
            }
            sql.AppendLine(")");
        }

        // Exclude terms are ANDed as NOT LIKE, so a row matching any exclude term is dropped.
        for (int i = 0; i < excludeTerms.Count; i++)
        {
            sql.AppendLine($"  AND LOWER(COALESCE(abu.app_path,'') || ' ' || COALESCE(abu.app_key,'')) NOT LIKE $excludeTerm{i}");
            cmd.Parameters.AddWithValue($"$excludeTerm{i}", "%" + excludeTerms[i] + "%");
        }

        // Integer division floors each sample to its bucket start; with 300-second buckets, a
        // sample at Unix second 1000 lands in bucket 900. Grouping by app_key gives one row per
        // app per bucket, and MAX(app_path) picks one path when several share a key. Buckets whose
        // totals are both zero are dropped.
        sql.AppendLine("""
)
SELECT MAX(app_path) AS app_path,
       ((unix_ts / $bucketSeconds) * $bucketSeconds) AS bucket_start_unix,
       SUM(in_usage) AS in_bytes,
       SUM(out_usage) AS out_bytes
FROM filtered
WHERE unix_ts IS NOT NULL
GROUP BY app_key, bucket_start_unix
HAVING SUM(in_usage) > 0 OR SUM(out_usage) > 0
ORDER BY bucket_start_unix ASC, LOWER(MAX(app_path)) ASC;
""");

        cmd.CommandText = sql.ToString();
        cmd.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        cmd.Parameters.AddWithValue("$bucketSeconds", normalizedBucketSeconds);
        cmd.Parameters.AddWithValue("$appKey", normalizedAppKey);

        var rows = new List<AppBandwidthBucketRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            string appPath = Convert.ToString(reader["app_path"]) ?? string.Empty;
            long bucketStartUnix = Convert.ToInt64(reader["bucket_start_unix"]);
            // The bucket start becomes a DateTimeOffset with a zero offset.
            var bucketUtc = DateTimeOffset.FromUnixTimeSeconds(bucketStartUnix);
            // A NULL sum becomes 0 through DbNullableLong.
            long inBytes = DbNullableLong(reader["in_bytes"]) ?? 0L;
            long outBytes = DbNullableLong(reader["out_bytes"]) ?? 0L;
            rows.Add(new AppBandwidthBucketRecord(appPath, bucketUtc, inBytes, outBytes));
        }

        return Task.FromResult<IReadOnlyList<AppBandwidthBucketRecord>>(rows);
    }

    /// <summary>
    /// Loads persisted Network Health target definitions ordered by display name and address.
    /// </summary>
    /// <param name="enabledOnly">True to return only enabled targets.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Persisted target definitions.</returns>
    public Task<IReadOnlyList<NetworkHealthTargetRecord>> QueryNetworkHealthTargetsAsync(
        bool enabledOnly,
        CancellationToken cancellationToken)
    {
        using SqliteConnection conn = OpenReadConnection();
        using SqliteCommand cmd = conn.CreateCommand();
        // Passing 0 for $enabledOnly disables the enabled filter. Enabled targets sort first, then
        // by label and address, both ignoring case. NULL columns come back as empty text or 0.
        cmd.CommandText = """
SELECT target_id,
       COALESCE(label, '') AS label,
       COALESCE(ip_address, '') AS ip_address,
       COALESCE(enabled, 0) AS enabled,
       COALESCE(created_utc, '') AS created_utc,
       COALESCE(updated_utc, '') AS updated_utc
FROM network_health_targets
WHERE ($enabledOnly = 0 OR enabled <> 0)
ORDER BY enabled DESC, LOWER(label) ASC, LOWER(ip_address) ASC;
""";
        // The flag is bound as 1 or 0 to match the integer test in the WHERE clause.
        cmd.Parameters.AddWithValue("$enabledOnly", enabledOnly ? 1 : 0);

        var rows = new List<NetworkHealthTargetRecord>();
        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Any non-zero enabled value reads as true.
            rows.Add(new NetworkHealthTargetRecord(
                TargetId: Convert.ToInt64(reader["target_id"]),
                Label: Convert.ToString(reader["label"]) ?? string.Empty,
                IpAddress: Convert.ToString(reader["ip_address"]) ?? string.Empty,
                Enabled: Convert.ToInt32(reader["enabled"]) != 0,
                CreatedUtc: Convert.ToString(reader["created_utc"]) ?? string.Empty,
                UpdatedUtc: Convert.ToString(reader["updated_utc"]) ?? string.Empty));
        }

        return Task.FromResult<IReadOnlyList<NetworkHealthTargetRecord>>(rows);
    }

    /// <summary>
    /// Loads the latest persisted ping row for each known target.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Latest ping rows keyed by target id.</returns>
    public Task<IReadOnlyDictionary<long, NetworkHealthPingRecord>> QueryLatestNetworkHealthPingsAsync(
        CancellationToken cancellationToken)
    {
        using SqliteConnection conn = OpenReadConnection();
        using SqliteCommand cmd = conn.CreateCommand();
        // "Latest" means the highest ping_id per target, not the greatest ts_utc. The join back on
        // ping_id yields that one row.
        cmd.CommandText = """
SELECT p.ping_id,
       p.target_id,
       p.ts_utc,
       p.success,
       p.latency_ms,
       COALESCE(p.error, '') AS error
FROM network_health_pings p
INNER JOIN (
    SELECT target_id, MAX(ping_id) AS max_ping_id
    FROM network_health_pings
    GROUP BY target_id
) latest ON latest.max_ping_id = p.ping_id
ORDER BY p.target_id ASC;
""";

        var rows = new Dictionary<long, NetworkHealthPingRecord>();
        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            long pingId = Convert.ToInt64(reader["ping_id"]);
            long targetId = Convert.ToInt64(reader["target_id"]);
            // DateTimeOffset.Parse throws FormatException on an empty or unparsable timestamp. A
            // string without an offset is read as local time.
            var tsUtc = DateTimeOffset.Parse(Convert.ToString(reader["ts_utc"]) ?? string.Empty);
            bool success = Convert.ToInt32(reader["success"]) != 0;
            // A NULL latency stays null instead of becoming 0.
            double? latencyMs = reader["latency_ms"] == DBNull.Value
                ? null
                : Convert.ToDouble(reader["latency_ms"]);
            var row = new NetworkHealthPingRecord(
                PingId: pingId,
                TargetId: targetId,
                TimestampUtc: tsUtc,
                Success: success,
                LatencyMs: latencyMs,
                Error: Convert.ToString(reader["error"]) ?? string.Empty);
            // Assigning through the indexer rather than calling Add means a repeated target id
            // replaces the earlier entry instead of throwing.
            rows[row.TargetId] = row;
        }

        return Task.FromResult<IReadOnlyDictionary<long, NetworkHealthPingRecord>>(rows);
    }
}
