/*
 * Builds the student/parent panel page and the per-student summary reused elsewhere. Ciz works out
 * which student ids the account may see: the linked students from Yp.PanelOgrencileri, or, when
 * that is null, a management preview with a picker over active and reserved students. It then
 * settles on one selected id and passes that record to OgrenciOzeti. OgrenciOzeti queries debts,
 * pending leave, parcels, gate movements, roll calls, installments and discipline for that student
 * and stacks them as cards. Leave approval buttons call Karar, which saves the decision and
 * refreshes the page through the context. YurtKarti draws the card code as black bars on a white
 * canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;
using static YurtPusula.YpArayuz;

namespace YurtPusula;

/// <summary>Öğrenci/Veli: o panel — hesabına bağlı öğrenci(/ler) için özeti, izin ve hesap.</summary>
public static class VeliPaneliSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        Yp.GecikenleriTazele(app);
        // A non-null result, even an empty one, limits the panel to those ids. A null result
        // switches to the management preview branch below.
        var panelOgr = Yp.PanelOgrencileri(app);      // veli/öğrenci: kendi öğrencisi
        string rol = Yp.Rol(app);
        List<long> ogrenciler;
        UIElement panelOnizleme = null;
        // This is the "ogrenci" page parameter. The code below treats 0 as no selection.
        long secili = DolulukSayfasi.Tam(b, "ogrenci");
        if (panelOgr is not null)
        {
            ogrenciler = [.. panelOgr];
            if (ogrenciler.Count == 0)
                return Ui.Kart(Ui.Bos("Hesabınıza bağlı öğrenci bulunamadı. Yurt yönetimiyle iletişime geçin.", "kullanicilar", null));
        }
        else // yönetim: önizleme
        {
            // Only students whose status is aktif or rezerve can be previewed, ordered by first
            // name.
            var tumOgr = app.Listele("ogrenci", new Kosul { ["durum"] = new[] { "aktif", "rezerve" } }, "ad ASC");
            if (tumOgr.Count == 0)
                return Ui.Kart(Ui.Bos("Yurtta kalan öğrenci yok.", "kep", null));
            var onizle = Ui.AramaliSecim(null, tumOgr.Select(o => new SecimOgesi(o.Id.ToString(Yp.Inv),
                o.Metin("ad") + " " + o.Metin("soyad"))), (secili > 0 ? secili : tumOgr[0].Id).ToString(Yp.Inv),
                "Aramak için yazın…");
            onizle.Width = 320;
            // Picking a student navigates with the new id instead of redrawing in place.
            // Non-numeric picker values are ignored.
            onizle.Degisti += (_, _) => { if (Cevir.SayisalMi(onizle.SeciliDeger)) DolulukSayfasi.Git(b, ("ogrenci", onizle.SeciliDeger)); };
            panelOnizleme = Ui.Kart(Ui.Dikey(8,
                Ui.Yazi("Panel önizlemesi: velinin ve öğrencinin göreceği ekran.", true, 13, false, true),
                onizle));
            // The preview list always holds exactly one id. For example, with secili = 57 and no
            // listed student 57, the first student by name is used.
            ogrenciler = [secili > 0 && tumOgr.Any(o => o.Id == secili) ? secili : tumOgr[0].Id];
        }
        // An id that is missing or outside the allowed list is replaced by the first allowed one,
        // so the page only shows a student from that list.
        if (secili == 0 || !ogrenciler.Contains(secili)) secili = ogrenciler[0];
        var og = app.Bul("ogrenci", secili);
        if (og is null) return Ui.Kart(Ui.Bos("Öğrenci bulunamadı.", "kep", null));

        var kok = Ui.Dikey(16);
        if (panelOnizleme is not null) kok.Children.Add(panelOnizleme);
        // The switcher only appears for accounts linked to several students. The preview list
        // never has more than one, so it never gets a switcher.
        if (ogrenciler.Count > 1)
        {
            var segment = Ui.Segment(ogrenciler.Select(i => (app.GorunumAdi("ogrenci", i), i == secili,
                (Action)(() => DolulukSayfasi.Git(b, ("ogrenci", i))))).ToList());
            segment.HorizontalAlignment = HorizontalAlignment.Left;
            kok.Children.Add(segment);
        }
        // The last argument is true only for the student role. In OgrenciOzeti it enables the
        // fault-request button and the card barcode.
        kok.Children.Add(OgrenciOzeti(app, og, kisa: false, b, rol == "ogrenci"));
        return new SayfaIcerigi(kok, rol == "ogrenci" ? "Öğrenci paneli" : "Veli paneli — " + og.Metin("ad") + " " + og.Metin("soyad"));
    }

    /// <summary>Öğrenci satırı paneli: özet, hızlı işlemler, asil izin onayı, hesap ekstresi. kisa: Genel Bakış için sade.</summary>
    public static UIElement OgrenciOzeti(Uygulama app, Kayit o, bool kisa, SayfaBaglami b = null, bool ogrenciRolu = false)
    {
        long id = o.Id;
        // YurtDurumu is only asked for aktif or kara_liste students; every other status shows as
        // "bilinmiyor". Yp.YurtDurum and Yp.YurtRenk are indexed directly with this key, so both
        // must contain every value used.
        string yurtDurumu = o.Metin("durum") is "aktif" or "kara_liste" ? Yp.YurtDurumu(app, id) : "bilinmiyor";
        // Two debt figures are shown: the amount already due, and the whole outstanding total
        // shown as "Toplam kalan".
        var vadesi = Yp.Borc(app, id, vadesiGelen: true);
        var toplam = Yp.Borc(app, id, vadesiGelen: false);
        // This matches requests still in the talep state whose parent approval is pending,
        // earliest departure first.
        var izinBekliyor = app.Listele("izin", new Kosul { ["ogrenci_id"] = id, ["veli_onay_durumu"] = "bekliyor", ["durum"] = "talep" }, "cikis_planlanan ASC");
        var kargoBekliyor = app.Listele("kapi_defteri", new Kosul { ["ogrenci_id"] = id, ["kayit_turu"] = "kargo_emanet", ["durum"] = "teslim_bekliyor" }, "giris_zamani ASC");

        var ustRozet = Rozetler(Ui.Rozet(Yp.YurtDurum[yurtDurumu], Yp.YurtRenk[yurtDurumu]), Ui.Rozet("Yatak: " + (Yp.OgrenciYatagi(app, id) ?? "—"), "mavi"),
            vadesi > 0 ? Ui.Rozet("Vadesi gelen: " + Tr.ParaBicim(vadesi), "kirmizi") : Ui.Rozet("Vadesi gelen ödeme yok", "yesil"),
            kargoBekliyor.Count > 0 ? Ui.Rozet(kargoBekliyor.Count + " kargo teslim bekliyor", "turkuaz") : null);
        if (kisa)
        {
            var kisaKok = Ui.Dikey(8, ustRozet);
            if (izinBekliyor.Count > 0) kisaKok.Children.Add(Ui.Uyari(izinBekliyor.Count + " izin talebi onayınızı bekliyor.", "uyari"));
            var son = Yp.SonHareket(app, id, Yp.Simdi(), 0);
            kisaKok.Children.Add(Ui.Ipucu(son is null ? "Kapı hareketi yok."
                : "Son hareket: " + app.Goster("giris_cikis", "yon", son["yon"]) + " · " + Tr.TarihSaatBicim(son["zaman"])));
            return kisaKok;
        }

        // Her öğrenci kendi panelinde giriş-çıkış, kargo, izin, yoklama ve ödeme durumunu görür; bilgi kartlar dizilir
        var kok = Ui.Dikey(16);
        var iletisim = Ui.Dikey(10, ustRozet,
            Ui.TanimListesi(("Okul", o.Metin("okul").Length > 0 ? o.Metin("okul") : "—"),
                            ("Toplam kalan", Tr.ParaBicim(toplam)),
                            ("Avans", Tr.ParaBicim(Yp.Avans(app, id)))));
        var dugmeler = new WrapPanel();
        // This local helper gives each button a right and bottom margin so wrapped rows stay
        // spaced. It assumes every button is a FrameworkElement.
        void dugme(UIElement e) { ((FrameworkElement)e).Margin = new Thickness(0, 0, 6, 6); dugmeler.Children.Add(e); }
        if (app.Kimlik.Izin("izin", "yaz"))
            dugme(Ui.Buton("Yeni izin talebi", "ana", "ekle", () => { if (Gezgin.YeniKayit("izin", new { ogrenci_id = id }) is not null) b?.Yenile(); }));
        if (ogrenciRolu && app.Kimlik.Izin("talep_ariza", "yaz"))
            dugme(Ui.Buton("Arıza talebi", "ikincil", "alet", () => { if (Gezgin.YeniKayit("talep_ariza", new { ogrenci_id = id }) is not null) b?.Yenile(); }));
        dugme(Ui.Buton("Hesap ekstresi (PDF)", "hayalet", "pdf", () => Gezgin.Yazdir("ogrenci", id, "hesap-ekstresi")));
        iletisim.Children.Add(dugmeler);
        UIElement solKolon = Ui.Kart(iletisim, o.Metin("ad") + " " + o.Metin("soyad"));
        // Yurt kartı (barkod) veli hesabında gösterilmez
        if (ogrenciRolu || Yp.Rol(app) != "veli") solKolon = Ui.Kolonlar((solKolon, 1.2), (Ui.Kart(YurtKarti(o), "Yurt kartı", null, "Kapıda okutun"), 1.0));
        kok.Children.Add(solKolon);

        var velisi = Yp.KullaniciVelisi(app, id);
        if (izinBekliyor.Count > 0)
        {
            var kartlar = Ui.Dikey(8);
            foreach (var iz in izinBekliyor)
            {
                string izinOzeti = app.Goster("izin", "tur", iz["tur"]) + ": " + Tr.TarihSaatBicim(iz["cikis_planlanan"]) + " – " + Tr.TarihSaatBicim(iz["donus_planlanan"])
                    + (iz.Metin("gidilecek_adres").Length > 0 ? " · " + iz.Metin("gidilecek_adres") : "");
                var eylem = Ui.Dikey(6);
                // Approve/reject is offered only if the parent linked to this student has
                // izin_onay_yetkisi = 1. This checks that parent record, not the viewer's role, so
                // a management preview shows the same buttons.
                if (velisi is not null && velisi.Tam("izin_onay_yetkisi") == 1)
                    eylem.Children.Add(Ui.Yatay(8, Ui.Buton("Onayla", "basari", "onay", () => Karar(app, b, iz.Id, "onaylandi")),
                                                    Ui.Buton("Reddet", "tehlike", "daire_carpi", () => Karar(app, b, iz.Id, "reddedildi"))));
                else eylem.Children.Add(Ui.Ipucu("Onay, izin onay yetkili veliden alınır (veli paneli ya da telefonla)."));
                kartlar.Children.Add(Ui.Uyari(izinOzeti, "uyari", "Onay bekleyen izin"));
                kartlar.Children.Add(eylem);
            }
            kok.Children.Add(Ui.Kart(kartlar, "Onay bekleyen izinler"));
        }

        // Son 7 gün kapı hareketleri + yoklama kayıtları
        string yediGun = Saat.Simdi.AddDays(-7).ToString("yyyy-MM-dd HH:mm:ss", Yp.Inv);
        var hareketler = app.Listele("giris_cikis", new Kosul { ["ogrenci_id"] = id, ["zaman >="] = yediGun }, "zaman DESC", 20);
        var satirlar = hareketler.Select(h => (object[])[Tr.TarihSaatBicim(h["zaman"]),
            Ui.SecimRozeti(app, "giris_cikis", "yon", h["yon"]),
            h.Metin("uyari") == "yok" ? "—" : Ui.SecimRozeti(app, "giris_cikis", "uyari", h["uyari"])]).ToList();
        // Roll-call items are joined to their header to get the date and type. This cutoff is
        // today minus seven days by date only, unlike the timestamp bound used for gate movements.
        // Unknown status codes fall back to the raw code and gray.
        var yoklamalar = app.Db.Satirlar("SELECT y.`tarih`, y.`tur`, k.`durum` FROM `yoklama_kalem` k JOIN `yoklama` y ON y.`id` = k.`yoklama_id` WHERE k.`ogrenci_id` = ? AND y.`tarih` >= ? ORDER BY y.`tarih` DESC",
            id, Tr.TarihEkle(Tr.Bugun(), -7)).Select(r => (object[])[Tr.TarihBicim(r["tarih"]),
            app.Goster("yoklama", "tur", r["tur"]),
            Ui.Rozet(Yp.YoklamaDurum.TryGetValue(r.Metin("durum"), out var durumAdi) ? durumAdi : r.Metin("durum"), Yp.YoklamaRenk.TryGetValue(r.Metin("durum"), out var durumRengi) ? durumRengi : "gri")]).ToList();
        kok.Children.Add(Ui.Kolonlar(
            (Ui.Kart(Ui.Tablo(["Zaman", "Hareket", "Uyarı"], satirlar, bosMesaj: "Son 7 günde kapı hareketi yok."), "Son 7 gün giriş-çıkış"), 1.0),
            (Ui.Kart(Ui.Tablo(["Tarih", "Yoklama", "Durum"], yoklamalar, bosMesaj: "Son 7 günde yoklama kaydı yok."), "Yoklama özeti"), 1.0)));

        // Ödeme planı, disiplin bildirimleri ve kargo/emanet
        var plan = app.Listele("taksit", new Kosul { ["ogrenci_id"] = id, ["durum !="] = "iptal" }, "vade_tarihi ASC");
        // Cancelled installments were filtered out above, so they appear neither in the rows nor
        // in the totals.
        var planSatirlari = plan.Select(t => (object[])[t.Metin("aciklama"), Tr.TarihBicim(t["vade_tarihi"]), Tr.ParaBicim(t["tutar"]), Tr.ParaBicim(t["odenen"]), Tr.ParaBicim(t["kalan"]),
            Ui.SecimRozeti(app, "taksit", "durum", t["durum"])]).ToList();
        // The totals row is added only when there is at least one installment, and sums the tutar,
        // odenen and kalan decimals. The card footer shows the IBAN from the sector settings.
        kok.Children.Add(Ui.Kart(Ui.Tablo([new TabloSutunu("Açıklama", false, "1.5*"), "Vade", new TabloSutunu("Tutar", true), new TabloSutunu("Ödenen", true), new TabloSutunu("Kalan", true), "Durum"], planSatirlari,
            toplamSatiri: plan.Count > 0 ? ["Toplam", "", Tr.ParaBicim(plan.Sum(t => t.Ondalik("tutar"))), Tr.ParaBicim(plan.Sum(t => t.Ondalik("odenen"))), Tr.ParaBicim(plan.Sum(t => t.Ondalik("kalan"))), ""] : null, bosMesaj: "Ödeme planı yok.", altToplam: true), "Ödeme planı", null, "IBAN: " + app.SektorAyarMetin("odeme_iban")));
        // Draft records are excluded; only the ten most recent incidents are listed.
        var disiplin = app.Listele("disiplin", new Kosul { ["ogrenci_id"] = id, ["durum !="] = "taslak" }, "olay_zamani DESC", 10);
        var kargoSatirlari = kargoBekliyor.Select(x => (object[])[Tr.TarihSaatBicim(x["giris_zamani"]), x.Metin("kargo_firmasi"), x.Tam("paket_adedi") + " paket"]).ToList();
        kok.Children.Add(Ui.Kolonlar(
            (Ui.Kart(Ui.Tablo(["Tarih", "Olay", "Karar"], disiplin.Select(x => (object[])[Tr.TarihSaatBicim(x["olay_zamani"]), app.Goster("disiplin", "olay_turu", x["olay_turu"]), app.Goster("disiplin", "ceza_turu", x["ceza_turu"])]), bosMesaj: "Disiplin bildirimi yok."), "Disiplin bildirimleri"), 1.0),
            (Ui.Kart(Ui.Tablo(["Geliş", "Kargo", "Adet"], kargoSatirlari, bosMesaj: "Teslim bekleyen kargo yok."), "Kargo / emanet"), 1.0)));
        return kok;
    }

    /// <summary>
    /// Only veli_onay_durumu is written. The request's durum stays talep, which matches the message
    /// that approval is passed on to management. If Dene reports failure, no announcement, message
    /// or refresh happens.
    /// </summary>
    private static void Karar(Uygulama app, SayfaBaglami b, long izinId, string karar)
    {
        bool ok = KayitIslemleri.Dene(app, () => app.Kaydet("izin", new Kayit { ["veli_onay_durumu"] = karar }, izinId));
        if (!ok) return;
        KayitIslemleri.Duyur("izin", 0);
        app.Bildir("basari", karar == "onaylandi" ? "İzin onaylandı; yurt yönetiminin onayına iletildi." : "İzin reddedildi.");
        b?.Yenile();
    }

    /// <summary>Code 39 çizgi barkodu (Canvas) — kapı okuyucunun dinlediği kart kodu.</summary>
    public static UIElement YurtKarti(Kayit o)
    {
        string kod = o.Metin("kart_kodu");
        // This returns bar positions and widths plus the overall width in the same units.
        var (bar, toplam) = Yp.Code39Cubuklar(kod);
        // Positions, widths and the canvas width are all scaled by 1.1. For example, a bar at x =
        // 10 with width 2 lands at 11 with width 2.2.
        var cizim = new Canvas { Width = toplam * 1.1, Height = 64, Background = Brushes.White };
        foreach (var (x, gen) in bar)
        {
            var cubuk = new System.Windows.Shapes.Rectangle
            { Width = gen * 1.1, Height = 64, Fill = Brushes.Black };
            Canvas.SetLeft(cubuk, x * 1.1);
            cizim.Children.Add(cubuk);
        }
        // The Viewbox scales the drawing uniformly up to 70 pixels high, so bar ratios are kept.
        var barkod = new Viewbox { Child = cizim, Stretch = Stretch.Uniform, MaxHeight = 70,
            HorizontalAlignment = HorizontalAlignment.Left };
        // White padding around the bars separates them from the card's background.
        var cerceve = new Border { Background = Brushes.White, Padding = new Thickness(8), CornerRadius = new CornerRadius(6),
            Child = barkod, HorizontalAlignment = HorizontalAlignment.Stretch };
        return Ui.Dikey(8, Ui.Kalin(o.Metin("ad") + " " + o.Metin("soyad")), cerceve,
            Ui.Ipucu(kod.Length > 0 ? kod : "Kart kodu yok"));
    }
}
