/*
 * Decides how the local SQLite database file is stored and opened. EnsureEncrypted handles three
 * cases: it leaves the file plaintext, confirms the file opens with the machine key, or migrates a
 * plaintext file to SQLCipher. The migration tries an in-place rekey first and falls back to an
 * export-and-swap. ConnectionString builds every keyed connection. ApplyRuntimePragmas sets busy
 * timeout, WAL and synchronous mode on the helper connections here and, through the interceptor,
 * on each connection EF Core opens. The probes CanOpenWithKey, CanOpenWithoutKey and
 * LooksLikePlainSqlite choose the path, so they run before anything rewrites the file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// At-rest protection for telrador.db: SQLCipher native lib via Microsoft.Data.Sqlite when available,
/// otherwise plaintext SQLite in WAL mode (secrets remain envelope-encrypted).
/// </summary>
public static class SqliteAtRest
{
    /// <summary>
    /// Builds the connection string for one database file. DefaultTimeout is in seconds. The
    /// default ReadWriteCreate mode creates a missing file on open.
    /// </summary>
    public static string ConnectionString(
        string dbPath,
        byte[]? key,
        bool pooling = false,
        SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = mode,
            Pooling = pooling,
            DefaultTimeout = 5,
        };
        // A null or empty key leaves Password unset, so the file opens as plain SQLite. Otherwise
        // the key bytes become uppercase hex text: {0x0A, 0xFF} gives "0AFF". The rekey and ATTACH
        // statements below receive the same text, so every path uses one passphrase.
        if (key is { Length: > 0 })
            builder.Password = Convert.ToHexString(key);
        return builder.ToString();
    }

    /// <summary>Per-connection tuning for concurrent Kestrel / gateway / background workers.</summary>
    public static void ApplyRuntimePragmas(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // busy_timeout goes first so the following statements wait up to 5000 ms on a locked file
        // rather than failing immediately.
        ExecutePragma(connection, "PRAGMA busy_timeout=5000;");
        // journal_mode=WAL is recorded in the database file itself, so it outlasts this
        // connection.
        ExecutePragma(connection, "PRAGMA journal_mode=WAL;");
        ExecutePragma(connection, "PRAGMA synchronous=NORMAL;");
    }

    /// <summary>True when SQLCipher native bits are linked (cipher_version is non-empty).</summary>
    public static bool IsSqlCipherLoaded()
    {
        try
        {
            // Initializes the SQLitePCL provider before any connection is made. cipher_version
            // returns a value only when the linked native library is SQLCipher, so plain SQLite
            // yields null and the method returns false. Any exception, including a failed init,
            // also counts as not loaded.
            SQLitePCL.Batteries_V2.Init();
            using var connection = new SqliteConnection("Data Source=:memory:;Pooling=False");
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA cipher_version;";
            return !string.IsNullOrWhiteSpace(cmd.ExecuteScalar() as string);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares the first 16 bytes with the plain SQLite header; an encrypted SQLCipher file does
    /// not start with it. A missing file or one shorter than 16 bytes returns false. Sharing
    /// ReadWrite and Delete lets the check run while other processes hold the file open.
    /// </summary>
    public static bool LooksLikePlainSqlite(string dbPath)
    {
        if (!File.Exists(dbPath))
            return false;

        using var fs = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        Span<byte> header = stackalloc byte[SqliteHeader.Length];
        var read = fs.Read(header);
        return read >= SqliteHeader.Length && header.StartsWith(SqliteHeader);
    }

    public static void EnsureEncrypted(string dbPath, byte[] key, bool encrypt, ILogger? logger)
    {
        if (!encrypt)
        {
            logger?.LogWarning("TelvoBex:EncryptDatabase is false — SQLite is stored in plaintext.");
            EnsureWal(dbPath, []);
            return;
        }

        // Without the SQLCipher library the key cannot be applied, so this path only ensures WAL
        // on the plaintext file.
        if (!IsSqlCipherLoaded())
        {
            logger?.LogWarning(
                "SQLCipher native library is not loaded. telrador.db will not be encrypted at rest. Secrets (keys, SMTP) are still envelope-encrypted.");
            EnsureWal(dbPath, []);
            return;
        }

        // A missing file returns here without being created.
        if (!File.Exists(dbPath))
            return;

        // Fast path: already encrypted with this machine's key.
        if (CanOpenWithKey(dbPath, key))
        {
            EnsureWal(dbPath, key);
            return;
        }

        // Wrong key must NOT trigger "migrate plaintext" — that wipes keys on every POS.
        if (LooksLikePlainSqlite(dbPath) || CanOpenWithoutKey(dbPath))
        {
            try
            {
                EncryptExistingPlaintext(dbPath, key, logger);
            }
            catch (Exception ex)
            {
                // A failed migration is only logged; the file stays plaintext and startup
                // continues in WAL mode.
                logger?.LogWarning(ex,
                    "Could not SQLCipher-encrypt existing {Path}. Till will keep using plaintext SQLite; keys and SMTP remain envelope-encrypted.",
                    dbPath);
                EnsureWal(dbPath, []);
            }

            return;
        }

        throw new InvalidOperationException(
            $"SQLite file '{dbPath}' cannot be opened with this machine key (wrong KEK or corrupt file). Restore telrador.db from backup, or move it aside and re-onboard this POS. If you deleted LocalApplicationData/telvobex/machine-kek.bin, the encrypted DB cannot be recovered.");
    }

    /// <summary>
    /// Tries an in-place rekey on an unkeyed connection first. Success needs both a keyed open and
    /// a header that no longer reads as plain SQLite; only then are the -wal and -shm files removed
    /// and WAL re-enabled under the key. If either check fails, ExportViaAttach rebuilds the file
    /// instead.
    /// </summary>
    private static void EncryptExistingPlaintext(string dbPath, byte[] key, ILogger? logger)
    {
        var hex = Convert.ToHexString(key);

        using (var raw = Open(dbPath))
        {
            raw.Open();
            // The TRUNCATE checkpoint moves WAL contents into the main file, so the rekey covers
            // all committed data.
            Checkpoint(raw);
            using var rekey = raw.CreateCommand();
            rekey.CommandText = "PRAGMA rekey = '" + hex + "';";
            rekey.ExecuteNonQuery();
        }

        if (CanOpenWithKey(dbPath, key) && !LooksLikePlainSqlite(dbPath))
        {
            DeleteSidecar(dbPath, "-wal");
            DeleteSidecar(dbPath, "-shm");
            logger?.LogWarning("Migrated plaintext SQLite to SQLCipher at {Path}", dbPath);
            EnsureWal(dbPath, key);
            return;
        }

        ExportViaAttach(dbPath, key, hex, logger);
    }

    private static void ExportViaAttach(string dbPath, byte[] key, string hex, ILogger? logger)
    {
        // The encrypted copy is a sibling file: telrador.db becomes telrador.sqlcipher.db. Any
        // leftover from an earlier attempt is deleted first.
        var encrypted = Path.Combine(Path.GetDirectoryName(dbPath) ?? ".", Path.GetFileNameWithoutExtension(dbPath) + ".sqlcipher.db");
        if (File.Exists(encrypted))
            File.Delete(encrypted);

        // Opening with the key and running one query creates the target file keyed with the same
        // passphrase that ATTACH supplies below.
        using (var target = OpenCreate(encrypted, key))
        {
            target.Open();
            using var touch = target.CreateCommand();
            touch.CommandText = "SELECT count(*) FROM sqlite_master;";
            touch.ExecuteScalar();
        }

        using (var source = Open(dbPath))
        {
            source.Open();
            Checkpoint(source);
            using var attach = source.CreateCommand();
            // Single quotes in the path are doubled so it stays a valid SQL string literal inside
            // ATTACH.
            var escaped = encrypted.Replace("'", "''", StringComparison.Ordinal);
            attach.CommandText = $"ATTACH DATABASE '{escaped}' AS encrypted KEY '{hex}';";
            attach.ExecuteNonQuery();
            // sqlcipher_export copies the schema and data of the unkeyed main database into the
            // attached encrypted one.
            attach.CommandText = "SELECT sqlcipher_export('encrypted');";
            attach.ExecuteNonQuery();
            attach.CommandText = "DETACH DATABASE encrypted;";
            attach.ExecuteNonQuery();
        }

        var backup = dbPath + ".pre-sqlcipher";
        // File.Replace moves the encrypted file onto dbPath and keeps the plaintext original at
        // dbPath + ".pre-sqlcipher"; true ignores metadata merge errors.
        File.Replace(encrypted, dbPath, backup, true);
        // Journal files of the replaced plaintext database are removed so none sit beside the
        // encrypted file.
        DeleteSidecar(dbPath, "-wal");
        DeleteSidecar(dbPath, "-shm");

        // If the swapped file won't open with the key, the plaintext backup is copied back before
        // throwing, so the database stays usable.
        if (!CanOpenWithKey(dbPath, key))
        {
            File.Copy(backup, dbPath, true);
            throw new InvalidOperationException(
                $"SQLCipher export of '{dbPath}' could not be reopened. Restored the plaintext file.");
        }

        try
        {
            File.Delete(backup);
        }
        catch (IOException)
        {
            logger?.LogWarning("Left plaintext SQLite backup at {Path} — delete it after confirming the POS starts.", backup);
        }

        logger?.LogWarning("Migrated plaintext SQLite to SQLCipher at {Path}", dbPath);
        EnsureWal(dbPath, key);
    }

    private static void EnsureWal(string dbPath, byte[] key)
    {
        if (!File.Exists(dbPath))
            return;

        using var connection = new SqliteConnection(
            ConnectionString(dbPath, key.Length > 0 ? key : null));
        connection.Open();
        ApplyRuntimePragmas(connection);
    }

    private static void ExecutePragma(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static SqliteConnection OpenCreate(string dbPath, byte[] key) =>
        new(ConnectionString(dbPath, key));

    /// <summary>
    /// Open alone can succeed with a wrong key under SQLCipher, so the probe also reads
    /// sqlite_master. Any exception counts as false. Callers check that the file exists first,
    /// because this connection may create it.
    /// </summary>
    private static bool CanOpenWithKey(string dbPath, byte[] key)
    {
        try
        {
            using var c = new SqliteConnection(ConnectionString(dbPath, key));
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
            cmd.ExecuteScalar();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same probe without a key. Open uses ReadWrite mode, so a missing file fails instead of being
    /// created.
    /// </summary>
    private static bool CanOpenWithoutKey(string dbPath)
    {
        try
        {
            using var c = Open(dbPath);
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
            cmd.ExecuteScalar();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// WAL-safe snapshot for fiscal evidence packs; falls back to a raw file copy.
    /// </summary>
    public static void SnapshotDatabase(string sourcePath, string destPath, byte[]? key)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Fiscal database is missing.", sourcePath);

        var dir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        if (File.Exists(destPath))
            File.Delete(destPath);

        // Opens the source read-write without create, with the key when one is given. The
        // checkpoint puts committed WAL data into the main file before anything is copied.
        using var source = new SqliteConnection(ConnectionString(sourcePath, key is { Length: > 0 } ? key : null, false, SqliteOpenMode.ReadWrite));
        source.Open();
        ApplyRuntimePragmas(source);
        Checkpoint(source);

        try
        {
            using var cmd = source.CreateCommand();
            // The destination is a bound parameter, so the path needs no escaping. Only a
            // non-empty output file counts as success; an empty or missing one falls through to
            // the raw copy.
            cmd.CommandText = "VACUUM INTO $dest";
            cmd.Parameters.AddWithValue("$dest", destPath);
            cmd.ExecuteNonQuery();
            if (File.Exists(destPath) && new FileInfo(destPath).Length > 0)
                return;
        }
        catch (SqliteException)
        {
            // VACUUM INTO unavailable — raw copy.
        }

        // Copies only the main file, relying on the checkpoint above for WAL contents; an
        // encrypted source stays encrypted byte for byte.
        File.Copy(sourcePath, destPath, true);
    }

    private static SqliteConnection Open(string dbPath) =>
        new(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
        }.ToString());

    private static void Checkpoint(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        try
        {
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            // Checkpoint is best effort.
        }
    }

    /// <summary>
    /// Appends the suffix to the full path, e.g. telrador.db becomes telrador.db-wal.
    /// </summary>
    private static void DeleteSidecar(string dbPath, string suffix)
    {
        var path = dbPath + suffix;
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// The 16-byte header a plain SQLite 3 file begins with, including the trailing NUL.
    /// </summary>
    private static readonly byte[] SqliteHeader = "SQLite format 3\0"u8.ToArray();
}

/// <summary>
/// Re-applies WAL + busy timeout after EF opens a connection (SQLCipher key is set by the provider).
/// Required so several POS processes can share telrador.db without "database is locked" spikes.
/// </summary>
public sealed class SqliteRuntimePragmaInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// The interceptor has no fields, so one instance serves every connection.
    /// </summary>
    public static SqliteRuntimePragmaInterceptor Instance { get; } = new();

    public override void ConnectionOpened(
        System.Data.Common.DbConnection connection,
        ConnectionEndEventData eventData) => Apply(connection);

    public override System.Threading.Tasks.Task ConnectionOpenedAsync(
        System.Data.Common.DbConnection connection,
        ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Apply(connection);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private static void Apply(System.Data.Common.DbConnection connection)
    {
        // Connections from other providers pass through unchanged.
        if (connection is SqliteConnection sqlite)
            SqliteAtRest.ApplyRuntimePragmas(sqlite);
    }
}
