/*
 * Builds record-editing forms. AlanGirdileri turns each field into a Girdi: an input control plus
 * a reader delegate, chosen by field type. KayitFormu builds Girdi lists for the main record and
 * for each line-item row, and its Oku and KalemleriOku read them back, throwing Hata at the first
 * empty required field. Ciz renders an existing record with action, document, save and delete
 * buttons. YeniPencere shows a modal dialog that stays open until the save succeeds. Successful
 * saves and deletes are announced through KayitIslemleri.Duyur.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Bir alanın girdisi: kutu, formdaki genişliği ve değeri okuyan işlev (salt okunurda null).</summary>
internal sealed record Girdi(Alan Alan, UIElement Oge, AlanGenisligi Genislik, Func<object?>? Oku);

/// <summary>Alan türüne göre girdi üretir; bağlantı ve kullanıcı seçeneklerini form boyunca önbellekte tutar.</summary>
internal sealed class AlanGirdileri(Uygulama app)
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Option lists are keyed by target entity, with "" for users. They live as long as this
    /// instance, so every row of one form shares them.
    /// </summary>
    private readonly Dictionary<string, List<SecimOgesi>> _secenekler = [];

    /// <summary>varlik null ise (ayarlar) salt okunur değer olduğu gibi gösterilir; etiketsiz girdi kalem satırı içindir.</summary>
    public Girdi Yap(string? varlik, Alan a, object? d, bool etiketli = true)
    {
        // Zorunluluk yıldızını zorunlu bayrağı alan girdiler kendisi ekler.
        var ad = etiketli ? a.Baslik : null;
        // A required field labelled "Tutar" gets "Tutar *"; unlabelled row inputs get no label.
        var e = etiketli && a.Zorunlu ? ad + " *" : ad;
        var m = Cevir.Metin(d);
        // Long text spans all 12 grid columns; every other type takes 6.
        var g = a.Tur == "uzun_metin" ? AlanGenisligi.Tam : AlanGenisligi.Yarim;
        // An empty value becomes null rather than zero, so numeric boxes start blank.
        decimal? sayi = Cevir.Bos(d) ? null : Cevir.Ondalik(d);
        // Virtual and numbering fields get a null reader, so Oku skips them and they are never
        // written back. Without an entity, the raw text is shown.
        if (a.Sanal || a.Tur == "numara")
        {
            var x = Ui.Metin(e, varlik == null ? m : AnaPencere.Goster(app, varlik, a, d, []));
            x.Kutu.IsReadOnly = true;
            return new(a, x, g, null);
        }
        switch (a.Tur)
        {
            case "uzun_metin":
            {
                var x = Ui.UzunMetin(e, m);
                // Whitespace-only input reads as null, so the required check treats it as empty.
                return new(a, x, g, () => Metin(x.Deger));
            }
            case "tarih":
            {
                var x = Ui.Tarih(ad, Cevir.Tarih(d), a.Zorunlu);
                // The date is stored as an invariant yyyy-MM-dd string, or null when no day is
                // chosen.
                return new(a, x, g, () => x.Deger?.ToString("yyyy-MM-dd", Inv));
            }
            case "tarih_saat":
            {
                var t = Ui.Tarih(ad, Cevir.Tarih(d), a.Zorunlu);
                var s = Ui.Metin(etiketli ? "Saat" : null, Cevir.Tarih(d)?.ToString("HH:mm", Inv), "SS:dd");
                // Saniyesi olan saklı değer, gün ve dakika değişmedikçe olduğu gibi kalır.
                string? Oku()
                {
                    // Without a day the whole value is null and any typed time is ignored.
                    if (t.Deger is not { } gun) return null;
                    var yeni = gun.ToString("yyyy-MM-dd", Inv) + " " + (SaatCoz(a, s.Deger) ?? "00:00");
                    // If the stored text begins with the same day and HH:mm, it is returned
                    // unchanged so its seconds survive. Otherwise ":00" is appended, and an empty
                    // time becomes 00:00.
                    return m.StartsWith(yeni, StringComparison.Ordinal) ? m : yeni + ":00";
                }
                // The date box takes two thirds of the row and the time box one third.
                return new(a, Ui.Kolonlar((t, 2), (s, 1)), g, Oku);
            }
            case "saat":
            {
                var x = Ui.Metin(e, m, "SS:dd");
                // An unparseable time throws Hata from the reader, which aborts reading the form.
                return new(a, x, g, () => SaatCoz(a, x.Deger));
            }
            case "tam" or "ondalik" or "yuzde":
            {
                // Percent allows 0 to 100 with two decimals and a % suffix; "tam" shows no
                // decimals.
                var x = a.Tur == "yuzde" ? Ui.Sayi(e, sayi, 2, "%", 0, 100) : Ui.Sayi(e, sayi, a.Tur == "tam" ? 0 : 2);
                // For "tam" the value is cast to long? so it is stored as an integer.
                return new(a, x, g, () => a.Tur == "tam" ? (object?)(long?)x.Deger : x.Deger);
            }
            case "para":
            {
                var x = Ui.Para(ad, sayi, a.Zorunlu);
                return new(a, x, g, () => x.Deger);
            }
            case "onay":
            {
                var x = Ui.OnayKutusu(ad, Cevir.Bool(d));
                return new(a, x, g, () => x.Deger ? 1L : 0L);
            }
            case "secim":
            {
                // Bosla adds an empty "—" option only for optional fields.
                var x = Ui.Secim(e, Bosla(a, a.Secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value))), m);
                return new(a, x, g, () => Metin(x.SeciliDeger));
            }
            case "kullanici":
            {
                var x = Ui.Secim(e, Bosla(a, Secenekler("")), m);
                // The empty option, or any non-numeric value, reads as null instead of an id.
                return new(a, x, g, () => Id(x.SeciliDeger));
            }
            // A link field without a target falls through to the plain text input.
            case "baglanti" when a.Hedef != null:
            {
                // Görme yetkisi olmayan saklı değer de seçenekte kalır.
                var l = Secenekler(a.Hedef);
                // A stored id missing from the visible list is prepended with its display name, so
                // saving keeps it. The collection expression builds a new list, so the cached list
                // stays unchanged.
                if (Cevir.TamVeyaNull(d) is { } i && l.All(o => o.Deger != m)) l = [new(m, app.GorunumAdi(a.Hedef, i)), .. l];
                var x = Ui.AramaliSecim(ad, l, m, "Aramak için yazın…", a.Zorunlu);
                return new(a, x, g, () => Id(x.SeciliDeger));
            }
            default:
            {
                var x = Ui.Metin(e, m);
                return new(a, x, g, () => Metin(x.Deger));
            }
        }
    }

    private static string? Metin(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// The selected value becomes an integer id only when it is numeric.
    /// </summary>
    private static object? Id(string? s) => Cevir.SayisalMi(s) ? Cevir.Tam(s) : null;
    private static IEnumerable<SecimOgesi> Bosla(Alan a, IEnumerable<SecimOgesi> l) => a.Zorunlu ? l : l.Prepend(new SecimOgesi("", "—"));

    /// <summary>"22:30" ya da "7:05" → "HH:mm"; boş → null; geçersiz → Hata.</summary>
    private static string? SaatCoz(Alan a, string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // "7:05" gives "07:05". "1.02:00" parses as one day and two hours, fails the under-one-day
        // range check, and throws Hata.
        return TimeSpan.TryParse(s.Trim(), Inv, out var t) && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1)
            ? t.ToString(@"hh\:mm", Inv) : throw new Hata(a.Baslik + ": saati SS:dd biçiminde yazın (ör. 22:30).");
    }

    /// <summary>Kullanıcılar ("") ya da hedef kayıtları görünüm adlarıyla: hedefi okuyabilen kullanıcıya ListeKosul'uyla
    /// (veli yalnız kendi öğrencisini görür), okuyamayana bütün adlar (güvenlik ziyaret edilen öğrenciyi seçer).</summary>
    private List<SecimOgesi> Secenekler(string hedef)
    {
        if (_secenekler.TryGetValue(hedef, out var l)) return l;
        // Users are labelled with ad_soyad. For other targets, a user with read permission gets
        // the engine's list query; anyone else gets every record, in the entity's sort order.
        l = hedef == ""
            ? app.Kullanicilar().Select(u => new SecimOgesi(u.Id.ToString(Inv), u.Metin("ad_soyad"))).ToList()
            : (app.Kimlik.Izin(hedef, "oku") ? app.Motor.ListeSorgula(hedef, new ListeIstegi()).Kayitlar : app.Listele(hedef, new Kosul(), app.Varlik(hedef).Siralama))
                .Select(k => new SecimOgesi(k.Id.ToString(Inv), app.GorunumAdi(hedef, k.Id))).ToList();
        // The list is stored before it is returned, so later calls with the same target skip the
        // queries.
        return _secenekler[hedef] = l;
    }
}

/// <summary>Kayıt formu: alanlar, kalem satırları; ana pencerede kayıt ekranı ya da yeni kayıt penceresi.</summary>
internal sealed class KayitFormu
{
    /// <summary>
    /// _k is the loaded record, or for a new record the defaults merged with the pre-filled values.
    /// </summary>
    private readonly Kayit _k;
    private readonly bool _yeni;
    private readonly List<Girdi> _girdiler;
    /// <summary>
    /// Each row keeps its source record, its inputs and its UI element; the element is the identity
    /// used for deletion.
    /// </summary>
    private readonly List<(Kayit Asil, List<Girdi> Girdiler, UIElement Oge)> _satirlar = [];

    private KayitFormu(Uygulama app, string varlik, Kayit k, bool yeni, IEnumerable<Kayit> kalemler)
    {
        var v = app.Varlik(varlik);
        _k = k;
        _yeni = yeni;
        var girdiler = new AlanGirdileri(app);
        // A new record omits virtual and numbering fields; an existing record shows them
        // read-only.
        _girdiler = v.Alanlar.Values.Where(a => !(yeni && (a.Sanal || a.Tur == "numara"))).Select(a => girdiler.Yap(varlik, a, k[a.Ad])).ToList();
        Form = Ui.Form(_girdiler.Select(g => (g.Oge, g.Genislik)).ToArray());
        // An entity without items leaves KalemKarti null, which KalemleriOku reports as "do not
        // touch items".
        if (v.Kalem is not { } kt) return;

        var kv = app.Varlik(kt.Varlik);
        // The key field that links a line item to its parent is left out, along with read-only
        // kinds.
        var alanlar = kv.Alanlar.Values.Where(a => a.Ad != kt.Anahtar && !a.Sanal && a.Tur != "numara").ToList();
        var panel = Ui.Dikey(6);
        void SatirEkle(Kayit c)
        {
            var g = alanlar.Select(a => girdiler.Yap(kv.Ad, a, c[a.Ad], false)).ToList();
            UIElement? oge = null;
            // oge is assigned after the button is created. The closure reads it at click time and
            // removes that exact row from both _satirlar and the panel.
            var sil = Ui.Buton("Sil", "hayalet", "sil", () => { _satirlar.RemoveAll(s => s.Oge == oge); panel.Children.Remove(oge); });
            // Inputs share the row width equally, and the delete button takes a 0.4 weight.
            oge = Ui.Kolonlar([.. g.Select(x => (x.Oge, 1.0)), (sil, 0.4)]);
            _satirlar.Add((c, g, oge));
            panel.Children.Add(oge);
        }
        foreach (var c in kalemler) SatirEkle(c);
        // The header row uses the same weights and an empty Border for the delete column, so
        // headings line up. "Satır ekle" adds a row filled with the item entity's defaults.
        KalemKarti = Ui.Kart(Ui.Dikey(8,
            Ui.Kolonlar([.. alanlar.Select(a => ((UIElement)Ui.Kalin(a.Baslik + (a.Zorunlu ? " *" : "")), 1.0)), (new Border(), 0.4)]),
            panel,
            Ui.Buton("Satır ekle", "ikincil", "ekle", () => SatirEkle(app.Varsayilanlar(kv)))), kv.Baslik);
    }

    public FrameworkElement Form { get; }
    public FrameworkElement? KalemKarti { get; }

    /// <summary>Girdilerden kayıt: yenide varsayılan ve ön değerler de gider; zorunlu boş alan Hata verir.</summary>
    public Kayit Oku()
    {
        // A new record starts from a copy of _k, so pre-filled and default values without an
        // editable input are still saved. An existing record sends only the editable fields.
        var k = _yeni ? _k.Kopya() : new Kayit();
        // Read-only inputs have no reader and are skipped.
        foreach (var g in _girdiler) if (g.Oku != null) k[g.Alan.Ad] = Deger(g, "");
        return k;
    }

    /// <summary>Kalem satırları (kalemsiz varlıkta null: kalemlere dokunulmaz).</summary>
    public List<Kayit>? KalemleriOku() => KalemKarti == null ? null : _satirlar.Select((s, i) =>
    {
        // Copying the source row keeps its id and any field without an input.
        var c = s.Asil.Kopya();
        // Errors name the 1-based row, e.g. "2. satır: Tutar boş bırakılamaz."
        foreach (var g in s.Girdiler) c[g.Alan.Ad] = Deger(g, (i + 1) + ". satır: ");
        return c;
    }).ToList();

    private static object? Deger(Girdi g, string onek)
    {
        // Callers pass only inputs with a reader: Oku filters them, and row inputs exclude
        // read-only kinds.
        var d = g.Oku!();
        return g.Alan.Zorunlu && Cevir.Bos(d) ? throw new Hata(onek + g.Alan.Baslik + " boş bırakılamaz.") : d;
    }

    /// <summary>Ana pencerede kayıt ekranı: işlem ve belge düğmeleri, form, kalemler, DetayEk panelleri;
    /// yazma izniyle Kaydet ve Sil.</summary>
    internal static object Ciz(Uygulama app, string varlik, long id)
    {
        var v = app.Varlik(varlik);
        // A missing record and a forbidden one give the same warning.
        if (!app.Motor.ErisimVar(varlik, id) || app.Bul(varlik, id) is not { } k)
            return Ui.Uyari("Bu kayıt yok ya da görme yetkiniz yok.", "uyari");
        var f = new KayitFormu(app, varlik, k, false, app.Kalemler(varlik, id));
        var yazar = app.Kimlik.Izin(varlik, "yaz");
        var ad = app.GorunumAdi(varlik, id);

        var dugmeler = new WrapPanel();
        // The index is used because action conditions are keyed by (entity, index). An action
        // without a condition is always shown.
        for (var i = 0; i < v.Islemler.Count; i++)
        {
            var islem = v.Islemler[i];
            if (!app.Davranis.IslemKosullari.TryGetValue((varlik, i), out var kosul) || kosul(k, app))
                dugmeler.Children.Add(Ui.Buton(islem.Baslik, "ikincil", islem.Ikon,
                    () => Gezgin.Sayfa(islem.Sayfa, new { v = varlik, id })));
        }
        // Each printable document gets a button that opens the print window.
        foreach (var b in BelgeServisi.Belgeler(app, varlik, k))
            dugmeler.Children.Add(Ui.Buton(b.Baslik, "hayalet", "yazdir", () => Gezgin.Yazdir(varlik, id, b.Kod)));
        // A right and bottom margin spaces buttons as the WrapPanel wraps.
        foreach (FrameworkElement d in dugmeler.Children) d.Margin = new Thickness(0, 0, 8, 8);

        var sol = Ui.Dikey(16, Ui.Kart(f.Form, v.Tekil + " bilgileri"));
        if (f.KalemKarti != null) sol.Children.Add(f.KalemKarti);
        // Without write permission the whole form and item card are disabled and act as read-only.
        sol.IsEnabled = yazar;
        // Each extra panel is built through AnaPencere.Guvenli and Oge. Results that are not a
        // UIElement are dropped, and the rest are wrapped in cards.
        var ekler = app.Davranis.DetayEkleri.TryGetValue(varlik, out var l)
            ? l.Select(fn => AnaPencere.Oge(AnaPencere.Guvenli(() => fn(k, app)))).OfType<UIElement>().Select(e => (UIElement)Ui.Kart(e)).ToArray() : [];
        // With extras present, the form and the extras split the width 1.4 to 1.
        UIElement govde = ekler.Length == 0 ? sol : Ui.Kolonlar((sol, 1.4), (Ui.Dikey(16, ekler), 1));
        // The title becomes "Tekil — ad" only when the display name is non-empty. The button row
        // appears only when there is at least one button.
        var s = new SayfaIcerigi(dugmeler.Children.Count == 0 ? govde : Ui.Dikey(8, dugmeler, govde), v.Tekil + (ad.Length > 0 ? " — " + ad : ""));
        // Read-only users get no Kaydet or Sil actions.
        if (!yazar) return s;

        s.Aksiyonlar.Add(Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            // f.Oku and KalemleriOku throw Hata for empty required fields. Dene shows the error
            // and returns false, so no success message appears.
            if (!KayitIslemleri.Dene(app, () => app.Kaydet(varlik, f.Oku(), id, f.KalemleriOku()))) return;
            app.Bildir("basari", v.Tekil + " kaydedildi.");
            KayitIslemleri.Duyur(varlik, id);
        }));
        s.Aksiyonlar.Add(Ui.Buton("Sil", "tehlike", "sil", () =>
        {
            if (!Ileti.Sor(v.Tekil + " kaydı silinecek: " + ad + ". Bu işlem geri alınamaz.", "Kaydı sil", "Sil", "Vazgeç")) return;
            if (!KayitIslemleri.Dene(app, () => app.Sil(varlik, id))) return;
            app.Bildir("basari", v.Tekil + " silindi.");
            // Navigation leaves the deleted record before the change is announced.
            Gezgin.Geri(varlik);
            KayitIslemleri.Duyur(varlik, id);
        }));
        return s;
    }

    /// <summary>Ön değerli yeni kayıt penceresi; kaydedilirse kimlik, vazgeçilirse null.</summary>
    internal static long? YeniPencere(Uygulama app, string varlik, Dictionary<string, object?> onDegerler)
    {
        var v = app.Varlik(varlik);
        // Pre-filled values override the defaults, field by field.
        var k = app.Varsayilanlar(v);
        foreach (var (ad, d) in onDegerler) k[ad] = d;
        var f = new KayitFormu(app, varlik, k, true, []);
        long? id = null;
        // The save runs inside the confirm callback. A Hata keeps the dialog open for correction.
        // The dialog is 980 wide with an item card and 760 without.
        if (!Ileti.Diyalog("Yeni " + Tr.TrKucuk(v.Tekil), f.KalemKarti == null ? f.Form : Ui.Dikey(16, f.Form, f.KalemKarti), "Kaydet", "Vazgeç",
                () => KayitIslemleri.Dene(app, () => id = app.Kaydet(varlik, f.Oku(), null, f.KalemleriOku())), f.KalemKarti == null ? 760 : 980))
            return null;
        // id is set whenever the dialog returns true, because confirmation passes only after a
        // successful save.
        KayitIslemleri.Duyur(varlik, id ?? 0);
        return id;
    }
}
