/*
 * Opens the event database, preferring an encrypted SQLite connection and falling back to plain
 * SQLite when encryption is unavailable, unless the encryption mode is "required". Readonly
 * settings are fixed once in the constructor, and the event count and last record id sit in 64-bit
 * caches read atomically. Database work and state writes run under _sync. The last-optimized
 * timestamp has its own _stateSync lock, so readers of it are not held up while a long optimize or
 * vacuum holds _sync.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace GarvaTor.Storage.Repositories;

public sealed partial class SqliteEventRepository : IEventRepository, IDisposable
{
    private const string DatabasePasswordEnv = "GARVATOR_DB_PASSWORD";
    private const string DatabasePasswordLegacyEnv = "GARVATOR_SQLITE_PASSWORD";
    /// <summary>
    /// Read through ResolveDatabaseEncryptionMode; the constructor compares the result with
    /// "required" case-insensitively.
    /// </summary>
    private const string DatabaseEncryptionModeEnv = "GARVATOR_DB_ENCRYPTION_MODE";
    private const string DatabaseKeyFileName = "garvator.sqlite.key";
    private const string EventStorageSchemaVersionKey = "events_storage_version";
    private const string EventStorageCompactedVersionKey = "events_storage_compacted_version";
    private const string LoopbackBandwidthScrubRecordIdKey = "loopback_bandwidth_scrub_record_id";
    private const string CurrentEventStorageSchemaVersion = "5";
    private const string EventsExpandedViewName = "events_expanded";
    private const string ManagedRulesTableName = "managed_rules";
    private const string BlocklistRulesTableName = "blocklist_rules";
    private const string PortBlockRulesTableName = "port_block_rules";
    private const string RuleChangeUndoTableName = "rule_change_undo_records";
    private const int RuleChangeUndoRetentionCount = 100;
    private const string BlocklistRuleNamePrefix = "GarvaTor-Blocklist-FireHOL";
    private const string BlocklistCustomRuleNamePrefix = "GarvaTor-Blocklist-Custom";
    private const string BlocklistLegacyRuleNamePrefix = "GarvaTor-Spamhaus-DROP";
    private const string BlocklistFeedAllowRuleServiceName = "GarvaTor-Blocklist-Feed-Allow-Out-Service";
    private const string BlocklistFeedAllowRuleProgramName = "GarvaTor-Blocklist-Feed-Allow-Out-Program";
    private const string BlocklistLegacyFeedAllowRuleServiceName = "GarvaTor-Spamhaus-Feed-Allow-Out-Service";
    private const string BlocklistLegacyFeedAllowRuleProgramName = "GarvaTor-Spamhaus-Feed-Allow-Out-Program";
    /// <summary>
    /// These match the Win32 DPAPI flag values for suppressing UI and scoping protection to the
    /// local machine.
    /// </summary>
    private const int CryptProtectUiForbidden = 0x1;
    private const int CryptProtectLocalMachine = 0x4;
    private readonly object _sync = new();
    private readonly SqliteConnection _connection;
    private readonly string _databasePath;
    private readonly string _databasePassword;
    private readonly bool _useEncryptedConnections;
    private readonly string _databaseEncryptionMode;
    private readonly bool _databaseEncryptionAvailable;
    private readonly string _databaseEncryptionWarning;
    /// <summary>
    /// App keys and lookup names are case-insensitive, so "TCP" and "tcp" share one protocol id.
    /// Rule names use ordinal comparison, so "Block-X" and "block-x" get separate ids.
    /// </summary>
    private readonly Dictionary<string, long> _eventAppIdsByKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string?> _eventAppPathsByKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _eventRuleIdsByName = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _eventVerdictIdsByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _eventProtocolIdsByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _eventDirectionIdsByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _eventProviderIdsByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _stateSync = new();
    /// <summary>
    /// These counters are read through Interlocked.Read, so a 64-bit value is never seen
    /// half-written, even on 32-bit processes.
    /// </summary>
    private long _eventCountCache;
    private long _dnsEventCountCache;
    private long _lastRecordIdCache;
    private string _lastOptimizedUtcCache = string.Empty;
    private bool _disposed;

    /// <summary>
    /// SetLastError lets a failed call be inspected with Marshal.GetLastWin32Error. DPAPI output
    /// buffers are allocated by the system and released through LocalFree.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob pDataIn, string szDataDescr, ref DataBlob pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, out DataBlob pDataOut);

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob pDataIn, nint ppszDataDescr, ref DataBlob pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, out DataBlob pDataOut);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint LocalFree(nint hMem);

    public SqliteEventRepository(string? databasePath = null)
    {
        var resolvedDatabasePath = ResolveDatabasePath(databasePath);
        // CreateDirectory does nothing if the folder already exists. A root-level path yields a
        // null directory name, and the call then throws.
        Directory.CreateDirectory(Path.GetDirectoryName(resolvedDatabasePath)!);

        var databasePassword = ResolveDatabasePassword(resolvedDatabasePath);
        var databaseEncryptionMode = ResolveDatabaseEncryptionMode();

        // The results are collected in locals first because the readonly fields can be assigned
        // only once, after the try or catch has settled the connection mode.
        var useEncryptedConnections = true;
        var databaseEncryptionAvailable = true;
        var databaseEncryptionWarning = string.Empty;
        SqliteConnection connection;
        try
        {
            EnsureEncryptedDatabase(resolvedDatabasePath, databasePassword);

            connection = OpenEncryptedConnection(resolvedDatabasePath, databasePassword, false);
            InitializeSchema(connection, false);
            EnsurePlainOpenBlocked(resolvedDatabasePath);
        }
        catch (InvalidOperationException ex) when (IsSqliteEncryptionUnavailable(ex))
        {
            // Only the "required" mode turns missing encryption into a hard failure; the original
            // exception is kept as the inner exception. Any other mode value falls through to the
            // plain-SQLite path.
            if (string.Equals(databaseEncryptionMode, "required", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "GarvaTor storage encryption is required, but SQL encryption is unavailable. " + ex.Message,
                    ex);
            }

            Console.WriteLine(
                "GarvaTor storage warning: SQL encryption unavailable; using plain SQLite. " +
                ex.Message);
            useEncryptedConnections = false;
            databaseEncryptionAvailable = false;
            // The warning text falls back to a fixed sentence if the message is null.
            databaseEncryptionWarning = ex.Message ?? "SQL encryption unavailable.";
            connection = OpenPlainConnection(resolvedDatabasePath, false);
            InitializeSchema(connection, false);
        }

        _connection = connection;
        _databasePath = resolvedDatabasePath;
        _databasePassword = databasePassword;
        _useEncryptedConnections = useEncryptedConnections;
        _databaseEncryptionMode = databaseEncryptionMode;
        _databaseEncryptionAvailable = databaseEncryptionAvailable;
        _databaseEncryptionWarning = databaseEncryptionWarning;
        // Runs after every field is assigned, so any field it reads already holds the final
        // connection and encryption settings.
        InitializeStateCaches();
    }

    public Task<long> CountAsync(CancellationToken cancellationToken)
    {
        // Served from the cache without touching the database. A negative cached value is reported
        // as 0.
        return Task.FromResult(Math.Max(0, Interlocked.Read(ref _eventCountCache)));
    }

    public Task<long> GetLastRecordIdAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(Math.Max(0, Interlocked.Read(ref _lastRecordIdCache)));
    }

    public Task SetLastRecordIdAsync(long recordId, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            ReplaceLastRecordIdCache(recordId);
            // The persisted value is clamped, so -5 is stored as "0".
            SetStateValue("last_record_id", Math.Max(0, recordId).ToString());
            return Task.CompletedTask;
        }
    }

    public Task<string> GetLastOptimizedUtcAsync(CancellationToken cancellationToken)
    {
        lock (_stateSync)
        {
            return Task.FromResult(_lastOptimizedUtcCache);
        }
    }

    /// <summary>
    /// Runs synchronously under _sync and returns a completed task. Cancellation is checked only
    /// between steps, so a running VACUUM is not interrupted. Cancelling before the timestamp is
    /// written throws, and the previous last-optimized value stays in place.
    /// </summary>
    public Task<(bool Success, string Message, string? OptimizedAtUtc, long DbBytesBeforeVacuum, long DbBytesAfterVacuum)> OptimizeDatabaseAsync(
        CancellationToken cancellationToken,
        bool includeVacuum)
    {
        lock (_sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Both byte counts come from the same helper, so the before and after values can be
            // compared directly.
            var beforeBytes = CalculateDatabaseFootprintBytes(_databasePath);

            // Keep WAL growth bounded before online maintenance.
            try
            {
                ExecuteNonQuery(_connection, "PRAGMA wal_checkpoint(TRUNCATE);", 600);
            }
            catch
            {
                // Non-fatal.
            }

            cancellationToken.ThrowIfCancellationRequested();
            ExecuteNonQuery(_connection, "ANALYZE;", 600);

            cancellationToken.ThrowIfCancellationRequested();
            ExecuteNonQuery(_connection, "PRAGMA optimize;", 600);

            // VACUUM rewrites the whole file and is the slowest step, so it runs only when the
            // caller asks for it.
            if (includeVacuum)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ExecuteNonQuery(_connection, "VACUUM;", 3600);
                cancellationToken.ThrowIfCancellationRequested();
            }

            // The "O" round-trip format keeps the full precision and the UTC offset, so the stored
            // string parses back to the same instant.
            var optimizedUtc = DateTimeOffset.UtcNow.ToString("O");
            SetStateValue("last_optimized_utc", optimizedUtc);
            // _stateSync is taken while _sync is held. GetLastOptimizedUtcAsync takes only
            // _stateSync, so it can read the cache without waiting on maintenance.
            lock (_stateSync)
            {
                _lastOptimizedUtcCache = optimizedUtc;
            }

            try
            {
                // A second checkpoint after VACUUM truncates the WAL again, so the after-footprint
                // reflects the compacted file.
                ExecuteNonQuery(_connection, "PRAGMA wal_checkpoint(TRUNCATE);", 600);
            }
            catch
            {
                // Non-fatal.
            }

            var afterBytes = CalculateDatabaseFootprintBytes(_databasePath);

            // The message tells the caller whether a full vacuum ran or only online maintenance.
            var message = includeVacuum
                ? "Service database optimized."
                : "Service database optimized in online mode. Full vacuum was skipped while the live service is running.";
            return Task.FromResult((true, message, optimizedUtc, beforeBytes, afterBytes));
        }
    }

    /// <summary>
    /// False after a fallback to plain SQLite, even when encryption was requested.
    /// </summary>
    public bool DatabaseEncrypted => _useEncryptedConnections;
    public string DatabaseEncryptionMode => _databaseEncryptionMode;
    public bool DatabaseEncryptionAvailable => _databaseEncryptionAvailable;
    public string DatabaseEncryptionWarning => _databaseEncryptionWarning;
}
