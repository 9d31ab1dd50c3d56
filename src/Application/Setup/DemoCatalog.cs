/*
 * Holds a fixed, in-memory list of demo articles and two helpers that turn a catalog entry into
 * stored values. Create builds the list once into the static Items property, and nothing here
 * changes it afterwards. The seeder in this document keys Items by Sku with ordinal comparison,
 * then writes PriceMinor of each euro price and VatFor of each letter onto the matching Article
 * row for one business. A position in the list sets only the order of entries; a stored row is
 * matched to its entry by Sku alone.
 */
namespace TelvoBex.Application.Setup;

/// <summary>
/// The demo demonstration catalog: a small, plausible Albanian shop assortment with a
/// per-item VAT letter, with the business's payer status applied at seed time
/// (non-VAT businesses get the C letter, VAT businesses get the item's own letter).
/// Prices stay in euros; callers convert to minor with <see cref="PriceMinor"/>
/// (half-away-from-zero).
/// </summary>
public static class DemoCatalog
{
    /// <summary>
    /// Immutable value type with positional fields, so two Items with equal field values compare
    /// equal. Euros is an amount in euros, never minor units, and VatLetter is the item's own
    /// letter before payer status is applied. The seeder copies UnitCode and CategoryCode into
    /// Article rows as they stand.
    /// </summary>
    public readonly record struct Item(
        string Sku, string Name, decimal Euros, string VatLetter, string UnitCode, string CategoryCode);

    /// <summary>
    /// Private positional factory that keeps the table below to one line per item. Its parameters
    /// follow the order of Item's constructor, and four of them are strings, so swapping vat, unit
    /// or category in a call still compiles and stores the wrong code.
    /// </summary>
    static Item I(string sku, string name, decimal euros, string vat, string unit, string category)
        => new(sku, name, euros, vat, unit, category);

    /// <summary>
    /// Each Sku must be unique under ordinal comparison, because the seeder calls ToDictionary on
    /// Sku, which throws ArgumentException on a duplicate key. The seeder also matches stored rows
    /// by exact Sku. Removing an entry here does not delete its rows: the next seed marks them
    /// inactive. Editing a name, price, letter, unit or category makes the next seed overwrite the
    /// stored row. Every price is written with two decimals, so PriceMinor gives a whole number
    /// without rounding: 2.49m × 10,000 = 24,900. Rounding matters only for finer inputs, such as
    /// 0.00005m, which gives 0.5 and rounds to 1.
    /// </summary>
    static Item[] Create() =>
    [
        // --- Kafene / food (UR) ---
        I("DEMO-KAFE", "Kafe e shprehur", 0.80m, "E", "EA", "UR"),
        I("DEMO-MACCHIATO", "Macchiato", 1.20m, "E", "EA", "UR"),
        I("DEMO-CAPPUCCINO", "Cappuccino", 1.40m, "E", "EA", "UR"),
        I("DEMO-CAJ-FILXHAN", "Çaj filxhan", 0.70m, "E", "EA", "UR"),
        I("DEMO-SENDVIC", "Sendviç pule", 2.20m, "E", "EA", "UR"),
        I("DEMO-QEBAPA", "Qebapa (pjesë)", 4.50m, "E", "EA", "UR"),
        I("DEMO-HAMBURGER", "Hamburger", 2.80m, "E", "EA", "UR"),
        I("DEMO-SUPE", "Supë e ditës", 1.80m, "E", "EA", "UR"),
        I("DEMO-PICA", "Pica feta", 1.90m, "E", "EA", "UR"),
        I("DEMO-SALLATE", "Sallatë shopska", 2.50m, "E", "EA", "UR"),

        // --- Grocery (AU) ---
        I("DEMO-VAJ-1L", "Vaj luledielli 1L", 2.49m, "E", "EA", "AU"),
        I("DEMO-SHEQER", "Sheqer 1kg", 1.19m, "D", "EA", "AU"),
        I("DEMO-KRIPE", "Kripë e imët 1kg", 0.45m, "D", "EA", "AU"),
        I("DEMO-ORIZ", "Oriz kokërrgjate 1kg", 1.49m, "D", "EA", "AU"),
        I("DEMO-MAKARONA", "Makarona 500g", 0.89m, "D", "EA", "AU"),
        I("DEMO-FASULE", "Fasule të thata 1kg", 1.79m, "D", "EA", "AU"),
        I("DEMO-AJVAR", "Ajvar shtëpie 690g", 2.49m, "E", "EA", "AU"),
        I("DEMO-SALCE", "Salcë domatesh 400g", 0.75m, "E", "EA", "AU"),
        I("DEMO-QUMESHT", "Qumësht 1L", 1.29m, "D", "LTR", "AU"),
        I("DEMO-KOS", "Kos 500g", 0.85m, "D", "EA", "AU"),
        I("DEMO-DJATHE", "Djathë i bardhë 500g", 3.20m, "D", "EA", "AU"),
        I("DEMO-VEZE", "Vezë 10 copë", 2.10m, "D", "PK", "AU"),
        I("DEMO-KAFE-PAKO", "Kafe e bluar 200g", 2.80m, "E", "EA", "AU"),
        I("DEMO-PATATINA", "Patatina 150g", 0.90m, "E", "EA", "AU"),

        // --- Fresh produce (PP) — per kg (KGN) ---
        I("DEMO-MOLLE", "Mollë (kg)", 1.40m, "D", "KGN", "PP"),
        I("DEMO-BANANE", "Banane (kg)", 1.80m, "D", "KGN", "PP"),
        I("DEMO-PORTOKALL", "Portokall (kg)", 1.50m, "D", "KGN", "PP"),
        I("DEMO-LIMON", "Limon (kg)", 1.90m, "D", "KGN", "PP"),
        I("DEMO-DOMATE", "Domate (kg)", 1.60m, "D", "KGN", "PP"),
        I("DEMO-KASTRAVEC", "Kastravec (kg)", 1.20m, "D", "KGN", "PP"),
        I("DEMO-SPEC", "Spec i kuq (kg)", 1.70m, "D", "KGN", "PP"),
        I("DEMO-QEPE", "Qepë (kg)", 0.80m, "D", "KGN", "PP"),
        I("DEMO-PATATE", "Patate (kg)", 0.70m, "D", "KGN", "PP"),
        I("DEMO-RRUSH", "Rrush (kg)", 2.20m, "D", "KGN", "PP"),
        I("DEMO-KARROTA", "Karrota (kg)", 0.90m, "D", "KGN", "PP"),
        I("DEMO-LAKER", "Lakër (kg)", 0.85m, "D", "KGN", "PP"),

        // --- Butcher — kg / per piece ---
        I("DEMO-VICI", "Mish viçi (kg)", 9.90m, "D", "KGN", "MPM"),
        I("DEMO-PULE", "Fileto pule (kg)", 4.50m, "D", "KGN", "MPM"),
        I("DEMO-SUXHUK", "Suxhuk (kg)", 6.50m, "D", "KGN", "MPM"),
        I("DEMO-SALLAN", "Sallan 100g", 1.80m, "D", "EA", "MPM"),
        I("DEMO-PROSHUTE", "Proshutë 100g", 2.40m, "D", "EA", "MPM"),
        I("DEMO-BLUAR", "Mish i bluar (kg)", 6.90m, "D", "KGN", "MPM"),

        // --- Bakery — per piece ---
        I("DEMO-BUKE", "Bukë e bardhë 600g", 0.60m, "D", "EA", "PML"),
        I("DEMO-BUKE-ZEZE", "Bukë e zezë 600g", 0.75m, "D", "EA", "PML"),
        I("DEMO-BYREK", "Byrek me djathë", 1.20m, "D", "EA", "PML"),
        I("DEMO-SIMITE", "Simite", 0.40m, "D", "EA", "PML"),
        I("DEMO-KROASAN", "Kroasan", 0.70m, "D", "EA", "PML"),
        I("DEMO-KIFLE", "Kifle", 0.35m, "D", "EA", "PML"),
        I("DEMO-PITA", "Pita me spinaq", 0.90m, "D", "EA", "PML"),
        I("DEMO-MIELL", "Miell i bardhë 1kg", 0.95m, "D", "EA", "PML"),

        // --- Beverages (PJA) ---
        I("DEMO-UJE", "Ujë 0.5L", 0.40m, "E", "EA", "PJA"),
        I("DEMO-UJE-15", "Ujë 1.5L", 0.55m, "E", "EA", "PJA"),
        I("DEMO-COLA-33", "Pije cola 0.33L", 0.70m, "E", "EA", "PJA"),
        I("DEMO-COLA-50", "Pije cola 0.5L", 0.95m, "E", "EA", "PJA"),
        I("DEMO-PORTA", "Pije portokalli 0.5L", 0.95m, "E", "EA", "PJA"),
        I("DEMO-ICETEA", "Ice tea 0.5L", 0.90m, "E", "EA", "PJA"),
        I("DEMO-SOK", "Sok mollë 1L", 1.30m, "E", "LTR", "PJA"),
        I("DEMO-ENERGJI", "Pije energjike 0.25L", 1.40m, "E", "EA", "PJA"),
        I("DEMO-AYRAN", "Ayran 0.25L", 0.50m, "E", "EA", "PJA"),
        I("DEMO-BOZA", "Boza 0.4L", 0.80m, "E", "EA", "PJA"),
        I("DEMO-UJE-GAZ", "Ujë i gazuar 0.5L", 0.45m, "E", "EA", "PJA"),
        I("DEMO-LIMONADE", "Limonadë 0.5L", 0.85m, "E", "EA", "PJA"),
        I("DEMO-NEKTAR", "Nektar pjeshke 1L", 1.40m, "E", "EA", "PJA"),

        // --- Tobacco (DUH) ---
        I("DEMO-CIG-GOLD", "Cigare kuti gold 20", 3.20m, "E", "XBX", "DUH"),
        I("DEMO-CIG-BLUE", "Cigare kuti blue 20", 3.00m, "E", "XBX", "DUH"),
        I("DEMO-CIG-SLIM", "Cigare slim 20", 3.40m, "E", "XBX", "DUH"),

        // --- Household (KO) ---
        I("DEMO-SAPUN", "Sapun 90g", 0.70m, "E", "EA", "KO"),
        I("DEMO-SHAMPO", "Shampo 400ml", 2.90m, "E", "EA", "KO"),
        I("DEMO-PASTA", "Pasta dhëmbësh 75ml", 1.60m, "E", "EA", "KO"),
        I("DEMO-DEO", "Deodorant 150ml", 2.40m, "E", "EA", "KO"),
        I("DEMO-PECETA", "Peceta 80 copë", 1.10m, "E", "PK", "KO"),
        I("DEMO-LETER", "Letër higjienike 4 rrotulla", 2.20m, "E", "PK", "KO"),
        I("DEMO-DETERGJENT", "Detergjent 1.5L", 3.10m, "E", "EA", "KO"),

        // --- Clothing (VM) — pairs/pieces are categorical, not kg ---
        I("DEMO-CORAPE", "Çorape (palë)", 1.50m, "E", "PAL", "VM"),
        I("DEMO-TESHE-M", "Teshe meshkuj", 4.90m, "E", "EA", "VM"),
        I("DEMO-TESHE-F", "Teshe femrash", 4.50m, "E", "EA", "VM"),
        I("DEMO-KAPELE", "Kapelë", 3.90m, "E", "EA", "VM"),

        // --- Electronics ---
        I("DEMO-KUFJE", "Kufje", 7.90m, "E", "EA", "PE"),
        I("DEMO-KABLLO", "Kabllo USB-C", 3.50m, "E", "EA", "PE"),
        I("DEMO-ADAPTER", "Adapter 20W", 4.90m, "E", "EA", "PE"),
        I("DEMO-BATERIA", "Bateri AA (4 copë)", 2.20m, "E", "PK", "PE"),

        // --- PC parts ---
        I("DEMO-USB32", "USB 32GB", 6.50m, "E", "EA", "PTI"),
        I("DEMO-MAUS", "Maus", 8.90m, "E", "EA", "PTI"),
        I("DEMO-TASTIERE", "Tastierë", 12.50m, "E", "EA", "PTI"),

        // --- Pharmacy ---
        I("DEMO-PARACET", "Paracetamol 500mg (10)", 1.20m, "D", "PK", "BM"),
        I("DEMO-IBU", "Ibuprofen 400mg (10)", 1.80m, "D", "PK", "BM"),
        I("DEMO-VITC", "Vitaminë C 20 tableta", 2.10m, "D", "PK", "BM"),
        I("DEMO-PLASTER", "Plaster (10 copë)", 0.80m, "E", "PK", "BM"),

        // --- Hardware (MN) ---
        I("DEMO-CIMENTO", "Çimento 25kg", 4.80m, "E", "EA", "MN"),
        I("DEMO-NGJYRE", "Ngjyrë mur 5L", 9.90m, "E", "EA", "MN"),
        I("DEMO-VIDA", "Vida (50 copë)", 1.50m, "E", "PK", "MN"),
        I("DEMO-DOREZA", "Doreza pune", 2.40m, "E", "PAL", "MN"),

        // --- Services (ST) ---
        I("DEMO-FOTOCOPY", "Fotokopje A4", 0.10m, "E", "NFQ", "ST"),
        I("DEMO-PRINT", "Printim me ngjyra A4", 0.25m, "E", "NFQ", "ST"),
        I("DEMO-DERGESE", "Dërgesë lokale", 1.50m, "E", "EA", "ST"),

        // --- Other (PBS / TT) ---
        I("DEMO-USHQ-MACE", "Ushqim mace 400g", 1.10m, "E", "EA", "PBS"),
        I("DEMO-USHQ-QEN", "Ushqim qen 400g", 1.20m, "E", "EA", "PBS"),
        I("DEMO-LULE", "Lule në vazo", 4.50m, "E", "EA", "PBS"),
        I("DEMO-NDEZES", "Ndezëse", 0.40m, "E", "EA", "TT"),
        I("DEMO-QESE", "Qese plastike", 0.10m, "E", "EA", "TT"),
    ];

    /// <summary>
    /// Initialized once with the type's static state, so Create runs a single time and every reader
    /// shares the same list. Callers see it only as an IReadOnlyList.
    /// </summary>
    public static IReadOnlyList<Item> Items { get; } = Create();

    /// <summary>Euros → minor units (×10,000), rounded half away from zero.</summary>
    public static long PriceMinor(decimal euros) =>
        (long)decimal.Round(euros * 10_000, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// VAT letter for an item given the business's payer status: non-VAT businesses use
    /// the <c>C</c> letter, VAT businesses use the item's own letter.
    /// </summary>
    public static string VatFor(Item item, bool isVatPayer) => isVatPayer ? item.VatLetter : "C";
}
