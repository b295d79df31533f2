using CY.Veri;
using Xunit;

namespace YurtPusula.Testler;

/// <summary>Programın yerleşik konaklama testleri, framework koşucusuyla adıyla koşturulur.</summary>
public sealed class YerlesikTestlerTesti
{
    [Theory]
    [InlineData("Yatağa çakışan ikinci yerleşim ve öğrencinin ikinci açık yerleşimi engellenir")]
    [InlineData("Cinsiyet ve öğrenim düzeyi kuralı yerleşimi ve sözleşmeyi engeller")]
    [InlineData("Kıst ay, azami indirim sınırı ve KDV ile sözleşme ücreti hesaplanır")]
    [InlineData("İmzalanan sözleşme ödeme planı üretir: kuruş farkı son taksitte, depozito ayrı satır")]
    [InlineData("Tahsilat önce depozitoya sonra en eski vadeye dağıtılır; artan avans olur")]
    [InlineData("Fesihte hak edilen ücret, ihbar bedeli ve iade hesaplanır; ödenmemiş taksitler iptal olur")]
    [InlineData("Kardeş indirimi veli telefonu eşleşmesinden önerilir")]
    [InlineData("Toplu yeniden kayıt aynı yatağa yeni tarifeyle taslak sözleşme üretir")]
    public void YerlesikTest(string ad)
    {
        var sonuc = TestKosucu.Calistir(new YurtPusulaSektoru(), ad);
        Assert.True(sonuc.Basarili, sonuc.Mesaj);
    }
}
