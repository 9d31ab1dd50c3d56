namespace TelvoBex.Features.FastFood;

/// <summary>Tipos de pedidos suportados pelo ecrã da cozinha. Persistidos como string.</summary>
public static class OrderTypes
{
    /// <summary>
    /// These strings are stored in the database; changing them breaks reading of existing orders.
    /// </summary>
    public const string EatIn = "eatin";
    public const string TakeAway = "takeaway";
    public const string Delivery = "delivery";

    /// <summary>
    /// Lists every accepted type.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [EatIn, TakeAway, Delivery];
}
