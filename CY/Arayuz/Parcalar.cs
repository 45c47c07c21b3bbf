/*
 * Builds shared WPF pieces in code rather than markup: a screen header, labelled fields, input and
 * grid styling, and short-lived notification boxes. No colour is fixed here. Each piece binds to
 * theme keys such as "LineBrush" through SetResourceReference or DynamicResourceExtension, so the
 * colour resolves from the application resources when the element is shown. Bildirimler.Goster
 * moves a notification onto the UI thread and picks a target panel, then Ekle adds a timed box to
 * it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace CY.Arayuz;

/// <summary>Pencerelerin ortak parçaları: ekran başlığı, etiketli giriş, giriş kutusu ve ızgara görünümü.</summary>
internal static class Parcalar
{
    /// <summary>Ekran başlığı: büyük başlık, soluk alt başlık, sağda eylem düğmeleri.</summary>
    internal static FrameworkElement EkranBasligi(string baslik, string? alt, IEnumerable<UIElement>? aksiyonlar = null)
    {
        // The action panel is added first and docked right, so the title stack added last fills
        // the remaining width; in the other order the actions would fill instead.
        var dp = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 14) };
        var eylem = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var a in aksiyonlar ?? [])
        {
            if (a is FrameworkElement fe) fe.Margin = new Thickness(8, 2, 0, 2);
            eylem.Children.Add(a);
        }
        DockPanel.SetDock(eylem, Dock.Right);
        dp.Children.Add(eylem);
        var metin = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        metin.Children.Add(new TextBlock { Text = baslik, FontSize = 21, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(alt)) metin.Children.Add(Ui.Yazi(alt, ikinci: true, boyut: 13, sar: true));
        dp.Children.Add(metin);
        return dp;
    }

    /// <summary>Üstte soluk etiket (zorunluysa kırmızı *), altta giriş öğesi.</summary>
    internal static FrameworkElement Etiketli(string etiket, bool zorunlu, UIElement icerik)
    {
        var y = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        y.Children.Add(EtiketYazisi(etiket, zorunlu));
        y.Children.Add(icerik);
        return y;
    }

    /// <summary>Soluk alan etiketi; zorunluysa kırmızı * ile.</summary>
    internal static TextBlock EtiketYazisi(string etiket, bool zorunlu)
    {
        // Label text and the required marker are separate Runs so the marker can take its own
        // colour while the label inherits the muted foreground.
        var t = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
        t.Inlines.Add(new System.Windows.Documents.Run(etiket));
        if (zorunlu)
        {
            var r = new System.Windows.Documents.Run(" *");
            // The Run's own foreground reference outranks the value it would inherit from the
            // TextBlock, so the asterisk keeps the danger colour.
            r.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "DangerBrush");
            t.Inlines.Add(r);
        }
        t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return t;
    }

    /// <summary>Giriş kutularının (TextBox, PasswordBox, ComboBox) ortak görünümü.</summary>
    internal static T Kutu<T>(T k) where T : Control
    {
        // Styles the given control in place and returns the same instance, so a call can wrap a
        // constructor inline, for example Kutu(new TextBox()).
        k.MinHeight = 30;
        k.Padding = new Thickness(6, 4, 6, 4);
        k.FontSize = 13;
        k.VerticalContentAlignment = VerticalAlignment.Center;
        k.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        return k;
    }

    /// <summary>Liste ve kalem ızgaralarının görünümü.</summary>
    internal static void IzgaraStili(DataGrid g)
    {
        // Columns are not generated, so callers must add every column themselves.
        g.AutoGenerateColumns = false;
        g.HeadersVisibility = DataGridHeadersVisibility.Column;
        g.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        g.CanUserResizeRows = false;
        g.CanUserReorderColumns = false;
        g.MinRowHeight = 30;
        g.ColumnHeaderHeight = 34;
        g.FontSize = 13;
        g.BorderThickness = new Thickness(1);
        g.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        g.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "LineBrush");
        g.SetResourceReference(Control.BackgroundProperty, "CardBrush");
        g.RowBackground = Brushes.Transparent;
        var baslik = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        baslik.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        baslik.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 0, 8, 0)));
        // DynamicResourceExtension in a setter keeps header colours tied to the theme keys instead
        // of copying a brush when the style is built.
        baslik.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("CardAltBrush")));
        baslik.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("LineBrush")));
        baslik.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        g.ColumnHeaderStyle = baslik;
        var hucre = new Style(typeof(DataGridCell));
        hucre.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4)));
        hucre.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        hucre.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch));
        // The custom template binds the cell's Background and Padding onto a Border. The padding
        // setter above depends on it, and so does the selection trigger below, whose light accent
        // background reaches the screen through that Border.
        hucre.Setters.Add(new Setter(Control.TemplateProperty, HucreSablonu()));
        var secili = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        secili.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("AccentLightBrush")));
        secili.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
        hucre.Triggers.Add(secili);
        g.CellStyle = hucre;
    }

    /// <summary>Sayısal sütunlar için sağa yaslı başlık stili (ızgaranın başlık stilinden türer).</summary>
    internal static Style SagBaslik(DataGrid g)
    {
        // Based on the grid's current ColumnHeaderStyle, so it must run after IzgaraStili; run
        // earlier, it lacks the semibold, padding and colour setters.
        var s = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), g.ColumnHeaderStyle);
        s.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
        return s;
    }

    /// <summary>Dolgulu, dikey ortalı hücre şablonu.</summary>
    private static ControlTemplate HucreSablonu()
    {
        // The Border fills the cell, which stretches vertically, so the background covers the full
        // row height while the ContentPresenter keeps content vertically centred.
        var kok = new FrameworkElementFactory(typeof(Border));
        kok.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kok.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var ic = new FrameworkElementFactory(typeof(ContentPresenter));
        ic.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        kok.AppendChild(ic);
        return new ControlTemplate(typeof(DataGridCell)) { VisualTree = kok };
    }

    /// <summary>Arayüz öğesi olmayan bir sayfa/pano sonucunu gösterilebilir öğeye çevirir.</summary>
    internal static UIElement Oge(object? sonuc) => sonuc switch
    {
        UIElement e => e,
        null => new TextBlock(),
        _ => Ui.Uyari("Gösterilemeyen sonuç: " + sonuc.GetType().Name, "hata"),
    };
}

/// <summary>Uygulama bildirimleri: en üstteki açık pencerenin köşesinde birkaç saniye görünen kutular ("hata" kırmızı).</summary>
internal static class Bildirimler
{
    /// <summary>Bildirimi gösterir (Uygulama.BildirimHedefi); başka iş parçacığından gelirse arayüz iş parçacığına aktarılır.
    /// Hata ve uyarı açık kayıt formunda (form açık kalır), diğerleri ana pencerede gösterilir (form kaydedip kapanır).</summary>
    internal static void Goster(string tur, string mesaj)
    {
        // Without a running WPF application there is no dispatcher, and the notification is
        // dropped silently.
        var d = Application.Current?.Dispatcher;
        if (d is null) return;
        // A call from another thread is re-posted asynchronously to the UI thread and returns at
        // once; the re-posted call runs the rest there.
        if (!d.CheckAccess()) { d.BeginInvoke(() => Goster(tur, mesaj)); return; }
        // Only errors and warnings look for the topmost record form, so that form can stay open
        // while showing them.
        var form = tur is "hata" or "uyari" ? KayitFormu.EnUstteki : null;
        // Fallback order is the chosen form, then the active main window, then the topmost record
        // form, so other types still reach an open form when no main window exists.
        var alan = form?.BildirimAlani ?? AnaPencere.Etkin?.BildirimAlani ?? KayitFormu.EnUstteki?.BildirimAlani;
        // With no panel anywhere a message box is shown; its title is "Hata" only for errors, and
        // warnings get "Bilgi".
        if (alan is null) { MessageBox.Show(mesaj, tur == "hata" ? "Hata" : "Bilgi"); return; }
        Ekle(alan, tur, mesaj);
    }

    /// <summary>Pencerenin sağ alt köşesine konan bildirim yığını.</summary>
    internal static StackPanel Alan() => new()
    {
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 18, 18), MaxWidth = 440,
    };

    /// <summary>Bildirimi yığına ekler; tıklayınca ya da süresi dolunca kalkar (hata daha uzun kalır).</summary>
    internal static void Ekle(Panel alan, string tur, string mesaj)
    {
        // Any type other than the four known ones is shown with the "bilgi" look.
        var kutu = new Border
        {
            Child = Ui.Uyari(mesaj, tur is "hata" or "uyari" or "basari" or "bilgi" ? tur : "bilgi"),
            Margin = new Thickness(0, 8, 0, 0), Cursor = Cursors.Hand,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.22 },
        };
        kutu.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        while (alan.Children.Count >= 4) alan.Children.RemoveAt(0);
        alan.Children.Add(kutu);
        // Errors stay nine seconds; every other type, warnings included, stays five.
        var sayac = new DispatcherTimer { Interval = TimeSpan.FromSeconds(tur == "hata" ? 9 : 5) };
        sayac.Tick += (_, _) => { sayac.Stop(); alan.Children.Remove(kutu); };
        kutu.MouseLeftButtonUp += (_, _) => { sayac.Stop(); alan.Children.Remove(kutu); };
        // The countdown starts only once the box is loaded, so time before it appears does not
        // count.
        kutu.Loaded += (_, _) => sayac.Start();
    }
}
