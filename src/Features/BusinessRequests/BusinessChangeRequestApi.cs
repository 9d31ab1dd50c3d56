/*
 * Lets an admin list and send requests to change this device's business details through the cloud
 * client. Before each cloud call the service checks that the cloud is enabled and that the key
 * store holds a cloud device ID and API key. It also trims the input and maps cloud failures to
 * three exception types. The endpoints' Run turns those into HTTP 400, 409 and 503 responses
 * carrying an error message.
 */
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Features.BusinessRequests;

public sealed record BusinessChangeRequestDto(
    Guid Id,
    string RequestedBy,
    BusinessChangeValues Changes,
    string? Note,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ResolvedAt,
    string? ResolutionNote);

public sealed class BusinessRequestsUnavailableException : Exception
{
    public BusinessRequestsUnavailableException(string message) : base(message) { }
}

public sealed class BusinessChangeRequestService(Cloud.ICloudClient cloud, Infrastructure.Signing.IFiscalKeyStore keys)
{
    /// <summary>
    /// Runs inside each Call lambda, so a missing connection surfaces as
    /// BusinessRequestsUnavailableException, which Call lets through unchanged and Run answers with
    /// 503.
    /// </summary>
    private Guid DeviceId()
    {
        if (!cloud.IsEnabled) throw new BusinessRequestsUnavailableException("Kjo arkë nuk është e lidhur me DalroNix; kërkesa nuk mund të dërgohet.");
        var metadata = keys.ReadMetadata();
        if (metadata?.CloudDeviceId is not { } deviceId || string.IsNullOrWhiteSpace(metadata.CloudDeviceApiKey))
            throw new BusinessRequestsUnavailableException("Kjo arkë nuk është e lidhur me DalroNix; kërkesa nuk mund të dërgohet.");
        return deviceId;
    }

    public async Task<IReadOnlyList<BusinessChangeRequestDto>> ListAsync(CancellationToken ct = default)
        => (await Call(() => cloud.ListBusinessChangeRequestsAsync(DeviceId(), ct))).Select(ToDto).ToList();

    public async Task<BusinessChangeRequestDto> SendAsync(SendBusinessChangeRequest request, string requestedBy, CancellationToken ct = default)
    {
        // Whitespace-only fields become null; when IsVatPayer is false the VAT number is dropped,
        // while a null IsVatPayer keeps any VAT number given.
        var changes = request.Changes ?? new BusinessChangeValues(null, null, null, null, null, null, null);
        var values = new Cloud.CloudBusinessChangeValues(
            Trim(changes.Name), Trim(changes.UnitName), Trim(changes.Address), Trim(changes.City), Trim(changes.Phone),
            changes.IsVatPayer, changes.IsVatPayer == false ? null : Trim(changes.VatNumber));
        var note = Trim(request.Note);
        // Validation runs before any cloud call, so a request whose fields and note are all empty
        // or blank fails with 400 even when the device is not connected.
        if (values.Name is null && values.UnitName is null && values.Address is null && values.City is null && values.Phone is null && values.IsVatPayer is null && values.VatNumber is null && note is null)
            throw new ArgumentException("Shkruani çfarë duhet ndryshuar.");
        // The 500-character limit applies to the trimmed note.
        if (note is { Length: > 500 }) throw new ArgumentException("Shënimi ka deri në 500 shenja.");
        return ToDto(await Call(() => cloud.CreateBusinessChangeRequestAsync(DeviceId(), new Cloud.CloudCreateBusinessChangeRequest(requestedBy, values, note), ct)));
    }

    /// <summary>
    /// Maps cloud status 409 to a conflict and 400 to a bad request. Any other cloud status, a
    /// network failure, or a timeout or cancellation becomes the unavailable exception, and every
    /// other exception propagates.
    /// </summary>
    private static async Task<T> Call<T>(Func<Task<T>> call)
    {
        try { return await call(); }
        catch (Cloud.CloudApiException e) when (e.StatusCode == 409)
        { throw new InvalidOperationException("Ka tashmë kërkesa që presin përgjigje nga DalroNix; prisni përgjigjen e tyre."); }
        catch (Cloud.CloudApiException e) when (e.StatusCode == 400)
        { throw new ArgumentException("Shkruani çfarë duhet ndryshuar."); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or Cloud.CloudApiException)
        { throw new BusinessRequestsUnavailableException("DalroNix nuk u arrit. Kontrolloni internetin dhe provoni përsëri."); }
    }

    /// <summary>
    /// A request with no Changes maps to a BusinessChangeValues with every field null.
    /// </summary>
    private static BusinessChangeRequestDto ToDto(Cloud.CloudBusinessChangeRequest x) =>
        new(x.Id, x.RequestedBy, new BusinessChangeValues(x.Changes?.Name, x.Changes?.UnitName, x.Changes?.Address, x.Changes?.City, x.Changes?.Phone, x.Changes?.IsVatPayer, x.Changes?.VatNumber),
            x.Note, x.Status, x.CreatedAt, x.ResolvedAt, x.ResolutionNote);

    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

public static class BusinessChangeRequestFeatures
{
    public static IServiceCollection AddBusinessChangeRequestFeatures(this IServiceCollection services)
    {
        // Registered per request scope; the container supplies the cloud client and key store
        // through the primary constructor.
        services.AddScoped<BusinessChangeRequestService>();
        return services;
    }

    public static IEndpointRouteBuilder MapBusinessChangeRequestFeatures(this IEndpointRouteBuilder app)
    {
        _ = app.MapGet("/api/setup/business/change-requests", async (BusinessChangeRequestService requests, CancellationToken ct) =>
            await Run(() => requests.ListAsync(ct))).WithTags("Setup").WithName("ListBusinessChangeRequests").RequireAdmin();

        // The requester is the current session's operator name, or a dash when no session is
        // found.
        _ = app.MapPost("/api/setup/business/change-requests", async (SendBusinessChangeRequest body, HttpContext http, BusinessChangeRequestService requests, CancellationToken ct) =>
            await Run(() => requests.SendAsync(body, EndpointAccess.CurrentSession(http)?.Operator.Name ?? "—", ct))).WithTags("Setup").WithName("SendBusinessChangeRequest").RequireAdmin();
        return app;
    }

    private static async Task<Microsoft.AspNetCore.Http.IResult> Run<T>(Func<Task<T>> action)
    {
        // Only these three exception types become error responses; anything else propagates out of
        // the endpoint.
        try { return Results.Ok(await action()); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (BusinessRequestsUnavailableException e) { return Results.Json(new { error = e.Message, code = "cloud_unavailable" }, statusCode: 503); }
        catch (InvalidOperationException e) { return Results.Conflict(new { error = e.Message }); }
    }
}
