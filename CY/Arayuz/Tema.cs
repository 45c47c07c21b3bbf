/*
 * Builds the application theme in code: a resource dictionary of frozen solid brushes keyed by
 * name, button styles whose templates bind to those brushes, and lookups from icon names and
 * colour names. Sozluk parses the main colour and blends it into darker and lighter accent shades.
 * It stores each brush under its key, then passes the stored brush objects to ButonStili and
 * BaglantiStili. The brush and colour methods all go through the private helpers RenkCoz, Hex,
 * Karistir and Donmus.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>
/// Arayüz teması: fırçalar ve düğme stilleri (XAML'siz), simge adları ve renk adları.
/// Pencereler <see cref="Sozluk"/> sonucunu Application.Resources'a ekler; kontroller fırçalara
/// SetResourceReference ile bağlanır.
/// </summary>
public static class Tema
{
    // ------------------------------------------------------------------ sözlük

    /// <summary>Temanın kaynak sözlüğü: fırçalar (…Brush) ve düğme stilleri (CyButon.&lt;tür&gt;).
    /// <paramref name="anaRenk"/> "#rrggbb" ana renktir (Marka.Renk).</summary>
    public static ResourceDictionary Sozluk(string anaRenk)
    {
        // An invalid or empty main colour falls back to a fixed colour rather than failing, so the
        // dictionary is always built.
        var ana = RenkCoz(anaRenk) ?? Color.FromRgb(0x33, 0x41, 0x55);
        var s = new ResourceDictionary();
        // Every palette entry goes through Donmus, so the dictionary holds only frozen brushes
        // that all controls referencing a key share.
        void F(string ad, Color c) => s[ad] = Donmus(c);

        F("AccentBrush", ana);
        // Blending 18% toward black gives the dark accent: a channel of 100 becomes 100 + (0 -
        // 100) * 0.18 = 82.
        F("AccentDarkBrush", Karistir(ana, Colors.Black, 0.18));
        // Blending 88% toward white leaves only a faint tint of the accent, used as a light
        // background such as selected grid cells.
        F("AccentLightBrush", Karistir(ana, Colors.White, 0.88));
        F("BgBrush", Hex("#f4f5f7"));
        F("CardBrush", Colors.White);
        F("CardAltBrush", Hex("#f8fafc"));
        F("HoverBrush", Hex("#f1f5f9"));
        F("LineBrush", Hex("#e5e7eb"));
        F("TextBrush", Hex("#1f2937"));
        F("MutedBrush", Hex("#6b7280"));
        F("OkBrush", Hex("#15803d"));
        F("OkLightBrush", Hex("#f0fdf4"));
        F("WarnBrush", Hex("#b45309"));
        F("WarnLightBrush", Hex("#fef3c7"));
        F("DangerBrush", Hex("#b91c1c"));
        F("DangerLightBrush", Hex("#fee2e2"));
        F("InfoBrush", Hex("#1d4ed8"));
        F("InfoLightBrush", Hex("#dbeafe"));

        var beyaz = Donmus(Colors.White);
        var seffaf = Brushes.Transparent;
        // The stored brush objects, not new copies, go into the style setters, so buttons use the
        // same frozen instances as the dictionary entries.
        s["CyButon.ana"] = ButonStili(s["AccentBrush"], beyaz, s["AccentBrush"], s["AccentDarkBrush"]);
        // The success and danger hover shades are blended again from the same hex strings because
        // Karistir needs a Color, not the stored brush.
        s["CyButon.basari"] = ButonStili(s["OkBrush"], beyaz, s["OkBrush"], Donmus(Karistir(Hex("#15803d"), Colors.Black, 0.18)));
        s["CyButon.tehlike"] = ButonStili(s["DangerBrush"], beyaz, s["DangerBrush"], Donmus(Karistir(Hex("#b91c1c"), Colors.Black, 0.18)));
        s["CyButon.ikincil"] = ButonStili(s["CardBrush"], s["TextBrush"], s["LineBrush"], s["HoverBrush"]);
        s["CyButon.hayalet"] = ButonStili(seffaf, s["AccentBrush"], seffaf, s["AccentLightBrush"]);
        s["CyButon.baglanti"] = BaglantiStili(s["AccentBrush"], s["AccentDarkBrush"]);
        return s;
    }

    /// <summary>Yuvarlak köşeli, üzerine gelince zemini değişen düğme stili.</summary>
    private static Style ButonStili(object zemin, object yazi, object kenar, object uzerinde)
    {
        // The template draws a Border whose background, border, thickness and padding are
        // TemplateBindings to the button's own properties. Without those bindings, the setters and
        // triggers below that change Background or BorderBrush would not show.
        var kok = new FrameworkElementFactory(typeof(Border));
        kok.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        kok.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kok.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kok.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        kok.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        kok.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        icerik.SetValue(UIElement.FocusableProperty, false);
        kok.AppendChild(icerik);

        var stil = new Style(typeof(Button));
        stil.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = kok }));
        // These are style setters, which rank below locally set values, so a button that sets its
        // own Background keeps it and the hover trigger cannot change it.
        stil.Setters.Add(new Setter(Control.BackgroundProperty, zemin));
        stil.Setters.Add(new Setter(Control.ForegroundProperty, yazi));
        stil.Setters.Add(new Setter(Control.BorderBrushProperty, kenar));
        stil.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        stil.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 6, 12, 6)));
        stil.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        stil.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        stil.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        stil.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        stil.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        // Hover sets background and border to the same brush, so the border blends into the fill
        // while hovered.
        var uzerindeTetik = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        uzerindeTetik.Setters.Add(new Setter(Control.BackgroundProperty, uzerinde));
        uzerindeTetik.Setters.Add(new Setter(Control.BorderBrushProperty, uzerinde));
        stil.Triggers.Add(uzerindeTetik);
        var basili = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        basili.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
        stil.Triggers.Add(basili);
        // When several triggers match, the later one wins; the disabled trigger is added last, so
        // 0.45 opacity prevails over the pressed 0.85.
        var kapali = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        kapali.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        stil.Triggers.Add(kapali);
        return stil;
    }

    /// <summary>Çerçevesiz, altı çizili bağlantı düğmesi stili.</summary>
    private static Style BaglantiStili(object yazi, object uzerinde)
    {
        // The template is only a ContentPresenter with no Border, so the link button draws no
        // background, border or padding; only its content and foreground show.
        var kok = new FrameworkElementFactory(typeof(ContentPresenter));
        kok.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        kok.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        var stil = new Style(typeof(Button));
        stil.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = kok }));
        stil.Setters.Add(new Setter(Control.ForegroundProperty, yazi));
        stil.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        stil.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        stil.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        // Aligning the button itself left keeps it as wide as its content instead of stretching
        // across its container, which limits the clickable area.
        stil.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left));
        stil.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        stil.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        var uzerindeTetik = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        uzerindeTetik.Setters.Add(new Setter(Control.ForegroundProperty, uzerinde));
        stil.Triggers.Add(uzerindeTetik);
        return stil;
    }

    // ------------------------------------------------------------------ simgeler

    /// <summary>Simge adı → Segoe MDL2 Assets (özel alan) ya da Segoe UI Emoji/Symbol karakteri.
    /// Bilinmeyen ad nötr bir nokta verir.</summary>
    public static string Simge(string ad) => (ad ?? "").Trim().ToLowerInvariant() switch
    {
        // Segoe MDL2 Assets
        "ara" => "\uE721",
        "filtre" => "\uE71C",
        "ekle" => "\uE710",
        "kopyala" => "\uE8C8",
        "geri" => "\uE72B",
        "ileri" => "\uE72A",
        "kaydet" => "\uE74E",
        "yildiz" => "\uE734",
        "onay" => "\uE73E",
        "kilit" => "\uE72E",
        "indir" => "\uE896",
        "liste" => "\uE8FD",
        "yazdir" => "\uE749",
        "telefon" => "\uE717",
        "gonder" => "\uE724",
        "harita" => "\uE707",
        "yenile" => "\uE72C",
        "uyari" => "\uE7BA",
        "hata" => "\uE783",
        "hesap" => "\uE8EF",
        "kullanicilar" => "\uE716",
        "ayarlar" => "\uE713",
        "pano" => "\uE80F",
        "sil" => "\uE74D",
        "bilgi" => "\uE946",
        "kitap" => "\uE8F1",
        "cikis" => "\uE7E8",
        // Segoe UI Emoji / Symbol (MDL2'de karşılığı olmayanlar)
        "alev" => "\U0001F525",
        "bugday" => "\U0001F33E",
        "kamyon" => "\U0001F69A",
        "para" => "\U0001F4B5",
        "cuzdan" => "\U0001F45B",
        "whatsapp" => "\U0001F4AC",
        "grafik" => "\U0001F4CA",
        "artis" => "\U0001F4C8",
        "izgara" => "\u25A6",
        "konum" => "\U0001F4CD",
        "kutu" => "\U0001F4E6",
        "depo" => "\U0001F3EC",
        "saat" => "\u23F1",
        "olcu" => "\U0001F4CF",
        "terazi" => "\u2696",
        "fis" => "\U0001F9FE",
        "gelen" => "\U0001F4E5",
        _ => "\u2022",
    };

    /// <summary>Simge karakterinin yazı tipi: özel alan (U+E000–U+F8FF) MDL2, diğerleri emoji/sembol.</summary>
    internal static string SimgeYaziTipi(string karakter) =>
        karakter.Length == 1 && karakter[0] >= '\uE000' && karakter[0] <= '\uF8FF'
            ? "Segoe MDL2 Assets"
            : "Segoe UI Emoji, Segoe UI Symbol, Segoe UI";

    // ------------------------------------------------------------------ renkler

    /// <summary>Renk adı (gri, kirmizi, sari, yesil, mavi, turuncu, mor) → koyu ton fırça. Başka ad (ya da null) gri.</summary>
    public static Brush Renk(string ad) => Donmus(Ton(ad).Ana);

    /// <summary>Renk adının açık (zemin) tonu.</summary>
    internal static Brush AcikRenk(string? ad) => Donmus(Ton(ad).Acik);

    /// <summary>Renk adının açık zemin üstünde okunan koyu yazı tonu.</summary>
    internal static Brush KoyuRenk(string? ad) => Donmus(Ton(ad).Koyu);

    /// <summary>
    /// Names are matched exactly and case-sensitively: "Kirmizi", an unknown name or null all fall
    /// to the grey default tone.
    /// </summary>
    private static (Color Ana, Color Koyu, Color Acik) Ton(string? ad) => ad switch
    {
        "kirmizi" => (Hex("#dc2626"), Hex("#b91c1c"), Hex("#fee2e2")),
        "sari" => (Hex("#ca8a04"), Hex("#a16207"), Hex("#fef9c3")),
        "yesil" => (Hex("#16a34a"), Hex("#15803d"), Hex("#dcfce7")),
        "mavi" => (Hex("#2563eb"), Hex("#1d4ed8"), Hex("#dbeafe")),
        "turuncu" => (Hex("#ea580c"), Hex("#c2410c"), Hex("#ffedd5")),
        "mor" => (Hex("#9333ea"), Hex("#7e22ce"), Hex("#f3e8ff")),
        _ => (Hex("#6b7280"), Hex("#4b5563"), Hex("#f3f4f6")),
    };

    /// <summary>"#rrggbb" (ya da "#aarrggbb") çözümü; geçersizse null.</summary>
    private static Color? RenkCoz(string? metin)
    {
        // Surrounding whitespace and leading '#' characters are stripped; what remains must be
        // exactly 6 or 8 hex digits or the result is null.
        var t = (metin ?? "").Trim().TrimStart('#');
        if ((t.Length != 6 && t.Length != 8) || !uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return null;
        // Six digits carry no alpha, so the colour is forced opaque: "#ff0000" parses to
        // 0x00FF0000, becomes 0xFFFF0000, and yields A 255, R 255, G 0, B 0. With eight digits
        // such as "80ff0000" the first byte is the alpha, 0x80.
        if (t.Length == 6) v |= 0xFF000000;
        return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>
    /// Unparseable hex falls back to Colors.Gray instead of null, so the fixed palette entries
    /// never fail.
    /// </summary>
    private static Color Hex(string metin) => RenkCoz(metin) ?? Colors.Gray;

    /// <summary>
    /// Blends each channel linearly: oran 0 returns a and 1 returns b. Alpha is not blended;
    /// FromRgb makes the result fully opaque.
    /// </summary>
    private static Color Karistir(Color a, Color b, double oran) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * oran), (byte)Math.Round(a.G + (b.G - a.G) * oran), (byte)Math.Round(a.B + (b.B - a.B) * oran));

    /// <summary>
    /// Freezing makes the brush immutable, so it cannot be modified afterwards and may be used from
    /// threads other than the one that created it.
    /// </summary>
    private static SolidColorBrush Donmus(Color c)
    {
        var f = new SolidColorBrush(c);
        f.Freeze();
        return f;
    }
}
