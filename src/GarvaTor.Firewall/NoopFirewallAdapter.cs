/*
 * Simulates the firewall adapter in memory: four settings fields and a case-insensitive dictionary
 * of rules stand in for system state, and every Success flag it returns is true. Upserts pass each
 * request field through the private Normalize helpers before storing, so later lookups compare
 * values that are already normalized. The query methods normalize again as they project stored
 * rows into FirewallRuleInfo. Each reported Enabled value combines the rule's own flag with the
 * global switch set by EnableOurRulesAsync, so flipping that switch changes every query result
 * without rewriting stored rows. State lasts only as long as the instance.
 */
using GarvaTor.Firewall.Models;

namespace GarvaTor.Firewall;

/// <summary>
/// A dev simulator for the firewall. Reads and mutates an in-memory rule list
/// instead of touching system firewall state.
/// </summary>
public sealed class NoopFirewallAdapter : IFirewallAdapter
{
    /// <summary>
    /// Starts enabled. SetProfilesEnabledAsync and ResetToWindowsDefaultsAsync change it, and
    /// GetStateAsync reports it.
    /// </summary>
    private bool _profilesEnabled = true;
    /// <summary>
    /// Held as the text "Block" or "Allow". It starts as "Block", while ResetToWindowsDefaultsAsync
    /// sets "Allow".
    /// </summary>
    private string _defaultOutbound = "Block";
    /// <summary>
    /// Global switch that is ANDed into every reported Enabled value. It is also copied as the
    /// initial Enabled flag of rules added by UpsertAppRuleAsync.
    /// </summary>
    private bool _ourRulesEnabled = true;
    /// <summary>
    /// Written only by SetInboundNotificationsAsync. GetStateAsync does not put it in the snapshot.
    /// </summary>
    private bool _inboundNotificationsEnabled = true;
    /// <summary>
    /// Keyed by rule name with case-insensitive comparison, so "Rule" and "rule" are one entry. An
    /// upsert with an existing name replaces that row.
    /// </summary>
    private readonly Dictionary<string, SimRule> _rulesByName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Immutable row. Enabling or disabling replaces it with a copy made by with, rather than
    /// changing it in place.
    /// </summary>
    private sealed record SimRule(string RuleName, FirewallRuleRequest Request, bool Enabled);

    public Task<(bool Success, string Message)> SetProfilesEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
        _profilesEnabled = enabled;
        return Task.FromResult((true, enabled ? "Firewall profiles enabled (simulated)." : "Firewall profiles disabled (simulated)."));
    }

    public Task<(bool Success, string Message)> SetDefaultOutboundAsync(bool block, CancellationToken cancellationToken)
    {
        _defaultOutbound = block ? "Block" : "Allow";
        return Task.FromResult((true, "Default outbound set to " + _defaultOutbound + " (simulated)."));
    }

    public Task<(bool Success, string Message)> EnableOurRulesAsync(bool enabled, CancellationToken cancellationToken)
    {
        _ourRulesEnabled = enabled;
        return Task.FromResult((true, enabled ? "Enabled GarvaTor rules (simulated)." : "Disabled GarvaTor rules (simulated)."));
    }

    public Task<(bool Success, string Message)> SetInboundNotificationsAsync(bool enabled, CancellationToken cancellationToken)
    {
        _inboundNotificationsEnabled = enabled;
        return Task.FromResult((true, enabled ? "Inbound notifications enabled (simulated)." : "Inbound notifications disabled (simulated)."));
    }

    public Task<(bool Success, string Message, string RuleName)> UpsertAppRuleAsync(FirewallRuleRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Each field is normalized before the fingerprint is built. Requests that differ only in
        // case, spacing or synonyms such as "in" versus "inbound" therefore produce the same
        // fingerprint.
        var identity = NormalizeIdentity(request.AppIdentity);
        var direction = NormalizeDirection(request.Direction);
        var action = NormalizeAction(request.Action);
        var protocol = NormalizeProtocol(request.Protocol);
        var scope = NormalizeScope(request.Scope);
        var ports = NormalizePorts(request.Ports);

        var fingerprint = $"{identity}|{direction}|{action}|{scope}|{protocol}|{ports}";
        // The name comes from the fingerprint's hash. Repeating an equivalent request within the
        // process overwrites the same entry instead of adding a new one.
        var ruleName = $"SimRule-{Math.Abs(fingerprint.GetHashCode())}";

        // Stores the normalized copy, not the caller's request. The rule starts enabled only if
        // the global rule switch is on at the moment of the call.
        _rulesByName[ruleName] = new SimRule(ruleName, request with { AppIdentity = identity, Direction = direction, Action = action, Scope = scope, Protocol = protocol, Ports = ports }, _ourRulesEnabled);
        return Task.FromResult((true, "Upserted rule " + ruleName + " (simulated).", ruleName));
    }

    public Task<(bool Success, string Message, string RuleName)> UpsertNamedRuleAsync(string ruleName, string displayName, FirewallRuleRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A blank name gets a generated name from a fresh GUID's hash, so two blank-name calls
        // create separate rules. A given name is trimmed, and through the case-insensitive
        // dictionary it replaces any rule whose name differs only in case.
        var resolvedName = string.IsNullOrWhiteSpace(ruleName)
            ? $"SimRule-{Math.Abs(Guid.NewGuid().GetHashCode())}"
            : ruleName.Trim();

        // Unlike UpsertAppRuleAsync, the stored rule is always enabled, whatever the global switch
        // says.
        _rulesByName[resolvedName] = new SimRule(resolvedName, request with
        {
            AppIdentity = NormalizeIdentity(request.AppIdentity),
            Direction = NormalizeDirection(request.Direction),
            Action = NormalizeAction(request.Action),
            Scope = NormalizeScope(request.Scope),
            Protocol = NormalizeProtocol(request.Protocol),
            Ports = NormalizePorts(request.Ports)
        }, true);

        return Task.FromResult((true, "Upserted rule " + resolvedName + " (simulated).", resolvedName));
    }

    public Task<(bool Success, string Message, int RemovedCount)> RemoveOurRulesForAppAsync(string appIdentity, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Stored identities were normalized at upsert, so only the argument needs normalizing
        // here. "any", "*" or a blank value become empty and then match rules stored with no app
        // identity.
        var normalizedApp = NormalizeIdentity(appIdentity);
        // Matching names are collected into a list before any removal, because the dictionary
        // cannot be modified while it is being enumerated.
        var names = _rulesByName.Where(kv => kv.Value.Request.AppIdentity.Equals(normalizedApp, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList();
        foreach (var n in names)
        {
            _rulesByName.Remove(n);
        }

        return Task.FromResult((true, $"Removed {names.Count} rule(s) (simulated).", names.Count));
    }

    public Task<FirewallRuleRemovalResult> RemoveRulesByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Null or empty input returns success with empty lists instead of throwing.
        if (ruleNames is null || ruleNames.Count == 0)
        {
            return Task.FromResult(new FirewallRuleRemovalResult(
                true,
                "No rules requested.",
                Array.Empty<string>(),
                Array.Empty<string>(),
                Array.Empty<string>(),
                "noop",
                FirewallRuleRemovalFailureKind.None));
        }

        var removed = new List<string>();
        var missing = new List<string>();
        foreach (var name in ruleNames)
        {
            // Blank names are skipped and reported neither as removed nor as missing.
            if (string.IsNullOrWhiteSpace(name)) continue;
            // The lookup is case-insensitive, so a repeated name is removed once and its later
            // occurrences land in missing. For ["A", "a"] with rule "A" stored, removed is ["A"]
            // and missing is ["a"].
            if (_rulesByName.Remove(name.Trim()))
            {
                removed.Add(name.Trim());
            }
            else
            {
                missing.Add(name.Trim());
            }
        }

        // Missing names do not turn the result into a failure. Success stays true and the failure
        // kind stays None.
        var message = missing.Count > 0
            ? $"Removed {removed.Count} rule(s) (simulated). {missing.Count} requested rule(s) were not found."
            : $"Removed {removed.Count} rule(s) (simulated).";
        return Task.FromResult(new FirewallRuleRemovalResult(true, message, removed, missing, Array.Empty<string>(), "noop", FirewallRuleRemovalFailureKind.None));
    }

    public Task<(bool Success, string Message, IReadOnlyList<string> DisabledRuleNames)> DisableEnabledNonGarvaTorRulesAsync(IReadOnlyCollection<string> allowedAppIdentities, IReadOnlyCollection<string> allowedRuleNames, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Returns an empty list without looking at the stored rules or the allow lists.
        return Task.FromResult((true, "No non-GarvaTor rules found (simulated).", (IReadOnlyList<string>)Array.Empty<string>()));
    }

    public Task<(bool Success, string Message, int UpdatedCount)> SetRulesEnabledByNameAsync(IReadOnlyCollection<string> ruleNames, bool enabled, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Null or empty input reports zero updates and leaves every row untouched.
        if (ruleNames is null || ruleNames.Count == 0)
        {
            return Task.FromResult((true, "No rules requested.", 0));
        }

        var updated = 0;
        foreach (var name in ruleNames)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Each repeated name is counted. ["X", "x"] with one rule "X" yields updated 2,
            // although only one row changed.
            if (_rulesByName.TryGetValue(name.Trim(), out var current))
            {
                // The row is replaced by a copy carrying the new flag. The global switch still
                // decides what queries report.
                _rulesByName[name.Trim()] = current with { Enabled = enabled };
                updated++;
            }
        }

        return Task.FromResult((true, $"{(enabled ? "Enabled" : "Disabled")} {updated} rule(s) (simulated).", updated));
    }

    public Task<IReadOnlyDictionary<string, string>> QueryRuleAppIdentitiesByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (ruleNames is null || ruleNames.Count == 0)
        {
            return Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in ruleNames)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            var trimmed = name.Trim();
            if (_rulesByName.TryGetValue(trimmed, out var row))
            {
                var identity = NormalizeIdentity(row.Request.AppIdentity);
                // Rules whose identity normalizes to empty, meaning any app, are left out of the
                // map rather than mapped to an empty string.
                if (!string.IsNullOrWhiteSpace(identity))
                {
                    map[trimmed] = identity;
                }
            }
        }

        return Task.FromResult<IReadOnlyDictionary<string, string>>(map);
    }

    public Task<IReadOnlyList<FirewallRuleInfo>> QueryRulesByLabelAsync(IReadOnlyCollection<string> labels, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (labels is null || labels.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }

        // Labels match after lowercasing and dropping every non-alphanumeric character, so
        // "GarvaTor-Blocklist" and "garvator blocklist" match the same rule names.
        var targetLabels = new HashSet<string>(labels.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => NormalizeRuleLabel(x)), StringComparer.OrdinalIgnoreCase);
        if (targetLabels.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }

        // Stored rule names are reduced the same way, so a label matches only a name whose letters
        // and digits equal it in full, not a prefix. Label "GarvaTor-Blocklist" matches rule
        // "garvator_blocklist" but not "GarvaTor-Blocklist-1".
        var rows = _rulesByName.Values
            .Where(row => targetLabels.Contains(NormalizeRuleLabel(row.RuleName)))
            .Select(row =>
            {
                var request = row.Request;
                var protocol = NormalizeProtocol(request.Protocol);
                // Reported Enabled needs both the row's flag and the global switch. A rule enabled
                // by SetRulesEnabledByNameAsync still shows as disabled while
                // EnableOurRulesAsync(false) is in effect.
                return new FirewallRuleInfo(
                    row.RuleName,
                    request.AppIdentity,
                    NormalizeAction(request.Action),
                    NormalizeDirection(request.Direction),
                    protocol,
                    row.Enabled && _ourRulesEnabled,
                    NormalizeScope(request.Scope),
                    NormalizePorts(request.Ports),
                    DisplayName: row.RuleName);
            })
            .ToList();

        return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(rows);
    }

    public Task<IReadOnlyList<FirewallRuleInfo>> QueryRulesForAppAsync(string appIdentity, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var normalizedApp = NormalizeIdentity(appIdentity);
        // "any", "*" or a blank identity return no rows. Rules stored with an empty identity
        // therefore cannot be listed through this method.
        if (string.IsNullOrWhiteSpace(normalizedApp))
        {
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }

        var rows = _rulesByName.Values
            .Where(row => NormalizeIdentity(row.Request.AppIdentity).Equals(normalizedApp, StringComparison.OrdinalIgnoreCase))
            .Select(row =>
            {
                var request = row.Request;
                var protocol = NormalizeProtocol(request.Protocol);
                return new FirewallRuleInfo(
                    row.RuleName,
                    request.AppIdentity,
                    NormalizeAction(request.Action),
                    NormalizeDirection(request.Direction),
                    protocol,
                    row.Enabled && _ourRulesEnabled,
                    NormalizeScope(request.Scope),
                    NormalizePorts(request.Ports),
                    DisplayName: row.RuleName);
            })
            .ToList();

        return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(rows);
    }

    public Task<(bool Success, IReadOnlyList<FirewallRuleInfo> Rules, string Error)> TryQueryRulesForAppAsync(string appIdentity, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var normalizedApp = NormalizeIdentity(appIdentity);
        // Unlike a failed lookup, an empty identity still reports Success true. The error text is
        // the only sign that the input was rejected.
        if (string.IsNullOrWhiteSpace(normalizedApp))
        {
            return Task.FromResult((true, (IReadOnlyList<FirewallRuleInfo>)Array.Empty<FirewallRuleInfo>(), "Invalid or empty app identity."));
        }

        var rows = _rulesByName.Values
            .Where(row => NormalizeIdentity(row.Request.AppIdentity).Equals(normalizedApp, StringComparison.OrdinalIgnoreCase))
            .Select(row =>
            {
                var request = row.Request;
                var protocol = NormalizeProtocol(request.Protocol);
                return new FirewallRuleInfo(
                    row.RuleName,
                    request.AppIdentity,
                    NormalizeAction(request.Action),
                    NormalizeDirection(request.Direction),
                    protocol,
                    row.Enabled && _ourRulesEnabled,
                    NormalizeScope(request.Scope),
                    NormalizePorts(request.Ports),
                    DisplayName: row.RuleName);
            })
            .ToList();

        return Task.FromResult((true, (IReadOnlyList<FirewallRuleInfo>)rows, "OK"));
    }

    public Task<IReadOnlyList<FirewallRuleInfo>> QueryRulesByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (ruleNames is null || ruleNames.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }

        // Names are trimmed and deduplicated case-insensitively. Rows come out in dictionary
        // order, not request order, and unknown names are dropped without notice.
        var names = new HashSet<string>(ruleNames.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
        if (names.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(Array.Empty<FirewallRuleInfo>());
        }

        var rows = _rulesByName.Values
            .Where(row => names.Contains(row.RuleName))
            .Select(row =>
            {
                var request = row.Request;
                var protocol = NormalizeProtocol(request.Protocol);
                return new FirewallRuleInfo(
                    row.RuleName,
                    request.AppIdentity,
                    NormalizeAction(request.Action),
                    NormalizeDirection(request.Direction),
                    protocol,
                    row.Enabled && _ourRulesEnabled,
                    NormalizeScope(request.Scope),
                    NormalizePorts(request.Ports),
                    DisplayName: row.RuleName);
            })
            .ToList();

        return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(rows);
    }

    public Task<FirewallExactRuleQueryResult> QueryRulesByExactNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Null input is treated as empty. Distinct keeps the first spelling among names that
        // differ only in case, and that spelling is what appears in missing.
        var requested = (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (requested.Count == 0)
        {
            return Task.FromResult(new FirewallExactRuleQueryResult(
                true,
                Array.Empty<FirewallRuleInfo>(),
                Array.Empty<string>(),
                "noop",
                "No rules requested.",
                UsedFallback: false));
        }

        // The set only speeds up lookups. The ordered list is kept so that missing follows the
        // order of the request.
        var requestedSet = requested.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = _rulesByName.Values
            .Where(row => requestedSet.Contains(row.RuleName))
            .Select(row =>
            {
                var req = row.Request;
                return new FirewallRuleInfo(
                    row.RuleName,
                    req.AppIdentity,
                    NormalizeAction(req.Action),
                    NormalizeDirection(req.Direction),
                    NormalizeProtocol(req.Protocol),
                    row.Enabled && _ourRulesEnabled,
                    NormalizeScope(req.Scope),
                    NormalizePorts(req.Ports),
                    DisplayName: row.RuleName);
            })
            .ToList();

        // Missing is the set difference between requested names and returned names. For request
        // ["a", "B"] with only "A" stored, rows hold "A" and missing is ["B"].
        var found = rows.Select(x => x.RuleName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = requested.Where(name => !found.Contains(name)).ToList();
        return Task.FromResult(new FirewallExactRuleQueryResult(
            true,
            rows,
            missing,
            "noop",
            $"Noop exact query requested={requested.Count} found={rows.Count} missing={missing.Count}.",
            UsedFallback: false));
    }

    public Task<(bool Success, string Message, int ClosedCount)> CloseMatchingTcpConnectionsAsync(FirewallRuleInfo rule, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // No connections are simulated, so the closed count is always zero.
        return Task.FromResult((true, "No active TCP connections closed (simulated).", 0));
    }

    public Task<(bool Success, string Message, int RemovedCount)> ResetAllRulesAsync(CancellationToken cancellationToken, bool preserveBlocklistRules = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Without preservation, the whole dictionary is cleared and the count taken just before
        // clearing is returned.
        if (!preserveBlocklistRules)
        {
            var count = _rulesByName.Count;
            _rulesByName.Clear();
            return Task.FromResult((true, $"Purged all firewall rules (simulated). Removed {count}.", count));
        }

        // With preservation, only names starting with one of the two blocklist prefixes survive,
        // compared case-insensitively. Every other rule is removed, including named rules stored
        // under other names.
        var toRemove = _rulesByName.Keys
            .Where(k => !k.StartsWith("GarvaTor-Blocklist-", StringComparison.OrdinalIgnoreCase)
                        && !k.StartsWith("GarvaTor-Spamhaus-", StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var name in toRemove)
        {
            _rulesByName.Remove(name);
        }

        return Task.FromResult((true, $"Purged non-blocklist firewall rules (simulated). Removed {toRemove.Count}.", toRemove.Count));
    }

    public Task<(bool Success, string Message)> ResetToWindowsDefaultsAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Clears the rules and restores three settings, but leaves the inbound-notification flag
        // as it was.
        _rulesByName.Clear();
        _profilesEnabled = true;
        _defaultOutbound = "Allow";
        _ourRulesEnabled = true;
        return Task.FromResult((true, "Restored Windows Firewall defaults (simulated)."));
    }

    public Task<IReadOnlyList<string>> QueryOurRuleNamesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Names are sorted case-insensitively, which gives an order that does not depend on
        // insertion.
        return Task.FromResult<IReadOnlyList<string>>(_rulesByName.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList());
    }

    public Task<IReadOnlyList<FirewallRuleInfo>> QueryOurRulesAsync(CancellationToken cancellationToken, bool includeBlocklists = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Returns every stored rule with DisplayName left empty, whereas the other queries set it
        // to the rule name.
        var rows = _rulesByName.Values
            .Select(row =>
            {
                var request = row.Request;
                var protocol = NormalizeProtocol(request.Protocol);
                return new FirewallRuleInfo(
                    row.RuleName,
                    request.AppIdentity,
                    NormalizeAction(request.Action),
                    NormalizeDirection(request.Direction),
                    protocol,
                    row.Enabled && _ourRulesEnabled,
                    NormalizeScope(request.Scope),
                    NormalizePorts(request.Ports),
                    DisplayName: string.Empty);
            })
            .ToList();
        return Task.FromResult<IReadOnlyList<FirewallRuleInfo>>(rows);
    }

    public Task<FirewallStateSnapshot> GetStateAsync(CancellationToken cancellationToken, bool includeOurRules = true)
    {
        _ = _inboundNotificationsEnabled;
        // The snapshot carries the profile flag, the default outbound text and the global rule
        // switch. No rules are included.
        return Task.FromResult(new FirewallStateSnapshot(_profilesEnabled, _defaultOutbound, _ourRulesEnabled));
    }

    /// <summary>
    /// Maps "any", "*", blank or null to empty. For a "svc:" prefix in any case it keeps a
    /// lowercase "svc:" and trims the rest, so "SVC:  foo " becomes "svc:foo". Any casing of
    /// "system" becomes "system", and everything else is only trimmed.
    /// </summary>
    private static string NormalizeIdentity(string appIdentity)
    {
        var normalized = (appIdentity ?? string.Empty).Trim();
        if (normalized.Equals("any", StringComparison.OrdinalIgnoreCase) || normalized == "*") return string.Empty;
        if (normalized.StartsWith("svc:", StringComparison.OrdinalIgnoreCase)) return "svc:" + normalized[4..].Trim();
        return normalized.Equals("system", StringComparison.OrdinalIgnoreCase) ? "system" : normalized;
    }

    /// <summary>
    /// Only "in" or "inbound", in any case, become "In". Everything else, including null, blank or
    /// a typo, falls back to "Out".
    /// </summary>
    private static string NormalizeDirection(string direction)
    {
        var normalized = (direction ?? string.Empty).Trim();
        return normalized.Equals("inbound", StringComparison.OrdinalIgnoreCase) || normalized.Equals("in", StringComparison.OrdinalIgnoreCase)
            ? "In"
            : "Out";
    }

    /// <summary>
    /// Only "allow" in any case becomes "Allow". Any other value, including null or a misspelling,
    /// becomes "Block".
    /// </summary>
    private static string NormalizeAction(string action)
    {
        var normalized = (action ?? string.Empty).Trim();
        return normalized.Equals("allow", StringComparison.OrdinalIgnoreCase) ? "Allow" : "Block";
    }

    /// <summary>
    /// Recognizes tcp and udp, and icmp, icmpv4 or "1" for ICMP. Any other text, such as "6" or a
    /// blank value, becomes "All".
    /// </summary>
    private static string NormalizeProtocol(string protocol)
    {
        var normalized = (protocol ?? string.Empty).Trim();
        if (normalized.Equals("tcp", StringComparison.OrdinalIgnoreCase)) return "TCP";
        if (normalized.Equals("udp", StringComparison.OrdinalIgnoreCase)) return "UDP";
        if (normalized.Equals("icmp", StringComparison.OrdinalIgnoreCase) || normalized.Equals("icmpv4", StringComparison.OrdinalIgnoreCase) || normalized.Equals("1", StringComparison.OrdinalIgnoreCase)) return "ICMP";
        return "All";
    }

    /// <summary>
    /// Blank or null becomes "ANY". Other text is only trimmed and keeps its case.
    /// </summary>
    private static string NormalizeScope(string scope)
    {
        var normalized = (scope ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? "ANY" : normalized;
    }

    /// <summary>
    /// Every space is removed before the check, so " 80, 443 " becomes "80,443". Blank, null or "*"
    /// becomes "ANY".
    /// </summary>
    private static string NormalizePorts(string ports)
    {
        var normalized = (ports ?? string.Empty).Trim().Replace(" ", string.Empty, StringComparison.Ordinal);
        return string.IsNullOrWhiteSpace(normalized) || normalized == "*" ? "ANY" : normalized;
    }

    /// <summary>
    /// Returns empty for blank input and for input with no letters or digits, so "---" and " "
    /// reduce to the same empty label.
    /// </summary>
    private static string NormalizeRuleLabel(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var alnum = value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray();
        return alnum.Length > 0 ? new string(alnum) : string.Empty;
    }
}
