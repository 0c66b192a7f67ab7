using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorriTor.Accessibility;

/// Lists, in the trace log, the focusable controls of a loaded window that a screen reader cannot name.
internal static class AccessibilityAudit
{
    /// Walks the window's visual tree once it has loaded; never throws.
    public static void Record(Window window)
    {
        try
        {
            var unnamed = new List<string>();
            Walk(window, unnamed);
            foreach (string control in unnamed)
                Trace.WriteLine($"AccessibilityAudit: \"{window.Title}\" ({window.GetType().Name}): {control} has no accessible name");
        }
        catch (Exception ex)
        {
            Trace.WriteLine("AccessibilityAudit: " + ex.Message);
        }
    }

    private static void Walk(DependencyObject node, List<string> unnamed)
    {
        if (node is Control { Focusable: true, IsVisible: true } control and not Window and not ScrollViewer
            && control.TemplatedParent is null && string.IsNullOrWhiteSpace(AutomationProperties.GetName(control))
            && AutomationProperties.GetLabeledBy(control) is null)
            unnamed.Add(control.GetType().Name + (string.IsNullOrEmpty(control.Name) ? "" : " " + control.Name));
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++) Walk(VisualTreeHelper.GetChild(node, i), unnamed);
    }
}
