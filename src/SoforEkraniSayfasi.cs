/*
 * Builds the driver screen for a delivery trip. Ciz picks a trip from the page parameters and
 * shows either that trip's workflow or a list of trips for one day. Moving between views works by
 * rewriting the page context's parameter set and refreshing, so most button handlers end in Git.
 * SeferEkrani loads the route, the active customers, the existing deliveries keyed by customer and
 * the trip's item lines once, then passes them to whichever tab builder is selected. Before
 * writing, every saving handler re-reads the trip status and checks the permission again, runs the
 * save inside KayitIslemleri.Dene, announces the change and then navigates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace FirinRota;

/// <summary>
/// Şoför ekranı: seferin yükleme listesi, duraklar, teslim, tahsilat ve gün sonu sayımı.
/// Teslim fişi WhatsApp ile gönderilebilir. Gün sonunda nakit ve adet sayılır; fark
/// toleransı aşarsa sefer yönetici onayına düşer.
/// </summary>
public static class SoforEkraniSayfasi
{
    /// <summary>
    /// Ids are written into the page parameters with the invariant culture, so the text never
    /// depends on the user's locale settings.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Maps tab keys to their labels. The insertion order sets the order of the segment buttons,
    /// and SeferEkrani checks the "sekme" parameter against these keys; any unknown key falls back
    /// to a status-based default tab.
    /// </summary>
    static readonly OrderedDictionary<string, string> Sekmeler =
        new() { ["yukleme"] = "Yükleme", ["duraklar"] = "Duraklar", ["teslim"] = "Teslim", ["tahsilat"] = "Tahsilat", ["gunsonu"] = "Gün sonu" };

    /// <summary>
    /// Entry point. The trip comes from the "sefer" parameter. A zero result means no trip was
    /// chosen, and the code then falls back to the driver's own trip or to the list.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var uid = Fr.KullaniciId(app);
        // Only the role string "sofor" is treated as a driver, and drivers are the only users
        // whose trip choice is restricted below.
        var sofor = Fr.Rol(app) == "sofor";
        var tarih = Fr.Tarih(b.Al("tarih"), Tr.Bugun());

        var secim = Fr.Tamsayi(b.Al("sefer"));
        // A second parameter form is accepted: when "sefer" gives nothing and "v" is "sefer", the
        // "id" parameter names the trip.
        if (secim == 0 && Fr.Metin(b.Al("v")) == "sefer") secim = Fr.Tamsayi(b.Al("id"));
        // If no record is found, sefer stays null, which the following checks treat the same as no
        // selection.
        var sefer = secim != 0 ? app.Bul("sefer", secim) : null;
        // Şoför yalnız kendi seferini görür: başkasınınki ya da seçilmemişse bugünkü en yeni seferi
        if (sefer != null && sofor && sefer.Tam("sofor") != uid) sefer = null;
        // A driver with no visible trip gets the newest trip ("id DESC", limit 1) assigned to them
        // with today's date. For drivers the chosen list date plays no part here. Example: a
        // driver opens trip 42, which belongs to someone else; it is dropped and replaced by their
        // own latest trip for today.
        if (sefer == null && sofor)
            sefer = app.Listele("sefer", new Kosul { ["sofor"] = uid, ["tarih"] = Tr.Bugun() }, "id DESC", 1).FirstOrDefault();

        // A non-driver without a selection gets the full list. A driver reaches the list only when
        // they have no trip today.
        return sefer != null ? SeferEkrani(app, b, sefer) : SeferListesi(app, b, tarih, sofor);
    }

    // ---------- Sefer listesi (şoför: yalnız kendi seferi · diğerleri: tüm seferler) ----------

    static object SeferListesi(Uygulama app, SayfaBaglami b, string tarih, bool sofor)
    {
        // A driver gets here only when they have no trip today, so they see a notice and never the
        // other drivers' trips.
        if (sofor) return Ui.Kart(Ui.Bos("Bugün için size atanmış bir sefer yok. Yükleme listesi hazırlanınca burada görünecek.", "kamyon", null));
        // One row per trip on the chosen date, ordered by route id. Each row's cells follow the
        // column order of the table built at the end of this method.
        var satirlar = app.Listele("sefer", new Kosul { ["tarih"] = tarih }, "rota_id ASC").Select(f =>
        {
            // The id is copied into a local so that the "Aç" button of each row opens that row's
            // trip.
            var fid = f.Id;
            return new object[] { f.Metin("sefer_no"), app.GorunumAdi("rota", f.Tam("rota_id")), app.KullaniciAdi(f.Tam("sofor")),
                Ui.SecimRozeti(app, "sefer", "durum", f["durum"]),
                f.Tam("teslim_durak").ToString(Inv), Tr.ParaBicim(f["beklenen_nakit"]), Ui.Buton("Aç", "ikincil", "ileri", () => Git(b, fid, null)) };
        }).ToList();

        var tarihK = FrArayuz.TarihKutusu(tarih, 150);
        // "Göster" clears every parameter and keeps only the date, so any trip selection is
        // dropped and Ciz shows the list again.
        var filtre = FrArayuz.Filtre(FrArayuz.Etiket("Gün"), tarihK,
            Ui.Buton("Göster", "ikincil", "filtre", () => { b.Parametreler.Clear(); b.Parametreler["tarih"] = FrArayuz.TarihMetni(tarihK, tarih); b.Yenile(); }));

        // Üretim, aktif rotaların eksik seferlerini açar; yükleme listesi geçerli siparişlerden hazırlanır
        UIElement? ac = null;
        // The button to open missing trips is built only for the "uretim" role.
        if (Fr.Rolde(app, "uretim"))
            ac = Ui.Buton("Eksik seferleri aç (yükleme listesi siparişlerden)", "ana", "kamyon",
                () =>
                {
                    // The role is checked again when the button is clicked, not only when the page
                    // was drawn.
                    if (!Fr.Rolde(app, "uretim")) return;
                    int n = 0;
                    // All missing trips are opened inside a single app.Db.Islem call. If Dene
                    // reports a failure, the handler returns without a message or a refresh. n
                    // counts only newly opened trips. Example: 5 active routes, 2 of which already
                    // have a trip on that date, gives n = 3.
                    if (!KayitIslemleri.Dene(app, () => { app.Db.Islem(() =>
                        {
                            foreach (var rota in app.Listele("rota", new Kosul { ["aktif"] = 1 }, "kod ASC"))
                                if (Fr.SeferBul(app, rota.Id, tarih) == null) { Fr.SeferOlustur(app, rota.Id, tarih); n++; }
                        }); })) return;
                    app.Bildir("basari", n > 0 ? n + " sefer açıldı; yükleme listeleri geçerli siparişlerden hazırlandı." : "Tüm aktif rotaların seferi zaten açık.");
                    // The id passed is 0 because no single trip record is named, since several may
                    // have been opened.
                    KayitIslemleri.Duyur("sefer", 0); b.Yenile();
                });
        return Ui.Dikey(16,
            filtre,
            Ui.Kart(Ui.Tablo(["Sefer", new TabloSutunu("Rota", Oran: "2*"), "Şoför", "Durum",
                    "Durak:sag", "Nakit:sag", new TabloSutunu(string.Empty)],
                    satirlar, Bos: "Bu gün için sefer yok."), "Seferler — " + Tr.TarihUzun(tarih), ac));
    }

    // ---------- Sefer akışı ----------

    static void Git(SayfaBaglami b, long sefer, string sekme, long musteri = 0, long son = 0)
    {
        // All parameters are cleared first, so anything not passed again is lost. That includes
        // the list date and a selected customer. A null tab lets SeferEkrani choose the default
        // tab, and zero customer or last-delivery values are left out.
        b.Parametreler.Clear(); b.Parametreler["sefer"] = sefer.ToString(Inv);
        if (sekme != null) b.Parametreler["sekme"] = sekme;
        if (musteri != 0) b.Parametreler["musteri"] = musteri.ToString(Inv);
        if (son != 0) b.Parametreler["son"] = son.ToString(Inv);
        b.Yenile();
    }

    static object SeferEkrani(Uygulama app, SayfaBaglami b, Kayit sefer)
    {
        // Every write flag needs both the permission and an open trip. Once a trip is closed by
        // the driver or approved, every tab becomes read-only.
        var sid = sefer.Id;
        var rota = app.Bul("rota", sefer.Tam("rota_id")) ?? new Kayit();
        var kapandi = sefer.Metin("durum") is "sofor_kapatti" or "onaylandi"; // şoför tarafı kapandı/onaylandı
        var teslimYazar = app.Kimlik.Izin("teslimat", "yaz") && !kapandi;
        var tahsilatYazar = app.Kimlik.Izin("tahsilat", "yaz") && !kapandi;
        var seferYazar = app.Kimlik.Izin("sefer", "yaz") && !kapandi;

        // Customers with status "pasif" are excluded. The order by stop sequence, then by name,
        // sets the order of both the stop cards and the pending-delivery list.
        var musteriler = app.Listele("musteri", new Kosul { ["rota_id"] = sefer.Tam("rota_id"), ["durum !="] = "pasif" }, "durak_sira ASC, unvan ASC");
        var teslimler = new Dictionary<long, Kayit>();
        // Deliveries are keyed by customer. If a customer has more than one delivery on this trip,
        // the one listed last replaces the earlier ones.
        foreach (var t in app.Listele("teslimat", new Kosul { ["sefer_id"] = sid })) teslimler[t.Tam("musteri_id")] = t;
        var kalemler = app.Kalemler("sefer", sid);

        var sekme = Fr.Metin(b.Al("sekme"));
        // Default tab when the parameter is missing or unknown: "yukleme" while the trip is being
        // prepared, "gunsonu" once it is closed, otherwise "duraklar". Example: status "yolda"
        // with no tab opens the stops.
        if (!Sekmeler.ContainsKey(sekme)) sekme = sefer.Metin("durum") == "hazirlaniyor" ? "yukleme" : (kapandi ? "gunsonu" : "duraklar");
        // Only deliveries whose status is in the TeslimSayilan set count as delivered. The counter
        // is shown against all active customers, so 3 / 12 means 3 such stops out of 12.
        var teslimli = teslimler.Values.Count(t => Fr.TeslimSayilan.Contains(t.Metin("durum")));
        var yuklenen = kalemler.Sum(k => k.Tam("yuklenen_adet"));

        var icerik = Ui.Dikey(16,
            Ui.DengeliIzgara([
                Ui.Istatistik("Durak", $"{teslimli} / {musteriler.Count}", "konum", "mavi", rota.MetinVeyaNull("ad")),
                Ui.Istatistik("Yüklenen", Tr.SayiBicim(yuklenen, 0) + " adet", "kutu", "turuncu"),
                Ui.Istatistik("Nakit tahsilat", Tr.ParaBicim(sefer["beklenen_nakit"]), "para", "yesil"),
                Ui.Istatistik("Durum", app.Goster("sefer", "durum", sefer["durum"]), "kamyon", kapandi ? "gri" : "mor", sefer.MetinVeyaNull("plaka")),
            ], 4, altSinir: 220),
            Ui.Segment(Sekmeler.Select(x => (x.Value, x.Key == sekme, (Action)(() => Git(b, sid, x.Key)))))
        );
        // Only the selected tab is built on each render. The stops and collection tabs return
        // several elements, and each one is added in turn.
        switch (sekme)
        {
            case "yukleme": icerik.Children.Add(Yukleme(app, b, sefer, kalemler, seferYazar)); break;
            case "duraklar": foreach (var e in Duraklar(app, b, sefer, musteriler, teslimler, teslimYazar, tahsilatYazar)) icerik.Children.Add(e); break;
            case "teslim": icerik.Children.Add(Teslim(app, b, sefer, musteriler, teslimler, teslimYazar)); break;
            case "tahsilat": foreach (var e in Tahsilat(app, b, sefer, musteriler, tahsilatYazar)) icerik.Children.Add(e); break;
            default: icerik.Children.Add(GunSonu(app, b, sefer, kalemler, kapandi, seferYazar)); break;
        }
        return new SayfaIcerigi(icerik, "Şoför ekranı — " + rota.Metin("ad")) { AltBaslik = sefer.Metin("sefer_no") + " · " + Tr.TarihUzun(sefer["tarih"]) + " · " + app.KullaniciAdi(sefer.Tam("sofor")) };
    }

    // ---------- Yükleme: araç yükleme listesi ----------

    static UIElement Yukleme(Uygulama app, SayfaBaglami b, Kayit sefer, List<Kayit> kalemler, bool seferYazar)
    {
        var sid = sefer.Id;
        // The loading list can be edited only while the status is "hazirlaniyor" and the user may
        // write trips.
        var duzenle = seferYazar && sefer.Metin("durum") == "hazirlaniyor"; // yolda/kapalı seferde liste değiştirilmez
        var kutular = new Dictionary<long, TextBox>();
        var satirlar = kalemler.Select(k =>
        {
            // Each stepper's text box is stored under the line id, so the confirm handler can read
            // the counted values back.
            var (adim, kutu) = FrGirdi.Adim(k.Tam("yuklenen_adet"), !duzenle);
            kutular[k.Id] = kutu;
            return new object[] { app.GorunumAdi("urun", k.Tam("urun_id")), adim };
        }).ToList();
        var yigin = Ui.Dikey(12, Ui.Tablo([new TabloSutunu("Ürün", Oran: "2*"), new TabloSutunu("Yüklenen adet", true)], satirlar, Bos: "Yükleme listesi boş (rotada sipariş yok)."));
        // Confirming needs an editable trip and at least one line. An empty list shows only the
        // table's empty text.
        if (duzenle && kalemler.Count > 0)
        {
            // Hazırlanırken yükleme sayılıp onaylanır; çıkış km ile sefer yola çıkar
            var km = Ui.Sayi("Çıkış km", sefer["baslangic_km"] != null ? sefer.Ondalik("baslangic_km") : null, 0);
            km.Width = 200; km.HorizontalAlignment = HorizontalAlignment.Left;
            yigin.Children.Add(km);
            yigin.Children.Add(Ui.Buton("Saydım, yüklemeyi onayla — yola çık", "ana", "onay", () =>
            {
                // Permission and the status, read fresh from the database, are checked again. If
                // the trip has already left "hazirlaniyor", the click is refused with an error.
                if (!app.Kimlik.Izin("sefer", "yaz") || app.Bul("sefer", sid)?.Metin("durum") != "hazirlaniyor") { app.Bildir("hata", "Bu işlem için yetkiniz yok ya da sefer kapanmış."); return; }
                // Every line is sent with its own id and product, with the loaded count taken from
                // its box.
                var satir = kalemler.Select(k => new Kayit { ["id"] = k.Id, ["urun_id"] = k["urun_id"], ["yuklenen_adet"] = FrGirdi.Deger(kutular[k.Id]) }).ToList();
                // The trip status becomes "yolda". A blank odometer field saves null, not zero.
                var ust = new Kayit { ["durum"] = "yolda", ["baslangic_km"] = km.Deger != null ? (long)km.Deger : null };
                if (!KayitIslemleri.Dene(app, () => app.Kaydet("sefer", ust, sid, satir))) return;
                app.Bildir("basari", "Yükleme onaylandı, sefer yolda. İyi yolculuklar!");
                KayitIslemleri.Duyur("sefer", sid);
                // After a successful save the page opens on the stops tab.
                Git(b, sid, "duraklar");
            }));
        }
        return Ui.Kart(yigin, "Araç yükleme listesi");
    }

    // ---------- Duraklar ----------

    static IEnumerable<UIElement> Duraklar(Uygulama app, SayfaBaglami b, Kayit sefer,
        List<Kayit> musteriler, Dictionary<long, Kayit> teslimler, bool teslimYazar, bool tahsilatYazar)
    {
        var sid = sefer.Id;
        // Son kaydedilen teslimin fişi müşteriye WhatsApp ile gönderilebilir
        var son = Fr.Tamsayi(b.Al("son"));
        // "son" carries the id of the delivery that Teslim just saved. The WhatsApp banner appears
        // only when both the delivery and its customer are found and a link could be built,
        // meaning swa is not null.
        if (son != 0 && app.Bul("teslimat", son) is { } sonTeslim && app.Bul("musteri", sonTeslim.Tam("musteri_id")) is { } sonMusteri)
        {
            var swa = Fr.Wa(sonMusteri.Metin("telefon"), Fr.TeslimMesaji(app, sonTeslim));
            if (swa != null)
                yield return Ui.Kart(Ui.Yatay(10, Ui.Yazi("Teslim kaydedildi: " + sonTeslim.Metin("no"), false, 13, true, false),
                    Ui.Buton(sonMusteri.Metin("unvan") + " — teslim fişini WhatsApp ile gönder", "basari", "whatsapp", () => Ileti.Baglanti(swa))));
        }

        var liste = Ui.Dikey(10);
        foreach (var k in musteriler)
        {
            var mid = k.Id;
            var teslim = teslimler.GetValueOrDefault(mid);
            // The balance is fetched separately for each customer inside the loop, so there is one
            // call per stop.
            var bakiye = Fr.MusteriBakiye(app, mid);
            var limit = k.Ondalik("kredi_limiti");
            var baslik = Ui.Yatay(8, Ui.Yazi(k.Metin("durak_sira") + ". " + k.Metin("unvan"), false, 14, true, false),
                teslim != null ? Ui.SecimRozeti(app, "teslimat", "durum", teslim["durum"]) : (UIElement)Ui.Rozet("bekliyor", "gri"));
            var adres = (k.Metin("adres") + " " + k.Metin("ilce")).Trim() + (Cevir.Bos(k["teslim_saati"]) ? string.Empty : " · teslim " + Tr.AltMetin(k.Metin("teslim_saati"), 0, 5));
            var bilgi = Ui.Yatay(6, Ui.ZenginYazi("Bakiye: ", (Tr.ParaBicim(bakiye), true)));
            // The limit badge needs a positive credit limit, so a limit of 0 never triggers it.
            // Example: limit 5000 with balance 5200 shows the badge.
            if (limit > 0 && bakiye > limit) bilgi.Children.Add(Ui.Rozet("limit aşıldı — peşin tahsilat", "kirmizi"));
            if (k.Metin("durum") == "askida") bilgi.Children.Add(Ui.Rozet("askıda", "kirmizi"));
            if (k.Metin("odeme_tipi") == "pesin") bilgi.Children.Add(Ui.Rozet("peşin", "turuncu"));

            var dugmeler = new WrapPanel();
            // Local helper that skips null elements and gives each button the same spacing inside
            // the wrap panel.
            void Ekle(UIElement d)
            {
                if (d == null) return;
                if (d is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 8, 0);
                dugmeler.Children.Add(d);
            }
            // A stop that already has a delivery gets a secondary "Teslimi düzelt" button. Both
            // variants open the delivery tab with this customer selected.
            if (teslimYazar) Ekle(Ui.Buton(teslim != null ? "Teslimi düzelt" : "Teslim et", teslim != null ? "ikincil" : "ana", "gonder", () => Git(b, sid, "teslim", mid)));
            if (tahsilatYazar) Ekle(Ui.Buton("Tahsilat", "hayalet", "para", () => Git(b, sid, "tahsilat", mid)));
            // Every non-digit is removed before the call link is built. Example: "(0) 12-34"
            // becomes "01234". When no digits remain, no call button is added.
            var tel = Regex.Replace(k.Metin("telefon"), @"\D+", string.Empty);
            if (tel.Length > 0) Ekle(Ui.Buton("Ara", "hayalet", "telefon", () => Ileti.Baglanti("tel:" + tel)));
            var konum = k.Metin("konum_linki");
            if (konum.Length > 0) Ekle(Ui.Buton("Yol tarifi", "hayalet", "harita", () => Ileti.Baglanti(konum)));

            // A stop with any delivery on this trip gets a 4-pixel left border. Stops still
            // waiting keep a uniform 1-pixel border.
            var kart = new Border
            {
                BorderThickness = new Thickness(teslim != null ? 4 : 1, 1, 1, 1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Child = Ui.Dikey(4, baslik, Ui.Yazi(adres, true, 12, false, true), bilgi, dugmeler),
            };
            // Brushes are set as resource references by key, so they follow whatever brush those
            // resource keys hold.
            kart.SetResourceReference(Border.BackgroundProperty, teslim != null ? "OkLightBrush" : "CardAltBrush");
            kart.SetResourceReference(Border.BorderBrushProperty, teslim != null ? "OkBrush" : "LineBrush");
            liste.Children.Add(kart);
        }
        yield return Ui.Kart(musteriler.Count > 0 ? liste : Ui.Bos("Bu rotada müşteri yok.", "gelen", null), "Duraklar (durak sırasıyla)");
    }

    static UIElement Teslim(Uygulama app, SayfaBaglami b, Kayit sefer, List<Kayit> musteriler, Dictionary<long, Kayit> teslimler, bool teslimYazar)
    {
        var sid = sefer.Id;
        var mid = Fr.Tamsayi(b.Al("musteri"));
        // The selected customer must be one of this route's active customers. Otherwise the tab
        // shows the list of pending stops.
        var m = musteriler.FirstOrDefault(x => x.Id == mid);
        if (m == null) // seçili müşteri yok: durak sırasıyla bekleyenler, dokununca teslim ekranı
        {
            // A stop counts as pending only when it has no delivery record at all. A delivery with
            // status "kapali_bulundu" or "reddedildi" also removes it from this list.
            var bekleyen = musteriler.Where(x => !teslimler.ContainsKey(x.Id)).ToList();
            var satirlarB = bekleyen.Select(x => { var xid = x.Id;
                return new object[] { x.Metin("durak_sira") + ". " + x.Metin("unvan"), teslimYazar ? Ui.Buton("Teslim et", "ana", "gonder", () => Git(b, sid, "teslim", xid)) : null }; }).ToList();
            return Ui.Kart(Ui.Tablo([new TabloSutunu("Müşteri", Oran: "2*"), new TabloSutunu(string.Empty)], satirlarB, Bos: "Tüm duraklara teslim girildi."), "Teslim bekleyen duraklar");
        }
        // An existing delivery for this customer on this trip is edited in place. Its lines are
        // keyed by product so saving can reuse their ids.
        teslimler.TryGetValue(mid, out var eski);
        var eskiKalem = new Dictionary<long, Kayit>();
        if (eski != null) foreach (var k in app.Kalemler("teslimat", eski.Id)) eskiKalem[k.Tam("urun_id")] = k;

        // Hedef günün siparişidir; müşterinin bir önceki teslimi "dün" olarak gösterilir
        var hedefTeslim = Fr.GununSiparisleri(app, Fr.Gun(sefer["tarih"]), [mid])
            .GetValueOrDefault(mid)?.Adet ?? new Dictionary<long, long>();
        // The previous delivery is the customer's latest one dated strictly before the trip date,
        // on any trip; the higher id wins when dates are equal. Its delivered counts are shown as
        // the "dün" hint.
        var dunTeslim = app.Db.Satir("SELECT `id` FROM `teslimat` WHERE `musteri_id` = ? AND `tarih` < ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1", mid, sefer["tarih"]);
        var dunIade = new Dictionary<long, long>();
        if (dunTeslim != null) foreach (var k in app.Kalemler("teslimat", dunTeslim.Id)) dunIade[k.Tam("urun_id")] = k.Tam("teslim_adet");

        // Rows cover the union of today's order, the previous delivery and the existing lines,
        // without duplicates. Products whose record is not found are skipped in the loop.
        var urunIdleri = hedefTeslim.Keys.Concat(dunIade.Keys).Concat(eskiKalem.Keys).Distinct().ToList();
        var girdiler = new List<(long Urun, long Hedef, TextBox Teslim, TextBox Iade)>();
        var satirlar = new List<object[]>();
        foreach (var uid in urunIdleri)
        {
            var u = app.Bul("urun", uid); if (u == null) continue;
            var hedef = hedefTeslim.GetValueOrDefault(uid);
            // The delivery box starts at the existing line's count, or else at the ordered amount.
            // The return box starts at the existing return, or else 0. Example: 20 ordered and no
            // earlier entry gives boxes of 20 and 0.
            var teslimX = eskiKalem.TryGetValue(uid, out var ek) ? ek.Tam("teslim_adet") : hedef;
            var iadeX = ek?.Tam("iade_adet") ?? 0;
            var (teslimAdim, kutu) = FrGirdi.Adim(teslimX, !teslimYazar);
            var (iadeAdim, ikutu) = FrGirdi.Adim(iadeX, !teslimYazar); // dünkü bayat iade (şoför sayar)
            girdiler.Add((uid, hedef, kutu, ikutu));
            // The row hint reads like "sipariş 20 · dün 18". A product that does not take returns
            // adds a note instead of hiding the return box.
            satirlar.Add([Ui.IkiSatir(u.Metin("ad"), "sipariş " + hedef + (dunIade.TryGetValue(uid, out var dun) ? " · dün " + dun : string.Empty) + (u.Bool("iade_kabul") ? string.Empty : " · iade alınmaz")), teslimAdim, iadeAdim]);
        }

        var bakiye = Fr.MusteriBakiye(app, mid);
        var limit = m.Ondalik("kredi_limiti");
        var yigin = Ui.Dikey(12);
        // The limit and suspension warnings are only shown. Saving itself is not blocked by them
        // here.
        if (limit > 0 && bakiye > limit)
            yigin.Children.Add(Ui.Uyari(string.Format("Kredi limiti aşıldı (bakiye {0} / limit {1}): peşin tahsilat alın ya da yöneticiyi arayın.", Tr.ParaBicim(bakiye), Tr.ParaBicim(limit)), "uyari"));
        if (m.Metin("durum") == "askida")
            yigin.Children.Add(Ui.Uyari("Müşteri borç nedeniyle askıda: teslim yalnızca yönetici onayıyla kaydedilir.", "hata"));
        yigin.Children.Add(Ui.Tablo([new TabloSutunu("Ürün", Oran: "2*"), new TabloSutunu("Teslim", true), new TabloSutunu("Dünkü bayat iade", true)], satirlar, Bos: "Bu müşteri için bugün sipariş yok."));
        var teslimAlan = Ui.Metin("Teslim alan", teslimler.GetValueOrDefault(mid)?.Metin("teslim_alan"));
        var durumS = Ui.Secim("Durum",
            new OrderedDictionary<string, string> { ["teslim_edildi"] = "Teslim edildi", ["kismi"] = "Kısmi teslim", ["kapali_bulundu"] = "Kapalı bulundu", ["reddedildi"] = "Reddedildi" },
            teslimler.GetValueOrDefault(mid)?.MetinVeyaNull("durum") ?? "teslim_edildi");
        var notlar = Ui.Metin("Not", teslimler.GetValueOrDefault(mid)?.Metin("notlar"));
        yigin.Children.Add(Ui.Form((teslimAlan, AlanGenisligi.Yarim), (durumS, AlanGenisligi.Yarim), (notlar, AlanGenisligi.Tam)));
        var iadeNot = app.Goster("musteri", "iade_politikasi", m["iade_politikasi"]) + (m.Metin("iade_politikasi") == "yuzde_limitli" ? " (%" + Tr.SayiKisa(m["iade_limit_yuzde"], 4) + ")" : string.Empty);
        yigin.Children.Add(Ui.Ipucu("İade politikası: " + iadeNot + ". Fiyat ve iskonto müşteri kartından otomatik uygulanır."));
        if (teslimYazar) yigin.Children.Add(Ui.Buton(teslimler.ContainsKey(mid) ? "Teslimi güncelle" : "Teslimi kaydet", "ana", "kaydet", () =>
        {
            // Permission and the fresh trip status are checked again at click time, so a trip
            // closed meanwhile cannot receive deliveries.
            if (!app.Kimlik.Izin("teslimat", "yaz") || app.Bul("sefer", sid)?.Metin("durum") is "sofor_kapatti" or "onaylandi")
            {
                app.Bildir("hata", "Bu işlem için yetkiniz yok ya da sefer kapanmış.");
                return;
            }
            // Only the four listed statuses are accepted; any other selected value is saved as
            // "teslim_edildi".
            var durum = durumS.SeciliDeger is "teslim_edildi" or "kismi" or "kapali_bulundu" or "reddedildi" ? durumS.SeciliDeger : "teslim_edildi";
            var satir = new List<Kayit>();
            foreach (var (uid, hedef, kutu, ikutu) in girdiler)
            {
                // For "kapali_bulundu" or "reddedildi" the delivered count is forced to 0, but the
                // counted returns are still saved. Example: refused with 3 stale items returned
                // saves delivered 0, returned 3.
                var teslim = durum is "kapali_bulundu" or "reddedildi" ? 0 : FrGirdi.Deger(kutu);
                var iade = FrGirdi.Deger(ikutu);
                // A product is saved only if some value is non-zero or it already had a line. An
                // existing line that is zeroed out is therefore still sent with its id, while
                // all-zero new products are left out.
                if (teslim != 0 || iade != 0 || hedef != 0 || eskiKalem.ContainsKey(uid))
                {
                    var kv = new Kayit { ["urun_id"] = uid, ["siparis_adet"] = hedef, ["teslim_adet"] = teslim, ["iade_adet"] = iade };
                    if (eskiKalem.TryGetValue(uid, out var v)) kv["id"] = v.Id;
                    satir.Add(kv);
                }
            }
            // tid is filled inside the lambda passed to Dene and stays 0 if the save fails.
            long tid = 0;
            // Empty "teslim alan" and note texts are stored as null, not as empty strings.
            var veri = new Kayit { ["sefer_id"] = sid, ["musteri_id"] = mid, ["tarih"] = sefer["tarih"], ["durum"] = durum,
                ["teslim_alan"] = Fr.Metin(teslimAlan.Deger) is { Length: > 0 } a ? a : null,
                ["notlar"] = Fr.Metin(notlar.Deger) is { Length: > 0 } n ? n : null };
            // Passing a null id (no earlier delivery) creates a new record; otherwise the existing
            // one is updated.
            if (!KayitIslemleri.Dene(app, () => tid = app.Kaydet("teslimat", veri, eski?.Id, satir))) return;
            app.Bildir("basari", "Teslim kaydedildi: " + app.GorunumAdi("teslimat", tid) + ". Teslim fişini WhatsApp ile gönderebilirsiniz.");
            KayitIslemleri.Duyur("teslimat", tid);
            // Returns to the stops tab with "son" set to the new id, which makes the WhatsApp
            // receipt banner appear.
            Git(b, sid, "duraklar", 0, tid);
        }));
        return Ui.Kart(yigin, m.Metin("unvan") + " — teslim");
    }

    // ---------- Tahsilat ----------

    static IEnumerable<UIElement> Tahsilat(Uygulama app, SayfaBaglami b, Kayit sefer, List<Kayit> musteriler, bool tahsilatYazar)
    {
        var sid = sefer.Id;
        var secili = Fr.Tamsayi(b.Al("musteri"));
        // Without the right to write collections, or on a closed trip, only a notice is shown
        // instead of the form. The list below is shown either way.
        if (tahsilatYazar)
        {
            // Every option label includes that customer's balance, fetched per customer on each
            // render.
            var musteriS = Ui.Secim("Müşteri",
                musteriler.Select(m => new SecimOgesi(m.Id.ToString(Inv), m.Metin("durak_sira") + ". " + m.Metin("unvan") + " — bakiye " + Tr.ParaBicim(Fr.MusteriBakiye(app, m.Id)))),
                secili != 0 ? secili.ToString(Inv) : null, "Seçiniz…", true);
            var tutar = Ui.Para("Tutar (₺)", null, true);
            var sekil = Ui.Secim("Ödeme şekli", new OrderedDictionary<string, string>
            {
                ["nakit"] = "Nakit", ["havale_eft"] = "Havale / EFT", ["kredi_karti"] = "Kredi kartı", ["cek"] = "Çek",
            }, "nakit");
            var kaydet = Ui.Buton("Tahsilatı kaydet", "ana", "para", () =>
            {
                if (!app.Kimlik.Izin("tahsilat", "yaz") || app.Bul("sefer", sid)?.Metin("durum") is "sofor_kapatti" or "onaylandi") { app.Bildir("hata", "Bu işlem için yetkiniz yok ya da sefer kapanmış."); return; }
                // An empty amount field is saved as 0.
                var t = tutar.Deger ?? 0;
                // The customer id comes from the selected option value, and the payment method
                // must be one of the four keys or it becomes "nakit". The date is today's, not the
                // trip date.
                var veri = new Kayit { ["musteri_id"] = Cevir.Tam(musteriS.SeciliDeger), ["tutar"] = t,
                    ["odeme_sekli"] = sekil.SeciliDeger is "nakit" or "havale_eft" or "kredi_karti" or "cek" ? sekil.SeciliDeger : "nakit",
                    ["sefer_id"] = sid, ["tarih"] = Tr.Bugun(), ["aciklama"] = "Sahada tahsilat (" + sefer.Metin("sefer_no") + ")" };
                if (!KayitIslemleri.Dene(app, () => app.Kaydet("tahsilat", veri, null, null, KaydetSecenek.SessizSecenek))) return;
                app.Bildir("basari", "Tahsilat kaydedildi: " + Tr.ParaBicim(t));
                KayitIslemleri.Duyur("tahsilat", 0);
                Git(b, sid, "tahsilat");
            });
            yield return Ui.Kart(Ui.Dikey(12, Ui.Form((musteriS, AlanGenisligi.Tam), (tutar, AlanGenisligi.Yarim), (sekil, AlanGenisligi.Yarim)), kaydet), "Tahsilat al");
        }
        else
            yield return Ui.Kart(Ui.Uyari("Bu seferde tahsilat girişi kapalı.", "bilgi"), "Tahsilat al");

        // Seferin tahsilatları (iptal edilenler rozetle gösterilir)
        var satirlar = app.Listele("tahsilat", new Kosul { ["sefer_id"] = sid }, "id DESC").Select(t =>
        {
            var tid = t.Id;
            UIElement tGoster = !t.Bool("iptal")
                ? FrArayuz.Sag(Tr.ParaBicim(t["tutar"]), false)
                : Ui.Yatay(6, Ui.Yazi(Tr.ParaBicim(t["tutar"]), false, 12.8, false, false), Ui.Rozet("iptal", "gri"));
            // Both the plain and the cancelled amount cells are right-aligned to match the
            // "Tutar:sag" column.
            if (tGoster is FrameworkElement tp) tp.HorizontalAlignment = HorizontalAlignment.Right;
            return new object[] { t.Metin("makbuz_no"), app.GorunumAdi("musteri", t.Tam("musteri_id")),
                Ui.SecimRozeti(app, "tahsilat", "odeme_sekli", t["odeme_sekli"]), tGoster,
                Ui.Buton("Makbuz", "hayalet", "yazdir", () => Gezgin.Yazdir("tahsilat", tid)) };
        }).ToList();
        yield return Ui.Kart(Ui.Tablo(["Makbuz", new TabloSutunu("Müşteri", Oran: "2*"), "Şekil", "Tutar:sag",
            new TabloSutunu(string.Empty)], satirlar, Bos: "Bu seferde tahsilat yok."), "Bu seferin tahsilatları");
    }

    // ---------- Gün sonu (araç tarafı) ----------

    static UIElement GunSonu(Uygulama app, SayfaBaglami b, Kayit sefer, List<Kayit> kalemler, bool kapali, bool seferYazar)
    {
        var sid = sefer.Id;
        // The calculation result gives the lines with expected returns and delivered totals, the
        // expected cash and the tolerance used below.
        var h = Fr.SeferHesap(app, sid, sefer, kalemler);
        var kutular = new Dictionary<long, TextBox>();
        var satirlar = h.Kalemler.Select(k =>
        {
            // The counted box starts at the stored count, or at the expected return if nothing has
            // been counted. Example: 50 loaded and 42 delivered gives an expected, and initial,
            // value of 8.
            var (adim, kutu) = FrGirdi.Adim(k["donen_sayilan"] == null ? k.Tam("donen_beklenen") : k.Tam("donen_sayilan"), !seferYazar);
            kutular[k.Id] = kutu;
            return new object[] { app.GorunumAdi("urun", k.Tam("urun_id")), k.Metin("yuklenen_adet"), k.Metin("teslim_toplam"), FrArayuz.Sag(k.Metin("donen_beklenen"), true), adim, k.Metin("iade_toplanan") };
        }).ToList();

        var yigin = Ui.Dikey(12);
        if (kapali)
        {
            // The approval warning appears only while the trip has onay_gerekli set to 1 and is
            // not yet "onaylandi".
            var onayda = sefer.Tam("onay_gerekli") == 1 && sefer.Metin("durum") != "onaylandi";
            yigin.Children.Add(Ui.Uyari(onayda ? "Sefer kapatıldı; fark tolerans üstünde, yönetici onayı bekleniyor." : "Sefer kapatıldı.", onayda ? "uyari" : "basari"));
        }
        // Cash and piece differences are read from the stored trip record, so they reflect the
        // last close and not the values currently in the boxes. The cash difference turns red only
        // when its absolute value exceeds the tolerance.
        yigin.Children.Add(Ui.Izgara([
            Ui.Istatistik("Beklenen nakit", Tr.ParaBicim(h.BeklenenNakit), "para", "mavi"),
            Ui.Istatistik("Kasa farkı", Tr.ParaBicim(sefer["kasa_farki"]), "terazi", Math.Abs(sefer.Ondalik("kasa_farki")) > h.Tolerans ? "kirmizi" : "gri", "Tolerans " + Tr.ParaBicim(h.Tolerans)),
            Ui.Istatistik("Adet farkı", Tr.SayiBicim(sefer["adet_farki"], 0), "kutu", sefer.Tam("adet_farki") != 0 ? "turuncu" : "gri", Tr.ParaBicim(sefer["fark_tutari"])),
        ], 3, altSinir: 190));
        yigin.Children.Add(Ui.Tablo([new TabloSutunu("Ürün", Oran: "2*"), "Yüklenen:sag", "Teslim:sag", "Dönmesi gereken:sag", new TabloSutunu("Araçta sayılan", true), "Toplanan bayat:sag"],
            satirlar, null, null, "Yükleme listesi boş.", true, null, true));

        if (seferYazar)
        {
            // Until a cash amount has been saved, the field is filled with the expected cash.
            var nakit = Ui.Para("Kasaya teslim edilen nakit (₺)", sefer["teslim_edilen_nakit"] == null ? h.BeklenenNakit : sefer.Ondalik("teslim_edilen_nakit"), false);
            var km = Ui.Sayi("Dönüş km", sefer["bitis_km"] != null ? sefer.Ondalik("bitis_km") : null, 0);
            yigin.Children.Add(Ui.Form((nakit, AlanGenisligi.Yarim), (km, AlanGenisligi.Yarim)));

            yigin.Children.Add(Ui.Buton("Gün sonunu kapat", "ana", "kilit", () =>
            {
                // The status is read fresh, as on loading, so a trip closed or approved in another
                // session is not closed again.
                if (!app.Kimlik.Izin("sefer", "yaz") || app.Bul("sefer", sid)?.Metin("durum") is "sofor_kapatti" or "onaylandi") { app.Bildir("hata", "Bu işlem için yetkiniz yok ya da sefer kapanmış."); return; }
                // Each line keeps its id, product and loaded count, and only the counted return is
                // taken from its box.
                var satir = kalemler.Select(k => new Kayit { ["id"] = k.Id, ["urun_id"] = k["urun_id"], ["yuklenen_adet"] = k["yuklenen_adet"], ["donen_sayilan"] = FrGirdi.Deger(kutular[k.Id]) }).ToList();
                // The status becomes "sofor_kapatti", which makes the trip read-only on the next
                // render. A blank cash field saves 0 and a blank odometer saves null.
                var ust = new Kayit { ["durum"] = "sofor_kapatti", ["teslim_edilen_nakit"] = nakit.Deger ?? 0, ["bitis_km"] = km.Deger != null ? (long)km.Deger : null };
                if (!KayitIslemleri.Dene(app, () => app.Kaydet("sefer", ust, sid, satir))) return;
                // The trip is read again after saving so that the message uses the stored approval
                // flag and differences.
                var d = app.Bul("sefer", sid);
                if (d.Tam("onay_gerekli") == 1)
                    app.Bildir("uyari", "Gün sonu kapatıldı; fark tolerans üstünde (kasa farkı " + Tr.ParaBicim(d["kasa_farki"]) + ", adet farkı " + d.Tam("adet_farki") + "). Sefer yönetici onayına düştü.");
                else
                    app.Bildir("basari", "Gün sonu kapatıldı; adet ve kasa uyumlu.");
                KayitIslemleri.Duyur("sefer", sid);
                Git(b, sid, "gunsonu");
            }));
        }
        // Hint text that explains how the expected returns, the difference and the expected cash
        // shown in this tab are related.
        yigin.Children.Add(Ui.Ipucu("Dönmesi gereken = yüklenen − teslim edilen. Fark = dönmesi gereken − araçta sayılan. Beklenen nakit bu seferdeki nakit tahsilatların toplamıdır. Adet farkı tutarı ya da kasa farkı toleransı aşarsa sefer yönetici onayına düşer."));
        return Ui.Kart(yigin, "Gün sonu sayımı ve kasa teslimi");
    }
}
