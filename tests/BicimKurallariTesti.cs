/*
 * Tests the Tr display formatting, the Cevir conversions, Alan.TarihCoz and Kayit merging with
 * fixed inputs. Displayed values use comma decimals and dot thousands separators, while the stored
 * text that Cevir produces uses dot decimals.
 */
using System.Globalization;
using CY.Veri;
using Xunit;

namespace YurtPusula.Testler;

/// <summary>Belgelerin ve ekranların dayandığı biçim ve çevirme kuralları.</summary>
public class BicimKurallariTesti
{
    /// <summary>
    /// Parsing with the invariant culture keeps the dotted test inputs independent of the culture
    /// of the machine running the tests.
    /// </summary>
    private static decimal D(string s) => decimal.Parse(s, CultureInfo.InvariantCulture);

    [Fact]
    public void ParaBicim()
    {
        // The double and string overloads both add the lira sign, and a null currency leaves it
        // out. 1234567.891 is shown with two decimals.
        Assert.Equal("6.930,91 ₺", Tr.ParaBicim(6930.91));
        Assert.Equal("95.300,00 ₺", Tr.ParaBicim("95300"));
        Assert.Equal("1.234.567,89", Tr.ParaBicim(1234567.891m, null));
    }

    /// <summary>
    /// Trailing zeros are dropped, so 20.00 becomes 20; 12.345 at one digit becomes 12,3; 1234.5 at
    /// zero digits rounds to 1.235.
    /// </summary>
    [Theory]
    [InlineData("20.00", 2, "20")]
    [InlineData("12.345", 1, "12,3")]
    [InlineData("1234.5", 0, "1.235")]
    public void SayiKisa(string sayi, int basamak, string beklenen) => Assert.Equal(beklenen, Tr.SayiKisa(D(sayi), basamak));

    /// <summary>
    /// A date without a time shows 00:00, null gives empty text, and unparseable text is returned
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData("2026-10-01", "01.10.2026", "01.10.2026 00:00")]
    [InlineData("2026-10-01 10:05:00", "01.10.2026", "01.10.2026 10:05")]
    [InlineData(null, "", "")]
    [InlineData("bozuk", "bozuk", "bozuk")]
    public void TarihBicimleri(string? metin, string tarih, string tarihSaat)
    {
        Assert.Equal(tarih, Tr.TarihBicim(metin));
        Assert.Equal(tarihSaat, Tr.TarihSaatBicim(metin));
    }

    /// <summary>
    /// One day before 1 March 2026 is 28 February, because 2026 is not a leap year.
    /// </summary>
    [Fact]
    public void TarihEkle() => Assert.Equal("2026-02-28", Tr.TarihEkle("2026-03-01", -1));

    /// <summary>
    /// A ten-digit number gets a leading zero before grouping, and a number that is too short is
    /// returned as given.
    /// </summary>
    [Theory]
    [InlineData("05321234567", "0532 123 45 67")]
    [InlineData("5321234567", "0532 123 45 67")]
    [InlineData("123", "123")]
    [InlineData(null, "")]
    public void TelefonBicim(string? tel, string beklenen) => Assert.Equal(beklenen, Tr.TelefonBicim(tel));

    /// <summary>
    /// The expected texts say "bin" without "bir" before it, and a zero lira part is still spelled
    /// out as "sıfır".
    /// </summary>
    [Theory]
    [InlineData("1500.50", "bin beş yüz Türk lirası elli kuruş")]
    [InlineData("1001000", "bir milyon bin Türk lirası")]
    [InlineData("201101", "iki yüz bir bin yüz bir Türk lirası")]
    [InlineData("0.05", "sıfır Türk lirası beş kuruş")]
    public void Yaziyla(string tutar, string beklenen) => Assert.Equal(beklenen, Tr.Yaziyla(D(tutar)));

    [Fact]
    public void CevirMetinDegismezKulturle()
    {
        Assert.Equal("95300", Cevir.Metin(95300.00m));
        Assert.Equal("6930.91", Cevir.Metin(6930.91));
        Assert.Equal("2026-08-11 10:00:00", Cevir.Metin(new DateTime(2026, 8, 11, 10, 0, 0)));
        Assert.Equal("", Cevir.Metin(DBNull.Value));
        Assert.Equal("1", Cevir.Metin(true));
    }

    [Fact]
    public void CevirSayilar()
    {
        Assert.Equal(6930.91m, Cevir.Ondalik(6930.91));
        Assert.Equal(6930.91m, Cevir.Ondalik("6930.91"));
        // Under the invariant rules, "1,5" does not parse and yields 0; 3.9 truncates to 3.
        Assert.Equal(0m, Cevir.Ondalik("1,5"));
        Assert.Equal(0, Cevir.Tam("abc"));
        Assert.Null(Cevir.TamVeyaNull(""));
        Assert.Equal(3, Cevir.TamVeyaNull(3.9));
        Assert.True(Cevir.SayisalMi("450.5"));
        Assert.False(Cevir.SayisalMi("12a"));
        Assert.False(Cevir.SayisalMi(null));
    }

    /// <summary>
    /// Bos treats whitespace and DBNull as empty, while NullVeyaBos does not count whitespace as
    /// empty. Neither treats 0 as empty.
    /// </summary>
    [Fact]
    public void BosVeNullVeyaBos()
    {
        Assert.False(Cevir.Bos(0));
        Assert.False(Cevir.NullVeyaBos(0));
        Assert.True(Cevir.Bos(" "));
        Assert.False(Cevir.NullVeyaBos(" "));
        Assert.True(Cevir.Bos(DBNull.Value));
        Assert.True(Cevir.NullVeyaBos(""));
    }

    /// <summary>
    /// Both the ISO form, with an optional time, and the dotted day-first form are accepted, and an
    /// impossible day such as 31 February gives null.
    /// </summary>
    [Theory]
    [InlineData("2026-10-01", "2026-10-01")]
    [InlineData("2026-10-01 10:00:00", "2026-10-01")]
    [InlineData("01.10.2026", "2026-10-01")]
    [InlineData("31.02.2026", null)]
    [InlineData("", null)]
    public void TarihCoz(string metin, string? beklenen) => Assert.Equal(beklenen, Alan.TarihCoz(metin));

    [Fact]
    public void KayitKismiGuncellemeBirlestirir()
    {
        // Kopya leaves temel unchanged. Birlestir matches the key "DURUM" to "durum" without
        // regard to case and keeps fields that the update does not name.
        var temel = new Kayit { ["durum"] = "aktif", ["tutar"] = 100m };
        var yeni = temel.Kopya().Birlestir(new Kayit { ["DURUM"] = "ayrildi" });
        Assert.Equal("aktif", temel.Metin("durum"));
        Assert.Equal("ayrildi", yeni.Metin("durum"));
        Assert.Equal(100m, yeni.Ondalik("tutar"));
    }
}
