namespace CY.Veri;

/// <summary>Bir kayıt (satır): alan adı → değer. Olmayan alan null okunur.</summary>
public class Kayit : Dictionary<string, object?>
{
    /// <summary>Boş kayıt.</summary>
    public Kayit() : base(StringComparer.Ordinal) { }

    /// <summary>Başka bir kaydın kopyası.</summary>
    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.Ordinal) { }

    /// <summary>Alan değeri; alan yoksa null.</summary>
    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var d) ? d : null;
        set => base[alan] = value;
    }

    /// <summary>Kayıt numarası (<c>id</c>).</summary>
    public long Id => Cevir.Tam(this["id"]);

    /// <summary>Alan metin olarak (null → boş).</summary>
    public string Metin(string alan) => Cevir.Metin(this[alan]);

    /// <summary>Alan metin olarak; boşsa null.</summary>
    public string? MetinVeyaNull(string alan) => this[alan] is null or "" ? null : Cevir.Metin(this[alan]);

    /// <summary>Alan tam sayı olarak (boş → 0).</summary>
    public long Tam(string alan) => Cevir.Tam(this[alan]);

    /// <summary>Alan ondalık olarak (boş → 0).</summary>
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);

    /// <summary>Alan bayrak olarak (1/true/"1" → true).</summary>
    public bool Bool(string alan) => !Cevir.Bos(this[alan]);

    /// <summary>Sığ kopya.</summary>
    public Kayit Kopya() => new(this);
}
