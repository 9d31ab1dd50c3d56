/*
 * Two anonymous GET routes look a coupon up by the key in the URL through GetByPublicKeyAsync.
 * They render it either as an HTML receipt page or as a PDF file, both built from the same
 * document, QR image and logo assets. An unknown key gives 404 with a plain-text message.
 */
using TelvoBex.Application.Setup;
using TelvoBex.Application.Receipts;
using TelvoBex.Infrastructure.Printing;

namespace TelvoBex.Endpoints.Coupons;

/// <summary>
/// Faqja publike e kuponit (vetem-lexim), e hapshme ne URL pa auth —
/// hapet nga QR-ja/linku ne klient ose email.
/// </summary>
public static class PublicCouponEndpoints
{
    public static WebApplication MapPublicCouponEndpoints(this WebApplication app)
    {
        app.MapGet("/coupon/{key}", async (
                string key,
                IReceiptService receipts,
                IWebHostEnvironment env,
                IBusinessLogoStore businessLogos,
                CancellationToken ct) =>
            {
                var doc = await receipts.GetByPublicKeyAsync(key, ct);
                if (doc is null) return Results.NotFound("Kuponi nuk u gjet.");
                string? qrB64 = null;
                if (!string.IsNullOrWhiteSpace(doc.QrPayload))
                    qrB64 = Convert.ToBase64String(QrPng.FromPayload(doc.QrPayload, 6));
                var logos = await ReceiptLogoAssets.LoadForEmailAsync(env, businessLogos, ct);
                // The PDF link on the page is built from doc.Nuikf, escaped for a path segment,
                // rather than from the requested key. It resolves only if GetByPublicKeyAsync also
                // accepts that Nuikf as a key.
                var html = ReceiptHtml.Render(doc, qrBase64: qrB64,
                    fiscalLogoBase64: logos.FiscalBase64,
                    fiscalLogoMime: logos.FiscalMime,
                    pdfPath: "/coupon/" + Uri.EscapeDataString(doc.Nuikf) + "/pdf",
                    businessLogoBase64: logos.BusinessBase64,
                    businessLogoMime: "image/png");
                return Results.Content(html, "text/html; charset=utf-8");
            })
            .WithName("PublicCoupon")
            .WithTags("PublicCoupon")
            .AllowAnonymous();

        // Shkarkimi i kuponit si PDF.
        app.MapGet("/coupon/{key}/pdf", async (
                string key,
                IReceiptService receipts,
                IWebHostEnvironment env,
                IBusinessLogoStore businessLogos,
                CancellationToken ct) =>
            {
                var doc = await receipts.GetByPublicKeyAsync(key, ct);
                if (doc is null) return Results.NotFound("Kuponi nuk u gjet.");
                // The PDF renderer takes the QR as raw PNG bytes rather than base64, at the same
                // scale as the HTML page. A blank payload leaves it null.
                byte[]? qr = null;
                if (!string.IsNullOrWhiteSpace(doc.QrPayload))
                    qr = QrPng.FromPayload(doc.QrPayload, 6);
                var logos = await ReceiptLogoAssets.LoadForEmailAsync(env, businessLogos, ct);
                // Both logos are passed as raw bytes here, whereas the HTML page uses their base64
                // forms.
                var pdf = CouponPdf.Render(doc, qr, logos.FiscalBytes, logos.BusinessBytes, null);
                // The download name embeds the Nuikf, so a Nuikf of X yields e-kupon-X.pdf.
                var fileName = $"e-kupon-{doc.Nuikf}.pdf";
                return Results.File(pdf, "application/pdf", fileName);
            })
            .WithName("PublicCouponPdf")
            .WithTags("PublicCoupon")
            .AllowAnonymous();

        return app;
    }
}
