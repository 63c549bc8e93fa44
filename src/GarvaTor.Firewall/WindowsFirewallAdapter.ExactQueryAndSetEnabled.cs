/*
 * Looks up firewall rules by exact name through a chain of backends, enables or disables named
 * rules, and closes TCP connections that match a rule. Each method does its work synchronously and
 * returns an already-completed task. The lookup tries COM first. Names COM cannot find are
 * rechecked with netsh and then PowerShell, and if COM fails outright the whole request goes to
 * netsh and then PowerShell. Every branch logs through LogAdapterDiagnostic and reports which
 * backend produced the answer. The lookup rethrows cancellation, while the other two methods turn
 * it into a failed tuple.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using GarvaTor.Firewall.Models;
namespace GarvaTor.Firewall
{
    public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
    {


        /// <summary>
        /// Runs synchronously and wraps the outcome in Task.FromResult. Success is true when some
        /// backend gave a definite answer for every requested name, either found or confirmed
        /// missing. Callers should read MissingRuleNames only after checking Success, because
        /// failure results leave it empty.
        /// </summary>
        public Task<FirewallExactRuleQueryResult> QueryRulesByExactNameAsync(
            IReadOnlyCollection<string> ruleNames,
            CancellationToken cancellationToken)
        {
            var requestedNames = NormalizeExactRuleNames(ruleNames);
            // An empty normalized request succeeds at once without touching any backend, and it
            // still reports "com" as the backend.
            if (requestedNames.Count == 0)
            {
                return Task.FromResult(new FirewallExactRuleQueryResult(
                    Success: true,
                    Rules: Array.Empty<FirewallRuleInfo>(),
                    MissingRuleNames: Array.Empty<string>(),
                    Backend: "com",
                    Message: "No rules requested.",
                    UsedFallback: false));
            }

            // Starts before the try so the exception handler can still report the elapsed time.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Checked inside the try, but the OperationCanceledException handler rethrows it,
                // so cancellation reaches the caller as an exception.
                cancellationToken.ThrowIfCancellationRequested();

                var com = QueryRulesByExactNameViaCom(requestedNames, cancellationToken);
                if (com.Success)
                {
                    // The fast path: COM found every name, so no second backend is consulted.
                    if (com.MissingRuleNames.Count == 0)
                    {
                        stopwatch.Stop();
                        LogAdapterDiagnostic(
                            "INFO",
                            $"Firewall exact query COM success requested={requestedNames.Count} found={com.Rules.Count} missing=0 elapsedMs={stopwatch.ElapsedMilliseconds}");

                        return Task.FromResult(new FirewallExactRuleQueryResult(
                            Success: true,
                            Rules: com.Rules,
                            MissingRuleNames: Array.Empty<string>(),
                            Backend: "com",
                            Message: $"COM exact lookup found {com.Rules.Count} of {requestedNames.Count} rule(s).",
                            UsedFallback: false));
                    }

                    LogAdapterDiagnostic(
                        "INFO",
                        $"Firewall exact query COM missing requested={requestedNames.Count} found={com.Rules.Count} missing={com.MissingRuleNames.Count} fallback=netsh");

                    // Only the names COM missed are sent to netsh, not the whole request, so netsh
                    // works as a verifier of the gaps.
                    var netsh = QueryRulesByExactNameViaNetsh(com.MissingRuleNames, cancellationToken);
                    if (netsh.Success)
                    {
                        stopwatch.Stop();
                        // For example, with 5 requested names COM finds 3 and misses 2. If netsh
                        // then finds 1 and confirms 1 missing, the merged rows are returned with 1
                        // missing name, and Backend is "netsh".
                        var combinedRules = MergeFirewallRuleRows(com.Rules, netsh.Rules);
                        // Backend and UsedFallback name netsh only when netsh actually found
                        // extra rules. When netsh merely confirms the gaps, the answer is credited
                        // to COM.
                        var provider = netsh.Rules.Count > 0 ? "netsh" : "com";
                        var usedFallback = netsh.Rules.Count > 0;

                        LogAdapterDiagnostic(
                            "INFO",
                            $"Firewall exact query COM success requested={requestedNames.Count} found={combinedRules.Count} missing={netsh.MissingRuleNames.Count} elapsedMs={stopwatch.ElapsedMilliseconds} verifiedMissingWith=netsh");

                        return Task.FromResult(new FirewallExactRuleQueryResult(
                            Success: true,
                            Rules: combinedRules,
                            MissingRuleNames: netsh.MissingRuleNames,
                            Backend: provider,
                            Message: $"COM exact lookup found {com.Rules.Count}; netsh exact verification found {netsh.Rules.Count} additional and confirmed {netsh.MissingRuleNames.Count} missing.",
                            UsedFallback: usedFallback));
                    }

                    LogAdapterDiagnostic(
                        "WARN",
                        $"Firewall exact query netsh missing-verification failed requested={com.MissingRuleNames.Count} reason={SanitizeForLog(netsh.Message)} fallback=powershell-exact");

                    // Second verifier for the same gap list, used only when netsh could not give
                    // an answer.
                    var psExact = QueryRulesByExactNameViaPowerShellExact(com.MissingRuleNames, cancellationToken);
                    if (psExact.Success)
                    {
                        stopwatch.Stop();
                        var combinedRules = MergeFirewallRuleRows(com.Rules, psExact.Rules);
                        LogAdapterDiagnostic(
                            "INFO",
                            $"Firewall exact query COM success requested={requestedNames.Count} found={combinedRules.Count} missing={psExact.MissingRuleNames.Count} elapsedMs={stopwatch.ElapsedMilliseconds} verifiedMissingWith=powershell-exact");

                        // Unlike the netsh branch, Backend is always "powershell-exact" here even
                        // when PowerShell found nothing new. Only UsedFallback depends on the
                        // count.
                        return Task.FromResult(new FirewallExactRuleQueryResult(
                            Success: true,
                            Rules: combinedRules,
                            MissingRuleNames: psExact.MissingRuleNames,
                            Backend: "powershell-exact",
                            Message: $"COM exact lookup found {com.Rules.Count}; PowerShell exact verification found {psExact.Rules.Count} additional and confirmed {psExact.MissingRuleNames.Count} missing.",
                            UsedFallback: psExact.Rules.Count > 0));
                    }

                    // Both verifiers failed. The rules COM did find are still returned, but
                    // Success is false and MissingRuleNames is empty, because no backend could
                    // confirm which names are absent.
                    stopwatch.Stop();
                    LogAdapterDiagnostic(
                        "WARN",
                        $"Firewall exact query failed requested={requestedNames.Count} found={com.Rules.Count} elapsedMs={stopwatch.ElapsedMilliseconds} reason={SanitizeForLog(psExact.Message)}");

                    return Task.FromResult(new FirewallExactRuleQueryResult(
                        Success: false,
                        Rules: com.Rules,
                        MissingRuleNames: Array.Empty<string>(),
                        Backend: "failed",
                        Message: $"COM found {com.Rules.Count}, but missing-rule verification failed. netsh={netsh.Message}; powershell={psExact.Message}",
                        UsedFallback: false));
                }

                LogAdapterDiagnostic(
                    "WARN",
                    $"Firewall exact query COM fallback requested={requestedNames.Count} reason={SanitizeForLog(com.Message)} fallback=netsh");

                // COM itself failed, so netsh receives the full request rather than a gap list.
                var fallback = QueryRulesByExactNameViaNetsh(requestedNames, cancellationToken);
                if (fallback.Success)
                {
                    stopwatch.Stop();
                    LogAdapterDiagnostic(
                        "INFO",
                        $"Firewall exact query netsh success requested={requestedNames.Count} found={fallback.Rules.Count} missing={fallback.MissingRuleNames.Count} elapsedMs={stopwatch.ElapsedMilliseconds}");

                    return Task.FromResult(new FirewallExactRuleQueryResult(
                        Success: true,
                        Rules: fallback.Rules,
                        MissingRuleNames: fallback.MissingRuleNames,
                        Backend: "netsh",
                        Message: fallback.Message,
                        UsedFallback: true));
                }

                LogAdapterDiagnostic(
                    "WARN",
                    $"Firewall exact query netsh failed requested={requestedNames.Count} reason={SanitizeForLog(fallback.Message)} fallback=powershell-exact");

                var ps = QueryRulesByExactNameViaPowerShellExact(requestedNames, cancellationToken);
                // Stopped before the branch so that both the success log and the failure log
                // report the total time across all three attempts.
                stopwatch.Stop();

                if (ps.Success)
                {
                    LogAdapterDiagnostic(
                        "INFO",
                        $"Firewall exact query powershell-exact success requested={requestedNames.Count} found={ps.Rules.Count} missing={ps.MissingRuleNames.Count} elapsedMs={stopwatch.ElapsedMilliseconds}");

                    return Task.FromResult(new FirewallExactRuleQueryResult(
                        Success: true,
                        Rules: ps.Rules,
                        MissingRuleNames: ps.MissingRuleNames,
                        Backend: "powershell-exact",
                        Message: ps.Message,
                        UsedFallback: true));
                }

                LogAdapterDiagnostic(
                    "WARN",
                    $"Firewall exact query failed requested={requestedNames.Count} elapsedMs={stopwatch.ElapsedMilliseconds} comReason={SanitizeForLog(com.Message)} netshReason={SanitizeForLog(fallback.Message)} psReason={SanitizeForLog(ps.Message)}");

                // Every backend failed. The message joins all three reasons so the caller sees why
                // each one was rejected.
                return Task.FromResult(new FirewallExactRuleQueryResult(
                    Success: false,
                    Rules: Array.Empty<FirewallRuleInfo>(),
                    MissingRuleNames: Array.Empty<string>(),
                    Backend: "failed",
                    Message: $"COM failed: {com.Message}; netsh failed: {fallback.Message}; PowerShell exact failed: {ps.Message}",
                    UsedFallback: false));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception from a backend or helper becomes a failed result with the
                // explained reason instead of propagating.
                stopwatch.Stop();
                var reason = ExplainException(ex);
                LogAdapterDiagnostic(
                    "ERROR",
                    $"Firewall exact query exception requested={requestedNames.Count} elapsedMs={stopwatch.ElapsedMilliseconds} message={SanitizeForLog(reason)}");

                return Task.FromResult(new FirewallExactRuleQueryResult(
                    Success: false,
                    Rules: Array.Empty<FirewallRuleInfo>(),
                    MissingRuleNames: Array.Empty<string>(),
                    Backend: "failed",
                    Message: reason,
                    UsedFallback: false));
            }
        }


        /// <summary>
        /// Checks cancellation and then delegates to CloseMatchingTcpConnectionsCore. Cancellation
        /// and other exceptions come back as (false, reason, 0) rather than being thrown.
        /// </summary>
        public  Task<(bool Success, string Message, int ClosedCount)> CloseMatchingTcpConnectionsAsync(
            FirewallRuleInfo rule,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The core call runs to completion on the calling thread before the task is
                // created.
                return Task.FromResult(CloseMatchingTcpConnectionsCore(rule, cancellationToken));
            }
            catch (OperationCanceledException)
            {
                return Task.FromResult((false, "Canceled", 0));
            }
            catch (Exception ex)
            {
                return Task.FromResult((false, ExplainException(ex), 0));
            }
        }

        /// <summary>
        /// Deduplicates the names, switches them all to the requested state with netsh in one call,
        /// and reports the count netsh updated.
        /// </summary>
        public Task<(bool Success, string Message, int UpdatedCount)> SetRulesEnabledByNameAsync(IReadOnlyCollection<string> ruleNames, bool enabled, CancellationToken cancellationToken)
        {
            // Entered before any validation, so even an empty request passes through the
            // coordinator. The guard is disposed when the method returns, which keeps it held
            // across the whole netsh call. Because this line sits outside the try, anything Enter
            // throws reaches the caller instead of becoming a tuple.
            using var _ = FirewallMutationCoordinator.Enter(cancellationToken);
            if (ruleNames == null || ruleNames.Count == 0)
            {
                return Task.FromResult((true, "No rules requested.", 0));
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Drops null and whitespace entries and merges names that differ only by case. For
                // example, ["Rule1", "rule1", " "] becomes one name.
                var requested = new HashSet<string>(
                    ruleNames.Where(x => !string.IsNullOrWhiteSpace(x)),
                    StringComparer.OrdinalIgnoreCase);

                // Covers a collection made only of blank names, which passed the first emptiness
                // check.
                if (requested.Count == 0)
                {
                    return Task.FromResult((true, "No rules requested.", 0));
                }

                var stopwatch = Stopwatch.StartNew();
                LogAdapterDiagnostic("DEBUG", $"set-enabled start enabled={enabled} count={requested.Count} names={PreviewRuleNames(requested, 6)}");

                // Only netsh is used here, and there is no COM or PowerShell fallback as the
                // lookup has.
                var result = SetRulesEnabledByNameViaNetsh(requested, enabled, cancellationToken);
                stopwatch.Stop();
                // The log level follows the netsh outcome, so a failed update is logged at
                // WARN while the tuple still comes back without throwing.
                LogAdapterDiagnostic(
                    result.Success ? "INFO" : "WARN",
                    $"set-enabled finish enabled={enabled} success={result.Success} updated={result.UpdatedCount} count={requested.Count} elapsedMs={stopwatch.ElapsedMilliseconds} message={SanitizeForLog(result.Message)}");

                return Task.FromResult(result);
            }
            catch (OperationCanceledException)
            {
                // Unlike the lookup, cancellation here is reported as a failed tuple with zero
                // updates rather than rethrown.
                return Task.FromResult((false, "Canceled", 0));
            }
            catch (Exception ex)
            {
                var reason = ExplainException(ex);
                LogAdapterDiagnostic(
                    "ERROR",
                    $"set-enabled exception enabled={enabled} message={SanitizeForLog(reason)}");
                return Task.FromResult((false, reason, 0));
            }
        }
}
}
