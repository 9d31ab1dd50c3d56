// Stand-in for the vendor cloud. As the licence server it refuses every product key, device connect,
// activation and licence check, and never sends a module grant. Its other routes keep what they are
// sent, in memory, and answer from it. Not the real cloud.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStub;

public sealed record Refusal(string Error, string Code);

public sealed record NotificationSeed(string Kind, string Severity, string Title, string Body, bool Mandatory, string? Version = null);

public sealed class ArticleFieldSeed
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string LabelSr { get; init; } = "";
    public string LabelEn { get; init; } = "";
    public string Type { get; init; } = "text";
    public string Unit { get; init; } = "";
    public string[] Options { get; init; } = [];
    public bool Required { get; init; }
    public bool Searchable { get; init; }
}

public sealed class Notification
{
    public Guid Id { get; init; }
    public string Kind { get; init; } = "";
    public string Severity { get; init; } = "";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string? Version { get; init; }
    public bool Mandatory { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public DateTimeOffset? ReadAt { get; set; }
}

public sealed record Message(Guid Id, string From, string Author, string Text, DateTimeOffset At);

public sealed class Ticket
{
    public Guid Id { get; init; }
    public Guid ClientId { get; init; }
    public long Number { get; init; }
    public string Subject { get; init; } = "";
    public bool Urgent { get; init; }
    public string Status { get; set; } = "open";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string LastFrom { get; set; } = "client";
    public bool Unread { get; set; }
    public bool HasScreenshot { get; init; }
    public string Page { get; init; } = "";
    public List<Message> Messages { get; } = [];
    public int MessageCount => Messages.Count;
}

/// <summary>Everything the stand-in keeps, per device where the route names one.</summary>
public sealed class CloudStore
{
    public ConcurrentDictionary<Guid, JsonObject> Devices { get; } = new();
    public ConcurrentDictionary<(Guid Device, ulong Number), JsonObject> Coupons { get; } = new();
    public ConcurrentDictionary<Guid, (Guid Device, JsonObject Article)> Articles { get; } = new();
    public ConcurrentDictionary<Guid, bool> Consent { get; } = new();
    public ConcurrentQueue<(Guid Device, JsonNode Item)> Errors { get; } = new();
    public ConcurrentQueue<(Guid Device, JsonNode Item)> SecurityEvents { get; } = new();
    public ConcurrentQueue<(Guid Device, string Key)> RecoveryKeys { get; } = new();
    public ConcurrentDictionary<Guid, List<JsonObject>> ChangeRequests { get; } = new();
    public ConcurrentDictionary<Guid, List<Ticket>> Tickets { get; } = new();
    public ConcurrentDictionary<Guid, List<Notification>> Notifications { get; } = new();
    public ConcurrentDictionary<string, JsonObject> Registry { get; } = new();
    private long _ticketNumber;
    public long NextTicketNumber() => Interlocked.Increment(ref _ticketNumber);
}

public static class CloudApp
{
    private static readonly Refusal KeyUnknown = new("Çelësi i produktit nuk njihet.", "key_unknown");
    private static readonly Refusal LicenseInvalid = new("Licenca nuk është e vlefshme.", "license_invalid");

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Its own settings file, so it sits beside the agent's appsettings.json in a test's output.
        builder.Configuration.AddJsonFile("cloud.json", optional: false).AddCommandLine(args);
        builder.Services.AddSingleton<CloudStore>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<CloudStore>();
        var notificationsSeed = app.Configuration.GetSection("Notifications").Get<NotificationSeed[]>() ?? [];
        var articleFields = app.Configuration.GetSection("ArticleFields").Get<ArticleFieldSeed[]>() ?? [];

        // ---- Licence server: always refuses --------------------------------------------
        app.MapPost("/api/activation/redeem", () => Results.BadRequest(KeyUnknown));
        app.MapPost("/api/devices/connect", () => Results.BadRequest(KeyUnknown));
        app.MapPost("/api/devices/{id:guid}/activated", (Guid id) => Results.Json(LicenseInvalid, statusCode: 401));
        app.MapPost("/api/devices/{id:guid}/license", (Guid id) => Results.Json(LicenseInvalid, statusCode: 401));

        // ---- Device upkeep ---------------------------------------------------------------
        app.MapPost("/api/devices/{id:guid}/recovery-key", (Guid id, JsonObject body) =>
        {
            store.RecoveryKeys.Enqueue((id, body["recoveryKey"]?.GetValue<string>() ?? ""));
            return Results.Ok(new { status = "queued" });
        });
        app.MapPost("/api/devices/{id:guid}/heartbeat", (Guid id, JsonObject body) =>
        {
            var device = store.Devices.GetOrAdd(id, _ => new JsonObject());
            device["lastSeenAt"] = DateTimeOffset.UtcNow;
            device["lastSyncAt"] = body["lastSyncAt"]?.DeepClone();
            device["lastCouponNumber"] = body["lastCouponNumber"]?.DeepClone();
            return Results.Ok(new
            {
                id, branchId = Guid.Empty, atkPosId = 0UL, applicationId = (ulong?)null, label = "", status = "active",
                lastSeenAt = device["lastSeenAt"], lastSyncAt = device["lastSyncAt"], certificateExpiresAt = (DateTimeOffset?)null,
            });
        });
        // No update is published through this stand-in: 404 is the agent's "nothing to install".
        app.MapGet("/api/devices/{id:guid}/update-manifest", (Guid id) => Results.NotFound(new { error = "Nuk ka përditësim." }));
        app.MapPost("/api/devices/{id:guid}/errors", (Guid id, JsonObject body) =>
        {
            var items = body["errors"]?.AsArray() ?? [];
            foreach (var item in items) store.Errors.Enqueue((id, item!.DeepClone()));
            return Results.Ok(new { accepted = items.Count });
        });
        app.MapPost("/api/devices/{id:guid}/security-events", (Guid id, JsonObject body) =>
        {
            var items = body["events"]?.AsArray() ?? [];
            foreach (var item in items) store.SecurityEvents.Enqueue((id, item!.DeepClone()));
            return Results.Ok(new { accepted = items.Count });
        });

        // ---- Data sync -------------------------------------------------------------------
        app.MapPut("/api/devices/{id:guid}/data-consent", (Guid id, JsonObject body) =>
        {
            var granted = body["granted"]?.GetValue<bool>() ?? false;
            store.Consent[id] = granted;
            int deletedCoupons = 0, deletedArticles = 0;
            if (!granted)
            {
                foreach (var key in store.Coupons.Keys.Where(k => k.Device == id))
                    if (store.Coupons.TryRemove(key, out _)) deletedCoupons++;
                foreach (var (key, _) in store.Articles.Where(a => a.Value.Device == id))
                    if (store.Articles.TryRemove(key, out _)) deletedArticles++;
            }
            return Results.Ok(new
            {
                consent = new { granted, grantedAt = granted ? DateTimeOffset.UtcNow : (DateTimeOffset?)null, grantedBy = (string?)null },
                deletedCoupons, deletedArticles,
            });
        });
        app.MapPost("/api/sync/coupons", (JsonObject body) =>
        {
            var device = Guid.Parse(body["deviceId"]!.GetValue<string>());
            var items = body["coupons"]?.AsArray() ?? [];
            int created = 0, updated = 0;
            var errors = new List<string>();
            foreach (var item in items.OfType<JsonObject>())
            {
                // An error names the coupon's NUIKF before the colon, as the agent reads it.
                if (item["couponNumber"] is not JsonValue number) { errors.Add($"{item["nuikf"]}: couponNumber mungon."); continue; }
                var key = (device, number.GetValue<ulong>());
                if (store.Coupons.ContainsKey(key)) updated++; else created++;
                store.Coupons[key] = (JsonObject)item.DeepClone();
            }
            return Results.Ok(new { received = items.Count, created, updated, errors });
        });
        app.MapPost("/api/sync/catalog", (JsonObject body) =>
        {
            var device = Guid.Parse(body["deviceId"]!.GetValue<string>());
            var items = body["articles"]?.AsArray() ?? [];
            int created = 0, updated = 0;
            var errors = new List<string>();
            foreach (var item in items.OfType<JsonObject>())
            {
                if (!Guid.TryParse(item["edgeArticleId"]?.GetValue<string>(), out var edgeId)) { errors.Add("edgeArticleId mungon."); continue; }
                var kept = (JsonObject)item.DeepClone();
                kept["updatedAt"] = DateTimeOffset.UtcNow;
                if (store.Articles.ContainsKey(edgeId)) updated++; else created++;
                store.Articles[edgeId] = (device, kept);
            }
            return Results.Ok(new { received = items.Count, created, updated, errors, barcodes = true });
        });
        // One business per stand-in: the articles any device sent, as the business's catalog.
        app.MapGet("/api/businesses/{businessId:guid}/articles", (Guid businessId, DateTimeOffset? since) =>
            Results.Ok(store.Articles
                .Where(a => since is null || a.Value.Article["updatedAt"]!.GetValue<DateTimeOffset>() > since)
                .Select(a =>
                {
                    var article = (JsonObject)a.Value.Article.DeepClone();
                    article["id"] = a.Key;
                    article["businessId"] = businessId;
                    article["source"] = "edge";
                    return article;
                })));
        app.MapGet("/api/devices/{id:guid}/article-fields", (Guid id) =>
            Results.Ok(new { version = "1", fields = articleFields, attributes = Array.Empty<string>() }));

        // ---- Business-change requests -----------------------------------------------------
        app.MapGet("/api/devices/{id:guid}/business-change-requests", (Guid id) =>
            Results.Ok(store.ChangeRequests.GetOrAdd(id, _ => [])));
        app.MapPost("/api/devices/{id:guid}/business-change-requests", (Guid id, JsonObject body) =>
        {
            var request = (JsonObject)body.DeepClone();
            request["id"] = Guid.NewGuid();
            request["status"] = "pending";
            request["createdAt"] = DateTimeOffset.UtcNow;
            request["resolvedAt"] = null;
            request["resolutionNote"] = null;
            var list = store.ChangeRequests.GetOrAdd(id, _ => []);
            lock (list) list.Add(request);
            return Results.Ok(request);
        });

        // ---- Support tickets --------------------------------------------------------------
        app.MapPost("/api/devices/{id:guid}/support-tickets", (Guid id, JsonObject body) =>
        {
            var list = store.Tickets.GetOrAdd(id, _ => []);
            var clientId = Guid.TryParse(body["clientId"]?.GetValue<string>(), out var c) ? c : Guid.NewGuid();
            lock (list)
            {
                // The client id makes a resend land on the ticket already made.
                var existing = list.FirstOrDefault(t => t.ClientId == clientId);
                if (existing is not null) return Results.Ok(existing);
                var now = DateTimeOffset.UtcNow;
                var ticket = new Ticket
                {
                    Id = Guid.NewGuid(), ClientId = clientId, Number = store.NextTicketNumber(),
                    Subject = body["subject"]?.GetValue<string>() ?? "", Urgent = body["urgent"]?.GetValue<bool>() ?? false,
                    CreatedAt = now, UpdatedAt = now, HasScreenshot = body["screenshot"] is JsonObject,
                    Page = body["page"]?.GetValue<string>() ?? "",
                };
                ticket.Messages.Add(new Message(Guid.NewGuid(), "client", body["operatorCode"]?.GetValue<string>() ?? "",
                    body["message"]?.GetValue<string>() ?? "", now));
                list.Add(ticket);
                return Results.Ok(ticket);
            }
        });
        app.MapGet("/api/devices/{id:guid}/support-tickets", (Guid id) =>
        {
            var list = store.Tickets.GetOrAdd(id, _ => []);
            lock (list)
                return Results.Ok(list.Select(t => new
                {
                    t.Id, t.Number, t.Subject, t.Urgent, t.Status, t.CreatedAt, t.UpdatedAt, t.LastFrom, t.MessageCount, t.Unread,
                }).ToList());
        });
        app.MapGet("/api/devices/{id:guid}/support-tickets/{ticketId:guid}", (Guid id, Guid ticketId) =>
        {
            var ticket = store.Tickets.GetOrAdd(id, _ => []).FirstOrDefault(t => t.Id == ticketId);
            return ticket is null ? Results.NotFound(new { error = "Kërkesa nuk gjendet." }) : Results.Ok(ticket);
        });
        app.MapPost("/api/devices/{id:guid}/support-tickets/{ticketId:guid}/messages", (Guid id, Guid ticketId, JsonObject body) =>
        {
            var ticket = store.Tickets.GetOrAdd(id, _ => []).FirstOrDefault(t => t.Id == ticketId);
            if (ticket is null) return Results.NotFound(new { error = "Kërkesa nuk gjendet." });
            lock (ticket)
            {
                // The reply's client id makes a resend land on the message already kept.
                var messageId = Guid.TryParse(body["clientId"]?.GetValue<string>(), out var m) ? m : Guid.NewGuid();
                if (ticket.Messages.Any(x => x.Id == messageId)) return Results.Ok(ticket);
                ticket.Messages.Add(new Message(messageId, "client", "", body["message"]?.GetValue<string>() ?? "", DateTimeOffset.UtcNow));
                ticket.UpdatedAt = DateTimeOffset.UtcNow;
                ticket.LastFrom = "client";
            }
            return Results.Ok(ticket);
        });

        // ---- Notifications ----------------------------------------------------------------
        // Each device gets its own copy of the notices in the settings, to read and mark read.
        List<Notification> NotificationsOf(Guid id) => store.Notifications.GetOrAdd(id, _ =>
            notificationsSeed.Select(n => new Notification
            {
                Id = Guid.NewGuid(), Kind = n.Kind, Severity = n.Severity, Title = n.Title, Body = n.Body,
                Version = n.Version, Mandatory = n.Mandatory, CreatedAt = DateTimeOffset.UtcNow,
            }).ToList());
        app.MapGet("/api/devices/{id:guid}/notifications", (Guid id) => Results.Ok(NotificationsOf(id)));
        app.MapPost("/api/devices/{id:guid}/notifications/{notificationId:guid}/read", (Guid id, Guid notificationId) =>
        {
            var notification = NotificationsOf(id).FirstOrDefault(n => n.Id == notificationId);
            if (notification is null) return Results.NotFound(new { error = "Njoftimi nuk gjendet." });
            notification.ReadAt = DateTimeOffset.UtcNow;
            return Results.Ok(notification);
        });

        // ---- Partner registry -------------------------------------------------------------
        app.MapGet("/api/devices/{id:guid}/registry/{nui}", (Guid id, string nui) =>
            store.Registry.TryGetValue(nui, out var business)
                ? Results.Ok(business)
                : Results.NotFound(new { error = "Biznesi nuk gjendet në regjistër." }));
        app.MapPost("/api/devices/{id:guid}/registry", (Guid id, JsonObject body) =>
        {
            var nui = body["nui"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(nui)) return Results.BadRequest(new { error = "NUI mungon." });
            var business = (JsonObject)body.DeepClone();
            business["checkedAt"] = DateTimeOffset.UtcNow;
            business["stale"] = false;
            store.Registry[nui.Trim()] = business;
            return Results.Ok(business);
        });

        // ---- OCR: cloud reading is not offered here; the agent then reads locally ----------
        app.Map("/ocr/{**rest}", () => Results.Json(new Refusal("Leximi në cloud nuk është i disponueshëm.", "ocr_unavailable"), statusCode: 503));
        return app;
    }
}
