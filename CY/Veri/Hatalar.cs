namespace CY.Veri;

/// <summary>İş kuralı hatası: kullanıcıya gösterilen iletiyle kaydı durdurur.</summary>
public class Hata : Exception
{
    /// <summary>İletiyle hata.</summary>
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Zorunlu alan hatası: alan → ileti.</summary>
public class DogrulamaHatasi : Hata
{
    /// <summary>Alan → ileti.</summary>
    public IReadOnlyDictionary<string, string> Hatalar { get; }

    /// <summary>Alan hatalarıyla doğrulama hatası.</summary>
    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar)
        : base("Eksik ya da hatalı alanlar: " + string.Join("; ", hatalar.Values)) => Hatalar = hatalar;
}

/// <summary>Kaydetme seçenekleri.</summary>
public class KaydetSecenek
{
    /// <summary>Bildirim gösterilmez.</summary>
    public bool Sessiz { get; set; }
    /// <summary>Değişiklik işlem kaydına yazılır.</summary>
    public bool Denetim { get; set; } = true;
    /// <summary>Sessiz, denetimli seçenek.</summary>
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}
