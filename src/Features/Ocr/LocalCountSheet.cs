using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Features.Ocr;

public interface ITextRecognizer
{
    string Name { get; }
    bool Available { get; }
    string? Problem { get; }
    string Recognize(byte[] png);

    /// Reads in sparse or block layout. By default the layout flag is ignored and the plain
    /// reading is used.
    string Recognize(byte[] png, bool sparse) => Recognize(png);
}

/// <summary>
/// Where Tesseract's language data lives: the app base directory or the configured model directory.
/// </summary>
public static class Tessdata
{
    // Albanian and English data, loaded together.
    public const string Languages = "sqi+eng";

    public static string? Directory(Infrastructure.Security.LocalDataDirectory paths)
    {
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "tessdata"),
            Path.Combine(paths.ModelsDirectory, "tessdata"),
        ];
        // Both language files must be in the same folder because Languages loads them together.
        // The app folder wins when both places qualify.
        return candidates.FirstOrDefault(d => File.Exists(Path.Combine(d, "sqi.traineddata"))
                                              && File.Exists(Path.Combine(d, "eng.traineddata")));
    }
}

/// <summary>
/// Tesseract through the Tesseract library.
///
/// The library is used on Windows only; elsewhere the CLI recognizer carries the same job.
///
/// Access is serialized: the engine has no documented thread-safety guarantee.
/// </summary>
public sealed class TesseractLibraryRecognizer : ITextRecognizer, IDisposable
{
    private readonly Infrastructure.Security.LocalDataDirectory _paths;
    private readonly ILogger<TesseractLibraryRecognizer> _logger;
    private readonly Lock _gate = new();
    private Tesseract.TesseractEngine? _engine;
    private bool _failed;

    public TesseractLibraryRecognizer(Infrastructure.Security.LocalDataDirectory paths,
        ILogger<TesseractLibraryRecognizer> logger)
    { _paths = paths; _logger = logger; }

    public string Name => "tesseract";

    public string? Problem { get; private set; }
    public bool Available
    {
        get
        {
            // A failed library load sticks for the life of the process. After that, Available
            // stays false and Problem keeps the load error.
            if (_failed) return false;

            if (OperatingSystem.IsWindows())
            {
                if (Tessdata.Directory(_paths) is null)
                {
                    Problem = "Mungojnë të dhënat e gjuhëve të Tesseract-it (tessdata).";
                    return false;
                }
                // The first call here loads the engine under the gate, so just asking about
                // availability can take as long as a full load.
                using (_gate.EnterScope()) return Engine() is not null;
            }

            // On other platforms the library is never tried, so the CLI recognizer registered
            // after it is the one chosen.
            Problem = "Biblioteka e Tesseract-it nuk përdoret këtu; lexon programi tesseract.";
            return false;
        }
    }

    public string Recognize(byte[] png) => Recognize(png, sparse: false);

    public string Recognize(byte[] png, bool sparse)
    {
        // The gate covers the lazy load as well as the read, so two callers never share the engine
        // at once.
        using var _ = _gate.EnterScope();
        var engine = Engine() ?? throw new InvalidOperationException("Tesseract nuk u ngarkua.");
        using var pix = Tesseract.Pix.LoadFromMemory(png);
        using var page = engine.Process(pix, sparse ? Tesseract.PageSegMode.SparseText : Tesseract.PageSegMode.Auto);
        return page.GetText() ?? "";
    }

    /// A failed load is remembered and not retried.
    private Tesseract.TesseractEngine? Engine()
    {
        // On failure this returns null without retrying. Callers treat null as unavailable.
        if (_engine is not null || _failed) return _engine;
        try
        {
            var data = Tessdata.Directory(_paths);
            // Directory can be null only if the tessdata files vanished after Available checked
            // them. The constructor then throws and is caught below.
            _engine = new Tesseract.TesseractEngine(data!, Tessdata.Languages, Tesseract.EngineMode.Default);
            _engine.SetVariable("preserve_interword_spaces", "1");
            _logger.LogInformation("Local invoice reading: Tesseract library loaded");
        }
        catch (Exception e)
        {
            _failed = true;
            // Missing Visual C++ runtime and missing native DLL failures get a fixed message. Any
            // other detail is cut to 160 characters.
            string detail = e.GetBaseException().Message;
            Problem = detail.Contains("msvcp", StringComparison.OrdinalIgnoreCase)
                || detail.Contains("vcruntime", StringComparison.OrdinalIgnoreCase)
                || e.GetBaseException() is DllNotFoundException
                    ? OperatingSystem.IsWindows() ? "Bibliotekat e Tesseract-it nuk u ngarkuan (mungon Visual C++ Runtime ose skedarët në x64)."
                                                  : "Biblioteka e Tesseract-it nuk përdoret këtu; lexon programi tesseract."
                    : "Tesseract nuk u ngarkua: " + (detail.Length > 160 ? detail[..160] : detail);
            _logger.LogInformation("Tesseract library not available here ({Message}); trying the program", detail);
        }
        return _engine;
    }

    public void Dispose() => _engine?.Dispose();
}

/// <summary>
/// The tesseract program, for platforms where the library cannot load, found on the PATH, next to
/// the app, or in its default Windows install folder.
/// </summary>
public sealed class TesseractCliRecognizer : ITextRecognizer
{
    private readonly Infrastructure.Security.LocalDataDirectory _paths;
    private string? _exe;
    private volatile bool _looked;

    public TesseractCliRecognizer(Infrastructure.Security.LocalDataDirectory paths)
    {
        _paths = paths;
    }

    public string Name => "tesseract-cli";
    /// <summary>
    /// Available and Problem check the same two conditions, so Problem is null exactly when
    /// Available is true.
    /// </summary>
    public bool Available => Executable() is not null && Tessdata.Directory(_paths) is not null;
    public string? Problem =>
        Executable() is null
            ? (OperatingSystem.IsWindows() ? "Programi tesseract nuk është i instaluar." : "Programi tesseract nuk është i instaluar (sudo apt install tesseract-ocr).")
            : Tessdata.Directory(_paths) is null ? "Mungojnë të dhënat e gjuhëve të Tesseract-it (tessdata)." : null;

    public string Recognize(byte[] png) => Recognize(png, sparse: false);

    public string Recognize(byte[] png, bool sparse)
    {
        var exe = Executable() ?? throw new InvalidOperationException("Tesseract nuk është i instaluar.");
        // A fresh name per call keeps concurrent reads from overwriting each other's image. The
        // file is removed in the finally block even when the read fails or times out.
        var image = Path.Combine(Path.GetTempPath(), $"dalronix-ocr-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(image, png);
        try
        {
            var args = new System.Diagnostics.ProcessStartInfo(exe)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            };
            // Each value goes in as its own argument, so paths with spaces need no quoting.
            // "stdout" makes tesseract print the text instead of writing an output file.
            foreach (var a in new[] { image, "stdout", "--tessdata-dir", Tessdata.Directory(_paths)!, "-l", Tessdata.Languages,
                                      "-c", "preserve_interword_spaces=1" })
                args.ArgumentList.Add(a);
            // Page segmentation mode 11 is tesseract's sparse-text mode, the same layout the
            // library recognizer uses when sparse is set.
            if (sparse) { args.ArgumentList.Add("--psm"); args.ArgumentList.Add("11"); }
            using var process = System.Diagnostics.Process.Start(args) ?? throw new InvalidOperationException("Tesseract nuk u nis.");
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
            // Stderr is drained but never awaited so a full error pipe cannot stall the program
            // while stdout is read. After 120 seconds the whole process tree is killed and the
            // read counts as failed.
            if (!process.WaitForExit(120_000)) { process.Kill(true); throw new InvalidOperationException("Leximi në arkë zgjati shumë."); }
            return output.GetAwaiter().GetResult();
        }
        finally { try { File.Delete(image); } catch (IOException) { } }
    }

    private string? Executable()
    {
        // The search runs once and its result is cached, including a miss, so a program installed
        // after the first look is not found until restart.
        if (_looked) return _exe;
        var names = OperatingSystem.IsWindows() ? new[] { "tesseract.exe" } : new[] { "tesseract" };
        IEnumerable<string> roots = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Append(Path.Combine(AppContext.BaseDirectory, "tesseract"));
        if (OperatingSystem.IsWindows())
            roots = roots.Append(@"C:\Program Files\Tesseract-OCR");
        // Order decides the winner: PATH entries first, then the folder next to the app, then the
        // default Windows install folder.
        _exe = roots.SelectMany(d => names.Select(n => Path.Combine(d, n))).FirstOrDefault(File.Exists);
        _looked = true;
        return _exe;
    }
}

/// <summary>
/// Chooses the recognizer for this machine: the first registered one that is available.
/// </summary>
public sealed class LocalTextRecognizer
{
    private readonly IEnumerable<ITextRecognizer> _recognizers;
    public LocalTextRecognizer(IEnumerable<ITextRecognizer> recognizers) { _recognizers = recognizers; }
    private volatile LocalOcrHealth? _health;

    /// Health only restricts when a check actually ran and found the engine unusable; before the
    /// check the local route is trusted.
    public ITextRecognizer? Current
    {
        get
        {
            var h = _health;
            // A null health means no check has finished yet, so any available recognizer is
            // offered. A check that failed blocks every recognizer, even if one would work now.
            return h is not null && !h.Ready ? null : _recognizers.FirstOrDefault(r => r.Available);
        }
    }

    public LocalOcrHealth? Health => _health;

    /// <summary>
    /// The result of a finished check takes priority. Before any check, the problem is read from
    /// the recognizers themselves.
    /// </summary>
    public string? Problem => _health?.Problem ?? MainProblem();

    /// Reads the test image with the first available recognizer and remembers whether the test
    /// number came back.
    public LocalOcrHealth Check(Func<byte[]> testImage)
    {
        // This is the same choice Current makes, so the check tests the recognizer that uploads
        // will use.
        var recognizer = _recognizers.FirstOrDefault(r => r.Available);
        LocalOcrHealth health;
        if (recognizer is null)
            health = new LocalOcrHealth(false, null, MainProblem(), DateTimeOffset.UtcNow);
        else
        {
            try
            {
                // Success requires the exact digits drawn by TestLine. A load that returns empty
                // or garbled text counts as not ready.
                health = recognizer.Recognize(testImage()).Contains("812345678")
                    ? new LocalOcrHealth(true, recognizer.Name, null, DateTimeOffset.UtcNow)
                    : new LocalOcrHealth(false, recognizer.Name, "Tesseract u ngarkua, por nuk lexoi rreshtin e provës.", DateTimeOffset.UtcNow);
            }
            catch (Exception e)
            {
                // Any exception, including a library load failure, becomes a not-ready result
                // instead of escaping to the startup service.
                health = new LocalOcrHealth(false, recognizer.Name, "Tesseract dështoi në provë: " + e.GetBaseException().Message, DateTimeOffset.UtcNow);
            }
        }
        // The field is volatile because Check runs on a worker thread while requests read Current
        // and Health.
        _health = health;
        return health;
    }

    private string MainProblem() =>
        // The library failing is expected off Windows, so there the program's problem is the one stated.
        (!OperatingSystem.IsWindows()
            ? _recognizers.OfType<TesseractCliRecognizer>().Select(r => r.Problem).FirstOrDefault(p => p is not null)
              ?? _recognizers.Select(r => r.Problem).FirstOrDefault(p => p is not null)
            : _recognizers.Select(r => r.Problem).FirstOrDefault(p => p is not null))
        ?? "Tesseract nuk është i instaluar.";
}

/// <summary>
/// Whether the local text engine is actually usable — decided by trying it.
/// </summary>
public sealed record LocalOcrHealth(bool Ready, string? Engine, string? Problem, DateTimeOffset CheckedAt);

/// <summary>
/// Checks the local text engine once at startup so its status is known without an upload.
/// </summary>
public sealed class LocalOcrCheck : BackgroundService
{
    private readonly LocalTextRecognizer _recognizers;
    private readonly ILogger<LocalOcrCheck> _logger;
    public LocalOcrCheck(LocalTextRecognizer recognizers, ILogger<LocalOcrCheck> logger) { _recognizers = recognizers; _logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Delayed so the check does not compete with the server's own warm-up.
        try
        {
            // Cancelling during the delay or the check ends the service silently. The check runs
            // once and is never repeated.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            // Recognition blocks, so it runs on the thread pool instead of the hosting thread.
            var result = await Task.Run(() => _recognizers.Check(TestLine), stoppingToken);
            if (result.Ready) _logger.LogInformation("Local invoice reading ready ({Engine})", result.Engine);
            else _logger.LogInformation("Local invoice reading not available: {Problem}", result.Problem);
        }
        catch (OperationCanceledException) { }
    }

    /// A PNG with one line of text and a known number for the engine to read back.
    public static byte[] TestLine()
    {
        // The canvas is inside its own using block so it is disposed, and its drawing flushed to
        // the bitmap, before the bitmap is encoded.
        using var bitmap = new SkiaSharp.SKBitmap(900, 120, false);
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            canvas.Clear(SkiaSharp.SKColors.White);
            using var font = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 56);
            using var paint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, IsAntialias = true };
            // The number drawn here must match the string Check looks for. Change both together.
            canvas.DrawText("DalroNix 812345678", 30, 85, font, paint);
        }
        using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
        return image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
    }
}
