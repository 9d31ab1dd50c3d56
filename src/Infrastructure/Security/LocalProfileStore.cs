/*
 * Decides where each local POS profile keeps its data and keys, and which profile is active.
 * `Open` resolves the legacy data, machine-key and profiles directories, reads `active.json`, and
 * builds the store. `DataDirectoryFor` and `MachineKeyDirectoryFor` map the default id to the
 * legacy directories and any other id to folders under `ProfilesRoot`. `List`, `Create`,
 * `Activate` and `RememberActive` share `_gate` and the `ActiveId` state. `ReadRecord` falls back
 * to a profile's `pki-metadata.json` when its profile JSON is missing or unreadable.
 */
using System.Text;
using System.Text.Json;
using TelvoBex.Hosting;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// Profilet lokale të POS-it. Secili profil ka direktorinë e vet të të dhënave
/// dhe direktorinë e vet të çelësave. Profili "default" përdor direktoritë ekzistuese.
/// 
/// Layout:
/// <code>
/// {ProfilesRoot}\active.json
/// {ProfilesRoot}\default.json
/// {ProfilesRoot}\{id}\profile.json        { Label, CreatedAtUtc }
/// {ProfilesRoot}\{id}\data\               DataDirectory për atë profil
/// {ProfilesRoot}\{id}\machine-keys\       MachineKeyDirectory për profil
/// </code>
/// </summary>
public sealed class LocalProfileStore
{
    /// <summary>
    /// The default id never gets a subfolder: it maps to the legacy directories and to
    /// `default.json` directly under `ProfilesRoot`.
    /// </summary>
    public const string DefaultId = "default";

    /// <summary>
    /// Serializes `List`, `Create`, `Activate` and `RememberActive` on this instance, so the
    /// `ActiveId` change and the `active.json` write in `SetActiveUnlocked` happen together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Only used by `CreateDataDirectory` to choose between the default database file and the
    /// accounting one.
    /// </summary>
    private readonly AgentProfile _profile;

    private LocalProfileStore(string profilesRoot, string legacyDataDirectory,
                              string legacyMachineKeyDirectory, string activeId,
                              AgentProfile profile)
    {
        _profile = profile;
        ProfilesRoot            = profilesRoot;
        LegacyDataDirectory     = legacyDataDirectory;
        LegacyMachineKeyDirectory = legacyMachineKeyDirectory;
        // A null or unsafe id falls back to the default profile instead of failing.
        ActiveId                = NormalizeId(activeId) ?? DefaultId;
    }

    /// <summary>
    /// Krijon store-in dhe lexon profilin aktiv. Rrënja e të dhënave merret nga
    /// <c>Agent:DataDirectory</c>.
    /// </summary>
    public static LocalProfileStore Open(Microsoft.Extensions.Hosting.IHostEnvironment env,
                                         TelvoBexOptions agent,
                                         AgentProfile? profile = null)
    {
        // With no profile given, `Open` treats the store as the full profile, which skips the
        // accounting redirect below.
        profile ??= AgentProfile.Full;
        var userRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // Profili i kontabilitetit: vlera bosh ose "data" zhvendoset nën LocalApplicationData.
        var rawDataDir = agent.DataDirectory;
        if (profile.IsAccounting &&
            (string.IsNullOrWhiteSpace(rawDataDir) ||
             rawDataDir.Trim().Equals("data", StringComparison.OrdinalIgnoreCase)))
        {
            // Example: an empty or "data" setting becomes
            // `LocalApplicationData\{FolderName}\data`, not a folder under the content root.
            rawDataDir = Path.Combine(userRoot, profile.FolderName, "data");
        }

        var dataDirectory = LocalDataDirectory.Resolve(rawDataDir, env.ContentRootPath, "data");

        // When no machine-key directory is configured, it becomes
        // `LocalApplicationData\{FolderName}` itself, with no "machine-keys" segment.
        var machineKeyDirectory = string.IsNullOrWhiteSpace(agent.MachineKeyDirectory)
            ? Path.Combine(userRoot, profile.FolderName)
            : LocalDataDirectory.Resolve(agent.MachineKeyDirectory, env.ContentRootPath, "machine-keys");

        // Example: data directory `C:\app\data` gives parent `C:\app`, so the default profiles
        // root is `C:\app\profiles`. If the data directory has no parent, the content root is
        // used.
        var parent = Directory.GetParent(dataDirectory)?.FullName ?? env.ContentRootPath;
        var profilesRoot = string.IsNullOrWhiteSpace(agent.ProfilesRoot)
            ? Path.Combine(parent, "profiles")
            : LocalDataDirectory.Resolve(agent.ProfilesRoot, env.ContentRootPath, "profiles");

        // Receives the three resolved directories before any of them is created on disk.
        ProfileDataGuard.Check(profile, env.ContentRootPath,
            [dataDirectory, machineKeyDirectory, profilesRoot]);

        Directory.CreateDirectory(profilesRoot);
        Directory.CreateDirectory(dataDirectory);
        Directory.CreateDirectory(machineKeyDirectory);

        var pointerFile = ActivePointerPath(profilesRoot);
        var activeId    = DefaultId;

        // Runs before the pointer file is read or created.
        TelvoBex.Infrastructure.Security.DataFileAccess.ThrowIfDenied(pointerFile);

        if (File.Exists(pointerFile))
        {
            try
            {
                var pointer = JsonSerializer.Deserialize<ActivePointer>(File.ReadAllText(pointerFile), Json);
                // A pointer whose id fails `IsSafeId` is ignored, and the store opens on the
                // default profile.
                if (pointer is not null && IsSafeId(pointer.Id))
                    activeId = pointer.Id.Trim();
            }
            catch (JsonException)
            {
                // Malformed pointer JSON also falls back to default. The file is left as it is and
                // is only rewritten on the next activation.
                activeId = DefaultId;
            }
        }
        else
        {
            // A missing pointer is created at once, so later opens find an explicit default.
            WriteJson(pointerFile, new ActivePointer(DefaultId));
        }

        var store = new LocalProfileStore(profilesRoot, dataDirectory, machineKeyDirectory,
            activeId, profile);

        // Claims the active profile's directories. These differ from the legacy ones whenever a
        // non-default profile is active.
        ProfileDataGuard.Claim(profile,
            [store.ActiveDataDirectory, store.ActiveMachineKeyDirectory]);
        return store;
    }

    public string ProfilesRoot { get; }
    public string LegacyDataDirectory { get; }
    public string LegacyMachineKeyDirectory { get; }

    public string ActiveId { get; private set; }

    public string ActiveDataDirectory => DataDirectoryFor(ActiveId);
    public string ActiveMachineKeyDirectory => MachineKeyDirectoryFor(ActiveId);

    /// <summary>
    /// Krijon <see cref="LocalDataDirectory"/> për profilin aktiv.
    /// </summary>
    public LocalDataDirectory CreateDataDirectory()
    {
        // Non-accounting profiles use the default telrador.db inside the active data directory.
        if (!_profile.IsAccounting)
            return new LocalDataDirectory(ActiveDataDirectory, ActiveMachineKeyDirectory);

        // Accounting profiles replace the default `telrador.db` with the guard's accounting file
        // name, still inside the active data directory.
        var accountingDatabasePath = Path.Combine(
            ActiveDataDirectory,
            ProfileDataGuard.AccountingDatabaseFile);

        return new LocalDataDirectory(
            ActiveDataDirectory,
            ActiveMachineKeyDirectory,
            accountingDatabasePath);
    }

    public IReadOnlyList<LocalProfileInfo> List()
    {
        lock (_gate)
        {
            // The default profile is always listed, even when `ProfilesRoot` does not exist or
            // `default.json` is absent.
            var results = new List<LocalProfileInfo> { ReadInfo(DefaultId) };
            if (!Directory.Exists(ProfilesRoot))
                return results;

            foreach (var dir in Directory.EnumerateDirectories(ProfilesRoot))
            {
                var id = Path.GetFileName(dir);
                // Folders with unsafe names, or a folder named "default", are skipped so the
                // default entry is not listed twice.
                if (!IsSafeId(id) || id.Equals(DefaultId, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A folder without `profile.json` is not treated as a profile, even if it holds
                // data.
                if (!File.Exists(ProfileJsonPath(id)))
                    continue;
                results.Add(ReadInfo(id));
            }

            // Default comes first, then oldest first. Records rebuilt from metadata carry
            // `UnixEpoch` as their creation time, so they sort ahead of created profiles.
            return results
                .OrderBy(p => p.Id == DefaultId ? 0 : 1)
                .ThenBy(p => p.CreatedAtUtc)
                .ToList();
        }
    }

    public LocalProfileInfo Create(string? label)
    {
        lock (_gate)
        {
            // Ids are never reused or supplied by the caller. Each new profile gets a fresh random
            // id.
            var id = NewId();
            var data = DataDirectoryFor(id);
            var keys = MachineKeyDirectoryFor(id);

            Directory.CreateDirectory(data);
            Directory.CreateDirectory(keys);

            // Labels are trimmed and cut to 80 characters. A blank label becomes local time, for
            // example "POS 2024-05-01 14:30".
            var seed = new LocalProfileRecord(
                id,
                SanitizeLabel(label) ?? $"POS {DateTime.Now:yyyy-MM-dd HH:mm}",
                DateTimeOffset.UtcNow,
                null,
                null,
                null);

            WriteJson(ProfileJsonPath(id), seed);
            // A newly created profile becomes active immediately, and `active.json` is rewritten.
            SetActiveUnlocked(id);
            return ToInfo(seed, id);
        }
    }

    public LocalProfileInfo Activate(string id)
    {
        lock (_gate)
        {
            // Ids are trimmed and lowercased, so " P-AB12 " activates "p-ab12". Any character
            // outside [a-z0-9-] throws.
            var normalized = NormalizeId(id) ?? throw new ArgumentException("Profile id is invalid.");
            // Default can be activated without `default.json`. Any other id must already have its
            // `profile.json`.
            if (normalized != DefaultId && !File.Exists(ProfileJsonPath(normalized)))
                throw new InvalidOperationException($"Profile '{normalized}' does not exist.");

            SetActiveUnlocked(normalized);
            return ReadInfo(normalized);
        }
    }

    /// <summary>Ruan identitetin fiskal të profilit aktiv.</summary>
    public void RememberActive(ulong nui, ulong posId, string businessName)
    {
        lock (_gate)
        {
            var record = ReadRecord(ActiveId);
            // `Nui` and `PosId` are always overwritten. A blank business name keeps both the old
            // name and the old label. Otherwise the label becomes, for example, "Shop · POS 7".
            var updated = record with
            {
                Nui = nui,
                PosId = posId,
                BusinessName = string.IsNullOrWhiteSpace(businessName) ? record.BusinessName : businessName.Trim(),
                Label = string.IsNullOrWhiteSpace(businessName)
                    ? record.Label
                    : $"{businessName.Trim()} · POS {posId}"
            };

            // For the default profile this creates `default.json` when it did not exist, because
            // `ReadRecord` first rebuilt the record from metadata.
            WriteJson(ProfileJsonPath(ActiveId), updated);
        }
    }

    /// <summary>Propozon numrin e parë të lirë të POS-it.</summary>
    public ulong SuggestUnusedPosId(ulong fallback)
    {
        // Takes its snapshot through `List`, which holds `_gate` only while listing.
        var taken = new HashSet<ulong>();
        foreach (var profile in List())
        {
            if (profile.PosId is > 0) taken.Add(profile.PosId.Value);
        }

        // Example: with taken {2, 3} and fallback 0, the candidate goes 2 → 3 → 4, and 4 is
        // returned. The loop stops at 1,000,000 even if that value is taken.
        var candidate = fallback == 0 ? 2UL : fallback;
        while (taken.Contains(candidate) && candidate < 1_000_000)
            candidate++;
        return candidate;
    }

    public string DataDirectoryFor(string id)
    {
        // An invalid id silently resolves to the legacy directories rather than throwing.
        var normalized = NormalizeId(id) ?? DefaultId;
        return normalized == DefaultId
            ? LegacyDataDirectory
            : Path.Combine(ProfilesRoot, normalized, "data");
    }

    public string MachineKeyDirectoryFor(string id)
    {
        var normalized = NormalizeId(id) ?? DefaultId;
        return normalized == DefaultId
            ? LegacyMachineKeyDirectory
            : Path.Combine(ProfilesRoot, normalized, "machine-keys");
    }

    public static bool IsSafeId(string? id)
    {
        // The check allows only lowercase ASCII letters, digits and '-', up to 40 characters. This
        // keeps an id a single path segment under `ProfilesRoot`.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 40)
            return false;

        foreach (var ch in id)
        {
            if (!(char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch) || ch == '-'))
                return false;
        }

        return id != "." && id != "..";
    }

    /// <summary>
    /// "Unlocked" means the caller must already hold `_gate`. The pointer is written before the
    /// directories are created.
    /// </summary>
    private void SetActiveUnlocked(string id)
    {
        ActiveId = id;
        WriteJson(ActivePointerPath(ProfilesRoot), new ActivePointer(id));
        Directory.CreateDirectory(DataDirectoryFor(id));
        Directory.CreateDirectory(MachineKeyDirectoryFor(id));
    }

    private LocalProfileInfo ReadInfo(string id)
    {
        var record = ReadRecord(id);
        return ToInfo(record, id);
    }

    /// <summary>
    /// `IsActive` reflects `ActiveId` at the moment of the call. Returned infos do not follow later
    /// activations.
    /// </summary>
    private LocalProfileInfo ToInfo(LocalProfileRecord record, string id) => new(
        id, record.Label, id == ActiveId, id == DefaultId, record.CreatedAtUtc,
        record.Nui, record.PosId, record.BusinessName);

    private LocalProfileRecord ReadRecord(string id)
    {
        var jsonPath = ProfileJsonPath(id);
        if (File.Exists(jsonPath))
        {
            try
            {
                // A stored record is accepted only if its own `Id` is safe. The folder id then
                // replaces it, so a copied `profile.json` reports the folder it sits in.
                var loaded = JsonSerializer.Deserialize<LocalProfileRecord>(File.ReadAllText(jsonPath), Json);
                if (loaded is not null && IsSafeId(loaded.Id))
                    return loaded with { Id = id };
            }
            catch (JsonException)
            {
                // Vazhdon me të dhënat nga pki-metadata.json.
            }
        }

        ulong? nui = null;
        ulong? posId = null;
        string? businessName = null;

        // The fallback reads the metadata inside that profile's data directory and accepts both
        // camelCase and PascalCase keys.
        var metadataPath = Path.Combine(DataDirectoryFor(id), "pki-metadata.json");
        if (File.Exists(metadataPath))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(metadataPath));
                var root = doc.RootElement;
                if (root.TryGetProperty("nui", out var nuiEl) && nuiEl.TryGetUInt64(out var nuiVal)) nui = nuiVal;
                else if (root.TryGetProperty("Nui", out nuiEl) && nuiEl.TryGetUInt64(out nuiVal)) nui = nuiVal;

                if (root.TryGetProperty("posId", out var posEl) && posEl.TryGetUInt64(out var posVal)) posId = posVal;
                else if (root.TryGetProperty("PosId", out posEl) && posEl.TryGetUInt64(out posVal)) posId = posVal;

                if (root.TryGetProperty("businessName", out var bnEl)) businessName = bnEl.GetString();
                else if (root.TryGetProperty("BusinessName", out bnEl)) businessName = bnEl.GetString();
            }
            catch (JsonException)
            {
                // Metadata e palexueshme: përdoren vlerat bazë.
            }
        }

        // Example: "Shop" with POS 3 gives "Shop · POS 3". With no POS or POS 0 it gives "Shop".
        // With no name it gives "POS kryesor" for the default profile, or otherwise the id.
        var label = !string.IsNullOrWhiteSpace(businessName)
            ? businessName.Trim() + (posId is > 0 ? $" · POS {posId}" : "")
            : id == DefaultId ? "POS kryesor" : id;

        return new LocalProfileRecord(id, label, DateTimeOffset.UnixEpoch, nui, posId, businessName);
    }

    private string ProfileJsonPath(string id)
    {
        return id == DefaultId
            ? Path.Combine(ProfilesRoot, "default.json")
            : Path.Combine(ProfilesRoot, id, "profile.json");
    }

    private static string ActivePointerPath(string profilesRoot)
        => Path.Combine(profilesRoot, "active.json");

    /// <summary>
    /// Example shape: "p-" plus the first 8 lowercase hex digits of a GUID, 10 characters in total,
    /// which passes `IsSafeId`.
    /// </summary>
    private static string NewId() => "p-" + Guid.NewGuid().ToString("N")[..8];

    private static string? NormalizeId(string? id)
    {
        var normalized = (id ?? "").Trim().ToLowerInvariant();
        return IsSafeId(normalized) ? normalized : null;
    }

    private static string? SanitizeLabel(string? label)
    {
        var trimmed = (label ?? "").Trim();
        if (trimmed.Length == 0)
            return null;
        return trimmed.Length > 80 ? trimmed[..80] : trimmed;
    }

    /// <summary>
    /// Creates the parent folder first, then writes UTF-8 without a BOM and with a trailing
    /// newline.
    /// </summary>
    private static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Json) + Environment.NewLine, Utf8NoBom);
    }

    /// <summary>
    /// Properties are written in camelCase and read case-insensitively. Null `Nui`, `PosId` and
    /// `BusinessName` are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private sealed record ActivePointer(string Id);

    private sealed record LocalProfileRecord(
        string Id,
        string Label,
        DateTimeOffset CreatedAtUtc,
        ulong? Nui = null,
        ulong? PosId = null,
        string? BusinessName = null);
}
