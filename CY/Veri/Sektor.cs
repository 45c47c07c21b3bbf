namespace CY.Veri;

/// <summary>Sektör uzantısı: marka, giriş metinleri, davranış kayıtları ve ekran senaryoları.</summary>
public abstract class Sektor
{
    /// <summary>Ürün markası.</summary>
    public abstract Marka Marka { get; }
    /// <summary>Giriş penceresinin başlığı.</summary>
    public virtual string GirisBasligi => Marka.Slogan;
    /// <summary>Firma adı alanının etiketi.</summary>
    public virtual string FirmaEtiketi => "Firma";
    /// <summary>Firma adı alanının örnek metni.</summary>
    public virtual string FirmaOrnegi => "";
    /// <summary>Demo firmasının adı.</summary>
    public virtual string DemoFirmaAdi => "Demo";
    /// <summary>Kancalar, sanal alanlar, sayfalar, raporlar, belgeler, demo ve testler kaydedilir.</summary>
    public abstract void Davranislar(Davranis d);
    /// <summary>Ekran görüntüsü senaryoları (--ekran).</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

/// <summary>Marka bilgileri.</summary>
public class Marka
{
    public string Ad { get; set; } = "";
    /// <summary>Dosya adlarında kullanılan ASCII ad (şema dosyası: &lt;AsciiAd&gt;.sema.json).</summary>
    public string AsciiAd { get; set; } = "";
    public string UrunKodu { get; set; } = "";
    public string Sektor { get; set; } = "";
    public string Slogan { get; set; } = "";
    /// <summary>Ana renk (#rrggbb).</summary>
    public string Renk { get; set; } = "#334155";
    public string Ikon { get; set; } = "";
    public string Surum { get; set; } = "";
    /// <summary>Giriş maddeleri: "ikon|metin".</summary>
    public string[] GirisMaddeleri { get; set; } = [];
}

/// <summary>Ekran görüntüsü senaryosu: ad, hedef ("s:sayfa" ya da "r:rapor") ve parametreler.</summary>
public record EkranSenaryosu(string Ad, string Hedef, object? Parametreler);
