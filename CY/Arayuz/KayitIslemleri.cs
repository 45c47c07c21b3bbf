using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kayıt işlemlerinin ortak yardımcıları: hatayı kullanıcıya bildirerek çalıştırma ve değişiklik duyurusu.</summary>
public static class KayitIslemleri
{
    /// <summary>Bir tablonun kaydı değişti (tablo, id; id 0 = belirsiz). Açık liste ekranları yeniden yüklenir.</summary>
    public static event Action<string, long>? Degisti;

    /// <summary>İşlemi çalıştırır; <see cref="DogrulamaHatasi"/> ya da <see cref="Hata"/> olursa
    /// "hata" bildirimi gösterip false döner.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (DogrulamaHatasi e)
        {
            var ek = e.Hatalar.Values.Where(m => !e.Message.Contains(m, StringComparison.Ordinal)).ToList();
            app.Bildir("hata", ek.Count == 0 ? e.Message : e.Message + "\n" + string.Join("\n", ek));
            return false;
        }
        catch (Hata e)
        {
            app.Bildir("hata", e.Message);
            return false;
        }
    }

    /// <summary>Tablonun değiştiğini duyurur; o tablonun açık listeleri yeniden yüklenir.</summary>
    public static void Duyur(string tablo, long id = 0) => Degisti?.Invoke(tablo, id);
}
