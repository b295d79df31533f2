/*
 * Builds the dormitory door screen: card scanning, manual entry and exit, a panel for the latest
 * scan, and tabs for students outside, permits ending today, recent movements and a visitor/parcel
 * log with a PDF export. State between drawings lives in b.Parametreler. Scanning and saving write
 * "son", "ses", "hata", "yon", "kapi" or "sekme" and call b.Yenile(), and Ciz reads those values
 * back when the page is drawn again. SonucPaneli and Fotograf render the stored movement, and
 * ZiyaretciDokumu produces the visitor report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace YurtPusula
{
    public static class KapiSayfasi
    {
        /// <summary>
        /// Returns a SayfaIcerigi whose top grid holds scanning and manual entry on the left and
        /// the last result on the right, above a tab strip. Each save path ends in b.Yenile()
        /// instead of patching controls in place.
        /// </summary>
        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            Yp.IzinGecikmeTara(app);
            // This permission enables the Okut button and the manual entry card.
            var yazar = app.Kimlik.Izin("giris_cikis", "yaz");
            // The "kapi" parameter wins when non-empty. Otherwise the sector setting "kapi_adi" is
            // used, with "Ana giriş" as its default.
            var kapiAdi = Yp.M(b.Al("kapi")).Length > 0 ? Yp.M(b.Al("kapi")) : app.SektorAyarMetin("kapi_adi", "Ana giriş");
            // Only "giris" and "cikis" survive. Any other value becomes empty, which selects the
            // two-way option below.
            var yon = Yp.M(b.Al("yon")) is "giris" or "cikis" ? Yp.M(b.Al("yon")) : string.Empty;

            // --- Okutma (gösterimli kart)
            var kod = Ui.Metin("Kart kodu", null, "Kartı okutun ya da kodu yazıp Enter'a basın");
            // The empty value means automatic direction. Okut turns it into null for Yp.KartOkut.
            var yonK = Ui.Secim("Kapı yönü", new[] { new SecimOgesi(string.Empty, "Çift yönlü (otomatik)"), new("giris", "Yalnız giriş"), new("cikis", "Yalnız çıkış") },
                yon);
            var kapi = Ui.Metin("Kapı", kapiAdi);
            // Marking Enter as handled stops further processing of the key, so the reader's
            // trailing Enter triggers exactly one Okut.
            kod.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Okut(); } };
            // Focus is set on every load so the next scan lands in the box after each redraw.
            kod.Loaded += (_, _) => kod.Kutu.Focus();
            void Okut()
            {
                var kart = kod.Deger;
                // A blank code returns without touching parameters or redrawing.
                if (Yp.M(kart).Length == 0) return;
                var id = 0L;
                try
                {
                    // Direction is null in two-way mode. The door is the typed value or the
                    // default kapiAdi, and the source is always "usb_okuyucu".
                    id = Yp.KartOkut(app, kart, string.IsNullOrEmpty(yonK.SeciliDeger) ? null : yonK.SeciliDeger,
                        Yp.M(kapi.Deger).Length > 0 ? Yp.M(kapi.Deger) : kapiAdi, "usb_okuyucu");
                    KayitIslemleri.Duyur("giris_cikis");
                    // On success the old error is cleared and "ses" is set beside "son", so the
                    // next drawing plays a sound once.
                    b.Parametreler.Remove("hata");
                    b.Parametreler["son"] = id.ToString(Yp.Inv);
                    b.Parametreler["ses"] = "1";
                }
                catch (Hata h)
                {
                    // Only Hata is caught. Removing "son" ensures the rejection panel shows
                    // instead of an older result.
                    b.Parametreler.Remove("son");
                    b.Parametreler["hata"] = h.Message;
                }
                // Direction and door are written on both paths so the operator's choices survive
                // the redraw.
                b.Parametreler["yon"] = yonK.SeciliDeger ?? string.Empty;
                b.Parametreler["kapi"] = Yp.M(kapi.Deger);
                b.Yenile();
            }
            var okutBtn = Ui.Buton("Okut", "ana", "giris", Okut);
            okutBtn.IsEnabled = yazar;
            var okutma = Ui.Kart(Ui.Dikey(10,
                Ui.Form((kod, AlanGenisligi.Tam), (yonK, AlanGenisligi.Yarim), (kapi, AlanGenisligi.Yarim)),
                okutBtn), "Kart okutma");

            // --- Son okutma sonucu
            var hata = Yp.M(b.Al("hata"));
            // The result panel is chosen from "hata" first, then a positive "son" that still
            // resolves to a giris_cikis record, else the waiting message. Remove("ses") is passed
            // as the sound flag and is true only while the key was present.
            var son = DolulukSayfasi.Tam(b, "son");
            UIElement sonucIcerik;
            if (hata.Length > 0) sonucIcerik = Ui.Kart(Ui.Uyari(hata, "hata", "Okutma reddedildi"), "Son okutma");
            else if (son > 0 && app.Bul("giris_cikis", son) is { } h)
                sonucIcerik = Ui.Kart(SonucPaneli(app, h, b.Parametreler.Remove("ses")), "Son okutma");
            else sonucIcerik = Ui.Kart(Ui.Bos("Okutma bekleniyor. Barkod okuyucu kod kutusuna yazar ve Enter gönderir.", "giris"), "Son okutma");

            // --- Elle giriş-çıkış
            var ogrenciler = app.Listele("ogrenci", new Kosul { ["durum"] = new[] { "aktif", "rezerve", "kara_liste" } }, "ad ASC");
            // Each option's value is the student id. Its label is "ad soyad · bed", with "—" when
            // Yp.OgrenciYatagi returns null.
            var elleOgr = Ui.AramaliSecim("Öğrenci (ad ya da oda)",
                ogrenciler.Select(o => new SecimOgesi(o.Id.ToString(Yp.Inv), o.Metin("ad") + " " + o.Metin("soyad") + " · " + (Yp.OgrenciYatagi(app, o.Id) ?? "—"))),
                null, "Aramak için yazın…");
            var elleNot = Ui.Metin("Not", null, "ör. kartını unuttu");
            UIElement elle = Ui.Kart(Ui.Dikey(10, elleOgr, elleNot, Ui.Yatay(8,
                    Ui.Buton("Giriş", "basari", "giris", () => ElleKaydet("giris")),
                    Ui.Buton("Çıkış", "ikincil", "cikis", () => ElleKaydet("cikis")))),
                "Elle giriş-çıkış");
            // Without write permission the whole manual card is replaced by a hint, so ElleKaydet
            // cannot be reached.
            if (!yazar) elle = Ui.Kart(Ui.Ipucu("Kapı hareketi girmek için yetkiniz yok."), "Elle giriş-çıkış");
            void ElleKaydet(string hareketYonu)
            {
                // A selection that is not numeric, including none, only shows a warning.
                if (!Cevir.SayisalMi(elleOgr.SeciliDeger)) { app.Bildir("uyari", "Öğrenciyi seçin."); return; }
                var id = 0L;
                // Dene returns true when the save succeeds, and the closure captures the new id.
                // The record is marked "elle" and keeps the optional note. Unlike Okut, "yon" and
                // "kapi" are not written back.
                if (KayitIslemleri.Dene(app, () => id = app.Kaydet("giris_cikis", new Kayit
                {
                    ["ogrenci_id"] = Cevir.Tam(elleOgr.SeciliDeger), ["yon"] = hareketYonu, ["kaynak"] = "elle",
                    ["kapi"] = Yp.M(kapi.Deger).Length > 0 ? Yp.M(kapi.Deger) : kapiAdi,
                    ["kaydeden"] = Yp.KullaniciId(app), ["zaman"] = Yp.Simdi(), ["not"] = elleNot.Deger
                })))
                {
                    KayitIslemleri.Duyur("giris_cikis");
                    b.Parametreler.Remove("hata");
                    b.Parametreler["son"] = id.ToString(Yp.Inv);
                    b.Parametreler["ses"] = "1";
                    b.Yenile();
                }
            }

            // Three columns: left 1*, a 16 px gutter, right 1.2*. With 1016 px available, 1000 px
            // is split 455 to 545, so the result panel is slightly wider.
            var izgara = new Grid();
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            var solKolon = Ui.Dikey(16, okutma, elle);
            solKolon.VerticalAlignment = VerticalAlignment.Top;
            // SetValue is used because sonucIcerik is typed as UIElement, which lacks the
            // VerticalAlignment property.
            sonucIcerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            izgara.Children.Add(solKolon);
            // Column 1 stays empty as the gutter. solKolon has no column set and so sits in column
            // 0.
            Grid.SetColumn(sonucIcerik, 2);
            izgara.Children.Add(sonucIcerik);

            // --- Alt bölüm: sekmeler
            UIElement Disaridakiler() => Ui.Tablo(new TabloSutunu[] { new("Öğrenci", false, "1.5*"), "Yatak", new("Durum", false, "Auto"), new("Son hareket", false, "Auto") },
                Yp.DurumHaritasi(app).Where(x => x.Value.Durum is "disarida" or "izinli" or "gecikti")
                    .OrderBy(x => x.Value.Durum == "gecikti" ? 0 : x.Value.Durum == "disarida" ? 1 : 2)
                    .Select(x => new object[] { app.GorunumAdi("ogrenci", x.Key), Yp.OgrenciYatagi(app, x.Key) ?? "—",
                        Ui.Rozet(Yp.YurtDurum[x.Value.Durum], Yp.YurtRenk[x.Value.Durum], true),
                        x.Value.Zaman is { } z ? Tr.TarihSaatBicim(z) : "—" }).ToList(),
                bosMesaj: "Şu an dışarıda öğrenci yok.");

            // Lists permits in onayli, disarida or gecikti whose planned return falls between
            // 00:00:00 and 23:59:59 today, earliest first.
            UIElement BugunBitenler()
            {
                var liste = app.Listele("izin", new Kosul
                {
                    ["durum"] = new[] { "onayli", "disarida", "gecikti" },
                    ["donus_planlanan >="] = Tr.Bugun() + " 00:00:00",
                    ["donus_planlanan <="] = Tr.Bugun() + " 23:59:59"
                }, "donus_planlanan ASC");
                // Rows are built from liste in the same order, so row index i maps to liste[i] in
                // the click handler.
                var satirlar = liste.Select(i => new object[]
                {
                    app.GorunumAdi("ogrenci", i.Tam("ogrenci_id")), app.Goster("izin", "tur", i["tur"]),
                    Tr.TarihSaatBicim(i["donus_planlanan"]), Ui.SecimRozeti(app, "izin", "durum", i["durum"])
                }).ToList();
                // Satıra tıklayınca izin kaydı açılır.
                return Ui.Tablo(new TabloSutunu[] { new("Öğrenci", false, "1.5*"), "Tür", new("Dönüş", false, "Auto"), new("Durum", false, "Auto") }, satirlar,
                    satirTiklaninca: i => Gezgin.Ac("izin", liste[i].Id),
                    bosMesaj: "İzni bugün biten öğrenci yok.");
            }

            // Shows the 20 newest movements. An "uyari" of "yok" is shown as a dash instead of a
            // badge.
            UIElement SonHareketler() => Ui.Tablo(new TabloSutunu[] { new("Zaman", false, "Auto"), new("Öğrenci", false, "1.5*"), new("Yön", false, "Auto"), new("Uyarı", false, "Auto"), "Kaynak" },
                app.Listele("giris_cikis", new Kosul(), "zaman DESC", 20).Select(h => new object[]
                {
                    Tr.TarihSaatBicim(h["zaman"]), app.GorunumAdi("ogrenci", h.Tam("ogrenci_id")),
                    Ui.SecimRozeti(app, "giris_cikis", "yon", h["yon"]),
                    h.Metin("uyari") == "yok" ? "—" : Ui.SecimRozeti(app, "giris_cikis", "uyari", h["uyari"]),
                    app.Goster("giris_cikis", "kaynak", h["kaynak"])
                }).ToList(),
                bosMesaj: "Kapı hareketi yok.");

            // Builds the visitor and parcel tab. The local yazar here shadows the outer one and
            // checks the kapi_defteri permission instead.
            UIElement KapiDefteri()
            {
                var yazar = app.Kimlik.Izin("kapi_defteri", "yaz");
                var ekleyici = Ui.Dikey(14);
                if (yazar)
                {
                    // Only aktif and rezerve students are offered here, whereas manual entry also
                    // lists kara_liste.
                    var ogrKisi = app.Listele("ogrenci", new Kosul { ["durum"] = new[] { "aktif", "rezerve" } }, "ad ASC");
                    var tur = Ui.Secim("Kayıt türü", new[] { new SecimOgesi("ziyaretci", "Ziyaretçi"), new("kargo_emanet", "Kargo / emanet") }, "ziyaretci");
                    var ogr = Ui.AramaliSecim("Öğrenci", ogrKisi.Select(o => new SecimOgesi(o.Id.ToString(Yp.Inv), o.Metin("ad") + " " + o.Metin("soyad"))),
                        null, "Aramak için yazın…");
                    var ad = Ui.Metin("Ziyaretçi ad soyad / kargo firması");
                    var tckn = Ui.Metin("Ziyaretçi TCKN / takip no");
                    var tel = Ui.Metin("Telefon");
                    var yatili = Ui.OnayKutusu("Yatılı misafir (KBS bildirimi)");
                    var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
                    {
                        if (!Cevir.SayisalMi(ogr.SeciliDeger)) { app.Bildir("uyari", "Öğrenciyi seçin."); return; }
                        // For parcels the name and TCKN fields are reused as carrier and tracking
                        // number, and phone and overnight are not saved.
                        var kargoMu = tur.SeciliDeger == "kargo_emanet";
                        var kayit = new Kayit { ["kayit_turu"] = tur.SeciliDeger, ["ogrenci_id"] = Cevir.Tam(ogr.SeciliDeger), ["giris_zamani"] = Yp.Simdi() };
                        if (kargoMu) { kayit["kargo_firmasi"] = ad.Deger; kayit["takip_no"] = tckn.Deger; }
                        else
                        {
                            kayit["ziyaretci_ad_soyad"] = ad.Deger; kayit["ziyaretci_tckn"] = tckn.Deger;
                            // The visit place is fixed to "lobi", and the overnight checkbox is
                            // stored as 1 or 0.
                            kayit["ziyaretci_telefon"] = tel.Deger; kayit["ziyaret_yeri"] = "lobi"; kayit["yatili"] = yatili.Deger ? 1 : 0;
                        }
                        if (KayitIslemleri.Dene(app, () => app.Kaydet("kapi_defteri", kayit)))
                        {
                            KayitIslemleri.Duyur("kapi_defteri");
                            app.Bildir("basari", kargoMu ? "Kargo kaydedildi; öğrenci panelinde teslim bekliyor görünür." : "Ziyaretçi kaydedildi.");
                            b.Parametreler["sekme"] = "defter";
                            b.Yenile();
                        }
                    });
                    ekleyici.Children.Add(Ui.Form((tur, AlanGenisligi.Orta), (ogr, AlanGenisligi.Genis),
                        (ad, AlanGenisligi.Orta), (tckn, AlanGenisligi.Orta), (tel, AlanGenisligi.Orta),
                        (yatili, AlanGenisligi.Yarim)));
                    // The page refreshes only when YeniKayit returns a non-null result.
                    ekleyici.Children.Add(Ui.Yatay(8, kaydet, Ui.Buton("Ayrıntılı kayıt", "hayalet", "ekle",
                        () => { if (Gezgin.YeniKayit("kapi_defteri") != null) b.Yenile(); })));
                }
                // Visitors inside are listed newest first, waiting parcels oldest first.
                var iceridekiler = app.Listele("kapi_defteri", new Kosul { ["kayit_turu"] = "ziyaretci", ["durum"] = "iceride" }, "giris_zamani DESC");
                var kargolar = app.Listele("kapi_defteri", new Kosul { ["kayit_turu"] = "kargo_emanet", ["durum"] = "teslim_bekliyor" }, "giris_zamani ASC");
                // The KBS badge appears only for overnight guests. The action cell is null when
                // the user lacks write permission.
                var icSatir = iceridekiler.Select(z => new object[] { z.Metin("ziyaretci_ad_soyad"), app.GorunumAdi("ogrenci", z.Tam("ogrenci_id")),
                    Tr.TarihSaatBicim(z["giris_zamani"]), z.Bool("yatili") ? Ui.SecimRozeti(app, "kapi_defteri", "kbs_durumu", z["kbs_durumu"]) : "—",
                    yazar ? Ui.Buton("Çıkış", "hayalet", "cikis", () =>
                    {
                        // Checkout updates the existing row by z.Id, stamping the exit time and
                        // setting "cikti", which drops it from the "iceride" list.
                        if (KayitIslemleri.Dene(app, () => app.Kaydet("kapi_defteri", new Kayit { ["cikis_teslim_zamani"] = Yp.Simdi(), ["durum"] = "cikti" }, z.Id)))
                        {
                            KayitIslemleri.Duyur("kapi_defteri");
                            b.Parametreler["sekme"] = "defter";
                            b.Yenile();
                        }
                    }) : null }).ToList();
                // Waiting days come from Yp.GunFark between arrival and today. A value of 3 or
                // more gives a red badge, so 2 days stays grey and 3 turns red.
                var kargoSatir = kargolar.Select(k => new object[] { app.GorunumAdi("ogrenci", k.Tam("ogrenci_id")),
                    k.Metin("kargo_firmasi") + (k.Metin("takip_no").Length > 0 ? " · " + k.Metin("takip_no") : string.Empty),
                    Tr.TarihSaatBicim(k["giris_zamani"]), Ui.Rozet(Yp.GunFark(k["giris_zamani"], Tr.Bugun()).ToString(Yp.Inv) + " gün", Yp.GunFark(k["giris_zamani"], Tr.Bugun()) >= 3 ? "kirmizi" : "gri", true),
                    yazar ? Ui.Buton("Teslim et", "hayalet", "onay", () =>
                    {
                        // Marking delivered records the student's display name as receiver along
                        // with the hand-over time.
                        if (KayitIslemleri.Dene(app, () => app.Kaydet("kapi_defteri", new Kayit
                        { ["durum"] = "teslim_edildi", ["teslim_alan"] = app.GorunumAdi("ogrenci", k.Tam("ogrenci_id")), ["cikis_teslim_zamani"] = Yp.Simdi() }, k.Id)))
                        {
                            KayitIslemleri.Duyur("kapi_defteri");
                            b.Parametreler["sekme"] = "defter";
                            b.Yenile();
                        }
                    }) : null }).ToList();
                ekleyici.Children.Add(Ui.UstBaslik("İçerideki ziyaretçiler"));
                ekleyici.Children.Add(Ui.Tablo(new TabloSutunu[] { "Ziyaretçi", "Öğrenci", new("Giriş", false, "Auto"), new("KBS", false, "Auto"), new(string.Empty, false, "Auto") }, icSatir, bosMesaj: "İçeride ziyaretçi yok."));
                ekleyici.Children.Add(Ui.UstBaslik("Teslim bekleyen kargolar"));
                ekleyici.Children.Add(Ui.Tablo(new TabloSutunu[] { "Öğrenci", "Kargo", new("Geliş", false, "Auto"), new("Bekleme", false, "Auto"), new(string.Empty, false, "Auto") }, kargoSatir, bosMesaj: "Teslim bekleyen kargo yok."));
                // The range runs from today minus 6 days through today, so seven calendar dates
                // are included.
                ekleyici.Children.Add(Ui.Buton("Ziyaretçi defteri dökümü (son 7 gün, PDF)", "hayalet", "pdf", () =>
                    ZiyaretciDokumu(app, Tr.TarihEkle(Tr.Bugun(), -6, "day"), Tr.Bugun())));
                return ekleyici;
            }

            // Each tab gets a function rather than a built element. Disaridakiler shows students
            // whose state is disarida, izinli or gecikti, ordered gecikti first, then disarida,
            // then izinli.
            var sekmeler = Ui.Sekmeler(
                ("Dışarıda olanlar", Disaridakiler),
                ("İzni bugün bitenler", BugunBitenler),
                ("Son hareketler", SonHareketler),
                ("Ziyaretçi ve kargo", KapiDefteri));
            // "bitenler" maps to 1, "hareket" to 2 and "defter" to 3. Any other or missing value
            // opens the first tab.
            sekmeler.SelectedIndex = (Yp.M(b.Al("sekme")) is "bitenler") ? 1 : (Yp.M(b.Al("sekme")) is "hareket") ? 2 : (Yp.M(b.Al("sekme")) is "defter") ? 3 : 0;

            var icerik = Ui.Dikey(16, izgara, Ui.Kart(sekmeler));
            // The subtitle is the current time at the moment of drawing.
            return new SayfaIcerigi(icerik, "Kapı ekranı — " + kapiAdi) { AltBaslik = Tr.TarihSaatBicim(Yp.Simdi()) };
        }

        /// <summary>
        /// Renders one movement: an alert line on top, then student details, with a photo when one
        /// loads. The ses flag decides whether a system sound plays.
        /// </summary>
        static UIElement SonucPaneli(Uygulama app, Kayit h, bool ses)
        {
            // A missing student falls back to an empty Kayit, so name and fields render blank
            // instead of failing.
            var o = app.Bul("ogrenci", h.Tam("ogrenci_id")) ?? new Kayit();
            var uyari = h.Metin("uyari");
            var ad = o.Metin("ad") + " " + o.Metin("soyad");
            var yonGiris = h.Metin("yon") == "giris";
            // The permit line is shown only when "izin_id" is positive and the record is found.
            var izin = h.Tam("izin_id") > 0 ? app.Bul("izin", h.Tam("izin_id")) : null;
            var bilgiler = Ui.Dikey(8,
                Ui.Baslik(ad, 1),
                Ui.TanimListesi(
                    ("Hareket", Ui.Rozet(yonGiris ? "GİRİŞ" : "ÇIKIŞ", yonGiris ? "yesil" : "turuncu", true)),
                    ("Zaman", Tr.TarihSaatBicim(h["zaman"])),
                    ("Yatak", Yp.OgrenciYatagi(app, o.Id) ?? "—"),
                    ("TCKN", Yp.Maske(o["tckn"])),
                    ("İzin", izin != null ? app.Goster("izin", "tur", izin["tur"]) + " · dönüş " + Tr.TarihSaatBicim(izin["donus_planlanan"]) : "İzin kaydı yok"),
                    ("Kapı", h.Metin("kapi"))));
            var fotograf = Fotograf(app, o);
            // When a photo exists it takes a 0.45 share beside the details' 1.
            UIElement govde = fotograf != null
                ? Ui.Kolonlar((fotograf, 0.45), (bilgiler, 1)) : bilgiler;
            // Alerts of "kara_liste" and "izinsiz_gece_cikisi" are errors. The two lateness alerts
            // are warnings that quote "gec_kalma_dk" minutes. Any other value shows a success line
            // for the direction.
            UIElement uyariSatiri = uyari switch
            {
                "kara_liste" => Ui.Uyari("Öğrenci kara listede! Yurt müdürüne haber verin.", "hata", "KARA LİSTE"),
                "izinsiz_gece_cikisi" => Ui.Uyari("İzinsiz gece çıkışı! Nöbetçi ve müdür bilgilendirilmeli.", "hata", "İZİNSİZ GECE ÇIKIŞI"),
                "izin_donus_gecikmesi" => Ui.Uyari("İzin dönüşü " + h.Tam("gec_kalma_dk").ToString(Yp.Inv) + " dk gecikti.", "uyari", "İZİN DÖNÜŞÜ GECİKTİ"),
                "kapanis_sonrasi" => Ui.Uyari("Kapanış sonrası giriş: " + h.Tam("gec_kalma_dk").ToString(Yp.Inv) + " dk geç.", "uyari", "GEÇ GİRİŞ"),
                _ => Ui.Uyari(yonGiris ? "Yurda giriş kaydedildi." : "Yurttan çıkış kaydedildi.", "basari")
            };
            // Blacklist and unauthorised night exit play the harsher sound. Every other alert
            // except "yok" plays the milder one. Only the first drawing after the movement plays
            // it; "ses" is set with "son" and removed when read.
            if (ses && uyari is "izinsiz_gece_cikisi" or "kara_liste") SystemSounds.Hand.Play();
            else if (ses && uyari != "yok") SystemSounds.Exclamation.Play();
            return Ui.Dikey(12, uyariSatiri, govde);
        }

        /// <summary>
        /// Returns null when the record has no "resim" path, the file does not exist or loading
        /// throws, and SonucPaneli then drops the photo column.
        /// </summary>
        static FrameworkElement Fotograf(Uygulama app, Kayit o)
        {
            var goreceli = Yp.M(o["resim"]);
            if (goreceli.Length == 0) return null;
            try
            {
                var yol = app.DosyaYolu(goreceli);
                if (!File.Exists(yol)) return null;
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the image does not keep the file
                // open afterwards.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(yol);
                // Decoding at 240 px width keeps memory small. The height follows the aspect ratio
                // and is displayed at most 180 px.
                bmp.DecodePixelWidth = 240;
                bmp.EndInit();
                return new Image { Source = bmp, MaxHeight = 180, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Writes a PDF of visitor records whose entry time falls between the start of bas and the
        /// end of bit, both given as date strings.
        /// </summary>
        public static void ZiyaretciDokumu(Uygulama app, string bas, string bit)
        {
            // The "kayit_turu" filter keeps parcel rows out of the report.
            var kayitlar = app.Listele("kapi_defteri", new Kosul { ["kayit_turu"] = "ziyaretci", ["giris_zamani >="] = bas + " 00:00:00", ["giris_zamani <="] = bit + " 23:59:59" }, "giris_zamani ASC");
            var belge = BelgeServisi.Yazici(app, "Ziyaretçi defteri dökümü", Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit), null, DateTime.Today, true);
            // Only the visitor and student names pass through BelgeBicim.Kacis. The TCKN is
            // masked, and an open visit shows "—" as exit time.
            BelgeServisi.TabloYaz(belge, new[] { "Giriş", "Çıkış", "Ziyaretçi", "TCKN", "Telefon", "Yakınlık", "Öğrenci", "Yer", "Yatılı / KBS" },
                kayitlar.Select(z => (IReadOnlyList<string>)new[] { Tr.TarihSaatBicim(z["giris_zamani"]),
                    Yp.M(z["cikis_teslim_zamani"]).Length > 0 ? Tr.TarihSaatBicim(z["cikis_teslim_zamani"]) : "—",
                    BelgeBicim.Kacis(z.Metin("ziyaretci_ad_soyad")), Yp.Maske(z["ziyaretci_tckn"]), Tr.TelefonBicim(z.Metin("ziyaretci_telefon")),
                    app.Goster("kapi_defteri", "yakinlik", z["yakinlik"]), BelgeBicim.Kacis(app.GorunumAdi("ogrenci", z.Tam("ogrenci_id"))),
                    app.Goster("kapi_defteri", "ziyaret_yeri", z["ziyaret_yeri"]), z.Bool("yatili") ? "Yatılı · " + app.Goster("kapi_defteri", "kbs_durumu", z["kbs_durumu"]) : "—" }),
                Array.Empty<int>(), null);
            // An empty range still produces a document, with a note in place of rows.
            if (kayitlar.Count == 0) belge.Not("Bu aralıkta ziyaretçi kaydı yok.");
            belge.Not("TCKN kişisel veri olarak maskelenmiştir; tam kayıt programda yetkili kullanıcılarca görülür.");
            // The export name embeds both range dates, for example "ziyaretci-defteri-" followed
            // by bas, a hyphen and bit.
            DisaAktar.Pdf(app, belge, "ziyaretci-defteri-" + bas + "-" + bit);
        }
    }
}
