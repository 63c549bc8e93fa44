/*
 * Tests for the command dispatcher, run through a ServiceHarness. The first test checks that the
 * status probe and alert clearing answer without a licence, while a profile change is refused. The
 * other two store one managed rule in the repository. One of them adds the rule to the firewall
 * and polls get_status while the rule-summary loop runs. The other leaves the rule out of the
 * firewall and calls the private drift scan directly.
 */
using System.Reflection;
using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Tests;

public sealed class DispatcherCoreTests : IDisposable
{
    private const string RuleName = "AppBlockGUI-P1-Out-R0123456789abcdef01234567";
    private readonly ServiceHarness _service = new();

    public void Dispose() => _service.Dispose();

    /// <summary>
    /// The record's id is the suffix after "R" in RuleName, so the stored record and the firewall
    /// rule in the tests below refer to the same name.
    /// </summary>
    private Task StoreManagedRuleAsync() => _service.Repository.UpsertManagedRuleAsync(
        new ManagedFirewallRuleRecord("0123456789abcdef01234567", RuleName, @"C:\Apps\browser.exe", null, "Block", "Out", "TCP", "ANY", "443", "profile1", true, false, "", "", null),
        default);

    [Fact]
    public async Task Probe_and_clearing_alerts_answer_without_a_licence()
    {
        var probe = await _service.SendAsync("get_status_probe");
        Assert.True(probe.Success);
        Assert.Equal("Block", probe.Data!["defaultOutbound"]);

        // Two alerts are raised so the "cleared" count of 2 proves that every active alert was
        // removed, not just one.
        _service.Alerts.Raise("a", "A", "x");
        _service.Alerts.Raise("b", "B", "y");
        var cleared = await _service.SendAsync("clear_critical_alerts");
        Assert.Equal("2", cleared.Data!["cleared"]);
        Assert.Empty(_service.Alerts.SnapshotActive());
        // set_active_profile is the licence-gated contrast to the two commands above.
        Assert.Equal("LicenseRequired", (await _service.SendAsync("set_active_profile", new() { ["profile"] = "profile2" })).ErrorCode);
    }

    [Fact]
    public async Task Rule_summary_loop_verifies_managed_rules_against_the_firewall()
    {
        await StoreManagedRuleAsync();
        await _service.Firewall.UpsertNamedRuleAsync(RuleName, RuleName, new FirewallRuleRequest(@"C:\Apps\browser.exe", "Block", "Out", "ANY", "TCP", Ports: "443"), default);
        using var stop = new CancellationTokenSource();
        var loop = _service.Dispatcher.RunRuleSummaryRefreshLoopAsync(stop.Token);

        // The loop runs in the background, so the status is polled until it reports "3" cached
        // profiles before the source and error fields are checked.
        var status = await WaitForStatusAsync(x => x["ruleSummaryCachedProfiles"] == "3");
        Assert.Equal("live", status["ruleSummarySource"]);
        Assert.Equal(string.Empty, status["ruleSummaryLastError"]);
        // Cancelling and then awaiting with a 10-second limit makes the test fail if the loop
        // ignores its token.
        stop.Cancel();
        await loop.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Drift_scan_reports_a_managed_rule_missing_from_the_firewall()
    {
        await StoreManagedRuleAsync();
        // Reflection calls the non-public scan once instead of waiting for a periodic loop. The
        // rule exists only in the repository, so the drift count is 1 and the sample is its name.
        var observe = typeof(GarvaTor.Service.Services.CommandDispatcher).GetMethod("ObserveManagedRuleDriftAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        await (Task)observe.Invoke(_service.Dispatcher, [CancellationToken.None])!;

        var status = (await _service.SendAsync("get_status")).Data!;
        Assert.Equal("1", status["managedRuleDriftMissingCount"]);
        Assert.Equal(RuleName, status["managedRuleDriftSample"]);
        Assert.Contains("managed-rule-drift", status["healthJson"]);
    }

    private async Task<Dictionary<string, string>> WaitForStatusAsync(Func<Dictionary<string, string>, bool> ready)
    {
        // The status is polled every 100 ms. On the 101st call (i == 100) the data is returned
        // even if it is not ready, so a stuck condition fails the caller's asserts after about 10
        // seconds instead of hanging.
        for (var i = 0; ; i++)
        {
            var data = (await _service.SendAsync("get_status")).Data!;
            if (ready(data) || i == 100)
            {
                return data;
            }

            await Task.Delay(100);
        }
    }
}
