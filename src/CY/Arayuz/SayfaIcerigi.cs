using System.Windows;

namespace CY.Arayuz;

/// <summary>Başlıklı sayfa: içerik, alt başlık ve başlık çubuğu düğmeleri.</summary>
public sealed class SayfaIcerigi(UIElement icerik, string baslik)
{
    public UIElement Icerik { get; } = icerik;
    public string Baslik { get; } = baslik;
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = [];
}
