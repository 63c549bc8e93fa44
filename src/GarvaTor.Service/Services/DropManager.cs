/*
 * Manages blocklist state changes and schedules the background worker that applies them. Public
 * entry points save settings through _runtimeState and update shared sets under _sync. They stop
 * in-flight work by swapping _activeWorkCancellation and wake the worker through SignalWork, which
 * merges repeated wake-ups into one. Foreground mutations pause background work by bumping
 * _foregroundMutationPauseVersion. PromoteListedIpsAsync writes named block rules for single
 * addresses straight away, and EnsureCurrentAsync brings the custom and then the FireHOL sources
 * up to date.
 */
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Service.Services;

public sealed partial class DropManager
{
    /// <summary>
    /// Works in two phases: it first filters the input into new, enforceable CIDRs without any
    /// firewall calls, then writes rules for them.
    /// </summary>
    public async Task PromoteListedIpsAsync(IReadOnlyCollection<string> ipTexts, CancellationToken cancellationToken)
    {
        // Does nothing unless enforcement is on and the input has at least one entry.
        if (!_runtimeState.BlocklistEnabled || ipTexts is null || ipTexts.Count == 0)
        {
            return;
        }

        var candidates = new List<string>();
        // Deduplicates normalized CIDRs within one call; it ignores case, so IPv6 text written in
        // different hex case counts once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in ipTexts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The whitelist check here covers only text that IPAddress.TryParse accepts as a plain
            // address; other text goes straight to CIDR normalization.
            if (System.Net.IPAddress.TryParse((raw ?? string.Empty).Trim(), out System.Net.IPAddress? ipAddress))
            {
                // Taken under _sync because NotifyContentFilterWhitelistSourcesChangedAsync
                // rebuilds the whitelist sets under the same lock.
                lock (_sync)
                {
                    if (IsWhitelistedLocked(ipAddress))
                    {
                        continue;
                    }
                }
            }

            // Because of short-circuiting, seen.Add runs only for CIDRs that normalize and are
            // enforceable, so rejected text is never recorded as seen.
            if (!TryNormalizeCidr(raw ?? string.Empty, out string cidr) || !IsEnforceableCidr(cidr) || !seen.Add(cidr))
            {
                continue;
            }

            bool alreadyPromoted;
            lock (_sync)
            {
                // Only the membership test is locked; the lock is released before any awaited
                // firewall call.
                alreadyPromoted = _hotPromotedCidrs.Contains(cidr);
            }

            if (alreadyPromoted)
            {
                continue;
            }

            candidates.Add(cidr);
            // Caps the work of one call; entries after the cap are not looked at until a later
            // call.
            if (candidates.Count >= MaxHotPromotionsPerCall)
            {
                break;
            }
        }

        if (candidates.Count == 0)
        {
            return;
        }

        int promoted = 0;
        foreach (string cidr in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again for each CIDR because enforcement can be switched off during the
            // awaits below; the CIDRs left are then dropped.
            if (!_runtimeState.BlocklistEnabled)
            {
                break;
            }

            string familyLabel = IsIpv6Cidr(cidr) ? "v6" : "v4";
            string token = BuildHotRuleToken(cidr);
            bool ok = true;

            // Each CIDR needs two rules, outbound and inbound, and counts as promoted only if both
            // succeed.
            foreach (string direction in new[] { "Out", "In" })
            {
                // The name depends only on family, token and direction, so promoting the same CIDR
                // again upserts the same rule rather than adding a duplicate.
                string ruleName = $"{RuleNamePrefix}-Hot-{familyLabel}-{token}-{direction}";
                string displayName = $"GarvaTor FireHOL Hot {direction} {familyLabel.ToUpperInvariant()} {token}";
                // Blocks all traffic for the CIDR in this direction; the upsert runs inside
                // WithBlocklistFirewallGateAsync.
                FirewallRuleRequest request = new FirewallRuleRequest(AnyIdentity, "Block", direction, cidr, "All", "profile1", "ANY", "ANY", "ANY", "ANY", "ANY");
                (bool successHot, string messageHot, _) = await WithBlocklistFirewallGateAsync(
                    ct => _firewallAdapter.UpsertNamedRuleAsync(ruleName, displayName, request, ct),
                    cancellationToken);

                if (!successHot)
                {
                    ok = false;
                    Console.WriteLine($"Blocklist hot promote failed for {cidr} ({direction}): {messageHot}");
                }
            }

            // If one direction fails, the CIDR is not recorded, so a later call retries both
            // directions and overwrites whichever rule did succeed.
            if (ok)
            {
                lock (_sync)
                {
                    _hotPromotedCidrs.Add(cidr);
                }

                promoted++;
            }
        }

        if (promoted > 0)
        {
            Console.WriteLine($"Blocklist hot promote complete: promoted={promoted}.");
        }
    }

    /// <summary>
    /// Rebuilds the whitelist sets and marks enforced levels, custom rules and hot rules for
    /// reprocessing, so the worker can apply the new whitelist.
    /// </summary>
    public async Task NotifyContentFilterWhitelistSourcesChangedAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyList<int> enforceLevels = NormalizeLevelsAllowEmpty(_runtimeState.BlocklistEnforcedLevels);
        bool blocklistWorkConfigured = _runtimeState.BlocklistEnabled ||
                                      _runtimeState.BlocklistMonitorEnabled ||
                                      _runtimeState.BlocklistCustomEnforced ||
                                      _runtimeState.BlocklistCustomMonitorEnabled;

        lock (_sync)
        {
            RebuildWhitelistSetsLocked();

            // Enforced levels are added to the priority set so they are reapplied against the
            // rebuilt whitelist.
            if (enforceLevels.Count > 0)
            {
                _priorityApplyLevels.UnionWith(enforceLevels);
            }

            // Marked dirty only when custom rules are enforced; otherwise any earlier dirty flag
            // is cleared.
            _customRuleConfigDirty = _runtimeState.BlocklistCustomEnforced;
            _pendingHotRuleCleanup = true;
        }

        // Done after the rebuild so that later lookups cannot reuse matches computed against the
        // old whitelist.
        InvalidateMatchCache();

        // The worker is woken only when at least one blocklist mode is on; the flags set above
        // stay pending until then.
        if (blocklistWorkConfigured)
        {
            SignalWork(forceRefresh: false, reason: "content-filter-whitelist");
        }

        // Every step above is synchronous; the yield keeps the method asynchronous for callers.
        await Task.Yield();
    }

    public async Task<(bool Success, string Message, SpamhausDropSnapshot Snapshot)> SetEnabledAsync(bool enabled, bool monitorEnabled, CancellationToken cancellationToken)
    {
        // Enforcing implies monitoring: enabled=true with monitorEnabled=false saves monitor=true.
        bool effectiveMonitorEnabled = enabled || monitorEnabled;
        Console.WriteLine($"Blocklist set enabled requested: enforce={enabled}, monitor={effectiveMonitorEnabled}.");

        // The mode is saved first; if that fails, nothing in memory is changed or cancelled.
        if (!_runtimeState.TrySetBlocklistMode(enabled, effectiveMonitorEnabled, out string modeError))
        {
            return (false, "Failed to persist block list mode: " + modeError, GetSnapshot());
        }

        if (!enabled)
        {
            lock (_sync)
            {
                _priorityApplyLevels.Clear();
            }
        }

        InvalidateMatchCache();
        // Stops a pass that started under the old mode before the worker is signaled again.
        CancelActiveWork("set-enabled");

        if (!enabled)
        {
            // Disabling schedules cleanup; a fresh download is forced only if identify (monitor)
            // mode stays on.
            Interlocked.Exchange(ref _pendingDisableCleanup, 1);
            SignalWork(forceRefresh: effectiveMonitorEnabled, reason: effectiveMonitorEnabled ? "set-identify" : "set-enabled-off");
            var snapshot = GetSnapshot();
            string message = snapshot.MonitorEnabled
                ? "Block list identify mode enabled; cleanup scheduled."
                : "Block list disabled; cleanup scheduled.";
            return (true, message, snapshot);
        }

        // Clears a disable cleanup that was requested earlier but has not yet been taken by the
        // worker.
        Interlocked.Exchange(ref _pendingDisableCleanup, 0);
        var levels = NormalizeLevelsAllowEmpty(_runtimeState.BlocklistMonitorLevels);
        // A network refresh is forced only when HasLevelCoverage reports that the monitor levels
        // are not already covered.
        bool needRefresh = !HasLevelCoverage(levels);
        SignalWork(forceRefresh: needRefresh, reason: needRefresh ? "set-enabled-on-refresh" : "set-enabled-on");
        var activeSnapshot = GetSnapshot();
        // Levels [1, 3] give the label "L1, L3".
        string sourceLabel = string.Join(", ", levels.Select(static x => $"L{x}"));
        return (true, $"Block list enable scheduled (FireHOL {sourceLabel}).", activeSnapshot);
    }

    public Task<(bool Success, string Message, SpamhausDropSnapshot Snapshot)> SetLevelAsync(int level, CancellationToken cancellationToken)
    {
        return SetLevelsAsync(new[] { level }, cancellationToken);
    }

    public async Task<(bool Success, string Message, SpamhausDropSnapshot Snapshot)> SetLevelsAsync(IReadOnlyCollection<int> levels, CancellationToken cancellationToken)
    {
        // Example: previous [1,2] and new [2,3] give added [3], removed [1] and changed {1,3}.
        IReadOnlyList<int> previousLevels = NormalizeLevelsAllowEmpty(_runtimeState.BlocklistMonitorLevels);
        IReadOnlyList<int> normalized = NormalizeLevelsAllowEmpty(levels);

        var added = normalized.Where(x => !previousLevels.Contains(x)).ToList();
        var removed = previousLevels.Where(x => !normalized.Contains(x)).ToList();
        var changedLevels = previousLevels.Union(normalized)
                                          .Where(x => previousLevels.Contains(x) != normalized.Contains(x))
                                          .ToHashSet();

        Console.WriteLine("Blocklist set levels requested: levels=" + LevelsToCsv(normalized) + ".");

        if (!_runtimeState.TrySetBlocklistLevels(normalized, out string persistError))
        {
            return (false, "Failed to persist block list levels: " + persistError, GetSnapshot());
        }

        lock (_sync)
        {
            // The set is replaced, not merged, so only levels changed by this call get priority.
            _priorityApplyLevels = changedLevels;
        }

        if (_runtimeState.BlocklistEnabled && removed.Count > 0)
        {
            CancelActiveWork("set-levels");
        }

        // With nothing added, no download is needed, so the active levels are updated right away
        // and no level keeps priority.
        if (added.Count == 0)
        {
            lock (_sync)
            {
                _activeLevels = normalized.ToList();
                _priorityApplyLevels.Clear();
            }
        }

        InvalidateMatchCache();

        bool needNetworkRefresh = added.Count > 0;
        // Together with the earlier check, active work is cancelled in every case except levels
        // removed while enforcement is off.
        if (removed.Count == 0)
        {
            CancelActiveWork("set-levels");
        }

        SignalWork(forceRefresh: needNetworkRefresh, reason: "set-levels");
        var snapshot = GetSnapshot();
        string modeLabel = snapshot.Enabled ? "enforced" : snapshot.MonitorEnabled ? "monitor only" : "disabled";
        string target = string.Join(", ", normalized.Select(static x => $"L{x}"));
        string summary = $"Block list levels set to {target} ({modeLabel}); refresh scheduled.";
        return (true, summary, snapshot);
    }

    /// <summary>
    /// Defers optional firewall work and cancels the current pass; bumping the pause version stops
    /// any resume that DeferForForegroundMutation has pending.
    /// </summary>
    public void PauseBackgroundWork(TimeSpan duration, string reason)
    {
        _runtimeState.DeferOptionalFirewallBackgroundWork(duration);
        Interlocked.Increment(ref _foregroundMutationPauseVersion);
        CancelActiveWork(string.IsNullOrWhiteSpace(reason) ? "pause" : "pause:" + reason);
        ClearOperationState();
        // A negative duration is logged as zero.
        Console.WriteLine($"Blocklist background pause requested: reason={(string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason)}, durationMs={Math.Max(0L, (long)duration.TotalMilliseconds)}.");
    }

    /// <summary>
    /// Cancels current work, then schedules a resume after ForegroundMutationResumeDelay, tied to
    /// the pause version it bumped.
    /// </summary>
    public void DeferForForegroundMutation(string reason)
    {
        if (!HasConfiguredBlocklistWork())
        {
            return;
        }

        CancelActiveWork(reason);
        ClearOperationState();
        long pauseVersion = Interlocked.Increment(ref _foregroundMutationPauseVersion);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ForegroundMutationResumeDelay).ConfigureAwait(false);
                // If another pause came in meanwhile, only the newest one's task passes this check
                // and resumes, so repeated deferrals end in a single resume.
                if (pauseVersion != Interlocked.Read(ref _foregroundMutationPauseVersion))
                {
                    return;
                }

                if (!HasConfiguredBlocklistWork())
                {
                    return;
                }

                SignalWork(forceRefresh: false, reason: "foreground-resume");
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Unlike DeferForForegroundMutation, this schedules no resume of its own; it waits for
    /// _firewallOperationGate before handing back the lease, and cancellation throws before any
    /// lease exists.
    /// </summary>
    public async Task<IDisposable> EnterForegroundMutationAsync(CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _foregroundMutationPauseVersion);
        _runtimeState.DeferOptionalFirewallBackgroundWork(ForegroundMutationResumeDelay);
        CancelActiveWork("foreground-mutation");
        ClearOperationState();
        await _firewallOperationGate.WaitAsync(cancellationToken);
        return new ForegroundMutationLease(this);
    }

    private void SignalWork(bool forceRefresh, string reason)
    {
        if (forceRefresh)
        {
            // The force flag is set before the queued flag, so a refresh request is not lost when
            // the worker is already queued.
            Interlocked.Exchange(ref _pendingForceRefresh, 1);
        }

        // Exchange returns the earlier value, so the semaphore is released only by the first
        // signal while _workQueued stays 1; later signals merge into that one.
        bool shouldRelease = Interlocked.Exchange(ref _workQueued, 1) == 0;
        if (shouldRelease)
        {
            try
            {
                // Failures from Release are ignored; the worker is still queued or already woken.
                _workSignal.Release();
            }
            catch
            {
            }
        }

        Console.WriteLine($"Blocklist work signaled: reason={reason}, forceRefresh={forceRefresh}, queued={shouldRelease}.");
    }

    /// <summary>
    /// The lock is needed because CancelActiveWork swaps the token source under _sync.
    /// </summary>
    private CancellationToken GetActiveWorkCancellationToken()
    {
        lock (_sync)
        {
            return _activeWorkCancellation.Token;
        }
    }

    /// <summary>
    /// A new source is put in place before the old one is cancelled, so callers that read a token
    /// after the swap get one that is not cancelled.
    /// </summary>
    private void CancelActiveWork(string reason)
    {
        CancellationTokenSource previous;
        lock (_sync)
        {
            previous = _activeWorkCancellation;
            _activeWorkCancellation = new CancellationTokenSource();
        }

        try
        {
            // Cancel and Dispose run outside the lock, and their exceptions are ignored so that
            // logging always happens.
            previous.Cancel();
        }
        catch
        {
        }
        finally
        {
            try
            {
                previous.Dispose();
            }
            catch
            {
            }
        }

        Console.WriteLine($"Blocklist active work canceled: reason={reason}.");
    }

    /// <summary>
    /// Reads every setting once at the start, then updates the custom source before the FireHOL
    /// levels.
    /// </summary>
    public async Task EnsureCurrentAsync(CancellationToken cancellationToken, bool forceRefresh = false)
    {
        IReadOnlyList<int> fireholMonitorLevels = NormalizeLevelsAllowEmpty(_runtimeState.BlocklistMonitorLevels);
        IReadOnlyList<int> fireholEnforceLevels = NormalizeLevelsAllowEmpty(_runtimeState.BlocklistEnforcedLevels);
        bool customMonitorEnabled = _runtimeState.BlocklistCustomMonitorEnabled;

        bool enforceCustom = _runtimeState.BlocklistCustomEnforced;
        await EnsureCustomCurrentAsync(customMonitorEnabled, enforceCustom, cancellationToken, forceRefresh);
        await EnsureFireholCurrentAsync(fireholMonitorLevels, fireholEnforceLevels, cancellationToken, forceRefresh);

        // In-memory blocklist data is dropped only when neither FireHOL nor custom monitoring
        // needs it.
        if (fireholMonitorLevels.Count == 0 && !customMonitorEnabled)
        {
            ClearBlocklistMemory();
        }
    }
}
