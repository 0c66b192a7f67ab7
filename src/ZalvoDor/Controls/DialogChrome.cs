using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shell;
using ZalvoDor.Services;

namespace ZalvoDor.Controls;

/// The themed frame the program's dialogs share: a title bar drawn in the theme's colours with its own Close glyph.
internal static class DialogChrome
{
    /// A keyboard- and automation-operable Close button; it calls <paramref name="close"/>, so a Closing handler may still refuse.
    public static FrameworkElement CloseGlyph(string name, Action close)
    {
        var button = new Button
        {
            Content = "\uE8BB",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Width = 46,
            ToolTip = name,
            Focusable = true,
            IsTabStop = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "ChromeCloseButton");
        AutomationProperties.SetName(button, name);
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        button.Click += (_, _) => close();
        return button;
    }

    /// Gives a dialog the themed frame around <paramref name="body"/>: caption with the window's title and Close, border, colours.
    public static void Frame(Window window, UIElement body)
    {
        double caption = window.TryFindResource("TitleBarHeight") is double height ? height : 32;
        window.WindowStyle = WindowStyle.None;
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = caption,
            ResizeBorderThickness = window.ResizeMode == ResizeMode.NoResize ? new Thickness(0) : new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false,
        });
        window.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");
        window.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        window.SetResourceReference(Control.BorderBrushProperty, "PaneBorderBrush");
        window.BorderThickness = new Thickness(1);
        window.UseLayoutRounding = true;

        var title = new TextBlock
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Window.Title)) { Source = window });
        title.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        var bar = new DockPanel { Height = caption, LastChildFill = true };
        var close = CloseGlyph(LocaleManager.Loc("Str_Sys_Close"), window.Close);
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(close);
        bar.Children.Add(title);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(body);
        window.Content = root;
        DwmChrome.SetThemeBorder(window);
    }

    /// Names a part so that <see cref="FrameworkElement.FindName"/> on the window finds it.
    public static T Named<T>(Window window, string name, T element) where T : FrameworkElement
    {
        if (NameScope.GetNameScope(window) is null) NameScope.SetNameScope(window, new NameScope());
        element.Name = name;
        window.RegisterName(name, element);
        return element;
    }

    /// A button styled by key from the theme (missing keys leave the system look).
    public static Button Button(string text, string styleKey, RoutedEventHandler click)
    {
        var button = new Button { Content = text, MinWidth = 88, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 5, 14, 5) };
        button.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
        button.Click += click;
        return button;
    }

    /// A text box with the theme's TextInput style.
    public static TextBox Input()
    {
        var box = new TextBox { Padding = new Thickness(4, 3, 4, 3), VerticalContentAlignment = VerticalAlignment.Center };
        box.SetResourceReference(FrameworkElement.StyleProperty, "TextInput");
        return box;
    }
}
