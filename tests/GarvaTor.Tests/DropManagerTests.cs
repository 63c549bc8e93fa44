/*
 * Tests for DropManager against a NoopFirewallAdapter, a SQLite event repository and a state file,
 * all inside a per-test temp directory. The first test loads a custom list from a local HTTP
 * server and inline text, and walks it through identify, enforce and disable. It checks address
 * matching, the firewall rules with their scopes, and the repository rows. The second test seeds
 * the FireHOL disk cache and runs the worker loop. A config change signals the worker, which then
 * loads an inline list. Cancelling the worker must end it cleanly.
 */
using System.Net;
using System.Net.Sockets;
using GarvaTor.Firewall;
using GarvaTor.Storage.Repositories;
using GarvaTor.Service.Services;

namespace GarvaTor.Tests;

public sealed class DropManagerTests : IDisposable
{
    /// <summary>
    /// Every level is disabled, so only the custom list decides matches in tests that pass this
    /// map.
    /// </summary>
    private static readonly Dictionary<int, string> NoLevels = new() { [1] = "disable", [2] = "disable", [3] = "disable", [4] = "disable" };
    private readonly string _dir = Directory.CreateTempSubdirectory("garvator-drop-").FullName;
    private readonly NoopFirewallAdapter _firewall = new();
    private readonly SqliteEventRepository _repo;
    private readonly ServiceRuntimeState _state;
    private readonly DropManager _drop;

    public DropManagerTests()
    {
        _repo = new SqliteEventRepository(Path.Combine(_dir, "garvator.sqlite"));
        _state = new ServiceRuntimeState(Path.Combine(_dir, "service_state.json"));
        // The manager reads and writes the same firewall, repository, state and cache file that
        // the asserts inspect.
        _drop = new DropManager(_firewall, _repo, _state, CachePath);
    }

    private string CachePath => Path.Combine(_dir, "firehol_blocklist_cache.json");

    public void Dispose()
    {
        // The repository is disposed first so the database file is closed before the directory is
        // deleted.
        _repo.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Serves /list.txt on 127.0.0.1 and answers 404 for any other path.
    /// </summary>
    private static (HttpListener Listener, string BaseUrl) Serve(string body)
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and then handed to
        // the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The discarded task answers one request at a time for as long as the listener is
        // listening. It ends when the caller disposes the listener.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var found = context.Request.Url!.AbsolutePath == "/list.txt";
                context.Response.StatusCode = found ? 200 : 404;
                var bytes = System.Text.Encoding.UTF8.GetBytes(found ? body : "not found");
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return (listener, $"http://127.0.0.1:{port}");
    }

    [Fact]
    public async Task Custom_list_from_url_and_inline_text_is_identified_enforced_with_the_whitelist_cut_out_and_removed()
    {
        // Parser cases: comment lines (#, ;, !), an inline comment, bare IPv4 and IPv6 (bracketed),
        // only the first address of a line, words without an address, and a private range that
        // is listed but never enforced.
        var (listener, baseUrl) = Serve("# FireHOL-style header\n; note\n198.51.100.0/24\n2001:db8:5::/48 ; inline comment\n");
        // Disposing the listener at the end of the test stops the background serving loop.
        using var _ = listener;
        const string inline = "! adblock comment\n203.0.113.9 203.0.113.10\n[2001:db8:7::1]\nnot an address\n10.0.0.0/8\n";
        var ct = CancellationToken.None;

        // One failing source abandons the whole load and surfaces its status.
        await _drop.SetConfigAsync(NoLevels, "identify", [baseUrl + "/list.txt", baseUrl + "/missing"], inline, null, ct);
        await _drop.EnsureCurrentAsync(ct);
        Assert.Contains("404", _drop.GetSnapshot().CustomLastError);
        Assert.False(_drop.MatchIp("198.51.100.20").Listed);

        var identify = await _drop.SetConfigAsync(NoLevels, "identify", [baseUrl + "/list.txt"], inline, null, ct);
        Assert.True(identify.Success);
        await _drop.EnsureCurrentAsync(ct);
        Assert.Equal(("", 5), (_drop.GetSnapshot().CustomLastError, _drop.GetSnapshot().CustomListCount));
        Assert.Equal(new DropManager.DropMatchResult(true, "Custom"), _drop.MatchIp("198.51.100.20"));
        Assert.True(_drop.MatchIp("203.0.113.9").Listed && _drop.MatchIp("2001:db8:5::42").Listed && _drop.MatchIp("2001:db8:7::1").Listed);
        Assert.Equal(DropManager.DropMatchResult.NotListed, _drop.MatchIp("203.0.113.10"));
        Assert.False(_drop.MatchIp("192.0.2.1").Listed || _drop.MatchIp("10.1.2.3").Listed || _drop.MatchIp("not-an-ip").Listed);
        // Identify mode only matches addresses; it creates no firewall rules.
        Assert.Empty(await _firewall.QueryOurRulesAsync(ct, true));

        await _drop.SetConfigAsync(NoLevels, "enforce", [baseUrl + "/list.txt"], inline, ["198.51.100.7"], ct);
        await _drop.EnsureCurrentAsync(ct);
        var rules = (await _firewall.QueryOurRulesAsync(ct, true)).ToDictionary(x => x.RuleName, x => x.Scope);
        var names = new[] { "Out-v4-001", "Out-v6-001", "In-v4-001", "In-v6-001" }.Select(x => "GarvaTor-Blocklist-Custom-" + x).ToList();
        Assert.Equal(names.Order(), rules.Keys.Order());
        Assert.Equal(
            "198.51.100.0/30,198.51.100.4/31,198.51.100.6/32,198.51.100.8/29,198.51.100.16/28,198.51.100.32/27,198.51.100.64/26,198.51.100.128/25,203.0.113.9/32",
            rules["GarvaTor-Blocklist-Custom-In-v4-001"]);
        // The bracketed inline IPv6 address appears as a /128 beside the /48 from the URL.
        Assert.Equal("2001:db8:5::/48,2001:db8:7::1/128", rules["GarvaTor-Blocklist-Custom-Out-v6-001"]);
        Assert.Equal(names.Order(), (await _repo.QueryBlocklistRulesAsync(false, ct)).Select(x => x.RuleName).Order());
        // The whitelist also applies to matching: .7 is cut out while its neighbour .8 still
        // matches.
        Assert.False(_drop.MatchIp("198.51.100.7").Listed);
        Assert.True(_drop.MatchIp("198.51.100.8").Listed);

        // Disabling with empty sources removes all four firewall rules.
        await _drop.SetConfigAsync(NoLevels, "disable", [], "", [], ct);
        await _drop.EnsureCurrentAsync(ct);
        Assert.Empty(await _firewall.QueryOurRulesAsync(ct, true));
        Assert.Empty(await _repo.QueryBlocklistRulesAsync(false, ct));
        // The repository keeps the four rows marked Deleted. Only the query with true returns
        // them; the query with false omits them.
        Assert.Equal(4, (await _repo.QueryBlocklistRulesAsync(true, ct)).Count(x => x.Deleted));
        Assert.False(_drop.MatchIp("198.51.100.20").Listed);
    }

    [Fact]
    public async Task Worker_loads_the_firehol_disk_cache_runs_a_signalled_pass_and_stops_on_cancellation()
    {
        // A next-refresh time six hours ahead makes the cache count as fresh, so the worker skips
        // the FireHOL download.
        var next = DateTimeOffset.UtcNow.AddHours(6).ToString("O");
        File.WriteAllText(CachePath, $$"""
            {"Level":1,"LevelsCsv":"1","Cidrs":["198.51.100.0/24","2001:db8:1::/48"],
             "LevelCidrs":{"1":["198.51.100.0/24","2001:db8:1::/48"]},"NextRefreshUtc":"{{next}}"}
            """);
        var identifyL1 = new Dictionary<int, string>(NoLevels) { [1] = "identify" };
        // Level 1 is set to identify with the custom list disabled before the worker starts, so
        // the worker reads this config at startup.
        Assert.True(_state.TrySetBlocklistConfig(identifyL1, "disable", null, null, null, out _));
        using var cts = new CancellationTokenSource();

        // The asserts right after this call match cache entries as "L1". They rely on the cache
        // being loaded before RunAsync first returns its task.
        var run = _drop.RunAsync(cts.Token);
        Assert.Equal(new DropManager.DropMatchResult(true, "L1"), _drop.MatchIp("198.51.100.9"));
        Assert.Equal(new DropManager.DropMatchResult(true, "L1"), _drop.MatchIp("2001:db8:1::9"));
        Assert.False(_drop.MatchIp("203.0.113.5").Listed);

        // The config change signals the worker, which ends its startup wait and loads the inline
        // list; the fresh cache keeps FireHOL from being downloaded.
        await _drop.SetConfigAsync(identifyL1, "identify", null, "203.0.113.5", null, CancellationToken.None);
        // The worker applies the inline list asynchronously, so the test polls for up to about 10
        // seconds.
        for (var i = 0; i < 100 && !_drop.MatchIp("203.0.113.5").Listed; i++)
        {
            await Task.Delay(100);
        }

        Assert.Equal(new DropManager.DropMatchResult(true, "Custom"), _drop.MatchIp("203.0.113.5"));
        var snapshot = _drop.GetSnapshot();
        // ListCount 2 is the two cache CIDRs. The empty LastRefreshAttemptUtc shows no download
        // was tried.
        Assert.Equal(("1", 2, ""), (snapshot.LoadedLevelsCsv, snapshot.ListCount, snapshot.LastRefreshAttemptUtc));

        cts.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        // Cancellation must end the worker as a normal completion, not as a fault or a cancelled
        // task.
        Assert.True(run.IsCompletedSuccessfully);
    }
}
