/*
 * Registers the bakery sector extension with the host interface. It supplies fixed brand and title
 * texts, then uses Davranislar to attach hooks to the Davranis object it receives. The hooks are
 * keyed by table name: virtual fields, list filters for the driver role, save and delete hooks,
 * row colours and detail panels. Davranislar also registers dashboards, reports, pages, printable
 * documents, demo data and tests. Most hooks hand off to helper classes, but the standing-order
 * overlap and auto-closing rules and SiparisOnce's cutoff and one-order-per-day checks are
 * implemented here. EkranSenaryolari builds screen scenarios from current data, so several appear
 * only when a matching record exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace FirinRota
{
    /// <summary>
    /// Fırın / pastane imalathanesi sektör uzantısı.
    /// </summary>
    public sealed class FirinRotaSektoru : ArayuzSektoru
    {
        /// <summary>
        /// Brand metadata shown by the host. Each GirisMaddeleri entry holds a short key before the
        /// vertical bar and its descriptive sentence after it.
        /// </summary>
        public override Marka Marka { get; } = new Marka
        {
            Ad = "FırınRota",
            AsciiAd = "FirinRota",
            UrunKodu = "FR",
            Sektor = "Fırın, Pastane ve Unlu Mamul İmalathaneleri",
            Slogan = "Siparişten fırına, fırından durağa: üretim, dağıtım, bayat iade ve tahsilat",
            Renk = "#9a3412",
            Ikon = "bugday",
            Surum = "1.0.0",
            GirisMaddeleri = new[]
            {
                "izgara|Sabit ve günlük sipariş matrisi, iade-akıllı sipariş önerisi",
                "alev|Üretim listesi, hamur ve un hesabı, karıcı partileri, fırın panosu",
                "kamyon|Yükleme listesi, şoför teslim ekranı, sefer ve kasa mutabakatı",
                "yenile|Bayat iade politikası: tam, yüzde limitli ya da iade yok",
                "kitap|Reçete maliyeti, FIFO hammadde lotu ve parti izlenebilirliği"
            }
        };

        public override string GirisBasligi => "Siparişten fırına, fırından durağa: üretim, dağıtım, bayat iade ve tahsilat.";

        public override string FirmaEtiketi => "Fırın / pastane";

        public override string FirmaOrnegi => "Örn. Altınbaşak Ekmek Fırını ve Pastanesi";

        public override string DemoFirmaAdi => "Altınbaşak Ekmek Fırını ve Pastanesi";

        /// <summary>
        /// Called with the host's Davranis collector. Each registration is keyed by a table name,
        /// or by a page, report or document key, and the lambdas receive the record and the running
        /// Uygulama. A ListeKosul lambda that returns null adds no filter, so only the driver role
        /// is restricted.
        /// </summary>
        public override void Davranislar(Davranis d)
        {
            // ------------------------------ Sanal alanlar ------------------------------
            d.Sanal("musteri", "bakiye", (k, app) => Fr.MusteriBakiye(app, k.Id));

            // Müşteri ekranı: şoför yalnızca kendi rotalarındaki durakları görür.
            d.ListeKosul("musteri", app => Fr.Rol(app) == "sofor"
                ? new Kosul { ["rota_id"] = BosIse0(Fr.SoforRotalari(app)) }
                : null);

            // Registers the customer detail panel. Operation 0 is then enabled only for customers
            // that have a rota_id.
            d.DetayEk("musteri", (k, app) => FrArayuz.MusteriOzeti(k, app));
            d.IslemKosulu("musteri", 0, (k, app) => !Cevir.Bos(k["rota_id"]));
            // Colour checks run in order: pasif is grey first, then red for askida or for a
            // balance above a positive credit limit. A limit of 0 never triggers red; with limit
            // 1000 and bakiye 1200 the row is red.
            d.SatirRengi("musteri", (k, app) =>
                k.Metin("durum") == "pasif" ? "gri" :
                k.Metin("durum") == "askida" ||
                (k.Ondalik("kredi_limiti") > 0 && k.Ondalik("bakiye") > k.Ondalik("kredi_limiti")) ? "kirmizi" : null);

            // ------------------------------ Rota ------------------------------
            d.Varsayilan("rota", "kasa_farki_toleransi", app => app.SektorAyar("kasa_toleransi", 50));
            // Stop count for a route. COALESCE treats a null durum as aktif, so only customers
            // explicitly marked pasif are left out.
            d.Sanal("rota", "durak_sayisi", (k, app) => app.Db.DegerTam(
                "SELECT COUNT(*) FROM `musteri` WHERE `rota_id` = ? AND COALESCE(`durum`,'aktif') <> 'pasif'", k.Id));

            // ------------------------------ Ürün ------------------------------
            d.Sanal("urun", "kar_marji", (k, app) =>
                k.Ondalik("toptan_fiyati") > 0 && k.Ondalik("birim_maliyet") > 0
                    ? (object)Fr.Yuvarla((k.Ondalik("toptan_fiyati") - k.Ondalik("birim_maliyet")) / k.Ondalik("toptan_fiyati") * 100m, 1)
                    : null);
            d.KaydetOnce("urun", (kayit, eski, app, kalemler) => Fr.UrunOnce(kayit, eski, app));
            d.DetayEk("urun", (k, app) => FrArayuz.UrunOzeti(k, app));
            d.SatirRengi("urun", (k, app) => Cevir.Bos(k["aktif"]) ? "gri" : null);

            // ------------------------------ Hammadde ------------------------------
            d.Sanal("hammadde", "yeter_gun", (k, app) =>
            {
                // Daily consumption for this raw material, fetched per row when the virtual field
                // is shown.
                decimal gunluk = Fr.HammaddeGunlukTuketim(app, k.Id);
                // Days of cover is stock divided by daily use, shown to one decimal: 250 in stock
                // at 40 a day gives 6.25. Zero use returns null instead of dividing by zero.
                return gunluk > 0 ? (object)Fr.Yuvarla(k.Ondalik("stok_miktari") / gunluk, 1) : null;
            });
            d.KaydetSonra("hammadde", (h, eski, app, kalemler) => Fr.HammaddeYenile(app, h.Id, true));
            d.DetayEk("hammadde", (k, app) => FrArayuz.HammaddeOzeti(k, app));
            // Red needs all three: a positive critical level, stock at or below it, and the
            // material still marked aktif.
            d.SatirRengi("hammadde", (k, app) =>
                k.Ondalik("kritik_stok") > 0 && k.Ondalik("stok_miktari") <= k.Ondalik("kritik_stok") && !Cevir.Bos(k["aktif"])
                    ? "kirmizi" : null);

            // Hammadde partisi (irsaliye-lot)
            d.KaydetOnce("hammadde_lot", (l, eski, app, kalemler) => Fr.LotOnce(l, eski, app));
            d.KaydetSonra("hammadde_lot", (l, eski, app, kalemler) => Fr.LotSonra(l, eski, app));
            // After a lot is deleted, its raw material is refreshed with the flag false, whereas a
            // raw-material save passes true.
            d.SilSonra("hammadde_lot", (l, app) => Fr.HammaddeYenile(app, l.Tam("hammadde_id"), false));
            d.DetayEk("hammadde_lot", (l, app) => FrArayuz.LotKullanimi(l, app));
            // A lot whose acceptance flag is empty stays red even when used up. Otherwise an
            // exhausted lot (kalan_miktar ≤ 0) turns grey.
            d.SatirRengi("hammadde_lot", (k, app) =>
                Cevir.Bos(k["kabul_uygun"]) ? "kirmizi" :
                k.Ondalik("kalan_miktar") <= 0 ? "gri" : null);

            // ------------------------------ Reçete ------------------------------
            d.KaydetSonra("recete", (r, eski, app, kalemler) =>
            {
                // Refresh the saved recipe first.
                Fr.ReceteYenile(app, r.Id);
                // If the recipe was moved to another product, the previous product's cost is
                // recomputed as well, so it does not keep figures from a recipe no longer linked
                // to it.
                if (eski != null && eski.Tam("urun_id") != r.Tam("urun_id")) Fr.UrunMaliyetYenile(app, eski.Tam("urun_id"));
            });
            // Deleting a recipe recomputes the cost of the product it belonged to.
            d.SilSonra("recete", (r, app) => Fr.UrunMaliyetYenile(app, r.Tam("urun_id")));
            d.DetayEk("recete", (r, app) => FrArayuz.ReceteOlcegi(r, app));
            d.SatirRengi("recete", (k, app) => Cevir.Bos(k["aktif"]) ? "gri" : null);

            // -------------------------- Sabit sipariş (matris) --------------------------
            d.KaydetOnce("sabit_siparis", (s, eski, app, kalemler) =>
            {
                // Dates are compared as ordinal strings, which orders correctly only while both
                // values share the same sortable text form.
                if (!Cevir.Bos(s["bitis_tarihi"]) && string.CompareOrdinal(s.Metin("bitis_tarihi"), s.Metin("baslangic_tarihi")) < 0)
                    throw new Hata("Bitiş tarihi başlangıçtan önce olamaz.");
                // The overlap check applies only to active standing orders. Inactive ones may
                // coexist freely.
                if (!Cevir.Bos(s["aktif"]))
                {
                    // A null end date means open-ended. The query receives bit twice, so "? IS
                    // NULL" makes every later-starting active order a conflict.
                    string bit = Cevir.Bos(s["bitis_tarihi"]) ? null : s.Metin("bitis_tarihi");
                    // Looks for another active order of the same customer that starts on or after
                    // this start and, when an end exists, no later than it. On insert eski is
                    // null, so id 0 is excluded. Example: a new order for days 10–20 is rejected
                    // if an active one starts on day 15. One starting on day 5 is not caught here
                    // but is trimmed after saving.
                    var cakis = app.Db.Satir(
                        "SELECT `id` FROM `sabit_siparis` WHERE `musteri_id` = ? AND `aktif` = 1 AND `id` <> ? AND `baslangic_tarihi` >= ? AND (? IS NULL OR `baslangic_tarihi` <= ?) LIMIT 1",
                        s.Tam("musteri_id"), eski?.Id ?? 0L, s.Metin("baslangic_tarihi"), bit, bit);
                    if (cakis != null) throw new Hata("Bu müşterinin aynı ya da daha ileri tarihte başlayan aktif sabit siparişi var; önce onu düzenleyin.");
                }
                return s;
            });
            d.KaydetSonra("sabit_siparis", (s, eski, app, kalemler) =>
            {
                // Only an active order closes off earlier ones.
                if (Cevir.Bos(s["aktif"])) return;
                // Earlier active orders of the same customer that are still open on the new start
                // date get their end set to the previous day. Example: an open-ended order from
                // day 1 followed by a new one from day 10 ends on day 9, so the two never overlap.
                string bas = Fr.Gun(s["baslangic_tarihi"]);
                string oncesi = Tr.TarihEkle(bas, -1, "day");
                app.Db.Sorgu("UPDATE `sabit_siparis` SET `bitis_tarihi` = ? WHERE `musteri_id` = ? AND `aktif` = 1 AND `id` <> ? AND `baslangic_tarihi` < ? AND (`bitis_tarihi` IS NULL OR `bitis_tarihi` >= ?)",
                    oncesi, s.Tam("musteri_id"), s.Id, bas, bas);
            });
            // Grey when inactive, or when the end date is already before today by ordinal string
            // comparison.
            d.SatirRengi("sabit_siparis", (k, app) =>
                Cevir.Bos(k["aktif"]) || (!Cevir.Bos(k["bitis_tarihi"]) && string.CompareOrdinal(Fr.Gun(k["bitis_tarihi"]), Tr.Bugun()) < 0) ? "gri" : null);

            // ------------------------------ Sipariş ------------------------------
            d.ListeKosul("siparis", app => Fr.Rol(app) == "sofor"
                ? new Kosul { ["musteri_id"] = BosIse0(Fr.SoforMusterileri(app)) }
                : null);
            d.KaydetOnce("siparis", (s, eski, app, kalemler) => SiparisOnce(s, eski, app));
            d.SatirRengi("siparis", (k, app) =>
                k.Metin("durum") == "iptal" ? "gri" : !Cevir.Bos(k["kesim_sonrasi"]) ? "sari" : null);

            // --------------------------- Üretim planı ---------------------------
            d.KaydetOnce("uretim_plani", (p, eski, app, kalemler) => Fr.PlanOnce(p, eski, app));
            // Registers the plan save hooks. Before a plan is deleted, a completed plan needs an
            // authorised user, and UretimGeriAl runs before the row is removed.
            d.KaydetSonra("uretim_plani", (p, eski, app, kalemler) => Fr.PlanSonra(p, eski, app, kalemler));
            d.SilOnce("uretim_plani", (p, app) =>
            {
                if (p.Metin("durum") == "tamamlandi" && !Fr.Yetkili(app)) throw new Hata("Tamamlanmış plan yalnızca yönetici tarafından silinebilir.");
                Fr.UretimGeriAl(app, p.Id);
            });
            d.DetayEk("uretim_plani", (p, app) => FrArayuz.PlanOzeti(p, app));
            // Operation 0 is offered only while the plan is still taslak.
            d.IslemKosulu("uretim_plani", 0, (k, app) => k.Metin("durum") == "taslak");
            d.SatirRengi("uretim_plani", (k, app) => k.Metin("durum") == "taslak" ? "sari" : null);

            // ------------------------------ Özel sipariş ------------------------------
            d.Varsayilan("ozel_siparis", "kisi_basi_fiyat", app => app.SektorAyar("kisi_basi_fiyat", 180));
            // Defaults are read from the sector settings, with 180 per person and 400 per tier
            // passed as the fallback values.
            d.Varsayilan("ozel_siparis", "kat_ek_ucreti", app => app.SektorAyar("kat_ek_ucreti", 400));
            d.KaydetOnce("ozel_siparis", (o, eski, app, kalemler) => Fr.OzelOnce(o, eski, app));
            d.DetayEk("ozel_siparis", (o, app) => FrArayuz.OzelSiparisOzeti(o, app));
            // Order of checks: iptal is grey; a capacity overrun or awaiting approval is yellow;
            // hazir is blue.
            d.SatirRengi("ozel_siparis", (k, app) =>
                k.Metin("durum") == "iptal" ? "gri" :
                !Cevir.Bos(k["kapasite_asimi"]) || k.Metin("durum") == "onay_bekliyor" ? "sari" :
                k.Metin("durum") == "hazir" ? "mavi" : null);

            // --------------------------- Sefer / Teslimat ---------------------------
            d.ListeKosul("sefer", app => Fr.Rol(app) == "sofor"
                ? new Kosul { ["sofor"] = ":kullanici" } : null);
            // Registers the trip save hooks. In the colour rule, a trip needing approval but not
            // yet onaylandi is red, an approved trip is uncoloured, and every other state is
            // yellow.
            d.KaydetOnce("sefer", (k, eski, app, kalemler) => Fr.SeferOnce(k, eski, app, kalemler));
            d.KaydetSonra("sefer", (k, eski, app, kalemler) => Fr.SeferSonra(k, eski, app));
            d.DetayEk("sefer", (s, app) => FrArayuz.SeferOzeti(s, app));
            d.SatirRengi("sefer", (k, app) =>
                k.Tam("onay_gerekli") != 0 && k.Metin("durum") != "onaylandi" ? "kirmizi" :
                k.Metin("durum") == "onaylandi" ? null : "sari");

            // Drivers see only their own deliveries. The filter tokens are passed as-is for the
            // filter layer to resolve.
            d.ListeKosul("teslimat", app => Fr.Rol(app) == "sofor"
                ? new Kosul { ["sofor"] = ":kullanici", ["tarih >="] = ":-1gun" } : null);
            d.KaydetOnce("teslimat", (t, eski, app, kalemler) => Fr.TeslimatOnce(t, eski, app, kalemler));
            d.KaydetSonra("teslimat", (t, eski, app, kalemler) => Fr.TeslimatSonra(t, eski, app));
            // An invoiced delivery can be deleted only by an authorised user.
            d.SilOnce("teslimat", (t, app) =>
            {
                if (t.Metin("fatura_durumu") == "faturalandi" && !Fr.Yetkili(app)) throw new Hata("Faturalanmış teslimat silinemez.");
            });
            // After a delete, the linked trip is recomputed. Deliveries without a sefer_id skip
            // this.
            d.SilSonra("teslimat", (t, app) => { if (!Cevir.Bos(t["sefer_id"])) Fr.SeferYenile(app, t.Tam("sefer_id")); });
            d.DetayEk("teslimat", (t, app) => FrArayuz.TeslimatOzeti(t, app));
            d.SatirRengi("teslimat", (k, app) =>
                k.Metin("durum") == "kapali_bulundu" || k.Metin("durum") == "reddedildi" ? "gri" :
                !Cevir.Bos(k["limit_asimi"]) ? "kirmizi" : null);

            // Collections are filtered for drivers the same way as deliveries, by tahsil_eden.
            d.ListeKosul("tahsilat", app => Fr.Rol(app) == "sofor"
                ? new Kosul { ["tahsil_eden"] = ":kullanici", ["tarih >="] = ":-1gun" } : null);
            d.KaydetOnce("tahsilat", (t, eski, app, kalemler) => Fr.TahsilatOnce(t, eski, app));
            d.KaydetSonra("tahsilat", (t, eski, app, kalemler) => Fr.TahsilatSonra(t, eski, app));
            // Cancelled collections are grey. All others are uncoloured.
            d.SatirRengi("tahsilat", (k, app) => Cevir.Bos(k["iptal"]) ? null : "gri");

            // ------------------------------ Panolar ------------------------------
            d.PanoOzel(5, app => FrArayuz.PanoSeferler(app));
            d.PanoOzel(6, app => FrArayuz.PanoAtolye(app));
            d.PanoOzel(7, app => FrArayuz.PanoIade(app));

            // ------------------------------ Raporlar ------------------------------
            d.Rapor("iade-analizi", FrRaporlar.Iade);
            d.Rapor("cari-yaslandirma", FrRaporlar.Yaslandirma);
            d.Rapor("urun-karlilik", FrRaporlar.Karlilik);
            d.Rapor("izlenebilirlik", FrRaporlar.Izlenebilirlik);

            // ------------------------------- Sayfalar -------------------------------
            d.Sayfa("siparis-matrisi", SiparisMatrisiSayfasi.Ciz);
            d.Sayfa("uretim-listesi", UretimListesiSayfasi.Ciz);
            d.Sayfa("sofor-ekrani", SoforEkraniSayfasi.Ciz);
            d.Sayfa("fatura-ozeti", FaturaOzetiSayfasi.Ciz);

            // ------------------------------ Belgeler ------------------------------
            d.BelgeYaz("teslim-fisi", FrBelgeler.TeslimFisi);
            d.BelgeYaz("firin-panosu", FrBelgeler.FirinPanosu);
            d.BelgeYaz("urun-etiketi", FrBelgeler.UrunEtiketi);

            // ------------------------------ Demo ------------------------------
            d.Demo(FrDemo.Yukle);
            // Tests are registered on the same collector as the behaviours above.
            FrTestler.Kaydet(d);
        }

        /// <summary>
        /// An empty list becomes a single 0, so the filter always has at least one value. A driver
        /// with no routes then matches only rows whose key is 0.
        /// </summary>
        private static long[] BosIse0(List<long> liste) => liste.Count > 0 ? liste.ToArray() : new long[] { 0 };

        // Teslim gününün kesim saati geçtiyse siparişi yalnızca üretim rolü değiştirebilir;
        // aynı müşteriye aynı gün için ikinci bir (iptal olmayan) sipariş açılamaz.
        private static Kayit SiparisOnce(Kayit s, Kayit eski, Uygulama app)
        {
            // The cutoff is computed for the delivery day of the record as submitted, so moving an
            // order to another day checks that day's cutoff.
            string gun = Fr.Gun(s["teslim_tarihi"]);
            DateTime kesim = Fr.KesimZamani(app, gun);
            // Once the cutoff has passed, users outside the uretim role cannot create or edit
            // orders for that day at all.
            if (Saat.Simdi > kesim && !Fr.Rolde(app, "uretim"))
                throw new Hata($"Bu teslim günü için sipariş kesim saati ({kesim.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)}) geçti; değişikliği üretim şefi ya da yönetici yapabilir.");

            // Only new records that lack an entry time are stamped, so the original entry time
            // survives later edits.
            if (eski == null && Cevir.Bos(s["giris_zamani"]))
                s["giris_zamani"] = Tr.Simdi();
            // An unparseable entry time becomes DateTime.MinValue and so counts as before the
            // cutoff. Only a null value falls back to the current time.
            DateTime giris = s["giris_zamani"] != null
                ? Cevir.Tarih(s["giris_zamani"]) ?? DateTime.MinValue
                : Saat.Simdi;
            // Marked late if it was entered after the cutoff, or if an existing order is edited
            // after the cutoff. Only the uretim role reaches that second case. Example: with a
            // 22:00 cutoff, an order entered at 21:30 and edited at 23:00 gets kesim_sonrasi = 1.
            s["kesim_sonrasi"] =
                giris > kesim || (eski != null && Saat.Simdi > kesim) ? 1 : 0;

            // Cancelled orders skip the duplicate check, so a cancellation can always be saved.
            if (s.Metin("durum") != "iptal")
            {
                // Finds another non-cancelled order for the same customer and day, excluding this
                // record. New records pass id 0.
                string mevcut = app.Db.DegerMetin(
                    "SELECT `no` FROM `siparis` WHERE `musteri_id` = ? AND `teslim_tarihi` = ? AND `durum` <> 'iptal' AND `id` <> ?",
                    s.Tam("musteri_id"), gun, eski?.Id ?? 0);
                if (! string.IsNullOrEmpty(mevcut))
                    throw new Hata($"Bu müşterinin aynı gün için siparişi zaten var ({mevcut}); onu düzenleyin.");
            }
            return s;
        }

        /// <summary>
        /// An iterator, so each query runs only when the caller enumerates that far.
        /// </summary>
        public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
        {
            string bugun = Tr.Bugun();

            // The lowest-id trip that is on the road today drives the stops, delivery and
            // collection scenarios.
            Kayit yolda = app.Listele("sefer", new Kosul { ["tarih"] = bugun, ["durum"] = "yolda" }, "id ASC", 1, 0).FirstOrDefault();
            if (yolda != null)
            {
                yield return new EkranSenaryosu("sayfa-sofor-ekrani-duraklar", "s:sofor-ekrani", new { sefer = yolda.Id, sekme = "duraklar" });
                // Next stop: the customer with the lowest durak_sira on the trip's route that has
                // no delivery on this trip yet. A result of 0 means every stop is served, and the
                // delivery scenario is skipped.
                long siradaki = app.Db.DegerTam(
                    "SELECT m.`id` FROM `musteri` m WHERE m.`rota_id` = ? AND m.`durum` <> 'pasif' AND NOT EXISTS (SELECT 1 FROM `teslimat` t WHERE t.`sefer_id` = ? AND t.`musteri_id` = m.`id`) ORDER BY m.`durak_sira` LIMIT 1",
                    yolda.Tam("rota_id"), yolda.Id);
                if (siradaki != 0)
                    yield return new EkranSenaryosu("sayfa-sofor-ekrani-teslim", "s:sofor-ekrani", new { sefer = yolda.Id, sekme = "teslim", musteri = siradaki });
                yield return new EkranSenaryosu("sayfa-sofor-ekrani-tahsilat", "s:sofor-ekrani", new { sefer = yolda.Id, sekme = "tahsilat" });
            }

            // The loading scenario uses today's first trip still being prepared.
            Kayit hazirlanan = app.Listele("sefer", new Kosul { ["tarih"] = bugun, ["durum"] = "hazirlaniyor" }, "id ASC", 1, 0).FirstOrDefault();
            if (hazirlanan != null)
                yield return new EkranSenaryosu("sayfa-sofor-ekrani-yukleme", "s:sofor-ekrani", new { sefer = hazirlanan.Id, sekme = "yukleme" });

            // The end-of-day scenario is not limited to today; it takes the closed trip with the
            // highest id.
            Kayit kapanan = app.Listele("sefer", new Kosul { ["durum"] = "sofor_kapatti" }, "id DESC", 1, 0).FirstOrDefault();
            if (kapanan != null)
                yield return new EkranSenaryosu("sayfa-sofor-ekrani-gunsonu", "s:sofor-ekrani", new { sefer = kapanan.Id, sekme = "gunsonu" });

            yield return new EkranSenaryosu("sayfa-sofor-ekrani-gun", "s:sofor-ekrani", new { tarih = bugun });

            // The matrix scenario needs a route with this code. It opens the next day's matrix for
            // that route.
            Kayit rota = app.Listele("rota", new Kosul { ["kod"] = "OSM" }, "id ASC", 1, 0).FirstOrDefault();
            if (rota != null)
                yield return new EkranSenaryosu("sayfa-siparis-matrisi-osm", "s:siparis-matrisi", new { rota = rota.Id, tarih = Tr.TarihEkle(bugun, 1, "day") });

            // Always produced, for today's gece shift.
            yield return new EkranSenaryosu("sayfa-uretim-listesi-bugun", "s:uretim-listesi", new { tarih = bugun, vardiya = "gece" });

            // Picks the lot with the most consumption rows, to give the traceability report the
            // richest example.
            long lot = app.Db.DegerTam("SELECT `hammadde_lot_id` FROM `lot_tuketim` GROUP BY `hammadde_lot_id` ORDER BY COUNT(*) DESC LIMIT 1");
            if (lot != 0)
                yield return new EkranSenaryosu("rapor-izlenebilirlik-lot", "r:izlenebilirlik", new { lot });

            // Uses the batch number from the most recently inserted consumption row.
            string parti = app.Db.DegerMetin("SELECT `parti_no` FROM `lot_tuketim` ORDER BY `id` DESC LIMIT 1");
            if (!string.IsNullOrEmpty(parti))
                yield return new EkranSenaryosu("rapor-izlenebilirlik-parti", "r:izlenebilirlik", new { parti });
        }
    }
}
