using CY.Belge;

namespace CY.Veri;

/// <summary>Sektörün kayıt API'si: kancalar, sanal alanlar, varsayılanlar, ekranlar, belgeler, demo ve testler.
/// Arayüz sonuçları <c>object</c> olarak tutulur (arayüz katmanı çizerken çevirir).</summary>
public class Davranis
{
    /// <summary>Tablo → alan → sanal değer hesabı.</summary>
    public Dictionary<string, Dictionary<string, Func<Kayit, Uygulama, object?>>> Sanallar { get; } = new();
    /// <summary>Tablo → liste süzgeci (kullanıcıya göre).</summary>
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new();
    /// <summary>Tablo → kayıt formunun altına eklenen paneller.</summary>
    public Dictionary<string, List<Func<Kayit, Uygulama, object?>>> DetayEkleri { get; } = new();
    /// <summary>(tablo, işlem sırası) → işlemin açık olma koşulu.</summary>
    public Dictionary<(string Tablo, int Sira), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    /// <summary>Tablo → satır rengi ("gri", "kirmizi", "sari", "mavi" ya da null).</summary>
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    /// <summary>Tablo → alan → yeni kayıt varsayılanı.</summary>
    public Dictionary<string, Dictionary<string, Func<Uygulama, object?>>> Varsayilanlar { get; } = new();
    /// <summary>Tablo → kaydet-öncesi kancalar.</summary>
    public Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> KaydetOnceler { get; } = new();
    /// <summary>Tablo → kaydet-sonrası kancalar.</summary>
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar { get; } = new();
    /// <summary>Tablo → sil-öncesi kancalar.</summary>
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    /// <summary>Tablo → sil-sonrası kancalar.</summary>
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new();
    /// <summary>Sıra → pano paneli.</summary>
    public SortedDictionary<int, Func<Uygulama, object?>> Panolar { get; } = new();
    /// <summary>Ad → rapor çizimi (kayıt sırasıyla).</summary>
    public OrderedDictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new();
    /// <summary>Ad → sayfa çizimi (kayıt sırasıyla).</summary>
    public OrderedDictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new();
    /// <summary>Belge adı → belge yazımı.</summary>
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> Belgeler { get; } = new();
    /// <summary>Demo veri yükleyicileri.</summary>
    public List<Action<Uygulama>> Demolar { get; } = new();
    /// <summary>Yerleşik testler (ad, gövde).</summary>
    public List<(string Ad, Action<Uygulama> Govde)> Testler { get; } = new();

    private static List<T> Liste<T>(Dictionary<string, List<T>> d, string tablo) =>
        d.TryGetValue(tablo, out var l) ? l : d[tablo] = new List<T>();

    private static Dictionary<string, T> Alt<T>(Dictionary<string, Dictionary<string, T>> d, string tablo) =>
        d.TryGetValue(tablo, out var l) ? l : d[tablo] = new Dictionary<string, T>(StringComparer.Ordinal);

    /// <summary>Okumada hesaplanan sanal alan.</summary>
    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> hesap) => Alt(Sanallar, tablo)[alan] = hesap;
    /// <summary>Listeyi kullanıcıya göre süzen koşul (null = süzgeç yok).</summary>
    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> kosul) => ListeKosullari[tablo] = kosul;
    /// <summary>Kayıt formuna ek panel (null = panel yok).</summary>
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object?> ciz) => Liste(DetayEkleri, tablo).Add(ciz);
    /// <summary>Tablonun <paramref name="islemSirasi"/>. işleminin açık olma koşulu.</summary>
    public void IslemKosulu(string tablo, int islemSirasi, Func<Kayit, Uygulama, bool> kosul) => IslemKosullari[(tablo, islemSirasi)] = kosul;
    /// <summary>Liste satır rengi.</summary>
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> renk) => SatirRenkleri[tablo] = renk;
    /// <summary>Yeni kayıt için alan varsayılanı.</summary>
    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> deger) => Alt(Varsayilanlar, tablo)[alan] = deger;
    /// <summary>Kaydet-öncesi kanca (kayıt, eski, uygulama, gönderilen kalemler) → kayıt.</summary>
    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> once) => Liste(KaydetOnceler, tablo).Add(once);
    /// <summary>Kaydet-sonrası kanca.</summary>
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> sonra) => Liste(KaydetSonralar, tablo).Add(sonra);
    /// <summary>Sil-öncesi kanca (Hata fırlatarak durdurabilir).</summary>
    public void SilOnce(string tablo, Action<Kayit, Uygulama> once) => Liste(SilOnceler, tablo).Add(once);
    /// <summary>Sil-sonrası kanca.</summary>
    public void SilSonra(string tablo, Action<Kayit, Uygulama> sonra) => Liste(SilSonralar, tablo).Add(sonra);
    /// <summary>Panoya sıralı panel.</summary>
    public void PanoOzel(int sira, Func<Uygulama, object?> ciz) => Panolar[sira] = ciz;
    /// <summary>Rapor kaydı.</summary>
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => Raporlar[ad] = ciz;
    /// <summary>Sayfa kaydı.</summary>
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => Sayfalar[ad] = ciz;
    /// <summary>Yazdırılabilir belge kaydı.</summary>
    public void BelgeYaz(string belgeAdi, Action<BelgeYazici, Kayit, Uygulama> yaz) => Belgeler[belgeAdi] = yaz;
    /// <summary>Demo veri yükleyicisi.</summary>
    public void Demo(Action<Uygulama> yukle) => Demolar.Add(yukle);
    /// <summary>Yerleşik test.</summary>
    public void Test(string ad, Action<Uygulama> govde) => Testler.Add((ad, govde));
}
