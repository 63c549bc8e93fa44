/*
 * Reconciles the stored managed firewall rule records with the rules actually present in the live
 * firewall, and keeps the related caches current. RefreshManagedRulesForAppsAsync removes
 * duplicate app identities, then calls GetExactRulesForAppAsync with forceRefresh for each one.
 * That call reads the repository and then queries the firewall for that one app under a timeout
 * via RefreshManagedRulesForExactAppFromFirewallAsync, which upserts every matching live rule.
 * Stored names that were not seen live are then marked deleted, and the rows are read again.
 * ReloadManagedRulesFromFirewallAsync does a bulk pass over all live rules instead, writing only
 * records that are new or differ. A lock-guarded managed-rules cache with a TTL is cleared after
 * writes, and rule-summary refreshes are signalled or serialized through semaphores.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using GarvaTor.Core.Models;
using GarvaTor.Storage.Repositories;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Returns the stored rules for one app. With forceRefresh it first reconciles them against a
    /// live per-app query, but if that query fails or times out it returns the stored rows
    /// untouched, so a firewall error never marks rules deleted.
    /// </summary>
    private async Task<IReadOnlyList<FirewallRuleInfo>> GetExactRulesForAppAsync(
        string appIdentity,
        CancellationToken cancellationToken,
        bool forceRefresh = false)
    {
        var appKey = AppIdentity.NormalizeForKey(appIdentity);
        // A blank normalized key returns an empty list without reading the repository.
        if (string.IsNullOrWhiteSpace(appKey))
        {
            return Array.Empty<FirewallRuleInfo>();
        }

        var rows = await _eventRepository.QueryManagedRulesForAppAsync(appKey, false, cancellationToken);
        // Repository rows are filtered again with AppIdentityKeyMatches, so rows returned for the
        // key that don't match it are dropped, as are rows with no rule name.
        var exactFiltered = rows
            .Where(x => !string.IsNullOrWhiteSpace(x.RuleName))
            .Where(x => AppIdentityKeyMatches(AppIdentity.NormalizeForKey(x.AppIdentity), appKey))
            .Select(ToFirewallRuleInfo)
            .ToList();
        if (!forceRefresh)
        {
            return exactFiltered;
        }

        var (refreshedFromLive, observedManagedRules) = await RefreshManagedRulesForExactAppFromFirewallAsync(
            appIdentity,
            appKey,
            cancellationToken);

        if (!refreshedFromLive)
        {
            return exactFiltered;
        }

        // Names seen live, compared ignoring case, used below to find stored names the firewall no
        // longer has.
        var observedRuleNames = observedManagedRules
            .Select(x => x.RuleName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Stale names are stored names absent from the live set. Example: stored {Rule-A, Rule-B}
        // and live {rule-a} gives stale {Rule-B}, because Rule-A matches rule-a ignoring case.
        var staleExactRuleNames = exactFiltered
            .Select(x => x.RuleName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(x => !observedRuleNames.Contains(x))
            .ToList();
        if (staleExactRuleNames.Count > 0)
        {
            // The cache is cleared after marking, so a later cached read cannot still list the
            // deleted rules.
            await _eventRepository.MarkManagedRulesDeletedByNameAsync(staleExactRuleNames, cancellationToken);
            InvalidateManagedRulesCache();
        }

        // The repository is read again even when nothing was stale, because the live refresh has
        // just upserted records; the result then reflects both the upserts and the deletions.
        rows = await _eventRepository.QueryManagedRulesForAppAsync(appKey, false, cancellationToken);
        return rows
            .Where(x => !string.IsNullOrWhiteSpace(x.RuleName))
            .Where(x => AppIdentityKeyMatches(AppIdentity.NormalizeForKey(x.AppIdentity), appKey))
            .Select(ToFirewallRuleInfo)
            .ToList();
    }

    /// <summary>
    /// Force-refreshes at most maxApps distinct apps, one after another, keyed by normalized key
    /// ignoring case. Blank keys and repeated keys are skipped before they count toward the limit.
    /// </summary>
    private async Task RefreshManagedRulesForAppsAsync(IReadOnlyCollection<string> appIdentities, CancellationToken cancellationToken, int maxApps = 64)
    {
        if (appIdentities is null || appIdentities.Count == 0)
        {
            return;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var targets = new List<(string AppIdentity, string AppKey)>();
        foreach (var rawAppIdentity in appIdentities)
        {
            var appKey = AppIdentity.NormalizeForKey(rawAppIdentity);
            if (string.IsNullOrWhiteSpace(appKey) || !seen.Add(appKey))
            {
                continue;
            }

            // The storage-normalized identity is what gets passed on and logged; the key is used
            // only for removing duplicates.
            var normalizedAppIdentity = AppIdentity.NormalizeForStorage(rawAppIdentity);
            targets.Add((normalizedAppIdentity, appKey));
            // Math.Max keeps the limit at least 1. Example: maxApps 0 still refreshes the first
            // valid app and then stops.
            if (targets.Count >= Math.Max(1, maxApps))
            {
                break;
            }
        }

        foreach (var target in targets)
        {
            // Cancellation is checked between apps and rethrown. Any other failure for one app is
            // logged and the loop moves on to the next app.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await GetExactRulesForAppAsync(target.AppIdentity, cancellationToken, forceRefresh: true);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WARN Force resync skipped exact app refresh for {target.AppIdentity}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Bulk reload from the live firewall. Returns the number of live managed rules matched, or 0
    /// when the live query fails. An empty or null set of identities means all apps.
    /// </summary>
    private async Task<int> ReloadManagedRulesFromFirewallAsync(IReadOnlyCollection<string> appIdentities, CancellationToken cancellationToken)
    {
        var requestedAppKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (appIdentities is not null)
        {
            foreach (var appIdentity in appIdentities)
            {
                var appKey = AppIdentity.NormalizeForKey(appIdentity);
                if (!string.IsNullOrWhiteSpace(appKey))
                {
                    requestedAppKeys.Add(appKey);
                }
            }
        }

        // With targeted apps, the rows are filtered again by key. With no targets, every stored
        // row is read, and these rows supply the comparison baseline.
        var existingRows = requestedAppKeys.Count > 0
            ? (await _eventRepository.QueryManagedRulesForAppsAsync(requestedAppKeys.ToList(), true, cancellationToken))
                .Where(x => requestedAppKeys.Contains(AppIdentity.NormalizeForKey(x.AppIdentity)))
                .ToList()
            : (await _eventRepository.QueryManagedRulesAsync(true, cancellationToken)).ToList();

        IReadOnlyList<FirewallRuleInfo> liveRules;
        try
        {
            liveRules = await _firewallAdapter.QueryOurRulesAsync(cancellationToken, false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // On a live query failure nothing is written, and the stored records are left as they
            // are.
            Console.WriteLine($"WARN Force resync live firewall reload failed: {ex.Message}");
            return 0;
        }

        // Live rules are kept only when they are not blocklist rules, their resolved name is
        // profile-managed, they have a non-blank app key, and that key is in the requested set
        // whenever one was given.
        var observedManagedRules = liveRules
            .Where(x => !IsBlocklistRuleName(x.RuleName))
            .Where(x => IsProfileManagedRuleName(ResolveObservedManagedRuleName(x)))
            .Where(x => !string.IsNullOrWhiteSpace(AppIdentity.NormalizeForKey(x.AppIdentity)))
            .Where(x => requestedAppKeys.Count == 0 || requestedAppKeys.Contains(AppIdentity.NormalizeForKey(x.AppIdentity)))
            .ToList();

        // Assumes stored rule names are unique ignoring case, since ToDictionary throws on a
        // duplicate key.
        var existingByName = existingRows
            .Where(x => !string.IsNullOrWhiteSpace(x.RuleName))
            .ToDictionary(x => x.RuleName, x => x, StringComparer.OrdinalIgnoreCase);

        var changed = false;
        // One timestamp, in round-trip "O" format, is shared by every record written in this pass.
        var nowUtc = DateTimeOffset.UtcNow.ToString("O");
        foreach (var rule in observedManagedRules)
        {
            var observedRuleName = ResolveObservedManagedRuleName(rule);
            if (string.IsNullOrWhiteSpace(observedRuleName))
            {
                continue;
            }

            var action = NormalizeAction(rule.Action);
            var direction = NormalizeDirection(rule.Direction);
            // Rules whose action or direction does not normalize are skipped and never written.
            if (action is null || direction is null)
            {
                continue;
            }

            var normalizedAppIdentity = AppIdentity.NormalizeForStorage(rule.AppIdentity);
            var normalizedAppKey = AppIdentity.NormalizeForKey(normalizedAppIdentity);
            if (string.IsNullOrWhiteSpace(normalizedAppKey))
            {
                continue;
            }

            var profile = FromRuleNameToProfile(observedRuleName);
            var normalizedProtocol = NormalizeProtocol(rule.Protocol);
            var normalizedScope = NormalizeScope(rule.Scope);
            var normalizedPorts = NormalizeScope(rule.Ports);
            var extractedRuleId = ExtractManagedRuleIdFromRuleName(observedRuleName);
            // The rule id comes from the rule name when one can be extracted; otherwise it is
            // built from the normalized fields, so the same fields give the same id.
            var resolvedRuleId = string.IsNullOrWhiteSpace(extractedRuleId)
                ? BuildManagedRuleId(normalizedAppKey, action, direction, normalizedProtocol, normalizedScope, normalizedPorts, profile)
                : extractedRuleId;

            // A write happens only when no stored record has this name, the stored one is deleted,
            // or any compared field differs. Strings are compared ignoring case, and the app
            // identity itself is not compared, only its key. Identical records cause no write.
            if (!existingByName.TryGetValue(observedRuleName, out var existing) ||
                existing.Enabled != rule.Enabled ||
                existing.Deleted ||
                !string.Equals(existing.RuleId, resolvedRuleId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(existing.AppKey, normalizedAppKey, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(existing.Action, action, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(existing.Direction, direction, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(existing.Protocol, normalizedProtocol, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(existing.Scope, normalizedScope, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(existing.Ports, normalizedPorts, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(existing.Profile, profile, StringComparison.OrdinalIgnoreCase))
            {
                // Written as not deleted. CreatedUtc is kept from the stored row of the same name
                // when one exists, otherwise it is set to now.
                var record = new ManagedFirewallRuleRecord(
                    resolvedRuleId,
                    observedRuleName,
                    normalizedAppIdentity,
                    normalizedAppKey,
                    action,
                    direction,
                    normalizedProtocol,
                    normalizedScope,
                    normalizedPorts,
                    profile,
                    rule.Enabled,
                    false,
                    existingByName.TryGetValue(observedRuleName, out var existingSameName)
                        ? existingSameName.CreatedUtc
                        : nowUtc,
                    nowUtc,
                    string.Empty);

                await _eventRepository.UpsertManagedRuleAsync(record, cancellationToken);
                changed = true;
            }
        }

        // Caches are cleared only if something was written, so a pass that changes nothing leaves
        // the cached results in place.
        if (changed)
        {
            InvalidateManagedRulesCache();
            InvalidateRuleSummaryCache();
            ClearQueryCaches();
        }

        Console.WriteLine(
            $"INFO Force resync live firewall reload complete: observedManaged={observedManagedRules.Count} " +
            $"targetedApps={(requestedAppKeys.Count == 0 ? "all" : requestedAppKeys.Count.ToString())} changed={changed}.");
        return observedManagedRules.Count;
    }

    /// <summary>
    /// Defers optional background work in the runtime state and the three managers for the same
    /// duration, so that work runs less alongside a force resync.
    /// </summary>
    private void PauseOptionalFirewallBackgroundForForceResync()
    {
        _runtimeState.DeferOptionalFirewallBackgroundWork(ForceResyncBackgroundPauseDuration);
        _dropManager.PauseBackgroundWork(ForceResyncBackgroundPauseDuration, "force-resync");
        _contentFilterManager.PauseBackgroundWork(ForceResyncBackgroundPauseDuration, "force-resync");
        _lockdownGuardian.PauseBackgroundWork(ForceResyncBackgroundPauseDuration, "force-resync");
    }

    /// <summary>
    /// Queries one app's live rules and upserts each managed rule found. Returns (false, empty) on
    /// query failure or timeout, so the caller keeps its stored rows; otherwise returns (true, the
    /// rules written).
    /// </summary>
    private async Task<(bool Refreshed, IReadOnlyList<FirewallRuleInfo> Rules)> RefreshManagedRulesForExactAppFromFirewallAsync(
        string appIdentity,
        string appKey,
        CancellationToken cancellationToken)
    {
        var normalizedAppIdentity = AppIdentity.NormalizeForStorage(appIdentity);
        IReadOnlyList<FirewallRuleInfo> liveRules;
        try
        {
            // The linked source cancels on either the caller's token or the per-app timeout,
            // whichever comes first.
            using var queryCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            queryCts.CancelAfter(ForceResyncPerAppQueryTimeout);
            var queryResult = await _firewallAdapter.TryQueryRulesForAppAsync(appKey, queryCts.Token);
            if (!queryResult.Success)
            {
                Console.WriteLine(
                    $"WARN Force resync preserved managed rules for {normalizedAppIdentity}: " +
                    $"firewall query failed message={queryResult.Error}");
                return (false, Array.Empty<FirewallRuleInfo>());
            }

            liveRules = queryResult.Rules;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            Console.WriteLine(
                $"WARN Force resync preserved managed rules for {normalizedAppIdentity}: " +
                $"firewall query timed out after {ForceResyncPerAppQueryTimeout.TotalMilliseconds:0} ms.");
            return (false, Array.Empty<FirewallRuleInfo>());
        }

        var hydrated = new List<FirewallRuleInfo>();
        foreach (var rule in liveRules)
        {
            var observedRuleName = ResolveObservedManagedRuleName(rule);
            // Keeps only non-blocklist, profile-managed rules whose key matches appKey, using the
            // same checks the stored-row filter uses.
            if (IsBlocklistRuleName(rule.RuleName) ||
                !IsProfileManagedRuleName(observedRuleName) ||
                !AppIdentityKeyMatches(AppIdentity.NormalizeForKey(rule.AppIdentity), appKey))
            {
                continue;
            }

            var action = NormalizeAction(rule.Action);
            var direction = NormalizeDirection(rule.Direction);
            if (action is null || direction is null)
            {
                continue;
            }

            var profile = FromRuleNameToProfile(observedRuleName);
            var normalizedProtocol = NormalizeProtocol(rule.Protocol);
            var normalizedScope = NormalizeScope(rule.Scope);
            var normalizedPorts = NormalizeScope(rule.Ports);
            var extractedRuleId = ExtractManagedRuleIdFromRuleName(observedRuleName);
            var resolvedRuleId = string.IsNullOrWhiteSpace(extractedRuleId)
                ? BuildManagedRuleId(appKey, action, direction, normalizedProtocol, normalizedScope, normalizedPorts, profile)
                : extractedRuleId;
            // The name is trimmed. A blank name is rebuilt from action, direction, profile and id.
            var ruleName = (observedRuleName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(ruleName))
            {
                ruleName = LockdownGuardian.BuildManagedRuleName(action, direction, profile, resolvedRuleId);
            }

            // Unlike the bulk reload, every matching rule is upserted without comparing to stored
            // data, passing now as both timestamps.
            var nowUtc = DateTimeOffset.UtcNow.ToString("O");
            var record = new ManagedFirewallRuleRecord(
                resolvedRuleId,
                ruleName,
                normalizedAppIdentity,
                appKey,
                action,
                direction,
                normalizedProtocol,
                normalizedScope,
                normalizedPorts,
                profile,
                rule.Enabled,
                false,
                nowUtc,
                nowUtc,
                string.Empty);

            await _eventRepository.UpsertManagedRuleAsync(record, cancellationToken);
            // The returned info carries the same normalized values that were written, with
            // ruleName in both the first and last positions.
            hydrated.Add(new FirewallRuleInfo(
                ruleName,
                normalizedAppIdentity,
                action,
                direction,
                normalizedProtocol,
                rule.Enabled,
                normalizedScope,
                normalizedPorts,
                ruleName));
        }

        // The cache is cleared only when at least one record was written.
        if (hydrated.Count > 0)
        {
            InvalidateManagedRulesCache();
        }

        return (true, hydrated);
    }

    /// <summary>
    /// Returns the cached list only while it has not expired; otherwise it returns an empty list
    /// and false. The expiry is read under the same lock that guards writes.
    /// </summary>
    private bool TryGetManagedRulesCache(out IReadOnlyList<FirewallRuleInfo> rules)
    {
        lock (_managedRulesCacheSync)
        {
            if (_managedRulesCache is not null && DateTimeOffset.UtcNow < _managedRulesCache.ExpiresUtc)
            {
                rules = _managedRulesCache.Rules;
                return true;
            }
        }

        rules = Array.Empty<FirewallRuleInfo>();
        return false;
    }

    private void SetManagedRulesCache(IReadOnlyList<FirewallRuleInfo> rules)
    {
        // The expiry is computed before the lock is taken, so the lock is held only for the
        // reference swap.
        var cached = new CachedManagedRules(rules, DateTimeOffset.UtcNow.Add(ManagedRulesCacheTtl));
        lock (_managedRulesCacheSync)
        {
            _managedRulesCache = cached;
        }
    }

    private void InvalidateManagedRulesCache()
    {
        lock (_managedRulesCacheSync)
        {
            _managedRulesCache = null;
        }
    }

    /// <summary>
    /// Wakes the summary refresh loop. It does nothing while optional background work is deferred,
    /// even when force is set.
    /// </summary>
    private void QueueRuleSummaryRefreshIfNeeded(bool force)
    {
        if (_runtimeState.GetOptionalFirewallBackgroundDelayRemaining() > TimeSpan.Zero)
        {
            return;
        }

        if (!force)
        {
            var nowUtc = DateTimeOffset.UtcNow;
            lock (_ruleSummaryCacheSync)
            {
                // Without force, no signal is sent when every profile snapshot is unexpired (and
                // at least one exists), or when the next allowed refresh time has not yet passed.
                var hasFreshSnapshots = _ruleSummaryCacheByProfile.Count > 0
                    && _ruleSummaryCacheByProfile.Values.All(x => nowUtc < x.ExpiresUtc);
                if (hasFreshSnapshots)
                {
                    return;
                }

                if (nowUtc < _ruleSummaryNextAllowedRefreshUtc)
                {
                    return;
                }
            }
        }

        try
        {
            _ruleSummaryRefreshSignal.Release();
        }
        catch (SemaphoreFullException)
        {
            // Refresh loop is already signaled and will process the request shortly.
        }
    }

    /// <summary>
    /// Serializes summary refreshes through a semaphore. By default it runs even during a
    /// background pause; it returns early only when ignoreBackgroundPause is false and optional
    /// background work is not allowed.
    /// </summary>
    private async Task RefreshRuleSummarySnapshotAsync(
        CancellationToken cancellationToken,
        bool reconcileWithFirewall,
        bool ignoreBackgroundPause = true)
    {
        if (!ignoreBackgroundPause && !_runtimeState.IsOptionalFirewallBackgroundAllowed())
        {
            return;
        }

        await _ruleSummaryRefreshSemaphore.WaitAsync(cancellationToken);
        try
        {
            await RefreshRuleSummarySnapshotCoreAsync(cancellationToken, reconcileWithFirewall);
        }
        finally
        {
            // The release is in finally, so a refresh that throws does not block later ones.
            _ruleSummaryRefreshSemaphore.Release();
        }
    }
}
