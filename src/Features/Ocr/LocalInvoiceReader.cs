using PdfPigWord = UglyToad.PdfPig.Content.Word;

namespace TelvoBex.Features.Ocr;

/// <summary>Leximi lokal i një fature. PDF me tekst lexohet drejtpërdrejt, fotot me
/// <see cref="LocalTextRecognizer.Current">motorin</see> e zgjedhur. Kur leximi i parë nuk mjafton,
/// fotoja rilexohet në një madhësi më të madhe.</summary>
public interface ILocalInvoiceReader
{
    /// <summary>A ka të paktën një motor leximi fotosh në këtë arkë.</summary>
    bool PhotosAvailable { get; }

    /// <summary>Si shpjegohet mungesa, kur fotot nuk lexohen.</summary>
    string? PhotosProblem { get; }

    /// <summary>Emri i motorit që lexon fotot.</summary>
    string? PhotosEngine { get; }

    /// <summary>Leximi i plotë i një fature foto ose PDF, në arkë.</summary>
    (CloudInvoiceReading Reading, string Engine) Read(byte[] input, OwnIdentity? own = null);

    /// <summary>Teksti i një fature foto ose PDF, pa e parsuar.</summary>
    (string Text, string Engine) ReadText(byte[] input);

    /// <summary>Teksti i një certifikate foto. Parazgjedhja kthen tekst bosh.</summary>
    string ReadCertificateText(byte[] input) => "";
}

/// <summary>Arka s’arrin dot ta lexojë këtë skedar. Mesazhi është për përdoruesin.</summary>
public sealed class LocalReadException : InvalidOperationException
{
    /// <summary>
    /// Carries a message meant for the end user, so callers can show it as is; ReadText and PdfText
    /// turn every other failure except OutOfMemoryException into this type.
    /// </summary>
    public LocalReadException(string message) : base(message) { }
}

/// <summary>Motori lokal: PDF me tekst lexohet me PdfPig, fotot me motorin e zgjedhur nga
/// <see cref="LocalTextRecognizer"/>.</summary>
public sealed partial class LocalInvoiceReader : ILocalInvoiceReader
{
    private readonly LocalTextRecognizer recognizers;

    /// <summary>Ora e firmës, nga e cila merret data “sot” gjatë parsimit.</summary>
    private readonly TelvoBex.Infrastructure.Time.ITelradorClock clock;

    public LocalInvoiceReader(LocalTextRecognizer recognizers, TelvoBex.Infrastructure.Time.ITelradorClock clock)
    {
        this.recognizers = recognizers;
        this.clock = clock;
    }

    /// <summary>Gjatësia e synuar e anës së gjatë të fotos para leximit të parë.</summary>
    public static int TargetSide { get; set; } = 2000;

    /// <summary>Gjatësia e anës së gjatë për leximin e dytë, kur i pari nuk mjafton. Vlera 0 e çaktivizon.</summary>
    public static int SecondSide { get; set; } = 3000;

    /// <summary>A duket leximi i plotë. Duhet të ketë të paktën një rresht pa besueshmëri të ulët, dhe
    /// shuma e rreshtave duhet të përputhet me totalin me TVSH ose pa TVSH, brenda 0,02 ose 1,5%.</summary>
    internal static bool LooksComplete(CloudInvoiceReading r) =>
        (r.Lines?.Count ?? 0) > 0
        && r.Lines.Any(static l => l.Confidence != "low")
        && r.Lines.Sum(static l => l.LineTotalInclVat ?? l.LineTotalExclVat ?? 0) is var sum
        && ((r.TotalInclVat is decimal incl && Math.Abs(sum - incl) <= Math.Max(0.02m, incl * 0.015m))
            || (r.TotalExclVat is decimal excl && Math.Abs(sum - excl) <= Math.Max(0.02m, excl * 0.015m)));

    /// <summary>
    /// True only when an engine is currently selected; PhotosProblem is then null and the
    /// recognizer's Problem explains the absence otherwise.
    /// </summary>
    public bool PhotosAvailable => recognizers.Current is not null;

    public string? PhotosProblem => PhotosAvailable ? null : recognizers.Problem;

    public string? PhotosEngine => recognizers.Current?.Name;

    public (CloudInvoiceReading Reading, string Engine) Read(byte[] input, OwnIdentity? own = null)
    {
        // Taken once and used for both parses, so a retry near midnight does not read "today" as a
        // different day.
        var today = DateOnly.FromDateTime(clock.LocalNow.DateTime);
        var (text, engine) = ReadText(input);

        var reading = InvoiceTextParser.Parse(text, today, own);

        // Kur leximi i parë i fotos nuk mjafton, fotoja rilexohet në madhësinë SecondSide.
        if (engine != "pdf-text" && SecondSide > 0 && Missing(reading))
        {
            // The engine is fetched again rather than reused, and a null here skips the retry
            // instead of throwing.
            var second = recognizers.Current;
            if (second is not null)
            {
                // A failed second pass must not lose a usable first result, so every error except
                // OutOfMemoryException is swallowed here.
                try
                {
                    // Example: a 1500 px photo is read first at 2000 px, then again at 3000 px;
                    // the original bytes are reprepared rather than the first PNG.
                    var upscaled = InvoiceTextParser.Parse(second.Recognize(ForRecognition(input, SecondSide)), today, own);
                    reading = Combine(reading, upscaled);
                }
                catch (Exception recoveryException) when (recoveryException is not OutOfMemoryException)
                {
                    // rezervë: pa të, mbetet ajo që parsoi faza e parë
                }
            }
        }
        // The engine name stays that of the first pass even when the retry result was merged in.
        return (reading, engine);
    }

    /// <summary>Fatura s’u lexua mjaftueshëm. Mungon furnitori, totali me TVSH, numri i faturës ose data,
    /// ose nuk ka asnjë artikull.</summary>
    private static bool Missing(CloudInvoiceReading r) =>
        r.Supplier?.Nui is null
        || r.TotalInclVat is null || r.InvoiceNumber is null || r.IssueDate is null
        || (r.Lines?.Count ?? 0) == 0;

    public (string Text, string Engine) ReadText(byte[] input)
    {
        // PDF me tekst lexohet drejtpërdrejt, pa motorin e fotove.
        if (input.Length >= 4 && input[0] == '%' && input[1] == 'P' && input[2] == 'D' && input[3] == 'F')
        {
            var pdf = PdfText(input);
            // Fewer than 30 letters or digits means the PDF is treated as a scan; PDFs are never
            // sent to the photo engine.
            if (pdf.Count(char.IsLetterOrDigit) < 30)
            {
                throw new LocalReadException(
                    "Kjo PDF është e skanuar (pa tekst): në arkë lexohet vetëm si foto. " +
                    "Bëni foto dokumentit, ose përdorni leximin me AI.");
            }
            return (pdf, "pdf-text");
        }

        var recognizer = recognizers.Current
            ?? throw new LocalReadException(
                "Fotot nuk lexohen në këtë arkë: " + recognizers.Problem +
                " PDF-të me tekst lexohen.");

        // Invalid or unsupported images throw ArgumentException here, outside the try, so they do
        // not become LocalReadException.
        var image = ForRecognition(input);
        try
        {
            // Any engine failure is replaced by a generic user message; the original exception is
            // not kept as inner.
            return (recognizer.Recognize(image), recognizer.Name);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw new LocalReadException("Leximi në arkë dështoi për këtë foto. Provoni një foto tjetër ose PDF-në.");
        }
    }

    /// <summary>Teksti i një certifikate foto, i lexuar dy herë me motorin e zgjedhur. Për PDF, kur nuk ka
    /// motor, ose kur leximi dështon, kthehet tekst bosh.</summary>
    public string ReadCertificateText(byte[] input)
    {
        // Same "%PDF" magic check as ReadText; PDFs always yield empty text here.
        if (input.Length >= 4 && input[0] == '%' && input[1] == 'P' && input[2] == 'D' && input[3] == 'F')
            return "";

        var recognizer = recognizers.Current;
        if (recognizer is null) return "";
        try
        {
            var image = ForCertificate(input);
            // The image is read once with the flag set and once without, joined by a newline, so
            // the text may contain both readings.
            return recognizer.Recognize(image, true) + "\n" + recognizer.Recognize(image, false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return "";
        }
    }

    /// <summary>Përgatit foton e certifikatës për lexim. Ana e gjatë shkallëzohet në 2600 piksele, fotoja
    /// kthehet në të hirta dhe ndriçimi barazohet. Pjerrësia drejtohet kur është të paktën 0,3°, pastaj
    /// fotoja ri-kodohet si PNG.</summary>
    internal static byte[] ForCertificate(byte[] input)
    {
        using var loaded = SkiaSharp.SKBitmap.Decode(input) ?? throw new ArgumentException("Fotoja nuk u lexua.");
        // Small images are enlarged and large ones shrunk, always to a long side of exactly 2600
        // px, e.g. 1300×975 becomes 2600×1950.
        var scale = 2600.0 / Math.Max(loaded.Width, loaded.Height);
        using var resized = TelvoBex.Infrastructure.Imaging.Img.Resize(loaded, (int)Math.Round(loaded.Width * scale), (int)Math.Round(loaded.Height * scale), true);
        using var grey = ImagePreparation.ToGrey(resized);
        using var soft = ImagePreparation.EvenLightSoft(grey);
        var angle = ImagePreparation.EstimateSkew(soft);
        // Angles under 0.3° are left alone; Copy keeps straight separately owned so both usings
        // can dispose.
        using var straight = Math.Abs(angle) >= 0.3
            ? ImagePreparation.Rotate(soft, -angle) : soft.Copy();
        using var image = SkiaSharp.SKImage.FromBitmap(straight);
        using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    /// <summary>Teksti i një PDF me tekst. Fjalët grupohen në rreshta sipas lartësisë, brenda 4 pikave, dhe
    /// renditen nga e majta. Hapësirat mbi 14 pika shënohen me tre hapësira.</summary>
    internal static string PdfText(byte[] pdf)
    {
        try
        {
            using var doc = UglyToad.PdfPig.PdfDocument.Open(pdf);
            var sb = new System.Text.StringBuilder();
            foreach (var page in doc.GetPages())
            {
                var lines = new List<List<PdfPigWord>>();
                // Sorting by descending Bottom reads the page top to bottom, since PDF y grows
                // upward.
                foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom))
                {
                    // Each word is compared only with the first word of the current line, so a
                    // gradually sloping row can still split into several lines.
                    if (lines.Count > 0 && Math.Abs(lines[^1][0].BoundingBox.Bottom - word.BoundingBox.Bottom) <= 4)
                    {
                        lines[^1].Add(word);
                        continue;
                    }
                    lines.Add([word]);
                }
                foreach (var row in lines)
                {
                    var ordered = row.OrderBy(w => w.BoundingBox.Left).ToList();
                    for (var i = 0; i < ordered.Count; i++)
                    {
                        if (i > 0)
                            sb.Append(ordered[i].BoundingBox.Left - ordered[i - 1].BoundingBox.Right > 14 ? "   " : " ");
                        sb.Append(ordered[i].Text);
                    }
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any PdfPig error, including encrypted or damaged files, ends as this one user
            // message.
            throw new LocalReadException("PDF-ja nuk u hap.");
        }
    }

    /// <summary>Përgatit skedarin për lexim me madhësinë <see cref="TargetSide"/>.</summary>
    internal static byte[] ForRecognition(byte[] input) => ForRecognition(input, TargetSide);

    /// <summary>Përgatit foton për lexim. Ajo dekodohet, drejtohet sipas orientimit dhe shkallëzohet:
    /// të voglat zmadhohen deri në <paramref name="targetSide"/>, ato mbi 1,2 herë këtë madhësi
    /// zvogëlohen. Pastaj përgatitet me <see cref="ImagePreparation.Prepare"/> dhe ri-kodohet si PNG.</summary>
    internal static byte[] ForRecognition(byte[] input, int targetSide)
    {
        using var codec = SkiaSharp.SKCodec.Create(
            new SkiaSharp.SKMemoryStream(input)) ?? throw new ArgumentException("Lejohen vetëm PDF dhe foto JPEG, PNG ose WebP.");
        if (codec.EncodedFormat is not (SkiaSharp.SKEncodedImageFormat.Png
            or SkiaSharp.SKEncodedImageFormat.Jpeg or SkiaSharp.SKEncodedImageFormat.Webp))
        {
            throw new ArgumentException("Lejohen vetëm PDF dhe foto JPEG, PNG ose WebP.");
        }

        // Checked from the header before decoding; the long cast keeps huge dimensions from
        // overflowing int. 80 million pixels is the limit.
        if ((long)codec.Info.Width * codec.Info.Height > 80_000_000L)
            throw new ArgumentException("Fotoja ka shumë piksela.");
        using var original = SkiaSharp.SKBitmap.Decode(codec) ?? throw new ArgumentException("Fotoja nuk u lexua.");
        using var upright = TelvoBex.Features.Catalog.Images.ArticleImageProcessor.Upright(original, codec.EncodedOrigin);

        var longSide = Math.Max(upright.Width, upright.Height);
        double scale;
        // Example with targetSide 2000: a 1600 px side is scaled up to 2000, 2300 px is left as
        // is, and 4000 px is scaled down to 2400.
        if (longSide < targetSide)
        {
            scale = (double)targetSide / longSide; // fotot e vogla: qartësi më e madhe
        }
        else if (longSide > targetSide * 1.2)
        {
            scale = (targetSide * 1.2) / longSide; // fotot shumë të mëdha zvogëlohen
        }
        else
        {
            scale = 1;
        }
        var targetWidth = (int)Math.Round(upright.Width * scale);
        var targetHeight = (int)Math.Round(upright.Height * scale);
        using var resized = TelvoBex.Infrastructure.Imaging.Img.Resize(upright, targetWidth, targetHeight, true);
        using var prepared = ImagePreparation.Prepare(resized);
        using var image = SkiaSharp.SKImage.FromBitmap(prepared);
        using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }
}
