/*
 * Maps the point-of-sale domain onto Entity Framework Core and chains new audit rows as they are
 * saved. It exposes a set per core table and builds the model from feature configuration classes,
 * then from inline rules for the core entities. Both save overrides first collect the audit rows
 * the change tracker holds as Added. With none, they save straight away. Otherwise they take a
 * process-wide gate, read the current chain head from the database, stamp the new rows oldest
 * first, and save while still holding the gate, so the next save reads a head that includes them.
 * An environment switch can turn unordered row-limiting queries into exceptions.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Persistence;

/// <summary>
/// Shared data context for all features; besides mapping, it owns the rule that audit rows get
/// their chain fields written on every save path, sync or async.
/// </summary>
public class TelradorDbContext : DbContext
{
    /// <summary>
    /// Provider and connection come from the caller's options; OnConfiguring below only adds
    /// warning behaviour on top of whatever those options already set.
    /// </summary>
    public TelradorDbContext(DbContextOptions<TelradorDbContext> options) : base(options) { }

    // TELRADOR_STRICT_EF=1 promotes the "runtime EF cannot translate this — it
    // will throw" warnings to exceptions, so such a query fails at once
    // instead of only when a real user runs it. Read from an environment
    // variable, not from appsettings.
    protected override void OnConfiguring(DbContextOptionsBuilder o)
    {
        // Only the exact string "1" switches this on; "true", "yes" or an unset variable leave
        // EF's default handling, where these two events are logged rather than thrown.
        if (Environment.GetEnvironmentVariable("TELRADOR_STRICT_EF") == "1")
            o.ConfigureWarnings(w => w.Throw(
                Microsoft.EntityFrameworkCore.Diagnostics.CoreEventId.RowLimitingOperationWithoutOrderByWarning,
                Microsoft.EntityFrameworkCore.Diagnostics.CoreEventId.FirstWithoutOrderByAndFilterWarning));
    }

    /// <summary>
    /// Each set is expression-bodied over Set&lt;T&gt;(), so there is no setter and nothing to
    /// initialise in the constructor; a caller cannot replace a set on the context.
    /// </summary>
    public DbSet<Business> Businesses => Set<Business>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<PosDevice> PosDevices => Set<PosDevice>();
    public DbSet<Operator> Operators => Set<Operator>();
    public DbSet<VatRate> VatRates => Set<VatRate>();
    public DbSet<UnitOfMeasure> UnitsOfMeasure => Set<UnitOfMeasure>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Article> Articles => Set<Article>();
    public DbSet<Coupon> Coupons => Set<Coupon>();
    public DbSet<CouponLine> CouponLines => Set<CouponLine>();
    public DbSet<CouponPayment> CouponPayments => Set<CouponPayment>();
    public DbSet<CouponTaxGroup> CouponTaxGroups => Set<CouponTaxGroup>();
    public DbSet<OutboxItem> OutboxItems => Set<OutboxItem>();
    public DbSet<EmailOutboxItem> EmailOutboxItems => Set<EmailOutboxItem>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<SecurityEvent> SecurityEvents => Set<SecurityEvent>();
    public DbSet<TechnicalOutage> TechnicalOutages => Set<TechnicalOutage>();
    public DbSet<EmailSettings> EmailSettings => Set<EmailSettings>();
    public DbSet<TillSettings> TillSettings => Set<TillSettings>();
    /// <summary>
    /// Feature entities are named by full namespace here; other configured feature types without a
    /// property below are still part of the model and are reached through Set&lt;T&gt;() directly.
    /// </summary>
    public DbSet<TelvoBex.Features.Partners.Partner> Partners => Set<TelvoBex.Features.Partners.Partner>();
    public DbSet<TelvoBex.Features.Catalog.Barcodes.ArticleBarcode> ArticleBarcodes => Set<TelvoBex.Features.Catalog.Barcodes.ArticleBarcode>();
    public DbSet<TelvoBex.Features.Ocr.OcrSettings> OcrSettings => Set<TelvoBex.Features.Ocr.OcrSettings>();
    public DbSet<TelvoBex.Features.Market.MarketSettings> MarketSettings => Set<TelvoBex.Features.Market.MarketSettings>();
    public DbSet<TelvoBex.Features.Ocr.OcrLineMapping> OcrLineMappings => Set<TelvoBex.Features.Ocr.OcrLineMapping>();
    public DbSet<TelvoBex.Features.Stock.StockItem> StockItems => Set<TelvoBex.Features.Stock.StockItem>();
    public DbSet<TelvoBex.Features.Stock.StockMovement> StockMovements => Set<TelvoBex.Features.Stock.StockMovement>();
    public DbSet<TelvoBex.Features.Stock.StockBalance> StockBalances => Set<TelvoBex.Features.Stock.StockBalance>();
    public DbSet<TelvoBex.Features.Stock.StockCouponPost> StockCouponPosts => Set<TelvoBex.Features.Stock.StockCouponPost>();
    public DbSet<TelvoBex.Features.Stock.StockState> StockState => Set<TelvoBex.Features.Stock.StockState>();
    public DbSet<TelvoBex.Features.Accounting.TelradorLink.TelradorLinkSetting> TelradorLinkSettings => Set<TelvoBex.Features.Accounting.TelradorLink.TelradorLinkSetting>();
    public DbSet<TelvoBex.Features.Accounting.TelradorLink.TelradorImport> TelradorImports => Set<TelvoBex.Features.Accounting.TelradorLink.TelradorImport>();

    /// <summary>
    /// Feature configurations are applied first and the core entities are configured inline
    /// afterwards. Any type passed to ApplyConfiguration becomes a mapped entity even without a
    /// DbSet property, which is how the debt, pharmacy, table, printing and purchase types enter
    /// the model.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.Partners.PartnerConfiguration());
        // One configuration object serves two entity types; the explicit type argument picks which
        // IEntityTypeConfiguration<T>.Configure runs, so each call configures only that one type.
        var telradorLinkConfig = new TelvoBex.Features.Accounting.TelradorLink.TelradorLinkConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Accounting.TelradorLink.TelradorLinkSetting>(telradorLinkConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Accounting.TelradorLink.TelradorImport>(telradorLinkConfig);
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.Stock.ArticleStockLinkConfiguration());
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.Stock.ArticleRecipeLineConfiguration());
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.Support.SupportOutboxConfiguration());
        // Here a fresh configuration instance is made per entity type, while the other groups
        // share one; either way each call runs only the Configure for its type argument.
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Debts.DebtEntry>(new TelvoBex.Features.Debts.DebtConfiguration());
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Debts.CustomerCredit>(new TelvoBex.Features.Debts.DebtConfiguration());
        modelBuilder.ApplyConfiguration<TelvoBex.Features.FastFood.ModifierGroup>(new TelvoBex.Features.FastFood.ModifierConfiguration());
        modelBuilder.ApplyConfiguration<TelvoBex.Features.FastFood.ModifierOption>(new TelvoBex.Features.FastFood.ModifierConfiguration());
        modelBuilder.ApplyConfiguration<TelvoBex.Features.FastFood.ArticleModifierGroup>(new TelvoBex.Features.FastFood.ModifierConfiguration());
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.FastFood.FastFoodOrderConfiguration());
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.FastFood.FastFoodSettingConfiguration());
        // Same shared-instance pattern as above: one object, three Configure calls, one per
        // pharmacy entity type.
        var pharmacyConfig = new TelvoBex.Features.Pharmacy.PharmacyConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Pharmacy.PharmacyArticle>(pharmacyConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Pharmacy.Prescription>(pharmacyConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Pharmacy.PrescriptionLine>(pharmacyConfig);
        var stockLotConfig = new TelvoBex.Features.Stock.StockLotConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Stock.StockLot>(stockLotConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Stock.StockLotMove>(stockLotConfig);
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.Catalog.Barcodes.ArticleBarcodeConfiguration());
        var articleFieldsConfig = new TelvoBex.Features.Catalog.Fields.ArticleFieldConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Catalog.Fields.ArticleFieldDefinition>(articleFieldsConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Catalog.Fields.ArticleAttributeSwitch>(articleFieldsConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Catalog.Fields.ArticleFieldValues>(articleFieldsConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Catalog.Fields.ArticleFieldSyncState>(articleFieldsConfig);
        // The five stock types that also have DbSet properties above are configured through this
        // one shared object.
        var stockConfig = new TelvoBex.Features.Stock.StockConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Stock.StockItem>(stockConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Stock.StockMovement>(stockConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Stock.StockBalance>(stockConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Stock.StockCouponPost>(stockConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Stock.StockState>(stockConfig);
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.Stock.StockSaleSettingConfiguration());
        var ocrConfig = new TelvoBex.Features.Ocr.OcrConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Ocr.OcrSettings>(ocrConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Ocr.OcrLineMapping>(ocrConfig);
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.Till.QuickButtonConfiguration());
        var marketConfig = new TelvoBex.Features.Market.MarketConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Market.MarketSettings>(marketConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Market.ShelfLabelPrint>(marketConfig);
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.Market.MarketArticleInfoConfiguration());
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.Documents.DocumentTemplateConfiguration());
        var priceChangeConfig = new TelvoBex.Features.Market.PriceChangeConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Market.PriceChangeBatch>(priceChangeConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Market.PriceChangeLine>(priceChangeConfig);
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.Reports.SavedReportConfiguration());
        var purchaseOrderConfig = new TelvoBex.Features.Purchases.PurchaseOrderConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Purchases.PurchaseOrder>(purchaseOrderConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Purchases.PurchaseOrderLine>(purchaseOrderConfig);
        var purchaseConfig = new TelvoBex.Features.Purchases.PurchaseConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Purchases.PurchaseInvoice>(purchaseConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Purchases.PurchaseInvoiceLine>(purchaseConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Purchases.PurchaseAttachment>(purchaseConfig);
        var salesInvoiceConfig = new TelvoBex.Features.SalesInvoices.SalesInvoiceConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.SalesInvoices.SalesInvoice>(salesInvoiceConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.SalesInvoices.SalesInvoiceLine>(salesInvoiceConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.SalesInvoices.SalesInvoiceCounter>(salesInvoiceConfig);
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.BankAccounts.BankAccountConfiguration());
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.SalesBook.SalesBookEntryConfiguration());
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.SalesBook.SalesBookRunConfiguration());
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.PurchaseBook.PurchaseBookEntryConfiguration());
        modelBuilder.ApplyConfiguration(new TelvoBex.Features.PurchaseBook.PurchaseBookRunConfiguration());
        // Six table-service entity types share one configuration object, each configured by its
        // own typed call.
        var tablesConfig = new TelvoBex.Features.Tables.TablesConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Tables.DiningArea>(tablesConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Tables.DiningTable>(tablesConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Tables.TableOrder>(tablesConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Tables.TableOrderLine>(tablesConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Tables.TableOrderCounter>(tablesConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Tables.TableOrderPayment>(tablesConfig);
        var printingConfig = new TelvoBex.Features.Printing.PrintingConfiguration();
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Printing.PrintDestination>(printingConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Printing.PrintRoute>(printingConfig);
        modelBuilder.ApplyConfiguration<TelvoBex.Features.Printing.PrintJob>(printingConfig);
        // Nui is unique across all businesses, so inserting a second business with an existing Nui
        // fails at the database rather than in code.
        modelBuilder.Entity<Business>(e =>
        {
            e.HasIndex(x => x.Nui).IsUnique();
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.VatNumber).HasMaxLength(32);
            e.Property(x => x.Address).HasMaxLength(300);
            e.Property(x => x.City).HasMaxLength(100);
            e.Property(x => x.Phone).HasMaxLength(40);
        });

        modelBuilder.Entity<Branch>(e =>
        {
            // The branch key is unique only within a business: two businesses may each have a
            // branch with the same AtkBranchId, but one business cannot have two.
            e.HasIndex(x => new { x.BusinessId, x.AtkBranchId }).IsUnique();
            e.Property(x => x.Name).HasMaxLength(200);
            e.HasOne(x => x.Business).WithMany(x => x.Branches).HasForeignKey(x => x.BusinessId);
        });

        modelBuilder.Entity<PosDevice>(e =>
        {
            // Likewise a POS device's AtkPosId is unique within its branch, not globally.
            e.HasIndex(x => new { x.BranchId, x.AtkPosId }).IsUnique();
            e.Property(x => x.Label).HasMaxLength(100);
            e.Property(x => x.TelradorIdentifier).HasMaxLength(64);
            e.HasOne(x => x.Branch).WithMany(x => x.PosDevices).HasForeignKey(x => x.BranchId);
        });

        modelBuilder.Entity<Operator>(e =>
        {
            // Operator codes are unique per business, so the same code can exist in two businesses
            // but never twice in one.
            e.HasIndex(x => new { x.BusinessId, x.Code }).IsUnique();
            e.Property(x => x.Code).HasMaxLength(32);
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.PinHash).HasMaxLength(200);
            e.Property(x => x.Role).HasMaxLength(32);
            e.Property(x => x.DisplayName).HasMaxLength(60);
            e.HasOne(x => x.Business).WithMany(x => x.Operators).HasForeignKey(x => x.BusinessId);
        });

        modelBuilder.Entity<VatRate>(e =>
        {
            // VAT letters carry no business column, so each one-character letter exists once for
            // the whole database.
            e.HasIndex(x => x.Letter).IsUnique();
            e.Property(x => x.Letter).HasMaxLength(1);
        });

        modelBuilder.Entity<UnitOfMeasure>(e =>
        {
            e.HasIndex(x => x.Code).IsUnique();
            e.Property(x => x.Code).HasMaxLength(16);
            e.Property(x => x.Name).HasMaxLength(100);
        });

        modelBuilder.Entity<Category>(e =>
        {
            e.HasIndex(x => x.Code).IsUnique();
            e.Property(x => x.Code).HasMaxLength(16);
            e.Property(x => x.Name).HasMaxLength(200);
        });

        modelBuilder.Entity<Article>(e =>
        {
            // All article indexes here are non-unique: they speed lookups by business plus SKU,
            // barcode or code, but the database itself allows repeated values.
            e.HasIndex(x => new { x.BusinessId, x.Sku });
            e.HasIndex(x => new { x.BusinessId, x.Barcode });
            e.Property(x => x.Barcode).HasMaxLength(64);
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.Sku).HasMaxLength(64);
            e.Property(x => x.Barcode).HasMaxLength(64);
            e.HasIndex(x => new { x.BusinessId, x.Barcode });
            e.HasIndex(x => new { x.BusinessId, x.Code });
            e.Property(x => x.Code).HasMaxLength(20);
            e.Property(x => x.VatLetter).HasMaxLength(1);
            e.Property(x => x.UnitCode).HasMaxLength(16);
            e.Property(x => x.CategoryCode).HasMaxLength(16);
            // Promotion dates and daily times are plain bounded strings, not date or time columns,
            // so their format is whatever the writing code produces; the limits cap dates at 10
            // characters, times at 5 and weekdays at 20.
            e.Property(x => x.PromoStartsOn).HasMaxLength(10);
            e.Property(x => x.PromoEndsOn).HasMaxLength(10);
            e.Property(x => x.PromoDailyFrom).HasMaxLength(5);
            e.Property(x => x.PromoDailyTo).HasMaxLength(5);
            e.Property(x => x.PromoWeekdays).HasMaxLength(20);
            e.HasOne(x => x.Business).WithMany(x => x.Articles).HasForeignKey(x => x.BusinessId);
        });

        modelBuilder.Entity<Coupon>(e =>
        {
            // Nuikf is unique across every coupon, and a coupon number is unique per POS device,
            // so two devices may reuse the same number.
            e.HasIndex(x => x.Nuikf).IsUnique();
            e.HasIndex(x => new { x.PosDeviceId, x.CouponNumber }).IsUnique();
            e.HasIndex(x => x.TransmitStatus);
            e.Property(x => x.Nuikf).HasMaxLength(16);
            e.Property(x => x.CancelReason).HasMaxLength(500);
            e.Property(x => x.FreeText).HasMaxLength(500);
            e.Property(x => x.TaxBlockCode).HasMaxLength(64);
            // The filter text is raw SQL passed to the provider. Rows with a null TaxBlockCode are
            // left out of the index and may repeat freely; among the rest, one business cannot
            // store the same block code with the same block coupon number twice.
            e.HasIndex(x => new { x.BusinessId, x.TaxBlockCode, x.TaxBlockCouponNo })
                .IsUnique()
                .HasFilter("TaxBlockCode IS NOT NULL");
            e.Property(x => x.AtkMessage).HasMaxLength(500);
            e.Property(x => x.TotalDiscountLabel).HasMaxLength(100);
            // WithMany() with no argument gives a one-to-many link with no collection on the
            // principal side; Business, Branch, PosDevice and Operator do not list their coupons.
            e.HasOne(x => x.Business).WithMany().HasForeignKey(x => x.BusinessId);
            e.HasOne(x => x.Branch).WithMany().HasForeignKey(x => x.BranchId);
            e.HasOne(x => x.PosDevice).WithMany().HasForeignKey(x => x.PosDeviceId);
            e.HasOne(x => x.Operator).WithMany().HasForeignKey(x => x.OperatorId);
        });

        modelBuilder.Entity<CouponLine>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.UnitCode).HasMaxLength(16);
            e.Property(x => x.VatLetter).HasMaxLength(1);
            e.Property(x => x.CategoryCode).HasMaxLength(16);
            e.Property(x => x.DiscountLabel).HasMaxLength(100);
            // Unlike the coupon's own parents, lines, payments and tax groups are reachable from
            // Coupon through its Lines, Payments and TaxGroups collections.
            e.HasOne(x => x.Coupon).WithMany(x => x.Lines).HasForeignKey(x => x.CouponId);
        });

        modelBuilder.Entity<CouponPayment>(e =>
        {
            e.HasOne(x => x.Coupon).WithMany(x => x.Payments).HasForeignKey(x => x.CouponId);
        });

        modelBuilder.Entity<CouponTaxGroup>(e =>
        {
            e.Property(x => x.VatLetter).HasMaxLength(1);
            e.HasOne(x => x.Coupon).WithMany(x => x.TaxGroups).HasForeignKey(x => x.CouponId);
        });

        modelBuilder.Entity<OutboxItem>(e =>
        {
            // Status and CreatedAt get separate indexes, so queries filtering by state or ordering
            // by creation time do not have to scan the whole outbox.
            e.HasIndex(x => x.Status);
            e.HasIndex(x => x.CreatedAt);
            e.HasOne(x => x.Coupon).WithMany().HasForeignKey(x => x.CouponId);
        });

        modelBuilder.Entity<EmailOutboxItem>(e =>
        {
            e.HasIndex(x => x.Status);
            e.HasIndex(x => x.CreatedAt);
            // Non-unique index on coupon plus recipient, so several email items for the same
            // coupon and address can exist and can be found by that pair.
            e.HasIndex(x => new { x.CouponId, x.To });
            e.Property(x => x.To).HasMaxLength(320);
            e.Property(x => x.LastError).HasMaxLength(500);
            e.HasOne(x => x.Coupon).WithMany().HasForeignKey(x => x.CouponId);
        });

        modelBuilder.Entity<SecurityEvent>(e =>
        {
            e.Property(x => x.Kind).HasMaxLength(40);
            e.Property(x => x.OperatorCode).HasMaxLength(32);
            e.Property(x => x.MachineName).HasMaxLength(100);
        });

        modelBuilder.Entity<AuditLog>(e =>
        {
            // At is indexed on its own for time-based reads, separately from the Seq position used
            // by the chain.
            e.HasIndex(x => x.At);
            // The rows the chain recorded. Rows without a position
            // (Seq = 0, no hashes) may repeat, so the uniqueness only
            // binds where there is a position.
            e.HasIndex(x => x.Seq).IsUnique().HasFilter("Seq > 0");
            // Both chain hash columns are capped at 64 characters, so whatever AuditChain.Link
            // writes into them must fit that length or the save fails.
            e.Property(x => x.PreviousHash).HasMaxLength(64);
            e.Property(x => x.CurrentHash).HasMaxLength(64);
            e.Property(x => x.Action).HasMaxLength(100);
            e.Property(x => x.EntityType).HasMaxLength(100);
            e.Property(x => x.EntityId).HasMaxLength(64);
            e.Property(x => x.Integrity).HasMaxLength(64);
        });

        modelBuilder.Entity<TechnicalOutage>(e =>
        {
            // Outage start and end are stored as Unix numbers and indexed separately, so a range
            // check on either bound can use an index.
            e.HasIndex(x => x.EndedAtUnix);
            e.HasIndex(x => x.StartedAtUnix);
            e.Property(x => x.Kind).HasMaxLength(32);
            e.Property(x => x.Reason).HasMaxLength(500);
        });

        modelBuilder.Entity<EmailSettings>(e =>
        {
            e.Property(x => x.SmtpHost).HasMaxLength(200);
            e.Property(x => x.SmtpUsername).HasMaxLength(200);
            e.Property(x => x.SmtpPassword).HasMaxLength(2000);
            e.Property(x => x.SmtpFromAddress).HasMaxLength(200);
            e.Property(x => x.SmtpFromName).HasMaxLength(200);
            e.Property(x => x.CouponFooterText).HasMaxLength(200);
        });

        modelBuilder.Entity<TillSettings>(e =>
        {
            // Settings that hold lists or JSON are kept as bounded strings, from 120 characters
            // for payment methods up to 64000 for the permissions document.
            e.Property(x => x.EnabledPaymentMethods).HasMaxLength(120);
            e.Property(x => x.RoleAccessJson).HasMaxLength(8000);
            e.Property(x => x.PermissionsJson).HasMaxLength(64000);
            e.Property(x => x.UiLanguage).HasMaxLength(8);
            e.Property(x => x.AtkAuditPasswordHash).HasMaxLength(200);
            e.Property(x => x.PrinterQueue).HasMaxLength(120);
        });
    }

    /// <summary>
    /// The appended rows of the audit chain, as the change tracker
    /// currently sees them. Taken before save so <see cref="SaveChanges(bool)"/>
    /// can stamp them under the chain lock, and the async override can
    /// snapshot them once, synchronously, before it awaits.
    /// </summary>
    private List<AuditLog> NewAuditLogs() =>
        ChangeTracker.Entries<AuditLog>()
            .Where(e => e.State == EntityState.Added)
            .Select(e => e.Entity)
            .ToList();

    // Per process, not per instance: two contexts in the same process
    // must not stamp new rows from the same chain head.
    private static readonly SemaphoreSlim ChainGate = new(1, 1);

    /// <summary>
    /// Synchronous save path; the async override below must follow the same steps, or rows saved
    /// one way would be chained differently from rows saved the other way.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // The list is taken before the gate and kept, so stamping works on exactly the rows that
        // were Added when the save began.
        var added = NewAuditLogs();
        // Saves without new audit rows never touch the gate, so they do not wait behind a save
        // that is chaining.
        if (added.Count == 0) return base.SaveChanges(acceptAllChangesOnSuccess);

        // Wait sits outside the try, so Release only runs for a gate that was actually entered;
        // the finally then frees it even if the query or the save throws.
        ChainGate.Wait();
        try
        {
            // Reads the current chain head inside the gate, so a save from another context in this
            // process cannot slip a row in between this read and the write below. Only positioned
            // rows count (Seq > 0), and the highest Seq is the head. The query orders before
            // taking the first row, which keeps it clear of the row-limiting warnings that
            // TELRADOR_STRICT_EF turns into exceptions.
            var tail = AuditLogs.AsNoTracking().Where(x => x.Seq > 0)
                .OrderByDescending(x => x.Seq).Select(x => new { x.Seq, x.CurrentHash }).FirstOrDefault();
            // With no positioned rows yet, tail is null and the first new row is linked after Seq
            // 0 with a null hash. With a head of Seq 41, every new row chains from 41 and that
            // head's hash.
            StampChain(added, tail?.Seq ?? 0, tail?.CurrentHash);
            // The save stays inside the gate, so another context in this process reads the head
            // only after these rows are written.
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }
        finally { ChainGate.Release(); }
    }

    /// <summary>
    /// Async twin of the method above: it chains the same rows the same way, but waits and queries
    /// without blocking a thread.
    /// </summary>
    public override async Task<int> SaveChangesAsync(
        bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // NewAuditLogs runs synchronously before the first await, so the snapshot reflects the
        // tracker at the moment of the call, not after the wait.
        var added = NewAuditLogs();
        if (added.Count == 0)
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);

        // If cancellation ends the wait, WaitAsync throws before the try is entered, so no Release
        // is made for a gate that was never taken.
        await ChainGate.WaitAsync(cancellationToken);
        try
        {
            // Same ordered head query as the sync path, run with the caller's cancellation token.
            var tail = await AuditLogs.AsNoTracking().Where(x => x.Seq > 0)
                .OrderByDescending(x => x.Seq).Select(x => new { x.Seq, x.CurrentHash })
                .FirstOrDefaultAsync(cancellationToken);
            StampChain(added, tail?.Seq ?? 0, tail?.CurrentHash);
            // Awaited inside the try, so the gate stays held until the write completes or fails.
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
        finally { ChainGate.Release(); }
    }

    // Writes the chain fields onto newly added rows, oldest first.
    private static void StampChain(List<AuditLog> added, long tailSeq, string? tailHash)
    {
        // OrderBy is stable, so rows with equal At keep their change-tracker order. Example: from
        // head (41, H), rows at 10:00 and 10:05 are linked in that order, the second from whatever
        // Seq and hash the first received.
        foreach (var row in added.OrderBy(x => x.At))
        {
            // Link gets the previous position and hash; the loop reads the row's Seq and
            // CurrentHash afterwards, so Link must set both.
            AuditChain.Link(row, tailSeq, tailHash);
            // Carrying the just-stamped values forward makes each new row the predecessor of the
            // next, instead of all of them chaining from the database head.
            tailSeq = row.Seq;
            tailHash = row.CurrentHash;
        }
    }
}
