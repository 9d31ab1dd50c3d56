/*
 * Registers the SQLite-backed TelradorDbContext and runs the start-up sequence that prepares the
 * local database before the app serves requests. The context options decide when they are built
 * whether SQLCipher is used and whether a missing file may be created, based on options, the
 * fiscal journal and the coupon ledger. InitializeTelradorDatabaseAsync sends the accounting
 * profile down a shorter path. On the till path it either refuses to open a missing database or
 * snapshots, encrypts, creates, patches, seeds, replays the ledger, aligns the header and loads
 * printer settings. It then ensures key files exists, verifies the audit chain and reconciles
 * integrity state. Both paths share EnsureSchemaPatchesAsync, whose raw column checks go through
 * the whitelisted ColumnExistsAsync.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Application.Integrity;
using TelvoBex.Application.Ledger;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Partners;
using TelvoBex.Features.Accounting;
using TelvoBex.Features.Accounting.TelradorLink;
using TelvoBex.Features.Catalog.Barcodes;
using TelvoBex.Features.Pharmacy;
using TelvoBex.Features.Purchases;
using TelvoBex.Features.Ocr;
using TelvoBex.Features.Market;
using TelvoBex.Features.BankAccounts;
using TelvoBex.Features.Reports;
using TelvoBex.Features.Till;
using TelvoBex.Features.Documents;
using TelvoBex.Features.Catalog.Fields;
using TelvoBex.Features.Debts;
using TelvoBex.Features.FastFood;
using TelvoBex.Features.Support;
using TelvoBex.Features.Stock;
using TelvoBex.Features.Printing;
using TelvoBex.Features.SalesBook;
using TelvoBex.Features.PurchaseBook;
using TelvoBex.Features.SalesInvoices;
using TelvoBex.Features.Tables;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Printing;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Persistence;

/// <summary>
/// Static extension holder; its private whitelists are shared by every ColumnExistsAsync call.
/// </summary>
public static class PersistenceServiceCollectionExtensions
{
    /// <summary>
    /// Registers the context with a provider-aware options lambda, so file existence, encryption
    /// state, journal and ledger are examined when options are built rather than at registration
    /// time.
    /// </summary>
    public static IServiceCollection AddTelradorPersistence(
        this IServiceCollection services,
        IConfiguration configuration,
        IHostEnvironment environment)
    {
        services.AddDbContext<TelradorDbContext>(
            (sp, options) =>
            {
                var paths = sp.GetRequiredService<LocalDataDirectory>();
                var opts = sp.GetRequiredService<IOptions<TelvoBexOptions>>().Value;
                // Encryption needs both the option and a loaded SQLCipher library; if either is
                // missing the connection is opened without a key.
                var useCipher = opts.EncryptDatabase && SqliteAtRest.IsSqlCipherLoaded();
                // Opening a plaintext SQLite file with a cipher key makes SQLCipher reject it as
                // not a database, so a file still in plain form is opened keyless.
                if (useCipher && File.Exists(paths.DatabasePath)
                    && SqliteAtRest.LooksLikePlainSqlite(paths.DatabasePath))
                    useCipher = false; // migration: plaintext file still on disk
                // The protector is asked for a key only when it will be used; the placeholder
                // array is never passed on, because the connection string gets null when
                // encryption is off.
                var key = useCipher
                    ? sp.GetRequiredService<IDataAtRestProtector>().GetSqlCipherKey()
                    : Array.Empty<byte>();
                // GetService rather than GetRequiredService: a host without an AgentProfile is
                // treated as a till, not an accounting install.
                var profile = sp.GetService<AgentProfile>();
                var isAccounting = profile is {IsAccounting: true};
                // The accounting profile does not consult the fiscal journal at all and uses a
                // default read result in its place.
                var journalRead = isAccounting
                    ? new FiscalJournalRead()
                    : sp.GetRequiredService<IFiscalJournal>().Read();
                // Till: missing telrador.db + empty valid journal → create empty.
                var fileExists = File.Exists(paths.DatabasePath);
                // A missing file is created only when the journal read allows an empty database,
                // on the accounting profile, or when the coupon ledger holds coupons to rebuild it
                // from (the start-up replay). Otherwise ReadWrite is used, so opening fails
                // instead of producing an empty telrador.db that would disagree with a fiscal journal
                // that already holds coupons.
                var mode = fileExists || isAccounting
                           || FiscalIntegrityRules.AllowCreateEmptyDatabase(journalRead)
                           || sp.GetRequiredService<ICouponLedger>() is { Enabled: true } ledger && ledger.ReadAll().Coupons.Count > 0
                    ? (fileExists ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadWriteCreate)
                    : SqliteOpenMode.ReadWrite;
                // Worked cases for the mode chosen above: file present gives ReadWrite; file
                // missing on accounting gives ReadWriteCreate; file missing, journal forbidding an
                // empty start, ledger enabled with 3 coupons gives ReadWriteCreate; same but
                // ledger disabled or holding 0 coupons gives ReadWrite, so the open fails. The
                // ledger is read only when every earlier condition is false, because ||
                // short-circuits.
                var connectionString = SqliteAtRest.ConnectionString(
                    paths.DatabasePath,
                    useCipher ? key : null,
                    mode: mode);
                // Split queries make EF Core load each included collection with its own SQL
                // statement instead of one joined result that repeats parent rows.
                options.UseSqlite(connectionString, sqlite => sqlite.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery));
                // One shared interceptor instance is attached to every context built from these
                // options.
                options.AddInterceptors(SqliteRuntimePragmaInterceptor.Instance);
            });

        // Returns the same collection so registrations can be chained.
        return services;
    }

    /// <summary>
    /// Must run after the app is built and before requests are handled; the order of steps below
    /// matters because later steps read files and rows that earlier steps create or convert.
    /// </summary>
    public static async Task InitializeTelradorDatabaseAsync(this WebApplication app, CancellationToken ct = default)
    {
        // A single scope serves the whole sequence, so the context, replay service, header aligner
        // and guard share one TelradorDbContext, disposed when the method returns.
        using var scope = app.Services.CreateScope();
        var paths = app.Services.GetRequiredService<LocalDataDirectory>();

        var profile = app.Services.GetService<AgentProfile>();
        // Accounting installs take their own path and return early, skipping the journal, ledger
        // replay, key stores, audit chain check and integrity guard.
        if (profile is {IsAccounting: true})
        {
            await InitializeAccountingDatabaseAsync(app, scope, paths, ct);
            return;
        }

        DataFileAccess.EnsureUsable(paths);

        // Options are bound straight from the "TelvoBex" section instead of through IOptions; a
        // missing section falls back to default values.
        var opts = app.Configuration.GetSection("TelvoBex").Get<TelvoBexOptions>() ?? new TelvoBexOptions();
        var dataProtector = app.Services.GetRequiredService<IDataAtRestProtector>();

        var permLogger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("TelvoBex.DataProtection");
        // First permissions pass, before any database file is opened or created.
        DataDirectoryPermissions.ApplyTree(paths.DataDirectory, permLogger);
        DataDirectoryPermissions.ApplyTree(paths.MachineKeyDirectory, permLogger);

        // Captured before anything below can create telrador.db, since EnsureCreatedAsync would
        // otherwise hide that the file was missing.
        var hadDatabase = File.Exists(paths.DatabasePath);
        // The journal is read once and that result drives both the recovery decision and the
        // refusal test.
        var journalRead = app.Services.GetRequiredService<IFiscalJournal>().Read();
        var couponLedgerEarly = app.Services.GetRequiredService<ICouponLedger>();
        // Rebuilding from the ledger requires all four conditions: no telrador.db, a journal that
        // forbids an empty start, a ledger that is enabled, and at least one coupon in it. A
        // sealed or empty ledger falls through to the refusal branch below.
        var recoverFromLedger = !hadDatabase
            && !FiscalIntegrityRules.AllowCreateEmptyDatabase(journalRead)
            && couponLedgerEarly.Enabled
            && couponLedgerEarly.ReadAll().Coupons.Count > 0;
        // Logged at error level even though start-up continues, because a missing database is
        // abnormal whichever way it is handled.
        if (recoverFromLedger)
            permLogger.LogError(
                "telrador.db is missing at {Path}; rebuilding it from the coupon ledger.",
                paths.DatabasePath);
        // Example: no telrador.db, a journal that forbids an empty start and an enabled ledger
        // with 0 coupons makes recoverFromLedger false, so this branch logs and the database is
        // not opened. Nothing is thrown; the key stores, audit check and integrity guard below
        // still run.
        if (!hadDatabase && !recoverFromLedger
            && !FiscalIntegrityRules.AllowCreateEmptyDatabase(journalRead))
        {
            permLogger.LogError(
                "telrador.db is missing at {Path} while the fiscal journal already has coupons " +
                "and the coupon ledger is empty or sealed. Refusing to create an empty database.",
                paths.DatabasePath);
        }
        else
        {
            // One-time snapshot on the first start of a new version —
            // before any schema migration touches telrador.db.
            UpgradeSnapshot.BeforeOpen(paths, AppInfo.Version, permLogger);

            // Runs before the context is first resolved, so the factory's plaintext check sees the
            // file as this call leaves it.
            SqliteAtRest.EnsureEncrypted(
                paths.DatabasePath,
                dataProtector.GetSqlCipherKey(),
                opts.EncryptDatabase,
                permLogger);

            // Resolving the context runs the options lambda, which repeats the mode decision with
            // the same journal and ledger state as above.
            var db = scope.ServiceProvider.GetRequiredService<TelradorDbContext>();
            // EF Core's EnsureCreated builds the model schema only when the database has no
            // tables; existing databases get later columns only through the patches that follow.
            await db.Database.EnsureCreatedAsync(ct);
            // Patches run before seeding so the seeder and later queries can rely on every added
            // column and table.
            await EnsureSchemaPatchesAsync(db, ct);
            await ReferenceDataSeeder.SeedAsync(db, ct);
            // Renames the seeded admin row by exact role and name match; once renamed no row
            // matches, so repeating this on each start changes nothing.
            await db.Operators
                .Where(x => x.Role == "Admin" && x.Name == "Administrator")
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Name, "Admin i biznesit"), ct);

            // The returned count is the number of articles moved; zero is not logged.
            var migrated = await NonVatLetterMigration.ApplyAsync(db, ct);
            if (migrated > 0)
                permLogger.LogInformation(
                    "Non-VAT taxpayer: {Count} article(s) moved from letter A to C.",
                    migrated);

            // Permissions are applied again after opening, because files created in this step
            // (such as a new telrador.db or its journal files) did not exist during the first pass.
            DataDirectoryPermissions.ApplyTree(paths.DataDirectory, permLogger);
            DataDirectoryPermissions.TryLockFile(paths.DatabasePath, permLogger);

            // A replay failure is logged and swallowed so that start-up continues with whatever
            // telrador.db already holds.
            try
            {
                // The reconcile result reports how many coupons were replayed and their first and
                // last numbers, which the warning below prints.
                var reconcile = await scope.ServiceProvider
                    .GetRequiredService<LedgerReplayService>()
                    .ReconcileAsync(ct);
                if (reconcile.Replayed > 0)
                    permLogger.LogWarning(
                        "Coupon ledger replay: {Count} coupon(s) {From}–{To} restored into telrador.db.",
                        reconcile.Replayed,
                        reconcile.ReplayedFrom,
                        reconcile.ReplayedTo);
            }
            catch (Exception ex)
            {
                permLogger.LogError(
                    ex,
                    "Coupon ledger reconcile failed.");
            }

            // Resolved from the scope, matching the comment below, so it lives alongside the
            // scoped context.
            var keyStore = scope.ServiceProvider.GetRequiredService<IFiscalKeyStore>();
            var headerOpts = app.Configuration.GetSection("Taxpayer")
                .Get<TaxpayerHeaderOptions>() ?? new TaxpayerHeaderOptions();
            // The header is aligned after the ledger replay: a rebuilt database gets its business
            // rows from the ledger first, so the aligner updates them instead of adding a second
            // business with the same NUI. The key store comes from this scope.
            await CouponHeaderAligner.ApplyAsync(db, keyStore, headerOpts, ct);

            // Paired with BeforeOpen; called only after the schema work, replay and header
            // alignment have all completed.
            UpgradeSnapshot.AfterOpen(paths, AppInfo.Version);

            // Printer settings come from the first TillSettings row by Id, read without tracking;
            // with no row the result is null.
            var printerQueue = await db.TillSettings.AsNoTracking()
                .OrderBy(x => x.Id)
                .Select(x => x.PrinterQueue)
                .FirstOrDefaultAsync(ct);
            // Projecting to int? lets both a missing row and a NULL column come back as null
            // rather than failing to materialize into an int.
            var printerPaperMm = await db.TillSettings.AsNoTracking()
                .OrderBy(x => x.Id)
                .Select(x => (int?)x.PrinterPaperMm)
                .FirstOrDefaultAsync(ct);
            // PrinterSelectionState comes from the root provider, so these values outlive the
            // scope; a null queue becomes an empty string and a missing paper width becomes 0.
            var printerSelection = app.Services.GetRequiredService<PrinterSelectionState>();
            printerSelection.Queue = (printerQueue ?? "").Trim();
            printerSelection.PaperMm = printerPaperMm ?? 0;
        }

        // Runs on both branches, including when the database was refused, so the recovery key file
        // is in place either way.
        var recoveryStore = scope.ServiceProvider.GetRequiredService<IRecoveryKeyStore>();
        // EnsureCreated returns true only when a new key file was written, which is logged as a
        // warning because the backup must be saved.
        var created = recoveryStore.EnsureCreated();
        var logger = scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("TelvoBex.Recovery");
        if (created)
            logger.LogWarning(
                "Created encrypted recovery key at {Path}. Save the install backup offline (Admin PIN recovery).",
                recoveryStore.KeyFilePath);
        else
            logger.LogInformation("Recovery key present at {Path}", recoveryStore.KeyFilePath);

        var fiscalKeys = scope.ServiceProvider.GetRequiredService<IFiscalKeyStore>();
        var fiscalLogger = scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("TelvoBex.Signing");
        // Same pattern as the recovery key: true means a new private key was generated on this
        // start.
        if (fiscalKeys.EnsureCreated())
            fiscalLogger.LogWarning(
                "Created encrypted ECDSA P-256 key at {Path} (dev/pre-PKI). Replace with ATK-signed cert key for TEST/PROD.",
                fiscalKeys.PrivateKeyPath);
        else
            fiscalLogger.LogInformation("Fiscal private key present at {Path}", fiscalKeys.PrivateKeyPath);

        // Another permissions pass covers key files that may have been created just above, and the
        // fiscal journal file is locked last.
        DataDirectoryPermissions.ApplyTree(paths.DataDirectory, permLogger);
        DataDirectoryPermissions.TryLockFile(paths.FiscalJournalPath, permLogger);

        // Persisted-chain consistency check for telrador.db audit rows.
        try
        {
            // Verification errors are logged rather than thrown, so a broken audit chain does not
            // stop the host from starting.
            await scope.ServiceProvider.GetRequiredService<IAuditChainService>().VerifyAsync(ct);
        }
        catch (Exception ex)
        {
            permLogger.LogError(ex, "Startup audit chain IntegrityCheck failed.");
        }

        // Integrity state evaluated on startup.
        await scope.ServiceProvider.GetRequiredService<IFiscalIntegrityGuard>().ReconcileAsync(ct);
    }

    /// <summary>
    /// Accounting start-up: no journal, ledger replay, upgrade snapshot, header alignment or key
    /// stores; the context options always allow creating the file for this profile.
    /// </summary>
    private static async Task InitializeAccountingDatabaseAsync(
        WebApplication app, IServiceScope scope, LocalDataDirectory paths, CancellationToken ct)
    {
        // Both the database file and the machine key-encryption-key file are checked before
        // permissions are changed or the database opened.
        DataFileAccess.ThrowIfDenied(paths.DatabasePath);
        DataFileAccess.ThrowIfDenied(paths.MachineKekPath);

        var opts = app.Configuration.GetSection("TelvoBex").Get<TelvoBexOptions>() ?? new TelvoBexOptions();
        var dataProtector = app.Services.GetRequiredService<IDataAtRestProtector>();
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("TelvoBex.Accounting");

        DataDirectoryPermissions.ApplyTree(paths.DataDirectory, logger);
        DataDirectoryPermissions.ApplyTree(paths.MachineKeyDirectory, logger);

        // Encryption is brought in line with the option before the context is resolved, as on the
        // till path.
        SqliteAtRest.EnsureEncrypted(
            paths.DatabasePath,
            dataProtector.GetSqlCipherKey(),
            opts.EncryptDatabase,
            logger);

        // With the accounting profile the options lambda picks ReadWriteCreate for a missing file,
        // so EnsureCreatedAsync can build a new database here.
        var db = scope.ServiceProvider.GetRequiredService<TelradorDbContext>();
        await db.Database.EnsureCreatedAsync(ct);
        await EnsureSchemaPatchesAsync(db, ct);
        await ReferenceDataSeeder.SeedAsync(db, ct);
        // Runs after seeding so the stock bootstrap works against reference data that is already
        // present.
        await AccountingBootstrap.EnsureStockStartedAsync(db, ct);

        // Second permissions pass covers a database file created during this call.
        DataDirectoryPermissions.ApplyTree(paths.DataDirectory, logger);
        DataDirectoryPermissions.TryLockFile(paths.DatabasePath, logger);

        logger.LogInformation("DalroNix Accounting database ready at {Path}", paths.DatabasePath);
    }

    /// <summary>
    /// Brings any existing database up to the current shape on every start; each step is guarded by
    /// a column check or IF NOT EXISTS, so re-running it is harmless. Order matters where an index
    /// needs a column that an earlier step adds.
    /// </summary>
    private static async Task EnsureSchemaPatchesAsync(TelradorDbContext db, CancellationToken ct)
    {
        // Feature modules patch their own tables first, in this fixed order, before the shared
        // tables below are patched.
        await PartnersSchema.EnsureAsync(db, ct);
        await BarcodesSchema.EnsureAsync(db, ct);
        await ArticleFieldsSchema.EnsureAsync(db, ct);
        await StockSchema.EnsureAsync(db, ct);
        await StockLotsSchema.EnsureAsync(db, ct);
        await StockLinksSchema.EnsureAsync(db, ct);
        await StockRecipesSchema.EnsureAsync(db, ct);
        await DebtsSchema.EnsureAsync(db, ct);
        await SupportSchema.EnsureAsync(db, ct);
        await FastFoodSchema.EnsureAsync(db, ct);
        await FastFoodOrdersSchema.EnsureAsync(db, ct);
        await StockSaleSettingsSchema.EnsureAsync(db, ct);
        await DocumentTemplatesSchema.EnsureAsync(db, ct);
        await PharmacySchema.EnsureAsync(db, ct);
        await PurchasesSchema.EnsureAsync(db, ct);
        await PurchaseOrdersSchema.EnsureAsync(db, ct);
        await OcrSchema.EnsureAsync(db, ct);
        await MarketSchema.EnsureAsync(db, ct);
        await SavedReportsSchema.EnsureAsync(db, ct);
        await QuickButtonSchema.EnsureAsync(db, ct);
        await BankAccountsSchema.EnsureAsync(db, ct);
        await SalesBookSchema.EnsureAsync(db, ct);
        await PurchaseBookSchema.EnsureAsync(db, ct);
        await SalesInvoicesSchema.EnsureAsync(db, ct);
        await TablesSchema.EnsureAsync(db, ct);
        await PrintingSchema.EnsureAsync(db, ct);
        await TelradorLinkSchema.EnsureAsync(db, ct);

        // SQLite only accepts ADD COLUMN ... NOT NULL with a non-null default, so existing
        // operators get MustChangePin = 0.
        if (!await ColumnExistsAsync(db, "Operators", "MustChangePin", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE Operators ADD COLUMN MustChangePin INTEGER NOT NULL DEFAULT 0", ct);

        if (!await ColumnExistsAsync(db, "Coupons", "AtkTransactionId", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE Coupons ADD COLUMN AtkTransactionId INTEGER NULL", ct);

        if (!await ColumnExistsAsync(db, "Coupons", "AtkMessage", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE Coupons ADD COLUMN AtkMessage TEXT NULL", ct);

        if (!await ColumnExistsAsync(db, "Coupons", "TotalDiscountLabel", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE Coupons ADD COLUMN TotalDiscountLabel TEXT NULL", ct);

        if (!await ColumnExistsAsync(db, "Coupons", "CloudSyncedAt", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE Coupons ADD COLUMN CloudSyncedAt TEXT NULL", ct);

        if (!await ColumnExistsAsync(db, "Articles", "VatLetterWhenPayer", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE Articles ADD COLUMN VatLetterWhenPayer TEXT NULL", ct);

        if (!await ColumnExistsAsync(db, "Articles", "CloudSyncedAt", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE Articles ADD COLUMN CloudSyncedAt TEXT NULL", ct);

        // Existing audit rows all receive Seq = 0, which is why the unique index below leaves out
        // rows with Seq 0.
        if (!await ColumnExistsAsync(db, "AuditLogs", "Seq", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE AuditLogs ADD COLUMN Seq INTEGER NOT NULL DEFAULT 0", ct);

        if (!await ColumnExistsAsync(db, "AuditLogs", "PreviousHash", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE AuditLogs ADD COLUMN PreviousHash TEXT NULL", ct);

        if (!await ColumnExistsAsync(db, "AuditLogs", "CurrentHash", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE AuditLogs ADD COLUMN CurrentHash TEXT NULL", ct);

        // Partial unique index: sequenced rows must have distinct Seq values, while any number of
        // rows can keep the 0 default.
        await db.Database.ExecuteSqlAsync(
            $"CREATE UNIQUE INDEX IF NOT EXISTS IX_AuditLogs_Seq ON AuditLogs (Seq) WHERE Seq > 0", ct);

        // One command holds two CREATE statements; Microsoft.Data.Sqlite runs each statement in
        // the command text in turn. The interpolated string has no holes, so nothing here is
        // parameterized.
        await db.Database.ExecuteSqlAsync(
            $"""
            CREATE TABLE IF NOT EXISTS SecurityEvents (
                Id TEXT NOT NULL CONSTRAINT PK_SecurityEvents PRIMARY KEY,
                Kind TEXT NOT NULL,
                OperatorCode TEXT NOT NULL,
                MachineName TEXT NULL,
                OccurredAt TEXT NOT NULL,
                SentAt TEXT NULL
            );
            CREATE TABLE IF NOT EXISTS EmailSettings (
                Id TEXT NOT NULL CONSTRAINT PK_EmailSettings PRIMARY KEY,
                Enabled INTEGER NOT NULL,
                SmtpHost TEXT NULL,
                SmtpPort INTEGER NOT NULL,
                SmtpUseStartTls INTEGER NOT NULL,
                SmtpUsername TEXT NULL,
                SmtpPassword TEXT NULL,
                SmtpFromAddress TEXT NULL,
                SmtpFromName TEXT NULL,
                UpdatedAt TEXT NOT NULL
            );
            """, ct);

        // Added separately because an EmailSettings table created before this column existed is
        // left untouched by CREATE TABLE IF NOT EXISTS.
        if (!await ColumnExistsAsync(db, "EmailSettings", "CouponFooterText", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE EmailSettings ADD COLUMN CouponFooterText TEXT NULL", ct);

        // "To" is quoted because it is an SQL keyword; deleting a coupon is declared to cascade to
        // its outbox items.
        await db.Database.ExecuteSqlAsync(
            $"""
            CREATE TABLE IF NOT EXISTS EmailOutboxItems (
                Id TEXT NOT NULL CONSTRAINT PK_EmailOutboxItems PRIMARY KEY,
                CouponId TEXT NOT NULL,
                "To" TEXT NOT NULL,
                Status INTEGER NOT NULL,
                Attempts INTEGER NOT NULL,
                CreatedAt TEXT NOT NULL,
                NextAttemptAt TEXT NULL,
                ProcessedAt TEXT NULL,
                LastError TEXT NULL,
                CONSTRAINT FK_EmailOutboxItems_Coupons_CouponId FOREIGN KEY (CouponId) REFERENCES Coupons (Id) ON DELETE CASCADE
            );
            """, ct);
        await db.Database.ExecuteSqlAsync(
            $"CREATE INDEX IF NOT EXISTS IX_EmailOutboxItems_Status ON EmailOutboxItems (Status)", ct);
        await db.Database.ExecuteSqlAsync(
            $"CREATE INDEX IF NOT EXISTS IX_EmailOutboxItems_CreatedAt ON EmailOutboxItems (CreatedAt)", ct);

        // Only the base columns are created here; the ALTER steps below add the rest to both new
        // and older tables.
        await db.Database.ExecuteSqlAsync(
            $"""
            CREATE TABLE IF NOT EXISTS TillSettings (
                Id TEXT NOT NULL CONSTRAINT PK_TillSettings PRIMARY KEY,
                EnabledPaymentMethods TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            );
            """, ct);

        if (!await ColumnExistsAsync(db, "TillSettings", "RoleAccessJson", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE TillSettings ADD COLUMN RoleAccessJson TEXT NULL", ct);
        if (!await ColumnExistsAsync(db, "TillSettings", "PermissionsJson", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE TillSettings ADD COLUMN PermissionsJson TEXT NULL", ct);
        // Existing settings rows take 'sq' as their language when the column is first added.
        if (!await ColumnExistsAsync(db, "TillSettings", "UiLanguage", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE TillSettings ADD COLUMN UiLanguage TEXT NOT NULL DEFAULT 'sq'", ct);
        if (!await ColumnExistsAsync(db, "TillSettings", "AtkAuditPasswordHash", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE TillSettings ADD COLUMN AtkAuditPasswordHash TEXT NULL", ct);
        if (!await ColumnExistsAsync(db, "TillSettings", "PrinterQueue", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE TillSettings ADD COLUMN PrinterQueue TEXT NULL", ct);
        if (!await ColumnExistsAsync(db, "Articles", "Barcode", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Articles ADD COLUMN Barcode TEXT NULL", ct);
        if (!await ColumnExistsAsync(db, "Operators", "DisplayName", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Operators ADD COLUMN DisplayName TEXT NULL", ct);
        if (!await ColumnExistsAsync(db, "TillSettings", "PrinterPaperMm", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE TillSettings ADD COLUMN PrinterPaperMm INTEGER NULL", ct);

        // Older databases stored roles as numbers; matching both 1 and '1' covers integer and text
        // storage. Once converted to names no row matches, so rerunning does nothing.
        await db.Database.ExecuteSqlAsync($"UPDATE Operators SET Role = 'Cashier' WHERE Role IN (1, '1')", ct);
        await db.Database.ExecuteSqlAsync($"UPDATE Operators SET Role = 'Manager' WHERE Role IN (2, '2')", ct);
        await db.Database.ExecuteSqlAsync($"UPDATE Operators SET Role = 'Admin' WHERE Role IN (3, '3')", ct);

        // The promo columns are added one at a time so a database that already has some of them
        // gets only the missing ones.
        if (!await ColumnExistsAsync(db, "Articles", "PromoEnabled", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE Articles ADD COLUMN PromoEnabled INTEGER NOT NULL DEFAULT 0", ct);
        if (!await ColumnExistsAsync(db, "Articles", "PromoPriceMinor", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Articles ADD COLUMN PromoPriceMinor INTEGER NULL", ct);
        if (!await ColumnExistsAsync(db, "Articles", "PromoStartsOn", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Articles ADD COLUMN PromoStartsOn TEXT NULL", ct);
        if (!await ColumnExistsAsync(db, "Articles", "PromoEndsOn", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Articles ADD COLUMN PromoEndsOn TEXT NULL", ct);
        if (!await ColumnExistsAsync(db, "Articles", "PromoDailyFrom", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Articles ADD COLUMN PromoDailyFrom TEXT NULL", ct);
        if (!await ColumnExistsAsync(db, "Articles", "PromoDailyTo", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Articles ADD COLUMN PromoDailyTo TEXT NULL", ct);
        if (!await ColumnExistsAsync(db, "Articles", "PromoWeekdays", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Articles ADD COLUMN PromoWeekdays TEXT NULL", ct);

        if (!await ColumnExistsAsync(db, "Coupons", "TaxBlockCode", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Coupons ADD COLUMN TaxBlockCode TEXT NULL", ct);
        if (!await ColumnExistsAsync(db, "Coupons", "IssuedAsVatPayer", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Coupons ADD COLUMN IssuedAsVatPayer INTEGER NULL", ct);
        if (!await ColumnExistsAsync(db, "Coupons", "IssuedVatNumber", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Coupons ADD COLUMN IssuedVatNumber TEXT NULL", ct);
        if (!await ColumnExistsAsync(db, "Coupons", "IsExchange", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE Coupons ADD COLUMN IsExchange INTEGER NOT NULL DEFAULT 0", ct);
        if (!await ColumnExistsAsync(db, "Coupons", "TaxBlockCouponNo", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Coupons ADD COLUMN TaxBlockCouponNo INTEGER NULL", ct);
        // Coupon numbering is unique per business and tax block code. Example: two coupons with
        // the same BusinessId, code B1 and number 7 make the second insert fail, while coupons
        // with a NULL TaxBlockCode are outside the index.
        await db.Database.ExecuteSqlAsync(
            $"""
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Coupons_BusinessId_TaxBlockCode_TaxBlockCouponNo
            ON Coupons (BusinessId, TaxBlockCode, TaxBlockCouponNo)
            WHERE TaxBlockCode IS NOT NULL
            """, ct);

        if (!await ColumnExistsAsync(db, "AuditLogs", "Integrity", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE AuditLogs ADD COLUMN Integrity TEXT NULL", ct);

        // Money columns in micro units default to 0 for lines that existed before the column did.
        if (!await ColumnExistsAsync(db, "CouponLines", "LineTotalMicro", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE CouponLines ADD COLUMN LineTotalMicro INTEGER NOT NULL DEFAULT 0", ct);

        if (!await ColumnExistsAsync(db, "Articles", "VatLetterPending", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE Articles ADD COLUMN VatLetterPending INTEGER NOT NULL DEFAULT 0", ct);

        if (!await ColumnExistsAsync(db, "Articles", "Barcode", ct))
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Articles ADD COLUMN Barcode TEXT NULL", ct);
        // Safe to create unconditionally because the Barcode column is guaranteed to exist by the
        // checks above.
        await db.Database.ExecuteSqlAsync(
            $"CREATE INDEX IF NOT EXISTS \"IX_Articles_BusinessId_Barcode\" ON \"Articles\" (\"BusinessId\", \"Barcode\")", ct);

        // The Code index is created only in the same run that adds the column, so it sits inside
        // the guard.
        if (!await ColumnExistsAsync(db, "Articles", "Code", ct))
        {
            await db.Database.ExecuteSqlAsync($"ALTER TABLE Articles ADD COLUMN Code TEXT NULL", ct);
            await db.Database.ExecuteSqlAsync(
                $"CREATE INDEX IF NOT EXISTS \"IX_Articles_BusinessId_Code\" ON \"Articles\" (\"BusinessId\", \"Code\")", ct);
        }

        if (!await ColumnExistsAsync(db, "CouponLines", "DiscountMicro", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE CouponLines ADD COLUMN DiscountMicro INTEGER NOT NULL DEFAULT 0", ct);

        if (!await ColumnExistsAsync(db, "CouponLines", "PromoMicro", ct))
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE CouponLines ADD COLUMN PromoMicro INTEGER NOT NULL DEFAULT 0", ct);

        // The backfill runs only on the start that adds the column; later changes to VAT number or
        // letters are not recomputed here. Example: a business with VatNumber '  ' and only A
        // articles stays 0; one with a single D article becomes 1.
        if (!await ColumnExistsAsync(db, "Businesses", "IsVatPayer", ct))
        {
            await db.Database.ExecuteSqlAsync(
                $"ALTER TABLE Businesses ADD COLUMN IsVatPayer INTEGER NOT NULL DEFAULT 0", ct);
            // Heal existing databases: VAT-registered set or any C/D/E article ⇒ VAT payer.
            await db.Database.ExecuteSqlAsync(
                $"""
                UPDATE Businesses SET IsVatPayer = 1
                WHERE (VatNumber IS NOT NULL AND TRIM(VatNumber) != '')
                   OR EXISTS (
                        SELECT 1 FROM Articles a
                        WHERE a.BusinessId = Businesses.Id
                          AND UPPER(a.VatLetter) IN ('C', 'D', 'E')
                   )
                """, ct);
        }

        // New table with its indexes; an existing TechnicalOutages table is left unchanged.
        await db.Database.ExecuteSqlAsync(
            $"""
            CREATE TABLE IF NOT EXISTS TechnicalOutages (
                Id TEXT NOT NULL CONSTRAINT PK_TechnicalOutages PRIMARY KEY,
                StartedAt TEXT NOT NULL,
                EndedAt TEXT NULL,
                StartedAtUnix INTEGER NOT NULL,
                EndedAtUnix INTEGER NULL,
                Kind TEXT NOT NULL,
                Reason TEXT NULL,
                CouponNumberAtStart INTEGER NOT NULL,
                CouponNumberAtEnd INTEGER NULL,
                CouponsIssuedDuring INTEGER NOT NULL
            );
            """, ct);
        // One index for each of the start and end Unix timestamp columns.
        await db.Database.ExecuteSqlAsync(
            $"CREATE INDEX IF NOT EXISTS IX_TechnicalOutages_EndedAtUnix ON TechnicalOutages (EndedAtUnix)", ct);
        await db.Database.ExecuteSqlAsync(
            $"CREATE INDEX IF NOT EXISTS IX_TechnicalOutages_StartedAtUnix ON TechnicalOutages (StartedAtUnix)",
            ct);
    }

    /// <summary>
    /// Table/column whitelist for raw schema patches;
    /// <c>ColumnExistsAsync</c> throws for any name outside these sets.
    /// </summary>
    private static readonly HashSet<string> PatchTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "Operators", "Coupons", "CouponLines", "Articles",
        "EmailSettings", "TillSettings", "AuditLogs", "Businesses",
    };
    /// <summary>
    /// Every column name passed to ColumnExistsAsync must appear here or the patch throws at
    /// start-up. Matching ignores case, and tables and columns are checked separately, so any
    /// listed column passes with any listed table.
    /// </summary>
    private static readonly HashSet<string> PatchColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "MustChangePin", "AtkTransactionId", "AtkMessage", "TotalDiscountLabel",
        "CloudSyncedAt", "CouponFooterText", "RoleAccessJson",
        "UiLanguage", "AtkAuditPasswordHash", "PrinterQueue", "PrinterPaperMm",
        "Barcode", "PromoEnabled", "PromoPriceMinor", "PromoStartsOn", "PromoEndsOn",
        "PromoDailyFrom", "PromoDailyTo", "PromoWeekdays", "Integrity",
        "Seq", "PreviousHash", "CurrentHash",
        "IsVatPayer", "TaxBlockCode", "TaxBlockCouponNo", "IssuedAsVatPayer", "IssuedVatNumber",
        "IsExchange",
        "LineTotalMicro", "DiscountMicro", "PromoMicro", "VatLetterPending", "Code",
        "VatLetterWhenPayer", "Barcode", "PermissionsJson", "DisplayName",
    };

    /// <summary>
    /// Answers whether a column exists by querying SQLite's table info for the table through
    /// parameters, after the whitelist check has rejected unknown names.
    /// </summary>
    private static async Task<bool> ColumnExistsAsync(TelradorDbContext db, string table, string column, CancellationToken ct)
    {
        // Table/column names can't go through a SQL parameter; whitelist
        // them so a stray call with user input can't turn this into an
        // injection surface.
        if (!PatchTables.Contains(table) || !PatchColumns.Contains(column))
            throw new ArgumentOutOfRangeException(nameof(table), "Unknown schema patch target.");

        // Uses the context's own connection; it is opened only if it was closed, and closed again
        // only in that case, so a connection already open for the caller is left open.
        var conn = db.Database.GetDbConnection();
        var shouldClose = conn.State != System.Data.ConnectionState.Open;
        if (shouldClose)
            await db.Database.OpenConnectionAsync(ct);

        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText =
                $"SELECT 1 FROM pragma_table_info(@table) WHERE name = @column COLLATE NOCASE LIMIT 1";
            var ptable = cmd.CreateParameter();
            ptable.ParameterName = "@table";
            ptable.Value = table;
            cmd.Parameters.Add(ptable);
            var pcol = cmd.CreateParameter();
            pcol.ParameterName = "@column";
            pcol.Value = column;
            cmd.Parameters.Add(pcol);
            var r = await cmd.ExecuteScalarAsync(ct);
            // ExecuteScalar returns null when no row matches, so any non-null, non-DBNull value
            // means the column is present.
            return r != null && r is not DBNull;
        }
        finally
        {
            // Runs even when the query throws, so a connection this method opened is always
            // closed.
            if (shouldClose)
                await db.Database.CloseConnectionAsync();
        }
    }
}
