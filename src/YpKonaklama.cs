using System.Security.Cryptography;
using CY.Veri;

namespace YurtPusula;

/// <summary>Konaklama kuralları: oda ve yataklar, öğrenci ve veliler, dönem ve sözleşme, taksit ve tahsilat,
/// fesih ve ilişik kesme, yerleşim, yeniden kayıt ve ayrılış.</summary>
public static partial class Yp
{
    /// <summary>
    /// Day state of one bed as built by YatakHalleri: Durum is bakimda, ayrilacak, dolu, rezerve or
    /// bos; OgrenciId is set for occupied and reserved beds, Bitis only for occupied beds whose
    /// placement has a contract end, and RezBas only for reserved beds (the reserving contract's
    /// start).
    /// </summary>
    public sealed record YatakHali(string Durum, long? OgrenciId, string? Bitis, string? RezBas);
    /// <summary>
    /// Counts from BinaDoluluk: Aktif excludes maintenance beds, Dolu counts both dolu and
    /// ayrilacak, and Yuzde is Dolu as a percentage of Aktif with one decimal.
    /// </summary>
    public sealed record DolulukOzeti(int Toplam, int Aktif, int Dolu, int Bos, decimal Yuzde);
    /// <summary>
    /// Result of FesihHesap; IadeVeyaBorc is OdenenUcret minus HakEdilen, so a positive value is
    /// owed back to the student and a negative value is still owed by them.
    /// </summary>
    public sealed record FesihSonucu(int GunSayisi, int KullanilanAy, decimal AylikNet, decimal IhbarAy, decimal Ihbar,
        decimal HakEdilen, decimal OdenenUcret, decimal IadeVeyaBorc);
    /// <summary>
    /// Result of Ilisik; ToplamIade is DepozitoIade plus Avans, and KalanBorc is the open debt that
    /// the collected deposit does not cover.
    /// </summary>
    public sealed record IlisikSonucu(decimal DepozitoTahsil, decimal Hasar, decimal AcikBorc, decimal DepozitoIade,
        decimal Avans, decimal ToplamIade, decimal KalanBorc);
    /// <summary>
    /// Returned by SozlesmeOnizle: on a rule failure only Hata is set (Sozlesme null, OnayGerekli
    /// false, Plan empty); otherwise Hata is null and Sozlesme is the priced copy.
    /// </summary>
    public sealed record SozlesmeOnizleme(string? Hata, Kayit? Sozlesme, bool OnayGerekli, IEnumerable<Kayit> Plan);
    /// <summary>
    /// Candidate from YenidenKayitAdaylari: the student, their latest running contract in the
    /// source period, and HedefteVar when any non-cancelled contract, drafts included, already
    /// exists in the target period.
    /// </summary>
    public sealed record YenidenKayitAdayi(Kayit Ogrenci, Kayit Sozlesme, bool HedefteVar);

    /// <summary>
    /// Card codes are 12 characters drawn from these 25 symbols: 19 letters and 6 digits, without
    /// B, I, O, Q, S, W, X and without 0, 1, 5, 8.
    /// </summary>
    private const string KartAlfabesi = "ACDEFGHJKLMNPRTUVYZ234679";
    /// <summary>
    /// Statuses treated as a running contract (signed or active); used both for Contains checks and
    /// as a status list in Kosul filters.
    /// </summary>
    private static readonly string[] SurenSozlesme = ["imzalandi", "aktif"];
    /// <summary>
    /// Options handed to the follow-up saves made from hooks; KayitSihirbazi, OdaDegistir, Ayrilis
    /// and TopluYenidenKayit call Kaydet without it.
    /// </summary>
    private static KaydetSecenek Sessiz => KaydetSecenek.SessizSecenek;

    /// <summary>Alan boşsa verilen değeri yazar.</summary>
    private static void BosIse(Kayit k, string alan, object? deger)
    {
        // Only an empty value is replaced, so a value the caller already put in k always wins over
        // the default.
        if (Cevir.Bos(k[alan])) k[alan] = deger;
    }

    /// <summary>Ayrılış/fesih gününün çıkış anı: bugünse şimdi, değilse öğlen.</summary>
    private static string CikisAni(string tarih) => tarih == Tr.Bugun() ? Simdi() : tarih + " 12:00:00";

    /// <summary>Saklı kayıt (sanal alanlar hesaplanmadan); yoksa null.</summary>
    private static Kayit? KayitOku(Uygulama app, string varlik, long id) =>
        id > 0 ? app.Listele(varlik, new Kosul { ["id"] = id }, null, 1).FirstOrDefault() : null;

    /// <summary>
    /// Latest placement with no exit time, whether or not its entry time lies in the future;
    /// AnlikYerlesim also requires giris_zamani to be at or before the given moment.
    /// </summary>
    private static Kayit? AcikYerlesim(Uygulama app, long ogrenciId) => app.Db.Satir(
        "SELECT * FROM `yerlesim` WHERE `ogrenci_id` = ? AND `cikis_zamani` IS NULL ORDER BY `giris_zamani` DESC LIMIT 1", ogrenciId);

    // ── Yatak ve oda ───────────────────────────────────────────────

    public static Dictionary<long, YatakHali> YatakHaritasi(Uygulama app, string tarih) => YatakHalleri(app, tarih, null, null);

    /// <summary>Yatakların o günkü hali (ileri tarihte açık yerleşim sözleşme bitişine kadar sürer); bina ya da yatak süzgeci isteğe bağlı.</summary>
    private static Dictionary<long, YatakHali> YatakHalleri(Uygulama app, string tarih, long? binaId, long? yatakId)
    {
        // Today is evaluated at the current moment and any other date at its last second, so a
        // placement entered at any time on that day counts as occupying the bed.
        var an = tarih == Tr.Bugun() ? Simdi() : tarih + " 23:59:59";
        // A placement occupies the bed at an if it entered by then and either exits later or is
        // still open. An open placement counts for today and past dates unconditionally, but for a
        // future date only while its contract end (unbounded with no contract) is on or after that
        // date. Dates are compared as text, which relies on fixed-width year-month-day values.
        // When several rows match one bed, the first row returned is kept.
        var dolu = app.Db.Satirlar(
                "SELECT ye.`yatak_id`, ye.`ogrenci_id`, s.`bitis` FROM `yerlesim` ye LEFT JOIN `sozlesme` s ON s.`id` = ye.`sozlesme_id` "
                + "WHERE ye.`giris_zamani` <= ? AND (ye.`cikis_zamani` > ? OR ye.`cikis_zamani` IS NULL AND (? <= ? OR COALESCE(s.`bitis`, '9999-12-31') >= ?)) "
                + "AND (? IS NULL OR ye.`yatak_id` = ?)", an, an, tarih, Tr.Bugun(), tarih, yatakId, yatakId)
            .GroupBy(r => r.Tam("yatak_id")).ToDictionary(g => g.Key, g => g.First());
        // Reservations are draft or signed contracts whose range includes the date; ordering by
        // start makes First the earliest-starting one per bed. Active contracts are not read here,
        // so they show through their placement only.
        var rezerve = app.Db.Satirlar(
                "SELECT `yatak_id`, `ogrenci_id`, `baslangic` FROM `sozlesme` WHERE `durum` IN ('taslak','imzalandi') "
                + "AND `baslangic` <= ? AND `bitis` >= ? AND (? IS NULL OR `yatak_id` = ?) ORDER BY `baslangic`",
                tarih, tarih, yatakId, yatakId)
            .GroupBy(r => r.Tam("yatak_id")).ToDictionary(g => g.Key, g => g.First());
        var sonuc = new Dictionary<long, YatakHali>();
        // Every bed matching the optional building and bed filters gets exactly one entry in the
        // result.
        foreach (var y in app.Db.Satirlar(
            "SELECT y.`id`, y.`bakimda`, o.`durum` FROM `yatak` y JOIN `oda` o ON o.`id` = y.`oda_id` "
            + "WHERE (? IS NULL OR o.`bina_id` = ?) AND (? IS NULL OR y.`id` = ?)", binaId, binaId, yatakId, yatakId))
        {
            // Precedence: maintenance or a room whose status is neither empty nor aktif, then
            // occupancy, then reservation, then bos; a bed under maintenance is reported as such
            // even if someone is placed in it.
            if (y.Bool("bakimda") || y.Metin("durum") is not ("" or "aktif"))
                sonuc[y.Id] = new YatakHali("bakimda", null, null, null);
            else if (dolu.TryGetValue(y.Id, out var d))
            {
                var bitis = d.Metin("bitis");
                // ayrilacak when the contract ends within 30 days of the date: with bitis 20 days
                // ahead it is ayrilacak, 45 days ahead it is dolu; an end already passed gives a
                // negative difference and also yields ayrilacak. Without a contract end the bed is
                // plain dolu.
                sonuc[y.Id] = new YatakHali(bitis.Length > 0 && GunFark(tarih, bitis) <= 30 ? "ayrilacak" : "dolu",
                    d.Tam("ogrenci_id"), bitis.Length > 0 ? bitis : null, null);
            }
            else if (rezerve.TryGetValue(y.Id, out var r))
                sonuc[y.Id] = new YatakHali("rezerve", r.Tam("ogrenci_id"), null, r.Metin("baslangic"));
            else sonuc[y.Id] = new YatakHali("bos", null, null, null);
        }
        return sonuc;
    }

    /// <summary>
    /// Today's state of one bed; a bed id the query does not find returns bos rather than failing.
    /// </summary>
    public static string YatakDurumu(Uygulama app, Kayit yatak) =>
        YatakHalleri(app, Tr.Bugun(), null, yatak.Id).TryGetValue(yatak.Id, out var h) ? h.Durum : "bos";

    /// <summary>Yatak, oda ve bina bilgisi tek satırda; yoksa null.</summary>
    public static Kayit? YatakBilgi(Uygulama app, long yatakId) => app.Db.Satir(
        "SELECT y.`id` AS yatak_id, y.`yatak_kodu`, y.`bakimda`, o.`id` AS oda_id, o.`oda_no`, o.`oda_tipi`, o.`banyolu`, o.`kat`, "
        + "o.`demirbas_listesi`, o.`cinsiyet` AS oda_cinsiyet, o.`durum` AS oda_durum, b.`id` AS bina_id, b.`ad` AS bina_ad, "
        + "b.`cinsiyet` AS bina_cinsiyet, b.`ogrenci_kabul` FROM `yatak` y JOIN `oda` o ON o.`id` = y.`oda_id` "
        + "JOIN `bina` b ON b.`id` = o.`bina_id` WHERE y.`id` = ?", yatakId);

    /// <summary>Yatağın kabul ettiği cinsiyet: kız/erkek binası, karma binada oda cinsiyeti; kısıt yoksa null.</summary>
    public static string? HedefCinsiyet(Kayit yatakBilgi) => yatakBilgi.Metin("bina_cinsiyet") switch
    {
        "kiz" or "erkek" => yatakBilgi.Metin("bina_cinsiyet"),
        "karma" when yatakBilgi.Metin("oda_cinsiyet") is "kiz" or "erkek" => yatakBilgi.Metin("oda_cinsiyet"),
        _ => null,
    };

    /// <summary>Bakım, cinsiyet ve öğrenim düzeyi kuralları; uymazsa Hata.</summary>
    private static void YatakKurali(Kayit yb, Kayit ogr)
    {
        // Same open-room rule as YatakHalleri: a room status that is empty or aktif counts as
        // usable.
        if (yb.Bool("bakimda") || yb.Metin("oda_durum") is not ("" or "aktif"))
            throw new Hata(yb.Metin("yatak_kodu") + " yatağı bakımda ya da oda kullanıma kapalı.");
        // Checked only when HedefCinsiyet returns a value; the student's cinsiyet must equal it
        // exactly, so a student with no gender recorded is refused from any restricted bed.
        if (HedefCinsiyet(yb) is { } c && ogr.Metin("cinsiyet") != c)
            throw new Hata(yb.Metin("yatak_kodu") + " yatağı yalnız " + (c == "kiz" ? "kız" : "erkek") + " öğrenciler içindir.");
        var kabul = yb.Metin("ogrenci_kabul");
        // Only the two level values restrict a building, and any other ogrenci_kabul accepts
        // everyone. OgrenciTuru maps every level other than ortaogretim to yuksekogretim, so a
        // student with no level recorded is refused from an ortaogretim building.
        if (kabul is "yuksekogretim" or "ortaogretim" && OgrenciTuru(ogr) != kabul)
            throw new Hata(kabul == "yuksekogretim" ? "Yükseköğretim binasına lise öğrencisi yerleştirilemez."
                : "Ortaöğretim binasına yalnız lise öğrencileri yerleştirilebilir.");
    }

    public static DolulukOzeti BinaDoluluk(Uygulama app, long binaId)
    {
        // Today's states for every bed of the building.
        var h = YatakHalleri(app, Tr.Bugun(), binaId, null).Values.ToList();
        // Reserved and empty beds count as active capacity; ayrilacak beds still count as full.
        int aktif = h.Count(x => x.Durum != "bakimda"), dolu = h.Count(x => x.Durum is "dolu" or "ayrilacak");
        // With zero active beds the percentage is 0. Example: 40 beds, 2 under maintenance, 30
        // full gives 30 × 100 / 38 = 78.947…, stored as 78.9.
        return new(h.Count, aktif, dolu, h.Count(x => x.Durum == "bos"), aktif == 0 ? 0m : Yuvarla(dolu * 100m / aktif, 1));
    }

    /// <summary>Binanın en yakın belge bitişine kalan gün; belge girilmemişse null.</summary>
    public static int? BinaBelgeKalan(Kayit bina)
    {
        // Only document date fields that are filled are considered. GunFark from today gives the
        // remaining days, negative once a date has passed, so Min picks the nearest or most
        // overdue one.
        var kalan = BinaBelgeleri.Where(b => M(bina[b.Alan]).Length > 0).Select(b => GunFark(Tr.Bugun(), bina[b.Alan])).ToList();
        return kalan.Count == 0 ? null : kalan.Min();
    }

    public static void OdaOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        var bina = KayitOku(app, "bina", k.Tam("bina_id")) ?? throw new Hata("Oda için bina seçilmeli.");
        // HedefCinsiyet reads this room gender for beds in mixed buildings, so it must be kiz or
        // erkek there; in single-gender buildings it is not checked.
        if (bina.Metin("cinsiyet") == "karma" && k.Metin("cinsiyet") is not ("kiz" or "erkek"))
            throw new Hata("Karma binada odanın cinsiyeti (kız / erkek) seçilmeli.");
        if (k.Tam("kapasite") < 1) throw new Hata("Oda kapasitesi en az 1 olmalı.");
    }

    /// <summary>Yatakları kapasiteye göre oluşturur, fazlasını siler; kodlar oda_no-n.</summary>
    public static void OdaSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Ordering by id fixes each bed's position, which decides its code suffix and which beds
        // are removed when capacity shrinks.
        var yataklar = app.Db.Satirlar("SELECT `id`, `yatak_kodu` FROM `yatak` WHERE `oda_id` = ? ORDER BY `id`", k.Id);
        int n = (int)k.Tam("kapasite");
        // Runs over the larger of capacity and current bed count. Positions past the existing beds
        // are created, positions at or past capacity are deleted (the highest ids), and the rest
        // are renamed with a direct update only when their code differs. Example: room 101 with
        // capacity 4 and two beds keeps or renames 101-1 and 101-2 and creates 101-3 and 101-4;
        // with capacity 1 and three beds, the second and third are deleted.
        for (int i = 0; i < Math.Max(n, yataklar.Count); i++)
        {
            // Inv keeps the number culture-independent; changing oda_no renames every bed of the
            // room.
            var kod = k.Metin("oda_no") + "-" + (i + 1).ToString(Inv);
            if (i >= yataklar.Count)
                app.Kaydet("yatak", new Kayit { ["oda_id"] = k.Id, ["yatak_kodu"] = kod, ["bakimda"] = 0 }, null, null, Sessiz);
            else if (i >= n) app.Sil("yatak", yataklar[i].Id);
            else if (yataklar[i].Metin("yatak_kodu") != kod) app.Db.Guncelle("yatak", new Kayit { ["yatak_kodu"] = kod }, yataklar[i].Id);
        }
    }

    public static void OdaSilOnce(Kayit k, Uygulama app)
    {
        // Beds are removed one by one through app.Sil rather than by a bulk delete.
        foreach (var id in app.Db.KolonTam("SELECT `id` FROM `yatak` WHERE `oda_id` = ?", k.Id)) app.Sil("yatak", id);
    }

    public static void YatakSilOnce(Kayit k, Uygulama app)
    {
        // Any placement or contract on the bed, whatever its status, blocks deletion.
        if (app.Say("yerlesim", new Kosul { ["yatak_id"] = k.Id }) + app.Say("sozlesme", new Kosul { ["yatak_id"] = k.Id }) > 0)
            throw new Hata(k.Metin("yatak_kodu") + " yatağının yerleşim ya da sözleşme kaydı var; silinemez (bakıma alınabilir).");
    }

    public static void BinaSilOnce(Kayit k, Uygulama app)
    {
        // Rooms and period tariffs both reference the building; either one blocks deletion.
        if (app.Say("oda", new Kosul { ["bina_id"] = k.Id }) + app.Say("donem_tarife", new Kosul { ["bina_id"] = k.Id }) > 0)
            throw new Hata("Odası ya da tarifesi olan bina silinemez; pasif yapılabilir.");
    }

    // ── Öğrenci ve veli ────────────────────────────────────────────

    public static void OgrenciOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A new code is generated when none exists or when kart_yenile asks for a replacement.
        if (k.Metin("kart_kodu").Length == 0 || k.Bool("kart_yenile"))
        {
            string kod;
            // Each of the 12 characters is picked independently and uniformly with
            // RandomNumberGenerator; the loop retries until no stored student holds the code.
            do kod = new string(Enumerable.Range(0, 12).Select(_ => KartAlfabesi[RandomNumberGenerator.GetInt32(KartAlfabesi.Length)]).ToArray());
            while (app.Say("ogrenci", new Kosul { ["kart_kodu"] = kod }) > 0);
            k["kart_kodu"] = kod;
        }
        // The renewal flag is cleared on every save, so it acts once and is never stored as set.
        k["kart_yenile"] = 0;
        // Marking a student ayrildi fills the departure date with today only when none was given.
        if (k.Metin("durum") == "ayrildi") BosIse(k, "ayrilis_tarihi", Tr.Bugun());
    }

    public static void OgrenciSilOnce(Kayit k, Uygulama app)
    {
        // Any contract, placement, payment or debt line of the student blocks deletion; otherwise
        // guardian and health records are deleted first.
        if (new[] { "sozlesme", "yerlesim", "tahsilat", "taksit" }.Any(v => app.Say(v, new Kosul { ["ogrenci_id"] = k.Id }) > 0))
            throw new Hata("Sözleşmesi, yerleşimi ya da ödeme kaydı olan öğrenci silinemez; durumu \"ayrıldı\" yapılabilir.");
        foreach (var v in new[] { "veli", "saglik" })
            foreach (var r in app.Listele(v, new Kosul { ["ogrenci_id"] = k.Id })) app.Sil(v, r.Id);
    }

    /// <summary>Öğrencinin o anki (null = şimdi) yerleşimi.</summary>
    public static Kayit? OgrenciYerlesimi(Uygulama app, long ogrenciId, string? zaman = null) => AnlikYerlesim(app, "ogrenci_id", ogrenciId, zaman);

    /// <summary>Yataktaki o anki (null = şimdi) yerleşim.</summary>
    public static Kayit? AktifYerlesim(Uygulama app, long yatakId, string? zaman = null) => AnlikYerlesim(app, "yatak_id", yatakId, zaman);

    /// <summary>
    /// alan is written into the SQL text as a column name; the two callers pass ogrenci_id or
    /// yatak_id.
    /// </summary>
    private static Kayit? AnlikYerlesim(Uygulama app, string alan, long id, string? zaman)
    {
        // A null moment means now; past or future moments can be queried as well.
        var z = zaman ?? Simdi();
        // A placement covers z when it entered at or before z and is still open or exits strictly
        // after z. An exit exactly at z does not count, so at a room change, where the old exit
        // equals the new entry, only the new placement is found.
        return app.Db.Satir("SELECT * FROM `yerlesim` WHERE `" + alan + "` = ? AND `giris_zamani` <= ? AND (`cikis_zamani` IS NULL OR `cikis_zamani` > ?) "
            + "ORDER BY `giris_zamani` DESC LIMIT 1", id, z, z);
    }

    /// <summary>
    /// Building name and bed code joined by a dot; null when the student has no current placement
    /// or the bed row is not found.
    /// </summary>
    public static string? OgrenciYatagi(Uygulama app, long ogrenciId) =>
        OgrenciYerlesimi(app, ogrenciId) is { } y && YatakBilgi(app, y.Tam("yatak_id")) is { } yb
            ? yb.Metin("bina_ad") + " · " + yb.Metin("yatak_kodu") : null;

    public static Kayit? OgrenciBinasi(Uygulama app, long ogrenciId) =>
        OgrenciYerlesimi(app, ogrenciId) is { } y && YatakBilgi(app, y.Tam("yatak_id")) is { } yb ? KayitOku(app, "bina", yb.Tam("bina_id")) : null;

    /// <summary>"ortaogretim" ya da "yuksekogretim".</summary>
    public static string OgrenciTuru(Kayit ogrenci) => ogrenci.Metin("ogrenim_duzeyi") == "ortaogretim" ? "ortaogretim" : "yuksekogretim";

    /// <summary>18 yaşından küçük; doğum tarihi yoksa lise öğrencisi sayılır.</summary>
    public static bool ResitDegil(Kayit ogrenci) => Yas(ogrenci["dogum_tarihi"]) is { } y ? y < 18 : OgrenciTuru(ogrenci) == "ortaogretim";

    /// <summary>Yerleşim ve izinde izin onay yetkili veli gereken öğrenci (reşit değil ya da lise).</summary>
    private static bool YetkiliVeliGerekir(Kayit ogr) => ResitDegil(ogr) || OgrenciTuru(ogr) == "ortaogretim";

    /// <summary>
    /// Primary guardians sort first, then lowest id, so the oldest guardian is returned when none
    /// is marked primary.
    /// </summary>
    public static Kayit? BirincilVeli(Uygulama app, long ogrenciId) =>
        app.Listele("veli", new Kosul { ["ogrenci_id"] = ogrenciId }, "birincil DESC, id ASC", 1).FirstOrDefault();

    /// <summary>
    /// Same ordering, but only among guardians marked as payment responsible; null when none is.
    /// </summary>
    public static Kayit? OdeyenVeli(Uygulama app, long ogrenciId) =>
        app.Listele("veli", new Kosul { ["ogrenci_id"] = ogrenciId, ["odeme_sorumlusu"] = 1 }, "birincil DESC, id ASC", 1).FirstOrDefault();

    /// <summary>
    /// The student's guardian record linked to the logged-in user, if there is one.
    /// </summary>
    public static Kayit? KullaniciVelisi(Uygulama app, long ogrenciId) =>
        app.Listele("veli", new Kosul { ["ogrenci_id"] = ogrenciId, ["kullanici_id"] = app.Kimlik.KullaniciId }, "id ASC", 1).FirstOrDefault();

    /// <summary>Telefonun son 10 hanesi (eşleştirme anahtarı).</summary>
    private static string TelAnahtari(object? tel)
    {
        // Keeps digits only and, when there are more than ten, the last ten, so a prefix does not
        // stop a match: 0 (555) 000 11 22 gives 05550001122 and then 5550001122.
        var r = new string(M(tel).Where(char.IsDigit).ToArray());
        return r.Length > 10 ? r[^10..] : r;
    }

    /// <summary>Verilen telefonlardan birini taşıyan velilerin öğrencileri (hariç tutulan dışında).</summary>
    private static List<long> TelefonOgrencileri(Uygulama app, HashSet<string> telefonlar, long haric) =>
        app.Db.Satirlar("SELECT `ogrenci_id`, `telefon` FROM `veli` WHERE `telefon` IS NOT NULL")
            .Where(v => v.Tam("ogrenci_id") != haric && telefonlar.Contains(TelAnahtari(v["telefon"])))
            .Select(v => v.Tam("ogrenci_id")).Distinct().ToList();

    /// <summary>Veli telefonu ortak olan diğer öğrenciler.</summary>
    public static List<long> Kardesler(Uygulama app, long ogrenciId)
    {
        // Only full ten-digit keys are used, so short or missing numbers never link students.
        // TelefonOgrencileri then scans every guardian with a phone, compares keys in memory and
        // excludes this student.
        var tel = app.Listele("veli", new Kosul { ["ogrenci_id"] = ogrenciId }).Select(v => TelAnahtari(v["telefon"]))
            .Where(t => t.Length == 10).ToHashSet();
        return tel.Count == 0 ? [] : TelefonOgrencileri(app, tel, ogrenciId);
    }

    public static string? KardesMetni(Uygulama app, Kayit veli)
    {
        var tel = TelAnahtari(veli["telefon"]);
        // Names of other students whose guardians share this guardian's phone; a phone with fewer
        // than ten digits yields no names, and the method returns null.
        var adlar = tel.Length == 10 ? TelefonOgrencileri(app, [tel], veli.Tam("ogrenci_id")).Select(id => app.GorunumAdi("ogrenci", id)).ToList() : [];
        return adlar.Count == 0 ? null : string.Join(", ", adlar);
    }

    /// <summary>Birincil işaretlenen veli öğrencinin tek birincil velisi olur.</summary>
    public static void VeliSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // After a guardian is saved as primary, the flag is cleared on the student's other
        // guardians with a direct update, so at most one primary remains after a save through this
        // hook.
        if (k.Bool("birincil"))
            app.Db.Sorgu("UPDATE `veli` SET `birincil` = 0 WHERE `ogrenci_id` = ? AND `id` <> ? AND `birincil` = 1", k.Tam("ogrenci_id"), k.Id);
    }

    public static void VeliSilOnce(Kayit k, Uygulama app)
    {
        // Refused only when all of these hold: this guardian may approve leave, the student needs
        // such a guardian, the student currently has a placement, and no other guardian of theirs
        // has that permission.
        if (k.Bool("izin_onay_yetkisi") && KayitOku(app, "ogrenci", k.Tam("ogrenci_id")) is { } o && YetkiliVeliGerekir(o)
            && OgrenciYerlesimi(app, o.Id) is not null
            && app.Say("veli", new Kosul { ["ogrenci_id"] = o.Id, ["izin_onay_yetkisi"] = 1, ["id !="] = k.Id }) == 0)
            throw new Hata("Yurtta kalan reşit olmayan öğrencinin izin onay yetkili tek velisi silinemez.");
    }

    // ── Dönem ──────────────────────────────────────────────────────

    /// <summary>Bugünü içeren dönem (akademik yıl önce).</summary>
    public static Kayit? AktifDonem(Uygulama app) => app.Db.Satir(
        "SELECT * FROM `donem` WHERE `baslangic` <= ? AND `bitis` >= ? ORDER BY CASE WHEN `tur` = 'akademik_yil' THEN 0 ELSE 1 END, `baslangic` DESC LIMIT 1",
        Tr.Bugun(), Tr.Bugun());

    /// <summary>Aktif dönemden (yoksa bugünden) sonra başlayan ilk dönem, akademik yıl önce.</summary>
    public static Kayit? GelecekDonem(Uygulama app) => app.Db.Satir(
        "SELECT * FROM `donem` WHERE `baslangic` > ? ORDER BY CASE WHEN `tur` = 'akademik_yil' THEN 0 ELSE 1 END, `baslangic` LIMIT 1",
        AktifDonem(app)?.Metin("bitis") ?? Tr.Bugun());

    public static void DonemOnce(Kayit k, Kayit? eski, Uygulama app, IReadOnlyList<Kayit> kalemler)
    {
        // Dates are compared as text; a start equal to the end is refused as well.
        if (string.CompareOrdinal(k.Metin("baslangic"), k.Metin("bitis")) >= 0) throw new Hata("Dönem bitişi başlangıçtan sonra olmalı.");
        var anahtarlar = new HashSet<string>();
        foreach (var t in kalemler)
        {
            if (t.Tam("bina_id") <= 0 || t.Metin("oda_tipi").Length == 0 || t.Metin("yemek_paketi").Length == 0 || t.Ondalik("aylik_ucret") <= 0)
                throw new Hata("Her tarife satırında bina, oda tipi, yemek paketi ve aylık ücret olmalı.");
            // Rows are keyed by building, room type, bath flag and meal package, the same fields
            // Fiyatla matches when it looks up a tariff; a second row with the same key is
            // refused.
            if (!anahtarlar.Add(string.Join("|", t.Tam("bina_id"), t.Metin("oda_tipi"), t.Tam("banyolu"), t.Metin("yemek_paketi"))))
                throw new Hata("Aynı bina, oda tipi, banyo ve yemek paketi için tek tarife satırı olabilir.");
        }
    }

    /// <summary>Taslak sözleşmeler dönemin güncel tarifesiyle yeniden fiyatlanır.</summary>
    public static void DonemSonra(Kayit k, Uygulama app)
    {
        // Only the period's drafts are saved again, with an empty change set. In SozlesmeHazirla
        // pricing runs only for new contracts or those stored as taslak, so signed contracts keep
        // their price.
        foreach (var s in app.Listele("sozlesme", new Kosul { ["donem_id"] = k.Id, ["durum"] = "taslak" }))
            app.Kaydet("sozlesme", new Kayit(), s.Id, null, Sessiz);
    }

    public static void DonemSilOnce(Kayit k, Uygulama app)
    {
        if (app.Say("sozlesme", new Kosul { ["donem_id"] = k.Id }) > 0) throw new Hata("Sözleşmesi olan dönem silinemez.");
    }

    // ── Sözleşme ve fiyat ──────────────────────────────────────────

    /// <summary>Sözleşme kaydı öncesi: varsayılanlar, yatak kuralları, fiyat, indirim onayı, fesih hesabı.
    /// otomatik = kaydetmeden hesap (önizleme): indirim onayı zorlanmaz.</summary>
    public static void SozlesmeHazirla(Kayit k, Kayit? eski, Uygulama app, bool otomatik)
    {
        // Zero for a new contract, so the id <> ? filters below exclude nothing.
        long kendi = eski?.Id ?? 0;
        BosIse(k, "durum", "taslak");
        string durum = k.Metin("durum"), eskiDurum = eski?.Metin("durum") ?? "";
        // Cancelling is refused once any payment has been distributed to one of the contract's
        // lines; termination is the path left for paid contracts.
        if (durum == "iptal" && eskiDurum != "iptal" && kendi > 0 && app.Db.DegerTam(
                "SELECT COUNT(*) FROM `tahsilat_dagitim` d JOIN `taksit` t ON t.`id` = d.`taksit_id` WHERE t.`sozlesme_id` = ?", kendi) > 0)
            throw new Hata("Ödeme alınmış sözleşme iptal edilemez; fesih yapılmalı.");
        // Terminal statuses skip defaults, bed rules and pricing entirely; only the termination
        // figures and the deposit refund status are filled.
        if (durum is "iptal" or "feshedildi" or "tamamlandi")
        {
            // Only on the transition into feshedildi: the termination date defaults to today, and
            // FesihHesap runs on the in-memory record. It stores the earned fee and the
            // refund-or-debt difference that SozlesmeSonra and later FesihHesap calls read.
            if (durum == "feshedildi" && eskiDurum != "feshedildi")
            {
                BosIse(k, "fesih_tarihi", Tr.Bugun());
                var f = FesihHesap(app, k, k.Metin("fesih_tarihi"));
                k["hak_edilen_ucret"] = f.HakEdilen;
                k["iade_veya_borc"] = f.IadeVeyaBorc;
            }
            // Terminated and completed contracts start with a pending deposit refund unless one is
            // already set; cancelled ones get none.
            if (durum != "iptal") BosIse(k, "depozito_iade_durumu", "bekliyor");
            return;
        }

        var donem = KayitOku(app, "donem", k.Tam("donem_id")) ?? throw new Hata("Sözleşme için dönem seçilmeli.");
        var ogr = KayitOku(app, "ogrenci", k.Tam("ogrenci_id")) ?? throw new Hata("Sözleşme için öğrenci seçilmeli.");
        var yb = YatakBilgi(app, k.Tam("yatak_id")) ?? throw new Hata("Sözleşme için yatak seçilmeli.");
        // A contract entering a running status gets today as its signature date if none was given;
        // Fiyatla uses it for the early-registration check.
        if (SurenSozlesme.Contains(durum)) BosIse(k, "imza_tarihi", Tr.Bugun());
        // Pricing and period defaults apply only to a new contract or one stored as taslak; once
        // signed, edits no longer change the price.
        bool fiyatla = eski is null || eskiDurum == "taslak";
        if (fiyatla)
        {
            BosIse(k, "baslangic", donem["baslangic"]);
            BosIse(k, "bitis", donem["bitis"]);
            BosIse(k, "yemek_paketi", "kahvalti_aksam");
            // At least one installment, even if the period's default is zero or missing.
            if (k.Tam("taksit_sayisi") <= 0) k["taksit_sayisi"] = Math.Max(1, donem.Tam("varsayilan_taksit_sayisi"));
            if (k.Tam("odeme_gunu") <= 0) k["odeme_gunu"] = donem.Tam("varsayilan_odeme_gunu");
            // VAT settings are always copied from the period while pricing, overwriting any value
            // already on the record.
            k["kdv_orani"] = donem.Ondalik("kdv_orani");
            k["kdv_dahil"] = donem.Bool("fiyatlar_kdv_dahil") ? 1 : 0;
            // An empty period cap becomes 100, so only a raw discount above 100 percent can exceed
            // it.
            k["azami_indirim"] = Cevir.Bos(donem["azami_indirim"]) ? 100m : donem.Ondalik("azami_indirim");
        }
        // Bed rules and the overlap check run for new contracts and whenever the bed, student,
        // start or end changes.
        if (eski is null || k.Tam("yatak_id") != eski.Tam("yatak_id") || k.Tam("ogrenci_id") != eski.Tam("ogrenci_id")
            || k.Metin("baslangic") != eski.Metin("baslangic") || k.Metin("bitis") != eski.Metin("bitis"))
        {
            YatakKurali(yb, ogr);
            // Overlap is inclusive at both ends: a contract ending on a given day conflicts with
            // another starting that same day. Cancelled, terminated and completed contracts are
            // ignored.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `sozlesme` WHERE `yatak_id` = ? AND `id` <> ? AND `durum` IN ('taslak','imzalandi','aktif') "
                    + "AND `baslangic` <= ? AND `bitis` >= ?", k.Tam("yatak_id"), kendi, k.Metin("bitis"), k.Metin("baslangic")) > 0)
                throw new Hata(yb.Metin("yatak_kodu") + " yatağında bu tarihlerle çakışan başka bir sözleşme var.");
        }
        if (fiyatla) Fiyatla(k, eski, app, donem, yb, kendi);
        // A user who cannot approve may not newly switch approval on; an approval already stored
        // is kept.
        if (k.Bool("indirim_onayi") && eski?.Bool("indirim_onayi") != true && !OnayVerebilir(app)) k["indirim_onayi"] = 0;
        // Outside previews and drafts, a discount that needs approval is approved automatically
        // for users who may approve and refused for everyone else; drafts can always be saved.
        if (!otomatik && durum != "taslak" && OnayGerekli(k) && !k.Bool("indirim_onayi"))
        {
            if (!OnayVerebilir(app))
                throw new Hata("İndirim azami sınırı aşıyor ya da ek indirim var: yönetici onayı olmadan yalnızca taslak kaydedilebilir.");
            k["indirim_onayi"] = 1;
        }
    }

    /// <summary>Tarife, kıst ay, önerilen indirimler, azami sınır ve KDV ile ücret.</summary>
    private static void Fiyatla(Kayit k, Kayit? eski, Uygulama app, Kayit donem, Kayit yb, long kendi)
    {
        // The tariff match is exact on period, building, room type, bath (null treated as 0) and
        // meal package; no match stops the save.
        var tarife = app.Db.Satir("SELECT `aylik_ucret`, `depozito` FROM `donem_tarife` WHERE `donem_id` = ? AND `bina_id` = ? AND `oda_tipi` = ? "
                + "AND COALESCE(`banyolu`,0) = ? AND `yemek_paketi` = ?", donem.Id, yb.Tam("bina_id"), yb.Metin("oda_tipi"), yb.Tam("banyolu"), k.Metin("yemek_paketi"))
            ?? throw new Hata(donem.Metin("ad") + " döneminde bu oda tipi ve yemek paketi için tarife tanımlı değil.");
        k["aylik_ucret"] = tarife.Ondalik("aylik_ucret");
        k["depozito"] = tarife.Ondalik("depozito");
        var ay = AySayisi(k.Metin("baslangic"), k.Metin("bitis"));
        // List price is the monthly fee times the months from AySayisi, rounded to cents: 5000 × 9
        // = 45000.
        var liste = Yuvarla(tarife.Ondalik("aylik_ucret") * ay, 2);
        k["ay_sayisi"] = ay;
        k["liste_ucreti"] = liste;

        // Kullanıcının bu kayıtta girdiği oran korunur; diğerleri dönem kuralıyla önerilir.
        void Oner(string alan, bool uygun, string donemAlani)
        {
            // A rate counts as entered by hand when it differs from the stored value (or from 0 on
            // a new contract). Only unchanged rates are re-suggested, so a suggested rate that is
            // no longer eligible drops to 0 on the next pricing.
            bool elle = k.Ondalik(alan) != (eski?.Ondalik(alan) ?? 0m);
            if (!elle) k[alan] = uygun ? donem.Ondalik(donemAlani) : 0m;
        }
        var imza = k.Metin("imza_tarihi").Length > 0 ? k.Metin("imza_tarihi") : Tr.Bugun();
        // Early registration applies when the signature date (or today) is on or before the
        // period's early-registration end; with no end set, nothing is suggested.
        Oner("erken_kayit_ind", donem.Metin("erken_kayit_bitis").Length > 0 && string.CompareOrdinal(imza, donem.Metin("erken_kayit_bitis")) <= 0, "erken_kayit_indirim");
        var kardesler = Kardesler(app, k.Tam("ogrenci_id"));
        // The sibling discount needs a sibling with a non-cancelled contract in the same period.
        // For a saved contract, the sibling's contract must also have a lower id, so only
        // later-created contracts of the family get it. Example: sibling contract 40 and this
        // contract 55 qualifies; this contract 30 does not.
        Oner("kardes_ind", kardesler.Count > 0 && app.Listele("sozlesme", new Kosul
        {
            ["ogrenci_id"] = kardesler.ToArray(), ["donem_id"] = donem.Id, ["durum !="] = "iptal",
        }).Any(s => kendi == 0 || s.Id < kendi), "kardes_indirim");
        // The cash discount is suggested only for a single-installment contract.
        Oner("pesin_ind", k.Tam("taksit_sayisi") == 1, "pesin_indirim");

        // burs_ind is never suggested and comes only from the user; the sum of the four rates is
        // capped at azami_indirim. Example: 10 + 5 with a cap of 10 gives 10.
        var yuzde = Math.Min(HamIndirim(k), k.Ondalik("azami_indirim"));
        // The fixed extra discount is added after the cap and is not limited by it. Example: list
        // 45000 at 10 percent gives 4500, plus an extra 500 gives 5000, leaving 40000 before
        // services.
        var indirim = Yuvarla(liste * yuzde / 100m, 2) + k.Ondalik("ek_indirim_tutari");
        var net = liste - indirim + k.Ondalik("ek_hizmet_tutari");
        var oran = k.Ondalik("kdv_orani");
        // With prices that include VAT, the tax is extracted: 40000 × 20 / 120 = 6666.67, and the
        // net stays 40000. Otherwise 40000 × 20 / 100 = 8000 is added, giving 48000.
        var kdv = k.Bool("kdv_dahil") ? Yuvarla(net * oran / (100m + oran), 2) : Yuvarla(net * oran / 100m, 2);
        k["toplam_ind_yuzde"] = yuzde;
        k["indirim_tutari"] = indirim;
        k["kdv_tutari"] = kdv;
        k["net_ucret"] = k.Bool("kdv_dahil") ? net : net + kdv;
        // The due date of the plan's first regular installment, or null when the plan has none
        // (nothing left after the down payment, or a start date that does not parse).
        k["ilk_vade"] = TaksitPlani(k).FirstOrDefault(t => t.Metin("tur") == "taksit")?["vade_tarihi"];
    }

    /// <summary>Sınır uygulanmadan önceki toplam indirim yüzdesi.</summary>
    public static decimal HamIndirim(Kayit sozlesme) =>
        sozlesme.Ondalik("erken_kayit_ind") + sozlesme.Ondalik("kardes_ind") + sozlesme.Ondalik("burs_ind") + sozlesme.Ondalik("pesin_ind");

    /// <summary>Ham indirim azami sınırı aşıyor ya da ek tutar indirimi var.</summary>
    public static bool OnayGerekli(Kayit sozlesme) =>
        HamIndirim(sozlesme) > sozlesme.Ondalik("azami_indirim") || sozlesme.Ondalik("ek_indirim_tutari") > 0;

    /// <summary>İmzada ödeme planı, rezerve öğrenci; fesihte plan iptali, fesih satırı, yerleşim kapanışı.</summary>
    public static void SozlesmeSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        string durum = k.Metin("durum"), eskiDurum = eski?.Metin("durum") ?? "";
        long ogr = k.Tam("ogrenci_id");
        // The plan is created only on a save in a running status while the contract has no lines;
        // later saves do not regenerate it.
        if (SurenSozlesme.Contains(durum) && app.Say("taksit", new Kosul { ["sozlesme_id"] = k.Id }) == 0)
            foreach (var t in TaksitPlani(k)) app.Kaydet("taksit", t, null, null, Sessiz);
        // Signing moves a pre-registered student without a current placement to rezerve.
        if (durum == "imzalandi" && KayitOku(app, "ogrenci", ogr) is { } o && o.Metin("durum") == "on_kayit" && OgrenciYerlesimi(app, ogr) is null)
            app.Kaydet("ogrenci", new Kayit { ["durum"] = "rezerve" }, ogr, null, Sessiz);
        // The rest runs only on a transition into iptal, feshedildi or tamamlandi.
        if (durum == eskiDurum || durum is not ("iptal" or "feshedildi" or "tamamlandi")) return;

        if (durum is "iptal" or "feshedildi")
        {
            // Cancelling voids every line; termination voids only down payment and regular
            // installments, keeping deposit, damage and termination lines.
            foreach (var t in app.Listele("taksit", new Kosul { ["sozlesme_id"] = k.Id, ["durum !="] = "iptal" })
                         .Where(t => durum == "iptal" || t.Metin("tur") is "pesinat" or "taksit"))
                app.Db.Guncelle("taksit", new Kayit { ["durum"] = "iptal" }, t.Id);
            // A termination line for the earned fee is added, due seven days after the termination
            // date. Dagit then moves payments from the voided installments onto it: with 20000
            // paid and 25000 earned, the line ends with 5000 open.
            if (durum == "feshedildi" && k.Ondalik("hak_edilen_ucret") > 0)
                app.Kaydet("taksit", new Kayit
                {
                    ["ogrenci_id"] = ogr, ["sozlesme_id"] = k.Id, ["tur"] = "fesih", ["aciklama"] = "Fesih: hak edilen ücret",
                    ["vade_tarihi"] = Tr.TarihEkle(k.Metin("fesih_tarihi"), 7), ["tutar"] = k.Ondalik("hak_edilen_ucret"),
                }, null, null, Sessiz);
            Dagit(app, ogr);
            if (durum == "iptal") return;
        }
        // Exit date: the termination date, or for completion the contract end if it has passed,
        // otherwise today.
        var tarih = durum == "feshedildi" ? k.Metin("fesih_tarihi")
            : string.CompareOrdinal(k.Metin("bitis"), Tr.Bugun()) < 0 ? k.Metin("bitis") : Tr.Bugun();
        // Closes whichever placement of the student is open, not only one tied to this contract.
        if (AcikYerlesim(app, ogr) is { } y)
            app.Kaydet("yerlesim", new Kayit { ["cikis_zamani"] = CikisAni(tarih), ["kbs_cikis_durumu"] = "bekliyor" }, y.Id, null, Sessiz);
        // The student is marked as departed only when they are aktif or rezerve and no signed or
        // active contract remains.
        if (KayitOku(app, "ogrenci", ogr) is { } og && og.Metin("durum") is "aktif" or "rezerve"
            && app.Say("sozlesme", new Kosul { ["ogrenci_id"] = ogr, ["durum"] = SurenSozlesme }) == 0)
            app.Kaydet("ogrenci", new Kayit { ["durum"] = "ayrildi", ["ayrilis_tarihi"] = tarih }, ogr, null, Sessiz);
        // The deposit refund is written with a direct update, after Dagit has refreshed the line
        // balances that Ilisik reads; for tamamlandi no redistribution runs here.
        app.Db.Guncelle("sozlesme", new Kayit { ["depozito_iade"] = Ilisik(app, k).DepozitoIade }, k.Id);
    }

    /// <summary>Yalnız taslak ya da iptal, yerleşimsiz sözleşme silinir; satırları da silinir.</summary>
    public static void SozlesmeSilOnce(Kayit k, Uygulama app)
    {
        if (k.Metin("durum") is not ("taslak" or "iptal") || app.Say("yerlesim", new Kosul { ["sozlesme_id"] = k.Id }) > 0)
            throw new Hata("Yalnız taslak ya da iptal edilmiş, yerleşimi olmayan sözleşme silinebilir.");
        // The contract's debt lines are removed first, one by one.
        foreach (var t in app.Listele("taksit", new Kosul { ["sozlesme_id"] = k.Id })) app.Sil("taksit", t.Id);
    }

    /// <summary>Sözleşmeyi kaydetmeden fiyatlar; kural ihlali Hata metni olur.</summary>
    public static SozlesmeOnizleme SozlesmeOnizle(Uygulama app, Kayit sozlesme)
    {
        // Works on a copy with no stored record, so the caller's data is untouched and the
        // contract is always treated as new: defaults and pricing run, and approval is not
        // enforced.
        var k = sozlesme.Kopya();
        try { SozlesmeHazirla(k, null, app, otomatik: true); }
        catch (Hata h) { return new(h.Message, null, false, []); }
        // A plan is returned only for a signed or active status, the same condition under which
        // SozlesmeSonra creates one.
        return new(null, k, OnayGerekli(k), SurenSozlesme.Contains(k.Metin("durum")) ? TaksitPlani(k) : []);
    }

    /// <summary>Sözleşmeyi kaydeder; istenirse öğrenciyi şimdi yerleştirir. Sözleşme kimliğini döner.</summary>
    public static long KayitSihirbazi(Uygulama app, Kayit sozlesme, bool yerlestir)
    {
        long id = 0;
        // The contract and the optional first placement are saved inside one app.Db.Islem call;
        // the placement carries the new contract id and the current user as handing-over staff.
        app.Db.Islem(() =>
        {
            id = app.Kaydet("sozlesme", sozlesme);
            if (yerlestir)
                app.Kaydet("yerlesim", new Kayit
                {
                    ["ogrenci_id"] = sozlesme["ogrenci_id"], ["yatak_id"] = sozlesme["yatak_id"], ["sozlesme_id"] = id,
                    ["hareket_turu"] = "ilk_yerlesim", ["giris_zamani"] = Simdi(), ["teslim_eden_personel"] = KullaniciId(app),
                });
        });
        return id;
    }

    // ── Taksit ve tahsilat ─────────────────────────────────────────

    /// <summary>Depozito, peşinat ve taksit satırları; kuruş farkı son taksitte.</summary>
    public static List<Kayit> TaksitPlani(Kayit sozlesme)
    {
        var s = sozlesme;
        var plan = new List<Kayit>();
        // Lines are linked to the contract only when it has an id, so a preview plan for an
        // unsaved contract has a null sozlesme_id.
        Kayit Satir(string tur, int? sira, string aciklama, string vade, decimal tutar) => new()
        {
            ["ogrenci_id"] = s["ogrenci_id"], ["sozlesme_id"] = s.Id > 0 ? s.Id : null, ["tur"] = tur, ["sira_no"] = sira,
            ["aciklama"] = aciklama, ["vade_tarihi"] = vade, ["tutar"] = tutar,
        };
        var bas = s.Metin("baslangic");
        // The deposit is due on the start date and is separate from net_ucret.
        if (s.Ondalik("depozito") > 0) plan.Add(Satir("depozito", null, "Depozito", bas, s.Ondalik("depozito")));
        var pesinat = s.Ondalik("pesinat");
        // The down payment is due on the signature date, or on the start date when there is none.
        if (pesinat > 0) plan.Add(Satir("pesinat", null, "Peşinat", s.Metin("imza_tarihi").Length > 0 ? s.Metin("imza_tarihi") : bas, pesinat));
        // Installments split net_ucret minus the down payment; nothing is split when that is zero
        // or negative, or when the start date does not parse.
        var kalan = s.Ondalik("net_ucret") - pesinat;
        if (kalan <= 0 || Cevir.Tarih(bas) is not { } b) return plan;
        // At least one installment; the payment day defaults to the day of the start date.
        int n = (int)Math.Max(1, s.Tam("taksit_sayisi")), gun = s.Tam("odeme_gunu") > 0 ? (int)s.Tam("odeme_gunu") : b.Day;
        // Each installment is floored to a whole amount, and the last one takes the remainder:
        // 10000.50 over 3 gives 3333, 3333 and 3334.50.
        var taksit = Math.Floor(kalan / n);
        // The first due month is the start month when the payment day is on or after the start
        // day, otherwise the next month. A start on the 15th with day 5 first falls due on the 5th
        // of the next month; with day 20, on the 20th of the start month.
        var ay = new DateTime(b.Year, b.Month, 1).AddMonths(gun < b.Day ? 1 : 0);
        // Later installments step one month at a time; the day is clamped to the month's length,
        // so day 31 becomes the 30th in a 30-day month.
        for (int i = 1; i <= n; i++, ay = ay.AddMonths(1))
            plan.Add(Satir("taksit", i, "Taksit " + i.ToString(Inv) + "/" + n.ToString(Inv),
                TarihMetni(new DateTime(ay.Year, ay.Month, Math.Min(gun, DateTime.DaysInMonth(ay.Year, ay.Month)))),
                i == n ? kalan - taksit * (n - 1) : taksit));
        return plan;
    }

    public static void TaksitOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A missing student is taken from the linked contract.
        if (k.Tam("ogrenci_id") <= 0 && KayitOku(app, "sozlesme", k.Tam("sozlesme_id")) is { } s) k["ogrenci_id"] = s["ogrenci_id"];
        if (k.Tam("ogrenci_id") <= 0) throw new Hata("Borç satırı için öğrenci seçilmeli.");
        if (k.Ondalik("tutar") <= 0) throw new Hata("Borç tutarı sıfırdan büyük olmalı.");
        BosIse(k, "vade_tarihi", Tr.Bugun());
        // An empty description falls back to the display label of the line type.
        BosIse(k, "aciklama", app.Goster("taksit", "tur", k["tur"]));
    }

    public static void TaksitSilOnce(Kayit k, Uygulama app)
    {
        // Any distributed payment blocks deletion; voiding the line keeps its history.
        if (k.Ondalik("odenen") > 0) throw new Hata("Ödemesi dağıtılmış borç satırı silinemez; iptal edilebilir.");
    }

    /// <summary>Geçerli tahsilatları (tarih sırasıyla) sözleşme başlangıcı sırasıyla, her sözleşmede önce depozitoya, sonra en eski vadeye dağıtır.</summary>
    public static void Dagit(Uygulama app, long ogrenciId)
    {
        // Distribution is rebuilt from scratch for one student; an id of zero or less does
        // nothing.
        if (ogrenciId <= 0) return;
        // Non-voided payments in date then id order, each paired with its unspent amount.
        var odemeler = app.Db.Satirlar("SELECT `id`, `tutar` FROM `tahsilat` WHERE `ogrenci_id` = ? AND COALESCE(`iptal`,0) = 0 ORDER BY `tarih`, `id`", ogrenciId)
            .Select(t => (t.Id, Kalan: t.Ondalik("tutar"))).ToList();
        // All existing allocations of the student, matched by student or by their lines, are
        // deleted first, so running this again gives the same result.
        app.Db.Sorgu("DELETE FROM `tahsilat_dagitim` WHERE `ogrenci_id` = ? OR `taksit_id` IN (SELECT `id` FROM `taksit` WHERE `ogrenci_id` = ?)", ogrenciId, ogrenciId);
        int i = 0;
        // Lines are served by their contract's start date (lines without a contract by their own
        // due date), deposits first within that, then by due date and id.
        foreach (var t in app.Db.Satirlar("SELECT * FROM `taksit` WHERE `ogrenci_id` = ? ORDER BY COALESCE((SELECT s.`baslangic` FROM `sozlesme` s WHERE s.`id` = `taksit`.`sozlesme_id`), `vade_tarihi`), "
            + "CASE WHEN `tur` = 'depozito' THEN 0 ELSE 1 END, `vade_tarihi`, `id`", ogrenciId))
        {
            bool iptal = t.Metin("durum") == "iptal";
            decimal tutar = t.Ondalik("tutar"), odenen = 0m;
            // Greedy fill: payments are consumed in order until the line is covered or payments
            // run out, and voided lines take nothing. Example: payments of 3000 and 4000 against
            // two lines of 5000 give 3000 + 2000 to the first line and 2000 to the second.
            while (!iptal && odenen < tutar && i < odemeler.Count)
            {
                var pay = Math.Min(tutar - odenen, odemeler[i].Kalan);
                if (pay > 0)
                    app.Db.Sorgu("INSERT INTO `tahsilat_dagitim` (`tahsilat_id`, `taksit_id`, `ogrenci_id`, `tutar`) VALUES (?, ?, ?, ?)",
                        odemeler[i].Id, t.Id, ogrenciId, pay);
                odenen += pay;
                odemeler[i] = (odemeler[i].Id, odemeler[i].Kalan - pay);
                // A payment that is fully used advances the pointer; a partly used one carries its
                // remainder to the next line.
                if (odemeler[i].Kalan <= 0) i++;
            }
            var kalan = iptal ? 0m : tutar - odenen;
            // Voided lines stay iptal and fully covered lines become odendi. A past-due line with
            // any open amount is gecikti even when partly paid; otherwise the line is kismi or
            // bekliyor.
            var durum = iptal ? "iptal" : kalan <= 0 ? "odendi" : string.CompareOrdinal(t.Metin("vade_tarihi"), Tr.Bugun()) < 0 ? "gecikti"
                : odenen > 0 ? "kismi" : "bekliyor";
            // Only lines whose figures or status changed are written.
            if (t.Ondalik("odenen") != odenen || t.Ondalik("kalan") != kalan || t.Metin("durum") != durum)
                app.Db.Guncelle("taksit", new Kayit { ["odenen"] = odenen, ["kalan"] = kalan, ["durum"] = durum }, t.Id);
        }
    }

    public static void TahsilatOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // A voided receipt needs a reason.
        if (k.Bool("iptal") && Cevir.Bos(k["iptal_nedeni"])) throw new Hata("Makbuz iptali için iptal nedeni yazılmalı.");
        if (k.Tam("ogrenci_id") <= 0 && KayitOku(app, "sozlesme", k.Tam("sozlesme_id")) is { } s) k["ogrenci_id"] = s["ogrenci_id"];
        if (k.Tam("ogrenci_id") <= 0) throw new Hata("Tahsilat için öğrenci seçilmeli.");
        if (k.Ondalik("tutar") <= 0) throw new Hata("Tahsilat tutarı sıfırdan büyük olmalı.");
        BosIse(k, "tarih", Tr.Bugun());
        // The receiving staff member defaults to the current user.
        BosIse(k, "alan_personel", KullaniciId(app));
    }

    public static void TahsilatSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // The payment's student is redistributed, and so is the previous student when the payment
        // moved, which releases the old allocations.
        Dagit(app, k.Tam("ogrenci_id"));
        if (eski is not null && eski.Tam("ogrenci_id") != k.Tam("ogrenci_id")) Dagit(app, eski.Tam("ogrenci_id"));
    }

    /// <summary>Tahsilatın dağıtılmamış kısmı; iptalde 0.</summary>
    public static decimal TahsilatAvansi(Uygulama app, Kayit tahsilat) => tahsilat.Bool("iptal") ? 0m
        : tahsilat.Ondalik("tutar") - app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat_dagitim` WHERE `tahsilat_id` = ?", tahsilat.Id);

    /// <summary>Açık borç (iptal dışı satırların kalanı); vadesiGelen ile yalnız bugüne kadar vadeli olanlar.</summary>
    public static decimal Borc(Uygulama app, long ogrenciId, bool vadesiGelen = false) => app.Db.DegerOndalik(
        "SELECT COALESCE(SUM(`kalan`),0) FROM `taksit` WHERE `ogrenci_id` = ? AND COALESCE(`durum`,'') <> 'iptal' AND (? = 0 OR `vade_tarihi` <= ?)",
        ogrenciId, vadesiGelen ? 1 : 0, Tr.Bugun());

    /// <summary>Geçerli tahsilatlardan borçlara dağıtılmamış kalan.</summary>
    public static decimal Avans(Uygulama app, long ogrenciId) =>
        app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `ogrenci_id` = ? AND COALESCE(`iptal`,0) = 0", ogrenciId)
        - app.Db.DegerOndalik("SELECT COALESCE(SUM(d.`tutar`),0) FROM `tahsilat_dagitim` d JOIN `tahsilat` t ON t.`id` = d.`tahsilat_id` "
            + "WHERE t.`ogrenci_id` = ? AND COALESCE(t.`iptal`,0) = 0", ogrenciId);

    // ── Fesih ve ilişik kesme ──────────────────────────────────────

    /// <summary>Fesih hesabı (tarih null → fesih tarihi, o da yoksa bugün); kayıtsız kopyada da çalışır.</summary>
    public static FesihSonucu FesihHesap(Uygulama app, Kayit s, string? tarih)
    {
        // Date: the argument if given, else the stored termination date, else today.
        var t = M(tarih).Length > 0 ? tarih! : s.Metin("fesih_tarihi").Length > 0 ? s.Metin("fesih_tarihi") : Tr.Bugun();
        // Days are counted inclusively from the start and are never negative; months round up in
        // 30-day blocks: 30 days give 1, 45 give (45 + 29) / 30 = 2, and 0 give 0.
        int gun = Math.Max(0, GunFark(s["baslangic"], t) + 1), ay = (gun + 29) / 30;
        var net = s.Ondalik("net_ucret");
        // The monthly net is the net price over the contract months; with no months recorded it is
        // 0, so nothing is earned.
        var aylik = s.Ondalik("ay_sayisi") > 0 ? Yuvarla(net / s.Ondalik("ay_sayisi"), 2) : 0m;
        var neden = s.Metin("fesih_nedeni");
        // Graduation never owes notice. A school change is exempt only while the sector setting
        // ihbar_muaf_okul is on (default on). Otherwise the period's notice months apply, 0 when
        // unset.
        var ihbarAy = neden == "mezuniyet" || neden == "okul_degisikligi" && app.SektorAyarBool("ihbar_muaf_okul", true) ? 0m
            : KayitOku(app, "donem", s.Tam("donem_id"))?.Ondalik("fesih_ihbar_ay") ?? 0m;
        var ihbar = Yuvarla(aylik * ihbarAy, 2);
        // The earned fee is used months plus notice, capped at the contract net. Example: net
        // 45000 over 9 months gives 5000 monthly; 45 days plus 1 notice month gives 10000 + 5000 =
        // 15000.
        var hak = Math.Min(net, aylik * ay + ihbar);
        // Feshedilmiş sözleşmenin taksitleri iptal olduğundan ödenen, saklı hak edilen ücret ile farktan gelir.
        var odenen = s.Metin("durum") == "feshedildi" && !Cevir.Bos(s["iade_veya_borc"])
            ? s.Ondalik("hak_edilen_ucret") + s.Ondalik("iade_veya_borc")
            : app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`),0) FROM `taksit` WHERE `sozlesme_id` = ? "
                + "AND COALESCE(`durum`,'') <> 'iptal' AND `tur` IN ('pesinat','taksit','fesih')", s.Id);
        // Continuing that example: with 20000 paid the difference is 20000 − 15000 = 5000 to
        // refund; with 12000 paid it is −3000 still owed.
        return new(gun, ay, aylik, ihbarAy, ihbar, hak, odenen, odenen - hak);
    }

    /// <summary>Depozito iadesi: tahsil edilen depozitodan bu sözleşmenin ve sözleşmesiz açık borçlar düşülür, avans eklenir.</summary>
    public static IlisikSonucu Ilisik(Uygulama app, Kayit sozlesme)
    {
        long ogr = sozlesme.Tam("ogrenci_id");
        // The collected deposit is what has been paid on this contract's non-voided deposit lines,
        // not the deposit amount itself.
        var depozito = app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`),0) FROM `taksit` WHERE `sozlesme_id` = ? AND `tur` = 'depozito' "
            + "AND COALESCE(`durum`,'') <> 'iptal'", sozlesme.Id);
        // Open balances of the student's lines on this contract plus those with no contract; lines
        // of other contracts are not counted.
        decimal Kalan(string turKosulu) => app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `taksit` WHERE `ogrenci_id` = ? "
            + "AND (`sozlesme_id` = ? OR `sozlesme_id` IS NULL) AND COALESCE(`durum`,'') <> 'iptal' AND `tur` " + turKosulu, ogr, sozlesme.Id);
        // Damage is part of the open debt computed next and is reported separately.
        var hasar = Kalan("= 'hasar'");
        var acik = Kalan("<> 'depozito'");
        // The deposit covers open debt first: a deposit of 3000 with 1200 open refunds 1800; with
        // 5000 open it refunds 0, and 2000 remains owed.
        var iade = Math.Max(0m, depozito - acik);
        // Unallocated payments are taken across all of the student's payments, not per contract.
        var avans = Avans(app, ogr);
        return new(depozito, hasar, acik, iade, avans, iade + avans, Math.Max(0m, acik - depozito));
    }

    // ── Yerleşim ───────────────────────────────────────────────────

    public static void YerlesimOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        long ogrId = k.Tam("ogrenci_id"), kendi = eski?.Id ?? 0;
        var ogr = KayitOku(app, "ogrenci", ogrId) ?? throw new Hata("Yerleşim için öğrenci seçilmeli.");
        var yb = YatakBilgi(app, k.Tam("yatak_id")) ?? throw new Hata("Yerleşim için yatak seçilmeli.");
        string giris = k.Metin("giris_zamani"), cikis = k.Metin("cikis_zamani");
        if (giris.Length == 0) throw new Hata("Giriş zamanı girilmeli.");
        // Times are compared as text; an exit equal to the entry is allowed.
        if (cikis.Length > 0 && string.CompareOrdinal(cikis, giris) < 0) throw new Hata("Çıkış zamanı girişten önce olamaz.");
        // When an exit time is newly set, the KBS exit status becomes pending unless one is
        // already given.
        if (cikis.Length > 0 && M(eski?["cikis_zamani"]).Length == 0) BosIse(k, "kbs_cikis_durumu", "bekliyor");
        // Bed rules and the guardian rule run on creation and whenever the bed or the student
        // changes.
        if (eski is null || k.Tam("yatak_id") != eski.Tam("yatak_id") || ogrId != eski.Tam("ogrenci_id"))
        {
            YatakKurali(yb, ogr);
            // Students under 18 by birth date, or in ortaogretim, need at least one guardian with
            // leave-approval permission before placement.
            if (YetkiliVeliGerekir(ogr) && app.Say("veli", new Kosul { ["ogrenci_id"] = ogrId, ["izin_onay_yetkisi"] = 1 }) == 0)
                throw new Hata("Reşit olmayan / lise öğrencisi, izin onay yetkili velisi tanımlanmadan yerleştirilemez.");
        }
        // Another placement on the bed blocks this one when their times overlap; an open exit is
        // taken as the far future. Touching boundaries are allowed, so a new placement may start
        // exactly when the previous one exits.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `yerlesim` WHERE `yatak_id` = ? AND `id` <> ? AND `giris_zamani` < ? AND (`cikis_zamani` IS NULL OR `cikis_zamani` > ?)",
                k.Tam("yatak_id"), kendi, cikis.Length > 0 ? cikis : "9999-12-31 23:59:59", giris) > 0)
            throw new Hata(yb.Metin("yatak_kodu") + " yatağı bu tarihte dolu.");
        BosIse(k, "hareket_turu", "ilk_yerlesim");
        // Updates stop here; closing a previous placement and linking a contract happen only on
        // creation.
        if (eski is not null) return;

        var acik = AcikYerlesim(app, ogrId);
        // A room change needs an open placement that started before the new entry. That placement
        // is closed at the new entry time with no KBS exit required, its contract carries over,
        // and an empty or pending KBS entry becomes not required.
        if (k.Metin("hareket_turu") == "oda_degisimi")
        {
            if (acik is null || string.CompareOrdinal(giris, acik.Metin("giris_zamani")) <= 0)
                throw new Hata("Oda değişimi için öğrencinin bu tarihten önce başlamış açık yerleşimi olmalı.");
            app.Kaydet("yerlesim", new Kayit { ["cikis_zamani"] = giris, ["cikis_nedeni"] = "oda_degisimi", ["kbs_cikis_durumu"] = "gerekmez" },
                acik.Id, null, Sessiz);
            BosIse(k, "sozlesme_id", acik["sozlesme_id"]);
            if (k.Metin("kbs_giris_durumu") is "" or "bekliyor") k["kbs_giris_durumu"] = "gerekmez";
        }
        else if (acik is not null) throw new Hata("Öğrencinin açık bir yerleşimi var; oda değişimi yapılmalı.");
        // Other movement types are refused while an open placement exists, and their KBS entry
        // defaults to pending.
        BosIse(k, "kbs_giris_durumu", "bekliyor");
        // With no contract given, the latest signed or active contract of this student on this bed
        // is linked.
        if (Cevir.Bos(k["sozlesme_id"]) && app.Db.Satir("SELECT `id` FROM `sozlesme` WHERE `ogrenci_id` = ? AND `yatak_id` = ? "
                + "AND `durum` IN ('imzalandi','aktif') ORDER BY `baslangic` DESC LIMIT 1", ogrId, k.Tam("yatak_id")) is { } s)
            k["sozlesme_id"] = s.Id;
    }

    /// <summary>Açık yerleşimde öğrenci yurtta kalıyor, imzalı sözleşme aktif olur.</summary>
    public static void YerlesimSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Closed placements change nothing here.
        if (k.Metin("cikis_zamani").Length > 0) return;
        // An open placement makes the student aktif and clears the departure date, except for
        // kara_liste students.
        if (KayitOku(app, "ogrenci", k.Tam("ogrenci_id")) is { } o && o.Metin("durum") is not ("aktif" or "kara_liste"))
            app.Kaydet("ogrenci", new Kayit { ["durum"] = "aktif", ["ayrilis_tarihi"] = null }, o.Id, null, Sessiz);
        // A signed contract becomes active once the student is placed on it.
        if (KayitOku(app, "sozlesme", k.Tam("sozlesme_id")) is { } s && s.Metin("durum") == "imzalandi")
            app.Kaydet("sozlesme", new Kayit { ["durum"] = "aktif" }, s.Id, null, Sessiz);
    }

    public static void YerlesimSilOnce(Kayit k, Uygulama app)
    {
        // Placements whose entry or exit has been reported to KBS are kept.
        if (k.Metin("kbs_giris_durumu") == "bildirildi" || k.Metin("kbs_cikis_durumu") == "bildirildi")
            throw new Hata("KBS'ye bildirilmiş yerleşim silinemez.");
    }

    /// <summary>Öğrenciyi hedef yatağa taşır (eski yerleşim kapanır), sözleşmenin yatağını günceller.</summary>
    public static void OdaDegistir(Uygulama app, long ogrenciId, long hedefYatakId, string? zaman) => app.Db.Islem(() =>
    {
        // The open placement is read before the new one is saved. The new placement has type
        // oda_degisimi and no contract, the case YerlesimOnce handles by closing the old placement
        // and copying its contract.
        var acik = AcikYerlesim(app, ogrenciId);
        app.Kaydet("yerlesim", new Kayit
        {
            ["ogrenci_id"] = ogrenciId, ["yatak_id"] = hedefYatakId, ["hareket_turu"] = "oda_degisimi",
            ["giris_zamani"] = zaman ?? Simdi(), ["teslim_eden_personel"] = KullaniciId(app),
        });
        // The contract's bed is moved only when the old placement had a contract; both saves share
        // one app.Db.Islem call.
        if (acik is not null && acik.Tam("sozlesme_id") > 0)
            app.Kaydet("sozlesme", new Kayit { ["yatak_id"] = hedefYatakId }, acik.Tam("sozlesme_id"));
    });

    /// <summary>Ayrılış: yerleşim kapanır (KBS çıkışı bekler), hasar borçlanır, sözleşme feshedilir ya da tamamlanır.</summary>
    public static void Ayrilis(Uygulama app, long ogrenciId, string tarih, string neden, string? kontrol, decimal hasar) => app.Db.Islem(() =>
    {
        // Departure requires an open placement.
        var y = AcikYerlesim(app, ogrenciId) ?? throw new Hata("Öğrencinin açık yerleşimi yok.");
        // The exit time is now when the date is today, otherwise noon of that date; the KBS exit
        // status is left pending.
        app.Kaydet("yerlesim", new Kayit
        {
            ["cikis_zamani"] = CikisAni(tarih), ["cikis_kontrol"] = kontrol, ["hasar_tutari"] = hasar,
            ["kbs_cikis_durumu"] = "bekliyor", ["teslim_eden_personel"] = KullaniciId(app),
        }, y.Id);
        // The contract is the placement's own when it is signed or active; otherwise it is the
        // student's earliest-starting signed or active contract, or null.
        var s = KayitOku(app, "sozlesme", y.Tam("sozlesme_id")) is { } b && SurenSozlesme.Contains(b.Metin("durum")) ? b
            : app.Listele("sozlesme", new Kosul { ["ogrenci_id"] = ogrenciId, ["durum"] = SurenSozlesme }, "baslangic ASC", 1).FirstOrDefault();
        // Damage becomes a debt line due on the departure date, tied to that contract when one is
        // found and to none otherwise; Ilisik counts both kinds.
        if (hasar > 0)
            app.Kaydet("taksit", new Kayit
            {
                ["ogrenci_id"] = ogrenciId, ["sozlesme_id"] = s?.Id, ["tur"] = "hasar", ["aciklama"] = "Oda teslim hasarı",
                ["vade_tarihi"] = tarih, ["tutar"] = hasar,
            });
        // Leaving before the contract end terminates it with the given date and reason; leaving on
        // or after the end completes it.
        if (s is not null)
            app.Kaydet("sozlesme", string.CompareOrdinal(tarih, s.Metin("bitis")) < 0
                ? new Kayit { ["durum"] = "feshedildi", ["fesih_tarihi"] = tarih, ["fesih_nedeni"] = neden }
                : new Kayit { ["durum"] = "tamamlandi" }, s.Id);
        // The student is marked ayrildi with the departure date, whatever other contracts they
        // have.
        app.Kaydet("ogrenci", new Kayit { ["durum"] = "ayrildi", ["ayrilis_tarihi"] = tarih }, ogrenciId);
    });

    // ── Yeniden kayıt ──────────────────────────────────────────────

    /// <summary>Kaynak dönemde süren sözleşmesi olan öğrenciler; hedefte iptal dışı sözleşmesi olanlar işaretli.</summary>
    public static List<YenidenKayitAdayi> YenidenKayitAdaylari(Uygulama app, long kaynakDonemId, long hedefDonemId) =>
        app.Listele("sozlesme", new Kosul { ["donem_id"] = kaynakDonemId, ["durum"] = SurenSozlesme }, "id ASC")
            .GroupBy(s => s.Tam("ogrenci_id")).Select(g => g.Last())
            .Select(s => (s, o: KayitOku(app, "ogrenci", s.Tam("ogrenci_id")))).Where(x => x.o is not null)
            .Select(x => new YenidenKayitAdayi(x.o!, x.s,
                app.Say("sozlesme", new Kosul { ["donem_id"] = hedefDonemId, ["ogrenci_id"] = x.o!.Id, ["durum !="] = "iptal" }) > 0))
            .OrderBy(a => a.Ogrenci.Metin("ad") + " " + a.Ogrenci.Metin("soyad"), StringComparer.CurrentCulture).ToList();

    /// <summary>Seçilen öğrencilere hedef dönemde aynı yatağa taslak sözleşme üretir; denetim izine yazar.</summary>
    public static (int Uretilen, List<string> Atlanan) TopluYenidenKayit(Uygulama app, long kaynakDonemId, long hedefDonemId, IEnumerable<long> ogrenciIdler)
    {
        // The target period must exist before anything is written.
        var hedef = KayitOku(app, "donem", hedefDonemId) ?? throw new Hata("Hedef dönem bulunamadı.");
        int uretilen = 0;
        var atlanan = new List<string>();
        app.Db.Islem(() =>
        {
            // Candidates come from each student's highest-id running contract in the source period
            // and are computed inside the same app.Db.Islem call.
            var adaylar = YenidenKayitAdaylari(app, kaynakDonemId, hedefDonemId).ToDictionary(a => a.Ogrenci.Id);
            // Each distinct id is handled once.
            foreach (var id in ogrenciIdler.Distinct())
            {
                var ad = app.GorunumAdi("ogrenci", id);
                // Skip checks run in order. First, no source contract. Second, any target contract
                // already present, even a draft. Third, a bed taken in the target period by
                // another student's draft, signed or active contract, or by another student's
                // overlapping placement; an open placement counts until its contract end.
                if (!adaylar.TryGetValue(id, out var a)) atlanan.Add(ad + ": kaynak dönemde süren sözleşmesi yok.");
                else if (a.HedefteVar) atlanan.Add(ad + ": hedef dönemde sözleşmesi var.");
                else if (!DonemdeYatakBos(app, a.Sozlesme.Tam("yatak_id"), hedef.Metin("baslangic"), hedef.Metin("bitis"), id))
                    atlanan.Add(ad + ": yatağı hedef dönemde dolu.");
                else
                    try
                    {
                        // A draft on the same bed with the same meal package and payer; dates,
                        // tariff price and discounts are left to the contract's save rules. A Hata
                        // from that save is recorded as a skip, and the loop continues.
                        app.Kaydet("sozlesme", new Kayit
                        {
                            ["ogrenci_id"] = id, ["donem_id"] = hedefDonemId, ["yatak_id"] = a.Sozlesme["yatak_id"],
                            ["yemek_paketi"] = a.Sozlesme["yemek_paketi"], ["odeyen_veli_id"] = a.Sozlesme["odeyen_veli_id"], ["durum"] = "taslak",
                        });
                        uretilen++;
                    }
                    catch (Hata h) { atlanan.Add(ad + ": " + h.Message); }
            }
            // An audit entry records both counts against the target period.
            app.DenetimYaz("toplu_yeniden_kayit", "donem", hedefDonemId,
                uretilen.ToString(Inv) + " taslak sözleşme üretildi, " + atlanan.Count.ToString(Inv) + " öğrenci atlandı.");
        });
        return (uretilen, atlanan);
    }

    /// <summary>Aday sayısı, hedefte imzalı/aktif sözleşmesi olan aday ve yüzdesi.</summary>
    public static (int Aday, int Yapan, decimal Oran) YenidenKayitOrani(Uygulama app, long kaynakDonemId, long hedefDonemId)
    {
        var adaylar = YenidenKayitAdaylari(app, kaynakDonemId, hedefDonemId);
        // Only signed or active target contracts count as re-registered, unlike HedefteVar, which
        // also counts drafts.
        int yapan = adaylar.Count(a => app.Say("sozlesme", new Kosul { ["donem_id"] = hedefDonemId, ["ogrenci_id"] = a.Ogrenci.Id, ["durum"] = SurenSozlesme }) > 0);
        // Example: 80 candidates with 52 re-registered gives 52 × 100 / 80 = 65.0.
        return (adaylar.Count, yapan, adaylar.Count == 0 ? 0m : Yuvarla(yapan * 100m / adaylar.Count, 1));
    }

    /// <summary>Başka öğrencinin süren sözleşmesi ya da yerleşimi [bas, bit] ile çakışmıyorsa true.</summary>
    public static bool DonemdeYatakBos(Uygulama app, long yatakId, string bas, string bit, long haricOgrenciId) =>
        app.Db.DegerTam("SELECT COUNT(*) FROM `sozlesme` WHERE `yatak_id` = ? AND `ogrenci_id` <> ? AND `durum` IN ('taslak','imzalandi','aktif') "
            + "AND `baslangic` <= ? AND `bitis` >= ?", yatakId, haricOgrenciId, bit, bas) == 0
        && app.Db.DegerTam("SELECT COUNT(*) FROM `yerlesim` ye LEFT JOIN `sozlesme` s ON s.`id` = ye.`sozlesme_id` WHERE ye.`yatak_id` = ? "
            + "AND ye.`ogrenci_id` <> ? AND ye.`giris_zamani` <= ? AND COALESCE(ye.`cikis_zamani`, s.`bitis` || ' 23:59:59', '9999-12-31') >= ?",
            yatakId, haricOgrenciId, bit + " 23:59:59", bas) == 0;
}
