using System.Collections;
using System.Globalization;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ana pencerede sayfa, rapor, liste ve kayıt açar; yeni kayıt penceresi ve belge penceresi.</summary>
public static class Gezgin
{
    /// <summary>Açık ana pencere (oturum süresince).</summary>
    internal static AnaPencere? Pencere { get; set; }
    private static AnaPencere P => Pencere ?? throw new InvalidOperationException("Ana pencere açık değil.");

    /// <summary>d.Sayfa ile kayıtlı sayfayı parametreleriyle açar.</summary>
    public static void Sayfa(string kod, object? parametreler) => P.SayfaAc(kod, parametreler);
    public static void Rapor(string kod) => P.RaporAc(kod, null);
    /// <summary>Varlık listesini alan eşitliği süzgeciyle açar.</summary>
    public static void Liste(string varlik, object? filtre) => P.ListeAc(varlik, filtre);
    /// <summary>Kayıt formunu açar.</summary>
    public static void Ac(string varlik, long id) => P.KayitAc(varlik, id);
    /// <summary>Ön değerli yeni kayıt penceresi; kaydedilirse yeni kimlik, vazgeçilirse null.</summary>
    public static long? YeniKayit(string varlik, object? varsayilanlar = null) => KayitFormu.YeniPencere(P.App, varlik, Degerler(varsayilanlar));
    /// <summary>Kaydın belgesini yazdırma penceresinde açar.</summary>
    public static void Yazdir(string varlik, long id, string belgeKodu) => BelgePenceresi.Ac(P.App, varlik, id, belgeKodu);

    internal static void Geri(string varlik) => P.Geri(varlik);

    /// <summary>Sözlüğün girdileri ya da nesnenin özellikleri (adlar büyük/küçük harf duyarsız).</summary>
    internal static Dictionary<string, object?> Degerler(object? o)
    {
        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (o is IDictionary s)
            foreach (DictionaryEntry e in s) d[Convert.ToString(e.Key, CultureInfo.InvariantCulture)!] = e.Value;
        else if (o != null)
            foreach (var p in o.GetType().GetProperties()) d[p.Name] = p.GetValue(o);
        return d;
    }

    /// <summary>Sayfa parametreleri: değişmez metin, boş değerler atlanır.</summary>
    internal static Dictionary<string, string> Parametreler(object? o) =>
        Degerler(o).Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => Cevir.Metin(kv.Value), StringComparer.OrdinalIgnoreCase);
}
