/*
 * Builds the production list page for one delivery day, shift and special-day type. Starting
 * values come from the page parameters, from an opened plan record, or from the defaults. Rows
 * from Fr.PlanSatirlari feed the summary figures, an editable product table, a raw-material
 * sufficiency table and a mixer batch schedule. Edited carry-over and planned counts go back into
 * b.Parametreler under "d.<id>" and "p.<id>" keys and are read again as overrides on the next
 * render. Saving rebuilds the rows straight from the text boxes and stores a draft plan. A plan in
 * any status other than "taslak" is locked for editing.
 */
using CY.Arayuz;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FirinRota;

public static class UretimListesiSayfasi
{
    /// <summary>
    /// Invariant culture keeps the numbers written into parameter keys and values free of the
    /// user's locale, so they read back the same on the next render.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Gün / vardiya seçimi: parametreleri temizleyip sayfayı yeniden yükler.
        void Yenilet(string t, string v, string og)
        {
            // Clearing drops the old "d."/"p." overrides and "v"/"id", so a new day or shift
            // starts from fresh suggestions rather than the previous day's edits.
            b.Parametreler.Clear();
            b.Parametreler["tarih"] = t;
            b.Parametreler["vardiya"] = v;
            b.Parametreler["ozel_gun"] = og;
            b.Yenile();
        }

        // ---- Başlangıç değerleri: verilmediyse açılan plan, o da yoksa yarın ve gece vardiyası ----
        Kayit acik = null;
        // An opened plan seeds the defaults only when the page came from a plan record, that is
        // when "v" is "uretim_plani".
        if (Fr.Metin(b.Al("v")) == "uretim_plani") acik = app.Bul("uretim_plani", Fr.Tamsayi(b.Al("id")));
        // Date fallback order is the "tarih" parameter, then the opened plan's production date,
        // then tomorrow.
        string tarih = Fr.Tarih(b.Al("tarih"), acik != null ? Fr.Gun(acik["uretim_tarihi"]) : Tr.TarihEkle(Tr.Bugun(), 1, "day"));
        string vardiya = Fr.Metin(b.Al("vardiya") ?? acik?.MetinVeyaNull("vardiya") ?? "gece");
        // An unknown shift key falls back to "gece", just as an unknown special-day key falls back
        // to "normal" below.
        if (!Fr.Vardiya.ContainsKey(vardiya)) vardiya = "gece";
        string ozelGun = Fr.Metin(b.Al("ozel_gun") ?? "normal");
        if (!Fr.OzelGun.ContainsKey(ozelGun)) ozelGun = "normal";
        // Takes only the newest plan (id DESC, limit 1) for this date and shift; the special-day
        // type is not part of the filter.
        Kayit mevcut = app.Listele("uretim_plani", new Kosul { ["uretim_tarihi"] = tarih, ["vardiya"] = vardiya }, "id DESC", 1, 0).FirstOrDefault();
        var mevcutKalem = new Dictionary<long, Kayit>();
        if (mevcut != null)
            foreach (var k in app.Kalemler("uretim_plani", mevcut.Id)) mevcutKalem[k.Tam("urun_id")] = k;
        // Writing needs the plan-write permission and an unlocked plan; the text boxes are
        // read-only otherwise.
        bool kilitli = mevcut != null && mevcut.Metin("durum") != "taslak";
        bool yaz = app.Kimlik.Izin("uretim_plani", "yaz") && !kilitli;

        // Parametrelerden devreden adet (d.<ürünId>) ve düzenlenmiş plan (p.<ürünId>) topla.
        var devOver = new Dictionary<long, long>();
        var plOver = new Dictionary<long, string>();
        foreach (var (anahtar, deger) in b.Parametreler)
        {
            // For example key "d.17" with value "5" sets devOver[17] = 5; keys whose suffix is not
            // numeric are ignored. Plan values stay raw strings, with null turned into an empty
            // string.
            if (anahtar.StartsWith("d.", StringComparison.Ordinal) && Cevir.SayisalMi(anahtar[2..])) devOver[Cevir.Tam(anahtar[2..])] = Fr.Tamsayi(deger);
            if (anahtar.StartsWith("p.", StringComparison.Ordinal) && Cevir.SayisalMi(anahtar[2..])) plOver[Cevir.Tam(anahtar[2..])] = deger ?? string.Empty;
        }
        var satirlar = Fr.PlanSatirlari(app, tarih, ozelGun, devOver, plOver, mevcutKalem);
        // These stay null until the row loop fills them; the only callers that read them are
        // buttons created after that loop.
        Dictionary<long, TextBox> devKutu = null, planKutu = null;

        // ---- Seçimler (Hesapla ile sayfa yeniden hesaplanır) ----
        TarihAlani tarihK = FrArayuz.TarihKutusu(tarih);
        SecimAlani vardiyaS = FrArayuz.Secim(Fr.Vardiya, vardiya, null, genislik: 130);
        SecimAlani ozelS = FrArayuz.Secim(Fr.OzelGun, ozelGun, null, genislik: 150);

        // If a selector has no value, the current date, shift or special day is kept.
        void Hesapla() => Yenilet(FrArayuz.TarihMetni(tarihK, tarih), vardiyaS.SeciliDeger ?? vardiya, ozelS.SeciliDeger ?? ozelGun);

        // Düzenlenebilir adet kutularındaki güncel değerleri parametrelere yaz.
        void SayfaDegerleriniOku()
        {
            // ToList takes a copy of the keys first, because removing from the dictionary while
            // enumerating its keys would throw; this also drops overrides for products no longer
            // listed.
            foreach (var anahtar in b.Parametreler.Keys.Where(k => k.StartsWith("d.", StringComparison.Ordinal) || k.StartsWith("p.", StringComparison.Ordinal)).ToList()) b.Parametreler.Remove(anahtar);
            b.Parametreler["tarih"] = tarih; b.Parametreler["vardiya"] = vardiya; b.Parametreler["ozel_gun"] = ozelGun;
            // Without "v" and "id", the reloaded page no longer seeds itself from the opened plan
            // record.
            b.Parametreler.Remove("v"); b.Parametreler.Remove("id");
            // Each box is written under its product id, so the parsing loop above reads it back as
            // an override on the next render.
            foreach (var (uid, kutu) in devKutu) b.Parametreler["d." + uid.ToString(Inv)] = FrGirdi.Deger(kutu).ToString(Inv);
            foreach (var (uid, kutu) in planKutu) b.Parametreler["p." + uid.ToString(Inv)] = kutu.Text.Trim();
        }

        void HesapGuncelle() { SayfaDegerleriniOku(); b.Yenile(); }

        // Sayfadaki düzenlemelerle planı kaydet: taslak bulunduysa günceller, yoksa yenisini açar.
        void Kaydet()
        {
            // Permission and lock are checked again here even though the save button is only shown
            // when writing is allowed.
            if (!app.Kimlik.Izin("uretim_plani", "yaz") || kilitli) { app.Bildir("hata", "Bu plan onaylanmış ya da yazma yetkiniz yok; planı kayıt ekranından düzenleyin."); return; }
            var devG = devKutu.ToDictionary(x => x.Key, x => FrGirdi.Deger(x.Value));
            var plG = planKutu.ToDictionary(x => x.Key, x => x.Value.Text.Trim());
            // Rows are rebuilt from the text boxes directly, so edits are saved even if the user
            // never pressed "Yeniden hesapla".
            var guncel = Fr.PlanSatirlari(app, tarih, ozelGun, devG, plG, mevcutKalem);
            if (guncel.Count == 0) { app.Bildir("uyari", "Bu gün için talep yok; plan oluşturulmadı."); return; }
            long id = 0;
            var ek = new Kayit { ["sorumlu"] = Fr.KullaniciId(app) };
            // id is set inside the lambda; if Dene reports failure the method returns with no
            // success message and no navigation. Passing mevcut lets PlanKaydet work on the
            // existing plan.
            if (!KayitIslemleri.Dene(app, () => id = Fr.PlanKaydet(app, tarih, vardiya, guncel.Values, mevcut, ek))) return;
            app.Bildir("basari", mevcut != null ? "Taslak üretim planı güncellendi." : "Taslak üretim planı oluşturuldu. Fırın panosunu yazdırabilir, üretim sonrası üretilen / fire / tartım girip \"Tamamlandı\" yapabilirsiniz.");
            KayitIslemleri.Duyur("uretim_plani", id);
            // After saving, the saved plan record is opened.
            Gezgin.Ac("uretim_plani", id);
        }


        var sayfa = Ui.Dikey(16,
            FrArayuz.Filtre(FrArayuz.Etiket("Üretim (teslim) günü"), tarihK, vardiyaS, ozelS, Ui.Buton("Hesapla", "ikincil", "hesap", Hesapla)));
        var icerik = new SayfaIcerigi(sayfa) { AltBaslik = Tr.TarihUzun(tarih) + " · " + Fr.Vardiya[vardiya] };

        // ---- Taslak / onaylı plan uyarısı ----
        if (mevcut != null)
        {
            // The id is copied to a local so the button's lambda captures that value.
            var mid = mevcut.Id;
            // The lock state picks both the wording and the severity, "uyari" when locked and
            // "bilgi" for a draft.
            sayfa.Children.Add(Ui.Uyari($"Bu gün ve vardiya için plan var: {mevcut.Metin("plan_no")} ({app.Goster("uretim_plani", "durum", mevcut["durum"])})." + (kilitli ? " Onaylanmış plan bu ekrandan değiştirilmez; aşağıdaki hesap yalnızca karşılaştırma içindir." : " Kaydedince taslak plan güncellenir."), kilitli ? "uyari" : "bilgi"));
            icerik.Aksiyonlar.Add(Ui.Buton(mevcut.Metin("plan_no") + " planını aç", "hayalet", "alev", () => Gezgin.Ac("uretim_plani", mid)));
        }

        if (satirlar.Count == 0)
        {
            sayfa.Children.Add(Ui.Kart(Ui.Bos("Bu gün için sipariş, sabit sipariş, özel sipariş ya da tezgah tahmini yok.", "alev")));
            // Returns before any totals or tables are built; no buttons that read devKutu or
            // planKutu exist on this path.
            return icerik;
        }

        // Running totals for the summary figures and for the table's footer row.
        long tSip = 0, tSabit = 0, tOzel = 0, tTez = 0, tDev = 0, tOner = 0, tPlan = 0, tTepsi = 0;
        decimal tHamur = 0;
        var planGirdileri = new List<KeyValuePair<long, long>>();
        devKutu = new Dictionary<long, TextBox>();
        planKutu = new Dictionary<long, TextBox>();
        var urunSatirlari = new List<object[]>();
        foreach (var (uid, s) in satirlar)
        {
            tSip += s.Siparis; tSabit += s.Sabit; tOzel += s.Ozel; tTez += s.Tezgah; tDev += s.Devreden; tOner += s.Onerilen; tPlan += s.Planlanan; tTepsi += s.Tepsi; tHamur += s.Hamur;
            // Raw-material needs use the planned count, including manual edits, not the suggested
            // count.
            planGirdileri.Add(new KeyValuePair<long, long>(uid, s.Planlanan));
            var devKutusu = FrGirdi.AdetKutusu(s.Devreden, !yaz, 64);
            var planKutusu = FrGirdi.AdetKutusu(s.Planlanan, !yaz, 72);
            devKutusu.HorizontalAlignment = HorizontalAlignment.Right; planKutusu.HorizontalAlignment = HorizontalAlignment.Right;
            if (s.Planlanan != s.Onerilen) planKutusu.SetResourceReference(Control.BackgroundProperty, "WarnLightBrush"); // önerilenden sapmış = el ile düzeltilmiş
            devKutu[uid] = devKutusu;
            planKutu[uid] = planKutusu;
            urunSatirlari.Add([
                Ui.IkiSatir(s.Urun.Metin("ad"), Tr.SayiKisa(s.Urun["gramaj"], 4) + " g"),
                s.Siparis.ToString(Inv), s.Sabit.ToString(Inv), s.Ozel.ToString(Inv), s.Tezgah.ToString(Inv),
                devKutusu,
                FrArayuz.Sag(s.Onerilen.ToString(Inv), true),
                planKutusu,
                s.Tepsi.ToString(Inv),
                Tr.SayiBicim(s.Hamur, 1)
            ]);
        }

        var ihtiyac = Fr.HammaddeIhtiyaci(app, planGirdileri);
        // Total flour comes only from products with recipes; for example 125 kg is shown as 2,5
        // sacks of 50 kg in the summary.
        decimal toplamUn = ihtiyac.Recete.Values.Sum(r => r.UnKg);

        // ---- Özet istatistikleri ----
        sayfa.Children.Add(Ui.DengeliIzgara([
            Ui.Istatistik("Planlanan adet", Tr.SayiBicim(tPlan, 0), "alev", "turuncu", "Önerilen: " + Tr.SayiBicim(tOner, 0)),
            Ui.Istatistik("Tepsi", Tr.SayiBicim(tTepsi, 0), "izgara", "mavi"),
            Ui.Istatistik("Hamur", Tr.SayiBicim(tHamur, 1) + " kg", "olcu", "mor"),
            Ui.Istatistik("Un", Tr.SayiBicim(toplamUn, 1) + " kg", "bugday", "sari", Tr.SayiBicim(toplamUn / 50, 1) + " çuval (50 kg)")
        ]));

        // ---- Ürün bazlı üretim listesi ----
        UIElement alt = null;
        // Recalculate and save buttons appear only when writing is allowed.
        if (yaz)
        {
            var hesapla = Ui.Buton("Yeniden hesapla", "ikincil", "yenile", HesapGuncelle);
            var kaydet = Ui.Buton(mevcut != null ? "Taslak planı güncelle" : "Planı kaydet", "ana", "kaydet", Kaydet);
            alt = Ui.Yatay(8, hesapla, kaydet);
        }
        // The last object array is the footer row, built from the totals gathered in the loop.
        sayfa.Children.Add(Ui.Kart(Ui.GenisTablo(Ui.Tablo(
            new TabloSutunu[] { new TabloSutunu("Ürün", genislik: "2*"), "Günlük sip.:sag", "Sabit:sag", "Özel:sag", "Tezgah:sag", new TabloSutunu("Devreden", duzenlenebilir: true, genislik: "90"), "Önerilen:sag", new TabloSutunu("Planlanan", duzenlenebilir: true, genislik: "96"), "Tepsi:sag", "Hamur kg:sag" },
            urunSatirlari,
            new object[] { Ui.Kalin("Toplam"), tSip.ToString(Inv), tSabit.ToString(Inv), tOzel.ToString(Inv), tTez.ToString(Inv), tDev.ToString(Inv), FrArayuz.Sag(tOner.ToString(Inv), true), FrArayuz.Sag(tPlan.ToString(Inv), true), tTepsi.ToString(Inv), Tr.SayiBicim(tHamur, 1) }),
            960), "Üretim listesi — " + Tr.TarihUzun(tarih) + " · " + Fr.Vardiya[vardiya], alt));

        // ---- Hammadde ihtiyacı + stok yeterliliği (reçeteli ürünler) ----
        var hmSatirlari = new List<object[]>();
        // Counts the materials whose stock is short, to drive the warning shown above the table.
        int eksikSayi = 0;
        foreach (var (hid, gereken) in ihtiyac.Hammadde)
        {
            var hh = app.Bul("hammadde", hid);
            // A material id with no record is skipped without a row.
            if (hh == null) continue;
            // Water gets no stock check and is never counted as short.
            if (hh.Metin("tur") == "su") { hmSatirlari.Add([hh.Metin("ad"), Tr.SayiBicim(gereken, 2) + " " + hh.Metin("birim"), "—", Ui.Rozet("şebeke", "mavi", true), "—"]); continue; }
            decimal stok = hh.Ondalik("stok_miktari");
            // For example a stock of 9,9996 against a need of 10 counts as enough, because 9,9996
            // + 0,0005 ≥ 10.
            bool yeter = stok + 0.0005m >= gereken; // 0,0005 yuvarlama toleransı
            eksikSayi += yeter ? 0 : 1;
            // Days of cover below 3 are shown in the danger colour; a null value is shown as a
            // dash.
            object gunGosterim = hh["yeter_gun"] != null
                ? (hh.Ondalik("yeter_gun") < 3 ? FrArayuz.Renkli(Tr.SayiBicim(hh["yeter_gun"], 1) + " gün", "DangerBrush") : Tr.SayiBicim(hh["yeter_gun"], 1) + " gün")
                : "—";
            hmSatirlari.Add([hh.Metin("ad"), Tr.SayiBicim(gereken, 2) + " " + hh.Metin("birim"), Tr.SayiBicim(stok, 2),
                yeter ? Ui.Rozet("yeterli", "yesil", true) : Ui.Rozet("eksik " + Tr.SayiBicim(gereken - stok, 2), "kirmizi", true), gunGosterim]);
        }
        var hmPanel = Ui.Dikey(10);
        if (eksikSayi > 0) hmPanel.Children.Add(Ui.Uyari($"{eksikSayi} hammadde bu plan için yetersiz; alış girin ya da planı azaltın.", "hata"));
        hmPanel.Children.Add(Ui.Tablo(
            new TabloSutunu[] { new TabloSutunu("Hammadde", genislik: "2*"), "İhtiyaç:sag", "Stok:sag", "Durum", "Kaç gün yeter:sag" },
            hmSatirlari, bos: "Reçeteli ürün yok."));
        // Products without a recipe are listed by name so the user knows the material totals leave
        // them out.
        if (ihtiyac.Recetesiz.Count > 0) hmPanel.Children.Add(Ui.Ipucu("Reçetesi olmayan ürünler (hammadde hesabına girmedi): " + string.Join(", ", ihtiyac.Recetesiz)));
        sayfa.Children.Add(Ui.Kart(hmPanel, "Hammadde ihtiyacı ve stok yeterliliği"));

        // ---- Hamur / karıcı çizelgesi ----
        var karicilar = ihtiyac.Recete.Values.Select(r => new object[] {
            r.Ad, string.Join(", ", r.Urunler), Tr.SayiBicim(r.UnKg, 1) + " kg", Tr.SayiBicim(r.Kapasite, 0) + " kg",
            FrArayuz.Sag(r.Parti.ToString(Inv), true), Tr.SayiBicim(r.UnKg / Math.Max(1, r.Parti), 1) + " kg"
        }).ToList();
        // The print button needs a saved plan id, so it exists only when a plan was found.
        UIElement yazdir = null;
        if (mevcut != null) { var mid = mevcut.Id; yazdir = Ui.Buton("Fırın panosunu yazdır", "hayalet", "yazdir", () => Gezgin.Yazdir("uretim_plani", mid, "firin-panosu")); }
        // Flour per batch divides by at least 1, so a recipe with zero batches shows its full
        // flour; for example 180 kg over 3 batches shows 60 kg.
        sayfa.Children.Add(Ui.Kart(Ui.Tablo(
            new TabloSutunu[] { "Reçete", new TabloSutunu("Ürünler", genislik: "2*"), "Toplam un:sag", "Karıcı kapasitesi:sag", "Parti:sag", "Parti başı un:sag" },
            karicilar, bos: "Reçete yok.", akis: true), "Hamur çizelgesi (karıcı partileri)", yazdir));

        sayfa.Children.Add(Ui.Ipucu("Önerilen = günlük sipariş + sabit sipariş (o gün günlük sipariş girmeyen müşteriler) + özel sipariş + tezgah tahmini − devreden. Tezgah tahmini = ürün kartındaki tezgah günlük adedi × özel gün katsayısı (Ayarlar). Tepsi = tavan(planlanan / tepsi kapasitesi); hamur = planlanan × hamur gramajı (gramaj / (1 − pişme kaybı)); hammadde = reçete × (hamur kg / reçete hamur verimi). Karıcı partisi = tavan(un / karıcı kapasitesi)."));
        return icerik;
    }
}
