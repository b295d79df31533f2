namespace CY.Arayuz;

/// <summary>Tablo sütunu: başlık, sağa hizalı mı, GridLength biçiminde genişlik ("*", "1.5*", "Auto", "110"),
/// en küçük genişlik ve uzun metnin "…" ile kırpılıp kırpılmayacağı. "Tutar:sag" metni sağa hizalı "Tutar"dır.</summary>
public sealed record TabloSutunu(string Baslik, bool Sag = false, string Genislik = "*", double MinGenislik = 0, bool Kirp = true)
{
    public static implicit operator TabloSutunu(string baslik) =>
        baslik.EndsWith(":sag", StringComparison.Ordinal) ? new(baslik[..^4], true) : new(baslik);
}

/// <summary>Seçim kutusunun bir seçeneği.</summary>
public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>Form alanının 12 sütunluk ızgaradaki genişliği.</summary>
public enum AlanGenisligi
{
    Orta = 4,
    Yarim = 6,
    Genis = 8,
    Tam = 12,
}
