/*
 * Runs LockdownGuardian against an in-memory NoopFirewallAdapter, with the lockdown state, service
 * runtime state and alert store all kept in a per-test temporary directory. NewGuardian builds
 * each guardian over the same firewall and the same files, so a new instance reads what an earlier
 * one persisted, and that is how restarts are exercised. The tests cover three areas: start and
 * stop with auto-start persistence; rules a previous session recorded as disabled, handled through
 * app overrides, keep or delete prompts and stop; and modes with their scan pace.
 */
using System.Text.Json;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using GarvaTor.Service.Services;

namespace GarvaTor.Tests;

/// <summary>
/// NoopFirewallAdapter holds only rules GarvaTor made ("No rules outside this simulator exist"), so its
/// DisableEnabledNonGarvaTorRulesAsync disables nothing. Rules lockdown disabled come here from the
/// state a previous session left (StopAsync with restoreRules: false keeps them recorded).
/// </summary>
public sealed class LockdownGuardianTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own directory, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("garvator-lockdown-").FullName;
    /// <summary>
    /// Every guardian in a test shares this adapter, so rule state carries across the simulated
    /// restarts while only the JSON files are re-read.
    /// </summary>
    private readonly NoopFirewallAdapter _firewall = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The guardian persists its settings and recorded disabled rule names here, and the second
    /// test seeds this file directly.
    /// </summary>
    private string StatePath => Path.Combine(_dir, "lockdown_state.json");

    /// <summary>
    /// Checks made on a freshly built guardian, such as ShouldAutoStart or DisabledRuleCount, test
    /// what was persisted rather than one instance's memory.
    /// </summary>
    private LockdownGuardian NewGuardian() => new(_firewall, new ServiceRuntimeState(Path.Combine(_dir, "service_state.json")), new CriticalAlertStore(), statePath: StatePath);

    private async Task AddRuleAsync(string name, string app, string direction, bool enabled)
    {
        // The upsert creates the rule enabled, so the second call is what leaves it disabled when
        // enabled is false.
        await _firewall.UpsertNamedRuleAsync(name, name, new FirewallRuleRequest(app, "Allow", direction, "ANY", "TCP"), default);
        await _firewall.SetRulesEnabledByNameAsync(new[] { name }, enabled, default);
    }

    /// <summary>
    /// Gives null when no rule of that name exists, which lets assertions tell a deleted rule
    /// (null) from a disabled one (false).
    /// </summary>
    private async Task<bool?> EnabledAsync(string name) => (await _firewall.QueryRulesByNameAsync(new[] { name }, default)).SingleOrDefault()?.Enabled;

    [Fact]
    public async Task Start_leaves_GarvaTor_rules_on_and_a_service_stop_keeps_lockdown_for_the_next_start()
    {
        // The adapter names this rule itself, so the returned RuleName is used to check that
        // GarvaTor's own rule stays on.
        var ours = await _firewall.UpsertAppRuleAsync(new FirewallRuleRequest(@"C:\Apps\browser.exe", "Allow", "Out", "ANY", "TCP"), default);
        await AddRuleAsync("AppBlockGUI-P1-Out-R1", @"C:\Apps\tool.exe", "Out", true);
        var guardian = NewGuardian();
        // No lockdown state file exists yet, so nothing asks for auto-start.
        Assert.False(guardian.ShouldAutoStart());

        var start = await guardian.StartAsync(default);
        // Zero rules are disabled in the initial pass, and the message reports inbound
        // notifications as suppressed while lockdown runs.
        Assert.Equal((true, "Lockdown active. Disabled 0 rule(s) in initial pass. Inbound notifications suppressed."), start);
        Assert.True(await EnabledAsync(ours.RuleName) == true && await EnabledAsync("AppBlockGUI-P1-Out-R1") == true);
        // StartAsync persisted the enabled flag, so a new guardian over the same file would
        // auto-start.
        Assert.True(NewGuardian().ShouldAutoStart());

        // GarvaTorWindowsService.OnStop: rules restored, the lockdown setting kept.
        Assert.True((await guardian.StopAsync(default, restoreRules: true, disableLockdown: false)).Ok);
        Assert.False(guardian.IsRunning);
        var restarted = NewGuardian();
        Assert.True(restarted.ShouldAutoStart());
        // Turning lockdown off through SetEnabledAsync clears the persisted flag, which the next
        // new guardian then reads as no auto-start.
        Assert.True((await restarted.SetEnabledAsync(false, default)).Ok);
        Assert.False(NewGuardian().ShouldAutoStart());
    }

    [Fact]
    public async Task Recorded_rules_are_re_enabled_by_app_allow_keep_and_stop_and_removed_by_delete()
    {
        // Six of these names are seeded below as disabled by lockdown; Other-Disabled and the
        // enabled Vendor-Backup are not recorded, so they show which rules the guardian leaves
        // alone.
        await AddRuleAsync("Vendor-Updater-Out", @"C:\Vendor\updater.exe", "Out", false);
        await AddRuleAsync("Vendor-Sync-In", @"C:\Vendor\sync.exe", "In", false);
        await AddRuleAsync("Chat-In", @"C:\Chat\chat.exe", "In", false);
        await AddRuleAsync("Printer-Discovery", "ANY", "In", false);
        await AddRuleAsync("Game-Out", @"C:\Games\game.exe", "Out", false);
        await AddRuleAsync("AppAllowGUI-P1-Out-Rmisread", @"C:\Apps\tool.exe", "Out", false);
        await AddRuleAsync("Other-Disabled", @"C:\Other\other.exe", "Out", false);
        await AddRuleAsync("Vendor-Backup", @"C:\Vendor\backup.exe", "Out", true);
        var recorded = new[] { "Vendor-Updater-Out", "Vendor-Sync-In", "Chat-In", "Printer-Discovery", "Game-Out", "AppAllowGUI-P1-Out-Rmisread" };
        // The anonymous object's property names are the ones the guardian reads back: recorded
        // names, Enabled and Mode.
        File.WriteAllText(StatePath, JsonSerializer.Serialize(new { DisabledRuleNames = recorded, Enabled = true, Mode = "green" }));

        var guardian = NewGuardian();
        // A loaded state with Enabled true makes the guardian report running from construction,
        // before StartAsync, with all six recorded names counted.
        Assert.True(guardian.ShouldAutoStart() && guardian.IsRunning);
        Assert.Equal(6, guardian.DisabledRuleCount);
        var start = await guardian.StartAsync(default);
        // Of the recorded names, only the one with the AppAllowGUI prefix is treated as a managed
        // rule and switched back on at start.
        Assert.EndsWith("Restored 1 managed rule(s) that were misidentified.", start.Message);
        Assert.True(await EnabledAsync("AppAllowGUI-P1-Out-Rmisread"));

        // The override re-enables only recorded rules for this app path, so Vendor-Sync-In,
        // another app, stays off, and the count is 1.
        var allow = await guardian.AllowLockedAppAsync(@"C:\Vendor\updater.exe", default);
        Assert.Equal((true, "Lockdown override saved. Re-enabled 1 rule(s) for this app."), allow);
        Assert.Equal((true, false), ((await EnabledAsync("Vendor-Updater-Out"))!.Value, (await EnabledAsync("Vendor-Sync-In"))!.Value));
        Assert.Equal(new[] { @"C:\Vendor\updater.exe" }, guardian.GetAllowedExternalAppIdentities());

        // Keep: an app rule is replaced by a GarvaTor allow rule; a rule without an app is kept by its name.
        var keep = await guardian.ResolveExternalRulePromptAsync("Chat-In", "keep", "profile2", 0, default);
        // The "profile2" argument shows up as "Profile 2" in the message and as P2 in the
        // replacement rule's name.
        Assert.Equal((true, "Created or updated the GarvaTor allow rule in Profile 2 and removed the original external rule."), keep);
        Assert.Null(await EnabledAsync("Chat-In"));
        // Exactly one rule remains for the chat app: the new enabled allow rule, inbound like the
        // original.
        var replacement = Assert.Single(await _firewall.QueryRulesForAppAsync(@"C:\Chat\chat.exe", default));
        Assert.Equal(("Allow", "In", true), (replacement.Action, replacement.Direction, replacement.Enabled));
        Assert.StartsWith("AppAllowGUI-P2-In-R", replacement.RuleName);
        // Printer-Discovery's app is ANY, so keep re-enables it in place and records a rule-name
        // override.
        var keepByName = await guardian.ResolveExternalRulePromptAsync("Printer-Discovery", "keep", "profile1", 0, default);
        Assert.True(keepByName.Success, keepByName.Message);
        Assert.True(await EnabledAsync("Printer-Discovery"));
        // The override lookup trims and ignores case, so the padded lower-case name matches the
        // saved one.
        Assert.Equal((true, "Lockdown rule-name override already exists."), guardian.AllowExternalRuleName(" printer-discovery "));

        Assert.Equal((true, "Removed external rule Vendor-Sync-In."), await guardian.ResolveExternalRulePromptAsync("Vendor-Sync-In", "delete", "profile1", 0, default));
        Assert.Null(await EnabledAsync("Vendor-Sync-In"));
        // A prompt keyed by the rule's label: the exact name is missing, so the rule is found by label.
        var byLabel = await guardian.ResolveExternalRulePromptAsync("Vendor Backup", "delete", "profile1", 0, default);
        Assert.StartsWith("Removed external rule Vendor Backup.", byLabel.Message);
        Assert.Null(await EnabledAsync("Vendor-Backup"));
        // The invalid decision leaves Game-Out untouched, so it is the one recorded rule left
        // after start, allow, two keeps and a delete handled the other five.
        Assert.Equal((false, "Decision must be keep, keep_temp, or delete."), await guardian.ResolveExternalRulePromptAsync("Game-Out", "block", "profile1", 0, default));
        Assert.Equal(1, guardian.DisabledRuleCount);

        // Stop re-enables only the recorded Game-Out; Other-Disabled was never recorded and stays
        // off.
        Assert.Equal((true, "Re-enabled 1 previously disabled rule(s). Restored inbound notifications."), await guardian.StopAsync(default));
        Assert.True(await EnabledAsync("Game-Out"));
        Assert.False(await EnabledAsync("Other-Disabled"));
        Assert.False(guardian.IsRunning);
        // After stop the state holds no disabled names, but both kinds of override survive the
        // reload.
        var restarted = NewGuardian();
        Assert.Equal(0, restarted.DisabledRuleCount);
        Assert.Equal((true, "Lockdown rule-name override already exists."), restarted.AllowExternalRuleName("Printer-Discovery"));
        Assert.Equal(new[] { @"C:\Vendor\updater.exe" }, restarted.GetAllowedExternalAppIdentities());
    }

    [Fact]
    public async Task Modes_set_the_scan_pace_persist_and_an_unknown_mode_falls_back_to_green()
    {
        var guardian = NewGuardian();
        // The mode argument is trimmed and matched without case, and it is stored in lower case.
        Assert.Equal((true, "Lockdown RED."), await guardian.SetModeAsync(" Red ", default));
        // Red mode uses a 2-second safety scan interval and a 500 ms signal debounce.
        Assert.Equal(("red", 2, 500), (guardian.GetDiagnosticsSnapshot().Mode, guardian.GetDiagnosticsSnapshot().CurrentSafetyScanIntervalSeconds, guardian.GetDiagnosticsSnapshot().SignalDebounceMilliseconds));
        Assert.Equal((true, "Lockdown OFF."), await guardian.SetModeAsync("off", default));
        Assert.Equal("off", guardian.GetDiagnosticsSnapshot().Mode);

        // "off" persisted a disabled state, so there is no auto-start, yet StartAsync resumes the
        // red mode set before it.
        var restarted = NewGuardian();
        Assert.False(restarted.ShouldAutoStart());
        Assert.True((await restarted.StartAsync(default)).Ok);
        Assert.Equal("red", restarted.GetDiagnosticsSnapshot().Mode);
        // An unrecognised mode falls back to green, whose scan interval is 5 seconds.
        Assert.Equal((true, "Lockdown GREEN."), await restarted.SetModeAsync("purple", default));
        Assert.Equal(("green", 5), (restarted.GetDiagnosticsSnapshot().Mode, restarted.GetDiagnosticsSnapshot().CurrentSafetyScanIntervalSeconds));
        await restarted.StopAsync(default);
    }
}
