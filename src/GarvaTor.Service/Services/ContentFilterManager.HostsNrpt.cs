using System.Text;

namespace GarvaTor.Service.Services;

public sealed partial class ContentFilterManager
{
    private const int NrptNamespaceChunkSize = 100;
    private static readonly TimeSpan NrptScriptTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The system hosts file unless a path is given (tests pass a temporary file).
    /// </summary>
    private static string ResolveHostsFilePath(string? hostsFilePath)
    {
        if (!string.IsNullOrWhiteSpace(hostsFilePath))
        {
            return Path.GetFullPath(hostsFilePath);
        }

        return OperatingSystem.IsWindows()
            ? Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts")
            : "/etc/hosts";
    }

    /// <summary>
    /// Rewrites only the block between HostsSectionStart and HostsSectionEnd (a start marker with
    /// no end runs to the end of the file): an empty list removes it, otherwise it holds one
    /// "0.0.0.0 name" line per domain. Every other line stays as it was, and a file with no block
    /// and nothing to add is not written at all.
    /// </summary>
    private (bool Success, string Detail) SyncManagedHostsEntries(IReadOnlyCollection<string> domains)
    {
        try
        {
            var wanted = NormalizeDomains(domains);
            var text = File.Exists(_hostsFilePath) ? File.ReadAllText(_hostsFilePath) : string.Empty;
            var newline = text.Contains("\r\n", StringComparison.Ordinal) || (text.Length <= 0 && OperatingSystem.IsWindows()) ? "\r\n" : "\n";
            var kept = new List<string>();
            var inSection = false;
            var hadSection = false;
            foreach (var line in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
            {
                var trimmed = line.Trim();
                if (trimmed.Equals(HostsSectionStart, StringComparison.Ordinal))
                {
                    inSection = true;
                    hadSection = true;
                    continue;
                }

                if (inSection)
                {
                    inSection = !trimmed.Equals(HostsSectionEnd, StringComparison.Ordinal);
                    continue;
                }

                kept.Add(line);
            }

            if (!hadSection && wanted.Count <= 0)
            {
                return (true, "Hosts file holds no content filter entries.");
            }

            while (kept.Count > 0 && kept[^1].Length <= 0)
            {
                kept.RemoveAt(kept.Count - 1);
            }

            if (wanted.Count > 0)
            {
                kept.Add(HostsSectionStart);
                kept.AddRange(wanted.Select(domain => "0.0.0.0 " + domain));
                kept.Add(HostsSectionEnd);
            }

            File.WriteAllText(_hostsFilePath, kept.Count > 0 ? string.Join(newline, kept) + newline : string.Empty);
            return (true, wanted.Count > 0
                ? $"Hosts file holds {wanted.Count} content filter entr{(wanted.Count == 1 ? "y" : "ies")}."
                : "Content filter entries removed from the hosts file.");
        }
        catch (Exception ex)
        {
            return (false, $"Failed to update hosts file {_hostsFilePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Windows only (PowerShell DnsClient): removes every NRPT rule carrying NrptRuleComment, then
    /// adds rules that send the given namespaces to the unroutable 0.0.0.0, NrptNamespaceChunkSize
    /// names per rule. Elsewhere NRPT does not exist and the step reports itself skipped.
    /// </summary>
    private static (bool Success, string Detail) SyncManagedNrptRules(IReadOnlyCollection<string> domains)
    {
        if (!OperatingSystem.IsWindows())
        {
            return (true, "NRPT rules skipped: NRPT exists only on Windows.");
        }

        // Normalised names hold only letters, digits, '-', '_' and '.', so they are safe inside
        // single-quoted PowerShell strings.
        var wanted = NormalizeDomains(domains);
        var script = new StringBuilder();
        script.Append("$ErrorActionPreference='Stop';");
        script.Append($"Get-DnsClientNrptRule | Where-Object {{ $_.Comment -eq '{NrptRuleComment}' }} | ForEach-Object {{ Remove-DnsClientNrptRule -Name $_.Name -Force }};");
        var chunkNumber = 0;
        foreach (var chunk in wanted.Chunk(NrptNamespaceChunkSize))
        {
            chunkNumber++;
            var namespaces = string.Join(",", chunk.Select(domain => "'." + domain + "'"));
            script.Append($"Add-DnsClientNrptRule -Namespace @({namespaces}) -NameServers '0.0.0.0' -Comment '{NrptRuleComment}' -DisplayName '{NrptDisplayPrefix}{chunkNumber}' | Out-Null;");
        }

        script.Append("Write-Output 'OK';");
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script.ToString()));
        var result = UnboundManager.RunTool(
            "powershell.exe",
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", encoded],
            NrptScriptTimeout,
            CancellationToken.None);
        return result.Ok
            ? (true, wanted.Count > 0 ? $"NRPT rules hold {wanted.Count} namespace(s)." : "Content filter NRPT rules removed.")
            : (false, "Failed to update NRPT rules: " + result.Output);
    }
}
