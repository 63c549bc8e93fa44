using System.Globalization;
using GarvaTor.Contracts.Ipc;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// The shape of ServiceRuntimeState's Try* setters: the value is written to the state file
    /// first and applied only when the write succeeded.
    /// </summary>
    private delegate bool RuntimeToggleSetter(bool enabled, out string error);

    private ServiceResponse HandleSetServiceStopLock(Dictionary<string, string> args)
        => HandleRuntimeToggle(args, _runtimeState.TrySetServiceStopLockEnabled, () => _runtimeState.ServiceStopLockEnabled, "serviceStopLockEnabled", "Service stop lock");

    private ServiceResponse HandleSetServiceMaintenance(Dictionary<string, string> args)
        => HandleRuntimeToggle(args, _runtimeState.TrySetServiceMaintenanceEnabled, () => _runtimeState.ServiceMaintenanceEnabled, "serviceMaintenanceEnabled", "Service maintenance");

    /// <summary>
    /// Turning recording off also purges the flow history that only recording kept, and answers
    /// the purged count as set_retention_days does.
    /// </summary>
    private async Task<ServiceResponse> HandleSetStatefulFlowRecordingAsync(Dictionary<string, string> args, CancellationToken cancellationToken)
    {
        var response = HandleRuntimeToggle(args, _runtimeState.TrySetRecordStatefulFlowEnabled, () => _runtimeState.RecordStatefulFlowEnabled, "statefulFlowRecordingEnabled", "Stateful flow recording");
        if (!response.Success || _runtimeState.RecordStatefulFlowEnabled)
        {
            return response;
        }

        var purged = await _eventRepository.PurgeAdvancedFlowHistoryAsync(cancellationToken);
        if (purged > 0)
        {
            ClearQueryCaches();
        }

        response.Data!["purgedEventCount"] = purged.ToString(CultureInfo.InvariantCulture);
        return response with { Message = $"Stateful flow recording disabled; purged {purged} event(s)." };
    }

    private ServiceResponse HandleSetExcludeLocalHostPermanentStorage(Dictionary<string, string> args)
        => HandleRuntimeToggle(args, _runtimeState.TrySetExcludeLocalHostPermanentStorageEnabled, () => _runtimeState.ExcludeLocalHostPermanentStorageEnabled, "excludeLocalHostPermanentStorageEnabled", "Localhost exclusion from permanent storage");

    private ServiceResponse HandleSetNetworkHealthPaused(Dictionary<string, string> args)
        => HandleRuntimeToggle(args, _runtimeState.TrySetNetworkHealthPaused, () => _runtimeState.NetworkHealthPaused, "networkHealthPaused", "Network health sampling pause");

    /// <summary>
    /// Reads the "enabled" argument, persists it through the setter and answers the value the
    /// state now holds, under the same Data key get_status uses for it.
    /// </summary>
    private static ServiceResponse HandleRuntimeToggle(
        Dictionary<string, string> args,
        RuntimeToggleSetter setter,
        Func<bool> current,
        string dataKey,
        string label)
    {
        if (!TryGetBool(args, "enabled", out var enabled))
        {
            return new ServiceResponse(false, "Missing or invalid 'enabled' (true/false).", "ValidationFailed");
        }

        if (!setter(enabled, out var error))
        {
            Console.WriteLine($"WARN {label} setting not saved: {error}");
            return new ServiceResponse(false, $"{label} setting could not be saved: {error}");
        }

        var value = current();
        return new ServiceResponse(true, $"{label} {(value ? "enabled" : "disabled")}.", null, new Dictionary<string, string>
        {
            [dataKey] = value.ToString()
        });
    }

    /// <summary>
    /// Sets the retention window (in memory, at least one day) and purges stored history older
    /// than it at once.
    /// </summary>
    private async Task<ServiceResponse> HandleSetRetentionDaysAsync(
        Dictionary<string, string> args,
        CancellationToken cancellationToken)
    {
        if (!TryGetInt(args, "days", out var days))
        {
            return new ServiceResponse(false, "Missing or invalid 'days'.", "ValidationFailed");
        }

        _runtimeState.SetRetentionDays(days);
        var retentionDays = _runtimeState.RetentionDays;
        var purged = await _eventRepository.PurgeOlderThanAsync(retentionDays, cancellationToken);
        if (purged > 0)
        {
            ClearQueryCaches();
        }

        return new ServiceResponse(true, $"Retention set to {retentionDays} day(s); purged {purged} event(s).", null, new Dictionary<string, string>
        {
            ["retentionDays"] = retentionDays.ToString(CultureInfo.InvariantCulture),
            ["purgedEventCount"] = purged.ToString(CultureInfo.InvariantCulture)
        });
    }

    private ServiceResponse HandleGetLicenseStatus()
    {
        var license = _licenseManager.GetStatus();
        return new ServiceResponse(true, license.StatusMessage, null, BuildLicenseSnapshotData(license));
    }

    /// <summary>
    /// Hands the code to the licence as given; an empty or unverifiable code is refused by the
    /// licence itself, whose message is the answer.
    /// </summary>
    private ServiceResponse HandleActivateLicenseCode(Dictionary<string, string> args)
    {
        TryGetStringAllowEmpty(args, "activationCode", out var activationCode);
        var result = _licenseManager.ActivateCode(activationCode);
        Console.WriteLine($"INFO License activation {(result.Success ? "succeeded" : "refused")}: {result.Message}");
        return new ServiceResponse(
            result.Success,
            result.Message,
            result.Success ? null : "ValidationFailed",
            BuildLicenseSnapshotData(result.Status));
    }

    /// <summary>
    /// Pauses the optional background workers, re-reads managed rules from the live firewall
    /// (the apps named in "appIdentities", else all), rebuilds the rule summaries reconciled with
    /// the firewall, drops the query caches and answers with a fresh licence status. Runs under the
    /// firewall-control gate, so nothing here takes it again.
    /// </summary>
    private async Task<ServiceResponse> HandleForceResyncAsync(
        Dictionary<string, string> args,
        CancellationToken cancellationToken)
    {
        var appIdentities = ParseAppIdentitiesArg(args);
        PauseOptionalFirewallBackgroundForForceResync();
        await RefreshManagedRulesForAppsAsync(appIdentities, cancellationToken);
        var observed = await ReloadManagedRulesFromFirewallAsync(appIdentities, cancellationToken);
        await RefreshRuleSummarySnapshotAsync(cancellationToken, reconcileWithFirewall: true);
        ClearQueryCaches();

        var data = BuildLicenseSnapshotData(_licenseManager.GetStatus());
        data["observedManagedRuleCount"] = observed.ToString(CultureInfo.InvariantCulture);
        data["targetedAppCount"] = appIdentities.Count.ToString(CultureInfo.InvariantCulture);
        data["ruleSummaryLastError"] = GetRuleSummaryLastError();
        return new ServiceResponse(true, $"Force resync complete: {observed} managed rule(s) observed.", null, data);
    }

    /// <summary>
    /// App identities are paths or names that may hold spaces and commas, so the list is split on
    /// '|' and line breaks only, which no Windows path contains.
    /// </summary>
    private static IReadOnlyList<string> ParseAppIdentitiesArg(Dictionary<string, string> args)
    {
        return TryGetString(args, "appIdentities", out var raw)
            ? raw.Split(new[] { '|', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : Array.Empty<string>();
    }
}
