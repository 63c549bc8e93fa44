/*
 * Each test gets its own ServiceHarness folder, and the constructor points GARVATOR_EVENTLOG_DIR
 * and GARVATOR_ETW_REPLAY at files inside it. Tests append Windows-style event XML with Log and
 * start the block list worker and the monitor through Run and StartMonitorAsync. They then poll
 * the query commands with WaitUntilAsync until the monitor's work shows up. Dispose cancels and
 * awaits every worker started with Run before it clears the variables and disposes the harness, so
 * no worker outlives the folder it reads.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Core.Models;
using GarvaTor.Service.Services;

namespace GarvaTor.Tests;

/// <summary>
/// The block list, content filter and DNS history commands on the real collaborators, with the
/// block list worker and a monitor running against the Event Log and ETW stand-ins.
/// </summary>
public sealed class BlocklistCommandTests : IDisposable
{
    /// <summary>
    /// Written by Log as the default XML namespace of every appended event element.
    /// </summary>
    private const string Ns = "http://schemas.microsoft.com/win/2004/08/events/event";
    private readonly ServiceHarness _service;
    /// <summary>
    /// Every background worker started by Run, paired with the source that cancels it, so Dispose
    /// can stop all of them.
    /// </summary>
    private readonly List<(Task Run, CancellationTokenSource Stop)> _running = [];

    public BlocklistCommandTests()
    {
        _service = new ServiceHarness();
        // Log only appends to files, and File.AppendAllText throws when the folder is absent, so
        // the folder must exist before any event is written.
        Directory.CreateDirectory(_service.PathOf("eventlog"));
        Environment.SetEnvironmentVariable("GARVATOR_EVENTLOG_DIR", _service.PathOf("eventlog"));
        // The replay file need not exist yet: ETWTraceEventSource.Process waits until it appears,
        // then raises its lines from the start.
        Environment.SetEnvironmentVariable("GARVATOR_ETW_REPLAY", _service.PathOf("etw.txt"));
    }

    public void Dispose()
    {
        // Cancel every worker first, then give them all one shared 10 s wait; the variables and
        // harness are torn down only afterwards.
        _running.ForEach(x => x.Stop.Cancel());
        Task.WhenAll(_running.Select(x => x.Run)).Wait(TimeSpan.FromSeconds(10));
        Environment.SetEnvironmentVariable("GARVATOR_EVENTLOG_DIR", null);
        Environment.SetEnvironmentVariable("GARVATOR_ETW_REPLAY", null);
        _service.Dispose();
    }

    /// <summary>
    /// Calling worker starts it at once; the task and its cancellation source are kept for Dispose.
    /// </summary>
    private void Run(Func<CancellationToken, Task> worker)
    {
        var stop = new CancellationTokenSource();
        _running.Add((worker(stop.Token), stop));
    }

    /// <summary>
    /// A monitor polling every 50 ms, started once a kernel marker event reached storage, which
    /// happens only after start-up has put the log cursors at the tip.
    /// </summary>
    private async Task StartMonitorAsync()
    {
        var s = _service;
        // Appended before the monitor starts; the replay source reads from offset 0, so this
        // one-byte TCP send from this process is still raised once the monitor subscribes.
        File.AppendAllText(s.PathOf("etw.txt"), $"TcpIpSend {Environment.ProcessId} 10.0.0.5 50000 192.0.2.1 443 1\n");
        var monitor = new WfpMonitorHostedService(s.Repository, s.Ephemeral, s.State, s.Firewall, s.Alerts, s.ContentFilter, s.Drop,
            new EtwOverflowStore(s.PathOf("etw_overflow.jsonl")), TimeSpan.FromSeconds(30), false, 50);
        Run(monitor.RunAsync);
        // Any row in the bandwidth series, within a day either side of now, shows the marker was
        // stored; callers append log events only after this returns.
        await WaitUntilAsync(async () => (await s.Repository.QueryAppBandwidthSeriesAsync("", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), 30, "", "", default)).Count > 0);
    }

    /// <summary>
    /// Appends one event as a single XML line to eventlog/&lt;channel&gt;.xml, with the given event
    /// and record id, the current UTC time and this process's id, and one named Data element for
    /// each pair.
    /// </summary>
    private void Log(string channel, int eventId, long recordId, params (string Name, object Value)[] data)
        => File.AppendAllText(_service.PathOf("eventlog/" + channel + ".xml"),
            $"<Event xmlns=\"{Ns}\"><System><EventID>{eventId}</EventID><EventRecordID>{recordId}</EventRecordID>" +
            $"<TimeCreated SystemTime=\"{DateTime.UtcNow:O}\"/><Execution ProcessID=\"{Environment.ProcessId}\"/></System><EventData>" +
            string.Concat(data.Select(x => $"<Data Name=\"{x.Name}\">{x.Value}</Data>")) + "</EventData></Event>\n");

    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // The condition is checked every 25 ms; after 15 s the assertion fails with "timed out"
        // instead of the test hanging.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// Goes through SendAsync, the path on which the protected commands answer LicenseRequired; it
    /// fails the test with the response message unless Success, and it returns Data.
    /// </summary>
    private async Task<Dictionary<string, string>> QueryAsync(string command, Dictionary<string, string>? args = null)
    {
        var response = await _service.SendAsync(command, args);
        Assert.True(response.Success, response.Message);
        return response.Data!;
    }

    [Fact]
    public async Task Identify_mode_on_a_served_custom_list_tags_later_verdicts_and_a_refresh_downloads_it_again()
    {
        // The listener lambda captures this variable, so reassigning it later changes what every
        // later request receives.
        var body = "203.0.113.0/24\n";
        var port = ServiceHarness.FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        // Serves the current body for any path under the prefix, so list.txt needs no route of its
        // own.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        // The block list worker must be running for a config change to lead to a download.
        Run(_service.Drop.RunAsync);
        var url = $"http://127.0.0.1:{port}/list.txt";

        var config = await _service.RouteAsync("set_blocklist_config", new() { ["customMode"] = "Identify", ["customUrls"] = url });
        Assert.True(config.Success, config.Message);
        // The mode comes back lowercased, and the single URL comes back as the whole CSV.
        Assert.Equal(("identify", url), (config.Data!["blocklistCustomMode"], config.Data["blocklistCustomUrlsCsv"]));
        // The value "[1" is malformed JSON and is refused; the wait below shows that the custom
        // list set just before still loads.
        Assert.Equal("ValidationFailed", (await _service.RouteAsync("set_blocklist_config", new() { ["levelModes"] = "[1" })).ErrorCode);
        await WaitUntilAsync(() => Task.FromResult(_service.Drop.MatchIp("203.0.113.9").Listed));
        // The monitor starts only after the list is loaded, so the verdict below is tagged against
        // it.
        await StartMonitorAsync();

        // One Security event whose destination is in the custom list; the hit below records it as
        // BLOCK, role dst, port 443.
        Log("Security", 5157, 1, ("ProcessID", 4242), ("Application", @"C:\Apps\tool.exe"), ("Direction", "%%14593"),
            ("SourceAddress", "10.0.0.5"), ("SourcePort", 50001), ("DestAddress", "203.0.113.9"), ("DestPort", 443), ("Protocol", 6));
        await WaitUntilAsync(async () => (await QueryAsync("query_blocklist_hits"))["totalCount"] == "1");
        // "custom" finds the hit through its Custom tag; offset 9 is past the single hit, yet the
        // hit comes back and the reported offset is "0".
        var page = await QueryAsync("query_blocklist_hits", new() { ["searchText"] = "custom", ["limit"] = "5", ["offset"] = "9" });
        var hit = Assert.Single(JsonSerializer.Deserialize<List<BlocklistHitRecord>>(page["hitsJson"], IpcJson.SerializerOptions)!);
        Assert.Equal(("203.0.113.9", "dst", "Custom", "BLOCK", 443, "0"), (hit.Ip, hit.Role, hit.LevelTag, hit.Verdict, hit.Port ?? 0, page["offset"]));

        // Without the forced refresh the downloaded list would stand until its next refresh time.
        body = "198.51.100.0/24\n";
        Assert.True((await _service.RouteAsync("refresh_blocklist")).Success);
        await WaitUntilAsync(() => Task.FromResult(_service.Drop.MatchIp("198.51.100.9").Listed));
        Assert.False(_service.Drop.MatchIp("203.0.113.9").Listed);
    }

    [Fact]
    public async Task Enforcing_puts_the_cached_level_rules_in_the_firewall_and_disabling_removes_them()
    {
        File.WriteAllText(_service.PathOf("firehol_blocklist_cache.json"), $$"""
            {"Level":1,"LevelsCsv":"1","Cidrs":["198.51.100.0/24"],"LevelCidrs":{"1":["198.51.100.0/24"]},
             "NextRefreshUtc":"{{DateTimeOffset.UtcNow.AddHours(6):O}}"}
            """);
        Run(_service.Drop.RunAsync);
        // Joins the scopes of the rules named GarvaTor-Blocklist-*; an empty string means no such
        // rule is left.
        async Task<string> BlocklistScopesAsync() => string.Join(",", (await _service.Firewall.QueryOurRulesAsync(default, true))
            .Where(x => x.RuleName.StartsWith("GarvaTor-Blocklist-", StringComparison.Ordinal)).Select(x => x.Scope));

        // A call without an enabled value is refused.
        Assert.Equal("ValidationFailed", (await _service.RouteAsync("set_blocklist_enabled")).ErrorCode);
        var on = await _service.RouteAsync("set_blocklist_enabled", new() { ["enabled"] = "true" });
        Assert.True(on.Success, on.Message);
        // Enabling also turns on the monitor flag, and the levels come from the cached level 1.
        Assert.Equal(("True", "True", "1"), (on.Data!["blocklistEnabled"], on.Data["spamhausDropMonitorEnabled"], on.Data["blocklistLevels"]));
        await WaitUntilAsync(async () => (await BlocklistScopesAsync()).Contains("198.51.100.0/24"));

        // Turning the DROP list off also turns the block list monitor off, and the wait below
        // shows that the firewall rules go away.
        var off = await _service.RouteAsync("set_spamhaus_drop_enabled", new() { ["enabled"] = "false" });
        Assert.Equal(("True", "False", "False"), (off.Success.ToString(), off.Data!["spamhausDropEnabled"], off.Data["blocklistMonitorEnabled"]));
        await WaitUntilAsync(async () => await BlocklistScopesAsync() == "");
        Assert.Equal(string.Empty, _service.Drop.GetSnapshot().LastRefreshAttemptUtc);
    }

    [Fact]
    public async Task Levels_are_clamped_into_one_to_four_and_a_call_without_a_level_is_refused()
    {
        // Enforcement is off and monitoring is on, which is why the level message below says
        // "(monitor only)".
        Assert.True((await _service.RouteAsync("set_blocklist_enabled", new() { ["enabled"] = "false", ["monitorEnabled"] = "true" })).Success);

        // levelsCsv wins over level: "0 9;x" splits on the space and the semicolon, 0 clamps up to
        // 1, 9 clamps down to 4 and x is dropped, giving "1,4".
        var set = await _service.RouteAsync("set_blocklist_level", new() { ["levelsCsv"] = "0 9;x", ["level"] = "2" });
        Assert.Equal(("1,4", "Block list levels set to L1, L4 (monitor only); refresh scheduled."), (set.Data!["blocklistLevels"], set.Message));
        Assert.Equal("4", (await _service.RouteAsync("set_blocklist_level", new() { ["level"] = "7" })).Data!["blocklistLevels"]);
        // "levels" is not read, so the call carries neither levelsCsv nor level and is refused.
        var missing = await _service.RouteAsync("set_blocklist_level", new() { ["levels"] = "x" });
        Assert.Equal((false, "ValidationFailed"), (missing.Success, missing.ErrorCode));
        // The same command sent through SendAsync is refused for the licence, unlike the
        // RouteAsync calls above.
        Assert.Equal("LicenseRequired", (await _service.SendAsync("set_blocklist_level", new() { ["level"] = "1" })).ErrorCode);
    }

    [Fact]
    public async Task A_custom_domain_is_nxdomain_in_unbound_and_its_dns_event_shows_blocked_until_history_is_cleared()
    {
        var config = await _service.RouteAsync("set_content_filter_config", new()
        {
            ["enabled"] = "true", ["customDomainsEnabled"] = "true", ["categories"] = "", ["customDomains"] = "Ads.Example",
            ["excludedDomains"] = "", ["secureUpstreamProvider"] = "nosuchprovider"
        });
        Assert.True(config.Success, config.Message);
        // The custom domain is stored lowercased, and the unknown secure upstream provider is
        // stored as empty.
        Assert.Equal(("ads.example", ""), (config.Data!["contentFilterCustomDomains"], config.Data["contentFilterSecureUpstreamProvider"]));
        // Rcode 3 is NXDOMAIN; a subdomain of the custom domain is answered that way by Unbound.
        Assert.Equal(3, QueryRcode("www.ads.example"));

        // A category without a feed fails the apply, and the previous config is restored.
        var unknown = await _service.RouteAsync("set_content_filter_config", new() { ["categories"] = "nosuchfeed" });
        // The failed apply reports the restored config: still enabled, with no categories.
        Assert.Equal((false, "FirewallUpdateFailed", "", "True"),
            (unknown.Success, unknown.ErrorCode, unknown.Data!["contentFilterCategories"], unknown.Data["contentFilterEnabled"]));
        Assert.Contains("nosuchfeed", unknown.Message);

        await StartMonitorAsync();
        const string channel = "Microsoft-Windows-DNS-Client-Operational";
        // The first query has a trailing dot and carries the process fields; the second is not
        // listed and carries only its name.
        Log(channel, 3008, 1, ("QueryName", "www.ads.example."), ("ProcessId", 4242), ("ProcessPath", @"C:\Apps\browser.exe"));
        Log(channel, 3008, 2, ("QueryName", "docs.example"));
        await WaitUntilAsync(async () => (await QueryAsync("query_dns_events"))["totalCount"] == "2");
        // Only the blocked query is left, and its domain is reported without the trailing dot.
        var blocked = await QueryAsync("query_dns_events", new() { ["showOnlyBlocked"] = "true", ["fromUtc"] = DateTimeOffset.UtcNow.AddHours(-1).ToString("O") });
        var row = Assert.Single(JsonSerializer.Deserialize<List<DnsQueryRecord>>(blocked["eventsJson"], IpcJson.SerializerOptions)!);
        Assert.Equal(("www.ads.example", "BLOCK", "custom"), (row.Domain, row.Status, row.Category));

        Assert.Equal("LicenseRequired", (await _service.SendAsync("clear_dns_history")).ErrorCode);
        // Clearing removes both stored DNS events.
        Assert.Equal("2", (await _service.RouteAsync("clear_dns_history")).Data!["removedCount"]);
        Assert.Equal(("0", "[]"), ((await QueryAsync("query_dns_events"))["totalCount"], (await QueryAsync("query_dns_events"))["eventsJson"]));
    }

    private int QueryRcode(string name) => ServiceHarness.QueryRcode(_service.UnboundPort, name);
}
