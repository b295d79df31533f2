using System.Security.Cryptography;

namespace CY.Veri;

/// <summary>Oturum ve yetki.</summary>
public sealed class Kimlik
{
    /// <summary>
    /// The iteration count is written into every hash string, and Dogrula reads it back from there.
    /// Changing this value affects only hashes made afterwards; stored hashes still verify.
    /// </summary>
    private const int Tur = 100_000;
    private readonly Uygulama _app;

    internal Kimlik(Uygulama app) => _app = app;

    /// <summary>Oturumdaki kullanıcı (id, ad_soyad, eposta, rol, telefon, aktif) ya da null.</summary>
    public Kayit? Kullanici { get; private set; }
    public long KullaniciId => Kullanici?.Id ?? 0;
    public string Rol => Kullanici?.Metin("rol") ?? "";

    /// <summary>E-posta ve parolayla giriş; etkin kullanıcı ve doğru parola ise true.</summary>
    public bool GirisYap(string eposta, string sifre)
    {
        // The e-mail is trimmed and matched without regard to case. Rows with aktif other than 1
        // never match, so a deactivated user cannot log in.
        var k = _app.Db.Satir("SELECT `id`, `sifre_ozeti` FROM `kullanici` WHERE `eposta` = ? COLLATE NOCASE AND `aktif` = 1",
            eposta.Trim());
        // An unknown e-mail and a wrong password both give the same false result.
        if (k == null || !Dogrula(sifre, k.Metin("sifre_ozeti"))) return false;
        OturumAc(k.Id);
        return true;
    }

    /// <summary>
    /// If the row is missing, the throw happens before the assignment, so the current Kullanici
    /// stays as it was. This lookup does not filter on aktif.
    /// </summary>
    public void OturumAc(long kullaniciId) => Kullanici = _app.Db.Satir(
        "SELECT `id`, `ad_soyad`, `eposta`, `rol`, `telefon`, `aktif` FROM `kullanici` WHERE `id` = ?", kullaniciId)
        ?? throw new Hata("Kullanıcı bulunamadı.");

    public void OturumAc(Kayit kullanici) => OturumAc(kullanici.Id);
    public void Cikis() => Kullanici = null;

    /// <summary>islem: "oku" ya da "yaz" (yaz okumayı kapsar); varlığa özel izin "*"dan önce gelir;
    /// bilinmeyen rol/varlık → false.</summary>
    public bool Izin(string varlik, string islem)
    {
        // With no session, Rol is "", so this returns false unless a role keyed "" exists.
        if (!_app.Sema.Roller.TryGetValue(Rol, out var r)) return false;
        if (!r.Izinler.TryGetValue(varlik, out var hak) && !r.Izinler.TryGetValue("*", out hak)) return false;
        // && binds tighter than ||. A "yaz" right grants both operations, an "oku" right grants
        // only "oku", and any other value grants nothing.
        return hak == "yaz" || hak == "oku" && islem == "oku";
    }

    /// <summary>PBKDF2 (SHA-256, tuzlu) özeti: "pbkdf2$tur$tuz$ozet".</summary>
    internal static string Ozet(string sifre)
    {
        // A fresh 16-byte salt is used each time, so the same password gives a different string on
        // every call.
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tur, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2${Tur}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    private static bool Dogrula(string sifre, string kayitli)
    {
        var p = kayitli.Split('$');
        if (p.Length != 4 || p[0] != "pbkdf2" || !int.TryParse(p[1], out var tur)) return false;
        var beklenen = Convert.FromBase64String(p[3]);
        // The output length comes from the stored hash and the iteration count from the stored
        // string, so hashes made with other settings still verify.
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, Convert.FromBase64String(p[2]), tur, HashAlgorithmName.SHA256, beklenen.Length);
        // The comparison time does not depend on where the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(ozet, beklenen);
    }
}

/// <summary>Kullanıcıya açık okumalar: okuma yetkisi, ListeKosul, sanal alanlar ve satır rengi.</summary>
public sealed class Motor
{
    private readonly Uygulama _app;

    internal Motor(Uygulama app) => _app = app;

    /// <summary>Okuma yetkisi yoksa boş sonuç; ListeKosul, istek koşulu ve arama VE ile bağlanır.</summary>
    public ListeSonucu ListeSorgula(string varlik, ListeIstegi istek)
    {
        var sonuc = new ListeSonucu();
        // A missing read right gives an empty result, not an exception.
        if (!_app.Kimlik.Izin(varlik, "oku")) return sonuc;
        var v = _app.Varlik(varlik);
        var p = new List<object?>();
        var sart = _app.Kosullar(v, p, ListeKosul(varlik), istek.Kosul);
        if (!string.IsNullOrWhiteSpace(istek.Arama))
        {
            var alanlar = v.Alanlar.Values.Where(a => !a.Sanal && a.Tur is "metin" or "numara").ToList();
            // Once any searchable field is marked Liste, only the Liste fields are searched.
            if (alanlar.Any(a => a.Liste)) alanlar = alanlar.Where(a => a.Liste).ToList();
            // With no searchable field, "0 = 1" makes the search match nothing instead of
            // everything.
            sart.Add(alanlar.Count == 0 ? "0 = 1" : "(" + string.Join(" OR ", alanlar.Select(a => Db.Ad(a.Ad) + " LIKE ?")) + ")");
            // Adds one parameter per field, in the same order as the "LIKE ?" placeholders.
            p.AddRange(alanlar.Select(_ => (object?)("%" + istek.Arama.Trim() + "%")));
        }
        var sql = $"SELECT * FROM {Db.Ad(v.Ad)}" + Uygulama.Nerede(sart);
        sql += " ORDER BY " + Uygulama.Siralama(v, v.Siralama ?? "id ASC");
        // LIMIT is the last placeholder in the SQL, so its value must be added last. Adet 0 or
        // below means no limit.
        if (istek.Adet > 0) { sql += " LIMIT ?"; p.Add(istek.Adet); }
        _app.Davranis.SatirRenkleri.TryGetValue(varlik, out var renk);
        foreach (var k in _app.Db.Satirlar(sql, p.ToArray()))
        {
            _app.SanalEkle(varlik, k);
            sonuc.Kayitlar.Add(k);
            // A colour is stored only when the delegate returns a non-null value.
            if (renk?.Invoke(k, _app) is { } r) sonuc.Renkler[k.Id] = r;
        }
        return sonuc;
    }

    /// <summary>Okuma yetkisi var ve kayıt ListeKosul'a uyuyor mu.</summary>
    public bool ErisimVar(string varlik, long id)
    {
        if (!_app.Kimlik.Izin(varlik, "oku")) return false;
        var v = _app.Varlik(varlik);
        var p = new List<object?>();
        // The id condition is ANDed with ListeKosul, so a row outside the user's list scope counts
        // as not accessible.
        var sql = $"SELECT COUNT(*) FROM {Db.Ad(v.Ad)}" + Uygulama.Nerede(_app.Kosullar(v, p, ListeKosul(varlik), new Kosul { ["id"] = id }));
        return _app.Db.DegerTam(sql, p.ToArray()) > 0;
    }

    private Kosul? ListeKosul(string varlik) =>
        _app.Davranis.ListeKosullari.TryGetValue(varlik, out var fn) ? fn(_app) : null;
}
