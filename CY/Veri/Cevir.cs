using System.Globalization;

namespace CY.Veri;

/// <summary>
/// Değer dönüşümleri. SQLite'tan gelen değerler (long, double, string, null) ve uygulamanın
/// kendi değerleri (int, decimal, bool, DateTime) istenen türe çevrilir; geçersiz değer hata
/// vermez, 0 / boş / null olur.
/// </summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Değeri metne çevirir: null → "", sayılar değişmez kültürle ("350.5"),
    /// bool → "1"/"0", tarih-saat → "yyyy-MM-dd HH:mm:ss".</summary>
    public static string Metin(object? x) => x switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "1" : "0",
        decimal d => d.ToString("0.############", Inv),
        double d => double.IsFinite(d) ? d.ToString("0.############", Inv) : d.ToString(Inv),
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? ""
    };

    /// <summary>Metin bir sayı mı? Değişmez ("1234.5") ve Türkçe ("1.234,5") biçim kabul edilir.</summary>
    public static bool SayisalMi(string? s) => Tr.SayiCoz(s ?? "") is not null;

    /// <summary>Ondalık sayıya çevirir; null ya da geçersiz → 0.</summary>
    public static decimal Ondalik(object? x)
    {
        try
        {
            return x switch
            {
                null or DBNull => 0m,
                decimal d => d,
                long l => l,
                int i => i,
                double d => double.IsFinite(d) ? (decimal)d : 0m,
                bool b => b ? 1m : 0m,
                string s => Tr.SayiCoz(s) ?? 0m,
                _ => Tr.SayiCoz(Metin(x)) ?? 0m
            };
        }
        catch (OverflowException)
        {
            return 0m;
        }
    }

    /// <summary>Tam sayıya çevirir, kesirli kısım atılır ("12", "12.0", 12.7 → 12); null ya da geçersiz → 0.</summary>
    public static long Tam(object? x)
    {
        try
        {
            switch (x)
            {
                case null or DBNull: return 0;
                case long l: return l;
                case int i: return i;
                case bool b: return b ? 1 : 0;
                case double d: return double.IsFinite(d) ? (long)Math.Truncate(d) : 0;
                case decimal m: return (long)Math.Truncate(m);
            }
            var t = x as string ?? Metin(x);
            if (long.TryParse(t.Trim(), NumberStyles.AllowLeadingSign, Inv, out var n)) return n;
            return Tr.SayiCoz(t) is { } k ? (long)Math.Truncate(k) : 0;
        }
        catch (OverflowException)
        {
            return 0;
        }
    }

    private static readonly string[] TarihBicimleri =
    [
        "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss.FFFFFFF",
        "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
        "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-ddTHH:mmK"
    ];

    /// <summary>Tarihe çevirir: DateTime aynen; "yyyy-MM-dd", "yyyy-MM-dd HH:mm[:ss]" ve ISO "T"
    /// biçimleri çözülür; başka her şey null.</summary>
    public static DateTime? Tarih(object? x)
    {
        switch (x)
        {
            case DateTime t: return t;
            case null or DBNull: return null;
        }
        var s = (x as string ?? Metin(x)).Trim();
        if (s.Length < 10) return null;
        return DateTime.TryParseExact(s, TarihBicimleri, Inv, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>Boş mu? null, boş/boşluk metin, her türden sayısal sıfır, "0" ve false → true.
    /// 0/1 bayrakları ve boş değerler için.</summary>
    public static bool Bos(object? x) => x switch
    {
        null or DBNull => true,
        string s => s.Trim() is var t && (t.Length == 0 || t == "0" || t.Equals("false", StringComparison.OrdinalIgnoreCase)
                                          || (Tr.SayiCoz(t) is { } k && k == 0m)),
        bool b => !b,
        long l => l == 0,
        int i => i == 0,
        double d => d == 0,
        decimal m => m == 0,
        _ => Metin(x).Trim().Length == 0
    };

    /// <summary>Yalnızca null ya da boş/boşluk metin için true; 0 gerçek bir değer sayılır.</summary>
    public static bool NullVeyaBos(object? x) => x switch
    {
        null or DBNull => true,
        string s => string.IsNullOrWhiteSpace(s),
        _ => false
    };
}
