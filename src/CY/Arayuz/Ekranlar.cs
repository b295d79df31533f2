using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ana pencerenin kendi ekranları: pano, varlık listesi, ayarlar, kullanıcılar, denetim izi,
/// yerleşik testler ve ekran senaryoları.</summary>
internal sealed partial class AnaPencere
{
    /// <summary>Rolün gördüğü pano kartları; sürücüsü null dönen kart gizlenir.</summary>
    private object Pano()
    {
        var kartlar = new List<UIElement>();
        foreach (var p in App.Sema.Pano.Where(p => RoleAcik(p.Roller)))
            if (App.Davranis.Panolar.TryGetValue(p.No, out var fn) && Oge(Guvenli(() => fn(App))) is { } ic)
                kartlar.Add(Ui.Kart(ic, p.Baslik));
        return new SayfaIcerigi(kartlar.Count == 0 ? Ui.Bos("Panoda size açık kart yok.", "izgara") : Ui.Izgara(kartlar, 2, 16, 360), "Pano")
        {
            AltBaslik = App.Ayar("firma_adi", "") + " · " + Tr.TarihBicim(Tr.Bugun()),
        };
    }

    /// <summary>Varlık listesi: sema "liste" sütunları, arama, satır rengi, tıklayınca kayıt, yazma izniyle "Yeni".</summary>
    private object Liste(string varlik, Dictionary<string, object?> filtre, SayfaBaglami b)
    {
        const int Sinir = 500;
        var v = App.Varlik(varlik);
        var alanlar = v.Alanlar.Values.Where(a => a.Liste).ToList();
        var kosul = new Kosul();
        foreach (var (ad, d) in filtre) kosul[ad] = d;
        var renkli = App.Davranis.SatirRenkleri.ContainsKey(varlik);
        var tablo = new ContentControl();
        void Doldur()
        {
            var sonuc = App.Motor.ListeSorgula(varlik, new ListeIstegi { Arama = b.Al("ara"), Kosul = kosul, Adet = Sinir });
            var kayitlar = sonuc.Kayitlar;
            var adlar = new Dictionary<(string, long), string>();
            var sutunlar = alanlar.Select(a => new TabloSutunu(a.Baslik, a.Tur is "tam" or "ondalik" or "para" or "yuzde")).ToList();
            if (renkli) sutunlar.Insert(0, new TabloSutunu("", false, "12", 0, false));
            var satirlar = kayitlar.Select(k =>
            {
                var h = alanlar.Select(a => (object?)Goster(App, varlik, a, k[a.Ad], adlar)).ToList();
                if (renkli) h.Insert(0, Serit(sonuc.Renkler.GetValueOrDefault(k.Id)));
                return (IEnumerable<object?>)h;
            }).ToList();
            var t = Ui.Tablo(sutunlar, satirlar, satirTiklaninca: i => Gezgin.Ac(varlik, kayitlar[i].Id), bosMesaj: "Kayıt bulunamadı.");
            tablo.Content = kayitlar.Count < Sinir ? t
                : Ui.Dikey(8, t, Ui.Ipucu("İlk " + Sinir + " kayıt gösteriliyor; aramayla daraltın."));
        }
        var ara = Ui.Metin(null, b.Al("ara"), "Ara…");
        ara.Kutu.TextChanged += (_, _) => { b.Parametreler["ara"] = ara.Deger; Doldur(); };
        Doldur();

        var govde = Ui.Dikey(12, ara);
        var s = new SayfaIcerigi(govde, v.Baslik);
        if (filtre.Count > 0)
        {
            var adlar = new Dictionary<(string, long), string>();
            var metin = string.Join(", ", filtre.Select(kv => v.Alanlar.TryGetValue(kv.Key, out var a)
                ? a.Baslik + ": " + Goster(App, varlik, a, kv.Value, adlar) : kv.Key + ": " + Cevir.Metin(kv.Value)));
            govde.Children.Add(Ui.Uyari("Süzülmüş liste — " + metin, "bilgi"));
            s.Aksiyonlar.Add(Ui.Buton("Süzgeci kaldır", "hayalet", "daire_carpi", () => ListeAc(varlik, null, true)));
        }
        govde.Children.Add(Ui.Kart(tablo));
        if (App.Kimlik.Izin(varlik, "yaz"))
            s.Aksiyonlar.Add(Ui.Buton("Yeni " + Tr.TrKucuk(v.Tekil), "ana", "ekle", () => { if (Gezgin.YeniKayit(varlik) is { } id) Gezgin.Ac(varlik, id); }));
        return s;
    }

    /// <summary>Alan değerinin gösterimi: bağlantıda hedefin görünüm adı (önbellekli), diğerlerinde app.Goster
    /// (seçim etiketi), tarihlerde Türkçe biçim.</summary>
    internal static string Goster(Uygulama app, string varlik, Alan a, object? d, Dictionary<(string, long), string> adlar)
    {
        if (Cevir.Bos(d)) return "";
        switch (a.Tur)
        {
            case "baglanti" when a.Hedef != null && Cevir.TamVeyaNull(d) is long id:
                if (!adlar.TryGetValue((a.Hedef, id), out var ad)) adlar[(a.Hedef, id)] = ad = app.GorunumAdi(a.Hedef, id);
                return ad;
            case "kullanici": return app.KullaniciAdi(Cevir.TamVeyaNull(d));
            case "tarih": return Tr.TarihBicim(d);
            case "tarih_saat": return Tr.TarihSaatBicim(d);
            case "para": return Tr.ParaBicim(d);
            case "ondalik": return Tr.SayiKisa(d, 2);
            case "yuzde": return "%" + Tr.SayiKisa(d, 2);
            case "onay": return Cevir.Bool(d) ? "Evet" : "Hayır";
            default: return app.Goster(varlik, a.Ad, d);
        }
    }

    /// <summary>Satır rengi şeridi (RenkPaleti anahtarıyla).</summary>
    private static UIElement? Serit(string? renk)
    {
        if (renk == null) return null;
        var s = new Border { Width = 4, Height = 18, CornerRadius = new CornerRadius(2) };
        s.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk));
        return s;
    }

    /// <summary>Firma adı ve sema.json'daki sektör ayarları (saklı değer ya da varsayılan).</summary>
    private object Ayarlar()
    {
        var firma = Ui.Metin(_sektor.FirmaEtiketi + " adı", App.Ayar("firma_adi", ""), _sektor.FirmaOrnegi);
        var girdiler = new AlanGirdileri(App);
        var alanlar = App.Sema.Ayarlar.Values.Select(a => girdiler.Yap(null, a, App.SektorAyarMetin(a.Ad))).ToList();
        var s = new SayfaIcerigi(Ui.Kart(Ui.Form([((UIElement)firma, AlanGenisligi.Tam), .. alanlar.Select(g => (g.Oge, g.Genislik))])), "Ayarlar")
        {
            AltBaslik = "Boş bırakılan ayar varsayılan değerine döner.",
        };
        s.Aksiyonlar.Add(Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            if (!KayitIslemleri.Dene(App, () =>
            {
                if (string.IsNullOrWhiteSpace(firma.Deger)) throw new Hata(_sektor.FirmaEtiketi + " adı boş bırakılamaz.");
                var degerler = alanlar.Select(g => (g.Alan.Ad, Deger: g.Oku!())).ToList();
                App.AyarYaz("firma_adi", firma.Deger.Trim());
                foreach (var (ad, d) in degerler) App.AyarYaz(ad, Cevir.Bos(d) ? null : Cevir.Metin(d));
            })) return;
            Title = _sektor.Marka.Ad + " — " + firma.Deger.Trim();
            App.Bildir("basari", "Ayarlar kaydedildi.");
            KayitIslemleri.Duyur("ayar");
        }));
        return s;
    }

    /// <summary>Kullanıcı listesi; yeni kullanıcı ve rol/etkinlik/parola değişikliği pencereleri.</summary>
    private object Kullanicilar()
    {
        var liste = App.Kullanicilar();
        var roller = App.Sema.Roller.Values.Select(r => new SecimOgesi(r.Ad, r.Baslik)).ToList();
        string RolAdi(string r) => App.Sema.Roller.TryGetValue(r, out var t) ? t.Baslik : r;
        var tablo = Ui.Tablo(["Ad soyad", "E-posta", "Rol", new TabloSutunu("Durum", false, "Auto", 0, false)],
            liste.Select(u => (IEnumerable<object?>)[u.Metin("ad_soyad"), u.Metin("eposta"), RolAdi(u.Metin("rol")),
                u.Bool("aktif") ? Ui.Rozet("Etkin", "yesil") : Ui.Rozet("Pasif", "gri")]).ToList(),
            satirTiklaninca: i => Duzenle(liste[i]), bosMesaj: "Kullanıcı yok.");
        var s = new SayfaIcerigi(Ui.Kart(tablo), "Kullanıcılar") { AltBaslik = "Rol, kullanıcının göreceği ekranları ve kayıt yetkilerini belirler." };
        s.Aksiyonlar.Add(Ui.Buton("Yeni kullanıcı", "ana", "kullanici_ekle", Yeni));
        return s;

        void Yeni()
        {
            var ad = Ui.Metin("Ad soyad");
            var eposta = Ui.Metin("E-posta");
            var telefon = Ui.Metin("Telefon");
            var (parolaOge, parola) = Parola("Parola");
            var rol = Ui.Secim("Rol", roller, roller.FirstOrDefault()?.Deger);
            var form = Ui.Form(((UIElement)ad, AlanGenisligi.Tam), ((UIElement)eposta, AlanGenisligi.Yarim), ((UIElement)telefon, AlanGenisligi.Yarim),
                (parolaOge, AlanGenisligi.Yarim), ((UIElement)rol, AlanGenisligi.Yarim));
            if (Ileti.Diyalog("Yeni kullanıcı", form, "Oluştur", "Vazgeç", () => KayitIslemleri.Dene(App, () =>
                {
                    if (string.IsNullOrWhiteSpace(ad.Deger) || string.IsNullOrWhiteSpace(eposta.Deger)) throw new Hata("Ad soyad ve e-posta gerekli.");
                    if (parola.Password.Length < 6) throw new Hata("Parola en az 6 karakter olmalı.");
                    App.KullaniciOlustur(ad.Deger, eposta.Deger, parola.Password, rol.SeciliDeger ?? "", string.IsNullOrWhiteSpace(telefon.Deger) ? null : telefon.Deger.Trim());
                }), 560))
                KayitIslemleri.Duyur("kullanici");
        }

        void Duzenle(Kayit u)
        {
            var rol = Ui.Secim("Rol", roller, u.Metin("rol"));
            var aktif = Ui.OnayKutusu("Etkin (giriş yapabilir)", u.Bool("aktif"));
            var (parolaOge, parola) = Parola("Yeni parola (boş bırakılırsa değişmez)");
            if (Ileti.Diyalog(u.Metin("ad_soyad") + " — " + u.Metin("eposta"), Ui.Dikey(12, rol, aktif, parolaOge), "Kaydet", "Vazgeç",
                    () => KayitIslemleri.Dene(App, () =>
                    {
                        if (u.Id == App.Kimlik.KullaniciId && (!aktif.Deger || rol.SeciliDeger != u.Metin("rol")))
                            throw new Hata("Kendi rolünüzü ya da etkinliğinizi değiştiremezsiniz.");
                        if (parola.Password.Length is > 0 and < 6) throw new Hata("Parola en az 6 karakter olmalı.");
                        App.KullaniciGuncelle(u.Id, rol.SeciliDeger ?? u.Metin("rol"), aktif.Deger, parola.Password);
                    })))
                KayitIslemleri.Duyur("kullanici", u.Id);
        }
    }

    /// <summary>Etiketli parola kutusu.</summary>
    internal static (UIElement Oge, PasswordBox Kutu) Parola(string etiket)
    {
        var kutu = new PasswordBox { Padding = new Thickness(6, 5, 6, 5) };
        return (Ui.Dikey(4, Ui.Yazi(etiket, true), kutu), kutu);
    }

    /// <summary>Denetim izi: son 500 kayıt/silme ve adlı işlem; tıklanan kayıt (duruyorsa) açılır.</summary>
    private object DenetimListesi()
    {
        var satirlar = App.Denetim(500);
        var kisiler = new Dictionary<long, string>();
        string Kisi(long id) => kisiler.TryGetValue(id, out var a) ? a : kisiler[id] = App.KullaniciAdi(id);
        string VarlikAdi(string v) => App.Sema.Varliklar.TryGetValue(v, out var t) ? t.Tekil : v;
        var tablo = Ui.Tablo([new TabloSutunu("Zaman", false, "Auto", 0, false), "Kullanıcı", "İşlem", "Kayıt", new TabloSutunu("Açıklama", false, "2*")],
            satirlar.Select(d => (IEnumerable<object?>)[Tr.TarihSaatBicim(d["zaman"]), Kisi(d.Tam("kullanici_id")),
                App.Davranis.IslemAdlari.TryGetValue(d.Metin("islem"), out var ad) ? ad : d.Metin("islem"),
                d.Metin("varlik").Length == 0 ? "" : VarlikAdi(d.Metin("varlik")) + (d.Tam("kayit_id") > 0 ? " #" + d.Tam("kayit_id") : ""),
                d.Metin("aciklama")]).ToList(),
            satirTiklaninca: i =>
            {
                var d = satirlar[i];
                if (App.Sema.Varliklar.ContainsKey(d.Metin("varlik")) && d.Tam("kayit_id") > 0 && App.Motor.ErisimVar(d.Metin("varlik"), d.Tam("kayit_id")))
                    Gezgin.Ac(d.Metin("varlik"), d.Tam("kayit_id"));
                else App.Bildir("bilgi", "Bu kayıt artık yok ya da görme yetkiniz yok.");
            },
            bosMesaj: "Denetim izinde kayıt yok.");
        return new SayfaIcerigi(Ui.Kart(tablo), "Denetim izi") { AltBaslik = "Son 500 işlem, yeniden eskiye." };
    }

    /// <summary>Davranis.Test kayıtlarını çatının koşucusuyla çalıştırır; her testin adı, sonucu ve iletisi.</summary>
    private object Testler()
    {
        var sonuc = new ContentControl { Content = Ui.Bos(App.Davranis.Testler.Count + " yerleşik test var. Çalıştırmak için düğmeye basın.", "tik") };
        Button? dugme = null;
        dugme = Ui.Buton("Testleri çalıştır", "ana", "tik", async () =>
        {
            dugme!.IsEnabled = false;
            sonuc.Content = Ui.Bos("Testler çalışıyor…", "saat");
            try
            {
                var liste = await Task.Run(() => TestKosucu.HepsiniCalistir(App.Sektor));
                var gecen = liste.Count(t => t.Basarili);
                sonuc.Content = Ui.Dikey(12,
                    Ui.Uyari(gecen + " / " + liste.Count + " test geçti.", gecen == liste.Count ? "basari" : "hata"),
                    Ui.Tablo(["Test", new TabloSutunu("Sonuç", false, "Auto", 0, false), new TabloSutunu("İleti", false, "2*")],
                        liste.Select(t => (IEnumerable<object?>)[t.Ad, t.Basarili ? Ui.Rozet("Geçti", "yesil") : Ui.Rozet("Kaldı", "kirmizi"), t.Mesaj]).ToList(),
                        bosMesaj: "Kayıtlı test yok."));
            }
            finally { dugme.IsEnabled = true; }
        });
        var s = new SayfaIcerigi(Ui.Kart(sonuc), "Yerleşik testler") { AltBaslik = "Her test boş bir veritabanında, tam yetkili kullanıcıyla koşar; verilerinize dokunmaz." };
        s.Aksiyonlar.Add(dugme);
        return s;
    }

    /// <summary>Sektörün canlı veriden ürettiği ekran senaryoları; tıklanan sayfa/rapor parametreleriyle açılır.</summary>
    private object Senaryolar()
    {
        var liste = _sektor.EkranSenaryolari(App).ToList();
        string Hedef(string h) => h.Length > 2 && h[1] == ':'
            ? (h[0] == 'r' ? App.Sema.Raporlar : App.Sema.Sayfalar).FirstOrDefault(e => e.Kod == h[2..])?.Baslik ?? h : h;
        var tablo = Ui.Tablo(["Senaryo", "Ekran", new TabloSutunu("Parametreler", false, "2*")],
            liste.Select(s => (IEnumerable<object?>)[s.Ad, Hedef(s.Hedef),
                string.Join(", ", Gezgin.Parametreler(s.Parametreler).Select(kv => kv.Key + " = " + kv.Value))]).ToList(),
            satirTiklaninca: i => SenaryoAc(liste[i]), bosMesaj: "Bu veritabanında senaryo üretilecek kayıt yok (demoyu deneyin).");
        return new SayfaIcerigi(Ui.Kart(tablo), "Ekran senaryoları") { AltBaslik = "Her satır ekranını canlı veriden seçilen parametrelerle açar." };
    }
}
