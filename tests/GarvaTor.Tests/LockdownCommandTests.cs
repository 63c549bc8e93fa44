/*
 * Tests for the lockdown commands of the dispatcher, driven through a ServiceHarness. Restart
 * builds a fresh guardian and dispatcher on the harness's files, sharing its other services, which
 * simulates a service restart. RestartWithRecordedRules first writes lockdown_state.json listing
 * the given rules as disabled, enabled and green. The tests cover enabling and disabling with
 * persistence across a restart, mode changes, resolving external-rule prompts, and per-app and
 * per-rule-name overrides. Rules are created through the harness firewall and their state is read
 * back by name.
 */
using System.Text.Json;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Firewall.Models;
using GarvaTor.Service.Services;

namespace GarvaTor.Tests;

/// <summary>
/// The lockdown commands behind the licence check. NoopFirewallAdapter's lockdown pass disables
/// nothing ("No rules outside this simulator exist"), so rules lockdown disabled come from the state
/// a previous session saved, read by a guardian built again as at a service start.
/// </summary>
public sealed class LockdownCommandTests : IDisposable
{
    private readonly ServiceHarness _service = new();

    public void Dispose() => _service.Dispose();

    private async Task AddRuleAsync(string name, string app, string direction, bool enabled)
    {
        // The rule is upserted first and then its enabled state is set, so tests can create rules
        // that are already disabled, as lockdown would leave them.
        await _service.Firewall.UpsertNamedRuleAsync(name, name, new FirewallRuleRequest(app, "Allow", direction, "ANY", "TCP"), default);
        await _service.Firewall.SetRulesEnabledByNameAsync(new[] { name }, enabled, default);
    }

    /// <summary>
    /// The result is null when no rule with that name exists, which is how the tests detect that a
    /// rule was removed rather than disabled.
    /// </summary>
    private async Task<bool?> EnabledAsync(string name) => (await _service.Firewall.QueryRulesByNameAsync(new[] { name }, default)).SingleOrDefault()?.Enabled;

    /// <summary>
    /// A guardian and dispatcher built on the harness's state files, as ServiceRuntimeHost.Create
    /// builds them when the service starts again.
    /// </summary>
    private (LockdownGuardian Guardian, Func<string, Dictionary<string, string>, Task<ServiceResponse>> Route) Restart()
    {
        // The guardian reads lockdown_state.json at construction, so anything written there
        // beforehand appears as the previous session's state.
        var guardian = new LockdownGuardian(_service.Firewall, _service.State, _service.Alerts, _service.Repository, _service.Ephemeral, _service.PathOf("lockdown_state.json"));
        var dispatcher = new CommandDispatcher(_service.Firewall, _service.State, _service.Repository, _service.Health, guardian, _service.Ephemeral,
            _service.Drop, _service.ContentFilter, _service.Licence, _service.Alerts, _service.Monitor, _service.PathOf("rule_summary_snapshot.json"));
        return (guardian, (command, args) => dispatcher.RouteCommandAsync(command, args, CancellationToken.None));
    }

    private (LockdownGuardian Guardian, Func<string, Dictionary<string, string>, Task<ServiceResponse>> Route) RestartWithRecordedRules(params string[] disabledRuleNames)
    {
        // Listing the names under DisabledRuleNames makes the new guardian treat these
        // already-disabled rules as ones lockdown turned off and must restore.
        File.WriteAllText(_service.PathOf("lockdown_state.json"), JsonSerializer.Serialize(new { DisabledRuleNames = disabledRuleNames, Enabled = true, Mode = "green" }));
        return Restart();
    }

    [Fact]
    public async Task Enabling_shows_in_get_status_survives_a_service_restart_and_disabling_ends_it()
    {
        // The app rule made through UpsertAppRuleAsync gets a GarvaTor rule name. The vendor rule
        // has an external name.
        var ours = await _service.Firewall.UpsertAppRuleAsync(new FirewallRuleRequest(@"C:\Apps\browser.exe", "Allow", "Out", "ANY", "TCP"), default);
        await AddRuleAsync("Vendor-Updater-Out", @"C:\Vendor\updater.exe", "Out", enabled: true);
        // "yes" is rejected as a value for enabled, while "true" and "false" are accepted below.
        Assert.Equal("ValidationFailed", (await _service.RouteAsync("set_lockdown_enabled", new() { ["enabled"] = "yes" })).ErrorCode);

        var on = await _service.RouteAsync("set_lockdown_enabled", new() { ["enabled"] = "true" });
        Assert.Equal((true, "Lockdown active. Disabled 0 rule(s) in initial pass. Inbound notifications suppressed."), (on.Success, on.Message));
        // Both rules stay enabled, which matches the 0 in the message above.
        Assert.True(await EnabledAsync(ours.RuleName) == true && await EnabledAsync("Vendor-Updater-Out") == true);
        var status = (await _service.SendAsync("get_status")).Data!;
        Assert.Equal(("True", "green", "0", "[]"), (status["lockdownRunning"], status["lockdownMode"], status["lockdownDisabledRuleCount"], status["lockdownPendingPromptsJson"]));

        // GarvaTorWindowsService.OnStop, then deferred startup in the next service process.
        Assert.True((await _service.Lockdown.StopAsync(default, restoreRules: true, disableLockdown: false)).Ok);
        var (guardian, route) = Restart();
        Assert.True(guardian.ShouldAutoStart());
        Assert.True((await guardian.StartAsync(default)).Ok);
        Assert.True(guardian.IsRunning);

        // Disabling through the rebuilt dispatcher must also clear the saved state, which the next
        // restart checks.
        var off = await route("set_lockdown_enabled", new() { ["enabled"] = "false" });
        Assert.Equal((true, "Re-enabled 0 previously disabled rule(s). Restored inbound notifications."), (off.Success, off.Message));
        var restarted = Restart();
        Assert.False(restarted.Guardian.ShouldAutoStart());
        var after = (await restarted.Route("get_status", new())).Data!;
        Assert.Equal(("False", "off"), (after["lockdownRunning"], after["lockdownMode"]));
    }

    [Fact]
    public async Task Mode_red_then_an_unknown_mode_runs_green_and_off_stops()
    {
        // A whitespace-only mode fails validation.
        Assert.Equal("ValidationFailed", (await _service.RouteAsync("set_lockdown_mode", new() { ["mode"] = " " })).ErrorCode);
        Assert.Equal("Lockdown RED.", (await _service.RouteAsync("set_lockdown_mode", new() { ["mode"] = "red" })).Message);
        Assert.Equal("red", (await _service.SendAsync("get_status")).Data!["lockdownMode"]);
        // An unrecognised mode such as "purple" is not rejected; it runs lockdown in green.
        Assert.Equal("Lockdown GREEN.", (await _service.RouteAsync("set_lockdown_mode", new() { ["mode"] = "purple" })).Message);
        Assert.Equal("green", (await _service.SendAsync("get_status")).Data!["lockdownMode"]);
        var off = await _service.RouteAsync("set_lockdown_mode", new() { ["mode"] = "off" });
        Assert.Equal((true, "Lockdown OFF."), (off.Success, off.Message));
        Assert.Equal("False", (await _service.SendAsync("get_status")).Data!["lockdownRunning"]);
    }

    [Fact]
    public async Task Resolving_a_prompt_keep_replaces_the_rule_delete_removes_it_and_block_is_refused()
    {
        await AddRuleAsync("Chat-In", @"C:\Chat\chat.exe", "In", enabled: false);
        await AddRuleAsync("Vendor-Sync-In", @"C:\Vendor\sync.exe", "In", enabled: false);
        await AddRuleAsync("Game-Out", @"C:\Games\game.exe", "Out", enabled: false);
        var (_, route) = RestartWithRecordedRules("Chat-In", "Vendor-Sync-In", "Game-Out");
        // Without a decision the prompt is refused with ValidationFailed before any rule changes.
        Assert.Equal("ValidationFailed", (await route("resolve_external_rule_prompt", new() { ["ruleName"] = "Chat-In" })).ErrorCode);

        // "keep" with profile2 replaces the external rule with a GarvaTor allow rule for the same
        // app. The original name then no longer exists.
        var keep = await route("resolve_external_rule_prompt", new() { ["ruleName"] = "Chat-In", ["decision"] = "keep", ["profile"] = "profile2" });
        Assert.Equal((true, "Created or updated the GarvaTor allow rule in Profile 2 and removed the original external rule."), (keep.Success, keep.Message));
        Assert.Null(await EnabledAsync("Chat-In"));
        var replacement = Assert.Single(await _service.Firewall.QueryRulesForAppAsync(@"C:\Chat\chat.exe", default));
        // The single rule left for the app is the enabled replacement, with an AppAllowGUI-P2-In-R
        // name.
        Assert.True(replacement.Enabled && replacement.RuleName.StartsWith("AppAllowGUI-P2-In-R"));

        var delete = await route("resolve_external_rule_prompt", new() { ["ruleName"] = "Vendor-Sync-In", ["decision"] = "delete" });
        Assert.Equal((true, "Removed external rule Vendor-Sync-In."), (delete.Success, delete.Message));
        Assert.Null(await EnabledAsync("Vendor-Sync-In"));

        // "block" is not an accepted decision. It fails with FirewallUpdateFailed rather than
        // ValidationFailed, and Game-Out stays disabled.
        var block = await route("resolve_external_rule_prompt", new() { ["ruleName"] = "Game-Out", ["decision"] = "block" });
        Assert.Equal((false, "Decision must be keep, keep_temp, or delete.", "FirewallUpdateFailed"), (block.Success, block.Message, block.ErrorCode));
        Assert.False(await EnabledAsync("Game-Out"));
        // The count of 1 is Game-Out, the only one of the three recorded rules that was not
        // resolved.
        Assert.Equal("1", (await route("get_status", new())).Data!["lockdownDisabledRuleCount"]);
    }

    [Fact]
    public async Task Allowed_app_is_re_enabled_at_once_the_rule_name_override_is_kept_and_disabling_restores_the_rest()
    {
        await AddRuleAsync("Vendor-Updater-Out", @"C:\Vendor\updater.exe", "Out", enabled: false);
        await AddRuleAsync("Vendor-Sync-In", @"C:\Vendor\sync.exe", "In", enabled: false);
        await AddRuleAsync("Game-Out", @"C:\Games\game.exe", "Out", enabled: false);
        var (_, route) = RestartWithRecordedRules("Vendor-Updater-Out", "Vendor-Sync-In", "Game-Out");
        // A missing appIdentity and an empty ruleName both fail validation.
        Assert.Equal("ValidationFailed", (await route("allow_locked_app", new())).ErrorCode);
        Assert.Equal("ValidationFailed", (await route("allow_external_rule_name", new() { ["ruleName"] = "" })).ErrorCode);

        // Allowing the updater app re-enables only its own rule, so the message reports 1 and
        // Vendor-Sync-In stays disabled.
        var app = await route("allow_locked_app", new() { ["appIdentity"] = @"C:\Vendor\updater.exe" });
        Assert.Equal((true, "Lockdown override saved. Re-enabled 1 rule(s) for this app."), (app.Success, app.Message));
        Assert.Equal((true, false), ((await EnabledAsync("Vendor-Updater-Out"))!.Value, (await EnabledAsync("Vendor-Sync-In"))!.Value));
        // The rule-name override is saved but does not re-enable Game-Out. The count of 2 below
        // still includes it with Vendor-Sync-In.
        var name = await route("allow_external_rule_name", new() { ["ruleName"] = "Game-Out" });
        Assert.Equal((true, "Lockdown rule-name override saved."), (name.Success, name.Message));
        var status = (await route("get_status", new())).Data!;
        Assert.Equal("2", status["lockdownDisabledRuleCount"]);
        Assert.Equal(new[] { @"C:\Vendor\updater.exe" }, JsonSerializer.Deserialize<string[]>(status["lockdownAllowedAppsJson"]));

        // Turning lockdown off re-enables the two rules still recorded as disabled.
        var off = await route("set_lockdown_enabled", new() { ["enabled"] = "false" });
        Assert.Equal("Re-enabled 2 previously disabled rule(s). Restored inbound notifications.", off.Message);
        Assert.True(await EnabledAsync("Vendor-Sync-In") == true && await EnabledAsync("Game-Out") == true);
        // After a restart both overrides are still present, even though lockdown was turned off:
        // the rule-name override reports that it already exists and the allowed app is still
        // listed.
        var (restarted, _) = Restart();
        Assert.Equal((true, "Lockdown rule-name override already exists."), restarted.AllowExternalRuleName("Game-Out"));
        Assert.Equal(new[] { @"C:\Vendor\updater.exe" }, restarted.GetAllowedExternalAppIdentities());
    }
}
