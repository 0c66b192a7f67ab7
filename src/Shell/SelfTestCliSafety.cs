using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>
/// Runs the command line in this process against settings and an album of its own under a scratch folder, with the
/// saved cursor preference set first, so a test can check that explicit options win over saved ones. The exit code
/// is the command line's.
/// </summary>
internal static class SelfTestCliSafety
{
    /// <summary>Takes <c>--selftest-cli-safety &lt;folder&gt; cursor-on|cursor-off &lt;cli args…&gt;</c>.</summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length < 4 || args[0] != "--selftest-cli-safety" || args[2] is not ("cursor-on" or "cursor-off"))
            return false;

        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        Settings.UseFolder(Path.Combine(folder, "settings"));
        CaptureLibrary.UseFolder(Path.Combine(folder, "library"));
        CaptureSettings.IncludeCursor = args[2] == "cursor-on";
        Cli.Program.Start(args[3..], attachConsole: false, code => App.Instance.Shutdown(code));
        return true;
    }
}
