/*
 * Builds the report pages for running a dormitory. Each public report method reads its inputs from
 * a SayfaBaglami, queries the Uygulama's tables and its Db, and aggregates the rows in memory. It
 * returns one vertical stack of filter cards, stat tiles and tables. Date-ranged reports share
 * TarihAraligi and TarihFiltresi, which read and write the "bas" and "bit" parameters and then
 * call b.Yenile(); term-based reports do the same through DonemParam and DonemSecimi. The helpers
 * N, P and Yuzde format counts, money and percentages, and some buttons export rows or write
 * reminder dates back to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace YurtPusula;

/// <summary>
/// Yurt yönetimi raporları: doluluk, dönem geliri, alacak yaşlandırma, kasa, depozito, devamsızlık, izin, KBS uyumu, arıza, disiplin ve yeniden kayıt.
/// </summary>
public static class YpRaporlar
{
    /// <summary>
    /// Formats a count with Yp.Inv; counts in cells, tiles and footers go through this, while money
    /// goes through P.
    /// </summary>
    static string N(long x) => x.ToString(Yp.Inv);
    static string P(decimal x) => Tr.ParaBicim(x);
    /// <summary>
    /// Computes pay as a share of payda; a payda of zero or less shows 0 instead of dividing.
    /// Example: pay 3 and payda 8 pass 37.5 to Yp.Yuvarla with one decimal, and Tr.SayiKisa prints
    /// it after the "%".
    /// </summary>
    static string Yuzde(decimal pay, decimal payda) => "%" + Tr.SayiKisa(payda > 0 ? Yp.Yuvarla(pay / payda * 100, 1) : 0, 1);

    /// <summary>İki tarih parametresini bugünden geriye <paramref name="gunGeri"/> gün olarak varsayılanlar.</summary>
    public static (string Bas, string Bit) TarihAraligi(SayfaBaglami b, int gunGeri = 30)
    {
        // A missing or unparsable "bas" falls back to Tr.TarihEkle moving Tr.Bugun() back by
        // gunGeri days, so each report can pick its own default window (6, 30, 60, 90 or 180
        // days).
        var bas = Alan.TarihCoz(Yp.M(b.Al("bas"))) ?? Tr.TarihEkle(Tr.Bugun(), -gunGeri, "day");
        var bit = Alan.TarihCoz(Yp.M(b.Al("bit"))) ?? Tr.Bugun();
        // The dates are compared as strings in ordinal order. If the user entered them reversed
        // they are swapped, so callers get a pair whose first value does not sort after the
        // second.
        return string.CompareOrdinal(bit, bas) >= 0 ? (bas, bit) : (bit, bas);
    }

    /// <summary>
    /// Turns a date string back into a DateTime? for the date pickers, which need DateTime values
    /// rather than text.
    /// </summary>
    static DateTime? T(string s) => Cevir.Tarih(s);

    /// <summary>Başlangıç–bitiş tarih filtresi (parametreleri <c>bas</c>/<c>bit</c>) ve isteğe bağlı ekler.</summary>
    public static UIElement TarihFiltresi(SayfaBaglami b, string bas, string bit, params UIElement[] ekler)
    {
        // Both pickers start from the range currently in effect, so the filter shows what the
        // report was built with.
        var basGirdi = Ui.Tarih(null, T(bas));
        basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, T(bit));
        bitGirdi.Width = 150;
        var g = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            // A cleared picker has a null Deger, and the earlier text value is kept. Clearing a
            // picker therefore never empties the parameter; the next TarihAraligi call sees the
            // old date.
            b.Parametreler["bas"] = basGirdi.Deger is { } basTarih ? Yp.TarihMetni(basTarih) : bas;
            b.Parametreler["bit"] = bitGirdi.Deger is { } bitTarih ? Yp.TarihMetni(bitTarih) : bit;
            // Both parameters are written before b.Yenile(), so the refreshed report reads the new
            // pair through TarihAraligi in one step.
            b.Yenile();
        });
        var etiket = Ui.Yazi("Tarih aralığı");
        etiket.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        // Extra elements, such as the Excel export buttons, are appended after Göster on the same
        // wrapping row.
        return Satir([etiket, basGirdi, bitGirdi, g, .. ekler]);
    }

    /// <summary>Arayüz ögelerini boşluklu ve kayarak sığan tek satır olarak dizer (tarih satırı, dönem karşılaştırması vb.).</summary>
    public static WrapPanel Satir(params UIElement[] ogeler)
    {
        var panel = new WrapPanel();
        foreach (var oge in ogeler)
        {
            // Only FrameworkElement children receive the 0,4,10,4 margin, which overwrites any
            // margin they already had; other elements are added unchanged.
            if (oge is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 10, 4);
            panel.Children.Add(oge);
        }
        return panel;
    }

    /// <summary>
    /// Builds a dropdown of every "donem" row, newest baslangic first, with the id as text for the
    /// value. A secili of zero or less leaves nothing selected. Changing the selection writes the
    /// chosen value to the given parameter and refreshes at once, without a Göster button.
    /// </summary>
    static UIElement DonemSecimi(Uygulama app, SayfaBaglami b, string param, long secili, string etiket)
    {
        var liste = app.Listele("donem", new Kosul(), "baslangic DESC");
        var secim = Ui.Secim(null, liste.Select(d =>
            new SecimOgesi(d.Id.ToString(Yp.Inv), d.Metin("ad"))).ToList(),
            secili > 0 ? secili.ToString(Yp.Inv) : null);
        secim.Width = 260;
        secim.Degisti += delegate { b.Parametreler[param] = secim.SeciliDeger; b.Yenile(); };
        var etiketYazi = Ui.Yazi(etiket);
        etiketYazi.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        return Ui.Yatay(8, [etiketYazi, secim]);
    }

    /// <summary>
    /// Accepts the parameter only when it is numeric and a donem with that id exists. Otherwise it
    /// falls back to the default's Id, and to 0 when the default returns null; callers treat 0 as
    /// no term.
    /// </summary>
    static long DonemParam(Uygulama app, SayfaBaglami b, string ad, Func<Kayit?> varsayilan)
    {
        var s = Yp.M(b.Al(ad));
        if (Cevir.SayisalMi(s) && app.Bul("donem", Cevir.Tam(s)) != null) return Cevir.Tam(s);
        return varsayilan()?.Id ?? 0;
    }

    static UIElement Dagilim(string baslik, IEnumerable<(string Ad, long Sayi)> veri, string bos)
    {
        // Zero counts are dropped before the total is taken, so the Pay column adds up over the
        // visible rows only. Example: counts 6, 2 and 0 give rows 6 (%75) and 2 (%25) with a total
        // of 8. With a total of 0 no footer is shown and the table shows the bos message.
        var satirlar = veri.Where((x) => x.Sayi > 0).OrderByDescending((x) => x.Sayi).ToList();
        var toplam = satirlar.Sum((x) => x.Sayi);
        var sat = satirlar.Select((x) => (object[])[x.Ad, N(x.Sayi), Yuzde(x.Sayi, toplam)]).ToList();
        return Ui.Kart(Ui.Tablo([baslik, new TabloSutunu("Sayı", true), new TabloSutunu("Pay", true)], sat,
            toplam > 0 ? (object[])["Toplam", N(toplam), "%100"] : null, bosMesaj: bos), baslik);
    }

    public static object DolulukRaporu(Uygulama app, SayfaBaglami b)
    {
        // Without a "tarih" parameter the snapshot is taken at Tr.Bugun().
        var tarih = Alan.TarihCoz(Yp.M(b.Al("tarih"))) ?? Tr.Bugun();
        var harita = Yp.YatakHaritasi(app, tarih);
        var gruplar = new Dictionary<string, Dictionary<string, long>>(StringComparer.Ordinal);
        var grupBaslik = new Dictionary<string, (string Bina, string Ot)>(StringComparer.Ordinal);
        var ayrilacaklar = new List<object[]>();
        // Joins each bed to its room and building, sorted by building name and then room type.
        foreach (var r in app.Db.Satirlar("SELECT y.`id`, y.`yatak_kodu`, o.`oda_tipi`, b.`ad` AS bina FROM `yatak` y JOIN `oda` o ON o.`id` = y.`oda_id` JOIN `bina` b ON b.`id` = o.`bina_id` ORDER BY b.`ad`, o.`oda_tipi`"))
        {
            var hal = harita.TryGetValue(r.Id, out var h) ? h : new Yp.YatakHali("bos", null, null, null);
            // Groups beds by building name plus room type, joined with "|".
            var ad = r.Metin("bina") + "|" + r.Metin("oda_tipi");
            if (!gruplar.TryGetValue(ad, out var g))
            {
                // The counters start at zero for the five keys. A hal.Durum other than these keys
                // and "ayrilacak" would make the increment below throw KeyNotFoundException.
                g = new Dictionary<string, long> { ["toplam"] = 0, ["bakimda"] = 0, ["dolu"] = 0, ["rezerve"] = 0, ["bos"] = 0 };
                gruplar[ad] = g;
                grupBaslik[ad] = (r.Metin("bina"), r.Metin("oda_tipi"));
            }
            g["toplam"]++;
            // A bed about to be vacated still counts as occupied here; it is also listed
            // separately in ayrilacaklar.
            g[hal.Durum == "ayrilacak" ? "dolu" : hal.Durum]++;
            // The row holds the bed code, the student's display name ("—" when no student id) and
            // the contract end date from hal.Bitis.
            if (hal.Durum == "ayrilacak") ayrilacaklar.Add([r.Metin("yatak_kodu"), hal.OgrenciId is { } o ? app.GorunumAdi("ogrenci", o) : "—", Tr.TarihBicim(hal.Bitis)]);
        }
        var gen = new Dictionary<string, long> { ["toplam"] = 0, ["bakimda"] = 0, ["dolu"] = 0, ["rezerve"] = 0, ["bos"] = 0 };
        var sat = new List<object[]>();
        foreach (var (ad, g) in gruplar)
        {
            // The grand totals add each group's counters key by key; the keys are copied with
            // ToList before the values are assigned.
            foreach (var k in gen.Keys.ToList()) gen[k] += g[k];
            // The occupancy denominator excludes beds under maintenance. Example: 20 beds with 2
            // bakimda and 9 dolu give 9 / 18 = %50.
            var aktif = g["toplam"] - g["bakimda"];
            // The room type shows its label from Yp.OdaTipleri, or the raw code when there is no
            // label.
            sat.Add([grupBaslik[ad].Bina, Yp.OdaTipleri.TryGetValue(grupBaslik[ad].Ot, out var tad) ? tad : grupBaslik[ad].Ot,
                N(g["toplam"]), N(g["bakimda"]), N(g["dolu"]), N(g["rezerve"]), N(g["bos"]), Yuzde(g["dolu"], aktif)]);
        }
        // The overall rate uses the same rule as each group: occupied over total minus
        // maintenance.
        var toplamAktif = gen["toplam"] - gen["bakimda"];
        var tarihGirdi = Ui.Tarih(null, T(tarih));
        tarihGirdi.Width = 150;
        var filtreSatiri = Satir(
            Ui.Yazi("Tarih"),
            tarihGirdi,
            Ui.Buton("Göster", "ikincil", "filtre", () => { b.Parametreler["tarih"] = tarihGirdi.Deger is { } secilen ? Yp.TarihMetni(secilen) : tarih; b.Yenile(); }));
        return Ui.Dikey(16, [
            Ui.Kart(filtreSatiri, null),
            Ui.DengeliIzgara(new[]
            {
                Ui.Istatistik("Aktif yatak", N(toplamAktif), "yatak", "mavi", "Bakımda " + N(gen["bakimda"])),
                Ui.Istatistik("Dolu", N(gen["dolu"]), "kullanicilar", "gri"),
                Ui.Istatistik("Rezerve", N(gen["rezerve"]), "takvim", "sari"),
                Ui.Istatistik("Doluluk", Yuzde(gen["dolu"], toplamAktif), "pasta", "yesil", N(gen["bos"]) + " boş yatak"),
            }),
            Ui.Kart(Ui.Tablo(["Bina", "Oda tipi", new TabloSutunu("Toplam", true), new TabloSutunu("Bakımda", true), new TabloSutunu("Dolu", true), new TabloSutunu("Rezerve", true), new TabloSutunu("Boş", true), new TabloSutunu("Doluluk", true)],
                sat, ["Toplam", "", N(gen["toplam"]), N(gen["bakimda"]), N(gen["dolu"]), N(gen["rezerve"]), N(gen["bos"]), Yuzde(gen["dolu"], toplamAktif)], bosMesaj: "Kayıt bulunamadı.", satirSec: true),
                "Bina ve oda tipine göre (" + Tr.TarihBicim(tarih) + ")"),
            Ui.Kart(Ui.Tablo(["Yatak", "Öğrenci", "Sözleşme bitişi"], ayrilacaklar, bosMesaj: "30 gün içinde boşalacak yatak yok."), "30 gün içinde boşalacak yataklar"),
        ]);
    }

    public static object DonemGelir(Uygulama app, SayfaBaglami b)
    {
        // Uses the "donem" parameter when it names an existing term, otherwise Yp.AktifDonem.
        var donem = DonemParam(app, b, "donem", () => Yp.AktifDonem(app));
        var filtre = Ui.Kart(Satir(DonemSecimi(app, b, "donem", donem, "Dönem")));
        // With no term, only the selector and an empty-state card are returned and no contract
        // query runs.
        if (donem == 0) return Ui.Dikey(16, [filtre, Ui.Kart(Ui.Bos("Dönem tanımlı değil.", "takvim"))]);

        // Only contracts in the four listed statuses count; contracts in any other status stay out
        // of every figure.
        var sozlesmeler = app.Listele("sozlesme", new Kosul { ["donem_id"] = donem, ["durum"] = new[] { "imzalandi", "aktif", "feshedildi", "tamamlandi" } }, "id ASC");
        decimal liste = 0, erken = 0, kardes = 0, burs = 0, pesin = 0, ek = 0, net = 0, tahsil = 0, ay = 0;
        var kirilim = new Dictionary<string, (long Sayi, decimal Net, decimal Ay)>(StringComparer.Ordinal);
        foreach (var s in sozlesmeler)
        {
            liste += s.Ondalik("liste_ucreti");
            // Yp.HamIndirim(s) is the divisor for splitting the discount. The amount split is the
            // contract's indirim_tutari minus its separately approved ek_indirim_tutari.
            var ham = Yp.HamIndirim(s);
            var yuzdeTutar = s.Ondalik("indirim_tutari") - s.Ondalik("ek_indirim_tutari");
            // Each discount field receives yuzdeTutar times its share of ham. Example: yuzdeTutar
            // 1000 with ham 20, erken_kayit_ind 15 and kardes_ind 5 gives 750 and 250. A ham of
            // zero or less gives 0 for all four. Each share is rounded separately, so the parts
            // may differ from the whole by a few cents.
            decimal Pay(string t) => ham > 0 ? Yp.Yuvarla(yuzdeTutar * s.Ondalik(t) / ham, 2) : 0m;
            erken += Pay("erken_kayit_ind"); kardes += Pay("kardes_ind"); burs += Pay("burs_ind"); pesin += Pay("pesin_ind");
            ek += s.Ondalik("ek_indirim_tutari");
            // A cancelled contract contributes its hak_edilen_ucret instead of net_ucret, both to
            // the summary and to its breakdown row.
            var netTutar = s.Metin("durum") == "feshedildi" ? s.Ondalik("hak_edilen_ucret") : s.Ondalik("net_ucret");
            net += netTutar;
            // Collected money is summed per contract, with one query each, over advance,
            // instalment and cancellation rows that are not cancelled; deposit rows are not
            // counted as revenue here.
            tahsil += app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`),0) FROM `taksit` WHERE `sozlesme_id` = ? AND `tur` IN ('pesinat','taksit','fesih') AND `durum` <> 'iptal'", s.Id);
            // Month counts add up so that net / ay gives the average monthly price per bed.
            ay += s.Ondalik("ay_sayisi");
            var yt = Yp.YatakBilgi(app, s.Tam("yatak_id"));
            // The breakdown key is the room type label ("—" when Yp.YatakBilgi finds no bed) and
            // the meal package label, joined with " · ". Unknown codes appear raw.
            var anahtar = (yt == null ? "—" : (Yp.OdaTipleri.TryGetValue(yt.Metin("oda_tipi"), out var oa) ? oa : yt.Metin("oda_tipi")))
                + " · " + (Yp.Yemek.TryGetValue(s.Metin("yemek_paketi"), out var ye) ? ye : s.Metin("yemek_paketi"));
            // Each key accumulates its contract count, net total and months in one tuple, starting
            // at (1, net, months) on first sight.
            kirilim[anahtar] = kirilim.TryGetValue(anahtar, out var ka) ? (ka.Sayi + 1, ka.Net + netTutar, ka.Ay + s.Ondalik("ay_sayisi")) : (1, netTutar, s.Ondalik("ay_sayisi"));
        }

        var sat = new[]
        {
            (object[])["Liste ücreti", P(liste)], ["Erken kayıt indirimi", P(erken)], ["Kardeş indirimi", P(kardes)], ["Burs indirimi", P(burs)],
            ["Peşin ödeme indirimi", P(pesin)], ["Ek indirim (onaylı)", P(ek)], ["Net tahakkuk (fesihte hak edilen)", Ui.Kalin(P(net))],
            ["Tahsil edilen", P(tahsil)], ["Kalan", P(net - tahsil)],
        };
        var ozetKart = Ui.Kart(Ui.Tablo(["Kalem", new TabloSutunu("Tutar", true)], sat, bosMesaj: "Kayıt bulunamadı."), "Gelir özeti (" + N(sozlesmeler.Count) + " sözleşme)");
        var kirilimSat = kirilim.OrderBy((k) => k.Key, StringComparer.Ordinal)
            .Select((k) => (object[])[k.Key, N(k.Value.Sayi), P(k.Value.Net), P(k.Value.Ay > 0 ? Yp.Yuvarla(k.Value.Net / k.Value.Ay, 2) : 0m)]).ToList();
        return Ui.Dikey(16, [
            filtre,
            Ui.DengeliIzgara(new[]
            {
                Ui.Istatistik("Net tahakkuk", P(net), "hesap", "mavi"),
                Ui.Istatistik("Tahsil edilen", P(tahsil), "para", "yesil", Yuzde(tahsil, net)),
                Ui.Istatistik("Toplam indirim", P(erken + kardes + burs + pesin + ek), "yuzde", "mor", Yuzde(erken + kardes + burs + pesin + ek, liste)),
                Ui.Istatistik("Yatak başı aylık", P(ay > 0 ? Yp.Yuvarla(net / ay, 2) : 0m), "yatak", "turkuaz"),
            }),
            Ui.Kolonlar((ozetKart, 1), (Ui.Kart(Ui.Tablo(["Oda tipi · yemek", new TabloSutunu("Sözleşme", true), new TabloSutunu("Net", true), new TabloSutunu("Aylık / yatak", true)],
                kirilimSat, bosMesaj: "Bu dönemde imzalı sözleşme yok."), "Oda tipi ve yemek paketi kırılımı"), 1.4)),
        ]);
    }

    // ---- Alacak yaşlandırma ---------------------------------------------
    public sealed record Gecikmis(long OgrenciId, decimal Tutar, string EnEski);

    /// <summary>
    /// Sorts every overdue instalment into four age buckets. A row qualifies when it is not
    /// cancelled, still has kalan above zero and its vade_tarihi sorts before Tr.Bugun(). The query
    /// runs oldest due date first, so each bucket list also starts with its oldest row.
    /// </summary>
    public static Dictionary<string, List<Gecikmis>> YaslandirmaDilimleri(Uygulama app)
    {
        var bugun = Tr.Bugun();
        var g = new Dictionary<string, List<Gecikmis>> { ["d1"] = [], ["d2"] = [], ["d3"] = [], ["d4"] = [] };
        foreach (var r in app.Db.Satirlar("SELECT `ogrenci_id`, `vade_tarihi`, `kalan` FROM `taksit` WHERE `durum` <> 'iptal' AND `kalan` > 0 AND `vade_tarihi` < ? ORDER BY `vade_tarihi` ASC", bugun))
        {
            var gecikmeGun = Yp.GunFark(r["vade_tarihi"], bugun);
            // Bucketing uses the Yp.GunFark value: up to 30 goes to d1, up to 60 to d2, up to 90
            // to d3, and anything more to d4. Example: 45 days lands in d2 and 91 in d4.
            var d = gecikmeGun <= 30 ? "d1" : gecikmeGun <= 60 ? "d2" : gecikmeGun <= 90 ? "d3" : "d4";
            g[d].Add(new Gecikmis(r.Tam("ogrenci_id"), r.Ondalik("kalan"), r.Metin("vade_tarihi")));
        }
        return g;
    }

    public static object Yaslandirma(Uygulama app, SayfaBaglami b)
    {
        // Called before the buckets are read, so the report works on whatever state it leaves.
        Yp.GecikenleriTazele(app);
        var g = YaslandirmaDilimleri(app);
        var ogrenciler = new Dictionary<long, Dictionary<string, decimal>>();
        var enEski = new Dictionary<long, string>();
        foreach (var (d, kayitlar) in g)
            foreach (var k in kayitlar)
            {
                // Each student gets one zeroed amount per bucket the first time one of their
                // instalments appears.
                if (!ogrenciler.TryGetValue(k.OgrenciId, out var t)) ogrenciler[k.OgrenciId] = t = new Dictionary<string, decimal> { ["d1"] = 0, ["d2"] = 0, ["d3"] = 0, ["d4"] = 0 };
                t[d] += k.Tutar;
                // The oldest due date per student is kept by ordinal string comparison, which
                // matches the date order of the stored text.
                if (!enEski.TryGetValue(k.OgrenciId, out var e) || string.CompareOrdinal(k.EnEski, e) < 0) enEski[k.OgrenciId] = k.EnEski;
            }
        var sat = new List<object[]>();
        var disa = new List<IReadOnlyList<object>>();
        var idler = new List<long>();
        var toplamlar = new Dictionary<string, decimal> { ["d1"] = 0, ["d2"] = 0, ["d3"] = 0, ["d4"] = 0 };
        // Students are listed by total overdue, largest first.
        foreach (var (oid, t) in ogrenciler.OrderByDescending((x) => x.Value.Values.Sum()))
        {
            var ad = app.GorunumAdi("ogrenci", oid);
            var veli = Yp.OdeyenVeli(app, oid);
            var toplam = t.Values.Sum();
            foreach (var d in toplamlar.Keys.ToList()) toplamlar[d] += t[d];
            // A WhatsApp link is built only when Yp.OdeyenVeli finds a paying guardian. The
            // message carries the guardian's name, the student's name and the overdue total.
            var wa = veli == null ? null : Yp.Wa(veli["telefon"], "Sayın " + veli.Metin("ad_soyad") + ", " + ad + " adına vadesi geçmiş " + P(toplam) + " yurt ödemesi bulunmaktadır. Bilgilerinize sunar, ödemeniz için teşekkür ederiz.");
            // The last reminder date is the maximum over all of the student's instalments, not
            // only the overdue ones.
            var son = app.Db.DegerMetin("SELECT MAX(`son_hatirlatma_tarihi`) FROM `taksit` WHERE `ogrenci_id` = ?", oid);
            // Clicking opens the link and then stamps son_hatirlatma_tarihi on the student's rows
            // with durum 'gecikti'. No Yenile follows, so the "Son hatırlatma" cell changes only
            // on the next rebuild.
            UIElement islem = wa != null ? Ui.Buton("WhatsApp", "hayalet", "whatsapp", () => { Ileti.Baglanti(wa); app.Db.Sorgu("UPDATE `taksit` SET `son_hatirlatma_tarihi` = ? WHERE `ogrenci_id` = ? AND `durum` = 'gecikti'", Tr.Bugun(), oid); }) : Ui.Yazi("—", true, 13, false, true);
            sat.Add([ad, veli != null ? Ui.IkiSatir(veli.Metin("ad_soyad"), Tr.TelefonBicim(veli.Metin("telefon"))) : "—",
                P(t["d1"]), P(t["d2"]), P(t["d3"]), P(t["d4"]), Ui.Kalin(P(toplam)), Tr.TarihBicim(enEski[oid]),
                son == null ? "—" : Tr.TarihBicim(son), islem]);
            // Exported rows keep the amounts as raw decimals rather than the formatted text shown
            // on screen.
            disa.Add(new object[] { ad, veli?.Metin("ad_soyad") ?? string.Empty, veli?.Metin("telefon") ?? string.Empty, t["d1"], t["d2"], t["d3"], t["d4"], toplam, Tr.TarihBicim(enEski[oid]) });
            // idler runs parallel to sat, so the row index passed to the click handler maps back
            // to the student id.
            idler.Add(oid);
        }
        var gec = toplamlar.Values.Sum();
        var disaDugme = Ui.Buton("Excel", "hayalet", "excel", () => DisaAktar.Tablo(app, "alacak-yaslandirma-" + Tr.Bugun(), "Yaşlandırma",
            ["Öğrenci", "Veli", "Veli telefonu", "1-30 gün", "31-60 gün", "61-90 gün", "90+ gün", "Toplam", "En eski vade"], disa));
        return Ui.Dikey(16, [
            Ui.DengeliIzgara(new[] { Ui.Istatistik("1–30 gün", P(toplamlar["d1"]), "saat", "sari"), Ui.Istatistik("31–60 gün", P(toplamlar["d2"]), "saat", "turuncu"), Ui.Istatistik("61–90 gün", P(toplamlar["d3"]), "uyari", "kirmizi"), Ui.Istatistik("90+ gün", P(toplamlar["d4"]), "uyari", "kirmizi") }),
            Ui.Kart(Ui.Tablo([new TabloSutunu("Öğrenci", false, "1.3*"), new TabloSutunu("Ödeyen veli", false, "1.3*"), new TabloSutunu("1–30", true), new TabloSutunu("31–60", true), new TabloSutunu("61–90", true), new TabloSutunu("90+", true), new TabloSutunu("Toplam", true), "En eski vade", "Son hatırlatma", ""],
                sat, sat.Count > 0 ? (object[])["Toplam", "", P(toplamlar["d1"]), P(toplamlar["d2"]), P(toplamlar["d3"]), P(toplamlar["d4"]), P(gec), "", "", ""] : null, (i) => Gezgin.Ac("ogrenci", idler[i]), "Vadesi geçmiş taksit yok.", satirSec: true), "Gecikmiş taksitler", disaDugme),
            Ui.Ipucu("WhatsApp düğmesi hazır mesajı açar ve öğrencinin gecikmiş taksitlerine son hatırlatma tarihini yazar. Yoklama, izin ve ödeme bilgilendirmeleri ticari ileti değildir; kampanya duyuruları için İYS izni gerekir."),
        ]);
    }

    public static object Kasa(Uygulama app, SayfaBaglami b)
    {
        // The receipt register defaults to a short window of six days back.
        var (bas, bit) = TarihAraligi(b, 6);
        var liste = app.Listele("tahsilat", new Kosul { ["tarih >="] = bas, ["tarih <="] = bit }, "tarih ASC, id ASC");
        // Cancelled receipts are separated out: every total and breakdown uses gecerli only, and
        // the cancelled ones get their own tile and table.
        var gecerli = liste.Where((t) => !t.Bool("iptal")).ToList();
        var iptal = liste.Where((t) => t.Bool("iptal")).ToList();

        // Daily rows are grouped by the tarih text and sorted ordinally. Any method other than
        // "nakit" counts toward the bank/card column.
        var gunler = gecerli.GroupBy((t) => t.Metin("tarih")).OrderBy((g) => g.Key, StringComparer.Ordinal).Select((g) => (object[])[
            Tr.TarihBicim(g.Key), N(g.Count()),
            P(g.Where((t) => t.Metin("odeme_yontemi") == "nakit").Sum((t) => t.Ondalik("tutar"))),
            P(g.Where((t) => t.Metin("odeme_yontemi") != "nakit").Sum((t) => t.Ondalik("tutar"))),
            Ui.Kalin(P(g.Sum((t) => t.Ondalik("tutar")))),
        ]).ToList();
        // These breakdowns have no explicit ordering; a receipt with no staff id (0) is shown
        // under "—".
        var odemeYontemi = gecerli.GroupBy((t) => t.Metin("odeme_yontemi")).Select((g) => (object[])[app.Goster("tahsilat", "odeme_yontemi", g.Key), N(g.Count()), P(g.Sum((t) => t.Ondalik("tutar")))]).ToList();
        var personel = gecerli.GroupBy((t) => t.Tam("alan_personel")).Select((g) => (object[])[g.Key > 0 ? app.KullaniciAdi(g.Key) : "—", N(g.Count()), P(g.Sum((t) => t.Ondalik("tutar")))]).ToList();
        // The undistributed advance is whatever Yp.TahsilatAvansi returns for each valid receipt,
        // summed.
        var avans = gecerli.Sum((t) => Yp.TahsilatAvansi(app, t));
        var iptalSat = iptal.Select((t) => (object[])[t.Metin("makbuz_no"), Tr.TarihBicim(t["tarih"]), app.GorunumAdi("ogrenci", t.Tam("ogrenci_id")), P(t.Ondalik("tutar")), t.Metin("iptal_nedeni")]).ToList();
        var toplam = gecerli.Sum((t) => t.Ondalik("tutar"));
        // The export covers every receipt in the range, cancelled ones included, and marks
        // cancelled receipts with their reason in the last column.
        var disaDugme = Ui.Buton("Excel", "hayalet", "excel", () => DisaAktar.Tablo(app, "tahsilat-" + bas + "-" + bit, "Tahsilatlar",
            ["Makbuz", "Tarih", "Öğrenci", "Yöntem", "Tutar", "Tahsil eden", "İptal"],
            liste.Select(t => new object[] { t.Metin("makbuz_no"), Tr.TarihBicim(t["tarih"]), app.GorunumAdi("ogrenci", t.Tam("ogrenci_id")), app.Goster("tahsilat", "odeme_yontemi", t["odeme_yontemi"]), t.Ondalik("tutar"), t.Tam("alan_personel") > 0 ? app.KullaniciAdi(t.Tam("alan_personel")) : string.Empty, t.Bool("iptal") ? "İptal: " + t.Metin("iptal_nedeni") : string.Empty })));
        // These header strings are shared by the two side-by-side tables; the ":sag" suffix is
        // given in the header text.
        var sutunlar = new[] { "Kalem", "Makbuz:sag", "Tutar:sag" };
        return Ui.Dikey(16, [
            Ui.Kart(TarihFiltresi(b, bas, bit, disaDugme)),
            Ui.DengeliIzgara(new[]
            {
                Ui.Istatistik("Tahsilat", P(toplam), "para", "yesil", N(gecerli.Count) + " makbuz"),
                Ui.Istatistik("Nakit", P(gecerli.Where((t) => t.Metin("odeme_yontemi") == "nakit").Sum((t) => t.Ondalik("tutar"))), "cuzdan", "turkuaz"),
                Ui.Istatistik("Avans (dağıtılmayan)", P(avans), "yuzde", "mor"),
                Ui.Istatistik("İptal", N(iptal.Count), "sil", iptal.Count > 0 ? "kirmizi" : "gri", P(iptal.Sum((t) => t.Ondalik("tutar")))),
            }),
            Ui.Kart(Ui.Tablo(["Gün", new TabloSutunu("Makbuz", true), new TabloSutunu("Nakit", true), new TabloSutunu("Banka / kart", true), new TabloSutunu("Gün sonu", true)], gunler,
                gunler.Count > 0 ? (object[])["Toplam", N(gecerli.Count), "", "", P(toplam)] : null, bosMesaj: "Bu aralıkta tahsilat yok."), "Gün sonu toplamları"),
            Ui.Kolonlar((Ui.Kart(Ui.Tablo(sutunlar, odemeYontemi, null, bosMesaj: "—"), "Ödeme yöntemine göre"), 1),
                         (Ui.Kart(Ui.Tablo(sutunlar, personel, null, bosMesaj: "—"), "Tahsil eden personele göre"), 1)),
            Ui.Kart(Ui.Tablo(["Makbuz", "Tarih", "Öğrenci", "Tutar:sag", "İptal nedeni"], iptalSat, bosMesaj: "İptal edilen makbuz yok."), "İptal edilen makbuzlar"),
        ]);
    }

    public static object Depozito(Uygulama app, SayfaBaglami b)
    {
        // The waiting-day threshold comes from the sector setting, 7 when unset; later waits above
        // it turn the badge red.
        var esikGun = (int)app.SektorAyarTam("depozito_iade_gun", 7);
        decimal tahsil = 0, iade = 0, kesinti = 0, bekleyen = 0;
        var bekleyenSat = new List<object[]>();
        var bekleyenId = new List<long>();
        // Only contracts with a deposit above zero in one of the four statuses are examined.
        foreach (var s in app.Listele("sozlesme", new Kosul { ["depozito >"] = 0, ["durum"] = new[] { "imzalandi", "aktif", "feshedildi", "tamamlandi" } }, "id ASC"))
        {
            // The collected deposit is the paid amount of the contract's 'depozito' instalments
            // that are not cancelled. It is added to tahsil for every such contract, including
            // ones still running.
            var depozito = app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`),0) FROM `taksit` WHERE `sozlesme_id` = ? AND `tur` = 'depozito' AND `durum` <> 'iptal'", s.Id);
            tahsil += depozito;
            // From here on only ended contracts (cancelled or completed) are classified by refund
            // state.
            if (s.Metin("durum") is not ("feshedildi" or "tamamlandi")) continue;
            var il = Yp.Ilisik(app, s);
            // For a refunded deposit, the refund goes to iade and any collected amount above it
            // counts as a deduction, never below zero. Example: 2000 collected and 1500 refunded
            // adds 500 to kesinti. For "mahsup" the whole collected deposit counts as a deduction,
            // and any other refund state adds nothing.
            if (s.Metin("depozito_iade_durumu") == "iade_edildi") { iade += s.Ondalik("depozito_iade"); kesinti += Math.Max(0, depozito - s.Ondalik("depozito_iade")); }
            else if (s.Metin("depozito_iade_durumu") == "mahsup") kesinti += depozito;
            else if (s.Metin("depozito_iade_durumu") == "bekliyor")
            {
                // The departure date is fesih_tarihi when it is non-empty, otherwise the
                // contract's bitis.
                var tarih = (Yp.M(s["fesih_tarihi"]).Length > 0 ? s["fesih_tarihi"] : s["bitis"])!;
                var gun = Yp.GunFark(tarih, Tr.Bugun());
                // The pending figure is the refund Yp.Ilisik works out after open debt, not the
                // raw collected deposit.
                bekleyen += il.DepozitoIade;
                bekleyenSat.Add([app.GorunumAdi("ogrenci", s.Tam("ogrenci_id")), s.Metin("sozlesme_no"), Tr.TarihBicim(tarih),
                    P(depozito), P(il.AcikBorc), P(il.DepozitoIade),
                    Ui.Rozet(N(gun) + " gün", gun > esikGun ? "kirmizi" : "sari")]);
                // bekleyenId runs parallel to the table rows so that a row click opens the right
                // contract.
                bekleyenId.Add(s.Id);
            }
        }
        return Ui.Dikey(16, [
            Ui.DengeliIzgara(new[] { Ui.Istatistik("Tahsil edilen depozito", P(tahsil), "kalkan", "mavi"), Ui.Istatistik("İade edilen", P(iade), "onay", "yesil"), Ui.Istatistik("Kesinti / mahsup", P(kesinti), "alet", "turuncu"), Ui.Istatistik("İadesi bekleyen", P(bekleyen), "saat", bekleyenSat.Count > 0 ? "kirmizi" : "gri", N(bekleyenSat.Count) + " öğrenci") }),
            Ui.Kart(Ui.Tablo(["Öğrenci", "Sözleşme", "Ayrılış", new TabloSutunu("Depozito", true), new TabloSutunu("Açık borç", true), new TabloSutunu("İade", true), "Bekleme"], bekleyenSat, null, (i) => Gezgin.Ac("sozlesme", bekleyenId[i]), "İadesi bekleyen depozito yok.", satirSec: true), "İadesi bekleyen ayrılmış öğrenciler"),
            Ui.Ipucu("İade onayı için sözleşmede \"Depozito iadesi\" alanını \"İade edildi\" yapın; ayrılış yerleşiminde oda çıkış kontrolü ve teslim alan personel dolu olmalıdır."),
        ]);
    }

    /// <summary>
    /// Counts attendance entries per student and status for roll calls whose date falls inside the
    /// range, both ends included.
    /// </summary>
    const string DevamsizlikSorgu = "SELECT k.`ogrenci_id`, k.`durum`, COUNT(*) AS n FROM `yoklama_kalem` k JOIN `yoklama` y ON y.`id` = k.`yoklama_id` WHERE y.`tarih` >= ? AND y.`tarih` <= ? GROUP BY k.`ogrenci_id`, k.`durum`";

    public static object Devamsizlik(Uygulama app, SayfaBaglami b)
    {
        var (bas, bit) = TarihAraligi(b, 30);
        var ogrenci = new Dictionary<long, Dictionary<string, long>>();
        foreach (var r in app.Db.Satirlar(DevamsizlikSorgu, bas, bit))
        {
            // Each student maps status to count; the query returns one row per student and status
            // pair.
            if (!ogrenci.TryGetValue(r.Tam("ogrenci_id"), out var d)) ogrenci[r.Tam("ogrenci_id")] = d = new();
            d[r.Metin("durum")] = r.Tam("n");
        }
        // Students with the most absences plus late arrivals come first.
        var sirali = ogrenci.OrderByDescending((x) => DurumSayisi(x.Value, "yok") + DurumSayisi(x.Value, "gec_geldi")).ToList();
        // DurumSayisi returns 0 for statuses a student never had, so every column is filled.
        var sat = sirali.Select((x) => (object[])[app.GorunumAdi("ogrenci", x.Key), N(x.Value.Values.Sum()),
            N(DurumSayisi(x.Value, "var")), DurumSayisi(x.Value, "yok") > 0 ? Ui.Rozet(N(DurumSayisi(x.Value, "yok")), "kirmizi") : "0",
            N(DurumSayisi(x.Value, "gec_geldi")), N(DurumSayisi(x.Value, "izinli")), N(DurumSayisi(x.Value, "raporlu"))]).ToList();
        // Lists roll calls still open and dated before Tr.Bugun() within the range, so today's
        // open roll call is not flagged.
        var acik = app.Listele("yoklama", new Kosul { ["durum"] = "acik", ["tarih <"] = Tr.Bugun(), ["tarih >="] = bas, ["tarih <="] = bit }, "tarih ASC");
        var acikSat = acik.Select((y) => (object[])[y.Metin("yoklama_no"), Tr.TarihBicim(y["tarih"]), app.GorunumAdi("bina", y.Tam("bina_id")), app.Goster("yoklama", "tur", y["tur"])]).ToList();
        // Akşam yoklaması eksikliği: fiilen dolu binalarda bir gün akşam yoklaması alınmamışsa listelenir.
        var yapilmamis = new List<object[]>();
        var binalar = app.Listele("bina", new Kosul { ["aktif"] = 1 }, "ad ASC");
        // Walks the range one day at a time as date strings, stopping at bit or before Tr.Bugun(),
        // whichever comes first. For each active building it flags a day that has no 'aksam' roll
        // call while the building has occupied beds.
        for (var gun = bas; string.CompareOrdinal(gun, bit) <= 0 && string.CompareOrdinal(gun, Tr.Bugun()) < 0; gun = Tr.TarihEkle(gun, 1, "day"))
        {
            foreach (var bina in binalar)
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `yoklama` WHERE `bina_id` = ? AND `tarih` = ? AND `tur` = 'aksam'", bina.Id, gun) == 0
                    && Yp.BinaDoluluk(app, bina.Id).Dolu > 0)
                    yapilmamis.Add([Tr.TarihBicim(gun), bina.Metin("ad"), "Akşam"]);
            // The limit is checked after each full day, so the list can exceed 60 rows by up to
            // one day's worth of buildings.
            if (yapilmamis.Count > 60) break;
        }
        // Per staff member, all roll calls taken in the range and how many of them were closed; a
        // missing staff id shows "—".
        var yapan = app.Db.Satirlar("SELECT `yapan_personel`, COUNT(*) AS n, SUM(CASE WHEN `durum` = 'kapandi' THEN 1 ELSE 0 END) AS k FROM `yoklama` WHERE `tarih` >= ? AND `tarih` <= ? GROUP BY `yapan_personel`", bas, bit)
            .Select((r) => (object[])[r.Tam("yapan_personel") > 0 ? app.KullaniciAdi(r.Tam("yapan_personel")) : "—", N(r.Tam("n")), N(r.Tam("k"))]).ToList();
        return Ui.Dikey(16, [
            Ui.Kart(TarihFiltresi(b, bas, bit)),
            Ui.Kart(Ui.Tablo([new TabloSutunu("Öğrenci", false, "2*"), new TabloSutunu("Yoklama", true), new TabloSutunu("Var", true), "Yok", new TabloSutunu("Geç geldi", true), new TabloSutunu("İzinli", true), new TabloSutunu("Raporlu", true)], sat, null, (i) => Gezgin.Ac("ogrenci", sirali[i].Key), "Bu aralıkta yoklama kaydı yok."), "Öğrenci bazında devamsızlık"),
            Ui.Kolonlar(
                (Ui.Kart(Ui.Tablo(["Yoklama", "Tarih", "Bina", "Tür"], acikSat, null, (i) => Gezgin.Sayfa("yoklama-al", new { Id = acik[i].Id }), "Kapatılmamış geçmiş yoklama yok."), "Kapatılmamış yoklamalar"), 1),
                (Ui.Kart(Ui.Tablo(["Tarih", "Bina", "Tür"], yapilmamis, null, bosMesaj: "Yapılmamış akşam yoklaması yok."), "Yapılmamış yoklamalar"), 1)),
            Ui.Kart(Ui.Tablo(["Yoklamayı alan", "Yoklama:sag", "Kapatılan:sag"], yapan, bosMesaj: "—"), "Belletmen bazında"),
        ]);
    }

    /// <summary>
    /// Reads one status count from the map, giving 0 when the status is missing.
    /// </summary>
    internal static long DurumSayisi(Dictionary<string, long> p, string k) => p.TryGetValue(k, out var v) ? v : 0;

    public static object IzinRaporu(Uygulama app, SayfaBaglami b)
    {
        var (bas, bit) = TarihAraligi(b, 30);
        // The time suffixes make the filter cover the whole of the first and last days of the
        // range.
        var izinler = app.Listele("izin", new Kosul { ["cikis_planlanan >="] = bas + " 00:00:00", ["cikis_planlanan <="] = bit + " 23:59:59" }, "cikis_planlanan ASC");
        // Builds one row per leave type defined in the entity's options, using that type's
        // requests in the range.
        var tur = app.Varlik("izin").Alanlar["tur"].Secenekler.Select((t) =>
        {
            var l = izinler.Where((i) => i.Metin("tur") == t.Key).ToList();
            return (object[])[t.Value, N(l.Count), N(l.Count(i => i.Metin("durum") == "reddedildi")), N(l.Count(i => i.Tam("gecikme_dk") > 0)),
                N(l.Count > 0 ? (long)l.Where(i => i.Tam("gecikme_dk") > 0).DefaultIfEmpty().Average(i => i?.Tam("gecikme_dk") ?? 0) : 0)];
        }).Where((x) => (string)x[1] != "0").ToList();
        // The guardian decision time is the minutes from olusturma to veli_onay_zamani through
        // Yp.Dk, with negative values clamped to 0. Only approved or rejected requests that have a
        // decision timestamp count.
        var kararSure = izinler.Where((i) => i.Metin("veli_onay_durumu") is "onaylandi" or "reddedildi" && Yp.M(i["veli_onay_zamani"]).Length > 0)
            .Select((i) => (double)Math.Max(0, Yp.Dk(i["olusturma"], i["veli_onay_zamani"]))).ToList();
        // Per student within the range: how many after-closing entries and unauthorised night
        // exits there were, and the longest lateness. The rows are ordered by those two counts
        // combined.
        var kapi = app.Db.Satirlar("SELECT `ogrenci_id`, SUM(CASE WHEN `uyari` = 'kapanis_sonrasi' THEN 1 ELSE 0 END) AS ks, SUM(CASE WHEN `uyari` = 'izinsiz_gece_cikisi' THEN 1 ELSE 0 END) AS ig, MAX(`gec_kalma_dk`) AS mx FROM `giris_cikis` WHERE `zaman` >= ? AND `zaman` <= ? AND `uyari` IN ('kapanis_sonrasi','izinsiz_gece_cikisi') GROUP BY `ogrenci_id` ORDER BY ks + ig DESC",
                bas + " 00:00:00", bit + " 23:59:59")
            .Select((r) => (object[])[app.GorunumAdi("ogrenci", r.Tam("ogrenci_id")), N(r.Tam("ks")),
                r.Tam("ig") > 0 ? Ui.Rozet(N(r.Tam("ig")), "kirmizi") : "0", N(r.Tam("mx")) + " dk"]).ToList();
        var red = izinler.Where((i) => i.Metin("durum") == "reddedildi").Select((i) => (object[])[i.Metin("izin_no"), app.GorunumAdi("ogrenci", i.Tam("ogrenci_id")),
            app.Goster("izin", "tur", i["tur"]), Tr.TarihSaatBicim(i["cikis_planlanan"]), i.Metin("veli_onay_durumu") == "reddedildi" ? "Veli" : "Yurt"]).ToList();
        return Ui.Dikey(16, [
            Ui.Kart(TarihFiltresi(b, bas, bit)),
            Ui.DengeliIzgara(new[]
            {
                Ui.Istatistik("İzin", N(izinler.Count), "takvim", "mavi"),
                Ui.Istatistik("Veli onay süresi (ort.)", Tr.SayiKisa((decimal)(kararSure.Count > 0 ? kararSure.Average() : 0), 0) + " dk", "saat", "mor", N(kararSure.Count) + " karar"),
                Ui.Istatistik("Geç dönüş", N(izinler.Count(i => i.Tam("gecikme_dk") > 0)), "uyari", izinler.Any((i) => i.Tam("gecikme_dk") > 0) ? "turuncu" : "gri", izinler.Any((i) => i.Tam("gecikme_dk") > 0) ? "Ort. " + Tr.SayiKisa(izinler.Where(i => i.Tam("gecikme_dk") > 0).Average(i => (decimal)i.Tam("gecikme_dk")), 0) + " dk" : null),
                Ui.Istatistik("Reddedilen", N(red.Count), "daire_carpi", red.Count > 0 ? "kirmizi" : "gri"),
            }),
            Ui.Kart(Ui.Tablo(["Tür", "İzin:sag", "Reddedilen:sag", "Geç dönüş:sag", "Ort. gecikme (dk):sag"], tur, bosMesaj: "Bu aralıkta izin yok."), "Tür bazında"),
            Ui.Kart(Ui.Tablo(["Öğrenci", "Kapanış sonrası giriş:sag", "İzinsiz gece çıkışı", "En uzun gecikme:sag"], kapi, bosMesaj: "Kapanış sonrası giriş ya da izinsiz gece çıkışı yok."), "Öğrenci bazında kapı uyarıları"),
            Ui.Kart(Ui.Tablo(["İzin", "Öğrenci", "Tür", "Çıkış", "Reddeden"], red, bosMesaj: "Reddedilen izin yok."), "Reddedilen izinler"),
        ]);
    }

    public static object KbsUyum(Uygulama app, SayfaBaglami b)
    {
        // KBS compliance defaults to 60 days back; Yp.KbsUyum supplies both the detail rows and
        // the totals.
        var (bas, bit) = TarihAraligi(b, 60);
        var u = Yp.KbsUyum(app, bas, bit);
        // Maps each outcome to its label and badge style. An outcome outside these three keys
        // would throw KeyNotFoundException when a row is built.
        var etiket = new Dictionary<string, (string Ad, string Stil)>
        {
            ["zamaninda"] = ("Zamanında", "yesil"), ["gec"] = ("Geç", "turuncu"), ["eksik"] = ("Bildirilmedi", "kirmizi"),
        };
        var sat = u.Satirlar.Select((s) =>
        {
            // Gate-log rows name the visitor and mark them as a guest; all other rows name the
            // student.
            var ad = s.Varlik == "kapi_defteri" ? Yp.M(s.Kayit["ziyaretci_ad_soyad"]) + " (misafir)" : app.GorunumAdi("ogrenci", s.Kayit.Tam("ogrenci_id"));
            // The movement label is an entry for "giris", an exit for "cikis", and an overnight
            // guest for anything else.
            return (object[])[ad, s.Tur == "giris" ? "Giriş (yerleşim)" : s.Tur == "cikis" ? "Çıkış (ayrılış)" : "Yatılı misafir",
                Tr.TarihSaatBicim(s.Zaman), Tr.TarihSaatBicim(s.Son), s.Bildirim == null ? "—" : Tr.TarihSaatBicim(s.Bildirim),
                s.Bildiren is { } bb && bb > 0 ? app.KullaniciAdi(bb) : "—", Ui.Rozet(etiket[s.Sonuc].Ad, etiket[s.Sonuc].Stil)];
        }).ToList();
        // The export writes the raw s.Tur code and the visitor name without the guest suffix,
        // unlike the on-screen table.
        var disaDugme = Ui.Buton("Excel", "hayalet", "excel", () => DisaAktar.Tablo(app, "kbs-uyum-" + bas + "-" + bit, "KBS uyum",
            ["Kişi", "Bildirim", "Hareket zamanı", "Son süre", "Bildirildi", "Bildiren", "Sonuç"],
            u.Satirlar.Select(s => new object[] { s.Varlik == "kapi_defteri" ? Yp.M(s.Kayit["ziyaretci_ad_soyad"]) : app.GorunumAdi("ogrenci", s.Kayit.Tam("ogrenci_id")), s.Tur, Tr.TarihSaatBicim(s.Zaman), Tr.TarihSaatBicim(s.Son),
                s.Bildirim == null ? string.Empty : Tr.TarihSaatBicim(s.Bildirim), s.Bildiren is { } bb && bb > 0 ? app.KullaniciAdi(bb) : string.Empty, etiket[s.Sonuc].Ad })));
        return Ui.Dikey(16, [
            Ui.Kart(TarihFiltresi(b, bas, bit, disaDugme)),
            Ui.DengeliIzgara(new[]
            {
                Ui.Istatistik("Bildirim gereken", N(u.Gereken), "kalkan", "mavi"),
                Ui.Istatistik("Zamanında", N(u.Zamaninda), "onay", "yesil"),
                Ui.Istatistik("Geç / eksik", N(u.Gec) + " / " + N(u.Eksik), "uyari", u.Gec + u.Eksik > 0 ? "kirmizi" : "gri"),
                Ui.Istatistik("Uyum", "%" + Tr.SayiKisa(u.Yuzde, 1), "yuzde", u.Yuzde >= 95 ? "yesil" : "turuncu", "Süre: " + N(Yp.KbsSure(app)) + " saat"),
            }),
            Ui.Kart(Ui.Tablo([new TabloSutunu("Kişi", false, "1.4*"), "Bildirim", new TabloSutunu("Hareket", false), new TabloSutunu("Son süre", false), new TabloSutunu("Bildirildi", false), "Bildiren", new TabloSutunu("Sonuç", false)],
                sat, bosMesaj: "Bu aralıkta bildirim gerektiren hareket yok.", satirSec: true), "KBS bildirim dökümü"),
            Ui.Ipucu("Bildirimler KBS ekranından elle yapılır; bu rapor YurtPusula'daki \"bildirildi\" işaretlerine ve zaman damgalarına dayanır. Son süre ayarı mevzuattaki güncel süreye göre doğrulanmalıdır (KBS web servis entegrasyonu yol haritasındadır)."),
        ]);
    }

    public static object ArizaPerformans(Uygulama app, SayfaBaglami b)
    {
        // Fault requests default to 90 days back, filtered on opening time across whole days.
        var (bas, bit) = TarihAraligi(b, 90);
        var liste = app.Listele("talep_ariza", new Kosul { ["acilis_zamani >="] = bas + " 00:00:00", ["acilis_zamani <="] = bit + " 23:59:59" }, "acilis_zamani ASC");
        var kategoriler = app.Varlik("talep_ariza").Alanlar["kategori"].Secenekler;
        // Builds one summary row for any group of requests. The average close time covers
        // completed ones only. A breach is a request not cancelled whose Yp.SureSaat exceeds
        // Yp.SlaSaat for its priority. Charged amounts add up only where ogrenci_kusurlu is set.
        object[] GrupSatiri(string ad, List<Kayit> l)
        {
            var kapanan = l.Where((t) => t.Metin("durum") == "tamamlandi").ToList();
            var asim = l.Count((t) => t.Metin("durum") != "iptal" && Yp.SureSaat(t) > Yp.SlaSaat(app, t.Metin("oncelik")));
            return [ad, N(l.Count), N(kapanan.Count), kapanan.Count > 0 ? Tr.SayiKisa(kapanan.Average((t) => Yp.SureSaat(t)), 1) + " sa" : "—",
                asim > 0 ? Ui.Rozet(N(asim), "kirmizi") : "0", P(l.Sum((t) => t.Ondalik("malzeme_maliyeti"))), P(l.Where((t) => t.Bool("ogrenci_kusurlu")).Sum((t) => t.Ondalik("yansitilan_tutar")))];
        }
        // Categories show their option label, or the raw code when it is not among the options.
        var kategori = liste.GroupBy((t) => t.Metin("kategori")).Select((g) => GrupSatiri(kategoriler.TryGetValue(g.Key, out var a) ? a : g.Key, g.ToList())).ToList();
        var personel = liste.GroupBy((t) => t.Tam("atanan")).Select((g) => GrupSatiri(g.Key > 0 ? app.KullaniciAdi(g.Key) : "Atanmamış", g.ToList())).ToList();
        // The ten rooms with the most requests; requests without a room are left out.
        var odalar = liste.Where((t) => t.Tam("oda_id") > 0).GroupBy((t) => t.Tam("oda_id")).OrderByDescending((g) => g.Count()).Take(10)
            .Select((g) => (object[])[app.GorunumAdi("oda", g.Key), N(g.Count())]).ToList();
        var sutunBasliklari = new[] { "Grup", "Talep:sag", "Tamamlanan:sag", "Ort. kapanış:sag", "SLA aşımı", "Malzeme:sag", "Yansıtılan:sag" };
        // The overall breach count uses the same rule as GrupSatiri, so the tile matches the
        // per-group columns added together.
        var asimSayisi = liste.Count((t) => t.Metin("durum") != "iptal" && Yp.SureSaat(t) > Yp.SlaSaat(app, t.Metin("oncelik")));
        return Ui.Dikey(16, [
            Ui.Kart(TarihFiltresi(b, bas, bit)),
            Ui.DengeliIzgara(new[]
            {
                Ui.Istatistik("Talep", N(liste.Count), "alet", "mavi"),
                Ui.Istatistik("SLA aşımı", N(asimSayisi), "uyari", asimSayisi > 0 ? "kirmizi" : "gri"),
                Ui.Istatistik("Malzeme maliyeti", P(liste.Sum((t) => t.Ondalik("malzeme_maliyeti"))), "para", "turuncu"),
                Ui.Istatistik("Öğrenciye yansıtılan", P(liste.Where((t) => t.Bool("ogrenci_kusurlu")).Sum((t) => t.Ondalik("yansitilan_tutar"))), "cuzdan", "mor"),
            }),
            Ui.Kart(Ui.Tablo(sutunBasliklari.Select((s, i) => i == 0 ? (TabloSutunu)"Kategori" : s).ToList(), kategori, bosMesaj: "Bu aralıkta talep yok.", satirSec: true), "Kategori bazında"),
            Ui.Kolonlar((Ui.Kart(Ui.Tablo(sutunBasliklari.Select((s, i) => i == 0 ? (TabloSutunu)"Personel" : s).ToList(), personel, bosMesaj: "—", satirSec: true), "Atanan personel bazında"), 2),
                         (Ui.Kart(Ui.Tablo(["Oda", "Talep:sag"], odalar, bosMesaj: "—"), "En çok talep gelen odalar"), 1)),
        ]);
    }

    public static object DisiplinOzeti(Uygulama app, SayfaBaglami b)
    {
        // The discipline report has no term selector; it only uses the active term to pick its
        // default range.
        var donem = Yp.AktifDonem(app);
        // With no "bas" parameter and an active term, the range runs from the term's baslangic to
        // Tr.Bugun(), and any "bit" parameter is ignored. Otherwise TarihAraligi applies with 180
        // days back.
        var (bas, bit) = Yp.M(b.Al("bas")).Length <= 0 && donem != null ? (donem.Metin("baslangic"), Tr.Bugun()) : TarihAraligi(b, 180);
        var liste = app.Listele("disiplin", new Kosul { ["olay_zamani >="] = bas + " 00:00:00", ["olay_zamani <="] = bit + " 23:59:59" }, "olay_zamani ASC");
        var olayTurleri = app.Varlik("disiplin").Alanlar["olay_turu"].Secenekler;
        var cezaTurleri = app.Varlik("disiplin").Alanlar["ceza_turu"].Secenekler;
        // Draft records are excluded. Points are summed per student, highest total first, with the
        // record count kept alongside.
        var puan = liste.Where((d) => d.Metin("durum") != "taslak").GroupBy((d) => d.Tam("ogrenci_id"))
            .Select((g) => (Ogrenci: g.Key, Toplam: g.Sum((d) => d.Tam("ceza_puani")), Adet: g.Count()))
            .OrderByDescending((x) => x.Toplam).ToList();
        // The threshold comes from the sector setting, 10 when unset. A total at or above it gets
        // a red badge; a threshold of 0 turns the badge off.
        var esik = app.SektorAyarTam("ceza_puani_esigi", 10);
        var ogrenciSat = puan.Select((x) => (object[])[app.GorunumAdi("ogrenci", x.Ogrenci), N(x.Adet), x.Toplam >= esik && esik > 0 ? Ui.Rozet(N(x.Toplam), "kirmizi") : N(x.Toplam)]).ToList();
        // Records that are not drafts and have no guardian notification flagged make up the
        // follow-up list; their positions feed the row-click lookup.
        var bildirilmemis = liste.Where((d) => d.Metin("durum") != "taslak" && !d.Bool("veli_bildirildi")).ToList();
        var bildirilmemisSat = bildirilmemis.Select((d) => (object[])[d.Metin("tutanak_no"), app.GorunumAdi("ogrenci", d.Tam("ogrenci_id")),
            Tr.TarihSaatBicim(d["olay_zamani"]), app.Goster("disiplin", "ceza_turu", d["ceza_turu"])]).ToList();
        return Ui.Dikey(16, [
            Ui.Kart(TarihFiltresi(b, bas, bit)),
            Ui.Kolonlar((Dagilim("Olay türü", olayTurleri.Select((o) => (o.Value, (long)liste.Count((d) => d.Metin("olay_turu") == o.Key))), "Bu aralıkta tutanak yok."), 1),
                         (Dagilim("Ceza türü", cezaTurleri.Select((o) => (o.Value, (long)liste.Count((d) => d.Metin("ceza_turu") == o.Key))), "Karar verilmiş tutanak yok."), 1)),
            Ui.Kart(Ui.Tablo(["Öğrenci", new TabloSutunu("Tutanak", true), new TabloSutunu("Ceza puanı", false)], ogrenciSat, null, (i) => Gezgin.Ac("ogrenci", puan[i].Ogrenci), "Karar verilmiş tutanak yok."), "Öğrenci bazında ceza puanı (eşik " + N(esik) + ")"),
            Ui.Kart(Ui.Tablo(["Tutanak", "Öğrenci", "Olay", "Ceza"], bildirilmemisSat, null, (i) => Gezgin.Ac("disiplin", bildirilmemis[i].Id), "Veli bildirimi bekleyen tutanak yok."), "Veli bildirimi yapılmamış tutanaklar"),
        ]);
    }

    public static object YenidenKayit(Uygulama app, SayfaBaglami b)
    {
        // Source and target terms are read separately; the target falls back to Yp.GelecekDonem
        // and may end up 0.
        var kaynak = DonemParam(app, b, "kaynak", () => Yp.AktifDonem(app));
        var hedef = DonemParam(app, b, "hedef", () => Yp.GelecekDonem(app));
        var filtre = Ui.Kart(Satir(DonemSecimi(app, b, "kaynak", kaynak, "Kaynak dönem"), DonemSecimi(app, b, "hedef", hedef, "Hedef dönem")));
        // The re-enrolment figures are computed only when a source term exists; otherwise the tile
        // shows zeros.
        var (aday, yapan, oran) = kaynak > 0 ? Yp.YenidenKayitOrani(app, kaynak, hedef) : (0, 0, 0m);
        // Cancelled contracts are counted across all terms, not only the selected ones.
        var fesihler = app.Listele("sozlesme", new Kosul { ["durum"] = "feshedildi" }, "fesih_tarihi DESC");
        var nedenSecenek = app.Varlik("sozlesme").Alanlar["fesih_nedeni"].Secenekler;
        // The stay length covers departed students only: the days from their first placement entry
        // to their last exit, skipping students whose latest exit is empty.
        var kalis = app.Db.Satirlar("SELECT `ogrenci_id`, MIN(`giris_zamani`) AS g, MAX(`cikis_zamani`) AS c FROM `yerlesim` WHERE `ogrenci_id` IN (SELECT `id` FROM `ogrenci` WHERE `durum` = 'ayrildi') GROUP BY `ogrenci_id`")
            .Where((r) => Yp.M(r["c"]).Length > 0).Select((r) => Yp.GunFark(r["g"], r["c"])).ToList();
        var kaynakSat = app.Varlik("ogrenci").Alanlar["kaynak"].Secenekler.Select((k) =>
        {
            var basvuru = app.Db.DegerTam("SELECT COUNT(*) FROM `ogrenci` WHERE `kaynak` = ?", k.Key);
            // A student with several qualifying contracts counts once, thanks to COUNT(DISTINCT),
            // so the conversion cannot exceed the application count.
            var sozlesmeli = app.Db.DegerTam("SELECT COUNT(DISTINCT o.`id`) FROM `ogrenci` o JOIN `sozlesme` s ON s.`ogrenci_id` = o.`id` WHERE o.`kaynak` = ? AND s.`durum` IN ('imzalandi','aktif','feshedildi','tamamlandi')", k.Key);
            return (object[])[k.Value, N(basvuru), N(sozlesmeli), Yuzde(sozlesmeli, basvuru)];
        }).Where((r) => (string)r[1] != "0").ToList();
        return Ui.Dikey(16, [
            filtre,
            Ui.DengeliIzgara(new[]
            {
                Ui.Istatistik("Yeniden kayıt oranı", "%" + Tr.SayiKisa(oran, 1), "yenile", "mor", N(yapan) + " / " + N(aday) + " öğrenci"),
                Ui.Istatistik("Erken ayrılış (fesih)", N(fesihler.Count), "cikis", "turuncu"),
                Ui.Istatistik("Ortalama kalış", kalis.Count > 0 ? N((long)Math.Round(kalis.Average())) + " gün" : "—", "takvim", "mavi", N(kalis.Count) + " ayrılan öğrenci"),
                Ui.Istatistik("Ön kayıtta bekleyen", N(app.Say("ogrenci", new() { ["durum"] = "on_kayit" })), "kullanici_ekle", "sari"),
            }),
            Ui.Kolonlar(
                (Dagilim("Fesih nedeni", nedenSecenek.Select((n) => (n.Value, (long)fesihler.Count((f) => f.Metin("fesih_nedeni") == n.Key))), "Feshedilen sözleşme yok."), 1),
                (Ui.Kart(Ui.Tablo(["Kaynak", "Başvuru:sag", "Sözleşme:sag", "Dönüşüm:sag"], kaynakSat, null, bosMesaj: "Kaynağı girilmiş öğrenci yok."), "Ön kayıt kaynağına göre dönüşüm"), 1)),
            Ui.Buton("Toplu yeniden kayıt", "ikincil", "yenile", () => Gezgin.Sayfa("doluluk", new { sekme = "yeniden" })),
        ]);
    }
}
