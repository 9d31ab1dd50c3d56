namespace TelvoBex.Features.SalesBook;

/// <summary>Sales book kinds.</summary>
public static class SalesBookKinds
{
    /// <summary>VAT sales book kind.</summary>
    public const string Vat = "vat";

    /// <summary>Small company sales book kind.</summary>
    public const string Small = "small";
}
