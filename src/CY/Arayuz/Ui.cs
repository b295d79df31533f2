/*
 * Builds WPF layout pieces as static factories: stacks, cards, fixed-column and balanced grids,
 * 12-column forms, segment bars and tabs whose content is built on demand. Colors are attached
 * with SetResourceReference, so a swapped resource dictionary recolors the pieces that are already
 * built. The factories only create elements and add children; sizing happens later in the WPF
 * layout pass, inside two custom panels. AralikliYigin inserts a fixed gap between visible
 * children, so children added after construction are spaced too. IzgaraPaneli picks a column count
 * from the available width and HucreTaban, can balance rows, and stretches every cell in a row to
 * that row's tallest cell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Sayfaların, raporların ve panoların kurulduğu WPF bileşenleri. Renkler RenkPaleti anahtarlarından
/// (SetResourceReference) gelir; simgeler tek bir simge yazı tipinin glifleridir.</summary>
public static partial class Ui
{
    /// <summary>Dikey yığın; öğeler arasında <paramref name="aralik"/> piksel boşluk (sonradan eklenenler dahil).</summary>
    public static StackPanel Dikey(double aralik, params UIElement[] ogeler) => Yigin(Orientation.Vertical, aralik, ogeler);

    /// <summary>Yatay satır; öğeler arasında <paramref name="aralik"/> piksel boşluk.</summary>
    public static StackPanel Yatay(double aralik, params UIElement[] ogeler) => Yigin(Orientation.Horizontal, aralik, ogeler);

    /// <summary>
    /// Uses AralikliYigin instead of per-child margins, so the gap is applied at layout time and
    /// collapsed children take neither space nor a gap.
    /// </summary>
    private static StackPanel Yigin(Orientation yon, double aralik, UIElement[] ogeler)
    {
        var p = new AralikliYigin { Orientation = yon, Aralik = aralik };
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    /// <summary>Kart: başlık ve alt yazı solda, başlık içeriği (düğme, rozet) sağda, altında içerik.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null, string? altBaslik = null)
    {
        // The card frame is always built, and background and border follow the KartBrush and
        // KenarBrush resources.
        var kart = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(16) };
        kart.SetResourceReference(Border.BackgroundProperty, "KartBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "KenarBrush");
        // With no title, subtitle or action, the content becomes the only child, so no header grid
        // and no 12px header margin appear.
        if (baslik == null && aksiyon == null && altBaslik == null) { kart.Child = icerik; return kart; }
        // The header grid has a star column for the texts and an auto column for the action, so
        // the action keeps its natural width and the texts take what is left.
        var ust = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        ust.ColumnDefinitions.Add(new ColumnDefinition());
        ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var yazilar = Dikey(2);
        if (baslik != null) yazilar.Children.Add(Yazi(baslik, false, 15, true));
        if (altBaslik != null) yazilar.Children.Add(Ipucu(altBaslik));
        ust.Children.Add(yazilar);
        if (aksiyon != null)
        {
            // Top alignment keeps the action level with the title when a subtitle makes the text
            // column taller.
            var sag = new Border { Child = aksiyon, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(sag, 1);
            ust.Children.Add(sag);
        }
        // The gap is 0 because the header's 12px bottom margin already separates it from the
        // content.
        kart.Child = Dikey(0, ust, icerik);
        return kart;
    }

    /// <summary>Başlıklı bölüm (kayıt ayrıntısı ekleri).</summary>
    public static FrameworkElement Bolum(string baslik, UIElement icerik) => Dikey(8, UstBaslik(baslik), icerik);

    /// <summary>Sabit sütunlu ızgara; hücre <paramref name="hucreTaban"/> pikselden darsa sütun sayısı azalır.</summary>
    public static FrameworkElement Izgara(IEnumerable<UIElement> ogeler, int sutun = 2, double bosluk = 12, double hucreTaban = 0) =>
        IzgaraKur(ogeler, sutun, bosluk, hucreTaban, false);

    /// <summary>Dengeli kutucuk ızgarası: satırlar eşit dolar (4 öğe → 4×1 ya da 2×2).</summary>
    public static FrameworkElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double bosluk = 12, double hucreTaban = 160) =>
        IzgaraKur(ogeler, sutun, bosluk, hucreTaban, true);

    private static IzgaraPaneli IzgaraKur(IEnumerable<UIElement> ogeler, int sutun, double bosluk, double hucreTaban, bool dengeli)
    {
        // Sutun is kept at least 1 because IzgaraPaneli.SutunSayisi clamps to the range 1..Sutun
        // and divides by the column count; a value of 0 would break both.
        var p = new IzgaraPaneli { Sutun = Math.Max(1, sutun), Bosluk = bosluk, HucreTaban = hucreTaban, Dengeli = dengeli };
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    /// <summary>Oranlı (yıldız) sütunlar, aralarında 16 piksel.</summary>
    public static Grid Kolonlar(params (UIElement Oge, double Oran)[] kolonlar)
    {
        var g = new Grid();
        // Items take the even column indices and 16px spacer columns sit between them; for 3 items
        // the columns are star, 16, star, 16, star, with items at 0, 2 and 4.
        for (var i = 0; i < kolonlar.Length; i++)
        {
            if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(kolonlar[i].Oran, GridUnitType.Star) });
            Grid.SetColumn(kolonlar[i].Oge, i * 2);
            g.Children.Add(kolonlar[i].Oge);
        }
        return g;
    }

    /// <summary>12 sütunluk form; her alan genişliği kadar sütun kaplar, satır dolunca alttan devam eder.</summary>
    public static FrameworkElement Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar) =>
        Form(alanlar.Select(a => (a.Alan, (int)a.Genislik)).ToArray());

    /// <summary>12 sütunluk form; alanlar 1-12 sütun kaplar.</summary>
    public static FrameworkElement Form(params (UIElement Alan, int Sutun)[] alanlar)
    {
        // The negative margin cancels the cells' 6px side padding and 10px bottom padding, so the
        // outer edges of the form line up with the content around it.
        var g = new Grid { Margin = new Thickness(-6, 0, -6, -10) };
        for (var i = 0; i < 12; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = 0, sutun = 0;
        foreach (var (alan, genislik) in alanlar)
        {
            // A width outside 1..12 is clamped, so 0 takes one column and 20 takes a full row.
            var kapla = Math.Clamp(genislik, 1, 12);
            // A field that would pass column 12 starts a new row. With widths 6, 4, 4: the first
            // field sits at column 0 and the second at column 6, ending at 10. The third would end
            // at 14, so it moves to row 1, column 0.
            if (sutun + kapla > 12) { satir++; sutun = 0; }
            // A row definition is added only when a row starts at column 0, so the first field
            // creates row 0 and an empty field list leaves the grid with no rows.
            if (sutun == 0) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Bottom alignment lines up the editors in a row even when their labels or help texts
            // differ in height.
            var hucre = new Border { Child = alan, Padding = new Thickness(6, 0, 6, 10), VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetRow(hucre, satir);
            Grid.SetColumn(hucre, sutun);
            Grid.SetColumnSpan(hucre, kapla);
            g.Children.Add(hucre);
            sutun += kapla;
        }
        return g;
    }

    /// <summary>Bölmeli seçim çubuğu; seçili bölme vurgulu, tıklanınca Tikla çalışır.</summary>
    public static FrameworkElement Segment(params (string Etiket, bool Secili, Action Tikla)[] ogeler) =>
        Segment((IEnumerable<(string, bool, Action)>)ogeler);

    public static FrameworkElement Segment(IEnumerable<(string Etiket, bool Secili, Action Tikla)> ogeler)
    {
        var satir = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (etiket, secili, tikla) in ogeler)
        {
            // The selected segment's text is bold and takes KartBrush, so it reads against the
            // AccentBrush background set just below.
            var yazi = Yazi(etiket, false, 0, secili);
            yazi.SetResourceReference(TextBlock.ForegroundProperty, secili ? "KartBrush" : "MetinBrush");
            var bolme = new Border { Child = yazi, Padding = new Thickness(12, 5, 12, 5), CornerRadius = new CornerRadius(6) };
            if (secili) bolme.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            // A selected segment passes no background key, so Tiklanir leaves its accent
            // background alone and adds no hover swap; it still runs its action when clicked.
            Tiklanir(bolme, tikla, secili ? null : "KartBrush");
            satir.Children.Add(bolme);
        }
        var cerceve = new Border { Child = satir, Padding = new Thickness(3), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        cerceve.SetResourceReference(Border.BackgroundProperty, "KartBrush");
        cerceve.SetResourceReference(Border.BorderBrushProperty, "KenarBrush");
        return cerceve;
    }

    /// <summary>Sekmeler; her sekmenin içeriği ilk gösterildiğinde kurulur.</summary>
    public static TabControl Sekmeler(params (string Baslik, Func<UIElement> Icerik)[] sekmeler)
    {
        var tc = new TabControl { Padding = new Thickness(0, 12, 0, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        foreach (var (baslik, icerik) in sekmeler)
            tc.Items.Add(new TabItem { Header = baslik, Tag = icerik, Padding = new Thickness(12, 5, 12, 5) });
        void Kur()
        {
            // Content is built only while it is still null, so each tab's factory runs at most
            // once and the result is kept on later visits.
            if (tc.SelectedItem is TabItem { Content: null, Tag: Func<UIElement> kur } t) t.Content = kur();
        }
        // SelectionChanged bubbles up from selectors inside tab content, such as ComboBox and
        // ListBox, so only events raised by this TabControl itself build a tab.
        tc.SelectionChanged += (_, e) => { if (e.OriginalSource == tc) Kur(); };
        // If no tab is selected on load, the first one is selected; Kur then builds whichever tab
        // is current. A repeated Loaded does not rebuild, because Kur skips a tab whose content is
        // already set.
        tc.Loaded += (_, _) => { if (tc.SelectedIndex < 0 && tc.Items.Count > 0) tc.SelectedIndex = 0; Kur(); };
        return tc;
    }

    /// <summary>Tıklanınca eylemi çalıştırır; zemin verilmişse üzerine gelinince UzerindeBrush'a geçer.</summary>
    private static void Tiklanir(Border b, Action tikla, string? zemin)
    {
        b.Cursor = Cursors.Hand;
        // Marking the event handled keeps an enclosing clickable element from also reacting to the
        // same click.
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
        // With no background key the border keeps its current background and gets no hover effect.
        if (zemin == null) return;
        b.SetResourceReference(Border.BackgroundProperty, zemin);
        b.MouseEnter += (_, _) => b.SetResourceReference(Border.BackgroundProperty, "UzerindeBrush");
        b.MouseLeave += (_, _) => b.SetResourceReference(Border.BackgroundProperty, zemin);
    }
}

/// <summary>Öğeleri arasında sabit boşluk bırakan StackPanel; gizli öğeler boşluk almaz.</summary>
public sealed class AralikliYigin : StackPanel
{
    public double Aralik { get; set; }

    private bool Dikey => Orientation == Orientation.Vertical;

    protected override Size MeasureOverride(Size kisit)
    {
        // Children get unbounded length along the stacking axis and the panel's limit across it,
        // as StackPanel does.
        var ic = Dikey ? new Size(kisit.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, kisit.Height);
        double uzun = 0, genis = 0;
        var adet = 0;
        foreach (UIElement c in InternalChildren)
        {
            // Measure is called on every child, collapsed ones included, before the skip.
            c.Measure(ic);
            if (c.Visibility == Visibility.Collapsed) continue;
            // The gap is added before every visible child except the first. With heights 20, 30
            // and 10 and Aralik 8, the length is 20, then 58, then 76.
            uzun += (Dikey ? c.DesiredSize.Height : c.DesiredSize.Width) + (adet++ > 0 ? Aralik : 0);
            genis = Math.Max(genis, Dikey ? c.DesiredSize.Width : c.DesiredSize.Height);
        }
        // Length and cross size trade places for a horizontal stack.
        return Dikey ? new Size(genis, uzun) : new Size(uzun, genis);
    }

    protected override Size ArrangeOverride(Size alan)
    {
        double konum = 0;
        var adet = 0;
        foreach (UIElement c in InternalChildren)
        {
            // Collapsed children are arranged to an empty rect and do not move the position
            // forward.
            if (c.Visibility == Visibility.Collapsed) { c.Arrange(new Rect()); continue; }
            if (adet++ > 0) konum += Aralik;
            var boy = Dikey ? c.DesiredSize.Height : c.DesiredSize.Width;
            // Each child gets the full cross extent and its measured size along the stacking axis.
            c.Arrange(Dikey ? new Rect(0, konum, alan.Width, boy) : new Rect(konum, 0, boy, alan.Height));
            konum += boy;
        }
        return alan;
    }
}

/// <summary>Izgara paneli: en çok Sutun sütun; hücre HucreTaban'dan darsa sütun azalır; Dengeli ise satırlar eşit dolar.
/// Bir satırdaki hücreler aynı yüksekliğe uzar.</summary>
public sealed class IzgaraPaneli : Panel
{
    public int Sutun { get; set; } = 2;
    public double Bosluk { get; set; } = 12;
    public double HucreTaban { get; set; }
    public bool Dengeli { get; set; }

    /// <summary>
    /// Only visible children take part in counting and placing cells.
    /// </summary>
    private List<UIElement> Gorunen() => InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

    /// <summary>
    /// The result depends on both the width and the item count, so measure and arrange each work it
    /// out from the size they are given.
    /// </summary>
    private int SutunSayisi(double genislik, int adet)
    {
        var s = Sutun;
        if (HucreTaban > 0 && !double.IsInfinity(genislik))
            s = Math.Clamp((int)((genislik + Bosluk) / (HucreTaban + Bosluk)), 1, Sutun);
        if (Dengeli && adet > 0)
        {
            // Balancing keeps the row count but spreads the items evenly. For 5 items and 4
            // columns: rows = 2, then columns = 3, so the layout is 3+2 instead of 4+1. For 4
            // items and 3 columns: rows = 2, columns = 2, giving 2×2.
            var satir = (adet + s - 1) / s;
            s = (adet + satir - 1) / satir;
        }
        return Math.Max(1, s);
    }

    /// <summary>
    /// The width minus the gaps is shared equally; for 700, 4 columns and Bosluk 12 that is (700 -
    /// 36) / 4 = 166. Under unbounded width a cell is HucreTaban wide, or unbounded when HucreTaban
    /// is 0.
    /// </summary>
    private double HucreGenisligi(double genislik, int s) =>
        double.IsInfinity(genislik) ? (HucreTaban > 0 ? HucreTaban : double.PositiveInfinity) : Math.Max(0, (genislik - Bosluk * (s - 1)) / s);

    protected override Size MeasureOverride(Size kisit)
    {
        var ogeler = Gorunen();
        var s = SutunSayisi(kisit.Width, ogeler.Count);
        var hg = HucreGenisligi(kisit.Width, s);
        // Every child, collapsed ones included, is measured at the cell width with unbounded
        // height.
        foreach (UIElement c in InternalChildren) c.Measure(new Size(hg, double.PositiveInfinity));
        if (ogeler.Count == 0) return new Size();
        // Each chunk of s children is one row, and its height is that of its tallest child.
        var satirlar = ogeler.Chunk(s).Select(r => r.Max(c => c.DesiredSize.Height)).ToList();
        // When the cell width is unbounded, the widest child's width sets the column width.
        var genislik = (double.IsInfinity(hg) ? ogeler.Max(c => c.DesiredSize.Width) : hg) * s + Bosluk * (s - 1);
        return new Size(genislik, satirlar.Sum() + Bosluk * (satirlar.Count - 1));
    }

    protected override Size ArrangeOverride(Size alan)
    {
        var ogeler = Gorunen();
        // Columns and cell width are recomputed from the final width, which can differ from the
        // width given at measure.
        var s = SutunSayisi(alan.Width, ogeler.Count);
        var hg = HucreGenisligi(alan.Width, s);
        double y = 0;
        foreach (var satir in ogeler.Chunk(s))
        {
            var boy = satir.Max(c => c.DesiredSize.Height);
            // Each cell is placed at j × (cell width + gap) and gets the full row height, so all
            // cells in a row come out the same height.
            for (var j = 0; j < satir.Length; j++) satir[j].Arrange(new Rect(j * (hg + Bosluk), y, hg, boy));
            y += boy + Bosluk;
        }
        return alan;
    }
}
