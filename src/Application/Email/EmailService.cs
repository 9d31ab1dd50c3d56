/*
 * Sends fiscal e-coupons as PDF e-mail attachments over SMTP, using a single settings row that is
 * read as the first EmailSettings by Id. A coupon send checks the settings and that the coupon
 * exists, then calls DeliverAsync, which renders the PDF, builds plain-text and HTML bodies, and
 * passes the message to SendAsync to connect, authenticate and send. If a coupon send fails
 * transiently, the coupon is stored in an outbox, and FlushPendingAsync later retries rows that
 * are due, with exponential backoff. A static semaphore makes coupon sends and flushes in the
 * process run one at a time. Test mails and arbitrary PDF documents reuse the same SMTP settings
 * but bypass the semaphore and the outbox.
 */
using System.Net;
using System.Globalization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using TelvoBex.Application.Receipts;
using TelvoBex.Application.Setup;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Infrastructure.Printing;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Email;

public sealed class EmailService : IEmailService
{
    public EmailService(
        TelradorDbContext db,
        IReceiptService receipts,
        IWebHostEnvironment env,
        ITelradorClock clock,
        IDataAtRestProtector secrets,
        IBusinessLogoStore businessLogos,
        ILogger<EmailService> logger)
    {
        _db = db;
        _receipts = receipts;
        _env = env;
        _clock = clock;
        _secrets = secrets;
        _businessLogos = businessLogos;
        _logger = logger;
    }

    public async Task<EmailSettingsDto> GetSettingsAsync(CancellationToken ct = default)
    {
        // Reads without tracking because nothing is saved here. With no row yet, the defaults from
        // Empty are returned instead of null.
        var row = await LoadSettingsAsync(tracking: false, ct);
        return row is null ? Empty() : ToDto(row);
    }

    public async Task<EmailSettingsDto> UpsertSettingsAsync(UpsertEmailSettingsRequest request, CancellationToken ct = default)
    {
        // The row comes back tracked, so the changes made by Apply are written by the
        // SaveChangesAsync below. GetOrCreateAsync may already have saved once to insert a row or
        // to protect a plain password.
        var row = await GetOrCreateAsync(ct);
        Apply(row, request);
        row.UpdatedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        return ToDto(row);
    }

    public async Task<SendCouponEmailResult> SendCouponAsync(Guid couponId, SendCouponEmailRequest request, CancellationToken ct = default)
    {
        // Only checks for an '@'. A malformed address gets past this point and is rejected later
        // by MailboxAddress.Parse inside DeliverAsync.
        var to = NormalizeTo(request.To);
        if (to is null)
        {
            throw new ArgumentException("A valid recipient email is required.");
        }

        // Runs before the coupon lookup and outside the try, so an unconfigured or disabled sender
        // throws InvalidOperationException straight to the caller and nothing is queued.
        var settings = await LoadSettingsAsync(tracking: false, ct);
        RequireConfigured(settings);

        // Confirms the coupon exists before the semaphore is taken. A missing coupon fails fast
        // with KeyNotFoundException and never reaches the outbox.
        var probe = await _receipts.GetAsync(couponId, isCopy: false, ct);
        if (probe is null)
        {
            throw new KeyNotFoundException("Coupon not found.");
        }

        // The wait is outside the try, so cancelling it throws without calling Release on a
        // semaphore that was never acquired.
        await Mutex.WaitAsync(ct);
        try
        {
            // The caller's Copy flag is honoured here only. Outbox retries in FlushPendingAsync
            // always send the non-copy version.
            await DeliverAsync(couponId, to, request.Copy, ct);
            // Dërgimi sapo u bë mund ta ketë një rresht të gjallë në outbox: pa e shënuar
            // si të dërguar, outboxi do ta dërgonte të njëjtin e-mail dy herë.
            await MarkQueuedSentAsync(couponId, to, ct);
            return new SendCouponEmailResult(true, $"e-kuponi u dërgua te {to}.", false);
        }
        catch (Exception ex) when (IsTransient(ex))
        {
            // E rrjedhshme (pa lidhje, DNS, po rristartohet SMTP): ruaje e-kuponin
            // në outbox dhe dërgoje vetë kur të kthehet rrjeti.
            await EnqueueAsync(couponId, to, Truncate(ex.Message, 500), ct);
            // The transient catch runs first, so a 4xx SmtpCommandException is queued, and only
            // 5xx command errors and authentication failures reach the next catch. Any other
            // non-transient error, such as an address parse failure, passes both catches and
            // propagates unchanged.
            _logger.LogWarning(
                ex,
                "e-kupon for {CouponId} queued for {To}; will retry when the network is back.",
                couponId,
                to);
            // Success is reported as true with the queued flag set, so the caller treats the
            // coupon as handled even though it has not been delivered yet.
            return new SendCouponEmailResult(
                true,
                $"S’ka rrjet. e-kuponi ruhet dhe dërgohet te {to} kur kthehet lidhja.",
                true);
        }
        catch (Exception ex) when (ex is SmtpCommandException or AuthenticationException)
        {
            // Merr fjalën e gabimit të SMTP: "Sender rejected by the relay" është më
            // konkret se ajo që duam ta dimë kur email-i s’shkon.
            throw new InvalidOperationException(ex.Message, ex);
        }
        finally
        {
            // Released on every path, including rethrows, so one failed send cannot block later
            // sends or flushes.
            Mutex.Release();
        }
    }

    public async Task FlushPendingAsync(CancellationToken ct = default)
    {
        await Mutex.WaitAsync(ct);
        try
        {
            EmailSettings? settings;
            try
            {
                // RequireConfigured throws InvalidOperationException when e-mail is disabled or
                // incomplete. The catch turns that into a silent no-op, so a flush on an
                // unconfigured till leaves the outbox untouched.
                settings = await LoadSettingsAsync(tracking: false, ct);
                RequireConfigured(settings);
            }
            catch (InvalidOperationException)
            {
                return; // SMTP s’është konfiguruar
            }

            // Sending is included so that rows left in that state by an interrupted flush are
            // picked up again instead of staying stuck.
            var pending = await _db.EmailOutboxItems
                .Where(x => x.Status == TransmitStatus.Pending
                            || x.Status == TransmitStatus.Failed
                            || x.Status == TransmitStatus.Sending)
                .ToListAsync(ct);
            var now = _clock.UtcNow;
            // Due filtering and ordering happen in memory against the injected clock, so rows go
            // out oldest first and rows with no NextAttemptAt are due at once.
            var due = pending
                .Where(x => x.NextAttemptAt is null || x.NextAttemptAt <= now)
                .OrderBy(x => x.CreatedAt)
                .ToList();
            foreach (var row in due)
            {
                // The status and the attempt count are saved before delivery, so a crash during
                // the send still counts the attempt and leaves the row as Sending for the next
                // flush.
                row.Status = TransmitStatus.Sending;
                row.Attempts++;
                await _db.SaveChangesAsync(ct);
                try
                {
                    await DeliverAsync(row.CouponId, row.To, asCopy: false, ct);
                    row.Status = TransmitStatus.Sent;
                    row.ProcessedAt = _clock.UtcNow;
                    row.LastError = null;
                    row.NextAttemptAt = null;
                    await _db.SaveChangesAsync(ct);
                    _logger.LogInformation("Queued e-kupon sent to {To} (coupon {CouponId}).", row.To, row.CouponId);
                }
                catch (Exception ex) when (IsTransient(ex))
                {
                    // pritje eksponenciale, maks 5 minuta
                    var wait = TimeSpan.FromSeconds(Math.Min(300, 10 * Math.Pow(2, Math.Min(row.Attempts, 6))));
                    // Backoff uses the already incremented Attempts: 1 gives 10·2 = 20s, 2 gives
                    // 40s, 3 gives 80s, 4 gives 160s, and 5 gives 320s capped to 300s. The
                    // exponent stops at 6, and the wait never exceeds 300s. The number of attempts
                    // itself is not capped.
                    row.Status = TransmitStatus.Failed;
                    row.LastError = Truncate(ex.Message, 500);
                    row.NextAttemptAt = _clock.UtcNow.Add(wait);
                    await _db.SaveChangesAsync(ct);
                }
                catch (Exception ex)
                {
                    // Any non-transient error, such as a deleted coupon (KeyNotFoundException), a
                    // 5xx reply, an authentication failure or an unparsable address, marks the row
                    // Dead, and it is never retried.
                    row.Status = TransmitStatus.Dead;
                    row.LastError = Truncate(ex.Message, 500);
                    row.ProcessedAt = _clock.UtcNow;
                    await _db.SaveChangesAsync(ct);
                    _logger.LogError(ex, "Queued e-kupon to {To} failed permanently.", row.To);
                }
            }
        }
        finally
        {
            Mutex.Release();
        }
    }

    private async Task DeliverAsync(Guid couponId, string to, bool asCopy, CancellationToken ct)
    {
        // Settings are reloaded for every delivery, so queued retries use whatever SMTP
        // configuration is current at flush time, not the one from when they were queued.
        var ready = RequireConfigured(await LoadSettingsAsync(tracking: false, ct));
        var settings = ready.Settings;
        var smtpHost = ready.Host;
        var smtpFrom = ready.FromAddress;

        // Throws KeyNotFoundException if the coupon disappeared after being queued.
        // FlushPendingAsync treats that as permanent.
        var doc = await _receipts.GetAsync(couponId, asCopy, ct) ?? throw new KeyNotFoundException("Coupon not found.");
        byte[]? qrBytes = null;
        // The QR image is produced only when the document has a payload. Otherwise the PDF is
        // rendered with null QR bytes.
        if (!string.IsNullOrWhiteSpace(doc.QrPayload))
        {
            qrBytes = QrPng.FromPayload(doc.QrPayload, 6);
        }

        var logos = await ReceiptLogoAssets.LoadForEmailAsync(_env, _businessLogos, ct);
        var pdf = CouponPdf.Render(
            doc,
            qrBytes,
            logos.FiscalBytes,
            logos.BusinessBytes,
            settings.CouponFooterText);
        var strings = ReceiptStrings.For(doc.Language);
        // Falls back to the unit name when the taxpayer name is blank, and the same name heads
        // both message bodies.
        var shopName = string.IsNullOrWhiteSpace(doc.TaxpayerName) ? doc.UnitName : doc.TaxpayerName.Trim();
        var purchase = PurchaseSummary(doc);
        // The total is formatted with the invariant culture to two decimals before grouping, so
        // 1234.5 becomes "1234.50" whatever the server's culture is.
        var total = NumberGrouping.Group(doc.TotalToPay.ToString("0.00", CultureInfo.InvariantCulture));
        var text = $"{shopName}\n\n{purchase}\n{strings.EmailTotal}: {total}€\n\n{strings.EmailAttached}";
        // Each value taken from the coupon or the strings table is HTML-encoded before insertion,
        // apart from strings.Code in the lang attribute.
        var html =
            $"<!DOCTYPE html><html lang=\"{strings.Code}\"><body style=\"margin:0;padding:16px;font-family:Arial,Helvetica,sans-serif;font-size:14px;line-height:1.45;color:#111\">"
            + $"<p style=\"margin:0 0 8px\"><b>{WebUtility.HtmlEncode(shopName)}</b></p>"
            + $"<p style=\"margin:0 0 8px\">{WebUtility.HtmlEncode(purchase)}</p>"
            + $"<p style=\"margin:0 0 8px\">{WebUtility.HtmlEncode(strings.EmailTotal)}: {WebUtility.HtmlEncode(total)}€</p>"
            + $"<p style=\"margin:0;color:#444\">{WebUtility.HtmlEncode(strings.EmailAttached)}</p>"
            + "</body></html>";

        var builder = new BodyBuilder { TextBody = text, HtmlBody = html };
        builder.Attachments.Add($"e-kupon-{doc.Nuikf}.pdf", pdf, ContentType.Parse("application/pdf"));

        var message = new MimeMessage();
        // With no configured From name, the taxpayer name is used as the display name, even when
        // that is blank.
        message.From.Add(new MailboxAddress(
            string.IsNullOrWhiteSpace(settings.SmtpFromName) ? doc.TaxpayerName : settings.SmtpFromName,
            smtpFrom));
        // Parse throws on an invalid address. That exception is not transient, so a direct send
        // propagates it and a queued send becomes Dead.
        message.To.Add(MailboxAddress.Parse(to));
        message.Subject = $"{strings.EmailSubject} {doc.Nuikf}";
        message.Body = builder.ToMessageBody();

        await SendAsync(settings, smtpHost, message, ct);
    }

    /// <summary>
    /// E-mail me PDF bashkangjitur. Përdor të njëjtin dërgues SMTP si e-kuponët.
    /// </summary>
    public async Task SendDocumentAsync(
        IReadOnlyList<string> to,
        string subject,
        string text,
        string fileName,
        byte[] pdf,
        CancellationToken ct = default)
    {
        // Unlike coupon sends, this path takes no semaphore and uses no outbox, so any SMTP or
        // configuration failure goes straight to the caller.
        var settings = await LoadSettingsAsync(tracking: false, ct);
        var ready = RequireConfigured(settings);
        // The display name comes from the first business by Id, with "OptiFisk" used when there is
        // no business row and no configured From name.
        var shopName = await _db.Businesses.AsNoTracking()
            .OrderBy(x => x.Id)
            .Select(x => x.Name)
            .FirstOrDefaultAsync(ct);

        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(
            string.IsNullOrWhiteSpace(ready.Settings.SmtpFromName) ? (shopName ?? "OptiFisk") : ready.Settings.SmtpFromName,
            ready.FromAddress));
        foreach (var address in to)
        {
            // Each recipient is parsed strictly, so one invalid address throws before anything is
            // sent.
            message.To.Add(MailboxAddress.Parse(address));
        }

        message.Subject = subject;
        var builder = new BodyBuilder { TextBody = text };
        builder.Attachments.Add(fileName, pdf, ContentType.Parse("application/pdf"));
        message.Body = builder.ToMessageBody();

        await SendAsync(ready.Settings, ready.Host, message, ct);
    }

    public async Task<SendCouponEmailResult> SendTestAsync(string to, Guid? operatorId, CancellationToken ct = default)
    {
        var address = (to ?? "").Trim();
        // Both checks must pass: the mailbox must parse, and the trimmed text must contain an '@'.
        if (!MailboxAddress.TryParse(address, out var mailbox) || !address.Contains('@'))
        {
            throw new ArgumentException("Adresa e emailit nuk është e saktë.");
        }

        SendCouponEmailResult result;
        string audit;
        try
        {
            var settings = await LoadSettingsAsync(tracking: false, ct);
            var ready = RequireConfigured(settings);
            var shopName = await _db.Businesses.AsNoTracking()
                .OrderBy(x => x.Id)
                .Select(x => x.Name)
                .FirstOrDefaultAsync(ct);

            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(
                string.IsNullOrWhiteSpace(ready.Settings.SmtpFromName) ? (shopName ?? "OptiFisk") : ready.Settings.SmtpFromName,
                ready.FromAddress));
            message.To.Add(mailbox);
            message.Subject = "OptiFisk: email provë";
            message.Body = new MimeKit.TextPart("plain")
            {
                Text = "Ky është një email provë nga arka" + (string.IsNullOrWhiteSpace(shopName) ? "" : " e " + shopName) + ".\n" +
                       "Nëse e lexoni, e-kuponët do të dërgohen me këto cilësime."
            };

            await SendAsync(ready.Settings, ready.Host, message, ct);
            result = new SendCouponEmailResult(true, $"Emaili provë u dërgua te {address}.", false);
            audit = "ok";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = new SendCouponEmailResult(false, $"Emaili provë nuk u dërgua: {ex.Message}", false);
            audit = "gabim";
        }

        // '|' and ';' in the address are replaced so the key=value;key=value layout of Details
        // stays unambiguous.
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "Email.Test",
            EntityType = nameof(EmailSettings),
            Details = "te=" + address.Replace('|', '/').Replace(';', ',') + ";rezultati=" + audit,
            OperatorId = operatorId,
            At = _clock.UtcNow
        });
        await _db.SaveChangesAsync(ct);
        return result;
    }

    private async Task SendAsync(EmailSettings settings, string smtpHost, MimeMessage message, CancellationToken ct)
    {
        using var client = new SmtpClient();
        try
        {
            // A port outside 1–65535 falls back to 587. For example, 0 or 70000 connect on 587.
            var port = settings.SmtpPort is > 0 and < 65536 ? settings.SmtpPort : 587;
            // When StartTLS is off, Auto lets MailKit choose the TLS mode from the port, rather
            // than forcing a plain connection.
            var security = settings.SmtpUseStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.Auto;
            await client.ConnectAsync(smtpHost, port, security, ct);
            // Authentication happens only when a username is set. The stored password is
            // unprotected first, and a null result is sent as an empty string.
            if (!string.IsNullOrWhiteSpace(settings.SmtpUsername))
            {
                await client.AuthenticateAsync(settings.SmtpUsername, ProtectedSecret.UnprotectIfNeeded(_secrets, settings.SmtpPassword) ?? "", ct);
            }
            await client.SendAsync(message, ct);
        }
        finally
        {
            if (client.IsConnected)
            {
                // Uses CancellationToken.None so the QUIT and disconnect still run after the
                // caller's token was cancelled mid-send.
                await client.DisconnectAsync(true, CancellationToken.None);
            }
        }
    }

    private static string PurchaseSummary(ReceiptDocument doc)
    {
        // Return receipts with no regular lines are summarised from their returned lines. If both
        // lists are empty, the document title stands in.
        var lines = doc.Lines.Count > 0 ? doc.Lines : (doc.ReturnedLines ?? Array.Empty<ReceiptLineDto>());
        if (lines.Count == 0)
        {
            return doc.Title;
        }

        // Uses up to two decimals without trailing zeros, so 2f gives "2" and 1.5f gives "1.5".
        static string FmtQty(float q) =>
            q.ToString("0.##", CultureInfo.InvariantCulture);

        var parts = lines.Select(line =>
        {
            var name = line.Name.Trim();
            // Fallback te Quantity kur QuantityDisplay s’është dërguar.
            var qty = string.IsNullOrWhiteSpace(line.QuantityDisplay)
                ? FmtQty(line.Quantity)
                : line.QuantityDisplay.Trim();
            // A quantity of one is left out, so "Bread" with 1 stays "Bread" and with 2 becomes
            // "Bread ×2". Any other quantity goes through the same grouping as the total.
            return qty is "1" or "1.0" ? name : $"{name} ×{NumberGrouping.Group(qty)}";
        });
        var inOrder = string.Join(", ", parts);
        // The summary is capped at 180 characters. A longer joined list is cut, trailing
        // whitespace is trimmed, and an ellipsis is added.
        return inOrder.Length <= 180 ? inOrder : inOrder[..180].TrimEnd() + "…";
    }

    /// <summary>
    /// Ruan e-kuponin në outbox kur dërgimi dështon për shkak të rrjetit. Nëse ka tashmë një rresht
    /// të hapur për të njëjtin kupon dhe adresë, përditësohet ai.
    /// </summary>
    private async Task EnqueueAsync(Guid couponId, string to, string error, CancellationToken ct)
    {
        // Only an open row (Pending, Failed or Sending) for the same coupon and address is reused,
        // so repeated transient failures do not create duplicate outbox rows.
        var existing = await _db.EmailOutboxItems.FirstOrDefaultAsync(
            x => x.CouponId == couponId && x.To == to &&
                 (x.Status == TransmitStatus.Pending || x.Status == TransmitStatus.Failed || x.Status == TransmitStatus.Sending), ct);
        if (existing is not null)
        {
            // An existing row keeps its status and attempt count. Only the error is refreshed and
            // the next try is pushed to 10 seconds from now.
            existing.LastError = error;
            existing.NextAttemptAt = _clock.UtcNow.AddSeconds(10);
            await _db.SaveChangesAsync(ct);
            return;
        }
        _db.EmailOutboxItems.Add(new EmailOutboxItem
        {
            CouponId = couponId, To = to, Status = TransmitStatus.Pending, CreatedAt = _clock.UtcNow,
            NextAttemptAt = _clock.UtcNow.AddSeconds(10), LastError = error
        });
        await _db.SaveChangesAsync(ct);
    }

    private async Task MarkQueuedSentAsync(Guid couponId, string to, CancellationToken ct)
    {
        // Every row for this coupon and address that is neither Sent nor Dead is closed, which
        // stops a later flush from delivering the same coupon a second time.
        var open = await _db.EmailOutboxItems.Where(
                x => x.CouponId == couponId && x.To == to && x.Status != TransmitStatus.Sent && x.Status != TransmitStatus.Dead)
            .ToListAsync(ct);
        // Nothing is saved when no open rows exist, which is the usual case for a direct send that
        // never failed.
        if (open.Count == 0)
        {
            return;
        }
        foreach (var row in open)
        {
            row.Status = TransmitStatus.Sent;
            row.ProcessedAt = _clock.UtcNow;
            row.LastError = null;
            row.NextAttemptAt = null;
        }
        await _db.SaveChangesAsync(ct);
    }

    private static SmtpReady RequireConfigured(EmailSettings? settings)
    {
        // Both failure branches throw the same InvalidOperationException message.
        // FlushPendingAsync relies on this exception type to skip work quietly.
        if (settings is null || !settings.Enabled)
        {
            throw new InvalidOperationException("Email nuk është konfiguruar. Hap Cilësime → Email dhe vendos SMTP.");
        }

        var host = settings.SmtpHost;
        var from = settings.SmtpFromAddress;
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(from))
        {
            throw new InvalidOperationException("Email nuk është konfiguruar. Hap Cilësime → Email dhe vendos SMTP.");
        }

        // The host and sender are trimmed once here, so callers use SmtpReady values instead of
        // the raw settings fields.
        return new SmtpReady(settings, host.Trim(), from.Trim());
    }

    private static string? NormalizeTo(string? value)
    {
        // Null or whitespace input becomes empty and returns null, and so does text without an
        // '@'. Otherwise the trimmed address is returned.
        var address = (value ?? "").Trim();
        return string.IsNullOrWhiteSpace(address) || !address.Contains('@', StringComparison.Ordinal)
            ? null
            : address;
    }

    /// <summary>Gabim lidhjeje/DNS/rrjeti, anulim, ose refuzim i përkohshëm (4xx) nga serveri SMTP:
    /// dërgimi provohet përsëri më vonë.</summary>
    private static bool IsTransient(Exception ex)
    {
        // 'is … or …' matches socket, IO, timeout and SMTP protocol errors. The '&&' binds tighter
        // than '||', so only 4xx command replies count as transient. Cancellation also counts, and
        // the check recurses into inner exceptions, so a wrapper around a SocketException is
        // treated as transient too.
        return ex is System.Net.Sockets.SocketException
            or IOException
            or TimeoutException
            or MailKit.Net.Smtp.SmtpProtocolException
            || ex is SmtpCommandException cmd && (int)cmd.StatusCode is >= 400 and < 500
            || ex is OperationCanceledException
            || ex.InnerException is not null && IsTransient(ex.InnerException);
    }

    private static string Truncate(string? value, int max)
    {
        // Blank input, including null, is returned as is, without trimming.
        if (string.IsNullOrWhiteSpace(value))
        {
            return value!;
        }

        var t = value.Trim();
        // Trims first and then cuts, so a 600-character message keeps its first 500 characters.
        return t.Length <= max ? t : t[..max];
    }

    private readonly record struct SmtpReady(EmailSettings Settings, string Host, string FromAddress);

    /// <summary>
    /// The settings table is used as a single row, and the lowest Id wins if several exist.
    /// </summary>
    private async Task<EmailSettings?> LoadSettingsAsync(bool tracking, CancellationToken ct)
    {
        IQueryable<EmailSettings> query = tracking ? _db.EmailSettings : _db.EmailSettings.AsNoTracking();
        return await query.OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
    }

    private async Task<EmailSettings> GetOrCreateAsync(CancellationToken ct)
    {
        var row = await LoadSettingsAsync(tracking: true, ct);
        if (row is null)
        {
            // A new row gets port 587 with StartTLS and is saved at once, so UpsertSettingsAsync
            // then updates a persisted entity.
            row = new EmailSettings
            {
                SmtpPort = 587,
                SmtpUseStartTls = true
            };
            _db.EmailSettings.Add(row);
            await _db.SaveChangesAsync(ct);
            return row;
        }

        // A password stored in plain text is protected and saved as soon as the row is loaded for
        // an update, even before Apply runs.
        if (!string.IsNullOrEmpty(row.SmtpPassword) && !_secrets.IsProtectedString(row.SmtpPassword))
        {
            row.SmtpPassword = _secrets.ProtectString(row.SmtpPassword);
            await _db.SaveChangesAsync(ct);
        }

        return row;
    }

    private void Apply(EmailSettings row, UpsertEmailSettingsRequest request)
    {
        // Every field is overwritten on each upsert. Blank strings become null and an invalid or
        // missing port becomes 587.
        row.Enabled = request.Enabled;
        row.SmtpHost = TrimOrNull(request.SmtpHost);
        row.SmtpPort = request.SmtpPort is { } port && port is > 0 and < 65536 ? port : 587;
        row.SmtpUseStartTls = request.SmtpUseStartTls;
        row.SmtpUsername = TrimOrNull(request.SmtpUsername);
        // A blank password in the request leaves the stored one unchanged, so the settings form
        // can be saved without re-entering it.
        if (!string.IsNullOrWhiteSpace(request.SmtpPassword))
        {
            row.SmtpPassword = ProtectedSecret.ProtectIfPlain(_secrets, request.SmtpPassword.Trim());
        }

        row.SmtpFromAddress = TrimOrNull(request.SmtpFromAddress);
        row.SmtpFromName = TrimOrNull(request.SmtpFromName);
        row.CouponFooterText = TrimOrNull(request.CouponFooterText);
    }

    /// <summary>
    /// Defaults shown before any settings row exists. They match the values GetOrCreateAsync
    /// inserts, plus the default footer.
    /// </summary>
    private static EmailSettingsDto Empty() => new(
        Enabled: false,
        SmtpHost: null,
        SmtpPort: 587,
        SmtpUseStartTls: true,
        SmtpUsername: null,
        HasPassword: false,
        SmtpFromAddress: null,
        SmtpFromName: null,
        CouponFooterText: "JU FALEMINDERIT!");

    /// <summary>
    /// The password itself is never put in the DTO, only whether one is stored. A stored port of 0
    /// is shown as 587, and a blank footer as the default text.
    /// </summary>
    private static EmailSettingsDto ToDto(EmailSettings row) => new(
        Enabled: row.Enabled,
        SmtpHost: row.SmtpHost,
        SmtpPort: row.SmtpPort == 0 ? 587 : row.SmtpPort,
        SmtpUseStartTls: row.SmtpUseStartTls,
        SmtpUsername: row.SmtpUsername,
        HasPassword: !string.IsNullOrEmpty(row.SmtpPassword),
        SmtpFromAddress: row.SmtpFromAddress,
        SmtpFromName: row.SmtpFromName,
        CouponFooterText: string.IsNullOrWhiteSpace(row.CouponFooterText)
            ? "JU FALEMINDERIT!"
            : row.CouponFooterText);

    private static string? TrimOrNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Dërgimet e e-kuponëve njëra pas tjetrës (jo paralelisht).</summary>
    private static readonly SemaphoreSlim Mutex = new(1, 1);

    private readonly TelradorDbContext _db;
    private readonly IReceiptService _receipts;
    private readonly IWebHostEnvironment _env;
    private readonly ITelradorClock _clock;
    private readonly IDataAtRestProtector _secrets;
    private readonly IBusinessLogoStore _businessLogos;
    private readonly ILogger<EmailService> _logger;
}
