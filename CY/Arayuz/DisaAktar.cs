using System.Globalization;
using System.Text;
using CY.Veri;
using Microsoft.Win32;

namespace CY.Arayuz;

/// <summary>Tabloyu CSV dosyasına aktarma (Excel için: UTF-8 BOM, ";" ayırıcı).</summary>
public static class DisaAktar
{
    /// <summary>Kaydetme penceresiyle dosya seçtirir ve tabloyu CSV olarak yazar; yazınca "basari" bildirir.</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, string[] sutunlar, List<IReadOnlyList<object?>> satirlar)
    {
        var pencere = new SaveFileDialog
        {
            Title = baslik,
            FileName = dosyaAdi.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? dosyaAdi : dosyaAdi + ".csv",
            DefaultExt = ".csv",
            Filter = "CSV dosyası (*.csv)|*.csv|Tüm dosyalar (*.*)|*.*",
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (pencere.ShowDialog() != true) return;
        try
        {
            File.WriteAllText(pencere.FileName, Csv(sutunlar, satirlar), new UTF8Encoding(true));
            app.Bildir("basari", baslik + " dışa aktarıldı: " + satirlar.Count + " satır → " + Path.GetFileName(pencere.FileName));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            app.Bildir("hata", "Dosya yazılamadı: " + e.Message);
        }
    }

    /// <summary>CSV metni: başlık satırı ve satırlar, ";" ile ayrılır, CRLF ile biter.</summary>
    internal static string Csv(IReadOnlyList<string> sutunlar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var s = new StringBuilder();
        s.Append(string.Join(";", sutunlar.Select(Alan))).Append("\r\n");
        foreach (var satir in satirlar)
            s.Append(string.Join(";", satir.Select(h => Alan(Metin(h))))).Append("\r\n");
        return s.ToString();
    }

    /// <summary>Hücre metni: metin aynen, tam sayılar değişmez biçimde (çağıran metin ve tam sayı verir).</summary>
    private static string Metin(object? h) => h is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : h?.ToString() ?? "";

    /// <summary>";", tırnak ya da satır sonu içeren alan tırnağa alınır, içteki tırnaklar ikilenir.</summary>
    private static string Alan(string m) =>
        m.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + m.Replace("\"", "\"\"") + "\"" : m;
}
