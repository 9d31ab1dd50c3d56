namespace TelvoBex.Features.Pharmacy;

using System.Text.Json.Serialization;

/// <summary>Pharmacy-register row.</summary>
public sealed record RegisterRowDto(
    Guid PrescriptionId,
    DateTimeOffset IssuedAt,
    // Coupon number rendered as a JSON string: a ulong can exceed IEEE-754 double precision and
    // would silently lose precision when round-tripped through a browser-side parser. The
    // JsonNumberHandling.WriteAsString attribute keeps the integer on the .NET side; only the
    // wire serialisation flips to a string.
    [property: JsonNumberHandling(JsonNumberHandling.WriteAsString)]
    ulong CouponNumber,
    string? Article,
    decimal Quantity,
    string? UnitCode,
    bool Controlled,
    string Number,
    string Doctor,
    string Operator);
