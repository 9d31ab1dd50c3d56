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
        var state = new ReceiptRenderState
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
        using var ms = state.ms;

        // ESC @ reset, then CP850 for the Latin text.
        Write([0x1B, 0x40], ref state);
        EscPosEuro.SelectTable(state.ms, EscPosEuro.TablePc850);

        // ── Business logo and heading marks ────────────────────────────
        Align(1, ref state);
        if (businessLogoPng is { Length: > 0 })
        {
            Write(EscPosRaster.FromPng(businessLogoPng, Math.Min(BusinessLogoMaxWidth, state.paperDots),
                BusinessLogoMaxHeight, state.paperDots), ref state);
        }
        else if (doc.ShowBusinessLogoPlaceholder)
        {
            Line(tx.BusinessLogo, ref state);
        }

        BoldMode(true, ref state);
        foreach (var mark in ReceiptHtml.HeadingMarks(doc))
        {
            Line(Up(mark), ref state);
        }
        if (doc.Test)
        {
            Line("TEST", ref state);
        }
        BoldMode(false, ref state);

        // ── Unit header ────────────────────────────────────────────────
        Align(0, ref state);
        Header(tx.Taxpayer, doc.TaxpayerName, ref state);
        Header(tx.UnitName, doc.UnitName, ref state);
        Header(tx.UnitNumber, doc.UnitNumber, ref state);
        Header(tx.UnitAddress, doc.UnitAddress, ref state);
        Header(tx.City, doc.City, ref state);
        Header(tx.Phone, doc.Phone, ref state);
        Header(tx.Nui, doc.Nui, ref state);
        Header(tx.VatNumber, doc.VatNumber, ref state);
        if (doc.ShowOperatorLine)
        {
            Header(tx.Worker, doc.OperatorName, ref state);
        }

        // ── Fiscal banner and references ───────────────────────────────
        Line(Rule(ref state), ref state);
        Align(1, ref state);
        BigCenter(Up(string.IsNullOrWhiteSpace(doc.Title) ? tx.TitleSale : doc.Title.Trim()), ref state);
        Align(0, ref state);
        if (!string.IsNullOrWhiteSpace(doc.SequentialNo))
        {
            KeyValue(tx.ReferenceCoupon, doc.SequentialNo, ref state);
        }
        if (!string.IsNullOrWhiteSpace(doc.ReferenceLabel))
        {
            Block(doc.ReferenceLabel.Trim(), ref state);
        }
        if (!string.IsNullOrWhiteSpace(doc.CancelReason))
        {
            Block($"{tx.CancelReason}: {doc.CancelReason.Trim()}", ref state);
        }
        if (!string.IsNullOrWhiteSpace(doc.LineNote))
        {
            Block(doc.LineNote.Trim(), ref state);
        }

        // ── Items ──────────────────────────────────────────────────────
        if (doc.ShowItemTable)
        {
            Line(ThinRule(ref state), ref state);
            BoldMode(true, ref state);
            Line(ItemRow(tx.ColItem, tx.ColQtyPrice, tx.ColSum, ref state), ref state);
            BoldMode(false, ref state);
            Line(ThinRule(ref state), ref state);
            Items(doc.Lines, ref state);
        }

        if (doc.ReturnedLines is { Count: > 0 } returned)
        {
            Line(DotRule(ref state), ref state);
            Align(1, ref state);
            BoldMode(true, ref state);
            Line(tx.ReturnTitle, ref state);
            BoldMode(false, ref state);
            Align(0, ref state);
            Items(returned, ref state);
        }
        Line(ThinRule(ref state), ref state);

        // ── Totals and payments ────────────────────────────────────────
        if (doc.Subtotal is { } subtotal)
        {
            KeyValue(tx.Subtotal, Money(subtotal), ref state);
        }
        if (doc.TotalDiscountAmount is { } discount)
        {
            KeyValue(string.IsNullOrWhiteSpace(doc.TotalDiscountLabel) ? tx.Discount : doc.TotalDiscountLabel,
                Money(discount), ref state);
        }
        if (doc.ReturnTotal is { } returnTotal)
        {
            KeyValue(tx.ReturnTotal, Money(returnTotal), ref state);
        }
        if (doc.RemainingTotal is { } remaining)
        {
            KeyValue(tx.RemainingTotal, Money(remaining), ref state);
        }
        if (!string.IsNullOrWhiteSpace(doc.ItemCountLabel))
        {
            Line(doc.ItemCountLabel.Trim(), ref state);
        }

        BigRule(ref state);
        BigPair(tx.TotalToPay, Money(doc.TotalToPay), EscPosBigText.FullHeight, ref state);
        BigRule(ref state);
        PaymentRows(doc.PaymentMethod ?? string.Empty, ref state);
        foreach (var row in doc.ExtraRows ?? [])
        {
            ItalicPair(row.Label, row.Value, ref state);
        }

        // ── VAT block ──────────────────────────────────────────────────
        Line(ThinRule(ref state), ref state);
        if (doc.ShowVat)
        {
            foreach (var vat in doc.VatBreakdown)
            {
                var rate = vat.RatePercent.ToString("0.##", CultureInfo.InvariantCulture);
                KeyValue($"{tx.Vat} {vat.Letter} {rate}%", Money(vat.Amount), ref state);
            }
        }
        KeyValue(tx.TotalWithoutVat, Money(doc.TotalWithoutVat), ref state);
        foreach (var row in doc.TaxBlockRows ?? [])
        {
            KeyValue(row.Label, row.Value, ref state);
        }

        // ── Fiscal block ───────────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(doc.ExtraCenteredLine))
        {
            Line(ThinRule(ref state), ref state);
            Align(1, ref state);
            Block(doc.ExtraCenteredLine.Trim(), ref state);
            Align(0, ref state);
        }
        Line(Rule(ref state), ref state);
        if (logo is { Length: > 0 })
        {
            Write(FiscalLogoRaster.Compose(logo, state.paperDots), ref state);
        }
        if (!string.IsNullOrWhiteSpace(doc.IssuedAt))
        {
            KeyValue(tx.DateTime, doc.IssuedAt, ref state);
        }
        if (!string.IsNullOrWhiteSpace(doc.DailyCouponNo))
        {
            KeyValue(tx.DailyCoupon, doc.DailyCouponNo, ref state);
        }
        if (!string.IsNullOrWhiteSpace(doc.TelradorId))
        {
            Block($"{tx.TelradorId}: {doc.TelradorId}", ref state);
        }
        if (!string.IsNullOrWhiteSpace(doc.Nuikf))
        {
            Block($"NUIKF: {doc.Nuikf}", ref state);
        }

        Align(1, ref state);
        if (!string.IsNullOrWhiteSpace(doc.QrPayload))
        {
            Write(Qr(doc.QrPayload, state.paperDots), ref state);
        }
        if (doc.ShowEkuponi)
        {
            Write(EscPosBigText.EkuponiLine(state.paperDots), ref state);
        }
        Line(Rule(ref state), ref state);
        if (ReceiptHtml.FooterMessage(doc) is { } footer)
        {
            Block(footer, ref state);
        }
        Align(0, ref state);

        // ESC d 4 feeds past the tear bar; GS V 65 cuts after 16 more dots.
        Write([0x1B, 0x64, 0x04], ref state);
        if (paper.Cut)
        {
            Write([0x1D, 0x56, 0x41, 0x10], ref state);
        }

        return state.ms.ToArray();
    }

    /// <summary>"LABEL: value", wrapped on narrow paper; nothing for a blank value.</summary>
    private static void Header(string label, string? value, ref ReceiptRenderState state)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        Block($"{label}: {value.Trim()}", ref state);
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
