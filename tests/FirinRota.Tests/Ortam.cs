/*
 * Gives each test its own database file opened through the application. It also provides helpers
 * that log in under a role, create products, customers and deliveries with random name suffixes,
 * build dates relative to today and check error messages. Test parallelization is turned off for
 * the whole assembly. Dispose closes the application before removing the files.
 */
using CY.Veri;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FirinRota.Tests;

/// <summary>Boş, geçici bir firma dosyası; program onu nasıl açıyorsa öyle (FirinRotaSektoru ile).</summary>
public sealed class Ortam : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps tests from sharing data.
    /// </summary>
    private readonly string _dosya = Path.Combine(Path.GetTempPath(), "firinrota-test-" + Guid.NewGuid().ToString("N") + ".db");

    public Uygulama App { get; }

    /// <summary>
    /// The notification target ignores both of its arguments.
    /// </summary>
    public Ortam() => App = new Uygulama(new FirinRotaSektoru(), _dosya) { BildirimHedefi = (_, _) => { } };

    /// <summary>Rolde bir kullanıcı oluşturur ve onunla giriş yapar; kullanıcı id'si döner.</summary>
    public long Giris(string rol)
    {
        // Logging out first lets a test switch roles partway through.
        App.CikisYap();
        var eposta = rol + Guid.NewGuid().ToString("N")[..6] + "@test.local";
        var id = App.KullaniciOlustur(rol, eposta, "Parola1", rol);
        Assert.True(App.GirisYap(eposta, "Parola1"));
        return id;
    }

    public long Urun(decimal fiyat = 10, decimal kdv = 1) => App.Kaydet("urun", new Kayit
    {
        ["ad"] = "Ürün " + Guid.NewGuid().ToString("N")[..4], ["kategori"] = "simit_pogaca", ["gramaj"] = 100,
        ["toptan_fiyati"] = fiyat, ["kdv_orani"] = kdv, ["iade_kabul"] = 1, ["aktif"] = 1,
    });

    public long Musteri(Kayit? ek = null)
    {
        var k = new Kayit { ["unvan"] = "Müşteri " + Guid.NewGuid().ToString("N")[..4], ["durum"] = "aktif", ["iade_politikasi"] = "tam_iade" };
        // Entries from ek are applied after the defaults, so they override them.
        if (ek != null) foreach (var (a, d) in ek) k[a] = d;
        return App.Kaydet("musteri", k);
    }

    public long Teslimat(long musteri, string tarih, long urun, long teslim, long iade = 0, Kayit? ek = null)
    {
        var k = new Kayit { ["musteri_id"] = musteri, ["tarih"] = tarih, ["durum"] = "teslim_edildi" };
        if (ek != null) foreach (var (a, d) in ek) k[a] = d;
        // The delivery gets exactly one line with the given product and counts.
        return App.Kaydet("teslimat", k, null, [new Kayit { ["urun_id"] = urun, ["teslim_adet"] = teslim, ["iade_adet"] = iade }]);
    }

    /// <summary>
    /// A negative fark gives past days; for example, -1 gives yesterday.
    /// </summary>
    public static string Gun(int fark) => Tr.TarihEkle(Tr.Bugun(), fark, "day");

    /// <summary>Kuralın Hata (ya da DogrulamaHatasi) verdiğini ve iletinin parçayı içerdiğini doğrular.</summary>
    public static void HataVerir(Action islem, string parca)
    {
        var h = Assert.ThrowsAny<Hata>(islem);
        // Both texts pass through TrKucuk before the containment check.
        Assert.Contains(Tr.TrKucuk(parca), Tr.TrKucuk(h.Message));
    }

    public void Dispose()
    {
        App.Dispose();
        // The app is disposed first so the files are released, and File.Delete does not throw when
        // a companion file is absent.
        foreach (var ek in new[] { "", "-wal", "-shm" }) File.Delete(_dosya + ek);
    }
}
