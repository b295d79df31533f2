/*
 * Builds the WPF elements that display data: definition lists, stat cards, pill badges, clickable
 * list rows, progress bars and donut charts. Each method returns a new element tree made from the
 * text helpers Yazi, Ipucu, Dikey and Yatay in the other part of Ui. Colours are never fixed
 * brushes; they are resource references to keys that RenkPaleti.Anahtar builds from a colour name
 * and an optional variant such as "Zemin" or "Metin". Status values get their colour from the
 * read-only SecimRenkleri table, and nothing else is shared between calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Ui
{
    /// <summary>İki sütunlu etiket / değer listesi; değer metin ya da hazır bileşen olabilir, null "—" gösterir.</summary>
    public static FrameworkElement TanimListesi(params (string Etiket, object? Deger)[] satirlar)
    {
        // Two columns: labels size to their content but are capped at 220 px, so a long label
        // wraps instead of pushing the values aside, and values take the rest of the width.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MaxWidth = 220 });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < satirlar.Length; i++)
        {
            // One auto-height row per pair, so a wrapping value grows only its own row; an empty
            // array yields an empty grid.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var etiket = Yazi(satirlar[i].Etiket, false, 0, false, true);
            etiket.Margin = new Thickness(0, 0, 16, 8);
            // A ready UIElement is placed as given; any other value becomes text through
            // Cevir.Metin, and when Cevir.Bos reports it empty a dash is shown, so the cell is
            // never blank.
            var deger = satirlar[i].Deger as UIElement ?? Yazi(Cevir.Bos(satirlar[i].Deger) ? "—" : Cevir.Metin(satirlar[i].Deger));
            // The left-aligned Border keeps a supplied control from stretching across the whole
            // value column.
            var hucre = new Border { Child = deger, Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
            Grid.SetRow(etiket, i);
            Grid.SetRow(hucre, i);
            Grid.SetColumn(hucre, 1);
            g.Children.Add(etiket);
            g.Children.Add(hucre);
        }
        return g;
    }

    /// <summary>
    /// Each key becomes a label and each value a cell, in enumeration order, through the tuple
    /// overload.
    /// </summary>
    public static FrameworkElement TanimListesi(IEnumerable<KeyValuePair<string, object>> satirlar) =>
        TanimListesi(satirlar.Select(kv => (kv.Key, (object?)kv.Value)).ToArray());

    /// <summary>Gösterge kutucuğu: başlık, büyük değer, (varsa) alt satır ve renkli simge; tikla verilmişse tıklanır.</summary>
    public static FrameworkElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null, Action? tikla = null)
    {
        // The title is 12.5 pt and faded, the value 22 pt semibold, and the optional footnote goes
        // beneath them.
        var yazilar = Dikey(2, Yazi(baslik, false, 12.5, false, true), Yazi(deger, false, 22, true));
        if (alt != null) yazilar.Children.Add(Ipucu(alt));
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(yazilar);
        // For a null or unknown icon word Ikon returns null, so the card gets no icon box and the
        // text column fills the width.
        if (Ikon(ikon, 18) is { } simge)
        {
            simge.HorizontalAlignment = HorizontalAlignment.Center;
            // The glyph uses the full colour while its 38 px box uses the "Zemin" variant of the
            // same name, which gives a tinted square behind a stronger symbol.
            simge.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk));
            var kutu = new Border { Child = simge, Width = 38, Height = 38, CornerRadius = new CornerRadius(9), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10, 0, 0, 0) };
            kutu.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
            Grid.SetColumn(kutu, 1);
            g.Children.Add(kutu);
        }
        var kart = Kart(g);
        // Only cards given a callback become clickable; "KartBrush" is passed to Tiklanir as a
        // resource key.
        if (tikla != null) Tiklanir(kart, tikla, "KartBrush");
        return kart;
    }

    /// <summary>Hap biçimli etiket; vurgulu ise önünde renkli nokta (canlı durum).</summary>
    public static FrameworkElement Rozet(string metin, string renk, bool vurgulu = false)
    {
        var yazi = Yazi(metin, false, 12, true);
        // Badges stay on one line, so a long value widens the pill rather than breaking it.
        yazi.TextWrapping = TextWrapping.NoWrap;
        yazi.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
        var ic = Yatay(5);
        // The dot is added before the text, so on highlighted badges it sits on the left.
        if (vurgulu)
        {
            var nokta = new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
            nokta.SetResourceReference(Shape.FillProperty, RenkPaleti.Anahtar(renk));
            ic.Children.Add(nokta);
        }
        ic.Children.Add(yazi);
        var b = new Border
        {
            Child = ic, CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
        // Text uses the "Metin" variant and the background the "Zemin" variant of the same colour
        // name.
        b.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        return b;
    }

    /// <summary>Seçim değerinin rengi: olumlu yeşil, bekleyen sarı, süren mavi, dikkat turuncu, olumsuz kırmızı, kapanmış gri.</summary>
    private static readonly Dictionary<string, string> SecimRenkleri = new[]
    {
        ("yesil", "aktif odendi onayli imzalandi tamamlandi giris gonderildi bildirildi dondu kapandi"),
        ("sari", "bekliyor taslak kismi talep kuyrukta acik atandi"),
        ("mavi", "islemde disarida"),
        ("turuncu", "cikis bakimda kapanis_sonrasi izin_donus_gecikmesi"),
        ("kirmizi", "gecikti reddedildi feshedildi kara_liste izinsiz_gece_cikisi"),
    }.SelectMany(x => x.Item2.Split(' ').Select(d => (d, Renk: x.Item1))).ToDictionary(x => x.d, x => x.Renk);

    /// <summary>Seçim alanı değerinin etiketi (app.Goster), değere uyan renkte; boş değer "—".</summary>
    public static FrameworkElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger)
    {
        // The colour is looked up with the raw value string, while the label comes from
        // app.Goster. For example "odendi" maps to "yesil" whatever text it displays as; a value
        // missing from SecimRenkleri is grey, and an empty one shows a grey dash.
        var d = Cevir.Metin(deger);
        return d.Length == 0 ? Rozet("—", "gri") : Rozet(app.Goster(varlik, alan, deger), SecimRenkleri.GetValueOrDefault(d, "gri"));
    }

    /// <summary>Tıklanır liste satırı: solda renk şeridi, başlık ve alt satır, sağda rozet.</summary>
    public static FrameworkElement ListeOgesi(string baslik, string alt, string renk, UIElement sag, Action tikla)
    {
        // The 4 px strip has no fixed height, so it stretches to the row and marks the item with
        // its colour.
        var serit = new Border { Width = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 10, 0) };
        serit.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk));
        var yazilar = IkiSatir(baslik, alt);
        var sagKutu = new Border { Child = sag, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var g = new Grid();
        // The strip and the right-hand box size to their content and the text gets the star
        // column, so a long title wraps before it can push the badge out.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(yazilar, 1);
        Grid.SetColumn(sagKutu, 2);
        g.Children.Add(serit);
        g.Children.Add(yazilar);
        g.Children.Add(sagKutu);
        var b = new Border { Child = g, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(8) };
        b.SetResourceReference(Border.BorderBrushProperty, "KenarBrush");
        // The whole bordered row is the click target.
        Tiklanir(b, tikla, "KartBrush");
        return b;
    }

    /// <summary>İlerleme çubuğu; oran 0-1.</summary>
    public static FrameworkElement IlerlemeCubugu(double oran, string renk, double yukseklik)
    {
        // NaN becomes 0 and values outside 0–1 are clamped, so neither star width below can be
        // negative.
        oran = double.IsNaN(oran) ? 0 : Math.Clamp(oran, 0, 1);
        var g = new Grid { Height = yukseklik };
        // The split is proportional: oran 0.3 gives star widths 0.3 and 0.7, so the fill takes 30%
        // of whatever width the bar receives.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - oran, GridUnitType.Star) });
        // A corner radius of half the height rounds the ends.
        var ray = new Border { CornerRadius = new CornerRadius(yukseklik / 2) };
        ray.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar("gri", "Zemin"));
        // The grey track spans both columns; the fill has no column set, so it sits in column 0
        // and is drawn over the track because it is added later.
        Grid.SetColumnSpan(ray, 2);
        var dolu = new Border { CornerRadius = new CornerRadius(yukseklik / 2) };
        dolu.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk));
        g.Children.Add(ray);
        g.Children.Add(dolu);
        return g;
    }

    /// <summary>
    /// Slice colours in order; the index is taken modulo the length, so a ninth slice reuses the
    /// first colour.
    /// </summary>
    private static readonly string[] DilimRenkleri = ["sari", "turuncu", "kirmizi", "mor", "mavi", "turkuaz", "yesil", "gri"];

    /// <summary>Halka grafik: dilimler yaylarla çizilir, ortada merkez metni ve alt yazı, yanında dilim açıklamaları.</summary>
    public static FrameworkElement HalkaGrafik(IEnumerable<(string Etiket, double Deger)> dilimler, string merkez, string? alt)
    {
        // The ring is 132 px across with a 16 px stroke centred on radius r = 58 around m = 66, so
        // its outer edge reaches the canvas edge.
        const double boy = 132, kalinlik = 16, r = (boy - kalinlik) / 2, m = boy / 2;
        var liste = dilimler.ToList();
        // Negative values count as zero, both in the total and in each share.
        var toplam = liste.Sum(d => Math.Max(0, d.Deger));
        var tuval = new Canvas { Width = boy, Height = boy };
        var aciklama = Dikey(6);
        aciklama.VerticalAlignment = VerticalAlignment.Center;
        // Converts an angle in degrees to a point on the ring's centre line; because WPF's y axis
        // points down, larger angles move clockwise.
        Point Nokta(double aci) => new(m + r * Math.Cos(aci * Math.PI / 180), m + r * Math.Sin(aci * Math.PI / 180));
        // Slices start at -90 degrees, the top of the ring.
        double bas = -90;
        for (var i = 0; i < liste.Count; i++)
        {
            var renk = RenkPaleti.Anahtar(DilimRenkleri[i % DilimRenkleri.Length]);
            var pay = toplam > 0 ? Math.Max(0, liste[i].Deger) / toplam : 0;
            // A share of practically the whole total is drawn as a full Ellipse, because an arc
            // whose start and end coincide draws nothing. The 132 px Ellipse with its stroke
            // inside its bounds has its centre line at the same radius, 58.
            if (pay >= 0.9999)
            {
                var halka = new Ellipse { Width = boy, Height = boy, StrokeThickness = kalinlik };
                halka.SetResourceReference(Shape.StrokeProperty, renk);
                tuval.Children.Add(halka);
            }
            else if (pay > 0)
            {
                // Example: values 3 and 1 give shares 0.75 and 0.25; the first arc runs from -90
                // to 180 and, being over half, is flagged as the large arc, and the second runs
                // from 180 to 270.
                var son = bas + pay * 360;
                var sekil = new PathFigure { StartPoint = Nokta(bas), IsClosed = false };
                sekil.Segments.Add(new ArcSegment(Nokta(son), new Size(r, r), 0, pay > 0.5, SweepDirection.Clockwise, true));
                var yol = new System.Windows.Shapes.Path { Data = new PathGeometry([sekil]), StrokeThickness = kalinlik };
                yol.SetResourceReference(Shape.StrokeProperty, renk);
                tuval.Children.Add(yol);
                // Only drawn slices advance the start angle, so zero slices take no room on the
                // ring.
                bas = son;
            }
            var nokta = new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
            nokta.SetResourceReference(Shape.FillProperty, renk);
            // Every slice gets a legend entry, zero ones included, showing its share as a
            // percentage formatted by Tr.SayiKisa.
            aciklama.Children.Add(Yatay(6, nokta, Yazi(liste[i].Etiket, false, 12.5), Yazi("%" + Tr.SayiKisa(pay * 100, 0), false, 12.5, false, true)));
        }
        var orta = Dikey(0, Yazi(merkez, false, 16, true));
        if (alt != null) orta.Children.Add(Ipucu(alt));
        // The cast holds because both possible children come from Yazi and Ipucu, which return
        // TextBlocks.
        foreach (TextBlock t in orta.Children) { t.TextAlignment = TextAlignment.Center; t.HorizontalAlignment = HorizontalAlignment.Center; }
        orta.HorizontalAlignment = HorizontalAlignment.Center;
        orta.VerticalAlignment = VerticalAlignment.Center;
        // 132 − 2·16 − 8 = 92 px keeps the centre text inside the ring's 100 px hole.
        orta.MaxWidth = boy - 2 * kalinlik - 8;
        // The canvas and the centre text share one grid cell, so the text is laid over the ring.
        var halkaAlan = new Grid { Width = boy, Height = boy };
        halkaAlan.Children.Add(tuval);
        halkaAlan.Children.Add(orta);
        return Yatay(20, halkaAlan, aciklama);
    }
}
