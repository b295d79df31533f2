namespace CY.Veri;

public sealed record TestSonucu(string Ad, bool Basarili, string Mesaj);

/// <summary>Davranis.Test kayıtlarını boş bir veritabanında, tam yetkili (yonetici) kullanıcıyla koşturur.</summary>
public static class TestKosucu
{
    public static List<TestSonucu> HepsiniCalistir(Sektor sektor)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        // This Davranis is built only to read the test names. Each test then gets its own Uygulama
        // and file.
        return d.Testler.Select(t => Calistir(sektor, t.Ad)).ToList();
    }

    /// <summary>Adı verilen testi kendi geçici veritabanında koşturur; her istisna başarısızlıktır.</summary>
    public static TestSonucu Calistir(Sektor sektor, string ad)
    {
        // A unique file per run, so tests never see each other's data.
        var yol = Path.Combine(Path.GetTempPath(), "cy-test-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            using var app = new Uygulama(sektor, yol);
            var test = app.Davranis.Testler.FirstOrDefault(t => t.Ad == ad);
            // An unknown name yields the default element, whose Calistir is null.
            if (test.Calistir == null) return new TestSonucu(ad, false, "Test bulunamadı.");
            app.Kimlik.OturumAc(app.KullaniciOlustur("Test Yöneticisi", "yonetici@test.local", "Test12345", "yonetici"));
            test.Calistir(app);
            return new TestSonucu(ad, true, "");
        }
        catch (Exception e) when (e is DogrulamaHatasi or Hata)
        {
            return new TestSonucu(ad, false, e.Message);
        }
        catch (Exception e)
        {
            return new TestSonucu(ad, false, e.GetType().Name + ": " + e.Message);
        }
        finally
        {
            // The using scope ends inside try, so the connection is already closed when the files
            // are deleted.
            DosyaSil(yol);
        }
    }

    internal static void DosyaSil(string yol)
    {
        // Also removes SQLite's side files for the same database.
        foreach (var ek in new[] { "", "-journal", "-wal", "-shm" })
            if (File.Exists(yol + ek)) File.Delete(yol + ek);
    }
}

/// <summary>Demo: taze demo veritabanı, firma_adi = DemoFirmaAdi, yonetici oturumu, sektörün Demo yükleyicisi.</summary>
public static class DemoKurulum
{
    public static Uygulama Ac(Sektor sektor, string dosyaYolu)
    {
        // The demo always starts empty. Any database already at this path is deleted.
        TestKosucu.DosyaSil(dosyaYolu);
        var app = new Uygulama(sektor, dosyaYolu);
        try
        {
            app.AyarYaz("firma_adi", sektor.DemoFirmaAdi);
            app.Kimlik.OturumAc(app.KullaniciOlustur("Demo Yönetici", "yonetici@demo.local", "Demo1234", "yonetici"));
            // The whole demo load runs in one Db.Islem call.
            if (app.Davranis.DemoYukleyici is { } yukle) app.Db.Islem(() => yukle(app));
            return app;
        }
        catch
        {
            // On failure the connection is closed before rethrowing. The caller receives the app
            // only on success.
            app.Dispose();
            throw;
        }
    }
}
