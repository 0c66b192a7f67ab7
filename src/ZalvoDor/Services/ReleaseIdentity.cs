using System.Diagnostics;
using System.Globalization;
using System.Security;
using System.Text.RegularExpressions;

namespace ZalvoDor.Services;

/// <summary>Proves that a downloaded update is this program's release: publisher signature, version and a plain local file.</summary>
internal static class ReleaseIdentity
{
    /// <summary>The publisher the update publication script requires in the signer's subject.</summary>
    private const string Publisher = "Sample Publisher";

    /// <summary>"1.2.3" or "v1.2.3" → "1.2.3"; anything else throws.</summary>
    internal static string NormalizeVersion(string text)
    {
        var match = Regex.Match(text, @"^[vV]?([0-9]{1,9})\.([0-9]{1,9})\.([0-9]{1,9})$");
        if (!match.Success) throw new FormatException("The release version is invalid: " + text);
        return string.Join(".", Enumerable.Range(1, 3).Select(i =>
            int.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>The canonical path of an existing regular file on a local drive; network paths and links are refused.</summary>
    internal static string RequireLocalFile(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new SecurityException("The update file path must be absolute.");
        string full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal)
            || new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network)
            throw new SecurityException("The update file must be on a local drive.");
        var attributes = File.GetAttributes(full);
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new SecurityException("The update file is not a regular file.");
        for (var folder = Directory.GetParent(full); folder is not null; folder = folder.Parent)
            if ((folder.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new SecurityException("The update file's folder is linked: " + folder.FullName);
        return full;
    }

    /// <summary>
    /// Checks that the program image is signed by the publisher and carries the version as its file version;
    /// returns the signer's thumbprint. Without <paramref name="requireTrustedSignature"/> the signature must
    /// be intact but its chain need not be trusted here (the publication script checks trust again).
    /// </summary>
    internal static string Verify(string image, string version, bool requireTrustedSignature) =>
        Check(image, version, requireTrustedSignature,
            info => new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart).ToString(3));

    /// <summary>The same for a setup program, by its product version, with a trusted signature.</summary>
    internal static string VerifyPackage(string file, string version) =>
        Check(file, version, true, info => info.ProductVersion is { } product
            ? NormalizeVersion(product.Split('+')[0].Trim()) : "");

    private static string Check(string path, string version, bool trusted, Func<FileVersionInfo, string> fileVersion)
    {
        string expected = NormalizeVersion(version);
        path = RequireLocalFile(path);
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        int result = CodeSignature.Verify(file, out var signer);
        using (signer)
        {
            if (signer is null || !(result == 0 || !trusted && CodeSignature.UntrustedChain.Contains(result)))
                throw new SecurityException($"The update signature is not valid (0x{result:X8}).");
            if (signer.Subject.IndexOf(Publisher, StringComparison.OrdinalIgnoreCase) < 0)
                throw new SecurityException("The update is not signed by the publisher.");
            string actual;
            try { actual = fileVersion(FileVersionInfo.GetVersionInfo(path)); }
            catch (FormatException) { actual = ""; }
            if (actual != expected)
                throw new SecurityException($"The update is version {actual}, not the offered {expected}.");
            return signer.Thumbprint;
        }
    }
}
