/*
 * Builds the dormitory bed-plan page entirely from the parameters held in SayfaBaglami: building,
 * floor, date, selected bed, pending student and the ayr_* departure fields. Every control writes
 * its choice through Git, which rebuilds the whole page, so the page's state lives in those
 * parameters and not in the controls. Ciz loads the buildings, the rooms, the beds and a bed-state
 * map for the chosen date, then lays out room cards of bed boxes beside a side panel. YanPanel
 * picks the maintenance notice, DoluPanel, RezervePanel or the registration wizard from the bed's
 * state and whether the date is today. DoluPanel and RezervePanel save placements, room changes
 * and departures, announce the change and refresh the page.
 */
namespace YurtPusula;

using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>
/// Yurt planının ekranı: bina sekmeleri, kat ve tarih süzgeci, doluluk özeti, oda kartları ve yatak kutuları. Boş bir
/// yatağa tıklayınca kayıt sihirbazı, rezerve yatakta ilgili sözleşmeler ve yerleştirme, dolu yatakta öğrenci özeti,
/// oda değişimi ve ayrılış / fesih hesabı yan panelde görünür. Ayrıca toplu yeniden kayıt sekmesine geçilebilir.
/// </summary>
public static class DolulukSayfasi
{
    /// <summary>Verilen adlardaki parametreleri değiştirir (boş değer kaldırır) ve sayfayı yeniler.</summary>
    public static void Git(SayfaBaglami b, params (string Ad, object? Deger)[] degerler)
    {
        // Pairs are applied in order. A null value removes the key, and any other value is stored
        // as an invariant-culture string so that numbers read back the same way through Tam.
        foreach (var (ad, deger) in degerler)
        {
            if (deger == null) b.Parametreler.Remove(ad);
            else b.Parametreler[ad] = Convert.ToString(deger, Yp.Inv)!;
        }

        // The page refreshes once after all pairs are applied, so a change such as switching the
        // building while clearing kat and yatak costs a single rebuild.
        b.Yenile();
    }

    /// <summary>Metni tam sayıya çevirir; sayı değilse 0.</summary>
    public static long Tam(SayfaBaglami b, string ad) => Cevir.SayisalMi(Yp.M(b.Al(ad))) ? Cevir.Tam(Yp.M(b.Al(ad))) : 0L;

    /// <summary>Yurt planı sayfasını kurar; istenirse doğrudan bir yatak ya da öğrenci için kayıt sihirbazına iner.</summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A "v=ogrenci" link with an id is turned into an "ogrenci" parameter, and v and id are
        // removed. An existing ogrenci value is kept. The pending student later triggers the
        // "click an empty bed" hint.
        if (Yp.M(b.Al("v")) == "ogrenci" && b.Id is { } oId && !b.Parametreler.ContainsKey("ogrenci"))
        {
            b.Parametreler["ogrenci"] = oId.ToString(Yp.Inv);
            b.Parametreler.Remove("v");
            b.Parametreler.Remove("id");
        }

        // A "v=bina" link with an id preselects that building unless bina is already set. Unlike
        // the student case, v and id are not removed here.
        if (Yp.M(b.Al("v")) == "bina" && b.Id is { } binaSeciliId && !b.Parametreler.ContainsKey("bina"))
            b.Parametreler["bina"] = binaSeciliId.ToString(Yp.Inv);

        // Any sekme value other than "yeniden" falls back to the plan tab. Choosing the plan tab
        // removes the parameter, and switching to re-registration also clears the selected bed.
        var sekme = Yp.M(b.Al("sekme")) == "yeniden" ? "yeniden" : "plan";
        var sekmeCubugu = Ui.Segment(
            ("Doluluk planı", sekme == "plan", () => Git(b, ("sekme", null))),
            ("Toplu yeniden kayıt", sekme == "yeniden", () => Git(b, ("sekme", "yeniden"), ("yatak", null))));
        sekmeCubugu.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // The re-registration tab returns early, so none of the building, room or bed queries
        // below run for it.
        if (sekme == "yeniden")
            return new SayfaIcerigi(Ui.Dikey(16, sekmeCubugu, TopluYenidenKayitSayfasi.Ciz(app, b)), "Toplu yeniden kayıt");

        var binalar = app.Listele("bina", new Kosul { ["aktif"] = 1 }, "ad ASC");
        // With no active building, the page is only an empty-state card. Its button refreshes only
        // when Gezgin.YeniKayit returns a non-null result.
        if (binalar.Count == 0)
            return Ui.Kart(Ui.Bos("Henüz bina tanımlanmadı.", "bina", Ui.Buton("Bina ekle", "ana", "ekle",
                () => { if (Gezgin.YeniKayit("bina", null) != null) b.Yenile(); })));

        var binaId = Tam(b, "bina");
        var hedefYatakId = Tam(b, "yatak");
        // A target bed overrides the bina parameter, so a link to a bed in another building opens
        // that building. An unknown bed id leaves binaId unchanged.
        if (hedefYatakId > 0 && Yp.YatakBilgi(app, hedefYatakId) is { } hedefYatak)
            binaId = hedefYatak.Tam("bina_id");

        // A missing, zero or inactive building id falls back to the first active building in name
        // order.
        var bina = binalar.FirstOrDefault(x => x.Id == binaId) ?? binalar[0];
        // A missing or unparsable date means today. A non-numeric kat means all floors.
        var tarih = Alan.TarihCoz(Yp.M(b.Al("tarih"))) ?? Tr.Bugun();
        var kat = Cevir.SayisalMi(Yp.M(b.Al("kat"))) ? (long?)Cevir.Tam(Yp.M(b.Al("kat"))) : null;
        var harita = Yp.YatakHaritasi(app, tarih);
        var odaKayitlari = app.Listele("oda", new Kosul { ["bina_id"] = bina.Id }, "kat ASC, oda_no ASC");
        var katlar = odaKayitlari.Select(o => o.Tam("kat")).Distinct().OrderBy(x => x).ToList();
        // A floor the building does not have is dropped and all floors are shown. For example,
        // kat=5 carried over when this building's floors are 0 to 3 becomes null.
        if (kat != null && !katlar.Contains(kat.Value)) kat = null;

        // Switching buildings clears kat and yatak because those values belong to the previous
        // building.
        var sekmeler = Ui.Segment(binalar.Select(x => (x.Metin("ad"), x.Id == bina.Id, (Action)(() => Git(b, ("bina", x.Id), ("kat", null), ("yatak", null))))));
        // Floor 0 is labelled "Zemin kat" and floor 3 "3. kat". The empty value stands for all
        // floors, and choosing it removes kat.
        var katSecim = Ui.Secim(null,
            new[] { new SecimOgesi("", "Tüm katlar") }.Concat(katlar.Select(k => new SecimOgesi(k.ToString(Yp.Inv), k == 0 ? "Zemin kat" : k.ToString(Yp.Inv) + ". kat"))),
            kat?.ToString(Yp.Inv) ?? "");
        katSecim.Width = 140;
        katSecim.Degisti += (_, _) => Git(b, ("kat", string.IsNullOrEmpty(katSecim.SeciliDeger) ? null : katSecim.SeciliDeger), ("yatak", null));
        var tarihGirdi = Ui.Tarih(null, Cevir.Tarih(tarih));
        tarihGirdi.Width = 150;
        // An empty date picker removes the tarih parameter, which shows today again.
        var tarihUygula = Ui.Buton("Tarihe göre göster", "hayalet", "takvim", () => Git(b, ("tarih", tarihGirdi.Deger is { } secilen ? Yp.TarihMetni(secilen) : null)));
        var bugunDugme = Ui.Buton("Bugün", "hayalet", null, () => Git(b, ("tarih", null)));
        var gelecek = Yp.GelecekDonem(app);
        var altSatir = YpRaporlar.Satir(sekmeler, katSecim, tarihGirdi, tarihUygula, bugunDugme);
        // The next-period button jumps to that period's start date and clears the selected bed.
        if (gelecek is not null)
            altSatir.Children.Add(Ui.Buton("Gelecek dönem: " + gelecek.Metin("ad"), "hayalet", "ileri",
                () => Git(b, ("tarih", gelecek.Metin("baslangic")), ("yatak", null))));
        // The cast assumes every child of the filter row is a FrameworkElement.
        foreach (var c in altSatir.Children) ((FrameworkElement)c).VerticalAlignment = VerticalAlignment.Center;

        // The floor filter applies only to the room cards. The bed list below covers the whole
        // building, so the status counts are building-wide.
        var odalar = odaKayitlari.Where(o => kat == null || o.Tam("kat") == kat).ToList();
        var yataklar = app.Db.Satirlar("SELECT y.* FROM `yatak` y JOIN `oda` o ON o.`id` = y.`oda_id` " +
            "WHERE o.`bina_id` = ? ORDER BY y.`yatak_kodu`", bina.Id);
        // For each status key, this counts the building's beds whose mapped state equals that key,
        // and beds absent from the map count as "bos". For example, 10 beds with 7 mapped as
        // "dolu" and 3 absent give dolu 7 and bos 3. A mapped state that is not a key is counted
        // nowhere.
        var sayim = Yp.YatakDurum.Keys.ToDictionary(k => k, k => yataklar.Count(y => (harita.TryGetValue(y.Id, out var h) ? h.Durum : "bos") == k));
        var ogrenciAdCache = new Dictionary<long, string>();
        // Memoises student display names so each student is looked up at most once per render,
        // even though a student could appear on several boxes.
        string OgrenciAd(long id) => ogrenciAdCache.TryGetValue(id, out var ad) ? ad : ogrenciAdCache[id] = app.GorunumAdi("ogrenci", id);
        var ozet = YpArayuz.Rozetler(Yp.YatakDurum.Select(kv => Ui.Rozet(kv.Value + " · " + sayim[kv.Key].ToString(Yp.Inv), Yp.YatakRenk[kv.Key], true))
            .ToArray());

        var sol = new List<UIElement>();
        foreach (var o in odalar)
        {
            var yatakKutulari = new WrapPanel();
            foreach (var y in yataklar.Where(y => y.Tam("oda_id") == o.Id))
            {
                // A bed absent from the map gets an empty state with no student, end date or
                // reservation start.
                var hali = harita.TryGetValue(y.Id, out var h) ? h : new Yp.YatakHali("bos", null, null, null);
                // Clicking a box sets only yatak. The box whose id equals hedefYatakId is drawn as
                // selected.
                yatakKutulari.Children.Add(YatakKutusu(y, hali, hali.OgrenciId is { } oid ? OgrenciAd(oid) : null, y.Id == hedefYatakId, () => Git(b, ("yatak", y.Id))));
            }

            // The placeholder keeps rooms without beds visible as cards.
            if (yatakKutulari.Children.Count == 0) yatakKutulari.Children.Add(Ui.Ipucu("Yatak tanımlı değil."));
            // An unknown room-type code is shown as its raw text.
            var odaTipiAdi = Yp.OdaTipleri.TryGetValue(o.Metin("oda_tipi"), out var tipAd) ? tipAd : o.Metin("oda_tipi");
            // Builds a title such as "101 · <type> · banyolu · kız". The gender suffix appears
            // only for the values "kiz" and "erkek".
            var baslik = o.Metin("oda_no") + " · " + odaTipiAdi + (o.Bool("banyolu") ? " · banyolu" : "") +
                (o.Metin("cinsiyet") is "kiz" or "erkek" ? " · " + (o.Metin("cinsiyet") == "kiz" ? "kız" : "erkek") : "");
            // Only rooms whose durum is not "aktif" get a status badge in the card header.
            sol.Add(Ui.Kart(yatakKutulari, baslik, o.Metin("durum") != "aktif" ? Ui.SecimRozeti(app, "oda", "durum", o["durum"]) : null));
        }

        // A building without rooms shows an add-room card that passes bina_id to the new record
        // and refreshes only if a record was created.
        var odaIzgarasi = sol.Count == 0 ? Ui.Kart(Ui.Bos("Bu binada oda tanımlı değil.", "yatak",
            Ui.Buton("Oda ekle", "ana", "ekle", () => { if (Gezgin.YeniKayit("oda", new { bina_id = bina.Id }) != null) b.Yenile(); }))) : Ui.Izgara(sol, 2, 14, 300);

        // The room grid (or the empty-building card) goes in column 0 and the side panel in the
        // fixed 390-pixel column 2. Column 1 is only a 16-pixel gap.
        var yanPanel = YanPanel(app, b, hedefYatakId, harita, tarih);
        var govde = new Grid();
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 320 });
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        govde.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(390) });
        odaIzgarasi.VerticalAlignment = VerticalAlignment.Top;
        ((FrameworkElement)yanPanel).VerticalAlignment = VerticalAlignment.Top;
        // odaIzgarasi gets no Grid.SetColumn call, so it stays in the default column 0.
        govde.Children.Add(odaIzgarasi);
        Grid.SetColumn(yanPanel, 2);
        govde.Children.Add(yanPanel);

        // BinaDoluluk receives only the building id, so the subtitle is not tied to the selected
        // date or floor.
        var doluluk = Yp.BinaDoluluk(app, bina.Id);
        var icerik = Ui.Dikey(14, sekmeCubugu, Ui.Kart(Ui.Dikey(10, altSatir, ozet)));
        // The notice appears whenever the viewed date differs from today, because states are then
        // computed for that date.
        if (tarih != Tr.Bugun())
            icerik.Children.Add(Ui.Uyari(Tr.TarihBicim(tarih) + " tarihindeki durum gösteriliyor (rezerve = o tarihte başlayacak taslak / imzalı sözleşme).", "bilgi"));
        var bekleyenOgrenci = Tam(b, "ogrenci");
        // The registration hint shows only while no bed is selected. Once a bed is chosen, the
        // side panel takes over.
        if (bekleyenOgrenci > 0 && hedefYatakId == 0)
            icerik.Children.Add(Ui.Uyari(app.GorunumAdi("ogrenci", bekleyenOgrenci) + " için kayıt: boş (yeşil) bir yatağa tıklayın.", "bilgi"));
        icerik.Children.Add(govde);
        return new SayfaIcerigi(icerik, "Doluluk planı — " + bina.Metin("ad"))
        {
            AltBaslik = doluluk.Dolu.ToString(Yp.Inv) + " / " + doluluk.Aktif.ToString(Yp.Inv) + " yatak dolu · %" + Tr.SayiKisa(doluluk.Yuzde, 1)
        };
    }

    /// <summary>
    /// Yatak kutusu: yatak kodu, altında öğrenci adı (yoksa hal adı); hal rengine göre zemin ve kenarlık.
    /// </summary>
    private static Border YatakKutusu(Kayit y, Yp.YatakHali h, string? ogrenci, bool secili, Action tikla)
    {
        // YatakRenk and YatakDurum are indexed directly, so h.Durum must be a key in both
        // dictionaries.
        var renk = Yp.YatakRenk[h.Durum];
        var ic = new StackPanel();
        var kod = Ui.Yazi(y.Metin("yatak_kodu"), false, 12, true); kod.TextTrimming = TextTrimming.CharacterEllipsis;
        ic.Children.Add(kod);
        var alt = Ui.Yazi(ogrenci ?? Yp.YatakDurum[h.Durum], ogrenci == null, 11.5); alt.TextTrimming = TextTrimming.CharacterEllipsis;
        ic.Children.Add(alt);
        var kutu = new Border
        {
            Width = 128, Height = 52, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(8, 5, 8, 5),
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(secili ? 2.5 : 1), Cursor = System.Windows.Input.Cursors.Hand,
            Child = ic,
            ToolTip = y.Metin("yatak_kodu") + " — " + Yp.YatakDurum[h.Durum] + (ogrenci != null ? "\n" + ogrenci : "") +
                (h.Bitis != null ? "\nSözleşme bitişi: " + Tr.TarihBicim(h.Bitis) : "") +
                (h.RezBas != null && h.Durum == "rezerve" ? "\nRezervasyon başlangıcı: " + Tr.TarihBicim(h.RezBas) : "")
        };
        // Colours are set as resource references so they follow the palette. A selected box uses
        // AccentBrush and a 2.5-pixel border instead of the state colour and 1 pixel.
        kutu.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        kutu.SetResourceReference(Border.BorderBrushProperty, secili ? "AccentBrush" : RenkPaleti.Anahtar(renk));
        // Marking the click handled keeps it from also reaching elements behind the box.
        kutu.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
        return kutu;
    }

    /// <summary>
    /// Yan panel: seçili yatağın haline göre bakım uyarısı, dolu paneli, rezerve paneli ya da kayıt sihirbazı;
    /// yatak seçili değilse kısa bir açıklama görünür.
    /// </summary>
    private static UIElement YanPanel(Uygulama app, SayfaBaglami b, long yatakId, Dictionary<long, Yp.YatakHali> harita, string tarih)
    {
        // No selected bed, or an id that YatakBilgi cannot resolve, shows the help card instead.
        var yb = yatakId > 0 ? Yp.YatakBilgi(app, yatakId) : null;
        if (yb == null) return Ui.Kart(Ui.Dikey(10,
            Ui.Yazi("Bir yatağa tıklayın:", false, 13, false, true),
            Ui.ZenginYazi(("Boş", true), " yatakta kayıt sihirbazı (öğrenci, dönem tarifesi, indirimler, depozito, taksit planı)."),
            Ui.ZenginYazi(("Dolu", true), " yatakta öğrenci özeti, oda değişimi ve ayrılış (oda kontrolü, hasar, fesih ve depozito hesabı)."),
            Ui.ZenginYazi(("Rezerve", true), " yatakta sözleşme ve yerleştirme."),
            Ui.Ipucu("Cinsiyet, öğrenim düzeyi (lise / üniversite) ve yatak çakışması kuralları kayıt sırasında denetlenir.")),
            "Yatak işlemleri");
        // As in the grid, a bed absent from the map is treated as empty.
        var hali = harita.TryGetValue(yatakId, out var h) ? h : new Yp.YatakHali("bos", null, null, null);
        var baslik = yb.Metin("yatak_kodu") + " — " + Yp.YatakDurum[hali.Durum];
        var kapat = Ui.Buton("Kapat", "hayalet", "kapat", () => Git(b, ("yatak", null)));

        UIElement icerik;
        // Maintenance is checked first, so such a bed never reaches the wizard or the contract
        // panels.
        if (hali.Durum == "bakimda")
            icerik = Ui.Dikey(10, Ui.Uyari("Yatak bakımda ya da oda kullanıma kapalı; yerleşim ve sözleşme yapılamaz.", "uyari"),
                Ui.Buton("Yatak kaydını aç", "ikincil", "duzenle", () => Gezgin.Ac("yatak", yatakId)));
        else if (hali.Durum is "dolu" or "ayrilacak" && tarih == Tr.Bugun() && Yp.AktifYerlesim(app, yatakId) is { } y)
            icerik = DoluPanel(app, b, yb, y);
        else if (hali.Durum == "rezerve" || (hali.Durum is "dolu" or "ayrilacak" && tarih != Tr.Bugun()))
            icerik = RezervePanel(app, b, yb, tarih);
        else icerik = KayitSihirbaziPaneli.Ciz(app, b, yb, tarih);
        // The card subtitle reads building · room · room type, and an unknown type code is shown
        // raw.
        return Ui.Kart(icerik, baslik, kapat, yb.Metin("bina_ad") + " · " + yb.Metin("oda_no") + " · " + (Yp.OdaTipleri.TryGetValue(yb.Metin("oda_tipi"), out var tipAd) ? tipAd : yb.Metin("oda_tipi")));
    }

    /// <summary>
    /// Rezerve / ileri tarihli yatak: o tarihte süren taslak, imzalı ve aktif sözleşmeler; başlamış imzalı sözleşmenin
    /// öğrencisi henüz yerleşmemişse "Şimdi yerleştir" ile yerleşim kaydı açılır.
    /// </summary>
    private static UIElement RezervePanel(Uygulama app, SayfaBaglami b, Kayit yb, string tarih)
    {
        // The record from YatakBilgi carries the bed id as "yatak_id", not as its own Id.
        var yatakId = yb.Tam("yatak_id");
        var kutu = Ui.Dikey(10);
        // The filter bounds only the end date. Draft, signed and active contracts that start after
        // the viewed date are therefore listed too, ordered by start.
        var sozlesmeler = app.Listele("sozlesme", new Kosul
        {
            ["yatak_id"] = yatakId,
            ["durum"] = new[] { "taslak", "imzalandi", "aktif" },
            ["bitis >="] = tarih
        }, "baslangic ASC");
        if (sozlesmeler.Count == 0) kutu.Children.Add(Ui.Bos("Bu tarihte yatağa ait sözleşme yok.", "belge"));
        foreach (var s in sozlesmeler)
        {
            kutu.Children.Add(Ui.TanimListesi(
                ("Sözleşme", Ui.Baglanti(s.Metin("sozlesme_no"), () => Gezgin.Ac("sozlesme", s.Id))),
                ("Öğrenci", app.GorunumAdi("ogrenci", s.Tam("ogrenci_id"))),
                ("Dönem", app.GorunumAdi("donem", s.Tam("donem_id"))),
                ("Tarih", Tr.TarihBicim(s["baslangic"]) + " – " + Tr.TarihBicim(s["bitis"])),
                ("Durum", Ui.SecimRozeti(app, "sozlesme", "durum", s["durum"]))));

            // The button appears only when all of these hold: the contract is signed, its start is
            // on or before today by ordinal comparison of the date texts, the student has no
            // placement, and the user may write placements.
            if (s.Metin("durum") == "imzalandi" && string.CompareOrdinal(s.Metin("baslangic"), Tr.Bugun()) <= 0 &&
                Yp.OgrenciYerlesimi(app, s.Tam("ogrenci_id"), null) == null && app.Kimlik.Izin("yerlesim", "yaz"))
                kutu.Children.Add(Ui.Buton("Şimdi yerleştir", "ana", "giris", () =>
                {
                    // The new placement links the student, this bed and the contract as a first
                    // placement, stamped with the current time and user. Notification and refresh
                    // happen only when Dene reports success.
                    if (KayitIslemleri.Dene(app, () => app.Kaydet("yerlesim", new Kayit
                        {
                            ["ogrenci_id"] = s.Tam("ogrenci_id"),
                            ["yatak_id"] = yatakId,
                            ["sozlesme_id"] = s.Id,
                            ["hareket_turu"] = "ilk_yerlesim",
                            ["giris_zamani"] = Yp.Simdi(),
                            ["teslim_eden_personel"] = Yp.KullaniciId(app)
                        })))
                    {
                        KayitIslemleri.Duyur("yerlesim", 0);
                        app.Bildir("basari", "Yerleşim kaydedildi; KBS giriş bildirimi bekleyenlere eklendi.");
                        b.Yenile();
                    }
                }));

            if (s.Metin("durum") == "taslak")
                kutu.Children.Add(Ui.Ipucu("Taslak sözleşme yatağı rezerve eder; imzalanınca ödeme planı üretilir."));
        }

        return kutu;
    }

    /// <summary>Dolu yatak: öğrenci özeti, oda değişimi ve ayrılış (oda çıkış kontrolü, hasar ve fesih hesabı).</summary>
    private static UIElement DoluPanel(Uygulama app, SayfaBaglami b, Kayit yb, Kayit ye)
    {
        var ogrId = ye.Tam("ogrenci_id");
        // A missing student becomes an empty record, so the summary shows blank names instead of
        // failing.
        var ogr = app.Bul("ogrenci", ogrId) ?? new Kayit();
        // A placement with contract id 0 has no contract, which shows "—" and skips the
        // termination preview.
        var soz = ye.Tam("sozlesme_id") > 0 ? app.Bul("sozlesme", ye.Tam("sozlesme_id")) : null;
        var kutu = Ui.Dikey(12);
        kutu.Children.Add(Ui.TanimListesi(
            ("Öğrenci", Ui.Baglanti(ogr.Metin("ad") + " " + ogr.Metin("soyad"), () => Gezgin.Ac("ogrenci", ogrId))),
            ("Okul", ogr.Metin("okul").Length > 0 ? ogr.Metin("okul") : "—"),
            ("Yerleşim", Tr.TarihSaatBicim(ye["giris_zamani"])),
            ("Sözleşme", soz == null ? "—" : soz.Metin("sozlesme_no") + " · " + Tr.TarihBicim(soz["bitis"]) + "'e kadar"),
            ("Şu an", Ui.Rozet(Yp.YurtDurum[Yp.YurtDurumu(app, ogrId)], Yp.YurtRenk[Yp.YurtDurumu(app, ogrId)], true)),
            ("Açık borç", Yp.ParaGorur(app) ? Tr.ParaBicim(Yp.Borc(app, ogrId, false), "₺") : "—")));
        // Without placement write permission, the panel stops after the summary.
        if (!app.Kimlik.Izin("yerlesim", "yaz"))
        {
            kutu.Children.Add(Ui.Ipucu("Oda değişimi ve ayrılış için yerleşim yazma yetkisi gerekir."));
            return kutu;
        }

        // Target beds must not be under maintenance, must sit in an active room of an active
        // building, and must not be the current bed. Each remaining candidate costs one
        // AktifYerlesim call to exclude occupied beds.
        var bosYataklar = app.Db.Satirlar("SELECT y.`id`, y.`yatak_kodu`, b.`ad` AS bina FROM `yatak` y JOIN `oda` o ON o.`id` = y.`oda_id` " +
                "JOIN `bina` b ON b.`id` = o.`bina_id` WHERE COALESCE(y.`bakimda`,0) = 0 AND o.`durum` = 'aktif' AND b.`aktif` = 1 " +
                "ORDER BY b.`ad`, y.`yatak_kodu`")
            .Where(y => y.Id != yb.Tam("yatak_id") && Yp.AktifYerlesim(app, y.Id, null) == null).ToList();
        var hedef = Ui.AramaliSecim("Hedef yatak",
            bosYataklar.Select(y => new SecimOgesi(y.Id.ToString(Yp.Inv), y.Metin("yatak_kodu") + " (" + y.Metin("bina") + ")")),
            null, "Aramak için yazın…");
        var degistir = Ui.Buton("Oda değiştir", "ikincil", "ileri", () =>
        {
            // A non-numeric selection, including none at all, only shows a warning.
            if (!Cevir.SayisalMi(hedef.SeciliDeger))
            {
                app.Bildir("uyari", "Hedef yatağı seçin.");
                return;
            }

            var hid = Cevir.Tam(hedef.SeciliDeger);
            if (KayitIslemleri.Dene(app, () => Yp.OdaDegistir(app, ogrId, hid, null)))
            {
                KayitIslemleri.Duyur("yerlesim", 0);
                app.Bildir("basari", "Oda değişimi kaydedildi; eski yerleşim kapandı.");
                // After the change, the target bed becomes the selection, so the panel follows the
                // student to the new bed.
                Git(b, ("yatak", hid));
            }
        });
        kutu.Children.Add(Ui.UstBaslik("Oda değişimi"));
        kutu.Children.Add(Ui.Dikey(8, hedef, degistir));

        // The departure inputs round-trip through the ayr_* parameters, so Hesapla can rebuild the
        // page without losing what was typed.
        var ayrTarihMetni = Alan.TarihCoz(Yp.M(b.Al("ayr_tarih"))) ?? Tr.Bugun();
        var ayrTarih = Ui.Tarih("Ayrılış tarihi", Cevir.Tarih(ayrTarihMetni));
        var nedenler = app.Varlik("sozlesme").Alanlar["fesih_nedeni"].Secenekler;
        var neden = Ui.Secim("Neden", nedenler.Select(kv => new SecimOgesi(kv.Key, kv.Value)),
            Yp.M(b.Al("ayr_neden")).Length > 0 ? Yp.M(b.Al("ayr_neden")) : "okul_degisikligi");
        // With no saved text, the checklist is built from the bed's inventory lines. For example,
        // "Dolap\r\nMasa\n\n" becomes "Dolap: tam\nMasa: tam" after blank lines are dropped and
        // the trailing newline is trimmed.
        var kontrol = Ui.UzunMetin("Oda çıkış kontrolü", Yp.M(b.Al("ayr_kontrol")).Length > 0
            ? Yp.M(b.Al("ayr_kontrol"))
            : Yp.M(yb["demirbas_listesi"]).Replace("\r", "").Split('\n')
                .Where(satir => satir.Trim().Length > 0)
                .Aggregate("", (metin, satir) => metin + satir.Trim() + ": tam\n").TrimEnd());
        // A non-numeric or missing ayr_hasar starts the amount at 0.
        var hasar = Ui.Para("Hasar tutarı", Cevir.SayisalMi(b.Al("ayr_hasar")) ? Cevir.Ondalik(b.Al("ayr_hasar")) : 0m, false, null, null, "₺");
        kutu.Children.Add(Ui.UstBaslik("Ayrılış ve fesih"));
        kutu.Children.Add(Ui.Form(
            (ayrTarih, AlanGenisligi.Yarim),
            (neden, AlanGenisligi.Yarim),
            (kontrol, AlanGenisligi.Tam),
            (hasar, AlanGenisligi.Yarim)));

        // The preview runs only for active or signed contracts. It uses the date and reason as
        // last stored in parameters, so edits appear only after Hesapla. The reason is set on the
        // result of Kopya rather than on soz.
        if (soz != null && soz.Metin("durum") is "aktif" or "imzalandi")
        {
            var kopya = soz.Kopya();
            kopya["fesih_nedeni"] = neden.SeciliDeger;
            var sonuc = Yp.FesihHesap(app, kopya, ayrTarihMetni);
            // A departure on or after the contract end is treated as completion and shows no fee
            // breakdown.
            var donemSonu = string.CompareOrdinal(ayrTarihMetni, soz.Metin("bitis")) >= 0;
            if (donemSonu)
                kutu.Children.Add(Ui.Uyari("Dönem sonu ayrılışı: sözleşme \"Tamamlandı\" olur; depozito iadesi ilişik kesmede hesaplanır.", "bilgi"));
            else
                kutu.Children.Add(Ui.TanimListesi(
                    ("Kullanılan süre", sonuc.GunSayisi.ToString(Yp.Inv) + " gün → " + sonuc.KullanilanAy.ToString(Yp.Inv) + " ay"),
                    ("İhbar bedeli", Tr.ParaBicim(sonuc.Ihbar, "₺")),
                    ("Hak edilen ücret", Ui.Kalin(Tr.ParaBicim(sonuc.HakEdilen, "₺"))),
                    ("Ödenen ücret", Tr.ParaBicim(sonuc.OdenenUcret, "₺")),
                    ("Fark", Tr.ParaBicim(Math.Abs(sonuc.IadeVeyaBorc), "₺") + (sonuc.IadeVeyaBorc >= 0m ? " iade" : " borç"))));
        }

        // Hesapla writes every current input into parameters and rebuilds the page, which
        // recomputes the preview above.
        var hesapla = Ui.Buton("Hesapla", "hayalet", "hesap", () => Git(b,
            ("ayr_tarih", ayrTarih.Deger is { } secilen ? Yp.TarihMetni(secilen) : null),
            ("ayr_neden", neden.SeciliDeger),
            ("ayr_kontrol", kontrol.Deger),
            ("ayr_hasar", hasar.Deger?.ToString(Yp.Inv))));
        var kaydet = Ui.Buton("Ayrılışı kaydet", "tehlike", "cikis", () =>
        {
            // Saving reads the picker directly rather than the stored parameter and falls back to
            // today when the picker is empty. Nothing is saved unless the confirmation is
            // accepted.
            var ayrilisTarihi = ayrTarih.Deger is { } secilen ? Yp.TarihMetni(secilen) : Tr.Bugun();
            if (!Ileti.Sor(app.GorunumAdi("ogrenci", ogrId) + " için " + Tr.TarihBicim(ayrilisTarihi) +
                    " tarihli ayrılış kaydedilecek: yerleşim kapanır, sözleşme feshedilir / tamamlanır ve KBS çıkış bildirimi bekleyenlere düşer. Emin misiniz?",
                    "Ayrılış", "Ayrılışı kaydet", "Vazgeç"))
                return;

            // A missing reason is sent as "diger" and a missing damage amount as 0.
            if (KayitIslemleri.Dene(app, () => Yp.Ayrilis(app, ogrId, ayrilisTarihi, neden.SeciliDeger ?? "diger", kontrol.Deger, hasar.Deger ?? 0m)))
            {
                KayitIslemleri.Duyur("yerlesim", 0);
                KayitIslemleri.Duyur("sozlesme", 0);
                app.Bildir("basari", "Ayrılış kaydedildi. İlişik kesme formunu sözleşmeden yazdırabilirsiniz.");
                // Only the departure parameters are cleared. The yatak selection stays, so the
                // rebuilt panel reflects the bed's new state.
                Git(b, ("ayr_tarih", null), ("ayr_neden", null), ("ayr_kontrol", null), ("ayr_hasar", null));
            }
        });
        kutu.Children.Add(Ui.Yatay(8, hesapla, kaydet));
        return kutu;
    }

}
