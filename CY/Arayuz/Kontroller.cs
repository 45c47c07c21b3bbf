/*
 * Provides WPF building blocks for screens: plain column and choice descriptors, a page result
 * holder, two custom panels, a table view and form input fields. Yigin and EsitIzgara override
 * measure and arrange so that spacing skips collapsed children, and EsitIzgara works out its
 * column count again from the width in both passes. TabloGorunumu creates its cell elements once
 * in the constructor. It then places them either in a Grid or in a stack of wrapped boxes, and
 * detaches every cell before each rebuild because a WPF element can have only one parent. The Alan
 * subclasses put an optional label above a single input and expose that input's value as a typed
 * property.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

// ====================================================================== WPF'siz tanımlar

/// <summary>Tablo sütunu: başlık, sağa yaslı mı, genişlik ("2*", "*", "auto" ya da piksel) ve
/// düzenlenebilir mi. "Başlık:sag" metninden örtük dönüşür.</summary>
public class TabloSutunu
{
    /// <summary>Sütun. Genişlik <paramref name="oran"/>, <paramref name="Oran"/> ya da
    /// <paramref name="genislik"/> ile verilir (üçü aynı değerdir; çağıranların yazımları farklı).</summary>
    public TabloSutunu(string baslik, bool sag = false, string? oran = null, string? Oran = null,
        string? genislik = null, bool duzenlenebilir = false)
    {
        Baslik = baslik ?? "";
        Sag = sag;
        // When more than one width argument is given, the first non-null one wins, in the order
        // oran, Oran, genislik.
        Genislik = oran ?? Oran ?? genislik;
        Duzenlenebilir = duzenlenebilir;
    }

    /// <summary>Başlık metni.</summary>
    public string Baslik { get; }
    /// <summary>Sağa yaslı (sayı) sütun.</summary>
    public bool Sag { get; }
    /// <summary>Genişlik: "2*", "*", "auto" ya da piksel ("34"); null = kendiliğinden.</summary>
    public string? Genislik { get; }
    /// <summary>Hücreler giriş kutusu (sağa yaslanır).</summary>
    public bool Duzenlenebilir { get; }

    /// <summary>"Başlık" ya da "Başlık:sag" metninden sütun.</summary>
    public static implicit operator TabloSutunu(string metin)
    {
        // A null text gives a column with an empty title. The suffix check ignores case, so
        // "Tutar:SAG" gives a right-aligned column titled "Tutar".
        metin ??= "";
        const string ek = ":sag";
        return metin.EndsWith(ek, StringComparison.OrdinalIgnoreCase)
            ? new TabloSutunu(metin[..^ek.Length], true)
            : new TabloSutunu(metin);
    }
}

/// <summary>Seçim kutusu öğesi: saklanan değer ve görünen etiket.</summary>
public record SecimOgesi(string Deger, string Etiket);

/// <summary>Formda alanın kapladığı genişlik.</summary>
public enum AlanGenisligi
{
    /// <summary>Satırın yarısı.</summary>
    Yarim,
    /// <summary>Satırın tamamı.</summary>
    Tam,
}

// ====================================================================== sayfa içeriği

/// <summary>Sayfa çizimlerinin sonucu: gövde, başlık, alt başlık ve başlık çubuğu düğmeleri.</summary>
public class SayfaIcerigi
{
    /// <summary>Yalnız gövde (başlık sayfa adından gelir).</summary>
    public SayfaIcerigi(UIElement govde) => Govde = govde;

    /// <summary>Gövde ve başlık.</summary>
    public SayfaIcerigi(UIElement govde, string baslik) : this(govde) => Baslik = baslik;

    /// <summary>Sayfanın gövdesi.</summary>
    public UIElement Govde { get; }
    /// <summary>Başlık (null = sayfa adı).</summary>
    public string? Baslik { get; set; }
    /// <summary>Başlığın altındaki soluk metin.</summary>
    public string? AltBaslik { get; set; }
    /// <summary>Başlık çubuğunun sağındaki düğmeler.</summary>
    public List<Button> Aksiyonlar { get; } = new();
}

// ====================================================================== paneller

/// <summary>Öğeleri aralıklı dizen yığın (dikey ya da yatay). Gizli (Collapsed) öğeler aralık almaz.</summary>
public class Yigin : StackPanel
{
    private double _aralik;

    /// <summary>Öğeler arası boşluk.</summary>
    public double Aralik
    {
        get => _aralik;
        // Negative spacing is clamped to zero, and invalidating measure makes the panel lay out
        // again with the new gap.
        set { _aralik = Math.Max(0, value); InvalidateMeasure(); }
    }

    /// <inheritdoc/>
    protected override Size MeasureOverride(Size alan)
    {
        bool dikey = Orientation == Orientation.Vertical;
        // Children are measured without a limit along the stacking axis and within the offered
        // size across it.
        var olcu = dikey ? new Size(alan.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, alan.Height);
        double ana = 0, yan = 0;
        int gorunen = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c is null) continue;
            // Every child is measured, but collapsed ones are skipped afterwards, so they add
            // neither size nor a gap.
            c.Measure(olcu);
            if (c.Visibility == Visibility.Collapsed) continue;
            gorunen++;
            var d = c.DesiredSize;
            ana += dikey ? d.Height : d.Width;
            yan = Math.Max(yan, dikey ? d.Width : d.Height);
        }
        // Gaps are counted only between visible children: three visible children 20, 30 and 40
        // high with spacing 8 give 90 + 2 × 8 = 106.
        if (gorunen > 1) ana += _aralik * (gorunen - 1);
        return dikey ? new Size(yan, ana) : new Size(ana, yan);
    }

    /// <inheritdoc/>
    protected override Size ArrangeOverride(Size son)
    {
        bool dikey = Orientation == Orientation.Vertical;
        double konum = 0;
        bool ilk = true;
        foreach (UIElement c in InternalChildren)
        {
            if (c is null) continue;
            // Collapsed children are arranged into an empty rectangle and do not move the
            // position, which matches the measure pass.
            if (c.Visibility == Visibility.Collapsed) { c.Arrange(new Rect()); continue; }
            // The gap comes before every visible child except the first, so the edges get no
            // spacing.
            if (!ilk) konum += _aralik;
            ilk = false;
            var d = c.DesiredSize;
            // Each child gets its desired length along the stack and the full final size across
            // it.
            if (dikey) { c.Arrange(new Rect(0, konum, son.Width, d.Height)); konum += d.Height; }
            else { c.Arrange(new Rect(konum, 0, d.Width, son.Height)); konum += d.Width; }
        }
        return son;
    }
}

/// <summary>Öğeleri eşit genişlikte sütunlara dizen ızgara. Sütun genişliği <see cref="AltSinir"/>'ın
/// altına düşerse sütun sayısı azalır; <see cref="Dengeli"/> ise satırlar eşit doldurulur (ör. 4 öğe → 2+2).</summary>
public class EsitIzgara : Panel
{
    /// <summary>
    /// Defaults: two columns, a 12 px gap, no minimum column width and unbalanced rows.
    /// </summary>
    private int _sutun = 2;
    private double _aralik = 12, _altSinir;
    private bool _dengeli;

    /// <summary>En çok sütun sayısı.</summary>
    public int Sutun { get => _sutun; set { _sutun = Math.Max(1, value); InvalidateMeasure(); } }
    /// <summary>Hücreler arası boşluk (yatay ve dikey).</summary>
    public double Aralik { get => _aralik; set { _aralik = Math.Max(0, value); InvalidateMeasure(); } }
    /// <summary>Bir sütunun en az genişliği (0 = sınır yok).</summary>
    public double AltSinir { get => _altSinir; set { _altSinir = Math.Max(0, value); InvalidateMeasure(); } }
    /// <summary>Satırları dengeli doldur.</summary>
    public bool Dengeli { get => _dengeli; set { _dengeli = value; InvalidateMeasure(); } }

    /// <summary>
    /// Null and collapsed children take no cell, and both layout passes use this same list, so cell
    /// positions agree.
    /// </summary>
    private List<UIElement> Gorunenler() =>
        InternalChildren.Cast<UIElement>().Where(c => c is not null && c.Visibility != Visibility.Collapsed).ToList();

    private int SutunSayisi(double genislik, int adet)
    {
        // Starts from the configured maximum and lowers it while a column would be narrower than
        // AltSinir. With infinite width the minimum is not applied.
        int s = _sutun;
        if (_altSinir > 0 && !double.IsInfinity(genislik))
            while (s > 1 && (genislik - (s - 1) * _aralik) / s < _altSinir) s--;
        // Balanced mode keeps the number of rows needed and spreads the items evenly over them. 5
        // items with 4 columns need 2 rows, so the column count becomes (5 + 1) / 2 = 3, giving 3
        // + 2 instead of 4 + 1.
        if (_dengeli && adet > 0)
        {
            s = Math.Min(s, adet);
            int satir = (adet + s - 1) / s;
            s = (adet + satir - 1) / satir;
        }
        // Never below one column, which also keeps the divisions and modulo in the layout passes
        // away from zero.
        return Math.Max(1, s);
    }

    /// <inheritdoc/>
    protected override Size MeasureOverride(Size alan)
    {
        var ogeler = Gorunenler();
        // Collapsed children still go through a measure pass, with a zero size.
        foreach (UIElement c in InternalChildren) if (c is not null && c.Visibility == Visibility.Collapsed) c.Measure(new Size());
        // With no visible children the panel asks for no space.
        if (ogeler.Count == 0) return new Size();
        int s = SutunSayisi(alan.Width, ogeler.Count);
        // Cell width is the offered width minus the gaps, shared equally. Under unbounded width
        // the cells are measured unbounded too.
        double sg = double.IsInfinity(alan.Width) ? double.PositiveInfinity : Math.Max(0, (alan.Width - (s - 1) * _aralik) / s);
        double enGenis = 0, yukseklik = 0, satirY = 0;
        for (int i = 0; i < ogeler.Count; i++)
        {
            ogeler[i].Measure(new Size(sg, double.PositiveInfinity));
            enGenis = Math.Max(enGenis, ogeler[i].DesiredSize.Width);
            satirY = Math.Max(satirY, ogeler[i].DesiredSize.Height);
            // A row closes at its last column or at the last item, so a short final row still adds
            // its height.
            if (i % s == s - 1 || i == ogeler.Count - 1)
            {
                // A gap goes above every row except the first: with s = 2 and 5 items, rows close
                // at i = 1, 3 and 4, and only the last two add a gap, giving two gaps for three
                // rows.
                yukseklik += satirY + (i >= s ? _aralik : 0);
                satirY = 0;
            }
        }
        // Under unbounded width the panel asks for the widest child in every column plus the gaps;
        // otherwise it takes the whole offered width.
        double genislik = double.IsInfinity(alan.Width) ? enGenis * s + _aralik * (s - 1) : alan.Width;
        return new Size(genislik, yukseklik);
    }

    /// <inheritdoc/>
    protected override Size ArrangeOverride(Size son)
    {
        var ogeler = Gorunenler();
        if (ogeler.Count == 0) return son;
        // The column count is computed again from the final width, which can differ from the width
        // seen in measure.
        int s = SutunSayisi(son.Width, ogeler.Count);
        double sg = Math.Max(0, (son.Width - (s - 1) * _aralik) / s);
        double y = 0;
        for (int bas = 0; bas < ogeler.Count; bas += s)
        {
            var satir = ogeler.Skip(bas).Take(s).ToList();
            // Every cell in a row gets the height of the tallest cell in that row.
            double h = satir.Max(c => c.DesiredSize.Height);
            for (int j = 0; j < satir.Count; j++)
                satir[j].Arrange(new Rect(j * (sg + _aralik), y, sg, h));
            // y is not used after the loop, so the gap added after the last row has no effect.
            y += h + _aralik;
        }
        return son;
    }
}

// ====================================================================== tablo

/// <summary>
/// Izgara (Grid) tablosu: başlık satırı, metin ya da öğe hücreleri, ":sag" sütunları sağa yaslı,
/// sütun genişlikleri ("2*", "34", "240"), sırayla değişen satır zemini, isteğe bağlı kalın toplam
/// satırı, satıra tıklama (satır sırası) ve boş metni. <c>altSatir</c> her satırın altına çizgi çeker;
/// <c>akis</c> dar genişlikte satırları etiketli kutular hâlinde akıtır.
/// </summary>
public class TabloGorunumu : Border
{
    private readonly List<TabloSutunu> _sutunlar;
    /// <summary>
    /// One list of cell borders per data row, one slot per column, with null where the value was
    /// null.
    /// </summary>
    private readonly List<List<FrameworkElement?>> _satirlar = new();
    /// <summary>
    /// Footer cells, built the same way as row cells but bold; null when no footer was given.
    /// </summary>
    private readonly List<FrameworkElement?>? _alt;
    private readonly Action<int>? _tik;
    private readonly string _bos;
    private readonly bool _altSatir, _akis;
    /// <summary>
    /// Row background borders of the Grid layout, where list position equals the data row index;
    /// used for hover highlighting.
    /// </summary>
    private readonly List<Border> _zeminler = new();
    /// <summary>
    /// The Grid currently shown, or null in flow layout. SatirBul compares parents against it to
    /// find the clicked row.
    /// </summary>
    private Grid? _izgara;
    /// <summary>
    /// Current layout mode. It is null before the first build, so the first Duzenle call always
    /// builds.
    /// </summary>
    private bool? _akisModu;
    /// <summary>
    /// Data row currently highlighted, or −1 for none.
    /// </summary>
    private int _uzerinde = -1;

    /// <summary>Tabloyu kurar; hücreler bir kez oluşturulur, düzen değişince yerleri değişir.</summary>
    public TabloGorunumu(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, IEnumerable<object?>? alt = null,
        Action<int>? tik = null, string? bos = null, bool altSatir = false, bool akis = false)
    {
        // Null columns are dropped. An empty column list becomes one untitled column, so the
        // layouts always have at least one column.
        _sutunlar = sutunlar.Where(s => s is not null).ToList();
        if (_sutunlar.Count == 0) _sutunlar.Add(new TabloSutunu(""));
        _tik = tik;
        _bos = string.IsNullOrEmpty(bos) ? "Kayıt yok." : bos;
        _altSatir = altSatir;
        _akis = akis;
        foreach (var satir in satirlar)
            _satirlar.Add(_sutunlar.Select((s, i) => Hucre(satir is not null && i < satir.Length ? satir[i] : null, s, false)).ToList());
        if (alt is not null)
        {
            var a = alt.ToList();
            // The footer uses the same fitting, with bold text cells.
            _alt = _sutunlar.Select((s, i) => Hucre(i < a.Count ? a[i] : null, s, true)).ToList();
        }
        SnapsToDevicePixels = true;
        // Starts in grid layout; flow layout is entered only from the size handler below.
        Duzenle(false);
        // Only when akis is set does the table switch layout on resize. Duzenle returns early when
        // the mode does not change, so repeated resize events do not rebuild.
        if (_akis) SizeChanged += (_, e) => Duzenle(e.NewSize.Width < AkisSiniri());
    }

    /// <summary>Akış düzenine geçilen genişlik: sabit sütunlar + diğerleri için 90 px.</summary>
    private double AkisSiniri() => _sutunlar.Sum(s =>
        double.TryParse(s.Genislik, NumberStyles.Float, CultureInfo.InvariantCulture, out var px) ? px : 90);

    // ---- hücreler

    private static FrameworkElement? Hucre(object? deger, TabloSutunu s, bool kalin)
    {
        // Editable columns are aligned right, like ":sag" columns.
        bool sag = s.Sag || s.Duzenlenebilir;
        FrameworkElement? ic;
        switch (deger)
        {
            // A null value gives no cell; both layouts skip null cells.
            case null: return null;
            case FrameworkElement fe: ic = fe; break;
            // A UIElement that is not a FrameworkElement is wrapped so it can take alignment.
            case UIElement ue: ic = new Border { Child = ue }; break;
            default:
                // Values that are not strings are formatted with the invariant culture, so 1234.5
                // always shows as "1234.5".
                var metin = deger is string m ? m : Convert.ToString(deger, CultureInfo.InvariantCulture) ?? "";
                var t = new TextBlock
                {
                    Text = metin, FontSize = 12.8, TextWrapping = sag ? TextWrapping.NoWrap : TextWrapping.Wrap,
                    TextAlignment = sag ? TextAlignment.Right : TextAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                };
                if (kalin) t.FontWeight = FontWeights.SemiBold;
                ic = t;
                break;
        }
        // Alignment is set only when the element has no local value, so alignment set by the
        // caller on a passed element is kept.
        if (sag && ic.ReadLocalValue(HorizontalAlignmentProperty) == DependencyProperty.UnsetValue)
            ic.HorizontalAlignment = HorizontalAlignment.Right;
        if (ic.ReadLocalValue(VerticalAlignmentProperty) == DependencyProperty.UnsetValue)
            ic.VerticalAlignment = VerticalAlignment.Center;
        // The transparent background makes the padding area hit-testable, so clicks beside the
        // text still reach the row handlers.
        return new Border { Padding = new Thickness(10, 6, 10, 6), Background = Brushes.Transparent, Child = ic };
    }

    /// <summary>
    /// Removes the element from a Panel, Decorator or ContentControl parent so it can be put into a
    /// new container; other parent types are left as they are.
    /// </summary>
    private static void Ayir(FrameworkElement? e)
    {
        switch (e?.Parent)
        {
            case Panel p: p.Children.Remove(e); break;
            case Decorator d: d.Child = null; break;
            case ContentControl c: c.Content = null; break;
        }
    }

    private void HepsiniAyir()
    {
        // Every cell is detached before a new layout is built. The grid and background list are
        // then dropped and the hover index is reset, so nothing points into the old layout.
        foreach (var satir in _satirlar) foreach (var h in satir) Ayir(h);
        if (_alt is not null) foreach (var h in _alt) Ayir(h);
        _izgara?.Children.Clear();
        _izgara = null;
        _zeminler.Clear();
        _uzerinde = -1;
    }

    private void Duzenle(bool akis)
    {
        // Rebuilding only on a change of mode avoids tearing down and recreating the layout on
        // every resize.
        if (_akisModu == akis) return;
        _akisModu = akis;
        HepsiniAyir();
        // Yalnız piksel genişlikli sütunlar dar alana sığmazsa tablo yatay kaydırılır.
        var genislikler = _sutunlar.Select(s => Genislik(s)).ToList();
        // When every column has a pixel width, the grid is passed to Ui.GenisTablo together with
        // the summed pixel width. If any column is star or auto, the grid is used as it is.
        Child = akis ? AkisKur() : genislikler.All(g => g.IsAbsolute) ? Ui.GenisTablo(IzgaraKur(), genislikler.Sum(g => g.Value)) : IzgaraKur();
    }

    // ---- ızgara düzeni

    private static GridLength Genislik(TabloSutunu s)
    {
        var g = (s.Genislik ?? "").Trim();
        // Without a width, right-aligned, editable or untitled columns size to their content, and
        // the rest share the space as one star each.
        if (g.Length == 0)
            return s.Sag || s.Duzenlenebilir || s.Baslik.Length == 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        if (g.Equals("auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (g.EndsWith('*'))
            return new GridLength(g.Length == 1 ? 1 : double.TryParse(g[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? y : 1, GridUnitType.Star);
        // A plain number is pixels ("34" gives 34 px); any other text falls back to one star.
        return double.TryParse(g, NumberStyles.Float, CultureInfo.InvariantCulture, out var px) ? new GridLength(px) : new GridLength(1, GridUnitType.Star);
    }

    private Grid IzgaraKur()
    {
        var g = new Grid { SnapsToDevicePixels = true };
        // Stored before any row is added, so SatirBul can recognise this grid as the parent of the
        // cells.
        _izgara = g;
        int n = _sutunlar.Count;
        foreach (var s in _sutunlar) g.ColumnDefinitions.Add(new ColumnDefinition { Width = Genislik(s) });

        // başlık
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Underline of the header, spanning all columns in row 0.
        var baslikZemin = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        baslikZemin.SetResourceReference(BorderBrushProperty, "LineBrush");
        Grid.SetColumnSpan(baslikZemin, n);
        g.Children.Add(baslikZemin);
        for (int i = 0; i < n; i++)
        {
            var s = _sutunlar[i];
            var t = new TextBlock
            {
                Text = s.Baslik, FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                TextAlignment = s.Sag || s.Duzenlenebilir ? TextAlignment.Right : TextAlignment.Left,
                Margin = new Thickness(10, 6, 10, 7), VerticalAlignment = VerticalAlignment.Bottom,
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            Grid.SetColumn(t, i);
            g.Children.Add(t);
        }

        // satırlar
        for (int r = 0; r < _satirlar.Count; r++)
        {
            // Data rows start at grid row 1 because row 0 is the header; SatirBul subtracts one to
            // get the data index back.
            int satir = r + 1;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var zemin = new Border { Background = Brushes.Transparent };
            // Odd rows get the alternate background, so the stripes start on the second data row.
            if (r % 2 == 1) zemin.SetResourceReference(BackgroundProperty, "CardAltBrush");
            if (_altSatir)
            {
                zemin.BorderThickness = new Thickness(0, 0, 0, 1);
                zemin.SetResourceReference(BorderBrushProperty, "LineBrush");
            }
            if (_tik is not null) zemin.Cursor = Cursors.Hand;
            Grid.SetRow(zemin, satir);
            Grid.SetColumnSpan(zemin, n);
            // The background is added before the row's cells so it lies beneath them.
            g.Children.Add(zemin);
            _zeminler.Add(zemin);
            for (int i = 0; i < n; i++)
            {
                var h = _satirlar[r][i];
                // A null cell leaves that column empty, and only the row background shows there.
                if (h is null) continue;
                if (_tik is not null) h.Cursor = Cursors.Hand;
                Grid.SetRow(h, satir);
                Grid.SetColumn(h, i);
                g.Children.Add(h);
            }
        }

        // With no data the empty text takes grid row 1, across all columns.
        if (_satirlar.Count == 0)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var t = new TextBlock { Text = _bos, FontSize = 12.8, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 12, 10, 12) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            Grid.SetRow(t, 1);
            Grid.SetColumnSpan(t, n);
            g.Children.Add(t);
        }

        // toplam satırı
        if (_alt is not null)
        {
            // The footer goes on the next free row, after the data rows or after the empty text
            // row.
            int satir = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var zemin = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
            zemin.SetResourceReference(BorderBrushProperty, "LineBrush");
            zemin.SetResourceReference(BackgroundProperty, "CardAltBrush");
            Grid.SetRow(zemin, satir);
            Grid.SetColumnSpan(zemin, n);
            g.Children.Add(zemin);
            for (int i = 0; i < n; i++)
            {
                var h = _alt[i];
                if (h is null) continue;
                Grid.SetRow(h, satir);
                Grid.SetColumn(h, i);
                g.Children.Add(h);
            }
        }

        // Click and hover handlers are attached only when there is a click action and at least one
        // data row.
        if (_tik is not null && _satirlar.Count > 0)
        {
            g.MouseLeftButtonUp += (_, e) =>
            {
                int r = SatirBul(e.OriginalSource as DependencyObject);
                if (r >= 0) _tik(r);
            };
            g.MouseMove += (_, e) => Vurgula(SatirBul(e.OriginalSource as DependencyObject));
            g.MouseLeave += (_, _) => Vurgula(-1);
        }
        return g;
    }

    /// <summary>Tıklanan öğenin veri satırı (0'dan); başlık, toplam ya da dışarısı −1.</summary>
    private int SatirBul(DependencyObject? o)
    {
        while (o is not null)
        {
            // Climbs from the clicked element until it reaches a direct child of the grid. Visuals
            // use their visual parent, and other objects such as text content elements use their
            // logical parent.
            var ust = o is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o);
            if (ust is not null && ReferenceEquals(ust, _izgara) && o is UIElement ue)
            {
                // The header row gives −1. Rows past the data, such as the footer or the empty
                // text, fail the upper bound.
                int r = Grid.GetRow(ue) - 1;
                return r >= 0 && r < _satirlar.Count ? r : -1;
            }
            o = ust;
        }
        return -1;
    }

    private void Vurgula(int r)
    {
        // Nothing changes while the pointer stays on the same row.
        if (r == _uzerinde) return;
        if (_uzerinde >= 0 && _uzerinde < _zeminler.Count)
        {
            var z = _zeminler[_uzerinde];
            // The previous row gets its stripe back: the alternate brush for odd rows, transparent
            // otherwise.
            if (_uzerinde % 2 == 1) z.SetResourceReference(BackgroundProperty, "CardAltBrush");
            else z.Background = Brushes.Transparent;
        }
        _uzerinde = r;
        // Passing −1 only clears the old highlight.
        if (r >= 0 && r < _zeminler.Count) _zeminler[r].SetResourceReference(BackgroundProperty, "HoverBrush");
    }

    // ---- akış düzeni (dar genişlik)

    private UIElement AkisKur()
    {
        // No spacing between rows, because each data row draws its own bottom line.
        var yigin = new Yigin { Aralik = 0 };
        if (_satirlar.Count == 0)
        {
            var t = new TextBlock { Text = _bos, FontSize = 12.8, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 12, 10, 12) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            yigin.Children.Add(t);
        }
        for (int r = 0; r < _satirlar.Count; r++)
            yigin.Children.Add(AkisSatiri(_satirlar[r], r, false));
        // The footer gets −1 as its row index, and toplam keeps it from getting a click handler or
        // stripe.
        if (_alt is not null) yigin.Children.Add(AkisSatiri(_alt, -1, true));
        return yigin;
    }

    private Border AkisSatiri(List<FrameworkElement?> hucreler, int r, bool toplam)
    {
        var sarici = new WrapPanel();
        for (int i = 0; i < hucreler.Count; i++)
        {
            var h = hucreler[i];
            if (h is null) continue;
            // Each cell becomes a box at least 110 px wide, and the wrap panel moves boxes to a
            // new line when the width runs out.
            var kutu = new StackPanel { MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
            // Untitled columns show no label above the value.
            if (_sutunlar[i].Baslik.Length > 0)
            {
                var b = new TextBlock { Text = _sutunlar[i].Baslik, FontSize = 11, Margin = new Thickness(10, 4, 10, 0) };
                b.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                kutu.Children.Add(b);
            }
            // Set on every build because the same cells are reused between layouts; footer cells
            // get no hand cursor.
            h.Cursor = _tik is not null && !toplam ? Cursors.Hand : null;
            kutu.Children.Add(h);
            sarici.Children.Add(kutu);
        }
        var satir = new Border { Child = sarici, Padding = new Thickness(0, 2, 0, 4), Background = Brushes.Transparent };
        if (toplam)
        {
            satir.BorderThickness = new Thickness(0, 1, 0, 0);
            satir.SetResourceReference(BorderBrushProperty, "LineBrush");
            satir.SetResourceReference(BackgroundProperty, "CardAltBrush");
        }
        else
        {
            // Stripes follow the same odd-row rule as the grid layout.
            if (r % 2 == 1) satir.SetResourceReference(BackgroundProperty, "CardAltBrush");
            satir.BorderThickness = new Thickness(0, 0, 0, 1);
            satir.SetResourceReference(BorderBrushProperty, "LineBrush");
            if (_tik is not null)
            {
                satir.Cursor = Cursors.Hand;
                var tik = _tik;
                // A click anywhere on the row box reports that row's index r.
                satir.MouseLeftButtonUp += (_, _) => tik(r);
            }
        }
        return satir;
    }
}

// ====================================================================== form alanları

/// <summary>Form alanlarının ortak tabanı: üstte etiket (varsa), altta giriş.</summary>
public abstract class Alan : StackPanel
{
    /// <summary>Etiketi (boşsa etiketsiz) ve zorunluluk işaretiyle alan.</summary>
    protected Alan(string? etiket, bool zorunlu)
    {
        // The label is added first, so a subclass that adds its input afterwards gets it below the
        // label.
        if (!string.IsNullOrEmpty(etiket)) Children.Add(Parcalar.EtiketYazisi(etiket, zorunlu));
    }
}

/// <summary>Tarih alanı (DatePicker; Türkçe gösterim), etiketsiz.</summary>
public class TarihAlani : Alan
{
    /// <summary>Tarih alanı.</summary>
    public TarihAlani(DateTime? deger) : base(null, false)
    {
        // The Turkish language setting makes the short date display follow Turkish conventions.
        Secici = new DatePicker
        {
            SelectedDate = deger, SelectedDateFormat = DatePickerFormat.Short,
            Language = XmlLanguage.GetLanguage("tr-TR"), MinHeight = 30, FontSize = 13,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        Secici.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        Children.Add(Secici);
    }

    /// <summary>İçteki DatePicker.</summary>
    public DatePicker Secici { get; }

    /// <summary>Seçili tarih (saat yok); boşsa null.</summary>
    public DateTime? Deger => Secici.SelectedDate?.Date;
}

/// <summary>Seçim alanı (ComboBox); değerler metin, boş öğe null döner.</summary>
public class SecimAlani : Alan
{
    /// <summary>Seçim alanı; <paramref name="bosEtiket"/> verilirse başa boş değerli öğe eklenir.</summary>
    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bosEtiket = null, bool zorunlu = false)
        : base(etiket, zorunlu)
    {
        Kutu = Parcalar.Kutu(new ComboBox { IsEditable = false });
        // The empty item's tag is an empty string, which SeciliDeger reads as null.
        if (bosEtiket is not null) Kutu.Items.Add(new ComboBoxItem { Content = bosEtiket, Tag = "" });
        // A null option value is stored as an empty string, so it reads as null just like the
        // empty item.
        foreach (var o in ogeler) Kutu.Items.Add(new ComboBoxItem { Content = o.Etiket, Tag = o.Deger ?? "" });
        // Selects by value, and leaves nothing selected when no item matches.
        SeciliDeger = secili;
        // With an empty item and no match, the empty item is selected, so the box does not start
        // blank.
        if (Kutu.SelectedIndex < 0 && bosEtiket is not null) Kutu.SelectedIndex = 0;
        Children.Add(Kutu);
    }

    /// <summary>İçteki ComboBox.</summary>
    public ComboBox Kutu { get; }

    /// <summary>Seçili öğenin değeri; seçim yoksa ya da boş öğe seçiliyse null.</summary>
    public string? SeciliDeger
    {
        // An item whose tag is empty, or not a string, reads as null.
        get => Kutu.SelectedItem is ComboBoxItem { Tag: string d } && d.Length > 0 ? d : null;
        set
        {
            var d = value ?? "";
            // Null is matched as the empty string, so setting null selects the empty item if there
            // is one. With duplicate values the first match wins.
            Kutu.SelectedItem = Kutu.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == d);
        }
    }
}

/// <summary>Metin alanı (TextBox); boşken yer tutucu metin gösterir.</summary>
public class MetinAlani : Alan
{
    private readonly TextBlock _yer;

    /// <summary>Metin alanı; <paramref name="yer"/> boşken görünen soluk metindir.</summary>
    public MetinAlani(string? etiket, string? deger, string? yer = null, bool zorunlu = false) : base(etiket, zorunlu)
    {
        Kutu = Parcalar.Kutu(new TextBox { Text = deger ?? "" });
        // The placeholder shares the text box's Grid cell and is not hit-testable, so clicks pass
        // through to the box.
        _yer = new TextBlock
        {
            Text = yer ?? "", FontSize = 13, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(9, 0, 9, 0), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _yer.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var kap = new Grid();
        kap.Children.Add(Kutu);
        kap.Children.Add(_yer);
        Kutu.TextChanged += (_, _) => YerGuncelle();
        // Called once so that a starting value hides the placeholder.
        YerGuncelle();
        Children.Add(kap);
    }

    /// <summary>İçteki TextBox.</summary>
    public TextBox Kutu { get; }

    /// <summary>Yazılan metin (boşsa "").</summary>
    public string? Deger => Kutu.Text;

    /// <summary>
    /// Shown only when the box is empty and there is placeholder text.
    /// </summary>
    private void YerGuncelle() =>
        _yer.Visibility = Kutu.Text.Length == 0 && _yer.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>Sayı alanı: Türkçe sayı girişi ("1.234,5" ya da "1234.5"), Tr.SayiCoz ile çözülür.</summary>
public class SayiAlani : Alan
{
    private readonly int _ondalik;

    /// <summary>Sayı alanı; <paramref name="ondalik"/> gösterilen ondalık basamak sayısıdır.</summary>
    public SayiAlani(string etiket, decimal? deger, int ondalik = 0, bool zorunlu = false) : base(etiket, zorunlu)
    {
        // Decimal places are clamped to 0..10, so −1 becomes 0.
        _ondalik = Math.Clamp(ondalik, 0, 10);
        Kutu = Parcalar.Kutu(new TextBox { TextAlignment = TextAlignment.Right });
        // Typed characters other than digits, comma, dot, minus and space are rejected.
        Kutu.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(c => char.IsDigit(c) || c is ',' or '.' or '-' or ' ');
        // On losing focus, a value that can be parsed is written back through the setter, which
        // reformats it with the configured decimals. Text that cannot be parsed stays as typed.
        Kutu.LostKeyboardFocus += (_, _) => { if (Deger is { } d) Deger = d; Isaretle(); };
        Kutu.TextChanged += (_, _) => Isaretle();
        Deger = deger;
        Children.Add(Kutu);
    }

    /// <summary>İçteki TextBox.</summary>
    public TextBox Kutu { get; }

    /// <summary>Girilen sayı; boş ya da geçersizse null.</summary>
    public decimal? Deger
    {
        get => Tr.SayiCoz(Kutu.Text);
        // Rounded half away from zero before formatting: with two decimals 2.345 becomes 2.35, and
        // the text uses the AlanBicimi.TrGiris culture. Null clears the box.
        set => Kutu.Text = value is { } d ? Math.Round(d, _ondalik, MidpointRounding.AwayFromZero).ToString("F" + _ondalik.ToString(CultureInfo.InvariantCulture), AlanBicimi.TrGiris) : "";
    }

    /// <summary>Geçersiz girişte kutu kenarını kırmızı yapar.</summary>
    private void Isaretle()
    {
        // Text that is only whitespace counts as empty, not invalid.
        bool gecersiz = Kutu.Text.Trim().Length > 0 && Tr.SayiCoz(Kutu.Text) is null;
        Kutu.SetResourceReference(Control.BorderBrushProperty, gecersiz ? "DangerBrush" : "LineBrush");
    }
}

/// <summary>Para alanı: iki ondalıklı sayı alanı.</summary>
public class ParaAlani : SayiAlani
{
    /// <summary>Para alanı.</summary>
    public ParaAlani(string etiket, decimal? deger, bool zorunlu = false) : base(etiket, deger, 2, zorunlu) { }
}
