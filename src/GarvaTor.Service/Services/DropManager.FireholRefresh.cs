/*
 * Keeps a cached set of blocklist CIDRs current for the monitored levels and keeps applied rules
 * in line with the enforced levels. With enforcement off, the method first removes leftover rules
 * and may wipe all cached data. With both lists empty, it clears everything. Otherwise it decides
 * whether the cache must be reloaded: if not, it only verifies, reapplies or removes rules; if so,
 * it takes `_refreshGate`, downloads and parses the feeds, works out which levels changed, and
 * swaps in the new data. All shared fields are read and written under `_sync`, and `_refreshGate`
 * lets only one reload run at a time.
 */
using System.Diagnostics;

namespace GarvaTor.Service.Services;

public sealed partial class DropManager
{
    /// <summary>
    /// `monitorLevels` chooses which levels are downloaded and cached, and `enforceLevels` chooses
    /// whether rules are applied. `forceRefresh` skips the schedule and coverage checks. Inside the
    /// gated section, cancellation propagates while any other exception is caught and recorded in
    /// `_lastRefreshError`.
    /// </summary>
    private async Task EnsureFireholCurrentAsync(
        IReadOnlyList<int> monitorLevels,
        IReadOnlyList<int> enforceLevels,
        CancellationToken cancellationToken,
        bool forceRefresh = false)
    {
        var monitorEnabled = monitorLevels.Count > 0;
        var enforceEnabled = enforceLevels.Count > 0;

        if (!enforceEnabled)
        {
            // Exchange reads and resets the pending-cleanup flag in one atomic step, so a
            // concurrent caller running this same line cannot also see the same request.
            var cleanupRequested = Interlocked.Exchange(ref _pendingDisableCleanup, 0) != 0;
            var hasAppliedRules = false;
            lock (_sync)
            {
                hasAppliedRules = _appliedRuleCount > 0;
            }

            // The live rule-name lookup is awaited only when neither the flag nor the in-memory
            // count already shows there is work to do, which saves a query in the common case.
            var hasRules = !cleanupRequested && !hasAppliedRules
                ? (await GetSpamhausRuleNamesAsync(cancellationToken)).Count > 0
                : false;

            if (cleanupRequested || hasAppliedRules || hasRules)
            {
                // When the configured-refresh state cannot be set, a "remove" state is shown
                // instead, carrying a CIDR count only if monitoring is on.
                if (!TrySetConfiguredRefreshOperationState())
                {
                    SetOperationState("remove", BuildLevelTargetLabel(_activeLevels), monitorEnabled ? CountCidrsForLevels(_activeLevels) : 0);
                }
                Console.WriteLine(
                    $"Blocklist FireHOL cleanup start: requested={cleanupRequested}, hadApplied={hasAppliedRules}, hasRules={hasRules}, forceRefresh={forceRefresh}.");
                // Both removals always run, even when the first fails; if both fail, the
                // rule-removal message is kept as the error.
                var removedFeedAllow = await RemoveFeedAccessRuleAsync(cancellationToken);
                var removed = await RemoveSpamhausRulesAsync(cancellationToken);
                if (!removed.Ok || !removedFeedAllow.Ok)
                {
                    lock (_sync)
                    {
                        _lastRefreshError = !removed.Ok ? removed.Message : removedFeedAllow.Message;
                    }
                }

                // The full wipe happens only for an explicit cleanup request that is not forced
                // and has no monitoring. Otherwise control falls through, so monitoring can still
                // refresh the cache.
                if (cleanupRequested && !forceRefresh && !monitorEnabled)
                {
                    lock (_sync)
                    {
                        _cidrs = new List<string>();
                        _cidrsByLevel = new Dictionary<int, List<string>>();
                        RebuildSummaryCountsLocked();
                        _previewLevelEntryCounts = new Dictionary<int, int>();
                        _rangesV4 = new List<RangeV4>();
                        _rangesV6 = new List<RangeV6>();
                        _rangesV4ByLevel = new Dictionary<int, List<RangeV4>>();
                        _rangesV6ByLevel = new Dictionary<int, List<RangeV6>>();
                        _nextRefreshUtc = DateTimeOffset.MinValue;
                        _previewFireholCount = 0;
                    }
                    ClearOperationState();
                    return;
                }
            }
            else
            {
                // Nothing was applied and no rules were found, so the count and the error are
                // reset without any removal call.
                lock (_sync)
                {
                    _appliedRuleCount = 0;
                    _lastRefreshError = string.Empty;
                }
            }
        }

        // With nothing monitored or enforced, all cached data is dropped. `_nextRefreshUtc` is set
        // to MinValue, so `now >= _nextRefreshUtc` holds and the next enabled call reloads at
        // once.
        if (!monitorEnabled && !enforceEnabled)
        {
            lock (_sync)
            {
                _cidrs = new List<string>();
                _cidrsByLevel = new Dictionary<int, List<string>>();
                RebuildSummaryCountsLocked();
                _previewLevelEntryCounts = new Dictionary<int, int>();
                _rangesV4 = new List<RangeV4>();
                _rangesV6 = new List<RangeV6>();
                _rangesV4ByLevel = new Dictionary<int, List<RangeV4>>();
                _rangesV6ByLevel = new Dictionary<int, List<RangeV6>>();
                _nextRefreshUtc = DateTimeOffset.MinValue;
                _previewFireholCount = 0;
                ClearMatchCacheLocked();
            }
            ClearOperationState();
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // A reload is needed when the cache is empty, its time has passed, the level set differs,
        // or a level lacks coverage. For example, a cache for [1,2] with [1,3] requested fails
        // AreSameLevels and forces a reload.
        var shouldRefresh = forceRefresh;
        lock (_sync)
        {
            if (!shouldRefresh)
            {
                shouldRefresh = _cidrs.Count == 0
                                || now >= _nextRefreshUtc
                                || !AreSameLevels(monitorLevels, _activeLevels)
                                || !HasLevelCoverageLocked(monitorLevels);
            }
        }

        // No reload is needed: only the rules are reconciled against the current cache.
        if (!shouldRefresh)
        {
            if (enforceEnabled)
            {
                var normalizedEnforceLevels = NormalizeLevelsAllowEmpty(enforceLevels).ToHashSet();
                HashSet<int> enforceDeltaPriorityLevels;
                lock (_sync)
                {
                    // Enforced levels already marked for priority apply go straight to a reapply
                    // and skip the drift check.
                    enforceDeltaPriorityLevels = _priorityApplyLevels.Where(normalizedEnforceLevels.Contains).ToHashSet();
                }

                // The expected rule names are snapshotted once and used for both the drift check
                // and the count stored when there is no drift.
                var expectedRuleNamesCached = SnapshotExpectedRuleNamesForEnforcedLevels(enforceLevels);
                var shouldVerifyRules = enforceDeltaPriorityLevels.Count > 0;
                if (!shouldVerifyRules)
                {
                    shouldVerifyRules = await HasRuleDriftAsync(expectedRuleNamesCached, cancellationToken);
                }

                if (shouldVerifyRules)
                {
                    var (ok, error) = await ApplySpamhausRulesAsync(cancellationToken);
                    lock (_sync)
                    {
                        _lastRefreshError = ok ? string.Empty : error;
                    }
                }
                else
                {
                    lock (_sync)
                    {
                        // Without drift, the existing rules are taken as correct, so the count is
                        // set to the expected size and the rules are left untouched.
                        _appliedRuleCount = expectedRuleNamesCached.Count;
                        _lastRefreshError = string.Empty;
                    }
                }
            }
            else
            {
                var hasAppliedRules = false;
                lock (_sync)
                {
                    hasAppliedRules = _appliedRuleCount > 0;
                }

                if (!hasAppliedRules)
                {
                    // A zero in-memory count does not prove the rules are gone, so the live rule
                    // list is checked as well.
                    hasAppliedRules = (await GetSpamhausRuleNamesAsync(cancellationToken)).Count > 0;
                }

                if (hasAppliedRules)
                {
                    var removedFeedAllow = await RemoveFeedAccessRuleAsync(cancellationToken);
                    // This removal passes `persistCleanupFlag: false`, unlike the cleanup removal
                    // near the top of the method.
                    var removed = await RemoveSpamhausRulesAsync(cancellationToken, persistCleanupFlag: false);
                    lock (_sync)
                    {
                        _lastRefreshError = !removed.Ok || !removedFeedAllow.Ok
                            ? (!removed.Ok ? removed.Message : removedFeedAllow.Message)
                            : string.Empty;
                    }
                }
                else
                {
                    lock (_sync)
                    {
                        _appliedRuleCount = 0;
                        _lastRefreshError = string.Empty;
                    }
                }
            }

            // The operation state is cleared before returning so no stale progress stays visible.
            ClearOperationState();
            return;
        }

        Console.WriteLine(
            $"Blocklist FireHOL refresh start: levels={LevelsToCsv(monitorLevels)}, force={forceRefresh}, enforce={enforceEnabled}, monitor={monitorEnabled}.");
        // `_refreshInFlight` is set only after the gate is held, and both are reset in the finally
        // block. That block runs for every exit from the try, including the early returns.
        await _refreshGate.WaitAsync(cancellationToken);
        Interlocked.Exchange(ref _refreshInFlight, 1);
        try
        {
            // The time and cache are checked again, because another reload may have finished while
            // this call waited on the gate. Returning here still goes through finally.
            now = DateTimeOffset.UtcNow;
            var expectedRuleCount = enforceEnabled
                ? SnapshotExpectedRuleNamesForEnforcedLevels(enforceLevels).Count
                : 0;
            lock (_sync)
            {
                // Refresh should always rebuild preview counts from scratch to avoid stale cumulative values.
                _previewFireholCount = 0;
                _previewLevelEntryCounts = new Dictionary<int, int>();
                var monitorSetUnchanged = AreSameLevels(monitorLevels, _activeLevels);
                var hasCacheForMonitorSet = !forceRefresh && _cidrs.Count > 0 && now < _nextRefreshUtc && monitorSetUnchanged && HasLevelCoverageLocked(monitorLevels);
                // A fresh cache is still reloaded when enforcement is on, CIDRs exist and no rules
                // are counted, so the rules get applied.
                var enforceRuleCoverageMissing = enforceEnabled && _cidrs.Count > 0 && _appliedRuleCount <= 0;
                if (hasCacheForMonitorSet && !enforceRuleCoverageMissing)
                {
                    _appliedRuleCount = expectedRuleCount;
                    _lastRefreshError = string.Empty;
                    return;
                }

                // Record only non-skip refresh attempts.
                _lastRefreshAttemptUtc = now;
            }

            // A failure here is recorded but does not stop the download. A later successful swap
            // clears the error again.
            var feedAccessRuleState = await EnsureFeedAccessRuleAsync(cancellationToken);
            if (!feedAccessRuleState.Ok)
            {
                lock (_sync)
                {
                    _lastRefreshError = feedAccessRuleState.Message;
                }
            }

            Dictionary<int, List<string>> previousCidrsByLevel;
            IReadOnlyList<int> previousLoadedLevels;
            Dictionary<string, FeedHttpCacheEntry> previousFeedHttpCacheByUrl;
            lock (_sync)
            {
                // Copies are taken under the lock so the awaited download works on stable data
                // without holding `_sync`. Keys pass through ClampLevel, and null lists become
                // empty.
                previousCidrsByLevel = _cidrsByLevel
                    .ToDictionary(
                        kv => ClampLevel(kv.Key),
                        kv => (kv.Value ?? new List<string>()).ToList());
                previousLoadedLevels = NormalizeLevelsAllowEmpty(_activeLevels);
                previousFeedHttpCacheByUrl = _feedHttpCacheByUrl
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            }

            var downloadTimer = Stopwatch.StartNew();
            SetOperationState("load", BuildLevelTargetLabel(monitorLevels), 0);
            // The progress callback updates the operation state per level, with that level's
            // preview count and the running total.
            var feedLoad = await DownloadAndParseFeedsAsync(
                monitorLevels,
                previousCidrsByLevel,
                previousFeedHttpCacheByUrl,
                cancellationToken,
                progress: (level, levelPreviewCount, previewTotal) =>
                {
                    SetOperationState("load", BuildLevelTargetLabel([level]), previewTotal, level, levelPreviewCount);
                });
            downloadTimer.Stop();
            // An empty parse is replaced by the previous data when it can be rebuilt. If it
            // cannot, the zero-count branch below handles it.
            if (feedLoad.CombinedCidrs.Count == 0 &&
                TryBuildFeedLoadFallbackFromPrevious(
                    monitorLevels,
                    previousCidrsByLevel,
                    previousFeedHttpCacheByUrl,
                    out var emptyGuardFallback))
            {
                feedLoad = emptyGuardFallback;
                Console.WriteLine(
                    $"WARN Blocklist FireHOL feed parsed zero CIDRs; reusing cached levels={LevelsToCsv(monitorLevels)} count={feedLoad.CombinedCidrs.Count}.");
            }
            Console.WriteLine(
                $"Blocklist FireHOL feed download complete: levels={LevelsToCsv(monitorLevels)}, cidrs={feedLoad.CombinedCidrs.Count}, elapsedMs={downloadTimer.ElapsedMilliseconds}.");
            now = DateTimeOffset.UtcNow;

            // With still no CIDRs, the old cache is kept, the error is recorded and a retry is
            // scheduled after RefreshRetryInterval.
            if (feedLoad.CombinedCidrs.Count == 0)
            {
                lock (_sync)
                {
                    _previewFireholCount = 0;
                    _lastRefreshError = $"FireHOL levels {string.Join(", ", monitorLevels.Select(x => $"L{x}"))} feed returned no CIDR entries.";
                    _nextRefreshUtc = now.Add(RefreshRetryInterval);
                }
                return;
            }

            // Changed levels are those whose contents differ, plus the symmetric difference of the
            // level sets. For example, previous [1,2] and current [2,3] add levels 1 and 3.
            var changedLevels = ComputeChangedLevels(previousCidrsByLevel, feedLoad.CidrsByLevel, monitorLevels);
            if (!AreSameLevels(previousLoadedLevels, monitorLevels))
            {
                var previousSet = previousLoadedLevels.ToHashSet();
                var currentSet = NormalizeLevelsAllowEmpty(monitorLevels).ToHashSet();
                changedLevels.UnionWith(previousSet.Except(currentSet));
                changedLevels.UnionWith(currentSet.Except(previousSet));
            }

            var changedLevelList = changedLevels.Count == 0
                ? "none"
                : string.Join(",", changedLevels.OrderBy(x => x).Select(x => $"L{x}"));
            Console.WriteLine(
                $"Blocklist FireHOL delta compare: changedLevels={changedLevelList}, configuredLevels={LevelsToCsv(monitorLevels)}.");

            var normalizedEnforceLevelsForDelta = NormalizeLevelsAllowEmpty(enforceLevels).ToHashSet();
            // Only changed levels that are also enforced are added to `_priorityApplyLevels`, the
            // shared set that the no-reload path also reads.
            var levelDeltaPriorityLevels = changedLevels.Where(normalizedEnforceLevelsForDelta.Contains).ToHashSet();
            lock (_sync)
            {
                if (levelDeltaPriorityLevels.Count > 0)
                {
                    _priorityApplyLevels.UnionWith(levelDeltaPriorityLevels);
                }
            }

            // All cached fields are replaced in one locked block, so code taking `_sync` never
            // sees CIDRs from one load with ranges from another. Ranges are rebuilt only after
            // `_cidrs` and `_activeLevels` are set, and match results are cleared because they
            // came from the old data.
            lock (_sync)
            {
                _cidrs = feedLoad.CombinedCidrs;
                _cidrsByLevel = feedLoad.CidrsByLevel
                    .ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
                _feedHttpCacheByUrl = feedLoad.FeedHttpCacheByUrl
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
                RebuildSummaryCountsLocked();
                _previewFireholCount = feedLoad.CombinedCidrs.Count;
                _activeLevels = monitorLevels.ToList();
                RebuildRangesLocked();
                ClearMatchCacheLocked();
                _lastRefreshSuccessUtc = now;
                _lastRefreshError = string.Empty;
                // A successful load schedules the next reload after RefreshInterval, the normal
                // interval rather than the retry interval.
                _nextRefreshUtc = now.Add(RefreshInterval);
            }

            if (enforceEnabled)
            {
                var normalizedEnforceLevels = NormalizeLevelsAllowEmpty(enforceLevels).ToHashSet();
                HashSet<int> enforcedPriorityLevels;
                lock (_sync)
                {
                    enforcedPriorityLevels = _priorityApplyLevels.Where(normalizedEnforceLevels.Contains).ToHashSet();
                }

                // Rules are applied when any enforced delta exists; otherwise a drift check
                // decides, and with no drift the apply is skipped.
                var hasEnforceDelta = levelDeltaPriorityLevels.Count > 0 || enforcedPriorityLevels.Count > 0;
                if (!hasEnforceDelta)
                {
                    var expectedRuleNames = SnapshotExpectedRuleNamesForEnforcedLevels(enforceLevels);
                    hasEnforceDelta = await HasRuleDriftAsync(expectedRuleNames, cancellationToken);
                    if (!hasEnforceDelta)
                    {
                        lock (_sync)
                        {
                            _appliedRuleCount = expectedRuleNames.Count;
                            _lastRefreshError = string.Empty;
                        }
                        Console.WriteLine("Blocklist FireHOL apply skipped: no enforced level delta and no rule drift.");
                    }
                }

                if (hasEnforceDelta)
                {
                    var (ok, error) = await ApplySpamhausRulesAsync(cancellationToken);
                    // Only a failure is recorded, since the successful swap already cleared
                    // `_lastRefreshError`.
                    if (!ok)
                    {
                        lock (_sync)
                        {
                            _lastRefreshError = error;
                        }
                    }
                }
            }
            else
            {
                // In monitor-only mode the rules are removed. The flag tells the removal whether
                // the configured-refresh state already reports progress.
                var progressHandledByPreviewTotal = TrySetConfiguredRefreshOperationState();
                var (ok, error) = await RemoveSpamhausRulesAsync(
                    cancellationToken,
                    null,
                    progressHandledByPreviewTotal);
                if (!ok)
                {
                    lock (_sync)
                    {
                        _lastRefreshError = error;
                    }
                }
            }

            return;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it, while finally still releases the gate.
            throw;
        }
        catch (Exception ex)
        {
            // Other failures leave the cache as it was, record the error and schedule a retry
            // after RefreshRetryInterval.
            Console.WriteLine($"Blocklist FireHOL refresh error: {ex.Message}");
            lock (_sync)
            {
                _lastRefreshError = BuildRefreshError(ex);
                _nextRefreshUtc = DateTimeOffset.UtcNow.Add(RefreshRetryInterval);
            }
        }
        finally
        {
            // The cache is saved, preview counts are reset, the state is cleared, and the gate is
            // released on every path once it was taken.
            Console.WriteLine("Blocklist FireHOL refresh complete.");
            SaveCacheNoThrow();
            lock (_sync)
            {
                _previewFireholCount = 0;
                _previewLevelEntryCounts = new Dictionary<int, int>();
            }
            ClearOperationState();
            Interlocked.Exchange(ref _refreshInFlight, 0);
            _refreshGate.Release();
        }
    }
}
