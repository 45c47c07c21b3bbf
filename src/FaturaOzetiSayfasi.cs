/*
 * Builds a WPF page that lists deliveries not yet invoiced in a date range, grouped by customer,
 * with per-product totals and a VAT breakdown. Ciz reads its filters from the page context and
 * calls Grupla once. The summary cards, the customer cards, the CSV export in Aktar and the
 * mark-as-invoiced action all use that one grouping taken at draw time. The filter button writes
 * new parameters back and calls Yenile to redraw. Marking sets fatura_durumu and fatura_ref on
 * every delivery of the ticked customers, then redraws, so those deliveries drop out of the next
 * grouping.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static FirinRota.FrArayuz;

namespace FirinRota;

/// <summary>
/// Faturalanacak teslimatlar: toplu teslimat faturası için müşterilere gruplanmış özet +
/// KDV dökümü; e-Fatura/e-Arşiv CSV aktarımı; toplu <c>faturalandı</c> işaretleme.
/// <para>
/// Gerçek e-Fatura XML'i üretilmez; bu ekran UBL-TR fatura alanlarına karşılık gelen sütunlarla CSV üretir;
/// asıl kesme muhasebe programında/entegratörde.
/// </para>
/// </summary>
public static class FaturaOzetiSayfasi
{
    /// <summary>
    /// Customer ids and the yyyyMMdd stamp in default invoice numbers are formatted with the
    /// invariant culture, so they do not change with the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Keys are compared with each customer's fatura_donemi. Insertion order fixes the order in the
    /// dropdown, and the same map supplies the badge label on each card.
    /// </summary>
    private static readonly OrderedDictionary<string, string> Donemler = new()
    {
        ["gunluk"] = "Günlük", ["haftalik"] = "Haftalık", ["15_gunluk"] = "15 günlük", ["aylik"] = "Aylık",
    };

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // With no parameters, the range runs from the start of the month to today.
        var bas = Fr.Tarih(b.Al("bas", null), Tr.AyBasi());
        var bit = Fr.Tarih(b.Al("bit", null), Tr.Bugun());
        // When the end date string sorts before the start date string in an ordinal comparison,
        // the two are swapped, so a reversed range still returns deliveries.
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        var donem = Fr.Metin(b.Al("donem", null));
        // An unknown period value becomes empty, and Grupla treats empty as no period filter.
        if (!Donemler.ContainsKey(donem)) donem = "";
        // Zero means no customer filter, both here and in Grupla.
        var musteriFiltre = Fr.Tamsayi(b.Al("musteri", null));

        var gruplar = Grupla(app, bas, bit, donem, musteriFiltre);

        var basK = TarihKutusu(bas);
        var bitK = TarihKutusu(bit);
        // A null selection leaves the "all periods" placeholder showing.
        var donemS = Secim(Donemler, donem.Length > 0 ? donem : null, "Tüm fatura dönemleri", 180);
        var musteriS = Secim(app.Listele("musteri", new Kosul(), "unvan ASC")
            .Select(m => new KeyValuePair<string, string>(m.Id.ToString(Inv), m.Metin("unvan"))),
            musteriFiltre != 0 ? musteriFiltre.ToString(Inv) : null, "Tüm müşteriler", 260);

        var govde = Ui.Dikey(16, Filtre(Etiket("Dönem"), basK, bitK, donemS, musteriS,
            Ui.Buton("Getir", "ikincil", "filtre", () =>
            {
                // The parameters are cleared first so a filter removed in the UI does not carry
                // over; only non-empty selections are written back.
                b.Parametreler.Clear();
                b.Parametreler["bas"] = TarihMetni(basK, bas);
                b.Parametreler["bit"] = TarihMetni(bitK, bit);
                if (!string.IsNullOrEmpty(donemS.SeciliDeger)) b.Parametreler["donem"] = donemS.SeciliDeger;
                if (!string.IsNullOrEmpty(musteriS.SeciliDeger)) b.Parametreler["musteri"] = musteriS.SeciliDeger;
                b.Yenile();
            })));

        var icerik = new SayfaIcerigi(govde);
        // The export closure captures this draw's groups, so the CSV matches what is on screen,
        // not any later database changes.
        icerik.Aksiyonlar.Add(Ui.Buton("Entegratör aktarım dosyası (CSV)", "hayalet", "indir",
            () => Aktar(app, gruplar, bas, bit)));

        // This count ignores the date and customer filters and covers every delivery whose
        // e-İrsaliye is ready but not sent.
        var hazirSayisi = app.Say("teslimat", new Kosul { ["e_irsaliye_durumu"] = "hazir" });
        if (hazirSayisi > 0)
            govde.Children.Add(Ui.Yatay(10, Ui.Uyari($"e-İrsaliyesi hazırlanıp henüz gönderilmemiş {hazirSayisi} teslimat var.",
                "uyari"), Ui.Buton("Takip listesini aç", "hayalet", "liste",
                () => Gezgin.Liste("teslimat", new { e_irsaliye_durumu = "hazir" }))));

        // The export action has already been added, so it stays available here; Aktar then reports
        // that there is nothing to export.
        if (gruplar.Count == 0)
        {
            govde.Children.Add(Ui.Kart(Ui.Bos("Bu dönemde faturalanmamış teslimat yok.", "fis")));
            return icerik;
        }

        // Özet şeridi.
        var genelMatrah = gruplar.Values.Sum(g => g.Matrah);
        // The "KDV dahil" card is the sum of all group bases plus all group VAT totals.
        var genelKdv = gruplar.Values.Sum(g => g.KdvToplam);
        govde.Children.Add(Ui.DengeliIzgara([
            Ui.Istatistik("Müşteri", gruplar.Count.ToString(Inv), "kullanicilar", "mor"),
            Ui.Istatistik("Teslim fişi", gruplar.Values.Sum(g => g.Teslimatlar.Count).ToString(Inv), "gonder", "mavi"),
            Ui.Istatistik("Matrah", Tr.ParaBicim(genelMatrah), "hesap", "turuncu"),
            Ui.Istatistik("KDV dahil", Tr.ParaBicim(genelMatrah + genelKdv), "para", "yesil"),
        ]));

        // Both maps are keyed by customer id, which lets the mark action find each card's checkbox
        // and invoice-number field for its group.
        var secimler = new Dictionary<long, CheckBox>();
        var refler = new Dictionary<long, MetinAlani>();
        var liste = Ui.Dikey(18);
        foreach (var (musteriId, g) in gruplar)
        {
            var musteri = g.Musteri;
            // Ürün özeti.
            var satirlar = g.Urun.Select(x => new object?[]
            {
                app.GorunumAdi("urun", x.Key),
                Tr.SayiBicim(x.Value.Teslim, 0),
                Tr.SayiBicim(x.Value.Iade, 0),
                Tr.SayiBicim(x.Value.Dusulen, 0),
                Sag(Tr.SayiBicim(x.Value.Net, 0)),
                Tr.ParaBicim(x.Value.Fiyat),
                "%" + Tr.SayiKisa(x.Value.Iskonto, 4),
                "%" + Tr.SayiKisa(x.Value.KdvOrani, 4),
                Tr.ParaBicim(x.Value.Tutar),
            }).ToList();

            // Every customer starts ticked, so all of them are marked unless the user unticks
            // some.
            var secim = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Content = Ui.Yazi(musteri.Metin("unvan"), kalin: true, boyut: 14) };
            secimler[musteriId] = secim;
            var eFatura = musteri.Bool("e_fatura_mukellefi");
            var baslik = new WrapPanel();
            foreach (UIElement oge in new UIElement[] { secim, Ui.Rozet(eFatura ? "e-Fatura" : "e-Arşiv", eFatura ? "mavi" : "gri", yumusak: true),
                         Ui.Rozet(Donemler.GetValueOrDefault(musteri.Metin("fatura_donemi")) ?? "—", "gri", yumusak: true),
                         Ui.Yazi($"{g.Teslimatlar.Count} teslim fişi · {app.Goster("musteri", "iade_politikasi", musteri["iade_politikasi"])}",
                             ikincil: true, boyut: 12) })
            {
                if (oge is FrameworkElement fe) { fe.Margin = new Thickness(0, 2, 10, 2); fe.VerticalAlignment = VerticalAlignment.Center; }
                baslik.Children.Add(oge);
            }

            // In the footer row, the VAT column shows the group's VAT total and the base column
            // shows the group's net total.
            var tablo = Ui.Tablo([
                new TabloSutunu("Ürün", oran: "2*"),
                "Teslim:sag", "Bayat iade:sag", "Faturadan düşülen:sag", "Net adet:sag",
                "Birim fiyat:sag", "İsk.:sag", "KDV:sag", "Matrah:sag",
            ], satirlar, [Ui.Kalin("Toplam"), null, null, null, null, null, null,
                Tr.ParaBicim(g.KdvToplam), Sag(Tr.ParaBicim(g.Matrah))]);
            // Gives one entry per distinct VAT-rate key, in the order each rate was first met.
            var kdvDokumu = string.Join(" · ", g.Kdv.Select(x =>
                $"KDV %{x.Key}: matrah {Tr.ParaBicim(x.Value.Matrah)}, KDV {Tr.ParaBicim(x.Value.Kdv)}"));

            // The placeholder shows the same default number that the mark action builds when the
            // field is left empty: FT-, today's yyyyMMdd, a dash, then the customer's kod.
            var fatRef = Ui.Metin(yer: $"Fatura no (boşsa FT-{Saat.Bugun.ToString("yyyyMMdd", Inv)}-{musteri.Metin("kod")})");
            fatRef.Width = 300;
            refler[musteriId] = fatRef;
            var alt = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(fatRef, Dock.Right);
            alt.Children.Add(fatRef);
            var toplamYazi = Ui.ZenginYazi($"{kdvDokumu} · Genel toplam ",
                (Tr.ParaBicim(g.Matrah + g.KdvToplam), true));
            toplamYazi.VerticalAlignment = VerticalAlignment.Center;
            alt.Children.Add(toplamYazi);

            var kart = new Border
            {
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
                Child = Ui.Dikey(10, baslik, Ui.GenisTablo(tablo), alt),
            };
            // The border colour is a resource reference, so it follows the LineBrush resource if
            // that changes.
            kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            liste.Children.Add(kart);
        }

        // Faturalandı işaretleme yalnız yaz yetkisi olanlara.
        UIElement? eylemKutusu = null;
        // The button is only created when the user has write permission; otherwise eylemKutusu
        // stays null and the card has no action.
        if (app.Kimlik.Izin("teslimat", "yaz"))
            eylemKutusu = Ui.Buton("Seçilenleri faturalandı işaretle", "ana", "onay", () =>
            {
                // Permission is checked again when the button is clicked, so the action refuses if
                // it is no longer held.
                if (!app.Kimlik.Izin("teslimat", "yaz"))
                {
                    app.Bildir("hata", "Teslimatları faturalandı işaretleme yetkiniz yok.");
                    return;
                }
                var n = 0;
                // All saves run inside app.Db.Islem through KayitIslemleri.Dene. When Dene returns
                // false, the handler stops before notifying or refreshing.
                if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
                {
                    foreach (var (musteriId, g) in gruplar)
                    {
                        // Unticked customers are skipped. n counts customers, not deliveries.
                        if (secimler[musteriId].IsChecked != true) continue;
                        var refNo = Fr.Metin(refler[musteriId].Deger);
                        if (refNo.Length == 0) refNo = "FT-" + Saat.Bugun.ToString("yyyyMMdd", Inv) + "-" + g.Musteri.Metin("kod");
                        // Each delivery is saved with only the two invoice fields, using the
                        // silent save option.
                        foreach (var t in g.Teslimatlar)
                            app.Kaydet("teslimat", new Kayit
                            {
                                ["fatura_durumu"] = "faturalandi", ["fatura_ref"] = refNo,
                            }, t.Id, null, KaydetSecenek.SessizSecenek);
                        n++;
                    }
                })))
                    return;
                app.Bildir(n > 0 ? "basari" : "uyari", n > 0
                    ? $"{n} müşterinin teslimatları faturalandı olarak işaretlendi."
                    : "Müşteri seçilmedi.");
                // After the change is announced, Yenile redraws the page. Grupla only picks up
                // faturalanmadi deliveries, so the marked ones disappear.
                KayitIslemleri.Duyur("teslimat");
                b.Yenile();
            });

        govde.Children.Add(Ui.Kart(liste, $"Faturalanacak müşteriler — {Tr.TarihBicim(bas)} – {Tr.TarihBicim(bit)}", eylemKutusu));
        govde.Children.Add(Ui.Ipucu("Faturayı muhasebe programınızda ya da e-Fatura / e-Arşiv entegratörünüzde kesin; bu ekran veriyi hazırlar (aktarım dosyası UBL-TR alanlarına karşılık gelen sütunlarla). Faturalandı işaretlenen teslimat yalnızca yönetici tarafından değiştirilebilir."));
        return icerik;
    }

    /// <summary>
    /// Totals for one product within one customer group. Counts and Tutar are summed; KdvOrani,
    /// Fiyat and Iskonto are taken from the first item line seen for that product.
    /// </summary>
    private sealed class UrunToplam
    {
        public long Teslim, Iade, Dusulen, Net;
        public decimal Tutar, KdvOrani, Fiyat, Iskonto;
    }

    /// <summary>
    /// One per customer. Delivery, product and VAT-rate entries keep the order they were first
    /// added.
    /// </summary>
    private sealed class Grup
    {
        public Kayit Musteri { get; init; } = new();
        public List<Kayit> Teslimatlar { get; } = [];
        public OrderedDictionary<long, UrunToplam> Urun { get; } = [];
        /// <summary>
        /// Keyed by the rate formatted with SayiKisa to four places, so lines whose rates format
        /// the same share one entry.
        /// </summary>
        public OrderedDictionary<string, (decimal Matrah, decimal Kdv)> Kdv { get; } = [];
        public decimal Matrah { get; set; }
        public decimal KdvToplam { get; set; }
    }

    /// <summary>Tarih aralığındaki faturalanmamış teslimatları müşteri ve ürün bazında gruplar.</summary>
    private static OrderedDictionary<long, Grup> Grupla(Uygulama app, string bas, string bit, string donem, long musteriFiltre)
    {
        // Only deliveries whose status is in Fr.TeslimSayilan and that are still faturalanmadi are
        // included. Sorting by date means customers, deliveries and products follow delivery date
        // order.
        var teslimatFiltre = new Kosul { ["tarih >="] = bas, ["tarih <="] = bit, ["durum"] = Fr.TeslimSayilan, ["fatura_durumu"] = "faturalanmadi" };
        if (musteriFiltre != 0) teslimatFiltre["musteri_id"] = musteriFiltre;
        var sonuc = new OrderedDictionary<long, Grup>();
        foreach (var t in app.Listele("teslimat", teslimatFiltre, "tarih ASC"))
        {
            // A delivery whose customer record cannot be found is skipped. The period filter is
            // applied here in memory, not in the query.
            var musteri = app.Bul("musteri", t.Tam("musteri_id"));
            if (musteri is null) continue;
            if (donem.Length > 0 && musteri.Metin("fatura_donemi") != donem) continue;
            if (!sonuc.TryGetValue(musteri.Id, out var g)) sonuc[musteri.Id] = g = new Grup { Musteri = musteri };
            g.Teslimatlar.Add(t);
            foreach (var k in app.Kalemler("teslimat", t.Id))
            {
                var urunId = k.Tam("urun_id");
                // The first item line for a product fixes its rate, price and discount; later
                // lines for that product only add to the counts and Tutar.
                if (!g.Urun.TryGetValue(urunId, out var u)) g.Urun[urunId] = u = new UrunToplam
                {
                    KdvOrani = k.Ondalik("kdv_orani"), Fiyat = k.Ondalik("birim_fiyat"),
                    Iskonto = k.Ondalik("iskonto_yuzde"),
                };
                u.Teslim += k.Tam("teslim_adet"); u.Iade += k.Tam("iade_adet"); u.Dusulen += k.Tam("dusulen_iade");
                u.Net += k.Tam("net_adet"); u.Tutar += k.Ondalik("net_tutar");
                var oran = Tr.SayiKisa(k["kdv_orani"], 4);
                // A rate not yet seen returns the default (0, 0) tuple, so the first line starts
                // that rate's sums.
                var (om, ok) = g.Kdv.GetValueOrDefault(oran);
                g.Kdv[oran] = (om + k.Ondalik("net_tutar"), ok + k.Ondalik("kdv_tutari"));
                // Group totals add up the stored net_tutar and kdv_tutari of each line rather than
                // recalculating them.
                g.Matrah += k.Ondalik("net_tutar"); g.KdvToplam += k.Ondalik("kdv_tutari");
            }
        }
        return sonuc;
    }

    /// <summary>Dönem faturasını muhasebe/entegratör sistemine taşımak için: UBL-TR fatura alanlarının
    /// karşılığı olan sütunlarla CSV.</summary>
    private static void Aktar(Uygulama app, OrderedDictionary<long, Grup> gruplar, string bas, string bit)
    {
        // Rounds to two places and formats with the Turkish culture and no grouping, so 1234.5
        // becomes "1234,50".
        string N(decimal x) => Fr.Yuvarla(x, 2).ToString("0.00", CultureInfo.GetCultureInfo("tr-TR"));
        var sutunlar = new[]
        {
            "Belge tipi", "Müşteri no", "Ünvan", "VKN/TCKN", "Vergi dairesi", "Adres", "İlçe", "E-posta",
            "Dönem", "Ürün kodu", "Ürün", "Miktar (net)", "Birim", "Birim fiyat", "İskonto %", "Matrah",
            "KDV %", "KDV", "Toplam", "Bayat iade (faturadan düşülen)", "Teslim fişleri",
        };
        var satirlar = new List<IReadOnlyList<object?>>();
        foreach (var g in gruplar.Values)
        {
            var m = g.Musteri;
            // All delivery numbers for the customer are joined with spaces and repeated on every
            // product row of that customer.
            var fisler = string.Join(" ", g.Teslimatlar.Select(t => t.Metin("no")));
            foreach (var (urunId, u) in g.Urun)
            {
                // If the product is missing, an empty record is used: code and name are blank and
                // the unit falls back to "adet".
                var urun = app.Bul("urun", urunId) ?? new Kayit();
                // VAT is worked out from the product's summed Tutar and its first-seen rate. For
                // example, Tutar 250 at rate 10 gives 25.00, and the Toplam column gives 275,00.
                var kdv = Fr.Yuvarla(u.Tutar * u.KdvOrani / 100m, 2);  // KDV ürün satırı başına
                satirlar.Add(new object?[]
                {
                    m.Bool("e_fatura_mukellefi") ? "e-Fatura" : "e-Arşiv", m.Metin("kod"), m.Metin("unvan"),
                    m.Metin("vkn_tckn"), m.Metin("vergi_dairesi"), m.Metin("adres"), m.Metin("ilce"), m.Metin("eposta"),
                    $"{Tr.TarihBicim(bas)} – {Tr.TarihBicim(bit)}",
                    urun.Metin("kod"), urun.Metin("ad"), u.Net, urun.MetinVeyaNull("birim") ?? "adet",
                    N(u.Fiyat), Tr.SayiKisa(u.Iskonto, 4), N(u.Tutar), Tr.SayiKisa(u.KdvOrani, 4),
                    N(kdv), N(u.Tutar + kdv), u.Dusulen, fisler,
                });
            }
        }
        // This check is the only guard for an empty export, including when Ciz found no groups.
        if (satirlar.Count == 0) { app.Bildir("bilgi", "Bu dönemde aktarılacak faturalanmamış teslimat yok."); return; }
        // The file name includes the start and end date strings exactly as Ciz passed them.
        DisaAktar.Tablo(app, $"fatura-aktarim-{bas}-{bit}", "Fatura aktarım", sutunlar, satirlar);
    }
}
