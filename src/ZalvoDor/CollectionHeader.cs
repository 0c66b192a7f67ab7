/*
 * Draws a one-pixel outline around the panel while keyboard focus is inside it and a context menu
 * is set, and in that case exposes the panel to UI Automation as an invokable button. An
 * automation Invoke checks enabled, loaded and visible state, then queues OpenMenu on the
 * dispatcher and checks that state again before calling it.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalvoDor.Controls;

internal sealed class CollectionHeader : StackPanel
{
    public CollectionHeader()
    {
        // Focus changes don't re-render the panel by themselves, so without this the outline would
        // stay stale.
        IsKeyboardFocusWithinChanged += (_, _) => InvalidateVisual();
    }

    internal Action OpenMenu { get; set; }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);

        if (IsKeyboardFocusWithin && ContextMenu is not null && ActualWidth > 1 && ActualHeight > 1)
        {
            Brush brush = TryFindResource("SelectionAccent") as Brush ?? SystemColors.HighlightBrush;
            // The half-pixel offset keeps the one-pixel pen inside the bounds; a 100x20 panel gets
            // a rectangle from 0.5 to 99.5 across.
            drawing.DrawRectangle(null, new Pen(brush, 1), new Rect(0.5, 0.5, ActualWidth - 1, ActualHeight - 1));
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return ContextMenu is not null ? new HeaderPeer(this) : base.OnCreateAutomationPeer();
    }

    private sealed class HeaderPeer(CollectionHeader owner)
        : FrameworkElementAutomationPeer(owner), IInvokeProvider
    {
        protected override string GetClassNameCore() => "CollectionHeader";
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;

        public override object GetPattern(PatternInterface pattern)
        {
            return pattern == PatternInterface.Invoke ? this : base.GetPattern(pattern);
        }

        public void Invoke()
        {
            if (!IsEnabled())
            {
                throw new ElementNotEnabledException();
            }

            if (!owner.IsLoaded || !owner.IsVisible)
            {
                throw new ElementNotAvailableException();
            }

            // State is checked again inside the callback because it can change before the queued
            // call runs.
            owner.Dispatcher.BeginInvoke(() =>
            {
                if (owner.IsEnabled && owner.IsLoaded && owner.IsVisible)
                {
                    owner.OpenMenu?.Invoke();
                }
            });
        }
    }
}
