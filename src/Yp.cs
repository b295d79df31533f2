/*
 * Holds the dormitory code-to-label tables for rooms, meals, bed status, presence, attendance,
 * warnings and building documents. Each status table has a colour table keyed by the same codes.
 * It also provides invariant-culture date, duration and number helpers that accept any stored
 * value through M. Access helpers read the current role and permissions from app.Kimlik.
 */
using System.Globalization;
using CY.Veri;

namespace YurtPusula;

/// <summary>Yurt kuralları: tablolar, tarih/sayı yardımcıları, erişim; konaklama ve günlük işler ayrı dosyalarda.</summary>
public static partial class Yp
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Keys are the codes stored in records; values are the labels shown for them.
    /// </summary>
    public static readonly Dictionary<string, string> OdaTipleri = new()
    {
        ["tek"] = "Tek kişilik", ["iki"] = "İki kişilik", ["uc"] = "Üç kişilik", ["dort"] = "Dört kişilik",
    };

    public static readonly Dictionary<string, string> Yemek = new()
    {
        ["kahvalti_aksam"] = "Kahvaltı + akşam yemeği", ["tam_pansiyon"] = "Tam pansiyon",
    };

    public static readonly Dictionary<string, string> YatakDurum = new()
    {
        ["bos"] = "Boş", ["dolu"] = "Dolu", ["rezerve"] = "Rezerve", ["ayrilacak"] = "Ayrılacak", ["bakimda"] = "Bakımda",
    };

    /// <summary>
    /// The keys match YatakDurum one for one.
    /// </summary>
    public static readonly Dictionary<string, string> YatakRenk = new()
    {
        ["bos"] = "yesil", ["dolu"] = "kirmizi", ["rezerve"] = "mavi", ["ayrilacak"] = "turuncu", ["bakimda"] = "gri",
    };

    public static readonly Dictionary<string, string> YurtDurum = new()
    {
        ["yurtta"] = "Yurtta", ["disarida"] = "Dışarıda", ["izinli"] = "İzinli", ["gecikti"] = "Dönüşü gecikti", ["bilinmiyor"] = "Bilinmiyor",
    };

    /// <summary>
    /// The keys match YurtDurum one for one.
    /// </summary>
    public static readonly Dictionary<string, string> YurtRenk = new()
    {
        ["yurtta"] = "yesil", ["disarida"] = "turuncu", ["izinli"] = "mavi", ["gecikti"] = "kirmizi", ["bilinmiyor"] = "gri",
    };

    public static readonly Dictionary<string, string> YoklamaDurum = new()
    {
        ["var"] = "Var", ["yok"] = "Yok", ["izinli"] = "İzinli", ["raporlu"] = "Raporlu", ["gec_geldi"] = "Geç geldi", ["belirsiz"] = "Belirsiz",
    };

    /// <summary>
    /// The keys match YoklamaDurum; izinli and raporlu share a colour.
    /// </summary>
    public static readonly Dictionary<string, string> YoklamaRenk = new()
    {
        ["var"] = "yesil", ["yok"] = "kirmizi", ["izinli"] = "mavi", ["raporlu"] = "mavi", ["gec_geldi"] = "turuncu", ["belirsiz"] = "sari",
    };

    public static readonly Dictionary<string, string> Uyari = new()
    {
        ["yok"] = "Uyarı yok", ["kapanis_sonrasi"] = "Kapanış sonrası giriş", ["izinsiz_gece_cikisi"] = "İzinsiz gece çıkışı",
        ["izin_donus_gecikmesi"] = "İzin dönüşü gecikmesi", ["kara_liste"] = "Kara liste",
    };

    /// <summary>
    /// Each pair is a record field name ending in _bitis and the label shown for that document.
    /// </summary>
    public static readonly (string Alan, string Ad)[] BinaBelgeleri =
    [
        ("yangin_tupu_kontrol_bitis", "Yangın tüpü kontrolü"), ("asansor_kontrol_bitis", "Asansör kontrolü"),
        ("itfaiye_uygunluk_bitis", "İtfaiye uygunluk belgesi"), ("bina_sigorta_bitis", "Bina sigortası"),
        ("dogalgaz_kontrol_bitis", "Doğalgaz kontrolü"), ("su_deposu_temizlik_bitis", "Su deposu temizliği"),
    ];

    // ── Tarih, sayı, metin ─────────────────────────────────────────

    /// <summary>Null güvenli metin; saklanan metin aynen döner.</summary>
    public static string M(object? x) => Cevir.Metin(x);

    /// <summary>
    /// Second-precision timestamp in the same form that SaatEkle returns.
    /// </summary>
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    public static string TarihMetni(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    /// <summary>Tarih ya da zamanın gün kısmı (yyyy-MM-dd).</summary>
    public static string Gun(object? x) => Alan.TarihCoz(M(x)) ?? "";

    /// <summary>b − a gün (tarih kısmı); biri boşsa 0.</summary>
    public static int GunFark(object? a, object? b) =>
        Cevir.Tarih(M(a)) is { } x && Cevir.Tarih(M(b)) is { } y ? (int)(y.Date - x.Date).TotalDays : 0;

    /// <summary>b − a dakika; biri boşsa 0.</summary>
    public static long Dk(object? a, object? b) =>
        Cevir.Tarih(M(a)) is { } x && Cevir.Tarih(M(b)) is { } y ? (long)Math.Floor((y - x).TotalMinutes) : 0;

    /// <summary>
    /// An empty or unparsable time gives an empty string.
    /// </summary>
    public static string SaatEkle(object? zaman, int saat) =>
        Cevir.Tarih(M(zaman)) is { } t ? t.AddHours(saat).ToString("yyyy-MM-dd HH:mm:ss", Inv) : "";

    /// <summary>Faturalanan ay: tam takvim ayı 1, kıst ay gün/30; iki uç dahil, 2 hane.</summary>
    public static decimal AySayisi(string baslangic, string bitis)
    {
        // An empty date, an unparsable date or an end before the start gives 0.
        if (Cevir.Tarih(baslangic) is not { } bas || Cevir.Tarih(bitis) is not { } bit || bit < bas) return 0m;
        decimal toplam = 0m;
        for (var ay = new DateTime(bas.Year, bas.Month, 1); ay <= bit; ay = ay.AddMonths(1))
        {
            var son = ay.AddMonths(1).AddDays(-1);
            // In the first and last months, the range is clipped to the given days. The time of
            // day is dropped.
            var ilk = bas > ay ? bas.Date : ay;
            var sonGun = bit < son ? bit.Date : son;
            int gun = (int)(sonGun - ilk).TotalDays + 1;
            // A month covered end to end counts 1, and a part month counts days/30, capped at 1.
            // For example, from the 15th of a 31-day month, through a whole 28-day month, to the
            // 10th of the next: 17/30 + 1 + 10/30 = 1.90.
            toplam += gun >= DateTime.DaysInMonth(ay.Year, ay.Month) ? 1m : Math.Min(1m, gun / 30m);
        }
        return Yuvarla(toplam, 2);
    }

    public static decimal Yuvarla(decimal x, int hane) => Math.Round(x, hane, MidpointRounding.AwayFromZero);

    /// <summary>Bugüne göre tam yıl yaş; tarih yoksa null.</summary>
    public static int? Yas(object? dogumTarihi)
    {
        if (Cevir.Tarih(M(dogumTarihi)) is not { } d) return null;
        var bugun = Saat.Bugun;
        int yas = bugun.Year - d.Year;
        // The year difference drops by one when this year's birthday is still ahead.
        return d.Date > bugun.AddYears(-yas) ? yas - 1 : yas;
    }

    /// <summary>WhatsApp sohbet bağlantısı (90 ile başlayan numara); kullanılamaz telefonda null.</summary>
    public static string? Wa(object? telefon, string mesaj)
    {
        // Keeps only the digits and drops a leading 0. A 10-digit number then gets 90 in front, so
        // 0 followed by 10 digits becomes a 12-digit 90 number. Any other length gives null, and
        // the message is URL-escaped.
        var r = new string(M(telefon).Where(char.IsDigit).ToArray());
        if (r.StartsWith('0')) r = r[1..];
        if (r.Length == 10) r = "90" + r;
        return r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)
            ? "https://wa.me/" + r + "?text=" + Uri.EscapeDataString(mesaj) : null;
    }

    /// <summary>İlk 3 ve son 2 karakter görünür, arası yıldız; kısa değer tümüyle gizlenir.</summary>
    public static string Maske(object? deger)
    {
        var s = M(deger);
        // For example, "ABCDEFG" becomes "ABC**FG". Five or fewer characters become all stars, and
        // an empty value stays empty.
        return s.Length <= 5 ? new string('*', s.Length) : s[..3] + new string('*', s.Length - 5) + s[^2..];
    }

    // ── Oturum ve erişim ───────────────────────────────────────────

    public static string Rol(Uygulama app) => app.Kimlik.Rol;

    /// <summary>Sistem yöneticisi (her şeye yetkili yonetici rolü).</summary>
    public static bool Sistem(Uygulama app) => Rol(app) == "yonetici";

    /// <summary>
    /// Null when no user object is loaded, even though KullaniciId itself is a plain number.
    /// </summary>
    public static long? KullaniciId(Uygulama app) => app.Kimlik.Kullanici is null ? null : app.Kimlik.KullaniciId;

    /// <summary>Para bilgisini görebilir mi (taksit okuma yetkisi).</summary>
    public static bool ParaGorur(Uygulama app) => app.Kimlik.Izin("taksit", "oku");

    /// <summary>Veli/öğrenci kullanıcısını kendi öğrencilerine sınırlar; personelde null.</summary>
    public static Kosul? Erisim(Uygulama app, string alan) =>
        PanelOgrencileri(app) is { } idler ? new Kosul { [alan] = idler } : null;

    /// <summary>Yönetici onayı verebilen rol.</summary>
    private static bool OnayVerebilir(Uygulama app) => Sistem(app) || Rol(app) == "yurt_muduru";
}
