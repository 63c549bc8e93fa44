/*
 * Exercises SqliteEventRepository against a database file in a per-test temporary folder. The
 * constructor creates the file, and Dispose closes the repository before deleting the folder. The
 * event helper puts record id n at n minutes past a fixed base time, so time-range and paging
 * assertions map straight onto ids. The tests cover security and DNS events, managed and
 * port-block rules with soft deletion, network-health targets and pings, rule-change undo records,
 * per-app prompt preferences, and history clearing.
 */
using GarvaTor.Core.Models;
using GarvaTor.Storage.Repositories;

namespace GarvaTor.Tests;

public sealed class SqliteEventRepositoryTests : IDisposable
{
    /// <summary>
    /// Fixed base time, so timestamps and ranges are deterministic; every helper offsets from it.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
    private readonly string _dir = Directory.CreateTempSubdirectory("garvator-repo-").FullName;
    /// <summary>
    /// The repository must be disposed before the folder is deleted, since it holds the database
    /// file.
    /// </summary>
    private readonly SqliteEventRepository _repo;

    public SqliteEventRepositoryTests()
    {
        _repo = new SqliteEventRepository(Path.Combine(_dir, "garvator.sqlite"));
    }

    public void Dispose()
    {
        _repo.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Record id n gets timestamp T0 plus n minutes, source port 50000 plus n and rule name rule-n.
    /// The event id follows the verdict (5156 for ALLOW, 5157 otherwise), and dstListed sets both
    /// listed flags with level tag level1.
    /// </summary>
    private static SecurityEventRecord Event(long id, string app = @"C:\Apps\browser.exe", string verdict = "ALLOW", string dstIp = "93.184.216.34", bool dstListed = false)
        => new(id, T0.AddMinutes(id), verdict, "TCP", "10.0.0.5", 50000 + (int)id, dstIp, 443, app, 4000, "rule-" + id, "WFP", verdict == "ALLOW" ? 5156 : 5157, "Out",
            Listed: dstListed, DstListed: dstListed, DstListedLevel: dstListed ? "level1" : "");

    /// <summary>
    /// A block rule on outbound TCP port 443 that starts enabled and not deleted.
    /// </summary>
    private static ManagedFirewallRuleRecord Rule(string id, string name, string app)
        => new(id, name, app, null, "Block", "Out", "TCP", "ANY", "443", "profile1", true, false, "", "", null);

    [Fact]
    public async Task Events_round_trip_by_page_and_time_range_with_blocklist_hits()
    {
        var events = Enumerable.Range(1, 12).Select(i => Event(i, dstListed: i == 3)).ToList();
        // Inserting returns the number of new rows. Re-inserting two existing record ids adds
        // none, so duplicates by record id are skipped.
        Assert.Equal(12, await _repo.InsertEventsAsync(events, default));
        Assert.Equal(0, await _repo.InsertEventsAsync(events.Take(2).ToList(), default));
        Assert.Equal(12, await _repo.CountAsync(default));

        var read = await _repo.QueryEventsAsync(T0, T0.AddHours(1), 100, 0, false, default);
        Assert.Equal(events.Select(e => e.RecordId), read.Select(e => e.RecordId));
        // Whole-record equality checks that every field survives the round trip.
        Assert.Equal(events[4], read[4]);

        // The range from minute 3 to minute 5 yields ids 3, 4 and 5, so both bounds are inclusive.
        var window = await _repo.QueryEventsAsync(T0.AddMinutes(3), T0.AddMinutes(5), 100, 0, false, default);
        Assert.Equal(new long[] { 3, 4, 5 }, window.Select(e => e.RecordId));
        // Limit 2 with offset 10 over ids 1 to 12 in ascending order returns 11 and 12.
        var after = await _repo.QueryEventsAsync(T0, T0.AddHours(1), 2, 10, false, default);
        Assert.Equal(new long[] { 11, 12 }, after.Select(e => e.RecordId));

        // Page offsets count from the newest end: offset 0 with size 5 returns the last five ids,
        // 8 to 12, still in ascending order.
        var newest = await _repo.QueryEventsPageAsync(T0, T0.AddHours(1), 5, 0, null, false, false, default);
        Assert.Equal((12, 0), (newest.TotalCount, newest.Offset));
        Assert.Equal(new long[] { 8, 9, 10, 11, 12 }, newest.Events.Select(e => e.RecordId));
        // Offset 40 over 12 rows is clamped to 7 (12 minus 5), the oldest full page, which holds
        // ids 1 to 5.
        var clamped = await _repo.QueryEventsPageAsync(T0, T0.AddHours(1), 5, 40, null, false, false, default);
        Assert.Equal(7, clamped.Offset);
        Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, clamped.Events.Select(e => e.RecordId));
        // A text search for rule-11 narrows the page to event 11 alone.
        var searched = await _repo.QueryEventsPageAsync(T0, T0.AddHours(1), 5, 0, "rule-11", true, false, default);
        Assert.Equal(11, Assert.Single(searched.Events).RecordId);

        // The listed-only flag keeps just event 3, the only one built with dstListed.
        var listed = await _repo.QueryEventsAsync(T0, T0.AddHours(1), 100, 0, true, default);
        Assert.Equal(3, Assert.Single(listed).RecordId);
        // The hit carries the destination address, role dst, the level tag and the record id of
        // the event it came from.
        var hits = await _repo.QueryBlocklistHitsAsync(T0, T0.AddHours(1), 10, 0, null, false, default);
        var hit = Assert.Single(hits.Hits);
        Assert.Equal(("93.184.216.34", "dst", "level1", 3L), (hit.Ip, hit.Role, hit.LevelTag, hit.EventRecordId));
    }

    [Fact]
    public async Task Dns_events_are_searched_and_counted()
    {
        // Only the second row carries a BLOCK status and a category; the other two use the
        // record's defaults.
        var rows = new[]
        {
            new DnsQueryRecord(1, T0.AddMinutes(1), "example.com", "browser.exe", 10),
            new DnsQueryRecord(2, T0.AddMinutes(2), "ads.tracker.net", "browser.exe", 10, "BLOCK", "Custom", "ads"),
            new DnsQueryRecord(3, T0.AddMinutes(3), "mail.example.com", "mail.exe", 11),
        };
        Assert.Equal(3, await _repo.InsertDnsEventsAsync(rows, default));

        var all = await _repo.QueryDnsEventsAsync(T0, T0.AddHours(1), 10, 0, null, false, false, default);
        Assert.Equal(3, all.TotalCount);
        // Result order is not asserted; the OrderBy puts the domains into insertion order before
        // comparing.
        Assert.Equal(new[] { "example.com", "ads.tracker.net", "mail.example.com" }, all.Events.Select(e => e.Domain).OrderBy(e => e == "example.com" ? 0 : e == "ads.tracker.net" ? 1 : 2));
        // EXAMPLE matches example.com and mail.example.com, so the search is case-insensitive and
        // matches substrings.
        var search = await _repo.QueryDnsEventsAsync(T0, T0.AddHours(1), 10, 0, "EXAMPLE", false, false, default);
        Assert.Equal(2, search.TotalCount);
        // The blocked-only flag returns just the BLOCK row, with its category and pid.
        var blocked = await _repo.QueryDnsEventsAsync(T0, T0.AddHours(1), 10, 0, null, true, false, default);
        var row = Assert.Single(blocked.Events);
        Assert.Equal(("ads.tracker.net", "BLOCK", "ads", 10), (row.Domain, row.Status, row.Category, row.Pid));

        // Clearing returns the number of rows deleted, and nothing is left afterwards.
        Assert.Equal(3, await _repo.ClearDnsHistoryAsync(default));
        Assert.Equal(0, (await _repo.QueryDnsEventsAsync(T0, T0.AddHours(1), 10, 0, null, false, false, default)).TotalCount);
    }

    [Fact]
    public async Task Managed_rules_are_upserted_marked_deleted_and_revived()
    {
        await _repo.UpsertManagedRuleAsync(Rule("r1", "GarvaTor-Block-Out-1", @"C:\Apps\browser.exe"), default);
        await _repo.UpsertManagedRuleAsync(Rule("r2", "GarvaTor-Block-Out-2", @"C:\Apps\mail.exe"), default);
        // Upserting r1 again with Action Allow updates the row in place, so the count stays at
        // two.
        await _repo.UpsertManagedRuleAsync(Rule("r1", "GarvaTor-Block-Out-1", @"C:\Apps\browser.exe") with { Action = "Allow" }, default);

        var all = await _repo.QueryManagedRulesAsync(false, default);
        Assert.Equal(2, all.Count);
        Assert.Equal("Allow", all.Single(r => r.RuleId == "r1").Action);
        // Lookup by app path ignores case: c:\apps\MAIL.exe finds the rule made for
        // C:\Apps\mail.exe.
        Assert.Single(await _repo.QueryManagedRulesForAppAsync(@"c:\apps\MAIL.exe", false, default));

        // Returns the number of rules changed by name.
        Assert.Equal(1, await _repo.SetManagedRulesEnabledByNameAsync(new[] { "GarvaTor-Block-Out-2" }, false, default));
        Assert.False((await _repo.QueryManagedRulesAsync(false, default)).Single(r => r.RuleId == "r2").Enabled);

        // Soft delete counts only rows that change, so a second call on an already deleted rule
        // returns 0.
        Assert.Equal(1, await _repo.MarkManagedRulesDeletedByNameAsync(new[] { "GarvaTor-Block-Out-1" }, default));
        Assert.Equal(0, await _repo.MarkManagedRulesDeletedByNameAsync(new[] { "GarvaTor-Block-Out-1" }, default));
        Assert.Equal("r2", Assert.Single(await _repo.QueryManagedRulesAsync(false, default)).RuleId);
        // With includeDeleted, the rule shows up flagged deleted and stamped with a deletion time.
        var deleted = (await _repo.QueryManagedRulesAsync(true, default)).Single(r => r.RuleId == "r1");
        Assert.True(deleted.Deleted);
        Assert.False(string.IsNullOrEmpty(deleted.DeletedUtc));

        // Upserting a soft-deleted rule revives it and clears DeletedUtc.
        await _repo.UpsertManagedRuleAsync(Rule("r1", "GarvaTor-Block-Out-1", @"C:\Apps\browser.exe"), default);
        var revived = (await _repo.QueryManagedRulesAsync(false, default)).Single(r => r.RuleId == "r1");
        Assert.False(revived.Deleted);
        Assert.True(string.IsNullOrEmpty(revived.DeletedUtc));

        // Soft-deleting by app path leaves only the browser's rule visible.
        Assert.Equal(1, await _repo.MarkManagedRulesDeletedForAppAsync(@"C:\Apps\mail.exe", default));
        Assert.Equal("r1", Assert.Single(await _repo.QueryManagedRulesAsync(false, default)).RuleId);
    }

    [Fact]
    public async Task Port_block_rules_are_kept_enabled_disabled_and_deleted()
    {
        // An inbound TCP block on local port 445 that starts enabled.
        var rule = new PortBlockRuleRecord("p1", "GarvaTor-PortBlock-1", "Block SMB", "In", "TCP", "ANY", "ANY", "445", "ANY", "profile1", true, false, "", "", "");
        await _repo.UpsertPortBlockRuleAsync(rule, default);
        var stored = Assert.Single(await _repo.QueryPortBlockRulesAsync(false, default));
        Assert.Equal(("Block SMB", "445", true), (stored.Name, stored.LocalPorts, stored.Enabled));

        Assert.Equal(1, await _repo.SetPortBlockRulesEnabledByNameAsync(new[] { "GarvaTor-PortBlock-1" }, false, default));
        Assert.False(Assert.Single(await _repo.QueryPortBlockRulesAsync(false, default)).Enabled);
        Assert.Equal(1, await _repo.MarkPortBlockRulesDeletedByNameAsync(new[] { "GarvaTor-PortBlock-1" }, default));
        Assert.Empty(await _repo.QueryPortBlockRulesAsync(false, default));
        // The deleted rule is still stored, visible only when deleted rows are included.
        Assert.True(Assert.Single(await _repo.QueryPortBlockRulesAsync(true, default)).Deleted);
    }

    [Fact]
    public async Task Network_health_targets_and_pings()
    {
        // TargetId 0 asks for a new id, and an empty label falls back to the host.
        var target = await _repo.UpsertNetworkHealthTargetAsync(new NetworkHealthTargetRecord(0, "", "127.0.0.1", true, "", ""), default);
        Assert.True(target.TargetId > 0);
        Assert.Equal("127.0.0.1", target.Label);
        // A second upsert for the same host keeps the id and rewrites the row; disabling it leaves
        // no enabled targets.
        var again = await _repo.UpsertNetworkHealthTargetAsync(new NetworkHealthTargetRecord(0, "loopback", "127.0.0.1", false, "", ""), default);
        Assert.Equal(target.TargetId, again.TargetId);
        Assert.Empty(await _repo.QueryNetworkHealthTargetsAsync(enabledOnly: true, default));

        // Two successes at 2.5 and 7.5 ms, then a failure with error timeout, one second apart.
        await _repo.InsertNetworkHealthPingsAsync(new[]
        {
            new NetworkHealthPingRecord(0, target.TargetId, T0.AddSeconds(1), true, 2.5),
            new NetworkHealthPingRecord(0, target.TargetId, T0.AddSeconds(2), true, 7.5),
            new NetworkHealthPingRecord(0, target.TargetId, T0.AddSeconds(3), false, null, "timeout"),
        }, default);

        // Over the one-minute window, the stats are 2 successes, 1 failure, latency from 2.5 to
        // 7.5 ms, and the last ping's outcome and error, false and timeout.
        var stats = (await _repo.QueryNetworkHealthTargetWindowStatsAsync(T0, T0.AddMinutes(1), default))[target.TargetId];
        Assert.Equal((2L, 1L, 2.5, 7.5, false, "timeout"), (stats.SuccessCount, stats.FailureCount, stats.MinLatencyMs, stats.MaxLatencyMs, stats.LastSuccess, stats.LastError));
        var latest = (await _repo.QueryLatestNetworkHealthPingsAsync(default))[target.TargetId];
        Assert.Equal((T0.AddSeconds(3), false), (latest.TimestampUtc, latest.Success));
        // The window from T0 to T0 plus 2 s holds the pings at 1 s and 2 s, so the upper bound is
        // inclusive.
        Assert.Equal(2, (await _repo.QueryNetworkHealthPingsAsync(target.TargetId, T0, T0.AddSeconds(2), 10, default)).Count);

        // Pings are deleted before their target, and each call reports the rows it removed.
        Assert.Equal(3, await _repo.DeleteNetworkHealthPingsAsync(target.TargetId, default));
        Assert.Equal(1, await _repo.DeleteNetworkHealthTargetAsync(target.TargetId, default));
        Assert.Empty(await _repo.QueryNetworkHealthTargetsAsync(enabledOnly: false, default));
    }

    [Fact]
    public async Task Rule_change_undo_records_keep_the_newest_hundred_and_reserve_once()
    {
        // A blank payload is refused with id 0 instead of creating a record.
        Assert.Equal(0, await _repo.CreateRuleChangeUndoRecordAsync("set_rule", "profile1", "  ", default));
        var ids = new List<long>();
        // 101 records against a cap of one hundred, so the oldest, ids[0], is pruned.
        for (var i = 0; i < 101; i++)
        {
            ids.Add(await _repo.CreateRuleChangeUndoRecordAsync("set_rule", "profile1", "{\"n\":" + i + "}", default));
        }

        Assert.Null(await _repo.GetRuleChangeUndoRecordAsync(ids[0], default));
        var newest = await _repo.GetRuleChangeUndoRecordAsync(ids[100], default);
        Assert.NotNull(newest);
        Assert.Equal(("set_rule", "{\"n\":100}", false), (newest.Action, newest.PayloadJson, newest.Applied));

        // A record can be reserved once; the second attempt on the same id reserves nothing.
        Assert.Equal(1, await _repo.TryReserveRuleChangeUndoRecordsAsync(new[] { ids[100] }, "undoing", default));
        Assert.Equal(0, await _repo.TryReserveRuleChangeUndoRecordsAsync(new[] { ids[100] }, "undoing", default));
        // The result message is trimmed: " undone " is stored as "undone".
        await _repo.MarkRuleChangeUndoRecordsAppliedAsync(new[] { ids[99] }, " undone ", default);
        var applied = await _repo.GetRuleChangeUndoRecordAsync(ids[99], default);
        Assert.Equal((true, "undone"), (applied!.Applied, applied.ResultMessage));
        // Of ids[98] and ids[99], only ids[98] is reserved because ids[99] is already applied, and
        // reserving does not mark it applied.
        Assert.Equal(1, await _repo.TryReserveRuleChangeUndoRecordsAsync(new[] { ids[98], ids[99] }, "undoing", default));
        Assert.False((await _repo.GetRuleChangeUndoRecordAsync(ids[98], default))!.Applied);
    }

    [Fact]
    public async Task App_prompt_prefs_default_to_both_and_persist_per_app()
    {
        // An app with no stored preference reads both prompts as on.
        Assert.Equal((true, true), await _repo.GetAppPromptPrefsAsync(@"C:\Apps\browser.exe", default));
        await _repo.SetAppPromptPrefsAsync(@"C:\Apps\browser.exe", true, false, default);
        // Preferences are looked up case-insensitively by path, and other apps keep the default.
        Assert.Equal((true, false), await _repo.GetAppPromptPrefsAsync(@"c:\apps\BROWSER.EXE", default));
        Assert.Equal((true, true), await _repo.GetAppPromptPrefsAsync(@"C:\Apps\mail.exe", default));
    }

    [Fact]
    public async Task History_is_cleared_and_apps_deleted_with_their_events()
    {
        // Four events, two per app, make two app rows.
        await _repo.InsertEventsAsync(new[] { Event(1), Event(2), Event(3, app: @"C:\Apps\mail.exe"), Event(4, app: @"C:\Apps\mail.exe") }, default);
        Assert.Equal(2, (await _repo.QueryAppsAsync(T0, T0.AddHours(1), 10, default)).Count);

        // Deleting mail.exe removes its two events and its one app row.
        var deleted = await _repo.DeleteAppsAndHistoryAsync(new[] { @"C:\Apps\mail.exe" }, default);
        Assert.Equal((2, 1), (deleted.HistoryDeleted, deleted.AppsDeleted));
        Assert.Equal(2, await _repo.CountAsync(default));
        Assert.Equal(@"C:\Apps\browser.exe", Assert.Single(await _repo.QueryAppsAsync(T0, T0.AddHours(1), 10, default)).AppPath, ignoreCase: true);

        // A managed rule and a DNS row are added so the clear below shows what it spares.
        await _repo.UpsertManagedRuleAsync(Rule("r1", "GarvaTor-Block-Out-1", @"C:\Apps\browser.exe"), default);
        await _repo.InsertDnsEventsAsync(new[] { new DnsQueryRecord(1, T0, "example.com", "browser.exe", 10) }, default);
        // With two events and one DNS row left, the clear reports 3 and leaves the managed rule in
        // place.
        Assert.Equal(3, await _repo.ClearHistoryAsync(wipeApps: false, default));
        Assert.Equal(0, await _repo.CountAsync(default));
        Assert.Empty(await _repo.QueryEventsAsync(T0, T0.AddHours(1), 10, 0, false, default));
        Assert.Single(await _repo.QueryManagedRulesAsync(false, default));

        // With wipeApps the managed rules go as well, including soft-deleted ones, since the query
        // below includes them.
        await _repo.ClearHistoryAsync(wipeApps: true, default);
        Assert.Empty(await _repo.QueryManagedRulesAsync(true, default));
    }
}
