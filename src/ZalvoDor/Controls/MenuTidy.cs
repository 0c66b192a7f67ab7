using System.Windows;
using System.Windows.Controls;

namespace ZalvoDor.Controls;

/// Keeps menus short: items that cannot be used are hidden, and so are separators left with nothing to separate.
internal static class MenuTidy
{
    /// Collapses disabled items, then leading, trailing and doubled separators.
    public static void HideInactive(ItemsControl menu)
    {
        foreach (object item in menu.Items)
            if (item is UIElement { IsEnabled: false } element and not Separator)
                element.Visibility = Visibility.Collapsed;

        Separator? pending = null;
        bool seenItem = false;
        foreach (object item in menu.Items)
        {
            if (item is Separator separator)
            {
                separator.Visibility = Visibility.Collapsed;
                if (seenItem) pending ??= separator;
                continue;
            }
            if (item is UIElement { Visibility: not Visibility.Visible }) continue;
            if (pending is not null) pending.Visibility = Visibility.Visible;
            pending = null;
            seenItem = true;
        }
    }
}
