/*
 * Registers the core business-rule tests with a Davranis runner. Each test body gets an app,
 * creates records through app.Kaydet, reads the derived fields back with Bul, Kalemler or Say, and
 * asserts them with app.Dogrula. Rule violations are checked through HataVerir, which expects a
 * validation or domain exception whose text contains a given fragment. Dates are built with Gun as
 * offsets from today, so the expected values do not depend on the run date. The tests cover
 * stale-return deduction by customer policy, route trips and cash reconciliation, bread weight
 * rules, recipe cost with FIFO lot use, and special orders with deposit and capacity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;
using static FirinRota.Fr;

namespace FirinRota
{
   /// <summary>
   /// Çekirdek testleri. Her iş kuralı vakası, olmadık durumda düşen hatanın içeriğiyle doğrulanır.
   /// </summary>
   public static class FrTestler
   {
      /// <summary>
      /// The invariant culture keeps the balance in the failure message printed with a dot decimal
      /// separator on any machine locale.
      /// </summary>
      private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

      /// <summary>
      /// Returns false when fn completes without throwing. Returns true when fn throws
      /// DogrulamaHatasi or Hata and the fragment matches, and always true for those types when
      /// icerik is empty. Any other exception type is not caught and escapes to the caller.
      /// </summary>
      private static bool HataVerir(Action fn, string icerik = "")
      {
         try { fn(); return false; }
         catch (DogrulamaHatasi h)
         {
            // The exception message and every field error in Hatalar are joined with spaces. Both
            // sides are lowered with Tr.TrKucuk and compared ordinally. For example, "gramaj"
            // matches a field error that mentions Gramaj in any letter case.
            return icerik.Length == 0 || Tr.TrKucuk(h.Message + " " + string.Join(" ", h.Hatalar.Values)).Contains(Tr.TrKucuk(icerik), StringComparison.Ordinal);
         }
         catch (Hata h) { return icerik.Length == 0 || Tr.TrKucuk(h.Message).Contains(Tr.TrKucuk(icerik), StringComparison.Ordinal); }
      }

      /// <summary>
      /// Gun(-2) is two days before today and Gun(3) is three days after. Callers pass the result
      /// as a date value.
      /// </summary>
      private static string Gun(int fark) => Tr.TarihEkle(Tr.Bugun(), fark, "day");

      /// <summary>
      /// Each d.Test call passes a test name and a body that takes the app to act on.
      /// </summary>
      public static void Kaydet(Davranis d)
      {
         // Worked numbers: the earlier delivery is 50 at 10 TL, which is 500, or 505 with 1% VAT.
         // The new delivery has 40 delivered and 8 returned, but 10% of the earlier 50 caps the
         // deduction at 5. Net is 35 × 10 = 350, and 353.50 with VAT. The balance is 505 + 353.50
         // = 858.50.
         d.Test("Bayat iade: yüzde limitli politika önceki teslimin %limitiyle sınırlı düşer, iade yok politikasında düşmez", app =>
         {
            // iade_kabul 1 marks the product as one that accepts returns, so the deduction rules
            // apply to it.
            long urun = app.Kaydet("urun", new Kayit
            {
               ["ad"] = "Test somun", ["kategori"] = "ekmek", ["gramaj"] = 250, ["toptan_fiyati"] = 10,
               ["kdv_orani"] = 1, ["iade_kabul"] = 1, ["aktif"] = 1,
            });
            long musteri = app.Kaydet("musteri", new Kayit
            {
               ["unvan"] = "Test İade Market", ["iade_politikasi"] = "yuzde_limitli", ["iade_limit_yuzde"] = 10,
               ["iskonto_orani"] = 0, ["durum"] = "aktif",
            });
            // önceki fatura: 50 adet teslim
            app.Kaydet("teslimat", new Kayit { ["musteri_id"] = musteri, ["tarih"] = Gun(-2), ["durum"] = "teslim_edildi" }, null,
               new[] { new Kayit { ["urun_id"] = urun, ["teslim_adet"] = 50, ["iade_adet"] = 0 } });
            // yeni fatura: 40 adet teslim + 8 adet bayat iade aynı faturaya yazıldı
            long fat = app.Kaydet("teslimat", new Kayit { ["musteri_id"] = musteri, ["tarih"] = Gun(-1), ["durum"] = "teslim_edildi" }, null,
               new[] { new Kayit { ["urun_id"] = urun, ["teslim_adet"] = 40, ["iade_adet"] = 8 } });
            // The delivery has one line, so index 0 is that line.
            Kayit k = app.Kalemler("teslimat", fat)[0];
            // önceki teslimin %10'u = 5: 8 adetlik iadeden yalnız 5'i düşülür
            app.Dogrula(k.Tam("dusulen_iade") == 5, "Faturadan düşülen iade 5 olmalı (50 × %10), bulunan: " + k.Metin("dusulen_iade"));
            app.Dogrula(k.Tam("net_adet") == 35 && Math.Abs(k.Ondalik("net_tutar") - 350M) < 0.01M,
               "Net 35 adet / 350 TL olmalı, bulunan: " + k.Metin("net_adet") + " / " + k.Metin("net_tutar"));
            // teslim KDV'li kaydedilir
            Kayit teslim = app.Bul("teslimat", fat);
            app.Dogrula(Math.Abs(teslim.Ondalik("genel_toplam") - 353.50M) < 0.01M,
               "KDV %1 dahil genel toplam 353,50 olmalı, bulunan: " + teslim.Metin("genel_toplam"));
            // MusteriBakiye comes from the static Fr import and is expected to sum both deliveries
            // including VAT.
            app.Dogrula(Math.Abs(MusteriBakiye(app, musteri) - 858.50M) < 0.01M,
               "Bakiye iki teslimin toplamı (858,50) olmalı, bulunan: " + MusteriBakiye(app, musteri).ToString(Inv));

            // Only the customer's policy changes here. The stored delivery line keeps its old
            // values until the delivery itself is saved again.
            app.Kaydet("musteri", new Kayit { ["iade_politikasi"] = "iade_yok" }, musteri);
            // Saving the delivery with an empty Kayit and its id is how the test makes the lines
            // be recomputed under the new policy. The line is then read again.
            app.Kaydet("teslimat", new Kayit(), fat);
            k = app.Kalemler("teslimat", fat)[0];
            app.Dogrula(k.Tam("dusulen_iade") == 0 && k.Tam("net_adet") == 40,
               "\"İade yok\" politikasında düşülen 0, net 40 olmalı, bulunan: " + k.Metin("dusulen_iade") + " / " + k.Metin("net_adet"));

            // Switching back and forth shows that the deduction follows the customer's current
            // policy on every resave.
            app.Kaydet("musteri", new Kayit { ["iade_politikasi"] = "tam_iade" }, musteri);
            app.Kaydet("teslimat", new Kayit(), fat);
            k = app.Kalemler("teslimat", fat)[0];
            // Under tam_iade there is no cap, so all 8 returned pieces are deducted.
            app.Dogrula(k.Tam("dusulen_iade") == 8, "Tam iade politikasında 8 adetin hepsi düşmeli, bulunan: " + k.Metin("dusulen_iade"));
         });

         // Worked numbers: the fixed order is 40 a day and a daily order of 25 replaces it. The
         // load is ceil(25 × 1.03) = 26. Cash collected is 300 but the driver hands in 200, so the
         // cash difference is −100. That exceeds the tolerance of 50 and requires approval.
         d.Test("Sefer: yükleme listesi günlük siparişi sabit siparişin yerine kullanır; kasa farkı toleransı aşınca onay gerekir", app =>
         {
            long urun = app.Kaydet("urun", new Kayit
            {
               ["ad"] = "Test rota ekmeği", ["kategori"] = "ekmek", ["gramaj"] = 250, ["toptan_fiyati"] = 10,
               ["kdv_orani"] = 1, ["aktif"] = 1,
            });
            // kasa_farki_toleransi 50 is the threshold that the −100 cash difference must exceed
            // to set onay_gerekli.
            long rota = app.Kaydet("rota", new Kayit { ["kod"] = "TST-R", ["ad"] = "Test rotası", ["kasa_farki_toleransi"] = 50, ["aktif"] = 1 });
            long musteri = app.Kaydet("musteri", new Kayit
            {
               ["unvan"] = "Test Rota Bakkal", ["rota_id"] = rota, ["durak_sira"] = 1, ["iade_politikasi"] = "tam_iade", ["durum"] = "aktif",
            });
            // sabit sipariş: her gün 40
            string teslimTarihi = Gun(3);
            // The same quantity, 40, is set for all seven weekdays, so the result does not depend
            // on which weekday Gun(3) falls on.
            app.Kaydet("sabit_siparis", new Kayit { ["musteri_id"] = musteri, ["baslangic_tarihi"] = Tr.Bugun(), ["aktif"] = 1 }, null,
               new[] { new Kayit { ["urun_id"] = urun, ["pzt"] = 40, ["sal"] = 40, ["car"] = 40, ["per"] = 40, ["cum"] = 40, ["cmt"] = 40, ["paz"] = 40 } });
            // GununSiparisleri returns a map keyed by customer id. GetValueOrDefault gives null
            // for a missing customer, which is why the check uses o?.
            Fr.GunSiparisi o = GununSiparisleri(app, teslimTarihi, new[] { musteri }).GetValueOrDefault(musteri);
            app.Dogrula(o?.Kaynak == "sabit" && o.Adet.GetValueOrDefault(urun) == 40, "Günlük sipariş yokken sabit sipariş (40) geçerli olmalı.");
            // günlük sipariş (25) gelince sabit siparişin yerine geçer
            app.Kaydet("siparis", new Kayit { ["musteri_id"] = musteri, ["teslim_tarihi"] = teslimTarihi, ["durum"] = "alindi" }, null,
               new[] { new Kayit { ["urun_id"] = urun, ["adet"] = 25 } });
            // The map is fetched again after the daily order exists. The earlier result is not
            // reused.
            o = GununSiparisleri(app, teslimTarihi, new[] { musteri }).GetValueOrDefault(musteri);
            app.Dogrula(o?.Kaynak == "gunluk" && o.Adet.GetValueOrDefault(urun) == 25, "Günlük sipariş (25) sabit siparişin yerine geçmeli.");

            // SeferOlustur builds the trip and its load lines for the route and date. The test
            // expects a single line for the one product.
            long sid = SeferOlustur(app, rota, teslimTarihi);
            Kayit satir = app.Kalemler("sefer", sid).FirstOrDefault();
            // 25 × 1,03 = 25,75 → 26
            app.Dogrula(satir != null && satir.Tam("yuklenen_adet") == 26, "Yükleme = tavan(25 × 1,03) = 26 olmalı, bulunan: " + (satir?.Metin("yuklenen_adet") ?? "yok"));
            // sefer_id links this delivery to the trip, so it counts toward the trip's
            // teslim_toplam.
            app.Kaydet("teslimat", new Kayit { ["sefer_id"] = sid, ["musteri_id"] = musteri, ["tarih"] = teslimTarihi, ["durum"] = "teslim_edildi" },
               null, new[] { new Kayit { ["urun_id"] = urun, ["siparis_adet"] = 25, ["teslim_adet"] = 25, ["iade_adet"] = 0 } });
            // A cash payment of 300 linked to the trip is what the check expects as
            // beklenen_nakit.
            app.Kaydet("tahsilat", new Kayit { ["musteri_id"] = musteri, ["tarih"] = teslimTarihi, ["tutar"] = 300, ["odeme_sekli"] = "nakit", ["sefer_id"] = sid });
            // kapama: 26 yüklenen − 25 teslim − 1 dönen (sayım 1) = 0
            app.Kaydet("sefer", new Kayit { ["durum"] = "sofor_kapatti", ["teslim_edilen_nakit"] = 200 },
               sid, new[] { new Kayit { ["id"] = satir.Id, ["urun_id"] = urun, ["yuklenen_adet"] = 26, ["donen_sayilan"] = 1 } });
            // The trip is read after the driver closes it, because the cash fields are expected to
            // be filled at that point.
            Kayit sefer = app.Bul("sefer", sid);
            // kasa_farki is expected as handed-in cash minus expected cash: 200 − 300 = −100.
            app.Dogrula(Math.Abs(sefer.Ondalik("beklenen_nakit") - 300M) < 0.01M && Math.Abs(sefer.Ondalik("kasa_farki") - -100M) < 0.01M,
               "Beklenen nakit 300, kasa farkı −100 olmalı, bulunan: " + sefer.Metin("beklenen_nakit") + " / " + sefer.Metin("kasa_farki"));
            // The line is reread because the closing save was expected to recompute teslim_toplam
            // and fark.
            satir = app.Kalemler("sefer", sid)[0];
            // fark = loaded − delivered − counted returns = 26 − 25 − 1 = 0.
            app.Dogrula(satir.Tam("teslim_toplam") == 25 && satir.Tam("fark") == 0,
               "Teslim 25, adet farkı 0 olmalı (26 − 25 − 1), bulunan: " + satir.Metin("teslim_toplam") + " / " + satir.Metin("fark"));
            app.Dogrula(sefer.Tam("onay_gerekli") == 1, "Kasa farkı tolerans (50) üstünde: yönetici onayı gerekmeli.");
            // Approval without a note must fail with an error that mentions "onay notu".
            app.Dogrula(HataVerir(() => app.Kaydet("sefer", new Kayit { ["durum"] = "onaylandi" }, sid), "onay notu"),
               "Onay notu olmadan tolerans üstü sefer onaylanmamalı.");
            app.Kaydet("sefer", new Kayit { ["durum"] = "onaylandi", ["onay_notu"] = "Test: eksik nakit şoförle mutabık kalındı." }, sid);
            app.Dogrula(app.Bul("sefer", sid).Metin("durum") == "onaylandi", "Not yazılınca yönetici seferi onaylayabilmeli.");
         });

         // Tests the weight rule for bread categories: at least 200 g in 10 g steps, toplu_tuketim
         // exempt, a match to tarife_gramaji, and a sample lower bound of 98% of the gram weight.
         d.Test("Ekmek gramaj kuralı: en az 200 g ve 10 g basamak, tarife gramajı ve %2 numune toleransı", app =>
         {
            // Returns a deferred action, so HataVerir can catch the save failure. It mutates the
            // passed Kayit by adding a price and the active flag before saving.
            Action UrunKaydet(Kayit v) => () =>
            {
               v["toptan_fiyati"] = 5; v["aktif"] = 1;
               app.Kaydet("urun", v);
            };
            // 205 g is rejected because it is not a multiple of 10.
            app.Dogrula(HataVerir(UrunKaydet(new Kayit { ["ad"] = "G205", ["kategori"] = "ekmek", ["gramaj"] = 205 }), "gramaj"), "205 g ekmek kabul edilmemeli.");
            // 190 g is below 200 g and is rejected for francala_baget too, so the rule covers that
            // category as well as ekmek.
            app.Dogrula(HataVerir(UrunKaydet(new Kayit { ["ad"] = "G190", ["kategori"] = "francala_baget", ["gramaj"] = 190 }), "gramaj"), "190 g baget kabul edilmemeli.");
            // Passing "" to HataVerir means any validation error counts as a failure, so the
            // negated check requires a clean save.
            app.Dogrula(!HataVerir(UrunKaydet(new Kayit { ["ad"] = "G210", ["kategori"] = "ekmek", ["gramaj"] = 210 }), ""), "210 g ekmek kabul edilmeli.");
            // toplu_tuketim 1 exempts the product, so 185 g passes.
            app.Dogrula(!HataVerir(UrunKaydet(new Kayit { ["ad"] = "Kurum 185", ["kategori"] = "ekmek", ["gramaj"] = 185, ["toplu_tuketim"] = 1 }), ""),
               "Toplu tüketim ekmeği kuraldan muaf olmalı.");
            // simit_pogaca falls outside the rule, so 115 g is accepted.
            app.Dogrula(!HataVerir(UrunKaydet(new Kayit { ["ad"] = "Simit 115", ["kategori"] = "simit_pogaca", ["gramaj"] = 115 }), ""), "Simit ekmek kuralına tabi değil.");
            // 240 g is itself a valid step, so the error can only come from the mismatch with
            // tarife_gramaji 250.
            app.Dogrula(HataVerir(UrunKaydet(new Kayit { ["ad"] = "Tarife 240", ["kategori"] = "ekmek", ["gramaj"] = 240, ["tarife_gramaji"] = 250 }), "tarife"),
               "Tarife gramajıyla uyuşmayan ürün kabul edilmemeli.");
            // plan: 210 g ekmek (alt sınır 205,8 g), 20'serli tepsiye 10 adet
            long urun = app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `ad` = 'G210'");
            // For 210 g the lower bound is 210 × 0.98 = 205.8. A sample mean of 205.5 is expected
            // to be uygunsuz and 206 to be uygun.
            long plan = app.Kaydet("uretim_plani", new Kayit { ["uretim_tarihi"] = Gun(20), ["vardiya"] = "sabah", ["durum"] = "taslak" },
               null, new[] { new Kayit { ["urun_id"] = urun, ["planlanan_adet"] = 10, ["numune_ortalama_gram"] = 205.5M } });
            // There is one plan line, so index 0 is it.
            Kayit pk = app.Kalemler("uretim_plani", plan)[0];
            app.Dogrula(pk.Metin("gramaj_durumu") == "uygunsuz", "210 g için alt sınır 205,8 g: 205,5 g numune uygunsuz olmalı, bulunan: " + pk.Metin("gramaj_durumu"));
            // The line's id is passed with its fields so the edit applies to the existing line.
            // Only the sample weight changes.
            app.Kaydet("uretim_plani", new Kayit(), plan, new[] { new Kayit { ["id"] = pk.Id, ["urun_id"] = urun, ["planlanan_adet"] = 10, ["numune_ortalama_gram"] = 206 } });
            app.Dogrula(app.Kalemler("uretim_plani", plan)[0].Metin("gramaj_durumu") == "uygun", "206 g numune uygun olmalı.");
            // Ten pieces are expected to fill one tray, which is the ceiling of 10 over the tray
            // capacity.
            app.Dogrula(app.Kalemler("uretim_plani", plan)[0].Tam("tepsi_sayisi") == 1, "Tepsi sayısı tavan(10 / 20) = 1 olmalı.");
         });

         // Worked numbers: the flour average is (100 × 10 + 100 × 14) / 200 = 12. Unit cost is (10
         // × 12 + 0.2 × 5) / 20 = 6.05. Salt is 0.2 / 10 = 2% baker's percentage. 300 planned
         // pieces are 15 batches, which is 150 kg of flour. Lot L1 is used up, leaving only L2 at
         // 14, so the cost becomes (10 × 14 + 1) / 20 = 7.05.
         d.Test("Reçete maliyeti, alerjen mirası ve FIFO lot tüketimi (geri alınabilir)", app =>
         {
            // All three lots share the same receipt date, so the consumption order in this test
            // can only be decided by skt.
            string lotTarihi = Gun(-5);
            // The gluten allergen on the flour is expected to pass to the product through the
            // recipe.
            long un = app.Kaydet("hammadde", new Kayit { ["ad"] = "Test unu", ["tur"] = "un", ["birim"] = "kg", ["alerjenler"] = "gluten", ["aktif"] = 1 });
            long tuz = app.Kaydet("hammadde", new Kayit { ["ad"] = "Test tuzu", ["tur"] = "tuz", ["birim"] = "kg", ["aktif"] = 1 });
            // iki lot: önce 10 TL/kg (SKT'si yakın), sonra 14 TL/kg
            long l1 = app.Kaydet("hammadde_lot", new Kayit { ["tarih"] = lotTarihi, ["tedarikci"] = "Test", ["hammadde_id"] = un, ["miktar"] = 100, ["birim_fiyat"] = 10, ["lot_no"] = "T-L1", ["skt"] = Gun(30), ["kabul_uygun"] = 1 });
            // L2 has the later expiry, so FIFO by skt takes it second.
            long l2 = app.Kaydet("hammadde_lot", new Kayit { ["tarih"] = lotTarihi, ["tedarikci"] = "Test", ["hammadde_id"] = un, ["miktar"] = 100, ["birim_fiyat"] = 14, ["lot_no"] = "T-L2", ["skt"] = Gun(60), ["kabul_uygun"] = 1 });
            // The salt lot has no skt. It exists so the recipe's salt cost (5 per kg) is
            // available.
            app.Kaydet("hammadde_lot", new Kayit { ["tarih"] = lotTarihi, ["tedarikci"] = "Test", ["hammadde_id"] = tuz, ["miktar"] = 10, ["birim_fiyat"] = 5, ["lot_no"] = "T-TZ", ["kabul_uygun"] = 1 });
            Kayit hammadde = app.Bul("hammadde", un);
            app.Dogrula(Math.Abs(hammadde.Ondalik("ortalama_maliyet") - 12M) < 0.001M && Math.Abs(hammadde.Ondalik("stok_miktari") - 200M) < 0.001M,
               "Ağırlıklı ortalama 12, stok 200 olmalı, bulunan: " + hammadde.Metin("ortalama_maliyet") + " / " + hammadde.Metin("stok_miktari"));
            // reçete: 10 kg un + 0,2 kg tuz, verim 20 adet → (10 × 12 + 0,2 × 5) / 20 = 6,05
            long urun = app.Kaydet("urun", new Kayit { ["ad"] = "Test reçeteli ekmek", ["kategori"] = "ekmek", ["gramaj"] = 250, ["toptan_fiyati"] = 12, ["aktif"] = 1 });
            long recete = app.Kaydet("recete", new Kayit { ["ad"] = "Test reçetesi", ["urun_id"] = urun, ["versiyon"] = 1, ["verim_adet"] = 20, ["aktif"] = 1,
               ["ambalaj_maliyet_adet"] = 0, ["iscilik_enerji_adet"] = 0 },
               null, new[] { new Kayit { ["hammadde_id"] = un, ["miktar"] = 10 }, new Kayit { ["hammadde_id"] = tuz, ["miktar"] = 0.2M } });
            Kayit urunKayit = app.Bul("urun", urun);
            app.Dogrula(Math.Abs(urunKayit.Ondalik("birim_maliyet") - 6.05M) < 0.001M, "Birim maliyet (10 × 12 + 0,2 × 5) / 20 = 6,05 olmalı, bulunan: " + urunKayit.Metin("birim_maliyet"));
            // Liste splits the product's alerjenler value into items for the membership check.
            app.Dogrula(Liste(urunKayit["alerjenler"]).Contains("gluten"), "Unun gluten alerjeni ürüne geçmeli.");
            // The salt line is found by hammadde_id and not by position, so the result does not
            // depend on the line order.
            Kayit tuzSatiri = app.Kalemler("recete", recete).First(k => k.Tam("hammadde_id") == tuz);
            app.Dogrula(Math.Abs(tuzSatiri.Ondalik("firinci_yuzdesi") - 2.0M) < 0.001M, "Tuzun fırıncı yüzdesi %2 olmalı.");
            // plan tamamlanınca lotlardan FIFO düşülür (150 kg: L1'den 100, L2'den 50)
            long plan = app.Kaydet("uretim_plani", new Kayit { ["uretim_tarihi"] = Tr.Bugun(), ["vardiya"] = "aksam", ["durum"] = "tamamlandi" },
               null, new[] { new Kayit { ["urun_id"] = urun, ["planlanan_adet"] = 300, ["uretilen_adet"] = 295, ["fire_adet"] = 5 } });
            // The 150 kg comes from the 300 planned pieces, not the 295 produced.
            app.Dogrula(app.Bul("hammadde_lot", l1).Ondalik("kalan_miktar") < 0.001M && Math.Abs(app.Bul("hammadde_lot", l2).Ondalik("kalan_miktar") - 50M) < 0.001M,
               "FIFO: 150 kg önce SKT'si yakın lot L1'den (100), kalan 50 L2'den düşmeli.");
            // There should be one consumption row per flour lot touched: L1 and L2.
            app.Dogrula(app.Say("lot_tuketim", new Kosul { ["uretim_plani_id"] = plan, ["hammadde_id"] = un }) == 2,
               "İki lot tüketim kaydı (izlenebilirlik) yazılmalı.");
            // With L1 empty, the weighted average is taken over L2 alone.
            app.Dogrula(Math.Abs(app.Bul("hammadde", un).Ondalik("ortalama_maliyet") - 14M) < 0.001M,
               "Kalan stok yalnız L2 (14 TL) olduğundan ortalama 14 olmalı.");
            app.Dogrula(Math.Abs(app.Bul("urun", urun).Ondalik("birim_maliyet") - 7.05M) < 0.001M,
               "Hammadde maliyeti değişince ürün maliyeti 7,05 olmalı, bulunan: " + app.Bul("urun", urun).Metin("birim_maliyet"));
            // tamamlanmış planı geri al → lot tüketimleri geri yüklenir
            app.Kaydet("uretim_plani", new Kayit { ["durum"] = "taslak" }, plan);
            // L1 returns to 100 and every consumption row of the plan is removed.
            app.Dogrula(Math.Abs(app.Bul("hammadde_lot", l1).Ondalik("kalan_miktar") - 100M) < 0.001M && app.Say("lot_tuketim", new Kosul { ["uretim_plani_id"] = plan }) == 0,
               "Plan tamamlanmıştan çıkarılınca stok geri yüklenmeli.");
         });

         // Worked numbers: the suggested price is 20 × 180 + 400 = 4000. The minimum deposit is
         // 30%, which is 1200, so 1000 is refused. The remainder after 1200 is 2800. A second
         // order of 140 people on the same day gives 160 > 150, which flags a capacity overrun.
         // Delivery requires kalan_odendi.
         d.Test("Özel sipariş: asgari kapora olmadan onaylanamaz, kalan ödenmeden teslim edilemez; kapasite ve yıldönümü", app =>
         {
            string teslim = Gun(40);
            // toplam_tutar is left out so the suggested price is computed, and kapora 0 makes
            // kalan equal the full amount.
            long oz = app.Kaydet("ozel_siparis", new Kayit
            {
               ["musteri_adi"] = "Test Müşteri", ["telefon"] = "0532 123 45 67", ["teslim_tarihi"] = teslim,
               ["kisi_sayisi"] = 20, ["kat_sayisi"] = 2, ["kisi_basi_fiyat"] = 180, ["kat_ek_ucreti"] = 400,
               ["durum"] = "onay_bekliyor", ["kapora"] = 0,
            });
            // The record is reread so the computed toplam_tutar, kalan and tekrar_tarihi can be
            // checked.
            Kayit oKayit = app.Bul("ozel_siparis", oz);
            app.Dogrula(Math.Abs(oKayit.Ondalik("toplam_tutar") - 4000M) < 0.01M && Math.Abs(oKayit.Ondalik("kalan") - 4000M) < 0.01M,
               "Tutar boşken önerilen fiyat (20 × 180 + 400 = 4000) yazılmalı, bulunan: " + oKayit.Metin("toplam_tutar"));
            // yıldönümü hatırlatması: teslimden 1 yıl sonrası
            app.Dogrula(Fr.Gun(oKayit["tekrar_tarihi"]) == Tr.TarihEkle(teslim, 1, "year"), "Yıldönümü hatırlatma tarihi teslimden 1 yıl sonra olmalı.");
            // The rejection must mention "kapora". That ties the failure to the deposit rule and
            // not some other check.
            app.Dogrula(HataVerir(() => app.Kaydet("ozel_siparis", new Kayit { ["durum"] = "onaylandi", ["kapora"] = 1000 }, oz), "kapora"),
               "%30 (1200 TL) altındaki kaporayla onaylanmamalı.");
            // 1200 is exactly 30% of 4000, so the limit is inclusive.
            app.Kaydet("ozel_siparis", new Kayit { ["durum"] = "onaylandi", ["kapora"] = 1200 }, oz);
            // kalan is expected as toplam_tutar − kapora: 4000 − 1200 = 2800.
            app.Dogrula(app.Bul("ozel_siparis", oz).Ondalik("kalan") == 2800, "Kalan 2800 olmalı.");
            // The second order has no per-person price, so only its head count matters to the
            // capacity check.
            long ikinci = app.Kaydet("ozel_siparis", new Kayit
            {
               ["musteri_adi"] = "Test Düğün", ["telefon"] = "0533 765 43 21", ["teslim_tarihi"] = teslim, ["kisi_sayisi"] = 140,
               ["durum"] = "onay_bekliyor",
            });
            // The overrun is flagged on the second order, and the save still succeeds.
            app.Dogrula(app.Bul("ozel_siparis", ikinci).Tam("kapasite_asimi") == 1, "Aynı gün 20 + 140 kişi > 150 kapasite: aşım işaretlenmeli.");
            // Delivering while money is still owed must fail with an error that mentions "kalan".
            app.Dogrula(HataVerir(() => app.Kaydet("ozel_siparis", new Kayit { ["durum"] = "teslim_edildi" }, oz), "kalan"),
               "Kalan ödenmeden teslim edildi yapılamamalı.");
            // Setting kalan_odendi in the same save as the status change is enough to allow the
            // delivery.
            app.Kaydet("ozel_siparis", new Kayit { ["durum"] = "teslim_edildi", ["kalan_odendi"] = 1 }, oz);
            // The order is read again to confirm the delivered status was actually stored.
            app.Dogrula(app.Bul("ozel_siparis", oz).Metin("durum") == "teslim_edildi", "Kalan ödenince teslim edilebilmeli.");
         });
      }
   }
}
