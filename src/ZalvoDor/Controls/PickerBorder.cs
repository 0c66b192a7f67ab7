using System.Windows.Controls;
using System.Windows.Input;

namespace ZalvoDor.Controls;

/// The card under a picker's controls: Tab walks them in their order and wraps round inside the card.
internal class PickerBorder : Border
{
    public PickerBorder() => KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
}
