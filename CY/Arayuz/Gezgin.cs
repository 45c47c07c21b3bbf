using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Gezinme: kayıt formu, liste, sayfa, rapor ve yazdırma. İmzalar WPF'siz; açık uygulamayı ana pencere
/// <see cref="Uygulama"/> üzerinden verir, pencerenin kendisi <see cref="AnaPencere.Etkin"/>'dedir.
/// Ana pencere yokken (ör. --ekran) gezinme çağrıları bir şey yapmaz.
/// </summary>
public static class Gezgin
{
    /// <summary>Ana pencerenin açık uygulaması (giriş yapılmış firma); yoksa null.</summary>
    internal static Uygulama? Uygulama { get; set; }

    /// <summary>Kaydı formda açar (kapanana kadar bekler).</summary>
    public static void Ac(string tablo, long id)
    {
        if (Uygulama is { } app) KayitFormu.Goster(app, tablo, id);
    }

    /// <summary>Yeni kayıt formunu açar; kaydedilirse yeni id, vazgeçilirse null.</summary>
    public static long? YeniKayit(string tablo) =>
        Uygulama is { } app ? KayitFormu.Goster(app, tablo, null) : null;

    /// <summary>Tablonun listesini açar; <paramref name="filtre"/>nin özellikleri alan = değer süzgecidir.</summary>
    public static void Liste(string tablo, object? filtre) =>
        AnaPencere.Etkin?.Git("t:" + tablo, SayfaBaglami.Parametrele(filtre));

    /// <summary>Sayfayı parametreleriyle açar.</summary>
    public static void Sayfa(string sayfa, object? parametreler) =>
        AnaPencere.Etkin?.Git("s:" + sayfa, SayfaBaglami.Parametrele(parametreler));

    /// <summary>Raporu parametreleriyle açar.</summary>
    public static void Rapor(string rapor, object? parametreler = null) =>
        AnaPencere.Etkin?.Git("r:" + rapor, SayfaBaglami.Parametrele(parametreler));

    /// <summary>Kaydın belgesini (ya da belge adı yoksa alanlarını) tarayıcıda yazdırmak üzere açar.</summary>
    public static void Yazdir(string tablo, long id, string? belge = null)
    {
        if (Uygulama is not { } app) return;
        try
        {
            Yazdirma.Ac(app, tablo, id, belge);
        }
        catch (Exception e) when (e is Hata or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            app.Bildir("hata", "Yazdırılamadı: " + e.Message);
        }
    }

    /// <summary>"s:sayfa" ya da "r:rapor" öğesinin çizim işlevi; kayıtlı değilse null.</summary>
    internal static Func<Uygulama, SayfaBaglami, object>? Cizim(Uygulama app, string oge) =>
        (oge.StartsWith("s:", StringComparison.Ordinal) ? app.Davranis.Sayfalar
            : oge.StartsWith("r:", StringComparison.Ordinal) ? app.Davranis.Raporlar : null)?.GetValueOrDefault(oge[2..]);

    /// <summary>Menü öğesinin ("t:tablo", "s:sayfa", "r:rapor") etiketi: menü grubunun etiketi, tablonun
    /// etiketi ya da addan türetilen metin.</summary>
    internal static string Etiket(Uygulama app, string oge)
    {
        foreach (var g in app.Sema.Menu)
            if (g.Etiketler.TryGetValue(oge, out var e) && e.Length > 0) return e;
        var ad = oge.Length > 2 && oge[1] == ':' ? oge[2..] : oge;
        if (oge.StartsWith("t:", StringComparison.Ordinal) && app.Sema.Tablolar.GetValueOrDefault(ad)?.Etiket is { Length: > 0 } te) return te;
        var m = ad.Replace('-', ' ').Replace('_', ' ');
        return m.Length == 0 ? oge : (m[0] == 'i' ? 'İ' : char.ToUpperInvariant(m[0])) + m[1..];
    }
}
