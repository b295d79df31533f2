using System.Globalization;
using System.Text;

namespace CY.Belge;

/// <summary>Paragraf hizası.</summary>
public enum Hiza { Sol, Orta, IkiYana }

/// <summary>Yan yana bilgi kutularından biri; null satırlar atlanır.</summary>
public sealed record KutuIcerigi(string Baslik, IReadOnlyList<string?> Satirlar);

/// <summary>İmza bloğu: rol, ad (boşsa çizgi) ve alt yazı.</summary>
public sealed record Imza(string Rol, string? Ad = null, string? AltYazi = null);

/// <summary>Belge metninin hafif işaretlemesi: **kalın**; \ kaçış karakteridir.</summary>
public static class BelgeBicim
{
    /// <summary>Kullanıcı metnini işaretlemeden korur: yalnız * ve \ kaçırılır (HTML kodlamasını yazıcı yapar).</summary>
    public static string Kacis(string metin) => metin.Replace("\\", "\\\\").Replace("*", "\\*");

    /// <summary>İşaretli metni HTML'e çevirir: her karakter kodlanır, **…** &lt;strong&gt; olur; kapanmayan ** düz kalır.</summary>
    public static string Html(string? metin)
    {
        var s = metin ?? "";
        var sb = new StringBuilder(s.Length + 16);
        var acik = -1;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length) Kodla(sb, s[++i]);
            else if (s[i] == '*' && i + 1 < s.Length && s[i + 1] == '*')
            {
                i++;
                if (acik < 0) { acik = sb.Length; sb.Append("<strong>"); }
                else { acik = -1; sb.Append("</strong>"); }
            }
            else Kodla(sb, s[i]);
        }
        if (acik >= 0) sb.Remove(acik, 8).Insert(acik, "**");
        return sb.ToString();
    }

    private static void Kodla(StringBuilder sb, char c) => sb.Append(c switch
    {
        '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '\n' => "<br>", '\r' => "",
        _ => c.ToString(),
    });

    /// <summary>Punto değerini CSS için biçimler.</summary>
    internal static string Pt(double x) => x.ToString("0.##", CultureInfo.InvariantCulture) + "pt";
}
