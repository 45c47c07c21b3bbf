/*
 * Renders three printed documents into a BelgeYazici from Kayit records: a delivery slip, an oven
 * board for a production plan, and a product label with a shelf price card. Each method reads its
 * main record and line items through Uygulama and looks up related customer, product, recipe and
 * raw-material records. When a lookup returns null, it uses an empty Kayit in its place. It then
 * writes boxes, tables, totals, notes and signature blocks in a fixed top-to-bottom order. Record
 * text passes through K for escaping, while money, numbers and dates go through formatting
 * extensions.
 */
using CY.Belge;
using CY.Veri;

namespace FirinRota;

/// <summary>Basılı belgeler: teslim fişi, fırın panosu ve ürün etiketi.</summary>
public static class FrBelgeler
{
    /// <summary>Teslimat için basılan teslim fişi. Bayat iadeler müşterinin iade politikasına göre
    /// faturadan düşülür.</summary>
    public static void TeslimFisi(BelgeYazici b, Kayit t, Uygulama app)
    {
        // A missing customer becomes an empty Kayit, so the field reads below work on blanks
        // instead of null.
        var m = app.Bul("musteri", t.Tam("musteri_id")) ?? new Kayit();
        // Each delivery line becomes ten cells that match the ten headers of the table below. The
        // batch number is added on a second line of the product cell only when it is set, and the
        // net count is bolded.
        var kalemler = app.Kalemler("teslimat", t.Id).Select(k => (IReadOnlyList<string>)[
            K(app.GorunumAdi("urun", k.Tam("urun_id"))) + (k["parti_no"].Bos() ? "" : "\n" + K(k.Metin("parti_no"))),
            k.Metin("siparis_adet"), k.Metin("teslim_adet"),
            k.Metin("iade_adet"), k.Metin("dusulen_iade"),
            "**" + k.Metin("net_adet") + "**",
            k["birim_fiyat"].ParaBicim(), "%" + k["iskonto_yuzde"].SayiKisa(), "%" + k["kdv_orani"].SayiKisa(),
            k["net_tutar"].ParaBicim()
        ]).ToList();
        // With no policy on the customer, the "iade_yok" code is displayed. Only "yuzde_limitli"
        // appends the limit, so a limit of 10 adds "(önceki teslimin en çok %10 kadarı)".
        var politika = app.Goster("musteri", "iade_politikasi", m.MetinVeyaNull("iade_politikasi") ?? "iade_yok")
            + (m.Metin("iade_politikasi") == "yuzde_limitli" ? $" (önceki teslimin en çok %{m["iade_limit_yuzde"].SayiKisa()} kadarı)" : "");

        // Address and tax-id parts are joined with a space and trimmed, so a missing half leaves
        // no stray space.
        b.IkiSutun(sol => sol.Kutu("Teslim edilen", k => k.TanimTablosu([
            ("Müşteri", $"**{K(m.Metin("unvan"))}** ({K(m.Metin("kod"))})"),
            ("Adres", K((m.Metin("adres") + " " + m.Metin("ilce")).Trim())),
            ("VKN / TCKN", K((m.Metin("vkn_tckn") + " " + m.Metin("vergi_dairesi")).Trim()))
        ])), sag => sag.Kutu("Teslim fişi", k => k.TanimTablosu([
            ("Fiş no", $"**{K(t.Metin("no"))}**"),
            ("Tarih", $"{t["tarih"].TarihBicim()} {t.Metin("teslim_zamani").AltMetin(11, 5)}"),
            ("Sefer / şoför", K((t.Tam("sefer_id") != 0 ? app.GorunumAdi("sefer", t.Tam("sefer_id")) : "—")
                + " · " + app.KullaniciAdi(t.Tam("sofor")))),
            ("Durum", app.Goster("teslimat", "durum", t["durum"]))
        ])));

        // The index list names every column except column 0, the product/batch text.
        b.Tablo(["Ürün / parti", "Sipariş", "Teslim", "Bayat iade", "Faturadan düşülen",
                 "Net", "Birim fiyat", "İsk.", "KDV", "Tutar"], kalemler, [1, 2, 3, 4, 5, 6, 7, 8, 9]);

        // The current balance is fetched at print time through Fr.MusteriBakiye, not read from the
        // slip. A later reprint can therefore show a different figure.
        b.Toplamlar([
            ("Matrah", t["ara_toplam"].ParaBicim()), ("KDV", t["kdv_toplam"].ParaBicim()),
            ("Güncel cari bakiye", Fr.MusteriBakiye(app, t.Tam("musteri_id")).ParaBicim()),
            ("Genel toplam", t["genel_toplam"].ParaBicim())
        ]);
        // The grand total is also spelled out in words through Yaziyla, ahead of the policy text.
        b.Not($"Yalnız {t.Ondalik("genel_toplam").Yaziyla()}. İade politikası: {politika}. " +
              "Bayat iade bir önceki teslimden toplanır; limit üstü iade kayda alınır ancak faturadan düşülmez. " +
              "Bu belge fatura yerine geçmez.");
        // The receiver name may be null when teslim_alan is empty.
        b.Imzalar([
            new Imza("Teslim eden", app.KullaniciAdi(t.Tam("sofor"))),
            new Imza("Teslim alan", t.MetinVeyaNull("teslim_alan"))
        ]);
    }

    /// <summary>Fırın panosu: plan satırları, hamur çizelgesi ve elle doldurulacak üretilen/fire sütunları.</summary>
    public static void FirinPanosu(BelgeYazici b, Kayit p, Uygulama app)
    {
        // kalemler collects (product id, planned count) pairs for the ingredient calculation,
        // while satirlar holds the printed rows.
        var kalemler = new List<KeyValuePair<long, long>>();
        var satirlar = new List<IReadOnlyList<string>>();
        foreach (var k in app.Kalemler("uretim_plani", p.Id))
        {
            var urun = app.Bul("urun", k.Tam("urun_id")) ?? new Kayit();
            // The active recipe may be null, which makes the oven cell show a dash.
            var recete = Fr.AktifRecete(app, k.Tam("urun_id"));
            kalemler.Add(new KeyValuePair<long, long>(k.Tam("urun_id"), k.Tam("planlanan_adet")));
            // The oven cell needs a recipe with a baking temperature, e.g. 220 and 25 give "220 °C
            // / 25 dk".
            var firin = recete != null && !recete["pisirme_sicakligi"].Bos()
                ? $"{recete.Metin("pisirme_sicakligi")} °C / {recete.Metin("pisirme_dk")} dk" : "—";
            // The last two cells are single spaces, left blank for hand entry of produced and
            // waste counts.
            satirlar.Add(["**" + K(urun.Metin("ad")) + "** " + urun["gramaj"].SayiKisa(4) + " g",
                         "**" + k.Metin("planlanan_adet") + "**", k.Metin("tepsi_sayisi"),
                         k["hamur_kg"].SayiBicim(1), firin, K(k.Metin("parti_no")), " ", " "]);
        }
        // Ingredient needs are computed once for the whole plan, after all product ids are
        // collected.
        var ihtiyac = Fr.HammaddeIhtiyaci(app, kalemler);

        // An unknown shift code yields an empty string before "vardiyası".
        b.Kutu($"Fırın panosu — {p["uretim_tarihi"].TarihUzun(false)} · {Fr.Vardiya.GetValueOrDefault(p.Metin("vardiya")) ?? ""} vardiyası",
        [
            $"Plan: **{K(p.Metin("plan_no"))}** · Ustabaşı: {K(app.KullaniciAdi(p.Tam("sorumlu")))} · "
            + $"Toplam {p["toplam_planlanan"].SayiBicim(0)} adet, {p["toplam_tepsi"].SayiBicim(0)} tepsi, "
            + $"{p["toplam_hamur_kg"].SayiBicim(1)} kg hamur, {p["toplam_un_kg"].SayiBicim(1)} kg un ({p["un_cuval"].SayiBicim(1)} çuval)"
        ]);

        b.Tablo(["Ürün", "Adet", "Tepsi", "Hamur kg", "Fırın", "Parti no", "Üretilen", "Fire"],
                satirlar, [1, 2, 3, 6, 7], null, null, 26);

        b.Bolum("Hamur çizelgesi");
        // An empty recipe map prints only this note, and the loop below prints nothing.
        if (ihtiyac.Recete.Count == 0) b.Not("Reçeteli ürün yok.");
        foreach (var r in ihtiyac.Recete.Values)
        {
            // A batch count below 1 is treated as 1 so the per-batch divisions are defined, e.g.
            // 18 kg of flour over 3 batches gives 6.0 kg per batch.
            var parti = Math.Max(1, r.Parti);
            // Each raw-material row shows the total and the per-batch amount in that material's
            // unit.
            var kal = r.Kalemler.Select(x =>
            {
                var h = app.Bul("hammadde", x.Key) ?? new Kayit();
                return (IReadOnlyList<string>)[K(h.Metin("ad")), x.Value.SayiBicim(2) + " " + h.Metin("birim"),
                                               "**" + (x.Value / parti).SayiBicim(2) + " " + h.Metin("birim") + "**"];
            }).ToList();
            b.Kutu($"{r.Ad} — {parti} karıcı partisi (parti başı {(r.UnKg / parti).SayiBicim(1)} kg un)", k =>
            {
                k.Paragraf(K(string.Join(", ", r.Urunler)));
                k.Tablo(["Hammadde", "Toplam", "Parti başına"], kal, [1, 2]);
            });
        }
        b.Not("Gramaj kontrolü: ekmeklerde her partiden numune tartıp ortalamayı plan satırına girin; " +
              "beyan gramajının %2 altına düşen parti \"uygunsuz\" işaretlenir (TGK Ekmek Tebliği).");
        b.Imzalar(["Ustabaşı", "Kontrol"]);
    }

    /// <summary>Ürün etiketi ve raf fiyat kartı. Ambalajlı üründe içindekiler boşsa etiket basılmaz.</summary>
    public static void UrunEtiketi(BelgeYazici b, Kayit u, Uygulama app)
    {
        // The production date is today, and the expiry date is today plus the shelf life. A
        // negative shelf life is clamped to 0, making expiry today.
        var bugun = Tr.Bugun();
        var skt = Tr.TarihEkle(bugun, (int)Math.Max(0, u.Tam("raf_omru_gun")));
        // Main and trace allergens are turned into name strings, and empty means none.
        var alerjen = Fr.AlerjenAdlari(u["alerjenler"]);
        var eser = Fr.AlerjenAdlari(u["ek_alerjenler"]);
        var firma = app.Ayar("firma_adi") ?? "";
        var kayitNo = app.SektorAyarMetin("gida_kayit_no");
        var icindekiler = Fr.Metin(u["icindekiler"]);

        b.IkiSutun(sol =>
        {
            // This return ends only the left column, so the price card and the allergen box below
            // still print.
            if (u.Bool("ambalajli") && icindekiler.Length == 0)
            {
                sol.Not("**Etiket basılamaz:** ambalajlı üründe içindekiler listesi boş. Ürün kartına içindekileri girin.");
                return;
            }
            sol.Kutu(u.Metin("ad"), k =>
            {
                k.Paragraf("**İçindekiler:** " + (icindekiler.Length > 0 ? Fr.IcindekilerBelge(icindekiler, u["alerjenler"]) : "—"));
                // Three cases are covered: contained allergens with optional traces, traces only,
                // or a "none" statement.
                k.Paragraf(alerjen.Length > 0
                    ? "**Alerjen uyarısı: " + K(alerjen) + " içerir.**" + (eser.Length == 0 ? "" : " Eser miktarda " + K(eser) + " bulunabilir.")
                    : eser.Length > 0 ? "Eser miktarda " + K(eser) + " bulunabilir." : "Alerjen içermez.");
                List<(string, string)> tanim =
                [
                    ("Net miktar", u["gramaj"].SayiKisa(4) + " g"),
                    ("Üretim tarihi", bugun.TarihBicim()), ("Son tüketim tarihi", "**" + skt.TarihBicim() + "**"),
                    ("Parti no", Fr.PartiNo(bugun, u.Metin("kod"))),
                    ("Saklama", K(u.MetinVeyaNull("saklama_kosulu") ?? "Serin ve kuru yerde saklayınız."))
                ];
                // A barcode row is added only when the product has one.
                if (!u["barkod"].Bos()) tanim.Add(("Barkod", K(u.Metin("barkod"))));
                k.TanimTablosu(tanim);
                // With no registration number set, the label shows a prompt to enter it in
                // settings.
                k.Not($"{K(firma)}" + (kayitNo.Length > 0 ? $" · Gıda işletme kayıt no: {K(kayitNo)}" : " · Gıda işletme kayıt no ayarlardan girilmeli"));
            });
        }, sag => sag.Kutu(u.Metin("ad"), k =>
        {
            // The counter price is centered and enlarged for the shelf card.
            k.Paragraf("**" + u["tezgah_fiyati"].ParaBicim() + "**", Hiza.Orta, boyut: 24);
            k.Paragraf(u["gramaj"].SayiKisa(4) + " g · Birim fiyat: **" + u["kg_fiyati"].ParaBicim() + " / kg**", Hiza.Orta);
            k.Not("KDV dahildir. " + bugun.TarihBicim());
        }));
        // This box prints whatever the label state is, with a fallback text when no allergens are
        // known.
        b.Kutu("Alerjen bilgisi (ambalajsız satış)",
        [
            $"**{K(u.Metin("ad"))}:** " + K(alerjen.Length > 0 ? alerjen : eser.Length > 0 ? "Eser miktarda " + eser : "Bilinen alerjen yok")
        ]);
    }

    /// <summary>
    /// Null becomes an empty string before escaping, so callers may pass unset fields.
    /// </summary>
    private static string K(string s) => BelgeBicim.Kacis(s ?? "");
}
