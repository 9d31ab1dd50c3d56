using System.Text.Json;

namespace TelvoBex.Features.Reports;

/// <summary>How a report definition is stored: the same JSON the web API reads and writes.</summary>
public static class ReportJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Write(ReportDefinition definition) => JsonSerializer.Serialize(definition, Options);

    public static ReportDefinition Read(string json) =>
        JsonSerializer.Deserialize<ReportDefinition>(json, Options)
        ?? throw new JsonException("Raporti i ruajtur është bosh.");
}
