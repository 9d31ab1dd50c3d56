/*
 * Starts the agent once for each profile on fresh data folders. It checks that /health reports ok,
 * that /api/status contains the profile's name as a quoted JSON string, and that a .db file exists
 * under the host's own root.
 */
using System.Net;
using System.Text.Json;

namespace TelvoBex.Tests;

/// <summary>The program starts in each profile on fresh data folders and answers health and status.</summary>
public sealed class StartTests
{
    [Theory]
    [InlineData("Full", "TelvoBex")]
    [InlineData("Telrador", "DalroNix TELRADOR")]
    [InlineData("Accounting", "DalroNix Accounting")]
    public async Task Each_profile_starts_and_answers_health_and_status(string profile, string name)
    {
        using var host = new AgentHost(new Dictionary<string, string?> { ["TelvoBex:Profile"] = profile });
        var client = host.CreateClient();

        var health = await client.GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        using var healthBody = JsonDocument.Parse(await health.Content.ReadAsStringAsync());
        Assert.Equal("ok", healthBody.RootElement.GetProperty("status").GetString());

        var status = await client.GetAsync("/api/status");
        Assert.Equal(HttpStatusCode.OK, status.StatusCode);
        Assert.Contains($"\"{name}\"", await status.Content.ReadAsStringAsync());
        // With no .db file, the empty fallback makes File.Exists return false, so the assertion
        // fails with its message instead of throwing on a missing first element.
        Assert.True(File.Exists(Directory.EnumerateFiles(host.Root, "*.db", SearchOption.AllDirectories).FirstOrDefault() ?? ""),
            "the database is created in the test's own data folder");
    }
}
