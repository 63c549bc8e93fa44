/*
 * Runs a DNS content filter. The filter's settings live in the shared runtime state, and it
 * records its own apply status, error and counters in fields. A background loop in RunAsync waits
 * out a startup delay, then on each pass either idles, only refreshes category feeds (monitoring
 * or history without filtering), or calls EnsureCurrentAsync, which is forced after a debounced
 * network change, Unbound adapter drift or a due recovery retry. SetConfigAsync normalizes a new
 * configuration and stages it, applies it (twice when the secure upstream provider changes),
 * verifies the live transition, and only then commits, rolling back on any failure. Network events
 * and PauseBackgroundWork affect the loop only through a pending flag and a swappable cancellation
 * source. ClassifyDnsTarget reports which rule, if any, a DNS destination hits.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using GarvaTor.Firewall;
using GarvaTor.Storage;

namespace GarvaTor.Service.Services;

public sealed partial class ContentFilterManager
{
    /// <summary>
    /// The leading # makes these marker lines comments in hosts-file syntax.
    /// </summary>
    private const string HostsSectionStart = "# BEGIN GarvaTor Content Filter";
    private const string HostsSectionEnd = "# END GarvaTor Content Filter";
    /// <summary>
    /// Every rule name from here down to the loopback inbound rules starts with this prefix; the
    /// two NativeDns names below do not, so a prefix-based match would not select them.
    /// </summary>
    private const string RulePrefix = "GarvaTor-ContentFilter-";
    private const string DotTcpRuleName = RulePrefix + "DoT-TCP-Out";
    private const string DotUdpRuleName = RulePrefix + "DoT-UDP-Out";
    private const string UnboundUdpAllowRuleName = RulePrefix + "Unbound-UDP-Out";
    private const string UnboundTcpAllowRuleName = RulePrefix + "Unbound-TCP-Out";
    private const string UnboundTlsAllowRuleName = RulePrefix + "Unbound-TLS-Out";
    private const string LoopbackDnsClientUdpAllowRuleName = RulePrefix + "LoopbackDnsClient-UDP-Out";
    private const string LoopbackDnsClientTcpAllowRuleName = RulePrefix + "LoopbackDnsClient-TCP-Out";
    private const string UnboundLoopbackUdpInRuleName = RulePrefix + "Unbound-UDP-In";
    private const string UnboundLoopbackTcpInRuleName = RulePrefix + "Unbound-TCP-In";
    private const string NativeDnsUdpAllowRuleName = "GarvaTor-NativeDns-UDP-Out";
    private const string NativeDnsTcpAllowRuleName = "GarvaTor-NativeDns-TCP-Out";
    private const string NrptRuleComment = "GarvaTor Content Filter";
    private const string NrptDisplayPrefix = "GarvaTor Content Filter ";
    private const int ResolverRuleChunkSize = 120;

    private readonly IFirewallAdapter _firewallAdapter;
    private readonly ServiceRuntimeState _runtimeState;
    private readonly UnboundManager _unboundManager;
    /// <summary>
    /// Initial and maximum count of one, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _ensureGate = new(1, 1);
    /// <summary>
    /// Guards reading and swapping _activeBackgroundWorkCancellation, so a caller never takes a
    /// token from a source that is mid-replacement.
    /// </summary>
    private readonly object _backgroundWorkSync = new();
    private readonly object _feedSync = new();
    private readonly string _feedCachePath;
    private readonly string _hostsFilePath;

    /// <summary>
    /// Nonzero means an apply is running; GetSnapshot reads it atomically through CompareExchange
    /// with equal operands.
    /// </summary>
    private int _applyInFlight;
    /// <summary>
    /// Forced to 0 when a disabled config is applied without cleanup; any positive value makes
    /// ShouldForceDisabledCleanup demand cleanup.
    /// </summary>
    private int _appliedRuleCount;
    /// <summary>
    /// 0 or 1: set by the network event handlers, cleared by the loop only after an apply that
    /// succeeded while a reconcile was due.
    /// </summary>
    private int _networkReconcilePending;
    /// <summary>
    /// MinValue stands for never; for _lastApplyAttemptUtc it makes the elapsed time in
    /// ShouldAttemptActiveRecovery huge, so the first recovery check is due at once.
    /// </summary>
    private DateTimeOffset _lastEnsureUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastApplyAttemptUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastApplySuccessUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastFeedRefreshAttemptUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastNetworkChangeUtc = DateTimeOffset.MinValue;
    private string _lastError = string.Empty;
    /// <summary>
    /// Replaced rather than reset on each cancel, because a canceled source cannot be reused; later
    /// loop passes link to the new one.
    /// </summary>
    private CancellationTokenSource _activeBackgroundWorkCancellation = new();
    /// <summary>
    /// Category keys compare case-insensitively, matching the OrdinalIgnoreCase comparisons used
    /// elsewhere in the class.
    /// </summary>
    private Dictionary<string, FeedCacheEntry> _feedCacheByCategory = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, HashSet<string>> _categoryDomainSets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The optional data folder, hosts file and resolver default to the service's own (the
    /// GarvaTor data folder, the system hosts file, Unbound on port 53); tests pass temporary ones.
    /// </summary>
    public ContentFilterManager(
        IFirewallAdapter firewallAdapter,
        ServiceRuntimeState runtimeState,
        string? dataDirectory = null,
        string? hostsFilePath = null,
        UnboundManager? unboundManager = null)
    {
        _firewallAdapter = firewallAdapter;
        _runtimeState = runtimeState;
        _unboundManager = unboundManager ?? new UnboundManager();
        // Both paths are assigned before LoadFeedCache runs.
        _feedCachePath = ResolveFeedCachePath(dataDirectory);
        _hostsFilePath = ResolveHostsFilePath(hostsFilePath);
        LoadFeedCache();
        // The handlers only record a timestamp and a flag; the loop does the actual reconcile work
        // later.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged +=
            OnNetworkAddressChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged +=
            OnNetworkAvailabilityChanged;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation during the startup delay ends RunAsync before any work is done.
            await Task.Delay(StartupDeferredWorkDelay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The pass is skipped while optional firewall background work is deferred, for
                // example after PauseBackgroundWork.
                if (!_runtimeState.IsOptionalFirewallBackgroundAllowed())
                {
                    await Task.Delay(EnabledEnsureInterval, cancellationToken);
                    continue;
                }

                // With filtering, monitoring and DNS history all off, the loop only sleeps.
                if (!(_runtimeState.ContentFilterEnabled ||
                      _runtimeState.ContentFilterMonitorEnabled ||
                      _runtimeState.ContentFilterDnsHistoryEnabled))
                {
                    await Task.Delay(EnabledEnsureInterval, cancellationToken);
                    continue;
                }

                // With monitoring or DNS history on but filtering off, feeds are refreshed only
                // once stale (no forced refresh, no cached-feed shortcut), and nothing is enforced.
                if (!_runtimeState.ContentFilterEnabled)
                {
                    // The linked token fires on service shutdown or on CancelActiveBackgroundWork,
                    // so a pause aborts the refresh without stopping the loop.
                    using var passiveWorkCts = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        GetActiveBackgroundWorkCancellationToken());
                    await EnsureCategoryFeedsCurrentAsync(
                        passiveWorkCts.Token,
                        force: false,
                        allowCachedFeeds: false);
                    await Task.Delay(EnabledEnsureInterval, cancellationToken);
                    continue;
                }

                // Any one of the three reasons forces enforcement; without one, EnsureCurrentAsync
                // runs unforced with cached feeds disallowed.
                var networkReconcile = ShouldReconcileForNetworkChange();
                var adapterDrift = _runtimeState.ContentFilterEnabled && _unboundManager.HasAdapterDrift();
                var recoveryRetry = ShouldAttemptActiveRecovery();
                var forceEnforcement = networkReconcile || adapterDrift || recoveryRetry;
                using var activeWorkCts = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    GetActiveBackgroundWorkCancellationToken());
                // The same flag is passed for both force and allowCachedFeeds, so a forced pass
                // may reuse cached feeds.
                var (applied, _) = await EnsureCurrentAsync(
                    activeWorkCts.Token,
                    forceEnforcement,
                    forceEnforcement);
                // A failed apply leaves the flag set, so the next pass tries the reconcile again.
                if (applied && networkReconcile)
                {
                    ClearPendingNetworkReconcile();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the outer token ends the loop. Otherwise it came from the
                // active-work source, and continue skips the trailing delay so the pause check
                // runs on the next pass.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                continue;
            }
            catch (Exception ex)
            {
                // Other failures are recorded for GetSnapshot, and the loop keeps running after
                // the usual delay.
                _lastError = ex.Message;
            }

            try
            {
                await Task.Delay(EnabledEnsureInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public ContentFilterSnapshot GetSnapshot()
    {
        // Secure mode needs both filtering enabled and a non-blank normalized provider. The
        // transport still reads "DoT" whenever a provider is set, even with filtering off.
        var secureUpstreamProvider = NormalizeSecureUpstreamProvider(_runtimeState.ContentFilterSecureUpstreamProvider);
        var secureMode = _runtimeState.ContentFilterEnabled &&
                         !string.IsNullOrWhiteSpace(secureUpstreamProvider);
        var dnsLockdownEnabled = _runtimeState.ContentFilterDnsLockdownEnabled;
        return new ContentFilterSnapshot(
            Enabled: _runtimeState.ContentFilterEnabled,
            MonitorEnabled: _runtimeState.ContentFilterMonitorEnabled,
            DnsHistoryEnabled: _runtimeState.ContentFilterDnsHistoryEnabled,
            CustomDomainsEnabled: _runtimeState.ContentFilterCustomDomainsEnabled,
            DnsLockdownEnabled: dnsLockdownEnabled,
            CategoriesCsv: string.Join(",", NormalizeCategoryKeys(_runtimeState.ContentFilterCategories)),
            CustomDomainsCsv: string.Join(",", NormalizeDomains(_runtimeState.ContentFilterCustomDomains)),
            ExcludedDomainsCsv: string.Join(",", NormalizeDomains(_runtimeState.ContentFilterExcludedDomains)),
            SecureUpstreamEnabled: secureMode,
            SecureUpstreamProvider: secureUpstreamProvider,
            SecureUpstreamTransport: string.IsNullOrWhiteSpace(secureUpstreamProvider) ? string.Empty : "DoT",
            ResolverScopeCount: dnsLockdownEnabled ? BuildEffectiveSecureResolverScopes(secureUpstreamProvider).Count : 0,
            AppliedRuleCount: Math.Max(0, _appliedRuleCount),
            LastApplyAttemptUtc: ToIso(_lastApplyAttemptUtc),
            LastApplySuccessUtc: ToIso(_lastApplySuccessUtc),
            LastError: _lastError,
            ApplyInFlight: Interlocked.CompareExchange(ref _applyInFlight, 0, 0) != 0);
    }

    public void PauseBackgroundWork(TimeSpan duration, string reason)
    {
        // The deferral is recorded before the cancel, so when the canceled pass loops back the
        // deferral is already in state for the allowance check. A negative duration is logged as 0
        // ms.
        _runtimeState.DeferOptionalFirewallBackgroundWork(duration);
        CancelActiveBackgroundWork(reason);
        Console.WriteLine(
            $"Content filter background pause requested: reason={(string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason)}, durationMs={Math.Max(0L, (long)duration.TotalMilliseconds)}.");
    }

    private CancellationToken GetActiveBackgroundWorkCancellationToken()
    {
        lock (_backgroundWorkSync)
        {
            return _activeBackgroundWorkCancellation.Token;
        }
    }

    /// <summary>
    /// The fresh source is installed under the lock, and the old one is canceled and disposed
    /// outside it. Tokens already linked from the old source see the cancel, and workers that start
    /// later get a live token.
    /// </summary>
    private void CancelActiveBackgroundWork(string reason)
    {
        CancellationTokenSource oldSource;
        lock (_backgroundWorkSync)
        {
            oldSource = _activeBackgroundWorkCancellation;
            _activeBackgroundWorkCancellation = new CancellationTokenSource();
        }

        try
        {
            // Exceptions from Cancel, such as ones thrown by registered callbacks, are swallowed
            // so the swap still counts as done; the same holds for Dispose.
            oldSource.Cancel();
        }
        catch
        {
        }
        finally
        {
            try
            {
                oldSource.Dispose();
            }
            catch
            {
            }
        }

        Console.WriteLine(
            $"Content filter active work canceled: reason={(string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason)}.");
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs args)
    {
        MarkNetworkChanged();
    }

    private void OnNetworkAvailabilityChanged(
        object? sender,
        System.Net.NetworkInformation.NetworkAvailabilityEventArgs args)
    {
        MarkNetworkChanged();
    }

    private void MarkNetworkChanged()
    {
        // The timestamp is written before the flag is raised, so a reader that sees the flag sees
        // this change time or a later one.
        _lastNetworkChangeUtc = DateTimeOffset.UtcNow;
        Interlocked.Exchange(ref _networkReconcilePending, 1);
    }

    /// <summary>
    /// Debounce: each new event pushes _lastNetworkChangeUtc forward, so a reconcile is due only
    /// after NetworkChangeDebounceInterval passes with no further change. Until then the flag stays
    /// set.
    /// </summary>
    private bool ShouldReconcileForNetworkChange()
    {
        if (Interlocked.CompareExchange(ref _networkReconcilePending, 0, 0) == 0)
        {
            return false;
        }

        return (DateTimeOffset.UtcNow - _lastNetworkChangeUtc) >= NetworkChangeDebounceInterval;
    }

    private void ClearPendingNetworkReconcile()
    {
        Interlocked.Exchange(ref _networkReconcilePending, 0);
    }

    /// <summary>
    /// Retries only while filtering is on but Unbound is not active. The interval is measured from
    /// the last apply attempt, whether or not it succeeded.
    /// </summary>
    private bool ShouldAttemptActiveRecovery()
    {
        if (!_runtimeState.ContentFilterEnabled)
        {
            return false;
        }

        if (_unboundManager.IsActive)
        {
            return false;
        }

        return (DateTimeOffset.UtcNow - _lastApplyAttemptUtc) >= ActiveRecoveryRetryInterval;
    }

    public async Task<(bool ok, string message, ContentFilterSnapshot snapshot)> SetConfigAsync(
        bool enabled,
        bool monitorEnabled,
        bool dnsHistoryEnabled,
        bool customDomainsEnabled,
        bool dnsLockdownEnabled,
        IReadOnlyList<string> categories,
        IReadOnlyList<string> customDomains,
        IReadOnlyList<string> excludedDomains,
        string secureUpstreamProvider,
        CancellationToken cancellationToken)
    {
        // Inputs are normalized before comparison, so the provider-change test and the staged
        // state use the same forms.
        var normalizedCategories = NormalizeCategoryKeys(categories);
        var normalizedCustomDomains = NormalizeDomains(customDomains);
        var normalizedExcludedDomains = NormalizeDomains(excludedDomains);
        var normalizedSecureUpstreamProvider = NormalizeSecureUpstreamProvider(secureUpstreamProvider);
        var previous = CaptureCurrentConfigState();
        var secureUpstreamChanged = !string.Equals(
            previous.SecureUpstreamProvider,
            normalizedSecureUpstreamProvider,
            StringComparison.OrdinalIgnoreCase);

        var requested = new ContentFilterConfigState(
            enabled,
            monitorEnabled,
            dnsHistoryEnabled,
            customDomainsEnabled,
            dnsLockdownEnabled,
            normalizedCategories,
            normalizedCustomDomains,
            normalizedExcludedDomains,
            normalizedSecureUpstreamProvider);
        // Captured before anything changes, so verification and logging compare against the
        // pre-change live state.
        var transition = CaptureTransitionSnapshot(previous, requested);
        Console.WriteLine(
            "Content filter transition start: previousEnabled={0}, requestedEnabled={1}, unboundActive={2}, savedDns={3}, currentDns={4}.",
            transition.PreviousEnabled,
            transition.RequestedEnabled,
            transition.UnboundWasActive,
            transition.SavedExternalDnsCount,
            transition.CurrentExternalDnsCount);

        // A staging failure returns before anything is applied, so no rollback runs.
        if (!TryStageConfigState(requested, out var configError))
        {
            return (false, "Failed to stage content filter config: " + configError, GetSnapshot());
        }

        // Computed after staging, from the previous config and the current runtime state.
        var forceDisabledCleanup = ShouldForceDisabledCleanup(previous);
        var (applyOk, message) = await ApplyCurrentConfigAsync(
            cancellationToken,
            allowCachedFeeds: true,
            forceDisabledCleanup);

        // A changed provider (compared case-insensitively, such as blank to non-blank) gets a
        // second forced pass with cleanup. Its message replaces the first one when non-blank, and
        // its failure fails the whole call.
        if (applyOk && enabled && secureUpstreamChanged)
        {
            var (secondaryOk, secondaryMessage) = await ApplyCurrentConfigAsync(
                cancellationToken,
                allowCachedFeeds: true,
                forceDisabledCleanup: true);
            if (!secondaryOk)
            {
                applyOk = false;
                message = string.IsNullOrWhiteSpace(secondaryMessage)
                    ? "Content filter secure DNS mode verification failed."
                    : secondaryMessage;
            }
            else if (!string.IsNullOrWhiteSpace(secondaryMessage))
            {
                message = secondaryMessage;
            }
        }

        if (applyOk)
        {
            // Verification runs only when every apply succeeded; its message is appended whether
            // it passes or fails.
            var (verifyOk, verifyMessage) = await VerifyContentFilterTransitionAsync(
                requested,
                transition,
                cancellationToken);
            if (!verifyOk)
            {
                applyOk = false;
                message = AppendStatusMessage(message, verifyMessage);
            }
            else
            {
                message = AppendStatusMessage(message, verifyMessage);
                // The config is committed only after live verification passes. A commit error
                // still counts as a failure and triggers rollback.
                if (!TryApplyConfigState(requested, out var commitError))
                {
                    applyOk = false;
                    message = AppendStatusMessage(
                        message,
                        "Content filter live state verified but config commit failed: " + commitError);
                }
                else
                {
                    Console.WriteLine("Content filter config committed after live verification.");
                }
            }
        }

        if (!applyOk)
        {
            // Rollback receives the accumulated message and returns the message the caller finally
            // gets.
            message = await RollbackContentFilterTransitionAsync(previous, message, cancellationToken);
        }

        var snapshot = GetSnapshot();
        return applyOk
            ? (true, message, snapshot)
            : (false, message, snapshot);
    }

    private async Task<(bool ok, string message)> ApplyCurrentConfigAsync(
        CancellationToken cancellationToken,
        bool allowCachedFeeds,
        bool forceDisabledCleanup)
    {
        // When filtering is off and no cleanup is needed, only the feeds are refreshed (forced)
        // and nothing is enforced. The applied rule count drops to 0, and a blank refresh message
        // falls back to the generic text.
        if (!_runtimeState.ContentFilterEnabled && !forceDisabledCleanup)
        {
            var refreshOutcome = await EnsureCategoryFeedsCurrentAsync(
                cancellationToken,
                force: true,
                allowCachedFeeds: allowCachedFeeds);
            if (!refreshOutcome.Success)
            {
                _lastError = refreshOutcome.Message;
                return (false, refreshOutcome.Message);
            }

            _appliedRuleCount = 0;
            _lastError = string.Empty;
            return (true, string.IsNullOrWhiteSpace(refreshOutcome.Message)
                ? "Content filter configuration updated."
                : refreshOutcome.Message);
        }

        // Every other case, including disabling with cleanup, goes through a forced
        // EnsureCurrentAsync.
        return await EnsureCurrentAsync(
            cancellationToken,
            force: true,
            allowCachedFeeds: allowCachedFeeds);
    }

    private bool ShouldForceDisabledCleanup(ContentFilterConfigState previous)
    {
        // Always true while enabled, so an enabled config always reaches EnsureCurrentAsync.
        if (_runtimeState.ContentFilterEnabled)
        {
            return true;
        }

        // When disabled, cleanup is needed if anything may still be live: the previous config was
        // enabled, Unbound is running, or rules are counted as applied.
        return previous.Enabled ||
               _unboundManager.IsActive ||
               _appliedRuleCount > 0;
    }

    /// <summary>
    /// Checks run in fixed precedence and the first hit wins: port 853, a known secure resolver
    /// address, excluded domains, custom domains, then each selected category in normalized order.
    /// Enforced is true only when filtering is on and Unbound is active.
    /// </summary>
    public ContentFilterMatch ClassifyDnsTarget(string remoteIp, int remotePort, string domainHint)
    {
        var enforcedActive = _runtimeState.ContentFilterEnabled && _unboundManager.IsActive;
        var domain = NormalizeDomain(domainHint);
        if (string.IsNullOrWhiteSpace(domain))
        {
            // With no usable domain hint, the remote address stands in as the target text.
            domain = (remoteIp ?? string.Empty).Trim();
        }

        // This check runs before exclusions, so an excluded domain reached on port 853 still
        // reports secure-dns.
        if (remotePort == 853)
        {
            return new ContentFilterMatch(
                Matched: true,
                Enforced: enforcedActive,
                DomainOrTarget: domain,
                Category: "secure-dns",
                Reason: "Port 853 (DNS-over-TLS)");
        }

        if (TryGetSecureResolverLabel(remoteIp, out var resolverLabel))
        {
            return new ContentFilterMatch(
                Matched: true,
                Enforced: enforcedActive,
                DomainOrTarget: domain,
                Category: "secure-dns",
                Reason: "Known secure DNS resolver (" + resolverLabel + ")");
        }

        var normalizedDomain = NormalizeDomain(domain);
        if (!string.IsNullOrWhiteSpace(normalizedDomain))
        {
            // The exclusion set is rebuilt on every call from the current runtime state.
            var excludedSet = new HashSet<string>(
                NormalizeDomains(_runtimeState.ContentFilterExcludedDomains),
                StringComparer.OrdinalIgnoreCase);
            if (excludedSet.Count > 0 && DomainMatchesSet(normalizedDomain, excludedSet, out var excludedToken))
            {
                // Exclusions always report Enforced false, even when filtering is active.
                return new ContentFilterMatch(
                    Matched: true,
                    Enforced: false,
                    DomainOrTarget: normalizedDomain,
                    Category: "exclude",
                    Reason: "Excluded domain match (" + excludedToken + ")");
            }

            if (_runtimeState.ContentFilterCustomDomainsEnabled)
            {
                var customDomains = NormalizeDomains(_runtimeState.ContentFilterCustomDomains);
                foreach (var token in customDomains)
                {
                    if (!DomainMatchesToken(normalizedDomain, token))
                    {
                        continue;
                    }

                    return new ContentFilterMatch(
                        Matched: true,
                        Enforced: enforcedActive,
                        DomainOrTarget: normalizedDomain,
                        Category: "custom",
                        Reason: "Custom domain match (" + token + ")");
                }
            }

            var categories = NormalizeCategoryKeys(_runtimeState.ContentFilterCategories);
            // A category with no feed set, or an empty one, is skipped rather than failing the
            // lookup.
            var feedSets = GetCategoryFeedSets(categories);
            foreach (var category in categories)
            {
                if (!feedSets.TryGetValue(category, out var domainSet) || domainSet.Count == 0)
                {
                    continue;
                }
                if (!DomainMatchesSet(normalizedDomain, domainSet, out var matchedToken))
                {
                    continue;
                }

                return new ContentFilterMatch(
                    Matched: true,
                    Enforced: enforcedActive,
                    DomainOrTarget: normalizedDomain,
                    Category: category,
                    Reason: $"Feed match ({category}: {matchedToken})");
            }
        }

        // A miss still carries the domain, or the raw remote address, with blank category and
        // reason.
        return new ContentFilterMatch(false, false, domain, string.Empty, string.Empty);
    }
}
