using CY.Veri;

namespace CY.Belge;

/// <summary>Belge oluşturma: serbest belgeler (PDF listeleri) ve kayıtlı belge kodundan HTML sayfası.</summary>
public static class BelgeServisi
{
    /// <summary>Başlığı firma adı, belge adı, alt başlık, belge no ve tarihle kurulmuş boş belge.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, object? belgeNo, DateTime tarih, bool yatay) =>
        new(baslik, altBaslik, BelgeBicim.Kacis(app.Ayar("firma_adi") ?? ""), belgeNo?.ToString(), tarih, yatay);

    /// <summary>Tablo yazar (BelgeIcerigi.Tablo ile aynı).</summary>
    public static void TabloYaz(BelgeIcerigi b, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IReadOnlyCollection<int>? sagaHizali, IReadOnlyList<string>? toplamSatiri) => b.Tablo(basliklar, satirlar, sagaHizali, toplamSatiri);

    /// <summary>Belgenin yazıcısı kayıtlı ve koşulu (varsa) bu kaydı kabul ediyor mu.</summary>
    private static bool Uygun(Uygulama app, string kod, Kayit k) =>
        app.Davranis.BelgeYazicilari.ContainsKey(kod)
        && (!app.Davranis.BelgeKosullari.TryGetValue(kod, out var kosul) || kosul(k, app));

    /// <summary>Varlığın bu kayıt için basılabilir belgeleri (kayıt formundaki belge düğmeleri).</summary>
    public static IEnumerable<BelgeTanimi> Belgeler(Uygulama app, string varlik, Kayit k) =>
        app.Sema.Belgeler.Where(b => b.Varlik == varlik && Uygun(app, b.Kod, k));

    /// <summary>Kaydın belgesini HTML olarak yazar; kayıt yoksa, yazıcı yoksa ya da koşul reddederse null.</summary>
    public static string? Html(Uygulama app, string varlik, long id, string belgeKodu)
    {
        var k = app.Bul(varlik, id);
        if (k == null || !Uygun(app, belgeKodu, k)) return null;
        var baslik = app.Sema.Belgeler.FirstOrDefault(b => b.Kod == belgeKodu)?.Baslik ?? belgeKodu;
        var b = Yazici(app, baslik, BelgeBicim.Kacis(app.GorunumAdi(varlik, id)), null, Saat.Bugun, false);
        app.Davranis.BelgeYazicilari[belgeKodu](b, k, app);
        return b.Html();
    }
}
