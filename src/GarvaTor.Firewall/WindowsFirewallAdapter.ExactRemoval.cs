/*
 * Resolves requested firewall rule names and deletes rules by exact name, either through netsh or
 * through one generated PowerShell script. The resolver keeps names without wildcard characters as
 * given. It expands patterns containing *, ? or [ against the rule names read from the firewall
 * policy object, and reports patterns that match nothing as missing. Each removal method trims the
 * names, drops blank ones and removes case-insensitive duplicates. Each returns a tuple of
 * success, message, removed names, names not found and names still present. Cancellation is
 * checked between rules and rethrown rather than turned into an error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;

namespace GarvaTor.Firewall;

[SupportedOSPlatform("windows")]
public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    /// <summary>
    /// Returns false only when the rules collection cannot be obtained or a non-cancellation
    /// exception occurs; in that case error holds the explanation and resolvedRuleNames may already
    /// contain the exact names.
    /// </summary>
    private static bool TryResolveRuleNamesForNetshMutation(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken,
        out List<string> resolvedRuleNames,
        out List<string> missingRuleNames,
        out string error)
    {
        // The out lists are set before any work, so every return path, including the failing ones,
        // leaves them non-null.
        resolvedRuleNames = [];
        missingRuleNames = [];
        error = string.Empty;

        // A null collection counts as empty; " Block A " and "block a" collapse to one entry,
        // keeping the first spelling seen.
        var requested = (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (requested.Count == 0)
        {
            return true;
        }

        // Names without pattern characters pass straight through; whether such a rule exists is
        // not checked here.
        foreach (var exact in requested.Where(x => !x.Contains('*') && !x.Contains('?') && !x.Contains('[')))
        {
            resolvedRuleNames.Add(exact);
        }

        var wildcards = requested
            .Where(x => x.Contains('*') || x.Contains('?') || x.Contains('['))
            .ToList();
        // On this early return the exact names keep their request order; sorting happens only on
        // the wildcard path below.
        if (wildcards.Count == 0)
        {
            return true;
        }

        try
        {
            var policy = CreatePolicy();

            if (!TryGetRulesCollection((object)policy, out var rules, out var rulesError))
            {
                error = rulesError ?? "Firewall rules collection is unavailable.";
                return false;
            }

            var allSafeRuleNames = new List<string>();
            // All rule names are read once so that each pattern scans an in-memory list instead of
            // enumerating the policy again; rules with blank names are skipped.
            foreach (var rule in (IEnumerable)EnumerateRules(policy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var safeName = SafeString(GetDynamicProperty(rule, "Name"));
                if (string.IsNullOrWhiteSpace(safeName))
                {
                    continue;
                }

                allSafeRuleNames.Add(safeName.Trim());
            }

            foreach (var wildcard in wildcards)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var matched = false;
                // One pattern can match many rules, and a rule matched by two patterns is added
                // twice, for example "Garva*" and "*Tor" both matching "GarvaTor"; the Distinct
                // below removes the repeat.
                foreach (var safeName in allSafeRuleNames)
                {
                    if (!WildcardRuleNameMatch(safeName, wildcard))
                    {
                        continue;
                    }

                    matched = true;
                    resolvedRuleNames.Add(safeName);
                }

                // Only patterns land in the missing list; unmatched exact names are never reported
                // by this method.
                if (!matched)
                {
                    missingRuleNames.Add(wildcard);
                }
            }

            resolvedRuleNames = resolvedRuleNames
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            missingRuleNames = missingRuleNames
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is propagated unchanged, while every other exception becomes error text
            // and a false result.
            throw;
        }
        catch (Exception ex)
        {
            error = ExplainException(ex);
            return false;
        }
    }

    /// <summary>
    /// Runs one netsh delete per name in case-insensitive alphabetical order and sorts each outcome
    /// into removed, not found or failed. Not-found names go into the InvalidRuleNames slot and do
    /// not affect Success. Failed names go into RemainingRules and make Success false.
    /// </summary>
    private static (bool Success, string Message, IReadOnlyList<string> RemovedRules, IReadOnlyList<string> InvalidRuleNames, IReadOnlyList<string> RemainingRules)
        RemoveExactRulesByNetsh(
            IReadOnlyCollection<string> exactRuleNames,
            CancellationToken cancellationToken)
    {
        var exact = exactRuleNames
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (exact.Count == 0)
        {
            return (true, "No rules requested.", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        }

        var removed = new List<string>();
        var notFound = new List<string>();
        var failed = new List<string>();
        var firstFailedMessage = string.Empty;
        foreach (var ruleName in exact.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each rule gets its own 45-second timeout, so the worst case grows with the count:
            // ten stuck deletions can take up to 450 seconds.
            var deleted = RunNetshCommand(
                ["advfirewall", "firewall", "delete", "rule", $"name={ruleName}"],
                cancellationToken,
                timeoutMs: 45000);
            if (deleted.Ok)
            {
                removed.Add(ruleName);
                continue;
            }

            // A failed command whose output is netsh's no-match text counts as an absent rule, not
            // a failure.
            if (IsNetshNoRulesMatch(deleted.Output))
            {
                notFound.Add(ruleName);
                continue;
            }

            failed.Add(ruleName);
            if (!string.IsNullOrWhiteSpace(deleted.Output))
            {
                firstFailedMessage = deleted.Output;
            }
        }

        var success = failed.Count == 0;
        // Example: three rules removed and one failed with blank output gives "Removed 3 rule(s),
        // but 1 rule(s) still remain."
        var message = success
            ? $"Removed {removed.Count} rule(s)."
            : string.IsNullOrWhiteSpace(firstFailedMessage)
                ? $"Removed {removed.Count} rule(s), but {failed.Count} rule(s) still remain."
                : firstFailedMessage;
        return (success, message, removed, notFound, failed);
    }

    /// <summary>
    /// Deletes all names in a single PowerShell run with one 120-second timeout, then reads the
    /// three result lists from the JSON the script prints.
    /// </summary>
    private static (bool Success, string Message, IReadOnlyList<string> RemovedRules, IReadOnlyList<string> InvalidRuleNames, IReadOnlyList<string> RemainingRules)
        RemoveExactRulesByTargetedPowerShell(
            IReadOnlyCollection<string> exactRuleNames,
            CancellationToken cancellationToken)
    {
        var exact = exactRuleNames
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (exact.Count == 0)
        {
            return (true, "No rules requested.", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        }

        // The script finds which requested names exist, with lookup errors suppressed, and records
        // the rest as missing. It tries one bulk removal and falls back to removing names one at a
        // time. It then queries again, so "removed" means targets no longer found, not commands
        // that reported success.
        var script = "$ErrorActionPreference='Stop';" +
                     "$exact=" + BuildPowerShellStringArray(exact) + ";" +
                     "$existing=[System.Collections.Generic.HashSet[string]]::new([System.StringComparer]::OrdinalIgnoreCase);" +
                     "$missing=[System.Collections.Generic.List[string]]::new();" +
                     "$remaining=[System.Collections.Generic.List[string]]::new();" +
                     "try{" +
                     "  foreach($r in @(Get-NetFirewallRule -Name $exact -EA SilentlyContinue)){" +
                     "    if($null -eq $r){ continue };" +
                     "    $rn=[string]$r.Name;" +
                     "    if(-not [string]::IsNullOrWhiteSpace($rn)){ [void]$existing.Add($rn.Trim()) }" +
                     "  }" +
                     "} catch {};" +
                     "foreach($n in @($exact)){" +
                     "  if(-not [string]::IsNullOrWhiteSpace($n) -and -not $existing.Contains($n.Trim())){ [void]$missing.Add($n.Trim()) }" +
                     "};" +
                     "$targetNames=@($existing | Sort-Object -Unique);" +
                     "if(@($targetNames).Count -gt 0){" +
                     "  try{ Remove-NetFirewallRule -Name $targetNames -Confirm:$false -EA Stop | Out-Null }" +
                     "  catch { foreach($n in @($targetNames)){ try{ Remove-NetFirewallRule -Name $n -Confirm:$false -EA SilentlyContinue | Out-Null } catch{} } };" +
                     "  try{" +
                     "    foreach($r in @(Get-NetFirewallRule -Name $targetNames -EA SilentlyContinue)){" +
                     "      if($null -eq $r){ continue };" +
                     "      $rn=[string]$r.Name;" +
                     "      if(-not [string]::IsNullOrWhiteSpace($rn)){ [void]$remaining.Add($rn.Trim()) }" +
                     "    }" +
                     "  } catch {};" +
                     "};" +
                     "$removed=[System.Collections.Generic.List[string]]::new();" +
                     "foreach($n in @($targetNames)){ if(-not $remaining.Contains($n)){ [void]$removed.Add($n) } };" +
                     "[pscustomobject]@{ removed=@($removed | Sort-Object -Unique); missing=@($missing | Sort-Object -Unique); remaining=@($remaining | Sort-Object -Unique) } | ConvertTo-Json -Compress -Depth 4";

        // If the run itself fails, the output becomes the message and all lists are empty, so the
        // caller cannot tell which rules were already deleted.
        var result = RunPowerShellScript(script, cancellationToken, timeoutMs: 120000);
        if (!result.Ok)
        {
            return (false, result.Output, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        }

        try
        {
            // A property absent from the JSON yields an empty list instead of an error.
            using var doc = JsonDocument.Parse(result.Output);
            var root = doc.RootElement;
            var removed = root.TryGetProperty("removed", out var removedEl)
                ? ParseJsonStringArray(removedEl.GetRawText())
                : Array.Empty<string>();
            var missing = root.TryGetProperty("missing", out var missingEl)
                ? ParseJsonStringArray(missingEl.GetRawText())
                : Array.Empty<string>();
            var remaining = root.TryGetProperty("remaining", out var remainingEl)
                ? ParseJsonStringArray(remainingEl.GetRawText())
                : Array.Empty<string>();
            // Success depends only on rules still present; missing names do not fail the call.
            // Example: three requested, one missing and two deleted gives success with "Removed 2
            // rule(s)."
            var success = remaining.Count == 0;
            var message = success
                ? $"Removed {removed.Count} rule(s)."
                : $"Removed {removed.Count} rule(s), but {remaining.Count} rule(s) still remain.";
            return (success, message, removed, missing, remaining);
        }
        catch
        {
            // Any output that does not parse as the expected JSON is reported as a failure with
            // empty lists, even though the script may already have deleted rules.
            return (false, "Failed to parse rule removal result.", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        }
    }
}
