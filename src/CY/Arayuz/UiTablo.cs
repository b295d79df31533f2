/*
 * Builds a table as a single WPF Grid: a header row, one row per data record, an optional bold
 * total row, or a message when there is no data. Each row gets a full-width Border added before
 * its cells, so it sits beneath them; it draws the bottom rule and later the hover and selection
 * colors. Mouse handlers on the grid find the row from the pointer's Y position using
 * RowDefinition offsets instead of wiring each cell. The string overload converts header texts to
 * TabloSutunu and forwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Ui
{
    /// <summary>
    /// Parses column width strings such as "*", "2*", "Auto" or "120" into GridLength.
    /// </summary>
    private static readonly GridLengthConverter GenislikCevirici = new();

    /// <summary>Tablo: başlık satırı, satırlar (metin ya da olduğu gibi yerleşen bileşen hücreleri), kalın toplam satırı.
    /// satirTiklaninca ve secimDegisti verilen sıradaki satır numarasını alır; secimDegisti ve satirSec tıklanan satırı
    /// vurgular. altToplam toplamı ayrı zeminli alt bant yapar. Satır yoksa boş metni (bosMesaj) görünür.</summary>
    public static FrameworkElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? toplamSatiri = null, Action<int>? satirTiklaninca = null, string? bosMesaj = null,
        bool altToplam = false, Action<int>? secimDegisti = null, bool satirSec = false)
    {
        var s = sutunlar.ToList();
        var veri = satirlar.Select(r => r.ToList()).ToList();
        var g = new Grid { Background = Brushes.Transparent };
        foreach (var c in s)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)GenislikCevirici.ConvertFromInvariantString(c.Genislik)!, MinWidth = c.MinGenislik });
        // The span is at least 1, so row backgrounds and the empty message still get a column span
        // when no columns are given.
        var sutunSayisi = Math.Max(1, s.Count);

        // Adds the row definition and the row's background Border. Because it is added before that
        // row's cells, it draws underneath them.
        Border SatirZemini(int satir, string? zemin)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var z = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
            z.SetResourceReference(Border.BorderBrushProperty, "KenarBrush");
            if (zemin != null) z.SetResourceReference(Border.BackgroundProperty, zemin);
            else z.Background = Brushes.Transparent;
            Grid.SetRow(z, satir);
            Grid.SetColumnSpan(z, sutunSayisi);
            g.Children.Add(z);
            return z;
        }

        void Hucre(int satir, int sutun, object? deger, bool baslik, bool kalin)
        {
            var c = s[sutun];
            UIElement? icerik = deger as UIElement;
            // A UIElement is placed as it is, and any other value becomes text. Values for which
            // Cevir.NullVeyaBos is true leave the cell empty.
            if (icerik == null && !Cevir.NullVeyaBos(deger))
            {
                var metin = Cevir.Metin(deger);
                var t = baslik ? Yazi(metin, false, 12, true, true) : Yazi(metin, false, 0, kalin);
                // A Kirp column cuts long text with an ellipsis and shows the full text as a
                // tooltip.
                if (c.Kirp) { t.TextTrimming = TextTrimming.CharacterEllipsis; t.ToolTip = metin; }
                icerik = t;
            }
            if (icerik == null) return;
            if (icerik is FrameworkElement f)
            {
                if (c.Sag) f.HorizontalAlignment = HorizontalAlignment.Right;
                f.VerticalAlignment = VerticalAlignment.Center;
            }
            var kutu = new Border { Child = icerik, Padding = new Thickness(8, baslik ? 6 : 7, 8, baslik ? 6 : 7) };
            Grid.SetRow(kutu, satir);
            Grid.SetColumn(kutu, sutun);
            g.Children.Add(kutu);
        }

        SatirZemini(0, null);
        for (var j = 0; j < s.Count; j++) Hucre(0, j, s[j].Baslik, true, false);

        // With no data, the message spans all columns in row 1 with no bottom rule. The early
        // return means no mouse handlers are attached, so callbacks never fire.
        if (veri.Count == 0)
        {
            SatirZemini(1, null).BorderThickness = new Thickness(0);
            var bosYazi = Yazi(bosMesaj ?? "Kayıt yok.", true);
            bosYazi.Margin = new Thickness(8, 14, 8, 14);
            bosYazi.TextAlignment = TextAlignment.Center;
            Grid.SetRow(bosYazi, 1);
            Grid.SetColumnSpan(bosYazi, sutunSayisi);
            g.Children.Add(bosYazi);
            return g;
        }

        // Index i in zeminler is data row i, placed at grid row i + 1. The total row is not in
        // this list, so it is never highlighted, selected or clicked.
        var zeminler = new List<Border>();
        for (var i = 0; i < veri.Count; i++)
        {
            zeminler.Add(SatirZemini(i + 1, null));
            // Extra values past the column count are ignored, and short rows leave their last
            // cells empty.
            for (var j = 0; j < Math.Min(veri[i].Count, s.Count); j++) Hucre(i + 1, j, veri[i][j], false, false);
        }
        if (toplamSatiri != null)
        {
            var satir = veri.Count + 1;
            var z = SatirZemini(satir, altToplam ? RenkPaleti.Anahtar("gri", "Zemin") : null);
            // The total row gets a 2px top rule, or a 1px rule above a gray band when altToplam is
            // set.
            z.BorderThickness = new Thickness(0, altToplam ? 1 : 2, 0, 0);
            var toplam = toplamSatiri.ToList();
            for (var j = 0; j < Math.Min(toplam.Count, s.Count); j++) Hucre(satir, j, toplam[j], false, true);
        }

        var secilir = secimDegisti != null || satirSec;
        if (!secilir && satirTiklaninca == null) return g;
        int secili = -1, uzerinde = -1;
        // Selection wins over hover, and a row with neither goes transparent; an index out of
        // range, such as -1, does nothing.
        void Boya(int i)
        {
            if (i < 0 || i >= zeminler.Count) return;
            if (i == secili) zeminler[i].SetResourceReference(Border.BackgroundProperty, "AccentAcikBrush");
            else if (i == uzerinde) zeminler[i].SetResourceReference(Border.BackgroundProperty, "UzerindeBrush");
            else zeminler[i].Background = Brushes.Transparent;
        }
        // Returns the data row under the pointer, or -1 for the header, the total row or a point
        // outside every row.
        int SatirBul(MouseEventArgs e)
        {
            var y = e.GetPosition(g).Y;
            for (var i = 0; i < zeminler.Count; i++)
            {
                var rd = g.RowDefinitions[i + 1];
                if (y >= rd.Offset && y < rd.Offset + rd.ActualHeight) return i;
            }
            return -1;
        }
        if (satirTiklaninca != null) g.Cursor = Cursors.Hand;
        g.MouseMove += (_, e) =>
        {
            var i = SatirBul(e);
            // Only the rows that lost and gained the hover are repainted.
            if (i == uzerinde) return;
            var eski = uzerinde;
            uzerinde = i;
            Boya(eski);
            Boya(i);
        };
        g.MouseLeave += (_, _) => { var eski = uzerinde; uzerinde = -1; Boya(eski); };
        g.MouseLeftButtonUp += (_, e) =>
        {
            var i = SatirBul(e);
            if (i < 0) return;
            // A click first moves the selection and calls secimDegisti, then calls
            // satirTiklaninca; clicking the selected row again calls both callbacks again.
            if (secilir)
            {
                var eski = secili;
                secili = i;
                Boya(eski);
                Boya(i);
                secimDegisti?.Invoke(i);
            }
            satirTiklaninca?.Invoke(i);
        };
        return g;
    }

    /// <summary>Sütunları yalnız başlık metni olan tablo ("Tutar:sag" sağa hizalı).</summary>
    public static FrameworkElement Tablo(IEnumerable<string> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? toplamSatiri = null, Action<int>? satirTiklaninca = null, string? bosMesaj = null,
        bool altToplam = false, Action<int>? secimDegisti = null, bool satirSec = false) =>
        Tablo(sutunlar.Select(x => (TabloSutunu)x), satirlar, toplamSatiri, satirTiklaninca, bosMesaj, altToplam, secimDegisti, satirSec);
}
