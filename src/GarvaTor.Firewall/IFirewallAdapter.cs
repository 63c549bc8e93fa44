using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Firewall;

/// <summary>
/// Contract for changing the system firewall. Each call returns a Success flag with a message
/// text, some also a rule name or a count, so callers check Success before trusting the rest. In
/// ResetAllRulesAsync, QueryOurRulesAsync and GetStateAsync the token comes before an optional
/// flag, so setting that flag positionally needs the token passed first.
/// </summary>
public interface IFirewallAdapter
{
    /// <summary>
    /// Enables or disables firewall profiles.
    /// </summary>
    Task<(bool Success, string Message)> SetProfilesEnabledAsync(bool enabled, CancellationToken cancellationToken);
    /// <summary>
    /// Sets the outbound block behavior.
    /// </summary>
    Task<(bool Success, string Message)> SetDefaultOutboundAsync(bool block, CancellationToken cancellationToken);
    /// <summary>
    /// Enables or disables rules created by GarvaTor.
    /// </summary>
    Task<(bool Success, string Message)> EnableOurRulesAsync(bool enabled, CancellationToken cancellationToken);
    /// <summary>
    /// Enables or disables GarvaTor inbound notification rules.
    /// </summary>
    Task<(bool Success, string Message)> SetInboundNotificationsAsync(bool enabled, CancellationToken cancellationToken);
    /// <summary>
    /// Creates or replaces an GarvaTor application rule.
    /// </summary>
    Task<(bool Success, string Message, string RuleName)> UpsertAppRuleAsync(FirewallRuleRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Creates or replaces an GarvaTor rule by explicit base name.
    /// </summary>
    Task<(bool Success, string Message, string RuleName)> UpsertNamedRuleAsync(string ruleName, string displayName, FirewallRuleRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Removes GarvaTor rules for an application identity.
    /// </summary>
    Task<(bool Success, string Message, int RemovedCount)> RemoveOurRulesForAppAsync(string appIdentity, CancellationToken cancellationToken);
    /// <summary>
    /// Removes the requested rules by name.
    /// </summary>
    Task<FirewallRuleRemovalResult> RemoveRulesByNameAsync(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken);
    /// <summary>
    /// Disables enabled rules not owned by GarvaTor, skipping those bound to an identity in
    /// allowedAppIdentities or named in allowedRuleNames. The returned names can be passed to
    /// SetRulesEnabledByNameAsync to turn exactly those rules back on.
    /// </summary>
    Task<(bool Success, string Message, IReadOnlyList<string> DisabledRuleNames)> DisableEnabledNonGarvaTorRulesAsync(
        IReadOnlyCollection<string> allowedAppIdentities,
        IReadOnlyCollection<string> allowedRuleNames,
        CancellationToken cancellationToken);
    /// <summary>
    /// Enables or disables firewall rules by rule/display name.
    /// </summary>
    Task<(bool Success, string Message, int UpdatedCount)> SetRulesEnabledByNameAsync(IReadOnlyCollection<string> ruleNames, bool enabled, CancellationToken cancellationToken);
    /// <summary>
    /// Reads the known application bindings for rules by name.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> QueryRuleAppIdentitiesByNameAsync(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken);
    /// <summary>
    /// Reads firewall rules matching any of the given labels.
    /// </summary>
    Task<IReadOnlyList<FirewallRuleInfo>> QueryRulesByLabelAsync(
        IReadOnlyCollection<string> labels,
        CancellationToken cancellationToken);
    /// <summary>
    /// Reads firewall rules bound to an executable identity.
    /// </summary>
    Task<IReadOnlyList<FirewallRuleInfo>> QueryRulesForAppAsync(
        string appIdentity,
        CancellationToken cancellationToken);
    /// <summary>
    /// Like QueryRulesForAppAsync, but reports success and an error text, so a failed read is not
    /// mistaken for an app with no rules.
    /// </summary>
    Task<(bool Success, IReadOnlyList<FirewallRuleInfo> Rules, string Error)> TryQueryRulesForAppAsync(
        string appIdentity,
        CancellationToken cancellationToken);
    /// <summary>
    /// Reads firewall rules whose names are in ruleNames.
    /// </summary>
    Task<IReadOnlyList<FirewallRuleInfo>> QueryRulesByNameAsync(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken);
    /// <summary>
    /// Exact-name variant of QueryRulesByNameAsync that returns a result object instead of a bare
    /// list.
    /// </summary>
    Task<FirewallExactRuleQueryResult> QueryRulesByExactNameAsync(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken);
    /// <summary>
    /// Closes active TCP connections matching the rule.
    /// </summary>
    Task<(bool Success, string Message, int ClosedCount)> CloseMatchingTcpConnectionsAsync(
        FirewallRuleInfo rule,
        CancellationToken cancellationToken);
    /// <summary>
    /// Removes GarvaTor rules, optionally preserving blocklist rules.
    /// </summary>
    Task<(bool Success, string Message, int RemovedCount)> ResetAllRulesAsync(CancellationToken cancellationToken, bool preserveBlocklistRules = false);
    /// <summary>
    /// Resets the firewall policy to Windows defaults.
    /// </summary>
    Task<(bool Success, string Message)> ResetToWindowsDefaultsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Reads rule names owned by GarvaTor.
    /// </summary>
    Task<IReadOnlyList<string>> QueryOurRuleNamesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Reads rules owned by GarvaTor.
    /// </summary>
    Task<IReadOnlyList<FirewallRuleInfo>> QueryOurRulesAsync(CancellationToken cancellationToken, bool includeBlocklists = false);
    /// <summary>
    /// Reads the current firewall state.
    /// </summary>
    Task<FirewallStateSnapshot> GetStateAsync(CancellationToken cancellationToken, bool includeOurRules = true);
}
