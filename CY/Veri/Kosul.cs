namespace CY.Veri;

/// <summary>Listeleme süzgeci: anahtar "alan" ya da "alan işleç" (>=, <=, >, <, !=); dizi değer IN,
/// null IS NULL; ":kullanici", ":bugun", ":±Ngun" değerleri çözülür. Boş süzgeç tüm satırlar.</summary>
public class Kosul : Dictionary<string, object?>
{
    /// <summary>Boş süzgeç.</summary>
    public Kosul() : base(StringComparer.Ordinal) { }
}
