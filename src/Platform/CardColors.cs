/*
 * Stores the capture-card background colour in settings as a #RRGGBB string, where an empty or
 * unparseable value means the fixed dark default, and publishes matching brushes into the
 * application resources. SetCard writes the value, then Apply rebuilds the card, text and muted
 * brushes, picking dark or light text from the card's brightness, and only then does Changed fire.
 * Collection colours are kept in album settings under a key built from the collection id and raise
 * the same event, but they do not touch the resources.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ZalvoDor.Services;

/// <summary>
/// สีพื้นหลังการ์ด — ไม่เกี่ยวกับสีโน้ต
/// ค่าเริ่มต้น (default) = สีเข้มคงที่ สีข้อความสลับอ่อน/เข้มให้อ่านออกเอง
/// </summary>
internal static class CardColors
{
    /// <summary>สี "ค่าเริ่มต้น (default)"</summary>
    public static readonly Color DefaultCard = Color.FromRgb(0x14, 0x14, 0x14);

    public static event Action? Changed;

    /// <summary>สีการ์ด (default = สีสแตติก ไม่ตาม resource ธีม — กันสีค้างตอนสลับสว่าง/มืด)</summary>
    public static Color Card => Parse(Settings.Get("CardColor")) ?? DefaultCard;
    /// <summary>
    /// Any stored value that Parse rejects also counts as default, not just an empty one.
    /// </summary>
    public static bool CardIsDefault => Parse(Settings.Get("CardColor")) == null;

    /// <summary>
    /// สีจริงของแถบ (chip ใต้การ์ด) ตอน default = สีแถบปกติของธีม ("ContentPaneBrush")
    /// สีบันทึกของการ์ด = สีที่คุณเลือก — คนละชั้น คนละสี
    /// </summary>
    public static Color StripCard() =>
        CardIsDefault
            ? ((Application.Current?.TryFindResource("ContentPaneBrush") as SolidColorBrush)?.Color
               ?? Color.FromRgb(0x3A, 0x3A, 0x3A))
            : Card;

    public static void SetCard(Color? color)
    {
        // Null is stored as an empty string. Apply runs before Changed so that handlers already
        // see the new brushes.
        Settings.Set("CardColor", color == null ? "" : Hex(color.Value));
        Apply();
        Changed?.Invoke();
    }

    /// <summary>สีของอัลบั้ม — null ถ้าไม่ได้เลือก หรือ id ไม่มี (ใหม่)</summary>
    public static Color? Collection(long? id) =>
        id is > 0
            ? Parse(CaptureLibrary.GetAlbumSetting("CollectionColor."
                + id.Value.ToString(CultureInfo.InvariantCulture)))
            : null;

    /// <summary>
    /// expectedSession is handed unchanged to SetAlbumSetting; an empty string clears the
    /// collection's colour, which Collection then reads back as null.
    /// </summary>
    public static void SetCollection(long id, Color? color, long? expectedSession = null)
    {
        CaptureLibrary.SetAlbumSetting(
            "CollectionColor." + id.ToString(CultureInfo.InvariantCulture),
            color == null ? "" : Hex(color.Value), expectedSession);
        Changed?.Invoke();
    }

    /// <summary>สีพื้น + สีข้อความ/จาง สลับเอง</summary>
    public static void Apply()
    {
        var app = Application.Current;
        if (app == null) return;
        var c = Card;
        var light = IsLight(c);
        app.Resources["CaptureCardBrush"] = Frozen(c);
        app.Resources["CaptureCardTextBrush"] = Frozen(light
            ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Color.FromRgb(0xEA, 0xEA, 0xEA));
        app.Resources["CaptureCardMutedBrush"] = Frozen(light
            ? Color.FromRgb(0x5A, 0x5A, 0x5A) : Color.FromRgb(0x9A, 0x9A, 0x9A));
    }

    /// <summary>
    /// Weighted luma with Rec. 601 weights. For the default 0x14 the value is 20, which is not
    /// above 150, so the card counts as dark and gets the light #EAEAEA text; white gives 255 and
    /// gets dark text.
    /// </summary>
    public static bool IsLight(Color c) =>
        c.R * 0.299 + c.G * 0.587 + c.B * 0.114 > 150;

    /// <summary>
    /// A frozen brush cannot be changed and can be shared across threads.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Alpha is dropped, so a stored colour parses back as fully opaque.
    /// </summary>
    private static string Hex(Color c) =>
        "#" + c.R.ToString("X2", CultureInfo.InvariantCulture)
            + c.G.ToString("X2", CultureInfo.InvariantCulture)
            + c.B.ToString("X2", CultureInfo.InvariantCulture);

    /// <summary>
    /// ColorConverter also accepts named colours and #ARGB forms. Any exception it throws becomes
    /// null, the same as a missing value.
    /// </summary>
    private static Color? Parse(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return null; }
    }
}
