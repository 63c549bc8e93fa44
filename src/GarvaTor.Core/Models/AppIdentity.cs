/*
 * Turns app identifiers into one canonical stored form, a lowercase key form and a display text.
 * The identifiers are program paths, "svc:" service names, "system", and a pseudo form that joins
 * a host path to a detail string. NormalizeForStorage picks the case by prefix. Pseudo values are
 * parsed and rebuilt, so the host path is normalized and the detail is trimmed and escaped.
 * Program paths go through NormalizeProgramPath, which expands environment variables and strips NT
 * prefixes. It also maps \Device\ paths to drive letters, using a table built once from
 * QueryDosDevice and cached under a lock.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GarvaTor.Core.Models;

public static class AppIdentity
{
    /// <summary>
    /// Pseudo values have the shape prefix + host path + "|" + escaped detail. BuildRundll32Pseudo
    /// writes them and TryParseRundll32Pseudo reads them back.
    /// </summary>
    private const string Rundll32Prefix = "r32:";
    private static readonly object DeviceMapSync = new();
    /// <summary>
    /// Null until the first GetDeviceMap call. After that the same list is returned and never
    /// rebuilt, so drive letters mounted later are not seen.
    /// </summary>
    private static IReadOnlyList<(string DevicePrefix, string DriveRoot)>? _deviceMapCache;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

    /// <summary>
    /// Null, empty or whitespace input gives an empty string. A pseudo value that fails to parse,
    /// such as one with an empty detail, falls through to path normalization.
    /// </summary>
    public static string NormalizeForStorage(string? appValue)
    {
        var value = (appValue ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Rebuilding re-normalizes the host and re-encodes the detail, so equivalent pseudo values
        // are stored identically.
        if (TryParseRundll32Pseudo(value, out var hostPath, out var detail))
        {
            return BuildRundll32Pseudo(hostPath, detail);
        }

        if (value.StartsWith("svc:", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is rewritten in lowercase and only the name is trimmed, e.g. " SVC:
            // Dnscache " becomes "svc:Dnscache".
            return "svc:" + value[4..].Trim();
        }

        if (value.Equals("system", StringComparison.OrdinalIgnoreCase))
        {
            return "system";
        }

        return NormalizeProgramPath(value);
    }

    public static string NormalizeForKey(string? appValue)
    {
        // The key is case-insensitive while the stored form keeps its case.
        return NormalizeForStorage(appValue).ToLowerInvariant();
    }

    public static string ToDisplay(string? appValue)
    {
        // For example, "svc:Dnscache" shows as "svchost.exe [Dnscache]", and plain paths show in
        // their normalized form.
        var normalized = NormalizeForStorage(appValue);
        if (TryParseRundll32Pseudo(normalized, out var hostPath, out var detail))
        {
            var exeName = System.IO.Path.GetFileName(hostPath);
            return string.IsNullOrWhiteSpace(exeName) ? $"rundll32.exe -> {detail}" : $"{exeName} -> {detail}";
        }

        if (normalized.StartsWith("svc:", StringComparison.OrdinalIgnoreCase))
        {
            var svc = normalized[4..].Trim();
            return $"svchost.exe [{svc}]";
        }

        if (normalized.Equals("system", StringComparison.OrdinalIgnoreCase))
        {
            return "System";
        }

        return normalized;
    }

    public static bool TryParseRundll32Pseudo(string? appValue, out string hostPath, out string detail)
    {
        hostPath = string.Empty;
        detail = string.Empty;

        var value = (appValue ?? string.Empty).Trim();
        if (!value.StartsWith(Rundll32Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var payload = value[Rundll32Prefix.Length..];
        var separator = payload.IndexOf('|');
        // Only the first "|" splits the value, and it must be neither the first nor the last
        // payload character, so both parts are non-empty.
        if (separator <= 0 || separator >= payload.Length - 1)
        {
            return false;
        }

        var rawHost = payload[..separator];
        var rawDetail = payload[(separator + 1)..];
        var normalizedHost = NormalizeProgramPath(rawHost);
        var normalizedDetail = DecodePseudoDetail(rawDetail);
        if (string.IsNullOrWhiteSpace(normalizedHost) || string.IsNullOrWhiteSpace(normalizedDetail))
        {
            return false;
        }

        hostPath = normalizedHost;
        detail = normalizedDetail;
        return true;
    }

    /// <summary>
    /// If either part normalizes to empty, only the normalized host is returned, which is a plain
    /// path rather than a pseudo value. For example, a host C:\Windows\System32\rundll32.exe with
    /// detail "a|b" gives "r32:C:\Windows\System32\rundll32.exe|a%7Cb".
    /// </summary>
    public static string BuildRundll32Pseudo(string hostPath, string detail)
    {
        var normalizedHost = NormalizeProgramPath(hostPath);
        var normalizedDetail = NormalizePseudoDetail(detail);
        if (string.IsNullOrWhiteSpace(normalizedHost) || string.IsNullOrWhiteSpace(normalizedDetail))
        {
            return normalizedHost;
        }

        return Rundll32Prefix + normalizedHost + "|" + EncodePseudoDetail(normalizedDetail);
    }

    public static string GetRuleTarget(string? appValue)
    {
        // For pseudo values the detail is dropped, so rules apply to the host program.
        return TryParseRundll32Pseudo(appValue, out var hostPath, out _)
            ? hostPath
            : NormalizeForStorage(appValue);
    }

    private static string NormalizeProgramPath(string? raw)
    {
        // Whitespace is trimmed before quotes are stripped. Environment variables are expanded
        // before '/' becomes '\'.
        var value = (raw ?? string.Empty).Trim().Trim('"');
        value = Environment.ExpandEnvironmentVariables(value).Replace('/', '\\');
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Both NT prefixes are four characters long, e.g. "\??\C:\x.exe" becomes "C:\x.exe".
        if (value.StartsWith("\\??\\", StringComparison.Ordinal) || value.StartsWith("\\\\?\\", StringComparison.Ordinal))
        {
            value = value[4..];
        }

        if (value.StartsWith("\\SystemRoot\\", StringComparison.OrdinalIgnoreCase))
        {
            // If SystemRoot is not set, the path is left unchanged.
            var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
            if (!string.IsNullOrWhiteSpace(systemRoot))
            {
                value = System.IO.Path.Combine(systemRoot, value["\\SystemRoot\\".Length..]);
            }
        }
        else if (value.StartsWith("\\Device\\", StringComparison.OrdinalIgnoreCase))
        {
            // The map is sorted longest prefix first, so \Device\HarddiskVolume10 is tried before
            // \Device\HarddiskVolume1.
            foreach (var pair in GetDeviceMap())
            {
                if (!value.StartsWith(pair.DevicePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var remainder = value[pair.DevicePrefix.Length..];
                // A separator is added so the drive root "C:" is not joined straight onto a name.
                if (!string.IsNullOrEmpty(remainder) && remainder[0] != '\\' && remainder[0] != '/')
                {
                    remainder = "\\" + remainder;
                }

                value = pair.DriveRoot + remainder;
                break;
            }
        }

        // Only fully qualified paths are resolved, which collapses "." and ".." segments. Bare
        // names like "app.exe" are not resolved against the current directory.
        try
        {
            if (System.IO.Path.IsPathFullyQualified(value))
            {
                value = System.IO.Path.GetFullPath(value);
            }
        }
        catch
        {
            // Keep the original path when normalization is not possible.
        }

        return value;
    }

    private static IReadOnlyList<(string DevicePrefix, string DriveRoot)> GetDeviceMap()
    {
        lock (DeviceMapSync)
        {
            if (_deviceMapCache is not null)
            {
                return _deviceMapCache;
            }

            var mapped = new List<(string DevicePrefix, string DriveRoot)>();
            try
            {
                var buffer = new StringBuilder(8192);
                // Each drive letter from A to Z is queried. Letters with no mapping return zero
                // and are skipped.
                for (var i = 0; i < 26; i++)
                {
                    var drive = $"{(char)('A' + i)}:";
                    buffer.Clear();
                    if (QueryDosDevice(drive, buffer, buffer.Capacity) == 0U)
                    {
                        continue;
                    }

                    var raw = buffer.ToString();
                    // The buffer can hold several null-separated targets, and only the first is
                    // kept.
                    var nullIndex = raw.IndexOf('\0');
                    if (nullIndex >= 0)
                    {
                        raw = raw[..nullIndex];
                    }

                    // Dropping the trailing backslash lets the prefix match both the device root
                    // and the paths under it.
                    raw = raw.Trim().TrimEnd('\\');
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        mapped.Add((raw, drive));
                    }
                }
            }
            catch
            {
                // Ignore device map query failures.
            }

            // The list is cached even if the query loop failed partway, so a partial map is never
            // retried.
            mapped.Sort((left, right) => right.DevicePrefix.Length.CompareTo(left.DevicePrefix.Length));
            _deviceMapCache = mapped;
            return _deviceMapCache;
        }
    }

    private static string NormalizePseudoDetail(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // CR and LF become spaces so the detail stays on one line.
        return normalized.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
    }

    private static string EncodePseudoDetail(string? value)
    {
        try
        {
            // Escaping removes "|" from the encoded detail, which keeps the first "|" in the
            // payload as the separator. The fallback escapes only "|".
            return Uri.EscapeDataString(value ?? string.Empty);
        }
        catch
        {
            return (value ?? string.Empty).Replace("|", "%7C", StringComparison.Ordinal);
        }
    }

    private static string DecodePseudoDetail(string? value)
    {
        try
        {
            return NormalizePseudoDetail(Uri.UnescapeDataString(value ?? string.Empty));
        }
        catch
        {
            // The fallback reverses only the "|" escape, mirroring the fallback in
            // EncodePseudoDetail.
            return NormalizePseudoDetail((value ?? string.Empty).Replace("%7C", "|", StringComparison.OrdinalIgnoreCase));
        }
    }
}
