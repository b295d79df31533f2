using CY.Belge;

namespace CY.Veri;

/// <summary>Sektörün kanca kayıtları. Motor kayıt/silme/listeleme kancalarını yerinde çağırır; ekran, rapor,
/// belge, demo ve test kayıtlarını program ve test koşucusu kullanır. Ekran içeriği veren temsilciler
/// object döndürür (WPF türü CY.Veri'ye girmez).</summary>
public sealed class Davranis
{
    /// <summary>
    /// Every string-keyed table here compares entity names with ordinal case-insensitive matching.
    /// List-valued tables keep all hooks for an entity in registration order.
    /// </summary>
    public Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesap)>> Sanallar { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>>>> KaydetOnceler { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>>>> KaydetSonralar { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<Func<Kayit, Uygulama, object?>>> DetayEkleri { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single-valued tables keep one entry per entity, and a later registration replaces the
    /// earlier one.
    /// </summary>
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The tuple key uses the default comparer, so the entity name is case-sensitive here. The
    /// code-keyed tables below are also case-sensitive.
    /// </summary>
    public Dictionary<(string Varlik, int No), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = [];
    public Dictionary<string, Dictionary<string, Func<Uygulama, object?>>> Varsayilanlar { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> IslemAdlari { get; } = [];
    public Dictionary<int, Func<Uygulama, object?>> Panolar { get; } = [];
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar { get; } = [];
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = [];
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = [];
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari { get; } = [];
    public Action<Uygulama>? DemoYukleyici { get; private set; }
    public List<(string Ad, Action<Uygulama> Calistir)> Testler { get; } = [];

    private static void Ekle<T>(Dictionary<string, List<T>> s, string varlik, T fn)
    {
        // The list is created on the first hook for an entity.
        if (!s.TryGetValue(varlik, out var l)) s[varlik] = l = [];
        l.Add(fn);
    }

    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesap) => Ekle(Sanallar, varlik, (alan, hesap));
    public void KaydetOnce(string varlik, Action<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>> fn) => Ekle(KaydetOnceler, varlik, fn);
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, IReadOnlyList<Kayit>> fn) => Ekle(KaydetSonralar, varlik, fn);
    public void SilOnce(string varlik, Action<Kayit, Uygulama> fn) => Ekle(SilOnceler, varlik, fn);
    public void SilSonra(string varlik, Action<Kayit, Uygulama> fn) => Ekle(SilSonralar, varlik, fn);
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> fn) => Ekle(DetayEkleri, varlik, fn);
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> fn) => SatirRenkleri[varlik] = fn;
    public void ListeKosul(string varlik, Func<Uygulama, Kosul?> fn) => ListeKosullari[varlik] = fn;
    public void IslemKosulu(string varlik, int islemNo, Func<Kayit, Uygulama, bool> fn) => IslemKosullari[(varlik, islemNo)] = fn;
    public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> fn)
    {
        // The inner table also ignores case per field name. Registering the same field again
        // replaces its function.
        if (!Varsayilanlar.TryGetValue(varlik, out var v)) Varsayilanlar[varlik] = v = new(StringComparer.OrdinalIgnoreCase);
        v[alan] = fn;
    }
    public void IslemAdi(string islem, string ad) => IslemAdlari[islem] = ad;
    public void PanoOzel(int kart, Func<Uygulama, object?> fn) => Panolar[kart] = fn;
    public void Rapor(string kod, Func<Uygulama, SayfaBaglami, object?> fn) => Raporlar[kod] = fn;
    public void Sayfa(string kod, Func<Uygulama, SayfaBaglami, object?> fn) => Sayfalar[kod] = fn;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> fn) => BelgeKosullari[belge] = fn;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> fn) => BelgeYazicilari[belge] = fn;
    /// <summary>
    /// Only one demo loader is kept, and the last call wins.
    /// </summary>
    public void Demo(Action<Uygulama> yukle) => DemoYukleyici = yukle;
    /// <summary>
    /// Tests run in the order added, and duplicate names are allowed.
    /// </summary>
    public void Test(string ad, Action<Uygulama> fn) => Testler.Add((ad, fn));
}
