using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>SQLite erişimi: "?" yer tutucular sırayla bağlanır, adlar ters tırnakla yazılır.</summary>
public sealed partial class Db
{
    private readonly SqliteConnection _baglanti;
    private SqliteTransaction? _islem;
    /// <summary>
    /// The current nesting depth, used to name savepoints.
    /// </summary>
    private int _kayitNoktasi;

    internal Db(SqliteConnection baglanti) => _baglanti = baglanti;

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));
    public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } d ? Cevir.Metin(d) : null;

    public List<long> KolonTam(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var l = new List<long>();
        while (r.Read()) l.Add(Cevir.Tam(Oku(r, 0)));
        return l;
    }

    public Kayit? Satir(string sql, params object?[] p) => Oku(sql, p, 1).FirstOrDefault();
    public List<Kayit> Satirlar(string sql, params object?[] p) => Oku(sql, p, 0);

    /// <summary>Kanca, denetim ve varsayılan olmadan doğrudan id'ye göre UPDATE.</summary>
    public int Guncelle(string tablo, Kayit degerler, long id)
    {
        // id is left out of SET because it is the WHERE key. With no other fields, nothing is run
        // and 0 is returned.
        var alanlar = degerler.Alanlar.Where(a => !a.Equals("id", StringComparison.OrdinalIgnoreCase)).ToList();
        if (alanlar.Count == 0) return 0;
        // Values are in field order, followed by id for the final placeholder.
        var p = alanlar.Select(a => degerler[a]).Append(id).ToArray();
        return Sorgu($"UPDATE {Ad(tablo)} SET {string.Join(", ", alanlar.Select(a => Ad(a) + " = ?"))} WHERE `id` = ?", p);
    }

    public int Sorgu(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return k.ExecuteNonQuery();
    }

    /// <summary>Tek işlem (iç içe çağrılar dıştakine katılır): ya hepsi yazılır ya hiçbiri. İç çağrı kendi
    /// kayıt noktasında geri alınır, istisna aynen yukarı gider.</summary>
    public void Islem(Action islem)
    {
        // The outermost call opens the transaction and commits only if the action completes.
        // Clearing _islem in finally lets the next call start fresh even after a failure.
        if (_islem == null)
        {
            using var t = _baglanti.BeginTransaction();
            _islem = t;
            try { islem(); t.Commit(); }
            catch { t.Rollback(); throw; }
            finally { _islem = null; }
            return;
        }
        // Savepoints are named by depth (n1, n2, …). Decrementing in finally lets sibling nested
        // calls reuse the same name.
        var ad = "n" + (++_kayitNoktasi).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var dis = _islem;
        dis.Save(ad);
        try { islem(); dis.Release(ad); }
        catch { dis.Rollback(ad); dis.Release(ad); throw; }
        finally { _kayitNoktasi--; }
    }

    /// <summary>Doğrulanmış, ters tırnaklı ad.</summary>
    internal static string Ad(string ad) => AdKalibi().IsMatch(ad) ? "`" + ad + "`"
        : throw new ArgumentException("Geçersiz alan adı: " + ad);

    /// <summary>
    /// Only letters, digits and underscores are accepted, not starting with a digit. Anything else
    /// throws before reaching SQL.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex AdKalibi();

    private object? Deger(string sql, object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        // No row or no column gives null.
        return r.Read() && r.FieldCount > 0 ? Oku(r, 0) : null;
    }

    private List<Kayit> Oku(string sql, object?[] p, int adet)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var l = new List<Kayit>();
        // adet 0 reads every row. Satir passes 1, so reading stops after the first row.
        while ((adet == 0 || l.Count < adet) && r.Read())
        {
            var s = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = Oku(r, i);
            l.Add(s);
        }
        return l;
    }

    /// <summary>Tamsayı long, metin string, gerçek sayı decimal, NULL null.</summary>
    private static object? Oku(SqliteDataReader r, int i) => r.IsDBNull(i) ? null
        : r.GetValue(i) is double d ? Convert.ToDecimal(d) : r.GetValue(i);

    /// <summary>Dize ve ad tırnakları dışındaki her "?" sırayla @p0, @p1… olur.</summary>
    private SqliteCommand Komut(string sql, object?[] p)
    {
        var k = _baglanti.CreateCommand();
        // Commands join the open transaction if there is one.
        k.Transaction = _islem;
        var sb = new StringBuilder(sql.Length + 16);
        char tirnak = '\0';
        int n = 0;
        foreach (var c in sql)
        {
            // Characters inside quotes are copied unchanged until the same quote character closes
            // them. So "SELECT '?', ?" binds only one parameter, @p0.
            if (tirnak != '\0') { if (c == tirnak) tirnak = '\0'; }
            else if (c is '\'' or '"' or '`') tirnak = c;
            else if (c == '?') { sb.Append("@p").Append(n++); continue; }
            sb.Append(c);
        }
        k.CommandText = sb.ToString();
        // p[i] is bound to @p{i} in order.
        for (int i = 0; i < p.Length; i++) k.Parameters.AddWithValue("@p" + i, Bagla(p[i]));
        return k;
    }

    /// <summary>bool/tamsayı → integer, decimal → real (okurken decimal'e döner), tarih → değişmez metin.</summary>
    private static object Bagla(object? x) => x switch
    {
        null or DBNull => DBNull.Value,
        bool b => b ? 1L : 0L,
        decimal d => (double)d,
        double or float => Convert.ToDouble(x),
        string s => s,
        byte or sbyte or short or ushort or int or uint or long => Convert.ToInt64(x),
        _ => Cevir.Metin(x),
    };
}
