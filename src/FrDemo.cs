/*
 * Fills the application with a connected demo dataset by saving records through app.Kaydet in a
 * fixed order. The order is settings, users, routes, raw materials and their lots, products,
 * recipes, customers, standing orders, orders and special orders. A day-by-day simulation then
 * runs from 28 days ago to today and writes production plans, trips, deliveries, returns and
 * collections, followed by a few manual collections and a draft plan for tomorrow. Each section
 * saves ids into local dictionaries keyed by short codes, and later sections look those ids up, so
 * the sections cannot be reordered. Many values come from the Demo helpers, so two runs give
 * different quantities, times and amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace FirinRota;

/// <summary>
/// Canlı demo için örnek veri: kullanıcılar, araçlar, hammaddeler, ürünler, reçeteler, müşteriler,
/// siparişler ve son dört haftanın üretim, sefer, teslimat ve tahsilat kayıtları.
/// </summary>
public static class FrDemo
{
    /// <summary>
    /// Dates and numbers written into text fields are formatted with the invariant culture, so the
    /// digits and separators are the same whatever the machine's locale is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// This one save option is passed as the last argument to every app.Kaydet call in this class.
    /// </summary>
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Returns the date fark days from Saat.Bugun as "yyyy-MM-dd", with negative values meaning the
    /// past. For example, G(-7) is one week ago and G(25) is 25 days ahead. This keeps every
    /// generated date relative to the day the demo is loaded.
    /// </summary>
    private static string G(int fark) => Saat.Bugun.AddDays(fark).ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Rounds to the nearest multiple of 10, with halves rounded away from zero. For example,
    /// 409.92 becomes 40.992, then 41, then 410, and 1235 becomes 123.5, then 124, then 1240.
    /// </summary>
    private static decimal Onluk(decimal x) => Math.Round(x / 10m, 0, MidpointRounding.AwayFromZero) * 10m;

    /// <summary>
    /// Builds everything in a single pass. Several steps read back values they did not set, such as
    /// product prices, delivery totals and trip approval flags. For that reason, each save has to
    /// be visible to the queries that follow it in the same run.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // The year comes from Saat.Simdi. The holiday setting below is built from this year and
        // the next one.
        int yil = Saat.Simdi.Year;
        // Company-wide settings are written by key through AyarYaz before any records are created.
        app.AyarYaz("firma_adi", "Altınbaşak Ekmek Fırını ve Pastanesi");
        app.AyarYaz("sektor_gida_kayit_no", "TR-16-K-004512");
        // The holiday list holds two dates joined by a comma, one in the current year and one in
        // the next, so it still has an upcoming entry after the year turns.
        app.AyarYaz("sektor_tatil_gunleri", yil.ToString(Inv) + "-10-29," + (yil + 1).ToString(Inv) + "-01-01");

        // KULLANICILAR
        long uUretim = app.KullaniciOlustur("Hüseyin Aydın", "uretim@demo.local", "Demo1234", "uretim");
        // Only the production user and the two driver ids are kept. The first driver drives the
        // NIL route and is also the backup driver on OSM.
        long uSofor1 = app.KullaniciOlustur("Murat Kaya", "sofor@demo.local", "Demo1234", "sofor");
        // The second driver is the main driver of the OSM route, and their id is also used as the
        // trip driver and collector for OSM in the daily loop.
        long uSofor2 = app.KullaniciOlustur("Emre Doğan", "sofor2@demo.local", "Demo1234", "sofor");
        // The sales and accounting users are created for login only; their ids are not used later.
        app.KullaniciOlustur("Elif Arslan", "satis@demo.local", "Demo1234", "satis");
        app.KullaniciOlustur("Seda Yıldız", "muhasebe@demo.local", "Demo1234", "muhasebe");

        // ARAÇLAR
        OrderedDictionary<string, long> arac = new OrderedDictionary<string, long>();
        // Routes are kept in insertion order, so the daily loop handles NIL before OSM on each
        // day. The keys are the route codes that customers refer to. Inspection, insurance and
        // comprehensive-cover end dates are relative to today, which puts some of them a few weeks
        // ahead.
        arac["NIL"] = app.Kaydet("rota", new Kayit
        {
            ["kod"] = "NIL", ["ad"] = "Nilüfer – Görükle hattı", ["sofor"] = uSofor1,
            ["plaka"] = "16 FR 101", ["arac_model"] = "Ford Transit kapalı kasa", ["cikis_saati"] = "05:30",
            ["calisma_gunleri"] = "pzt,sal,car,per,cum,cmt,paz",
            ["kasa_farki_toleransi"] = 50,
            ["muayene_tarihi"] = G(25), ["sigorta_bitis"] = G(140), ["kasko_bitis"] = G(210), ["aktif"] = 1
        }, null, null, S);
        // The second route has a backup driver, and its insurance ends 12 days from load. That
        // makes it the nearer expiry of the two routes.
        arac["OSM"] = app.Kaydet("rota", new Kayit
        {
            ["kod"] = "OSM", ["ad"] = "Osmangazi – Merkez hattı", ["sofor"] = uSofor2, ["yedek_sofor"] = uSofor1,
            ["plaka"] = "16 FR 202", ["arac_model"] = "Fiat Doblo Cargo", ["cikis_saati"] = "05:45",
            ["calisma_gunleri"] = "pzt,sal,car,per,cum,cmt,paz",
            ["kasa_farki_toleransi"] = 50,
            ["muayene_tarihi"] = G(290), ["sigorta_bitis"] = G(12), ["kasko_bitis"] = G(75), ["aktif"] = 1
        }, null, null, S);

        // HAMMADDELER
        Dictionary<string, long> hm = new Dictionary<string, long>();
        // Each tuple gives a raw material's key, name, type, unit, sack size, critical stock level
        // and allergen list. Water has no sack size (null). The key becomes the lookup into hm,
        // which lots and recipe lines use.
        foreach ((string ka, string ad, string tur, string birim, decimal? cuval, decimal kritik,
                  string alerji) in new (string, string, string, string, decimal?, decimal, string)[]
        {
            ("un550", "Ekmeklik un (Tip 550)", "un", "kg", 50, 400m, "gluten"),
            ("un650", "Böreklik un (Tip 650)", "un", "kg", 50, 150m, "gluten"),
            ("tambugday", "Tam buğday unu", "un", "kg", 25, 50m, "gluten"),
            ("maya", "Yaş maya", "maya", "kg", 0.5m, 10m, ""),
            ("tuz", "Tuz", "tuz", "kg", 25, 20m, ""),
            ("seker", "Toz şeker", "seker", "kg", 50, 50m, ""),
            ("margarin", "Margarin", "yag", "kg", 10, 30m, ""),
            ("tereyag", "Tereyağı", "sut_urunu", "kg", 5, 10m, "sut"),
            ("sut", "Süt", "sut_urunu", "lt", 1, 40m, "sut"),
            ("yumurta", "Yumurta", "yumurta", "adet", 30, 300m, "yumurta"),
            ("susam", "Susam", "kuruyemis", "kg", 10, 25m, "susam"),
            ("peynir", "Beyaz peynir", "sut_urunu", "kg", 5, 10m, "sut"),
            ("krema", "Sıvı krema", "sut_urunu", "lt", 1, 10m, "sut"),
            ("cikolata", "Bitter çikolata", "kakao", "kg", 2.5m, 5m, "sut,soya"),
            ("pekmez", "Üzüm pekmezi", "dolgu", "kg", 5, 5m, ""),
            ("su", "Su (şebeke)", "su", "lt", null, 0m, ""),
            ("poset", "Ekmek poşeti", "ambalaj", "adet", 1000, 2000m, "")
        })
        {
            // An empty allergen string is saved as null. Only water gets a non-zero average cost.
            // The default supplier is picked from the type: one for flours, one for dairy, and a
            // third for everything else.
            hm[ka] = app.Kaydet("hammadde", new Kayit
            {
                ["ad"] = ad, ["tur"] = tur, ["birim"] = birim,
                ["cuval_kg"] = cuval, ["kritik_stok"] = kritik,
                ["alerjenler"] = alerji.Length > 0 ? alerji : null,
                ["ortalama_maliyet"] = ka == "su" ? 0.05m : 0m, ["aktif"] = 1,
                ["varsayilan_tedarikci"] = tur == "un" ? "Marmara Un Sanayi" :
                                           tur == "sut_urunu" ? "Nilüfer Süt Ürünleri" : "Bursa Gıda Toptan",
            }, null, null, S);
        }

        // HAMMADDE PARTİLERİ
        // Aynı hammaddenin farklı tarihte, farklı fiyatla gelmiş partileri de vardır.
        (string ka, int gun, decimal mi, decimal fi, int? skt, string ted, string lot)[] partiler = new (string, int, decimal, decimal, int?, string, string)[]
        {
            ("un550", -40, 2000m, 17.20m, 120, "Marmara Un Sanayi", "MRM-550-2608"),
            ("un550", -12, 2500m, 18.40m, 150, "Marmara Un Sanayi", "MRM-550-2610"),
            ("un650", -30, 600m, 19.50m, 130, "Marmara Un Sanayi", "MRM-650-2609"),
            ("tambugday", -25, 300m, 22.00m, 90, "Marmara Un Sanayi", "MRM-TB-2609"),
            ("maya", -9, 40m, 85.00m, 15, "Bursa Maya Gıda", "BMY-1046"),
            ("maya", -2, 30m, 88.00m, 16, "Bursa Maya Gıda", "BMY-1051"),
            ("tuz", -60, 200m, 9.00m, 700, "Bursa Gıda Toptan", "TZ-2607"),
            ("seker", -35, 300m, 38.00m, 400, "Bursa Gıda Toptan", "SK-2609"),
            ("margarin", -20, 150m, 95.00m, 90, "Uludağ Yağ ve Margarin", "UYM-7781"),
            ("tereyag", -10, 40m, 420.00m, 15, "Nilüfer Süt Ürünleri", "NSU-TY-118"),
            ("sut", -9, 250m, 32.00m, 12, "Nilüfer Süt Ürünleri", "NSU-ST-554"),
            ("yumurta", -10, 3000m, 5.20m, 25, "Karacabey Tavukçuluk", "KTV-3321"),
            ("susam", -30, 30m, 210.00m, 200, "Bursa Gıda Toptan", "SSM-0912"),
            ("peynir", -10, 60m, 260.00m, 35, "Nilüfer Süt Ürünleri", "NSU-PY-071"),
            ("krema", -8, 60m, 95.00m, 14, "Nilüfer Süt Ürünleri", "NSU-KR-230"),
            ("cikolata", -15, 20m, 480.00m, 300, "Bursa Gıda Toptan", "CKL-4410"),
            ("pekmez", -45, 40m, 75.00m, 365, "Bursa Gıda Toptan", "PKM-0815"),
            ("poset", -50, 20000m, 0.35m, null, "Ege Ambalaj", "EGA-2208")
        };
        // The loop index produces the delivery note numbers, from İRS-2400 for the first lot to
        // İRS-2417 for the eighteenth. The rejected lot below uses its own separate number.
        for (int i = 0; i < partiler.Length; i++)
        {
            (string ka, int gun, decimal miktar, decimal fiyat, int? skt, string ted, string lot) = partiler[i];
            // VAT is 1 for the three flours, 20 for bags and 10 for everything else. Expiry is the
            // arrival day plus the shelf days, or null when none is given. Payment is due 45 days
            // after arrival and is marked paid only if that day is already past. For example,
            // arrival at -60 gives a due day of -15, so the lot is paid. Arrival at -45 gives a
            // due day of 0, which is not yet past, so it stays unpaid.
            app.Kaydet("hammadde_lot", new Kayit
            {
                ["tarih"] = G(gun), ["tedarikci"] = ted, ["belge_no"] = "İRS-" + (2400 + i).ToString(Inv),
                ["hammadde_id"] = hm[ka], ["miktar"] = miktar, ["birim_fiyat"] = fiyat,
                ["kdv_orani"] = ka is "un550" or "un650" or "tambugday" ? 1 : (ka == "poset" ? 20 : 10),
                ["lot_no"] = lot, ["skt"] = skt is { } ? G(gun + skt.Value) : null,
                ["kabul_uygun"] = 1, ["odeme_vadesi"] = G(gun + 45), ["odendi"] = gun + 45 < 0 ? 1 : 0
            }, null, null, S);
        }
        // Kabulde reddedilmiş bir parti.
        app.Kaydet("hammadde_lot", new Kayit
        {
            ["tarih"] = G(-7), ["tedarikci"] = "Nilüfer Süt Ürünleri", ["belge_no"] = "İRS-2490",
            ["hammadde_id"] = hm["sut"], ["miktar"] = 50, ["birim_fiyat"] = 31, ["kdv_orani"] = 10,
            ["lot_no"] = "NSU-ST-541", ["skt"] = G(-2), ["kabul_uygun"] = 0,
            ["kabul_notu"] = "Araç soğutması çalışmıyordu, süt 11 °C geldi; iade edildi."
        }, null, null, S);

        // ÜRÜNLER
        // Börek, kuru pasta ve yaş pasta iade alınmaz.
        Dictionary<string, long> urun = new Dictionary<string, long>();
        // Each tuple gives code, name, category, unit, weight, declared tariff weight, bulk flag,
        // baking loss percent, tray capacity, daily counter quantity, wholesale price, counter
        // price, VAT, shelf life, distribution flag, packaged flag, ingredients and storage note.
        // Only the plain loaf has a tariff weight, and only the 180 g bread is flagged as bulk.
        // The 180 g bread has zero counter quantity and zero counter price.
        foreach ((string ko, string ad, string kat, string birim, int gramaj, int? tarife, int toplu,
                  int pisme, int tepsi, int tezgah, decimal topt, decimal tez, int kdv, int raf, int dag, int amb,
                  string ic, string sak) in new (string, string, string, string, int, int?, int, int, int, int, decimal, decimal, int, int, int, int, string, string)[]
        {
            ("somun", "Somun ekmek", "ekmek", "adet", 250, 250, 0, 12, 24, 120, 10.50m, 12.50m, 1, 1, 1, 0, "Buğday unu, su, maya, tuz.", ""),
            ("tambugday", "Tam buğday ekmeği", "kepekli", "adet", 350, null, 0, 13, 18, 25, 17.00m, 20.00m, 1, 2, 1, 1, "Tam buğday unu, buğday unu (Tip 550), su, maya, tuz.", "Serin ve kuru yerde saklayınız."),
            ("baget", "Baget ekmek", "francala_baget", "adet", 200, null, 0, 12, 20, 30, 9.00m, 11.00m, 1, 1, 1, 0, "Buğday unu, su, maya, tuz.", ""),
            ("kurum", "Kurum ekmeği (180 g)", "ekmek", "adet", 180, null, 1, 12, 30, 0, 7.50m, 0m, 1, 1, 1, 0, "Buğday unu, su, maya, tuz.", ""),
            ("simit", "Susamlı simit", "simit_pogaca", "adet", 110, null, 0, 10, 30, 80, 9.00m, 12.50m, 1, 1, 1, 0, "Buğday unu, su, üzüm pekmezi, susam, şeker, tuz, maya.", ""),
            ("pogaca", "Peynirli poğaça", "simit_pogaca", "adet", 90, null, 0, 10, 35, 60, 11.00m, 15.00m, 10, 1, 1, 0, "Buğday unu, beyaz peynir, süt, margarin, yumurta, şeker, maya, tuz.", ""),
            ("acma", "Sade açma", "simit_pogaca", "adet", 100, null, 0, 10, 30, 40, 10.00m, 14.00m, 10, 1, 1, 0, "Buğday unu, süt, margarin, şeker, yumurta, maya, tuz.", ""),
            ("pide", "Ramazan pidesi", "pide", "adet", 400, null, 0, 12, 8, 20, 25.00m, 35.00m, 1, 1, 0, 0, "Buğday unu, su, maya, tuz, yumurta, susam.", ""),
            ("borek", "Su böreği (dilim)", "borek_corek", "dilim", 150, null, 0, 5, 24, 30, 45.00m, 60.00m, 10, 1, 1, 0, "Buğday unu, yumurta, beyaz peynir, tereyağı, süt, tuz.", "+4 °C altında saklayınız."),
            ("kurabiye", "Tereyağlı kurabiye", "kuru_pasta", "kg", 1000, null, 0, 8, 4, 3, 280.00m, 360.00m, 10, 20, 0, 1, "Buğday unu, tereyağı, toz şeker, yumurta, kabartma tozu, vanilin.", "Serin ve kuru yerde saklayınız."),
            ("yaspasta", "Yaş pasta (8–10 kişilik)", "yas_pasta", "adet", 1200, null, 0, 0, 1, 4, 600.00m, 850.00m, 10, 2, 0, 0, "Buğday unu, yumurta, şeker, krema, süt, bitter çikolata.", "+4 °C altında saklayınız.")
        })
        {
            // Returns are refused for the cookie, the layer cake and the börek. Their ids are
            // listed again in iadesizUrunler, so the delivery loop never computes returns for
            // them. An empty storage note becomes null, and only the cookie gets an extra allergen
            // tag.
            urun[ko] = app.Kaydet("urun", new Kayit
            {
                ["ad"] = ad, ["kategori"] = kat, ["birim"] = birim, ["gramaj"] = gramaj, ["tarife_gramaji"] = tarife,
                ["toplu_tuketim"] = toplu, ["pisme_kaybi_yuzde"] = pisme, ["tepsi_kapasitesi"] = tepsi,
                ["tezgah_gunluk"] = tezgah, ["raf_omru_gun"] = raf,
                ["toptan_fiyati"] = topt, ["tezgah_fiyati"] = tez, ["kdv_orani"] = kdv,
                ["iade_kabul"] = ko is "kurabiye" or "yaspasta" or "borek" ? 0 : 1,
                ["dagitim"] = dag, ["ambalajli"] = amb, ["icindekiler"] = ic, ["saklama_kosulu"] = sak.Length > 0 ? sak : null,
                ["ek_alerjenler"] = ko == "kurabiye" ? "sert_kabuklu" : null, ["aktif"] = 1,
            }, null, null, S);
        }

        // REÇETELER
        foreach ((string ko, string ad, int verimAdet, decimal? verimHamur, int kariciKapasiteUn, int pismeSicak, int pismeDk,
                  decimal ambMaliyet, decimal iscilik,
                  (string h, decimal m)[] kalemler) in new (string, string, int, decimal?, int, int, int, decimal, decimal, (string, decimal)[])[]
        {
            ("somun", "Somun ekmek hamuru", 290, 83m, 75, 230, 22, 0m, 1.10m,
                new[] { ("un550", 50m), ("su", 31m), ("maya", 1m), ("tuz", 1m) }),
            ("tambugday", "Tam buğday ekmeği hamuru", 108, 44.1m, 50, 220, 30, 0m, 1.60m,
                new[] { ("tambugday", 15m), ("un550", 10m), ("su", 18m), ("maya", 0.6m), ("tuz", 0.5m), ("poset", 108m) }),
            ("baget", "Baget hamuru", 185, 42m, 50, 240, 18, 0m, 0.90m,
                new[] { ("un550", 25m), ("su", 16m), ("maya", 0.5m), ("tuz", 0.5m) }),
            ("kurum", "Kurum ekmeği hamuru", 405, 83m, 75, 230, 18, 0m, 0.70m,
                new[] { ("un550", 50m), ("su", 31m), ("maya", 1m), ("tuz", 1m) }),
            ("simit", "Susamlı simit", 385, 47.2m, 50, 250, 15, 0m, 1.20m,
                new[] { ("un550", 25m), ("su", 14m), ("pekmez", 4m), ("susam", 3m), ("seker", 0.5m), ("tuz", 0.4m), ("maya", 0.3m) }),
            ("pogaca", "Peynirli poğaça", 200, 20m, 25, 190, 20, 0m, 1.40m,
                new[] { ("un650", 10m), ("peynir", 3m), ("sut", 3m), ("margarin", 2.5m), ("yumurta", 12m), ("seker", 0.3m), ("maya", 0.3m), ("tuz", 0.2m) }),
            ("acma", "Sade açma", 165, 18.4m, 25, 190, 18, 0m, 1.30m,
                new[] { ("un650", 10m), ("sut", 4m), ("margarin", 3m), ("yumurta", 6m), ("seker", 0.5m), ("maya", 0.35m), ("tuz", 0.2m) }),
            ("pide", "Ramazan pidesi", 90, 41m, 50, 260, 10, 0m, 1.50m,
                new[] { ("un550", 25m), ("su", 15m), ("maya", 0.5m), ("tuz", 0.4m), ("yumurta", 10m), ("susam", 0.5m) }),
            ("borek", "Su böreği (48 dilimlik tepsi)", 48, null, 10, 200, 35, 0m, 3.50m,
                new[] { ("un650", 6m), ("yumurta", 30m), ("peynir", 2m), ("tereyag", 1m), ("sut", 1m), ("tuz", 0.1m) }),
            ("kurabiye", "Tereyağlı kurabiye", 10, null, 10, 170, 16, 12.00m, 18.00m,
                new[] { ("un650", 5m), ("tereyag", 3m), ("seker", 2m), ("yumurta", 20m) }),
            ("yaspasta", "Yaş pasta (pandispanya + krema)", 1, null, 5, 175, 35, 25.00m, 90.00m,
                new[] { ("un650", 0.4m), ("yumurta", 8m), ("seker", 0.4m), ("krema", 1m), ("sut", 0.3m), ("cikolata", 0.2m) })
        })
        {
            // Turns each recipe's (key, quantity) pairs into line records that carry the raw
            // material id. A key missing from hm would throw here.
            List<Kayit> reKalemi = kalemler.Select(x => new Kayit { ["hammadde_id"] = hm[x.h], ["miktar"] = x.m }).ToList();
            // The recipe lines are passed as the fourth argument, so they are saved with the
            // recipe. Every recipe gets version 1 and the same kneading (12 min) and proofing (45
            // min) times. Only the yield, oven and cost figures differ between recipes.
            app.Kaydet("recete", new Kayit
            {
                ["ad"] = ad, ["urun_id"] = urun[ko], ["versiyon"] = 1,
                ["verim_adet"] = verimAdet, ["verim_hamur_kg"] = verimHamur, ["karici_kapasite_un_kg"] = kariciKapasiteUn,
                ["yogurma_dk"] = 12, ["mayalanma_dk"] = 45, ["pisirme_sicakligi"] = pismeSicak, ["pisirme_dk"] = pismeDk,
                ["ambalaj_maliyet_adet"] = ambMaliyet, ["iscilik_enerji_adet"] = iscilik, ["aktif"] = 1,
                ["talimat"] = "Hamuru karıcıda yoğurun, dinlendirin, kesip şekil verin, mayalandırıp fırınlayın."
            }, null, reKalemi, S);
        }

        // MÜŞTERİLER
        Dictionary<string, string> semt = new Dictionary<string, string>
        {
            { "gorukle", "Görükle" }, { "kantin", "Görükle" }, { "sarkuteri", "Ertuğrul" }, { "kahve", "Ataevler" },
            { "besevler", "Beşevler" }, { "yurt", "Görükle" }, { "bufe", "Altınşehir" }, { "heykel", "Heykel" },
            { "hastane", "Çekirge" }, { "setbasi", "Setbaşı" }, { "otel", "Altıparmak" }, { "hamitler", "Hamitler" }
        };
        // Maps customer codes to saved ids for standing orders, orders, the hotel special order
        // and the manual collections.
        Dictionary<string, long> musteri = new Dictionary<string, long>();
        // The expected return fraction for each customer id. The delivery loop indexes it
        // directly, so every delivered customer must have an entry, and a fraction of 0 turns off
        // returns for that customer.
        Dictionary<long, double> iadeOrani = new Dictionary<long, double>();
        // The payment type for each customer id, in insertion order. It decides whether money is
        // collected at delivery, on Mondays, or on the 1st and 16th of the month.
        OrderedDictionary<long, string> odeme = new OrderedDictionary<long, string>();
        // The nested tuple m holds the payment terms: type, due days, credit limit, discount,
        // e-invoice flag, e-waybill flag, opening balance, status, district and return fraction.
        // Only one customer has an opening balance and the suspended status "askida".
        foreach ((string ko, string ad, string tur, string ar, int sira, string iade, int iadeYuz,
                  (string odemeT, int vade, int limit, int iskonto, int eFatura, int eIrsaliye, int acilis,
                   string durum, string bolge, double iadeOrani) m) in new (string, string, string, string, int, string, int, (string, int, int, int, int, int, int, string, string, double))[]
        {
            ("gorukle", "Görükle Kardeşler Market", "bakkal_market", "NIL", 1, "yuzde_limitli", 10, ("haftalik", 7, 15000, 0, 0, 0, 0, "aktif", "Nilüfer", 0.06)),
            ("kantin", "Uludağ Üniversitesi Merkez Kantin", "kurum", "NIL", 2, "iade_yok", 0, ("aylik", 30, 0, 5, 1, 0, 0, "aktif", "Nilüfer", 0)),
            ("sarkuteri", "Lezzet Durağı Şarküteri", "bakkal_market", "NIL", 3, "tam_iade", 0, ("pesin", 0, 3000, 0, 0, 0, 0, "aktif", "Nilüfer", 0.05)),
            ("kahve", "Nilüfer Kahve Evi", "kafe_restoran", "NIL", 4, "yuzde_limitli", 5, ("haftalik", 7, 8000, 3, 0, 0, 0, "aktif", "Nilüfer", 0.07)),
            ("besevler", "Beşevler Gıda Bakkal", "bakkal_market", "NIL", 5, "yuzde_limitli", 15, ("pesin", 0, 4000, 0, 0, 0, 0, "aktif", "Nilüfer", 0.18)),
            ("yurt", "Görükle Öğrenci Yurdu", "okul_yurt", "NIL", 6, "iade_yok", 0, ("aylik", 30, 0, 4, 1, 1, 0, "aktif", "Nilüfer", 0)),
            ("bufe", "Altınşehir Büfe", "bufe", "NIL", 7, "tam_iade", 0, ("pesin", 0, 2500, 0, 0, 0, 6400, "askida", "Nilüfer", 0.10)),
            ("heykel", "Heykel Çarşı Market", "bakkal_market", "OSM", 1, "yuzde_limitli", 10, ("haftalik", 7, 20000, 2, 0, 0, 0, "aktif", "Osmangazi", 0.08)),
            ("hastane", "Osmangazi Devlet Hastanesi Yemekhanesi", "kurum", "OSM", 2, "iade_yok", 0, ("aylik", 45, 0, 6, 1, 1, 0, "aktif", "Osmangazi", 0)),
            ("setbasi", "Setbaşı Kafe ve Pastane", "kafe_restoran", "OSM", 3, "tam_iade", 0, ("15_gunluk", 15, 10000, 0, 0, 0, 0, "aktif", "Osmangazi", 0.09)),
            ("otel", "Kent Meydanı Otel", "otel", "OSM", 4, "iade_yok", 0, ("aylik", 30, 0, 4, 1, 0, 0, "aktif", "Osmangazi", 0.02)),
            ("hamitler", "Hamitler Bakkal", "bakkal_market", "OSM", 5, "yuzde_limitli", 12, ("pesin", 0, 3000, 0, 0, 0, 0, "aktif", "Osmangazi", 0.12))
        })
        {
            // Contact name, phone and tax number come from the Demo generators, and the street and
            // house number are random too. Delivery time is 06:00 plus 12 minutes per stop, using
            // integer division. Stop 3 gives 36 minutes, so 06:36, and stop 5 gives 60 minutes, so
            // 07:00. Cash customers are billed monthly, and weekly and 15-day customers keep their
            // own period. Only the hotel and the dormitory get a contract end date.
            long id = app.Kaydet("musteri", new Kayit
            {
                ["unvan"] = ad, ["yetkili"] = Demo.AdSoyad(), ["tur"] = tur, ["telefon"] = Demo.Telefon(), ["vkn_tckn"] = Demo.Vkn(),
                ["vergi_dairesi"] = m.bolge, ["ilce"] = m.bolge,
                ["adres"] = semt[ko] + " Mah. " +
                            Demo.Sec(new[] { "Okul Cad.", "Çarşı Sk.", "İstiklal Cad.", "Gül Sk.", "Fatih Sultan Mehmet Blv.", "Lale Sk." })
                            + " No:" + Demo.Sayi(2, 140).ToString(Inv),
                ["konum_linki"] = "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(ad + " " + m.bolge + " Bursa"),
                ["rota_id"] = arac[ar], ["durak_sira"] = sira,
                ["teslim_saati"] = (6 + sira * 12 / 60).ToString("00", Inv) + ":" + (sira * 12 % 60).ToString("00", Inv),
                ["iskonto_orani"] = m.iskonto, ["iade_politikasi"] = iade, ["iade_limit_yuzde"] = iadeYuz > 0 ? iadeYuz : null,
                ["odeme_tipi"] = m.odemeT, ["vade_gun"] = m.vade, ["kredi_limiti"] = m.limit, ["acilis_bakiyesi"] = m.acilis,
                ["fatura_donemi"] = m.odemeT == "pesin" ? "aylik" :
                                    m.odemeT == "15_gunluk" ? "15_gunluk" : (m.odemeT == "haftalik" ? "haftalik" : "aylik"),
                ["e_fatura_mukellefi"] = m.eFatura, ["e_irsaliye_gerekli"] = m.eIrsaliye,
                ["sozlesme_bitis"] = ko is "otel" ? G(20) : (ko == "yurt" ? G(240) : null), ["kvkk_onay"] = 1,
                ["durum"] = m.durum
            }, null, null, S);
            // The three maps are filled together, so every saved customer has a return fraction
            // and a payment type before any delivery runs.
            musteri[ko] = id; iadeOrani[id] = m.iadeOrani; odeme[id] = m.odemeT;
        }

        // SABİT SİPARİŞLER
        (string ko, (string ko, int miktar)[] kalem, bool haftaSonuKapali, int tatildeDur)[] sabit = new (string, (string, int)[], bool, int)[]
        {
            ("gorukle",
                new[] { ("somun", 40), ("tambugday", 6), ("baget", 10), ("simit", 20) }, false, 0),
            ("kantin",
                new[] { ("somun", 20), ("simit", 60), ("pogaca", 50), ("acma", 40) }, true, 1),
            ("sarkuteri",
                new[] { ("somun", 25), ("tambugday", 8), ("baget", 12) }, false, 0),
            ("kahve",
                new[] { ("simit", 25), ("pogaca", 20), ("acma", 15), ("borek", 12) }, false, 0),
            ("besevler",
                new[] { ("somun", 40), ("simit", 15) }, false, 0),
            ("yurt",
                new[] { ("kurum", 150) }, false, 1),
            ("bufe",
                new[] { ("somun", 15), ("simit", 20) }, false, 0),
            ("heykel",
                new[] { ("somun", 60), ("tambugday", 10), ("baget", 15), ("simit", 25) }, false, 0),
            ("hastane",
                new[] { ("kurum", 200), ("tambugday", 20) }, false, 0),
            ("setbasi",
                new[] { ("simit", 30), ("pogaca", 25), ("acma", 20), ("borek", 15) }, false, 0),
            ("otel",
                new[] { ("baget", 30), ("tambugday", 15), ("acma", 20), ("pogaca", 20) }, false, 0),
            ("hamitler",
                new[] { ("somun", 30), ("simit", 10) }, false, 0)
        };
        // The weekend flag is true only for the campus canteen. The holiday-stop flag is 1 for the
        // canteen and the dormitory.
        foreach ((string ko, (string ko, int miktar)[] kalem, bool haftaSonuKapali, int tatildeDur) in sabit)
        {
            // Monday to Thursday use the base quantity. Friday is ×1.1, Saturday ×1.2 and Sunday
            // ×0.8, each rounded by Fr.Yuvarla. A base of 40 gives 44 on Friday, 48 on Saturday
            // and 32 on Sunday. When the weekend flag is set, Saturday and Sunday are 0.
            List<Kayit> sabitKalem = kalem.Select(x => new Kayit
            {
                ["urun_id"] = urun[x.ko], ["pzt"] = x.miktar, ["sal"] = x.miktar, ["car"] = x.miktar, ["per"] = x.miktar,
                ["cum"] = (long)Fr.Yuvarla(x.miktar * 1.1m, 0),
                ["cmt"] = haftaSonuKapali ? 0L : (long)Fr.Yuvarla(x.miktar * 1.2m, 0),
                ["paz"] = haftaSonuKapali ? 0L : (long)Fr.Yuvarla(x.miktar * 0.8m, 0)
            }).ToList();
            // Every standing order starts 60 days ago, so it covers the whole simulated period.
            // Only the canteen's order ends, 5 days from load, and it carries a note.
            app.Kaydet("sabit_siparis", new Kayit
            {
                ["musteri_id"] = musteri[ko], ["baslangic_tarihi"] = G(-60),
                ["bitis_tarihi"] = ko == "kantin" ? G(5) : null,
                ["aktif"] = 1, ["tatilde_dur"] = tatildeDur,
                ["aciklama"] = ko == "kantin" ? "Dönem arası tatilde durur; yeni dönem sabit siparişi girilecek." : null
            }, null, sabitKalem, S);
        }

        // SİPARİŞLER
        // Gece geç saatte girilen siparişler 23:10'da, diğerleri 16:20'de kaydedilmiş görünür.
        (int gun, string ko, (string ko, int adet)[] kalem, string durum, string kaynak, bool gecGiris)[] siparisler = new (int, string, (string, int)[], string, string, bool)[]
        {
            (-10, "heykel", new[] { ("somun", 60), ("tambugday", 10), ("baget", 45), ("simit", 25) }, "alindi", "telefon", false),
            (-5, "kahve", new[] { ("simit", 0) }, "iptal", "whatsapp", false),
            (-3, "setbasi", new[] { ("simit", 40), ("pogaca", 35), ("acma", 20), ("borek", 24) }, "alindi", "sofor", false),
            (0, "sarkuteri", new[] { ("somun", 35), ("tambugday", 8), ("baget", 20) }, "alindi", "telefon", true),
            (1, "gorukle", new[] { ("somun", 50), ("tambugday", 6), ("baget", 10), ("simit", 25) }, "alindi", "whatsapp", false),
            (1, "heykel", new[] { ("somun", 60), ("tambugday", 20), ("baget", 15), ("simit", 25) }, "alindi", "telefon", false),
            (1, "otel", new[] { ("baget", 60), ("tambugday", 15), ("acma", 40), ("pogaca", 40) }, "alindi", "telefon", false),
            (1, "hamitler", new[] { ("somun", 30), ("simit", 15) }, "alindi", "sofor", false)
        };
        // One-off orders run from 10 days ago to tomorrow. The cancelled one has a single line
        // with quantity 0.
        foreach ((int gun, string ko, (string ko, int adet)[] kalem, string durum, string kaynak, bool gecGiris) in siparisler)
        {
            // Builds the order lines one product at a time.
            List<Kayit> siparisKalem = kalem.Select(x =>
            {
                Kayit kalemK = new Kayit(); kalemK["urun_id"] = urun[x.ko]; kalemK["adet"] = x.adet;
                // The unit price is read from the saved product's wholesale price, not from the
                // tuple, so products must be saved before this point.
                kalemK["birim_fiyat"] = app.Db.Deger("SELECT `toptan_fiyati` FROM `urun` WHERE `id` = ?", urun[x.ko]); return kalemK;
            }).ToList();
            // The entry time is the day before delivery, at 23:10 for late entries and at 16:20
            // otherwise. Only the cancelled order gets a note.
            app.Kaydet("siparis", new Kayit
            {
                ["musteri_id"] = musteri[ko], ["teslim_tarihi"] = G(gun), ["kaynak"] = kaynak, ["durum"] = durum,
                ["giris_zamani"] = G(gun - 1) + (gecGiris ? " 23:10:00" : " 16:20:00"),
                ["notlar"] = durum == "iptal" ? "Kafe tadilat nedeniyle bir gün kapalı." : null
            }, null, siparisKalem, S);
        }

        // ÖZEL SİPARİŞLER
        foreach ((int gun, string ad, string etkinlik, int kisi, int katSayisi, string durum, decimal kaporaOrani,
                  int kalanOdendi, string yazi, string kaynak, string musteriKod) in new (int, string, string, int, int, string, decimal, int, string, string, string)[]
        {
            (-358, "Zeynep Kılıç", "dogum_gunu", 12, 1, "teslim_edildi", 0.5m, 1, "İyi ki doğdun Defne", "instagram", null),
            (-351, "Ahmet Şahin", "yildonumu", 20, 2, "teslim_edildi", 0.4m, 1, "10. yılımız", "telefon", null),
            (-20, "Merve Öztürk", "nisan_soz", 40, 2, "teslim_edildi", 0.5m, 1, "Merve & Can", "magaza", null),
            (-9, "Burak Demir", "dogum_gunu", 10, 1, "teslim_edildi", 0.3m, 1, "5 yaş Ege", "whatsapp", null),
            (-3, "Ayşe Yılmaz", "mezuniyet", 25, 1, "teslim_edildi", 0.5m, 1, "Tebrikler Dr. Ayşe", "magaza", null),
            (0, "Selin Aksoy", "baby_shower", 15, 1, "hazir", 0.4m, 0, "Hoş geldin bebek", "instagram", null),
            (1, "Kerem Yıldırım", "dogum_gunu", 8, 1, "atolyede", 0.5m, 0, "30 yaş", "telefon", null),
            (1, "Gizem Koç", "dogum_gunu", 12, 1, "onay_bekliyor", 0.0m, 0, "Mutlu yıllar anne", "whatsapp", null),
            (2, "Esra ve Onur", "dugun_kina", 120, 3, "onaylandi", 0.5m, 0, "E & O", "magaza", null),
            (2, "Nilüfer Belediyesi Kreş", "kurumsal", 40, 1, "onaylandi", 0.3m, 0, "23 Nisan", "telefon", null),
            (5, "Cem Arıkan", "dogum_gunu", 10, 1, "onay_bekliyor", 0.0m, 0, "", "web", null),
            (10, "Kent Meydanı Otel", "kurumsal", 60, 2, "onaylandi", 0.3m, 0, "Hoş geldiniz", "telefon", "otel"),
            (4, "Hakan Er", "dogum_gunu", 6, 1, "iptal", 0.0m, 0, "", "telefon", null)
        })
        {
            // The total is 180 per guest plus 400 for each tier after the first. For example, 120
            // guests and 3 tiers give 21600 + 800 = 22400.
            int toplam = kisi * 180 + Math.Max(0, katSayisi - 1) * 400;
            // The deposit is the total times the rate, rounded up to the next multiple of 10. For
            // example, 10 guests and 1 tier give 1800, and a rate of 0.3 makes 540. Orders for 40
            // or more guests are delivered to a random address, and multi-tier cakes are forced
            // round. A deposit payment method is set only when the rate is above 0. A customer
            // link is set only for the entry that names a customer code.
            app.Kaydet("ozel_siparis", new Kayit
            {
                ["musteri_adi"] = ad, ["telefon"] = Demo.Telefon(), ["kvkk_onay"] = 1,
                ["teslim_tarihi"] = G(gun), ["teslim_saati"] = Demo.Sec(new[] { "11:00", "14:00", "16:30", "18:00" }),
                ["teslim_sekli"] = kisi >= 40 ? "adrese" : "magazadan",
                ["teslim_adresi"] = kisi >= 40 ? Demo.Adres("Bursa") : null,
                ["etkinlik"] = etkinlik, ["kisi_sayisi"] = kisi, ["kat_sayisi"] = katSayisi,
                ["sekil"] = katSayisi > 1 ? "yuvarlak" : Demo.Sec(new[] { "yuvarlak", "kare", "kalp", "rakam_harf" }),
                ["kek_turu"] = Demo.Sec(new[] { "Vanilyalı pandispanya", "Kakaolu pandispanya", "Red velvet" }),
                ["krema_dolgu"] = Demo.Sec(new[] { "Çilekli", "Muzlu", "Frambuazlı", "Çikolatalı", "Fıstıklı" }),
                ["ustu_yazi"] = yazi.Length > 0 ? yazi : null,
                ["urun_id"] = urun["yaspasta"], ["adet"] = 1,
                ["alerji_notu"] = ad == "Burak Demir" ? "Çocukta fındık alerjisi var; fıstık/fındık kesinlikle kullanılmayacak." : null,
                ["istenmeyen_alerjenler"] = ad == "Burak Demir" ? "sert_kabuklu,yer_fistigi" : null,
                ["toplam_tutar"] = toplam, ["kapora"] = (long)Math.Ceiling(toplam * kaporaOrani / 10m) * 10,
                ["kapora_odeme"] = kaporaOrani > 0 ? Demo.Sec(new[] { "nakit", "kart", "havale_eft" }) : null,
                ["kalan_odendi"] = kalanOdendi, ["durum"] = durum,
                ["kaynak"] = kaynak, ["musteri_id"] = musteriKod != null ? musteri[musteriKod] : null,
                ["notlar"] = durum == "iptal" ? "Müşteri tarihi erteledi." : null
            }, null, null, S);
        }

        // TESLİMATLAR
        // Bir önceki teslimatta bırakılan mallar; iadeler bunlardan hesaplanır.
        Dictionary<long, Dictionary<long, long>> oncekiTeslim = new Dictionary<long, Dictionary<long, long>>();
        // The delivery loop picks random recipient names from this list for deliveries that were
        // not found closed.
        string[] teslimAlanlar = new[] { "Ali", "Fatma", "Mehmet", "Hatice", "Mustafa", "Emine", "Yusuf", "Zehra" };
        // These ids match the products saved with returns refused, so the return calculation skips
        // them.
        long[] iadesizUrunler = new[] { urun["borek"], urun["kurabiye"], urun["yaspasta"] };
        // Simulates 29 days, from 28 days ago through today. State is carried between days in
        // oncekiTeslim and in the saved balances.
        for (int gunFark = -28; gunFark <= 0; gunFark++)
        {
            // The same date string is used for the plan, the trips, the deliveries and the
            // collections of that day.
            string tarih = G(gunFark);
            // Production plans exist only for the last eight days (-7 to 0). Earlier days have
            // trips and deliveries without a plan.
            if (gunFark >= -7)
            {
                // Plan rows for the date are fetched with the "normal" option, keyed by an ordered
                // dictionary.
                OrderedDictionary<long, Fr.PlanSatiri> plan = Fr.PlanSatirlari(app, tarih, "normal");
                // Past days get actual output figures, while today's plan keeps only the planned
                // quantities.
                if (gunFark < 0)
                {
                    foreach (Fr.PlanSatiri pl in plan.Values)
                    {
                        // Waste is Demo.Sayi(0, 20) per thousand of the planned quantity, rounded
                        // by Fr.Yuvarla. For example, 500 planned with a draw of 12 gives 6
                        // wasted.
                        pl.FireAdet = (long)Fr.Yuvarla(pl.Planlanan * Demo.Sayi(0, 20) / 1000m, 0);
                        // Produced output is the planned quantity minus waste.
                        pl.UretilenAdet = pl.Planlanan - pl.FireAdet;
                        // A sample weight is recorded only for bread categories whose bulk flag
                        // Cevir.Bos reports as empty. The plain loaf four days ago gets 243.5 g,
                        // under its 250 g weight. Every other sample is the weight times 1 plus a
                        // draw from -10 to 15 per thousand, so 250 g with a draw of 8 gives 252.0.
                        if (Fr.EkmekKategori.Contains(pl.Urun.Metin("kategori")) && Cevir.Bos(pl.Urun["toplu_tuketim"]))
                            pl.NumuneOrtalamaGram = gunFark == -4 && pl.UrunId == urun["somun"]
                                ? 243.5m
                                : Fr.Yuvarla(pl.Urun.Ondalik("gramaj") * (1 + Demo.Sayi(-10, 15) / 1000m), 1);
                    }
                }
                // Saved as the "gece" plan. Past days are marked completed, today's plan is
                // approved, and the production user is set as responsible.
                Fr.PlanKaydet(app, tarih, "gece", plan.Values, null,
                    new Kayit { ["durum"] = gunFark < 0 ? "tamamlandi" : "onaylandi", ["sorumlu"] = uUretim });
            }

            // Routes are visited in the order the ordered dictionary was filled.
            foreach (KeyValuePair<string, long> ar in arac)
            {
                string rota = ar.Key; long rid = ar.Value;
                // Today's OSM trip is created but not started, so it has no deliveries and is not
                // closed.
                if (gunFark == 0 && rota == "OSM")
                {
                    Fr.SeferOlustur(app, rid, tarih);
                }
                else
                {
                    // Other trips are set on the road with a start odometer of 50000 + (gunFark +
                    // 30) × 60. That gives 50120 at day -28 and 51800 today. Departure is 05:40.
                    long seferId = Fr.SeferOlustur(app, rid, tarih);
                    app.Kaydet("sefer", new Kayit { ["durum"] = "yolda", ["baslangic_km"] = 50000 + (gunFark + 30) * 60,
                        ["cikis_zamani"] = tarih + " 05:40:00" }, seferId, null, S);
                    // The driver is chosen by route code, and the same id is used for deliveries
                    // and cash collections.
                    long sofor = rota == "NIL" ? uSofor1 : uSofor2;
                    // Stops are the route's customers that are not "pasif", ordered by stop
                    // number. The suspended customer is still visited.
                    List<long> durak = app.Db.KolonTam(
                        "SELECT `id` FROM `musteri` WHERE `rota_id` = ? AND `durum` <> 'pasif' ORDER BY `durak_sira`", rid);
                    // The day's orders for exactly these stops, keyed by customer id.
                    Dictionary<long, Fr.GunSiparisi> siparis = Fr.GununSiparisleri(app, tarih, durak);
                    // Counts the stops visited so far. It sets the 11-minute delivery time spacing
                    // and today's three-stop cutoff.
                    int sayac = 0;
                    foreach (long mid in durak)
                    {
                        sayac++;
                        // Bugün yalnız ilk üç durağa teslimat yapılmış olur.
                        if (gunFark == 0 && sayac > 3) break;
                        // A customer with no order gets an empty map. Lines with zero quantity are
                        // dropped.
                        Dictionary<long, long> kalem = (siparis.GetValueOrDefault(mid)?.Adet ?? new Dictionary<long, long>())
                            .Where(a => a.Value > 0).ToDictionary(a => a.Key, a => a.Value);
                        // Goods left at the previous delivery. Today's returns are drawn from
                        // these, not from today's order.
                        Dictionary<long, long> oncekiKalem = oncekiTeslim.GetValueOrDefault(mid) ?? new Dictionary<long, long>();
                        // Skipped only when there is nothing to deliver and nothing that could
                        // come back.
                        if (kalem.Count == 0 && oncekiKalem.Count == 0) continue;
                        // A stop can be found closed only when something was ordered. A partial
                        // delivery is possible only when the stop was not found closed.
                        bool kapaliBulundu = kalem.Count > 0 && Demo.Olasilik(2);
                        bool kismi = !kapaliBulundu && Demo.Olasilik(6);
                        List<Kayit> tk = new List<Kayit>();
                        // Takes the union of ordered products and previously left products, each
                        // product once, so returns can be recorded for items not ordered today.
                        foreach (long uid in kalem.Keys.Concat(oncekiKalem.Keys).Distinct().ToList())
                        {
                            long alinan = kalem.GetValueOrDefault(uid);
                            // A closed stop receives nothing. A partial delivery drops 1 to 3
                            // units from each line, but never below zero.
                            long teslim = kapaliBulundu ? 0 : Math.Max(0, alinan - (kismi ? Demo.Sayi(1, 3) : 0));
                            long iade = 0;
                            // A return is computed only when the stop is open, the product was
                            // left last time, the customer's fraction is above 0 and the product
                            // is returnable. It is the previous quantity × fraction ×
                            // Demo.Sayi(50, 150) / 100, rounded. For example, 40 × 0.06 × 100 /
                            // 100 = 2.4, which rounds to 2.
                            if (!kapaliBulundu && oncekiKalem.ContainsKey(uid) && iadeOrani[mid] > 0 && !iadesizUrunler.Contains(uid))
                                iade = (long)Math.Round(oncekiKalem[uid] * iadeOrani[mid] * Demo.Sayi(50, 150) / 100.0,
                                    MidpointRounding.AwayFromZero);
                            // Lines where ordered, delivered and returned are all zero are not
                            // saved.
                            if (alinan != 0 || teslim != 0 || iade != 0)
                                tk.Add(new Kayit { ["urun_id"] = uid, ["siparis_adet"] = alinan,
                                    ["teslim_adet"] = teslim, ["iade_adet"] = iade });
                        }
                        // No delivery record is written when every line was dropped.
                        if (tk.Count == 0) continue;
                        // The customer record supplies the code for the invoice reference, the
                        // e-waybill flag and the status used below.
                        Kayit mk = app.Bul("musteri", mid);
                        // A stop found closed gets no recipient name.
                        string teslimAlan = kapaliBulundu ? null : Demo.Sec(teslimAlanlar);
                        // The delivery time is 06:00 plus 11 minutes per stop, so stop 6 gives
                        // 07:06:00. Deliveries older than 14 days are invoiced with the reference
                        // FT-yyyyMM-code. The e-waybill status is "gerek_yok" when it is not
                        // required, "gonderildi" before yesterday, and "hazir" for yesterday and
                        // today.
                        long tId = app.Kaydet("teslimat", new Kayit
                        {
                            ["sefer_id"] = seferId, ["musteri_id"] = mid, ["tarih"] = tarih, ["sofor"] = sofor,
                            ["teslim_zamani"] = tarih + " " + (6 + sayac * 11 / 60).ToString("00", Inv) + ":" + (sayac * 11 % 60).ToString("00", Inv) + ":00",
                            ["durum"] = kapaliBulundu ? "kapali_bulundu" : (kismi ? "kismi" : "teslim_edildi"),
                            ["teslim_alan"] = teslimAlan,
                            ["fatura_durumu"] = gunFark < -14 ? "faturalandi" : "faturalanmadi",
                            ["fatura_ref"] = gunFark < -14 ? "FT-" + Fr.TarihNesne(tarih).ToString("yyyyMM", Inv) + "-" + mk.Metin("kod") : null,
                            ["e_irsaliye_durumu"] = Cevir.Bos(mk["e_irsaliye_gerekli"]) ? "gerek_yok" : (gunFark < -1 ? "gonderildi" : "hazir")
                        }, null, tk, S);
                        // The next day's returns start from the quantities actually delivered
                        // here. A closed stop keeps its earlier entry, so those goods can still
                        // come back next time.
                        if (!kapaliBulundu)
                            oncekiTeslim[mid] = tk.Where(k => k.Tam("teslim_adet") > 0).ToDictionary(k => k.Tam("urun_id"), k => k.Tam("teslim_adet"));
                        // Reloaded to read genel_toplam, which this method never sets itself.
                        Kayit teslimat = app.Bul("teslimat", tId);
                        // Cash customers pay at each delivery with a positive total, unless they
                        // are suspended. Sometimes only Onluk(total × 0.8) is paid. For example,
                        // 512.40 gives 409.92, which rounds to 410.
                        if (odeme[mid] == "pesin" && teslimat.Ondalik("genel_toplam") > 0 && mk.Metin("durum") != "askida")
                        {
                            // Bazı peşin müşteriler tutarın yalnız bir kısmını öder.
                            decimal tutar = Demo.Olasilik(15) ? Onluk(teslimat.Ondalik("genel_toplam") * 0.8m) : teslimat.Ondalik("genel_toplam");
                            // The collection takes the delivery time as its entry time and is
                            // linked to the trip and its driver.
                            app.Kaydet("tahsilat", new Kayit
                            {
                                ["tarih"] = tarih, ["musteri_id"] = mid, ["tutar"] = tutar, ["odeme_sekli"] = "nakit",
                                ["sefer_id"] = seferId, ["tahsil_eden"] = sofor, ["kayit_zamani"] = teslimat["teslim_zamani"]
                            }, null, null, S);
                        }
                        else if (odeme[mid] == "haftalik" && Tr.IsoGun(Fr.TarihNesne(tarih)) == 1 && gunFark < 0)
                        {
                            // Weekly customers pay on Mondays of past days only, based on their
                            // running balance.
                            decimal borc = Fr.MusteriBakiye(app, mid);
                            if (borc > 0)
                            {
                                // Pays 85 to 100 percent of the debt, rounded to tens. For
                                // example, 1000 with a draw of 92 gives 920.
                                decimal odenen = Onluk(borc * Demo.Sayi(85, 100) / 100.0m);
                                // Weekly payments are made either in cash or by credit card.
                                string sekil = Demo.Olasilik(60) ? "nakit" : "kredi_karti";
                                app.Kaydet("tahsilat", new Kayit
                                {
                                    ["tarih"] = tarih, ["musteri_id"] = mid, ["tutar"] = odenen, ["odeme_sekli"] = sekil,
                                    ["sefer_id"] = seferId, ["tahsil_eden"] = sofor, ["aciklama"] = "Haftalık ödeme"
                                }, null, null, S);
                            }
                        }
                    }
                    // Only past trips are closed. Today's NIL trip stays on the road.
                    if (gunFark != 0)
                    {
                        Kayit sef = app.Bul("sefer", seferId);
                        // The trip calculation supplies the expected cash and, for each loaded
                        // line, the expected returned quantity.
                        Fr.SeferHesabi hesap = Fr.SeferHesap(app, seferId, sef, app.Kalemler("sefer", seferId));
                        // When this draw hits, the first line's counted returns come out 2 short,
                        // but never below zero. All other lines match what was expected.
                        bool eksikAdet = Demo.Olasilik(6);
                        List<Kayit> donenSayim = hesap.Kalemler.Select((k, i) => new Kayit
                        {
                            ["id"] = k.Id, ["urun_id"] = k["urun_id"], ["yuklenen_adet"] = k["yuklenen_adet"],
                            ["donen_sayilan"] = Math.Max(0, k.Tam("donen_beklenen") - (eksikAdet && i == 0 ? 2 : 0))
                        }).ToList();
                        // Dünkü Osmangazi seferinde kasa eksiği kesin, diğer günlerde arada bir olur.
                        long kasaEksigi = gunFark == -1 && rota == "OSM" ? 120 : (Demo.Olasilik(8) ? Demo.Sayi(2, 15) * 10 : 0);
                        // The return odometer is the start value plus 38 to 55 km.
                        long donusKm = 50000 + (gunFark + 30) * 60 + Demo.Sayi(38, 55);

                        // The driver closes the trip and hands in the expected cash minus any
                        // shortage, never below zero. For example, 1000 expected with the fixed
                        // 120 shortage gives 880. The counted lines carry their existing ids.
                        app.Kaydet("sefer", new Kayit
                        {
                            ["durum"] = "sofor_kapatti", ["teslim_edilen_nakit"] = Math.Max(0m, hesap.BeklenenNakit - kasaEksigi),
                            ["bitis_km"] = donusKm, ["donus_zamani"] = tarih + " 11:20:00"
                        }, seferId, donenSayim, S);
                        // Trips two or more days old are approved, so yesterday's trips stay
                        // closed by the driver and await approval.
                        if (gunFark <= -2)
                        {
                            // Reloaded to read onay_gerekli after the closing save. The approval
                            // note is filled only when that flag is 1.
                            sef = app.Bul("sefer", seferId);
                            app.Kaydet("sefer", new Kayit
                            {
                                ["durum"] = "onaylandi",
                                ["onay_notu"] = sef.Tam("onay_gerekli") == 1 ? "Eksik nakit şoförle konuşuldu; bir sonraki hakedişten mahsup edilecek." : null
                            }, seferId, null, S);
                        }
                    }
                }
            }

            // Parses the date string back into a date to check the day of the month.
            DateTime gunT = Fr.TarihNesne(tarih);
            // Period payments happen on the 1st and 16th of past days only.
            if (gunFark < 0 && (gunT.Day == 1 || gunT.Day == 16))
                // Aylık müşteriler ayın 1'inde, 15 günlük müşteriler 1'inde ve 16'sında havaleyle öder.
                foreach (KeyValuePair<long, string> om in odeme)
                {
                    // Customers are visited in payment-map order, so payments on the same day are
                    // saved in customer creation order.
                    long mid = om.Key; string o = om.Value;
                    // Monthly customers pay on the 1st only. 15-day customers pay on both the 1st
                    // and the 16th. Weekly and cash customers are not included.
                    if ((o == "aylik" && gunT.Day == 1) || o == "15_gunluk")
                    {
                        // Nothing is saved when the balance is zero or negative. Otherwise the
                        // whole balance is paid by transfer, rounded to two decimals.
                        decimal bakiye = Fr.MusteriBakiye(app, mid);
                        if (bakiye > 0) app.Kaydet("tahsilat", new Kayit { ["tarih"] = tarih, ["musteri_id"] = mid,
                            ["tutar"] = Fr.Yuvarla(bakiye, 2), ["odeme_sekli"] = "havale_eft", ["aciklama"] = "Dönem ödemesi (havale)" },
                            null, null, S);
                    }
                }
        }

        // TAHSİLATLAR
        app.Kaydet("tahsilat", new Kayit
        {
            ["tarih"] = G(-6), ["musteri_id"] = musteri["heykel"], ["tutar"] = 4500, ["odeme_sekli"] = "cek",
            ["cek_no"] = "ÇK-778812", ["cek_vade"] = G(2), ["aciklama"] = "Ekim ayı çeki"
        }, null, null, S);
        // A cancelled collection with its reason. The next record enters the same amount and date
        // for the other customer.
        app.Kaydet("tahsilat", new Kayit
        {
            ["tarih"] = G(-4), ["musteri_id"] = musteri["bufe"], ["tutar"] = 500, ["odeme_sekli"] = "nakit",
            ["iptal"] = 1, ["iptal_nedeni"] = "Yanlış müşteriye girildi; Hamitler Bakkal'a yeniden kaydedildi."
        }, null, null, S);
        // The corrected collection, matching the cancelled one in date and amount.
        app.Kaydet("tahsilat", new Kayit
        {
            ["tarih"] = G(-4), ["musteri_id"] = musteri["hamitler"], ["tutar"] = 500, ["odeme_sekli"] = "nakit",
            ["aciklama"] = "Önceki bakiyeden"
        }, null, null, S);

        // Yarının gece üretim planı taslak olarak kaydedilir.
        Fr.PlanKaydet(app, G(1), "gece", Fr.PlanSatirlari(app, G(1), "normal").Values, null,
            new Kayit { ["sorumlu"] = uUretim });
    }
}
