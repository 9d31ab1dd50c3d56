using System.Text.RegularExpressions;
using static System.Text.RegularExpressions.RegexOptions;

namespace TelvoBex.Features.Ocr;

/// <summary>
/// Nxjerr fushat e dokumenteve nga teksti i OCR-it me rregulla, <b>pa AI</b>. Mbulon
/// certifikatën e regjistrimit të biznesit, letrën e partnerit, listën e artikujve me çmime
/// dhe fletën e numërimit. Fusha që nuk gjendet sigurt mbetet bosh.
/// </summary>
public static partial class DocumentTextParsers
{
    /// <summary>Paralajmërimi që shoqëron çdo lexim me rregulla: fushat duhen kontrolluar nga njeriu.</summary>
    public const string Warning = "Lexuar në arkë pa AI: kontrolloni të gjitha fushat.";

    /// <summary>Teksti është certifikatë regjistrimi: ka edhe titullin, edhe emrin e agjencisë.</summary>
    public static bool IsRegistrationCertificate(string text) =>
        CertificateTitle().IsMatch(text) && CertificateAgency().IsMatch(text);

    /// <summary>
    /// Certifikata e regjistrimit të biznesit: vlerat qëndrojnë <b>mbi</b> etiketat e tyre
    /// shumëgjuhëshe, prandaj kërkohen në rreshtat para etiketës.
    /// </summary>
    public static PartnerDocReading RegistrationCertificate(string text)
    {
        // Edges are cleaned before empty lines are dropped, because CleanEdges can reduce a line
        // to an empty string. All later index arithmetic (label ± 4 or 8 lines) works on this
        // filtered list.
        List<string> lines = Lines(text).Select(CleanEdges).Where(l => l.Length > 0).ToList();

        // Numri unik: 9 shifra të veçuara; përparësi ka ai që nis me 8, pastaj ai që nis me 7.
        List<string> nines = lines.SelectMany(l => NineDigits().Matches(l).Select(m => m.Value)).ToList();
        // Both passes keep input order, so among several 9-digit runs the first starting with 8
        // wins, and a 7-run is taken only when no 8-run exists. A run of 10 or more digits never
        // counts, because NineDigits needs a non-digit on both sides.
        string? nui = nines.FirstOrDefault(n => n[0] == '8') ?? nines.FirstOrDefault(n => n[0] == '7');

        // Emri i biznesit: rreshti me emër firme mbi etiketën, me formën ligjore të njësuar.
        string? bizName = ValueAfterLabel(BusinessNameLabel());
        if (bizName is not null)
            bizName = NormalizeCompanyForm(bizName);

        // Emri tregtar: mbi etiketën e vet, pa kaluar etiketën e emrit të biznesit; hidhet kur
        // përsërit emrin e biznesit, ka pak shkronja ose nuk nis me shkronjë të madhe.
        string? tradeName = ValueAfterLabel(CertificateTradeNameLabel(), BusinessNameLabel());
        // The order of checks matters: a null bizName never equals a non-null tradeName, and the
        // letter-count check runs before First(char.IsLetter), so First always finds a letter and
        // cannot throw.
        if (tradeName is not null && (tradeName == bizName || tradeName.Count(char.IsLetter) < 5 || !char.IsUpper(tradeName.First(char.IsLetter))))
            tradeName = null;

        // Adresa dhe qyteti: deri në 8 rreshta duke nisur nga etiketa e adresës, para datës së regjistrimit.
        string? address = null, city = null;
        // The outer loop stops once both address and city are set. Each ??= keeps the first value
        // seen, so later address blocks only fill what is still empty.
        for (int i = 0; i < lines.Count && (address is null || city is null); i++)
            if (AddressLabel().IsMatch(lines[i]))
                for (int j = i; j < Math.Min(lines.Count, i + 8) && !RegisteredLabel().IsMatch(lines[j]); j++)
                {
                    // The scan starts at the label line itself (j = i), so a value on the same
                    // line as the label is read from group "v", and the lines below it are read
                    // whole.
                    Match lb = AddressLabel().Match(lines[j]);
                    string val = (lb.Success ? lb.Groups["v"].Value : lines[j]).Trim(' ', ':', '|');
                    // The value is checked again after the label is stripped, because "Adresa /
                    // Address" lines can repeat the label. Lines with fewer than 3 letters are OCR
                    // noise.
                    if (AddressLabel().IsMatch(val) || IsLabelLine(val) || val.Count(char.IsLetter) < 3) continue;
                    // A value matches a city only if it equals the name or starts with it followed
                    // by a space. For example, "Prishtinë 10000" counts as a city but
                    // "Prishtinëtari" does not. Longer names listed after a shorter prefix can
                    // never win.
                    if (Cities.FirstOrDefault(x => val.Equals(x, StringComparison.OrdinalIgnoreCase) || val.StartsWith(x + " ", StringComparison.OrdinalIgnoreCase)) is { } c)
                        city ??= c;                                        // rreshti nis me emrin e qytetit
                    else if (Street().IsMatch(val) || val.Any(char.IsAsciiDigit) || val.ToUpperInvariant() == val)
                        address ??= val;                                  // rruga, numri ose tekst me shkronja të mëdha
                }
        // As a fallback, the first listed city found anywhere in the text is used. List order
        // decides, not position in the text.
        city ??= Cities.FirstOrDefault(c => lines.Any(l => l.Contains(c, StringComparison.OrdinalIgnoreCase)));

        // Pa emër tregtar, emri merret nga emri i biznesit pa formën ligjore.
        string? name = tradeName ?? (bizName is null ? null : CompanyForm().Replace(bizName, "").Trim(' ', ',', '.', '"', '“', '”'));
        // Certifikata quhet e lexuar kur u gjet numri unik ose emri i biznesit.
        bool rules = nui is not null || bizName is not null;

        return new(
            Kind: "registration-certificate", Name: Clip(name, 200), LegalName: Clip(bizName, 200),
            Nui: nui, Fiscal: null, Vat: null, Personal: null,
            Address: Clip(address, 200), City: Clip(city, 100), Phone: null, Email: null, Iban: null, Owner: null,
            Warnings: rules ? [Warning] : ["Certifikata nuk u lexua: provoni një foto më të qartë, të drejtë dhe pa hije."]);

        // Vlera e etiketës: rreshti i parë me emër firme deri në 4 rreshta mbi të, pa kaluar "stop";
        // nga kandidatët preferohet ai me formë ligjore të saktë, pastaj më i gjati.
        string? ValueAfterLabel(Regex label, Regex? stop = null)
        {
            List<string> found = [];
            for (int i = 0; i < lines.Count; i++)
                if (label.IsMatch(lines[i]))
                    for (int j = i - 1; j >= Math.Max(0, i - 4); j--)
                    {
                        // The search stops at the stop label, so the trade name can never take the
                        // business name that sits above the business-name label.
                        if (stop?.IsMatch(lines[j]) == true) break;
                        if (IsNameLine(lines[j]))
                        {
                            // Only the nearest name-like line above each label match is kept. Each
                            // repeated label adds one candidate.
                            found.Add(lines[j]);
                            break;
                        }
                    }
            // true sorts before false, so a candidate with a canonical form such as "L.L.C." beats
            // a longer one without it. When nothing is found, the result is null.
            return found.OrderByDescending(f => CanonicalForm().IsMatch(f)).ThenByDescending(f => f.Length).FirstOrDefault();
        }
    }

    /// <summary>Forma e shkruar lirshëm ("L.1.C", "Sh.pk") → "L.L.C." / "SH.P.K.", pa shenjat në skaje.</summary>
    private static string NormalizeCompanyForm(string name)
    {
        name = LooseLlc().Replace(name, "L.L.C.");
        name = LooseShpk().Replace(name, "SH.P.K.");
        return name.Trim(' ', '‘', '\'', '"', '“', '”', '|', ':');
    }

    /// <summary>
    /// Pastron skajet e një rreshti ku OCR ka përzier kolona: kur rreshti mbaron me formë ligjore,
    /// pastrohet pjesa para saj dhe forma mbahet; përndryshe hiqen copat e zhurmës në fillim e në fund.
    /// </summary>
    private static string CleanEdges(string line)
    {
        // Zhurmë: fjalë deri në 3 shenja, pa shifra e pa ':' në fund. Mbeten lidhëzat ("e", "i", "të"),
        // "/", "Sh" dhe shkurtesat me shkronjë të madhe e pikë ("Sh.").
        static bool Noise(string t) =>
            t.Length <= 3 && !t.Any(char.IsAsciiDigit) && !t.EndsWith(':')
            && (!(t.EndsWith('.') && t.Length >= 3) || !char.IsUpper(t[0]))
            && t is not ("e" or "i" or "të" or "/" or "Sh");

        // The split at the legal form happens only when the form is not the whole line (Index >
        // 0). The recursion works on the shorter prefix, so it always ends.
        Match form = FormAtEnd().Match(line);
        if (form.Success && form.Index > 0)   // forma ligjore ndan kolonat (më e sigurta)
            return (CleanEdges(line[..form.Index]) + " " + form.Value.Trim()).Trim();

        // The loops never remove the last remaining word, so a line that is all noise stays one
        // word and is never emptied by this step.
        List<string> words = [.. line.Split(' ', StringSplitOptions.RemoveEmptyEntries)];
        while (words.Count > 1 && Noise(words[0])) words.RemoveAt(0);
        while (words.Count > 1 && Noise(words[^1])) words.RemoveAt(words.Count - 1);
        return string.Join(' ', words).Trim('‘', '\'', '|');
    }

    /// <summary>Parseri i letrës së biznesit/të TVSH-së: kyçet shqip/anglisht/serbisht me vlerë.</summary>
    public static PartnerDocReading Partner(string text)
    {
        // Certifikata e regjistrimit ka layout-in e vet; për të tjerat vlera lexohet pas kyçit në të njëjtin rresht.
        if (IsRegistrationCertificate(text)) return RegistrationCertificate(text);
        List<string> lines = Lines(text);
        // Emri ligjor: me kyç, ose rreshti i parë me formë kompanie.
        string? legalName = ValueAfter(LegalNameLabel());
        // The fallback needs 4 or more letters, so a bare "SH.P.K." line does not become the name.
        string? name = legalName ?? lines.FirstOrDefault(l => CompanyForm().IsMatch(l) && l.Count(char.IsLetter) >= 4);
        string? tradeName = ValueAfter(TradeNameLabel());
        // When there is no trade-name key, the trade name is derived from the legal name. For
        // example, "Alfa SH.P.K." becomes "Alfa".
        if (name is not null && tradeName is null)
            // Pa kyç për emrin tregtar: emri ligjor pa formën e kompanisë.
            tradeName = CompanyForm().Replace(name, "").Trim(' ', ',', '.', '"', '“', '”');
        // NUI: 9 shifra pas kyçit; pa kyç, numri i veçuar 9-shifror që nis me 8.
        string? nui = DigitsAfter(NuiLabel(), 9, 9)
            ?? lines.Select(l => LoneNui().Match(l)).FirstOrDefault(m => m.Success)?.Groups[1].Value;
        // Adresa: pas kyçit, ose rreshti që nis me rrugë/bulevard/shesh.
        string? address = ValueAfter(AddressLabel()) ?? lines.FirstOrDefault(l => Street().IsMatch(l));
        string? city = ValueAfter(CityLabel()) ?? Cities.FirstOrDefault(c => lines.Any(l => l.Contains(c, StringComparison.OrdinalIgnoreCase)));
        string? phone = lines.Select(l => Phone().Match(l)).FirstOrDefault(m => m.Success)?.Value.Trim();
        string? email = lines.Select(l => Email().Match(l)).FirstOrDefault(m => m.Success)?.Value;
        // Spaces are removed first because an IBAN is usually printed in groups of 4. The match is
        // taken from the joined string, so the IBAN comes out without spaces.
        string? iban = lines.Select(l => Iban().Match(l.Replace(" ", ""))).FirstOrDefault(m => m.Success)?.Value;
        // Dokumenti quhet i lexuar kur u gjet NUI, emri ligjor ose emri tregtar.
        bool rules = nui is not null || name is not null || tradeName is not null;

        return new(
            Kind: null, Name: Clip(tradeName, 200), LegalName: Clip(name, 200), Nui: nui,
            Fiscal: DigitsAfter(FiscalLabel(), 6, 12), Vat: DigitsAfter(VatLabel(), 9, 9), Personal: DigitsAfter(PersonalLabel(), 10, 10),
            Address: Clip(address, 200), City: Clip(city, 100), Phone: Clip(phone, 40), Email: Clip(email, 120), Iban: iban,
            Owner: Clip(ValueAfter(OwnerLabel()), 120),
            Warnings: rules ? [Warning]
                : ["Dokumenti nuk u lexua: provoni një foto më të qartë."]);

        // Vlera e grupit "v" në rreshtin e parë ku kyçi përputhet dhe vlera nuk është bosh.
        string? ValueAfter(Regex label) =>
            lines.Select(l => label.Match(l)).Where(m => m.Success)
                .Select(m => m.Groups["v"].Value.Trim(' ', ':', '-', '|'))
                .FirstOrDefault(v => v.Length > 0);

        // Shifrat menjëherë pas kyçit (me hapësira, viza, pika ose ':' ndërmjet), kur numri i tyre është në kufi.
        string? DigitsAfter(Regex label, int min, int max)
        {
            foreach (string line in lines)
            {
                Match m = label.Match(line);
                if (!m.Success) continue;
                // Only digits directly after the key count, with separators allowed between them.
                // For example, "NUI: 81-234 5678" gives "812345678". The first line whose digit
                // count falls in range wins, and lines out of range are skipped.
                string digits = new(line[(m.Index + m.Length)..]
                    .TakeWhile(c => char.IsAsciiDigit(c) || c is ' ' or '-' or '.' or ':')
                    .Where(char.IsAsciiDigit).ToArray());
                if (digits.Length >= min && digits.Length <= max) return digits;
            }
            return null;
        }
    }

    /// <summary>Parseri i listës së artikujve (rreshta "emri ... çmimi").</summary>
    public static ArticleListDocReading ArticleList(string text)
    {
        List<ArticleRowDocReading> rows = [];
        string? section = null;
        foreach (string line in Lines(text))
        {
            List<string> words = [.. line.Split(' ', StringSplitOptions.RemoveEmptyEntries)];
            // The price is the last word that looks like a price, so a row number or a quantity
            // earlier in the line is not mistaken for it. The "€" and "|" characters are stripped
            // before matching.
            int priceAt = words.FindLastIndex(t => Price().IsMatch(t.Trim('€', '|')));
            var price = priceAt < 0 ? default : InvoiceTextParser.Number(words[priceAt].Trim('€', '|'));
            List<string> name = priceAt >= 0 ? [.. words.Take(priceAt)] : words;
            string? barcode = null;
            // The barcode is looked for only among the words before the price. An 8–14 digit word
            // never matches Price, which allows at most 6 integer digits.
            int barcodeAt = name.FindIndex(t => Barcode().IsMatch(t));
            if (barcodeAt >= 0)
            {
                barcode = name[barcodeAt];
                name.RemoveAt(barcodeAt);
            }
            // The row number is removed after the barcode, so that a short leading number is not
            // confused with the barcode.
            if (name.Count > 0 && RowNumber().IsMatch(name[0])) name.RemoveAt(0);  // numri rrjedhës i rreshtit
            string nameText = string.Join(' ', name).Trim(' ', '.', '-', ':', '|', '…');
            nameText = Dots().Replace(nameText, "").Trim();  // vijat me pika deri te çmimi
            // A value flagged Float is treated as having no price, so that line can only become a
            // section title, never an article row.
            if (!price.HasValue || price.Value.Float)
            {
                // Rresht pa çmim, me tekst të shkurtër pa shifra: titull grupi për rreshtat që vijnë.
                if (nameText.Length is >= 3 and <= 30 && nameText.Count(char.IsLetter) >= 3 && !nameText.Any(char.IsAsciiDigit))
                    section = nameText;
            }
            else if (nameText.Count(char.IsLetter) >= 3)
                rows.Add(new ArticleRowDocReading(Clip(nameText, 200), null, barcode, price.Value.Value, null, null, section, "low"));
        }
        // The currency is set from a "€" or "EUR" anywhere in the text, not per row.
        return new(Euro().IsMatch(text) ? "EUR" : null, null, rows,
            rows.Count > 0 ? [Warning] : ["Asnjë artikull me çmim nuk u gjet në tekst."]);
    }

    /// <summary>
    /// Parseri i fletës së numërimit të shkruar me dorë: çdo rresht = Nr. EMRI BARKODI SASIA NJËSIA.
    /// Kokat e tabelës hidhen; rreshti pranohet vetëm kur emri ka shkronja.
    /// </summary>
    public static CountSheetDocReading CountSheet(string text)
    {
        List<CountRowDocReading> rows = [];
        foreach (string line in Lines(text))
        {
            List<string> words = [.. line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim('|', '_')).Where(t => t.Length > 0)];
            // This check also skips single-word lines before any row number is parsed.
            if (words.Count < 2) continue;      // rresht me një fjalë: nuk është listë
            // RowNumber allows at most 3 digits plus "." or ")". Trimming those leaves 1–3 digits,
            // so int.Parse cannot overflow or fail here.
            int? rowNr = RowNumber().IsMatch(words[0]) ? int.Parse(words[0].TrimEnd('.', ')'), System.Globalization.CultureInfo.InvariantCulture) : null;
            if (rowNr is not null) words.RemoveAt(0);
            // Sasia: numri në fund të rreshtit, kur nuk është barkod; përndryshe mbetet bosh.
            decimal? qty = null;
            // Count > 1 makes sure a name word is left after the quantity is removed. A value of
            // 8–14 digits at the end of the line is kept as the barcode, not taken as the
            // quantity.
            if (words.Count > 1 && InvoiceTextParser.Number(words[^1]) is { } parsedQty
                && !parsedQty.Float && !Barcode().IsMatch(words[^1]))
            {
                qty = parsedQty.Value;
                words.RemoveAt(words.Count - 1);
            }
            string? barcode = words.FirstOrDefault(w => Barcode().IsMatch(w));
            // Only the first barcode is taken, and Remove deletes its first occurrence only.
            if (barcode is not null) words.Remove(barcode);
            // The unit is removed only if a word would remain. UnitCode is case-sensitive, so
            // lowercase words stay part of the name.
            if (words.Count > 1 && UnitCode().IsMatch(words[^1])) words.RemoveAt(words.Count - 1);  // njësia (PCS/KG/MT)
            string nameText = string.Join(' ', words).Trim(' ', '.', '-', ':');
            // Kokat e tabelës (NR / EMRI / SASIA ...) nuk janë rreshta.
            if (nameText.Count(char.IsLetter) >= 3 && !CountHeader().IsMatch(nameText))
                rows.Add(new CountRowDocReading(rowNr, Clip(nameText, 200), barcode, qty, "low"));
        }
        int withNumber = rows.Count(r => r.RowNo is not null);
        // Filtering happens only when at least 2 rows carry a number. With one numbered row,
        // unnumbered rows are kept, because a single match may be chance.
        if (withNumber >= 2)     // fleta ka numra rendorë: rreshtat pa numër hidhen si zhurmë
            rows = [.. rows.Where(r => r.RowNo is not null)];
        return new(null, rows,
            rows.Count > 0
                ? [Warning, "Shkrimi me dorë lexohet keq pa AI: kontrolloni çdo sasi."]
                : ["Rreshtat e fletës nuk u gjetën."]);
    }

    /// <summary>
    /// Removing CR first handles CRLF input. Runs of whitespace, including tabs, collapse to one
    /// space, so later Split(' ') gives clean words.
    /// </summary>
    private static List<string> Lines(string text) =>
        [.. text.Replace("\r", "").Split('\n').Select(l => Spaces().Replace(l, " ").Trim()).Where(l => l.Length > 0)];

    /// <summary>
    /// The trimmed length is compared, so leading and trailing spaces never count toward max. Blank
    /// input gives null rather than an empty string.
    /// </summary>
    private static string? Clip(string? s, int max) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length <= max ? s.Trim() : s.Trim()[..max];

    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
    // Titulli i certifikatës shqip/anglisht/serbisht.
    [GeneratedRegex(@"CERTIFIKAT[ËE]?\s+E\s+REGJISTRIMIT|CERTIFICATE\s+OF\s+REGISTRATION|CERTIFIKAT\s+O\s+REGISTRACIJI", IgnoreCase)]
    private static partial Regex CertificateTitle();
    [GeneratedRegex(@"ARBK|BUSINESS\s+REGISTRATION\s+AGENCY|REGJISTRIMIT\s+T[ËE]\s+BIZNESEVE|Numri\s+Unik", IgnoreCase)]
    private static partial Regex CertificateAgency();
    // Fjalët e etiketave të certifikatës: rreshti me to nuk është vlerë.
    [GeneratedRegex(@"biznesit|biznisa|name\s+of\s+business|tregtar|commercial\s+name|lloji|poslovni|business\s+type|adresa|address|regjistrimit|registracije|registration|identifik|identification|signature|potpis|datum|^data\b", IgnoreCase)]
    private static partial Regex CertificateLabel();
    // "EMRI I BIZNESIT / NAME OF BUSINESS / NAZIV BIZNISA", edhe me gabimet e zakonshme të OCR-it.
    [GeneratedRegex(@"(emri|enri|ernri)\s+biznesit|name\s+of\s+business|naziv\s+biznisa", IgnoreCase)]
    private static partial Regex BusinessNameLabel();
    [GeneratedRegex(@"emri\s+tregtar|commercial\s+name|trgova", IgnoreCase)]
    private static partial Regex CertificateTradeNameLabel();
    // Data e regjistrimit mbyll bllokun e adresës.
    [GeneratedRegex(@"data\s+e\s+regjistrimit|datum\s+registracije|date\s+of\s+registration", IgnoreCase)]
    private static partial Regex RegisteredLabel();
    /// <summary>
    /// The lookarounds reject 9 digits taken from inside a longer run such as an IBAN or a barcode.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)\d{9}(?!\d)")]
    private static partial Regex NineDigits();
    // Forma e saktë e shkurtesave: L.L.C. / SH.P.K.
    [GeneratedRegex(@"\bL\.L\.C\.|\bSH\.P\.K\.", IgnoreCase)]
    private static partial Regex CanonicalForm();
    // "L.L.C." e lexuar lirshëm nga OCR-i ("L.1.C", "I.L.C").
    [GeneratedRegex(@"\b[LIl1](\.?\s?[LIl1]){1,2}\.?\s?[Cc]\.?(?=\W|$)")]
    private static partial Regex LooseLlc();
    [GeneratedRegex(@"\bSH\.?\s?P\.?\s?K\.?(?=\W|$)", IgnoreCase)]
    private static partial Regex LooseShpk();
    // Forma ligjore vetëm kur është fjala e fundit e rreshtit.
    [GeneratedRegex(@"\s(SH\.?\s?P\.?\s?K\.?|[LIl1](\.?\s?[LIl1]){1,2}\.?\s?[Cc]\.?)\s*$", IgnoreCase)]
    private static partial Regex FormAtEnd();

    // ── Letra e biznesit: kyç + vlerë në të njëjtin rresht ──
    [GeneratedRegex(@"(emri\s+i\s+biznesit|emri\s+tregtar|trade\s+name|naziv\s+preduze[cć]a)\s*[:\-]?\s*(?<v>.+)$", IgnoreCase)]
    private static partial Regex TradeNameLabel();
    [GeneratedRegex(@"(emri\s+i\s+regjistruar|emri\s+zyrtar|legal\s+name|emri\s+ligjor)\s*[:\-]?\s*(?<v>.+)$", IgnoreCase)]
    private static partial Regex LegalNameLabel();
    /// <summary>
    /// Because of the lookahead, a word that merely starts with "SHA" or "DOO" does not match.
    /// Replace removes every form in the name, not just the last one.
    /// </summary>
    [GeneratedRegex(@"\b(SH\.?\s?P\.?\s?K\.?|L\.?L\.?C\.?|D\.?O\.?O\.?|SH\.?A\.?|N\.?T\.?P\.?|N\.?P\.?SH\.?)(?=\W|$)", IgnoreCase)]
    private static partial Regex CompanyForm();
    [GeneratedRegex(@"\b(N\.?\s?U\.?\s?I\.?|NUI|nr\.?\s*unik|numri\s+unik(\s+identifikues)?|NRB|NIB)\b", IgnoreCase)]
    private static partial Regex NuiLabel();
    // "Nr. i TVSH-së", "VAT Nr.", "PDV br."
    [GeneratedRegex(@"(nr\.?\s*(i\s*)?(tvsh|pdv|vat)(-s[eë])?|(tvsh|pdv|vat)\s*(nr|no|br|numri|id)\b|numri\s+i\s+tvsh)", IgnoreCase)]
    private static partial Regex VatLabel();
    [GeneratedRegex(@"nr\.?\s*(i\s*)?fiskal|numri\s+fiskal|fiscal\s*(no|nr)", IgnoreCase)]
    private static partial Regex FiscalLabel();
    [GeneratedRegex(@"nr\.?\s*(i\s*)?personal|numri\s+personal|personal\s*(no|nr)", IgnoreCase)]
    private static partial Regex PersonalLabel();
    // NUI pa kyç: vetëm numri i veçuar 9-shifror që nis me 8.
    [GeneratedRegex(@"(?<!\d)(8\d{8})(?!\d)")]
    private static partial Regex LoneNui();
    [GeneratedRegex(@"(adresa|address|adresa\s+e\s+biznesit)\s*[:\-]?\s*(?<v>.+)$", IgnoreCase)]
    private static partial Regex AddressLabel();
    [GeneratedRegex(@"(komuna|qyteti|city|municipality|grad)\s*[:\-]?\s*(?<v>[\p{L} ]{3,40})", IgnoreCase)]
    private static partial Regex CityLabel();
    [GeneratedRegex(@"(pronar|pronari|owner|personi\s+i\s+autorizuar|p[eë]rfaq[eë]suesi?(\s+i\s+autorizuar)?|vlasnik)\w*\s*[:\-]?\s*(?<v>[\p{L} .'-]{3,60})", IgnoreCase)]
    private static partial Regex OwnerLabel();
    [GeneratedRegex(@"^(rr\.|rruga|bulevardi|blv\.|sheshi)", IgnoreCase)]
    private static partial Regex Street();
    /// <summary>
    /// The optional "+383" or a leading 0 must come right before the operator digits. The trailing
    /// \b prevents a match in the middle of a longer number.
    /// </summary>
    [GeneratedRegex(@"(\+?383|\b0)\s?(4[3-9]|29|28|38|39)[\s/-]?\d{3}[\s-]?\d{3}\b")]
    private static partial Regex Phone();
    [GeneratedRegex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+")]
    private static partial Regex Email();
    [GeneratedRegex(@"XK\d{18}", IgnoreCase)]
    private static partial Regex Iban();
    /// <summary>
    /// At most 6 integer digits are allowed, which keeps barcodes out. The second branch exists
    /// because the first already covers it; either way, 1–2 decimals are allowed.
    /// </summary>
    [GeneratedRegex(@"^\d{1,6}([.,]\d{1,2})?€?$|^\d{1,6}[.,]\d{2}$")]
    private static partial Regex Price();
    // Barkodi: 8 deri në 14 shifra (EAN/UPC).
    [GeneratedRegex(@"^\d{8,14}$")]
    private static partial Regex Barcode();
    [GeneratedRegex(@"^\d{1,3}[.)]?$")]
    private static partial Regex RowNumber();
    [GeneratedRegex(@"\.{2,}|…+")]
    private static partial Regex Dots();
    [GeneratedRegex(@"€|\bEUR\b", IgnoreCase)]
    private static partial Regex Euro();
    [GeneratedRegex(@"^[A-Z]{2,3}$")]
    private static partial Regex UnitCode();
    [GeneratedRegex(@"^(nr|artikulli|emri|barkodi|njësia|sasia|fleta|numërimi|data|shkruani|faqja)\b", IgnoreCase)]
    private static partial Regex CountHeader();
    private static readonly string[] Cities = ["Prishtinë", "Prishtina", "Prizren", "Pejë", "Peja", "Gjakovë", "Gjakova", "Ferizaj", "Gjilan", "Mitrovicë", "Mitrovica", "Podujevë", "Vushtrri", "Suharekë", "Rahovec", "Drenas", "Gllogoc", "Lipjan", "Malishevë", "Kamenicë", "Viti", "Deçan", "Istog", "Klinë", "Skenderaj", "Dragash", "Fushë Kosovë", "Kaçanik", "Shtime", "Obiliq", "Novobërdë", "Junik", "Mamushë", "Hani i Elezit", "Graçanicë", "Shtërpcë", "Zubin Potok", "Zveçan", "Leposaviq", "Ranillug", "Partesh", "Kllokot"];

    /// <summary>Rreshti përmban një etiketë të certifikatës.</summary>
    internal static bool IsLabelLine(string l) => CertificateLabel().IsMatch(l);

    /// <summary>Rreshti duket si emër firme: jo etiketë, të paktën 4 shkronja dhe mbi 80% shkronja ose shenja emri.</summary>
    internal static bool IsNameLine(string l) => !IsLabelLine(l) && l.Count(char.IsLetter) >= 4 && l.Count(c => char.IsLetter(c) || c is ' ' or ',' or '&' or '-' or '.' or '"') / (double)l.Length > 0.8;
}
