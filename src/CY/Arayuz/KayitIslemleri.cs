using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kayıt işlemlerini hata iletisiyle çalıştırır ve değişiklikleri açık ekranlara duyurur.</summary>
public static class KayitIslemleri
{
    /// <summary>(varlık, kayıt kimliği; 0 = birden çok/bilinmiyor) değişti.</summary>
    public static event Action<string, long>? Degisti;

    /// <summary>İşlemi çalıştırır; Hata'da iletisini gösterip false döner. Başka istisnalar programın
    /// hata işleyicisine gider (gösterilir).</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Hata h)
        {
            Ileti.HataGoster(h.Message);
            return false;
        }
    }

    public static void Duyur(string varlik, long id = 0) => Degisti?.Invoke(varlik, id);
}
