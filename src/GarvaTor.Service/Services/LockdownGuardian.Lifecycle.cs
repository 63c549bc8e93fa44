/*
 * Runs the lockdown lifecycle: starting and stopping enforcement, running a background loop that
 * disables firewall rules, and reporting diagnostics. StartAsync suppresses inbound notifications,
 * runs one full pass through the adapter and records the rules it disabled. Only then does it
 * launch RunLoopAsync. Each loop iteration waits for a change signal or a safety timeout, then
 * either disables queued rule names directly or runs a full scan, corrects the firewall profile
 * and outbound state, and probes the service's SCM and registry entries. _sync guards _running,
 * _loopCts, _loopTask and _disabledRuleNames, and the counters are updated with Interlocked.
 * StopAsync cancels the loop, waits up to five seconds for it, and then restores the disabled
 * rules unless told to keep them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using GarvaTor.Firewall.Models;
using Microsoft.Win32;
using System.Diagnostics.Eventing.Reader;
using System.ServiceProcess;

namespace GarvaTor.Service.Services;

/// <summary>
/// Service-owned implementation of the NetWatch Lockdown rule-guard loop.
/// </summary>
public sealed partial class LockdownGuardian
{
    /// <summary>
    /// Builds the diagnostics record by reading each counter atomically and copying the string
    /// fields under their own locks. Each value is read separately, so while a scan is finishing,
    /// related totals such as ScanRuns and ScanSuccess plus ScanFailed may not match exactly in one
    /// snapshot.
    /// </summary>
    public LockdownDiagnosticsSnapshot GetDiagnosticsSnapshot()
    {
        var scanRuns = Interlocked.Read(ref _scanRuns);
        var scanDurationTotalMs = Interlocked.Read(ref _scanDurationTotalMs);
        // With zero runs the average is reported as 0 instead of dividing by zero. For example, 4
        // runs totalling 1234 ms give 308.5.
        double averageScanDurationMs = scanRuns <= 0
            ? 0d
            : Math.Round(scanDurationTotalMs / (double)scanRuns, 2);
        string configuredMode;
        int signalDebounceMs;
        lock (_sync)
        {
            // A stopped guardian always reports mode "off", whatever mode was last configured.
            configuredMode = _running ? _configuredMode : "off";
            signalDebounceMs = _configuredSignalDebounceMilliseconds;
        }

        string lastScanMessage;
        string lastScanError;
        lock (_diagSync)
        {
            lastScanMessage = _lastScanMessage;
            lastScanError = _lastScanError;
        }

        string serviceLastObservedStatus;
        string serviceLastIssue;
        lock (_serviceIntegritySync)
        {
            serviceLastObservedStatus = _serviceLastObservedStatus;
            serviceLastIssue = _serviceLastIssue;
        }

        // Boolean flags are stored as ints, and CompareExchange with 0,0 reads them atomically
        // without changing them, where 1 means true. PendingSignals is clamped so it never shows a
        // negative value.
        return new LockdownDiagnosticsSnapshot(
            Running: IsRunning,
            WatcherAvailable: _firewallWatcherAvailable,
            PendingSignals: Math.Max(0L, Interlocked.Read(ref _pendingSignals)),
            SignalsAccepted: Interlocked.Read(ref _signalsAccepted),
            SignalsDroppedDebounce: Interlocked.Read(ref _signalsDroppedDebounce),
            SignalsDroppedNotRunning: Interlocked.Read(ref _signalsDroppedNotRunning),
            SignalsDroppedWriteFailed: Interlocked.Read(ref _signalsDroppedWriteFailed),
            WatcherStartFailures: Interlocked.Read(ref _watcherStartFailures),
            Mode: configuredMode,
            CurrentSafetyScanIntervalSeconds: (int)Math.Round(_currentSignaledSafetyScanInterval.TotalSeconds),
            SignalDebounceMilliseconds: signalDebounceMs,
            TargetedDisableAttempts: Interlocked.Read(ref _targetedDisableAttempts),
            TargetedDisableSuccess: Interlocked.Read(ref _targetedDisableSuccess),
            TargetedDisableFailures: Interlocked.Read(ref _targetedDisableFailures),
            TargetedRulesQueued: Interlocked.Read(ref _targetedRulesQueued),
            TargetedRulesDisabled: Interlocked.Read(ref _targetedRulesDisabled),
            ScanRuns: scanRuns,
            ScanSuccess: Interlocked.Read(ref _scanSuccess),
            ScanFailed: Interlocked.Read(ref _scanFailed),
            ScansBySignal: Interlocked.Read(ref _scansBySignal),
            ScansByTimeout: Interlocked.Read(ref _scansByTimeout),
            DisabledRulesAccumulated: Interlocked.Read(ref _disabledRulesAccumulated),
            CurrentDisabledRules: DisabledRuleCount,
            LastScanDisabledRules: (int)Interlocked.Read(ref _lastScanDisabledRules),
            LastScanDurationMs: Interlocked.Read(ref _lastScanDurationMs),
            AvgScanDurationMs: averageScanDurationMs,
            MaxScanDurationMs: Interlocked.Read(ref _maxScanDurationMs),
            LastScanUsedSignal: Interlocked.CompareExchange(ref _lastScanUsedSignal, 0, 0) == 1,
            LastScanSuccess: Interlocked.CompareExchange(ref _lastScanSuccessFlag, 0, 0) == 1,
            LastScanStartedUtc: ToUtcIso(Interlocked.Read(ref _lastScanStartedUnixMs)),
            LastScanCompletedUtc: ToUtcIso(Interlocked.Read(ref _lastScanCompletedUnixMs)),
            LastScanMessage: lastScanMessage,
            LastScanError: lastScanError,
            ServiceIntegrityChecks: Interlocked.Read(ref _serviceIntegrityChecks),
            ServiceIntegrityHealthy: Interlocked.Read(ref _serviceIntegrityHealthy),
            ServiceIntegrityFailures: Interlocked.Read(ref _serviceIntegrityFailures),
            ServiceScmEntryPresent: Interlocked.CompareExchange(ref _serviceScmEntryPresent, 0, 0) == 1,
            ServiceRegistryEntryPresent: Interlocked.CompareExchange(ref _serviceRegistryEntryPresent, 0, 0) == 1,
            ServiceMarkedForDelete: Interlocked.CompareExchange(ref _serviceMarkedForDelete, 0, 0) == 1,
            ServiceRunning: Interlocked.CompareExchange(ref _serviceRunning, 0, 0) == 1,
            ServiceLastObservedStatus: serviceLastObservedStatus,
            ServiceLastCheckedUtc: ToUtcIso(Interlocked.Read(ref _serviceLastCheckedUnixMs)),
            ServiceLastIssue: serviceLastIssue);
    }

    /// <summary>
    /// Stopping through this path uses StopAsync's defaults, so disabled rules are restored and
    /// auto-start is cleared.
    /// </summary>
    public Task<(bool Ok, string Message)> SetEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
        return enabled
            ? StartAsync(cancellationToken)
            : StopAsync(cancellationToken);
    }

    /// <summary>
    /// StartAsync sets this flag to true, and StopAsync clears it only when disableLockdown is
    /// true.
    /// </summary>
    public bool ShouldAutoStart()
    {
        lock (_sync)
        {
            return _autoStartEnabled;
        }
    }

    /// <summary>
    /// "off" maps to StopAsync. Any other normalized mode is applied before StartAsync, so a newly
    /// started loop picks it up. If lockdown is already running, StartAsync returns Ok with
    /// "already active", and the new mode takes effect through the signal sent afterwards.
    /// </summary>
    public async Task<(bool Ok, string Message)> SetModeAsync(string mode, CancellationToken cancellationToken)
    {
        var normalized = NormalizeRequestedMode(mode);
        if (normalized == "off")
        {
            var stopResult = await StopAsync(cancellationToken);
            // A successful stop replaces StopAsync's detailed message with a short one, while a
            // failure passes StopAsync's result through unchanged.
            return stopResult.Ok ? (true, "Lockdown OFF.") : stopResult;
        }

        ApplyModeConfiguration(normalized);

        var startResult = await StartAsync(cancellationToken);
        if (!startResult.Ok)
        {
            return startResult;
        }

        // Requests an immediate scan so the new mode is enforced without waiting for the safety
        // timeout. The returned message echoes the mode in upper case.
        NotifyFirewallRulesMayHaveChanged();
        return (true, $"Lockdown {normalized.ToUpperInvariant()}.");
    }

    /// <summary>
    /// Queues a scan request for the loop. It is ignored while background work is deferred, counted
    /// as dropped while stopped or inside the debounce window, and otherwise written to the signal
    /// channel.
    /// </summary>
    public void NotifyFirewallRulesMayHaveChanged()
    {
        // Signals ignored during a deferral are not counted in any drop counter.
        if (!_runtimeState.IsOptionalFirewallBackgroundAllowed())
        {
            return;
        }

        lock (_sync)
        {
            if (!_running)
            {
                Interlocked.Increment(ref _signalsDroppedNotRunning);
                return;
            }

            var now = DateTimeOffset.UtcNow;
            // The window is measured from the last signal that passed this check. For example,
            // with a 500 ms debounce, signals at 0, 200 and 600 ms are accepted, dropped and
            // accepted. A negative setting behaves as 0.
            var elapsed = now - _lastSignalUtc;
            if (elapsed < TimeSpan.FromMilliseconds(Math.Max(0, _configuredSignalDebounceMilliseconds)))
            {
                Interlocked.Increment(ref _signalsDroppedDebounce);
                return;
            }

            // The timestamp is updated before the channel write, so a signal whose write then
            // fails still starts a new debounce window.
            _lastSignalUtc = now;
        }

        // The accepted and pending counters move only after a successful write.
        if (_scanSignals.Writer.TryWrite(true))
        {
            Interlocked.Increment(ref _signalsAccepted);
            Interlocked.Increment(ref _pendingSignals);
            return;
        }

        Interlocked.Increment(ref _signalsDroppedWriteFailed);
    }

    /// <summary>
    /// Only marks the managed-rule snapshot as stale under its own lock. Nothing is rebuilt here.
    /// </summary>
    public void NotifyManagedRulesMayHaveChanged()
    {
        lock (_managedRulesSync)
        {
            _managedRulesSnapshotDirty = true;
        }
    }

    /// <summary>
    /// Defers optional firewall work in the shared runtime state and drains queued signals so they
    /// do not fire as soon as the pause ends. While the pause lasts, RunLoopAsync sleeps in
    /// one-second steps. A negative duration is logged as 0.
    /// </summary>
    public void PauseBackgroundWork(TimeSpan duration, string reason)
    {
        _runtimeState.DeferOptionalFirewallBackgroundWork(duration);
        DrainPendingSignals();
        Console.WriteLine(
            $"Lockdown background pause requested: reason={(string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason)}, durationMs={Math.Max(0L, (long)duration.TotalMilliseconds)}.");
    }

    public async Task<(bool Ok, string Message)> StartAsync(CancellationToken cancellationToken)
    {
        // Stale signals are discarded, and the adaptive interval is reset to the configured safety
        // interval with a minimum of one second, so a fresh start begins from the base timing.
        DrainPendingSignals();
        _currentSignaledSafetyScanInterval = TimeSpan.FromSeconds(Math.Max(1, _configuredSafetyScanIntervalSeconds));

        // Setting _running under the lock makes a concurrent second StartAsync return "already
        // active" instead of starting a second loop.
        lock (_sync)
        {
            if (_running)
            {
                return (true, "Lockdown already active.");
            }

            _running = true;
            _autoStartEnabled = true;
            // The loop's token is linked to the caller's token, so cancelling the caller's token
            // also cancels the loop it starts.
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }

        // Notifications are suppressed before the initial pass. This result only shapes the final
        // message and decides whether a failed start turns them back on.
        var policyResult = await _firewallAdapter.SetInboundNotificationsAsync(false, cancellationToken);
        var initial = await _firewallAdapter.DisableEnabledNonGarvaTorRulesAsync(
            SnapshotAllowedExternalAppIdentities(),
            SnapshotAllowedExternalRuleNames(),
            cancellationToken);
        // If the initial pass fails, the start is rolled back: the running state and token source
        // are cleared, and notifications are re-enabled only when this call had turned them off.
        // Any error from that re-enable is swallowed so the original failure message is returned.
        if (!initial.Success)
        {
            lock (_sync)
            {
                _running = false;
                _loopTask = null;
                _loopCts?.Dispose();
                _loopCts = null;
            }

            if (policyResult.Success)
            {
                try
                {
                    await _firewallAdapter.SetInboundNotificationsAsync(true, cancellationToken);
                }
                catch
                {
                }
            }

            return (false, string.IsNullOrWhiteSpace(initial.Message) ? "Failed to start Lockdown." : initial.Message);
        }

        // App details for the disabled rules are captured first, then the names are added to the
        // tracked set and persisted before prompts are queued.
        if (initial.DisabledRuleNames.Count > 0)
        {
            await CaptureDetectedExternalAppsForRuleNamesAsync(initial.DisabledRuleNames, cancellationToken);
            lock (_sync)
            {
                foreach (var ruleName in initial.DisabledRuleNames)
                {
                    _disabledRuleNames.Add(ruleName);
                }
            }

            SaveState();
            await QueueExternalRulePromptsAsync(
                initial.DisabledRuleNames,
                "initial lockdown scan",
                cancellationToken);
        }

        // The returned count only feeds the "Restored" part of the message.
        var reenabledExpectedRules = await ReenableExpectedManagedDisabledRulesAsync(cancellationToken);

        // StopAsync may have run during the awaits above. It clears _running and cancels _loopCts,
        // so the loop is started only if neither happened. Task.Run gets CancellationToken.None so
        // the task always starts, and RunLoopAsync observes the loop token itself.
        lock (_sync)
        {
            if (!_running || _loopCts is null || _loopCts.IsCancellationRequested)
            {
                return (false, "Lockdown was stopped before it became active.");
            }

            var token = _loopCts.Token;
            _loopTask = Task.Run(() => RunLoopAsync(token), CancellationToken.None);
        }

        // The watcher starts after the loop exists so its signals have a consumer.
        if (LockdownFirewallWatcherEnabled)
        {
            StartFirewallWatcher();
        }

        // Queues a first signal so the loop runs a pass right away instead of waiting out the full
        // safety timeout.
        NotifyFirewallRulesMayHaveChanged();
        var policySuffix = policyResult.Success
            ? " Inbound notifications suppressed."
            : string.IsNullOrWhiteSpace(policyResult.Message)
                ? string.Empty
                : " Inbound notification toggle issue: " + policyResult.Message;
        SaveState();
        var restoredSuffix = reenabledExpectedRules > 0
            ? $" Restored {reenabledExpectedRules} managed rule(s) that were misidentified."
            : string.Empty;
        // Example: 3 rules disabled, notifications suppressed and 2 managed rules restored give
        // "Lockdown active. Disabled 3 rule(s) in initial pass. Inbound notifications suppressed.
        // Restored 2 managed rule(s) that were misidentified."
        return (true, $"Lockdown active. Disabled {initial.DisabledRuleNames.Count} rule(s) in initial pass.{policySuffix}{restoredSuffix}");
    }

    /// <summary>
    /// Stops the loop, then either keeps the disabled rules (restoreRules false) or re-enables them
    /// and restores inbound notifications. With disableLockdown false, auto-start stays on, so
    /// ShouldAutoStart still returns true afterwards.
    /// </summary>
    public async Task<(bool Ok, string Message)> StopAsync(CancellationToken cancellationToken, bool restoreRules = true, bool disableLockdown = true)
    {
        Task? loopTask;
        List<string> disabledNames;
        // The tracked names are copied under the lock, so the restore step works on a fixed list
        // even if the loop is still unwinding.
        lock (_sync)
        {
            _running = false;
            if (disableLockdown)
            {
                _autoStartEnabled = false;
            }

            _loopCts?.Cancel();
            loopTask = _loopTask;
            disabledNames = _disabledRuleNames.ToList();
        }
        // Draining and stopping the watcher happen outside the lock, after _running is already
        // false, so late signals are counted as not-running drops.
        DrainPendingSignals();
        StopFirewallWatcher();

        // The wait is capped at five seconds. A timeout, a cancellation or a fault from the loop
        // is ignored, and shutdown continues either way.
        if (loopTask is not null)
        {
            try
            {
                await loopTask.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch (System.TimeoutException)
            {
                // Loop may still unwind asynchronously; rule restore proceeds regardless.
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        // In preserve mode, only the loop handles are released. The tracked disabled names stay in
        // place and are persisted by SaveState.
        if (!restoreRules)
        {
            lock (_sync)
            {
                _loopTask = null;
                _loopCts?.Dispose();
                _loopCts = null;
            }

            SaveState();
            return (true, $"Lockdown monitor stopped. Preserved {disabledNames.Count} disabled rule(s).");
        }

        // Both steps run even if rule restoration fails, so notifications are restored in either
        // case.
        var ruleResult = await RestoreDisabledRuleNamesAsync(disabledNames, cancellationToken);
        var policyResult = await _firewallAdapter.SetInboundNotificationsAsync(true, cancellationToken);

        lock (_sync)
        {
            _loopTask = null;
            _loopCts?.Dispose();
            _loopCts = null;
        }

        SaveState();

        // Failure messages from both steps are joined with a space. If neither step supplied text,
        // a generic message is returned.
        if (!ruleResult.Ok || !policyResult.Success)
        {
            var issues = new List<string>();
            if (!ruleResult.Ok && !string.IsNullOrWhiteSpace(ruleResult.Message))
            {
                issues.Add(ruleResult.Message);
            }

            if (!policyResult.Success && !string.IsNullOrWhiteSpace(policyResult.Message))
            {
                issues.Add(policyResult.Message);
            }

            return (false, issues.Count == 0 ? "Failed to stop Lockdown cleanly." : string.Join(" ", issues));
        }

        return (true, $"Re-enabled {ruleResult.Enabled} previously disabled rule(s). Restored inbound notifications.");
    }

    /// <summary>
    /// Runs until its token is cancelled. Each pass waits for a signal or timeout, runs a targeted
    /// disable or a full scan, records timing, and then corrects firewall state and probes the
    /// service.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var triggeredBySignal = false;
            DateTimeOffset scanStartUtc = DateTimeOffset.MinValue;
            Stopwatch? scanStopwatch = null;
            try
            {
                // While background work is deferred, the loop drains signals and rechecks every
                // second, so no scan runs until the deferral ends.
                if (!_runtimeState.IsOptionalFirewallBackgroundAllowed())
                {
                    DrainPendingSignals();
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    continue;
                }

                // The watcher start is retried on every pass while it is unavailable.
                if (LockdownFirewallWatcherEnabled && !_firewallWatcherAvailable)
                {
                    StartFirewallWatcher();
                }

                // The adaptive interval is used only when the watcher can deliver signals.
                // Otherwise the fixed configured interval, at least one second, is the only
                // trigger.
                var safetyTimeout = _firewallWatcherAvailable
                    ? _currentSignaledSafetyScanInterval
                    : TimeSpan.FromSeconds(Math.Max(1, _configuredSafetyScanIntervalSeconds));

                // A true result means a signal arrived, and false means the timeout elapsed. This
                // decides which counter grows and whether the targeted path may run.
                var hasSignal = await WaitForSignalOrTimeoutAsync(safetyTimeout, cancellationToken);
                triggeredBySignal = hasSignal;
                // Checked again because a pause may have started during the wait.
                if (!_runtimeState.IsOptionalFirewallBackgroundAllowed())
                {
                    DrainPendingSignals();
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    continue;
                }

                if (triggeredBySignal)
                {
                    Interlocked.Increment(ref _scansBySignal);
                }
                else
                {
                    Interlocked.Increment(ref _scansByTimeout);
                }

                // The stopwatch is created only here, so the catch block records a failed scan
                // only for errors raised after this point.
                scanStartUtc = DateTimeOffset.UtcNow;
                Interlocked.Exchange(ref _lastScanStartedUnixMs, scanStartUtc.ToUnixTimeMilliseconds());
                scanStopwatch = Stopwatch.StartNew();

                // Hints are drained against the unfiltered names, so hints for names later
                // filtered out are discarded along with them. The two filters remove allowed
                // overrides and expected managed rules.
                var targetedRuleNames = DrainTargetedRuleNames();
                var targetedRuleAppIdentityHints = DrainTargetedRuleAppIdentityHints(targetedRuleNames);
                var targetedRuleDisplayNameHints = DrainTargetedRuleDisplayNameHints(targetedRuleNames);
                targetedRuleNames = await FilterAllowedOverrideRuleNamesAsync(targetedRuleNames, cancellationToken);
                targetedRuleNames = await FilterExpectedManagedTargetedRuleNamesAsync(
                    targetedRuleNames,
                    targetedRuleDisplayNameHints,
                    cancellationToken);
                var skipFullScan = false;

                // The targeted path runs only on a signal. On a timeout, any drained names get no
                // separate handling here, and a full scan runs instead.
                if (hasSignal && targetedRuleNames.Count > 0)
                {
                    Interlocked.Increment(ref _targetedDisableAttempts);
                    var targeted = await _firewallAdapter.SetRulesEnabledByNameAsync(targetedRuleNames, false, cancellationToken);
                    if (targeted.Success)
                    {
                        Interlocked.Increment(ref _targetedDisableSuccess);
                        var promptRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // When the adapter reports updates, the queued names themselves become
                        // prompts. With zero updates, the names are re-queried, and only rules
                        // that are disabled and not expected managed rules are prompted.
                        if (targeted.UpdatedCount > 0)
                        {
                            Interlocked.Add(ref _targetedRulesDisabled, targeted.UpdatedCount);
                            foreach (var queuedName in targetedRuleNames)
                            {
                                if (!string.IsNullOrWhiteSpace(queuedName))
                                {
                                    promptRuleNames.Add(queuedName.Trim());
                                }
                            }
                        }
                        else
                        {
                            // Verify which queued names are still disabled so prompts match the full-scan path.
                            var resolved = await _firewallAdapter.QueryRulesByNameAsync(targetedRuleNames, cancellationToken);
                            foreach (var rule in resolved)
                            {
                                if (rule is null
                                    || string.IsNullOrWhiteSpace(rule.RuleName)
                                    || IsExpectedManagedRule(rule.RuleName, rule.DisplayName)
                                    || rule.Enabled)
                                {
                                    continue;
                                }

                                promptRuleNames.Add(rule.RuleName.Trim());
                            }
                        }

                        if (promptRuleNames.Count > 0)
                        {
                            var disabledBatch = promptRuleNames.ToList();
                            await CaptureDetectedExternalAppsForRuleNamesAsync(disabledBatch, cancellationToken);
                            var addedDisabledNames = false;
                            lock (_sync)
                            {
                                foreach (var name in disabledBatch)
                                {
                                    // The |= tracks whether any name was new to the set, so
                                    // SaveState runs only when something changed.
                                    addedDisabledNames |= _disabledRuleNames.Add(name);
                                }
                            }

                            if (addedDisabledNames)
                            {
                                SaveState();
                            }

                            await QueueExternalRulePromptsAsync(
                                disabledBatch,
                                "lockdown targeted enforcement",
                                cancellationToken,
                                targetedRuleAppIdentityHints,
                                targetedRuleDisplayNameHints);
                        }

                        // Any successful targeted call skips the full scan, even one that produced
                        // no prompts.
                        skipFullScan = true;
                    }
                    else
                    {
                        // A failed targeted call falls through to the full scan below in the same
                        // pass.
                        Interlocked.Increment(ref _targetedDisableFailures);
                    }
                }

                // A targeted pass is recorded as a successful signalled scan with 0 disabled
                // rules, because its count is kept in _targetedRulesDisabled instead.
                if (skipFullScan)
                {
                    scanStopwatch.Stop();
                    RecordScanResult(
                        usedSignal: true,
                        success: true,
                        disabledRules: 0,
                        message: "Targeted disable applied.",
                        error: null,
                        scanStartUtc: scanStartUtc,
                        durationMs: scanStopwatch.ElapsedMilliseconds);

                    if (_firewallWatcherAvailable)
                    {
                        UpdateAdaptiveSignaledInterval(usedSignal: true, success: true, disabledRules: 0, durationMs: scanStopwatch.ElapsedMilliseconds);
                    }
                    // Every completed pass ends with the firewall state check and the service
                    // probe. Both also throttle themselves.
                    await EnforceDesiredFirewallStateIfNeededAsync(cancellationToken);
                    ProbeServiceIntegrity();
                    continue;
                }

                // The full scan receives fresh snapshots of the allowed app identities and rule
                // names on each pass.
                var scan = await _firewallAdapter.DisableEnabledNonGarvaTorRulesAsync(
                    SnapshotAllowedExternalAppIdentities(),
                    SnapshotAllowedExternalRuleNames(),
                    cancellationToken);
                scanStopwatch.Stop();
                RecordScanResult(
                    usedSignal: triggeredBySignal,
                    success: scan.Success,
                    disabledRules: scan.DisabledRuleNames.Count,
                    message: scan.Message,
                    error: null,
                    scanStartUtc: scanStartUtc,
                    durationMs: scanStopwatch.ElapsedMilliseconds);

                if (_firewallWatcherAvailable)
                {
                    UpdateAdaptiveSignaledInterval(
                        usedSignal: triggeredBySignal,
                        success: scan.Success,
                        disabledRules: scan.DisabledRuleNames.Count,
                        durationMs: scanStopwatch.ElapsedMilliseconds);
                }

                // Expected managed rules that the scan disabled are re-enabled first. Only the
                // names left after filtering are tracked and prompted.
                if (scan.Success && scan.DisabledRuleNames.Count > 0)
                {
                    await ReenableExpectedManagedRuleNamesAsync(scan.DisabledRuleNames, cancellationToken);

                    var remainingExternal = await FilterExpectedManagedTargetedRuleNamesAsync(
                        scan.DisabledRuleNames,
                        displayNameByRuleName: null,
                        cancellationToken);

                    // If every disabled rule turned out to be managed, the pass ends without
                    // tracking, saving or prompting.
                    if (remainingExternal.Count == 0)
                    {
                        await EnforceDesiredFirewallStateIfNeededAsync(cancellationToken);
                        ProbeServiceIntegrity();
                        continue;
                    }

                    await CaptureDetectedExternalAppsForRuleNamesAsync(remainingExternal, cancellationToken);

                    var addedDisabled = false;
                    lock (_sync)
                    {
                        foreach (var name in remainingExternal)
                        {
                            addedDisabled |= _disabledRuleNames.Add(name);
                        }
                    }

                    if (addedDisabled)
                    {
                        SaveState();
                    }

                    await QueueExternalRulePromptsAsync(
                        remainingExternal,
                        "lockdown enforcement scan",
                        cancellationToken);
                }

                await EnforceDesiredFirewallStateIfNeededAsync(cancellationToken);
                ProbeServiceIntegrity();
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException ends the loop, including one thrown by Task.Delay
                // or by an adapter call.
                break;
            }
            catch (Exception ex)
            {
                // Other errors are recorded as failed scans only if the scan had started. The loop
                // then continues to the next wait.
                if (scanStopwatch is not null)
                {
                    scanStopwatch.Stop();
                    RecordScanResult(
                        usedSignal: triggeredBySignal,
                        success: false,
                        disabledRules: 0,
                        message: string.Empty,
                        error: ex.Message,
                        scanStartUtc: scanStartUtc,
                        durationMs: scanStopwatch.ElapsedMilliseconds);
                    if (_firewallWatcherAvailable)
                    {
                        UpdateAdaptiveSignaledInterval(
                            usedSignal: triggeredBySignal,
                            success: false,
                            disabledRules: 0,
                            durationMs: scanStopwatch.ElapsedMilliseconds);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks whether the service is still registered and running, at most once per safety
    /// interval. The interval is that setting times 1000 ms, at least 1000 ms, so 30 s gives 30000
    /// and 0 gives 1000. A stored next-probe time of 0 or less lets the probe run at once.
    /// </summary>
    private void ProbeServiceIntegrity()
    {
        var now = DateTimeOffset.UtcNow;
        var nowMs = now.ToUnixTimeMilliseconds();
        var probeIntervalMs = Math.Max(1_000, _configuredSafetyScanIntervalSeconds * 1000);
        var nextProbeMs = Interlocked.Read(ref _serviceIntegrityNextProbeUnixMs);
        if (nextProbeMs > 0 && nowMs < nextProbeMs)
        {
            return;
        }

        // The next probe time is set before probing, so a slow or failing probe is not repeated on
        // the next pass.
        Interlocked.Exchange(ref _serviceIntegrityNextProbeUnixMs, nowMs + probeIntervalMs);

        // SCM presence starts as true and is cleared only by InvalidOperationException outcomes. A
        // generic exception leaves it true.
        var scmPresent = true;
        var registryPresent = false;
        var markedForDelete = false;
        var running = false;
        var scmStatus = "Unknown";
        var issue = string.Empty;

        Interlocked.Increment(ref _serviceIntegrityChecks);

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(LockdownServiceRegistryPath, writable: false);
            registryPresent = key is not null;
        }
        catch (Exception ex)
        {
            issue = $"Registry probe failed: {ex.Message}";
        }

        try
        {
            // ServiceController reports an unopenable service as an InvalidOperationException
            // wrapping a Win32Exception. The native code is used to tell the cases apart.
            using var controller = new ServiceController(LockdownServiceName);
            var status = controller.Status;
            scmStatus = status.ToString();
            running = status == System.ServiceProcess.ServiceControllerStatus.Running;
            if (!running)
            {
                issue = $"SCM status is {scmStatus}.";
            }
        }
        catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception win32Ex)
        {
            scmPresent = false;
            running = false;
            scmStatus = $"Win32Error:{win32Ex.NativeErrorCode}";
            if (win32Ex.NativeErrorCode == Win32ErrorServiceMarkedForDelete)
            {
                markedForDelete = true;
                issue = "Service is marked for deletion in SCM.";
            }
            else if (win32Ex.NativeErrorCode == Win32ErrorServiceDoesNotExist)
            {
                issue = "Service is missing from SCM.";
            }
            else
            {
                issue = $"SCM query failed ({win32Ex.NativeErrorCode}).";
            }
        }
        catch (InvalidOperationException ex)
        {
            scmPresent = false;
            running = false;
            scmStatus = "InvalidOperation";
            issue = string.IsNullOrWhiteSpace(ex.Message) ? "SCM query failed." : ex.Message;
        }
        catch (Exception ex)
        {
            running = false;
            scmStatus = "Exception";
            issue = $"Service probe failed: {ex.Message}";
        }

        // A missing registry key is reported only when the SCM probe found no issue, because a
        // later SCM message overwrites the registry probe's message.
        if (!registryPresent && string.IsNullOrWhiteSpace(issue))
        {
            issue = "Service registry key missing.";
        }

        // The flags are published one by one, so a concurrent diagnostics snapshot may mix old and
        // new values.
        Interlocked.Exchange(ref _serviceScmEntryPresent, scmPresent ? 1 : 0);
        Interlocked.Exchange(ref _serviceRegistryEntryPresent, registryPresent ? 1 : 0);
        Interlocked.Exchange(ref _serviceMarkedForDelete, markedForDelete ? 1 : 0);
        Interlocked.Exchange(ref _serviceRunning, running ? 1 : 0);
        Interlocked.Exchange(ref _serviceLastCheckedUnixMs, now.ToUnixTimeMilliseconds());

        lock (_serviceIntegritySync)
        {
            _serviceLastObservedStatus = scmStatus;
            _serviceLastIssue = issue;
        }

        // A check counts as healthy only when all four conditions hold. Anything else increments
        // the failure counter and may be logged.
        if (scmPresent && registryPresent && !markedForDelete && running)
        {
            Interlocked.Increment(ref _serviceIntegrityHealthy);
        }
        else
        {
            Interlocked.Increment(ref _serviceIntegrityFailures);
            MaybeLogServiceIntegrityIssue(now, issue);
        }
    }

    /// <summary>
    /// Logs an integrity warning when the text differs from the last logged text or the throttle
    /// period has passed since the last log. For example, a repeated identical issue inside the
    /// throttle window is suppressed, while a new issue logs at once. A negative throttle behaves
    /// as 0.
    /// </summary>
    private void MaybeLogServiceIntegrityIssue(DateTimeOffset nowUtc, string issue)
    {
        var message = string.IsNullOrWhiteSpace(issue)
            ? "Service integrity check failed."
            : issue.Trim();

        var shouldLog = false;
        var nowMs = nowUtc.ToUnixTimeMilliseconds();
        var throttleMs = (long)Math.Max(0, ServiceIntegrityIssueLogThrottle.TotalMilliseconds);
        lock (_serviceIntegritySync)
        {
            var changed = !string.Equals(
                _serviceLastLoggedIssue,
                message,
                StringComparison.Ordinal);
            var elapsedMs = nowMs - Interlocked.Read(ref _serviceLastIssueLogUnixMs);
            var throttlePassed = elapsedMs >= throttleMs;
            if (changed || throttlePassed)
            {
                _serviceLastLoggedIssue = message;
                Interlocked.Exchange(ref _serviceLastIssueLogUnixMs, nowMs);
                shouldLog = true;
            }
        }

        if (shouldLog)
        {
            Console.WriteLine($"Lockdown service integrity warning: {message}");
        }
    }

    /// <summary>
    /// Compares the live firewall state with the desired state and corrects drift. It does nothing
    /// while stopped or during a backoff that follows a failed correction.
    /// </summary>
    private async Task EnforceDesiredFirewallStateIfNeededAsync(CancellationToken cancellationToken)
    {
        try
        {
            lock (_sync)
            {
                if (!_running)
                {
                    return;
                }
            }

            if (DateTimeOffset.UtcNow < _firewallStateCorrectionBackoffUntilUtc)
            {
                return;
            }

            var current = await _firewallAdapter.GetStateAsync(cancellationToken, false);
            var desired = _runtimeState.GetDesiredFirewallStateSnapshot();

            // Unknown desired values are seeded from the current state, so the first state seen
            // becomes the baseline. An outbound value other than Block or Allow is not seeded.
            if (!desired.ProfilesEnabledKnown)
            {
                _runtimeState.SeedDesiredProfilesEnabled(current.ProfilesEnabled);
            }

            if (!desired.DefaultOutboundBlockKnown)
            {
                if (current.DefaultOutbound.Equals("Block", StringComparison.OrdinalIgnoreCase))
                {
                    _runtimeState.SeedDesiredDefaultOutboundBlock(true);
                }
                else if (current.DefaultOutbound.Equals("Allow", StringComparison.OrdinalIgnoreCase))
                {
                    _runtimeState.SeedDesiredDefaultOutboundBlock(false);
                }
            }

            desired = _runtimeState.GetDesiredFirewallStateSnapshot();
            // With neither value known, there is nothing to compare, so the method returns without
            // clearing the backoff.
            if (!desired.ProfilesEnabledKnown && !desired.DefaultOutboundBlockKnown)
            {
                return;
            }

            // After the awaited call, _running is checked again, so a stop during the call
            // suppresses alerts and backoff. A cancellation or a "Canceled" message returns
            // without setting a backoff.
            if (desired.ProfilesEnabledKnown && current.ProfilesEnabled != desired.ProfilesEnabled)
            {
                var restoreProfiles = await _firewallAdapter.SetProfilesEnabledAsync(desired.ProfilesEnabled, cancellationToken);
                lock (_sync)
                {
                    if (!_running)
                    {
                        return;
                    }
                }

                if (!restoreProfiles.Success)
                {
                    if (cancellationToken.IsCancellationRequested
                        || string.Equals(restoreProfiles.Message?.Trim(), "Canceled", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // The restore-failed alert is raised only when the desired state is enabled.
                    // Any other failure still starts the backoff.
                    if (desired.ProfilesEnabled)
                    {
                        _criticalAlertStore.Raise(
                            "lockdown-firewall-disabled-restore-failed",
                            "Firewall Disabled",
                            $"Windows Firewall profiles were turned off externally while Lockdown was active, and GarvaTor could not restore them. {restoreProfiles.Message}");
                    }
                    _firewallStateCorrectionBackoffUntilUtc = DateTimeOffset.UtcNow + FirewallStateCorrectionBackoff;
                    return;
                }

                // A successful restore to enabled raises an alert telling the user that the
                // profiles were turned back on.
                if (desired.ProfilesEnabled)
                {
                    _criticalAlertStore.Raise(
                        "lockdown-firewall-disabled-restored",
                        "Firewall Restored",
                        "Windows Firewall profiles were turned off externally while Lockdown was active. GarvaTor restored them automatically.");
                }
            }

            // An outbound value that is neither Block nor Allow always triggers a correction.
            if (desired.DefaultOutboundBlockKnown)
            {
                var needsOutboundCorrection = true;
                if (current.DefaultOutbound.Equals("Block", StringComparison.OrdinalIgnoreCase))
                {
                    needsOutboundCorrection = !desired.DefaultOutboundBlock;
                }
                else if (current.DefaultOutbound.Equals("Allow", StringComparison.OrdinalIgnoreCase))
                {
                    needsOutboundCorrection = desired.DefaultOutboundBlock;
                }

                if (needsOutboundCorrection)
                {
                    var restoreOutbound = await _firewallAdapter.SetDefaultOutboundAsync(desired.DefaultOutboundBlock, cancellationToken);
                    lock (_sync)
                    {
                        if (!_running)
                        {
                            return;
                        }
                    }

                    if (!restoreOutbound.Success)
                    {
                        if (cancellationToken.IsCancellationRequested
                            || string.Equals(restoreOutbound.Message?.Trim(), "Canceled", StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        _firewallStateCorrectionBackoffUntilUtc = DateTimeOffset.UtcNow + FirewallStateCorrectionBackoff;
                        return;
                    }
                }
            }

            // Reaching the end means every needed correction succeeded, so the backoff is cleared.
            _firewallStateCorrectionBackoffUntilUtc = DateTimeOffset.MinValue;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so RunLoopAsync can stop. Any other error starts the
            // backoff.
            throw;
        }
        catch
        {
            _firewallStateCorrectionBackoffUntilUtc = DateTimeOffset.UtcNow + FirewallStateCorrectionBackoff;
        }
    }
}
