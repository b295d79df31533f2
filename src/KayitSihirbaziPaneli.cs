/*
 * Builds the enrollment panel for an empty bed. If the page context b holds a "sonuc" id for an
 * existing contract, it shows a result card. Otherwise, for users who may write contracts, it
 * filters candidate students, picks an open term and a matching tariff, and builds form fields
 * prefilled from the k_-prefixed values in b. Recalculation sends every field value back through
 * DolulukSayfasi.Git under the same keys Ciz reads, so form state lives in b between renders.
 * SozlesmeKaydiKur turns the current fields into one contract record that feeds both the preview
 * (SozlesmeOnizle) and creation (KayitSihirbazi).
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Veri;
using static YurtPusula.Yp;

namespace YurtPusula;

/// <summary>
/// Boş yatak için kayıt sihirbazı: öğrenci seçimi ya da hızlı ön kayıt,
/// dönem tarifesine göre ücret, indirim ve ödeme planı önizlemesi,
/// sözleşme oluşturma ve (bugün başlıyorsa) yerleştirme.
/// </summary>
public static class KayitSihirbaziPaneli
{
    /// <summary>
    /// Every amount shown in the panel is formatted through Tr.ParaBicim here.
    /// </summary>
    private static string P(decimal x) => Tr.ParaBicim(x);

    /// <summary>
    /// yb is the bed row, from which bina_id, oda_tipi, banyolu, yatak_id and ogrenci_kabul are
    /// read; tarih only decides which term is preselected.
    /// </summary>
    public static UIElement Ciz(Uygulama app, SayfaBaglami b, Kayit yb, string tarih)
    {
        // Sonuç ekranı (sözleşme oluştu).
        var sonuc = DolulukSayfasi.Tam(b, "sonuc");
        // sonuc is positive only after a successful creation has stored the new contract id in b;
        // if that contract is no longer found, the normal wizard is drawn instead.
        if (sonuc > 0)
        {
            var s = app.Bul("sozlesme", sonuc);
            if (s is not null)
            {
                long oid = s.Tam("ogrenci_id");
                // "Yeni kayıt" clears sonuc, yatak and ogrenci in b, so the next render starts
                // from an empty form.
                return Ui.Dikey(10,
                    Ui.Uyari(s.Metin("sozlesme_no") + " oluşturuldu (" + app.Goster("sozlesme", "durum", s["durum"]) + ").", "basari"),
                    Ui.TanimListesi(
                        ("Öğrenci", app.GorunumAdi("ogrenci", oid)),
                        ("Net ücret", P(s.Ondalik("net_ucret"))),
                        ("Depozito", P(s.Ondalik("depozito")))),
                    YpRaporlar.Satir(
                        Ui.Buton("Sözleşme", "ikincil", "pdf", () => Gezgin.Yazdir("sozlesme", sonuc, "barinma-sozlesmesi")),
                        Ui.Buton("Ödeme planı", "ikincil", "pdf", () => Gezgin.Yazdir("sozlesme", sonuc, "odeme-plani")),
                        Ui.Buton("KVKK formu", "ikincil", "pdf", () => Gezgin.Yazdir("ogrenci", oid, "kvkk-formu")),
                        Ui.Buton("Sözleşmeyi aç", "hayalet", "ileri", () => Gezgin.Ac("sozlesme", sonuc))),
                    Ui.Buton("Yeni kayıt", "hayalet", "ekle", () => DolulukSayfasi.Git(b,
                        ("sonuc", null), ("yatak", null), ("ogrenci", null))));
            }
        }
        // The permission check comes after the result screen, so the result card is still returned
        // before this check runs; without the right, no form is built.
        if (!app.Kimlik.Izin("sozlesme", "yaz"))
        {
            return Ui.Dikey(10, Ui.Uyari("Boş yatak. Kayıt sihirbazı için sözleşme yazma yetkisi gerekir (kayıt ve muhasebe sorumlusu).", "bilgi"));
        }

        // A null target gender means no gender filter; a kabul of "" or "karma" means any student
        // type is accepted.
        var hedefCinsiyet = HedefCinsiyet(yb);
        var kabul = M(yb["ogrenci_kabul"]);
        var yatakId = yb.Tam("yatak_id");

        // Öğrenci seçimi: cinsiyet uygun, (kısıt varsa) kabul türü eşleşir,
        // yerleşimi olmayan öğrenciler.
        var ogrAday = app.Listele("ogrenci",
                new Kosul { ["durum"] = new[] { "on_kayit", "rezerve", "ayrildi", "aktif" } }, "ad ASC")
            .Where(o => (hedefCinsiyet is null || o.Metin("cinsiyet") == hedefCinsiyet) &&
                        (kabul is "" or "karma" || OgrenciTuru(o) == kabul))
            .Where(o => o.Metin("durum") != "aktif" || OgrenciYerlesimi(app, o.Id) is null)
            .ToList();
        // The placement check applies only to students whose status is aktif; the other listed
        // statuses pass without it. An ogrenci value of 0 means nothing is selected, and the
        // selector then gets null as its preselected value.
        var ogrId = DolulukSayfasi.Tam(b, "ogrenci");
        var ogr = Ui.AramaliSecim("Öğrenci",
            ogrAday.Select(o => new SecimOgesi(o.Id.ToString(Inv),
                o.Metin("ad") + " " + o.Metin("soyad") + " · " + app.Goster("ogrenci", "durum", o["durum"]))),
            ogrId > 0 ? ogrId.ToString(Inv) : null, "Aramak için yazın…", true);

        // The quick pre-registration opens a new student with status on_kayit; if Gezgin.YeniKayit
        // returns a value, it becomes the selected student in b.
        var hizli = Ui.Buton("Hızlı ön kayıt", "hayalet", "kullanici_ekle", () =>
        {
            var d = new Dictionary<string, object?>
            {
                ["durum"] = "on_kayit",
            };
            if (hedefCinsiyet is not null) d["cinsiyet"] = hedefCinsiyet;
            // Only the "ortaogretim" restriction is carried into the new student; other kabul
            // values are not prefilled.
            if (kabul == "ortaogretim") d["ogrenim_duzeyi"] = "ortaogretim";
            if (Gezgin.YeniKayit("ogrenci", d) is { } yeni)
                DolulukSayfasi.Git(b, ("ogrenci", yeni));
        });

        // Dönem: kayıt açık ve bitmemiş; başlangıca göre sıralı.
        var donemler = app.Listele("donem",
                new Kosul { ["kayit_acik"] = 1, ["bitis >="] = Tr.Bugun() }, "baslangic ASC");
        // With no open, unfinished term, the method stops before any tariff query.
        if (donemler.Count == 0)
            return Ui.Dikey(10, Ui.Uyari("Kaydı açık dönem yok (Dönemler ve tarifeler).", "uyari"));

        // Dates are compared as text with CompareOrdinal, so they must be in a sortable form; if
        // no term covers tarih, the earliest-starting open term is used.
        var ilkDonem = donemler.FirstOrDefault(d => string.CompareOrdinal(d.Metin("baslangic"), tarih) <= 0
                                                 && string.CompareOrdinal(d.Metin("bitis"), tarih) >= 0) ?? donemler[0];
        var dp = DolulukSayfasi.Tam(b, "k_donem");
        // A k_donem from b is honoured only if it is still among the open terms; otherwise the
        // default term is used.
        var donemId = donemler.Any(d => d.Id == dp) ? dp : ilkDonem.Id;
        var secilenDonem = donemler.First(d => d.Id == donemId);
        var donemSecim = Ui.Secim("Dönem", donemler.Select(d => new SecimOgesi(d.Id.ToString(Inv), d.Metin("ad"))),
            donemId.ToString(Inv));

        // A NULL banyolu counts as 0; ordering by aylik_ucret makes tarife[0] the cheapest
        // package.
        var tarife = app.Db.Satirlar(
            "SELECT * FROM `donem_tarife` WHERE `donem_id` = ? AND `bina_id` = ? AND `oda_tipi` = ? AND COALESCE(`banyolu`,0) = ? ORDER BY `aylik_ucret`",
            donemId, yb.Tam("bina_id"), yb.Metin("oda_tipi"), yb.Tam("banyolu"));
        // Without a tariff, only the student and term selectors are shown; Hesapla keeps both, so
        // another term can be tried.
        if (tarife.Count == 0)
        {
            return Ui.Dikey(10,
                ogr, Ui.Form((donemSecim, AlanGenisligi.Tam)),
                Ui.Uyari("Bu oda tipi (" + (OdaTipleri.TryGetValue(yb.Metin("oda_tipi"), out var od) ? od : yb.Metin("oda_tipi")) +
                         (yb.Tam("banyolu") == 1 ? ", banyolu" : "") + ") için " + secilenDonem.Metin("ad") + " tarifesi tanımlı değil.", "uyari"),
                Ui.Buton("Hesapla", "hayalet", "hesap", () => DolulukSayfasi.Git(b, ("k_donem", donemSecim.SeciliDeger), ("ogrenci", ogr.SeciliDeger))));
        }
        var yv = M(b.Al("k_yemek"));
        // Default meal package: the one in k_yemek if this tariff offers it, else kahvalti_aksam
        // if offered, else the cheapest row's package.
        var yemekVarsayilan = tarife.Any(t => t.Metin("yemek_paketi") == yv) ? yv
            : tarife.Any(t => t.Metin("yemek_paketi") == "kahvalti_aksam") ? "kahvalti_aksam"
            : tarife[0].Metin("yemek_paketi");
        var yemek = Ui.Secim("Yemek paketi", tarife.Select(t => new SecimOgesi(t.Metin("yemek_paketi"),
            (Yemek.TryGetValue(t.Metin("yemek_paketi"), out var y) ? y : t.Metin("yemek_paketi")) + " · " + P(t.Ondalik("aylik_ucret")) + "/ay")), yemekVarsayilan);

        // The start date is the parsed k_bas, or else the term start; if the term started before
        // today, today is used instead.
        var basVars = Alan.TarihCoz(M(b.Al("k_bas"))) ??
                      (string.CompareOrdinal(secilenDonem.Metin("baslangic"), Tr.Bugun()) < 0 ? Tr.Bugun() : secilenDonem.Metin("baslangic"));
        var bas = Ui.Tarih("Başlangıç", Cevir.Tarih(basVars), false, "Ayın ilk günü değilse ilk ay kıst.");
        // Installments come from k_taksit if numeric, else the term's varsayilan_taksit_sayisi if
        // positive, else 10; the field limits them to 1–12.
        var taksitSayisi = Ui.Sayi("Taksit sayısı", Cevir.SayisalMi(b.Al("k_taksit")) ? Cevir.Ondalik(b.Al("k_taksit")) : secilenDonem.Tam("varsayilan_taksit_sayisi") > 0 ? secilenDonem.Tam("varsayilan_taksit_sayisi") : 10m, 0, minimum: 1, maksimum: 12);
        var pesinat = Ui.Para("Peşinat", Cevir.SayisalMi(b.Al("k_pesinat")) ? Cevir.Ondalik(b.Al("k_pesinat")) : 0m);
        var burs = Ui.Sayi("Burs indirimi", Cevir.SayisalMi(b.Al("k_burs")) ? Cevir.Ondalik(b.Al("k_burs")) : 0m, 2, "%", minimum: 0, maksimum: 100);
        var ekInd = Ui.Para("Ek indirim (tutar)", Cevir.SayisalMi(b.Al("k_ekind")) ? Cevir.Ondalik(b.Al("k_ekind")) : 0m, false, "Yönetici onayı gerektirir.");

        var durumVar = M(b.Al("k_durum"));
        // Only taslak or imzalandi is accepted from b; any other value falls back to imzalandi.
        var durumDef = durumVar is "taslak" or "imzalandi" ? durumVar : "imzalandi";
        var durum = Ui.Secim("Sözleşme", new[]
        {
            new SecimOgesi("imzalandi", "İmzalandı (ödeme planı üretilir)"),
            new SecimOgesi("taslak", "Taslak (rezerve)"),
        }, durumDef);

        // Only the term and meal selections recalculate on change; the other fields take effect
        // when Hesapla is pressed, which calls the same hesapla.
        donemSecim.Degisti += (_, _) => hesapla();
        yemek.Degisti += (_, _) => hesapla();
        // Each field is written back under the key Ciz reads it from; an empty field sends null,
        // so the next render uses its default.
        void hesapla() =>
            DolulukSayfasi.Git(b, ("ogrenci", ogr.SeciliDeger), ("k_donem", donemSecim.SeciliDeger), ("k_yemek", yemek.SeciliDeger),
                ("k_bas", bas.Deger is { } d ? TarihMetni(d) : null),
                ("k_taksit", taksitSayisi.Deger?.ToString(Inv)), ("k_pesinat", pesinat.Deger?.ToString(Inv)),
                ("k_burs", burs.Deger?.ToString(Inv)), ("k_ekind", ekInd.Deger?.ToString(Inv)),
                ("k_durum", durum.SeciliDeger));

        // The record is read from the fields at call time, so the render-time preview and the
        // confirm handler each see the input current at that moment.
        Kayit SozlesmeKaydiKur()
        {
            var kayit = new Kayit
            {
                ["ogrenci_id"] = Cevir.SayisalMi(ogr.SeciliDeger) ? (object?)Cevir.Tam(ogr.SeciliDeger) : null,
                ["donem_id"] = Cevir.SayisalMi(donemSecim.SeciliDeger) ? Cevir.Tam(donemSecim.SeciliDeger) : donemId,
                ["yatak_id"] = yatakId,
                ["yemek_paketi"] = yemek.SeciliDeger,
            };
            // If the date field is cleared, the computed default basVars is kept.
            kayit["baslangic"] = bas.Deger is { } d ? TarihMetni(d) : basVars;
            // An empty installment field becomes 1, and the cast to long drops any fraction.
            kayit["taksit_sayisi"] = (long)taksitSayisi.Deger.GetValueOrDefault(1m);
            kayit["pesinat"] = pesinat.Deger.GetValueOrDefault();
            kayit["burs_ind"] = burs.Deger.GetValueOrDefault();
            kayit["ek_indirim_tutari"] = ekInd.Deger.GetValueOrDefault();
            kayit["durum"] = durum.SeciliDeger ?? "imzalandi";
            // Only a signed contract gets today as imza_tarihi; a draft gets null.
            kayit["imza_tarihi"] = (durum.SeciliDeger ?? "imzalandi") == "imzalandi" ? Tr.Bugun() : null;
            return kayit;
        }

        var panel = Ui.Dikey(12,
            Ui.Yatay(8, Ui.Yazi("Öğrenci seçin ya da", true), hizli), ogr,
            Ui.Form((donemSecim, AlanGenisligi.Tam), (yemek, AlanGenisligi.Tam), (bas, AlanGenisligi.Yarim), (durum, AlanGenisligi.Yarim),
                (taksitSayisi, AlanGenisligi.Yarim), (pesinat, AlanGenisligi.Yarim), (burs, AlanGenisligi.Yarim), (ekInd, AlanGenisligi.Yarim)));

        // Önizleme ve butonlar (sihirbazın motoruyla birebir).
        var r = SozlesmeKaydiKur();
        // The preview is computed only when a student id is positive; otherwise a hint is shown
        // instead.
        if (r.Tam("ogrenci_id") > 0)
        {
            var onizleme = SozlesmeOnizle(app, r);
            if (onizleme.Hata is not null)
                panel.Children.Add(Ui.Uyari(onizleme.Hata, "hata"));
            else
            {
                var s = onizleme.Sozlesme!;
                // When approval is required, the warning is added but the full preview is still
                // shown below it.
                if (onizleme.OnayGerekli)
                    panel.Children.Add(Ui.Uyari("Toplam indirim azami sınırı (%" + Tr.SayiKisa(s["azami_indirim"], 4) + ") aşıyor ya da ek indirim var: yönetici onayı olmadan yalnızca taslak kaydedilebilir.", "uyari"));
                var otoIndirimler = new List<string>();
                // Only automatic discounts above zero are listed; with none, a dash is shown.
                if (s.Ondalik("erken_kayit_ind") > 0) otoIndirimler.Add("erken kayıt %" + Tr.SayiKisa(s["erken_kayit_ind"], 4));
                if (s.Ondalik("kardes_ind") > 0) otoIndirimler.Add("kardeş %" + Tr.SayiKisa(s["kardes_ind"], 4));
                if (s.Ondalik("pesin_ind") > 0) otoIndirimler.Add("peşin %" + Tr.SayiKisa(s["pesin_ind"], 4));
                // A fractional ay_sayisi, for example 9.5, is marked as kıst, meaning a partial
                // first month.
                panel.Children.Add(Ui.TanimListesi(
                    ("Aylık ücret", P(s.Ondalik("aylik_ucret"))),
                    ("Ay sayısı", Tr.SayiKisa(s["ay_sayisi"], 2) + (s.Ondalik("ay_sayisi") % 1 != 0 ? " (kıst)" : "")),
                    ("Liste ücreti", P(s.Ondalik("liste_ucreti"))),
                    ("Otomatik indirim", otoIndirimler.Count > 0 ? string.Join(", ", otoIndirimler) : "—"),
                    ("İndirim", P(s.Ondalik("indirim_tutari")) + " (%" + Tr.SayiKisa(s["toplam_ind_yuzde"], 4) + ")"),
                    ("KDV", P(s.Ondalik("kdv_tutari")) + " (%" + Tr.SayiKisa(s["kdv_orani"], 4) + (s.Tam("kdv_dahil") == 1 ? ", dahil" : ", hariç") + ")"),
                    ("Net ücret", Ui.Kalin(P(s.Ondalik("net_ucret")))),
                    ("Depozito", P(s.Ondalik("depozito")))));
                // Each plan row shows its type label, plus sira_no when that is positive; the
                // footer sums tutar, and an empty plan shows the draft notice.
                var planSatirlari = onizleme.Plan.Select(p => new object[]
                {
                    app.Goster("taksit", "tur", p["tur"]) + (p.Tam("sira_no") > 0 ? " " + p.Tam("sira_no").ToString(Inv) : ""),
                    Tr.TarihBicim(p["vade_tarihi"]), P(p.Ondalik("tutar")),
                }).ToList();
                panel.Children.Add(Ui.Tablo(new[] { "Satır", new TabloSutunu("Vade"), new TabloSutunu("Tutar", true) },
                    planSatirlari, new object[] { "Toplam", "", P(onizleme.Plan.Sum(p => p.Ondalik("tutar"))) }, null, "Plan yok (taslak sözleşme imzalanınca üretilir).", true));
            }
        }
        else
            panel.Children.Add(Ui.Ipucu("Öğrenci seçip \"Hesapla\"ya basın: ücret, indirimler ve ödeme planı burada görünür."));

        // The handler builds the record again instead of reusing r, because the fields may have
        // been edited since this render.
        var onayla = Ui.Buton("Sözleşmeyi oluştur", "ana", "onay", () =>
        {
            var k = SozlesmeKaydiKur();
            if (k.Tam("ogrenci_id") <= 0) { app.Bildir("uyari", "Öğrenci seçin."); return; }
            // Placement happens only when the start is today or earlier and the contract is
            // signed; the same flag chooses the success message.
            var bugunBasliyor = string.CompareOrdinal(k.Metin("baslangic"), Tr.Bugun()) <= 0 && k.Metin("durum") == "imzalandi";
            long id = 0;
            // id is set inside the lambda and is used only if KayitIslemleri.Dene reports success.
            var ok = KayitIslemleri.Dene(app, () => id = KayitSihirbazi(app, k, bugunBasliyor));
            if (ok)
            {
                // Sözleşme ve yerleşim listelerini tazele.
                KayitIslemleri.Duyur("sozlesme");
                KayitIslemleri.Duyur("yerlesim");
                app.Bildir("basari", "Sözleşme oluşturuldu" + (bugunBasliyor ? "; öğrenci yerleştirildi (KBS giriş bildirimi bekliyor)." : "."));
                // All k_ keys and ogrenci are cleared and sonuc is set, so the next render shows
                // the result screen.
                DolulukSayfasi.Git(b, ("sonuc", id), ("ogrenci", null), ("k_donem", null), ("k_yemek", null),
                    ("k_bas", null), ("k_taksit", null), ("k_pesinat", null), ("k_burs", null), ("k_ekind", null), ("k_durum", null));
            }
        });
        // The Hesapla and confirm buttons are always added last, after the preview or the hint.
        panel.Children.Add(Ui.Yatay(8, Ui.Buton("Hesapla", "ikincil", "hesap", hesapla), onayla));
        return panel;
    }
}
