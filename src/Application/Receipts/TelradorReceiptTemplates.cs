/*
 * Builds fixed sample receipts for the appendix layouts so they can be previewed by template id.
 * List names each template, and Get maps a trimmed, lowercased id to a builder. Every builder
 * passes its lines, VAT rows and totals to Grocery, which fills the shared taxpayer and unit
 * fields. Some builders then add return, fuel or taxi fields with a record copy. Amounts are
 * literal values chosen to add up, not computed.
 */
namespace TelvoBex.Application.Receipts;

/// <summary>
/// TEK-TE-ART sample coupons (Shtojca F, G, H). Template ids are lowercase for URLs.
/// </summary>
public static class TelradorReceiptTemplates
{
    /// <summary>
    /// Each id here has a matching case in Get. A new template needs an entry in both places, or
    /// Get returns null for it.
    /// </summary>
    public static IReadOnlyList<ReceiptTemplateInfo> List { get; } = new[]
    {
        new ReceiptTemplateInfo("f1-sale", "KUPON FISKAL", "Shitje e rregullt (F.1)", "Shtojca F", "Faza 1"),
        new ReceiptTemplateInfo("f2-line-discount", "KUPON FISKAL", "Ulje në artikull (F.2)", "Shtojca F", "Faza 1"),
        new ReceiptTemplateInfo("f2-line-surcharge", "KUPON FISKAL", "Rritje në artikull", "Shtojca F", "Faza 1"),
        new ReceiptTemplateInfo("f3-total-discount", "KUPON FISKAL", "Ulje në total (F.3)", "Shtojca F", "Faza 1"),
        new ReceiptTemplateInfo("f4-return", "KUPON FISKAL KTHIMI", "Kthim artikujsh (F.4)", "Shtojca F", "Faza 1"),
        new ReceiptTemplateInfo("f5-cancel", "KUPON FISKAL I ANULUAR", "Anulim (F.5)", "Shtojca F", "Faza 1"),
        new ReceiptTemplateInfo("f1-offline", "KUPON FISKAL", "Shitje OFFLINE", "Shtojca F", "Faza 1"),
        new ReceiptTemplateInfo("g-fuel", "KUPON FISKAL", "Karburant — vetëm layout", "Shtojca G", "Faza 4"),
        new ReceiptTemplateInfo("h-taxi", "KUPON FISKAL", "Taxi — vetëm layout", "Shtojca H", "Faza 4")
    };

    /// <summary>
    /// Input is trimmed and lowercased first, so " F4-Return " resolves to the return sample. Any
    /// other id returns null, and each call builds a new document.
    /// </summary>
    public static ReceiptDocument? Get(string id) => id.Trim().ToLowerInvariant() switch
    {
        "f1-sale" => Sale(offline: false),
        "f2-line-discount" => LineDiscount(),
        "f2-line-surcharge" => LineSurcharge(),
        "f3-total-discount" => TotalDiscount(),
        "f4-return" => Return(),
        "f5-cancel" => Cancel(),
        "f1-offline" => Sale(offline: true),
        "g-fuel" => Fuel(),
        "h-taxi" => Taxi(),
        _ => null
    };

    /// <summary>
    /// The online and offline samples differ only in id (and so in preview URL) and in the Offline
    /// flag. The figures tally: line totals 5.00 + 4.52 + 3.40 = 12.92, VAT 0.37 + 1.21 = 1.58, and
    /// 12.92 − 1.58 = 11.34 without VAT.
    /// </summary>
    private static ReceiptDocument Sale(bool offline) =>
        Grocery(
            id: offline ? "f1-offline" : "f1-sale",
            sequential: "0000000321",
            nuikf: "0123456789123452",
            daily: "0001",
            issuedAt: "16/05/2026 13:28",
            payment: "KESH",
            lines: GroceryLines(unitPrices: true),
            totalToPay: 12.92m,
            vat:
            [
                Vat("D", 8m, 0.37m),
                Vat("E", 18m, 1.21m)
            ],
            withoutVat: 11.34m,
            itemCount: "ARTIKUJ - 3",
            offline: offline);

    /// <summary>
    /// A 10% reduction on the first line: 12.90 of line totals less 0.50 gives 12.40, and 12.40 −
    /// (0.33 + 1.21) = 10.86. The line total stays 5.00, with the reduction carried as a separate
    /// negative amount.
    /// </summary>
    private static ReceiptDocument LineDiscount() =>
        Grocery(
            id: "f2-line-discount",
            sequential: "0000000322",
            nuikf: "0123456789123453",
            daily: "0002",
            issuedAt: "16/05/2026 13:20",
            payment: "POS",
            lines:
            [
                Line("QUMËSHT", 2, 2.50m, 5.00m, "D", discountLabel: "Ulje 10%", discountAmount: -0.50m),
                Line("COCA COLA", 3, 1.50m, 4.50m, "E"),
                Line("ENERGY DRINK", 2, 1.70m, 3.40m, "E")
            ],
            totalToPay: 12.40m,
            vat:
            [
                Vat("D", 8m, 0.33m),
                Vat("E", 18m, 1.21m)
            ],
            withoutVat: 10.86m,
            itemCount: "ARTIKUJ - 3");

    /// <summary>
    /// Same as the discount sample but with a positive 0.50 on the first line: 12.90 + 0.50 =
    /// 13.40, VAT D rises to 0.41, and 13.40 − 1.62 = 11.78.
    /// </summary>
    private static ReceiptDocument LineSurcharge() =>
        Grocery(
            id: "f2-line-surcharge",
            sequential: "0000000322",
            nuikf: "0123456789123453",
            daily: "0002",
            issuedAt: "16/05/2026 13:20",
            payment: "POS",
            lines:
            [
                Line("QUMËSHT", 2, 2.50m, 5.00m, "D", discountLabel: "Rritje 10%", discountAmount: 0.50m),
                Line("COCA COLA", 3, 1.50m, 4.50m, "E"),
                Line("ENERGY DRINK", 2, 1.70m, 3.40m, "E")
            ],
            totalToPay: 13.40m,
            vat:
            [
                Vat("D", 8m, 0.41m),
                Vat("E", 18m, 1.21m)
            ],
            withoutVat: 11.78m,
            itemCount: "ARTIKUJ - 3");

    /// <summary>
    /// The reduction applies to the whole receipt rather than a line. Subtotal 12.90 less 10%
    /// (−1.29) gives 11.61; VAT is 0.33 + 1.08 = 1.41, and 11.61 − 1.41 = 10.20.
    /// </summary>
    private static ReceiptDocument TotalDiscount() =>
        Grocery(
            id: "f3-total-discount",
            sequential: "0000000323",
            nuikf: "0123456789123454",
            daily: "0003",
            issuedAt: "16/05/2026 13:20",
            payment: "POS",
            lines:
            [
                Line("QUMËSHT", 2, 2.50m, 5.00m, "D"),
                Line("COCA COLA", 3, 1.50m, 4.50m, "E"),
                Line("ENERGY DRINK", 2, 1.70m, 3.40m, "E")
            ],
            totalToPay: 11.61m,
            vat:
            [
                Vat("D", 8m, 0.33m),
                Vat("E", 18m, 1.08m)
            ],
            withoutVat: 10.20m,
            itemCount: "ARTIKUJ - 3",
            subtotal: 12.90m,
            totalDiscountLabel: "ULJE 10%",
            totalDiscountAmount: -1.29m);

    /// <summary>
    /// Keeps the original sale figures, then the record copy adds the returned lines with negative
    /// totals. The returned amount is −2.50 − 1.50 = −4.00, leaving 12.90 − 4.00 = 8.90, the same
    /// subtraction RemainingEuro performs in minor units. The item count label matches the two
    /// returned lines.
    /// </summary>
    private static ReceiptDocument Return() =>
        Grocery(
            id: "f4-return",
            sequential: "0000000324",
            nuikf: "0123456789123456",
            daily: "0004",
            issuedAt: "17/05/2026 12:28",
            payment: "POS",
            lines:
            [
                Line("QUMËSHT", 2, 2.50m, 5.00m, "D"),
                Line("COCA COLA", 3, 1.50m, 4.50m, "E"),
                Line("ENERGY DRINK", 2, 1.70m, 3.40m, "E")
            ],
            totalToPay: 12.90m,
            vat:
            [
                Vat("D", 8m, 0.37m),
                Vat("E", 18m, 1.21m)
            ],
            withoutVat: 11.32m,
            itemCount: "ARTIKUJ TË KTHYER - 2",
            title: "KUPON FISKAL KTHIMI",
            reference: "KUPON FISKAL NR. 0001 DATË: 16/05/2026 13:28",
            showItems: true) with
        {
            ReturnedLines =
            [
                Line("QUMËSHT", 1, 2.50m, -2.50m, "D"),
                Line("COCA COLA", 1, 1.50m, -1.50m, "E")
            ],
            ReturnTotal = -4.00m,
            RemainingTotal = 8.90m
        };

    /// <summary>
    /// Repeats the full sale with the cancelled title, a reference to the original coupon and a
    /// cancel reason. Amounts stay as in the original sale, unlike the negative lines of the return
    /// sample.
    /// </summary>
    private static ReceiptDocument Cancel() =>
        Grocery(
            id: "f5-cancel",
            sequential: "0000000325",
            nuikf: "0123456789123452",
            daily: "0005",
            issuedAt: "16/05/2026 13:30",
            payment: "KESH",
            lines:
            [
                Line("QUMËSHT", 2, 2.50m, 5.00m, "D"),
                Line("COCA COLA", 3, 1.50m, 4.50m, "E"),
                Line("ENERGY DRINK", 2, 1.70m, 3.40m, "E")
            ],
            totalToPay: 12.90m,
            vat:
            [
                Vat("D", 8m, 0.37m),
                Vat("E", 18m, 1.21m)
            ],
            withoutVat: 11.32m,
            itemCount: "ARTIKUJ - 3",
            title: "KUPON FISKAL I ANULUAR",
            reference: "KUPON FISKAL NR. 0001 DATË: 16/05/2026 13:28",
            cancelReason: "GABIM GJATE SHTYPJES",
            showItems: true);

    /// <summary>
    /// A single line: 40 × 1.25 = 50.00, with quantityDisplay supplying text for the quantity, and
    /// VAT 7.63 + 42.37 = 50.00. Its own telradorId gives a different unit number, and LineNote is
    /// added by the record copy.
    /// </summary>
    private static ReceiptDocument Fuel() =>
        Grocery(
            id: "g-fuel",
            sequential: "0000000121",
            nuikf: "0123456789123443",
            daily: "0001",
            issuedAt: "16/05/2026 13:28",
            payment: "KESH",
            lines: new[]
            {
                Line("Benzina 95", 40, 1.25m, 50m, "E", quantityDisplay: "40.00LT")
            },
            totalToPay: 50.00m,
            vat:
            [
                Vat("E", 18m, 7.63m)
            ],
            withoutVat: 42.37m,
            itemCount: "ARTIKUJ - 1",
            telradorId: "3130484-812345679-01") with
        {
            LineNote = "DISPENSERI NR: 02"
        };

    /// <summary>
    /// Has no item lines and hides both the item table and the operator line. The trip details go
    /// into ExtraRows and ExtraCenteredLine, and the amounts tally as 0.53 + 2.97 = 3.50.
    /// </summary>
    private static ReceiptDocument Taxi() =>
        Grocery(
            id: "h-taxi",
            sequential: "00000000225",
            nuikf: "0123456789123425",
            daily: "15",
            issuedAt: "16/05/2026 09:28",
            payment: "POS",
            lines: Array.Empty<ReceiptLineDto>(),
            totalToPay: 3.50m,
            vat:
            [
                Vat("E", 18m, 0.53m)
            ],
            withoutVat: 2.97m,
            itemCount: "Shërbime-1",
            showOperator: false,
            showItems: false,
            telradorId: "2130482-812345678-08") with
        {
            ExtraCenteredLine = "01-324-BC",
            ExtraRows =
            [
                new ReceiptPairDto("VOZITËSI", "FILAN FISTEKU"),
                new ReceiptPairDto("Lloji shërbimit", "2T"),
                new ReceiptPairDto("Nisja", "12:46"),
                new ReceiptPairDto("Arritja", "13:10"),
                new ReceiptPairDto("Kohëzgjatja", "24"),
                new ReceiptPairDto("Kilometrat e kaluara", "15")
            ]
        };

    /// <summary>
    /// Fills every field the samples share, including taxpayer, unit, operator, free text, an empty
    /// coupon id and an empty QR image URL, so each builder passes only what differs. Optional
    /// parameters default to an online sale with the operator line and item table shown. PreviewUrl
    /// is built from id, so each template needs a distinct id to preview itself.
    /// </summary>
    private static ReceiptDocument Grocery(
        string id,
        string sequential,
        string nuikf,
        string daily,
        string issuedAt,
        string payment,
        IReadOnlyList<ReceiptLineDto> lines,
        decimal totalToPay,
        IReadOnlyList<ReceiptVatDto> vat,
        decimal withoutVat,
        string itemCount,
        bool offline = false,
        string title = "KUPON FISKAL",
        string? reference = null,
        string? cancelReason = null,
        decimal? subtotal = null,
        string? totalDiscountLabel = null,
        decimal? totalDiscountAmount = null,
        string telradorId = "5130484-812345678-11",
        bool showOperator = true,
        bool showItems = true)
    {
        // The unit number is the segment of telradorId before the first '-' (the branch). For
        // example, "5130484-812345678-11" gives "5130484". An id with no '-' yields the whole string.
        var telradorBranchId = telradorId.Split('-')[0];
        // QrPayload embeds nuikf through QrSample, so samples with different nuikf values get
        // different QR content.
        return new ReceiptDocument(
            CouponId: Guid.Empty,
            TaxpayerName: "BRILARIX",
            UnitName: "NJËSIA 1",
            Nui: "ZPSXL WZSZOXL",
            UnitAddress: "PRISHTINË",
            City: null,
            Phone: "+383XXXXXXXX",
            VatNumber: null,
            OperatorName: "FILAN FISTEKU 01",
            Title: title,
            Offline: offline,
            IsCopy: false,
            // The samples reproduce the appendix layouts as printed, so no TEST heading is added.
            Test: false,
            ReferenceLabel: reference,
            CancelReason: cancelReason,
            Lines: lines,
            TotalToPay: totalToPay,
            PaymentMethod: payment,
            VatBreakdown: vat,
            TotalWithoutVat: withoutVat,
            SequentialNo: sequential,
            IssuedAt: issuedAt,
            TelradorId: telradorId,
            Nuikf: nuikf,
            DailyCouponNo: daily,
            QrPayload: QrSample(nuikf),
            QrPngUrl: string.Empty,
            PreviewUrl: $"/api/printer/templates/{id}/preview",
            FreeText: "TEKST I LIRË",
            Subtotal: subtotal,
            TotalDiscountLabel: totalDiscountLabel,
            TotalDiscountAmount: totalDiscountAmount,
            ItemCountLabel: itemCount,
            ShowOperatorLine: showOperator,
            ShowItemTable: showItems,
            UnitNumber: telradorBranchId);
    }

    /// <summary>
    /// With unitPrices true, unit prices carry four decimals while line totals are rounded to
    /// cents. Thus 2 × 2.5012 = 5.0024 shows as 5.00 and 3 × 1.5068 = 4.5204 as 4.52, which is why
    /// the sale totals 12.92 rather than 12.90.
    /// </summary>
    private static IReadOnlyList<ReceiptLineDto> GroceryLines(bool unitPrices) =>
    [
        Line("QUMËSHT", 2, unitPrices ? 2.5012m : 2.50m, 5.00m, "D"),
        Line("COCA COLA", 3, unitPrices ? 1.5068m : 1.50m, 4.52m, "E"),
        Line("ENERGY DRINK", 2, 1.70m, 3.40m, "E")
    ];

    /// <summary>
    /// Quantity is a float while prices are decimal. Discount label, discount amount and quantity
    /// text stay null unless a sample sets them.
    /// </summary>
    private static ReceiptLineDto Line(
        string name,
        float qty,
        decimal unit,
        decimal total,
        string vat,
        string? discountLabel = null,
        decimal? discountAmount = null,
        string? quantityDisplay = null) =>
        new(name, qty, unit, total, vat, discountLabel, discountAmount, quantityDisplay);

    /// <summary>
    /// Rate is given as a whole percentage such as 8 or 18, and amount is the literal VAT for that
    /// letter, not derived from the rate.
    /// </summary>
    private static ReceiptVatDto Vat(string letter, decimal rate, decimal amount) =>
        new(letter, rate, amount);

    /// <summary>
    /// Builds a fixed QR text with nuikf between the separators, so only that middle part changes
    /// between samples.
    /// </summary>
    private static string QrSample(string nuikf) =>
        $"SAMPLE-TELRADOR|{nuikf}|CAEQARJSCSABMIGUybcGOJOQgYKAUMQ8gNCCAoBRBDAAhgaQgkKAUUQmggYvQFIIe==";
}
