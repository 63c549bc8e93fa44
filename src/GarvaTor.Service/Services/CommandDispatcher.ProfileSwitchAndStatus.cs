/*
 * Switches which managed firewall rules are active for a named profile, and supplies the status
 * and health data the service reports. A profile switch reads managed rule records from the event
 * repository and keeps the profile-switch candidates that carry an app identity. It recreates any
 * of them missing from the firewall, enables the target profile's rules and disables the rest. If
 * the disable step fails it tries to undo both steps; on success it writes the new enabled flags
 * back to the repository. The remaining helpers cover query-result caching, rule-summary snapshots
 * saved to disk, lock-guarded status getters and a health verdict, with the rule-summary state
 * guarded by _ruleSummaryCacheSync.
 */
using System.Security.Cryptography;
using System.Text.Json;
using static GarvaTor.Service.Services.DropManager;
using static GarvaTor.Service.Services.ContentFilterManager;
using GarvaTor.Contracts.Ipc;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;
using GarvaTor.Storage.Repositories;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Returns (Success, Message) rather than throwing when the firewall refuses a change. The
    /// order is fixed: repair missing rules, enable, disable, then update the repository and signal
    /// the mutation. This way the stored enabled flags change only after both firewall calls report
    /// success.
    /// </summary>
    private async Task<(bool Success, string Message)> ApplyActiveProfileAsync(string profile, CancellationToken cancellationToken)
    {
        var normalizedProfile = NormalizeProfile(profile);
        var managedRules = await _eventRepository
            .QueryManagedRulesAsync(includeDeleted: false, cancellationToken)
            .ConfigureAwait(false);
        // A rule needs both a candidate name and a non-blank normalized app identity. Records that
        // pass the name check but have no app identity are never enabled, disabled or recreated
        // here.
        var candidateRules = managedRules
            .Where(x => IsProfileSwitchCandidateRuleName(x.RuleName))
            .Where(x => !string.IsNullOrWhiteSpace(AppIdentity.NormalizeForKey(x.AppIdentity)))
            .ToList();
        // Missing rules are restored before the enable and disable calls run. Both calls work by
        // rule name, so they can only act on rules that exist in the firewall.
        var recreatedCount = await EnsureManagedProfileRulesExistAsync(candidateRules, cancellationToken).ConfigureAwait(false);

        // Only rules whose stored state differs from what the profile wants are touched. For
        // example, with target "work": a disabled "work" rule is enabled, an enabled "home" rule
        // is disabled, and an enabled "work" rule is left alone. Names are de-duplicated
        // case-insensitively.
        var enableNames = candidateRules
            .Where(x => NormalizeProfile(x.Profile).Equals(normalizedProfile, StringComparison.OrdinalIgnoreCase))
            .Where(x => !x.Enabled)
            .Select(x => x.RuleName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var disableNames = candidateRules
            .Where(x => !NormalizeProfile(x.Profile).Equals(normalizedProfile, StringComparison.OrdinalIgnoreCase))
            .Where(x => x.Enabled)
            .Select(x => x.RuleName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        Console.WriteLine($"DEBUG Profile apply start profile={normalizedProfile} enable={enableNames.Count} disable={disableNames.Count} recreated={recreatedCount}");
        // Enabling runs first. If it fails, the method returns before anything is disabled and
        // before the repository is updated, so no rollback is attempted.
        if (enableNames.Count > 0)
        {
            var enableResult = await _firewallAdapter
                .SetRulesEnabledByNameAsync(enableNames, enabled: true, cancellationToken)
                .ConfigureAwait(false);
            if (!enableResult.Success)
            {
                var enableWarn = enableResult.Message;
                Console.WriteLine($"WARN Profile apply enable failed profile={normalizedProfile} count={enableNames.Count} message={enableWarn}");
                return (false, enableWarn);
            }
        }

        if (disableNames.Count > 0)
        {
            var disableResult = await _firewallAdapter
                .SetRulesEnabledByNameAsync(disableNames, enabled: false, cancellationToken)
                .ConfigureAwait(false);
            if (!disableResult.Success)
            {
                var disableWarn = disableResult.Message;
                Console.WriteLine($"WARN Profile apply disable failed profile={normalizedProfile} count={disableNames.Count} message={disableWarn}");

                // The rollback tries to reverse both steps: it disables the names just enabled and
                // re-enables the whole disable list. Each step has its own try/catch, so a failure
                // or exception in one still lets the other run. Both outcomes are recorded as
                // notes appended to the returned message.
                var rollbackNotes = new List<string>();
                if (enableNames.Count > 0)
                {
                    try
                    {
                        var rollbackDisable = await _firewallAdapter
                            .SetRulesEnabledByNameAsync(enableNames, enabled: false, cancellationToken)
                            .ConfigureAwait(false);
                        rollbackNotes.Add(rollbackDisable.Success
                            ? $"disabled {enableNames.Count} newly-enabled target rule(s)"
                            : $"failed to disable newly-enabled target rule(s): {rollbackDisable.Message}");
                    }
                    catch (Exception ex)
                    {
                        rollbackNotes.Add($"failed to disable newly-enabled target rule(s): {ex.Message}");
                    }
                }

                if (disableNames.Count > 0)
                {
                    try
                    {
                        var rollbackEnable = await _firewallAdapter
                            .SetRulesEnabledByNameAsync(disableNames, enabled: true, cancellationToken)
                            .ConfigureAwait(false);
                        rollbackNotes.Add(rollbackEnable.Success
                            ? $"re-enabled {disableNames.Count} original rule(s)"
                            : $"failed to re-enable original rule(s): {rollbackEnable.Message}");
                    }
                    catch (Exception ex)
                    {
                        rollbackNotes.Add($"failed to re-enable original rule(s): {ex.Message}");
                    }
                }

                var rollbackMessage = rollbackNotes.Count == 0
                    ? "Rollback not required."
                    : "Rollback attempted: " + string.Join("; ", rollbackNotes);
                return (false, $"{disableResult.Message} {rollbackMessage}");
            }
        }

        // The repository is written only after both firewall calls succeed, so the stored Enabled
        // flags follow the firewall state on the success path.
        if (disableNames.Count > 0)
        {
            await _eventRepository.SetManagedRulesEnabledByNameAsync(disableNames, enabled: false, cancellationToken).ConfigureAwait(false);
        }
        if (enableNames.Count > 0)
        {
            await _eventRepository.SetManagedRulesEnabledByNameAsync(enableNames, enabled: true, cancellationToken).ConfigureAwait(false);
        }

        OnFirewallRulesMutated();
        Console.WriteLine($"INFO Profile apply complete profile={normalizedProfile} enable={enableNames.Count} disable={disableNames.Count} recreated={recreatedCount}");
        // The recreation count appears in the user message only when at least one rule was
        // restored.
        var recreateMessage = recreatedCount > 0
            ? $" Recreated {recreatedCount} missing firewall rule(s)."
            : string.Empty;
        return (
            true,
            $"Activated {ToProfileDisplay(normalizedProfile)}. Enabled {enableNames.Count} rule(s); disabled {disableNames.Count} rule(s).{recreateMessage}");
    }

    /// <summary>
    /// Returns how many candidate rules were recreated in the firewall. An empty input, a lookup
    /// that throws, and a lookup that reports failure all return 0 and let the profile switch go
    /// on. Cancellation is the only exception that escapes.
    /// </summary>
    private async Task<int> EnsureManagedProfileRulesExistAsync(
        IReadOnlyList<ManagedFirewallRuleRecord> candidateRules,
        CancellationToken cancellationToken)
    {
        if (candidateRules.Count == 0)
        {
            return 0;
        }

        ExactManagedRuleLookupResult exactLookup;
        try
        {
            exactLookup = await QueryManagedRulesByExactNameAsync(candidateRules, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"WARN Profile apply exact rule existence check failed: {ex.Message}");
            return 0;
        }

        if (!exactLookup.Success)
        {
            Console.WriteLine(
                $"WARN Profile apply rule existence check skipped: exact lookup failed backend={exactLookup.Backend} message={SanitizeLogMessage(exactLookup.Message)}");
            return 0;
        }

        // Builds a case-insensitive set of the rule names that the exact-name lookup actually
        // found in the firewall.
        var observedRuleNames = exactLookup.Rules
            .Select(ResolveObservedManagedRuleName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var recreated = 0;
        foreach (var rule in candidateRules)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Names are trimmed before comparison, and blank names are skipped, because they can
            // be neither matched nor restored.
            var ruleName = (rule.RuleName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(ruleName) || observedRuleNames.Contains(ruleName))
            {
                continue;
            }

            // A record that cannot be turned into a firewall request is logged and skipped, so one
            // bad record does not stop the others from being restored.
            if (!TryBuildFirewallRequestFromManagedRule(rule, out var parsedRuleName, out var direction, out var request, out var failureReason))
            {
                Console.WriteLine($"WARN Profile apply skipped missing rule restore for {ruleName}: {failureReason}");
                continue;
            }

            var upsert = await _firewallAdapter.UpsertNamedRuleAsync(
                parsedRuleName!,
                direction!,
                request!,
                cancellationToken).ConfigureAwait(false);
            if (!upsert.Success)
            {
                Console.WriteLine($"WARN Profile apply failed restoring missing rule {parsedRuleName}: {upsert.Message}");
                continue;
            }

            // Adds the parsed name to the observed set, so later records carrying that same name
            // are treated as present and are not recreated twice.
            observedRuleNames.Add(parsedRuleName!);
            recreated++;
        }

        return recreated;
    }

    /// <summary>
    /// Checks run in order, so the blocklist and Spamhaus prefix exclusion wins even for rules that
    /// have an app identity. Other rules qualify by managed name, by prefix, or finally by having
    /// any non-blank normalized app identity.
    /// </summary>
    private static bool IsProfileSwitchCandidateRule(FirewallRuleInfo? rule)
    {
        if (rule is null)
        {
            return false;
        }

        var ruleName = rule.RuleName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(ruleName))
        {
            return false;
        }

        if (ruleName.StartsWith("GarvaTor-Blocklist-", StringComparison.OrdinalIgnoreCase) ||
            ruleName.StartsWith("GarvaTor-Spamhaus-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (IsProfileManagedRuleName(ruleName))
        {
            return true;
        }

        if (ruleName.StartsWith("PortBlockGUI-", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (ruleName.StartsWith("AppPermAllowGUI", StringComparison.OrdinalIgnoreCase) ||
            ruleName.StartsWith("AppPermBlockGUI", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(AppIdentity.NormalizeForKey(rule.AppIdentity));
    }

    /// <summary>
    /// The same prefix rules as the FirewallRuleInfo overload, but decided from the name alone.
    /// Here an unrecognized name is rejected rather than accepted on the strength of an app
    /// identity.
    /// </summary>
    private static bool IsProfileSwitchCandidateRuleName(string? ruleName)
    {
        var name = ruleName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (name.StartsWith("GarvaTor-Blocklist-", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("GarvaTor-Spamhaus-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (IsProfileManagedRuleName(name))
        {
            return true;
        }

        if (name.StartsWith("PortBlockGUI-", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return name.StartsWith("AppPermAllowGUI", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("AppPermBlockGUI", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the candidate checks, this test trims the name first and also matches the
    /// GarvaTor-ContentFilter- prefix.
    /// </summary>
    private static bool IsBlocklistRuleName(string? ruleName)
    {
        var name = (ruleName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        return name.StartsWith("GarvaTor-Blocklist-", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("GarvaTor-Spamhaus-", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("GarvaTor-ContentFilter-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A cache hit needs three things: a non-null entry, an ordinal (case-sensitive) key match and
    /// a current time earlier than ExpiresUtc. An entry at exactly its expiry instant counts as a
    /// miss, and payload stays null on every miss.
    /// </summary>
    private static bool TryGetCachedQueryPayload(object sync, CachedQueryPayload? cache, string key, out CachedQueryPayload? payload)
    {
        payload = null;
        lock (sync)
        {
            if (cache is null)
            {
                return false;
            }

            if (!cache.Key.Equals(key, StringComparison.Ordinal))
            {
                return false;
            }

            if (DateTimeOffset.UtcNow >= cache.ExpiresUtc)
            {
                return false;
            }

            payload = cache;
            return true;
        }
    }

    /// <summary>
    /// The entry and its absolute expiry (now plus ttl) are built outside the lock. Only the
    /// caller-supplied setter runs under sync, so the store is serialized with readers that lock
    /// the same object.
    /// </summary>
    private static void SetCachedQueryPayload(
        object sync,
        string key,
        string itemsJson,
        int count,
        TimeSpan ttl,
        Action<CachedQueryPayload> setter)
    {
        var entry = new CachedQueryPayload(key, itemsJson, count, DateTimeOffset.UtcNow.Add(ttl));
        lock (sync)
        {
            setter(entry);
        }
    }

    /// <summary>
    /// Turns a time window into a coarse key, so requests whose bounds fall in the same buckets
    /// share one cached result. For example, with a 60-second bucket, from=1000 s and to=1059 s
    /// since the Unix epoch and limit 50 give the key "16|17|50".
    /// </summary>
    private static string BuildTimeBucketedCacheKey(DateTimeOffset fromUtc, DateTimeOffset toUtc, int limit)
    {
        static long Bucketize(DateTimeOffset value)
        {
            // Math.Max keeps the divisor at least 1, so a zero or negative bucket setting cannot
            // divide by zero.
            var bucketSeconds = Math.Max(1, QueryCacheTimeBucketSeconds);
            return value.ToUniversalTime().ToUnixTimeSeconds() / bucketSeconds;
        }

        return $"{Bucketize(fromUtc)}|{Bucketize(toUtc)}|{limit}";
    }

    /// <summary>
    /// Flattens the blocklist snapshot into string key/value pairs; booleans and counts are written
    /// with ToString. The spamhausDrop* keys repeat values already published under blocklist* keys,
    /// taken from the same snapshot fields.
    /// </summary>
    private static Dictionary<string, string> BuildBlocklistSnapshotData(SpamhausDropSnapshot snapshot)
    {
        return new Dictionary<string, string>
        {
            ["blocklistProvider"] = snapshot.Provider,
            ["blocklistEnabled"] = snapshot.Enabled.ToString(),
            ["blocklistMonitorEnabled"] = snapshot.MonitorEnabled.ToString(),
            ["blocklistLevel"] = snapshot.Level.ToString(),
            ["blocklistLevels"] = snapshot.LevelsCsv,
            ["blocklistCount"] = snapshot.ListCount.ToString(),
            ["blocklistPreviewCount"] = snapshot.PreviewListCount.ToString(),
            ["blocklistAppliedRuleCount"] = snapshot.AppliedRuleCount.ToString(),
            ["blocklistLastRefreshAttemptUtc"] = snapshot.LastRefreshAttemptUtc,
            ["blocklistLastRefreshSuccessUtc"] = snapshot.LastRefreshSuccessUtc,
            ["blocklistNextRefreshUtc"] = snapshot.NextRefreshUtc,
            ["blocklistLastError"] = snapshot.LastError,
            ["blocklistRefreshInFlight"] = snapshot.RefreshInFlight.ToString(),
            ["blocklistLoadedLevels"] = snapshot.LoadedLevelsCsv,
            ["blocklistOperationPhase"] = snapshot.OperationPhase,
            ["blocklistOperationTarget"] = snapshot.OperationTarget,
            ["blocklistStatusText"] = snapshot.StatusText,
            ["blocklistLevelModesJson"] = snapshot.LevelModesJson,
            ["blocklistLevelEntryCountsJson"] = snapshot.LevelEntryCountsJson,
            ["blocklistLevelRuleCountsJson"] = snapshot.LevelRuleCountsJson,
            ["blocklistCustomMode"] = snapshot.CustomMode,
            ["blocklistCustomUrlsCsv"] = snapshot.CustomUrlsCsv,
            ["blocklistCustomCount"] = snapshot.CustomListCount.ToString(),
            ["blocklistCustomRuleCount"] = snapshot.CustomRuleCount.ToString(),
            ["blocklistCustomLastRefreshSuccessUtc"] = snapshot.CustomLastRefreshSuccessUtc,
            ["blocklistCustomLastError"] = snapshot.CustomLastError,
            ["blocklistWhitelistIpsCsv"] = snapshot.WhitelistIpsCsv,
            ["blocklistWhitelistCount"] = snapshot.WhitelistIpCount.ToString(),
            ["spamhausDropEnabled"] = snapshot.Enabled.ToString(),
            ["spamhausDropMonitorEnabled"] = snapshot.MonitorEnabled.ToString(),
            ["spamhausDropLevels"] = snapshot.LevelsCsv,
            ["spamhausDropCount"] = snapshot.ListCount.ToString(),
            ["spamhausDropAppliedRuleCount"] = snapshot.AppliedRuleCount.ToString(),
            ["spamhausDropLastRefreshAttemptUtc"] = snapshot.LastRefreshAttemptUtc,
            ["spamhausDropLastRefreshSuccessUtc"] = snapshot.LastRefreshSuccessUtc,
            ["spamhausDropNextRefreshUtc"] = snapshot.NextRefreshUtc,
            ["spamhausDropLastError"] = snapshot.LastError,
            ["spamhausDropRefreshInFlight"] = snapshot.RefreshInFlight.ToString()
        };
    }

    /// <summary>
    /// Flattens the content-filter snapshot into string pairs in the same style as the blocklist
    /// data.
    /// </summary>
    private static Dictionary<string, string> BuildContentFilterSnapshotData(ContentFilterSnapshot snapshot)
    {
        return new Dictionary<string, string>
        {
            ["contentFilterEnabled"] = snapshot.Enabled.ToString(),
            ["contentFilterMonitorEnabled"] = snapshot.MonitorEnabled.ToString(),
            ["contentFilterDnsHistoryEnabled"] = snapshot.DnsHistoryEnabled.ToString(),
            ["contentFilterCustomDomainsEnabled"] = snapshot.CustomDomainsEnabled.ToString(),
            ["contentFilterDnsLockdownEnabled"] = snapshot.DnsLockdownEnabled.ToString(),
            ["contentFilterCategories"] = snapshot.CategoriesCsv,
            ["contentFilterCustomDomains"] = snapshot.CustomDomainsCsv,
            ["contentFilterExcludedDomains"] = snapshot.ExcludedDomainsCsv,
            ["contentFilterSecureUpstreamEnabled"] = snapshot.SecureUpstreamEnabled.ToString(),
            ["contentFilterSecureUpstreamProvider"] = snapshot.SecureUpstreamProvider,
            ["contentFilterSecureUpstreamTransport"] = snapshot.SecureUpstreamTransport,
            ["contentFilterResolverScopeCount"] = snapshot.ResolverScopeCount.ToString(),
            ["contentFilterAppliedRuleCount"] = snapshot.AppliedRuleCount.ToString(),
            ["contentFilterLastApplyAttemptUtc"] = snapshot.LastApplyAttemptUtc,
            ["contentFilterLastApplySuccessUtc"] = snapshot.LastApplySuccessUtc,
            ["contentFilterLastError"] = snapshot.LastError,
            ["contentFilterApplyInFlight"] = snapshot.ApplyInFlight.ToString()
        };
    }

    /// <summary>
    /// Resolves to a GarvaTor folder under the machine-wide common application data directory, so
    /// the path does not depend on the signed-in user.
    /// </summary>
    private static string ResolveRuleSummarySnapshotPath()
    {
        return Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarvaTor"),
            "rule_summary_snapshot.json");
    }

    /// <summary>
    /// Seeds the per-profile rule-summary cache from the saved snapshot. A missing file, a document
    /// with no profiles, or any read or parse error leaves the in-memory cache untouched, because
    /// Clear runs only after a non-empty document has been parsed.
    /// </summary>
    private void LoadRuleSummarySnapshotFromDisk()
    {
        try
        {
            if (!File.Exists(_ruleSummarySnapshotPath))
            {
                return;
            }

            var document = JsonSerializer.Deserialize<RuleSummarySnapshotDocument>(File.ReadAllText(_ruleSummarySnapshotPath));
            if (document?.Profiles is null || document.Profiles.Count == 0)
            {
                return;
            }

            var loadedAtUtc = DateTimeOffset.UtcNow;
            lock (_ruleSummaryCacheSync)
            {
                _ruleSummaryCacheByProfile.Clear();
                foreach (var profileEntry in document.Profiles)
                {
                    // Profile keys are normalized; if two saved keys normalize to the same
                    // profile, the one read later replaces the earlier.
                    var normalizedProfile = NormalizeProfile(profileEntry.Key);
                    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Blank keys are dropped, null values become empty strings, and a null map for
                    // a profile still produces an empty entry.
                    foreach (var pair in profileEntry.Value ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(pair.Key))
                        {
                            map[pair.Key] = pair.Value ?? string.Empty;
                        }
                    }

                    _ruleSummaryCacheByProfile[normalizedProfile] = new RuleSummaryCacheEntry(map, DateTimeOffset.MinValue, loadedAtUtc);
                }

                // Both the success and completed timestamps come from the document. An unparsable
                // value becomes MinValue, which ToUtcIso later renders as an empty string.
                _ruleSummaryLastRefreshSuccessUtc = ParseUtcIsoOrDefault(document.UpdatedAtUtc);
                _ruleSummaryLastRefreshCompletedUtc = _ruleSummaryLastRefreshSuccessUtc;
            }
        }
        catch
        {
            // An unreadable snapshot is ignored; the cache is rebuilt on the next refresh.
        }
    }

    /// <summary>
    /// Copies each profile map into a fresh case-insensitive dictionary and stores the timestamp in
    /// round-trip "O" format, which ParseUtcIsoOrDefault can read back.
    /// </summary>
    private void PersistRuleSummarySnapshotToDisk(
        IReadOnlyDictionary<string, RuleSummaryCacheEntry> snapshot,
        DateTimeOffset updatedAtUtc)
    {
        try
        {
            var directory = Path.GetDirectoryName(_ruleSummarySnapshotPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var profiles = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in snapshot)
            {
                profiles[entry.Key] = new Dictionary<string, string>(entry.Value.Map, StringComparer.OrdinalIgnoreCase);
            }

            var document = new RuleSummarySnapshotDocument
            {
                UpdatedAtUtc = updatedAtUtc.ToString("O"),
                Profiles = profiles
            };
            // The JSON is written to a .tmp file first and then moved over the target with
            // overwrite. The snapshot file is therefore replaced only after the full text has been
            // written.
            var tempPath = _ruleSummarySnapshotPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(document, IpcJson.SerializerOptions));
            File.Move(tempPath, _ruleSummarySnapshotPath, true);
        }
        catch
        {
            // Persisting the snapshot is best-effort.
        }
    }

    /// <summary>
    /// Each getter below takes _ruleSummaryCacheSync on its own, so values read through separate
    /// getters may come from different moments.
    /// </summary>
    private int GetRuleSummaryCachedProfileCount()
    {
        lock (_ruleSummaryCacheSync)
        {
            return _ruleSummaryCacheByProfile.Count;
        }
    }

    private string GetRuleSummaryLastRefreshStartedUtcIso()
    {
        lock (_ruleSummaryCacheSync)
        {
            return ToUtcIso(_ruleSummaryLastRefreshStartedUtc);
        }
    }

    private string GetRuleSummaryLastRefreshCompletedUtcIso()
    {
        lock (_ruleSummaryCacheSync)
        {
            return ToUtcIso(_ruleSummaryLastRefreshCompletedUtc);
        }
    }

    private string GetRuleSummaryLastRefreshSuccessUtcIso()
    {
        lock (_ruleSummaryCacheSync)
        {
            return ToUtcIso(_ruleSummaryLastRefreshSuccessUtc);
        }
    }

    private string GetRuleSummaryLastError()
    {
        lock (_ruleSummaryCacheSync)
        {
            return _ruleSummaryLastError;
        }
    }

    /// <summary>
    /// Maps cache state to a label: an error with cached profiles gives "stale", an error with none
    /// gives "db-fallback", no error with cached profiles gives "live", and no error with none
    /// gives "db-fallback".
    /// </summary>
    private string GetRuleSummarySource()
    {
        var cachedProfiles = GetRuleSummaryCachedProfileCount();
        var lastError = GetRuleSummaryLastError();
        if (!string.IsNullOrWhiteSpace(lastError))
        {
            return cachedProfiles > 0 ? "stale" : "db-fallback";
        }

        return cachedProfiles > 0 ? "live" : "db-fallback";
    }

    /// <summary>
    /// A null sample is stored as an empty string, so GetManagedRuleDriftSample never returns null
    /// from this setter.
    /// </summary>
    private void SetManagedRuleDriftSample(string sample)
    {
        lock (_dispatchSync)
        {
            _managedRuleDriftLastSample = sample ?? string.Empty;
        }
    }

    private string GetManagedRuleDriftSample()
    {
        lock (_dispatchSync)
        {
            return _managedRuleDriftLastSample;
        }
    }

    /// <summary>
    /// Only a SqliteEventRepository reports encryption details. Any other repository is reported as
    /// unencrypted with mode "unknown", which makes the health payload add a storage-encryption
    /// warning.
    /// </summary>
    private StorageHealthSnapshot GetStorageHealthSnapshot()
    {
        if (_eventRepository is SqliteEventRepository sqliteEventRepository)
        {
            return new StorageHealthSnapshot(
                sqliteEventRepository.DatabaseEncrypted,
                sqliteEventRepository.DatabaseEncryptionMode,
                sqliteEventRepository.DatabaseEncryptionAvailable,
                sqliteEventRepository.DatabaseEncryptionWarning);
        }

        return new StorageHealthSnapshot(false, "unknown", false, string.Empty);
    }

    /// <summary>
    /// The most severe level wins: any critical reason gives "critical", otherwise any warning
    /// gives "degraded", otherwise "ok". For example, unencrypted storage plus a non-fatal degraded
    /// worker named "x" gives "degraded" with reasons ["storage-encryption", "x"].
    /// </summary>
    private (string State, string PayloadJson) BuildServiceHealthPayload(
        ServiceRuntimeState.PersistenceHealthSnapshot runtimePersistence,
        WfpMonitorHostedService.EtwIngestSnapshot etwIngest,
        StorageHealthSnapshot storage,
        IReadOnlyList<ServiceWorkerHealthEntry> workerHealth,
        bool ruleSummaryHealthy,
        string ruleSummarySource)
    {
        var warningReasons = new List<string>();
        var criticalReasons = new List<string>();

        if (!runtimePersistence.Healthy)
        {
            warningReasons.Add("runtime-state");
        }

        if (etwIngest.HasPendingOverflow)
        {
            warningReasons.Add("etw-overflow");
        }

        if (etwIngest.CatastrophicDropCount > 0)
        {
            criticalReasons.Add("etw-loss");
        }

        if (!storage.DatabaseEncrypted)
        {
            warningReasons.Add("storage-encryption");
        }

        // The rule summary warns whenever it is unhealthy or its source is anything other than
        // "live", which includes both "stale" and "db-fallback".
        if (!ruleSummaryHealthy ||
            !string.Equals(ruleSummarySource, "live", StringComparison.OrdinalIgnoreCase))
        {
            warningReasons.Add("rule-summary");
        }

        // Interlocked.Read gives an atomic 64-bit read of the drift counter without taking a lock.
        if (Interlocked.Read(ref _managedRuleDriftLastMissingCount) > 0)
        {
            warningReasons.Add("managed-rule-drift");
        }

        // Only workers whose state is "degraded" count. FatalPolicy decides whether such a worker
        // is listed as critical or as a warning.
        foreach (var worker in workerHealth)
        {
            if (!string.Equals(worker.State, "degraded", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (worker.FatalPolicy)
            {
                criticalReasons.Add(worker.WorkerName);
            }
            else
            {
                warningReasons.Add(worker.WorkerName);
            }
        }

        var state = criticalReasons.Count > 0
            ? "critical"
            : warningReasons.Count > 0
                ? "degraded"
                : "ok";
        // Reasons are de-duplicated case-insensitively and sorted, so the same conditions always
        // produce the same JSON.
        var reasons = warningReasons.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
        var criticalReasonValues = criticalReasons.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();

        var payloadJson = JsonSerializer.Serialize(
            new { State = state, Reasons = reasons, CriticalReasons = criticalReasonValues },
            IpcJson.SerializerOptions);
        return (state, payloadJson);
    }

    /// <summary>
    /// Any value at or within one second of MinValue is treated as "never set" and returns an empty
    /// string. Other values are formatted in round-trip "O" form.
    /// </summary>
    private static string ToUtcIso(DateTimeOffset value)
    {
        return value <= DateTimeOffset.MinValue.AddSeconds(1)
            ? string.Empty
            : value.ToString("O");
    }

    /// <summary>
    /// A null or unparsable input yields MinValue, which is the same "never set" value that
    /// ToUtcIso turns back into an empty string.
    /// </summary>
    private static DateTimeOffset ParseUtcIsoOrDefault(string? value)
    {
        return DateTimeOffset.TryParse(value ?? string.Empty, out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;
    }
}
