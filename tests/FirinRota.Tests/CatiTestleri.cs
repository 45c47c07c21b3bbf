/*
 * Exercises the framework layer under the bakery rules, with a fresh Ortam in each test that is
 * disposed through using, so no data carries over between tests. The tests cover the save pipeline
 * with its validation, generated fields and line updates. They also cover Kosul filter operators,
 * arrays, null and day tokens, and nested transactions with savepoints. The rest check role-based
 * write permission and the Turkish number, money, phone and date formats.
 */
using CY.Veri;
using static FirinRota.Tests.Ortam;

namespace FirinRota.Tests;

/// <summary>Çatının işlerin dayandığı kuralları: kaydetme hattı, süzgeç, işlem, yetki, biçim.</summary>
public class CatiTestleri
{
    [Fact]
    public void Kaydet_zorunlu_alan_otomatik_numara_formul_ve_kalem_guncellemesi()
    {
        using var o = new Ortam();
        // A missing required field throws DogrulamaHatasi, and its messages are keyed by field
        // name, so the test looks up unvan.
        var h = Assert.Throws<DogrulamaHatasi>(() => o.App.Kaydet("musteri", new Kayit { ["durum"] = "aktif" }));
        Assert.True(h.Hatalar.ContainsKey("unvan"));

        long m = o.Musteri();
        var musteri = o.App.Bul("musteri", m)!;
        Assert.Equal("aktif", musteri.Metin("durum"));
        // Neither kod nor olusturma was passed in, so the save must have filled both.
        Assert.False(string.IsNullOrEmpty(musteri.Metin("kod")));
        Assert.False(string.IsNullOrEmpty(musteri.Metin("olusturma")));

        long u = o.App.Kaydet("urun", new Kayit { ["ad"] = "Poğaça", ["kategori"] = "simit_pogaca", ["gramaj"] = 80, ["pisme_kaybi_yuzde"] = 20, ["tezgah_fiyati"] = 12, ["aktif"] = 1 });
        var urun = o.App.Bul("urun", u)!;
        // Both values are derived on save. 80 g baked with a 20% loss needs 80 / 0.8 = 100 g of
        // dough, and a price of 12 for 80 g comes to 150 per kilogram.
        Assert.Equal(100m, urun.Ondalik("hamur_gramaj"));
        Assert.Equal(150m, urun.Ondalik("kg_fiyati"));

        long t = o.Teslimat(m, Tr.Bugun(), u, 10);
        var kalem = o.App.Kalemler("teslimat", t).Single();
        // A line that carries its id is updated in place, and a line without an id is added. The
        // assertions below show the lines kept in the order given.
        o.App.Kaydet("teslimat", new Kayit(), t, [new Kayit { ["id"] = kalem.Id, ["teslim_adet"] = 4 }, new Kayit { ["urun_id"] = u, ["teslim_adet"] = 1 }]);
        var kalemler = o.App.Kalemler("teslimat", t);
        Assert.Equal([4L, 1L], kalemler.Select(k => k.Tam("teslim_adet")));
        Assert.Equal(u, kalemler[0].Tam("urun_id"));
    }

    [Fact]
    public void Zorunlu_baglanti_0_ise_eksik_sayilir()
    {
        using var o = new Ortam();
        // A link id of 0 counts as empty, so the required-field message appears and nothing is
        // written.
        var h = Assert.Throws<DogrulamaHatasi>(() => o.App.Kaydet("tahsilat", new Kayit { ["musteri_id"] = 0L, ["tutar"] = 0m, ["tarih"] = Tr.Bugun() }));
        Assert.Equal("Müşteri zorunludur.", h.Hatalar["musteri_id"]);
        Assert.Equal(0, o.App.Say("tahsilat", new Kosul()));
    }

    [Fact]
    public void Kosul_islecleri_dizileri_bos_degeri_ve_gun_belirteclerini_cozer()
    {
        using var o = new Ortam();
        // Customer a has a 5-day term and a contract ending today. Customer b has 15 days, a
        // contract ending in 3 days and pasif status. Customer c has 30 days and no contract end.
        long a = o.Musteri(new Kayit { ["vade_gun"] = 5, ["sozlesme_bitis"] = Tr.Bugun() });
        long b = o.Musteri(new Kayit { ["vade_gun"] = 15, ["sozlesme_bitis"] = Gun(3), ["durum"] = "pasif" });
        long c = o.Musteri(new Kayit { ["vade_gun"] = 30 });
        List<long> Ids(Kosul k) => o.App.Listele("musteri", k, "id ASC").Select(x => x.Id).ToList();
        Assert.Equal([b, c], Ids(new Kosul { ["vade_gun >"] = 5 }));
        Assert.Equal([a, b], Ids(new Kosul { ["vade_gun <="] = 15 }));
        Assert.Equal([a, c], Ids(new Kosul { ["durum !="] = "pasif" }));
        // An array value matches any of its members, and an empty array matches no row at all.
        Assert.Equal([a, c], Ids(new Kosul { ["id"] = new[] { a, c } }));
        Assert.Empty(Ids(new Kosul { ["id"] = Array.Empty<long>() }));
        // A null value matches only c, whose contract end is empty. :bugun resolves to today, and
        // :+2gun resolves to two days ahead, which only b's day 3 passes.
        Assert.Equal([c], Ids(new Kosul { ["sozlesme_bitis"] = null }));
        Assert.Equal([a], Ids(new Kosul { ["sozlesme_bitis"] = ":bugun" }));
        Assert.Equal([b], Ids(new Kosul { ["sozlesme_bitis >"] = ":+2gun" }));
        Assert.Equal(3, o.App.Say("musteri", new Kosul()));
        // Sorting by vade_gun descending and cutting to 2 rows gives c at 30, then b at 15.
        Assert.Equal([c, b], o.App.Listele("musteri", new Kosul(), "vade_gun DESC", 2).Select(x => x.Id));
    }

    [Fact]
    public void Islem_hatada_hepsini_kayit_noktasi_yalniz_kendini_geri_alir()
    {
        using var o = new Ortam();
        // A throw inside Islem undoes the customer saved earlier in the same callback.
        Assert.Throws<Hata>(() => o.App.Db.Islem(() => { o.Musteri(); throw new Hata("dur"); }));
        Assert.Equal(0, o.App.Say("musteri", new Kosul()));
        o.App.Db.Islem(() =>
        {
            o.Musteri();
            // The savepoint undoes only its own customer, and the outer transaction keeps the
            // first one, which gives a count of 1.
            Assert.Throws<Hata>(() => o.App.Db.KayitNoktasi(() => { o.Musteri(); throw new Hata("dur"); }));
        });
        Assert.Equal(1, o.App.Say("musteri", new Kosul()));
        // A ? inside quotes or backticks is text, not a parameter.
        Assert.Equal("?-x", o.App.Db.DegerMetin("SELECT '?' || '-' || ? AS `a?`", "x"));
    }

    [Fact]
    public void Yetki_rolun_yazdigi_tablolarla_sinirli_yonetici_ve_girissiz_hepsini_yazar()
    {
        using var o = new Ortam();
        // With nobody logged in, every table can be written.
        Assert.True(o.App.Kimlik.Izin("musteri", "yaz"));
        o.Giris("sofor");
        Assert.Equal("sofor", Fr.Rol(o.App));
        // The sofor role may write deliveries but not orders and is not Yetkili, while yonetici
        // gets both.
        Assert.True(o.App.Kimlik.Izin("teslimat", "yaz"));
        Assert.False(o.App.Kimlik.Izin("siparis", "yaz"));
        Assert.False(Fr.Yetkili(o.App));
        o.Giris("yonetici");
        Assert.True(o.App.Kimlik.Izin("siparis", "yaz"));
        Assert.True(Fr.Yetkili(o.App));
        // An unknown e-mail logs nobody in.
        Assert.False(o.App.GirisYap("yok@test.local", "Parola1"));
    }

    [Fact]
    public void Turkce_bicimler()
    {
        // A dot groups thousands and a comma marks decimals. SayiCoz also reads a lone dot as the
        // decimal mark, and empty input gives null.
        Assert.Equal("1.234,50 ₺", Tr.ParaBicim(1234.5m, "₺"));
        Assert.Equal(1234.5m, Tr.SayiCoz("1.234,5"));
        Assert.Equal(1234.5m, Tr.SayiCoz("1234.5"));
        Assert.Null(Tr.SayiCoz(""));
        // The leading 0 of the local number is replaced by the 90 country code, and the spaces are
        // dropped.
        Assert.Equal("905321234567", Tr.TelefonUluslararasi("0532 123 45 67"));
        Assert.Equal("bin iki yüz otuz dört Türk lirası elli kuruş", 1234.50m.Yaziyla());
        Assert.Equal("27.05.2026", Tr.TarihBicim("2026-05-27 08:30:00"));
        // IsoGun numbers Monday as 1, so the Wednesday given here comes out as 3.
        Assert.Equal(3, Tr.IsoGun(new DateTime(2026, 5, 27)));
        // Adding one year to the 28th of February lands on the same day of the next year.
        Assert.Equal("2027-02-28", Tr.TarihEkle("2026-02-28", 1, "year"));
    }
}
