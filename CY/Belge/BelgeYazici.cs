/*
 * Builds one printable HTML page by appending fragments to a single body buffer, in the order the
 * public methods are called. Every piece of caller text goes through BelgeBicim.Bicimle before it
 * is written. Columns and boxes get a separate headless writer made with the private constructor.
 * The caller's callback fills that writer, and only then is its body copied into the parent. Html
 * wraps the body with the head, the title, the inline stylesheet and an optional header. It leaves
 * the body unchanged, so it can be called again.
 */
using System.Globalization;
using System.Text;

namespace CY.Belge;

/// <summary>
/// Yazdırılabilir tek HTML sayfası (A4) kurar. Metin veren her üyede <c>**x**</c> kalın,
/// <c>\n</c> satır sonudur; metin HTML'e kaçırılır (önceden kaçırılmış metin iki kez kaçırılmaz).
/// Sütun ve kutu içerikleri de birer <see cref="BelgeYazici"/>ya yazılır.
/// </summary>
public class BelgeYazici
{
    /// <summary>
    /// Accumulated page body. Inner writers' bodies are copied here only after their callback has
    /// returned.
    /// </summary>
    private readonly StringBuilder _govde = new();
    /// <summary>
    /// Null for inner writers. Html on such a writer gives an empty title and no header.
    /// </summary>
    private readonly string? _baslik;

    /// <summary>Belge; <paramref name="baslik"/> hem sayfa adı hem üst başlıktır.</summary>
    public BelgeYazici(string baslik) => _baslik = baslik;

    /// <summary>İç yazıcı (sütun, kutu): başlıksız, yalnız gövde.</summary>
    private BelgeYazici() { }

    /// <summary>Bitmiş sayfa: baskı stiliyle tam HTML belgesi.</summary>
    public string Html()
    {
        var s = new StringBuilder();
        s.Append("<!DOCTYPE html>\n<html lang=\"tr\">\n<head>\n<meta charset=\"utf-8\">\n");
        s.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        // The title element cannot hold markup, so Duz drops "**" and turns line breaks into
        // spaces.
        s.Append("<title>").Append(BelgeBicim.Duz(_baslik)).Append("</title>\n");
        // The stylesheet constant is inserted as is, not escaped.
        s.Append("<style>").Append(Stil).Append("</style>\n</head>\n<body>\n");
        // A blank or whitespace title writes no header block, but the title element is still
        // written.
        if (!string.IsNullOrWhiteSpace(_baslik))
            s.Append("<header class=\"belge-baslik\"><h1>").Append(BelgeBicim.Bicimle(_baslik)).Append("</h1></header>\n");
        s.Append("<main>\n").Append(_govde).Append("</main>\n</body>\n</html>\n");
        return s.ToString();
    }

    /// <summary>Yan yana iki sütun; her sütun kendi yazıcısına yazılır.</summary>
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        var a = new BelgeYazici();
        var b = new BelgeYazici();
        // Both callbacks run before anything is appended here. If either one throws, this writer's
        // body is left unchanged.
        sol(a);
        sag(b);
        _govde.Append("<div class=\"iki-sutun\">\n<div class=\"sutun\">\n").Append(a._govde)
              .Append("</div>\n<div class=\"sutun\">\n").Append(b._govde).Append("</div>\n</div>\n");
    }

    /// <summary>Başlıklı kutu; her öğe bir paragraf.</summary>
    public void Kutu(string baslik, IEnumerable<string> paragraflar)
    {
        // The box is opened here and closed below. With an empty paragraph list the box holds only
        // its heading.
        KutuAc(baslik);
        foreach (var p in paragraflar) _govde.Append("<p>").Append(BelgeBicim.Bicimle(p)).Append("</p>\n");
        _govde.Append("</section>\n");
    }

    /// <summary>Başlıklı kutu; içeriği verilen yazıcıya yazılır.</summary>
    public void Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        // The content is written first and the box is opened afterwards. A throwing callback
        // therefore leaves no unclosed section in the body.
        var k = new BelgeYazici();
        icerik(k);
        KutuAc(baslik);
        _govde.Append(k._govde).Append("</section>\n");
    }

    /// <summary>
    /// Writes only the opening tag and the heading. Each caller must append the matching
    /// "&lt;/section&gt;" itself.
    /// </summary>
    private void KutuAc(string baslik)
    {
        _govde.Append("<section class=\"kutu\">\n");
        if (!string.IsNullOrWhiteSpace(baslik)) _govde.Append("<h3>").Append(BelgeBicim.Bicimle(baslik)).Append("</h3>\n");
    }

    /// <summary>Etiket – değer tablosu (sol sütun etiket).</summary>
    public void TanimTablosu(IEnumerable<(string, string)> satirlar)
    {
        _govde.Append("<table class=\"tanim\">\n");
        // Both the label and the value are formatted, so "**" and "\n" work in either.
        foreach (var (etiket, deger) in satirlar)
            _govde.Append("<tr><th>").Append(BelgeBicim.Bicimle(etiket)).Append("</th><td>")
                  .Append(BelgeBicim.Bicimle(deger)).Append("</td></tr>\n");
        _govde.Append("</table>\n");
    }

    /// <summary>
    /// Kenarlıklı tablo. <paramref name="sagaYasliSutunlar"/>: sağa yaslanacak (sayısal) sütunların
    /// 0 tabanlı sırası; satır yoksa "Kayıt yok." yazılır. <paramref name="altToplam"/> ve <paramref name="bosMetin"/>
    /// çağıranlarca hep null verilir, kullanılmaz. <paramref name="satirYuksekligi"/>: en küçük satır yüksekliği (px);
    /// elle doldurulacak boş hücrelere yazı payı bırakır.
    /// </summary>
    public void Tablo(IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
                      IEnumerable<int>? sagaYasliSutunlar = null, IReadOnlyList<string>? altToplam = null,
                      string? bosMetin = null, double satirYuksekligi = 0)
    {
        // The headers are materialized once because they are both counted and indexed.
        var bas = basliklar.ToList();
        // A null list gives an empty set. Indices beyond the column count are simply never
        // matched.
        var sag = new HashSet<int>(sagaYasliSutunlar ?? []);
        // The height is formatted with the invariant culture so the separator is a dot. For
        // example, 12.5 gives "height:12.5px", and 0 or less gives a plain row tag.
        var tr = satirYuksekligi > 0
            ? "<tr style=\"height:" + satirYuksekligi.ToString("0.##", CultureInfo.InvariantCulture) + "px\">"
            : "<tr>";

        _govde.Append("<table class=\"tablo\">\n<thead><tr>");
        for (int i = 0; i < bas.Count; i++)
            _govde.Append(sag.Contains(i) ? "<th class=\"sag\">" : "<th>").Append(BelgeBicim.Bicimle(bas[i])).Append("</th>");
        _govde.Append("</tr></thead>\n<tbody>\n");

        // The rows may be a lazy sequence, so emptiness is known only by counting during
        // enumeration.
        int adet = 0;
        foreach (var satir in satirlar)
        {
            adet++;
            _govde.Append(tr);
            // The cell count is the larger of the header count and the row length. With 3 headers,
            // a 2-item row gets an empty third cell, and a 4-item row gets four cells.
            Hucreler(satir, Math.Max(bas.Count, satir.Count), sag);
            _govde.Append("</tr>\n");
        }
        // The colspan is at least 1, so a table with no headers still gets a valid placeholder
        // row.
        if (adet == 0)
            _govde.Append("<tr><td class=\"bos\" colspan=\"").Append(Math.Max(1, bas.Count)).Append("\">")
                  .Append("Kayıt yok.</td></tr>\n");
        _govde.Append("</tbody>\n</table>\n");
    }

    private void Hucreler(IReadOnlyList<string> satir, int sutun, HashSet<int> sag)
    {
        for (int i = 0; i < sutun; i++)
            _govde.Append(sag.Contains(i) ? "<td class=\"sag\">" : "<td>")
                  .Append(i < satir.Count ? BelgeBicim.Bicimle(satir[i]) : "").Append("</td>");
    }

    /// <summary>Sağa yaslı toplamlar; son satır kalın (genel toplam).</summary>
    public void Toplamlar(IEnumerable<(string, string)> satirlar)
    {
        // The rows are listed so the last index is known in advance. An empty list writes an empty
        // table.
        var l = satirlar.ToList();
        _govde.Append("<table class=\"toplamlar\">\n");
        // Only the last row gets class "son" (bold, top rule). A single row is therefore shown as
        // the grand total.
        for (int i = 0; i < l.Count; i++)
            _govde.Append(i == l.Count - 1 ? "<tr class=\"son\"><th>" : "<tr><th>").Append(BelgeBicim.Bicimle(l[i].Item1))
                  .Append("</th><td>").Append(BelgeBicim.Bicimle(l[i].Item2)).Append("</td></tr>\n");
        _govde.Append("</table>\n");
    }

    /// <summary>Küçük puntolu açıklama notu.</summary>
    public void Not(string metin) =>
        _govde.Append("<p class=\"not\">").Append(BelgeBicim.Bicimle(metin)).Append("</p>\n");

    /// <summary>Paragraf; <paramref name="boyut"/> punto (0 = olağan boyut).</summary>
    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, double boyut = 0)
    {
        // Hiza.Sol, or any value other than Orta and Sag, adds no alignment.
        var stil = hiza switch { Hiza.Orta => "text-align:center;", Hiza.Sag => "text-align:right;", _ => "" };
        // A positive size is written in points with invariant formatting. For example, 10.5 gives
        // "font-size:10.5pt;" and 11 gives "11pt;".
        if (boyut > 0) stil += "font-size:" + boyut.ToString("0.##", CultureInfo.InvariantCulture) + "pt;";
        // When no style was built, a bare paragraph tag is used instead of an empty style
        // attribute.
        _govde.Append(stil.Length > 0 ? "<p style=\"" + stil + "\">" : "<p>").Append(BelgeBicim.Bicimle(metin)).Append("</p>\n");
    }

    /// <summary>Bölüm başlığı.</summary>
    public void Bolum(string baslik) =>
        _govde.Append("<h2>").Append(BelgeBicim.Bicimle(baslik)).Append("</h2>\n");

    /// <summary>Yan yana imza alanları: etiket, imza boşluğu, çizginin altında ad.</summary>
    public void Imzalar(IEnumerable<Imza> imzalar)
    {
        _govde.Append("<div class=\"imzalar\">\n");
        // Each signature is a label, then a line div whose top border is the signature line, with
        // the name printed under it.
        foreach (var i in imzalar)
            _govde.Append("<div class=\"imza\"><div class=\"etiket\">").Append(BelgeBicim.Bicimle(i.Etiket))
                  .Append("</div><div class=\"cizgi\">")
                  .Append(string.IsNullOrWhiteSpace(i.Ad) ? "&nbsp;" : BelgeBicim.Bicimle(i.Ad))
                  .Append("</div></div>\n");
        _govde.Append("</div>\n");
    }

    /// <summary>Yalnız etiketli imza alanları (ad elle yazılır).</summary>
    public void Imzalar(IEnumerable<string> etiketler) => Imzalar(etiketler.Select(e => new Imza(e, null)));

    /// <summary>
    /// Print stylesheet for an A4 page. A repeated thead prints the header row on every page, and
    /// break-inside:avoid keeps boxes, rows and the signature block on a single page. On screen the
    /// page is centred at A4 width.
    /// </summary>
    private const string Stil = """

        @page { size: A4; margin: 14mm; }
        * { box-sizing: border-box; }
        html { -webkit-print-color-adjust: exact; print-color-adjust: exact; }
        body { font-family: "Segoe UI", "Noto Sans", Arial, sans-serif; font-size: 10pt; line-height: 1.35; color: #111; margin: 0; }
        @media screen { body { max-width: 210mm; margin: 8mm auto; padding: 0 12mm; } }
        .belge-baslik { border-bottom: 2px solid #111; margin-bottom: 10px; padding-bottom: 4px; }
        h1 { font-size: 16pt; margin: 0; }
        h2 { font-size: 12pt; margin: 14px 0 6px; padding-bottom: 2px; border-bottom: 1px solid #999; break-after: avoid; }
        h3 { font-size: 10.5pt; margin: 0 0 4px; }
        p { margin: 0 0 5px; }
        .iki-sutun { display: grid; grid-template-columns: 1fr 1fr; gap: 10px; margin-bottom: 8px; }
        .iki-sutun > .sutun > .kutu:last-child { margin-bottom: 0; }
        .kutu { border: 1px solid #888; border-radius: 4px; padding: 6px 8px; margin: 0 0 8px; break-inside: avoid; }
        table { border-collapse: collapse; width: 100%; }
        table.tablo { margin: 0 0 8px; }
        table.tablo th, table.tablo td { border: 1px solid #999; padding: 3px 5px; vertical-align: top; text-align: left; }
        table.tablo th { background: #eee; font-weight: 600; }
        table.tablo td.bos { color: #666; text-align: center; }
        table.tablo .sag { text-align: right; white-space: nowrap; }
        thead { display: table-header-group; }
        tr { break-inside: avoid; }
        table.tanim th, table.tanim td { padding: 1px 4px; vertical-align: top; text-align: left; }
        table.tanim th { font-weight: normal; color: #555; width: 34%; white-space: nowrap; }
        table.toplamlar { width: auto; min-width: 45%; margin: 6px 0 8px auto; }
        table.toplamlar th { font-weight: normal; text-align: left; padding: 2px 12px 2px 4px; }
        table.toplamlar td { text-align: right; padding: 2px 4px; white-space: nowrap; }
        table.toplamlar tr.son th, table.toplamlar tr.son td { font-weight: bold; border-top: 2px solid #111; }
        .not { font-size: 8.5pt; color: #444; margin: 6px 0; }
        .imzalar { display: flex; gap: 28px; margin-top: 24px; break-inside: avoid; }
        .imza { flex: 1; text-align: center; }
        .imza .etiket { font-weight: 600; }
        .imza .cizgi { border-top: 1px solid #111; margin-top: 42px; padding-top: 3px; min-height: 1.4em; }

        """;
}
