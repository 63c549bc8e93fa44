/*
 * Decides which Windows firewall rules belong to this app and turns requests into firewall
 * commands. An exact-name probe runs a PowerShell script and splits the requested names into found
 * placeholder rows and missing names. Rule objects are classified as managed by group, then by
 * name prefix, then by a label picked from display name and description; blocklist rules are
 * recognised and described from their names alone. TryBuildNetshAddRuleArguments maps a parsed
 * request onto a netsh advfirewall argument list. Every helper is static and keeps no shared
 * state.
 */
using System.Text.Json;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    /// <summary>
    /// Checks which of the given rule names exist, using an exact Get-NetFirewallRule -Name lookup
    /// per name. It returns presence-only rows for found names and lists the rest as missing. A
    /// failed script gives Success=false with both lists empty, so callers must not read empty lists
    /// as "all missing".
    /// </summary>
    private static (bool Success, string Message, IReadOnlyList<FirewallRuleInfo> Rules, IReadOnlyList<string> MissingRuleNames) QueryRulesByExactNameViaPowerShellExact(
        IReadOnlyList<string> ruleNames,
        CancellationToken cancellationToken)
    {
        // An empty request succeeds at once without starting PowerShell, so here empty lists with
        // Success=true really mean nothing was asked.
        if (ruleNames.Count == 0)
        {
            return (true, "No rules requested.", Array.Empty<FirewallRuleInfo>(), Array.Empty<string>());
        }

        // IMPORTANT: This is an existence probe only (Get-NetFirewallRule -Name does NOT support wildcards).
        // We build placeholder FirewallRuleInfo rows so presence-based UI stays fast.
        var script =
            "$ErrorActionPreference='Stop';" +
            $"$names={BuildPowerShellStringArray(ruleNames)};" +
            "$found=[System.Collections.Generic.List[string]]::new();" +
            "foreach($n in $names){" +
            "  if([string]::IsNullOrWhiteSpace($n)){ continue };" +
            "  $r=Get-NetFirewallRule -Name $n -EA SilentlyContinue | Select-Object -First 1;" +
            "  if($null -ne $r){ [void]$found.Add([string]$r.Name) }" +
            "};" +
            "@($found | Sort-Object -Unique) | ConvertTo-Json -Compress";

        // The script stops on errors, but each lookup uses -EA SilentlyContinue, so a name that
        // does not exist is skipped rather than failing the whole probe. The script may take up to
        // 30 seconds.
        var result = RunPowerShellScript(script, cancellationToken, timeoutMs: 30_000);
        if (!result.Ok)
        {
            // The runner's message is passed through so the caller can report why the probe
            // failed.
            return (false, result.Message, Array.Empty<FirewallRuleInfo>(), Array.Empty<string>());
        }

        // The set ignores case, so a requested name matches even if Windows returns it with
        // different casing.
        var found = ParseJsonStringArray(result.Message)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Rows follow the order of the requested names, and a name requested twice appears twice.
        // Blank names are skipped by the script, so they always land in the missing list.
        var rules = ruleNames
            .Where(found.Contains)
            .Select(BuildPresenceOnlyRuleInfo)
            .ToList();

        var missing = ruleNames
            .Where(name => !found.Contains(name))
            .ToList();

        // For example, three names requested and two found gives "confirmed 2 of 3 rule(s)".
        return (true, $"PowerShell exact lookup confirmed {rules.Count} of {ruleNames.Count} rule(s).", rules, missing);
    }

    private static FirewallRuleInfo BuildPresenceOnlyRuleInfo(string ruleName)
    {
        // Fields are placeholders; callers should treat these as "exists" markers.
        // Use All/ANY and the rule name as display name so the value is obvious if it accidentally leaks into UI.
        return new FirewallRuleInfo(
            RuleName: ruleName,
            AppIdentity: string.Empty,
            Action: string.Empty,
            Direction: string.Empty,
            Protocol: "All",
            Enabled: true,
            Scope: "ANY",
            DisplayName: ruleName);
    }

    private static IReadOnlyList<FirewallRuleInfo> MergeFirewallRuleRows(
        IEnumerable<FirewallRuleInfo> primary,
        IEnumerable<FirewallRuleInfo> secondary)
    {
        // Keys ignore case and surrounding spaces, so "Rule-A " and "rule-a" collide. A later row
        // overwrites an earlier one, so on a clash the secondary row wins over the primary row.
        var byName = new Dictionary<string, FirewallRuleInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in primary.Concat(secondary))
        {
            // Null rows and rows without a name are dropped rather than keyed under an empty name.
            if (row == null || string.IsNullOrWhiteSpace(row.RuleName))
            {
                continue;
            }

            var key = row.RuleName.Trim();
            byName[key] = row;
        }

        // Each kept row still carries its own untrimmed RuleName, and the list is sorted by that
        // value ignoring case.
        return byName
            .Values
            .OrderBy(static x => x.RuleName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool IsOurRuleGroup(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The Contains checks also accept any group text that embeds either group string, not only
        // exact matches.
        return value.Equals(PrimaryRuleGroup, StringComparison.OrdinalIgnoreCase)
               || value.Equals(LegacyRuleGroup, StringComparison.OrdinalIgnoreCase)
               || value.Contains(PrimaryRuleGroup, StringComparison.OrdinalIgnoreCase)
               || value.Contains(LegacyRuleGroup, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The rule is read through GetDynamicProperty. The first check that matches returns true:
    /// group, then rule name, then the resolved friendly label.
    /// </summary>
    private static bool IsOurRule(object rule)
    {
        if (IsOurRuleGroup(SafeString(GetDynamicProperty(rule, "Grouping"))))
        {
            return true;
        }

        var ruleName = SafeString(GetDynamicProperty(rule, "Name"));
        if (IsOurRuleName(ruleName))
        {
            return true;
        }

        // Because the label may come from the description, a rule with a blank or GUID display
        // name can still be recognised through its description.
        var displayName = ResolveFriendlyRuleLabel(
            ruleName,
            SafeString(GetDynamicProperty(rule, "DisplayName")),
            SafeString(GetDynamicProperty(rule, "Description")));
        return IsOurRuleDisplayName(displayName);
    }

    private static bool IsGuidLikeValue(string value)
    {
        // Null is treated as empty. Any format Guid.TryParse accepts counts, with or without
        // braces or hyphens.
        var candidate = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        return Guid.TryParse(candidate, out _);
    }

    /// <summary>
    /// The label is chosen in this order: a display name that is not a GUID and differs from the
    /// rule name; then a description on the same terms; then a non-GUID display name even if it
    /// equals the rule name; then a non-GUID description. For example, name "X", display "X" and
    /// description "Allow Foo" gives "Allow Foo". Name "X", display "X" and an empty description
    /// gives "X".
    /// </summary>
    private static string ResolveFriendlyRuleLabel(string ruleName, string displayName, string description)
    {
        var name = (ruleName ?? string.Empty).Trim();
        var display = (displayName ?? string.Empty).Trim();
        var desc = (description ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(display) &&
            !IsGuidLikeValue(display) &&
            !display.Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            return display;
        }

        if (!string.IsNullOrWhiteSpace(desc) &&
            !IsGuidLikeValue(desc) &&
            !desc.Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            return desc;
        }

        if (!string.IsNullOrWhiteSpace(display) && !IsGuidLikeValue(display))
        {
            return display;
        }

        if (!string.IsNullOrWhiteSpace(desc) && !IsGuidLikeValue(desc))
        {
            return desc;
        }

        // Compatibility fallback: if only GUID labels exist, keep display as-is
        // so legacy managed rules can still be recognized by rule-name patterns.
        return display;
    }

    /// <summary>
    /// Names are trimmed and compared ignoring case. Besides the "GarvaTor-" prefix, eight
    /// GUI-style prefixes count as managed. This list must stay in step with IsOurRuleDisplayName.
    /// </summary>
    private static bool IsOurRuleName(string ruleName)
    {
        if (string.IsNullOrWhiteSpace(ruleName))
        {
            return false;
        }

        var normalized = ruleName.Trim();

        if (normalized.StartsWith("GarvaTor-", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return normalized.StartsWith("AppAllowGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppBlockGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppTempAllowGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppTempBlockGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppTempBlockOnceGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppPermAllowGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppPermBlockGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("PortBlockGUI-", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOurRuleDisplayName(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return false;
        }

        var normalized = displayName.Trim();
        // Display names also accept the space form "GarvaTor ", which the rule-name check does
        // not.
        if (normalized.StartsWith("GarvaTor-", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("GarvaTor ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Support display names that use rule-style labels.
        return normalized.StartsWith("AppAllowGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppBlockGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppTempAllowGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppTempBlockGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppTempBlockOnceGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppPermAllowGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("AppPermBlockGUI-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("PortBlockGUI-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims, lowercases and keeps only letters and digits. For example, " AppAllowGUI-Foo.exe "
    /// becomes "appallowguifooexe". The buffer is sized to the untrimmed input, and count tracks
    /// how much of it is used.
    /// </summary>
    private static string NormalizeRuleLabel(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var chars = new char[value.Length];
        var count = 0;
        var lower = value.Trim().ToLowerInvariant();
        for (var i = 0; i < lower.Length; i++)
        {
            var ch = lower[i];
            if (char.IsLetterOrDigit(ch))
            {
                chars[count++] = ch;
            }
        }

        return new string(chars, 0, count);
    }

    /// <summary>
    /// This does not trim. IsBlocklistRule trims before calling it, so any other caller should trim
    /// too.
    /// </summary>
    private static bool IsBlocklistRuleName(string ruleName)
    {
        if (string.IsNullOrWhiteSpace(ruleName))
        {
            return false;
        }

        return ruleName.StartsWith("GarvaTor-Blocklist-FireHOL-", StringComparison.OrdinalIgnoreCase)
               || ruleName.StartsWith("GarvaTor-Blocklist-Custom-", StringComparison.OrdinalIgnoreCase)
               || ruleName.StartsWith("GarvaTor-Blocklist-Feed-Allow-Out-", StringComparison.OrdinalIgnoreCase)
               || ruleName.StartsWith("GarvaTor-Spamhaus-DROP-", StringComparison.OrdinalIgnoreCase)
               || ruleName.StartsWith("GarvaTor-Spamhaus-Feed-Allow-Out-", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBlocklistDisplayName(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return false;
        }

        var normalized = displayName.Trim();
        // Display names match either the hyphenated rule-name style or several spaced label
        // styles.
        return normalized.StartsWith("GarvaTor-Blocklist-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("GarvaTor-Spamhaus-", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("GarvaTor BlockList ", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("GarvaTor FireHOL ", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("GarvaTor Blocklist ", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("GarvaTor Spamhaus ", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBlocklistRule(string ruleName, string displayName)
    {
        // Null values become empty strings and both inputs are trimmed, so either a name match or
        // a display-name match is enough.
        return IsBlocklistRuleName(ruleName?.Trim() ?? string.Empty) ||
               IsBlocklistDisplayName(displayName?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Action, direction and program are inferred only from substrings of the name. For example,
    /// "GarvaTor-Blocklist-Feed-Allow-Out-Service" gives Allow, Out and svc:GarvaTor, while
    /// "GarvaTor-Blocklist-FireHOL-In-1" gives Block, In and any. DisplayName is left empty.
    /// </summary>
    private static FirewallRuleInfo BuildBlocklistRuleInfo(string ruleName, bool enabled)
    {
        var action = ruleName.Contains("Feed-Allow-Out", StringComparison.OrdinalIgnoreCase) ? "Allow" : "Block";
        var direction = ruleName.Contains("-In-", StringComparison.OrdinalIgnoreCase) ? "In" : "Out";
        var program = "any";
        if (ruleName.Contains("Feed-Allow-Out-Service", StringComparison.OrdinalIgnoreCase))
        {
            program = "svc:GarvaTor";
        }

        return new FirewallRuleInfo(
            RuleName: ruleName,
            AppIdentity: program,
            Action: action,
            Direction: direction,
            Protocol: "All",
            Enabled: enabled,
            Scope: "ANY",
            DisplayName: string.Empty);
    }

    /// <summary>
    /// A service name takes priority over the app name. For example, service " Dnscache " gives
    /// "svc:Dnscache". The app name "System" in any casing becomes "system"; any other app name is
    /// returned unchanged.
    /// </summary>
    private static string ResolveAppIdentity(string serviceName, string appName)
    {
        // Service rules use svc:<ServiceName>, Windows System process uses system.
        if (!string.IsNullOrWhiteSpace(serviceName))
        {
            return "svc:" + serviceName.Trim();
        }

        if (appName.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            return "system";
        }

        return appName;
    }

    /// <summary>
    /// Identities are stored under AppIdentity.NormalizeForKey keys so that lookups match
    /// regardless of form. Null or empty input gives an empty set, and identities that normalise to
    /// blank are dropped.
    /// </summary>
    private static HashSet<string> BuildAllowedAppKeySet(IReadOnlyCollection<string>? allowedAppIdentities)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (allowedAppIdentities == null || allowedAppIdentities.Count == 0)
        {
            return set;
        }

        foreach (var identity in allowedAppIdentities)
        {
            var key = GarvaTor.Core.Models.AppIdentity.NormalizeForKey(identity ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(key))
            {
                set.Add(key);
            }
        }

        return set;
    }

    /// <summary>
    /// The candidate is normalised the same way as the set. An empty set or a blank key always
    /// means not allowed.
    /// </summary>
    private static bool IsAllowedExternalApp(string appIdentity, HashSet<string> allowedAppKeys)
    {
        if (allowedAppKeys.Count == 0)
        {
            return false;
        }

        var key = GarvaTor.Core.Models.AppIdentity.NormalizeForKey(appIdentity ?? string.Empty);
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        return allowedAppKeys.Contains(key);
    }

    /// <summary>
    /// Returns false with a reason whenever the request cannot be expressed for netsh. On those
    /// early exits, arguments is still empty.
    /// </summary>
    private static bool TryBuildNetshAddRuleArguments(
        string ruleName,
        ParsedRuleRequest request,
        out List<string> arguments,
        out string reason)
    {
        arguments = [];
        reason = string.Empty;

        if (string.IsNullOrWhiteSpace(ruleName))
        {
            reason = "Rule name is required.";
            return false;
        }

        // netsh accepts protocol name or number.
        string protocol;
        // ICMP is passed as protocol number 1; other protocols are passed by name. Any protocol
        // value not listed here is rejected.
        switch (request.Protocol)
        {
            case RuleProtocol.Icmp:
                protocol = "1";
                break;
            case RuleProtocol.Tcp:
                protocol = "TCP";
                break;
            case RuleProtocol.Udp:
                protocol = "UDP";
                break;
            case RuleProtocol.Any:
                protocol = "ANY";
                break;
            default:
                reason = "Protocol not supported by netsh fast path.";
                return false;
        }

        // netsh doesn't support port filters on ICMP.
        if (request.Protocol == RuleProtocol.Icmp)
        {
            // For ICMP, only the exact value "*" passes, so a blank or null port value is rejected
            // here too.
            if (request.LocalPortsNormalized != "*" || request.RemotePortsNormalized != "*")
            {
                reason = "ICMP rules do not support ports on the netsh fast path.";
                return false;
            }
        }

        // The fixed arguments come first; every rule is created enabled and applies to all
        // profiles.
        arguments.AddRange(["advfirewall", "firewall", "add", "rule"]);
        arguments.Add($"name={ruleName.Trim()}");
        arguments.Add($"dir={(request.Direction == RuleDirection.Inbound ? "in" : "out")}");
        arguments.Add($"action={(request.Action == RuleAction.Allow ? "allow" : "block")}");
        arguments.Add("enable=yes");
        arguments.Add("profile=any");
        arguments.Add($"protocol={protocol}");

        // Blank or "*" means no filter, so the argument is left out and netsh applies its default
        // of any address.
        if (!string.IsNullOrWhiteSpace(request.LocalScopeNormalized) && request.LocalScopeNormalized != "*")
        {
            arguments.Add($"localip={request.LocalScopeNormalized}");
        }

        if (!string.IsNullOrWhiteSpace(request.RemoteScopeNormalized) && request.RemoteScopeNormalized != "*")
        {
            arguments.Add($"remoteip={request.RemoteScopeNormalized}");
        }

        // Ports are normalized to "*", "80,443", "1000-2000" etc.
        if (!string.IsNullOrWhiteSpace(request.LocalPortsNormalized) && request.LocalPortsNormalized != "*")
        {
            // The normalised port text is passed through unchanged, whether a single port, a list
            // or a range.
            arguments.Add($"localport={request.LocalPortsNormalized}");
        }

        if (!string.IsNullOrWhiteSpace(request.RemotePortsNormalized) && request.RemotePortsNormalized != "*")
        {
            arguments.Add($"remoteport={request.RemotePortsNormalized}");
        }

        // The identity kind decides how the rule is tied to a process. Any, and any kind not
        // listed, adds no program or service restriction.
        switch (request.Identity.Kind)
        {
            case IdentityKind.Service:
            {
                // svc:<ServiceName> resolves to host process <path> + service=<ServiceName>
                var serviceName = NormalizeServiceName(request.Identity.Value);
                if (!string.IsNullOrWhiteSpace(serviceName))
                {
                    // A service rule gets service= whenever the name normalises to something. It
                    // also gets program= only when the host executable path resolves, so a path
                    // lookup failure still yields a service-only rule.
                    arguments.Add($"service={serviceName}");
                }

                if (TryResolveServiceProgramPath(request.Identity.Value, out var programPath) &&
                    !string.IsNullOrWhiteSpace(programPath))
                {
                    arguments.Add($"program={programPath}");
                }

                break;
            }
            case IdentityKind.System:
                // The System identity maps to netsh's literal program value "System".
                arguments.Add("program=System");
                break;
            case IdentityKind.Program:
                // The program value is passed as stored in the identity.
                arguments.Add($"program={request.Identity.Value}");
                break;
            case IdentityKind.Any:
            default:
                break;
        }

        // Reaching here means every request field had a netsh equivalent.
        return true;
    }
}
