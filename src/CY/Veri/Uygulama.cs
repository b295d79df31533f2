/*
 * Opens one SQLite file per firm and loads the sector's schema. The constructor creates any
 * missing tables, columns and indexes, then builds Db, Kimlik, Motor and Davranis, and lets the
 * sector register its hooks. Kaydet and Sil each run their whole body inside one Db.Islem call,
 * firing the Davranis hooks of the entity in a fixed order. The shared counter _derinlik lets
 * hooks call Kaydet or Sil again without a second permission check, and _sessiz carries audit
 * silence down to those nested calls. Listele and Say turn Kosul dictionaries into parameterised
 * WHERE clauses. Kolon checks every column name against the schema before Db.Ad quotes it.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>Bir firmanın veritabanı ve kurallarıyla açık uygulama bağlamı.</summary>
public sealed partial class Uygulama : IDisposable
{
    /// <summary>
    /// The only connection this object opens; it owns it and closes it in Dispose.
    /// </summary>
    private readonly SqliteConnection _baglanti;
    /// <summary>İç içe Kaydet/Sil derinliği: yetki yalnız dıştaki işlemde denetlenir.</summary>
    private int _derinlik;
    /// <summary>Sessiz bir kaydın kancalarındaki kayıtlar da sessizdir.</summary>
    private bool _sessiz;

    /// <summary>Dosyayı açar (yoksa oluşturur), sema.json'u okur, eksik tablo/sütunları kurar,
    /// sektor.Davranislar(d) çağırır.</summary>
    public Uygulama(Sektor sektor, string dosyaYolu)
    {
        Sektor = sektor;
        // The full path gives the folder that holds the database. That folder becomes VeriKlasoru,
        // and DosyaYolu resolves stored relative paths against it.
        var dosya = Path.GetFullPath(dosyaYolu);
        var klasor = Path.GetDirectoryName(dosya)!;
        // The folder is created first so that opening the connection can create the file. The
        // Aktarim subfolder is not created here.
        Directory.CreateDirectory(klasor);
        Yollar = new Yollar { VeriKlasoru = klasor, AktarimKlasoru = Path.Combine(klasor, "Aktarim") };
        Sema = Sema.Yukle(sektor);
        // Pooling is off, so disposing the connection closes the file instead of returning it to a
        // pool.
        _baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString());
        _baglanti.Open();
        Db = new Db(_baglanti);
        Kimlik = new Kimlik(this);
        Motor = new Motor(this);
        // Table setup needs only Db and Sema, so it runs before Davranis exists.
        Db.Islem(TablolariKur);
        Davranis = new Davranis();
        // The three audit action names are registered before sektor.Davranislar runs, so the
        // sector's own registrations come after them.
        Davranis.IslemAdi("ekle", "Ekleme");
        Davranis.IslemAdi("guncelle", "Güncelleme");
        Davranis.IslemAdi("sil", "Silme");
        sektor.Davranislar(Davranis);
    }

    public Sektor Sektor { get; }
    public Sema Sema { get; }
    public Davranis Davranis { get; }
    public Db Db { get; }
    public Kimlik Kimlik { get; }
    public Motor Motor { get; }
    public Yollar Yollar { get; }

    /// <summary>app.Bildir(tur, mesaj): pencere dinler (tur: basari, bilgi, uyari, hata).</summary>
    public event Action<string, string>? Bildirim;
    /// <summary>
    /// With no subscriber the call does nothing.
    /// </summary>
    public void Bildir(string tur, string mesaj) => Bildirim?.Invoke(tur, mesaj);

    /// <summary>
    /// Nearly every public method goes through here, so an unknown entity name always ends in an
    /// ArgumentException rather than in SQL.
    /// </summary>
    public Varlik Varlik(string varlik) => Sema.Varliklar.TryGetValue(varlik, out var v) ? v
        : throw new ArgumentException("Bilinmeyen varlık: " + varlik);

    /// <summary>Ekler (id yoksa) ya da verilen alanları saklı kaydın üzerine yazar. Tek işlemde: varsayılanlar,
    /// KaydetOnce, satır, numara, kalemler, KaydetSonra ve denetim izi. Kimliği döner.</summary>
    public long Kaydet(string varlik, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? s = null)
    {
        var v = Varlik(varlik);
        // The permission check runs before _derinlik is raised. Only a call made at depth 0 is
        // checked; a nested call made from a hook runs at depth 1 or more and is not checked.
        YetkiDenetle(v);
        // The items are read once into a list, and that same list is passed to every hook. Changes
        // a KaydetOnce hook makes to it are what gets written.
        var liste = kalemler?.ToList() ?? [];
        var oncekiSessiz = _sessiz;
        long sonuc = 0;
        _derinlik++;
        // Silence is OR-ed in, so a nested call cannot switch auditing back on. The previous value
        // is restored in finally.
        _sessiz |= s?.Sessiz == true;
        try
        {
            Db.Islem(() =>
            {
                Kayit? eski = null;
                Kayit k;
                // Only a positive id means an update. A null, zero or negative id inserts a new
                // row.
                if (id is > 0)
                {
                    eski = Satir(v, id.Value) ?? throw new Hata(Baslik(v) + " kaydı bulunamadı.");
                    // The given fields are merged over a copy of the stored row, so fields the
                    // caller leaves out keep their stored values. The id is then forced back in
                    // case the merge changed it.
                    k = eski.Kopya().Birlestir(kayit);
                    k["id"] = id.Value;
                }
                else
                {
                    // For an insert, the schema and Davranis defaults sit under the given fields.
                    // Any id the caller passes is removed so the database assigns it.
                    k = Varsayilanlar(v).Birlestir(kayit);
                    k.Cikar("id");
                }
                foreach (var fn in Kancalar(Davranis.KaydetOnceler, varlik)) fn(k, eski, this, liste);
                // Numbering runs after the KaydetOnce hooks. A number set by a hook or by the
                // caller is kept; only empty ones are generated.
                foreach (var a in v.Alanlar.Values.Where(a => a.Tur == "numara" && !a.Sanal && Cevir.Bos(k[a.Ad])))
                    k[a.Ad] = Numara(v, a);
                sonuc = Yaz(v, k, eski == null ? null : id);
                // The id is written back so that KaydetSonra hooks and the audit name (for example
                // the "#{id}" template) see it.
                k["id"] = sonuc;
                // Items are replaced as a whole set, and only when the kalemler argument is not
                // null. Every child row keyed to this id is deleted, then each item is inserted as
                // a new row. A null argument leaves the existing items untouched.
                if (kalemler != null && v.Kalem is { } kt)
                {
                    var cv = Varlik(kt.Varlik);
                    Db.Sorgu($"DELETE FROM {Db.Ad(cv.Ad)} WHERE {Db.Ad(kt.Anahtar)} = ?", sonuc);
                    foreach (var kalem in liste)
                    {
                        var c = Varsayilanlar(cv).Birlestir(kalem);
                        c.Cikar("id");
                        c[kt.Anahtar] = sonuc;
                        Yaz(cv, c, null);
                    }
                }
                foreach (var fn in Kancalar(Davranis.KaydetSonralar, varlik)) fn(k, eski, this, liste);
                // The audit entry uses the merged record, so the display name reflects the values
                // just saved.
                if (!_sessiz) DenetimYaz(eski == null ? "ekle" : "guncelle", varlik, sonuc, Ad(v, k));
            });
        }
        finally
        {
            // Runs even when a hook or query throws, so a failed save never leaves the depth or
            // the silence flag raised.
            _derinlik--;
            _sessiz = oncekiSessiz;
        }
        return sonuc;
    }

    /// <summary>SilOnce (Hata engeller), kalemler ve kayıt silinir, SilSonra, denetim izi; tek işlemde.</summary>
    public void Sil(string varlik, long id)
    {
        var v = Varlik(varlik);
        YetkiDenetle(v);
        _derinlik++;
        try
        {
            Db.Islem(() =>
            {
                // A missing row makes Sil a no-op: no hooks run and no audit entry is written.
                if (Satir(v, id) is not { } eski) return;
                // SilOnce hooks run before any DELETE, so a hook that throws stops the removal
                // before anything is deleted.
                foreach (var fn in Kancalar(Davranis.SilOnceler, varlik)) fn(eski, this);
                // Child item rows are deleted before the parent row.
                if (v.Kalem is { } kt) Db.Sorgu($"DELETE FROM {Db.Ad(kt.Varlik)} WHERE {Db.Ad(kt.Anahtar)} = ?", id);
                Db.Sorgu($"DELETE FROM {Db.Ad(v.Ad)} WHERE `id` = ?", id);
                foreach (var fn in Kancalar(Davranis.SilSonralar, varlik)) fn(eski, this);
                // Sil never sets _sessiz itself; it is silent only when an enclosing Kaydet was.
                if (!_sessiz) DenetimYaz("sil", varlik, id, Ad(v, eski));
            });
        }
        finally { _derinlik--; }
    }

    /// <summary>Saklı kayıt ve sanal alanları; yoksa null. Yetki denetlemez.</summary>
    public Kayit? Bul(string varlik, long id)
    {
        var k = Satir(Varlik(varlik), id);
        // Virtual fields are added here only; Listele and Kalemler return stored columns alone.
        if (k != null) SanalEkle(varlik, k);
        return k;
    }

    public List<Kayit> Listele(string varlik, Kosul kosul, string? siralama = null, int adet = 0)
    {
        var v = Varlik(varlik);
        var p = new List<object?>();
        // Kosullar appends parameters in the same order as its placeholders. The LIMIT value is
        // added last, matching its position at the end of the SQL. With no sort given, rows come
        // in id order.
        var sql = $"SELECT * FROM {Db.Ad(v.Ad)}" + Nerede(Kosullar(v, p, kosul)) + " ORDER BY " + Siralama(v, siralama ?? "id ASC");
        // An adet of zero or less means no LIMIT.
        if (adet > 0) { sql += " LIMIT ?"; p.Add(adet); }
        return Db.Satirlar(sql, p.ToArray());
    }

    public long Say(string varlik, Kosul kosul)
    {
        var v = Varlik(varlik);
        var p = new List<object?>();
        return Db.DegerTam($"SELECT COUNT(*) FROM {Db.Ad(v.Ad)}" + Nerede(Kosullar(v, p, kosul)), p.ToArray());
    }

    /// <summary>Başlık kaydının kalem (alt) satırları.</summary>
    public List<Kayit> Kalemler(string varlik, long id) => Varlik(varlik).Kalem is { } kt
        ? Listele(kt.Varlik, new Kosul { [kt.Anahtar] = id }) : [];

    /// <summary>Sema "gorunum" şablonuyla kayıt adı; kayıt yoksa "".</summary>
    public string GorunumAdi(string varlik, long id) => Varlik(varlik) is var v && Satir(v, id) is { } k ? Ad(v, k) : "";

    /// <summary>
    /// Each {field} in the template is replaced with that field's text. With no Gorunum set,
    /// entities with an ad field use {ad}, and others use #{id}. For example, a record with id 42
    /// and no ad field becomes "#42".
    /// </summary>
    private static string Ad(Varlik v, Kayit k) => SablonAlani()
        .Replace(v.Gorunum ?? (v.Alanlar.ContainsKey("ad") ? "{ad}" : "#{id}"), m => k.Metin(m.Groups[1].Value)).Trim();

    /// <summary>Seçim kodunun etiketi; bilinmeyen kod kendisi, null "".</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        // A null value gives an empty string. An unknown field or code falls back to the code text
        // itself.
        if (deger == null) return "";
        var kod = Cevir.Metin(deger);
        return Varlik(varlik).Alanlar.TryGetValue(alan, out var a) && a.Secenekler.TryGetValue(kod, out var e) ? e : kod;
    }

    /// <summary>Program ayarı (ör. firma_adi); yoksa varsayılan.</summary>
    public string? Ayar(string anahtar, string? varsayilan = null) =>
        Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) ?? varsayilan;

    /// <summary>
    /// Upsert on the primary key: a new key is inserted, and an existing key has its value
    /// replaced.
    /// </summary>
    public void AyarYaz(string anahtar, string? deger) => Db.Sorgu(
        "INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`",
        anahtar, deger);

    /// <summary>Sektör ayarları: saklanan değer, yoksa sema.json varsayılanı, yoksa verilen varsayılan.</summary>
    public string SektorAyarMetin(string anahtar, string varsayilan = "") => Ayar(anahtar)
        ?? (Sema.Ayarlar.TryGetValue(anahtar, out var a) ? a.Varsayilan : null) ?? varsayilan;
    /// <summary>
    /// Text that is not an integer falls back to the default, just like a missing setting.
    /// </summary>
    public long SektorAyarTam(string anahtar, long varsayilan = 0) => Cevir.TamVeyaNull(SektorAyarMetin(anahtar)) ?? varsayilan;
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan = 0m) =>
        SektorAyarMetin(anahtar) is var m && Cevir.SayisalMi(m) ? Cevir.Ondalik(m) : varsayilan;
    public bool SektorAyarBool(string anahtar, bool varsayilan = false) =>
        SektorAyarMetin(anahtar) is var m && !Cevir.Bos(m) ? Cevir.Bool(m) : varsayilan;

    /// <summary>Giriş kullanıcısı oluşturur (PBKDF2 parola özeti); kimliği döner. E-posta tekildir.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol, string? telefon = null, bool? aktif = null)
    {
        // The e-mail is trimmed before both the check and the insert. Because the column is
        // COLLATE NOCASE UNIQUE, an address that differs only in letter case also counts as a
        // duplicate.
        var e = eposta.Trim();
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `eposta` = ?", e) > 0)
            throw new Hata("Bu e-posta adresiyle kayıtlı bir kullanıcı var: " + e);
        Db.Sorgu("INSERT INTO `kullanici` (`ad_soyad`, `eposta`, `sifre_ozeti`, `rol`, `telefon`, `aktif`) VALUES (?, ?, ?, ?, ?, ?)",
            adSoyad.Trim(), e, Kimlik.Ozet(sifre), rol, telefon, aktif ?? true);
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Kullanıcının rolünü, etkinliğini ve (boş değilse) parolasını değiştirir.</summary>
    public void KullaniciGuncelle(long id, string rol, bool aktif, string? yeniSifre = null)
    {
        // Role and active flag are always overwritten. The password hash changes only when a
        // non-empty new password is given.
        Db.Sorgu("UPDATE `kullanici` SET `rol` = ?, `aktif` = ? WHERE `id` = ?", rol, aktif, id);
        if (!string.IsNullOrEmpty(yeniSifre)) Db.Sorgu("UPDATE `kullanici` SET `sifre_ozeti` = ? WHERE `id` = ?", Kimlik.Ozet(yeniSifre), id);
        // When the edited user is the one logged in, Kimlik.OturumAc is called again for that id
        // after the updates.
        if (Kimlik.KullaniciId == id) Kimlik.OturumAc(id);
    }

    /// <summary>Kullanıcılar: id, ad_soyad, eposta, rol, telefon, aktif.</summary>
    public List<Kayit> Kullanicilar() =>
        Db.Satirlar("SELECT `id`, `ad_soyad`, `eposta`, `rol`, `telefon`, `aktif` FROM `kullanici` ORDER BY `ad_soyad`");

    /// <summary>
    /// A null, zero or negative id, or a user that is not found, gives an empty string.
    /// </summary>
    public string KullaniciAdi(long? kullaniciId) => kullaniciId is > 0
        ? Db.DegerMetin("SELECT `ad_soyad` FROM `kullanici` WHERE `id` = ?", kullaniciId) ?? "" : "";

    /// <summary>Denetim izi, yeniden eskiye: id, zaman, kullanici_id, islem, varlik, kayit_id, aciklama.</summary>
    public List<Kayit> Denetim(int adet = 500) => Db.Satirlar("SELECT * FROM `denetim` ORDER BY `id` DESC LIMIT ?", adet);

    /// <summary>Adlı işlemi (ör. toplu_yeniden_kayit) denetim izine yazar.</summary>
    public void DenetimYaz(string islem, string? varlik = null, long? kayitId = null, string? aciklama = null) => Db.Sorgu(
        "INSERT INTO `denetim` (`zaman`, `kullanici_id`, `islem`, `varlik`, `kayit_id`, `aciklama`) VALUES (?, ?, ?, ?, ?, ?)",
        Cevir.Metin(Saat.Simdi), Kimlik.KullaniciId is > 0 and var u ? u : (long?)null, islem, varlik, kayitId, aciklama);

    /// <summary>Test doğrulaması: yanlışsa Hata olmayan bir istisna atar.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        // Because this type does not derive from Hata, handlers that catch only Hata let it pass.
        if (!kosul) throw new DogrulamaHatasi(mesaj);
    }

    /// <summary>Saklanan göreli dosya yolunun tam yolu.</summary>
    public string DosyaYolu(string goreceliYol) => Path.GetFullPath(Path.Combine(Yollar.VeriKlasoru, goreceliYol));

    public void Dispose() => _baglanti.Dispose();

    // ------------------------------------------------------------------ iç yardımcılar

    /// <summary>Sanal alanları kayıt sırasıyla hesaplar (sonraki, öncekini okuyabilir).</summary>
    internal void SanalEkle(string varlik, Kayit k)
    {
        if (!Davranis.Sanallar.TryGetValue(varlik, out var l)) return;
        // The hooks run in registration order, and each writes into k before the next runs, so a
        // later field can read an earlier one.
        foreach (var (alan, hesap) in l) k[alan] = hesap(k, this);
    }

    /// <summary>Koşul sözlüklerini SQL parçalarına çevirir, değerleri p'ye sırayla ekler.</summary>
    internal List<string> Kosullar(Varlik v, List<object?> p, params Kosul?[] kosullar)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, ham) in kosullar.Where(k => k != null).SelectMany(k => k!))
        {
            // The key is split once, on its first space. For example, "tutar >=" becomes column
            // tutar with operator >=, and a bare "durum" means equality.
            var ayri = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var op = ayri.Length > 1 ? ayri[1] : "=";
            if (op is not ("=" or "!=" or "<" or "<=" or ">" or ">=")) throw new ArgumentException("Geçersiz koşul: " + anahtar);
            var ad = Db.Ad(Kolon(v, ayri[0]));
            // Strings are IEnumerable too, so they are excluded here and compared as single
            // values.
            if (ham is IEnumerable e and not string)
            {
                var degerler = e.Cast<object?>().Select(KosulDegeri).ToList();
                if (op is not ("=" or "!=")) throw new ArgumentException("Liste koşulu yalnız eşitlikle kullanılır: " + anahtar);
                // An empty list gives a constant clause: with = it matches no row, and with != it
                // matches every row.
                parcalar.Add(degerler.Count == 0 ? (op == "=" ? "0 = 1" : "1 = 1")
                    : $"{ad} {(op == "=" ? "IN" : "NOT IN")} ({string.Join(", ", degerler.Select(_ => "?"))})");
                p.AddRange(degerler);
            }
            else if (ham == null) parcalar.Add(ad + (op == "=" ? " IS NULL" : op == "!=" ? " IS NOT NULL" : " " + op + " NULL"));
            else
            {
                // Scalar != is written as IS NOT, so rows whose column is NULL also count as
                // different.
                parcalar.Add($"{ad} {(op == "!=" ? "IS NOT" : op)} ?");
                p.Add(KosulDegeri(ham));
            }
        }
        return parcalar;
    }

    /// <summary>
    /// An empty list adds no WHERE, so every row matches.
    /// </summary>
    internal static string Nerede(List<string> parcalar) => parcalar.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parcalar);

    /// <summary>"a ASC, b DESC" biçimini doğrular, adları tırnaklar.</summary>
    internal static string Siralama(Varlik v, string siralama) => string.Join(", ", siralama.Split(',').Select(parca =>
    {
        // Each comma part must be a column alone, or a column and ASC or DESC in any letter case.
        // Empty parts, such as from a trailing comma, and extra words throw.
        var s = parca.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var yon = s.Length == 1 ? "ASC" : s.Length == 2 && s[1].ToUpperInvariant() is "ASC" or "DESC" ? s[1].ToUpperInvariant()
            : throw new ArgumentException("Geçersiz sıralama: " + siralama);
        return Db.Ad(Kolon(v, s[0])) + " " + yon;
    }));

    /// <summary>
    /// The ":kullanici" token is swapped for the current user's id, so one stored condition can
    /// mean "mine" for each user.
    /// </summary>
    private object? KosulDegeri(object? x) => x is ":kullanici" ? Kimlik.KullaniciId : x;

    /// <summary>
    /// id and olusturma are always accepted. Virtual fields are rejected because they have no
    /// column.
    /// </summary>
    private static string Kolon(Varlik v, string ad) =>
        ad is "id" or "olusturma" || v.Alanlar.TryGetValue(ad, out var a) && !a.Sanal ? ad
            : throw new ArgumentException($"{v.Ad} varlığında {ad} alanı yok.");

    private void YetkiDenetle(Varlik v)
    {
        // The check is skipped for nested calls (depth above 0) and while KullaniciId is 0.
        if (_derinlik == 0 && Kimlik.KullaniciId != 0 && !Kimlik.Izin(v.Ad, "yaz"))
            throw new Hata(Baslik(v) + " kaydında değişiklik yetkiniz yok.");
    }

    /// <summary>
    /// Falls back from the singular title, to the title, to the raw entity name.
    /// </summary>
    private static string Baslik(Varlik v) => v.Tekil != "" ? v.Tekil : v.Baslik != "" ? v.Baslik : v.Ad;

    private static List<T> Kancalar<T>(Dictionary<string, List<T>> d, string varlik) =>
        d.TryGetValue(varlik, out var l) ? [.. l] : [];

    /// <summary>
    /// A non-positive id returns null without querying.
    /// </summary>
    private Kayit? Satir(Varlik v, long id) => id > 0 ? Db.Satir($"SELECT * FROM {Db.Ad(v.Ad)} WHERE `id` = ?", id) : null;

    /// <summary>Yeni kaydın başlangıcı: sema varsayılanları, onay alanları 0, Davranis.Varsayilan.</summary>
    public Kayit Varsayilanlar(Varlik v)
    {
        var k = new Kayit();
        foreach (var a in v.Alanlar.Values.Where(a => !a.Sanal))
        {
            // Schema defaults are stored as text and converted to the column's type. Onay fields
            // without a default start at 0.
            if (a.Varsayilan != null) k[a.Ad] = Tip(a) switch
            {
                "INTEGER" => Cevir.TamVeyaNull(a.Varsayilan),
                "NUMERIC" => Cevir.Ondalik(a.Varsayilan),
                _ => a.Varsayilan,
            };
            else if (a.Tur == "onay") k[a.Ad] = 0L;
        }
        // Davranis defaults are applied after the schema ones, so they win for the same field.
        if (Davranis.Varsayilanlar.TryGetValue(v.Ad, out var d))
            foreach (var (ad, fn) in d) k[ad] = fn(this);
        return k;
    }

    /// <summary>Şemadaki sütunları yazar (id verilirse günceller); kimliği döner.</summary>
    private long Yaz(Varlik v, Kayit k, long? id)
    {
        // Only fields present in k are written, so an update leaves absent columns unchanged. id
        // and olusturma are never taken from k.
        var alanlar = v.Alanlar.Values.Where(a => !a.Sanal && a.Ad is not ("id" or "olusturma") && k.Var(a.Ad)).ToList();
        var adlar = alanlar.Select(a => Db.Ad(a.Ad)).ToList();
        var p = alanlar.Select(a => YazimDegeri(a, k[a.Ad])).ToList();
        if (id is { } i)
        {
            // An update with no writable fields runs no SQL but still returns the id.
            if (adlar.Count > 0)
                Db.Sorgu($"UPDATE {Db.Ad(v.Ad)} SET {string.Join(", ", adlar.Select(x => x + " = ?"))} WHERE `id` = ?", [.. p, i]);
            return i;
        }
        // olusturma is set only on insert, and it is also written into k so later hooks see it.
        k["olusturma"] = Cevir.Metin(Saat.Simdi);
        adlar.Add("`olusturma`");
        p.Add(k["olusturma"]);
        Db.Sorgu($"INSERT INTO {Db.Ad(v.Ad)} ({string.Join(", ", adlar)}) VALUES ({string.Join(", ", adlar.Select(_ => "?"))})", p.ToArray());
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Sayı alanında "" → NULL; DateTime alan türünün metin biçimine.</summary>
    private static object? YazimDegeri(Alan a, object? x) => x switch
    {
        "" when Tip(a) != "TEXT" => null,
        DateTime t => a.Tur switch
        {
            "tarih" => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "saat" => t.ToString("HH:mm", CultureInfo.InvariantCulture),
            _ => Cevir.Metin(t),
        },
        _ => x,
    };

    /// <summary>Ön ek, yıl ve sıra: "SZ-2026-00001".</summary>
    private string Numara(Varlik v, Alan a)
    {
        // The number has the form prefix-year-sequence, so the sequence starts again each new
        // year. With prefix SZ and year Y, if the largest stored value is SZ-Y-00041, the next is
        // SZ-Y-00042.
        var bas = (string.IsNullOrEmpty(a.Onek) ? "" : a.Onek + "-") + Saat.Simdi.Year.ToString(CultureInfo.InvariantCulture) + "-";
        var son = Db.DegerMetin($"SELECT MAX({Db.Ad(a.Ad)}) FROM {Db.Ad(v.Ad)} WHERE {Db.Ad(a.Ad)} LIKE ?", bas + "%");
        // The part after the prefix is parsed and incremented. Five-digit zero padding keeps the
        // text MAX equal to the numeric maximum up to 99999.
        return bas + (Cevir.Tam(son?[bas.Length..]) + 1).ToString("00000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The same mapping drives column types in TablolariKur, default conversion in Varsayilanlar
    /// and empty-to-NULL handling in YazimDegeri.
    /// </summary>
    private static string Tip(Alan a) => a.Tur switch
    {
        "tam" or "onay" or "baglanti" or "kullanici" => "INTEGER",
        "ondalik" or "para" or "yuzde" => "NUMERIC",
        _ => "TEXT",
    };

    /// <summary>Sema varlıklarının tabloları (eksik sütunlar eklenir) ve motorun kullanıcı, ayar, denetim tabloları.</summary>
    private void TablolariKur()
    {
        // The engine's own tables. CREATE TABLE IF NOT EXISTS keeps existing data when the file is
        // reopened.
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `kullanici` (`id` INTEGER PRIMARY KEY, `ad_soyad` TEXT, "
            + "`eposta` TEXT COLLATE NOCASE UNIQUE, `sifre_ozeti` TEXT, `rol` TEXT, `telefon` TEXT, `aktif` INTEGER DEFAULT 1)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `denetim` (`id` INTEGER PRIMARY KEY, `zaman` TEXT, `kullanici_id` INTEGER, "
            + "`islem` TEXT, `varlik` TEXT, `kayit_id` INTEGER, `aciklama` TEXT)");
        foreach (var v in Sema.Varliklar.Values)
        {
            var tablo = Db.Ad(v.Ad);
            var alanlar = v.Alanlar.Values.Where(a => !a.Sanal && a.Ad is not ("id" or "olusturma")).ToList();
            static string Tanim(Alan a) => $"{Db.Ad(a.Ad)} {Tip(a)}{(a.Tur == "onay" ? " DEFAULT 0" : "")}";
            // An empty column list from table_info means the table does not exist yet. Names are
            // compared case-insensitively.
            var mevcut = Db.Satirlar($"PRAGMA table_info({tablo})").Select(s => s.Metin("name")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (mevcut.Count == 0)
                Db.Sorgu($"CREATE TABLE {tablo} (`id` INTEGER PRIMARY KEY, `olusturma` TEXT{string.Concat(alanlar.Select(a => ", " + Tanim(a)))})");
            else
                foreach (var a in alanlar.Where(a => !mevcut.Contains(a.Ad))) Db.Sorgu($"ALTER TABLE {tablo} ADD COLUMN {Tanim(a)}");
            // Link and user fields get an index each, created only if absent.
            foreach (var a in alanlar.Where(a => a.Tur is "baglanti" or "kullanici"))
                Db.Sorgu($"CREATE INDEX IF NOT EXISTS `ix_{v.Ad}_{a.Ad}` ON {tablo} ({Db.Ad(a.Ad)})");
        }
    }

    /// <summary>
    /// Captures names made of letters, digits and underscores inside braces, as used in the Ad
    /// templates.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z0-9_]+)\}")]
    private static partial Regex SablonAlani();
}

/// <summary>Dogrula başarısız olduğunda atılır; Hata'dan türemez.</summary>
public sealed class DogrulamaHatasi : Exception
{
    public DogrulamaHatasi(string mesaj) : base(mesaj) { }
}

/// <summary>Dosya klasörleri.</summary>
public sealed class Yollar
{
    /// <summary>
    /// Set by Uygulama to the folder that holds the database file.
    /// </summary>
    public string VeriKlasoru { get; init; } = "";
    /// <summary>Dışa aktarılan PDF ve Excel dosyaları (çağıran oluşturur).</summary>
    public string AktarimKlasoru { get; init; } = "";

    /// <summary>%LOCALAPPDATA%\&lt;Marka.AsciiAd&gt; klasörü.</summary>
    public static string UygulamaKlasoru(Sektor sektor) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);
}
