using System.Collections;

namespace CY.Veri;

/// <summary>Alan adıyla okunan kayıt: olmayan alan null döner. Anahtarlar büyük/küçük harf duyarsızdır.</summary>
public sealed class Kayit : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly Dictionary<string, object?> _alanlar = new(StringComparer.OrdinalIgnoreCase);

    public object? this[string alan]
    {
        get => _alanlar.TryGetValue(alan, out var d) ? (d is DBNull ? null : d) : null;
        set => _alanlar[alan] = value;
    }

    public long Id => Tam("id");
    public IEnumerable<string> Alanlar => _alanlar.Keys;
    public bool Var(string alan) => _alanlar.ContainsKey(alan);
    public bool Cikar(string alan) => _alanlar.Remove(alan);

    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public long Tam(string alan) => TamVeyaNull(alan) ?? 0;
    public long? TamVeyaNull(string alan) => Cevir.TamVeyaNull(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public bool Bool(string alan) => Cevir.Bool(this[alan]);

    /// <summary>Sığ kopya; asıl kayıt değişmez.</summary>
    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var kv in _alanlar) k._alanlar[kv.Key] = kv.Value;
        return k;
    }

    /// <summary>Diğer kaydın alanlarını bunun üzerine yazar ve bu kaydı döndürür.</summary>
    public Kayit Birlestir(Kayit diger)
    {
        foreach (var kv in diger._alanlar) _alanlar[kv.Key] = kv.Value;
        return this;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _alanlar.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Listeleme koşulu: "alan" eşittir, "alan !=", "&lt;", "&lt;=", "&gt;", "&gt;=" karşılaştırır; dizi IN,
/// null IS NULL olur; ":kullanici" oturumdaki kullanıcının kimliğidir. Girdiler VE ile bağlanır.</summary>
public sealed class Kosul : Dictionary<string, object?>
{
    public Kosul() : base(StringComparer.OrdinalIgnoreCase) { }
}

/// <summary>Kaydı ya da silmeyi engelleyen, kullanıcıya gösterilen kural hatası.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Kayıt seçenekleri: sessiz kayıt denetim izine yazılmaz.</summary>
public sealed class KaydetSecenek
{
    public bool Sessiz { get; init; }
    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
}

/// <summary>Yetki ve liste koşuluyla süzülen liste isteği; Adet 0 ise hepsi.</summary>
public sealed class ListeIstegi
{
    public int Adet { get; set; }
    public string? Arama { get; set; }
    public Kosul? Kosul { get; set; }
}

public sealed class ListeSonucu
{
    public List<Kayit> Kayitlar { get; } = [];
    /// <summary>Kayıt kimliğine göre satır rengi (SatirRengi kancası).</summary>
    public Dictionary<long, string> Renkler { get; } = [];
}
