/*
 * Builds form inputs. Each factory creates a GirdiAlani subclass, loads the starting value into
 * its editor, then calls Kur to stack the label, the editor and an optional help text; callers
 * read the typed Deger or SeciliDeger property later. Buttons share one lazily built, sealed
 * template whose colors come from resource keys through TemplateBinding. SecimGirdisi runs either
 * as a plain ComboBox or as a type-to-filter TextBox with a popup list, and in search mode keeps
 * the chosen item apart from the typed text. SayiGirdisi accepts either decimal separator and
 * rewrites its text when it loses focus.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Ui
{
    /// <summary>
    /// Cache for the shared button template; it is null until the first button is built.
    /// </summary>
    private static ControlTemplate? _butonSablonu;

    /// <summary>Düz düğme şablonu: yuvarlak köşeli zemin, üzerine gelince ve basınca koyulaşan örtü, pasifken soluk.</summary>
    private static ControlTemplate ButonSablonu()
    {
        // The template is built once and reused by every Buton.
        if (_butonSablonu != null) return _butonSablonu;
        var kok = new FrameworkElementFactory(typeof(Grid));
        var zemin = new FrameworkElementFactory(typeof(Border));
        zemin.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // TemplateBinding passes each button's own Background, BorderBrush and BorderThickness
        // into the shared template, so one template serves every style.
        zemin.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        zemin.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        zemin.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        // The overlay is named so the triggers below can target it. It sits between the background
        // and the content, and because it is not hit-testable, clicks go to the button even when
        // the overlay is painted.
        var ortu = new FrameworkElementFactory(typeof(Border), "ortu");
        ortu.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        ortu.SetValue(UIElement.IsHitTestVisibleProperty, false);
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        // The button's Padding becomes the margin of the content presenter.
        icerik.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        kok.AppendChild(zemin);
        kok.AppendChild(ortu);
        kok.AppendChild(icerik);
        var s = new ControlTemplate(typeof(Button)) { VisualTree = kok };
        Trigger Tetik(DependencyProperty p, object deger, DependencyProperty hedef, object yeni, string? ad = null) =>
            new() { Property = p, Value = deger, Setters = { new Setter(hedef, yeni, ad) } };
        // Hover lays a black overlay at alpha 0x14, and pressing lays one at 0x28. The pressed
        // trigger is added later, so it wins while both conditions are true.
        s.Triggers.Add(Tetik(UIElement.IsMouseOverProperty, true, Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x14, 0, 0, 0)), "ortu"));
        s.Triggers.Add(Tetik(ButtonBase.IsPressedProperty, true, Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x28, 0, 0, 0)), "ortu"));
        // This setter names no target, so a disabled button fades as a whole to opacity 0.45.
        s.Triggers.Add(Tetik(UIElement.IsEnabledProperty, false, UIElement.OpacityProperty, 0.45));
        s.Seal();
        return _butonSablonu = s;
    }

    /// <summary>Düğme. stil: ana, ikincil, hayalet, tehlike, basari; ikon: simge sözcüğü ya da null.</summary>
    public static Button Buton(string metin, string stil, string? ikon, Action tikla)
    {
        // Each style maps to background, foreground and border resource keys. An unknown style
        // falls back to the bordered card look, and hayalet has no background key, so it stays
        // Transparent.
        var (zemin, yazi, kenar) = stil switch
        {
            "ana" => ("AccentBrush", "KartBrush", null),
            "tehlike" => (RenkPaleti.Anahtar("kirmizi"), "KartBrush", null),
            "basari" => (RenkPaleti.Anahtar("yesil"), "KartBrush", null),
            "hayalet" => ((string?)null, "AccentBrush", (string?)null),
            _ => ("KartBrush", "MetinBrush", "KenarBrush"),
        };
        var ic = Yatay(6);
        // The icon is added only when Ikon returns an element; an empty text leaves an icon-only
        // button.
        if (Ikon(ikon) is { } simge) ic.Children.Add(simge);
        if (metin.Length > 0) ic.Children.Add(new TextBlock { Text = metin, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
        var b = new Button
        {
            Content = ic, Template = ButonSablonu(), Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand,
            BorderThickness = new Thickness(kenar == null ? 0 : 1), Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
        if (zemin != null) b.SetResourceReference(Control.BackgroundProperty, zemin);
        if (kenar != null) b.SetResourceReference(Control.BorderBrushProperty, kenar);
        // The foreground key is set on the button, and the text inside inherits it.
        b.SetResourceReference(Control.ForegroundProperty, yazi);
        b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>Tek satırlık metin kutusu; yerTutucu boşken soluk görünür.</summary>
    public static MetinGirdisi Metin(string? etiket, string? deger = null, string? yerTutucu = null)
    {
        var g = new MetinGirdisi();
        g.Kutu.Text = deger ?? "";
        // The text is set before YerTutuculu runs, so the placeholder starts hidden when a value
        // is already present.
        g.Kur(etiket, false, YerTutuculu(g.Kutu, yerTutucu), null);
        return g;
    }

    /// <summary>Çok satırlı metin kutusu.</summary>
    public static MetinGirdisi UzunMetin(string? etiket, string? deger = null)
    {
        var g = new MetinGirdisi();
        g.Kutu.Text = deger ?? "";
        // These settings turn the shared single-line box into a wrapping, scrollable editor at
        // least 72px tall that accepts Enter.
        g.Kutu.AcceptsReturn = true;
        g.Kutu.TextWrapping = TextWrapping.Wrap;
        g.Kutu.MinHeight = 72;
        g.Kutu.VerticalContentAlignment = VerticalAlignment.Top;
        g.Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        g.Kur(etiket, false, g.Kutu, null);
        return g;
    }

    /// <summary>Metin kutusunun üstüne, kutu boşken görünen soluk yer tutucu koyar.</summary>
    private static UIElement YerTutuculu(TextBox kutu, string? yerTutucu)
    {
        // Without a placeholder the box is returned as is, with no wrapper grid.
        if (string.IsNullOrEmpty(yerTutucu)) return kutu;
        var ipucu = Yazi(yerTutucu, false, 0, false, true);
        // The hint ignores hit testing, so clicks pass through to the text box underneath.
        ipucu.IsHitTestVisible = false;
        ipucu.TextWrapping = TextWrapping.NoWrap;
        ipucu.VerticalAlignment = VerticalAlignment.Center;
        ipucu.Margin = new Thickness(9, 0, 9, 0);
        // The hint shows only while the text is empty. It is updated on every text change and once
        // right away, for text loaded before this call.
        void Guncelle() => ipucu.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        kutu.TextChanged += (_, _) => Guncelle();
        Guncelle();
        // The hint is added after the box in the same grid cell, so it draws on top of it.
        var g = new Grid();
        g.Children.Add(kutu);
        g.Children.Add(ipucu);
        return g;
    }

    /// <summary>Açılır seçim; Degisti yalnız kullanıcı başka bir seçeneği seçince tetiklenir.</summary>
    public static SecimGirdisi Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili)
    {
        // The items are copied into a list because SecimGirdisi searches them again on every
        // filter.
        var g = new SecimGirdisi(ogeler.ToList(), secili, false);
        g.Kur(etiket, false, g.Liste, null);
        return g;
    }

    /// <summary>Yazarak süzülen seçim: kutuya yazılan metni içeren seçenekler açılır listede görünür; listeden
    /// seçilmedikçe SeciliDeger null'dır.</summary>
    public static SecimGirdisi AramaliSecim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? yerTutucu = null, bool zorunlu = false)
    {
        var g = new SecimGirdisi(ogeler.ToList(), secili, true);
        var alan = new Grid();
        alan.Children.Add(YerTutuculu(g.Arama, yerTutucu));
        // The Popup draws in its own layer and takes no space in the grid; adding it here puts it
        // in the element tree next to the search box.
        alan.Children.Add(g.Acilir);
        g.Kur(etiket, zorunlu, alan, null);
        return g;
    }

    /// <summary>Tarih seçici; boş kutu null verir.</summary>
    public static TarihGirdisi Tarih(string? etiket, DateTime? deger, bool zorunlu = false, string? aciklama = null)
    {
        var g = new TarihGirdisi();
        // Only the date part of the starting value is kept.
        g.Secici.SelectedDate = deger?.Date;
        g.Kur(etiket, zorunlu, g.Secici, aciklama);
        return g;
    }

    /// <summary>Sayı kutusu: basamak kadar ondalık, sağında birim, sınırlar içine çekilir.</summary>
    public static SayiGirdisi Sayi(string etiket, decimal? deger, int basamak = 0, string? birim = null, decimal? minimum = null, decimal? maksimum = null) =>
        SayiKur(etiket, deger, basamak, birim, minimum, maksimum, false, null);

    /// <summary>Para tutarı (iki ondalık, varsayılan birim ₺); minimum verilirse alt sınırdır.</summary>
    public static SayiGirdisi Para(string etiket, decimal? deger, bool zorunlu = false, string? aciklama = null, decimal? minimum = null, string? birim = null) =>
        SayiKur(etiket, deger, 2, birim ?? "₺", minimum, null, zorunlu, aciklama);

    private static SayiGirdisi SayiKur(string etiket, decimal? deger, int basamak, string? birim, decimal? minimum, decimal? maksimum, bool zorunlu, string? aciklama)
    {
        var g = new SayiGirdisi(basamak, minimum, maksimum);
        // A null value leaves the box empty, and a value is formatted with the given number of
        // decimals.
        g.Kutu.Text = deger is { } d ? Tr.SayiBicim(d, basamak) : "";
        var alan = new Grid();
        // The unit sits in an auto-width column to the right, so the box takes the rest of the
        // width.
        alan.ColumnDefinitions.Add(new ColumnDefinition());
        alan.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        alan.Children.Add(g.Kutu);
        if (!string.IsNullOrEmpty(birim))
        {
            var b = Yazi(birim, false, 0, false, true);
            b.VerticalAlignment = VerticalAlignment.Center;
            b.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(b, 1);
            alan.Children.Add(b);
        }
        g.Kur(etiket, zorunlu, alan, aciklama);
        return g;
    }

    /// <summary>Onay kutusu (etiket kutunun yanında).</summary>
    public static OnayGirdisi OnayKutusu(string etiket, bool deger = false)
    {
        var g = new OnayGirdisi();
        g.Kutu.Content = etiket;
        g.Kutu.IsChecked = deger;
        // No label goes above the checkbox because its own Content shows the label beside it.
        g.Kur(null, false, g.Kutu, null);
        return g;
    }
}

/// <summary>Etiketli girdi: üstte etiket (zorunluysa "*"), altında düzenleyici, en altta açıklama.</summary>
public abstract class GirdiAlani : StackPanel
{
    /// <summary>
    /// Each call appends label, editor and help text in that order. The factories call it once per
    /// instance; a second call would add another set.
    /// </summary>
    internal void Kur(string? etiket, bool zorunlu, UIElement duzenleyici, string? aciklama)
    {
        if (etiket != null)
        {
            // Labels are 12pt and bold, and a required field gets " *" added.
            var e = Ui.Yazi(etiket + (zorunlu ? " *" : ""), false, 12, true, true);
            e.Margin = new Thickness(0, 0, 0, 4);
            Children.Add(e);
        }
        Children.Add(duzenleyici);
        if (aciklama != null)
        {
            var a = Ui.Ipucu(aciklama);
            a.Margin = new Thickness(0, 4, 0, 0);
            Children.Add(a);
        }
    }

    /// <summary>
    /// Shared settings for every single-line box, so text, search and number boxes look alike.
    /// </summary>
    internal static TextBox YeniKutu() => new() { Padding = new Thickness(6, 4, 6, 4), MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center };
}

public sealed class MetinGirdisi : GirdiAlani
{
    public TextBox Kutu { get; } = YeniKutu();
    /// <summary>
    /// Reads the box's current text each time; nothing is cached.
    /// </summary>
    public string Deger => Kutu.Text;
}

/// <summary>Seçim girdisi: düz açılır liste ya da aramalı (metin kutusu ve süzülen açılır liste).</summary>
public sealed class SecimGirdisi : GirdiAlani
{
    /// <summary>
    /// A tr-TR CompareInfo makes case-insensitive matching follow Turkish casing rules for dotted
    /// and dotless i.
    /// </summary>
    private static readonly CompareInfo Karsilastir = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;
    private readonly List<SecimOgesi> _ogeler;
    private readonly bool _aramali;
    /// <summary>
    /// The chosen item is kept apart from the typed text. It is null until a list item is picked,
    /// and in search mode any typing by the user clears it.
    /// </summary>
    private SecimOgesi? _secilen;
    /// <summary>
    /// Set while code writes into the search box, so the TextChanged handler does not treat that
    /// write as typing and clear the choice.
    /// </summary>
    private bool _yaziliyor;

    /// <summary>Düz seçimin açılır listesi.</summary>
    public ComboBox Liste { get; } = new() { MinHeight = 30, Padding = new Thickness(6, 4, 6, 4), DisplayMemberPath = nameof(SecimOgesi.Etiket) };
    /// <summary>Aramalı seçimin metin kutusu.</summary>
    public TextBox Arama { get; } = YeniKutu();
    /// <summary>Aramalı seçimin süzülen seçenek listesi.</summary>
    public Popup Acilir { get; } = new() { StaysOpen = false, Placement = PlacementMode.Bottom, AllowsTransparency = true };
    /// <summary>
    /// The filtered results shown inside the popup, capped at 280px tall.
    /// </summary>
    private readonly ListBox _sonuclar = new() { MaxHeight = 280, DisplayMemberPath = nameof(SecimOgesi.Etiket) };

    /// <summary>
    /// Raised only through Sec, and only when the chosen value differs from the previous one.
    /// </summary>
    public event EventHandler? Degisti;

    /// <summary>Listeden seçilen değer; seçilmemişse null.</summary>
    public string? SeciliDeger => _secilen?.Deger;

    internal SecimGirdisi(List<SecimOgesi> ogeler, string? secili, bool aramali)
    {
        _ogeler = ogeler;
        _aramali = aramali;
        // The starting value is matched on Deger. An unknown value gives no choice, and among
        // duplicates the first wins.
        _secilen = secili == null ? null : ogeler.FirstOrDefault(o => o.Deger == secili);
        if (!aramali)
        {
            // In plain mode the handler is attached after the starting item is set, so that
            // assignment does not raise Degisti.
            Liste.ItemsSource = ogeler;
            Liste.SelectedItem = _secilen;
            Liste.SelectionChanged += (_, _) => { if (Liste.SelectedItem is SecimOgesi o) Sec(o); };
            return;
        }
        // In search mode the starting choice's label is written into the box, with the guard on so
        // the choice survives.
        Yaz(_secilen?.Etiket ?? "");
        Acilir.PlacementTarget = Arama;
        var cerceve = new Border { Child = _sonuclar, BorderThickness = new Thickness(1) };
        cerceve.SetResourceReference(Border.BackgroundProperty, "KartBrush");
        cerceve.SetResourceReference(Border.BorderBrushProperty, "KenarBrush");
        Acilir.Child = cerceve;
        // The results list is kept at least as wide as the search box.
        Arama.SizeChanged += (_, _) => _sonuclar.MinWidth = Arama.ActualWidth;
        Arama.TextChanged += (_, _) =>
        {
            // Text written by Yaz is ignored. Real typing clears the choice and filters again, so
            // SeciliDeger stays null until a list item is picked.
            if (_yaziliyor) return;
            _secilen = null;
            Suz(Arama.Text);
        };
        // On focus, a box that already holds a choice shows the full list instead of filtering by
        // its own label; otherwise the current text is the filter.
        Arama.GotKeyboardFocus += (_, _) => Suz(_secilen == null ? Arama.Text : "");
        // The popup stays open when focus moves into the results list itself.
        Arama.LostKeyboardFocus += (_, _) => { if (!_sonuclar.IsKeyboardFocusWithin) Acilir.IsOpen = false; };
        Arama.PreviewKeyDown += (_, e) =>
        {
            // Down opens the popup and moves the highlight one step, stopping at the last item;
            // from no highlight (-1) it goes to the first item.
            if (e.Key == Key.Down && _sonuclar.Items.Count > 0)
            {
                Acilir.IsOpen = true;
                _sonuclar.SelectedIndex = Math.Min(_sonuclar.SelectedIndex + 1, _sonuclar.Items.Count - 1);
                _sonuclar.ScrollIntoView(_sonuclar.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Up && _sonuclar.SelectedIndex > 0)
            {
                _sonuclar.SelectedIndex--;
                _sonuclar.ScrollIntoView(_sonuclar.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && Acilir.IsOpen && (_sonuclar.SelectedItem ?? (_sonuclar.Items.Count > 0 ? _sonuclar.Items[0] : null)) is SecimOgesi o)
            {
                Sec(o);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape) Acilir.IsOpen = false;
        };
        _sonuclar.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // The click source is traced to its ListBoxItem container, so only clicks on an item
            // select; clicks on the scroll bar or on empty space do nothing.
            if ((e.OriginalSource as DependencyObject) is { } d && ItemsControl.ContainerFromElement(_sonuclar, d) is ListBoxItem { Content: SecimOgesi o }) Sec(o);
        };
    }

    /// <summary>Metni içeren seçenekleri (en çok 200) listeler ve listeyi açar.</summary>
    private void Suz(string aranan)
    {
        // An empty query lists every item. The query is trimmed, so a query of spaces alone trims
        // to empty and matches every label. At most 200 matches are kept; for example, "ank"
        // matches "Ankara" whatever the case.
        var bulunan = _ogeler.Where(o => aranan.Length == 0 || Karsilastir.IndexOf(o.Etiket, aranan.Trim(), CompareOptions.IgnoreCase) >= 0).Take(200).ToList();
        _sonuclar.ItemsSource = bulunan;
        // The popup opens only when there are matches and the box has keyboard focus, so filtering
        // while unfocused does not pop it open.
        Acilir.IsOpen = bulunan.Count > 0 && Arama.IsKeyboardFocused;
    }

    /// <summary>
    /// Writes text into the search box under the guard and moves the caret to the end.
    /// </summary>
    private void Yaz(string metin)
    {
        _yaziliyor = true;
        Arama.Text = metin;
        Arama.CaretIndex = metin.Length;
        _yaziliyor = false;
    }

    private void Sec(SecimOgesi o)
    {
        // The change is judged by value, so picking the same value again raises no event, while a
        // first pick after null always does.
        var degisti = _secilen?.Deger != o.Deger;
        _secilen = o;
        // Only search mode needs the label written back and the popup closed; a ComboBox shows its
        // own choice.
        if (_aramali) { Yaz(o.Etiket); Acilir.IsOpen = false; }
        if (degisti) Degisti?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class TarihGirdisi : GirdiAlani
{
    /// <summary>
    /// The tr-TR language makes the picker show dates in Turkish format.
    /// </summary>
    public DatePicker Secici { get; } = new() { MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center, Language = XmlLanguage.GetLanguage("tr-TR") };
    public DateTime? Deger => Secici.SelectedDate?.Date;
}

/// <summary>Sayı girdisi: "1.234,5" ya da "1234.5" yazılabilir; değer basamağa yuvarlanır ve sınırlara çekilir.</summary>
public sealed class SayiGirdisi : GirdiAlani
{
    private readonly int _basamak;
    private readonly decimal? _min, _max;

    public TextBox Kutu { get; } = YeniKutu();

    internal SayiGirdisi(int basamak, decimal? min, decimal? max)
    {
        (_basamak, _min, _max) = (basamak, min, max);
        Kutu.HorizontalContentAlignment = HorizontalAlignment.Right;
        // On losing focus the box is rewritten from Deger, so clamped and rounded values become
        // visible and text that does not parse is cleared.
        Kutu.LostKeyboardFocus += (_, _) => Kutu.Text = Deger is { } d ? Tr.SayiBicim(d, _basamak) : "";
    }

    public decimal? Deger
    {
        get
        {
            // All spaces are removed before parsing.
            var m = Kutu.Text.Replace(" ", "").Trim();
            var nokta = m.IndexOf('.');
            // A single dot with no comma is read as the decimal point unless exactly three digits
            // follow it. So "1234.5" becomes "1234,5", while "1.234" and "1.2.3" are left as they
            // are.
            if (!m.Contains(',') && nokta >= 0 && nokta == m.LastIndexOf('.') && m.Length - nokta - 1 != 3) m = m.Replace('.', ',');
            // NumberStyles.Number allows a sign, group separators and a decimal point, read with
            // the Tr.Sayi format; text that does not parse gives null.
            if (!decimal.TryParse(m, NumberStyles.Number, Tr.Sayi, out var d)) return null;
            // Clamping comes before rounding, so a value at the limit is then rounded to the
            // number of decimals.
            if (_min is { } en && d < en) d = en;
            if (_max is { } ust && d > ust) d = ust;
            // Midpoints round away from zero; with 2 decimals, 2.345 becomes 2.35 and -2.345
            // becomes -2.35.
            return Math.Round(d, _basamak, MidpointRounding.AwayFromZero);
        }
    }
}

public sealed class OnayGirdisi : GirdiAlani
{
    public CheckBox Kutu { get; } = new() { VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 6) };
    /// <summary>
    /// An indeterminate (null) check state counts as false.
    /// </summary>
    public bool Deger => Kutu.IsChecked == true;
}
