using System.Collections.Generic;

namespace TelvoBex.Features.Ocr
{
    /// <summary>
    /// Метаданни за начина на разчитане на документа. <see cref="Method"/> е
    /// методът на разчитане, <see cref="Engine"/> е кратко етикетче на
    /// използвания двигател. <see cref="FallbackReason"/> е причината за
    /// преминаване към резервен разчет, ако има такава. <see cref="Cost"/>
    /// носи разхода на разчета. <see cref="AiUsedToday"/> /
    /// <see cref="AiDailyLimit"/> са дневното използване и лимит на AI.
    /// </summary>
    public sealed record OcrMethodInfo(
        string Method,
        string Engine,
        string? FallbackReason,
        OcrCostDto Cost,
        int? AiUsedToday,
        int? AiDailyLimit);

    /// <summary>
    /// Резултат от OCR предварителен разчет на документ за контрагент.
    /// Това е <b>чернова</b>, която после се потвърждава.
    /// Полето Warnings носи предупреждения за съмнителните места в разчета.
    /// </summary>
    public sealed record PartnerDocDraft(
        PartnerDocReading Fields,
        System.Guid? ExistingPartnerId,
        string? ExistingPartnerName,
        IReadOnlyList<string> Warnings,
        OcrMethodInfo Read);

    /// <summary>
    /// Един ред от разчетен ценоразпис. Това е ЧЕРНОВА, която после се
    /// потвърждава от човек.
    /// <para>
    /// VatLetter = буквата на ДДС група. <see cref="UnitCode"/> = мерна
    /// единица; <see cref="CategoryCode"/> = код на категорията;
    /// <see cref="Category"/> = текст на категорията.
    /// </para>
    /// <para>
    /// ExistingArticleId/ExistingName/ExistingPriceMinor описват вече
    /// съществуващ артикул, съответстващ на реда.
    /// <b>Unsure</b> = полета, разчетени с колебание.
    /// </para>
    /// </summary>
    public sealed record ArticleRowDraft(
        int RowNo,
        string Name,
        string? Code,
        string? Barcode,
        long? PriceMinor,
        string? VatLetter,
        string? UnitCode,
        string? CategoryCode,
        string? Category,
        string Confidence,
        System.Guid? ExistingArticleId,
        string? ExistingName,
        long? ExistingPriceMinor,
        IReadOnlyList<string> Unsure
    );

    /// <summary>
    /// Чернова на разпознат ценоразпис.
    /// Warnings — предупреждения на ниво документ.
    /// <see cref="Read"/> носи метаданните за начина на разчитане.
    /// </summary>
    public sealed record ArticleListDraft(
        IReadOnlyList<ArticleRowDraft> Rows,
        IReadOnlyList<string> Warnings,
        OcrMethodInfo Read
    );
}
