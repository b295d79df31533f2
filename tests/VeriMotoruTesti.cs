/*
 * Tests Uygulama's own data layer on bina, yatak and donem_tarife rows. It covers Kosul key
 * suffixes as comparison operators, role-based write checks, saves that skip the audit log,
 * partial updates, defaults, exact cent amounts and nested Db.Islem rollbacks. No user is signed
 * in except where a role is under test. Each instance has its own temporary database, and the app
 * is disposed before the file is deleted.
 */
using CY.Veri;
using Xunit;

namespace YurtPusula.Testler;

/// <summary>Veri motorunun kendi kuralları: koşul işleçleri, yazma yetkisi, sessiz kayıt, kısmi güncelleme,
/// yeni kayıt varsayılanları ve işlemin geri alınması. Kaydetme kancası olmayan bina/yatak kayıtlarıyla.</summary>
public sealed class VeriMotoruTesti : IDisposable
{
    private readonly string _yol = Path.Combine(Path.GetTempPath(), "vm-" + Guid.NewGuid().ToString("N") + ".db");
    private readonly Uygulama _app;

    public VeriMotoruTesti() => _app = new Uygulama(new YurtPusulaSektoru(), _yol);

    public void Dispose()
    {
        _app.Dispose();
        File.Delete(_yol);
    }

    /// <summary>
    /// kat defaults to 1. Passing null saves a building with no floor count, which the null
    /// operators rely on.
    /// </summary>
    private long Bina(string kod, long? kat = 1) =>
        _app.Kaydet("bina", new Kayit { ["ad"] = "Bina " + kod, ["kod"] = kod, ["kat_sayisi"] = kat });

    /// <summary>
    /// Codes come back sorted by kod, so expected arrays are listed alphabetically.
    /// </summary>
    private string[] Kodlar(Kosul k) => _app.Listele("bina", k, "kod ASC").Select(b => b.Metin("kod")).ToArray();

    [Fact]
    public void KosulIsleclari()
    {
        Bina("A", 2);
        Bina("B", 5);
        Bina("C", null);
        Assert.Equal(new[] { "A", "C" }, Kodlar(new Kosul { ["kod"] = new[] { "A", "C" } }));
        // An empty list matches nothing rather than every row.
        Assert.Empty(Kodlar(new Kosul { ["kod"] = new List<string>() }));
        // A null value matches only C, whose kat_sayisi was saved as null.
        Assert.Equal(new[] { "C" }, Kodlar(new Kosul { ["kat_sayisi"] = null }));
        Assert.Equal(new[] { "A", "B" }, Kodlar(new Kosul { ["kat_sayisi !="] = null }));
        // != 5 keeps C, so a null counts as different from 5.
        Assert.Equal(new[] { "A", "C" }, Kodlar(new Kosul { ["kat_sayisi !="] = 5 }));
        Assert.Equal(new[] { "B" }, Kodlar(new Kosul { ["kat_sayisi >"] = 2 }));
        // Two keys on the same column combine, here 2 ≤ kat < 5, which leaves only A.
        Assert.Equal(new[] { "A" }, Kodlar(new Kosul { ["kat_sayisi >="] = 2, ["kat_sayisi <"] = 5 }));
        // <= 5 counts A and B; C's null is not counted.
        Assert.Equal(2, _app.Say("bina", new Kosul { ["kat_sayisi <="] = 5 }));
        // An order string carrying more than a column and direction is refused with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => _app.Listele("bina", new Kosul(), "kod; DROP TABLE bina"));
    }

    [Fact]
    public void YazmaYetkisiOlmayanRolKaydedemez()
    {
        _app.Kimlik.OturumAc(_app.KullaniciOlustur("Kapı Görevlisi", "kapi@test.local", "Test12345", "guvenlik"));
        // The save under the guvenlik role throws and leaves no row behind.
        Assert.Throws<Hata>(() => Bina("G"));
        Assert.Equal(0, _app.Say("bina", new Kosul()));
    }

    [Fact]
    public void SessizKayitDenetimeYazilmaz()
    {
        long b = _app.Kaydet("bina", new Kayit { ["ad"] = "Sessiz", ["kod"] = "S" }, s: KaydetSecenek.SessizSecenek);
        // The insert made with SessizSecenek leaves the audit log empty. The later normal update
        // then adds exactly one guncelle entry.
        Assert.Empty(_app.Denetim());
        _app.Kaydet("bina", new Kayit { ["kod"] = "S2" }, b);
        Assert.Equal("guncelle", Assert.Single(_app.Denetim()).Metin("islem"));
    }

    [Fact]
    public void KismiGuncellemeSaklananAlanlariKorur()
    {
        long b = Bina("M", 3);
        // Only kat_sayisi and kart_yenile are sent. ad and kod keep their stored values, and
        // kart_yenile does not come back from Listele.
        _app.Kaydet("bina", new Kayit { ["kat_sayisi"] = 4, ["kart_yenile"] = 1 }, b);
        var k = Assert.Single(_app.Listele("bina", new Kosul { ["id"] = b }));
        Assert.Equal(("Bina M", "M", 4L), (k.Metin("ad"), k.Metin("kod"), k.Tam("kat_sayisi")));
        Assert.False(k.Var("kart_yenile"));
    }

    [Fact]
    public void YeniKayittaOnayAlaniSifirVeParaKurusuTam()
    {
        long y = _app.Kaydet("yatak", new Kayit { ["oda_id"] = 1, ["yatak_kodu"] = "Y-1" });
        // A new bed saved without bakimda is found by bakimda = 0, so that field starts at zero.
        Assert.Equal(y, _app.Listele("yatak", new Kosul { ["bakimda"] = 0 }).Single().Id);
        _app.Kaydet("donem_tarife", new Kayit { ["donem_id"] = 1, ["aylik_ucret"] = 6930.91m });
        _app.Kaydet("donem_tarife", new Kayit { ["donem_id"] = 1, ["aylik_ucret"] = 0.1m });
        // 6930.91 + 0.1 sums to exactly 6931.01, and the first item reads back 6930.91, so cent
        // amounts round-trip without drift.
        Assert.Equal(6931.01m, _app.Db.DegerOndalik("SELECT SUM(`aylik_ucret`) FROM `donem_tarife` WHERE `donem_id` = ?", 1));
        Assert.Equal(6930.91m, _app.Kalemler("donem", 1)[0].Ondalik("aylik_ucret"));
    }

    [Fact]
    public void IslemHataVerinceHepsiGeriAlinir()
    {
        Assert.Throws<Hata>(() => _app.Db.Islem(() =>
        {
            // The outer Islem throws after the nested one has finished, so both R1 and R2 are
            // rolled back.
            Bina("R1");
            _app.Db.Islem(() => Bina("R2"));
            throw new Hata("dur");
        }));
        Assert.Equal(0, _app.Say("bina", new Kosul()));
        // Dıştaki işlem içte yakalanan hatayı sürdürürse yalnız iç kısım geri alınır.
        _app.Db.Islem(() =>
        {
            Bina("D");
            try { _app.Db.Islem(() => { Bina("I"); throw new Hata("iç"); }); } catch (Hata) { }
        });
        Assert.Equal(new[] { "D" }, Kodlar(new Kosul()));
    }
}
