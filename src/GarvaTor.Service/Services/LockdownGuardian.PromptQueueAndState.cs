/*
 * Turns firewall rule names into pending external-rule prompts, tracks recently seen external app
 * identities, and saves and loads the lockdown configuration as JSON.
 * QueueExternalRulePromptsAsync looks up each name first by exact rule name and then by label.
 * Then, holding _externalRulePromptSync, it drops, updates or creates a prompt for each name and
 * keeps _externalRulePromptHints in step. Dropped names are also removed from the persisted rule
 * sets, which triggers SaveState. Mode, scan interval, debounce and the allow and disable sets are
 * shared under _sync by ApplyModeConfiguration, LoadState and SaveState.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using GarvaTor.Core.Models;
using GarvaTor.Firewall;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Service.Services;

public sealed partial class LockdownGuardian
{
    /// <summary>
    /// PruneDetectedExternalAppsLocked removes detected apps whose last-seen time is older than
    /// this on every TrackDetectedExternalApps call.
    /// </summary>
    private static readonly TimeSpan DetectedExternalAppsRetention = TimeSpan.FromHours(12);
    private static readonly TimeSpan FirewallStateCorrectionBackoff = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ServiceIntegrityIssueLogThrottle = TimeSpan.FromSeconds(30);
    private static readonly bool LockdownFirewallWatcherEnabled = false;

    /// <summary>
    /// Resolves each name to a FirewallRuleInfo, first by exact name, then by label, then from the
    /// cached hint. It then decides per name whether to drop, refresh or create a prompt. Any
    /// exception is caught and ends the call silently, so prompts already changed inside the lock
    /// stay changed.
    /// </summary>
    private async Task QueueExternalRulePromptsAsync(
        IReadOnlyCollection<string> ruleNames,
        string context,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? appIdentityHintsByRuleName = null,
        IReadOnlyDictionary<string, string>? displayNameHintsByRuleName = null)
    {
        if (ruleNames is null || ruleNames.Count == 0)
        {
            return;
        }

        try
        {
            // Trims, removes blanks and dedupes case-insensitively, keeping the first spelling,
            // then sorts so the processing order is stable. Example: [" Foo", "foo", ""] becomes
            // ["Foo"].
            var normalizedRuleNames = ruleNames
                .Where(static x => !string.IsNullOrWhiteSpace(x))
                .Select(static x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (normalizedRuleNames.Count == 0)
            {
                return;
            }

            var firewallRules = await _firewallAdapter.QueryRulesByNameAsync(normalizedRuleNames, cancellationToken);
            // When the adapter returns several rows whose names differ only by case, the last row
            // wins.
            var byRuleName = firewallRules
                .Where(static x => x is not null && !string.IsNullOrWhiteSpace(x.RuleName))
                .GroupBy(static x => x.RuleName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(static group => group.Key, static group => group.Last(), StringComparer.OrdinalIgnoreCase);

            // Only names without an exact match go through the label lookup below.
            var unresolvedLabels = normalizedRuleNames
                .Where(ruleName => !byRuleName.ContainsKey(ruleName))
                .ToList();
            var byPromptLabel = new Dictionary<string, FirewallRuleInfo>(StringComparer.OrdinalIgnoreCase);
            if (unresolvedLabels.Count > 0)
            {
                // The one label query covers both the raw names and the sanitized display-name
                // hints, so a single adapter call serves every unresolved name.
                var fallbackLabels = new HashSet<string>(unresolvedLabels, StringComparer.OrdinalIgnoreCase);
                if (displayNameHintsByRuleName is not null)
                {
                    foreach (var ruleName in unresolvedLabels)
                    {
                        if (displayNameHintsByRuleName.TryGetValue(ruleName, out var hintedDisplayName))
                        {
                            var sanitized = SanitizeExternalDisplayNameHint(hintedDisplayName, ruleName);
                            if (!string.IsNullOrWhiteSpace(sanitized))
                            {
                                _ = fallbackLabels.Add(sanitized);
                            }
                        }
                    }
                }

                var labelCandidates = await _firewallAdapter.QueryRulesByLabelAsync(fallbackLabels.ToList(), cancellationToken);
                foreach (var ruleName in unresolvedLabels)
                {
                    var labelKey = NormalizeRuleLabel(ruleName);
                    var displayKey = string.Empty;
                    if (displayNameHintsByRuleName is not null
                        && displayNameHintsByRuleName.TryGetValue(ruleName, out var hintedDisplayName))
                    {
                        // A second key from the display hint lets a row match either the rule name
                        // or the hinted display name.
                        displayKey = NormalizeRuleLabel(SanitizeExternalDisplayNameHint(hintedDisplayName, ruleName));
                    }

                    // Picks the best label match: rows carrying an app identity first, then
                    // disabled rows, then by rule name for determinism. Example: an enabled row
                    // with an identity beats a disabled row without one, because the first key
                    // decides.
                    var candidate = labelCandidates
                        .Where(row => row is not null
                                      && !string.IsNullOrWhiteSpace(row.RuleName)
                                      && (LabelMatchesRule(labelKey, row)
                                          || (!string.IsNullOrWhiteSpace(displayKey)
                                              && LabelMatchesRule(displayKey, row))))
                        .OrderByDescending(static row => !string.IsNullOrWhiteSpace(row.AppIdentity))
                        .ThenByDescending(static row => !row.Enabled)
                        .ThenBy(static row => row.RuleName, StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault();
                    if (candidate is not null)
                    {
                        byPromptLabel[ruleName] = candidate;
                    }
                }
            }

            // One timestamp is shared by every prompt touched in this batch.
            var now = DateTimeOffset.UtcNow;
            var droppedRuleNames = new List<string>();

            // The whole per-name decision runs under the lock, so a prompt and its cached hint are
            // never left out of step.
            lock (_externalRulePromptSync)
            {
                foreach (var ruleName in normalizedRuleNames)
                {
                    // An exact-name match takes precedence over a label match.
                    _ = byRuleName.TryGetValue(ruleName, out var firewallRule);
                    if (firewallRule is null)
                    {
                        _ = byPromptLabel.TryGetValue(ruleName, out firewallRule);
                    }
                    // A rule recognised as managed is never prompted; any earlier prompt and hint
                    // for it are cleared.
                    if (firewallRule is not null && IsExpectedManagedRule(firewallRule.RuleName, firewallRule.DisplayName))
                    {
                        _ = _pendingExternalRulePrompts.Remove(ruleName);
                        _ = _externalRulePromptHints.Remove(ruleName);
                        droppedRuleNames.Add(ruleName);
                        continue;
                    }

                    string? requestedAppIdentityHint = null;
                    if (appIdentityHintsByRuleName is not null)
                    {
                        _ = appIdentityHintsByRuleName.TryGetValue(ruleName, out requestedAppIdentityHint);
                    }

                    string? requestedDisplayNameHint = null;
                    if (displayNameHintsByRuleName is not null)
                    {
                        _ = displayNameHintsByRuleName.TryGetValue(ruleName, out requestedDisplayNameHint);
                    }

                    // A missing identity hint becomes an empty normalized string, so later
                    // IsNullOrWhiteSpace checks treat it as absent.
                    requestedAppIdentityHint = AppIdentity.NormalizeForStorage(requestedAppIdentityHint ?? string.Empty);
                    requestedDisplayNameHint = SanitizeExternalDisplayNameHint(requestedDisplayNameHint, ruleName);
                    // The display hint alone can mark a name as managed, even when no firewall
                    // rule was found.
                    if (IsExpectedManagedRule(ruleName, requestedDisplayNameHint))
                    {
                        _ = _pendingExternalRulePrompts.Remove(ruleName);
                        _ = _externalRulePromptHints.Remove(ruleName);
                        droppedRuleNames.Add(ruleName);
                        continue;
                    }

                    // The cached hint is used only when no live rule was found. It fills in only
                    // the hints this call did not supply.
                    if (firewallRule is null
                        && _externalRulePromptHints.TryGetValue(ruleName, out var cachedHint))
                    {
                        firewallRule = cachedHint.ToRuleInfo(ruleName);
                        if (string.IsNullOrWhiteSpace(requestedAppIdentityHint))
                        {
                            requestedAppIdentityHint = AppIdentity.NormalizeForStorage(cachedHint.AppIdentity);
                        }

                        if (string.IsNullOrWhiteSpace(requestedDisplayNameHint))
                        {
                            requestedDisplayNameHint = SanitizeExternalDisplayNameHint(cachedHint.DisplayName, ruleName);
                        }
                    }

                    // Checked again because the rule rebuilt from the cache, or the hint taken
                    // from the cache, may identify a managed rule.
                    if (IsExpectedManagedRule(ruleName, requestedDisplayNameHint)
                        || (firewallRule is not null && IsExpectedManagedRule(firewallRule.RuleName, firewallRule.DisplayName)))
                    {
                        _ = _pendingExternalRulePrompts.Remove(ruleName);
                        _ = _externalRulePromptHints.Remove(ruleName);
                        droppedRuleNames.Add(ruleName);
                        continue;
                    }

                    var hasUsefulIdentityHints = HasUsefulPromptHints(
                        requestedAppIdentityHint,
                        requestedDisplayNameHint,
                        ruleName);
                    // A rule that resolves to an unknown placeholder is treated as not found,
                    // unless the hints give something better to show.
                    if (firewallRule is not null
                        && RuleInfoLooksUnresolvedUnknown(firewallRule, ruleName)
                        && !hasUsefulIdentityHints)
                    {
                        firewallRule = null;
                    }

                    // An existing prompt is refreshed in place. It is dropped only when it still
                    // looks unknown and nothing new arrived; otherwise its hint cache is refreshed
                    // from the updated prompt.
                    if (_pendingExternalRulePrompts.TryGetValue(ruleName, out var existingPrompt))
                    {
                        existingPrompt.UpdateFrom(
                            firewallRule,
                            context,
                            now,
                            requestedAppIdentityHint,
                            requestedDisplayNameHint);
                        var promptLooksUnresolved = PromptLooksUnresolvedUnknown(existingPrompt);
                        if (promptLooksUnresolved && firewallRule is null && !hasUsefulIdentityHints)
                        {
                            _ = _pendingExternalRulePrompts.Remove(ruleName);
                            _ = _externalRulePromptHints.Remove(ruleName);
                            droppedRuleNames.Add(ruleName);
                        }
                        else if (!promptLooksUnresolved || firewallRule is not null || hasUsefulIdentityHints)
                        {
                            RememberExternalRulePromptHintLocked(
                                ruleName,
                                existingPrompt.ToRuleInfo(false),
                                requestedAppIdentityHint,
                                requestedDisplayNameHint,
                                now);
                        }

                        // Skips the creation path so the existing prompt is not replaced.
                        continue;
                    }

                    // With no rule and no useful hints there is nothing to show, so the name is
                    // not queued and its stale hint is forgotten.
                    if (firewallRule is null && !hasUsefulIdentityHints)
                    {
                        _ = _externalRulePromptHints.Remove(ruleName);
                        droppedRuleNames.Add(ruleName);
                        continue;
                    }

                    var candidatePrompt = PendingExternalRulePrompt.Create(
                        ruleName,
                        firewallRule,
                        context,
                        now,
                        requestedAppIdentityHint,
                        requestedDisplayNameHint);
                    // A freshly built prompt that still looks unknown is discarded rather than
                    // stored.
                    if (PromptLooksUnresolvedUnknown(candidatePrompt))
                    {
                        _ = _externalRulePromptHints.Remove(ruleName);
                        droppedRuleNames.Add(ruleName);
                        continue;
                    }

                    // Storing the hint alongside the prompt lets a later call rebuild the rule
                    // from the cache when the firewall query no longer returns it.
                    _pendingExternalRulePrompts[ruleName] = candidatePrompt;
                    RememberExternalRulePromptHintLocked(
                        ruleName,
                        candidatePrompt.ToRuleInfo(false),
                        requestedAppIdentityHint,
                        requestedDisplayNameHint,
                        now);
                }
            }

            if (droppedRuleNames.Count > 0)
            {
                try
                {
                    // The count covers every dropped name, but at most six names are printed.
                    // Example: 10 dropped prints "dropped 10" followed by six names.
                    Console.WriteLine(
                        $"Lockdown external prompt cleanup: dropped {droppedRuleNames.Count} unresolved rule id(s): "
                        + $"{string.Join(",", droppedRuleNames.Take(6))}");
                }
                catch
                {
                    // best-effort diagnostics only
                }

                // Dropped names are also purged from the disabled and allowed rule sets. The state
                // file is rewritten only if either removal reported a change.
                var removedDisabledRuleNames = RemoveDisabledRuleNames(droppedRuleNames);
                var removedAllowedRuleNames = RemoveAllowedExternalRuleNames(droppedRuleNames);
                if (removedDisabledRuleNames > 0 || removedAllowedRuleNames > 0)
                {
                    SaveState();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records a last-seen time for each identity that is not already allowed, then keeps the map
    /// within DetectedExternalAppsMaxCount. The allowed-key snapshot is taken before entering
    /// _detectedExternalAppsSync.
    /// </summary>
    private void TrackDetectedExternalApps(IReadOnlyCollection<string> appIdentities)
    {
        if (appIdentities is null || appIdentities.Count == 0)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var allowedKeys = SnapshotAllowedExternalAppKeys();

        lock (_detectedExternalAppsSync)
        {
            // Pruning first keeps stale entries from counting toward the size cap.
            PruneDetectedExternalAppsLocked(now);

            foreach (var appIdentity in appIdentities)
            {
                if (string.IsNullOrWhiteSpace(appIdentity))
                {
                    continue;
                }

                // Allowed status is compared in key form, but the map is keyed by the raw identity
                // string.
                if (allowedKeys.Contains(AppIdentity.NormalizeForKey(appIdentity)))
                {
                    continue;
                }

                // Seeing an identity again refreshes its timestamp, which moves it away from
                // eviction.
                _detectedExternalApps[appIdentity] = now;
            }

            // Evicts the oldest entries, breaking ties by name. Example: a cap of 100 with 103
            // entries removes the 3 earliest-seen.
            var overflow = _detectedExternalApps.Count - DetectedExternalAppsMaxCount;
            if (overflow <= 0)
            {
                return;
            }

            foreach (var entry in _detectedExternalApps
                         .OrderBy(static x => x.Value)
                         .ThenBy(static x => x.Key, StringComparer.OrdinalIgnoreCase)
                         .Take(overflow)
                         .Select(static x => x.Key)
                         .ToList())
            {
                _ = _detectedExternalApps.Remove(entry);
            }
        }
    }

    /// <summary>
    /// Called with _detectedExternalAppsSync held. Keys are collected into a list first because
    /// removing from a dictionary while enumerating it throws. An entry exactly at the cutoff is
    /// kept, since the comparison is strict.
    /// </summary>
    private void PruneDetectedExternalAppsLocked(DateTimeOffset nowUtc)
    {
        var staleBefore = nowUtc - DetectedExternalAppsRetention;
        var staleEntries = _detectedExternalApps
            .Where(x => x.Value < staleBefore)
            .Select(static x => x.Key)
            .ToList();

        foreach (var staleEntry in staleEntries)
        {
            _ = _detectedExternalApps.Remove(staleEntry);
        }
    }

    /// <summary>
    /// Case and surrounding spaces are ignored; null, empty and unknown values map to "green".
    /// Example: " RED " gives "red" and "blue" gives "green".
    /// </summary>
    private static string NormalizeRequestedMode(string? mode)
    {
        var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "red" => "red",
            "green" => "green",
            "off" => "off",
            _ => "green"
        };
    }

    private void ApplyModeConfiguration(string mode)
    {
        var normalizedMode = NormalizeRequestedMode(mode);

        lock (_sync)
        {
            // Only red keeps red; "off" is stored as green here, so the mode fields never hold
            // "off".
            _configuredMode = normalizedMode == "red" ? "red" : "green";
            if (_configuredMode == "red")
            {
                _configuredSafetyScanIntervalSeconds = RedSafetyScanIntervalSeconds;
                _configuredSignalDebounceMilliseconds = RedSignalDebounceMilliseconds;
            }
            else
            {
                _configuredSafetyScanIntervalSeconds = GreenSafetyScanIntervalSeconds;
                _configuredSignalDebounceMilliseconds = GreenSignalDebounceMilliseconds;
            }

            // Clamped to at least one second, so a zero or negative configured interval cannot
            // yield a zero-length scan interval.
            _currentSignaledSafetyScanInterval = TimeSpan.FromSeconds(Math.Max(1, _configuredSafetyScanIntervalSeconds));
        }
    }

    /// <summary>
    /// Raises target to candidate without a lock. It rereads and retries the compare-exchange until
    /// the swap succeeds or the stored value is already at least as large. Example: target is 5 and
    /// candidate is 9. If another thread stores 7 first, the exchange fails, the loop rereads 7,
    /// and it stores 9.
    /// </summary>
    private static void UpdateMax(ref long target, long candidate)
    {
        while (true)
        {
            var initial = Interlocked.Read(ref target);
            if (candidate <= initial)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref target, candidate, initial) == initial)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Non-positive input gives an empty string. Values outside DateTimeOffset's range make
    /// FromUnixTimeMilliseconds throw, which also yields empty. Valid values are formatted
    /// round-trip with a +00:00 offset.
    /// </summary>
    private static string ToUtcIso(long unixMs)
    {
        if (unixMs <= 0)
        {
            return string.Empty;
        }

        try
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToString("O");
        }
        catch
        {
            return string.Empty;
        }
    }

    private void LoadState()
    {
        try
        {
            // A missing file leaves the current in-memory state untouched.
            if (!File.Exists(_statePath))
            {
                return;
            }

            using var stream = File.OpenRead(_statePath);
            // The JSON is parsed before the lock is taken, so a malformed file fails here without
            // clearing anything.
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;

            // PascalCase and camelCase property names are both accepted for every field.
            var mode = NormalizeRequestedMode(TryGetJsonString(root, "Mode", "mode"));
            var enabled = TryGetJsonBool(root, "Enabled", "enabled");

            lock (_sync)
            {
                // Loaded lists replace the in-memory sets rather than merging into them.
                _disabledRuleNames.Clear();
                _allowedExternalApps.Clear();
                _allowedExternalAppKeys.Clear();
                _allowedExternalRuleNames.Clear();
                if (TryGetJsonArray(root, out var disabledArray, "DisabledRuleNames", "disabledRuleNames"))
                {
                    foreach (var item in disabledArray.EnumerateArray())
                    {
                        var text = item.GetString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            _ = _disabledRuleNames.Add(text);
                        }
                    }
                }

                if (TryGetJsonArray(root, out var allowExternalArray, "AllowedExternalApps", "allowedExternalApps"))
                {
                    foreach (var item in allowExternalArray.EnumerateArray())
                    {
                        var raw = item.GetString() ?? string.Empty;
                        // The identity is stored in storage form and its key in key form, so the
                        // two sets stay paired. An entry that normalizes to blank in either form
                        // is skipped.
                        var normalizedIdentity = AppIdentity.NormalizeForStorage(raw);
                        var normalizedKey = AppIdentity.NormalizeForKey(normalizedIdentity);
                        if (string.IsNullOrWhiteSpace(normalizedIdentity) || string.IsNullOrWhiteSpace(normalizedKey))
                        {
                            continue;
                        }

                        _ = _allowedExternalApps.Add(normalizedIdentity);
                        _ = _allowedExternalAppKeys.Add(normalizedKey);
                    }
                }

                if (TryGetJsonArray(root, out var externalRuleArray, "AllowedExternalRuleNames", "allowedExternalRuleNames"))
                {
                    foreach (var item in externalRuleArray.EnumerateArray())
                    {
                        var text = (item.GetString() ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            _ = _allowedExternalRuleNames.Add(text);
                        }
                    }
                }

                // A missing or unparsable Enabled value loads as false.
                _autoStartEnabled = enabled;
                // Uses the same red-or-green mapping and interval selection as
                // ApplyModeConfiguration.
                _configuredMode = mode == "red" ? "red" : "green";
                if (_configuredMode == "red")
                {
                    _configuredSafetyScanIntervalSeconds = RedSafetyScanIntervalSeconds;
                    _configuredSignalDebounceMilliseconds = RedSignalDebounceMilliseconds;
                }
                else
                {
                    _configuredSafetyScanIntervalSeconds = GreenSafetyScanIntervalSeconds;
                    _configuredSignalDebounceMilliseconds = GreenSignalDebounceMilliseconds;
                }
                _currentSignaledSafetyScanInterval = TimeSpan.FromSeconds(Math.Max(1, _configuredSafetyScanIntervalSeconds));
            }
        }
        catch
        {
            // best-effort load
        }
    }

    private void SaveState()
    {
        // The fields are snapshotted under _sync and sorted case-insensitively so the file content
        // is stable. The file I/O then runs outside the lock.
        List<string> disabled;
        List<string> allowedExternalApps;
        List<string> allowedExternalRuleNames;
        bool enabled;
        string mode;

        lock (_sync)
        {
            disabled = _disabledRuleNames.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToList();
            allowedExternalApps = _allowedExternalApps.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToList();
            allowedExternalRuleNames = _allowedExternalRuleNames.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToList();
            enabled = _autoStartEnabled;
            mode = _configuredMode;
        }

        try
        {
            var dir = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                _ = Directory.CreateDirectory(dir);
            }

            var payload = JsonSerializer.Serialize(new LockdownStateDocument(
                DisabledRuleNames: disabled,
                AllowedExternalApps: allowedExternalApps,
                AllowedExternalRuleNames: allowedExternalRuleNames,
                Enabled: enabled,
                Mode: mode,
                UpdatedAtUtc: DateTimeOffset.UtcNow.ToString("O")));

            // Writing to a temporary file and moving it over the target with overwrite means a
            // reader sees either the whole old file or the whole new one.
            var tmp = _statePath + ".tmp";
            File.WriteAllText(tmp, payload);
            File.Move(tmp, _statePath, true);
        }
        catch
        {
            // best-effort save
        }
    }

    /// <summary>
    /// Returns the first listed property whose value is a JSON string. A property present with
    /// another kind of value is skipped, and the next name is tried.
    /// </summary>
    private static string? TryGetJsonString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts JSON true and false, or strings that bool.TryParse reads case-insensitively, such as
    /// "True". Anything else falls through to the next name and finally to false.
    /// </summary>
    private static bool TryGetJsonBool(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (value.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed))
            {
                return parsed;
            }
        }

        return false;
    }

    /// <summary>
    /// array is set to default when no listed property holds a JSON array.
    /// </summary>
    private static bool TryGetJsonArray(JsonElement root, out JsonElement array, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out array)
                && array.ValueKind == JsonValueKind.Array)
            {
                return true;
            }
        }

        array = default;
        return false;
    }

    /// <summary>
    /// An explicit path is used only if it is fully qualified after environment variables are
    /// expanded. A relative or blank path falls back to lockdown_state.json in a
    /// LockdownServiceName folder under the common application data folder.
    /// </summary>
    private static string ResolveStatePath(string? explicitPath)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            var expanded = Environment.ExpandEnvironmentVariables(explicitPath);
            if (Path.IsPathFullyQualified(expanded))
            {
                return expanded;
            }
        }

        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var dir = Path.Combine(commonAppData, LockdownServiceName);
        return Path.Combine(dir, "lockdown_state.json");
    }

    private sealed partial record LockdownStateDocument(
        IReadOnlyList<string> DisabledRuleNames,
        IReadOnlyList<string> AllowedExternalApps,
        IReadOnlyList<string> AllowedExternalRuleNames,
        bool Enabled,
        string Mode,
        string UpdatedAtUtc);
}
