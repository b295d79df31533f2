/*
 * Turns records and query results into WPF elements for three record-detail summaries and a set of
 * dashboard cards. The detail methods take the selected Kayit plus the Uygulama and return a
 * titled section. The Pano methods take only the Uygulama and return either an empty-state
 * element, a table or a vertical stack; PanoVeli can also return null. DolulukRengi, P, N and
 * KalanMetni are shared by all of them to format numbers and pick colour keys such as "kirmizi".
 * The class keeps no state, so every call queries the application again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using CY.Arayuz;

namespace YurtPusula
{
    /// <summary>Pano kartları ve kayıt detayındaki özetler — sürücü nesnelerini CY.Arayuz kuruluşuna çevirir.</summary>
    public static class YpArayuz
    {
        /// <summary>Doluluk yüzdesine göre renk.</summary>
        public static string DolulukRengi(decimal yuzde)
        {
            // Thresholds are tested from the highest down and the first match wins: 96 gives
            // "kirmizi", 85 gives "turuncu", exactly 50 gives "yesil", and 49.9 or any negative
            // value gives "mavi".
            if (yuzde >= 95) return "kirmizi";
            if (yuzde >= 80) return "turuncu";
            if (yuzde >= 50) return "yesil";
            return "mavi";
        }

        /// <summary>
        /// Every money amount in this class goes through P, which only delegates to Tr.ParaBicim.
        /// </summary>
        private static string P(decimal x) => Tr.ParaBicim(x);
        /// <summary>
        /// Counts are formatted with Yp.Inv as the format provider; int arguments widen to long
        /// implicitly.
        /// </summary>
        private static string N(long x) => x.ToString(Yp.Inv);

        /// <summary>Durum rozetlerini satır olarak kaydırır.</summary>
        public static UIElement Rozetler(params UIElement[] ogeler)
        {
            // Only FrameworkElement items get the right and bottom gap of 6 and are added. Any
            // other UIElement passed in is dropped without notice.
            var wp = new WrapPanel();
            foreach (var e in ogeler)
                if (e is FrameworkElement f) { f.Margin = new Thickness(0, 0, 6, 6); wp.Children.Add(f); }
            return wp;
        }

        /// <summary>Bina seçilince: aktif yatak, doluluk yüzdesi ve bina belgeleri.</summary>
        public static UIElement BinaDetay(Kayit b, Uygulama app)
        {
            // The occupancy result is fetched once and feeds both stat cards.
            var doluluk = Yp.BinaDoluluk(app, b.Id);
            var istat = Ui.Izgara(new UIElement[] {
                Ui.Istatistik("Aktif yatak", N(doluluk.Aktif), "yatak", "mavi", "Toplam " + N(doluluk.Toplam)),
                Ui.Istatistik("Doluluk", "%" + Tr.SayiKisa(doluluk.Yuzde, 1), "pasta", DolulukRengi(doluluk.Yuzde), N(doluluk.Dolu) + " dolu · " + N(doluluk.Bos) + " boş")
            });

            // Each (Alan, Ad) pair becomes a row. An empty date shows "Girilmedi" in grey;
            // otherwise the day difference sets the badge. For example, -3 gives "3 gün geçti" in
            // red, 30 gives "30 gün" in orange and 31 gives "Geçerli" in green.
            var belgeSatirlari = Yp.BinaBelgeleri
                .Select(x => {
                    object dt = b[x.Alan];
                    if (Yp.M(dt).Length == 0) return new object[] { x.Ad, "—", Ui.Rozet("Girilmedi", "gri") };
                    int kalan = Yp.GunFark(Tr.Bugun(), dt);
                    return new object[] { x.Ad, Tr.TarihBicim(dt), kalan < 0 ? Ui.Rozet(N(-kalan) + " gün geçti", "kirmizi") : kalan <= 30 ? Ui.Rozet(N(kalan) + " gün", "turuncu") : Ui.Rozet("Geçerli", "yesil") };
                })
                .ToList();
            // The plain string "Belge" sits in a TabloSutunu array, so it relies on an implicit
            // string-to-TabloSutunu conversion. The two empty-header columns use the explicit
            // constructor.
            var belgeler = Ui.Tablo(new TabloSutunu[] { "Belge", new TabloSutunu("Bitiş", false, "Auto", 0, false), new TabloSutunu("", false, "Auto", 0, false) }, belgeSatirlari);

            // The id is copied into a local so the button lambdas capture a long instead of the
            // record.
            long bid = b.Id;
            var butonlar = Ui.Yatay(6,
                Ui.Buton("Doluluk planı", "ikincil", "izgara", () => Gezgin.Sayfa("doluluk", new { bina = bid })),
                Ui.Buton("Yurt kartları", "hayalet", "yazdir", () => Gezgin.Yazdir("bina", bid, "yurt-kartlari")));

            return Ui.Bolum("Doluluk ve bina belgeleri", Ui.Dikey(10, istat, butonlar, belgeler));
        }

        /// <summary>Öğrenci seçilince: durum, yatak, borç, avans, sağlık/uyarı notları, hızlı eylemler.</summary>
        public static UIElement OgrenciDetay(Kayit o, Uygulama app)
        {
            long id = o.Id;
            var istat = new List<UIElement>();
            // Current whereabouts are shown only for "aktif" or "kara_liste". The returned key
            // indexes both YurtDurum and YurtRenk, so it must exist in both dictionaries or the
            // indexer throws.
            if (o.Metin("durum") == "aktif" || o.Metin("durum") == "kara_liste")
            {
                string d = Yp.YurtDurumu(app, id);
                istat.Add(Ui.Istatistik("Şu an", Yp.YurtDurum[d], "konum", Yp.YurtRenk[d]));
            }
            // When no bed is returned, the card shows "—".
            istat.Add(Ui.Istatistik("Yatak", Yp.OgrenciYatagi(app, id) ?? "—", "yatak", "mavi"));
            // Debt and advance cards appear only with read permission on "taksit".
            if (app.Kimlik.Izin("taksit", "oku"))
            {
                // The card value is clamped at zero, but the colour uses the raw amount, so -150
                // shows as zero in green. The hint makes a second Borc call with false for the
                // total open amount.
                decimal vadesiGelen = Yp.Borc(app, id, true);
                istat.Add(Ui.Istatistik("Vadesi gelen borç", P(Math.Max(0, vadesiGelen)), "para", vadesiGelen > 0 ? "kirmizi" : "yesil", "Toplam açık: " + P(Yp.Borc(app, id, false))));
                decimal av = Yp.Avans(app, id);
                // The advance card is added only for a positive amount.
                if (av > 0) istat.Add(Ui.Istatistik("Avans", P(av), "cuzdan", "turkuaz"));
            }

            var gruplar = Ui.Dikey(10);
            // Every viewer sees that a health note exists; only users with "saglik" read
            // permission get the pointer to the records, and others are told who can see it.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `saglik` WHERE `ogrenci_id` = ?", id) > 0)
                gruplar.Children.Add(Ui.Uyari("Bu öğrencinin sağlık notu var" + (app.Kimlik.Izin("saglik", "oku") ? " (Sağlık kayıtları)." : "; ayrıntısını yurt müdürü görür.")));
            if (o.Metin("durum") == "kara_liste")
                gruplar.Children.Add(Ui.Uyari("Kara listede: kapı okutmasında kırmızı uyarı verilir.", "hata"));
            // The consent reminder appears only while the date field is empty and the status is
            // "aktif" or "rezerve".
            if (Yp.M(o["kvkk_aydinlatma_tarihi"]).Length == 0 && (o.Metin("durum") == "aktif" || o.Metin("durum") == "rezerve"))
                gruplar.Children.Add(Ui.Uyari("KVKK aydınlatma metni tarihi girilmemiş; KVKK formunu yazdırıp imzalatın.", "bilgi"));
            // For a foreign student with a permit end date, a warning appears within 60 days. For
            // example, -5 gives "5 gün önce bitti" as "hata", 40 gives a "uyari", and 61 gives
            // nothing.
            if (o.Metin("uyruk") == "yabanci" && Yp.M(o["ikamet_izni_bitis"]).Length > 0)
            {
                int kalan = Yp.GunFark(Tr.Bugun(), o["ikamet_izni_bitis"]);
                if (kalan <= 60) gruplar.Children.Add(Ui.Uyari("İkamet izni " + (kalan < 0 ? N(-kalan) + " gün önce bitti" : N(kalan) + " gün sonra bitiyor") + " (" + Tr.TarihBicim(o["ikamet_izni_bitis"]) + ").", kalan < 0 ? "hata" : "uyari"));
            }

            // The stats grid is added after the warnings, so the warnings render above it, in two
            // columns.
            gruplar.Children.Add(Ui.Izgara(istat, 2));
            var kardesler = Yp.Kardesler(app, id);
            if (kardesler.Count > 0)
                gruplar.Children.Add(Ui.ZenginYazi("Kardeş: ", (string.Join(", ", kardesler.Select(k => app.GorunumAdi("ogrenci", k))), true)));

            // Hızlı eylemler
            var eylemler = new WrapPanel();
            // The WhatsApp button depends on both a primary guardian existing and Wa returning
            // non-null.
            var veli = Yp.BirincilVeli(app, id);
            string wa = veli == null ? null : Yp.Wa(veli["telefon"], "Merhaba " + veli.Metin("ad_soyad") + ", " + o.Metin("ad") + " " + o.Metin("soyad") + " hakkında yurt yönetiminden bilgilendirme: ");
            if (wa != null) eylemler.Children.Add(Ui.Buton("Veliye WhatsApp", "ikincil", "whatsapp", () => Ileti.Baglanti(wa)));
            // All three conditions must hold: write permission on "sozlesme", no contract in
            // taslak/imzalandi/aktif, and not blacklisted. Because && short-circuits, the count
            // query runs only when the permission check passes.
            if (app.Kimlik.Izin("sozlesme", "yaz") &&
                app.Db.DegerTam("SELECT COUNT(*) FROM `sozlesme` WHERE `ogrenci_id` = ? AND `durum` IN ('taslak','imzalandi','aktif')", id) == 0 &&
                o.Metin("durum") != "kara_liste")
                eylemler.Children.Add(Ui.Buton("Kayıt sihirbazı", "ikincil", "yatak", () => Gezgin.Sayfa("doluluk", new { ogrenci = id })));
            if (app.Kimlik.Izin("taksit", "oku"))
                eylemler.Children.Add(Ui.Buton("Hesap ekstresi", "hayalet", "pdf", () => Gezgin.Yazdir("ogrenci", id, "hesap-ekstresi")));
            // The same 6-pixel spacing used by Rozetler is applied after all buttons are added;
            // the cast assumes each child is a FrameworkElement.
            foreach (UIElement e in eylemler.Children) ((FrameworkElement)e).Margin = new Thickness(0, 0, 6, 6);
            // An empty action panel is left out instead of adding blank space.
            if (eylemler.Children.Count > 0) gruplar.Children.Add(eylemler);

            return Ui.Bolum("Özet", gruplar);
        }

        /// <summary>Sözleşme seçilince: tutar özeti, fesih ve ilişik kesme önizlemesi.</summary>
        public static UIElement SozlesmeDetay(Kayit s, Uygulama app)
        {
            long id = s.Id;
            // Plan rows come ordered by due date, with id breaking ties.
            var plan = app.Listele("taksit", new Kosul { ["sozlesme_id"] = id }, "vade_tarihi ASC, id ASC");
            // Rows with status "iptal" are left out of both sums, and kalan is total tutar minus
            // total odenen. For example, 1000+1000 due with 1000+200 paid gives 800. Overpayment
            // makes it negative, which the Kalan card shows in green.
            decimal kalan = plan.Where(t => t.Metin("durum") != "iptal").Sum(t => t.Ondalik("tutar")) - plan.Where(t => t.Metin("durum") != "iptal").Sum(t => t.Ondalik("odenen"));

            var cocuklar = Ui.Dikey(10);
            // The approval warning appears while OnayGerekli holds and indirim_onayi is anything
            // other than 1.
            if (Yp.OnayGerekli(s) && s.Tam("indirim_onayi") != 1)
                cocuklar.Children.Add(Ui.Uyari("Toplam indirim azami sınırı aşıyor ya da ek indirim var: sözleşme yönetici onayı bekliyor (taslak).", "uyari"));
            // The "Tahsil edilen" card repeats the paid sum from kalan with the same "iptal"
            // filter, so the two figures stay consistent.
            cocuklar.Children.Add(Ui.Izgara(new UIElement[] {
                Ui.Istatistik("Net ücret", P(s.Ondalik("net_ucret")), "hesap", "mavi", "Liste: " + P(s.Ondalik("liste_ucreti"))),
                Ui.Istatistik("İndirim", P(s.Ondalik("indirim_tutari")), "yuzde", "mor", "%" + Tr.SayiKisa(s["toplam_ind_yuzde"], 4)),
                Ui.Istatistik("Tahsil edilen", P(plan.Where(t => t.Metin("durum") != "iptal").Sum(t => t.Ondalik("odenen"))), "para", "yesil", "Depozito dahil"),
                Ui.Istatistik("Kalan", P(kalan), "cuzdan", kalan > 0 ? "turuncu" : "yesil")
            }, 2));

            // The termination preview is computed as of today and only for "aktif" or "imzalandi"
            // contracts.
            if (s.Metin("durum") == "aktif" || s.Metin("durum") == "imzalandi")
            {
                var f = Yp.FesihHesap(app, s, Tr.Bugun());
                cocuklar.Children.Add(Ui.UstBaslik("Bugün ayrılırsa (fesih önizlemesi)"));
                // In the Fark line, the sign of IadeVeyaBorc picks the wording and Math.Abs shows
                // the magnitude. Zero reads as a refund, and -300 reads as 300 owed by the
                // student.
                cocuklar.Children.Add(Ui.TanimListesi(
                    ("Kullanılan süre", N(f.GunSayisi) + " gün → " + N(f.KullanilanAy) + " ay"),
                    ("Aylık net ücret", P(f.AylikNet)),
                    ("İhbar bedeli", P(f.Ihbar) + " (" + Tr.SayiKisa(f.IhbarAy, 4) + " ay)"),
                    ("Hak edilen ücret", Ui.Kalin(P(f.HakEdilen))),
                    ("Ödenen ücret", P(f.OdenenUcret)),
                    ("Fark", P(Math.Abs(f.IadeVeyaBorc)) + (f.IadeVeyaBorc >= 0 ? " öğrenciye iade" : " öğrenci borcu"))
                ));
                cocuklar.Children.Add(Ui.Ipucu("Fesih için durumu \"Feshedildi\" yapıp fesih tarihi ve nedenini girin (ya da doluluk planından ayrılış yapın): ödenmemiş plan satırları iptal edilir, hak edilen ücret satırı açılır, açık yerleşim kapanır ve KBS çıkış bildirimi bekleyenlere düşer."));
            }
            // These statuses never overlap the preview block's statuses, so at most one of the two
            // blocks is added.
            if (s.Metin("durum") == "feshedildi" || s.Metin("durum") == "tamamlandi")
            {
                var ilisik = Yp.Ilisik(app, s);
                cocuklar.Children.Add(Ui.UstBaslik("İlişik kesme ve depozito iadesi"));
                cocuklar.Children.Add(Ui.TanimListesi(
                    ("Tahsil edilen depozito", P(ilisik.DepozitoTahsil)),
                    ("Açık borç (hasar, fesih, ek hizmet)", P(ilisik.AcikBorc)),
                    ("Depozitodan iade", P(ilisik.DepozitoIade)),
                    ("Fazla ödeme (avans) iadesi", P(ilisik.Avans)),
                    ("Öğrenciye toplam iade", Ui.Kalin(P(ilisik.ToplamIade))),
                    ("Kalan borç", P(ilisik.KalanBorc))
                ));
                cocuklar.Children.Add(Ui.Buton("İlişik kesme formu", "hayalet", "pdf", () => Gezgin.Yazdir("sozlesme", id, "ilisik-kesme")));
            }

            return Ui.Bolum("Ödeme durumu", cocuklar);
        }

        // ── Pano kartlarının sürücüleri ─────────────────────────────────

        /// <summary>Bina bazlı doluluk özeti.</summary>
        public static object PanoDoluluk(Uygulama app)
        {
            var satirlar = new List<object[]>();
            // Building totals accumulate here. toplam sums Aktif, not Dolu plus Bos.
            long toplam = 0, dolu = 0, bos = 0;
            var binalar = app.Listele("bina", new Kosul { ["aktif"] = 1 }, "ad ASC");
            foreach (var b in binalar)
            {
                var d = Yp.BinaDoluluk(app, b.Id);
                toplam += d.Aktif;
                dolu += d.Dolu;
                bos += d.Bos;
                // The bar fraction is capped at 100%, so a building at 110% shows a full bar while
                // its label still reads %110.
                var cubuk = Ui.Dikey(2, Ui.IlerlemeCubugu((double)Math.Min(100, d.Yuzde) / 100.0, DolulukRengi(d.Yuzde), 8), Ui.Ipucu("%" + Tr.SayiKisa(d.Yuzde, 1)));
                satirlar.Add(new object[] { b.Metin("ad"), N(d.Aktif), N(d.Dolu), N(d.Bos), cubuk });
            }

            // The zero guard avoids division by zero. For example, 45 dolu out of 60 gives 75.0.
            decimal yuzde = toplam > 0 ? Yp.Yuvarla((decimal)dolu / toplam * 100, 1) : 0;
            // The empty-state check runs after the loop; with no buildings the loop added nothing,
            // so only the totals computation was wasted.
            if (binalar.Count == 0)
                return Ui.Bos("Bina tanımlı değil.", "bina", Ui.Buton("Bina ekle", "ana", "ekle", () => Gezgin.YeniKayit("bina", null)));
            // Row index i maps straight to binalar[i] because rows were added in the same order.
            return Ui.Tablo(
                new TabloSutunu[] { "Bina", new TabloSutunu("Yatak", true), new TabloSutunu("Dolu", true), new TabloSutunu("Boş", true), new TabloSutunu("Doluluk", false, "110") },
                satirlar, new object[] { "Toplam", N(toplam), N(dolu), N(bos), "%" + Tr.SayiKisa(yuzde, 1) },
                i => Gezgin.Sayfa("doluluk", new { bina = binalar[i].Id }));
        }

        /// <summary>Yurt sayacı: yurtta / dışarıda / izinli / gecikti.</summary>
        public static object PanoYurt(Uygulama app)
        {
            Yp.IzinGecikmeTara(app);
            // Every YurtDurum key starts at zero, so the fixed lookups below never miss. A Durum
            // value outside those keys would throw in the ++ lookup.
            var durum = Yp.YurtDurum.Keys.ToDictionary(k => k, _ => 0);
            foreach (var d in Yp.DurumHaritasi(app).Values) durum[d.Durum]++;

            var izgara = Ui.DengeliIzgara(new UIElement[] {
                Ui.Istatistik("Yurtta", N(durum["yurtta"]), "bina", "yesil", null, () => Gezgin.Sayfa("kapi", null)),
                Ui.Istatistik("Dışarıda", N(durum["disarida"]), "cikis", "turuncu", null, () => Gezgin.Sayfa("kapi", new { filtre = "disarida" })),
                Ui.Istatistik("İzinli", N(durum["izinli"]), "takvim", "mavi", null, () => Gezgin.Liste("izin", new { durum = "disarida" })),
                Ui.Istatistik("Dönüşü geciken", N(durum["gecikti"]), "uyari", durum["gecikti"] > 0 ? "kirmizi" : "gri", null, () => Gezgin.Liste("izin", new { durum = "gecikti" }))
            }, 4, 12, 150);
            // The hint line appears only when some students have status "bilinmiyor".
            if (durum["bilinmiyor"] <= 0) return izgara;
            return Ui.Dikey(8, izgara, Ui.Ipucu(N(durum["bilinmiyor"]) + " öğrencinin son 60 günde kapı hareketi yok."));
        }

        /// <summary>Bina başına akşam yoklama durumu.</summary>
        public static object PanoYoklama(Uygulama app)
        {
            string bugun = Tr.Bugun();
            var satirlar = new List<object[]>();
            var hedefler = new List<Action>();
            foreach (var b in app.Listele("bina", new Kosul { ["aktif"] = 1 }, "ad ASC"))
            {
                // The scheduled time takes the first five characters, so "21:30:00" becomes
                // "21:30". Shorter or empty values fall back to "22:00".
                string saat = Yp.M(b["aksam_yoklama_saati"]).Length >= 5 ? Yp.M(b["aksam_yoklama_saati"]).Substring(0, 5) : "22:00";
                // Only today's latest evening roll-call, by highest id, decides the building's
                // row.
                var y = app.Db.Satir("SELECT * FROM `yoklama` WHERE `bina_id` = ? AND `tarih` = ? AND `tur` = 'aksam' ORDER BY `id` DESC LIMIT 1", b.Id, bugun);
                UIElement rozet;
                string sayim;
                if (y != null && y.Metin("durum") == "kapandi")
                {
                    // PadRight(16) keeps Substring(11, 5) from throwing on short or empty values.
                    // For a "yyyy-MM-dd HH:mm:ss" value it yields HH:mm, and shorter values yield
                    // blanks.
                    rozet = Ui.Rozet("Kapandı " + Yp.M(y["kapanis_zamani"]).PadRight(16).Substring(11, 5), "yesil");
                    sayim = "Var " + N(y.Tam("var_sayisi")) + " · Yok " + N(y.Tam("yok_sayisi")) + " · İzinli " + N(y.Tam("izinli_sayisi"));
                }
                else if (y != null)
                {
                    rozet = Ui.Rozet("Açık — " + N(y.Tam("belirsiz_sayisi")) + " belirsiz", "sari");
                    sayim = "Var " + N(y.Tam("var_sayisi")) + " · Yok " + N(y.Tam("yok_sayisi"));
                }
                else
                {
                    // Both sides are zero-padded 24-hour HH:mm strings, so ordinal comparison
                    // orders them as times. With 22:00 scheduled, at 22:31 the shifted time 22:01
                    // is greater and the row shows "Yapılmadı" in red. At 22:30 the times are
                    // equal, so it stays grey.
                    bool gecti = string.CompareOrdinal(Saat.Simdi.AddMinutes(-30).ToString("HH:mm", Yp.Inv), saat) > 0;
                    rozet = Ui.Rozet(gecti ? "Yapılmadı" : "Saat " + saat, gecti ? "kirmizi" : "gri");
                    sayim = "—";
                }
                // Per-iteration locals give each row's click action its own id values.
                long? yid = y?.Id;
                long bid = b.Id;
                satirlar.Add(new object[] { b.Metin("ad"), rozet, sayim });
                // An existing roll-call is opened by id together with the building; otherwise only
                // the building is passed. The object cast lets the two anonymous types share the
                // conditional expression.
                hedefler.Add(() => Gezgin.Sayfa("yoklama-al", yid.HasValue ? (object)new { id = yid.Value, bina = bid } : new { bina = bid }));
            }
            // hedefler[i] lines up with satirlar[i] because both lists are filled in the same
            // loop.
            return Ui.Tablo(new TabloSutunu[] { "Bina", new TabloSutunu("Akşam yoklaması", false, "Auto", 0, false), "Sayım" }, satirlar, null, i => hedefler[i](), "Bina yok.");
        }

        /// <summary>Geciken dönüşler + 24 saatlik izinsiz gece çıkışı.</summary>
        public static object PanoGecikenler(Uygulama app)
        {
            var cocuklar = Ui.Dikey(6);
            // At most six late returns are listed.
            foreach (var iz in Yp.IzinGecikmeTara(app).Take(6))
            {
                long izId = iz.Id;
                cocuklar.Children.Add(Ui.ListeOgesi(app.GorunumAdi("ogrenci", iz.Tam("ogrenci_id")),
                    "İzin dönüşü " + Tr.TarihSaatBicim(iz["donus_planlanan"]) + " · " + N(iz.Tam("gecikme_dk")) + " dk gecikme",
                    "kirmizi", Ui.Rozet("Gecikti", "kirmizi"), () => Gezgin.Ac("izin", izId)));
            }
            // The cutoff is 24 hours before Saat.Simdi in sortable "yyyy-MM-dd HH:mm:ss" form. Up
            // to six gate events come newest first, so the list holds at most twelve items.
            var kosul = new Kosul { ["uyari"] = new[] { "izinsiz_gece_cikisi", "kara_liste" }, ["zaman >="] = Saat.Simdi.AddHours(-24).ToString("yyyy-MM-dd HH:mm:ss", Yp.Inv) };
            foreach (var g in app.Listele("giris_cikis", kosul, "zaman DESC", 6))
            {
                long gid = g.Id;
                // The warning code is shown through the Yp.Uyari lookup when mapped, and as the
                // raw code otherwise.
                cocuklar.Children.Add(Ui.ListeOgesi(app.GorunumAdi("ogrenci", g.Tam("ogrenci_id")), Tr.TarihSaatBicim(g["zaman"]) + " · " + g.Metin("kapi"),
                    "kirmizi", Ui.Rozet(Yp.Uyari.TryGetValue(g.Metin("uyari"), out var a) ? a : g.Metin("uyari"), "kirmizi"), () => Gezgin.Ac("giris_cikis", gid)));
            }
            // The empty state appears only when neither loop added anything.
            return cocuklar.Children.Count == 0 ? Ui.Bos("Geciken dönüş ve son 24 saatte izinsiz gece çıkışı yok.", "onay") : cocuklar;
        }

        /// <summary>KBS bildirimi bekleyen kayıtlar.</summary>
        public static object PanoKbs(Uygulama app)
        {
            var liste = Yp.KbsBekleyenler(app);
            if (liste.Count == 0) return Ui.Bos("KBS bildirimi bekleyen kayıt yok.", "kalkan");
            // An entry counts as overdue when KalanSaat is negative.
            int gecikmis = liste.Count(k => k.KalanSaat < 0);
            var cocuklar = Ui.Dikey(6, Ui.ZenginYazi((N(liste.Count) + " bekleyen", true), gecikmis > 0 ? " · " + N(gecikmis) + " tanesinin süresi geçti" : string.Empty));
            foreach (var k in liste.Take(5))
            {
                string ogr = app.GorunumAdi("ogrenci", k.Kayit.Tam("ogrenci_id"));
                // Any type other than "giris" or "cikis" is labelled as a guest.
                string tur = k.Tur == "giris" ? "Giriş" : k.Tur == "cikis" ? "Çıkış" : "Yatılı misafir";
                // Guest rows show the visitor's name instead of the student's. Colour bands are
                // below 0 red, below 6 orange, otherwise yellow, so 4.5 gives orange.
                cocuklar.Children.Add(Ui.ListeOgesi(k.Tur == "misafir" ? Yp.M(k.Kayit["ziyaretci_ad_soyad"]) : ogr, tur + " · " + Tr.TarihSaatBicim(k.Zaman),
                    k.KalanSaat < 0 ? "kirmizi" : k.KalanSaat < 6 ? "turuncu" : "sari", Ui.Rozet(KalanMetni(k.KalanSaat), k.KalanSaat < 0 ? "kirmizi" : k.KalanSaat < 6 ? "turuncu" : "sari"),
                    () => Gezgin.Sayfa("kbs", null)));
            }
            return cocuklar;
        }

        /// <summary>"12 sa kaldı" / "3 sa geçti" metni.</summary>
        public static string KalanMetni(double saat) => saat < 0 ? Tr.SayiKisa((decimal)Math.Abs(saat), 1) + " sa geçti" : Tr.SayiKisa((decimal)saat, 1) + " sa kaldı";

        /// <summary>Vadesi geçmiş taksitler — dilim halkası.</summary>
        public static object PanoYaslandirma(Uygulama app)
        {
            // GecikenleriTazele runs before the slices are read.
            Yp.GecikenleriTazele(app);
            var d = YpRaporlar.YaslandirmaDilimleri(app);
            // The slice dictionary must hold keys d1 to d4, or the lookups below throw.
            decimal toplam = d.Values.Sum(x => x.Sum(o => o.Tutar));
            if (toplam <= 0) return Ui.Bos("Vadesi geçmiş taksit yok.", "onay");
            var dilimler = new[] {
                ("1–30 gün", (double)d["d1"].Sum(o => o.Tutar)),
                ("31–60 gün", (double)d["d2"].Sum(o => o.Tutar)),
                ("61–90 gün", (double)d["d3"].Sum(o => o.Tutar)),
                ("90+ gün", (double)d["d4"].Sum(o => o.Tutar))
            };
            // From 10000 upward the centre label shows whole thousands with " B ₺". Math.Round
            // uses banker's rounding, so 23600 becomes 23.6 and shows as 24. Smaller totals go
            // through P.
            return Ui.Dikey(8,
                Ui.HalkaGrafik(dilimler, toplam >= 10000 ? Tr.SayiBicim(Math.Round(toplam / 1000), 0) + " B ₺" : P(toplam), "gecikmiş"),
                Ui.Buton("Yaşlandırma raporu", "hayalet", "grafik", () => Gezgin.Rapor("yaslandirma")));
        }

        /// <summary>Gelecek dönem — taslak / imzalı / yeniden kayıt oranı.</summary>
        public static object PanoGelecekDonem(Uygulama app)
        {
            // Without an active term, the re-enrolment figures stay at zero, but the taslak and
            // imzali counts still appear.
            var donem = Yp.AktifDonem(app);
            var gelecek = Yp.GelecekDonem(app);
            if (gelecek == null) return Ui.Bos("Gelecek dönem tanımlı değil.", "takvim", Ui.Buton("Dönem ekle", "ana", "ekle", () => Gezgin.YeniKayit("donem", null)));
            // Drafts and signed or active contracts are counted separately for the next term.
            long taslak = app.Db.DegerTam("SELECT COUNT(*) FROM `sozlesme` WHERE `donem_id` = ? AND `durum` = 'taslak'", gelecek.Id);
            long imzali = app.Db.DegerTam("SELECT COUNT(*) FROM `sozlesme` WHERE `donem_id` = ? AND `durum` IN ('imzalandi','aktif')", gelecek.Id);
            var (aday, yapan, oran) = donem == null ? (0, 0, 0m) : Yp.YenidenKayitOrani(app, donem.Id, gelecek.Id);
            return Ui.Dikey(8,
                Ui.Izgara(new UIElement[] {
                    Ui.Istatistik("Taslak / rezerve", N(taslak), "takvim", "sari", gelecek.Metin("ad")),
                    Ui.Istatistik("İmzalı", N(imzali), "onay", "yesil"),
                    Ui.Istatistik("Yeniden kayıt", "%" + Tr.SayiKisa(oran, 1), "yenile", "mor", N(yapan) + " / " + N(aday) + " öğrenci")
                }, 3, 10, 140),
                Ui.Buton("Toplu yeniden kayıt", "hayalet", "yenile", () => Gezgin.Sayfa("doluluk", new { sekme = "yeniden" })));
        }

        /// <summary>Açık arıza talepleri ve SLA.</summary>
        public static object PanoAriza(Uygulama app)
        {
            // Open requests come oldest first by opening time.
            var acik = app.Listele("talep_ariza", new Kosul { ["durum"] = new[] { "acik", "atandi", "islemde" } }, "acilis_zamani ASC");
            // The "teknik" role sees only requests assigned to the current user.
            if (Yp.Rol(app) == "teknik") acik = acik.Where(t => t.Tam("atanan") == app.Kimlik.KullaniciId).ToList();
            if (acik.Count == 0) return Ui.Bos("Açık arıza talebi yok.", "onay");
            var asilan = acik.Where(t => Yp.SlaAsildi(app, t)).ToList();
            var cocuklar = Ui.Dikey(6, Ui.ZenginYazi((N(acik.Count) + " açık talep", true), asilan.Count > 0 ? " · " + N(asilan.Count) + " tanesi SLA süresini aştı" : string.Empty));
            // Requests past their SLA come first, then the rest in oldest-first order, capped at
            // five.
            foreach (var t in asilan.Concat(acik.Except(asilan)).Take(5))
            {
                long tid = t.Id;
                // A room id above zero shows the room's display name; otherwise the ortak_alan
                // text is shown.
                string yer = t.Tam("oda_id") > 0 ? app.GorunumAdi("oda", t.Tam("oda_id")) : t.Metin("ortak_alan");
                // Colour priority is SLA exceeded red, then "acil" orange, otherwise blue.
                cocuklar.Children.Add(Ui.ListeOgesi(t.Metin("talep_no") + " · " + app.Goster("talep_ariza", "kategori", t["kategori"]),
                    yer + " · " + Tr.SayiKisa(Yp.SureSaat(t), 1) + " sa",
                    Yp.SlaAsildi(app, t) ? "kirmizi" : t.Metin("oncelik") == "acil" ? "turuncu" : "mavi",
                    Ui.SecimRozeti(app, "talep_ariza", "durum", t["durum"]), () => Gezgin.Ac("talep_ariza", tid)));
            }
            return cocuklar;
        }

        /// <summary>Yaklaşan belge süreleri + ikamet izni.</summary>
        public static object PanoBelgeler(Uygulama app)
        {
            var cocuklar = Ui.Dikey(6);
            // sinir is today plus 30 days.
            string sinir = Tr.TarihEkle(Tr.Bugun(), 30, "day");
            foreach (var b in app.Listele("bina", new Kosul { ["aktif"] = 1 }, "ad ASC"))
                foreach (var (alan, ad) in Yp.BinaBelgeleri)
                {
                    // Empty dates are skipped, as are dates after sinir by ordinal day-string
                    // comparison. Already expired documents therefore still appear.
                    if (Yp.M(b[alan]).Length == 0 || string.CompareOrdinal(Yp.Gun(b[alan]), sinir) > 0) continue;
                    int kalan = Yp.GunFark(Tr.Bugun(), b[alan]);
                    long bid = b.Id;
                    cocuklar.Children.Add(Ui.ListeOgesi(ad, b.Metin("ad") + " · " + Tr.TarihBicim(b[alan]),
                        kalan < 0 ? "kirmizi" : "turuncu", Ui.Rozet(kalan < 0 ? N(-kalan) + " gün geçti" : N(kalan) + " gün", kalan < 0 ? "kirmizi" : "turuncu")
                        , () => Gezgin.Ac("bina", bid)));
                }
            // Only active or reserved foreign students with a permit ending by sinir are listed,
            // including permits already past.
            var yabanciBitis = app.Listele("ogrenci", new Kosul { ["uyruk"] = "yabanci", ["durum"] = new[] { "aktif", "rezerve" }, ["ikamet_izni_bitis <="] = sinir }, "ikamet_izni_bitis ASC");
            foreach (var o in yabanciBitis)
            {
                int kalan = Yp.GunFark(Tr.Bugun(), o["ikamet_izni_bitis"]);
                long oid = o.Id;
                cocuklar.Children.Add(Ui.ListeOgesi("İkamet izni — " + o.Metin("ad") + " " + o.Metin("soyad"), Tr.TarihBicim(o["ikamet_izni_bitis"]), kalan < 0 ? "kirmizi" : "turuncu", Ui.Rozet(kalan < 0 ? N(-kalan) + " gün geçti" : N(kalan) + " gün", kalan < 0 ? "kirmizi" : "turuncu"), () => Gezgin.Ac("ogrenci", oid)));
            }
            return cocuklar.Children.Count == 0 ? Ui.Bos("30 gün içinde dolan belge ya da ikamet izni yok.", "onay") : cocuklar;
        }

        /// <summary>Ayrılışta bekleyen depozito iadeleri.</summary>
        public static object PanoDepozito(Uygulama app)
        {
            // The waiting threshold defaults to 7 days.
            int gun = (int)app.SektorAyarTam("depozito_iade_gun", 7);
            // At most eight departed contracts are listed, earliest termination first.
            var liste = app.Listele("sozlesme", new Kosul { ["durum"] = new[] { "feshedildi", "tamamlandi" }, ["depozito_iade_durumu"] = "bekliyor" }, "fesih_tarihi ASC", 8);
            if (liste.Count == 0) return Ui.Bos("Depozito iadesi bekleyen ayrılmış öğrenci yok.", "onay");
            var satirlar = liste.Select(s =>
            {
                // The termination date is used when present; otherwise the contract end date.
                object tarih = Yp.M(s["fesih_tarihi"]).Length > 0 ? s["fesih_tarihi"] : s["bitis"];
                // The arguments are reversed compared with the other GunFark calls, so the result
                // counts days since departure. With the default threshold of 7, a 10-day wait
                // shows red.
                int gunFark = Yp.GunFark(tarih, Tr.Bugun());
                return new object[] { app.GorunumAdi("ogrenci", s.Tam("ogrenci_id")), Tr.TarihBicim(tarih), P(s.Ondalik("depozito_iade")), Ui.Rozet(N(gunFark) + " gün", gunFark > gun ? "kirmizi" : "sari") };
            }).ToList();
            return Ui.Tablo(new TabloSutunu[] { "Öğrenci", new TabloSutunu("Ayrılış", false, "Auto", 0, false), new TabloSutunu("İade", true), new TabloSutunu("Bekleme", false, "Auto", 0, false) }, satirlar, null, i => Gezgin.Ac("sozlesme", liste[i].Id));
        }

        /// <summary>Veli rolü — bağlı öğrencilerin özeti (veli portalı).</summary>
        public static object PanoVeli(Uygulama app)
        {
            var oidler = Yp.PanelOgrencileri(app);
            // A null id list passes straight through as a null result. An empty array instead
            // yields a message card.
            if (oidler == null) return null;
            if (oidler.Length == 0)
                return Ui.Kart(Ui.Bos("Hesabınıza bağlı öğrenci bulunamadı. Yurt yönetimiyle iletişime geçin.", "kullanicilar"), "Panel");
            var kartlar = new List<UIElement>();
            foreach (long oid in oidler)
            {
                var o = app.Bul("ogrenci", oid);
                // Ids with no matching student are skipped without a card.
                if (o != null) kartlar.Add(Ui.Kart(VeliPaneliSayfasi.OgrenciOzeti(app, o, true), o.Metin("ad") + " " + o.Metin("soyad"), Ui.Buton("Panel", "hayalet", "ileri", () => Gezgin.Sayfa("veli-paneli", new { ogrenci = oid }))));
            }
            // The grid uses one column for zero or one card and two otherwise; zero happens when
            // every lookup failed.
            return Ui.Izgara(kartlar, Math.Min(2, Math.Max(1, kartlar.Count)), 16, 360);
        }
    }
}
