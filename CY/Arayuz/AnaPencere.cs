/*
 * Builds the main window shown after login: a 240-pixel menu column and a content column, with the
 * notification stack layered over the content. The constructor publishes this window and its
 * Uygulama through static slots (Etkin, Gezgin.Uygulama, the app's notification target) so other
 * code can navigate and notify. The Closed handler clears each slot only if it still points here,
 * then disposes the app. Every menu click and every outside navigation request ends in Git, which
 * closes open record forms, builds one screen for the item key, highlights the matching menu
 * button and swaps the content.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Ana pencere: solda menü (Pano, şemanın menü grupları, Ayarlar, kullanıcı ve çıkış), sağda tek içerik alanı
/// (liste, sayfa, rapor, pano ya da ayarlar) ve köşede bildirimler. <see cref="Gezgin"/> bu pencereye gider.
/// </summary>
internal sealed class AnaPencere : Window
{
    /// <summary>Açık ana pencere; yoksa null.</summary>
    internal static AnaPencere? Etkin { get; private set; }

    /// <summary>Pencerenin bildirim yığını.</summary>
    internal Panel BildirimAlani { get; } = Bildirimler.Alan();

    private readonly Sektor _sektor;
    private readonly Uygulama _app;
    /// <summary>
    /// The one content host whose Content Git replaces on every navigation; it does not take
    /// keyboard focus itself.
    /// </summary>
    private readonly ContentControl _icerik = new() { Focusable = false };
    /// <summary>
    /// Menu buttons by item key, filled by MenuOgesi and read by Sec; keys such as "t:x" are
    /// compared ordinally.
    /// </summary>
    private readonly Dictionary<string, Button> _menu = new(StringComparer.Ordinal);
    /// <summary>
    /// Company-name line under the brand; created once so BasligiYaz can update it after settings
    /// are saved without rebuilding the menu.
    /// </summary>
    private readonly TextBlock _firma = Ui.Yazi("", ikinci: true, boyut: 12, sar: true);

    /// <summary>Giriş yapılmış uygulamayla ana pencere; Gezgin ve bildirim hedefi bu pencereye bağlanır.</summary>
    internal AnaPencere(Sektor sektor, Uygulama app)
    {
        _sektor = sektor;
        _app = app;
        // These three assignments happen before any screen is built, and the Closed handler undoes
        // each of them.
        Etkin = this;
        Gezgin.Uygulama = app;
        app.BildirimHedefi = Bildirimler.Goster;

        // Size is 94% of the work area, capped at 1440×900; a 1366×728 work area gives about
        // 1284×684.
        var alan = SystemParameters.WorkArea;
        Width = Math.Min(1440, alan.Width * 0.94);
        Height = Math.Min(900, alan.Height * 0.94);
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "BgBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        // Sets both the title and the _firma line, so the brand block shows the company before the
        // menu is built.
        BasligiYaz();

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var menu = Menu();
        Grid.SetColumn(menu, 0);
        izgara.Children.Add(menu);
        Grid.SetColumn(_icerik, 1);
        izgara.Children.Add(_icerik);
        // The notification stack shares column 1 with the content and is drawn above it by the
        // z-index, so notices overlay the current screen.
        Grid.SetColumn(BildirimAlani, 1);
        Panel.SetZIndex(BildirimAlani, 10);
        izgara.Children.Add(BildirimAlani);
        Content = izgara;

        Closed += (_, _) =>
        {
            // A slot is cleared only while it still refers to this window or app; if another
            // window has already replaced it, that value is left alone.
            if (Etkin == this) Etkin = null;
            if (Gezgin.Uygulama == _app) Gezgin.Uygulama = null;
            _app.BildirimHedefi = null;
            // The window owns the app: closing it disposes the session, so CikisYap reads
            // _app.Dosya before calling Close.
            _app.Dispose();
        };
        // Opens on the dashboard, which also applies the first menu highlight.
        Git("pano", new());
    }

    private void BasligiYaz()
    {
        // A missing setting counts as empty, and then the title is the brand name alone; with
        // company "X" it becomes brand + " — X".
        var firma = _app.Ayar("firma_adi") ?? "";
        Title = _sektor.Marka.Ad + (firma.Length > 0 ? " — " + firma : "");
        _firma.Text = firma;
    }

    // ------------------------------------------------------------------ menü

    /// <summary>Sol menü: marka, Pano, menü grupları, Ayarlar; altta kullanıcı ve Çıkış.</summary>
    private UIElement Menu()
    {
        // With LastChildFill, the top and bottom blocks are added first so the scrolling item list
        // added last takes the height left between them.
        var dp = new DockPanel { LastChildFill = true };

        var marka = new StackPanel { Margin = new Thickness(18, 18, 18, 12) };
        var ad = new StackPanel { Orientation = Orientation.Horizontal };
        var simge = Ui.SimgeYazisi(_sektor.Marka.Ikon, 20, null);
        simge.Margin = new Thickness(0, 0, 8, 0);
        simge.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        ad.Children.Add(simge);
        var adYazi = new TextBlock { Text = _sektor.Marka.Ad, FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        adYazi.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        ad.Children.Add(adYazi);
        marka.Children.Add(ad);
        _firma.Margin = new Thickness(0, 4, 0, 0);
        marka.Children.Add(_firma);
        DockPanel.SetDock(marka, Dock.Top);
        dp.Children.Add(marka);

        var kullanici = new StackPanel { Margin = new Thickness(18, 10, 18, 16) };
        // With no logged-in user the block holds only the logout button.
        var k = _app.Kimlik.Kullanici;
        if (k is not null)
        {
            kullanici.Children.Add(Ui.Yazi(k.AdSoyad, kalin: true, sar: true));
            // The schema's role label when it is non-empty, otherwise the raw role key.
            var rol = _app.Sema.Roller.GetValueOrDefault(k.Rol)?.Etiket is { Length: > 0 } e ? e : k.Rol;
            kullanici.Children.Add(Ui.Yazi(rol + " · " + k.Eposta, ikinci: true, boyut: 11.5, sar: true));
        }
        var cikis = Ui.Buton("Çıkış", "ikincil", "cikis", CikisYap);
        cikis.Margin = new Thickness(0, 8, 0, 0);
        cikis.HorizontalAlignment = HorizontalAlignment.Left;
        kullanici.Children.Add(cikis);
        var altCizgi = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = kullanici };
        altCizgi.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        DockPanel.SetDock(altCizgi, Dock.Bottom);
        dp.Children.Add(altCizgi);

        var ogeler = new StackPanel { Margin = new Thickness(10, 0, 10, 12) };
        ogeler.Children.Add(MenuOgesi("pano", "Pano", "pano"));
        foreach (var g in _app.Sema.Menu)
        {
            // Groups without items are skipped entirely, heading included.
            if (g.Ogeler.Count == 0) continue;
            if (g.Baslik.Length > 0)
            {
                // Under invariant rules 'i' would upper-case to 'I', so it is first replaced by
                // 'İ'; "işlemler" becomes "İŞLEMLER".
                var b = Ui.Yazi(g.Baslik.Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant(), ikinci: true, boyut: 11, kalin: true);
                b.Margin = new Thickness(10, 14, 0, 4);
                ogeler.Children.Add(b);
            }
            foreach (var oge in g.Ogeler)
            {
                // Icon by key prefix: "r:" gets the chart icon, "s:" the forward icon, anything
                // else, tables included, the list icon.
                var simgeAdi = oge.StartsWith("r:", StringComparison.Ordinal) ? "grafik" : oge.StartsWith("s:", StringComparison.Ordinal) ? "ileri" : "liste";
                ogeler.Children.Add(MenuOgesi(oge, Gezgin.Etiket(_app, oge), simgeAdi));
            }
        }
        var ayar = MenuOgesi("ayarlar", "Ayarlar", "ayarlar");
        ayar.Margin = new Thickness(0, 14, 0, 0);
        ogeler.Children.Add(ayar);
        // Added last so it fills the remaining space; scrolls when the menu is taller than the
        // window.
        dp.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = ogeler, Focusable = false });

        var kenar = new Border { BorderThickness = new Thickness(0, 0, 1, 0), Child = dp };
        kenar.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kenar.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kenar;
    }

    private Button MenuOgesi(string anahtar, string etiket, string simge)
    {
        // Every click navigates with an empty parameter set, so filters from an earlier navigation
        // are not carried over.
        var b = Ui.Buton(etiket, "hayalet", simge, () => Git(anahtar, new()));
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.Padding = new Thickness(10, 7, 10, 7);
        b.Margin = new Thickness(0, 1, 0, 1);
        b.SetResourceReference(ForegroundProperty, "TextBrush");
        // TryAdd keeps the first button for a key, so a key listed twice in the schema menu
        // highlights only its first button.
        _menu.TryAdd(anahtar, b);
        return b;
    }

    /// <summary>Menüde seçili öğeyi vurgular.</summary>
    private void Sec(string anahtar)
    {
        // A key with no button, such as an unknown item, leaves every button unhighlighted.
        foreach (var (a, b) in _menu)
        {
            if (a == anahtar)
            {
                b.SetResourceReference(BackgroundProperty, "AccentLightBrush");
                b.SetResourceReference(ForegroundProperty, "AccentBrush");
                b.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                // ClearValue instead of a brush, so the button falls back to its style's
                // background.
                b.ClearValue(BackgroundProperty);
                b.SetResourceReference(ForegroundProperty, "TextBrush");
                b.FontWeight = FontWeights.Normal;
            }
        }
    }

    // ------------------------------------------------------------------ gezinme

    /// <summary>İçerik alanında öğeyi açar: "pano", "ayarlar", "t:tablo" (süzgeçli liste), "s:sayfa", "r:rapor".
    /// Açık kayıt formları önce kapanır.</summary>
    internal void Git(string oge, Dictionary<string, string?> parametreler)
    {
        // Forms close before the new screen is built, even if building it fails.
        KayitFormu.HepsiniKapat();
        UIElement ekran;
        try
        {
            // Strips a one-letter prefix and colon: "t:x" gives "x"; "pano", and a bare "t:", stay
            // unchanged.
            var ad = oge.Length > 2 && oge[1] == ':' ? oge[2..] : oge;
            ekran = oge switch
            {
                "pano" => Pano(),
                "ayarlar" => Ayarlar(),
                _ when oge.StartsWith("t:", StringComparison.Ordinal) => new ListeEkrani(_app, ad, parametreler),
                _ when Gezgin.Cizim(_app, oge) is { } ciz => new SayfaKabi(_app, Gezgin.Etiket(_app, oge), ciz, parametreler),
                _ when oge.StartsWith("s:", StringComparison.Ordinal) => Bulunamadi("Sayfa", ad),
                _ when oge.StartsWith("r:", StringComparison.Ordinal) => Bulunamadi("Rapor", ad),
                _ => Bulunamadi("Ekran", oge),
            };
        }
        catch (Hata e)
        {
            // Only Hata from building a screen becomes an error screen under the item's label;
            // other exception types propagate to the caller.
            ekran = Kaydirmali(Parcalar.EkranBasligi(Gezgin.Etiket(_app, oge), null), Ui.Uyari(e.Message, "hata"));
        }
        // The highlight is applied even for error screens, so the chosen item stays marked.
        Sec(oge);
        _icerik.Content = ekran;
    }

    private UIElement Bulunamadi(string tur, string ad) =>
        Kaydirmali(Parcalar.EkranBasligi(ad, null), Ui.Uyari(tur + " bulunamadı: " + ad, "hata"));

    /// <summary>Başlık ve gövdeyi dikey kaydırılan sayfaya koyar.</summary>
    private static UIElement Kaydirmali(UIElement baslik, UIElement govde)
    {
        var y = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        y.Children.Add(baslik);
        y.Children.Add(govde);
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = y, Focusable = false };
    }

    // ------------------------------------------------------------------ pano ve ayarlar

    /// <summary>Pano: Davranis.Panolar sıra sırasıyla (null sonuç panel değildir).</summary>
    private UIElement Pano()
    {
        var y = new StackPanel();
        // Panels are built in the order of Davranis.Panolar, each function receiving the app.
        foreach (var (_, ciz) in _app.Davranis.Panolar)
        {
            UIElement? oge;
            try
            {
                // A null result means the panel has nothing to show and is skipped; it is not an
                // error.
                oge = ciz(_app) is { } o ? Parcalar.Oge(o) : null;
            }
            catch (Exception e)
            {
                // Any exception from one panel becomes an inline warning card, so the remaining
                // panels still appear.
                oge = Ui.Uyari("Pano paneli gösterilemedi: " + e.Message, "hata");
            }
            if (oge is null) continue;
            var kart = Ui.Kart(oge);
            kart.Margin = new Thickness(0, 0, 0, 16);
            y.Children.Add(kart);
        }
        // The empty notice appears only when every panel returned null, or there are no panels.
        if (y.Children.Count == 0) y.Children.Add(Ui.Bos("Panoda gösterilecek bir şey yok.", "pano"));
        var firma = _app.Ayar("firma_adi") ?? "";
        // Subtitle is "company · long date", or only the date when no company name is set.
        return Kaydirmali(Parcalar.EkranBasligi("Pano", (firma.Length > 0 ? firma + " · " : "") + Tr.TarihUzun(Tr.Bugun())), y);
    }

    /// <summary>Ayarlar: firma adı ve şemanın sektör ayarları ("sektor_" + anahtar). Yalnız yönetici kaydeder ve
    /// kullanıcıları görür.</summary>
    private UIElement Ayarlar()
    {
        // With no logged-in user the screen acts as administrator; otherwise the Yonetici flag
        // decides.
        bool yonetici = _app.Kimlik.Kullanici is null || _app.Kimlik.Yonetici;
        // Setting keys paired with their boxes; the save action reads them back in this order.
        var kutular = new List<(string Anahtar, TextBox Kutu)>();
        var form = new StackPanel { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        void Alan(string anahtar, string etiket, string deger, string? ipucu)
        {
            // Non-administrators see the same boxes read-only and get no save button.
            var tb = Parcalar.Kutu(new TextBox { Text = deger, IsReadOnly = !yonetici, MinWidth = 420 });
            if (ipucu is not null) tb.ToolTip = ipucu;
            kutular.Add((anahtar, tb));
            form.Children.Add(Parcalar.Etiketli(etiket, false, tb));
        }
        Alan("firma_adi", _sektor.FirmaEtiketi, _app.Ayar("firma_adi") ?? "", null);
        // Schema settings are stored under "sektor_" + key, show the default when unset, and carry
        // a tooltip only when a default exists.
        foreach (var a in _app.Sema.Ayarlar)
            Alan("sektor_" + a.Anahtar, a.Etiket.Length > 0 ? a.Etiket : a.Anahtar, _app.Ayar("sektor_" + a.Anahtar) ?? a.Varsayilan,
                a.Varsayilan.Length > 0 ? "Varsayılan: " + a.Varsayilan : null);

        var aksiyonlar = new List<UIElement>();
        if (yonetici)
            aksiyonlar.Add(Ui.Buton("Kaydet", "ana", "kaydet", () =>
            {
                if (KayitIslemleri.Dene(_app, () =>
                    {
                        // Values are trimmed and written one by one; because firma_adi is the
                        // first box, an empty name throws before any setting is written.
                        foreach (var (anahtar, kutu) in kutular)
                        {
                            var m = kutu.Text.Trim();
                            if (anahtar == "firma_adi" && m.Length == 0) throw new Hata(_sektor.FirmaEtiketi + " boş olamaz.");
                            _app.AyarYaz(anahtar, m);
                        }
                    }))
                {
                    // Refreshes the window title and brand line with the saved company name.
                    BasligiYaz();
                    _app.Bildir("basari", "Ayarlar kaydedildi.");
                }
            }));
        else form.Children.Insert(0, new Border { Margin = new Thickness(0, 0, 0, 12), Child = Ui.Uyari("Ayarları yalnız yönetici değiştirebilir.", "bilgi") });
        var govde = Ui.Dikey(16, Ui.Kart(form), yonetici ? Ui.Kart(Kullanicilar(), "Kullanıcılar") : null);
        // Non-administrators get an empty action list, so the header shows no button.
        return Kaydirmali(Parcalar.EkranBasligi("Ayarlar", _sektor.Marka.Ad + " " + _sektor.Marka.Surum, aksiyonlar), govde);
    }

    /// <summary>Etkin kullanıcılar (ad, e-posta, rol) ve yeni kullanıcı formu (şemanın rolleriyle, KullaniciOlustur).</summary>
    private UIElement Kullanicilar()
    {
        string RolAdi(string r) => _app.Sema.Roller.GetValueOrDefault(r)?.Etiket is { Length: > 0 } e ? e : r;
        var tablo = Ui.Tablo(["Ad soyad", "E-posta", "Rol"],
            _app.Kullanicilar().Select(k => new object?[] { k.Metin("ad_soyad"), k.Metin("eposta"), RolAdi(k.Metin("rol")) }));
        var ad = Ui.Metin("Ad soyad", null, null, true);
        var eposta = Ui.Metin("E-posta", null, "ornek@firma.com", true);
        var sifre = Parcalar.Kutu(new PasswordBox());
        var rol = Ui.Secim("Rol", _app.Sema.Roller.Keys.Select(r => new SecimOgesi(r, RolAdi(r))), null, "Seçiniz…", true);
        var hata = Ui.Yazi("", boyut: 12.5, sar: true);
        hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        var ekle = Ui.Buton("Kullanıcı ekle", "ana", "ekle", () =>
        {
            var (a, e) = ((ad.Deger ?? "").Trim(), (eposta.Deger ?? "").Trim());
            // Checks run in order: every field filled, then a password of at least 4 characters,
            // and only then the create call.
            if (a.Length == 0 || e.Length == 0 || sifre.Password.Length == 0 || rol.SeciliDeger is null) { hata.Text = "Tüm alanları doldurun."; return; }
            if (sifre.Password.Length < 4) { hata.Text = "Parola en az 4 karakter olmalı."; return; }
            // Hata messages are shown in the form's red line and leave the entered values in
            // place.
            try { _app.KullaniciOlustur(a, e, sifre.Password, rol.SeciliDeger); }
            catch (Hata h) { hata.Text = h.Message; return; }
            _app.Bildir("basari", "Kullanıcı eklendi: " + a);
            // Reopening settings through Git rebuilds the users table with the new user and clears
            // the form.
            Git("ayarlar", new());
        });
        ekle.HorizontalAlignment = HorizontalAlignment.Left;
        var yeni = new StackPanel { Width = 420, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 16, 0, 0) };
        yeni.Children.Add(Ui.Yazi("Yeni kullanıcı", kalin: true));
        foreach (var oge in new FrameworkElement[] { ad, eposta, Parcalar.Etiketli("Parola", true, sifre), rol, hata, ekle })
        {
            oge.Margin = new Thickness(0, 8, 0, 0);
            yeni.Children.Add(oge);
        }
        return Ui.Dikey(0, tablo, yeni);
    }

    // ------------------------------------------------------------------ çıkış

    /// <summary>Oturumu kapatır ve açık dosyanın giriş penceresine döner.</summary>
    private void CikisYap()
    {
        // Forms close before logout so none keeps working with the session about to end.
        KayitFormu.HepsiniKapat();
        _app.CikisYap();
        // The login window reopens on the same file, which may be the demo file rather than the
        // company file.
        var giris = new GirisPenceresi(_sektor, _app.Dosya);
        // The login window is shown before this one closes, so a window stays open; Close then
        // runs the Closed handler, which disposes _app.
        Application.Current.MainWindow = giris;
        giris.Show();
        Close();
    }
}
