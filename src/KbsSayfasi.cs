/*
 * Builds a WPF panel for records waiting to be reported to KBS, where staff tick rows, export them
 * as CSV/Excel or XML, view one record's KBS fields and mark records as reported. Ciz reads the
 * pending list once, and every button handler closes over that list and the checkboxes made in the
 * same call, so each handler acts on that render's state. The detail row is chosen through a "sec"
 * page parameter built by SatirAnahtari and passed to DolulukSayfasi.Git. Konaklayanlar gathers
 * current placements and overnight guests, and KonaklayanPdf hands that list to KonaklayanYaz for
 * a PDF table.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace YurtPusula;

/// <summary>KBS Bildirimi paneli: 1774 sayılı Kanun bildirim kuyruğu.</summary>
public static class KbsSayfasi
{
    /// <summary>
    /// Returns a vertical stack: stat tiles, a grid with the pending table and the detail card,
    /// report buttons and a legal hint. All controls are created fresh on each call, so ticked
    /// boxes do not outlive a refresh.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var bekleyen = Yp.KbsBekleyenler(app);
        bool yazilir = app.Kimlik.Izin("yerlesim", "yaz");
        // Filled in the same order as satirlar and bekleyen, so row index i in the table's
        // selection callback maps straight to bekleyen[i].
        var secim = new List<(CheckBox Kutu, Yp.KbsSatiri S)>();
        // Key of the row whose fields the right card shows; if no pending row produces the same
        // key, detay stays null and the hint card is shown.
        string seciliAnahtar = Yp.M(b.Al("sec"));
        var satirlar = new List<object[]>();
        foreach (var s in bekleyen)
        {
            var kutu = new CheckBox { IsChecked = false, VerticalAlignment = VerticalAlignment.Center };
            secim.Add((kutu, s));
            // For guest-book entries the listed person is the visitor, with the host student in
            // brackets; every other entry shows the student's display name.
            string ad = s.Varlik == "kapi_defteri"
                ? Yp.M(s.Kayit["ziyaretci_ad_soyad"]) + " (misafir: " + app.GorunumAdi("ogrenci", s.Kayit.Tam("ogrenci_id")) + ")"
                : app.GorunumAdi("ogrenci", s.Kayit.Tam("ogrenci_id"));
            // A negative remaining time means overdue and gives red, under 6 hours gives orange,
            // and anything else gives yellow: -1 gives kirmizi, 3 gives turuncu and exactly 6
            // gives sari.
            string renk = s.KalanSaat < 0 ? "kirmizi" : s.KalanSaat < 6 ? "turuncu" : "sari";
            satirlar.Add(new object[]
            {
                kutu,
                ad,
                s.Tur == "giris" ? "Giriş (yerleşim)" : s.Tur == "cikis" ? "Çıkış (ayrılış)" : "Yatılı misafir",
                Tr.TarihSaatBicim(s.Zaman),
                Tr.TarihSaatBicim(s.Son),
                Ui.Rozet(YpArayuz.KalanMetni(s.KalanSaat), renk)
            });
        }
        var detay = bekleyen.FirstOrDefault(s => SatirAnahtari(s) == seciliAnahtar);
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu(string.Empty, false, "34"),
            new TabloSutunu("Kişi", false, "1.6*"),
            new TabloSutunu("Bildirim"),
            new TabloSutunu("Hareket"),
            new TabloSutunu("Son süre"),
            new TabloSutunu("Kalan")
        }, satirlar,
            secimDegisti: i => DolulukSayfasi.Git(b, ("sec", SatirAnahtari(bekleyen[i]))),
            bosMesaj: "KBS bildirimi bekleyen kayıt yok.");
        // Marks the ticked rows as reported; the same instance is placed in both branches of the
        // right card, and only one branch is used per render.
        var isaretleBtn = Ui.Buton("Seçilenleri bildirildi işaretle", "basari", "onay", () =>
        {
            // Unlike the exports, this button never falls back to all pending rows; nothing ticked
            // only shows a warning.
            var secili = secim.Where(x => x.Kutu.IsChecked == true).Select(x => x.S).ToList();
            if (secili.Count == 0) { app.Bildir("uyari", "Kayıt seçin."); return; }
            if (!Ileti.Sor(secili.Count + " kayıt KBS'ye bildirildi olarak işaretlenecek (zaman damgası ve personel kaydedilir). KBS ekranında bildirimi yaptınız mı?",
                "KBS", "Evet, bildirildi", "Vazgeç")) return;
            // Every record is marked inside a single app.Db.Islem call wrapped by
            // KayitIslemleri.Dene. The announce, the message and the refresh run only when Dene
            // returns true.
            if (KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
            {
                foreach (var s in secili) Yp.KbsBildirildi(app, s);
            })))
            {
                KayitIslemleri.Duyur("yerlesim");
                app.Bildir("basari", secili.Count + " bildirim işaretlendi.");
                b.Yenile();
            }
        });
        // Without write permission on "yerlesim" the button stays visible but disabled, and the
        // single-record button follows the same rule.
        isaretleBtn.IsEnabled = yazilir;
        // Toplu seçim
        var tumunu = Ui.Buton("Tümünü seç", "hayalet", "tik", () =>
        {
            foreach (var x in secim) x.Kutu.IsChecked = true;
        });
        var excelBtn = Ui.Buton("Excel / CSV", "hayalet", "excel", () =>
        {
            var seciliH = secim.Where(x => x.Kutu.IsChecked == true).Select(x => x.S).ToList();
            // When no box is ticked, the export covers every pending row. The button is disabled
            // on an empty list, so seciliH is never empty here.
            if (seciliH.Count == 0) seciliH = bekleyen;
            // Column headings come from the first yerlesim row if one exists, otherwise from the
            // first row. The rows of other kinds then place their values by position under those
            // headings.
            var basliklar = Yp.KbsAlanlari(app, seciliH.FirstOrDefault(s => s.Varlik == "yerlesim") ?? seciliH.First()).Select(a => a.Ad).ToList();
            DisaAktar.Tablo(app, "kbs-bekleyen-" + Tr.Bugun(), "KBS", basliklar,
                seciliH.Select(s => (IReadOnlyList<object>)Yp.KbsAlanlari(app, s).Select(a => (object)a.Deger).ToList()).ToList());
        });
        excelBtn.IsEnabled = bekleyen.Count > 0;
        var xmlBtn = Ui.Buton("XML", "hayalet", "indir", () =>
        {
            var seciliH = secim.Where(x => x.Kutu.IsChecked == true).Select(x => x.S).ToList();
            if (seciliH.Count == 0) seciliH = bekleyen;
            string yol = XmlYaz(app, seciliH);
            app.Bildir("basari", "XML dosyası kaydedildi: " + yol);
            Ileti.Baglanti(Path.GetDirectoryName(yol));
        });
        xmlBtn.IsEnabled = bekleyen.Count > 0;

        var k = Ui.Dikey(16);
        int suresiGecen = bekleyen.Count(s => s.KalanSaat < 0);
        // Four tiles: the pending count with the configured deadline in hours, the overdue count
        // (grey when zero), the count with 0 to under 6 hours left, and today's occupants, whose
        // tile opens the PDF.
        k.Children.Add(Ui.DengeliIzgara(new[]
        {
            Ui.Istatistik("Bekleyen bildirim", bekleyen.Count.ToString(Yp.Inv), "kalkan", "mavi",
                "Süre: " + Yp.KbsSure(app).ToString(Yp.Inv) + " saat"),
            Ui.Istatistik("Süresi geçen", suresiGecen.ToString(Yp.Inv), "uyari", suresiGecen > 0 ? "kirmizi" : "gri"),
            Ui.Istatistik("6 saatten az kalan", bekleyen.Count(s => s.KalanSaat >= 0 && s.KalanSaat < 6).ToString(Yp.Inv),
                "saat", "turuncu"),
            Ui.Istatistik("Bugün konaklayan", Konaklayanlar(app).Count.ToString(Yp.Inv), "yatak", "yesil",
                null, () => KonaklayanPdf(app))
        }, sutun: 4));

        // Three columns: a flexible table column of at least 340 pixels, a 16-pixel gap, and a
        // fixed 360-pixel detail card in column 2.
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 340 });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        var sol = Ui.Kart(tablo, "Bildirim bekleyenler", Ui.Yatay(6, tumunu, excelBtn, xmlBtn));
        sol.VerticalAlignment = VerticalAlignment.Top;
        izgara.Children.Add(sol);

        UIElement sag;
        // With no row chosen, the card shows only a hint and the bulk-marking button.
        if (detay == null)
        {
            sag = Ui.Kart(Ui.Dikey(10,
                Ui.Yazi("Satıra tıklayınca KBS ekranına girilecek alanlar burada gösterilir.", false, 13, soluk: true),
                isaretleBtn,
                Ui.Ipucu("Bildirimi KBS ekranında yaptıktan sonra işaretleyin; işaret zaman damgası ve personel kaydeder. Uyum raporu bu işaretlere dayanır.")),
                "KBS alanları");
        }
        else
        {
            // The fields are fetched once and shared by the definition list and the clipboard
            // text, so both show the same values.
            var alanlar = Yp.KbsAlanlari(app, detay);
            var kopya = Ui.Buton("Panoya kopyala", "ikincil", "kopyala", () =>
            {
                System.Windows.Clipboard.SetText(string.Join(Environment.NewLine,
                    alanlar.Select(a => a.Ad + ": " + a.Deger)));
                app.Bildir("basari", "Alanlar panoya kopyalandı.");
            });
            var bildirildi = Ui.Buton("Bildirildi işaretle", "basari", "onay", () =>
            {
                // Marks only the shown record and is not wrapped in Db.Islem. On success it clears
                // "sec", so the next view has no detail row.
                if (KayitIslemleri.Dene(app, () => Yp.KbsBildirildi(app, detay)))
                {
                    KayitIslemleri.Duyur("yerlesim");
                    app.Bildir("basari", "Bildirildi olarak işaretlendi.");
                    DolulukSayfasi.Git(b, ("sec", null));
                }
            });
            bildirildi.IsEnabled = yazilir;
            // Empty field values are shown as a dash; the clipboard copy keeps them empty.
            sag = Ui.Kart(Ui.Dikey(10,
                Ui.TanimListesi(alanlar.Select(a => new KeyValuePair<string, object>(a.Ad, a.Deger.Length > 0 ? a.Deger : "—"))),
                YpRaporlar.Satir(kopya, bildirildi),
                isaretleBtn), "KBS alanları");
        }
        // sag is typed as UIElement, so the alignment is set through the dependency property
        // instead of a FrameworkElement member.
        sag.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        Grid.SetColumn(sag, 2);
        izgara.Children.Add(sag);
        k.Children.Add(izgara);

        k.Children.Add(Ui.Yatay(8,
            Ui.Buton("KBS uyum raporu", "hayalet", "grafik", () => Gezgin.Rapor("kbs-uyum")),
            Ui.Buton("Bugün konaklayanlar (PDF)", "hayalet", "pdf", () => KonaklayanPdf(app))));
        k.Children.Add(Ui.Ipucu("1774 sayılı Kimlik Bildirme Kanunu: yerleşen ve ayrılan öğrenci ile yatılı misafir KBS'ye bildirilir. " +
            "Son süre ayarı (Ayarlar › Program ayarları) mevzuattaki güncel süreye göre doğrulanmalıdır."));
        return k;
    }

    /// <summary>Bugün konaklayan liste (yatılı misafirler de dahil).</summary>
    public static List<(string Ad, string Kimlik, string Konum, string Giris)> Konaklayanlar(Uygulama app, long binaId = 0)
    {
        // One timestamp fills both placeholders, so the start and end checks refer to the same
        // moment.
        string simdi = Yp.Simdi();
        // A placement counts when it began at or before now and has no exit time or exits after
        // now.
        string sql = "SELECT ye.`ogrenci_id`, ye.`giris_zamani`, y.`yatak_kodu`, o.`oda_no`, g.`ad`, g.`soyad`, g.`tckn`, " +
            "g.`pasaport_no`, g.`uyruk` FROM `yerlesim` ye JOIN `yatak` y ON y.`id` = ye.`yatak_id` " +
            "JOIN `oda` o ON o.`id` = y.`oda_id` JOIN `ogrenci` g ON g.`id` = ye.`ogrenci_id` " +
            "WHERE ye.`giris_zamani` <= ? AND (ye.`cikis_zamani` IS NULL OR ye.`cikis_zamani` > ?)";
        var p = new List<object> { simdi, simdi };
        // The building filter is appended before ORDER BY, and its parameter goes after the two
        // time values to match placeholder order.
        if (binaId > 0) { sql += " AND o.`bina_id` = ?"; p.Add(binaId); }
        // For foreign nationals the identity column uses tckn when it is non-empty and the
        // passport number otherwise; for everyone else it always uses tckn.
        var liste = app.Db.Satirlar(sql + " ORDER BY o.`oda_no`, y.`yatak_kodu`", p.ToArray())
            .Select(r => (r.Metin("ad") + " " + r.Metin("soyad"),
                r.Metin("uyruk") == "yabanci" ? (r.Metin("tckn").Length > 0 ? r.Metin("tckn") : r.Metin("pasaport_no")) : r.Metin("tckn"),
                r.Metin("oda_no") + " / " + r.Metin("yatak_kodu"),
                Tr.TarihSaatBicim(r["giris_zamani"])))
            .ToList();
        // Yatılı misafirler (kapı defterinden: durum = 'iceride', yatili = 1)
        if (binaId == 0)
        {
            // Guests are added only when no building filter is set, after the room-sorted
            // placements and in their own entry-time order.
            var misafirler = app.Listele("kapi_defteri", new Kosul
            { ["kayit_turu"] = "ziyaretci", ["yatili"] = 1, ["durum"] = "iceride" }, "giris_zamani ASC");
            foreach (var m in misafirler)
                liste.Add((m.Metin("ziyaretci_ad_soyad") + " (yatılı misafir)", m.Metin("ziyaretci_tckn"),
                    app.GorunumAdi("ogrenci", m.Tam("ogrenci_id")) + " misafiri", Tr.TarihSaatBicim(m["giris_zamani"])));
        }
        return liste;
    }

    /// <summary>Bugün konaklayanlar PDF belgesi.</summary>
    public static void KonaklayanPdf(Uygulama app)
    {
        var w = BelgeServisi.Yazici(app, "KBS konaklayan listesi", "Bugün konaklayanlar · " + Tr.TarihSaatBicim(Yp.Simdi()),
            null, DateTime.Today, false);
        // The list is read when the PDF is made, so it reflects the moment of the click and not
        // the page's render.
        KonaklayanYaz(w, Konaklayanlar(app));
        DisaAktar.Pdf(app, w, "kbs-konaklayan-" + Tr.Bugun());
    }

    public static void KonaklayanYaz(BelgeIcerigi b, List<(string Ad, string Kimlik, string Konum, string Giris)> liste)
    {
        // sira is incremented inside Select, and ToList runs it at once, so the rows are numbered
        // 1, 2, 3 in list order.
        int sira = 1;
        b.Tablo(new[] { "#", "Ad soyad", "TCKN / YKN / pasaport", "Oda / yatak", "Giriş" },
            liste.Select(k => (IReadOnlyList<string>)new[] { (sira++).ToString(Yp.Inv), BelgeBicim.Kacis(k.Ad), k.Kimlik, BelgeBicim.Kacis(k.Konum), k.Giris }).ToList());
        // The total counts every entry, overnight guests included.
        b.Not("Toplam " + liste.Count + " kişi. Liste KBS bildirim kontrolü ve denetim için hazırlanmıştır.");
    }

    private static string XmlYaz(Uygulama app, List<Yp.KbsSatiri> liste)
    {
        // Creates the export folder if it is missing before the file is opened.
        Directory.CreateDirectory(app.Yollar.AktarimKlasoru);
        // The file name carries a timestamp down to the second, in the yyyyMMdd-HHmmss pattern.
        string yol = Path.Combine(app.Yollar.AktarimKlasoru, "kbs-bildirim-" + Saat.Simdi.ToString("yyyyMMdd-HHmmss", Yp.Inv) + ".xml");
        // UTF8Encoding(false) writes no byte-order mark; the using declaration disposes the writer
        // when the method ends, flushing the file.
        using var w = XmlWriter.Create(yol, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) });
        w.WriteStartDocument();
        // Root element KbsBildirimleri holds the facility name and creation time, then one
        // Bildirim per row with its tur, each containing Alan elements whose ad attribute names
        // the field and whose text is the value.
        w.WriteStartElement("KbsBildirimleri");
        w.WriteAttributeString("tesis", app.Ayar("firma_adi", string.Empty)?.ToString() ?? string.Empty);
        w.WriteAttributeString("olusturma", Yp.Simdi());
        foreach (var s in liste)
        {
            w.WriteStartElement("Bildirim");
            w.WriteAttributeString("tur", s.Tur);
            foreach (var (ad, deger) in Yp.KbsAlanlari(app, s))
            {
                w.WriteStartElement("Alan");
                w.WriteAttributeString("ad", ad);
                w.WriteString(deger);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteEndDocument();
        return yol;
    }

    internal static string SatirAnahtari(Yp.KbsSatiri s)
    {
        // Joins entity, kind and record id, so record 42 of yerlesim with kind giris becomes
        // "yerlesim:giris:42". The same record under another kind gets a different key.
        return s.Varlik + ":" + s.Tur + ":" + s.Kayit.Id.ToString(Yp.Inv);
    }
}
