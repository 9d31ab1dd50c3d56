/*
 * Works out which catalog functions each operator is denied, and edits those denials. Two layers
 * are kept as one JSON blob in the first TillSettings row: a denied-key list per role and
 * per-operator allow/deny overrides. Effective merges the two layers, and admin and ATK roles are
 * never limited. LoadAsync parses the blob once per service instance, DeniedAsync caches each
 * operator's result, and SaveAsync writes the blob, replaces the parsed copy and clears the
 * per-operator cache. The setters validate all input, audit only real changes, save, then return
 * the rebuilt document.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Setup;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Permissions;

public sealed class PermissionService
{
    private readonly TelradorDbContext db;
    private readonly ITillSettingsService till;
    public const string Allow = "allow";
    public const string Deny = "deny";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Parsed blob, loaded on first use; after a save it is replaced by the object that was just
    /// written.
    /// </summary>
    private StoredPermissions? _stored;
    /// <summary>
    /// Denied sets keyed only by operator id, so a cached entry is returned whatever sessionRole a
    /// later call passes.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlySet<string>> _effective = new();
    public PermissionService(TelradorDbContext db, ITillSettingsService till) { this.db = db; this.till = till; }
    /// <summary>
    /// Both checks use the normalized role, so spelling variants that OperatorRoles maps to admin
    /// or ATK are also exempt.
    /// </summary>
    public static bool CanBeLimited(string role) => !OperatorRoles.IsAdmin(OperatorRoles.Normalize(role)) && !OperatorRoles.IsAtk(OperatorRoles.Normalize(role));
    /// <summary>
    /// Starts from the role's denied keys, then applies overrides: "allow" removes a key and "deny"
    /// adds one, in any letter case. Any other value changes nothing. Keys unknown to
    /// PermissionCatalog are dropped. Example, with all keys known: role denies {a,b} and overrides
    /// are {b:"Allow", c:"deny"}, giving {a,c}.
    /// </summary>
    public static IReadOnlySet<string> Effective(string role, IEnumerable<string>? roleDenied, IReadOnlyDictionary<string, string>? overrides)
    {
        HashSet<string> denied = new(StringComparer.Ordinal);
        // An exempt role gets the empty set, whatever the stored lists hold.
        if (!CanBeLimited(role)) return denied;
        foreach (string key in roleDenied ?? []) if (PermissionCatalog.IsKnown(key)) denied.Add(key);
        foreach (var (key, value) in overrides ?? new Dictionary<string, string>())
        {
            if (!PermissionCatalog.IsKnown(key)) continue;
            if (string.Equals(value, Allow, StringComparison.OrdinalIgnoreCase)) denied.Remove(key);
            else if (string.Equals(value, Deny, StringComparison.OrdinalIgnoreCase)) denied.Add(key);
        }
        return denied;
    }

    public async Task<IReadOnlySet<string>> DeniedAsync(Guid operatorId, string sessionRole, CancellationToken ct = default)
    {
        if (_effective.TryGetValue(operatorId, out IReadOnlySet<string>? cached)) return cached;
        // The role stored in the database wins; sessionRole is used only when no operator row is
        // found or its role is null.
        string? dbRole = await db.Operators.AsNoTracking().Where(x => x.Id == operatorId).Select(x => x.Role).FirstOrDefaultAsync(ct);
        string role = dbRole ?? sessionRole;
        StoredPermissions stored = await LoadAsync(ct);
        stored.Roles.TryGetValue(OperatorRoles.Normalize(role), out List<string>? roleDenied);
        // Operator entries are keyed by the Guid's default string form; Parse makes this
        // dictionary case-insensitive.
        stored.Operators.TryGetValue(operatorId.ToString(), out Dictionary<string, string>? overrides);
        IReadOnlySet<string> result = Effective(role, roleDenied, overrides);
        _effective[operatorId] = result;
        return result;
    }
    public async Task<bool> CanAsync(Guid operatorId, string sessionRole, string key, CancellationToken ct = default) => !(await DeniedAsync(operatorId, sessionRole, ct)).Contains(key);
    public async Task<EffectivePermissionsDto> EffectiveListAsync(Guid operatorId, string sessionRole, CancellationToken ct = default) => new([.. Ordered(await DeniedAsync(operatorId, sessionRole, ct))]);
    /// <summary>
    /// Returns keys in catalog order and leaves out keys the catalog does not list, so lists can be
    /// compared and shown consistently.
    /// </summary>
    private static List<string> Ordered(IEnumerable<string> keys) => PermissionCatalog.Catalog.Where(p => keys.Contains(p.Key)).Select(p => p.Key).ToList();

    public async Task<PermissionsDocumentDto> GetDocumentAsync(CancellationToken ct = default)
    {
        StoredPermissions stored = await LoadAsync(ct);
        Dictionary<string, RolePermissionsDto> roles = new(StringComparer.OrdinalIgnoreCase);
        // Only roles from the till's role list appear, so stored entries for roles missing from
        // that list are not shown.
        foreach (string role in await LimitableRolesAsync(ct)) roles[role] = new RolePermissionsDto(Ordered(stored.Roles.GetValueOrDefault(role) ?? []));
        // Operators are sorted by Code, and admin and ATK operators are left out.
        List<OperatorPermissionsDto> operators = [.. (await db.Operators.AsNoTracking().OrderBy(x => x.Code).ToListAsync(ct)).Where(o => CanBeLimited(o.Role)).Select(o => new OperatorPermissionsDto(o.Id, o.Name, OperatorRoles.Normalize(o.Role), Clean(stored.Operators.GetValueOrDefault(o.Id.ToString()))))];
        return new PermissionsDocumentDto([.. PermissionCatalog.Catalog.Select(p => new PermissionCatalogItemDto(p.Key, p.Screen, p.Label))], roles, operators);
    }

    /// <summary>
    /// The whole request is validated before anything is loaded or changed, so one bad role or key
    /// throws and nothing is saved. Within a role, duplicate keys are dropped.
    /// </summary>
    public async Task<PermissionsDocumentDto> SetRolesAsync(UpsertRolePermissionsRequest request, Guid? actorId, CancellationToken ct = default)
    {
        List<string> limitable = await LimitableRolesAsync(ct);
        Dictionary<string, List<string>> desired = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (roleId, payload) in request.Roles ?? new Dictionary<string, RolePermissionsDto>())
        {
            string role = OperatorRoles.Normalize(roleId);
            if (OperatorRoles.IsAdmin(role) || OperatorRoles.IsAtk(role)) throw new ArgumentException($"Roli '{roleId}' nuk mund të kufizohet (Admin, Administrator dhe ATK nuk kufizohen).");
            if (!limitable.Contains(role, StringComparer.OrdinalIgnoreCase)) throw new ArgumentException($"Roli '{roleId}' nuk ekziston.");
            List<string> denied = [];
            foreach (string key in payload?.Denied ?? [])
            {
                if (!PermissionCatalog.IsKnown(key)) throw new ArgumentException($"Funksioni '{key}' nuk ekziston.");
                if (!denied.Contains(key)) denied.Add(key);
            }
            // Entries are keyed by the till's spelling of the role, so two request keys that
            // normalize to the same role end with the later payload winning.
            desired[limitable.First(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase))] = denied;
        }
        StoredPermissions stored = await LoadAsync(ct);
        foreach (var (role, next) in desired)
        {
            List<string> current = Ordered(stored.Roles.GetValueOrDefault(role) ?? []);
            List<string> wanted = Ordered(next);
            // Both sides are in catalog order, so a request that only reorders keys counts as no
            // change and is not audited.
            if (wanted.SequenceEqual(current)) continue;
            // An empty list removes the role entry, which keeps the blob small.
            if (wanted.Count == 0) stored.Roles.Remove(role); else stored.Roles[role] = wanted;
            db.AuditLogs.Add(Audit("Permissions.Role", role, actorId, $"roli={role};para={string.Join(',', current)};pas={string.Join(',', wanted)}"));
        }
        // Saves even when nothing changed, which still updates UpdatedAt.
        await SaveAsync(stored, ct);
        return await GetDocumentAsync(ct);
    }

    public async Task<PermissionsDocumentDto> SetOperatorAsync(Guid operatorId, UpsertOperatorPermissionsRequest request, Guid? actorId, CancellationToken ct = default)
    {
        Operator target = await db.Operators.AsNoTracking().FirstOrDefaultAsync(x => x.Id == operatorId, ct) ?? throw new ArgumentException("Operatori nuk ekziston.");
        if (!CanBeLimited(target.Role)) throw new ArgumentException("Ky operator nuk mund të kufizohet (Admin, Administrator dhe ATK nuk kufizohen).");
        Dictionary<string, string> overrides = new(StringComparer.Ordinal);
        foreach (var (key, value) in request.Overrides ?? new Dictionary<string, string>())
        {
            if (!PermissionCatalog.IsKnown(key)) throw new ArgumentException($"Funksioni '{key}' nuk ekziston.");
            // Whitespace and case are normalized, so " Deny " is stored as "deny", and a blank
            // value means no override for that key.
            string state = (value ?? "").Trim().ToLowerInvariant();
            if (state == "") continue;
            if (state != Allow && state != Deny) throw new ArgumentException($"Vlera '{value}' për '{key}' duhet të jetë 'allow' ose 'deny'.");
            overrides[key] = state;
        }
        StoredPermissions stored = await LoadAsync(ct);
        // The stored side is lowercased by Clean and the new side already is, and both are in
        // catalog order, so SequenceEqual compares like with like.
        IReadOnlyDictionary<string, string> before = Clean(stored.Operators.GetValueOrDefault(operatorId.ToString()));
        IReadOnlyDictionary<string, string> after = Clean(overrides);
        if (!before.SequenceEqual(after))
        {
            // A new plain dictionary is stored because stored.Operators holds Dictionary values
            // rather than the read-only view.
            if (after.Count == 0) stored.Operators.Remove(operatorId.ToString()); else stored.Operators[operatorId.ToString()] = after.ToDictionary(x => x.Key, x => x.Value);
            db.AuditLogs.Add(Audit("Permissions.Operator", operatorId.ToString(), actorId, $"operatori={target.Code};para={Describe(before)};pas={Describe(after)}"));
        }
        await SaveAsync(stored, ct);
        return await GetDocumentAsync(ct);
    }

    private async Task<List<string>> LimitableRolesAsync(CancellationToken ct) => [.. (await till.GetRoleAccessAsync(ct)).Roles.Select(r => OperatorRoles.Normalize(r.Id)).Where(CanBeLimited).Distinct(StringComparer.OrdinalIgnoreCase)];
    /// <summary>
    /// Returns an empty map for null input and lowercases the values read from storage.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Clean(Dictionary<string, string>? overrides) => PermissionCatalog.Catalog.Where(p => overrides is not null && overrides.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => overrides![p.Key].ToLowerInvariant());
    /// <summary>
    /// Reorders the keys into catalog order and keeps the values unchanged.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Clean(IReadOnlyDictionary<string, string> overrides) => PermissionCatalog.Catalog.Where(p => overrides.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => overrides[p.Key]);
    private static string Describe(IReadOnlyDictionary<string, string> overrides) => string.Join(',', overrides.Select(x => x.Key + ":" + x.Value));
    /// <summary>
    /// The entity type is TillSettings because the permissions live in that row.
    /// </summary>
    private static AuditLog Audit(string action, string entityId, Guid? actorId, string details) => new() { Action = action, EntityType = nameof(TillSettings), EntityId = entityId, OperatorId = actorId, Details = details, At = DateTimeOffset.UtcNow };
    private async Task<StoredPermissions> LoadAsync(CancellationToken ct)
    {
        if (_stored is not null) return _stored;
        // Uses the first settings row by Id. With no row or an empty column, Parse yields empty
        // permissions.
        string? json = await db.TillSettings.AsNoTracking().OrderBy(x => x.Id).Select(x => x.PermissionsJson).FirstOrDefaultAsync(ct);
        _stored = Parse(json); return _stored;
    }
    private async Task SaveAsync(StoredPermissions stored, CancellationToken ct)
    {
        // This query is tracked, so the later assignments are persisted. A row is created when
        // none exists.
        TillSettings? row = await db.TillSettings.OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        if (row is null) { row = new TillSettings { Id = Guid.NewGuid() }; db.TillSettings.Add(row); }
        // When both layers are empty the column is set to null rather than an empty JSON object.
        row.PermissionsJson = stored.Roles.Count == 0 && stored.Operators.Count == 0 ? null : JsonSerializer.Serialize(stored, JsonOptions);
        // The caches change only after SaveChangesAsync succeeds, so a failed save leaves them as
        // they were.
        row.UpdatedAt = DateTimeOffset.UtcNow; await db.SaveChangesAsync(ct); _stored = stored; _effective.Clear();
    }
    private static StoredPermissions Parse(string? json)
    {
        // Malformed JSON is caught and treated as empty permissions rather than failing the
        // request.
        if (string.IsNullOrWhiteSpace(json)) return new StoredPermissions();
        try
        {
            StoredPermissions parsed = JsonSerializer.Deserialize<StoredPermissions>(json, JsonOptions) ?? new StoredPermissions();
            // Rebuilds both top-level maps with case-insensitive comparers, which the deserializer
            // does not set, and turns missing sections into empty maps.
            return new StoredPermissions { Roles = new(parsed.Roles ?? new Dictionary<string, List<string>>(), StringComparer.OrdinalIgnoreCase), Operators = new(parsed.Operators ?? new Dictionary<string, Dictionary<string, string>>(), StringComparer.OrdinalIgnoreCase) };
        }
        catch (JsonException) { return new StoredPermissions(); }
    }
    /// <summary>
    /// Serialized in camelCase as "roles" (role to denied keys) and "operators" (operator id to
    /// key/state overrides).
    /// </summary>
    private sealed class StoredPermissions { public Dictionary<string, List<string>> Roles { get; set; } = new(StringComparer.OrdinalIgnoreCase); public Dictionary<string, Dictionary<string, string>> Operators { get; set; } = new(StringComparer.OrdinalIgnoreCase); }
}
