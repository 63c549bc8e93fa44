/*
 * Spools event records to an append-only JSON-lines file and lets a consumer read them back in
 * batches. A byte-offset cursor, held in memory and persisted to a sibling ".cursor" file, marks
 * how far reading has got, so a restart resumes instead of replaying drained lines. When a drain
 * reaches end of file, the spill and cursor files are deleted; if that fails, deletion is retried
 * no sooner than five minutes later. Every public method serializes on one lock, and the cursor is
 * loaded lazily by the first Drain or GetSnapshot.
 */
using System.Text;
using System.Text.Json;

namespace GarvaTor.Service.Services;

/// <summary>
/// One spilled event; each append writes one instance as a single JSON line, and Drain deserializes
/// lines back into it.
/// </summary>
internal sealed record EtwOverflowEventRecord(
    DateTimeOffset TimestampUtc,
    int EventId,
    string Direction,
    string Protocol,
    string SrcIp,
    int? SrcPort,
    string DstIp,
    int? DstPort,
    int Pid,
    long Bytes
);

/// <summary>
/// State reported by GetSnapshot; LastOverflowUtc is a round-trip "O" timestamp string and stays
/// empty until the first successful append in this process.
/// </summary>
internal sealed record EtwOverflowSnapshot(
    long SpooledEventCount,
    long CatastrophicDropCount,
    string LastOverflowUtc,
    string OverflowPath,
    bool HasPendingOverflow
);

internal sealed class EtwOverflowStore
{
    /// <summary>
    /// Minimum wait after a failed cleanup before CompleteDrainAtEndNoLock tries deleting the files
    /// again.
    /// </summary>
    private static readonly TimeSpan CleanupRetryInterval = TimeSpan.FromMinutes(5);

    private readonly object _sync = new();
    private readonly string _overflowPath;
    private readonly string _cursorPath;
    /// <summary>
    /// Byte position in the spill file where the next Drain starts reading; set back to 0 once the
    /// files are deleted.
    /// </summary>
    private long _cursorOffset;
    private bool _cursorLoaded;
    private long _spooledEventCount;
    private long _catastrophicDropCount;
    /// <summary>
    /// Counts drops since the last TakeCatastrophicDropLogDelta, unlike the lifetime total, so each
    /// call reports only new drops.
    /// </summary>
    private long _catastrophicDropLogDelta;
    private string _lastOverflowUtc = string.Empty;
    /// <summary>
    /// Zero means no backoff is pending and cleanup may be tried at once.
    /// </summary>
    private long _nextCleanupAttemptUnixMs;

    public EtwOverflowStore(string? overflowPath = null)
    {
        _overflowPath = ResolveOverflowPath(overflowPath);
        // The cursor file sits beside the spill file, e.g. etw_overflow.jsonl becomes
        // etw_overflow.jsonl.cursor.
        _cursorPath = _overflowPath + ".cursor";
    }

    public bool TryAppend(EtwOverflowEventRecord ev, out string error)
    {
        lock (_sync)
        {
            try
            {
                var directory = Path.GetDirectoryName(_overflowPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var line = JsonSerializer.Serialize(ev);
                // Append mode positions writes at the current end, so lines after the cursor are
                // never overwritten.
                using var fs = new FileStream(_overflowPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                using var writer = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                writer.WriteLine(line);
                // Flushed before the counters change, so a true result means the line reached the
                // file.
                writer.Flush();

                _spooledEventCount++;
                _lastOverflowUtc = DateTimeOffset.UtcNow.ToString("O");
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                // On failure the spool counter and timestamp stay unchanged and the caller gets
                // only the message.
                error = ex.Message ?? ex.GetType().Name;
                return false;
            }
        }
    }

    public IReadOnlyList<EtwOverflowEventRecord> Drain(int limit)
    {
        // A non-positive limit returns early without loading, moving or saving the cursor.
        if (limit <= 0) return Array.Empty<EtwOverflowEventRecord>();

        lock (_sync)
        {
            EnsureCursorLoadedNoLock();
            if (!File.Exists(_overflowPath)) return Array.Empty<EtwOverflowEventRecord>();

            var results = new List<EtwOverflowEventRecord>(Math.Min(limit, 256));

            bool reachedEndOfFile = false;
            long fileLength = 0;

            using (var fs = new FileStream(_overflowPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fileLength = fs.Length;
                // A cursor at or past the length, such as 500 against a 300-byte file, is clamped
                // to the length and treated as fully drained.
                if (_cursorOffset >= fileLength)
                {
                    _cursorOffset = fileLength;
                    reachedEndOfFile = true;
                }
                else
                {
                    fs.Position = _cursorOffset;

                    while (results.Count < limit && TryReadUtf8Line(fs, out var line))
                    {
                        // Blank lines are skipped and do not count toward the limit.
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        // A line that fails to parse is dropped, yet the cursor still moves past
                        // it, so a bad line cannot stall later drains.
                        try
                        {
                            var deserialized = JsonSerializer.Deserialize<EtwOverflowEventRecord>(line);
                            if (deserialized is not null)
                            {
                                results.Add(deserialized);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Because lines are read byte by byte, the position is exactly after the last
                    // consumed newline, never part way into the next line.
                    _cursorOffset = fs.Position;
                    fileLength = fs.Length;
                    reachedEndOfFile = _cursorOffset >= fileLength;
                }
            }

            // Reaching the end triggers cleanup; otherwise the offset is saved so the next call
            // resumes there.
            if (reachedEndOfFile)
            {
                CompleteDrainAtEndNoLock(fileLength);
            }
            else
            {
                SaveCursorNoLock();
            }

            return results;
        }
    }

    public void MarkCatastrophicDrop()
    {
        lock (_sync)
        {
            _catastrophicDropCount++;
            _catastrophicDropLogDelta++;
        }
    }

    public long TakeCatastrophicDropLogDelta()
    {
        lock (_sync)
        {
            var delta = _catastrophicDropLogDelta;
            _catastrophicDropLogDelta = 0;
            return delta;
        }
    }

    public EtwOverflowSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            EnsureCursorLoadedNoLock();
            // Data is pending whenever the file is longer than the cursor offset.
            var hasPending = File.Exists(_overflowPath) && new FileInfo(_overflowPath).Length > Math.Max(0L, _cursorOffset);
            return new EtwOverflowSnapshot(
                _spooledEventCount,
                _catastrophicDropCount,
                _lastOverflowUtc,
                _overflowPath,
                hasPending
            );
        }
    }

    /// <summary>
    /// Runs once; a missing, negative or unparsable cursor file leaves the offset unchanged, and a
    /// read error resets it to 0.
    /// </summary>
    private void EnsureCursorLoadedNoLock()
    {
        if (_cursorLoaded) return;
        _cursorLoaded = true;

        try
        {
            if (File.Exists(_cursorPath))
            {
                var text = File.ReadAllText(_cursorPath).Trim();
                if (long.TryParse(text, out var offset) && offset >= 0)
                {
                    _cursorOffset = offset;
                }
            }
        }
        catch
        {
            _cursorOffset = 0;
        }
    }

    private void SaveCursorNoLock()
    {
        try
        {
            File.WriteAllText(_cursorPath, _cursorOffset.ToString());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes the given value to the cursor file while leaving the in-memory cursor as it was.
    /// </summary>
    private void SaveCursorValueNoLock(long value)
    {
        var original = _cursorOffset;
        _cursorOffset = Math.Max(0L, value);
        SaveCursorNoLock();
        _cursorOffset = original;
    }

    private void CompleteDrainAtEndNoLock(long fileLength)
    {
        var observedLength = Math.Max(0L, fileLength);
        _cursorOffset = observedLength;

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Inside the backoff window the cursor stays at end of file in memory only; nothing is
        // deleted or saved.
        if (_nextCleanupAttemptUnixMs > 0 && nowMs < _nextCleanupAttemptUnixMs)
        {
            return;
        }

        // With both files gone, cursor 0 matches the fresh file the next append creates.
        if (TryDeleteOverflowFilesNoLock(out var deleteError))
        {
            _cursorOffset = 0L;
            _nextCleanupAttemptUnixMs = 0L;
            return;
        }

        _nextCleanupAttemptUnixMs = nowMs + (long)CleanupRetryInterval.TotalMilliseconds;

        // The spill file is gone but the cursor file remains, so 0 is written to stop its stale
        // offset from skipping new data.
        if (!File.Exists(_overflowPath))
        {
            _cursorOffset = 0L;
            SaveCursorValueNoLock(0L);
            Console.WriteLine($"ETW overflow cleanup warning: spill file was drained but cursor cleanup failed. path={_overflowPath} error={deleteError}");
            return;
        }

        // The spill file remains, so the end offset is saved and a restart does not re-read
        // drained events.
        SaveCursorNoLock();
        Console.WriteLine($"ETW overflow cleanup warning: drained to EOF but could not remove spill artifacts. path={_overflowPath} cursor={_cursorOffset} fileLength={fileLength} error={deleteError}");
    }

    private bool TryDeleteOverflowFilesNoLock(out string error)
    {
        // Each deletion is attempted even if the other fails, and both messages are joined into
        // the error.
        var failures = new List<string>(2);

        try
        {
            if (File.Exists(_overflowPath))
            {
                File.Delete(_overflowPath);
            }
        }
        catch (Exception ex)
        {
            failures.Add("spill=" + ex.Message);
        }

        try
        {
            if (File.Exists(_cursorPath))
            {
                File.Delete(_cursorPath);
            }
        }
        catch (Exception ex)
        {
            failures.Add("cursor=" + ex.Message);
        }

        error = string.Join("; ", failures);
        return failures.Count == 0;
    }

    /// <summary>
    /// Returns false only at end of stream with no bytes read; a last line lacking a newline is
    /// still returned, and a trailing CR is trimmed, so "ab\r\n" yields "ab".
    /// </summary>
    private static bool TryReadUtf8Line(FileStream stream, out string line)
    {
        line = string.Empty;
        var bytes = new List<byte>(256);

        while (true)
        {
            var b = stream.ReadByte();
            if (b < 0)
            {
                if (bytes.Count == 0) return false;
                break;
            }

            if (b == '\n') break;
            bytes.Add((byte)b);
        }

        if (bytes.Count > 0 && bytes[^1] == '\r')
        {
            bytes.RemoveAt(bytes.Count - 1);
        }

        line = Encoding.UTF8.GetString(bytes.ToArray());
        return true;
    }

    /// <summary>
    /// An explicit path is used only if it is fully qualified after environment expansion;
    /// otherwise the default under CommonApplicationData is used.
    /// </summary>
    private static string ResolveOverflowPath(string? explicitPath)
    {
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            var expanded = Environment.ExpandEnvironmentVariables(explicitPath);
            if (Path.IsPathFullyQualified(expanded)) return expanded;
        }

        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(programData, "GarvaTor", "etw_overflow.jsonl");
    }
}
