using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Sayfa ve rapor kabı: çizim işlevini güncel parametrelerle çalıştırır; <see cref="SayfaBaglami.Yenile"/>
/// işlevi yeniden çalıştırıp içeriği değiştirir. <see cref="SayfaIcerigi"/> sonucu başlık, alt başlık ve eylem
/// düğmeleriyle gösterilir; diğer sonuçlar öğe olarak.</summary>
internal sealed class SayfaKabi : DockPanel
{
    private readonly Uygulama _app;
    private readonly string _etiket;
    private readonly Func<Uygulama, SayfaBaglami, object> _ciz;
    private readonly SayfaBaglami _baglam;
    private readonly ContentControl _ust = new() { Margin = new Thickness(24, 20, 24, 0), Focusable = false };
    private readonly ScrollViewer _kaydirici = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false,
    };

    /// <summary>Kabı kurar ve ilk çizimi yapar.</summary>
    internal SayfaKabi(Uygulama app, string etiket, Func<Uygulama, SayfaBaglami, object> ciz, Dictionary<string, string?> parametreler)
    {
        _app = app;
        _etiket = etiket;
        _ciz = ciz;
        _baglam = new SayfaBaglami(parametreler, Ciz);
        LastChildFill = true;
        SetDock(_ust, Dock.Top);
        Children.Add(_ust);
        Children.Add(_kaydirici);
        Ciz();
    }

    /// <summary>Çizim işlevini güncel parametrelerle yeniden çalıştırır (kaydırma konumu korunur).</summary>
    private void Ciz()
    {
        object sonuc;
        try
        {
            sonuc = _ciz(_app, _baglam);
        }
        catch (Exception e)
        {
            sonuc = Ui.Uyari(_etiket + " gösterilemedi: " + e.Message, "hata");
        }
        UIElement govde;
        if (sonuc is SayfaIcerigi si)
        {
            _ust.Content = Parcalar.EkranBasligi(string.IsNullOrWhiteSpace(si.Baslik) ? _etiket : si.Baslik, si.AltBaslik, si.Aksiyonlar);
            govde = si.Govde;
        }
        else
        {
            _ust.Content = Parcalar.EkranBasligi(_etiket, null);
            govde = Parcalar.Oge(sonuc);
        }
        _kaydirici.Content = new Border { Padding = new Thickness(24, 0, 24, 24), Child = govde };
    }
}
