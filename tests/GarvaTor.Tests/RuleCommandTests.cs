/*
 * Sends IPC commands through ServiceHarness and checks each rule change in two places, the live
 * firewall adapter and the managed-rule repository, which must agree. Route turns key/value pairs
 * into the argument dictionary, while SendAsync is used directly for read-only queries. The tests
 * cover rule naming and queries, profile switching and clearing, undo of adds and deletes, per-app
 * removal, argument validation, replay of desired firewall state, enabling and resetting rules,
 * and per-app prompt preferences.
 */
using GarvaTor.Contracts.Ipc;
using GarvaTor.Firewall;
using GarvaTor.Service.Services;

namespace GarvaTor.Tests;

public sealed class RuleCommandTests : IDisposable
{
    private const string App = @"C:\Apps\browser.exe";
    /// <summary>
    /// The harness owns the firewall, repository and state files for one test and is disposed after
    /// it.
    /// </summary>
    private readonly ServiceHarness _service = new();

    public void Dispose() => _service.Dispose();

    /// <summary>
    /// ToDictionary throws on a repeated key, so each argument name may appear once per call.
    /// </summary>
    private Task<ServiceResponse> Route(string command, params (string Key, string Value)[] args)
        => _service.RouteAsync(command, args.ToDictionary(x => x.Key, x => x.Value));

    /// <summary>
    /// Creates a TCP 443 block rule and returns the created names as CSV, one per direction, so
    /// "both" yields two.
    /// </summary>
    private async Task<string> UpsertAsync(string profile, string direction = "out", string app = App)
    {
        var response = await Route("upsert_app_rule", ("appIdentity", app), ("action", "block"), ("direction", direction), ("protocol", "tcp"), ("ports", "443"), ("profile", profile));
        Assert.True(response.Success, response.Message);
        return response.Data!["ruleNamesCsv"];
    }

    /// <summary>
    /// Reads rule names and enabled flags straight from the firewall adapter.
    /// </summary>
    private async Task<Dictionary<string, bool>> LiveRulesAsync()
        => (await _service.Firewall.QueryOurRulesAsync(default)).ToDictionary(x => x.RuleName, x => x.Enabled);

    /// <summary>
    /// Reads the same view from storage, so tests can check the two agree.
    /// </summary>
    private async Task<Dictionary<string, bool>> StoredRulesAsync()
        => (await _service.Repository.QueryManagedRulesAsync(false, default)).ToDictionary(x => x.RuleName, x => x.Enabled);

    [Fact]
    public async Task Upserted_rule_is_in_the_firewall_and_storage_and_query_app_rules_shows_it()
    {
        var name = await UpsertAsync("profile1", "both");
        var names = name.Split(',');
        Assert.Equal(2, names.Length);
        // Each name is AppBlockGUI, then P plus the profile number, the direction, and R followed
        // by 24 lower-case hex digits.
        Assert.All(names, x => Assert.Matches("^AppBlockGUI-P1-(In|Out)-R[0-9a-f]{24}$", x));
        Assert.Equal(names.Order(), (await LiveRulesAsync()).Keys.Order());
        Assert.Equal(names.Order(), (await StoredRulesAsync()).Keys.Order());

        // The identity is sent upper-cased and both rules are still found, so the app lookup
        // ignores case.
        var query = await _service.SendAsync("query_app_rules", new() { ["appIdentity"] = App.ToUpperInvariant() });
        Assert.True(query.Success);
        Assert.Equal("2", query.Data!["count"]);
        Assert.Contains(names[0], query.Data["itemsJson"]);
        // The summary joins one entry per rule with " | ", Out first here.
        Assert.Equal("Block Out TCP [Ports] | Block In TCP [Ports]", query.Data["ruleSummary"]);
    }

    [Fact]
    public async Task Switching_profile_enables_its_rules_and_disables_the_others()
    {
        var p1 = await UpsertAsync("profile1");
        // "p2" is accepted as a profile name; switching to "profile2" below enables this rule, so
        // both names mean the same profile.
        var p2 = await UpsertAsync("p2");
        var switched = await Route("set_active_profile", ("profile", "profile2"));
        Assert.True(switched.Success, switched.Message);
        Assert.Equal("profile2", switched.Data!["activeProfile"]);
        // The switch must show both in the firewall and in storage.
        foreach (var rules in new[] { await LiveRulesAsync(), await StoredRulesAsync() })
        {
            Assert.False(rules[p1]);
            Assert.True(rules[p2]);
        }

        var profileRules = await _service.SendAsync("query_profile_rules", new() { ["profile"] = "profile1" });
        // profile1's rule is disabled after the switch but is still counted, so the profile query
        // is not limited to enabled rules.
        Assert.Equal("1", profileRules.Data!["count"]);
        Assert.Contains(p1, profileRules.Data["itemsJson"]);
        Assert.Equal("profile2", (await _service.SendAsync("get_status")).Data!["activeProfile"]);
    }

    [Fact]
    public async Task Clearing_a_profile_removes_only_its_rules()
    {
        var p1 = await UpsertAsync("profile1");
        // A different app keeps profile clearing apart from per-app removal.
        var p3 = await UpsertAsync("profile3", app: @"C:\Apps\tool.exe");
        var cleared = await Route("clear_profile_rules", ("profile", "profile3"));
        Assert.True(cleared.Success, cleared.Message);
        Assert.Equal("1", cleared.Data!["removedCount"]);
        Assert.Equal([p1], (await LiveRulesAsync()).Keys);
        Assert.Equal([p1], (await StoredRulesAsync()).Keys);
    }

    [Fact]
    public async Task Undo_restores_a_deleted_rule_and_removes_an_added_one_once()
    {
        // Only app, action and direction are given; the response carries the rule name and an
        // undoId for this add.
        var add = await Route("upsert_app_rule", ("appIdentity", App), ("action", "allow"), ("direction", "in"));
        var name = add.Data!["ruleNamesCsv"];
        var delete = await Route("remove_rule_by_name", ("ruleName", name));
        Assert.True(delete.Success, delete.Message);
        Assert.Empty(await LiveRulesAsync());

        // Undoing the delete recreates the rule enabled in both the firewall and storage.
        var restore = await Route("undo_rule_change", ("undoId", delete.Data!["undoId"]));
        Assert.Equal("1", restore.Data!["restoredCount"]);
        Assert.True((await LiveRulesAsync())[name]);
        Assert.True((await StoredRulesAsync())[name]);

        // The "undoIds" key is also accepted; undoing the add removes the rule it created.
        var removal = await Route("undo_rule_change", ("undoIds", add.Data["undoId"]));
        Assert.Equal("1", removal.Data!["removedCount"]);
        Assert.Empty(await LiveRulesAsync());
        Assert.Empty(await StoredRulesAsync());
        // Replaying an undo that already ran is refused with AlreadyApplied rather than acting
        // twice.
        Assert.Equal("AlreadyApplied", (await Route("undo_rule_change", ("undoId", add.Data["undoId"]))).ErrorCode);

        // One batch, oldest first: the delete is undone before the add it built on.
        var again = await Route("upsert_app_rule", ("appIdentity", App), ("action", "allow"), ("direction", "in"));
        var deleteAgain = await Route("remove_rule_by_name", ("ruleName", again.Data!["ruleNamesCsv"]));
        var batch = await Route("undo_rule_change", ("undoIds", $"{again.Data["undoId"]},{deleteAgain.Data!["undoId"]}"));
        Assert.True(batch.Success, batch.Message);
        // One restore and one removal run, and the firewall ends empty.
        Assert.Equal(("1", "1"), (batch.Data!["restoredCount"], batch.Data["removedCount"]));
        Assert.Empty(await LiveRulesAsync());
    }

    [Fact]
    public async Task Removing_an_apps_rules_deletes_them_in_every_profile()
    {
        await UpsertAsync("profile1");
        await UpsertAsync("profile2");
        var keep = await UpsertAsync("profile1", app: @"C:\Apps\tool.exe");
        // The browser's rules in profile1 and profile2 make 2, the tool's rule survives, and a
        // non-zero undoId is returned.
        var removed = await Route("remove_our_rules_for_app", ("appIdentity", App));
        Assert.True(removed.Success, removed.Message);
        Assert.Equal("2", removed.Data!["removedCount"]);
        Assert.NotEqual("0", removed.Data["undoId"]);
        Assert.Equal([keep], (await LiveRulesAsync()).Keys);
        Assert.Equal([keep], (await StoredRulesAsync()).Keys);
    }

    [Fact]
    public async Task Unknown_rule_name_is_not_found_and_bad_arguments_fail_validation()
    {
        // A well-formed but unknown name gives NotFound, not ValidationFailed.
        Assert.Equal("NotFound", (await Route("remove_rule_by_name", ("ruleName", "AppBlockGUI-P1-Out-Rmissing"))).ErrorCode);
        // Each case either omits a required argument or gives an unaccepted value: "deny",
        // "sideways", a non-numeric undo id, or non-boolean flags such as "maybe", "x" and "yes".
        foreach (var (command, args) in new (string, (string, string)[])[]
        {
            ("set_firewall_profiles_enabled", []),
            ("set_default_outbound", [("block", "maybe")]),
            ("enable_our_rules", []),
            ("reset_firewall_all_rules", [("preserveBlocklistRules", "x")]),
            ("set_active_profile", []),
            ("query_app_rules", []),
            ("upsert_app_rule", [("appIdentity", App), ("action", "deny"), ("direction", "out")]),
            ("upsert_app_rule", [("appIdentity", App), ("action", "allow"), ("direction", "sideways")]),
            ("remove_our_rules_for_app", []),
            ("remove_rule_by_name", [("ruleName", " ")]),
            ("undo_rule_change", [("undoId", "abc")]),
            ("get_app_prompt_prefs", []),
            ("set_app_prompt_prefs", [("appIdentity", App), ("notifyIn", "yes"), ("notifyOut", "false")]),
        })
        {
            Assert.Equal("ValidationFailed", (await Route(command, args)).ErrorCode);
        }
    }

    [Fact]
    public async Task Desired_firewall_state_survives_a_restart_and_is_replayed()
    {
        Assert.True((await Route("set_default_outbound", ("block", "false"))).Success);
        Assert.True((await Route("set_firewall_profiles_enabled", ("enabled", "false"))).Success);
        Assert.Equal("Allow", (await _service.Firewall.GetStateAsync(default)).DefaultOutbound);

        // A new runtime state read from the harness's file and an untouched adapter: replaying
        // onto it reproduces both settings, showing they were persisted.
        var reloaded = new ServiceRuntimeState(_service.PathOf("service_state.json"));
        var fresh = new NoopFirewallAdapter();
        await ServiceStartupCoordinator.ApplyDesiredFirewallStateAsync(fresh, reloaded, default);
        var state = await fresh.GetStateAsync(default);
        Assert.Equal("Allow", state.DefaultOutbound);
        Assert.False(state.ProfilesEnabled);
    }

    [Fact]
    public async Task Enabling_and_resetting_our_rules_update_the_firewall_and_storage()
    {
        var name = await UpsertAsync("profile1");
        // Disabling our rules turns off the adapter's flag and the stored rule's flag alike.
        Assert.True((await Route("enable_our_rules", ("enabled", "false"))).Success);
        Assert.False((await _service.Firewall.GetStateAsync(default)).OurRulesEnabled);
        Assert.False((await StoredRulesAsync())[name]);

        Assert.True((await Route("reset_firewall_all_rules")).Success);
        Assert.Empty(await LiveRulesAsync());
        Assert.Empty(await StoredRulesAsync());

        await UpsertAsync("profile1");
        Assert.True((await Route("set_default_outbound", ("block", "true"))).Success);
        // The defaults reset clears stored rules, reports Allow, and persists the desired outbound
        // setting as not blocking.
        var reset = await _service.SendAsync("reset_firewall_defaults");
        Assert.True(reset.Success, reset.Message);
        Assert.Empty(await StoredRulesAsync());
        Assert.Equal("Allow", reset.Data!["defaultOutbound"]);
        Assert.False(new ServiceRuntimeState(_service.PathOf("service_state.json")).GetDesiredFirewallStateSnapshot().DefaultOutboundBlock);
    }

    [Fact]
    public async Task Prompt_preferences_are_stored_per_app()
    {
        // With nothing saved yet, outbound notification reads "True", the default bool formatting.
        Assert.Equal("True", (await _service.SendAsync("get_app_prompt_prefs", new() { ["appIdentity"] = App })).Data!["notifyOut"]);
        Assert.True((await Route("set_app_prompt_prefs", ("appIdentity", App), ("notifyIn", "true"), ("notifyOut", "false"))).Success);
        // The lower-cased identity reads the saved values, so preference lookup ignores case.
        var prefs = await _service.SendAsync("get_app_prompt_prefs", new() { ["appIdentity"] = App.ToLowerInvariant() });
        Assert.Equal("True", prefs.Data!["notifyIn"]);
        Assert.Equal("False", prefs.Data["notifyOut"]);
    }
}
