using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Türkçe gösterim: tarih, para, sayı, telefon, yazıyla tutar ve kısa ad.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>Kültür verisinden bağımsız Türkçe sayı biçimi: "." binlik, "," ondalık.</summary>
    internal static readonly NumberFormatInfo Sayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    /// <summary>'dd.MM.yyyy'; boş → "", çözülemeyen metin olduğu gibi.</summary>
    public static string TarihBicim(object? tarih) => Bicimle(tarih, "dd.MM.yyyy");

    /// <summary>'dd.MM.yyyy HH:mm'; boş → "", çözülemeyen metin olduğu gibi.</summary>
    public static string TarihSaatBicim(object? zaman) => Bicimle(zaman, "dd.MM.yyyy HH:mm");

    private static string Bicimle(object? x, string kalip) =>
        Cevir.Tarih(x) is { } t ? t.ToString(kalip, Inv) : Cevir.Metin(x);

    /// <summary>'yyyy-MM-dd' tarihine gün (ya da "year") ekler.</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        var t = Cevir.Tarih(tarih) ?? throw new FormatException("Tarih çözülemedi: " + tarih);
        return (birim == "year" ? t.AddYears(miktar) : t.AddDays(miktar)).ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>"1.234,50 ₺": iki ondalık; simge boşsa işaretsiz.</summary>
    public static string ParaBicim(object? tutar, string? simge = "₺") =>
        SayiBicim(Cevir.Ondalik(tutar), 2) + (string.IsNullOrEmpty(simge) ? "" : " " + simge);

    /// <summary>En çok <paramref name="basamak"/> ondalığa yuvarlar, sondaki sıfırları atar (9,53; 20).</summary>
    public static string SayiKisa(object? sayi, int basamak) =>
        Math.Round(Cevir.Ondalik(sayi), basamak, MidpointRounding.AwayFromZero)
            .ToString(basamak > 0 ? "#,0." + new string('#', basamak) : "#,0", Sayi);

    /// <summary>Sabit ondalıklı, binlik ayraçlı sayı.</summary>
    public static string SayiBicim(decimal sayi, int basamak) =>
        Math.Round(sayi, basamak, MidpointRounding.AwayFromZero).ToString("N" + basamak, Sayi);

    /// <summary>"0532 123 45 67"; 10 haneye baştaki 0 eklenir, başka metin olduğu gibi kalır.</summary>
    public static string TelefonBicim(string? tel)
    {
        var h = new string((tel ?? "").Where(char.IsAsciiDigit).ToArray());
        if (h.Length == 10) h = "0" + h;
        return h.Length == 11 && h[0] == '0' ? $"{h[..4]} {h[4..7]} {h[7..9]} {h[9..]}" : tel ?? "";
    }

    private static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    private static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    private static readonly string[] Binler = ["", "bin", "milyon", "milyar", "trilyon"];

    /// <summary>Tutarın yazıyla söylenişi: "bin beş yüz Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        var kurus = (long)Math.Round(Math.Abs(tutar) * 100, MidpointRounding.AwayFromZero);
        var lira = Sayiyla(kurus / 100);
        return (lira.Length > 0 ? lira : "sıfır") + " Türk lirası" + (kurus % 100 > 0 ? " " + Sayiyla(kurus % 100) + " kuruş" : "");
    }

    private static string Sayiyla(long n)
    {
        var parcalar = new List<string>();
        for (var i = 0; n > 0; i++, n /= 1000)
        {
            var g = (int)(n % 1000);
            if (g == 0) continue;
            var yuz = (g / 100) switch { 0 => "", 1 => "yüz", var y => Birler[y] + " yüz" };
            var uc = g == 1 && i == 1 ? "" : string.Join(" ", new[] { yuz, Onlar[g / 10 % 10], Birler[g % 10] }.Where(s => s.Length > 0));
            parcalar.Insert(0, (uc + " " + Binler[i]).Trim());
        }
        return string.Join(" ", parcalar);
    }

    /// <summary>Türkçe küçük harf (I → ı, İ → i).</summary>
    public static string TrKucuk(string s) => s.Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    private const string Turkce = "çğıöşüâîûÇĞİIÖŞÜÂÎÛ", Ascii = "cgiosuaiucgiiosuaiu";

    /// <summary>ASCII kısa ad: Türkçe harfler sadeleşir, küçülür, diğer karakterler tek <paramref name="ayirici"/> olur.</summary>
    public static string KisaAdYap(string metin, string ayirici)
    {
        var sb = new StringBuilder();
        var ayir = false;
        foreach (var h in metin)
        {
            var i = Turkce.IndexOf(h);
            var c = char.ToLowerInvariant(i >= 0 ? Ascii[i] : h);
            if (!char.IsAsciiLetterOrDigit(c)) { ayir = sb.Length > 0; continue; }
            if (ayir) { sb.Append(ayirici); ayir = false; }
            sb.Append(c);
        }
        return sb.ToString();
    }
}
