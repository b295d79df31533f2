using System.Windows;
using System.Windows.Controls;
using CY.Belge;
using CY.Veri;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CY.Arayuz;

/// <summary>Belge penceresi: belgenin HTML'i WebView2'de; Yazdır ve PDF olarak kaydet. PDF yazımı DisaAktar ile ortak.</summary>
internal static class BelgePenceresi
{
    internal static void Ac(Uygulama app, string varlik, long id, string belgeKodu)
    {
        var html = BelgeServisi.Html(app, varlik, id, belgeKodu);
        if (html == null)
        {
            Ileti.HataGoster("Bu belge bu kayıt için hazırlanamıyor (kayıt yok ya da belge koşulu sağlanmıyor).");
            return;
        }
        var baslik = app.Sema.Belgeler.FirstOrDefault(b => b.Kod == belgeKodu)?.Baslik ?? belgeKodu;
        var web = Tarayici(app);
        var w = new Window
        {
            Title = baslik + " — " + app.GorunumAdi(varlik, id), Width = 960, Height = SystemParameters.WorkArea.Height * 0.9,
            Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        w.SetResourceReference(Window.BackgroundProperty, "KartBrush");
        var yazdir = Ui.Buton("Yazdır", "ana", "yazdir", () => web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser));
        var pdf = Ui.Buton("PDF olarak kaydet", "ikincil", "pdf", async () => await PdfYaz(app, web, false, belgeKodu + "-" + id));
        var kapat = Ui.Buton("Kapat", "hayalet", "kapat", w.Close);
        yazdir.IsEnabled = pdf.IsEnabled = false;
        var cubuk = Ui.Yatay(8, yazdir, pdf, kapat);
        cubuk.Margin = new Thickness(12);
        var kok = new DockPanel();
        DockPanel.SetDock(cubuk, Dock.Top);
        kok.Children.Add(cubuk);
        kok.Children.Add(web);
        w.Content = kok;
        w.Show();
        async void Yukle()
        {
            await Goster(web, html);
            yazdir.IsEnabled = pdf.IsEnabled = true;
        }
        Yukle();
    }

    /// <summary>Kullanıcı verisi uygulama klasöründe tutulan WebView2.</summary>
    internal static WebView2 Tarayici(Uygulama app) => new()
    {
        CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(Yollar.UygulamaKlasoru(app.Sektor), "WebView2") },
    };

    /// <summary>HTML'i geçici dosyadan yükler (NavigateToString 2 MB ile sınırlı; kart ve çizelgeler aşabilir)
    /// ve gezinme bitene dek bekler.</summary>
    internal static async Task Goster(WebView2 web, string html)
    {
        await web.EnsureCoreWebView2Async();
        var dosya = Path.Combine(Path.GetTempPath(), "cy-belge-" + Guid.NewGuid().ToString("N") + ".html");
        await File.WriteAllTextAsync(dosya, html);
        var bitti = new TaskCompletionSource();
        void Tamam(object? s, CoreWebView2NavigationCompletedEventArgs e)
        {
            web.NavigationCompleted -= Tamam;
            bitti.TrySetResult();
        }
        web.NavigationCompleted += Tamam;
        web.CoreWebView2.Navigate(new Uri(dosya).AbsoluteUri);
        await bitti.Task;
        File.Delete(dosya);
    }

    /// <summary>Yüklü sayfayı A4 (belgenin @page yönüyle) PDF olarak Yollar.AktarimKlasoru'na yazar ve açar.</summary>
    internal static async Task PdfYaz(Uygulama app, WebView2 web, bool yatay, string dosyaAdi)
    {
        Directory.CreateDirectory(app.Yollar.AktarimKlasoru);
        var yol = Path.Combine(app.Yollar.AktarimKlasoru, dosyaAdi + ".pdf");
        var ayar = web.CoreWebView2.Environment.CreatePrintSettings();
        ayar.PageWidth = 8.27;
        ayar.PageHeight = 11.69;
        ayar.ShouldPrintBackgrounds = true;
        ayar.ShouldPrintHeaderAndFooter = false;
        if (yatay) ayar.Orientation = CoreWebView2PrintOrientation.Landscape;
        if (!await web.CoreWebView2.PrintToPdfAsync(yol, ayar))
            throw new Hata("PDF yazılamadı (dosya açık olabilir): " + yol);
        app.Bildir("basari", "PDF kaydedildi: " + yol);
        Ileti.Baglanti(yol);
    }
}
