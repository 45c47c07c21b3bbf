using System.Diagnostics;

namespace CY.Arayuz;

/// <summary>Dış bağlantılar: web, harita, WhatsApp, telefon ve e-posta adresleri varsayılan uygulamayla açılır.</summary>
public static class Ileti
{
    private static readonly string[] Semalar = ["http", "https", "tel", "mailto", "sms", "whatsapp"];

    /// <summary>Adresi işletim sisteminin varsayılan uygulamasıyla açar. Yalnız web, tel:, mailto:, sms: ve
    /// whatsapp: adresleri açılır (veriden gelen bir yol program çalıştıramaz).</summary>
    public static void Baglanti(string adres)
    {
        var a = (adres ?? "").Trim();
        if (!Uri.TryCreate(a, UriKind.Absolute, out var uri) || !Semalar.Contains(uri.Scheme.ToLowerInvariant()))
        {
            Gezgin.Uygulama?.Bildir("hata", "Açılamayan bağlantı: " + a);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(a) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            Gezgin.Uygulama?.Bildir("hata", "Bağlantı açılamadı: " + e.Message);
        }
    }
}
