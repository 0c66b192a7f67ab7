using System.Windows;
using System.Windows.Media.Animation;

namespace ZalvoDor.Controls;

/// Small shared animations.
internal static class Anim
{
    /// Opacity 0 to 1 in 150 ms, easing out; the element keeps full opacity afterwards.
    public static void FadeIn(UIElement element)
    {
        element.Opacity = 1;
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop,
        });
    }
}
