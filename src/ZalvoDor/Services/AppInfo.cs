using System.Globalization;
using System.Reflection;

namespace ZalvoDor.Services;

/// <summary>The running program's version and release date.</summary>
internal static class AppInfo
{
    private static readonly Assembly Program = typeof(AppInfo).Assembly;

    internal static Version? AssemblyVersion => Program.GetName().Version;

    /// <summary>The published version, x.y.z; its release tag is "v" + this.</summary>
    internal static string Version => (AssemblyVersion ?? new Version(0, 0, 0)).ToString(3);

    /// <summary>The build's "ReleaseDate" assembly metadata, else the date the running image was written.</summary>
    internal static string ReleaseDate =>
        Program.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "ReleaseDate")?.Value
        ?? (Environment.ProcessPath is { } path
            ? File.GetLastWriteTime(path).ToString("d", CultureInfo.CurrentCulture) : "");
}
