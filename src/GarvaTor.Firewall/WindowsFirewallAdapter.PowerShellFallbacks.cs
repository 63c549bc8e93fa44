/*
 * Queries, purges and toggles Windows Firewall rules by building PowerShell script text (or netsh
 * arguments) in C#, running it with a timeout and parsing what it prints. Values from C# enter the
 * scripts only through PsQuote or BuildPowerShellStringArray, and BuildOurRulesSelectionScript
 * supplies the rule selection that several scripts load into $rules before filtering. Script
 * output comes back either as tab-separated lines of ten fields or as compressed JSON, and is
 * turned into FirewallRuleInfo records, a name map or counts. When a script or command fails, the
 * methods return empty results or a false flag with a message rather than throwing.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarvaTor.Core;
using GarvaTor.Firewall.Models;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter : IFirewallAdapter
{
    /// <summary>
    /// Chooses one of three scripts by identity kind; all three filter $rules and print one
    /// tab-separated line per match with ten fields: name, display name, service, program, action,
    /// direction, protocol, enabled, remote address, ports. Every branch assigns script, so it is
    /// definitely assigned before the run. On success the parsed rules come back with the message
    /// "OK"; if the script fails, the flag is false and the script output becomes the message.
    /// </summary>
    private static (bool Success, IReadOnlyList<FirewallRuleInfo> Rules, string Message) QueryRulesForAppViaPowerShellDetailed(
        ParsedIdentity identity,
        CancellationToken cancellationToken)
    {
        string script;
        if (identity.Kind == IdentityKind.Service)
        {
            // Service branch: a rule matches when its service filter equals the identity value,
            // ignoring case, and rules whose service is empty or 'Any' are skipped. The program
            // field is printed empty. Ports come from LocalPort when the direction matches 'In*'
            // and from RemotePort otherwise. Each filter lookup sits in its own try/catch with -EA
            // SilentlyContinue, so under $ErrorActionPreference='Stop' a failing lookup keeps the
            // defaults 'Any', '*' and '*' instead of ending the whole script.
            script =
                "$ErrorActionPreference='Stop';" +
                BuildOurRulesSelectionScript("$rules") +
                "$target=" + PsQuote(identity.Value) + ";" +
                "foreach($r in $rules){" +
                "  $svc='';" +
                "  try{$sf=$r|Get-NetFirewallServiceFilter -EA SilentlyContinue; if($sf){$svc=[string]$sf.Service}}catch{};" +
                "  if([string]::IsNullOrWhiteSpace($svc) -or ($svc -eq 'Any')){ continue };" +
                "  if(-not $svc.Equals($target,[System.StringComparison]::OrdinalIgnoreCase)){ continue };" +
                "  $proto='Any'; $scope='*'; $ports='*';" +
                "  try{$pf=$r|Get-NetFirewallPortFilter -EA SilentlyContinue; if($pf){$proto=[string]$pf.Protocol; if(([string]$r.Direction) -like 'In*'){ $ports=[string]$pf.LocalPort } else { $ports=[string]$pf.RemotePort } }}catch{};" +
                "  try{$rf=$r|Get-NetFirewallAddressFilter -EA SilentlyContinue; if($rf -and $rf.RemoteAddress){$scope=[string]$rf.RemoteAddress}}catch{};" +
                "  if([string]::IsNullOrWhiteSpace($scope)){$scope='*'};" +
                "  if([string]::IsNullOrWhiteSpace($ports)){$ports='*'};" +
                "  Write-Output ([string]$r.Name + \"`t\" + [string]$r.DisplayName + \"`t\" + $svc + \"`t\" + '' + \"`t\" + ([string]$r.Action) + \"`t\" + ([string]$r.Direction) + \"`t\" + $proto + \"`t\" + ([string]$r.Enabled) + \"`t\" + $scope + \"`t\" + $ports)" +
                "}";
        }
        else if (identity.Kind == IdentityKind.System)
        {
            // System branch: a rule matches only when its application filter Program is the
            // literal 'System', ignoring case. The service field is printed empty, so
            // ResolveAppIdentity receives only the program.
            script =
                "$ErrorActionPreference='Stop';" +
                BuildOurRulesSelectionScript("$rules") +
                "foreach($r in $rules){" +
                "  $app='';" +
                "  try{$af=$r|Get-NetFirewallApplicationFilter -EA SilentlyContinue; if($af){$app=[string]$af.Program}}catch{};" +
                "  if(-not $app.Equals('System',[System.StringComparison]::OrdinalIgnoreCase)){ continue };" +
                "  $proto='Any'; $scope='*'; $ports='*';" +
                "  try{$pf=$r|Get-NetFirewallPortFilter -EA SilentlyContinue; if($pf){$proto=[string]$pf.Protocol; if(([string]$r.Direction) -like 'In*'){ $ports=[string]$pf.LocalPort } else { $ports=[string]$pf.RemotePort } }}catch{};" +
                "  try{$rf=$r|Get-NetFirewallAddressFilter -EA SilentlyContinue; if($rf -and $rf.RemoteAddress){$scope=[string]$rf.RemoteAddress}}catch{};" +
                "  if([string]::IsNullOrWhiteSpace($scope)){$scope='*'};" +
                "  if([string]::IsNullOrWhiteSpace($ports)){$ports='*'};" +
                "  Write-Output ([string]$r.Name + \"`t\" + [string]$r.DisplayName + \"`t\" + '' + \"`t\" + $app + \"`t\" + ([string]$r.Action) + \"`t\" + ([string]$r.Direction) + \"`t\" + $proto + \"`t\" + ([string]$r.Enabled) + \"`t\" + $scope + \"`t\" + $ports)" +
                "}";
        }
        else
        {
            // Path branch: both the target and each rule's Program go through _nw_norm, which
            // strips surrounding double quotes, expands environment variables, applies
            // GetFullPath, then trims and lowercases. If GetFullPath throws, the quote-stripped,
            // lowercased text is used instead. As a result, a quoted, mixed-case path that uses
            // %SystemRoot% compares equal to its expanded lowercase form. Blank input normalizes
            // to '', so a blank target matches rules that have no program.
            script =
                "$ErrorActionPreference='Stop';" +
                "function _nw_norm([string]$p){" +
                "   if([string]::IsNullOrWhiteSpace($p)){ return '' };" +
                "   try { $q=[Environment]::ExpandEnvironmentVariables($p.Trim('\"')); return [System.IO.Path]::GetFullPath($q).Trim().ToLowerInvariant() }" +
                "   catch { return $p.Trim('\"').ToLowerInvariant() }" +
                " };" +
                BuildOurRulesSelectionScript("$rules") +
                "$target=_nw_norm " + PsQuote(identity.Value) + ";" +
                "foreach($r in $rules){" +
                "  $app='';" +
                "  try{$af=$r|Get-NetFirewallApplicationFilter -EA SilentlyContinue; if($af){$app=[string]$af.Program}}catch{};" +
                "  if((_nw_norm $app) -ne $target){ continue };" +
                "  $proto='Any'; $scope='*'; $ports='*';" +
                "  try{$pf=$r|Get-NetFirewallPortFilter -EA SilentlyContinue; if($pf){$proto=[string]$pf.Protocol; if(([string]$r.Direction) -like 'In*'){ $ports=[string]$pf.LocalPort } else { $ports=[string]$pf.RemotePort } }}catch{};" +
                "  try{$rf=$r|Get-NetFirewallAddressFilter -EA SilentlyContinue; if($rf -and $rf.RemoteAddress){$scope=[string]$rf.RemoteAddress}}catch{};" +
                "  if([string]::IsNullOrWhiteSpace($scope)){$scope='*'};" +
                "  if([string]::IsNullOrWhiteSpace($ports)){$ports='*'};" +
                "  Write-Output ([string]$r.Name + \"`t\" + [string]$r.DisplayName + \"`t\" + '' + \"`t\" + $app + \"`t\" + ([string]$r.Action) + \"`t\" + ([string]$r.Direction) + \"`t\" + $proto + \"`t\" + ([string]$r.Enabled) + \"`t\" + $scope + \"`t\" + $ports)" +
                "}";
        }

        (bool ok, string stdout) = RunPowerShellScript(script, cancellationToken, timeoutMs: 120000);
        // The script output is passed back as the message, and no rules are returned.
        if (!ok)
        {
            return (false, Array.Empty<FirewallRuleInfo>(), stdout);
        }

        var rules = new List<FirewallRuleInfo>();
        // Each output line is parsed on its own. Lines that do not split into at least ten
        // tab-separated fields, such as blank lines or stray output, are skipped.
        foreach (string line in SplitLines(stdout))
        {
            string[] parts = line.Split('\t');
            if (parts.Length < 10)
            {
                continue;
            }

            string name = parts[0].Trim();
            string display = parts[1].Trim();
            string svc = parts[2].Trim();
            string app = parts[3].Trim();

            // 'Any' means the rule has no service or program restriction. Both values are cleared
            // so that ResolveAppIdentity sees them as absent.
            if (svc.Equals("Any", StringComparison.OrdinalIgnoreCase))
            {
                svc = string.Empty;
            }

            if (app.Equals("Any", StringComparison.OrdinalIgnoreCase))
            {
                app = string.Empty;
            }

            // Rules whose name IsBlocklistRuleName accepts are left out even when they match the
            // identity, and so are rules with a blank name.
            if (string.IsNullOrWhiteSpace(name) || IsBlocklistRuleName(name))
            {
                continue;
            }

            string appIdentity = ResolveAppIdentity(svc, app);

            // Any action other than "Block" becomes "Allow". A direction starting with "In"
            // becomes "In", and anything else becomes "Out". Enabled is true only for the text
            // "True".
            rules.Add(new FirewallRuleInfo(
                RuleName: name,
                AppIdentity: appIdentity,
                Action: parts[4].Trim().Equals("Block", StringComparison.OrdinalIgnoreCase) ? "Block" : "Allow",
                Direction: parts[5].Trim().StartsWith("In", StringComparison.OrdinalIgnoreCase) ? "In" : "Out",
                Protocol: NormalizeProtocolFromPowerShell(parts[6]),
                Enabled: parts[7].Trim().Equals("True", StringComparison.OrdinalIgnoreCase),
                Scope: NormalizeScopeForDisplay(parts[8]),
                Ports: NormalizePortsForDisplay(parts[9]),
                DisplayName: display));
        }

        return (true, rules, "OK");
    }

    /// <summary>
    /// Runs one script that deletes firewall rules (all of them, or every rule that is not a
    /// blocklist rule when preserveBlocklistRules is set), counts what is left, and prints one JSON
    /// object with removed, remaining, sample and preserved. These values fill the returned tuple,
    /// together with a summary message.
    /// </summary>
    private static (bool Ok, string Message, int RemovedCount, int RemainingCount, IReadOnlyList<string> RemainingSample, int PreservedBlocklistCount) ResetAllRulesViaPowerShell(
        CancellationToken cancellationToken,
        bool preserveBlocklistRules)
    {
        // The C# flag becomes a PowerShell literal. The script uses
        // $ErrorActionPreference='Continue' and wraps every step in try/catch, so one failing
        // removal pass does not stop the later passes or the final count. Is-BlocklistRule matches
        // the name, display name or description against fixed -like patterns and returns false
        // when all three are blank. Both the before and after snapshots use Get-NetFirewallRule
        // -All and, if that yields nothing, retry without -All. Removal runs several passes in
        // sequence: the snapshot, then fresh queries with and without -All, plus Remove -All and a
        // netsh delete-all when nothing is preserved.
        string preserveLiteral = preserveBlocklistRules ? "$true" : "$false";
        (bool ok, string stdout) = RunPowerShellScript(
            "$ErrorActionPreference='Continue';" +
            "$preserveBlocklists=" + preserveLiteral + ";" +
            "function Is-BlocklistRule([string]$name,[string]$display,[string]$desc){" +
            "  $n=[string]$name; $d=[string]$display; $x=[string]$desc;" +
            "  if([string]::IsNullOrWhiteSpace($n) -and [string]::IsNullOrWhiteSpace($d) -and [string]::IsNullOrWhiteSpace($x)){ return $false };" +
            "  return (" +
            "    $n -like 'GarvaTor-Blocklist-FireHOL-*' -or $n -like 'GarvaTor-Blocklist-Custom-*' -or $n -like 'GarvaTor-Blocklist-Feed-Allow-Out-*' -or $n -like 'GarvaTor-Spamhaus-DROP-*' -or $n -like 'GarvaTor-Spamhaus-Feed-Allow-Out-*' -or " +
            "    $d -like 'GarvaTor-Blocklist-*' -or $d -like 'GarvaTor-Spamhaus-*' -or $d -like 'GarvaTor BlockList *' -or $d -like 'GarvaTor FireHOL *' -or $d -like 'GarvaTor Blocklist *' -or $d -like 'GarvaTor Spamhaus *' -or " +
            "    $x -like 'GarvaTor-Blocklist-*' -or $x -like 'GarvaTor-Spamhaus-*' -or $x -like 'GarvaTor BlockList *' -or $x -like 'GarvaTor FireHOL *' -or $x -like 'GarvaTor Blocklist *' -or $x -like 'GarvaTor Spamhaus *'" +
            "  )" +
            "};" +
            "$before=@();try{ $before=@(Get-NetFirewallRule -All -EA SilentlyContinue) } catch {};" +
            "if(@($before).Count -eq 0){ try{ $before=@(Get-NetFirewallRule -EA SilentlyContinue) } catch {} };" +
            "if($preserveBlocklists){" +
            "  $beforeTarget=@($before | Where-Object { -not (Is-BlocklistRule ([string]$_.Name) ([string]$_.DisplayName) ([string]$_.Description)) });" +
            "} else {" +
            "  $beforeTarget=@($before);" +
            "};" +
            "$beforeCount=@($beforeTarget).Count;" +
            "if($preserveBlocklists){" +
            "  $toRemove=@($before | Where-Object { -not (Is-BlocklistRule ([string]$_.Name) ([string]$_.DisplayName) ([string]$_.Description)) });" +
            "  try{ @($toRemove) | Remove-NetFirewallRule -Confirm:$false -EA SilentlyContinue | Out-Null } catch {};" +
            "  try{ @(Get-NetFirewallRule -All -EA SilentlyContinue | Where-Object { -not (Is-BlocklistRule ([string]$_.Name) ([string]$_.DisplayName) ([string]$_.Description)) }) | Remove-NetFirewallRule -Confirm:$false -EA SilentlyContinue | Out-Null } catch {};" +
            "  try{ @(Get-NetFirewallRule -EA SilentlyContinue | Where-Object { -not (Is-BlocklistRule ([string]$_.Name) ([string]$_.DisplayName) ([string]$_.Description)) }) | Remove-NetFirewallRule -Confirm:$false -EA SilentlyContinue | Out-Null } catch {};" +
            "} else {" +
            "  try{ Remove-NetFirewallRule -All -Confirm:$false -EA SilentlyContinue | Out-Null } catch {};" +
            "  try{ @(Get-NetFirewallRule -All -EA SilentlyContinue) | Remove-NetFirewallRule -Confirm:$false -EA SilentlyContinue | Out-Null } catch {};" +
            "  try{ @(Get-NetFirewallRule -EA SilentlyContinue) | Remove-NetFirewallRule -Confirm:$false -EA SilentlyContinue | Out-Null } catch {};" +
            "  try{ & netsh advfirewall firewall delete rule name=all > $null 2>&1 } catch {};" +
            "};" +
            "$remaining=@();try{ $remaining=@(Get-NetFirewallRule -All -EA SilentlyContinue) } catch {};" +
            "if(@($remaining).Count -eq 0){ try{ $remaining=@(Get-NetFirewallRule -EA SilentlyContinue) } catch {} };" +
            "if($preserveBlocklists){" +
            "  $remainingTarget=@($remaining | Where-Object { -not (Is-BlocklistRule ([string]$_.Name) ([string]$_.DisplayName) ([string]$_.Description)) });" +
            "  $preservedCount=@($remaining | Where-Object { Is-BlocklistRule ([string]$_.Name) ([string]$_.DisplayName) ([string]$_.Description) }).Count;" +
            "} else {" +
            "  $remainingTarget=@($remaining);" +
            "  $preservedCount=0;" +
            "};" +
            "$remainingCount=@($remainingTarget).Count;" +
            "$sample=@($remainingTarget | ForEach-Object { $display=[string]$_.DisplayName; $name=[string]$_.Name; if(-not [string]::IsNullOrWhiteSpace($display)){ $display } elseif(-not [string]::IsNullOrWhiteSpace($name)){ $name } } | Where-Object { -not [string]::IsNullOrWhiteSpace($_) } | Sort-Object -Unique | Select-Object -First 20);" +
            "$removed=[Math]::Max(0, $beforeCount - $remainingCount);" +
            "[pscustomobject]@{removed=$removed; remaining=$remainingCount; sample=$sample; preserved=$preservedCount} | ConvertTo-Json -Compress -Depth 4",
            cancellationToken,
            timeoutMs: 120000);
        // The PowerShell output becomes the message, and every count is zero.
        if (!ok)
        {
            return (false, stdout, 0, 0, Array.Empty<string>(), 0);
        }

        // Missing properties default to 0. Any parse or type error, such as output that is not
        // JSON or a count that is not an Int32, lands in the catch and yields a false flag with a
        // fixed message.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(stdout);
            JsonElement root = doc.RootElement;
            int removed = root.TryGetProperty("removed", out JsonElement removedEl)
                ? removedEl.GetInt32()
                : 0;
            int remaining = root.TryGetProperty("remaining", out JsonElement remainingEl)
                ? remainingEl.GetInt32()
                : 0;
            int preservedBlocklists = root.TryGetProperty("preserved", out JsonElement preservedEl)
                ? preservedEl.GetInt32()
                : 0;

            // sample holds at most 20 sorted, unique display names, falling back to the rule name
            // when the display name is blank. A sample that is not an array, or items that are not
            // strings, leave the list empty or shorter.
            var sample = new List<string>();
            if (root.TryGetProperty("sample", out JsonElement sampleEl) &&
                sampleEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in sampleEl.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    string? value = item.GetString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        sample.Add(value);
                    }
                }
            }

            // Leftover rules still return a true Ok flag, so callers must check RemainingCount to
            // detect an incomplete purge. The script computes removed as max(0, before minus
            // remaining): with 120 rules before and 5 left, it reports 115, and the message reads
            // "Firewall purge incomplete. Deleted 115; 5 rule(s) remain." followed by the
            // examples. If more rules exist afterwards than before, removed clamps to 0.
            if (remaining > 0)
            {
                string sampleSuffix = sample.Count > 0
                    ? " Remaining examples: " + string.Join(", ", sample) + "."
                    : string.Empty;
                string preservedSuffix = preserveBlocklistRules
                    ? $" Preserved blocklist rules: {preservedBlocklists}."
                    : string.Empty;
                return (
                    true,
                    $"Firewall purge incomplete. Deleted {removed}; {remaining} rule(s) remain.{sampleSuffix}{preservedSuffix}",
                    removed,
                    remaining,
                    sample,
                    preservedBlocklists);
            }

            // In preserve mode, remaining counts only non-blocklist rules, so reaching this point
            // means every targeted rule is gone while the blocklist rules stayed.
            if (preserveBlocklistRules)
            {
                return (
                    true,
                    $"Purged non-blocklist firewall rules (deleted {removed}; preserved {preservedBlocklists} blocklist rule(s)).",
                    removed,
                    0,
                    Array.Empty<string>(),
                    preservedBlocklists);
            }

            // Full purge: the preserved count is always zero here, because the script sets it to 0
            // when nothing is preserved.
            return (true, $"Purged all firewall rules (deleted {removed}).", removed, 0, Array.Empty<string>(), 0);
        }
        catch
        {
            return (false, "Failed to parse firewall reset result.", 0, 0, Array.Empty<string>(), 0);
        }
    }

    /// <summary>
    /// Lists the names of the rules chosen by BuildOurRulesSelectionScript, skipping blank names,
    /// removing duplicates and sorting, as a compressed JSON array. The call uses a short 10-second
    /// timeout and suppresses error logging.
    /// </summary>
    private static IReadOnlyList<string> QueryOurRuleNamesViaPowerShell(CancellationToken cancellationToken)
    {
        (bool ok, string stdout) = RunPowerShellScript(
            "$ErrorActionPreference='Stop';" +
            BuildOurRulesSelectionScript("$rules") +
            "@(" +
            "$rules | ForEach-Object { [string]$_.Name } | Where-Object { -not [string]::IsNullOrWhiteSpace($_) } | Sort-Object -Unique" +
            ") | ConvertTo-Json -Compress",
            cancellationToken,
            timeoutMs: 10_000,
            suppressErrorLog: true);
        // A failed or timed-out script yields an empty list, which callers cannot tell apart from
        // having no rules.
        if (!ok)
        {
            return Array.Empty<string>();
        }

        return ParseJsonStringArray(stdout);
    }

    /// <summary>
    /// Turns rules on or off one name at a time with netsh, after
    /// TryResolveRuleNamesForNetshMutation produces the unique list of names to change. Each rule
    /// ends up changed, missing (netsh reports no matching rule) or failed. The flag is true only
    /// when nothing failed, and the count returned is the number of rules actually changed.
    /// </summary>
    private static (bool Success, string Message, int UpdatedCount) SetRulesEnabledByNameViaNetsh(
        IReadOnlyCollection<string> ruleNames,
        bool enabled,
        CancellationToken cancellationToken)
    {
        if (!TryResolveRuleNamesForNetshMutation(
                ruleNames,
                cancellationToken,
                out List<string> unique,
                out _,
                out string resolveFailure))
        {
            return (false, resolveFailure, 0);
        }

        // An empty request counts as success with zero updates.
        if (unique.Count == 0)
        {
            return (true, "No rules requested.", 0);
        }

        int changed = 0;
        int missing = 0;
        string lastFailure = string.Empty;
        foreach (string ruleName in unique)
        {
            // Cancellation is checked before each netsh call, so a cancelled batch throws partway
            // through. Rules already processed keep their new state.
            cancellationToken.ThrowIfCancellationRequested();

            (bool ok, string stdout) = RunNetshCommand(
                new[]
                {
                    "advfirewall",
                    "firewall",
                    "set",
                    "rule",
                    $"name={ruleName}",
                    "new",
                    $"enable={(enabled ? "yes" : "no")}"
                },
                cancellationToken,
                timeoutMs: 45000);

            if (ok)
            {
                changed++;
                continue;
            }

            // A "no rules match" reply counts as missing rather than as a failure, so requesting a
            // rule that does not exist does not turn the result false.
            if (IsNetshNoRulesMatch(stdout))
            {
                missing++;
                continue;
            }

            // Only the last non-blank failure output is kept, and it replaces the generated
            // message below.
            if (!string.IsNullOrWhiteSpace(stdout))
            {
                lastFailure = stdout;
            }
        }

        // Success means every name was either changed or missing. Example: 5 names with 4 changed
        // and 1 missing gives true and "Enabled 4 rule(s). 1 requested rule(s) were not found."
        if (changed + missing == unique.Count)
        {
            string message = missing <= 0
                ? $"{(enabled ? "Enabled" : "Disabled")} {changed} rule(s)."
                : $"{(enabled ? "Enabled" : "Disabled")} {changed} rule(s). {missing} requested rule(s) were not found.";
            return (true, message, changed);
        }

        // Partial success returns false but still reports the changed count. Example: 5 names, 3
        // changed, 1 missing and 1 failed with no output gives "Enabled 3 rule(s), but 1 rule(s)
        // failed."
        if (changed > 0)
        {
            string message = !string.IsNullOrWhiteSpace(lastFailure)
                ? lastFailure
                : $"{(enabled ? "Enabled" : "Disabled")} {changed} rule(s), but {unique.Count - changed - missing} rule(s) failed.";
            return (false, message, changed);
        }

        // Nothing changed and at least one rule failed. The last netsh output is used if there is
        // any; otherwise the message reports the full requested count.
        string fallbackMessage = !string.IsNullOrWhiteSpace(lastFailure)
            ? lastFailure
            : $"Failed to {(enabled ? "enable" : "disable")} {unique.Count} rule(s).";
        return (false, fallbackMessage, 0);
    }

    /// <summary>
    /// Maps each requested rule name to an identity string: 'svc:' plus the service when a service
    /// filter is set, 'system' when the program is System, or else the trimmed program path. Names
    /// are trimmed and deduplicated ignoring case before the query. Rules that are not found, or
    /// that have neither filter, are left out of the map.
    /// </summary>
    private static IReadOnlyDictionary<string, string> QueryRuleAppIdentitiesByNameViaPowerShell(
        IReadOnlyCollection<string> ruleNames,
        CancellationToken cancellationToken)
    {
        var unique = ruleNames
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Select(static x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Blank-only or empty input returns an empty map without starting PowerShell.
        if (unique.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // Each name is looked up with Get-NetFirewallRule -Name, and only the first hit is used. A
        // service filter takes precedence over a program filter, and 'Any' counts as no filter.
        string script =
            "$ErrorActionPreference='Stop';" +
            "$names=" + BuildPowerShellStringArray(unique) + ";" +
            "foreach($n in $names){" +
            "  if([string]::IsNullOrWhiteSpace($n)){ continue };" +
            "  $r=Get-NetFirewallRule -Name $n -EA SilentlyContinue | Select-Object -First 1;" +
            "  if($null -eq $r){ continue };" +
            "  $svc=''; $app='';" +
            "  try{$sf=$r|Get-NetFirewallServiceFilter -EA SilentlyContinue; if($sf){$svc=[string]$sf.Service}}catch{};" +
            "  try{$af=$r|Get-NetFirewallApplicationFilter -EA SilentlyContinue; if($af){$app=[string]$af.Program}}catch{};" +
            "  if(($svc -eq 'Any') -or [string]::IsNullOrWhiteSpace($svc)){ $svc='' };" +
            "  if(($app -eq 'Any') -or [string]::IsNullOrWhiteSpace($app)){ $app='' };" +
            "  if(-not [string]::IsNullOrWhiteSpace($svc)){ $id='svc:' + $svc.Trim() }" +
            "  elseif($app -ieq 'System'){ $id='system' }" +
            "  elseif(-not [string]::IsNullOrWhiteSpace($app)){ $id=$app.Trim() }" +
            "  else { continue };" +
            "  Write-Output ($n + \"`t\" + $id)" +
            "}";

        (bool ok, string stdout) = RunPowerShellScript(script, cancellationToken, timeoutMs: 120000);
        // A script failure returns an empty map, just as when no names matched.
        if (!ok)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in SplitLines(stdout))
        {
            // Splitting into at most two parts keeps everything after the first tab as the
            // identity.
            string[] parts = line.Split('\t', 2, StringSplitOptions.None);
            if (parts.Length < 2)
            {
                continue;
            }

            string ruleName = parts[0].Trim();
            string identity = parts[1].Trim();
            if (string.IsNullOrWhiteSpace(ruleName) || string.IsNullOrWhiteSpace(identity))
            {
                continue;
            }

            // Duplicate output lines for the same name, compared ignoring case, overwrite the
            // earlier entry.
            map[ruleName] = identity;
        }

        return map;
    }

    /// <summary>
    /// Finds rules whose normalized name or label equals any of the given labels, and returns them
    /// as FirewallRuleInfo records. Labels are normalized in C# by NormalizeRuleLabel. The script
    /// normalizes only the rule side, with Normalize-RuleLabel (lowercase, then drop every
    /// character outside a-z and 0-9), and compares that against the C# values as passed. For
    /// example, "My App (TCP-In)" becomes "myapptcpin". Both normalizations must produce the same
    /// text for matches to happen.
    /// </summary>
    private static IReadOnlyList<FirewallRuleInfo> QueryRulesByLabelViaPowerShell(
        IReadOnlyCollection<string> labels,
        CancellationToken cancellationToken)
    {
        var normalizedLabels = labels
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Select(NormalizeRuleLabel)
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // When no usable label remains, the method returns empty without running PowerShell.
        if (normalizedLabels.Count == 0)
        {
            return Array.Empty<FirewallRuleInfo>();
        }

        // The script scans Get-NetFirewallRule without -All, so its rule set can differ from the
        // reset method's -All snapshot. When the display name is blank, equals the rule name, or
        // looks like a 36-character GUID with optional braces or parentheses, and a description
        // exists, the description is used both for matching and as the display field that is
        // printed.
        string script =
            "$ErrorActionPreference='Stop';" +
            "$labels=" + BuildPowerShellStringArray(normalizedLabels) + ";" +
            "function Normalize-RuleLabel([string]$value){ if([string]::IsNullOrWhiteSpace($value)){ return '' }; return (($value.ToLowerInvariant() -replace '[^a-z0-9]+','').Trim()) };" +
            "$targets=New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase);" +
            "foreach($label in $labels){ if(-not [string]::IsNullOrWhiteSpace($label)){ [void]$targets.Add($label) } };" +
            "Get-NetFirewallRule -EA SilentlyContinue | ForEach-Object {" +
            "  $r=$_; $name=[string]$r.Name; if([string]::IsNullOrWhiteSpace($name)){ return };" +
            "  $disp=[string]$r.DisplayName;" +
            "  $desc=[string]$r.Description; if(([string]::IsNullOrWhiteSpace($disp) -or $disp -eq $name -or ($disp -match '^[\\{\\(]?[0-9A-Fa-f-]{36}[\\}\\)]?$')) -and -not [string]::IsNullOrWhiteSpace($desc)){ $disp=$desc };" +
            "  $nameNorm=Normalize-RuleLabel $name; $dispNorm=Normalize-RuleLabel $disp;" +
            "  if(( -not $targets.Contains($nameNorm)) -and ( -not $targets.Contains($dispNorm))){ return };" +
            "  $svc=''; $app=''; $proto='Any'; $scope='*'; $ports='*';" +
            "  try{$sf=$r|Get-NetFirewallServiceFilter -EA SilentlyContinue; if($sf){$svc=[string]$sf.Service}}catch{};" +
            "  try{$af=$r|Get-NetFirewallApplicationFilter -EA SilentlyContinue; if($af){$app=[string]$af.Program}}catch{};" +
            "  try{$pf=$r|Get-NetFirewallPortFilter -EA SilentlyContinue; if($pf){$proto=[string]$pf.Protocol; if(([string]$r.Direction) -like 'In*'){ $ports=[string]$pf.LocalPort } else { $ports=[string]$pf.RemotePort } }}catch{};" +
            "  try{$rf=$r|Get-NetFirewallAddressFilter -EA SilentlyContinue; if($rf -and $rf.RemoteAddress){$scope=[string]$rf.RemoteAddress}}catch{};" +
            "  if([string]::IsNullOrWhiteSpace($scope)){$scope='*'};" +
            "  if([string]::IsNullOrWhiteSpace($ports)){$ports='*'};" +
            "  Write-Output ([string]$r.Name + \"`t\" + $disp + \"`t\" + $svc + \"`t\" + $app + \"`t\" + ([string]$r.Action) + \"`t\" + ([string]$r.Direction) + \"`t\" + $proto + \"`t\" + ([string]$r.Enabled) + \"`t\" + $scope + \"`t\" + $ports)" +
            "}";

        (bool ok, string stdout) = RunPowerShellScript(script, cancellationToken, timeoutMs: 120000);
        // A script failure yields an empty list.
        if (!ok)
        {
            return Array.Empty<FirewallRuleInfo>();
        }

        var rules = new List<FirewallRuleInfo>();
        foreach (string line in SplitLines(stdout))
        {
            string[] parts = line.Split('\t');
            if (parts.Length < 10)
            {
                continue;
            }

            string name = parts[0].Trim();
            string display = parts[1].Trim();
            string svc = parts[2].Trim();
            string app = parts[3].Trim();
            if (svc.Equals("Any", StringComparison.OrdinalIgnoreCase))
            {
                svc = string.Empty;
            }

            if (app.Equals("Any", StringComparison.OrdinalIgnoreCase))
            {
                app = string.Empty;
            }

            // Unlike QueryRulesForAppViaPowerShellDetailed, this method does not filter out
            // blocklist rules; only blank names are skipped.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // Both the service and the program are passed through to ResolveAppIdentity, because a
            // label match can hit rules of either kind.
            string appIdentity = ResolveAppIdentity(svc, app);
            rules.Add(new FirewallRuleInfo(
                RuleName: name,
                AppIdentity: appIdentity,
                Action: parts[4].Trim().Equals("Block", StringComparison.OrdinalIgnoreCase) ? "Block" : "Allow",
                Direction: parts[5].Trim().StartsWith("In", StringComparison.OrdinalIgnoreCase) ? "In" : "Out",
                Protocol: NormalizeProtocolFromPowerShell(parts[6]),
                Enabled: parts[7].Trim().Equals("True", StringComparison.OrdinalIgnoreCase),
                Scope: NormalizeScopeForDisplay(parts[8]),
                Ports: NormalizePortsForDisplay(parts[9]),
                DisplayName: display));
        }

        return rules;
    }
}
