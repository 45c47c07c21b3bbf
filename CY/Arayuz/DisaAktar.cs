using System.Globalization;
using System.Text;
using CY.Veri;
using Microsoft.Win32;

namespace CY.Arayuz;

/// <summary>Tabloyu CSV dosyasına aktarma (Excel için: UTF-8 BOM, ";" ayırıcı).</summary>
public static class DisaAktar
{
    /// <summary>Türkçe ondalık ayırıcı (binliksiz), kültür verisine bağlı kalmadan.</summary>
    private static readonly NumberFormatInfo TrSayi = new() { NumberDecimalSeparator = ",", NegativeSign = "-" };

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

    /// <summary>Hücre metni: ondalıklar Türkçe virgüllü (binliksiz), tarihler yyyy-MM-dd.</summary>
    private static string Metin(object? h) => h switch
    {
        null => "",
        string m => m,
        bool b => b ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        decimal or double or float => ((IFormattable)h).ToString("0.##########", TrSayi),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => h.ToString() ?? "",
    };

    /// <summary>";", tırnak ya da satır sonu içeren alan tırnağa alınır, içteki tırnaklar ikilenir.</summary>
    private static string Alan(string m) =>
        m.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + m.Replace("\"", "\"\"") + "\"" : m;
}
