using System.IO.Compression;
using System.Text;

namespace TorriTor.Deployment;

/// <summary>Windows PowerShell arguments that carry a script inline, so nothing on disk can change it before it runs.</summary>
internal static class ImmutablePowerShell
{
    /// <summary>
    /// The script, deflated and base64-encoded inside a small UTF-16LE -EncodedCommand that expands and runs it:
    /// no quote or other character the caller must escape, and short enough to nest in another command line.
    /// </summary>
    internal static string Arguments(string script)
    {
        using var packed = new MemoryStream();
        using (var deflate = new DeflateStream(packed, CompressionLevel.SmallestSize, leaveOpen: true))
            deflate.Write(Encoding.UTF8.GetBytes(script));
        string run = "$d=New-Object IO.Compression.DeflateStream((New-Object IO.MemoryStream(,[Convert]::FromBase64String('"
            + Convert.ToBase64String(packed.ToArray()) + "'))),([IO.Compression.CompressionMode]::Decompress));"
            + "$r=New-Object IO.StreamReader($d,[Text.Encoding]::UTF8);$s=$r.ReadToEnd();$r.Dispose();Invoke-Expression $s";
        return "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
            + Convert.ToBase64String(Encoding.Unicode.GetBytes(run));
    }
}
