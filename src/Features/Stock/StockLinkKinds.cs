namespace TelvoBex.Features.Stock;

/// <summary>Linked kind for stock item links.</summary>
public static class StockLinkKinds
{
    /// <summary>Linked as a part.</summary>
    public const string Part = "part";
    /// <summary>Linked as a pack.</summary>
    public const string Pack = "pack";
}

/// <summary>Cost basis policy kinds.</summary>
public static class StockCostBasis
{
    /// <summary>Net cost basis (Excluding VAT).</summary>
    public const string Net = "Net";
    /// <summary>Gross cost basis (Including VAT).</summary>
    public const string Gross = "Gross";
}
