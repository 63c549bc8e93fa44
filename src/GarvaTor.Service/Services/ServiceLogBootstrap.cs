/*
 * Routes the process's console output and error streams into a size-rotated log file under the
 * machine-wide application-data folder, filtered by an on/off switch and a minimum level. Paths
 * and settings are computed once during static initialization, in declaration order: LogPath, then
 * ConfigPath (which reads LogPath), then Settings, which merges defaults, the JSON config file and
 * environment variables. Initialize installs the writer and global exception hooks at most once
 * per process. RollingLogWriter buffers text until a newline, infers each line's level from its
 * leading word, timestamps it, rotates the file if needed and appends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GarvaTor.Service.Services;

internal static class ServiceLogBootstrap
{
    /// <summary>
    /// Stays 0 until the first Initialize call flips it to 1; Interlocked.Exchange makes the flip
    /// atomic, so concurrent callers cannot both get past the guard.
    /// </summary>
    private static int _initialized;

    /// <summary>
    /// Resolved during type initialization, outside Initialize's try blocks, so a failure creating
    /// the directory surfaces as a TypeInitializationException on first use of this class.
    /// </summary>
    public static string LogPath { get; } = ResolveLogPath();
    /// <summary>
    /// Static initializers run in textual order, and ResolveConfigPath reads LogPath, so this
    /// declaration must stay below LogPath.
    /// </summary>
    public static string ConfigPath { get; } = ResolveConfigPath();
    /// <summary>
    /// Loaded once and never reloaded; later edits to the config file or environment take effect
    /// only after a restart.
    /// </summary>
    private static readonly ServiceLogSettings Settings = LoadSettings();

    public static void Initialize(bool runAsService, string[] args)
    {
        // Every call after the first returns here, so the writer and event handlers are installed
        // only once.
        if (Interlocked.Exchange(ref _initialized, 1) == 1)
            return;

        try
        {
            // Synchronized serializes calls from multiple threads, and RollingLogWriter's own lock
            // also guards its buffer. The size cap is 12 MiB, which is 12,582,912 bytes, with six
            // backups.
            var writer = TextWriter.Synchronized(new RollingLogWriter(
                LogPath,
                maxBytes: 12L * 1024L * 1024L,
                backupCount: 6,
                settings: Settings));
            Console.SetOut(writer);
            // Standard error shares the same writer, so both streams land in one file in the order
            // they are written.
            Console.SetError(writer);
        }
        catch
        {
            // Keep the service running even if log-file initialization fails.
        }

        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            // The FATAL prefix maps to the Fatal level, so this line passes any minimum level as
            // long as logging is enabled.
            try { Console.WriteLine($"FATAL unhandled exception: {eventArgs.ExceptionObject}"); } catch { }
        };

        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            try { Console.WriteLine($"ERROR unobserved task exception: {eventArgs.Exception}"); } catch { }
            // Kept in its own try so that a failed log line above still lets the exception be
            // marked observed.
            try { eventArgs.SetObserved(); } catch { }
        };

        try
        {
            var mode = runAsService ? "service" : "console";
            var pid = Environment.ProcessId;
            var arguments = args is { Length: > 0 } ? string.Join(" ", args) : "<none>";
            // The INFO prefix makes this line subject to the level filter: with level Warn or
            // higher it is dropped.
            Console.WriteLine($"INFO GarvaTor logging initialized. mode={mode} pid={pid} log={LogPath} config={ConfigPath} enabled={Settings.Enabled} level={Settings.MinimumLevel}");
            // This line has no recognised level prefix, so ParseMessageLevel treats it as Info.
            Console.WriteLine("GarvaTor args: " + arguments);
        }
        catch
        {
            // Logging bootstrap must never crash the service host.
        }
    }

    private static string ResolveLogPath()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var logDir = Path.Combine(programData, "GarvaTor", "logs");
        // CreateDirectory does nothing when the folder already exists, so repeated resolution is
        // harmless.
        Directory.CreateDirectory(logDir);
        return Path.Combine(logDir, "garvator_service.log");
    }

    private static string ResolveConfigPath()
    {
        // If LogPath yields no directory part, the same folder path is rebuilt from
        // CommonApplicationData.
        var logDir = Path.GetDirectoryName(LogPath);
        if (string.IsNullOrWhiteSpace(logDir))
        {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            logDir = Path.Combine(programData, "GarvaTor", "logs");
        }

        Directory.CreateDirectory(logDir);
        return Path.Combine(logDir, "garvator_service_logging.json");
    }

    /// <summary>
    /// Precedence from lowest to highest is the built-in defaults (enabled, Info), then the JSON
    /// file, then environment variables, and each source changes only a value it parses. For
    /// example, a file with "level":"warn" plus GARVATOR_SERVICE_LOG_LEVEL=ERROR yields Error.
    /// </summary>
    private static ServiceLogSettings LoadSettings()
    {
        var enabled = true;
        var level = ServiceLogLevel.Info;

        try
        {
            var path = ResolveConfigPath();
            if (File.Exists(path))
            {
                // Malformed JSON throws here, before either value is assigned, so both defaults
                // survive.
                using var document = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("enabled", out var enabledElement))
                        enabled = ParseEnabled(enabledElement, enabled);

                    // A non-string level such as the number 30 is ignored, because only names are
                    // accepted.
                    if (root.TryGetProperty("level", out var levelElement) && levelElement.ValueKind == JsonValueKind.String)
                        level = ParseLevel(levelElement.GetString(), level);
                }
            }
        }
        catch
        {
            // Use defaults when the config file is missing or invalid.
        }

        try
        {
            var envEnabled = Environment.GetEnvironmentVariable("GARVATOR_SERVICE_LOG_ENABLED");
            if (!string.IsNullOrWhiteSpace(envEnabled))
                enabled = ParseEnabled(envEnabled, enabled);

            var envLevel = Environment.GetEnvironmentVariable("GARVATOR_SERVICE_LOG_LEVEL");
            if (!string.IsNullOrWhiteSpace(envLevel))
                level = ParseLevel(envLevel, level);
        }
        catch
        {
            // Ignore malformed environment overrides.
        }

        return new ServiceLogSettings(enabled, level);
    }

    /// <summary>
    /// Accepts JSON true or false, strings handled by the string overload, and integers where any
    /// non-zero value is true. For example, 0 gives false and 2 gives true, while 1.5 fails
    /// TryGetInt32 and keeps the fallback, as do null, arrays and objects.
    /// </summary>
    private static bool ParseEnabled(JsonElement element, bool fallback)
    {
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => ParseEnabled(element.GetString(), fallback),
            JsonValueKind.Number when element.TryGetInt32(out var numeric) => numeric != 0,
            _ => fallback
        };
    }

    /// <summary>
    /// Tries bool.TryParse first, which matches "true" and "false" in any case, and then an
    /// integer; "yes" or "on" match neither and return the fallback.
    /// </summary>
    private static bool ParseEnabled(string? raw, bool fallback)
    {
        var value = (raw ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        if (bool.TryParse(value, out var parsedBool))
            return parsedBool;

        if (int.TryParse(value, out var parsedInt))
            return parsedInt != 0;

        return fallback;
    }

    /// <summary>
    /// Matching is case-insensitive through ToUpperInvariant, and "warning" is an alias of "warn";
    /// an unknown name such as "trace" keeps the fallback.
    /// </summary>
    private static ServiceLogLevel ParseLevel(string? raw, ServiceLogLevel fallback)
    {
        var value = (raw ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        return value.ToUpperInvariant() switch
        {
            "DEBUG" => ServiceLogLevel.Debug,
            "INFO" => ServiceLogLevel.Info,
            "WARN" => ServiceLogLevel.Warn,
            "WARNING" => ServiceLogLevel.Warn,
            "ERROR" => ServiceLogLevel.Error,
            "FATAL" => ServiceLogLevel.Fatal,
            _ => fallback
        };
    }

    /// <summary>
    /// Only the order matters, because ShouldWrite compares levels with &gt;=.
    /// </summary>
    private enum ServiceLogLevel
    {
        Debug = 10,
        Info = 20,
        Warn = 30,
        Error = 40,
        Fatal = 50
    }

    private sealed record ServiceLogSettings(bool Enabled, ServiceLogLevel MinimumLevel);

    /// <summary>
    /// Lines become records only when a newline arrives or Flush is called, and partial text waits
    /// in _lineBuffer. All buffer access happens under _sync, and methods whose names end in Locked
    /// assume the caller already holds it.
    /// </summary>
    private sealed class RollingLogWriter : TextWriter
    {
        private readonly string _path;
        private readonly long _maxBytes;
        private readonly int _backupCount;
        private readonly object _sync = new();
        private readonly StringBuilder _lineBuffer = new();
        private readonly ServiceLogSettings _settings;

        public RollingLogWriter(string path, long maxBytes, int backupCount, ServiceLogSettings settings)
        {
            _path = path;
            // A cap below 1 MiB is raised to 1 MiB and a backup count below 1 is raised to 1, so
            // rotation always has a floor and at least one backup slot.
            _maxBytes = Math.Max(1L * 1024L * 1024L, maxBytes);
            _backupCount = Math.Max(1, backupCount);
            _settings = settings;
        }

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (_sync)
            {
                _lineBuffer.Append(value);
                FlushCompletedLinesLocked();
            }
        }

        public override void Write(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return;

            lock (_sync)
            {
                _lineBuffer.Append(value);
                FlushCompletedLinesLocked();
            }
        }

        /// <summary>
        /// Appends '\n' rather than Environment.NewLine so FlushCompletedLinesLocked always finds
        /// the line end; the platform newline is added back per record when writing.
        /// </summary>
        public override void WriteLine(string? value)
        {
            lock (_sync)
            {
                _lineBuffer.Append(value ?? string.Empty);
                _lineBuffer.Append('\n');
                FlushCompletedLinesLocked();
            }
        }

        /// <summary>
        /// Emits any incomplete trailing text as a record of its own, with trailing CR and LF
        /// removed, so nothing stays buffered after a flush.
        /// </summary>
        public override void Flush()
        {
            lock (_sync)
            {
                if (_lineBuffer.Length <= 0)
                    return;

                var buffered = _lineBuffer.ToString();
                _lineBuffer.Clear();
                WriteRecordsLocked(new[] { buffered.TrimEnd('\r', '\n') });
            }
        }

        /// <summary>
        /// Splits the buffer on '\n', trims a trailing '\r' from each line and keeps the
        /// unterminated tail buffered. For example, "INFO a\r\nWARN b\nERR" yields "INFO a" and
        /// "WARN b", and "ERR" remains; with no newline at all, start stays 0 and the buffer is
        /// left untouched.
        /// </summary>
        private void FlushCompletedLinesLocked()
        {
            if (_lineBuffer.Length <= 0)
                return;

            var buffered = _lineBuffer.ToString();
            var lines = new List<string>();
            var start = 0;
            while (start < buffered.Length)
            {
                var newlineIndex = buffered.IndexOf('\n', start);
                if (newlineIndex < 0)
                    break;

                lines.Add(buffered.Substring(start, newlineIndex - start).TrimEnd('\r'));
                start = newlineIndex + 1;
            }

            if (start <= 0)
                return;

            _lineBuffer.Clear();
            if (start < buffered.Length)
                _lineBuffer.Append(buffered, start, buffered.Length - start);

            WriteRecordsLocked(lines);
        }

        private void WriteRecordLocked(string message)
        {
            WriteRecordsLocked(new[] { message });
        }

        /// <summary>
        /// Filters each message, prefixes a local timestamp with its UTC offset, and joins the
        /// survivors into one payload. The rotation check and the append happen once for the whole
        /// batch.
        /// </summary>
        private void WriteRecordsLocked(IReadOnlyList<string> messages)
        {
            if (messages is null || messages.Count == 0)
                return;

            StringBuilder? builder = null;
            foreach (var message in messages)
            {
                if (!ShouldWrite(message))
                    continue;
                builder ??= new StringBuilder();
                var stamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
                builder.Append('[').Append(stamp).Append("] ").Append(message).Append(Environment.NewLine);
            }

            // When nothing passed the filter, rotation and file access are skipped entirely.
            if (builder is null || builder.Length <= 0)
                return;

            var payload = builder.ToString();
            // Rotation is measured against the payload's UTF-8 byte count, not its character
            // count.
            RotateIfNeededLocked(Encoding.UTF8.GetByteCount(payload));
            try
            {
                File.AppendAllText(_path, payload, Encoding.UTF8);
            }
            catch
            {
                // Write failures should not break the service.
            }
        }

        private bool ShouldWrite(string message)
        {
            if (!_settings.Enabled)
                return false;

            return ParseMessageLevel(message) >= _settings.MinimumLevel;
        }

        /// <summary>
        /// Reads the first word after leading whitespace, ignoring case, and requires a trailing
        /// space. For example, "ERROR disk" is Error, while "ERROR:" or untagged text falls back to
        /// Info.
        /// </summary>
        private static ServiceLogLevel ParseMessageLevel(string? message)
        {
            var value = (message ?? string.Empty).TrimStart();
            if (value.StartsWith("DEBUG ", StringComparison.OrdinalIgnoreCase))
                return ServiceLogLevel.Debug;
            if (value.StartsWith("INFO ", StringComparison.OrdinalIgnoreCase))
                return ServiceLogLevel.Info;
            if (value.StartsWith("WARN ", StringComparison.OrdinalIgnoreCase) || value.StartsWith("WARNING ", StringComparison.OrdinalIgnoreCase))
                return ServiceLogLevel.Warn;
            if (value.StartsWith("ERROR ", StringComparison.OrdinalIgnoreCase))
                return ServiceLogLevel.Error;
            if (value.StartsWith("FATAL ", StringComparison.OrdinalIgnoreCase))
                return ServiceLogLevel.Fatal;
            return ServiceLogLevel.Info;
        }

        private void RotateIfNeededLocked(long pendingBytes = 0L)
        {
            try
            {
                var info = new FileInfo(_path);
                // If there is no file yet, there is nothing to rotate, and the append creates the
                // file.
                if (!info.Exists)
                    return;

                // Rotates once the current size plus the pending payload reaches the cap. For
                // example, 12,582,000 bytes on disk plus a 1,000-byte payload gives 12,583,000,
                // which is at least 12,582,912, so rotation happens before the append.
                if (info.Length + Math.Max(0L, pendingBytes) < _maxBytes)
                    return;
                // Shifts backups starting from the oldest slot: with six backups, .5 overwrites
                // .6, then .4 moves to .5, and so on until the live file becomes .1. The previous
                // .6 content is lost, and the next append starts a fresh file.
                for (var index = _backupCount; index >= 1; index--)
                {
                    var source = index == 1 ? _path : $"{_path}.{index - 1}";
                    var target = $"{_path}.{index}";
                    if (File.Exists(source))
                        File.Move(source, target, overwrite: true);
                }
            }
            catch
            {
                // Rotation failures should not break the service.
            }
        }
    }
}
