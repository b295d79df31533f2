/*
 * Handles the dormitory's daily operations: gate movements and leave permits, roll calls, KBS
 * notifications, discipline, the gate log, repair requests, KVKK data handling and Code 39
 * barcodes. The …Once methods receive a record and its previous version (null when new) and fill
 * defaults, validate and throw Hata to refuse the save. The …Sonra methods update related rows
 * once the record has an id. HareketOnce decides a movement's direction and linked permit;
 * HareketSonra then moves that permit on and corrects closed roll calls, unless the thread-static
 * _toplu flag set by TopluKipte asks it to skip that step.
 */
using System.Text;
using CY.Veri;

namespace YurtPusula;

/// <summary>Günlük işler: kapı hareketi ve izin, yoklama, KBS, disiplin, kapı defteri, arıza, KVKK, barkod.</summary>
public static partial class Yp
{
    /// <summary>Öğrencinin yurttaki anlık durumu (YurtDurum anahtarı) ve son hareket zamanı.</summary>
    public sealed record YurtHali(string Durum, string? Zaman);

    /// <summary>KBS bildirim satırı; uyum raporunda bildirim zamanı, bildiren ve sonuç da dolar.</summary>
    public sealed record KbsSatiri(string Varlik, string Tur, Kayit Kayit, string Zaman, string Son, double KalanSaat)
    {
        /// <summary>
        /// Filled by KbsSatirlari from the record's prefixed KBS fields; Sonuc is set only by
        /// KbsUyum through a with-copy.
        /// </summary>
        public string? Bildirim { get; init; }
        public long? Bildiren { get; init; }
        public string? Sonuc { get; init; }
    }

    /// <summary>KBS uyum özeti: gereken, zamanında, geç, eksik, yüzde ve satırlar.</summary>
    public sealed record KbsUyumu(int Gereken, int Zamaninda, int Gec, int Eksik, decimal Yuzde, List<KbsSatiri> Satirlar);

    /// <summary>Gece penceresinin bittiği saat: kapanıştan bu saate kadar olan hareketler gece sayılır.</summary>
    private static readonly TimeSpan GeceBitis = new(6, 0, 0);

    /// <summary>
    /// Per thread, so a bulk run on one thread does not change movement handling on other threads.
    /// TopluKipte sets it and restores it; HareketSonra reads it.
    /// </summary>
    [ThreadStatic] private static bool _toplu;

    /// <summary>
    /// Unparseable or empty input becomes DateTime.MinValue instead of null, so callers can do date
    /// arithmetic without null checks.
    /// </summary>
    private static DateTime Zt(object? x) => Cevir.Tarih(M(x)) ?? DateTime.MinValue;

    /// <summary>Öğrencinin verilen anda (o an yerleşimi yoksa bugün) kaldığı bina.</summary>
    private static Kayit? ZamandakiBina(Uygulama app, long ogr, string zaman) =>
        (OgrenciYerlesimi(app, ogr, zaman) ?? OgrenciYerlesimi(app, ogr)) is { } y && YatakBilgi(app, y.Tam("yatak_id")) is { } yb
            ? KayitOku(app, "bina", yb.Tam("bina_id")) : null;

    // ── Kapı hareketleri ve izin ───────────────────────────────────

    /// <summary>Hareketi doğrular; 60 sn tekrar engeli, izin bağlantısı, kapanış ve gece uyarıları.</summary>
    public static void HareketOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Every later query in this method is scoped to this student id.
        long ogr = k.Tam("ogrenci_id");
        // A missing student stops the save before any default is written.
        var o = KayitOku(app, "ogrenci", ogr) ?? throw new Hata("Öğrenci seçilmeli.");
        // Only new movements are blocked for a departed student; editing an existing movement is
        // still allowed.
        if (eski is null && o.Metin("durum") == "ayrildi") throw new Hata("Yurttan ayrılmış öğrencinin kapı hareketi kaydedilemez.");
        BosIse(k, "zaman", Simdi());
        // The time is read back as text after defaulting, so later queries compare the same string
        // that will be stored.
        string zaman = M(k["zaman"]);
        var t = Zt(zaman);
        // With no direction given, it is the opposite of the student's previous movement at or
        // before this time, leaving out this record. If the previous one was an entry this becomes
        // an exit; if there is none, or it was an exit, this becomes an entry.
        BosIse(k, "yon", SonHareket(app, ogr, zaman, k.Id)?.Metin("yon") == "giris" ? "cikis" : "giris");
        BosIse(k, "kaynak", "elle");
        BosIse(k, "kaydeden", KullaniciId(app));
        // The window is strict on both sides and leaves out this record's own id. For t = 20:00:00
        // an existing read at 20:00:45 is rejected, while one at exactly 20:01:00 is not.
        if (app.Say("giris_cikis", new Kosul { ["ogrenci_id"] = ogr, ["id !="] = k.Id, ["zaman >"] = M(t.AddSeconds(-60)), ["zaman <"] = M(t.AddSeconds(60)) }) > 0)
            throw new Hata("Aynı öğrenci 60 saniye içinde ikinci kez okutulamaz.");

        bool giris = k.Metin("yon") == "giris";
        // tol comes from the sector setting (default 30 minutes) and serves both as the
        // late-return allowance and as the early-exit window used in the permit lookup below; gec
        // collects minutes late.
        long tol = app.SektorAyarTam("izin_tolerans_dk", 30), gec = 0;
        string uyari = "yok";
        // Bağlı izin korunur; yoksa girişte dışarıdaki izne, çıkışta penceresi bu anı kapsayan onaylı izne bağlanır.
        var izin = k.Tam("izin_id") > 0 ? KayitOku(app, "izin", k.Tam("izin_id")) : giris
            ? app.Listele("izin", new Kosul { ["ogrenci_id"] = ogr, ["durum"] = new[] { "disarida", "gecikti" }, ["cikis_gercek <="] = zaman }, "cikis_gercek DESC", 1).FirstOrDefault()
            : app.Listele("izin", new Kosul { ["ogrenci_id"] = ogr, ["durum"] = "onayli", ["cikis_planlanan <="] = M(t.AddMinutes(tol)), ["donus_planlanan >="] = zaman }, "cikis_planlanan ASC", 1).FirstOrDefault();
        // A movement tied to a permit is judged by the permit only; the building closing-time
        // check below applies only when no permit matched.
        if (izin is not null)
        {
            // Lateness is measured only on entries, as Dk from the planned return to this
            // movement. With a planned return at 22:00, tol 30 and an entry at 22:45, dk is 45,
            // which exceeds 30 and gives izin_donus_gecikmesi with 45 minutes.
            long dk = giris ? Dk(izin["donus_planlanan"], zaman) : 0;
            if (dk > tol) (uyari, gec) = ("izin_donus_gecikmesi", dk);
        }
        else if (ZamandakiBina(app, ogr, zaman) is { } b
            && TimeSpan.TryParse(M(b[OgrenciTuru(o) == "ortaogretim" ? "kapanis_ortaogretim" : "kapanis_yuksekogretim"]), Inv, out var kap))
        {
            // Gece yarısından sonra (06:00'ya kadar) önceki günün kapanışı geçerlidir.
            var kapanis = t.Date.Add(kap).AddDays(t.TimeOfDay < GeceBitis ? -1 : 0);
            // With closing at 23:00, an entry at 01:30 compares against the previous day's 23:00
            // and records 150 minutes after closing. An exit at 05:00 gives izinsiz_gece_cikisi,
            // while an exit at 07:00 compares against today's 23:00 and raises no warning.
            if (t >= kapanis) (uyari, gec) = giris ? ("kapanis_sonrasi", (long)(t - kapanis).TotalMinutes) : ("izinsiz_gece_cikisi", 0);
        }
        // Blacklist status overrides any other warning text, but any late minutes already computed
        // are still stored.
        if (o.Metin("durum") == "kara_liste") uyari = "kara_liste";
        k["uyari"] = uyari;
        // Zero lateness is stored as null, not 0.
        k["gec_kalma_dk"] = gec > 0 ? gec : null;
        // Writes back the permit actually matched. A link whose permit cannot be read is cleared
        // to null.
        k["izin_id"] = izin?.Id;
    }

    /// <summary>Bağlı izni dışarıda/döndü yapar; girişte kapanmış yoklamadaki "yok"u "geç geldi"ye çevirir.</summary>
    public static void HareketSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Uses the stored values that HareketOnce filled in, including the direction and the
        // permit link.
        string zaman = k.Metin("zaman");
        bool giris = k.Metin("yon") == "giris";
        // Only a permit that still exists is moved on; other permit states are left as they are.
        if (k.Tam("izin_id") > 0 && app.Bul("izin", k.Tam("izin_id")) is { } iz)
        {
            // An exit moves an approved permit to disarida with the real exit time. An entry
            // closes an out or late permit as dondu, with lateness clamped at 0 when the student
            // returned early. A second exit on a permit that is already disarida changes nothing.
            if (!giris && iz.Metin("durum") == "onayli")
                app.Kaydet("izin", new Kayit { ["durum"] = "disarida", ["cikis_gercek"] = zaman }, iz.Id, s: KaydetSecenek.SessizSecenek);
            else if (giris && iz.Metin("durum") is "disarida" or "gecikti")
                app.Kaydet("izin", new Kayit { ["durum"] = "dondu", ["donus_gercek"] = zaman, ["gecikme_dk"] = Math.Max(0, Dk(iz["donus_planlanan"], zaman)) }, iz.Id, s: KaydetSecenek.SessizSecenek);
        }
        // The search starts the day before the entry, because an entry after midnight belongs to
        // the previous evening's roll call; an entry at 01:10 searches closed roll calls from the
        // previous date on. Passing roll-call id 0 means only the student match selects rows.
        if (giris && !_toplu) SonradanGelenler(app, 0, k.Tam("ogrenci_id"), TarihMetni(Zt(zaman).AddDays(-1)));
    }

    /// <summary>Kart koduyla hareket kaydeder; yön verilmezse son hareketin tersidir. Hareket kimliğini döndürür.</summary>
    public static long KartOkut(Uygulama app, string kartKodu, string? yon, string kapi, string kaynak)
    {
        // Trimmed and upper-cased so that scanner case and stray spaces do not break the exact
        // kart_kodu match.
        string kod = M(kartKodu).Trim().ToUpperInvariant();
        // An empty code skips the lookup and fails with the same "not recognised" error as an
        // unknown code.
        var o = (kod.Length == 0 ? null : app.Listele("ogrenci", new Kosul { ["kart_kodu"] = kod }, null, 1).FirstOrDefault())
            ?? throw new Hata("Kart tanınmadı: " + kod);
        // "9999" sorts above any date-time text, so this finds the student's latest movement
        // overall; id 0 leaves no movement out.
        yon ??= SonHareket(app, o.Id, "9999", 0)?.Metin("yon") == "giris" ? "cikis" : "giris";
        // Only the time (now) and the fields given here are supplied. The returned value is the id
        // that Kaydet gives back.
        return app.Kaydet("giris_cikis", new Kayit
        {
            ["ogrenci_id"] = o.Id, ["zaman"] = Simdi(), ["yon"] = yon, ["kapi"] = kapi, ["kaynak"] = kaynak,
        });
    }

    /// <summary>Verilen zamana kadarki en son hareket (haricId dışında); yoksa null.</summary>
    public static Kayit? SonHareket(Uygulama app, long ogrenciId, string zaman, long haricId) =>
        app.Listele("giris_cikis", new Kosul { ["ogrenci_id"] = ogrenciId, ["zaman <="] = zaman, ["id !="] = haricId }, "zaman DESC, id DESC", 1).FirstOrDefault();

    /// <summary>İzin onay akışı: lise öğrencisinde veli + yurt onayı, veli yetkisi, telefon damgası, çakışma ve rol kuralı.</summary>
    public static void IzinOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        long ogr = k.Tam("ogrenci_id");
        var o = KayitOku(app, "ogrenci", ogr) ?? throw new Hata("Öğrenci seçilmeli.");
        // Relies on text order matching time order. An equal return and exit time is also
        // rejected.
        if (string.CompareOrdinal(k.Metin("donus_planlanan"), k.Metin("cikis_planlanan")) <= 0)
            throw new Hata("Planlanan dönüş çıkıştan sonra olmalı.");
        // İki kademeli onay lise (ortaöğretim) öğrencisi içindir; yükseköğretimde yurt onayı yeter.
        bool veliGerekir = OgrenciTuru(o) == "ortaogretim";
        // Stored as 1/0 so that the form and reports can read the requirement without re-deriving
        // the student type.
        k["veli_onay_gerekli"] = veliGerekir ? 1 : 0;
        // Higher-education permits are forced to gerekmez. For high-school students an empty or
        // gerekmez value is reset to bekliyor, so a permit whose student is now high-school
        // reopens parent approval.
        if (!veliGerekir) k["veli_onay_durumu"] = "gerekmez";
        else if (k.Metin("veli_onay_durumu") is "" or "gerekmez") k["veli_onay_durumu"] = "bekliyor";
        BosIse(k, "yurt_onay_durumu", "bekliyor");
        string veli = k.Metin("veli_onay_durumu"), yurt = k.Metin("yurt_onay_durumu");

        // Runs only when the parent decision has just changed to approved or rejected; an
        // unchanged decision is not rechecked on later saves.
        if (veli != M(eski?["veli_onay_durumu"]) && veli is "onaylandi" or "reddedildi")
        {
            // Checked before any stamping, so a student session can never record a parent
            // decision.
            if (Rol(app) == "ogrenci") throw new Hata("Veli kararını öğrenci giremez.");
            // Veli panelinden gelen karar, oturumdaki veliye ve portal kanalına yazılır.
            if (Rol(app) == "veli") { k["onaylayan_veli_id"] = KullaniciVelisi(app, ogr)?.Id; k["veli_onay_kanali"] = "portal"; }
            // The parent record must belong to this student and hold izin_onay_yetkisi. A portal
            // decision by a user with no parent record for this student ends here.
            var v = KayitOku(app, "veli", k.Tam("onaylayan_veli_id"));
            if (v is null || v.Tam("ogrenci_id") != ogr || !v.Bool("izin_onay_yetkisi"))
                throw new Hata("Karar, öğrencinin izin onay yetkili velisinden alınmalı.");
            // A decision entered by staff with no channel given is taken to have come by phone.
            BosIse(k, "veli_onay_kanali", "telefon");
            // The decision time is re-stamped to now when it is empty or still equals the previous
            // value, so a new decision never keeps an old time unless a new one was typed.
            if (M(k["veli_onay_zamani"]).Length == 0 || M(k["veli_onay_zamani"]) == M(eski?["veli_onay_zamani"])) k["veli_onay_zamani"] = Simdi();
            // For phone approvals, the staff member who took the call defaults to the current
            // user.
            if (k.Metin("veli_onay_kanali") == "telefon" && Cevir.Bos(k["veli_onayi_alan_personel"])) k["veli_onayi_alan_personel"] = KullaniciId(app);
        }
        if (yurt != M(eski?["yurt_onay_durumu"]) && yurt is "onaylandi" or "reddedildi")
        {
            // A dormitory decision, including a rejection, needs OnayVerebilir; other edits to the
            // permit do not.
            if (!OnayVerebilir(app)) throw new Hata("İzin kararını yalnız yurt müdürü verebilir.");
            // Only approval waits for the parent; a rejection may be given before the parent
            // decides.
            if (yurt == "onaylandi" && veliGerekir && veli != "onaylandi") throw new Hata("Veli onayı alınmadan yurt onayı verilemez.");
            BosIse(k, "onaylayan_personel", KullaniciId(app));
        }

        // The stored status is recomputed from the two decisions. For example, with the parent
        // approved and the dormitory still pending the permit becomes talep; a rejection by either
        // side gives reddedildi.
        string d = k.Metin("durum");
        // For higher-education permits veli is gerekmez, so dormitory approval alone is enough.
        bool onay = yurt == "onaylandi" && veli is "onaylandi" or "gerekmez";
        // Dışarıda/döndü/gecikti yalnız onaylı izinde kalır; iptal her zaman.
        if (d != "iptal" && !(onay && d is "disarida" or "dondu" or "gecikti"))
            d = veli == "reddedildi" || yurt == "reddedildi" ? "reddedildi" : onay ? "onayli" : "talep";
        // Gerçek dönüşü girilmiş (geçmiş) izin kapanmış sayılır.
        if (d == "onayli" && M(k["donus_gercek"]).Length > 0) { d = "dondu"; k["gecikme_dk"] = Math.Max(0, Dk(k["donus_planlanan"], k["donus_gercek"])); }
        else if (d == "onayli" && M(k["cikis_gercek"]).Length > 0) d = "disarida";
        // The overlap check runs only when a permit becomes active from a non-active state, so
        // edits to an already active permit are not checked again. The test is strict, so a permit
        // returning at 18:00 and another leaving at 18:00 do not clash.
        if (d is "onayli" or "disarida" && M(eski?["durum"]) is not ("onayli" or "disarida" or "gecikti")
            && app.Say("izin", new Kosul
            {
                ["ogrenci_id"] = ogr, ["id !="] = k.Id, ["durum"] = new[] { "onayli", "disarida", "gecikti" },
                ["cikis_planlanan <"] = k.Metin("donus_planlanan"), ["donus_planlanan >"] = k.Metin("cikis_planlanan"),
            }) > 0)
            throw new Hata("Bu aralıkta öğrencinin onaylı başka bir izni var.");
        // Written last, so the outcome also replaces a status the caller set by hand, except iptal
        // and valid in-progress states.
        k["durum"] = d;
    }

    /// <summary>Dönüşü tolerans süresini aşan dışarıdaki izinleri "gecikti" yapar; geciken izinleri döndürür.</summary>
    public static List<Kayit> IzinGecikmeTara(Uygulama app)
    {
        // sinir is now minus the tolerance. A permit counts as late only once its planned return
        // is earlier than that.
        string simdi = Simdi(), sinir = M(Saat.Simdi.AddMinutes(-app.SektorAyarTam("izin_tolerans_dk", 30)));
        // With tolerance 30 at 23:00, a planned return at 22:20 is earlier than 22:30, so it
        // becomes gecikti with 40 minutes. Re-running refreshes the minutes of permits that are
        // already late; the update goes straight through Db.Guncelle, not Kaydet.
        foreach (var iz in app.Listele("izin", new Kosul { ["durum"] = new[] { "disarida", "gecikti" }, ["donus_planlanan <"] = sinir }))
            app.Db.Guncelle("izin", new Kayit { ["durum"] = "gecikti", ["gecikme_dk"] = Dk(iz["donus_planlanan"], simdi) }, iz.Id);
        // Returns every gecikti permit, including ones set elsewhere, with the earliest planned
        // return first.
        return app.Listele("izin", new Kosul { ["durum"] = "gecikti" }, "donus_planlanan ASC");
    }

    /// <summary>
    /// Resolves a student's current state from open permits first and from gate movements only when
    /// there is no open permit.
    /// </summary>
    private static YurtHali Hal(Uygulama app, long ogr)
    {
        string simdi = Simdi();
        var son = SonHareket(app, ogr, simdi, 0);
        // Descending text order puts 'gecikti' before 'disarida', so a late permit wins when both
        // exist.
        string izin = M(app.Db.DegerMetin("SELECT `durum` FROM `izin` WHERE `ogrenci_id` = ? AND `durum` IN ('gecikti','disarida') ORDER BY `durum` DESC LIMIT 1", ogr));
        // 60 * 24 * 60 minutes is 60 days; a last movement older than that, or none at all, gives
        // bilinmiyor rather than guessing from stale data.
        string d = izin == "gecikti" ? "gecikti" : izin == "disarida" ? "izinli"
            : son is null || Dk(son["zaman"], simdi) > 60 * 24 * 60 ? "bilinmiyor" : son.Metin("yon") == "cikis" ? "disarida" : "yurtta";
        // The time is null when the student has no movement.
        return new YurtHali(d, son?.Metin("zaman"));
    }

    /// <summary>Yurtta kalan (aktif / kara listedeki) her öğrencinin anlık durumu.</summary>
    public static Dictionary<long, YurtHali> DurumHaritasi(Uygulama app) =>
        app.Db.KolonTam("SELECT `id` FROM `ogrenci` WHERE `durum` IN ('aktif','kara_liste')").ToDictionary(id => id, id => Hal(app, id));

    /// <summary>
    /// Gives only the state key, dropping the time of the last movement.
    /// </summary>
    public static string YurtDurumu(Uygulama app, long ogrenciId) => Hal(app, ogrenciId).Durum;

    // ── Yoklama ────────────────────────────────────────────────────

    /// <summary>Varsayılanlar, bina/kat/tarih/tür tekilliği; kapanışta belirsiz satır engeli.</summary>
    public static void YoklamaOnce(Kayit k, Kayit? eski, Uygulama app, IReadOnlyList<Kayit> kalemler)
    {
        // The defaults are set before the uniqueness check, so a roll call saved without date or
        // type is checked as an evening roll call for today.
        BosIse(k, "durum", "acik");
        BosIse(k, "tur", "aksam");
        BosIse(k, "tarih", Tr.Bugun());
        BosIse(k, "yapan_personel", KullaniciId(app));
        // The building's evening time is cut to its first five characters (HH:mm); without at
        // least five characters 22:00 is used.
        if (M(k["planlanan_saat"]).Length == 0)
            k["planlanan_saat"] = M(KayitOku(app, "bina", k.Tam("bina_id"))?["aksam_yoklama_saati"]) is { Length: >= 5 } s ? s[..5] : "22:00";
        // An empty floor is passed as null rather than 0, so a building-wide roll call is told
        // apart from floor roll calls.
        if (app.Say("yoklama", new Kosul
            {
                ["bina_id"] = k.Tam("bina_id"), ["tarih"] = k.Metin("tarih"), ["tur"] = k.Metin("tur"),
                ["kat"] = Cevir.NullVeyaBos(k["kat"]) ? null : k.Tam("kat"), ["id !="] = k.Id,
            }) > 0)
            throw new Hata("Bu bina, kat, tarih ve tür için yoklama zaten var.");
        // Checked only on the change into kapandi, so a roll call that is already closed can be
        // saved again.
        if (k.Metin("durum") == "kapandi" && M(eski?["durum"]) != "kapandi")
        {
            // Lines passed in with this save take precedence over the stored ones, so edits made
            // in the same form are what gets checked.
            var satirlar = kalemler.Count > 0 ? kalemler : app.Kalemler("yoklama", k.Id);
            // An empty status counts as undecided, just as Sayim counts it.
            if (satirlar.Any(x => x.Metin("durum") is "" or "belirsiz")) throw new Hata("Belirsiz öğrenci varken yoklama kapatılamaz.");
            BosIse(k, "kapanis_zamani", Simdi());
        }
    }

    /// <summary>Yeni yoklamanın satırlarını kurar; kapanışta "yok" velilerini kuyruğa alır; sayımları yazar.</summary>
    public static void YoklamaSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Lines are built only for a new roll call that has none yet, so a roll call created
        // together with its lines keeps them.
        if (eski is null && app.Kalemler("yoklama", k.Id).Count == 0) SatirlariKur(app, k);
        // On closing, every absent line is queued for parent notification in a single update; late
        // arrivals are queued one by one in Isaretle.
        if (k.Metin("durum") == "kapandi" && M(eski?["durum"]) != "kapandi")
            app.Db.Sorgu("UPDATE `yoklama_kalem` SET `veli_bildirim_durumu` = 'kuyrukta' WHERE `yoklama_id` = ? AND `durum` = 'yok'", k.Id);
        // Counts are rewritten on every save, whatever changed.
        Sayim(app, k.Id);
    }

    /// <summary>Kapsamdaki yerleşik öğrenciler için satır: onaylı izin → izinli, günün son hareketi giriş → var, çıkış → yok.</summary>
    private static void SatirlariKur(Uygulama app, Kayit yk)
    {
        // Roll-call moment as date-time text, e.g. date plus "22:00" gives "<date> 22:00:00".
        string t = yk.Metin("tarih") + " " + yk.Metin("planlanan_saat") + ":00";
        // Selects placements in the building that had started by that moment and had not ended
        // before it.
        string sql = "SELECT ye.`ogrenci_id`, y.`oda_id` FROM `yerlesim` ye JOIN `yatak` y ON y.`id` = ye.`yatak_id` JOIN `oda` o ON o.`id` = y.`oda_id` "
            + "WHERE o.`bina_id` = ? AND ye.`giris_zamani` <= ? AND (ye.`cikis_zamani` IS NULL OR ye.`cikis_zamani` > ?)";
        var p = new List<object?> { yk.Tam("bina_id"), t, t };
        // The floor filter is added only when the roll call names a floor; otherwise the whole
        // building is covered.
        if (!Cevir.NullVeyaBos(yk["kat"])) { sql += " AND o.`kat` = ?"; p.Add(yk.Tam("kat")); }
        // Sorted by floor, room and bed so that lines are created in walking order.
        foreach (var r in app.Db.Satirlar(sql + " ORDER BY o.`kat`, o.`oda_no`, y.`yatak_kodu`", [.. p]))
        {
            long ogr = r.Tam("ogrenci_id");
            // A permit covering the moment gives izinli, using the real times when present and the
            // planned ones otherwise. Returned permits count too, so a student back at 23:00 is
            // izinli at a 22:00 roll call. Failing that, the last movement since the start of that
            // date decides: entry gives var, exit gives yok, and none gives belirsiz.
            string oneri = app.Db.DegerTam("SELECT COUNT(*) FROM `izin` WHERE `ogrenci_id` = ? AND `durum` IN ('onayli','disarida','gecikti','dondu') "
                    + "AND COALESCE(NULLIF(`cikis_gercek`,''), `cikis_planlanan`) <= ? AND COALESCE(NULLIF(`donus_gercek`,''), `donus_planlanan`) > ?", ogr, t, t) > 0 ? "izinli"
                : app.Db.DegerMetin("SELECT `yon` FROM `giris_cikis` WHERE `ogrenci_id` = ? AND `zaman` >= ? AND `zaman` <= ? ORDER BY `zaman` DESC LIMIT 1",
                    ogr, yk.Metin("tarih"), t) switch { "giris" => "var", "cikis" => "yok", _ => "belirsiz" };
            // sistem_onerisi keeps the original suggestion after staff change durum.
            app.Kaydet("yoklama_kalem", new Kayit
            {
                ["yoklama_id"] = yk.Id, ["ogrenci_id"] = ogr, ["oda_id"] = r.Tam("oda_id"), ["sistem_onerisi"] = oneri, ["durum"] = oneri,
            }, s: KaydetSecenek.SessizSecenek);
        }
    }

    /// <summary>Yoklama sayımlarını satırlardan yeniden yazar (var = var + geç geldi, izinli = izinli + raporlu).</summary>
    private static void Sayim(Uygulama app, long yoklamaId)
    {
        // Empty statuses are counted as belirsiz, the same rule that blocks closing.
        var d = app.Kalemler("yoklama", yoklamaId).Select(x => x.Metin("durum") is { Length: > 0 } s ? s : "belirsiz").ToList();
        // All four counts are overwritten from the lines, not adjusted step by step, so repeated
        // calls give the same result.
        app.Db.Guncelle("yoklama", new Kayit
        {
            ["var_sayisi"] = d.Count(x => x is "var" or "gec_geldi"), ["yok_sayisi"] = d.Count(x => x == "yok"),
            ["izinli_sayisi"] = d.Count(x => x is "izinli" or "raporlu"), ["belirsiz_sayisi"] = d.Count(x => x == "belirsiz"),
        }, yoklamaId);
    }

    /// <summary>
    /// Only a closed roll call is protected from deletion; open ones may be deleted together with
    /// their lines.
    /// </summary>
    public static void YoklamaSilOnce(Kayit k, Uygulama app)
    {
        if (k.Metin("durum") == "kapandi") throw new Hata("Kapanmış yoklama silinemez.");
    }

    /// <summary>Satırı işaretler ve sayımı günceller; kapanmış yoklamada yalnız "yok" → "geç geldi".</summary>
    public static void YoklamaIsaretle(Uygulama app, long kalemId, string durum, string? gelis = null, string? aciklama = null)
    {
        // The permission check is here only; SonradanGelenler calls Isaretle directly without it.
        if (!app.Kimlik.Izin("yoklama", "yaz")) throw new Hata("Yoklama işaretleme yetkiniz yok.");
        Isaretle(app, kalemId, durum, gelis, aciklama);
    }

    private static void Isaretle(Uygulama app, long kalemId, string durum, string? gelis, string? aciklama)
    {
        var k = app.Bul("yoklama_kalem", kalemId) ?? throw new Hata("Yoklama satırı bulunamadı.");
        long yid = k.Tam("yoklama_id");
        // Once closed, only a yok line may change, and only to gec_geldi; any other change is
        // refused.
        if (app.Bul("yoklama", yid)?.Metin("durum") == "kapandi" && (durum != "gec_geldi" || k.Metin("durum") != "yok"))
            throw new Hata("Kapanmış yoklamada yalnız \"yok\" olan öğrenci \"geç geldi\" yapılabilir.");
        // With no arrival given, characters 11 to 15 of the current timestamp are used, which is
        // the HH:mm part of a "date time" text. Any status other than gec_geldi clears the arrival
        // time.
        var d = new Kayit { ["durum"] = durum, ["gelis_zamani"] = durum == "gec_geldi" ? gelis ?? Simdi()[11..16] : null };
        // A late arrival queues a new parent notification, replacing the absence notice queued at
        // closing.
        if (durum == "gec_geldi") d["veli_bildirim_durumu"] = "kuyrukta";
        // Passing null leaves the existing note unchanged, while an empty string clears it.
        if (aciklama is not null) d["aciklama"] = aciklama;
        app.Db.Guncelle("yoklama_kalem", d, kalemId);
        // Recount after every single mark keeps the roll-call totals in step with its lines.
        Sayim(app, yid);
    }

    /// <summary>Kapanmış yoklamada "yok" satırlarını, planlanan saatten ertesi sabah 06:00'ya kadarki kapı girişine göre "geç geldi" yapar.</summary>
    private static int SonradanGelenler(Uygulama app, long yoklamaId, long ogrenciId, string tarihten)
    {
        int n = 0;
        // Selects absent lines of closed roll calls that match either the given roll call or the
        // given student, dated on or after tarihten. Empty tarihten places no date limit.
        foreach (var r in app.Db.Satirlar("SELECT k.`id`, k.`ogrenci_id`, y.`tarih`, y.`planlanan_saat` FROM `yoklama_kalem` k JOIN `yoklama` y ON y.`id` = k.`yoklama_id` "
            + "WHERE y.`durum` = 'kapandi' AND k.`durum` = 'yok' AND (y.`id` = ? OR k.`ogrenci_id` = ?) AND y.`tarih` >= ?", yoklamaId, ogrenciId, tarihten))
        {
            var gun = Zt(r["tarih"]);
            // A line whose roll call has an unparseable planned time is skipped, not failed.
            if (!TimeSpan.TryParse(M(r["planlanan_saat"]), Inv, out var saat)) continue;
            // Takes the first entry strictly after the planned time and before 06:00 the next
            // morning. With 22:00 planned and an entry at 00:40, the line becomes gec_geldi at
            // 00:40.
            string gelis = M(app.Db.DegerMetin("SELECT MIN(`zaman`) FROM `giris_cikis` WHERE `ogrenci_id` = ? AND `yon` = 'giris' AND `zaman` > ? AND `zaman` < ?",
                r.Tam("ogrenci_id"), M(gun.Add(saat)), M(gun.AddDays(1).Add(GeceBitis))));
            // MIN returns no value when there is no entry; anything shorter than a full date-time
            // with minutes is treated as none found.
            if (gelis.Length < 16) continue;
            // Going through Isaretle also queues the parent notification and recounts the roll
            // call.
            Isaretle(app, r.Id, "gec_geldi", gelis[11..16], null);
            n++;
        }
        // Number of lines changed to gec_geldi.
        return n;
    }

    /// <summary>
    /// Scans one whole roll call: student id 0 adds no match, and the empty lower bound allows any
    /// date.
    /// </summary>
    public static int YoklamaSonradanGelenler(Uygulama app, long yoklamaId) => SonradanGelenler(app, yoklamaId, 0, "");

    // ── KBS ────────────────────────────────────────────────────────

    /// <summary>KBS bildirim süresi (saat), sektör ayarı kbs_sure_saat.</summary>
    public static int KbsSure(Uygulama app) => (int)app.SektorAyarTam("kbs_sure_saat", 24);

    /// <summary>KBS alanlarının öneki: yerleşimde kbs_giris_ / kbs_cikis_, yatılı misafirde kbs_.</summary>
    private static string KbsOnek(string varlik, string tur) => varlik == "kapi_defteri" ? "kbs_" : "kbs_" + tur + "_";

    /// <summary>Verilen KBS durumlarındaki, zamanı [bas, bit] içindeki yerleşim giriş/çıkışları ve yatılı misafirler.</summary>
    private static IEnumerable<KbsSatiri> KbsSatirlari(Uygulama app, string[] durumlar, string bas, string bit)
    {
        // Read once per call and shared by every row built below.
        int sure = KbsSure(app);
        // son is the movement time plus the deadline in hours, and KalanSaat is the hours left
        // from now to son, negative once overdue. With a 24-hour deadline, a movement 30 hours ago
        // has -6.
        KbsSatiri Satir(string varlik, string tur, Kayit r, string zaman)
        {
            string son = SaatEkle(zaman, sure), onek = KbsOnek(varlik, tur);
            return new KbsSatiri(varlik, tur, r, zaman, son, (Zt(son) - Saat.Simdi).TotalHours)
            {
                // An empty notification time becomes null so that reports can tell "not reported"
                // from a value.
                Bildirim = M(r[onek + "bildirim_zamani"]) is { Length: > 0 } z ? z : null, Bildiren = r.TamVeyaNull(onek + "bildiren"),
            };
        }
        // Placement entries and exits are filtered by their own time field, so one placement can
        // give both an entry row and an exit row.
        foreach (var tur in new[] { "giris", "cikis" })
            foreach (var r in app.Listele("yerlesim", new Kosul { ["kbs_" + tur + "_durumu"] = durumlar, [tur + "_zamani >="] = bas, [tur + "_zamani <="] = bit }))
                yield return Satir("yerlesim", tur, r, r.Metin(tur + "_zamani"));
        // Only overnight visitors in the gate log need notifying; they are dated by their entry
        // time.
        foreach (var r in app.Listele("kapi_defteri", new Kosul
            { ["kayit_turu"] = "ziyaretci", ["yatili"] = 1, ["kbs_durumu"] = durumlar, ["giris_zamani >="] = bas, ["giris_zamani <="] = bit }))
            yield return Satir("kapi_defteri", "misafir", r, r.Metin("giris_zamani"));
    }

    /// <summary>Bildirimi bekleyenler, en acili (kalan süresi en az) önce.</summary>
    public static List<KbsSatiri> KbsBekleyenler(Uygulama app) =>
        [.. KbsSatirlari(app, ["bekliyor"], "", "9999").OrderBy(s => s.KalanSaat)];

    /// <summary>KBS ekranına girilecek alanlar; misafir satırları da aynı sırayla.</summary>
    public static List<(string Ad, string Deger)> KbsAlanlari(Uygulama app, KbsSatiri satir)
    {
        // Gate-log rows describe a visitor, so ogr below is the host student's id, not the person
        // being reported.
        bool misafir = satir.Varlik == "kapi_defteri";
        long ogr = satir.Kayit.Tam("ogrenci_id");
        // A visitor has only a name and identity number, so the other personal fields come out
        // empty; a student record that cannot be read gives all-empty fields.
        var o = misafir ? new Kayit { ["ad"] = satir.Kayit["ziyaretci_ad_soyad"], ["tckn"] = satir.Kayit["ziyaretci_tckn"] } : KayitOku(app, "ogrenci", ogr) ?? new Kayit();
        var yb = misafir ? null : YatakBilgi(app, satir.Kayit.Tam("yatak_id"));
        // The building comes from the bed when one is known; visitors and students without a bed
        // fall back to the student's building.
        var bina = yb is not null ? KayitOku(app, "bina", yb.Tam("bina_id")) : OgrenciBinasi(app, ogr);
        return
        [
            ("Bildirim", misafir ? "Yatılı misafir girişi" : satir.Tur == "giris" ? "Giriş" : "Çıkış"),
            ("Tesis kodu", M(bina?["kbs_tesis_kodu"])),
            ("Ad", o.Metin("ad")), ("Soyad", o.Metin("soyad")),
            ("TCKN / YKN", o.Metin("tckn")), ("Pasaport no", o.Metin("pasaport_no")), ("Ülke", o.Metin("ulke")),
            ("Doğum tarihi", Tr.TarihBicim(o["dogum_tarihi"])), ("Doğum yeri", o.Metin("dogum_yeri")),
            ("Baba adı", o.Metin("baba_adi")), ("Anne adı", o.Metin("anne_adi")),
            ("Hareket zamanı", Tr.TarihSaatBicim(satir.Zaman)),
            ("Oda / yatak", misafir ? "Misafiri: " + app.GorunumAdi("ogrenci", ogr) : M(yb?["oda_no"]) + " / " + M(yb?["yatak_kodu"])),
        ];
    }

    /// <summary>Satırı bildirildi işaretler; zaman damgası ve personel yazılır.</summary>
    public static void KbsBildirildi(Uygulama app, KbsSatiri satir)
    {
        // The prefix picks the entry, exit or visitor field set of the same record.
        string onek = KbsOnek(satir.Varlik, satir.Tur);
        // Saved through Kaydet, so the record's own save rules run on the update.
        app.Kaydet(satir.Varlik, new Kayit
        {
            [onek + "durumu"] = "bildirildi", [onek + "bildirim_zamani"] = Simdi(), [onek + "bildiren"] = KullaniciId(app),
        }, satir.Kayit.Id);
    }

    /// <summary>[bas, bit] günlerindeki bildirim gerektiren hareketler: süresinde, geç ya da eksik (süresi dolmamış bekleyenler sayılmaz).</summary>
    public static KbsUyumu KbsUyum(Uygulama app, string bas, string bit)
    {
        // Pending rows whose deadline has not passed are left out, as neither compliant nor
        // missing. A reported row with no time, or with a time at or before the deadline, is on
        // time; a later one is late; an unreported one past its deadline is eksik.
        var satirlar = KbsSatirlari(app, ["bekliyor", "bildirildi"], bas + " 00:00:00", bit + " 23:59:59")
            .Where(s => Bildirildi(s) || s.KalanSaat < 0)
            .Select(s => s with
            {
                Sonuc = !Bildirildi(s) ? "eksik" : s.Bildirim is null || string.CompareOrdinal(s.Bildirim, s.Son) <= 0 ? "zamaninda" : "gec",
            })
            .OrderBy(s => s.Zaman, StringComparer.Ordinal).ToList();
        // Counted once because it feeds both the on-time total and the percentage.
        int zamaninda = satirlar.Count(s => s.Sonuc == "zamaninda");
        // Reads the live status from the record through the same prefix rule used for writing.
        static bool Bildirildi(KbsSatiri s) => s.Kayit.Metin(KbsOnek(s.Varlik, s.Tur) + "durumu") == "bildirildi";
        // No rows gives 100%. With 8 on time out of 10, the result is 80.0, rounded to one
        // decimal.
        return new KbsUyumu(satirlar.Count, zamaninda, satirlar.Count(s => s.Sonuc == "gec"), satirlar.Count(s => s.Sonuc == "eksik"),
            satirlar.Count == 0 ? 100m : Yuvarla(zamaninda * 100m / satirlar.Count, 1), satirlar);
    }

    // ── Disiplin, kapı defteri, arıza ──────────────────────────────

    /// <summary>Kararı yalnız yönetici verir; yazılı cezada veli bildirilmeden kapanmaz; karar ve bildirim damgaları.</summary>
    public static void DisiplinOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        BosIse(k, "durum", "taslak");
        string d = k.Metin("durum");
        // Drafts skip every rule below, including the stamping of decision maker and date.
        if (d == "taslak") return;
        // Changing the status or the punishment type needs OnayVerebilir; other edits to a decided
        // record do not.
        if ((d != M(eski?["durum"]) || k.Metin("ceza_turu") != M(eski?["ceza_turu"])) && !OnayVerebilir(app))
            throw new Hata("Disiplin kararını yalnız yurt müdürü verebilir.");
        // Closing needs the parent informed unless the punishment is a verbal warning.
        if (d == "kapandi" && k.Metin("ceza_turu") != "sozlu_uyari" && !k.Bool("veli_bildirildi"))
            throw new Hata("Veli bilgilendirilmeden tutanak kapatılamaz (sözlü uyarı hariç).");
        BosIse(k, "karar_veren", KullaniciId(app));
        BosIse(k, "karar_tarihi", Tr.Bugun());
        // The notification time is stamped only when it is still empty.
        if (k.Bool("veli_bildirildi") && M(k["veli_bildirim_zamani"]).Length == 0) k["veli_bildirim_zamani"] = Simdi();
    }

    /// <summary>Karar verildiğinde öğrencinin toplam ceza puanı eşiğe ulaştıysa kullanıcıyı uyarır.</summary>
    public static void DisiplinSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Warns only on the first move out of draft, not on later edits of a decided or closed
        // record.
        if (k.Metin("durum") == "taslak" || M(eski?["durum"]) is "karar_verildi" or "kapandi") return;
        long ogr = k.Tam("ogrenci_id"), esik = app.SektorAyarTam("ceza_puani_esigi", 10);
        // The total covers every non-draft record of the student, including this one.
        long puan = app.Db.DegerTam("SELECT COALESCE(SUM(`ceza_puani`),0) FROM `disiplin` WHERE `ogrenci_id` = ? AND `durum` <> 'taslak'", ogr);
        // A threshold of 0 turns the warning off. With threshold 10, earlier points 7 and this
        // record's 4, the total 11 triggers it.
        if (esik > 0 && puan >= esik)
            app.Bildir("uyari", app.GorunumAdi("ogrenci", ogr) + ": toplam ceza puanı " + puan.ToString(Inv) + " (eşik " + esik.ToString(Inv) + ").");
    }

    /// <summary>Ziyaretçi/kargo varsayılanları: durum, giriş zamanı, kaydeden, yatılı misafirde KBS bekliyor.</summary>
    public static void KapiDefteriOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        BosIse(k, "kayit_turu", "ziyaretci");
        // Whether the person or parcel has left is decided only by whether cikis_teslim_zamani is
        // filled.
        bool kargo = k.Metin("kayit_turu") == "kargo_emanet", cikti = M(k["cikis_teslim_zamani"]).Length > 0;
        BosIse(k, "giris_zamani", Simdi());
        BosIse(k, "kaydeden", KullaniciId(app));
        // The status is defaulted only when empty. A parcel gets teslim_edildi or teslim_bekliyor,
        // and a visitor gets cikti or iceride.
        BosIse(k, "durum", kargo ? (cikti ? "teslim_edildi" : "teslim_bekliyor") : cikti ? "cikti" : "iceride");
        // Marks overnight visitors as pending so that KbsSatirlari lists them; an existing KBS
        // status is left untouched.
        if (!kargo && k.Bool("yatili") && Cevir.Bos(k["kbs_durumu"])) k["kbs_durumu"] = "bekliyor";
    }

    /// <summary>Kusurlu hasarda öğrenci zorunlu; açılış, durum ve kapanış varsayılanları.</summary>
    public static void TalepOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Checked before any defaults, so a fault-flagged request without a student is refused
        // outright.
        if (k.Bool("ogrenci_kusurlu") && k.Tam("ogrenci_id") == 0) throw new Hata("Öğrenci kusurlu hasarda öğrenci seçilmeli.");
        BosIse(k, "acilis_zamani", Simdi());
        BosIse(k, "oncelik", "normal");
        BosIse(k, "durum", "acik");
        // Only the closing time is stamped when the request is completed.
        if (k.Metin("durum") == "tamamlandi" && M(k["kapanis_zamani"]).Length == 0) k["kapanis_zamani"] = Simdi();
    }

    /// <summary>Tamamlanan kusurlu hasarda yansıtılan tutar öğrenciye bir kez hasar borcu olarak yazılır.</summary>
    public static void TalepSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        long ogr = k.Tam("ogrenci_id");
        // A debt is raised only for a completed, fault-flagged request with a student and a
        // positive amount.
        if (k.Metin("durum") != "tamamlandi" || !k.Bool("ogrenci_kusurlu") || ogr == 0 || k.Ondalik("yansitilan_tutar") <= 0) return;
        // The description is keyed on the request number, or on the request id when there is no
        // number. It also serves as the duplicate key below.
        string aciklama = "Hasar bedeli — " + (k.Metin("talep_no") is { Length: > 0 } no ? no : "arıza #" + k.Id.ToString(Inv));
        // An existing debt with the same description stops a second one, so a later change to the
        // amount creates no new debt.
        if (app.Say("taksit", new Kosul { ["ogrenci_id"] = ogr, ["tur"] = "hasar", ["aciklama"] = aciklama }) > 0) return;
        // Due on the closing day.
        app.Kaydet("taksit", new Kayit
        {
            ["ogrenci_id"] = ogr, ["tur"] = "hasar", ["aciklama"] = aciklama, ["vade_tarihi"] = Gun(k["kapanis_zamani"]), ["tutar"] = k.Ondalik("yansitilan_tutar"),
        });
    }

    /// <summary>Açılıştan kapanışa (açıksa şimdiye) geçen saat.</summary>
    public static decimal SureSaat(Kayit talep) =>
        Yuvarla(Dk(talep["acilis_zamani"], M(talep["kapanis_zamani"]) is { Length: > 0 } z ? z : Simdi()) / 60m, 2);

    /// <summary>Önceliğe göre SLA saati: sektör ayarı sla_saat_&lt;öncelik&gt; (acil 4, normal 24, düşük 72).</summary>
    public static int SlaSaat(Uygulama app, string oncelik) =>
        (int)app.SektorAyarTam("sla_saat_" + oncelik, oncelik switch { "acil" => 4, "dusuk" => 72, _ => 24 });

    /// <summary>
    /// Cancelled requests never breach. Open requests are measured up to now, so a normal request
    /// open for 30 hours exceeds the 24-hour default.
    /// </summary>
    public static bool SlaAsildi(Uygulama app, Kayit talep) =>
        talep.Metin("durum") != "iptal" && SureSaat(talep) > SlaSaat(app, talep.Metin("oncelik"));

    // ── KVKK ───────────────────────────────────────────────────────

    /// <summary>Veli/öğrenci kullanıcısının öğrencileri; personelde null.</summary>
    public static long[]? PanelOgrencileri(Uygulama app) => Rol(app) switch
    {
        "veli" => app.Db.KolonTam("SELECT DISTINCT `ogrenci_id` FROM `veli` WHERE `kullanici_id` = ?", app.Kimlik.KullaniciId).ToArray(),
        "ogrenci" => app.Db.KolonTam("SELECT `id` FROM `ogrenci` WHERE `kullanici_id` = ?", app.Kimlik.KullaniciId).ToArray(),
        _ => null,
    };

    /// <summary>Sağlık verisi yalnız açık rızayla; rıza öğrenci kartına işlenir.</summary>
    public static void SaglikOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Refused outright without consent; nothing is defaulted or written in that case.
        if (!k.Bool("acik_riza")) throw new Hata("Sağlık verisi açık rıza olmadan kaydedilemez (KVKK m.6).");
        BosIse(k, "acik_riza_tarihi", Tr.Bugun());
        BosIse(k, "kaydeden", KullaniciId(app));
        // The consent is copied onto the student record, but only when a student is set.
        if (k.Tam("ogrenci_id") > 0)
            app.Kaydet("ogrenci", new Kayit { ["kvkk_acik_riza"] = 1, ["acik_riza_tarihi"] = k["acik_riza_tarihi"] }, k.Tam("ogrenci_id"), s: KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Written into the name on anonymisation and excluded by AnonimlestirilecekOgrenciler, so
    /// anonymised students are not listed again.
    /// </summary>
    private const string AnonimAd = "Anonim";

    /// <summary>Ayrılışının üzerinden saklama süresi geçmiş, henüz anonimleştirilmemiş öğrenciler.</summary>
    public static List<Kayit> AnonimlestirilecekOgrenciler(Uygulama app) => app.Listele("ogrenci", new Kosul
    {
        ["durum"] = "ayrildi", ["ad !="] = AnonimAd,
        ["ayrilis_tarihi <"] = Tr.TarihEkle(Tr.Bugun(), -(int)app.SektorAyarTam("saklama_yil", 2), "year"),
    }, "ayrilis_tarihi ASC");

    /// <summary>Kimlik, iletişim, aile, sağlık ve fotoğraf verisini kalıcı siler; mali ve KBS kayıtları kalır.</summary>
    public static void Anonimlestir(Uygulama app, long ogrenciId)
    {
        // The record is read before any change, so its photo path, user id and student number are
        // still known after the updates.
        var o = app.Bul("ogrenci", ogrenciId) ?? throw new Hata("Öğrenci bulunamadı.");
        // Students who are still resident are refused.
        if (o.Metin("durum") != "ayrildi") throw new Hata("Yalnız yurttan ayrılmış öğrenci anonimleştirilebilir.");
        // The database changes are grouped in a single Islem call; the photo file is deleted only
        // after that call.
        app.Db.Islem(() =>
        {
            // Placeholder names are set and the listed identity, contact and family fields are
            // cleared. kart_kodu is cleared too, so the card no longer finds the student in
            // KartOkut.
            var bos = new Kayit { ["ad"] = AnonimAd, ["soyad"] = "Öğrenci" };
            foreach (var a in new[] { "tckn", "pasaport_no", "ulke", "ikamet_izni_bitis", "dogum_tarihi", "dogum_yeri", "baba_adi", "anne_adi", "telefon", "eposta",
                "memleket_adresi", "acil_kisi_ad", "acil_kisi_tel", "resim", "kart_kodu" }) bos[a] = null;
            app.Db.Guncelle("ogrenci", bos, ogrenciId);
            // Parent rows are kept with a placeholder name and their contact and identity fields
            // cleared.
            app.Db.Sorgu("UPDATE `veli` SET `ad_soyad` = 'Anonim veli', `telefon` = NULL, `tckn` = NULL, `eposta` = NULL, `adres` = NULL, `meslek` = NULL WHERE `ogrenci_id` = ?", ogrenciId);
            // Health records are deleted outright rather than blanked.
            app.Db.Sorgu("DELETE FROM `saglik` WHERE `ogrenci_id` = ?", ogrenciId);
            // The linked user account is renamed, its contact fields cleared and disabled.
            app.Db.Sorgu("UPDATE `kullanici` SET `ad_soyad` = ?, `eposta` = NULL, `telefon` = NULL, `aktif` = 0 WHERE `id` = ?", AnonimAd, o.Tam("kullanici_id"));
            // Only the destination address and phone are cleared from permits; the permit history
            // remains.
            app.Db.Sorgu("UPDATE `izin` SET `gidilecek_adres` = NULL, `gidilecek_kisi_tel` = NULL WHERE `ogrenci_id` = ?", ogrenciId);
            // The audit entry keeps the student number as its reference.
            app.DenetimYaz("kvkk_anonim", "ogrenci", ogrenciId, o.Metin("ogrenci_no"));
        });
        // Deleted only when a photo was recorded and the resolved file exists.
        if (o.Metin("resim").Length > 0 && app.DosyaYolu(o.Metin("resim")) is var yol && File.Exists(yol)) File.Delete(yol);
    }

    // ── Code 39 barkod ─────────────────────────────────────────────

    private const string Code39Harfler = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. *$/+%";
    /// <summary>Code 39 karakter tablosu: 5 çubuk + 4 boşluk sırasıyla dar (n) / geniş (w) öğe.</summary>
    private static readonly string[] Code39Desen =
    [
        "nnnwwnwnn", "wnnwnnnnw", "nnwwnnnnw", "wnwwnnnnn", "nnnwwnnnw", "wnnwwnnnn", "nnwwwnnnn", "nnnwnnwnw", "wnnwnnwnn", "nnwwnnwnn",
        "wnnnnwnnw", "nnwnnwnnw", "wnwnnwnnn", "nnnnwwnnw", "wnnnwwnnn", "nnwnwwnnn", "nnnnnwwnw", "wnnnnwwnn", "nnwnnwwnn", "nnnnwwwnn",
        "wnnnnnnww", "nnwnnnnww", "wnwnnnnwn", "nnnnwnnww", "wnnnwnnwn", "nnwnwnnwn", "nnnnnnwww", "wnnnnnwwn", "nnwnnnwwn", "nnnnwnwwn",
        "wwnnnnnnw", "nwwnnnnnw", "wwwnnnnnn", "nwnnwnnnw", "wwnnwnnnn", "nwwnwnnnn", "nwnnnnwnw", "wwnnnnwnn", "nwwnnnwnn", "nwnnwnwnn",
        "nwnwnwnnn", "nwnwnnnwn", "nwnnnwnwn", "nnnwnwnwn",
    ];

    /// <summary>"*kod*" barkodunun çubukları (x, genişlik; dar = 1, geniş = 3, karakter arası 1) ve toplam genişlik.</summary>
    public static (IEnumerable<(double X, double Gen)> Cubuklar, double Toplam) Code39Cubuklar(string kod)
    {
        // Bars as (x, width) in narrow-module units.
        var cubuklar = new List<(double X, double Gen)>();
        double x = 0;
        // Start and stop "*" are added and any "*" inside the code is removed, after upper-casing,
        // so the code itself cannot end the barcode early.
        foreach (char c in "*" + M(kod).ToUpperInvariant().Replace("*", "") + "*")
        {
            int i = Code39Harfler.IndexOf(c);
            // Characters outside the table are dropped silently rather than failing.
            if (i < 0) continue;
            for (int e = 0; e < 9; e++)
            {
                // A wide element is 3 units, a narrow one 1.
                double gen = Code39Desen[i][e] == 'w' ? 3 : 1;
                // Even positions are bars and odd positions are spaces; spaces only move x.
                if (e % 2 == 0) cubuklar.Add((x, gen));
                x += gen;
            }
            // One narrow gap between characters.
            x += 1;
        }
        // The last character's trailing gap is removed. A pattern of three wide and six narrow
        // elements is 15 units, so "*A*" is 3 × 16 − 1 = 47; an empty code still gives "**" and
        // 31.
        return (cubuklar, Math.Max(0, x - 1));
    }

    /// <summary>Code 39 barkodunun SVG'si (beyaz zemin, kenarlarda 10 birim sessiz alan).</summary>
    public static string Code39Svg(string kod, int yukseklik)
    {
        var (cubuklar, toplam) = Code39Cubuklar(kod);
        // The view starts at x = -10 and is 20 units wider than the bars, leaving 10 units of
        // quiet zone on each side. Invariant formatting keeps decimal points in the numbers.
        var s = new StringBuilder(FormattableString.Invariant(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"-10 0 {toplam + 20} {yukseklik}\" width=\"{toplam + 20}\" height=\"{yukseklik}\"><rect x=\"-10\" width=\"{toplam + 20}\" height=\"{yukseklik}\" fill=\"#fff\"/>"));
        // Bar rectangles have no fill attribute, so they take SVG's default black over the white
        // background.
        foreach (var (x, gen) in cubuklar) s.Append(FormattableString.Invariant($"<rect x=\"{x}\" width=\"{gen}\" height=\"{yukseklik}\"/>"));
        return s.Append("</svg>").ToString();
    }

    // ── Toplu işler ────────────────────────────────────────────────

    /// <summary>İşlemi toplu kipte çalıştırır: kapı girişleri kapanmış yoklamaları ayrı ayrı taramaz.</summary>
    public static void TopluKipte(Action islem)
    {
        // The previous value is saved so that nested calls restore the outer state.
        bool once = _toplu;
        _toplu = true;
        // finally restores the flag even if the action throws, so later movements on this thread
        // scan roll calls again.
        try { islem(); }
        finally { _toplu = once; }
    }

    /// <summary>Vadesi geçmiş ödenmemiş borç satırlarını ve dönüşü geciken izinleri "gecikti" yapar.</summary>
    public static void GecikenleriTazele(Uygulama app)
    {
        // Marks debt lines with a remaining balance that are past due, not cancelled, and due
        // before today.
        app.Db.Sorgu("UPDATE `taksit` SET `durum` = 'gecikti' WHERE `kalan` > 0 AND COALESCE(`durum`,'') <> 'iptal' AND `vade_tarihi` < ?", Tr.Bugun());
        // Then refreshes late permits; the list it returns is not used here.
        IzinGecikmeTara(app);
    }
}
