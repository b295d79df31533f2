/*
 * Drives bulk re-enrolment between two terms chosen on the page, falling back to the active/next
 * term or to the ends of the term list. Changing either selector navigates again with that one
 * parameter, and the page is redrawn around it. A candidate table with one checkbox per student
 * feeds the generate button. That button confirms, calls TopluYenidenKayit inside Dene, then
 * announces the change and refreshes.
 */
using CY.Arayuz;
using CY.Veri;

namespace YurtPusula;

/// <summary>
/// Toplu yeniden kayıt: kaynak dönemde aktif sözleşmesi olan öğrenciler için
/// hedef dönemde taslak sözleşme üretir (yatak rezerve, tarife hedef dönemden).
/// </summary>
public static class TopluYenidenKayitSayfasi
{
    public static System.Windows.UIElement Ciz(Uygulama app, SayfaBaglami b)
    {
        // Sorted by start date descending, so donemler[0] has the latest start and donemler[^1]
        // the earliest.
        var donemler = app.Listele("donem", new Kosul(), "baslangic DESC");
        // Needs two terms to pick a distinct source and target; the add-term button redraws only
        // if a record was actually created.
        if (donemler.Count < 2)
            return Ui.Kart(Ui.Bos("Toplu yeniden kayıt için en az iki dönem tanımlı olmalı (kaynak ve hedef).", "takvim",
                Ui.Buton("Dönem ekle", "ana", "ekle", () => { if (Gezgin.YeniKayit("donem") is not null) b.Yenile(); })));
        // The source defaults to the active term, otherwise to the earliest-starting term; the
        // target defaults to the next term, otherwise to the latest-starting one.
        long kaynak = Tam("kaynak", Yp.AktifDonem(app)?.Id ?? donemler[^1].Id);
        long hedef = Tam("hedef", Yp.GelecekDonem(app)?.Id ?? donemler[0].Id);
        var ogeler = donemler.Select(d => new SecimOgesi(d.Id.ToString(Yp.Inv), d.Metin("ad"))).ToList();
        var kSecim = Ui.Secim("Kaynak dönem", ogeler, kaynak.ToString(Yp.Inv));
        var hSecim = Ui.Secim("Hedef dönem", ogeler, hedef.ToString(Yp.Inv));
        // Each selector passes only its own key to DolulukSayfasi.Git, and Tam reads the value
        // back on the redraw.
        kSecim.Degisti += (_, _) => DolulukSayfasi.Git(b, ("kaynak", kSecim.SeciliDeger)); hSecim.Degisti += (_, _) => DolulukSayfasi.Git(b, ("hedef", hSecim.SeciliDeger));

        // These three values feed the first three tiles; the rate is shown after "%" with one
        // decimal place.
        var (aday, yapan, oran) = Yp.YenidenKayitOrani(app, kaynak, hedef);
        var adaylar = Yp.YenidenKayitAdaylari(app, kaynak, hedef);
        // The target term supplies the name for the confirmation text and the start and end dates
        // for the bed check.
        var hedefDonem = donemler.First(d => d.Id == hedef);

        var secililer = new List<(System.Windows.Controls.CheckBox Kb, long Id)>();
        var satirlar = new List<object[]>();
        foreach (var a in adaylar)
        {
            // Students who already have a contract in the target term get an unchecked, disabled
            // box, so they are shown but cannot be selected.
            var kb = new System.Windows.Controls.CheckBox { IsChecked = !a.HedefteVar, IsEnabled = !a.HedefteVar, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            secililer.Add((kb, a.Ogrenci.Id));
            // Öğrencinin mevcut yatağı hedef dönemde boş mu?
            bool bos = Yp.DonemdeYatakBos(app, a.Sozlesme.Tam("yatak_id"), hedefDonem.Metin("baslangic"), hedefDonem.Metin("bitis"), a.Ogrenci.Id);
            // The badge is green if a target contract exists, otherwise blue if the same bed is
            // free in the target dates, otherwise orange.
            satirlar.Add(new object[] { kb, a.Ogrenci.Metin("ad") + " " + a.Ogrenci.Metin("soyad"),
                app.GorunumAdi("yatak", a.Sozlesme.Tam("yatak_id")), Tr.TarihBicim(a.Sozlesme["bitis"]),
                a.HedefteVar ? Ui.Rozet("Hedefte sözleşmesi var", "yesil")
                    : bos ? Ui.Rozet("Aynı yatak boş", "mavi") : Ui.Rozet("Yatak dolu — öneri yapılır", "turuncu") });
        }
        // Write permission only enables the generate button and picks the hint text; the table is
        // shown regardless.
        var yazYetki = app.Kimlik.Izin("sozlesme", "yaz");
        var uret = Ui.Buton("Seçilenler için taslak sözleşme üret", "ana", "yenile", () =>
        {
            // Requiring both checked and enabled keeps locked rows out, even if their state was
            // changed some other way.
            var idler = secililer.Where(s => s.Kb.IsChecked == true && s.Kb.IsEnabled).Select(s => s.Id).ToList();
            if (idler.Count == 0) { app.Bildir("uyari", "Öğrenci seçin."); return; }
            if (!Ileti.Sor(idler.Count.ToString(Yp.Inv) + " öğrenci için " + hedefDonem.Metin("ad") + " döneminde taslak sözleşme üretilecek (yatak rezerve edilir, ücret yeni tarifeden). Devam edilsin mi?",
                "Toplu yeniden kayıt", "Üret", "Vazgeç")) return;
            // Starts at zero with an empty message list, so nothing stale is reported if Dene
            // fails; on success Item1 is the created count and the first four messages are
            // appended.
            var sonuc = (0, new List<string>());
            if (KayitIslemleri.Dene(app, () => sonuc = Yp.TopluYenidenKayit(app, kaynak, hedef, idler)))
            { KayitIslemleri.Duyur("sozlesme"); app.Bildir(sonuc.Item1 > 0 ? "basari" : "uyari", sonuc.Item1.ToString(Yp.Inv) + " taslak sözleşme üretildi." + (sonuc.Item2.Count > 0 ? " " + string.Join(" ", sonuc.Item2.Take(4)) : "")); b.Yenile(); }
        });
        uret.IsEnabled = yazYetki;
        // Touches only enabled boxes, so students already in the target term stay unchecked.
        var hepsi = Ui.Buton("Tümünü seç", "hayalet", "tik", () => { foreach (var s in secililer.Where(s => s.Kb.IsEnabled)) s.Kb.IsChecked = true; });

        return Ui.Dikey(16,
            Ui.Kart(Ui.Form((kSecim, AlanGenisligi.Yarim), (hSecim, AlanGenisligi.Yarim))),
            Ui.DengeliIzgara(new[]
            {
                Ui.Istatistik("Kaynak dönem öğrencisi", aday.ToString(Yp.Inv), "kullanicilar", "mavi"),
                Ui.Istatistik("Yeniden kayıt yapan", yapan.ToString(Yp.Inv), "onay", "yesil", "İmzalı sözleşmesi olan"),
                Ui.Istatistik("Yeniden kayıt oranı", "%" + Tr.SayiKisa(oran, 1), "yenile", "mor"),
                Ui.Istatistik("Aday", adaylar.Count(a => !a.HedefteVar).ToString(Yp.Inv), "kullanici_ekle", "sari", "Hedefte sözleşmesi olmayan")
            }, hucreTaban: 200),
            Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("", Genislik: "34"), new TabloSutunu("Öğrenci", Genislik: "1.4*"), new TabloSutunu("Mevcut yatak"), new TabloSutunu("Sözleşme bitişi"), new TabloSutunu("Hedef dönem") }, satirlar, null, null, "Kaynak dönemde aktif sözleşmeli öğrenci yok."), "Adaylar", Ui.Yatay(6, hepsi, uret)),
            Ui.Ipucu(yazYetki ? "Taslak sözleşmeler yatağı rezerve eder; veliyle görüşüp imzalayınca ödeme planı üretilir." : "Taslak üretmek için sözleşme yazma yetkisi gerekir.")
        );

        // Returns the page parameter only if it matches a loaded term id; for example, a leftover
        // id such as 99 that is missing from donemler falls back to vars.
        long Tam(string ad, long vars)
        {
            long x = DolulukSayfasi.Tam(b, ad);
            return donemler.Any(d => d.Id == x) ? x : vars;
        }
    }
}
