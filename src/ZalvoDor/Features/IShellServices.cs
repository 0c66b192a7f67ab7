using System.Windows;

namespace ZalvoDor.Features;

/// Narrow host contract for shell-owned controllers.
internal interface IShellServices
{
    Window Window { get; }
    string Loc(string key);
    void SetStatus(string text);
}
