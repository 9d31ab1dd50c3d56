namespace TelvoBex.Features.Market;

/// <summary>
/// Which symbology an article's code can be printed in, and the symbol's modules: a string of
/// '1' (bar) and '0' (space), one character per module, without the quiet zones.
/// </summary>
public static class BarcodeSymbols
{
    /// <summary>Longest code printed as Code 128; a longer one does not fit a shelf label.</summary>
    public const int MaxCode128 = 40;

    /// <summary>
    /// EAN-13 or EAN-8 when the code is 13 or 8 digits with a correct check digit; otherwise Code
    /// 128 when it is printable ASCII; null for an empty, too long or unprintable code.
    /// </summary>
    public static PrintableBarcode? Choose(string? code)
    {
        var value = code?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        if (value.All(char.IsAsciiDigit))
        {
            if (value.Length == 13 && CheckDigit(value[..12]) == value[12] - '0')
                return new PrintableBarcode(BarcodeSymbology.Ean13, value);
            if (value.Length == 8 && CheckDigit(value[..7]) == value[7] - '0')
                return new PrintableBarcode(BarcodeSymbology.Ean8, value);
        }
        return value.Length <= MaxCode128 && value.All(c => c is >= ' ' and <= '~')
            ? new PrintableBarcode(BarcodeSymbology.Code128, value)
            : null;
    }

    /// <summary>The symbol's modules, '1' for a bar and '0' for a space.</summary>
    public static string Modules(PrintableBarcode code) => code.Symbology switch
    {
        BarcodeSymbology.Ean13 => Ean13(code.Value),
        BarcodeSymbology.Ean8 => Ean8(code.Value),
        _ => Code128(code.Value),
    };

    /// <summary>
    /// EAN/UPC check digit of the data digits: weights 3 and 1 from the right. For 12 digits this
    /// is the EAN-13 digit, for 7 the EAN-8 one.
    /// </summary>
    private static int CheckDigit(string data)
    {
        var sum = 0;
        for (var i = 0; i < data.Length; i++)
            sum += (data[data.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
        return (10 - sum % 10) % 10;
    }

    // Left-hand odd parity (L) digit codes; right-hand (R) is their complement, even parity (G)
    // the reverse of R.
    private static readonly string[] L =
        ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];

    /// <summary>Parity of the six left digits of an EAN-13, chosen by its first digit.</summary>
    private static readonly string[] Parity =
        ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];

    private static string R(int d) => new(L[d].Select(c => c == '0' ? '1' : '0').ToArray());

    private static string G(int d) => new(R(d).Reverse().ToArray());

    private static string Ean13(string v)
    {
        var sb = new System.Text.StringBuilder("101");
        var parity = Parity[v[0] - '0'];
        for (var i = 1; i <= 6; i++)
            sb.Append(parity[i - 1] == 'L' ? L[v[i] - '0'] : G(v[i] - '0'));
        sb.Append("01010");
        for (var i = 7; i <= 12; i++) sb.Append(R(v[i] - '0'));
        return sb.Append("101").ToString();
    }

    private static string Ean8(string v)
    {
        var sb = new System.Text.StringBuilder("101");
        for (var i = 0; i < 4; i++) sb.Append(L[v[i] - '0']);
        sb.Append("01010");
        for (var i = 4; i < 8; i++) sb.Append(R(v[i] - '0'));
        return sb.Append("101").ToString();
    }

    /// <summary>Bar/space widths of the 107 Code 128 symbols (106 is the stop).</summary>
    private static readonly string[] Code128Widths =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    private const int StartB = 104, StartC = 105, Stop = 106;

    /// <summary>
    /// Code set C (digit pairs) for an even run of digits, code set B otherwise; then the modulo
    /// 103 check symbol and the stop.
    /// </summary>
    private static string Code128(string v)
    {
        var values = new List<int>();
        if (v.Length >= 4 && v.Length % 2 == 0 && v.All(char.IsAsciiDigit))
        {
            values.Add(StartC);
            for (var i = 0; i < v.Length; i += 2) values.Add((v[i] - '0') * 10 + (v[i + 1] - '0'));
        }
        else
        {
            values.Add(StartB);
            values.AddRange(v.Select(c => c - ' '));
        }
        var check = values[0];
        for (var i = 1; i < values.Count; i++) check += values[i] * i;
        values.Add(check % 103);
        values.Add(Stop);

        var sb = new System.Text.StringBuilder();
        foreach (var value in values)
        {
            var widths = Code128Widths[value];
            for (var e = 0; e < widths.Length; e++)
                sb.Append(e % 2 == 0 ? '1' : '0', widths[e] - '0');
        }
        return sb.ToString();
    }
}
