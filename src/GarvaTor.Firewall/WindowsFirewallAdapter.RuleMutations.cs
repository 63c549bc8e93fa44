/*
 * Applies changes to Windows Firewall state: it toggles inbound listen notifications, creates or
 * updates rules, and removes rules either for an app identity or by exact name. Each public method
 * first enters FirewallMutationCoordinator.Enter with the caller's token and holds that scope
 * until it returns. Inside that scope, failures and most cancellations are turned into a result
 * carrying a Success flag and a message rather than thrown. The work runs synchronously, so every
 * Task is already completed when handed back. Rule changes go through the shared parsing helpers
 * and then a netsh-based upsert or a staged removal helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GarvaTor.Firewall.Models;
using Microsoft.Win32;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    /// <summary>
    /// Two attempts run in order: a PowerShell script first, then the policy object from
    /// CreatePolicy. The policy attempt runs only when the script fails or throws something other
    /// than cancellation.
    /// </summary>
    public Task<(bool Success, string Message)> SetInboundNotificationsAsync(bool enabled, CancellationToken cancellationToken)
    {
        // Enter is called outside the try blocks, so anything it throws, cancellation included,
        // reaches the caller instead of becoming a (false, message) result.
        using var _ = FirewallMutationCoordinator.Enter(cancellationToken);
        // Keeps the PowerShell failure text so that, if the policy attempt also fails, both
        // reasons can be reported together.
        string? lastFailure = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var switchValue = enabled ? "True" : "False";
            // With ErrorActionPreference set to Stop, a failing Set-NetFirewallProfile ends the
            // script before 'OK' is written, so a partial run is not mistaken for success.
            var script = "$ErrorActionPreference='Stop'; " +
                         $"Set-NetFirewallProfile -Profile Domain,Private,Public -NotifyOnListen {switchValue}; " +
                         "'OK'";
            var powerShell = RunPowerShellScript(script, cancellationToken, 120000, false);
            if (powerShell.Success)
            {
                return Task.FromResult((true, enabled ? "Inbound notifications enabled." : "Inbound notifications disabled."));
            }

            // A script failure is not returned here; it is kept in lastFailure and control falls
            // through to the policy attempt.
            lastFailure = powerShell.Message;
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled"));
        }
        catch (Exception ex)
        {
            // Exceptions from the script attempt are treated like a failed script: the reason is
            // kept and the policy attempt still runs.
            lastFailure = ExplainException(ex);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Success here means that every profile yielded by Profiles() was assigned without an
            // exception being thrown.
            var policy = CreatePolicy();
            foreach (var profile in Profiles())
            {
                // Cancellation is checked before each profile, so a cancel partway through returns
                // "Canceled" and leaves the profiles already set in their changed state.
                cancellationToken.ThrowIfCancellationRequested();
                policy.NotifyOnListen[profile] = enabled;
            }

            return Task.FromResult((true, enabled ? "Inbound notifications enabled." : "Inbound notifications disabled."));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled"));
        }
        catch (Exception ex)
        {
            var comReason = ExplainException(ex);
            // For example, a script failure "A" and a policy failure "B" give the message "Inbound
            // notification toggle unavailable (A; B).".
            var detail = string.IsNullOrWhiteSpace(lastFailure)
                ? comReason
                : $"{lastFailure}; {comReason}";

            return Task.FromResult((false, $"Inbound notification toggle unavailable ({detail})."));
        }
    }

    public Task<(bool Success, string Message, string? RuleName)> UpsertAppRuleAsync(
        FirewallRuleRequest request,
        CancellationToken cancellationToken)
    {
        using var _ = FirewallMutationCoordinator.Enter(cancellationToken);
        // The stopwatch and rule name are declared outside the try so the catch can log them. If
        // the failure comes before they are set, the log shows "<unknown>" and 0 ms.
        Stopwatch? sw = null;
        string? ruleName = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryParseRuleRequest(request, out var parsed, out var parseError))
            {
                return Task.FromResult((false, parseError ?? "Invalid rule request.", (string?)null));
            }

            // The rule name is derived from the parsed request, so the same request maps to the
            // same name and the upsert updates that rule instead of adding a new one.
            ruleName = BuildRuleName(parsed);
            // The app rule uses its generated rule name as its display name as well.
            var displayName = ruleName!;

            sw = System.Diagnostics.Stopwatch.StartNew();
            LogAdapterDiagnostic(
                "DEBUG",
                $"upsert start rule={ruleName} identity={DescribeIdentity(parsed.Identity)} action={parsed.Action} direction={parsed.Direction} protocol={parsed.Protocol} profile={NormalizeProfileToken(parsed.ProfileToken)} localScope={parsed.LocalScopeNormalized} remoteScope={parsed.RemoteScopeNormalized} localPorts={parsed.LocalPortsNormalized} remotePorts={parsed.RemotePortsNormalized}");
            var result = UpsertRuleViaNetsh(ruleName, displayName, parsed, cancellationToken);
            sw.Stop();
            LogAdapterDiagnostic(
                result.Success ? "INFO" : "WARN",
                $"upsert finish rule={ruleName} success={result.Success} elapsedMs={sw.ElapsedMilliseconds} message={SanitizeForLog(result.Message)}");
            return Task.FromResult((result.Success, result.Message, result.RuleName));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled", (string?)null));
        }
        catch (Exception ex)
        {
            var reason = ExplainException(ex);
            // The pattern match skips a stopwatch that is null or already stopped, so the elapsed
            // time logged is the time up to the failure.
            if (sw is { IsRunning: true })
            {
                sw.Stop();
            }

            LogAdapterDiagnostic(
                "ERROR",
                $"upsert exception rule={ruleName ?? "<unknown>"} elapsedMs={sw?.ElapsedMilliseconds ?? 0} message={SanitizeForLog(reason)}");
            return Task.FromResult((false, reason, (string?)null));
        }
    }

    /// <summary>
    /// This variant takes its name from the caller and writes no diagnostics. Because its only
    /// catch is for Exception, a cancellation is reported through ExplainException rather than as
    /// "Canceled".
    /// </summary>
    public Task<(bool Success, string Message, string? RuleName)> UpsertNamedRuleAsync(
        string ruleName,
        string displayName,
        FirewallRuleRequest request,
        CancellationToken cancellationToken)
    {
        using var _ = FirewallMutationCoordinator.Enter(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null name becomes empty and is then rejected, so the rule backend is never called
            // without a name.
            var normalizedRuleName = (ruleName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedRuleName))
            {
                return Task.FromResult((false, "Rule name is required.", (string?)null));
            }

            if (!TryParseRuleRequest(request, out var parsed, out var parseError))
            {
                return Task.FromResult((false, parseError ?? "Invalid rule request.", (string?)null));
            }

            // A blank display name falls back to one built from the action and direction, for
            // example "GarvaTor Allow Inbound".
            var resolvedDisplayName = string.IsNullOrWhiteSpace(displayName)
                ? $"GarvaTor {parsed.Action} {parsed.Direction}"
                : displayName.Trim();

            var result = UpsertRuleViaNetsh(normalizedRuleName, resolvedDisplayName, parsed, cancellationToken);
            return Task.FromResult((result.Success, result.Message, result.RuleName));
        }
        catch (Exception ex)
        {
            var reason = ExplainException(ex);
            return Task.FromResult((false, reason, (string?)null));
        }
    }

    /// <summary>
    /// Removes the rules this adapter owns for one app identity and returns the removed count from
    /// the removal helper unchanged.
    /// </summary>
    public Task<(bool Success, string Message, int RemovedCount)> RemoveOurRulesForAppAsync(
        string appIdentity,
        CancellationToken cancellationToken)
    {
        using var _ = FirewallMutationCoordinator.Enter(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An identity that fails to parse returns a count of 0 without touching the firewall.
            if (!TryParseIdentity(appIdentity, out var parsedIdentity, out var error))
            {
                return Task.FromResult((false, error ?? "Invalid app identity.", 0));
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            LogAdapterDiagnostic("DEBUG", $"remove-app start identity={DescribeIdentity(parsedIdentity!)}");
            var result = RemoveOurRulesForAppViaComAndNetsh(parsedIdentity!, cancellationToken);
            sw.Stop();
            LogAdapterDiagnostic(
                result.Success ? "INFO" : "WARN",
                $"remove-app finish identity={DescribeIdentity(parsedIdentity!)} success={result.Success} removed={result.RemovedCount} elapsedMs={sw.ElapsedMilliseconds} message={SanitizeForLog(result.Message)}");
            return Task.FromResult(result);
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled", 0));
        }
        catch (Exception ex)
        {
            var reason = ExplainException(ex);
            // The raw appIdentity string is logged because the exception may have come before or
            // during parsing.
            LogAdapterDiagnostic("ERROR", $"remove-app exception identity={appIdentity} message={SanitizeForLog(reason)}");
            return Task.FromResult((false, reason, 0));
        }
    }

    public Task<FirewallRuleRemovalResult> RemoveRulesByNameAsync(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken)
    {
        using var _ = FirewallMutationCoordinator.Enter(cancellationToken);
        // A null or empty list returns success with backend "none" before any trimming. This check
        // happens after the coordinator scope is entered.
        if (ruleNames == null || ruleNames.Count == 0)
        {
            return Task.FromResult(new FirewallRuleRemovalResult(
                true,
                "No rules requested.",
                Array.Empty<string>(),
                Array.Empty<string>(),
                Array.Empty<string>(),
                "none",
                FirewallRuleRemovalFailureKind.None));
        }

        // Blank names are dropped, the rest are trimmed, and duplicates are removed ignoring case,
        // keeping the first one seen. For example, [" A ", "a", ""] becomes ["A"].
        var requestedRuleNames = ruleNames
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Select(static x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A list made only of blank names is treated the same as an empty request.
        if (requestedRuleNames.Count == 0)
        {
            return Task.FromResult(new FirewallRuleRemovalResult(
                true,
                "No rules requested.",
                Array.Empty<string>(),
                Array.Empty<string>(),
                Array.Empty<string>(),
                "none",
                FirewallRuleRemovalFailureKind.None));
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            LogAdapterDiagnostic("DEBUG", $"remove-names start count={requestedRuleNames.Count} names={PreviewRuleNames(requestedRuleNames, 6)}");
            var result = RemoveRulesByNameInStages(requestedRuleNames, cancellationToken);
            // On failure, the stage result's name lists and failure kind are passed through as
            // returned, without sorting.
            if (!result.Success)
            {
                sw.Stop();
                LogAdapterDiagnostic(
                    "WARN",
                    $"remove-names finish success=False requested={requestedRuleNames.Count} removed={result.RemovedRuleNames.Count} missing={result.MissingRuleNames.Count} remaining={result.RemainingRuleNames.Count} backend={result.Backend} failureKind={result.FailureKind} elapsedMs={sw.ElapsedMilliseconds} message={SanitizeForLog(result.Message)}");
                return Task.FromResult(new FirewallRuleRemovalResult(
                    false,
                    result.Message,
                    result.RemovedRuleNames,
                    result.MissingRuleNames,
                    result.RemainingRuleNames,
                    result.Backend,
                    result.FailureKind));
            }

            sw.Stop();
            // On success, all three name lists are sorted ignoring case so the result and the log
            // show them in a stable order.
            var removedRuleNames = result.RemovedRuleNames
                .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var missingRuleNames = result.MissingRuleNames
                .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var remainingRuleNames = result.RemainingRuleNames
                .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var remainingCount = remainingRuleNames.Count;
            // For example, with 3 removed, 1 missing and 0 remaining, the message is "Removed 3
            // rule(s). 1 requested rule(s) were not found." and success is true.
            var message = remainingCount > 0
                ? $"Removed {removedRuleNames.Count} rule(s), but {remainingCount} requested rule(s) still remain."
                : missingRuleNames.Count > 0
                    ? $"Removed {removedRuleNames.Count} rule(s). {missingRuleNames.Count} requested rule(s) were not found."
                    : $"Removed {removedRuleNames.Count} rule(s).";
            // Names that were already missing do not count as failure; only requested rules that
            // still exist after removal do.
            var success = remainingCount == 0;
            LogAdapterDiagnostic(
                success ? "INFO" : "WARN",
                $"remove-names finish success={success} requested={requestedRuleNames.Count} existing={removedRuleNames.Count + remainingCount} removed={removedRuleNames.Count} missingBefore={missingRuleNames.Count} remaining={remainingCount} backend={result.Backend} failureKind={result.FailureKind} elapsedMs={sw.ElapsedMilliseconds} remainingNames={PreviewRuleNames(remainingRuleNames, 6)}");
            return Task.FromResult(new FirewallRuleRemovalResult(
                success,
                message,
                removedRuleNames,
                missingRuleNames,
                remainingRuleNames,
                result.Backend,
                result.FailureKind));
        }
        catch (OperationCanceledException)
        {
            // On cancellation, every requested name is reported as remaining, whatever stage had
            // been reached, with backend "windows-firewall" and kind Canceled.
            return Task.FromResult(new FirewallRuleRemovalResult(
                false,
                "Canceled",
                Array.Empty<string>(),
                Array.Empty<string>(),
                requestedRuleNames,
                "windows-firewall",
                FirewallRuleRemovalFailureKind.Canceled));
        }
        catch (Exception ex)
        {
            var reason = ExplainException(ex);
            LogAdapterDiagnostic("ERROR", $"remove-names exception message={SanitizeForLog(reason)}");
            // Any other exception is reported the same way, with all requested names listed as
            // remaining and the failure kind Unknown.
            return Task.FromResult(new FirewallRuleRemovalResult(
                false,
                reason,
                Array.Empty<string>(),
                Array.Empty<string>(),
                requestedRuleNames,
                "windows-firewall",
                FirewallRuleRemovalFailureKind.Unknown));
        }
    }

}
