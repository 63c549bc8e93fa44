using System.Collections;
using System.Globalization;
using System.Reflection;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter
{
    /// <summary>
    /// Creates the HNetCfg.FwPolicy2 COM object; its profiles, rules and methods are then reached
    /// late-bound through dynamic.
    /// </summary>
    private static dynamic CreatePolicy()
    {
        var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: true)!;
        return Activator.CreateInstance(policyType)!;
    }

    /// <summary>
    /// NET_FW_PROFILE2 values of the Domain, Private and Public profiles, the indexes of the
    /// policy's per-profile properties such as FirewallEnabled.
    /// </summary>
    private static int[] Profiles() => [1, 2, 4];

    /// <summary>
    /// Walks the policy's Rules collection lazily, so a failure surfaces in the caller's loop and
    /// its try block; an unavailable collection throws with the reasons TryGetRulesCollection
    /// gathered.
    /// </summary>
    private static IEnumerable<object> EnumerateRules(object policy)
    {
        if (!TryGetRulesCollection(policy, out var rules, out var error))
        {
            throw new InvalidOperationException(error ?? "Firewall rules collection is unavailable.");
        }

        foreach (var rule in (IEnumerable)rules)
        {
            if (rule is not null)
            {
                yield return rule;
            }
        }
    }

    /// <summary>
    /// Reads a property of a late-bound COM object by name. A property the object lacks or cannot
    /// read gives null, so a rule from an older firewall interface reads as blank instead of
    /// breaking the walk over all rules.
    /// </summary>
    private static object? GetDynamicProperty(object? target, string propertyName)
    {
        if (target is null)
        {
            return null;
        }

        try
        {
            return target.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, target, null, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a property of a late-bound COM object by name; a refusal throws.
    /// </summary>
    private static void SetDynamicProperty(object target, string propertyName, object? value)
    {
        target.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, target, [value], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// SetDynamicProperty for optional settings: a property the rule refuses is left as it is.
    /// </summary>
    private static void TrySetDynamicProperty(object target, string propertyName, object? value)
    {
        try
        {
            SetDynamicProperty(target, propertyName, value);
        }
        catch
        {
            // Optional property.
        }
    }

    private static void InvokeRemoveRule(object rules, string ruleName)
    {
        ((dynamic)rules).Remove(ruleName);
    }

    /// <summary>
    /// A COM value as text; null gives an empty string. Not trimmed, callers trim where they need.
    /// </summary>
    private static string SafeString(object? value)
    {
        return value is null or DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// VARIANT_BOOL and numbers read as usual; text counts as true only for "true", "yes" or "1".
    /// Anything unreadable is false.
    /// </summary>
    private static bool ToBool(object? value)
    {
        return value switch
        {
            null => false,
            bool flag => flag,
            string text => text.Trim() is var t && (t.Equals("true", StringComparison.OrdinalIgnoreCase) || t.Equals("yes", StringComparison.OrdinalIgnoreCase) || t == "1"),
            _ => ToInt(value) != 0
        };
    }

    /// <summary>
    /// Unreadable values give 0, which the readers of Action and Direction show as Block and Out.
    /// </summary>
    private static int ToInt(object? value)
    {
        try
        {
            return value is null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Full rows for the requested names from one walk over the COM rules; the first rule of a
    /// name wins and names no rule carries are listed as missing. Any failure other than
    /// cancellation gives Success=false with empty lists.
    /// </summary>
    private static (bool Success, IReadOnlyList<FirewallRuleInfo> Rules, IReadOnlyList<string> MissingRuleNames, string Message) QueryRulesByExactNameViaCom(
        IReadOnlyList<string> ruleNames,
        CancellationToken cancellationToken)
    {
        try
        {
            var wanted = new HashSet<string>(ruleNames, StringComparer.OrdinalIgnoreCase);
            var found = new Dictionary<string, FirewallRuleInfo>(StringComparer.OrdinalIgnoreCase);
            object policy = CreatePolicy();
            foreach (var rule in EnumerateRules(policy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = SafeString(GetDynamicProperty(rule, "Name")).Trim();
                if (!wanted.Contains(name) || found.ContainsKey(name))
                {
                    continue;
                }

                var direction = ToInt(GetDynamicProperty(rule, "Direction")) == 1 ? "In" : "Out";
                found[name] = new FirewallRuleInfo(
                    RuleName: name,
                    AppIdentity: ResolveAppIdentity(SafeString(GetDynamicProperty(rule, "ServiceName")), SafeString(GetDynamicProperty(rule, "ApplicationName"))),
                    Action: ToInt(GetDynamicProperty(rule, "Action")) == 1 ? "Allow" : "Block",
                    Direction: direction,
                    Protocol: ToProtocolText(ToInt(GetDynamicProperty(rule, "Protocol"))),
                    Enabled: ToBool(GetDynamicProperty(rule, "Enabled")),
                    Scope: NormalizeScopeForDisplay(SafeString(GetDynamicProperty(rule, "RemoteAddresses"))),
                    Ports: NormalizePortsForDisplay(SafeString(GetDynamicProperty(rule, direction == "In" ? "LocalPorts" : "RemotePorts"))),
                    DisplayName: ResolveFriendlyRuleLabel(name, SafeString(GetDynamicProperty(rule, "DisplayName")), SafeString(GetDynamicProperty(rule, "Description"))));
            }

            var missing = ruleNames.Where(x => !found.ContainsKey(x)).ToList();
            return (true, found.Values.ToList(), missing, $"COM exact lookup found {found.Count} of {ruleNames.Count} rule(s).");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (false, Array.Empty<FirewallRuleInfo>(), Array.Empty<string>(), ExplainException(ex));
        }
    }
}
