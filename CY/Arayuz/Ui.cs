/*
 * Builds WPF elements in code through static factory methods that callers nest: cards, stacks and
 * grids wrap what the text, badge, button, form and chart helpers return. Colours come either from
 * resource references to brush keys such as CardBrush, LineBrush and MutedBrush, or from Tema
 * lookups by colour name. Icon glyphs in stat boxes, notices and buttons are made by SimgeYazisi.
 * The class holds no state; each call returns a new element tree, and click handlers are closures
 * over the actions the caller passed in.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Arayüz öğesi fabrikası: kart, yığın, ızgara, tablo, yazı, rozet, düğme, form alanları ve grafikler.
/// Renkler tema fırçalarına (<see cref="Tema.Sozluk"/>) kaynak başvurusuyla bağlanır.
/// </summary>
public static class Ui
{
    // ------------------------------------------------------------------ kaplar

    /// <summary>Beyaz, yuvarlak köşeli kart; isteğe bağlı başlık ve sağ üstte eylem öğesi.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? eylem = null)
    {
        // When there is neither a title nor an action, the content goes into the card unwrapped.
        UIElement govde = icerik;
        if (!string.IsNullOrEmpty(baslik) || eylem is not null)
        {
            var ust = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 12) };
            // The action is docked right and added before the title, because in a LastChildFill
            // panel the last child takes the remaining width. The title therefore wraps in
            // whatever space the action leaves.
            if (eylem is not null)
            {
                if (eylem is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Center; fe.Margin = new Thickness(12, 0, 0, 0); }
                DockPanel.SetDock(eylem, Dock.Right);
                ust.Children.Add(eylem);
            }
            // The title block is still created, with empty text, when only an action was given, so
            // the action still sits in a header row above the content.
            var t = new TextBlock { Text = baslik ?? "", FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            ust.Children.Add(t);
            // The outer DockPanel docks the header on top and lets the content, added last, fill
            // the rest.
            var y = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(ust, Dock.Top);
            y.Children.Add(ust);
            y.Children.Add(icerik);
            govde = y;
        }
        var kart = new Border
        {
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(16),
            Child = govde, SnapsToDevicePixels = true,
        };
        // Brushes are bound by resource key rather than assigned, so the card follows whatever
        // CardBrush and LineBrush resolve to, including later changes to those resources.
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kart;
    }

    /// <summary>Başlıklı bölüm (çerçevesiz): yarı kalın başlık ve altında içerik.</summary>
    public static UIElement Bolum(string baslik, UIElement icerik)
    {
        var t = new TextBlock { Text = baslik, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        return new Yigin { Aralik = 8, Children = { t, icerik } };
    }

    /// <summary>Dikey yığın; null öğeler atlanır.</summary>
    public static Yigin Dikey(double aralik, params UIElement?[] ogeler) => YiginKur(Orientation.Vertical, aralik, ogeler);

    /// <summary>Yatay yığın; null öğeler atlanır.</summary>
    public static Yigin Yatay(double aralik, params UIElement?[] ogeler) => YiginKur(Orientation.Horizontal, aralik, ogeler);

    /// <summary>
    /// Shared by Dikey and Yatay. ogeler is null only when a caller passes null as the params array
    /// itself, and that gives an empty stack.
    /// </summary>
    private static Yigin YiginKur(Orientation yon, double aralik, UIElement?[]? ogeler)
    {
        var y = new Yigin { Orientation = yon, Aralik = aralik };
        if (ogeler is not null)
            foreach (var o in ogeler)
                if (o is not null) y.Children.Add(o);
        return y;
    }

    /// <summary>Eşit sütunlu ızgara; sütun <paramref name="altSinir"/>'dan daralınca sütun sayısı azalır.</summary>
    public static EsitIzgara Izgara(IEnumerable<UIElement> ogeler, int sutun = 2, double aralik = 12, double altSinir = 0)
    {
        var g = new EsitIzgara { Sutun = sutun, Aralik = aralik, AltSinir = altSinir };
        // Null entries are skipped even though the sequence is typed non-null, the same as in the
        // stack helpers.
        foreach (var o in ogeler) if (o is not null) g.Children.Add(o);
        return g;
    }

    /// <summary>Satırları eşit dolduran ızgara (ör. 4 öğe dar alanda 2+2); sütun verilmezse öğe sayısı (en çok 4).</summary>
    public static EsitIzgara DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 0, double altSinir = 170)
    {
        // The list is built once, so the count used for the default column number and the items
        // added are the same set.
        var liste = ogeler.Where(o => o is not null).ToList();
        // Without an explicit column count, the item count is used, kept between 1 and 4: 3 items
        // give 3 columns, 7 items give 4, and an empty list gives 1. The gap is fixed at 12.
        var g = Izgara(liste, sutun > 0 ? sutun : Math.Clamp(liste.Count, 1, 4), 12, altSinir);
        g.Dengeli = true;
        return g;
    }

    // ------------------------------------------------------------------ özet kutuları

    /// <summary>İstatistik kutusu: renkli simge, başlık, büyük değer ve isteğe bağlı alt satır.</summary>
    public static UIElement Istatistik(string baslik, string deger, string simge, string renk, string? alt = null)
    {
        // A 38-by-38 border with corner radius 19 renders as a circle. Its tint and the glyph
        // colour both come from the same renk name.
        var simgeKutusu = new Border
        {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(19), Background = Tema.AcikRenk(renk),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0),
            Child = SimgeYazisi(simge, 17, Tema.Renk(renk)),
        };
        var metinler = new StackPanel();
        metinler.Children.Add(Yazi(baslik, ikinci: true, boyut: 12, sar: true));
        var d = new TextBlock { Text = deger, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        metinler.Children.Add(d);
        // The optional third line is added only for non-empty text, so a stat without it stays two
        // lines tall.
        if (!string.IsNullOrEmpty(alt)) metinler.Children.Add(Yazi(alt, ikinci: true, boyut: 12, sar: true));
        // The icon circle is docked left and the text column fills the rest, so long titles wrap
        // beside the icon instead of under it.
        var dp = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(simgeKutusu, Dock.Left);
        dp.Children.Add(simgeKutusu);
        dp.Children.Add(metinler);
        var kutu = new Border
        {
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(14, 12, 14, 12), Child = dp,
        };
        kutu.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kutu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kutu;
    }

    // ------------------------------------------------------------------ tablo

    /// <summary>
    /// Tablo. Sütunlar metin ("Başlık:sag") ya da <see cref="TabloSutunu"/>; hücreler metin ya da öğe.
    /// <paramref name="alt"/> kalın toplam satırı, <paramref name="tik"/> satıra tıklama (satır sırası),
    /// <paramref name="bos"/>/<paramref name="Bos"/> satır yokken gösterilen metin, <paramref name="altSatir"/>
    /// satır altı çizgisi, <paramref name="akis"/> dar genişlikte akan düzen.
    /// </summary>
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, IEnumerable<object?>? alt = null,
        Action<int>? tik = null, string? bos = null, bool altSatir = false, string? Bos = null, bool akis = false) =>
        new(sutunlar, satirlar, alt, tik, bos ?? Bos, altSatir, akis);

    /// <summary>Geniş tabloyu en az <paramref name="minGenislik"/> genişlikte tutar; dar alanda yatay kaydırılır.</summary>
    public static UIElement GenisTablo(UIElement tablo, double minGenislik = 760)
    {
        // Only horizontal scrolling is enabled; vertical wheel movement is handed on to the outer
        // page by the handler below.
        var sv = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = tablo, Focusable = false,
        };
        if (tablo is FrameworkElement fe)
        {
            fe.HorizontalAlignment = HorizontalAlignment.Left;
            fe.MinWidth = minGenislik;
            // On every resize the table is stretched to the viewer's width but never below
            // minGenislik. With the default of 760, a 1000-pixel viewer gives a 1000-pixel table,
            // while a 600-pixel viewer keeps the table at 760 and scrolls the remaining 160.
            sv.SizeChanged += (_, _) => fe.Width = Math.Max(minGenislik, sv.ActualWidth);
        }
        // Dikey kaydırma dıştaki sayfaya geçsin (iç ScrollViewer tekerleği yutmasın).
        sv.PreviewMouseWheel += (_, e) =>
        {
            // Events that are already handled are left alone, and while Shift is held the wheel
            // event stays with this viewer.
            if (e.Handled || Keyboard.Modifiers == ModifierKeys.Shift) return;
            // The original event is marked handled and a fresh MouseWheel event is raised on the
            // visual parent, so it bubbles to an enclosing scroller. Source is set to this viewer.
            // If the viewer has no UIElement parent, the wheel is simply dropped.
            e.Handled = true;
            (VisualTreeHelper.GetParent(sv) as UIElement)?.RaiseEvent(
                new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = sv });
        };
        return sv;
    }

    // ------------------------------------------------------------------ bildirim metinleri

    /// <summary>Boş durum: soluk büyük simge, ileti ve isteğe bağlı eylem.</summary>
    public static UIElement Bos(string mesaj, string simge, UIElement? eylem = null)
    {
        var y = new Yigin { Aralik = 10, Margin = new Thickness(12, 20, 12, 20), HorizontalAlignment = HorizontalAlignment.Center };
        // The glyph is created without a brush so that the MutedBrush resource reference below
        // supplies its colour.
        var s = SimgeYazisi(simge, 30, null);
        s.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        s.Opacity = 0.7;
        y.Children.Add(s);
        var t = Yazi(mesaj, ikinci: true, boyut: 13, sar: true);
        t.TextAlignment = TextAlignment.Center;
        // The message width is capped at 560 so centred text wraps into short lines on wide pages.
        t.MaxWidth = 560;
        y.Children.Add(t);
        if (eylem is not null)
        {
            if (eylem is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
            y.Children.Add(eylem);
        }
        return y;
    }

    /// <summary>Renkli uyarı şeridi; <paramref name="tur"/>: "uyari", "hata", "bilgi", "basari".</summary>
    public static UIElement Uyari(string mesaj, string tur = "uyari")
    {
        // Each kind maps to a light background key, an accent key and an icon name. Any other
        // string, including a misspelt kind, falls back to the warning set.
        var (zemin, vurgu, simge) = tur switch
        {
            "hata" => ("DangerLightBrush", "DangerBrush", "hata"),
            "bilgi" => ("InfoLightBrush", "InfoBrush", "bilgi"),
            "basari" => ("OkLightBrush", "OkBrush", "onay"),
            _ => ("WarnLightBrush", "WarnBrush", "uyari"),
        };
        var s = SimgeYazisi(simge, 14, null);
        s.Margin = new Thickness(0, 1, 10, 0);
        s.VerticalAlignment = VerticalAlignment.Top;
        // The accent key colours both the glyph and the 3-pixel left border, which is the only
        // border edge with any thickness.
        s.SetResourceReference(TextBlock.ForegroundProperty, vurgu);
        var t = Yazi(mesaj, boyut: 13, sar: true);
        var dp = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(s, Dock.Left);
        dp.Children.Add(s);
        dp.Children.Add(t);
        var b = new Border
        {
            CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 9, 12, 9), Child = dp,
        };
        b.SetResourceReference(Border.BackgroundProperty, zemin);
        b.SetResourceReference(Border.BorderBrushProperty, vurgu);
        return b;
    }

    /// <summary>Soluk, küçük açıklama metni.</summary>
    public static UIElement Ipucu(string metin)
    {
        var t = Yazi(metin, ikinci: true, boyut: 12, sar: true);
        // A fixed line height keeps multi-line hints evenly spaced.
        t.LineHeight = 17;
        return t;
    }

    // ------------------------------------------------------------------ yazılar

    /// <summary>Metin. <paramref name="ikinci"/>/<paramref name="ikincil"/> soluk renk, <paramref name="kalin"/>
    /// yarı kalın, <paramref name="sar"/> satır kaydırır.</summary>
    public static TextBlock Yazi(string metin, bool ikinci = false, double boyut = 13, bool kalin = false, bool sar = false, bool ikincil = false)
    {
        // Null text becomes empty, and a zero or negative size falls back to 13.
        var t = new TextBlock { Text = metin ?? "", FontSize = boyut > 0 ? boyut : 13 };
        if (kalin) t.FontWeight = FontWeights.SemiBold;
        if (sar) t.TextWrapping = TextWrapping.Wrap;
        // ikinci and ikincil do the same thing: either one mutes the colour through the MutedBrush
        // resource.
        if (ikinci || ikincil) t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return t;
    }

    /// <summary>Yarı kalın metin (toplam hücresi vb.).</summary>
    public static TextBlock Kalin(string metin) => Yazi(metin, kalin: true);

    /// <summary>Parçalı metin: her parça <c>string</c> ya da <c>(string metin, bool kalin)</c>.</summary>
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        var t = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        // A null parts array is treated as empty.
        foreach (var p in parcalar ?? Array.Empty<object>())
        {
            switch (p)
            {
                case null: break;
                // A boxed (string, bool) tuple becomes a Run whose weight follows the flag; for
                // example ("Toplam: ", true) gives a semi-bold run.
                case ValueTuple<string, bool> (var m, var k):
                    var r = new Run(m ?? "");
                    if (k) r.FontWeight = FontWeights.SemiBold;
                    t.Inlines.Add(r);
                    break;
                default:
                    // Any other value is converted with the invariant culture, so 1.5 appears as
                    // "1.5", not "1,5".
                    t.Inlines.Add(new Run(Convert.ToString(p, CultureInfo.InvariantCulture) ?? ""));
                    break;
            }
        }
        return t;
    }

    /// <summary>İki satırlı hücre: üstte metin, altta soluk küçük metin.</summary>
    public static UIElement IkiSatir(string ust, string alt)
    {
        var y = new StackPanel();
        y.Children.Add(Yazi(ust, boyut: 13, sar: true));
        // The lower line is smaller (11.5) and muted, and both lines wrap within the cell width.
        y.Children.Add(Yazi(alt, ikinci: true, boyut: 11.5, sar: true));
        return y;
    }

    // ------------------------------------------------------------------ rozetler

    /// <summary>Rozet: <paramref name="renk"/> adıyla dolu zemin; <paramref name="yumusak"/> açık zemin ve koyu yazı.</summary>
    public static Border Rozet(string metin, string renk, bool yumusak = false)
    {
        // Soft badges use the light tint with dark text of the same colour name. Solid badges use
        // the full colour with white text.
        var t = new TextBlock
        {
            Text = metin, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = yumusak ? Tema.KoyuRenk(renk) : Brushes.White,
        };
        return new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 3), Child = t,
            Background = yumusak ? Tema.AcikRenk(renk) : Tema.Renk(renk),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>Seçim alanı değerinin şemadaki etiket ve rengiyle rozeti; çoklu seçimde her değere bir rozet.</summary>
    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger)
    {
        var m = Cevir.Metin(deger);
        // An empty value shows a muted dash instead of a badge.
        if (m.Length == 0) return Yazi("—", ikinci: true);
        // The lookup tolerates an unknown table or field. tanim is then null, and values become
        // grey badges labelled by app.Goster.
        var tanim = app.Sema.Tablolar.GetValueOrDefault(tablo)?.Alanlar.GetValueOrDefault(alan);
        // Tek uses the option's own label when it is non-empty, else app.Goster's text. It uses
        // the option's colour, or "gri" when none is set.
        Border Tek(string d)
        {
            var s = tanim?.Secenekler.GetValueOrDefault(d);
            return Rozet(s?.Etiket is { Length: > 0 } e ? e : app.Goster(tablo, alan, d), s?.Renk ?? "gri", true);
        }
        // Only fields of type "coklu" are split; any other type, or an unknown field, gets one
        // badge for the whole text.
        if (tanim?.Tur != "coklu") return Tek(m);
        var w = new WrapPanel();
        // Pieces are trimmed and empty ones dropped: "a, b,,c" yields three badges, a, b and c.
        foreach (var d in m.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var r = Tek(d);
            // Small margins keep badges apart when the WrapPanel breaks them over several lines.
            r.Margin = new Thickness(0, 1, 4, 1);
            w.Children.Add(r);
        }
        return w;
    }

    // ------------------------------------------------------------------ düğmeler

    /// <summary>Düğme; <paramref name="tur"/>: "ana", "ikincil", "hayalet", "basari" (ya da "tehlike").</summary>
    public static Button Buton(string metin, string tur = "ikincil", string? simge = null, Action? onTik = null, string? ipucu = null)
    {
        var b = new Button();
        // The style key is built from tur. Anything outside the five listed names uses
        // CyButon.ikincil.
        b.SetResourceReference(FrameworkElement.StyleProperty, "CyButon." + (tur is "ana" or "ikincil" or "hayalet" or "basari" or "tehlike" ? tur : "ikincil"));
        if (string.IsNullOrEmpty(simge)) b.Content = new TextBlock { Text = metin };
        else
        {
            var y = new StackPanel { Orientation = Orientation.Horizontal };
            var s = SimgeYazisi(simge, 13, null);
            // With an icon and empty text, only the glyph is shown, without the right-hand gap.
            if (!string.IsNullOrEmpty(metin)) s.Margin = new Thickness(0, 0, 7, 0);
            y.Children.Add(s);
            if (!string.IsNullOrEmpty(metin)) y.Children.Add(new TextBlock { Text = metin, VerticalAlignment = VerticalAlignment.Center });
            b.Content = y;
        }
        if (!string.IsNullOrEmpty(ipucu)) b.ToolTip = ipucu;
        // The click handler is attached only when an action was given.
        if (onTik is not null) b.Click += (_, _) => onTik();
        return b;
    }

    /// <summary>Bağlantı görünümlü düğme.</summary>
    public static Button Baglanti(string metin, Action tik)
    {
        var t = new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap, TextDecorations = TextDecorations.Underline };
        var b = new Button { Content = t };
        b.SetResourceReference(FrameworkElement.StyleProperty, "CyButon.baglanti");
        b.Click += (_, _) => tik();
        return b;
    }

    /// <summary>Yalnız simgeli küçük düğme; ipucu araç ipucudur.</summary>
    public static Button SimgeButon(string simge, string ipucu, Action tik)
    {
        // Padding and a 30-pixel minimum width keep the icon-only button a usable click target.
        var b = new Button { Content = SimgeYazisi(simge, 14, null), ToolTip = ipucu, Padding = new Thickness(6, 4, 6, 4), MinWidth = 30 };
        b.SetResourceReference(FrameworkElement.StyleProperty, "CyButon.hayalet");
        b.Click += (_, _) => tik();
        return b;
    }

    /// <summary>Sekme benzeri parçalı seçim: seçili parça ana renkte.</summary>
    public static UIElement Segment(IEnumerable<(string etiket, bool secili, Action tik)> ogeler)
    {
        var w = new WrapPanel();
        foreach (var (etiket, secili, tik) in ogeler)
        {
            // Selected items use the "ana" style and the rest "ikincil". Each item gets its own
            // click action whether selected or not.
            var b = Buton(etiket, secili ? "ana" : "ikincil", null, tik);
            b.Margin = new Thickness(0, 0, 6, 6);
            // The minimum width stops short labels from producing very narrow segments.
            b.MinWidth = 84;
            w.Children.Add(b);
        }
        return w;
    }

    // ------------------------------------------------------------------ tanım ve form

    /// <summary>Etiket–değer listesi (iki sütun).</summary>
    public static UIElement TanimListesi(params (string etiket, string deger)[] ogeler)
    {
        var g = new Grid();
        // Column 0 sizes to the widest label and column 1 takes the remaining width, so values
        // wrap while the labels stay aligned. Each pair gets its own auto-height row.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < ogeler.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Yazi(ogeler[i].etiket, ikinci: true);
            e.Margin = new Thickness(0, 3, 16, 3);
            // A null value is shown as empty.
            var d = Yazi(ogeler[i].deger ?? "", sar: true);
            d.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(e, i);
            Grid.SetRow(d, i);
            Grid.SetColumn(d, 1);
            g.Children.Add(e);
            g.Children.Add(d);
        }
        return g;
    }

    /// <summary>Form: yarım alanlar yan yana ikişer, tam alanlar tek başına bir satır.</summary>
    public static UIElement Form(params (Alan alan, AlanGenisligi genislik)[] alanlar)
    {
        var g = new Grid();
        // There are two star columns with a fixed 14-pixel gap column between them; full-width
        // fields span all three.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // satir starts at -1 and sutun at 2, so the first field always opens row 0.
        int satir = -1, sutun = 2;
        foreach (var (alan, genislik) in alanlar)
        {
            // Null fields are skipped without using up a row or column.
            if (alan is null) continue;
            bool tam = genislik == AlanGenisligi.Tam;
            if (tam || sutun >= 2)
            {
                satir++;
                sutun = 0;
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            // Each field gets a 12-pixel bottom margin as row spacing, which replaces any margin
            // it already had.
            alan.Margin = new Thickness(0, 0, 0, 12);
            Grid.SetRow(alan, satir);
            Grid.SetColumn(alan, sutun);
            Grid.SetColumnSpan(alan, tam ? 3 : 1);
            g.Children.Add(alan);
            // After a full field, sutun is set to 2, so the next field always starts a new row.
            sutun = tam ? 2 : sutun + 2;
        }
        return g;
    }

    /// <summary>Etiketsiz tarih alanı. Çağıranlar <paramref name="etiket"/>, <paramref name="ipucu"/> ve
    /// <paramref name="degisti"/> için null, <paramref name="zorunlu"/> için false verir; bunlar kullanılmaz.</summary>
    public static TarihAlani Tarih(string? etiket = null, DateTime? deger = null, bool zorunlu = false, string? ipucu = null, Action<DateTime?>? degisti = null) =>
        new(deger);

    /// <summary>Seçim alanı (değer → etiket çiftleri); <paramref name="bosEtiket"/> verilirse başta boş öğe.
    /// <paramref name="ipucu"/>, <paramref name="hata"/> ve <paramref name="degisti"/> kullanılmaz (çağıranlar null verir).</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<KeyValuePair<string, string>> ogeler, string? secili = null, string? bosEtiket = null,
        bool zorunlu = false, string? ipucu = null, string? hata = null, Action<string?>? degisti = null) =>
        new(etiket, ogeler.Select(x => new SecimOgesi(x.Key, x.Value)), secili, bosEtiket, zorunlu);

    /// <summary>Seçim alanı (<see cref="SecimOgesi"/> öğeleri); <paramref name="bosEtiket"/> verilirse başta boş öğe.
    /// <paramref name="ipucu"/>, <paramref name="hata"/> ve <paramref name="degisti"/> kullanılmaz (çağıranlar null verir).</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? bosEtiket = null,
        bool zorunlu = false, string? ipucu = null, string? hata = null, Action<string?>? degisti = null) =>
        new(etiket, ogeler, secili, bosEtiket, zorunlu);

    /// <summary>Metin alanı; <paramref name="yer"/> boşken görünen yer tutucu.</summary>
    public static MetinAlani Metin(string? etiket = null, string? deger = null, string? yer = null, bool zorunlu = false) =>
        new(etiket, deger, yer, zorunlu);

    /// <summary>Para alanı (2 ondalık).</summary>
    public static ParaAlani Para(string etiket, decimal? deger = null, bool zorunlu = false) => new(etiket, deger, zorunlu);

    /// <summary>Sayı alanı; <paramref name="ondalik"/> basamaklı.</summary>
    public static SayiAlani Sayi(string etiket, decimal? deger = null, int ondalik = 0) => new(etiket, deger, ondalik);

    // ------------------------------------------------------------------ grafikler

    /// <summary>Yatay çubuk grafik; <paramref name="bicim"/> "para" ise değerler para biçiminde.</summary>
    public static FrameworkElement CubukGrafik(IEnumerable<(string etiket, double deger)> veriler, string bicim = "sayi")
    {
        // The sequence is read into a list so it can be counted, scanned for the maximum and
        // indexed.
        var liste = veriler.ToList();
        var g = new Grid();
        // The label column fits its text but is capped at 220. The bar column takes the rest, with
        // at least 80. The value column fits its text.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MaxWidth = 220 });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 80 });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (liste.Count == 0)
        {
            // An empty list gives a single muted "Veri yok." line in the label column.
            g.Children.Add(Yazi("Veri yok.", ikinci: true));
            return g;
        }
        // Bars are scaled against the largest absolute value, so negative and positive values
        // share one scale.
        double enBuyuk = liste.Max(x => Math.Abs(x.deger));
        for (int i = 0; i < liste.Count; i++)
        {
            var (etiket, deger) = liste[i];
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Yazi(etiket, boyut: 12.8);
            // Long labels are cut with an ellipsis rather than growing past the label column's
            // cap.
            e.TextTrimming = TextTrimming.CharacterEllipsis;
            e.VerticalAlignment = VerticalAlignment.Center;
            e.Margin = new Thickness(0, 4, 12, 4);
            // For example, values 50 and -200 give a maximum of 200; 50 draws a blue bar at 0.25
            // and -200 a red bar at 1.0. If every value is zero the maximum is 0, and every bar
            // gets ratio 0 instead of a division by zero.
            var cubuk = IlerlemeCubugu(enBuyuk > 0 ? Math.Abs(deger) / enBuyuk : 0, deger < 0 ? "kirmizi" : "mavi", 14);
            cubuk.VerticalAlignment = VerticalAlignment.Center;
            // The para format is used only when bicim is exactly "para"; any other string uses
            // Tr.SayiKisa.
            var d = Yazi(bicim == "para" ? Tr.ParaBicim(deger) : Tr.SayiKisa(deger), boyut: 12.8, kalin: true);
            d.VerticalAlignment = VerticalAlignment.Center;
            d.TextAlignment = TextAlignment.Right;
            d.Margin = new Thickness(12, 4, 0, 4);
            Grid.SetRow(e, i); Grid.SetRow(cubuk, i); Grid.SetRow(d, i);
            Grid.SetColumn(cubuk, 1); Grid.SetColumn(d, 2);
            g.Children.Add(e); g.Children.Add(cubuk); g.Children.Add(d);
        }
        return g;
    }

    /// <summary>İlerleme çubuğu; <paramref name="oran"/> 0–1 arası (taşan kırpılır).</summary>
    public static FrameworkElement IlerlemeCubugu(double oran, string renk = "mavi", double yukseklik = 8)
    {
        // NaN would pass through Math.Clamp unchanged, so it is zeroed first.
        if (double.IsNaN(oran)) oran = 0;
        // Out-of-range ratios are clamped: 1.5 draws a full bar and -0.2 an empty one.
        oran = Math.Clamp(oran, 0, 1);
        // A zero or negative height falls back to 8.
        var h = yukseklik > 0 ? yukseklik : 8;
        var g = new Grid { Height = h, ClipToBounds = true };
        // The two star columns split the width by the ratio: 0.3 gives 0.3* to the fill and 0.7*
        // to the remainder.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - oran, GridUnitType.Star) });
        // The track spans both columns and the fill sits in column 0. Both use radius h/2 for
        // rounded ends, and ClipToBounds keeps them inside the fixed height.
        var iz = new Border { CornerRadius = new CornerRadius(h / 2) };
        iz.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        Grid.SetColumnSpan(iz, 2);
        g.Children.Add(iz);
        // At ratio 0 only the track is drawn.
        if (oran > 0)
            g.Children.Add(new Border { CornerRadius = new CornerRadius(h / 2), Background = Tema.Renk(renk) });
        return g;
    }

    // ------------------------------------------------------------------ yardımcılar

    /// <summary>Simge adının karakteri, doğru yazı tipiyle.</summary>
    internal static TextBlock SimgeYazisi(string simge, double boyut, Brush? renk)
    {
        // The glyph text comes from Tema.Simge, and the font family is chosen from that text, so
        // glyphs that need different fonts can share this helper.
        var k = Tema.Simge(simge);
        var t = new TextBlock
        {
            Text = k, FontFamily = new FontFamily(Tema.SimgeYaziTipi(k)), FontSize = boyut, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // With a null brush the foreground is left unset, so callers can bind it themselves, as
        // Bos, Uyari and Buton's callers do.
        if (renk is not null) t.Foreground = renk;
        return t;
    }
}
