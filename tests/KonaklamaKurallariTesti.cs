/*
 * Exercises rules that Kaydet and the Yp calls enforce on accommodation records. Every test starts
 * from the fixture the constructor builds: a signed-in yonetici, building L, a three-bed room L-1
 * for girls, and a term with two monthly tariffs. Helpers add a high-school student with a primary
 * parent, read the room's bed ids in id order, and sign a contract for a student on a bed in that
 * term. The tests cover rolled-back registration, bed renaming and resizing, numbering, overdue
 * installments, payment allocation, discount approval, termination accounting, term item
 * replacement, bulk re-registration, and fields that only Bul returns.
 */
using CY.Veri;
using Xunit;

namespace YurtPusula.Testler;

/// <summary>Yalnız Yp kancalarının ulaştığı motor kuralları: geri alınan kayıt, oda yatakları, numaralar,
/// dönem kalemleri ve sanal alanlar; geciken taksit, tahsilat dağıtımı, indirim onayı ve fesih sonrası ödenen.</summary>
public sealed class KonaklamaKurallariTesti : IDisposable
{
    private readonly string _yol = Path.Combine(Path.GetTempPath(), "kk-" + Guid.NewGuid().ToString("N") + ".db");
    private readonly Uygulama _app;
    /// <summary>
    /// _donem stays 0 until the constructor's first Donem call returns. Donem reads it to choose
    /// between inserting and updating.
    /// </summary>
    private readonly long _bina, _oda, _donem;

    public KonaklamaKurallariTesti()
    {
        _app = new Uygulama(new YurtPusulaSektoru(), _yol);
        _app.Kimlik.OturumAc(_app.KullaniciOlustur("Yönetici", "y@test.local", "Test12345", "yonetici"));
        _bina = _app.Kaydet("bina", new Kayit { ["ad"] = "Lise", ["kod"] = "L", ["cinsiyet"] = "karma", ["ogrenci_kabul"] = "ortaogretim" });
        _oda = _app.Kaydet("oda", new Kayit { ["bina_id"] = _bina, ["oda_no"] = "L-1", ["oda_tipi"] = "uc", ["kapasite"] = 3, ["cinsiyet"] = "kiz" });
        // Creates the term with two items: 9000 for kahvalti_aksam and 7000 for tam_pansiyon.
        _donem = Donem(9000m, 7000m);
    }

    public void Dispose()
    {
        _app.Dispose();
        File.Delete(_yol);
    }

    /// <summary>
    /// Saves the term with one item per fee. The first fee gets kahvalti_aksam and every later fee
    /// gets tam_pansiyon. While _donem is 0 a new term is inserted. After that the same term is
    /// updated and its items are replaced by the given list, as DonemKalemleriKayittaDegisir
    /// checks.
    /// </summary>
    private long Donem(params decimal[] ucretler) => _app.Kaydet("donem", new Kayit
    {
        ["ad"] = "2026-2027", ["tur"] = "akademik_yil", ["baslangic"] = "2026-09-01", ["bitis"] = "2027-06-30",
        ["varsayilan_taksit_sayisi"] = 10, ["varsayilan_odeme_gunu"] = 5, ["kdv_orani"] = 10m, ["fiyatlar_kdv_dahil"] = 1,
    }, _donem > 0 ? _donem : null, ucretler.Select((u, i) => new Kayit
    {
        ["bina_id"] = _bina, ["oda_tipi"] = "uc", ["banyolu"] = 0, ["yemek_paketi"] = i == 0 ? "kahvalti_aksam" : "tam_pansiyon", ["aylik_ucret"] = u,
    }));

    /// <summary>
    /// The yetkiliVeli flag sets izin_onay_yetkisi on the primary parent. Passing false is how
    /// EngellenenKayitHicbirSeyYazmaz gets a registration that throws.
    /// </summary>
    private long Ogrenci(bool yetkiliVeli = true)
    {
        long o = _app.Kaydet("ogrenci", new Kayit
        {
            ["ad"] = "Ece", ["soyad"] = "Lise", ["cinsiyet"] = "kiz", ["ogrenim_duzeyi"] = "ortaogretim", ["dogum_tarihi"] = "2010-05-01",
        });
        _app.Kaydet("veli", new Kayit { ["ogrenci_id"] = o, ["ad_soyad"] = "Veli", ["telefon"] = "05321112233", ["birincil"] = 1, ["izin_onay_yetkisi"] = yetkiliVeli ? 1 : 0 });
        return o;
    }

    /// <summary>
    /// Beds are read straight from the database in id order, so index 0 is the first bed created
    /// for the room.
    /// </summary>
    private List<long> Yataklar() => _app.Db.KolonTam("SELECT `id` FROM `yatak` WHERE `oda_id` = ? ORDER BY `id`", _oda);

    /// <summary>
    /// Saves the contract directly as imzalandi in the constructor's term.
    /// </summary>
    private long Sozlesme(long ogr, long yatak) => _app.Kaydet("sozlesme", new Kayit
    {
        ["ogrenci_id"] = ogr, ["donem_id"] = _donem, ["yatak_id"] = yatak, ["durum"] = "imzalandi", ["imza_tarihi"] = "2026-08-20",
    });

    [Fact]
    public void EngellenenKayitHicbirSeyYazmaz()
    {
        long ogr = Ogrenci(yetkiliVeli: false);
        long yatak = Yataklar()[0];
        var sozlesme = new Kayit { ["ogrenci_id"] = ogr, ["donem_id"] = _donem, ["yatak_id"] = yatak, ["durum"] = "imzalandi", ["imza_tarihi"] = "2026-08-20" };
        // The wizard must throw. The asserts that follow check that nothing it began was kept: no
        // contract, installment or placement rows, the student still on_kayit, and the bed still
        // bos.
        Assert.Throws<Hata>(() => Yp.KayitSihirbazi(_app, sozlesme, true));
        Assert.Equal(0, _app.Say("sozlesme", new Kosul()) + _app.Say("taksit", new Kosul()) + _app.Say("yerlesim", new Kosul()));
        Assert.Equal("on_kayit", _app.Bul("ogrenci", ogr)!.Metin("durum"));
        Assert.Equal("bos", _app.Bul("yatak", yatak)!.Metin("durum"));
    }

    [Fact]
    public void OdaKaydiYataklariniDuzenler()
    {
        // Saving the room created one bed per unit of capacity, coded as the room number plus a
        // running suffix.
        Assert.Equal(new[] { "L-1-1", "L-1-2", "L-1-3" }, _app.Listele("yatak", new Kosul { ["oda_id"] = _oda }, "id ASC").Select(y => y.Metin("yatak_kodu")));
        // Renaming the room to L-2 and lowering its capacity to 2 recodes the remaining beds and
        // drops the third one.
        _app.Kaydet("oda", new Kayit { ["oda_no"] = "L-2", ["kapasite"] = 2 }, _oda);
        Assert.Equal(new[] { "L-2-1", "L-2-2" }, _app.Listele("yatak", new Kosul { ["oda_id"] = _oda }, "id ASC").Select(y => y.Metin("yatak_kodu")));
        Sozlesme(Ogrenci(), Yataklar()[1]);
        // Once the second bed is under contract, shrinking the room to one bed throws and both
        // beds stay.
        Assert.Throws<Hata>(() => _app.Kaydet("oda", new Kayit { ["kapasite"] = 1 }, _oda));
        Assert.Equal(2, Yataklar().Count);
    }

    [Fact]
    public void SozlesmeVeMakbuzNumaralanir()
    {
        // The year part of each number comes from Saat.Simdi, formatted with Yp.Inv.
        var yil = Saat.Simdi.Year.ToString(Yp.Inv);
        var yataklar = Yataklar();
        long s1 = Sozlesme(Ogrenci(), yataklar[0]), s2 = Sozlesme(Ogrenci(), yataklar[1]);
        // Contracts are numbered SZ-year- with a five-digit counter, 00001 and then 00002 in save
        // order.
        Assert.Equal("SZ-" + yil + "-00001", _app.Bul("sozlesme", s1)!.Metin("sozlesme_no"));
        Assert.Equal("SZ-" + yil + "-00002", _app.Bul("sozlesme", s2)!.Metin("sozlesme_no"));
        long t = _app.Kaydet("tahsilat", new Kayit { ["ogrenci_id"] = _app.Bul("sozlesme", s1)!.Tam("ogrenci_id"), ["tutar"] = 500m, ["odeme_yontemi"] = "nakit" });
        // Receipts use their own MK counter, so the first payment gets 00001 even though two
        // contracts already exist.
        Assert.Equal("MK-" + yil + "-00001", _app.Bul("tahsilat", t)!.Metin("makbuz_no"));
    }

    [Fact]
    public void VadesiGecenTaksitTazelemedeGecikir()
    {
        long sid = Sozlesme(Ogrenci(), Yataklar()[0]);
        var son = _app.Listele("taksit", new Kosul { ["sozlesme_id"] = sid }, "vade_tarihi DESC", 1).Single();
        // The installment with the latest due date is moved to yesterday by a direct update, so
        // only the refresh call can change its state.
        _app.Db.Guncelle("taksit", new Kayit { ["vade_tarihi"] = Tr.TarihEkle(Tr.Bugun(), -1) }, son.Id);
        Yp.GecikenleriTazele(_app);
        Assert.Equal("gecikti", _app.Bul("taksit", son.Id)!.Metin("durum"));
    }

    [Fact]
    public void TahsilatOnceEskiSozlesmeyeSonraGelecekDepozitoyaGider()
    {
        long ogr = Ogrenci(), yatak = Yataklar()[0];
        long s1 = Sozlesme(ogr, yatak);
        // A second term with a 4000 deposit. The contract below uses it for the same student and
        // bed.
        long gelecek = _app.Kaydet("donem", new Kayit { ["ad"] = "2027-2028", ["baslangic"] = "2027-09-01", ["bitis"] = "2028-06-30" }, null,
            [new Kayit { ["bina_id"] = _bina, ["oda_tipi"] = "uc", ["yemek_paketi"] = "kahvalti_aksam", ["aylik_ucret"] = 9900m, ["depozito"] = 4000m }]);
        long s2 = _app.Kaydet("sozlesme", new Kayit { ["ogrenci_id"] = ogr, ["donem_id"] = gelecek, ["yatak_id"] = yatak, ["durum"] = "imzalandi" });
        _app.Kaydet("tahsilat", new Kayit { ["ogrenci_id"] = ogr, ["tutar"] = 9000m, ["odeme_yontemi"] = "nakit" });
        // The whole 9000 payment lands on the oldest installment of the current contract.
        Assert.Equal(9000m, _app.Listele("taksit", new Kosul { ["sozlesme_id"] = s1 }, "vade_tarihi ASC", 1).Single().Ondalik("odenen"));
        // The future contract's deposit receives nothing, so the older contract's installment is
        // paid ahead of the future deposit.
        Assert.Equal(0m, _app.Listele("taksit", new Kosul { ["sozlesme_id"] = s2, ["tur"] = "depozito" }).Single().Ondalik("odenen"));
    }

    [Fact]
    public void MuhasebeIndirimOnayiniKendisiVeremez()
    {
        long sid = _app.Kaydet("sozlesme", new Kayit
            { ["ogrenci_id"] = Ogrenci(), ["donem_id"] = _donem, ["yatak_id"] = Yataklar()[0], ["durum"] = "taslak", ["ek_indirim_tutari"] = 500m });
        _app.Kimlik.OturumAc(_app.KullaniciOlustur("Muhasebe", "m@test.local", "Test12345", "muhasebe"));
        // The muhasebe user cannot approve and sign in the same save.
        Assert.Throws<Hata>(() => _app.Kaydet("sozlesme", new Kayit { ["durum"] = "imzalandi", ["indirim_onayi"] = 1 }, sid));
        // Approving alone is accepted. Signing afterwards still throws, so an approval given by
        // this same user does not allow signing.
        _app.Kaydet("sozlesme", new Kayit { ["indirim_onayi"] = 1 }, sid);
        Assert.Throws<Hata>(() => _app.Kaydet("sozlesme", new Kayit { ["durum"] = "imzalandi" }, sid));
    }

    [Fact]
    public void FesihSonrasiOdenenUcretIadeyiIcerir()
    {
        long ogr = Ogrenci(), sid = Sozlesme(ogr, Yataklar()[0]);
        // 27000 is three times the 9000 first tariff, paid before the termination is saved.
        _app.Kaydet("tahsilat", new Kayit { ["ogrenci_id"] = ogr, ["tutar"] = 27000m, ["odeme_yontemi"] = "nakit", ["tarih"] = "2026-09-02" });
        _app.Kaydet("sozlesme", new Kayit { ["durum"] = "feshedildi", ["fesih_tarihi"] = "2026-10-10", ["fesih_nedeni"] = "ekonomik" }, sid);
        var s = _app.Bul("sozlesme", sid)!;
        // The earned fee of 18000 is twice 9000, and the refund is 27000 − 18000 = 9000.
        Assert.Equal((18000m, 9000m), (s.Ondalik("hak_edilen_ucret"), s.Ondalik("iade_veya_borc")));
        // FesihHesap still reports the full 27000 as paid, including the part being refunded.
        Assert.Equal(27000m, Yp.FesihHesap(_app, s, null).OdenenUcret);
    }

    [Fact]
    public void DonemKalemleriKayittaDegisir()
    {
        // The constructor's two fees produced two items.
        Assert.Equal(2, _app.Kalemler("donem", _donem).Count);
        // Saving the same term with a single fee leaves one item of 9500.
        Donem(9500m);
        var kalem = Assert.Single(_app.Kalemler("donem", _donem));
        Assert.Equal(9500m, kalem.Ondalik("aylik_ucret"));
        // Three fees throw: the second and third both get tam_pansiyon for the same building, room
        // type and banyolu value.
        Assert.Throws<Hata>(() => Donem(9500m, 9500m, 9600m));
    }

    [Fact]
    public void YenidenKayitHataliOgrenciyiAtlarIleriTarihteYatakRezerve()
    {
        var yataklar = Yataklar();
        long o1 = Ogrenci(), o2 = Ogrenci();
        Sozlesme(o1, yataklar[0]);
        // o2's contract is switched to tam_pansiyon by a direct update, and the target term has no
        // tariff for that package.
        _app.Db.Guncelle("sozlesme", new Kayit { ["yemek_paketi"] = "tam_pansiyon" }, Sozlesme(o2, yataklar[1]));
        // o1 is also placed in its bed.
        _app.Kaydet("yerlesim", new Kayit { ["ogrenci_id"] = o1, ["yatak_id"] = yataklar[0], ["giris_zamani"] = "2026-09-01 10:00:00" });
        long hedef = _app.Kaydet("donem", new Kayit { ["ad"] = "2099", ["baslangic"] = "2099-09-01", ["bitis"] = "2100-06-30" }, null,
            [new Kayit { ["bina_id"] = _bina, ["oda_tipi"] = "uc", ["yemek_paketi"] = "kahvalti_aksam", ["aylik_ucret"] = 9900m }]);
        // Only o1 yields a contract. o2 is skipped with a message that mentions tarife.
        var (uretilen, atlanan) = Yp.TopluYenidenKayit(_app, _donem, hedef, [o1, o2]);
        Assert.Equal(1, uretilen);
        Assert.Contains("tarife", Assert.Single(atlanan));
        // Queried on a day inside the target term, the map shows o1's bed as rezerve.
        Assert.Equal("rezerve", Yp.YatakHaritasi(_app, "2099-09-15")[yataklar[0]].Durum);
    }

    [Fact]
    public void SanalAlanlarBuldaVarListeledeYok()
    {
        long yatak = Yataklar()[0];
        Assert.Equal("bos", _app.Bul("yatak", yatak)!.Metin("durum"));
        // durum comes back from Bul as bos, while the Listele row for the same bed has no such
        // field: Var returns false.
        Assert.False(_app.Listele("yatak", new Kosul { ["id"] = yatak }).Single().Var("durum"));
    }
}
