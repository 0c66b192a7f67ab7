using System.Text;

namespace TorriTor.Deployment;

/// <summary>Windows PowerShell arguments that carry a script inline, so nothing on disk can change it before it runs.</summary>
internal static class ImmutablePowerShell
{
    /// <summary>The script as UTF-16LE base64 for -EncodedCommand: no quote or other character the caller must escape.</summary>
    internal static string Arguments(string script) =>
        "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
        + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
}
