/*
 * Removes Windows Firewall rules by exact name through the dynamic COM policy object, and reports
 * which removals took effect. Requested names are normalized first. One pass over the rules finds
 * which names exist, each of those is removed, and a second pass over a newly created policy
 * decides the result. Requested names that were never found are returned in the fourth element and
 * do not count against success. Cancellation propagates to the caller; any other exception becomes
 * a failure that lists every requested name as remaining.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Microsoft.CSharp.RuntimeBinder;
namespace GarvaTor.Firewall;

[SupportedOSPlatform("windows")]
public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    private static (bool Success, string Message, IReadOnlyList<string> RemovedRules, IReadOnlyList<string> InvalidRuleNames, IReadOnlyList<string> RemainingRules) RemoveExactRulesByCom(
        IReadOnlyCollection<string> exactRuleNames,
        CancellationToken cancellationToken)
    {
        // Blank names are dropped, the rest are trimmed and deduplicated ignoring case, keeping
        // the first occurrence; for example [" A ", "a", ""] becomes ["A"].
        var requestedRules = exactRuleNames
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Select(static x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Nothing left after normalization counts as success with nothing to do.
        if (requestedRules.Count == 0)
        {
            return (true, "No rules requested.", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        }

        dynamic? policy = null;

        try
        {
            policy = CreatePolicy();
            if (!TryGetRulesCollection((object)policy, out var rules, out var rulesError))
            {
                // Without the collection nothing can be removed, so every requested name is
                // reported as remaining.
                return (false, rulesError ?? "Firewall rules collection is unavailable.", Array.Empty<string>(), Array.Empty<string>(), requestedRules);
            }
            var targetSet = new HashSet<string>(requestedRules, StringComparer.OrdinalIgnoreCase);
            var existingSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Rule names are trimmed before matching, so a rule stored with surrounding spaces
            // still matches its requested name.
            foreach (var rule in EnumerateRules(policy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = SafeString(GetDynamicProperty(rule, "Name"));
                if (!string.IsNullOrWhiteSpace(name) && targetSet.Contains(name.Trim()))
                {
                    existingSet.Add(name.Trim());
                }
            }

            var missingRules = requestedRules
                .Where(x => !existingSet.Contains(x))
                .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Candidates stay in request order and are removal targets only because they were
            // actually seen.
            var rulesToRemove = requestedRules
                .Where(existingSet.Contains)
                .ToList();

            foreach (var ruleName in rulesToRemove)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    InvokeRemoveRule(rules, ruleName);
                }
                catch
                {
                    // Final verification below decides success/failure; ignore per-rule exceptions.
                }
            }

            // Success is judged from a second, separately created policy rather than from the
            // per-rule calls.
            var verifyPolicy = CreatePolicy();
            var remainingSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var rule in EnumerateRules(verifyPolicy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = SafeString(GetDynamicProperty(rule, "Name"));
                if (!string.IsNullOrWhiteSpace(name) && targetSet.Contains(name.Trim()))
                {
                    remainingSet.Add(name.Trim());
                }
            }


            // For example, requesting A, B and C where A and B exist and only B survives gives
            // removed [A], remaining [B], missing [C] and failure.
            var remainingRules = rulesToRemove
                .Where(remainingSet.Contains)
                .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var removedRules = rulesToRemove
                .Where(x => !remainingSet.Contains(x))
                .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            bool succeeded = remainingRules.Count == 0;
            string output = succeeded
                ? $"Removed {removedRules.Count} rule(s)."
                : $"Removed {removedRules.Count} rule(s), but {remainingRules.Count} rule(s) still remain.";

            return (succeeded, output, removedRules, missingRules, remainingRules);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation is not turned into an ordinary failure result.
            throw;
        }
        catch (Exception ex)
        {
            return (false, ExplainException(ex), Array.Empty<string>(), Array.Empty<string>(), requestedRules);
        }
    }
}
