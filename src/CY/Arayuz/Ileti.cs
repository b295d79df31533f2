/*
 * Shows modal dialogs and opens targets through the shell. Sor and HataGoster both go through
 * Diyalog, which puts the content in a scroll viewer with the buttons docked below it and blocks
 * until the window closes. HataMetni shows only the message for a Hata, and adds the exception's
 * type name for any other exception.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Onay ve hata pencereleri, kalıcı diyaloglar ve kabukla açılan bağlantılar.</summary>
public static class Ileti
{
    /// <summary>Evet/hayır sorusu; evet düğmesine basılırsa true.</summary>
    public static bool Sor(string mesaj, string baslik, string evet, string hayir) =>
        Diyalog(baslik, Ui.Yazi(mesaj), evet, hayir);

    /// <summary>Bağlantıyı, dosyayı ya da klasörü kabukla açar.</summary>
    public static void Baglanti(string hedef)
    {
        // A blank target does nothing. UseShellExecute lets the operating system choose the
        // handler for a link, file or folder.
        if (!string.IsNullOrWhiteSpace(hedef)) Process.Start(new ProcessStartInfo(hedef) { UseShellExecute = true });
    }

    /// <summary>Hata iletisini tek düğmeli pencerede gösterir.</summary>
    internal static void HataGoster(string mesaj) => Diyalog("İşlem yapılamadı", Ui.Uyari(mesaj, "hata"), "Tamam", null);

    /// <summary>Kural hatasında yalnız ileti, beklenmeyen hatada türüyle birlikte ileti.</summary>
    internal static string HataMetni(Exception ex) => ex is Hata ? ex.Message : ex.GetType().Name + ": " + ex.Message;

    /// <summary>Kalıcı pencere: içerik, onay ve (varsa) vazgeç düğmesi. onay false dönerse pencere açık kalır.</summary>
    internal static bool Diyalog(string baslik, UIElement icerik, string evet, string? hayir, Func<bool>? onay = null, double genislik = 480)
    {
        // The owner is the active window, then the main window as a fallback; it is null when
        // there is no running Application.
        var sahip = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
        var w = new Window
        {
            Title = baslik, Width = genislik, SizeToContent = SizeToContent.Height, ShowInTaskbar = false,
            MaxHeight = SystemParameters.WorkArea.Height * 0.92, ResizeMode = ResizeMode.CanResizeWithGrip,
            WindowStartupLocation = sahip is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        // An owner is set only when it is visible, which matches the centring choice made above.
        if (sahip is { IsVisible: true }) w.Owner = sahip;
        // Resource references let the dialog use the theme's card and text brushes, such as those
        // built by RenkPaleti.Kaynaklar.
        w.SetResourceReference(Window.BackgroundProperty, "KartBrush");
        w.SetResourceReference(Window.ForegroundProperty, "MetinBrush");
        // Setting DialogResult closes the modal window. When onay returns false (for example,
        // after a failed save has shown its error), the window stays open.
        var tamam = Ui.Buton(evet, "ana", null, () => { if (onay?.Invoke() ?? true) w.DialogResult = true; });
        // Enter triggers the confirm button only when a confirmation callback was given.
        tamam.IsDefault = onay != null;
        var dugmeler = Ui.Yatay(8, tamam);
        if (hayir != null)
        {
            var vazgec = Ui.Buton(hayir, "ikincil", null, () => w.DialogResult = false);
            // IsCancel makes Escape close the window with a false result.
            vazgec.IsCancel = true;
            dugmeler.Children.Add(vazgec);
        }
        dugmeler.HorizontalAlignment = HorizontalAlignment.Right;
        dugmeler.Margin = new Thickness(0, 16, 0, 0);
        var kok = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(dugmeler, Dock.Bottom);
        kok.Children.Add(dugmeler);
        // As the last DockPanel child, the scroll viewer fills the space left above the buttons.
        kok.Children.Add(new ScrollViewer { Content = icerik, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        w.Content = kok;
        // Closing from the title bar gives false or null, so only the confirm path returns true.
        return w.ShowDialog() == true;
    }
}
