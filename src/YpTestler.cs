/*
 * Registers automated scenario tests with a Davranis runner, each a named lambda that receives a
 * Uygulama and checks outcomes with app.Dogrula. The private helpers build fixtures through
 * app.Kaydet with KaydetSecenek.SessizSecenek: a building, a four-bed room and a priced period
 * (Kur, Donem), then students with a parent, placements, contracts, payments and door movements.
 * Kullanici and Rolle let a test act as a given role and then restore the earlier session. Two
 * static counters, _n and _tel, are shared by every test and keep generated codes and phone
 * numbers distinct. Blocked operations are expected to throw Hata, which Engellendi turns into
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace YurtPusula;

/// <summary>Otomatik testler: çakışma engelleri, cinsiyet kuralları, ücret hesabı, ödeme planı, tahsilat dağıtımı,
/// fesih, yoklama, KBS uyumu, hasar borcu, KVKK gizliliği, kart okutma ve yetki kapsamı.</summary>
public static class YpTestler
{
    /// <summary>
    /// Running counter shared by Kur and Kullanici. Each call increments it before use, so building
    /// codes ("TS1", "TS2", …) and e-mail addresses differ across all tests in one process.
    /// </summary>
    private static int _n = 0;
    /// <summary>
    /// Counter for generated parent phone numbers. Ogrenci and the sibling test both pre-increment
    /// it, so the numbers they generate do not repeat.
    /// </summary>
    private static int _tel;

    /// <summary>Testlerde beklenen engeli Hata olarak alır; aksi halde başarısız sayılır.</summary>
    private static bool Engellendi(Action fn)
    {
        // Only Hata counts as the expected block. Any other exception type is not caught and
        // propagates out of the test lambda instead of returning false.
        try { fn(); }
        catch (Hata) { return true; }
        // Reached when fn finished without throwing, meaning the rule under test did not block the
        // action.
        return false;
    }

    /// <summary>
    /// Turns a stored field value into text with Cevir.Metin, so failure messages can show the
    /// value that was found.
    /// </summary>
    private static string D(object x) => Cevir.Metin(x);

    /// <summary>
    /// Ids of one fixture set. Yataklar holds the room's bed ids ordered by bed code, so index 0 is
    /// the first bed.
    /// </summary>
    private sealed record Ortam(long Bina, long Oda, List<long> Yataklar, long Donem);

    /// <summary>Test verisi: binada 4 kişilik oda, 4 yatak ve bir akademik yıl dönemi.</summary>
    private static Ortam Kur(Uygulama app, string cinsiyet = "kiz", string kabul = "yuksekogretim",
        string odaCinsiyet = "bina_ile_ayni", string donemAd = "Test dönemi")
    {
        // Incremented before building k, so the first call yields "TS1". Codes and room numbers
        // stay distinct even when many fixtures share one database.
        _n++;
        string k = "TS" + _n.ToString(Yp.Inv);
        // Closing times of 21:30 and 23:00 and an evening roll-call time of 22:00 are fixed here.
        // The late-entry and roll-call tests compute their expected values from these: a 23:40
        // entry is 40 minutes late, and the roll call is planned at "22:00".
        long bina = app.Kaydet("bina", new Kayit
        {
            ["ad"] = "Test binası " + k, ["kod"] = k, ["cinsiyet"] = cinsiyet, ["ogrenci_kabul"] = kabul,
            ["aktif"] = 1, ["kapanis_ortaogretim"] = "21:30", ["kapanis_yuksekogretim"] = "23:00",
            ["aksam_yoklama_saati"] = "22:00",
        }, null, null, KaydetSecenek.SessizSecenek);
        // A four-capacity room of type "dort". The type and the banyolu = 0 flag must match the
        // single tariff row written in Donem, or the contract price lookup has no row to use.
        long oda = app.Kaydet("oda", new Kayit
        {
            ["bina_id"] = bina, ["oda_no"] = k + "-101", ["kat"] = 1, ["oda_tipi"] = "dort", ["kapasite"] = 4,
            ["cinsiyet"] = odaCinsiyet, ["banyolu"] = 0, ["durum"] = "aktif",
        }, null, null, KaydetSecenek.SessizSecenek);
        // No beds are inserted here. The ids are read back after the room is saved, so the fixture
        // relies on room saving to create them. The tests index up to Yataklar[3].
        var yataklar = app.Db.KolonTam("SELECT `id` FROM `yatak` WHERE `oda_id` = ? ORDER BY `yatak_kodu`", oda);
        // Full academic year from September to the end of June at 10,000 a month. The fee tests
        // expect exactly 10 months, giving a 100,000 net fee when no discount applies.
        long donem = Donem(app, bina, donemAd + " " + k, "2026-09-01", "2027-06-30", 10000m);
        // Returns the building, room, beds and period ids together, so one Kur call gives a test
        // everything it places students into.
        return new Ortam(bina, oda, yataklar, donem);
    }

    /// <summary>
    /// Saves a period together with one tariff row for the building. The early-registration
    /// deadline is always 31 July of the start year, so "2026-09-01" gives "2026-07-31". The
    /// discount percentages (10 early, 10 sibling, 5 cash, cap 20), VAT 10 with prices
    /// VAT-inclusive, one month notice, 10 instalments due on the 5th, and the 8,000 deposit are
    /// the inputs behind the expected numbers in the fee, plan, payment and termination tests.
    /// </summary>
    private static long Donem(Uygulama app, long bina, string ad, string bas, string bit, decimal aylik)
        => app.Kaydet("donem", new Kayit
        {
            ["ad"] = ad, ["tur"] = "akademik_yil", ["baslangic"] = bas, ["bitis"] = bit,
            ["erken_kayit_bitis"] = bas.Substring(0, 4) + "-07-31", ["erken_kayit_indirim"] = 10m,
            ["kardes_indirim"] = 10m, ["pesin_indirim"] = 5m, ["azami_indirim"] = 20m, ["kdv_orani"] = 10m,
            ["fiyatlar_kdv_dahil"] = 1, ["fesih_ihbar_ay"] = 1m, ["varsayilan_taksit_sayisi"] = 10,
            ["varsayilan_odeme_gunu"] = 5, ["kayit_acik"] = 1,
        }, null, new[]
        {
            new Kayit { ["bina_id"] = bina, ["oda_tipi"] = "dort", ["banyolu"] = 0, ["yemek_paketi"] = "kahvalti_aksam",
                        ["aylik_ucret"] = aylik, ["depozito"] = 8000m },
        }, KaydetSecenek.SessizSecenek);

    /// <summary>
    /// Creates a student in "on_kayit" status plus one primary parent who is responsible for
    /// payment. With lise the education level is "ortaogretim" and the birth date is 2010;
    /// otherwise it is "lisans" and 2004. The consent tests depend on this difference between a
    /// minor and an adult.
    /// </summary>
    private static long Ogrenci(Uygulama app, string ad, string cinsiyet = "kiz", bool lise = false,
        string veliTel = null, bool yetkiliVeli = true)
    {
        // Status starts as "on_kayit". The placement and contract tests then expect it to move to
        // "aktif" or "rezerve".
        long o = app.Kaydet("ogrenci", new Kayit
        {
            ["ad"] = ad, ["soyad"] = "Test", ["cinsiyet"] = cinsiyet, ["ogrenim_duzeyi"] = lise ? "ortaogretim" : "lisans",
            ["durum"] = "on_kayit", ["dogum_tarihi"] = lise ? "2010-03-01" : "2004-03-01",
        }, null, null, KaydetSecenek.SessizSecenek);
        // When no phone is given, the number is "0532" followed by 1000000 plus the
        // pre-incremented _tel, so the first call yields "05321000001". Passing the same veliTel
        // for two students is how the sibling test links them.
        app.Kaydet("veli", new Kayit
        {
            ["ogrenci_id"] = o, ["ad_soyad"] = "Veli " + ad, ["yakinlik"] = "anne",
            ["telefon"] = veliTel ?? ("0532" + (1000000 + (++_tel)).ToString(Yp.Inv)),
            ["birincil"] = 1, ["izin_onay_yetkisi"] = yetkiliVeli ? 1 : 0, ["odeme_sorumlusu"] = 1,
        }, null, null, KaydetSecenek.SessizSecenek);
        // Returns only the student id; the parent id is looked up by query where a test needs it.
        return o;
    }

    /// <summary>
    /// Default movement type is "ilk_yerlesim". A room change passes "oda_degisimi" so that the
    /// earlier open placement is closed rather than rejected.
    /// </summary>
    private static long Yerlestir(Uygulama app, long ogr, long yatak, string giris, string hareket = "ilk_yerlesim")
        => app.Kaydet("yerlesim", new Kayit
        {
            ["ogrenci_id"] = ogr, ["yatak_id"] = yatak, ["hareket_turu"] = hareket, ["giris_zamani"] = giris,
        }, null, null, KaydetSecenek.SessizSecenek);

    /// <summary>
    /// Builds a signed contract dated 15 August 2026 for the fixture's period, with the meal
    /// package that matches the tariff row. Entries in ek are copied over the defaults key by key,
    /// so a test can turn it into a draft or change instalment count, down payment, start date or
    /// discounts.
    /// </summary>
    private static long Sozlesme(Uygulama app, Ortam o, long ogr, long yatak, Kayit ek = null)
    {
        var k = new Kayit
        {
            ["ogrenci_id"] = ogr, ["donem_id"] = o.Donem, ["yatak_id"] = yatak, ["yemek_paketi"] = "kahvalti_aksam",
            ["durum"] = "imzalandi", ["imza_tarihi"] = "2026-08-15",
        };
        // Overrides replace defaults with the same key; keys absent from ek keep their default
        // value.
        if (ek is not null) foreach (var kv in ek) k[kv.Key] = kv.Value;
        return app.Kaydet("sozlesme", k, null, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Records a bank-transfer payment. The tests expect it to be spread over the student's open
    /// plan lines as soon as it is saved.
    /// </summary>
    private static long Tahsilat(Uygulama app, long ogr, decimal tutar, string tarih = "2026-09-02")
        => app.Kaydet("tahsilat", new Kayit
        {
            ["ogrenci_id"] = ogr, ["tarih"] = tarih, ["tutar"] = tutar, ["odeme_yontemi"] = "havale_eft",
        }, null, null, KaydetSecenek.SessizSecenek);

    /// <summary>
    /// Writes a manual door movement at a given time. yon is "giris" or "cikis", and the
    /// late-entry, night-exit, leave and roll-call expectations are derived from it.
    /// </summary>
    private static long Hareket(Uygulama app, long ogr, string zaman, string yon)
        => app.Kaydet("giris_cikis", new Kayit
        {
            ["ogrenci_id"] = ogr, ["zaman"] = zaman, ["yon"] = yon, ["kaynak"] = "elle", ["kapi"] = "Test kapısı",
        }, null, null, KaydetSecenek.SessizSecenek);

    /// <summary>
    /// Creates a login for a role with a unique address built from the role and _n, so repeated
    /// calls for the same role do not collide.
    /// </summary>
    private static long Kullanici(Uygulama app, string rol)
    {
        _n++;
        return app.KullaniciOlustur("Test " + rol, rol + _n.ToString(Yp.Inv) + "@test.local", "Test12345", rol, null, null);
    }

    /// <summary>
    /// Runs fn as the given user and afterwards re-opens the previous session. The finally block
    /// restores it even when fn throws. Restoring happens only when a previous user existed.
    /// </summary>
    private static void Rolle(Uygulama app, long kullanici, Action fn)
    {
        // Captured before switching, since OturumAc replaces app.Kimlik.Kullanici.
        var onceki = app.Kimlik.Kullanici;
        app.Kimlik.OturumAc(kullanici);
        try { fn(); }
        finally { if (onceki != null) app.Kimlik.OturumAc(onceki); }
    }

    /// <summary>
    /// Registers every scenario with d. Each scenario builds its own fixtures through Kur, so
    /// scenarios do not reuse each other's records even when they share a database.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        // --- Yerleşim ve cinsiyet kuralları ---
        d.Test("Yatağa çakışan ikinci yerleşim ve öğrencinin ikinci açık yerleşimi engellenir", app =>
        {
            // Fresh building and beds; the students created next have no placement yet.
            var o = Kur(app);
            long a = Ogrenci(app, "Ayla"), b = Ogrenci(app, "Berrin");
            // The first placement is expected to change the student's status from "on_kayit" to
            // "aktif".
            Yerlestir(app, a, o.Yataklar[0], "2026-09-01 14:00:00");
            app.Dogrula(app.Bul("ogrenci", a).Metin("durum") == "aktif", "Yerleşimden sonra öğrenci \"yurtta kalıyor\" olmalı.");
            // Bed 0 is still occupied with no exit time, so a second placement on it is expected
            // to be refused.
            app.Dogrula(Engellendi(() => Yerlestir(app, b, o.Yataklar[0], "2026-09-10 10:00:00")), "Dolu yatağa ikinci yerleşim engellenmeliydi.");
            // Same student, different bed, but still "ilk_yerlesim" while the first placement is
            // open, so this is expected to be refused too.
            app.Dogrula(Engellendi(() => Yerlestir(app, a, o.Yataklar[1], "2026-09-15 10:00:00")), "Açık yerleşimi olan öğrenciye ikinci ilk yerleşim engellenmeliydi.");
            // The movement type "oda_degisimi" is what allows the move. The old placement is
            // expected to close at this move's entry time.
            long degisim = Yerlestir(app, a, o.Yataklar[1], "2026-10-01 10:00:00", "oda_degisimi");
            // Takes the oldest placement of this student on bed 0, which is the one closed by the
            // room change.
            var kapali = app.Listele("yerlesim", new Kosul { ["ogrenci_id"] = a, ["yatak_id"] = o.Yataklar[0] }, "id ASC", 1)[0];
            app.Dogrula(kapali.Metin("cikis_zamani") == "2026-10-01 10:00:00" && kapali.Metin("cikis_nedeni") == "oda_degisimi"
                        && kapali.Metin("kbs_cikis_durumu") == "gerekmez", "Oda değişiminde eski yerleşim kapanmalı (oda değişimi, KBS gerekmez).");
            // A room change is not expected to need a KBS entry notice, unlike a first placement,
            // which the KBS test expects to be "bekliyor".
            app.Dogrula(app.Bul("yerlesim", degisim).Metin("kbs_giris_durumu") == "gerekmez", "Oda değişimi yerleşiminde KBS giriş bildirimi varsayılan olarak gerekmez.");
            // No Engellendi here: bed 0 was freed by the room change, so this placement must
            // succeed. A Hata would propagate out of the test.
            Yerlestir(app, b, o.Yataklar[0], "2026-10-02 10:00:00", "ilk_yerlesim");
        });

        d.Test("Cinsiyet ve öğrenim düzeyi kuralı yerleşimi ve sözleşmeyi engeller", app =>
        {
            // The building accepts girls at higher-education level only; each refusal below breaks
            // one of these two conditions.
            var o = Kur(app, "kiz", "yuksekogretim");
            // One student fails the gender rule and one fails the level rule. The boy is also
            // reused for the contract check.
            long erkek = Ogrenci(app, "Cem", "erkek"), lise = Ogrenci(app, "Lale", "kiz", lise: true);
            app.Dogrula(Engellendi(() => Yerlestir(app, erkek, o.Yataklar[0], "2026-09-01 14:00:00")), "Kız binasına erkek öğrenci yerleştirilmemeli.");
            app.Dogrula(Engellendi(() => Yerlestir(app, lise, o.Yataklar[0], "2026-09-01 14:00:00")), "Yükseköğretim binasına lise öğrencisi yerleştirilmemeli.");
            // The gender rule is expected to apply to contracts as well as placements, tested here
            // on a free bed.
            app.Dogrula(Engellendi(() => Sozlesme(app, o, erkek, o.Yataklar[1])), "Kız binasındaki yatağa erkek öğrenci için sözleşme yapılmamalı.");
            // The inner Kur builds a mixed building first, and that call increments _n before
            // oda_no reads it. The room keeps "bina_ile_ayni" as its gender, which a mixed
            // building is expected to reject.
            app.Dogrula(Engellendi(() => app.Kaydet("oda", new Kayit
            {
                ["bina_id"] = Kur(app, "karma", "karma", "kiz").Bina, ["oda_no"] = "TK" + _n.ToString(Yp.Inv) + "-9",
                ["oda_tipi"] = "iki", ["kapasite"] = 2, ["cinsiyet"] = "bina_ile_ayni",
            })), "Karma binada odanın cinsiyeti seçilmeden oda kaydedilmemeli.");
            // Yetkisiz velili liseli öğrenci
            long yetkisiz = Ogrenci(app, "Nil", "kiz", lise: true, yetkiliVeli: false);
            // Mixed building that accepts secondary level, with girls' rooms. Only the missing
            // authorised parent should block this placement.
            var liseBina = Kur(app, "karma", "ortaogretim", "kiz");
            app.Dogrula(Engellendi(() => Yerlestir(app, yetkisiz, liseBina.Yataklar[0], "2026-09-01 14:00:00")),
                        "İzin onay yetkili velisi olmayan lise öğrencisi yerleştirilmemeli.");
        });

        // --- Ücret hesabı ---
        d.Test("Kıst ay, azami indirim sınırı ve KDV ile sözleşme ücreti hesaplanır", app =>
        {
            // From 15 September a partial month is counted; the test expects 9.53 months up to 30
            // June.
            app.Dogrula(Yp.AySayisi("2026-09-15", "2027-06-30") == 9.53m, "Kıst ay: 15 Eylül – 30 Haziran 9,53 ay olmalı, bulunan: " + Yp.AySayisi("2026-09-15", "2027-06-30").ToString(Yp.Inv));
            app.Dogrula(Yp.AySayisi("2026-09-01", "2027-06-30") == 10m, "Tam dönem 10 ay olmalı.");
            // The full-year fixture again at 10,000 a month. The contract below overrides its
            // start date to 15 September.
            var o = Kur(app);
            long ogr = Ogrenci(app, "Kıstı");
            // Erken kayıt %10 + burs %15 = %25 → azami %20'ye sınırlanır.
            long sid = Sozlesme(app, o, ogr, o.Yataklar[0], new Kayit
            {
                ["durum"] = "taslak", ["imza_tarihi"] = "2026-07-20", ["baslangic"] = "2026-09-15", ["burs_ind"] = 15m,
            });
            // Reads back the fields the contract save is expected to have computed.
            var s = app.Bul("sozlesme", sid);
            app.Dogrula(s.Ondalik("erken_kayit_ind") == 10m, "Erken kayıt indirimi önerilmeli (%10), bulunan: " + D(s["erken_kayit_ind"]));
            // Liste = 10.000 × 9,53 = 95.300; indirim %20 = 19.060; net = 76.240; KDV %10 = 6.930,91
            app.Dogrula(s.Ondalik("liste_ucreti") == 95300m, "Liste ücreti 10.000 × 9,53 = 95.300 olmalı, bulunan: " + D(s["liste_ucreti"]));
            // Early 10 plus scholarship 15 is 25 percent, so the 20 percent cap from Donem is
            // expected to apply.
            app.Dogrula(s.Ondalik("toplam_ind_yuzde") == 20m, "Toplam indirim azami %20 ile sınırlanmalı, bulunan: " + D(s["toplam_ind_yuzde"]));
            // The price includes VAT, so the VAT is extracted rather than added: 76,240 × 10 / 110
            // = 6,930.909…, rounded to 6,930.91.
            app.Dogrula(s.Ondalik("net_ucret") == 76240m && s.Ondalik("kdv_tutari") == 6930.91m,
                        "Net 76.240, içindeki KDV 6.930,91 olmalı; bulunan: " + D(s["net_ucret"]) + " / " + D(s["kdv_tutari"]));
            // Ham toplam %25 azami sınırı aştığı için onay gerekir
            app.Dogrula(Yp.OnayGerekli(s), "Ham indirim (%25) azamiyi aştığı için yönetici onayı gerekmeli.");
            // Muhasebe aşımlı indirimle imzalayamaz; yönetici imzalayınca onay işaretlenir
            long muhasebe = Kullanici(app, "muhasebe");
            // As the accounting role, signing a contract whose raw discount is over the cap is
            // expected to fail.
            Rolle(app, muhasebe, () =>
            {
                app.Dogrula(Engellendi(() => app.Kaydet("sozlesme", new Kayit { ["durum"] = "imzalandi" }, sid)),
                            "Muhasebe onaysız aşımlı indirimle sözleşmeyi imzalayamamalı.");
            });
            // Runs under the session that was active before Rolle, which the message treats as a
            // manager. That signature is expected to set indirim_onayi.
            app.Kaydet("sozlesme", new Kayit { ["durum"] = "imzalandi" }, sid); // yönetici
            app.Dogrula(app.Bul("sozlesme", sid).Tam("indirim_onayi") == 1, "Yönetici imzalayınca indirim onayı işaretlenmeli.");
        });

        // The signature date of 15 August is after the 31 July early deadline, so no early
        // discount applies and the net fee stays 10 × 10,000 = 100,000.
        d.Test("İmzalanan sözleşme ödeme planı üretir: kuruş farkı son taksitte, depozito ayrı satır", app =>
        {
            var o = Kur(app);
            long ogr = Ogrenci(app, "Planlı");
            // Three instalments and a 1,001 down payment. The remaining 98,999 is split as 98,999
            // / 3 = 32,999.67, rounded down to 32,999 for the first two, and 98,999 − 65,998 =
            // 33,001 on the last.
            long sid = Sozlesme(app, o, ogr, o.Yataklar[0], new Kayit { ["taksit_sayisi"] = 3, ["pesinat"] = 1001m });
            var s = app.Bul("sozlesme", sid);
            app.Dogrula(s.Ondalik("net_ucret") == 100000m, "Net ücret 100.000 olmalı, bulunan: " + D(s["net_ucret"]));
            // The plan is expected to exist without any further call, meaning signing itself
            // generated it.
            var plan = app.Listele("taksit", new Kosul { ["sozlesme_id"] = sid });
            var dep = plan.Single(x => x.Metin("tur") == "depozito");
            var pes = plan.Single(x => x.Metin("tur") == "pesinat");
            var tak = plan.Where(x => x.Metin("tur") == "taksit").OrderBy(x => x.Tam("sira_no")).ToList();
            // The deposit is its own line due on the period start, outside the net fee.
            app.Dogrula(dep.Ondalik("tutar") == 8000m && dep.Metin("vade_tarihi") == "2026-09-01", "Depozito 8.000 ayrı satır, vadesi başlangıç olmalı.");
            // The down payment falls due on the contract's signature date, 2026-08-15.
            app.Dogrula(pes.Ondalik("tutar") == 1001m && pes.Metin("vade_tarihi") == "2026-08-15", "Peşinat imza tarihinde vadeli olmalı.");
            app.Dogrula(tak.Count == 3 && tak[0].Ondalik("tutar") == 32999m && tak[1].Ondalik("tutar") == 32999m
                        && tak[2].Ondalik("tutar") == 33001m, "Taksitler 32.999 / 32.999 / 33.001 olmalı.");
            // Instalments fall on payment day 5 of consecutive months from the start: September,
            // October and November.
            app.Dogrula(tak[0].Metin("vade_tarihi") == "2026-09-05" && tak[2].Metin("vade_tarihi") == "2026-11-05", "Vadeler ayın 5'i olmalı.");
            // The down payment plus all instalments must equal the net fee exactly, so no cents
            // are lost in the rounding.
            app.Dogrula(pes.Ondalik("tutar") + tak.Sum(x => x.Ondalik("tutar")) == s.Ondalik("net_ucret"), "Peşinat + taksitler net ücrete eşit olmalı.");
            // A pre-registered student with a signed contract but no placement is expected to
            // become "rezerve".
            app.Dogrula(app.Bul("ogrenci", ogr).Metin("durum") == "rezerve", "İmzalı sözleşmeli ön kayıt öğrencisi rezerve olmalı.");
        });

        // --- Tahsilat ve ödeme planı ---
        d.Test("Tahsilat önce depozitoya sonra en eski vadeye dağıtılır; artan avans olur", app =>
        {
            var o = Kur(app);
            long ogr = Ogrenci(app, "Ödeyen");
            // Same plan as the plan test: deposit 8,000, down payment 1,001, then 32,999 / 32,999
            // / 33,001.
            long sid = Sozlesme(app, o, ogr, o.Yataklar[0], new Kayit { ["taksit_sayisi"] = 3, ["pesinat"] = 1001m });
            // 10,000 pays the deposit (8,000) first, then the down payment (1,001), leaving 999
            // for the earliest instalment.
            long t1 = Tahsilat(app, ogr, 10000m, "2026-09-02");
            var plan = app.Listele("taksit", new Kosul { ["sozlesme_id"] = sid }, "vade_tarihi ASC, id ASC");
            var dep = plan.Single(x => x.Metin("tur") == "depozito");
            var pes = plan.Single(x => x.Metin("tur") == "pesinat");
            // The instalment with the lowest sequence number, which receives the leftover 999. Its
            // remaining amount is 32,999 − 999 = 32,000.
            var tak = plan.Where(x => x.Metin("tur") == "taksit").OrderBy(x => x.Tam("sira_no")).First();
            app.Dogrula(dep.Metin("durum") == "odendi" && pes.Metin("durum") == "odendi", "Depozito ve peşinat ödenmiş olmalı.");
            app.Dogrula(tak.Ondalik("odenen") == 999m && tak.Ondalik("kalan") == 32000m, "İlk taksite kalan 999 dağıtılmalı, bulunan: " + D(tak["odenen"]));
            // The distribution rows of one payment must add up to its amount, with nothing left
            // unallocated.
            app.Dogrula(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat_dagitim` WHERE `tahsilat_id` = ?", t1) == 10000m,
                        "Dağıtım satırları tahsilat tutarına eşit olmalı.");
            // Total owed is 108,000 (deposit 8,000 plus net fee 100,000) and total paid is
            // 210,000, so 102,000 is expected to remain as advance.
            Tahsilat(app, ogr, 200000m, "2026-09-10");
            app.Dogrula(Yp.Borc(app, ogr) == 0m, "Tüm borç kapanmalı.");
            app.Dogrula(Yp.Avans(app, ogr) == 102000m, "Artan 102.000 avans olmalı, bulunan: " + Yp.Avans(app, ogr).ToString(Yp.Inv));
            // Avans varken yeni borç satırı eklenince avanstan otomatik mahsup edilmeli
            app.Kaydet("taksit", new Kayit { ["ogrenci_id"] = ogr, ["tur"] = "ek_hizmet", ["aciklama"] = "Test ek hizmet", ["vade_tarihi"] = "2026-10-01", ["tutar"] = 2000m },
                null, null, KaydetSecenek.SessizSecenek);
            // The 2,000 service charge is expected to be paid from the advance on save: 102,000 −
            // 2,000 = 100,000, with no debt left.
            app.Dogrula(Yp.Avans(app, ogr) == 100000m && Yp.Borc(app, ogr) == 0m, "Yeni borç satırı avanstan kendiliğinden mahsup edilmeli.");
            // Cancelling a receipt without iptal_nedeni is expected to be refused.
            app.Dogrula(Engellendi(() => app.Kaydet("tahsilat", new Kayit { ["iptal"] = 1 }, t1)), "İptal nedeni yazılmadan makbuz iptal edilmemeli.");
            app.Kaydet("tahsilat", new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "Test iptal" }, t1);
            // Cancelling the first 10,000 payment removes its distributions. Payments fall to
            // 200,000 against 110,000 owed, giving 90,000 advance.
            app.Dogrula(Yp.Avans(app, ogr) == 90000m, "İptal edilen makbuz dağıtımdan düşmeli.");
        });

        // --- Fesih ve iade ---
        d.Test("Fesihte hak edilen ücret, ihbar bedeli ve iade hesaplanır; ödenmemiş taksitler iptal olur", app =>
        {
            var o = Kur(app);
            long ogr = Ogrenci(app, "Ayrılan");
            // Default plan: 10 monthly instalments of 10,000 and no down payment.
            long sid = Sozlesme(app, o, ogr, o.Yataklar[0]);
            Yerlestir(app, ogr, o.Yataklar[0], "2026-09-01 14:00:00");
            Tahsilat(app, ogr, 28000m, "2026-09-02"); // depozito 8.000 + ilk iki taksit 20.000 ödendi
            // Termination on 10 October for an economic reason, one month's notice applying.
            app.Kaydet("sozlesme", new Kayit { ["durum"] = "feshedildi", ["fesih_tarihi"] = "2026-10-10", ["fesih_nedeni"] = "ekonomik" }, sid);
            var s = app.Bul("sozlesme", sid);
            // Hak edilen = 2 ay × 10.000 + 1 ay ihbar = 30.000; ödenen 20.000 → iade/borç = -10.000
            app.Dogrula(s.Ondalik("hak_edilen_ucret") == 30000m, "Hak edilen 2 ay × 10.000 + 1 ay ihbar = 30.000 olmalı, bulunan: " + D(s["hak_edilen_ucret"]));
            app.Dogrula(s.Ondalik("iade_veya_borc") == -10000m, "Ödenen 20.000 − 30.000 = −10.000 (borç) olmalı, bulunan: " + D(s["iade_veya_borc"]));
            // The "durum !=" key expresses an inequality condition; no plan instalment may remain
            // in any state other than cancelled.
            app.Dogrula(app.Say("taksit", new Kosul { ["sozlesme_id"] = sid, ["tur"] = "taksit", ["durum !="] = "iptal" }) == 0, "Plan taksitleri iptal edilmeli.");
            // A single termination line is expected to replace the plan, holding the earned fee.
            // Its remaining amount is 30,000 − 20,000 paid = 10,000.
            var fesihSatiri = app.Listele("taksit", new Kosul { ["sozlesme_id"] = sid, ["tur"] = "fesih" }).Single();
            app.Dogrula(fesihSatiri.Ondalik("tutar") == 30000m && fesihSatiri.Ondalik("kalan") == 10000m, "Fesih satırı 30.000, kalan 10.000 olmalı.");
            // The latest placement is the one opened at the start of this test. It is expected to
            // close on the termination date and wait for a KBS exit notice.
            var sonYerlesim = app.Listele("yerlesim", new Kosul { ["ogrenci_id"] = ogr }, "id DESC", 1)[0];
            app.Dogrula(sonYerlesim.Metin("cikis_zamani").StartsWith("2026-10-10", StringComparison.Ordinal) && sonYerlesim.Metin("kbs_cikis_durumu") == "bekliyor",
                        "Açık yerleşim kapanmalı ve KBS çıkış bildirimi beklemeli.");
            // Runs the calculation on a copy with the reason set to graduation, so the stored
            // contract is not changed. Without notice only the two months remain: 20,000.
            var mez = Yp.FesihHesap(app, s.Kopya().Birlestir(new Kayit { ["fesih_nedeni"] = "mezuniyet" }), "2026-10-10");
            app.Dogrula(mez.Ihbar == 0m && mez.HakEdilen == 20000m, "Mezuniyette ihbar bedeli alınmamalı.");
            // The inner Sozlesme and Ogrenci calls run before Kaydet, giving a fresh signed
            // contract with no payment. Cancelling it must not be blocked.
            app.Dogrula(!Engellendi(() => app.Kaydet("sozlesme", new Kayit { ["durum"] = "iptal" },
                        Sozlesme(app, o, Ogrenci(app, "Ödemeli"), o.Yataklar[1]))), "Ödemesiz sözleşme iptal edilebilmeli.");
        });

        // --- Lise iki kademeli rıza ---
        d.Test("Lise öğrencisinde veli onayı olmadan izin onaylanamaz; onay yetkisiz veli reddedilir", app =>
        {
            // Mixed secondary-level building, so a high-school student can be placed.
            var o = Kur(app, "karma", "ortaogretim", "kiz");
            long ogr = Ogrenci(app, "Lise", "kiz", lise: true);
            // A second parent without permission to approve leave, used to show that the approval
            // must come from an authorised parent.
            long yetkisiz = app.Kaydet("veli", new Kayit
            {
                ["ogrenci_id"] = ogr, ["ad_soyad"] = "Abla Test", ["yakinlik"] = "kardes", ["telefon"] = "05329998877",
                ["izin_onay_yetkisi"] = 0,
            }, null, null, KaydetSecenek.SessizSecenek);
            // Ogrenci created the authorised parent and the second parent has 0, so exactly one
            // row matches.
            long yetkili = app.Db.DegerTam("SELECT `id` FROM `veli` WHERE `ogrenci_id` = ? AND `izin_onay_yetkisi` = 1", ogr);
            Yerlestir(app, ogr, o.Yataklar[0], "2026-09-01 14:00:00");
            // Base weekend leave request, copied for each attempt so no attempt changes it.
            var temel = new Kayit { ["ogrenci_id"] = ogr, ["tur"] = "hafta_sonu_evci", ["cikis_planlanan"] = "2026-10-09 17:00:00", ["donus_planlanan"] = "2026-10-11 19:00:00" };
            // Dormitory approval alone, with no parent approval, is expected to be refused for a
            // minor.
            app.Dogrula(Engellendi(() => app.Kaydet("izin", temel.Kopya().Birlestir(new Kayit { ["yurt_onay_durumu"] = "onaylandi" }))),
                        "Veli onayı olmadan yurt onayı verilmemeli.");
            app.Dogrula(Engellendi(() => app.Kaydet("izin", temel.Kopya().Birlestir(new Kayit
            {
                ["veli_onay_durumu"] = "onaylandi", ["onaylayan_veli_id"] = yetkisiz,
            }))), "İzin onay yetkisi olmayan velinin onayı reddedilmeli.");
            // The authorised parent approved by phone plus dormitory approval is expected to
            // succeed and mark the leave as approved.
            long iid = app.Kaydet("izin", temel.Kopya().Birlestir(new Kayit
            {
                ["veli_onay_durumu"] = "onaylandi", ["onaylayan_veli_id"] = yetkili, ["veli_onay_kanali"] = "telefon",
                ["yurt_onay_durumu"] = "onaylandi",
            }));
            var izin = app.Bul("izin", iid);
            app.Dogrula(izin.Tam("veli_onay_gerekli") == 1 && izin.Metin("durum") == "onayli", "İzin onaylı olmalı.");
            app.Dogrula(!Cevir.Bos(izin["veli_onayi_alan_personel"]) && izin.Metin("veli_onay_zamani").Length > 0,
                        "Telefonla onayda onayı alan personel ve zaman kaydedilmeli.");
            // A start at 10-10 10:00 lies inside the approved 10-09 17:00 – 10-11 19:00 window, so
            // a second approved leave overlaps and must be refused.
            app.Dogrula(Engellendi(() => app.Kaydet("izin", temel.Kopya().Birlestir(new Kayit
            {
                ["cikis_planlanan"] = "2026-10-10 10:00:00", ["veli_onay_durumu"] = "onaylandi",
                ["onaylayan_veli_id"] = yetkili, ["yurt_onay_durumu"] = "onaylandi",
            }))), "Aynı zaman aralığında ikinci onaylı izin engellenmeli.");
            // Belletmen izni onaylayamaz
            long b = Kullanici(app, "belletmen");
            // Even with a valid parent approval, the belletmen role is expected to be unable to
            // give the dormitory approval.
            Rolle(app, b, () => app.Dogrula(Engellendi(() => app.Kaydet("izin", new Kayit
            {
                ["ogrenci_id"] = ogr, ["tur"] = "gec_donus", ["cikis_planlanan"] = "2026-10-20 18:00:00",
                ["donus_planlanan"] = "2026-10-20 23:00:00", ["veli_onay_durumu"] = "onaylandi",
                ["onaylayan_veli_id"] = yetkili, ["yurt_onay_durumu"] = "onaylandi",
            })), "Belletmen izni onaylayamamalı."));
        });

        // --- Giriş-çıkış hareketleri, kapanış ve gece çıkışı uyarıları ---
        d.Test("Kapanış sonrası giriş ve izinsiz gece çıkışı uyarı üretir; dönüş okutması izni kapatır", app =>
        {
            // The 23:00 closing comes from kapanis_yuksekogretim in Kur, since the student's level
            // is "lisans".
            var o = Kur(app, "kiz", "yuksekogretim"); // kapanış 23:00
            long ogr = Ogrenci(app, "Gece", "kiz");
            Yerlestir(app, ogr, o.Yataklar[0], "2026-09-01 14:00:00");
            // The morning exit makes the student "outside", so the later entry counts as a return.
            Hareket(app, ogr, "2026-10-01 08:00:00", "cikis");
            // 23:40 against a 23:00 closing is expected to give 40 minutes late with the
            // "kapanis_sonrasi" warning.
            var gec = app.Bul("giris_cikis", Hareket(app, ogr, "2026-10-01 23:40:00", "giris"));
            app.Dogrula(gec.Metin("uyari") == "kapanis_sonrasi" && gec.Tam("gec_kalma_dk") == 40,
                        "23.00 kapanıştan sonra giriş 40 dk geç olmalı; bulunan: " + gec.Metin("uyari") + " " + D(gec["gec_kalma_dk"]));
            var geceCikisi = app.Bul("giris_cikis", Hareket(app, ogr, "2026-10-02 01:10:00", "cikis"));
            app.Dogrula(geceCikisi.Metin("uyari") == "izinsiz_gece_cikisi", "İzinsiz gece çıkışı işaretlenmeli.");
            // The return at 02:00 puts the student inside again before the leave-based exit below.
            Hareket(app, ogr, "2026-10-02 02:00:00", "giris");
            // Yetişkin öğrenci gece için dışarıya çıkış izni alırsa veli onayı gerekmez
            long iid = app.Kaydet("izin", new Kayit { ["ogrenci_id"] = ogr, ["tur"] = "gece_disarida",
                ["cikis_planlanan"] = "2026-10-03 20:00:00", ["donus_planlanan"] = "2026-10-04 10:00:00",
                ["yurt_onay_durumu"] = "onaylandi" });
            app.Dogrula(app.Bul("izin", iid).Metin("veli_onay_durumu") == "gerekmez", "Yetişkin öğrencide veli onayı gerekmemeli.");
            // An exit five minutes after the planned start is expected to be linked to this leave
            // and to carry no warning.
            var cikis = app.Bul("giris_cikis", Hareket(app, ogr, "2026-10-03 20:05:00", "cikis"));
            app.Dogrula(cikis.Tam("izin_id") == iid && cikis.Metin("uyari") == "yok", "İzinli çıkış izne bağlanmalı, uyarı olmamalı.");
            app.Dogrula(app.Bul("izin", iid).Metin("durum") == "disarida", "İzin \"dışarıda\" olmalı.");
            // The planned return was 10:00, so returning at 11:00 is expected to close the leave
            // with 60 minutes delay.
            var donus = app.Bul("giris_cikis", Hareket(app, ogr, "2026-10-04 11:00:00", "giris"));
            var iz = app.Bul("izin", iid);
            app.Dogrula(iz.Metin("durum") == "dondu" && iz.Tam("gecikme_dk") == 60 && donus.Metin("uyari") == "izin_donus_gecikmesi",
                        "Dönüş izni kapatmalı (60 dk gecikme, uyarı).");
        });

        // --- Yoklama ---
        d.Test("Yoklama kapı hareketi ve izinden ön doldurulur; belirsiz satır varken kapanmaz", app =>
        {
            var o = Kur(app);
            long gelmis = Ogrenci(app, "Varol"), cikmis = Ogrenci(app, "Yokuş"), belirsiz = Ogrenci(app, "Belirsiz"), izinli = Ogrenci(app, "İzinli");
            // Each tuple pairs a student with a bed index, so the four students fill the four
            // beds.
            foreach (var (x, i) in new[] { (gelmis, 0), (cikmis, 1), (belirsiz, 2), (izinli, 3) })
                Yerlestir(app, x, o.Yataklar[i], "2026-09-01 14:00:00");
            // An entry before 22:00 with no later exit is expected to suggest "var".
            Hareket(app, gelmis, "2026-10-05 19:00:00", "giris");           // erken giriş → var
            Hareket(app, cikmis, "2026-10-05 20:30:00", "cikis");          // yoklamadan önce çıkış → yok
            // The approved night leave covers the roll-call time, so the suggestion is expected to
            // be "izinli".
            app.Kaydet("izin", new Kayit { ["ogrenci_id"] = izinli, ["tur"] = "gece_disarida",
                ["cikis_planlanan"] = "2026-10-05 18:00:00", ["donus_planlanan"] = "2026-10-06 10:00:00", ["yurt_onay_durumu"] = "onaylandi" });
            // Opening the roll call is expected to create one line per resident of the building.
            // The student with no movement at all gets "belirsiz".
            long yid = app.Kaydet("yoklama", new Kayit { ["tarih"] = "2026-10-05", ["tur"] = "aksam", ["bina_id"] = o.Bina });
            var kalemler = app.Kalemler("yoklama", yid).ToDictionary(x => x.Tam("ogrenci_id"));
            app.Dogrula(kalemler.Count == 4, "Kapsamdaki 4 öğrenci için satır oluşmalı, bulunan: " + kalemler.Count.ToString(Yp.Inv));
            app.Dogrula(kalemler[gelmis].Metin("sistem_onerisi") == "var" && kalemler[cikmis].Metin("sistem_onerisi") == "yok"
                        && kalemler[belirsiz].Metin("sistem_onerisi") == "belirsiz" && kalemler[izinli].Metin("sistem_onerisi") == "izinli",
                        "Öneriler var / yok / belirsiz / izinli olmalı.");
            // The planned time comes from the building's aksam_yoklama_saati, set to 22:00 in Kur.
            app.Dogrula(app.Bul("yoklama", yid).Metin("planlanan_saat") == "22:00", "Akşam yoklama saati binadan gelmeli.");
            // A "belirsiz" line is still open, so closing is expected to be refused.
            app.Dogrula(Engellendi(() => app.Kaydet("yoklama", new Kayit { ["durum"] = "kapandi" }, yid)), "Belirsiz satır varken yoklama kapanmamalı.");
            // Only one roll call is allowed per building, date and type.
            app.Dogrula(Engellendi(() => app.Kaydet("yoklama", new Kayit { ["tarih"] = "2026-10-05", ["tur"] = "aksam", ["bina_id"] = o.Bina })),
                        "Aynı bina / tarih / tür için ikinci yoklama açılmamalı.");
            // Resolving the only uncertain line lets the close below go through.
            Yp.YoklamaIsaretle(app, kalemler[belirsiz].Id, "var");
            app.Kaydet("yoklama", new Kayit { ["durum"] = "kapandi" }, yid);
            var kapanan = app.Bul("yoklama", yid);
            // After closing: two present (the early arrival and the resolved line), one absent,
            // one on leave.
            app.Dogrula(kapanan.Tam("var_sayisi") == 2 && kapanan.Tam("yok_sayisi") == 1 && kapanan.Tam("izinli_sayisi") == 1, "Sayım 2 var, 1 yok, 1 izinli olmalı.");
            app.Dogrula(app.Kalemler("yoklama", yid).Single(x => x.Tam("ogrenci_id") == cikmis).Metin("veli_bildirim_durumu") == "kuyrukta",
                        "Yok olanın veli bildirimi kuyruğa girmeli.");
            // Once closed, marking a line "yok" is expected to be refused.
            app.Dogrula(Engellendi(() => Yp.YoklamaIsaretle(app, kalemler[gelmis].Id, "yok")), "Kapanmış yoklamada yalnız \"geç geldi\" işaretlenebilmeli.");
        });

        d.Test("Kapanan yoklamada yok görünen öğrenci sonradan girince geç geldi olur", app =>
        {
            var o = Kur(app);
            long ogr = Ogrenci(app, "Geççi");
            Yerlestir(app, ogr, o.Yataklar[0], "2026-09-01 14:00:00");
            // An exit at 20:00 before the 22:00 roll call, so the student is suggested absent.
            Hareket(app, ogr, "2026-10-06 20:00:00", "cikis"); // yoklamadan önce çıktı → önerisi "yok"
            long yid = app.Kaydet("yoklama", new Kayit { ["tarih"] = "2026-10-06", ["tur"] = "aksam", ["bina_id"] = o.Bina });
            // Closed immediately; the only line is "yok" rather than "belirsiz", so the close is
            // allowed.
            app.Kaydet("yoklama", new Kayit { ["durum"] = "kapandi" }, yid);
            // A later door entry is expected to update the closed roll call without a manual mark.
            Hareket(app, ogr, "2026-10-06 23:15:00", "giris"); // kapıdan sonradan girdi
            var kalem = app.Kalemler("yoklama", yid).Single();
            app.Dogrula(kalem.Metin("durum") == "gec_geldi" && Yp.M(kalem["gelis_zamani"]) == "23:15"
                        && kalem.Metin("veli_bildirim_durumu") == "kuyrukta", "Kapı girişi \"geç geldi\" yapmalı ve veliye giriş bildirimi kuyruğa girmeli.");
            // The line moves from absent to present in the totals: var 1, yok 0.
            app.Dogrula(app.Bul("yoklama", yid).Tam("var_sayisi") == 1 && app.Bul("yoklama", yid).Tam("yok_sayisi") == 0, "Sayım güncellenmeli.");
        });

        // --- KBS ---
        d.Test("KBS son süresi ve uyum yüzdesi hesaplanır; bildirildi işareti zaman damgası alır", app =>
        {
            var o = Kur(app);
            long a = Ogrenci(app, "Kbs"), b = Ogrenci(app, "Kbsiki");
            // Entry on 10 August at 10:00 with no notice is expected to produce a deadline 24
            // hours later, 2026-08-11 10:00.
            long y1 = Yerlestir(app, a, o.Yataklar[0], "2026-08-10 10:00:00");
            // The second placement is saved already reported two hours after entry, inside its
            // 24-hour window.
            app.Kaydet("yerlesim", new Kayit { ["ogrenci_id"] = b, ["yatak_id"] = o.Yataklar[1],
                ["giris_zamani"] = "2026-08-11 10:00:00", ["kbs_giris_durumu"] = "bildirildi", ["kbs_giris_bildirim_zamani"] = "2026-08-11 12:00:00" });
            var hesap = app.Bul("yerlesim", y1);
            app.Dogrula(hesap.Metin("kbs_giris_durumu") == "bekliyor" && D(hesap["kbs_giris_son_zaman"]) == "2026-08-11 10:00:00",
                        "Yerleşim KBS bildirimi beklemeli, son süre +24 saat olmalı; bulunan: " + D(hesap["kbs_giris_son_zaman"]));
            // Süresi geçmiş bildirim negatif kalan süreyle listelenmeli
            var gecmis = Yp.KbsBekleyenler(app).Single(s => s.Varlik == "yerlesim" && s.Kayit.Id == y1 && s.Tur == "giris");
            app.Dogrula(gecmis.KalanSaat < 0, "Süresi geçen bildirim negatif kalan saatle listelenmeli.");
            // Uyum: iki KBS bildirimi gereken; biri zamanında yapıldı, biri eksik
            var ara = Yp.KbsUyum(app, "2026-08-10", "2026-08-11");
            app.Dogrula(ara.Gereken == 2 && ara.Eksik == 1 && ara.Zamaninda == 1 && ara.Yuzde == 50m,
                        "Uyum: 2 gereken, 1 eksik, 1 zamanında, %50 olmalı.");
            // Marks the overdue notice as reported now, after its deadline, so a second report
            // counts it as late instead of missing.
            Yp.KbsBildirildi(app, gecmis);
            var bildirildi = app.Bul("yerlesim", y1);
            app.Dogrula(bildirildi.Metin("kbs_giris_durumu") == "bildirildi" && bildirildi.Metin("kbs_giris_bildirim_zamani").Length > 0
                        && !Cevir.Bos(bildirildi["kbs_giris_bildiren"]), "Bildirildi işareti zaman damgası ve personel almalı.");
            var ara2 = Yp.KbsUyum(app, "2026-08-10", "2026-08-11");
            app.Dogrula(ara2.Gec == 1 && ara2.Eksik == 0, "Geç yapılan bildirim \"geç\" sayılmalı.");
            // Bildirilmiş yerleşim artık silinemez
            app.Dogrula(Engellendi(() => app.Sil("yerlesim", y1)), "KBS'ye bildirilmiş yerleşim silinmemeli.");
        });

        // --- Hasar ---
        d.Test("Öğrenci kusurlu arıza hasar borcu üretir ve depozito iadesinden düşülür", app =>
        {
            var o = Kur(app);
            long ogr = Ogrenci(app, "Hasarlı");
            // A single instalment, so the plan is the deposit plus one 100,000 line.
            long sid = Sozlesme(app, o, ogr, o.Yataklar[0], new Kayit { ["taksit_sayisi"] = 1 });
            Yerlestir(app, ogr, o.Yataklar[0], "2026-09-01 14:00:00");
            var plan = app.Listele("taksit", new Kosul { ["sozlesme_id"] = sid });
            // Pays the sum of every plan line, so nothing is owed before the damage charge.
            Tahsilat(app, ogr, plan.Sum(t => t.Ondalik("tutar")), "2026-09-02");
            // Kusurlu arıza
            long did = app.Kaydet("talep_ariza", new Kayit
            {
                ["oda_id"] = o.Oda, ["ogrenci_id"] = ogr, ["kategori"] = "mobilya", ["oncelik"] = "normal",
                ["aciklama"] = "Dolap kapağı kırıldı.", ["ogrenci_kusurlu"] = 1, ["yansitilan_tutar"] = 500m, ["acilis_zamani"] = "2026-10-01 10:00:00",
            });
            // While the request is still open, no damage debt line is expected yet.
            app.Dogrula(app.Say("taksit", new Kosul { ["ogrenci_id"] = ogr, ["tur"] = "hasar" }) == 0, "İş tamamlanmadan hasar borcu açılmamalı.");
            // Completing the work is what is expected to create the 500 damage debt.
            app.Kaydet("talep_ariza", new Kayit { ["durum"] = "tamamlandi", ["kapanis_zamani"] = "2026-10-01 15:30:00" }, did);
            var hasar = app.Listele("taksit", new Kosul { ["ogrenci_id"] = ogr, ["tur"] = "hasar" }).Single();
            app.Dogrula(hasar.Ondalik("tutar") == 500m, "500 TL hasar borcu açılmalı.");
            // Opened 10:00 and closed 15:30: 5.5 hours.
            app.Dogrula(Yp.SureSaat(app.Bul("talep_ariza", did)) == 5.5m, "Kapanış süresi 5,5 saat olmalı.");
            // Depozito iadesi = 8.000 − 0 − 500 = 7.500
            var il = Yp.Ilisik(app, app.Bul("sozlesme", sid));
            app.Dogrula(il.DepozitoTahsil == 8000m && il.DepozitoIade == 7500m, "Depozito iadesi 8.000 − 500 = 7.500 olmalı, bulunan: " + il.DepozitoIade.ToString(Yp.Inv));
            // A request marked as student fault but with no student is expected to be refused.
            app.Dogrula(Engellendi(() => app.Kaydet("talep_ariza", new Kayit
            {
                ["oda_id"] = o.Oda, ["kategori"] = "mobilya", ["aciklama"] = "x", ["ogrenci_kusurlu"] = 1,
            })), "Kusurlu hasarda öğrenci seçilmeden kayıt yapılmamalı.");
        });

        // --- Disiplin ---
        d.Test("Disiplin tutanağı veli bildirilmeden kapanmaz; belletmen karar veremez", app =>
        {
            var o = Kur(app);
            long ogr = Ogrenci(app, "Disiplinli");
            Yerlestir(app, ogr, o.Yataklar[0], "2026-09-01 14:00:00");
            long b = Kullanici(app, "belletmen");
            // Assigned inside the Rolle lambda and used afterwards by the manager-side steps.
            long did = 0;
            Rolle(app, b, () =>
            {
                // A belletmen may open a report but may not decide it.
                did = app.Kaydet("disiplin", new Kayit
                {
                    ["ogrenci_id"] = ogr, ["olay_zamani"] = "2026-10-07 23:30:00", ["olay_turu"] = "gurultu",
                    ["olay_aciklamasi"] = "Gece gürültü.",
                });
                app.Dogrula(Engellendi(() => app.Kaydet("disiplin", new Kayit { ["durum"] = "karar_verildi", ["ceza_turu"] = "yazili_uyari" }, did)),
                            "Belletmen disiplin kararı verememeli.");
            });
            // Back in the earlier session. A written warning without notifying the parent is
            // expected to block closing.
            app.Dogrula(Engellendi(() => app.Kaydet("disiplin", new Kayit
            {
                ["durum"] = "kapandi", ["ceza_turu"] = "yazili_uyari", ["ceza_puani"] = 5,
            }, did)), "Yazılı uyarıda veli bildirilmeden tutanak kapanmamalı.");
            // With veli_bildirildi set, the close is expected to succeed and stamp the deciding
            // user and the notice time.
            app.Kaydet("disiplin", new Kayit
            {
                ["durum"] = "kapandi", ["ceza_turu"] = "yazili_uyari", ["ceza_puani"] = 5, ["veli_bildirildi"] = 1,
            }, did);
            var tutanak = app.Bul("disiplin", did);
            app.Dogrula(tutanak.Metin("durum") == "kapandi" && tutanak.Metin("veli_bildirim_zamani").Length > 0 && !Cevir.Bos(tutanak["karar_veren"]),
                        "Kapanışta karar veren ve veli bildirim zamanı yazılmalı.");
            // Sözlü uyarıda veli bildirimi şart değil
            long sozlu = app.Kaydet("disiplin", new Kayit
            {
                ["ogrenci_id"] = ogr, ["olay_zamani"] = "2026-10-08 10:00:00", ["olay_turu"] = "diger",
                ["olay_aciklamasi"] = "Uyarı.", ["ceza_turu"] = "sozlu_uyari", ["durum"] = "kapandi",
            });
            app.Dogrula(app.Bul("disiplin", sozlu).Metin("durum") == "kapandi", "Sözlü uyarı veli bildirimi olmadan kapanabilmeli.");
        });

        // --- KVKK: sağlık verisi açık rıza olmadan girilemez, en az yetki, maskeleme ---
        d.Test("Sağlık kaydı açık rıza olmadan kaydedilemez; belletmen ve güvenlik sağlık kaydını göremez", app =>
        {
            long ogr = Ogrenci(app, "Sağlıklı");
            // Health data with acik_riza = 0 is expected to be refused.
            app.Dogrula(Engellendi(() => app.Kaydet("saglik", new Kayit { ["ogrenci_id"] = ogr, ["kan_grubu"] = "A+",
                ["kronik_hastalik_alerji"] = "Astım", ["acik_riza"] = 0 })), "Açık rıza olmadan sağlık verisi kaydedilmemeli.");
            // Saving with consent is expected to set the consent flag on the student record.
            app.Kaydet("saglik", new Kayit { ["ogrenci_id"] = ogr, ["kan_grubu"] = "A+", ["kronik_hastalik_alerji"] = "Astım", ["acik_riza"] = 1 });
            app.Dogrula(app.Bul("ogrenci", ogr).Tam("kvkk_acik_riza") == 1, "Öğrenci kartında açık rıza işaretlenmeli.");
            // Three roles compared for read access to health records, student records and
            // payments.
            long b = Kullanici(app, "belletmen"), g = Kullanici(app, "guvenlik"), y = Kullanici(app, "yurt_muduru");
            Rolle(app, b, () => app.Dogrula(!app.Kimlik.Izin("saglik", "oku") && app.Kimlik.Izin("ogrenci", "oku"), "Belletmen sağlık kaydını görmemeli, öğrenci kartını görmeli."));
            // Security staff may write door movements but may not read health, student or payment
            // data.
            Rolle(app, g, () => app.Dogrula(!app.Kimlik.Izin("saglik", "oku") && !app.Kimlik.Izin("ogrenci", "oku") && !app.Kimlik.Izin("taksit", "oku") && app.Kimlik.Izin("giris_cikis", "yaz"),
                                            "Güvenlik sağlık, öğrenci kartı ve ödeme bilgisini görmemeli; kapı hareketi girebilmeli."));
            Rolle(app, y, () => app.Dogrula(app.Kimlik.Izin("saglik", "oku"), "Yurt müdürü sağlık kaydını görebilmeli."));
            // Belletmen öğrenci kartında vadesi gelen borcu görmez
            Rolle(app, b, () =>
            {
                var kart = app.Bul("ogrenci", ogr);
                // The record is readable, but the debt field is expected to be absent (null) for
                // this role.
                app.Dogrula(kart != null && kart["vadesi_gelen_borc"] == null, "Belletmen öğrencinin borç bilgisini görmemeli.");
            });
            // Eleven digits: first three and last two kept, six masked.
            app.Dogrula(Yp.Maske("12345678901") == "123******01", "TCKN maskesi ilk 3 + son 2 hane olmalı.");
        });

        // --- Veli: yalnızca kendi çocuğu ---
        d.Test("Veli rolü yalnızca kendi çocuğunun kayıtlarını görür", app =>
        {
            var o = Kur(app);
            long benim = Ogrenci(app, "Kendi"), baska = Ogrenci(app, "Başkası");
            Sozlesme(app, o, benim, o.Yataklar[0]);
            Sozlesme(app, o, baska, o.Yataklar[1]);
            long v = Kullanici(app, "veli");
            // Veli kaydını kullanıcıya bağlama
            app.Db.Guncelle("veli", new Kayit { ["kullanici_id"] = v },
                app.Db.DegerTam("SELECT `id` FROM `veli` WHERE `ogrenci_id` = ?", benim));
            Rolle(app, v, () =>
            {
                // Record access is expected to be limited to the linked student.
                app.Dogrula(app.Motor.ErisimVar("ogrenci", benim) && !app.Motor.ErisimVar("ogrenci", baska), "Veli yalnız kendi çocuğunun kartını görmeli.");
                // Adet = 0 is passed. The check needs at least one row back, and every row must
                // belong to the linked student.
                var taksitler = app.Motor.ListeSorgula("taksit", new ListeIstegi { Adet = 0 }).Kayitlar;
                app.Dogrula(taksitler.Count > 0 && taksitler.All(t => t.Tam("ogrenci_id") == benim), "Veli yalnız kendi çocuğunun taksitlerini görmeli.");
                var ogrenciler = app.Motor.ListeSorgula("ogrenci", new ListeIstegi { Adet = 0 }).Kayitlar;
                app.Dogrula(ogrenciler.Count == 1 && ogrenciler[0].Id == benim, "Öğrenci listesinde yalnız kendi çocuğu olmalı.");
                // Personele özel listeye erişemez
                app.Dogrula(!app.Kimlik.Izin("yoklama", "oku"), "Veli yoklama listesine erişmemeli.");
            });
        });

        // --- Kardeş indirimi önerisi ---
        d.Test("Kardeş indirimi veli telefonu eşleşmesinden önerilir", app =>
        {
            var o = Kur(app);
            // The "0555" prefix differs from Ogrenci's default "0532", and _tel is
            // pre-incremented, so the shared number matches only these two students.
            string tel = "0555" + (3000000 + (++_tel)).ToString(Yp.Inv);
            long c1 = Ogrenci(app, "Abla", veliTel: tel), c2 = Ogrenci(app, "Kardeş", veliTel: tel);
            long baska = Ogrenci(app, "Yabancı");
            var s1 = app.Bul("sozlesme", Sozlesme(app, o, c1, o.Yataklar[0]));
            var s2 = app.Bul("sozlesme", Sozlesme(app, o, c2, o.Yataklar[1]));
            var s3 = app.Bul("sozlesme", Sozlesme(app, o, baska, o.Yataklar[2]));
            // The first contract finds no earlier sibling, so no sibling discount is expected.
            app.Dogrula(s1.Ondalik("kardes_ind") == 0m, "İlk kardeşe kardeş indirimi uygulanmamalı.");
            // The second contract is expected to pick up the period's 10 percent sibling discount
            // through the shared phone.
            app.Dogrula(s2.Ondalik("kardes_ind") == 10m, "İkinci kardeşe %10 kardeş indirimi önerilmeli, bulunan: " + D(s2["kardes_ind"]));
            app.Dogrula(s3.Ondalik("kardes_ind") == 0m, "Velisi farklı öğrenciye kardeş indirimi uygulanmamalı.");
            app.Dogrula(Yp.Kardesler(app, c2).Contains(c1), "Kardeş eşleşmesi bulunmalı.");
        });

        // --- Toplu yeniden kayıt ---
        d.Test("Toplu yeniden kayıt aynı yatağa yeni tarifeyle taslak sözleşme üretir", app =>
        {
            var o = Kur(app);
            // The following year's period with a 13,000 tariff. _n still holds the value Kur used,
            // so the name carries the same suffix.
            long yeni = Donem(app, o.Bina, "Test gelecek " + _n.ToString(Yp.Inv), "2027-09-01", "2028-06-30", 13000m);
            long c = Ogrenci(app, "Devam"), c2 = Ogrenci(app, "Devamiki");
            Sozlesme(app, o, c, o.Yataklar[0]);
            Sozlesme(app, o, c2, o.Yataklar[1]);
            Yerlestir(app, c, o.Yataklar[0], "2026-09-01 14:00:00");
            Yerlestir(app, c2, o.Yataklar[1], "2026-09-01 14:00:00");
            // Both students have a contract in the current period and a bed, so both are expected
            // as candidates.
            var adaylar = Yp.YenidenKayitAdaylari(app, o.Donem, yeni);
            app.Dogrula(adaylar.Count == 2, "İki aday listelenmeli.");
            // Returns the number produced and the skipped students; only the count is checked
            // here.
            var (ureten, _) = Yp.TopluYenidenKayit(app, o.Donem, yeni, new[] { c, c2 });
            app.Dogrula(ureten == 2, "İki taslak sözleşme üretilmeli, bulunan: " + ureten.ToString(Yp.Inv));
            var ytaslak = app.Listele("sozlesme", new Kosul { ["donem_id"] = yeni, ["ogrenci_id"] = c }).Single();
            app.Dogrula(ytaslak.Metin("durum") == "taslak" && ytaslak.Tam("yatak_id") == o.Yataklar[0] && ytaslak.Ondalik("aylik_ucret") == 13000m,
                        "Taslak aynı yatağa, yeni tarifeyle (13.000) olmalı.");
            // Drafts are not expected to generate a payment plan.
            app.Dogrula(app.Say("taksit", new Kosul { ["sozlesme_id"] = ytaslak.Id }) == 0, "Taslakta ödeme planı üretilmemeli.");
            // Aynı hedef dönemde tekrar üretilmez
            var (ureten2, atlanan2) = Yp.TopluYenidenKayit(app, o.Donem, yeni, new[] { c });
            app.Dogrula(ureten2 == 0 && atlanan2.Count == 1, "Hedefte sözleşmesi olan öğrenciye ikinci taslak üretilmemeli.");
            // Yeniden kayıt oranı: c imzaladı, c2 imzalamadı
            app.Kaydet("sozlesme", new Kayit { ["durum"] = "imzalandi", ["imza_tarihi"] = "2027-05-01" }, ytaslak.Id);
            // Oran is the rate as a percentage. One of two candidates signed, which gives 50%.
            app.Dogrula(Yp.YenidenKayitOrani(app, o.Donem, yeni).Oran == 50m, "Yeniden kayıt oranı %50 olmalı.");
        });

        // --- Giriş kartı ---
        d.Test("Aynı kart 60 saniye içinde ikinci kez okutulamaz; ayrılmış öğrencinin kartı reddedilir", app =>
        {
            var o = Kur(app);
            long ogr = Ogrenci(app, "Kartlı");
            Yerlestir(app, ogr, o.Yataklar[0], "2026-09-01 14:00:00");
            // The code is expected to be assigned automatically at placement.
            var kod = app.Bul("ogrenci", ogr).Metin("kart_kodu");
            // Checks that the code is 12 characters long and uses only characters from the listed
            // set.
            app.Dogrula(kod.Length == 12 && kod.All(c => "ACDEFGHJKLMNPRTUVYZ234679".Contains(c)), "Kart kodu 12 karakterli olmalı.");
            Hareket(app, ogr, "2026-10-08 08:00:00", "cikis");
            // 30 seconds after the previous read falls inside the 60-second window, so this read
            // is expected to be refused.
            app.Dogrula(Engellendi(() => Hareket(app, ogr, "2026-10-08 08:00:30", "giris")), "60 saniye içinde ikinci okutma engellenmeli.");
            // Göreli okutma: yön son harekete göre girişe döner
            var okut = app.Bul("giris_cikis", Yp.KartOkut(app, kod, null, "Test kapısı", "usb_okuyucu"));
            app.Dogrula(okut.Metin("yon") == "giris" && okut.Metin("kaynak") == "usb_okuyucu", "Yön son harekete göre giriş olmalı.");
            app.Dogrula(Engellendi(() => Yp.KartOkut(app, "YANLISKOD123", null, "Test kapısı", "usb_okuyucu")), "Tanınmayan kart reddedilmeli.");
            // Kart yenileme eskisini geçersiz kılar
            app.Kaydet("ogrenci", new Kayit { ["kart_yenile"] = 1 }, ogr);
            app.Dogrula(Engellendi(() => Yp.KartOkut(app, kod, null, "Test kapısı", "usb_okuyucu")) && app.Bul("ogrenci", ogr).Metin("kart_kodu") != kod,
                        "Kart yenilenince eski kod geçersiz olmalı.");
            // Ayrılmış öğrenciye kapı hareketi eklenemez
            long ayrilan = Ogrenci(app, "Ayrılmış");
            // Marking the student as left is expected to fill ayrilis_tarihi with today's date and
            // to block later door movements.
            app.Kaydet("ogrenci", new Kayit { ["durum"] = "ayrildi" }, ayrilan);
            app.Dogrula(Engellendi(() => Hareket(app, ayrilan, "2026-10-08 09:00:00", "giris")), "Ayrılmış öğrencinin kapı hareketi reddedilmeli.");
            app.Dogrula(Yp.M(app.Bul("ogrenci", ayrilan)["ayrilis_tarihi"]) == Tr.Bugun(), "Ayrılış tarihi kendiliğinden yazılmalı.");
        });
    }
}
