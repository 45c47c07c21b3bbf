/*
 * Turns one stored record into an HTML page and opens it. Html builds the page and Ac writes it to
 * a temporary file and hands that file to the shell. Html either calls a named writer registered
 * in app.Davranis.Belgeler, or lays out the record's schema fields as label–value rows followed by
 * a table of its line items. AlanBicimi holds per-type rules that turn stored values into display
 * text and edit-box text, and turn typed input back into storable values; Html uses its display,
 * label and numeric checks.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kayıt belgelerinin yazdırılması: HTML sayfası kurulur, geçici dosyaya yazılır ve tarayıcıda açılır
/// (kullanıcı tarayıcıdan yazdırır). Bu sınıf WPF'siz çalışır.</summary>
public static class Yazdirma
{
    /// <summary>Kaydın belgesi HTML olarak. <paramref name="belge"/> verilirse Davranis.Belgeler'deki belge
    /// yazılır; verilmezse kaydın etiketli alanları (ve kalemleri) basit bir sayfa olur (ör. tahsilat makbuzu).</summary>
    public static string Html(Uygulama app, string tablo, long id, string? belge = null)
    {
        var t = app.Sema.Tablo(tablo);
        // A missing record throws Hata with the singular table name and the id written in
        // invariant digits.
        var k = app.Bul(tablo, id) ?? throw new Hata(t.Tekil + " bulunamadı (#" + id.ToString(CultureInfo.InvariantCulture) + ").");
        var firma = app.Ayar("firma_adi");
        // A blank firma_adi gives no prefix; otherwise the firm name, after BelgeBicim.Kacis, is
        // placed before ad with a dash. Callers pass ad already run through BelgeBicim.Kacis.
        string Baslik(string ad) => (string.IsNullOrWhiteSpace(firma) ? "" : BelgeBicim.Kacis(firma) + " — ") + ad;

        if (belge is not null)
        {
            // Only names registered in app.Davranis.Belgeler can be printed; any other name throws
            // before any HTML is built.
            if (!app.Davranis.Belgeler.TryGetValue(belge, out var yaz)) throw new Hata("Tanımlı olmayan belge: " + belge);
            // The title uses the document's label from the table schema, or the singular table
            // name when the label is missing or empty.
            var etiket = t.Belgeler.FirstOrDefault(x => x.Ad == belge)?.Etiket is { Length: > 0 } e ? e : t.Tekil;
            var b = new BelgeYazici(Baslik(BelgeBicim.Kacis(etiket)));
            yaz(b, k, app);
            return b.Html();
        }

        var y = new BelgeYazici(Baslik(BelgeBicim.Kacis(t.Tekil + " " + app.GorunumAdi(tablo, id))));
        // One cache serves both the field rows and the item rows, so a linked record or user is
        // looked up once per page.
        var onbellek = new Dictionary<(string, long), string>();
        var satirlar = new List<(string, string)>();
        foreach (var (alan, a) in t.Alanlar)
        {
            var m = AlanBicimi.Goster(app, tablo, alan, k[alan], onbellek);
            // Fields whose display text is empty are left out of the definition table.
            if (m.Length > 0) satirlar.Add((BelgeBicim.Kacis(AlanBicimi.Etiket(t, alan)), BelgeBicim.Kacis(m)));
        }
        y.TanimTablosu(satirlar);

        // Line items are printed only when the table defines both an item table and a link field.
        // The link field itself is not shown as a column.
        if (t.Kalem is { } kt && t.Bag is { } bag)
        {
            var kTanim = app.Sema.Tablo(kt);
            var alanlar = kTanim.Alanlar.Where(x => x.Key != bag).ToList();
            // Holds the indices of numeric columns; for columns [urun, miktar, fiyat] where miktar
            // is "tam" and fiyat is "para", this is [1, 2].
            var sag = alanlar.Select((x, i) => (x, i)).Where(p => AlanBicimi.Sayisal(p.x.Value)).Select(p => p.i).ToList();
            // Each item row becomes its display strings in the same column order as the headers.
            var kalemler = app.Kalemler(tablo, id).Select(s => (IReadOnlyList<string>)alanlar
                .Select(x => BelgeBicim.Kacis(AlanBicimi.Goster(app, kt, x.Key, s[x.Key], onbellek))).ToList()).ToList();
            y.Bolum(BelgeBicim.Kacis(kTanim.Etiket is { Length: > 0 } ke ? ke : "Kalemler"));
            y.Tablo(alanlar.Select(x => BelgeBicim.Kacis(AlanBicimi.Etiket(kTanim, x.Key))), kalemler, sag);
        }
        y.Not("Yazdırma: " + Saat.Simdi.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
        return y.Html();
    }

    /// <summary>Belgeyi geçici bir .html dosyasına yazar ve varsayılan tarayıcıda açar.</summary>
    public static void Ac(Uygulama app, string tablo, long id, string? belge = null)
    {
        var html = Html(app, tablo, id, belge);
        // The name combines the brand's AsciiAd, the document or table name, the id and a
        // timestamp to the second. Two prints of the same record within one second get the same
        // name, and the second write replaces the first.
        var ad = app.Sektor.Marka.AsciiAd + "-" + (belge ?? tablo) + "-" + id.ToString(CultureInfo.InvariantCulture) + "-"
                 + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".html";
        var yol = Path.Combine(Path.GetTempPath(), ad);
        // UTF8Encoding(false) writes the text without a byte-order mark.
        File.WriteAllText(yol, html, new UTF8Encoding(false));
        // UseShellExecute lets the operating system open the .html file with its default program.
        // The returned Process, if any, is disposed at once and not waited on.
        Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true })?.Dispose();
    }
}

/// <summary>Alan değerlerinin gösterimi, düzenleme metni ve girişten çözümü (şema türüne göre; WPF'siz).</summary>
internal static class AlanBicimi
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>Düzenleme kutularında Türkçe ondalık ayırıcı (binliksiz).</summary>
    internal static readonly NumberFormatInfo TrGiris = new() { NumberDecimalSeparator = ",", NegativeSign = "-" };
    /// <summary>
    /// Accepted date inputs, tried as exact formats; all are stored as yyyy-MM-dd.
    /// </summary>
    private static readonly string[] TarihGirisleri = ["yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy"];
    /// <summary>
    /// The last pattern accepts a bare date, which is read as midnight.
    /// </summary>
    private static readonly string[] TarihSaatGirisleri =
        ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm", "dd.MM.yyyy HH:mm", "d.M.yyyy H:mm", "yyyy-MM-dd"];

    /// <summary>Alanın etiketi; şemada yoksa alan adı.</summary>
    internal static string Etiket(TabloTanimi t, string alan) =>
        t.Alanlar.GetValueOrDefault(alan)?.Etiket is { Length: > 0 } e ? e : alan switch
        {
            "id" => "No",
            "olusturma" => "Oluşturma",
            _ => alan,
        };

    /// <summary>Sayısal tür mü (sağa yaslanır).</summary>
    internal static bool Sayisal(AlanTanimi? a) => a?.Tur is "tam" or "ondalik" or "para";

    /// <summary>Değerin okunur gösterimi: seçim etiketi, bağlı kaydın adı, kullanıcı adı, para, tarih, ✓ …
    /// <paramref name="onbellek"/> bağlı kayıt adlarını bir yükleme boyunca saklar.</summary>
    internal static string Goster(Uygulama app, string tablo, string alan, object? deger, Dictionary<(string, long), string>? onbellek = null)
    {
        if (deger is null or DBNull) return "";
        var a = app.Sema.Tablolar.GetValueOrDefault(tablo)?.Alanlar.GetValueOrDefault(alan);
        // Fields not in the schema are shown as raw text, except "olusturma", which is shown as a
        // date and time when it can be read as one.
        if (a is null) return alan == "olusturma" && Cevir.Tarih(deger) is { } o ? o.ToString("dd.MM.yyyy HH:mm", Inv) : Cevir.Metin(deger);
        switch (a.Tur)
        {
            case "secim":
            case "coklu":
                return app.Goster(tablo, alan, deger);
            case "baglanti":
            {
                var id = Cevir.Tam(deger);
                // An id of 0, or a link field without a target table, shows as empty.
                if (id == 0 || a.Tablo is null) return "";
                if (onbellek is null) return app.GorunumAdi(a.Tablo, id);
                // The cache key is the target table plus the id, so the same id in different
                // tables is looked up separately.
                if (!onbellek.TryGetValue((a.Tablo, id), out var ad)) onbellek[(a.Tablo, id)] = ad = app.GorunumAdi(a.Tablo, id);
                return ad;
            }
            case "kullanici":
            {
                var id = Cevir.Tam(deger);
                if (id == 0) return "";
                if (onbellek is null) return app.KullaniciAdi(id);
                if (!onbellek.TryGetValue(("", id), out var ad)) onbellek[("", id)] = ad = app.KullaniciAdi(id);
                return ad;
            }
            case "para": return Tr.ParaBicim(deger);
            case "ondalik": return Tr.SayiKisa(deger, a.Basamak ?? 2);
            case "tam": return Tr.SayiBicim(deger);
            // When Tr.TarihBicim gives empty text, the raw value is shown instead.
            case "tarih": return Tr.TarihBicim(deger) is { Length: > 0 } t ? t : Cevir.Metin(deger);
            case "tarihsaat": return Cevir.Tarih(deger) is { } z ? z.ToString("dd.MM.yyyy HH:mm", Inv) : Cevir.Metin(deger);
            // Any value that Cevir.Bos treats as empty shows nothing; every other value shows a
            // check mark.
            case "bayrak": return Cevir.Bos(deger) ? "" : "✓";
            default: return Cevir.Metin(deger);
        }
    }

    /// <summary>Değerin düzenleme kutusundaki metni (sayılar "1234,5", tarihler yyyy-MM-dd).</summary>
    internal static string Duzenleme(AlanTanimi a, object? deger)
    {
        if (deger is null or DBNull) return "";
        return a.Tur switch
        {
            "tam" => Cevir.Tam(deger).ToString(Inv),
            "ondalik" or "para" => Cevir.Ondalik(deger).ToString("0.##########", TrGiris),
            "tarih" => Cevir.Tarih(deger) is { } t ? t.ToString("yyyy-MM-dd", Inv) : Cevir.Metin(deger),
            "tarihsaat" => Cevir.Tarih(deger) is { } z ? z.ToString("yyyy-MM-dd HH:mm", Inv) : Cevir.Metin(deger),
            _ => Cevir.Metin(deger),
        };
    }

    /// <summary>Girişi saklanacak değere çevirir (sayı, "yyyy-MM-dd", 1/0, id …); boş giriş null.
    /// Geçersiz girişte alan etiketiyle <see cref="Hata"/>.</summary>
    internal static object? Coz(AlanTanimi a, string etiket, object? ham)
    {
        // The checks run in order: bool becomes 1 or 0, DateTime becomes text in the field's date
        // format, and any other non-string value is returned unchanged.
        if (ham is bool b) return b ? 1L : 0L;
        if (ham is DateTime dt) return a.Tur == "tarihsaat" ? dt.ToString("yyyy-MM-dd HH:mm:ss", Inv) : dt.ToString("yyyy-MM-dd", Inv);
        if (ham is not string && ham is not null) return ham;
        var s = ((string?)ham ?? "").Trim();
        // Empty or whitespace-only input clears the field (null), except a "bayrak" field, which
        // becomes 0.
        if (s.Length == 0) return a.Tur == "bayrak" ? 0L : null;
        switch (a.Tur)
        {
            case "tam":
                // Whole numbers are rounded half away from zero: a parsed 2.5 is stored as 3 and
                // -2.5 as -3.
                return Tr.SayiCoz(s) is { } t ? (long)Math.Round(t, MidpointRounding.AwayFromZero) : throw new Hata(etiket + ": geçersiz sayı (" + s + ").");
            case "ondalik":
            case "para":
                return Tr.SayiCoz(s) ?? throw new Hata(etiket + ": geçersiz sayı (" + s + ").");
            case "tarih":
                // Input in any of the TarihGirisleri formats is rewritten as yyyy-MM-dd, so stored
                // dates have one form.
                return DateTime.TryParseExact(s, TarihGirisleri, Inv, DateTimeStyles.None, out var g)
                    ? g.ToString("yyyy-MM-dd", Inv) : throw new Hata(etiket + ": geçersiz tarih (" + s + "; örn. 2026-05-27).");
            case "tarihsaat":
                return DateTime.TryParseExact(s, TarihSaatGirisleri, Inv, DateTimeStyles.None, out var z)
                    ? z.ToString("yyyy-MM-dd HH:mm:ss", Inv) : throw new Hata(etiket + ": geçersiz tarih-saat (" + s + "; örn. 2026-05-27 08:30).");
            case "saat":
                // Times are normalised to HH:mm: "9:05" becomes "09:05", and a seconds part is
                // dropped.
                return TimeOnly.TryParseExact(s, ["HH:mm", "H:mm", "HH:mm:ss"], Inv, DateTimeStyles.None, out var sa)
                    ? sa.ToString("HH:mm", Inv) : throw new Hata(etiket + ": geçersiz saat (" + s + "; örn. 08:30).");
            case "bayrak":
                return Cevir.Bos(s) ? 0L : 1L;
            case "baglanti":
            case "kullanici":
                // Input that Cevir.Tam reads as 0 clears the link; any other value is stored as
                // the id.
                return Cevir.Tam(s) is var id && id != 0 ? id : null;
            default:
                return s;
        }
    }
}
