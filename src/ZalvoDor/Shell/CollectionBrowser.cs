/*
 * Builds the sidebar's list of collections. Each row's template is one CollectionPreview, and each
 * row's container gets a style parsed once from XAML when the type loads. The constructor applies
 * both statics, drops the list's own border and background, turns off horizontal scrolling, and
 * turns on recycling virtualisation with pixel scrolling. Row colours come from dynamic resources,
 * so a theme change repaints the rows without rebuilding the list.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace ZalvoDor.Shell;

/// <summary>The sidebar's list of collections, each drawn by a CollectionPreview; rows are virtualised.</summary>
internal sealed class CollectionBrowser : ListBox
{
    /// <summary>
    /// Shared by every list, since it holds no state of its own: each CollectionPreview it creates
    /// takes the row's item as its DataContext.
    /// </summary>
    private static readonly DataTemplate RowTemplate = new() { VisualTree = new FrameworkElementFactory(typeof(CollectionPreview)) };

    /// <summary>Selected rows fill with SelectionBg and draw no outline; nothing clips a pile's tilted photos.</summary>
    private static readonly Style RowStyle = (Style)XamlReader.Parse(
        """
        <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="ListBoxItem">
            <Setter Property="Padding" Value="10 6"/>
            <Setter Property="Margin" Value="0 1"/>
            <Setter Property="HorizontalContentAlignment" Value="Stretch"/>
            <Setter Property="FocusVisualStyle" Value="{x:Null}" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"/>
            <Setter Property="Foreground" Value="{DynamicResource TextBrush}"/>
            <Setter Property="AutomationProperties.Name" Value="{Binding AccessibleName}"/>
            <Setter Property="Template">
                <Setter.Value>
                    <ControlTemplate TargetType="ListBoxItem">
                        <Border x:Name="Fill" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" Background="Transparent"
                                Padding="{TemplateBinding Padding}" CornerRadius="{DynamicResource ControlCornerRadius}">
                            <ContentPresenter/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property="IsMouseOver" Value="True">
                                <Setter TargetName="Fill" Property="Background" Value="{DynamicResource SurfaceHoverBrush}"/>
                            </Trigger>
                            <Trigger Property="IsSelected" Value="True">
                                <Setter TargetName="Fill" Property="Background" Value="{DynamicResource SelectionBg}"/>
                                <Setter Property="Foreground" Value="{DynamicResource SelectionFg}"/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
            <Style.Triggers>
                <!-- A pile's tilted photos reach up to 12 px above their artwork: the row makes room so the list's
                     viewport does not slice the first row's. -->
                <DataTrigger Binding="{Binding Style}" Value="pile">
                    <Setter Property="Padding" Value="10 12 10 6"/>
                </DataTrigger>
            </Style.Triggers>
        </Style>
        """);

    public CollectionBrowser()
    {
        ItemTemplate = RowTemplate;
        ItemContainerStyle = RowStyle;
        BorderThickness = new Thickness(0);
        Background = System.Windows.Media.Brushes.Transparent;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // With horizontal scrolling off, rows are measured to the list's width, so stretched
        // previews fit the sidebar instead of widening it.
        ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Disabled);
        // Content scrolling lets the ListBox's virtualizing panel do the scrolling itself; with it
        // off, the ScrollViewer scrolls the whole panel and virtualisation stops.
        ScrollViewer.SetCanContentScroll(this, true);
        VirtualizingPanel.SetIsVirtualizing(this, true);
        // Recycling reuses row containers and their previews as rows scroll in and out, so a
        // preview can be handed another collection at any time.
        VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
        // Pixel scrolling keeps tall rows, such as padded piles, from jumping a whole item per
        // wheel step.
        VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
        AutomationProperties.SetName(this, "Collections");
    }
}
