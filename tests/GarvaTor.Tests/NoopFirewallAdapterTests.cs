/*
 * Uses NoopFirewallAdapter through IFirewallAdapter. The first test takes one app's rules through
 * upsert, query, enable toggling and removal, and checks how request fields are normalised along
 * the way. The second test checks that a rule reset can spare blocklist-named rules when asked,
 * and that a defaults reset returns default outbound to Allow.
 */
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Tests;

public sealed class NoopFirewallAdapterTests
{
    [Fact]
    public async Task Rules_are_upserted_queried_toggled_and_removed()
    {
        IFirewallAdapter adapter = new NoopFirewallAdapter();
        // Lower-case action, direction and protocol and a spaced port list exercise normalisation.
        var request = new FirewallRuleRequest(@"C:\Apps\browser.exe", "block", "out", "ANY", "tcp", Ports: "80, 443");
        var first = await adapter.UpsertAppRuleAsync(request, default);
        // " TCP " normalises to the same protocol as "tcp", so this upsert reuses the first rule's
        // name instead of adding a second rule.
        var same = await adapter.UpsertAppRuleAsync(request with { Protocol = " TCP " }, default);
        Assert.True(first.Success);
        Assert.Equal(first.RuleName, same.RuleName);
        var named = await adapter.UpsertNamedRuleAsync("GarvaTor-Allow-In", "Allow in", request with { Action = "allow", Direction = "in" }, default);

        var rules = await adapter.QueryRulesForAppAsync(@"C:\Apps\browser.exe", default);
        // The app rule and the named rule share this app path, hence two.
        Assert.Equal(2, rules.Count);
        var rule = rules.Single(r => r.RuleName == first.RuleName);
        // Action and direction come back title-cased, protocol upper-cased, the space is dropped
        // from the ports, and a new rule is enabled.
        Assert.Equal(("Block", "Out", "TCP", "80,443", true), (rule.Action, rule.Direction, rule.Protocol, rule.Ports, rule.Enabled));
        Assert.Equal(("Allow", "In"), (rules.Single(r => r.RuleName == named.RuleName).Action, rules.Single(r => r.RuleName == named.RuleName).Direction));

        // Names are trimmed before lookup and the unknown one is skipped, so exactly one rule is
        // updated.
        var disabled = await adapter.SetRulesEnabledByNameAsync(new[] { " GarvaTor-Allow-In ", "missing" }, false, default);
        Assert.Equal(1, disabled.UpdatedCount);
        Assert.False((await adapter.QueryRulesByExactNameAsync(new[] { "GarvaTor-Allow-In" }, default)).Rules.Single().Enabled);
        // Disables every GarvaTor rule in one call; they are switched back on before the removal
        // checks.
        await adapter.EnableOurRulesAsync(false, default);
        Assert.All(await adapter.QueryRulesForAppAsync(@"C:\Apps\browser.exe", default), r => Assert.False(r.Enabled));
        await adapter.EnableOurRulesAsync(true, default);

        // Removal reports found and missing names separately rather than failing on the unknown
        // one.
        var removal = await adapter.RemoveRulesByNameAsync(new[] { "GarvaTor-Allow-In", "missing" }, default);
        Assert.Equal(new[] { "GarvaTor-Allow-In" }, removal.RemovedRuleNames);
        Assert.Equal(new[] { "missing" }, removal.MissingRuleNames);
        var exact = await adapter.QueryRulesByExactNameAsync(new[] { first.RuleName, "GarvaTor-Allow-In" }, default);
        Assert.Equal(new[] { "GarvaTor-Allow-In" }, exact.MissingRuleNames);
        // Only the first app rule is still left for the browser, so one is removed and no GarvaTor
        // rule names remain.
        Assert.Equal(1, (await adapter.RemoveOurRulesForAppAsync(@"C:\Apps\browser.exe", default)).RemovedCount);
        Assert.Empty(await adapter.QueryOurRuleNamesAsync(default));
    }

    [Fact]
    public async Task Reset_keeps_blocklist_rules_only_when_asked()
    {
        IFirewallAdapter adapter = new NoopFirewallAdapter();
        var request = new FirewallRuleRequest("any", "block", "out", "1.2.3.0/24", "any");
        await adapter.UpsertNamedRuleAsync("GarvaTor-Blocklist-FireHOL-L1-1", "", request, default);
        await adapter.UpsertNamedRuleAsync("GarvaTor-App-1", "", request, default);

        // With preserveBlocklistRules only the plain rule goes; the plain reset that follows then
        // removes the blocklist rule too.
        Assert.Equal(1, (await adapter.ResetAllRulesAsync(default, preserveBlocklistRules: true)).RemovedCount);
        Assert.Equal(new[] { "GarvaTor-Blocklist-FireHOL-L1-1" }, await adapter.QueryOurRuleNamesAsync(default));
        Assert.Equal(1, (await adapter.ResetAllRulesAsync(default)).RemovedCount);

        // Default outbound is set to block first so the defaults reset has something to undo.
        await adapter.SetDefaultOutboundAsync(true, default);
        await adapter.ResetToWindowsDefaultsAsync(default);
        Assert.Equal("Allow", (await adapter.GetStateAsync(default)).DefaultOutbound);
    }
}
