namespace CY.Veri;

/// <summary>Demo verisi için rastgele değerler (tek paylaşılan Random).</summary>
public static class Demo
{
    private static readonly Random R = Random.Shared;
    private static readonly string[] Adlar = ["Ahmet", "Mehmet", "Mustafa", "Emre", "Burak", "Can", "Ayşe", "Fatma", "Elif", "Zeynep", "Merve", "Selin"];
    private static readonly string[] Soyadlar = ["Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Aydın", "Öztürk", "Arslan", "Doğan", "Koç", "Kurt"];

    /// <summary>min ile max arasında (ikisi de dahil) tamsayı.</summary>
    public static long Sayi(long min, long max) => R.NextInt64(min, max + 1);

    public static T Sec<T>(T[] secenekler) => secenekler[R.Next(secenekler.Length)];

    /// <summary>Cep telefonu "05XXXXXXXXX".</summary>
    public static string Telefon() => "05" + Sayi(300000000, 599999999);

    /// <summary>Kural hanelerini sağlayan 11 haneli TC kimlik numarası.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        d[0] = R.Next(1, 10);
        for (var i = 1; i < 9; i++) d[i] = R.Next(10);
        d[9] = (((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10 + 10) % 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }

    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);

    /// <summary>Yüzde <paramref name="yuzde"/> olasılıkla doğru.</summary>
    public static bool Olasilik(int yuzde) => R.Next(100) < yuzde;
}
