/*
 * Builds an editable customer-by-product order grid for one delivery route and delivery date, and
 * saves edited counts as daily orders. Ciz reads the date, route and copy flag from the page
 * parameters. It loads active customers, the day's order state and the suggestions, and creates
 * one TextBox per customer-product cell. Its buttons rewrite the parameters and call b.Yenile to
 * redraw. Kaydet runs from the save button's closure and depends on kutular being indexed in the
 * same customer and product order as the lists passed with it. All saving happens in one database
 * transaction, with each customer in its own savepoint, so validation or Hata errors are collected
 * per customer and the loop moves on to the next customer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static FirinRota.FrArayuz;
using static CY.Veri.Cevir;
using static FirinRota.FrGirdi;
using static CY.Arayuz.Ui;

namespace FirinRota;

/// <summary>Sipariş matrisi. Seçilen rota ve teslim günü için müşteri × ürün adetleri girilir:
///   · sabit siparişe eşit adetler için günlük sipariş tutulmaz
///   · sabit siparişten farklı adetler günlük sipariş olarak kaydedilir
///   · tüm hücreler 0 ise o gün ürün bırakılmaz.</summary>
public static class SiparisMatrisiSayfasi
{
    /// <summary>
    /// Used so that numeric ids written into parameters and selection values carry no
    /// culture-specific separators.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var tarih = Fr.Tarih(b.Al("tarih"), Tr.TarihEkle(Tr.Bugun(), 1));
        var rotalar = new OrderedDictionary<long, string>();
        foreach (var r in app.Listele("rota", new Kosul { ["aktif"] = 1 }, "kod ASC"))
            rotalar[r.Id] = r.Metin("kod") + " · " + r.Metin("ad");
        long rotaId = Fr.Tamsayi(b.Al("rota"));
        // When the page is opened from a customer (v=musteri), that customer's rota_id replaces
        // the rota parameter.
        if (Fr.Metin(b.Al("v")) == "musteri")
        {
            var mm = app.Bul("musteri", Fr.Tamsayi(b.Al("id")));
            if (mm != null) rotaId = mm.Tam("rota_id");
        }
        if (!rotalar.ContainsKey(rotaId)) rotaId = rotalar.Count > 0 ? rotalar.GetAt(0).Key : 0;

        var tarihK = TarihKutusu(tarih);
        var rotaSecim = Secim(rotalar.Select(x => new KeyValuePair<string, string>(x.Key.ToString(Inv), x.Value)),
            rotaId != 0 ? rotaId.ToString(Inv) : null, null, genislik: 260);

        // Clears every parameter first so that stale v, id or kopya values do not survive the
        // redraw; the route is omitted when it is 0.
        void Ac(string t, long r, bool kopya = false)
        {
            b.Parametreler.Clear();
            b.Parametreler["tarih"] = t;
            if (r != 0) b.Parametreler["rota"] = r.ToString(Inv);
            if (kopya) b.Parametreler["kopya"] = "dun";
            b.Yenile();
        }

        var ust = Filtre(Etiket("Teslim günü"), tarihK, rotaSecim,
            Buton("Getir", "ikincil", "filtre", () => Ac(TarihMetni(tarihK, tarih), Tam(rotaSecim.SeciliDeger))));
        var sayfa = Dikey(16, ust);
        var icerik = new SayfaIcerigi(sayfa) { AltBaslik = Tr.TarihUzun(tarih, false) };

        if (rotaId == 0)
        {
            sayfa.Children.Add(Kart(Bos("Önce bir dağıtım rotası tanımlayın.", "harita",
                Buton("Yeni rota", "ana", "ekle", () => { if (Gezgin.YeniKayit("rota") != null) b.Yenile(); }))));
            return icerik;
        }

        icerik.Aksiyonlar.Add(Buton("Dünü kopyala", "hayalet", "kopyala", () => Ac(tarih, rotaId, true)));
        icerik.Aksiyonlar.Add(Buton("Önceki gün", "hayalet", "geri", () => Ac(Tr.TarihEkle(tarih, -1), rotaId)));
        icerik.Aksiyonlar.Add(Buton("Sonraki gün", "hayalet", "ileri", () => Ac(Tr.TarihEkle(tarih, 1), rotaId)));

        var musteriler = app.Listele("musteri", new Kosul { ["rota_id"] = rotaId, ["durum !="] = "pasif" },
            "durak_sira ASC, unvan ASC");
        var musteriIdler = musteriler.Select(m => m.Id).ToList();
        var durum = Fr.GununSiparisleri(app, tarih, musteriIdler);
        var onerilerHarita = Fr.OneriToplu(app, musteriIdler, tarih);
        decimal hedef = app.SektorAyarOndalik("hedef_iade", 8m);
        var kesim = Fr.KesimZamani(app, tarih);
        bool kesimGecti = Saat.Simdi > kesim;
        // After the cut-off time, the siparis write permission alone is not enough; the user must
        // also have the uretim role, otherwise every box is read-only.
        bool yazma = app.Kimlik.Izin("siparis", "yaz") && (!kesimGecti || Fr.Rolde(app, "uretim"));

        // Sütunlar: dağıtılan (dagitim=1) aktif ürünler ile o günün siparişlerinde geçen ürünler.
        var urunIdler = app.Db.KolonTam("SELECT `id` FROM `urun` WHERE `aktif` = 1 AND `dagitim` = 1");
        // Products that appear in any customer's fixed or daily order are added even if they are
        // inactive or not distributed, so existing quantities always get a column; duplicates are
        // removed on the next line.
        foreach (var ds in durum.Values) { urunIdler.AddRange(ds.Sabit.Keys); if (ds.Gunluk != null) urunIdler.AddRange(ds.Gunluk.Keys); }
        // Products whose record cannot be found are dropped; OrderBy on a bool puts false first,
        // which is why the comparison is written as "not bread".
        var urunler = urunIdler.Distinct().Select(id => app.Bul("urun", id)).Where(u => u != null).Select(u => u!)
            .OrderBy(u => u.Metin("kategori") != "ekmek") // ekmekler önce
            .ThenBy(u => u.Metin("ad"), StringComparer.Ordinal).ToList();

        // "Dünü kopyala": kutulara önceki günün adetleri getirilir; kaydedilene kadar hiçbir şey yazılmaz.
        var dun = Fr.Metin(b.Al("kopya")) == "dun" ? Fr.GununSiparisleri(app, Tr.TarihEkle(tarih, -1), musteriIdler) : null;

        string durumYazi = "Teslim günü: " + Tr.TarihUzun(tarih, false) + " · Kesim: " + kesim.ToString("dd.MM.yyyy HH:mm", Inv)
            + (kesimGecti ? " — kesim saati geçti" + (yazma ? " (yetkiniz olduğu için değişiklik yapabilirsiniz; kayıtlar \"kesim sonrası\" işaretlenir)" : ", değişiklik için üretim şefine başvurun") : string.Empty);
        sayfa.Children.Add(Uyari(durumYazi, kesimGecti ? "uyari" : "bilgi"));
        if (dun != null) sayfa.Children.Add(Uyari("Önceki günün adetleri forma getirildi. Kaydet'e basana kadar hiçbir şey yazılmaz.", "bilgi"));

        if (musteriler.Count == 0)
        {
            sayfa.Children.Add(Kart(Bos("Bu rotada aktif müşteri yok.", "kullanicilar")));
            return icerik;
        }

        var sutunlar = new List<TabloSutunu> { new("#", false, "34"), new("Müşteri", false, "240") };
        foreach (var u in urunler) sutunlar.Add(new(Tr.Kisalt(u.Metin("ad"), 14), true, "86"));
        sutunlar.Add(new("Adet", true, "70"));
        sutunlar.Add(new("Tutar", true, "104"));
        sutunlar.Add(new("", false, "52"));

        // Kutular indeksle erişilebilsin diye doğrudan eleman listeleri olarak tutulur; canlı renklendirme
        // ve Enter fokusu için müşteri→ürün dizgesi.
        var kutular = new List<List<TextBox>>(); // [müşteri][ürün]
        void Renk(TextBox k)
        {
            if (Deger(k) != (long)k.Tag!) k.SetResourceReference(Control.BackgroundProperty, "WarnLightBrush");
            else k.ClearValue(Control.BackgroundProperty);
        }
        // Collects the boxes that show a suggestion, together with the suggested count, for the
        // "Önerileri uygula" button.
        var onerili = new List<(TextBox Kutu, long Oneri)>();

        var satirlar = new List<object?[]>();
        // Per-product column totals, indexed in the same order as urunler.
        var toplamlar = urunler.Select(_ => 0L).ToArray();
        foreach (var m in musteriler)
        {
            long mid = m.Id;
            // A customer with no order state gets an empty GunSiparisi, so its counts and fixed
            // amounts read as 0.
            var d = durum.GetValueOrDefault(mid) ?? new Fr.GunSiparisi();
            var hucre = new WrapPanel();
            hucre.Children.Add(d.Kaynak switch
            {
                "gunluk" => Rozet("günlük", "sari", true),
                "sabit" => Rozet("sabit", "gri", true),
                "iptal" => Rozet("gün iptal", "kirmizi", true),
                _ => Rozet("sipariş yok", "gri", true),
            });
            decimal bakiye = Fr.MusteriBakiye(app, mid), limit = m.Ondalik("kredi_limiti");
            // A limit of 0 or less means the limit check is skipped.
            if (limit > 0 && bakiye > limit) hucre.Children.Add(Rozet("limit aşıldı", "kirmizi", true));
            // The margin applies only to the badges added so far; the askida badge is added later,
            // so it is wrapped in a Border that carries its own margin.
            foreach (var r in hucre.Children.OfType<FrameworkElement>()) r.Margin = new Thickness(0, 2, 4, 0);
            if (m.Metin("durum") == "askida") hucre.Children.Add(new Border { Margin = new Thickness(0, 2, 4, 0), Child = Rozet("askıda", "kirmizi", true) });

            var satir = new List<object?> { m.Metin("durak_sira"), Dikey(3, Bag(m.Metin("unvan"), "musteri", mid), hucre) };
            long satirToplam = 0;
            decimal satirTutar = 0;
            var adetNotlari = new List<string>();
            var kutularBu = new List<TextBox>();
            for (int ui = 0; ui < urunler.Count; ui++)
            {
                var u = urunler[ui];
                long uid = u.Id;
                // In copy mode the count comes from the previous day, or 0 if none, while the
                // fixed amount and the highlighting still use today's state.
                long adet = dun != null ? (dun.GetValueOrDefault(mid)?.Adet.GetValueOrDefault(uid) ?? 0) : (d.Adet.GetValueOrDefault(uid));
                long sabit = d.Sabit.GetValueOrDefault(uid);
                var oneri = onerilerHarita.GetValueOrDefault(mid)?.GetValueOrDefault(uid);
                // For example, with a target of 8, a suggestion with Oran 12.5 and Adet 40, and an
                // entered count of 50, the cell shows "→ 40".
                var uyari = oneri != null && adet > 0 && (decimal)oneri.Oran > hedef && oneri.Adet < adet;

                var kutu = AdetKutusu(adet, !yazma);
                kutu.Tag = sabit; // sabit siparişin tutulduğu değer (0 = sabit yok)
                kutu.ToolTip = m.Metin("unvan") + " — " + u.Metin("ad") + (sabit > 0 ? " (sabit: " + sabit + ")" : string.Empty);
                kutu.HorizontalAlignment = HorizontalAlignment.Right;
                Renk(kutu);
                kutu.TextChanged += (_, _) => Renk(kutu);
                kutularBu.Add(kutu);

                if (uyari)
                {
                    onerili.Add((kutu, oneri!.Adet));
                    var onay = Yazi("→ " + oneri.Adet, false, 11);
                    onay.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
                    onay.HorizontalAlignment = HorizontalAlignment.Right;
                    onay.ToolTip = "Son " + oneri.Nokta + " aynı gün: iade %" + Tr.SayiBicim(oneri.Oran, 1);
                    satir.Add(Dikey(2, kutu, onay));
                }
                else satir.Add(kutu);

                satirToplam += adet;
                // Amount is count × wholesale price × (1 − discount/100); for example, 20 × 5 × (1
                // − 10/100) = 90. The row totals reflect the values at draw time, not later edits.
                satirTutar += adet * u.Ondalik("toptan_fiyati") * (1 - m.Ondalik("iskonto_orani") / 100m);
                toplamlar[ui] += adet;
                if (adet > 0) adetNotlari.Add(u.Metin("ad") + ": " + adet);
            }
            kutular.Add(kutularBu);
            // The WhatsApp confirmation is offered only when the customer has at least one
            // positive count.
            var wa = adetNotlari.Count > 0 ? Fr.Wa(m.Metin("telefon"),
                "Sayın " + m.Metin("unvan") + ", " + Tr.TarihBicim(tarih) + " teslim siparişiniz:\n" + string.Join("\n", adetNotlari)
                + "\nDeğişiklik için " + kesim.ToString("HH:mm", Inv) + "'e kadar yazabilirsiniz. " + app.Ayar("firma_adi")) : null;
            satir.Add(FrArayuz.Sag(Tr.SayiBicim(satirToplam, 0), true));
            satir.Add(Tr.ParaBicim(satirTutar));
            satir.Add(wa == null ? null : SimgeButon("whatsapp", "WhatsApp ile sipariş teyidi",
                () => Ileti.Baglanti(wa)));
            satirlar.Add(satir.ToArray());
        }
        EnterIleAsagi(kutular);

        // The footer row follows the column layout: empty #, label, the per-product totals, the
        // grand total under Adet, and empty Tutar and action cells.
        var altToplam = new List<object?> { null, Kalin("Toplam") };
        altToplam.AddRange(toplamlar.Select(t => (object?)Tr.SayiBicim(t, 0)));
        altToplam.Add(Tr.SayiBicim(toplamlar.Sum(), 0));
        altToplam.Add(null);
        altToplam.Add(null);

        var tablo = Tablo(sutunlar, satirlar, altToplam);

        UIElement? kaydet = null;
        if (yazma)
        {
            // The closure captures durum and kutular from this draw, so the save compares the
            // boxes against the counts as they were loaded then.
            kaydet = Buton("Siparişleri kaydet", "ana", "kaydet",
                () => Kaydet(app, b, musteriler, durum, urunler, kutular, tarih, kesimGecti));
            if (onerili.Count > 0)
            {
                var oner = Buton("Önerileri uygula (" + onerili.Count + ")", "ikincil", "yildiz", () =>
                {
                    // Only the text changes here, and TextChanged recolours the box; nothing is
                    // written until Kaydet runs.
                    foreach (var (kutu, adet) in onerili) kutu.Text = adet.ToString(Inv);
                });
                kaydet = Yatay(8, oner, kaydet);
            }
        }

        sayfa.Children.Add(Kart(tablo, "Müşteri × ürün (" + rotalar[rotaId] + ")", kaydet));
        sayfa.Children.Add(Ipucu("Gri rozet: sabit siparişten gelen adet; sarı hücre: sabit siparişten farklı (günlük sipariş). "
            + "Kaydedince değişen müşteriler için günlük sipariş oluşur ya da güncellenir; sabit siparişe eşitlenirse günlük sipariş silinir, tüm hücreler 0 ise o gün ürün bırakılmaz. "
            + "\"→ n\" önerisi: son 4 aynı haftagününde net satış (teslim − ertesi gün dönen bayat) ortalaması × (1 + güvenlik payı); iade oranı %"
            + Tr.SayiKisa(hedef, 4) + " hedefini aşan hücrelerde gösterilir, kendiliğinden uygulanmaz. Enter ile alttaki hücreye geçilir."));
        return icerik;
    }

    /// <summary>
    /// Requires kutular[mi][ui] to match musteriler[mi] and urunler[ui]. A customer's row is
    /// skipped when its values equal the loaded counts; the daily order is deleted when the values
    /// equal the fixed order, and otherwise the order is created or updated with its lines.
    /// </summary>
    static void Kaydet(Uygulama app, SayfaBaglami b, List<Kayit> musteriler, Dictionary<long, Fr.GunSiparisi> durum,
        List<Kayit> urunler, List<List<TextBox>> kutular, string tarih, bool kesimGecti)
    {
        // The permission and cut-off check is repeated at save time because the button closure was
        // built when the page was drawn; the cut-off flag passed in is the one computed then, so the
        // clock is compared with the cut-off again.
        if (!app.Kimlik.Izin("siparis", "yaz") || ((kesimGecti || Saat.Simdi > Fr.KesimZamani(app, tarih)) && !Fr.Rolde(app, "uretim")))
        { app.Bildir("hata", "Kesim saati geçti ya da sipariş yazma yetkiniz yok; değişikliği üretim şefi ya da yönetici yapabilir."); return; }
        // Counts the customers whose order was deleted or saved.
        int degisen = 0;
        var hatalar = new List<string>();
        // When KayitIslemleri.Dene reports failure, the method returns before any summary message
        // or refresh.
        if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
        {
            for (int mi = 0; mi < musteriler.Count; mi++)
            {
                var m = musteriler[mi];
                long mid = m.Id;
                var d = durum.GetValueOrDefault(mid) ?? new Fr.GunSiparisi();
                var yeni = new List<long>();
                var eski = new List<long>();
                var sabit = new List<long>();
                for (int ui = 0; ui < urunler.Count; ui++)
                {
                    long uid = urunler[ui].Id;
                    yeni.Add(Deger(kutular[mi][ui]));
                    eski.Add(d.Adet.GetValueOrDefault(uid));
                    sabit.Add(d.Sabit.GetValueOrDefault(uid));
                }
                // In copy mode the loaded counts are today's, so copied values that differ from
                // them count as changes and get saved.
                if (yeni.SequenceEqual(eski)) continue;
                try
                {
                // Each customer's writes run in a separate savepoint, and the errors caught below
                // are attributed to that customer.
                app.Db.KayitNoktasi(() =>
                {
                    // Sabit siparişe eşitlenen günlük sipariş silinir
                    if (yeni.SequenceEqual(sabit) && d.SiparisId is { } sk)
                    {
                        // The return leaves this customer's savepoint without writing any lines.
                        app.Sil("siparis", sk);
                        degisen++;
                        return;
                    }
                    var kayitli = new Dictionary<long, long>(); // urun_id → sipariş_kalem kimliği
                    // Maps the existing lines by product so edited counts update those lines by id
                    // instead of adding new ones.
                    if (d.SiparisId is { } sid)
                        foreach (var k in app.Kalemler("siparis", sid))
                            kayitli[k.Tam("urun_id")] = k.Id;
                    var kalemler = new List<Kayit>();
                    for (int ui = 0; ui < urunler.Count; ui++)
                    {
                        long uid = urunler[ui].Id;
                        // A product is skipped only when it has no positive count, no fixed amount
                        // and no existing line. So a 0 is still written over a fixed amount, which
                        // records that nothing is delivered; for example, fixed 10 with 0 typed
                        // writes a line with adet 0.
                        if (yeni[ui] <= 0 && sabit[ui] <= 0 && !kayitli.ContainsKey(uid)) continue;
                        // The unit price is taken from the product's current wholesale price.
                        var kk = new Kayit { ["urun_id"] = uid, ["adet"] = yeni[ui], ["birim_fiyat"] = urunler[ui]["toptan_fiyati"] };
                        if (kayitli.TryGetValue(uid, out var kid)) kk["id"] = kid;
                        kalemler.Add(kk);
                    }
                    // With nothing to write, the customer is not counted as changed.
                    if (kalemler.Count == 0) return;
                    var baslik = new Kayit { ["musteri_id"] = mid, ["teslim_tarihi"] = tarih, ["durum"] = "alindi" };
                    // Only new orders get a kaymak-free source value of "matris"; existing orders
                    // keep their source.
                    if (d.SiparisId == null) baslik["kaynak"] = "matris";
                    // A null SiparisId creates a new order, and an existing id updates that order.
                    app.Kaydet("siparis", baslik, d.SiparisId, kalemler, KaydetSecenek.SessizSecenek);
                    degisen++;
                });
                }
                catch (DogrulamaHatasi ex) { hatalar.Add(m.Metin("unvan") + ": " + string.Join(" ", ex.Hatalar.Values)); }
                catch (Hata ex) { hatalar.Add(m.Metin("unvan") + ": " + ex.Message); }
            }
        }))) return;
        // Per-customer failures are shown as a warning, and the success message that follows still
        // reports how many customers were saved.
        if (hatalar.Count > 0) app.Bildir("uyari", "Kaydedilemeyenler: " + string.Join(" | ", hatalar));
        app.Bildir("basari", degisen > 0 ? degisen + " müşterinin siparişi güncellendi." : "Değişiklik yok.");
        KayitIslemleri.Duyur("siparis", 0);
        // Removes kopya so that the redraw shows the saved counts instead of copying the previous
        // day again.
        b.Parametreler.Remove("kopya");
        b.Yenile();
    }
}
