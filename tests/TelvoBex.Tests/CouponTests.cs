/*
 * Runs the real program against the ATK StandIn to check the onboarding gate and each fiscal
 * coupon operation: quotes and sales, cancels and returns, paper tax-block entries, browsing and
 * the public coupon page, printing to a device file, and email delivery. Most tests use
 * Flows.FiscalHost and Flows.AdminAsync to get an onboarded till with an admin session. They sell
 * through SellAsync or the Basket helper, then compare route answers with what the ATK store kept
 * or what the printer file or mail drop received. The two email tests use LocalSmtp, and the
 * second starts it only after the program has queued the message.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using AtkStub;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Application.Integrity;
using static TelvoBex.Tests.Flows;

namespace TelvoBex.Tests;

/// <summary>ATK onboarding and fiscal coupons, through the real program and the ATK stand-in.</summary>
public sealed class CouponTests
{
    /// <summary>Coffee at 8% with a 10% line discount, water at 18%, and 0.16 € off the total.</summary>
    private static object Basket(params object[] payments) => new
    {
        lines = new object[]
        {
            new { name = "Kafe", unitPriceMinor = 8000L, quantity = 3f, vatLetter = "D", discountPercent = 10m },
            new { name = "Ujë", unitPriceMinor = 5000L, quantity = 2f, vatLetter = "E" },
        },
        totalDiscountAmountMinor = 16L,
        payments,
    };

    [Fact]
    public async Task Onboarding_without_a_product_key_stops_at_the_check()
    {
        await using var atk = await StandIn.AtkAsync();
        await using var cloud = await StandIn.CloudAsync();
        // The cloud is enabled, but no key has been redeemed, so the status route and both
        // onboarding steps must refuse.
        using var host = new AgentHost(new Dictionary<string, string?>
        {
            ["Atk:BaseUrl"] = atk.BaseUrl, ["Cloud:Enabled"] = "true", ["Cloud:BaseUrl"] = cloud.BaseUrl,
        });
        var client = host.CreateClient();

        var status = await JsonAsync(await client.GetAsync("/api/onboarding/status"), HttpStatusCode.OK);
        Assert.True(status.GetProperty("productKeyRequired").GetBoolean());
        Assert.False(status.GetProperty("isOnboarded").GetBoolean());
        var verify = await JsonAsync(await client.PostAsJsonAsync("/api/onboarding/verify",
            new { nui = 810000001UL, fiscalizationNo = "FN-810000001", branchId = 1UL, posId = 1UL, applicationId = 7UL }), HttpStatusCode.Forbidden);
        Assert.Equal("product_key_required", verify.GetProperty("code").GetString());
        var complete = await JsonAsync(await client.PostAsJsonAsync("/api/onboarding/complete", new
        {
            nui = 810000001UL, fiscalizationNo = "FN-810000001", branchId = 1UL, posId = 1UL, applicationId = 7UL,
            businessName = "Dyqani Test Sh.p.k.", verificationCode = "123456",
        }), HttpStatusCode.Forbidden);
        Assert.Equal("product_key_required", complete.GetProperty("code").GetString());
        // The cloud stand-in knows no key, so a token is refused and nothing is staged.
        await JsonAsync(await client.PostAsJsonAsync("/api/onboarding/from-token", new { token = "ABCD-1234-EFGH", label = "Arka 1" }), HttpStatusCode.BadRequest);
        // ATK issued nothing, so none of the refused calls reached it.
        Assert.Empty(atk.Get<AtkStore>().Issued);
    }

    [Fact]
    public async Task Sale_with_a_quote_first_reaches_atk_and_short_payments_are_refused()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        // VatPayer makes the till a VAT payer, which decides the default letter checked below.
        var client = await Flows.AdminAsync(host, extra: Flows.VatPayer);

        // Going by the arithmetic next to the total, a unitPriceMinor of 8000 counts as 0.80 €
        // while totals come back in cents. Coffee is 3 × 0.80 = 2.40 less 10 % (0.24), water is 2
        // × 0.50 = 1.00, and 0.16 comes off the whole, giving 3.00, or 300.
        var quote = await JsonAsync(await client.PostAsJsonAsync("/api/coupons/quote", Basket()), HttpStatusCode.OK);
        var total = quote.GetProperty("totalMinor").GetInt64();
        Assert.Equal(300L, total); // 2.40 − 0.24 + 1.00 − 0.16
        // The D and E lines form two tax groups.
        Assert.Equal(2, quote.GetProperty("taxGroups").GetArrayLength());
        // A free-text line with no letter takes E for a VAT payer.
        var noLetter = await JsonAsync(await client.PostAsJsonAsync("/api/coupons/quote", new { lines = new[] { new { name = "Laps", unitPriceMinor = 5000L, quantity = 1f } } }), HttpStatusCode.OK);
        Assert.Equal("E", noLetter.GetProperty("taxGroups")[0].GetProperty("vatLetter").GetString());

        // A payment of 100 against a total of 300 is refused, and the error message names the
        // total.
        var shortPaid = await JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale",
            Basket(new { method = "Cash", amountMinor = 100L })), HttpStatusCode.BadRequest);
        Assert.Contains("must equal coupon total (300)", shortPaid.GetProperty("error").GetString());

        // 200 in cash plus the remaining 100 by card makes up the total, so the sale goes through
        // with two payment rows.
        var coupon = await JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale",
            Basket(new { method = "Cash", amountMinor = 200L }, new { method = "CreditCard", amountMinor = total - 200 })), HttpStatusCode.Created);
        Assert.Equal(total, coupon.GetProperty("totalMinor").GetInt64());
        Assert.Equal(quote.GetProperty("totalTaxMinor").GetInt64(), coupon.GetProperty("totalTaxMinor").GetInt64());
        Assert.Equal(2, coupon.GetProperty("payments").GetArrayLength());
        // Sent means the coupon reached ATK within the sale call, which the store check below
        // confirms.
        Assert.Equal("Sent", coupon.GetProperty("transmitStatus").GetString());
        var kept = Assert.Single(atk.Get<AtkStore>().Coupons);
        Assert.Equal(total, kept.Total);
        // The agent's coupon number is the ATK coupon id as text.
        Assert.Equal(coupon.GetProperty("couponNumber").GetString(), kept.CouponId.ToString());

        // A coffee returned: its refund row takes back the 10 % discount (+0.08 against -0.80).
        var back = await JsonAsync(await client.PostAsJsonAsync("/api/coupons/return", new
        {
            couponId = coupon.GetProperty("id"), lines = new[] { new { lineNo = 1, quantity = 1f } },
        }), HttpStatusCode.Created);
        // The refund receipt shows the discount per returned line. One coffee at 0.80 with 10 %
        // off carries 0.08.
        var refund = await JsonAsync(await client.GetAsync($"/api/coupons/{back.GetProperty("id")}/receipt"), HttpStatusCode.OK);
        Assert.Equal(0.08m, refund.GetProperty("returnedLines")[0].GetProperty("discountAmount").GetDecimal());
    }

    [Fact]
    public async Task Cancel_a_coupon_and_return_part_of_another()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        var first = await SellAsync(client);
        var second = await SellAsync(client);

        // A blank reason is refused, and the error names the field.
        var noReason = await JsonAsync(await client.PostAsJsonAsync("/api/coupons/cancel", new { reason = " ", couponId = first.GetProperty("id") }), HttpStatusCode.BadRequest);
        Assert.Contains("Reason", noReason.GetProperty("error").GetString());
        // A cancel is a new coupon that refers to the original by number and repeats its full
        // total.
        var cancel = await JsonAsync(await client.PostAsJsonAsync("/api/coupons/cancel", new { reason = "Gabim në arkë", couponId = first.GetProperty("id") }), HttpStatusCode.Created);
        Assert.Equal("Cancel", cancel.GetProperty("type").GetString());
        Assert.Equal(first.GetProperty("couponNumber").GetString(), cancel.GetProperty("referenceCouponNumber").GetString());
        Assert.Equal(first.GetProperty("totalMinor").GetInt64(), cancel.GetProperty("totalMinor").GetInt64());
        // A second cancel of the same coupon is a conflict.
        await JsonAsync(await client.PostAsJsonAsync("/api/coupons/cancel", new { reason = "Përsëri", couponId = first.GetProperty("id") }), HttpStatusCode.Conflict);

        // Return the milk and one of the two loaves (line 1: 2 × 0.50 €), listed out of line order,
        // then try to return two more loaves.
        var returned = await JsonAsync(await client.PostAsJsonAsync("/api/coupons/return", new
        {
            couponId = second.GetProperty("id"), lines = new[] { new { lineNo = 2, quantity = 1f }, new { lineNo = 1, quantity = 1f } },
        }), HttpStatusCode.Created);
        Assert.Equal("Return", returned.GetProperty("type").GetString());
        // 170 is one loaf's 50 plus the milk line. Listing the lines out of order makes no
        // difference.
        Assert.Equal(170L, returned.GetProperty("totalMinor").GetInt64());
        // After the sale, cancel and return coupons are added, the audit chain over coupons still
        // verifies.
        using (var scope = host.Services.CreateScope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<IAuditChainService>().VerifyCouponsAsync()).Ok);
        var tooMany = await JsonAsync(await client.PostAsJsonAsync("/api/coupons/return", new
        {
            couponId = second.GetProperty("id"), lines = new[] { new { lineNo = 1, quantity = 2f } },
        }), HttpStatusCode.BadRequest);
        Assert.Contains("exceeds remaining", tooMany.GetProperty("error").GetString());

        // Four coupons reached ATK: the two sales, the cancel and the first return. The refused
        // requests added none.
        Assert.Equal([1, 1, 2, 3], atk.Get<AtkStore>().Coupons.Select(c => c.Type).Order());
    }

    [Fact]
    public async Task Paper_tax_block_coupons_are_recorded_once()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        // Two loaves at 0.50 plus one sugar at 0.90 make 1.90, which is the 190 asserted below.
        object Block(string code, string when) => new
        {
            taxBlockCode = code, taxBlockCouponNo = 17, issuedAtLocal = when,
            lines = new object[]
            {
                new { name = "Bukë", unitPriceMinor = 5000L, quantity = 2f, vatLetter = "C" },
                new { name = "Sheqer", unitPriceMinor = 9000L, quantity = 1f, vatLetter = "C" },
            },
        };

        // A code with a space and only two digits, together with a date that has no time, is
        // refused.
        await JsonAsync(await client.PostAsJsonAsync("/api/coupons/tax-block", Block("AB 12", "2026-12-01")), HttpStatusCode.BadRequest);
        var recorded = await JsonAsync(await client.PostAsJsonAsync("/api/coupons/tax-block", Block("ab-1234", "2026-12-01T09:15")), HttpStatusCode.Created);
        Assert.True(recorded.GetProperty("isTaxBlock").GetBoolean());
        // The lower-case code comes back upper-case.
        Assert.Equal("AB-1234", recorded.GetProperty("taxBlockCode").GetString());
        Assert.Equal(190L, recorded.GetProperty("totalMinor").GetInt64());
        // A second entry with the same code and coupon number is a conflict, even though its time
        // differs.
        await JsonAsync(await client.PostAsJsonAsync("/api/coupons/tax-block", Block("AB-1234", "2026-12-01")), HttpStatusCode.Conflict);

        var list = await JsonAsync(await client.GetAsync("/api/coupons/tax-block"), HttpStatusCode.OK);
        Assert.Contains("AB-1234", list.ToString());
    }

    [Fact]
    public async Task Browse_coupons_receipt_qr_preview_and_the_public_page()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        var sold = await SellAsync(client);
        await SellAsync(client);
        var id = sold.GetProperty("id").GetString();

        // Both sales show up in the recent list.
        var recent = await JsonAsync(await client.GetAsync("/api/coupons/recent"), HttpStatusCode.OK);
        Assert.Equal(2, recent.GetArrayLength());
        var one = await JsonAsync(await client.GetAsync($"/api/coupons/{id}"), HttpStatusCode.OK);
        Assert.Equal(2, one.GetProperty("lines").GetArrayLength());
        var receipt = await JsonAsync(await client.GetAsync($"/api/coupons/{id}/receipt?copy=true"), HttpStatusCode.OK);
        Assert.Contains("Qumësht", receipt.ToString());
        // The QR image is fetched as raw bytes so its file signature can be compared.
        var qr = await client.GetByteArrayAsync($"/api/coupons/{id}/qr.png");
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, qr[..4]);
        var preview = await client.GetStringAsync($"/api/coupons/{id}/preview");
        Assert.Contains("BUK", preview); // item names print upper-case
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/coupons/{Guid.NewGuid()}")).StatusCode);

        // This client has no session, so the public page and the PDF are reached through the nuikf
        // alone.
        var anonymous = host.CreateClient();
        var nuikf = sold.GetProperty("nuikf").GetString()!;
        var page = await anonymous.GetAsync($"/coupon/{nuikf}");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("QUM", await page.Content.ReadAsStringAsync());
        var pdf = await anonymous.GetByteArrayAsync($"/coupon/{nuikf}/pdf");
        // The PDF is checked by its %PDF header.
        Assert.Equal("%PDF"u8.ToArray(), pdf[..4]);
        // An unknown nuikf gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("/coupon/NUK-EKZISTON")).StatusCode);
    }

    [Fact]
    public async Task Print_a_coupon_to_the_receipt_printer_device()
    {
        await using var atk = await StandIn.AtkAsync();
        var device = Path.GetTempFileName();
        // An empty CUPS queue and a device path pointing at a temp file make the print land in
        // that file, where the test reads it back.
        using var host = Flows.FiscalHost(atk, new Dictionary<string, string?> { ["Printer:CupsQueue"] = "", ["Printer:DevicePath"] = device });
        var client = await Flows.AdminAsync(host);
        var id = (await SellAsync(client)).GetProperty("id").GetString();

        var printed = await JsonAsync(await client.PostAsync($"/api/coupons/{id}/print", null), HttpStatusCode.OK);
        Assert.True(printed.GetProperty("ok").GetBoolean());
        var bytes = await File.ReadAllBytesAsync(device);
        File.Delete(device);
        Assert.Equal(new byte[] { 0x1B, 0x40 }, bytes[..2]); // ESC @ initialises the printer
        Assert.Contains("QUM", Encoding.Latin1.GetString(bytes)); // lines print upper-case
        // Printing an unknown coupon id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/api/coupons/{Guid.NewGuid()}/print", null)).StatusCode);
    }

    [Fact]
    public async Task Email_a_coupon_as_pdf_through_local_smtp()
    {
        using var smtp = await LocalSmtp.StartAsync();
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        var sold = await SellAsync(client);
        var id = sold.GetProperty("id").GetString();
        await JsonAsync(await client.PutAsJsonAsync("/api/email/settings", smtp.EmailSettings()), HttpStatusCode.OK);

        // A recipient that is not an address is refused.
        await JsonAsync(await client.PostAsJsonAsync($"/api/coupons/{id}/email", new { to = "jo-adrese" }), HttpStatusCode.BadRequest);
        var sent = await JsonAsync(await client.PostAsJsonAsync($"/api/coupons/{id}/email", new { to = "bleresi@shembull.test" }), HttpStatusCode.OK);
        // With SMTP reachable the mail goes out at once, so queued is false. The body is attached
        // to the assertion to show on failure.
        Assert.False(sent.GetProperty("queued").GetBoolean(), sent.ToString());

        var mail = smtp.MessageFiles().Single();
        var message = await MimeKit.MimeMessage.LoadAsync(mail);
        var attachment = Assert.Single(message.Attachments.OfType<MimeKit.MimePart>());
        using var pdf = new MemoryStream();
        await attachment.Content.DecodeToAsync(pdf);
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf.ToArray());
        Assert.Contains(sold.GetProperty("nuikf").GetString()!, document.GetPage(1).Text);
        // The fiscal mark is matched against the page text with its spaces stripped.
        Assert.Contains("RKSMF", document.GetPage(1).Text.Replace(" ", "")); // the fiscal mark
        Assert.Equal("bleresi@shembull.test", message.To.Mailboxes.Single().Address);
    }

    [Fact]
    public async Task A_coupon_mailed_while_smtp_is_down_is_sent_by_the_program_once_it_is_up()
    {
        // FreePort returns a port with no listener yet, so the first send fails and the mail is
        // queued.
        var port = FreePort();
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        var sold = await SellAsync(client);
        await JsonAsync(await client.PutAsJsonAsync("/api/email/settings", LocalSmtp.EmailSettings("127.0.0.1", port)), HttpStatusCode.OK);

        var queued = await JsonAsync(await client.PostAsJsonAsync($"/api/coupons/{sold.GetProperty("id").GetString()}/email",
            new { to = "bleresi@shembull.test" }), HttpStatusCode.OK);
        Assert.True(queued.GetProperty("queued").GetBoolean(), queued.ToString());

        // Nothing calls the route again: the background outbox pass (every 60 s) sends the queued row.
        using var smtp = await LocalSmtp.StartAsync(port);
        // Waits up to 180 s, enough for three outbox passes at 60 s, and stops as soon as a
        // message file appears.
        for (var i = 0; i < 180 && smtp.MessageFiles().Count == 0; i++)
            await Task.Delay(1000);
        var message = await MimeKit.MimeMessage.LoadAsync(Assert.Single(smtp.MessageFiles()));
        Assert.Equal("bleresi@shembull.test", message.To.Mailboxes.Single().Address);
        var attachment = Assert.Single(message.Attachments.OfType<MimeKit.MimePart>());
        // The queued send still carries the coupon as a PDF attachment.
        Assert.Equal("application/pdf", attachment.ContentType.MimeType);
    }
}
