namespace GarvaTor.Service.Services;

public sealed partial class ContentFilterManager
{
    /// <summary>
    /// The startup delay matches DropManager's, so optional firewall work waits for the same
    /// window after a service start.
    /// </summary>
    private static readonly TimeSpan StartupDeferredWorkDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan EnabledEnsureInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan EnsureInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ActiveRecoveryRetryInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan NetworkChangeDebounceInterval = TimeSpan.FromSeconds(10);

    private ContentFilterConfigState CaptureCurrentConfigState()
    {
        return new ContentFilterConfigState(
            _runtimeState.ContentFilterEnabled,
            _runtimeState.ContentFilterMonitorEnabled,
            _runtimeState.ContentFilterDnsHistoryEnabled,
            _runtimeState.ContentFilterCustomDomainsEnabled,
            _runtimeState.ContentFilterDnsLockdownEnabled,
            _runtimeState.ContentFilterCategories,
            _runtimeState.ContentFilterCustomDomains,
            _runtimeState.ContentFilterExcludedDomains,
            NormalizeSecureUpstreamProvider(_runtimeState.ContentFilterSecureUpstreamProvider));
    }

    private ContentFilterTransitionSnapshot CaptureTransitionSnapshot(
        ContentFilterConfigState previous,
        ContentFilterConfigState requested)
    {
        return new ContentFilterTransitionSnapshot(
            previous.Enabled,
            requested.Enabled,
            _unboundManager.IsActive,
            _unboundManager.GetSavedExternalDnsServers().Count,
            _unboundManager.GetCurrentExternalDnsServers().Count);
    }

    /// <summary>
    /// In memory only, so the apply reads the requested settings while the saved file keeps the
    /// previous ones until the commit.
    /// </summary>
    private bool TryStageConfigState(ContentFilterConfigState state, out string error)
    {
        return _runtimeState.TryStageContentFilterConfig(
            state.Enabled,
            state.MonitorEnabled,
            state.DnsHistoryEnabled,
            state.CustomDomainsEnabled,
            state.DnsLockdownEnabled,
            state.Categories,
            state.CustomDomains,
            state.ExcludedDomains,
            state.SecureUpstreamProvider,
            out error);
    }

    /// <summary>
    /// Writes the settings to the state file; nothing changes in memory when the write fails.
    /// </summary>
    private bool TryApplyConfigState(ContentFilterConfigState state, out string error)
    {
        return _runtimeState.TrySetContentFilterConfig(
            state.Enabled,
            state.MonitorEnabled,
            state.DnsHistoryEnabled,
            state.CustomDomainsEnabled,
            state.DnsLockdownEnabled,
            state.Categories,
            state.CustomDomains,
            state.ExcludedDomains,
            state.SecureUpstreamProvider,
            out error);
    }

    /// <summary>
    /// The live check after an apply: an enabled filter needs the resolver running, a disabled
    /// one needs it stopped.
    /// </summary>
    private Task<(bool ok, string message)> VerifyContentFilterTransitionAsync(
        ContentFilterConfigState requested,
        ContentFilterTransitionSnapshot transition,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var active = _unboundManager.IsActive;
        if (requested.Enabled && !active)
        {
            return Task.FromResult((false, "Content filter verification failed: the local resolver is not running."));
        }

        if (!requested.Enabled && active)
        {
            return Task.FromResult((false, "Content filter verification failed: the local resolver is still running."));
        }

        var change = transition.PreviousEnabled == transition.RequestedEnabled
            ? string.Empty
            : requested.Enabled ? " (filter turned on)" : " (filter turned off)";
        return Task.FromResult((true, $"Live state verified: local resolver {(active ? "running" : "stopped")}{change}."));
    }

    /// <summary>
    /// Stages the previous settings again and re-applies them with cleanup forced, so the live
    /// state matches what the state file still holds. The returned message keeps the failure and
    /// adds the rollback outcome.
    /// </summary>
    private async Task<string> RollbackContentFilterTransitionAsync(
        ContentFilterConfigState previous,
        string failureMessage,
        CancellationToken cancellationToken)
    {
        if (!TryStageConfigState(previous, out var stageError))
        {
            Console.WriteLine($"WARN Content filter rollback could not restore the previous config: {stageError}");
            return AppendStatusMessage(failureMessage, "Rollback failed: " + stageError);
        }

        var (ok, message) = await ApplyCurrentConfigAsync(
            cancellationToken,
            allowCachedFeeds: true,
            forceDisabledCleanup: true);
        Console.WriteLine(ok
            ? "INFO Content filter rolled back to the previous config."
            : $"WARN Content filter rollback apply failed: {message}");
        return AppendStatusMessage(
            failureMessage,
            ok ? "Previous content filter config restored." : "Rollback apply failed: " + message);
    }

    private static string AppendStatusMessage(string message, string addition)
    {
        if (string.IsNullOrWhiteSpace(addition))
        {
            return message ?? string.Empty;
        }

        return string.IsNullOrWhiteSpace(message) ? addition : message.TrimEnd() + " " + addition;
    }

    private static string ToIso(DateTimeOffset value)
    {
        return value == DateTimeOffset.MinValue ? string.Empty : value.ToUniversalTime().ToString("O");
    }
}
