using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// One row of the current strip style. Detail only is recalculated while
/// filtering, so a filter change neither replaces a row's control nor discards
/// its realized thumbnails.
public sealed class LibraryRow
{
    internal string Key { get; init; } = "";
    internal LibraryRowKind Kind { get; init; }
    internal long? CollectionId { get; init; }
    internal long Session { get; init; }
    internal string Title { get; init; } = "";
    internal string Detail { get; init; } = "";
    internal bool IsCollection { get; init; }
    internal bool IsFolder { get; init; }
    internal bool Timeline { get; init; }
    internal IReadOnlyList<CaptureItem> Items { get; init; } = System.Array.Empty<CaptureItem>();
}

/// Materializes the owning LibraryView's visual for the bound row. The host
/// stays in the template, so ItemsControl can still recycle it without
/// discarding infinite-scroll state.
public sealed class LibraryRowHost : Border
{
    private LibraryRow? _built;

    public LibraryRowHost()
    {
        DataContextChanged += (_, _) => Build();
        Loaded += (_, _) => Build();
    }

    private void Build()
    {
        // Both DataContextChanged and Loaded call Build, so the same row instance is built only
        // once and its control and thumbnails are kept.
        if (DataContext is not LibraryRow row || ReferenceEquals(row, _built)) return;
        DependencyObject? ancestor = this;
        // Before the host is in the visual tree, no LibraryView is found. _built then stays unset,
        // so the later Loaded event retries the build.
        while (ancestor is not null and not LibraryView)
            ancestor = System.Windows.Media.VisualTreeHelper.GetParent(ancestor);
        if (ancestor is not LibraryView view) return;
        _built = row;
        Child = view.BuildRow(row);
    }
}
