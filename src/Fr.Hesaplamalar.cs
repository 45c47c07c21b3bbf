/*
 * Recomputes and stores derived figures for a bakery's delivery, route-trip, recipe, raw-material
 * and production-plan records. Most public methods are save hooks. The `…Once` methods adjust the
 * incoming record or throw `Veri.Hata`. The `…Sonra` methods recompute stored totals after the row
 * exists. The hooks chain through the database: a saved delivery reprices its lines and then
 * refreshes its old and new trips; a saved lot refreshes its raw material, whose recipes and
 * products follow; a saved plan rewrites its totals and then consumes or restores lot stock. All
 * state they share lives in tables read and written through `app.Db`, so each step must run after
 * the data it reads has been written.
 */
namespace FirinRota;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CY.Belge;
using CY.Veri;
using Veri = CY.Veri;

public static partial class Fr
{
    // ---------------------------------------------------------------- teslimat kaydet-sonrası
    /// <summary>Teslimat kalemlerinin fiyat, iskonto, KDV ve iade düşümü hesabı; teslimat toplamları yazılır.
    /// Şoför girişinde fiyat ve iskonto ürün/müşteri kaydından alınır.</summary>
    public static void TeslimatHesapla(Veri.Uygulama app, long id)
    {
        // A missing delivery id makes the whole recomputation a no-op; nothing is written.
        if (app.Db.Satir("SELECT * FROM `teslimat` WHERE `id` = ?", id) is not { } tes) return;
        // A missing customer falls back to an empty record, so discount, return policy and return
        // limit are read from a record with no stored values.
        var mus = app.Db.Satir("SELECT * FROM `musteri` WHERE `id` = ?", tes.Tam("musteri_id")) ?? new Veri.Kayit();
        // When the logged-in role is driver, the stored line price and discount are ignored and
        // taken again from the product and customer records.
        bool sofor = Rol(app) == "sofor";
        // Only the first ten characters of the date are kept, so a stored timestamp compares as a
        // plain date in the previous-delivery and batch lookups.
        var tarih = Gun(tes["tarih"]);
        decimal ara = 0, kdv = 0;
        long teslimToplam = 0, iadeToplam = 0;
        // Lines are processed in id order. Each line is rewritten in place, and its rounded
        // amounts feed the header totals written after the loop.
        foreach (var k in app.Db.Satirlar("SELECT * FROM `teslimat_kalem` WHERE `teslimat_id` = ? ORDER BY `id`", id))
        {
            var u = Urun(app, k.Tam("urun_id")) ?? new Veri.Kayit();
            // Price rule: use the product's wholesale price for drivers, or when the line price is
            // null, zero or negative. Otherwise keep the line's own price.
            decimal fiyat = sofor || k["birim_fiyat"] is null || k.Ondalik("birim_fiyat") <= 0 ? u.Ondalik("toptan_fiyati") : k.Ondalik("birim_fiyat");
            // Discount percent follows the same pattern, falling back to the customer's
            // `iskonto_orani` instead of a product value.
            decimal iskonto = sofor || k["iskonto_yuzde"] is null ? mus.Ondalik("iskonto_orani") : k.Ondalik("iskonto_yuzde");
            // The VAT rate is resolved line first, then product, and falls back to 1 only when
            // both are null.
            decimal kdvOrani = k["kdv_orani"] is not null ? k.Ondalik("kdv_orani") : u["kdv_orani"] is not null ? u.Ondalik("kdv_orani") : 1m;
            long teslim = k.Tam("teslim_adet");
            long iade = k.Tam("iade_adet");
            // Finds the delivered count of the most recent earlier delivery of this product to
            // this customer, excluding this delivery itself. It bounds returns under the
            // percentage policy.
            long onceki = OncekiTeslim(app, tes.Tam("musteri_id"), k.Tam("urun_id"), tarih, id);
            // A customer with no policy is treated as `iade_yok`, which `DusulenIade` maps to
            // zero. A product whose `iade_kabul` is null counts as accepting returns.
            long dusulen = DusulenIade(mus.MetinVeyaNull("iade_politikasi") ?? "iade_yok", mus.Ondalik("iade_limit_yuzde"),
                u["iade_kabul"] is null || u.Bool("iade_kabul"), iade, onceki);
            // Net is not clamped. A full-return policy with more returns than deliveries gives a
            // negative net and a negative line amount.
            long net = teslim - dusulen;
            // Worked example: net 10, price 12.50 and 5% discount give 10 × 12.50 × 0.95 = 118.75.
            decimal tutar = Yuvarla(net * fiyat * (1m - iskonto / 100m), 2);
            // VAT is taken from the already rounded amount. At rate 1, 118.75 gives 1.1875, which
            // rounds away from zero to 1.19.
            decimal kdvTutar = Yuvarla(tutar * kdvOrani / 100m, 2);
            // The resolved price, discount and rate are written back, so the line shows what was
            // actually charged. `limit_ustu_iade` holds the returns that were not deducted.
            app.Db.Guncelle("teslimat_kalem", new Veri.Kayit
            {
                ["birim_fiyat"] = fiyat,
                ["iskonto_yuzde"] = iskonto,
                ["kdv_orani"] = kdvOrani,
                ["dusulen_iade"] = dusulen,
                ["limit_ustu_iade"] = iade - dusulen,
                ["net_adet"] = net,
                ["net_tutar"] = tutar,
                ["kdv_tutari"] = kdvTutar,
                ["parti_no"] = TeslimPartisi(app, k.Tam("urun_id"), tarih),
            }, k.Id);
            // Totals add per-line values that are already rounded, so the header always equals the
            // sum of its lines. Delivered and returned counts are summed raw.
            ara += tutar;
            kdv += kdvTutar;
            teslimToplam += teslim;
            iadeToplam += iade;
        }
        // `genel_toplam` written here is the figure the customer balance, statement and aging
        // reports sum.
        app.Db.Guncelle("teslimat", new Veri.Kayit
        {
            ["ara_toplam"] = Yuvarla(ara, 2),
            ["kdv_toplam"] = Yuvarla(kdv, 2),
            ["genel_toplam"] = Yuvarla(ara + kdv, 2),
            ["toplam_teslim"] = teslimToplam,
            ["toplam_iade"] = iadeToplam,
        }, id);
    }

    /// <summary>Teslimat kaydet-sonrası: kalem/toplam hesabı yapılır, bağlı seferlerin mutabakatı yenilenir.</summary>
    public static void TeslimatSonra(Veri.Kayit t, Veri.Kayit? eski, Veri.Uygulama app)
    {
        // Lines are recomputed first, because the trip reconciliation reads the delivered and
        // returned counts from `teslimat_kalem`.
        TeslimatHesapla(app, t.Id);
        // Both the current and the previous trip are refreshed when a delivery moves between
        // trips. Zero ids are dropped, and `Distinct` avoids refreshing the same trip twice.
        foreach (var sid in new[] { t.Tam("sefer_id"), eski?.Tam("sefer_id") ?? 0L }.Where(x => x != 0).Distinct())
            SeferYenile(app, sid);
    }

    /// <summary>Teslimat fiş mesajı: kalemler, KDV dahil tutar, güncel bakiye ve firma adı.</summary>
    public static string TeslimMesaji(Veri.Uygulama app, Veri.Kayit t)
    {
        var satirlar = new List<string>();
        // Builds one text row per delivery line from the product's display name and its counts.
        foreach (var k in app.Kalemler("teslimat", t.Id))
        {
            var ad = app.GorunumAdi("urun", k.Tam("urun_id"));
            // The return part appears only when the return count is nonzero, e.g. "Simit: 20
            // teslim, 3 iade".
            satirlar.Add(ad + ": " + k.Tam("teslim_adet") + " teslim" + (k.Tam("iade_adet") != 0 ? ", " + k.Tam("iade_adet") + " iade" : ""));
        }
        // Uses the stored `genel_toplam`, so `TeslimatHesapla` must already have run for the
        // figure to be current.
        satirlar.Add("Tutar (KDV dahil): " + Tr.ParaBicim(t["genel_toplam"], "₺"));
        // The balance is computed live from all counted deliveries and collections, not read from
        // a stored column.
        satirlar.Add("Güncel bakiye: " + Tr.ParaBicim(MusteriBakiye(app, t.Tam("musteri_id")), "₺"));
        // The message is assembled from the customer name, formatted date, delivery number, the
        // line rows and the `firma_adi` setting, separated by newlines.
        return "Sayın " + app.GorunumAdi("musteri", t.Tam("musteri_id")) + ", " + Tr.TarihBicim(t["tarih"]) + " teslim fişiniz (" + t.Metin("no") + "):\n"
             + string.Join("\n", satirlar) + "\n" + app.Ayar("firma_adi", null);
    }

    // ---------------------------------------------------------------- rotaya sefer
    /// <summary>Rota yükleme listesi: rotadaki aktif müşterilerin o günkü talep toplamı + yükleme ek yüzdesi.</summary>
    public static List<Veri.Kayit> YuklemeListesi(Veri.Uygulama app, long rotaId, string tarih)
    {
        // Customers with a null `durum` count as active; only `pasif` is excluded.
        var ids = app.Db.KolonTam("SELECT `id` FROM `musteri` WHERE `rota_id` = ? AND COALESCE(`durum`,'aktif') <> 'pasif'", rotaId);
        var adetler = new SortedDictionary<long, long>();
        // Each customer contributes its resolved daily quantities (daily order, empty if
        // cancelled, or fixed order), summed per product. The sorted dictionary orders the result
        // by product id.
        foreach (var g in GununSiparisleri(app, tarih, ids).Values)
            foreach (var (x, a) in g.Adet) adetler[x] = adetler.GetValueOrDefault(x) + a;
        // The loading buffer percent comes from the sector setting and defaults to 3.
        var tampon = app.SektorAyarOndalik("yukleme_ek_yuzde", 3m);
        // Products with a zero total are dropped. The loaded count is the ceiling of total × (1 +
        // buffer/100), less a tiny epsilon so exact products don't round up: 100 at 3% gives 103,
        // and 50 gives 51.5, which becomes 52.
        return adetler.Where(kv => kv.Value > 0)
            .Select(kv => new Veri.Kayit
            {
                ["urun_id"] = kv.Key,
                ["yuklenen_adet"] = (long)Math.Ceiling(kv.Value * (1 + tampon / 100m) - 0.000000001m),
            })
            .ToList();
    }

    /// <summary>Rotanın o tarihteki seferi (yoksa null).</summary>
    public static long? SeferBul(Veri.Uygulama app, long rotaId, string tarih) =>
        app.Db.DegerTam("SELECT `id` FROM `sefer` WHERE `rota_id` = ? AND `tarih` = ? ORDER BY `id` LIMIT 1", rotaId, tarih) is var v && v != 0 ? v : null;

    /// <summary>Rotaya seferi oluşturur: yükleme listesini rota müşterilerinin sipariş toplamından üretir.</summary>
    public static long SeferOlustur(Veri.Uygulama app, long rotaId, string tarih)
    {
        // Creating is idempotent: if the route already has a trip on that date, its id is returned
        // and no second trip is made.
        if (SeferBul(app, rotaId, tarih) is long id) return id;
        // A missing route yields an empty record, so driver and plate are copied as null.
        var rota = app.Db.Satir("SELECT * FROM `rota` WHERE `id` = ?", rotaId) ?? new Veri.Kayit();
        // The new trip starts as `hazirlaniyor`, with the computed loading list saved as its
        // lines.
        return app.Kaydet("sefer",
            new Veri.Kayit { ["tarih"] = tarih, ["rota_id"] = rotaId, ["sofor"] = rota["sofor"], ["plaka"] = rota["plaka"], ["durum"] = "hazirlaniyor" },
            null, YuklemeListesi(app, rotaId, tarih), Veri.KaydetSecenek.SessizSecenek);
    }

    // ---------------------------------------------------------------- şoför hesabı + onay
    /// <summary>Sefer mutabakat sonucu: beklenen nakit, kasa ve adet farkı, fark tutarı, teslim edilen durak,
    /// onay gerekliliği, tolerans ve kalem ayrıntıları.</summary>
    public sealed class SeferHesabi
    {
        public decimal BeklenenNakit { get; set; }
        /// <summary>
        /// Handed-in cash minus expected cash; a negative value means the driver handed in less
        /// than expected.
        /// </summary>
        public decimal KasaFarki { get; set; }
        /// <summary>
        /// Sum of absolute per-product count differences, so surplus and shortage do not cancel.
        /// </summary>
        public long AdetFarki { get; set; }
        /// <summary>
        /// Count differences valued at each product's current wholesale price.
        /// </summary>
        public decimal FarkTutari { get; set; }
        /// <summary>
        /// Number of distinct customers with a delivered or partially delivered delivery on the
        /// trip.
        /// </summary>
        public long TeslimDurak { get; set; }
        /// <summary>
        /// Stored as 1 or 0 and copied straight into the `onay_gerekli` column.
        /// </summary>
        public int OnayGerekli { get; set; }
        public decimal Tolerans { get; set; }
        /// <summary>
        /// Copies of the trip lines, each carrying the computed delivered, returned,
        /// expected-return and difference values.
        /// </summary>
        public List<Veri.Kayit> Kalemler { get; } = new();
    }

    /// <summary>Sefer şoför/onay hesabı — teslimatlar + iadeler + tahsilatlar.</summary>
    public static SeferHesabi SeferHesap(Veri.Uygulama app, long? seferId, Veri.Kayit sefer, IEnumerable<Veri.Kayit> kalemler)
    {
        // Delivered and returned totals per product across all deliveries on the trip.
        var teslim = new Dictionary<long, long>();
        var iade = new Dictionary<long, long>();
        long durak = 0;
        decimal beklenenNakit = 0;
        // An unsaved trip (null or zero id) has no deliveries or collections, so counts, stops and
        // expected cash stay zero.
        if (seferId is long s0 && s0 != 0)
        {
            foreach (var h in app.Db.Satirlar(
                "SELECT k.`urun_id`, SUM(k.`teslim_adet`) AS te, SUM(k.`iade_adet`) AS ia "
              + "FROM `teslimat_kalem` k JOIN `teslimat` t ON t.`id` = k.`teslimat_id` WHERE t.`sefer_id` = ? GROUP BY k.`urun_id`", s0))
            {
                teslim[h.Tam("urun_id")] = h.Tam("te");
                iade[h.Tam("urun_id")] = h.Tam("ia");
            }
            // Counts customers rather than deliveries, so two deliveries to one customer count as
            // one stop.
            durak = app.Db.DegerTam("SELECT COUNT(DISTINCT `musteri_id`) FROM `teslimat` WHERE `sefer_id` = ? AND `durum` IN ('teslim_edildi','kismi')", s0);
            // Expected cash is the sum of non-cancelled cash collections linked to the trip; other
            // payment types are ignored.
            beklenenNakit = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `sefer_id` = ? AND `odeme_sekli` = 'nakit' AND COALESCE(`iptal`,0) = 0", s0);
        }
        // Once the driver has closed the trip, or it is approved, missing return counts are
        // treated as nothing returned.
        var donusKesin = sefer.Metin("durum") is "sofor_kapatti" or "onaylandi";
        var r = new SeferHesabi();
        long fark = 0;
        decimal tutar = 0;
        var hesaplanan = new HashSet<long>();
        foreach (var k in kalemler)
        {
            var urunId = k.Tam("urun_id");
            var yuk = k.Tam("yuklenen_adet");
            var te = teslim.GetValueOrDefault(urunId);
            // Expected return is loaded minus delivered for this product.
            var beklenenDonus = yuk - te;
            var donus = !Cevir.NullVeyaBos(k["donen_sayilan"]) ? k.Tam("donen_sayilan") : (long?)null;
            // With a counted return, difference = expected − counted: loaded 120, delivered 100
            // and counted 15 give 5. Without a count it is the full expected return on a closed
            // trip, and 0 on an open one.
            var f = donus.HasValue ? beklenenDonus - donus.Value : donusKesin ? beklenenDonus : 0L;
            hesaplanan.Add(urunId);
            fark += Math.Abs(f);
            // Absolute differences are valued at the product's current wholesale price.
            tutar += Math.Abs(f) * UrunFiyat(app, urunId);
            // The line is copied so the caller's records are not modified.
            var kopya = k.Kopya();
            kopya["teslim_toplam"] = te;
            kopya["iade_toplanan"] = iade.GetValueOrDefault(urunId);
            kopya["donen_beklenen"] = beklenenDonus;
            kopya["fark"] = f;
            r.Kalemler.Add(kopya);
        }
        // Yükleme listesinde olmayan, teslim edilmiş ürünler de farka eklenir.
        foreach (var (urunId, te) in teslim)
            if (!hesaplanan.Contains(urunId) && te > 0) { fark += te; tutar += te * UrunFiyat(app, urunId); }
        // The tolerance comes from the route's `kasa_farki_toleransi` when it is set. Otherwise
        // the sector setting `kasa_toleransi` applies, defaulting to 50.
        Veri.Kayit? rota = null;
        if (!Cevir.Bos(sefer["rota_id"])) rota = app.Db.Satir("SELECT `kasa_farki_toleransi` FROM `rota` WHERE `id` = ?", sefer.Tam("rota_id"));
        var tolerans = rota is not null && !Cevir.NullVeyaBos(rota["kasa_farki_toleransi"])
            ? Cevir.Ondalik(rota["kasa_farki_toleransi"]) : app.SektorAyarOndalik("kasa_toleransi", 50m);
        // Cash difference: with handed-in cash entered, it is handed-in minus expected. Expected
        // 1250.00 and handed-in 1200.00 give −50.00. With no entry, a closed trip counts all
        // expected cash as missing and an open trip gives 0.
        var teslimEdilen = sefer["teslim_edilen_nakit"];
        var kasa = !Cevir.NullVeyaBos(teslimEdilen) ? Yuvarla(Cevir.Ondalik(teslimEdilen) - beklenenNakit, 2)
                 : donusKesin ? Yuvarla(-beklenenNakit, 2) : 0m;
        // Approval is flagged only after return, when the cash difference or the valued count
        // difference exceeds the tolerance by more than 0.001. With tolerance 50, −50.00 passes
        // and −50.01 does not.
        r.OnayGerekli = donusKesin && (Math.Abs(kasa) > tolerans + 0.001m || tutar > tolerans + 0.001m) ? 1 : 0;
        r.BeklenenNakit = Yuvarla(beklenenNakit, 2);
        r.KasaFarki = kasa;
        r.AdetFarki = fark;
        r.FarkTutari = Yuvarla(tutar, 2);
        r.TeslimDurak = durak;
        r.Tolerans = tolerans;
        return r;
    }

    /// <summary>Sefer kaydet-öncesi: mutabakat onay hesabı + geçiş kuralları.</summary>
    public static Veri.Kayit SeferOnce(Veri.Kayit k, Veri.Kayit? eski, Veri.Uygulama app, List<Veri.Kayit>? kalemler)
    {
        // Only managers may change a trip whose stored status is already approved.
        if (eski is not null && eski.Metin("durum") == "onaylandi" && !Yetkili(app))
            throw new Veri.Hata("Mutabakatı onaylanmış sefer yalnızca yönetici tarafından değiştirilebilir.");
        // A blank driver or plate is filled from the trip's route when the route exists.
        if (!Cevir.Bos(k["rota_id"]) && app.Db.Satir("SELECT * FROM `rota` WHERE `id` = ?", k.Tam("rota_id")) is { } ro)
        {
            if (Cevir.Bos(k["sofor"])) k["sofor"] = ro["sofor"];
            if (Cevir.Bos(k["plaka"])) k["plaka"] = ro["plaka"];
        }
        // Lines come from the submitted list, else the stored lines of the existing trip, else
        // none for a new trip without lines.
        var list = kalemler ?? (eski is not null
            ? app.Db.Satirlar("SELECT * FROM `sefer_kalem` WHERE `sefer_id` = ? ORDER BY `id`", eski.Id)
            : new List<Veri.Kayit>());
        // A new trip passes a null id, so the reconciliation sees no deliveries or collections for
        // it.
        var hesap = SeferHesap(app, eski?.Id, k, list);
        // The computed reconciliation fields are written into the record about to be saved, so
        // they persist with this save.
        k["beklenen_nakit"] = hesap.BeklenenNakit;
        k["kasa_farki"] = hesap.KasaFarki;
        k["adet_farki"] = hesap.AdetFarki;
        k["fark_tutari"] = hesap.FarkTutari;
        k["teslim_durak"] = hesap.TeslimDurak;
        k["onay_gerekli"] = hesap.OnayGerekli;
        // Otomatik zaman damgaları.
        var simdi = Tr.Simdi();
        var durum = k.Metin("durum");
        // The departure time is stamped once, the first time the trip is saved as `yolda` with an
        // empty field.
        if (durum == "yolda" && Cevir.Bos(k["cikis_zamani"])) k["cikis_zamani"] = simdi;
        // The return time is stamped once when the trip reaches driver-closed or approved.
        if (durum is "sofor_kapatti" or "onaylandi" && Cevir.Bos(k["donus_zamani"])) k["donus_zamani"] = simdi;
        // These checks run only on the transition into approved. Re-saving an already approved
        // trip skips them.
        if (durum == "onaylandi" && (eski?.Metin("durum") ?? "") != "onaylandi")
        {
            // A driver can never approve, even when there is no difference.
            if (Rol(app) == "sofor") throw new Veri.Hata("Şoför seferi yalnızca \"Şoför kapattı\" durumuna alabilir; mutabakatı ofis onaylar.");
            // Above tolerance, approval needs a manager and a non-blank approval note, checked in
            // that order.
            if (hesap.OnayGerekli == 1)
            {
                if (!Yetkili(app)) throw new Veri.Hata("Adet ya da kasa farkı toleransı (" + Tr.ParaBicim(hesap.Tolerans, "₺") + ") aşıyor; sefer yalnızca yönetici onayıyla kapanır.");
                if (Metin(k["onay_notu"]) == "") throw new Veri.Hata("Tolerans üstü farkta onay notu yazılmalıdır.");
            }
            // The approver is recorded only when someone is logged in.
            if (KullaniciId(app) is long uid) k["onaylayan"] = uid;
        }
        return k;
    }

    /// <summary>Sefer kaydet-sonrası: yeni seferde yükleme listesi yoksa otomatik doldurulur; aksi halde mutabakat yeniden hesaplanır.</summary>
    public static void SeferSonra(Veri.Kayit k, Veri.Kayit? eski, Veri.Uygulama app)
    {
        long id = k.Id;
        // Only a newly created trip with a route and no saved lines gets the loading list filled
        // in automatically.
        if (eski is null && !Cevir.Bos(k["rota_id"]) && app.Db.DegerTam("SELECT COUNT(*) FROM `sefer_kalem` WHERE `sefer_id` = ?", id) == 0)
        {
            var liste = YuklemeListesi(app, k.Tam("rota_id"), Gun(k["tarih"]));
            if (liste.Count > 0)
            {
                // Saves the loading list as the trip's lines through the save pipeline and
                // returns, so `SeferYenile` is not called on this path.
                app.Kaydet("sefer", new Veri.Kayit(), id, liste, new Veri.KaydetSecenek { Sessiz = true, Denetim = false });
                return;
            }
        }
        // Existing trips, and new ones whose loading list is empty, are reconciled from current
        // data.
        SeferYenile(app, id);
    }

    /// <summary>Sefer toplamlarını (teslimat/iade/beklenen/fark) veriden yeniden hesaplar ve yazar.</summary>
    public static void SeferYenile(Veri.Uygulama app, long id)
    {
        // A missing trip makes the refresh a no-op.
        if (app.Db.Satir("SELECT * FROM `sefer` WHERE `id` = ?", id) is not { } sef) return;
        // Reconciles against the stored lines, so difference values follow the saved return
        // counts.
        var hesap = SeferHesap(app, id, sef, app.Db.Satirlar("SELECT * FROM `sefer_kalem` WHERE `sefer_id` = ? ORDER BY `id`", id));
        // Only the computed columns are written back to each line; loaded and counted values are
        // left as stored.
        foreach (var k in hesap.Kalemler)
            app.Db.Guncelle("sefer_kalem", new Veri.Kayit
            {
                ["teslim_toplam"] = k["teslim_toplam"],
                ["iade_toplanan"] = k["iade_toplanan"],
                ["donen_beklenen"] = k["donen_beklenen"],
                ["fark"] = k["fark"],
            }, k.Id);
        // The header write covers only computed figures; status, timestamps and approver are
        // untouched.
        app.Db.Guncelle("sefer", new Veri.Kayit
        {
            ["beklenen_nakit"] = hesap.BeklenenNakit,
            ["kasa_farki"] = hesap.KasaFarki,
            ["adet_farki"] = hesap.AdetFarki,
            ["fark_tutari"] = hesap.FarkTutari,
            ["teslim_durak"] = hesap.TeslimDurak,
            ["onay_gerekli"] = hesap.OnayGerekli,
        }, id);
    }

    // ---------------------------------------------------------------- tahsilat
    /// <summary>Tahsilat kaydet-öncesi: şoför yalnızca yeni tahsilat ekleyebilir; iptal geri alınamaz ve
    /// iptal nedeni zorunludur; kayıt zamanı ve tahsil eden doldurulur.</summary>
    public static Veri.Kayit TahsilatOnce(Veri.Kayit t, Veri.Kayit? eski, Veri.Uygulama app)
    {
        // Drivers can only add collections. The date is forced to today and the collector to the
        // current user, whatever was submitted.
        if (Rol(app) == "sofor")
        {
            if (eski is not null) throw new Veri.Hata("Kaydedilmiş tahsilatı şoför değiştiremez; düzeltme için ofise başvurun (değişiklikler işlem kaydına yazılır).");
            t["tarih"] = Tr.Bugun();
            t["tahsil_eden"] = KullaniciId(app);
        }
        // Once a collection is cancelled, clearing the cancel flag on a later save is rejected.
        if (eski is not null && eski.Tam("iptal") == 1 && Cevir.Bos(t["iptal"]))
            throw new Veri.Hata("İptal edilmiş tahsilat geri alınamaz; yeni tahsilat girin.");
        // Any cancellation requires a non-blank reason.
        if (!Cevir.Bos(t["iptal"]) && Metin(t["iptal_nedeni"]) == "")
            throw new Veri.Hata("İptal nedeni yazılmalıdır.");
        // Record time and collector are filled only when empty, so existing values survive edits.
        if (Cevir.Bos(t["kayit_zamani"])) t["kayit_zamani"] = Tr.Simdi();
        if (Cevir.Bos(t["tahsil_eden"])) t["tahsil_eden"] = KullaniciId(app);
        return t;
    }

    /// <summary>Tahsilat kaydet-sonrası: bağlı seferin mutabakatı yenilensin.</summary>
    public static void TahsilatSonra(Veri.Kayit t, Veri.Kayit? eski, Veri.Uygulama app)
    {
        // Expected trip cash depends on collections, so both the current and the previous trip are
        // re-reconciled.
        foreach (var sid in new[] { t.Tam("sefer_id"), eski?.Tam("sefer_id") ?? 0L }.Where(x => x != 0).Distinct())
            SeferYenile(app, sid);
    }

    /// <summary>Ekmek gramaj denetimi: 200 g altı yasak, 10 g basamakla artmalı (toplu tüketim ekmeği hariç);
    /// tarife gramajı tanımlıysa ürün gramajı onunla aynı olmalı.</summary>
    public static void GramajDenetle(Veri.Kayit u)
    {
        // Missing gramaj reads as 0, so a bread product with no weight fails the rule below.
        var g = u.Tam("gramaj");
        // The rule applies to bread categories only, and not when `toplu_tuketim` is set. For
        // example 250 passes, 205 fails because (205 − 200) % 10 = 5, and 190 fails for being
        // under 200.
        if (EkmekKategori.Contains(u.Metin("kategori")) && Cevir.Bos(u["toplu_tuketim"]) && (g < 200 || (g - 200) % 10 != 0))
            throw new Veri.Hata($"Ekmek gramajı en az 200 g olmalı ve 10 g basamakla artmalıdır (200, 210, 220 …). Girilen: {g} g. Doğrudan tüketiciye sunulmayan toplu tüketim ekmeğinde bu kural uygulanmaz.");
        var tg = u.Tam("tarife_gramaji");
        // The tariff check applies to every category, but only when both weights are positive.
        if (tg > 0 && g > 0 && g != tg)
            throw new Veri.Hata($"Ürün gramajı ({g} g), belediye / esnaf odası tarifesinde beyan edilen gramajla ({tg} g) aynı olmalıdır.");
    }

    /// <summary>Ürünün aktif reçetesi: en yüksek versiyon, eşitlikte en yeni kayıt.</summary>
    public static Veri.Kayit? AktifRecete(Veri.Uygulama app, long uid)
    {
        // Id 0 returns null without a query.
        if (uid == 0) return null;
        // Among active recipes, the highest version wins, and ties go to the highest id.
        return app.Db.Satir(
            "SELECT * FROM `recete` WHERE `urun_id` = ? AND `aktif` = 1 ORDER BY `versiyon` DESC, `id` DESC LIMIT 1", uid);
    }

    /// <summary>Ürün kaydet-öncesi: gramaj denetimi; alerjenler = ek alerjenler ∪ aktif reçete alerjenleri,
    /// birim maliyet aktif reçeteden alınır.</summary>
    public static Veri.Kayit UrunOnce(Veri.Kayit u, Veri.Kayit? eski, Veri.Uygulama app)
    {
        // Weight rules are checked first, so an invalid product throws before its allergens or
        // cost change.
        GramajDenetle(u);
        // A new product has no id yet, so it gets no recipe lookup; only its extra allergens
        // count.
        var rec = eski is not null ? AktifRecete(app, eski.Id) : null;
        var hepsi = Liste(u["ek_alerjenler"]);
        // With an active recipe, the recipe's unit cost overwrites the product's cost in the saved
        // record.
        if (rec is not null) { hepsi.AddRange(Liste(rec["alerjenler"])); u["birim_maliyet"] = rec["birim_maliyet"]; }
        // Merges extra and recipe allergens in the fixed allergen order. Duplicates and unknown
        // codes drop out, and an empty result is stored as null.
        var birlesik = AlerjenSirala(hepsi);
        u["alerjenler"] = birlesik.Length > 0 ? birlesik : null;
        return u;
    }

    /// <summary>Ürünün reçete bağlantılı maliyet + alerjen tazelemesi.</summary>
    public static void UrunMaliyetYenile(Veri.Uygulama app, long uid)
    {
        // Same merge as `UrunOnce`, but written straight to the row. Without a recipe only
        // `alerjenler` is written and the unit cost is kept.
        if (Urun(app, uid) is not { } u) return;
        var rec = AktifRecete(app, uid);
        var hepsi = Liste(u["ek_alerjenler"]);
        var guncelle = new Veri.Kayit();
        if (rec is not null)
        {
            hepsi.AddRange(Liste(rec["alerjenler"]));
            guncelle["birim_maliyet"] = rec["birim_maliyet"];
        }
        var birlesik = AlerjenSirala(hepsi);
        guncelle["alerjenler"] = birlesik.Length > 0 ? birlesik : null;
        app.Db.Guncelle("urun", guncelle, uid);
    }

    /// <summary>Reçete maliyet yeniden hesabı:
    /// kalem maliyetleri, un-kg payı, verim başına reçete birim maliyeti.</summary>
    public static void ReceteYenile(Veri.Uygulama app, long rid)
    {
        // A missing recipe makes the recalculation a no-op.
        if (app.Db.Satir("SELECT * FROM `recete` WHERE `id` = ?", rid) is not { } r) return;
        var kalemler = app.Db.Satirlar("SELECT * FROM `recete_kalem` WHERE `recete_id` = ? ORDER BY `id`", rid);
        // Hammaddeler kalem başına bir kez okunur; un türündekilerin miktarı referans un kg'ını verir.
        var hm = new Dictionary<long, Veri.Kayit>();
        decimal unKg = 0;
        foreach (var k in kalemler)
        {
            hm[k.Id] = app.Db.Satir("SELECT * FROM `hammadde` WHERE `id` = ?", k.Tam("hammadde_id")) ?? new Veri.Kayit();
            // Reference flour is the summed quantity of every line whose raw material type is
            // `un`.
            if (hm[k.Id].Metin("tur") == "un") unKg += k.Ondalik("miktar");
        }
        decimal hammadde = 0;
        var alerjenler = new List<string>();
        foreach (var k in kalemler)
        {
            var m = hm[k.Id];
            var fiyat = m.Ondalik("ortalama_maliyet");
            // Line cost is quantity × the raw material's current average cost, rounded to 2.
            var tutar = Yuvarla(k.Ondalik("miktar") * fiyat, 2);
            var birim = m.MetinVeyaNull("birim") ?? "kg";
            // Baker's percentage is set only for kg or lt lines, with a missing unit counting as
            // kg, and only when there is flour. For example 0.6 against 1.0 kg of flour gives
            // 60.0.
            decimal? firinci = unKg > 0 && birim is "kg" or "lt"
                ? Yuvarla(k.Ondalik("miktar") / unKg * 100m, 1) : null;
            app.Db.Guncelle("recete_kalem", new Veri.Kayit
            {
                ["birim_maliyet"] = fiyat,
                ["satir_maliyet"] = tutar,
                ["firinci_yuzdesi"] = firinci,
            }, k.Id);
            hammadde += tutar;
            alerjenler.AddRange(Liste(m["alerjenler"]));
        }
        // Unit cost is raw cost per yielded piece plus per-piece packaging and labour/energy. Raw
        // cost 250.00 over 500 pieces gives 0.50, plus 0.10 and 0.20, for 0.80. A yield of 0 drops
        // the raw part.
        long verim = r.Tam("verim_adet");
        var birimMalz = Yuvarla((verim > 0 ? hammadde / verim : 0m) + r.Ondalik("ambalaj_maliyet_adet") + r.Ondalik("iscilik_enerji_adet"), 2);
        var birl = AlerjenSirala(alerjenler);
        app.Db.Guncelle("recete", new Veri.Kayit
        {
            ["hammadde_maliyeti"] = Yuvarla(hammadde, 2),
            ["referans_un_kg"] = Yuvarla(unKg, 3),
            ["birim_maliyet"] = birimMalz,
            ["alerjenler"] = birl.Length > 0 ? birl : null,
        }, rid);
        // The linked product's cost and allergens are refreshed from this recipe.
        if (!Cevir.Bos(r["urun_id"])) UrunMaliyetYenile(app, r.Tam("urun_id"));
    }

    /// <summary>Hammaddenin kullanıldığı tüm reçeteleri yeniden hesaplar.</summary>
    public static void HammaddeReceteleri(Veri.Uygulama app, long hid)
    {
        // Each recipe using the raw material is recalculated once, even when several of its lines
        // use it.
        foreach (var rid in app.Db.KolonTam("SELECT `recete_id` FROM `recete_kalem` WHERE `hammadde_id` = ?", hid).Distinct().ToList())
            ReceteYenile(app, rid);
    }

    /// <summary>Hammadde stok miktarı ve ortalama maliyeti lotlardan yeniden hesaplanır;
    /// ortalama maliyet değiştiyse (ya da istenirse) reçeteler de yenilenir.</summary>
    public static void HammaddeYenile(Veri.Uygulama app, long hid, bool receteleriYenile = false)
    {
        if (app.Db.Satir("SELECT * FROM `hammadde` WHERE `id` = ?", hid) is not { } h) return;
        // Lot count, remaining stock and remaining value are computed separately. An empty lot set
        // gives 0 for the sums.
        long n = app.Db.DegerTam("SELECT COUNT(*) FROM `hammadde_lot` WHERE `hammadde_id` = ?", hid);
        decimal stok = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan_miktar`),0) FROM `hammadde_lot` WHERE `hammadde_id` = ?", hid);
        decimal deger = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan_miktar` * `birim_fiyat`),0) FROM `hammadde_lot` WHERE `hammadde_id` = ?", hid);
        // The latest lot by date, then id, supplies the last purchase price.
        var son = app.Db.Satir("SELECT `birim_fiyat` FROM `hammadde_lot` WHERE `hammadde_id` = ? ORDER BY `tarih` DESC, `id` DESC LIMIT 1", hid);
        // Stock is written on every call, even when there are no lots.
        var guncelle = new Veri.Kayit { ["stok_miktari"] = Yuvarla(stok, 3) };
        decimal? yeniOrt = null;
        // With no lots, the average and last purchase price are left unchanged.
        if (n > 0)
        {
            // Weighted average over remaining stock: 10 kg at 20 plus 30 kg at 24 gives 920 / 40 =
            // 23.00. With no stock left, it falls back to the latest lot price, else the current
            // average.
            decimal ort = stok > 0.0005m ? deger / stok : son?["birim_fiyat"] is { } bf ? Cevir.Ondalik(bf) : h.Ondalik("ortalama_maliyet");
            yeniOrt = Yuvarla(ort, 2);
            guncelle["ortalama_maliyet"] = yeniOrt;
            guncelle["son_alis_fiyati"] = son?["birim_fiyat"];
        }
        app.Db.Guncelle("hammadde", guncelle, hid);
        // Recipes are recalculated when forced or when the average moved by more than 0.001; this
        // triggers `ReceteYenile` for each of them.
        if (receteleriYenile || (yeniOrt is { } y && Math.Abs(y - h.Ondalik("ortalama_maliyet")) > 0.001m))
            HammaddeReceteleri(app, hid);
    }

    /// <summary>Lot kaydet-öncesi: üretimde kullanılmışsa miktar tüketimin altına düşürülemez;
    /// <c>kalan = miktar − tüketim</c>, "kabul edilmedi" ise kalan sıfırlanır.</summary>
    public static Veri.Kayit LotOnce(Veri.Kayit l, Veri.Kayit? eski, Veri.Uygulama app)
    {
        // Consumption is the total already drawn from this lot by production; a new lot has 0.
        decimal tuketim = eski is not null
            ? app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar`),0) FROM `lot_tuketim` WHERE `hammadde_lot_id` = ?", eski.Id) : 0;
        // A lot that production has drawn from cannot be moved to another raw material.
        if (eski is not null && tuketim > 0 && eski.Tam("hammadde_id") != l.Tam("hammadde_id"))
            throw new Veri.Hata("Üretimde kullanılmış lotun hammaddesi değiştirilemez.");
        // An empty `kabul_uygun` marks the lot as rejected. Its remaining quantity becomes 0,
        // which is refused once the lot has been used.
        if (Cevir.Bos(l["kabul_uygun"]))
        {
            if (tuketim > 0) throw new Veri.Hata("Üretimde kullanılmış lot sonradan \"kabul edilmedi\" yapılamaz; geri çağırma için izlenebilirlik raporunu kullanın.");
            l["kalan_miktar"] = 0;
            return l;
        }
        // Remaining = quantity − consumed: 25 minus 10.5 gives 14.500.
        decimal kalan = Yuvarla(l.Ondalik("miktar") - tuketim, 3);
        // A shortfall beyond 0.0005 is rejected. Smaller rounding noise is clamped to 0 on the
        // next line.
        if (kalan < -0.0005m) throw new Veri.Hata("Lot miktarı üretimde kullanılan miktarın (" + Tr.SayiBicim(tuketim, 3) + ") altına düşürülemez.");
        l["kalan_miktar"] = Math.Max(0m, kalan);
        return l;
    }

    /// <summary>Lot kaydet-sonrası: her iki hammaddenin ortalama maliyet/stok değeri (ve reçetelerin payı) tazelenir.</summary>
    public static void LotSonra(Veri.Kayit l, Veri.Kayit? eski, Veri.Uygulama app)
    {
        // Refreshes the lot's raw material, and also the previous one when the lot moved, so both
        // stock values stay correct.
        HammaddeYenile(app, l.Tam("hammadde_id"));
        if (eski is not null && eski.Tam("hammadde_id") != l.Tam("hammadde_id"))
            HammaddeYenile(app, eski.Tam("hammadde_id"));
    }

    /// <summary>Hamur ağırlığı (g): <c>hamur_gramaj</c> tanımlı değilse ürün gramajı.</summary>
    public static decimal HamurGram(Veri.Kayit u)
    {
        // A dough weight of 0 or missing falls back to the product weight.
        var hg = u.Ondalik("hamur_gramaj");
        return hg != 0 ? hg : u.Ondalik("gramaj");
    }

    /// <summary>Ürün adedi için reçete ölçeği: hamur verimi (kg) tanımlıysa hamur ağırlığından, yoksa adet veriminden.</summary>
    public static decimal ReceteOlcek(Veri.Kayit r, Veri.Kayit u, decimal adet)
    {
        // Dough-based scaling: 300 pieces of 350 g against a 52.5 kg dough yield gives 300 × 350 /
        // 1000 / 52.5 = 2.0 recipes.
        var hg = HamurGram(u);
        if (r.Ondalik("verim_hamur_kg") > 0 && hg > 0)
            return adet * hg / 1000m / r.Ondalik("verim_hamur_kg");
        // Otherwise the scale is pieces / piece yield. With neither yield set it is 0, so no raw
        // material is required.
        return r.Tam("verim_adet") > 0 ? adet / r.Tam("verim_adet") : 0m;
    }

    /// <summary>Tezgah satış tahmini: <c>tezgah_gunluk × özel gün katsayısı</c>
    /// (arife / bayram / resmî tatil; ramazan katsayısı yalnız pide kategorisine).</summary>
    public static long TezgahTahmini(Veri.Uygulama app, Veri.Kayit u, string? ozelGun)
    {
        // The Ramadan factor applies only to the `pide` category. Other categories, and unknown or
        // null keys, use 1.
        decimal k = ozelGun switch
        {
            "arife" => app.SektorAyarOndalik("katsayi_arife", 1.4m),
            "bayram" => app.SektorAyarOndalik("katsayi_bayram", 0.6m),
            "resmi_tatil" => app.SektorAyarOndalik("katsayi_tatil", 0.8m),
            "ramazan" when u.Metin("kategori") == "pide" => app.SektorAyarOndalik("katsayi_ramazan", 2.0m),
            _ => 1m,
        };
        // Rounded away from zero: 40 × 1.4 gives 56.
        return (long)Yuvarla(u.Tam("tezgah_gunluk") * k, 0);
    }

    /// <summary>Hammadde gereksinimi: hammadde toplamları, reçete başına ayrıntı ve reçetesiz ürünler.</summary>
    public sealed class Ihtiyac
    {
        /// <summary>
        /// Total required quantity per raw material id across all recipes.
        /// </summary>
        public Dictionary<long, decimal> Hammadde { get; } = new();
        public Dictionary<long, ReceteIhtiyaci> Recete { get; } = new();
        /// <summary>
        /// Names of products without an active recipe, or "#id" when the product has no name.
        /// </summary>
        public List<string> Recetesiz { get; } = new();
    }

    /// <summary>
    /// Per-recipe accumulation; products sharing a recipe add into one entry.
    /// </summary>
    public sealed class ReceteIhtiyaci
    {
        /// <summary>
        /// Sum of the recipe scales of every product using this recipe.
        /// </summary>
        public decimal Olcek { get; set; }
        /// <summary>
        /// Flour required: each scale times the recipe's reference flour kg.
        /// </summary>
        public decimal UnKg { get; set; }
        /// <summary>
        /// Flour capacity of the mixer from the recipe; 0 means no limit is known.
        /// </summary>
        public decimal Kapasite { get; init; }
        /// <summary>
        /// Batch count, filled only after every product has been added.
        /// </summary>
        public long Parti { get; set; }
        public string Ad { get; init; } = "";
        public Dictionary<long, decimal> Kalemler { get; } = new();
        public List<string> Urunler { get; } = new();
    }

    /// <summary>Ürün adetlerinin reçete tabanlı hammadde ihtiyacı ve yoğurucu kapasitesine göre parti sayısı.</summary>
    public static Ihtiyac HammaddeIhtiyaci(Veri.Uygulama app, IEnumerable<KeyValuePair<long, long>> adetler)
    {
        var r = new Ihtiyac();
        foreach (var (uid, adet) in adetler)
        {
            // Products with zero or negative quantity are skipped entirely.
            if (adet <= 0) continue;
            var u = Urun(app, uid) ?? new Veri.Kayit();
            var rec = AktifRecete(app, uid);
            if (rec is null) { r.Recetesiz.Add(u.MetinVeyaNull("ad") ?? "#" + uid); continue; }
            var olcek = ReceteOlcek(rec, u, adet);
            var rid = rec.Id;
            // The first product using a recipe creates its entry; later products add into it.
            if (!r.Recete.TryGetValue(rid, out var ri)) r.Recete[rid] = ri = new ReceteIhtiyaci
            { Ad = rec.Metin("ad"), Kapasite = rec.Ondalik("karici_kapasite_un_kg") };
            ri.Olcek += olcek;
            ri.UnKg += olcek * rec.Ondalik("referans_un_kg");
            ri.Urunler.Add(u.Metin("ad") + " × " + adet);
            foreach (var k in app.Db.Satirlar("SELECT * FROM `recete_kalem` WHERE `recete_id` = ? ORDER BY `id`", rid))
            {
                // Line quantity × scale is added both to the overall raw-material total and to the
                // recipe's own breakdown.
                var miktar = k.Ondalik("miktar") * olcek;
                var hid = k.Tam("hammadde_id");
                r.Hammadde[hid] = r.Hammadde.GetValueOrDefault(hid) + miktar;
                ri.Kalemler[hid] = ri.Kalemler.GetValueOrDefault(hid) + miktar;
            }
        }
        // Batches = ceiling(flour / capacity), at least 1; 130 kg against a 50 kg capacity gives
        // 2.6, so 3. Without a capacity the count is 1.
        foreach (var ri in r.Recete.Values)
            ri.Parti = ri.Kapasite > 0 ? Math.Max(1L, (long)Math.Ceiling(ri.UnKg / ri.Kapasite - 0.000000001m)) : 1;
        return r;
    }

    /// <summary>Hammaddenin son 14 gün ortalama günlük üretim tüketimi.</summary>
    public static decimal HammaddeGunlukTuketim(Veri.Uygulama app, long hid) =>
        Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar`),0) FROM `lot_tuketim` WHERE `hammadde_id` = ? AND `tarih` >= ?",
            hid, Tr.TarihEkle(Tr.Bugun(), -14, "day")) / 14m, 3);

    /// <summary>Üretim planı kaydet-öncesi: tamamlanmış (stoğu düşülmüş) plan yalnızca yönetici tarafından
    /// değiştirilebilir.</summary>
    public static Veri.Kayit PlanOnce(Veri.Kayit p, Veri.Kayit? eski, Veri.Uygulama app)
    {
        // A completed plan has already consumed stock, so only managers may change it.
        if (eski is not null && eski.Metin("durum") == "tamamlandi" && !Yetkili(app))
            throw new Veri.Hata("Tamamlanmış (stoğu düşülmüş) üretim planı yalnızca yönetici tarafından değiştirilebilir.");
        return p;
    }

    /// <summary>Yukarı yuvarlanmış bölme (bölen 0 ya da negatifse pay aynen).</summary>
    private static long Tavan(long a, long b) => b > 0 ? (a + b - 1) / b : a;

    // ---------------------------------------------------------------- üretim planı
    /// <summary>Üretim planı kalemlerini ve toplamlarını yeniden hesaplar: önerilen/planlanan adet, tepsi, hamur,
    /// gramaj durumu, parti no, un kg ve çuval.</summary>
    public static void PlanYenile(Veri.Uygulama app, long id)
    {
        // A missing plan makes the recalculation a no-op.
        if (app.Db.Satir("SELECT * FROM `uretim_plani` WHERE `id` = ?", id) is not { } p) return;
        var tarih = Gun(p["uretim_tarihi"]);
        long pl = 0, tp = 0, uA = 0, fA = 0;
        decimal hamur = 0, unKg = 0;
        foreach (var k in app.Db.Satirlar("SELECT * FROM `uretim_plani_kalem` WHERE `uretim_plani_id` = ? ORDER BY `id`", id))
        {
            var u = Urun(app, k.Tam("urun_id")) ?? new Veri.Kayit();
            // A missing tray capacity, or one below 1, is treated as 1 so the tray division never
            // divides by 0.
            long kapasite = Math.Max(1L, u["tepsi_kapasitesi"] == null ? 1L : u.Tam("tepsi_kapasitesi"));
            decimal hamurGram = HamurGram(u);
            // Suggested = orders + fixed + special + counter estimate − carried over, clamped at 0
            // on the next line.
            long hamOneri = k.Tam("siparis_adet") + k.Tam("sabit_adet") + k.Tam("ozel_adet") + k.Tam("tezgah_tahmin") - k.Tam("devreden");
            long onerilen = Math.Max(0L, hamOneri);
            // An explicit planned count, including 0, is kept; only null falls back to the
            // suggestion.
            long ad = k["planlanan_adet"] is null ? onerilen : k.Tam("planlanan_adet");
            decimal numune = k.Ondalik("numune_ortalama_gram"), ug = u.Ondalik("gramaj");
            // Sample check: an average of at least 98% of the nominal weight is `uygun`. For 250 g
            // the limit is 245, so 244.9 fails; missing either value gives `olculmedi`.
            var gramajDurumu = numune > 0 && ug > 0 ? (numune + 0.000000001m >= ug * 0.98m ? "uygun" : "uygunsuz") : "olculmedi";
            var rec = AktifRecete(app, k.Tam("urun_id"));
            var hamurKg = Yuvarla(ad * hamurGram / 1000m, 2);
            // The batch number is written here. `UretimTuket` later copies it from this line into
            // each consumption record.
            app.Db.Guncelle("uretim_plani_kalem", new Veri.Kayit
            {
                ["onerilen_adet"] = onerilen,
                ["planlanan_adet"] = ad,
                ["tepsi_sayisi"] = Tavan(ad, kapasite),
                ["hamur_kg"] = hamurKg,
                ["gramaj_durumu"] = gramajDurumu,
                ["parti_no"] = PartiNo(tarih, u.MetinVeyaNull("kod") ?? k.Tam("urun_id").ToString(Inv)),
            }, k.Id);
            // The tray total adds per-line ceilings, which can be larger than a ceiling of the
            // summed pieces.
            pl += ad; tp += Tavan(ad, kapasite); hamur += hamurKg; uA += k.Tam("uretilen_adet"); fA += k.Tam("fire_adet");
            // Only products with an active recipe contribute flour.
            if (rec is not null) unKg += ReceteOlcek(rec, u, ad) * rec.Ondalik("referans_un_kg");
        }
        // Sacks are flour / 50 to one decimal: 137 kg gives 2.74, so 2.7.
        app.Db.Guncelle("uretim_plani", new Veri.Kayit
        {
            ["toplam_planlanan"] = pl,
            ["toplam_tepsi"] = tp,
            ["toplam_hamur_kg"] = Yuvarla(hamur, 2),
            ["toplam_uretilen"] = uA,
            ["toplam_fire"] = fA,
            ["toplam_un_kg"] = Yuvarla(unKg, 2),
            ["un_cuval"] = Yuvarla(unKg / 50m, 1),
        }, id);
    }

    /// <summary>Plan için hammadde stok düşümü. Kullanılan adet = üretilen + fire (yoksa planlanan).</summary>
    public static string UretimTuket(Veri.Uygulama app, long planId)
    {
        // A missing plan falls back to an empty record, so the date is empty and the loop finds no
        // lines.
        var plan = app.Db.Satir("SELECT * FROM `uretim_plani` WHERE `id` = ?", planId) ?? new Veri.Kayit();
        var tarih = Gun(plan["uretim_tarihi"]);
        var eksik = new Dictionary<long, decimal>();
        var etkiHammadde = new List<long>();
        int dusen = 0;
        foreach (var k in app.Db.Satirlar("SELECT * FROM `uretim_plani_kalem` WHERE `uretim_plani_id` = ? ORDER BY `id`", planId))
        {
            var u = Urun(app, k.Tam("urun_id")) ?? new Veri.Kayit();
            var r = AktifRecete(app, k.Tam("urun_id"));
            if (r is null) continue;
            // Pieces used = produced + waste. When that is 0 the planned count is used, and when
            // that is also 0 the line is skipped.
            long ad = k.Tam("uretilen_adet") + k.Tam("fire_adet");
            if (ad <= 0) ad = k.Tam("planlanan_adet");
            if (ad <= 0) continue;
            var ol = ReceteOlcek(r, u, ad);
            foreach (var rk in app.Db.Satirlar("SELECT * FROM `recete_kalem` WHERE `recete_id` = ? ORDER BY `id`", r.Id))
            {
                // The required quantity is rounded to 3 decimals, and non-positive needs are
                // skipped.
                decimal ihtiyac = Yuvarla(rk.Ondalik("miktar") * ol, 3);
                if (ihtiyac <= 0) continue;
                long hid = rk.Tam("hammadde_id");
                // Water-type raw materials are neither consumed nor reported as short.
                if (app.Db.DegerMetin("SELECT `tur` FROM `hammadde` WHERE `id` = ?", hid) == "su") continue;
                // Remembers each affected raw material once, for the stock and average refresh
                // after all lines.
                if (!etkiHammadde.Contains(hid)) etkiHammadde.Add(hid);
                // Lotlar SKT'ye, sonra tarihe göre tüketilir (SKT'siz lotlar en sonda).
                foreach (var lot in app.Db.Satirlar(
                    "SELECT * FROM `hammadde_lot` WHERE `hammadde_id` = ? AND `kalan_miktar` > 0 AND `kabul_uygun` = 1" +
                    " AND `tarih` <= ? AND (`skt` IS NULL OR `skt` >= ?)" +
                    " ORDER BY (CASE WHEN `skt` IS NULL THEN 1 ELSE 0 END), `skt`, `tarih`, `id`", hid, tarih, tarih))
                {
                    // Takes the smaller of remaining need and lot balance. Need 30 against lots of
                    // 12 and 10 gives two movements and 8 short.
                    decimal d = Yuvarla(Math.Min(ihtiyac, lot.Ondalik("kalan_miktar")), 3);
                    if (d <= 0) continue;
                    // Each draw lowers the lot and records a consumption row. `PlanSonra` counts
                    // these rows and `UretimGeriAl` reverses them.
                    app.Db.Guncelle("hammadde_lot", new Veri.Kayit { ["kalan_miktar"] = Yuvarla(lot.Ondalik("kalan_miktar") - d, 3) }, lot.Id);
                    app.Kaydet("lot_tuketim",
                        new Veri.Kayit
                        {
                            ["tarih"] = tarih,
                            ["hammadde_lot_id"] = lot.Id,
                            ["hammadde_id"] = hid,
                            ["uretim_plani_id"] = planId,
                            ["urun_id"] = k.Tam("urun_id"),
                            ["parti_no"] = k["parti_no"],
                            ["miktar"] = d,
                        }, null, null, new Veri.KaydetSecenek { Sessiz = true, Denetim = false });
                    dusen++; ihtiyac = Yuvarla(ihtiyac - d, 3);
                    if (ihtiyac <= 0.0005m) break;
                }
                // Unmet need is accumulated per raw material across all lines for the message.
                if (ihtiyac > 0.0005m) eksik[hid] = eksik.GetValueOrDefault(hid) + ihtiyac;
            }
        }
        // Stock and averages are refreshed once per affected raw material, which can cascade into
        // recipe recalculation.
        foreach (var hid in etkiHammadde) HammaddeYenile(app, hid);
        var msg = $"Stok düşüldü ({dusen} lot hareketi, FIFO/SKT sırası).";
        if (eksik.Count > 0) msg += " Stokta yetmeyen: " + string.Join(", ", eksik.Select(
            e => app.GorunumAdi("hammadde", e.Key) + " " + Tr.SayiBicim(e.Value, 2))) + ".";
        return msg;
    }

    /// <summary>Planın stok düşümünü geri alır: lot kalanları iade edilir, tüketim kayıtları silinir.</summary>
    public static void UretimGeriAl(Veri.Uygulama app, long planId)
    {
        var etki = new List<long>();
        foreach (var t in app.Db.Satirlar("SELECT * FROM `lot_tuketim` WHERE `uretim_plani_id` = ?", planId))
        {
            // Each consumption amount is added back to its own lot.
            app.Db.Sorgu("UPDATE `hammadde_lot` SET `kalan_miktar` = `kalan_miktar` + ? WHERE `id` = ?", t.Ondalik("miktar"), t.Tam("hammadde_lot_id"));
            if (!etki.Contains(t.Tam("hammadde_id"))) etki.Add(t.Tam("hammadde_id"));
        }
        // All consumption rows of the plan are removed, so it counts as not consumed afterwards.
        app.Db.Sorgu("DELETE FROM `lot_tuketim` WHERE `uretim_plani_id` = ?", planId);
        foreach (var hid in etki) HammaddeYenile(app, hid);
    }

    /// <summary>Plan kaydet-sonrası: toplamlar yenilenir; tamamlanmış planda stok bir kez düşülür,
    /// tamamlanmıştan çıkan planda düşüm geri alınır.</summary>
    public static void PlanSonra(Veri.Kayit p, Veri.Kayit? eski, Veri.Uygulama app, List<Veri.Kayit>? kalemler)
    {
        long planId = p.Id;
        // Totals and batch numbers are written first, because consumption records copy the line's
        // batch number.
        PlanYenile(app, planId);
        // Existing consumption rows show whether stock was already deducted for this plan.
        long lotSayisi = app.Db.DegerTam("SELECT COUNT(*) FROM `lot_tuketim` WHERE `uretim_plani_id` = ?", planId);
        if (p.Metin("durum") == "tamamlandi")
        {
            // Kalemler yeniden gönderildiyse eski düşüm geri alınıp stok yeniden düşülür.
            if (lotSayisi > 0 && kalemler is not null) { UretimGeriAl(app, planId); lotSayisi = 0; }
            // Deduction runs only when nothing is recorded, so re-saving a completed plan without
            // lines does not deduct twice.
            if (lotSayisi == 0) app.Db.Guncelle("uretim_plani", new Veri.Kayit { ["stok_notu"] = UretimTuket(app, planId) }, planId);
        }
        else if (lotSayisi > 0)
        {
            // A plan leaving completed status has its deduction reversed and a note stored.
            UretimGeriAl(app, planId);
            app.Db.Guncelle("uretim_plani", new Veri.Kayit { ["stok_notu"] = "Plan tamamlanmış durumdan çıkarıldı; stok düşümü geri alındı." }, planId);
        }
        // The flag is derived from the actual consumption rows after all the steps above.
        app.Db.Guncelle("uretim_plani", new Veri.Kayit
        {
            ["stok_dusuldu"] = app.Db.DegerTam("SELECT COUNT(*) FROM `lot_tuketim` WHERE `uretim_plani_id` = ?", planId) > 0 ? 1 : 0,
        }, planId);
    }

    /// <summary>Üretim planı ekran satırı.</summary>
    public sealed class PlanSatiri
    {
        public long UrunId { get; init; }
        public Veri.Kayit Urun { get; init; } = new Veri.Kayit();
        public long Siparis { get; init; }
        public long Sabit { get; init; }
        public long Ozel { get; init; }
        public long Tezgah { get; init; }
        public long Devreden { get; init; }
        public long Onerilen { get; init; }
        public long Planlanan { get; init; }
        public long Tepsi { get; init; }
        public decimal Hamur { get; init; }
        /// <summary>
        /// Nullable so omitted produced, waste and sample values are not written over stored
        /// values.
        /// </summary>
        public long? UretilenAdet { get; set; }
        public long? FireAdet { get; set; }
        public decimal? NumuneOrtalamaGram { get; set; }
    }

    /// <summary>Üretim planını kalemleriyle kaydeder; mevcut kalemler ürün bazında eşlenir,
    /// <paramref name="ek"/> alanları üst kayda eklenir, yeni plan taslak olarak açılır.</summary>
    public static long PlanKaydet(Veri.Uygulama app, string tarih, string vardiya, IEnumerable<PlanSatiri> satirlar, Veri.Kayit? mevcut, Veri.Kayit? ek = null)
    {
        // Maps product id to existing line id, so saving updates the existing lines instead of
        // adding new ones.
        var varKalem = new Dictionary<long, long>();
        if (mevcut is not null) foreach (var k in app.Kalemler("uretim_plani", mevcut.Id))
            varKalem[k.Tam("urun_id")] = k.Id;
        var liste = new List<Veri.Kayit>();
        foreach (var s in satirlar)
        {
            var k = new Veri.Kayit
            {
                ["urun_id"] = s.UrunId, ["siparis_adet"] = s.Siparis, ["sabit_adet"] = s.Sabit,
                ["ozel_adet"] = s.Ozel, ["tezgah_tahmin"] = s.Tezgah, ["devreden"] = s.Devreden,
                ["planlanan_adet"] = s.Planlanan,
            };
            if (s.UretilenAdet is { } ua) k["uretilen_adet"] = ua;
            if (s.FireAdet is { } fa) k["fire_adet"] = fa;
            if (s.NumuneOrtalamaGram is { } no) k["numune_ortalama_gram"] = no;
            // Reusing the stored line id makes the save update that line. Two rows with the same
            // product would both carry the same id.
            if (varKalem.TryGetValue(s.UrunId, out var kid)) k["id"] = kid;
            liste.Add(k);
        }
        var ust = new Veri.Kayit { ["uretim_tarihi"] = tarih, ["vardiya"] = vardiya };
        // Extra fields never override the date or shift set just above.
        if (ek is not null) foreach (var (alan, deger) in ek)
            if (!ust.ContainsKey(alan)) ust[alan] = deger;
        // Yeni plan, durum verilmemişse taslak açılır.
        if (mevcut is null && !ust.ContainsKey("durum")) ust["durum"] = "taslak";
        // Saves the header and lines in one call with the `SessizSecenek` options.
        return app.Kaydet("uretim_plani", ust, mevcut?.Id, liste, Veri.KaydetSecenek.SessizSecenek);
    }

    /// <summary>Tarihin üretim planı satırları (aktif ürünler, ada göre): talep (sipariş/sabit/özel), tezgah tahmini,
    /// devreden, önerilen ve planlanan adet, tepsi ve hamur. Talebi ve mevcut kalemi olmayan ürün atlanır.
    /// Planlanan: formdaki değer, yoksa mevcut kalemdeki, yoksa önerilen.</summary>
    public static OrderedDictionary<long, PlanSatiri> PlanSatirlari(Veri.Uygulama app, string tarih, string? ozelGun,
        IReadOnlyDictionary<long, long>? devreden = null, IReadOnlyDictionary<long, string>? planlanan = null,
        IReadOnlyDictionary<long, Veri.Kayit>? mevcutKalem = null)
    {
        // Demand for all customers on the date, per product.
        var talep = TalepHesapla(app, tarih);
        var satirlar = new OrderedDictionary<long, PlanSatiri>();
        // Active products in name order; the returned dictionary keeps this order.
        foreach (var u in app.Listele("urun", new Veri.Kosul { ["aktif"] = 1 }, "ad ASC"))
        {
            long x = u.Id;
            // Products with no demand get zero counts.
            var tp = talep.GetValueOrDefault(x) ?? new Talep();
            long tz = TezgahTahmini(app, u, ozelGun);
            var kalem = mevcutKalem is not null && mevcutKalem.TryGetValue(x, out var km) ? km : null;
            // The form's carry-over value, clamped at 0, wins. Otherwise the existing line's value
            // is used, else 0.
            long dev = devreden is not null && devreden.TryGetValue(x, out var d0)
                ? Math.Max(0L, d0) : kalem?.Tam("devreden") ?? 0L;
            long onerilen = Math.Max(0L, tp.Siparis + tp.Sabit + tp.Ozel + tz - dev);
            // A product is listed only if it has demand or an existing line. A counter-only
            // estimate with no orders and no line is skipped.
            if (onerilen == 0 && tp.Siparis == 0 && tp.Sabit == 0 && tp.Ozel == 0 && kalem is null) continue;
            long pl;
            // Planned count precedence: non-blank form value (clamped at 0), then the existing
            // line's stored value, then the suggestion.
            if (planlanan is not null && planlanan.TryGetValue(x, out var ps) && Metin(ps) != "")
                pl = Math.Max(0L, Tamsayi(ps));
            else if (kalem is not null && kalem["planlanan_adet"] is not null)
                pl = kalem.Tam("planlanan_adet");
            else pl = onerilen;
            // Tray capacity is at least 1, so a zero or missing capacity means one piece per tray.
            long kap = Math.Max(1L, u.Tam("tepsi_kapasitesi"));
            satirlar[x] = new PlanSatiri
            {
                UrunId = x, Urun = u, Siparis = tp.Siparis, Sabit = tp.Sabit, Ozel = tp.Ozel,
                Tezgah = tz, Devreden = dev, Onerilen = onerilen, Planlanan = pl,
                Tepsi = Tavan(pl, kap), Hamur = Yuvarla(pl * HamurGram(u) / 1000m, 2),
            };
        }
        return satirlar;
    }

    /// <summary>Özel sipariş kaydet-öncesi: tutar yoksa önerilen fiyat; onay için asgari kapora,
    /// teslim için kalan ödemenin alınmış olması; günlük kişi kapasitesi aşımı ve bir yıl sonraki tekrar tarihi.</summary>
    public static Veri.Kayit OzelOnce(Veri.Kayit o, Veri.Kayit? eski, Veri.Uygulama app)
    {
        // An empty or non-positive total takes the suggested price, or 0 when that is null.
        if (Cevir.Bos(o["toplam_tutar"]) || o.Ondalik("toplam_tutar") <= 0) o["toplam_tutar"] = o["onerilen_fiyat"] ?? 0;
        decimal toplam = o.Ondalik("toplam_tutar"), kapora = o.Ondalik("kapora");
        decimal kalan = Yuvarla(toplam - kapora, 2);
        decimal minKapora = app.SektorAyarOndalik("min_kapora", 30m);
        var dr = o.Metin("durum");
        bool onayli = dr is "onaylandi" or "atolyede" or "hazir";
        // Confirmed statuses need a deposit of at least total × minimum% / 100, allowing 0.004
        // slack. A total of 1000 at 30% needs 300.00, so 299.99 is rejected.
        if (onayli && kapora + 0.004m < Yuvarla(toplam * minKapora / 100m, 2))
            throw new Veri.Hata("Kapora, sipariş tutarının en az %" + Tr.SayiKisa(minKapora, 4) + "'i (" + Tr.ParaBicim(toplam * minKapora / 100m, "₺") + ") olmadan sipariş onaylanamaz. Alınan kapora: " + Tr.ParaBicim(kapora, "₺") + ".");
        // Delivery requires the remainder to be marked paid once it exceeds 0.004.
        if (dr == "teslim_edildi" && kalan > 0.004m && Cevir.Bos(o["kalan_odendi"]))
            throw new Veri.Hata("Kalan tutar (" + Tr.ParaBicim(kalan, "₺") + ") tahsil edilmeden sipariş teslim edildi yapılamaz; \"Kalan ödendi\" işaretleyin.");
        if (!Cevir.Bos(o["teslim_tarihi"]))
        {
            var tarih = Gun(o["teslim_tarihi"]);
            // Sums the guests of other non-cancelled special orders on the same date, excluding
            // this record; a new one uses id 0.
            var kisi = app.Db.DegerTam("SELECT COALESCE(SUM(`kisi_sayisi`),0) FROM `ozel_siparis` WHERE `teslim_tarihi` = ? AND `durum` <> 'iptal' AND `id` <> ?", tarih, eski?.Id ?? 0);
            // Going over capacity only sets a flag and never rejects the order. Cancelled orders
            // are never flagged, and the capacity defaults to 150.
            o["kapasite_asimi"] = dr != "iptal" && kisi + o.Tam("kisi_sayisi") > app.SektorAyarTam("gunluk_kisi_kapasitesi", 150) ? 1 : 0;
            // The repeat date is the delivery date plus one year.
            o["tekrar_tarihi"] = Tr.TarihEkle(tarih, 1, "year");
        }
        return o;
    }

    /// <summary>İçindekiler metnini belgeye kaçırır; verilen alerjen kodlarının malzeme kelimeleri
    /// (uzun olan önce eşleşir) <c>**kalın**</c> işaretlenir.</summary>
    public static string IcindekilerBelge(string? metin, object? alerjenler)
    {
        // Collects escaped root words for each known allergen code; unknown codes add nothing.
        var kokler = new List<string>();
        foreach (var alan in Liste(alerjenler))
            if (AlerjenKelime.TryGetValue(alan, out var kel)) kokler.AddRange(kel.Select(Regex.Escape));
        // Escaping runs before matching, so the bold markers are added to already escaped text.
        string metinKacis = BelgeBicim.Kacis(metin);
        // Without roots the escaped text is returned unchanged.
        if (kokler.Count == 0) return metinKacis;
        // Longest roots first, so the alternation prefers them: "yer fıstığı" is tried before
        // shorter roots.
        kokler = kokler.OrderByDescending(k => k.Length).ToList();
        // Matches a root at a word start followed by any letters, ignoring case. With gluten,
        // "Buğday unu" becomes "**Buğday** **unu**".
        return Regex.Replace(metinKacis, @"(?<![\p{L}])((?:" + string.Join("|", kokler) + @")\p{L}*)",
            "**$1**", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
