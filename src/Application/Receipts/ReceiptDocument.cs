namespace TelvoBex.Application.Receipts;

/// <summary>
/// View model for a receipt. The caller builds this from POS data + TELRADOR
/// tax coupon info, then hands it to <see cref="IReceiptRenderingService"/>.
/// </summary>
/// <param name="CouponId">TELRADOR tax coupon submission id (GUID).</param>
/// <param name="TaxpayerName">Unit's tax/company name.</param>
/// <param name="UnitName">Physical business unit name (may differ from TaxpayerName if the
/// tax subject has multiple stores — TELRADOR's UnitName/BusinessUnitName).</param>
/// <param name="UnitAddress">Unit address as it appears on the receipt (TELRADOR conventions:
/// street + port number).</param>
/// <param name="City">Unit's city (TELRADOR reports Tiranë / etc).</param>
/// <param name="Phone">Unit's contact phone.</param>
/// <param name="Nui">NUI (Nr Unik Identifikimi) of the unit.</param>
/// <param name="VatNumber">VAT number of the unit (NUI unless the unit is VAT-registered,
/// in which case this may be the NIVF).</param>
/// <param name="OperatorName">Cashier name; printed on its own "Oper." line when
/// <paramref name="ShowOperatorLine"/> is true.</param>
/// <param name="Title">Title line (e.g. "FATURË", "KUPON TATIMOR"). Printed as the
/// centred fiscal banner just before the items table, mirroring FIRMA's
/// format. Falls back to a default ("FATURË") when empty.</param>
/// <param name="Offline">True for cashier-offline receipts (TELRADOR 7-day grace window).</param>
/// <param name="IsCopy">True if this is a duplicate of a previously-issued receipt.</param>
/// <param name="Test">True if not sent to TELRADOR (test mode).</param>
/// <param name="ReferenceLabel">Receipt reference label (e.g. "Ref. faturë: 1234567890").</param>
/// <param name="CancelReason">Free-text reason for cancellation.</param>
/// <param name="SequentialNo">Sequential number within the day (extracted from Symbol).</param>
/// <param name="IssuedAt">Local issuing timestamp (e.g. "25.05.2026 23:57:49").</param>
/// <param name="TelradorId">TELRADOR public id (SifraE_Kuponi). Printed in QR section.</param>
/// <param name="Nuikf">NUIKF — taxpayer NUI; printed in QR section.</param>
/// <param name="DailyCouponNo">Daily sequential number (unique within cashier and day).</param>
/// <param name="QrPayload">Pipe-delimited text payload encoded as QR. (The caller can also
/// pass a ready PNG URL via QrPngUrl and skip the local QR encode.)</param>
/// <param name="QrPngUrl">Optional pre-rendered QR PNG URL (used if TelvoBex already fetched it).</param>
/// <param name="PreviewUrl">URL to PDF preview (printed under "Previzualizo kuponin").</param>
/// <param name="FreeText">Free-text footer (e.g. "Falenderojmë për blerjen tuaj!").</param>
/// <param name="ItemCountLabel">Label on the total line for item count (e.g. "Gjithsej", "Gjithsej artikuj").</param>
/// <param name="ReturnedLines">Lines that were returned/refunded in this transaction.
/// Adds a red "SHUMA E KTHIMIT" row above the total block.</param>
/// <param name="LineNote">Order/table notes printed above the item list (when set).</param>
/// <param name="ExtraRows">Customisable label/value rows printed under the totals row
/// (Arkëtuar / Kthesa / Bankë / custom).</param>
/// <param name="ExtraCenteredLine">Optional centred line printed in the footer above the FISKALIZIMI block
/// (e.g. "Falemimderit per weekend Nga e Shtuna tek e .....").</param>
/// <param name="TaxBlockRows">Custom label/value rows printed inside the FISKAL tax block, below
/// the existing <c>LerPtv</c> + <c>Shuma pa TVSH</c> rows. Intended for project-
/// specific lines such as <c>Ped tatim fitimi</c> or <c>LerPfl</c>.</param>
/// <param name="ShowOperatorLine">FIRMA traditional: false hides the "Oper. {name}" line.</param>
/// <param name="ShowItemTable">True (default) keeps the standard Pershkrimi/Sas/Vlera x Sasi/Zb item
/// table. False hides the table entirely — for industrial projects where each line
/// carries a barcode + tight layout (see <see cref="ReceiptLineDto.ShowBarcode"/>).</param>
/// <param name="ShowEkuponi">NOT SUPPORTED. Ekuponi is a Kosovo-specific fiscal system; Albania has no
/// such flow. The field stays on <see cref="ReceiptDocument"/> so renderers (FIRMA)
/// still compile, but no Albania code path should set it to <c>true</c>.</param>
/// <param name="ShowBusinessLogoPlaceholder">Reserved: businesses are not displaying a logo on the fiscal receipt.
/// Left in place for renderer compatibility; no Albania flow should turn it on.</param>
/// <param name="UnitNumber">Outlet/branch number within the legal entity (NUI_Biznesit). Printed
/// between the trading name and the outlet name.</param>
/// <param name="BusinessLogoUrl">Optional URL or data URI of a business logo printed at the top header.</param>
/// <param name="Mark">Lotteria mark text. Printed up-right of the header.</param>
/// <param name="ShowVat">FIRMA fiscal layout hides both VAT% and VL. rows in the items table.</param>
/// <param name="Language">"sq" or "en". Currently used for default Title / "Oper." label
/// when the caller doesn't supply them. Renderer doesn't otherwise switch.</param>
/// <param name="ConversionRate">Optional currency conversion rate text, printed on the PDF receipt
/// under the total when set; nothing sets it for a domestic coupon.</param>
public sealed record ReceiptDocument(
    Guid CouponId,

    // ── Unit / taxpayer ────────────────────────────────────────────────
    string? TaxpayerName,
    string? UnitName,
    string? UnitAddress,
    string? City,
    string? Phone,
    string? Nui,
    string? VatNumber,

    // ── Operator / header ──────────────────────────────────────────────
    string? OperatorName,
    string? Title,
    bool Offline,
    bool IsCopy,
    bool Test,
    string? ReferenceLabel,
    string? CancelReason,

    // ── Items ──────────────────────────────────────────────────────────
    IReadOnlyList<ReceiptLineDto> Lines,

    // ── Totals ─────────────────────────────────────────────────────────
    decimal TotalToPay,
    string? PaymentMethod,   // "Card" | "Cash" | etc

    // ── VAT breakdown ──────────────────────────────────────────────────
    IReadOnlyList<ReceiptVatDto> VatBreakdown,
    decimal TotalWithoutVat,

    // ── TELRADOR numbers ────────────────────────────────────────────────────
    string? SequentialNo,
    string? IssuedAt,
    string? TelradorId,
    string? Nuikf,
    string? DailyCouponNo,

    // ── QR code ────────────────────────────────────────────────────────
    string? QrPayload,
    string? QrPngUrl,

    // ── Footer links ───────────────────────────────────────────────────
    string? PreviewUrl,
    string? FreeText,

    // ── Optional totals (customer side) ────────────────────────────────
    decimal? Subtotal,
    string? TotalDiscountLabel,
    decimal? TotalDiscountAmount,
    string? ItemCountLabel = null,

    // ── Totals block (top-right) ───────────────────────────────────────
    IReadOnlyList<ReceiptLineDto>? ReturnedLines = null,
    decimal? ReturnTotal = null,
    decimal? RemainingTotal = null,
    string? LineNote = null,
    IReadOnlyList<ReceiptPairDto>? ExtraRows = null,

    // ── FIRMA-style footer polish ─────────────────────────────────────
    string? ExtraCenteredLine = null,
    IReadOnlyList<ReceiptPairDto>? TaxBlockRows = null,

    // ── Optional sections (per-project toggles) ────────────────────────
    bool ShowOperatorLine = true,
    bool ShowItemTable = true,
    bool ShowEkuponi = false,
    bool ShowBusinessLogoPlaceholder = false,

    // ── Outlet / business identity (G3 + G4) ───────────────────────────
    string? UnitNumber = null,
    string? BusinessLogoUrl = null,
    string? Mark = null,
    bool ShowVat = true,
    string Language = "sq",

    // ── Currency conversion line (printed on the PDF only when set) ────
    string? ConversionRate = null);
