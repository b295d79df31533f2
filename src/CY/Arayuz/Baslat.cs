using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Programın başlangıcı: WPF uygulaması ve renkleri, firma veritabanı, giriş ekranı, ana pencere.</summary>
public static class Baslat
{
    /// <summary>Açık demo veritabanı (yeniden açılırken ve çıkışta kapatılır).</summary>
    private static Uygulama? _demo;

    /// <summary>STA iş parçacığında uygulamayı çalıştırır; çıkış kodunu döner.</summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        wpf.Resources.MergedDictionaries.Add(RenkPaleti.Kaynaklar(sektor.Marka.Renk));
        wpf.DispatcherUnhandledException += (_, e) =>
        {
            e.Handled = true;
            Ileti.HataGoster(Ileti.HataMetni(e.Exception));
            // Açık pencere kalmadıysa (ör. ana pencere kurulamadı) süreç görünmez kalmasın.
            if (!wpf.Windows.OfType<Window>().Any(w => w.IsVisible)) wpf.Shutdown(1);
        };
        var klasor = Yollar.UygulamaKlasoru(sektor);
        Uygulama sirket;
        try { sirket = new Uygulama(sektor, Path.Combine(klasor, "veri.db")); }
        catch (Exception ex)
        {
            Ileti.HataGoster(Ileti.HataMetni(ex));
            return 1;
        }
        using (sirket)
        {
            GirisAc(sektor, sirket, klasor);
            var kod = wpf.Run();
            _demo?.Dispose();
            return kod;
        }
    }

    /// <summary>Giriş ekranı; oturum açılınca ana pencere, ana pencereden çıkışta aynı veritabanının giriş ekranı
    /// (demodan çıkınca demo hesaplarıyla girilebilir). Pencereler başka yoldan kapanınca program biter.</summary>
    private static void GirisAc(ArayuzSektoru sektor, Uygulama sirket, string klasor)
    {
        var giris = new GirisPenceresi(sektor, sirket, klasor);
        giris.Closed += (_, _) =>
        {
            if (giris.Acilan is not { } app)
            {
                Application.Current.Shutdown();
                return;
            }
            var ana = new AnaPencere(sektor, app);
            Application.Current.MainWindow = ana;
            ana.Closed += (_, _) =>
            {
                if (ana.CikisYapildi) GirisAc(sektor, app, klasor);
                else Application.Current.Shutdown();
            };
            ana.Show();
        };
        Application.Current.MainWindow = giris;
        giris.Show();
    }

    /// <summary>Taze demo veritabanı (klasor/demo.db), yönetici oturumuyla; önceki demo kapatılır.</summary>
    internal static async Task<Uygulama> DemoAc(ArayuzSektoru sektor, string klasor)
    {
        _demo?.Dispose();
        _demo = null;
        return _demo = await Task.Run(() => DemoKurulum.Ac(sektor, Path.Combine(klasor, "demo.db")));
    }
}

/// <summary>Başlangıç penceresi: solda marka tanıtımı, sağda giriş (kullanıcı yoksa ilk kurulum) ve demo.</summary>
internal sealed class GirisPenceresi : Window
{
    private readonly ContentControl _ileti = new();

    public GirisPenceresi(ArayuzSektoru sektor, Uygulama sirket, string klasor)
    {
        var m = sektor.Marka;
        Title = m.Ad + (m.Surum.Length > 0 ? " " + m.Surum : "");
        Width = 1040;
        Height = 660;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "KartBrush");
        SetResourceReference(ForegroundProperty, "MetinBrush");

        var maddeler = Ui.Dikey(12, m.GirisMaddeleri.Select(Madde).ToArray());
        var tanitim = Ui.Dikey(14, Ui.Yazi(m.Ad, false, 30, true), Ui.Yazi(m.Sektor, false, 13),
            Ui.Yazi(sektor.GirisBasligi, false, 21, true), Ui.Yazi(m.Slogan, false, 14), maddeler);
        maddeler.Margin = new Thickness(0, 16, 0, 0);
        var sol = new Border { Padding = new Thickness(44), Child = tanitim };
        sol.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        TextElement.SetForeground(sol, Brushes.White);

        var form = sirket.Kullanicilar().Count == 0 ? Kurulum(sektor, sirket) : Giris(sirket);
        var sag = Ui.Dikey(14, form, _ileti, new Separator { Margin = new Thickness(0, 8, 0, 0) },
            Ui.Ipucu("Demo, örnek verilerle ayrı bir veritabanında açılır; " + Tr.TrKucuk(sektor.FirmaEtiketi) + " verilerinize dokunmaz."),
            Ui.Buton("Demoyu aç", "ikincil", "ileri", DemoAc));
        async void DemoAc()
        {
            IsEnabled = false;
            _ileti.Content = Ui.Uyari("Demo hazırlanıyor…", "bilgi");
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                Ac(await Baslat.DemoAc(sektor, klasor));
            }
            catch (Exception ex)
            {
                _ileti.Content = Ui.Uyari(Ileti.HataMetni(ex), "hata", "Demo açılamadı");
                IsEnabled = true;
            }
            finally { Mouse.OverrideCursor = null; }
        }
        sag.VerticalAlignment = VerticalAlignment.Center;
        sag.Margin = new Thickness(48, 32, 48, 32);

        var kaydir = new ScrollViewer { Content = sag, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var kok = new Grid();
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        kok.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(kaydir, 1);
        kok.Children.Add(sol);
        kok.Children.Add(kaydir);
        Content = kok;
    }

    /// <summary>Oturumu açılmış uygulama; pencere onsuz kapandıysa null.</summary>
    public Uygulama? Acilan { get; private set; }

    private void Ac(Uygulama app)
    {
        Acilan = app;
        Close();
    }

    /// <summary>"ikon|metin" maddesi.</summary>
    private static UIElement Madde(string madde)
    {
        var p = madde.Split('|', 2);
        var satir = new DockPanel();
        if (p.Length == 2 && Ui.Ikon(p[0], 18) is { } ikon)
        {
            ikon.Margin = new Thickness(0, 0, 12, 0);
            ikon.VerticalAlignment = VerticalAlignment.Top;
            satir.Children.Add(ikon);
        }
        satir.Children.Add(Ui.Yazi(p[^1], false, 14));
        return satir;
    }

    /// <summary>E-posta ve parolayla giriş.</summary>
    private UIElement Giris(Uygulama sirket)
    {
        var eposta = Ui.Metin("E-posta");
        var (parolaOge, parola) = AnaPencere.Parola("Parola");
        var dugme = Ui.Buton("Giriş yap", "ana", "giris", () =>
        {
            if (sirket.Kimlik.GirisYap(eposta.Deger, parola.Password)) Ac(sirket);
            else _ileti.Content = Ui.Uyari("E-posta ya da parola hatalı, veya hesap etkin değil.", "hata");
        });
        dugme.IsDefault = true;
        eposta.Loaded += (_, _) => eposta.Kutu.Focus();
        return Ui.Dikey(14, Ui.Baslik("Giriş", 1), Ui.Ipucu(sirket.Ayar("firma_adi", "") ?? ""), eposta, parolaOge, dugme);
    }

    /// <summary>İlk kurulum: firma adı ve ilk yönetici kullanıcı.</summary>
    private UIElement Kurulum(ArayuzSektoru sektor, Uygulama sirket)
    {
        var firma = Ui.Metin(sektor.FirmaEtiketi + " adı", null, sektor.FirmaOrnegi);
        var ad = Ui.Metin("Adınız soyadınız");
        var eposta = Ui.Metin("E-posta");
        var (p1Oge, p1) = AnaPencere.Parola("Parola");
        var (p2Oge, p2) = AnaPencere.Parola("Parola (tekrar)");
        var dugme = Ui.Buton("Kur ve başla", "ana", "onay", () =>
        {
            if (KayitIslemleri.Dene(sirket, () =>
                {
                    if (string.IsNullOrWhiteSpace(firma.Deger)) throw new Hata(sektor.FirmaEtiketi + " adı gerekli.");
                    if (string.IsNullOrWhiteSpace(ad.Deger) || string.IsNullOrWhiteSpace(eposta.Deger)) throw new Hata("Ad soyad ve e-posta gerekli.");
                    if (p1.Password.Length < 6) throw new Hata("Parola en az 6 karakter olmalı.");
                    if (p1.Password != p2.Password) throw new Hata("Parolalar aynı değil.");
                    sirket.Db.Islem(() =>
                    {
                        sirket.AyarYaz("firma_adi", firma.Deger.Trim());
                        sirket.KullaniciOlustur(ad.Deger, eposta.Deger, p1.Password, "yonetici");
                    });
                    if (!sirket.Kimlik.GirisYap(eposta.Deger, p1.Password)) throw new Hata("Kullanıcı oluşturuldu ama giriş yapılamadı.");
                }))
                Ac(sirket);
        });
        dugme.IsDefault = true;
        return Ui.Dikey(14, Ui.Baslik("İlk kurulum", 1),
            Ui.Ipucu(sektor.FirmaEtiketi + " adını ve yönetici hesabınızı girin; diğer kullanıcıları sonra Yönetim › Kullanıcılar'dan eklersiniz."),
            Ui.Form(((UIElement)firma, AlanGenisligi.Tam), ((UIElement)ad, AlanGenisligi.Yarim), ((UIElement)eposta, AlanGenisligi.Yarim),
                (p1Oge, AlanGenisligi.Yarim), (p2Oge, AlanGenisligi.Yarim)),
            dugme);
    }
}
