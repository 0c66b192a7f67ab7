using System.Diagnostics;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>Runs ZalvoDor.PrintScreen.exe, the UI Access helper that sees Print Screen where the hook cannot
/// (over elevated windows). ZalvoDor.exe carries the helper as a resource.</summary>
internal static class PrintScreenHelper
{
    private const string FileName = "ZalvoDor.PrintScreen.exe";

    /// <summary>The helper's exit codes (ZalvoDor.PrintScreen/Program.cs uses the same numbers).</summary>
    internal enum Exit { Stopped = 0, BadArguments = 1, WindowNotOurs = 2, NoStopEvent = 3, NoHook = 4, OwnerGone = 5 }

    /// <summary>Another helper to run instead of the installed one (self-tests).</summary>
    public static string? PathOverride { get; set; }

    /// <summary>Where the installed helper lives: beside ZalvoDor.exe, the secure place UI Access asks for.</summary>
    internal static string InstalledPath => Path.Combine(AppContext.BaseDirectory, FileName);

    private static string HelperPath => PathOverride ?? InstalledPath;

    public static bool IsInstalled => File.Exists(HelperPath);

    /// <summary>Starts the helper for the window, the modifier sets ("0,1") and the stop event; null on failure.</summary>
    public static IDisposable? Start(nint window, string modifiers, string stopEvent)
    {
        try
        {
            return Process.Start(new ProcessStartInfo(HelperPath, $"{Environment.ProcessId} {window} {modifiers} {stopEvent}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Writes the carried helper to <paramref name="path"/>, replacing a copy there only when asked.</summary>
    public static void Install(string path, bool overwrite)
    {
        using Stream carried = typeof(PrintScreenHelper).Assembly.GetManifestResourceStream(FileName)
            ?? throw new InvalidOperationException("This build does not carry the Print Screen helper.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        OutputFiles.WriteAtomic(path, overwrite, carried.CopyTo);
    }
}
