/*
 * Drives the settings, retention, flow-recording, licence and resync commands through a
 * ServiceHarness. xUnit builds a new class instance for each test, so every test gets a fresh
 * temporary service, which Dispose tears down. Commands flagged as protected go through
 * RouteAsync, which skips the licence check that would refuse them with no licence active; the
 * others go through SendAsync. Each effect is checked in the response data, in a
 * ServiceRuntimeState reloaded from the state file, or in the shared repository.
 */
using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;
using GarvaTor.Service.Services;

namespace GarvaTor.Tests;

public sealed class SettingsCommandTests : IDisposable
{
    private readonly ServiceHarness _service = new();

    public void Dispose() => _service.Dispose();

    [Fact]
    public async Task Setting_toggles_persist_and_show_in_status()
    {
        // Protected picks the route that skips the licence gate. Key is the field that reports the
        // toggle in both the command answer and get_status.
        var toggles = new (string Command, string Key, bool Protected)[]
        {
            ("set_service_stop_lock", "serviceStopLockEnabled", true),
            ("set_service_maintenance", "serviceMaintenanceEnabled", false),
            ("set_stateful_flow_recording", "statefulFlowRecordingEnabled", true),
            ("set_exclude_local_host_permanent_storage", "excludeLocalHostPermanentStorageEnabled", true),
            ("set_network_health_paused", "networkHealthPaused", false)
        };
        foreach (var (command, key, isProtected) in toggles)
        {
            var args = new Dictionary<string, string> { ["enabled"] = "true" };
            // Every toggle is switched on with the same enabled=true argument.
            var answer = isProtected ? await _service.RouteAsync(command, args) : await _service.SendAsync(command, args);
            Assert.True(answer.Success, command);
            // Booleans come back as the strings "True" and "False", not JSON booleans.
            Assert.Equal("True", answer.Data![key]);
        }

        // A second state object read from the same file proves the toggles reached disk, not only
        // memory. Note the property names differ from the data keys, such as
        // RecordStatefulFlowEnabled for statefulFlowRecordingEnabled.
        var reloaded = new ServiceRuntimeState(_service.PathOf("service_state.json"));
        Assert.True(reloaded.ServiceStopLockEnabled && reloaded.ServiceMaintenanceEnabled && reloaded.RecordStatefulFlowEnabled);
        Assert.True(reloaded.ExcludeLocalHostPermanentStorageEnabled && reloaded.NetworkHealthPaused);
        var status = (await _service.SendAsync("get_status")).Data!;
        Assert.All(toggles, t => Assert.Equal("True", status[t.Key]));
    }

    [Fact]
    public async Task Retention_days_purges_rows_older_than_the_window_and_keeps_newer_ones()
    {
        // Record id 1 is 40 days old, id 2 is 10 days and id 3 is 1 day; the id also varies the
        // source port.
        SecurityEventRecord At(long id, int daysAgo) => new(id, DateTimeOffset.UtcNow.AddDays(-daysAgo), "ALLOW", "TCP",
            "10.0.0.5", 50000 + (int)id, "198.51.100.7", 443, @"C:\Apps\browser.exe", 10, null, "Microsoft-Windows-Security-Auditing", 5156, "Out");
        await _service.Repository.InsertEventsAsync([At(1, 40), At(2, 10), At(3, 1)], default);

        // A seven-day window purges the 40-day and 10-day rows, reported as 2, and leaves only the
        // 1-day row.
        var answer = await _service.RouteAsync("set_retention_days", new() { ["days"] = "7" });
        Assert.True(answer.Success);
        Assert.Equal(("7", "2"), (answer.Data!["retentionDays"], answer.Data["purgedEventCount"]));
        Assert.Equal(1, await _service.Repository.CountAsync(default));
        Assert.Equal("7", (await _service.SendAsync("get_status")).Data!["retentionDays"]);
    }

    [Fact]
    public async Task Turning_flow_recording_off_purges_the_history_only_recording_kept()
    {
        // Events differ only by provider and flow state. Turning recording off is expected to
        // purge the two Security-Auditing rows, Initiate and Reply, and keep the Kernel-Network
        // row even though it is Initiate.
        SecurityEventRecord Ev(long id, string provider, string flowState) => new(id, DateTimeOffset.UtcNow.AddMinutes(-id), "ALLOW", "TCP",
            "10.0.0.5", 50000, "198.51.100.7", 443, @"C:\Apps\browser.exe", 10, null, provider, 5156, "Out", FlowState: flowState);
        await _service.Repository.InsertEventsAsync([Ev(1, "Microsoft-Windows-Security-Auditing", "Initiate"),
            Ev(2, "Microsoft-Windows-Security-Auditing", "Reply"), Ev(3, "Microsoft-Windows-Kernel-Network", "Initiate")], default);

        var answer = await _service.RouteAsync("set_stateful_flow_recording", new() { ["enabled"] = "false" });
        Assert.True(answer.Success, answer.Message);
        Assert.Equal(("False", "2"), (answer.Data!["statefulFlowRecordingEnabled"], answer.Data["purgedEventCount"]));
        Assert.Equal(1, await _service.Repository.CountAsync(default));
    }

    [Fact]
    public async Task Licence_commands_answer_the_licence_status_and_refuse_garbage()
    {
        var status = await _service.SendAsync("get_license_status");
        Assert.True(status.Success);
        Assert.Equal("False", status.Data!["licenseActive"]);

        // Without an activationCode argument, validation fails with a fixed message. A malformed
        // code fails with some non-blank message, still reports licenseActive as False, and leaves
        // the manager inactive.
        var empty = await _service.SendAsync("activate_license_code");
        Assert.Equal(("Paste an activation code first.", "ValidationFailed"), (empty.Message, empty.ErrorCode));

        var garbage = await _service.SendAsync("activate_license_code", new() { ["activationCode"] = "not-a-real-code" });
        Assert.False(garbage.Success);
        Assert.False(string.IsNullOrWhiteSpace(garbage.Message));
        Assert.Equal("False", garbage.Data!["licenseActive"]);
        Assert.False(_service.Licence.GetStatus().IsActive);
    }

    [Fact]
    public async Task Force_resync_reloads_a_managed_rule_the_repository_lost()
    {
        // The name ends in R followed by the rule id, and force_resync is expected to parse that
        // suffix back into RuleId.
        const string ruleName = "AppAllowGUI-P1-Out-R0123456789abcdef01234567";
        // Written only to the firewall simulator, so the repository starts with no record of the
        // rule and resync must add it.
        await _service.Firewall.UpsertNamedRuleAsync(ruleName, ruleName,
            new FirewallRuleRequest(@"C:\Apps\browser.exe", "Allow", "Out", "ANY", "TCP", Ports: "443"), default);

        var answer = await _service.RouteAsync("force_resync");
        Assert.True(answer.Success);
        Assert.Equal("1", answer.Data!["observedManagedRuleCount"]);
        Assert.Equal("False", answer.Data["licenseActive"]);
        var stored = Assert.Single(await _service.Repository.QueryManagedRulesAsync(false, default));
        Assert.Equal((ruleName, "0123456789abcdef01234567", false), (stored.RuleName, stored.RuleId, stored.Deleted));
    }

    [Fact]
    public async Task Settings_refuse_a_missing_or_malformed_value()
    {
        // Both a missing value and a non-boolean word such as "yes" are refused.
        foreach (var args in new Dictionary<string, string>[] { new(), new() { ["enabled"] = "yes" } })
        {
            Assert.Equal("ValidationFailed", (await _service.SendAsync("set_network_health_paused", args)).ErrorCode);
        }

        // A missing days value and a non-numeric one such as "a week" are refused in the same way.
        foreach (var args in new Dictionary<string, string>[] { new(), new() { ["days"] = "a week" } })
        {
            Assert.Equal("ValidationFailed", (await _service.RouteAsync("set_retention_days", args)).ErrorCode);
        }

        // Refused commands leave state unchanged: health sampling stays unpaused and retention
        // keeps its default of 90 days.
        Assert.False(_service.State.NetworkHealthPaused);
        Assert.Equal(90, _service.State.RetentionDays);
    }
}
