// Stand-in for the ATK fiscal server. It holds its taxpayers in its own settings, gives verification
// codes, signs CSRs with a CA it creates at start, checks each coupon's signature against the
// certificate it issued, keeps the coupons and answers a transaction id. Not the real server.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace AtkStub;

public sealed record Taxpayer(ulong Nui, string FiscalizationNo, string BusinessName);

public sealed record VerifyBody(string? FiscalizationNo, ulong PosId, ulong BranchNo, ulong ApplicationId);

public sealed record SignCsrBody(string? BusinessName, ulong BusinessId, ulong BranchId, string? VerificationNo, ulong PosId, string? Csr);

public sealed record CouponBody(string? Details, string? Signature);

public sealed record KeptCoupon(long TransactionId, ulong BusinessId, ulong PosId, ulong CouponId, int Type, long Total, DateTimeOffset ReceivedAt);

/// <summary>What the stand-in keeps while it runs: codes given, certificates issued, coupons accepted.</summary>
public sealed class AtkStore
{
    public ConcurrentDictionary<(ulong Nui, ulong PosId), string> Codes { get; } = new();
    public ConcurrentDictionary<(ulong Nui, ulong PosId), X509Certificate2> Issued { get; } = new();
    public ConcurrentQueue<KeptCoupon> Coupons { get; } = new();
    public DateTimeOffset UnavailableUntil { get; set; }
    private long _transaction;
    public long NextTransactionId() => Interlocked.Increment(ref _transaction);
}

public static class AtkServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Its own settings file, so it sits beside the agent's appsettings.json in a test's output.
        builder.Configuration.AddJsonFile("atkserver.json", optional: false).AddCommandLine(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        builder.Services.AddSingleton<AtkStore>();
        builder.Services.AddSingleton(CreateCa());

        var app = builder.Build();
        var taxpayers = app.Configuration.GetSection("Taxpayers").Get<Taxpayer[]>() ?? [];
        var store = app.Services.GetRequiredService<AtkStore>();
        var outage = app.Configuration.GetValue<int>("OutageSeconds");
        if (outage > 0) store.UnavailableUntil = DateTimeOffset.UtcNow.AddSeconds(outage);

        app.MapGet("/ping", () => Results.Ok(new { status = "ok" }));

        app.MapPost("/ca/verify/{nui}", (ulong nui, VerifyBody body) =>
        {
            var taxpayer = taxpayers.FirstOrDefault(t => t.Nui == nui);
            if (taxpayer is null)
                return Results.NotFound(new { error = "NUI nuk gjendet në regjistër." });
            if (!string.Equals(taxpayer.FiscalizationNo, body.FiscalizationNo?.Trim(), StringComparison.OrdinalIgnoreCase))
                return Results.UnprocessableEntity(new { error = "Numri i fiskalizimit nuk përputhet." });
            var code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
            store.Codes[(nui, body.PosId)] = code;
            return Results.Ok(new { business_name = taxpayer.BusinessName, verification_code = ulong.Parse(code) });
        });

        app.MapPost("/ca/signcsr", (SignCsrBody body, X509Certificate2 ca) =>
        {
            if (!store.Codes.TryGetValue((body.BusinessId, body.PosId), out var code) || code != body.VerificationNo?.Trim())
                return Results.BadRequest(new { error = "Kodi i verifikimit është i gabuar." });
            CertificateRequest request;
            try { request = CertificateRequest.LoadSigningRequestPem(body.Csr ?? "", HashAlgorithmName.SHA256); }
            catch (Exception e) when (e is CryptographicException or ArgumentException)
            {
                return Results.BadRequest(new { error = "CSR i pavlefshëm." });
            }
            var now = DateTimeOffset.UtcNow;
            var serial = RandomNumberGenerator.GetBytes(12);
            using var issued = request.Create(ca, now.AddMinutes(-5), now.AddYears(1), serial);
            store.Issued[(body.BusinessId, body.PosId)] = X509CertificateLoader.LoadCertificate(issued.RawData);
            store.Codes.TryRemove((body.BusinessId, body.PosId), out _);
            return Results.Ok(new { signed_certificate = issued.ExportCertificatePem() });
        });

        app.MapPost("/pos/coupon", (CouponBody body) =>
        {
            if (DateTimeOffset.UtcNow < store.UnavailableUntil)
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            Atk.PosCoupon coupon;
            byte[] signature;
            try
            {
                coupon = Atk.PosCoupon.Parser.ParseFrom(Convert.FromBase64String(body.Details ?? ""));
                signature = Convert.FromBase64String(body.Signature ?? "");
            }
            catch (Exception e) when (e is FormatException or Google.Protobuf.InvalidProtocolBufferException)
            {
                return Results.BadRequest(new { error = "Kuponi nuk mund të lexohet." });
            }
            if (!store.Issued.TryGetValue((coupon.BusinessId, coupon.PosId), out var cert))
                return Results.NotFound(new { error = "Arka nuk është e regjistruar." });
            using var key = cert.GetECDsaPublicKey();
            if (key is null || !key.VerifyData(Encoding.UTF8.GetBytes(body.Details!), signature, HashAlgorithmName.SHA256))
                return Results.BadRequest(new { error = "Nënshkrimi i kuponit është i pavlefshëm." });
            var id = store.NextTransactionId();
            store.Coupons.Enqueue(new KeptCoupon(id, coupon.BusinessId, coupon.PosId, coupon.CouponId, (int)coupon.Type, coupon.Total, DateTimeOffset.UtcNow));
            return Results.Ok(new { transaction_id = id, message = "Kuponi u pranua." });
        });

        // Upkeep routes of the stand-in itself: what it kept, and a stretch of 503s for the offline path.
        app.MapGet("/pos/coupons", () => Results.Ok(store.Coupons.ToArray()));
        app.MapPost("/stub/outage", (int seconds) =>
        {
            store.UnavailableUntil = DateTimeOffset.UtcNow.AddSeconds(seconds);
            return Results.NoContent();
        });
        return app;
    }

    private static X509Certificate2 CreateCa()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=ATK Stand-in CA, C=RKS", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        var now = DateTimeOffset.UtcNow;
        using var ca = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));
        // Re-import so the private key stays usable after the ephemeral handle goes.
        return X509CertificateLoader.LoadPkcs12(ca.Export(X509ContentType.Pkcs12), null);
    }
}
