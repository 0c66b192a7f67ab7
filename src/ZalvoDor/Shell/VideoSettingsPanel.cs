/*
 * Builds the video settings form: a two-column grid of labelled rows for the list choices, the
 * output folder and the file-name pattern, then one check box per on/off option. Each control
 * takes its starting value from the static VideoSettings and writes back to it as soon as the user
 * changes it, so there is no separate apply step. Labels and captions are bound by resource key
 * rather than copied as text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ZalvoDor.Controls;
using ZalvoDor.Services;
using ZalvoDor.Video;

namespace ZalvoDor.Shell;

/// The recording options (VideoSettings) for the editor's video settings overlay; each list
/// offers only the values VideoSettings accepts.
internal sealed class VideoSettingsPanel : StackPanel
{
    /// <summary>
    /// Column 0 holds the labels, sized to their text, and column 1 stretches to hold the fields;
    /// Row adds the rows one at a time.
    /// </summary>
    private readonly Grid _rows = new();
    private readonly Button _folder = new() { Margin = new Thickness(0, 2, 0, 2), HorizontalContentAlignment = HorizontalAlignment.Left };

    public VideoSettingsPanel()
    {
        _rows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Children.Add(_rows);

        Choice("Str_VS_Format", ["mp4", "gif"], v => v.ToUpperInvariant(), VideoSettings.Format, v => VideoSettings.Format = v);
        Choice("Str_VS_Mp4Fps", VideoSettings.Mp4FpsChoices, Number, VideoSettings.Mp4Fps, v => VideoSettings.Mp4Fps = v);
        // Quality 0 and 2 have their own labels, while 1 and any other value show the middle
        // label.
        Choice("Str_VS_Mp4Quality", [0, 1, 2], q => LocaleManager.Loc(q switch { 0 => "Str_VS_Quality0", 2 => "Str_VS_Quality2", _ => "Str_VS_Quality1" }), VideoSettings.Mp4Quality, v => VideoSettings.Mp4Quality = v);
        Choice("Str_VS_Sound", Enum.GetValues<SoundSource>(), s => LocaleManager.Loc(s switch
        {
            SoundSource.System => "Str_VS_SoundSystem",
            SoundSource.Microphone => "Str_VS_SoundMicrophone",
            SoundSource.Both => "Str_VS_SoundBoth",
            _ => "Str_VS_SoundNone",
        }), VideoSettings.Sound, v => VideoSettings.Sound = v);
        Choice("Str_VS_AudioKbps", VideoSettings.AudioKbpsChoices, Number, VideoSettings.AudioKbps, v => VideoSettings.AudioKbps = v);
        Choice("Str_VS_GifFps", VideoSettings.GifFpsChoices, Number, VideoSettings.GifFps, v => VideoSettings.GifFps = v);
        Choice("Str_VS_GifColors", VideoSettings.GifColorChoices, Number, VideoSettings.GifColors, v => VideoSettings.GifColors = v);
        Choice("Str_VS_GifSize", VideoSettings.GifSizeChoices, v => Number(v) + " %", VideoSettings.GifSize, v => VideoSettings.GifSize = v);

        _folder.SetResourceReference(StyleProperty, "SurfaceButton");
        _folder.Click += (_, _) => ChooseFolder();
        ShowFolder();
        Row("Str_CS_Folder", _folder);

        var pattern = new TextBox { Text = VideoSettings.FileNamePattern, Margin = new Thickness(0, 2, 0, 2) };
        // A blank or whitespace pattern is not stored. Rewriting the box from VideoSettings
        // afterwards puts the stored pattern back, so a cleared box reverts instead of staying
        // empty.
        pattern.LostFocus += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(pattern.Text)) VideoSettings.FileNamePattern = pattern.Text;
            pattern.Text = VideoSettings.FileNamePattern;
        };
        Row("Str_VS_FileName", pattern);

        (string Key, Func<bool> Get, Action<bool> Set)[] options =
        [
            ("Str_VS_GifLoop", () => VideoSettings.GifLoop, v => VideoSettings.GifLoop = v),
            ("Str_VS_Cursor", () => VideoSettings.IncludeCursor, v => VideoSettings.IncludeCursor = v),
            ("Str_VS_Countdown", () => VideoSettings.Countdown, v => VideoSettings.Countdown = v),
            ("Str_VS_CopyFile", () => VideoSettings.CopyFile, v => VideoSettings.CopyFile = v),
            ("Str_VS_Notify", () => VideoSettings.Notify, v => VideoSettings.Notify = v),
        ];
        // These check boxes go into the panel itself, below the grid, not into grid rows.
        foreach (var (key, get, set) in options)
        {
            var box = new CheckBox { IsChecked = get(), Margin = new Thickness(0, 4, 0, 0) };
            box.SetResourceReference(ContentControl.ContentProperty, key);
            box.SetResourceReference(StyleProperty, "ThemeCheck");
            // Comparing with true makes a null IsChecked count as off.
            box.Click += (_, _) => set(box.IsChecked == true);
            Children.Add(box);
        }
    }

    /// <summary>
    /// Culture formatting is for display only; the stored setting is the integer kept in the item's
    /// Tag.
    /// </summary>
    private static string Number(int value) => value.ToString(CultureInfo.CurrentCulture);

    private void Choice<T>(string key, T[] values, Func<T, string> text, T current, Action<T> set)
    {
        var combo = new ComboBox { Margin = new Thickness(0, 2, 0, 2) };
        foreach (var value in values)
            combo.Items.Add(new ComboBoxItem { Content = text(value), Tag = value });
        // A current value missing from the list (IndexOf gives -1) falls back to the first item.
        // The handler is attached after this line, so the initial selection writes nothing back,
        // and a fallback item is stored only once the user changes the selection.
        combo.SelectedIndex = Math.Max(0, Array.IndexOf(values, current));
        combo.SelectionChanged += (_, _) =>
        {
            // Reading the value from Tag hands the setter the original T rather than the displayed
            // text.
            if (combo.SelectedItem is ComboBoxItem { Tag: T value }) set(value);
        };
        Row(key, combo);
    }

    private void Row(string key, FrameworkElement field)
    {
        _rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 12, 2) };
        label.SetResourceReference(TextBlock.TextProperty, key);
        // The row just added is the last one, so its index is Count - 1, and the label and the
        // field share it.
        int row = _rows.RowDefinitions.Count - 1;
        Grid.SetRow(label, row);
        Grid.SetRow(field, row);
        Grid.SetColumn(field, 1);
        _rows.Children.Add(label);
        _rows.Children.Add(field);
    }

    private void ShowFolder()
    {
        _folder.Content = VideoSettings.OutputFolder;
        _folder.ToolTip = VideoSettings.OutputFolder;
    }

    private void ChooseFolder()
    {
        var dialog = new FileDialog(FileDialogMode.Folder)
        {
            Title = LocaleManager.Loc("Str_Dlg_VideoFolderTitle"),
            InitialDirectory = VideoSettings.OutputFolder,
        };
        // A cancelled dialog leaves the folder unchanged; only a confirmed choice is stored and
        // shown.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        VideoSettings.OutputFolder = dialog.FileName;
        ShowFolder();
    }
}
