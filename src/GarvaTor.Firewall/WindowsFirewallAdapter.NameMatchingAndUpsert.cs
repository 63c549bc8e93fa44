/*
 * Sorts configured rule names into exact names and wildcard patterns, tests firewall rule names
 * against them without regard to case, and maps protocol numbers to text. It also reads a firewall
 * policy's Rules collection by trying three access routes in turn, and creates, replaces or
 * removes rules by exact name through netsh. Upserting deletes any rule with the same name before
 * adding, so one name never ends up on two rules. Removal uses the COM policy only to collect the
 * names of rules that pass IsOurRule and IdentityMatches, then deletes those names with netsh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;

namespace GarvaTor.Firewall
{
    public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
    {
        /// <summary>
        /// Both outputs are always non-null, and both are empty when the input is null or empty. An
        /// entry containing '*' or '?' anywhere becomes a pattern. For example, "  App* " becomes
        /// the pattern "App*", "Core" becomes an exact name, and a blank entry is dropped.
        /// </summary>
        private static void BuildAllowedRuleNameMatchers(
            IReadOnlyCollection<string> ruleNames,
            out HashSet<string> exactNames,
            out List<string> wildcardPatterns)
        {
            // The exact set ignores case, so "Core" and "CORE" are stored once, while the pattern
            // list keeps duplicates.
            exactNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            wildcardPatterns = new List<string>();

            if (ruleNames == null || ruleNames.Count == 0)
            {
                return;
            }

            foreach (string raw in ruleNames)
            {
                // Null entries are turned into empty strings, so they are skipped along with blank
                // ones.
                string trimmed = (raw ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                if (trimmed.Contains('*') || trimmed.Contains('?'))
                {
                    wildcardPatterns.Add(trimmed);
                }
                else
                {
                    exactNames.Add(trimmed);
                }
            }
        }

        /// <summary>
        /// The name is trimmed and checked first against the exact set with one hash lookup. The
        /// patterns are then tried in order until the first match. A blank name never matches
        /// anything.
        /// </summary>
        private static bool IsAllowedRuleName(
            string ruleName,
            HashSet<string> exactNames,
            IReadOnlyList<string> wildcardPatterns)
        {
            if (string.IsNullOrWhiteSpace(ruleName))
            {
                return false;
            }

            string normalized = ruleName.Trim();
            if (exactNames.Count > 0 && exactNames.Contains(normalized))
            {
                return true;
            }

            if (wildcardPatterns.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < wildcardPatterns.Count; i++)
            {
                if (WildcardRuleNameMatch(normalized, wildcardPatterns[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool WildcardRuleNameMatch(string ruleName, string pattern)
        {
            if (string.IsNullOrWhiteSpace(ruleName) || string.IsNullOrWhiteSpace(pattern))
            {
                return false;
            }

            // Regex.Escape turns '*' into "\*" and '?' into "\?", which are then replaced with
            // ".*" and "."; every other regex metacharacter stays literal. The anchors make the
            // whole name match. For example, "Gar?a*" becomes "^Gar.a.*$", which matches "garvator
            // out".
            string regexPattern = "^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(ruleName.Trim(), regexPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Any protocol number other than 6, 17 or 1, including 0, is reported as "All".
        /// </summary>
        private static string ToProtocolText(int protocol)
        {
            return protocol switch
            {
                6 => "TCP",
                17 => "UDP",
                1 => "ICMP",
                _ => "All"
            };
        }

        /// <summary>
        /// Returns the first non-null result from GetDynamicProperty, then dynamic binding, then
        /// InvokeMember. Exceptions from earlier attempts are gathered through AppendError, so
        /// error can be non-null even when the method returns true.
        /// </summary>
        private static bool TryGetRulesCollection(object policy, out object rulesObject, out string error)
        {
            rulesObject = null;
            error = null;

            try
            {
                object rulesProp = GetDynamicProperty(policy, "Rules");
                if (rulesProp != null)
                {
                    rulesObject = rulesProp;
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ExplainException(ex);
            }

            try
            {
                dynamic dynamicPolicy = policy;
                object rulesViaDynamic = dynamicPolicy.Rules;
                if (rulesViaDynamic != null)
                {
                    rulesObject = rulesViaDynamic;
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = AppendError(error, ExplainException(ex));
            }

            try
            {
                // A reflection GetProperty call with no arguments, used as the last route when the
                // first two gave null or threw.
                object rulesViaInvoke = policy.GetType().InvokeMember(
                    "Rules",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.OptionalParamBinding,
                    null,
                    policy,
                    Array.Empty<object>(),
                    CultureInfo.InvariantCulture);

                if (rulesViaInvoke != null)
                {
                    rulesObject = rulesViaInvoke;
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = AppendError(error, ExplainException(ex));
            }

            error = AppendError(error, "Firewall rules collection is unavailable.");
            return false;
        }

        /// <summary>
        /// The netsh arguments are built before anything is removed, so an invalid request leaves
        /// any existing rule untouched. RuleName is null on every failure.
        /// </summary>
        private static (bool Success, string Message, string? RuleName) UpsertRuleViaNetsh(
            string ruleName,
            string displayName,
            ParsedRuleRequest request,
            CancellationToken cancellationToken)
        {
            if (!TryBuildNetshAddRuleArguments(ruleName, request, out List<string> args, out string preError))
            {
                return (false, preError, null);
            }

            // Any existing rule with this exact name is removed first, so the add below never
            // leaves two rules sharing one name. RemainingRules lists rules that are still present
            // after removal; if any remain, the add is skipped.
            var removeResult = RemoveExactRulesByNetsh(new[] { ruleName }, cancellationToken);
            if (removeResult.RemainingRules.Count > 0)
            {
                return (false, removeResult.Message, null);
            }

            // If this add fails after a removal succeeded, the old rule is already gone, and the
            // netsh output is returned as the message.
            var addResult = RunNetshCommand(args, cancellationToken, 45000, false);
            if (!addResult.Ok)
            {
                return (false, addResult.Output, null);
            }

            // RemovedRules lists the rules that were actually removed. A non-empty list means the
            // add replaced an existing rule rather than creating a new one.
            bool replaced = removeResult.RemovedRules.Count > 0;
            return (true, replaced ? $"Updated rule {ruleName}" : $"Created rule {ruleName}", ruleName);
        }

        /// <summary>
        /// TryGetRulesCollection must succeed before rules are enumerated from the policy. A
        /// partial removal returns false but still reports how many rules were removed.
        /// </summary>
        private static (bool Success, string Message, int RemovedCount) RemoveOurRulesForAppViaComAndNetsh(
            ParsedIdentity identity,
            CancellationToken cancellationToken)
        {
            try
            {
                object policy = CreatePolicy();
                if (!TryGetRulesCollection(policy, out object rulesObject, out string rulesError))
                {
                    return (false, rulesError ?? "Firewall rules collection is unavailable.", 0);
                }

                // Several matching rules can share one name. The case-insensitive set sends each
                // name to netsh only once, because netsh deletes by name.
                var targetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object item in EnumerateRules((dynamic)policy))
                {
                    // Checking here on every rule stops a long enumeration promptly. The resulting
                    // OperationCanceledException is rethrown below instead of being turned into a
                    // failure result.
                    cancellationToken.ThrowIfCancellationRequested();
                    dynamic rule = item;
                    if (!IsOurRule(rule) || !IdentityMatches(rule, identity))
                    {
                        continue;
                    }

                    object nameObj = GetDynamicProperty(rule, "Name");
                    string ruleName = SafeString(nameObj);
                    if (string.IsNullOrWhiteSpace(ruleName))
                    {
                        continue;
                    }

                    targetNames.Add(ruleName.Trim());
                }

                // Finding no matching rules counts as success, and netsh is never run.
                if (targetNames.Count == 0)
                {
                    return (true, "Removed 0 rule(s).", 0);
                }

                var result = RemoveExactRulesByNetsh(targetNames, cancellationToken);
                int removed = result.RemovedRules.Count;
                if (result.RemainingRules.Count > 0)
                {
                    return (false, $"Removed {removed} rule(s), but {result.RemainingRules.Count} rule(s) still remain.", removed);
                }

                return (true, $"Removed {removed} rule(s).", removed);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (false, ExplainException(ex), 0);
            }
        }
    }
}
