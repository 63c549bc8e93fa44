/*
 * Each test gets its own temporary folder, free loopback port and UnboundManager, plus a
 * NoopFirewallAdapter whose named rules the tests read back. The constructor writes a hosts file
 * that already holds an old managed block, and a feed cache in which "gambling" lists
 * casino.example. Set passes fixed values for the remaining flags, so tests vary only enabled,
 * monitor and the three lists. Tests check results in three places: Unbound answers, the firewall
 * rule names, and a fresh ServiceRuntimeState read back from service_state.json. Dispose stops
 * Unbound before deleting the folder that holds its config.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using GarvaTor.Firewall;
using GarvaTor.Service.Services;

namespace GarvaTor.Tests;

/// <summary>
/// Runs the content filter against the real Unbound (Debian package `unbound`) on a free loopback
/// port, with a temporary data folder and hosts file. Category feeds are never fetched: custom
/// domains and a seeded feed cache stand in for them, and only blocked names are queried, so
/// Unbound never needs to recurse.
/// </summary>
public sealed class ContentFilterManagerTests : IDisposable
{
    /// <summary>
    /// Lines between the BEGIN and END markers belong to the filter; tests expect enabling and
    /// disabling to strip them, leaving only the localhost line.
    /// </summary>
    private const string ManagedHostsBlock = "# BEGIN GarvaTor Content Filter\n0.0.0.0 old.example\n# END GarvaTor Content Filter\n";
    private readonly string _dir = Directory.CreateTempSubdirectory("garvator-cf-").FullName;
    private readonly NoopFirewallAdapter _firewall = new();
    private readonly int _port = ServiceHarness.FreePort();
    private readonly UnboundManager _unbound;

    public ContentFilterManagerTests()
    {
        _unbound = new UnboundManager(PathOf("unbound"), _port);
        File.WriteAllText(PathOf("hosts"), "127.0.0.1 localhost\n" + ManagedHostsBlock);
        // The only feed data the tests have: category gambling with one domain, fetched now.
        File.WriteAllText(PathOf("content_filter_feed_cache.json"),
            $"{{\"Categories\":{{\"gambling\":{{\"Url\":\"u\",\"FetchedUtc\":\"{DateTimeOffset.UtcNow:O}\",\"Domains\":[\"casino.example\"]}}}}}}");
    }

    public void Dispose()
    {
        // Unbound is stopped first, because its config and files live in the folder deleted next.
        _unbound.DisableAsync(CancellationToken.None).GetAwaiter().GetResult();
        Directory.Delete(_dir, recursive: true);
    }

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Each call reads service_state.json anew, so assertions on it show what was persisted rather
    /// than what one instance holds in memory.
    /// </summary>
    private ServiceRuntimeState State() => new(PathOf("service_state.json"));

    private ContentFilterManager Manager(ServiceRuntimeState state) => new(_firewall, state, _dir, PathOf("hosts"), _unbound);

    private static Task<(bool ok, string message, ContentFilterManager.ContentFilterSnapshot snapshot)> Set(
        ContentFilterManager manager, bool enabled, string[] categories, string[] custom, string[] excluded, bool monitor = false)
        => manager.SetConfigAsync(enabled, monitor, false, true, false, categories, custom, excluded, string.Empty, CancellationToken.None);

    [Fact]
    public async Task Enabling_blocks_custom_and_feed_domains_in_unbound_and_disabling_cleans_everything_up()
    {
        // A leftover rule with the filter's name prefix; enabling must remove it.
        await _firewall.UpsertNamedRuleAsync("GarvaTor-ContentFilter-Old", "x", new("any", "Block", "Out", "ANY", "All"), default);
        var manager = Manager(State());

        // cdn.ok.example is a custom domain but falls under the excluded ok.example, so it is not
        // written to Unbound and is classified as excluded.
        var (ok, message, snapshot) = await Set(manager, true, ["gambling"], ["ads.example", "cdn.ok.example"], ["ok.example"]);

        Assert.True(ok, message);
        Assert.True(snapshot.Enabled && _unbound.IsActive);
        Assert.Equal(2, snapshot.AppliedRuleCount);
        // Rcode 3 (NXDOMAIN) for the custom domain, for its subdomain and for the feed domain.
        Assert.Equal(3, QueryRcode("ads.example"));
        Assert.Equal(3, QueryRcode("www.ads.example"));
        Assert.Equal(3, QueryRcode("casino.example"));
        Assert.DoesNotContain("ok.example", File.ReadAllText(PathOf("unbound/unbound.conf")));
        // Case and the trailing dot are normalised before matching.
        var blocked = manager.ClassifyDnsTarget(string.Empty, 53, "WWW.Ads.Example.");
        Assert.Equal((true, true, "www.ads.example", "custom"), (blocked.Matched, blocked.Enforced, blocked.DomainOrTarget, blocked.Category));
        var feed = manager.ClassifyDnsTarget(string.Empty, 53, "casino.example");
        Assert.Equal(("gambling", true), (feed.Category, feed.Enforced));
        var excluded = manager.ClassifyDnsTarget(string.Empty, 53, "cdn.ok.example");
        Assert.Equal((true, false, "exclude"), (excluded.Matched, excluded.Enforced, excluded.Category));
        // An IPv4-mapped IPv6 address on 443 and a loopback address on 853, both without a domain,
        // are each classified as secure-dns.
        Assert.Equal("secure-dns", manager.ClassifyDnsTarget("::ffff:9.9.9.9", 443, string.Empty).Category);
        Assert.Equal("secure-dns", manager.ClassifyDnsTarget("127.0.0.1", 853, string.Empty).Category);
        var rules = await _firewall.QueryOurRuleNamesAsync(default);
        Assert.Equal(6, rules.Count(x => x.StartsWith("GarvaTor-ContentFilter-", StringComparison.Ordinal)));
        Assert.DoesNotContain("GarvaTor-ContentFilter-Old", rules);
        Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(PathOf("hosts")));
        // A fresh state instance reads the file, so this shows the enabled flag was saved.
        Assert.True(State().ContentFilterEnabled);

        // The managed block is put back to check that disabling also strips it.
        File.AppendAllText(PathOf("hosts"), ManagedHostsBlock);
        (ok, message, snapshot) = await Set(manager, false, ["gambling"], ["ads.example"], []);

        Assert.True(ok, message);
        Assert.False(snapshot.Enabled || _unbound.IsActive);
        // With Unbound stopped nothing answers on the port, so the query throws.
        Assert.ThrowsAny<SocketException>(() => QueryRcode("ads.example"));
        rules = await _firewall.QueryOurRuleNamesAsync(default);
        Assert.DoesNotContain(rules, x => x.StartsWith("GarvaTor-ContentFilter-", StringComparison.Ordinal));
        // Disabling leaves no filter rules but a GarvaTor-NativeDns-UDP-Out rule.
        Assert.Contains("GarvaTor-NativeDns-UDP-Out", rules);
        Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(PathOf("hosts")));
        // While disabled, a custom domain still matches but is only reported, not enforced.
        Assert.Equal((true, false), (manager.ClassifyDnsTarget(string.Empty, 53, "ads.example").Matched, manager.ClassifyDnsTarget(string.Empty, 53, "ads.example").Enforced));
        Assert.False(State().ContentFilterEnabled);
    }

    [Fact]
    public async Task A_config_that_fails_to_apply_is_rolled_back_to_the_previous_one()
    {
        var state = State();
        var manager = Manager(state);
        Assert.True((await Set(manager, true, [], ["ads.example"], [])).ok);

        // A category without a feed definition has no feed data, so the apply fails before any
        // change; the rollback re-applies the previous config.
        var (ok, message, snapshot) = await Set(manager, true, ["nosuchfeed"], ["new.example"], []);

        Assert.False(ok);
        // The rollback message carries both the cause and the restore.
        Assert.Contains("Domain feed data unavailable for nosuchfeed", message);
        Assert.Contains("Previous content filter config restored", message);
        Assert.Equal(("", "ads.example"), (snapshot.CategoriesCsv, snapshot.CustomDomainsCsv));
        Assert.True(_unbound.IsActive);
        Assert.Equal(3, QueryRcode("ads.example"));
        Assert.DoesNotContain("new.example", File.ReadAllText(PathOf("unbound/unbound.conf")));
        // The saved state keeps the old custom domains, not new.example.
        Assert.Equal("ads.example", State().ContentFilterCustomDomainsCsv);

        // Unbound cannot bind a port already taken, so turning the filter on fails at the resolver
        // and the previous (running) config comes back.
        await _unbound.DisableAsync(default);
        // This makes the disabled config the previous one, which the failed enable below rolls
        // back to.
        Assert.True((await Set(manager, false, [], ["ads.example"], [])).ok);
        // Holding the UDP port on loopback during the call makes Unbound fail to start; the port
        // is released when the block ends.
        using (new UdpClient(new IPEndPoint(IPAddress.Loopback, _port)))
        {
            (ok, message, snapshot) = await Set(manager, true, [], ["ads.example"], []);
        }

        Assert.False(ok);
        Assert.Contains("Unbound exited during start", message);
        // The rollback returns to the disabled config: nothing active, nothing persisted as
        // enabled, no filter rules.
        Assert.False(snapshot.Enabled || state.ContentFilterEnabled || _unbound.IsActive);
        Assert.DoesNotContain(await _firewall.QueryOurRuleNamesAsync(default), x => x.StartsWith("GarvaTor-ContentFilter-", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Category_keys_and_domains_are_normalised_and_matches_stay_report_only_while_disabled()
    {
        var manager = Manager(State());

        // The categories are trimmed, lowercased and deduplicated, and "bad key!" is dropped. Porn
        // is accepted while disabled even though the cache has no porn feed. In the domains, the
        // wildcard, dots and quotes are stripped; the IP, the single label, the name with "!" and
        // the duplicate are dropped; and bücher.example becomes its punycode form.
        var (ok, message, snapshot) = await Set(manager, false,
            [" Gambling ", "gambling", "PORN", "bad key!"],
            ["*.Ads.Example.", "\"Quoted.Example\"", "192.0.2.1", "single", "bad!.example", "ads.example", "bücher.example"],
            []);

        Assert.True(ok, message);
        Assert.Equal("gambling,porn", snapshot.CategoriesCsv);
        Assert.Equal("ads.example,quoted.example,xn--bcher-kva.example", snapshot.CustomDomainsCsv);
        var match = manager.ClassifyDnsTarget(string.Empty, 53, "sub.ads.example");
        Assert.Equal((true, false, "custom"), (match.Matched, match.Enforced, match.Category));
        // badads.example ends in ads.example but not at a label boundary, so it does not match.
        Assert.False(manager.ClassifyDnsTarget(string.Empty, 53, "badads.example").Matched);
        // An address alone, with no domain, is not matched and is reported as the target itself.
        var byIp = manager.ClassifyDnsTarget("192.0.2.7", 443, string.Empty);
        Assert.Equal((false, "192.0.2.7"), (byIp.Matched, byIp.DomainOrTarget));
        Assert.False(_unbound.IsActive);
    }

    [Fact]
    public async Task The_worker_runs_and_stops_on_cancellation()
    {
        var state = State();
        // The config is written straight to state with the filter enabled, before the worker
        // starts.
        Assert.True(state.TrySetContentFilterConfig(true, true, false, true, false, [], ["ads.example"], [], null, out _));
        using var cts = new CancellationTokenSource();
        var worker = Manager(state).RunAsync(cts.Token);

        await Task.Delay(200);
        Assert.False(worker.IsCompleted);
        cts.Cancel();

        await worker.WaitAsync(TimeSpan.FromSeconds(5));
        // After cancellation the worker completes within 5 s as a success, not as cancelled or
        // faulted.
        Assert.True(worker.IsCompletedSuccessfully);
    }

    private int QueryRcode(string name) => ServiceHarness.QueryRcode(_port, name);
}
