using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>SQLite veritabanı: `?` parametreli SQL, işlem (transaction) ve kayıt noktası.</summary>
public sealed class Db : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly SqliteConnection _bag;
    private SqliteTransaction? _islem;
    private int _nokta;

    /// <summary>Dosyayı açar (yoksa oluşturur).</summary>
    public Db(string dosya)
    {
        _bag = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString());
        _bag.Open();
        Sorgu("PRAGMA journal_mode = WAL");
        Sorgu("PRAGMA synchronous = NORMAL");
    }

    /// <summary>Bağlantıyı kapatır.</summary>
    public void Dispose() { _islem?.Dispose(); _bag.Dispose(); }

    /// <summary>Tırnak ve ters tırnak dışındaki her `?` numaralı parametreye çevrilir; değerler bağlanır.</summary>
    private SqliteCommand Komut(string sql, object?[]? p)
    {
        var k = _bag.CreateCommand();
        k.Transaction = _islem;
        var sb = new StringBuilder(sql.Length + 16);
        char tirnak = '\0';
        int n = 0;
        foreach (var c in sql)
        {
            if (tirnak != '\0') { if (c == tirnak) tirnak = '\0'; sb.Append(c); continue; }
            if (c is '\'' or '"' or '`') { tirnak = c; sb.Append(c); continue; }
            if (c == '?') { sb.Append("$p").Append(++n); continue; }
            sb.Append(c);
        }
        k.CommandText = sb.ToString();
        p ??= [];
        if (p.Length != n) throw new ArgumentException($"SQL {n} parametre bekliyor, {p.Length} verildi: {sql}");
        for (int i = 0; i < n; i++) k.Parameters.AddWithValue("$p" + (i + 1), Bagla(p[i]));
        return k;
    }

    /// <summary>.NET değerini SQLite değerine çevirir (ondalık → REAL, bayrak → 0/1, tarih → metin).</summary>
    internal static object Bagla(object? d) => d switch
    {
        null => DBNull.Value,
        decimal m => (double)m,
        bool b => b ? 1L : 0L,
        int i => (long)i,
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        Enum e => e.ToString(),
        _ => d,
    };

    private static Kayit Oku(SqliteDataReader r)
    {
        var k = new Kayit();
        for (int i = 0; i < r.FieldCount; i++) k[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
        return k;
    }

    /// <summary>İlk satır (yoksa null).</summary>
    public Kayit? Satir(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        return r.Read() ? Oku(r) : null;
    }

    /// <summary>Tüm satırlar.</summary>
    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var l = new List<Kayit>();
        while (r.Read()) l.Add(Oku(r));
        return l;
    }

    /// <summary>İlk satırın ilk sütunu (yoksa null).</summary>
    public object? Deger(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        var d = k.ExecuteScalar();
        return d is DBNull ? null : d;
    }

    /// <summary>Tek değer metin olarak (yoksa null).</summary>
    public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } d ? Cevir.Metin(d) : null;

    /// <summary>Tek değer tam sayı olarak (yoksa 0).</summary>
    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));

    /// <summary>Tek değer ondalık olarak (yoksa 0).</summary>
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    /// <summary>İlk sütunun tüm değerleri tam sayı olarak.</summary>
    public List<long> KolonTam(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var l = new List<long>();
        while (r.Read()) l.Add(r.IsDBNull(0) ? 0 : Cevir.Tam(r.GetValue(0)));
        return l;
    }

    /// <summary>UPDATE/DELETE/DDL; etkilenen satır sayısı.</summary>
    public int Sorgu(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return k.ExecuteNonQuery();
    }

    /// <summary>Sütunları doğrudan günceller (kanca çalıştırmaz).</summary>
    public int Guncelle(string tablo, Kayit degerler, long id)
    {
        var alanlar = degerler.Keys.Where(a => a != "id").ToList();
        if (alanlar.Count == 0) return 0;
        var p = alanlar.Select(a => degerler[a]).Append(id).ToArray();
        return Sorgu("UPDATE " + Ad(tablo) + " SET " + string.Join(", ", alanlar.Select(a => Ad(a) + " = ?")) + " WHERE `id` = ?", p);
    }

    /// <summary>Satır ekler; yeni id.</summary>
    internal long Ekle(string tablo, Kayit degerler)
    {
        var alanlar = degerler.Keys.Where(a => a != "id").ToList();
        Sorgu("INSERT INTO " + Ad(tablo) + " (" + string.Join(", ", alanlar.Select(Ad)) + ") VALUES (" + string.Join(", ", alanlar.Select(_ => "?")) + ")",
            alanlar.Select(a => degerler[a]).ToArray());
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Tablo/alan adını doğrulayıp ters tırnağa alır.</summary>
    internal static string Ad(string ad) =>
        System.Text.RegularExpressions.Regex.IsMatch(ad, "^[A-Za-z_][A-Za-z0-9_]*$") ? "`" + ad + "`" : throw new Hata("Geçersiz ad: " + ad);

    /// <summary>Gövdeyi tek işlemde çalıştırır; iç içe çağrılar dıştaki işleme katılır. Hata olursa geri alınır.</summary>
    public void Islem(Action govde)
    {
        if (_islem != null) { govde(); return; }
        _islem = _bag.BeginTransaction();
        try { govde(); _islem.Commit(); }
        catch { _islem.Rollback(); throw; }
        finally { _islem.Dispose(); _islem = null; }
    }

    /// <summary>İşlem içinde kayıt noktası: gövde hata verirse yalnız onun yaptıkları geri alınır ve hata yeniden fırlatılır.</summary>
    public void KayitNoktasi(Action govde)
    {
        if (_islem == null) { Islem(() => KayitNoktasi(govde)); return; }
        var ad = "kn" + (++_nokta).ToString(Inv);
        _islem.Save(ad);
        try { govde(); _islem.Release(ad); }
        catch { _islem.Rollback(ad); _islem.Release(ad); throw; }
    }
}
