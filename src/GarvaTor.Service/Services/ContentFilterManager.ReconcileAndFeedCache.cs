/*
 * Reconciles the content filter's live configuration with the current runtime settings and keeps
 * the category domain feeds it depends on. EnsureCurrentAsync runs one pass at a time behind
 * _ensureGate. Each pass refreshes the selected category feeds first, then either tears the filter
 * down or builds firewall rules, the _unboundManager blocklist and the NRPT and hosts sync. Feed
 * data travels from conditional HTTP downloads into two in-memory dictionaries guarded by
 * _feedSync. Those dictionaries are saved to and loaded from a JSON file, and
 * BuildBlockedDnsDomains turns them, together with custom and excluded domains, into the list sent
 * to the proxy. Status fields such as _lastError, _lastApplySuccessUtc and _appliedRuleCount
 * record each pass's outcome.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace GarvaTor.Service.Services;

public sealed partial class ContentFilterManager
{
    /// <summary>
    /// Returns a success flag and a message rather than throwing for apply failures. force skips
    /// both the disabled check and the EnsureInterval throttle, and allowCachedFeeds is passed
    /// through to the feed refresh. The first failing step ends the pass and leaves its message in
    /// _lastError.
    /// </summary>
    private async Task<(bool Success, string Message)> EnsureCurrentAsync(
        CancellationToken cancellationToken,
        bool force,
        bool allowCachedFeeds = false)
    {
        // The wait sits outside the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take.
        await _ensureGate.WaitAsync(cancellationToken);
        try
        {
            var now = DateTimeOffset.UtcNow;
            if (!force && !_runtimeState.ContentFilterEnabled)
            {
                return (true, "Skipped; content filter disabled.");
            }

            // A non-forced call that arrives within EnsureInterval of the previous attempt reports
            // success without touching anything.
            if (!force && now - _lastEnsureUtc < EnsureInterval)
            {
                return (true, "Skipped; recently reconciled.");
            }

            // The timestamps are stamped before any work, so a failing attempt still counts toward
            // the throttle. _lastError is cleared so that it only reflects this pass.
            _lastEnsureUtc = now;
            _lastApplyAttemptUtc = now;
            Interlocked.Exchange(ref _applyInFlight, 1);
            _lastError = string.Empty;
            Console.WriteLine($"Content filter reconcile start: enabled={_runtimeState.ContentFilterEnabled}, force={force}, allowCachedFeeds={allowCachedFeeds}.");

            // Feeds are handled before any firewall or DNS change, and a feed failure aborts even
            // the disable path. This matters when monitoring or DNS history still requires feeds.
            var feedOutcome = await EnsureCategoryFeedsCurrentAsync(cancellationToken, force, allowCachedFeeds);
            if (!feedOutcome.Success)
            {
                _lastError = feedOutcome.Message;
                Console.WriteLine($"Content filter feed refresh failed: {feedOutcome.Message}");
                return (false, feedOutcome.Message);
            }

            // Disable path: stop the proxy, remove managed firewall rules, then leave native DNS
            // clients able to reach their servers.
            if (!_runtimeState.ContentFilterEnabled)
            {
                // Both server lists are captured before DisableAsync runs. The candidate list can
                // then still use them if the disable step changes what these getters report
                // afterwards.
                var savedExternalBeforeDisable = _unboundManager.GetSavedExternalDnsServers();
                var currentExternalBeforeDisable = _unboundManager.GetCurrentExternalDnsServers();
                var (disableOk, disableMessage) =
                    await _unboundManager.DisableAsync(cancellationToken);
                // All four cleanup steps run before any result is checked, so a failure in one
                // does not skip the others. Results are then reported in a fixed order: unbound,
                // firewall, native DNS, NRPT, hosts.
                var (ok, message) = await RemoveAllManagedRulesAsync(cancellationToken);
                var nrptResult = SyncManagedNrptRules(Array.Empty<string>());
                var hostsResult = SyncManagedHostsEntries(Array.Empty<string>());
                if (!disableOk)
                {
                    _lastError = disableMessage;
                    Console.WriteLine($"Content filter cleanup failed (unbound): {disableMessage}");
                    return (false, disableMessage);
                }

                if (!ok)
                {
                    _lastError = message;
                    Console.WriteLine($"Content filter cleanup failed (firewall): {message}");
                    return (false, message);
                }

                // Saved, pre-disable and post-disable server lists are merged into candidates. A
                // network probe with retries is used only when all three produce nothing.
                var nativeDnsServers = BuildNativeDnsServerCandidates(
                    savedExternalBeforeDisable,
                    currentExternalBeforeDisable,
                    _unboundManager.GetCurrentExternalDnsServers());
                if (nativeDnsServers.Count <= 0)
                {
                    nativeDnsServers = await ProbeNativeDnsServersWithRetryAsync(cancellationToken);
                }

                // The fallback flag is true only when no servers were found and the broad fallback
                // rules went in successfully. In that case a warning is logged.
                var usedFallbackNativeDnsRules = false;
                (ok, message) = nativeDnsServers.Count > 0
                    ? await EnsureNativeDnsAllowRulesAsync(nativeDnsServers, cancellationToken)
                    : await EnsureNativeDnsFallbackAllowRulesAsync(cancellationToken);
                if (nativeDnsServers.Count <= 0)
                {
                    usedFallbackNativeDnsRules = ok;
                }
                // The count is set before the failure check, so a failed native DNS step leaves it
                // at 0.
                _appliedRuleCount = ok ? 2 : 0;
                if (!ok)
                {
                    _lastError = message;
                    Console.WriteLine($"Content filter cleanup failed (dns client rules): {message}");
                    return (false, message);
                }
                if (usedFallbackNativeDnsRules)
                {
                    Console.WriteLine("Content filter cleanup warning: no adapter DNS servers were discovered after restore. Applied temporary broad native DNS allow rules.");
                }

                if (!nrptResult.Success)
                {
                    _lastError = nrptResult.Detail;
                    Console.WriteLine($"Content filter cleanup failed (nrpt): {nrptResult.Detail}");
                    return (false, nrptResult.Detail);
                }
                if (!hostsResult.Success)
                {
                    _lastError = hostsResult.Detail;
                    Console.WriteLine($"Content filter cleanup failed (hosts): {hostsResult.Detail}");
                    return (false, hostsResult.Detail);
                }

                Console.WriteLine("Content filter cleanup complete.");
                // A successful cleanup still keeps any feed warning in _lastError, so the warning
                // stays visible.
                _lastApplySuccessUtc = now;
                if (!string.IsNullOrWhiteSpace(feedOutcome.Message))
                {
                    _lastError = feedOutcome.Message;
                }

                return (
                    true,
                    "Content filter firewall rules removed.");
            }

            // An unrecognised provider id becomes an empty string before
            // TryGetSecureUpstreamProvider decides whether secure upstream is used.
            var selectedProviderId = NormalizeSecureUpstreamProvider(_runtimeState.ContentFilterSecureUpstreamProvider);
            SecureUpstreamProvider secureUpstreamProvider;
            var useSecureUpstream = TryGetSecureUpstreamProvider(
                selectedProviderId,
                out secureUpstreamProvider);
            var dnsLockdownEnabled = _runtimeState.ContentFilterDnsLockdownEnabled;

            // Resolver scopes are built only when DNS lockdown is on. Otherwise no resolver rules
            // are wanted, and the stale-rule cleanup removes existing ones.
            IReadOnlyList<ResolverScope> effectiveResolverScopes = dnsLockdownEnabled
                ? BuildEffectiveSecureResolverScopes(selectedProviderId)
                : Array.Empty<ResolverScope>();
            // This set lists every rule that should survive the pass. ApplyResolverChunksAsync
            // adds its rule names to it, and RemoveStaleRulesAsync deletes managed rules that are
            // not in it.
            var desiredRuleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                UnboundTcpAllowRuleName,
                UnboundUdpAllowRuleName,
                LoopbackDnsClientTcpAllowRuleName,
                LoopbackDnsClientUdpAllowRuleName,
                UnboundLoopbackTcpInRuleName,
                UnboundLoopbackUdpInRuleName
            };

            // Rule matrix: the TLS rule exists only with secure upstream, and the DoT rules only
            // with lockdown and no secure upstream. For example, lockdown plus secure upstream
            // keeps the TLS rule and removes both DoT rules.
            if (useSecureUpstream)
            {
                desiredRuleNames.Add(UnboundTlsAllowRuleName);
            }

            if (dnsLockdownEnabled && !useSecureUpstream)
            {
                desiredRuleNames.Add(DotTcpRuleName);
                desiredRuleNames.Add(DotUdpRuleName);
            }

            // Errors are collected instead of returning early, so every firewall step is
            // attempted. The list is checked once before the proxy is reconfigured.
            var applyErrors = new List<string>();
            var appliedCount = 0;

            // Always clear native DNS broad allows for secure profile.
            var removeGlobalResult = RemoveNativeDnsAllowRulesViaPowerShell();
            if (!removeGlobalResult.Success)
            {
                applyErrors.Add(removeGlobalResult.Message);
            }

            // These removals are the exact complement of the additions above, so toggling a
            // setting off deletes the rules it had created.
            var namesToRemove = new List<string>();
            if (!useSecureUpstream)
            {
                namesToRemove.Add(UnboundTlsAllowRuleName);
            }

            if (!dnsLockdownEnabled || useSecureUpstream)
            {
                namesToRemove.Add(DotTcpRuleName);
                namesToRemove.Add(DotUdpRuleName);
            }

            if (namesToRemove.Count > 0)
            {
                var removeResult = RemoveManagedRulesByName(namesToRemove);
                if (!removeResult.Success)
                {
                    applyErrors.Add(removeResult.Message);
                }
            }

            // Dependency rules are ensured here and checked again after ApplyAsync. Only this
            // first call adds to appliedCount, and only the second call fails the pass by itself.
            var deps = await EnsureUnboundDependencyRulesAsync(
                _unboundManager.ExecutablePath,
                useSecureUpstream,
                useSecureUpstream ? secureUpstreamProvider.Addresses : Array.Empty<string>(),
                cancellationToken);
            if (!deps.Success)
            {
                applyErrors.Add(deps.Message);
            }
            else
            {
                appliedCount += deps.AppliedRuleCount;
            }

            if (dnsLockdownEnabled && !useSecureUpstream)
            {
                var dot = await EnsureDotRulesAsync(cancellationToken);
                if (!dot.Success)
                {
                    applyErrors.Add(dot.Message);
                }
                else
                {
                    // Counts the TCP and UDP DoT rules.
                    appliedCount += 2;
                }
            }

            var v4Scopes = effectiveResolverScopes
                .Where(x => !x.Scope.Contains(':', StringComparison.Ordinal))
                .Select(x => x.Scope)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var v6Scopes = effectiveResolverScopes
                .Where(x => x.Scope.Contains(':', StringComparison.Ordinal))
                .Select(x => x.Scope)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            appliedCount += await ApplyResolverChunksAsync(
                v4Scopes,
                "v4",
                desiredRuleNames,
                applyErrors,
                cancellationToken);

            appliedCount += await ApplyResolverChunksAsync(
                v6Scopes,
                "v6",
                desiredRuleNames,
                applyErrors,
                cancellationToken);

            // Runs after all the rules have been added, so desiredRuleNames is complete when stale
            // rules are judged.
            var cleanup = await RemoveStaleRulesAsync(desiredRuleNames, cancellationToken);
            if (!cleanup.Success)
            {
                applyErrors.Add(cleanup.Message);
            }

            if (applyErrors.Count > 0)
            {
                // Blank messages are dropped so the joined error has no empty segments.
                _lastError = string.Join(
                    " | ",
                    applyErrors.Where(x => !string.IsNullOrWhiteSpace(x)));
                Console.WriteLine($"Content filter firewall apply failed: {_lastError}");
                return (false, _lastError);
            }

            // The blocklist is built and applied only after every firewall step has succeeded.
            var unboundDomains = BuildBlockedDnsDomains();
            var secureUpstream = useSecureUpstream
                ? new UnboundManager.SecureUpstreamSettings(
                    secureUpstreamProvider.Label,
                    secureUpstreamProvider.TlsAuthName,
                    secureUpstreamProvider.Addresses)
                : null;
            var unboundApply = await _unboundManager.ApplyAsync(
                unboundDomains,
                secureUpstream,
                cancellationToken);
            if (!unboundApply.Success)
            {
                _lastError = unboundApply.Message;
                Console.WriteLine($"Content filter proxy apply failed: {unboundApply.Message}");
                return (false, unboundApply.Message);
            }

            var unboundDependencyRuleResult = await EnsureUnboundDependencyRulesAsync(
                _unboundManager.ExecutablePath,
                useSecureUpstream,
                useSecureUpstream ? secureUpstreamProvider.Addresses : Array.Empty<string>(),
                cancellationToken);
            if (!unboundDependencyRuleResult.Success)
            {
                _lastError = unboundDependencyRuleResult.Message;
                Console.WriteLine($"Content filter dependency-rule verify failed: {unboundDependencyRuleResult.Message}");
                return (false, unboundDependencyRuleResult.Message);
            }

            // Empty lists are passed, so neither NRPT nor the hosts file is asked to keep any
            // managed entries in this mode.
            var nrptApply = SyncManagedNrptRules(Array.Empty<string>());
            if (!nrptApply.Success)
            {
                _lastError = nrptApply.Detail;
                Console.WriteLine($"Content filter NRPT apply failed: {nrptApply.Detail}");
                return (false, nrptApply.Detail);
            }
            var hostsApply = SyncManagedHostsEntries(Array.Empty<string>());
            if (!hostsApply.Success)
            {
                _lastError = hostsApply.Detail;
                Console.WriteLine($"Content filter hosts apply failed: {hostsApply.Detail}");
                return (false, hostsApply.Detail);
            }

            // The reported count is the proxy's zone count, clamped at zero. appliedCount, the
            // firewall count, is only logged.
            _appliedRuleCount = Math.Max(0, unboundApply.Item3);
            Console.WriteLine($"Content filter apply complete: firewallRules={appliedCount}, dnsZones={unboundApply.Item3}.");
            // A feed warning is appended to the success message and also kept in _lastError below.
            var successMessage = string.IsNullOrWhiteSpace(feedOutcome.Message)
                ? "Content filter rules applied."
                : "Content filter rules applied. " + feedOutcome.Message;

            _lastApplySuccessUtc = now;
            if (!string.IsNullOrWhiteSpace(feedOutcome.Message))
            {
                _lastError = feedOutcome.Message;
            }

            return (true, successMessage);
        }
        finally
        {
            // Clears the in-flight flag and frees the gate on every exit path, including
            // exceptions.
            Interlocked.Exchange(ref _applyInFlight, 0);
            _ensureGate.Release();
        }
    }

    /// <summary>
    /// Decides which selected categories need downloading and applies a retry backoff. It then
    /// downloads each one outside the lock, persists the results and reports. The result fails only
    /// when some selected category has no usable data. Download errors on categories that still
    /// hold cached data become a warning with Success true.
    /// </summary>
    private async Task<FeedRefreshOutcome> EnsureCategoryFeedsCurrentAsync(
        CancellationToken cancellationToken,
        bool force,
        bool allowCachedFeeds)
    {
        var selectedCategories = NormalizeCategoryKeys(_runtimeState.ContentFilterCategories);
        if (selectedCategories.Count <= 0)
        {
            return new FeedRefreshOutcome(true, string.Empty);
        }

        // With the filter, monitoring and DNS history all off, nothing consumes feeds, so no
        // download happens.
        var filteringNeedsFeeds =
            _runtimeState.ContentFilterEnabled ||
            _runtimeState.ContentFilterMonitorEnabled ||
            _runtimeState.ContentFilterDnsHistoryEnabled;
        if (!filteringNeedsFeeds)
        {
            return new FeedRefreshOutcome(true, string.Empty);
        }

        var now = DateTimeOffset.UtcNow;
        var refreshCategories = new List<string>();

        lock (_feedSync)
        {
            // allowCachedFeeds accepts any usable cached data, even stale data, when every
            // selected category has some.
            if (allowCachedFeeds && selectedCategories.All(HasUsableFeedLocked))
            {
                return new FeedRefreshOutcome(true, string.Empty);
            }

            foreach (var category in selectedCategories)
            {
                // force re-downloads every selected category. Otherwise only categories whose
                // cached feed is not fresh are downloaded.
                if (force || !HasFreshFeedLocked(category, now))
                {
                    refreshCategories.Add(category);
                }
            }

            if (refreshCategories.Count <= 0)
            {
                return new FeedRefreshOutcome(true, string.Empty);
            }

            // Within the backoff window a stale-but-usable set still succeeds. The call fails only
            // if some category has nothing usable.
            if (!force && now - _lastFeedRefreshAttemptUtc < FeedRefreshRetryInterval)
            {
                return selectedCategories.All(HasUsableFeedLocked)
                    ? new FeedRefreshOutcome(true, string.Empty)
                    : new FeedRefreshOutcome(false, "Domain feed refresh is waiting for retry backoff.");
            }

            // The attempt time is stamped inside the lock, so a concurrent caller sees the backoff
            // before this pass finishes downloading.
            _lastFeedRefreshAttemptUtc = now;
        }

        var refreshErrors = new List<string>();
        var refreshedCategories = new List<string>();
        foreach (var category in refreshCategories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!CategoryFeeds.TryGetValue(category, out var definition))
            {
                continue;
            }

            try
            {
                // The prior entry is read under the lock and supplies the ETag and Last-Modified
                // values for a conditional request.
                FeedCacheEntry? priorEntry = null;
                lock (_feedSync)
                {
                    _feedCacheByCategory.TryGetValue(category, out priorEntry);
                }

                var download = await DownloadCategoryFeedAsync(
                    definition,
                    priorEntry,
                    cancellationToken);
                // A 304 with nothing to reuse is treated as a failure for this category rather
                // than saved as an empty feed.
                if (download.NotModified && download.Domains.Count <= 0)
                {
                    throw new InvalidOperationException("Feed returned 304 but no cached domains were available.");
                }

                // The fetch time is taken after the download completes, not from the earlier now
                // value.
                UpdateFeedCache(
                    definition,
                    DateTimeOffset.UtcNow,
                    download.Domains,
                    download.ETag,
                    download.LastModifiedUtc);
                refreshedCategories.Add(definition.DisplayName);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                refreshErrors.Add($"{definition.DisplayName}: {ex.Message}");
            }
        }

        if (refreshedCategories.Count > 0)
        {
            // The file is written only when at least one category actually changed.
            SaveFeedCacheNoThrow();
        }

        var unavailableCategories = new List<string>();
        lock (_feedSync)
        {
            // Checked after the downloads, so categories whose refresh failed but still hold
            // earlier data are not reported as unavailable.
            unavailableCategories = selectedCategories
                .Where(category => !HasUsableFeedLocked(category))
                .Select(GetCategoryDisplayName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        if (unavailableCategories.Count > 0)
        {
            var message = refreshErrors.Count > 0
                ? $"Domain feed data unavailable for {string.Join(", ", unavailableCategories)}. {string.Join(" | ", refreshErrors)}"
                : $"Domain feed data unavailable for {string.Join(", ", unavailableCategories)}.";
            return new FeedRefreshOutcome(false, message);
        }

        if (refreshErrors.Count > 0)
        {
            return new FeedRefreshOutcome(
                true,
                $"Domain feed refresh warning: {string.Join(" | ", refreshErrors)}");
        }

        return new FeedRefreshOutcome(true, string.Empty);
    }

    /// <summary>
    /// Issues a conditional GET using the prior entry's validators. On 304 it reuses the cached
    /// domains with NotModified set. On success it parses, sorts and returns fresh domains, and it
    /// throws for an empty feed or an error status.
    /// </summary>
    private async Task<DownloadCategoryFeedResult> DownloadCategoryFeedAsync(
        CategoryFeedDefinition definition,
        FeedCacheEntry? priorEntry,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, definition.Url);
        if (priorEntry is not null)
        {
            // An ETag that does not parse is left off the request instead of failing it.
            var etag = (priorEntry.ETag ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(etag) &&
                EntityTagHeaderValue.TryParse(etag, out var parsedEtag))
            {
                request.Headers.IfNoneMatch.Add(parsedEtag);
            }

            var lastModified = (priorEntry.LastModifiedUtc ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(lastModified) &&
                DateTimeOffset.TryParse(lastModified, out var parsedLastModified))
            {
                // The stored value is a round-trip string written by BuildFeedCacheEntryMetadata,
                // so it parses back to the same instant.
                request.Headers.IfModifiedSince = parsedLastModified;
            }
        }

        // ResponseHeadersRead lets the 304 check happen without waiting for a body.
        using var response = await FeedHttpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            var cachedDomains = NormalizeDomains(priorEntry?.Domains);
            if (cachedDomains.Count <= 0)
            {
                throw new InvalidOperationException("Feed returned 304 but local cache is empty.");
            }

            var metadata304 = BuildFeedCacheEntryMetadata(response, priorEntry);
            return new DownloadCategoryFeedResult(true, cachedDomains, metadata304.ETag, metadata304.LastModifiedUtc);
        }

        // Any other non-success status throws here and becomes a per-category error in the caller.
        response.EnsureSuccessStatusCode();
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        var domains = ParseHostsDomains(raw)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (domains.Count <= 0)
        {
            throw new InvalidOperationException("Feed returned no domains.");
        }

        var metadata = BuildFeedCacheEntryMetadata(response, priorEntry);
        return new DownloadCategoryFeedResult(false, domains, metadata.ETag, metadata.LastModifiedUtc);
    }

    /// <summary>
    /// Prefers the validators in the response and falls back to the prior entry's values, so a
    /// server that omits them on 304 does not erase them. The ETag string keeps its quotes, which
    /// EntityTagHeaderValue.TryParse needs when it is read back.
    /// </summary>
    private static (string ETag, string LastModifiedUtc) BuildFeedCacheEntryMetadata(
        HttpResponseMessage response,
        FeedCacheEntry? priorEntry)
    {
        var eTag = response.Headers.ETag?.ToString();
        if (string.IsNullOrWhiteSpace(eTag))
        {
            eTag = priorEntry?.ETag ?? string.Empty;
        }

        // Last-Modified is written in round-trip "O" format so a later request can rebuild
        // If-Modified-Since from it exactly.
        var lastModified = response.Content.Headers.LastModified?.ToString("O");
        if (string.IsNullOrWhiteSpace(lastModified))
        {
            lastModified = priorEntry?.LastModifiedUtc ?? string.Empty;
        }

        return ((eTag ?? string.Empty).Trim(), (lastModified ?? string.Empty).Trim());
    }

    /// <summary>
    /// Loads the JSON cache into fresh dictionaries and swaps both in under the lock only if
    /// parsing succeeds. A missing, empty or corrupt file therefore leaves the in-memory cache
    /// unchanged.
    /// </summary>
    private void LoadFeedCache()
    {
        try
        {
            if (!File.Exists(_feedCachePath))
            {
                return;
            }

            var raw = File.ReadAllText(_feedCachePath);
            var parsed = JsonSerializer.Deserialize<FeedCacheDocument>(raw);
            if (parsed?.Categories is null || parsed.Categories.Count <= 0)
            {
                return;
            }

            var byCategory = new Dictionary<string, FeedCacheEntry>(StringComparer.OrdinalIgnoreCase);
            var byCategorySet = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in parsed.Categories)
            {
                // Entries for keys that are not in CategoryFeeds, or that have no domains, are
                // dropped. The URL comes from the current definition rather than from the file.
                var category = NormalizeCategoryKey(pair.Key);
                if (string.IsNullOrWhiteSpace(category) ||
                    !CategoryFeeds.TryGetValue(category, out var definition))
                {
                    continue;
                }

                var domains = NormalizeDomains(pair.Value?.Domains);
                if (domains.Count <= 0)
                {
                    continue;
                }

                // An entry with no fetch time gets the earliest possible timestamp.
                var fetchedUtc = string.IsNullOrWhiteSpace(pair.Value?.FetchedUtc)
                    ? DateTimeOffset.MinValue.ToString("O")
                    : pair.Value!.FetchedUtc;
                byCategory[category] = new FeedCacheEntry(
                    definition.Url,
                    fetchedUtc,
                    domains,
                    (pair.Value?.ETag ?? string.Empty).Trim(),
                    (pair.Value?.LastModifiedUtc ?? string.Empty).Trim());
                // The parallel set gives case-insensitive domain lookups for each category.
                byCategorySet[category] = new HashSet<string>(domains, StringComparer.OrdinalIgnoreCase);
            }

            lock (_feedSync)
            {
                _feedCacheByCategory = byCategory;
                _categoryDomainSets = byCategorySet;
            }
        }
        catch
        {
            // Ignore corrupt cache and rebuild from network.
        }
    }

    /// <summary>
    /// Copies the cache under the lock, including each domain list, then serializes and writes
    /// outside the lock. All errors are swallowed.
    /// </summary>
    private void SaveFeedCacheNoThrow()
    {
        try
        {
            FeedCacheDocument snapshot;
            lock (_feedSync)
            {
                snapshot = new FeedCacheDocument
                {
                    Categories = _feedCacheByCategory.ToDictionary(
                        x => x.Key,
                        x => new FeedCacheEntry(
                            x.Value.Url,
                            x.Value.FetchedUtc,
                            x.Value.Domains.ToList(),
                            x.Value.ETag,
                            x.Value.LastModifiedUtc),
                        StringComparer.OrdinalIgnoreCase)
                };
            }

            // Creates the parent directory first so the first save works on a new machine.
            var directory = Path.GetDirectoryName(_feedCachePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(
                snapshot,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                });
            File.WriteAllText(_feedCachePath, json);
        }
        catch
        {
            // Cache is optional.
        }
    }

    /// <summary>
    /// Normalizes the domains, then replaces the entry and its lookup set together under one lock
    /// so readers never see them out of step.
    /// </summary>
    private void UpdateFeedCache(
        CategoryFeedDefinition definition,
        DateTimeOffset fetchedAtUtc,
        List<string> domains,
        string eTag,
        string lastModifiedUtc)
    {
        var normalized = NormalizeDomains(domains);
        var entry = new FeedCacheEntry(
            definition.Url,
            fetchedAtUtc.ToString("O"),
            normalized,
            (eTag ?? string.Empty).Trim(),
            (lastModifiedUtc ?? string.Empty).Trim());
        lock (_feedSync)
        {
            _feedCacheByCategory[definition.Key] = entry;
            _categoryDomainSets[definition.Key] = new HashSet<string>(normalized, StringComparer.OrdinalIgnoreCase);
        }
    }

    private List<string> BuildManagedHostsDomainList()
    {
        return [];
    }

    /// <summary>
    /// Combines custom domains, when enabled, with every selected category's cached set, then drops
    /// excluded ones. The SortedSet removes duplicates case-insensitively and keeps the result
    /// sorted.
    /// </summary>
    private List<string> BuildBlockedDnsDomains()
    {
        var domains = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        if (_runtimeState.ContentFilterCustomDomainsEnabled)
        {
            foreach (var custom in NormalizeDomains(_runtimeState.ContentFilterCustomDomains))
            {
                domains.Add(custom);
            }
        }

        var selectedCategories = NormalizeCategoryKeys(_runtimeState.ContentFilterCategories);
        // The category sets are fetched once, up front, rather than looked up per category.
        var feedSets = GetCategoryFeedSets(selectedCategories);
        foreach (var category in selectedCategories)
        {
            // A category with no cached set adds nothing; its absence is not an error here.
            if (!feedSets.TryGetValue(category, out var categoryDomains) || categoryDomains.Count <= 0)
            {
                continue;
            }

            foreach (var domain in categoryDomains)
            {
                var normalized = NormalizeDomain(domain);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    domains.Add(normalized);
                }
            }
        }

        var excluded = new HashSet<string>(
            NormalizeDomains(_runtimeState.ContentFilterExcludedDomains),
            StringComparer.OrdinalIgnoreCase);
        // Each collected domain is removed when DomainMatchesSet reports a match against the
        // excluded set. Iteration runs over a copy so removal is allowed.
        if (excluded.Count > 0 && domains.Count > 0)
        {
            foreach (var existing in domains.ToList())
            {
                if (DomainMatchesSet(existing, excluded, out _))
                {
                    domains.Remove(existing);
                }
            }
        }
        return domains.ToList();
    }

    /// <summary>
    /// Trims and lower-cases the id. For example " Foo " becomes "foo" when that key exists, and
    /// any unknown value becomes an empty string.
    /// </summary>
    private static string NormalizeSecureUpstreamProvider(string? raw)
    {
        var value = (raw ?? string.Empty).Trim().ToLowerInvariant();
        if (!SecureUpstreamProviders.ContainsKey(value))
        {
            return string.Empty;
        }

        return value;
    }
}
