/*
 * Keeps keyboard focus inside the overlays of one window and returns it afterwards. Track makes
 * Tab and arrow navigation cycle within each overlay and watches its visibility. Each overlay that
 * is shown goes onto a stack together with the element focused before it, and focus moves into the
 * top one. A preview focus handler on the window refuses focus that would leave the top overlay.
 * When the top overlay hides, focus goes to the next one down or back to the saved element, with
 * moves posted at Input priority.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorriTor.Accessibility;

internal sealed class OverlayFocus
	{
	private readonly Window _window;
	/// <summary>
	/// The entry removed most recently; used when focus is still inside it as another overlay
	/// opens.
	/// </summary>
	private Entry? _lastClosed;
	private readonly List<Entry> _open = [];

	public OverlayFocus(Window window)
		{
		_window = window;
		window.PreviewGotKeyboardFocus += OnPreviewGotKeyboardFocus;
		}

	public OverlayFocus Track(params UIElement[] overlays)
		{
		foreach(var overlay in overlays)
			{
			// A navigation mode is set only where the overlay has no local value, so explicit
			// settings are kept.
			if(overlay.ReadLocalValue(KeyboardNavigation.TabNavigationProperty) == DependencyProperty.UnsetValue)
				{
				KeyboardNavigation.SetTabNavigation(overlay, KeyboardNavigationMode.Cycle);
				}
			if(overlay.ReadLocalValue(KeyboardNavigation.ControlTabNavigationProperty) == DependencyProperty.UnsetValue)
				{
				KeyboardNavigation.SetControlTabNavigation(overlay, KeyboardNavigationMode.Cycle);
				}
			if(overlay.ReadLocalValue(KeyboardNavigation.DirectionalNavigationProperty) == DependencyProperty.UnsetValue)
				{
				KeyboardNavigation.SetDirectionalNavigation(overlay, KeyboardNavigationMode.Contained);
				}
			overlay.IsVisibleChanged += OnOverlayVisibleChanged;
			if(overlay.IsVisible)
				{
				Opened(overlay);
				}
			}
		return this;
		}

	private Entry? Top => _open.Count > 0 ? _open[^1] : null;

	private void OnOverlayVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
		{
		if(sender is not UIElement overlay)
			{
			return;
			}
		if((bool)e.NewValue)
			{
			Opened(overlay);
			}
		else
			{
			Closed(overlay);
			}
		}

	private void Opened(UIElement overlay)
		{
		// Showing an overlay that is already stacked moves it to the top.
		var existing = IndexOf(overlay);
		if(existing >= 0)
			{
			_open.RemoveAt(existing);
			}
		var previous = Keyboard.FocusedElement;
		// If focus is inside an open overlay, the new entry saves that overlay's saved element
		// instead. For example, button B opens A, then C opens from inside A, so C saves B and
		// closing returns outside all overlays.
		foreach(var stacked in _open)
			{
			if(Contains(stacked.Overlay, previous as DependencyObject))
				{
				previous = stacked.Previous;
				break;
				}
			}
		if(_lastClosed is not null && Contains(_lastClosed.Overlay, previous as DependencyObject))
			{
			previous = _lastClosed.Previous;
			}
		_open.Add(new Entry(overlay, previous));
		overlay.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => FocusInto(overlay)));
		}

	private void Closed(UIElement overlay)
		{
		var index = IndexOf(overlay);
		if(index < 0)
			{
			return;
			}
		var entry = _open[index];
		// Closing an overlay lower in the stack only drops it; focus stays in the top one.
		var wasTop = index == _open.Count - 1;
		_open.RemoveAt(index);
		_lastClosed = entry;
		if(!wasTop)
			{
			return;
			}
		overlay.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
			{
			if(Top is Entry open)
				{
				FocusInto(open.Overlay);
				return;
				}
			var current = Keyboard.FocusedElement as DependencyObject;
			// Focus is put back only if nothing else has taken it (it is null, the window, inside
			// the closed overlay, or on a hidden element) and the saved element can still take
			// focus.
			if((current == null || current == _window || Contains(entry.Overlay, current) || current is UIElement { IsVisible: false })
				&& CanRestore(entry.Previous))
				{
				Keyboard.Focus(entry.Previous);
				}
			}));
		}

	private void OnPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
		if(Top is not { Overlay.IsVisible: true } open
			|| e.NewFocus is not DependencyObject target
			|| Window.GetWindow(open.Overlay) != _window
			|| Contains(open.Overlay, target))
			{
			return;
			}
		// Marking the event handled cancels the move; focus is then pulled into the overlay if it
		// is not already there.
		e.Handled = true;
		if(!Contains(open.Overlay, Keyboard.FocusedElement as DependencyObject))
			{
			open.Overlay.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => FocusInto(open.Overlay)));
			}
		}

	private void FocusInto(UIElement overlay)
		{
		// Checked again because this runs later; an overlay hidden or covered since then is
		// skipped.
		if(!overlay.IsVisible || Top?.Overlay != overlay)
			{
			return;
			}
		if(Contains(overlay, Keyboard.FocusedElement as DependencyObject))
			{
			return;
			}
		// MoveFocus can succeed yet land outside the overlay, so the result is checked before the
		// depth-first search.
		if(overlay.MoveFocus(new TraversalRequest(FocusNavigationDirection.First))
			&& Contains(overlay, Keyboard.FocusedElement as DependencyObject))
			{
			return;
			}
		var first = FirstFocusable(overlay);
		if(first is not null)
			{
			Keyboard.Focus(first);
			}
		}

	private int IndexOf(UIElement overlay)
		{
		for(var i = 0; i < _open.Count; i++)
			{
			if(ReferenceEquals(_open[i].Overlay, overlay))
				{
				return i;
				}
			}
		return -1;
		}

	private static UIElement? FirstFocusable(DependencyObject parent)
		{
		for(int count = VisualTreeHelper.GetChildrenCount(parent), i = 0; i < count; i++)
			{
			// A hidden element is skipped together with its whole subtree.
			if(VisualTreeHelper.GetChild(parent, i) is not UIElement element || !element.IsVisible)
				{
				continue;
				}
			if(element.Focusable && element.IsEnabled && KeyboardNavigation.GetIsTabStop(element))
				{
				return element;
				}
			if(FirstFocusable(element) is UIElement nested)
				{
				return nested;
				}
			}
		return null;
		}

	private static bool CanRestore(IInputElement? target)
		{
		if(target is UIElement element)
			{
			return element.IsVisible && element.IsEnabled && element.Focusable;
			}
		// A content element also needs its nearest UIElement ancestor, found by walking Parent, to
		// be visible.
		if(target is not FrameworkContentElement content || !content.IsEnabled || !content.Focusable)
			{
			return false;
			}
		var owner = content.Parent;
		while(owner is FrameworkContentElement nested)
			{
			owner = nested.Parent;
			}
		return owner is UIElement host && host.IsVisible;
		}

	private static bool Contains(UIElement overlay, DependencyObject? node)
		{
		// Walks upward. A context menu continues from its placement target and a popup child from
		// the popup, so menus opened from an overlay count as inside it. After 4096 steps the walk
		// gives false.
		for(var hops = 0; node is not null && hops < 4096; hops++)
			{
			if(ReferenceEquals(node, overlay))
				{
				return true;
				}
			if(node is ContextMenu menu)
				{
				node = menu.PlacementTarget;
				continue;
				}
			var parent = LogicalTreeHelper.GetParent(node);
			if(parent is Popup popup)
				{
				node = popup;
				continue;
				}
			// The visual parent is used first, then the logical parent when there is none.
			node = node is Visual ? VisualTreeHelper.GetParent(node) ?? parent : parent;
			}
		return false;
		}

	private sealed class Entry
		{
		public Entry(UIElement overlay, IInputElement? previous)
			{
			Overlay = overlay;
			Previous = previous;
			}

		public UIElement Overlay { get; }
		public IInputElement? Previous { get; }
		}
	}
