namespace CY.Veri;

/// <summary>Programın tek saati: Tr.Bugun ve zaman damgaları buradan okur.</summary>
public static class Saat
{
    public static DateTime Simdi => DateTime.Now;
    public static DateTime Bugun => DateTime.Today;
}
