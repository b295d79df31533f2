/*
 * Builds a printable document as HTML, one fragment per call, appending each to Govde in the order
 * the methods are called. Text arguments pass through BelgeBicim.Html, which encodes them and
 * turns **…** into bold. Nested content such as framed boxes and columns is written into a
 * throwaway instance and spliced in as finished HTML. BelgeYazici adds the style sheet, the header
 * block and the page orientation, and wraps the body into one complete page.
 */
using System.Text;
using static CY.Belge.BelgeBicim;

namespace CY.Belge;

/// <summary>Belge içeriği: her çağrı gövdeye HTML ekler. Metinler işaretli metindir (BelgeBicim.Html).</summary>
public class BelgeIcerigi
{
    /// <summary>
    /// Holds the body HTML in call order; BelgeYazici reads it when it assembles the page.
    /// </summary>
    protected readonly StringBuilder Govde = new();

    /// <summary>
    /// Each fragment is placed on its own line of the output.
    /// </summary>
    private void Ekle(string html) => Govde.Append(html).Append('\n');

    /// <summary>
    /// Runs the writer against a fresh instance and returns that instance's HTML, so nested content
    /// is built without touching this body.
    /// </summary>
    private static string Ic(Action<BelgeIcerigi> yaz)
    {
        var ic = new BelgeIcerigi();
        yaz(ic);
        return ic.Govde.ToString();
    }

    /// <summary>
    /// The title is encoded through Html, while ic is inserted as already-built HTML.
    /// </summary>
    private static string KutuHtml(string baslik, string ic, string sinif = "kutu") =>
        $"<div class=\"{sinif}\"><div class=\"kutu-baslik\">{Html(baslik)}</div>{ic}</div>";

    /// <summary>
    /// Null lines are dropped, and each remaining line becomes its own div, encoded and with its
    /// bold markup applied.
    /// </summary>
    private static string Satirlar(IEnumerable<string?> satirlar) =>
        string.Concat(satirlar.Where(s => s != null).Select(s => $"<div>{Html(s)}</div>"));

    /// <summary>Yan yana bilgi kutuları.</summary>
    public void Kutular(params KutuIcerigi[] kutular) =>
        Ekle("<div class=\"kutular\">" + string.Concat(kutular.Select(k => KutuHtml(k.Baslik, Satirlar(k.Satirlar)))) + "</div>");

    /// <summary>Başlıklı satır kutusu; null satırlar atlanır.</summary>
    public void Kutu(string baslik, IEnumerable<string?> satirlar) => Ekle(KutuHtml(baslik, Satirlar(satirlar)));

    /// <summary>Çerçeveli kutu, içi verilen yazıcıyla doldurulur (çerçeve kesim çizgisidir).</summary>
    public void Kutu(string baslik, Action<BelgeIcerigi> icerik) => Ekle(KutuHtml(baslik, Ic(icerik), "kutu kesim"));

    /// <summary>Etiket / değer tablosu, satır başına sutun çift.</summary>
    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar, int sutun = 1)
    {
        // Each pair becomes a th/td cell couple.
        var hucreler = satirlar.Select(s => $"<th>{Html(s.Etiket)}</th><td>{Html(s.Deger)}</td>").ToList();
        var sb = new StringBuilder("<table class=\"tanim\">");
        // Example: 5 pairs with sutun 2 give rows at i = 0, 2 and 4; the last row holds one pair
        // plus max(0, 4+2−5) = 1 empty couple, so every row has the same number of cells.
        for (var i = 0; i < hucreler.Count; i += sutun)
            sb.Append("<tr>").Append(string.Concat(hucreler.Skip(i).Take(sutun)))
              .Append(string.Concat(Enumerable.Repeat("<th></th><td></td>", Math.Max(0, i + sutun - hucreler.Count)))).Append("</tr>");
        Ekle(sb.Append("</table>").ToString());
    }

    /// <summary>Bölüm başlığı.</summary>
    public void Bolum(string baslik) => Ekle($"<h2>{Html(baslik)}</h2>");

    /// <summary>Tablo: sagaHizali sayısal sütunlar, toplamSatiri alt satır, genislikler sütun yüzdeleri,
    /// satirYuksekligi elle yazmaya yetecek satır yüksekliği (pt).</summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IReadOnlyCollection<int>? sagaHizali = null,
        IReadOnlyList<string>? toplamSatiri = null, IReadOnlyList<double>? genislikler = null, double? satirYuksekligi = null)
    {
        // Cells whose column index appears in sagaHizali get the "sag" class, which Stil renders
        // right-aligned and unwrapped.
        string Hucre(string etiket, int i, string? s) =>
            $"<{etiket}{(sagaHizali?.Contains(i) == true ? " class=\"sag\"" : "")}>{Html(s)}</{etiket}>";
        // Every row gets exactly basliklar.Count cells: shorter rows are padded with empty cells
        // and values beyond the header count are dropped.
        string Satir(string etiket, IReadOnlyList<string> s, string stil = "") =>
            $"<tr{stil}>" + string.Concat(Enumerable.Range(0, basliklar.Count).Select(i => Hucre(etiket, i, i < s.Count ? s[i] : ""))) + "</tr>";

        // The height style applies to body rows only, not to the header or the totals row.
        var stil = satirYuksekligi is { } y ? $" style=\"height:{Pt(y)}\"" : "";
        var sb = new StringBuilder("<table class=\"tablo\">");
        // Widths are written in the invariant culture, so the CSS always gets a decimal point; for
        // example 12.5 becomes width:12.5%.
        if (genislikler != null)
            sb.Append("<colgroup>").Append(string.Concat(genislikler.Select(g => $"<col style=\"width:{g.ToString(System.Globalization.CultureInfo.InvariantCulture)}%\">"))).Append("</colgroup>");
        // The header goes in thead, which Stil displays as a table-header-group so that it repeats
        // on each printed page.
        sb.Append("<thead>").Append(Satir("th", basliklar)).Append("</thead><tbody>");
        foreach (var s in satirlar) sb.Append(Satir("td", s, stil));
        sb.Append("</tbody>");
        // Totals go in tfoot, which Stil renders semibold on a light background.
        if (toplamSatiri != null) sb.Append("<tfoot>").Append(Satir("td", toplamSatiri)).Append("</tfoot>");
        Ekle(sb.Append("</table>").ToString());
    }

    /// <summary>Sağa yaslı toplamlar bloğu.</summary>
    public void Toplamlar(params (string Etiket, string Deger)[] satirlar) =>
        Ekle("<table class=\"toplamlar\">" + string.Concat(satirlar.Select(s => $"<tr><th>{Html(s.Etiket)}</th><td>{Html(s.Deger)}</td></tr>")) + "</table>");

    /// <summary>Küçük puntolu not.</summary>
    public void Not(string metin) => Ekle($"<p class=\"not\">{Html(metin)}</p>");

    /// <summary>Paragraf: hiza, küçük punto, punto büyüklüğü.</summary>
    public void Paragraf(string metin, Hiza hiza = Hiza.IkiYana, bool kucuk = false, double? boyut = null) =>
        Ekle($"<p class=\"{hiza switch { Hiza.Sol => "sol", Hiza.Orta => "orta", _ => "iki" }}{(kucuk ? " kucuk" : "")}\""
            + (boyut is { } b ? $" style=\"font-size:{Pt(b)}\"" : "") + $">{Html(metin)}</p>");

    /// <summary>İmza blokları (yalnız roller).</summary>
    public void Imzalar(params string[] roller) => Imzalar(roller.Select(r => new Imza(r)).ToArray());

    /// <summary>İmza blokları: rol, imza çizgisi, ad ve alt yazı.</summary>
    public void Imzalar(params Imza[] imzalar) =>
        Ekle("<div class=\"imzalar\">" + string.Concat(imzalar.Select(i =>
            $"<div class=\"imza\"><div class=\"rol\">{Html(i.Rol)}</div><div class=\"cizgi\"></div><div>{Html(i.Ad)}</div>"
            + (i.AltYazi != null ? $"<div class=\"alt\">{Html(i.AltYazi)}</div>" : "") + "</div>")) + "</div>");

    /// <summary>Dikey boşluk (pt).</summary>
    public void Bosluk(double yukseklik) => Ekle($"<div style=\"height:{Pt(yukseklik)}\"></div>");

    /// <summary>Sayfa sonu.</summary>
    public void SayfaSonu() => Ekle("<div class=\"sayfa-sonu\"></div>");

    /// <summary>İki sütun.</summary>
    public void IkiSutun(Action<BelgeIcerigi> sol, Action<BelgeIcerigi> sag) =>
        Ekle($"<div class=\"iki-sutun\"><div>{Ic(sol)}</div><div>{Ic(sag)}</div></div>");

    /// <summary>SVG metnini olduğu gibi gömer, yüksekliğe ölçekler (pt).</summary>
    public void Svg(string svg, double yukseklik) => Ekle($"<div class=\"svg\" style=\"height:{Pt(yukseklik)}\">{svg}</div>");
}

/// <summary>Belgenin kendisi: başlık bilgisi ve gövdeden tek HTML sayfası (A4, yatay ya da dikey).</summary>
public sealed class BelgeYazici(string baslik, string? altBaslik, string? firma, string? belgeNo, DateTime tarih, bool yatay) : BelgeIcerigi
{
    /// <summary>
    /// A raw, non-interpolated string, so the CSS braces are literal; {YON} is a placeholder that
    /// Html() replaces with landscape or portrait.
    /// </summary>
    private const string Stil = """
        @page { size: A4 {YON}; margin: 14mm 12mm; }
        * { box-sizing: border-box; }
        body { font-family: "Segoe UI", "Segoe UI Symbol", "DejaVu Sans", "Noto Sans", Arial, sans-serif; font-size: 10pt; color: #111; margin: 0; line-height: 1.35; }
        header { display: flex; justify-content: space-between; align-items: flex-end; border-bottom: 1.5pt solid #222; padding-bottom: 4pt; margin-bottom: 10pt; }
        header .firma { font-weight: 600; font-size: 11pt; } header h1 { font-size: 15pt; margin: 2pt 0 0; } header .alt, header .tarih { color: #444; font-size: 9pt; } header .tarih { text-align: right; }
        h2 { font-size: 11.5pt; margin: 12pt 0 4pt; border-bottom: 0.6pt solid #999; padding-bottom: 2pt; page-break-after: avoid; }
        p { margin: 4pt 0; } p.sol { text-align: left; } p.orta { text-align: center; } p.iki { text-align: justify; }
        p.kucuk, p.not { font-size: 8.5pt; } p.not { color: #444; }
        .kutular, .iki-sutun { display: flex; gap: 8pt; margin: 6pt 0; page-break-inside: avoid; } .kutular > .kutu, .iki-sutun > div { flex: 1; min-width: 0; }
        .kutu { border: 0.8pt solid #555; border-radius: 3pt; padding: 5pt 7pt; margin: 6pt 0; page-break-inside: avoid; } .kutular > .kutu { margin: 0; }
        .kutu.kesim { border-style: dashed; } .kutu-baslik { font-weight: 600; font-size: 9pt; color: #333; margin-bottom: 3pt; }
        table { border-collapse: collapse; width: 100%; margin: 4pt 0 8pt; } tr { page-break-inside: avoid; } thead { display: table-header-group; }
        th, td { padding: 3pt 5pt; vertical-align: top; text-align: left; }
        table.tablo th, table.tablo td { border: 0.6pt solid #999; } table.tablo th { background: #eee; } table.tablo tfoot td { font-weight: 600; background: #f4f4f4; }
        table.tanim th { width: 1%; white-space: nowrap; color: #444; font-weight: 600; } table.tanim td, table.tanim th { border-bottom: 0.4pt solid #ddd; }
        table.toplamlar { width: auto; margin-left: auto; } table.toplamlar th { font-weight: normal; color: #444; text-align: right; } table.toplamlar td { text-align: right; font-weight: 600; }
        .sag { text-align: right; white-space: nowrap; }
        .imzalar { display: flex; gap: 16pt; margin-top: 22pt; page-break-inside: avoid; } .imza { flex: 1; text-align: center; }
        .imza .rol { font-weight: 600; } .imza .cizgi { border-bottom: 0.6pt solid #333; height: 34pt; margin-bottom: 3pt; } .imza .alt { font-size: 8pt; color: #555; }
        .sayfa-sonu { page-break-after: always; break-after: page; }
        .svg svg { height: 100%; width: auto; max-width: 100%; display: block; margin: 0 auto; }
        """;

    public bool Yatay => yatay;

    /// <summary>Tam HTML sayfası: başlıkta firma, belge adı, alt başlık ve tarih.</summary>
    public string Html() =>
        $"<!DOCTYPE html>\n<html lang=\"tr\"><head><meta charset=\"utf-8\"><title>{BelgeBicim.Html(baslik)}</title><style>\n{Stil.Replace("{YON}", yatay ? "landscape" : "portrait")}\n</style></head><body>\n"
        + $"<header><div><div class=\"firma\">{BelgeBicim.Html(firma)}</div><h1>{BelgeBicim.Html(baslik)}</h1>"
        + (string.IsNullOrEmpty(altBaslik) ? "" : $"<div class=\"alt\">{BelgeBicim.Html(altBaslik)}</div>")
        + $"</div><div class=\"tarih\">{(string.IsNullOrEmpty(belgeNo) ? "" : "No: " + BelgeBicim.Html(belgeNo) + "<br>")}{tarih:dd.MM.yyyy}</div></header>\n"
        + Govde + "</body></html>";
}
