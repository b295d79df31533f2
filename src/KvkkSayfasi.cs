/*
 * Builds a KVKK status page from four checks: students due for anonymisation, active or reserved
 * students with no disclosure date, students who have a health record but no explicit-consent
 * flag, and a count of active students' parents whose portal is on but who have no linked user.
 * The results become four stat tiles, a table of anonymisation candidates and two side-by-side
 * tables. Every query runs again each time the page is drawn.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace YurtPusula;

/// <summary>
/// KVKK: anonimleştirme, aydınlatma/rıza uyarıları, veli paneli hesap denetimi
/// ve sağlık verisi görünürlüğü bilgilendirmesi.
/// </summary>
public static class KvkkSayfasi
{
    /// <summary>
    /// Returns the finished layout; the page context b is used only to redraw the page after a
    /// successful anonymisation.
    /// </summary>
    public static object? Ciz(Uygulama app, SayfaBaglami b)
    {
        // This flag controls only whether each candidate row gets an anonymise button; every table
        // and tile is built for any caller.
        bool yetkili = Yp.Sistem(app) || Yp.Rol(app) == "yurt_muduru";
        // The list is fetched once and used for both the table rows and the count tile, so the two
        // always match.
        var aday = Yp.AnonimlestirilecekOgrenciler(app);
        // Reads the sector setting with a default of 2; here it only appears in the first tile's
        // subtitle and does not filter the candidates.
        long saklama = app.SektorAyarTam("saklama_yil", 2);

        // Each row has four cells to match the four table columns; when the caller is not
        // authorised, the last cell is null and that column stays empty.
        var adaySatirlari = aday.Select(o => new object?[]
        {
            o.Metin("ad") + " " + o.Metin("soyad"), o.Metin("ogrenci_no"),
            Tr.TarihBicim(o["ayrilis_tarihi"]),
            yetkili ? Ui.Buton("Anonimleştir", "tehlike", "kilit", () =>
            {
                // Declining the confirmation returns before anything is changed.
                if (!Ileti.Sor(o.Metin("ad") + " " + o.Metin("soyad") + " kaydındaki kişisel veriler (kimlik, iletişim, aile, sağlık, fotoğraf) kalıcı olarak silinecek; tahsilat, sözleşme tutarları ve KBS kayıtları korunur. Emin misiniz?",
                    "Anonimleştir", "Anonimleştir", "Vazgeç")) return;
                // Only when Dene reports success is the "ogrenci" change announced, a success
                // notice shown and the page redrawn, so the candidate table is rebuilt from fresh
                // data.
                if (KayitIslemleri.Dene(app, () => Yp.Anonimlestir(app, o.Id)))
                { KayitIslemleri.Duyur("ogrenci", 0); app.Bildir("basari", "Kayıt anonimleştirildi."); b.Yenile(); }
            }) : null
        }).ToList();

        // Filters on status aktif or rezerve with a null disclosure date, sorted by first name;
        // each row's button prints the kvkk-formu document for that student.
        var aydinlatmasiz = app.Listele("ogrenci", new Kosul { ["durum"] = new[] { "aktif", "rezerve" }, ["kvkk_aydinlatma_tarihi"] = null }, "ad ASC")
            .Select(o => new object?[] { o.Metin("ad") + " " + o.Metin("soyad"), app.Goster("ogrenci", "durum", o["durum"]),
                Ui.Buton("KVKK formu", "hayalet", "pdf", () => Gezgin.Yazdir("ogrenci", o.Id, "kvkk-formu")) }).ToList();
        // Sağlık kaydı olup açık rızası işaretsiz öğrenciler
        var rizaEksik = app.Db.Satirlar("SELECT DISTINCT g.`id`, g.`ad`, g.`soyad` FROM `ogrenci` g JOIN `saglik` s ON s.`ogrenci_id` = g.`id` WHERE COALESCE(g.`kvkk_acik_riza`,0) = 0")
            .Select(r => new object?[] { r.Metin("ad") + " " + r.Metin("soyad"), "Sağlık kaydı var, öğrenci kartında açık rıza işaretli değil" }).ToList();
        // Veli portalı açık olup portal kullanıcısı bağlanmamış aktif öğrenci velileri
        long portalBagsiz = app.Db.DegerTam("SELECT COUNT(*) FROM `veli` v JOIN `ogrenci` g ON g.`id` = v.`ogrenci_id` WHERE g.`durum` = 'aktif' AND v.`portal_aktif` = 1 AND v.`kullanici_id` IS NULL");

        // Tiles turn grey when their count is zero, except the parent-portal tile, which is always
        // blue; the consent table uses plain string headers because it has no button column.
        return Ui.Dikey(16,
            Ui.DengeliIzgara(new[]
            {
                Ui.Istatistik("Anonimleştirilecek", aday.Count.ToString(Yp.Inv), "kilit", aday.Count > 0 ? "kirmizi" : "gri",
                    "Saklama süresi: " + saklama.ToString(Yp.Inv) + " yıl"),
                Ui.Istatistik("Aydınlatma eksik", aydinlatmasiz.Count.ToString(Yp.Inv), "belge", aydinlatmasiz.Count > 0 ? "turuncu" : "gri"),
                Ui.Istatistik("Rıza işareti eksik", rizaEksik.Count.ToString(Yp.Inv), "saglik", rizaEksik.Count > 0 ? "sari" : "gri"),
                Ui.Istatistik("Paneli açık, hesabı yok", portalBagsiz.ToString(Yp.Inv), "kullanicilar", "mavi", "Veli kullanıcısı bağlanmalı")
            }, hucreTaban: 200),
            Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Öğrenci", Genislik: "1.5*"), new TabloSutunu("No"), new TabloSutunu("Ayrılış"), new TabloSutunu("") }, adaySatirlari, null, null, "Saklama süresi dolan ayrılmış öğrenci yok."), "Saklama süresi dolan ayrılmış öğrenciler"),
            Ui.Kolonlar(
                (Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Öğrenci"), new TabloSutunu("Durum"), new TabloSutunu("") }, aydinlatmasiz, null, null, "Eksik yok."), "Aydınlatma metni tarihi eksik"), 1),
                (Ui.Kart(Ui.Tablo(new[] { "Öğrenci", "Durum" }, rizaEksik, null, null, "Eksik yok."), "Sağlık verisi açık rızası"), 1)),
            Ui.Uyari("Sağlık verileri (özel nitelikli kişisel veri) yalnız yönetici ve yurt müdürü rollerinde görünür; güvenlik TCKN'yi maskeli görür ve ödeme bilgisine erişemez; veli ve öğrenci yalnızca kendi kayıtlarını görür. VERBİS kaydınızın güncel olduğunu yılda bir kontrol edin.", "bilgi", "KVKK katmanı")
        );
    }
}
