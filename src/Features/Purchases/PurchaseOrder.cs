using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Purchases;

/// <summary>
/// Pedido de compra emitido pela própria loja a um fornecedor — o lado de saída do que o
/// <see cref="PurchaseEntry"/> recebe de volta. Espelha a estrutura da nota: uma mesma entidade para
/// Aberto → Enviado → Recebido (vira nota) / Cancelado, e um mesmo documento (painel, PDF e e-mail).
/// </summary>
public sealed class PurchaseOrder
{
    /// <summary>
    /// The id is generated client-side on construction, so it exists before the row is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Número amigável da loja — separado do da nota, que é criado pelo fornecedor.</summary>
    public string Number { get; set; } = "";

    /// <summary>Fornecedor a quem o pedido é destinado.</summary>
    public Guid PartnerId { get; set; }

    /// <summary>Data em que foi emitido (AAAA-MM-DD).</summary>
    public string Date { get; set; } = "";

    /// <summary>Aberto, Enviado, Recebido ou Cancelado.</summary>
    public string Status { get; set; } = "Open";

    public string? Notes { get; set; }

    /// <summary>
    /// No default is set here, so whoever creates the order must fill it in. Otherwise it stays at
    /// DateTimeOffset's default.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    public Guid? OperatorId { get; set; }

    /// <summary>Quando foi enviado ao fornecedor. Nulo enquanto ainda não saiu.</summary>
    public DateTimeOffset? SentAt { get; set; }

    /// <summary>Para quem foi enviado — o endereço pode variar do cadastro ao enviar de fato.</summary>
    public string? SentTo { get; set; }

    public DateTimeOffset? CancelledAt { get; set; }

    /// <summary>A nota que efetivou o pedido — para o pedido ficar em Recebido e virar um link até ela.</summary>
    public Guid? InvoiceId { get; set; }

    public List<PurchaseOrderLine> Lines { get; set; } = [];
}

/// <summary>
/// Linha de um pedido de compra. Guarda o pedido (<see cref="QuantityMilli"/>) separado do que foi
/// efetivamente atendido e do que a nota trouxe, para a diferença aparecer na conferência.
/// </summary>
public sealed class PurchaseOrderLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Foreign key to PurchaseOrder.Id. Deleting the order cascades to its lines, both in the EF
    /// mapping and in the raw SQL.
    /// </summary>
    public Guid OrderId { get; set; }
    public int LineNo { get; set; }
    public Guid StockItemId { get; set; }
    public string Description { get; set; } = "";

    /// <summary>Quantidade pedida.</summary>
    public long QuantityMilli { get; set; }

    /// <summary>Valor de compra esperado no item.</summary>
    public long? ExpectedPriceMinor { get; set; }

    /// <summary>
    /// O que o fornecedor efetivamente atendeu, preenchido na conferência. Null enquanto o pedido não é
    /// conferido.
    /// </summary>
    public long? ReceivedQuantityMilli { get; set; }

    /// <summary>
    /// Valor unitário que chegou na nota. Guardado à parte do <see cref="ExpectedPriceMinor"/>.
    /// </summary>
    public long? ReceivedPriceMinor { get; set; }
}

/// <summary>
/// Mapeamento explícito dos pedidos de compra, mesmo padrão da nota: tabelas e relacionamentos ficam
/// claros e não dependem do que o EF infere.
/// </summary>
public sealed class PurchaseOrderConfiguration : IEntityTypeConfiguration<PurchaseOrder>, IEntityTypeConfiguration<PurchaseOrderLine>
{
    public void Configure(EntityTypeBuilder<PurchaseOrder> e)
    {
        e.ToTable("PurchaseOrders");
        e.HasKey(x => x.Id);
        e.Property(x => x.Number).HasMaxLength(32);
        e.Property(x => x.Notes).HasMaxLength(500);
        e.Property(x => x.SentTo).HasMaxLength(300);
        // Order numbers must be unique. A duplicate fails on save with a constraint violation.
        e.HasIndex(x => x.Number).IsUnique();
        // The lines carry no navigation back to the order. OrderId alone ties them together.
        e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.OrderId).OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<PurchaseOrderLine> e)
    {
        e.ToTable("PurchaseOrderLines");
        e.HasKey(x => x.Id);
        e.Property(x => x.Description).HasMaxLength(200);
    }
}

/// <summary>
/// Cria as tabelas de pedidos de compra quando o banco ainda não as tem, com SQL cru em vez das
/// migrations do EF. Seguro de rodar mesmo após ter sido aplicado à mão.
/// </summary>
public static class PurchaseOrdersSchema
{
    /// <summary>
    /// This DDL has to stay in step with the EF mapping above: table names, column names, the
    /// cascade delete and the unique index on Number. A mismatch only shows up at runtime.
    /// </summary>
    private static readonly string[] Statements =
    [
        """
        CREATE TABLE IF NOT EXISTS "PurchaseOrders" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_PurchaseOrders" PRIMARY KEY,
            "PartnerId" TEXT NOT NULL,
            "Number" TEXT NOT NULL,
            "Date" TEXT NOT NULL,
            "Status" TEXT NOT NULL,
            "Notes" TEXT NULL,
            "CreatedAt" TEXT NOT NULL,
            "OperatorId" TEXT NULL,
            "SentAt" TEXT NULL,
            "SentTo" TEXT NULL,
            "CancelledAt" TEXT NULL,
            "InvoiceId" TEXT NULL
        )
        """,
        """
        CREATE TABLE IF NOT EXISTS "PurchaseOrderLines" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_PurchaseOrderLines" PRIMARY KEY,
            "OrderId" TEXT NOT NULL,
            "LineNo" INTEGER NOT NULL,
            "StockItemId" TEXT NOT NULL,
            "Description" TEXT NOT NULL,
            "QuantityMilli" INTEGER NOT NULL,
            "ExpectedPriceMinor" INTEGER NULL,
            "ReceivedQuantityMilli" INTEGER NULL,
            "ReceivedPriceMinor" INTEGER NULL,
            CONSTRAINT "FK_PurchaseOrderLines_PurchaseOrders_OrderId" FOREIGN KEY ("OrderId") REFERENCES "PurchaseOrders" ("Id") ON DELETE CASCADE
        )
        """,
        """CREATE INDEX IF NOT EXISTS "IX_PurchaseOrderLines_OrderId" ON "PurchaseOrderLines" ("OrderId")""",
        """CREATE UNIQUE INDEX IF NOT EXISTS "IX_PurchaseOrders_Number" ON "PurchaseOrders" ("Number")""",
    ];

    /// <summary>Cria só o que ainda não existe. Seguro de rodar mesmo após ter sido aplicado à mão.</summary>
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // Statements run in order: the tables first, then the indexes that reference them.
        foreach (var sql in Statements)
            await db.Database.ExecuteSqlRawAsync(sql, ct);
    }
}
