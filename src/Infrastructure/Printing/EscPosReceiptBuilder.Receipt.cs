using System.Globalization;
using System.Text;
using QRCoder;
using TelvoBex.Application.Receipts;

namespace TelvoBex.Infrastructure.Printing;

public static partial class EscPosReceiptBuilder
{
    /// <summary>Largest business logo band, in dots.</summary>
    private const int BusinessLogoMaxWidth = 320;
    private const int BusinessLogoMaxHeight = 120;

    /// <summary>
    /// The whole ESC/POS receipt: business logo and heading marks, the unit header, the fiscal
    /// banner, the items, totals and payments, the VAT block, then the fiscal numbers with the
    /// fiscal logo and QR, the footer message and the cut.
    /// </summary>
    public static byte[] Build(ReceiptDocument doc, PrinterOptions paper, byte[]? logo, byte[]? businessLogoPng)
    {
        // Must run before GetEncoding(850) or the lookup throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var tx = ReceiptStrings.For(doc.Language);
        var narrow = paper.PaperWidthMm <= 58;
        var g = new Mx
        {
            ms = new MemoryStream(),
            encoding = Encoding.GetEncoding(850),
            options = paper,
            width = Math.Max(16, paper.CharactersPerLine),
            narrow = narrow,
            tx = tx,
            paperDots = paper.PaperWidthDots,
            normalH = narrow ? NarrowCellH : EscPosBigText.NormalHeight,
        };
        using var ms = g.ms;

        // ESC @ reset, then CP850 for the Latin text.
        Write([0x1B, 0x40], ref g);
        EscPosEuro.SelectTable(g.ms, EscPosEuro.TablePc850);

        // ── Business logo and heading marks ────────────────────────────
        Align(1, ref g);
        if (businessLogoPng is { Length: > 0 })
        {
            Write(EscPosRaster.FromPng(businessLogoPng, Math.Min(BusinessLogoMaxWidth, g.paperDots),
                BusinessLogoMaxHeight, g.paperDots), ref g);
        }
        else if (doc.ShowBusinessLogoPlaceholder)
        {
            Line(tx.BusinessLogo, ref g);
        }

        BoldMode(true, ref g);
        foreach (var mark in ReceiptHtml.HeadingMarks(doc))
        {
            Line(Up(mark), ref g);
        }
        if (doc.Test)
        {
            Line("TEST", ref g);
        }
        BoldMode(false, ref g);

        // ── Unit header ────────────────────────────────────────────────
        Align(0, ref g);
        Header(tx.Taxpayer, doc.TaxpayerName, ref g);
        Header(tx.UnitName, doc.UnitName, ref g);
        Header(tx.UnitNumber, doc.UnitNumber, ref g);
        Header(tx.UnitAddress, doc.UnitAddress, ref g);
        Header(tx.City, doc.City, ref g);
        Header(tx.Phone, doc.Phone, ref g);
        Header(tx.Nui, doc.Nui, ref g);
        Header(tx.VatNumber, doc.VatNumber, ref g);
        if (doc.ShowOperatorLine)
        {
            Header(tx.Worker, doc.OperatorName, ref g);
        }

        // ── Fiscal banner and references ───────────────────────────────
        Line(Rule(ref g), ref g);
        Align(1, ref g);
        BigCenter(Up(string.IsNullOrWhiteSpace(doc.Title) ? tx.TitleSale : doc.Title.Trim()), ref g);
        Align(0, ref g);
        if (!string.IsNullOrWhiteSpace(doc.SequentialNo))
        {
            KeyValue(tx.ReferenceCoupon, doc.SequentialNo, ref g);
        }
        if (!string.IsNullOrWhiteSpace(doc.ReferenceLabel))
        {
            Block(doc.ReferenceLabel.Trim(), ref g);
        }
        if (!string.IsNullOrWhiteSpace(doc.CancelReason))
        {
            Block($"{tx.CancelReason}: {doc.CancelReason.Trim()}", ref g);
        }
        if (!string.IsNullOrWhiteSpace(doc.LineNote))
        {
            Block(doc.LineNote.Trim(), ref g);
        }

        // ── Items ──────────────────────────────────────────────────────
        if (doc.ShowItemTable)
        {
            Line(ThinRule(ref g), ref g);
            BoldMode(true, ref g);
            Line(ItemRow(tx.ColItem, tx.ColQtyPrice, tx.ColSum, ref g), ref g);
            BoldMode(false, ref g);
            Line(ThinRule(ref g), ref g);
            Items(doc.Lines, ref g);
        }

        if (doc.ReturnedLines is { Count: > 0 } returned)
        {
            Line(DotRule(ref g), ref g);
            Align(1, ref g);
            BoldMode(true, ref g);
            Line(tx.ReturnTitle, ref g);
            BoldMode(false, ref g);
            Align(0, ref g);
            Items(returned, ref g);
        }
        Line(ThinRule(ref g), ref g);

        // ── Totals and payments ────────────────────────────────────────
        if (doc.Subtotal is { } subtotal)
        {
            KeyValue(tx.Subtotal, Money(subtotal), ref g);
        }
        if (doc.TotalDiscountAmount is { } discount)
        {
            KeyValue(string.IsNullOrWhiteSpace(doc.TotalDiscountLabel) ? tx.Discount : doc.TotalDiscountLabel,
                Money(discount), ref g);
        }
        if (doc.ReturnTotal is { } returnTotal)
        {
            KeyValue(tx.ReturnTotal, Money(returnTotal), ref g);
        }
        if (doc.RemainingTotal is { } remaining)
        {
            KeyValue(tx.RemainingTotal, Money(remaining), ref g);
        }
        if (!string.IsNullOrWhiteSpace(doc.ItemCountLabel))
        {
            Line(doc.ItemCountLabel.Trim(), ref g);
        }

        BigRule(ref g);
        BigPair(tx.TotalToPay, Money(doc.TotalToPay), EscPosBigText.FullHeight, ref g);
        BigRule(ref g);
        PaymentRows(doc.PaymentMethod ?? string.Empty, ref g);
        foreach (var row in doc.ExtraRows ?? [])
        {
            ItalicPair(row.Label, row.Value, ref g);
        }

        // ── VAT block ──────────────────────────────────────────────────
        Line(ThinRule(ref g), ref g);
        if (doc.ShowVat)
        {
            foreach (var vat in doc.VatBreakdown)
            {
                var rate = vat.RatePercent.ToString("0.##", CultureInfo.InvariantCulture);
                KeyValue($"{tx.Vat} {vat.Letter} {rate}%", Money(vat.Amount), ref g);
            }
        }
        KeyValue(tx.TotalWithoutVat, Money(doc.TotalWithoutVat), ref g);
        foreach (var row in doc.TaxBlockRows ?? [])
        {
            KeyValue(row.Label, row.Value, ref g);
        }

        // ── Fiscal block ───────────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(doc.ExtraCenteredLine))
        {
            Line(ThinRule(ref g), ref g);
            Align(1, ref g);
            Block(doc.ExtraCenteredLine.Trim(), ref g);
            Align(0, ref g);
        }
        Line(Rule(ref g), ref g);
        if (logo is { Length: > 0 })
        {
            Write(FiscalLogoRaster.Compose(logo, g.paperDots), ref g);
        }
        if (!string.IsNullOrWhiteSpace(doc.IssuedAt))
        {
            KeyValue(tx.DateTime, doc.IssuedAt, ref g);
        }
        if (!string.IsNullOrWhiteSpace(doc.DailyCouponNo))
        {
            KeyValue(tx.DailyCoupon, doc.DailyCouponNo, ref g);
        }
        if (!string.IsNullOrWhiteSpace(doc.TelradorId))
        {
            Block($"{tx.TelradorId}: {doc.TelradorId}", ref g);
        }
        if (!string.IsNullOrWhiteSpace(doc.Nuikf))
        {
            Block($"NUIKF: {doc.Nuikf}", ref g);
        }

        Align(1, ref g);
        if (!string.IsNullOrWhiteSpace(doc.QrPayload))
        {
            Write(Qr(doc.QrPayload, g.paperDots), ref g);
        }
        if (doc.ShowEkuponi)
        {
            Write(EscPosBigText.EkuponiLine(g.paperDots), ref g);
        }
        Line(Rule(ref g), ref g);
        if (ReceiptHtml.FooterMessage(doc) is { } footer)
        {
            Block(footer, ref g);
        }
        Align(0, ref g);

        // ESC d 4 feeds past the tear bar; GS V 65 cuts after 16 more dots.
        Write([0x1B, 0x64, 0x04], ref g);
        if (paper.Cut)
        {
            Write([0x1D, 0x56, 0x41, 0x10], ref g);
        }

        return g.ms.ToArray();
    }

    /// <summary>"LABEL: value", wrapped on narrow paper; nothing for a blank value.</summary>
    private static void Header(string label, string? value, ref Mx g)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        Block($"{label}: {value.Trim()}", ref g);
    }

    /// <summary>The QR as a GS v 0 raster, about three fifths of the paper wide.</summary>
    private static byte[] Qr(string payload, int paperDots)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var modules = data.ModuleMatrix;
        var scale = Math.Clamp(paperDots * 3 / 5 / Math.Max(1, modules.Count), 2, 8);
        return EscPosRaster.FromModules(modules, scale, paperDots);
    }
}
