/*
 * Looks up firewall rules whose name or friendly label matches any of the given labels and returns
 * them as FirewallRuleInfo records. Labels are first normalized into a case-insensitive set. Rules
 * are first read through a dynamic policy object; any failure there other than cancellation falls
 * through to a PowerShell query using the same set. Cancellation, empty input or a failed fallback
 * all yield an empty list. The work runs synchronously and is returned as a completed task.
 */
using GarvaTor.Firewall.Models;
using System.Text.RegularExpressions;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    public Task<IReadOnlyList<FirewallRuleInfo>> QueryRulesByLabelAsync(IReadOnlyCollection<string> labels, CancellationToken cancellationToken)
    {
        if (labels is null || labels.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }

        // Blank entries are dropped both before and after NormalizeRuleLabel, so a label that
        // normalizes to whitespace never enters the set; with OrdinalIgnoreCase, "Web" and "WEB"
        // collapse into one entry.
        var desiredLabels = new HashSet<string>(
            labels.Where(x => !string.IsNullOrWhiteSpace(x)).Select(NormalizeRuleLabel).Where(x => !string.IsNullOrWhiteSpace(x)),
            StringComparer.OrdinalIgnoreCase);
        // Every label was blank, so this returns without touching the firewall policy.
        if (desiredLabels.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            dynamic policy = CreatePolicy();
            if (!TryGetRulesCollection(policy, out object? rulesObject, out string? failure))
            {
                // Throwing here sends control to the general catch below, and from there to the
                // PowerShell fallback.
                throw new InvalidOperationException(failure ?? "Firewall rules collection is unavailable.");
            }

            var results = new List<FirewallRuleInfo>();
            // Rule names are deduplicated case-insensitively: the first rule seen with a name is
            // kept and later ones with that name are skipped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (dynamic rule in EnumerateRules(policy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string ruleName = SafeString(GetDynamicProperty(rule, "Name"));
                if (string.IsNullOrWhiteSpace(ruleName) || !seen.Add(ruleName))
                {
                    continue;
                }

                string displayName = ResolveFriendlyRuleLabel(ruleName, SafeString(GetDynamicProperty(rule, "DisplayName")), SafeString(GetDynamicProperty(rule, "Description")));

                // Match any rule carrying at least one ELF Guard firewall label.
                string normalizedRuleName = NormalizeRuleLabel(ruleName);
                string normalizedDisplayName = NormalizeRuleLabel(displayName);
                // A rule matches when either its normalized name or its normalized display label
                // is in the requested set.
                if (!desiredLabels.Contains(normalizedRuleName) && !desiredLabels.Contains(normalizedDisplayName))
                {
                    continue;
                }

                bool enabled = ToBool(GetDynamicProperty(rule, "Enabled"));
                string ruleAppIdentity = ResolveAppIdentity(SafeString(GetDynamicProperty(rule, "ServiceName")), SafeString(GetDynamicProperty(rule, "ApplicationName")));
                // Only the value 1 maps to Allow and any other value becomes Block; likewise a
                // Direction of 1 is In and anything else is Out.
                string action = ToInt(GetDynamicProperty(rule, "Action")) == 1 ? "Allow" : "Block";
                string direction = ToInt(GetDynamicProperty(rule, "Direction")) == 1 ? "In" : "Out";
                string protocol = ToProtocolText(ToInt(GetDynamicProperty(rule, "Protocol")));
                string scope = NormalizeScopeForDisplay(SafeString(GetDynamicProperty(rule, "RemoteAddresses")));
                // Inbound rules report their local ports and outbound rules their remote ports.
                string rawPorts = direction.Equals("In", StringComparison.OrdinalIgnoreCase)
                    ? SafeString(GetDynamicProperty(rule, "LocalPorts"))
                    : SafeString(GetDynamicProperty(rule, "RemotePorts"));
                string rulePorts = NormalizePortsForDisplay(rawPorts);
                results.Add(new FirewallRuleInfo(
                    RuleName: ruleName,
                    AppIdentity: ruleAppIdentity,
                    Action: action,
                    Direction: direction,
                    Protocol: protocol,
                    Enabled: enabled,
                    Scope: scope,
                    Ports: rulePorts,
                    DisplayName: displayName));
            }

            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(results);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the policy enumeration returns an empty list and skips the
            // fallback.
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }
        catch (Exception)
        {
            // Fallback to PowerShell-based retrieval when COM object is unavailable on this runtime.
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(QueryRulesByLabelViaPowerShell(desiredLabels, cancellationToken));
        }
        catch
        {
            // Any exception from the fallback, including cancellation, also produces an empty
            // list.
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }
    }
}
