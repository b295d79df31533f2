/*
 * Drives Uygulama end to end against a throwaway database. One test loads the demo data through
 * DemoKurulum and checks what it shows. The others open an empty database as a yonetici user and
 * exercise leave approval by a student, fault visibility for technicians, late reporting of
 * overnight guests and anonymisation. Each test opens its app with using, so the app is disposed
 * before the class's Dispose deletes the file. xUnit builds a fresh instance, and so a fresh path,
 * for every test.
 */
using CY.Veri;
using Xunit;

namespace YurtPusula.Testler;

/// <summary>Demonun kullanıcıya ilk görünüşü, teknisyenin yalnız kendi arızalarını görmesi, misafir KBS bildirimi ve KVKK anonimleştirme.</summary>
public sealed class GunlukIslemlerTesti : IDisposable
{
    /// <summary>
    /// A new Guid in N format per instance keeps repeated or parallel tests from sharing a database
    /// file.
    /// </summary>
    private readonly string _yol = Path.Combine(Path.GetTempPath(), "gi-" + Guid.NewGuid().ToString("N") + ".db");

    public void Dispose() => File.Delete(_yol);

    /// <summary>
    /// Creates a user with the yonetici role and signs in as that user, so later Kaydet calls run
    /// under that role. The caller owns the returned app and must dispose it.
    /// </summary>
    private Uygulama YoneticiyleAc()
    {
        var app = new Uygulama(new YurtPusulaSektoru(), _yol);
        app.Kimlik.OturumAc(app.KullaniciOlustur("Yönetici", "y@test.local", "Test12345", "yonetici"));
        return app;
    }

    [Fact]
    public void DemoIlkGorunus()
    {
        using var app = DemoKurulum.Ac(new YurtPusulaSektoru(), _yol);
        Assert.Equal(3, app.Say("bina", new Kosul()));
        var harita = Yp.YatakHaritasi(app, Tr.Bugun());
        foreach (var kod in new[] { "A-204-4", "B-104-1", "C-101-4", "C-103-4" })
        {
            // The id check proves the demo created a bed with this code. The bed then counts as
            // empty when the map has no entry for it or its entry reads bos.
            long yatak = app.Db.DegerTam("SELECT `id` FROM `yatak` WHERE `yatak_kodu` = ?", kod);
            Assert.True(yatak > 0 && (!harita.TryGetValue(yatak, out var h) || h.Durum == "bos"), kod + " boş olmalı");
        }
        // An array value in Kosul matches any of the listed states, here both imzalandi and aktif.
        var imzali = app.Listele("sozlesme", new Kosul { ["durum"] = new[] { "imzalandi", "aktif" } });
        Assert.NotEmpty(imzali);
        // Every signed or active contract must already carry at least one installment row.
        Assert.All(imzali, s => Assert.True(app.Say("taksit", new Kosul { ["sozlesme_id"] = s.Id }) > 0));
        Assert.True(app.Say("tahsilat_dagitim", new Kosul()) > 0);
        Assert.True(app.Say("giris_cikis", new Kosul { ["uyari"] = "kapanis_sonrasi" }) > 0);
        Assert.True(app.Say("giris_cikis", new Kosul { ["uyari"] = "izinsiz_gece_cikisi" }) > 0);
        Assert.True(app.Say("yoklama", new Kosul { ["durum"] = "acik" }) > 0 && app.Say("yoklama", new Kosul { ["durum"] = "kapandi" }) > 0);
        Assert.NotEmpty(Yp.KbsBekleyenler(app));
        Assert.NotEmpty(Yp.IzinGecikmeTara(app));
        // İzne bağlı çıkışa not eklemek bağı ve uyarıyı değiştirmez.
        var bagli = app.Listele("giris_cikis", new Kosul { ["izin_id >"] = 0, ["yon"] = "cikis" }, null, 1).Single();
        app.Kaydet("giris_cikis", new Kayit { ["not"] = "düzeltme" }, bagli.Id);
        var sonra = app.Bul("giris_cikis", bagli.Id)!;
        // Comparing tuples read before and after checks the link and the warning in one assertion.
        Assert.Equal((bagli.Tam("izin_id"), bagli.Metin("uyari")), (sonra.Tam("izin_id"), sonra.Metin("uyari")));
    }

    [Fact]
    public void OgrenciIzniniKendisiOnaylayamaz()
    {
        using var app = DemoKurulum.Ac(new YurtPusulaSektoru(), _yol);
        // The test takes an active ortaogretim student from the demo data, together with that
        // student's veli that has izin_onay_yetkisi = 1.
        var lise = app.Listele("ogrenci", new Kosul { ["ogrenim_duzeyi"] = "ortaogretim", ["durum"] = "aktif" }, null, 1).Single();
        long veli = app.Db.DegerTam("SELECT `id` FROM `veli` WHERE `ogrenci_id` = ? AND `izin_onay_yetkisi` = 1", lise.Id);
        long kul = app.KullaniciOlustur("Lise", "l@test.local", "Test12345", "ogrenci");
        // The account link is written with Db.Guncelle rather than Kaydet. The session then
        // switches to that student's account.
        app.Db.Guncelle("ogrenci", new Kayit { ["kullanici_id"] = kul }, lise.Id);
        app.Kimlik.OturumAc(kul);
        var izin = new Kayit { ["ogrenci_id"] = lise.Id, ["cikis_planlanan"] = "2030-01-04 17:00:00", ["donus_planlanan"] = "2030-01-06 19:00:00", ["durum"] = "disarida" };
        // Signed in as the student, a save that claims the parent's approval must throw Hata. The
        // approval fields are merged onto Kopya() of izin, and izin is saved on the next line
        // without them.
        Assert.Throws<Hata>(() => app.Kaydet("izin", izin.Kopya().Birlestir(new Kayit { ["veli_onay_durumu"] = "onaylandi", ["onaylayan_veli_id"] = veli })));
        // Saved without approval, the leave is stored as talep even though disarida was requested.
        Assert.Equal("talep", app.Bul("izin", app.Kaydet("izin", izin))!.Metin("durum"));
    }

    [Fact]
    public void TeknisyenYalnizKendisineAtananArizalariGorur()
    {
        using var app = YoneticiyleAc();
        long t1 = app.KullaniciOlustur("Teknik Bir", "t1@test.local", "Test12345", "teknik");
        long t2 = app.KullaniciOlustur("Teknik İki", "t2@test.local", "Test12345", "teknik");
        // Local helper that saves one fault for the shared laundry area, assigned to the given
        // user, or to nobody when null.
        long Ariza(long? atanan) => app.Kaydet("talep_ariza", new Kayit
            { ["ortak_alan"] = "Çamaşırhane", ["kategori"] = "elektrik", ["aciklama"] = "Makine çalışmıyor.", ["atanan"] = atanan });
        long benim = Ariza(t1);
        Ariza(t2);
        Ariza(null);
        app.Kimlik.OturumAc(t1);
        // Signed in as t1, the list query returns only t1's fault; neither t2's fault nor the
        // unassigned one is visible.
        Assert.Equal([benim], app.Motor.ListeSorgula("talep_ariza", new ListeIstegi()).Kayitlar.Select(k => k.Id));
    }

    [Fact]
    public void GecBildirilenMisafirGecSayilir()
    {
        using var app = YoneticiyleAc();
        // The overnight guest arrived four days before today and is marked as reported today.
        string gun = Tr.TarihEkle(Tr.Bugun(), -4);
        app.Kaydet("kapi_defteri", new Kayit { ["ziyaretci_ad_soyad"] = "Misafir Kişi", ["yatili"] = 1, ["giris_zamani"] = gun + " 10:00:00" });
        Yp.KbsBildirildi(app, Yp.KbsBekleyenler(app).Single());
        // The compliance report over that span has one row. It is rated gec and credited to the
        // signed-in yonetici who made the mark.
        var satir = Yp.KbsUyum(app, gun, Tr.Bugun()).Satirlar.Single();
        Assert.Equal(("gec", app.Kimlik.KullaniciId), (satir.Sonuc, satir.Bildiren));
    }

    [Fact]
    public void AnonimlestirmeGirisHesabiniVeIzinAdresiniSiler()
    {
        using var app = YoneticiyleAc();
        long kul = app.KullaniciOlustur("Can Ayrılan", "can@test.local", "Test12345", "ogrenci");
        long veliKul = app.KullaniciOlustur("Veli Ayrılan", "veli@test.local", "Test12345", "veli");
        long ogr = app.Kaydet("ogrenci", new Kayit
            { ["ad"] = "Can", ["soyad"] = "Ayrılan", ["cinsiyet"] = "erkek", ["ogrenim_duzeyi"] = "universite", ["kullanici_id"] = kul, ["durum"] = "ayrildi" });
        // The parent has a login account of its own, which must survive the student's
        // anonymisation.
        app.Kaydet("veli", new Kayit { ["ogrenci_id"] = ogr, ["ad_soyad"] = "Veli Ayrılan", ["telefon"] = "05321112233", ["kullanici_id"] = veliKul });
        long izin = app.Kaydet("izin", new Kayit { ["ogrenci_id"] = ogr, ["cikis_planlanan"] = "2026-01-02 10:00:00", ["donus_planlanan"] = "2026-01-03 10:00:00",
            ["gidilecek_adres"] = "Ankara", ["gidilecek_kisi_tel"] = "05320000000" });
        Yp.Anonimlestir(app, ogr);
        var hesap = app.Db.Satir("SELECT * FROM `kullanici` WHERE `id` = ?", kul)!;
        // After Yp.Anonimlestir the student's account row still exists under the same id, but
        // reads Anonim with empty eposta and telefon and aktif 0.
        Assert.Equal(("Anonim", "", "", 0L), (hesap.Metin("ad_soyad"), hesap.Metin("eposta"), hesap.Metin("telefon"), hesap.Tam("aktif")));
        // The parent's account name is left untouched.
        Assert.Equal("Veli Ayrılan", app.KullaniciAdi(veliKul));
        var iz = app.Bul("izin", izin)!;
        // The two leave fields are concatenated and compared with empty text, so the address and
        // the contact phone must both be cleared.
        Assert.Equal("", iz.Metin("gidilecek_adres") + iz.Metin("gidilecek_kisi_tel"));
    }
}
