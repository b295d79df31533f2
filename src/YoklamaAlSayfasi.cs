/*
 * Builds the roll-call page: it either opens an existing roll call or shows a form that starts
 * one, and both views are rebuilt from stored data. Ciz picks the view from the "id" page
 * parameter. Baslat either reuses a roll call with the same date, type, building and floor or
 * saves a new one, then navigates to it by id. Liste shows one row per item, sorted by floor and
 * room number, with buttons that mark an item through Yp.YoklamaIsaretle. It also has a bulk mark,
 * closing, late-arrival processing and, once closed, a parent-notification table. Each successful
 * change calls b.Yenile, so counts and button states are always redrawn from the database rather
 * than patched in place.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace YurtPusula;

// "Tüm odaları kontrol et" akışı (gelenekteki yoklama defteri): bina/kat/tür/tarih seçilir → bir kez bu anın
// görüntüsü oluşturulur; her öğrenci hızlı düğmelerle işaretlenir. Aktif yerleşim + son kapı hareketi + onaylı izne göre
// önerilen durum. Aynı (bina,kat,tarih,tür) için ikinci yoklama YAPILAMAZ — var olan açılır. Kapatılınca kilitlenir ve
// "yok" bildirimleri kuyruğa düşer.
public static class YoklamaAlSayfasi
{
    /// <summary>
    /// Yp.IzinGecikmeTara runs on every render, before either view is built.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        Yp.IzinGecikmeTara(app);
        var id = DolulukSayfasi.Tam(b, "id");
        // A missing id (0) or an id whose record can no longer be found falls back to the start
        // form instead of failing.
        return id > 0 && app.Bul("yoklama", id) is { } y ? Liste(app, b, y) : Baslat(app, b);
    }

    private static object Baslat(Uygulama app, SayfaBaglami b)
    {
        var binalar = app.Listele("bina", new Kosul { ["aktif"] = 1 }, "ad ASC"); // kapatılmışa yeni yoklama çıkmaz
        if (binalar.Count == 0)
        {
            return Ui.Kart(Ui.Bos("Bina tanımlı değil.", "bina"));
        }
        var istenenBina = DolulukSayfasi.Tam(b, "bina");
        // A requested building is used only if it is among the active ones. For example, a bina
        // parameter pointing to a closed building falls back to the first active building by name.
        var bina = binalar.Any(x => x.Id == istenenBina) ? istenenBina : binalar[0].Id;
        var binaAlan = Ui.Secim("Bina", binalar.Select(x => new SecimOgesi(x.Id.ToString(Yp.Inv), x.Metin("ad"))).ToList(), bina.ToString(Yp.Inv));
        // The floor list comes from the distinct floors of the chosen building's rooms, so it must
        // be rebuilt whenever the building changes.
        var katlar = app.Db.KolonTam("SELECT DISTINCT `kat` FROM `oda` WHERE `bina_id` = ? ORDER BY `kat`", bina);
        // The empty value means "whole building". It is not numeric, so the save step stores kat
        // as null. Floor 0 is labelled as the ground floor.
        var katAlan = Ui.Secim("Kat", new[] { new SecimOgesi("", "Tüm bina") }
            .Concat(katlar.Select(k => new SecimOgesi(k.ToString(Yp.Inv), k == 0 ? "Zemin kat" : k.ToString(Yp.Inv) + ". kat"))).ToList(), Yp.M(b.Al("kat")));
        // Changing the building clears kat, because the selected floor may not exist in the new
        // building.
        binaAlan.Degisti += (_, _) => DolulukSayfasi.Git(b, ("bina", binaAlan.SeciliDeger), ("kat", null));
        var turAlan = Ui.Secim("Tür", app.Varlik("yoklama").Alanlar["tur"].Secenekler
            .Select(t => new SecimOgesi(t.Key, t.Value)).ToList(), Yp.M(b.Al("tur")).Length > 0 ? Yp.M(b.Al("tur")) : "aksam");
        var tarihAlan = Ui.Tarih("Tarih", Saat.Bugun);
        var yazabilir = app.Kimlik.Izin("yoklama", "yaz");
        var baslat = Ui.Buton("Yoklamayı başlat", "ana", "liste", () =>
        {
            // If no date is picked, today's date is used.
            var tarih = tarihAlan.Deger is { } secilen ? Yp.TarihMetni(secilen) : Tr.Bugun();
            var kayit = new Kayit { ["tarih"] = tarih, ["tur"] = turAlan.SeciliDeger ?? "aksam", ["bina_id"] = Cevir.Tam(binaAlan.SeciliDeger), ["kat"] = Cevir.SayisalMi(katAlan.SeciliDeger) ? Cevir.Tam(katAlan.SeciliDeger) : null };
            // The filter uses exactly the four values that would be saved, so the lookup matches
            // the key of a new record.
            var filtre = new Kosul { ["tarih"] = tarih, ["tur"] = kayit["tur"], ["bina_id"] = kayit["bina_id"], ["kat"] = kayit["kat"] };
            // Only the newest match (highest id) is taken. If it exists, the page navigates to it
            // and nothing is saved.
            var mevcut = app.Listele("yoklama", filtre, "id DESC", 1).FirstOrDefault();
            if (mevcut is not null)
            {
                DolulukSayfasi.Git(b, ("id", mevcut.Id)); // aynı bina/kat/tarih/tür → var olan açılır

                return;
            }
            long yeni = 0;
            // yeni is filled inside the lambda. Navigation happens only when KayitIslemleri.Dene
            // reports success.
            if (KayitIslemleri.Dene(app, () => yeni = app.Kaydet("yoklama", kayit)))
            {
                KayitIslemleri.Duyur("yoklama");
                DolulukSayfasi.Git(b, ("id", yeni));
            }
        });
        // Users without write permission still see the form, but the start button is disabled.
        baslat.IsEnabled = yazabilir;
        // Lists roll calls dated from yesterday onward, newest first, capped at 20. A row click
        // opens that roll call by id.
        var sonYoklamalar = app.Listele("yoklama", new Kosul { ["tarih >="] = Tr.TarihEkle(Tr.Bugun(), -1, "day") }, "tarih DESC, id DESC", 20);
        var tablo = sonYoklamalar.Select(x => (object[])[
            x.Metin("yoklama_no"), Tr.TarihBicim(x["tarih"]),
            app.GorunumAdi("bina", x.Tam("bina_id")) + (Cevir.NullVeyaBos(x["kat"]) ? "" : " · " + x.Tam("kat").ToString(Yp.Inv) + ". kat"),
            app.Goster("yoklama", "tur", x["tur"]),
            "Var " + x.Tam("var_sayisi").ToString(Yp.Inv) + " · Yok " + x.Tam("yok_sayisi").ToString(Yp.Inv) + " · Belirsiz " + x.Tam("belirsiz_sayisi").ToString(Yp.Inv), Ui.SecimRozeti(app, "yoklama", "durum", x["durum"])
        ]).ToList();
        return new SayfaIcerigi(Ui.Dikey(16,
            Ui.Kart(Ui.Dikey(12, Ui.Form((binaAlan, AlanGenisligi.Yarim), (katAlan, AlanGenisligi.Yarim), (turAlan, AlanGenisligi.Yarim), (tarihAlan, AlanGenisligi.Yarim)), baslat, Ui.Ipucu("Liste kapsamdaki yerleşik öğrencilerle, son kapı hareketi ve onaylı izinlere göre önerilerle oluşur; aynı bina / kat / tarih / tür için ikinci yoklama açılmaz.")),
                "Yeni yoklama"),
            Ui.Kart(Ui.Tablo([new TabloSutunu("Yoklama", false, "Auto", 0, false), new TabloSutunu("Tarih", false, "Auto", 0, false), "Bina / kat", new TabloSutunu("Tür", false, "Auto", 0, false), "Sayım", new TabloSutunu("Durum", false, "Auto", 0, false)], tablo, null, i => DolulukSayfasi.Git(b, ("id", sonYoklamalar[i].Id)), "Dün ve bugün yoklama yok."),
                "Dün ve bugünün yoklamaları")), "Akşam yoklaması");
    }

    private static object Liste(Uygulama app, SayfaBaglami b, Kayit y)
    {
        var id = y.Id;
        var kapali = y.Metin("durum") == "kapandi";
        var yazabilir = app.Kimlik.Izin("yoklama", "yaz");
        var kalemler = app.Kalemler("yoklama", id);
        // All rooms are loaded once into a dictionary keyed by id, which feeds both the sort and
        // the room column. An item whose room is not found sorts as floor 0 with an empty room
        // number and shows "—".
        var odalar = app.Db.Satirlar("SELECT `id`, `oda_no`, `kat` FROM `oda`").ToDictionary(o => o.Id);
        // Room numbers compare ordinally, character by character, so "10" sorts before "9" because
        // '1' < '9'.
        kalemler = kalemler.OrderBy(k => odalar.TryGetValue(k.Tam("oda_id"), out var o) ? o.Tam("kat") : 0).ThenBy(k => odalar.TryGetValue(k.Tam("oda_id"), out var o) ? o.Metin("oda_no") : "", StringComparer.Ordinal).ToList();

        var tablo = new List<object[]>();
        foreach (var k in kalemler)
        {
            // An empty status is treated as "belirsiz". The same rule is repeated in the counts
            // and the bulk action below.
            var durum = k.Metin("durum").Length == 0 ? "belirsiz" : k.Metin("durum");

            // Düğmeler: açıkken [var / yok / izinli / raporlu / geç geldi]; kapandıysa yalnız "yok" olana geç geldi.
            var hizli = new WrapPanel();
            // In a closed roll call, only rows marked "yok" get a button, and it only offers
            // "gec_geldi". All other closed rows have no buttons.
            string[] secenekler = kapali ? (durum == "yok" ? ["gec_geldi"] : []) : ["var", "yok", "izinli", "raporlu", "gec_geldi"];
            foreach (var s in secenekler)
            {
                // The current status is highlighted: "tehlike" style for "yok", "ana" for anything
                // else. Non-current options use "hayalet".
                var dugme = Ui.Buton(Yp.YoklamaDurum[s], s == durum ? (s == "yok" ? "tehlike" : "ana") : "hayalet", null, () => Kalem(k.Id, s));
                dugme.Margin = new Thickness(0, 0, 4, 0);
                dugme.IsEnabled = yazabilir;
                hizli.Children.Add(dugme);
            }
            tablo.Add([
                Ui.IkiSatir(app.GorunumAdi("ogrenci", k.Tam("ogrenci_id")), k.Metin("aciklama").Length > 0 ? k.Metin("aciklama") : null),
                odalar.TryGetValue(k.Tam("oda_id"), out var o) ? o.Metin("oda_no") : "—",
                Ui.Rozet(Yp.YoklamaDurum.TryGetValue(k.Metin("sistem_onerisi"), out var od) ? od : "—", Yp.YoklamaRenk.TryGetValue(k.Metin("sistem_onerisi"), out var oneriRenk) ? oneriRenk : "gri"),
                Ui.Rozet(Yp.YoklamaDurum[durum] + (Yp.M(k["gelis_zamani"]).Length > 0 ? " " + Yp.M(k["gelis_zamani"]) : ""), Yp.YoklamaRenk[durum]),
                hizli
            ]);
        }
        // This count of unresolved items controls whether the close button is enabled. It is also
        // shown in the statistics instead of a stored field.
        var belirsiz = kalemler.Count(k => (k.Metin("durum").Length == 0 ? "belirsiz" : k.Metin("durum")) == "belirsiz");

        Action toplu = () =>
        {
            // The confirmation shows the count taken when the page was drawn.
            if (!Ileti.Sor(belirsiz.ToString(Yp.Inv) + " belirsiz öğrenci \"var\" olarak işaretlenecek. Odalar kontrol edildi mi?", "Toplu işaret", "Evet, var", "Vazgeç")) return;
            // All unresolved items are marked "var" inside one app.Db.Islem call. The page
            // refreshes only if the whole call succeeds.
            if (KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
            {
                foreach (var k in kalemler.Where(k => (k.Metin("durum").Length == 0 ? "belirsiz" : k.Metin("durum")) == "belirsiz")) Yp.YoklamaIsaretle(app, k.Id, "var", null, null);
            }))) b.Yenile();
        };
        var aksiyonlar = new List<UIElement>();
        if (!kapali && yazabilir)
        {
            var kapat = Ui.Buton("Yoklamayı kapat", "basari", "onay", () =>
            {
                if (!Ileti.Sor("Yoklama kapatılacak; sayımlar kilitlenir ve \"yok\" olanların velileri için bildirim kuyruğu oluşur. Devam edilsin mi?", "Yoklamayı kapat", "Kapat", "Vazgeç")) return;
                // Only the durum field of this roll call is saved, as "kapandi". The roll call is
                // then announced and the page is refreshed.
                if (KayitIslemleri.Dene(app, () => app.Kaydet("yoklama", new Kayit { ["durum"] = "kapandi" }, id)))
                {
                    KayitIslemleri.Duyur("yoklama");
                    app.Bildir("basari", "Yoklama kapandı.");
                    b.Yenile();
                }
            });
            // Closing is possible only when no item is unresolved, which matches the "must be 0"
            // hint on the statistic.
            kapat.IsEnabled = belirsiz == 0;
            aksiyonlar.Add(kapat);
            aksiyonlar.Add(Ui.Buton("Belirsizleri \"var\" yap", "hayalet", "tik", toplu));
        }
        if (kapali && yazabilir)
        {
            aksiyonlar.Add(Ui.Buton("Sonradan gelenleri işle", "hayalet", "yenile", () =>
            {
                var n = 0;
                // n is the number returned by Yp.YoklamaSonradanGelenler, and the info message
                // reports it.
                if (KayitIslemleri.Dene(app, () => n = Yp.YoklamaSonradanGelenler(app, id))) { app.Bildir("bilgi", n.ToString(Yp.Inv) + " öğrenci kapı okutmasına göre \"geç geldi\" yapıldı."); b.Yenile(); }
            }));
        }
        aksiyonlar.Add(Ui.Buton("Yoklama çizelgesi", "hayalet", "yazdir", () => Gezgin.Yazdir("yoklama", id, "yoklama-cizelgesi")));
        aksiyonlar.Add(Ui.Buton("Yeni yoklama", "hayalet", "geri", () =>
        {
            // Clearing the parameters removes id, so the next Ciz call shows the start form.
            b.Parametreler.Clear(); // bina/kat/tür/tarih seçimine dön
            b.Yenile();
        }));

        // The Var, Yok and İzinli figures come from the stored roll-call fields, while Belirsiz
        // comes from the locally counted items.
        var sayimlar = Ui.DengeliIzgara([
            Ui.Istatistik("Var", y.Tam("var_sayisi").ToString(Yp.Inv), "onay", "yesil"),
            Ui.Istatistik("Yok", y.Tam("yok_sayisi").ToString(Yp.Inv), "daire_carpi", y.Tam("yok_sayisi") > 0 ? "kirmizi" : "gri"),
            Ui.Istatistik("İzinli / raporlu", y.Tam("izinli_sayisi").ToString(Yp.Inv), "takvim", "mavi"),
            Ui.Istatistik("Belirsiz", belirsiz.ToString(Yp.Inv), "soru", belirsiz > 0 ? "sari" : "gri", kapali ? "Kapandı " + Tr.TarihSaatBicim(y["kapanis_zamani"]) : "Kapatmak için 0 olmalı")], 4, 16, 180);
        var govde = Ui.Dikey(16, sayimlar);
        if (kapali) govde.Children.Add(Ui.Uyari("Yoklama kapandı; satırlar kilitli. Sonradan gelen öğrenci kapı okutmasıyla ya da \"Geç geldi\" düğmesiyle işlenir.", "bilgi"));
        govde.Children.Add(Ui.Kart(Ui.Tablo([new TabloSutunu("Öğrenci", false, "1.4*", 0, false), new TabloSutunu("Oda", false, "Auto", 0, false), new TabloSutunu("Öneri", false, "Auto", 0, false), new TabloSutunu("Durum", false, "Auto", 0, false), new TabloSutunu("İşaretle", false, "Auto", 0, false)], tablo,
            null, null, "Kapsamda yerleşik öğrenci yok.", true, null, true), "Öğrenciler (" + kalemler.Count.ToString(Yp.Inv) + ")"));
        // Veli bildirimi gereken öğrenciler; WhatsApp için hazır mesaj açılır.
        if (kapali)
        {
            // Rows are items whose notification is queued or already sent and whose status is
            // "yok" or "gec_geldi".
            var bildirim = kalemler.Where(k => (k.Metin("veli_bildirim_durumu") is "kuyrukta" or "gonderildi") && k.Metin("durum") is "yok" or "gec_geldi").Select(k =>
            {
                var veli = Yp.BirincilVeli(app, k.Tam("ogrenci_id"));
                var ogrenci = app.GorunumAdi("ogrenci", k.Tam("ogrenci_id"));
                // A late arrival gets a message with its arrival time. An absence gets a message
                // with the planned roll-call time.
                var mesaj = k.Metin("durum") == "gec_geldi"
                    ? "Sayın " + (veli?.Metin("ad_soyad") ?? "Veli") + ", " + ogrenci + " " + Tr.TarihBicim(y["tarih"]) + " günü saat " + Yp.M(k["gelis_zamani"]) + " itibarıyla yurda giriş yapmıştır."
                    : "Sayın " + (veli?.Metin("ad_soyad") ?? "Veli") + ", " + ogrenci + " " + Tr.TarihBicim(y["tarih"]) + " " + Yp.M(y["planlanan_saat"]) + " yoklamasında yurtta bulunmamaktadır. Bilginize sunarız.";
                // Without a primary parent there is no WhatsApp link, and the row shows "—"
                // instead of a button.
                var wa = veli is null ? null : Yp.Wa(veli["telefon"], mesaj);
                // The button first opens the link, then sets this item's notification status to
                // "gonderildi", then refreshes.
                var kalemId = k.Id;
                return (object[])[
                    ogrenci,
                    veli is not null ? Ui.IkiSatir(veli.Metin("ad_soyad"), Tr.TelefonBicim(veli.Metin("telefon"))) : (object)"—",
                    Ui.SecimRozeti(app, "yoklama_kalem", "veli_bildirim_durumu", k["veli_bildirim_durumu"]),
                    wa is null ? (object)"—" : Ui.Buton("WhatsApp", "hayalet", "whatsapp", () => { Ileti.Baglanti(wa); app.Db.Guncelle("yoklama_kalem", new Kayit { ["veli_bildirim_durumu"] = "gonderildi" }, kalemId); b.Yenile(); })];
            }).ToList();
            govde.Children.Add(Ui.Kart(Ui.Tablo(["Öğrenci", "Veli", new TabloSutunu("Bildirim", false, "Auto", 0, false), new TabloSutunu("", false, "Auto", 0, false)], bildirim, null, null, "Bildirim gereken öğrenci yok."),
                "Veli bildirim kuyruğu", null, "E-posta ayarları hazırsa \"yok\" bildirimi kapanışta otomatik gönderilir; WhatsApp için hazır mesaj açılır."));
        }
        var iskelet = new SayfaIcerigi(govde,
            app.GorunumAdi("bina", y.Tam("bina_id")) + (Cevir.NullVeyaBos(y["kat"]) ? "" : " · " + y.Tam("kat").ToString(Yp.Inv) + ". kat") + " — " + app.Goster("yoklama", "tur", y["tur"]) + " yoklaması");
        // The subtitle joins the roll-call number, date, planned time and the name of the staff
        // member who took it.
        iskelet.AltBaslik = y.Metin("yoklama_no") + " · " + Tr.TarihBicim(y["tarih"]) + " " + Yp.M(y["planlanan_saat"]) + " · " + app.KullaniciAdi(y.TamVeyaNull("yapan_personel"));
        iskelet.Aksiyonlar.AddRange(aksiyonlar);
        return iskelet;

        // Marks one item. The roll call is announced and the page refreshed only when marking
        // succeeds, so a failed mark leaves the view unchanged.
        void Kalem(long kalemId, string durum)
        {
            if (KayitIslemleri.Dene(app, () => Yp.YoklamaIsaretle(app, kalemId, durum, null, null)))
            {
                KayitIslemleri.Duyur("yoklama");
                b.Yenile();
            }
        }
    }
}
