using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>
/// Türkçe biçimlendirme ve tarih yardımcıları. Tarihler "yyyy-MM-dd" metinleridir. Biçim üyeleri
/// <c>object?</c> üzerinde genişletme metodudur: hem <c>Tr.ParaBicim(x, "₺")</c> hem
/// <c>x.ParaBicim()</c> yazılabilir.
/// </summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>tr-TR sayı biçimi (binlik ".", ondalık ","). Kültür verisine (ICU) bağlı kalmamak için elle kurulur.</summary>
    private static readonly NumberFormatInfo TrSayi = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
        NumberGroupSizes = [3],
        NegativeSign = "-",
    };

    private static readonly string[] Aylar =
        ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];

    /// <summary>DayOfWeek sırasıyla (Pazar = 0) gün adları.</summary>
    private static readonly string[] Gunler =
        ["Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi"];

    // ---- Tarih ----

    /// <summary>Bugün, "yyyy-MM-dd".</summary>
    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    /// <summary>Şu an, "yyyy-MM-dd HH:mm:ss".</summary>
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>Bu ayın ilk günü, "yyyy-MM-dd".</summary>
    public static string AyBasi()
    {
        var b = Saat.Bugun;
        return new DateTime(b.Year, b.Month, 1).ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>Tarihe gün ya da yıl ekler (<paramref name="birim"/>: "day", "year").
    /// Saatli tarih saatli döner. Geçersiz tarih aynen döner.</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        if (Cevir.Tarih(tarih) is not { } d) return tarih;
        d = birim.Trim().ToLowerInvariant() switch
        {
            "day" => d.AddDays(miktar),
            "year" => d.AddYears(miktar),
            _ => throw new ArgumentException("Bilinmeyen tarih birimi: " + birim, nameof(birim))
        };
        return d.ToString(tarih.Trim().Length > 10 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", Inv);
    }

    /// <summary>İki tarih arasındaki gün sayısı (<paramref name="b"/> − <paramref name="a"/>);
    /// saatler yok sayılır. Geçersiz tarihte 0.</summary>
    public static int GunFarki(string? a, string? b) =>
        Cevir.Tarih(a) is { } x && Cevir.Tarih(b) is { } y ? (int)(y.Date - x.Date).TotalDays : 0;

    /// <summary>ISO hafta günü: 1 = Pazartesi … 7 = Pazar.</summary>
    public static int IsoGun(DateTime tarih) => ((int)tarih.DayOfWeek + 6) % 7 + 1;

    // ---- Sayı ----

    /// <summary>
    /// Kullanıcı girdisini sayıya çözer: "1.234,5", "1234,5", "1234.5", "1,234.5". İki ayırıcı
    /// birlikteyse sondaki ondalıktır; yalnız "," ondalıktır; yalnız tek "." ondalıktır; aynı ayırıcı
    /// birden çok geçerse binliktir ("1.234.567"). Boş ya da geçersiz → null.
    /// </summary>
    public static decimal? SayiCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var s = new StringBuilder(metin.Length);
        foreach (var c in metin.Trim())
            if (!char.IsWhiteSpace(c) && c != '\'' && c != '_') s.Append(c);
        var t = s.ToString();
        if (t.Length == 0) return null;

        // Exponent forms ("1E-05") come only from machine output; they are invariant.
        if (t.Contains('e') || t.Contains('E'))
            return decimal.TryParse(t, NumberStyles.Float, Inv, out var e) ? e : null;

        int nokta = t.Count(c => c == '.'), virgul = t.Count(c => c == ',');
        if (nokta > 0 && virgul > 0)
        {
            // The last separator is the decimal mark; the other one groups thousands.
            bool virgulOndalik = t.LastIndexOf(',') > t.LastIndexOf('.');
            char ondalik = virgulOndalik ? ',' : '.', binlik = virgulOndalik ? '.' : ',';
            if (t.Count(c => c == ondalik) > 1 || t.IndexOf(binlik) > t.IndexOf(ondalik)) return null;
            t = t.Replace(binlik.ToString(), "").Replace(ondalik, '.');
        }
        else if (virgul > 0)
            t = virgul == 1 ? t.Replace(',', '.') : t.Replace(",", "");
        else if (nokta > 1)
            t = t.Replace(".", "");

        return decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var d) ? d : null;
    }

    /// <summary>Para biçimi, tr-TR: "1.234,50" (2 ondalık).</summary>
    public static string ParaBicim(this object? x) => SayiBicim(x, 2);

    /// <summary>Para biçimi simgeyle: "1.234,50 ₺".</summary>
    public static string ParaBicim(this object? x, string simge) =>
        string.IsNullOrEmpty(simge) ? ParaBicim(x) : ParaBicim(x) + " " + simge;

    /// <summary>tr-TR binlik gruplu, sabit ondalıklı sayı: SayiBicim(1234.5, 2) → "1.234,50".</summary>
    public static string SayiBicim(this object? x, int basamak = 0)
    {
        basamak = Math.Clamp(basamak, 0, 10);
        var d = Yuvarla(Cevir.Ondalik(x), basamak);
        return d.ToString("N" + basamak.ToString(Inv), TrSayi);
    }

    /// <summary>tr-TR binlik gruplu, en çok <paramref name="maxBasamak"/> ondalıklı, sondaki sıfırlar
    /// atılmış sayı: "12,5", "1.200".</summary>
    public static string SayiKisa(this object? x, int maxBasamak = 2)
    {
        maxBasamak = Math.Clamp(maxBasamak, 0, 10);
        var d = Yuvarla(Cevir.Ondalik(x), maxBasamak);
        return d.ToString("#,##0" + (maxBasamak > 0 ? "." + new string('#', maxBasamak) : ""), TrSayi);
    }

    /// <summary>Yarım yukarı yuvarlar; eksi sıfırı düz sıfıra çevirir.</summary>
    private static decimal Yuvarla(decimal d, int basamak)
    {
        d = Math.Round(d, basamak, MidpointRounding.AwayFromZero);
        return d == 0m ? 0m : d;
    }

    // ---- Tarih biçimi ----

    /// <summary>Kısa tarih "27.05.2026" (saat atılır); boş ya da geçersizse "".</summary>
    public static string TarihBicim(this object? x) =>
        Cevir.Tarih(x) is { } d ? d.ToString("dd.MM.yyyy", Inv) : "";

    /// <summary>Uzun tarih "27 Mayıs 2026 Çarşamba"; <paramref name="haftaGunu"/> false ise gün adı yok.
    /// Boş ya da geçersizse "".</summary>
    public static string TarihUzun(this object? x, bool haftaGunu = true)
    {
        if (Cevir.Tarih(x) is not { } d) return "";
        var s = d.Day.ToString(Inv) + " " + Aylar[d.Month - 1] + " " + d.Year.ToString(Inv);
        return haftaGunu ? s + " " + Gunler[(int)d.DayOfWeek] : s;
    }

    // ---- Metin ----

    /// <summary>Metni en çok <paramref name="uzunluk"/> karaktere kısaltır; kesilirse sonuna "…" konur.</summary>
    public static string Kisalt(string? metin, int uzunluk)
    {
        metin ??= "";
        if (metin.Length <= uzunluk) return metin;
        if (uzunluk <= 0) return "";
        if (uzunluk == 1) return "…";
        return metin[..(uzunluk - 1)].TrimEnd() + "…";
    }

    /// <summary>Güvenli alt metin: hiç hata vermez, aralık dışı kısım boş sayılır.</summary>
    public static string AltMetin(this object? metin, int bas, int uzunluk)
    {
        var s = Cevir.Metin(metin);
        if (bas < 0) bas = 0;
        if (uzunluk <= 0 || bas >= s.Length) return "";
        return s.Substring(bas, Math.Min(uzunluk, s.Length - bas));
    }

    /// <summary>Türkçe küçük harf (İ → i, I → ı).</summary>
    public static string TrKucuk(string? metin) =>
        (metin ?? "").Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    /// <summary>Boş mu? (<see cref="Cevir.Bos"/>: null, boş metin, sayısal sıfır, false.)</summary>
    public static bool Bos(this object? x) => Cevir.Bos(x);

    // ---- Telefon ----

    /// <summary>Uluslararası numara, yalnız rakam ve "+" olmadan: "0532 123 45 67" → "905321234567".
    /// Boş ya da kısa numarada "".</summary>
    public static string TelefonUluslararasi(string? telefon)
    {
        var r = Rakamlar(telefon);
        if (r.StartsWith("00", StringComparison.Ordinal)) r = r[2..];
        if (r.Length == 11 && r[0] == '0') return "9" + r;
        if (r.Length == 10 && r[0] != '0') return "90" + r;
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) return r;
        // Other countries' numbers are kept as they are once they are long enough.
        return r.Length >= 11 ? r : "";
    }

    /// <summary>Ulusal gösterim "0532 123 45 67"; çözülemeyen numara kırpılmış haliyle döner.</summary>
    public static string TelefonBicim(string? telefon)
    {
        var r = Rakamlar(telefon);
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) r = r[2..];
        else if (r.Length == 11 && r[0] == '0') r = r[1..];
        if (r.Length != 10) return (telefon ?? "").Trim();
        return "0" + r[..3] + " " + r[3..6] + " " + r[6..8] + " " + r[8..];
    }

    private static string Rakamlar(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    // ---- Yazıyla ----

    private static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    private static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    private static readonly string[] Binler =
        ["", "bin", "milyon", "milyar", "trilyon", "katrilyon", "kentilyon", "seksilyon", "septilyon", "oktilyon"];

    /// <summary>Tutarı yazıyla verir: 1234.50 → "bin iki yüz otuz dört Türk lirası elli kuruş";
    /// 0 → "sıfır Türk lirası". Kuruş iki haneye yuvarlanır.</summary>
    public static string Yaziyla(this object? tutar)
    {
        var d = Math.Round(Cevir.Ondalik(tutar), 2, MidpointRounding.AwayFromZero);
        var eksi = d < 0;
        d = Math.Abs(d);
        var lira = decimal.Truncate(d);
        var kurus = (int)((d - lira) * 100m);
        var parcalar = new List<string>();
        if (lira > 0 || kurus == 0) parcalar.Add((lira == 0 ? "sıfır" : SayiYaziyla(lira)) + " Türk lirası");
        if (kurus > 0) parcalar.Add(SayiYaziyla(kurus) + " kuruş");
        return (eksi && d != 0 ? "eksi " : "") + string.Join(" ", parcalar);
    }

    /// <summary>Pozitif tam sayıyı küçük harfli Türkçe sözcüklere çevirir ("bir", yüz ve binden önce söylenmez).</summary>
    private static string SayiYaziyla(decimal n)
    {
        var gruplar = new List<int>();
        while (n > 0)
        {
            gruplar.Add((int)(n % 1000));
            n = decimal.Truncate(n / 1000);
        }
        var sozler = new List<string>();
        for (int i = gruplar.Count - 1; i >= 0; i--)
        {
            int g = gruplar[i];
            if (g == 0) continue;
            if (!(i == 1 && g == 1)) sozler.Add(UcHane(g));
            if (i > 0) sozler.Add(Binler[i]);
        }
        return string.Join(" ", sozler);
    }

    private static string UcHane(int g)
    {
        var s = new List<string>();
        int yuz = g / 100, on = g / 10 % 10, bir = g % 10;
        if (yuz > 1) s.Add(Birler[yuz]);
        if (yuz > 0) s.Add("yüz");
        if (on > 0) s.Add(Onlar[on]);
        if (bir > 0) s.Add(Birler[bir]);
        return string.Join(" ", s);
    }
}
