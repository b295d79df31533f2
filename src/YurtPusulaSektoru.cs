/*
 * Sets up the dormitory sector on top of the generic ArayuzSektoru host. Davranislar attaches
 * behaviour to each entity by name: computed fields, before and after save and delete hooks,
 * per-user list filters, row colours, document conditions, dashboards, reports, pages, demo data
 * and tests. The actual rules live in Yp, YpArayuz, YpRaporlar and YpBelgeler, so this class
 * mostly wires records and the app into them. EkranSenaryolari reads current data to build named
 * scenarios that point at pages ("s:") or reports ("r:") with parameters.
 */
namespace YurtPusula;

using CY.Arayuz;
using CY.Belge;
using CY.Veri;

/// <summary>Özel öğrenci yurdu ve pansiyonu — yatak doluluğu, sözleşme ve taksit, kapı/giriş-çıkış,
/// yoklama, veli onaylı izin, KBS bildirim merkezi.</summary>
public sealed class YurtPusulaSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each GirisMaddeleri entry packs two parts into one string: a key before the pipe and the
    /// display text after it. Keep the pipe when adding entries.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "YurtPusula", AsciiAd = "YurtPusula", UrunKodu = "YP",
        Sektor = "Özel Öğrenci Yurtları ve Pansiyonları",
        Slogan = "Yatak doluluğu, sözleşme ve taksit, kapı, yoklama ve veli onaylı izin tek yerde",
        Renk = "#4338ca", Ikon = "yatak", Surum = "1.0.0",
        GirisMaddeleri =
        [
            "izgara|Renkli yatak planı, kayıt sihirbazı ve toplu yeniden kayıt",
            "hesap|Kıst ay, indirim sınırı, KDV, taksit planı ve FIFO tahsilat",
            "giris|Barkodlu kartla kapı; kapanış sonrası ve gece çıkışı uyarısı",
            "liste|Kapı verisiyle ön doldurulan yoklama, veli onaylı izin akışı",
            "kalkan|KBS bildirim merkezi, son süre sayacı ve uyum raporu",
        ],
    };

    public override string GirisBasligi => "Yatak, sözleşme, kapı ve yoklama tek ekranda.";
    public override string FirmaEtiketi => "Yurt";
    public override string FirmaOrnegi => "Örn. Pusula Kız ve Erkek Öğrenci Yurdu";
    public override string DemoFirmaAdi => "Pusula Öğrenci Yurtları — Eskişehir";

    public override void Davranislar(Davranis d)
    {
        // ---------------------------------------------------------- bina
        d.Sanal("bina", "toplam_yatak", (k, app) => Yp.BinaDoluluk(app, k.Id).Toplam);
        d.Sanal("bina", "dolu_yatak", (k, app) => Yp.BinaDoluluk(app, k.Id).Dolu);
        d.Sanal("bina", "doluluk_yuzde", (k, app) => Yp.BinaDoluluk(app, k.Id).Yuzde);
        // The before-delete hook hands the building record to Yp.BinaSilOnce.
        d.SilOnce("bina", (k, app) => Yp.BinaSilOnce(k, app));
        d.DetayEk("bina", (k, app) => YpArayuz.BinaDetay(k, app));
        // The checks run in order, so an inactive building is grey whatever its document state.
        // Otherwise the remaining value from Yp.BinaBelgeKalan picks the colour: -3 gives red, 12
        // gives yellow and 45 gives no colour. A null remaining value fails both the "is < 0"
        // pattern and the lifted "<= 30" comparison, so it also gives no colour.
        d.SatirRengi("bina", (k, app) => !k.Bool("aktif") ? "gri"
            : Yp.BinaBelgeKalan(k) is < 0 ? "kirmizi" : Yp.BinaBelgeKalan(k) <= 30 ? "sari" : null);

        // ---------------------------------------------------------- oda
        d.Sanal("oda", "yatak_sayisi", (k, app) => app.Db.DegerTam(
            "SELECT COUNT(*) FROM `yatak` WHERE `oda_id` = ?", k.Id));
        // A bed is counted as occupied when a placement has started by now and has no exit time or
        // an exit time still in the future. DISTINCT makes two overlapping placements on the same
        // bed count once. Yp.Simdi() is passed twice because the query has two placeholders.
        d.Sanal("oda", "dolu_yatak", (k, app) => app.Db.DegerTam(
            "SELECT COUNT(DISTINCT ye.`yatak_id`) FROM `yerlesim` ye JOIN `yatak` y ON y.`id` = ye.`yatak_id` "
            + "WHERE y.`oda_id` = ? AND ye.`giris_zamani` <= ? AND (ye.`cikis_zamani` IS NULL OR ye.`cikis_zamani` > ?)",
            k.Id, Yp.Simdi(), Yp.Simdi()));
        // Both the before-save and after-save hooks get the old record as well, so they can
        // compare it with the new values.
        d.KaydetOnce("oda", (k, eski, app, kalemler) => Yp.OdaOnce(k, eski, app));
        d.KaydetSonra("oda", (k, eski, app, kalemler) => Yp.OdaSonra(k, eski, app));
        d.SilOnce("oda", (k, app) => Yp.OdaSilOnce(k, app));
        // "bakimda" rooms are yellow and "kapali" rooms grey; every other status gets no colour.
        d.SatirRengi("oda", (k, app) => k.Metin("durum") == "bakimda" ? "sari" : k.Metin("durum") == "kapali" ? "gri" : null);

        // ---------------------------------------------------------- yatak
        d.Sanal("yatak", "durum", (k, app) => Yp.YatakDurumu(app, k));
        // When Yp.AktifYerlesim finds a current placement, the student id is turned into a display
        // name; with no placement the field is null.
        d.Sanal("yatak", "mevcut_ogrenci", (k, app) => Yp.AktifYerlesim(app, k.Id) is { } a
            ? app.GorunumAdi("ogrenci", a.Tam("ogrenci_id")) : null);
        d.Sanal("yatak", "bosalma_tarihi", (k, app) =>
        {
            var a = Yp.AktifYerlesim(app, k.Id);
            // The end date is looked up only when the placement carries a contract id above zero.
            // A placement without a contract leaves the field null even though the bed is
            // occupied.
            return a is { } && a.Tam("sozlesme_id") > 0
                ? app.Db.DegerMetin("SELECT `bitis` FROM `sozlesme` WHERE `id` = ?", a.Tam("sozlesme_id")) : null;
        });
        d.Sanal("yatak", "sonraki_rezervasyon", (k, app) =>
        {
            // Only draft or signed contracts that start strictly after today count, so a contract
            // starting today is not a future reservation. The earliest of them is shown as "name
            // (formatted date)".
            var sonraki = app.Db.Satir("SELECT `ogrenci_id`, `baslangic` FROM `sozlesme` "
                + "WHERE `yatak_id` = ? AND `durum` IN ('taslak','imzalandi') AND `baslangic` > ? ORDER BY `baslangic` ASC LIMIT 1",
                k.Id, Tr.Bugun());
            return sonraki is null ? null : app.GorunumAdi("ogrenci", sonraki.Tam("ogrenci_id")) + " (" + Tr.TarihBicim(sonraki["baslangic"]) + ")";
        });
        d.SilOnce("yatak", (k, app) => Yp.YatakSilOnce(k, app));
        // A colour from Yp.YatakRenk is used only if it is red, yellow or green. Any other mapped
        // value, or a missing key, falls through, where a bed in state "ayrilacak" still becomes
        // yellow.
        d.SatirRengi("yatak", (k, app) => Yp.YatakRenk.TryGetValue(k.Metin("durum"), out var renk)
            && renk is "kirmizi" or "sari" or "yesil" ? renk : k.Metin("durum") == "ayrilacak" ? "sari" : null);

        // ---------------------------------------------------------- ogrenci
        d.Sanal("ogrenci", "yas", (k, app) => Yp.Yas(k["dogum_tarihi"]));
        // The dormitory status is computed only for students in state "aktif" or "kara_liste";
        // every other state leaves it null.
        d.Sanal("ogrenci", "yurt_durumu", (k, app) => k.Metin("durum") is "aktif" or "kara_liste"
            ? Yp.YurtDurumu(app, k.Id) : null);
        d.Sanal("ogrenci", "yatak", (k, app) => Yp.OgrenciYatagi(app, k.Id));
        // When Yp.ParaGorur(app) is false, all three money fields are null rather than zero. Due
        // debt and total debt come from the same Yp.Borc call, switched by the vadesiGelen flag.
        d.Sanal("ogrenci", "vadesi_gelen_borc", (k, app) => Yp.ParaGorur(app) ? Yp.Borc(app, k.Id, vadesiGelen: true) : null);
        d.Sanal("ogrenci", "toplam_borc", (k, app) => Yp.ParaGorur(app) ? Yp.Borc(app, k.Id, vadesiGelen: false) : null);
        d.Sanal("ogrenci", "avans_bakiyesi", (k, app) => Yp.ParaGorur(app) ? Yp.Avans(app, k.Id) : null);
        d.KaydetOnce("ogrenci", (k, eski, app, kalemler) => Yp.OgrenciOnce(k, eski, app));
        d.SilOnce("ogrenci", (k, app) => Yp.OgrenciSilOnce(k, app));
        d.DetayEk("ogrenci", (k, app) => YpArayuz.OgrenciDetay(k, app));
        // The list is narrowed by the condition Yp.Erisim builds for the "id" column, since the
        // student table is keyed by its own id. The other student-owned tables use "ogrenci_id"
        // instead.
        d.ListeKosul("ogrenci", app => Yp.Erisim(app, "id"));
        // The arm order sets the priority: a blacklisted or departed student keeps red or grey
        // even when late. Late status ("gecikti") beats debt, and a positive due debt only gives
        // yellow.
        d.SatirRengi("ogrenci", (k, app) => k.Metin("durum") switch
        {
            "kara_liste" => "kirmizi",
            "ayrildi" => "gri",
            _ when k.Metin("yurt_durumu") == "gecikti" => "kirmizi",
            _ when k.Ondalik("vadesi_gelen_borc") > 0 => "sari",
            _ => null,
        });
        // Action 0 is allowed only for a student who is not blacklisted and has no contract in
        // state draft, signed or active. One such contract is enough to hide it.
        d.IslemKosulu("ogrenci", 0, (k, app) => k.Metin("durum") != "kara_liste"
            && app.Db.DegerTam("SELECT COUNT(*) FROM `sozlesme` WHERE `ogrenci_id` = ? AND `durum` IN ('taslak','imzalandi','aktif')", k.Id) == 0);

        // ---------------------------------------------------------- saglik
        d.KaydetOnce("saglik", (k, eski, app, kalemler) => Yp.SaglikOnce(k, eski, app));

        // ---------------------------------------------------------- veli
        d.Sanal("veli", "kardesler", (k, app) => Yp.KardesMetni(app, k));
        d.KaydetSonra("veli", (k, eski, app, kalemler) => Yp.VeliSonra(k, eski, app));
        d.SilOnce("veli", (k, app) => Yp.VeliSilOnce(k, app));
        d.ListeKosul("veli", app => Yp.Erisim(app, "ogrenci_id"));

        // ---------------------------------------------------------- donem
        d.Varsayilan("donem", "kdv_orani", app => app.SektorAyarOndalik("kdv_orani", 10m));
        // Cancelled contracts are left out of the term's contract count; every other state is
        // counted.
        d.Sanal("donem", "sozlesme_sayisi", (k, app) => app.Db.DegerTam(
            "SELECT COUNT(*) FROM `sozlesme` WHERE `donem_id` = ? AND `durum` <> 'iptal'", k.Id));
        d.KaydetOnce("donem", (k, eski, app, kalemler) => Yp.DonemOnce(k, eski, app, kalemler));
        d.KaydetSonra("donem", (k, eski, app, kalemler) => Yp.DonemSonra(k, app));
        d.SilOnce("donem", (k, app) => Yp.DonemSilOnce(k, app));

        // ---------------------------------------------------------- sozlesme
        d.KaydetOnce("sozlesme", (k, eski, app, kalemler) => Yp.SozlesmeHazirla(k, eski, app, otomatik: false));
        d.KaydetSonra("sozlesme", (k, eski, app, kalemler) => Yp.SozlesmeSonra(k, eski, app));
        d.SilOnce("sozlesme", (k, app) => Yp.SozlesmeSilOnce(k, app));
        d.DetayEk("sozlesme", (k, app) => YpArayuz.SozlesmeDetay(k, app));
        d.ListeKosul("sozlesme", app => Yp.Erisim(app, "ogrenci_id"));
        // Closed states take priority. Only an otherwise uncoloured contract turns yellow for a
        // pending deposit refund.
        d.SatirRengi("sozlesme", (k, app) => k.Metin("durum") switch
        {
            "feshedildi" => "kirmizi",
            "taslak" => "sari",
            "iptal" or "tamamlandi" => "gri",
            _ => k.Metin("depozito_iade_durumu") == "bekliyor" ? "sari" : null,
        });

        // ---------------------------------------------------------- taksit
        d.Sanal("taksit", "gecikme_gun", (k, app) => k.Ondalik("kalan") > 0 && k.Metin("durum") != "iptal"
            ? Math.Max(0, Yp.GunFark(k["vade_tarihi"], Tr.Bugun())) : 0);
        d.KaydetOnce("taksit", (k, eski, app, kalemler) => Yp.TaksitOnce(k, eski, app));
        // The student's payment allocation is rerun through Yp.Dagit after an installment is saved
        // and again after one is deleted. Either change can move amounts between installments.
        d.KaydetSonra("taksit", (k, eski, app, kalemler) => Yp.Dagit(app, k.Tam("ogrenci_id")));
        d.SilOnce("taksit", (k, app) => Yp.TaksitSilOnce(k, app));
        d.SilSonra("taksit", (k, app) => Yp.Dagit(app, k.Tam("ogrenci_id")));
        d.ListeKosul("taksit", app => Yp.Erisim(app, "ogrenci_id"));
        d.SatirRengi("taksit", (k, app) => k.Metin("durum") switch
        {
            "gecikti" => "kirmizi",
            "odendi" => "yesil",
            "iptal" => "gri",
            "kismi" => "sari",
            _ => null,
        });

        // ---------------------------------------------------------- tahsilat
        d.Sanal("tahsilat", "avans_tutari", (k, app) => Yp.TahsilatAvansi(app, k));
        d.KaydetOnce("tahsilat", (k, eski, app, kalemler) => Yp.TahsilatOnce(k, eski, app));
        d.KaydetSonra("tahsilat", (k, eski, app, kalemler) => Yp.TahsilatSonra(k, eski, app));
        d.ListeKosul("tahsilat", app => Yp.Erisim(app, "ogrenci_id"));
        // A cancelled payment is grey even if it carries an advance. Only live payments with an
        // advance amount above zero are blue.
        d.SatirRengi("tahsilat", (k, app) => k.Bool("iptal") ? "gri" : k.Ondalik("avans_tutari") > 0 ? "mavi" : null);
        // The allocation table has no hooks of its own, only the same per-student list filter as
        // payments.
        d.ListeKosul("tahsilat_dagitim", app => Yp.Erisim(app, "ogrenci_id"));

        // ---------------------------------------------------------- yerlesim (KBS)
        d.Sanal("yerlesim", "kbs_giris_son_zaman", (k, app) => Yp.M(k["giris_zamani"]).Length > 0 && k.Metin("kbs_giris_durumu") != "gerekmez"
            ? Yp.SaatEkle(k["giris_zamani"], Yp.KbsSure(app)) : null);
        // The exit deadline is shown only after an exit time exists and while the exit status is
        // pending or reported.
        d.Sanal("yerlesim", "kbs_cikis_son_zaman", (k, app) => Yp.M(k["cikis_zamani"]).Length > 0
            && k.Metin("kbs_cikis_durumu") is "bekliyor" or "bildirildi"
            ? Yp.SaatEkle(k["cikis_zamani"], Yp.KbsSure(app)) : null);
        d.KaydetOnce("yerlesim", (k, eski, app, kalemler) => Yp.YerlesimOnce(k, eski, app));
        d.KaydetSonra("yerlesim", (k, eski, app, kalemler) => Yp.YerlesimSonra(k, eski, app));
        d.SilOnce("yerlesim", (k, app) => Yp.YerlesimSilOnce(k, app));
        // A pending entry is checked before a pending exit, so a row waiting on both is coloured
        // by its entry deadline. Deadline and now are compared as text, so SaatEkle and Simdi must
        // produce the same fixed-width format. With a 24-hour limit, an entry from 30 hours ago is
        // red and one from 10 hours ago is yellow.
        d.SatirRengi("yerlesim", (k, app) =>
        {
            int sure = Yp.KbsSure(app);
            if (k.Metin("kbs_giris_durumu") == "bekliyor")
            {
                return string.CompareOrdinal(Yp.SaatEkle(k["giris_zamani"], sure), Yp.Simdi()) < 0 ? "kirmizi" : "sari";
            }

            if (k.Metin("kbs_cikis_durumu") == "bekliyor")
            {
                return string.CompareOrdinal(Yp.SaatEkle(k["cikis_zamani"], sure), Yp.Simdi()) < 0 ? "kirmizi" : "sari";
            }

            // With nothing pending, a closed placement (one with an exit time) is grey and an open
            // one has no colour.
            return Yp.M(k["cikis_zamani"]).Length > 0 ? "gri" : null;
        });

        // ---------------------------------------------------------- izin
        d.KaydetOnce("izin", (k, eski, app, kalemler) => Yp.IzinOnce(k, eski, app));
        d.ListeKosul("izin", app => Yp.Erisim(app, "ogrenci_id"));
        d.SatirRengi("izin", (k, app) => k.Metin("durum") switch
        {
            "gecikti" => "kirmizi",
            "talep" => "sari",
            "disarida" => "mavi",
            "iptal" or "reddedildi" => "gri",
            _ => null,
        });

        // ---------------------------------------------------------- giris_cikis
        d.KaydetOnce("giris_cikis", (k, eski, app, kalemler) => Yp.HareketOnce(k, eski, app));
        d.KaydetSonra("giris_cikis", (k, eski, app, kalemler) => Yp.HareketSonra(k, eski, app));
        d.ListeKosul("giris_cikis", app => Yp.Erisim(app, "ogrenci_id"));
        // Night exits without permission and blacklist hits are red; late returns and
        // after-closing movements are yellow.
        d.SatirRengi("giris_cikis", (k, app) => k.Metin("uyari") switch
        {
            "izinsiz_gece_cikisi" or "kara_liste" => "kirmizi",
            "kapanis_sonrasi" or "izin_donus_gecikmesi" => "sari",
            _ => null,
        });

        // ---------------------------------------------------------- yoklama
        d.KaydetOnce("yoklama", (k, eski, app, kalemler) => Yp.YoklamaOnce(k, eski, app, kalemler));
        d.KaydetSonra("yoklama", (k, eski, app, kalemler) => Yp.YoklamaSonra(k, eski, app));
        d.SilOnce("yoklama", (k, app) => Yp.YoklamaSilOnce(k, app));
        // An open roll call from an earlier day is red and today's open one yellow. A closed roll
        // call is blue when it recorded at least one absent student.
        d.SatirRengi("yoklama", (k, app) => k.Metin("durum") == "acik"
            ? string.CompareOrdinal(k.Metin("tarih"), Tr.Bugun()) < 0 ? "kirmizi" : "sari"
            : k.Tam("yok_sayisi") > 0 ? "mavi" : null);

        // ---------------------------------------------------------- disiplin
        d.KaydetOnce("disiplin", (k, eski, app, kalemler) => Yp.DisiplinOnce(k, eski, app));
        d.KaydetSonra("disiplin", (k, eski, app, kalemler) => Yp.DisiplinSonra(k, eski, app));
        d.ListeKosul("disiplin", app => Yp.Erisim(app, "ogrenci_id"));
        // A decided case whose parent has not been notified is red and takes priority over the
        // other states.
        d.SatirRengi("disiplin", (k, app) => k.Metin("durum") == "karar_verildi" && !k.Bool("veli_bildirildi") ? "kirmizi"
            : k.Metin("durum") == "taslak" ? "sari" : k.Metin("durum") == "kapandi" ? "gri" : null);

        // ---------------------------------------------------------- kapi_defteri
        d.KaydetOnce("kapi_defteri", (k, eski, app, kalemler) => Yp.KapiDefteriOnce(k, eski, app));
        d.ListeKosul("kapi_defteri", app => Yp.Erisim(app, "ogrenci_id"));
        // The arm with "when" must stay above the plain "teslim_bekliyor" arm, or it would never
        // match. An item under 3 days old is yellow and an older one red. An "iceride" item is
        // yellow while its KBS report is pending and blue once it is not.
        d.SatirRengi("kapi_defteri", (k, app) => k.Metin("durum") switch
        {
            "teslim_bekliyor" when Yp.GunFark(k["giris_zamani"], Tr.Bugun()) < 3 => "sari",
            "teslim_bekliyor" => "kirmizi",
            "iceride" when k.Metin("kbs_durumu") == "bekliyor" => "sari",
            "iceride" => "mavi",
            "cikti" or "teslim_edildi" or "iade" => "gri",
            _ => null,
        });

        // ---------------------------------------------------------- talep_ariza
        d.Sanal("talep_ariza", "sure_saat", (k, app) => Yp.SureSaat(k));
        d.Sanal("talep_ariza", "sla_saat", (k, app) => Yp.SlaSaat(app, k.Metin("oncelik")));
        // The SLA breach flag is stored as 1 or 0. The row colour below calls Yp.SlaAsildi
        // directly rather than reading this field.
        d.Sanal("talep_ariza", "sla_asimi", (k, app) => Yp.SlaAsildi(app, k) ? 1 : 0);
        d.KaydetOnce("talep_ariza", (k, eski, app, kalemler) => Yp.TalepOnce(k, eski, app));
        d.KaydetSonra("talep_ariza", (k, eski, app, kalemler) => Yp.TalepSonra(k, eski, app));
        // Users with the role "teknik" see only requests whose "atanan" column matches the
        // ":kullanici" value. Every other role gets the usual per-student filter.
        d.ListeKosul("talep_ariza", app => Yp.Rol(app) == "teknik"
            ? new Kosul { ["atanan"] = ":kullanici" }
            : Yp.Erisim(app, "ogrenci_id"));
        // An SLA breach is red whatever the status. Among the rest, an urgent request still open
        // is yellow and a finished or cancelled one grey.
        d.SatirRengi("talep_ariza", (k, app) => Yp.SlaAsildi(app, k) ? "kirmizi"
            : k.Metin("oncelik") == "acil" && k.Metin("durum") is not ("tamamlandi" or "iptal") ? "sari"
            : k.Metin("durum") is "tamamlandi" or "iptal" ? "gri" : null);

        // ---------------------------------------------------------- aksiyonlar
        d.IslemAdi("toplu_yeniden_kayit", "Toplu yeniden kayıt");
        d.IslemAdi("kvkk_anonim", "KVKK anonimleştirme");

        // ---------------------------------------------------------- panolar
        d.PanoOzel(1, YpArayuz.PanoDoluluk);
        d.PanoOzel(2, YpArayuz.PanoYurt);
        d.PanoOzel(3, YpArayuz.PanoYoklama);
        d.PanoOzel(4, YpArayuz.PanoGecikenler);
        d.PanoOzel(7, YpArayuz.PanoKbs);
        d.PanoOzel(10, YpArayuz.PanoYaslandirma);
        d.PanoOzel(12, YpArayuz.PanoGelecekDonem);
        d.PanoOzel(13, YpArayuz.PanoAriza);
        d.PanoOzel(15, YpArayuz.PanoBelgeler);
        d.PanoOzel(16, YpArayuz.PanoDepozito);
        d.PanoOzel(17, YpArayuz.PanoVeli);

        // ---------------------------------------------------------- raporlar
        d.Rapor("doluluk-raporu", YpRaporlar.DolulukRaporu);
        d.Rapor("donem-gelir", YpRaporlar.DonemGelir);
        d.Rapor("yaslandirma", YpRaporlar.Yaslandirma);
        d.Rapor("kasa", YpRaporlar.Kasa);
        d.Rapor("depozito", YpRaporlar.Depozito);
        d.Rapor("devamsizlik", YpRaporlar.Devamsizlik);
        d.Rapor("izin-raporu", YpRaporlar.IzinRaporu);
        d.Rapor("kbs-uyum", YpRaporlar.KbsUyum);
        d.Rapor("ariza-performans", YpRaporlar.ArizaPerformans);
        d.Rapor("disiplin-ozeti", YpRaporlar.DisiplinOzeti);
        d.Rapor("yeniden-kayit", YpRaporlar.YenidenKayit);

        // ---------------------------------------------------------- belgeler
        d.BelgeKosulu("ilisik-kesme", (k, app) => k.Metin("durum") is "feshedildi" or "tamamlandi");
        d.BelgeKosulu("makbuz", (k, app) => !k.Bool("iptal"));
        // A card needs a non-empty card code and a student state of active, reserved or
        // blacklisted.
        d.BelgeKosulu("yurt-karti", (k, app) => k.Metin("kart_kodu").Length > 0
            && k.Metin("durum") is "aktif" or "rezerve" or "kara_liste");
        d.BelgeKosulu("barinma-belgesi", (k, app) => k.Metin("durum") == "aktif");
        // A leave document needs dormitory approval and a request that has not since been
        // cancelled or rejected.
        d.BelgeKosulu("izin-belgesi", (k, app) => k.Metin("yurt_onay_durumu") == "onaylandi"
            && k.Metin("durum") is not ("iptal" or "reddedildi"));
        d.BelgeYaz("barinma-sozlesmesi", YpBelgeler.BarinmaSozlesmesi);
        d.BelgeYaz("odeme-plani", YpBelgeler.OdemePlani);
        d.BelgeYaz("ilisik-kesme", YpBelgeler.IlisikKesme);
        d.BelgeYaz("makbuz", YpBelgeler.Makbuz);
        d.BelgeYaz("hesap-ekstresi", YpBelgeler.HesapEkstresi);
        d.BelgeYaz("kvkk-formu", YpBelgeler.KvkkFormu);
        d.BelgeYaz("yurt-karti", YpBelgeler.YurtKarti);
        d.BelgeYaz("barinma-belgesi", YpBelgeler.BarinmaBelgesi);
        d.BelgeYaz("yurt-kartlari", YpBelgeler.YurtKartlari);
        d.BelgeYaz("kbs-konaklayan", YpBelgeler.KbsKonaklayan);
        d.BelgeYaz("teslim-tutanagi", YpBelgeler.TeslimTutanagi);
        d.BelgeYaz("izin-belgesi", YpBelgeler.IzinBelgesi);
        d.BelgeYaz("yoklama-cizelgesi", YpBelgeler.YoklamaCizelgesi);
        d.BelgeYaz("disiplin-tutanagi", YpBelgeler.DisiplinTutanagi);
        d.BelgeYaz("ariza-is-emri", YpBelgeler.ArizaIsEmri);

        // ---------------------------------------------------------- ozel ekranlar
        d.Sayfa("doluluk", DolulukSayfasi.Ciz);
        d.Sayfa("kapi", KapiSayfasi.Ciz);
        d.Sayfa("yoklama-al", YoklamaAlSayfasi.Ciz);
        d.Sayfa("kbs", KbsSayfasi.Ciz);
        d.Sayfa("veli-paneli", VeliPaneliSayfasi.Ciz);
        d.Sayfa("kvkk", KvkkSayfasi.Ciz);

        // ---------------------------------------------------------- demo
        d.Demo(YpDemo.Yukle);

        // ---------------------------------------------------------- otomatik testler
        YpTestler.Kaydet(d);
    }

    /// <summary>
    /// Each scenario is yielded only when the data it needs exists. The three scenarios that take
    /// no record (re-registration tab, door log tab and ageing report) are always yielded.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        var bugun = Tr.Bugun();
        // The bed map is built for today; the first empty bed and the first occupied bed both come
        // from it.
        var harita = Yp.YatakHaritasi(app, bugun);
        // With no empty bed, FirstOrDefault returns a default pair whose Key is 0, so the "> 0"
        // check below skips the scenario.
        var bosYatak = harita.FirstOrDefault(x => x.Value.Durum == "bos").Key;
        // The wizard scenario gets the pre-registered student with the lowest id, or 0 when there
        // is none.
        var onKayitli = app.Listele("ogrenci", new Kosul { ["durum"] = "on_kayit" }, "id ASC", 1).FirstOrDefault();
        if (bosYatak > 0)
        {
            yield return new EkranSenaryosu("sayfa-doluluk-sihirbaz", "s:doluluk", new { yatak = bosYatak, ogrenci = onKayitli?.Id ?? 0L });
        }

        var doluYatak = harita.FirstOrDefault(x => x.Value.Durum == "dolu").Key;
        if (doluYatak > 0)
        {
            yield return new EkranSenaryosu("sayfa-doluluk-dolu-yatak", "s:doluluk", new { yatak = doluYatak });
        }

        yield return new EkranSenaryosu("sayfa-doluluk-yeniden-kayit", "s:doluluk", new { sekme = "yeniden" });

        // Today's newest roll call is preferred. Without one, the roll call with the latest date
        // is used.
        var sonYoklama = app.Listele("yoklama", new Kosul { ["tarih"] = bugun }, "id DESC", 1).FirstOrDefault()
            ?? app.Listele("yoklama", new Kosul(), "tarih DESC", 1).FirstOrDefault();
        if (sonYoklama is not null)
        {
            yield return new EkranSenaryosu("sayfa-yoklama-al-liste", "s:yoklama-al", new { id = sonYoklama.Id });
        }

        // Only closed roll calls that recorded at least one absence are picked.
        var kapanmis = app.Listele("yoklama", new Kosul { ["durum"] = "kapandi", ["yok_sayisi >"] = 0 }, "tarih DESC", 1).FirstOrDefault();
        if (kapanmis is not null)
        {
            yield return new EkranSenaryosu("sayfa-yoklama-al-kapandi", "s:yoklama-al", new { id = kapanmis.Id });
        }

        // The newest door movement whose warning is anything other than "yok" is picked.
        var hareketUyari = app.Listele("giris_cikis", new Kosul { ["uyari !="] = "yok" }, "zaman DESC", 1).FirstOrDefault();
        if (hareketUyari is not null)
        {
            yield return new EkranSenaryosu("sayfa-kapi-uyari", "s:kapi", new { son = hareketUyari.Id });
        }

        yield return new EkranSenaryosu("sayfa-kapi-defter", "s:kapi", new { sekme = "defter" });

        var kbsBekleyen = Yp.KbsBekleyenler(app).FirstOrDefault();
        if (kbsBekleyen is not null)
        {
            // The selection key joins entity, type and record id with colons.
            yield return new EkranSenaryosu("sayfa-kbs-alanlar", "s:kbs", new { sec = kbsBekleyen.Varlik + ":" + kbsBekleyen.Tur + ":" + kbsBekleyen.Kayit.Id });
        }

        // Uses the first student whose parent row has a linked user account; the "> 0" check skips
        // the scenario when no such id comes back.
        var veliliOgrenci = app.Db.DegerTam("SELECT `ogrenci_id` FROM `veli` WHERE `kullanici_id` IS NOT NULL LIMIT 1");
        if (veliliOgrenci > 0)
        {
            yield return new EkranSenaryosu("sayfa-veli-paneli-ogrenci", "s:veli-paneli", new { ogrenci = veliliOgrenci });
        }

        yield return new EkranSenaryosu("rapor-yaslandirma-tam", "r:yaslandirma");
    }
}
