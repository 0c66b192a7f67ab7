using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using ZalvoDor.Services;

namespace ZalvoDor.Editor;

internal sealed partial class EditorCanvas
{
    /// <summary>What a screen reader hears for the picture: the crop or region rectangle while one is shown.</summary>
    internal string AutomationName => _pending is { } r
        ? Format(_regionDone is null ? "Str_Editor_CropName" : "Str_Editor_RegionName", r.Width, r.Height, r.X, r.Y)
        : AutomationProperties.GetName(this) is { Length: > 0 } name ? name : LocaleManager.Loc("Str_Editor_Name");

    internal string AutomationHelp => LocaleManager.Loc(_regionDone is not null ? "Str_Editor_RegionHelp"
        : _tool == ToolKind.Crop || _pending is not null ? "Str_Editor_CropHelp" : "Str_Editor_Help");

    /// <summary>A mark's spoken name: its kind, its words or number, and where it is in image pixels.</summary>
    internal static string Describe(Annotation mark)
    {
        Rect b = mark.Bounds;
        return mark switch
        {
            ShapeAnnotation { Kind: ShapeKind.Arrow or ShapeKind.Line } s => Format(s.Kind == ShapeKind.Arrow ? "Str_Mark_Arrow" : "Str_Mark_Line",
                Math.Round(s.A.X), Math.Round(s.A.Y), Math.Round(s.B.X), Math.Round(s.B.Y)),
            ShapeAnnotation s => Format(s.Kind switch
            {
                ShapeKind.Redact => "Str_Mark_Redact",
                ShapeKind.Ellipse => "Str_Mark_Ellipse",
                _ => "Str_Mark_Rectangle",
            }, Math.Round(s.Box.Width), Math.Round(s.Box.Height), Math.Round(s.Box.X), Math.Round(s.Box.Y)),
            StepAnnotation step => Format("Str_Mark_Step", step.Number, Math.Round(step.Center.X), Math.Round(step.Center.Y)),
            TextAnnotation text => Format("Str_Mark_Text", text.Text, Math.Round(text.Origin.X), Math.Round(text.Origin.Y)),
            CalloutAnnotation callout => Format("Str_Mark_Callout", callout.Text, Math.Round(callout.Tip.X), Math.Round(callout.Tip.Y)),
            StrokeAnnotation stroke => Format(stroke.Highlighter ? "Str_Mark_Highlighter" : "Str_Mark_Pen",
                Math.Round(b.Width), Math.Round(b.Height), Math.Round(b.X), Math.Round(b.Y)),
            _ => Format("Str_Mark_Picture", Math.Round(b.Width), Math.Round(b.Height), Math.Round(b.X), Math.Round(b.Y)),
        };
    }

    /// <summary>An image rectangle in screen pixels; empty while the canvas is not on screen.</summary>
    internal Rect ScreenRect(Rect image)
    {
        if (PresentationSource.FromVisual(this) is null || image.IsEmpty) return Rect.Empty;
        return new Rect(PointToScreen(ToDips(image.TopLeft)), PointToScreen(ToDips(image.BottomRight)));
    }

    /// <summary>Moves a mark so its bounds start at a screen point, on whole image pixels, as one undo step.</summary>
    internal Annotation MoveMarkTo(Annotation mark, Point screen)
    {
        if (PresentationSource.FromVisual(this) is null) return mark;
        Point dips = PointFromScreen(screen);
        Rect b = mark.Bounds;
        var by = new Vector(Math.Round(dips.X / Scale - b.X), Math.Round(dips.Y / Scale - b.Y));
        return Change([mark], m => m.Offset(by)).FirstOrDefault() ?? mark;
    }

    /// <summary>Resizes a mark so its bounds measure the given screen pixels, as one undo step.</summary>
    internal Annotation ResizeMarkTo(Annotation mark, double width, double height)
    {
        double perPixel = ScreenPixelsPerImagePixel;
        if (perPixel <= 0) return mark;
        Rect b = mark.Bounds;
        var by = new Vector(Math.Round(width / perPixel) - b.Width, Math.Round(height / perPixel) - b.Height);
        return Change([mark], m => m.Resize(by)).FirstOrDefault() ?? mark;
    }

    private static string Format(string key, params object[] values) =>
        string.Format(CultureInfo.CurrentCulture, LocaleManager.Loc(key), values);
}
