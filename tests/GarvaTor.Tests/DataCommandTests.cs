/*
 * Tests store events straight into the repository with StoreAsync, or let the monitor capture a
 * replayed ETW line, then send commands and read the JSON in the reply. Ev makes records whose
 * timestamps rise with their id, so record id order and time order agree. ItemsAsync unwraps one
 * JSON data key into a list, and WaitForAsync polls a read until it is ready or 20 s pass.
 * Commands go through SendAsync, except the protected maintenance ones, which pass through
 * RouteAsync only after SendAsync has shown that they are refused for the licence.
 */
using System.Text.Json;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Core.Models;

namespace GarvaTor.Tests;

/// <summary>
/// The event, app, map, bandwidth, network-health and history commands through DispatchAsync (the
/// protected maintenance ones behind the licence check), on events written to the repository or
/// captured by the running monitor from the ETW stand-in.
/// </summary>
public sealed class DataCommandTests : IDisposable
{
    private const string Browser = @"C:\Apps\browser.exe";
    private const string Tool = @"C:\Apps\tool.exe";
    private readonly ServiceHarness _service = new();

    public DataCommandTests()
    {
        // The monitor started in the transient-events test reads these paths; GARVATOR_ETW_REPLAY
        // must be set before it starts.
        Environment.SetEnvironmentVariable("GARVATOR_EVENTLOG_DIR", _service.PathOf("eventlog"));
        Environment.SetEnvironmentVariable("GARVATOR_ETW_REPLAY", _service.PathOf("etw.txt"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GARVATOR_EVENTLOG_DIR", null);
        Environment.SetEnvironmentVariable("GARVATOR_ETW_REPLAY", null);
        _service.Dispose();
    }

    /// <summary>
    /// The timestamp is id minus 60 minutes from now, so id 1 is 59 minutes old and id 5 is 55.
    /// ALLOW maps to event 5156 and any other verdict to 5157; protocol TCP, source port 50000,
    /// destination port 443, pid 4242 and flow state Initiate are fixed.
    /// </summary>
    private static SecurityEventRecord Ev(long id, string verdict, string direction, string app, string src, string dst, long inBytes = 0, long outBytes = 0)
        => new(id, DateTimeOffset.UtcNow.AddMinutes(id - 60), verdict, "TCP", src, 50000, dst, 443, app, 4242, "rule", "Security",
            verdict == "ALLOW" ? 5156 : 5157, direction, inBytes, outBytes, FlowState: "Initiate");

    /// <summary>
    /// Each event goes both into the event table and into the bandwidth usage, so the event queries
    /// and the per-app usage queries see the same data.
    /// </summary>
    private async Task StoreAsync(params SecurityEventRecord[] events)
    {
        await _service.Repository.InsertEventsAsync(events, default);
        await _service.Repository.InsertAppBandwidthUsageAsync(events, default);
    }

    /// <summary>
    /// Parses the named data key (itemsJson, or payloadJson for the map); a single object is
    /// wrapped in a list so callers can index [0].
    /// </summary>
    private async Task<List<JsonElement>> ItemsAsync(string command, Dictionary<string, string>? args = null, string key = "itemsJson")
    {
        var response = await _service.SendAsync(command, args);
        Assert.True(response.Success, response.Message);
        var root = JsonDocument.Parse(response.Data![key]).RootElement;
        return root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : [root];
    }

    /// <summary>
    /// Rereads every 100 ms until ready accepts the value, and fails the test after 20 s.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> ready)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var value = await read();
            if (ready(value))
            {
                return value;
            }

            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Query_events_pages_by_record_id_and_marks_listed_endpoints()
    {
        var levels = new Dictionary<int, string> { [1] = "disable", [2] = "disable", [3] = "disable", [4] = "disable" };
        await _service.Drop.SetConfigAsync(levels, "identify", [], "203.0.113.0/24", null, default);
        await _service.Drop.EnsureCurrentAsync(default);
        await StoreAsync(Enumerable.Range(1, 5).Select(i => Ev(i, "ALLOW", "Out", Browser, "10.0.0.5", i == 5 ? "203.0.113.9" : $"198.51.100.{i}")).ToArray());

        static IEnumerable<long> Ids(List<JsonElement> items) => items.Select(x => x.GetProperty("RecordId").GetInt64());
        var newest = await ItemsAsync("query_events", new() { ["limit"] = "2" });
        // With only a limit, the two newest events come back, oldest first.
        Assert.Equal([4L, 5L], Ids(newest));
        // Event 5 is listed through its destination only, and the level is reported as Custom.
        Assert.Equal((false, true, true, "Custom"), (newest[1].GetProperty("SrcListed").GetBoolean(), newest[1].GetProperty("DstListed").GetBoolean(),
            newest[1].GetProperty("Listed").GetBoolean(), newest[1].GetProperty("ListedLevel").GetString()));
        Assert.False(newest[0].GetProperty("Listed").GetBoolean());
        // beforeRecordId 4 with limit 2 gives the two events just below, 2 and 3; afterRecordId 3
        // with limit 1 gives only 4.
        Assert.Equal([2L, 3L], Ids(await ItemsAsync("query_events", new() { ["limit"] = "2", ["beforeRecordId"] = "4" })));
        Assert.Equal([4L], Ids(await ItemsAsync("query_events", new() { ["limit"] = "1", ["afterRecordId"] = "3" })));

        var page = await _service.SendAsync("query_events", new() { ["searchText"] = "203.0.113" });
        Assert.Equal("1", page.Data!["totalCount"]);
        Assert.True(JsonDocument.Parse(page.Data["itemsJson"]).RootElement[0].GetProperty("DstListed").GetBoolean());

        // From lies after to, yet all five events come back: the window is not left empty, and the
        // events from 59 to 55 minutes ago fall between the two bounds.
        var reversed = new Dictionary<string, string> { ["fromUtc"] = DateTimeOffset.UtcNow.AddHours(1).ToString("O"), ["toUtc"] = DateTimeOffset.UtcNow.AddHours(-2).ToString("O") };
        Assert.Equal(5, (await ItemsAsync("query_events", reversed)).Count);
        var malformed = await _service.SendAsync("query_events", new() { ["limit"] = "ten" });
        Assert.Equal(("ValidationFailed", false), (malformed.ErrorCode, malformed.Success));
    }

    [Fact]
    public async Task Query_events_latest_answers_the_newest_page()
    {
        await StoreAsync(Enumerable.Range(1, 7).Select(i => Ev(i, "ALLOW", "Out", Browser, "10.0.0.5", "198.51.100.7")).ToArray());
        var latest = await _service.SendAsync("query_events", new() { ["limit"] = "2", ["latest"] = "true" });
        // latest gives the last page of the seven events, [6, 7], and reports offset "0".
        Assert.Equal(("7", "0"), (latest.Data!["totalCount"], latest.Data["offset"]));
        Assert.Equal([6L, 7L], JsonDocument.Parse(latest.Data["itemsJson"]).RootElement.EnumerateArray().Select(x => x.GetProperty("RecordId").GetInt64()));
    }

    [Fact]
    public async Task A_bare_program_name_finds_the_apps_events_and_names_the_app_on_the_map()
    {
        await StoreAsync(Ev(1, "ALLOW", "Out", Browser, "10.0.0.5", "198.51.100.7"), Ev(2, "BLOCK", "Out", Tool, "10.0.0.5", "198.51.100.8"));
        // A bare file name matches the app by its full path, so only the browser event comes back.
        Assert.Equal([1L], (await ItemsAsync("query_app_detail_events", new() { ["appKey"] = "browser.exe" })).Select(x => x.GetProperty("RecordId").GetInt64()));
        var map = (await ItemsAsync("query_map_payload", null, "payloadJson"))[0];
        // Destination markers are keyed "D|<verdict>|<ip>" and list the program names that used
        // them.
        var marker = map.GetProperty("Markers").EnumerateArray().Single(x => x.GetProperty("Key").GetString() == "D|ALLOW|198.51.100.7");
        Assert.Equal(["browser.exe"], marker.GetProperty("Apps").EnumerateArray().Select(x => x.GetString()));
    }

    [Fact]
    public async Task Query_apps_sums_usage_and_verdicts_per_app_with_its_rules_and_one_app_has_details_and_a_bandwidth_series()
    {
        // A managed block rule for the browser in profile1; query_apps below summarises it as
        // "Block Out TCP [Ports]".
        await _service.Repository.UpsertManagedRuleAsync(new ManagedFirewallRuleRecord("0123456789abcdef01234567", "AppBlockGUI-P1-Out-R0123456789abcdef01234567",
            Browser, null, "Block", "Out", "TCP", "ANY", "443", "profile1", true, false, "", "", null), default);
        await StoreAsync(
            Ev(1, "ALLOW", "Out", Browser, "10.0.0.5", "198.51.100.7", outBytes: 300),
            Ev(2, "ALLOW", "In", Browser, "198.51.100.20", "10.0.0.5", inBytes: 50),
            Ev(3, "BLOCK", "Out", Browser, "10.0.0.5", "203.0.113.9"),
            Ev(4, "BLOCK", "In", Tool, "192.0.2.44", "10.0.0.5"));

        // Rows are keyed by app path.
        var apps = (await ItemsAsync("query_apps", new() { ["profile"] = "profile1" })).ToDictionary(x => x.GetProperty("App").GetString()!);
        static object Row(JsonElement x) => (x.GetProperty("Rules").GetString(), x.GetProperty("InBytes").GetInt64(), x.GetProperty("OutBytes").GetInt64(),
            x.GetProperty("InAllow").GetInt32(), x.GetProperty("OutAllow").GetInt32(), x.GetProperty("InBlock").GetInt32(), x.GetProperty("OutBlock").GetInt32(),
            x.GetProperty("FlowStates").GetString());
        // Browser: 50 bytes in and 300 out, one allowed event each way, one blocked outbound
        // event.
        Assert.Equal(("Block Out TCP [Ports]", 50L, 300L, 1, 1, 0, 1, "Initiate"), Row(apps[Browser]));
        // Without byte counts the usage falls back to the event count per direction.
        Assert.Equal(("None", 1L, 0L, 0, 0, 1, 0, "Initiate"), Row(apps[Tool]));

        var details = await ItemsAsync("query_app_detail_events", new() { ["appKey"] = Browser });
        Assert.Equal([1L, 2L, 3L], details.Select(x => x.GetProperty("RecordId").GetInt64()));
        Assert.Single(await ItemsAsync("query_app_detail_events", new() { ["appKey"] = Browser, ["ipTerm"] = "203.0.113.9" }));
        // With a day per bucket the series covers all the browser events, so its byte sums match
        // the per-app totals.
        var series = await ItemsAsync("query_app_bandwidth_series", new() { ["appKey"] = Browser, ["bucketSeconds"] = "86400" });
        Assert.Equal((50L, 300L), (series.Sum(x => x.GetProperty("InBytes").GetInt64()), series.Sum(x => x.GetProperty("OutBytes").GetInt64())));
        Assert.All(series, x => Assert.Equal(Browser, x.GetProperty("AppPath").GetString()));
        // The call lacks appKey and is refused.
        Assert.Equal("ValidationFailed", (await _service.SendAsync("query_app_detail_events")).ErrorCode);
    }

    [Fact]
    public async Task Query_map_payload_counts_verdicts_per_direction_and_draws_public_endpoints_only()
    {
        await StoreAsync(
            Ev(1, "ALLOW", "Out", Browser, "10.0.0.5", "198.51.100.7"),
            Ev(2, "BLOCK", "Out", Tool, "10.0.0.5", "203.0.113.9"),
            Ev(3, "ALLOW", "In", Browser, "198.51.100.20", "10.0.0.5"),
            Ev(4, "ALLOW", "Out", Browser, "198.51.100.1", "192.0.2.5"),
            Ev(5, "ALLOW", "Out", Browser, "10.0.0.5", "192.168.1.1"),
            Ev(6, "BLOCK", "In", Tool, "192.0.2.44", "10.0.0.5"));

        // Without terms the map comes from the route aggregates, with terms from the events; "tcp"
        // matches every row, so both must agree.
        foreach (var args in new Dictionary<string, string>[] { new(), new() { ["includeText"] = "TCP" } })
        {
            var map = (await ItemsAsync("query_map_payload", args, "payloadJson"))[0];
            // AllowIn counts event 3, AllowOut events 1, 4 and 5, BlockIn event 6 and BlockOut
            // event 2; the flow breakdown splits the same counts by Initiate.
            Assert.Equal((6, 1, 3, 1, 1), (map.GetProperty("EventCount").GetInt32(), map.GetProperty("AllowIn").GetInt32(),
                map.GetProperty("AllowOut").GetInt32(), map.GetProperty("BlockIn").GetInt32(), map.GetProperty("BlockOut").GetInt32()));
            Assert.Equal((1, 3, 1, 1), (map.GetProperty("FlowBreakdown").GetProperty("allow_in_initiate").GetInt32(),
                map.GetProperty("FlowBreakdown").GetProperty("allow_out_initiate").GetInt32(),
                map.GetProperty("FlowBreakdown").GetProperty("block_in_initiate").GetInt32(),
                map.GetProperty("FlowBreakdown").GetProperty("block_out_initiate").GetInt32()));
            // Only event 4 joins two public addresses, so it is the only route.
            Assert.Equal(["198.51.100.1->192.0.2.5"], map.GetProperty("Routes").EnumerateArray().Select(x => x.GetProperty("Key").GetString()));
            Assert.Equal(
                ["D|ALLOW|192.0.2.5", "D|ALLOW|198.51.100.7", "D|BLOCK|203.0.113.9", "S|192.0.2.44", "S|198.51.100.1", "S|198.51.100.20"],
                map.GetProperty("Markers").EnumerateArray().Select(x => x.GetProperty("Key").GetString()!).Order(StringComparer.Ordinal));
        }

        // Of the four browser events, inbound event 3 is excluded, leaving 1, 4 and 5, and no
        // inbound allow.
        var browserOnly = (await ItemsAsync("query_map_payload", new() { ["includeText"] = "browser", ["allowOn"] = "true", ["inboundOn"] = "false" }, "payloadJson"))[0];
        Assert.Equal((3, 0), (browserOnly.GetProperty("EventCount").GetInt32(), browserOnly.GetProperty("AllowIn").GetInt32()));
    }

    [Fact]
    public async Task Transient_events_and_open_connection_usage_show_a_flow_the_running_monitor_captured()
    {
        // Written before the monitor starts, so the single 100-byte TCP send from this process is
        // raised once the monitor subscribes.
        File.WriteAllText(_service.PathOf("etw.txt"), $"TcpIpSend {Environment.ProcessId} 10.0.0.5 50000 198.51.100.7 443 100\n");
        using var stop = new CancellationTokenSource();
        var run = _service.Monitor.RunAsync(stop.Token);
        try
        {
            // Polls until the monitor has turned the send into an open connection with 0 bytes in
            // and 100 bytes out.
            var usage = await WaitForAsync(() => ItemsAsync("query_open_connection_usage"), x => x.Count > 0);
            Assert.Equal((Environment.ProcessId, "TCP", "Out", "198.51.100.7", 443, 0L, 100L),
                (usage[0].GetProperty("Pid").GetInt32(), usage[0].GetProperty("Protocol").GetString(), usage[0].GetProperty("Direction").GetString(),
                 usage[0].GetProperty("DstIp").GetString(), usage[0].GetProperty("DstPort").GetInt32(),
                 usage[0].GetProperty("InBytes").GetInt64(), usage[0].GetProperty("OutBytes").GetInt64()));
            // The transient event and the usage row share one record id.
            var transient = Assert.Single(await ItemsAsync("query_transient_events"));
            Assert.Equal((usage[0].GetProperty("RecordId").GetInt64(), "198.51.100.7"),
                (transient.GetProperty("RecordId").GetInt64(), transient.GetProperty("DstIp").GetString()));
        }
        finally
        {
            // The monitor is stopped even when an assertion fails.
            stop.Cancel();
            await run.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    [Fact]
    public async Task Network_health_targets_are_saved_pinged_reset_and_deleted()
    {
        var seeded = Assert.Single(await ItemsAsync("query_network_health_targets"));
        Assert.Equal(("8.8.8.8", false), (seeded.GetProperty("ipAddress").GetString(), seeded.GetProperty("enabled").GetBoolean()));
        // Without targetId the call creates a target; no enabled value is given, and this target
        // is pinged below.
        var loopback = await _service.SendAsync("upsert_network_health_target", new() { ["label"] = "Loopback", ["ipAddress"] = "127.0.0.1" });
        var other = await _service.SendAsync("upsert_network_health_target", new() { ["ipAddress"] = "127.0.0.2", ["enabled"] = "false" });
        var id = loopback.Data!["targetId"];
        var duplicate = await _service.SendAsync("upsert_network_health_target", new() { ["targetId"] = other.Data!["targetId"], ["ipAddress"] = "127.0.0.1" });
        Assert.Equal(("ValidationFailed", "127.0.0.2"), (duplicate.ErrorCode, (await ItemsAsync("query_network_health_targets"))
            .Single(x => x.GetProperty("targetId").GetInt64().ToString() == other.Data["targetId"]).GetProperty("ipAddress").GetString()));

        using var stop = new CancellationTokenSource();
        // Pings run inside the managed-rule drift loop, which is stopped as soon as the first ping
        // of the loopback target is stored.
        var loop = _service.Dispatcher.RunManagedRuleDriftLoopAsync(stop.Token);
        var series = await WaitForAsync(() => ItemsAsync("query_network_health_series", new() { ["targetId"] = id }), x => x.Count > 0);
        stop.Cancel();
        await loop.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(series[0].GetProperty("success").GetBoolean(), series[0].GetProperty("error").GetString());
        var target = (await ItemsAsync("query_network_health_targets")).Single(x => x.GetProperty("targetId").GetInt64().ToString() == id);
        Assert.Equal(("Loopback", true, 1L), (target.GetProperty("label").GetString(), target.GetProperty("lastSuccess").GetBoolean(), target.GetProperty("successCount").GetInt64()));

        // Reset removes the one stored ping but keeps the target.
        Assert.Equal("1", (await _service.SendAsync("reset_network_health_target", new() { ["targetId"] = id })).Data!["removedPings"]);
        Assert.Empty(await ItemsAsync("query_network_health_series", new() { ["targetId"] = id }));
        Assert.Contains(await ItemsAsync("query_network_health_targets"), x => x.GetProperty("targetId").GetInt64().ToString() == id);
        Assert.True((await _service.SendAsync("delete_network_health_target", new() { ["targetId"] = id })).Success);
        Assert.DoesNotContain(await ItemsAsync("query_network_health_targets"), x => x.GetProperty("targetId").GetInt64().ToString() == id);
        // After delete the id is unknown, so a reset gives NotFound.
        Assert.Equal("NotFound", (await _service.SendAsync("reset_network_health_target", new() { ["targetId"] = id })).ErrorCode);
        Assert.Equal("ValidationFailed", (await _service.SendAsync("query_network_health_series", new() { ["targetId"] = "x" })).ErrorCode);
    }

    [Fact]
    public async Task Maintenance_removes_orphaned_apps_and_history_and_needs_a_licence()
    {
        // The cleanup below counts the gone.exe path as orphaned but not the svc:Dnscache entry.
        await StoreAsync(Ev(1, "ALLOW", "Out", @"C:\Apps\gone.exe", "10.0.0.5", "198.51.100.7"), Ev(2, "ALLOW", "Out", "svc:Dnscache", "10.0.0.5", "198.51.100.8"));
        // Each of the three is refused through SendAsync before it is run through RouteAsync.
        foreach (var command in new[] { "clear_history", "cleanup_orphaned_apps", "optimize_database" })
        {
            Assert.Equal("LicenseRequired", (await _service.SendAsync(command)).ErrorCode);
        }

        var cleanup = await _service.RouteAsync("cleanup_orphaned_apps");
        Assert.Equal(("1", "1"), (cleanup.Data!["removedApps"], cleanup.Data["removedEvents"]));
        Assert.Equal(["svc:Dnscache"], (await ItemsAsync("query_apps")).Select(x => x.GetProperty("App").GetString()));
        // Clearing removes the one event left after the cleanup.
        Assert.Equal("1", (await _service.RouteAsync("clear_history")).Data!["removed"]);
        Assert.Empty(await ItemsAsync("query_events"));
        var optimize = await _service.RouteAsync("optimize_database");
        Assert.True(optimize.Success);
        Assert.Contains("Full vacuum was skipped", optimize.Message);
    }
}
