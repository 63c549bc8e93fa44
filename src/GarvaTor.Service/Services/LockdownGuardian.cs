/*
 * Keeps the firewall lockdown state and the operator overrides to it. That state is the set of
 * rules the guardian has disabled, the external apps and rule names the user has allowed, pending
 * external-rule prompts and recently detected external apps. Each group of collections has its own
 * lock object, and callers get copied lists rather than the live collections. The constructor
 * resolves a state path and calls LoadState. The allow methods add to the allow sets under _sync,
 * call SaveState only when something changed, and always finish with
 * NotifyFirewallRulesMayHaveChanged.
 */
using System.Diagnostics.Eventing.Reader;
using System.ServiceProcess;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using GarvaTor.Core.Models;
using GarvaTor.Storage.Repositories;
using Microsoft.Win32;
using System.Text.Json;
using System.Threading.Channels;

namespace GarvaTor.Service.Services;

public sealed partial class LockdownGuardian
{
    /// <summary>
    /// The green values seed the configured interval, debounce and mode fields further down; the
    /// red values are shorter.
    /// </summary>
    private const int GreenSafetyScanIntervalSeconds = 5;
    private const int GreenSignalDebounceMilliseconds = 1500;
    private const int RedSafetyScanIntervalSeconds = 2;
    private const int RedSignalDebounceMilliseconds = 500;
    private const int DetectedExternalAppsMaxCount = 512;
    private const int ExternalRulePromptHintsMaxCount = 2048;
    /// <summary>
    /// Name of the Windows Firewall event log channel, the kind of channel an EventLogWatcher such
    /// as _firewallWatcher subscribes to.
    /// </summary>
    private const string FirewallLogChannel = "Microsoft-Windows-Windows Firewall With Advanced Security/Firewall";
    private const string LockdownServiceName = "GarvaTor";
    private const string LockdownServiceRegistryPath = @"SYSTEM\CurrentControlSet\Services\GarvaTor";
    /// <summary>
    /// Standard Win32 error codes: 1060 means the service does not exist, and 1072 means it has
    /// been marked for deletion.
    /// </summary>
    private const int Win32ErrorServiceDoesNotExist = 1060;
    private const int Win32ErrorServiceMarkedForDelete = 1072;

    private readonly IFirewallAdapter _firewallAdapter;
    private readonly ServiceRuntimeState _runtimeState;
    private readonly CriticalAlertStore _criticalAlertStore;
    private readonly IEventRepository? _eventRepository;
    private readonly EphemeralRuleManager? _ephemeralRuleManager;
    private readonly string _statePath;
    /// <summary>
    /// Guards _running, _disabledRuleNames and the three allowed-external sets, as the shown
    /// properties and methods use it.
    /// </summary>
    private readonly object _sync = new();
    private readonly HashSet<string> _disabledRuleNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _allowedExternalApps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds AppIdentity.NormalizeForKey forms, which are filtered against; _allowedExternalApps
    /// holds the storage forms shown to users.
    /// </summary>
    private readonly HashSet<string> _allowedExternalAppKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _allowedExternalRuleNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _externalRulePromptSync = new();
    private readonly Dictionary<string, PendingExternalRulePrompt> _pendingExternalRulePrompts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ExternalRulePromptHint> _externalRulePromptHints = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _managedRulesSync = new();
    /// <summary>
    /// Starts empty and flagged dirty, so nothing counts as a known managed rule until a snapshot
    /// is built.
    /// </summary>
    private Dictionary<string, FirewallRuleInfo> _expectedManagedRules = new(StringComparer.OrdinalIgnoreCase);
    private bool _managedRulesSnapshotDirty = true;
    private readonly object _watcherSync = new();
    /// <summary>
    /// Many producers may post scan signals but only one consumer reads them. The channel is
    /// unbounded, so writes do not wait for space, and continuations do not run inline on the
    /// writer's thread.
    /// </summary>
    private readonly Channel<bool> _scanSignals = Channel.CreateUnbounded<bool>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false,
        AllowSynchronousContinuations = false,
    });

    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private EventLogWatcher? _firewallWatcher;
    private bool _firewallWatcherAvailable;
    private bool _running;
    private bool _autoStartEnabled;
    private long _pendingSignals;
    private DateTimeOffset _lastSignalUtc = DateTimeOffset.MinValue;
    private long _signalsAccepted;
    private long _signalsDroppedDebounce;
    private long _signalsDroppedNotRunning;
    private long _signalsDroppedWriteFailed;
    private long _scanRuns;
    private long _scanSuccess;
    private long _scanFailed;
    private long _scansBySignal;
    private long _scansByTimeout;
    private long _scanDurationTotalMs;
    private long _lastScanDurationMs;
    private long _maxScanDurationMs;
    private long _lastScanDisabledRules;
    private long _disabledRulesAccumulated;
    private long _lastScanStartedUnixMs;
    private long _lastScanCompletedUnixMs;
    private int _lastScanUsedSignal;
    private int _lastScanSuccessFlag;
    private long _watcherStartFailures;
    private long _targetedDisableAttempts;
    private long _targetedDisableSuccess;
    private long _targetedDisableFailures;
    private long _targetedRulesQueued;
    private long _targetedRulesDisabled;
    private readonly object _targetRuleSync = new();
    private readonly HashSet<string> _pendingTargetedRuleNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _pendingTargetedRuleAppIdentityHints = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _pendingTargetedRuleDisplayNameHints = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _detectedExternalAppsSync = new();
    private readonly Dictionary<string, DateTimeOffset> _detectedExternalApps = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _serviceIntegritySync = new();
    private long _serviceIntegrityChecks;
    private long _serviceIntegrityHealthy;
    private long _serviceIntegrityFailures;
    private int _serviceMarkedForDelete;
    private long _serviceLastCheckedUnixMs;
    private long _serviceLastIssueLogUnixMs;
    private long _serviceIntegrityNextProbeUnixMs;
    private readonly object _diagSync = new();
    private string _lastScanMessage = string.Empty;
    private string _lastScanError = string.Empty;
    private int _configuredSafetyScanIntervalSeconds = GreenSafetyScanIntervalSeconds;
    private int _configuredSignalDebounceMilliseconds = GreenSignalDebounceMilliseconds;
    private string _configuredMode = "green";
    private TimeSpan _currentSignaledSafetyScanInterval = TimeSpan.FromSeconds(GreenSafetyScanIntervalSeconds);
    private DateTimeOffset _firewallStateCorrectionBackoffUntilUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// These flags start at 1, matching _serviceLastObservedStatus starting as Running, so the
    /// service is assumed present and running until observed otherwise.
    /// </summary>
    private int _serviceScmEntryPresent = 1;
    private int _serviceRegistryEntryPresent = 1;
    private int _serviceRunning = 1;
    private string _serviceLastObservedStatus = ServiceControllerStatus.Running.ToString();
    private string _serviceLastIssue = string.Empty;
    private string _serviceLastLoggedIssue = string.Empty;

    /// <summary>
    /// _statePath is resolved before LoadState is called, so that call already sees the final path.
    /// </summary>
    internal LockdownGuardian(
        IFirewallAdapter firewallAdapter,
        ServiceRuntimeState runtimeState,
        CriticalAlertStore criticalAlertStore,
        IEventRepository? eventRepository = null,
        EphemeralRuleManager? ephemeralRuleManager = null,
        string? statePath = null)
    {
        _firewallAdapter = firewallAdapter;
        _runtimeState = runtimeState;
        _criticalAlertStore = criticalAlertStore;
        _eventRepository = eventRepository;
        _ephemeralRuleManager = ephemeralRuleManager;
        _statePath = ResolveStatePath(statePath);
        LoadState();
    }

    public bool IsRunning
    {
        get
        {
            lock (_sync)
            {
                // Reports true even when the loop is stopped, as long as any rule is still
                // disabled; for example, _running false with 3 disabled names still returns true.
                return _running || _disabledRuleNames.Count > 0;
            }
        }
    }

    public int DisabledRuleCount
    {
        get
        {
            lock (_sync)
            {
                return _disabledRuleNames.Count;
            }
        }
    }

    public IReadOnlyList<string> GetDetectedExternalAppIdentities()
    {
        // The allowed keys are copied under _sync first, so this method never holds _sync and
        // _detectedExternalAppsSync at the same time.
        var allowedKeys = SnapshotAllowedExternalAppKeys();
        lock (_detectedExternalAppsSync)
        {
            PruneDetectedExternalAppsLocked(DateTimeOffset.UtcNow);
            // Stale entries are pruned, already-allowed apps are dropped by normalized key, and
            // the rest are ordered newest first with name as tie-breaker. For example, X seen at
            // 10:05 and Y at 10:01 gives [X, Y].
            return _detectedExternalApps
                .Where(x => !allowedKeys.Contains(AppIdentity.NormalizeForKey(x.Key)))
                .OrderByDescending(x => x.Value)
                .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Key)
                .ToList();
        }
    }

    public IReadOnlyList<string> GetAllowedExternalAppIdentities()
    {
        lock (_sync)
        {
            // Returns a sorted copy, so callers can enumerate it after the lock is released.
            return _allowedExternalApps
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public IReadOnlyList<ExternalRulePromptSnapshot> GetPendingExternalRulePrompts()
    {
        lock (_externalRulePromptSync)
        {
            // Prompts that now match an expected managed rule are hidden from the result, not
            // removed from the dictionary.
            return _pendingExternalRulePrompts.Values
                .Where(x => !IsExpectedManagedRule(x.RuleName, x.DisplayName))
                .OrderByDescending(x => x.LastSeenUtc)
                .ThenBy(x => x.RuleName, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.ToSnapshot())
                .ToList();
        }
    }

    public async Task<(bool Success, string Message)> AllowLockedAppAsync(string appIdentity, CancellationToken cancellationToken)
    {
        // Both forms must be non-blank. The storage form is persisted and shown, while the key
        // form is used for all matching against rule identities.
        var normalizedIdentity = AppIdentity.NormalizeForStorage(appIdentity ?? string.Empty);
        var normalizedKey = AppIdentity.NormalizeForKey(normalizedIdentity);
        if (string.IsNullOrWhiteSpace(normalizedIdentity) || string.IsNullOrWhiteSpace(normalizedKey))
        {
            return (false, "Invalid app identity.");
        }

        bool changed;
        lock (_sync)
        {
            changed = _allowedExternalApps.Add(normalizedIdentity);
            _allowedExternalAppKeys.Add(normalizedKey);
        }
        // The app drops out of the detected list at once, not at the next scan.
        RemoveDetectedExternalAppByKey(normalizedKey);

        var removedDisabledRuleCount = 0;
        // Works on a copy of the disabled names, so scans can change the live set while the
        // firewall queries are awaited.
        var disabledSnapshot = SnapshotDisabledRuleNames();
        if (disabledSnapshot.Count > 0)
        {
            try
            {
                // Asks the firewall for each disabled rule's app identity. Rules missing from the
                // result, or whose identity normalizes to a different key, stay disabled. For
                // example, if rules A, B and C are disabled and only A and C map to this app,
                // toEnable is [A, C].
                var infoByRule = await _firewallAdapter.QueryRuleAppIdentitiesByNameAsync(disabledSnapshot, cancellationToken);
                var toEnable = disabledSnapshot
                    .Where(ruleName => infoByRule.TryGetValue(ruleName, out var identity) &&
                                       normalizedKey.Equals(
                                           AppIdentity.NormalizeForKey(identity ?? string.Empty),
                                           StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (toEnable.Count > 0)
                {
                    // Names are dropped from the disabled set only after the enable call reports
                    // success, so a failed call leaves them tracked for later retries.
                    var enableResult = await _firewallAdapter.SetRulesEnabledByNameAsync(toEnable, enabled: true, cancellationToken);
                    if (enableResult.Success)
                    {
                        removedDisabledRuleCount = RemoveDisabledRuleNames(toEnable);
                    }
                }
            }
            catch
            {
                // Best effort; app allow is still saved for future scans.
            }
        }

        // State is saved if the allow list grew or rules were re-enabled; a repeat call that
        // changed nothing skips the write.
        if (changed || removedDisabledRuleCount > 0)
        {
            SaveState();
        }
        // This runs even when nothing changed, so a repeat allow still prompts a fresh look at the
        // rules.
        NotifyFirewallRulesMayHaveChanged();
        if (removedDisabledRuleCount > 0)
        {
            // The re-enable message wins over the saved or already-exists messages whenever at
            // least one rule was turned back on.
            return (true, $"Lockdown override saved. Re-enabled {removedDisabledRuleCount} rule(s) for this app.");
        }

        return changed
            ? (true, "Lockdown override saved for this app.")
            : (true, "Lockdown override already exists for this app.");
    }

    public (bool Success, string Message) AllowExternalRuleName(string ruleName)
    {
        // Only surrounding whitespace is trimmed. Because the set ignores case, "Rule1" and
        // "rule1" count as the same override, and the second call reports that it already exists.
        var normalizedRuleName = (ruleName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedRuleName))
        {
            return (false, "Invalid rule name.");
        }

        bool changed;
        lock (_sync)
        {
            changed = _allowedExternalRuleNames.Add(normalizedRuleName);
        }

        if (changed)
        {
            SaveState();
        }

        // The notify call happens whether or not the name was new, as in AllowLockedAppAsync.
        NotifyFirewallRulesMayHaveChanged();
        return changed
            ? (true, "Lockdown rule-name override saved.")
            : (true, "Lockdown rule-name override already exists.");
    }
}
