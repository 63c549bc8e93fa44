/*
 * Looks up the Windows firewall rules tied to one application identity, and removes rules from the
 * firewall policy in bulk. Both query methods call TryQueryRulesForAppCore synchronously and wrap
 * its outcome in a completed Task; they differ only in how failures reach the caller. The reset
 * holds the mutation coordinator for its whole run. It collects distinct rule names from the
 * policy, can skip blocklist rules, and then passes the name set to RemoveRulesByNameAsync.
 */
using GarvaTor.Firewall.Models;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    /// <summary>
    /// Success with no matching rules, cancellation and any exception all produce the same empty
    /// list, so callers that need to tell them apart should use TryQueryRulesForAppAsync.
    /// </summary>
    public Task<IReadOnlyList<FirewallRuleInfo>> QueryRulesForAppAsync(
        string appIdentity,
        CancellationToken cancellationToken)
    {
        try
        {
            var outcome = TryQueryRulesForAppCore(appIdentity, cancellationToken);
            return Task.FromResult(outcome.Success ? outcome.Rules : (IReadOnlyList<FirewallRuleInfo>)Array.Empty<FirewallRuleInfo>());
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((IReadOnlyList<FirewallRuleInfo>)Array.Empty<FirewallRuleInfo>());
        }
        catch (Exception ex)
        {
            LogAdapterDiagnostic(
                level: "WARN",
                message: $"query-app-rules exception identity={appIdentity} message={SanitizeForLog(ExplainException(ex))}");
            return Task.FromResult((IReadOnlyList<FirewallRuleInfo>)Array.Empty<FirewallRuleInfo>());
        }
    }

    public Task<(bool Success, IReadOnlyList<FirewallRuleInfo> Rules, string? Error)> TryQueryRulesForAppAsync(
        string appIdentity,
        CancellationToken cancellationToken)
    {
        try
        {
            return Task.FromResult(TryQueryRulesForAppCore(appIdentity, cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // Unlike QueryRulesForAppAsync, this method lets cancellation propagate instead of
            // reporting it in the tuple.
            throw;
        }
        catch (Exception ex)
        {
            LogAdapterDiagnostic(
                level: "WARN",
                message: $"query-app-rules exception identity={appIdentity} message={SanitizeForLog(ExplainException(ex))}");
            // The error text is passed back unsanitized; only the logged copy goes through
            // SanitizeForLog.
            return Task.FromResult((false, (IReadOnlyList<FirewallRuleInfo>)Array.Empty<FirewallRuleInfo>(), ExplainException(ex)));
        }
    }

    public async Task<(bool Success, string Message, int RemovedCount)> ResetAllRulesAsync(
        CancellationToken cancellationToken,
        bool preserveBlocklistRules = false)
    {
        // Disposed when the method returns, so the coordinator stays held across the await on
        // RemoveRulesByNameAsync below.
        using var mutation = FirewallMutationCoordinator.Enter(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            dynamic policy = CreatePolicy();
            object? rulesObject;
            // Only the success check matters here: it stops with the reported error before any
            // enumeration when the policy has no rules collection.
            if (!TryGetRulesCollection((object)policy, out rulesObject, out string? rulesError))
            {
                throw new InvalidOperationException(rulesError ?? "Firewall rules collection is unavailable.");
            }

            // Names are trimmed and compared case-insensitively, so rules named "Allow" and "allow
            // " collapse into one entry and are handed to removal once.
            var uniqueRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in EnumerateRules(policy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = SafeString(GetDynamicProperty(rule, "Name"));
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                if (preserveBlocklistRules)
                {
                    var displayName = SafeString(GetDynamicProperty(rule, "DisplayName"));
                    var description = SafeString(GetDynamicProperty(rule, "Description"));
                    var isBlocklistRule = IsBlocklistRule(name, displayName);
                    // A rule is kept if its name or display name marks it as a blocklist rule, or
                    // if its description passes the display-name test.
                    if (isBlocklistRule || IsBlocklistDisplayName(description))
                    {
                        continue;
                    }
                }

                uniqueRuleNames.Add(name.Trim());
            }

            if (uniqueRuleNames.Count == 0)
            {
                var message = preserveBlocklistRules
                    ? "Removed 0 non-blocklist rule(s). Block lists left untouched."
                    : "Removed 0 rule(s).";
                return (true, message, 0);
            }

            var result = await RemoveRulesByNameAsync(uniqueRuleNames, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                // On failure the count still reports how many names RemoveRulesByNameAsync removed
                // before stopping.
                return (false, result.Message, result.RemovedRuleNames.Count);
            }

            var successMessage = preserveBlocklistRules
                ? $"Removed {result.RemovedRuleNames.Count} non-blocklist rule(s). Block lists left untouched."
                : $"Removed {result.RemovedRuleNames.Count} rule(s).";
            return (true, successMessage, result.RemovedRuleNames.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is returned as a failed tuple with zero removed, not thrown.
            return (false, "Canceled", 0);
        }
        catch (Exception ex)
        {
            return (false, ExplainException(ex), 0);
        }
    }
}
