/*
 * Integration tests that drive the WFP monitor from start to finish. Windows event XML is appended
 * to channel files and kernel byte lines to a replay file, and the results are read back from the
 * SQLite repository, the no-op firewall and the alert store. The constructor builds one shared set
 * of managers over a fresh temporary folder. Each test starts a monitor through StartAsync or Run,
 * writes input, polls with WaitUntilAsync until the stores show the effect, then stops it through
 * StopAsync. Dispose cancels any monitor still running before it deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Service.Services;
using GarvaTor.Storage.Repositories;

namespace GarvaTor.Tests;

/// <summary>
/// Runs the monitor against the Event Log and ETW stand-ins: channel files in a temporary
/// GARVATOR_EVENTLOG_DIR and a replay file named by GARVATOR_ETW_REPLAY. The variables are
/// process-wide, so every monitor test lives in this one class (xunit runs a class's tests one
/// after another).
/// </summary>
public sealed class WfpMonitorTests : IDisposable
{
    /// <summary>
    /// Log writes this as the default namespace of every event, so all elements it emits are in the
    /// Windows event schema.
    /// </summary>
    private const string Ns = "http://schemas.microsoft.com/win/2004/08/events/event";
    /// <summary>
    /// Maps levels 1 to 4 to "disable". Tests copy it and override single entries, as enforceL1
    /// does for level 1.
    /// </summary>
    private static readonly Dictionary<int, string> NoLevels = new() { [1] = "disable", [2] = "disable", [3] = "disable", [4] = "disable" };
    /// <summary>
    /// Written into every event's Execution ProcessID and every replay line, so events that name no
    /// process of their own resolve to this process (SelfApp).
    /// </summary>
    private static readonly int SelfPid = Environment.ProcessId;

    /// <summary>
    /// This process's identity as the monitor resolves it from a pid: its image path in the
    /// monitor's backslash form.
    /// </summary>
    private static readonly string SelfApp = Environment.ProcessPath!.Replace('/', '\\');
    /// <summary>
    /// xunit creates a new instance for each test, so each test gets its own empty folder, database
    /// and state files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("garvator-monitor-").FullName;
    private readonly NoopFirewallAdapter _firewall = new();
    private readonly SqliteEventRepository _repo;
    private readonly ServiceRuntimeState _state;
    private readonly EphemeralRuleManager _ephemeral;
    private readonly DropManager _drop;
    private readonly UnboundManager _unbound;
    private readonly ContentFilterManager _contentFilter;
    private readonly CriticalAlertStore _alerts = new();
    /// <summary>
    /// Holds every token source Run creates, so Dispose can stop monitors that a failed test left
    /// running.
    /// </summary>
    private readonly List<CancellationTokenSource> _running = [];

    public WfpMonitorTests()
    {
        Directory.CreateDirectory(PathOf("eventlog"));
        // Both variables are set before any monitor is constructed. The replay file does not exist
        // yet; the first StartAsync or test write creates it.
        Environment.SetEnvironmentVariable("GARVATOR_EVENTLOG_DIR", PathOf("eventlog"));
        Environment.SetEnvironmentVariable("GARVATOR_ETW_REPLAY", PathOf("etw.txt"));
        _repo = new SqliteEventRepository(PathOf("garvator.sqlite"));
        _state = new ServiceRuntimeState(PathOf("service_state.json"));
        _ephemeral = new EphemeralRuleManager(_firewall, PathOf("ephemeral.json"));
        _drop = new DropManager(_firewall, _repo, _state, PathOf("firehol.json"));
        // Binding to port 0 lets the OS choose a free loopback port. The listener is stopped once
        // the port is read so UnboundManager can take it.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        _unbound = new UnboundManager(PathOf("unbound"), ((IPEndPoint)port.LocalEndpoint).Port);
        port.Stop();
        // A hosts file with a single localhost entry for the content filter manager to use.
        File.WriteAllText(PathOf("hosts"), "127.0.0.1 localhost\n");
        _contentFilter = new ContentFilterManager(_firewall, _state, _dir, PathOf("hosts"), _unbound);
    }

    public void Dispose()
    {
        // A test that failed part-way leaves its monitor running; it must not outlive the folder.
        _running.ForEach(x => x.Cancel());
        // Runs after the monitors are cancelled. The directory is deleted last because the
        // repository's database and the state files live in it.
        _unbound.DisableAsync(CancellationToken.None).GetAwaiter().GetResult();
        _repo.Dispose();
        Environment.SetEnvironmentVariable("GARVATOR_EVENTLOG_DIR", null);
        Environment.SetEnvironmentVariable("GARVATOR_ETW_REPLAY", null);
        Directory.Delete(_dir, recursive: true);
    }

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// A window of one day either side of now, so every event written during a test falls inside
    /// the queries.
    /// </summary>
    private static DateTimeOffset From => DateTimeOffset.UtcNow.AddDays(-1);

    private static DateTimeOffset To => DateTimeOffset.UtcNow.AddDays(1);

    /// <summary>
    /// Appends one event in the Windows event schema to a channel file.
    /// </summary>
    private void Log(string channel, int eventId, long recordId, params (string Name, object Value)[] data)
    {
        // Values are interpolated without XML escaping, so names and values passed in must not
        // contain markup characters.
        var fields = string.Concat(data.Select(x => $"<Data Name=\"{x.Name}\">{x.Value}</Data>"));
        // Appends one event per line to "<channel>.xml", with the current UTC time in round-trip
        // format.
        File.AppendAllText(PathOf("eventlog/" + channel + ".xml"),
            $"<Event xmlns=\"{Ns}\"><System><EventID>{eventId}</EventID><EventRecordID>{recordId}</EventRecordID>" +
            $"<TimeCreated SystemTime=\"{DateTime.UtcNow:O}\"/><Execution ProcessID=\"{SelfPid}\"/></System>" +
            $"<EventData>{fields}</EventData></Event>\n");
    }

    /// <summary>
    /// A 5156 (allow) or 5157 (block) as Windows writes it: outbound is %%14593, TCP is 6.
    /// </summary>
    private void Verdict(int eventId, long recordId, string app, string dst, int dstPort)
        => Log("Security", eventId, recordId, ("ProcessID", 4242), ("Application", app), ("Direction", "%%14593"),
            ("SourceAddress", "10.0.0.5"), ("SourcePort", 50000 + recordId), ("DestAddress", dst), ("DestPort", dstPort),
            ("Protocol", 6), ("FilterRTID", 71234));

    /// <summary>
    /// The overflow store defaults to a spill file inside the temporary folder. Test five passes a
    /// capacity of 1 to force events out of memory.
    /// </summary>
    private WfpMonitorHostedService Monitor(EtwOverflowStore? overflow = null, int etwQueueCapacity = 1000)
        => new(_repo, _ephemeral, _state, _firewall, _alerts, _contentFilter, _drop, overflow ?? new EtwOverflowStore(PathOf("etw_overflow.jsonl")),
            TimeSpan.FromSeconds(30), false, 50, etwQueueCapacity);

    /// <summary>
    /// Starts a monitor and waits until a kernel marker event reaches storage, which happens only
    /// after start-up has put the log cursors at the tip.
    /// </summary>
    private async Task<(Task Run, CancellationTokenSource Stop)> StartAsync(WfpMonitorHostedService monitor)
    {
        // The marker sends 1 byte from this process. Outbound bandwidth rising above its earlier
        // total proves the monitor has read the replay file. Tests that need exact byte totals
        // therefore use Run instead.
        File.AppendAllText(PathOf("etw.txt"), $"TcpIpSend {SelfPid} 10.0.0.5 50000 192.0.2.1 443 1\n");
        var before = (await BandwidthAsync()).Out;
        var started = Run(monitor);
        await WaitUntilAsync(async () => (await BandwidthAsync()).Out > before);
        return started;
    }

    private (Task Run, CancellationTokenSource Stop) Run(WfpMonitorHostedService monitor)
    {
        var stop = new CancellationTokenSource();
        // Registered before RunAsync starts, so Dispose can cancel the run even if the test throws
        // right after.
        _running.Add(stop);
        return (monitor.RunAsync(stop.Token), stop);
    }

    private static async Task StopAsync((Task Run, CancellationTokenSource Stop) started)
    {
        started.Stop.Cancel();
        // WaitAsync throws a TimeoutException after 10 seconds. The assertion then requires that
        // cancellation ends RunAsync normally, not as faulted or cancelled.
        await started.Run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(started.Run.IsCompletedSuccessfully);
    }

    private async Task<(long In, long Out)> BandwidthAsync()
    {
        var rows = await _repo.QueryAppBandwidthSeriesAsync("", From, To, 30, "", "", default);
        // Sums InBytes and OutBytes over every returned series row. For example, rows of (7, 0)
        // and (0, 100) give (7, 100).
        return (rows.Sum(x => x.InBytes), rows.Sum(x => x.OutBytes));
    }

    private async Task<IReadOnlyList<SecurityEventRecord>> EventsAsync(bool listedOnly = false)
        => (await _repo.QueryEventsPageAsync(From, To, 100, 0, "", false, listedOnly, default)).Events;

    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // The condition is checked before the deadline, so a condition already true returns at
        // once. Otherwise it is polled every 25 ms for up to 15 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(25);
        }
    }

    [Fact]
    public async Task Security_log_verdicts_become_rows_stamped_from_the_blocklist_and_a_block_consumes_its_one_shot_rule()
    {
        await _drop.SetConfigAsync(NoLevels, "identify", [], "203.0.113.0/24", null, default);
        await _drop.EnsureCurrentAsync(default);
        // The one-shot block targets tool.exe on outbound TCP 443. The 5157 written below for that
        // app must make the monitor delete these rules.
        var oneShot = await _ephemeral.AddOneShotBlockAsync(@"C:\Apps\tool.exe", "Out", "ANY", 600, "profile1", "TCP", "443", default);
        Assert.True(oneShot.Success, oneShot.Message);
        // Record 1 is written before start. Because the monitor starts at the log tip, it is
        // skipped, and only records 2 and 3 become rows.
        Verdict(5156, 1, @"C:\Apps\old.exe", "198.51.100.1", 443);
        var started = await StartAsync(Monitor());

        Verdict(5156, 2, @"C:\Apps\browser.exe", "198.51.100.7", 443);
        Verdict(5157, 3, @"C:\Apps\tool.exe", "203.0.113.9", 443);
        await WaitUntilAsync(async () => (await EventsAsync()).Count == 2);
        await WaitUntilAsync(async () => (await _firewall.QueryRulesByNameAsync(oneShot.RuleNames, default)).Count == 0);
        await StopAsync(started);

        var rows = (await EventsAsync()).OrderBy(x => x.EventId).ToList();
        Assert.Equal(
            [("ALLOW", @"C:\Apps\browser.exe", "Out", "TCP", "10.0.0.5", 50002, "198.51.100.7", 443, false, "Security", "Initiate"),
             ("BLOCK", @"C:\Apps\tool.exe", "Out", "TCP", "10.0.0.5", 50003, "203.0.113.9", 443, true, "Security", "Initiate")],
            rows.Select(x => (x.Verdict, x.AppPath, x.Direction, x.Protocol, x.SrcIp, x.SrcPort ?? 0, x.DstIp, x.DstPort ?? 0, x.Listed, x.Provider, x.FlowState)));
        Assert.Equal((4242, "71234", true, "Custom"), (rows[1].Pid ?? 0, rows[1].RuleName, rows[1].DstListed, rows[1].ListedLevel));
        // Only the blocked row is listed, so the listed-only query returns exactly that record.
        Assert.Equal(rows[1].RecordId, Assert.Single(await EventsAsync(listedOnly: true)).RecordId);
    }

    [Fact]
    public async Task Allowed_events_to_addresses_on_enforced_lists_get_hot_block_rules_and_one_on_an_identify_list_does_not()
    {
        // Keeps only hot FireHOL v4 rules as (scope, direction) pairs, sorted so comparisons do
        // not depend on creation order.
        async Task<List<(string, string)>> HotRulesAsync() => (await _firewall.QueryOurRulesAsync(default))
            .Where(x => x.RuleName.StartsWith("GarvaTor-Blocklist-FireHOL-Hot-v4-")).Select(x => (x.Scope, x.Direction)).Order().ToList();
        File.WriteAllText(PathOf("firehol.json"), $$"""
            {"Level":1,"LevelsCsv":"1","Cidrs":["198.51.100.0/24"],"LevelCidrs":{"1":["198.51.100.0/24"]},
             "NextRefreshUtc":"{{DateTimeOffset.UtcNow.AddHours(6):O}}"}
            """);
        var enforceL1 = new Dictionary<int, string>(NoLevels) { [1] = "enforce" };
        await _drop.SetConfigAsync(enforceL1, "identify", [], "203.0.113.0/24", null, default);
        // The worker loads the fresh disk cache before its first wait; the pass is run here instead.
        using (var loaded = new CancellationTokenSource())
        {
            var worker = _drop.RunAsync(loaded.Token);
            loaded.Cancel();
            // The await rethrows if the worker ends faulted or cancelled, so the worker must
            // return normally when its token is cancelled.
            await worker;
        }

        await _drop.EnsureCurrentAsync(default);
        var started = await StartAsync(Monitor());
        Verdict(5156, 1, @"C:\Apps\browser.exe", "203.0.113.8", 443);
        Verdict(5156, 2, @"C:\Apps\browser.exe", "198.51.100.7", 443);
        await WaitUntilAsync(async () => (await HotRulesAsync()).Count == 2);

        await _drop.SetConfigAsync(enforceL1, "enforce", [], "203.0.113.0/24", null, default);
        Verdict(5156, 3, @"C:\Apps\browser.exe", "203.0.113.9", 443);
        await WaitUntilAsync(async () => (await HotRulesAsync()).Count == 4);
        await StopAsync(started);
        Assert.Equal([("198.51.100.7/32", "In"), ("198.51.100.7/32", "Out"), ("203.0.113.9/32", "In"), ("203.0.113.9/32", "Out")], await HotRulesAsync());
    }

    [Fact]
    public async Task A_restart_starts_at_the_log_tip_and_continues_the_record_ids()
    {
        var first = await StartAsync(Monitor());
        Verdict(5156, 10, @"C:\Apps\browser.exe", "198.51.100.7", 443);
        await WaitUntilAsync(async () => (await EventsAsync()).Count == 1);
        await StopAsync(first);
        // Record 11 is written while no monitor runs. The second start at the tip skips it, so the
        // rows are records 10 and 12.
        Verdict(5156, 11, @"C:\Apps\while-stopped.exe", "198.51.100.8", 443);

        var second = await StartAsync(Monitor());
        Verdict(5157, 12, @"C:\Apps\browser.exe", "198.51.100.9", 443);
        await WaitUntilAsync(async () => (await EventsAsync()).Count == 2);
        await StopAsync(second);

        var rows = (await EventsAsync()).OrderBy(x => x.RecordId).ToList();
        Assert.Equal([("ALLOW", "198.51.100.7"), ("BLOCK", "198.51.100.9")], rows.Select(x => (x.Verdict, x.DstIp)));
    }

    [Fact]
    public async Task Dns_client_events_become_dns_rows_and_a_content_filtered_domain_is_stamped_blocked()
    {
        // Enables content filtering with ads.example on the list that later rows report as
        // category "custom".
        var (ok, message, _) = await _contentFilter.SetConfigAsync(true, false, false, true, false, [], ["ads.example"], [], string.Empty, default);
        Assert.True(ok, message);
        var started = await StartAsync(Monitor());

        const string channel = "Microsoft-Windows-DNS-Client-Operational";
        // The name arrives in mixed case with a trailing dot. The stored domain is lowercased
        // without the dot, and as a subdomain of ads.example it is stamped BLOCK.
        Log(channel, 3008, 1, ("QueryName", "WWW.Ads.Example."), ("ProcessId", 4242), ("ProcessPath", @"C:\Apps\browser.exe"));
        // A 3020 status event does not become a row; four events yield only two rows.
        Log(channel, 3020, 2, ("Status", "0"));
        // One lookup writes a start event (3006) and a completed one (3008); only the latter is a row.
        Log(channel, 3006, 3, ("QueryName", "docs.example"));
        // This 3008 carries no ProcessId or ProcessPath, so the row takes the pid from Execution
        // and resolves it to this process's path.
        Log(channel, 3008, 4, ("QueryName", "docs.example"));
        await WaitUntilAsync(async () => (await _repo.QueryDnsEventsAsync(From, To, 100, 0, "", false, false, default)).TotalCount == 2);
        await StopAsync(started);

        var rows = (await _repo.QueryDnsEventsAsync(From, To, 100, 0, "", false, false, default)).Events;
        Assert.Equal(
            [("www.ads.example", @"C:\Apps\browser.exe", 4242, "BLOCK", "BLOCK (custom)", "custom"),
             ("docs.example", SelfApp, SelfPid, "NONE", "None", "")],
            rows.Select(x => (x.Domain, x.SourceApp, x.Pid ?? 0, x.Status, x.RuleListMatch, x.Category)));
        // With that flag set to true, the query returns only the one blocked row of the two.
        Assert.Single((await _repo.QueryDnsEventsAsync(From, To, 100, 0, "", true, false, default)).Events);
    }

    [Fact]
    public async Task Kernel_bytes_become_per_app_bandwidth_through_the_spill_file_and_a_failing_spill_raises_event_loss()
    {
        // 150 sends of 100 bytes make 15000 out, and 50 receives of 7 bytes make 350 in.
        // BandwidthAsync returns these as (350, 15000).
        var lines = Enumerable.Repeat($"TcpIpSend {SelfPid} 10.0.0.5 50001 198.51.100.7 443 100\n", 150)
            .Concat(Enumerable.Repeat($"UdpIpRecv {SelfPid} 198.51.100.7 53 10.0.0.5 50002 7\n", 50));
        // Overwrites the replay file so no marker byte is left, which keeps the totals exact. That
        // is why Run is used instead of StartAsync.
        File.WriteAllText(PathOf("etw.txt"), string.Concat(lines));
        var monitor = Monitor(etwQueueCapacity: 1);
        var started = Run(monitor);

        await WaitUntilAsync(async () => await BandwidthAsync() == (350, 15000));
        await StopAsync(started);
        Assert.All(await _repo.QueryAppBandwidthSeriesAsync("", From, To, 30, "", "", default), x => Assert.Equal(SelfApp, x.AppPath));
        var ingest = monitor.GetEtwIngestSnapshot();
        // With room for one event in memory, the rest went through the spill file and were all
        // ingested, with no overflow pending and nothing dropped.
        Assert.True(ingest.SpooledEventCount > 0 && !ingest.HasPendingOverflow && ingest.CatastrophicDropCount == 0);

        // A spill file that cannot be created loses the events that do not fit in memory.
        File.WriteAllText(PathOf("not-a-folder"), "");
        // A plain file named "not-a-folder" makes a path beneath it impossible to create, so the
        // spill fails.
        var lossy = Monitor(new EtwOverflowStore(PathOf("not-a-folder/etw_overflow.jsonl")), etwQueueCapacity: 1);
        started = Run(lossy);
        // The monitor raises this alert in the shared store when events are lost.
        await WaitUntilAsync(() => Task.FromResult(_alerts.SnapshotActive().Any(x => x.Id == "etw-overflow-catastrophic-drop")));
        await StopAsync(started);
        Assert.True(lossy.GetEtwIngestSnapshot() is { Degraded: true, CatastrophicDropCount: > 0 });
    }
}
