namespace CY.Veri;

/// <summary>Bir firmanın veritabanı ve kurallarıyla açık uygulama bağlamı.</summary>
public sealed class Uygulama : IDisposable
{
    /// <summary>Dosyayı açar (yoksa oluşturur), sema.json'u okur, eksik tablo/sütunları kurar,
    /// sektor.Davranislar(d) çağırır.</summary>
    public Uygulama(Sektor sektor, string dosyaYolu) => throw new NotImplementedException();

    public Sektor Sektor { get; }
    public Sema Sema { get; }
    public Davranis Davranis { get; }
    public Db Db { get; }
    public Kimlik Kimlik { get; }
    public Motor Motor { get; }
    public Yollar Yollar { get; }
    public string VeriDosyasi { get; }

    /// <summary>app.Bildir(tur, mesaj): pencere dinler (tur: basari, bilgi, uyari, hata).</summary>
    public event Action<string, string>? Bildirim;
    public void Bildir(string tur, string mesaj) => Bildirim?.Invoke(tur, mesaj);

    public Varlik Varlik(string varlik) => throw new NotImplementedException();

    public long Kaydet(string varlik, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? s = null) => throw new NotImplementedException();
    public void Sil(string varlik, long id) => throw new NotImplementedException();
    public Kayit? Bul(string varlik, long id) => throw new NotImplementedException();
    public List<Kayit> Listele(string varlik, Kosul kosul, string? siralama = null, int adet = 0) => throw new NotImplementedException();
    public long Say(string varlik, Kosul kosul) => throw new NotImplementedException();
    public List<Kayit> Kalemler(string varlik, long id) => throw new NotImplementedException();

    public string GorunumAdi(string varlik, long id) => throw new NotImplementedException();
    public string Goster(string varlik, string alan, object? deger) => throw new NotImplementedException();

    /// <summary>Program ayarı (ör. firma_adi); yoksa varsayılan.</summary>
    public string? Ayar(string anahtar, string? varsayilan = null) => throw new NotImplementedException();
    public void AyarYaz(string anahtar, string? deger) => throw new NotImplementedException();
    /// <summary>Sektör ayarları: saklanan değer, yoksa sema.json varsayılanı, yoksa verilen varsayılan.</summary>
    public string SektorAyarMetin(string anahtar, string varsayilan = "") => throw new NotImplementedException();
    public long SektorAyarTam(string anahtar, long varsayilan = 0) => throw new NotImplementedException();
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan = 0m) => throw new NotImplementedException();
    public bool SektorAyarBool(string anahtar, bool varsayilan = false) => throw new NotImplementedException();

    /// <summary>Giriş kullanıcısı oluşturur (PBKDF2 parola özeti); kimliği döner.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol, string? telefon = null, bool? aktif = null) => throw new NotImplementedException();
    /// <summary>Kullanıcının rolünü, etkinliğini ve (boş değilse) parolasını değiştirir.</summary>
    public void KullaniciGuncelle(long id, string rol, bool aktif, string? yeniSifre = null) => throw new NotImplementedException();
    /// <summary>Kullanıcılar: id, ad_soyad, eposta, rol, aktif.</summary>
    public List<Kayit> Kullanicilar() => throw new NotImplementedException();
    public string KullaniciAdi(long? kullaniciId) => throw new NotImplementedException();

    /// <summary>Denetim izi, yeniden eskiye: id, zaman, kullanici_id, islem, varlik, kayit_id, aciklama.</summary>
    public List<Kayit> Denetim(int adet = 500) => throw new NotImplementedException();
    /// <summary>Adlı işlemi (ör. toplu_yeniden_kayit) denetim izine yazar.</summary>
    public void DenetimYaz(string islem, string? varlik = null, long? kayitId = null, string? aciklama = null) => throw new NotImplementedException();

    /// <summary>Test doğrulaması: yanlışsa Hata olmayan bir istisna atar.</summary>
    public void Dogrula(bool kosul, string mesaj) => throw new NotImplementedException();

    /// <summary>Saklanan göreli dosya yolunun tam yolu.</summary>
    public string DosyaYolu(string goreceliYol) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}

/// <summary>Dogrula başarısız olduğunda atılır; Hata'dan türemez.</summary>
public sealed class DogrulamaHatasi : Exception
{
    public DogrulamaHatasi(string mesaj) : base(mesaj) { }
}

/// <summary>SQLite erişimi: "?" yer tutucular sırayla bağlanır, adlar ters tırnakla yazılır.</summary>
public sealed class Db
{
    public long DegerTam(string sql, params object?[] p) => throw new NotImplementedException();
    public decimal DegerOndalik(string sql, params object?[] p) => throw new NotImplementedException();
    public string? DegerMetin(string sql, params object?[] p) => throw new NotImplementedException();
    public List<long> KolonTam(string sql, params object?[] p) => throw new NotImplementedException();
    public Kayit? Satir(string sql, params object?[] p) => throw new NotImplementedException();
    public List<Kayit> Satirlar(string sql, params object?[] p) => throw new NotImplementedException();
    public int Guncelle(string tablo, Kayit degerler, long id) => throw new NotImplementedException();
    public int Sorgu(string sql, params object?[] p) => throw new NotImplementedException();
    /// <summary>Tek işlem (iç içe çağrılar dıştakine katılır): ya hepsi yazılır ya hiçbiri.</summary>
    public void Islem(Action islem) => throw new NotImplementedException();
}

/// <summary>Oturum ve yetki.</summary>
public sealed class Kimlik
{
    /// <summary>Oturumdaki kullanıcı (id, ad_soyad, eposta, rol, aktif) ya da null.</summary>
    public Kayit? Kullanici { get; private set; }
    public long KullaniciId => Kullanici?.Id ?? 0;
    public string Rol => Kullanici?.Metin("rol") ?? "";
    /// <summary>E-posta ve parolayla giriş; etkin kullanıcı ve doğru parola ise true.</summary>
    public bool GirisYap(string eposta, string sifre) => throw new NotImplementedException();
    public void OturumAc(long kullaniciId) => throw new NotImplementedException();
    public void OturumAc(Kayit kullanici) => throw new NotImplementedException();
    public void Cikis() => Kullanici = null;
    /// <summary>islem: "oku" ya da "yaz" (yaz okumayı kapsar); bilinmeyen rol/varlık → false.</summary>
    public bool Izin(string varlik, string islem) => throw new NotImplementedException();
}

/// <summary>Kullanıcıya açık okumalar: okuma yetkisi, ListeKosul, sanal alanlar ve satır rengi.</summary>
public sealed class Motor
{
    public ListeSonucu ListeSorgula(string varlik, ListeIstegi istek) => throw new NotImplementedException();
    public bool ErisimVar(string varlik, long id) => throw new NotImplementedException();
}

/// <summary>Dosya klasörleri.</summary>
public sealed class Yollar
{
    public string VeriKlasoru { get; init; } = "";
    /// <summary>Dışa aktarılan PDF ve Excel dosyaları (çağıran oluşturur).</summary>
    public string AktarimKlasoru { get; init; } = "";

    /// <summary>%LOCALAPPDATA%\&lt;Marka.AsciiAd&gt; klasörü.</summary>
    public static string UygulamaKlasoru(Sektor sektor) => throw new NotImplementedException();
}

public sealed record TestSonucu(string Ad, bool Basarili, string Mesaj);

/// <summary>Davranis.Test kayıtlarını boş bir veritabanında, tam yetkili (yonetici) kullanıcıyla koşturur.</summary>
public static class TestKosucu
{
    public static List<TestSonucu> HepsiniCalistir(Sektor sektor) => throw new NotImplementedException();
    public static TestSonucu Calistir(Sektor sektor, string ad) => throw new NotImplementedException();
}

/// <summary>Demo: taze demo veritabanı, firma_adi = DemoFirmaAdi, yonetici oturumu, sektörün Demo yükleyicisi.</summary>
public static class DemoKurulum
{
    public static Uygulama Ac(Sektor sektor, string dosyaYolu) => throw new NotImplementedException();
}
