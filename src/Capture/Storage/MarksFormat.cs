/*
 * Turns a capture's annotation list into small versioned JSON text and back. Write maps each mark
 * type to an object tagged by "t", with points as two-number arrays, colours as #AARRGGBB and
 * placed pictures as base64 PNG. Read checks the root and version, then rebuilds each mark through
 * ReadMark. The field helpers throw on a missing or mistyped field, and the catch in Read turns
 * those errors into null, so one bad mark discards the whole list.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoDor.Editor;

namespace ZalvoDor.Services;

/// <summary>
/// The album's text form of a capture's editable marks: <c>{"v":1,"marks":[{"t":"shape",…}]}</c>. Reading is all or
/// nothing: another version, bad JSON, an unknown mark or kind, or a mark missing a field gives null.
/// </summary>
internal static class MarksFormat
{
    /// <summary>
    /// Read accepts only this exact value.
    /// </summary>
    private const int Version = 1;

    public static string Write(IEnumerable<Annotation> items)
    {
        var marks = new JsonArray();
        foreach (var item in items) marks.Add(WriteMark(item));
        return new JsonObject { ["v"] = Version, ["marks"] = marks }.ToJsonString();
    }

    public static IReadOnlyList<Annotation>? Read(string json)
    {
        try
        {
            // The version must read as an int equal to Version, and a missing "marks" array gives
            // null rather than an empty list.
            if (JsonNode.Parse(json) is not JsonObject root || root["v"] is not JsonValue v
                || !v.TryGetValue<int>(out var version) || version != Version || root["marks"] is not JsonArray marks)
                return null;
            var list = new List<Annotation>(marks.Count);
            foreach (var mark in marks)
            {
                // A non-object entry or an unknown "t" ends the read with null instead of skipping
                // that mark.
                if (mark is not JsonObject fields || ReadMark(fields) is not { } item) return null;
                list.Add(item);
            }
            return list;
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException
            or NotSupportedException or ArgumentException or IOException)
        {
            // Conversion and shape errors from the JSON nodes, and the FormatException from the
            // field helpers, all become null here.
            return null;
        }
    }

    /// <summary>
    /// An unknown Annotation type throws NotSupportedException, so Write fails rather than silently
    /// dropping a mark.
    /// </summary>
    private static JsonObject WriteMark(Annotation item) => item switch
    {
        ShapeAnnotation shape => new JsonObject
        {
            ["t"] = "shape", ["kind"] = shape.Kind.ToString(), ["a"] = Pair(shape.A), ["b"] = Pair(shape.B),
            ["color"] = Hex(shape.Color), ["width"] = shape.Width, ["filled"] = shape.Filled
        },
        TextAnnotation text => new JsonObject
        {
            ["t"] = "text", ["origin"] = Pair(text.Origin), ["text"] = text.Text, ["color"] = Hex(text.Color), ["width"] = text.Width
        },
        StepAnnotation step => new JsonObject
        {
            ["t"] = "step", ["center"] = Pair(step.Center), ["number"] = step.Number, ["color"] = Hex(step.Color), ["width"] = step.Width
        },
        StrokeAnnotation stroke => new JsonObject
        {
            ["t"] = "stroke", ["points"] = new JsonArray(stroke.Points.Select(p => (JsonNode)Pair(p)).ToArray()),
            ["color"] = Hex(stroke.Color), ["width"] = stroke.Width, ["highlighter"] = stroke.Highlighter
        },
        ImageAnnotation image => new JsonObject
        {
            ["t"] = "image", ["box"] = new JsonArray(image.Box.X, image.Box.Y, image.Box.Width, image.Box.Height),
            ["png"] = Convert.ToBase64String(ImageOutput.EncodePng(image.Image))
        },
        CalloutAnnotation callout => new JsonObject
        {
            ["t"] = "callout", ["tip"] = Pair(callout.Tip), ["origin"] = Pair(callout.Origin), ["text"] = callout.Text,
            ["color"] = Hex(callout.Color), ["width"] = callout.Width
        },
        _ => throw new NotSupportedException($"The mark {item.GetType().Name} has no stored form.")
    };

    /// <summary>
    /// The cast gives null when "t" is absent, which falls to the default arm; a non-string "t"
    /// throws, and Read catches it.
    /// </summary>
    private static Annotation? ReadMark(JsonObject m) => (string?)m["t"] switch
    {
        "shape" => Kind(m) is { } kind
            ? new ShapeAnnotation(kind, Pt(m["a"]), Pt(m["b"]), Col(m), Num(m["width"]), Flag(m["filled"]))
            : null,
        "text" => new TextAnnotation(Pt(m["origin"]), Str(m["text"]), Col(m), Num(m["width"])),
        "step" => new StepAnnotation(Pt(m["center"]), Need(m["number"]).GetValue<int>(), Col(m), Num(m["width"])),
        "stroke" => new StrokeAnnotation(Need(m["points"]).AsArray().Select(Pt).ToImmutableArray(), Col(m), Num(m["width"]),
            Flag(m["highlighter"])),
        "image" => ReadImage(m),
        "callout" => new CalloutAnnotation(Pt(m["tip"]), Pt(m["origin"]), Str(m["text"]), Col(m), Num(m["width"])),
        _ => null
    };

    private static ImageAnnotation ReadImage(JsonObject m)
    {
        var box = Need(m["box"]).AsArray();
        // The box holds x, y, width and height in the order Write stores them; any other count is
        // refused.
        if (box.Count != 4) throw new FormatException("A placed picture's box needs four numbers.");
        using var stream = new MemoryStream(Convert.FromBase64String(Str(m["png"])));
        // OnLoad decodes fully before the stream is disposed at the end of this method, and
        // freezing lets the picture be used from other threads.
        BitmapSource picture = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        picture.Freeze();
        return new ImageAnnotation(picture, new Rect(Num(box[0]), Num(box[1]), Num(box[2]), Num(box[3])));
    }

    /// <summary>The shape kind by its exact name; numbers and names this version doesn't know are refused.</summary>
    private static ShapeKind? Kind(JsonObject m) =>
        Str(m["kind"]) is var name && Enum.TryParse<ShapeKind>(name, false, out var kind) && Enum.GetName(kind) == name ? kind : null;

    private static JsonArray Pair(Point p) => new(p.X, p.Y);

    private static Point Pt(JsonNode? node)
    {
        var pair = Need(node).AsArray();
        // Exactly two numbers are required; longer arrays are refused as well.
        if (pair.Count != 2) throw new FormatException("A point needs two numbers.");
        return new Point(Num(pair[0]), Num(pair[1]));
    }

    private static double Num(JsonNode? node) => Need(node).GetValue<double>();
    private static bool Flag(JsonNode? node) => Need(node).GetValue<bool>();
    private static string Str(JsonNode? node) => Need(node).GetValue<string>();
    /// <summary>
    /// Every field reader goes through Need, so an absent key becomes a FormatException that Read
    /// turns into null.
    /// </summary>
    private static JsonNode Need(JsonNode? node) => node ?? throw new FormatException("A mark is missing a field.");

    /// <summary>
    /// Opaque red, with A 255, R 255, G 0 and B 0, is written as #FFFF0000.
    /// </summary>
    private static string Hex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    private static Color Col(JsonObject m)
    {
        var hex = Str(m["color"]);
        // The value needs '#' followed by exactly eight hex digits; for example, #80FF0000 gives
        // alpha 128.
        if (hex.Length != 9 || hex[0] != '#' || !uint.TryParse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var argb))
            throw new FormatException("A mark's colour is not #AARRGGBB.");
        // The bytes run from the top down, bits 24 to 31 as alpha and then red, green and blue,
        // the same order Hex writes.
        return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}
