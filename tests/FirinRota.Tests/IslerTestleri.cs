/*
 * Runs checks against one firm loaded with the demo data set. They cover the built-in self-test
 * run from the command line, the counts and derived fields the demo load leaves behind, and HTML
 * printouts of a delivery slip, an oven board and a product label. DemoFirma builds one Ortam,
 * loads the demo into it and disposes it at the end. xUnit creates it once for IslerTestleri and
 * passes it to the constructor, so every test in the class reads the same data. The printing tests
 * find their records in that data by query, not by fixed id.
 */
using CY.Arayuz;
using CY.Veri;

namespace FirinRota.Tests;

/// <summary>Demo veri setinin yüklendiği tek firma dosyası (testler arasında paylaşılır).</summary>
public sealed class DemoFirma : IDisposable
{
    /// <summary>
    /// This owns the database for the whole class run, and Dispose hands its disposal on to the
    /// Ortam.
    /// </summary>
    private readonly Ortam _ortam = new();
    public Uygulama App => _ortam.App;
    /// <summary>
    /// The demo is loaded once, when xUnit creates the fixture.
    /// </summary>
    public DemoFirma() => App.DemoYukle();
    public void Dispose() => _ortam.Dispose();
}

/// <summary>İşler: yerleşik testler, demo veri seti ve basılı belgeler.</summary>
public class IslerTestleri(DemoFirma demo) : IClassFixture<DemoFirma>
{
    private Uygulama App => demo.App;

    [Fact]
    public void Yerlesik_testler_arayuzsuz_calisir_ve_hepsi_gecer()
    {
        // Console output is captured so the run's report can be checked. It is restored in
        // finally, so a failing run still leaves the console working for later tests.
        var eski = Console.Out;
        var cikti = new StringWriter();
        Console.SetOut(cikti);
        int sonuc;
        try { sonuc = Giris.Main(["--test"]); }
        finally { Console.SetOut(eski); }
        // The captured report serves as the failure message, so a failing built-in test shows its
        // own output.
        Assert.True(sonuc == 0, cikti.ToString());
        Assert.Contains("5 passed, 0 failed", cikti.ToString());
    }

    [Fact]
    public void Demo_rotalar_musteriler_dort_haftalik_sefer_teslimat_tahsilat_ve_uretimle_yuklenir()
    {
        long Say(string tablo, Kosul? k = null) => App.Say(tablo, k ?? new Kosul());
        Assert.True(Say("rota") >= 2);
        Assert.True(Say("musteri") >= 10);
        Assert.True(Say("urun") >= 10);
        Assert.True(Say("recete") >= 5);
        Assert.True(Say("hammadde_lot") > 0);
        Assert.True(Say("sabit_siparis") > 0);
        Assert.True(Say("ozel_siparis") > 0);
        // A trip dated 27 or more days back shows that the demo reaches back about four weeks.
        Assert.True(Say("sefer", new Kosul { ["tarih <="] = ":-27gun" }) > 0);
        Assert.True(Say("sefer", new Kosul { ["durum"] = "onaylandi" }) > 0);
        Assert.True(Say("teslimat") > 100);
        Assert.True(Say("tahsilat") > 0);
        Assert.True(Say("uretim_plani", new Kosul { ["durum"] = "tamamlandi" }) > 0);
        // Completed plans consumed stock from the lots.
        Assert.True(Say("lot_tuketim") > 0);
        // Compares each lot's remaining amount with the amount it received.
        Assert.True(App.Db.DegerTam("SELECT COUNT(*) FROM `hammadde_lot` WHERE `kalan_miktar` < `miktar`") > 0);
        // Every delivery line was priced and every delivery totalled by the save hooks.
        Assert.Equal(0L, App.Db.DegerTam("SELECT COUNT(*) FROM `teslimat_kalem` WHERE `net_adet` IS NULL"));
        Assert.Equal(0L, App.Db.DegerTam("SELECT COUNT(*) FROM `teslimat` WHERE `no` IS NULL OR `genel_toplam` IS NULL"));
        Assert.NotEmpty(App.Ayar("firma_adi") ?? "");
    }

    [Fact]
    public void Teslim_fisi_teslimatin_kalemleri_ve_toplamlariyla_basilir()
    {
        // Picks the first delivered delivery with a positive total, ordered by id so the same
        // record is chosen on every run.
        var t = App.Listele("teslimat", new Kosul { ["durum"] = "teslim_edildi", ["genel_toplam >"] = 0 }, "id ASC", 1).Single();
        var kalem = App.Kalemler("teslimat", t.Id).First();
        var html = Yazdirma.Html(App, "teslimat", t.Id, "teslim-fisi");
        Assert.Contains(t.Metin("no"), html);
        // The totals are looked for in ParaBicim form, so the printout has to show them in exactly
        // that format.
        Assert.Contains(Tr.ParaBicim(t["genel_toplam"]), html);
        Assert.Contains(Tr.ParaBicim(kalem["net_tutar"]), html);
        Assert.Contains(App.GorunumAdi("musteri", t.Tam("musteri_id")), html);
    }

    [Fact]
    public void Firin_panosu_planin_adetleri_ve_hamur_cizelgesiyle_basilir()
    {
        var p = App.Listele("uretim_plani", new Kosul { ["durum"] = "tamamlandi" }, "id DESC", 1).Single();
        // A line with more than 0 planned pieces has a batch number to look for.
        var kalem = App.Kalemler("uretim_plani", p.Id).First(k => k.Tam("planlanan_adet") > 0);
        var html = Yazdirma.Html(App, "uretim_plani", p.Id, "firin-panosu");
        Assert.Contains(p.Metin("plan_no"), html);
        Assert.Contains(Tr.SayiBicim(p["toplam_planlanan"], 0) + " adet", html);
        Assert.Contains(kalem.Metin("parti_no"), html);
        // This fixed phrase shows that the dough batch section of the board was rendered.
        Assert.Contains("karıcı partisi", html);
    }

    [Fact]
    public void Urun_etiketi_fiyat_kilo_fiyati_ve_alerjenlerle_basilir()
    {
        // The product must be active, priced and weighted, with both allergens and ingredients, so
        // that every part of the label gets printed.
        var u = App.Listele("urun", new Kosul { ["aktif"] = 1, ["tezgah_fiyati >"] = 0, ["gramaj >"] = 0 }, "id ASC")
            .First(x => !Cevir.Bos(x["alerjenler"]) && x.Metin("icindekiler") != "");
        var html = Yazdirma.Html(App, "urun", u.Id, "urun-etiketi");
        Assert.Contains(Tr.ParaBicim(u["tezgah_fiyati"]), html);
        Assert.Contains(Tr.ParaBicim(u["kg_fiyati"]) + " / kg", html);
        // Only the first allergen name is checked, taken from the comma-separated text that
        // AlerjenAdlari returns.
        Assert.Contains(Fr.AlerjenAdlari(u["alerjenler"]).Split(", ")[0], html);
        Assert.Contains("<strong>", html);

        // ek_alerjenler holds trace allergens, which print as a separate sentence saying they may
        // be present in trace amounts.
        var eser = App.Listele("urun", new Kosul { ["aktif"] = 1 }, "id ASC").First(x => !Cevir.Bos(x["ek_alerjenler"]));
        Assert.Contains("Eser miktarda " + Fr.AlerjenAdlari(eser["ek_alerjenler"]) + " bulunabilir.", Yazdirma.Html(App, "urun", eser.Id, "urun-etiketi"));
    }
}
