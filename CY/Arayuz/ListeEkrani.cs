/*
 * Shows the records of one schema table in a read-only DataGrid, with a search box, a record count
 * and, given write permission, a "Yeni" button. The constructor builds the header, toolbar and
 * columns. Yukle then reads rows using the behaviour's list condition merged with the given
 * filter, and turns each record into a ListeSatiri holding display texts, badge brushes, a row
 * background and a search string. Suz applies the search text over the loaded rows without reading
 * again, and SayiYaz reports visible against loaded counts. While loaded, the screen listens to
 * KayitIslemleri.Degisti and reloads when its own table is announced.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Bir tablonun genel listesi: şemanın liste sütunları (türüne göre biçimli; seçimler renkli rozet), tablonun
/// liste koşulu ile verilen süzgeç, satır rengi, arama kutusu, yazma izni varsa "Yeni"; çift tık kaydı açar.
/// Tablo için <see cref="KayitIslemleri.Duyur"/> edilince yeniden yüklenir.
/// </summary>
internal sealed class ListeEkrani : DockPanel
{
    private readonly Uygulama _app;
    private readonly string _tablo;
    private readonly TabloTanimi _tanim;
    /// <summary>
    /// Field name to text value, converted by field type and applied on top of the list condition.
    /// </summary>
    private readonly Dictionary<string, string?> _filtre;
    /// <summary>
    /// Field names of the shown columns. Position i feeds the Metinler[i], Zeminler[i] and
    /// Yazilar[i] bindings.
    /// </summary>
    private readonly List<string> _sutunlar;
    private readonly DataGrid _izgara = new() { IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow, CanUserSortColumns = false };
    private readonly TextBox _arama = Parcalar.Kutu(new TextBox { Width = 240 });
    private readonly TextBlock _sayi = Ui.Yazi("", ikinci: true, boyut: 12.5);
    /// <summary>
    /// Search text in the same form as ListeSatiri.Arama; empty means no search filter.
    /// </summary>
    private string _aranan = "";

    /// <summary>Liste ekranı; <paramref name="filtre"/> alan → değer süzgecidir (boş olabilir).</summary>
    internal ListeEkrani(Uygulama app, string tablo, Dictionary<string, string?> filtre)
    {
        _app = app;
        _tablo = tablo;
        _tanim = app.Sema.Tablo(tablo);
        _filtre = filtre;
        // Uses the schema's list columns when any are defined, otherwise the first six non-virtual
        // fields in the field dictionary's enumeration order.
        _sutunlar = _tanim.Liste.Count > 0 ? _tanim.Liste : _tanim.Alanlar.Keys.Where(a => !_tanim.Alanlar[a].Sanal).Take(6).ToList();
        LastChildFill = true;
        Margin = new Thickness(24, 20, 24, 20);

        var aksiyonlar = new List<UIElement>();
        if (app.Kimlik.Izin(tablo, "yaz"))
            aksiyonlar.Add(Ui.Buton("Yeni", "ana", "ekle", () => Gezgin.YeniKayit(_tablo)));
        var baslik = Parcalar.EkranBasligi(Gezgin.Etiket(app, "t:" + tablo), FiltreMetni(), aksiyonlar);
        SetDock(baslik, Dock.Top);
        Children.Add(baslik);

        var arac = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 10) };
        var aramaKap = new Grid();
        var yer = Ui.Yazi("Ara…", ikinci: true);
        yer.IsHitTestVisible = false;
        yer.Margin = new Thickness(9, 0, 0, 0);
        yer.VerticalAlignment = VerticalAlignment.Center;
        aramaKap.Children.Add(_arama);
        aramaKap.Children.Add(yer);
        _arama.TextChanged += (_, _) =>
        {
            yer.Visibility = _arama.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The trimmed text goes through Tr.TrKucuk, the same call that builds each row's
            // Arama, so both sides of the comparison are alike.
            _aranan = Tr.TrKucuk(_arama.Text.Trim());
            Suz();
        };
        SetDock(aramaKap, Dock.Left);
        arac.Children.Add(aramaKap);
        _sayi.VerticalAlignment = VerticalAlignment.Center;
        _sayi.Margin = new Thickness(12, 0, 0, 0);
        SetDock(_sayi, Dock.Left);
        arac.Children.Add(_sayi);
        SetDock(arac, Dock.Top);
        Children.Add(arac);

        Parcalar.IzgaraStili(_izgara);
        var satirStili = new Style(typeof(DataGridRow));
        // Row background comes from ListeSatiri.Zemin, which Satir computes for each record.
        satirStili.Setters.Add(new Setter(BackgroundProperty, new Binding(nameof(ListeSatiri.Zemin))));
        satirStili.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
        _izgara.RowStyle = satirStili;
        Sutunlar();
        _izgara.MouseDoubleClick += (_, e) =>
        {
            // The double-click is traced to its containing row, so clicks on headers or empty
            // space open nothing.
            if (ItemsControl.ContainerFromElement(_izgara, e.OriginalSource as DependencyObject) is DataGridRow { Item: ListeSatiri s }) Ac(s);
        };
        _izgara.PreviewKeyDown += (_, e) =>
        {
            // Enter opens the selected row and is marked handled, so the grid does not process the
            // key further.
            if (e.Key == Key.Enter && _izgara.SelectedItem is ListeSatiri s) { e.Handled = true; Ac(s); }
        };
        Children.Add(_izgara);

        // Announcements for other tables are ignored, and the id is not used.
        Action<string, long> degisti = (t, _) => { if (t == _tablo) Yukle(); };
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the static event from holding
        // screens that are no longer shown. Removal needs this same delegate instance.
        Loaded += (_, _) => KayitIslemleri.Degisti += degisti;
        Unloaded += (_, _) => KayitIslemleri.Degisti -= degisti;
        Yukle();
    }

    /// <summary>Süzgecin "Etiket: değer" metni (alt başlık); süzgeç yoksa null.</summary>
    private string? FiltreMetni()
    {
        if (_filtre.Count == 0) return null;
        // Example: a filter on a field with an empty formatted value reads as "Label = boş".
        return "Süzgeç: " + string.Join(", ", _filtre.Select(p =>
            AlanBicimi.Etiket(_tanim, p.Key) + " = " + (AlanBicimi.Goster(_app, _tablo, p.Key, Deger(p.Key, p.Value)) is { Length: > 0 } m ? m : "boş")));
    }

    /// <summary>Süzgeç metnini alanın türüne göre değere çevirir (sayısal alanlarda sayı).</summary>
    private object? Deger(string alan, string? metin)
    {
        if (metin is null) return null;
        // Only the part of the key before the first space is looked up as a field. For an unknown
        // field the text is kept as it is.
        var a = _tanim.Alanlar.GetValueOrDefault(alan.Split(' ')[0]);
        // Numeric field types are converted with Cevir.Tam or Cevir.Ondalik, so the condition gets
        // a number rather than text.
        return a?.Tur switch
        {
            "tam" or "baglanti" or "kullanici" or "bayrak" => Cevir.Tam(metin),
            "ondalik" or "para" => Cevir.Ondalik(metin),
            _ => metin,
        };
    }

    /// <summary>Izgara sütunları: seçimler rozet, sayılar sağa yaslı.</summary>
    private void Sutunlar()
    {
        for (int i = 0; i < _sutunlar.Count; i++)
        {
            var alan = _sutunlar[i];
            var a = _tanim.Alanlar.GetValueOrDefault(alan);
            var baslik = AlanBicimi.Etiket(_tanim, alan);
            // Cells bind by column position into the row's arrays, so column order must match
            // _sutunlar.
            var yol = "Metinler[" + i.ToString(CultureInfo.InvariantCulture) + "]";
            // Choice fields become rounded badges. Rows with no badge brush leave Zeminler[i] and
            // Yazilar[i] null.
            if (a?.Tur is "secim")
            {
                var kutu = new FrameworkElementFactory(typeof(Border));
                kutu.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
                kutu.SetValue(Border.PaddingProperty, new Thickness(8, 1, 8, 2));
                kutu.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
                kutu.SetBinding(Border.BackgroundProperty, new Binding("Zeminler[" + i.ToString(CultureInfo.InvariantCulture) + "]"));
                var yazi = new FrameworkElementFactory(typeof(TextBlock));
                yazi.SetValue(TextBlock.FontSizeProperty, 12.0);
                yazi.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
                yazi.SetBinding(TextBlock.TextProperty, new Binding(yol));
                yazi.SetBinding(TextBlock.ForegroundProperty, new Binding("Yazilar[" + i.ToString(CultureInfo.InvariantCulture) + "]"));
                kutu.AppendChild(yazi);
                _izgara.Columns.Add(new DataGridTemplateColumn
                {
                    Header = baslik,
                    CellTemplate = new DataTemplate { VisualTree = kutu },
                    Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                    MinWidth = 90,
                });
                continue;
            }
            var stil = new Style(typeof(TextBlock));
            stil.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            if (AlanBicimi.Sayisal(a)) stil.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Right));
            if (a?.Tur == "bayrak") stil.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center));
            _izgara.Columns.Add(new DataGridTextColumn
            {
                Header = baslik,
                HeaderStyle = AlanBicimi.Sayisal(a) ? Parcalar.SagBaslik(_izgara) : _izgara.ColumnHeaderStyle,
                Binding = new Binding(yol) { Mode = BindingMode.OneWay },
                ElementStyle = stil,
                Width = AlanBicimi.Sayisal(a) || a?.Tur is "tarih" or "bayrak"
                    ? new DataGridLength(1, DataGridLengthUnitType.Auto)
                    : new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 70,
            });
        }
    }

    /// <summary>Satırları yeniden okur: liste koşulu + süzgeç.</summary>
    private void Yukle()
    {
        var kosul = new Kosul();
        try
        {
            // List condition entries go in first, so a filter on the same field overrides them.
            if (_app.Davranis.ListeKosullari.TryGetValue(_tablo, out var lk) && lk(_app) is { } k)
                foreach (var (anahtar, deger) in k) kosul[anahtar] = deger;
            foreach (var (alan, deger) in _filtre) kosul[alan] = Deger(alan, deger);
            // One dictionary is shared by all rows of a single load and handed to
            // AlanBicimi.Goster.
            var onbellek = new Dictionary<(string, long), string>();
            _app.Davranis.SatirRenkleri.TryGetValue(_tablo, out var renk);
            var satirlar = _app.Listele(_tablo, kosul).Select(r => Satir(r, renk, onbellek)).ToList();
            _izgara.ItemsSource = satirlar;
            // A new ItemsSource is set, so the current search text is applied again.
            Suz();
        }
        catch (Hata e)
        {
            // On failure the grid is emptied, the error is shown and the count drops to zero.
            _izgara.ItemsSource = null;
            _app.Bildir("hata", e.Message);
            SayiYaz();
        }
    }

    private ListeSatiri Satir(Kayit k, Func<Kayit, Uygulama, string?>? renk, Dictionary<(string, long), string> onbellek)
    {
        var n = _sutunlar.Count;
        // The row background is the behaviour's colour for the record passed through
        // Tema.AcikRenk. It is transparent when there is no colour function or the function
        // returns null.
        var s = new ListeSatiri(k, new string[n], new Brush?[n], new Brush?[n], renk?.Invoke(k, _app) is { } r ? Tema.AcikRenk(r) : Brushes.Transparent);
        for (int i = 0; i < n; i++)
        {
            var alan = _sutunlar[i];
            s.Metinler[i] = AlanBicimi.Goster(_app, _tablo, alan, k[alan], onbellek);
            // Badge brushes are set only for choice fields with non-empty text; otherwise the
            // slots stay null.
            if (_tanim.Alanlar.GetValueOrDefault(alan) is not { Tur: "secim" } a || s.Metinler[i].Length == 0) continue;
            // The colour comes from the option matching the stored value. An unknown value gives a
            // null colour, which is passed to Tema as it is.
            var rozet = a.Secenekler.GetValueOrDefault(k.Metin(alan))?.Renk;
            (s.Zeminler[i], s.Yazilar[i]) = (Tema.AcikRenk(rozet), Tema.KoyuRenk(rozet));
        }
        // All column texts are joined with spaces, so a search can match any shown column, and
        // also text that spans two neighbouring columns.
        s.Arama = Tr.TrKucuk(string.Join(" ", s.Metinler));
        return s;
    }

    /// <summary>Arama metnini yüklü satırlara uygular.</summary>
    private void Suz()
    {
        // Only the view is filtered, by ordinal containment; a null filter shows every loaded row.
        _izgara.Items.Filter = _aranan.Length == 0 ? null : o => o is ListeSatiri s && s.Arama.Contains(_aranan, StringComparison.Ordinal);
        SayiYaz();
    }

    private void SayiYaz()
    {
        var toplam = (_izgara.ItemsSource as System.Collections.ICollection)?.Count ?? 0;
        var gorunen = _izgara.Items.Count;
        // Total is the loaded count and visible is the filtered count: 40 loaded with 12 matching
        // reads "12 / 40 kayıt".
        _sayi.Text = gorunen == toplam ? toplam + " kayıt" : gorunen + " / " + toplam + " kayıt";
    }

    private void Ac(ListeSatiri s)
    {
        Gezgin.Ac(_tablo, s.Kayit.Id);
    }
}

/// <summary>Liste satırı: kayıt, sütun metinleri, rozet renkleri ve satır zemini.</summary>
internal sealed class ListeSatiri(Kayit kayit, string[] metinler, Brush?[] zeminler, Brush?[] yazilar, Brush zemin)
{
    public Kayit Kayit { get; } = kayit;
    /// <summary>
    /// The column bindings use the property names Metinler, Zeminler, Yazilar and Zemin as paths,
    /// so renaming these properties breaks the bindings.
    /// </summary>
    public string[] Metinler { get; } = metinler;
    public Brush?[] Zeminler { get; } = zeminler;
    public Brush?[] Yazilar { get; } = yazilar;
    public Brush Zemin { get; } = zemin;
    /// <summary>Aramada kullanılan küçük harfli metin.</summary>
    public string Arama { get; set; } = "";
}
