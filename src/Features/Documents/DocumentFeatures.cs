namespace TelvoBex.Features.Documents;

// Layout-template wiring for the startup registration lists — the feature's own
// service and endpoints, none of it reaching into shared startup code.
public static class DocumentFeatures
{
    /// <summary>
    /// Scoped, so the service shares the request's DbContext.
    /// </summary>
    public static IServiceCollection AddDocumentFeatures(this IServiceCollection services) =>
        services.AddScoped<DocumentTemplateService>();

    /// <summary>
    /// Endpoints map here, so the module and role gates live with them, not in startup.
    /// </summary>
    public static IEndpointRouteBuilder MapDocumentFeatures(this IEndpointRouteBuilder app) =>
        app.MapDocumentTemplateEndpoints();
}
