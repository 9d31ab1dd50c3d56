/*
 * Protobuf enums for coupon and payment types. OriginalName records each value's proto name, and
 * zero is the Unknown member, as proto3 enums require.
 */
using Google.Protobuf.Reflection;

namespace Atk;

public enum CouponType
{
    [OriginalName("UnknownType")] UnknownType = 0,
    [OriginalName("Sale")] Sale = 1,
    [OriginalName("Cancel")] Cancel = 2,
    [OriginalName("Return")] Return = 3,
}

/// <summary>
/// Values 1 to 6 have the same numbers and names as the domain PaymentMethod enum.
/// </summary>
public enum PaymentType
{
    [OriginalName("UnknownPayment")] UnknownPayment = 0,
    [OriginalName("Cash")] Cash = 1,
    [OriginalName("CreditCard")] CreditCard = 2,
    [OriginalName("Voucher")] Voucher = 3,
    [OriginalName("Cheque")] Cheque = 4,
    [OriginalName("CryptoCurrency")] CryptoCurrency = 5,
    [OriginalName("Other")] Other = 6,
}
