/*
 * Removes firewall rules by name through successive netsh, targeted PowerShell and COM passes, and
 * queries or disables rules by running generated PowerShell scripts that print JSON or
 * tab-separated text. The staged removal passes each later stage only the names the earlier stages
 * could not settle. It merges the removed, missing and remaining names into case-insensitive sets
 * and returns them sorted. The existence query is reused by a polling wait that re-checks only the
 * names still found. Names enter each script through BuildPowerShellStringArray, and a failed
 * script run yields either every candidate or an empty list, depending on the method.
 */
using GarvaTor.Firewall.Models;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    private static (
        bool Success,
        string Message,
        IReadOnlyList<string> RemovedRuleNames,
        IReadOnlyList<string> MissingRuleNames,
        IReadOnlyList<string> RemainingRuleNames,
        string Backend,
        FirewallRuleRemovalFailureKind FailureKind)
        RemoveRulesByNameInStages(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
    {
        // If name resolution fails, nothing is attempted and the result is tagged with the
        // "resolve" backend and ResolveFailure.
        if (!TryResolveRuleNamesForNetshMutation(ruleNames, cancellationToken, out var resolved, out var invalid, out var validationError))
        {
            return (false, validationError, [], [], [], "resolve", FirewallRuleRemovalFailureKind.ResolveFailure);
        }

        // With no resolvable names the call succeeds. Names that resolution rejected are still
        // reported in the missing list.
        if (resolved.Count == 0)
        {
            return (true, "No rules requested.", [], invalid, [], "resolve", FirewallRuleRemovalFailureKind.None);
        }

        var exactResult = RemoveExactRulesByNetsh(resolved, cancellationToken);
        var removedAll = new HashSet<string>(exactResult.RemovedRules, StringComparer.OrdinalIgnoreCase);
        var invalidAll = new HashSet<string>(invalid, StringComparer.OrdinalIgnoreCase);
        var remainingAll = new HashSet<string>(exactResult.RemainingRules, StringComparer.OrdinalIgnoreCase);
        // A stage counts as failed only when it reports failure and names nothing in any of its
        // lists. Any per-rule evidence means the lists are used and only the leftovers move on.
        var stageFailed = !exactResult.Success
            && exactResult.RemovedRules.Count == 0
            && exactResult.InvalidRuleNames.Count == 0
            && exactResult.RemainingRules.Count == 0;
        var failureMessage = stageFailed ? exactResult.Message : string.Empty;
        // Without netsh evidence every resolved name is retried. Otherwise only netsh's invalid
        // and remaining names go on. For example, resolved {A,B,C} where netsh removes A, leaves B
        // and calls C invalid sends [B, C] to PowerShell.
        var targetedCandidates = (stageFailed
                ? resolved.AsEnumerable()
                : exactResult.InvalidRuleNames.Concat(exactResult.RemainingRules))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (targetedCandidates.Count > 0)
        {
            var targetedResult = RemoveExactRulesByTargetedPowerShell(targetedCandidates, cancellationToken);
            var targetedEvidence = targetedResult.RemovedRules.Count > 0
                || targetedResult.InvalidRuleNames.Count > 0
                || targetedResult.RemainingRules.Count > 0;
            // A failure with no evidence marks the whole run failed, and its message is appended
            // after any earlier one with "; ".
            if (!targetedResult.Success && !targetedEvidence)
            {
                stageFailed = true;
                failureMessage = string.IsNullOrWhiteSpace(failureMessage)
                    ? targetedResult.Message
                    : failureMessage + "; " + targetedResult.Message;
            }

            // A name removed here may have been in netsh's remaining list, so it is taken out of
            // the remaining set as well as added to the removed set.
            foreach (var removed in targetedResult.RemovedRules)
            {
                removedAll.Add(removed);
                remainingAll.Remove(removed);
            }

            // If PowerShell gave evidence, only its invalid and remaining names go on to COM.
            // Otherwise every candidate it was given does. PowerShell's invalid names are not
            // added to the missing set here; COM gets the final say on them.
            var stillUnresolved = targetedEvidence
                ? targetedResult.InvalidRuleNames
                    .Concat(targetedResult.RemainingRules)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : targetedCandidates;

            if (stillUnresolved.Count > 0)
            {
                var comResult = RemoveExactRulesByCom(stillUnresolved, cancellationToken);
                var comEvidence = comResult.RemovedRules.Count > 0
                    || comResult.InvalidRuleNames.Count > 0
                    || comResult.RemainingRules.Count > 0;
                // When COM also gives no evidence, every name still unsettled is forced into the
                // remaining set and out of the missing set, so the result cannot report it as
                // absent.
                if (!comResult.Success && !comEvidence)
                {
                    stageFailed = true;
                    failureMessage = string.IsNullOrWhiteSpace(failureMessage)
                        ? comResult.Message
                        : failureMessage + "; " + comResult.Message;

                    foreach (var unresolvedName in stillUnresolved)
                    {
                        remainingAll.Add(unresolvedName);
                        invalidAll.Remove(unresolvedName);
                    }
                }

                foreach (var removed in comResult.RemovedRules)
                {
                    removedAll.Add(removed);
                    remainingAll.Remove(removed);
                }

                // COM's invalid names are accepted as missing only when COM produced evidence, and
                // they then leave the remaining set.
                IReadOnlyList<string> comInvalid = comEvidence ? comResult.InvalidRuleNames : [];
                foreach (var invalidName in comInvalid)
                {
                    invalidAll.Add(invalidName);
                    remainingAll.Remove(invalidName);
                }

                // This loop runs last, so a name that COM lists as both invalid and remaining ends
                // up remaining.
                foreach (var remainingName in comResult.RemainingRules)
                {
                    remainingAll.Add(remainingName);
                    invalidAll.Remove(remainingName);
                }
            }
        }

        var removedSorted = removedAll.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        var invalidSorted = invalidAll.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        var remainingSorted = remainingAll.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

        // Success needs no failed stage and an empty remaining list. Missing names never block
        // success.
        bool success = !stageFailed && remainingSorted.Count == 0;
        // A stage failure with a message reports that message. Otherwise the counts are reported,
        // e.g. 3 removed and 1 left gives "Removed 3 rule(s), but 1 rule(s) still remain."
        var message = success
            ? $"Removed {removedSorted.Count} rule(s)."
            : (stageFailed && !string.IsNullOrWhiteSpace(failureMessage)
                ? failureMessage
                : $"Removed {removedSorted.Count} rule(s), but {remainingSorted.Count} rule(s) still remain.");

        // A stage that failed with no evidence maps to AccessDenied. Rules left after every stage
        // answered map to NotRemovable.
        FirewallRuleRemovalFailureKind failureKind;
        if (success)
        {
            failureKind = FirewallRuleRemovalFailureKind.None;
        }
        else if (stageFailed)
        {
            failureKind = FirewallRuleRemovalFailureKind.AccessDenied;
        }
        else
        {
            failureKind = FirewallRuleRemovalFailureKind.NotRemovable;
        }

        return (success, message, removedSorted, invalidSorted, remainingSorted, "netsh/powershell/com", failureKind);
    }

    private static IReadOnlyList<string> QueryExistingRuleNamesViaPowerShell(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
    {
        // Blank entries are dropped, and duplicates that differ only in case or surrounding spaces
        // collapse into one.
        var candidates = ruleNames
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (candidates.Count == 0)
        {
            return [];
        }

        // A name containing *, ? or [ is treated as a PowerShell -like pattern matched against
        // rule Name only. Any other name is matched exactly.
        var exactNames = candidates.Where(x => !x.Contains('*') && !x.Contains('?') && !x.Contains('[')).ToList();
        var patternNames = candidates.Where(x => x.Contains('*') || x.Contains('?') || x.Contains('[')).ToList();

        // Each exact name is tried against Name, then DisplayName, then a case-insensitive
        // Description match, stopping at the first hit. Each lookup's error is swallowed so one
        // bad name does not stop the rest. Exact hits are echoed as given, while pattern hits
        // return the actual rule Names from a single full rule listing. The script prints the
        // combined list deduplicated and sorted as compact JSON.
        var resultEnvelope = RunPowerShellScript(
            "$ErrorActionPreference='Stop';" +
            "$exact=" + BuildPowerShellStringArray(exactNames) + ";" +
            "$patterns=" + BuildPowerShellStringArray(patternNames) + ";" +
            "$present=[System.Collections.Generic.List[string]]::new();" +
            "if(@($exact).Count -gt 0){" +
            "  try{" +
            "    foreach($n in @($exact)){" +
            "      if([string]::IsNullOrWhiteSpace($n)){ continue };" +
            "      $found=$false;" +
            "      try{ if(@(Get-NetFirewallRule -Name $n -EA SilentlyContinue).Count -gt 0){ $found=$true } } catch {};" +
            "      if(-not $found){ try{ if(@(Get-NetFirewallRule -DisplayName $n -EA SilentlyContinue).Count -gt 0){ $found=$true } } catch {} };" +
            "      if(-not $found){ try{ if(@(Get-NetFirewallRule -EA SilentlyContinue | Where-Object { ([string]$_.Description) -ieq $n }).Count -gt 0){ $found=$true } } catch {} };" +
            "      if($found){ [void]$present.Add($n.Trim()) }" +
            "    }" +
            "  } catch {}" +
            "};" +
            "if(@($patterns).Count -gt 0){" +
            "  $all=@();" +
            "  try{ $all=@(Get-NetFirewallRule -EA SilentlyContinue) } catch {};" +
            "  foreach($pat in @($patterns)){" +
            "    if([string]::IsNullOrWhiteSpace($pat)){ continue };" +
            "    foreach($r in @($all | Where-Object { ([string]$_.Name) -like $pat })){ if($null -eq $r){ continue }; $rn=[string]$r.Name; if(-not [string]::IsNullOrWhiteSpace($rn)){ [void]$present.Add($rn.Trim()) } }" +
            "  }" +
            "};" +
            "@($present) | Sort-Object -Unique | ConvertTo-Json -Compress",
            cancellationToken,
            timeoutMs: 120000,
            throwOnTimeout: false);

        // When the script fails, every candidate is returned, so callers treat all of them as
        // still present rather than gone.
        if (!resultEnvelope.Success)
        {
            return candidates;
        }

        return ParseJsonStringArray(resultEnvelope.Json);
    }    

    /// <summary>
    /// Polls until none of the names is found or the attempts run out, and returns the names still
    /// present.
    /// </summary>
    private static IReadOnlyList<string> WaitForRulesToDisappearViaPowerShell(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken,
        int maxAttempts = 3,
        int delayMs = 120)
    {
        var remaining = QueryExistingRuleNamesViaPowerShell(ruleNames, cancellationToken);
        // The first query always runs. With the defaults there are at most 3 queries and 2 waits
        // of 120 ms each.
        var attempts = Math.Max(1, maxAttempts);
        for (int i = 1; i < attempts && remaining.Count > 0; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The wait blocks the calling thread and lasts at least 25 ms. Cancellation during the
            // wait throws out of the method.
            Task.Delay(Math.Max(25, delayMs), cancellationToken).GetAwaiter().GetResult();
            // Only the previous leftovers are re-queried. Because pattern matches came back as
            // concrete rule Names, later passes check those names exactly.
            remaining = QueryExistingRuleNamesViaPowerShell(remaining, cancellationToken);
        }

        return remaining;
    }

    /// <summary>
    /// Disables every enabled rule that is neither allowed by name, by pattern or by app identity,
    /// nor recognized as this application's own rule, and returns the names it disabled.
    /// </summary>
    private static (bool Success, string Message, IReadOnlyList<string> DisabledRuleNames) DisableEnabledNonGarvaTorRulesViaPowerShell(
        IReadOnlyCollection<string> allowedAppKeys,
        IReadOnlyCollection<string> allowedRuleNames,
        CancellationToken cancellationToken)
    {
        // A null collection is treated as empty.
        var allowed = (allowedAppKeys ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var allowedRuleCandidates = (allowedRuleNames ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Here only * and ? mark a pattern. A name containing [ is matched exactly, unlike in the
        // existence query.
        var allowedRuleExact = allowedRuleCandidates
            .Where(x => !x.Contains('*') && !x.Contains('?'))
            .ToList();

        var allowedRulePatterns = allowedRuleCandidates
            .Where(x => x.Contains('*') || x.Contains('?'))
            .ToList();

        // _nw_norm maps "svc:" keys to a lowercased service name and keeps "system" as is. Any
        // other key is quote-stripped, environment-expanded, turned into a full path and
        // lowercased, so "%SystemRoot%\x.exe" and its expanded form compare equal. For each
        // enabled rule, allowed names and patterns are skipped. A placeholder display name (blank,
        // equal to Name, or a 36-character hex-and-dash string) is replaced by the description.
        // Rules marked as this application's own by name, display, description or group prefix are
        // also skipped. The identity comes from the service filter, then a program of "System",
        // then the program path. A matched allowed identity keeps the rule; otherwise it is
        // disabled, and a failure on one rule is ignored.
        var resultEnvelope = RunPowerShellScript(
            "$ErrorActionPreference='Stop';" +
            "function _nw_norm([string]$v){  " +
            "  if([string]::IsNullOrWhiteSpace($v)){ return '' };  " +
            "  $s=$v.Trim();  " +
            "  if($s.StartsWith('svc:',[System.StringComparison]::OrdinalIgnoreCase)){ return ('svc:' + $s.Substring(4).Trim().ToLowerInvariant()) };  " +
            "  if($s.Equals('system',[System.StringComparison]::OrdinalIgnoreCase)){ return 'system' };  " +
            "  try { $q=[Environment]::ExpandEnvironmentVariables($s.Trim('\"')); return [System.IO.Path]::GetFullPath($q).Trim().ToLowerInvariant() }  " +
            "  catch { return $s.Trim('\"').ToLowerInvariant() } " +
            "};" +
            "$allowKeys=" + BuildPowerShellStringArray(allowed) + ";" +
            "$allowRuleNames=" + BuildPowerShellStringArray(allowedRuleExact) + ";" +
            "$allowRulePatterns=" + BuildPowerShellStringArray(allowedRulePatterns) + ";" +
            "$allowSet=[System.Collections.Generic.HashSet[string]]::new([System.StringComparer]::OrdinalIgnoreCase);" +
            "$allowRuleSet=[System.Collections.Generic.HashSet[string]]::new([System.StringComparer]::OrdinalIgnoreCase);" +
            "foreach($k in @($allowKeys)){ if(-not [string]::IsNullOrWhiteSpace($k)){ [void]$allowSet.Add((_nw_norm $k)) } };" +
            "foreach($n in @($allowRuleNames)){ if(-not [string]::IsNullOrWhiteSpace($n)){ [void]$allowRuleSet.Add($n.Trim()) } };" +
            "$disabled=[System.Collections.Generic.List[string]]::new();" +
            "$all=Get-NetFirewallRule -EA SilentlyContinue;" +
            "foreach($r in @($all)){  " +
            "  if($null -eq $r){ continue };  " +
            "  if(([string]$r.Enabled) -ne 'True'){ continue };  " +
            "  $name=[string]$r.Name;  " +
            "  if([string]::IsNullOrWhiteSpace($name)){ continue };  " +
            "  if($allowRuleSet.Contains($name.Trim())){ continue };  " +
            "  $allowedByPattern=$false;  " +
            "  foreach($pat in @($allowRulePatterns)){ if(-not [string]::IsNullOrWhiteSpace($pat) -and ($name -like $pat)){ $allowedByPattern=$true; break } };  " +
            "  if($allowedByPattern){ continue };  " +
            "  $group=[string]$r.Group;  " +
            "  $disp=[string]$r.DisplayName;  " +
            "  $desc=[string]$r.Description;  " +
            "  if(([string]::IsNullOrWhiteSpace($disp) -or $disp -eq $name -or ($disp -match '^[\\{\\(]?[0-9A-Fa-f-]{36}[\\}\\)]?$')) -and -not [string]::IsNullOrWhiteSpace($desc)){ $disp=$desc };  " +
            "  $isOurName = ($name -like 'AppAllowGUI-*' -or $name -like 'AppBlockGUI-*' -or $name -like 'AppTempAllowGUI-*' -or $name -like 'AppTempBlockGUI-*' -or $name -like 'AppTempBlockOnceGUI-*' -or $name -like 'PortBlockGUI-*' -or $name -like 'GarvaTor-*');  " +
            "  $isOurDisplay = ($disp -like 'AppAllowGUI-*' -or $disp -like 'AppBlockGUI-*' -or $disp -like 'AppTempAllowGUI-*' -or $disp -like 'AppTempBlockGUI-*' -or $disp -like 'AppTempBlockOnceGUI-*' -or $disp -like 'PortBlockGUI-*' -or $disp -like 'GarvaTor-*' -or $disp -like 'GarvaTor *' -or $desc -like 'GarvaTor-*' -or $desc -like 'GarvaTor *');  " +
            "  $isOurGroup = (-not [string]::IsNullOrWhiteSpace($group)) -and (" +
            "    $group -ieq " + PsQuote(PrimaryRuleGroup) + " -or " +
            "    $group -ieq " + PsQuote(LegacyRuleGroup) + " -or " +
            "    $group -like '*" + PrimaryRuleGroup.Replace("'", "''") + "*' -or " +
            "    $group -like '*" + LegacyRuleGroup.Replace("'", "''") + "*' " +
            "  );  " +
            "  if($isOurName -or $isOurDisplay -or $isOurGroup){ continue };  " +
            "  $svc=''; $app=''; $id='';  " +
            "  try{$sf=$r|Get-NetFirewallServiceFilter -EA SilentlyContinue; if($sf){$svc=[string]$sf.Service}}catch{};  " +
            "  try{$af=$r|Get-NetFirewallApplicationFilter -EA SilentlyContinue; if($af){$app=[string]$af.Program}}catch{};  " +
            "  if(($svc -eq 'Any') -or [string]::IsNullOrWhiteSpace($svc)){ $svc='' };  " +
            "  if(($app -eq 'Any') -or [string]::IsNullOrWhiteSpace($app)){ $app='' };  " +
            "  if(-not [string]::IsNullOrWhiteSpace($svc)){ $id='svc:' + $svc.Trim() }  " +
            "  elseif($app -ieq 'System'){ $id='system' }  " +
            "  elseif(-not [string]::IsNullOrWhiteSpace($app)){ $id=$app.Trim() };  " +
            "  if((-not [string]::IsNullOrWhiteSpace($id)) -and $allowSet.Contains((_nw_norm $id))){ continue };  " +
            "  try{ Set-NetFirewallRule -Name $name -Enabled False -EA Stop | Out-Null; [void]$disabled.Add($name) } catch{}" +
            "};" +
            "@($disabled) | Sort-Object -Unique | ConvertTo-Json -Compress",
            cancellationToken,
            timeoutMs: 120000,
            throwOnTimeout: false);

        // On failure the envelope's Json text is passed through as the message and no disabled
        // names are reported.
        if (!resultEnvelope.Success)
        {
            return (false, resultEnvelope.Json, []);
        }

        var disabledNames = ParseJsonStringArray(resultEnvelope.Json);
        return (true, $"Disabled {disabledNames.Count} non-GarvaTor rule(s).", disabledNames);
    }

    /// <summary>
    /// Looks up each name by exact rule Name only, with no DisplayName fallback, and keeps the
    /// first match per name.
    /// </summary>
    private static IReadOnlyList<FirewallRuleInfo> QueryRulesByNameViaPowerShell(IReadOnlyCollection<string> ruleNames, CancellationToken cancellationToken)
    {
        var names = ruleNames
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (names.Count == 0)
        {
            return [];
        }

        // The script writes one tab-separated line per found rule with ten fields: name, display,
        // service, program, action, direction, protocol, enabled, remote address and ports. Ports
        // come from LocalPort for inbound rules and RemotePort otherwise. When a filter is
        // unavailable, protocol defaults to Any, and scope and ports default to '*'.
        var scriptResult = RunPowerShellScript(
            "$ErrorActionPreference='Stop';" +
            "$names=" + BuildPowerShellStringArray(names) + ";" +
            "foreach($n in $names){" +
            "  if([string]::IsNullOrWhiteSpace($n)){ continue };" +
            "  $r=Get-NetFirewallRule -Name $n -EA SilentlyContinue | Select-Object -First 1;" +
            "  if($null -eq $r){ continue };" +
            "  $disp=[string]$r.DisplayName; $desc=[string]$r.Description; if(([string]::IsNullOrWhiteSpace($disp) -or $disp -eq [string]$r.Name -or ($disp -match '^[\\{\\(]?[0-9A-Fa-f-]{36}[\\}\\)]?$')) -and -not [string]::IsNullOrWhiteSpace($desc)){ $disp=$desc };" +
            "  $svc=''; $app=''; $proto='Any'; $scope='*'; $ports='*';" +
            "  try{$sf=$r|Get-NetFirewallServiceFilter -EA SilentlyContinue; if($sf){$svc=[string]$sf.Service}}catch{};" +
            "  try{$af=$r|Get-NetFirewallApplicationFilter -EA SilentlyContinue; if($af){$app=[string]$af.Program}}catch{};" +
            "  try{$pf=$r|Get-NetFirewallPortFilter -EA SilentlyContinue; if($pf){$proto=[string]$pf.Protocol; if(([string]$r.Direction) -like 'In*'){ $ports=[string]$pf.LocalPort } else { $ports=[string]$pf.RemotePort } }}catch{};" +
            "  try{$rf=$r|Get-NetFirewallAddressFilter -EA SilentlyContinue; if($rf -and $rf.RemoteAddress){$scope=[string]$rf.RemoteAddress}}catch{};" +
            "  if([string]::IsNullOrWhiteSpace($scope)){$scope='*'};" +
            "  if([string]::IsNullOrWhiteSpace($ports)){$ports='*'};" +
            "  $line = [string]$r.Name + \"`t\" + $disp + \"`t\" + $svc + \"`t\" + $app + \"`t\" + ([string]$r.Action) + \"`t\" + ([string]$r.Direction) + \"`t\" + $proto + \"`t\" + ([string]$r.Enabled) + \"`t\" + $scope + \"`t\" + $ports;" +
            "  Write-Output $line" +
            "}",
            cancellationToken,
            timeoutMs: 120000,
            throwOnTimeout: false);

        // A failed run returns an empty list, which looks the same as no rules being found.
        if (!scriptResult.Success)
        {
            return [];
        }

        var list = new List<FirewallRuleInfo>();
        // The script prints plain lines, not JSON, so the Json field is split into lines here.
        foreach (var line in SplitLines(scriptResult.Json))
        {
            var fields = line.Split('\t');
            // Lines with fewer than ten fields are skipped without error.
            if (fields.Length < 10)
            {
                continue;
            }

            var name = fields[0].Trim();
            var displayName = fields[1].Trim();
            var svc = fields[2].Trim();
            var app = fields[3].Trim();
            // "Any" from a filter means no service or program restriction, so it becomes empty
            // before the identity is resolved.
            if (svc.Equals("Any", StringComparison.OrdinalIgnoreCase))
            {
                svc = string.Empty;
            }
            if (app.Equals("Any", StringComparison.OrdinalIgnoreCase))
            {
                app = string.Empty;
            }

            var actionText = fields[4].Trim();
            // Any action other than Block is reported as Allow, and any direction not starting
            // with "In" as Out.
            var action = actionText.Equals("Block", StringComparison.OrdinalIgnoreCase) ? "Block" : "Allow";
            var directionText = fields[5].Trim();
            var direction = directionText.StartsWith("In", StringComparison.OrdinalIgnoreCase) ? "In" : "Out";
            var protocol = NormalizeProtocolFromPowerShell(fields[6]);
            var enabled = fields[7].Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
            var scope = NormalizeScopeForDisplay(fields[8]);
            var ports = NormalizePortsForDisplay(fields[9]);
            var appIdentity = ResolveAppIdentity(svc, app);

            // A rule with a blank name is dropped, because the name is the key callers use for
            // later changes.
            if (!string.IsNullOrWhiteSpace(name))
            {
                list.Add(new FirewallRuleInfo(name, appIdentity, action, direction, protocol, enabled, scope, ports, displayName));
            }
        }

        return list;
    }

    /// <summary>
    /// Queries rules for one app identity and logs the elapsed time, and the failure message on a
    /// failed query.
    /// </summary>
    private (bool Success, IReadOnlyList<FirewallRuleInfo> Rules, string Message) TryQueryRulesForAppCore(string appIdentity, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An identity that cannot be parsed returns success with no rules and a message rather
        // than a failure, so callers see an empty result.
        if (!TryParseIdentity(appIdentity, out var identity, out _))
        {
            return (true, [], "Invalid or empty app identity.");
        }

        // The timing covers only the PowerShell query, not identity parsing.
        var sw = Stopwatch.StartNew();
        var result = QueryRulesForAppViaPowerShellDetailed(identity, cancellationToken);
        sw.Stop();
        if (result.Success)
        {
            LogAdapterDiagnostic(
                "DEBUG",
                $"query-app-rules finish identity={DescribeIdentity(identity)} count={result.Rules.Count} elapsedMs={sw.ElapsedMilliseconds}");
        }
        else
        {
            // The failure message is passed through SanitizeForLog before it is logged at WARN
            // level.
            LogAdapterDiagnostic(
                "WARN",
                $"query-app-rules failed identity={DescribeIdentity(identity)} elapsedMs={sw.ElapsedMilliseconds} message={SanitizeForLog(result.Message)}");
        }

        return result;
    }

    /// <summary>
    /// Wrapper without logging that turns a failed query into an empty list, so failure and no
    /// matching rules look alike.
    /// </summary>
    private static IReadOnlyList<FirewallRuleInfo> QueryRulesForAppViaPowerShell(ParsedIdentity identity, CancellationToken cancellationToken)
    {
        var result = QueryRulesForAppViaPowerShellDetailed(identity, cancellationToken);
        return result.Success ? result.Rules : [];
    }
}
