/*
 * Extension helpers for SidebarSide. They classify a side as a strip (top or bottom) or as
 * trailing (right or bottom), cycle to the next side, parse a stored value and build a string key.
 * They also draw a small menu icon: a 1-pixel outline with a 3-pixel bar along the chosen edge,
 * both colored by a binding to the element's own inherited text foreground, so the icon takes the
 * color of the surrounding text.
 */
using TorriTor.Layout;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace ZalvoDor.Shell;

/// <summary>
/// Small helpers for the side a sidebar is docked to.
/// </summary>
internal static class SidebarSides
{
    internal const string SettingName = "SidebarSide";

    /// <summary>Top and bottom sidebars are strips.</summary>
    internal static bool IsStrip(this SidebarSide side) => side is SidebarSide.Top or SidebarSide.Bottom;

    /// <summary>
    /// Right and Bottom count as trailing; Left and Top do not.
    /// </summary>
    internal static bool IsTrailing(this SidebarSide side) => side is SidebarSide.Right or SidebarSide.Bottom;

    /// <summary>
    /// Cycles Left, Right, Top, Bottom and back to Left; any value outside the named four also goes
    /// to Left.
    /// </summary>
    internal static SidebarSide Next(this SidebarSide side) => side switch
    {
        SidebarSide.Left => SidebarSide.Right,
        SidebarSide.Right => SidebarSide.Top,
        SidebarSide.Top => SidebarSide.Bottom,
        _ => SidebarSide.Left,
    };

    /// <summary>
    /// Matching ignores case. IsDefined is needed because TryParse also accepts numeric strings
    /// that map to undefined values. Null, unknown or undefined input falls back to Left.
    /// </summary>
    internal static SidebarSide Parse(string? value)
        => Enum.TryParse(value, true, out SidebarSide side) && Enum.IsDefined(typeof(SidebarSide), side)
            ? side : SidebarSide.Left;

    /// <summary>
    /// For example, Top gives "Str_Sidebar_Top".
    /// </summary>
    internal static string StringKey(this SidebarSide side) => $"Str_Sidebar_{side}";

    /// <summary>Swaps the horizontal and vertical sides of a thickness.</summary>
    internal static Thickness Transpose(Thickness t) => new(t.Top, t.Left, t.Bottom, t.Right);

    /// <summary>
    /// Maps each side to the matching Dock; anything other than Top, Right or Left draws as Bottom.
    /// </summary>
    internal static FrameworkElement MenuIcon(this SidebarSide side)
        => PaneSideIcon(side switch
        {
            SidebarSide.Top => System.Windows.Controls.Dock.Top,
            SidebarSide.Right => System.Windows.Controls.Dock.Right,
            SidebarSide.Left => System.Windows.Controls.Dock.Left,
            _ => System.Windows.Controls.Dock.Bottom,
        });

    /// <summary>
    /// For Dock.Right the bar is 3 wide, has NaN (auto) height, is stretched vertically and is
    /// aligned right; top and bottom bars are 3 high and stretch horizontally.
    /// </summary>
    internal static FrameworkElement PaneSideIcon(Dock side)
    {
        var frame = new Border { BorderThickness = new Thickness(1) };
        frame.SetBinding(Border.BorderBrushProperty, InheritedForeground());
        bool horizontal = side is Dock.Top or Dock.Bottom;
        var pane = new Border
        {
            Width = horizontal ? double.NaN : 3,
            Height = horizontal ? 3 : double.NaN,
            HorizontalAlignment = side == Dock.Right ? System.Windows.HorizontalAlignment.Right
                : side == Dock.Left ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = side == Dock.Bottom ? VerticalAlignment.Bottom
                : side == Dock.Top ? VerticalAlignment.Top : VerticalAlignment.Stretch,
        };
        pane.SetBinding(Border.BackgroundProperty, InheritedForeground());
        return new Grid
        {
            Width = 12,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Children = { frame, pane },
        };
    }

    /// <summary>
    /// A fresh binding is made for each target. RelativeSource.Self reads the element's own
    /// TextElement.Foreground, which inherits from its ancestors.
    /// </summary>
    private static Binding InheritedForeground() => new()
    {
        Path = new PropertyPath(TextElement.ForegroundProperty),
        RelativeSource = RelativeSource.Self,
    };
}
