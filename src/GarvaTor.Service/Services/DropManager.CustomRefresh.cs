/*
 * Keeps the custom blocklist's loaded CIDRs and its applied rules in line with the monitor and
 * enforce switches. When both switches are off, it removes any applied or still-referenced custom
 * rules and clears the cached state. When the cached list is still current, it only reapplies or
 * removes rules as enforcement requires. Otherwise it reloads the sources under the shared refresh
 * gate, swaps the result into state guarded by _sync, and then applies or removes rules. Failures
 * are recorded in _customLastRefreshError rather than thrown, except for cancellation.
 */
using System.Collections.Concurrent;
using System.Net.Http;

namespace GarvaTor.Service.Services;

public sealed partial class DropManager
{
    private async Task EnsureCustomCurrentAsync(
        bool monitorEnabled,
        bool enforceEnabled,
        CancellationToken cancellationToken,
        bool forceRefresh = false)
    {
        // With both switches off, no custom rules should remain. Cleanup runs when local counts
        // show rules or CIDRs, or when GetCustomRuleReferencesAsync still reports references,
        // which catches leftovers the local counters don't know about.
        if (!monitorEnabled && !enforceEnabled)
        {
            var needsCleanup = false;
            lock (_sync)
            {
                needsCleanup = _customAppliedRuleCount > 0 || _customCidrs.Count > 0;
            }

            if (!needsCleanup)
            {
                needsCleanup = (await GetCustomRuleReferencesAsync(cancellationToken)).Count > 0;
            }

            if (needsCleanup)
            {
                SetOperationState("remove", "Custom", null, null, null);
                var removeResult = await RemoveCustomRulesAsync(cancellationToken);
                lock (_sync)
                {
                    _customLastRefreshError = removeResult.Ok
                        ? string.Empty
                        : removeResult.Error;
                    // Emptying the CIDRs and setting the next refresh to MinValue both force a
                    // full reload once monitoring or enforcement is turned back on. The cache is
                    // cleared even when removal failed; only the error is kept.
                    _customCidrs = [];
                    RebuildSummaryCountsLocked();
                    _customRangesV4 = [];
                    _customRangesV6 = [];
                    _customSourceFingerprint = string.Empty;
                    _customNextRefreshUtc = DateTimeOffset.MinValue;
                    _customRuleConfigDirty = false;
                    ClearMatchCacheLocked();
                }
            }

            ClearOperationState();
            return;
        }

        var urls = _runtimeState.BlocklistCustomUrls;
        var inlineText = _runtimeState.BlocklistCustomInlineText;
        // The fingerprint ties the cached CIDRs to the current URLs and inline text, so a change
        // in either fails the ordinal comparison below and forces a reload.
        var expectedFingerprint = BuildCustomSourceFingerprint(urls, inlineText);
        var now = DateTimeOffset.UtcNow;
        var needsRefresh = forceRefresh;
        lock (_sync)
        {
            // A refresh is needed when forced, when nothing is loaded, when the scheduled time has
            // passed, or when the sources changed. Because of this, a source that loads zero CIDRs
            // triggers a reload on every call.
            needsRefresh = needsRefresh
                || _customCidrs.Count == 0
                || now >= _customNextRefreshUtc
                || !string.Equals(_customSourceFingerprint, expectedFingerprint, StringComparison.Ordinal);
        }

        if (!needsRefresh)
        {
            if (enforceEnabled)
            {
                var expectedRuleNames = SnapshotExpectedCustomRuleNames();
                var needsApply = false;
                lock (_sync)
                {
                    needsApply = _customRuleConfigDirty;
                }

                // A dirty config flag is enough to reapply. Otherwise HasCustomRuleDriftAsync
                // checks whether the expected rule names differ from what is actually present.
                if (!needsApply)
                {
                    needsApply = await HasCustomRuleDriftAsync(
                        expectedRuleNames,
                        cancellationToken);
                }

                if (needsApply)
                {
                    SetOperationState("apply", "Custom", null, null, null);
                    var applyResult = await ApplyCustomRulesAsync(cancellationToken);
                    lock (_sync)
                    {
                        _customLastRefreshError = applyResult.Ok
                        ? string.Empty
                        : applyResult.Error;
                    }
                }
                else
                {
                    lock (_sync)
                    {
                        _customRuleConfigDirty = false;
                        // No drift means the expected rules are already in place, so their count
                        // is recorded as applied without touching them.
                        _customAppliedRuleCount = expectedRuleNames.Count;
                        _customLastRefreshError = string.Empty;
                    }
                }
            }
            else
            {
                var needsRemove = false;
                lock (_sync)
                {
                    // Monitoring without enforcement means the custom rules must be absent, even
                    // though the loaded CIDRs are kept.
                    needsRemove = _customAppliedRuleCount > 0;
                }

                if (!needsRemove)
                {
                    needsRemove = (await GetCustomRuleReferencesAsync(cancellationToken)).Count > 0;
                }

                if (needsRemove)
                {
                    SetOperationState("remove", "Custom", null, null, null);
                    var removeResult = await RemoveCustomRulesAsync(cancellationToken);
                    lock (_sync)
                    {
                        _customLastRefreshError = removeResult.Ok
                            ? string.Empty
                            : removeResult.Error;
                    }
                }
                else
                {
                    lock (_sync)
                    {
                        _customAppliedRuleCount = 0;
                        _customLastRefreshError = string.Empty;
                    }
                }
            }

            ClearOperationState();
            return;
        }

        // The gate serializes refreshes. _refreshInFlight is set only while the gate is held and
        // is reset in finally before the gate is released.
        await _refreshGate.WaitAsync(cancellationToken);
        Interlocked.Exchange(ref _refreshInFlight, 1);
        try
        {
            SetOperationState("load", "Custom", null, null, null);
            lock (_sync)
            {
                _customLastRefreshAttemptUtc = DateTimeOffset.UtcNow;
            }

            var loaded = await LoadCustomCidrsAsync(urls, inlineText, cancellationToken);
            var completedAt = DateTimeOffset.UtcNow;

            lock (_sync)
            {
                _customCidrs = loaded;
                RebuildSummaryCountsLocked();
                _customSourceFingerprint = expectedFingerprint;
                RebuildCustomRangesLocked();
                ClearMatchCacheLocked();
                _customLastRefreshSuccessUtc = completedAt;
                _customLastRefreshError = string.Empty;
                // The next refresh is due RefreshInterval after completion. The exception path
                // instead schedules it RefreshRetryInterval from the failure.
                _customNextRefreshUtc = completedAt.Add(RefreshInterval);
            }

            if (enforceEnabled)
            {
                var applyResult = await ApplyCustomRulesAsync(cancellationToken);
                // If the apply fails, the freshly loaded list and its schedule stay in place; only
                // the error is recorded, so the next call takes the apply-or-drift path.
                if (!applyResult.Ok)
                {
                    lock (_sync)
                    {
                        _customLastRefreshError = applyResult.Error;
                    }
                    return;
                }
            }
            else
            {
                var removeResult = await RemoveCustomRulesAsync(cancellationToken);
                if (!removeResult.Ok)
                {
                    lock (_sync)
                    {
                        _customLastRefreshError = removeResult.Error;
                    }
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, so it is neither recorded as an error nor allowed to shift
            // the retry time.
            throw;
        }
        catch (Exception ex)
        {
            lock (_sync)
            {
                _customLastRefreshError = BuildRefreshError(ex);
                _customNextRefreshUtc = DateTimeOffset.UtcNow.Add(RefreshRetryInterval);
            }
        }
        finally
        {
            ClearOperationState();
            Interlocked.Exchange(ref _refreshInFlight, 0);
            _refreshGate.Release();
        }
    }
}
