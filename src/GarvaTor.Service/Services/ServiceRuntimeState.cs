/*
 * Keeps the service's runtime settings in memory and persists them to one JSON file. On/off flags
 * live in int fields that are read and swapped with Interlocked; string and map settings sit
 * behind two separate locks, and a third lock serializes every change. A change follows one path:
 * copy the live values into a MutableRuntimeState, run the caller's edit, normalize, write the
 * file, and copy back to the live fields only if the write succeeded. The staging variant skips
 * the write. The constructor loads the file once; an unreadable file is renamed aside and the
 * defaults stay. The blocklist on/monitor flags and level mask are always re-derived from the
 * per-level mode map.
 */
using System.Globalization;

namespace GarvaTor.Service.Services;

/// <summary>
/// The constructor reads the state file synchronously, so building an instance does file I/O, and
/// every later commit writes to that same path.
/// </summary>
public sealed class ServiceRuntimeState
{
    public DateTimeOffset StartedAtUtc { get; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Held in memory only: it is neither captured into MutableRuntimeState nor written to the
    /// state file, so each new instance starts again at 90.
    /// </summary>
    public int RetentionDays { get; private set; } = 90;

    /// <summary>
    /// Flags are ints holding 0 or 1 so they can be read and replaced with Interlocked without a
    /// lock. Getters use CompareExchange(ref x, 0, 0), which returns the current value and writes
    /// only when the value is already 0.
    /// </summary>
    private int _serviceStopLockEnabled;
    private int _serviceMaintenanceEnabled;
    private int _recordStatefulFlowEnabled;
    private int _excludeLocalHostPermanentStorageEnabled;
    private int _networkHealthPaused;
    private int _blocklistEnabled;
    /// <summary>
    /// Starts at 1 even though every level mode starts as "disable". With no state file nothing
    /// recomputes it until the first capture, where NormalizeMutableState derives it from the level
    /// map.
    /// </summary>
    private int _blocklistMonitorEnabled = 1;
    private int _contentFilterEnabled;
    private int _contentFilterMonitorEnabled;
    private int _contentFilterDnsHistoryEnabled;
    /// <summary>
    /// Matches the "?? true" default used in LoadState when the file lacks this property.
    /// </summary>
    private int _contentFilterCustomDomainsEnabled = 1;
    private int _contentFilterDnsLockdownEnabled;
    /// <summary>
    /// Only "off" or "external" after normalization, because NormalizeIpv6BlockMode maps "all" to
    /// "external".
    /// </summary>
    private string _ipv6BlockMode = "off";
    /// <summary>
    /// LoadState keeps this default list when the file's value is blank. An explicitly empty list
    /// set through a commit stays empty, because the parse-then-build normalization never returns
    /// null and so never reaches a fallback.
    /// </summary>
    private string _contentFilterCategoriesCsv = "fakenews,porn,gambling,social,malware";
    private string _contentFilterCustomDomainsCsv = string.Empty;
    private string _contentFilterExcludedDomainsCsv = string.Empty;
    private string _contentFilterSecureUpstreamProvider = string.Empty;
    /// <summary>
    /// Bit n-1 stands for level n. For example, 0b0101 is levels 1 and 3. After normalization only
    /// the low four bits are kept, and the mask is never 0.
    /// </summary>
    private int _blocklistLevelMask = 1;
    private readonly string _statePath;
    /// <summary>
    /// Guards the level-mode map, the custom mode, the custom URLs, the inline text and the
    /// whitelist. These fields are always read or written together under it.
    /// </summary>
    private readonly object _blocklistConfigSync = new();
    /// <summary>
    /// After normalization the map always has exactly the keys 1 to 4, each mapped to "disable",
    /// "identify" or "enforce".
    /// </summary>
    private Dictionary<int, string> _blocklistLevelModes = DefaultBlocklistLevelModes();
    private string _blocklistCustomMode = "disable";
    private string _blocklistCustomUrlsCsv = string.Empty;
    private string _blocklistCustomInlineText = string.Empty;
    private string _blocklistWhitelistIpsCsv = string.Empty;
    /// <summary>
    /// Guards the IPv6 mode, the content-filter strings and the desired-firewall fields, despite
    /// covering more than firewall state.
    /// </summary>
    private readonly object _desiredFirewallStateSync = new();
    /// <summary>
    /// Serializes every commit and save, and guards the load/save error text and the last-saved
    /// time. Code holding it may then take the two other locks, never the reverse. The Mark*
    /// helpers re-enter it safely because C# locks are reentrant.
    /// </summary>
    private readonly object _persistenceSync = new();
    private string _lastStateLoadError = string.Empty;
    private string _lastStateSaveError = string.Empty;
    private string _lastStateSavedUtc = string.Empty;
    /// <summary>
    /// Unix-millisecond deadline before which optional background firewall work is held off. The
    /// value 0 means no deferral, since any current time is at or past it.
    /// </summary>
    private long _optionalFirewallBackgroundBlockedUntilUnixMs;
    /// <summary>
    /// The *Known flags tell "never set" apart from a stored false. The Seed* methods fill a value
    /// only while its flag is still false.
    /// </summary>
    private bool _desiredProfilesEnabledKnown;
    private bool _desiredProfilesEnabled;
    private bool _desiredDefaultOutboundBlockKnown;
    private bool _desiredDefaultOutboundBlock;

    public ServiceRuntimeState(string? statePath = null)
    {
        _statePath = ResolveStatePath(statePath);
        // LoadState catches every exception, so a missing, empty or corrupt file never fails
        // construction; the defaults above simply remain.
        LoadState();
    }

    public bool ServiceStopLockEnabled => Interlocked.CompareExchange(ref _serviceStopLockEnabled, 0, 0) != 0;
    public bool ServiceMaintenanceEnabled => Interlocked.CompareExchange(ref _serviceMaintenanceEnabled, 0, 0) != 0;
    public bool RecordStatefulFlowEnabled => Interlocked.CompareExchange(ref _recordStatefulFlowEnabled, 0, 0) != 0;
    public bool ExcludeLocalHostPermanentStorageEnabled => Interlocked.CompareExchange(ref _excludeLocalHostPermanentStorageEnabled, 0, 0) != 0;
    public bool NetworkHealthPaused => Interlocked.CompareExchange(ref _networkHealthPaused, 0, 0) != 0;
    public bool BlocklistEnabled => Interlocked.CompareExchange(ref _blocklistEnabled, 0, 0) != 0;
    public bool BlocklistMonitorEnabled => Interlocked.CompareExchange(ref _blocklistMonitorEnabled, 0, 0) != 0;
    public bool ContentFilterEnabled => Interlocked.CompareExchange(ref _contentFilterEnabled, 0, 0) != 0;
    public bool ContentFilterMonitorEnabled => Interlocked.CompareExchange(ref _contentFilterMonitorEnabled, 0, 0) != 0;
    public bool ContentFilterDnsHistoryEnabled => Interlocked.CompareExchange(ref _contentFilterDnsHistoryEnabled, 0, 0) != 0;
    public bool ContentFilterCustomDomainsEnabled => Interlocked.CompareExchange(ref _contentFilterCustomDomainsEnabled, 0, 0) != 0;
    public bool ContentFilterDnsLockdownEnabled => Interlocked.CompareExchange(ref _contentFilterDnsLockdownEnabled, 0, 0) != 0;
    /// <summary>
    /// Normalizes again on read, so callers only ever see "off" or "external".
    /// </summary>
    public string Ipv6BlockMode { get { lock (_desiredFirewallStateSync) return NormalizeIpv6BlockMode(_ipv6BlockMode); } }
    public string ContentFilterCategoriesCsv { get { lock (_desiredFirewallStateSync) return _contentFilterCategoriesCsv; } }
    public string ContentFilterCustomDomainsCsv { get { lock (_desiredFirewallStateSync) return _contentFilterCustomDomainsCsv; } }
    public string ContentFilterExcludedDomainsCsv { get { lock (_desiredFirewallStateSync) return _contentFilterExcludedDomainsCsv; } }
    /// <summary>
    /// Each read parses the stored CSV into a new list, so callers may keep or change the result
    /// freely.
    /// </summary>
    public IReadOnlyList<string> ContentFilterCategories => ParseCsvTokens(ContentFilterCategoriesCsv);
    public IReadOnlyList<string> ContentFilterCustomDomains => ParseCsvTokens(ContentFilterCustomDomainsCsv);
    public IReadOnlyList<string> ContentFilterExcludedDomains => ParseCsvTokens(ContentFilterExcludedDomainsCsv);
    public string ContentFilterSecureUpstreamProvider { get { lock (_desiredFirewallStateSync) return _contentFilterSecureUpstreamProvider; } }
    /// <summary>
    /// Example: a stored 0 would read as 1, and 0b10110 would read as 0b0110 (levels 2 and 3).
    /// </summary>
    public int BlocklistLevelMask => NormalizeBlocklistLevelMask(Interlocked.CompareExchange(ref _blocklistLevelMask, 0, 0));
    public IReadOnlyList<int> BlocklistLevels => LevelsFromMask(BlocklistLevelMask);
    /// <summary>
    /// Highest selected level. For example, mask 0b0110 gives levels [2, 3] and returns 3.
    /// </summary>
    public int BlocklistLevel => MaxLevelFromMask(BlocklistLevelMask);
    /// <summary>
    /// Same value as BlocklistEnabled under another name; the state file also writes it alongside.
    /// </summary>
    public bool SpamhausDropEnabled => BlocklistEnabled;
    /// <summary>
    /// Returns a copy made under the lock, so callers cannot change the live map or see it change
    /// mid-read.
    /// </summary>
    public IReadOnlyDictionary<int, string> BlocklistLevelModes { get { lock (_blocklistConfigSync) return new Dictionary<int, string>(_blocklistLevelModes); } }
    /// <summary>
    /// Levels whose mode is "identify" or "enforce". For example, {1:enforce, 2:identify,
    /// 3:disable, 4:disable} gives [1, 2], while BlocklistEnforcedLevels gives only [1].
    /// </summary>
    public IReadOnlyList<int> BlocklistMonitorLevels
    {
        get
        {
            lock (_blocklistConfigSync)
                return _blocklistLevelModes
                    .Where(static kv => IsBlocklistModeActive(kv.Value))
                    .Select(static kv => ClampBlocklistLevel(kv.Key))
                    .Distinct()
                    .OrderBy(static x => x)
                    .ToList();
        }
    }

    public IReadOnlyList<int> BlocklistEnforcedLevels
    {
        get
        {
            lock (_blocklistConfigSync)
                return _blocklistLevelModes
                    .Where(static kv => string.Equals(NormalizeBlocklistMode(kv.Value), "enforce", StringComparison.OrdinalIgnoreCase))
                    .Select(static kv => ClampBlocklistLevel(kv.Key))
                    .Distinct()
                    .OrderBy(static x => x)
                    .ToList();
        }
    }

    public string BlocklistCustomMode { get { lock (_blocklistConfigSync) return _blocklistCustomMode; } }
    /// <summary>
    /// Parses the stored newline-joined text on each read; case is kept and duplicates are dropped
    /// ignoring case.
    /// </summary>
    public IReadOnlyList<string> BlocklistCustomUrls { get { lock (_blocklistConfigSync) return ParseLooseTokens(_blocklistCustomUrlsCsv); } }
    public string BlocklistCustomInlineText { get { lock (_blocklistConfigSync) return _blocklistCustomInlineText; } }
    /// <summary>
    /// Entries are already canonical addresses or CIDR networks, because normalization rewrote them
    /// before storing.
    /// </summary>
    public IReadOnlyList<string> BlocklistWhitelistIps { get { lock (_blocklistConfigSync) return ParseWhitelistTokens(_blocklistWhitelistIpsCsv); } }
    /// <summary>
    /// True for custom mode "identify" or "enforce"; "enforce" also makes BlocklistCustomEnforced
    /// true.
    /// </summary>
    public bool BlocklistCustomMonitorEnabled => IsBlocklistModeActive(BlocklistCustomMode);
    public bool BlocklistCustomEnforced => string.Equals(BlocklistCustomMode, "enforce", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Values below 1 are raised to 1, so 0 or -5 both give 1. The new value is not persisted.
    /// </summary>
    public void SetRetentionDays(int days) => RetentionDays = Math.Max(1, days);
    /// <summary>
    /// The Set* wrappers drop the error text. If the file write fails, the live value stays
    /// unchanged and the caller is not told; the failure only shows in
    /// GetPersistenceHealthSnapshot.
    /// </summary>
    public void SetServiceStopLockEnabled(bool enabled) => TrySetServiceStopLockEnabled(enabled, out _);
    public void SetServiceMaintenanceEnabled(bool enabled) => TrySetServiceMaintenanceEnabled(enabled, out _);
    public void SetRecordStatefulFlowEnabled(bool enabled) => TrySetRecordStatefulFlowEnabled(enabled, out _);
    public void SetExcludeLocalHostPermanentStorageEnabled(bool enabled) => TrySetExcludeLocalHostPermanentStorageEnabled(enabled, out _);
    public void SetNetworkHealthPaused(bool enabled) => TrySetNetworkHealthPaused(enabled, out _);
    public void SetIpv6BlockMode(string mode) => TrySetIpv6BlockMode(mode, out _);
    /// <summary>
    /// Passing the same value twice makes true put the active levels into "enforce" and false put
    /// every level into "disable".
    /// </summary>
    public void SetBlocklistEnabled(bool enabled) => SetBlocklistMode(enabled, enabled);

    public void SetBlocklistConfig(
        IDictionary<int, string>? levelModes,
        string? customMode,
        IEnumerable<string>? customUrls,
        string? customInlineText,
        IEnumerable<string>? whitelistIps)
        => TrySetBlocklistConfig(levelModes, customMode, customUrls, customInlineText, whitelistIps, out _);

    public void SetBlocklistMode(bool enforceEnabled, bool monitorEnabled)
        => TrySetBlocklistMode(enforceEnabled, monitorEnabled, out _);

    /// <summary>
    /// Never passes enforce. So true turns every active level, including enforcing ones, into
    /// "identify", and false disables all levels.
    /// </summary>
    public void SetBlocklistMonitorEnabled(bool enabled) => SetBlocklistMode(false, enabled);

    public void SetContentFilterConfig(bool enabled, bool monitorEnabled, bool dnsHistoryEnabled, bool customDomainsEnabled, bool dnsLockdownEnabled, IEnumerable<string>? categories, IEnumerable<string>? customDomains, IEnumerable<string>? excludedDomains, string? secureUpstreamProvider)
        => TrySetContentFilterConfig(enabled, monitorEnabled, dnsHistoryEnabled, customDomainsEnabled, dnsLockdownEnabled, categories, customDomains, excludedDomains, secureUpstreamProvider, out _);

    /// <summary>
    /// The level is clamped first. For example, 7 selects only level 4, and every other level
    /// becomes "disable".
    /// </summary>
    public void SetBlocklistLevel(int level) => SetBlocklistLevels(new[] { ClampBlocklistLevel(level) });

    public void SetBlocklistLevels(IEnumerable<int>? levels) => TrySetBlocklistLevels(levels, out _);
    public void SetSpamhausDropEnabled(bool enabled) => SetBlocklistEnabled(enabled);
    public void SetDesiredProfilesEnabled(bool enabled) => TrySetDesiredProfilesEnabled(enabled, out _);
    public void SetDesiredDefaultOutboundBlock(bool block) => TrySetDesiredDefaultOutboundBlock(block, out _);

    /// <summary>
    /// Writes the live fields directly instead of going through TryCommitState. The seeded value
    /// therefore stays in memory even when the save after it fails. A value already known, from the
    /// file or from an earlier call, is never replaced.
    /// </summary>
    public void SeedDesiredProfilesEnabled(bool enabled)
    {
        var shouldPersist = false;
        lock (_desiredFirewallStateSync)
        {
            if (_desiredProfilesEnabledKnown)
                return;
            _desiredProfilesEnabledKnown = true;
            _desiredProfilesEnabled = enabled;
            shouldPersist = true;
        }

        // Saving happens after leaving _desiredFirewallStateSync. This keeps the lock order of
        // _persistenceSync first, then the inner lock, which CaptureMutableState relies on.
        if (shouldPersist)
            TrySaveCurrentState(out _);
    }

    public void SeedDesiredDefaultOutboundBlock(bool block)
    {
        var shouldPersist = false;
        lock (_desiredFirewallStateSync)
        {
            if (_desiredDefaultOutboundBlockKnown)
                return;
            _desiredDefaultOutboundBlockKnown = true;
            _desiredDefaultOutboundBlock = block;
            shouldPersist = true;
        }

        if (shouldPersist)
            TrySaveCurrentState(out _);
    }

    /// <summary>
    /// Reads all four values under one lock, so a Known flag and its value always come from the
    /// same moment.
    /// </summary>
    public DesiredFirewallStateSnapshot GetDesiredFirewallStateSnapshot()
    {
        lock (_desiredFirewallStateSync)
        {
            return new DesiredFirewallStateSnapshot(
                _desiredProfilesEnabledKnown,
                _desiredProfilesEnabled,
                _desiredDefaultOutboundBlockKnown,
                _desiredDefaultOutboundBlock);
        }
    }

    /// <summary>
    /// Can only push the deadline later, never earlier. For example, with a deadline 30 s ahead, a
    /// request for 10 s returns unchanged, while one for 60 s moves the deadline. A negative or
    /// zero duration becomes "now".
    /// </summary>
    public void DeferOptionalFirewallBackgroundWork(TimeSpan duration)
    {
        var normalized = duration <= TimeSpan.Zero ? TimeSpan.Zero : duration;
        var requestedUntilUnixMs = DateTimeOffset.UtcNow.Add(normalized).ToUnixTimeMilliseconds();
        while (true)
        {
            var currentUntilUnixMs = Interlocked.Read(ref _optionalFirewallBackgroundBlockedUntilUnixMs);
            if (currentUntilUnixMs >= requestedUntilUnixMs)
                return;

            // Compare-and-swap succeeds only if no other thread changed the deadline since the
            // read. Otherwise the loop re-reads, and it stops as soon as the stored deadline is
            // already at or past the request.
            if (Interlocked.CompareExchange(
                    ref _optionalFirewallBackgroundBlockedUntilUnixMs,
                    requestedUntilUnixMs,
                    currentUntilUnixMs) == currentUntilUnixMs)
            {
                return;
            }
        }
    }

    public bool IsOptionalFirewallBackgroundAllowed()
    {
        var nowUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Allowed exactly at the deadline, because the comparison is greater-or-equal.
        return nowUnixMs >= Interlocked.Read(ref _optionalFirewallBackgroundBlockedUntilUnixMs);
    }

    public TimeSpan GetOptionalFirewallBackgroundDelayRemaining()
    {
        var nowUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var remainingMs = Interlocked.Read(ref _optionalFirewallBackgroundBlockedUntilUnixMs) - nowUnixMs;
        // Past deadlines give TimeSpan.Zero rather than a negative span.
        return remainingMs <= 0 ? TimeSpan.Zero : TimeSpan.FromMilliseconds(remainingMs);
    }

    /// <summary>
    /// The file is written before memory is updated. On false, the live state is untouched and
    /// error holds the exception message.
    /// </summary>
    public bool TrySetServiceStopLockEnabled(bool enabled, out string error)
        => TryCommitState(state => state.ServiceStopLockEnabled = enabled, out error);

    public bool TrySetServiceMaintenanceEnabled(bool enabled, out string error)
        => TryCommitState(state => state.ServiceMaintenanceEnabled = enabled, out error);

    public bool TrySetRecordStatefulFlowEnabled(bool enabled, out string error)
        => TryCommitState(state => state.RecordStatefulFlowEnabled = enabled, out error);

    public bool TrySetExcludeLocalHostPermanentStorageEnabled(bool enabled, out string error)
        => TryCommitState(state => state.ExcludeLocalHostPermanentStorageEnabled = enabled, out error);

    public bool TrySetNetworkHealthPaused(bool enabled, out string error)
        => TryCommitState(state => state.NetworkHealthPaused = enabled, out error);

    public bool TrySetIpv6BlockMode(string mode, out string error)
        => TryCommitState(state => state.Ipv6BlockMode = NormalizeIpv6BlockMode(mode), out error);

    /// <summary>
    /// A null levelModes disables all levels; it does not keep the current map. A null customMode
    /// becomes "disable" and null inline text becomes empty, but null customUrls or whitelistIps
    /// keep their current lists. Explicit empty sequences clear those lists.
    /// </summary>
    public bool TrySetBlocklistConfig(
        IDictionary<int, string>? levelModes,
        string? customMode,
        IEnumerable<string>? customUrls,
        string? customInlineText,
        IEnumerable<string>? whitelistIps,
        out string error)
    {
        return TryCommitState(state =>
        {
            state.BlocklistLevelModes = NormalizeBlocklistLevelModes(levelModes);
            state.BlocklistCustomMode = NormalizeBlocklistMode(customMode);
            // The current CSV is passed as the fallback; it is used only when customUrls is null.
            state.BlocklistCustomUrlsCsv = BuildLooseTokens(customUrls, state.BlocklistCustomUrlsCsv);
            state.BlocklistCustomInlineText = NormalizeInlineText(customInlineText);
            state.BlocklistWhitelistIpsCsv = BuildWhitelistTokens(whitelistIps, state.BlocklistWhitelistIpsCsv);
            NormalizeMutableState(state);
        }, out error);
    }

    /// <summary>
    /// Keeps the currently active levels and gives them all one mode. For example, {1:disable,
    /// 2:enforce, 3:identify, 4:disable} with enforce=false and monitor=true becomes {2:identify,
    /// 3:identify}, with the rest disabled.
    /// </summary>
    public bool TrySetBlocklistMode(bool enforceEnabled, bool monitorEnabled, out string error)
    {
        return TryCommitState(state =>
        {
            var currentMap = NormalizeBlocklistLevelModes(state.BlocklistLevelModes);
            var fallbackLevels = currentMap
                .Where(static kv => IsBlocklistModeActive(kv.Value))
                .Select(static kv => ClampBlocklistLevel(kv.Key))
                .Distinct()
                .OrderBy(static x => x)
                .ToList();
            // When no level is active, the mask already normalizes to level 1, so re-enabling
            // after a full disable selects level 1 only.
            if (fallbackLevels.Count == 0)
                fallbackLevels = LevelsFromMask(state.BlocklistLevelMask).ToList();
            if (fallbackLevels.Count == 0)
                fallbackLevels.Add(1);

            // enforce=true always wins. Otherwise monitor gives "identify", and both false give
            // "disable" for every level, which also forgets which levels had been chosen.
            var mode = enforceEnabled ? "enforce" : (enforceEnabled || monitorEnabled ? "identify" : "disable");
            // Loops over a copy of the keys so the values can be rewritten inside the loop. Levels
            // not selected are reset to "disable".
            foreach (var level in currentMap.Keys.ToList())
                currentMap[level] = fallbackLevels.Contains(level) ? mode : "disable";
            state.BlocklistLevelModes = currentMap;
            NormalizeMutableState(state);
        }, out error);
    }

    /// <summary>
    /// ContentFilterMonitorEnabled is forced on whenever the filter is enabled. Null category or
    /// domain sequences keep the current lists, while empty ones clear them. An unknown upstream
    /// provider name becomes empty.
    /// </summary>
    public bool TrySetContentFilterConfig(bool enabled, bool monitorEnabled, bool dnsHistoryEnabled, bool customDomainsEnabled, bool dnsLockdownEnabled, IEnumerable<string>? categories, IEnumerable<string>? customDomains, IEnumerable<string>? excludedDomains, string? secureUpstreamProvider, out string error)
        => TryCommitState(state => { state.ContentFilterEnabled = enabled; state.ContentFilterMonitorEnabled = enabled || monitorEnabled; state.ContentFilterDnsHistoryEnabled = dnsHistoryEnabled; state.ContentFilterCustomDomainsEnabled = customDomainsEnabled; state.ContentFilterDnsLockdownEnabled = dnsLockdownEnabled; state.ContentFilterCategoriesCsv = BuildCsvTokens(categories, state.ContentFilterCategoriesCsv); state.ContentFilterCustomDomainsCsv = BuildCsvTokens(customDomains, state.ContentFilterCustomDomainsCsv); state.ContentFilterExcludedDomainsCsv = BuildCsvTokens(excludedDomains, state.ContentFilterExcludedDomainsCsv); state.ContentFilterSecureUpstreamProvider = NormalizeSecureUpstreamProvider(secureUpstreamProvider); NormalizeMutableState(state); }, out error);

    /// <summary>
    /// Makes the same changes as TrySetContentFilterConfig but only in memory. The file is not
    /// written and the save-health fields are not touched. Any later commit or TrySaveCurrentState
    /// captures the live state, so staged values are written out then.
    /// </summary>
    public bool TryStageContentFilterConfig(bool enabled, bool monitorEnabled, bool dnsHistoryEnabled, bool customDomainsEnabled, bool dnsLockdownEnabled, IEnumerable<string>? categories, IEnumerable<string>? customDomains, IEnumerable<string>? excludedDomains, string? secureUpstreamProvider, out string error)
        => TryApplyTransientState(state => { state.ContentFilterEnabled = enabled; state.ContentFilterMonitorEnabled = enabled || monitorEnabled; state.ContentFilterDnsHistoryEnabled = dnsHistoryEnabled; state.ContentFilterCustomDomainsEnabled = customDomainsEnabled; state.ContentFilterDnsLockdownEnabled = dnsLockdownEnabled; state.ContentFilterCategoriesCsv = BuildCsvTokens(categories, state.ContentFilterCategoriesCsv); state.ContentFilterCustomDomainsCsv = BuildCsvTokens(customDomains, state.ContentFilterCustomDomainsCsv); state.ContentFilterExcludedDomainsCsv = BuildCsvTokens(excludedDomains, state.ContentFilterExcludedDomainsCsv); state.ContentFilterSecureUpstreamProvider = NormalizeSecureUpstreamProvider(secureUpstreamProvider); NormalizeMutableState(state); }, out error);

    /// <summary>
    /// Applies the current overall blocklist mode to the chosen levels and disables the rest. With
    /// everything disabled, the chosen levels stay "disable". An empty or null set disables all
    /// levels. Mixed modes collapse: {1:enforce, 2:identify} with levels [1, 2] becomes enforce on
    /// both.
    /// </summary>
    public bool TrySetBlocklistLevels(IEnumerable<int>? levels, out string error)
    {
        return TryCommitState(state =>
        {
            var normalizedLevels = NormalizeLevelsAllowEmpty(levels);
            var currentMap = NormalizeBlocklistLevelModes(state.BlocklistLevelModes);
            // BlocklistEnabled also counts a custom mode of "enforce". So with custom enforcing
            // and no level enforcing, the chosen levels still get "enforce".
            var mode = state.BlocklistEnabled ? "enforce"
                : state.BlocklistMonitorEnabled ? "identify"
                : "disable";
            foreach (var level in currentMap.Keys.ToList())
                currentMap[level] = normalizedLevels.Contains(level) ? mode : "disable";
            state.BlocklistLevelModes = currentMap;
            NormalizeMutableState(state);
        }, out error);
    }

    /// <summary>
    /// Also marks the value as known, so later SeedDesiredProfilesEnabled calls do nothing.
    /// </summary>
    public bool TrySetDesiredProfilesEnabled(bool enabled, out string error)
        => TryCommitState(state =>
        {
            state.DesiredProfilesEnabledKnown = true;
            state.DesiredProfilesEnabled = enabled;
        }, out error);

    public bool TrySetDesiredDefaultOutboundBlock(bool block, out string error)
        => TryCommitState(state =>
        {
            state.DesiredDefaultOutboundBlockKnown = true;
            state.DesiredDefaultOutboundBlock = block;
        }, out error);

    /// <summary>
    /// Writes the live state as it is now. It is used after seeding and refreshes the last-saved
    /// time or the save error.
    /// </summary>
    public bool TrySaveCurrentState(out string error)
    {
        lock (_persistenceSync)
        {
            var currentState = CaptureMutableState();
            return TryPersistState(currentState, out error);
        }
    }

    /// <summary>
    /// Healthy requires both error texts to be blank. The load error is cleared only inside
    /// LoadState, so after a failed load at construction the snapshot stays unhealthy even when
    /// later saves succeed.
    /// </summary>
    public PersistenceHealthSnapshot GetPersistenceHealthSnapshot()
    {
        lock (_persistenceSync)
        {
            var loadError = _lastStateLoadError;
            var saveError = _lastStateSaveError;
            return new PersistenceHealthSnapshot(
                Healthy: string.IsNullOrWhiteSpace(loadError) && string.IsNullOrWhiteSpace(saveError),
                LastLoadError: loadError,
                LastSaveError: saveError,
                LastSavedUtc: _lastStateSavedUtc,
                StatePath: _statePath);
        }
    }

    /// <summary>
    /// All commits share this lock, so two changes cannot interleave between capture and apply. An
    /// exception thrown by the mutate callback is not caught here; it leaves the lock and the live
    /// state untouched.
    /// </summary>
    private bool TryCommitState(Action<MutableRuntimeState> mutate, out string error)
    {
        lock (_persistenceSync)
        {
            var candidate = CaptureMutableState();
            mutate(candidate);
            // Normalizing after the callback re-derives the blocklist flags and mask from the
            // level map, so values the callback set for those three are overwritten.
            NormalizeMutableState(candidate);
            // Persisting before ApplyMutableState means memory never holds a change that the file
            // rejected.
            if (!TryPersistState(candidate, out error))
                return false;

            ApplyMutableState(candidate);
            return true;
        }
    }

    /// <summary>
    /// Exceptions from the callback or normalization are turned into the returned error text.
    /// Nothing is written, and the persistence health fields stay as they were.
    /// </summary>
    private bool TryApplyTransientState(Action<MutableRuntimeState> mutate, out string error)
    {
        lock (_persistenceSync)
        {
            try
            {
                var candidate = CaptureMutableState();
                mutate(candidate);
                NormalizeMutableState(candidate);
                ApplyMutableState(candidate);
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Reads the flags without a lock, then each locked group in turn. Each group is consistent
    /// within itself, and commits are kept apart by _persistenceSync, which every caller holds.
    /// </summary>
    private MutableRuntimeState CaptureMutableState()
    {
        var state = new MutableRuntimeState
        {
            ServiceStopLockEnabled = ServiceStopLockEnabled,
            ServiceMaintenanceEnabled = ServiceMaintenanceEnabled,
            RecordStatefulFlowEnabled = RecordStatefulFlowEnabled,
            ExcludeLocalHostPermanentStorageEnabled = ExcludeLocalHostPermanentStorageEnabled,
            NetworkHealthPaused = NetworkHealthPaused,
            BlocklistEnabled = BlocklistEnabled,
            BlocklistMonitorEnabled = BlocklistMonitorEnabled,
            ContentFilterEnabled = ContentFilterEnabled,
            ContentFilterMonitorEnabled = ContentFilterMonitorEnabled,
            ContentFilterDnsHistoryEnabled = ContentFilterDnsHistoryEnabled,
            ContentFilterCustomDomainsEnabled = ContentFilterCustomDomainsEnabled,
            ContentFilterDnsLockdownEnabled = ContentFilterDnsLockdownEnabled,
            BlocklistLevelMask = BlocklistLevelMask
        };

        lock (_blocklistConfigSync)
        {
            state.BlocklistLevelModes = new Dictionary<int, string>(_blocklistLevelModes);
            state.BlocklistCustomMode = _blocklistCustomMode;
            state.BlocklistCustomUrlsCsv = _blocklistCustomUrlsCsv;
            state.BlocklistCustomInlineText = _blocklistCustomInlineText;
            state.BlocklistWhitelistIpsCsv = _blocklistWhitelistIpsCsv;
        }

        lock (_desiredFirewallStateSync)
        {
            state.Ipv6BlockMode = _ipv6BlockMode;
            state.ContentFilterCategoriesCsv = _contentFilterCategoriesCsv;
            state.ContentFilterCustomDomainsCsv = _contentFilterCustomDomainsCsv;
            state.ContentFilterExcludedDomainsCsv = _contentFilterExcludedDomainsCsv;
            state.ContentFilterSecureUpstreamProvider = _contentFilterSecureUpstreamProvider;
            state.DesiredProfilesEnabledKnown = _desiredProfilesEnabledKnown;
            state.DesiredProfilesEnabled = _desiredProfilesEnabled;
            state.DesiredDefaultOutboundBlockKnown = _desiredDefaultOutboundBlockKnown;
            state.DesiredDefaultOutboundBlock = _desiredDefaultOutboundBlock;
        }

        // Recomputes the derived blocklist flags and mask from the copied map, so the flag values
        // read above are replaced by the derived ones.
        NormalizeMutableState(state);
        return state;
    }

    /// <summary>
    /// Writes the flags first and then each locked group. A reader between these steps can see new
    /// flags with the old map; the map-derived blocklist fields are recomputed again inside the
    /// blocklist lock.
    /// </summary>
    private void ApplyMutableState(MutableRuntimeState state)
    {
        Interlocked.Exchange(ref _serviceStopLockEnabled, state.ServiceStopLockEnabled ? 1 : 0);
        Interlocked.Exchange(ref _serviceMaintenanceEnabled, state.ServiceMaintenanceEnabled ? 1 : 0);
        Interlocked.Exchange(ref _recordStatefulFlowEnabled, state.RecordStatefulFlowEnabled ? 1 : 0);
        Interlocked.Exchange(ref _excludeLocalHostPermanentStorageEnabled, state.ExcludeLocalHostPermanentStorageEnabled ? 1 : 0);
        Interlocked.Exchange(ref _networkHealthPaused, state.NetworkHealthPaused ? 1 : 0);
        Interlocked.Exchange(ref _blocklistEnabled, state.BlocklistEnabled ? 1 : 0);
        Interlocked.Exchange(ref _blocklistMonitorEnabled, state.BlocklistMonitorEnabled ? 1 : 0);
        Interlocked.Exchange(ref _contentFilterEnabled, state.ContentFilterEnabled ? 1 : 0);
        Interlocked.Exchange(ref _contentFilterMonitorEnabled, state.ContentFilterMonitorEnabled ? 1 : 0);
        Interlocked.Exchange(ref _contentFilterDnsHistoryEnabled, state.ContentFilterDnsHistoryEnabled ? 1 : 0);
        Interlocked.Exchange(ref _contentFilterCustomDomainsEnabled, state.ContentFilterCustomDomainsEnabled ? 1 : 0);
        Interlocked.Exchange(ref _contentFilterDnsLockdownEnabled, state.ContentFilterDnsLockdownEnabled ? 1 : 0);
        Interlocked.Exchange(ref _blocklistLevelMask, NormalizeBlocklistLevelMask(state.BlocklistLevelMask));

        lock (_blocklistConfigSync)
        {
            _blocklistLevelModes = NormalizeBlocklistLevelModes(state.BlocklistLevelModes);
            _blocklistCustomMode = NormalizeBlocklistMode(state.BlocklistCustomMode);
            // Parsing and rebuilding here produces the newline-joined form whatever separators the
            // candidate held.
            _blocklistCustomUrlsCsv = BuildLooseTokens(ParseLooseTokens(state.BlocklistCustomUrlsCsv), string.Empty);
            _blocklistCustomInlineText = NormalizeInlineText(state.BlocklistCustomInlineText);
            _blocklistWhitelistIpsCsv = BuildWhitelistTokens(ParseWhitelistTokens(state.BlocklistWhitelistIpsCsv), string.Empty);
            // Overwrites the blocklist flags and mask written above with values derived from the
            // map just stored.
            SyncLegacyBlocklistFieldsLocked();
        }

        lock (_desiredFirewallStateSync)
        {
            _ipv6BlockMode = NormalizeIpv6BlockMode(state.Ipv6BlockMode);
            _contentFilterCategoriesCsv = BuildCsvTokens(ParseCsvTokens(state.ContentFilterCategoriesCsv), "fakenews,porn,gambling,social,malware");
            _contentFilterCustomDomainsCsv = BuildCsvTokens(ParseCsvTokens(state.ContentFilterCustomDomainsCsv), string.Empty);
            _contentFilterExcludedDomainsCsv = BuildCsvTokens(ParseCsvTokens(state.ContentFilterExcludedDomainsCsv), string.Empty);
            _contentFilterSecureUpstreamProvider = NormalizeSecureUpstreamProvider(state.ContentFilterSecureUpstreamProvider);
            _desiredProfilesEnabledKnown = state.DesiredProfilesEnabledKnown;
            _desiredProfilesEnabled = state.DesiredProfilesEnabled;
            _desiredDefaultOutboundBlockKnown = state.DesiredDefaultOutboundBlockKnown;
            _desiredDefaultOutboundBlock = state.DesiredDefaultOutboundBlock;
        }
    }

    private bool TryPersistState(MutableRuntimeState state, out string error)
    {
        // The document is built once, so the UpdatedAtUtc written to disk is the same value
        // recorded as the last-saved time.
        var snapshot = BuildRuntimeStateDocument(state);
        if (!TryPersistDocument(snapshot, out error))
        {
            MarkStateSaveFailed(error);
            return false;
        }

        MarkStateSaveSucceeded(snapshot.UpdatedAtUtc);
        return true;
    }

    /// <summary>
    /// Besides the per-level mode map, writes the selected levels three ways plus
    /// SpamhausDropEnabled. LoadState reads those only when the map or BlocklistEnabled is missing.
    /// For example, mask 0b0110 writes BlocklistLevel 3, BlocklistLevels [2, 3] and
    /// BlocklistLevelsCsv "2,3".
    /// </summary>
    private RuntimeStateDocument BuildRuntimeStateDocument(MutableRuntimeState state)
    {
        var normalizedLevels = LevelsFromMask(state.BlocklistLevelMask);
        return new RuntimeStateDocument
        {
            ServiceStopLockEnabled = state.ServiceStopLockEnabled,
            ServiceMaintenanceEnabled = state.ServiceMaintenanceEnabled,
            RecordStatefulFlowEnabled = state.RecordStatefulFlowEnabled,
            ExcludeLocalHostPermanentStorageEnabled = state.ExcludeLocalHostPermanentStorageEnabled,
            NetworkHealthPaused = state.NetworkHealthPaused,
            BlocklistEnabled = state.BlocklistEnabled,
            BlocklistMonitorEnabled = state.BlocklistMonitorEnabled,
            BlocklistLevel = normalizedLevels.Count > 0 ? normalizedLevels.Max() : 1,
            BlocklistLevels = normalizedLevels.ToList(),
            BlocklistLevelsCsv = BuildLevelsCsv(normalizedLevels),
            BlocklistLevelModes = state.BlocklistLevelModes.ToDictionary(
                static kv => kv.Key.ToString(CultureInfo.InvariantCulture),
                static kv => kv.Value,
                StringComparer.OrdinalIgnoreCase),
            BlocklistCustomMode = state.BlocklistCustomMode,
            BlocklistCustomUrlsCsv = state.BlocklistCustomUrlsCsv,
            BlocklistCustomInlineText = state.BlocklistCustomInlineText,
            BlocklistWhitelistIpsCsv = state.BlocklistWhitelistIpsCsv,
            SpamhausDropEnabled = state.BlocklistEnabled,
            ContentFilterEnabled = state.ContentFilterEnabled,
            ContentFilterMonitorEnabled = state.ContentFilterMonitorEnabled,
            ContentFilterDnsHistoryEnabled = state.ContentFilterDnsHistoryEnabled,
            ContentFilterCustomDomainsEnabled = state.ContentFilterCustomDomainsEnabled,
            ContentFilterDnsLockdownEnabled = state.ContentFilterDnsLockdownEnabled,
            Ipv6BlockMode = state.Ipv6BlockMode,
            ContentFilterCategoriesCsv = state.ContentFilterCategoriesCsv,
            ContentFilterCustomDomainsCsv = state.ContentFilterCustomDomainsCsv,
            ContentFilterExcludedDomainsCsv = state.ContentFilterExcludedDomainsCsv,
            ContentFilterSecureUpstreamProvider = state.ContentFilterSecureUpstreamProvider,
            DesiredProfilesEnabledKnown = state.DesiredProfilesEnabledKnown,
            DesiredProfilesEnabled = state.DesiredProfilesEnabled,
            DesiredDefaultOutboundBlockKnown = state.DesiredDefaultOutboundBlockKnown,
            DesiredDefaultOutboundBlock = state.DesiredDefaultOutboundBlock,
            UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O")
        };
    }

    /// <summary>
    /// Creates the folder if needed, then writes a temporary file beside the target and moves it
    /// over the target. An interrupted write therefore leaves the previous state file intact.
    /// Serialization uses the default System.Text.Json options, so property names match the
    /// document class.
    /// </summary>
    private bool TryPersistDocument(RuntimeStateDocument snapshot, out string error)
    {
        try
        {
            var dir = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            var tmp = _statePath + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(snapshot));
            File.Move(tmp, _statePath, overwrite: true);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message ?? ex.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// Puts every string into canonical form and re-derives BlocklistMonitorEnabled,
    /// BlocklistEnabled and BlocklistLevelMask from the level map and custom mode. For example,
    /// {1:identify, 3:enforce} with custom "disable" gives monitor levels [1, 3], enforced [3],
    /// both flags true and mask 0b0101.
    /// </summary>
    private void NormalizeMutableState(MutableRuntimeState state)
    {
        state.BlocklistLevelModes = NormalizeBlocklistLevelModes(state.BlocklistLevelModes);
        state.BlocklistCustomMode = NormalizeBlocklistMode(state.BlocklistCustomMode);
        state.BlocklistCustomUrlsCsv = BuildLooseTokens(ParseLooseTokens(state.BlocklistCustomUrlsCsv), string.Empty);
        state.BlocklistCustomInlineText = NormalizeInlineText(state.BlocklistCustomInlineText);
        state.BlocklistWhitelistIpsCsv = BuildWhitelistTokens(ParseWhitelistTokens(state.BlocklistWhitelistIpsCsv), string.Empty);
        state.Ipv6BlockMode = NormalizeIpv6BlockMode(state.Ipv6BlockMode);
        state.ContentFilterCategoriesCsv = BuildCsvTokens(ParseCsvTokens(state.ContentFilterCategoriesCsv), "fakenews,porn,gambling,social,malware");
        state.ContentFilterCustomDomainsCsv = BuildCsvTokens(ParseCsvTokens(state.ContentFilterCustomDomainsCsv), string.Empty);
        state.ContentFilterExcludedDomainsCsv = BuildCsvTokens(ParseCsvTokens(state.ContentFilterExcludedDomainsCsv), string.Empty);
        state.ContentFilterSecureUpstreamProvider = NormalizeSecureUpstreamProvider(state.ContentFilterSecureUpstreamProvider);
        var monitorLevels = state.BlocklistLevelModes
            .Where(static kv => IsBlocklistModeActive(kv.Value))
            .Select(static kv => ClampBlocklistLevel(kv.Key))
            .Distinct()
            .OrderBy(static x => x)
            .ToList();
        var enforcedLevels = state.BlocklistLevelModes
            .Where(static kv => string.Equals(NormalizeBlocklistMode(kv.Value), "enforce", StringComparison.OrdinalIgnoreCase))
            .Select(static kv => ClampBlocklistLevel(kv.Key))
            .Distinct()
            .OrderBy(static x => x)
            .ToList();
        // A custom mode of "identify" or "enforce" turns monitoring on even when every level is
        // disabled.
        state.BlocklistMonitorEnabled = monitorLevels.Count > 0 || IsBlocklistModeActive(state.BlocklistCustomMode);
        state.BlocklistEnabled = enforcedLevels.Count > 0 || string.Equals(state.BlocklistCustomMode, "enforce", StringComparison.OrdinalIgnoreCase);
        // With no active level the mask falls back to level 1 alone. So even an all-disabled map
        // reports BlocklistLevel 1.
        state.BlocklistLevelMask = monitorLevels.Count > 0 ? BuildMaskFromLevels(monitorLevels) : BuildMaskFromLevels(new[] { 1 });
        // Enabling the content filter always implies monitoring; the reverse is not applied.
        if (state.ContentFilterEnabled)
            state.ContentFilterMonitorEnabled = true;
    }

    /// <summary>
    /// The Mark* helpers may run while the caller already holds _persistenceSync, as
    /// TryPersistState does; re-entering the lock is allowed.
    /// </summary>
    private void MarkStateLoadFailed(string error)
    {
        lock (_persistenceSync)
            _lastStateLoadError = error;
    }

    private void MarkStateLoadSucceeded()
    {
        lock (_persistenceSync)
            _lastStateLoadError = string.Empty;
    }

    private void MarkStateSaveFailed(string error)
    {
        lock (_persistenceSync)
            _lastStateSaveError = error;
    }

    /// <summary>
    /// LoadState also calls this with the file's own UpdatedAtUtc, so LastSavedUtc can show a time
    /// from before this process started.
    /// </summary>
    private void MarkStateSaveSucceeded(string updatedAtUtc)
    {
        lock (_persistenceSync)
        {
            _lastStateSaveError = string.Empty;
            _lastStateSavedUtc = updatedAtUtc;
        }
    }

    /// <summary>
    /// Renames the bad file in the same folder, adding a UTC timestamp accurate to the second. Two
    /// failures within the same second overwrite the earlier backup. The next successful save then
    /// creates a fresh state file.
    /// </summary>
    private void MoveUnreadableStateAsideNoThrow()
    {
        try
        {
            if (!File.Exists(_statePath))
                return;

            var directory = Path.GetDirectoryName(_statePath) ?? string.Empty;
            var fileName = Path.GetFileName(_statePath);
            var backupName = $"{fileName}.bad-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(_statePath, Path.Combine(directory, backupName), overwrite: true);
        }
        catch
        {
            // Ignore cleanup failures; defaults are already in memory.
        }
    }

    /// <summary>
    /// A missing file, or JSON that is the literal null, returns early. The defaults stay and no
    /// load error is recorded. Any exception while reading, parsing or applying records the error
    /// and moves the file aside.
    /// </summary>
    private void LoadState()
    {
        try
        {
            if (!File.Exists(_statePath))
                return;

            var json = File.ReadAllText(_statePath);
            var snapshot = System.Text.Json.JsonSerializer.Deserialize<RuntimeStateDocument>(json);
            if (snapshot is null)
                return;

            // Non-nullable properties that are missing from the JSON deserialize as false. The
            // nullable ones get explicit defaults below, mostly false.
            Interlocked.Exchange(ref _serviceStopLockEnabled, snapshot.ServiceStopLockEnabled ? 1 : 0);
            Interlocked.Exchange(ref _serviceMaintenanceEnabled, snapshot.ServiceMaintenanceEnabled ? 1 : 0);
            Interlocked.Exchange(ref _recordStatefulFlowEnabled, snapshot.RecordStatefulFlowEnabled ?? false ? 1 : 0);
            Interlocked.Exchange(ref _excludeLocalHostPermanentStorageEnabled, snapshot.ExcludeLocalHostPermanentStorageEnabled ?? false ? 1 : 0);
            Interlocked.Exchange(ref _networkHealthPaused, snapshot.NetworkHealthPaused ?? false ? 1 : 0);
            // When BlocklistEnabled is absent, SpamhausDropEnabled, which is always written with
            // the same value, is used instead.
            var parsedBlocklistEnabled = snapshot.BlocklistEnabled ?? snapshot.SpamhausDropEnabled;
            // Monitoring defaults to on when absent and is forced on whenever enforcing is on.
            // These two values only shape the fallback map below; the live flags are re-derived
            // from the map.
            var parsedBlocklistMonitorEnabled = snapshot.BlocklistMonitorEnabled ?? true;
            if (parsedBlocklistEnabled)
                parsedBlocklistMonitorEnabled = true;
            var parsedContentFilterEnabled = snapshot.ContentFilterEnabled ?? false;
            var parsedContentFilterMonitorEnabled = snapshot.ContentFilterMonitorEnabled ?? false;
            if (parsedContentFilterEnabled)
                parsedContentFilterMonitorEnabled = true;
            Interlocked.Exchange(ref _contentFilterEnabled, parsedContentFilterEnabled ? 1 : 0);
            Interlocked.Exchange(ref _contentFilterMonitorEnabled, parsedContentFilterMonitorEnabled ? 1 : 0);
            Interlocked.Exchange(ref _contentFilterDnsHistoryEnabled, snapshot.ContentFilterDnsHistoryEnabled ?? false ? 1 : 0);
            Interlocked.Exchange(ref _contentFilterCustomDomainsEnabled, snapshot.ContentFilterCustomDomainsEnabled ?? true ? 1 : 0);
            Interlocked.Exchange(ref _contentFilterDnsLockdownEnabled, snapshot.ContentFilterDnsLockdownEnabled ?? false ? 1 : 0);
            // A non-empty level list wins; otherwise the CSV form is parsed. Both may give an
            // empty list.
            var parsedLevels = snapshot.BlocklistLevels is { Count: > 0 }
                ? snapshot.BlocklistLevels
                : ParseLevelsCsv(snapshot.BlocklistLevelsCsv);
            lock (_blocklistConfigSync)
            {
                // A stored mode map takes priority over all the level-list fields.
                if (snapshot.BlocklistLevelModes is { Count: > 0 })
                {
                    _blocklistLevelModes = NormalizeBlocklistLevelModes(snapshot.BlocklistLevelModes);
                }
                else
                {
                    // Builds the map from the level lists instead. For example, BlocklistEnabled
                    // absent, SpamhausDropEnabled true and BlocklistLevelsCsv "1;3" give
                    // {1:enforce, 2:disable, 3:enforce, 4:disable}. With no levels stored,
                    // BlocklistLevel is used, or 1 if it is missing too.
                    var fallbackMode = parsedBlocklistEnabled ? "enforce" : parsedBlocklistMonitorEnabled ? "identify" : "disable";
                    _blocklistLevelModes = DefaultBlocklistLevelModes();
                    var sourceLevels = parsedLevels.Count > 0
                        ? parsedLevels
                        : new List<int> { ClampBlocklistLevel(snapshot.BlocklistLevel ?? 1) };
                    foreach (var level in sourceLevels)
                        _blocklistLevelModes[ClampBlocklistLevel(level)] = fallbackMode;
                }
                _blocklistCustomMode = NormalizeBlocklistMode(snapshot.BlocklistCustomMode);
                _blocklistCustomUrlsCsv = BuildLooseTokens(ParseLooseTokens(snapshot.BlocklistCustomUrlsCsv), string.Empty);
                _blocklistCustomInlineText = NormalizeInlineText(snapshot.BlocklistCustomInlineText);
                _blocklistWhitelistIpsCsv = BuildWhitelistTokens(ParseWhitelistTokens(snapshot.BlocklistWhitelistIpsCsv), string.Empty);
                // Derives the live blocklist flags and mask from the map just loaded. This
                // replaces the initial monitor flag of 1 whenever a file was read.
                SyncLegacyBlocklistFieldsLocked();
            }
            lock (_desiredFirewallStateSync)
            {
                _ipv6BlockMode = NormalizeIpv6BlockMode(snapshot.Ipv6BlockMode);
                // Categories are replaced only by a non-blank value. The custom and excluded
                // domain lists are replaced whenever the property is present, so an empty string
                // clears them.
                if (!string.IsNullOrWhiteSpace(snapshot.ContentFilterCategoriesCsv)) _contentFilterCategoriesCsv = BuildCsvTokens(ParseCsvTokens(snapshot.ContentFilterCategoriesCsv), _contentFilterCategoriesCsv);
                if (snapshot.ContentFilterCustomDomainsCsv is not null) _contentFilterCustomDomainsCsv = BuildCsvTokens(ParseCsvTokens(snapshot.ContentFilterCustomDomainsCsv), _contentFilterCustomDomainsCsv);
                if (snapshot.ContentFilterExcludedDomainsCsv is not null) _contentFilterExcludedDomainsCsv = BuildCsvTokens(ParseCsvTokens(snapshot.ContentFilterExcludedDomainsCsv), _contentFilterExcludedDomainsCsv);
                _contentFilterSecureUpstreamProvider = NormalizeSecureUpstreamProvider(snapshot.ContentFilterSecureUpstreamProvider);
                // These are non-nullable in the document, so a file without them loads as "not
                // known" with the value false.
                _desiredProfilesEnabledKnown = snapshot.DesiredProfilesEnabledKnown;
                _desiredProfilesEnabled = snapshot.DesiredProfilesEnabled;
                _desiredDefaultOutboundBlockKnown = snapshot.DesiredDefaultOutboundBlockKnown;
                _desiredDefaultOutboundBlock = snapshot.DesiredDefaultOutboundBlock;
            }

            MarkStateLoadSucceeded();
            // Uses the file's timestamp as the last-saved time, so the health snapshot shows when
            // the loaded state was written.
            if (!string.IsNullOrWhiteSpace(snapshot.UpdatedAtUtc))
                MarkStateSaveSucceeded(snapshot.UpdatedAtUtc);
        }
        catch (Exception ex)
        {
            // ex.Message is recorded first; the file is then renamed so the next save does not
            // compete with the unreadable copy.
            MarkStateLoadFailed(ex.Message ?? ex.GetType().Name);
            MoveUnreadableStateAsideNoThrow();
            // Keep defaults on load issues.
        }
    }

    private void SaveState()
    {
        // The result is discarded, but TryPersistState still records any failure in the save-error
        // field.
        _ = TrySaveCurrentState(out _);
    }

    /// <summary>
    /// Environment variables such as %ProgramData% are expanded first. A result that is not fully
    /// qualified, like "state.json", is ignored in favor of the default under the common
    /// application data folder.
    /// </summary>
    private static string ResolveStatePath(string? explicitPath)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            var expanded = Environment.ExpandEnvironmentVariables(explicitPath);
            if (Path.IsPathFullyQualified(expanded))
                return expanded;
        }

        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(root, "GarvaTor", "service_state.json");
    }

    /// <summary>
    /// Examples: 0 or -3 become 1, and 9 becomes 4. Out-of-range keys therefore fold onto level 1
    /// or level 4; when two keys fold together, the later one in enumeration order wins.
    /// </summary>
    private static int ClampBlocklistLevel(int level) => Math.Clamp(level, 1, 4);

    /// <summary>
    /// Level n sets bit n-1, so [1, 3] gives 0b0101 = 5. Empty or null input gives 0, which
    /// normalization turns into 1.
    /// </summary>
    private static int BuildMaskFromLevels(IEnumerable<int>? levels)
    {
        var mask = 0;
        foreach (var level in levels ?? Array.Empty<int>())
        {
            var normalized = ClampBlocklistLevel(level);
            mask |= 1 << (normalized - 1);
        }
        return NormalizeBlocklistLevelMask(mask);
    }

    /// <summary>
    /// Unlike the mask helpers, this keeps an empty result empty, so TrySetBlocklistLevels can
    /// disable every level.
    /// </summary>
    private static IReadOnlyList<int> NormalizeLevelsAllowEmpty(IEnumerable<int>? levels)
    {
        var set = new SortedSet<int>();
        foreach (var level in levels ?? Array.Empty<int>())
            set.Add(ClampBlocklistLevel(level));
        return set.ToList();
    }

    /// <summary>
    /// Keeps the low four bits (levels 1 to 4); zero becomes 1. For example, 16 (0b10000) gives 1.
    /// </summary>
    private static int NormalizeBlocklistLevelMask(int mask)
    {
        var normalized = mask & 0b1111;
        return normalized == 0 ? 1 : normalized;
    }

    /// <summary>
    /// Always returns at least one level, because the mask is normalized to non-zero first.
    /// </summary>
    private static IReadOnlyList<int> LevelsFromMask(int mask)
    {
        var normalized = NormalizeBlocklistLevelMask(mask);
        var levels = new List<int>(4);
        for (var level = 1; level <= 4; level++)
        {
            if ((normalized & (1 << (level - 1))) != 0)
                levels.Add(level);
        }
        return levels;
    }

    private static int MaxLevelFromMask(int mask)
    {
        var levels = LevelsFromMask(mask);
        // Levels come back in ascending order, so the last entry is the maximum.
        return levels.Count > 0 ? levels[^1] : 1;
    }

    /// <summary>
    /// Accepts commas, semicolons, spaces, tabs and pipes. Non-numbers are skipped and numbers are
    /// clamped, so "2; x|9" gives [2, 4].
    /// </summary>
    private static List<int> ParseLevelsCsv(string? raw)
    {
        var set = new HashSet<int>();
        var parts = (raw ?? string.Empty).Split([',', ';', ' ', '\t', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            if (int.TryParse(part, out var level))
                set.Add(ClampBlocklistLevel(level));
        }
        return set.OrderBy(static x => x).ToList();
    }

    private static string BuildLevelsCsv(IEnumerable<int>? levels)
    {
        return string.Join(",",
            (levels ?? Array.Empty<int>())
            .Select(ClampBlocklistLevel)
            .Distinct()
            .OrderBy(static x => x));
    }

    /// <summary>
    /// Lowercases, drops blanks and duplicates, and keeps the first 512 distinct tokens. Spaces are
    /// not separators here, so "a b" stays one token.
    /// </summary>
    private static List<string> ParseCsvTokens(string? raw)
    {
        return (raw ?? string.Empty)
            .Split(new[] { ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static x => x.Trim().ToLowerInvariant())
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(512)
            .ToList();
    }

    /// <summary>
    /// Like ParseCsvTokens but keeps the original case. Duplicates are still found ignoring case,
    /// and the first spelling wins.
    /// </summary>
    private static List<string> ParseLooseTokens(string? raw)
    {
        return (raw ?? string.Empty)
            .Split(new[] { ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static x => (x ?? string.Empty).Trim())
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(512)
            .ToList();
    }

    /// <summary>
    /// Each token is rewritten to canonical form, and invalid entries become empty and are dropped.
    /// The cap is 4096 instead of 512.
    /// </summary>
    private static List<string> ParseWhitelistTokens(string? raw)
    {
        return (raw ?? string.Empty)
            .Split(new[] { ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeWhitelistToken)
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4096)
            .ToList();
    }

    /// <summary>
    /// A null sequence returns the fallback, which callers use as "keep the current value". An
    /// empty sequence returns an empty string.
    /// </summary>
    private static string BuildCsvTokens(IEnumerable<string>? values, string? fallback)
    {
        if (values is null)
            return fallback ?? string.Empty;
        return string.Join(",", values
            .Select(static x => (x ?? string.Empty).Trim().ToLowerInvariant())
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(512));
    }

    private static string BuildLooseTokens(IEnumerable<string>? values, string? fallback)
    {
        if (values is null)
            return fallback ?? string.Empty;
        // Joined with the platform newline. Both '\r' and '\n' are split characters in
        // ParseLooseTokens, so the text parses back into the same list.
        return string.Join(Environment.NewLine, values
            .Select(static x => (x ?? string.Empty).Trim())
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(512));
    }

    private static string BuildWhitelistTokens(IEnumerable<string>? values, string? fallback)
    {
        if (values is null)
            return fallback ?? string.Empty;
        return string.Join(",", values
            .Select(NormalizeWhitelistToken)
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4096));
    }

    private static string NormalizeWhitelistToken(string? raw)
    {
        var value = (raw ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        if (System.Net.IPAddress.TryParse(value, out var plain))
            return plain.ToString();

        // Splits on the first slash only. A value without a slash has already failed the
        // plain-address parse, so it is rejected here.
        var parts = value.Split('/', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !System.Net.IPAddress.TryParse(parts[0], out var baseAddress))
            return string.Empty;

        if (!int.TryParse(parts[1], out var prefix))
            return string.Empty;

        if (baseAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            if (prefix < 0 || prefix > 32)
                return string.Empty;
            var value32 = ToUInt32(baseAddress);
            // Prefix 0 is handled on its own because C# masks a uint shift count to five bits, so
            // shifting by 32 would leave all ones. For /24: 0xFFFFFFFF << 8 = 0xFFFFFF00.
            var mask32 = prefix <= 0
                ? 0u
                : prefix >= 32
                    ? 0xFFFF_FFFFu
                    : 0xFFFF_FFFFu << (32 - prefix);
            var network = value32 & mask32;
            var normalized = UInt32ToIpv4String(network);
            return prefix >= 32 ? normalized : $"{normalized}/{prefix}";
        }

        if (baseAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            if (prefix < 0 || prefix > 128)
                return string.Empty;
            var value128 = ToUInt128(baseAddress);
            // Same special case as the IPv4 mask, since UInt128 shifts also wrap their count; for
            // example, /64 keeps the upper 64 bits.
            var mask128 = prefix <= 0
                ? System.UInt128.Zero
                : prefix >= 128
                    ? System.UInt128.MaxValue
                    : System.UInt128.MaxValue << (128 - prefix);
            var network = value128 & mask128;
            var normalized = UInt128ToIpv6String(network);
            return prefix >= 128 ? normalized : $"{normalized}/{prefix}";
        }

        return string.Empty;
    }

    private static uint ToUInt32(System.Net.IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        if (bytes.Length != 4)
            return 0;
        uint value = 0;
        for (var i = 0; i < bytes.Length; i++)
            value = (value << 8) | bytes[i];
        return value;
    }

    private static System.UInt128 ToUInt128(System.Net.IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        if (bytes.Length != 16)
            return System.UInt128.Zero;

        System.UInt128 value = System.UInt128.Zero;
        for (var i = 0; i < bytes.Length; i++)
            value = (value << 8) | bytes[i];
        return value;
    }

    /// <summary>
    /// Reverses ToUInt32 by filling bytes from the last one up, so 0x0A000000 becomes 10.0.0.0.
    /// </summary>
    private static string UInt32ToIpv4String(uint value)
    {
        var bytes = new byte[4];
        for (var i = 3; i >= 0; i--)
        {
            bytes[i] = (byte)(value & 0xFF);
            value >>= 8;
        }
        return new System.Net.IPAddress(bytes).ToString();
    }

    private static string UInt128ToIpv6String(System.UInt128 value)
    {
        var bytes = new byte[16];
        for (var i = 15; i >= 0; i--)
        {
            bytes[i] = (byte)(value & 0xFF);
            value >>= 8;
        }
        return new System.Net.IPAddress(bytes).ToString();
    }

    /// <summary>
    /// Trimmed and case-insensitive; null, blank or unknown values all become "disable".
    /// </summary>
    private static string NormalizeBlocklistMode(string? raw)
    {
        var value = (raw ?? string.Empty).Trim().ToLowerInvariant();
        return value switch
        {
            "identify" => "identify",
            "enforce" => "enforce",
            _ => "disable"
        };
    }

    private static bool IsBlocklistModeActive(string? raw)
    {
        var mode = NormalizeBlocklistMode(raw);
        return mode == "identify" || mode == "enforce";
    }

    private static Dictionary<int, string> DefaultBlocklistLevelModes()
        => new()
        {
            [1] = "disable",
            [2] = "disable",
            [3] = "disable",
            [4] = "disable"
        };

    /// <summary>
    /// Starts from all-disabled, so levels missing from the input are disabled rather than kept.
    /// </summary>
    private static Dictionary<int, string> NormalizeBlocklistLevelModes(IEnumerable<KeyValuePair<int, string>>? values)
    {
        var normalized = DefaultBlocklistLevelModes();
        foreach (var kv in values ?? Array.Empty<KeyValuePair<int, string>>())
        {
            var level = ClampBlocklistLevel(kv.Key);
            normalized[level] = NormalizeBlocklistMode(kv.Value);
        }

        return normalized;
    }

    /// <summary>
    /// Delegates to the key/value sequence overload. A null map becomes an empty one, which means
    /// all levels disabled.
    /// </summary>
    private static Dictionary<int, string> NormalizeBlocklistLevelModes(IDictionary<int, string>? values)
        => NormalizeBlocklistLevelModes(values?.AsEnumerable() ?? new Dictionary<int, string>());

    /// <summary>
    /// Used for the map read from JSON. Keys that are not integers are skipped, and numeric keys
    /// are clamped to 1 to 4.
    /// </summary>
    private static Dictionary<int, string> NormalizeBlocklistLevelModes(IDictionary<string, string>? values)
    {
        var normalized = DefaultBlocklistLevelModes();
        foreach (var kv in values ?? new Dictionary<string, string>())
        {
            if (int.TryParse(kv.Key, out var level))
                normalized[ClampBlocklistLevel(level)] = NormalizeBlocklistMode(kv.Value);
        }
        return normalized;
    }

    /// <summary>
    /// Turns CRLF into LF before trimming; a lone CR stays as it is.
    /// </summary>
    private static string NormalizeInlineText(string? raw)
        => (raw ?? string.Empty).Replace("\r\n", "\n").Trim();

    /// <summary>
    /// Only the four listed names survive, compared after trimming and lowercasing. Anything else,
    /// including null, becomes empty.
    /// </summary>
    private static string NormalizeSecureUpstreamProvider(string? raw)
    {
        var value = (raw ?? string.Empty).Trim().ToLowerInvariant();
        return value switch
        {
            "cloudflare" => "cloudflare",
            "quad9" => "quad9",
            "google" => "google",
            "adguard" => "adguard",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Example: " ALL " becomes "external"; null or any unknown word becomes "off".
    /// </summary>
    private static string NormalizeIpv6BlockMode(string? raw)
    {
        return (raw ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "external" => "external",
            "all" => "external",
            _ => "off"
        };
    }

    /// <summary>
    /// The caller must hold _blocklistConfigSync. Applies the same derivation as
    /// NormalizeMutableState, but to the live fields, so the flags and mask follow the map after
    /// every load or apply.
    /// </summary>
    private void SyncLegacyBlocklistFieldsLocked()
    {
        var monitorLevels = _blocklistLevelModes
            .Where(static kv => IsBlocklistModeActive(kv.Value))
            .Select(static kv => ClampBlocklistLevel(kv.Key))
            .Distinct()
            .OrderBy(static x => x)
            .ToList();
        var enforcedLevels = _blocklistLevelModes
            .Where(static kv => string.Equals(NormalizeBlocklistMode(kv.Value), "enforce", StringComparison.OrdinalIgnoreCase))
            .Select(static kv => ClampBlocklistLevel(kv.Key))
            .Distinct()
            .OrderBy(static x => x)
            .ToList();
        var monitorActive = monitorLevels.Count > 0 || IsBlocklistModeActive(_blocklistCustomMode);
        var enforceActive = enforcedLevels.Count > 0 || string.Equals(_blocklistCustomMode, "enforce", StringComparison.OrdinalIgnoreCase);
        Interlocked.Exchange(ref _blocklistEnabled, enforceActive ? 1 : 0);
        Interlocked.Exchange(ref _blocklistMonitorEnabled, monitorActive ? 1 : 0);
        var mask = monitorLevels.Count > 0 ? BuildMaskFromLevels(monitorLevels) : BuildMaskFromLevels(new[] { 1 });
        Interlocked.Exchange(ref _blocklistLevelMask, mask);
    }

    /// <summary>
    /// The JSON shape of the state file. Nullable properties let LoadState tell a missing key from
    /// a stored false and pick its own default; non-nullable ones load as false when missing.
    /// </summary>
    private sealed class RuntimeStateDocument
    {
        public bool ServiceStopLockEnabled { get; init; }
        public bool ServiceMaintenanceEnabled { get; init; }
        public bool? RecordStatefulFlowEnabled { get; init; }
        public bool? ExcludeLocalHostPermanentStorageEnabled { get; init; }
        public bool? NetworkHealthPaused { get; init; }
        public bool? BlocklistEnabled { get; init; }
        public bool? BlocklistMonitorEnabled { get; init; }
        public int? BlocklistLevel { get; init; }
        public List<int>? BlocklistLevels { get; init; }
        public string? BlocklistLevelsCsv { get; init; }
        public Dictionary<string, string>? BlocklistLevelModes { get; init; }
        public string? BlocklistCustomMode { get; init; }
        public string? BlocklistCustomUrlsCsv { get; init; }
        public string? BlocklistCustomInlineText { get; init; }
        public string? BlocklistWhitelistIpsCsv { get; init; }
        public bool SpamhausDropEnabled { get; init; }
        public bool? ContentFilterEnabled { get; init; }
        public bool? ContentFilterMonitorEnabled { get; init; }
        public bool? ContentFilterDnsHistoryEnabled { get; init; }
        public bool? ContentFilterCustomDomainsEnabled { get; init; }
        public bool? ContentFilterDnsLockdownEnabled { get; init; }
        public string? Ipv6BlockMode { get; init; }
        public string? ContentFilterCategoriesCsv { get; init; }
        public string? ContentFilterCustomDomainsCsv { get; init; }
        public string? ContentFilterExcludedDomainsCsv { get; init; }
        public string? ContentFilterSecureUpstreamProvider { get; init; }
        public bool DesiredProfilesEnabledKnown { get; init; }
        public bool DesiredProfilesEnabled { get; init; }
        public bool DesiredDefaultOutboundBlockKnown { get; init; }
        public bool DesiredDefaultOutboundBlock { get; init; }
        public string UpdatedAtUtc { get; init; } = string.Empty;
    }

    /// <summary>
    /// A working copy built by CaptureMutableState. It is edited and normalized before being
    /// written to disk and copied back, and is never shared outside the calling method.
    /// </summary>
    private sealed class MutableRuntimeState
    {
        public bool ServiceStopLockEnabled { get; set; }
        public bool ServiceMaintenanceEnabled { get; set; }
        public bool RecordStatefulFlowEnabled { get; set; }
        public bool ExcludeLocalHostPermanentStorageEnabled { get; set; }
        public bool NetworkHealthPaused { get; set; }
        public bool BlocklistEnabled { get; set; }
        public bool BlocklistMonitorEnabled { get; set; }
        public bool ContentFilterEnabled { get; set; }
        public bool ContentFilterMonitorEnabled { get; set; }
        public bool ContentFilterDnsHistoryEnabled { get; set; }
        public bool ContentFilterCustomDomainsEnabled { get; set; }
        public bool ContentFilterDnsLockdownEnabled { get; set; }
        public string Ipv6BlockMode { get; set; } = "off";
        public string ContentFilterCategoriesCsv { get; set; } = "fakenews,porn,gambling,social,malware";
        public string ContentFilterCustomDomainsCsv { get; set; } = string.Empty;
        public string ContentFilterExcludedDomainsCsv { get; set; } = string.Empty;
        public string ContentFilterSecureUpstreamProvider { get; set; } = string.Empty;
        public int BlocklistLevelMask { get; set; } = 1;
        public Dictionary<int, string> BlocklistLevelModes { get; set; } = DefaultBlocklistLevelModes();
        public string BlocklistCustomMode { get; set; } = "disable";
        public string BlocklistCustomUrlsCsv { get; set; } = string.Empty;
        public string BlocklistCustomInlineText { get; set; } = string.Empty;
        public string BlocklistWhitelistIpsCsv { get; set; } = string.Empty;
        public bool DesiredProfilesEnabledKnown { get; set; }
        public bool DesiredProfilesEnabled { get; set; }
        public bool DesiredDefaultOutboundBlockKnown { get; set; }
        public bool DesiredDefaultOutboundBlock { get; set; }
    }

    /// <summary>
    /// LastSavedUtc is the round-trip timestamp text; it is empty when nothing has been saved or
    /// loaded with a time.
    /// </summary>
    public readonly record struct PersistenceHealthSnapshot(
        bool Healthy,
        string LastLoadError,
        string LastSaveError,
        string LastSavedUtc,
        string StatePath);

    /// <summary>
    /// When a Known flag is false, the paired value is the default false and was never set or
    /// seeded.
    /// </summary>
    public sealed record DesiredFirewallStateSnapshot(
        bool ProfilesEnabledKnown,
        bool ProfilesEnabled,
        bool DefaultOutboundBlockKnown,
        bool DefaultOutboundBlock);
}
