namespace CY.Veri;

/// <summary>Saat: bugünün tarihi ve şu anki zaman (yerel).</summary>
public static class Saat
{
    /// <summary>Bugün, saat 00:00.</summary>
    public static DateTime Bugun => DateTime.Today;

    /// <summary>Şu an.</summary>
    public static DateTime Simdi => DateTime.Now;
}
