namespace TelvoBex.Features.Stock;

/// <summary>An article's recipe: its components and the total cost (null when a component has no cost).</summary>
public sealed record RecipeDto(Guid ArticleId, IReadOnlyList<RecipeLineDto> Lines, long? CostMinor);

/// <summary>One component of a recipe, the quantity per unit of the article and its cost at average cost.</summary>
public sealed record RecipeLineDto(Guid ComponentArticleId, string Name, string UnitCode, decimal Quantity, long? CostMinor);

/// <summary>The whole recipe of an article; an empty or missing list removes it.</summary>
public sealed record SetRecipeRequest(IReadOnlyList<RecipeLineRequest>? Lines);

public sealed record RecipeLineRequest(Guid ComponentArticleId, decimal Quantity);
