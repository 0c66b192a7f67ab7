/*
 * Lets command-line callers read, write, delete and add captures, opening the album on demand
 * through OpenForCli, which does nothing when the library is already open and otherwise tries
 * OpenAuto with the stored key. Each Try method returns false only when that open fails.
 * Exceptions thrown by the read, write, delete or add itself reach the caller.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Services;

internal static partial class CaptureLibrary
{
    /// <summary>Opens the album if needed and reads through <paramref name="read"/>; false only when it can't open.</summary>
    public static bool TryReadForCli(Action read)
    {
        if (!OpenForCli()) return false;
        read();
        return true;
    }

    public static bool TryWriteForCli(Action write)
    {
        if (!OpenForCli()) return false;
        write();
        return true;
    }

    public static bool TryDeleteFromCli(long id)
    {
        if (!OpenForCli()) return false;
        Delete(id);
        return true;
    }

    public static bool TryAddNowFromCli(BitmapSource image, DateTime taken, string mode, string? window, string? process,
        out long id, [NotNullWhen(true)] out string? reference)
    {
        id = 0;
        reference = null;
        if (!OpenForCli()) return false;
        id = AddNow(image, taken, mode, window, process);
        // The reference takes the album name from FilePath, which is the album active at this
        // moment.
        reference = CaptureReference(id);
        return true;
    }

    public static bool TryAddNowFromCli(BitmapSource image, DateTime taken, string mode, string? window, string? process, out long id) =>
        TryAddNowFromCli(image, taken, mode, window, process, out id, out _);

    /// <summary>The token the command line prints for a capture and `ZalvoDor.exe --open` takes back.</summary>
    public static string CaptureReference(long id) =>
        "library:" + Path.GetFileNameWithoutExtension(FilePath) + ":" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A password-protected album makes OpenAuto return false, so the command line never prompts
    /// for a password here.
    /// </summary>
    private static bool OpenForCli() => IsOpen || OpenAuto();
}
