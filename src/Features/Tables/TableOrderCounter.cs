namespace TelvoBex.Features.Tables;

/// <summary>Fila única (Id = 1) con el último número de pedido emitido. Sustituye a la antigua
/// "último cliente por mesa" (fijo por mesa, p. ej. 001…008). Consumir y persistir es atómico
/// bajo un lock singleton, así no hay dos pedidos con el mismo número ni mientras se espera el
/// lock puede el almacén perderse. El valor visible llega al usuario en base36, 2 caracteres
/// (01…09, 0A…0Z, en orden lexicográfico = numérico).</summary>
public sealed class TableOrderCounter
{
    /// <summary>Clave de la fila única del contador.</summary>
    public int Id { get; set; } = 1;
    /// <summary>Último número emitido (empieza en 0; el primero es 1).</summary>
    public long Last { get; set; }
}

/// <summary>Formas de sala. Cadena estable en dominio y API; la única
/// persistencia sigue siendo el blob Ui (clave SalonLayout), no hay columna aquí.</summary>
public static class DiningShapes
{
    /// <summary>
    /// These strings are what clients send and what is kept in the layout blob; renaming one breaks
    /// stored layouts and callers.
    /// </summary>
    public const string Square = "square";
    public const string Round = "round";
    public const string Rect = "rect";

    /// <summary>Conjunto admitido por el validador del endpoint de escritura de sala.</summary>
    public static readonly HashSet<string> All = new() { Square, Round, Rect };
}
