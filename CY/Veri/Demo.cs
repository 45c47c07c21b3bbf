namespace CY.Veri;

/// <summary>
/// Demo verisi için rastgele yardımcılar. Tohum sabittir (2026), demo veri seti her yüklemede
/// aynı sırayla üretilir.
/// </summary>
public static class Demo
{
    private static readonly Random R = new(2026);

    private static readonly string[] Adlar =
    [
        "Ahmet", "Mehmet", "Mustafa", "Ali", "Hasan", "İbrahim", "Osman", "Yusuf", "Kemal", "Burak",
        "Ayşe", "Fatma", "Zeynep", "Emine", "Hatice", "Elif", "Merve", "Şule", "Gülşen", "Özlem"
    ];

    private static readonly string[] Soyadlar =
    [
        "Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Yıldırım", "Öztürk", "Aydın", "Özdemir",
        "Arslan", "Doğan", "Kılıç", "Aslan", "Çetin", "Kara", "Koç", "Kurt", "Özkan", "Şimşek"
    ];

    private static readonly string[] Mahalleler =
    [
        "Atatürk", "Cumhuriyet", "Fatih", "Yeni", "Hürriyet", "İstiklal", "Gazi Osman Paşa", "Barış",
        "Zafer", "Yunus Emre", "Mimar Sinan", "Karşıyaka", "Esentepe", "Güzelyalı", "Çamlıca", "Bahçelievler",
        "Kültür", "Selçuk", "Ertuğrul", "Yıldıztepe"
    ];

    private static readonly string[] Sokaklar =
    [
        "Atatürk Cad.", "Cumhuriyet Cad.", "İnönü Cad.", "Gazi Cad.", "Mimar Sinan Cad.", "Okul Sk.", "Çarşı Sk.",
        "Gül Sk.", "Lale Sk.", "Menekşe Sk.", "Papatya Sk.", "Karanfil Sk.", "Çınar Sk.", "Ihlamur Sk.",
        "Şehitler Cad.", "Fatih Sultan Mehmet Blv.", "Ankara Yolu Cad.", "Kervan Sk.", "Bağlar Sk.", "Pınar Sk."
    ];

    private static readonly Dictionary<string, string[]> Ilceler = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Bursa"] = ["Nilüfer", "Osmangazi", "Yıldırım", "Gürsu", "Kestel", "Mudanya"],
    };

    /// <summary>Operatör önekleri (Turkcell 53x, Vodafone 54x, Türk Telekom 50x/55x).</summary>
    private static readonly string[] Onekler =
        ["530", "532", "533", "535", "536", "537", "541", "542", "543", "544", "545", "505", "506", "507", "551", "552", "553", "555"];

    /// <summary>Rastgele ad soyad: "Ayşe Yılmaz".</summary>
    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);

    /// <summary>Rastgele cep telefonu: "0532 123 45 67".</summary>
    public static string Telefon() =>
        "0" + Sec(Onekler) + " " + R.Next(100, 1000) + " " + R.Next(10, 100) + " " + R.Next(10, 100);

    /// <summary>Rastgele 10 haneli vergi kimlik numarası (son hane kontrol hanesi).</summary>
    public static string Vkn()
    {
        var d = new int[10];
        d[0] = R.Next(1, 10);
        for (int i = 1; i < 9; i++) d[i] = R.Next(0, 10);
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            int t = (d[i] + 9 - i) % 10;
            toplam += t == 9 ? 9 : t * (1 << (9 - i)) % 9;
        }
        d[9] = (10 - toplam % 10) % 10;
        return string.Concat(d);
    }

    /// <summary>Şehirde rastgele sokak adresi: "Fatih Mah. Gül Sk. No:12 D:3, Nilüfer/Bursa".</summary>
    public static string Adres(string sehir)
    {
        var adres = Sec(Mahalleler) + " Mah. " + Sec(Sokaklar) + " No:" + Sayi(1, 120)
                    + (Olasilik(60) ? " D:" + Sayi(1, 12) : "");
        return Ilceler.TryGetValue(sehir, out var ilce) ? adres + ", " + Sec(ilce) + "/" + sehir : adres + ", " + sehir;
    }

    /// <summary>Dizinin rastgele bir öğesi (boş dizide "").</summary>
    public static string Sec(string[] secenekler) =>
        secenekler.Length == 0 ? "" : secenekler[R.Next(secenekler.Length)];

    /// <summary>İki sınır dahil rastgele tam sayı.</summary>
    public static int Sayi(int min, int max) =>
        max <= min ? min : (int)R.NextInt64(min, (long)max + 1);

    /// <summary>Yüzde <paramref name="yuzde"/> olasılıkla true.</summary>
    public static bool Olasilik(int yuzde) => R.Next(100) < yuzde;
}
