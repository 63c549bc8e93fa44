/*
 * Tries to disable each enabled firewall rule that the adapter doesn't own, whose name matches no
 * allowed name or wildcard, and whose resolved app identity isn't allowed, and returns the names
 * it turned off. The mutation coordinator is held for the whole call. Rules are walked through COM
 * first; if that throws, the error text is kept and the same work runs via PowerShell with the
 * same allowed app keys. Cancellation in either path gives a failed "Canceled" result with an
 * empty list instead of an exception.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    public Task<(bool Success, string Message, IReadOnlyList<string> DisabledRuleNames)>
        DisableEnabledNonGarvaTorRulesAsync(
            IReadOnlyCollection<string> allowedAppIdentities,
            IReadOnlyCollection<string> allowedRuleNames,
            CancellationToken cancellationToken)
    {
        // Held until the method returns, including the PowerShell fallback, so no other firewall
        // change can run between reading rules and disabling them.
        using var _ = FirewallMutationCoordinator.Enter(cancellationToken);
        var allowedAppKeys = BuildAllowedAppKeySet(allowedAppIdentities);
        BuildAllowedRuleNameMatchers(allowedRuleNames, out var allowedRuleNamesSet, out var allowedRuleNameWildcards);
        string? comError = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var policy = CreatePolicy();
            // A missing collection throws here, so the catch below records the COM error text and
            // the PowerShell fallback runs.
            if (!TryGetRulesCollection((object)policy, out var rulesObj, out var comEnumerateError))
            {
                throw new InvalidOperationException(
                    comEnumerateError ?? "Firewall rules collection is unavailable.");
            }

            var disabled = new List<string>();
            // Case-insensitive, so a later rule named "CORE" after one named "Core" is skipped,
            // even if its app differs.
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in EnumerateRules(policy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsOurRule(rule)) continue;

                if (!ToBool(GetDynamicProperty(rule, "Enabled"))) continue;

                var name = SafeString(GetDynamicProperty(rule, "Name"));
                if (string.IsNullOrWhiteSpace(name) || !seenNames.Add(name)) continue;

                // A rule is kept if either its name or its app identity is allowed; only rules
                // that fail both checks are disabled.
                if (!IsAllowedRuleName(name, allowedRuleNamesSet, allowedRuleNameWildcards))
                {
                    var appIdentity = ResolveAppIdentity(
                        SafeString(GetDynamicProperty(rule, "ServiceName")),
                        SafeString(GetDynamicProperty(rule, "ApplicationName")));
                    if (!IsAllowedExternalApp(appIdentity, allowedAppKeys))
                    {
                        try
                        {
                            // If this throws, only this rule is skipped: it isn't added to the
                            // list and the loop goes on.
                            SetDynamicProperty(rule, "Enabled", false);
                            disabled.Add(name);
                        }
                        catch
                        {
                            // ignore one-rule failures
                        }
                    }
                }
            }

            // Success is true even when no rules were disabled.
            return Task.FromResult((true,
                $"Disabled {disabled.Count} non-GarvaTor rule(s).",
                (IReadOnlyList<string>)disabled));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled", (IReadOnlyList<string>)Array.Empty<string>()));
        }
        catch (Exception ex)
        {
            // Not returned; any failure other than cancellation falls through to PowerShell.
            comError = ExplainException(ex);
        }

        // COM path failed; fall back to PowerShell.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (ok, msg, disabledRules) = DisableEnabledNonGarvaTorRulesViaPowerShell(
                allowedAppKeys,
                allowedRuleNames ?? Array.Empty<string>(),
                cancellationToken);
            // When PowerShell also fails, the COM error is put in front so the caller sees both
            // causes, and an empty list is returned.
            if (!ok && !string.IsNullOrWhiteSpace(comError))
            {
                return Task.FromResult((false, $"{comError}; {msg}", (IReadOnlyList<string>)Array.Empty<string>()));
            }

            return Task.FromResult((ok, msg, disabledRules));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled", (IReadOnlyList<string>)Array.Empty<string>()));
        }
        catch (Exception ex)
        {
            var powerShellError = ExplainException(ex);
            var combined = string.IsNullOrWhiteSpace(comError)
                ? powerShellError
                : $"{comError}; {powerShellError}";
            return Task.FromResult((false, combined, (IReadOnlyList<string>)Array.Empty<string>()));
        }
    }
}
