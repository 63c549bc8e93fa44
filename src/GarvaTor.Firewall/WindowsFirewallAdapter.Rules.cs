using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using GarvaTor.Core.Models;
using Microsoft.Win32;

namespace GarvaTor.Firewall;

public sealed partial class WindowsFirewallAdapter
{
    /// <summary>
    /// Name of an app rule: verb, profile token, direction and a hash of what else the rule
    /// matches on, e.g. "AppBlockGUI-P1-Out-3fa9c01b2e4d5a67". The same app and settings always
    /// give the same name, so an upsert replaces its own rule; the dash layout is the one
    /// ExtractProfileTokenFromRuleName and the service's profile readers split on.
    /// </summary>
    internal static string BuildRuleName(ParsedRuleRequest request)
    {
        var verb = request.Action == RuleAction.Allow ? "AppAllowGUI" : "AppBlockGUI";
        var direction = request.Direction == RuleDirection.Inbound ? "In" : "Out";
        var material = string.Join(
            '|',
            request.Identity.Kind,
            request.Identity.Value,
            request.Protocol,
            request.LocalScopeNormalized,
            request.RemoteScopeNormalized,
            request.LocalPortsNormalized,
            request.RemotePortsNormalized).ToLowerInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)))[..16].ToLowerInvariant();
        return $"{verb}-{NormalizeProfileToken(request.ProfileToken)}-{direction}-{hash}";
    }

    /// <summary>
    /// The profile token of rule names: profile2/p2/2 give P2, profile3/p3/3 give P3, anything
    /// else, blank included, P1.
    /// </summary>
    private static string NormalizeProfileToken(string? profile)
    {
        return (profile ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "profile2" or "p2" or "2" => "P2",
            "profile3" or "p3" or "3" => "P3",
            _ => "P1"
        };
    }

    /// <summary>
    /// Reads the second dash token of a name with at least four, as BuildRuleName writes them;
    /// other names belong to P1.
    /// </summary>
    private static string ExtractProfileTokenFromRuleName(string ruleName)
    {
        var parts = (ruleName ?? string.Empty).Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length >= 4 ? NormalizeProfileToken(parts[1]) : "P1";
    }

    private static string DescribeIdentity(ParsedIdentity identity)
    {
        return $"{identity.Kind}:{identity.Value}";
    }

    /// <summary>
    /// Program paths in AppIdentity's stored form (quotes trimmed, variables expanded, device and
    /// \SystemRoot\ prefixes resolved, full path), compared without regard to case by callers.
    /// </summary>
    private static string NormalizeProgramPathForCompare(string path)
    {
        return AppIdentity.NormalizeForStorage(path);
    }

    private static string NormalizeServiceName(string serviceName)
    {
        var name = (serviceName ?? string.Empty).Trim().Trim('"').Trim();
        return name.StartsWith("svc:", StringComparison.OrdinalIgnoreCase) ? name[4..].Trim() : name;
    }

    /// <summary>
    /// The executable a service runs, from its ImagePath under
    /// HKLM\SYSTEM\CurrentControlSet\Services with arguments dropped, e.g.
    /// "%SystemRoot%\system32\svchost.exe -k netsvcs" gives C:\Windows\system32\svchost.exe.
    /// </summary>
    private static bool TryResolveServiceProgramPath(string serviceName, out string programPath)
    {
        programPath = string.Empty;
        var name = NormalizeServiceName(serviceName);
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
            var imagePath = Environment.ExpandEnvironmentVariables(key?.GetValue("ImagePath") as string ?? string.Empty).Trim();
            if (imagePath.StartsWith('"'))
            {
                var closing = imagePath.IndexOf('"', 1);
                imagePath = closing > 0 ? imagePath[1..closing] : imagePath.Trim('"');
            }
            else if (imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) is var exe and > 0)
            {
                imagePath = imagePath[..(exe + 4)];
            }

            programPath = NormalizeProgramPathForCompare(imagePath);
            return !string.IsNullOrWhiteSpace(programPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Trimmed, non-blank names, duplicates (ignoring case) dropped, first spelling kept.
    /// </summary>
    private static IReadOnlyList<string> NormalizeExactRuleNames(IReadOnlyCollection<string>? ruleNames)
    {
        return (ruleNames ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Blank, "*" and "Any" read as "ANY"; lists come out comma-separated, whether the source
    /// separated them by commas (COM, netsh) or spaces (PowerShell arrays as text).
    /// </summary>
    private static string NormalizeScopeForDisplay(string scope)
    {
        var parts = (scope ?? string.Empty).Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 || parts.Any(x => x == "*" || x.Equals("Any", StringComparison.OrdinalIgnoreCase))
            ? "ANY"
            : string.Join(",", parts);
    }

    private static string NormalizePortsForDisplay(string ports)
    {
        return NormalizeScopeForDisplay(ports);
    }

    /// <summary>
    /// Protocol names or numbers as PowerShell and netsh print them, in ToProtocolText's terms.
    /// </summary>
    private static string NormalizeProtocolFromPowerShell(string protocol)
    {
        return (protocol ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "TCP" or "6" => "TCP",
            "UDP" or "17" => "UDP",
            "ICMP" or "ICMPV4" or "1" => "ICMP",
            _ => "All"
        };
    }

    private static void LogAdapterDiagnostic(string level, string message)
    {
        Console.WriteLine($"{level} WindowsFirewallAdapter {message}");
    }

    /// <summary>
    /// One log line per event: line breaks and tabs become spaces and long texts are cut at 500
    /// characters.
    /// </summary>
    private static string SanitizeForLog(string? text)
    {
        var flat = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        return flat.Length > 500 ? flat[..500] + "..." : flat;
    }

    /// <summary>
    /// The first max names joined by commas, with "...(+N)" for the rest.
    /// </summary>
    private static string PreviewRuleNames(IEnumerable<string> ruleNames, int max)
    {
        var names = ruleNames.ToList();
        var preview = string.Join(",", names.Take(max));
        return names.Count > max ? $"{preview},...(+{names.Count - max})" : preview;
    }

    /// <summary>
    /// The reason of the innermost exception under reflection and aggregate wrappers, with the
    /// HRESULT for COM errors, whose messages alone are often generic.
    /// </summary>
    private static string ExplainException(Exception ex)
    {
        while (ex is TargetInvocationException or AggregateException && ex.InnerException is not null)
        {
            ex = ex.InnerException;
        }

        var message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message.Trim();
        return ex is COMException ? $"{message} (HRESULT 0x{ex.HResult:X8})" : message;
    }

    private static string AppendError(string? existing, string addition)
    {
        return string.IsNullOrWhiteSpace(existing) ? addition : existing + "; " + addition;
    }
}
