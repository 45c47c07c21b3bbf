/*
 * Builds WPF pieces for the bakery module's screens. Small factories wrap Ui helpers with fixed
 * margins, widths and alignment. Summary panels sit above record details for customers, products,
 * raw materials, lots, recipes, plans, custom orders, trips and deliveries, and there are
 * dashboard cards. Each summary takes the loaded record and the Uygulama instance, reads extra
 * figures through app.Listele, app.Bul, app.Kalemler or SQL on app.Db, then assembles statistic
 * grids, tables and warnings, reusing helpers such as Bag, Sag and WaButon. Clicks lead elsewhere
 * through Gezgin callbacks, or through Ileti.Baglanti for WhatsApp links. The class holds no
 * fields, so every call builds fresh elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;

namespace FirinRota;

/// <summary>Fırın modülünün ortak arayüz parçaları: filtre ve alan yardımcıları, detay özetleri ve pano kartları.</summary>
public static class FrArayuz
{
    /// <summary>
    /// Lays the given elements out in a wrapping row inside a card; callers may pass null for
    /// optional parts such as a missing WhatsApp button.
    /// </summary>
    public static Border Filtre(params UIElement[] ogeler)
    {
        var panel = new WrapPanel();
        foreach (var o in ogeler)
        {
            // Null entries are skipped rather than added, so conditional elements can be written
            // inline in the argument list.
            if (o == null) continue;
            // Any margin or vertical alignment the element already had is overwritten, giving
            // every filter control the same spacing and centering.
            if (o is FrameworkElement f) { f.Margin = new Thickness(0, 4, 10, 4); f.VerticalAlignment = VerticalAlignment.Center; }
            panel.Children.Add(o);
        }
        return Ui.Kart(panel);
    }

    public static TextBlock Etiket(string metin)
    {
        var etiket = Ui.Yazi(metin, ikinci: false, boyut: 13, kalin: true);
        etiket.VerticalAlignment = VerticalAlignment.Center;
        return etiket;
    }

    /// <summary>yyyy-MM-dd biçimli tarihle açılan tarih kutusu.</summary>
    public static TarihAlani TarihKutusu(string tarih, double genislik = 150)
    {
        // The incoming yyyy-MM-dd text is turned into a date object by Fr.TarihNesne before the
        // box is created.
        var alan = Ui.Tarih(null, Fr.TarihNesne(tarih), false, null, null);
        alan.Width = genislik;
        return alan;
    }

    /// <summary>
    /// Formats with the invariant culture so the result is always yyyy-MM-dd regardless of the
    /// user's locale; when the box holds no DateTime the caller's default comes back unchanged.
    /// </summary>
    public static string TarihMetni(TarihAlani t, string varsayilan)
        => t.Deger is DateTime d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : varsayilan;

    public static SecimAlani Secim(IEnumerable<KeyValuePair<string, string>> secenekler, string secili, string bosEtiket, double genislik = 200)
    {
        // The selection field is created with the given options, the selected key and the label
        // for the empty choice, then given the requested width.
        var alan = Ui.Secim(null, secenekler, secili, bosEtiket, false, null, null, null);
        alan.Width = genislik;
        return alan;
    }

    /// <summary>Sağa yaslı metin.</summary>
    public static TextBlock Sag(string metin, bool kalin = false)
    {
        var t = Ui.Yazi(metin, ikinci: false, boyut: 12.8, kalin: kalin);
        t.HorizontalAlignment = HorizontalAlignment.Right;
        return t;
    }

    public static Border SagRozet(string metin, string renk)
    {
        var rozet = Ui.Rozet(metin, renk, true);
        rozet.HorizontalAlignment = HorizontalAlignment.Right;
        return rozet;
    }

    public static TextBlock Renkli(string metin, string firca, bool sag = false)
    {
        var t = Ui.Yazi(metin, boyut: 12.8);
        // A resource reference rather than a fixed brush, so the text colour is looked up by key
        // and follows a resource change at run time.
        t.SetResourceReference(TextBlock.ForegroundProperty, firca);
        if (sag) t.HorizontalAlignment = HorizontalAlignment.Right;
        return t;
    }

    /// <summary>
    /// Produces a link-style button that opens the record with the given id in the view named by v
    /// when clicked.
    /// </summary>
    public static Button Bag(string metin, string v, long id)
        => Ui.Baglanti(metin, () => Gezgin.Ac(v, id));

    /// <summary>
    /// Passes the action and the application through to KayitIslemleri.Dene unchanged.
    /// </summary>
    public static bool Dene(Uygulama app, Action islem) => KayitIslemleri.Dene(app, islem);

    /// <summary>WhatsApp bağlantısını açan buton; adres yoksa buton yok.</summary>
    public static Button? WaButon(string etiket, string? adres, string tur = "hayalet")
        => adres == null ? null : Ui.Buton(etiket, tur, "whatsapp", () => Ileti.Baglanti(adres));

    /// <summary>Detayın üstüne gömülen müşteri özeti: bakiye, vadesi geçen tutar, bayat iade oranı ve son cari hareketler.</summary>
    public static UIElement MusteriOzeti(Kayit k, Uygulama app)
    {
        var mid = k.Id;
        // Ageing is computed against today's date; only its overdue amount is used below.
        var y = Fr.Yaslandirma(app, k, Tr.Bugun());
        // Sums delivered and returned counts for this customer over the last 28 days from today,
        // across all delivery lines joined to their delivery header.
        var iade = app.Db.Satir("SELECT SUM(k.`teslim_adet`) AS te, SUM(k.`iade_adet`) AS ia FROM `teslimat_kalem` k JOIN `teslimat` t ON t.`id` = k.`teslimat_id` WHERE t.`musteri_id` = ? AND t.`tarih` >= ?",
            mid, Tr.TarihEkle(Tr.Bugun(), -28, "day"));
        // A missing row gives zero delivered, which keeps the next line out of the division.
        var te = iade?.Tam("te") ?? 0;
        // Divides as decimal, not integer, so small ratios survive: 14 returned out of 200
        // delivered gives 14 / 200 * 100 = 7.0; with nothing delivered the rate is 0.
        var iadeOran = te > 0 ? (iade?.Tam("ia") ?? 0) / (decimal)te * 100 : 0m;
        var limit = k.Ondalik("kredi_limiti");
        var bakiye = k.Ondalik("bakiye");
        var ozet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Bakiye", Tr.ParaBicim(bakiye), "cuzdan", limit > 0 && bakiye > limit ? "kirmizi" : "mavi", limit > 0 ? "Limit: " + Tr.ParaBicim(limit) : "Limit yok"),
            Ui.Istatistik("Vadesi geçen", Tr.ParaBicim(y.VadesiGecen), "uyari", y.VadesiGecen > 0 ? "kirmizi" : "gri", "Vade " + k.Tam("vade_gun") + " gün"),
            Ui.Istatistik("Bayat iade (28 gün)", "%" + Tr.SayiBicim(iadeOran, 1),
                "yenile", iadeOran > app.SektorAyarOndalik("hedef_iade", 8) ? "turuncu" : "yesil", app.Goster("musteri", "iade_politikasi", k["iade_politikasi"]))
        }, 2, 10, 0);

        var hareketler = Fr.CariHareketler(app, mid);
        // Reversed before taking 15, so the table shows the last fifteen entries of the order
        // CariHareketler returns, with the latest at the top.
        hareketler.Reverse();
        var son = hareketler.Take(15).ToList();
        var ekstre = Ui.Tablo(["Tarih", "Hareket", "Belge", "Borç:sag", "Alacak:sag", "Bakiye:sag"],
            son.Select(x => new object[] { Tr.TarihBicim(x.Tarih), x.Tur, Bag(x.Belge, x.V, x.Id), x.Borc > 0 ? Tr.ParaBicim(x.Borc) : "", x.Alacak > 0 ? Tr.ParaBicim(x.Alacak) : "", Ui.Kalin(Tr.ParaBicim(x.Bakiye)) }).ToList(),
            bos: "Cari hareket yok.", altSatir: true);
        // If Fr.Wa yields no link for the phone, WaButon returns null and no notify button is
        // produced.
        var waEkstre = Fr.Wa(k.Metin("telefon"), "Sayın " + k.Metin("unvan") + ", " + Tr.TarihBicim(Tr.Bugun()) + " itibarıyla cari bakiyeniz " + Tr.ParaBicim(bakiye) + ". " + app.Ayar("firma_adi"));
        var cari = Ui.Dikey(10, WaButon("Bakiyeyi WhatsApp ile bildir", waEkstre), ekstre);
        return Ui.Dikey(14, Ui.Bolum("Cari özet", ozet), Ui.Bolum("Cari ekstre (son 15 hareket)", cari));
    }

    /// <summary>Detayın üstüne gömülen ürün özeti: birim maliyet, brüt marj, hamur gramajı, alerjenler ve etiket uyarısı.</summary>
    public static UIElement UrunOzeti(Kayit k, Uygulama app)
    {
        // The active recipe decides whether a unit cost is shown; without one the cost cell is a
        // dash.
        var recete = Fr.AktifRecete(app, k.Id);
        // Kept nullable so a missing margin shows a dash instead of 0.
        decimal? marj = k["kar_marji"] != null ? k.Ondalik("kar_marji") : null;
        var hedefMarj = app.SektorAyarOndalik("hedef_marj", 25);
        var ozet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Birim maliyet", recete != null ? Tr.ParaBicim(k["birim_maliyet"]) : "—", "hesap", "mavi", recete != null ? "Reçete: " + recete.Metin("ad") : "Aktif reçete yok"),
            Ui.Istatistik("Brüt marj", marj == null ? "—" : "%" + Tr.SayiBicim(marj, 1), "artis", marj < hedefMarj ? "kirmizi" : "yesil", "Hedef %" + Tr.SayiKisa(hedefMarj)),
            Ui.Istatistik("Hamur gramajı", Tr.SayiBicim(k["hamur_gramaj"], 1) + " g", "olcu", "turuncu", "Pişme kaybı %" + Tr.SayiKisa(k["pisme_kaybi_yuzde"]))
        }, 2, 10, 0);
        var alerjen = Fr.AlerjenAdlari(k["alerjenler"]);
        var icerik = Ui.Dikey(10, ozet, Ui.ZenginYazi(("Alerjenler: ", true), alerjen.Length > 0 ? alerjen : "Tanımlı alerjen yok"));
        // Packaged products with an empty ingredients field get a warning that the label cannot be
        // printed.
        if (k.Bool("ambalajli") && Fr.Metin(k["icindekiler"]) == "") icerik.Children.Add(Ui.Uyari("Ambalajlı üründe içindekiler boş: etiket basılamaz."));
        if (recete != null)
        {
            // The recipe id is copied into a local so the button callback captures the value.
            var rid = recete.Id;
            icerik.Children.Add(Ui.Buton("Reçeteyi aç", "hayalet", "kitap", () => Gezgin.Ac("recete", rid)));
        }
        return Ui.Bolum("Maliyet ve etiket", icerik);
    }

    /// <summary>Detayın üstüne gömülen hammadde özeti: stok, günlük tüketim, yeterlilik ve SKT sırasıyla stoktaki lotlar.</summary>
    public static UIElement HammaddeOzeti(Kayit k, Uygulama app)
    {
        // Only lots with stock remaining, earliest expiry first, at most 20 rows, which gives the
        // FIFO / expiry order named in the section title.
        var lotlar = app.Listele("hammadde_lot", new Kosul { ["hammadde_id"] = k.Id, ["kalan_miktar >"] = 0 }, "skt ASC", 20);
        var satirlar = lotlar.Select(l => new object[]
        {
            Bag(l.Metin("lot_no"), "hammadde_lot", l.Id), Tr.TarihBicim(l["tarih"]), Tr.TarihBicim(l["skt"]), Tr.SayiBicim(l["kalan_miktar"]), Tr.ParaBicim(l["birim_fiyat"])
        }).ToList();
        var gunluk = Fr.HammaddeGunlukTuketim(app, k.Id);
        // A null coverage value shows as a dash; for a null value the check yeter < 3 is false, so
        // that card stays green.
        var yeter = k["yeter_gun"] != null ? k.Ondalik("yeter_gun") : (decimal?)null;
        var ozet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Stok", Tr.SayiBicim(k["stok_miktari"]) + " " + k.Metin("birim"), "depo",
                k.Ondalik("stok_miktari") <= k.Ondalik("kritik_stok") ? "kirmizi" : "mavi", "Kritik: " + Tr.SayiBicim(k["kritik_stok"])),
            Ui.Istatistik("Günlük tüketim (14 gün)", Tr.SayiBicim(gunluk) + " " + k.Metin("birim"), "grafik", "turuncu"),
            Ui.Istatistik("Kaç gün yeter", yeter == null ? "—" : Tr.SayiBicim(yeter, 1), "saat", yeter < 3 ? "kirmizi" : "yesil")
        }, 2, 10, 0);
        var tablo = Ui.Tablo(["Lot", "Giriş", "SKT", "Kalan:sag", "Fiyat:sag"], satirlar, bos: "Stokta lot yok.", altSatir: true);
        return Ui.Bolum("Stoktaki lotlar (FIFO / SKT sırası)", Ui.Dikey(10, ozet, tablo));
    }

    /// <summary>Lotun geriye dönük izlenebilirliği: hangi üretime/ürüne gitti.</summary>
    public static UIElement LotKullanimi(Kayit l, Uygulama app)
    {
        // The 30 most recent consumption records of this lot, newest first, each naming the plan,
        // product and batch that used it.
        var kullanan = app.Listele("lot_tuketim", new Kosul { ["hammadde_lot_id"] = l.Id }, "tarih DESC", 30);
        var rows = kullanan.Select(t => new object[]
        {
            Tr.TarihBicim(t["tarih"]), app.GorunumAdi("uretim_plani", t.Tam("uretim_plani_id")), app.GorunumAdi("urun", t.Tam("urun_id")),
            t.Metin("parti_no"), Tr.SayiBicim(t["miktar"], 3)
        }).ToList();
        // Copied into a local so the recall-report callback captures the lot id.
        var lid = l.Id;
        var tablo = Ui.Tablo(["Tarih", "Plan", "Ürün", "Parti", "Miktar:sag"], rows,
            bos: "Bu lot henüz üretimde kullanılmadı.", altSatir: true);
        // The recall button opens the traceability report with this lot as its parameter.
        var geriCagir = Ui.Buton("Geri çağırma raporu", "hayalet", "ara", () => Gezgin.Rapor("izlenebilirlik", new { lot = lid }));
        return Ui.Bolum("Üretimde kullanım", Ui.Dikey(10, geriCagir, tablo));
    }

    /// <summary>Detayın üstüne gömülen reçete özeti: fırıncı yüzdesi, karıcı partisine ölçeklenmiş miktarlar, satır maliyeti ve alerjenler.</summary>
    public static UIElement ReceteOlcegi(Kayit r, Uygulama app)
    {
        var refun = r.Ondalik("referans_un_kg");
        var kapasite = r.Ondalik("karici_kapasite_un_kg");
        // Scale factor from the reference flour amount to the mixer's capacity, e.g. capacity 25
        // kg over reference 10 kg gives 2.5, so a 6 kg line becomes 15.00; if either is zero the
        // factor is 0 and the scaled column shows a dash.
        var olcek = refun > 0 && kapasite > 0 ? kapasite / refun : 0m;
        var rows = new List<object[]>();
        foreach (var kv in app.Kalemler("recete", r.Id))
        {
            // One lookup per recipe line; if the raw material is not found, its name and unit come
            // out empty.
            var hamm = app.Bul("hammadde", kv.Tam("hammadde_id"));
            var birim = hamm?.Metin("birim") ?? "";
            rows.Add(new object[]
            {
                hamm?.Metin("ad") ?? "", Tr.SayiBicim(kv["miktar"], 3) + " " + birim,
                kv["firinci_yuzdesi"] == null ? "—" : (object)Sag("%" + Tr.SayiBicim(kv["firinci_yuzdesi"], 1), true),
                olcek != 0 ? Tr.SayiBicim(kv.Ondalik("miktar") * olcek, 2) + " " + birim : "—",
                Tr.ParaBicim(kv["satir_maliyet"])
            });
        }
        var tablo = Ui.Tablo(["Hammadde", "Reçete miktarı:sag", "Fırıncı %:sag", $"Karıcı partisi ({Tr.SayiKisa(kapasite)} kg un):sag", "Satır maliyeti:sag"], rows, bos: "Kayıt bulunamadı.", altSatir: true);
        var alerjen = Fr.AlerjenAdlari(r["alerjenler"]);
        return Ui.Bolum("Fırıncı yüzdesi ve karıcı ölçeği",
            Ui.Dikey(8, tablo, Ui.Ipucu("Alerjenler: " + (alerjen.Length > 0 ? alerjen : "—") + " (ürüne otomatik geçer).")));
    }

    /// <summary>Detayın üstüne gömülen plan özeti: talep dökümü, hamur hesabı ve hammadde ihtiyacı.</summary>
    public static UIElement PlanOzeti(Kayit p, Uygulama app)
    {
        var talep = new List<object[]>();
        // Collects product id and planned count pairs for the raw material requirement
        // calculation; a product listed twice stays as two pairs.
        var sip = new List<KeyValuePair<long, long>>();
        foreach (var kv in app.Kalemler("uretim_plani", p.Id))
        {
            sip.Add(new KeyValuePair<long, long>(kv.Tam("urun_id"), kv.Tam("planlanan_adet")));
            talep.Add(new object[]
            {
                app.GorunumAdi("urun", kv.Tam("urun_id")), kv.Metin("siparis_adet"), kv.Metin("sabit_adet"), kv.Metin("ozel_adet"),
                kv.Metin("tezgah_tahmin"), kv.Metin("devreden"), kv.Metin("onerilen_adet"), Sag(kv.Metin("planlanan_adet"), true),
                kv.Metin("tepsi_sayisi"), Tr.SayiBicim(kv["hamur_kg"], 1), Ui.SecimRozeti(app, "uretim_plani_kalem", "gramaj_durumu", kv["gramaj_durumu"])
            });
        }
        var talepTablo = Ui.Tablo(["Ürün", "Günlük sip.:sag", "Sabit:sag", "Özel:sag", "Tezgah:sag", "Devreden:sag", "Önerilen:sag", "Planlanan:sag", "Tepsi:sag", "Hamur kg:sag", "Gramaj"], talep, bos: "Kayıt bulunamadı.", altSatir: true);

        // Requirement is computed from the planned counts, not from the suggested or ordered
        // counts shown in the table.
        var ihtiyac = Fr.HammaddeIhtiyaci(app, sip);
        var iRows = new List<object[]>();
        foreach (var kv in ihtiyac.Hammadde)
        {
            var hm = app.Bul("hammadde", kv.Key);
            // For each raw material, sums what has already been deducted from lots for this plan,
            // one query per material, with COALESCE turning no rows into 0.
            var tuketilen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar`),0) FROM `lot_tuketim` WHERE `uretim_plani_id` = ? AND `hammadde_id` = ?", p.Id, kv.Key);
            iRows.Add(new object[]
            {
                hm?.Metin("ad") ?? "", Tr.SayiBicim(kv.Value, 2) + " " + hm?.Metin("birim"), Tr.SayiBicim(tuketilen, 2), Tr.SayiBicim(hm?["stok_miktari"] ?? 0, 2)
            });
        }
        var iTablo = Ui.Tablo(["Hammadde", "Plan ihtiyacı:sag", "Lotlardan düşülen:sag", "Güncel stok:sag"], iRows, bos: "Reçeteli ürün yok.", altSatir: true);
        var eksik = Ui.Dikey(8, iTablo);
        // A stock note, when present, is inserted above the requirement table.
        if (!Cevir.Bos(p["stok_notu"])) eksik.Children.Insert(0, Ui.Ipucu(p.Metin("stok_notu")));
        return Ui.Dikey(14,
            Ui.Bolum("Talep dökümü ve hamur hesabı", talepTablo),
            Ui.Bolum("Hammadde", eksik));
    }

    /// <summary>Detayın üstüne gömülen sipariş özeti: kapora, kapasite ve alerji uyarıları ile WhatsApp butonları; gösterecek bir şey yoksa null.</summary>
    public static UIElement? OzelSiparisOzeti(Kayit o, Uygulama app)
    {
        // Warnings and buttons collect here; the method returns null when nothing was added.
        var rozetler = Ui.Dikey(8);
        var durum = o.Metin("durum");
        var butonlar = Ui.Yatay(8);
        // Only in the "hazir" state: a ready message with the remaining amount, added only when a
        // WhatsApp link could be built.
        if (durum == "hazir") { var w = Fr.Wa(o.Metin("telefon"), "Merhaba " + o.Metin("musteri_adi") + ", " + o.Metin("siparis_no") + " numaralı pasta siparişiniz hazır. Kalan tutar: " + Tr.ParaBicim(o["kalan"]) + ". " + app.Ayar("firma_adi")); if (w != null) butonlar.Children.Add(WaButon("“Siparişiniz hazır” WhatsApp", w, "basari")); }
        // Only after delivery: a follow-up message referring to the earlier delivery date.
        if (durum == "teslim_edildi") { var w = Fr.Wa(o.Metin("telefon"), "Merhaba " + o.Metin("musteri_adi") + ", geçen yıl " + Tr.TarihBicim(o["teslim_tarihi"]) + " tarihinde pastanızı hazırlamıştık. Bu yıl da özel gününüz için sipariş almak isteriz. " + app.Ayar("firma_adi")); if (w != null) butonlar.Children.Add(WaButon("Yıldönümü hatırlatması (WhatsApp)", w)); }
        var minKapora = app.SektorAyarOndalik("min_kapora", 30);
        // Minimum deposit is the total times the setting over 100: a total of 2000 with min_kapora
        // 30 gives 600.
        if (durum == "onay_bekliyor") rozetler.Children.Add(Ui.Uyari("Onay için gereken asgari kapora: " + Tr.ParaBicim(o.Ondalik("toplam_tutar") * minKapora / 100) + " (%" + Tr.SayiKisa(minKapora) + ")."));
        if (o.Bool("kapasite_asimi")) rozetler.Children.Add(Ui.Uyari("Bu teslim gününde atölye kişilik kapasitesi aşılıyor; ek personel ya da teslim saati planlayın."));
        // Shown if either the excluded allergens or the allergy note is filled; Trim drops the
        // joining space when one of them is empty.
        if (!Cevir.Bos(o["istenmeyen_alerjenler"]) || Fr.Metin(o["alerji_notu"]) != "") rozetler.Children.Add(Ui.Uyari("Alerji: " + (Fr.AlerjenAdlari(o["istenmeyen_alerjenler"]) + " " + o.Metin("alerji_notu")).Trim(), "hata"));
        // Buttons go in as one horizontal row, after all warnings.
        if (butonlar.Children.Count > 0) rozetler.Children.Add(butonlar);
        return rozetler.Children.Count > 0 ? rozetler : null;
    }

    /// <summary>Sefer özetindeki mutabakat ızgarası: beklenen/teslim nakit, kasa ve adet farkı + onay kuralı uyarısı.</summary>
    public static UIElement SeferOzeti(Kayit s, Uygulama app)
    {
        var sid = s.Id;
        var ozet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Beklenen nakit", Tr.ParaBicim(s["beklenen_nakit"]), "para", "mavi"),
            Ui.Istatistik("Teslim edilen nakit", s["teslim_edilen_nakit"] == null ? "—" : Tr.ParaBicim(s["teslim_edilen_nakit"]), "cuzdan", "yesil"),
            Ui.Istatistik("Kasa farkı", Tr.ParaBicim(s["kasa_farki"]), "terazi", Math.Abs(s.Ondalik("kasa_farki")) > 0.009m ? "kirmizi" : "gri"),
            Ui.Istatistik("Adet farkı", Tr.SayiBicim(s["adet_farki"], 0) + " adet", "kutu", s.Tam("adet_farki") != 0 ? "turuncu" : "gri", Tr.ParaBicim(s["fark_tutari"]))
        }, 2, 10, 0);
        var icerik = Ui.Dikey(10);
        // The approval warning appears only while the flag is 1 and the trip is not yet in the
        // approved state.
        if (s.Tam("onay_gerekli") == 1 && s.Metin("durum") != "onaylandi")
            icerik.Children.Add(Ui.Uyari("Fark tolerans üstünde: sefer yalnızca yönetici onayı ve onay notuyla \"Mutabakat onaylandı\" yapılabilir."));
        icerik.Children.Add(ozet);
        // The button opens the driver screen focused on this trip.
        icerik.Children.Add(Ui.Buton("Şoför ekranı", "hayalet", "telefon", () => Gezgin.Sayfa("sofor-ekrani", new { sefer = sid })));
        return Ui.Bolum("Sefer mutabakatı", icerik);
    }

    /// <summary>Teslimat özetindeki limit uyarısı + teslim fişi butonu + iade politikası ipucu.</summary>
    public static UIElement TeslimatOzeti(Kayit t, Uygulama app)
    {
        // The customer may be missing; then the limit text shows 0, no WhatsApp button is made and
        // the policy text is empty.
        var m = app.Bul("musteri", t.Tam("musteri_id"));
        var ust = Ui.Dikey(8);
        if (t.Bool("limit_asimi"))
            ust.Children.Add(Ui.Uyari("Bu teslimle müşterinin kredi limiti (" + Tr.ParaBicim(m?["kredi_limiti"] ?? 0) + ") aşıldı: peşin tahsilat ya da yönetici onayı gerekir."));
        var tel = m != null ? Fr.Wa(m.Metin("telefon"), Fr.TeslimMesaji(app, t)) : null;
        var wa = WaButon("Teslim fişini WhatsApp ile gönder", tel, "basari");
        if (wa != null) ust.Children.Add(wa);
        // The percentage limit is appended only for the "yuzde_limitli" policy, e.g. "(%10)".
        var politika = m != null ? app.Goster("musteri", "iade_politikasi", m["iade_politikasi"]) + (m.Metin("iade_politikasi") == "yuzde_limitli" ? " (%" + Tr.SayiKisa(m["iade_limit_yuzde"]) + ")" : "") : "";
        ust.Children.Add(Ui.Ipucu("İade politikası: " + politika));
        return ust;
    }

    /// <summary>Pano: bugünün seferleri (tıklanınca şoför ekranında ilgili sefer açılır).</summary>
    public static UIElement PanoSeferler(Uygulama app)
    {
        var kosul = new Kosul { ["tarih"] = Tr.Bugun() };
        if (Fr.Rol(app) == "sofor") kosul["sofor"] = Fr.KullaniciId(app); // şoför yalnız kendi seferini görür
        var seferler = app.Listele("sefer", kosul, "rota_id ASC");
        // Empty state for no trips today; the prepare button is offered only to users with the
        // production role.
        if (seferler.Count == 0) return Ui.Bos("Bugün için sefer açılmamış.", "kamyon", Fr.Rolde(app, "uretim") ? Ui.Buton("Bugünün seferlerini hazırla", "ikincil", "kamyon", () => Gezgin.Sayfa("sofor-ekrani", null)) : null);
        var rows = seferler.Select(f =>
        {
            // Counts the route's non-passive customers, with a null status treated as active; this
            // runs one query per trip row.
            var duraklar = app.Db.DegerTam("SELECT COUNT(*) FROM `musteri` WHERE `rota_id` = ? AND COALESCE(`durum`,'aktif') <> 'pasif'", f.Tam("rota_id"));
            // Trips needing approval show the expected cash next to a red badge instead of plain
            // right-aligned text.
            UIElement nakit = f.Tam("onay_gerekli") == 1
                ? Ui.Yatay(6, Ui.Yazi(Tr.ParaBicim(f["beklenen_nakit"])), Ui.Rozet("onay gerekli", "kirmizi", true))
                : Sag(Tr.ParaBicim(f["beklenen_nakit"]), false);
            // Forces right alignment on both variants so the column lines up.
            if (nakit is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Right;
            return new object[]
            {
                app.GorunumAdi("rota", f.Tam("rota_id")), app.KullaniciAdi(f.Tam("sofor")), Ui.SecimRozeti(app, "sefer", "durum", f["durum"]),
                f.Tam("teslim_durak") + " / " + duraklar,
                nakit
            };
        }).ToList();
        // The row click index maps straight to seferler[i] because rows were built from seferler
        // in the same order.
        return Ui.Tablo(["Rota", "Şoför", "Durum", "Durak:sag", "Nakit:sag"], rows, null, i => Gezgin.Sayfa("sofor-ekrani", new { sefer = seferler[i].Id }), "Kayıt bulunamadı.");
    }

    /// <summary>Pano: son 14 günün ürün bazlı bayat iade oranı (iade analizine bağlantı).</summary>
    public static UIElement PanoIade(Uygulama app)
    {
        var bas = Tr.TarihEkle(Tr.Bugun(), -14, "day");
        // Delivered and returned totals per product since 14 days ago, across all customers.
        var rows = app.Db.Satirlar("SELECT k.`urun_id`, SUM(k.`teslim_adet`) AS te, SUM(k.`iade_adet`) AS ia FROM `teslimat_kalem` k JOIN `teslimat` t ON t.`id` = k.`teslimat_id` WHERE t.`tarih` >= ? GROUP BY k.`urun_id`", bas);
        var hedef = app.SektorAyarOndalik("hedef_iade", 8);
        var liste = new List<(string Urun, decimal Oran, long Iade)>();
        long te = 0, ia = 0;
        foreach (var r in rows)
        {
            // Overall totals include every product, even those with nothing delivered, so the
            // general rate is weighted by volume rather than averaged.
            te += r.Tam("te"); ia += r.Tam("ia");
            // Per-product rates exclude products with zero delivered, avoiding division by zero.
            if (r.Tam("te") > 0) liste.Add((app.GorunumAdi("urun", r.Tam("urun_id")), r.Tam("ia") / (decimal)r.Tam("te") * 100, r.Tam("ia")));
        }
        // If no product had deliveries, the empty state replaces the whole card.
        if (liste.Count == 0) return Ui.Bos("Son 14 günde teslimat yok.", "grafik");
        // Weighted example: 10 of 100 and 6 of 300 give 16 / 400 = 4.0%, not the 6% mean of 10%
        // and 2%.
        var genel = te > 0 ? ia / (decimal)te * 100 : 0m;
        return Ui.Dikey(10,
            Ui.ZenginYazi("Genel bayat iade oranı: ", ("%" + Tr.SayiBicim(genel, 1), true), " (hedef %" + Tr.SayiKisa(hedef) + ")"),
            Ui.Tablo(["Ürün", "İade adet:sag", "Oran:sag"],
                liste.OrderByDescending(x => x.Oran).Take(5).Select(x => new object[] { x.Urun, Tr.SayiBicim(x.Iade, 0), SagRozet("%" + Tr.SayiBicim(x.Oran, 1), x.Oran > hedef ? "kirmizi" : "yesil") }).ToList()),
            Ui.Buton("İade analizi", "hayalet", "grafik", () => Gezgin.Rapor("iade-analizi")));
    }

    /// <summary>Pano atölye takvimi: önümüzdeki 7 günün özel sipariş yükü ("X/Y kişi" + ilerleme çubuğu); gün satırı tıklanınca o günün özel siparişleri listelenir.</summary>
    public static UIElement PanoAtolye(Uygulama app)
    {
        // The capacity is clamped to at least 1 so the load ratio below never divides by zero.
        var kapasite = Math.Max(1L, app.SektorAyarTam("gunluk_kisi_kapasitesi", 150));
        var atolye = Ui.Dikey(4);
        var bugun = Tr.Bugun();
        // Seven rows, starting with today (offset 0) up to six days ahead.
        for (var sira = 0; sira < 7; sira++)
        {
            var tarih = Tr.TarihEkle(bugun, sira, "day");
            // Cancelled orders are excluded from both the person total and the order count.
            var kisi = app.Db.DegerTam("SELECT COALESCE(SUM(`kisi_sayisi`),0) FROM `ozel_siparis` WHERE `teslim_tarihi` = ? AND `durum` <> 'iptal'", tarih);
            var adet = app.Db.DegerTam("SELECT COUNT(*) FROM `ozel_siparis` WHERE `teslim_tarihi` = ? AND `durum` <> 'iptal'", tarih);
            // Percentage rounded away from zero and capped at 100 for the bar: 75 of 150 is 50,
            // 160 of 150 is 107 and becomes 100.
            var oran = Math.Min(100L, (long)Math.Round(kisi / (double)kapasite * 100, MidpointRounding.AwayFromZero));
            // Red only when over capacity, orange from 80% upward, so 119 of 150 (79%) is green
            // and 120 (80%) is orange.
            var firca = kisi > kapasite ? "kirmizi" : oran >= 80 ? "turuncu" : "yesil";
            // A transparent background, unlike a null one, makes the empty parts of the grid
            // respond to mouse clicks, so the whole row is clickable.
            var satir = new Grid { Margin = new Thickness(0, 2, 0, 2), Background = Brushes.Transparent };
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 60 });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Day label from the day-name table indexed by the date's day code, followed by day
            // and month.
            var gunMetni = Ui.Yazi(Fr.GunAd[Fr.GunKodu(tarih)] + " " + Fr.TarihNesne(tarih).ToString("dd.MM", CultureInfo.InvariantCulture),
                ikinci: false, boyut: 12.8, kalin: true);
            gunMetni.VerticalAlignment = VerticalAlignment.Center;
            satir.Children.Add(gunMetni);
            var cubuk = Ui.IlerlemeCubugu(oran / 100.0, firca, 10);
            cubuk.VerticalAlignment = VerticalAlignment.Center;
            cubuk.Margin = new Thickness(8, 0, 12, 0);
            Grid.SetColumn(cubuk, 1);
            satir.Children.Add(cubuk);
            var doluluk = Ui.Yazi(adet + " sipariş · " + kisi + "/" + kapasite + " kişi", ikinci: true, boyut: 12.5);
            doluluk.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(doluluk, 2);
            satir.Children.Add(doluluk);
            satir.Cursor = Cursors.Hand;
            satir.ToolTip = "Bu günün özel siparişleri";
            // Each row's handler captures its own tarih, declared inside the loop, so clicks list
            // orders for that row's date.
            satir.MouseLeftButtonUp += (_, _) => Gezgin.Liste("ozel_siparis", new { teslim_tarihi = tarih });
            atolye.Children.Add(satir);
        }
        // Onay bekleyip 3 gün içinde teslim edilecek siparişler.
        var kaporaYok = app.Listele("ozel_siparis", new Kosul { ["durum"] = "onay_bekliyor", ["teslim_tarihi >="] = ":bugun", ["teslim_tarihi <="] = ":+3gun" }, "teslim_tarihi ASC", 5);
        // The warning lists each order number with its customer name, comma-separated, and appears
        // only when at least one is found.
        if (kaporaYok.Count > 0) atolye.Children.Add(Ui.Uyari("Kaporası alınmamış (3 gün içinde teslim): " + string.Join(", ", kaporaYok.Select(o => o.Metin("siparis_no") + " " + o.Metin("musteri_adi")))));
        return atolye;
    }
}
