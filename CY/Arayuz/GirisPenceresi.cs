/*
 * Starts the desktop WPF application and provides the login window it opens first.
 * Masaustu.Calistir merges the theme, sends unhandled dispatcher exceptions to a notification or
 * message box, and runs the login window. GirisPenceresi opens the given database file if it
 * exists, then shows a login form when the file has users and a new-company form otherwise; both
 * forms share a demo button that rebuilds the demo file on a background thread. The window holds
 * its Uygulama in _app and hands it to AnaPencere by nulling _app before closing, because its
 * Closed handler disposes whatever _app still holds.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Masaüstü uygulamasının başlatılması (WPF). <see cref="Baslat"/> buraya ayrı bir yöntemle gelir.</summary>
internal static class Masaustu
{
    /// <summary>WPF uygulamasını temayla kurar, giriş penceresini açar; çıkış kodunu döndürür.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int Calistir(Sektor sektor)
    {
        // The program ends when the last window closes; window switches therefore show the new
        // window before closing the old one.
        var uygulama = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
        uygulama.Resources.MergedDictionaries.Add(Tema.Sozluk(sektor.Marka.Renk));
        uygulama.DispatcherUnhandledException += Beklenmeyen;
        return uygulama.Run(new GirisPenceresi(sektor));
    }

    /// <summary>Yakalanmamış hata: açık uygulama varsa "hata" bildirimi, yoksa ileti kutusu; program kapanmaz.</summary>
    private static void Beklenmeyen(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the program running.
        e.Handled = true;
        // Hata messages are shown as they are; other exceptions are prefixed with their type name.
        var mesaj = e.Exception is Hata ? e.Exception.Message : e.Exception.GetType().Name + ": " + e.Exception.Message;
        // A set Gezgin.Uygulama means a main window is open and can show the notice.
        if (Gezgin.Uygulama is { } app) app.Bildir("hata", mesaj);
        else MessageBox.Show(mesaj, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}

/// <summary>
/// Başlangıç penceresi: solda marka (ad, slogan, giriş maddeleri), sağda açılan dosyada (firma ya da çıkış yapılan
/// dosya) kullanıcı varsa giriş formu, yoksa yeni firma formu; her iki durumda da demo düğmesi. Başarılı girişte ana
/// pencere açılır.
/// </summary>
internal sealed class GirisPenceresi : Window
{
    private readonly Sektor _sektor;
    private readonly string _dosya;
    /// <summary>
    /// Session on _dosya owned by this window until it is handed off; null when the file does not
    /// exist yet or could not be opened.
    /// </summary>
    private Uygulama? _app;
    private readonly TextBlock _hata = Ui.Yazi("", boyut: 12.5, sar: true);
    private readonly TextBlock _durum = Ui.Yazi("", ikinci: true, boyut: 12, sar: true);
    /// <summary>
    /// Buttons disabled while the demo is being prepared.
    /// </summary>
    private readonly List<UIElement> _kilitlenen = new();

    /// <summary>Giriş penceresi; <paramref name="dosya"/> (verilmezse firma dosyası) varsa açılır ve kullanıcıları okunur.</summary>
    internal GirisPenceresi(Sektor sektor, string? dosya = null)
    {
        _sektor = sektor;
        // Without an explicit file, the company database is used.
        _dosya = dosya ?? FirmaDosyalari.FirmaYolu(sektor);
        Title = sektor.Marka.Ad;
        Width = 1000;
        Height = 700;
        MinWidth = 820;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "CardBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        _hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        _hata.Margin = new Thickness(0, 0, 0, 10);
        // The error line stays hidden until HataGoster gives it text.
        _hata.Visibility = Visibility.Collapsed;

        bool kullaniciVar = false;
        try
        {
            // An existing file is opened here; a missing one is created only when the new-company
            // form is submitted.
            if (File.Exists(_dosya))
            {
                _app = new Uygulama(sektor, _dosya);
                kullaniciVar = _app.Kullanicilar().Count > 0;
            }
        }
        catch (Exception e)
        {
            // After a failed open, kullaniciVar stays false, so the new-company form appears with
            // the error already shown.
            _app?.Dispose();
            _app = null;
            HataGoster("Firma dosyası açılamadı: " + e.Message);
        }

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var marka = MarkaPaneli();
        Grid.SetColumn(marka, 0);
        izgara.Children.Add(marka);
        var form = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false,
            Content = new StackPanel
            {
                MaxWidth = 400, Margin = new Thickness(40, 36, 40, 36), VerticalAlignment = VerticalAlignment.Center,
                Children = { kullaniciVar ? GirisFormu() : YeniFirmaFormu() },
            },
        };
        Grid.SetColumn(form, 1);
        izgara.Children.Add(form);
        Content = izgara;

        // Disposes only a session not yet handed to the main window.
        Closed += (_, _) => { _app?.Dispose(); _app = null; };
    }

    /// <summary>Ana renkli marka paneli: simge, ad, sektör, slogan, giriş maddeleri, sürüm.</summary>
    private UIElement MarkaPaneli()
    {
        var m = _sektor.Marka;
        var y = new StackPanel { Margin = new Thickness(36, 40, 36, 28) };
        var simge = Ui.SimgeYazisi(m.Ikon, 34, System.Windows.Media.Brushes.White);
        simge.HorizontalAlignment = HorizontalAlignment.Left;
        y.Children.Add(simge);
        y.Children.Add(Beyaz(m.Ad, 30, true, new Thickness(0, 10, 0, 0)));
        if (m.Sektor.Length > 0) y.Children.Add(Beyaz(m.Sektor, 13, false, new Thickness(0, 4, 0, 14), 0.8));
        // The slogan is skipped when it equals the login heading apart from surrounding spaces and
        // trailing dots.
        if (m.Slogan.Length > 0 && !AyniMetin(m.Slogan, _sektor.GirisBasligi)) y.Children.Add(Beyaz(m.Slogan, 14.5, false, new Thickness(0, 18, 0, 10)));
        foreach (var madde in m.GirisMaddeleri)
        {
            // An item is split at the first bar only: "a|b|c" gives icon "a" and text "b|c";
            // without a bar the icon is empty.
            var p = madde.Split('|', 2);
            var (ikon, metin) = p.Length == 2 ? (p[0], p[1]) : ("", p[0]);
            var satir = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = true };
            var s = Ui.SimgeYazisi(ikon, 16, System.Windows.Media.Brushes.White);
            s.Width = 26;
            s.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(s, Dock.Left);
            satir.Children.Add(s);
            satir.Children.Add(Beyaz(metin, 13, false, new Thickness(6, 0, 0, 0), 0.92));
            y.Children.Add(satir);
        }
        // The version line is docked bottom first, so the content panel added last fills the space
        // above it.
        var dp = new DockPanel { LastChildFill = true };
        if (m.Surum.Length > 0)
        {
            var surum = Beyaz("Sürüm " + m.Surum, 11.5, false, new Thickness(36, 0, 36, 20), 0.7);
            DockPanel.SetDock(surum, Dock.Bottom);
            dp.Children.Add(surum);
        }
        dp.Children.Add(y);
        var b = new Border { Child = dp };
        b.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        return b;
    }

    private static TextBlock Beyaz(string metin, double boyut, bool kalin, Thickness bosluk, double opaklik = 1) => new()
    {
        Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap, Margin = bosluk, Opacity = opaklik, Foreground = System.Windows.Media.Brushes.White,
    };

    /// <summary>Başlık, form alanları, hata metni, ana düğme ve demo bölümü.</summary>
    private UIElement Form(string formBasligi, string? aciklama, IEnumerable<UIElement> alanlar, Button ana)
    {
        var y = new StackPanel();
        y.Children.Add(new TextBlock { Text = _sektor.GirisBasligi, FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 22) });
        y.Children.Add(new TextBlock { Text = formBasligi, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        if (aciklama is not null)
        {
            var a = Ui.Yazi(aciklama, ikinci: true, boyut: 12.5, sar: true);
            a.Margin = new Thickness(0, 0, 0, 16);
            y.Children.Add(a);
        }
        foreach (var alan in alanlar) y.Children.Add(alan);
        y.Children.Add(_hata);
        // IsDefault lets Enter trigger the main button.
        ana.IsDefault = true;
        ana.HorizontalAlignment = HorizontalAlignment.Stretch;
        ana.Padding = new Thickness(12, 9, 12, 9);
        // Main and demo buttons are collected so DemoAc can disable and re-enable them.
        _kilitlenen.Add(ana);
        y.Children.Add(ana);

        var cizgi = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 24, 0, 16) };
        cizgi.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        y.Children.Add(cizgi);
        var demoYazi = Ui.Yazi("Önce denemek mi istersiniz? Demo, örnek verilerle (" + _sektor.DemoFirmaAdi + ") ayrı bir dosyada açılır; firma verinize dokunmaz.",
            ikinci: true, boyut: 12, sar: true);
        demoYazi.Margin = new Thickness(0, 0, 0, 10);
        y.Children.Add(demoYazi);
        var demo = Ui.Buton("Demoyu aç", "ikincil", "yildiz", DemoAc);
        demo.HorizontalAlignment = HorizontalAlignment.Stretch;
        demo.Padding = new Thickness(12, 8, 12, 8);
        _kilitlenen.Add(demo);
        y.Children.Add(demo);
        _durum.Margin = new Thickness(0, 8, 0, 0);
        y.Children.Add(_durum);
        return y;
    }

    /// <summary>Slogan giriş başlığının aynısıysa (sondaki nokta dışında) marka panelinde tekrarlanmaz.</summary>
    private static bool AyniMetin(string a, string b) =>
        string.Equals(a.Trim().TrimEnd('.'), b.Trim().TrimEnd('.'), StringComparison.Ordinal);

    /// <summary>Kullanıcısı olan firma: e-posta ve parolayla giriş.</summary>
    private UIElement GirisFormu()
    {
        var eposta = Ui.Metin("E-posta", null, "ornek@firma.com");
        var sifre = Parola();
        eposta.Margin = new Thickness(0, 0, 0, 12);
        // The company name, when set, becomes the form's description line.
        var firma = _app?.Ayar("firma_adi");
        var giris = Ui.Buton("Giriş yap", "ana", null, () =>
        {
            HataGoster(null);
            if (_app is null) return;
            if (string.IsNullOrWhiteSpace(eposta.Deger) || sifre.Password.Length == 0) { HataGoster("E-posta ve parolayı yazın."); return; }
            // On a wrong password the box is cleared and refocused; the e-mail stays.
            if (!_app.GirisYap(eposta.Deger!.Trim(), sifre.Password)) { HataGoster("E-posta ya da parola hatalı."); sifre.Clear(); sifre.Focus(); return; }
            AnaPencereyiAc(_app);
        });
        // Focus is set on Loaded, once the box is part of the shown window.
        Loaded += (_, _) => eposta.Kutu.Focus();
        var form = (Panel)Form("Giriş", string.IsNullOrEmpty(firma) ? null : firma, [eposta, Parcalar.Etiketli("Parola", false, sifre)], giris);
        // Shown on a file other than the company file, such as after logging out of the demo, the
        // form offers a link back to the company login.
        if (_dosya != FirmaDosyalari.FirmaYolu(_sektor))
        {
            var firmaya = Ui.Baglanti("Firma girişine dön", () => PencereAc(new GirisPenceresi(_sektor)));
            firmaya.Margin = new Thickness(0, 10, 0, 0);
            // The link is placed directly under the login button.
            form.Children.Insert(form.Children.IndexOf(giris) + 1, firmaya);
        }
        return form;
    }

    /// <summary>Kullanıcısı olmayan firma: firma adı ve yönetici hesabı oluşturulur.</summary>
    private UIElement YeniFirmaFormu()
    {
        var firma = Ui.Metin(_sektor.FirmaEtiketi, null, _sektor.FirmaOrnegi, true);
        var ad = Ui.Metin("Yönetici adı soyadı", null, null, true);
        var eposta = Ui.Metin("E-posta", null, "ornek@firma.com", true);
        var sifre = Parola();
        foreach (var a in new FrameworkElement[] { firma, ad, eposta }) a.Margin = new Thickness(0, 0, 0, 12);
        var olustur = Ui.Buton("Firmayı oluştur", "ana", null, () =>
        {
            HataGoster(null);
            var f = (firma.Deger ?? "").Trim();
            var y = (ad.Deger ?? "").Trim();
            var e = (eposta.Deger ?? "").Trim();
            if (f.Length == 0 || y.Length == 0 || e.Length == 0 || sifre.Password.Length == 0) { HataGoster("Tüm alanları doldurun."); return; }
            if (sifre.Password.Length < 4) { HataGoster("Parola en az 4 karakter olmalı."); return; }
            try
            {
                // The database file is created only now, reusing an already open session if there
                // is one.
                _app ??= new Uygulama(_sektor, _dosya);
                _app.AyarYaz("firma_adi", f);
                _app.KullaniciOlustur(y, e, sifre.Password, "yonetici");
                if (!_app.GirisYap(e, sifre.Password)) { HataGoster("Giriş yapılamadı."); return; }
            }
            catch (Exception ex) when (ex is Hata or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                HataGoster(ex.Message);
                return;
            }
            AnaPencereyiAc(_app);
        });
        Loaded += (_, _) => firma.Kutu.Focus();
        return Form("Yeni firma", "Firmanızın adını ve yönetici hesabını girin; veriler bu bilgisayarda saklanır.",
            [firma, ad, eposta, Parcalar.Etiketli("Parola", true, sifre)], olustur);
    }

    private static PasswordBox Parola() => Parcalar.Kutu(new PasswordBox());

    /// <summary>Demo dosyasını silip yeniden kurar (arka planda) ve demo yöneticisiyle ana pencereyi açar.</summary>
    private async void DemoAc()
    {
        HataGoster(null);
        foreach (var k in _kilitlenen) k.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        _durum.Text = "Demo verisi hazırlanıyor…";
        Uygulama? demo = null;
        // A session already on the demo file is closed before DemoKur deletes and recreates that
        // file.
        if (_app?.Dosya == FirmaDosyalari.DemoYolu(_sektor)) { _app.Dispose(); _app = null; }
        try
        {
            // Setup runs on a thread-pool thread; the await continues on the UI thread, where the
            // controls are touched.
            demo = await Task.Run(() => FirmaDosyalari.DemoKur(_sektor, FirmaDosyalari.DemoYolu(_sektor)));
        }
        catch (Exception e)
        {
            HataGoster("Demo açılamadı: " + e.Message);
        }
        finally
        {
            // Cursor, status and buttons are restored whether setup succeeded or failed.
            Mouse.OverrideCursor = null;
            _durum.Text = "";
            foreach (var k in _kilitlenen) k.IsEnabled = true;
        }
        if (demo is null) return;
        // The previous session, for example on the company file, is disposed before the demo
        // session replaces it.
        _app?.Dispose();
        _app = demo;
        AnaPencereyiAc(demo);
    }

    /// <summary>Ana pencereyi açar (uygulama ona geçer) ve bu pencereyi kapatır.</summary>
    private void AnaPencereyiAc(Uygulama app)
    {
        // _app is cleared first, so this window's Closed handler does not dispose the app now
        // owned by the main window.
        _app = null;
        PencereAc(new AnaPencere(_sektor, app));
    }

    /// <summary>Pencereyi ana pencere yapıp gösterir ve bu pencereyi kapatır.</summary>
    private void PencereAc(Window pencere)
    {
        // The new window becomes the main window and is shown before this one closes, so the
        // program keeps running.
        Application.Current.MainWindow = pencere;
        pencere.Show();
        Close();
    }

    private void HataGoster(string? mesaj)
    {
        // A null or empty message clears and hides the error line.
        _hata.Text = mesaj ?? "";
        _hata.Visibility = string.IsNullOrEmpty(mesaj) ? Visibility.Collapsed : Visibility.Visible;
    }
}
