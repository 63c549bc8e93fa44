/*
 * Maps requested firewall rule names to an app identity resolved from each rule's service and
 * application names, reading a late-bound policy object first and falling back to a PowerShell
 * query. Requested names are trimmed, blanks are dropped, and matching ignores case, as do the
 * result's keys. Cancellation on the direct path returns an empty map, and any other failure there
 * hands off to the fallback, whose failures also return an empty map. All work runs synchronously,
 * and the returned task is already completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    public Task<IReadOnlyDictionary<string, string>> QueryRuleAppIdentitiesByNameAsync(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken)
    {
        // Null or empty input returns an empty case-insensitive map without touching the firewall.
        if (ruleNames == null || ruleNames.Count == 0)
        {
            return Task.FromResult<IReadOnlyDictionary<string, string>>(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Deduplicates ignoring case, so " Allow " and "allow" count as one requested name.
            HashSet<string> requested = new HashSet<string>(
                ruleNames.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // Covers input made only of blank names, such as an empty string and a run of spaces.
            if (requested.Count == 0)
            {
                return Task.FromResult<IReadOnlyDictionary<string, string>>(
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            }

            dynamic policy = CreatePolicy();
            dynamic? rulesCollection;
            string? err;
            if (!TryGetRulesCollection(policy, out rulesCollection, out err))
            {
                throw new InvalidOperationException(err ?? "Firewall rules collection is unavailable.");
            }

            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // If two matching rules share a name, the later one with an identity overwrites the
            // earlier value.
            foreach (dynamic rule in (System.Collections.IEnumerable)EnumerateRules(policy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var ruleName = SafeString(GetDynamicProperty(rule, "Name"));
                if (!requested.Contains(ruleName))
                {
                    continue;
                }

                var serviceName = SafeString(GetDynamicProperty(rule, "ServiceName"));
                var appName = SafeString(GetDynamicProperty(rule, "ApplicationName"));
                var appIdentity = ResolveAppIdentity(serviceName, appName);
                // Rules without a resolvable identity are skipped, so the result can hold fewer
                // keys than were requested.
                if (string.IsNullOrWhiteSpace(appIdentity))
                {
                    continue;
                }

                result[ruleName] = appIdentity.Trim();
                // Stops scanning once every requested name has an entry, so with two names
                // requested the loop ends at the second distinct match.
                if (result.Count >= requested.Count)
                {
                    break;
                }
            }

            return Task.FromResult<IReadOnlyDictionary<string, string>>(result);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns an empty map here and does not try the fallback.
            return Task.FromResult<IReadOnlyDictionary<string, string>>(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
        }

        // Fallback: query the rules via PowerShell when the direct path fails.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The fallback receives the original, untrimmed ruleNames rather than the filtered
            // set.
            return Task.FromResult<IReadOnlyDictionary<string, string>>(QueryRuleAppIdentitiesByNameViaPowerShell(ruleNames, cancellationToken));
        }
        catch
        {
            return Task.FromResult<IReadOnlyDictionary<string, string>>(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }
    }
}
