/*
 * Builds the printable dormitory documents by writing into a BelgeYazici: the contract, the
 * payment plan, the exit settlement, receipts, account statements, the consent form, the residence
 * letter, cards, registration lists, handover, leave, roll-call, discipline and repair work
 * orders. Each public method takes the writer, one record and the Uygulama. It loads related
 * records through app (Bul, Listele, Db queries) and through helpers imported from Yp, such as
 * OdeyenVeli, YatakBilgi, TaksitPlani, FesihHesap, Ilisik, Borc and KbsUyum. It then emits boxes,
 * definition tables, tables, notes and signature lines in the order they appear on the page. The
 * class keeps no state of its own, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Belge;
using CY.Veri;
using static YurtPusula.Yp;

namespace YurtPusula;

/// <summary>Barınma, mali ve GSB belge şablonları.</summary>
public static class YpBelgeler
{
    /// <summary>
    /// Record text in this class is wrapped by K before it is joined with the ** markers written in
    /// literals. A null argument becomes an empty string before it reaches BelgeBicim.Kacis.
    /// </summary>
    private static string K(string s) => BelgeBicim.Kacis(s ?? string.Empty);

    /// <summary>
    /// Every money cell in these documents goes through P, which hands the amount to Tr.ParaBicim
    /// with the lira sign.
    /// </summary>
    private static string P(decimal x) => Tr.ParaBicim(x, "₺");

    /// <summary>
    /// Integers are written with the Inv provider imported from Yp rather than the thread culture.
    /// Counts, ordinals and day numbers therefore render the same on every machine.
    /// </summary>
    private static string N(long x) => x.ToString(Inv);

    /// <summary>
    /// Returns the em dash for null, empty or whitespace-only text and otherwise returns the input
    /// unchanged, without trimming. For example, "  " becomes "—" and " A" stays " A".
    /// </summary>
    private static string Dolu(string s) => !string.IsNullOrWhiteSpace(s) ? s : "—";

    // ==================================================================
    //  SATIŞ VE MALİ BELGELER
    // ==================================================================

    /// <summary>Barınma sözleşmesi: öğrenci ve veli bilgileri, ücret ve ödeme planı, fesih ve iade şartları.</summary>
    public static void BarinmaSozlesmesi(BelgeYazici b, Kayit s, Uygulama app)
    {
        // An unknown student id falls back to an empty Kayit. The many Metin calls below then read
        // from an object instead of null.
        var o = app.Bul("ogrenci", s.Tam("ogrenci_id")) ?? new Kayit();
        // A payer id stored on the contract takes precedence; otherwise OdeyenVeli chooses one for
        // the student. Either path can give null, which makes the guardian box a single dash and
        // leaves the guardian signature name null.
        var v = s.Tam("odeyen_veli_id") > 0 ? app.Bul("veli", s.Tam("odeyen_veli_id")) : OdeyenVeli(app, o.Id);
        var donem = app.Bul("donem", s.Tam("donem_id")) ?? new Kayit();
        // yatak may be null. Every row below that reads it checks for null first and prints "—".
        var yatak = YatakBilgi(app, s.Tam("yatak_id"));

        // For foreign students the identity line shows tckn when it is filled and pasaport_no
        // otherwise, under the combined label. All other students get the TCKN line only. A school
        // with an empty bolum_sinif omits the " · " separator.
        b.Kutular(
            new KutuIcerigi("Öğrenci", new[] { "**" + K(o.Metin("ad") + " " + o.Metin("soyad")) + "**", o.Metin("uyruk") == "yabanci" ? "YKN / pasaport: " + K(Dolu(o.Metin("tckn").Length > 0 ? o.Metin("tckn") : o.Metin("pasaport_no"))) : "TCKN: " + K(Dolu(o.Metin("tckn"))), "Doğum: " + Dolu(Tr.TarihBicim(o["dogum_tarihi"])) + " · " + K(Dolu(o.Metin("dogum_yeri"))), "Okul: " + K(Dolu(o.Metin("okul"))) + (o.Metin("bolum_sinif").Length > 0 ? " · " + K(o.Metin("bolum_sinif")) : ""), "Telefon: " + Dolu(Tr.TelefonBicim(o.Metin("telefon"))) }),
            new KutuIcerigi("Veli / ödeme sorumlusu", v == null ? new[] { "—" } : new[] { "**" + K(v.Metin("ad_soyad")) + "** (" + app.Goster("veli", "yakinlik", v["yakinlik"]) + ")", "TCKN: " + K(Dolu(v.Metin("tckn"))), "Telefon: " + Dolu(Tr.TelefonBicim(v.Metin("telefon"))), K(Dolu(v.Metin("adres"))) }));

        // A room type code found in OdaTipleri prints its label and an unknown code prints as
        // stored. ", banyolu" is appended only when banyolu is exactly 1.
        b.TanimTablosu(new[]
        {
            ("Sözleşme no", s.Metin("sozlesme_no")), ("Dönem", K(donem.Metin("ad"))),
            ("Süre", Tr.TarihBicim(s["baslangic"]) + " – " + Tr.TarihBicim(s["bitis"]) + " (" + Tr.SayiKisa(s["ay_sayisi"], 2) + " ay)"),
            ("Bina / oda / yatak", yatak == null ? "—" : K(yatak.Metin("bina_ad") + " · " + yatak.Metin("oda_no") + " · " + yatak.Metin("yatak_kodu"))),
            ("Oda tipi", yatak == null ? "—" : (OdaTipleri.TryGetValue(yatak.Metin("oda_tipi"), out var tp) ? tp : yatak.Metin("oda_tipi")) + (yatak.Tam("banyolu") == 1 ? ", banyolu" : "")),
            ("Yemek paketi", app.Goster("sozlesme", "yemek_paketi", s["yemek_paketi"])),
            ("İmza tarihi", Dolu(Tr.TarihBicim(s["imza_tarihi"]))),
        }, 2);

        // ---- Ücret dökümü -------------------------------------------------
        b.Bolum("Ücret ve indirimler");
        // The first row shows the stored monthly fee, month count and liste_ucreti side by side.
        // The product is not recomputed here, so the row reflects whatever the contract saved.
        var satirlar = new List<IReadOnlyList<string>>
        {
            new[] { "Aylık ücret × ay sayısı", P(s.Ondalik("aylik_ucret")) + " × " + Tr.SayiKisa(s["ay_sayisi"], 2), P(s.Ondalik("liste_ucreti")) },
        };
        // Adds a row only for a discount field with a positive value. The rate goes in the middle
        // column and the amount cell stays empty, because the money effect of all discounts is
        // shown once in the total row.
        void Ind(string ad, string alan)
        {
            if (s.Ondalik(alan) > 0)
                satirlar.Add(new[] { ad, "%" + Tr.SayiKisa(s[alan], 4), "" });
        }
        // The four discount rows appear in this fixed order, each omitted when zero.
        Ind("Erken kayıt indirimi", "erken_kayit_ind");
        Ind("Kardeş indirimi", "kardes_ind");
        Ind("Burs indirimi", "burs_ind");
        Ind("Peşin ödeme indirimi", "pesin_ind");
        // The total row takes its rate from toplam_ind_yuzde and its amount from indirim_tutari.
        // When ek_indirim_tutari is positive, the label says that the extra fixed discount is
        // already included, so it is not listed separately.
        satirlar.Add(new[] { "Toplam indirim" + (s.Ondalik("ek_indirim_tutari") > 0 ? " (ek indirim " + P(s.Ondalik("ek_indirim_tutari")) + " dahil)" : ""), "%" + Tr.SayiKisa(s["toplam_ind_yuzde"], 4), "−" + P(s.Ondalik("indirim_tutari")) });
        // Extra services get a row only when their amount is positive.
        if (s.Ondalik("ek_hizmet_tutari") > 0)
            satirlar.Add(new[] { "Ek hizmet", "", P(s.Ondalik("ek_hizmet_tutari")) });
        // The VAT label says "fiyata dahil" when kdv_dahil is 1 and "eklenir" for any other value.
        // In both cases the amount cell shows the stored kdv_tutari.
        satirlar.Add(new[] { "KDV (%" + Tr.SayiKisa(s["kdv_orani"], 4) + (s.Tam("kdv_dahil") == 1 ? ", fiyata dahil" : ", eklenir") + ")", "", P(s.Ondalik("kdv_tutari")) });

        // The footer row repeats net_ucret as the VAT-inclusive total. The figure is read from the
        // contract, not summed from the rows above.
        b.Tablo(new[] { "Kalem", "Oran / hesap", "Tutar" }, satirlar, new[] { 1, 2 },
            new[] { "Net barınma ücreti (KDV dahil)", "", P(s.Ondalik("net_ucret")) });

        // The deposit is listed next to, not inside, the net fee because it is collected
        // separately and refunded on exit. The instalment line combines the count, the first due
        // date and the monthly payment day.
        b.Toplamlar(
            ("Depozito (ayrı alınır, ayrılışta iade edilir)", P(s.Ondalik("depozito"))),
            ("Peşinat", P(s.Ondalik("pesinat"))),
            ("Taksit", N(s.Tam("taksit_sayisi")) + " taksit · ilk vade " + Tr.TarihBicim(s["ilk_vade"]) + " · her ayın " + N(s.Tam("odeme_gunu")) + ". günü"),
            ("Net ücret", P(s.Ondalik("net_ucret"))));

        // The payment note is written only when the odeme_iban setting is non-empty.
        var iban = app.SektorAyarMetin("odeme_iban", "");
        if (iban.Length > 0)
            b.Not("Ödemeler **" + K(iban) + "** IBAN'ına öğrenci adı ve sözleşme numarası belirtilerek yapılır. Ödeme planı ayrıca verilmiştir.");

        // ---- Koşullar -----------------------------------------------------
        b.Bolum("Fesih, ihbar ve iade şartları");
        // The notice period comes from the contract's period record. Clause 1 mentions a notice
        // fee only when that value is positive, so a period with 0 months prints the formula
        // without it.
        var ihbarAy = donem.Ondalik("fesih_ihbar_ay");
        b.Paragraf("1. Öğrenci sözleşme süresi dolmadan yurttan ayrılırsa kullanılan süre 30 günlük dilimler hâlinde ay olarak yuvarlanır; hak edilen ücret = aylık net ücret × kullanılan ay" + (ihbarAy > 0 ? " + " + Tr.SayiKisa(ihbarAy, 4) + " aylık ihbar bedeli" : "") + " olup sözleşmenin net ücretini aşamaz.");
        // Clause 2 is controlled by the ihbar_muaf_okul setting, which is treated as true when it
        // is not configured.
        if (app.SektorAyarBool("ihbar_muaf_okul", true))
            b.Paragraf("2. Mezuniyet ya da okul / şehir değişikliği (belgelenmek koşuluyla) nedeniyle ayrılışta ihbar bedeli alınmaz.");
        b.Paragraf("3. Ödenen ücret hak edilen ücretten fazlaysa fark öğrenciye iade edilir; azsa fark ayrılış tarihinden itibaren 7 gün içinde ödenir. Ödenmemiş taksitler iptal edilir.");
        // The refund window is read from depozito_iade_gun, with 7 days used when the setting is
        // absent.
        b.Paragraf("4. Depozito; oda teslim kontrolü yapılıp hasar ve açık borçlar mahsup edildikten sonra " + N(app.SektorAyarTam("depozito_iade_gun", 7)) + " gün içinde iade edilir.");
        b.Paragraf("5. Yurt iç yönergesine aykırılıkta disiplin süreci işletilir; sözleşme feshi cezasında 1. madde uygulanır.");

        b.Bolum("Yurt iç yönergesi ve taahhütname");
        // The house-rules section prints the sozlesme_ek_kosullar setting after passing it through
        // K. An empty setting still writes the heading followed by an empty paragraph.
        b.Paragraf(K(app.SektorAyarMetin("sozlesme_ek_kosullar", "")), Hiza.Sol, true);

        b.Not("Kişisel veriler 6698 sayılı KVKK kapsamında aydınlatma metnine uygun işlenir. Bu şablon 6502 sayılı Tüketicinin Korunması Hakkında Kanun yönünden hukukçu kontrolünden geçirilmelidir.");
        // The guardian signature receives null when no payer was found. The management line uses
        // the firma_adi setting.
        b.Imzalar(
            new Imza("Öğrenci", o.Metin("ad") + " " + o.Metin("soyad")),
            new Imza("Veli / ödeme sorumlusu", v?.Metin("ad_soyad")),
            new Imza("Yurt yönetimi", app.Ayar("firma_adi", "")));
    }

    /// <summary>Taksit / ödeme planı belgesi.</summary>
    public static void OdemePlani(BelgeYazici b, Kayit s, Uygulama app)
    {
        // An empty record stands in for a missing student, as in the contract.
        var o = app.Bul("ogrenci", s.Tam("ogrenci_id")) ?? new Kayit();

        b.Kutular(
            new KutuIcerigi("Öğrenci", new[] { "**" + K(o.Metin("ad") + " " + o.Metin("soyad")) + "**", "Sözleşme: " + s.Metin("sozlesme_no"), "Dönem: " + K(app.GorunumAdi("donem", s.Tam("donem_id"))) }),
            new KutuIcerigi("Ücret", new[] { "Net ücret: **" + P(s.Ondalik("net_ucret")) + "**", "Depozito: " + P(s.Ondalik("depozito")), "Taksit: " + N(s.Tam("taksit_sayisi")) }));

        // Stored instalments of this contract are read oldest due date first, with id breaking
        // ties on the same date.
        var kayitli = app.Listele("taksit", new Kosul { ["sozlesme_id"] = s.Id }, "vade_tarihi ASC, id ASC");

        // With no stored instalments, TaksitPlani(s) produces the plan from the contract fields.
        // It is shown as a preview, numbered from 1 by list index, with a footer that sums all of
        // its rows.
        if (kayitli.Count == 0)
        {
            // Sözleşme henüz imzalanmadıysa hesaplanmış planı göster.
            var plan = TaksitPlani(s);
            b.Not("Sözleşme henüz imzalanmadığı için aşağıdaki plan önizlemedir.");
            b.Tablo(new[] { "#", "Tür", "Vade", "Tutar" },
                plan.Select((t, i) => new[] { N(i + 1), app.Goster("taksit", "tur", t["tur"]), Tr.TarihBicim(t["vade_tarihi"]), P(t.Ondalik("tutar")) }).ToList(),
                new[] { 3 }, new[] { "Toplam", "", "", P(plan.Sum(t => t.Ondalik("tutar"))) });
        }
        else
        {
            // sira is incremented inside the Select. ToList runs that projection before Tablo
            // receives the rows, so the numbers follow the due-date order of kayitli.
            int sira = 1;
            // Cancelled instalments still appear as rows but are left out of the footer sums. A
            // cancelled 500 line therefore shows in the table yet adds nothing to Tutar, Ödenen or
            // Kalan.
            var aktifler = kayitli.Where(t => t.Metin("durum") != "iptal").ToList();
            b.Tablo(new[] { "#", "Açıklama", "Vade", "Tutar", "Ödenen", "Kalan", "Durum" },
                kayitli.Select(t => new[]
                {
                    N(sira++), K(t.Metin("aciklama")), Tr.TarihBicim(t["vade_tarihi"]), P(t.Ondalik("tutar")),
                    P(t.Ondalik("odenen")), P(t.Ondalik("kalan")), app.Goster("taksit", "durum", t["durum"]),
                }).ToList(),
                new[] { 3, 4, 5 }, new[] { "Toplam", "", "", P(aktifler.Sum(t => t.Ondalik("tutar"))), P(aktifler.Sum(t => t.Ondalik("odenen"))), P(aktifler.Sum(t => t.Ondalik("kalan"))), "" });
        }

        // This note says that payments go to the deposit first and then to the oldest instalment.
        // It appears only when an IBAN is configured.
        var iban = app.SektorAyarMetin("odeme_iban", "");
        if (iban.Length > 0)
            b.Not("Ödeme IBAN: **" + K(iban) + "** · Açıklamaya öğrenci adını ve sözleşme numarasını yazınız. Tahsilatlar önce depozitoya, sonra en eski vadeli taksite dağıtılır.");
        b.Imzalar("Veli / ödeme sorumlusu", "Yurt yönetimi");
    }

    /// <summary>Fesih hesap dökümü + ilişik kesme tutanağı + depozito iade hesabı.</summary>
    public static void IlisikKesme(BelgeYazici b, Kayit s, Uygulama app)
    {
        // The student record is also needed for the placement query below, which filters on o.Id.
        var o = app.Bul("ogrenci", s.Tam("ogrenci_id")) ?? new Kayit();
        // The most recent placement of this contract that has an exit time is used, else the
        // student's most recent one. If the student never left, y is null and the handover fields
        // below show "—".
        var y = app.Db.Satir(
            "SELECT * FROM `yerlesim` WHERE `ogrenci_id` = ? AND `cikis_zamani` IS NOT NULL ORDER BY COALESCE(`sozlesme_id` = ?, 0) DESC, `cikis_zamani` DESC LIMIT 1", o.Id, s.Id);
        // FesihHesap is evaluated for every contract, but its figures are shown only in the
        // termination section for contracts in the feshedildi state.
        var fesih = FesihHesap(app, s, null);
        // Ilisik supplies every figure in the deposit table and the remaining-debt note. Nothing
        // in that section is recomputed here.
        var ilisik = Ilisik(app, s);

        // The exit date is chosen in this order: fesih_tarihi when set, then the exit time of the
        // placement found above, then the contract end date. The reason reads "Dönem sonu" for
        // completed contracts and the fesih_nedeni label otherwise.
        b.Kutular(
            new KutuIcerigi("Öğrenci", new[] { "**" + K(o.Metin("ad") + " " + o.Metin("soyad")) + "**", "TCKN: " + K(Dolu(o.Metin("tckn"))), "Sözleşme: " + s.Metin("sozlesme_no") }),
            new KutuIcerigi("Ayrılış", new[] { "Tarih: **" + Tr.TarihBicim(s.Metin("fesih_tarihi").Length > 0 ? s["fesih_tarihi"] : (y?["cikis_zamani"] ?? s["bitis"])) + "**", "Neden: " + (s.Metin("durum") == "tamamlandi" ? "Dönem sonu" : app.Goster("sozlesme", "fesih_nedeni", s["fesih_nedeni"])), "Yatak: " + K(app.GorunumAdi("yatak", s.Tam("yatak_id"))) }));

        // The termination breakdown is written only for terminated contracts. Contracts that ran
        // to their end skip directly to the deposit section.
        if (s.Metin("durum") == "feshedildi")
        {
            b.Bolum("Fesih hesap dökümü");
            // The earned fee prefers the stored hak_edilen_ucret when it is positive and falls
            // back to the computed fesih.HakEdilen. The difference row labels zero or positive
            // values as a refund and negative ones as debt, so -250 prints with "(borç)".
            b.TanimTablosu(new[]
            {
                ("Kullanılan süre", N(fesih.GunSayisi) + " gün → " + N(fesih.KullanilanAy) + " ay"),
                ("Aylık net ücret", P(fesih.AylikNet)),
                ("İhbar bedeli", P(fesih.Ihbar) + " (" + Tr.SayiKisa(fesih.IhbarAy, 4) + " ay)"),
                ("Hak edilen ücret", "**" + P(s.Ondalik("hak_edilen_ucret") > 0 ? s.Ondalik("hak_edilen_ucret") : fesih.HakEdilen) + "**"),
                ("Ödenen ücret", P(fesih.OdenenUcret)),
                ("Ücret farkı", P(s.Ondalik("iade_veya_borc")) + (s.Ondalik("iade_veya_borc") >= 0 ? " (iade)" : " (borç)")),
            }, 1);
        }

        // The debt row is shown negated and includes damage, termination and extra-service
        // charges. The footer is Ilisik's ToplamIade, not a sum of the rows.
        b.Bolum("Depozito iade hesabı");
        b.Tablo(new[] { "Kalem", "Tutar" }, new[]
        {
            new[] { "Tahsil edilen depozito", P(ilisik.DepozitoTahsil) },
            new[] { "Açık borç (hasar " + P(ilisik.Hasar) + ", fesih ve ek hizmet dahil)", "−" + P(ilisik.AcikBorc) },
            new[] { "Depozitodan iade", P(ilisik.DepozitoIade) },
            new[] { "Fazla ödeme (avans) iadesi", P(ilisik.Avans) },
        }, new[] { 1 }, new[] { "Öğrenciye toplam iade", P(ilisik.ToplamIade) });
        // A debt left after the deposit is used up gets a separate emphasised note only when it is
        // positive.
        if (ilisik.KalanBorc > 0)
            b.Not("Depozitoyla kapanmayan **" + P(ilisik.KalanBorc) + "** borç bulunmaktadır.");

        b.Bolum("Oda teslim kontrolü");
        // When no placement was found, y is null and Dolu(null) prints "—".
        b.Paragraf(K(Dolu(y?.Metin("cikis_kontrol"))));
        // Without a placement the damage amount prints as 0, and the staff and KBS rows print "—".
        // The staff row is also "—" when the field is empty according to Cevir.Bos.
        b.TanimTablosu(new (string, string)[]
        {
            ("Hasar tutarı", P(y?.Ondalik("hasar_tutari") ?? 0)),
            ("Teslim alan personel", y == null || Cevir.Bos(y["teslim_eden_personel"]) ? "—" : K(app.KullaniciAdi(y.Tam("teslim_eden_personel")))),
            ("KBS çıkış bildirimi", y == null ? "—" : app.Goster("yerlesim", "kbs_cikis_durumu", y["kbs_cikis_durumu"])),
        }, 1);

        b.Not("Öğrenci yurtla ilişiğinin kesildiğini, odayı ve demirbaşları yukarıdaki kontrolle teslim ettiğini kabul eder. Yurt kartı iade edilmiş ve geçersiz kılınmıştır.");
        b.Imzalar(
            new Imza("Öğrenci / veli", o.Metin("ad") + " " + o.Metin("soyad")),
            new Imza("Muhasebe"), new Imza("Yurt müdürü"));
    }

    /// <summary>Tahsilat makbuzu ve taksitlere dağıtımı.</summary>
    public static void Makbuz(BelgeYazici b, Kayit t, Uygulama app)
    {
        // A receipt for an unknown student still renders, with empty name parts.
        var o = app.Bul("ogrenci", t.Tam("ogrenci_id")) ?? new Kayit();
        // The payer is looked up only from an explicit id on the payment. Unlike the contract,
        // there is no OdeyenVeli fallback, so without an id the student's own name is used as the
        // payer.
        var v = t.Tam("odeyen_veli_id") > 0 ? app.Bul("veli", t.Tam("odeyen_veli_id")) : null;
        var tutar = t.Ondalik("tutar");
        var odeyen = v?.Metin("ad_soyad") ?? (o.Metin("ad") + " " + o.Metin("soyad"));

        // The receipt states the amount both in figures and through Tr.Yaziyla. The description
        // line is passed as null when aciklama is empty.
        b.Kutu("Sayın " + K(odeyen), new[]
        {
            Tr.TarihBicim(t["tarih"]) + " tarihinde **" + K(o.Metin("ad") + " " + o.Metin("soyad")) + "** adına **" + P(tutar) + "** (yalnız " + Tr.Yaziyla(tutar) + ") " + Tr.TrKucuk(app.Goster("tahsilat", "odeme_yontemi", t["odeme_yontemi"])) + " olarak tahsil edilmiştir.",
            t.Metin("aciklama").Length > 0 ? "Açıklama: " + K(t.Metin("aciklama")) : null,
        });

        // Distribution rows are listed in insertion order. The table is skipped entirely when the
        // payment was not split over any instalment.
        var dagitim = app.Listele("tahsilat_dagitim", new Kosul { ["tahsilat_id"] = t.Id }, "id ASC");
        if (dagitim.Count > 0)
            b.Tablo(new[] { "Borç satırı", "Vade", "Dağıtılan" },
                dagitim.Select(d =>
                {
                    // A distribution that points to a missing instalment still gets a row, with
                    // "—" as its description and a null due date.
                    var tk = app.Bul("taksit", d.Tam("taksit_id"));
                    return new[] { K(tk?.Metin("aciklama") ?? "—"), Tr.TarihBicim(tk?["vade_tarihi"]), P(d.Ondalik("tutar")) };
                }).ToList(), new[] { 2 });

        // The unallocated part of this payment comes from TahsilatAvansi. The remaining debt
        // passes false to Borc, the same flag used for "Toplam açık borç" on the statement.
        var avans = TahsilatAvansi(app, t);
        b.TanimTablosu(new (string, string)[]
        {
            ("Makbuz no", t.Metin("makbuz_no")), ("Avans (dağıtılmayan)", P(avans)), ("Kalan toplam borç", P(Borc(app, o.Id, false))),
        }, 1);
        // The collecting staff member is resolved from alan_personel through TamVeyaNull, so an
        // empty field reaches KullaniciAdi as null.
        b.Imzalar(new Imza("Ödeyen", odeyen), new Imza("Tahsil eden", app.KullaniciAdi(t.TamVeyaNull("alan_personel"))));
    }

    /// <summary>Öğrenci hesap ekstresi: vade tarihine göre sıralı taksit + tahsilat satırları ve yürüyen bakiye.</summary>
    public static void HesapEkstresi(BelgeYazici b, Kayit o, Uygulama app)
    {
        // The statement takes the student record directly, so no empty-record fallback is needed
        // here.
        var v = OdeyenVeli(app, o.Id);
        b.Kutular(
            new KutuIcerigi("Öğrenci", new[] { "**" + K(o.Metin("ad") + " " + o.Metin("soyad")) + "**", "No: " + o.Metin("ogrenci_no"), "Yatak: " + K(OgrenciYatagi(app, o.Id) ?? "—") }),
            new KutuIcerigi("Ödeme sorumlusu", v == null ? new[] { "—" } : new[] { "**" + K(v.Metin("ad_soyad")) + "**", Tr.TelefonBicim(v.Metin("telefon")) }));

        // Tüm hareketleri (vade tarihi + tür sırasıyla) yürüyen bakiye hesabı için tek listede topla.
        var hareketler = new List<(string Tarih, int Tur, string Acik, decimal Borc, decimal Alacak)>();
        // Non-cancelled instalments become debit movements tagged with type 0.
        foreach (var t in app.Listele("taksit", new Kosul { ["ogrenci_id"] = o.Id, ["durum !="] = "iptal" }, "vade_tarihi ASC"))
            hareketler.Add((t.Metin("vade_tarihi"), 0, t.Metin("aciklama"), t.Ondalik("tutar"), 0));
        // Non-cancelled payments become credit movements tagged with type 1. The label carries the
        // receipt number and the payment method label.
        foreach (var tl in app.Listele("tahsilat", new Kosul { ["ogrenci_id"] = o.Id, ["iptal"] = 0 }, "tarih ASC"))
            hareketler.Add((tl.Metin("tarih"), 1, "Tahsilat " + tl.Metin("makbuz_no") + " (" + app.Goster("tahsilat", "odeme_yontemi", tl["odeme_yontemi"]) + ")", 0, tl.Ondalik("tutar")));

        // The running balance is updated inside the Select. ToList must run before the footer
        // reads bakiye, or the footer would still see 0. The sort compares the raw stored date
        // text ordinally, so it is chronological only for year-first formats. On the same date, an
        // instalment (type 0) comes before a payment (type 1). For example, a 1000 instalment and
        // a 400 payment on one day give balances of 1000 and then 600.
        decimal bakiye = 0;
        var satirlar = hareketler.OrderBy(h => h.Tarih, StringComparer.Ordinal).ThenBy(h => h.Tur)
            .Select(h => { bakiye += h.Borc - h.Alacak; return new[] { Tr.TarihBicim(h.Tarih), K(h.Acik), h.Borc > 0 ? P(h.Borc) : "", h.Alacak > 0 ? P(h.Alacak) : "", P(bakiye) }; })
            .ToList();
        // The footer balance equals total debits minus total credits, because bakiye holds the
        // final running value.
        b.Tablo(new[] { "Tarih", "Açıklama", "Borç", "Alacak", "Bakiye" }, satirlar,
            new[] { 2, 3, 4 }, new[] { "Toplam", "", P(hareketler.Sum(h => h.Borc)), P(hareketler.Sum(h => h.Alacak)), P(bakiye) });
        // The first line passes true to Borc and the last passes false. The note below says future
        // instalments are included in the balance.
        b.Toplamlar(
            ("Vadesi gelen borç", P(Borc(app, o.Id, true))),
            ("Avans", P(Avans(app, o.Id))),
            ("Toplam açık borç", P(Borc(app, o.Id, false))));
        b.Not("Borç satırları vade tarihine göre listelenmiştir; gelecek vadeli taksitler de bakiyeye dahildir. Depozito ayrılışta iade edilir.");
    }

    // ==================================================================
    //  GSB ve İÇ DÜZEN BELGELERİ
    // ==================================================================

    /// <summary>KVKK aydınlatma metni + açık rıza beyanı (öğrenci ve veliler imzalar). KVKK m.10.</summary>
    public static void KvkkFormu(BelgeYazici b, Kayit o, Uygulama app)
    {
        // A null firma_adi setting becomes an empty string, so the statement sentence still
        // renders.
        var firma = app.Ayar("firma_adi", "") ?? "";
        // Guardians are ordered with the primary one first. This ordering decides which two of
        // them get signature lines.
        var veliler = app.Listele("veli", new Kosul { ["ogrenci_id"] = o.Id }, "birincil DESC, id ASC");

        b.Paragraf("**" + K(firma) + "** (veri sorumlusu) olarak, 6698 sayılı Kişisel Verilerin Korunması Kanunu kapsamında öğrencimiz **" + K(o.Metin("ad") + " " + o.Metin("soyad")) + "** ve velilerine ait kişisel verileri aşağıdaki amaçlarla işlemekteyiz.");
        b.Bolum("İşlenen veriler ve amaçlar");
        b.Tablo(new[] { "Veri kategorisi", "Amaç", "Hukuki sebep" }, new List<IReadOnlyList<string>>
        {
            new[] { "Kimlik (ad, TCKN / YKN, doğum bilgileri, anne-baba adı)", "Barınma sözleşmesi, 1774 sayılı Kanun gereği KBS kimlik bildirimi", "Sözleşmenin kurulması, hukuki yükümlülük" },
            new[] { "İletişim (telefon, e-posta, adres)", "Veli bilgilendirmesi, acil durum, ödeme hatırlatmaları", "Sözleşmenin ifası, meşru menfaat" },
            new[] { "Giriş-çıkış, yoklama, izin ve disiplin kayıtları", "Öğrenci güvenliği, yurt düzeni ve denetim", "Hukuki yükümlülük, meşru menfaat" },
            new[] { "Finans (taksit, tahsilat, depozito)", "Ücret tahsili, muhasebe ve vergi kayıtları", "Sözleşmenin ifası, hukuki yükümlülük" },
            new[] { "Fotoğraf ve yurt kartı kodu", "Kapı kontrolü ve kimlik doğrulama", "Meşru menfaat" },
            new[] { "Sağlık verisi (alerji, kronik hastalık, ilaç, kan grubu)", "Acil durumda sağlık hizmetine erişim", "Açık rıza (özel nitelikli veri)" },
        });
        // The anonymisation period comes from saklama_yil, with 2 years used when it is not set.
        b.Paragraf("Veriler; yetkili kamu kurumlarına (Emniyet / Jandarma KBS, MEB / GSB denetimleri), yasal yükümlülük kapsamında muhasebe ve vergi danışmanına aktarılabilir. Rol bazlı erişim uygulanır: sağlık verilerini yalnız yurt müdürü ve yönetici görür. Ayrılan öğrencinin kişisel verileri " + N(app.SektorAyarTam("saklama_yil", 2)) + " yıl sonra anonimleştirilir; mali kayıtlar yasal süre boyunca saklanır.", Hiza.Sol, true);
        b.Paragraf("KVKK m.11 kapsamındaki haklarınız (bilgi talebi, düzeltme, silme, itiraz vb.) için yurt yönetimine yazılı olarak başvurabilirsiniz. Kampanya ve duyuru iletileri ayrıca İYS izniyle gönderilir.", Hiza.Sol, true);

        b.Bolum("Açık rıza (sağlık verisi)");
        b.Paragraf("□ Sağlık verilerimin / çocuğumun sağlık verilerinin yalnızca acil durumda sağlık hizmetine erişim amacıyla işlenmesine açık rıza veriyorum.");
        b.Paragraf("□ Açık rıza vermiyorum.");
        // The recorded consent shows "Var" with its date only when kvkk_acik_riza is true. The
        // under-18 row depends on ResitDegil(o).
        b.TanimTablosu(new (string, string)[]
        {
            ("Aydınlatma tarihi", Dolu(Tr.TarihBicim(o["kvkk_aydinlatma_tarihi"]))),
            ("Kayıtlı açık rıza", o.Bool("kvkk_acik_riza") ? "Var (" + Tr.TarihBicim(o["acik_riza_tarihi"]) + ")" : "Yok"),
            ("18 yaş altı", ResitDegil(o) ? "Evet — veli onayı gerekir" : "Hayır"),
        }, 1);

        // The student always signs. Take(2) adds at most two guardian lines, so a third guardian
        // does not appear.
        var imzalar = new List<Imza> { new Imza("Öğrenci", o.Metin("ad") + " " + o.Metin("soyad")) };
        imzalar.AddRange(veliler.Take(2).Select(v => new Imza("Veli", v.Metin("ad_soyad"))));
        b.Imzalar(imzalar.ToArray());
    }

    /// <summary>Barınma belgesi (ilgili makama): öğrencinin yurtta kaldığını gösterir.</summary>
    public static void BarinmaBelgesi(BelgeYazici b, Kayit o, Uygulama app)
    {
        // The current placement supplies the bed shown in the table; it is null when the student
        // is not placed.
        var y = OgrenciYerlesimi(app, o.Id);
        // The start date is the earliest entry across all of the student's placements. A student
        // who moved between beds is shown as resident since the first move-in, and a student with
        // no placement passes null to Tr.TarihBicim.
        var giris = app.Db.DegerMetin("SELECT MIN(`giris_zamani`) FROM `yerlesim` WHERE `ogrenci_id` = ?", o.Id);
        // The building may be null. In that case the building name and address print "—" and the
        // permit row prints "—".
        var bina = OgrenciBinasi(app, o.Id);
        var firma = app.Ayar("firma_adi", "") ?? "";

        b.Paragraf("İLGİLİ MAKAMA", Hiza.Orta, false, 14);
        b.Bosluk(10);
        // The school sentence is appended only when okul is filled in.
        b.Paragraf("Yurdumuzda kalmakta olan **" + K(o.Metin("ad") + " " + o.Metin("soyad")) + "** (TCKN: " + K(Dolu(o.Metin("tckn"))) + "), " + Tr.TarihBicim(giris) + " tarihinden itibaren **" + K(firma) + "** bünyesindeki " + K(bina?.Metin("ad") ?? "—") + " binasında barınmaktadır." + (o.Metin("okul").Length > 0 ? " Öğrenci " + K(o.Metin("okul")) + " öğrencisidir." : ""));
        b.Paragraf("İşbu belge öğrencinin talebi üzerine " + Tr.TarihBicim(Tr.Bugun()) + " tarihinde düzenlenmiştir.");
        // The permit row combines the institution label with izin_belge_no, and adds the number
        // only when it is non-empty.
        b.TanimTablosu(new (string, string)[]
        {
            ("Öğrenci no", o.Metin("ogrenci_no")), ("Oda / yatak", y == null ? "—" : K(app.GorunumAdi("yatak", y.Tam("yatak_id")))),
            ("Kurum izni", bina == null ? "—" : K(app.Goster("bina", "bagli_kurum", bina["bagli_kurum"]) + (bina.Metin("izin_belge_no").Length > 0 ? " · " + bina.Metin("izin_belge_no") : ""))),
            ("Adres", K(Dolu(bina?.Metin("adres")))),
        }, 1);
        b.Imzalar(new Imza("Yurt müdürü", null, "Kaşe / imza"));
    }

    /// <summary>
    /// Writes one card: a box titled with the student's name containing the bed and student number,
    /// a Code 39 barcode of kart_kodu, and the code as text. Both the single-card page and the
    /// per-building sheet use it.
    /// </summary>
    private static void KartYaz(BelgeIcerigi b, Kayit o, Uygulama app, string firma)
    {
        b.Kutu(K(o.Metin("ad") + " " + o.Metin("soyad")), k =>
        {
            k.Paragraf("Yatak: **" + K(OgrenciYatagi(app, o.Id) ?? "—") + "** · " + K(o.Metin("ogrenci_no")), Hiza.Sol, true);
            k.Svg(Code39Svg(o.Metin("kart_kodu"), 50), 32);
            k.Paragraf(o.Metin("kart_kodu"), Hiza.Orta, true);
        });
    }

    /// <summary>Tek öğrencinin yurt kartı: kesim kutusu + Code 39 barkod (USB barkod okuyucu için).</summary>
    public static void YurtKarti(BelgeYazici b, Kayit o, Uygulama app)
    {
        // The single card goes in the left column and the cutting and lamination instructions go
        // in the right.
        var firma = app.Ayar("firma_adi", "") ?? "";
        b.IkiSutun(
            sol => KartYaz(sol, o, app, firma),
            sag => sag.Not("Kartı kesim çizgisinden kesip lamine edin. Kart yenilenirse (öğrenci kartında \"Kartı yenile\") eski kart kapıda reddedilir. Barkod USB barkod okuyucuyla okutulur."));
    }

    /// <summary>Binada yerleşik olan herkesin kartı, iki sütunlu kesim çerçeveleriyle.</summary>
    public static void YurtKartlari(BelgeYazici b, Kayit bina, Uygulama app)
    {
        // simdi is read once and used for both time bounds, so every placement is judged at the
        // same instant. The query keeps placements in this building that have started and have not
        // ended, or end after simdi. It returns distinct student ids ordered by bed code. Missing
        // students and students without a kart_kodu are then dropped.
        var firma = app.Ayar("firma_adi", "") ?? "";
        var simdi = Simdi();
        var ogr = app.Db.KolonTam(
                "SELECT DISTINCT ye.`ogrenci_id` FROM `yerlesim` ye JOIN `yatak` y ON y.`id` = ye.`yatak_id` JOIN `oda` o ON o.`id` = y.`oda_id` " +
                "WHERE o.`bina_id` = ? AND ye.`giris_zamani` <= ? AND (ye.`cikis_zamani` IS NULL OR ye.`cikis_zamani` > ?) ORDER BY y.`yatak_kodu`",
                bina.Id, simdi, simdi)
            .Select(id => app.Bul("ogrenci", id)).Where(o => o != null && o.Metin("kart_kodu").Length > 0).ToList();

        b.Not(K(firma) + " · " + K(bina.Metin("ad")) + " · kutu çerçeveleri kesim çizgisidir; kartı lamine edin.");
        // An empty building gets an explanatory note and returns before any card rows are written.
        if (ogr.Count == 0)
        {
            b.Not("Bu binada yerleşik öğrenci yok.");
            return;
        }
        // Cards are laid out two per row. With an odd count, the last row's right column stays
        // empty because sag is null.
        for (int i = 0; i < ogr.Count; i += 2)
        {
            var sol = ogr[i];
            var sag = i + 1 < ogr.Count ? ogr[i + 1] : null;
            b.IkiSutun(x => KartYaz(x, sol, app, firma), x => { if (sag != null) KartYaz(x, sag, app, firma); });
        }
    }

    /// <summary>GSB konaklayan bildirim listesi + KBS uyum özeti.</summary>
    public static void KbsKonaklayan(BelgeYazici b, Kayit bina, Uygulama app)
    {
        // Only the building record is needed. Both the list and the compliance figures are fetched
        // with its id or for the whole date window.
        b.TanimTablosu(new (string, string)[]
        {
            ("Bina", K(bina.Metin("ad"))), ("KBS tesis kodu", K(Dolu(bina.Metin("kbs_tesis_kodu")))), ("Liste zamanı", Tr.TarihSaatBicim(Simdi())),
        }, 2);
        // Rows come from KbsSayfasi.Konaklayanlar and are written by KbsSayfasi.KonaklayanYaz.
        KbsSayfasi.KonaklayanYaz(b, KbsSayfasi.Konaklayanlar(app, bina.Id));

        // The window passed to KbsUyum matches the "Son 30 gün" heading, with both ends derived
        // from Tr.Bugun.
        var uyum = KbsUyum(app, Tr.TarihEkle(Tr.Bugun(), -30, "day"), Tr.Bugun());
        b.Bolum("Son 30 gün KBS uyumu");
        // Late and missing counts share one cell as "late / missing". The rate is written with one
        // decimal place.
        b.TanimTablosu(new (string, string)[]
        {
            ("Bildirim gereken", N(uyum.Gereken)), ("Zamanında", N(uyum.Zamaninda)), ("Geç / eksik", N(uyum.Gec) + " / " + N(uyum.Eksik)), ("Uyum", "%" + Tr.SayiKisa(uyum.Yuzde, 1)),
        }, 2);
        b.Imzalar("Hazırlayan", "Yurt müdürü");
    }

    /// <summary>Oda teslim tutanağı + demirbaş kontrol listesi. Odanın demirbaş listesi satır satır verilir; boşsa varsayılan liste kullanılır.</summary>
    public static void TeslimTutanagi(BelgeYazici b, Kayit y, Uygulama app)
    {
        // y is a placement record here. The student and bed are read from its ogrenci_id and
        // yatak_id.
        var o = app.Bul("ogrenci", y.Tam("ogrenci_id")) ?? new Kayit();
        var yatak = YatakBilgi(app, y.Tam("yatak_id"));

        b.Kutular(
            new KutuIcerigi("Öğrenci", new[] { "**" + K(o.Metin("ad") + " " + o.Metin("soyad")) + "**", "No: " + o.Metin("ogrenci_no"), "Telefon: " + Dolu(Tr.TelefonBicim(o.Metin("telefon"))) }),
            new KutuIcerigi("Oda", new[] { "**" + K(yatak?.Metin("bina_ad") + " · " + yatak?.Metin("oda_no")) + "**", "Yatak: " + K(yatak?.Metin("yatak_kodu")), "Teslim: " + Tr.TarihSaatBicim(y["giris_zamani"]) }));

        // The bed's demirbas_listesi is split into one item per line. Carriage returns are
        // removed, each line is trimmed, and blank lines are dropped, so "Dolap\r\n\r\n Masa "
        // yields Dolap and Masa.
        var satirlar = M(yatak?["demirbas_listesi"])
            .Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        // When the bed has no usable items, the fixed six-item default list is used.
        if (satirlar.Count == 0)
            satirlar = new List<string> { "Karyola / yatak", "Dolap", "Çalışma masası", "Sandalye", "Perde", "Aydınlatma" };

        b.Bolum("Demirbaş kontrol listesi");
        // Each row has check boxes for the move-in and move-out columns and an empty note cell for
        // handwriting.
        var liste = satirlar.Select((d, i) => new[] { N(i + 1), K(d), "□ Tam  □ Eksik", "□ Tam  □ Hasarlı", "" }).ToList();
        b.Tablo(new[] { "#", "Demirbaş", "Teslimde", "Ayrılışta", "Not" }, liste,
            Array.Empty<int>(), null, null, 22);

        // The move-in note section appears only when teslim_kontrol has text.
        if (y.Metin("teslim_kontrol").Length > 0)
        {
            b.Bolum("Teslimde not");
            b.Paragraf(K(y.Metin("teslim_kontrol")));
        }
        // The move-out section appears only after cikis_zamani is set. The same form therefore
        // serves at move-in and again at departure.
        if (y.Metin("cikis_zamani").Length > 0)
        {
            b.Bolum("Ayrılışta oda kontrolü (" + Tr.TarihSaatBicim(y["cikis_zamani"]) + ")");
            b.Paragraf(K(Dolu(y.Metin("cikis_kontrol"))));
            b.TanimTablosu(new (string, string)[] { ("Hasar tutarı", P(y.Ondalik("hasar_tutari"))) }, 1);
        }
        b.Not("Öğrenci odadaki demirbaşları yukarıdaki durumda teslim aldığını, kusurlu hasarın depozitodan mahsup edileceğini kabul eder.");
        // The handing-over staff name is null when teslim_eden_personel is empty according to
        // Cevir.Bos.
        b.Imzalar(
            new Imza("Teslim alan öğrenci", o.Metin("ad") + " " + o.Metin("soyad")),
            new Imza("Teslim eden personel", Cevir.Bos(y["teslim_eden_personel"]) ? null : app.KullaniciAdi(y.Tam("teslim_eden_personel"))));
    }

    /// <summary>İzin belgesi: veli ve yurt onayı, planlanan ve gerçek çıkış / dönüş.</summary>
    public static void IzinBelgesi(BelgeYazici b, Kayit iz, Uygulama app)
    {
        // An unknown student falls back to an empty record, as in the other forms.
        var o = app.Bul("ogrenci", iz.Tam("ogrenci_id")) ?? new Kayit();
        // The approving guardian is loaded only when onaylayan_veli_id is positive. The approval
        // row appends the guardian's name only when one was found.
        var v = iz.Tam("onaylayan_veli_id") > 0 ? app.Bul("veli", iz.Tam("onaylayan_veli_id")) : null;
        b.Kutular(
            new KutuIcerigi("Öğrenci", new[] { "**" + K(o.Metin("ad") + " " + o.Metin("soyad")) + "**", "Yatak: " + K(OgrenciYatagi(app, o.Id) ?? "—"), "Öğrenim: " + app.Goster("ogrenci", "ogrenim_duzeyi", o["ogrenim_duzeyi"]) }),
            new KutuIcerigi("İzin", new[] { "**" + app.Goster("izin", "tur", iz["tur"]) + "**", "Çıkış: " + Tr.TarihSaatBicim(iz["cikis_planlanan"]), "Dönüş: " + Tr.TarihSaatBicim(iz["donus_planlanan"]) }));

        // The channel and time row is filled only when veli_onay_kanali is set. Actual exit and
        // return times print "—" individually when they are empty.
        b.TanimTablosu(new (string, string)[]
        {
            ("İzin no", iz.Metin("izin_no")), ("Gidilecek adres", K(Dolu(iz.Metin("gidilecek_adres")))), ("Gidilecek kişi telefonu", Dolu(Tr.TelefonBicim(iz.Metin("gidilecek_kisi_tel")))),
            ("Veli onayı", app.Goster("izin", "veli_onay_durumu", iz["veli_onay_durumu"]) + (v != null ? " — " + K(v.Metin("ad_soyad")) : "")),
            ("Onay kanalı ve zamanı", iz.Metin("veli_onay_kanali").Length > 0 ? app.Goster("izin", "veli_onay_kanali", iz["veli_onay_kanali"]) + " · " + Tr.TarihSaatBicim(iz["veli_onay_zamani"]) : "—"),
            ("Telefonla onayı alan", Cevir.Bos(iz["veli_onayi_alan_personel"]) ? "—" : K(app.KullaniciAdi(iz.Tam("veli_onayi_alan_personel")))),
            ("Yurt onayı", app.Goster("izin", "yurt_onay_durumu", iz["yurt_onay_durumu"]) + (Cevir.Bos(iz["onaylayan_personel"]) ? "" : " — " + K(app.KullaniciAdi(iz.Tam("onaylayan_personel"))))),
            ("Gerçek çıkış / dönüş", (iz.Metin("cikis_gercek").Length > 0 ? Tr.TarihSaatBicim(iz["cikis_gercek"]) : "—") + " / " + (iz.Metin("donus_gercek").Length > 0 ? Tr.TarihSaatBicim(iz["donus_gercek"]) : "—")),
        }, 1);
        if (iz.Metin("aciklama").Length > 0)
            b.Not(K(iz.Metin("aciklama")));
        // The return tolerance is read from izin_tolerans_dk, with 30 minutes used when it is not
        // set.
        b.Not("Öğrenci izin dönüşünde kapıda yurt kartını okutmakla yükümlüdür. Dönüş saati + " + N(app.SektorAyarTam("izin_tolerans_dk", 30)) + " dakika geçerse veliye ve nöbetçiye bildirim yapılır.");
        b.Imzalar("Öğrenci", "Veli", "Yurt müdürü");
    }

    /// <summary>Yoklama çizelgesi: kat ve oda sırasına göre liste, satır başına boş imza sütunu.</summary>
    public static void YoklamaCizelgesi(BelgeYazici b, Kayit y, Uygulama app)
    {
        // An empty kat value, according to Cevir.NullVeyaBos, means the whole building was
        // counted. Otherwise the floor number is printed.
        b.TanimTablosu(new (string, string)[]
        {
            ("Bina / kat", K(app.GorunumAdi("bina", y.Tam("bina_id")) + (Cevir.NullVeyaBos(y["kat"]) ? " · tüm bina" : " · " + N(y.Tam("kat")) + ". kat"))),
            ("Yoklama", app.Goster("yoklama", "tur", y["tur"]) + " · " + Tr.TarihBicim(y["tarih"]) + " " + M(y["planlanan_saat"])),
            ("Yoklamayı alan", K(app.KullaniciAdi(y.TamVeyaNull("yapan_personel")))), ("Durum", app.Goster("yoklama", "durum", y["durum"]) + (M(y["kapanis_zamani"]).Length > 0 ? " · " + Tr.TarihSaatBicim(y["kapanis_zamani"]) : "")),
            ("Sayım", "Var " + N(y.Tam("var_sayisi")) + " · Yok " + N(y.Tam("yok_sayisi")) + " · İzinli / raporlu " + N(y.Tam("izinli_sayisi"))),
        }, 2);

        // Odalar sözlüğe alınır; kalemler kata, sonra oda numarasına göre ordinal sıralanır.
        var odalar = app.Db.Satirlar("SELECT `id`, `oda_no`, `kat` FROM `oda`").ToDictionary(o => o.Id);
        // Items whose room is not found sort as floor 0 with an empty room number, so they come
        // ahead of rooms on higher floors. Room numbers compare ordinally as text, so "10" comes
        // before "9".
        var kalemler = app.Kalemler("yoklama", y.Id)
            .OrderBy(k => odalar.TryGetValue(k.Tam("oda_id"), out var o) ? o.Tam("kat") : 0)
            .ThenBy(k => odalar.TryGetValue(k.Tam("oda_id"), out var o) ? o.Metin("oda_no") : "", StringComparer.Ordinal)
            .ToList();
        // sira is incremented inside the Select below and is evaluated by ToList in the sorted
        // order.
        int sira = 1;
        // The suggestion column maps sistem_onerisi through YoklamaDurum and shows "—" for unknown
        // codes. The status column falls back to the raw code instead. The last column is left
        // blank for signatures.
        b.Tablo(new[] { "#", "Öğrenci", "Oda", "Öneri", "Durum", "Geliş", "Açıklama", "İmza" },
            kalemler.Select(k => new[]
            {
                N(sira++), K(app.GorunumAdi("ogrenci", k.Tam("ogrenci_id"))),
                odalar.TryGetValue(k.Tam("oda_id"), out var oda) ? K(oda.Metin("oda_no")) : "—",
                YoklamaDurum.TryGetValue(k.Metin("sistem_onerisi"), out var oneri) ? oneri : "—",
                YoklamaDurum.TryGetValue(k.Metin("durum"), out var durumAdi) ? durumAdi : k.Metin("durum"),
                M(k["gelis_zamani"]), K(k.Metin("aciklama")), "",
            }).ToList(),
            Array.Empty<int>(), null, null, 20);
        // The table header is still written with no rows; the note only explains why it is empty.
        if (kalemler.Count == 0)
            b.Not("Kapsamda yerleşik öğrenci yok.");
        b.Imzalar("Yoklamayı alan belletmen", "Nöbetçi", "Yurt müdürü");
    }

    /// <summary>Disiplin / olay tutanağı + ceza sonrası veli bilgilendirme yazısı.</summary>
    public static void DisiplinTutanagi(BelgeYazici b, Kayit d, Uygulama app)
    {
        // The guardian letter uses BirincilVeli, which differs from the payer lookup used by the
        // financial documents.
        var o = app.Bul("ogrenci", d.Tam("ogrenci_id")) ?? new Kayit();
        var v = BirincilVeli(app, o.Id);

        // The student row combines the name with the current bed, or "—" when the student is not
        // placed.
        b.TanimTablosu(new (string, string)[]
        {
            ("Tutanak no", d.Metin("tutanak_no")),
            ("Öğrenci", "**" + K(o.Metin("ad") + " " + o.Metin("soyad")) + "** · " + K(OgrenciYatagi(app, o.Id) ?? "—")),
            ("Olay zamanı", Tr.TarihSaatBicim(d["olay_zamani"])), ("Olay türü", app.Goster("disiplin", "olay_turu", d["olay_turu"])),
            ("Tanık", K(Dolu(d.Metin("tanik")))),
        }, 2);
        b.Bolum("Olayın açıklaması");
        b.Paragraf(K(d.Metin("olay_aciklamasi")));
        b.Bolum("Öğrencinin savunması");
        b.Paragraf(K(Dolu(d.Metin("savunma"))));
        b.Bolum("Karar");
        // A missing ceza_turu prints "Karar verilmedi". The decision-maker part prints "—" when
        // karar_veren is empty.
        b.TanimTablosu(new (string, string)[]
        {
            ("Ceza", d.Metin("ceza_turu").Length > 0 ? app.Goster("disiplin", "ceza_turu", d["ceza_turu"]) : "Karar verilmedi"),
            ("Ceza puanı", N(d.Tam("ceza_puani"))),
            ("Karar veren / tarih", (Cevir.Bos(d["karar_veren"]) ? "—" : K(app.KullaniciAdi(d.Tam("karar_veren")))) + " · " + Dolu(Tr.TarihBicim(d["karar_tarihi"]))),
            ("Veli bildirimi", d.Bool("veli_bildirildi") ? "Yapıldı · " + Tr.TarihSaatBicim(d["veli_bildirim_zamani"]) : "Yapılmadı"),
        }, 1);
        b.Imzalar("Öğrenci", "Tanık", "Belletmen", "Yurt müdürü");

        // The page break keeps the guardian notification letter on its own page after the incident
        // signatures.
        b.SayfaSonu();
        b.Paragraf("VELİ BİLGİLENDİRME YAZISI", Hiza.Orta, false, 14);
        b.Bosluk(8);
        // When no primary guardian exists, the salutation falls back to "Veli". The decision
        // sentence switches to "Karar süreci devam etmektedir" while ceza_turu is empty.
        b.Kutu("Sayın " + K(v?.Metin("ad_soyad") ?? "Veli"), new[]
        {
            "Öğrencimiz **" + K(o.Metin("ad") + " " + o.Metin("soyad")) + "** hakkında " + Tr.TarihSaatBicim(d["olay_zamani"]) + " tarihinde \"" + app.Goster("disiplin", "olay_turu", d["olay_turu"]) + "\" konulu disiplin tutanağı düzenlenmiştir.",
            d.Metin("ceza_turu").Length > 0 ? "Yurt yönetimince verilen karar: **" + app.Goster("disiplin", "ceza_turu", d["ceza_turu"]) + "**." : "Karar süreci devam etmektedir.",
            "Konuyu görüşmek üzere yurt müdürlüğü ile iletişime geçmenizi rica ederiz.",
        });
        b.Imzalar(new Imza("Yurt müdürü"), new Imza("Tebliğ alan veli", v?.Metin("ad_soyad")));
    }

    /// <summary>Arıza iş emri: odada mı ortak alanda mı, atanan, malzeme maliyeti.</summary>
    public static void ArizaIsEmri(BelgeYazici b, Kayit t, Uygulama app)
    {
        // The location is the room's display name when oda_id is positive. Otherwise it is the
        // free-text ortak_alan, which prints "—" when empty.
        var yer = t.Tam("oda_id") > 0 ? app.GorunumAdi("oda", t.Tam("oda_id")) : t.Metin("ortak_alan");
        // The SLA hours shown next to the priority come from SlaSaat for that priority code. The
        // reporter reads "Personel" when no student id is set.
        b.Kutular(
            new KutuIcerigi("İş emri", new[] { "**" + t.Metin("talep_no") + "**", "Kategori: " + app.Goster("talep_ariza", "kategori", t["kategori"]), "Öncelik: " + app.Goster("talep_ariza", "oncelik", t["oncelik"]) + " (SLA " + N(SlaSaat(app, t.Metin("oncelik"))) + " saat)" }),
            new KutuIcerigi("Yer", new[] { "**" + K(Dolu(yer)) + "**", "Bildiren: " + (t.Tam("ogrenci_id") > 0 ? K(app.GorunumAdi("ogrenci", t.Tam("ogrenci_id"))) : "Personel"), "Açılış: " + Tr.TarihSaatBicim(t["acilis_zamani"]) }));
        b.Bolum("Arıza açıklaması");
        b.Paragraf(K(t.Metin("aciklama")));
        // Elapsed hours come from SureSaat(t), and the "SLA aşıldı" flag is added when SlaAsildi
        // returns true. The recharged amount is shown only when the student is marked at fault.
        b.TanimTablosu(new (string, string)[]
        {
            ("Atanan", Cevir.Bos(t["atanan"]) ? "—" : K(app.KullaniciAdi(t.Tam("atanan")))),
            ("Durum", app.Goster("talep_ariza", "durum", t["durum"])),
            ("Geçen süre", Tr.SayiKisa(SureSaat(t), 1) + " saat" + (SlaAsildi(app, t) ? " — SLA aşıldı" : "")),
            ("Malzeme maliyeti", P(t.Ondalik("malzeme_maliyeti"))),
            ("Öğrenci kusurlu", t.Bool("ogrenci_kusurlu") ? "Evet · yansıtılan " + P(t.Ondalik("yansitilan_tutar")) : "Hayır"),
        }, 1);
        b.Bolum("Yapılan işlem");
        // The one-column table has the recorded work (or "—") followed by two empty rows left for
        // handwritten notes.
        b.Tablo(new[] { "Yapılan işlem / kullanılan malzeme" },
            new List<IReadOnlyList<string>> { new[] { K(Dolu(t.Metin("yapilan_islem"))) }, new[] { "" }, new[] { "" } },
            Array.Empty<int>(), null, null, 24);
        b.Imzalar("Teknik personel", "Odadaki öğrenci / sorumlu", "Yurt müdürü");
    }
}
