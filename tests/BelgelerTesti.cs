/*
 * Each test renders document codes through BelgeServisi against one demo database that the class
 * fixture opens, and then checks the HTML against values read from the same records or computed by
 * the Tr and Yp helpers. Ilk picks the first matching demo record with raw SQL, and Belge turns a
 * missing document into a failure that names the code. The tests share this database. MaliBelgeler
 * writes an extra placement row into it, and that row stays there for the other tests in the
 * class.
 */
using CY.Belge;
using CY.Veri;
using Xunit;
using static YurtPusula.Yp;

namespace YurtPusula.Testler;

/// <summary>On beş belge demo kayıtları üzerinden HTML'e yazılır; her belgenin söylemesi gereken denetlenir.</summary>
public sealed class BelgelerTesti(BelgelerTesti.Demo d) : IClassFixture<BelgelerTesti.Demo>
{
    /// <summary>Sınıfın paylaştığı demo uygulaması (yönetici oturumu).</summary>
    public sealed class Demo : IDisposable
    {
        /// <summary>
        /// The GUID in the file name gives every fixture instance its own database file, so
        /// separate runs never open the same file.
        /// </summary>
        private readonly string _dosya = Path.Combine(Path.GetTempPath(), "yp-belge-" + Guid.NewGuid().ToString("N") + ".db");
        public Uygulama App { get; }
        public Demo() => App = DemoKurulum.Ac(new YurtPusulaSektoru(), _dosya);
        /// <summary>
        /// The app is disposed before the file is deleted so that the file is released first. An
        /// IOException on delete is ignored, so a failed cleanup does not fail the test class.
        /// </summary>
        public void Dispose() { App.Dispose(); try { File.Delete(_dosya); } catch (IOException) { } }
    }

    private Uygulama App => d.App;
    /// <summary>
    /// LIMIT 1 is appended to the text, so the query passed in must not end with its own LIMIT or a
    /// semicolon. An empty result becomes a failure that quotes the query.
    /// </summary>
    private Kayit Ilk(string sql) => App.Db.Satir(sql + " LIMIT 1") ?? throw new Xunit.Sdk.XunitException("Demo kaydı yok: " + sql);
    /// <summary>
    /// A null from Html becomes a failure here, so BelgeKosulu_Reddeder calls Html directly to
    /// observe that null.
    /// </summary>
    private string Belge(string varlik, long id, string kod) => BelgeServisi.Html(App, varlik, id, kod) ?? throw new Xunit.Sdk.XunitException(kod + " yazılmadı");
    private static string P(decimal x) => Tr.ParaBicim(x, "₺");

    [Fact]
    public void Yazici_KalinVeKacis()
    {
        // The `**` in the raw text is expected to become strong, while text passed through Kacis
        // keeps its asterisks and backslash and has its angle brackets escaped.
        var b = BelgeServisi.Yazici(App, "Deneme", null, null, DateTime.Today, true);
        b.Paragraf("**Kalın** " + BelgeBicim.Kacis(@"a**b* <c> \d"));
        var html = b.Html();
        Assert.Contains(@"<strong>Kalın</strong> a**b* &lt;c&gt; \d", html);
        Assert.Contains("A4 landscape", html);
        Assert.Contains(App.Ayar("firma_adi")!, html);
    }

    [Fact]
    public void MaliBelgeler()
    {
        var s = Ilk("SELECT * FROM `sozlesme` WHERE `durum` = 'imzalandi'");
        var soz = Belge("sozlesme", s.Id, "barinma-sozlesmesi");
        Assert.Contains(App.Sema.Belgeler.First(x => x.Kod == "barinma-sozlesmesi").Baslik, soz);
        // The footer row is matched as exact markup, including the empty middle cell, so any
        // change to the table layout breaks this assertion.
        Assert.Contains("<tfoot><tr><td>Net barınma ücreti (KDV dahil)</td><td class=\"sag\"></td><td class=\"sag\">" + P(s.Ondalik("net_ucret")), soz);
        Assert.Contains(s.Tam("taksit_sayisi") + " taksit · ilk vade " + Tr.TarihBicim(s["ilk_vade"]), soz);
        var plan = Belge("sozlesme", s.Id, "odeme-plani");
        foreach (var t in App.Listele("taksit", new Kosul { ["sozlesme_id"] = s.Id }))
            Assert.Contains(t.Metin("aciklama"), plan);

        // The IN subquery selects a non-cancelled collection that has at least one distribution
        // row, so the receipt has lines to check.
        var t2 = Ilk("SELECT * FROM `tahsilat` WHERE `iptal` = 0 AND `id` IN (SELECT `tahsilat_id` FROM `tahsilat_dagitim`)");
        var makbuz = Belge("tahsilat", t2.Id, "makbuz");
        Assert.Contains(Tr.Yaziyla(t2.Ondalik("tutar")), makbuz);
        foreach (var dg in App.Listele("tahsilat_dagitim", new Kosul { ["tahsilat_id"] = t2.Id }))
            Assert.Contains(App.Bul("taksit", dg.Tam("taksit_id"))!.Metin("aciklama") + "</td><td>", makbuz);

        var bitti = Ilk("SELECT * FROM `sozlesme` WHERE `durum` = 'tamamlandi'");
        // The expected refund comes from the Yp Ilisik helper, so the document and that helper
        // must agree on the amount.
        Assert.Contains("Öğrenciye toplam iade</td><td class=\"sag\">" + P(Ilisik(App, bitti).ToplamIade), Belge("sozlesme", bitti.Id, "ilisik-kesme"));
        // Sonraki bir konaklamanın çıkışı eski sözleşmenin tutanağına geçmez.
        var kendi = Ilk("SELECT * FROM `yerlesim` WHERE `sozlesme_id` = " + bitti.Id);
        // The new placement runs from 3 to 10 days after this contract's own checkout, on the same
        // bed and for the same student. Its checkout note must still not appear on the old
        // contract's record.
        var sonra = Cevir.Tarih(kendi.Metin("cikis_zamani"))!.Value.Date;
        App.Kaydet("yerlesim", new Kayit { ["ogrenci_id"] = bitti["ogrenci_id"], ["yatak_id"] = kendi["yatak_id"], ["giris_zamani"] = TarihMetni(sonra.AddDays(3)) + " 12:00:00",
            ["cikis_zamani"] = TarihMetni(sonra.AddDays(10)) + " 12:00:00", ["cikis_kontrol"] = "Yaz konaklaması teslimi" });
        var tutanak = Belge("sozlesme", bitti.Id, "ilisik-kesme");
        Assert.Contains(kendi.Metin("cikis_kontrol"), tutanak);
        Assert.DoesNotContain("Yaz konaklaması teslimi", tutanak);

        // The statement is rendered for the student of the receipt above, so that receipt number
        // must appear, along with the balance from Borc.
        var ekstre = Belge("ogrenci", t2.Tam("ogrenci_id"), "hesap-ekstresi");
        Assert.Contains(t2.Metin("makbuz_no"), ekstre);
        Assert.Contains(P(Borc(App, t2.Tam("ogrenci_id"), false)), ekstre);
    }

    [Fact]
    public void OgrenciVeBinaBelgeleri()
    {
        // A non-empty card code is required so that the card assertion has a code to look for.
        var o = Ilk("SELECT * FROM `ogrenci` WHERE `durum` = 'aktif' AND `kart_kodu` <> ''");
        var ad = o.Metin("ad") + " " + o.Metin("soyad");
        Assert.Contains("Açık rıza", Belge("ogrenci", o.Id, "kvkk-formu"));
        var kart = Belge("ogrenci", o.Id, "yurt-karti");
        Assert.Contains("<svg", kart);
        Assert.Contains(o.Metin("kart_kodu"), kart);
        var belge = Belge("ogrenci", o.Id, "barinma-belgesi");
        Assert.Contains("İLGİLİ MAKAMA", belge);
        Assert.Contains(ad, belge);

        // The null-forgiving operator assumes that the chosen active student has a building.
        var bina = OgrenciBinasi(App, o.Id)!;
        Assert.Contains("<svg", Belge("bina", bina.Id, "yurt-kartlari"));
        var kbs = Belge("bina", bina.Id, "kbs-konaklayan");
        var liste = KbsSayfasi.Konaklayanlar(App, bina.Id);
        Assert.NotEmpty(liste);
        Assert.All(liste, k => Assert.Contains(k.Ad, kbs));
    }

    [Fact]
    public void DuzenBelgeleri()
    {
        var y = Ilk("SELECT * FROM `yerlesim`");
        Assert.Contains("□ Tam  □ Eksik", Belge("yerlesim", y.Id, "teslim-tutanagi"));

        var iz = Ilk("SELECT * FROM `izin` WHERE `yurt_onay_durumu` = 'onaylandi'");
        Assert.Contains(iz.Metin("izin_no"), Belge("izin", iz.Id, "izin-belgesi"));

        // Ordering by the boolean IN expression in descending order puts roll calls that have item
        // rows first, so the chart gets rows whenever any exist.
        var yk = Ilk("SELECT * FROM `yoklama` ORDER BY `id` IN (SELECT `yoklama_id` FROM `yoklama_kalem`) DESC");
        var cizelge = Belge("yoklama", yk.Id, "yoklama-cizelgesi");
        var kalemler = App.Kalemler("yoklama", yk.Id);
        // Splitting on the row marker gives one more piece than the number of marker occurrences,
        // so the piece count minus one must equal the item count.
        Assert.Equal(kalemler.Count, cizelge.Split("<tr style=\"height:20pt\">").Length - 1);
        Assert.All(kalemler, k => Assert.Contains(App.GorunumAdi("ogrenci", k.Tam("ogrenci_id")), cizelge));

        var ds = Ilk("SELECT * FROM `disiplin`");
        var tutanak = Belge("disiplin", ds.Id, "disiplin-tutanagi");
        Assert.Contains(ds.Metin("tutanak_no"), tutanak);
        // The parent letter heading must come directly after a page-break div, with a single
        // newline between them.
        Assert.Contains("sayfa-sonu\"></div>\n<p class=\"orta\" style=\"font-size:14pt\">VELİ BİLGİLENDİRME YAZISI", tutanak);

        var ar = Ilk("SELECT * FROM `talep_ariza`");
        Assert.Contains(ar.Metin("talep_no"), Belge("talep_ariza", ar.Id, "ariza-is-emri"));
    }

    [Fact]
    public void BelgeKosulu_Reddeder()
    {
        var t = Ilk("SELECT * FROM `tahsilat` WHERE `iptal` = 1");
        Assert.Null(BelgeServisi.Html(App, "tahsilat", t.Id, "makbuz"));
        // IFNULL makes a null approval status count as not approved.
        var iz = Ilk("SELECT * FROM `izin` WHERE IFNULL(`yurt_onay_durumu`, '') <> 'onaylandi'");
        Assert.Null(BelgeServisi.Html(App, "izin", iz.Id, "izin-belgesi"));
        // The list of documents offered for the record must also leave out the code that Html
        // refused.
        Assert.DoesNotContain(BelgeServisi.Belgeler(App, "izin", App.Bul("izin", iz.Id)!), b => b.Kod == "izin-belgesi");
    }
}
