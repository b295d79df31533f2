using CY.Veri;

namespace CY.Arayuz;

/// <summary>Arayüzlü sektör: giriş ekranı metinleri ve ekran senaryoları. WPF türü içermez.</summary>
public abstract class ArayuzSektoru : Sektor
{
    public virtual string GirisBasligi => Marka.Slogan;
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    /// <summary>Canlı veriden açılan ekranlar (Hedef: "s:sayfa" ya da "r:rapor").</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

/// <summary>Adı, hedefi ("s:kod" / "r:kod") ve parametreleriyle bir ekran.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler = null);
