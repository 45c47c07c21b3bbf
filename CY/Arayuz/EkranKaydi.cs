/*
 * Renders every screen scenario of the sector to PNG files without showing a window. Calistir
 * reuses or creates a WPF Application with the theme merged and builds a throwaway demo database
 * in the temp folder. For each scenario, Ciz builds a fixed-width visual and Kaydet lays it out
 * and encodes it. A failing scenario is reported and the loop continues. The temporary database is
 * deleted at the end whatever happened.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Ekran görüntüleri (<c>--ekran &lt;klasör&gt;</c>): geçici bir demo veritabanında sektörün her ekran senaryosu
/// (sayfa ya da rapor) 1280 px genişlikte çizilir ve &lt;klasör&gt;/&lt;ad&gt;.png olarak kaydedilir.
/// </summary>
public static class EkranKaydi
{
    /// <summary>Görüntü genişliği (piksel).</summary>
    private const int Genislik = 1280;

    /// <summary>Senaryoları çizer; her dosya için bir satır yazar. Bir senaryo hata verirse diğerleri denenir ve 1 döner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Calistir(Sektor sektor, string klasor)
    {
        // A new Application shuts down only explicitly, since no window is ever shown here.
        var uygulama = Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        uygulama.Resources.MergedDictionaries.Add(Tema.Sozluk(sektor.Marka.Renk));
        Directory.CreateDirectory(klasor);
        // A GUID in "N" format makes the temp file name unique per run.
        var dosya = Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-ekran-" + Guid.NewGuid().ToString("N") + ".db");
        int sonuc = 0;
        try
        {
            using var app = FirmaDosyalari.DemoKur(sektor, dosya);
            // Notifications are discarded; no window exists to show them.
            app.BildirimHedefi = (_, _) => { };
            // The scenario list is materialized before any rendering starts.
            foreach (var s in sektor.EkranSenaryolari(app).ToList())
            {
                var yol = Path.Combine(Path.GetFullPath(klasor), s.Ad + ".png");
                try
                {
                    Kaydet(Ciz(app, s), yol);
                    Console.WriteLine(yol);
                }
                catch (Exception e)
                {
                    sonuc = 1;
                    Console.WriteLine("✗ " + s.Ad + ": " + e.Message);
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("✗ demo veritabanı: " + e.Message);
            sonuc = 1;
        }
        finally
        {
            // A file that cannot be deleted is left behind without changing the exit code.
            try { FirmaDosyalari.DosyaSil(dosya); }
            catch (IOException) { }
        }
        return sonuc;
    }

    /// <summary>Senaryonun sayfa ya da raporunu çizer: başlık (ve alt başlık) ile gövde, beyaz zeminde.</summary>
    private static FrameworkElement Ciz(Uygulama app, EkranSenaryosu s)
    {
        var h = s.Hedef;
        // A missing target throws Hata, which the loop in Calistir reports for that scenario only.
        var ciz = Gezgin.Cizim(app, h) ?? throw new Hata("Sayfa ya da rapor bulunamadı: " + h);

        var sonuc = ciz(app, new SayfaBaglami(SayfaBaglami.Parametrele(s.Parametreler), () => { }));
        var baslik = Gezgin.Etiket(app, h);
        string? alt = null;
        UIElement govde;
        if (sonuc is SayfaIcerigi si)
        {
            // A page's own title replaces the menu label only when it is not blank.
            if (!string.IsNullOrWhiteSpace(si.Baslik)) baslik = si.Baslik;
            alt = si.AltBaslik;
            govde = si.Govde;
        }
        else govde = Parcalar.Oge(sonuc);

        var y = new StackPanel();
        y.Children.Add(Parcalar.EkranBasligi(baslik, alt));
        y.Children.Add(govde);
        var kok = new Border { Background = Brushes.White, Padding = new Thickness(24), Width = Genislik, Child = y };
        kok.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        kok.SetValue(TextElement.FontFamilyProperty, new FontFamily("Segoe UI"));
        return kok;
    }

    /// <summary>Öğeyi ölçüp yerleştirir, 96 dpi bit eşleme olarak çizer ve PNG kaydeder.</summary>
    private static void Kaydet(FrameworkElement oge, string yol)
    {
        // Infinite height lets the element report its natural height, which Arrange then uses.
        oge.Measure(new Size(Genislik, double.PositiveInfinity));
        oge.Arrange(new Rect(0, 0, Genislik, Math.Ceiling(oge.DesiredSize.Height)));
        oge.UpdateLayout();
        // A no-op invoke at Background priority lets queued higher-priority dispatcher work run
        // before the second layout pass.
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Background);
        oge.UpdateLayout();
        // Height is at least 1 pixel and rounded up; 843.2 gives 844.
        var yukseklik = Math.Max(1, (int)Math.Ceiling(Math.Max(oge.ActualHeight, oge.DesiredSize.Height)));
        var bmp = new RenderTargetBitmap(Genislik, yukseklik, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(oge);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(bmp));
        using var akis = File.Create(yol);
        kodlayici.Save(akis);
    }
}
