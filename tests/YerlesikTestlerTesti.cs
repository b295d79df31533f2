/*
 * Runs each named built-in test of the program through TestKosucu.Calistir as a separate xUnit
 * case, so a failure reports the test's name and the runner's message.
 */
using CY.Veri;
using Xunit;

namespace YurtPusula.Testler;

/// <summary>Programın yerleşik testleri, framework koşucusuyla adıyla koşturulur.</summary>
public sealed class YerlesikTestlerTesti
{
    /// <summary>
    /// Each InlineData string is passed unchanged as the name. Together they cover placement
    /// conflicts, pricing, payment plans, leave, gate and roll call, KBS, damage, discipline,
    /// health consent, parent visibility and card reads.
    /// </summary>
    [Theory]
    [InlineData("Yatağa çakışan ikinci yerleşim ve öğrencinin ikinci açık yerleşimi engellenir")]
    [InlineData("Cinsiyet ve öğrenim düzeyi kuralı yerleşimi ve sözleşmeyi engeller")]
    [InlineData("Kıst ay, azami indirim sınırı ve KDV ile sözleşme ücreti hesaplanır")]
    [InlineData("İmzalanan sözleşme ödeme planı üretir: kuruş farkı son taksitte, depozito ayrı satır")]
    [InlineData("Tahsilat önce depozitoya sonra en eski vadeye dağıtılır; artan avans olur")]
    [InlineData("Fesihte hak edilen ücret, ihbar bedeli ve iade hesaplanır; ödenmemiş taksitler iptal olur")]
    [InlineData("Kardeş indirimi veli telefonu eşleşmesinden önerilir")]
    [InlineData("Toplu yeniden kayıt aynı yatağa yeni tarifeyle taslak sözleşme üretir")]
    [InlineData("Lise öğrencisinde veli onayı olmadan izin onaylanamaz; onay yetkisiz veli reddedilir")]
    [InlineData("Kapanış sonrası giriş ve izinsiz gece çıkışı uyarı üretir; dönüş okutması izni kapatır")]
    [InlineData("Yoklama kapı hareketi ve izinden ön doldurulur; belirsiz satır varken kapanmaz")]
    [InlineData("Kapanan yoklamada yok görünen öğrenci sonradan girince geç geldi olur")]
    [InlineData("KBS son süresi ve uyum yüzdesi hesaplanır; bildirildi işareti zaman damgası alır")]
    [InlineData("Öğrenci kusurlu arıza hasar borcu üretir ve depozito iadesinden düşülür")]
    [InlineData("Disiplin tutanağı veli bildirilmeden kapanmaz; belletmen karar veremez")]
    [InlineData("Sağlık kaydı açık rıza olmadan kaydedilemez; belletmen ve güvenlik sağlık kaydını göremez")]
    [InlineData("Veli rolü yalnızca kendi çocuğunun kayıtlarını görür")]
    [InlineData("Aynı kart 60 saniye içinde ikinci kez okutulamaz; ayrılmış öğrencinin kartı reddedilir")]
    public void YerlesikTest(string ad)
    {
        // Each run gets a fresh YurtPusulaSektoru. When Basarili is false, sonuc.Mesaj becomes the
        // assertion's failure message.
        var sonuc = TestKosucu.Calistir(new YurtPusulaSektoru(), ad);
        Assert.True(sonuc.Basarili, sonuc.Mesaj);
    }
}
