/*
 * Decides whether this machine holds a valid license and keeps that decision in a JSON state file.
 * An activation code is Base64URL text wrapping a JSON envelope whose payload is verified against
 * an embedded RSA public key before it is trusted, and the payload must name a machine hash equal
 * to the SHA-256 of this computer's identity. Codes arrive either through ActivateCode or from
 * seed files dropped next to the state file, the service binary or the common data folder. Each
 * status query re-checks the seed files, decodes the stored code again, rewrites the stored
 * binding if it disagrees with the payload, and builds a fresh snapshot. All access to the
 * in-memory state goes through one lock, and every save writes the whole state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GarvaTor.Service.Services;

public sealed class LicenseManager
{
    /// <summary>
    /// PKCS#1 public key used only to verify activation-code signatures; codes can be checked here
    /// but not produced.
    /// </summary>
    private const string PublicKeyPem = """
-----BEGIN RSA PUBLIC KEY-----
MIIBCgKCAQEAvNcZ0sQNHeSTsxC1AkHrFCoQkynMMrwzbl04T0NLPKbOxFG0g7EH
ea35kWyi6FUq2wIAv+9xIN5Brp9rxnQ9f3h06Nz0OLYFmEdsJZxJmDx5BIJG3/Qq
fQLFI8DJuU5kPVAUwUc6JyGmApUF4Qxr//ovXNvczv0CaL6meoWab28ynCsoVaEZ
lQsrwKMp3re0b3i1yG3l6kbZ5KSYLj2vQurLa4Lgmx/6+TZ5EgQI2OVm4Ffoft79
zU7GOUOf4fH9jZ/mv5YVljHwgTo8PYn0BmBzKc6MKnvgIsIKenjaL23w/MOS958N
WnE1RzdCBiwjJgQ35QiH1JNGm4s41re+rwIDAQAB
-----END RSA PUBLIC KEY-----
""";

    /// <summary>
    /// Absolute path fixed at construction; seed lookup also searches its directory.
    /// </summary>
    private readonly string _statePath;
    /// <summary>
    /// In-memory copy of the state file, changed only under _sync and written back whole by
    /// SaveStateLocked.
    /// </summary>
    private LicenseStateDocument _state;
    private readonly object _sync = new();
    /// <summary>
    /// Message from the most recent failed save, cleared on success, so ActivateCode can report why
    /// persisting failed.
    /// </summary>
    private string _lastSaveErrorMessage = string.Empty;

    /// <summary>
    /// Order matters: the path must be resolved before loading, and state must be loaded before the
    /// seed check can see whether a valid code is already stored.
    /// </summary>
    public LicenseManager(string? statePath = null)
    {
        _statePath = ResolveStatePath(statePath);
        _state = LoadState();
        TryApplySeedLicenseCodeIfPresent();
    }

    /// <summary>
    /// Each call re-checks seed files, so a seed dropped while the service runs is picked up on the
    /// next status query. The nested lock inside the seed check is fine because C# locks are
    /// reentrant for the same thread.
    /// </summary>
    public LicenseStatusSnapshot GetStatus()
    {
        lock (_sync)
        {
            TryApplySeedLicenseCodeIfPresent();
            return BuildStatusSnapshot(DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// The blank check uses the whitespace-stripped text, but decoding receives the raw input so
    /// the candidate search can still pull a token out of surrounding text. The machine check is
    /// repeated here so a mismatched code is rejected before it replaces the stored one.
    /// </summary>
    public LicenseActivationResult ActivateCode(string activationCode)
    {
        var normalizedCode = NormalizeActivationCode(activationCode);
        if (string.IsNullOrWhiteSpace(normalizedCode))
        {
            return new LicenseActivationResult(
                false,
                "Paste an activation code first.",
                GetStatus());
        }

        var inputCode = normalizedCode;
        if (!TryDecodeActivationCodeCandidates(activationCode, out inputCode, out var payload, out var error))
        {
            return new LicenseActivationResult(false, error, GetStatus());
        }

        lock (_sync)
        {
            // Mode is only used to pick the fallback customer name and the wording of the success
            // message.
            var mode = NormalizeLicenseMode(payload.Mode);
            var currentHash = GetCurrentMachineHash();
            var payloadHash = NormalizeMachineHash(payload.MachineHash);
            // A verified payload without a hash is refused instead of being bound to whatever
            // machine activates it.
            if (string.IsNullOrWhiteSpace(payloadHash))
            {
                return new LicenseActivationResult(
                    false,
                    "This activation code is not machine-bound. Request a machine-bound activation code.",
                    BuildStatusSnapshot(DateTimeOffset.UtcNow));
            }

            if (!MachineHashEquals(payloadHash, currentHash))
            {
                return new LicenseActivationResult(
                    false,
                    "This activation code is for a different computer.",
                    BuildStatusSnapshot(DateTimeOffset.UtcNow));
            }

            // Previous values are kept so a failed save can restore them, keeping memory in step
            // with the file on disk.
            var previousActivationCode = _state.ActivationCode;
            var previousBoundHash = _state.BoundMachineHash;
            var previousLicenseId = _state.BoundLicenseId;
            var previousUpdatedAt = _state.UpdatedAtUtc;

            _state.ActivationCode = inputCode;
            _state.BoundMachineHash = payloadHash;
            _state.BoundLicenseId = payload.LicenseId;
            _state.UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O");

            if (!SaveStateLocked())
            {
                _state.ActivationCode = previousActivationCode;
                _state.BoundMachineHash = previousBoundHash;
                _state.BoundLicenseId = previousLicenseId;
                _state.UpdatedAtUtc = previousUpdatedAt;
                var saveDetail = string.IsNullOrWhiteSpace(_lastSaveErrorMessage)
                    ? "unable to write license state."
                    : $"unable to write license state ({_lastSaveErrorMessage}).";
                return new LicenseActivationResult(false, $"Activation failed: {saveDetail}", BuildStatusSnapshot(DateTimeOffset.UtcNow));
            }

            // Customer name comes from the email first, then the payload's customer, then "Trial"
            // or "Licensed".
            var customer = ResolvePayloadCustomer(payload, mode == "trial" ? "Trial" : "Licensed");
            return new LicenseActivationResult(
                true,
                $"Activated {mode} license for {customer}.",
                BuildStatusSnapshot(DateTimeOffset.UtcNow));
        }
    }

    /// <summary>
    /// Always goes through GetStatus, so every protected action sees a freshly decoded status that
    /// includes any newly dropped seed file.
    /// </summary>
    public bool IsProtectedActionAllowed(out LicenseStatusSnapshot status)
    {
        status = GetStatus();
        return status.IsActive;
    }

    /// <summary>
    /// Builds the status as a cascade: no stored code gives "unlicensed", an undecodable or expired
    /// code gives "invalid" with the decode error, a payload without a machine hash gives
    /// "invalid", a payload for another machine gives "machine_mismatch", and otherwise the license
    /// is active. Callers must hold _sync, since this may rewrite and save the binding.
    /// </summary>
    private LicenseStatusSnapshot BuildStatusSnapshot(DateTimeOffset nowUtc)
    {
        var currentHash = GetCurrentMachineHash();
        var code = NormalizeActivationCode(_state.ActivationCode);
        if (string.IsNullOrWhiteSpace(code))
        {
            return new LicenseStatusSnapshot(
                false,
                "unlicensed",
                false,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                0,
                string.Empty,
                "No license found. Install via the website trial link or paste an activation code.",
                currentHash,
                NormalizeMachineHash(_state.BoundMachineHash),
                true);
        }

        // TryDecodeActivationCode already rejects expired payloads, so a lapsed code normally
        // lands here with the message "Activation code is already expired."
        if (!TryDecodeActivationCode(code, out var payload, out var error))
        {
            return new LicenseStatusSnapshot(
                false,
                "invalid",
                false,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                0,
                string.Empty,
                string.IsNullOrWhiteSpace(error) ? "Activation code is invalid." : error,
                currentHash,
                NormalizeMachineHash(_state.BoundMachineHash),
                true);
        }

        var expires = ParseUtcIsoOrDefault(payload.ExpiresUtc);
        // Seconds left are floored and clamped at zero below; for example 90.7 seconds remaining
        // is reported as 90.
        var remaining = expires - nowUtc;
        if (remaining <= TimeSpan.Zero)
        {
            return new LicenseStatusSnapshot(
                false,
                "expired",
                false,
                ResolvePayloadCustomer(payload, "Licensed"),
                payload.Email,
                payload.Edition,
                payload.LicenseId,
                string.Empty,
                string.Empty,
                ToUtcIso(expires),
                0,
                string.Join(",", payload.Features),
                "License expired. Paste a renewed activation code to continue.",
                currentHash,
                NormalizeMachineHash(_state.BoundMachineHash),
                true);
        }

        var mode = NormalizeLicenseMode(payload.Mode);
        var payloadHash = NormalizeMachineHash(payload.MachineHash);
        if (string.IsNullOrWhiteSpace(payloadHash))
        {
            return new LicenseStatusSnapshot(
                false,
                "invalid",
                false,
                ResolvePayloadCustomer(payload, "Licensed"),
                payload.Email,
                payload.Edition,
                payload.LicenseId,
                string.Empty,
                string.Empty,
                ToUtcIso(expires),
                Math.Max(0, (long)Math.Floor(remaining.TotalSeconds)),
                string.Join(",", payload.Features),
                "Activation code is not machine-bound.",
                currentHash,
                NormalizeMachineHash(_state.BoundMachineHash),
                false);
        }

        // The stored binding is treated as a cache of the payload's hash and license id, not as an
        // independent check; the payload always wins.
        var boundHash = NormalizeMachineHash(_state.BoundMachineHash);
        var canonicalBoundHash = payloadHash;
        var stateChanged = false;

        if (!MachineHashEquals(boundHash, payloadHash))
        {
            // Self-heal stale bindings (for example after reinstall) as long as this
            // same machine presents a valid signed machine-bound payload.
            canonicalBoundHash = payloadHash;
            stateChanged = true;
        }
        // License ids are compared case-insensitively, with null treated as empty, so only a real
        // change causes a save.
        if (!string.Equals(_state.BoundLicenseId ?? string.Empty, payload.LicenseId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            stateChanged = true;
        }

        if (stateChanged)
        {
            _state.BoundMachineHash = canonicalBoundHash;
            _state.BoundLicenseId = payload.LicenseId;
            _state.UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O");
            // The save result is ignored; if it fails the corrected binding lives only in memory
            // and the same repair is attempted on the next query.
            SaveStateLocked();
        }

        // The actual machine check compares the signed payload hash with this computer's hash, so
        // a code copied from another computer still fails here even though the stored binding was
        // just rewritten.
        if (!MachineHashEquals(canonicalBoundHash, currentHash))
        {
            return new LicenseStatusSnapshot(
                false,
                "machine_mismatch",
                false,
                ResolvePayloadCustomer(payload, "Licensed"),
                payload.Email,
                payload.Edition,
                payload.LicenseId,
                string.Empty,
                string.Empty,
                ToUtcIso(expires),
                Math.Max(0, (long)Math.Floor(remaining.TotalSeconds)),
                string.Join(",", payload.Features),
                "This license is bound to a different computer.",
                currentHash,
                canonicalBoundHash,
                false);
        }

        var isTrial = string.Equals(mode, "trial", StringComparison.OrdinalIgnoreCase);
        var customer = ResolvePayloadCustomer(payload, isTrial ? "Trial" : "Licensed");
        // Edition falls back to "trial" or "paid" by mode, matching the defaults
        // TryDecodeActivationCode already applies.
        var edition = string.IsNullOrWhiteSpace(payload.Edition)
            ? (isTrial ? "trial" : "paid")
            : payload.Edition;
        var message = isTrial
            ? $"Trial license for {customer} until {expires:O}"
            : $"Licensed to {customer} until {expires:O}";

        return new LicenseStatusSnapshot(
            true,
            mode,
            isTrial,
            customer,
            payload.Email,
            edition,
            payload.LicenseId,
            string.Empty,
            string.Empty,
            ToUtcIso(expires),
            Math.Max(0, (long)Math.Floor(remaining.TotalSeconds)),
            string.Join(",", payload.Features),
            message,
            currentHash,
            canonicalBoundHash,
            true);
    }

    /// <summary>
    /// Decodes in two layers: the outer Base64URL text becomes a UTF-8 JSON envelope with Payload
    /// and Signature strings, each Base64URL again. The signature is checked as RSA PKCS#1 v1.5
    /// over SHA-256 of the raw payload bytes, and only after that is the payload parsed as JSON.
    /// Any thrown exception, such as bad Base64, malformed JSON or a key import failure, is turned
    /// into a false result carrying the exception message.
    /// </summary>
    private bool TryDecodeActivationCode(string code, out LicensePayloadDocument payload, out string error)
    {
        payload = new LicensePayloadDocument();
        error = "Invalid activation code.";
        try
        {
            var codeBytes = Base64UrlDecode(code);
            var codeText = Encoding.UTF8.GetString(codeBytes);
            var envelope = JsonSerializer.Deserialize<ActivationCodeEnvelope>(codeText, CaseInsensitiveJson);
            if (envelope is null || string.IsNullOrWhiteSpace(envelope.Payload) || string.IsNullOrWhiteSpace(envelope.Signature))
            {
                error = "Activation code is incomplete.";
                return false;
            }

            var payloadBytes = Base64UrlDecode(envelope.Payload);
            var signatureBytes = Base64UrlDecode(envelope.Signature);

            // A new RSA instance is created and the key imported on every call, and it is disposed
            // when the method returns.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            var verified = rsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            if (!verified)
            {
                error = "Activation code signature is not valid.";
                return false;
            }

            // Mode, email and machine hash are normalized here so later comparisons need no
            // further cleanup; missing customer and edition get defaults derived from the email or
            // mode.
            payload = JsonSerializer.Deserialize<LicensePayloadDocument>(payloadBytes, CaseInsensitiveJson)
                      ?? new LicensePayloadDocument();
            payload.Mode = NormalizeLicenseMode(payload.Mode);
            payload.Email = NormalizeEmail(payload.Email);
            payload.MachineHash = NormalizeMachineHash(payload.MachineHash);
            if (string.IsNullOrWhiteSpace(payload.Customer) && !string.IsNullOrWhiteSpace(payload.Email))
            {
                payload.Customer = payload.Email;
            }
            if (string.IsNullOrWhiteSpace(payload.Customer))
            {
                payload.Customer = string.Equals(payload.Mode, "trial", StringComparison.OrdinalIgnoreCase)
                    ? "Trial"
                    : "Licensed";
            }
            if (string.IsNullOrWhiteSpace(payload.Edition))
            {
                payload.Edition = string.Equals(payload.Mode, "trial", StringComparison.OrdinalIgnoreCase)
                    ? "trial"
                    : "paid";
            }
            if (string.IsNullOrWhiteSpace(payload.ExpiresUtc))
            {
                error = "Activation code payload is incomplete.";
                return false;
            }

            // An unparsable expiry becomes DateTimeOffset.MinValue, so it is reported as already
            // expired rather than as a missing field.
            if (ParseUtcIsoOrDefault(payload.ExpiresUtc) <= DateTimeOffset.UtcNow)
            {
                error = "Activation code is already expired.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Tries candidates longest first and stops at the first one that decodes and verifies. On
    /// total failure the error is the one from the last candidate tried, or the default text when
    /// no candidate was produced.
    /// </summary>
    private bool TryDecodeActivationCodeCandidates(
        string rawInput,
        out string acceptedCode,
        out LicensePayloadDocument payload,
        out string error)
    {
        acceptedCode = string.Empty;
        payload = new LicensePayloadDocument();
        error = "Invalid activation code.";

        foreach (var candidate in EnumerateActivationCodeCandidates(rawInput))
        {
            if (TryDecodeActivationCode(candidate, out payload, out error))
            {
                acceptedCode = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A missing, unreadable or malformed state file yields an empty document, which leaves the
    /// machine unlicensed instead of failing construction. Default serializer options are used here
    /// and in SaveStateLocked, so property names round-trip unchanged.
    /// </summary>
    private LicenseStateDocument LoadState()
    {
        try
        {
            if (!File.Exists(_statePath))
            {
                return new LicenseStateDocument();
            }

            var json = File.ReadAllText(_statePath);
            var loaded = JsonSerializer.Deserialize<LicenseStateDocument>(json);
            return loaded ?? new LicenseStateDocument();
        }
        catch
        {
            return new LicenseStateDocument();
        }
    }

    /// <summary>
    /// Callers hold _sync. The JSON is written to a ".tmp" sibling and then moved over the real
    /// file, so the state file is replaced in one step rather than being left half-written if the
    /// write fails.
    /// </summary>
    private bool SaveStateLocked()
    {
        try
        {
            var dir = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var tempPath = _statePath + ".tmp";
            var json = JsonSerializer.Serialize(_state);
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _statePath, overwrite: true);
            _lastSaveErrorMessage = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // The failure is logged to the console and kept for ActivateCode's error text;
            // exceptions never leave this method.
            _lastSaveErrorMessage = ex.Message ?? ex.GetType().Name;
            Console.WriteLine($"WARN License state save failed: {_lastSaveErrorMessage}");
            return false;
        }
    }

    private static string ResolveStatePath(string? explicitPath)
    {
        // An explicit path is used only if it is fully qualified after expanding environment
        // variables. Anything else falls back to ProgramData\GarvaTor\license_state.json.
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            // For example, a relative value such as "license_state.json" is not fully qualified
            // and is ignored in favor of the default.
            var expanded = Environment.ExpandEnvironmentVariables(explicitPath);
            if (Path.IsPathFullyQualified(expanded))
            {
                return expanded;
            }
        }

        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(programData, "GarvaTor", "license_state.json");
    }

    /// <summary>
    /// Runs only when no stored code decodes successfully; a valid stored code always takes
    /// priority over seed files. The first seed file whose content yields a verified code bound to
    /// this machine is stored and renamed. Files that are missing, unreadable, invalid or for
    /// another machine are skipped silently.
    /// </summary>
    private void TryApplySeedLicenseCodeIfPresent()
    {
        lock (_sync)
        {
            var current = NormalizeActivationCode(_state.ActivationCode);
            if (!string.IsNullOrWhiteSpace(current) && TryDecodeActivationCode(current, out _, out _))
            {
                return;
            }

            foreach (var seedPath in EnumerateSeedPaths())
            {
                try
                {
                    if (!File.Exists(seedPath))
                    {
                        continue;
                    }

                    var raw = File.ReadAllText(seedPath);
                    var extracted = ExtractActivationCodeFromSeedContent(raw);
                    if (!TryDecodeActivationCodeCandidates(extracted, out var acceptedCode, out var seedPayload, out _))
                    {
                        continue;
                    }

                    var payloadHash = NormalizeMachineHash(seedPayload.MachineHash);
                    var currentHash = GetCurrentMachineHash();
                    if (string.IsNullOrWhiteSpace(payloadHash) || !MachineHashEquals(payloadHash, currentHash))
                    {
                        continue;
                    }

                    _state.ActivationCode = acceptedCode;
                    _state.BoundMachineHash = payloadHash;
                    _state.BoundLicenseId = seedPayload.LicenseId;
                    _state.UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O");
                    // The seed is renamed even if this save fails, so that seed is not offered
                    // again; the code then stays only in memory.
                    SaveStateLocked();
                    TryMarkSeedFileApplied(seedPath);
                    return;
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Yields up to twelve paths: the four seed names in the state directory, then in the
    /// application base directory, then in the common data folder. Paths are deduplicated
    /// case-insensitively, so a state directory equal to the base directory is not searched twice.
    /// </summary>
    private IEnumerable<string> EnumerateSeedPaths()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1) State-file adjacent location (works if service startup arguments changed).
        var stateDir = Path.GetDirectoryName(_statePath);
        if (!string.IsNullOrWhiteSpace(stateDir))
        {
            foreach (var name in SeedCandidateFileNames)
            {
                var candidate = Path.Combine(stateDir, name);
                if (seen.Add(candidate))
                {
                    yield return candidate;
                }
            }
        }

        // 2) Next to running service binary (installer package path default).
        var serviceBaseDir = AppContext.BaseDirectory;
        if (!string.IsNullOrWhiteSpace(serviceBaseDir))
        {
            foreach (var name in SeedCandidateFileNames)
            {
                var candidate = Path.Combine(serviceBaseDir, name);
                if (seen.Add(candidate))
                {
                    yield return candidate;
                }
            }
        }

        // 3) Canonical ProgramData location.
        var commonDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GarvaTor");
        if (!string.IsNullOrWhiteSpace(commonDataDir))
        {
            foreach (var name in SeedCandidateFileNames)
            {
                var candidate = Path.Combine(commonDataDir, name);
                if (seen.Add(candidate))
                {
                    yield return candidate;
                }
            }
        }
    }

    /// <summary>
    /// Accepts either plain text or a JSON object. In JSON, the property names are tried in the
    /// listed order and the first non-empty string wins. Anything that is not valid JSON, or has no
    /// matching property, is returned trimmed as-is for the candidate search.
    /// </summary>
    private static string ExtractActivationCodeFromSeedContent(string raw)
    {
        var text = (raw ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                var propertyNames = new[] { "activationCode", "activation_code", "code", "licenseCode", "license", "token" };
                foreach (var propertyName in propertyNames)
                {
                    if (document.RootElement.TryGetProperty(propertyName, out var value) &&
                        value.ValueKind == JsonValueKind.String)
                    {
                        var json = value.GetString();
                        if (!string.IsNullOrWhiteSpace(json))
                        {
                            return json;
                        }
                    }
                }
            }
        }
        catch
        {
        }

        return text;
    }

    /// <summary>
    /// Renaming to ".applied" keeps the file out of EnumerateSeedPaths on later checks and
    /// overwrites any earlier ".applied" file. Failures are ignored.
    /// </summary>
    private static void TryMarkSeedFileApplied(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            var processedPath = path + ".applied";
            File.Move(path, processedPath, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only "trial", ignoring case and surrounding spaces, is kept; every other value, including
    /// empty, becomes "paid".
    /// </summary>
    private static string NormalizeLicenseMode(string value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "trial" => "trial",
            _ => "paid",
        };
    }

    private static string NormalizeEmail(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Lowercases and keeps only hex digits, so " AB-CD:12 " becomes "abcd12". Separators and
    /// casing in a payload hash therefore never cause a mismatch.
    /// </summary>
    private static string NormalizeMachineHash(string value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        normalized = Regex.Replace(normalized, "[^a-f0-9]", string.Empty);
        return normalized;
    }

    /// <summary>
    /// Returns false when either side is empty after normalization, so two missing hashes never
    /// count as a match.
    /// </summary>
    private static bool MachineHashEquals(string left, string right)
    {
        var leftNormalized = NormalizeMachineHash(left);
        var rightNormalized = NormalizeMachineHash(right);
        if (string.IsNullOrWhiteSpace(leftNormalized) || string.IsNullOrWhiteSpace(rightNormalized))
        {
            return false;
        }
        return string.Equals(leftNormalized, rightNormalized, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hashes the registry MachineGuid, or the machine name if that cannot be read or is empty,
    /// after trimming and lowercasing. The result is 64 lowercase hex characters, the form
    /// NormalizeMachineHash leaves unchanged.
    /// </summary>
    private static string GetCurrentMachineHash()
    {
        var source = string.Empty;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);
            source = Convert.ToString(key?.GetValue("MachineGuid")) ?? string.Empty;
        }
        catch
        {
            source = string.Empty;
        }

        if (string.IsNullOrWhiteSpace(source))
        {
            source = Environment.MachineName ?? string.Empty;
        }

        var normalized = source.Trim().ToLowerInvariant();
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>
    /// The email is preferred even when a separate customer name is present; the fallback is used
    /// only when both are blank.
    /// </summary>
    private static string ResolvePayloadCustomer(LicensePayloadDocument payload, string fallback)
    {
        var email = NormalizeEmail(payload.Email);
        if (!string.IsNullOrWhiteSpace(email))
        {
            return email;
        }

        var customer = (payload.Customer ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(customer))
        {
            return customer;
        }

        return fallback;
    }

    /// <summary>
    /// Removes every whitespace character, including inner line breaks, so a code pasted across
    /// wrapped lines is rejoined.
    /// </summary>
    private static string NormalizeActivationCode(string value)
    {
        var raw = value ?? string.Empty;
        return new string(raw.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).Trim();
    }

    /// <summary>
    /// Produces the whole input with all whitespace removed, plus every run of 80 or more Base64URL
    /// characters found in it, each distinct value once. For example, "Code: abc…" yields
    /// "Code:abc…" and the bare token. Both are sorted longest first, and the stable sort keeps
    /// insertion order for equal lengths.
    /// </summary>
    private static IEnumerable<string> EnumerateActivationCodeCandidates(string rawInput)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var results = new List<string>();

        void Touch(string? candidate)
        {
            var normalized = NormalizeActivationCode(candidate ?? string.Empty);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }
            if (!seen.Add(normalized))
            {
                return;
            }
            results.Add(normalized);
        }

        Touch(rawInput);

        // Remove redacted markers/separators and keep only plausible Base64URL token chars.
        var source = rawInput ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(source))
        {
            try
            {
                var tokenRegex = new Regex("[A-Za-z0-9_-]{80,}", RegexOptions.Compiled);
                foreach (Match match in tokenRegex.Matches(source))
                {
                    Touch(match.Value);
                }
            }
            catch
            {
            }
        }

        // Try longer candidates first.
        foreach (var candidate in results.OrderByDescending(v => v.Length))
        {
            yield return candidate;
        }
    }

    /// <summary>
    /// Converts Base64URL to standard Base64 and restores padding from the length: a length of 22
    /// gets "==" and 23 gets "=". A length leaving remainder 1 is not valid Base64, and the
    /// resulting FormatException is caught by TryDecodeActivationCode.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        var normalized = (value ?? string.Empty).Trim()
            .Replace('-', '+')
            .Replace('_', '/');
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }

        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// Shared by envelope and payload parsing so lowercase or camelCase JSON property names bind to
    /// these PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions CaseInsensitiveJson = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Search order within each directory; the first file that yields a valid code for this machine
    /// stops the search.
    /// </summary>
    private static readonly string[] SeedCandidateFileNames =
    [
        "license_seed.txt",
        "license_seed.json",
        "license.txt",
        "license.json",
    ];

    /// <summary>
    /// Parses with the current culture's rules and keeps any offset in the text; unparsable or
    /// empty input gives MinValue, which callers treat as already expired.
    /// </summary>
    private static DateTimeOffset ParseUtcIsoOrDefault(string value)
    {
        if (DateTimeOffset.TryParse(value, out var parsed))
        {
            return parsed;
        }

        return DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Values at or just above MinValue, meaning an unparsed expiry, become an empty string instead
    /// of a misleading timestamp.
    /// </summary>
    private static string ToUtcIso(DateTimeOffset value)
    {
        return value <= DateTimeOffset.MinValue.AddSeconds(1)
            ? string.Empty
            : value.ToString("O");
    }

    /// <summary>
    /// Shape of the persisted state file; ActivationCode holds the whitespace-free candidate that
    /// decoded successfully.
    /// </summary>
    private sealed class LicenseStateDocument
    {
        public string TrialStartedUtc { get; set; } = string.Empty;
        public string TrialExpiresUtc { get; set; } = string.Empty;
        public string ActivationCode { get; set; } = string.Empty;
        public string BoundMachineHash { get; set; } = string.Empty;
        public string BoundLicenseId { get; set; } = string.Empty;
        public string UpdatedAtUtc { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outer JSON layer of an activation code; both fields are Base64URL strings.
    /// </summary>
    private sealed class ActivationCodeEnvelope
    {
        public string Payload { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
    }

    /// <summary>
    /// Signed license content; it is only populated after its signature has been verified, and
    /// ExpiresUtc is required.
    /// </summary>
    private sealed class LicensePayloadDocument
    {
        public string LicenseId { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;
        public string Customer { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string MachineHash { get; set; } = string.Empty;
        public string IssuedUtc { get; set; } = string.Empty;
        public string ExpiresUtc { get; set; } = string.Empty;
        public string Edition { get; set; } = string.Empty;
        public List<string> Features { get; set; } = [];
    }

}
