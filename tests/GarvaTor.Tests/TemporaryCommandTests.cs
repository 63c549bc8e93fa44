/*
 * Drives the temporary-allow, temporary-block, one-shot-block, port-block, firewall-reset and IPv6
 * commands through a fresh ServiceHarness per test, using RouteAsync to skip the licence check.
 * Each effect is checked on the firewall simulator, the repository or the persisted state. The
 * constructor points GARVATOR_EVENTLOG_DIR at an eventlog folder inside the harness directory,
 * which the one-shot test's monitor reads. Dispose clears the variable before tearing down the
 * harness. The variable is process-wide, so these tests depend on test classes running one after
 * another.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarvaTor.Core.Models;
using GarvaTor.Service.Services;

namespace GarvaTor.Tests;

/// <summary>
/// The temporary-rule, port-block and IPv6 commands behind the licence check, on the harness's
/// real collaborators; the one-shot test runs the monitor on an Event Log stand-in folder.
/// </summary>
public sealed class TemporaryCommandTests : IDisposable
{
    /// <summary>
    /// The app identity every created rule is tied to.
    /// </summary>
    private const string App = @"C:\Apps\tool.exe";
    private readonly ServiceHarness _service = new();

    public TemporaryCommandTests()
    {
        // The folder is created before the variable points at it.
        Directory.CreateDirectory(_service.PathOf("eventlog"));
        Environment.SetEnvironmentVariable("GARVATOR_EVENTLOG_DIR", _service.PathOf("eventlog"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GARVATOR_EVENTLOG_DIR", null);
        _service.Dispose();
    }

    /// <summary>
    /// Creation commands return the names of the rules they made as a comma-separated ruleNamesCsv.
    /// A failure puts the command's message into the assertion.
    /// </summary>
    private async Task<string[]> CreateAsync(string command, Dictionary<string, string> args)
    {
        var created = await _service.RouteAsync(command, args);
        Assert.True(created.Success, created.Message);
        return created.Data!["ruleNamesCsv"].Split(',');
    }

    [Fact]
    public async Task Temporary_rules_reach_the_firewall_and_the_allow_goes_at_its_expiry()
    {
        // Directions both yields two allow rules, and the block adds one outbound rule, so three
        // rules land on the app.
        var allow = await CreateAsync("create_temporary_allow", new() { ["appIdentity"] = App, ["directions"] = "both", ["minutes"] = "30", ["protocol"] = "tcp", ["ports"] = "443" });
        var block = await CreateAsync("create_temporary_block", new() { ["appIdentity"] = App, ["direction"] = "out", ["ttlSeconds"] = "600", ["protocol"] = "udp", ["ports"] = "53" });
        var live = await _service.Firewall.QueryRulesForAppAsync(App, default);
        // Both sides are sorted, so only the sets of names are compared.
        Assert.Equal(allow.Concat(block).Order(), live.Select(x => x.RuleName).Order());
        Assert.Equal(["Allow", "Allow", "Block"], live.OrderBy(x => x.Action).Select(x => x.Action));

        // The manager reads the wall clock, so the allow rules' expiry is moved into the past in
        // the state file and a manager reloaded from it runs the expiry pass.
        var statePath = _service.PathOf("ephemeral_rules.json");
        // Only the allow rules get an expiry one minute in the past, written in round-trip format;
        // the block keeps its ten-minute lifetime.
        var doc = JsonNode.Parse(File.ReadAllText(statePath))!;
        foreach (var rule in doc["Rules"]!.AsArray().Where(x => allow.Contains((string)x!["RuleName"]!)))
        {
            rule!["ExpiresAtUtc"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O");
        }

        File.WriteAllText(statePath, doc.ToJsonString());
        // The live manager still holds the old expiry in memory, so its pass removes nothing. A
        // manager loaded from the edited file removes the two allow rules.
        Assert.Equal(0, (await _service.Ephemeral.CleanupExpiredAsync(default)).RemovedCount);
        Assert.Equal(2, (await new EphemeralRuleManager(_service.Firewall, statePath).CleanupExpiredAsync(default)).RemovedCount);
        Assert.Equal(block, (await _service.Firewall.QueryRulesForAppAsync(App, default)).Select(x => x.RuleName));
    }

    [Fact]
    public async Task A_one_shot_block_is_consumed_by_its_block_event_through_the_running_monitor()
    {
        // A one-shot block on outbound TCP port 443 yields exactly one rule.
        var name = Assert.Single(await CreateAsync("create_one_shot_block", new() { ["appIdentity"] = App, ["direction"] = "out", ["ttlSeconds"] = "600", ["protocol"] = "tcp", ["ports"] = "443" }));
        Assert.Equal("Block", Assert.Single(await _service.Firewall.QueryRulesByNameAsync([name], default)).Action);
        using var stop = new CancellationTokenSource();
        // The monitor runs in the background until stop is cancelled.
        var run = _service.Monitor.RunAsync(stop.Token);

        // The monitor starts at the log tip, so the block event is logged again until one is read.
        for (var id = 1; (await _service.Firewall.QueryRulesByNameAsync([name], default)).Count > 0; id++)
        {
            // Allows 99 rounds of 250 ms, about 25 seconds, before the test fails.
            Assert.True(id < 100, "the one-shot rule was not consumed");
            // Appends a 5157 event for the app to destination port 443. The record id and source
            // port change every round, so each line is a new event.
            File.AppendAllText(_service.PathOf("eventlog/Security.xml"),
                "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><EventID>5157</EventID>" +
                $"<EventRecordID>{id}</EventRecordID><TimeCreated SystemTime=\"{DateTime.UtcNow:O}\"/><Execution ProcessID=\"4\"/></System>" +
                $"<EventData><Data Name=\"ProcessID\">4343</Data><Data Name=\"Application\">{App}</Data><Data Name=\"Direction\">%%14593</Data>" +
                $"<Data Name=\"SourceAddress\">10.0.0.5</Data><Data Name=\"SourcePort\">{50000 + id}</Data><Data Name=\"DestAddress\">203.0.113.9</Data>" +
                "<Data Name=\"DestPort\">443</Data><Data Name=\"Protocol\">6</Data></EventData></Event>\n");
            await Task.Delay(250);
        }

        // Cancels the monitor and bounds the wait, so a monitor that does not stop fails the test.
        stop.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A_port_block_is_created_listed_disabled_and_deleted()
    {
        // The local port list contains a space, and the profile is given as p2.
        var saved = await _service.RouteAsync("upsert_port_block", new()
        {
            ["name"] = "SMB", ["direction"] = "in", ["protocol"] = "tcp", ["localPorts"] = "445, 139",
            ["localScope"] = "10.0.0.5", ["remoteScope"] = "192.0.2.0/24", ["profile"] = "p2"
        });
        Assert.True(saved.Success, saved.Message);
        var name = saved.Data!["ruleName"];
        // The generated name carries profile P2 and direction In before the R id suffix.
        Assert.StartsWith("PortBlockGUI-P2-In-R", name);
        var live = Assert.Single(await _service.Firewall.QueryRulesByNameAsync([name], default));
        // The firewall rule's ports drop the space (445, 139 becomes 445,139), and its scope is
        // the remote scope.
        Assert.Equal(("Block", "In", "TCP", true, "192.0.2.0/24", "445,139"), (live.Action, live.Direction, live.Protocol, live.Enabled, live.Scope, live.Ports));

        async Task<PortBlockRuleRecord[]> ListAsync()
            => JsonSerializer.Deserialize<PortBlockRuleRecord[]>((await _service.SendAsync("query_port_blocks")).Data!["itemsJson"])!;
        var stored = Assert.Single(await ListAsync());
        // Profile p2 is stored as profile2, and remote ports default to ANY.
        Assert.Equal((name, "SMB", "10.0.0.5", "192.0.2.0/24", "445,139", "ANY", "profile2", true),
            (stored.RuleName, stored.Name, stored.LocalScope, stored.RemoteScope, stored.LocalPorts, stored.RemotePorts, stored.Profile, stored.Enabled));

        // An update by ruleId with only enabled=false disables the rule and keeps every other
        // field. UpdatedUtc is blanked on both sides because it changes.
        var disabled = await _service.RouteAsync("upsert_port_block", new() { ["ruleId"] = stored.RuleId, ["enabled"] = "false" });
        Assert.True(disabled.Success, disabled.Message);
        Assert.False(Assert.Single(await _service.Firewall.QueryRulesByNameAsync([name], default)).Enabled);
        Assert.Equal(stored with { Enabled = false, UpdatedUtc = "" }, Assert.Single(await ListAsync()) with { UpdatedUtc = "" });

        Assert.True((await _service.RouteAsync("delete_port_block", new() { ["ruleId"] = stored.RuleId })).Success);
        Assert.Empty(await _service.Firewall.QueryRulesByNameAsync([name], default));
        Assert.Empty(await ListAsync());
        // Once deleted, lookup by rule name answers NotFound.
        Assert.Equal("NotFound", (await _service.RouteAsync("delete_port_block", new() { ["ruleName"] = name })).ErrorCode);
    }

    [Fact]
    public async Task Both_firewall_resets_leave_no_port_block_listed()
    {
        // Each reset variant is checked against its own freshly created port block.
        foreach (var reset in new[] { "reset_firewall_all_rules", "reset_firewall_defaults" })
        {
            Assert.True((await _service.RouteAsync("upsert_port_block", new() { ["direction"] = "in", ["protocol"] = "tcp", ["localPorts"] = "445" })).Success);
            Assert.True((await _service.RouteAsync(reset)).Success, reset);
            Assert.Equal("0", (await _service.SendAsync("query_port_blocks")).Data!["count"]);
        }
    }

    [Fact]
    public async Task Ipv6_mode_external_puts_the_hidden_rules_in_place_and_off_removes_them()
    {
        string[] hidden = ["GarvaTor-IPv6-External-In", "GarvaTor-IPv6-External-Out"];
        // Mode all is accepted and reported as external. Two rules block 2000::/3, the global
        // unicast range, one in each direction.
        var external = await _service.RouteAsync("set_ipv6_block_mode", new() { ["mode"] = "all" });
        Assert.Equal((true, "External IPv6 blocking enabled.", "external", "2"), (external.Success, external.Message, external.Data!["ipv6BlockMode"], external.Data["appliedCount"]));
        var rules = await _service.Firewall.QueryRulesByNameAsync(hidden, default);
        Assert.Equal([("Block", "In", "2000::/3"), ("Block", "Out", "2000::/3")], rules.OrderBy(x => x.Direction).Select(x => (x.Action, x.Direction, x.Scope)));
        // A state object reloaded from the file shows the mode was persisted.
        Assert.Equal("external", new ServiceRuntimeState(_service.PathOf("service_state.json")).Ipv6BlockMode);

        // Mode off removes both rules and sets the mode back to off.
        Assert.Equal("IPv6 blocking disabled.", (await _service.RouteAsync("set_ipv6_block_mode", new() { ["mode"] = "off" })).Message);
        Assert.Empty(await _service.Firewall.QueryRulesByNameAsync(hidden, default));
        Assert.Equal("off", _service.State.Ipv6BlockMode);
    }

    [Fact]
    public async Task An_unknown_mode_a_bad_port_list_and_a_missing_app_answer_validation_failed()
    {
        // Five refused requests: an unknown mode, port 99999, ports with no protocol, no
        // appIdentity, and a one-shot block in both directions.
        var answers = new[]
        {
            await _service.RouteAsync("set_ipv6_block_mode", new() { ["mode"] = "sideways" }),
            await _service.RouteAsync("upsert_port_block", new() { ["direction"] = "in", ["protocol"] = "tcp", ["localPorts"] = "80,99999" }),
            await _service.RouteAsync("upsert_port_block", new() { ["direction"] = "in", ["localPorts"] = "80" }),
            await _service.RouteAsync("create_temporary_allow", new() { ["directions"] = "both", ["minutes"] = "5" }),
            await _service.RouteAsync("create_one_shot_block", new() { ["appIdentity"] = App, ["direction"] = "both", ["ttlSeconds"] = "60" })
        };

        Assert.All(answers, x => Assert.Equal("ValidationFailed", x.ErrorCode));
        // answers[1..4] are the middle three: the out-of-range port, the port list without a
        // protocol and the missing app. The other two messages are not asserted.
        Assert.Equal(["Invalid port: 99999", "Port-specific rules require TCP or UDP.", "Missing app identity."], answers[1..4].Select(x => x.Message));
        // No refused command created any of the service's own firewall rules.
        Assert.Empty(await _service.Firewall.QueryOurRuleNamesAsync(default));
        // The refused mode change leaves IPv6 blocking off.
        Assert.Equal("off", _service.State.Ipv6BlockMode);
    }
}
