/*
 * Fills a freshly opened database with a dormitory that looks several weeks into a busy term, and
 * every date is worked out from the current clock. Yukle runs one long sequence in a fixed order:
 * user accounts, three buildings and their rooms, four terms with price lists, students placed
 * into free beds with guardians, contracts and placements, then payments, door movements, leave,
 * roll calls, past and prospective students, health and discipline records, the gate book and
 * fault tickets. Ids returned by app.Kaydet become foreign keys for later rows. The in-memory Ogr
 * list built in step 4 is the shared index that every later section uses to pick students by
 * position, so reordering beds or steps changes who gets which scenario. Hareket writes door
 * movements and drops any time that is still in the future.
 */
using CY.Veri;

namespace YurtPusula;

/// <summary>
/// YurtPusula'yı "birkaç hafta dolu" bir yurt gibi gösteren demo tohumu.
///
/// Zaman BAĞIMSIZ tasarlandı: çalıştırıldığında neresi olursa olsun,
/// "şu an gün ortası, dolu bir yurt" gelir. Tarihler bugüne göre kurulur.
///
/// Birkaç yatak bilerek boş bırakılır ki nüfus planı, yoklama ve raporlar
/// anlamlı görünsün.
/// </summary>
public static class YpDemo
{
    /// <summary>
    /// Girls' first names, drawn in order by the kizSira counter modulo the array length, so names
    /// repeat only after all 22 have been used.
    /// </summary>
    private static readonly string[] KizAdlari =
    {
        "Zeynep","Elif","Ecrin","Defne","Azra","Nehir","Ela","Duru","Sude","İrem",
        "Buse","Melis","Ceren","Esra","Selin","Gizem","Beyza","Sena","Damla","Aleyna","Merve","Yağmur"
    };
    /// <summary>
    /// Boys' first names, drawn by their own counter, erkekSira, which advances only for boys.
    /// </summary>
    private static readonly string[] ErkekAdlari =
    {
        "Yusuf","Eymen","Ömer","Mustafa","Emir","Kerem","Burak","Mert","Arda","Can",
        "Efe","Berk","Kaan","Onur","Alper","Tuna","Batuhan","Furkan","Hakan","Serkan"
    };
    /// <summary>
    /// Surnames, drawn by soyadSira for every student whatever the gender, so the surname sequence
    /// is independent of the first-name sequences.
    /// </summary>
    private static readonly string[] Soyadlar =
    {
        "Yılmaz","Kaya","Demir","Şahin","Çelik","Yıldız","Yıldırım","Öztürk","Aydın","Özdemir",
        "Arslan","Doğan","Kılıç","Aslan","Çetin","Kara","Koç","Kurt","Özkan","Şimşek",
        "Polat","Korkmaz","Erdoğan","Güneş","Aksoy","Tekin","Bulut","Avcı"
    };
    /// <summary>
    /// Home towns, indexed by ogrNo modulo 14. The same town also fills dogum_yeri, memleket_adresi
    /// and the guardian's adres.
    /// </summary>
    private static readonly string[] Memleketler =
    {
        "Kütahya","Afyonkarahisar","Bilecik","Bursa","Ankara","Konya","Uşak","Sakarya","Kocaeli","İstanbul",
        "Antalya","Denizli","Isparta","Balıkesir"
    };
    /// <summary>
    /// University and department pairs, indexed by ogrNo modulo 8. A high-school student still
    /// reads a pair here, but only the department is unused for them.
    /// </summary>
    private static readonly (string Okul, string Bolum)[] Universiteler =
    {
        ("Eskişehir Osmangazi Üniversitesi","Tıp Fakültesi"),
        ("Eskişehir Osmangazi Üniversitesi","Bilgisayar Mühendisliği"),
        ("Anadolu Üniversitesi","İşletme"),
        ("Anadolu Üniversitesi","Hukuk"),
        ("Eskişehir Teknik Üniversitesi","Mimarlık"),
        ("Eskişehir Teknik Üniversitesi","Elektrik-Elektronik Müh."),
        ("Anadolu Üniversitesi","İletişim Bilimleri"),
        ("Eskişehir Osmangazi Üniversitesi","Hemşirelik"),
    };
    /// <summary>
    /// High-school names, indexed by ogrNo modulo 4 for students placed as high-school pupils.
    /// Index 0 is reused for the one high-school pre-registration.
    /// </summary>
    private static readonly string[] Liseler =
    {
        "Eskişehir Fen Lisesi","Eskişehir Anadolu Lisesi","Tepebaşı Mesleki ve Teknik Anadolu Lisesi",
        "Ahmet Ferit İlkiz Anadolu Lisesi"
    };

    /// <summary>
    /// In-memory record of each current student seeded in step 4. Later sections select students
    /// from it by position, building and level instead of querying the database again.
    /// </summary>
    private sealed class Ogr
    {
        /// <summary>
        /// Id is the ogrenci row, Yatak the yatak row the student occupies, and Sozlesme the
        /// contract id, which stays 0 until the contract loop assigns it.
        /// </summary>
        public long Id, Yatak, Sozlesme;
        public bool Lise;
        public string Cinsiyet = "kiz";
        public string Bina = "A";
        public string Ad = string.Empty;
    }

    // --- Tarih yardımcıları ---
    static string T(DateTime t) => t.ToString("yyyy-MM-dd", Yp.Inv);
    /// <summary>
    /// Date-and-time text, used for timestamp columns such as movement, leave and gate-book times.
    /// </summary>
    static string TS(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Yp.Inv);

    /// <summary>TCKN görünümlü, kural sayısalları geçerli kimlik. Yalnız demo için.</summary>
    static string Ykn(long tohum)
    {
        // Builds an 11-digit string. The first two digits are fixed at 9 and the last two are
        // check digits computed from the first nine.
        var d = new int[11];
        d[0] = 9; d[1] = 9;
        long n = tohum;
        // Digits 2 to 8 come from the seed: each takes the last digit of n, then n drops that
        // digit and gains 7*i. For the seed 1290000 this gives 0,4,2,0,7,8,4.
        for (int i = 2; i < 9; i++) { d[i] = (int)(n % 10); n = n / 10 + 7 * i; }
        // Seven times the sum of positions 0,2,4,6,8 minus the sum of positions 1,3,5,7, taken mod
        // 10. Adding 10 and taking mod 10 again keeps the digit in 0..9, because C#'s % can be
        // negative. For the example: 22*7-21=133, so the digit is 3.
        d[9] = (((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10 + 10) % 10;
        // The last digit is the sum of the first ten digits mod 10. For the example the sum is 46,
        // so the digit is 6.
        d[10] = d.Take(10).Sum() % 10;
        // Joins the eleven digits into one string with no separators.
        return string.Concat(d.Select(c => c.ToString(Yp.Inv)));
    }

    /// <summary>Ana giriş. Bağlantı açık, DemoAc gönderildi.</summary>
    public static void Yukle(Uygulama app)
    {
        // Every record write below passes this option through s, and Hareket uses the same option
        // on its own.
        var s = KaydetSecenek.SessizSecenek; // 400'ü aşkın kayıt; denetim izi ve KVKK sayacı kirletilmez
        // Today and now are read once here, so all relative dates in the whole seed come from one
        // moment even if the run crosses a minute or midnight.
        var bugun = Saat.Bugun;
        var simdi = Saat.Simdi;
        DateTime Gun(int n) => bugun.AddDays(n);

        // Akademik yıl: Eylül ayındaysak "bu yıl"dan başlar.
        int aySenesi = bugun.Month >= 9 ? bugun.Year : bugun.Year - 1;

        // === 1) KULLANICILAR (çok roller) =========================================
        long hesap(string ad, string mail, string rol) =>
            app.KullaniciOlustur(ad, mail, "Demo1234", rol);

        // The eight account ids are reused later as responsible manager, cashier, roll-call staff,
        // gate-book recorder and technician. veliKul and ogrKul are attached to a guardian row and
        // a student row in step 4.
        long mdrKul   = hesap("Hatice Yıldız",   "mudur@demo.local",      "yurt_muduru");
        long muhKul   = hesap("Serkan Aydın",    "muhasebe@demo.local",   "muhasebe");
        long belKul1  = hesap("Gülşen Arslan",   "belletmen@demo.local",  "belletmen");
        long belKul2  = hesap("Murat Kaplan",    "belletmen2@demo.local", "belletmen");
        long gvlKul   = hesap("Recep Toprak",    "guvenlik@demo.local",   "guvenlik");
        long tekKul   = hesap("Ali Rıza Er",     "teknik@demo.local",     "teknik");
        long veliKul  = hesap("Ayşe Korkmaz",    "veli@demo.local",       "veli");
        long ogrKul   = hesap("Elif Şimşek",     "ogrenci@demo.local",    "ogrenci");

        // === 2) BİNALAR, ODALAR, YATAKLAR =========================================
        long binaA = app.Kaydet("bina", new Kayit
        {
            ["ad"] = "A Blok — Kız Yurdu", ["kod"] = "A", ["cinsiyet"] = "kiz",
            ["ogrenci_kabul"] = "yuksekogretim", ["bagli_kurum"] = "gsb",
            ["kbs_tesis_kodu"] = "2600417", ["telefon"] = "02222304411",
            ["il"] = "Eskişehir", ["ilce"] = "Tepebaşı",
            ["adres"] = "Hoşnudiye Mah. İsmet İnönü 1 Cad. No: 112, Tepebaşı / Eskişehir",
            ["kapasite_izinli"] = 40, ["kat_sayisi"] = 3,
            ["izin_belge_no"] = "GSB-26-0412", ["izin_belge_tarihi"] = $"{aySenesi - 4}-08-12",
            ["kapanis_ortaogretim"] = "21:30", ["kapanis_yuksekogretim"] = "23:00",
            ["aksam_yoklama_saati"] = "22:00", ["sorumlu_mudur"] = mdrKul,
            ["yangin_tupu_kontrol_bitis"] = T(Gun(18)),   // 2 haftadan kısa: UYARI
            ["asansor_kontrol_bitis"] = T(Gun(140)),
            ["itfaiye_uygunluk_bitis"] = T(Gun(210)),
            ["bina_sigorta_bitis"] = T(Gun(95)),
            ["dogalgaz_kontrol_bitis"] = T(Gun(260)),
            ["su_deposu_temizlik_bitis"] = T(Gun(-6)),     // süresi GEÇMİŞ: uyarı alanı
            ["gida_isletme_kayit_no"] = "TR-26-K-004512", ["aktif"] = 1
        }, s: s);

        // The boys' building accepts both levels ("karma"). This is why the bed loop can mark some
        // second-floor beds in it as high-school beds. Its elevator check expires in 25 days,
        // which is inside the warning window.
        long binaB = app.Kaydet("bina", new Kayit
        {
            ["ad"] = "B Blok — Erkek Yurdu", ["kod"] = "B", ["cinsiyet"] = "erkek",
            ["ogrenci_kabul"] = "karma", ["bagli_kurum"] = "gsb",
            ["kbs_tesis_kodu"] = "2600418", ["telefon"] = "02222304412",
            ["il"] = "Eskişehir", ["ilce"] = "Tepebaşı",
            ["adres"] = "Hoşnudiye Mah. İsmet İnönü 1 Cad. No: 114, Tepebaşı / Eskişehir",
            ["kapasite_izinli"] = 30, ["kat_sayisi"] = 2,
            ["izin_belge_no"] = "GSB-26-0413", ["izin_belge_tarihi"] = $"{aySenesi - 4}-08-12",
            ["kapanis_ortaogretim"] = "21:30", ["kapanis_yuksekogretim"] = "23:30",
            ["aksam_yoklama_saati"] = "22:00", ["sorumlu_mudur"] = mdrKul,
            ["yangin_tupu_kontrol_bitis"] = T(Gun(18)),
            ["asansor_kontrol_bitis"] = T(Gun(25)),        // ASANSÖR → UYARI
            ["itfaiye_uygunluk_bitis"] = T(Gun(210)),
            ["bina_sigorta_bitis"] = T(Gun(95)),
            ["dogalgaz_kontrol_bitis"] = T(Gun(260)),
            ["su_deposu_temizlik_bitis"] = T(Gun(70)), ["aktif"] = 1
        }, s: s);

        // In this building the rooms, not the building, set the gender, so the student loop reads
        // each room's cinsiyet instead of deriving it from the building code.
        long binaC = app.Kaydet("bina", new Kayit
        {
            ["ad"] = "C Blok — Lise Pansiyonu", ["kod"] = "C", ["cinsiyet"] = "karma",
            ["ogrenci_kabul"] = "ortaogretim", ["bagli_kurum"] = "meb",
            ["kbs_tesis_kodu"] = "2600419", ["telefon"] = "02222304413",
            ["il"] = "Eskişehir", ["ilce"] = "Tepebaşı",
            ["adres"] = "Ertuğrulgazi Mah. Kızılcıklı Mahmut Pehlivan Cad. No: 9, Tepebaşı / Eskişehir",
            ["kapasite_izinli"] = 16, ["kat_sayisi"] = 1,
            ["izin_belge_no"] = "MEB-26-ÖÖB-077", ["izin_belge_tarihi"] = $"{aySenesi - 2}-09-01",
            ["kapanis_ortaogretim"] = "21:30", ["kapanis_yuksekogretim"] = "22:30",
            ["aksam_yoklama_saati"] = "21:00", ["sorumlu_mudur"] = mdrKul,
            ["yangin_tupu_kontrol_bitis"] = T(Gun(18)),
            ["asansor_kontrol_bitis"] = null,                // bu blokta asansör yok
            ["itfaiye_uygunluk_bitis"] = T(Gun(300)),
            ["bina_sigorta_bitis"] = T(Gun(12)),           // 30 günün altı: UYARI
            ["dogalgaz_kontrol_bitis"] = T(Gun(180)),
            ["su_deposu_temizlik_bitis"] = T(Gun(40)),
            ["gida_isletme_kayit_no"] = "TR-26-K-004513", ["aktif"] = 1
        }, s: s);

        // The bed query in step 4 returns only bina_id. This map turns that id back into the
        // letter that drives gender, level and later selections.
        var binaKodlari = new Dictionary<long, string> { [binaA] = "A", [binaB] = "B", [binaC] = "C" };

        // Oda desenleri: A = 11 oda, B = 8, C = 4.
        var odaTanim = new (long Bina, string No, long Kat, string Tip, long Kap, bool Banyo, string Cins, string Durum)[]
        {
            (binaA,"A-101",1,"iki",2,true,"bina_ile_ayni","aktif"),
            (binaA,"A-102",1,"iki",2,true,"bina_ile_ayni","aktif"),
            (binaA,"A-103",1,"uc",3,false,"bina_ile_ayni","aktif"),
            (binaA,"A-104",1,"tek",1,true,"bina_ile_ayni","aktif"),
            (binaA,"A-201",2,"iki",2,true,"bina_ile_ayni","aktif"),
            (binaA,"A-202",2,"uc",3,false,"bina_ile_ayni","aktif"),
            (binaA,"A-203",2,"iki",2,false,"bina_ile_ayni","aktif"),
            (binaA,"A-204",2,"dort",4,false,"bina_ile_ayni","aktif"),
            (binaA,"A-301",3,"iki",2,true,"bina_ile_ayni","aktif"),
            (binaA,"A-302",3,"tek",1,true,"bina_ile_ayni","aktif"),
            (binaA,"A-303",3,"uc",3,false,"bina_ile_ayni","bakimda"),
            (binaB,"B-101",1,"iki",2,true,"bina_ile_ayni","aktif"),
            (binaB,"B-102",1,"iki",2,true,"bina_ile_ayni","aktif"),
            (binaB,"B-103",1,"dort",4,false,"bina_ile_ayni","aktif"),
            (binaB,"B-104",1,"tek",1,true,"bina_ile_ayni","aktif"),
            (binaB,"B-201",2,"uc",3,false,"bina_ile_ayni","aktif"),
            (binaB,"B-202",2,"iki",2,false,"bina_ile_ayni","aktif"),
            (binaB,"B-203",2,"iki",2,true,"bina_ile_ayni","aktif"),
            (binaB,"B-204",2,"uc",3,false,"bina_ile_ayni","aktif"),
            (binaC,"C-101",1,"dort",4,false,"kiz","aktif"),
            (binaC,"C-102",1,"iki",2,true,"kiz","aktif"),
            (binaC,"C-103",1,"dort",4,false,"erkek","aktif"),
            (binaC,"C-104",1,"iki",2,true,"erkek","aktif"),
        };

        // One newline-separated inventory text, copied into every room's demirbas_listesi.
        string demirbas = "Karyola ve yatak\nElbise dolabı\nÇalışma masası ve sandalye\nKitaplık\nPerde\nMasa lambası";
        // Saves 23 rooms (A 11, B 8, C 4). Room numbers ending in "1", such as A-101 or B-201, get
        // a balcony. Floor area is 9 plus 5.5 per bed, so a three-bed room is 25.5. No yatak row
        // is inserted directly in this method; every yatak lookup comes after this loop.
        foreach (var o in odaTanim)
        {
            app.Kaydet("oda", new Kayit
            {
                ["bina_id"] = o.Bina, ["oda_no"] = o.No, ["kat"] = o.Kat, ["oda_tipi"] = o.Tip,
                ["kapasite"] = o.Kap, ["cinsiyet"] = o.Cins, ["banyolu"] = o.Banyo ? 1 : 0,
                ["balkonlu"] = o.No.EndsWith("1", StringComparison.Ordinal) ? 1 : 0, ["mutfakli"] = 0,
                ["metrekare"] = 9m + o.Kap * 5.5m, ["durum"] = o.Durum,
                ["demirbas_listesi"] = demirbas,
                ["not"] = o.Durum == "bakimda" ? "Banyo tesisatı yenileniyor; dönem ortasına kadar kapalı." : null
            }, s: s);
        }

        // Bir yatak bakımda: öğrenci yerleştirilmez.
        long vidaKirikYatak = app.Db.DegerTam("SELECT `id` FROM `yatak` WHERE `yatak_kodu` = 'B-103-4'");
        // DegerTam returning 0 means no bed with that code was found, and then nothing is updated.
        // A bed marked bakimda here is skipped by the student loop in step 4.
        if (vidaKirikYatak > 0)
            app.Kaydet("yatak", new Kayit { ["bakimda"] = 1, ["not"] = "Ranza vidası kırık, değişim bekliyor." }, vidaKirikYatak, s: s);

        // === 3) AKADEMİK YIL + YAZ DÖNEMİ =========================================
        long oncekiDonem = Donem(
            ad: $"{aySenesi - 1}-{aySenesi} Akademik Yıl", tur: "akademik_yil",
            bas: $"{aySenesi - 1}-09-01", bit: $"{aySenesi}-06-30",
            erken: $"{aySenesi - 1}-07-31", artis: 0.78m, acik: false);

        // The current academic year, at base prices (factor 1.00) and open for registration.
        // Contracts for current students point at this term.
        long buDonem = Donem(
            ad: $"{aySenesi}-{aySenesi + 1} Akademik Yıl", tur: "akademik_yil",
            bas: $"{aySenesi}-09-01", bit: $"{aySenesi + 1}-06-30",
            erken: $"{aySenesi}-07-31", artis: 1.00m, acik: true);

        // The summer term that follows the current year. It has no early-registration deadline and
        // a 1.05 price factor, and its id is not kept because nothing links to it.
        Donem($"{aySenesi + 1} Yaz Dönemi", "yaz_donemi",
            $"{aySenesi + 1}-07-01", $"{aySenesi + 1}-08-31", null, 1.05m, true);

        // Next academic year with a 1.30 factor. The renewal step in section 8 moves contracts
        // from buDonem into this term.
        long gelecekDonem = Donem(
            ad: $"{aySenesi + 1}-{aySenesi + 2} Akademik Yıl", tur: "akademik_yil",
            bas: $"{aySenesi + 1}-09-01", bit: $"{aySenesi + 2}-06-30",
            erken: $"{aySenesi + 1}-07-31", artis: 1.30m, acik: true);

        // A local function can be called above its declaration, but it reads binaA, binaB, binaC
        // and odaTanim, so the first call must come after all of them are assigned. C#'s
        // definite-assignment check enforces this.
        long Donem(string ad, string tur, string bas, string bit, string? erken, decimal artis, bool acik)
        {
            // Oda tipi/banyo/bina bazında taban fiyat; dönemler çarpar.
            // Artış 50 liraya yuvarlanır.
            var fiyatlar = new List<Kayit>();
            foreach (var b in new[] { binaA, binaB, binaC })
            {
                // One price row per distinct (room type, bathroom) pair that occurs in the
                // building. Building A has five such pairs, so with two meal packages it gets ten
                // price rows per term.
                var tipler = odaTanim.Where(o => o.Bina == b)
                    .Select(o => (o.Tip, o.Banyo)).Distinct().ToList();
                foreach (var x in tipler)
                {
                    // Base monthly fee by room type. Any type not named here, which in the room
                    // table means "dort", falls to 8500.
                    decimal baz = x.Tip switch { "tek" => 14500m, "iki" => 11000m, "uc" => 9500m, _ => 8500m };
                    // A bathroom adds 1500 and the high-school building adds 1000. For example, a
                    // two-bed room with a bathroom in C is 11000+1500+1000 = 13500.
                    decimal tam = baz + (x.Banyo ? 1500m : 0) + (b == binaC ? 1000m : 0);
                    // Full board adds 2000, then the term factor applies and the result is rounded
                    // to the nearest 50, with halves rounding away from zero. For example,
                    // (13500+2000)*0.78 = 12090, and 12090/50 = 241.8 rounds to 242, giving 12100.
                    // A single room's deposit is 12000 and all other rooms' deposits are 10000.
                    foreach (var (paket, paketFarki) in new[] { ("kahvalti_aksam", 0m), ("tam_pansiyon", 2000m) })
                        fiyatlar.Add(new Kayit
                        {
                            ["bina_id"] = b, ["oda_tipi"] = x.Tip, ["banyolu"] = x.Banyo ? 1 : 0,
                            ["yemek_paketi"] = paket,
                            ["aylik_ucret"] = Math.Round((tam + paketFarki) * artis / 50m, MidpointRounding.AwayFromZero) * 50m,
                            ["depozito"] = x.Tip == "tek" ? 12000m : 10000m
                        });
                }
            }
            // Saves the term with the price rows as its child records. Academic years default to
            // 10 installments and other term kinds to 2. The discount fields are percentages
            // capped together by azami_indirim.
            return app.Kaydet("donem", new Kayit
            {
                ["ad"] = ad, ["tur"] = tur, ["baslangic"] = bas, ["bitis"] = bit,
                ["varsayilan_taksit_sayisi"] = tur == "akademik_yil" ? 10 : 2, ["varsayilan_odeme_gunu"] = 5,
                ["kayit_acik"] = acik ? 1 : 0, ["erken_kayit_bitis"] = erken,
                ["erken_kayit_indirim"] = 10m, ["kardes_indirim"] = 10m, ["pesin_indirim"] = 7m, ["azami_indirim"] = 25m,
                ["kdv_orani"] = 10m, ["fiyatlar_kdv_dahil"] = 1, ["fesih_ihbar_ay"] = 1m
            }, null, fiyatlar, s);
        }

        // The first day of the current academic year. Contract starts, consent dates and past-term
        // logic are all anchored here, not to today.
        DateTime donemBasi = new DateTime(aySenesi, 9, 1);

        // === 4) ÖĞRENCİ, VELİ, SÖZLEŞME, YERLEŞİM =================================
        var yataklar = app.Db.Satirlar(@"
            SELECT y.`id`, y.`yatak_kodu`, o.`bina_id`, o.`cinsiyet` AS oda_cins, o.`durum` AS oda_durum, y.`bakimda`
            FROM `yatak` y JOIN `oda` o ON o.`id` = y.`oda_id`
            ORDER BY y.`yatak_kodu`");

        // Filled in bed-code order. Every position-based selection later (ogrenciler[8], Skip(3)
        // and so on) depends on this order.
        var ogrenciler = new List<Ogr>();
        // These are separate counters for girl names, boy names and surnames, plus a running
        // student number. ogrNo drives almost every modulo choice below, so changing the loop order
        // changes which student gets which attribute.
        int kizSira = 0, erkekSira = 0, soyadSira = 0, ogrNo = 0;
        // Bilerek boş bırakılan yataklar.
        var bosYataklar = new HashSet<string>
        {
            "A-102-2", "A-203-1", "A-204-4", "A-302-1", "B-104-1", "B-202-2", "B-204-3", "C-101-4", "C-103-4"
        };
        // This is keyed by the running number ogrNo. Later students use it to copy an earlier
        // guardian's phone number.
        var veliTelefonlari = new Dictionary<int, string>();

        // Beds come sorted by yatak_kodu, so ogrNo follows A beds, then B, then C, and every
        // modulo-based attribute below follows from that order.
        foreach (var satir in yataklar)
        {
            // Skips beds in rooms that are not "aktif" (A-303), beds flagged bakimda (B-103-4 if
            // it was found) and the intentionally empty beds, so about a tenth of the beds stay
            // free.
            if (satir.Metin("oda_durum") != "aktif" || satir.Tam("bakimda") == 1 || bosYataklar.Contains(satir.Metin("yatak_kodu"))) continue;

            // The lookup expects every bed to belong to one of the three buildings created above.
            // Any other bina_id makes the dictionary indexer throw.
            string bina = binaKodlari[satir.Tam("bina_id")];
            // A is all girls and B is all boys. In C the room's own gender decides, so C-101/C-102
            // give girls and C-103/C-104 give boys.
            string cins = bina == "A" ? "kiz" : bina == "B" ? "erkek" : satir.Metin("oda_cins");
            var yatak = satir.Metin("yatak_kodu");
            // All of C is high school. In B, only bed 1 of each second-floor room (B-201-1 to
            // B-204-1) is a high-school bed, which puts some high-school boys in the mixed
            // building.
            bool lise = bina == "C" || (bina == "B" && yatak.StartsWith("B-20", StringComparison.Ordinal) && yatak.EndsWith("-1", StringComparison.Ordinal));

            // Girls' and boys' names advance only when used, while the surname counter advances
            // for every student. For that reason two students rarely share both name and surname.
            string ad = cins == "kiz" ? KizAdlari[kizSira++ % KizAdlari.Length] : ErkekAdlari[erkekSira++ % ErkekAdlari.Length];
            string sad = Soyadlar[soyadSira++ % Soyadlar.Length];
            // Incremented before use, so the first placed student has ogrNo 1. The foreign-student
            // check and the guardian phone copies compare against these 1-based numbers.
            ogrNo++;
            // İki üniversite öğrencisi yabancı: pasaport, ülke ve ikamet izni bitişi dolu gelsin.
            bool yabanci = (ogrNo == 7 || ogrNo == 23);
            // The university and department are taken by ogrNo even for high-school students; the
            // school name is then replaced below.
            var (okul, bolum) = Universiteler[ogrNo % Universiteler.Length];
            // Days are capped at 28 so that every month gives a valid date. Ages are 15–17 for
            // high school and 18–23 for university, counted from the current year.
            DateTime dogum = lise
                ? new DateTime(bugun.Year - (int)Demo.Sayi(15, 17), (int)Demo.Sayi(1, 12), (int)Demo.Sayi(1, 28))
                : new DateTime(bugun.Year - (int)Demo.Sayi(18, 23), (int)Demo.Sayi(1, 12), (int)Demo.Sayi(1, 28));
            // The home town follows the same ogrNo index, so students eight or fourteen places apart
            // share a university or town.
            string memleket = Memleketler[ogrNo % Memleketler.Length];

            // Level for university students: every 9th ogrNo is postgraduate, otherwise every 7th
            // is preparatory, otherwise undergraduate. ogrNo 63 is postgraduate because the %9
            // test comes first, and ogrNo 14 is preparatory. Foreign students get an identity
            // number from Ykn with a fixed seed. Every 11th student has no information-notice date
            // and every 6th has given explicit consent.
            long ogrId = app.Kaydet("ogrenci", new Kayit
            {
                ["ad"] = ad, ["soyad"] = sad, ["cinsiyet"] = cins, ["durum"] = "on_kayit",
                ["ogrenim_duzeyi"] = lise ? "ortaogretim" : (ogrNo % 9 == 0 ? "lisansustu" : (ogrNo % 7 == 0 ? "hazirlik" : "lisans")),
                ["dogum_tarihi"] = T(dogum), ["okul"] = lise ? Liseler[ogrNo % Liseler.Length] : okul,
                ["bolum_sinif"] = lise ? $"{Demo.Sayi(9, 12)}. sınıf" : $"{bolum} {Demo.Sayi(1, 4)}. sınıf",
                ["telefon"] = Demo.Telefon(), ["eposta"] = Tr.KisaAdYap(ad + "." + sad, ".") + "@ogrenci.demo",
                ["kaynak"] = Demo.Sec(new[] { "tavsiye", "internet", "sosyal_medya", "okul", "eski_ogrenci" }),
                ["uyruk"] = yabanci ? "yabanci" : "tc",
                ["tckn"] = yabanci ? Ykn(ogrNo * 7919 + 1234567) : Demo.Tckn(),
                ["pasaport_no"] = yabanci ? (ogrNo == 7 ? "C0" + Demo.Sayi(1000000, 9999999) : "AZ" + Demo.Sayi(1000000, 9999999)) : null,
                ["ulke"] = yabanci ? (ogrNo == 7 ? "Azerbaycan" : "Kazakistan") : null,
                ["ikamet_izni_bitis"] = yabanci ? T(ogrNo == 7 ? Gun(42) : Gun(260)) : null,
                ["dogum_yeri"] = yabanci ? (ogrNo == 7 ? "Bakü" : "Almatı") : memleket,
                ["baba_adi"] = Demo.Sec(new[] { "Mehmet", "Ahmet", "Hasan", "Hüseyin", "İbrahim", "Osman", "Kemal" }),
                ["anne_adi"] = Demo.Sec(new[] { "Fatma", "Ayşe", "Emine", "Hatice", "Zehra", "Sevgi", "Nurcan" }),
                ["memleket_adresi"] = memleket + " merkez",
                ["acil_kisi_ad"] = Demo.AdSoyad(), ["acil_kisi_tel"] = Demo.Telefon(),
                ["kvkk_aydinlatma_tarihi"] = ogrNo % 11 == 0 ? null : T(donemBasi.AddDays(-30)),
                ["kvkk_acik_riza"] = ogrNo % 6 == 0 ? 1 : 0
            }, s: s);

            // Kardeş örneği: bazı velilerin telefonu daha önceki bir veliyle aynı.
            string vTel = ogrNo == 30 && veliTelefonlari.TryGetValue(5, out var veliTel5) ? veliTel5
                        : ogrNo == 26 && veliTelefonlari.TryGetValue(12, out var veliTel12) ? veliTel12
                        : Demo.Telefon();
            // This must be stored after vTel is chosen, so that later indexes (5 and 12) can be
            // read back by ogrNo 30 and 26.
            veliTelefonlari[ogrNo] = vTel;

            // The primary guardian is the mother. For high-school students she is not the payer
            // and gets portal access, because the father added next carries payment
            // responsibility.
            app.Kaydet("veli", new Kayit
            {
                ["ogrenci_id"] = ogrId, ["ad_soyad"] = Demo.Sec(new[] { "Fatma", "Ayşe", "Emine", "Sevgi", "Nurcan", "Gülay" }) + " " + sad,
                ["yakinlik"] = "anne", ["telefon"] = vTel,
                ["tckn"] = Demo.Tckn(),
                ["eposta"] = $"veli{ogrNo}@posta.demo", ["birincil"] = 1, ["izin_onay_yetkisi"] = 1,
                ["odeme_sorumlusu"] = lise ? 0 : 1,
                ["portal_aktif"] = lise ? 1 : 0,
                ["bildirim_kanallari"] = "whatsapp,eposta",
                ["bildirim_turleri"] = "yoklama,izin,odeme,disiplin,kargo",
                ["kvkk_onay_tarihi"] = T(donemBasi.AddDays(-30)),
                ["meslek"] = Demo.Sec(new[] { "Öğretmen", "Ev hanımı", "Hemşire", "Memur", "Esnaf" }),
                ["adres"] = memleket + " merkez"
            }, s: s);

            // Lise öğrencisinin babası ikinci veli olarak eklenir.
            if (lise)
                app.Kaydet("veli", new Kayit
                {
                    ["ogrenci_id"] = ogrId, ["ad_soyad"] = Demo.Sec(new[] { "Mehmet", "Ahmet", "Hasan", "Kemal", "Osman" }) + " " + sad,
                    ["yakinlik"] = "baba", ["telefon"] = Demo.Telefon(), ["tckn"] = Demo.Tckn(),
                    ["birincil"] = 0, ["izin_onay_yetkisi"] = 1, ["odeme_sorumlusu"] = 1,
                    ["bildirim_kanallari"] = "sms,whatsapp", ["bildirim_turleri"] = "yoklama,izin,odeme",
                    ["meslek"] = Demo.Sec(new[] { "Mühendis", "Çiftçi", "Şoför", "Esnaf", "Polis" })
                }, s: s);

            // Saved only after the student and guardians are written, so each Ogr always has a
            // valid database id.
            ogrenciler.Add(new Ogr { Id = ogrId, Yatak = satir.Id, Cinsiyet = cins, Lise = lise, Bina = bina, Ad = $"{ad} {sad}" });
        }
        // First throws when nothing matches. Building C has occupied beds, so at least one
        // high-school student there exists. This student gets the guardian portal account, the
        // pending Friday leave and a health record.
        Ogr liseOgr = ogrenciler.First(o => o.Lise && o.Bina == "C");

        // Portal ekranını göstereceğimiz lise öğrencisinin birincil velisi demo veli hesabına bağlanır.
        long liseVeliId = app.Db.DegerTam("SELECT `id` FROM `veli` WHERE `ogrenci_id` = ? AND `birincil` = 1", liseOgr.Id);
        // Attaches the demo guardian login to this student's primary guardian and makes sure the
        // portal is enabled.
        app.Db.Guncelle("veli", new Kayit { ["kullanici_id"] = veliKul, ["portal_aktif"] = 1 }, liseVeliId);
        // Demo öğrenci hesabı bir üniversite öğrencisine bağlanır.
        var anaOgr = ogrenciler.First(o => !o.Lise && o.Bina == "A");
        // The first university student in A gets the demo student login.
        app.Db.Guncelle("ogrenci", new Kayit { ["kullanici_id"] = ogrKul }, anaOgr.Id);

        // --- Sözleşmeler ve ilk yerleşimler ---
        DateTime gecYerlesim = donemBasi.AddDays(35);
        if (gecYerlesim.Day == 1) gecYerlesim = gecYerlesim.AddDays(2);

        // Collects the last one or two students placed; their ids later exclude them from past
        // door movements.
        var yeniYerlesenler = new List<Ogr>();   // son günlerde yerleşenler
        // The loop index i, not ogrNo, picks the contract variants below, so i is ogrNo minus one.
        for (int i = 0; i < ogrenciler.Count; i++)
        {
            var o = ogrenciler[i];
            // Students at i 9 and 21 settle late, on 6 October (1 September plus 35 days), but
            // only once that date is more than two days past.
            bool gecKayit = (i == 9 || i == 21) && gecYerlesim < bugun.AddDays(-2);
            // The last two students in the list count as newly arrived once the term is more than
            // five days old.
            bool yeni = (i == ogrenciler.Count - 1 || i == ogrenciler.Count - 2) && bugun > donemBasi.AddDays(5);
            // Of the new students, the last settles today and the second-last yesterday. Late ones
            // start on the late date, and everyone else starts on the term's first day.
            DateTime baslangic = yeni ? bugun.AddDays(i == ogrenciler.Count - 1 ? 0 : -1) : gecKayit ? gecYerlesim : donemBasi;
            // New and late students sign on their start day. Otherwise every fourth index signs on
            // 20 August and the rest on a random July day.
            DateTime imza = yeni || gecKayit ? baslangic
                : i % 4 == 0 ? new DateTime(aySenesi, 8, 20) : new DateTime(aySenesi, 7, (int)Demo.Sayi(5, 28));
            // Installment count by index: i%10 == 3 pays in one, i%10 == 6 in five, and all others
            // in ten. For example, i 13 gets 1 and i 16 gets 5.
            int taksitSayisi = i % 10 == 3 ? 1 : i % 10 == 6 ? 5 : 10;

            // Every 5th index takes full board. Indexes with i%8 == 2 (2, 10, 18, …) pay a 10000
            // down payment, i 14 gets a 15% scholarship and i 17 gets a 2500 extra discount. No
            // taksit row is written here; the payment loop reads taksit rows by student id.
            o.Sozlesme = app.Kaydet("sozlesme", new Kayit
            {
                ["ogrenci_id"] = o.Id, ["donem_id"] = buDonem, ["yatak_id"] = o.Yatak,
                ["yemek_paketi"] = i % 5 == 0 ? "tam_pansiyon" : "kahvalti_aksam",
                ["baslangic"] = T(baslangic), ["durum"] = "imzalandi", ["imza_tarihi"] = T(imza),
                ["taksit_sayisi"] = taksitSayisi,
                ["pesinat"] = i % 8 == 2 ? 10000m : 0m,
                ["burs_ind"] = i == 14 ? 15m : 0m,
                ["ek_indirim_tutari"] = i == 17 ? 2500m : 0m
            }, s: s);

            // The move-in hour is 14:00. The second-last new student comes at 15:00 and the last
            // at 10:00 or the current hour if earlier, so today's arrival usually shows as already
            // past.
            DateTime giris = baslangic.Date
                .AddHours(yeni ? (i == ogrenciler.Count - 1 ? Math.Min(simdi.Hour, 10) : 15) : 14)
                .AddMinutes(Demo.Sayi(0, 50));
            // Keeps the entry time from being after the moment of seeding, even when the random
            // minutes push it past now.
            if (giris > simdi) giris = simdi.AddMinutes(-20);
            bool bildirildi = !yeni;   // yeni yerleşenlerin KBS bildirimi bekliyor
            // Registered arrivals are reported 3 hours after entry, except for i%13 == 5 (5, 18,
            // 31), which are reported 30 hours later to show a late report.
            app.Kaydet("yerlesim", new Kayit
            {
                ["ogrenci_id"] = o.Id, ["yatak_id"] = o.Yatak, ["sozlesme_id"] = o.Sozlesme, ["hareket_turu"] = "ilk_yerlesim",
                ["giris_zamani"] = TS(giris), ["kbs_giris_durumu"] = bildirildi ? "bildirildi" : "bekliyor",
                ["kbs_giris_bildirim_zamani"] = bildirildi ? TS(giris.AddHours(i % 13 == 5 ? 30 : 3)) : null,
                ["kbs_giris_bildiren"] = bildirildi ? (long?)mdrKul : null, ["teslim_kontrol"] = "Demirbaşlar tam ve sağlam teslim edildi.",
                ["teslim_eden_personel"] = mdrKul
            }, s: s);
            // Only the new students are collected; they get no past door movements and appear as
            // pending reports.
            if (yeni) yeniYerlesenler.Add(o);
        }

        // --- Tahsilatlar: vadesi gelmiş taksitler ödenir; birkaç öğrenci bilerek gecikmede ---
        string[] odemeYontemleri = { "havale_eft", "havale_eft", "kredi_karti", "nakit", "pos" };
        // The transfer method appears twice in odemeYontemleri, so Demo.Sec picks it more often
        // than the others.
        for (int i = 0; i < ogrenciler.Count; i++)
        {
            var o = ogrenciler[i];
            // Only installments due up to today, oldest first. Future ones stay unpaid by design.
            var taks = app.Listele("taksit", new Kosul { ["ogrenci_id"] = o.Id, ["vade_tarihi <="] = T(bugun) }, "vade_tarihi ASC");
            var odenmeyecekler = new HashSet<long>();
            // The skip rules act only on rows of type "taksit". Any other kind of due row in taks
            // is always paid.
            var taksitler = taks.Where(t => t.Metin("tur") == "taksit").ToList();
            // Students at i 4, 15 and 27 leave their most recent due installment unpaid. ^1 is the
            // last item in due-date order.
            if ((i == 4 || i == 15 || i == 27) && taksitler.Count > 0)
                odenmeyecekler.Add(taksitler[^1].Id);
            // Students at i 11 and 33 pay no regular installment at all, so they show as fully
            // overdue.
            if (i == 11 || i == 33)
                foreach (var t in taksitler) odenmeyecekler.Add(t.Id);
            foreach (var t in taks)
            {
                if (odenmeyecekler.Contains(t.Id)) continue;
                // The student at i 19 pays only half of their last due installment. Math.Round
                // with no mode uses banker's rounding, so 2262.5 becomes 2262.
                decimal tutar = t.Ondalik("tutar");
                // Kısmi ödeme örneği: son taksitin yarısı alınır.
                if (i == 19 && t.Id == taksitler.LastOrDefault()?.Id)
                    tutar = Math.Round(tutar / 2, 0);
                // The payment date is 0 to 3 days before the due date. The ! assumes vade_tarihi
                // always holds a parseable date.
                DateTime odemeTarihi = Cevir.Tarih(t.Metin("vade_tarihi"))!.Value.AddDays(-Demo.Sayi(0, 3));
                // A payment cannot be dated after today, even if its due date is today and the
                // random offset is 0.
                if (odemeTarihi > bugun) odemeTarihi = bugun;
                app.Kaydet("tahsilat", new Kayit
                {
                    ["tarih"] = T(odemeTarihi), ["ogrenci_id"] = o.Id, ["sozlesme_id"] = o.Sozlesme,
                    ["tutar"] = tutar, ["odeme_yontemi"] = Demo.Sec(odemeYontemleri),
                    ["alan_personel"] = muhKul,
                    ["aciklama"] = t.Metin("aciklama"), ["banka_hesap"] = "Ziraat Bankası Tepebaşı"
                }, s: s);
            }
        }
        // --- Fazla ödeme örneği ---
        {
            // The third student pays 1500 with no contract id, which leaves a credit balance.
            var fazla = ogrenciler[2];
            app.Kaydet("tahsilat", new Kayit
            {
                ["tarih"] = T(bugun.AddDays(-2)), ["ogrenci_id"] = fazla.Id,
                ["tutar"] = 1500m, ["odeme_yontemi"] = "havale_eft", ["alan_personel"] = muhKul,
                ["aciklama"] = "Fazla ödeme (sonraki taksite)"
            }, s: s);
        }
        {
            // Yanlış öğrenciye girilmiş tahsilat, iptal edilir.
            var iptal = app.Kaydet("tahsilat", new Kayit
            {
                ["tarih"] = T(bugun.AddDays(-5)), ["ogrenci_id"] = ogrenciler[3].Id,
                ["tutar"] = 2000m, ["odeme_yontemi"] = "nakit", ["alan_personel"] = muhKul,
                ["aciklama"] = "Yanlış öğrenciye girildi"
            }, s: s);
            // Passing the id makes the second Kaydet update the row just created, so the wrong
            // payment stays visible as cancelled.
            app.Kaydet("tahsilat",
                new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "Yanlış öğrenci adına kesildi; doğru öğrenciye yeniden girildi." },
                iptal, s: s);
        }
        {
            // Ek hizmet borcu: çamaşırhane paketi.
            app.Kaydet("taksit", new Kayit
            {
                ["ogrenci_id"] = ogrenciler[6].Id,
                ["sozlesme_id"] = ogrenciler[6].Sozlesme, ["tur"] = "ek_hizmet",
                ["aciklama"] = "Çamaşırhane paketi (dönemlik)", ["vade_tarihi"] = T(bugun.AddDays(10)), ["tutar"] = 1800m
            }, s: s);
        }

        // === 5) GİRİŞ-ÇIKIŞ HAREKETLERİ ==========================================
        var izinOgrenci = new HashSet<long>();
        // A high-school student in C other than the portal student, who will be away on weekend
        // leave right now.
        var evci = ogrenciler.First(o => o.Lise && o.Bina == "C" && o.Id != liseOgr.Id);
        // The first university student in B, who will be out on overnight leave and overdue.
        var geciken = ogrenciler.First(o => !o.Lise && o.Bina == "B");
        // Both students in izinOgrenci skip yesterday's and today's routine movements, so their
        // only recent movement is the exit written with their leave.
        izinOgrenci.Add(evci.Id);
        izinOgrenci.Add(geciken.Id);

        // Gece izinsiz çıkıp geç dönen öğrenci: çıkış 23:55, giriş 02:25.
        var gece = ogrenciler.Where(o => !o.Lise && o.Bina == "A").Skip(3).First();
        // The 6th to 8th university students come back late two days ago. The first of them also
        // gets the late-return discipline record.
        var gecKalanlar = ogrenciler.Where(o => !o.Lise).Skip(5).Take(3).Select(o => o.Id).ToHashSet();
        // The third high-school student returns at 21:50 two days ago, after the 21:30 high-school
        // closing time.
        long liseGec = ogrenciler.Where(o => o.Lise).Skip(2).First().Id;
        // Son günlerde yerleşenlerin geçmiş hareketi olmaz; ayrılan öğrencinin de.
        var yeniIdler = yeniYerlesenler.Select(o => o.Id).ToHashSet();
        // The third university student in B is the one who moves out. They are excluded from
        // renewals and, if the departure is written, from movements.
        var ayrilan = ogrenciler.Where(o => !o.Lise && o.Bina == "B").Skip(2).First();
        // A student leaves 9 days ago, but only if that date is more than three days into the
        // term. Otherwise no departure is written. It is written before the movements and roll
        // calls below, so the student gets neither after leaving.
        var ayrilisTarihi = bugun.AddDays(-9);
        if (ayrilisTarihi > donemBasi.AddDays(3))
        {
            // The departure is handed to Yp.Ayrilis with a reason code, an inventory-check note
            // and a 450 charge.
            Yp.Ayrilis(app, ayrilan.Id, T(ayrilisTarihi), "ekonomik",
                "Karyola ve yatak: tam\nElbise dolabı: kapak menteşesi gevşek\nÇalışma masası ve sandalye: tam",
                450m);
            // Adding the leaver to yeniIdler reuses the "no movements" exclusion below.
            yeniIdler.Add(ayrilan.Id);
        }

        Yp.TopluKipte(() =>
        {
            // Counts down from four days ago to yesterday, so movements are written oldest first.
            for (int i = 4; i >= 1; i--)
            {
                var gun = bugun.AddDays(-i);
                foreach (var o in ogrenciler)
                {
                    if (yeniIdler.Contains(o.Id)) continue;   // bunlar henüz yerleşmedi
                    if (izinOgrenci.Contains(o.Id) && i <= 1) continue;   // izinlilerin dünkü hareketi izin kaydıyla gelir
                    // High-school students go out around 07:xx and university students around
                    // 08:xx, with random minutes.
                    DateTime cikis = gun.AddHours(o.Lise ? 7 : 8).AddMinutes(Demo.Sayi(5, 55));
                    // Usual return times are 16–19 for high school and 17–21 for university, again
                    // with random minutes.
                    DateTime giris = gun.AddHours(o.Lise ? Demo.Sayi(16, 19) : Demo.Sayi(17, 21)).AddMinutes(Demo.Sayi(0, 55));
                    // Two days ago the late returners come in between 23:35 and 23:55, after the
                    // university closing times.
                    if (i == 2 && gecKalanlar.Contains(o.Id)) { giris = gun.AddHours(23).AddMinutes(Demo.Sayi(35, 55)); }
                    // Two days ago this high-school student comes in at 21:50.
                    if (i == 2 && o.Id == liseGec) { giris = gun.AddHours(21).AddMinutes(50); }
                    // Three days ago the student at position 8 comes in at 22:25. The same student
                    // has an older discipline record.
                    if (i == 3 && o.Id == ogrenciler[8].Id) { giris = gun.AddHours(22).AddMinutes(25); }
                    // Hareket ignores any time after now; within this loop every time is at least
                    // a day old.
                    Hareket(app, o.Id, cikis, "cikis", "usb_okuyucu");
                    Hareket(app, o.Id, giris, "giris", "usb_okuyucu");
                }
            }
            // The return is at 02:25 yesterday, matching the times in the disciplinary note.
            Hareket(app, gece.Id, bugun.AddDays(-2).AddHours(23).AddMinutes(55), "cikis", "usb_okuyucu");
            // The night-out student's exit at 23:55 two days ago and return at 02:25 yesterday are
            // added on top of their routine movements.
            Hareket(app, gece.Id, bugun.AddDays(-1).AddHours(2).AddMinutes(25), "giris", "usb_okuyucu");
            // Bugün: sabah çıkışı ve öğle dönüşü; henüz olmamış saatler yazılmaz.
            foreach (var o in ogrenciler.Where(x => !izinOgrenci.Contains(x.Id) && !yeniIdler.Contains(x.Id)))
            {
                // Today's morning exit uses the same hours as the past days.
                DateTime sabah = bugun.AddHours(o.Lise ? 7 : 8).AddMinutes(Demo.Sayi(5, 55));
                // Written only when the exit is more than five minutes past and an 80% draw
                // succeeds. Otherwise the student still appears to be inside.
                bool cikti = sabah < simdi.AddMinutes(-5) && Demo.Olasilik(80);
                if (cikti) Hareket(app, o.Id, sabah, "cikis", "usb_okuyucu");
                // The midday return falls between 12:00 and 13:30. It is written only for students
                // who went out, only if it is already past, and with a 45% draw; about 10% of
                // these are marked as entered by hand.
                DateTime ogleDonus = bugun.AddHours(12).AddMinutes(Demo.Sayi(0, 90));
                if (cikti && ogleDonus < simdi.AddMinutes(-5) && Demo.Olasilik(45))
                    Hareket(app, o.Id, ogleDonus, "giris", Demo.Olasilik(10) ? "elle" : "usb_okuyucu");
            }
        });

        // === 6) İZİNLER ===========================================================
        // Şu an dışarıda (evci): veli onaylı hafta sonu izni, çıkış 20 saat önce.
        long evciVeli = app.Db.DegerTam("SELECT `id` FROM `veli` WHERE `ogrenci_id` = ? AND `birincil` = 1", evci.Id);
        // The weekend leave started 20 hours ago. The guardian approved 26 hours before that, and
        // the planned return is 19:00 tomorrow.
        DateTime evciCikis = simdi.AddHours(-20);
        // Both the guardian's and the dormitory's approvals are filled in, so this leave covers
        // the student's absence from roll calls.
        app.Kaydet("izin", new Kayit
        {
            ["ogrenci_id"] = evci.Id, ["tur"] = "hafta_sonu_evci",
            ["cikis_planlanan"] = TS(evciCikis.AddMinutes(-15)), ["donus_planlanan"] = TS(simdi.AddDays(1).Date.AddHours(19)),
            ["gidilecek_adres"] = "Sivrihisar, aile evi",
            ["gidilecek_kisi_tel"] = Demo.Telefon(), ["veli_onay_durumu"] = "onaylandi", ["onaylayan_veli_id"] = evciVeli,
            ["veli_onay_kanali"] = "telefon", ["veli_onay_zamani"] = TS(evciCikis.AddHours(-26)), ["veli_onayi_alan_personel"] = mdrKul,
            ["yurt_onay_durumu"] = "onaylandi", ["onaylayan_personel"] = mdrKul
        }, s: s);
        // Only the exit is recorded, so the student shows as currently outside.
        Yp.TopluKipte(() => Hareket(app, evci.Id, evciCikis, "cikis", "usb_okuyucu"));

        // Geciken: planlanan dönüş 3 saat önceydi, henüz dönmedi.
        DateTime gecCikis = simdi.AddHours(-22);
        // The planned return lies 3 hours in the past and no entry movement follows, so the
        // student shows as overdue. This leave has dormitory approval only.
        app.Kaydet("izin", new Kayit
        {
            ["ogrenci_id"] = geciken.Id, ["tur"] = "gece_disarida",
            ["cikis_planlanan"] = TS(gecCikis.AddMinutes(-10)), ["donus_planlanan"] = TS(simdi.AddHours(-3)),
            ["gidilecek_adres"] = "Odunpazarı, kuzeninin evi",
            ["gidilecek_kisi_tel"] = Demo.Telefon(),
            ["yurt_onay_durumu"] = "onaylandi", ["onaylayan_personel"] = mdrKul
        }, s: s);
        // The exit movement is 22 hours old and is the student's last movement.
        Yp.TopluKipte(() => Hareket(app, geciken.Id, gecCikis, "cikis", "usb_okuyucu"));

        // Geçmiş, kapanmış izinler.
        foreach (var (o, gunOnce) in new[]
        {
            (ogrenciler[1], 9), (ogrenciler[12], 8),
            (ogrenciler.Where(x => x.Lise).Skip(1).First(), 9), (ogrenciler[19], 2)
        })
        {
            // Each past leave starts at 17:00 on the given day. Two-day-old entries are
            // late-return leaves planned for 6 hours; the others are weekend leaves planned for 2
            // days plus 2 hours.
            DateTime cik = bugun.AddDays(-gunOnce).AddHours(17);
            // Only high-school leaves use the guardian id. University leaves leave the guardian
            // approval fields empty.
            long veliId = app.Db.DegerTam("SELECT `id` FROM `veli` WHERE `ogrenci_id` = ? AND `birincil` = 1", o.Id);
            // Actual times go 12 minutes after the planned exit. Weekend returns come 30 minutes
            // early (2 days 1:30 against 2 days 2:00), and the late-return case comes back 45
            // minutes late.
            app.Kaydet("izin", new Kayit
            {
                ["ogrenci_id"] = o.Id, ["tur"] = gunOnce == 2 ? "gec_donus" : "hafta_sonu_evci",
                ["cikis_planlanan"] = TS(cik),
                ["donus_planlanan"] = TS(gunOnce != 2 ? cik.AddDays(2).AddHours(2) : cik.AddHours(6)),
                ["gidilecek_adres"] = o.Lise ? "Aile evi" : "Ankara, aile evi",
                ["veli_onay_durumu"] = o.Lise ? "onaylandi" : null,
                ["onaylayan_veli_id"] = o.Lise ? (object)veliId : null,
                ["veli_onay_kanali"] = o.Lise ? "portal" : null,
                ["veli_onay_zamani"] = o.Lise ? TS(cik.AddHours(-30)) : null,
                ["yurt_onay_durumu"] = "onaylandi", ["onaylayan_personel"] = mdrKul,
                ["cikis_gercek"] = TS(cik.AddMinutes(12)),
                ["donus_gercek"] = TS(gunOnce != 2 ? cik.AddDays(2).AddHours(1).AddMinutes(30) : cik.AddHours(6).AddMinutes(45))
            }, s: s);
        }

        // Önümüzdeki cuma için öğrenci panelinden gelmiş, onay bekleyen talep.
        int cumayaKalan = (5 - (int)bugun.DayOfWeek + 7) % 7;
        // Days until Friday, where DayOfWeek counts Sunday as 0 and Friday as 5. Adding 7 before
        // the mod avoids a negative value. Wednesday gives (5-3+7)%7 = 2 and Saturday gives 6; on
        // a Friday the result is 0, so next week's Friday is used.
        DateTime cuma = bugun.AddDays(cumayaKalan == 0 ? 7 : cumayaKalan);
        // A request from the student panel with no approval fields, so it waits for guardian and
        // dormitory decisions.
        app.Kaydet("izin", new Kayit
        {
            ["ogrenci_id"] = liseOgr.Id, ["tur"] = "hafta_sonu_evci",
            ["cikis_planlanan"] = TS(cuma.AddHours(17)), ["donus_planlanan"] = TS(cuma.AddDays(2).AddHours(19)),
            ["gidilecek_adres"] = "Kütahya, aile evi", ["talep_kaynagi"] = "ogrenci_paneli",
            ["aciklama"] = "Babaannemin doğum günü."
        }, s: s);
        // A future overnight request entered by staff, also left without approvals.
        app.Kaydet("izin", new Kayit
        {
            ["ogrenci_id"] = ogrenciler[3].Id, ["tur"] = "gece_disarida",
            ["cikis_planlanan"] = TS(bugun.AddDays(2).AddHours(19)), ["donus_planlanan"] = TS(bugun.AddDays(3).AddHours(10)),
            ["gidilecek_adres"] = "Bursa, kardeşinin evi", ["talep_kaynagi"] = "personel"
        }, s: s);
        // A past request rejected by the dormitory, so it has no actual exit or return times.
        app.Kaydet("izin", new Kayit
        {
            ["ogrenci_id"] = ogrenciler[10].Id, ["tur"] = "gece_disarida",
            ["cikis_planlanan"] = TS(bugun.AddDays(-6).AddHours(20)), ["donus_planlanan"] = TS(bugun.AddDays(-5).AddHours(11)),
            ["yurt_onay_durumu"] = "reddedildi", ["onaylayan_personel"] = mdrKul,
            ["aciklama"] = "Sınav haftası nedeniyle uygun görülmedi."
        }, s: s);

        // === 7) YOKLAMALAR (son üç günün akşam yoklaması + bugünkü etüt) =========
        foreach (int gunOnce in new[] { 3, 2, 1 })
        {
            // Evening roll calls for three days ago, two days ago and yesterday, in that order.
            string tarih = T(bugun.AddDays(-gunOnce));
            // The first staff member covers both A and C, and the second covers B.
            foreach (var (binaId, personel) in new[] { (binaA, belKul1), (binaB, belKul2), (binaC, belKul1) })
            {
                // The lines of the new roll call are read back with app.Kalemler right after the
                // save, and every line still "belirsiz" is marked present.
                long yId = app.Kaydet("yoklama", new Kayit
                {
                    ["tarih"] = tarih, ["tur"] = "aksam", ["bina_id"] = binaId, ["yapan_personel"] = personel
                }, s: s);
                foreach (var k in app.Kalemler("yoklama", yId).Where(k => k.Metin("durum") == "belirsiz"))
                    Yp.YoklamaIsaretle(app, k.Id, "var", null, null);
                // Lines are read again after marking, so "var" lines exist. Yesterday the first
                // present student in A is switched to "raporlu" with a sick note.
                var ilk = app.Kalemler("yoklama", yId).FirstOrDefault(k => k.Metin("durum") == "var");
                if (gunOnce == 1 && binaId == binaA && ilk is not null)
                    Yp.YoklamaIsaretle(app, ilk.Id, "raporlu", null, "Revirde — ateş");
                // Yesterday the fourth present student in B is switched to absent. If fewer than
                // four are present, nothing is changed.
                var dorduncu = app.Kalemler("yoklama", yId).Where(k => k.Metin("durum") == "var").Skip(3).FirstOrDefault();
                if (gunOnce == 1 && binaId == binaB && dorduncu is not null)
                    Yp.YoklamaIsaretle(app, dorduncu.Id, "yok", null, "Odada yoktu; kapı okutması arkadaşının kartıyla yapılmış (disiplin incelemesi).");
                // Closes the roll call at a random time between 22:10 and 22:40 on its own date.
                app.Kaydet("yoklama", new Kayit
                {
                    ["durum"] = "kapandi",
                    ["kapanis_zamani"] = tarih + " 22:" + Demo.Sayi(10, 40).ToString("00", Yp.Inv) + ":00"
                }, yId, s: s);
                // Called only after the roll call is closed, for each closed roll call.
                Yp.YoklamaSonradanGelenler(app, yId);
            }
        }
        // Today's 20:00 study roll call in C. It stays open because it is never closed.
        long etutId = app.Kaydet("yoklama", new Kayit
        {
            ["tarih"] = T(bugun), ["tur"] = "etut", ["bina_id"] = binaC, ["planlanan_saat"] = "20:00",
            ["yapan_personel"] = belKul1, ["not"] = "Etüt salonu"
        }, s: s);
        // Only the first undecided line is marked present and the rest stay undecided, which shows
        // a roll call in progress.
        var etutKalem = app.Kalemler("yoklama", etutId).FirstOrDefault(k => k.Metin("durum") == "belirsiz");
        if (etutKalem is not null)
            Yp.YoklamaIsaretle(app, etutKalem.Id, "var", null, null);

        // === 8) AYRILIŞ, ESKİ DÖNEM, YENİ KAYITLAR ================================
        // Geçen dönemi tamamlayıp çıkmış öğrenciler (depozito iadesiyle)
        foreach (var (ad, sad, cins, yatakKodu, depozitoDurum) in new[] {
            ("Büşra","Tekin","kiz","A-203-1",      "iade_edildi"),
            ("Oğuzhan","Bulut","erkek","B-202-2",  "bekliyor"),
            ("Kübra","Avcı","kiz","A-102-2",       "iade_edildi")
        })
        {
            // All three beds are in the intentionally empty set, so these past occupants never
            // share a bed with a current student.
            long yatId = app.Db.DegerTam("SELECT `id` FROM `yatak` WHERE `yatak_kodu` = ?", yatakKodu);
            // The former student is written as pre-registered. This loop does not change the
            // status afterwards.
            long oId = app.Kaydet("ogrenci", new Kayit
            {
                ["ad"] = ad, ["soyad"] = sad, ["cinsiyet"] = cins, ["ogrenim_duzeyi"] = "lisans",
                ["dogum_tarihi"] = T(new DateTime(bugun.Year - 23, 3, 14)), ["okul"] = "Anadolu Üniversitesi",
                ["telefon"] = Demo.Telefon(), ["tckn"] = Demo.Tckn(),
                ["kaynak"] = "internet", ["durum"] = "on_kayit",
                ["kvkk_aydinlatma_tarihi"] = T(new DateTime(aySenesi - 1, 8, 1))
            }, s: s);
            app.Kaydet("veli", new Kayit
            {
                ["ogrenci_id"] = oId, ["ad_soyad"] = "Nermin " + sad, ["yakinlik"] = "anne",
                ["telefon"] = Demo.Telefon(), ["birincil"] = 1, ["izin_onay_yetkisi"] = 1, ["odeme_sorumlusu"] = 1
            }, s: s);
            // The contract belongs to the previous academic year and was signed on 10 August of
            // that year.
            long sId = app.Kaydet("sozlesme", new Kayit
            {
                ["ogrenci_id"] = oId, ["donem_id"] = oncekiDonem, ["yatak_id"] = yatId, ["durum"] = "imzalandi",
                ["imza_tarihi"] = $"{aySenesi - 1}-08-10", ["taksit_sayisi"] = 10
            }, s: s);
            // Placement started on 1 September of the previous year and was reported four hours
            // later.
            long yerId = app.Kaydet("yerlesim", new Kayit
            {
                ["ogrenci_id"] = oId, ["yatak_id"] = yatId, ["sozlesme_id"] = sId,
                ["giris_zamani"] = $"{aySenesi - 1}-09-01 13:00:00", ["kbs_giris_durumu"] = "bildirildi",
                ["kbs_giris_bildirim_zamani"] = $"{aySenesi - 1}-09-01 17:00:00",
                ["kbs_giris_bildiren"] = mdrKul, ["teslim_eden_personel"] = mdrKul
            }, s: s);
            // Bu sözleşmenin tüm taksitleri ödenmiş
            foreach (var t in app.Listele("taksit", new Kosul { ["sozlesme_id"] = sId }, "vade_tarihi ASC"))
                app.Kaydet("tahsilat", new Kayit
                {
                    ["tarih"] = t["vade_tarihi"], ["ogrenci_id"] = oId, ["sozlesme_id"] = sId,
                    ["tutar"] = t.Ondalik("tutar"), ["odeme_yontemi"] = "havale_eft", ["alan_personel"] = muhKul
                }, s: s);
            // Dönem sonu çıkış
            app.Kaydet("yerlesim", new Kayit
            {
                ["cikis_zamani"] = $"{aySenesi}-06-28 11:00:00", ["cikis_nedeni"] = "donem_sonu",
                ["kbs_cikis_durumu"] = "bildirildi",
                ["kbs_cikis_bildirim_zamani"] = $"{aySenesi}-06-28 16:00:00", ["kbs_cikis_bildiren"] = mdrKul,
                ["cikis_kontrol"] = "Oda temiz ve demirbaşlar tam teslim alındı."
            }, yerId, s: s);
            // The contract is closed only after the exit is recorded on the placement.
            app.Kaydet("sozlesme", new Kayit { ["durum"] = "tamamlandi" }, sId, s: s);
            // The deposit refund is recorded only for the two "iade_edildi" entries. The
            // "bekliyor" entry keeps whatever default the contract has.
            if (depozitoDurum == "iade_edildi")
                app.Kaydet("sozlesme", new Kayit { ["depozito_iade_durumu"] = "iade_edildi", ["depozito_iade_tarihi"] = $"{aySenesi}-07-03" }, sId, s: s);
        }
        // A student who left three years ago, with no contract or placement, so they show only as
        // a record with ayrildi status.
        var eskiOgrId = app.Kaydet("ogrenci", new Kayit()
        {
            ["ad"] = "Gökhan", ["soyad"] = "Ersoy", ["cinsiyet"] = "erkek", ["ogrenim_duzeyi"] = "lisans",
            ["dogum_tarihi"] = T(new DateTime(bugun.Year - 27, 5, 2)), ["okul"] = "Eskişehir Teknik Üniversitesi",
            ["telefon"] = Demo.Telefon(), ["tckn"] = Demo.Tckn(), ["kaynak"] = "tavsiye", ["durum"] = "ayrildi",
            ["ayrilis_tarihi"] = $"{aySenesi-3}-06-27"
        }, s: s);
        app.Kaydet("veli", new Kayit { ["ogrenci_id"] = eskiOgrId, ["ad_soyad"] = "Selim Ersoy", ["yakinlik"] = "baba",
            ["telefon"] = Demo.Telefon(), ["birincil"] = 1 }, s: s);

        // Ön kayıt aşamasındaki yeni öğrenciler
        var onKayitlar = new List<long>();
        // Four pre-registrations. The list order matters because onKayitlar[0] gets the draft
        // contract below.
        foreach (var (ad, sad, cins, lise) in new[] { ("Nisa","Karakaya","kiz",false),("Emre","Uçar","erkek",false),("Asya","Durmaz","kiz",true),("Doruk","Sezer","erkek",false) })
        {
            var onKayitId = app.Kaydet("ogrenci", new Kayit { ["ad"] = ad, ["soyad"] = sad, ["cinsiyet"] = cins,
                ["ogrenim_duzeyi"] = lise ? "ortaogretim" : "lisans",
                ["dogum_tarihi"] = T(new DateTime(bugun.Year - (lise ? 16 : 19), 6, 11)),
                ["okul"] = lise ? Liseler[0] : "Anadolu Üniversitesi",
                ["telefon"] = Demo.Telefon(), ["tckn"] = Demo.Tckn(),
                ["kaynak"] = Demo.Sec(new[]{"internet","sosyal_medya","tavsiye"}), ["durum"] = "on_kayit" }, s: s);
            app.Kaydet("veli", new Kayit { ["ogrenci_id"] = onKayitId, ["ad_soyad"] = Demo.Sec(new[]{"Hülya","Derya","Canan"}) + " " + sad,
                ["yakinlik"] = "anne", ["telefon"] = Demo.Telefon(), ["birincil"] = 1, ["izin_onay_yetkisi"] = 1, ["odeme_sorumlusu"] = 1 }, s: s);
            onKayitlar.Add(onKayitId);
        }
        // A-302-1 is in the intentionally empty set, so the draft contract for 12 days from now
        // takes a free bed.
        long a302Yatak = app.Db.DegerTam("SELECT `id` FROM `yatak` WHERE `yatak_kodu` = 'A-302-1'");
        app.Kaydet("sozlesme", new Kayit { ["ogrenci_id"] = onKayitlar[0], ["donem_id"] = buDonem, ["yatak_id"] = a302Yatak,
            ["baslangic"] = T(bugun.AddDays(12)), ["durum"] = "taslak", ["not"] = "Ekim sonu yerleşecek; veli imzaya gelecek." }, s: s);
        // Gelecek akademik yıl için yeniden kayıt
        var yenidenKayitIdler = ogrenciler.Where(o => !o.Lise && o.Id != ayrilan.Id).Take(6).Select(o => o.Id).ToList();
        // Six university students in list order, without the leaver, are renewed from the current
        // term into next year's term by Yp.TopluYenidenKayit.
        Yp.TopluYenidenKayit(app, buDonem, gelecekDonem, yenidenKayitIdler);
        // Only the first two renewed contracts (by id) are signed yesterday; the rest stay as
        // TopluYenidenKayit creates them.
        foreach (var t in app.Listele("sozlesme", new Kosul { ["donem_id"] = gelecekDonem }, "id ASC", 2))
            app.Kaydet("sozlesme", new Kayit { ["durum"] = "imzalandi", ["imza_tarihi"] = T(bugun.AddDays(-1)) }, t.Id, s: s);

        // === 9) SAĞLIK KAYITLARI (birkaç acil uyarı: alerji, kan grubu, ilaç) ======
        foreach (var (o, kan, alerji, ilac) in new[] {
            (ogrenciler[0], "A+",   "Fıstık alerjisi (anafilaksi riski)", "Adrenalin oto-enjektör çantasında"),
            (ogrenciler[5], "0+",   "Astım", "Salbutamol inhaler"),
            (liseOgr,       "B+",   "Penisilin alerjisi", (string?)null),
            (ogrenciler[13],"AB-",  "Tip 1 diyabet",    "İnsülin (sabah-akşam)"),
            (ogrenciler[24],"A-",   "Migren",           (string?)null)
        })
            app.Kaydet("saglik", new Kayit
            {
                ["ogrenci_id"] = o.Id, ["kan_grubu"] = kan, ["kronik_hastalik_alerji"] = alerji,
                ["surekli_ilac"] = ilac, ["acil_talimat"] = "112'yi arayın, veliye haber verin.",
                ["acik_riza"] = 1, ["acik_riza_tarihi"] = T(donemBasi.AddDays(-20)), ["kaydeden"] = mdrKul
            }, s: s);

        // === 10) DİSİPLİN KAYITLARI =============================================
        app.Kaydet("disiplin", new Kayit(){
            ["ogrenci_id"] = gecKalanlar.First(), ["olay_zamani"] = TS(bugun.AddDays(-2).AddHours(23).AddMinutes(45)),
            ["olay_turu"] = "gec_donus", ["olay_aciklamasi"] = "Kapanış saatinden 45 dakika sonra yurda giriş yaptı; haber vermedi.",
            ["tanik"] = "Recep Toprak (güvenlik)", ["savunma"] = "Otobüs kaçırdım, telefonumun şarjı bitmişti.",
            ["ceza_turu"] = "yazili_uyari", ["ceza_puani"] = 5, ["karar_veren"] = mdrKul,
            ["karar_tarihi"] = T(bugun.AddDays(-1)), ["veli_bildirildi"] = 1, ["veli_bildirim_zamani"] = TS(bugun.AddDays(-1).AddHours(10)),
            ["durum"] = "kapandi"
        }, s: s);
        // Yesterday at 00:40 the night-out student is recorded; a decision is made today but the
        // record is not yet closed.
        app.Kaydet("disiplin", new Kayit(){
            ["ogrenci_id"] = gece.Id, ["olay_zamani"] = TS(bugun.AddDays(-1).AddMinutes(40)),
            ["olay_turu"] = "izinsiz_disarida_kalma", ["olay_aciklamasi"] = "Gece 23.55'te izinsiz çıkış yaptı, 02.25'te döndü.",
            ["ceza_turu"] = "kinama", ["ceza_puani"] = 10, ["karar_veren"] = mdrKul,
            ["karar_tarihi"] = T(bugun), ["durum"] = "karar_verildi"
        }, s: s);
        // A noise complaint from last night, left as a draft with no decision or penalty.
        app.Kaydet("disiplin", new Kayit(){
            ["ogrenci_id"] = ogrenciler[16].Id, ["olay_zamani"] = TS(bugun.AddDays(-1).AddHours(23).AddMinutes(10)),
            ["olay_turu"] = "gurultu", ["olay_aciklamasi"] = "Gece yarısı koridorda yüksek sesle müzik dinlendi; kat sakinleri şikâyet etti.",
            ["tanik"] = "Murat Kaplan (belletmen)", ["durum"] = "taslak"
        }, s: s);
        // A 20-day-old guest-rule case, decided the next day with a verbal warning and closed.
        app.Kaydet("disiplin", new Kayit(){
            ["ogrenci_id"] = ogrenciler[22].Id, ["olay_zamani"] = TS(bugun.AddDays(-20).AddHours(20)),
            ["olay_turu"] = "misafir_kurali", ["olay_aciklamasi"] = "Ziyaretçisini görüşme saati dışında kata çıkardı.",
            ["ceza_turu"] = "sozlu_uyari", ["ceza_puani"] = 2, ["karar_veren"] = mdrKul,
            ["karar_tarihi"] = T(bugun.AddDays(-19)), ["durum"] = "kapandi"
        }, s: s);
        // The same position-8 student who came back late three days ago also has a 33-day-old
        // closed case.
        app.Kaydet("disiplin", new Kayit(){
            ["ogrenci_id"] = ogrenciler[8].Id, ["olay_zamani"] = TS(bugun.AddDays(-33).AddHours(21)),
            ["olay_turu"] = "yasak_madde", ["olay_aciklamasi"] = "Odada elektrikli ısıtıcı kullanıldı (yangın yönetmeliği).",
            ["ceza_turu"] = "yazili_uyari", ["ceza_puani"] = 5, ["karar_veren"] = mdrKul,
            ["karar_tarihi"] = T(bugun.AddDays(-32)), ["veli_bildirildi"] = 1, ["durum"] = "kapandi"
        }, s: s);

        // === 11) KAPI DEFTERİ: ziyaretçi + kargo/emanet ===============
        for (int k = 0; k < 9; k++)
        {
            // Picks students at (k*5+1) mod count, so with enough students the nine visits go to
            // nine different people.
            var o = ogrenciler[(k * 5 + 1) % ogrenciler.Count];
            // Visit k is k+1 days ago at 14:00 to 17:00, with minutes (k*10) mod 50. For example,
            // k 3 is at 17:30 and k 5 is at 15:00.
            DateTime g = bugun.AddDays(-(k + 1)).AddHours(14 + (k % 4)).AddMinutes((k * 10 % 50));
            app.Kaydet("kapi_defteri", new Kayit
            {
                ["kayit_turu"] = "ziyaretci", ["ogrenci_id"] = o.Id, ["giris_zamani"] = TS(g), ["cikis_teslim_zamani"] = TS(g.AddMinutes(40 + 10 * k)),
                ["ziyaretci_ad_soyad"] = Demo.AdSoyad(), ["ziyaretci_tckn"] = Demo.Tckn(), ["ziyaretci_telefon"] = Demo.Telefon(),
                ["yakinlik"] = Demo.Sec(new[]{"anne","baba","kardes","akraba","arkadas"}), ["ziyaret_yeri"] = k % 3 == 0 ? "gorusme_odasi" : "lobi",
                ["kaydeden"] = gvlKul
            }, s: s);
        }
        // Şu an içeride olan ziyaretçi
        {
            // An hour ago is used when that is still today. Just after midnight the entry falls
            // back to ten minutes ago, so the visitor is always inside today.
            DateTime g = simdi.AddHours(-1) > bugun ? simdi.AddHours(-1) : simdi.AddMinutes(-10);
            // No exit time is set, so this visitor counts as currently in the building.
            app.Kaydet("kapi_defteri", new Kayit
            {
                ["kayit_turu"] = "ziyaretci", ["ogrenci_id"] = ogrenciler[4].Id, ["giris_zamani"] = TS(g),
                ["ziyaretci_ad_soyad"] = "Sevim Kaya", ["ziyaretci_tckn"] = Demo.Tckn(), ["ziyaretci_telefon"] = Demo.Telefon(),
                ["yakinlik"] = "anne", ["ziyaret_yeri"] = "lobi", ["kaydeden"] = gvlKul
            }, s: s);
            // Misafir odasında yatılı kalan ziyaretçi (henüz çıkmadı)
            app.Kaydet("kapi_defteri", new Kayit
            {
                ["kayit_turu"] = "ziyaretci", ["ogrenci_id"] = ogrenciler[18].Id,
                ["giris_zamani"] = TS(simdi.AddHours(-26)),
                ["ziyaretci_ad_soyad"] = "Yasemin Doğan", ["ziyaretci_tckn"] = Demo.Tckn(),
                ["ziyaretci_telefon"] = Demo.Telefon(), ["yakinlik"] = "kardes",
                ["ziyaret_yeri"] = "gorusme_odasi", ["yatili"] = 1, ["kaydeden"] = gvlKul, ["not"] = "Misafir odasında bir gece konaklıyor."
            }, s: s);
        }
        // Kargo / emanet: ilk üçü henüz teslim edilmedi
        string[] firma = { "Yurtiçi Kargo", "Aras Kargo", "MNG Kargo", "PTT Kargo", "Trendyol Express", "Hepsijet" };
        // Picks students at (k*7+3) mod count for the nine parcels.
        for (int k = 0; k < 9; k++)
        {
            var o = ogrenciler[(k * 7 + 3) % ogrenciler.Count];
            // The first three parcels arrive 0, 1 and 4 days ago and the rest arrive k days ago,
            // each at 11:00 plus 6k minutes.
            DateTime g = bugun.AddDays(-(k < 3 ? new[]{0,1,4}[k] : k)).AddHours(11).AddMinutes(k * 6);
            // A parcel timed later than now, for example one due at 11:00 today when seeding
            // earlier, is moved to 30 minutes ago.
            if (g > simdi) g = simdi.AddMinutes(-30);
            long kId = app.Kaydet("kapi_defteri", new Kayit
            {
                ["kayit_turu"] = "kargo_emanet", ["ogrenci_id"] = o.Id, ["giris_zamani"] = TS(g),
                ["kargo_firmasi"] = firma[k % firma.Length], ["takip_no"] = Demo.Sayi(100000000, 999999999).ToString(Yp.Inv),
                ["paket_adedi"] = k % 4 == 0 ? 2 : 1, ["kaydeden"] = gvlKul
            }, s: s);
            // Parcels from k 3 onward are handed over five hours after arrival to the student's
            // own name. The first three stay pending.
            if (k >= 3)
                app.Kaydet("kapi_defteri", new Kayit { ["durum"] = "teslim_edildi", ["teslim_alan"] = o.Ad,
                    ["cikis_teslim_zamani"] = TS(g.AddHours(5)) }, kId, s: s);
        }

        // === 12) TALEPLER / ARIZA ===============================================
        var odalar = app.Listele("oda", new Kosul { ["durum"] = "aktif" }, "oda_no ASC");
        // Only active rooms are listed, so OdaId throws for a room under maintenance such as
        // A-303. Every room named in the fault table is active.
        long OdaId(string no) => odalar.First(o => o.Metin("oda_no") == no).Id;

        // SaatOnce is how many hours before now the ticket opened, and CozumSaat is how long it
        // took to close. OgrSira is a position in the student list and Yansitilan is the amount
        // charged to that student.
        var arizalar = new (string Oda, string? Ortak, string Kategori, string Oncelik, string Durum, double SaatOnce, double? CozumSaat, string Aciklama, long? Atanan, decimal Maliyet, int? OgrSira, decimal Yansitilan)[]
        {
            ("A-201", null, "isitma_sicak_su", "acil",   "acik",       6,   null, "Banyoda sıcak su gelmiyor.",                    null,   0m,   null, 0m),
            ("B-101", null, "elektrik",        "normal", "atandi",     75,  null, "Masa lambası prizi çalışmıyor.",                tekKul, 0m,   null, 0m),
            ("C-103", null, "kapi_kilit",      "normal", "islemde",    20,  null, "Oda kapısının kilidi zor açılıyor.",            tekKul, 180m, null, 0m),
            ("A-103", null, "mobilya",         "dusuk",  "tamamlandi", 200, 30,   "Dolap kapağı menteşesi koptu.",                 tekKul, 120m, 2,    750m),
            ("B-201", null, "su_tesisat",      "acil",   "tamamlandi", 50,  3,    "Lavabo gideri taştı.",                          tekKul, 260m, null, 0m),
            ("A-204", null, "internet",        "normal", "tamamlandi", 130, 20,   "Odada kablosuz ağ kopuyor.",                    tekKul, 0m,   null, 0m),
            ("C-101", null, "hasere",          "normal", "tamamlandi", 300, 26,   "Pencere kenarında karınca.",                    tekKul, 350m, null, 0m),
            ("", "Çamaşırhane", "elektrik",    "normal", "acik",       30,  null, "2 numaralı çamaşır makinesi çalışmıyor.",       null,   0m,   null, 0m),
            ("", "Etüt salonu", "temizlik",    "dusuk",  "tamamlandi", 40,  6,    "Etüt salonu cam silimi.",                       tekKul, 0m,   null, 0m),
            ("B-203", null, "mobilya",         "normal", "iptal",      90,  null, "Sandalye sallanıyor (öğrenci kendisi sıktı).", null,   0m,   null, 0m),
        };
        foreach (var ariza in arizalar)
        {
            // Opening times count back from now, so an open ticket opened 6 hours ago stays 6
            // hours old whenever the seed runs.
            DateTime acilis = simdi.AddHours(-ariza.SaatOnce);
            // Only the mobilya ticket for A-103 names a student, position 2.
            long? ogrId = ariza.OgrSira is int sira ? ogrenciler[sira].Id : null;
            // An empty room number means a common area: oda_id is null and ortak_alan carries the
            // area name. A positive charged amount also sets ogrenci_kusurlu.
            app.Kaydet("talep_ariza", new Kayit
            {
                ["oda_id"] = ariza.Oda.Length > 0 ? (object)OdaId(ariza.Oda) : null, ["ortak_alan"] = ariza.Ortak, ["ogrenci_id"] = ogrId,
                ["kategori"] = ariza.Kategori, ["oncelik"] = ariza.Oncelik, ["durum"] = ariza.Durum,
                ["acilis_zamani"] = TS(acilis),
                ["kapanis_zamani"] = ariza.CozumSaat is double cozum ? TS(acilis.AddHours(cozum)) : null,
                ["aciklama"] = ariza.Aciklama, ["atanan"] = ariza.Atanan, ["malzeme_maliyeti"] = ariza.Maliyet,
                ["ogrenci_kusurlu"] = ariza.Yansitilan > 0 ? 1 : 0,
                ["yansitilan_tutar"] = ariza.Yansitilan > 0 ? (object)ariza.Yansitilan : null,
                ["yapilan_islem"] = ariza.Durum == "tamamlandi" ? "Arıza giderildi, kontrol edildi." : null
            }, s: s);
        }
        // Runs last, after every installment and payment above has been written.
        Yp.GecikenleriTazele(app);
    }

    /// <summary>
    /// Writes one door movement at the main gate.
    /// </summary>
    static void Hareket(Uygulama app, long ogrId, DateTime zaman, string yon, string kaynak)
    {
        // İleri tarihli hareket yazılmaz.
        if (zaman > Saat.Simdi) return;
        // Applies the same option as the rest of the seed, because callers in bulk-mode blocks do
        // not pass one.
        app.Kaydet("giris_cikis", new Kayit { ["ogrenci_id"] = ogrId, ["zaman"] = TS(zaman), ["yon"] = yon, ["kaynak"] = kaynak, ["kapi"] = "Ana giriş" },
                   s: KaydetSecenek.SessizSecenek);
    }
}
