/*
 * Shows a modal edit window for one record of a schema table, and returns the saved record's id.
 * Goster loads or creates the record, builds the form, keeps it on the static Acik stack while
 * ShowDialog runs, and returns _sonuc. The constructor lays out a header, the field card, an
 * optional line-item grid, detail panels and the bottom button bar. Each editable input registers
 * a reader in _girisler, and Kaydet later reads them all, converts them with AlanBicimi.Coz,
 * gathers changed line items, and saves with the removed lines in one database transaction. Oge
 * supplies combo-box items and KalemSatiri holds one grid row.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Genel kayıt formu (kalıcı pencere): şema türüne göre alanlar, kalem ızgarası, detay panelleri, işlemler,
/// yazdırma, Kaydet ve Sil. Hesaplanan (sanal, formül, otomatik numara) alanlar salt okunurdur; tabloya
/// yazma izni yoksa formun tamamı salt okunurdur.
/// </summary>
internal sealed class KayitFormu : Window
{
    /// <summary>
    /// Open forms in the order they were opened, so the last one is the topmost. A form is removed
    /// both by its Closed handler and in Goster's finally block, and a second List.Remove simply
    /// returns false.
    /// </summary>
    private static readonly List<KayitFormu> Acik = new();

    /// <summary>En son açılmış (en üstteki) form; yoksa null.</summary>
    internal static KayitFormu? EnUstteki => Acik.Count > 0 ? Acik[^1] : null;

    /// <summary>Açık formların hepsini (üstten başlayarak) kapatır; sayfa/liste açılmadan önce çağrılır.</summary>
    internal static void HepsiniKapat()
    {
        // Closing a form fires its Closed handler, which removes it from Acik, so the loop runs
        // over a copy. Reversing the copy closes the topmost form first.
        foreach (var f in Enumerable.Reverse(Acik.ToList())) f.Close();
    }

    /// <summary>Formun bildirim yığını.</summary>
    internal Panel BildirimAlani { get; } = Bildirimler.Alan();

    private readonly Uygulama _app;
    private readonly string _tablo;
    private readonly TabloTanimi _t;
    /// <summary>
    /// Null means a new record; Goster turns an id of 0 into null before passing it here.
    /// </summary>
    private readonly long? _id;
    private readonly Kayit _kayit;
    /// <summary>
    /// Write permission on the table. When false, every field is read-only and the Sil and Kaydet
    /// buttons are not created.
    /// </summary>
    private readonly bool _yaz;
    /// <summary>
    /// One reader per editable field. Read-only fields never get an entry, so Kaydet never sends
    /// their values.
    /// </summary>
    private readonly List<(string Alan, AlanTanimi Tanim, Func<object?> Oku)> _girisler = new();
    /// <summary>
    /// Option lists cached by key: "t:" plus the linked table, "kullanici", or "table.field", so
    /// several fields that link to the same table query it only once.
    /// </summary>
    private readonly Dictionary<string, List<Oge>> _secenekler = new();
    private ObservableCollection<KalemSatiri>? _kalemler;
    private DataGrid? _kalemIzgara;
    /// <summary>
    /// Ids of saved line items the user removed. They are deleted together with the save. Rows with
    /// id 0 are never added.
    /// </summary>
    private readonly List<long> _silinenKalemler = new();
    /// <summary>
    /// Set by a committed cell edit, an added row or a removed row. While false, KalemleriTopla
    /// returns null and the saved line items are left as they are.
    /// </summary>
    private bool _kalemDegisti;
    /// <summary>
    /// Stays null unless Kaydet succeeds. Sil also resets it to null, so the caller only gets an id
    /// back after a save.
    /// </summary>
    private long? _sonuc;

    /// <summary>Formu kalıcı açar: <paramref name="id"/> null ya da 0 ise yeni kayıt. Kaydedilirse kaydın id'si döner.</summary>
    internal static long? Goster(Uygulama app, string tablo, long? id)
    {
        Kayit? kayit;
        try
        {
            var t = app.Sema.Tablo(tablo);
            // An id of 0 is treated like null and opens a new, empty record.
            kayit = id is long i && i != 0 ? app.Bul(tablo, i) : app.Yeni(tablo);
            if (kayit is null) { app.Bildir("hata", t.Tekil + " bulunamadı (#" + id + ")."); return null; }
        }
        catch (Hata e)
        {
            app.Bildir("hata", e.Message);
            return null;
        }
        // The id is normalized here so that a 0 cannot reach the form as an existing record.
        var f = new KayitFormu(app, tablo, id is 0 ? null : id, kayit);
        Acik.Add(f);
        f.Closed += (_, _) => Acik.Remove(f);
        try
        {
            f.ShowDialog();
        }
        finally
        {
            // Removes the form even when ShowDialog throws. In the normal case the Closed handler
            // has already removed it.
            Acik.Remove(f);
        }
        return f._sonuc;
    }

    private KayitFormu(Uygulama app, string tablo, long? id, Kayit kayit)
    {
        _app = app;
        _tablo = tablo;
        _t = app.Sema.Tablo(tablo);
        _id = id;
        _kayit = kayit;
        _yaz = app.Kimlik.Izin(tablo, "yaz");

        var baslik = id is null ? "Yeni " + Tr.TrKucuk(_t.Tekil) : _t.Tekil + " — " + app.GorunumAdi(tablo, id.Value);
        Title = baslik;
        var alan = SystemParameters.WorkArea;
        // The size is capped by the work area. For example, a 1366×728 work area gives a width of
        // min(940, 1256.72) = 940 and a height of min(800, 669.76) = 669.76.
        Width = Math.Min(940, alan.Width * 0.92);
        Height = Math.Min(800, alan.Height * 0.92);
        MinWidth = 560;
        MinHeight = 420;
        ShowInTaskbar = false;
        // The owner is the topmost other visible form, or else the main window. Owner is set only
        // if that window is visible; otherwise the form is centered on the screen.
        var sahip = (Window?)Acik.LastOrDefault(f => f != this && f.IsVisible) ?? AnaPencere.Etkin;
        if (sahip is { IsVisible: true }) { Owner = sahip; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Resource references, not fixed brushes, so a later theme change also restyles an open
        // form.
        SetResourceReference(BackgroundProperty, "BgBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");

        var dp = new DockPanel { LastChildFill = true };
        var ust = Parcalar.EkranBasligi(baslik, _yaz ? null : "Bu kaydı yalnız görüntüleyebilirsiniz.");
        ust.Margin = new Thickness(24, 18, 24, 6);
        DockPanel.SetDock(ust, Dock.Top);
        dp.Children.Add(ust);
        var alt = AltCubuk();
        DockPanel.SetDock(alt, Dock.Bottom);
        dp.Children.Add(alt);

        var govde = new StackPanel { Margin = new Thickness(24, 8, 24, 24) };
        govde.Children.Add(Ui.Kart(Alanlar()));
        // The line-item grid needs both the item table and the link column, because the link
        // column is excluded from the grid and filters deletions.
        if (_t.Kalem is not null && _t.Bag is not null)
        {
            var k = Kalemler();
            if (k is FrameworkElement fe) fe.Margin = new Thickness(0, 16, 0, 0);
            govde.Children.Add(k);
        }
        // Detail panels receive the loaded record, so they are shown only for a saved record.
        if (_id is not null) DetayEkleri(govde);
        var orta = new Grid();
        orta.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = govde, Focusable = false });
        // The notification stack shares the grid cell with the scroll viewer, and the raised Z
        // index keeps it drawn on top of the content.
        Panel.SetZIndex(BildirimAlani, 10);
        orta.Children.Add(BildirimAlani);
        dp.Children.Add(orta);
        Content = dp;
    }

    // ------------------------------------------------------------------ alanlar

    /// <summary>Alanlar iki sütunlu ızgarada; uzun metin ve çoklu seçim tam genişlikte.</summary>
    private UIElement Alanlar()
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Starting at row -1 and column 2 makes the first field open a new row. For example,
        // fields A, B, a long text C, and D are placed as A row 0 col 0, B row 0 col 2, C row 1
        // spanning all 3 columns, and D row 2 col 0. Setting sutun to 2 after a wide field forces
        // the next field onto a new row.
        int satir = -1, sutun = 2;
        foreach (var (alan, a) in _t.Alanlar)
        {
            // A computed field has no value yet on a new record, so it is not shown at all.
            if (a.SaltOkunur && _id is null) continue;
            var oge = Giris(alan, a);
            bool genis = a.Tur is "uzun_metin" or "coklu";
            if (genis || sutun == 2) { satir++; sutun = 0; g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
            else sutun = 2;
            Grid.SetRow(oge, satir);
            Grid.SetColumn(oge, sutun);
            if (genis) { Grid.SetColumnSpan(oge, 3); sutun = 2; }
            g.Children.Add(oge);
        }
        return g;
    }

    /// <summary>Alanın giriş öğesi (etiketiyle); okuyucusu <see cref="_girisler"/>'e eklenir.</summary>
    private FrameworkElement Giris(string alan, AlanTanimi a)
    {
        var etiket = AlanBicimi.Etiket(_t, alan);
        var deger = _kayit[alan];
        // The required marker appears only on inputs the user can actually edit.
        bool zorunlu = a.Zorunlu && !a.SaltOkunur && _yaz;

        // A read-only display shows the formatted value and registers no reader, so the field is
        // left out of the save.
        if (a.SaltOkunur || !_yaz)
        {
            var salt = Parcalar.Kutu(new TextBox { Text = AlanBicimi.Goster(_app, _tablo, alan, deger), IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
            salt.SetResourceReference(BackgroundProperty, "CardAltBrush");
            if (AlanBicimi.Sayisal(a)) salt.TextAlignment = TextAlignment.Right;
            return Parcalar.Etiketli(etiket, false, salt);
        }

        switch (a.Tur)
        {
            case "uzun_metin":
            {
                var tb = Parcalar.Kutu(new TextBox { Text = AlanBicimi.Duzenleme(a, deger), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap });
                tb.MinHeight = 70;
                tb.VerticalContentAlignment = VerticalAlignment.Top;
                // Readers return the raw input, such as text. Parsing and validation happen later
                // in Kaydet through AlanBicimi.Coz.
                _girisler.Add((alan, a, () => tb.Text));
                return Parcalar.Etiketli(etiket, zorunlu, tb);
            }
            case "tarih":
            {
                var ta = new TarihAlani(Cevir.Tarih(deger)?.Date);
                _girisler.Add((alan, a, () => ta.Deger));
                return Parcalar.Etiketli(etiket, zorunlu, ta);
            }
            case "bayrak":
            {
                // The box is checked when the stored value is not empty according to Cevir.Bos.
                var cb = new CheckBox { Content = "Evet", IsChecked = !Cevir.Bos(deger), Margin = new Thickness(0, 6, 0, 6), VerticalContentAlignment = VerticalAlignment.Center };
                _girisler.Add((alan, a, () => cb.IsChecked == true));
                return Parcalar.Etiketli(etiket, false, cb);
            }
            case "secim":
            case "baglanti":
            case "kullanici":
            {
                var ogeler = Secenekler(_tablo, alan, a);
                var secili = SecimDegeri(a, deger);
                var liste = new List<Oge>();
                // The empty "—" option is left out only when the field is required and already has
                // a value, so a required value cannot be cleared back to empty.
                if (!a.Zorunlu || secili is null) liste.Add(new Oge(null, "—"));
                liste.AddRange(ogeler);
                // A stored value that is missing from the option list is appended so that it stays
                // selected. Its label is the formatted value, or the raw value if formatting gives
                // empty text.
                if (secili is not null && !ogeler.Any(o => o.Deger == secili))
                    liste.Add(new Oge(secili, AlanBicimi.Goster(_app, _tablo, alan, deger) is { Length: > 0 } m ? m : secili));
                var cb = Parcalar.Kutu(new ComboBox { ItemsSource = liste, DisplayMemberPath = nameof(Oge.Etiket), IsEditable = false });
                TextSearch.SetTextPath(cb, nameof(Oge.Etiket));
                // When nothing is stored, secili is null and this matches the "—" item, whose
                // Deger is also null.
                cb.SelectedItem = liste.FirstOrDefault(o => o.Deger == secili);
                _girisler.Add((alan, a, () => (cb.SelectedItem as Oge)?.Deger));
                return Parcalar.Etiketli(etiket, zorunlu, cb);
            }
            case "coklu":
            {
                // Stored as comma-separated keys. Blanks are trimmed and empty entries dropped, so
                // "a, ,b" gives {a, b}.
                var secili = Cevir.Metin(deger).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
                var w = new WrapPanel();
                var kutular = new List<CheckBox>();
                foreach (var (d, s) in a.Secenekler)
                {
                    var cb = new CheckBox { Content = s.Etiket.Length > 0 ? s.Etiket : d, Tag = d, IsChecked = secili.Contains(d), Margin = new Thickness(0, 4, 16, 4) };
                    kutular.Add(cb);
                    w.Children.Add(cb);
                }
                // Writes back the checked keys, joined in the schema's option order rather than
                // the stored order.
                _girisler.Add((alan, a, () => string.Join(",", kutular.Where(k => k.IsChecked == true).Select(k => (string)k.Tag))));
                return Parcalar.Etiketli(etiket, zorunlu, w);
            }
            default:
            {
                var tb = Parcalar.Kutu(new TextBox { Text = AlanBicimi.Duzenleme(a, deger) });
                if (AlanBicimi.Sayisal(a)) tb.TextAlignment = TextAlignment.Right;
                tb.ToolTip = a.Tur switch
                {
                    "tarihsaat" => "Örn. 2026-05-27 08:30",
                    "saat" => "Örn. 08:30",
                    "tam" or "ondalik" or "para" => "Örn. 1234,50",
                    _ => null,
                };
                _girisler.Add((alan, a, () => tb.Text));
                return Parcalar.Etiketli(etiket, zorunlu, tb);
            }
        }
    }

    /// <summary>Seçim, bağlantı ve kullanıcı alanının saklanan değerinin metni (boşsa null).</summary>
    private static string? SecimDegeri(AlanTanimi a, object? deger) => a.Tur switch
    {
        "baglanti" or "kullanici" => Cevir.Tam(deger) is var id && id != 0 ? id.ToString(CultureInfo.InvariantCulture) : null,
        _ => Cevir.Metin(deger) is { Length: > 0 } m ? m : null,
    };

    /// <summary>Seçenekler: seçim alanında şemanın değerleri, bağlantıda bağlı tablonun kayıtları, kullanıcıda kullanıcılar.</summary>
    private List<Oge> Secenekler(string tablo, string alan, AlanTanimi a)
    {
        // The grid passes the item table name here, so its selection fields get keys separate from
        // the header's fields of the same name.
        var anahtar = a.Tur switch { "baglanti" => "t:" + a.Tablo, "kullanici" => "kullanici", _ => tablo + "." + alan };
        if (_secenekler.TryGetValue(anahtar, out var l)) return l;
        l = a.Tur switch
        {
            "baglanti" when a.Tablo is { } bt => _app.Listele(bt, new Kosul())
                .Select(k => new Oge(k.Id.ToString(CultureInfo.InvariantCulture), _app.GorunumAdi(bt, k.Id))).ToList(),
            "kullanici" => _app.Kullanicilar()
                .Select(k => new Oge(k.Id.ToString(CultureInfo.InvariantCulture), k.Metin("ad_soyad"))).ToList(),
            _ => a.Secenekler.Select(p => new Oge(p.Key, p.Value.Etiket.Length > 0 ? p.Value.Etiket : p.Key)).ToList(),
        };
        return _secenekler[anahtar] = l;
    }

    // ------------------------------------------------------------------ kalemler

    /// <summary>Kalem ızgarası: bağ sütunu dışındaki alanlar; satır ekleme ve silme.</summary>
    private UIElement Kalemler()
    {
        var kt = _t.Kalem!;
        var kTanim = _app.Sema.Tablo(kt);
        // The link column is filled from the parent record, so it is neither shown nor edited.
        var alanlar = kTanim.Alanlar.Where(p => p.Key != _t.Bag).ToList();
        _kalemler = new ObservableCollection<KalemSatiri>();
        // A new record has no saved lines, so the grid starts empty.
        if (_id is long id)
            foreach (var k in _app.Kalemler(_tablo, id)) _kalemler.Add(KalemSatiri(alanlar, k));

        var g = new DataGrid
        {
            ItemsSource = _kalemler, CanUserAddRows = false, CanUserDeleteRows = false, CanUserSortColumns = false,
            SelectionUnit = DataGridSelectionUnit.Cell, SelectionMode = DataGridSelectionMode.Single,
            IsReadOnly = !_yaz, MaxHeight = 460, MinHeight = 80,
        };
        Parcalar.IzgaraStili(g);
        foreach (var (alan, a) in alanlar)
        {
            var baslik = AlanBicimi.Etiket(kTanim, alan);
            // Binds to the KalemSatiri indexer using the field name.
            var yol = new Binding("[" + alan + "]") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            DataGridColumn sutun;
            if (a.Tur is "secim" or "baglanti" or "kullanici")
            {
                // Every combo column offers "—" (null), so a line's selection can always be
                // cleared.
                var ogeler = new List<Oge> { new(null, "—") };
                ogeler.AddRange(Secenekler(kt, alan, a));
                sutun = new DataGridComboBoxColumn
                {
                    ItemsSource = ogeler, SelectedValuePath = nameof(Oge.Deger), DisplayMemberPath = nameof(Oge.Etiket),
                    SelectedValueBinding = new Binding("[" + alan + "]") { Mode = BindingMode.TwoWay },
                };
            }
            else
            {
                var duzenleme = new Style(typeof(TextBox));
                if (AlanBicimi.Sayisal(a)) duzenleme.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Right));
                // ElementStyle aligns the TextBlock used for display, and EditingElementStyle
                // aligns the TextBox used while editing.
                sutun = new DataGridTextColumn { Binding = yol, ElementStyle = Hiza(AlanBicimi.Sayisal(a)), EditingElementStyle = duzenleme };
            }
            sutun.Header = baslik;
            if (AlanBicimi.Sayisal(a)) sutun.HeaderStyle = Parcalar.SagBaslik(g);
            sutun.MinWidth = a.Tur == "baglanti" ? 200 : 60;
            sutun.Width = a.Tur is "metin" or "uzun_metin" or "baglanti"
                ? new DataGridLength(1, DataGridLengthUnitType.Star)
                : new DataGridLength(1, DataGridLengthUnitType.Auto);
            g.Columns.Add(sutun);
        }
        // A cancelled edit does not mark the line items as changed.
        g.CellEditEnding += (_, e) => { if (e.EditAction == DataGridEditAction.Commit) _kalemDegisti = true; };
        _kalemIzgara = g;

        UIElement? eylem = null;
        if (_yaz)
            eylem = Ui.Yatay(8,
                Ui.Buton("Satır ekle", "ikincil", "ekle", () =>
                {
                    var yeni = KalemSatiri(alanlar, _app.Yeni(kt));
                    _kalemler.Add(yeni);
                    _kalemDegisti = true;
                    g.ScrollIntoView(yeni);
                }),
                Ui.Buton("Satırı sil", "hayalet", "sil", () =>
                {
                    // Cancels a pending edit first so that it is not committed to a row that is
                    // about to be removed.
                    g.CancelEdit();
                    var secili = g.SelectedCells.Count > 0 ? g.SelectedCells[0].Item : g.CurrentCell.Item;
                    if (secili is not KalemSatiri s) return;
                    // Only saved rows need a DELETE. A new row is simply dropped from the
                    // collection.
                    if (s.Id != 0) _silinenKalemler.Add(s.Id);
                    _kalemler.Remove(s);
                    _kalemDegisti = true;
                }));
        return Ui.Kart(g, kTanim.Etiket.Length > 0 ? kTanim.Etiket : "Kalemler", eylem);
    }

    /// <summary>
    /// Display style for a column's cells: right-aligned when the field is numeric, otherwise the
    /// default.
    /// </summary>
    private static Style Hiza(bool sag)
    {
        var s = new Style(typeof(TextBlock));
        if (sag) s.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right));
        return s;
    }

    /// <summary>Kalem kaydını ızgara satırına çevirir: alanlar düzenleme metni ya da seçim değeri.</summary>
    private KalemSatiri KalemSatiri(List<KeyValuePair<string, AlanTanimi>> alanlar, Kayit k)
    {
        var s = new KalemSatiri { Id = k.Id };
        foreach (var (alan, a) in alanlar)
            s[alan] = a.Tur is "secim" or "baglanti" or "kullanici" ? SecimDegeri(a, k[alan]) : AlanBicimi.Duzenleme(a, k[alan]);
        return s;
    }

    /// <summary>Gönderilecek kalemler: kayıtlı satırlar id'leriyle, boş yeni satırlar atlanır. Kalemlere dokunulmadıysa null.</summary>
    private List<Kayit>? KalemleriTopla()
    {
        // Null tells Uygulama.Kaydet to leave the line items untouched. This is different from an
        // empty list.
        if (_kalemler is null || !_kalemDegisti) return null;
        var kTanim = _app.Sema.Tablo(_t.Kalem!);
        var alanlar = kTanim.Alanlar.Where(p => p.Key != _t.Bag).ToList();
        var sonuc = new List<Kayit>();
        int no = 0;
        foreach (var s in _kalemler)
        {
            // Counts every row, including blank rows skipped later, so the number matches the
            // row's position in the grid.
            no++;
            var k = new Kayit();
            bool dolu = false;
            foreach (var (alan, a) in alanlar)
            {
                // The row number is added to the label, for example "Miktar (3. satır)", so a
                // conversion error points to the exact row.
                var v = AlanBicimi.Coz(a, AlanBicimi.Etiket(kTanim, alan) + " (" + no + ". satır)", s[alan]);
                k[alan] = v;
                if (!Cevir.Bos(v)) dolu = true;
            }
            // A saved row is always sent with its id, even when it is blank. A blank new row is
            // skipped.
            if (s.Id != 0) k["id"] = s.Id;
            else if (!dolu) continue;
            sonuc.Add(k);
        }
        return sonuc;
    }

    // ------------------------------------------------------------------ detay, işlemler, düğmeler

    /// <summary>Davranis.DetayEkleri panelleri (null sonuç panel değildir).</summary>
    private void DetayEkleri(Panel govde)
    {
        if (!_app.Davranis.DetayEkleri.TryGetValue(_tablo, out var ekler)) return;
        foreach (var ciz in ekler)
        {
            UIElement? oge;
            try
            {
                // A delegate that returns null adds no panel.
                oge = ciz(_kayit, _app) is { } o ? Parcalar.Oge(o) : null;
            }
            catch (Exception e)
            {
                // A failing panel is replaced by a warning, so the remaining panels and the form
                // still appear.
                oge = Ui.Uyari("Panel gösterilemedi: " + e.Message, "hata");
            }
            if (oge is null) continue;
            if (oge is FrameworkElement fe) fe.Margin = new Thickness(0, 16, 0, 0);
            govde.Children.Add(oge);
        }
    }

    /// <summary>Alt düğme çubuğu: solda işlemler ve yazdırma, sağda Sil, Kapat, Kaydet.</summary>
    private UIElement AltCubuk()
    {
        var sol = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        var sag = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        void Ekle(Panel p, UIElement b)
        {
            // Left-side buttons get their margin on the right and right-side buttons on the left,
            // so the gaps sit between buttons.
            if (b is FrameworkElement fe) fe.Margin = new Thickness(p == sag ? 8 : 0, 2, p == sol ? 8 : 0, 2);
            p.Children.Add(b);
        }

        if (_id is long id)
        {
            // The action's index, paired with the table name, is the key for its enabling
            // condition in IslemKosullari.
            for (int i = 0; i < _t.Islemler.Count; i++)
            {
                var islem = _t.Islemler[i];
                var b = Ui.Buton(islem.Etiket.Length > 0 ? islem.Etiket : islem.Sayfa, "ikincil", "ileri", () =>
                {
                    // Every open form is closed before the action page opens. The page receives
                    // the table name and the record id.
                    HepsiniKapat();
                    Gezgin.Sayfa(islem.Sayfa, new { v = _tablo, id });
                });
                if (_app.Davranis.IslemKosullari.TryGetValue((_tablo, i), out var kosul))
                {
                    // A condition that throws Hata disables the button instead of breaking the
                    // bar.
                    try { b.IsEnabled = kosul(_kayit, _app); }
                    catch (Hata) { b.IsEnabled = false; }
                }
                Ekle(sol, b);
            }
            // A single default print button is added only when the table defines no documents.
            if (_t.Belgeler.Count == 0)
                Ekle(sol, Ui.Buton("Yazdır", "hayalet", "yazdir", () => Gezgin.Yazdir(_tablo, id)));
            foreach (var belge in _t.Belgeler)
                Ekle(sol, Ui.Buton(belge.Etiket.Length > 0 ? belge.Etiket : "Yazdır", "hayalet", "yazdir", () => Gezgin.Yazdir(_tablo, id, belge.Ad)));
            if (_yaz) Ekle(sag, Ui.Buton("Sil", "tehlike", "sil", Sil));
        }
        var kapat = Ui.Buton(_yaz ? "Vazgeç" : "Kapat", "ikincil", null, Close);
        // IsCancel lets the Escape key close the form through this button.
        kapat.IsCancel = true;
        Ekle(sag, kapat);
        if (_yaz) Ekle(sag, Ui.Buton("Kaydet", "ana", "kaydet", Kaydet));

        var dp = new DockPanel { LastChildFill = true };
        // The right-hand buttons are docked right, and the left-hand panel fills the remaining
        // width.
        DockPanel.SetDock(sag, Dock.Right);
        dp.Children.Add(sag);
        dp.Children.Add(sol);
        var cubuk = new Border { Padding = new Thickness(24, 10, 24, 10), BorderThickness = new Thickness(0, 1, 0, 0), Child = dp };
        cubuk.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        cubuk.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return cubuk;
    }

    /// <summary>Alanları ve kalemleri toplar, Uygulama.Kaydet ile kaydeder (silinen kalemlerle tek işlemde); başarılıysa duyurup kapanır.</summary>
    private void Kaydet()
    {
        // Commits an unfinished cell edit so that the last value typed is part of the save.
        _kalemIzgara?.CommitEdit(DataGridEditingUnit.Row, true);
        long yeniId = 0;
        // When Dene reports failure the method returns early, the form stays open, and _sonuc is
        // not set.
        bool tamam = KayitIslemleri.Dene(_app, () =>
        {
            var kayit = new Kayit();
            foreach (var (alan, a, oku) in _girisler)
                kayit[alan] = AlanBicimi.Coz(a, AlanBicimi.Etiket(_t, alan), oku());
            var kalemler = KalemleriTopla();
            // Deletions only apply to an existing record. Running the deletes and the save inside
            // one Db.Islem keeps them together.
            if (_silinenKalemler.Count > 0 && _t.Kalem is { } kt && _t.Bag is { } bag && _id is long eskiId)
                _app.Db.Islem(() =>
                {
                    foreach (var kid in _silinenKalemler)
                        _app.Db.Sorgu("DELETE FROM " + Db.Ad(kt) + " WHERE `id` = ? AND " + Db.Ad(bag) + " = ?", kid, eskiId);
                    // Removing a line sets _kalemDegisti, so kalemler is already a list here.
                    yeniId = _app.Kaydet(_tablo, kayit, _id, kalemler ?? []);
                });
            else
                yeniId = _app.Kaydet(_tablo, kayit, _id, kalemler);
        });
        if (!tamam) return;
        _sonuc = yeniId;
        KayitIslemleri.Duyur(_tablo, yeniId);
        Close();
    }

    /// <summary>Onay alıp kaydı siler; başarılıysa duyurup kapanır.</summary>
    private void Sil()
    {
        if (_id is not long id) return;
        var ad = _app.GorunumAdi(_tablo, id);
        // Defaults to No, so pressing Enter does not delete.
        if (MessageBox.Show(this, _t.Tekil + " silinsin mi?\n\n" + ad, "Silme onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            != MessageBoxResult.Yes) return;
        if (!KayitIslemleri.Dene(_app, () => _app.Sil(_tablo, id))) return;
        // The caller gets null back for a deleted record.
        _sonuc = null;
        KayitIslemleri.Duyur(_tablo, id);
        Close();
    }
}

/// <summary>Seçim öğesi: saklanan değer (metin; boş öğede null) ve görünen etiket.</summary>
internal sealed record Oge(string? Deger, string Etiket)
{
    /// <inheritdoc/>
    public override string ToString() => Etiket;
}

/// <summary>Kalem ızgarasının bir satırı: kayıtlı kalemin id'si (yeni satırda 0) ve alan → düzenleme değeri.</summary>
internal sealed class KalemSatiri
{
    /// <summary>
    /// Field names are compared by ordinal. The getter returns null for a field that has never been
    /// set.
    /// </summary>
    private readonly Dictionary<string, object?> _degerler = new(StringComparer.Ordinal);

    /// <summary>Kayıtlı kalemin id'si; yeni satırda 0.</summary>
    public long Id { get; init; }

    /// <summary>Alanın düzenleme değeri (metin ya da seçim değeri).</summary>
    public object? this[string alan]
    {
        get => _degerler.GetValueOrDefault(alan);
        set => _degerler[alan] = value;
    }
}
