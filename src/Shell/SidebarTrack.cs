/*
 * Wraps either a grid column or a grid row, which the choice of constructor decides, behind one
 * set of width-named members. Each member forwards to Width, MinWidth, MaxWidth or ActualWidth on
 * a column, or to Height, MinHeight, MaxHeight or ActualHeight on a row, and animation targets the
 * matching Width or Height property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ZalvoDor.Shell;

/// <summary>
/// One sidebar's Width and Min/Max Width mean column width for left/right sidebars and
/// row height for top/bottom. This hides that choice from widths, animation and limits.
/// </summary>
internal sealed class SidebarTrack
{
    /// <summary>
    /// Exactly one of these fields is non-null. Members check _row first and otherwise use _column
    /// with a null-forgiving access.
    /// </summary>
    private readonly ColumnDefinition? _column;
    private readonly RowDefinition? _row;

    internal SidebarTrack(ColumnDefinition column) => _column = column;
    internal SidebarTrack(RowDefinition row) => _row = row;

    internal bool IsRow => _row is not null;

    internal GridLength Width
    {
        get => _row?.Height ?? _column!.Width;
        set
        {
            if (_row is not null) _row.Height = value;
            else _column!.Width = value;
        }
    }

    internal double MinWidth
    {
        get => _row?.MinHeight ?? _column!.MinWidth;
        set
        {
            if (_row is not null) _row.MinHeight = value;
            else _column!.MinWidth = value;
        }
    }

    internal double MaxWidth
    {
        get => _row?.MaxHeight ?? _column!.MaxWidth;
        set
        {
            if (_row is not null) _row.MaxHeight = value;
            else _column!.MaxWidth = value;
        }
    }

    internal double ActualWidth => _row?.ActualHeight ?? _column!.ActualWidth;

    /// <summary>
    /// The animation must produce GridLength values, since both targeted properties hold a
    /// GridLength.
    /// </summary>
    internal void BeginAnimation(AnimationTimeline animation)
    {
        if (_row is not null) _row.BeginAnimation(RowDefinition.HeightProperty, animation);
        else _column!.BeginAnimation(ColumnDefinition.WidthProperty, animation);
    }
}
