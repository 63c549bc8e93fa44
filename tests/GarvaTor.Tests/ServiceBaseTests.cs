/*
 * Tests service building blocks against files in a per-test temporary directory.
 * ServiceRuntimeState must persist settings and normalise what it rejects. LicenseManager must
 * refuse unverified codes. EphemeralRuleManager must create, consume, expire and orphan-clean
 * temporary rules on a NoopFirewallAdapter. CriticalAlertStore and ServiceWorkerHealthStore must
 * keep their counting rules. Persistence is checked by building a new instance over the same file.
 */
using System.Text.Json.Nodes;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using GarvaTor.Service.Services;

namespace GarvaTor.Tests;

public sealed class ServiceBaseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garvator-base-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    [Fact]
    public void Runtime_state_persists_settings_across_a_reload_and_normalises_what_it_rejects()
    {
        var state = new ServiceRuntimeState(PathOf("service_state.json"));
        Assert.True(state.TrySetServiceStopLockEnabled(true, out _));
        Assert.True(state.TrySetServiceMaintenanceEnabled(true, out _));
        Assert.True(state.TrySetRecordStatefulFlowEnabled(true, out _));
        Assert.True(state.TrySetExcludeLocalHostPermanentStorageEnabled(true, out _));
        Assert.True(state.TrySetNetworkHealthPaused(true, out _));
        Assert.True(state.TrySetIpv6BlockMode("ALL", out _));
        Assert.True(state.TrySetDesiredDefaultOutboundBlock(true, out _));
        // Level 4 and the custom mode get unrecognised values; the setter still returns true and
        // later reads them back as "disable".
        Assert.True(state.TrySetBlocklistConfig(
            new Dictionary<int, string> { [2] = "Enforce", [3] = "identify", [4] = "bogus" },
            "sometimes", new[] { "http://127.0.0.1:1/list.txt" }, "192.0.2.1", new[] { "192.0.2.9" }, out _));
        // Categories are trimmed, lower-cased and deduplicated, custom domains and the provider
        // are lower-cased.
        Assert.True(state.TrySetContentFilterConfig(true, false, true, true, false,
            new[] { " Porn ", "porn", "social" }, new[] { "Bad.Example" }, new[] { "ok.example" }, "Quad9", out _));

        var reloaded = new ServiceRuntimeState(PathOf("service_state.json"));
        Assert.True(reloaded.ServiceStopLockEnabled && reloaded.ServiceMaintenanceEnabled && reloaded.RecordStatefulFlowEnabled);
        Assert.True(reloaded.ExcludeLocalHostPermanentStorageEnabled && reloaded.NetworkHealthPaused);
        // "ALL" was accepted and reads back as "external".
        Assert.Equal("external", reloaded.Ipv6BlockMode);
        Assert.Equal((true, true), (reloaded.GetDesiredFirewallStateSnapshot().DefaultOutboundBlockKnown, reloaded.GetDesiredFirewallStateSnapshot().DefaultOutboundBlock));
        // Level 1 was never set and level 4 was bogus, so both read "disable"; "Enforce" is
        // lower-cased.
        Assert.Equal(new[] { "disable", "enforce", "identify", "disable" }, Enumerable.Range(1, 4).Select(l => reloaded.BlocklistLevelModes[l]));
        // Monitored levels cover both enforce and identify, while enforced levels hold only
        // enforce.
        Assert.Equal(new[] { 2, 3 }, reloaded.BlocklistMonitorLevels);
        Assert.Equal(new[] { 2 }, reloaded.BlocklistEnforcedLevels);
        Assert.True(reloaded.BlocklistEnabled);
        Assert.Equal("disable", reloaded.BlocklistCustomMode);
        Assert.Equal(new[] { "http://127.0.0.1:1/list.txt" }, reloaded.BlocklistCustomUrls);
        Assert.True(reloaded.ContentFilterEnabled && reloaded.ContentFilterMonitorEnabled && reloaded.ContentFilterDnsHistoryEnabled);
        Assert.Equal(new[] { "porn", "social" }, reloaded.ContentFilterCategories);
        Assert.Equal(new[] { "bad.example" }, reloaded.ContentFilterCustomDomains);
        Assert.Equal("quad9", reloaded.ContentFilterSecureUpstreamProvider);

        // An unknown IPv6 mode stores "off" and an unknown provider stores an empty string, while
        // null category lists keep the earlier values.
        Assert.True(reloaded.TrySetIpv6BlockMode("sometimes", out _));
        Assert.True(reloaded.TrySetContentFilterConfig(false, false, false, true, false, null, null, null, "unknown-dns", out _));
        var again = new ServiceRuntimeState(PathOf("service_state.json"));
        Assert.Equal(("off", string.Empty), (again.Ipv6BlockMode, again.ContentFilterSecureUpstreamProvider));
        Assert.Equal(new[] { "porn", "social" }, again.ContentFilterCategories);
        // Every write above reached disk without marking persistence unhealthy.
        Assert.True(again.GetPersistenceHealthSnapshot().Healthy);
    }

    [Fact]
    public void Licence_stays_inactive_without_a_verified_code_and_keeps_its_state_file()
    {
        var path = PathOf("license_state.json");
        // With no state file the licence is unlicensed and inactive, and protected actions are
        // refused.
        var licence = new LicenseManager(path);
        var status = licence.GetStatus();
        Assert.False(status.IsActive);
        Assert.Equal("unlicensed", status.Mode);
        Assert.False(licence.IsProtectedActionAllowed(out _));

        // A whitespace-only code is rejected before any verification, with a prompt to paste one.
        var empty = licence.ActivateCode("   ");
        Assert.False(empty.Success);
        Assert.Equal("Paste an activation code first.", empty.Message);

        // A well-shaped code that fails verification stays refused, and a second manager over the
        // same file is still inactive, so nothing active was saved.
        var forged = licence.ActivateCode("eyJMaWNlbnNlSWQiOiJ4In0.c2lnbmF0dXJl");
        Assert.False(forged.Success);
        Assert.False(forged.Status.IsActive);
        Assert.False(new LicenseManager(path).GetStatus().IsActive);
    }

    [Fact]
    public async Task Temporary_rules_are_created_expired_consumed_and_orphans_removed()
    {
        IFirewallAdapter adapter = new NoopFirewallAdapter();
        var statePath = PathOf("ephemeral_rules.json");
        var manager = new EphemeralRuleManager(adapter, statePath);
        const string app = @"C:\Apps\browser.exe";

        // One temporary allow per direction, each living 30 seconds, gives two names.
        var allow = await manager.AddTemporaryAllowAsync(app, new[] { "in", "out" }, "ANY", 30, "profile1", "tcp", "443", default);
        Assert.True(allow.Success, allow.Message);
        Assert.Equal(2, allow.RuleNames.Count);
        var block = await manager.AddTemporaryBlockAsync(app, new[] { "out" }, "ANY", 600, "profile1", "udp", "53", default);
        // The one-shot block is scoped to a destination range, bringing the app's rules to four.
        var once = await manager.AddOneShotBlockAsync(app, "out", "192.0.2.0/24", 600, "profile1", "tcp", "ANY", default);
        Assert.True(block.Success && once.Success);
        Assert.Equal(4, (await adapter.QueryRulesForAppAsync(app, default)).Count);
        // An empty direction list creates nothing and fails.
        Assert.False((await manager.AddTemporaryAllowAsync(app, Array.Empty<string>(), "ANY", 30, "profile1", "tcp", "443", default)).Success);

        // A block event that does not match the one-shot scope leaves it; the matching one consumes it.
        var ev = new SecurityEventRecord(1, DateTimeOffset.UtcNow, "BLOCK", "TCP", "10.0.0.5", 50000, "198.51.100.7", 443, app, 10, null, "WFP", 5157, "Out");
        await manager.OnSecurityBlockEventAsync(ev, default);
        Assert.Single(await adapter.QueryRulesByNameAsync(once.RuleNames, default));
        await manager.OnSecurityBlockEventAsync(ev with { DstIp = "192.0.2.44" }, default);
        Assert.Empty(await adapter.QueryRulesByNameAsync(once.RuleNames, default));

        // The 30-second allows have not expired yet, so nothing is removed.
        Assert.Equal(0, (await manager.CleanupExpiredAsync(default)).RemovedCount);
        // Backdating the allows' expiry in the JSON file lets a reloaded manager see them as
        // expired without waiting.
        var doc = JsonNode.Parse(File.ReadAllText(statePath))!;
        foreach (var rule in doc["Rules"]!.AsArray())
        {
            if (allow.RuleNames.Contains((string)rule!["RuleName"]!))
            {
                rule["ExpiresAtUtc"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O");
            }
        }

        File.WriteAllText(statePath, doc.ToJsonString());
        var reloaded = new EphemeralRuleManager(adapter, statePath);
        var expired = await reloaded.CleanupExpiredAsync(default);
        // Exactly the two allows are removed, and the block is the app's only rule left.
        Assert.Equal(allow.RuleNames.OrderBy(x => x), expired.RemovedRules.OrderBy(x => x));
        Assert.Equal(block.RuleNames, (await adapter.QueryRulesForAppAsync(app, default)).Select(r => r.RuleName));

        // A fresh state file no longer tracks the remaining block: it is an orphan from an earlier run.
        var orphans = await new EphemeralRuleManager(adapter, PathOf("other.json")).CleanupOrphanedRulesAsync(default);
        Assert.True(orphans.Ok, orphans.Message);
        Assert.Equal(1, orphans.RemovedRuleCount);
        Assert.Empty(await adapter.QueryRulesForAppAsync(app, default));
        // The reloaded manager still tracks the block the other manager removed from the firewall,
        // so it removes nothing and prunes that one state entry.
        var pruned = await reloaded.CleanupOrphanedRulesAsync(default);
        Assert.Equal((0, 1), (pruned.RemovedRuleCount, pruned.PrunedStateRuleCount));
    }

    [Fact]
    public void Alerts_and_worker_health_keep_their_counting_rules()
    {
        var alerts = new CriticalAlertStore();
        // Ids are trimmed and matched without case, so both raises hit one "disk" alert, and the
        // later one's action and details win.
        alerts.Raise(" disk ", "", "full");
        alerts.Raise("DISK", "Disk alert", "still full");
        alerts.SetActive("pipe", "Pipe", "down", active: true);
        var disk = alerts.SnapshotActive().Single(a => a.Id == "disk");
        Assert.Equal(("Disk alert", "still full"), (disk.Action, disk.Details));
        // Clearing "PIPE" ends the pipe alert, leaving only the disk alert for ClearAll to count.
        alerts.SetActive("PIPE", "", "", active: false);
        Assert.Equal(1, alerts.ClearAll());
        Assert.Empty(alerts.SnapshotActive());

        var health = new ServiceWorkerHealthStore();
        // Worker names are trimmed and matched without case, so " Monitor" updates the same entry.
        health.MarkStarting("monitor", fatalPolicy: true);
        health.MarkDegraded("monitor", true, " boom ");
        health.MarkRunning(" Monitor", true);
        health.MarkDegraded("monitor", true, "again");
        var entry = Assert.Single(health.Snapshot());
        // Each degraded mark adds a fault, even across a recovery in between, so the count reaches
        // 2.
        Assert.Equal(("degraded", 2, "again"), (entry.State, entry.FaultCount, entry.LastError));
        health.MarkRunning("monitor", true);
        entry = Assert.Single(health.Snapshot());
        // Running clears the last error but keeps the fault count and the first-fault time.
        Assert.Equal(("running", 2, string.Empty), (entry.State, entry.FaultCount, entry.LastError));
        Assert.NotEqual(string.Empty, entry.FirstFaultUtc);
    }
}
