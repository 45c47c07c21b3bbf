using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Açık firma dosyası: şema, davranışlar, veritabanı, kimlik, kaydetme hattı ve ayarlar.</summary>
public class Uygulama : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Sektör uzantısı.</summary>
    public Sektor Sektor { get; }
    /// <summary>Şema.</summary>
    public Sema Sema { get; }
    /// <summary>Sektörün kaydettiği davranışlar.</summary>
    public Davranis Davranis { get; } = new();
    /// <summary>Veritabanı.</summary>
    public Db Db { get; }
    /// <summary>Giriş yapan kullanıcı.</summary>
    public Kimlik Kimlik { get; }
    /// <summary>Veritabanı dosyası.</summary>
    public string Dosya { get; }
    /// <summary>Bildirimleri gösteren hedef (tür, ileti); yoksa konsola yazılır.</summary>
    public Action<string, string>? BildirimHedefi { get; set; }

    /// <summary>Firma dosyasını açar: şema yüklenir, tablolar oluşturulur, sektör davranışları kaydedilir.</summary>
    public Uygulama(Sektor sektor, string dosya)
    {
        Sektor = sektor;
        Dosya = dosya;
        Sema = Sema.Yukle(sektor.Marka.AsciiAd);
        Kimlik = new Kimlik(this);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dosya))!);
        Db = new Db(dosya);
        TablolariOlustur();
        sektor.Davranislar(Davranis);
    }

    /// <summary>Bağlantıyı kapatır.</summary>
    public void Dispose() => Db.Dispose();

    /// <summary>Varsayılan veri klasörü: LocalApplicationData/&lt;AsciiAd&gt;.</summary>
    public static string VeriKlasoru(Sektor sektor) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);

    private void TablolariOlustur()
    {
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `_kullanici` (`id` INTEGER PRIMARY KEY, `olusturma` TEXT, `ad_soyad` TEXT, `eposta` TEXT UNIQUE COLLATE NOCASE, `sifre_ozet` TEXT, `tuz` TEXT, `rol` TEXT, `aktif` INTEGER DEFAULT 1)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `_ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `_islem_kaydi` (`id` INTEGER PRIMARY KEY, `zaman` TEXT, `kullanici_id` INTEGER, `tablo` TEXT, `kayit_id` INTEGER, `islem` TEXT, `degisiklik` TEXT)");
        foreach (var (ad, t) in Sema.Tablolar)
        {
            var sutunlar = t.Alanlar.Where(a => !a.Value.Sanal).Select(a => Db.Ad(a.Key) + " " + a.Value.Tur switch
            {
                "tam" or "bayrak" or "baglanti" or "kullanici" => "INTEGER",
                "ondalik" or "para" => "NUMERIC",
                _ => "TEXT",
            });
            Db.Sorgu("CREATE TABLE IF NOT EXISTS " + Db.Ad(ad) + " (`id` INTEGER PRIMARY KEY, `olusturma` TEXT" +
                string.Concat(sutunlar.Select(s => ", " + s)) + ")");
        }
        foreach (var t in Sema.Tablolar.Values)
            if (t.Kalem != null && t.Bag != null)
                Db.Sorgu("CREATE INDEX IF NOT EXISTS " + Db.Ad("ix_" + t.Kalem + "_" + t.Bag) + " ON " + Db.Ad(t.Kalem) + " (" + Db.Ad(t.Bag) + ")");
    }

    // ------------------------------------------------------------------ okuma

    /// <summary>Saklanan sütunlarla kayıt (+ sanal alanlar); yoksa null.</summary>
    public Kayit? Bul(string tablo, long id)
    {
        var k = Db.Satir("SELECT * FROM " + Db.Ad(tablo) + " WHERE `id` = ?", id);
        return k is null ? null : Sanallar(tablo, k);
    }

    /// <summary>Süzgece uyan kayıtlar (+ sanal alanlar).</summary>
    public List<Kayit> Listele(string tablo, Kosul kosul, string? sirala = null, int? limit = null, int? atla = null)
    {
        var (where, p) = KosulSql(kosul);
        var sql = "SELECT * FROM " + Db.Ad(tablo) + where + " ORDER BY " + Sira(sirala ?? Sema.Tablolar.GetValueOrDefault(tablo)?.Sira ?? "id ASC");
        if (limit is int l) sql += " LIMIT " + l.ToString(Inv) + (atla is int a ? " OFFSET " + a.ToString(Inv) : "");
        return Db.Satirlar(sql, p).Select(k => Sanallar(tablo, k)).ToList();
    }

    /// <summary>Süzgece uyan kayıt sayısı.</summary>
    public long Say(string tablo, Kosul kosul)
    {
        var (where, p) = KosulSql(kosul);
        return Db.DegerTam("SELECT COUNT(*) FROM " + Db.Ad(tablo) + where, p);
    }

    /// <summary>Üst kaydın kalemleri (id sırasıyla).</summary>
    public List<Kayit> Kalemler(string tablo, long id)
    {
        var t = Sema.Tablo(tablo);
        if (t.Kalem is null || t.Bag is null) throw new Hata(tablo + " tablosunun kalemi yok.");
        return Db.Satirlar("SELECT * FROM " + Db.Ad(t.Kalem) + " WHERE " + Db.Ad(t.Bag) + " = ? ORDER BY `id`", id)
            .Select(k => Sanallar(t.Kalem, k)).ToList();
    }

    private Kayit Sanallar(string tablo, Kayit k)
    {
        if (Davranis.Sanallar.TryGetValue(tablo, out var s))
            foreach (var (alan, hesap) in s) k[alan] = hesap(k, this);
        return k;
    }

    private static string Sira(string sira)
    {
        var parcalar = sira.Split(',').Select(x => x.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
        return string.Join(", ", parcalar.Select(p => Db.Ad(p[0]) + (p.Length > 1 && p[1].ToUpperInvariant() is "ASC" or "DESC" ? " " + p[1].ToUpperInvariant() : "")));
    }

    /// <summary>Süzgeci WHERE cümlesine çevirir; değerler parametre olur.</summary>
    private (string Where, object?[] P) KosulSql(Kosul kosul)
    {
        var parca = new List<string>();
        var p = new List<object?>();
        foreach (var (anahtar, ham) in kosul)
        {
            var b = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var alan = Db.Ad(b[0]);
            var op = b.Length > 1 ? b[1].Trim() : "=";
            if (op is not ("=" or "!=" or ">" or "<" or ">=" or "<=")) throw new Hata("Geçersiz süzgeç işleci: " + op);
            var deger = Belirtec(ham);
            if (deger is System.Collections.IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().Select(Belirtec).ToList();
                if (ogeler.Count == 0) { parca.Add(op == "!=" ? "1 = 1" : "1 = 0"); continue; }
                parca.Add(alan + (op == "!=" ? " NOT IN (" : " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + ")");
                p.AddRange(ogeler);
            }
            else if (deger is null) parca.Add(alan + (op == "!=" ? " IS NOT NULL" : " IS NULL"));
            else { parca.Add(alan + " " + (op == "!=" ? "<>" : op) + " ?"); p.Add(deger); }
        }
        return (parca.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parca), p.ToArray());
    }

    /// <summary>":kullanici", ":bugun", ":±Ngun" belirteçlerini çözer.</summary>
    private object? Belirtec(object? d)
    {
        if (d is not string s || !s.StartsWith(':')) return d;
        if (s == ":kullanici") return Kimlik.Kullanici?.Id;
        if (s == ":bugun") return Tr.Bugun();
        var m = Regex.Match(s, @"^:([+-]\d+)gun$");
        return m.Success ? Tr.TarihEkle(Tr.Bugun(), int.Parse(m.Groups[1].Value, Inv), "day") : d;
    }

    /// <summary>Kaydın görünen adı (şemanın görünüm alanları); kayıt yoksa "#id".</summary>
    public string GorunumAdi(string tablo, long id)
    {
        var k = id == 0 ? null : Db.Satir("SELECT * FROM " + Db.Ad(tablo) + " WHERE `id` = ?", id);
        if (k is null) return id == 0 ? "" : "#" + id.ToString(Inv);
        var t = Sema.Tablo(tablo);
        var ad = string.Join(" · ", t.Gorunum.Select(a =>
            t.Alanlar.GetValueOrDefault(a) switch
            {
                { Tur: "baglanti", Tablo: { } bt } => GorunumAdi(bt, k.Tam(a)),
                { Tur: "tarih" } => Tr.TarihBicim(k[a]),
                _ => k.Metin(a),
            }).Where(x => x != ""));
        return ad != "" ? ad : "#" + id.ToString(Inv);
    }

    /// <summary>Seçim alanının değer etiketi (çoklu seçimde virgülle); seçenek değilse değerin kendisi.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        var a = Sema.Tablolar.GetValueOrDefault(tablo)?.Alanlar.GetValueOrDefault(alan);
        var m = Cevir.Metin(deger);
        if (a is null || a.Secenekler.Count == 0) return m;
        if (a.Tur == "coklu")
            return string.Join(", ", m.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(x => a.Secenekler.GetValueOrDefault(x)?.Etiket ?? x));
        return a.Secenekler.GetValueOrDefault(m)?.Etiket ?? m;
    }

    // ------------------------------------------------------------------ yazma

    /// <summary>Yeni kayıt taslağı: şema varsayılanları ve Davranis.Varsayilan değerleri.</summary>
    public Kayit Yeni(string tablo)
    {
        var k = new Kayit();
        foreach (var (alan, a) in Sema.Tablo(tablo).Alanlar)
            if (a.VarsayilanDeger is { } v) k[alan] = v;
        if (Davranis.Varsayilanlar.TryGetValue(tablo, out var vs))
            foreach (var (alan, f) in vs) k[alan] = f(this);
        return k;
    }

    /// <summary>Kaydetme hattı: birleştirme, varsayılanlar, formüller, zorunlu alanlar, kancalar, satır, kalemler,
    /// otomatik numaralar ve işlem kaydı; hepsi tek işlemde. Kaydın id'si döner.</summary>
    public long Kaydet(string tablo, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        secenek ??= new KaydetSecenek();
        var t = Sema.Tablo(tablo);
        long sonuc = 0;
        bool yeni = false;
        Db.Islem(() =>
        {
            Kayit? eski = null;
            if (id is long i && i != 0)
                eski = Db.Satir("SELECT * FROM " + Db.Ad(tablo) + " WHERE `id` = ?", i) ?? throw new Hata(t.Tekil + " bulunamadı (#" + i.ToString(Inv) + ").");
            var k = eski?.Kopya() ?? new Kayit();
            if (eski is null)
                foreach (var (alan, v) in Yeni(tablo)) if (!kayit.ContainsKey(alan)) k[alan] = v;
            foreach (var (alan, v) in kayit) if (alan != "id") k[alan] = v;
            var kl = kalemler is null ? null : kalemler as List<Kayit> ?? kalemler.ToList();

            Formuller(t, k);
            var hatalar = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (alan, a) in t.Alanlar)
                if (a.Zorunlu && !a.SaltOkunur && (Cevir.NullVeyaBos(k[alan]) || a.Tur == "baglanti" && Cevir.Tam(k[alan]) == 0)) hatalar[alan] = (a.Etiket != "" ? a.Etiket : alan) + " zorunludur.";
            if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
            if (Davranis.KaydetOnceler.TryGetValue(tablo, out var onceler))
                foreach (var once in onceler) k = once(k, eski, this, kl);
            Formuller(t, k);

            var satir = Sutunlar(t, k);
            if (eski is null)
            {
                yeni = true;
                satir["olusturma"] = Tr.Simdi();
                k["olusturma"] = satir["olusturma"];
                sonuc = Db.Ekle(tablo, satir);
                var no = new Kayit();
                foreach (var (alan, a) in t.Alanlar)
                    if (a.Onek != null && Cevir.NullVeyaBos(k[alan])) no[alan] = a.Onek + sonuc.ToString("D5", Inv);
                Db.Guncelle(tablo, no, sonuc);
                foreach (var (alan, v) in no) k[alan] = v;
            }
            else
            {
                sonuc = eski.Id;
                Db.Guncelle(tablo, satir, sonuc);
            }
            k["id"] = sonuc;

            if (kl != null && t.Kalem != null && t.Bag != null)
            {
                var kTanim = Sema.Tablo(t.Kalem);
                foreach (var kalem in kl)
                {
                    var ks = Sutunlar(kTanim, kalem);
                    ks[t.Bag] = sonuc;
                    if (kalem.Tam("id") is var kid && kid != 0) Db.Guncelle(t.Kalem, ks, kid);
                    else { ks["olusturma"] = Tr.Simdi(); Db.Ekle(t.Kalem, ks); }
                }
            }

            if (Davranis.KaydetSonralar.TryGetValue(tablo, out var sonralar))
                foreach (var sonra in sonralar) sonra(k, eski, this, kl);
            if (secenek.Denetim) IslemKaydi(tablo, sonuc, eski is null ? "ekle" : "guncelle", Degisiklik(eski, k));
        });
        if (!secenek.Sessiz) Bildir("basari", t.Tekil + (yeni ? " eklendi." : " kaydedildi."));
        return sonuc;
    }

    /// <summary>Kaydı ve kalemlerini siler (SilOnce / SilSonra kancalarıyla, tek işlemde).</summary>
    public void Sil(string tablo, long id)
    {
        var t = Sema.Tablo(tablo);
        Db.Islem(() =>
        {
            var k = Bul(tablo, id) ?? throw new Hata(t.Tekil + " bulunamadı (#" + id.ToString(Inv) + ").");
            if (Davranis.SilOnceler.TryGetValue(tablo, out var onceler)) foreach (var once in onceler) once(k, this);
            if (t.Kalem != null && t.Bag != null) Db.Sorgu("DELETE FROM " + Db.Ad(t.Kalem) + " WHERE " + Db.Ad(t.Bag) + " = ?", id);
            Db.Sorgu("DELETE FROM " + Db.Ad(tablo) + " WHERE `id` = ?", id);
            if (Davranis.SilSonralar.TryGetValue(tablo, out var sonralar)) foreach (var sonra in sonralar) sonra(k, this);
            IslemKaydi(tablo, id, "sil", JsonSerializer.Serialize(k));
        });
        Bildir("basari", t.Tekil + " silindi.");
    }

    /// <summary>Formül alanlarını hesaplar: SQLite <c>SELECT ifade</c>, alanlar @ad parametreleriyle.</summary>
    private void Formuller(TabloTanimi t, Kayit k)
    {
        foreach (var (alan, a) in t.Alanlar)
        {
            if (a.Formul is null) continue;
            var p = new List<object?>();
            var sql = Regex.Replace(a.Formul, @"@([A-Za-z_][A-Za-z0-9_]*)", m => { p.Add(k[m.Groups[1].Value]); return "?"; });
            k[alan] = Db.Deger("SELECT " + sql, p.ToArray());
        }
    }

    /// <summary>Kayıttan yalnız şemanın saklanan sütunları.</summary>
    private static Kayit Sutunlar(TabloTanimi t, Kayit k)
    {
        var s = new Kayit();
        foreach (var (alan, a) in t.Alanlar)
            if (!a.Sanal && k.ContainsKey(alan)) s[alan] = k[alan];
        return s;
    }

    private static string Degisiklik(Kayit? eski, Kayit yeni)
    {
        var d = new Dictionary<string, object?[]>(StringComparer.Ordinal);
        foreach (var (alan, v) in yeni)
            if (eski is null || Cevir.Metin(eski[alan]) != Cevir.Metin(v)) d[alan] = [eski?[alan], v];
        return JsonSerializer.Serialize(d);
    }

    private void IslemKaydi(string tablo, long id, string islem, string degisiklik) =>
        Db.Sorgu("INSERT INTO `_islem_kaydi` (`zaman`, `kullanici_id`, `tablo`, `kayit_id`, `islem`, `degisiklik`) VALUES (?, ?, ?, ?, ?, ?)",
            Tr.Simdi(), Kimlik.Kullanici?.Id, tablo, id, islem, degisiklik);

    // ------------------------------------------------------------------ bildirim, test

    /// <summary>Kullanıcıya bildirim ("hata", "uyari", "basari", "bilgi").</summary>
    public void Bildir(string tur, string mesaj)
    {
        if (BildirimHedefi is { } h) h(tur, mesaj);
        else Console.WriteLine("[" + tur + "] " + mesaj);
    }

    /// <summary>Test doğrulaması: koşul sağlanmazsa iletiyle hata.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new Hata("Doğrulama başarısız: " + mesaj);
    }

    /// <summary>Demo veri setini tek işlemde yükler.</summary>
    public void DemoYukle() => Db.Islem(() => { foreach (var d in Davranis.Demolar) d(this); });

    // ------------------------------------------------------------------ ayarlar

    /// <summary>Ayar değeri; yoksa varsayılan.</summary>
    public string? Ayar(string anahtar, string? varsayilan = null) =>
        Db.Satir("SELECT `deger` FROM `_ayar` WHERE `anahtar` = ?", anahtar) is { } s ? s.MetinVeyaNull("deger") ?? varsayilan : varsayilan;

    /// <summary>Ayarı yazar.</summary>
    public void AyarYaz(string anahtar, string deger) =>
        Db.Sorgu("INSERT INTO `_ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);

    /// <summary>Sayısal sektör ayarı ("sektor_" + anahtar); yoksa ya da sayı değilse varsayılan.</summary>
    public object? SektorAyar(string anahtar, object varsayilan) =>
        Tr.SayiCoz(Ayar("sektor_" + anahtar) ?? "") is decimal d ? d : varsayilan;

    /// <summary>Sektör ayarı metin olarak.</summary>
    public string SektorAyarMetin(string anahtar, string varsayilan = "") => Ayar("sektor_" + anahtar) ?? varsayilan;

    /// <summary>Sektör ayarı ondalık olarak.</summary>
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => Tr.SayiCoz(Ayar("sektor_" + anahtar) ?? "") ?? varsayilan;

    /// <summary>Sektör ayarı tam sayı olarak.</summary>
    public long SektorAyarTam(string anahtar, long varsayilan) =>
        Tr.SayiCoz(Ayar("sektor_" + anahtar) ?? "") is decimal d ? (long)Math.Truncate(d) : varsayilan;

    // ------------------------------------------------------------------ kullanıcılar

    /// <summary>Kullanıcı oluşturur (PBKDF2 parola özeti); id döner.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol)
    {
        if (string.IsNullOrWhiteSpace(eposta) || string.IsNullOrEmpty(sifre)) throw new Hata("E-posta ve parola gereklidir.");
        if (Db.DegerTam("SELECT COUNT(*) FROM `_kullanici` WHERE `eposta` = ?", eposta.Trim()) > 0) throw new Hata("Bu e-posta ile kullanıcı var: " + eposta);
        var tuz = RandomNumberGenerator.GetBytes(16);
        Db.Sorgu("INSERT INTO `_kullanici` (`olusturma`, `ad_soyad`, `eposta`, `sifre_ozet`, `tuz`, `rol`, `aktif`) VALUES (?, ?, ?, ?, ?, ?, 1)",
            Tr.Simdi(), adSoyad, eposta.Trim(), Convert.ToBase64String(Ozet(sifre, tuz)), Convert.ToBase64String(tuz), rol);
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    private static byte[] Ozet(string sifre, byte[] tuz) => Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>E-posta ve parolayla giriş; başarılıysa Kimlik dolar.</summary>
    public bool GirisYap(string eposta, string sifre)
    {
        var k = Db.Satir("SELECT * FROM `_kullanici` WHERE `eposta` = ? AND `aktif` = 1", eposta.Trim());
        if (k is null) return false;
        var ozet = Ozet(sifre, Convert.FromBase64String(k.Metin("tuz")));
        if (!CryptographicOperations.FixedTimeEquals(ozet, Convert.FromBase64String(k.Metin("sifre_ozet")))) return false;
        Kimlik.Kullanici = new Kullanici(k.Id, k.Metin("ad_soyad"), k.Metin("eposta"), k.Metin("rol"));
        return true;
    }

    /// <summary>Oturumu kapatır.</summary>
    public void CikisYap() => Kimlik.Kullanici = null;

    /// <summary>Etkin kullanıcılar (id, ad_soyad, eposta, rol).</summary>
    public List<Kayit> Kullanicilar() => Db.Satirlar("SELECT `id`, `ad_soyad`, `eposta`, `rol` FROM `_kullanici` WHERE `aktif` = 1 ORDER BY `ad_soyad`");

    /// <summary>Kullanıcının adı (yoksa boş).</summary>
    public string KullaniciAdi(long kullaniciId) =>
        Db.DegerMetin("SELECT `ad_soyad` FROM `_kullanici` WHERE `id` = ?", kullaniciId) ?? "";
}

/// <summary>Giriş yapan kullanıcı.</summary>
public record Kullanici(long Id, string AdSoyad, string Eposta, string Rol);

/// <summary>Oturum ve yetkiler. Giriş yoksa tüm yetkiler açıktır.</summary>
public class Kimlik
{
    private readonly Uygulama _app;
    internal Kimlik(Uygulama app) => _app = app;

    /// <summary>Giriş yapan kullanıcı (yoksa null).</summary>
    public Kullanici? Kullanici { get; internal set; }
    /// <summary>Rol anahtarı.</summary>
    public string? Rol => Kullanici?.Rol;
    /// <summary>Yönetici mi ("yonetici" rolü).</summary>
    public bool Yonetici => Kullanici?.Rol == "yonetici";

    /// <summary>Tabloda yazma izni (çağıranlar yalnız "yaz" verir): rolün yazdığı tablolar; yönetici ve girişsiz her şey.</summary>
    public bool Izin(string tablo, string islem)
    {
        if (Kullanici is null || Yonetici) return true;
        return _app.Sema.Roller.GetValueOrDefault(Kullanici.Rol)?.Yaz.Contains(tablo) == true;
    }
}
