/*
 * Holds the fixed list of modules with their dependencies and works out which of a requested set
 * end up on. Resolve first keeps only known keys that the profile does not force off. It then
 * keeps dropping any module whose required module is missing until nothing changes, so a whole
 * chain of dependents switches off together. Find, an exact-key linear lookup, backs both Resolve
 * and the route guard in ModuleAccess.
 */
using TelvoBex.Hosting;

namespace TelvoBex.Features.Modules;

/// <summary>
/// Requires holds keys of other modules in All; Core feeds CoreKeys.
/// </summary>
public sealed record ModuleDefinition(
    string Key,
    string Name,
    string Description,
    IReadOnlyList<string> Requires,
    bool Core);

/// <summary>The modules of the agent. A module without one of its requirements on is off too.</summary>
public static class ModuleCatalog
{
    public static readonly IReadOnlyList<ModuleDefinition> All =
    [
        // Core.
        new("partners", "Partnerët", "Klientët dhe furnitorët me identitetin fiskal.", [], true),
        new("purchases", "Blerje", "Faturat hyrëse nga furnitorët.", ["partners", "stock"], true),
        new("stock", "Stoku", "Sasia dhe vlera, numërimi dhe humbjet.", [], true),
        new("sales-invoices", "Fatura shitjeje", "Faturat për blerësit dhe llogaritë bankare.", ["partners"], true),
        new("books", "Librat", "Libri i shitjes dhe libri i blerjes në shabllonin e ATK-së.", [], true),

        // Optional.
        new("tables", "Tavolinat", "Sallat, tavolinat dhe porositë; fletët për kuzhinë dhe bar.", [], false),
        new("ocr", "Leximi me AI", "Faturat e blerjes lexohen nga fotoja ose PDF-ja dhe plotësohen vetë. Me pagesë shtesë.", ["purchases"], false),
        new("pharmacy", "Farmaci", "Receta në arkë, regjistri i barnave të kontrolluara, zëvendësuesit dhe shitja me copë.", [], false),
        new("market", "Market", "Etiketat e peshoreve lexohen në arkë: artikulli dhe pesha ose çmimi dalin vetë.", [], false),
        new("invoice-designer", "Dizajneri i faturave", "Pjesët e faturës krah për krah dhe gjerësia e kolonave, me tërheqje. Shtesë që e jep DalroNix.", ["sales-invoices"], false),
        new("debts", "Borxhet", "Shitje me borxh për klientët e njohur: gjendja, kufiri dhe pagesat e mëvonshme.", ["partners"], false),
        new("fastfood", "FastFood", "Shtesat në arkë, numri i porosisë, ekrani i kuzhinës dhe ekrani i porosive gati.", [], false),
    ];

    public static ModuleDefinition? Find(string key) => All.FirstOrDefault(m => m.Key == key);

    /// <summary>
    /// Built once from All when the type initialises; with the current list it holds the five core
    /// keys.
    /// </summary>
    public static IReadOnlySet<string> CoreKeys { get; } =
        All.Where(m => m.Core).Select(m => m.Key).ToHashSet();

    /// <summary>Which of the given modules are on: unknown keys and those the profile forces off are dropped, and a
    /// module whose required module is off is off even when listed.</summary>
    public static IReadOnlySet<string> Resolve(IEnumerable<string> keys, AgentProfile? profile = null)
    {
        // A null profile forces nothing off, and `!= true` also treats a null result as not
        // forced. Duplicate keys collapse in the ordinal, case-sensitive set.
        var resolved = keys
            .Where(k => Find(k) is not null && profile?.IsModuleForcedOff(k) != true)
            .ToHashSet(StringComparer.Ordinal);

        // For example, with {ocr, purchases, partners} and no stock, purchases goes because it
        // needs stock. ocr may survive that pass, depending on set order, but the next pass
        // removes it, so the loop runs until a pass removes nothing.
        bool changed;
        do
        {
            changed = false;
            // ToList snapshots the set so it can be changed while iterating. The `!` holds because
            // only keys known to Find got in.
            foreach (var key in resolved.ToList().Where(key => Find(key)!.Requires.Any(r => !resolved.Contains(r))))
            {
                resolved.Remove(key);
                changed = true;
            }
        } while (changed);

        return resolved;
    }
}
