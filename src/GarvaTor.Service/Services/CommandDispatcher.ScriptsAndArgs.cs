/*
 * Supplies helper routines for the dispatcher. It reads typed values from a string-keyed argument
 * dictionary and runs powershell.exe and netsh.exe as hidden child processes, with polling
 * timeouts and cancellation. It also enables, disables or deletes Windows Firewall rules by app
 * identity through generated PowerShell scripts: the identities are sent to RunPowerShellScript as
 * Base64 JSON, and the count is read back from a final "OK:<count>" line. Other members format
 * network-health samples as JSON and local-time text, bound how many samples a query may return,
 * and memoize drop-list lookups per IP in a cache the caller owns.
 */
using System.Buffers;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Diagnostics;
using GarvaTor.Core.Models;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Collections.Concurrent;
using Microsoft.Diagnostics.Tracing.Parsers;

namespace GarvaTor.Service.Services;

public sealed partial class CommandDispatcher
{
    /// <summary>
    /// Returns the non-blank values trimmed, de-duplicated case-insensitively and sorted
    /// case-insensitively. With a positive limit the list is cut to that many entries, and "..."
    /// may then be appended, so the result can hold limit + 1 items. A limit of zero or less means
    /// no cap. Example: {" b", "B", "a", ""} with limit 1 and useEllipsis gives ["a", "..."].
    /// </summary>
    private static List<string> CompactStringList(HashSet<string> values, int limit = 0, bool useEllipsis = false)
    {
        // Trimming happens before Distinct, so " b" and "B" collapse to one entry; the one that
        // comes first in the set is kept.
        var ordered = values
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The ellipsis is only added when something was actually dropped; a list already within
        // the limit is returned unchanged.
        if (limit > 0 && ordered.Count > limit)
        {
            ordered = ordered.Take(limit).ToList();
            if (useEllipsis)
            {
                ordered.Add("...");
            }
        }

        return ordered;
    }

    /// <summary>
    /// Runs a script in a hidden, profile-free, non-interactive powershell.exe and returns whether
    /// the exit code was 0, together with trimmed stdout and stderr. A failed start, cancellation
    /// or a timeout each return Ok=false with empty stdout and a short reason in stderr.
    /// </summary>
    private static (bool Ok, string Stdout, string Stderr) RunPowerShellScript(
        string script,
        CancellationToken cancellationToken,
        int timeoutMs = 120_000)
    {
        // Use -EncodedCommand to avoid any quoting/escaping pitfalls.
        // The payload is a base64 encoded UTF-16LE PowerShell script.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script ?? string.Empty));
        // Both streams are redirected so they can be captured, which requires UseShellExecute to
        // be false.
        using var proc = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };

        try
        {
            proc.Start();
        }
        catch (Exception ex)
        {
            // A start failure, such as powershell.exe not being found, is reported in place of an
            // exception.
            return (false, string.Empty, ex.Message);
        }

        // Both streams are read asynchronously before waiting for exit. If they were not drained,
        // a child writing more than the pipe buffer holds would block and never exit.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();

        var started = DateTimeOffset.UtcNow;
        // Polls every 100 ms so cancellation and the wall-clock timeout are noticed within about a
        // tenth of a second of being due.
        while (!proc.WaitForExit(100))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                // The whole process tree is killed so child processes started by the script do not
                // outlive it. Errors from Kill, for example a process that has just exited, are
                // ignored.
                try { proc.Kill(entireProcessTree: true); } catch { }
                // Any output produced before the cancel is discarded.
                return (false, string.Empty, "Canceled");
            }
            if ((DateTimeOffset.UtcNow - started).TotalMilliseconds > timeoutMs)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return (false, string.Empty, "Timed out.");
            }
        }

        // After exit, waits up to the timeout (at least one second) for the readers to finish. A
        // stream that did not complete, or that faulted, falls back to an empty string below.
        try { Task.WaitAll(new[] { stdoutTask, stderrTask }, Math.Max(timeoutMs, 1000)); } catch { }
        var stdout = stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : string.Empty;
        var stderr = stderrTask.IsCompletedSuccessfully ? stderrTask.Result : string.Empty;
        return (proc.ExitCode == 0, (stdout ?? string.Empty).Trim(), (stderr ?? string.Empty).Trim());
    }

    /// <summary>
    /// Checks which of the expected rule names exist by scanning netsh's full rule listing. It
    /// returns only names from the expected set, compared case-insensitively and in no particular
    /// order. An empty or all-blank expected set succeeds at once without starting netsh.
    /// </summary>
    private static (bool Ok, string Info, IReadOnlyList<string> ExistingRuleNames) QueryExistingRuleNamesViaNetsh(
        IReadOnlyCollection<string> expectedRuleNames,
        CancellationToken cancellationToken,
        TimeSpan timeout)
    {
        var expected = expectedRuleNames
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (expected.Count == 0)
        {
            return (true, "No expected rules.", Array.Empty<string>());
        }

        var output = RunNetshFirewallShowAllRules(cancellationToken, timeout);
        if (!output.Ok)
        {
            // Prefers stderr as the error text, falls back to stdout, and uses a fixed message
            // when both are blank.
            var info = string.IsNullOrWhiteSpace(output.Stderr) ? output.Stdout : output.Stderr;
            if (string.IsNullOrWhiteSpace(info)) info = "netsh failed.";
            return (false, info, Array.Empty<string>());
        }

        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = new StringReader(output.Stdout ?? string.Empty);
        while (true)
        {
            var line = reader.ReadLine();
            if (line is null) break;
            var trimmed = line.Trim();
            // Only lines of the form "Rule Name: <name>" are used; every other line of the listing
            // is skipped.
            if (!trimmed.StartsWith("Rule Name:", StringComparison.OrdinalIgnoreCase)) continue;

            const string prefix = "Rule Name:";
            var name = trimmed.Substring(prefix.Length).Trim();
            // Names that appear in the listing but were not asked for are ignored. A name listed
            // more than once is counted once.
            if (!expected.Contains(name)) continue;
            found.Add(name);
        }

        // The info text reports coverage; for example, two of three expected rules found gives
        // "netsh confirmed 2 of 3 expected rule(s).".
        return (true, $"netsh confirmed {found.Count} of {expected.Count} expected rule(s).", found.ToList());
    }

    /// <summary>
    /// Runs "netsh advfirewall firewall show rule name=all" with the same start, poll, cancel and
    /// timeout handling as RunPowerShellScript. The timeout is given as a TimeSpan and raised to at
    /// least one second.
    /// </summary>
    private static (bool Ok, string Stdout, string Stderr) RunNetshFirewallShowAllRules(
        CancellationToken cancellationToken,
        TimeSpan timeout)
    {
        using var proc = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "netsh.exe",
                Arguments = "advfirewall firewall show rule name=all",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };

        try
        {
            proc.Start();
        }
        catch (Exception ex)
        {
            return (false, string.Empty, ex.Message);
        }

        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();

        var started = DateTimeOffset.UtcNow;
        // The timeout is kept in milliseconds as a double; it is capped at int.MaxValue only when
        // passed to Task.WaitAll, which takes an int.
        var timeoutMs = Math.Max(1000, timeout.TotalMilliseconds);
        while (!proc.WaitForExit(100))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return (false, string.Empty, "Canceled");
            }
            if ((DateTimeOffset.UtcNow - started).TotalMilliseconds > timeoutMs)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return (false, string.Empty, "Timed out.");
            }
        }

        try { Task.WaitAll(new[] { stdoutTask, stderrTask }, (int)Math.Min(int.MaxValue, timeoutMs)); } catch { }
        var stdout = stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : string.Empty;
        var stderr = stderrTask.IsCompletedSuccessfully ? stderrTask.Result : string.Empty;
        return (proc.ExitCode == 0, (stdout ?? string.Empty).Trim(), (stderr ?? string.Empty).Trim());
    }

    /// <summary>
    /// Turns each CR and LF into a space and trims the result, so a multi-line message becomes a
    /// single line. Null or whitespace input gives an empty string.
    /// </summary>
    private static string SanitizeLogMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        return message
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
    }

    /// <summary>
    /// Enables or disables, in one PowerShell run, the firewall rules whose names carry one of the
    /// seven prefixes listed in the script and whose service or program matches one of the given
    /// app identities. Returns the number of rules updated.
    /// </summary>
    private static (bool Ok, string Info, int UpdatedRuleCount) SetRulesEnabledForAppIdentitiesViaPowerShell(
        IReadOnlyCollection<string> appIdentities,
        bool enabled,
        CancellationToken cancellationToken)
    {
        // Batch enable/disable all managed rules that match either a service (svc:<name>)
        // or a resolved program path.
        var apps = appIdentities
            .Select(x => GarvaTor.Core.Models.AppIdentity.NormalizeForStorage(x ?? string.Empty))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (apps.Count == 0)
        {
            return (true, "No app identities provided.", 0);
        }

        // The list travels as Base64 of UTF-8 JSON. The script text then only ever contains Base64
        // characters inside its single-quoted literal, whatever characters the paths hold.
        var json = JsonSerializer.Serialize(apps);
        var jsonBytes = Encoding.UTF8.GetBytes(json);
        var jsonB64 = Convert.ToBase64String(jsonBytes);

        var enabledText = enabled ? "$true" : "$false";
        // In the script, a lone string from ConvertFrom-Json is wrapped back into an array. A rule
        // with a service filter is matched only by "svc:" plus the service name and is never
        // checked against programs. The program "System" matches the target "system"; other
        // programs are resolved to their full path with Get-Item before lookup. A rule that fails
        // to update is skipped and not counted.
        var script =
            "$ErrorActionPreference='Stop';" +
            "$appsB64='" + jsonB64 + "';" +
            "$json=[System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String($appsB64));" +
            "$apps=ConvertFrom-Json -InputObject $json;" +
            "if($null -eq $apps){$apps=@()}; if($apps -is [string]){$apps=@($apps)};" +
            "$targets=New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase);" +
            "foreach($a in $apps){ if($null -eq $a){continue}; $s=[string]$a; if([string]::IsNullOrWhiteSpace($s)){continue}; [void]$targets.Add($s.Trim()) };" +
            "if($targets.Count -le 0){ Write-Output 'OK:0'; exit 0 };" +
            "$names=New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase);" +
            "Get-NetFirewallRule -EA SilentlyContinue | ForEach-Object { " +
            " $r=$_; $name=[string]$r.Name; if([string]::IsNullOrWhiteSpace($name)){ return }; " +
            " $isOurName = ($name -like 'AppAllowGUI-*' -or $name -like 'AppBlockGUI-*' -or $name -like 'AppTempAllowGUI-*' -or $name -like 'AppTempBlockGUI-*' -or $name -like 'AppTempBlockOnceGUI-*' -or $name -like 'AppPermAllowGUI-*' -or $name -like 'AppPermBlockGUI-*'); " +
            " if(-not $isOurName){ return }; " +
            " $sf=$r | Get-NetFirewallServiceFilter -EA SilentlyContinue; " +
            " if($sf -and $sf.Service){ $id='svc:' + [string]$sf.Service; if($targets.Contains($id)){ [void]$names.Add($name) }; return }; " +
            " $af=$r | Get-NetFirewallApplicationFilter -EA SilentlyContinue; " +
            " if($af -and $af.Program){ $prog=[string]$af.Program; " +
            "   if($prog -ieq 'System'){ if($targets.Contains('system')){ [void]$names.Add($name); return } } " +
            "   else { " +
            "     try { $full=(Get-Item -LiteralPath $prog -EA SilentlyContinue).FullName; if($full){ $prog=$full } } catch {}; " +
            "     if($targets.Contains($prog)){ [void]$names.Add($name); return } " +
            "   } " +
            " }" +
            "};" +
            "$updated=0;" +
            "foreach($n in $names){ try { Set-NetFirewallRule -Name $n -Enabled " + enabledText + " -EA Stop | Out-Null; $updated++ } catch {} };" +
            "Write-Output ('OK:' + $updated);";

        // The script uses RunPowerShellScript's default two-minute timeout.
        var result = RunPowerShellScript(script, cancellationToken);
        if (!result.Ok)
        {
            var error = !string.IsNullOrWhiteSpace(result.Stderr) ? result.Stderr : (result.Stdout ?? "Failed.");
            return (false, error, 0);
        }

        // Only the last stdout line starting with "OK:" is used, so other output written by the
        // cmdlets does not affect the count.
        var lastOkLine = (result.Stdout ?? string.Empty)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault(x => x.StartsWith("OK:", StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(lastOkLine))
        {
            // The count is the text after the last colon; for example, "OK:7" parses to 7.
            var last = lastOkLine.Split(':').LastOrDefault();
            if (int.TryParse(last, out var count))
            {
                return (true, (enabled ? "Enabled" : "Disabled") + $" {count} app-matched rule(s).", count);
            }
        }

        // Exit code 0 without a parsable "OK:" line is still reported as a failure, with the raw
        // stdout as the message when there is any.
        return (false, string.IsNullOrWhiteSpace(result.Stdout) ? "Failed to update app-matched rules." : result.Stdout.Trim(), 0);
    }

    /// <summary>
    /// Deletes, in one PowerShell run, every firewall rule that matches one of the given app
    /// identities and returns how many were removed. There is no rule-name prefix filter here, so
    /// any matching rule on the machine is a candidate.
    /// </summary>
    private static (bool Ok, string Info, int RemovedRuleCount) RemoveRulesForAppIdentitiesViaPowerShell(
        IReadOnlyCollection<string> appIdentities,
        CancellationToken cancellationToken)
    {
        // Batch delete all rules that match a service (svc:<name>), a resolved program path
        // or a package family name (UWP), plus fallback matching by WindowsApps package folder
        // and by normalized rule label.
        var apps = appIdentities
            .Select(x => GarvaTor.Core.Models.AppIdentity.NormalizeForStorage(x ?? string.Empty))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (apps.Count == 0)
        {
            return (true, "No app identities provided.", 0);
        }

        var json = JsonSerializer.Serialize(apps);
        var jsonBytes = Encoding.UTF8.GetBytes(json);
        var jsonB64 = Convert.ToBase64String(jsonBytes);

        // A rule is matched, in this order, by: its service as "svc:<name>"; its application
        // filter's Program, or AppPath when Program is blank (resolved to a full path); its filter
        // Package; the rule's PackageFamilyName; and finally a label substring match. The first
        // match adds the rule's name, and a rule that fails to delete is not counted.
        var script =
            "$ErrorActionPreference='Stop';" +
            "$appsB64='" + jsonB64 + "';" +
            "$json=[System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String($appsB64));" +
            "$apps=ConvertFrom-Json -InputObject $json;" +
            "if($null -eq $apps){$apps=@()}; if($apps -is [string]){$apps=@($apps)};" +
            "$targets=New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase);" +
            "$targetPackages=New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase);" +
            "$labelTargets=New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase);" +
            "function Normalize-RuleLabel([string]$value){ if([string]::IsNullOrWhiteSpace($value)){ return '' }; return (($value.ToLowerInvariant() -replace '[^a-z0-9]+','').Trim()) };" +
            "foreach($a in $apps){ if($null -eq $a){continue}; $s=[string]$a; if([string]::IsNullOrWhiteSpace($s)){continue}; [void]$targets.Add($s.Trim()) };" +
            "foreach($t in $targets){" +
            "  if([string]::IsNullOrWhiteSpace($t)){continue};" +
            "  if(($t -notmatch '^[a-z]+:') -and ($t -notmatch '^[a-zA-Z]:\\\\') -and ($t.IndexOf('\\') -lt 0) -and ($t.IndexOf('/') -lt 0)){" +
            "    $lbl=Normalize-RuleLabel $t; if(-not [string]::IsNullOrWhiteSpace($lbl)){ [void]$labelTargets.Add($lbl) }" +
            "  }" +
            "  if($t -match '\\\\WindowsApps\\\\([^\\\\]+)\\\\'){" +
            "    $folder=$matches[1]; $first=$folder.IndexOf('_'); $last=$folder.LastIndexOf('_');" +
            "    if($first -gt 0 -and $last -gt $first){ $pfn=$folder.Substring(0,$first) + '_' + $folder.Substring($last + 1); if(-not [string]::IsNullOrWhiteSpace($pfn)){ [void]$targetPackages.Add($pfn) } }" +
            "  }" +
            "};" +
            "if($targets.Count -le 0){ Write-Output 'OK:0'; exit 0 };" +
            "$names=New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase);" +
            "Get-NetFirewallRule -EA SilentlyContinue | ForEach-Object { " +
            " $r=$_; $name=[string]$r.Name; if([string]::IsNullOrWhiteSpace($name)){ return }; " +
            " $sf=$r | Get-NetFirewallServiceFilter -EA SilentlyContinue; " +
            " if($sf -and $sf.Service){ $id='svc:' + [string]$sf.Service; if($targets.Contains($id)){ [void]$names.Add($name); return } }; " +
            " $af=$r | Get-NetFirewallApplicationFilter -EA SilentlyContinue; " +
            " if($af){" +
            "   $prog=[string]$af.Program; if([string]::IsNullOrWhiteSpace($prog)){ $prog=[string]$af.AppPath };" +
            "   if(-not [string]::IsNullOrWhiteSpace($prog)){" +
            "     if($prog -ieq 'System'){ if($targets.Contains('system')){ [void]$names.Add($name); return } } " +
            "     else { try { $full=(Get-Item -LiteralPath $prog -EA SilentlyContinue).FullName; if($full){ $prog=$full } } catch {}; if($targets.Contains($prog)){ [void]$names.Add($name); return } }" +
            "   }" +
            "   $pkg=[string]$af.Package;" +
            "   if(-not [string]::IsNullOrWhiteSpace($pkg) -and ($targets.Contains($pkg) -or $targetPackages.Contains($pkg))){ [void]$names.Add($name); return }" +
            " }" +
            " $rulePkg=[string]$r.PackageFamilyName;" +
            " if(-not [string]::IsNullOrWhiteSpace($rulePkg) -and ($targets.Contains($rulePkg) -or $targetPackages.Contains($rulePkg))){ [void]$names.Add($name); return }" +
            " if($labelTargets.Count -gt 0){" +
            "   $dispNorm=Normalize-RuleLabel ([string]$r.DisplayName);" +
            "   $nameNorm=Normalize-RuleLabel ([string]$r.Name);" +
            "   foreach($lbl in $labelTargets){ if(( -not [string]::IsNullOrWhiteSpace($dispNorm) -and $dispNorm.Contains($lbl)) -or ( -not [string]::IsNullOrWhiteSpace($nameNorm) -and $nameNorm.Contains($lbl))){ [void]$names.Add($name); return } }" +
            " }" +
            "};" +
            "$removed=0;" +
            "foreach($n in $names){ try { Remove-NetFirewallRule -Name $n -Confirm:$false -EA Stop | Out-Null; $removed++ } catch {} };" +
            "Write-Output ('OK:' + $removed);";

        // Success and count parsing follow the same "OK:<count>" protocol as
        // SetRulesEnabledForAppIdentitiesViaPowerShell.
        var result = RunPowerShellScript(script, cancellationToken);
        if (!result.Ok)
        {
            var error = !string.IsNullOrWhiteSpace(result.Stderr) ? result.Stderr : (result.Stdout ?? "Failed.");
            return (false, error, 0);
        }

        var lastOkLine = (result.Stdout ?? string.Empty)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault(x => x.StartsWith("OK:", StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(lastOkLine))
        {
            var last = lastOkLine.Split(':').LastOrDefault();
            if (int.TryParse(last, out var count))
            {
                return (true, $"Removed {count} app-matched rule(s).", count);
            }
        }

        return (false, string.IsNullOrWhiteSpace(result.Stdout) ? "Failed to remove app-matched rules." : result.Stdout.Trim(), 0);
    }

    /// <summary>
    /// Reads "fromUtc" and "toUtc" as UTC. A missing or unparsable toUtc means now, and a missing
    /// or unparsable fromUtc means 24 hours before toUtc. If from is later than to, the two are
    /// swapped, so fromUtc &lt;= toUtc always holds on return.
    /// </summary>
    private static void ParseTimeRange(Dictionary<string, string> args, out DateTimeOffset fromUtc, out DateTimeOffset toUtc)
    {
        toUtc = TryGetDateTimeOffset(args, "toUtc", out var parsedTo)
            ? parsedTo.ToUniversalTime()
            : DateTimeOffset.UtcNow;

        fromUtc = TryGetDateTimeOffset(args, "fromUtc", out var parsedFrom)
            ? parsedFrom.ToUniversalTime()
            : toUtc.AddHours(-24);

        if (fromUtc > toUtc)
        {
            (fromUtc, toUtc) = (toUtc, fromUtc);
        }
    }

    /// <summary>
    /// Formats in the machine's local time zone with a 24-hour clock and no offset; for example,
    /// 2024-03-05 14:07:09.
    /// </summary>
    private static string ToLocalDisplay(DateTimeOffset utc)
    {
        return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }

    private static string ToLocalDisplay(string utcRaw)
    {
        // Text that does not parse yields an empty string rather than an exception.
        if (!DateTimeOffset.TryParse(utcRaw, out var parsed))
        {
            return string.Empty;
        }

        return ToLocalDisplay(parsed);
    }

    /// <summary>
    /// Values below 1, including zero and negatives, show as "&lt; 1 ms". Others are rounded half
    /// away from zero; for example, 12.5 becomes "13 ms".
    /// </summary>
    private static string FormatNetworkHealthLatencyDisplay(double latencyMs)
    {
        if (latencyMs <= 0 || latencyMs < 1)
        {
            return "< 1 ms";
        }

        return $"{Math.Max(0, (int)Math.Round(latencyMs, MidpointRounding.AwayFromZero))} ms";
    }

    /// <summary>
    /// The output is false when the argument dictionary is null, the key is absent or the text is
    /// not "true" or "false" (case-insensitive). The return value tells a parsed false apart from a
    /// default one.
    /// </summary>
    private static bool TryGetBool(Dictionary<string, string> args, string key, out bool value)
    {
        value = false;
        return args is not null
               && args.TryGetValue(key, out var raw)
               && bool.TryParse(raw, out value);
    }

    /// <summary>
    /// The output stays 0 when the dictionary is null, the key is missing or the text is not an
    /// int, and the method then returns false.
    /// </summary>
    private static bool TryGetInt(Dictionary<string, string> args, string key, out int value)
    {
        value = 0;
        return args is not null
               && args.TryGetValue(key, out var raw)
               && int.TryParse(raw, out value);
    }

    /// <summary>
    /// Returns true when the result code or either extended code equals one of the three listed
    /// values; a null exception returns false.
    /// </summary>
    private static bool IsSqliteUniqueConstraintViolation(SqliteException? ex)
    {
        if (ex is null)
        {
            return false;
        }

        return ex.SqliteErrorCode == 19
               || ex.SqliteExtendedErrorCode == 1555
               || ex.SqliteExtendedErrorCode == 2067;
    }

    /// <summary>
    /// Bounds a sample query to the configured maximum and to the number of samples the time range
    /// can hold, plus a slack of four. For example, with a one-hour range and a 30 s interval, 3600
    /// / 30 = 120, plus 4 gives 124. A request for 500 then becomes 124, provided the maximum is at
    /// least that.
    /// </summary>
    private static int ClampNetworkHealthSeriesLimit(DateTimeOffset fromUtc, DateTimeOffset toUtc, int requestedLimit)
    {
        var safeLimit = Math.Clamp(requestedLimit, 1, NetworkHealthQueryMaxLimit);
        // An empty or inverted range skips the time bound and only applies the 1..max clamp.
        if (toUtc <= fromUtc)
        {
            return safeLimit;
        }

        var maxByTimeRange = (int)Math.Ceiling(
            Math.Max(0, (toUtc - fromUtc).TotalSeconds) / NetworkHealthSampleInterval.TotalSeconds
        ) + 4;
        return Math.Clamp(Math.Min(safeLimit, Math.Max(1, maxByTimeRange)), 1, NetworkHealthQueryMaxLimit);
    }

    /// <summary>
    /// Writes the rows as a JSON array of objects with id, tsLocal, success, latencyMs and error. A
    /// missing latency is written as JSON null and a null error as an empty string.
    /// </summary>
    private string SerializeNetworkHealthSeries(IReadOnlyList<NetworkHealthPingRecord> rows)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // Disposing the writer at the end of this block flushes it, so WrittenSpan is complete
        // only after the block closes.
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartArray();
            foreach (var x in rows)
            {
                json.WriteStartObject();
                json.WriteNumber("id", x.PingId);
                json.WriteString("tsLocal", ToLocalDisplay(x.TimestampUtc));
                json.WriteBoolean("success", x.Success);
                if (x.LatencyMs.HasValue) json.WriteNumber("latencyMs", x.LatencyMs.Value);
                else json.WriteNull("latencyMs");
                json.WriteString("error", x.Error ?? string.Empty);
                json.WriteEndObject();
            }
            json.WriteEndArray();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Collects blocklist levels from "levels" and "levelsCsv", split on commas, semicolons, pipes,
    /// spaces or tabs. Each number is clamped to 1..4. A single "level" key is read only when the
    /// lists gave nothing. Example: "1, 3;9" gives [1, 3, 4]. Returns false with an empty list when
    /// no level is found.
    /// </summary>
    private static bool TryGetBlocklistLevels(Dictionary<string, string> args, out IReadOnlyList<int> levels)
    {
        static void AddFromCsv(HashSet<int> sink, string raw)
        {
            foreach (var t in (raw ?? string.Empty).Split(new[] { ',', ';', '|', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (int.TryParse(t, out var n))
                {
                    // Out-of-range values are clamped rather than dropped, so 0 counts as level 1
                    // and 9 as level 4; tokens that are not numbers are skipped.
                    sink.Add(Math.Clamp(n, 1, 4));
                }
            }
        }

        var set = new HashSet<int>();
        if (TryGetString(args, "levels", out var levelsRaw))
        {
            AddFromCsv(set, levelsRaw);
        }
        if (TryGetString(args, "levelsCsv", out var levelsCsvRaw))
        {
            AddFromCsv(set, levelsCsvRaw);
        }

        if (set.Count == 0 && TryGetInt(args, "level", out var oneLevel))
        {
            set.Add(Math.Clamp(oneLevel, 1, 4));
        }

        if (set.Count == 0)
        {
            levels = Array.Empty<int>();
            return false;
        }

        // The levels come back sorted ascending and without duplicates.
        levels = set.OrderBy(x => x).ToList();
        return true;
    }

    private static bool TryGetLong(Dictionary<string, string> args, string key, out long value)
    {
        value = 0;
        return args is not null
               && args.TryGetValue(key, out var raw)
               && long.TryParse(raw, out value);
    }

    private static bool TryGetDateTimeOffset(Dictionary<string, string> args, string key, out DateTimeOffset value)
    {
        value = default;
        return args is not null
               && args.TryGetValue(key, out var raw)
               && DateTimeOffset.TryParse(raw, out value);
    }

    /// <summary>
    /// Returns the trimmed value, but reports false for a missing key or a blank value, in which
    /// case the output is an empty string.
    /// </summary>
    private static bool TryGetString(Dictionary<string, string> args, string key, out string value)
    {
        value = string.Empty;
        if (args is null || !args.TryGetValue(key, out var raw))
        {
            return false;
        }

        value = raw?.Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Like TryGetString, except that a present but blank value still returns true with an empty
    /// string, so a caller can clear a setting on purpose.
    /// </summary>
    private static bool TryGetStringAllowEmpty(Dictionary<string, string> args, string key, out string value)
    {
        value = string.Empty;
        if (args is null || !args.TryGetValue(key, out var raw))
        {
            return false;
        }

        value = raw?.Trim() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Four fixed rule names, covering inbound and outbound for two IPv6 scopes.
    /// </summary>
    private static readonly string[] Ipv6HiddenRuleNames =
    {
        "GarvaTor-IPv6-External-In",
        "GarvaTor-IPv6-External-Out",
        "GarvaTor-IPv6-All-In",
        "GarvaTor-IPv6-All-Out"
    };

    private static readonly TimeSpan RuleSummaryCacheTtl = TimeSpan.FromHours(4);
    private static readonly TimeSpan RuleSummaryRefreshInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RuleSummaryRefreshBackoff = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ManagedRuleDriftScanInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ManagedRuleDriftScanTimeout = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan ManagedRuleDriftNetshVerifyTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan ManagedRuleDriftInitialDelay = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan ForceResyncPerAppQueryTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ForceResyncBackgroundPauseDuration = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan BackgroundBusyPollInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan QueryEventsCacheTtl = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan QueryAppsCacheTtl = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan ManagedRulesCacheTtl = TimeSpan.FromSeconds(8);
    /// <summary>
    /// NetworkHealthSampleInterval is the divisor in ClampNetworkHealthSeriesLimit; at 30 seconds
    /// an hour of range maps to 120 samples.
    /// </summary>
    private static readonly TimeSpan NetworkHealthSampleInterval = TimeSpan.FromSeconds(30);
    private static readonly string[] ManagedProfiles =
    {
        "profile1",
        "profile2",
        "profile3"
    };

    private void SetQueryEventsCache(CachedQueryPayload value) => _queryEventsCache = value;

    /// <summary>
    /// Returns the drop-list match for an IP, keyed by the trimmed text and memoized in the cache
    /// the caller passes by reference. Repeated IPs within one lookup pass reach
    /// _dropManager.MatchIp only once. A blank IP returns NotListed without being cached.
    /// </summary>
    private DropManager.DropMatchResult MatchEventDropListMembership(string? ip, ref EventLookupMatchCache cache)
    {
        var key = (ip ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return DropManager.DropMatchResult.NotListed;
        }

        if (cache.listedCache.TryGetValue(key, out var existing))
        {
            return existing;
        }

        var computed = _dropManager.MatchIp(key);
        cache.listedCache[key] = computed;
        return computed;
    }

    /// <summary>
    /// Combines the level tags of a source and destination match. When both are listed, equal tags
    /// (case-insensitive) give one tag, a blank tag gives way to the other, and different tags are
    /// joined as "src,dst"; for example, "L1" and "L2" give "L1,L2". When only one side is listed,
    /// its tag is returned, and when neither is listed the result is empty.
    /// </summary>
    internal static string MergeDropListTags(DropManager.DropMatchResult src, DropManager.DropMatchResult dst)
    {
        if (src.Listed && dst.Listed)
        {
            return string.Equals(src.LevelTag, dst.LevelTag, StringComparison.OrdinalIgnoreCase)
                ? src.LevelTag
                : (string.IsNullOrWhiteSpace(src.LevelTag)
                    ? dst.LevelTag
                    : (string.IsNullOrWhiteSpace(dst.LevelTag)
                        ? src.LevelTag
                        : src.LevelTag + "," + dst.LevelTag));
        }

        if (src.Listed)
        {
            return src.LevelTag;
        }

        if (dst.Listed)
        {
            return dst.LevelTag;
        }

        return string.Empty;
    }

    /// <summary>
    /// Each setter replaces the whole cached payload reference.
    /// </summary>
    private void SetQueryMapPayloadCache(CachedQueryPayload value) => _queryMapPayloadCache = value;
    private void SetQueryAppBandwidthSeriesCache(CachedQueryPayload value) => _queryAppBandwidthSeriesCache = value;
    private void SetQueryAppsCache(CachedQueryPayload value) => _queryAppsCache = value;
}
