/*
 * Resets Windows Firewall to its default policy and lists the names of rules this adapter treats
 * as its own. Both methods run synchronously and return completed tasks. The reset holds a
 * mutation lease throughout. It first tries the firewall COM policy object in-process, then falls
 * back to a PowerShell script that retries COM and finally runs netsh advfirewall reset, joining
 * any earlier failure text onto the fallback's message. The rule-name query delegates to a
 * PowerShell helper and logs the count and elapsed time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    /// <summary>
    /// Never throws. Every outcome, including cancellation, is reported as a (Success, Message) pair.
    /// </summary>
    public Task<(bool Success, string Message)> ResetToWindowsDefaultsAsync(CancellationToken cancellationToken)
    {
        // The lease is disposed only when the method returns, so both the in-process COM attempt
        // and the script fallback run while it is held.
        using var mutationLease = FirewallMutationCoordinator.Enter(cancellationToken);
        string? comAttemptFailureMessage = null;
        try
        {
            // Explicit teardown / disable flow: prefer same COM surface as Windows uses.
            cancellationToken.ThrowIfCancellationRequested();
            dynamic policy = CreatePolicy();
            try
            {
                policy.RestoreLocalFirewallDefaults();
                return Task.FromResult((true, "Windows Firewall default policy restored."));
            }
            catch (Exception ex)
            {
                // A failing COM call is recorded rather than returned, so control drops through to
                // the script fallback.
                comAttemptFailureMessage = ExplainException(ex);
            }
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled"));
        }
        catch (Exception ex)
        {
            comAttemptFailureMessage = ExplainException(ex);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // When COM succeeds, the script exits with 0 early. Its empty catch swallows a COM
            // failure so that netsh reset runs instead, and a nonzero netsh exit code is raised as
            // an error.
            const string resetScript = """
$ErrorActionPreference = 'Stop'
try {
    (New-Object -ComObject HNetCfg.FwPolicy2).RestoreLocalFirewallDefaults()
    Write-Output 'Windows Firewall default policy restored.'
    exit 0
} catch {
}
& netsh advfirewall reset | Out-Null
if ($LASTEXITCODE -ne 0) {
    throw "netsh advfirewall reset failed with exit code $LASTEXITCODE."
}
Write-Output 'Windows Firewall default policy restored.'
""";

            var fallback = RunPowerShellScript(
                resetScript,
                cancellationToken,
                timeoutMs: 180_000);

            if (fallback.Ok)
                return Task.FromResult((true, fallback.Message));

            // For example, COM error text "X" and script message "Y" produce "X; Y".
            var combined = string.IsNullOrWhiteSpace(comAttemptFailureMessage)
                ? fallback.Message
                : comAttemptFailureMessage + "; " + fallback.Message;
            return Task.FromResult((false, combined));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled"));
        }
        catch (Exception ex)
        {
            var detail = string.IsNullOrWhiteSpace(comAttemptFailureMessage)
                ? ExplainException(ex)
                : comAttemptFailureMessage + "; " + ExplainException(ex);
            return Task.FromResult((false, detail));
        }
    }

    public Task<IReadOnlyList<string>> QueryOurRuleNamesAsync(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var queryStarted = Stopwatch.StartNew();
            var ruleNames = QueryOurRuleNamesViaPowerShell(cancellationToken);
            queryStarted.Stop();
            LogAdapterDiagnostic("DEBUG", $"query-our-rule-names finish count={ruleNames.Count} elapsedMs={queryStarted.ElapsedMilliseconds}");
            return Task.FromResult(ruleNames);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and errors both yield an empty list, the same result callers see when
            // no matching rules exist.
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        }
        catch (Exception ex)
        {
            LogAdapterDiagnostic("WARN", $"query-our-rule-names exception message={SanitizeForLog(ExplainException(ex))}");
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        }
    }
}
