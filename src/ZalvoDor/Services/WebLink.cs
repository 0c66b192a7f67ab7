using System.Diagnostics;
using System.Windows;

namespace ZalvoDor.Services;

/// <summary>Opens one of the fixed destinations the settings tabs link to.</summary>
internal static class WebLink {
    /// <summary>Hands a URL to the system's default handler; failures are ignored.</summary>
    internal static void Open(string url) {
        // UseShellExecute lets the shell pick the URL's default handler.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
