/*
 * Sends documents to the cloud OCR service and reads its usage meter over a typed HttpClient. Each
 * call builds a request, adds the device key from the key store, sends it and passes the response
 * through one error check that turns a non-success status into a CloudApiException. The
 * purchase-invoice read is the generic kind read, narrowed to its invoice reading. An unconfigured
 * cloud makes reads throw OcrUnavailableException, while the meter returns null.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using TelvoBex.Cloud;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Features.Ocr;

/// <summary>
/// <see cref="ICloudOcrClient"/> over the cloud's OCR route (typed HttpClient, base address
/// <c>Cloud:BaseUrl</c>): <c>POST /ocr/read</c> with the kind, the document and the consent time,
/// and <c>GET /ocr/usage</c> for the meter. Calls carry the device's API key like the cloud client.
/// </summary>
public sealed class CloudOcrClient : ICloudOcrClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The converter writes and
    /// reads enums as their names, for both the request body and the parsed replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient _http;
    private readonly IFiscalKeyStore _keys;
    private readonly IOptions<CloudOptions> _options;

    public CloudOcrClient(HttpClient http, IFiscalKeyStore keys, IOptions<CloudOptions> options)
    {
        _http = http;
        _keys = keys;
        _options = options;
    }

    /// <summary>The body of <c>POST /ocr/read</c>.</summary>
    private sealed record OcrReadBody(Guid? DeviceId, string Kind, string ContentBase64, DateTimeOffset ConsentAt);

    public async Task<CloudOcrResult> ReadPurchaseInvoiceAsync(byte[] document, DateTimeOffset consentAt, CancellationToken ct = default)
    {
        var any = await SendReadAsync("invoice", document, consentAt, ct);
        // A reply that parses but carries no invoice reading becomes a 502 CloudApiException with
        // code "ocr_empty". Callers therefore treat it as a cloud failure, not as an empty draft.
        if (any.Invoice is null)
            throw new CloudApiException(502, "Cloud OCR returned no invoice reading.", "ocr_empty");
        return new CloudOcrResult(any.Invoice, any.Cost, any.UsedThisMonth, any.MonthlyLimit, any.UsedToday, any.DailyLimit);
    }

    /// <summary>
    /// Null is returned only for the "barcode" kind, compared case-insensitively. Every other kind,
    /// known or not, is sent to the cloud.
    /// </summary>
    public async Task<CloudOcrAny?> ReadAsync(string kind, byte[] document, DateTimeOffset consentAt, CancellationToken ct = default)
    {
        // Barcodes are read in the till, never sent.
        if (string.Equals(kind, "barcode", StringComparison.OrdinalIgnoreCase))
            return null;
        return await SendReadAsync(kind, document, consentAt, ct);
    }

    public async Task<CloudOcrUsage?> UsageAsync(CancellationToken ct = default)
    {
        // Unlike the reads, an unconfigured cloud is not an error here: the meter is simply
        // unknown.
        if (!_options.Value.IsConfigured)
            return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, "ocr/usage");
        AddDeviceKey(request);
        using var response = await _http.SendAsync(request, ct);
        // A 404 also means no meter is available. Any other failure throws through the shared
        // check.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        await ThrowIfFailedAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<CloudOcrUsage>(Json, ct);
    }

    private async Task<CloudOcrAny> SendReadAsync(string kind, byte[] document, DateTimeOffset consentAt, CancellationToken ct)
    {
        if (!_options.Value.IsConfigured)
            throw new OcrUnavailableException("Leximi me AI nuk është i disponueshëm: arka nuk është e lidhur me DalroNix.");
        // The device id is null when the key store has no metadata, and the body is still sent
        // with it.
        var body = new OcrReadBody(_keys.ReadMetadata()?.CloudDeviceId, kind, Convert.ToBase64String(document), consentAt);
        using var request = new HttpRequestMessage(HttpMethod.Post, "ocr/read") { Content = JsonContent.Create(body, options: Json) };
        AddDeviceKey(request);
        using var response = await _http.SendAsync(request, ct);
        await ThrowIfFailedAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<CloudOcrAny>(Json, ct)
            ?? throw new InvalidOperationException("Cloud OCR returned an empty body.");
    }

    private void AddDeviceKey(HttpRequestMessage request)
    {
        // The key is read from the store on every request. The header is left out when no key is
        // stored.
        var apiKey = _keys.ReadMetadata()?.CloudDeviceApiKey;
        if (!string.IsNullOrWhiteSpace(apiKey))
            request.Headers.TryAddWithoutValidation("X-Telrador-Device-Key", apiKey);
    }

    private static async Task ThrowIfFailedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        // The body is read as text first, so that an error page that is not JSON can still be
        // reported.
        var raw = await response.Content.ReadAsStringAsync(ct);
        string? error = null, code = null;
        try
        {
            var parsed = JsonSerializer.Deserialize<CloudErrorBody>(raw, Json);
            (error, code) = (parsed?.Error, parsed?.Code);
        }
        catch (JsonException)
        {
            // Text that is not JSON becomes the message, clipped to 200 characters plus an
            // ellipsis. A blank body leaves the message null, so the status-only message below is
            // used.
            error = string.IsNullOrWhiteSpace(raw) ? null : raw.Length > 200 ? raw[..200] + "…" : raw;
        }
        throw new CloudApiException((int)response.StatusCode, error ?? $"cloud-ocr {(int)response.StatusCode}", code);
    }
}
