using CY.Veri;

namespace CY.Arayuz;

/// <summary>Yerleşik testleri (--test) arayüzsüz çalıştırır: her test boş bir geçici veritabanında, giriş yapılmadan.</summary>
public static class TestKosucu
{
    /// <summary>Her test için bir satır ve "N passed, M failed" kapanışı yazar; başarısız test sayısını döndürür.</summary>
    public static int Calistir(Sektor sektor)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        int gecen = 0, kalan = 0;
        foreach (var (ad, govde) in d.Testler)
        {
            var dosya = Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-test-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                using (var app = new Uygulama(sektor, dosya) { BildirimHedefi = (_, _) => { } })
                    govde(app);
                gecen++;
                Console.WriteLine("✓ " + ad);
            }
            catch (Exception e)
            {
                kalan++;
                Console.WriteLine("✗ " + ad + ": " + e.Message);
            }
            finally
            {
                FirmaDosyalari.DosyaSil(dosya);
            }
        }
        Console.WriteLine(gecen + " passed, " + kalan + " failed");
        return kalan;
    }
}
