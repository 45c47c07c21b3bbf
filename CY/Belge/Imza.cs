namespace CY.Belge;

/// <summary>İmza alanı: etiket (ör. "Teslim alan") ve altına yazılacak ad (yoksa boş kalır).</summary>
public record Imza(string Etiket, string? Ad);

/// <summary>Paragraf hizası.</summary>
public enum Hiza
{
    /// <summary>Sola yaslı.</summary>
    Sol,
    /// <summary>Ortalı.</summary>
    Orta,
    /// <summary>Sağa yaslı.</summary>
    Sag
}
