/*
 * Covers the bakery business rules, with a fresh Ortam in each test. The rules are order cut-off
 * and duplicates, driver edit windows, suspended customers and credit limits, and payment
 * cancellation. They also include raw-material lot stock, standing-order overlaps, debt ageing,
 * order suggestions and picking the source of a day's order. The last group is production planning
 * with flour and batch sums, trip reconciliation, return deductions and ingredient text. Most
 * rules are reached through App.Kaydet, with refusals checked by passing the call and a phrase
 * from the expected message to HataVerir. o.Giris switches the role that the rule sees, and the Fr
 * helpers are called directly where a rule is a calculation rather than a save check.
 */
using CY.Belge;
using CY.Veri;
using static FirinRota.Tests.Ortam;

namespace FirinRota.Tests;

/// <summary>İş kuralları: yerleşik testlerin dışında kalan dallar ve hata yolları.</summary>
public class KuralTestleri
{
    [Fact]
    public void Siparis_kesim_saatinden_sonra_yalniz_uretim_degistirir_ve_ayni_gune_ikinci_siparis_acilmaz()
    {
        using var o = new Ortam();
        long m = o.Musteri();
        // The cut-off is enforced for the satis role, while the uretim role below gets past it.
        o.Giris("satis");
        // Today's cut-off was yesterday at 22:00.
        HataVerir(() => o.App.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["teslim_tarihi"] = Tr.Bugun(), ["durum"] = "alindi" }), "kesim saati");
        // An order two days ahead falls before the cut-off, so it is not flagged.
        long ileri = o.App.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["teslim_tarihi"] = Gun(2), ["durum"] = "alindi" });
        Assert.Equal(0, o.App.Bul("siparis", ileri)!.Tam("kesim_sonrasi"));
        // A second open order for the same customer and day is refused. Cancelling the first one
        // frees that day for a new order.
        HataVerir(() => o.App.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["teslim_tarihi"] = Gun(2), ["durum"] = "alindi" }), "zaten var");
        o.App.Kaydet("siparis", new Kayit { ["durum"] = "iptal" }, ileri);
        o.App.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["teslim_tarihi"] = Gun(2), ["durum"] = "alindi" });

        o.Giris("uretim");
        // The uretim role may still save an order for today, but the order is flagged as coming
        // after the cut-off.
        long gec = o.App.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["teslim_tarihi"] = Tr.Bugun(), ["durum"] = "alindi" });
        Assert.Equal(1, o.App.Bul("siparis", gec)!.Tam("kesim_sonrasi"));
    }

    [Fact]
    public void Sofor_teslimati_yalniz_duzeltme_penceresinde_degistirir()
    {
        using var o = new Ortam();
        long u = o.Urun(), m = o.Musteri();
        long sofor = o.Giris("sofor");
        // The delivery is dated three days back, yet the save sets its date to today and its
        // driver to the logged-in user.
        long t = o.Teslimat(m, Gun(-3), u, 10);
        var kayit = o.App.Bul("teslimat", t)!;
        Assert.Equal(Tr.Bugun(), Fr.Gun(kayit["tarih"]));
        Assert.Equal(sofor, kayit.Tam("sofor"));
        // An edit made soon after creation is accepted.
        o.App.Kaydet("teslimat", new Kayit { ["teslim_alan"] = "Ali" }, t);
        // Db.Guncelle rewrites olusturma to 31 minutes ago, which puts the record outside the
        // 30-minute window.
        o.App.Db.Guncelle("teslimat", new Kayit { ["olusturma"] = DateTime.Now.AddMinutes(-31).ToString("yyyy-MM-dd HH:mm:ss") }, t);
        HataVerir(() => o.App.Kaydet("teslimat", new Kayit { ["teslim_alan"] = "Veli" }, t), "30 dakika");
    }

    [Fact]
    public void Askidaki_musteriye_teslimat_girilemez_ve_kredi_limiti_asimi_isaretlenir()
    {
        using var o = new Ortam();
        long u = o.Urun(fiyat: 10);
        long askida = o.Musteri(new Kayit { ["durum"] = "askida" });
        long limitli = o.Musteri(new Kayit { ["kredi_limiti"] = 100 });
        o.Giris("satis");
        // A suspended customer is refused a delivery when the satis role is logged in.
        HataVerir(() => o.Teslimat(askida, Tr.Bugun(), u, 5), "askıda");
        // The refused save leaves neither the delivery nor its lines behind.
        Assert.Equal(0, o.App.Say("teslimat", new Kosul()));
        Assert.Equal(0L, o.App.Db.DegerTam("SELECT COUNT(*) FROM `teslimat_kalem`"));

        long ilk = o.Teslimat(limitli, Gun(-1), u, 5);
        // The first delivery of 5 × 10 stays within the limit of 100, so it is not flagged.
        Assert.Equal(0, o.App.Bul("teslimat", ilk)!.Tam("limit_asimi"));
        // 50.50 owed plus 10 × 10 is over the limit of 100: the delivery is saved and flagged.
        long ikinci = o.Teslimat(limitli, Tr.Bugun(), u, 10);
        Assert.Equal(1, o.App.Bul("teslimat", ikinci)!.Tam("limit_asimi"));

        o.App.CikisYap();
        // With nobody logged in, the delivery to the suspended customer is saved without an error.
        o.Teslimat(askida, Tr.Bugun(), u, 5);
    }

    [Fact]
    public void Tahsilat_soforce_degistirilemez_iptal_nedensiz_olmaz_ve_geri_alinamaz()
    {
        using var o = new Ortam();
        long m = o.Musteri();
        long sofor = o.Giris("sofor");
        // As with deliveries, the driver's back date is replaced by today and the collector is set
        // to the driver.
        long t = o.App.Kaydet("tahsilat", new Kayit { ["musteri_id"] = m, ["tarih"] = Gun(-5), ["tutar"] = 100, ["odeme_sekli"] = "nakit" });
        var kayit = o.App.Bul("tahsilat", t)!;
        Assert.Equal(Tr.Bugun(), Fr.Gun(kayit["tarih"]));
        Assert.Equal(sofor, kayit.Tam("tahsil_eden"));
        // Once the payment is saved, the driver may not change its amount.
        HataVerir(() => o.App.Kaydet("tahsilat", new Kayit { ["tutar"] = 90 }, t), "şoför değiştiremez");

        o.App.CikisYap();
        // Cancelling needs a reason. With a reason given, the payment stops counting and the
        // balance goes back to 0.
        HataVerir(() => o.App.Kaydet("tahsilat", new Kayit { ["iptal"] = 1 }, t), "iptal nedeni");
        o.App.Kaydet("tahsilat", new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "Mükerrer" }, t);
        Assert.Equal(0m, Fr.MusteriBakiye(o.App, m));
        // A cancelled payment cannot be reinstated.
        HataVerir(() => o.App.Kaydet("tahsilat", new Kayit { ["iptal"] = 0 }, t), "geri alınamaz");
    }

    [Fact]
    public void Lot_kalani_tuketimle_hesaplanir_kullanilmis_lot_reddedilemez_ve_tasinamaz()
    {
        using var o = new Ortam();
        long un = o.App.Kaydet("hammadde", new Kayit { ["ad"] = "Un", ["tur"] = "un", ["birim"] = "kg", ["aktif"] = 1 });
        long tuz = o.App.Kaydet("hammadde", new Kayit { ["ad"] = "Tuz", ["tur"] = "tuz", ["birim"] = "kg", ["aktif"] = 1 });
        var lot = new Kayit { ["tarih"] = Tr.Bugun(), ["hammadde_id"] = un, ["miktar"] = 100, ["birim_fiyat"] = 10, ["lot_no"] = "L1", ["kabul_uygun"] = 1 };
        long l = o.App.Kaydet("hammadde_lot", lot);
        // A lot that was not accepted keeps 0 remaining, so it adds nothing to stock.
        long red = o.App.Kaydet("hammadde_lot", new Kayit { ["tarih"] = Tr.Bugun(), ["hammadde_id"] = un, ["miktar"] = 40, ["birim_fiyat"] = 10, ["lot_no"] = "L2", ["kabul_uygun"] = 0 });
        Assert.Equal(0m, o.App.Bul("hammadde_lot", red)!.Ondalik("kalan_miktar"));
        // Using 30 from L1 leaves 70 of its 100.
        o.App.Kaydet("lot_tuketim", new Kayit { ["tarih"] = Tr.Bugun(), ["hammadde_lot_id"] = l, ["hammadde_id"] = un, ["miktar"] = 30 });

        // A lot that has been used cannot drop below the 30 already taken, be marked as not
        // accepted, or move to another raw material.
        HataVerir(() => o.App.Kaydet("hammadde_lot", new Kayit { ["miktar"] = 20 }, l), "altına düşürülemez");
        HataVerir(() => o.App.Kaydet("hammadde_lot", new Kayit { ["kabul_uygun"] = 0 }, l), "kabul edilmedi");
        HataVerir(() => o.App.Kaydet("hammadde_lot", new Kayit { ["hammadde_id"] = tuz }, l), "hammaddesi değiştirilemez");
        // Raised to 120, the lot has 120 − 30 = 90 left. Flour stock is also 90, because the
        // rejected lot adds 0.
        o.App.Kaydet("hammadde_lot", new Kayit { ["miktar"] = 120 }, l);
        Assert.Equal(90m, o.App.Bul("hammadde_lot", l)!.Ondalik("kalan_miktar"));
        Assert.Equal(90m, o.App.Bul("hammadde", un)!.Ondalik("stok_miktari"));
    }

    [Fact]
    public void Sabit_siparis_cakismasi_reddedilir_ve_yeni_sabit_eskisini_bir_gun_once_kapatir()
    {
        using var o = new Ortam();
        long m = o.Musteri();
        // An open-ended standing order that started ten days ago.
        long eski = o.App.Kaydet("sabit_siparis", new Kayit { ["musteri_id"] = m, ["baslangic_tarihi"] = Gun(-10), ["aktif"] = 1 });
        // An end date set before the start date is refused.
        HataVerir(() => o.App.Kaydet("sabit_siparis", new Kayit { ["musteri_id"] = m, ["baslangic_tarihi"] = Gun(5), ["bitis_tarihi"] = Gun(1), ["aktif"] = 1 }), "başlangıçtan önce");
        // Starting today, the new order closes the old one on the day before, Gun(-1), and stays
        // open-ended itself.
        long yeni = o.App.Kaydet("sabit_siparis", new Kayit { ["musteri_id"] = m, ["baslangic_tarihi"] = Tr.Bugun(), ["aktif"] = 1 });
        Assert.Equal(Gun(-1), Fr.Gun(o.App.Bul("sabit_siparis", eski)!["bitis_tarihi"]));
        Assert.True(Cevir.Bos(o.App.Bul("sabit_siparis", yeni)!["bitis_tarihi"]));
        // An open-ended order starting before the newest one would overlap it.
        HataVerir(() => o.App.Kaydet("sabit_siparis", new Kayit { ["musteri_id"] = m, ["baslangic_tarihi"] = Gun(-5), ["aktif"] = 1 }), "aktif sabit siparişi var");
        // An inactive order is not checked.
        o.App.Kaydet("sabit_siparis", new Kayit { ["musteri_id"] = m, ["baslangic_tarihi"] = Gun(-5), ["aktif"] = 0 });
    }

    [Fact]
    public void Yaslandirma_odemeyi_en_eski_borctan_duser_ve_vadeyi_gecen_kalani_sayar()
    {
        using var o = new Ortam();
        // Price 10 with no tax, so each 10-piece delivery owes 100.
        long u = o.Urun(fiyat: 10, kdv: 0);
        long m = o.Musteri(new Kayit { ["vade_gun"] = 10 });
        o.Teslimat(m, Gun(-40), u, 10);
        o.Teslimat(m, Gun(-20), u, 10);
        o.Teslimat(m, Gun(-5), u, 10);
        // The 150 clears the day -40 delivery and 50 of the day -20 one. That leaves 50 aged 16-30
        // and 100 aged 0-15. With a 10-day term, only the day -20 remainder is overdue.
        o.App.Kaydet("tahsilat", new Kayit { ["musteri_id"] = m, ["tarih"] = Tr.Bugun(), ["tutar"] = 150, ["odeme_sekli"] = "nakit" });
        var y = Fr.Yaslandirma(o.App, o.App.Bul("musteri", m)!, Tr.Bugun());
        Assert.Equal(0m, y.Kova["31-60"]);
        Assert.Equal(50m, y.Kova["16-30"]);
        Assert.Equal(100m, y.Kova["0-15"]);
        Assert.Equal(50m, y.VadesiGecen);
        Assert.Equal(0m, y.AlacakFazlasi);

        // A delivery of returns only is a credit: it joins the payment pool once.
        long iadeli = o.Musteri();
        o.Teslimat(iadeli, Gun(-40), u, 10);
        long alacak = o.Teslimat(iadeli, Gun(-30), u, 0, 5);
        Assert.Equal(-50m, o.App.Bul("teslimat", alacak)!.Ondalik("genel_toplam"));
        o.Teslimat(iadeli, Gun(-5), u, 10);
        // The pool is the 100 paid plus the 50 credit, which clears the day -40 delivery and half
        // of the day -5 one. That leaves 50 in the 0-15 bucket and no surplus.
        o.App.Kaydet("tahsilat", new Kayit { ["musteri_id"] = iadeli, ["tarih"] = Tr.Bugun(), ["tutar"] = 100, ["odeme_sekli"] = "nakit" });
        y = Fr.Yaslandirma(o.App, o.App.Bul("musteri", iadeli)!, Tr.Bugun());
        Assert.Equal(50m, y.Kova["0-15"]);
        Assert.Equal(0m, y.AlacakFazlasi);
    }

    [Fact]
    public void Siparis_onerisi_ayni_hafta_gunu_teslimlerini_ertesi_iadelerle_ve_guvenlik_payiyla_hesaplar()
    {
        using var o = new Ortam();
        long u = o.Urun(), tek = o.Urun(), m = o.Musteri();
        string hedef = Gun(7);
        // Builds three points on the same weekday, three, two and one weeks before the target,
        // each followed the next day by a return of 10.
        foreach (int hafta in new[] { 21, 14, 7 })
        {
            o.Teslimat(m, Tr.TarihEkle(hedef, -hafta), u, 100);
            o.Teslimat(m, Tr.TarihEkle(hedef, -hafta + 1), u, 10, iade: 10);
        }
        // A single point is not enough for a suggestion.
        o.Teslimat(m, Tr.TarihEkle(hedef, -7), tek, 50);
        o.Teslimat(m, Tr.TarihEkle(hedef, -6), tek, 5, iade: 5);
        var oneri = Fr.OneriToplu(o.App, [m], hedef)[m];
        // (300 delivered − 30 returned) / 3 points × 1.05 = 94.5 → 95.
        Assert.Equal(new Fr.Oneri(95, 10.0, 3), oneri[u]);
        Assert.False(oneri.ContainsKey(tek));
    }

    [Fact]
    public void Gunun_siparisi_gunluk_iptal_ve_sabit_sirasiyla_secilir_tatilde_duran_sabit_sifirlanir()
    {
        using var o = new Ortam();
        long u = o.Urun(), m = o.Musteri();
        var gunler = new Kayit { ["urun_id"] = u };
        // The standing order asks for 40 of the product on every weekday code.
        foreach (var g in Fr.GunKod.Values) gunler[g] = 40;
        o.App.Kaydet("sabit_siparis", new Kayit { ["musteri_id"] = m, ["baslangic_tarihi"] = Tr.Bugun(), ["aktif"] = 1, ["tatilde_dur"] = 1 }, null, [gunler]);
        string gunluk = Gun(3), iptal = Gun(4), tatil = Gun(5);
        // Day 5 is set as a sector holiday, and this standing order pauses on holidays.
        o.App.AyarYaz("sektor_tatil_gunleri", tatil);
        o.App.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["teslim_tarihi"] = gunluk, ["durum"] = "alindi" }, null, [new Kayit { ["urun_id"] = u, ["adet"] = 25 }]);
        o.App.Kaydet("siparis", new Kayit { ["musteri_id"] = m, ["teslim_tarihi"] = iptal, ["durum"] = "iptal" }, null, [new Kayit { ["urun_id"] = u, ["adet"] = 5 }]);

        Fr.GunSiparisi Al(string gun) => Fr.GununSiparisleri(o.App, gun, [m])[m];
        // A daily order wins over the standing one. A cancelled daily order gives the source iptal
        // with no quantities. The holiday falls back to sabit with 0, and an ordinary day gives
        // sabit with 40.
        Assert.Equal(("gunluk", 25L), (Al(gunluk).Kaynak, Al(gunluk).Adet[u]));
        Assert.Equal("iptal", Al(iptal).Kaynak);
        Assert.Empty(Al(iptal).Adet);
        Assert.Equal(("sabit", 0L), (Al(tatil).Kaynak, Al(tatil).Adet[u]));
        Assert.Equal(("sabit", 40L), (Al(Gun(6)).Kaynak, Al(Gun(6)).Adet[u]));
        // An empty customer list gives an empty result.
        Assert.Empty(Fr.GununSiparisleri(o.App, Gun(6), []));
    }

    [Fact]
    public void Uretim_plani_talebi_tezgah_katsayisini_devredeni_hamur_un_ve_parti_hesabini_uygular()
    {
        using var o = new Ortam();
        long pide = o.App.Kaydet("urun", new Kayit
        {
            ["ad"] = "Ramazan pidesi", ["kategori"] = "pide", ["gramaj"] = 200, ["pisme_kaybi_yuzde"] = 20, ["tezgah_gunluk"] = 10,
            ["tepsi_kapasitesi"] = 8, ["toptan_fiyati"] = 10, ["aktif"] = 1,
        });
        long un = o.App.Kaydet("hammadde", new Kayit { ["ad"] = "Un", ["tur"] = "un", ["birim"] = "kg", ["aktif"] = 1 });
        long su = o.App.Kaydet("hammadde", new Kayit { ["ad"] = "Su", ["tur"] = "su", ["birim"] = "lt", ["aktif"] = 1 });
        o.App.Kaydet("recete", new Kayit { ["ad"] = "Pide hamuru", ["urun_id"] = pide, ["versiyon"] = 1, ["verim_adet"] = 20, ["karici_kapasite_un_kg"] = 4, ["aktif"] = 1 },
            null, [new Kayit { ["hammadde_id"] = un, ["miktar"] = 5 }, new Kayit { ["hammadde_id"] = su, ["miktar"] = 3 }]);
        string gun = Gun(2);
        o.App.Kaydet("siparis", new Kayit { ["musteri_id"] = o.Musteri(), ["teslim_tarihi"] = gun, ["durum"] = "alindi" }, null, [new Kayit { ["urun_id"] = pide, ["adet"] = 30 }]);
        o.App.Kaydet("ozel_siparis", new Kayit { ["musteri_adi"] = "Ayşe", ["teslim_tarihi"] = gun, ["urun_id"] = pide, ["adet"] = 2 });

        // arife scales the daily counter amount of 10 up to 14.
        Assert.Equal(14, Fr.TezgahTahmini(o.App, o.App.Bul("urun", pide)!, "arife"));
        // 4 pieces are carried over into the ramazan plan.
        var satir = Fr.PlanSatirlari(o.App, gun, "ramazan", new Dictionary<long, long> { [pide] = 4 })[pide];
        // 30 ordered + 2 special + 10 × 2.0 counter − 4 carried over = 48; 6 trays of 8; 48 × 250 g dough.
        Assert.Equal((30L, 2L, 20L, 48L, 48L, 6L, 12m), (satir.Siparis, satir.Ozel, satir.Tezgah, satir.Onerilen, satir.Planlanan, satir.Tepsi, satir.Hamur));

        // PlanKaydet saves the computed rows as a new plan and returns its id.
        long plan = Fr.PlanKaydet(o.App, gun, "gece", [satir], null);
        var p = o.App.Bul("uretim_plani", plan)!;
        Assert.Equal("taslak", p.Metin("durum"));
        // 48 / 20 × 5 kg = 12 kg flour, 0.24 sacks rounded to 0.2.
        Assert.Equal((12m, 12m, 0.2m), (p.Ondalik("toplam_hamur_kg"), p.Ondalik("toplam_un_kg"), p.Ondalik("un_cuval")));
        var ihtiyac = Fr.HammaddeIhtiyaci(o.App, [new KeyValuePair<long, long>(pide, 48)]);
        // 12 kg of flour over a mixer capacity of 4 kg gives 3 batches. Water is 48 / 20 × 3 =
        // 7.2.
        Assert.Equal(3, ihtiyac.Recete.Values.Single().Parti);
        Assert.Equal(7.2m, ihtiyac.Hammadde[su]);

        // Completing the plan with no flour in stock records the shortage; water is never short.
        o.App.Kaydet("uretim_plani", new Kayit { ["durum"] = "tamamlandi" }, plan);
        var not = o.App.Bul("uretim_plani", plan)!.Metin("stok_notu");
        Assert.Contains("Stokta yetmeyen: Un 12,00", not);
        Assert.DoesNotContain("Su", not);
    }

    [Fact]
    public void Sefer_mutabakati_kapanista_sayilmayan_donusu_ve_yuklenmeden_teslim_edileni_fark_sayar()
    {
        using var o = new Ortam();
        o.App.AyarYaz("sektor_kasa_toleransi", "20");
        long a = o.Urun(fiyat: 10), b = o.Urun(fiyat: 10), m = o.Musteri();
        // A null route tolerance lets the value from the settings apply.
        long rota = o.App.Kaydet("rota", new Kayit { ["kod"] = "R1", ["ad"] = "Rota", ["kasa_farki_toleransi"] = null, ["aktif"] = 1 });
        long sefer = o.App.Kaydet("sefer", new Kayit { ["tarih"] = Tr.Bugun(), ["rota_id"] = rota, ["durum"] = "yolda" }, null,
            [new Kayit { ["urun_id"] = a, ["yuklenen_adet"] = 10 }]);
        o.App.Kaydet("teslimat", new Kayit { ["sefer_id"] = sefer, ["musteri_id"] = m, ["durum"] = "teslim_edildi" }, null,
            [new Kayit { ["urun_id"] = a, ["teslim_adet"] = 8 }, new Kayit { ["urun_id"] = b, ["teslim_adet"] = 3 }]);
        var acik = o.App.Bul("sefer", sefer)!;
        // On an open trip an uncounted return is no difference yet; the unloaded product already is.
        Assert.Equal((3L, 0L), (acik.Tam("adet_farki"), acik.Tam("onay_gerekli")));
        // A delivery saved without a date gets today's date.
        Assert.Equal(Tr.Bugun(), Fr.Gun(o.App.Bul("teslimat", o.App.Listele("teslimat", new Kosul { ["sefer_id"] = sefer }).Single().Id)!["tarih"]));

        o.App.Kaydet("sefer", new Kayit { ["durum"] = "sofor_kapatti" }, sefer);
        var kapali = o.App.Bul("sefer", sefer)!;
        // Closed: the 2 expected back are missing, plus 3 unloaded: 5 × 10 = 50, over the tolerance of 20 from the settings.
        Assert.Equal((5L, 50m, 1L), (kapali.Tam("adet_farki"), kapali.Ondalik("fark_tutari"), kapali.Tam("onay_gerekli")));
        // The trip line for product a shows 10 loaded − 8 delivered = 2 missing.
        Assert.Equal(2, o.App.Kalemler("sefer", sefer).Single().Tam("fark"));
        o.Giris("sofor");
        // A driver cannot approve the trip.
        HataVerir(() => o.App.Kaydet("sefer", new Kayit { ["durum"] = "onaylandi", ["onay_notu"] = "x" }, sefer), "yalnızca");
    }

    [Fact]
    public void Dusulen_iade_politikaya_gore_hesaplanir()
    {
        // tam_iade deducts all 8 returns.
        Assert.Equal(8, Fr.DusulenIade("tam_iade", 0, true, 8, 50));
        // 10% of 55 is 5.5, floored to 5.
        Assert.Equal(5, Fr.DusulenIade("yuzde_limitli", 10, true, 8, 55));
        // The 3 returns are under the cap of 5, so all 3 are deducted.
        Assert.Equal(3, Fr.DusulenIade("yuzde_limitli", 10, true, 3, 55));
        Assert.Equal(0, Fr.DusulenIade("iade_yok", 10, true, 8, 55));
        // With the flag false, nothing is deducted whatever the policy.
        Assert.Equal(0, Fr.DusulenIade("tam_iade", 0, false, 8, 50));
    }

    [Fact]
    public void Icindekiler_alerjen_kelimelerini_kalin_yapar_ve_metni_kacirir()
    {
        // gluten marks Buğday and unu in bold as whole words. tuzun contains un but stays plain,
        // and the tag in the text is escaped.
        var s = Fr.IcindekilerBelge("Buğday unu, tuzun <b>, susam**", "gluten,susam");
        Assert.Contains("**Buğday**", s);
        Assert.Contains("**unu**", s);
        Assert.Contains("tuzun", s);
        Assert.DoesNotContain("t**un", s);
        Assert.DoesNotContain("<b>", s);
        Assert.Contains("**susam**", s);
        // With no allergens, the text is only escaped.
        Assert.Equal(BelgeBicim.Kacis("Un <i>"), Fr.IcindekilerBelge("Un <i>", null));
    }
}
