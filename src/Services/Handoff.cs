/*
 * Hands a finished image to something outside the app: one of up to MaxApps user-chosen
 * executables kept as a JSON list in Settings, or a mail compose window through Simple MAPI.
 * FileFor picks the file to hand over, then OpenWith or EmailAsync delivers it. Both report
 * success as null and failure as a message string instead of throwing. EmailAsync runs SendMail on
 * its own thread; SendMail tries the Unicode MAPI entry point and falls back to the ANSI one, and
 * Send fills either pair of marshalling types through the IMapiFile and IMapiMessage setters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Services;

internal static class Handoff
{
    public const int MaxApps = 3;
    const int MapiLogonUi = 1, MapiDialog = 0x8, MapiUserAbort = 1;

    [DllImport("mapi32.dll", EntryPoint = "MAPISendMail", CharSet = CharSet.Ansi)]
    static extern int MAPISendMail(nint session, nint uiParam, MapiMessage message, int flags, int reserved);
    [DllImport("mapi32.dll", EntryPoint = "MAPISendMailW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int MAPISendMailW(nint session, nint uiParam, MapiMessageW message, int flags, int reserved);

    public static IReadOnlyList<string> Apps
    {
        get
        {
            // Malformed JSON, or an element that isn't a string (GetValue throws
            // InvalidOperationException), yields an empty list. Null elements become "" and are
            // dropped by IsProgram, as are programs that no longer exist.
            try { return Settings.Get("HandoffApps") is { } raw && JsonNode.Parse(raw) is JsonArray paths ? [.. paths.Select(n => n?.GetValue<string>() ?? "").Where(IsProgram).Take(MaxApps)] : []; }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { return []; }
        }
        // Unlike the getter, the setter also removes case-insensitive duplicates before keeping
        // the first three, so "C:\A.exe" and "c:\a.exe" are stored once.
        set => Settings.Set("HandoffApps", new JsonArray([.. value.Where(IsProgram).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxApps).Select(p => (JsonNode)p)]).ToJsonString());
    }

    public static bool IsProgram(string path) =>
        Path.IsPathFullyQualified(path) && Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path);

    public static string AppName(string path)
    {
        // Prefers the version resource's description; an empty one falls back to the bare file
        // name, so "C:\Tools\paint.exe" with no description gives "paint".
        try { var name = FileVersionInfo.GetVersionInfo(path).FileDescription; return name is { Length: > 0 } ? name : Path.GetFileNameWithoutExtension(path); }
        catch (IOException) { return Path.GetFileNameWithoutExtension(path); }
    }

    /// <summary>
    /// A previously saved file that still exists is reused; otherwise the image is written as a PNG
    /// into ImageDrag's session folder, and its cleanup applies.
    /// </summary>
    public static string? FileFor(BitmapSource image, string? saved) => saved is { } && File.Exists(saved) ? saved : ImageDrag.ExportFile(image);

    public static string? OpenWith(string app, string file)
    {
        if (!IsProgram(app)) return string.Format(LocaleManager.Loc("Str_Handoff_AppMissing"), app);
        try
        {
            // Without the shell, ArgumentList passes the path as one argument even when it
            // contains spaces. The process handle is released at once and the app is not waited
            // on.
            var start = new ProcessStartInfo(app) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file) ?? "" };
            start.ArgumentList.Add(file);
            Process.Start(start)?.Dispose();
            return null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { return e.Message; }
    }

    public static Task<string?> EmailAsync(string file)
    {
        var done = new TaskCompletionSource<string?>();
        var mapi = new Thread(() =>
        {
            // The task never faults: any exception becomes its message as the result, which
            // matches SendMail's null-or-message contract.
            try { done.SetResult(SendMail(file)); } catch (Exception e) { done.SetResult(e.Message); }
        }) { IsBackground = true, Name = "ZalvoDor email" };
        // MAPI is called from a dedicated single-threaded apartment; as a background thread it
        // won't keep the process alive while the dialog stays open.
        mapi.SetApartmentState(ApartmentState.STA);
        mapi.Start();
        return done.Task;
    }

    /// <summary>
    /// Field order mirrors the native message layout and must not change. Because this is a class,
    /// it is passed to the native call as a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    sealed class MapiMessage : IMapiMessage
    {
        internal int Reserved;
        internal string? subject, NoteText, MessageType, DateReceived, ConversationId;
        internal int Flags;
        internal nint Originator;
        internal int RecipientCount;
        internal nint Recipients;
        internal int fileCount;
        internal nint files;

        public string Subject { set => subject = value; }
        public int FileCount { set => fileCount = value; }
        public nint Files { set => files = value; }
    }

    struct MapiFileDesc : IMapiFile
    {
        internal int Reserved, Flags, position;
        internal string? pathName, fileName;
        internal nint FileType;

        public string PathName { set => pathName = value; }
        public string FileName { set => fileName = value; }
        public int Position { set => position = value; }
    }

    /// <summary>
    /// Same layout as MapiMessage, but strings are marshalled as UTF-16 for MAPISendMailW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    sealed class MapiMessageW : IMapiMessage
    {
        internal int Reserved;
        internal string? subject, NoteText, MessageType, DateReceived, ConversationId;
        internal int Flags;
        internal nint Originator;
        internal int RecipientCount;
        internal nint Recipients;
        internal int fileCount;
        internal nint files;

        public string Subject { set => subject = value; }
        public int FileCount { set => fileCount = value; }
        public nint Files { set => files = value; }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MapiFileDescW : IMapiFile
    {
        internal int Reserved, Flags, position;
        internal string? pathName, fileName;
        internal nint FileType;

        public string PathName { set => pathName = value; }
        public string FileName { set => fileName = value; }
        public int Position { set => position = value; }
    }

    interface IMapiFile
    {
        string PathName { set; }
        string FileName { set; }
        int Position { set; }
    }

    interface IMapiMessage
    {
        string Subject { set; }
        int FileCount { set; }
        nint Files { set; }
    }

    static string? SendMail(string file)
    {
        try
        {
            int status;
            try { status = Send<MapiFileDescW, MapiMessageW>(file, MAPISendMailW); }
            catch (EntryPointNotFoundException) { status = Send<MapiFileDesc, MapiMessage>(file, MAPISendMail); }
            // Status 0 and a user cancelling the dialog both count as success; any other status
            // returns the localized no-mail message.
            return status is 0 or MapiUserAbort ? null : LocaleManager.Loc("Str_Handoff_NoMail");
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return LocaleManager.Loc("Str_Handoff_NoMail"); }
    }

    static int Send<TFile, TMessage>(string file, Func<nint, nint, TMessage, int, int, int> send)
        where TFile : struct, IMapiFile where TMessage : class, IMapiMessage, new()
    {
        // The single attachment takes its path and display name from the file, and the subject
        // below is its name without extension, so "photo.png" gives "photo".
        var record = new TFile { Position = -1, PathName = file, FileName = Path.GetFileName(file) };
        var files = Marshal.AllocHGlobal(Marshal.SizeOf<TFile>());
        try
        {
            // StructureToPtr makes unmanaged copies of the strings; DestroyStructure in the
            // finally block frees them before the buffer itself is freed.
            Marshal.StructureToPtr(record, files, false);
            TMessage message = new() { Subject = Path.GetFileNameWithoutExtension(file), FileCount = 1, Files = files };
            // MapiLogonUi and MapiDialog let MAPI prompt for a profile and show the compose
            // window, so the user adds recipients before sending.
            return send(0, 0, message, MapiLogonUi | MapiDialog, 0);
        }
        finally { Marshal.DestroyStructure<TFile>(files); Marshal.FreeHGlobal(files); }
    }
}
