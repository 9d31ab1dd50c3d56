/*
 * Seeds and refreshes reference data: VAT rates, units of measure and categories. SeedAsync first
 * inserts the VAT rates, but only into an empty table. It then runs FixUnitCodesAsync so that no
 * unit row still carries the KEH code. Next it matches the built-in unit and category lists
 * against existing rows by code and updates or adds them. The method can be called repeatedly,
 * because rows are found by code rather than always inserted.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Persistence;

/// <summary>Të dhënat e referencës: normat e TVSH-së, njësitë matëse dhe kategoritë.</summary>
public static class ReferenceDataSeeder
{
    /// <summary>
    /// Stages every change on the given context and commits it with one SaveChangesAsync at the
    /// end. FixUnitCodesAsync also saves partway through, and that save includes anything already
    /// staged.
    /// </summary>
    public static async Task SeedAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // If even one VAT rate exists, none of the four are added or corrected, so edited rates
        // are never overwritten here.
        if (!await db.VatRates.AnyAsync(ct))
        {
            db.VatRates.AddRange(
                new VatRate { Letter = "A", RatePercent = 0m, IsExempt = true },
                new VatRate { Letter = "C", RatePercent = 0m, IsExempt = false },
                new VatRate { Letter = "D", RatePercent = 8m, IsExempt = false },
                new VatRate { Letter = "E", RatePercent = 18m, IsExempt = false });
        }

        // Must run before existingUnits is loaded. Otherwise a KEH row renamed to KWH would be
        // missed, and a second KWH row would be added below. Its SaveChangesAsync also commits the
        // VAT rates added above whenever a KEH row exists.
        await FixUnitCodesAsync(db, ct);

        // The case-insensitive comparer means a stored "kwh" matches the list's "KWH", so no
        // duplicate is added. Two stored codes that differ only in case make ToDictionaryAsync
        // throw.
        var existingUnits = await db.UnitsOfMeasure
            .ToDictionaryAsync(x => x.Code, StringComparer.OrdinalIgnoreCase, ct);

        foreach (var u in Units)
        {
            // Only Name and Description are copied onto a matched row. Its stored Code, including
            // its casing, is kept. Rows whose codes are not in the list are left alone.
            if (existingUnits.TryGetValue(u.Code, out var existing))
            {
                existing.Name = u.Name;
                // For M4 and PRQ the list description is null, so any stored description for those
                // codes is cleared.
                existing.Description = u.Description;
            }
            else
            {
                // Units builds new instances on every access, so each entity added here is a fresh
                // object that the context can track.
                db.UnitsOfMeasure.Add(u);
            }
        }

        // The same upsert-by-code rule applies to categories. The unit code PAL and the category
        // code PAL live in separate tables and do not collide.
        var existingCategories = await db.Categories
            .ToDictionaryAsync(x => x.Code, StringComparer.OrdinalIgnoreCase, ct);

        foreach (var c in Categories)
        {
            if (existingCategories.TryGetValue(c.Code, out var existing))
            {
                existing.Name = c.Name;
                existing.Description = c.Description;
            }
            else
            {
                db.Categories.Add(c);
            }
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Kodi i vjetër KEH zëvendësohet me KWH.
    /// </summary>
    private static async Task FixUnitCodesAsync(TelradorDbContext db, CancellationToken ct)
    {
        // Does nothing when no unit has the code KEH.
        var old = await db.UnitsOfMeasure.FirstOrDefaultAsync(x => x.Code == "KEH", ct);
        if (old == null) return;

        // When a KWH unit already exists, the KEH row is deleted rather than renamed, which avoids
        // two units with the same code.
        if (await db.UnitsOfMeasure.AnyAsync(x => x.Code == "KWH", ct))
        {
            db.UnitsOfMeasure.Remove(old);
        }
        else
        {
            // Renames the tracked row in place. The change reaches the database at the
            // SaveChangesAsync below.
            old.Code = "KWH";
        }

        // ExecuteUpdateAsync sends its UPDATE straight away as a separate statement. It does not
        // go through the change tracker or the later SaveChangesAsync. Articles therefore point at
        // KWH before the unit removal or rename is saved.
        await db.Articles
            .Where(x => x.UnitCode == "KEH")
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.UnitCode, "KWH"), ct);

        // Saves the removal or rename so that SeedAsync's following query sees KWH in the stored
        // data.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// An expression-bodied property, so every read allocates a new array of new, untracked
    /// entities. Codes in this list are unique, and SeedAsync uses them as match keys.
    /// </summary>
    private static UnitOfMeasure[] Units => new[]
    {
        U("EA", "Një (njësi)", "Pjesë individuale"),
        U("CP", "Copë", "Pjesë identike"),
        U("LTR", "Litër", "Matje e lëndës në gjendje të lëngët"),
        U("SEC", "Sekondë", "Njësi matëse e kohës"),
        U("MIN", "Minutë", "Njësi matëse e kohës"),
        U("HUR", "Orë", "Njësi matëse e kohës"),
        U("DAY", "Ditë", "Njësi matëse e kohës"),
        U("MON", "Muaj", "Njësi matëse e kohës"),
        U("ANN", "Vite", "Njësi matëse e kohës"),
        U("KGB", "Kilogram bruto", "Njësi matëse e peshës me paketim"),
        U("KGN", "Kilogram neto", "Njësi matëse e peshës vetëm përmbajtja"),
        U("TN", "ton", "Njësi matëse e peshës"),
        U("GRM", "Gram", "Njësi matëse e peshës"),
        U("M4", "Vlerë monetare", null),
        U("UDH", "udhëtim", "Udhëtim nga një vend në vendin tjetër"),
        U("KMT", "km", "Njësi matëse e largësisë"),
        U("LM", "metër linear", "Njësi matëse e gjatësisë"),
        U("MTS", "m2", "Njësi matëse e sipërfaqes"),
        U("MTV", "m3", "Njësi matëse e vëllimit"),
        U("MSK", "m/s2", "Njësi matëse e largësisë"),
        U("KWH", "kWh", "Njësi matëse e fuqisë"),
        U("NFJ", "numri i fjalëve", "Njësi matëse e tekstit"),
        U("NFQ", "numri i faqeve", "Njësi matëse e largësisë"),
        U("PRQ", "përqindje për njëqind", null),
        U("DP", "ditë pune", "Njësi matëse e kohës"),
        U("OP", "orë pune", "Njësi matëse e kohës"),
        U("PRD", "përdorim", "Njësi matëse për numrin e përdorimeve"),
        U("PAL", "palë", "Njësi matëse"),
        U("XBX", "kuti", "Njësi matëse"),
        U("PK", "pako", "Njësi matëse"),
        U("SET", "set", "Njësi matëse"),
    };

    /// <summary>
    /// Rebuilt on each access like Units. Each code is unique and is the key SeedAsync matches on.
    /// </summary>
    private static Category[] Categories => new[]
    {
        C("TT", "Te Tjera", "Te Tjera"),
        C("UR", "Ushqim Restorani", "Ushqim Restorani te krijuar ne kuzhinen e tyre"),
        C("AU", "Artikuj Ushqimore", "Artikuj Ushqimore nge nga dyqanet me pakice"),
        C("VM", "Vashmbathje", "Artikuj Vashmbathje, Tesha, Kepuce, nga dyqanet me pakice"),
        C("KO", "Kozmetike", "Kozmetike, Materiale per zbukurim"),
        C("AP", "Auto Pjese", "Auto Pjese ,nga auto sevriset dhe dyqanet e auto pjeseve"),
        C("BM", "Barna Mjeksore", "Barna mjeksore, Ilaqe"),
        C("PM", "Paisje Medicionale", "Paisje Medicionale, aparatura te ndryshme medicionale"),
        C("PP", "Peme dhe Perime", "Peme dhe Perime"),
        C("PE", "Paisje Elektronike", "Paisje elektronie, Auido Video Paisje"),
        C("PS", "Paisje Shtepiake", "Paisje shtepiake, Frigorifera, Friza, Thithse Pluhuri, Shporeta, Paisje kuzhine shtepijake,etj"),
        C("PB", "Paisje Bujqesore", "Paisje Bujqesore, Makineri Bujqesore"),
        C("BB", "Barna Bujqesore", "Barna Bujqesore"),
        C("KB", "Karburante", "Karburante,Te gjitha llojet e Naftes dhe te Benzines"),
        C("EE", "Energji Elektrike", "Energji Elektrike"),
        C("PSE", "Paisje Speciale Elektrike", "Paisje Speciale Elektrike"),
        C("SM", "Sherbime Medicionale", "Sherbime Medicionale"),
        C("SJ", "Sherbime Juridike", "Sherbime Juridike"),
        C("ST", "Sherbime Tjera", "Sherbime Tjera"),
        C("SK", "Sherbime Kontabiliteti", "Sherbime Kontabiliteti"),
        C("SMK", "Sherbime Mekanike", "Sherbime Mekanike"),
        C("STR", "Sherbime Transporti", "Sherbime Transporti"),
        C("PI", "Paisje Industriale", "Paisje Industriale, Makineri"),
        C("PT", "Paisje Transporti", "Mjete Transporti, Autobus, Kamiona, Vetura"),
        C("SEA", "Shërbimet edukative arsimore", "Shërbimet edukative arsimore"),
        C("KS", "Klubet sportive", "Klubet sportive"),
        C("MN", "Material ndërtimor", "Tregtia me pakicë e materialit ndërtimor"),
        C("SHN", "Shërbimet ndërtimore", "Shërbimet ndërtimore"),
        C("SDG", "Shtypi dhe dizajni grafik", "Shtypi dhe dizajni grafik"),
        C("HT", "Hoteleria dhe Turizmi", "Hoteleria dhe Turizmi"),
        C("SHB", "Shërbimet Bankare", "Shërbimet Bankare"),
        C("STI", "Shërbimet e TI", "Shërbimet e TI"),
        C("SHT", "Shërbime të Telekomunikimit", "Shërbime të Telekomunikimit"),
        C("PBS", "Prodhimi Bimor dhe Shtazor", "Tregtia me pakicë e luleve, bimëve, farërave, plehrave artificialë, kafshëve përkdhelëse dhe ushqimi i tyre, në dyqane të specializuara"),
        C("MPM", "Mishi dhe produkt i mishit", "Tregtia me pakicë e mishit dhe produkteve të mishit në dyqane të specializuara"),
        C("PML", "Mielli dhe produktet e miellit si Buka, byreku, etj", "Mielli dhe produktet e miellit si Buka, byreku… (ATK: PM; lokalisht PML, te SIATK dërgohet PM)"),
        C("PPD", "Prodhimi i produkteve të Drurit", "Prodhimi i produkteve të Drurit"),
        C("PPH", "Prodhimi i produkteve të Hekurit", "Prodhimi i produkteve të Hekurit"),
        C("PPP", "Prodhimi i produkteve të Plastikës", "Prodhimi i produkteve të Plastikës"),
        C("PPA", "Prodhimi i produkteve të Aluminit", "Prodhimi i produkteve të Aluminit"),
        C("PHN", "Pajisje hidraulike dhe të ngrohjes", "Pajisje hidraulike dhe të ngrohjes"),
        C("SHH", "Shërbimet hidraulike", "Shërbimet hidraulike"),
        C("SUA", "Sherbime udhetimi, akomodimi", "Agjencionet e udhëtimeve, Sherbime udhetimi, akomodimi"),
        C("SHZ", "sherbime te zbukurimit", "Sallonet e floktarisë dhe trajtimet e tjera të bukurisë, ondulim, etj"),
        C("PJA", "Pijet jo alkoolike", "Pijet jo alkoolike"),
        C("PAL", "Pijet alkoolike", "Pijet alkoolike"),
        C("DUH", "Duhani", "Duhani"),
        C("SHM", "Sherbime Marketingu", "Agjencitë për publicitet"),
        C("PRO", "Prodhimtaria", "Prodhimtaria"),
        C("SFV", "shpërndarja e filmave, videove dhe programeve televizive", "Aktivitetet e shpërndarjes së filmave, videove dhe programeve televizive"),
        C("BSH", "Blegtoria dhe Shpezëtaria", "Blegtoria dhe Shpezëtaria"),
        C("RPK", "Riparimi i pajisjeve të komunikimit", "Riparimi i pajisjeve të komunikimit"),
        C("PTI", "PC, Llaptop,", "Paisje Teknologjis Informative"),
    };

    /// <summary>
    /// Description may be null for a unit. Id and any other properties keep their defaults.
    /// </summary>
    private static UnitOfMeasure U(string code, string name, string? description) => new()
    {
        Code = code,
        Name = name,
        Description = description
    };

    /// <summary>
    /// Unlike U, this takes a non-nullable description, and every entry in Categories supplies one.
    /// </summary>
    private static Category C(string code, string name, string description) => new()
    {
        Code = code,
        Name = name,
        Description = description
    };
}
