/*
 * Holds the fixed constants and helpers of `Fr`, together with the customer balance, statement and
 * aging reports. It also resolves daily demand and order cutoff, suggests delivery quantities,
 * applies the return rules, and runs the delivery before-save checks. Balance, statement and aging
 * count the same rows: deliveries in `teslim_edildi` or `kismi` and collections not cancelled, so
 * their totals agree. `GununSiparisleri` resolves each customer's daily quantities;
 * `TalepHesapla`, the loading list and plan rows build on it. `DusulenIade`, `OncekiTeslim` and
 * `TeslimPartisi` are called per line by delivery recalculation, and `TeslimatOnce` runs before
 * delivery saves.
 */
namespace FirinRota;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CY.Veri;
using Veri = CY.Veri;

/// <summary>Fırın rota iş kuralları: stok düşümü, fiyat/KDV/iskonto, şoför mutabakatı, ihtiyaç,
/// üretim planı, özel sipariş, lot/SKT, bakiye, yaşlandırma.</summary>
public static partial class Fr
{
    /// <summary>
    /// Invariant culture for parsing and formatting dates and numbers, independent of the machine
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---- sistem sabitleri (ayarda değişmez) ----
    /// <summary>Alerjen kodu → görünen ad (14 ana başlık; sırası = depolama sırası).</summary>
    public static readonly IReadOnlyDictionary<string, string> Alerjen = new OrderedDictionary<string, string>
    {
        ["gluten"]        = "Gluten içeren tahıllar",
        ["kabuklular"]    = "Kabuklular",
        ["yumurta"]       = "Yumurta",
        ["balik"]         = "Balık",
        ["yer_fistigi"]   = "Yer fıstığı",
        ["soya"]          = "Soya",
        ["sut"]           = "Süt ve süt ürünleri (laktoz dahil)",
        ["sert_kabuklu"] = "Sert kabuklu meyveler",
        ["kereviz"]       = "Kereviz",
        ["hardal"]        = "Hardal",
        ["susam"]         = "Susam",
        ["sulfit"]        = "Kükürt dioksit ve sülfitler",
        ["aci_bakla"]    = "Acı bakla",
        ["yumusakcalar"]  = "Yumuşakçalar",
    };

    /// <summary>Alerjen koduna karşılık gelen malzeme kelimeleri (kök eşleşmesi); içindekiler metninde
    /// kaydedilmiş alerjenlerin kelimeleri vurgulanır.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> AlerjenKelime = new Dictionary<string, string[]>
    {
        ["gluten"]      = new[] { "buğday", "un", "irmik", "arpa", "çavdar", "yulaf", "gluten", "kepek", "galeta", "bulgur" },
        ["kabuklular"]  = new[] { "karides", "yengeç", "ıstakoz" },
        ["yumurta"]     = new[] { "yumurta" },
        ["balik"]       = new[] { "balık", "hamsi", "ton" },
        ["yer_fistigi"] = new[] { "yer fıstığı", "yerfıstığı" },
        ["soya"]        = new[] { "soya", "lesitin" },
        ["sut"]         = new[] { "süt", "tereyağ", "peynir", "krema", "kaymak", "yoğurt", "laktoz", "peyniraltı" },
        ["sert_kabuklu"]= new[] { "fındık", "ceviz", "badem", "antep fıstığı", "kaju", "fıstık" },
        ["kereviz"]     = new[] { "kereviz" },
        ["hardal"]      = new[] { "hardal" },
        ["susam"]       = new[] { "susam", "tahin" },
        ["sulfit"]      = new[] { "sülfit", "kükürt" },
        ["aci_bakla"]   = new[] { "acı bakla", "lupin" },
        ["yumusakcalar"] = new[] { "midye", "kalamar" },
    };

    /// <summary>ISO hafta günü (1 = Pazartesi … 7 = Pazar) -> kod (pzt..paz).</summary>
    public static readonly IReadOnlyDictionary<int, string> GunKod = new Dictionary<int, string>
    {
        [1] = "pzt", [2] = "sal", [3] = "car", [4] = "per", [5] = "cum", [6] = "cmt", [7] = "paz",
    };
    /// <summary>
    /// Short day labels keyed by day code, in Monday-first insertion order.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> GunAd = new OrderedDictionary<string, string>
    {
        ["pzt"] = "Pzt", ["sal"] = "Sal", ["car"] = "Çar", ["per"] = "Per",
        ["cum"] = "Cum", ["cmt"] = "Cmt", ["paz"] = "Paz",
    };
    /// <summary>Ekmek ailesi: gramaj kuralına (≥200 g, 10 g artış) bağlı kategoriler.</summary>
    public static readonly string[] EkmekKategori = { "ekmek", "francala_baget", "kepekli" };
    /// <summary>Teslimat durumu: bakiyeye sayılanlar (kismi = kısmi teslim).</summary>
    public static readonly string[] TeslimSayilan = { "teslim_edildi", "kismi" };
    /// <summary>Özel gün katsayı anahtarı → görünen ad.</summary>
    public static readonly IReadOnlyDictionary<string, string> OzelGun = new OrderedDictionary<string, string>
    {
        ["normal"] = "Normal gün", ["arife"] = "Arife", ["bayram"] = "Bayram",
        ["resmi_tatil"] = "Resmî tatil", ["ramazan"] = "Ramazan",
    };
    /// <summary>
    /// Shift key to label, in insertion order.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Vardiya = new OrderedDictionary<string, string>
    {
        ["gece"] = "Gece", ["sabah"] = "Sabah", ["oglen"] = "Öğlen", ["aksam"] = "Akşam",
    };
    /// <summary>Etkin (iptal olmayan) özel sipariş durumları.</summary>
    public static readonly string[] OsAktif = { "onay_bekliyor", "onaylandi", "atolyede", "hazir" };

    // ---- sayı / tarih ----
    /// <summary>Ondalık yuvarlama (AwayFromZero).</summary>
    public static decimal Yuvarla(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);
    /// <summary>double sürümü.</summary>
    public static double Yuvarla(double x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Tarihin ilk 10 karakteri (varsa): "2026-05-27 …" -> "2026-05-27"; boy yetmezse aynen.</summary>
    public static string Gun(object? s)
    {
        // Any stored value is turned into text first; shorter strings come back unchanged.
        var t = Cevir.Metin(s);
        return t.Length >= 10 ? t.Substring(0, 10) : t;
    }

    /// <summary>Tarihi takvim değerine ("yyyy-MM-dd") dönüştürür; geçersiz/boşsa bugün.</summary>
    public static DateTime TarihNesne(string tarih) =>
        DateTime.TryParseExact(Gun(tarih), "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d) ? d : Saat.Bugun;

    /// <summary>Yönetici mi? Giriş yoksa tüm yetkiler açık.</summary>
    public static bool Yetkili(Veri.Uygulama app) =>
        app.Kimlik.Kullanici == null || app.Kimlik.Yonetici;

    /// <summary>Aktif rol anahtarı (rol yoksa boş, giriş yoksa null).</summary>
    public static string? Rol(Veri.Uygulama app) => app.Kimlik.Kullanici != null ? app.Kimlik.Rol ?? "" : null;

    /// <summary>Rol, verilen rollerden biri mi (yönetici her zaman "evet").</summary>
    public static bool Rolde(Veri.Uygulama app, params string[] roller) =>
        Yetkili(app) || (Rol(app) is { } r && roller.Contains(r));

    /// <summary>Aktif kullanıcı Id'si (yoksa null).</summary>
    public static long? KullaniciId(Veri.Uygulama app) => app.Kimlik.Kullanici?.Id;

    /// <summary>Metne çevirip kenar boşlukları kırpar (null → boş).</summary>
    public static string Metin(object? x) => x is null ? "" : Cevir.Metin(x).Trim();

    /// <summary>"yyyy-MM-dd" biçiminde geçerli tarihi aynen, aksi halde <paramref name="varsayilan"/> döndürür.</summary>
    public static string Tarih(object? x, string varsayilan)
    {
        // Requires the exact four-two-two digit shape and a real calendar date; anything else
        // returns the default.
        var t = Metin(x);
        return Regex.IsMatch(t, @"^\d{4}-\d{2}-\d{2}$") && DateTime.TryParseExact(t, "yyyy-MM-dd", Inv, DateTimeStyles.None, out _)
            ? t : varsayilan;
    }

    /// <summary>Kullanıcı girdisi sayı (Tr.SayiCoz ile çözülür). Geçersiz = 0.</summary>
    public static decimal Sayi(object? x) => Tr.SayiCoz(Metin(x)) ?? 0m;

    /// <summary>Tam sayıya çevirir, kesirli kısım atılır (12.7 -> 12); geçersiz = 0.</summary>
    public static long Tamsayi(object? x)
    {
        // Non-numeric input gives 0. Truncation goes toward zero, so −3.9 becomes −3.
        var t = Metin(x);
        return !Cevir.SayisalMi(t) ? 0L : (long)Math.Truncate(Cevir.Ondalik(t));
    }

    /// <summary>Virgülle ayrılmış metinden kırpılmış liste (boş öğeler atlanır).</summary>
    public static List<string> Liste(object? s) =>
        Cevir.Metin(s).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    /// <summary>Pazartesi tabanlı hafta günü kodu (pzt..paz).</summary>
    public static string GunKodu(string tarih) => GunKod[Tr.IsoGun(TarihNesne(tarih))];

    /// <summary>Ürün + teslimat tarihine bağlı parti no (ör: P-260527-F0042). Ürün kodundaki önek düşer.</summary>
    public static string PartiNo(string tarih, string? urunKodu) =>
        "P-" + TarihNesne(tarih).ToString("yyMMdd", Inv) + "-" + Regex.Replace(urunKodu ?? "", @"^[A-Z]+-", "");

    /// <summary>Tatil günleri listesi (anahtar <c>tatil_gunleri</c>, virgülle ayrılır).</summary>
    public static List<string> Tatiller(Veri.Uygulama app) => Liste(app.SektorAyarMetin("tatil_gunleri", ""));

    /// <summary>Ürün satırı (id 0 ya da yoksa null).</summary>
    public static Veri.Kayit? Urun(Veri.Uygulama app, long id) =>
        id == 0 ? null : app.Db.Satir("SELECT * FROM `urun` WHERE `id` = ?", id);

    /// <summary>Ürünün toptan (müşteri) fiyatı.</summary>
    public static decimal UrunFiyat(Veri.Uygulama app, long id) =>
        app.Db.DegerOndalik("SELECT `toptan_fiyati` FROM `urun` WHERE `id` = ?", id);

    /// <summary>WhatsApp bağlantısı oluşturur (uluslararası numara, '+' olmadan); telefon yoksa null.</summary>
    public static string? Wa(string tel, string mesaj)
    {
        // An empty international number yields null. The message is URL-escaped into the query
        // string.
        var t = Tr.TelefonUluslararasi(tel);
        return t == "" ? null : "https://wa.me/" + t + "?text=" + Uri.EscapeDataString(mesaj);
    }

    /// <summary>Girişli şoförün (ya da yedek şoförün) rotaları.</summary>
    public static List<long> SoforRotalari(Veri.Uygulama app)
    {
        // With no logged-in user there are no routes, and no query runs.
        if (KullaniciId(app) is not long k) return new List<long>();
        // Includes routes where the user is the main driver or the backup driver.
        return app.Db.KolonTam("SELECT `id` FROM `rota` WHERE `sofor` = ? OR `yedek_sofor` = ?", k, k);
    }
    /// <summary>Girişli şoförün rotalarındaki müşterileri.</summary>
    public static List<long> SoforMusterileri(Veri.Uygulama app)
    {
        // With no routes the result is empty and no customer query runs.
        var rotalar = SoforRotalari(app);
        return rotalar.Count == 0 ? new List<long>()
            : app.Db.KolonTam("SELECT `id` FROM `musteri` WHERE `rota_id` IN (" + string.Join(",", rotalar) + ")");
    }

    /// <summary>Alerjen listesini sabit sıraya göre ayıklar ve birleştirir.</summary>
    public static string AlerjenSirala(IEnumerable<string> liste)
    {
        // The input is used only for membership, and output order follows the fixed allergen
        // order. "susam,gluten,susam" becomes "gluten,susam"; unknown codes drop out.
        var inc = liste.ToHashSet(StringComparer.Ordinal);
        return string.Join(",", Alerjen.Keys.Where(inc.Contains));
    }

    /// <summary>Alerjen deposunu insan okur ad listesine çevirir (bilinmeyen kod olduğu gibi).</summary>
    public static string AlerjenAdlari(object? deger) =>
        string.Join(", ", Liste(deger).Select(k => Alerjen.TryGetValue(k, out var ad) ? ad : k));

    // ---------------------------------------------------------------- bakiye
    /// <summary>Müşteri bakiyesi: açılış + teslim edilen teslimatlar − iptal olmayan tahsilatlar.</summary>
    public static decimal MusteriBakiye(Veri.Uygulama app, long mid)
    {
        // A missing customer or opening balance gives 0.
        var acilis = app.Db.DegerOndalik("SELECT COALESCE(`acilis_bakiyesi`,0) FROM `musteri` WHERE `id` = ?", mid);
        var borc = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`genel_toplam`),0) FROM `teslimat` WHERE `musteri_id` = ? AND `durum` IN ('teslim_edildi','kismi')", mid);
        var tahsil = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `musteri_id` = ? AND COALESCE(`iptal`,0) = 0", mid);
        // Example: opening 100, deliveries 450.50 and collections 300 give 250.50.
        return Yuvarla(acilis + borc - tahsil, 2);
    }

    /// <summary>Cari ekstre satırı (verilmemiş alanlar boş/sıfır).</summary>
    public sealed class CariHareket
    {
        public string Tarih { get; init; } = "";
        public string Tur { get; init; } = "";
        public string Belge { get; init; } = "";
        public decimal Borc { get; init; }
        public decimal Alacak { get; init; }
        /// <summary>
        /// Running balance, filled after sorting.
        /// </summary>
        public decimal Bakiye { get; set; }
        /// <summary>
        /// Source table key of the row, used together with `Id`.
        /// </summary>
        public string V { get; init; } = "";
        public long Id { get; init; }
    }

    /// <summary>Cari ekstre — MusteriBakiye ile aynı hesap (açılış + teslimat − tahsilat).</summary>
    public static List<CariHareket> CariHareketler(Veri.Uygulama app, long mid)
    {
        // A missing customer starts the running balance at 0.
        var m = app.Db.Satir("SELECT * FROM `musteri` WHERE `id` = ?", mid);
        var hareket = new List<CariHareket>();
        foreach (var t in app.Db.Satirlar("SELECT `id`, `no`, `tarih`, `genel_toplam` FROM `teslimat` WHERE `musteri_id` = ? AND `durum` IN ('teslim_edildi','kismi')", mid))
            hareket.Add(new CariHareket { Tarih = Gun(t["tarih"]), Tur = "Teslimat", Belge = t.Metin("no"), Borc = t.Ondalik("genel_toplam"), V = "teslimat", Id = t.Id });
        foreach (var tk in app.Db.Satirlar("SELECT `id`, `makbuz_no`, `tarih`, `tutar`, `odeme_sekli` FROM `tahsilat` WHERE `musteri_id` = ? AND COALESCE(`iptal`,0) = 0", mid))
            hareket.Add(new CariHareket { Tarih = Gun(tk["tarih"]), Tur = "Tahsilat (" + app.Goster("tahsilat", "odeme_sekli", tk["odeme_sekli"]) + ")", Belge = tk.Metin("makbuz_no"), Alacak = tk.Ondalik("tutar"), V = "tahsilat", Id = tk.Id });
        // Sorts by date string, which orders correctly for the fixed date format. On the same day
        // deliveries come before collections, then id order.
        hareket = hareket.OrderBy(x => x.Tarih, StringComparer.Ordinal).ThenBy(x => x.Alacak > 0 ? 1 : 0).ThenBy(x => x.Id).ToList();
        var bakiye = m?.Ondalik("acilis_bakiyesi") ?? 0m;
        // Each row carries the balance after applying it, starting from the opening balance.
        foreach (var r in hareket) { bakiye = Yuvarla(bakiye + r.Borc - r.Alacak, 2); r.Bakiye = bakiye; }
        return hareket;
    }

    /// <summary>Yaşlandırma raporu çıktısı: kova toplamları + vadesi geçen borç.</summary>
    public sealed class Yaslandirmasi
    {
        /// <summary>
        /// Buckets by age in days of the unpaid part of each debit item.
        /// </summary>
        public Dictionary<string, decimal> Kova { get; } = new(StringComparer.Ordinal)
        { ["0-15"] = 0m, ["16-30"] = 0m, ["31-60"] = 0m, ["60+"] = 0m };
        public decimal VadesiGecen { get; set; }
        /// <summary>
        /// Payments left over after every debit item is covered.
        /// </summary>
        public decimal AlacakFazlasi { get; set; }
    }

    /// <summary>Yaşlandırma — ödemeler en eski borç kaleminden başlayarak düşülür (FIFO).</summary>
    public static Yaslandirmasi Yaslandirma(Veri.Uygulama app, Veri.Kayit m, string bugun)
    {
        long mid = m.Id;
        // Debit items as (date, amount), oldest first.
        var kalemler = new List<(string D, decimal B)>();
        var acilis = m.Ondalik("acilis_bakiyesi");
        // A positive opening balance is dated at the customer's creation time.
        if (acilis > 0) kalemler.Add((Gun(m["olusturma"]), acilis));
        foreach (var t in app.Db.Satirlar("SELECT `tarih`, `genel_toplam` FROM `teslimat` WHERE `musteri_id` = ? AND `durum` IN ('teslim_edildi','kismi') ORDER BY `tarih`, `id`", mid))
            kalemler.Add((Gun(t["tarih"]), t.Ondalik("genel_toplam")));
        // Non-cancelled collections form the payment pool.
        var odeme = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `musteri_id` = ? AND COALESCE(`iptal`,0) = 0", mid);
        // A negative opening balance counts as extra payment.
        if (acilis < 0) odeme += -acilis;
        // Negative delivery totals also join the pool; they are skipped later as debits.
        foreach (var (_, b) in kalemler) if (b < 0) odeme += -b;
        var r = new Yaslandirmasi();
        decimal gec = 0m;
        long vade = m.Tam("vade_gun");
        foreach (var (d, b0) in kalemler)
        {
            var b = b0;
            // Payments clear the oldest items first. Items of 200 and 300 with 250 paid leave 0
            // and 250.
            if (odeme > 0 && b > 0) { var k = Math.Min(odeme, b); b -= k; odeme -= k; }
            // Remainders of 0.004 or less are treated as settled.
            if (b <= 0.004m) continue;
            var gun = Tr.GunFarki(d, bugun);
            // Bucket bounds are inclusive: 15, 30 and 60 days; anything older goes to `60+`.
            var kova = gun <= 15 ? "0-15" : (gun <= 30 ? "16-30" : (gun <= 60 ? "31-60" : "60+"));
            r.Kova[kova] += b;
            // Overdue when the age exceeds the customer's payment term; a missing term reads as 0.
            if (gun > vade) gec += b;
        }
        r.VadesiGecen = Yuvarla(gec, 2);
        r.AlacakFazlasi = Yuvarla(odeme, 2);
        return r;
    }

    // ---------------------------------------------------------------- sipariş takvimi / talep
    /// <summary>Müşterinin o günkü talebi: günlük sipariş varsa o, günlük sipariş iptal edilmişse boş,
    /// yoksa sabit sipariş (tatilde duran sabitler sıfır).</summary>
    public sealed class GunSiparisi
    {
        public bool SabitVar { get; set; }
        /// <summary>
        /// Null means the customer has no non-cancelled daily order that day.
        /// </summary>
        public Dictionary<long, long>? Gunluk { get; set; }
        public Dictionary<long, long> Sabit { get; } = new();
        /// <summary>
        /// One of `yok`, `gunluk`, `iptal` or `sabit`, set after both queries.
        /// </summary>
        public string Kaynak { get; set; } = "yok";
        /// <summary>
        /// Points at the `Gunluk` or `Sabit` dictionary itself rather than a copy.
        /// </summary>
        public Dictionary<long, long> Adet { get; set; } = new();
        /// <summary>
        /// Id of the last non-cancelled order row read.
        /// </summary>
        public long? SiparisId { get; set; }
        public bool Iptal { get; set; }
    }

    /// <summary>
    /// Resolves each customer's quantities for the date from fixed and daily orders. A null id list
    /// means all customers.
    /// </summary>
    public static Dictionary<long, GunSiparisi> GununSiparisleri(Veri.Uygulama app, string tarih, IReadOnlyCollection<long>? musteriIds = null)
    {
        var r = new Dictionary<long, GunSiparisi>();
        // An explicit empty list returns immediately, so no query gets an empty IN clause.
        if (musteriIds != null && musteriIds.Count == 0) return r;
        // The day code selects the fixed order's weekday quantity column.
        var kod = GunKodu(tarih);
        // Holidays match by exact date string against the comma-separated setting.
        bool tatilGunu = Tatiller(app).Contains(tarih);
        string filtre = musteriIds != null ? " AND s.`musteri_id` IN (" + string.Join(",", musteriIds) + ")" : "";

        // Active fixed orders valid on the date, for customers not marked `pasif`.
        foreach (var h in app.Db.Satirlar(
            "SELECT s.`musteri_id`, s.`tatilde_dur`, k.`urun_id`, k.`" + kod + "` AS adet "
          + "FROM `sabit_siparis` s JOIN `sabit_siparis_kalem` k ON k.`sabit_siparis_id` = s.`id` "
          + "JOIN `musteri` m ON m.`id` = s.`musteri_id` WHERE s.`aktif` = 1 "
          + "AND s.`baslangic_tarihi` <= ? AND (s.`bitis_tarihi` IS NULL OR s.`bitis_tarihi` >= ?) "
          + "AND COALESCE(m.`durum`,'aktif') <> 'pasif'" + filtre, tarih, tarih))
        {
            var mid = h.Tam("musteri_id");
            if (!r.TryGetValue(mid, out var g)) r[mid] = g = new GunSiparisi();
            g.SabitVar = true;
            // On holidays, lines marked `tatilde_dur` give 0 but still mark the customer as having
            // a fixed order.
            long sadet = (tatilGunu && h.Tam("tatilde_dur") == 1) ? 0 : h.Tam("adet");
            var uid = h.Tam("urun_id");
            g.Sabit[uid] = g.Sabit.GetValueOrDefault(uid) + sadet;
        }
        // Daily orders for the delivery date. The left join keeps orders without lines, giving a
        // daily source with no quantities.
        foreach (var h in app.Db.Satirlar(
            "SELECT s.`id`, s.`musteri_id`, s.`durum`, k.`urun_id`, k.`adet` "
          + "FROM `siparis` s LEFT JOIN `siparis_kalem` k ON k.`siparis_id` = s.`id` WHERE s.`teslim_tarihi` = ?" + filtre, tarih))
        {
            var mid = h.Tam("musteri_id");
            if (!r.TryGetValue(mid, out var g)) r[mid] = g = new GunSiparisi();
            // Cancelled rows only set the flag and contribute no quantities.
            if (h.Metin("durum") == "iptal") { g.Iptal = true; continue; }
            g.SiparisId = h.Id;
            g.Gunluk ??= new Dictionary<long, long>();
            if (h["urun_id"] is not null) { var uid = h.Tam("urun_id"); g.Gunluk[uid] = g.Gunluk.GetValueOrDefault(uid) + h.Tam("adet"); }
        }
        foreach (var g in r.Values)
        {
            // Precedence: any non-cancelled daily order, then cancellation (empty), then the fixed
            // order.
            if (g.Gunluk != null) { g.Kaynak = "gunluk"; g.Adet = g.Gunluk; }
            else if (g.Iptal) { g.Kaynak = "iptal"; g.Adet = new Dictionary<long, long>(); }
            else if (g.SabitVar) { g.Kaynak = "sabit"; g.Adet = g.Sabit; }
        }
        return r;
    }

    /// <summary>Ürün başına talep kaynakları (adet): günlük sipariş / sabit sipariş / özel sipariş.</summary>
    public sealed class Talep
    {
        /// <summary>
        /// Quantity from daily orders.
        /// </summary>
        public long Siparis { get; set; }
        /// <summary>
        /// Quantity from fixed orders.
        /// </summary>
        public long Sabit { get; set; }
        /// <summary>
        /// Quantity from non-cancelled special orders.
        /// </summary>
        public long Ozel { get; set; }
    }

    /// <summary>Tarihin ürün başına talebi (günlük + sabit siparişler ve iptal olmayan özel siparişler).</summary>
    public static Dictionary<long, Talep> TalepHesapla(Veri.Uygulama app, string tarih)
    {
        var talepler = new Dictionary<long, Talep>();
        // Daily-sourced quantities go to `Siparis` and the rest to `Sabit`. Cancelled sources have
        // no quantities to add.
        foreach (var g in GununSiparisleri(app, tarih).Values)
            foreach (var (x, a) in g.Adet) { var t = talepler.GetValueOrDefault(x) ?? (talepler[x] = new Talep()); if (g.Kaynak == "gunluk") t.Siparis += a; else t.Sabit += a; }
        // Special orders without a product are excluded. The grouped sum is assigned per product,
        // not added.
        foreach (var h in app.Db.Satirlar("SELECT `urun_id`, SUM(`adet`) AS a FROM `ozel_siparis` WHERE `teslim_tarihi` = ? AND `urun_id` IS NOT NULL AND `durum` <> 'iptal' GROUP BY `urun_id`", tarih))
        { var uid = h.Tam("urun_id"); var t = talepler.GetValueOrDefault(uid) ?? (talepler[uid] = new Talep()); t.Ozel = h.Tam("a"); }
        return talepler;
    }

    /// <summary>Teslim tarihi için sipariş kesim zamanı: bir önceki günün kesim saati (varsayılan 22:00).</summary>
    public static DateTime KesimZamani(Veri.Uygulama app, string tarih)
    {
        // Reads an H:MM or HH:MM prefix from the setting; an unparseable value falls back to
        // 22:00.
        var m = Regex.Match(app.SektorAyarMetin("kesim_saati", "22:00"), @"^(\d{1,2}):(\d{2})");
        if (!m.Success) m = Regex.Match("22:00", @"^(\d{1,2}):(\d{2})");
        // The cutoff falls on the day before delivery.
        var d = TarihNesne(Tr.TarihEkle(tarih, -1, "day"));
        // A setting of "21:30" gives the previous day at 21:30.
        return d.AddHours(int.Parse(m.Groups[1].Value, Inv)).AddMinutes(int.Parse(m.Groups[2].Value, Inv));
    }

    // ---------------------------------------------------------------- teslim öneri (toplu)
    /// <summary>Müşteri/ürün için teslim adedi önerisi: önerilen adet, iade oranı (%), veri noktası sayısı.</summary>
    public sealed record Oneri(long Adet, double Oran, int Nokta);

    /// <summary>Son 40 günde aynı hafta günündeki teslimatlar (en çok son 4, en az 2 nokta) ve her birinin
    /// ardından gelen teslimattaki iadeler üzerinden ortalama; güvenlik payı eklenir.</summary>
    public static Dictionary<long, Dictionary<long, Oneri>> OneriToplu(
        Veri.Uygulama app, IReadOnlyCollection<long> musteriIds, string tarih)
    {
        var sonuc = new Dictionary<long, Dictionary<long, Oneri>>();
        if (musteriIds.Count == 0) return sonuc;
        // The window covers the 40 days before the target date; the target date itself is
        // excluded.
        var pencere = Tr.TarihEkle(tarih, -40, "day");
        // One row per customer, date and product, in date order, which the next-delivery pairing
        // relies on.
        var rows = app.Db.Satirlar(
            "SELECT t.`musteri_id`, t.`tarih`, k.`urun_id`, SUM(k.`teslim_adet`) AS te, SUM(k.`iade_adet`) AS ia "
          + "FROM `teslimat_kalem` k JOIN `teslimat` t ON t.`id` = k.`teslimat_id` "
          + "WHERE t.`musteri_id` IN (" + string.Join(",", musteriIds) + ") AND t.`tarih` >= ? AND t.`tarih` < ? "
          + "GROUP BY t.`musteri_id`, t.`tarih`, k.`urun_id` ORDER BY t.`tarih`", pencere, tarih);
        var puan = new Dictionary<long, Dictionary<long, List<(string Tarih, long T, long I)>>>();
        foreach (var row in rows)
        {
            var mid = row.Tam("musteri_id");
            if (!puan.TryGetValue(mid, out var sm)) puan[mid] = sm = new Dictionary<long, List<(string, long, long)>>();
            var uid = row.Tam("urun_id");
            if (!sm.TryGetValue(uid, out var pu)) sm[uid] = pu = new List<(string, long, long)>();
            pu.Add((Gun(row["tarih"]), row.Tam("te"), row.Tam("ia")));
        }
        // Only past deliveries on the same ISO weekday as the target count.
        var hedefGun = Tr.IsoGun(TarihNesne(tarih));
        // The safety margin percent defaults to 5.
        var guvenlikPayi = (double)app.SektorAyarOndalik("guvenlik_payi", 5m);
        foreach (var (mid, sm) in puan)
            foreach (var (uid, pu) in sm)
            {
                var n = new List<(long T, long I)>();
                for (int i = 0; i < pu.Count; i++)
                {
                    var (d, t, _) = pu[i];
                    // A point needs a positive delivery and a later delivery to read returns from.
                    if (Tr.IsoGun(TarihNesne(d)) != hedefGun || t <= 0 || i + 1 >= pu.Count) continue;
                    // The next delivery must come within 3 days, or the point is dropped.
                    if (Tr.GunFarki(d, pu[i + 1].Tarih) > 3) continue;
                    // Pairs each delivery with the returns recorded at the next visit.
                    n.Add((t, pu[i + 1].I));
                }
                // Keeps only the last four points.
                if (n.Count > 4) n = n.Skip(n.Count - 4).ToList();
                // Fewer than two points produce no suggestion for that product.
                if (n.Count < 2) continue;
                var st = n.Sum(z => z.T);
                var si = n.Sum(z => z.I);
                if (!sonuc.TryGetValue(mid, out var u)) sonuc[mid] = u = new Dictionary<long, Oneri>();
                // Deliveries 100 and 110 with returns 8 and 12 give (210 − 20) / 2 × 1.05 = 99.75,
                // so 100; the return rate is 20 / 210 = 9.5%.
                u[uid] = new Oneri(
                    Math.Max(0L, (long)Math.Ceiling((double)(st - si) / n.Count * (1 + guvenlikPayi / 100.0))),
                    st > 0 ? Yuvarla((double)si / st * 100.0, 1) : 0.0,
                    n.Count);
            }
        return sonuc;
    }

    /// <summary>İade politikasına göre teslimattan düşülecek iade adedi (tam_iade / yuzde_limitli; diğerleri 0).</summary>
    public static long DusulenIade(string politika, decimal limitYuzde, bool iadeKabul, long iade, long oncekiTeslim)
    {
        // No returns, or a product that does not accept returns, deducts nothing regardless of
        // policy.
        if (!iadeKabul || iade <= 0) return 0;
        return politika switch
        {
            "tam_iade" => iade,
            "yuzde_limitli" => Math.Min(iade, (long)Math.Floor(oncekiTeslim * limitYuzde / 100m + 0.000000001m)),
            _ => 0,
        };
    }

    /// <summary>Belirtilen tarihten önceki en son teslim edilmiş miktar (iade düşümü için).</summary>
    public static long OncekiTeslim(Veri.Uygulama app, long mid, long uid, string tarih, long haric = 0)
    {
        // Takes the latest delivery line of the same customer and product on an earlier date,
        // excluding the given delivery. Delivery status is not filtered.
        var o = app.Db.Satir(
            "SELECT k.`teslim_adet` FROM `teslimat_kalem` k JOIN `teslimat` t ON t.`id` = k.`teslimat_id` "
          + "WHERE t.`musteri_id` = ? AND k.`urun_id` = ? AND t.`tarih` < ? AND t.`id` <> ? ORDER BY t.`tarih` DESC, t.`id` DESC LIMIT 1",
            mid, uid, tarih, haric);
        // With no earlier delivery the result is 0, which caps percentage-limited returns at 0.
        return o?.Tam("teslim_adet") ?? 0L;
    }

    /// <summary>Teslimat kalemine yazılan parti no: teslim günü ya da bir önceki günün (taslak olmayan)
    /// üretim planındaki ürün parti numarası.</summary>
    public static string? TeslimPartisi(Veri.Uygulama app, long uid, string tarih)
    {
        // Draws from non-draft plans of the delivery day or the day before; the later date wins,
        // then the higher plan id.
        var p = app.Db.Satir(
            "SELECT k.`parti_no` FROM `uretim_plani_kalem` k JOIN `uretim_plani` p ON p.`id` = k.`uretim_plani_id` "
          + "WHERE k.`urun_id` = ? AND p.`uretim_tarihi` IN (?, ?) AND p.`durum` <> 'taslak' "
          + "ORDER BY p.`uretim_tarihi` DESC, p.`id` DESC LIMIT 1", uid, tarih, Tr.TarihEkle(tarih, -1, "day"));
        return p?.MetinVeyaNull("parti_no");
    }

    // ---------------------------------------------------------------- teslimat
    /// <summary>Teslimat kaydet-öncesi: fatura ve şoför düzeltme kuralları, seferden şoför/tarih doldurma,
    /// askıdaki müşteri ve kredi limiti denetimi.</summary>
    public static Veri.Kayit TeslimatOnce(Veri.Kayit t, Veri.Kayit? eski, Veri.Uygulama app, List<Veri.Kayit>? kalemler)
    {
        var rol = Rol(app);
        if (eski is not null)
        {
            // An invoiced delivery can only be changed by a manager.
            if (eski.Metin("fatura_durumu") == "faturalandi" && !Yetkili(app))
                throw new Veri.Hata("Faturalanmış teslimat yalnızca yönetici tarafından (fatura iptal kaydıyla) değiştirilebilir.");
            // Şoför: kayıt düzeltme penceresi dakika bazlı.
            if (rol == "sofor")
            {
                // Drivers may edit within `duzeltme_dakika` minutes of creation, default 30. A
                // missing creation time counts as created now.
                var sure = app.SektorAyarTam("duzeltme_dakika", 30);
                if ((Saat.Simdi - (Cevir.Tarih(eski["olusturma"]) ?? Saat.Simdi)).TotalSeconds > sure * 60)
                    throw new Veri.Hata($"Teslim kaydı yalnızca {sure} dakika içinde düzeltilebilir; düzeltme için ofise başvurun.");
            }
        }
        // Seferli teslimat: boş şoför/tarih seferden doldurulur.
        if (!Cevir.Bos(t["sefer_id"]) && app.Db.Satir("SELECT * FROM `sefer` WHERE `id` = ?", t.Tam("sefer_id")) is { } sf)
        {
            // Deliveries on an approved trip are locked for non-managers.
            if (sf.Metin("durum") == "onaylandi" && !Yetkili(app))
                throw new Veri.Hata("Mutabakatı onaylanmış seferin teslimatı değiştirilemez.");
            // Only blank driver and date fields take the trip's values.
            if (Cevir.Bos(t["sofor"])) t["sofor"] = sf["sofor"];
            if (Cevir.Bos(t["tarih"])) t["tarih"] = sf["tarih"];
        }
        // Drivers are always recorded as the driver. New driver entries take today's date,
        // overriding any date from the trip.
        if (rol == "sofor") { t["sofor"] = KullaniciId(app); if (eski is null) t["tarih"] = Tr.Bugun(); }
        // Askıdaki müşteriye yönetici dışında yeni teslimat girilemez.
        var musteri = Cevir.Bos(t["musteri_id"]) ? null : app.Db.Satir("SELECT * FROM `musteri` WHERE `id` = ?", t.Tam("musteri_id"));
        // A suspended customer blocks only new deliveries by non-managers; edits to existing ones
        // pass.
        if (musteri is not null && musteri.Metin("durum") == "askida" && !Yetkili(app) && eski is null)
            throw new Veri.Hata("Müşteri borç nedeniyle askıda; teslim yalnızca yönetici onayıyla kaydedilebilir.");
        // The delivery time is stamped only when empty.
        if (Cevir.Bos(t["teslim_zamani"])) t["teslim_zamani"] = Tr.Simdi();
        // Kredi limiti aşımı: kayıt yapılır, yalnızca bayrak işaretlenir.
        t["limit_asimi"] = 0;
        // Limit checking runs only when the customer has a positive credit limit.
        if (musteri is not null && musteri.Ondalik("kredi_limiti") > 0)
        {
            // The delivery's previous amount is removed from the balance when it was already
            // counted, so an edit is not counted twice.
            var oncekiTutar = eski is not null && TeslimSayilan.Contains(eski.Metin("durum")) ? eski.Ondalik("genel_toplam") : 0m;
            var mevcutBakiye = MusteriBakiye(app, musteri.Id) - oncekiTutar;
            decimal yeniTutar = 0m;
            // Estimated as (delivered − returned, at least 0) × wholesale price, without discount
            // or VAT. With no submitted lines, the stored total of the existing delivery is used
            // instead.
            if (kalemler is not null) foreach (var k in kalemler)
                yeniTutar += Math.Max(0L, k.Tam("teslim_adet") - k.Tam("iade_adet")) * UrunFiyat(app, k.Tam("urun_id"));
            else if (eski is not null) yeniTutar = eski.Ondalik("genel_toplam");
            // Example: balance 900 plus a new 150 against a limit of 1000 gives 1050, which sets
            // the flag. The save still proceeds.
            t["limit_asimi"] = (mevcutBakiye + yeniTutar > musteri.Ondalik("kredi_limiti")) ? 1 : 0;
        }
        return t;
    }
}
