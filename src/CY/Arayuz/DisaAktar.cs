using System.Windows;
using ClosedXML.Excel;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>PDF ve Excel dışa aktarımı: dosya Yollar.AktarimKlasoru'na yazılır ve açılır.</summary>
public static class DisaAktar
{
    /// <summary>Belgeyi görünmeyen bir WebView2'de çizip PDF'e yazdırır.</summary>
    public static async void Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi)
    {
        var html = belge.Html();
        var web = BelgePenceresi.Tarayici(app);
        var w = new Window
        {
            Content = web, Width = 1000, Height = 1400, Left = -32000, Top = -32000, WindowStyle = WindowStyle.None,
            ShowInTaskbar = false, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual,
        };
        w.Show();
        try
        {
            await BelgePenceresi.Goster(web, html);
            await BelgePenceresi.PdfYaz(app, web, belge.Yatay, dosyaAdi);
        }
        finally
        {
            w.Close();
        }
    }

    /// <summary>Başlık satırı kalın, sayılar sayı olarak kalan .xlsx dosyası.</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<object>> satirlar)
    {
        using var kitap = new XLWorkbook();
        var sayfa = kitap.Worksheets.Add(sayfaAdi);
        var b = basliklar.ToList();
        for (var i = 0; i < b.Count; i++) sayfa.Cell(1, i + 1).Value = b[i];
        sayfa.Row(1).Style.Font.Bold = true;
        var r = 2;
        foreach (var satir in satirlar)
        {
            for (var i = 0; i < satir.Count; i++) sayfa.Cell(r, i + 1).Value = XLCellValue.FromObject(satir[i]);
            r++;
        }
        sayfa.Columns().AdjustToContents();
        sayfa.SheetView.FreezeRows(1);
        Directory.CreateDirectory(app.Yollar.AktarimKlasoru);
        var yol = Path.Combine(app.Yollar.AktarimKlasoru, dosyaAdi + ".xlsx");
        kitap.SaveAs(yol);
        app.Bildir("basari", "Excel dosyası kaydedildi: " + yol);
        Ileti.Baglanti(yol);
    }
}
