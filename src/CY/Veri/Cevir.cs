using System.Globalization;

namespace CY.Veri;

/// <summary>Kayıt değerlerinin değişmez kültürle metne, sayıya, tarihe ve mantıksal değere çevrilmesi.</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] TarihKaliplari = ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "d.M.yyyy"];

    /// <summary>Değişmez metin: null → "", tarih 'yyyy-MM-dd HH:mm:ss', mantıksal "1"/"0", ondalık sondaki sıfırlar olmadan.</summary>
    public static string Metin(object? x) => x switch
    {
        null or DBNull => "",
        string s => s,
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        bool b => b ? "1" : "0",
        decimal d => d.ToString("0.############################", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? "",
    };

    /// <summary>null, DBNull ya da boşluktan ibaret metin; 0 boş değildir.</summary>
    public static bool Bos(object? x) => x is null or DBNull || x is string s && string.IsNullOrWhiteSpace(s);

    /// <summary>null, DBNull ya da ""; 0 boş değildir.</summary>
    public static bool NullVeyaBos(object? x) => x is null or DBNull || x is "";

    public static bool SayisalMi(object? x) => x switch
    {
        string s => decimal.TryParse(s, NumberStyles.Float, Inv, out _),
        bool or null or DBNull => false,
        _ => x is IConvertible c && c.GetTypeCode() is >= TypeCode.SByte and <= TypeCode.Decimal,
    };

    /// <summary>Tamsayı; boş ya da sayısal olmayan → null, ondalıklar kesilir.</summary>
    public static long? TamVeyaNull(object? x) => x switch
    {
        null or DBNull => null,
        bool b => b ? 1 : 0,
        string s => long.TryParse(s, NumberStyles.Integer, Inv, out var l) ? l
            : decimal.TryParse(s, NumberStyles.Float, Inv, out var d) ? (long)decimal.Truncate(d) : null,
        decimal d => (long)decimal.Truncate(d),
        double or float => (long)Math.Truncate(Convert.ToDouble(x, Inv)),
        _ => SayisalMi(x) ? Convert.ToInt64(x, Inv) : null,
    };

    public static long Tam(object? x) => TamVeyaNull(x) ?? 0;

    /// <summary>Ondalık; double kısa gösterimiyle döner (6930.91 → 6930.91m), geçersiz → 0.</summary>
    public static decimal Ondalik(object? x) => x switch
    {
        null or DBNull => 0m,
        bool b => b ? 1m : 0m,
        string s => decimal.TryParse(s, NumberStyles.Float, Inv, out var d) ? d : 0m,
        _ => SayisalMi(x) ? Convert.ToDecimal(x, Inv) : 0m,
    };

    /// <summary>true, 1 ve "1"/"true" doğrudur.</summary>
    public static bool Bool(object? x) => x switch
    {
        bool b => b,
        string s => s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase),
        _ => SayisalMi(x) && Ondalik(x) != 0,
    };

    /// <summary>'yyyy-MM-dd', 'yyyy-MM-dd HH:mm[:ss]' ya da 'd.M.yyyy' metni; boş ya da geçersiz → null.</summary>
    public static DateTime? Tarih(object? x) => x switch
    {
        DateTime t => t,
        string s when DateTime.TryParseExact(s.Trim(), TarihKaliplari, Inv, DateTimeStyles.None, out var t) => t,
        _ => null,
    };
}

public sealed partial class Alan
{
    /// <summary>Tutulan ya da yazılan tarihi 'yyyy-MM-dd' yapar; boş ya da geçersiz → null.</summary>
    public static string? TarihCoz(string? metin) => Cevir.Tarih(metin)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
