using System.Globalization;
using ZalvoDor.Capture;

namespace ZalvoDor.Services;

/// Output names and writes: pattern names, unique reservations, and writes that never leave a half file in place.
internal static class OutputFiles
{
    private const string InvalidNameChars = "\\/:*?\"<>|";

    /// Where captures go when no folder was chosen: the Screenshots folder under Pictures.
    public static string DefaultFolder
    {
        get
        {
            var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (pictures.Length == 0)
                pictures = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
            return Path.Combine(pictures, "Screenshots");
        }
    }

    /// Expands the pattern's tokens, makes the result a valid file name and appends the extension.
    public static string FileName(string pattern, DateTime taken, CaptureMode mode, int width, int height, string extension)
    {
        var name = pattern
            .Replace("{yyyy}", taken.ToString("yyyy", CultureInfo.InvariantCulture))
            .Replace("{MM}", taken.ToString("MM", CultureInfo.InvariantCulture))
            .Replace("{dd}", taken.ToString("dd", CultureInfo.InvariantCulture))
            .Replace("{HH}", taken.ToString("HH", CultureInfo.InvariantCulture))
            .Replace("{mm}", taken.ToString("mm", CultureInfo.InvariantCulture))
            .Replace("{ss}", taken.ToString("ss", CultureInfo.InvariantCulture))
            .Replace("{mode}", ModeWord(mode))
            .Replace("{width}", width.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{height}", height.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var chars = name.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (char.IsControl(chars[i]) || InvalidNameChars.Contains(chars[i])) chars[i] = '_';
        return new string(chars) + "." + extension;
    }

    private static string ModeWord(CaptureMode mode) => mode switch
    {
        CaptureMode.Region => "region",
        CaptureMode.Window => "window",
        CaptureMode.Monitor => "monitor",
        CaptureMode.Qr => "qr",
        _ => "all",
    };

    /// Creates the folder and reserves the first free "name", "name (2)", ... with an empty file.
    public static string NextPath(string folder, string name)
    {
        Directory.CreateDirectory(folder);
        for (var n = 1; ; n++)
        {
            var path = Candidate(folder, name, n);
            try
            {
                new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None).Dispose();
                return path;
            }
            catch (IOException) when (Taken(path)) { }
        }
    }

    /// Writes a staging file beside the target and moves it into place; a failed writer leaves the target as it was.
    public static void WriteAtomic(string path, bool overwrite, Action<Stream> write)
    {
        var full = Path.GetFullPath(path);
        if (!overwrite && Taken(full)) throw new IOException($"The file '{full}' already exists.");
        var temp = Stage(Path.GetDirectoryName(full)!, write);
        try { File.Move(temp, full, overwrite); }
        catch
        {
            Discard(temp);
            throw;
        }
    }

    /// Writes the content once and publishes it under the first free name in the folder.
    public static string WriteUnique(string folder, string name, Action<Stream> write)
    {
        Directory.CreateDirectory(folder);
        var temp = Stage(Path.GetFullPath(folder), write);
        try { return PublishUnique(temp, folder, name); }
        catch
        {
            Discard(temp);
            throw;
        }
    }

    /// Moves a finished file into the folder under the first free name; never replaces an existing file.
    public static string PublishUnique(string source, string folder, string name)
    {
        Directory.CreateDirectory(folder);
        for (var n = 1; ; n++)
        {
            var path = Candidate(folder, name, n);
            try
            {
                File.Move(source, path, false);
                return path;
            }
            catch (IOException) when (Taken(path)) { }
        }
    }

    private static string Candidate(string folder, string name, int n) => n == 1
        ? Path.Combine(folder, name)
        : Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");

    private static bool Taken(string path) => File.Exists(path) || Directory.Exists(path);

    private static string Stage(string folder, Action<Stream> write)
    {
        var temp = Path.Combine(folder, $".ZalvoDor-{Guid.NewGuid():N}.tmp");
        try
        {
            using var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            write(stream);
            stream.Flush(true);
        }
        catch
        {
            Discard(temp);
            throw;
        }
        return temp;
    }

    private static void Discard(string temp)
    {
        try { File.Delete(temp); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
