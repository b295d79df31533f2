using System.Windows;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Renk sözcüklerinin (kirmizi, turuncu, sari, yesil, mavi, mor, turkuaz, gri) tema anahtarları ve fırçaları.
/// Her sözcüğün üç fırçası vardır: ana renk, "Zemin" (açık zemin) ve "Metin" (açık zemin üstünde koyu yazı).</summary>
public static class RenkPaleti
{
    /// <summary>Sözcük → (ana, zemin, metin) renkleri.</summary>
    private static readonly Dictionary<string, (string Ana, string Zemin, string Metin)> Renkler = new()
    {
        ["kirmizi"] = ("#DC2626", "#FEE2E2", "#991B1B"),
        ["turuncu"] = ("#EA580C", "#FFEDD5", "#9A3412"),
        ["sari"] = ("#CA8A04", "#FEF9C3", "#854D0E"),
        ["yesil"] = ("#16A34A", "#DCFCE7", "#166534"),
        ["mavi"] = ("#2563EB", "#DBEAFE", "#1E40AF"),
        ["mor"] = ("#7C3AED", "#EDE9FE", "#5B21B6"),
        ["turkuaz"] = ("#0D9488", "#CCFBF1", "#115E59"),
        ["gri"] = ("#6B7280", "#F3F4F6", "#374151"),
    };

    /// <summary>Genel tema fırçaları: sayfa zemini, kart, kenar, yazı, soluk yazı, üzerine gelme.</summary>
    private static readonly (string Anahtar, string Renk)[] Genel =
    [
        ("ZeminBrush", "#F5F6F8"), ("KartBrush", "#FFFFFF"), ("KenarBrush", "#E3E6EB"),
        ("MetinBrush", "#1F2937"), ("SolukMetinBrush", "#6B7280"), ("UzerindeBrush", "#F1F3F6"),
    ];

    /// <summary>SetResourceReference anahtarı: "Renk.mavi", "Renk.maviZemin"; bilinmeyen sözcük gri olur.</summary>
    public static string Anahtar(string renk, string? tur = null) =>
        "Renk." + (Renkler.ContainsKey(renk ?? "") ? renk : "gri") + tur;

    /// <summary>Bütün fırçalar; AccentBrush marka renginden, AccentAcikBrush onun açık tonudur.</summary>
    public static ResourceDictionary Kaynaklar(string markaRengi)
    {
        var s = new ResourceDictionary();
        foreach (var (ad, (ana, zemin, metin)) in Renkler)
        {
            s[Anahtar(ad)] = Firca(Coz(ana));
            s[Anahtar(ad, "Zemin")] = Firca(Coz(zemin));
            s[Anahtar(ad, "Metin")] = Firca(Coz(metin));
        }
        foreach (var (anahtar, renk) in Genel) s[anahtar] = Firca(Coz(renk));
        var marka = Coz(string.IsNullOrWhiteSpace(markaRengi) ? Renkler["mavi"].Ana : markaRengi);
        s["AccentBrush"] = Firca(marka);
        s["AccentAcikBrush"] = Firca(Color.FromRgb(Karis(marka.R), Karis(marka.G), Karis(marka.B)));
        return s;
    }

    private static byte Karis(byte kanal) => (byte)(kanal + (255 - kanal) * 0.88);

    private static Color Coz(string renk) => (Color)ColorConverter.ConvertFromString(renk);

    private static SolidColorBrush Firca(Color c)
    {
        var f = new SolidColorBrush(c);
        f.Freeze();
        return f;
    }
}
