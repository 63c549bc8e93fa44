/*
 * Lists the firewall rules this adapter treats as its own, first through a PowerShell query and
 * otherwise by walking the firewall policy through COM. The PowerShell result is used only when it
 * holds at least one rule. A failure or an empty list sends control to the COM path, which builds
 * each FirewallRuleInfo from dynamic rule properties. Each path logs its elapsed time to the
 * console. If the COM path also fails, the caller gets an empty list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Firewall;

/// <summary>
/// Windows firewall adapter.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    /// <summary>
    /// Returns an already completed task, because all the work runs synchronously on the caller's
    /// thread. Blocklist rules are left out unless includeBlocklists is true, and the COM path
    /// applies that filter itself.
    /// </summary>
    public Task<IReadOnlyList<FirewallRuleInfo>> QueryOurRulesAsync(CancellationToken cancellationToken, bool includeBlocklists = false)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rules = QueryOurRulesViaPowerShell(cancellationToken, includeBlocklists);
            stopwatch.Stop();
            Console.WriteLine($"Firewall QueryOurRules PowerShell returned {rules.Count} rules in {stopwatch.ElapsedMilliseconds} ms.");
            // An empty PowerShell result is not taken as final, so zero rules falls through to the
            // COM query just as an exception does.
            if (rules.Count > 0)
                return Task.FromResult(rules);
        }
        catch (Exception ex)
        {
            var psError = ExplainException(ex);
            stopwatch.Stop();
            Console.WriteLine($"Firewall QueryOurRules PowerShell failed after {stopwatch.ElapsedMilliseconds} ms. psError={psError}");
        }

        // If cancellation was caught above, the check below throws again and the catch at the end
        // takes it, so a cancelled call ends in an empty list.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The stopwatch is restarted so the COM timing leaves out the PowerShell attempt.
            stopwatch.Restart();
            dynamic policy = CreatePolicy();
            if (!TryGetRulesCollection(policy, out dynamic? rules, out string? comError))
                throw new InvalidOperationException(comError ?? "Firewall rules collection is unavailable.");
            var result = new List<FirewallRuleInfo>();

            foreach (dynamic rule in EnumerateRules(policy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsOurRule(rule))
                    continue;

                var name = SafeString(GetDynamicProperty(rule, "Name"));
                var displayName = SafeString(GetDynamicProperty(rule, "DisplayName"));
                var friendlyLabel = ResolveFriendlyRuleLabel(name, displayName, SafeString(GetDynamicProperty(rule, "Description")));

                // The blocklist test uses the resolved friendly label as well as the raw name, so
                // it runs only after that label is built.
                if (!includeBlocklists && IsBlocklistRule(name, friendlyLabel))
                    continue;

                var enabled = ToBool(GetDynamicProperty(rule, "Enabled"));
                var serviceName = SafeString(GetDynamicProperty(rule, "ServiceName"));
                var appName = SafeString(GetDynamicProperty(rule, "ApplicationName"));
                var appIdentity = ResolveAppIdentity(serviceName, appName);
                // Only code 1 counts as Allow or In, and every other value maps to Block or Out.
                string action = ToInt(GetDynamicProperty(rule, "Action")) == 1 ? "Allow" : "Block";
                string direction = ToInt(GetDynamicProperty(rule, "Direction")) == 1 ? "In" : "Out";
                var protocolCode = ToInt(GetDynamicProperty(rule, "Protocol"));
                var protocol = ToProtocolText(protocolCode);
                var remoteAddrs = SafeString(GetDynamicProperty(rule, "RemoteAddresses"));
                // Inbound rules report their local listening ports, and outbound rules report
                // their remote destination ports.
                var rawPorts = string.Equals(direction, "In", StringComparison.OrdinalIgnoreCase)
                    ? SafeString(GetDynamicProperty(rule, "LocalPorts"))
                    : SafeString(GetDynamicProperty(rule, "RemotePorts"));
                var ports = NormalizePortsForDisplay(rawPorts);
                var scope = NormalizeScopeForDisplay(remoteAddrs);

                result.Add(new FirewallRuleInfo(
                    RuleName: name,
                    AppIdentity: appIdentity,
                    Action: action,
                    Direction: direction,
                    Protocol: protocol,
                    Enabled: enabled,
                    Scope: scope,
                    Ports: ports,
                    DisplayName: friendlyLabel));
            }
            stopwatch.Stop();
            Console.WriteLine($"Firewall QueryOurRules COM fallback returned {result.Count} rules in {stopwatch.ElapsedMilliseconds} ms.");
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(result);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            var comError = ExplainException(ex);
            Console.WriteLine($"Firewall QueryOurRules COM fallback failed after {stopwatch.ElapsedMilliseconds} ms. comError={comError}");
        }

        // Reached only when the COM path has thrown, after PowerShell either failed or returned
        // nothing.
        return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
    }
}
