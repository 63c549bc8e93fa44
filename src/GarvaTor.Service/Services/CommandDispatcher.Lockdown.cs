using GarvaTor.Contracts.Ipc;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Switches lockdown on or off ("enabled"); the mode is chosen by set_lockdown_mode. Starting
    /// disables outside rules and stopping restores them, so the rule caches are refreshed after.
    /// </summary>
    private async Task<ServiceResponse> HandleSetLockdownEnabledAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryGetBool(args, "enabled", out var enabled))
        {
            return new ServiceResponse(false, "Missing or invalid enabled flag.", "ValidationFailed");
        }

        var result = await _lockdownGuardian.SetEnabledAsync(enabled, cancellationToken);
        if (!result.Ok)
        {
            return new ServiceResponse(false, result.Message, "FirewallUpdateFailed");
        }

        OnFirewallRulesMutated();
        return new ServiceResponse(true, result.Message);
    }

    /// <summary>
    /// Sets the lockdown mode ("mode"): "off" stops lockdown, any other value starts it in red or
    /// green mode (the guardian reads an unknown mode as green).
    /// </summary>
    private async Task<ServiceResponse> HandleSetLockdownModeAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryGetString(args, "mode", out var mode))
        {
            return new ServiceResponse(false, "Missing lockdown mode.", "ValidationFailed");
        }

        var result = await _lockdownGuardian.SetModeAsync(mode, cancellationToken);
        if (!result.Ok)
        {
            return new ServiceResponse(false, result.Message, "FirewallUpdateFailed");
        }

        OnFirewallRulesMutated();
        return new ServiceResponse(true, result.Message);
    }

    /// <summary>
    /// Lets one application ("appIdentity") through lockdown; the rules lockdown disabled for it are
    /// re-enabled at once.
    /// </summary>
    private async Task<ServiceResponse> HandleAllowLockedAppAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryGetString(args, "appIdentity", out var appIdentity))
        {
            return new ServiceResponse(false, "Missing app identity.", "ValidationFailed");
        }

        var result = await _lockdownGuardian.AllowLockedAppAsync(appIdentity, cancellationToken);
        if (!result.Success)
        {
            return new ServiceResponse(false, result.Message, "ValidationFailed");
        }

        OnFirewallRulesMutated();
        return new ServiceResponse(true, result.Message);
    }

    /// <summary>
    /// Lets one outside rule ("ruleName") through lockdown. No rule changes here; the next scan
    /// honours the override.
    /// </summary>
    private ServiceResponse HandleAllowExternalRuleName(Dictionary<string, string> args)
    {
        if (!TryGetString(args, "ruleName", out var ruleName))
        {
            return new ServiceResponse(false, "Missing rule name.", "ValidationFailed");
        }

        var result = _lockdownGuardian.AllowExternalRuleName(ruleName);
        return result.Success
            ? new ServiceResponse(true, result.Message)
            : new ServiceResponse(false, result.Message, "ValidationFailed");
    }

    /// <summary>
    /// Settles the prompt for an outside rule ("ruleName") with "decision" keep, keep_temp or delete
    /// in "profile" (the active profile when absent); "temporaryAllowMinutes" applies to keep_temp.
    /// The guardian judges the decision; its failures answer FirewallUpdateFailed.
    /// </summary>
    private async Task<ServiceResponse> HandleResolveExternalRulePromptAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        if (!TryGetString(args, "ruleName", out var ruleName))
        {
            return new ServiceResponse(false, "Missing rule name.", "ValidationFailed");
        }

        if (!TryGetString(args, "decision", out var decision))
        {
            return new ServiceResponse(false, "Missing decision.", "ValidationFailed");
        }

        TryGetInt(args, "temporaryAllowMinutes", out var temporaryAllowMinutes);
        var result = await _lockdownGuardian.ResolveExternalRulePromptAsync(
            ruleName,
            decision,
            ResolveProfileArg(args),
            temporaryAllowMinutes,
            cancellationToken);
        if (!result.Success)
        {
            return new ServiceResponse(false, result.Message, "FirewallUpdateFailed");
        }

        OnFirewallRulesMutated();
        return new ServiceResponse(true, result.Message);
    }
}
