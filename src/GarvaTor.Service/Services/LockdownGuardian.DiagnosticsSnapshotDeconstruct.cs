/*
 * Lets callers unpack a lockdown diagnostics snapshot into 43 separate variables with positional
 * deconstruction syntax, such as var (running, watcherAvailable, ...) = snapshot, or with
 * positional patterns. Deconstruct copies each property of the record into the out parameter of
 * the same name, so the parameter order is the tuple order callers depend on. The values grouped
 * in the parameter list are running and watcher state, signal counters, targeted-disable counters,
 * scan statistics and service-integrity checks.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Channels;
using GarvaTor.Core.Models;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage.Repositories;

namespace GarvaTor.Service.Services;

public sealed partial class LockdownGuardian
{
    public sealed partial record LockdownDiagnosticsSnapshot
    {
        /// <summary>
        /// Callers bind by position, not by name, so inserting, removing or reordering a parameter
        /// silently shifts every later value for existing deconstructions of the same arity. A new
        /// snapshot property must be added here both as a parameter and as an assignment.
        /// </summary>
        public void Deconstruct(
            out bool Running,
            out bool WatcherAvailable,
            out long PendingSignals,
            out long SignalsAccepted,
            out long SignalsDroppedDebounce,
            out long SignalsDroppedNotRunning,
            out long SignalsDroppedWriteFailed,
            out long WatcherStartFailures,
            out string Mode,
            out int CurrentSafetyScanIntervalSeconds,
            out int SignalDebounceMilliseconds,
            out long TargetedDisableAttempts,
            out long TargetedDisableSuccess,
            out long TargetedDisableFailures,
            out long TargetedRulesQueued,
            out long TargetedRulesDisabled,
            out long ScanRuns,
            out long ScanSuccess,
            out long ScanFailed,
            out long ScansBySignal,
            out long ScansByTimeout,
            out long DisabledRulesAccumulated,
            out int CurrentDisabledRules,
            out int LastScanDisabledRules,
            out long LastScanDurationMs,
            out double AvgScanDurationMs,
            out long MaxScanDurationMs,
            out bool LastScanUsedSignal,
            out bool LastScanSuccess,
            out string LastScanStartedUtc,
            out string LastScanCompletedUtc,
            out string LastScanMessage,
            out string LastScanError,
            out long ServiceIntegrityChecks,
            out long ServiceIntegrityHealthy,
            out long ServiceIntegrityFailures,
            out bool ServiceScmEntryPresent,
            out bool ServiceRegistryEntryPresent,
            out bool ServiceMarkedForDelete,
            out bool ServiceRunning,
            out string ServiceLastObservedStatus,
            out string ServiceLastCheckedUtc,
            out string ServiceLastIssue)
        {
            // The this. qualifier is required because each out parameter shadows the property of
            // the same name. Without it, the right side would read the still-unassigned out
            // parameter, and C# rejects that at compile time.
            Running = this.Running;
            WatcherAvailable = this.WatcherAvailable;
            PendingSignals = this.PendingSignals;
            SignalsAccepted = this.SignalsAccepted;
            SignalsDroppedDebounce = this.SignalsDroppedDebounce;
            SignalsDroppedNotRunning = this.SignalsDroppedNotRunning;
            SignalsDroppedWriteFailed = this.SignalsDroppedWriteFailed;
            WatcherStartFailures = this.WatcherStartFailures;
            Mode = this.Mode;
            CurrentSafetyScanIntervalSeconds = this.CurrentSafetyScanIntervalSeconds;
            SignalDebounceMilliseconds = this.SignalDebounceMilliseconds;
            TargetedDisableAttempts = this.TargetedDisableAttempts;
            TargetedDisableSuccess = this.TargetedDisableSuccess;
            TargetedDisableFailures = this.TargetedDisableFailures;
            TargetedRulesQueued = this.TargetedRulesQueued;
            TargetedRulesDisabled = this.TargetedRulesDisabled;
            ScanRuns = this.ScanRuns;
            ScanSuccess = this.ScanSuccess;
            ScanFailed = this.ScanFailed;
            ScansBySignal = this.ScansBySignal;
            ScansByTimeout = this.ScansByTimeout;
            DisabledRulesAccumulated = this.DisabledRulesAccumulated;
            CurrentDisabledRules = this.CurrentDisabledRules;
            LastScanDisabledRules = this.LastScanDisabledRules;
            // The duration values come in three forms: the last scan, the average as a double, and
            // the maximum. They are copied as they are, with no rounding or conversion.
            LastScanDurationMs = this.LastScanDurationMs;
            AvgScanDurationMs = this.AvgScanDurationMs;
            MaxScanDurationMs = this.MaxScanDurationMs;
            LastScanUsedSignal = this.LastScanUsedSignal;
            LastScanSuccess = this.LastScanSuccess;
            LastScanStartedUtc = this.LastScanStartedUtc;
            LastScanCompletedUtc = this.LastScanCompletedUtc;
            LastScanMessage = this.LastScanMessage;
            LastScanError = this.LastScanError;
            // From here on, the values describe checks of the hosting service's own registration
            // and run state rather than firewall scans.
            ServiceIntegrityChecks = this.ServiceIntegrityChecks;
            ServiceIntegrityHealthy = this.ServiceIntegrityHealthy;
            ServiceIntegrityFailures = this.ServiceIntegrityFailures;
            ServiceScmEntryPresent = this.ServiceScmEntryPresent;
            ServiceRegistryEntryPresent = this.ServiceRegistryEntryPresent;
            ServiceMarkedForDelete = this.ServiceMarkedForDelete;
            ServiceRunning = this.ServiceRunning;
            ServiceLastObservedStatus = this.ServiceLastObservedStatus;
            ServiceLastCheckedUtc = this.ServiceLastCheckedUtc;
            ServiceLastIssue = this.ServiceLastIssue;
        }
    }
}
