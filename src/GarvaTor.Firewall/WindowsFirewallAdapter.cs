/*
 * Changes the Windows Firewall state: it turns the profiles on or off, sets the default outbound
 * action, and turns this program's own rules on or off. Each change method holds the lock from
 * FirewallMutationCoordinator for its whole run. It tries the COM policy object first. If that
 * throws, it runs an equivalent PowerShell script and joins both error texts when both attempts
 * fail. All work runs synchronously, and the result comes back as an already-completed task.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace GarvaTor.Firewall;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    private const string PrimaryRuleGroup = "AppGarvaTor GUI";
    // Keep legacy rule grouping so existing installations remain manageable.
    private const string LegacyRuleGroup = "GarvaTor GUI";

    /// <summary>
    /// dwOutBufLen is in/out: if the buffer is too small, the call fails and writes back the size
    /// it needs, so callers query the size first and then allocate.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        nint pTcpTable,
        ref int dwOutBufLen,
        bool sort,
        int ipVersion,
        TcpTableClass tableClass,
        uint reserved);

    /// <summary>
    /// Writes one TCP row back to the stack; setting a row's state this way is how Windows lets a
    /// caller drop a connection.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint SetTcpEntry(ref MibTcpRow pTcpRow);

    /// <summary>
    /// Returns false on non-Windows systems and when either COM class is missing; any exception
    /// from the lookup also yields false instead of propagating.
    /// </summary>
    public static bool IsSupported()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            return Type.GetTypeFromProgID("HNetCfg.FwPolicy2") != null &&
                   Type.GetTypeFromProgID("HNetCfg.FWRule") != null;
        }
        catch
        {
            return false;
        }
    }

    public Task<(bool Success, string Message)> SetProfilesEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
        // The lock is released only when the method returns, so the PowerShell fallback also runs
        // under it; passing the token lets a canceled wait end early.
        using var mutationLock = FirewallMutationCoordinator.Enter(cancellationToken);
        // Keeps the COM failure text so it can prefix the fallback's error message.
        string? explainError = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            dynamic policy = CreatePolicy();
            foreach (var profile in Profiles())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The COM property is indexed by the numeric profile type that Profiles() yields.
                // Profiles that were already set stay changed if a later one fails, and the script
                // fallback then rewrites all three.
                policy.FirewallEnabled[profile] = enabled;
            }
            return Task.FromResult((true, enabled ? "Firewall profiles enabled" : "Firewall profiles disabled"));
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the COM attempt returns at once, without trying the script.
            return Task.FromResult((false, "Canceled"));
        }
        catch (Exception comEx)
        {
            // Any other COM failure is recorded and falls through to the script path.
            explainError = ExplainException(comEx);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var valueLiteral = enabled ? "$true" : "$false";
            // ErrorActionPreference='Stop' turns any cmdlet error into a terminating failure; the
            // script prints 'OK' only if every step before it succeeded.
            var result = RunPowerShellScript(
                "$ErrorActionPreference='Stop'; " +
                "Set-NetFirewallProfile -Profile Domain,Private,Public -Enabled " + valueLiteral + " -ErrorAction Stop | Out-Null; " +
                "'OK'",
                cancellationToken,
                120000,
                false);
            if (result.Success)
            {
                return Task.FromResult((true, enabled ? "Firewall profiles enabled" : "Firewall profiles disabled"));
            }

            // If both attempts fail, the result reads like "COM error text; script detail"; if no
            // COM text was recorded, only the script detail is shown.
            var message = string.IsNullOrWhiteSpace(explainError)
                ? result.Detail
                : explainError + "; " + result.Detail;
            return Task.FromResult((false, message));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled"));
        }
        catch (Exception ex)
        {
            // Reached when starting or running the script throws, rather than the script reporting
            // a failure.
            var fallbackError = ExplainException(ex);
            var message = string.IsNullOrWhiteSpace(explainError) ? fallbackError : explainError + "; " + fallbackError;
            return Task.FromResult((false, message));
        }
    }

    public Task<(bool Success, string Message)> SetDefaultOutboundAsync(bool block, CancellationToken cancellationToken)
    {
        using var mutationLock = FirewallMutationCoordinator.Enter(cancellationToken);
        string? explainError = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            dynamic policy = CreatePolicy();
            var action = block ? 0 : 1; // NET_FW_ACTION_BLOCK / NET_FW_ACTION_ALLOW
            foreach (var profile in Profiles())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each profile is set separately, so a failure partway through leaves the earlier
                // profiles changed before the script rewrites all three.
                policy.DefaultOutboundAction[profile] = action;
            }
            return Task.FromResult((true, block ? "Default outbound set to Block" : "Default outbound set to Allow"));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled"));
        }
        catch (Exception comEx)
        {
            explainError = ExplainException(comEx);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var actionName = block ? "Block" : "Allow";
            var result = RunPowerShellScript(
                "$ErrorActionPreference='Stop'; " +
                "Set-NetFirewallProfile -Profile Domain,Private,Public -DefaultOutboundAction " + actionName + " -ErrorAction Stop | Out-Null; " +
                "'OK'",
                cancellationToken,
                120000,
                false);
            if (result.Success)
            {
                return Task.FromResult((true, block ? "Default outbound set to Block" : "Default outbound set to Allow"));
            }

            var message = string.IsNullOrWhiteSpace(explainError)
                ? result.Detail
                : explainError + "; " + result.Detail;
            return Task.FromResult((false, message));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled"));
        }
        catch (Exception ex)
        {
            var fallbackError = ExplainException(ex);
            var message = string.IsNullOrWhiteSpace(explainError) ? fallbackError : explainError + "; " + fallbackError;
            return Task.FromResult((false, message));
        }
    }

    /// <summary>
    /// Works on the rules that IsOurRule accepts and skips those whose names IsBlocklistRuleName
    /// matches, so blocklist rules keep their current state.
    /// </summary>
    public Task<(bool Success, string Message)> EnableOurRulesAsync(bool enabled, CancellationToken cancellationToken)
    {
        using var mutationLock = FirewallMutationCoordinator.Enter(cancellationToken);
        string? explainError = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            dynamic policy = CreatePolicy();
            // Turning a missing rules collection into an exception sends control to the PowerShell
            // fallback, with the error text preserved.
            if (!TryGetRulesCollection((object)policy, out var rules, out var error))
            {
                throw new InvalidOperationException(error ?? "Firewall rules collection is unavailable.");
            }

            // Counts only the rules whose Enabled setter did not throw.
            var changed = 0;
            foreach (var rule in EnumerateRules(policy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsOurRule(rule))
                {
                    continue;
                }

                var name = SafeString(GetDynamicProperty(rule, "Name"));
                if (IsBlocklistRuleName(name))
                {
                    continue;
                }

                try
                {
                    // A failure on one rule is swallowed, so the other rules are still processed;
                    // the failed rule is left out of the count.
                    SetDynamicProperty(rule, "Enabled", enabled);
                    changed++;
                }
                catch
                {
                    // Best-effort per rule.
                }
            }

            // Finding no matching rules still counts as success.
            if (changed == 0)
            {
                return Task.FromResult((true, "No GarvaTor rules found to update."));
            }

            return Task.FromResult((true, enabled ? $"Enabled {changed} GarvaTor rule(s)." : $"Disabled {changed} GarvaTor rule(s)."));
        }
        catch (Exception comEx)
        {
            explainError = ExplainException(comEx);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = RunPowerShellScript(
                BuildSetOurRulesEnabledScript(enabled),
                cancellationToken,
                120000,
                false);
            if (!result.Success)
            {
                var message = string.IsNullOrWhiteSpace(explainError)
                    ? result.Detail
                    : explainError + "; " + result.Detail;
                return Task.FromResult((false, message));
            }

            // On success the script's output is read as a JSON array of the names of the changed
            // rules, and its length becomes the reported count. For example, ["A","B"] reports 2.
            var names = ParseJsonStringArray(result.Detail);
            var changedCount = names.Count;
            if (changedCount == 0)
            {
                return Task.FromResult((true, "No GarvaTor rules found to update."));
            }

            return Task.FromResult((true, enabled ? $"Enabled {changedCount} GarvaTor rule(s)." : $"Disabled {changedCount} GarvaTor rule(s)."));
        }
        catch (OperationCanceledException)
        {
            return Task.FromResult((false, "Canceled"));
        }
        catch (Exception ex)
        {
            var fallbackError = ExplainException(ex);
            var message = string.IsNullOrWhiteSpace(explainError) ? fallbackError : explainError + "; " + fallbackError;
            return Task.FromResult((false, message));
        }
    }
}
