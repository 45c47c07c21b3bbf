using System.Runtime.CompilerServices;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Programın girişi: <c>--test</c> arayüzsüz testleri, <c>--ekran &lt;klasör&gt;</c> ekran görüntülerini çalıştırır;
/// aksi halde masaüstü uygulamasını başlatır. Bu sınıf hiçbir WPF türü adlandırmaz: WPF'li yollar ayrı
/// sınıflardaki, satır içine alınmayan yöntemlerdedir, böylece <c>--test</c> WPF'siz makinede de çalışır.
/// </summary>
public static class Baslat
{
    /// <summary>Argümanlara göre çalışır; süreç çıkış kodunu döndürür.</summary>
    public static int Calistir(Sektor sektor, string[] args)
    {
        if (Array.IndexOf(args, "--test") >= 0) return TestKosucu.Calistir(sektor);

        int i = Array.IndexOf(args, "--ekran");
        if (i >= 0)
        {
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                Console.Error.WriteLine("Kullanım: --ekran <klasör>");
                return 2;
            }
            return EkranKaydi.Calistir(sektor, args[i + 1]);
        }

        return Masaustu.Calistir(sektor);
    }
}

/// <summary>Firma ve demo veritabanı dosyaları (WPF'siz).</summary>
internal static class FirmaDosyalari
{
    /// <summary>Demo yöneticisinin e-postası.</summary>
    internal const string DemoEposta = "demo@firma.local";
    /// <summary>Demo yöneticisinin parolası.</summary>
    internal const string DemoSifre = "demo";

    /// <summary>Firmanın veritabanı dosyası.</summary>
    internal static string FirmaYolu(Sektor sektor) => Path.Combine(Uygulama.VeriKlasoru(sektor), "firma.db");

    /// <summary>Demo veritabanı dosyası.</summary>
    internal static string DemoYolu(Sektor sektor) => Path.Combine(Uygulama.VeriKlasoru(sektor), "demo.db");

    /// <summary>Veritabanı dosyasını (WAL ekleriyle) siler.</summary>
    internal static void DosyaSil(string dosya)
    {
        foreach (var ek in new[] { "", "-wal", "-shm" })
            if (File.Exists(dosya + ek)) File.Delete(dosya + ek);
    }

    /// <summary>Dosyayı silip yeniden kurar: firma adı, demo yöneticisi, demo verisi; yönetici olarak giriş yapılmış döner.</summary>
    internal static Uygulama DemoKur(Sektor sektor, string dosya)
    {
        DosyaSil(dosya);
        var app = new Uygulama(sektor, dosya);
        try
        {
            app.AyarYaz("firma_adi", sektor.DemoFirmaAdi);
            app.KullaniciOlustur("Demo Yönetici", DemoEposta, DemoSifre, "yonetici");
            app.DemoYukle();
            if (!app.GirisYap(DemoEposta, DemoSifre)) throw new Hata("Demo yöneticisiyle giriş yapılamadı.");
            return app;
        }
        catch
        {
            app.Dispose();
            throw;
        }
    }
}
