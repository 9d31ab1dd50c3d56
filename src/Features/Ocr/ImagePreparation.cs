using System.Runtime.InteropServices;
using SkiaSharp;

namespace TelvoBex.Features.Ocr;

/// <summary>
/// Prepara foto de documento para OCR: escala de cinza, iluminação
/// uniforme e correção de inclinação.
///
/// Nada aqui chama a rede; é processamento de imagem local, em SkiaSharp.
/// </summary>
public static class ImagePreparation
{
    /// <summary>Faixa em que o estimador de inclinação procura, em graus
    /// para cada lado.</summary>
    public const double MaxSkewDegrees = 10;

    public static SKBitmap Prepare(SKBitmap photo)
    {
        using var grey = ToGrey(photo);
        using var even = EvenLight(grey);
        double skew = EstimateSkew(even);
        // Angles under 0.3 degrees are left alone. The copy is needed because `even` is disposed
        // on return, so the caller always receives a new bitmap to own.
        return Math.Abs(skew) >= 0.3 ? Rotate(even, -skew) : even.Copy();
    }

    internal static SKBitmap ToGrey(SKBitmap photo)
    {
        var grey = new SKBitmap(new SKImageInfo(photo.Width, photo.Height,
            SKColorType.Gray8, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(grey);
        // Gray8 is opaque, so transparent parts of the photo would otherwise turn black. Starting
        // from white makes them paper.
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(photo, 0, 0);
        return grey;
    }

    /// <summary>
    /// Uniformiza a iluminação. O fundo é estimado com um filtro de máximo
    /// seguido de um desfoque largo (raio = maior lado/40). A divisão pelo
    /// fundo joga o papel para branco e preserva a tinta; depois o contraste
    /// é esticado entre os percentis de 1% e 95%.
    /// </summary>
    internal static SKBitmap EvenLight(SKBitmap grey)
    {
        int w = grey.Width, h = grey.Height;
        float blur = Math.Max(w, h) / 40f;
        using var background = new SKBitmap(new SKImageInfo(w, h,
            SKColorType.Gray8, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(background))
        using (var blurred = new SKPaint())
        {
            blurred.ImageFilter = SKImageFilter.CreateBlur(blur, blur);
            // The max-filter radius is a quarter of the blur radius, never less than 2. For a 4000
            // px side: blur 100, radius 25.
            using var lightest = Lightest(grey, Math.Max(2, (int)(blur / 4)));
            canvas.DrawBitmap(lightest, 0, 0, blurred);
        }

        var page = Bytes(grey);
        var fundo = Bytes(background);
        var norm = new byte[page.Length];
        var hist = new int[256];
        for (int i = 0; i < page.Length; i++)
        {
            // Dividing by the local background maps paper to about 255 and keeps ink dark. For
            // example, pixel 100 over background 200 gives 127. Max(1, …) avoids division by zero
            // on a black background.
            int v = (int)Math.Min(255, page[i] * 255.0 / Math.Max(1, (int)fundo[i]));
            norm[i] = (byte)v;
            hist[v]++;
        }
        int low = Percentile(hist, page.Length, 0.01);
        int high = Percentile(hist, page.Length, 0.95);
        // A range this narrow would blow up noise, so the stretch falls back to the identity
        // mapping.
        if (high - low < 30)             // folha pura ou preta pura
        {
            low = 0;
            high = 255;
        }
        for (int i = 0; i < norm.Length; i++)
        {
            // With low 20 and high 220, a pixel of 120 becomes 127. Values below low clamp to 0
            // and values above high clamp to 255.
            norm[i] = (byte)Math.Clamp((norm[i] - low) * 255 / Math.Max(1, high - low), 0, 255);
        }
        return FromBytes(norm, w, h);
    }

    /// <summary>
    /// Variante suave de <see cref="EvenLight"/>: o fundo é estimado só pelo
    /// desfoque (raio = maior lado/32), sem o filtro de máximo; cada pixel é
    /// dividido pelo fundo estimado e o contraste é esticado com
    /// <see cref="Stretch"/>.</summary>
    internal static SKBitmap EvenLightSoft(SKBitmap grey)
    {
        int w = grey.Width, h = grey.Height;
        float blur = Math.Max(w, h) / 32f;
        using var background = new SKBitmap(new SKImageInfo(w, h,
            SKColorType.Gray8, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(background))
        using (var blurred = new SKPaint())
        {
            blurred.ImageFilter = SKImageFilter.CreateBlur(blur, blur);
            canvas.DrawBitmap(grey, 0, 0, blurred);
        }

        var page = Bytes(grey);
        var fundo = Bytes(background);
        var norm = new byte[page.Length];
        for (int i = 0; i < page.Length; i++)
        {
            norm[i] = (byte)Math.Min(255, page[i] * 255.0 / Math.Max(1, (int)fundo[i]));
        }
        using var divided = FromBytes(norm, w, h);
        return Stretch(divided);
    }

    /// <summary>
    /// Corte de preto e branco global, sem a divisão pelo fundo estimado de
    /// <see cref="EvenLight"/>: estica o contraste entre os percentis de 1%
    /// e 90%.
    /// </summary>
    internal static SKBitmap Stretch(SKBitmap grey)
    {
        byte[] bytes = Bytes(grey);
        int[] hist = new int[256];
        foreach (byte b in bytes)
        {
            hist[b]++;
        }
        int low = Percentile(hist, bytes.Length, 0.01);
        int high = Percentile(hist, bytes.Length, 0.90);
        // Same fallback as in EvenLight: a near-flat histogram is not stretched.
        if (high - low < 30)
        {
            low = 0;
            high = 255;
        }
        var stretched = new byte[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
        {
            stretched[i] = (byte)Math.Clamp((bytes[i] - low) * 255 / Math.Max(1, high - low), 0, 255);
        }
        return FromBytes(stretched, grey.Width, grey.Height);
    }

    /// <summary>
    /// Ângulo em graus que alinha as linhas do texto, por busca direta:
    /// gira os pixels escuros e escolhe o ângulo de maior
    /// variância na projeção horizontal (método clássico de deskew).
    /// </summary>
    public static double EstimateSkew(SKBitmap grey)
    {
        // reduz para ~900px no maior lado — a direção das linhas não
        // precisa de resolução e o loop de ângulos fica rápido
        double scale = Math.Min(1.0, 900.0 / Math.Max(grey.Width, grey.Height));
        // Max(1, …) keeps a valid size for very thin images after downscaling.
        int w = Math.Max(1, (int)(grey.Width * scale));
        int h = Math.Max(1, (int)(grey.Height * scale));
        using var small = grey.Resize(new SKImageInfo(w, h,
            SKColorType.Gray8, SKAlphaType.Opaque), new SKSamplingOptions(SKFilterMode.Linear));
        byte[] bytes = Bytes(small);

        var points = new List<(int X, int Y)>();
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                if (bytes[y * w + x] < 128)
                {
                    points.Add((x, y));
                }
            }
        }
        // With fewer than 50 dark points, too little text can be found to measure. Zero means
        // Prepare does not rotate.
        if (points.Count < 50)
        {
            return 0;
        }
        // amostra: 20k pontos bastam para a projeção, o loop de ângulos
        // não precisa passar pela página inteira
        if (points.Count > 20000)
        {
            // Even stride sampling across the list keeps points from the whole page. For 50 000
            // points the step is 2.5.
            double step = points.Count / 20000.0;
            points = Enumerable.Range(0, 20000)
                .Select(i => points[(int)(i * step)])
                .ToList();
        }

        double best = 0;
        double bestVar = double.MinValue;
        // Twice the diagonal plus 2 bins. With the size/2 offset, every rotated projection (|y·cos
        // − x·sin| ≤ diagonal) lands at a non-negative index inside the array.
        int size = (int)Math.Ceiling(Math.Sqrt(w * w + h * h)) * 2 + 2;
        var hist = new int[size];
        // Steps of 0.25 degrees give 81 candidates. The 1e-9 keeps +10 in range despite
        // floating-point drift in the sum.
        for (double deg = -MaxSkewDegrees; deg <= MaxSkewDegrees + 1e-9; deg += 0.25)
        {
            Array.Clear(hist);
            var (sin, cos) = Math.SinCos(deg * Math.PI / 180);
            foreach (var (x, y) in points)
            {
                // rotaciona cada ponto pelo ângulo-candidato e projeta no
                // eixo vertical: linhas alinhadas geram picos altos nas caixas
                int proj = (int)(y * cos - x * sin) + size / 2;
                hist[proj]++;
            }
            double variance = 0;
            foreach (int v in hist)
            {
                // This is a sum of squares, not a true variance. Every angle projects the same
                // number of points, so it ranks angles the same way.
                variance += (double)v * v;
            }
            // The comparison is strict, so on a tie the first, most negative angle wins.
            if (variance > bestVar)
            {
                bestVar = variance;
                best = deg;
            }
        }
        return best;
    }

    internal static SKBitmap Rotate(SKBitmap grey, double degrees)
    {
        var dest = new SKBitmap(new SKImageInfo(grey.Width, grey.Height,
            SKColorType.Gray8, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(dest);
        canvas.Clear(SKColors.White);          // borda do giro vira fundo
        canvas.Translate(grey.Width / 2f, grey.Height / 2f);
        // The rotation is about the image centre. Output size equals input size, so rotated
        // corners are cropped and uncovered areas stay white.
        canvas.RotateDegrees((float)degrees);
        canvas.Translate(-grey.Width / 2f, -grey.Height / 2f);
        using var paint = new SKPaint();
        canvas.DrawImage(SKImage.FromBitmap(grey), 0, 0,
            new SKSamplingOptions(SKFilterMode.Linear), paint);
        return dest;
    }

    /// <summary>
    /// Filtro de máximo em janela — aproxima o fundo que as sombras não
    /// alcançam. Separável: um passe horizontal, um vertical.
    /// </summary>
    private static SKBitmap Lightest(SKBitmap grey, int r)
    {
        int w = grey.Width, h = grey.Height;
        byte[] src = Bytes(grey);
        var tmp = new byte[src.Length];
        var dst = new byte[src.Length];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // The window always contains x itself, so m is always set from real pixels.
                byte m = 0;
                // The window is clamped at the image edges, so border pixels use a shorter window.
                for (int i = Math.Max(0, x - r), j = Math.Min(w - 1, x + r); i <= j; i++)
                {
                    if (src[y * w + i] > m)
                    {
                        m = src[y * w + i];
                    }
                }
                tmp[y * w + x] = m;
            }
        }
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++)
            {
                byte m = 0;
                for (int i = Math.Max(0, y - r), j = Math.Min(h - 1, y + r); i <= j; i++)
                {
                    if (tmp[i * w + x] > m)
                    {
                        m = tmp[i * w + x];
                    }
                }
                dst[y * w + x] = m;
            }
        }
        return FromBytes(dst, w, h);
    }

    /// <summary>
    /// Returns the first grey level where the cumulative count reaches total·p. When total is 0 the
    /// target is 0 and level 0 is returned.
    /// </summary>
    private static int Percentile(int[] hist, int total, double p)
    {
        double target = total * p;
        long acc = 0;
        for (int i = 0; i < 256; i++)
        {
            acc += hist[i];
            if (acc >= target)
            {
                return i;
            }
        }
        return 255;
    }

    // um único pacote de pixels — evita GetPixel() dentro dos laços
    // (a imagem tem milhões de pixels e perde o batch nativo)
    private static byte[] Bytes(SKBitmap gray8)
    {
        // The packed array has no row padding: index y·width + x.
        var bytes = new byte[gray8.Width * gray8.Height];
        int rowBytes = gray8.RowBytes;
        nint ptr = gray8.GetPixels();
        for (int y = 0; y < gray8.Height; y++)
        {
            // RowBytes can be larger than the width, so rows are copied one at a time instead of
            // as a single block.
            Marshal.Copy(ptr + y * rowBytes, bytes, y * gray8.Width, gray8.Width);
        }
        return bytes;
    }

    private static SKBitmap FromBytes(byte[] bytes, int w, int h)
    {
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Gray8, SKAlphaType.Opaque));
        int rowBytes = bmp.RowBytes;
        nint ptr = bmp.GetPixels();
        for (int y = 0; y < h; y++)
        {
            // Same row-by-row copy in the other direction, so the bitmap's row padding is
            // respected.
            Marshal.Copy(bytes, y * w, ptr + y * rowBytes, w);
        }
        return bmp;
    }
}
