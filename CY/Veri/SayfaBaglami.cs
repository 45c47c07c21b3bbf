namespace CY.Veri;

/// <summary>Sayfa/rapor bağlamı: parametreler ve yeniden çizim.</summary>
public class SayfaBaglami
{
    private readonly Action _yenile;

    /// <summary>Parametrelerle bağlam; <paramref name="yenile"/> sayfayı yeniden çizer.</summary>
    public SayfaBaglami(Dictionary<string, string?> parametreler, Action yenile)
    {
        Parametreler = parametreler;
        _yenile = yenile;
    }

    /// <summary>Sayfa parametreleri (yenilemede korunur).</summary>
    public Dictionary<string, string?> Parametreler { get; }

    /// <summary>Parametre değeri; yoksa ya da boşsa varsayılan.</summary>
    public string? Al(string anahtar, string? varsayilan = null) =>
        Parametreler.TryGetValue(anahtar, out var d) && !string.IsNullOrEmpty(d) ? d : varsayilan;

    /// <summary>Sayfayı güncel parametrelerle yeniden çizer.</summary>
    public void Yenile() => _yenile();

    /// <summary>Anonim nesnenin özelliklerini değişmez kültürde metin parametrelere çevirir.</summary>
    public static Dictionary<string, string?> Parametrele(object? nesne)
    {
        var p = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (nesne is null) return p;
        foreach (var o in nesne.GetType().GetProperties())
            p[o.Name] = o.GetValue(nesne) is { } d ? Convert.ToString(d, System.Globalization.CultureInfo.InvariantCulture) : null;
        return p;
    }
}
