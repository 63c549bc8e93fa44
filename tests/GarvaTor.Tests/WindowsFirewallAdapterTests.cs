/*
 * Tests of WindowsFirewallAdapter's request parsing and rule naming, and of re-entry into
 * FirewallMutationCoordinator. Parse wraps TryParseRuleRequest and fails the test with the
 * parser's own error text, and Identity reads just the parsed identity from a fixed allow,
 * outbound, any-scope, any-protocol request. Facts compare whole normalised records, the theory
 * checks each rejection's exact message, and the naming test checks that equal settings in other
 * spellings share one name.
 */
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using static GarvaTor.Firewall.WindowsFirewallAdapter;

namespace GarvaTor.Tests;

/// <summary>
/// The adapter's own request rules, which run anywhere; its COM, netsh and PowerShell calls need
/// Windows.
/// </summary>
public sealed class WindowsFirewallAdapterTests
{
    private static ParsedRuleRequest Parse(FirewallRuleRequest request)
    {
        // Passing error as the assertion message shows the parser's reason when a request a test
        // expects to pass is refused.
        Assert.True(WindowsFirewallAdapter.TryParseRuleRequest(request, out var parsed, out var error), error);
        return parsed!;
    }

    private static ParsedIdentity Identity(string appIdentity) => Parse(new FirewallRuleRequest(appIdentity, "allow", "out", "any", "any")).Identity;

    [Fact]
    public void Rule_requests_are_normalised_for_the_firewall()
    {
        Assert.Equal(
            new ParsedRuleRequest(new ParsedIdentity(IdentityKind.Service, "Dnscache"), RuleAction.Allow, RuleDirection.Inbound, RuleProtocol.Tcp, "*", "10.0.0.0/8,192.168.1.1", "80,1000-1010", "*", "P2"),
            Parse(new FirewallRuleRequest(" SVC: Dnscache ", " ALLOW ", "Inbound", "10.0.0.0/8, 192.168.1.1", " tcp ", "p2", Ports: " 080, 1000 - 1010 ")));
        // Generic ports go to the remote side of an outbound rule; explicit sides win over Scope and Ports.
        Assert.Equal(
            new ParsedRuleRequest(new ParsedIdentity(IdentityKind.Any, "Any"), RuleAction.Block, RuleDirection.Outbound, RuleProtocol.Udp, "*", "*", "*", "53", "P1"),
            Parse(new FirewallRuleRequest("*", "block", "OUT", "", "UDP", "unknown", Ports: "53")));
        var sides = Parse(new FirewallRuleRequest("any", "block", "in", "1.2.3.4", "tcp", "profile3", "80", LocalScope: "10.0.0.1", RemotePorts: "443"));
        Assert.Equal(("10.0.0.1", "*", "*", "443", "P3"), (sides.LocalScopeNormalized, sides.RemoteScopeNormalized, sides.LocalPortsNormalized, sides.RemotePortsNormalized, sides.ProfileToken));
        // ICMPv4 maps to Icmp and All to Any.
        Assert.Equal(RuleProtocol.Icmp, Parse(new FirewallRuleRequest("any", "allow", "in", "any", "ICMPv4")).Protocol);
        Assert.Equal(RuleProtocol.Any, Parse(new FirewallRuleRequest("any", "allow", "in", "any", "All")).Protocol);

        // A quoted path loses its quotes and trailing space, and an r32: identity keeps only the
        // path before the pipe.
        Assert.Equal(new ParsedIdentity(IdentityKind.System, "System"), Identity("SYSTEM"));
        Assert.Equal(new ParsedIdentity(IdentityKind.Program, @"C:\Apps\App.exe"), Identity("\"C:\\Apps\\App.exe\" "));
        Assert.Equal(new ParsedIdentity(IdentityKind.Program, @"C:\Windows\System32\rundll32.exe"), Identity(@"r32:C:\Windows\System32\rundll32.exe|shell32.dll,Control_RunDLL"));
    }

    /// <summary>
    /// Every row uses scope "any", so only the named field can fail; ports are checked one by one,
    /// so "80,0" fails on 0 alone.
    /// </summary>
    [Theory]
    [InlineData(" ", "allow", "in", "tcp", "80", "Missing app identity.")]
    [InlineData("svc:  ", "allow", "in", "tcp", "80", "Service identity cannot be empty.")]
    [InlineData("any", "deny", "in", "tcp", "80", "Invalid action. Use Allow or Block.")]
    [InlineData("any", "allow", "both", "tcp", "80", "Invalid direction. Use In or Out.")]
    [InlineData("any", "allow", "in", "gre", "80", "Invalid protocol. Use All, TCP, UDP, or ICMP.")]
    [InlineData("any", "allow", "in", "icmp", "80", "Port-specific rules require TCP or UDP.")]
    [InlineData("any", "allow", "in", "tcp", "80,0", "Invalid port: 0")]
    [InlineData("any", "allow", "in", "udp", "65536", "Invalid port: 65536")]
    [InlineData("any", "allow", "in", "tcp", "http", "Invalid port: http")]
    [InlineData("any", "allow", "in", "tcp", "10-5", "Invalid port range: 10-5")]
    [InlineData("any", "allow", "in", "tcp", "1-2-3", "Invalid port range: 1-2-3")]
    public void Invalid_rule_requests_are_rejected_with_the_reason(string app, string action, string direction, string protocol, string ports, string expected)
    {
        Assert.False(WindowsFirewallAdapter.TryParseRuleRequest(new FirewallRuleRequest(app, action, direction, "any", protocol, Ports: ports), out var parsed, out var error));
        // A refused request yields no partial result.
        Assert.Null(parsed);
        Assert.Equal(expected, error);
    }

    [Fact]
    public void App_rule_names_carry_verb_profile_and_direction_and_are_stable_per_app_and_settings()
    {
        var request = new FirewallRuleRequest(@"C:\Apps\App.exe", "allow", "in", "any", "tcp", "p2", Ports: "443");
        var name = BuildRuleName(Parse(request));
        // The suffix is sixteen lowercase hex digits.
        Assert.Matches("^AppAllowGUI-P2-In-[0-9a-f]{16}$", name);
        // Path case, a leading space, "Inbound" spelt differently and "0443" all normalise to the
        // same request, so the name stays the same.
        Assert.Equal(name, BuildRuleName(Parse(request with { AppIdentity = @" c:\apps\app.EXE", Action = "Allow", Direction = "inbound", Protocol = "TCP", Ports = "0443" })));

        // An empty profile gives P1, as "unknown" does above.
        Assert.StartsWith("AppBlockGUI-P1-Out-", BuildRuleName(Parse(request with { Action = "block", Direction = "out", Profile = "" })));
        Assert.NotEqual(name, BuildRuleName(Parse(request with { AppIdentity = @"C:\Apps\Other.exe" })));
        Assert.NotEqual(name, BuildRuleName(Parse(request with { Ports = "444" })));
        Assert.NotEqual(name, BuildRuleName(Parse(request with { Scope = "10.0.0.0/8" })));
    }

    [Fact]
    public async Task A_flow_that_holds_an_async_mutation_lease_can_enter_again_and_frees_the_gate_once()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The five-second token turns a deadlock on re-entry into a cancelled test rather than a
        // hang.
        await using (await FirewallMutationCoordinator.EnterAsync(timeout.Token))
        {
            // A synchronous Enter inside an async lease must not wait on the gate that flow
            // already holds.
            using (FirewallMutationCoordinator.Enter(timeout.Token)) { }
            await using (await FirewallMutationCoordinator.EnterAsync(timeout.Token)) { }
        }

        // This Enter succeeds only if the gate was freed when the outer lease ended.
        using (FirewallMutationCoordinator.Enter(timeout.Token)) { }
    }
}
