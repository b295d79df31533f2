/*
 * Builds the text and icon elements that the rest of Ui composes. Every piece of text starts in
 * Yazi, which creates a MetinBlogu and applies the size, weight, italic and faded options; Kalin,
 * Ipucu, UstBaslik, Baslik, IkiSatir, Baglanti and ZenginYazi are presets built on it. Icons are
 * looked up by word in Glifler and drawn in the icon font, and Ikon returns null for unknown words
 * so that callers can leave the symbol out. Uyari and Bos combine these pieces into boxes, with
 * colours set as resource references.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Ui
{
    /// <summary>Simge yazı tipi: Segoe Fluent Icons, yoksa Segoe MDL2 Assets (aynı kod noktaları).</summary>
    private static readonly FontFamily IkonFontu = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>Simge sözcüğü → glif.</summary>
    private static readonly Dictionary<string, string> Glifler = new()
    {
        ["alet"] = "\uE90F", ["belge"] = "\uE8A5", ["bilgi"] = "\uE946", ["bina"] = "\uE80F", ["cikis"] = "\uE89B", ["cuzdan"] = "\uE8C7",
        ["daire_carpi"] = "\uEA39", ["duzenle"] = "\uE70F", ["ekle"] = "\uE710", ["excel"] = "\uE9F9", ["filtre"] = "\uE71C",
        ["geri"] = "\uE72B", ["giris"] = "\uE8B5", ["grafik"] = "\uE9D2", ["hesap"] = "\uE8EF", ["ileri"] = "\uE72A",
        ["indir"] = "\uE896", ["izgara"] = "\uE8A9", ["kalkan"] = "\uEA18", ["kapat"] = "\uE711", ["kaydet"] = "\uE74E",
        ["kep"] = "\uE7BE", ["kilit"] = "\uE72E", ["konum"] = "\uE707", ["kopyala"] = "\uE8C8", ["kullanici_ekle"] = "\uE8FA",
        ["kullanicilar"] = "\uE716", ["liste"] = "\uE8FD", ["onay"] = "\uE930", ["para"] = "\uE825", ["pasta"] = "\uEB05",
        ["pdf"] = "\uEA90", ["saat"] = "\uE823", ["saglik"] = "\uE95E", ["sil"] = "\uE74D", ["soru"] = "\uE897",
        ["takvim"] = "\uE787", ["tik"] = "\uE73E", ["uyari"] = "\uE7BA", ["whatsapp"] = "\uE8BD", ["yatak"] = "\uE708",
        ["yazdir"] = "\uE749", ["yenile"] = "\uE72C", ["yuzde"] = "%",
    };

    /// <summary>Simge sözcüğünün glifi; bilinmeyen ya da boş sözcük → null (simge gösterilmez).</summary>
    public static TextBlock? Ikon(string? ikon, double boyut = 14) =>
        ikon != null && Glifler.TryGetValue(ikon, out var g)
            ? new TextBlock { Text = g, FontFamily = IkonFontu, FontSize = boyut, VerticalAlignment = VerticalAlignment.Center }
            : null;

    /// <summary>Metin. ikincil: eğik soluk (boş değer, açıklama); boyut 0: tema boyutu; soluk: soluk renk.</summary>
    public static TextBlock Yazi(string metin, bool ikincil = false, double boyut = 0, bool kalin = false, bool soluk = false)
    {
        // Wrapping is on by default; MetinBlogu switches to a single line once trimming is set.
        var t = new MetinBlogu { Text = metin, TextWrapping = TextWrapping.Wrap };
        // A size of 0 or less leaves the inherited font size in place.
        if (boyut > 0) t.FontSize = boyut;
        if (kalin) t.FontWeight = FontWeights.SemiBold;
        if (ikincil) t.FontStyle = FontStyles.Italic;
        // Secondary and faded text both use SolukMetinBrush, but only secondary text is also
        // italic.
        if (ikincil || soluk) t.SetResourceReference(TextBlock.ForegroundProperty, "SolukMetinBrush");
        return t;
    }

    public static TextBlock Kalin(string metin) => Yazi(metin, false, 0, true);

    /// <summary>Küçük soluk ipucu.</summary>
    public static TextBlock Ipucu(string metin) => Yazi(metin, false, 12, false, true);

    /// <summary>Alt başlık.</summary>
    public static TextBlock UstBaslik(string metin)
    {
        var t = Yazi(metin, false, 14, true);
        t.Margin = new Thickness(0, 4, 0, 0);
        return t;
    }

    /// <summary>Başlık; seviye 1 en büyüğüdür.</summary>
    public static TextBlock Baslik(string metin, int seviye)
    {
        // Level 1 or below is 22 pt bold, level 2 is 18 pt, and any other level is 15 pt, all
        // semibold from Yazi unless made bold here.
        var t = Yazi(metin, false, seviye <= 1 ? 22 : seviye == 2 ? 18 : 15, true);
        if (seviye <= 1) t.FontWeight = FontWeights.Bold;
        return t;
    }

    /// <summary>Üstte kalın satır, altında (varsa) soluk satır.</summary>
    public static FrameworkElement IkiSatir(string ust, string? alt)
    {
        // A 1 px gap separates the bold line from the optional faded line.
        var p = Dikey(1, Kalin(ust));
        if (alt != null) p.Children.Add(Ipucu(alt));
        return p;
    }

    /// <summary>Bağlantı görünümlü, tıklanır metin.</summary>
    public static TextBlock Baglanti(string metin, Action tikla)
    {
        var t = Yazi(metin);
        t.TextDecorations = TextDecorations.Underline;
        t.Cursor = System.Windows.Input.Cursors.Hand;
        t.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        // Marking the event handled stops it bubbling to enclosing elements, so a link inside a
        // clickable card runs only its own action.
        t.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
        return t;
    }

    /// <summary>Parçalı metin: string düz, (string Metin, bool Kalin) ikilisi kalın ya da düz.</summary>
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        // Starts empty so that the added Runs alone make up the content. A value tuple (string,
        // bool) matches the ITuple pattern; any other part, including a tuple of other types, goes
        // through Cevir.Metin. For example "Toplam: " followed by ("12", true) gives plain text,
        // then semibold text.
        var t = Yazi("");
        foreach (var p in parcalar)
            t.Inlines.Add(p is ITuple { Length: 2 } ikili && ikili[0] is string m && ikili[1] is bool k
                ? new Run(m) { FontWeight = k ? FontWeights.SemiBold : FontWeights.Normal }
                : new Run(Cevir.Metin(p)));
        return t;
    }

    /// <summary>Renkli uyarı kutusu; tur: bilgi, uyari, hata, basari.</summary>
    public static FrameworkElement Uyari(string mesaj, string tur = "uyari", string? baslik = null)
    {
        // Any unknown tur falls back to the orange warning style.
        var (renk, ikon) = tur switch
        {
            "bilgi" => ("mavi", "bilgi"),
            "hata" => ("kirmizi", "daire_carpi"),
            "basari" => ("yesil", "onay"),
            _ => ("turuncu", "uyari"),
        };
        // The null-forgiving operator holds because all four icon words chosen above exist in
        // Glifler.
        var simge = Ikon(ikon, 16)!;
        simge.Margin = new Thickness(0, 1, 10, 0);
        simge.VerticalAlignment = VerticalAlignment.Top;
        simge.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk));
        var yazilar = Dikey(2);
        if (baslik != null) yazilar.Children.Add(Kalin(baslik));
        yazilar.Children.Add(Yazi(mesaj));
        // A foreground set on the panel is inherited by its TextBlocks, so the title and the
        // message share the tinted text colour.
        yazilar.SetResourceReference(TextElement.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(yazilar, 1);
        g.Children.Add(simge);
        g.Children.Add(yazilar);
        var kutu = new Border { Child = g, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(12, 10, 12, 10) };
        kutu.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        kutu.SetResourceReference(Border.BorderBrushProperty, RenkPaleti.Anahtar(renk));
        return kutu;
    }

    /// <summary>Boş durum: simge, ileti ve (varsa) düğme, ortada.</summary>
    public static FrameworkElement Bos(string mesaj, string ikon, UIElement? aksiyon = null)
    {
        var p = Dikey(10);
        p.Margin = new Thickness(16, 24, 16, 24);
        p.HorizontalAlignment = HorizontalAlignment.Center;
        // An unknown icon word simply leaves the symbol out.
        if (Ikon(ikon, 32) is { } simge)
        {
            simge.HorizontalAlignment = HorizontalAlignment.Center;
            simge.SetResourceReference(TextBlock.ForegroundProperty, "SolukMetinBrush");
            p.Children.Add(simge);
        }
        var yazi = Yazi(mesaj, false, 0, false, true);
        yazi.TextAlignment = TextAlignment.Center;
        p.Children.Add(yazi);
        // Only a FrameworkElement can be centred; any other UIElement is added as it is.
        if (aksiyon is FrameworkElement f) f.HorizontalAlignment = HorizontalAlignment.Center;
        if (aksiyon != null) p.Children.Add(aksiyon);
        return p;
    }
}

/// <summary>TextBlock; kırpma istenince (TextTrimming) tek satırda kalır.</summary>
public sealed class MetinBlogu : TextBlock
{
    /// <summary>
    /// Overrides TextTrimming's metadata for this type only. Any value other than None turns
    /// wrapping off, so trimmed text shows one line ending in an ellipsis; setting the value back
    /// to None leaves NoWrap in place.
    /// </summary>
    static MetinBlogu() => TextTrimmingProperty.OverrideMetadata(typeof(MetinBlogu), new FrameworkPropertyMetadata(TextTrimming.None,
        (d, e) => { if ((TextTrimming)e.NewValue != TextTrimming.None) ((TextBlock)d).TextWrapping = TextWrapping.NoWrap; }));
}
