/*
 * Builds a collection tile for the shell: an artwork area stacked above a name-and-count label,
 * drawn as a 2×2 grid, a scattered pile, a paged "mini" stack, or otherwise a shingled stack,
 * depending on the bound CollectionChoice's Style. Refresh rebuilds everything when the data
 * context changes, when the tile loads and when the theme changes. It loads thumbnails one after
 * another and uses a generation counter so that a recycled or unloaded tile drops late results.
 * For piles, a seed hashed from the collection's Source picks a fixed scatter layout, and
 * PlaceScatteredPhotos positions and tilts each frame again whenever the artwork area resizes.
 */
#nullable disable
using ZalvoDor.Controls;
using ZalvoDor.Services;
using System.Net;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Shell;

/// <summary>A collection tile's artwork at the shell's restrained grid scale.</summary>
public sealed class CollectionPreview : StackPanel
{
    /// <summary>
    /// Artwork area. Refresh overwrites its Height (112 for piles, 78 otherwise), and
    /// PlaceScatteredPhotos reads that Height rather than a measured height.
    /// </summary>
    readonly Grid _photos = new() { Height = 78, ClipToBounds = true };
    /// <summary>
    /// Unclipped canvas that holds pile frames at absolute positions. Refresh puts it inside
    /// _photos only for piles.
    /// </summary>
    readonly Canvas _pile = new() { ClipToBounds = false };
    readonly TextBlock _name = new() { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) };
    readonly TextBlock _count = new() { FontSize = 11 };
    readonly Border _label = new() { HorizontalAlignment = HorizontalAlignment.Left };
    readonly StackPanel _captions = new();
    /// <summary>
    /// Bumped on every Refresh and on Unloaded. A thumbnail load whose captured value no longer
    /// matches is discarded.
    /// </summary>
    int _generation;
    /// <summary>
    /// Derived from choice.Source in Refresh. It selects the scatter layout and is mixed into every
    /// photo's hash, so a collection keeps one arrangement.
    /// </summary>
    uint _scatterSeed;
    /// <summary>
    /// Pile frames with their item and their position in the reversed preview, kept so a resize can
    /// reposition them without reloading images.
    /// </summary>
    readonly List<(Border Frame, CaptureItem Item, int Index)> _scattered = new();

    /// <summary>Well-mixed per-collection title placements in the visible artwork area.</summary>
    static readonly (double X, double Y)[][] ScatterLayouts =
    {
        [(0.27,0.28),(0.72,0.73),(0.74,0.23),(0.25,0.77),(0.48,0.47),(0.51,0.82),(0.80,0.47),(0.47,0.17)],
        [(0.24,0.20),(0.37,0.35),(0.52,0.49),(0.69,0.66),(0.78,0.82),(0.22,0.63),(0.70,0.24),(0.43,0.80)],
        [(0.50,0.17),(0.28,0.29),(0.22,0.51),(0.31,0.74),(0.53,0.83),(0.74,0.70),(0.79,0.44),(0.67,0.26)],
        [(0.21,0.27),(0.46,0.21),(0.74,0.30),(0.66,0.49),(0.37,0.52),(0.22,0.73),(0.50,0.80),(0.78,0.73)],
        [(0.20,0.20),(0.75,0.20),(0.28,0.44),(0.69,0.44),(0.39,0.65),(0.59,0.66),(0.26,0.83),(0.77,0.83)],
        [(0.50,0.18),(0.29,0.36),(0.73,0.36),(0.50,0.49),(0.21,0.66),(0.78,0.66),(0.48,0.81),(0.61,0.30)],
        [(0.23,0.24),(0.48,0.29),(0.76,0.22),(0.26,0.50),(0.70,0.49),(0.23,0.78),(0.49,0.72),(0.78,0.80)],
        [(0.75,0.18),(0.59,0.34),(0.42,0.51),(0.26,0.69),(0.20,0.84),(0.24,0.25),(0.77,0.67),(0.54,0.82)],
        [(0.29,0.18),(0.68,0.29),(0.35,0.40),(0.73,0.51),(0.28,0.63),(0.64,0.75),(0.43,0.84),(0.48,0.28)],
        [(0.21,0.36),(0.39,0.22),(0.65,0.20),(0.80,0.38),(0.65,0.56),(0.42,0.52),(0.27,0.76),(0.70,0.81)],
        [(0.24,0.19),(0.49,0.35),(0.77,0.21),(0.22,0.51),(0.74,0.51),(0.23,0.80),(0.51,0.66),(0.77,0.81)],
        [(0.39,0.18),(0.67,0.25),(0.23,0.43),(0.54,0.45),(0.79,0.56),(0.32,0.70),(0.60,0.81),(0.72,0.73)],
    };

    public CollectionPreview()
    {
        // As a vertical StackPanel, the tile shows the artwork first and the label below it.
        Children.Add(_photos);
        _captions.Children.Add(_name);
        _captions.Children.Add(_count);
        Grid background = new();
        // The {Binding Style} condition reads the data context's Style property, not the Border's
        // own Style. The selection wash therefore appears only for a pile inside a selected
        // ListBoxItem.
        Border fill = new()
        {
            Style = (Style)System.Windows.Markup.XamlReader.Parse(
                """
                <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Border">
                    <Style.Triggers>
                        <MultiDataTrigger><MultiDataTrigger.Conditions>
                            <Condition Binding="{Binding Style}" Value="pile"/>
                            <Condition Binding="{Binding IsSelected, RelativeSource={RelativeSource AncestorType=ListBoxItem}}" Value="True"/>
                        </MultiDataTrigger.Conditions><Setter Property="Background" Value="{DynamicResource SelectionBg}"/></MultiDataTrigger>
                    </Style.Triggers>
                </Style>
                """)
        };
        background.Children.Add(fill);
        background.Children.Add(_captions);
        _label.Child = background;
        // Piles get a background-coloured, 1px-padded ring around the wash; the trigger sets
        // nothing for other styles.
        _label.Style = (Style)System.Windows.Markup.XamlReader.Parse(
            """
            <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Border">
                <Style.Triggers>
                    <DataTrigger Binding="{Binding Style}" Value="pile">
                        <Setter Property="Background" Value="{DynamicResource BackgroundBrush}"/>
                        <!-- A 1px ring of the background around the selection wash; the text keeps its
                             room inside the wash (Refresh pads the captions). -->
                        <Setter Property="Padding" Value="1"/>
                    </DataTrigger>
                </Style.Triggers>
            </Style>
            """);
        Children.Add(_label);
        // Pile placement depends on the measured width, so every resize recomputes it.
        _photos.SizeChanged += (_, _) => PlaceScatteredPhotos();
        // A recycled tile gets a new context, which means a full rebuild for the new collection.
        DataContextChanged += (_, _) => Refresh();
        Loaded += (_, _) =>
        {
            // A static event, subscribed only while the tile is loaded and removed on Unloaded, so
            // a tile that is off screen is not refreshed by theme changes.
            ThemeManager.ThemeChanged += Refresh;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            ThemeManager.ThemeChanged -= Refresh;
            // Invalidates any thumbnail load still awaiting, then drops the artwork so a recycled
            // tile starts empty.
            _generation++;
            _photos.Children.Clear();
            _pile.Children.Clear();
            _scattered.Clear();
        };
    }

    /// <summary>The pile's setting for its otherwise default-only drop shadow.</summary>
    double PileShadowOpacity() => TryFindResource("BarShadowOpacity") is double opacity ? opacity : 0;

    /// <summary>Refresh the tile's texts after the user changes the interface language.</summary>
    internal void Relocalize()
    {
        // Only the texts and tooltip change here; the artwork is not reloaded.
        if (DataContext is not CollectionChoice choice) return;
        _name.Text = choice.Name;
        _count.Text = choice.Detail;
        ToolTip = choice.Path is { } path ? $"{path}\n{choice.Detail}" : choice.AccessibleName;
        // Walks up the visual tree to the hosting ListBoxItem and re-reads its automation name
        // binding so it picks up the new language; outside a list nothing more happens.
        DependencyObject parent = this;
        while (parent is not null and not ListBoxItem) parent = VisualTreeHelper.GetParent(parent);
        if (parent is ListBoxItem item)
            item.GetBindingExpression(System.Windows.Automation.AutomationProperties.NameProperty)?.UpdateTarget();
    }

    /// <remarks>Reloads the artwork each time the tile becomes visible, following the external
    /// DataTemplate's recycling lifecycle (bindings haven't been applied when Loaded first fires).
    /// Images load on the threadpool; a generation guard drops results that arrive after the tile
    /// has been recycled for another collection.</remarks>
    async void Refresh()
    {
        // Captures this refresh's generation; each later check compares it with the live
        // _generation.
        int generation = ++_generation;
        // Clears before the DataContext check, so a tile whose context is not a CollectionChoice
        // shows no stale artwork.
        _photos.Children.Clear();
        _pile.Children.Clear();
        _scattered.Clear();
        _photos.RowDefinitions.Clear();
        _photos.ColumnDefinitions.Clear();
        if (DataContext is not CollectionChoice choice) return;
        // A different fixed arrangement per collection, stable while the tile is in view.
        _scatterSeed = 2166136261;
        // Each char is xored in, then multiplied, with uint arithmetic wrapping. The same Source
        // always yields the same seed, so the layout stays put across refreshes.
        foreach (char c in choice.Source) _scatterSeed = (_scatterSeed ^ c) * 16777619;
        _name.Text = choice.Name;
        _count.Text = choice.Detail;
        // Collapsed when there is nothing to show, so only the label takes room.
        _photos.Visibility = choice.Preview.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Rows: the name flows beside its count.
        bool rows = choice.Style == "rows";
        _captions.Orientation = rows ? Orientation.Horizontal : Orientation.Vertical;
        _name.Margin = rows ? new Thickness(0, 3, 8, 3) : new Thickness(0, 4, 0, 0);
        _count.VerticalAlignment = rows ? VerticalAlignment.Center : VerticalAlignment.Top;
        _count.Opacity = rows ? 0.7 : 1;
        _photos.Height = choice.Style == "pile" ? 112 : 78;
        _captions.Margin = choice.Style == "pile" ? new Thickness(2, 0, 2, 0) : new Thickness();
        // Piles are not clipped, so tilted frames and their shadows can spill past the cell edge.
        _photos.ClipToBounds = choice.Style != "pile";
        if (choice.Style == "pile") _photos.Children.Add(_pile);
        _label.Effect = choice.Style == "pile"
            ? new DropShadowEffect { Color = Colors.Black, BlurRadius = 8, ShadowDepth = 2, Opacity = PileShadowOpacity() }
            : null;
        ToolTip = choice.Path is { } path ? $"{path}\n{choice.Detail}" : choice.AccessibleName;
        // Before the tile is loaded, only the texts are set; the Loaded handler calls Refresh
        // again to build the images.
        if (!IsLoaded) return;
        // Piles take up to 12 items and other styles up to 4. Reversing makes the first preview
        // item the last child, which is painted on top. For example, A,B,C,D becomes D,C,B,A, and
        // A sits at index 3.
        CaptureItem[] preview = choice.Preview.Take(choice.Style == "pile" ? 12 : 4).Reverse().ToArray();
        // Filled as thumbnails arrive. An entry stays null if its load fails, and the mini view
        // reuses the whole array.
        BitmapSource[] bitmaps = new BitmapSource[preview.Length];
        // Grid: two rows of two.
        if (choice.Style == "grid")
            for (int i = 0; i < 2; i++)
            {
                _photos.RowDefinitions.Add(new RowDefinition());
                _photos.ColumnDefinitions.Add(new ColumnDefinition());
            }
        for (int index = 0; index < preview.Length; index++)
        {
            CaptureItem item = preview[index];
            Image photo = new() { Width = 112, Height = 62, Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
            RenderOptions.SetBitmapScalingMode(photo, BitmapScalingMode.HighQuality);
            // The shingle offset is (index×5−8, −index×3): index 0 moves (−8,0) and index 3 moves
            // (7,−9), so each later frame sits right of and above the one before.
            Border frame = new()
            {
                Child = photo,
                Padding = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                RenderTransform = new TranslateTransform(index * 5 - 8, -index * 3)
            };
            frame.SetResourceReference(Panel.BackgroundProperty, "ContentPaneBrush");
            frame.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            frame.BorderThickness = new Thickness(1);
            if (choice.Style == "grid")
            {
                // The row/column define the 2×2—the shingled offset and frame padding off.
                frame.RenderTransform = Transform.Identity;
                frame.HorizontalAlignment = HorizontalAlignment.Stretch;
                frame.VerticalAlignment = VerticalAlignment.Stretch;
                // NaN drops the fixed size so each image fills its cell; index 2 lands in row 1,
                // column 0.
                photo.Width = photo.Height = double.NaN;
                Grid.SetRow(frame, index / 2);
                Grid.SetColumn(frame, index % 2);
            }
            else if (choice.Style == "pile")
            {
                // "A pile of pictures, placed on top of each other": overlapping, flush, a touch of shadow.
                frame.Padding = new Thickness(0);
                photo.Width = photo.Height = double.NaN;
                frame.HorizontalAlignment = HorizontalAlignment.Left;
                frame.VerticalAlignment = VerticalAlignment.Top;
                _scattered.Add((frame, preview[index], index));
                // Re-places every frame added so far. If the area has not been measured yet, it
                // returns early and SizeChanged places the frames later.
                PlaceScatteredPhotos();
                frame.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 2, Opacity = PileShadowOpacity() };
            }
            if (choice.Style == "pile") _pile.Children.Add(frame);
            else _photos.Children.Add(frame);
            // A thumbnail is a faithful copy of one real artwork output, so photos can
            // be dragged out of a collection exactly like any other thumbnail.
            CaptureItem tileItem = preview[index];
            frame.Cursor = DragCursors.Open;
            ImageDrag.Attach(frame, _ => () => CaptureLibrary.LoadOutput(tileItem));
            try
            {
                // Checked before and after the await. A refresh or unload during the load, or an
                // item no longer current, ends this whole Refresh, so no further thumbnails and no
                // mini view are built.
                if (generation != _generation || !CaptureLibrary.IsCurrent(tileItem)) return;
                // Loads run sequentially: the next frame is not created until this await
                // completes.
                BitmapSource? bitmap = await CaptureLibrary.LoadThumbAsync(tileItem);
                if (generation != _generation || !CaptureLibrary.IsCurrent(tileItem)) return;
                photo.Source = bitmap;
                bitmaps[index] = bitmap;
            }
            catch (Exception ex) when (ex is IOException or WebException or InvalidOperationException or UnauthorizedAccessException)
            {
                /* image missing */
            }
        }
        // A Finder/iPhoto stack: the top photo large in the middle, the ones beneath
        // fanned out to either side.
        if (choice.Style == "mini" && preview.Length > 0 && generation == _generation)
        {
            // The mini view discards the frames built above and keeps only the loaded bitmaps.
            _photos.Children.Clear();
            // Index into bitmaps of the photo shown large, shared by Show, the arrows and the drag
            // lambda.
            int current = 0;
            Image left = new() { Width = 52, Height = 42, Opacity = 0.55, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false },
                right = new() { Width = 52, Height = 42, Opacity = 0.55, HorizontalAlignment = HorizontalAlignment.Right, IsHitTestVisible = false };
            Image center = new() { Width = 108, Height = 66, Cursor = DragCursors.Open };
            ImageDrag.Attach(center, _ =>
            {
                // Read when the drag starts, so the dragged output matches the photo currently in
                // the middle.
                CaptureItem dragged = preview[current];
                return () => CaptureLibrary.LoadOutput(dragged);
            });
            _photos.Children.Add(left);
            _photos.Children.Add(right);
            _photos.Children.Add(center);
            void Show()
            {
                center.Source = bitmaps[current];
                // The neighbours don't wrap: at index 0 the left side is empty, and at the last
                // index the right side is empty.
                left.Source = current > 0 ? bitmaps[current - 1] : null;
                right.Source = current + 1 < bitmaps.Length ? bitmaps[current + 1] : null;
            }
            Show();
            // Finder-style paging: ‹ › on the big photo.
            void Step(bool next)
            {
                Button arrow = new()
                {
                    Content = next ? "\uE76C" : "\uE76B",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    Width = 22, Height = 24, Padding = new Thickness(0),
                    HorizontalAlignment = next ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = LocaleManager.Loc(next ? "Str_PreviewNext" : "Str_PreviewPrevious")
                };
                AutomationProperties.SetName(arrow, arrow.ToolTip.ToString());
                // Paging wraps both ways. With 4 photos, previous from 0 gives (0+3)%4 = 3, and
                // next from 3 gives 0. Handled keeps the Click from reaching ancestor Click
                // handlers.
                arrow.Click += (_, e) => { current = (current + (next ? 1 : bitmaps.Length - 1)) % bitmaps.Length; Show(); e.Handled = true; };
                _photos.Children.Add(arrow);
            }
            // A single photo gets no arrows.
            if (preview.Length > 1)
            {
                // Flush at the edges.
                Step(false);
                Step(true);
            }
        }
    }

    /// <summary>Recomputes every pile page's fixed title-safe placement for the current cell size.</summary>
    void PlaceScatteredPhotos()
    {
        // Width is measured, while height is the fixed Height that Refresh set. At 12 px or less,
        // such as before the first layout, nothing is placed.
        double width = _photos.ActualWidth, height = _photos.Height;
        if (width <= 12 || height <= 12) return;
        // Keeps the label from growing wider than the artwork area.
        _label.MaxWidth = width;
        foreach ((Border frame, CaptureItem item, int index) in _scattered)
        {
            // A per-photo hash of the item's Id mixed with the collection seed. Folding the high
            // half down spreads bits into the remainders used below.
            uint h = (uint)item.Id * 2654435761u ^ _scatterSeed;
            h ^= h >> 16;
            // Keep the source photo's own aspect: ZalvoDor's selections are often tall/narrow,
            // and the pile should read as varied thumbnails rather than a fixed set of squares.
            double ratio = item.Width > 0 && item.Height > 0 ? (double)item.Width / item.Height : 1.5;
            // The width follows the cell and varies per photo, capped by the height budget.
            double photoWidth = Math.Min(Math.Min(140, width * (0.52 + h % 12 * 0.012)), 82 * ratio);
            // Adds 2 for the 1px border on each side.
            double visibleWidth = photoWidth + 2, visibleHeight = photoWidth / ratio + 2;
            // The tilt ranges from −21 to 21 degrees.
            double angle = (int)(h % 43) - 21;
            double radians = angle * Math.PI / 180;
            // These are half the width and half the height of the tilted frame's bounding box. At
            // 0 degrees the example above gives 59 and about 39.7.
            double horizontalInset = (Math.Abs(Math.Cos(radians)) * visibleWidth + Math.Abs(Math.Sin(radians)) * visibleHeight) / 2;
            double verticalInset = (Math.Abs(Math.Sin(radians)) * visibleWidth + Math.Abs(Math.Cos(radians)) * visibleHeight) / 2;
            (double x, double y)[] layout = ScatterLayouts[_scatterSeed % (uint)ScatterLayouts.Length];
            (double x, double y) = layout[index % layout.Length];
            // Two photos get fixed diagonal spots instead of the layout's positions.
            if (_scattered.Count == 2)
                (x, y) = index == 0 ? (0.24, 0.35) : (0.76, 0.80);
            // A small nudge of a few hundredths of the cell, applied downward to y here and
            // sideways to x below.
            double jitterY = (int)(h % 13 - 6) * 0.006;
            // The label belongs at the centre with artwork outside its limited ellipse; avoid placing the
            // centroid photo underneath that region.
            double centerBand = 18;
            // The 1.35 stretch and 18 px lift spread the photos vertically, and the clamp allows
            // 12 px of overhang above and 40 px below. Example: y = 0.5, no jitter and height 112
            // give 0.5 × 112 × 1.35 − 18 = 57.6, which is inside [27.7, 112.3] for an inset of
            // 39.7.
            double top = Math.Clamp((y - jitterY) * height * 1.35 - centerBand, verticalInset - 12, height - verticalInset + 40);
            // With two photos, keep the first one inside the top edge.
            if (_scattered.Count == 2 && index == 0) top = Math.Max(top, verticalInset + 2);
            // X deliberately stays near the natural jittered point.
            double center = (x + jitterY) * width;
            // Allows up to 6 px of overhang on each side.
            center = Math.Clamp(center, horizontalInset - 6, width - horizontalInset + 6);
            frame.Width = visibleWidth;
            frame.Height = visibleHeight;
            // Canvas offsets set the top-left corner, so half the size is subtracted from the
            // computed centre.
            Canvas.SetLeft(frame, center - visibleWidth / 2);
            Canvas.SetTop(frame, top - visibleHeight / 2);
            // Rotating about the centre keeps the rotated bounding box centred where the insets
            // assumed it.
            frame.RenderTransformOrigin = new Point(0.5, 0.5);
            frame.RenderTransform = new RotateTransform(angle);
        }
    }
}
