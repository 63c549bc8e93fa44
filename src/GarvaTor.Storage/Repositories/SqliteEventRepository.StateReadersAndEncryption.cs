/*
 * Opens the SQLite event database, reads and caches its counters, and turns result rows into
 * record objects. It also resolves the database path and password and enforces SQLCipher
 * encryption. The startup cache fill reads the key/value state table and falls back to COUNT/MAX
 * queries, writing the recomputed values back. After that the count and last-id caches change only
 * through Interlocked calls. EnsureEncryptedDatabase checks the file with key-only and key-less
 * opens, and rekeys a plain file in place. The key comes from an environment variable or from a
 * key file next to the database, protected with machine-scoped DPAPI on Windows.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using GarvaTor.Core.Models;
using System.Security.Cryptography;

namespace GarvaTor.Storage.Repositories;

public sealed partial class SqliteEventRepository : IEventRepository, IDisposable
{
    private string GetStateValue(string key)
    {
        // Reads one row of the state table; a missing key (ExecuteScalar returns null) or a NULL
        // value both come back as an empty string, because Convert.ToString maps null and DBNull
        // to "".
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT value FROM state WHERE key=$key LIMIT 1;";
        command.Parameters.AddWithValue("$key", key);
        return Convert.ToString(command.ExecuteScalar()) ?? string.Empty;
    }

    private void SetStateValue(string key, string value)
    {
        using var command = _connection.CreateCommand();
        // Upsert on the key column, so repeated writes of the same key replace the value instead
        // of failing on the uniqueness conflict; a null value is stored as an empty string.
        command.CommandText = """
INSERT INTO state(key, value)
VALUES($key, $value)
ON CONFLICT(key) DO UPDATE SET value=excluded.value;
""";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value ?? string.Empty);
        command.ExecuteNonQuery();
    }

    private void InitializeStateCaches()
    {
        // Fills all four caches under _sync so no other locked section sees some caches loaded and
        // others still at their defaults.
        lock (_sync)
        {
            _eventCountCache = ReadLongStateOrQuery("event_count", "SELECT COUNT(1) FROM events;");
            _dnsEventCountCache = ReadLongStateOrQuery("dns_event_count", "SELECT COUNT(1) FROM dns_events;");
            // Unlike the counters, last_record_id is not range-checked; a failed parse leaves 0 in
            // the cache, which is then replaced by MAX(record_id) and persisted.
            if (!long.TryParse(GetStateValue("last_record_id"), out _lastRecordIdCache))
            {
                _lastRecordIdCache = ExecuteScalarLong(_connection, "SELECT COALESCE(MAX(record_id), 0) FROM events;");
                SetStateValue("last_record_id", _lastRecordIdCache.ToString());
            }

            _lastOptimizedUtcCache = GetStateValue("last_optimized_utc");
        }
    }

    private long ReadLongStateOrQuery(string key, string sql)
    {
        // A stored value is trusted only if it parses and is non-negative; for example "-3" or
        // "abc" triggers a full COUNT query, and the result is written back so the next start can
        // skip the scan.
        if (long.TryParse(GetStateValue(key), out var value) && value >= 0)
        {
            return value;
        }

        var queried = ExecuteScalarLong(_connection, sql);
        SetStateValue(key, queried.ToString());
        return queried;
    }


    private SqliteConnection OpenReadConnection()
    {
        // Read connections use the same path and, when encryption is on, the same password as the
        // main connection, but open read-only so they cannot create or modify the file.
        if (!_useEncryptedConnections)
        {
            return OpenPlainConnection(_databasePath, readOnly: true);
        }

        return OpenEncryptedConnection(_databasePath, _databasePassword, readOnly: true);
    }

    private void SetEventCountCache(long value)
    {
        // Replaces the counter outright and clamps negatives to 0; for example -5 is stored as 0.
        Interlocked.Exchange(ref _eventCountCache, Math.Max(0, value));
    }

    private void AdjustEventCountCache(long delta)
    {
        long snapshot;
        long updated;
        // Compare-and-swap loop: recompute from a fresh snapshot until no other thread changed the
        // counter in between, so concurrent adjustments are never lost. The result is floored at
        // 0, so a snapshot of 5 with delta -8 stores 0.
        do
        {
            snapshot = Interlocked.Read(ref _eventCountCache);
            updated = Math.Max(0, snapshot + delta);
        } while (Interlocked.CompareExchange(ref _eventCountCache, updated, snapshot) != snapshot);
    }

    private void SetDnsEventCountCache(long value)
    {
        Interlocked.Exchange(ref _dnsEventCountCache, Math.Max(0, value));
    }

    private void AdjustDnsEventCountCache(long delta)
    {
        long snapshot;
        long updated;
        // Same lock-free clamp-at-zero loop as AdjustEventCountCache, applied to the DNS event
        // counter.
        do
        {
            snapshot = Interlocked.Read(ref _dnsEventCountCache);
            updated = Math.Max(0, snapshot + delta);
        } while (Interlocked.CompareExchange(ref _dnsEventCountCache, updated, snapshot) != snapshot);
    }

    private void SetLastRecordIdCache(long value)
    {
        long snapshot;
        long updated;
        // Moves the cached id only upward: with a cache of 100, value 90 leaves 100 and value 120
        // stores 120, even when writers race.
        do
        {
            snapshot = Interlocked.Read(ref _lastRecordIdCache);
            updated = Math.Max(snapshot, value);
        } while (Interlocked.CompareExchange(ref _lastRecordIdCache, updated, snapshot) != snapshot);
    }

    private void ReplaceLastRecordIdCache(long value)
    {
        // Unlike SetLastRecordIdCache, this can lower the cached id, but never below 0.
        Interlocked.Exchange(ref _lastRecordIdCache, Math.Max(0, value));
    }

    private static long CalculateDatabaseFootprintBytes(string databasePath)
    {
        var totalBytes = 0L;
        // Adds the main file and its -wal and -shm sidecar files used in SQLite WAL mode; a file
        // that is absent adds nothing.
        var files = new[] { databasePath, databasePath + "-wal", databasePath + "-shm" };
        foreach (var file in files)
        {
            try
            {
                if (File.Exists(file))
                {
                    totalBytes += new FileInfo(file).Length;
                }
            }
            catch
            {
                // 文件清理瞬间可能被其他线程移动或删除，忽略该次采样。
            }
        }

        return totalBytes;
    }

    private static SecurityEventRecord ReadSecurityEventRecord(SqliteDataReader reader)
    {
        // A missing or unparseable timestamp is replaced with the current time instead of failing
        // the whole row.
        if (!DateTimeOffset.TryParse(Convert.ToString(reader["ts_utc"]) ?? string.Empty, out var ts))
        {
            ts = DateTimeOffset.UtcNow;
        }

        // record_id and event_id are converted without a null fallback, so a NULL there makes
        // Convert throw. Columns wrapped in HasColumn are optional, so queries that select fewer
        // columns still map, with empty, false or null defaults.
        return new SecurityEventRecord(
                RecordId: Convert.ToInt64(reader["record_id"]),
                TimestampUtc: ts,
                Verdict: Convert.ToString(reader["verdict"]) ?? string.Empty,
                Protocol: Convert.ToString(reader["protocol"]) ?? string.Empty,
                SrcIp: Convert.ToString(reader["src_ip"]) ?? string.Empty,
                SrcPort: DbNullableInt(reader["src_port"]),
                DstIp: Convert.ToString(reader["dst_ip"]) ?? string.Empty,
                DstPort: DbNullableInt(reader["dst_port"]),
                AppPath: Convert.ToString(reader["app_path"]) ?? string.Empty,
                Pid: DbNullableInt(reader["pid"]),
                RuleName: Convert.ToString(reader["rule_name"]) ?? string.Empty,
                Provider: Convert.ToString(reader["provider"]) ?? string.Empty,
                EventId: Convert.ToInt32(reader["event_id"]),
                Direction: Convert.ToString(reader["direction"]) ?? string.Empty,
                InBytes: DbNullableLong(reader["in_bytes"]) ?? 0,
                OutBytes: DbNullableLong(reader["out_bytes"]) ?? 0,
                Listed: HasColumn(reader, "listed") && DbNullableBool(reader["listed"]),
                ListedLevel: HasColumn(reader, "listed_level") ? Convert.ToString(reader["listed_level"]) ?? string.Empty : string.Empty,
                SrcListed: HasColumn(reader, "src_listed") && DbNullableBool(reader["src_listed"]),
                SrcListedLevel: HasColumn(reader, "src_listed_level") ? Convert.ToString(reader["src_listed_level"]) ?? string.Empty : string.Empty,
                DstListed: HasColumn(reader, "dst_listed") && DbNullableBool(reader["dst_listed"]),
                DstListedLevel: HasColumn(reader, "dst_listed_level") ? Convert.ToString(reader["dst_listed_level"]) ?? string.Empty : string.Empty,
                SrcCountry: HasColumn(reader, "src_country") ? Convert.ToString(reader["src_country"]) ?? string.Empty : string.Empty,
                SrcAsn: HasColumn(reader, "src_asn") ? Convert.ToString(reader["src_asn"]) ?? string.Empty : string.Empty,
                SrcAsnOrg: HasColumn(reader, "src_asn_org") ? Convert.ToString(reader["src_asn_org"]) ?? string.Empty : string.Empty,
                SrcLat: HasColumn(reader, "src_lat") ? DbNullableDouble(reader["src_lat"]) : null,
                SrcLon: HasColumn(reader, "src_lon") ? DbNullableDouble(reader["src_lon"]) : null,
                DstCountry: HasColumn(reader, "dst_country") ? Convert.ToString(reader["dst_country"]) ?? string.Empty : string.Empty,
                DstAsn: HasColumn(reader, "dst_asn") ? Convert.ToString(reader["dst_asn"]) ?? string.Empty : string.Empty,
                DstAsnOrg: HasColumn(reader, "dst_asn_org") ? Convert.ToString(reader["dst_asn_org"]) ?? string.Empty : string.Empty,
                DstLat: HasColumn(reader, "dst_lat") ? DbNullableDouble(reader["dst_lat"]) : null,
                DstLon: HasColumn(reader, "dst_lon") ? DbNullableDouble(reader["dst_lon"]) : null,
                FlowState: HasColumn(reader, "flow_state") ? Convert.ToString(reader["flow_state"]) ?? string.Empty : string.Empty);
    }

    private static MapRouteAggregateRecord ReadMapRouteAggregateRecord(SqliteDataReader reader)
    {
        // Maps one row of a grouped route query; here every column is read directly, so the query
        // must select all of them.
        if (!DateTimeOffset.TryParse(Convert.ToString(reader["max_ts_utc"]) ?? string.Empty, out var maxTimestamp))
        {
            maxTimestamp = DateTimeOffset.UtcNow;
        }

        return new MapRouteAggregateRecord(
            MinRecordId: Convert.ToInt64(reader["min_record_id"]),
            MaxRecordId: Convert.ToInt64(reader["max_record_id"]),
            EventCount: Convert.ToInt32(reader["event_count"]),
            LastTimestampUtc: maxTimestamp,
            SrcIp: Convert.ToString(reader["src_ip"]) ?? string.Empty,
            DstIp: Convert.ToString(reader["dst_ip"]) ?? string.Empty,
            SrcLat: DbNullableDouble(reader["src_lat"]),
            SrcLon: DbNullableDouble(reader["src_lon"]),
            SrcCountry: Convert.ToString(reader["src_country"]) ?? string.Empty,
            SrcAsnOrg: Convert.ToString(reader["src_asn_org"]) ?? string.Empty,
            DstLat: DbNullableDouble(reader["dst_lat"]),
            DstLon: DbNullableDouble(reader["dst_lon"]),
            DstCountry: Convert.ToString(reader["dst_country"]) ?? string.Empty,
            DstAsnOrg: Convert.ToString(reader["dst_asn_org"]) ?? string.Empty,
            Listed: DbNullableBool(reader["listed"]),
            ListedLevel: Convert.ToString(reader["listed_level"]) ?? string.Empty,
            SrcListed: DbNullableBool(reader["src_listed"]),
            SrcListedLevel: Convert.ToString(reader["src_listed_level"]) ?? string.Empty,
            DstListed: DbNullableBool(reader["dst_listed"]),
            DstListedLevel: Convert.ToString(reader["dst_listed_level"]) ?? string.Empty,
            AllowIn: Convert.ToInt32(reader["allow_in"]),
            AllowOut: Convert.ToInt32(reader["allow_out"]),
            BlockIn: Convert.ToInt32(reader["block_in"]),
            BlockOut: Convert.ToInt32(reader["block_out"]),
            AllowInInitiate: Convert.ToInt32(reader["allow_in_initiate"]),
            AllowInReply: Convert.ToInt32(reader["allow_in_reply"]),
            AllowInStateful: Convert.ToInt32(reader["allow_in_stateful"]),
            AllowOutInitiate: Convert.ToInt32(reader["allow_out_initiate"]),
            AllowOutReply: Convert.ToInt32(reader["allow_out_reply"]),
            AllowOutStateful: Convert.ToInt32(reader["allow_out_stateful"]),
            BlockInInitiate: Convert.ToInt32(reader["block_in_initiate"]),
            BlockInReply: Convert.ToInt32(reader["block_in_reply"]),
            BlockInStateful: Convert.ToInt32(reader["block_in_stateful"]),
            BlockOutInitiate: Convert.ToInt32(reader["block_out_initiate"]),
            BlockOutReply: Convert.ToInt32(reader["block_out_reply"]),
            BlockOutStateful: Convert.ToInt32(reader["block_out_stateful"]),
            AllowTotal: Convert.ToInt32(reader["allow_total"]),
            BlockTotal: Convert.ToInt32(reader["block_total"]),
            AppPathHexCsv: Convert.ToString(reader["app_path_hex_csv"]) ?? string.Empty);
    }

    private static DnsQueryRecord ReadDnsQueryRecord(SqliteDataReader reader)
    {
        // Like the security reader, an unparseable timestamp becomes the current time.
        if (!DateTimeOffset.TryParse(Convert.ToString(reader["ts_utc"]) ?? string.Empty, out var ts))
        {
            ts = DateTimeOffset.UtcNow;
        }

        return new DnsQueryRecord(
            RecordId: Convert.ToInt64(reader["record_id"]),
            TimestampUtc: ts,
            Domain: Convert.ToString(reader["domain"]) ?? string.Empty,
            SourceApp: Convert.ToString(reader["source_app"]) ?? string.Empty,
            Pid: DbNullableInt(reader["pid"]),
            Status: HasColumn(reader, "status") ? Convert.ToString(reader["status"]) ?? "NONE" : "NONE",
            RuleListMatch: HasColumn(reader, "rule_list_match") ? Convert.ToString(reader["rule_list_match"]) ?? "None" : "None",
            Category: HasColumn(reader, "category") ? Convert.ToString(reader["category"]) ?? string.Empty : string.Empty);
    }

    private static bool HasColumn(SqliteDataReader reader, string columnName)
    {
        // Linear, case-insensitive scan of the reader's column names; it runs once per optional
        // column per row.
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static void ExecuteNonQuery(SqliteConnection connection, string commandText, int timeoutSeconds)
    {
        using var command = connection.CreateCommand();
        command.CommandText = commandText;
        // Enforces a floor of 30 seconds: a request for 10 becomes 30, while 120 stays 120.
        command.CommandTimeout = Math.Max(30, timeoutSeconds);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only a non-blank path that is fully qualified after expanding environment variables is used.
    /// Relative or blank input falls back to GarvaTor\garvator.sqlite under the common application
    /// data folder.
    /// </summary>
    private static string ResolveDatabasePath(string databasePath)
    {
        if (!string.IsNullOrWhiteSpace(databasePath))
        {
            var expanded = Environment.ExpandEnvironmentVariables(databasePath);
            if (Path.IsPathFullyQualified(expanded))
            {
                return expanded;
            }
        }

        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(baseDir, "GarvaTor", "garvator.sqlite");
    }

    private static SqliteConnection OpenEncryptedConnection(string databasePath, string password, bool readOnly = false)
    {
        // Setting Password makes Microsoft.Data.Sqlite send the key on open, which requires a
        // SQLCipher-capable native library. Private cache keeps this connection's page cache
        // separate from others.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Password = password
        };
        try
        {
            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            // Forces a real read, because with a wrong key the open itself can succeed and the
            // failure only appears when pages are read.
            EnsureConnectionReadable(connection);
            return connection;
        }
        catch (Exception ex) when (IsSqliteEncryptionUnsupported(ex))
        {
            // The wrapped message contains "sqlcipher-capable", which
            // IsSqliteEncryptionUnsupported matches, so this rethrown error is still classed as
            // unsupported encryption further up.
            throw new InvalidOperationException("SQL database encryption is not supported by the current SQLite provider. Install a SQLCipher-capable provider or set a compatible runtime package.", ex);
        }
    }

    private static void EnsureConnectionReadable(SqliteConnection conn)
    {
        using var command = conn.CreateCommand();
        command.CommandText = "SELECT COUNT(1) FROM sqlite_master;";
        // Runs a catalog count only to make SQLite read the schema; the result is discarded, and
        // any read failure surfaces as an exception.
        _ = Convert.ToInt32(command.ExecuteScalar() ?? 0);
    }

    private static SqliteConnection OpenPlainConnection(string databasePath, bool readOnly = false)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private
        };

        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        EnsureConnectionReadable(connection);
        return connection;
    }

    private static string ResolveDatabasePassword(string databasePath)
    {
        // Lookup order is the primary environment variable, then the legacy one, then the key
        // file; whitespace-only values are skipped and others are trimmed.
        var env = Environment.GetEnvironmentVariable(DatabasePasswordEnv);
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env.Trim();
        }

        var legacyEnv = Environment.GetEnvironmentVariable(DatabasePasswordLegacyEnv);
        if (!string.IsNullOrWhiteSpace(legacyEnv))
        {
            return legacyEnv.Trim();
        }

        return ResolveOrCreateMachineScopedPassword(databasePath);
    }

    private static string ResolveDatabaseEncryptionMode()
    {
        // Only "required", in any case and with surrounding spaces trimmed, selects strict mode;
        // unset, empty or any other value gives "preferred".
        var raw = (Environment.GetEnvironmentVariable(DatabaseEncryptionModeEnv) ?? string.Empty).Trim();
        return string.Equals(raw, "required", StringComparison.OrdinalIgnoreCase)
            ? "required"
            : "preferred";
    }

    private static string ResolveOrCreateMachineScopedPassword(string databasePath)
    {
        // The key file sits in the database's directory, so moving the database without it loses
        // access to an encrypted file.
        var keyPath = Path.Combine(Path.GetDirectoryName(databasePath)!, DatabaseKeyFileName);
        if (File.Exists(keyPath))
        {
            var protectedKey = File.ReadAllBytes(keyPath);
            return Convert.ToBase64String(UnprotectDatabaseKey(protectedKey));
        }

        // A new key is 32 random bytes, and the password is its Base64 form (44 characters). The
        // key file holds the protected bytes, and the raw key is returned without a further read.
        var rawKey = RandomNumberGenerator.GetBytes(32);
        var protectedBytes = ProtectDatabaseKey(rawKey);
        WriteAllBytesAtomic(keyPath, protectedBytes);
        return Convert.ToBase64String(rawKey);
    }

    private static byte[] ProtectDatabaseKey(byte[] rawKey)
    {
        // On Windows the key is wrapped with DPAPI in machine scope; elsewhere the bytes are
        // stored and returned unchanged, so ProtectDatabaseKey and UnprotectDatabaseKey stay
        // symmetric per platform.
        if (OperatingSystem.IsWindows())
        {
            return DpapiProtect(rawKey, DatabaseKeyEntropy, machineScope: true);
        }

        return rawKey;
    }

    private static byte[] UnprotectDatabaseKey(byte[] protectedKey)
    {
        if (OperatingSystem.IsWindows())
        {
            return DpapiUnprotect(protectedKey, DatabaseKeyEntropy);
        }

        return protectedKey;
    }

    private static byte[] DpapiProtect(byte[] data, byte[] entropy, bool machineScope)
    {
        // Both inputs are copied into unmanaged heap memory that the outer finally releases with
        // FreeHGlobal, even when the call throws.
        var input = CreateBlob(data);
        var entropyInput = CreateBlob(entropy);
        try
        {
            const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
            const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

            // UI_FORBIDDEN makes the call fail rather than prompt; with machineScope the flags are
            // 0x1 | 0x4 = 0x5, so any account on the machine can decrypt, not only the caller.
            var flags = CRYPTPROTECT_UI_FORBIDDEN | (machineScope ? CRYPTPROTECT_LOCAL_MACHINE : 0);
            if (!CryptProtectData(ref input, null, ref entropyInput, IntPtr.Zero, IntPtr.Zero, flags, out var output))
            {
                throw new InvalidOperationException($"CryptProtectData failed with Win32 error {Marshal.GetLastWin32Error()}.");
            }

            try
            {
                // Windows allocates the output buffer, so it is copied to a managed array first
                // and then released with LocalFree, not FreeHGlobal.
                return BlobToBytes(output);
            }
            finally
            {
                FreeLocalBlob(ref output);
            }
        }
        finally
        {
            FreeHeapBlob(ref input);
            FreeHeapBlob(ref entropyInput);
        }
    }

    private static byte[] DpapiUnprotect(byte[] data, byte[] entropy)
    {
        var input = CreateBlob(data);
        var entropyInput = CreateBlob(entropy);
        try
        {
            const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

            // The entropy must be the same bytes given to CryptProtectData or decryption fails;
            // the description output is not requested.
            if (!CryptUnprotectData(ref input, IntPtr.Zero, ref entropyInput, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out var output))
            {
                throw new InvalidOperationException($"CryptUnprotectData failed with Win32 error {Marshal.GetLastWin32Error()}.");
            }

            try
            {
                return BlobToBytes(output);
            }
            finally
            {
                FreeLocalBlob(ref output);
            }
        }
        finally
        {
            FreeHeapBlob(ref input);
            FreeHeapBlob(ref entropyInput);
        }
    }

    private static DataBlob CreateBlob(byte[] content)
    {
        // Null and empty input both become a zero-length blob with a null pointer, which
        // FreeHeapBlob then skips.
        var data = content ?? [];
        if (data.Length == 0)
        {
            return new DataBlob { cbData = 0, pbData = IntPtr.Zero };
        }

        var ptr = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, ptr, data.Length);
        return new DataBlob { cbData = data.Length, pbData = ptr };
    }

    private static byte[] BlobToBytes(DataBlob blob)
    {
        if (blob.cbData <= 0 || blob.pbData == IntPtr.Zero)
        {
            return [];
        }

        var bytes = new byte[blob.cbData];
        // Copies into managed memory so the native buffer can be freed right after.
        Marshal.Copy(blob.pbData, bytes, 0, blob.cbData);
        return bytes;
    }

    private static void FreeHeapBlob(ref DataBlob blob)
    {
        if (blob.pbData != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(blob.pbData);
            // Clearing the fields makes a second free of the same blob a no-op.
            blob.pbData = IntPtr.Zero;
            blob.cbData = 0;
        }
    }

    private static void FreeLocalBlob(ref DataBlob blob)
    {
        if (blob.pbData != IntPtr.Zero)
        {
            LocalFree(blob.pbData);
            blob.pbData = IntPtr.Zero;
            blob.cbData = 0;
        }
    }

    private static void WriteAllBytesAtomic(string targetPath, byte[] content)
    {
        var directory = Path.GetDirectoryName(targetPath);
        Directory.CreateDirectory(directory!);
        // The temporary file goes in the target's own directory so the final move stays on one
        // volume; the GUID name keeps concurrent writers from colliding.
        var tmpPath = Path.Combine(directory!, $"{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.tmp");
        File.WriteAllBytes(tmpPath, content);
        // The overwriting move replaces the target in one step, so a reader never sees a partly
        // written key file.
        File.Move(tmpPath, targetPath, overwrite: true);
    }

    private static void EnsureEncryptedDatabase(string databasePath, string password)
    {
        // With no file there is nothing to verify or migrate here.
        if (!File.Exists(databasePath))
        {
            return;
        }

        // The key already works, so the file is encrypted; the key-less check then confirms it
        // cannot also be read without a key.
        if (CanOpenWithPassword(databasePath, password, out _))
        {
            EnsurePlainOpenBlocked(databasePath);
            return;
        }

        // Neither a keyed nor a plain open works, so the file cannot be rekeyed; the message text
        // matches a pattern in IsSqliteEncryptionUnavailable.
        if (!CanOpenWithoutPassword(databasePath, out var plainReadError))
        {
            throw new InvalidOperationException("Database open failed with SQL key and plain fallback. " + plainReadError);
        }

        // The file opened without a key, so it is plaintext: encrypt it in place, then prove the
        // key opens it and that a key-less open now fails.
        RekeyPlainDatabase(databasePath, password);
        if (!CanOpenWithPassword(databasePath, password, out var reopenError))
        {
            throw new InvalidOperationException("Database rekey failed; cannot reopen encrypted database. " + reopenError);
        }

        EnsurePlainOpenBlocked(databasePath);
    }

    private static void EnsurePlainOpenBlocked(string databasePath)
    {
        if (!File.Exists(databasePath))
        {
            return;
        }

        // A successful key-less read means the file is still plaintext; this message also matches
        // IsSqliteEncryptionUnavailable.
        if (CanOpenWithoutPassword(databasePath, out var plainReadError))
        {
            throw new InvalidOperationException("SQL encryption verification failed: database can be opened without a key.");
        }

        if (string.IsNullOrWhiteSpace(plainReadError))
        {
            return;
        }

        _ = plainReadError.ToLowerInvariant().Contains("locked");
    }

    private static bool CanOpenWithPassword(string databasePath, string password, out string error)
    {
        try
        {
            // Uses the read-write-create mode; callers check first that the file exists. The error
            // text is the full exception string, stack trace included.
            using var _ = OpenEncryptedConnection(databasePath, password);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.ToString();
            return false;
        }
    }

    private static bool CanOpenWithoutPassword(string databasePath, out string error)
    {
        try
        {
            // Opens read-only with no key; an encrypted file may open but then fails the schema
            // read, which is what this check relies on.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private
            };
            using var conn = new SqliteConnection(builder.ToString());
            conn.Open();
            EnsureConnectionReadable(conn);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.ToString();
            return false;
        }
    }

    private static void RekeyPlainDatabase(string databasePath, string password)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Cache = SqliteCacheMode.Private
        };
        using var conn = new SqliteConnection(builder.ToString());

        try
        {
            conn.Open();
            using var command = conn.CreateCommand();
            command.CommandText = "PRAGMA rekey = " + ToSqlStringLiteral(password) + ";";
            command.ExecuteNonQuery();
        }
        catch (Exception ex) when (IsSqliteEncryptionUnsupported(ex))
        {
            throw new InvalidOperationException("SQL database encryption is not supported by the current SQLite provider. Install a SQLCipher-capable provider or set a compatible runtime package.", ex);
        }
    }

    private static string ToSqlStringLiteral(string value)
    {
        // Doubles each single quote, the SQL escape inside a string literal; null becomes ''.
        return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
    }

    private static bool IsSqliteEncryptionUnsupported(Exception ex)
    {
        // Matches against the full exception text, which includes inner exceptions and stack
        // frames, lowercased so the match ignores case.
        var text = ex.ToString().ToLowerInvariant();
        return text.Contains("sqlite3_key")
               || text.Contains("sqlite3_rekey")
               || text.Contains("no such pragma: rekey")
               || text.Contains("not authorized")
               || text.Contains("doesn't support encryption")
               || text.Contains("sqlcipher-capable");
    }

    private static bool IsSqliteEncryptionUnavailable(Exception ex)
    {
        if (IsSqliteEncryptionUnsupported(ex))
        {
            return true;
        }

        var text = ex.ToString().ToLowerInvariant();
        // Widens the unsupported-encryption test with this file's own verification messages and
        // with native SQLite library load or type-initialization failures.
        return text.Contains("encryption verification failed")
               || text.Contains("database can be opened without a key")
               || text.Contains("database open failed with sql key and plain fallback")
               || text.Contains("type initializer for 'microsoft.data.sqlite.sqliteconnection'")
               || text.Contains("sqlitepcl")
               || text.Contains("e_sqlite3")
               || text.Contains("unable to load shared library")
               || text.Contains("dllnotfoundexception")
               || text.Contains("badimageformatexception");
    }
}
