/*
 * Keeps the cached per-profile rule summaries, the managed-rule database rows and the live
 * firewall in step, and applies or removes the IPv6 block rules. A refresh can first reconcile
 * database rows against an exact-name firewall lookup. It then builds a verified snapshot for each
 * managed profile, swaps it into the shared cache under _ruleSummaryCacheSync, writes it to disk
 * and drops the apps query cache. The drift scan and the IPv6 methods hold _firewallControlGate
 * while they work; the scan only reports missing rules and never repairs or deletes anything.
 * After firewall changes, caches are invalidated and a forced refresh is queued.
 */
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage.Repositories;
using Microsoft.Data.Sqlite;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    private async Task RefreshRuleSummarySnapshotCoreAsync(CancellationToken cancellationToken, bool reconcileWithFirewall)
    {
        // Marks a refresh as running; the finally block resets it to 0 whether the refresh
        // succeeds, fails or is cancelled.
        Interlocked.Exchange(ref _ruleSummaryRefreshInFlight, 1);
        var stopwatch = Stopwatch.StartNew();
        var startedUtc = DateTimeOffset.UtcNow;
        // The start time is written under the same lock as the other status fields, so a reader
        // taking that lock sees a consistent set of timestamps.
        lock (_ruleSummaryCacheSync)
        {
            _ruleSummaryLastRefreshStartedUtc = startedUtc;
        }

        try
        {
            if (reconcileWithFirewall)
            {
                // Reconciling first lets database rows match the live firewall before snapshots
                // are built. Its bool result is ignored: a failed lookup only logs and returns
                // false, and the refresh carries on.
                await ReconcileManagedRulesWithFirewallAsync(await _eventRepository.QueryManagedRulesAsync(false, cancellationToken), cancellationToken);
            }

            // Keys ignore case, so two profiles that normalize to the same name share one entry
            // and the later snapshot wins.
            var verifiedByProfile = new Dictionary<string, VerifiedRuleSummarySnapshot>(StringComparer.OrdinalIgnoreCase);
            foreach (var profile in ManagedProfiles)
            {
                var normalizedProfile = NormalizeProfile(profile);
                verifiedByProfile[normalizedProfile] = await BuildVerifiedRuleSummarySnapshotAsync(normalizedProfile, cancellationToken);
            }

            // Rules from all profiles are flattened and deduplicated by name ignoring case,
            // keeping the first. For example, if "Rule-A" appears in two profile snapshots, only
            // one record reaches the managed rules cache.
            var verifiedRules = verifiedByProfile.Values
                .SelectMany(x => x.VerifiedRules)
                .GroupBy(x => x.RuleName, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .ToList();
            SetManagedRulesCache(verifiedRules);
            Console.WriteLine($"Rule summary refresh: verified {verifiedRules.Count} managed rules from live firewall in {stopwatch.ElapsedMilliseconds} ms.");
            var verifiedReadableAtUtc = DateTimeOffset.UtcNow;
            // Expiry is measured from the moment verification finished, not from startedUtc, so a
            // slow refresh does not shorten the cache lifetime.
            var expiresAtUtc = verifiedReadableAtUtc.Add(RuleSummaryCacheTtl);
            var nextCacheByProfile = new Dictionary<string, RuleSummaryCacheEntry>(StringComparer.OrdinalIgnoreCase);

            foreach (var profile in ManagedProfiles)
            {
                var normalizedProfile = NormalizeProfile(profile);
                // The first loop stored every normalized profile, so the empty fallback map only
                // applies if this lookup misses.
                var summaryByAppKey = verifiedByProfile.TryGetValue(normalizedProfile, out var verifiedProfileSnapshot)
                    ? verifiedProfileSnapshot.SummaryByAppKey
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                nextCacheByProfile[normalizedProfile] = new RuleSummaryCacheEntry(
                    summaryByAppKey,
                    expiresAtUtc,
                    verifiedReadableAtUtc);
            }

            // Clearing and refilling under one lock means readers never see a mix of old and new
            // entries, and profiles no longer in ManagedProfiles drop out.
            lock (_ruleSummaryCacheSync)
            {
                _ruleSummaryCacheByProfile.Clear();
                foreach (var kv in nextCacheByProfile)
                {
                    _ruleSummaryCacheByProfile[kv.Key] = kv.Value;
                }

                _ruleSummaryLastRefreshCompletedUtc = verifiedReadableAtUtc;
                _ruleSummaryLastRefreshSuccessUtc = verifiedReadableAtUtc;
                _ruleSummaryLastError = string.Empty;
                // After success the next refresh is throttled by RuleSummaryRefreshInterval; the
                // failure path uses RuleSummaryRefreshBackoff instead.
                _ruleSummaryNextAllowedRefreshUtc = verifiedReadableAtUtc.Add(RuleSummaryRefreshInterval);
            }
            // Written outside the cache lock, so disk I/O does not block readers of the cache.
            PersistRuleSummarySnapshotToDisk(nextCacheByProfile, verifiedReadableAtUtc);
            // Cleared so the next apps query is not served from a result built before this
            // refresh.
            lock (_queryAppsCacheSync)
            {
                _queryAppsCache = null;
            }
            Console.WriteLine($"Rule summary refresh complete in {stopwatch.ElapsedMilliseconds} ms.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates without touching the status fields, so the last error and
            // the next allowed refresh time keep their earlier values.
            throw;
        }
        catch (Exception ex)
        {
            // On failure the previous cache entries and _ruleSummaryLastRefreshSuccessUtc are left
            // as they were. Only the completion time, the error text and a backoff deadline are
            // updated.
            var completedUtc = DateTimeOffset.UtcNow;
            lock (_ruleSummaryCacheSync)
            {
                _ruleSummaryLastRefreshCompletedUtc = completedUtc;
                _ruleSummaryLastError = ex.Message ?? ex.GetType().Name;
                _ruleSummaryNextAllowedRefreshUtc = completedUtc.Add(RuleSummaryRefreshBackoff);
            }
            Console.WriteLine($"Rule summary refresh failed after {stopwatch.ElapsedMilliseconds} ms: {ex.Message}");
        }
        finally
        {
            stopwatch.Stop();
            Interlocked.Exchange(ref _ruleSummaryRefreshInFlight, 0);
        }
    }

    private async Task<bool> ReconcileManagedRulesWithFirewallAsync(
        IReadOnlyList<ManagedFirewallRuleRecord> managedRows,
        CancellationToken cancellationToken)
    {
        // Rows with blank names are skipped. Keys ignore case, so names must be unique ignoring
        // case; ToDictionary throws on a repeat.
        var existingByName = managedRows
            .Where(x => !string.IsNullOrWhiteSpace(x.RuleName))
            .ToDictionary(x => x.RuleName, StringComparer.OrdinalIgnoreCase);

        var exactLookup = await QueryManagedRulesByExactNameAsync(managedRows, cancellationToken);
        // When the exact lookup fails, nothing is written and false is returned.
        if (!exactLookup.Success)
        {
            Console.WriteLine(
                "WARN Managed rule reconcile skipped: " +
                $"exact lookup failed backend={exactLookup.Backend} " +
                $"message={SanitizeLogMessage(exactLookup.Message)}");
            return false;
        }

        // Keeps only firewall rules that are not blocklist rules, whose resolved name is
        // profile-managed and whose app identity yields a non-blank key.
        var observedManagedRules = exactLookup.Rules
            .Where(x => !IsBlocklistRuleName(x.RuleName))
            .Where(x => IsProfileManagedRuleName(ResolveObservedManagedRuleName(x)))
            .Where(x => !string.IsNullOrWhiteSpace(AppIdentity.NormalizeForKey(x.AppIdentity)))
            .ToList();

        var changed = false;
        var observedRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nowUtc = DateTimeOffset.UtcNow.ToString("O");

        foreach (var observed in observedManagedRules)
        {
            var ruleName = ResolveObservedManagedRuleName(observed);
            if (string.IsNullOrWhiteSpace(ruleName))
            {
                continue;
            }

            // The name is recorded before action and direction are validated. A rule that exists
            // but cannot be parsed still counts as observed and is never listed among the missing
            // names.
            observedRuleNames.Add(ruleName);
            var action = NormalizeAction(observed.Action);
            if (action is null)
            {
                continue;
            }

            var direction = NormalizeDirection(observed.Direction);
            if (direction is null)
            {
                continue;
            }

            var displayAppIdentity = AppIdentity.NormalizeForStorage(observed.AppIdentity);
            var appKey = AppIdentity.NormalizeForKey(displayAppIdentity);
            if (string.IsNullOrWhiteSpace(appKey))
            {
                continue;
            }

            var profileName = FromRuleNameToProfile(ruleName);
            var protocol = NormalizeProtocol(observed.Protocol);
            var scope = NormalizeScope(observed.Scope);
            var ports = NormalizeScope(observed.Ports);
            var encodedRuleId = ExtractManagedRuleIdFromRuleName(ruleName);
            // An id encoded in the rule name is used as is; otherwise one is built from the
            // normalized fields, so the same rule gives the same id on each pass.
            var resolvedRuleId = string.IsNullOrWhiteSpace(encodedRuleId)
                ? BuildManagedRuleId(appKey, action, direction, protocol, scope, ports, profileName)
                : encodedRuleId;

            var hasExisting = existingByName.TryGetValue(ruleName, out var existing);
            // Any difference in any compared field, or a row marked deleted, causes a full upsert
            // that clears Deleted and DeletedUtc.
            var isUnchanged = hasExisting
                              && existing!.Enabled == observed.Enabled
                              && !existing.Deleted
                              && string.Equals(existing.RuleId, resolvedRuleId, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(existing.AppKey, appKey, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(existing.Action, action, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(existing.Direction, direction, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(existing.Protocol, protocol, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(existing.Scope, scope, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(existing.Ports, ports, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(existing.Profile, profileName, StringComparison.OrdinalIgnoreCase);
            if (isUnchanged)
            {
                continue;
            }

            // Runs only for new or changed rules and writes the firewall's view over the stored
            // row.
            await _eventRepository.UpsertManagedRuleAsync(new ManagedFirewallRuleRecord(
                    RuleId: resolvedRuleId,
                    RuleName: ruleName,
                    AppIdentity: displayAppIdentity,
                    AppKey: appKey,
                    Action: action,
                    Direction: direction,
                    Protocol: protocol,
                    Scope: scope,
                    Ports: ports,
                    Profile: profileName,
                    Enabled: observed.Enabled,
                    Deleted: false,
                    CreatedUtc: nowUtc,
                    UpdatedUtc: nowUtc,
                    DeletedUtc: string.Empty),
                cancellationToken);
            // A single upsert is enough to make the method return true.
            changed = true;
        }

        // Database rows absent from the firewall are counted and logged, never deleted. For
        // example, 10 stored rows with 7 observed logs "preserving 3 missing DB row(s)".
        var dbManagedRuleNames = existingByName.Keys.ToList();
        var reconcileWouldDeleteMissingDbRows = dbManagedRuleNames
            .Where(name => !observedRuleNames.Contains(name))
            .ToList();
        if (reconcileWouldDeleteMissingDbRows.Count > 0)
        {
            Console.WriteLine(
                "WARN Managed rule drift reconcile: " +
                $"observed {observedManagedRules.Count} of {dbManagedRuleNames.Count} managed rule(s); " +
                $"preserving {reconcileWouldDeleteMissingDbRows.Count} missing DB row(s) to avoid partial-snapshot deletion.");
        }

        if (changed)
        {
            Console.WriteLine(
                "INFO Managed rule drift reconcile: " +
                $"observed={observedManagedRules.Count} existing={managedRows.Count}.");
        }

        return changed;
    }

    /// <summary>
    /// Background check that compares stored managed rules against the firewall and records how
    /// many are missing, without changing either side.
    /// </summary>
    private async Task ObserveManagedRuleDriftAsync(CancellationToken serviceCancellationToken)
    {
        var gateHeld = false;
        // A zero timeout tries the gate without waiting; if another holder has it, this scan is
        // skipped instead of queued.
        if (!await _firewallControlGate.WaitAsync(0, serviceCancellationToken))
        {
            Console.WriteLine("Managed rule drift scan skipped: firewall mutation gate busy.");
            return;
        }

        gateHeld = true;
        try
        {
            var managedRows = await _eventRepository.QueryManagedRulesAsync(false, serviceCancellationToken);
            // With no stored rows there is nothing to check, and the drift counters keep their
            // previous values.
            if (managedRows.Count == 0)
            {
                return;
            }
            // The linked source cancels on either service shutdown or the scan timeout, whichever
            // comes first.
            using var scanCts = CancellationTokenSource.CreateLinkedTokenSource(serviceCancellationToken);
            scanCts.CancelAfter(ManagedRuleDriftScanTimeout);
            ExactManagedRuleLookupResult exactLookup;
            try
            {
                exactLookup = await QueryManagedRulesByExactNameAsync(managedRows, scanCts.Token);
            }
            catch (OperationCanceledException) when (!serviceCancellationToken.IsCancellationRequested)
            {
                Console.WriteLine(
                    $"Managed rule drift scan skipped: exact firewall query timed out after {ManagedRuleDriftScanTimeout.TotalMilliseconds:0} ms.");
                return;
            }

            // Covers a lookup that returned even though the timeout had fired, so a result that
            // may be partial is not treated as complete.
            if (scanCts.IsCancellationRequested && !serviceCancellationToken.IsCancellationRequested)
            {
                Console.WriteLine(
                    $"Managed rule drift scan skipped: exact firewall query exceeded {ManagedRuleDriftScanTimeout.TotalMilliseconds:0} ms.");
                return;
            }
            var expectedManagedRuleNames = managedRows
                .Select(x => (x.RuleName ?? string.Empty).Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A failed lookup resets the missing count to 0 and clears the sample rather than
            // leaving stale drift data.
            if (!exactLookup.Success)
            {
                Interlocked.Exchange(ref _managedRuleDriftLastMissingCount, 0);
                SetManagedRuleDriftSample(string.Empty);
                Console.WriteLine(
                    "Managed rule drift scan skipped: " +
                    $"exact lookup failed backend={exactLookup.Backend} " +
                    $"expected={expectedManagedRuleNames.Count} " +
                    $"message={SanitizeLogMessage(exactLookup.Message)}");
                return;
            }

            var observedManagedRuleNames = exactLookup.Rules
                .Select(ResolveObservedManagedRuleName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Where(IsProfileManagedRuleName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only profile-managed names count as missing, and repeats that differ only in case
            // are merged.
            var missingManagedRuleNames = exactLookup.MissingRuleNames
                .Where(IsProfileManagedRuleName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (missingManagedRuleNames.Count > 0)
            {
                var missingCount = missingManagedRuleNames.Count;
                // At most 12 names are logged and stored as the sample, while the count holds the
                // full total; for example, 30 missing rules give a count of 30 and 12 sample
                // names.
                var sample = missingManagedRuleNames.Take(12).ToList();
                Interlocked.Exchange(ref _managedRuleDriftLastMissingCount, missingCount);
                SetManagedRuleDriftSample(string.Join(", ", sample));
                Console.WriteLine(
                    $"WARN Managed rule drift confirmed by exact lookup: missing {missingCount} of {expectedManagedRuleNames.Count} managed rule(s) in Windows Firewall. " +
                    $"backend={exactLookup.Backend} " +
                    "Automatic repair is disabled for background scans. DB preserved. " +
                    $"Sample={string.Join(", ", sample)}");
                // Nothing is repaired here and the database is left unchanged.
                return;
            }

            Interlocked.Exchange(ref _managedRuleDriftLastMissingCount, 0);
            SetManagedRuleDriftSample(string.Empty);
            Console.WriteLine(
                $"Managed rule drift scan clean: observed {observedManagedRuleNames.Count} managed rule(s); dbExpected={expectedManagedRuleNames.Count}; backend={exactLookup.Backend}; presenceOnly={exactLookup.PresenceOnly}.");
        }
        finally
        {
            // By this point the gate is always held, because the method returns before setting
            // gateHeld if WaitAsync fails.
            if (gateHeld)
            {
                _firewallControlGate.Release();
            }
        }
    }
    /// <summary>
    /// Caches are invalidated before the refresh is queued, so nothing can serve pre-mutation data
    /// while the refresh is pending. force lets the refresh run even if an earlier failure set a
    /// backoff.
    /// </summary>
    private void OnFirewallRulesMutated()
    {
        InvalidateRuleSummaryCache();
        InvalidateManagedRulesCache();
        lock (_queryAppsCacheSync)
        {
            _queryAppsCache = null;
        }
        QueueRuleSummaryRefreshIfNeeded(force: true);
        // Both notifications are sent, one for managed rules and one for firewall rules in
        // general.
        _lockdownGuardian.NotifyManagedRulesMayHaveChanged();
        _lockdownGuardian.NotifyFirewallRulesMayHaveChanged();
    }

    /// <summary>
    /// Unlike the drift scan, this waits for the gate until it is free or the token is cancelled,
    /// then applies the mode currently held in runtime state.
    /// </summary>
    internal async Task<(bool Ok, string Message, int AppliedCount)> EnsureIpv6BlockModeAppliedAsync(CancellationToken cancellationToken)
    {
        var gateHeld = false;
        try
        {
            // If the wait is cancelled, gateHeld stays false, so the finally block does not
            // release a gate it never entered.
            await _firewallControlGate.WaitAsync(cancellationToken);
            gateHeld = true;
            return await EnsureIpv6BlockModeAppliedCoreAsync(_runtimeState.Ipv6BlockMode, cancellationToken);
        }
        finally
        {
            if (gateHeld)
            {
                _firewallControlGate.Release();
            }
        }
    }

    /// <summary>
    /// Expects the caller to hold _firewallControlGate. It always removes the existing IPv6 rules
    /// first, then adds the inbound and outbound rules unless the mode is off.
    /// </summary>
    private async Task<(bool Ok, string Message, int AppliedCount)> EnsureIpv6BlockModeAppliedCoreAsync(string mode, CancellationToken cancellationToken)
    {
        var normalizedMode = NormalizeIpv6BlockMode(mode);
        if (string.IsNullOrWhiteSpace(normalizedMode))
        {
            // An unknown mode fails before any firewall rule is touched.
            return (false, "Invalid IPv6 block mode.", 0);
        }

        // Removing first means switching modes or turning blocking off starts from no IPv6 rules.
        // If removal fails, nothing is added and 0 is reported.
        var removeResult = await _firewallAdapter.RemoveRulesByNameAsync(Ipv6HiddenRuleNames, cancellationToken);
        if (!removeResult.Success)
        {
            var detail = string.IsNullOrWhiteSpace(removeResult.Message) ? "Failed to remove existing IPv6 block rules." : removeResult.Message;
            return (false, detail, 0);
        }

        // The off mode ends right after removal, with 0 rules applied.
        if (normalizedMode.Equals(Ipv6BlockModeOff, StringComparison.OrdinalIgnoreCase))
        {
            return (true, "IPv6 blocking disabled.", 0);
        }

        var ruleDefinitions = new[]
        {
            (RuleName: "GarvaTor-IPv6-External-In", DisplayName: "GarvaTor IPv6 Block External In", Direction: "In"),
            (RuleName: "GarvaTor-IPv6-External-Out", DisplayName: "GarvaTor IPv6 Block External Out", Direction: "Out")
        };

        var applied = 0;
        // Rules are applied in order, inbound then outbound. If the outbound rule fails, the
        // inbound rule stays in place and the result reports 1 applied.
        foreach (var definition in ruleDefinitions)
        {
            var request = new FirewallRuleRequest(
                AppIdentity: "Any",
                Action: "Block",
                Direction: definition.Direction,
                Protocol: "ANY",
                Ports: "ANY",
                Profile: "profile1",
                LocalScope: "ANY",
                RemoteScope: "ANY",
                Scope: Ipv6BlockExternalScope,
                LocalPorts: "ANY",
                RemotePorts: "ANY");

            var upsert = await _firewallAdapter.UpsertNamedRuleAsync(definition.RuleName, definition.DisplayName, request, cancellationToken);
            if (!upsert.Success)
            {
                var detail = string.IsNullOrWhiteSpace(upsert.Message) ? $"Failed to apply IPv6 block rule {definition.RuleName}." : upsert.Message;
                return (false, detail, applied);
            }

            applied++;
        }

        // Success returns the description of the normalized mode and a count of 2.
        return (true, DescribeIpv6BlockMode(normalizedMode), applied);
    }

    /// <summary>
    /// Returns null instead of throwing when the lease cannot be obtained, so callers must handle a
    /// null lease. Cancellation, whether checked up front or raised during the wait, is rethrown.
    /// </summary>
    private async Task<IDisposable?> TryEnterForegroundMutationLeaseAsync(string operationName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            return await _dropManager.EnterForegroundMutationAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"WARN Foreground mutation lease unavailable for {operationName}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Each query cache is cleared under its own lock, one after another, so the clear is not
    /// atomic across the four caches.
    /// </summary>
    private void ClearQueryCaches()
    {
        lock (_queryEventsCacheSync)
        {
            _queryEventsCache = null;
        }

        lock (_queryAppsCacheSync)
        {
            _queryAppsCache = null;
        }

        lock (_queryMapPayloadCacheSync)
        {
            _queryMapPayloadCache = null;
        }

        lock (_queryAppBandwidthSeriesCacheSync)
        {
            _queryAppBandwidthSeriesCache = null;
        }
    }
}
