namespace CY.Veri;

/// <summary>Ürünün adı, sloganı, rengi ve giriş ekranı maddeleri ("ikon|metin").</summary>
public sealed class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "#4338ca";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    public IReadOnlyList<string> GirisMaddeleri { get; init; } = [];
}

/// <summary>Sektör tabanı: marka, demo firma adı ve kanca kayıtları. WPF türü içermez.</summary>
public abstract class Sektor
{
    public abstract Marka Marka { get; }
    public virtual string DemoFirmaAdi => Marka.Ad + " Demo";
    public abstract void Davranislar(Davranis d);
}

/// <summary>Sayfa ve rapor bağlamı: parametreler (büyük/küçük harf duyarsız), "id" ve yeniden çizim.</summary>
public sealed class SayfaBaglami
{
    private readonly Action? _yenile;

    public SayfaBaglami(IDictionary<string, string>? parametreler = null, Action? yenile = null)
    {
        Parametreler = parametreler == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(parametreler, StringComparer.OrdinalIgnoreCase);
        _yenile = yenile;
    }

    public Dictionary<string, string> Parametreler { get; }
    public string? Al(string ad) => Parametreler.TryGetValue(ad, out var d) ? d : null;
    public long? Id => Cevir.TamVeyaNull(Al("id"));
    public void Yenile() => _yenile?.Invoke();
}
