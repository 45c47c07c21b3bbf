/*
 * Builds four report pages from delivery, customer, product and raw-material lot data: stale
 * return rate, receivables aging, product cost and profitability, and lot traceability. Each
 * public method reads its inputs from the page context and queries the database or list helpers.
 * It returns a tree of UI elements as object. The date-range reports share Donem to read the
 * "bas"/"bit" parameters and DonemFiltresi to write them back. The filter button stores the chosen
 * values in Parametreler and calls Yenile, so the same method runs again with the new values. The
 * aging and profitability reports return only a warning when the "muhasebe" role check fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
namespace FirinRota
{
public static class FrRaporlar
{
    /// <summary>
    /// Resolves the report period. The start defaults to today plus gun days (−28 by default, four
    /// weeks back), and the end defaults to today.
    /// </summary>
    private static (string Bas, string Bit) Donem(SayfaBaglami b, int gun = -28)
    {
        string bas = Fr.Tarih(b.Al("bas"), Tr.TarihEkle(Tr.Bugun(), gun));
        string bit = Fr.Tarih(b.Al("bit"), Tr.Bugun());
        // The ordinal comparison puts the two dates in order. If the user enters an end before the
        // start, the pair is swapped rather than giving an empty range.
        return string.CompareOrdinal(bit, bas) >= 0 ? (bas, bit) : (bit, bas);
    }

    /// <summary>
    /// Builds the period filter bar. Nothing is applied until the button is pressed: its handler
    /// copies both box values into the page parameters and calls Yenile, which rebuilds the report
    /// from those parameters.
    /// </summary>
    private static UIElement DonemFiltresi(SayfaBaglami b, string bas, string bit)
    {
        TarihAlani basK = FrArayuz.TarihKutusu(bas, 150);
        TarihAlani bitK = FrArayuz.TarihKutusu(bit, 150);
        return FrArayuz.Filtre(FrArayuz.Etiket("Dönem"), basK, bitK, Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            b.Parametreler["bas"] = FrArayuz.TarihMetni(basK, bas);
            b.Parametreler["bit"] = FrArayuz.TarihMetni(bitK, bit);
            b.Yenile();
        }));
    }

    // 1) Bayat / iade oranı: dönemde teslim edilen ürünle dönen (bayat) ürünün oranı.
    // Oranla ölçülür; faturadan ne kadar düşüleceği müşterinin iade politikasına göre ayrıca gösterilir.
    public static object Iade(Uygulama app, SayfaBaglami b)
    {
        // Called with Donem's default offset, so the initial period covers the last 28 days.
        var (bas, bit) = Donem(b);
        // Target return percentage from the sector settings, with 8 passed as the second argument.
        // Rows whose rate is above it get a red badge.
        decimal hedef = app.SektorAyarOndalik("hedef_iade", 8);

        // One row per customer–product pair, summing delivered, returned and deducted quantities.
        // Both period ends are inclusive.
        List<Kayit> sat = app.Db.Satirlar(
            "SELECT t.`musteri_id`, k.`urun_id`, SUM(k.`teslim_adet`) AS te, SUM(k.`iade_adet`) AS ia, SUM(k.`dusulen_iade`) AS du " +
            "FROM `teslimat_kalem` k JOIN `teslimat` t ON t.`id` = k.`teslimat_id` " +
            "WHERE t.`tarih` >= ? AND t.`tarih` <= ? GROUP BY t.`musteri_id`, k.`urun_id`", bas, bit);

        Yigin ana = Ui.Dikey(16, DonemFiltresi(b, bas, bit));
        // With no delivery rows, only the filter and an empty-state card are shown, and no tables
        // are built.
        if (sat.Count == 0)
        {
            ana.Children.Add(Ui.Kart(Ui.Bos("Bu dönemde teslimat yok.", "grafik")));
            return ana;
        }

        // Each query row is added to both the per-customer and the per-product aggregate, so the
        // totals rows of the two tables always match.
        var birMus = new Dictionary<long, IadeToplam>();
        var birUrun = new Dictionary<long, IadeToplam>();
        var maliyet = new Dictionary<long, decimal>();
        var gram = new Dictionary<long, decimal>();
        foreach (Kayit r in sat)
        {
            long uid = r.Tam("urun_id");
            // Unit cost and gram weight are looked up once per product and cached. If the product
            // is not found, both are 0, so its return cost and kg count as zero.
            if (!maliyet.ContainsKey(uid))
            {
                Kayit u = Fr.Urun(app, uid);
                maliyet[uid] = u?.Ondalik("birim_maliyet") ?? 0m;
                gram[uid] = u?.Ondalik("gramaj") ?? 0m;
            }
            Ekle(birMus, r.Tam("musteri_id"));
            Ekle(birUrun, uid);

            // This local function captures the current row r and uid. It reads maliyet[uid] and
            // gram[uid], so it must run after the cache is filled above.
            void Ekle(Dictionary<long, IadeToplam> dizi, long anahtar)
            {
                if (!dizi.TryGetValue(anahtar, out IadeToplam? t))
                    dizi[anahtar] = t = new IadeToplam();
                t.Te += r.Tam("te");
                t.Ia += r.Tam("ia");
                t.Du += r.Tam("du");
                // Return cost is returned units × unit cost. Weight converts grams to kg, e.g. 40
                // returns at 250 g each give 40 × 250 / 1000 = 10 kg.
                t.Mal += r.Tam("ia") * maliyet[uid];
                t.Kg += r.Tam("ia") * gram[uid] / 1000m;
            }
        }

        // Oranı en yüksek olan ilk
        ana.Children.Add(Ui.Kart(Tablo(birMus, "musteri"), "Müşteriye göre"));
        // Both tables come from the same local Tablo function. The second argument selects the
        // first column's heading and the link target type.
        ana.Children.Add(Ui.Kart(Tablo(birUrun, "urun"), "Ürüne göre"));
        ana.Children.Add(Ui.Ipucu("Oran = dönemde toplanan bayat iade / dönemde teslim edilen adet. Faturadan düşülen kısım müşterinin " +
            "iade politikasına göre (tam / yüzde limitli / iade yok) hesaplanır; limit üstü iade kayda alınır ama ücretlendirilmez. " +
            "İade maliyeti = iade adedi × reçete birim maliyeti. Hedef oran: %" + Tr.SayiKisa(hedef) + "."));
        return ana;

        // Sorts the aggregates by return ratio, highest first. An entry with zero deliveries gets
        // a ratio of 0 instead of dividing by zero.
        UIElement Tablo(Dictionary<long, IadeToplam> veri, string v)
        {
            // en yüksek oran üstte
            List<KeyValuePair<long, IadeToplam>> siral = veri.OrderByDescending(x => x.Value.Te != 0
                ? (decimal)x.Value.Ia / x.Value.Te : 0m).ToList();
            var satirlar = new List<object[]>();
            var toplam = new IadeToplam();
            foreach ((long anahtar, IadeToplam t) in siral)
            {
                // Percentage rate, e.g. 12 returned out of 150 delivered gives 8.0%. The badge
                // turns red only when the rate is strictly above the target, so exactly 8% with
                // the default target stays green.
                decimal oran = t.Te != 0 ? (decimal)t.Ia / t.Te * 100m : 0m;
                // The totals add raw counts and amounts. The total rate below is then recomputed
                // from these sums rather than averaged over the rows.
                toplam.Te += t.Te; toplam.Ia += t.Ia; toplam.Du += t.Du;
                toplam.Mal += t.Mal; toplam.Kg += t.Kg;
                // "Limit üstü" is shown as returned minus deducted (Ia − Du): returns that were
                // taken back but not taken off the invoice.
                satirlar.Add(new object[]
                {
                    FrArayuz.Bag(app.GorunumAdi(v, anahtar), v, anahtar),
                    Tr.SayiBicim(t.Te, 0), Tr.SayiBicim(t.Ia, 0),
                    FrArayuz.SagRozet("%" + Tr.SayiBicim(oran, 1), oran > hedef ? "kirmizi" : "yesil"),
                    Tr.SayiBicim(t.Du, 0), Tr.SayiBicim(t.Ia - t.Du, 0),
                    Tr.SayiBicim(t.Kg, 1), Tr.ParaBicim(t.Mal)
                });
            }
            decimal toplamOran = toplam.Te != 0 ? (decimal)toplam.Ia / toplam.Te * 100m : 0m;
            return Ui.GenisTablo(Ui.Tablo(new[] { new TabloSutunu(v == "musteri" ? "Müşteri" : "Ürün", false, "2*"),
                "Teslim:sag", "Bayat iade:sag", "Oran:sag",
                "Faturadan düşülen:sag", "Limit üstü (ücretsiz):sag",
                "Bayat kg:sag", "İade maliyeti:sag" },
                satirlar, new object[]
                {
                    Ui.Kalin("Toplam"), Tr.SayiBicim(toplam.Te, 0), Tr.SayiBicim(toplam.Ia, 0),
                    FrArayuz.Sag("%" + Tr.SayiBicim(toplamOran, 1), true), Tr.SayiBicim(toplam.Du, 0),
                    Tr.SayiBicim(toplam.Ia - toplam.Du, 0), Tr.SayiBicim(toplam.Kg, 1), Tr.ParaBicim(toplam.Mal)
                }),
                900);
        }
    }

    /// <summary>
    /// Mutable per-key accumulator. Te, Ia and Du hold the summed te, ia and du columns of the
    /// return query, Mal the return cost, and Kg the returned weight in kilograms.
    /// </summary>
    private sealed class IadeToplam
    {
        public long Te, Ia, Du;
        public decimal Mal, Kg;
    }

    // 2) Yaşlandırma raporu: tahsil takibi — 0-15, 16-30, 31-60, 60+ ve vadesi geçen.
    public static object Yaslandirma(Uygulama app, SayfaBaglami b)
    {
        // Role gate: the report body is never built for other users.
        if (!Fr.Rolde(app, "muhasebe"))
            return Ui.Uyari("Bu rapor yalnızca yönetici ve muhasebe tarafından görüntülenebilir.", "uyari");
        string bugun = Tr.Bugun();
        var dizi = new List<object[]>();
        var ids = new List<long>();
        decimal toplam = 0m, vadesi = 0m;
        // All four bucket keys start at zero so that the += below finds each key. The keys must
        // match those that Fr.Yaslandirma puts in y.Kova.
        var kovaTo = new Dictionary<string, decimal>(StringComparer.Ordinal) { ["0-15"] = 0, ["16-30"] = 0, ["31-60"] = 0, ["60+"] = 0 };
        // An insertion-ordered map, so routes appear in the chart in the order they are first met.
        // Customers are listed by unvan ascending.
        var rotaTo = new OrderedDictionary<string, decimal>(); // rotaya göre açık alacak
        foreach (Kayit m in app.Listele("musteri", new Kosul(), "unvan ASC"))
        {
            decimal bakiye = Fr.MusteriBakiye(app, m.Id);
            // Skips customers whose balance is within a cent of zero. Negative (credit) balances
            // beyond a cent are still listed and reduce the total.
            if (Math.Abs(bakiye) < 0.01m)
                continue;
            Fr.Yaslandirmasi y = Fr.Yaslandirma(app, m, bugun);
            // Latest non-cancelled collection date. COALESCE counts a null iptal as not cancelled.
            // With no collections the result is null and "—" is shown.
            string son = app.Db.DegerMetin("SELECT MAX(`tarih`) FROM `tahsilat` WHERE `musteri_id` = ? AND COALESCE(`iptal`,0) = 0", m.Id);
            decimal limit = m.Ondalik("kredi_limiti");

            // The limit badge appears only when a positive credit limit is set and exceeded. A
            // limit of 0 is never checked.
            UIElement bakiyeNot = limit > 0 && bakiye > limit
                ? Ui.Yatay(6, Ui.Kalin(Tr.ParaBicim(bakiye)), Ui.Rozet("limit aşıldı", "kirmizi"))
                : FrArayuz.Sag(Tr.ParaBicim(bakiye), true);
            // Both balance variants are right-aligned to match the numeric column.
            if (bakiyeNot is FrameworkElement hizali)
                hizali.HorizontalAlignment = HorizontalAlignment.Right;
            string rota = m.Tam("rota_id") != 0 ? app.GorunumAdi("rota", m.Tam("rota_id")) : "";

            dizi.Add(new object[]
            {
                m.Metin("unvan"), rota, bakiyeNot,
                Tr.ParaBicim(y.Kova["0-15"]), Tr.ParaBicim(y.Kova["16-30"]), Tr.ParaBicim(y.Kova["31-60"]), Tr.ParaBicim(y.Kova["60+"]),
                y.VadesiGecen > 0 ? FrArayuz.Renkli(Tr.ParaBicim(y.VadesiGecen), "DangerBrush", true) : (object)"—",
                son != null ? Tr.TarihBicim(son) : "—"
            });
            // ids is kept index-parallel to dizi, so the row click handler can map row i to
            // ids[i].
            ids.Add(m.Id);
            toplam += bakiye;
            foreach (KeyValuePair<string, decimal> k in y.Kova)
                kovaTo[k.Key] += k.Value;
            vadesi += y.VadesiGecen;
            string rotaAdi = rota.Length > 0 ? rota : "Rotasız";
            // GetValueOrDefault gives 0 for a route's first customer. Customers without a route
            // are pooled under "Rotasız".
            rotaTo[rotaAdi] = rotaTo.GetValueOrDefault(rotaAdi) + bakiye;
        }
        // If every customer was skipped as settled, only an empty-state card is returned, with no
        // stats or chart.
        if (dizi.Count == 0)
            return Ui.Kart(Ui.Bos("Açık bakiyeli müşteri yok.", "cuzdan"));
        EsitIzgara istat = Ui.Izgara(new[]
        {
            Ui.Istatistik("Toplam açık alacak", Tr.ParaBicim(toplam), "cuzdan", "mavi"),
            Ui.Istatistik("Vadesi geçen", Tr.ParaBicim(vadesi), "uyari", "kirmizi"),
            Ui.Istatistik("60 günden eski", Tr.ParaBicim(kovaTo["60+"]), "saat", "turuncu")
        }, 3, 16, 190);
        // The footer leaves the route and last-collection cells null because they have no total.
        TabloGorunumu tablo = Ui.Tablo(new[] { new TabloSutunu("Müşteri", false, "2*"), "Rota", "Bakiye:sag", "0-15 gün:sag",
            "16-30:sag", "31-60:sag", "60+:sag", "Vadesi geçen:sag", "Son tahsilat" },
            dizi, new object[] { Ui.Kalin("Toplam"), null!, FrArayuz.Sag(Tr.ParaBicim(toplam), true), Tr.ParaBicim(kovaTo["0-15"]),
            Tr.ParaBicim(kovaTo["16-30"]), Tr.ParaBicim(kovaTo["31-60"]), Tr.ParaBicim(kovaTo["60+"]), Tr.ParaBicim(vadesi), null! },
            i => Gezgin.Ac("musteri", ids[i]));
        // Route totals are rounded to 2 decimals and converted to double, which is the form the
        // bar chart takes.
        FrameworkElement rotaGrafigi = Ui.CubukGrafik(rotaTo.Select(x => (x.Key, (double)Fr.Yuvarla(x.Value, 2))), "para");
        return Ui.Dikey(16, istat, Ui.Kart(Ui.GenisTablo(tablo, 1000), "Müşteri bakiyeleri"),
            Ui.Kart(rotaGrafigi, "Rotaya göre açık alacak"),
            Ui.Ipucu("Tahsilatlar en eski borçtan düşülür (FIFO); kalan borç teslim tarihine göre yaşlandırılır. " +
                "Vadesi geçen = teslim tarihi + müşterinin vade günü aşılmış kalan borç."));
    }

    // 3) Ürün bazlı maliyet & kârlılık: reçeteden canlı birim maliyet, ortalama net fiyat, marj.
    public static object Karlilik(Uygulama app, SayfaBaglami b)
    {
        if (!Fr.Rolde(app, "muhasebe"))
            return Ui.Uyari("Maliyet ve kârlılık raporu yalnızca yönetici ve muhasebe tarafından görüntülenebilir.", "uyari");
        // The default period here is the last 30 days instead of 28.
        var (bas, bit) = Donem(b, -30);
        decimal hedef = app.SektorAyarOndalik("hedef_marj", 25);
        // Sums net quantity and net amount per product. Only deliveries whose status is
        // 'teslim_edildi' or 'kismi' are counted.
        var satDizi = new Dictionary<long, (long na, decimal nt)>();
        foreach (Kayit s in app.Db.Satirlar(
            "SELECT k.`urun_id`, SUM(k.`net_adet`) AS na, SUM(k.`net_tutar`) AS nt FROM `teslimat_kalem` k " +
            "JOIN `teslimat` t ON t.`id` = k.`teslimat_id` WHERE t.`tarih` >= ? AND t.`tarih` <= ? " +
            "AND t.`durum` IN ('teslim_edildi','kismi') GROUP BY k.`urun_id`", bas, bit))
            satDizi[s.Tam("urun_id")] = (s.Tam("na"), s.Ondalik("nt"));

        var dizi = new List<object[]>();
        var ids = new List<long>();
        int hedefAlti = 0;
        decimal ciro = 0m, brut = 0m;
        // Only active products are listed. Sales of inactive products in the period are therefore
        // left out of ciro and brut.
        foreach (Kayit u in app.Listele("urun", new Kosul { ["aktif"] = 1 }, "ad ASC"))
        {
            decimal maliyet = u.Ondalik("birim_maliyet");
            // When the product had no sales, the out variable is default, so both adet and tutar
            // become 0.
            long adet = satDizi.TryGetValue(u.Id, out (long na, decimal nt) a) ? a.na : 0;
            decimal tutar = a.nt;
            // Average net price is amount / quantity. With no sales, the list wholesale price is
            // used instead, so a margin can still be shown.
            decimal satisFiyati = adet > 0 ? tutar / adet : u.Ondalik("toptan_fiyati");
            // Margin on selling price, e.g. price 10 and cost 7 give (10 − 7) / 10 × 100 = 30%. It
            // is null when price or cost is not positive, so products without a recipe cost show
            // "—".
            decimal? marj = satisFiyati > 0 && maliyet > 0 ? (satisFiyati - maliyet) / satisFiyati * 100m : null;
            // Price that would reach the target margin, e.g. cost 7 and target 25 give 7 / 0.75 ≈
            // 9.33. The hedef < 100 guard avoids dividing by zero or a negative number.
            decimal? onerilen = maliyet > 0 && hedef < 100 ? maliyet / (1m - hedef / 100m) : null;
            // Gross profit is revenue minus quantity × unit cost. With zero cost it equals the
            // revenue.
            decimal urunBrut = tutar - adet * maliyet;
            ciro += tutar; brut += urunBrut;
            // Counts only products with a computable margin below the target. Products with a null
            // margin are never counted.
            if (marj is decimal rr && rr < hedef) hedefAlti++;
            dizi.Add(new object[]
            {
                u.Metin("ad"),
                maliyet > 0 ? Tr.ParaBicim(maliyet) : FrArayuz.SagRozet("reçete yok", "gri"),
                Tr.ParaBicim(u["toptan_fiyati"]),
                Tr.ParaBicim(satisFiyati),
                marj != null ? FrArayuz.SagRozet("%" + Tr.SayiBicim(marj.Value, 1), marj.Value < hedef ? "kirmizi" : "yesil") : (object)"—",
                marj != null && marj.Value < hedef && onerilen != null ? FrArayuz.Sag(Tr.ParaBicim(onerilen.Value), true) : (object)"—",
                Tr.SayiBicim(adet, 0), Tr.ParaBicim(tutar), Tr.ParaBicim(urunBrut)
            });
            ids.Add(u.Id);
        }
        EsitIzgara istat = Ui.Izgara(new[]
        {
            Ui.Istatistik("Dönem net ciro (toptan)", Tr.ParaBicim(ciro), "para", "yesil"),
            Ui.Istatistik("Brüt kâr", Tr.ParaBicim(brut), "artis", "mavi"),
            Ui.Istatistik("Hedef marjın altındaki ürün", hedefAlti.ToString(CultureInfo.InvariantCulture), "uyari", hedefAlti > 0 ? "kirmizi" : "gri", "Hedef %" + Tr.SayiKisa(hedef))
        }, 3, 16, 190);
        // No footer row is passed. The row click handler opens the product at the same index in
        // ids.
        TabloGorunumu tablo = Ui.Tablo(new[] { new TabloSutunu("Ürün", false, "2*"), "Birim maliyet:sag", "Toptan liste:sag",
            "Ort. net fiyat:sag", "Marj:sag", "Önerilen fiyat:sag", "Net adet:sag", "Net ciro:sag", "Brüt kâr:sag" }, dizi, null,
            i => Gezgin.Ac("urun", ids[i]));
        return Ui.Dikey(16, DonemFiltresi(b, bas, bit), istat, Ui.Kart(Ui.GenisTablo(tablo, 1000), "Ürün kârlılığı"),
            Ui.Ipucu("Birim maliyet reçeteden canlı hesaplanır (hammadde ortalama maliyeti / verim + ambalaj + işçilik-enerji). " +
                "Hammadde alış fiyatı değişince tüm reçeteler ve ürün maliyetleri kendiliğinden güncellenir. " +
                "Önerilen fiyat = birim maliyet / (1 − hedef marj)."));
    }

    // 4) Lot izlenebilirliği: bir adım geri (hangi lotlar kullanıldı) ve bir adım ileri
    // (kimlere teslim edildi) — gıda güvenliği geri çağırma takibi.
    public static object Izlenebilirlik(Uygulama app, SayfaBaglami b)
    {
        // The report has two modes: a raw-material lot id from "lot", or a production batch number
        // from "parti".
        long lot = Fr.Tamsayi(b.Al("lot"));
        string parti = Fr.Metin(b.Al("parti"));
        // The dropdown offers the 200 most recent lots, newest first. Each key is the lot id as
        // invariant text, matching the "lot" parameter format.
        var lotlar = app.Listele("hammadde_lot", new Kosul(), "tarih DESC", 200)
            .Select(l => new KeyValuePair<string, string>(l.Id.ToString(CultureInfo.InvariantCulture),
                l.Metin("lot_no") + " — " + app.GorunumAdi("hammadde", l.Tam("hammadde_id")) + " (" + Tr.TarihBicim(l["tarih"]) + ")")).ToList();
        SecimAlani lotSecim = FrArayuz.Secim(lotlar, lot != 0 ? lot.ToString(CultureInfo.InvariantCulture) : null, "Hammadde lotu seçin…", 360);
        MetinAlani partiKutu = Ui.Metin(null, parti, "ya da üretim parti no (P-…)", false);
        partiKutu.Width = 220;
        // Pressing Enter in the batch box runs the same search as the button.
        partiKutu.Kutu.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Ara(); };
        // Rebuilds both parameters from the current inputs. The selected lot is used when the text
        // is empty or unchanged from the loaded batch. Typed text is used when no lot is selected
        // or the text was edited. For example, after loading batch "P-1", picking a lot without
        // editing the text switches to the lot. Editing the text switches to that batch even if a
        // lot is still selected.
        void Ara()
        {
            b.Parametreler.Remove("lot");
            b.Parametreler.Remove("parti");
            string yazilan = Fr.Metin(partiKutu.Deger);
            string? secilen = lotSecim.SeciliDeger;
            if (!string.IsNullOrEmpty(secilen) && (yazilan == string.Empty || yazilan == parti))
                b.Parametreler["lot"] = secilen;
            if (yazilan != string.Empty && (string.IsNullOrEmpty(secilen) || yazilan != parti))
                b.Parametreler["parti"] = yazilan;
            b.Yenile();
        }
        var yigin = Ui.Dikey(16, FrArayuz.Filtre(lotSecim, partiKutu, Ui.Buton("İzle", "ikincil", "ara", Ara)));
        // Without a lot or a batch, only the search bar and a hint card are shown.
        if (lot == 0 && parti == string.Empty)
        {
            yigin.Children.Add(Ui.Kart(Ui.Bos("Geri çağırma için bir hammadde lotu ya da üretim parti numarası seçin. " +
                "Bir adım geri (hangi lotlar kullanıldı) ve bir adım ileri (kimlere teslim edildi) birlikte listelenir.", "ara")));
            return yigin;
        }

        // 1) Seçilen hammadde lotu
        var tids = new List<long>();
        // Batch numbers whose deliveries are listed in the final section. It is filled by either
        // branch below.
        var partiler = new List<string>();
        // When both parameters are present, the lot takes precedence and the batch parameter is
        // ignored.
        if (lot != 0)
        {
            // If the lot record is missing, its summary card is skipped, but its consumption rows
            // are still queried.
            Kayit? k = app.Bul("hammadde_lot", lot);
            if (k != null)
                yigin.Children.Add(Ui.Kart(Ui.TanimListesi(("Lot", k.Metin("lot_no")),
                    ("Hammadde", app.GorunumAdi("hammadde", k.Tam("hammadde_id"))),
                    ("Tedarikçi", k.Metin("tedarikci")),
                    ("Giriş / SKT", Tr.TarihBicim(k["tarih"]) + " / " + Tr.TarihBicim(k["skt"])),
                    ("Miktar / kalan", Tr.SayiBicim(k["miktar"], 2) + " / " + Tr.SayiBicim(k["kalan_miktar"], 2))), "Hammadde lotu"));

            // Bir adım ileri: lotu tüketen üretim partileri
            List<Kayit> tuketim = app.Db.Satirlar(
                "SELECT * FROM `lot_tuketim` WHERE `hammadde_lot_id` = ? ORDER BY `tarih`", lot);
            var tukTablo = new List<object[]>();
            foreach (Kayit tt in tuketim)
            {
                // Collects distinct batch numbers in order of first use, so each batch's
                // deliveries are queried once.
                if (!partiler.Contains(tt.Metin("parti_no"))) partiler.Add(tt.Metin("parti_no"));
                tukTablo.Add(new object[] { Tr.TarihBicim(tt["tarih"]),
                    FrArayuz.Bag(app.GorunumAdi("uretim_plani", tt.Tam("uretim_plani_id")), "uretim_plani", tt.Tam("uretim_plani_id")),
                    app.GorunumAdi("urun", tt.Tam("urun_id")), tt.Metin("parti_no"), Tr.SayiBicim(tt["miktar"], 3) });
            }
            yigin.Children.Add(Ui.Kart(tukTablo.Count > 0
                ? Ui.Tablo(new TabloSutunu[] { "Üretim günü", "Plan", "Ürün",
                    "Parti no", "Kullanılan miktar:sag" }, tukTablo)
                : Ui.Bos("Bu lot henüz üretimde kullanılmamış.", "gelen"), "Bir adım ileri: üretim partileri"));
        }
        else
        {
            // In batch mode, deliveries are traced for the single batch that was entered.
            partiler.Add(parti);
            // 3) Bir adım geri: parti(ler)de kullanılan hammadde lotları
            var geri = new List<object[]>();
            foreach (Kayit t in app.Db.Satirlar("SELECT * FROM `lot_tuketim` WHERE `parti_no` = ? ORDER BY `id`", parti))
            {
                Kayit? l = app.Bul("hammadde_lot", t.Tam("hammadde_lot_id"));
                // The lot id is copied to a local before the closure so each link keeps its own
                // row's lot. Clicking switches the page to lot mode for that lot.
                long lid = t.Tam("hammadde_lot_id");
                geri.Add(new object[] { app.GorunumAdi("hammadde", t.Tam("hammadde_id")),
                    Ui.Baglanti(l?.Metin("lot_no") ?? "", () =>
                    {
                        b.Parametreler.Remove("parti");
                        b.Parametreler["lot"] = lid.ToString(CultureInfo.InvariantCulture);
                        b.Yenile();
                    }), l?.Metin("tedarikci") ?? "", Tr.TarihBicim(l?["skt"]), Tr.SayiBicim(t["miktar"], 3) });
            }
            yigin.Children.Add(Ui.Kart(geri.Count > 0
                ? Ui.Tablo(new TabloSutunu[] { "Hammadde", "Lot", "Tedarikçi",
                    "SKT", "Miktar:sag" }, geri)
                : Ui.Bos("Bu parti için lot tüketim kaydı yok.", "gelen"), "Bir adım geri: kullanılan hammadde lotları"));
        }

        // 2) Bir adım ileri: parti(ler)i teslim alan müşteriler
        var teslimatlar = new List<object[]>();
        // A lot that was never consumed leaves partiler empty, so no query is run and the
        // empty-state card is shown.
        if (partiler.Count > 0)
        {
            // One placeholder per batch, with values passed as parameters, e.g. three batches give
            // "?,?,?".
            string filtre = string.Join(",", partiler.Select(_ => "?"));
            foreach (Kayit k in app.Db.Satirlar(
                "SELECT t.`musteri_id`, t.`tarih`, t.`no`, t.`id`, k.`urun_id`, k.`parti_no`, k.`teslim_adet` FROM `teslimat_kalem` k " +
                "JOIN `teslimat` t ON t.`id` = k.`teslimat_id` WHERE k.`parti_no` IN (" + filtre + ") AND k.`teslim_adet` > 0 " +
                "ORDER BY t.`tarih`, t.`id`", partiler.Cast<object>().ToArray()))
            {
                Kayit? m = app.Bul("musteri", k.Tam("musteri_id"));
                teslimatlar.Add(new object[] { Tr.TarihBicim(k["tarih"]), k.Metin("no"), m?.Metin("unvan") ?? "", Tr.TelefonBicim(m?.Metin("telefon")),
                    app.GorunumAdi("urun", k.Tam("urun_id")), k.Metin("parti_no"), Tr.SayiBicim(k["teslim_adet"], 0) });
                // Row ids are kept parallel to teslimatlar, so clicking row i opens tids[i] on the
                // delivery page.
                tids.Add(k.Id);
            }
        }
        yigin.Children.Add(Ui.Kart(teslimatlar.Count > 0
            ? Ui.GenisTablo(Ui.Tablo(new[] { "Teslim", "Teslim fişi", new TabloSutunu("Müşteri", false, "2*"),
                "Telefon", "Ürün", "Parti", "Adet:sag" }, teslimatlar,
                null, i => Gezgin.Ac("teslimat", tids[i])), 860)
            : Ui.Bos("Bu partilerden teslimat bulunamadı.", "gelen"), "Bir adım ileri: teslim alan müşteriler (geri çağırma listesi)"));
        return yigin;
    }
}
}
