/*
 * Immutable records describing a VAT review: a snapshot with payer flag, pending count, categories
 * and articles; a request carrying category- and article-level letter assignments; and a result
 * reporting confirmed versus still-pending counts.
 */
namespace TelvoBex.Application.Setup;

public sealed record VatReviewCategoryDto(string CategoryCode, string CategoryName, int Pending, string? SuggestedLetter);
public sealed record VatReviewArticleDto(Guid Id, string Name, string? Sku, string? CategoryCode, string? VatLetter);
public sealed record VatReviewDto(bool IsVatPayer, int Pending,
    IReadOnlyList<VatReviewCategoryDto> Categories, IReadOnlyList<VatReviewArticleDto> Articles);
public sealed record VatReviewCategoryAssignment(string CategoryCode, string VatLetter);
public sealed record VatReviewArticleAssignment(Guid ArticleId, string VatLetter);
/// <summary>
/// Every member defaults to null, so a request may carry category assignments, article assignments,
/// both or neither, with or without an operator id.
/// </summary>
public sealed record VatReviewRequest(IReadOnlyList<VatReviewCategoryAssignment>? Categories = null,
    IReadOnlyList<VatReviewArticleAssignment>? Articles = null, Guid? OperatorId = null);
public sealed record VatReviewResultDto(int Confirmed, int StillPending);
