/*
 * Reads paged, filtered views of security events, DNS queries and blocklist hits from SQLite, and
 * writes DNS queries with their content-filter results. Each query method opens its own connection
 * through OpenReadConnection, gets the match total, picks a page from it and returns that page
 * with the total and the offset it actually used. The security-event tail path takes its total
 * from a window function inside the page query instead of running a separate COUNT. Every page
 * comes back in ascending record order, but security-event offsets count back from the newest
 * record while DNS and blocklist offsets count forward from the oldest. The DNS insert runs under
 * _sync on the shared _connection in one transaction, and it keeps the stored dns_event_count row
 * and the in-memory _dnsEventCountCache in step.
 */
using System.Data.Common;
using GarvaTor.Core.Models;
using Microsoft.Data.Sqlite;
using System.Text;

namespace GarvaTor.Storage.Repositories;

public sealed partial class SqliteEventRepository : IEventRepository, IDisposable
{
    /// <summary>
    /// Executes the QueryEventsPageAsync operation.
    /// </summary>
    public Task<(IReadOnlyList<SecurityEventRecord> Events, int TotalCount, int Offset)> QueryEventsPageAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        int offset,
        string? searchText,
        bool latest,
        bool listedOnly,
        CancellationToken cancellationToken)
    {
        // SplitSearchTerms turns the free text into terms, and each term adds its own AND clause
        // below, so a row must contain every term somewhere in its joined columns.
        var terms = SplitSearchTerms(searchText);
        // A limit of zero or less is raised to one, so every query asks for at least one row and
        // maxOffset arithmetic never sees a zero page.
        var pageSize = Math.Max(1, limit);

        // The connection is disposed when the method returns; using declarations are disposed in
        // reverse order, so commands and readers close before it.
        using var connection = OpenReadConnection();
        // Without the latest flag and with an offset of zero or less, the newest page is fetched
        // in one statement that also carries the total. That skips the COUNT query the general
        // path runs, and it returns the same rows the general path would return at offset 0.
        if (!latest && offset <= 0)
        {
            using var tailCommand = connection.CreateCommand();
            var tailSql = new StringBuilder(
                """
                WITH filtered AS (
                    SELECT *
                    FROM events_expanded
                    WHERE ts_utc >= $fromUtc
                      AND ts_utc <= $toUtc
                      AND ($listedOnly = 0 OR listed = 1)
                """);
            // Each term binds as $term0, $term1 and so on. COALESCE turns each null column into an
            // empty string because concatenating NULL with || yields NULL, which would make the
            // row fail every LIKE. The lowered row text is then matched against %term%, so a term
            // can hit anywhere, even inside a number.
            for (var index = 0; index < terms.Count; index++)
            {
                tailSql.AppendLine($"  AND LOWER(COALESCE(ts_utc,'') || ' ' || COALESCE(CAST(record_id AS TEXT),'') || ' ' || COALESCE(verdict,'') || ' ' || COALESCE(direction,'') || ' ' || COALESCE(protocol,'') || ' ' || COALESCE(src_ip,'') || ' ' || COALESCE(CAST(src_port AS TEXT),'') || ' ' || COALESCE(dst_ip,'') || ' ' || COALESCE(CAST(dst_port AS TEXT),'') || ' ' || COALESCE(app_path,'') || ' ' || COALESCE(CAST(pid AS TEXT),'') || ' ' || COALESCE(rule_name,'') || ' ' || COALESCE(provider,'') || ' ' || COALESCE(CAST(event_id AS TEXT),'') || ' ' || COALESCE(CAST(in_bytes AS TEXT),'') || ' ' || COALESCE(CAST(out_bytes AS TEXT),'') || ' ' || COALESCE(flow_state,'') || ' ' || COALESCE(src_country,'') || ' ' || COALESCE(src_asn,'') || ' ' || COALESCE(src_asn_org,'') || ' ' || COALESCE(CAST(src_lat AS TEXT),'') || ' ' || COALESCE(CAST(src_lon AS TEXT),'') || ' ' || COALESCE(dst_country,'') || ' ' || COALESCE(dst_asn,'') || ' ' || COALESCE(dst_asn_org,'') || ' ' || COALESCE(CAST(dst_lat AS TEXT),'') || ' ' || COALESCE(CAST(dst_lon AS TEXT),'')) LIKE $term{index}");
                tailCommand.Parameters.AddWithValue($"$term{index}", $"%{terms[index]}%");
            }

            // COUNT(1) OVER() is computed over all filtered rows before LIMIT applies, so each
            // returned row carries the full match count. The newest $limit rows are picked in
            // descending order and then re-sorted ascending.
            tailSql.AppendLine(
                """
                ),
                paged AS (
                    SELECT *,
                           COUNT(1) OVER() AS total_count
                    FROM filtered
                    ORDER BY record_id DESC
                    LIMIT $limit
                )
                SELECT *,
                       total_count
                FROM paged
                ORDER BY record_id ASC;
                """);
            tailCommand.CommandText = tailSql.ToString();
            // Both bounds are inclusive and are sent as round-trip UTC strings, so ts_utc is
            // compared as text. That ordering holds only while stored timestamps use the same
            // format.
            tailCommand.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
            tailCommand.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
            // A value of 1 limits rows to listed = 1, and 0 makes the clause true for every row.
            tailCommand.Parameters.AddWithValue("$listedOnly", listedOnly ? 1 : 0);
            tailCommand.Parameters.AddWithValue("$limit", pageSize);

            var tailEvents = new List<SecurityEventRecord>();
            var tailTotal = 0;
            using var tailReader = tailCommand.ExecuteReader();
            while (tailReader.Read())
            {
                // Cancellation is checked only between rows, not while the statement is being
                // prepared or run.
                cancellationToken.ThrowIfCancellationRequested();
                // Every row holds the same total, and taking the maximum simply keeps it. With no
                // matching rows nothing is read, and the total stays 0.
                tailTotal = Math.Max(tailTotal, Convert.ToInt32(tailReader["total_count"]));
                tailEvents.Add(ReadSecurityEventRecord(tailReader));
            }

            // The reported total is never smaller than the rows actually returned, and with an
            // empty page both are 0.
            tailTotal = Math.Max(tailTotal, tailEvents.Count);
            // The tail page always sits at offset 0 from the newest record.
            return Task.FromResult((Events: (IReadOnlyList<SecurityEventRecord>)tailEvents, TotalCount: tailTotal, Offset: 0));
        }

        // On the general path, a separate COUNT with the same filters gives the total that the
        // requested offset is clamped against.
        using var countCommand = connection.CreateCommand();
        var countSql = new StringBuilder(
            """
            SELECT COUNT(1)
            FROM events_expanded
            WHERE ts_utc >= $fromUtc
              AND ts_utc <= $toUtc
              AND ($listedOnly = 0 OR listed = 1)
            """);
        for (var index = 0; index < terms.Count; index++)
        {
            // These must stay the same term clauses as in the page query below, or the total and
            // the page would describe different row sets.
            countSql.AppendLine($"  AND LOWER(COALESCE(ts_utc,'') || ' ' || COALESCE(CAST(record_id AS TEXT),'') || ' ' || COALESCE(verdict,'') || ' ' || COALESCE(direction,'') || ' ' || COALESCE(protocol,'') || ' ' || COALESCE(src_ip,'') || ' ' || COALESCE(CAST(src_port AS TEXT),'') || ' ' || COALESCE(dst_ip,'') || ' ' || COALESCE(CAST(dst_port AS TEXT),'') || ' ' || COALESCE(app_path,'') || ' ' || COALESCE(CAST(pid AS TEXT),'') || ' ' || COALESCE(rule_name,'') || ' ' || COALESCE(provider,'') || ' ' || COALESCE(CAST(event_id AS TEXT),'') || ' ' || COALESCE(CAST(in_bytes AS TEXT),'') || ' ' || COALESCE(CAST(out_bytes AS TEXT),'') || ' ' || COALESCE(flow_state,'') || ' ' || COALESCE(src_country,'') || ' ' || COALESCE(src_asn,'') || ' ' || COALESCE(src_asn_org,'') || ' ' || COALESCE(CAST(src_lat AS TEXT),'') || ' ' || COALESCE(CAST(src_lon AS TEXT),'') || ' ' || COALESCE(dst_country,'') || ' ' || COALESCE(dst_asn,'') || ' ' || COALESCE(dst_asn_org,'') || ' ' || COALESCE(CAST(dst_lat AS TEXT),'') || ' ' || COALESCE(CAST(dst_lon AS TEXT),'')) LIKE $term{index}");
            countCommand.Parameters.AddWithValue($"$term{index}", $"%{terms[index]}%");
        }

        countSql.Append(';');
        countCommand.CommandText = countSql.ToString();
        countCommand.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        countCommand.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        countCommand.Parameters.AddWithValue("$listedOnly", listedOnly ? 1 : 0);

        // A null scalar falls back to 0. That leaves maxOffset at 0 and yields an empty page.
        var totalCount = Convert.ToInt32(countCommand.ExecuteScalar() ?? 0);
        var maxOffset = Math.Max(0, totalCount - pageSize);
        // A requested offset is clamped to the range 0..maxOffset. With 250 matches and a page of
        // 100, an offset of 400 becomes 150. The offset counts back from the newest record, so
        // "latest" takes offset 0.
        var effectiveOffset = latest
            ? 0
            : Math.Max(0, Math.Min(offset, maxOffset));

        // The inner query walks from newest to oldest and skips effectiveOffset rows, then the
        // outer query flips the page to ascending. With 250 matches, a page of 100 and an offset
        // of 100, it returns the records ranked 101 to 200 from the newest, oldest first.
        using var command = connection.CreateCommand();
        var sql = new StringBuilder(
            """
            SELECT *
            FROM (
                SELECT *
                FROM events_expanded
                WHERE ts_utc >= $fromUtc
                  AND ts_utc <= $toUtc
                  AND ($listedOnly = 0 OR listed = 1)
            """);
        for (var index = 0; index < terms.Count; index++)
        {
            sql.AppendLine($"  AND LOWER(COALESCE(ts_utc,'') || ' ' || COALESCE(CAST(record_id AS TEXT),'') || ' ' || COALESCE(verdict,'') || ' ' || COALESCE(direction,'') || ' ' || COALESCE(protocol,'') || ' ' || COALESCE(src_ip,'') || ' ' || COALESCE(CAST(src_port AS TEXT),'') || ' ' || COALESCE(dst_ip,'') || ' ' || COALESCE(CAST(dst_port AS TEXT),'') || ' ' || COALESCE(app_path,'') || ' ' || COALESCE(CAST(pid AS TEXT),'') || ' ' || COALESCE(rule_name,'') || ' ' || COALESCE(provider,'') || ' ' || COALESCE(CAST(event_id AS TEXT),'') || ' ' || COALESCE(CAST(in_bytes AS TEXT),'') || ' ' || COALESCE(CAST(out_bytes AS TEXT),'') || ' ' || COALESCE(flow_state,'') || ' ' || COALESCE(src_country,'') || ' ' || COALESCE(src_asn,'') || ' ' || COALESCE(src_asn_org,'') || ' ' || COALESCE(CAST(src_lat AS TEXT),'') || ' ' || COALESCE(CAST(src_lon AS TEXT),'') || ' ' || COALESCE(dst_country,'') || ' ' || COALESCE(dst_asn,'') || ' ' || COALESCE(dst_asn_org,'') || ' ' || COALESCE(CAST(dst_lat AS TEXT),'') || ' ' || COALESCE(CAST(dst_lon AS TEXT),'')) LIKE $term{index}");
            command.Parameters.AddWithValue($"$term{index}", $"%{terms[index]}%");
        }

        sql.AppendLine(
            """
                ORDER BY record_id DESC
                LIMIT $limit OFFSET $offset
            )
            ORDER BY record_id ASC;
            """);
        command.CommandText = sql.ToString();

        command.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        command.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        command.Parameters.AddWithValue("$limit", pageSize);
        command.Parameters.AddWithValue("$offset", effectiveOffset);
        command.Parameters.AddWithValue("$listedOnly", listedOnly ? 1 : 0);

        var events = new List<SecurityEventRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            events.Add(ReadSecurityEventRecord(reader));
        }

        // The returned offset is the clamped one, so callers learn where the page really lies.
        return Task.FromResult((Events: (IReadOnlyList<SecurityEventRecord>)events, TotalCount: totalCount, Offset: effectiveOffset));
    }

    /// <summary>
    /// Executes the InsertDnsEventsAsync operation.
    /// </summary>
    public Task<int> InsertDnsEventsAsync(IReadOnlyList<DnsQueryRecord> events, CancellationToken cancellationToken)
    {
        // An empty batch returns before taking the lock, so no transaction is opened and the
        // stored count is not rewritten.
        if (events.Count == 0)
        {
            return Task.FromResult(0);
        }

        // _sync guards the shared _connection for the whole batch, so reading the cached count and
        // writing the stored count derived from it happen inside one locked step.
        lock (_sync)
        {
            // Inserts, filter upserts and the count update share this transaction. If any step
            // throws, cancellation included, the transaction is disposed without Commit and the
            // whole batch is rolled back.
            using var transaction = _connection.BeginTransaction();
            using var insertCommand = _connection.CreateCommand();
            insertCommand.Transaction = transaction;
            insertCommand.CommandText =
                """
                INSERT OR IGNORE INTO dns_events(
                    record_id, ts_utc, domain, source_app, pid
                ) VALUES(
                    $record_id, $ts_utc, $domain, $source_app, $pid
                );
                """;

            // Parameters are created once and only their values change per row, so the same
            // command text is reused for the whole batch.
            var recordIdParam = insertCommand.Parameters.Add("$record_id", SqliteType.Integer);
            var tsParam = insertCommand.Parameters.Add("$ts_utc", SqliteType.Text);
            var domainParam = insertCommand.Parameters.Add("$domain", SqliteType.Text);
            var sourceAppParam = insertCommand.Parameters.Add("$source_app", SqliteType.Text);
            var pidParam = insertCommand.Parameters.Add("$pid", SqliteType.Integer);

            using var contentFilterCommand = _connection.CreateCommand();
            contentFilterCommand.Transaction = transaction;
            contentFilterCommand.CommandText =
                """
                INSERT INTO content_filter_hits(
                    dns_record_id,
                    ts_utc,
                    domain,
                    source_app,
                    pid,
                    status,
                    category,
                    rule_list_match
                ) VALUES(
                    $dns_record_id,
                    $ts_utc,
                    $domain,
                    $source_app,
                    $pid,
                    $status,
                    $category,
                    $rule_list_match
                )
                ON CONFLICT(dns_record_id) DO UPDATE SET
                    ts_utc = excluded.ts_utc,
                    domain = excluded.domain,
                    source_app = excluded.source_app,
                    pid = excluded.pid,
                    status = excluded.status,
                    category = excluded.category,
                    rule_list_match = excluded.rule_list_match;
                """;
            var filterRecordIdParam = contentFilterCommand.Parameters.Add("$dns_record_id", SqliteType.Integer);
            var filterTsParam = contentFilterCommand.Parameters.Add("$ts_utc", SqliteType.Text);
            var filterDomainParam = contentFilterCommand.Parameters.Add("$domain", SqliteType.Text);
            var filterSourceAppParam = contentFilterCommand.Parameters.Add("$source_app", SqliteType.Text);
            var filterPidParam = contentFilterCommand.Parameters.Add("$pid", SqliteType.Integer);
            var filterStatusParam = contentFilterCommand.Parameters.Add("$status", SqliteType.Text);
            var filterCategoryParam = contentFilterCommand.Parameters.Add("$category", SqliteType.Text);
            var filterRuleListParam = contentFilterCommand.Parameters.Add("$rule_list_match", SqliteType.Text);

            var inserted = 0;
            // Rows are written in ascending RecordId order whatever the input order.
            foreach (var evt in events.OrderBy(static e => e.RecordId))
            {
                cancellationToken.ThrowIfCancellationRequested();
                recordIdParam.Value = evt.RecordId;
                tsParam.Value = evt.TimestampUtc.UtcDateTime.ToString("O");
                // The domain is stored trimmed and lower-cased, with a null domain stored as an
                // empty string, and pid gets NULL when no pid is known.
                domainParam.Value = (evt.Domain ?? string.Empty).Trim().ToLowerInvariant();
                sourceAppParam.Value = AppIdentity.NormalizeForStorage(evt.SourceApp);
                pidParam.Value = evt.Pid.HasValue ? evt.Pid.Value : DBNull.Value;
                // INSERT OR IGNORE reports 0 affected rows for a row a constraint skips, so
                // inserted counts only rows that were actually added.
                inserted += insertCommand.ExecuteNonQuery();

                // A content_filter_hits row is written only for ALLOW or BLOCK after trimming and
                // upper-casing, so "block " counts as BLOCK, while any other value or null writes
                // nothing.
                var normalizedStatus = (evt.Status ?? string.Empty).Trim().ToUpperInvariant();
                if (normalizedStatus is "ALLOW" or "BLOCK")
                {
                    filterRecordIdParam.Value = evt.RecordId;
                    filterTsParam.Value = evt.TimestampUtc.UtcDateTime.ToString("O");
                    filterDomainParam.Value = evt.Domain ?? string.Empty;
                    filterSourceAppParam.Value = evt.SourceApp ?? string.Empty;
                    filterPidParam.Value = evt.Pid.HasValue ? evt.Pid.Value : DBNull.Value;
                    filterStatusParam.Value = normalizedStatus;
                    filterCategoryParam.Value = (evt.Category ?? string.Empty).Trim();
                    filterRuleListParam.Value = (evt.RuleListMatch ?? string.Empty).Trim();
                    // The upsert runs even when the DNS row itself was ignored, so resending a
                    // record replaces its stored filter hit with the newest status, category and
                    // rule list.
                    contentFilterCommand.ExecuteNonQuery();
                }
            }

            // The new total is the cached count plus the rows actually inserted, floored at 0.
            // With a cache of 1000 and 40 new rows out of 50 sent, dns_event_count is written as
            // 1040.
            var totalCount = Math.Max(0, Interlocked.Read(ref _dnsEventCountCache) + inserted);
            // The count is written inside the same transaction, so the stored value commits or
            // rolls back together with the rows.
            SetStateValue(_connection, transaction, "dns_event_count", totalCount.ToString());
            transaction.Commit();
            // The in-memory cache changes only after a successful commit and only when rows were
            // added, so a failed batch leaves it untouched.
            if (inserted > 0)
            {
                AdjustDnsEventCountCache(inserted);
            }

            return Task.FromResult(inserted);
        }
    }

    /// <summary>
    /// Executes the QueryDnsEventsAsync operation.
    /// </summary>
    public Task<(IReadOnlyList<DnsQueryRecord> Events, int TotalCount, int Offset)> QueryDnsEventsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        int offset,
        string? searchText,
        bool showOnlyBlocked,
        bool latest,
        CancellationToken cancellationToken)
    {
        // Offsets here count forward from the oldest match in ascending record_id order, unlike
        // the security-event query.
        using var connection = OpenReadConnection();
        var pageSize = Math.Max(1, limit);
        // The search is trimmed and lowered once, and a blank search adds no clause and binds no
        // parameter.
        var normalizedSearch = (searchText ?? string.Empty).Trim().ToLowerInvariant();
        var whereClause =
            "d.ts_utc >= $fromUtc\n" +
            "  AND d.ts_utc <= $toUtc";

        if (!string.IsNullOrWhiteSpace(normalizedSearch))
        {
            // instr treats the search as a plain substring of the lowered domain, so % and _ carry
            // no wildcard meaning here.
            whereClause += "  AND instr(lower(d.domain), $searchText) > 0";
        }

        if (showOnlyBlocked)
        {
            // Rows without a matching hit get status NONE and drop out, while hits with either
            // ALLOW or BLOCK status are both kept.
            whereClause += "  AND upper(COALESCE(h.status, 'NONE')) IN ('ALLOW', 'BLOCK')";
        }

        using var countCommand = connection.CreateCommand();
        // The count needs the same LEFT JOIN as the page query because the status clause refers to
        // h.
        countCommand.CommandText =
            """
            SELECT COUNT(1)
            FROM dns_events d
            LEFT JOIN content_filter_hits h
                ON h.dns_record_id = d.record_id
            WHERE
            """ + " " + whereClause + ";";

        countCommand.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        countCommand.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        // The parameter is added under the same condition that added the clause, and both checks
        // must stay alike so the SQL and its bindings agree.
        if (!string.IsNullOrWhiteSpace(normalizedSearch))
        {
            countCommand.Parameters.AddWithValue("$searchText", normalizedSearch);
        }

        var totalCount = Convert.ToInt32(countCommand.ExecuteScalar() ?? 0);
        var maxOffset = Math.Max(0, totalCount - pageSize);
        // Latest jumps to the last page. With 250 matches and a page of 100, maxOffset is 150 and
        // the page holds the newest 100 rows, and any other offset is clamped to 0..150.
        var effectiveOffset = latest
            ? maxOffset
            : Math.Max(0, Math.Min(offset, maxOffset));

        using var command = connection.CreateCommand();
        // Missing filter data is filled in by the SQL itself: status NONE, rule list None and an
        // empty category. ReadDnsQueryRecord therefore gets those values rather than NULL for DNS
        // rows without a hit.
        command.CommandText =
            """
            SELECT d.record_id,
                   d.ts_utc,
                   d.domain,
                   d.source_app,
                   d.pid,
                   COALESCE(h.status, 'NONE') AS status,
                   COALESCE(h.rule_list_match, 'None') AS rule_list_match,
                   COALESCE(h.category, '') AS category
            FROM dns_events d
            LEFT JOIN content_filter_hits h
                ON h.dns_record_id = d.record_id
            WHERE
            """ + " " + whereClause + "\r\n" + """
            ORDER BY d.record_id ASC
            LIMIT $limit OFFSET $offset;
            """;

        command.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        command.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        if (!string.IsNullOrWhiteSpace(normalizedSearch))
        {
            command.Parameters.AddWithValue("$searchText", normalizedSearch);
        }
        command.Parameters.AddWithValue("$limit", pageSize);
        command.Parameters.AddWithValue("$offset", effectiveOffset);

        var events = new List<DnsQueryRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            events.Add(ReadDnsQueryRecord(reader));
        }

        return Task.FromResult((Events: (IReadOnlyList<DnsQueryRecord>)events, TotalCount: totalCount, Offset: effectiveOffset));
    }

    /// <summary>
    /// Executes the QueryBlocklistHitsAsync operation.
    /// </summary>
    public Task<(IReadOnlyList<BlocklistHitRecord> Hits, int TotalCount, int Offset)> QueryBlocklistHitsAsync(
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        int limit,
        int offset,
        string? searchText,
        bool latest,
        CancellationToken cancellationToken)
    {
        // Paging matches the DNS query: ascending event_record_id, with latest meaning the last
        // page and other offsets clamped to 0..maxOffset.
        using var connection = OpenReadConnection();
        var pageSize = Math.Max(1, limit);
        var normalizedSearch = (searchText ?? string.Empty).Trim().ToLowerInvariant();
        var whereClause =
            "ts_utc >= $fromUtc\r\n" +
            "  AND ts_utc <= $toUtc";

        if (!string.IsNullOrWhiteSpace(normalizedSearch))
        {
            // The searched text joins ip, app path, protocol, country, AS organisation and level
            // tag with spaces, each null turned into an empty string so one null column does not
            // blank the whole string. The lowered search must appear in it as a substring.
            whereClause += "  AND instr(lower(COALESCE(ip, '') || ' ' || COALESCE(app_path, '') || ' ' || COALESCE(protocol, '') || ' ' || COALESCE(country, '') || ' ' || COALESCE(asn_org, '') || ' ' || COALESCE(level_tag, '')), $searchText) > 0";
        }

        using var countCommand = connection.CreateCommand();
        countCommand.CommandText =
            """
            SELECT COUNT(1)
            FROM blocklist_hits
            WHERE
            """ + " " + whereClause + ";";

        countCommand.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        countCommand.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        if (!string.IsNullOrWhiteSpace(normalizedSearch))
        {
            countCommand.Parameters.AddWithValue("$searchText", normalizedSearch);
        }

        var totalCount = Convert.ToInt32(countCommand.ExecuteScalar() ?? 0);
        var maxOffset = Math.Max(0, totalCount - pageSize);
        var effectiveOffset = latest
            ? maxOffset
            : Math.Max(0, Math.Min(offset, maxOffset));

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT event_record_id,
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
            FROM blocklist_hits
            WHERE
            """ + " " + whereClause + "\r\n" + """
            ORDER BY event_record_id ASC
            LIMIT $limit OFFSET $offset;
            """;

        command.Parameters.AddWithValue("$fromUtc", fromUtc.UtcDateTime.ToString("O"));
        command.Parameters.AddWithValue("$toUtc", toUtc.UtcDateTime.ToString("O"));
        if (!string.IsNullOrWhiteSpace(normalizedSearch))
        {
            command.Parameters.AddWithValue("$searchText", normalizedSearch);
        }
        command.Parameters.AddWithValue("$limit", pageSize);
        command.Parameters.AddWithValue("$offset", effectiveOffset);

        var hits = new List<BlocklistHitRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A ts_utc that fails to parse, a NULL included since it converts to an empty string,
            // is replaced by the current time and the row is still returned.
            if (!DateTimeOffset.TryParse(Convert.ToString(reader["ts_utc"]) ?? string.Empty, out var parsedTimestamp))
            {
                parsedTimestamp = DateTimeOffset.UtcNow;
            }

            // NULL text columns come back from Convert.ToString as empty strings, and the ??
            // covers any null result, so every string field of the record is non-null.
            hits.Add(new BlocklistHitRecord(
                Convert.ToInt64(reader["event_record_id"]),
                parsedTimestamp,
                Convert.ToString(reader["ip"]) ?? string.Empty,
                Convert.ToString(reader["role"]) ?? string.Empty,
                Convert.ToString(reader["level_tag"]) ?? string.Empty,
                Convert.ToString(reader["app_path"]) ?? string.Empty,
                Convert.ToString(reader["protocol"]) ?? string.Empty,
                DbNullableInt(reader["port"]),
                Convert.ToString(reader["verdict"]) ?? string.Empty,
                Convert.ToString(reader["flow_state"]) ?? string.Empty,
                Convert.ToString(reader["country"]) ?? string.Empty,
                Convert.ToString(reader["asn"]) ?? string.Empty,
                Convert.ToString(reader["asn_org"]) ?? string.Empty));
        }

        return Task.FromResult((Hits: (IReadOnlyList<BlocklistHitRecord>)hits, TotalCount: totalCount, Offset: effectiveOffset));
    }
}
