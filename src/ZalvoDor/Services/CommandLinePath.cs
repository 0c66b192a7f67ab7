using Microsoft.Win32;
using ZalvoDor.Native;

namespace ZalvoDor.Services;

/// <summary>The install folder's entry in the user or machine PATH, so that `zalvodor` runs from any console.</summary>
internal static class CommandLinePath
{
    /// <summary>The PATH with the folder appended (empty entries dropped), or unchanged when it is already there.</summary>
    internal static string WithEntry(string path, string directory)
    {
        string[] entries = path.Split(';');
        if (entries.Any(entry => SameDirectory(entry, directory))) return path;
        return string.Join(";", entries.Where(entry => !string.IsNullOrWhiteSpace(entry)).Append(directory));
    }

    /// <summary>True when a PATH entry names the folder, ignoring quotes, outer spaces, case and a trailing separator.</summary>
    internal static bool SameDirectory(string entry, string directory) =>
        Normalize(entry).Length > 0 && string.Equals(Normalize(entry), Normalize(directory), StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string? text) =>
        (text ?? "").Replace("\"", "").Trim().TrimEnd('\\', '/');

    /// <summary>Drops the folder's entries from the key's Path value, keeping its kind and every other entry as written.</summary>
    internal static void RemoveFrom(RegistryKey environment, string directory)
    {
        if (environment.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string path) return;
        string[] entries = path.Split(';');
        string[] remaining = entries.Where(entry => !SameDirectory(entry, directory)).ToArray();
        if (remaining.Length != entries.Length)
            environment.SetValue("Path", string.Join(";", remaining), environment.GetValueKind("Path"));
    }

    /// <summary>Tells running programs (Explorer, new consoles) that the environment changed.</summary>
    internal static void BroadcastEnvironmentChange() =>
        Win32.SendMessageTimeout(0xFFFF, Win32.WM_SETTINGCHANGE, 0, "Environment", Win32.SMTO_ABORTIFHUNG, 2000, out _);
}
