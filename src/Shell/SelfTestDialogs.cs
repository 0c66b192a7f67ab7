/*
 * Forces a file dialog to finish as if the user had accepted it, so self-tests can get past the
 * dialog without input.
 */
using System.Reflection;

namespace ZalvoDor.Shell;

/// <summary>Test-only completion for a file dialog.</summary>
internal static class SelfTestDialogs
{
    /// <summary>
    /// Uses reflection to set the private pending result to true and FileNames to the current
    /// FileName alone, then closes the dialog so it reports acceptance.
    /// </summary>
    internal static void Accept(Controls.FileDialog dialog)
    {
        typeof(Controls.FileDialog).GetField("_pendingResult", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(dialog, true);
        typeof(Controls.FileDialog).GetProperty("FileNames")!.SetValue(dialog, new[] { dialog.FileName });
        dialog.Close();
    }
}
