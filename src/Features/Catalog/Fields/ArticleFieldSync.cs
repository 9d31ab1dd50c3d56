using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using TelvoBex.Cloud;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Catalog.Fields;

/// <summary>
/// Shpërndarja e katalogut të fushave nga shërbimi qendror.
///
/// <para>Kur versioni ndryshon, katalogu zëvendësohet i tëri — fushat, çelësat dhe
/// versioni. Vlerat në artikuj nuk fshihen kurrë nga një shpërndarje: një fushë që
/// kthehet i gjen vlerat aty ku i la.</para>
/// </summary>
public sealed class ArticleFieldSync
{
    private readonly ICloudClient _cloud;
    private readonly IFiscalKeyStore _keys;
    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;
    private readonly IOptions<CloudOptions> _options;

    public ArticleFieldSync(
        ICloudClient cloud,
        IFiscalKeyStore keys,
        TelradorDbContext db,
        ITelradorClock clock,
        IOptions<CloudOptions> options)
    {
        _cloud = cloud;
        _keys = keys;
        _db = db;
        _clock = clock;
        _options = options;
    }

    /// <returns>
    ///   <c>true</c> nëse katalogu u zëvendësua. <c>false</c> nëse nuk është i
    ///   konfiguruar, pajisja nuk njihet, ose versioni është i njëjti.
    /// </returns>
    public async Task<bool> PullAsync(CancellationToken ct = default)
    {
        if (!_options.Value.IsConfigured)
            return false;

        Guid? device = _keys.ReadMetadata()?.CloudDeviceId;

        if (device is null)
            return false;

        CloudArticleFields remote = await _cloud.GetArticleFieldsAsync(device.Value, ct);

        ArticleFieldSyncState? state = await _db.Set<ArticleFieldSyncState>()
            .OrderBy(x => x.Id)
            .FirstOrDefaultAsync(ct);

        // A first sync with no state row compares null with the remote version; a null remote
        // version then skips the apply.
        if (state?.Version == remote.Version)
            return false;

        return await ApplyAsync(remote, ct);
    }

    /// <summary>
    /// Zëvendëson katalogun brenda një transaksioni — nëse diçka dështon, nuk ruhet asgjë.
    /// </summary>
    internal async Task<bool> ApplyAsync(CloudArticleFields remote, CancellationToken ct)
    {
        // The deletes below run immediately against the database, so without this transaction a
        // failure would leave an empty catalogue.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // Katalogu zëvendësohet i tëri; vlerat në artikuj nuk fshihen.
        await _db.Set<ArticleFieldDefinition>().ExecuteDeleteAsync(ct);
        await _db.Set<ArticleAttributeSwitch>().ExecuteDeleteAsync(ct);

        int order = 0;

        // Entries lacking a key or label are skipped; SortOrder follows the remote order among the
        // kept ones, with no gaps.
        foreach (CloudArticleField item in remote.Fields ?? Array.Empty<CloudArticleField>())
        {
            if (string.IsNullOrWhiteSpace(item.Key) || string.IsNullOrWhiteSpace(item.Label))
                continue;

            _db.Set<ArticleFieldDefinition>().Add(new ArticleFieldDefinition
            {
                Key = item.Key,
                Label = item.Label,
                LabelSr = item.LabelSr,
                LabelEn = item.LabelEn,
                Type = item.Type is "number" or "date" or "bool" or "choice"
                    ? item.Type : "text",
                Unit = item.Unit,
                Options = item.Options is { Count: > 0 }
                    ? string.Join('\n', item.Options) : null,
                Required = item.Required,
                Searchable = item.Searchable,
                SortOrder = order++,
            });
        }

        // Distinct avoids a primary-key clash when the remote list repeats a key.
        foreach (string key in (remote.Attributes ?? Array.Empty<string>()).Distinct())
            _db.Set<ArticleAttributeSwitch>().Add(new ArticleAttributeSwitch { Key = key });

        ArticleFieldSyncState? state = await _db.Set<ArticleFieldSyncState>()
            .OrderBy(row => row.Id)
            .FirstOrDefaultAsync(ct);

        if (state is null)
            _db.Set<ArticleFieldSyncState>().Add(state = new ArticleFieldSyncState());

        state.Version = remote.Version;
        state.SyncedAt = _clock.UtcNow;

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // Cleared after commit so the context holds no tracked entities from the replaced
        // catalogue.
        _db.ChangeTracker.Clear();
        return true;
    }
}
