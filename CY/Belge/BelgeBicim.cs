using System.Text;
using System.Text.RegularExpressions;

namespace CY.Belge;

/// <summary>
/// Belge metni kaçışı ve biçimi. Yazıcıya verilen metinde <c>**x**</c> kalın, <c>\n</c> satır sonudur;
/// kayıttan gelen metin önce <see cref="Kacis"/>tan geçirilir ki içindeki işaretler biçimi bozmasın.
/// </summary>
public static class BelgeBicim
{
    /// <summary>
    /// Metni HTML'e güvenle konacak hale getirir: <c>&amp; &lt; &gt; "</c> ve biçim işareti <c>*</c>
    /// varlık (entity) olarak yazılır; yani verideki "**" kalın yapmaz. null → "".
    /// </summary>
    public static string Kacis(string? metin)
    {
        if (string.IsNullOrEmpty(metin)) return "";
        var s = new StringBuilder(metin.Length + 16);
        foreach (var c in metin)
            s.Append(c switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '*' => "&#42;",
                _ => c.ToString()
            });
        return s.ToString();
    }

    /// <summary>Bir varlığın (&amp;amp;, &amp;#42; …) başı olmayan "&amp;".</summary>
    private static readonly Regex CiplakVe =
        new(@"&(?!(?:[A-Za-z][A-Za-z0-9]{1,31}|#[0-9]{1,7}|#[xX][0-9A-Fa-f]{1,6});)", RegexOptions.CultureInvariant);

    private static readonly Regex Kalin = new(@"\*\*(.*?)\*\*", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Yazıcının tek metin biçimleyicisi: HTML'e kaçırır (önceden kaçırılmış varlıklara dokunmaz,
    /// iki kez kaçırmaz), sonra <c>**x**</c> → &lt;strong&gt;, <c>\n</c> → &lt;br&gt;.
    /// </summary>
    internal static string Bicimle(string? metin)
    {
        var s = KacisYumusak(metin);
        s = Kalin.Replace(s, "<strong>$1</strong>");
        return s.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br>");
    }

    /// <summary>İşaretsiz düz metin (başlık etiketi için): kaçırılır, "**" atılır, satır sonu boşluk olur.</summary>
    internal static string Duz(string? metin) =>
        KacisYumusak(metin).Replace("**", "").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>Kaçış; ancak zaten bir varlık başlatan "&amp;" yeniden kaçırılmaz.</summary>
    private static string KacisYumusak(string? metin)
    {
        if (string.IsNullOrEmpty(metin)) return "";
        return CiplakVe.Replace(metin, "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }
}
