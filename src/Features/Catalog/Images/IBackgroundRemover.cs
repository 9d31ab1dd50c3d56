using SkiaSharp;

namespace TelvoBex.Features.Catalog.Images;

/// <summary>
/// Computer-vision core (production §2.2): subject MASK (neural) + deterministic beautify.
/// The item stays exactly as photographed; only the background becomes transparent.
/// </summary>
public interface IBackgroundRemover
{
    /// <summary>ניקוי ושיפור; כשהדגם חסר — חיתוך חכם (rim-light + vignette) ו-<see cref="BackgroundResult.BackgroundRemoved" /> שקרי. לעולם לא זורק.</summary>
    BackgroundResult Remove(SKBitmap photo);
}

/// <summary>מנוע שהרקע שלו נפתר ע״י דגם (ואם הוא יכול להיטען).</summary>
public interface IModelBackgroundRemover : IBackgroundRemover
{
    /// <summary>true כשהדגם נטען בלי להיכשל.</summary>
    bool Available { get; }
}
