namespace TelvoBex.Features.Diagnostics;

// A front-end crash or POS save failure is reported here and lands in the
// bounded error-report queue. No session is required: any front-end crash is a
// useful report, and the queue is bounded.
public static class DiagnosticsEndpoints
{
    public static WebApplication MapDiagnosticsFeatures(this WebApplication app)
    {
        app.MapPost("/api/diagnostics/client-errors", (ClientErrorRequest body, ErrorReportQueue queue) =>
        {
            // An empty report carries nothing worth queueing and is rejected before it takes a
            // slot.
            if (string.IsNullOrWhiteSpace(body.Message))
                return Results.BadRequest(new { error = "Message is required." });

            // Blank strings are normalised to null or the "screen" default, so reports group
            // consistently.
            queue.Add(
                source: "pos",
                level: "Error",
                category: string.IsNullOrWhiteSpace(body.Kind) ? "screen" : body.Kind,
                action: string.IsNullOrWhiteSpace(body.Screen) ? null : "screen " + body.Screen,
                message: body.Message,
                detail: body.Stack,
                operatorCode: string.IsNullOrWhiteSpace(body.OperatorCode) ? null : body.OperatorCode);
            // 202 because the report is only queued, not handled, when the response goes out.
            return Results.Accepted();
        })
        .WithName("ReportClientError");

        return app;
    }
}

public sealed record ClientErrorRequest(
    string Message, string? Stack, string? Screen, string? OperatorCode, string? Kind);
