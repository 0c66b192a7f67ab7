using ZalvoDor.Capture;
using ZalvoDor.Services;
using ZalvoDor.Shell;

namespace ZalvoDor.Tests;

/// The Print Screen key's matching and swallowing rules (the tables of --selftest-print-screen-key).
public sealed class PrintScreenHookTests
{
    /// <summary>
    /// Win32 RegisterHotKey modifier flags and VK_SNAPSHOT.
    /// </summary>
    private const uint Alt = 1, Control = 2, Shift = 4, Win = 8, NoRepeat = 0x4000, PrintScreen = 0x2C;
    /// <summary>
    /// Win32 keyboard messages. Keys pressed with Alt arrive as the SYS variants.
    /// </summary>
    private const int KeyDown = 0x100, KeyUp = 0x101, SysKeyDown = 0x104, SysKeyUp = 0x105;

    private static readonly Dictionary<ShortcutAction, Shortcut> Shortcuts = new()
    {
        [ShortcutAction.LastMode] = new(NoRepeat, PrintScreen, "Print Screen"),
        [ShortcutAction.Window] = new(Alt, PrintScreen, "Alt+Print Screen"),
        [ShortcutAction.Video] = new(Control | Shift, PrintScreen, "Ctrl+Shift+Print Screen"),
        [ShortcutAction.Monitor] = new(Control, 0x4D, "Ctrl+M"),
    };

    [Theory]
    [InlineData(0u, "LastMode")]
    [InlineData(Alt, "Window")]
    public void PrintScreenRunsTheShortcutWithThoseModifiers(uint modifiers, string expected)
    {
        Assert.True(PrintScreenHook.Matches(Shortcuts, modifiers, out var action));
        Assert.Equal(expected, action.ToString());
    }

    [Theory]
    [InlineData(Win)]
    [InlineData(Control)]
    public void OtherCombinationsPassToWindows(uint modifiers) => Assert.False(PrintScreenHook.Matches(Shortcuts, modifiers, out _));

    [Theory]
    [InlineData(Alt, SysKeyDown, SysKeyUp, 1)]
    [InlineData(Control | Shift, KeyDown, KeyUp, 0)]
    public void TakenPressRepeatAndReleaseAreSwallowedAndMaskedOnlyAfterAltOrWin(uint modifiers, int down, int up, int masks)
    {
        int sent = 0;
        // install: false keeps the hook out of the system, so Handle is driven directly.
        var hook = new PrintScreenHook(_ => true, () => sent++, install: false);
        Assert.True(hook.Handle(down, PrintScreen, modifiers));
        // The auto-repeat of a taken press is swallowed too.
        Assert.True(hook.Handle(down, PrintScreen, modifiers));
        Assert.True(hook.Handle(up, PrintScreen, modifiers));
        // The mask callback runs once per taken press, and only when Alt or Win is held.
        Assert.Equal(masks, sent);
    }

    [Fact]
    public void UntakenPressPassesUntouchedAndOtherKeysAreIgnored()
    {
        int presses = 0, masks = 0;
        var hook = new PrintScreenHook(_ => { presses++; return false; }, () => masks++, install: false);
        Assert.False(hook.Handle(SysKeyDown, PrintScreen, Alt));
        Assert.False(hook.Handle(SysKeyDown, PrintScreen, Alt));
        Assert.False(hook.Handle(SysKeyUp, PrintScreen, Alt));
        Assert.False(hook.Handle(KeyDown, 0x41, 0));
        // The handler is asked once per press, not for its repeat or release, and never for other
        // keys.
        Assert.Equal(1, presses);
        Assert.Equal(0, masks);
    }

    [Fact]
    public void LoneKeyUpIsStillServed()
    {
        int masks = 0;
        var hook = new PrintScreenHook(_ => true, () => masks++, install: false);
        // A release without a seen press is still swallowed and masked.
        Assert.True(hook.Handle(SysKeyUp, PrintScreen, Alt));
        Assert.Equal(1, masks);
    }
}
