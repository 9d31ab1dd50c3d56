namespace TelvoBex.Domain.Enums;

/// <summary>רשימת קודים v8 (אתר פשוטות): מזומן / כרטיס אשראי / שובר / צ׳ק / מטבע דיגיטלי / אחר.</summary>
public enum PaymentMethod
{
    /// <summary>
    /// Values mirror the wire PaymentType and must keep the same numbers.
    /// </summary>
    Cash = 1,
    CreditCard = 2,
    Voucher = 3,
    Cheque = 4,
    CryptoCurrency = 5,
    Other = 6,
}
