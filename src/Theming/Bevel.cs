using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TorriTor.Theming;

/// A one-pixel bevel under heading text: a dark edge below light text, a light edge below dark text.
internal static class Bevel
{
    public static Effect? For(TextBlock text, double fontSize)
    {
        if (text.Foreground is not SolidColorBrush brush || fontSize <= 0) return null;
        Color c = brush.Color;
        bool light = c.R * 0.299 + c.G * 0.587 + c.B * 0.114 > 128;
        var effect = new DropShadowEffect
        {
            Color = light ? Color.FromRgb((byte)(c.R * 0.25), (byte)(c.G * 0.25), (byte)(c.B * 0.25)) : Colors.White,
            Direction = 270,
            ShadowDepth = Math.Clamp(fontSize / 22, 1, 3),
            BlurRadius = 0,
            Opacity = light ? 0.55 : 0.7,
        };
        effect.Freeze();
        return effect;
    }
}
