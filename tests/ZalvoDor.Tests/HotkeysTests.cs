using ZalvoDor.Services;

namespace ZalvoDor.Tests;

public sealed class HotkeysTests
{
    [Fact]
    public void ModifiersInAnyOrderAndAnyCase()
    {
        Assert.True(Shortcut.TryParse("Shift+Ctrl+s", out Shortcut shortcut));
        // Ctrl and Shift set flags 2 and 4 in either order, and the letter key is stored
        // upper-case.
        Assert.Equal(2u | 4u, shortcut.Modifiers);
        Assert.Equal((uint)'S', shortcut.Key);
    }

    [Theory]
    [InlineData("PrtSc")]
    [InlineData("Print Screen")]
    [InlineData("snapshot")]
    public void PrintScreenSpellings(string text)
    {
        Assert.True(Shortcut.TryParse(text, out Shortcut shortcut));
        Assert.Equal(0x2Cu, shortcut.Key);
    }

    [Fact]
    public void FunctionKeysStopAtF24()
    {
        Assert.True(Shortcut.TryParse("Alt+F24", out Shortcut f24));
        Assert.Equal(0x87u, f24.Key);
        // F25 is refused even though its form matches the other function keys.
        Assert.False(Shortcut.TryParse("F25", out _));
    }

    [Theory]
    [InlineData("Ctrl+A+B")]
    [InlineData("")]
    [InlineData("Ctrl+")]
    [InlineData("Ctrl")]
    public void RefusesTwoKeysNoKeyOrBlank(string text) => Assert.False(Shortcut.TryParse(text, out _));
}
