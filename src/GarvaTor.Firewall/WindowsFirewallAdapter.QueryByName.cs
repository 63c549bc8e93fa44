/*
 * Looks up firewall rules whose names match a requested set and turns each match into a
 * display-ready record. It first walks the rules through a dynamic policy object; if that throws
 * anything other than cancellation, it retries through a PowerShell query with the same name set.
 * The work runs synchronously and is returned as an already-completed task.
 */
using GarvaTor.Firewall.Models;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    public Task<IReadOnlyList<FirewallRuleInfo>> QueryRulesByNameAsync(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken)
    {
        // A null or empty request returns an empty list without creating the policy object.
        if (ruleNames == null || ruleNames.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }

        // Blank names are dropped and the rest are trimmed, so " Web " and "web" become a single
        // case-insensitive entry.
        var wanted = new HashSet<string>(
            ruleNames
                .Where(static x => !string.IsNullOrWhiteSpace(x))
                .Select(static x => x.Trim()),
            StringComparer.OrdinalIgnoreCase);
        // If every requested name was blank, the result is empty.
        if (wanted.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            object policy = CreatePolicy();
            // Failing to get the rules collection throws, and the general catch below then routes
            // the request to the PowerShell path.
            if (!TryGetRulesCollection(policy, out dynamic rules, out var rulesError))
            {
                throw new InvalidOperationException(rulesError ?? "Firewall rules collection is unavailable.");
            }

            var output = new List<FirewallRuleInfo>();
            // Every rule is scanned with no early exit, so several rules that share a matching
            // name each produce an entry.
            foreach (dynamic r in EnumerateRules(policy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = SafeString(GetDynamicProperty(r, "Name"));
                if (!wanted.Contains(name))
                {
                    continue;
                }

                var enabled = ToBool(GetDynamicProperty(r, "Enabled"));
                var serviceName = SafeString(GetDynamicProperty(r, "ServiceName"));
                var applicationName = SafeString(GetDynamicProperty(r, "ApplicationName"));
                var appIdentity = ResolveAppIdentity(serviceName, applicationName);
                var displayName = ResolveFriendlyRuleLabel(
                    name,
                    SafeString(GetDynamicProperty(r, "DisplayName")),
                    SafeString(GetDynamicProperty(r, "Description")));
                // Only the value 1 maps to "Allow" or "In"; any other value, including 0 from a
                // missing property, maps to "Block" or "Out".
                var action = ToInt(GetDynamicProperty(r, "Action")) == 1 ? "Allow" : "Block";
                var direction = ToInt(GetDynamicProperty(r, "Direction")) == 1 ? "In" : "Out";
                var protocol = ToProtocolText(ToInt(GetDynamicProperty(r, "Protocol")));
                var scope = NormalizeScopeForDisplay(SafeString(GetDynamicProperty(r, "RemoteAddresses")));
                // Inbound rules report local ports and outbound rules report remote ports.
                var rawPorts = direction.Equals("In", StringComparison.OrdinalIgnoreCase)
                    ? SafeString(GetDynamicProperty(r, "LocalPorts"))
                    : SafeString(GetDynamicProperty(r, "RemotePorts"));
                var ports = NormalizePortsForDisplay(rawPorts);

                output.Add(new FirewallRuleInfo(
                    RuleName: name,
                    AppIdentity: appIdentity,
                    Action: action,
                    Direction: direction,
                    Protocol: protocol,
                    Enabled: enabled,
                    Scope: scope,
                    Ports: ports,
                    DisplayName: displayName));
            }

            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(output);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns an empty list and skips the PowerShell fallback.
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }
        catch (Exception)
        {
            // Fall back to PowerShell query path below.
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(QueryRulesByNameViaPowerShell(wanted, cancellationToken));
        }
        catch
        {
            // Any failure here, including cancellation, returns an empty list.
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }
    }
}
