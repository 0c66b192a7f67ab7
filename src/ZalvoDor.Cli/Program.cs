/*
 * Implements a command line front end: RunAsync takes the first argument as the command and passes
 * the rest to one handler per command. Each handler parses its arguments with Options and checks
 * how they combine. It then either works locally (capture, record, edit, read QR codes or text,
 * list monitors and windows, read or change settings and the library) or forwards a short command
 * string to the running app through SendToApp. Results go to Out as plain lines or as one JSON
 * object built by Json. Problems are raised as CliException with an exit code, which
 * RunAndExitAsync turns into a message on Err and the code passed to exit. OpenConsole must run
 * first, because it replaces the Out and Err writers that every handler shares, and options left
 * unset fall back to CaptureSettings, VideoSettings and TextRecognition values.
 */
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;
using ZalvoDor.Capture;
using ZalvoDor.Editor;
using ZalvoDor.Native;
using EvriFen.Qr;
using ZalvoDor.Services;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using ZalvoDor.Video;
using ZalvoDor.Shell;
using WpfClipboard = System.Windows.Clipboard;

namespace ZalvoDor.Cli;

/// Command line access to captures.
public static class Program
{
    /// <summary>
    /// Process exit codes returned by every handler; a CliException carries one of these, and the
    /// usage text documents the same four numbers.
    /// </summary>
    internal const int ExitOk = 0, ExitFailed = 1, ExitUsage = 2, ExitCancelled = 3;

    /// <summary>
    /// Shared writers for results and messages. They start as the console writers, and OpenConsole
    /// swaps both for UTF-8 writers, or for TextWriter.Null when that fails, so handlers must write
    /// through these fields rather than through Console directly.
    /// </summary>
    static TextWriter Out = Console.Out, Err = Console.Error;

    /// <summary>
    /// Default and cap for recent --limit. RecentListMax is also the upper bound CaptureAsync gives
    /// --count, so both stop at 1000.
    /// </summary>
    const int RecentListDefault = 20, RecentListMax = 1000;

    /// <summary>
    /// Raw string literal printed verbatim by PrintUsage: to Out for help, to Err when no command
    /// is given. The blank line before the closing quotes leaves a newline after the last line of
    /// text.
    /// </summary>
    const string Usage = """
        ZalvoDor command line

        Usage:
          zalvodor <command> [options]
          .\killershot <command> [options]   Portable copy, from its folder.
          ZalvoDor.exe --cli <command> [options]
          ZalvoDor.Cli.exe <command> [options]

        Commands:
          capture [options]               Take a screenshot and print where it was saved.
          qr <image|region> [--json]       Read QR codes locally without opening their links.
          edit <image> [options]          Rotate, flip, resize, frame or trim a picture file.
          text <image|region> [--copy]    Read the text in a picture on this computer.
          text <image> --rect <x,y,w,h>   Read only that part of the picture, in its pixels.
          text --languages                List the installed text recognition languages.
          recording pause|resume|stop|cancel  Control the running ZalvoDor's recording.
          collections [create|rename|delete]  List or manage collections; delete needs --yes.
          print <image>                   Open the picture in ZalvoDor's print preview.
          scroll                          Start a scrolling capture in the running ZalvoDor.
          paste [--out <file>]            Save the clipboard's picture to a file, or without
                                          --out open it in the running ZalvoDor.
          regions [remove <name> --yes]   List the saved regions, or remove one.
          exit                            Close the running ZalvoDor.
          record --seconds <n> [options]  Record the screen to MP4 or GIF for a set time.
          recent [options]                List, copy, export or open captures in the library.
          open <image>                    Open an image in the ZalvoDor editor.
          monitors                        List monitors with their numbers and bounds.
          windows [--limit <n>]           List capturable windows with their handles and titles.
          settings                        Show the capture and recording settings in use.
          settings --set <name>=<value>   Change one, using a name the list shows, such as
                                          capture.copyToClipboard=false or text.language=en-US.
                                          A running ZalvoDor uses it after a restart.
          version                         Print the ZalvoDor version.
          help                            Show this help.

        capture options:
          --mode region|window|monitor|all  What to capture. Default: the last mode used.
          --rect <x,y,width,height>       Capture this rectangle without the selector.
          --repeat                        Capture the last selected region again.
          --preset <name>                 Capture a saved region from the app's Saved regions.
          --interval <1-3600>             Seconds between captures; needs --count.
          --count <1-1000>                How many captures --interval takes.
          --monitor <n|primary|pointer>   Monitor number from the monitors command.
                                          Default: the monitor under the pointer.
          --window <handle|title>         Handle from the windows command, or part of a title.
                                          Default: the window in front.
          --pick                          Click the window to capture.
          --out <file|folder>             Save to this .png, .jpg or .jpeg file, or into this folder.
          --save, --no-save               Save to the output folder from settings.
          --format png|jpg                Image format when saving into a folder.
          --quality <10-100>              JPEG quality.
          --clipboard, --no-clipboard     Copy the capture to the clipboard.
          --delay <0-30>                  Seconds to wait before capturing.
          --cursor, --no-cursor           Include the mouse pointer.
          --shutter, --no-shutter         Play the shutter sound.
          --editor                        Open the capture in the editor.
          --no-recent                     Leave the capture out of the library.
          --overwrite                     Replace an existing --out file.
          --json                          Print the result as JSON.

        edit options (applied in this order; the original is kept unless --out names it):
          --trim                          Trim a plain border.
          --rotate right|left|180         Turn the picture.
          --flip horizontal|vertical      Mirror the picture.
          --resize <50%|1280x720|1280>    Resize; a lone width keeps the shape.
          --margin <1-2000>               Add a border of this many pixels.
          --margin-color <#RRGGBB>        Border color. Default: white.
          --out <file>                    Save here. Default: "<name> edited" beside the original.
          --quality <10-100>              JPEG quality.
          --overwrite, --json             The same as for capture.

        record options:
          --seconds <1-3600>              How long to record. Required. Ctrl+C stops early.
          --mode region|window|monitor|all  What to record. Default: region, chosen on screen.
          --rect, --monitor, --window, --pick  The same as for capture.
          --out <file|folder>             Save to this .mp4 or .gif file, or into this folder.
          --format mp4|gif                Default: the setting, or the --out file's extension.
          --fps <1-60>                    Frames per second.
          --quality small|balanced|high   MP4 quality.
          --sound none|system|mic|both    Sound for MP4 recordings.
          --gif-colors <2-256>            GIF palette size.
          --gif-size <10-100>             GIF size as a percentage of the recorded area.
          --loop, --no-loop               Loop the GIF.
          --cursor, --no-cursor           Include the mouse pointer.
          --clipboard                     Copy the finished file to the clipboard.
          --overwrite, --json             The same as for capture.

        recent options:
          --limit <1-1000>                How many captures to list. Default: 20.
          --search <words>                Only captures whose title, program, note,
                                          collection or text in the picture has every word.
          --copy <n>                      Copy capture n to the clipboard. 1 is the newest.
          --export <n> --out <file|folder>  Save a copy of capture n.
          --open <n>                      Open capture n in the editor.
          --delete <n> --yes              Delete capture n from the album. Cannot be undone.
          --move <n> --to <name|none>     Move capture n into a collection, or out of one.
          --note <n> --text <text>        Set capture n's note; empty text clears it.
          --json                          Print the result as JSON.

        Options left out follow your ZalvoDor settings.
        Exit codes: 0 success, 1 failure, 2 invalid command line, 3 cancelled.

        """;

    /// <summary>
    /// Value options (which take an argument) and flags (which take none) accepted by capture.
    /// Options.Parse rejects any name found in neither list, so a new capture option must be added
    /// here as well as read in CaptureOnceAsync.
    /// </summary>
    static readonly string[] CaptureValues =
        ["mode", "monitor", "window", "rect", "out", "format", "quality", "delay", "preset", "interval", "count"];
    static readonly string[] CaptureFlags =
        ["json", "clipboard", "no-clipboard", "save", "no-save", "cursor", "no-cursor", "shutter", "no-shutter", "pick", "editor", "no-recent", "overwrite", "repeat"];
    /// <summary>
    /// The same split for record. Names shared with capture, such as mode or rect, are parsed the
    /// same way but interpreted by RecordAsync.
    /// </summary>
    static readonly string[] RecordValues =
        ["mode", "monitor", "window", "rect", "out", "format", "seconds", "fps", "sound", "quality", "gif-colors", "gif-size"];
    static readonly string[] RecordFlags =
        ["json", "cursor", "no-cursor", "clipboard", "pick", "overwrite", "loop", "no-loop"];

    /// Runs the command line in its own WPF application.
    public static int RunConsole(string[] args)
    {
        // Hands the arguments to App through PendingCli before the application object is created;
        // Application.Run blocks until shutdown, and its return value is passed back as the exit
        // code.
        App.PendingCli = args;
        App app = new();
        app.InitializeComponent();
        return app.Run();
    }

    internal static void Start(string[] args, bool attachConsole, Action<int> exit,
        IEnumerable<IAudioCaptureSource>? audioSources = null)
    {
        // The console is set up before any command runs, because every handler writes through Out
        // and Err. RunAndExitAsync is not awaited: Start returns when the command first yields,
        // and the result arrives later through exit.
        OpenConsole(attachConsole);
        RunAndExitAsync(args, exit, audioSources);
    }

    private static async Task RunAndExitAsync(string[] args, Action<int> exit,
        IEnumerable<IAudioCaptureSource>? audioSources)
    {
        int code;
        try
        {
            code = await RunAsync(args, audioSources);
        }
        catch (CliException error)
        {
            // CliException messages are written as they are, and the exception's Code becomes the
            // exit code.
            Err.WriteLine(error.Message);
            code = error.Code;
        }
        catch (Exception error)
        {
            // Unexpected exceptions become exit 1. A blank message is replaced by the exception's
            // type name, and multi-line messages are flattened so the error stays on one line.
            Err.WriteLine(string.IsNullOrWhiteSpace(error.Message) ? error.GetType().Name : OneLine(error.Message));
            code = ExitFailed;
        }

        // Flush errors, for example from a closed output pipe, are swallowed so that exit is still
        // called with the computed code.
        try { Out.Flush(); Err.Flush(); }
        catch { }
        exit(code);
    }

    private static Task<int> RunAsync(string[] args, IEnumerable<IAudioCaptureSource>? audioSources)
    {
        // The CLI captures and writes; it never needs the app's background work.
        CaptureLibrary.BackgroundWork = false;
        // No command at all is a usage error: the help goes to Err and the exit code is 2.
        if (args.Length == 0) { PrintUsage(Err); return Task.FromResult(ExitUsage); }
        // The command word is lowercased for matching, so CAPTURE works too; the remaining
        // arguments go unchanged to the handler, which parses its own options.
        string[] rest = args[1..];
        switch (args[0].ToLowerInvariant())
        {
            case "help" or "--help" or "-h" or "/?":
                PrintUsage(Out);
                return Task.FromResult(ExitOk);
            case "version" or "--version":
                // version accepts no options or arguments: parsing with empty lists makes any
                // --option unknown, and NoPositionals rejects extra words.
                Options.Parse(rest, [], []).NoPositionals();
                Out.WriteLine(AppInfo.Version);
                return Task.FromResult(ExitOk);
            case "capture":
                return CaptureAsync(rest);
            case "qr":
                return QrAsync(rest);
            case "edit":
                // Synchronous handlers are wrapped with Task.FromResult so every branch returns
                // Task<int>. An exception they throw still reaches the try block in
                // RunAndExitAsync, because RunAsync is called inside it.
                return Task.FromResult(Edit(rest));
            case "text":
                return TextAsync(rest);
            case "recording":
                return RecordingControlAsync(rest);
            case "collections":
                return Task.FromResult(CollectionsCommand(rest));
            case "print":
                return PrintAsync(rest);
            case "scroll":
                // scroll and exit only forward a command string to the running app;
                // SimpleAppCommandAsync supplies the confirmation text.
                return SimpleAppCommandAsync(rest, "scroll", "Started a scrolling capture in ZalvoDor.");
            case "exit":
                return SimpleAppCommandAsync(rest, "exit", "Asked ZalvoDor to exit.");
            case "paste":
                return PasteAsync(rest);
            case "regions":
                return Task.FromResult(Regions(rest));
            case "record":
                return RecordAsync(rest, audioSources);
            case "recent":
                return Task.FromResult(Recent(rest));
            case "open":
                return Task.FromResult(Open(rest));
            case "monitors":
                return Task.FromResult(Monitors(rest));
            case "windows":
                return Task.FromResult(Windows(rest));
            case "settings":
                return Task.FromResult(SettingsCommand(rest));
            default:
                // An unknown command keeps the user's original spelling in the message and exits
                // with 2.
                throw new CliException($"Unknown command '{args[0]}'. Run zalvodor --help for the list.", ExitUsage);
        }
    }

    private static async Task<int> QrAsync(string[] args)
    {
        // qr accepts only --json. The single positional is either a file path or the literal word
        // region, compared ignoring case.
        Options options = Options.Parse(args, [], ["json"]);
        if (options.Positionals.Count != 1)
            throw new CliException("qr needs one image path, or region.", ExitUsage);
        BitmapSource image;
        if (options.Positionals[0].Equals("region", StringComparison.OrdinalIgnoreCase))
        {
            // Region mode freezes the current desktop without the pointer and lets the user drag
            // an area on that still image; dismissing the selector exits with 3.
            App.InitializeKit();
            FrozenDesktop frozen = FrozenDesktop.Capture(false);
            Win32.RECT? region = await new RegionSelector(frozen).RunAsync();
            if (region is null) return ExitCancelled;
            image = frozen.Crop(region.Value)
                ?? throw new CliException("The selected region is empty.", ExitFailed);
        }
        else
        {
            // The file is made absolute and checked before it is read fully into memory; any
            // exception from decoding it reaches RunAndExitAsync as exit 1.
            string path = Path.GetFullPath(options.Positionals[0]);
            if (!File.Exists(path))
                throw new CliException("The image file does not exist.", ExitFailed);
            byte[] bytes = await File.ReadAllBytesAsync(path);
            image = QrImages.Load(bytes);
        }
        // Decoding runs on a thread-pool thread through Task.Run. The result list may be empty, in
        // which case nothing is printed and the exit code is still 0.
        IReadOnlyList<QrResult> codes = await Task.Run(() => QrImages.Read(image));
        if (options.Has("json"))
        {
            // JSON output is one object with a codes array. Each entry carries the decoded text,
            // the symbol version, the error-correction level, the corner points, and a link object
            // from QrLink.Check with its disposition, its absolute URL or null, and its warnings.
            Out.WriteLine(Json(writer =>
            {
                writer.WriteStartObject();
                writer.WriteStartArray("codes");
                foreach (QrResult code in codes)
                {
                    QrLinkResult analysis = QrLink.Check(code.Text);
                    writer.WriteStartObject();
                    writer.WriteString("text", code.Text);
                    writer.WriteNumber("version", code.Version);
                    writer.WriteString("errorCorrection", code.ErrorCorrection.ToString());
                    writer.WriteStartArray("corners");
                    foreach (QrPoint corner in code.Corners)
                    {
                        writer.WriteStartObject();
                        writer.WriteNumber("x", corner.X);
                        writer.WriteNumber("y", corner.Y);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                    writer.WriteStartObject("link");
                    writer.WriteString("disposition", analysis.Disposition.ToString());
                    writer.WriteString("url", analysis.Url?.AbsoluteUri);
                    writer.WriteStartArray("warnings");
                    foreach (string warning in analysis.Warnings)
                        writer.WriteStringValue(warning);
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }));
        }
        else
        {
            // Plain output prints each decoded text on its own line, without the link analysis.
            foreach (QrResult code in codes) Out.WriteLine(code.Text);
        }
        return ExitOk;
    }

    private static async Task<int> RecordingControlAsync(string[] args)
    {
        Options options = Options.Parse(args, [], ["json"]);
        // Exactly one verb is required; the is-not pattern on the lowercased word lets pause,
        // resume, stop and cancel through in any letter case.
        if (options.Positionals.Count != 1 ||
            options.Positionals[0].ToLowerInvariant() is not ("pause" or "resume" or "stop" or "cancel"))
            throw new CliException("recording needs pause, resume, stop or cancel.", ExitUsage);
        string verb = options.Positionals[0].ToLowerInvariant();
        // The verb is prefixed to form the app command, so stop becomes record-stop. SendToApp
        // turns a missing or unresponsive app into exit 1.
        await SendToApp("record-" + verb);
        if (options.Has("json"))
            Out.WriteLine(Json(j => { j.WriteStartObject(); j.WriteString("sent", verb); j.WriteEndObject(); }));
        else
            Out.WriteLine("Sent " + verb + " to ZalvoDor.");
        return ExitOk;
    }

    private static async Task<int> PrintAsync(string[] args)
    {
        Options options = Options.Parse(args, [], ["json"]);
        if (options.Positionals.Count != 1)
            throw new CliException("print needs one image path.", ExitUsage);
        // The path is made absolute against the command line's working directory before it is
        // sent, so the app receives a path that does not depend on its own working directory.
        string path = Path.GetFullPath(options.Positionals[0]);
        if (!File.Exists(path)) throw new CliException($"The image does not exist: {path}", ExitFailed);
        // Loading the image here is only a check: an unreadable file fails with exit 1 before
        // anything is sent to the app.
        try { ImageOutput.Load(path); }
        catch (Exception error)
        { throw new CliException($"ZalvoDor cannot read that image: {OneLine(error.Message)}", ExitFailed); }
        // The app command is the prefix print: followed by the full path, in one string.
        await SendToApp("print:" + path);
        if (options.Has("json"))
            Out.WriteLine(Json(j => { j.WriteStartObject(); j.WriteString("printing", path); j.WriteEndObject(); }));
        else
            Out.WriteLine(path);
        return ExitOk;
    }

    private static async Task<int> SimpleAppCommandAsync(string[] args, string command, string done)
    {
        // Shared by scroll and exit: only --json is accepted and no positionals. The done text is
        // printed after SendToApp completes.
        Options options = Options.Parse(args, [], ["json"]);
        options.NoPositionals();
        await SendToApp(command);
        if (options.Has("json"))
            Out.WriteLine(Json(j => { j.WriteStartObject(); j.WriteString("sent", command); j.WriteEndObject(); }));
        else
            Out.WriteLine(done);
        return ExitOk;
    }

    private static async Task<int> PasteAsync(string[] args)
    {
        // paste has two modes, chosen by --out. Without it the clipboard is handed to the running
        // app; with it the picture is read here and written to the file.
        Options options = Options.Parse(args, ["out", "quality"], ["overwrite", "json"]);
        options.NoPositionals();
        string? outputValue = options.Value("out");
        if (outputValue is null)
        {
            // --overwrite and --quality only affect a saved file, so they are rejected rather than
            // ignored when nothing is saved.
            if (options.Has("overwrite") || options.Value("quality") is not null)
                throw new CliException("--overwrite and --quality go with --out.", ExitUsage);
            await SendToApp("paste");
            if (options.Has("json"))
                Out.WriteLine(Json(j => { j.WriteStartObject(); j.WriteString("sent", "paste"); j.WriteEndObject(); }));
            else
                Out.WriteLine("Sent the clipboard's picture to ZalvoDor.");
            return ExitOk;
        }
        // The clipboard is read in this process; a clipboard without a picture is a failure, exit
        // 1.
        BitmapSource image = ClipboardImages.FromClipboard()
            ?? throw new CliException("The clipboard holds no picture.", ExitFailed);
        string output = Path.GetFullPath(outputValue);
        // Quality falls back to the capture JPEG setting, and the overwrite flag is passed on to
        // ImageOutput.Save.
        ImageOutput.Save(image, output, options.Int("quality", 10, 100) ?? CaptureSettings.JpegQuality,
            options.Has("overwrite"));
        if (options.Has("json"))
            Out.WriteLine(Json(j =>
            {
                j.WriteStartObject();
                j.WriteString("path", output);
                j.WriteNumber("width", image.PixelWidth);
                j.WriteNumber("height", image.PixelHeight);
                j.WriteEndObject();
            }));
        else
            Out.WriteLine(output);
        return ExitOk;
    }

    private static int Regions(string[] args)
    {
        // regions has two forms: with no positionals it lists the presets, and remove followed by
        // exactly one name deletes one. The list pattern matches only the second shape.
        Options options = Options.Parse(args, [], ["json", "yes"]);
        if (options.Positionals is ["remove", var name])
        {
            // The name is matched in the current culture ignoring case, and the stored spelling is
            // used afterwards, so regions remove home removes Home.
            RegionPreset preset = RegionMemory.Presets.FirstOrDefault(
                p => p.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                ?? throw new CliException($"There is no saved region named '{name}'.", ExitFailed);
            // The name is checked before --yes, so a wrong name fails with exit 1 even when --yes
            // is also missing.
            if (!options.Has("yes")) throw new CliException("regions remove needs --yes.", ExitUsage);
            RegionMemory.RemovePreset(preset.Name);
            // A running copy re-reads the saved regions for its Alt+N keys; the request is queued before this returns.
            try { _ = App.SendCommandAsync("regions"); }
            catch (InvalidOperationException) { }
            Out.WriteLine(options.Has("json")
                ? Json(j => { j.WriteStartObject(); j.WriteString("removed", preset.Name); j.WriteEndObject(); })
                : $"Removed {preset.Name}.");
            return ExitOk;
        }
        options.NoPositionals();
        // --yes only applies to remove; giving it when listing is a usage error.
        if (options.Has("yes")) throw new CliException("--yes goes with regions remove.", ExitUsage);
        IReadOnlyList<RegionPreset> presets = RegionMemory.Presets;
        if (options.Has("json"))
        {
            Out.WriteLine(Json(j =>
            {
                j.WriteStartArray();
                // Preset order decides the shortcut: the first nine get Alt+1 to Alt+9 and later
                // ones a null shortcut. Place is optional, so x and y appear only for presets
                // fixed to a screen position.
                for (int i = 0; i < presets.Count; i++)
                {
                    RegionPreset p = presets[i];
                    j.WriteStartObject();
                    j.WriteString("name", p.Name);
                    if (i < 9) j.WriteString("shortcut", $"Alt+{i + 1}"); else j.WriteNull("shortcut");
                    j.WriteNumber("width", p.Width);
                    j.WriteNumber("height", p.Height);
                    if (p.Place is { } place) { j.WriteNumber("x", place.Left); j.WriteNumber("y", place.Top); }
                    j.WriteEndObject();
                }
                j.WriteEndArray();
            }));
            return ExitOk;
        }
        // An empty list prints a hint instead of nothing, with exit 0.
        if (presets.Count == 0)
        {
            Out.WriteLine("No saved regions. Save one from the capture menu's Saved regions.");
            return ExitOk;
        }
        for (int i = 0; i < presets.Count; i++)
        {
            RegionPreset p = presets[i];
            // Presets without a Place are shown as a size around the pointer; placed ones also
            // show their top-left corner.
            string place = p.Place is { } w
                ? $"{p.Width} x {p.Height} at {w.Left}, {w.Top}"
                : $"{p.Width} x {p.Height} around the pointer";
            // Alt+1 to Alt+9 are five characters wide, so the five spaces keep the names of later
            // presets in the same column.
            Out.WriteLine($"{(i < 9 ? $"Alt+{i + 1}" : "     ")}  {p.Name}  {place}");
        }
        return ExitOk;
    }

    private static async Task SendToApp(string command)
    {
        // InvalidOperationException is reported with a hint to start the app and TimeoutException
        // with its own message; both become exit 1, and any other exception passes through
        // unchanged.
        try { await App.SendCommandAsync(command); }
        catch (InvalidOperationException error) { throw new CliException($"{error.Message} Start it, then try again.", ExitFailed); }
        catch (TimeoutException error) { throw new CliException(error.Message, ExitFailed); }
    }

    private static async Task<int> TextAsync(string[] args)
    {
        // text either lists the recognition languages (--languages) or reads one picture; --rect
        // is honoured only for picture files.
        Options options = Options.Parse(args, ["rect"], ["json", "copy", "languages"]);
        if (options.Has("languages"))
        {
            // --languages stands alone: an image path or --copy given with it is a usage error.
            if (options.Positionals.Count != 0 || options.Has("copy"))
                throw new CliException("--languages takes no image.", ExitUsage);
            IReadOnlyList<(string Tag, string Name)> languages = TextRecognition.Languages;
            if (options.Has("json"))
                Out.WriteLine(Json(j =>
                {
                    j.WriteStartObject();
                    // The chosen tag may be null, which is written as JSON null; plain output then
                    // marks no line as chosen.
                    j.WriteString("chosen", TextRecognition.LanguageTag);
                    j.WriteStartArray("languages");
                    foreach (var (tag, name) in languages)
                    { j.WriteStartObject(); j.WriteString("tag", tag); j.WriteString("name", name); j.WriteEndObject(); }
                    j.WriteEndArray();
                    j.WriteEndObject();
                }));
            else
                foreach (var (tag, name) in languages)
                    Out.WriteLine(tag + "  " + name + (tag == TextRecognition.LanguageTag ? "  (chosen)" : ""));
            return ExitOk;
        }
        if (options.Positionals.Count != 1)
            throw new CliException("text needs one image path, or region.", ExitUsage);
        BitmapSource image;
        if (options.Positionals[0].Equals("region", StringComparison.OrdinalIgnoreCase))
        {
            // --rect is rejected with region, because the selector already defines the area to
            // read.
            if (options.Has("rect"))
                throw new CliException("--rect reads part of a picture file; with region, drag the area instead.", ExitUsage);
            App.InitializeKit();
            FrozenDesktop frozen = FrozenDesktop.Capture(false);
            Win32.RECT? region = await new RegionSelector(frozen).RunAsync();
            if (region is null) return ExitCancelled;
            image = frozen.Crop(region.Value) ?? throw new CliException("The selected region is empty.", ExitFailed);
        }
        else
        {
            // The path is made absolute and checked before loading, so a missing file fails with
            // exit 1 and a plain message instead of a decoder error.
            string path = Path.GetFullPath(options.Positionals[0]);
            if (!File.Exists(path)) throw new CliException("The image file does not exist.", ExitFailed);
            image = ImageOutput.Load(path);
            if (options.Value("rect") is { } rectText)
            {
                Win32.RECT rect = ParseRect(rectText);
                // --rect is in the picture's own pixels and must lie fully inside it. For a 100 x
                // 50 picture, 90,0,20,10 gives Right 110, beyond 100, and is rejected. Negative x
                // or y is also refused here, although ParseRect allows it for screen coordinates.
                if (rect.Left < 0 || rect.Top < 0 || rect.Right > image.PixelWidth || rect.Bottom > image.PixelHeight)
                    throw new CliException(
                        $"--rect falls outside the {image.PixelWidth} x {image.PixelHeight} picture.", ExitUsage);
                // Int32Rect takes a width and height, so they are recovered from the RECT edges:
                // 10,20,300,200 crops from 10,20 with size 300 x 200.
                image = new CroppedBitmap(image, new System.Windows.Int32Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top));
            }
        }
        // A null result from ReadAsync means no recognition language is available. An empty string
        // is a valid result and prints as an empty line.
        string? text = await TextRecognition.ReadAsync(image)
            ?? throw new CliException("Windows has no text recognition language installed.", ExitFailed);
        // Empty text is not copied, so the clipboard keeps its previous contents; a busy clipboard
        // surfaces as a COMException and becomes exit 1.
        if (options.Has("copy") && text.Length > 0)
            try { WpfClipboard.SetText(text); }
            catch (System.Runtime.InteropServices.COMException error)
            { throw new CliException("The clipboard is busy: " + OneLine(error.Message), ExitFailed); }
        if (options.Has("json"))
            Out.WriteLine(Json(j => { j.WriteStartObject(); j.WriteString("text", text); j.WriteEndObject(); }));
        else
            Out.WriteLine(text);
        return ExitOk;
    }

    private static int Edit(string[] args)
    {
        // edit takes seven value options and three flags. The input file stays untouched unless
        // --out names it and --overwrite is given.
        Options options = Options.Parse(args, ["rotate", "flip", "resize", "margin", "margin-color", "out", "quality"],
            ["trim", "overwrite", "json"]);
        if (options.Positionals.Count != 1)
            throw new CliException("edit needs one image path.", ExitUsage);
        string path = Path.GetFullPath(options.Positionals[0]);
        if (!File.Exists(path))
            throw new CliException("The image file does not exist.", ExitFailed);
        // --margin-color and --quality alone do not count as edits, so a run with only those is a
        // usage error.
        if (!options.Has("trim") && options.Value("rotate") is null && options.Value("flip") is null
            && options.Value("resize") is null && options.Value("margin") is null)
            throw new CliException("edit needs at least one of --trim, --rotate, --flip, --resize or --margin.", ExitUsage);
        // Quality is read and range-checked up front, so an invalid value fails before the picture
        // is loaded.
        int quality = options.Int("quality", 10, 100) ?? CaptureSettings.JpegQuality;
        // All steps work on one EditorDocument and run in a fixed order (trim, rotate, flip,
        // resize, margin), whatever order the options were typed in; done records each step for
        // the JSON steps array.
        EditorDocument document = new(ImageOutput.Load(path), path, null);
        List<string> done = [];
        // AutoCrop returning false means no plain border was found; the step is still listed,
        // marked as having had no effect.
        if (options.Has("trim")) done.Add(document.AutoCrop() ? "trim" : "trim (no plain border)");
        switch (options.Value("rotate")?.ToLowerInvariant())
        {
            case null: break;
            case "right" or "90": document.Rotate(true); done.Add("rotate right"); break;
            case "left" or "-90" or "270": document.Rotate(false); done.Add("rotate left"); break;
            // 180 is two right turns, so width and height end up the same as before.
            case "180": document.Rotate(true); document.Rotate(true); done.Add("rotate 180"); break;
            default: throw new CliException("--rotate must be right, left or 180.", ExitUsage);
        }
        switch (options.Value("flip")?.ToLowerInvariant())
        {
            case null: break;
            case "h" or "horizontal": document.Flip(true); done.Add("flip horizontal"); break;
            case "v" or "vertical": document.Flip(false); done.Add("flip vertical"); break;
            default: throw new CliException("--flip must be horizontal or vertical.", ExitUsage);
        }
        // ParseResize receives the size after trim and rotation, so a percentage or a lone width
        // applies to the current shape: a 1000 x 500 picture rotated right is 500 x 1000 at this
        // point.
        if (options.Value("resize") is { } size)
        {
            (int width, int height)? target = MainWindow.ParseResize(size, document.PixelWidth, document.PixelHeight)
                ?? throw new CliException("--resize takes a percentage (50%), a size (1280x720) or a width (1280).", ExitUsage);
            // ImageTooLargeException from scaling, or from adding the margin below, is a refusal
            // with exit 1, not a usage error.
            try { document.Scale(target.Value.width, target.Value.height); }
            catch (ImageTooLargeException error) { throw new CliException(error.Message, ExitFailed); }
            done.Add($"resize {target.Value.width}x{target.Value.height}");
        }
        // The margin must be 1 to 2000 pixels; --margin-color without --margin is never read.
        if (options.Int("margin", 1, 2000) is { } margin)
        {
            MediaColor color = MediaColors.White;
            if (options.Value("margin-color") is { } text)
            {
                // A missing # is added, so FF8000 and #FF8000 are equivalent; text that
                // ColorConverter cannot parse as a color is a usage error.
                try { color = (MediaColor)System.Windows.Media.ColorConverter.ConvertFromString(text.StartsWith('#') ? text : "#" + text); }
                catch (FormatException) { throw new CliException("--margin-color takes a hex color such as #FFFFFF.", ExitUsage); }
            }
            try { document.AddMargin(margin, color); }
            catch (ImageTooLargeException error) { throw new CliException(error.Message, ExitFailed); }
            done.Add($"margin {margin}");
        }
        // Render produces the final bitmap once, after all steps, and its size is what JSON
        // reports.
        BitmapSource image = document.Render();
        string saved;
        if (options.Value("out") is { } outPath)
        {
            saved = Path.GetFullPath(outPath);
            // Naming the original without --overwrite is a usage error (exit 2), while any other
            // existing file is a failure (exit 1). The path comparison ignores case, as Windows
            // file names do.
            if (string.Equals(saved, path, StringComparison.OrdinalIgnoreCase) && !options.Has("overwrite"))
                throw new CliException("--out names the original; add --overwrite to replace it.", ExitUsage);
            if (File.Exists(saved) && !options.Has("overwrite"))
                throw new CliException("The --out file exists; add --overwrite to replace it.", ExitFailed);
            ImageOutput.Save(image, saved, quality, options.Has("overwrite"));
        }
        else
        {
            // The default name keeps JPEG for .jpg and .jpeg sources and uses PNG for any other
            // extension: photo.jpeg becomes photo edited.jpg and scan.bmp becomes scan edited.png,
            // in the original's folder.
            string extension = Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" ? ".jpg" : ".png";
            saved = ImageOutput.SaveUnique(image, Path.GetDirectoryName(path)!,
                Path.GetFileNameWithoutExtension(path) + " edited" + extension, quality);
        }
        if (options.Has("json"))
            Out.WriteLine(Json(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("path", saved);
                writer.WriteNumber("width", image.PixelWidth);
                writer.WriteNumber("height", image.PixelHeight);
                writer.WriteStartArray("steps");
                foreach (string step in done) writer.WriteStringValue(step);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }));
        else
            Out.WriteLine(saved);
        return ExitOk;
    }

    private static async Task<int> CaptureAsync(string[] args)
    {
        // capture takes no positionals; every choice is an option, checked here and in
        // CaptureOnceAsync.
        Options options = Options.Parse(args, CaptureValues, CaptureFlags);
        options.NoPositionals();
        // The presence of --interval, not --count, turns the command into a series of shots.
        int? interval = options.Int("interval", 1, 3600);
        if (interval is { } seconds)
        {
            // --count is required with --interval so the series always ends, and its upper bound
            // reuses RecentListMax, 1000.
            int count = options.Int("count", 1, RecentListMax)
                ?? throw new CliException("--interval needs --count so it ends.", ExitUsage);
            if (count > 1)
            {
                string? outValue = options.Value("out");
                // With several shots, an --out that has an extension and is not an existing folder
                // would name a single file for every shot, so it is rejected; one shot may still
                // use a file.
                if (outValue is not null && Path.HasExtension(outValue) && !Directory.Exists(outValue))
                    throw new CliException("--interval with --count above 1 needs --out to be a folder, not a file.", ExitUsage);
            }
            // The editor and the window picker need user action for each shot, so they are refused
            // in a series.
            if (options.Has("editor") || options.Has("pick"))
                throw new CliException("--interval cannot be combined with --editor or --pick.", ExitUsage);

            int code = ExitOk;
            // The wait comes between shots, not before the first, and each shot also applies its
            // own --delay: --interval 5 --count 3 takes shots at about 0, 5 and 10 seconds plus
            // capture time. The first code that is not 0, such as a cancel, ends the series.
            for (int shot = 0; shot < count; shot++)
            {
                if (shot > 0) await Task.Delay(TimeSpan.FromSeconds(seconds));
                code = await CaptureOnceAsync(options);
                if (code != ExitOk) return code;
            }
            return code;
        }
        // Without --interval, --count has no meaning and is rejected.
        if (options.Has("count")) throw new CliException("--count is only used with --interval.", ExitUsage);
        return await CaptureOnceAsync(options);
    }

    private static async Task<int> CaptureOnceAsync(Options options)
    {
        // --repeat and --preset each supply a stored region, so only one may be given.
        if (options.Has("repeat") && options.Value("preset") is not null)
            throw new CliException("--repeat and --preset cannot be combined.", ExitUsage);
        // The fallback is the last mode used in the app, except that QR mode falls back to region,
        // since ParseMode offers no QR mode here.
        CaptureMode mode = ModeFor(options,
            CaptureSettings.LastMode == CaptureMode.Qr ? CaptureMode.Region : CaptureSettings.LastMode);
        // Each option left unset falls back to the matching capture setting; Switch throws when
        // both the on and the off form are given.
        int seconds = options.Int("delay", 0, 30) ?? CaptureSettings.DelaySeconds;
        bool cursor = options.Switch("cursor", "no-cursor") ?? CaptureSettings.IncludeCursor;
        bool shutter = options.Switch("shutter", "no-shutter") ?? CaptureSettings.PlaySound;
        bool copy = options.Switch("clipboard", "no-clipboard") ?? CaptureSettings.CopyToClipboard;
        bool? saveFlag = options.Switch("save", "no-save");
        string? outValue = options.Value("out");
        // --out already means save, so pairing it with --no-save is rejected.
        if (outValue is not null && saveFlag == false)
            throw new CliException("--out and --no-save cannot be combined.", ExitUsage);
        // Saving is on whenever --out is given; otherwise --save or --no-save decides, and then
        // the saveToFolder setting.
        bool save = outValue is not null || (saveFlag ?? CaptureSettings.SaveToFolder);
        string? requestedFormat = options.Value("format");
        string? outputFormat = requestedFormat is null ? null : ImageFormat(requestedFormat);
        int quality = options.Int("quality", 10, 100) ?? CaptureSettings.JpegQuality;
        bool recent = !options.Has("no-recent");
        bool editor = options.Has("editor");
        // At least one destination must remain once flags and settings are applied: a file, the
        // clipboard or the library. With all three off there is nothing to produce.
        if (!save && !copy && !recent)
            throw new CliException(
                "capture needs at least one output: a saved file, the clipboard, or the library.", ExitUsage);
        // The editor is opened with a path, either the saved file or the library reference, so it
        // needs one of those two outputs; the clipboard alone is not enough.
        if (editor && !save && !recent)
            throw new CliException("--editor needs a saved file or the library; drop --no-save or --no-recent.", ExitUsage);

        // --out is resolved before anything is captured, so a bad path, a wrong extension or an
        // existing file stops the command before the screen is touched.
        OutputTarget? target = outValue is null
            ? null
            : OutputTarget.ForImage(outValue, outputFormat, options.Has("overwrite"));
        // Format priority: the --out file's extension, then --format, then the setting. It is only
        // used to name files saved into a folder.
        string format = target?.Format ?? outputFormat ?? CaptureSettings.Format;

        // --rect is in screen pixels and may start at negative coordinates, which the virtual
        // screen uses for monitors left of or above the primary one.
        Win32.RECT? rect = options.Value("rect") is { } rectValue ? ParseRect(rectValue) : null;
        if (options.Has("repeat") || options.Value("preset") is not null)
        {
            // Stored regions are region captures, so --rect or an explicit non-region --mode
            // conflicts with them; an explicit --mode region is allowed.
            if (rect is not null || (mode != CaptureMode.Region && options.Value("mode") is not null))
                throw new CliException("--repeat and --preset capture a region; drop --rect and --mode.", ExitUsage);
            mode = CaptureMode.Region;
            // Monitors are listed now so the stored region can be checked against the current
            // layout.
            IReadOnlyList<MonitorBounds> monitors = FrozenDesktop.EnumerateMonitors();
            // Without --preset the last remembered region is used instead; the failure message
            // tells a region lost to a monitor change apart from one that was never captured.
            if (options.Value("preset") is { } name)
            {
                // Preset names match ignoring case in the current culture; an unknown name is a
                // usage error here, while regions remove treats it as exit 1.
                RegionPreset preset = RegionMemory.Presets.FirstOrDefault(
                    p => p.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                    ?? throw new CliException($"No saved region is called \"{name}\".", ExitUsage);
                // The preset is resolved against the pointer position and the current monitors;
                // Resolve returning false means it no longer lands on a screen, which is exit 1.
                Win32.POINT pointer; Win32.GetCursorPos(out pointer);
                if (!RegionMemory.Resolve(preset, pointer, monitors, out Win32.RECT place))
                    throw new CliException($"The saved region \"{preset.Name}\" is no longer on the screen.", ExitFailed);
                rect = place;
            }
            else if (RegionMemory.TryLast(monitors, out Win32.RECT last)) rect = last;
            else throw new CliException(
                RegionMemory.HasLast
                    ? "The monitors changed since the last region. Select it again with capture --mode region."
                    : "No region has been captured yet. Capture one with capture --mode region first.", ExitFailed);
        }
        // --window is only read in window mode and is resolved now, before any delay; IntPtr.Zero
        // means the front window is chosen later, after the delay.
        IntPtr window = mode == CaptureMode.Window && options.Value("window") is { } windowValue
            ? ResolveWindow(windowValue)
            : IntPtr.Zero;
        // A null monitor means the one under the pointer at capture time; a numbered or primary
        // monitor is fixed now.
        MonitorBounds? monitor = mode == CaptureMode.Monitor ? ResolveMonitor(options.Value("monitor")) : null;
        bool pick = options.Has("pick");

        // When the library is the only output, a read with an empty callback checks that the
        // library opens, so a closed library fails before any delay or selector.
        if (recent && !save && !copy && !CaptureLibrary.TryReadForCli(() => { }))
            throw new CliException(LibraryClosedReason(), ExitFailed);
        // The UI kit is initialized only for the interactive cases, a region without --rect or a
        // --pick, before a selector is shown.
        if ((mode == CaptureMode.Region && rect is null) || pick) App.InitializeKit();

        // The delay runs after validation and before the front window is read, so the user can
        // bring a window forward during it.
        if (seconds > 0) await Task.Delay(seconds * 1000);

        if (mode == CaptureMode.Window && window == IntPtr.Zero && !pick)
        {
            // The front window is mapped to its capturable top-level window; zero means no
            // capturable window is in front.
            window = WindowCapture.CapturableRoot(Win32.GetForegroundWindow());
            if (window == IntPtr.Zero)
                throw new CliException(
                    "No capturable window is in front. Pass --window with a handle or title, or --pick.", ExitFailed);
        }

        // The desktop is frozen once, including the pointer if requested. Every mode crops from
        // this image or, for windows, hands it to WindowCapture, and the shutter sounds right
        // after the freeze.
        FrozenDesktop frozen = FrozenDesktop.Capture(cursor);
        if (shutter) ShutterSound.Play();
        BitmapSource? bmp = null;
        bool usedGraphicsCapture = false;
        switch (mode)
        {
            case CaptureMode.Region when rect is not null:
                // --rect is clipped to the desktop, so a rectangle partly off-screen captures only
                // its visible part; one entirely outside is exit 1.
                Win32.RECT clipped = Win32.RECT.Intersect(rect.Value, frozen.Bounds);
                if (clipped.IsEmpty) throw new CliException("The --rect rectangle is outside the desktop.", ExitFailed);
                bmp = frozen.Crop(clipped);
                break;
            case CaptureMode.Region:
                Win32.RECT? chosen = await new RegionSelector(frozen).RunAsync();
                if (chosen is not null)
                {
                    bmp = frozen.Crop(chosen.Value);
                    // A region chosen on screen is remembered with the monitor layout, which is
                    // what --repeat reads back later.
                    RegionMemory.Remember(chosen.Value, frozen.Monitors);
                }
                break;
            case CaptureMode.Window:
                if (pick)
                {
                    RegionSelector windowPicker = new(frozen, windowOnly: true);
                    Win32.RECT? area = await windowPicker.RunAsync();
                    if (area is null) break;
                    // If the picker returns an area but no window, that area is cropped from the
                    // frozen image instead of capturing a window.
                    if (windowPicker.PickedWindow == IntPtr.Zero) { bmp = frozen.Crop(area.Value); break; }
                    window = windowPicker.PickedWindow;
                }
                (bmp, usedGraphicsCapture) = await WindowCapture.CaptureAsync(window, frozen, includeCursor: cursor);
                // WindowCapture also reports whether graphics capture was used, which JSON shows;
                // a null image from it is a failure, not a cancel.
                if (bmp is null) throw new CliException("The window could not be captured.", ExitFailed);
                break;
            case CaptureMode.Monitor:
                if (monitor is null)
                {
                    Win32.POINT position;
                    Win32.GetCursorPos(out position);
                    // With no --monitor, the monitor is looked up in the frozen desktop at the
                    // pointer position read now, after any delay.
                    monitor = frozen.MonitorAt(position);
                }
                bmp = frozen.Crop(monitor.Bounds);
                break;
            default:
                // All monitors, and any other mode, crop the full frozen bounds.
                bmp = frozen.Crop(frozen.Bounds);
                break;
        }
        // Only paths that leave no image reach this point, such as a dismissed selector or picker;
        // they end with a message on Err and exit 3.
        if (bmp is null)
        {
            Err.WriteLine("Capture cancelled.");
            return ExitCancelled;
        }
        // One timestamp is shared by the library entry, the file name pattern and the JSON taken
        // field.
        DateTime taken = DateTime.Now;
        List<string> warnings = [];
        long? libraryId = null;
        string? libraryReference = null;
        // Storing in the library is best effort here: a failure becomes a warning on Err, and the
        // command can still succeed through the file or the clipboard.
        if (recent)
        {
            try
            {
                IntPtr reference = window != IntPtr.Zero ? window : IntPtr.Zero;
                // The window title is recorded only when a window was captured; the out parameters
                // return the new library id and a reference string used for printing and for
                // opening the editor.
                if (!CaptureLibrary.TryAddNowFromCli(bmp, taken, ModeName(mode),
                        reference != IntPtr.Zero ? Win32.WindowTitle(reference) : null,
                        Win32.ProcessName(reference), out long assigned, out libraryReference))
                    throw new InvalidOperationException(LibraryClosedReason());
                libraryId = assigned;
            }
            catch (Exception error) { warnings.Add("The capture was not added to the library: " + OneLine(error.Message)); }
        }
        string? saved = null;
        if (save)
        {
            // An exact --out file was checked earlier. Otherwise a name is built from the file
            // name pattern, time, mode, size and format, and saved into the --out folder or the
            // settings folder.
            if (target?.File is { } exact)
            {
                ImageOutput.Save(bmp, exact, quality, options.Has("overwrite"));
                saved = exact;
            }
            else
            {
                string file = OutputFiles.FileName(
                    CaptureSettings.FileNamePattern, taken, mode, bmp.PixelWidth, bmp.PixelHeight, format);
                saved = ImageOutput.SaveUnique(bmp, target?.Folder ?? CaptureSettings.OutputFolder, file, quality);
            }
        }
        bool copied = false;
        string? clipboardFailure = null;
        // TryCopy reports failure instead of throwing; its reason is kept for the message below.
        if (copy) copied = ImageOutput.TryCopy(bmp, out clipboardFailure);
        // The editor opens the saved file when there is one and the library reference otherwise;
        // if the library add failed and nothing was saved, no editor opens.
        if (editor && (saved ?? libraryReference) is { } opened) OpenInEditor(opened);
        // JSON has a fixed set of fields plus monitor and window details when they apply; path and
        // libraryId are null when those outputs were not produced. Plain output prints the file
        // path, or the library reference when nothing was saved.
        if (options.Has("json"))
            Out.WriteLine(Json(j =>
            {
                j.WriteStartObject();
                j.WriteString("path", saved);
                if (libraryId is { } id) j.WriteNumber("libraryId", id); else j.WriteNull("libraryId");
                j.WriteString("mode", ModeName(mode));
                j.WriteNumber("width", bmp.PixelWidth);
                j.WriteNumber("height", bmp.PixelHeight);
                j.WriteBoolean("clipboard", copied);
                if (mode == CaptureMode.Monitor && monitor is not null)
                    j.WriteNumber("monitor", MonitorNumber(monitor));
                if (window != IntPtr.Zero)
                {
                    j.WriteString("window", Handle(window));
                    j.WriteString("title", Win32.WindowTitle(window));
                    j.WriteBoolean("graphicsCapture", usedGraphicsCapture);
                }
                j.WriteString("taken", taken.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                j.WriteEndObject();
            }));
        else if ((saved ?? libraryReference) is { } done)
            Out.WriteLine(done);
        // Warnings go to Err after the result, so Out carries only the result.
        foreach (string warning in warnings) Err.WriteLine(warning);
        // A requested clipboard copy that failed makes the exit code 1, even when the file or
        // library entry was written.
        if (copy && !copied)
        {
            Err.WriteLine("The clipboard is busy: " + OneLine(clipboardFailure ?? "another app is holding it"));
            return ExitFailed;
        }
        // Otherwise success needs at least one produced output, so a failed library add with no
        // file and no clipboard ends with exit 1.
        bool anyOutput = libraryId is not null || saved is not null;
        return (anyOutput || copied) ? ExitOk : ExitFailed;
    }

    private static async Task<int> RecordAsync(string[] args, IEnumerable<IAudioCaptureSource>? audioSources)
    {
        // record requires --seconds; everything else defaults from the video settings, and the
        // mode defaults to a region chosen on screen.
        Options options = Options.Parse(args, RecordValues, RecordFlags);
        options.NoPositionals();
        int seconds = options.Int("seconds", 1, 3600)
            ?? throw new CliException("record needs --seconds with a value from 1 to 3600.", ExitUsage);
        CaptureMode mode = ModeFor(options, CaptureMode.Region);
        string? requestedFormat = options.Value("format");
        // The format comes from the --out file's extension first, then --format, then the setting;
        // OutputTarget rejects an extension that disagrees with --format.
        string? outputFormat = requestedFormat is null ? null : VideoFormat(requestedFormat);
        string? outValue = options.Value("out");
        OutputTarget? target = outValue is null
            ? null
            : OutputTarget.ForVideo(outValue, outputFormat, options.Has("overwrite"));
        string format = target?.Format ?? outputFormat ?? VideoSettings.Format;
        bool gif = format == "gif";
        // GIF and MP4 each have their own default frame rate setting.
        int fps = options.Int("fps", 1, 60) ?? (gif ? VideoSettings.GifFps : VideoSettings.Mp4Fps);
        SoundSource? requestedSound = options.Value("sound") is { } soundValue ? ParseSound(soundValue) : null;
        // GIF has no sound, so an explicit sound other than none is a usage error; with none, or
        // no --sound at all, the sound is set to none.
        if (gif && requestedSound is not null and not SoundSource.None)
            throw new CliException("GIF recordings have no sound; drop --sound or record MP4.", ExitUsage);
        SoundSource sound = gif ? SoundSource.None : requestedSound ?? VideoSettings.Sound;
        // A --quality name overrides the bits-per-pixel setting; an invalid name is rejected even
        // when recording GIF.
        double bitsPerPixel = options.Value("quality") is { } quality
            ? Mp4Quality(quality) : VideoSettings.Mp4BitsPerPixel;
        int gifColors = options.Int("gif-colors", 2, 256) ?? VideoSettings.GifColors;
        int gifSize = options.Int("gif-size", 10, 100) ?? VideoSettings.GifSize;
        bool loop = options.Switch("loop", "no-loop") ?? VideoSettings.GifLoop;
        bool cursor = options.Switch("cursor", "no-cursor") ?? VideoSettings.IncludeCursor;
        // Window and monitor specs are resolved first, so an unknown title or monitor number fails
        // before anything is recorded.
        Win32.RECT? fixedRect = options.Value("rect") is { } rectValue ? ParseRect(rectValue) : null;
        IntPtr window = mode == CaptureMode.Window && options.Value("window") is { } spec
            ? ResolveWindow(spec) : IntPtr.Zero;
        MonitorBounds? monitor = mode == CaptureMode.Monitor ? ResolveMonitor(options.Value("monitor")) : null;
        bool pick = options.Has("pick");

        // The area each branch chooses is intersected with this virtual desktop afterwards.
        Win32.RECT desktop = VirtualDesktop();
        Win32.RECT area;
        switch (mode)
        {
            case CaptureMode.Region when fixedRect is not null:
                area = fixedRect.Value;
                break;
            // Without --pick, window mode records the window's frame bounds as a fixed rectangle,
            // using the front window when --window was not given.
            case CaptureMode.Window when !pick:
                if (window == IntPtr.Zero) window = WindowCapture.CapturableRoot(Win32.GetForegroundWindow());
                area = window != IntPtr.Zero && WindowCapture.FrameBounds(window) is { } frame
                    ? frame
                    : throw new CliException(
                        "No capturable window is in front. Pass --window with a handle or title, or --pick.", ExitFailed);
                break;
            // With no --monitor, the monitor containing the pointer is used, and the primary one
            // when the pointer is on none of them.
            case CaptureMode.Monitor:
                if (monitor is null)
                {
                    Win32.GetCursorPos(out Win32.POINT pointer);
                    monitor = FrozenDesktop.EnumerateMonitors().FirstOrDefault(m => m.Bounds.Contains(pointer))
                        ?? FrozenDesktop.EnumerateMonitors().First(m => m.Primary);
                }
                area = monitor.Bounds;
                break;
            // Region without --rect and window with --pick share the on-screen selector.
            // windowOnly limits it to windows, and a picked window handle is kept for the JSON
            // output.
            case CaptureMode.Region:
            case CaptureMode.Window:
                App.InitializeKit();
                RegionSelector selector = new(FrozenDesktop.Capture(false), windowOnly: mode == CaptureMode.Window);
                if (await selector.RunAsync() is not { } chosen)
                {
                    Err.WriteLine("Recording cancelled.");
                    return ExitCancelled;
                }
                if (selector.PickedWindow != IntPtr.Zero) window = selector.PickedWindow;
                area = chosen;
                break;
            default:
                area = desktop;
                break;
        }
        // The intersection trims areas that extend past the screens; an area left empty is exit 1.
        area = Win32.RECT.Intersect(area, desktop);
        if (area.IsEmpty) throw new CliException("The area to record is outside the desktop.", ExitFailed);
        // An MP4 needs even dimensions.
        if (!gif)
        {
            (int width, int height) = Mp4Encoder.EvenSize(area.Width, area.Height);
            area = new Win32.RECT(area.Left, area.Top, area.Left + width, area.Top + height);
        }

        // The file name is built from the pattern and the final area size, after any evening out
        // for MP4.
        string extension = gif ? "gif" : "mp4";
        string path = target?.File ?? "";
        // The staging folder is created inside the destination folder (the --out file's own folder
        // when one was given), so publishing only moves the file within that folder.
        string outputFolder = target?.File is { } folderFile
            ? Path.GetDirectoryName(folderFile)!
            : target?.Folder ?? VideoSettings.OutputFolder;
        string fileName = OutputFiles.FileName(
            VideoSettings.FileNamePattern, DateTime.Now, mode, area.Width, area.Height, extension);
        string? stageFolder = null;
        string? recordingPath = null;
        bool recordingComplete = false;
        Exception? recordingWarning = null;
        bool published = false;
        TimeSpan duration;
        IVideoSink? sink = null;
        Recorder? recorder = null;
        // stop is completed by Ctrl+C, and setting e.Cancel keeps the process alive so the
        // recording can be finished and saved.
        TaskCompletionSource stop = new();
        ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        try
        {
            // A uniquely named hidden folder holds the recording while it is written, so a partial
            // file never appears under the final name; failing to set the hidden attribute is
            // ignored.
            stageFolder = Path.Combine(outputFolder, $".ZalvoDor-staging-{Guid.NewGuid():N}");
            Directory.CreateDirectory(stageFolder);
            try { File.SetAttributes(stageFolder, File.GetAttributes(stageFolder) | FileAttributes.Hidden); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            recordingPath = OutputFiles.NextPath(stageFolder, "recording." + extension);
            // The sink is chosen by format. GIF gets the palette size, passed as 255 when 256 is
            // asked for, the size as a fraction (50 becomes 0.5) and the loop flag. MP4 gets bits
            // per pixel and an audio bitrate of 0 without sound, otherwise the kbps setting times
            // 1000.
            sink = gif
                ? new GifEncoder(recordingPath, colors: gifColors >= 256 ? 255 : gifColors,
                    scale: gifSize / 100.0, loop: loop)
                : new Mp4Encoder(recordingPath, bitsPerPixel,
                    audioBitrate: sound == SoundSource.None ? 0 : VideoSettings.AudioKbps * 1000);
            recorder = new Recorder(area, sink, fps, cursor, sound, audioSources);

            // The handler is attached just before recording starts and removed in finally, so
            // Ctrl+C outside this span keeps its usual effect.
            Console.CancelKeyPress += onCancel;
            await recorder.StartAsync();
            // Recording ends at the deadline, on Ctrl+C, or when the recorder reports a failure;
            // the 100 ms delay in WhenAny makes the loop re-check HasFailed at least that often.
            Task deadline = Task.Delay(seconds * 1000);
            while (!deadline.IsCompleted && !stop.Task.IsCompleted && !recorder.HasFailed)
                await Task.WhenAny(deadline, stop.Task, Task.Delay(100));
            // Elapsed is read before stopping, so the reported seconds reflect recording time
            // rather than the time spent finishing the file.
            duration = recorder.Elapsed;
            // An error while stopping is kept only if the recorder has already finalized the file,
            // and is then reported as a warning after saving; otherwise it aborts the recording.
            try { await recorder.StopAsync(); }
            catch (Exception error) when (recorder.IsFinalized) { recordingWarning = error; }
            recordingComplete = true;
            // Without an exact file, the recording is published into the output folder under the
            // generated name and PublishUnique returns the path it used; an exact file is moved
            // there, replacing an existing one only with --overwrite.
            if (target?.File is null) path = OutputFiles.PublishUnique(recordingPath, outputFolder, fileName);
            else if (options.Has("overwrite")) File.Move(recordingPath, path, overwrite: true);
            else File.Move(recordingPath, path);
            published = true;
        }
        catch (Exception error)
        {
            // On any failure the sink is disposed first, so the encoder is closed before its file
            // is deleted or reported.
            try { sink?.Dispose(); } catch { }
            // If the recording finished but could not be moved, the staged file is kept and the
            // error says where it is; before completion the partial file is deleted and the
            // original error rethrown.
            if (recordingComplete)
                throw new IOException($"The completed recording could not be saved to {target?.File ?? Path.Combine(outputFolder, fileName)}. It remains at {recordingPath}. {error.Message}", error);
            if (recordingPath is not null) TryDelete(recordingPath);
            throw;
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
            // The staging folder is removed after success or after an unfinished recording, but
            // kept when a finished one could not be published. Directory.Delete without recursion
            // removes only an empty folder, and its errors are ignored.
            if (stageFolder is not null && (!recordingComplete || published))
                try { Directory.Delete(stageFolder); } catch { }
        }
        if (recordingWarning is not null)
            Err.WriteLine("Recording saved with a warning: " + OneLine(recordingWarning.Message));

        bool copied = false;
        // --clipboard copies the file itself as a file drop, not the picture, with the retries in
        // CopyFileDrop.
        if (options.Has("clipboard")) copied = CopyFileDrop(path);
        if (options.Has("json"))
        {
            // JSON reports the encoder's output size when the sink type is known, since --gif-size
            // can scale a GIF, and falls back to the area size otherwise.
            int width = sink is GifEncoder g ? g.OutputWidth : sink is Mp4Encoder m ? m.OutputWidth : area.Width;
            int height = sink is GifEncoder gh ? gh.OutputHeight
                : sink is Mp4Encoder mh ? mh.OutputHeight : area.Height;
            Out.WriteLine(Json(j =>
            {
                j.WriteStartObject();
                j.WriteString("path", path);
                j.WriteString("format", format);
                j.WriteString("mode", ModeName(mode));
                j.WriteNumber("width", width);
                j.WriteNumber("height", height);
                j.WriteNumber("fps", fps);
                // The duration is rounded to two decimals; frames and dropped come from the
                // recorder.
                j.WriteNumber("seconds", Math.Round(duration.TotalSeconds, 2));
                j.WriteNumber("frames", recorder.Frames);
                j.WriteNumber("dropped", recorder.Dropped);
                j.WriteString("sound", SoundName(sound));
                j.WriteBoolean("clipboard", copied);
                if (window != IntPtr.Zero) j.WriteString("window", Handle(window));
                j.WriteEndObject();
            }));
        }
        else
        {
            Out.WriteLine(path);
        }
        // As with capture, a requested clipboard copy that failed turns a saved recording into
        // exit 1.
        if (options.Has("clipboard") && !copied)
        {
            Err.WriteLine("The clipboard is busy, so the file was not copied.");
            return ExitFailed;
        }
        return ExitOk;
    }

    private static int Recent(string[] args)
    {
        // recent either lists captures or performs one action on capture n. n counts from 1 in the
        // same list the listing prints, filtered by --search if given, so a number read from a
        // filtered list must be used with the same --search.
        Options options = Options.Parse(args,
            ["limit", "search", "copy", "export", "open", "delete", "move", "to", "note", "text", "out"],
            ["json", "overwrite", "yes"]);
        options.NoPositionals();
        // The action names present are collected in this fixed order, and more than one is a usage
        // error.
        string[] actions = new[] { "copy", "export", "open", "delete", "move", "note" }
            .Where(options.Has).ToArray();
        if (actions.Length > 1)
            throw new CliException("Use one of --copy, --export, --open, --delete, --move and --note at a time.", ExitUsage);
        // Each pairing rule works both ways: --to without --move and --move without --to both
        // fail, and likewise --text and --note.
        if (options.Has("to") != (actions is ["move"])) throw new CliException("--move and --to go together.", ExitUsage);
        if (options.Has("text") != (actions is ["note"])) throw new CliException("--note and --text go together.", ExitUsage);
        // Deleting requires --yes, and --yes is only accepted with delete.
        if (actions is ["delete"] && !options.Has("yes"))
            throw new CliException("--delete removes the capture from the album for good; add --yes to confirm.", ExitUsage);
        if (options.Has("yes") && actions is not ["delete"]) throw new CliException("--yes goes with --delete.", ExitUsage);
        if (options.Has("out") && (actions.Length == 0 || actions[0] != "export"))
            throw new CliException("--out goes with --export.", ExitUsage);
        string? action = actions.Length == 0 ? null : actions[0];
        if (action is not null && options.Has("limit"))
            throw new CliException("--limit only applies to the list.", ExitUsage);
        // --limit applies only to listing, with a default of 20 and a maximum of 1000; with an
        // action, limit is unused and set to 0.
        int limit = action is null ? options.Int("limit", 1, RecentListMax) ?? RecentListDefault : 0;
        // The action option's value is the capture number and must be at least 1; numbers past the
        // list size are caught inside the library read below. The action was found by Has, so its
        // value is present.
        int index = action is null ? 0 : options.Int(action, 1, int.MaxValue)!.Value;
        // Export resolves --out before the library is opened, so a bad path or an existing file
        // fails first.
        OutputTarget? exportTarget = action == "export"
            ? OutputTarget.ForImage(options.Value("out")
                ?? throw new CliException("--export needs --out with a file or folder.", ExitUsage), null, options.Has("overwrite"))
            : null;
        // Exports to a .jpg or .jpeg file are re-encoded from the decoded image; exports to a .png
        // file or to a folder write the bytes from LoadOutputPng unchanged.
        bool imageExport = action == "export" && exportTarget?.File is not null && exportTarget.Format != "png";

        IReadOnlyList<CaptureItem> items = [];
        Dictionary<long, string> collections = [];
        CaptureItem? selected = null;
        string? selectedReference = null;
        BitmapSource? image = null;
        byte[]? png = null;
        // All library reads happen inside one TryReadForCli callback, which returns false when the
        // library cannot be opened, explained by LibraryClosedReason. Collections are loaded only
        // for the listing, to name each capture's collection.
        if (!CaptureLibrary.TryReadForCli(() =>
        {
            items = CaptureLibrary.Items(options.Value("search"));
            if (action is null)
            {
                collections = CaptureLibrary.Collections()
                    .ToDictionary(c => c.Id, c => c.Name);
                return;
            }
            // A number past the end fails with exit 1 and a message saying how many captures there
            // are, or that the library is empty.
            if (index > items.Count)
                throw new CliException(items.Count == 0 ? "The library is empty." : $"There are only {items.Count} captures.", ExitFailed);
            selected = items[index - 1];
            selectedReference = CaptureLibrary.CaptureReference(selected.Id);
            if (action is "copy" || imageExport) image = CaptureLibrary.LoadOutput(selected.Id);
            else if (action == "export") png = CaptureLibrary.LoadOutputPng(selected.Id);
        }))
            throw new CliException(LibraryClosedReason(), ExitFailed);

        if (action is null)
        {
            // Only the first limit items are shown, while the JSON total counts every match.
            List<CaptureItem> shown = items.Take(limit).ToList();
            if (options.Has("json"))
                Out.WriteLine(Json(j =>
                {
                    j.WriteStartObject();
                    j.WriteNumber("total", items.Count);
                    j.WriteStartArray("items");
                    for (int i = 0; i < shown.Count; i++)
                    {
                        CaptureItem entry = shown[i];
                        j.WriteStartObject();
                        j.WriteNumber("index", i + 1);
                        j.WriteNumber("id", entry.Id);
                        j.WriteString("taken", entry.Taken.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                        j.WriteNumber("width", entry.Width);
                        j.WriteNumber("height", entry.Height);
                        // An empty mode string is written as null, and so is a collection id with
                        // no matching collection.
                        j.WriteString("mode", entry.Mode.Length > 0 ? entry.Mode : null);
                        j.WriteString("title", entry.Window);
                        j.WriteString("program", entry.Process);
                        j.WriteString("collection", entry.CollectionId is { } cid
                            && collections.TryGetValue(cid, out string? cname) ? cname : null);
                        j.WriteString("note", entry.Note);
                        j.WriteEndObject();
                    }
                    j.WriteEndArray();
                    j.WriteEndObject();
                }));
            else
                for (int i = 0; i < shown.Count; i++)
                {
                    CaptureItem entry = shown[i];
                    // Plain rows show the index right-aligned in three characters, the time, the
                    // size, and the window title or else the process name; TrimEnd drops the
                    // padding left when both are missing.
                    string who = entry.Window ?? entry.Process ?? "";
                    Out.WriteLine(string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"{i + 1,3}  {entry.Taken:yyyy-MM-dd HH:mm:ss}  {entry.Width}x{entry.Height}  {who}").TrimEnd());
                }
            return ExitOk;
        }

        // selected and its reference were set in the read callback, which always sets them when an
        // action is given.
        CaptureItem item = selected!;
        string result = selectedReference!;
        switch (action)
        {
            case "copy":
                if (!ImageOutput.TryCopy(image!, out string? clipboardFailure))
                    throw new CliException("The clipboard is busy: " + OneLine(clipboardFailure ?? "another app is holding it"), ExitFailed);
                break;
            // Re-encoding uses the capture JPEG quality setting. This guarded case must come
            // before the plain export case, which would otherwise take these exports too.
            case "export" when imageExport:
                ImageOutput.Save(image!, exportTarget!.File!, CaptureSettings.JpegQuality, options.Has("overwrite"));
                result = exportTarget.File!;
                break;
            case "export":
                string? export = exportTarget!.File;
                if (export is not null)
                {
                    // An exact .png file is written through WriteAtomic with the stored PNG bytes,
                    // honouring --overwrite.
                    OutputFiles.WriteAtomic(export, options.Has("overwrite"), stream => stream.Write(png!));
                    result = export;
                }
                else
                {
                    // A folder export names the file from the capture's own time, mode and size
                    // with the file name pattern, always as PNG; ModeFromKey turns the stored mode
                    // key back into a CaptureMode for that.
                    string file = OutputFiles.FileName(CaptureSettings.FileNamePattern, item.Taken,
                        ModeFromKey(item.Mode), item.Width, item.Height, "png");
                    result = OutputFiles.WriteUnique(exportTarget.Folder!, file, stream => stream.Write(png!));
                }
                break;
            case "open":
                // For every action except export, the printed result is the capture's library
                // reference.
                OpenInEditor(result);
                break;
            case "delete":
                // Deleting has its own library call; a false return means the library could not be
                // opened for the change.
                if (!CaptureLibrary.TryDeleteFromCli(item.Id))
                    throw new CliException(LibraryClosedReason(), ExitFailed);
                break;
            case "move":
                string to = options.Value("to")!;
                // --to none, in any letter case, takes the capture out of its collection; any
                // other name must match exactly one collection.
                bool none = to.Equals("none", StringComparison.OrdinalIgnoreCase);
                if (!CaptureLibrary.TryWriteForCli(() => CaptureLibrary.Move(item.Id, none ? null : FindCollection(to).Id)))
                    throw new CliException(LibraryClosedReason(), ExitFailed);
                break;
            case "note":
                // The note text is trimmed, and an empty result clears the note; Options allows an
                // empty value only for --text.
                string text = options.Value("text")!.Trim();
                if (!CaptureLibrary.TryWriteForCli(() => CaptureLibrary.SetNote(item.Id, text.Length == 0 ? null : text)))
                    throw new CliException(LibraryClosedReason(), ExitFailed);
                break;
        }
        if (options.Has("json"))
            Out.WriteLine(Json(j =>
            {
                j.WriteStartObject();
                j.WriteNumber("index", index);
                j.WriteNumber("id", item.Id);
                // Only export reports a path in JSON.
                if (action == "export") j.WriteString("path", result);
                j.WriteString("action", action);
                j.WriteEndObject();
            }));
        else
            Out.WriteLine(result);
        return ExitOk;
    }

    private static CaptureCollection FindCollection(string name)
    {
        // Names are trimmed and compared ignoring case; no match and several matches are both exit
        // 1, the latter telling the user to rename one in the app.
        List<CaptureCollection> matches = CaptureLibrary.Collections()
            .Where(c => c.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        return matches.Count switch
        {
            1 => matches[0],
            0 => throw new CliException($"There is no collection named {name}.", ExitFailed),
            _ => throw new CliException($"More than one collection is named {name}; rename one in the app first.", ExitFailed),
        };
    }

    private static int CollectionsCommand(string[] args)
    {
        Options options = Options.Parse(args, [], ["json", "yes"]);
        // No positional means list; otherwise the first word is the verb, in any letter case.
        string verb = options.Positionals.Count == 0 ? "list" : options.Positionals[0].ToLowerInvariant();
        // Each verb maps to the number of positionals it needs, counting the verb itself, and to
        // the usage shown when the count is wrong.
        var shape = verb switch
        {
            "list" => (1, "collections"),
            "create" => (2, "collections create <name>"),
            "rename" => (3, "collections rename <name> <new name>"),
            "delete" => (2, "collections delete <name> --yes"),
            _ => throw new CliException("collections takes list, create, rename or delete.", ExitUsage),
        };
        // Math.Max counts a bare collections as one positional, so it matches list: collections
        // and collections list both pass, while collections create needs exactly one name after
        // the verb.
        if (Math.Max(options.Positionals.Count, 1) != shape.Item1)
            throw new CliException($"Use {shape.Item2}.", ExitUsage);
        // --yes is required for delete and rejected for every other verb.
        if (options.Has("yes") != (verb == "delete"))
            throw new CliException(verb == "delete"
                ? "Deleting a collection cannot be undone (its captures stay in the album); add --yes to confirm."
                : "--yes goes with delete.", ExitUsage);
        IReadOnlyList<CaptureCollection> list = [];
        // Listing uses a read and every change a write; checks that need the current collections
        // run inside the write callback.
        if (verb == "list"
            ? !CaptureLibrary.TryReadForCli(() => list = CaptureLibrary.Collections())
            : !CaptureLibrary.TryWriteForCli(() =>
            {
                switch (verb)
                {
                    case "create":
                        // Blank names are refused, and a new name that already exists, ignoring
                        // case, is exit 1.
                        if (options.Positionals[1].Trim().Length == 0) throw new CliException("A collection needs a name.", ExitUsage);
                        if (CaptureLibrary.Collections().Any(c => c.Name.Equals(options.Positionals[1].Trim(), StringComparison.OrdinalIgnoreCase)))
                            throw new CliException($"A collection named {options.Positionals[1].Trim()} already exists.", ExitFailed);
                        CaptureLibrary.CreateCollection(options.Positionals[1]);
                        break;
                    case "rename":
                        if (options.Positionals[2].Trim().Length == 0) throw new CliException("A collection needs a name.", ExitUsage);
                        CaptureLibrary.RenameCollection(FindCollection(options.Positionals[1]).Id, options.Positionals[2]);
                        break;
                    case "delete":
                        CaptureLibrary.DeleteCollection(FindCollection(options.Positionals[1]).Id);
                        break;
                }
            }))
            throw new CliException(LibraryClosedReason(), ExitFailed);
        // After a change the last positional is echoed, trimmed: the new name for create and
        // rename, the deleted name for delete.
        if (verb != "list")
        {
            if (options.Has("json"))
                Out.WriteLine(Json(j => { j.WriteStartObject(); j.WriteString("action", verb);
                    j.WriteString("collection", options.Positionals[^1].Trim()); j.WriteEndObject(); }));
            else Out.WriteLine(options.Positionals[^1].Trim());
            return ExitOk;
        }
        // Each collection is reported with its name and capture count; plain output right-aligns
        // the count in six characters before the name.
        if (options.Has("json"))
            Out.WriteLine(Json(j =>
            {
                j.WriteStartObject();
                j.WriteStartArray("collections");
                foreach (CaptureCollection item in list)
                {
                    j.WriteStartObject();
                    j.WriteString("name", item.Name);
                    j.WriteNumber("captures", item.Count);
                    j.WriteEndObject();
                }
                j.WriteEndArray();
                j.WriteEndObject();
            }));
        else foreach (CaptureCollection item in list) Out.WriteLine(string.Create(
            System.Globalization.CultureInfo.InvariantCulture, $"{item.Count,6}  {item.Name}"));
        return ExitOk;
    }

    /// <summary>
    /// Explains a false return from the library try-methods: password-protected libraries are
    /// refused outright, otherwise the load error is shown on one line.
    /// </summary>
    private static string LibraryClosedReason()
        => CaptureLibrary.NeedsPassword
            ? "The command line cannot open password-protected libraries."
            : "The library could not be opened: " + OneLine(CaptureLibrary.LoadError ?? "unknown error");

    /// <summary>
    /// Turns a stored mode key back into a CaptureMode for file naming; unknown or empty keys fall
    /// back to region.
    /// </summary>
    private static CaptureMode ModeFromKey(string key)
        => key switch
        {
            "window" => CaptureMode.Window,
            "monitor" => CaptureMode.Monitor,
            "all" => CaptureMode.AllMonitors,
            _ => CaptureMode.Region,
        };

    /// <summary>
    /// open checks that the path exists and that the image decodes, then starts the editor and
    /// prints the absolute path.
    /// </summary>
    private static int Open(string[] args)
    {
        Options options = Options.Parse(args, [], ["json"]);
        if (options.Positionals.Count != 1)
            throw new CliException("open needs one image path.", ExitUsage);
        string path = Path.GetFullPath(options.Positionals[0]);
        if (!File.Exists(path))
            throw new CliException($"The image does not exist: {path}", ExitFailed);
        try { ImageOutput.Load(path); }
        catch (Exception error) { throw new CliException($"ZalvoDor cannot read that image: {OneLine(error.Message)}", ExitFailed); }
        OpenInEditor(path);
        if (options.Has("json"))
            Out.WriteLine(Json(j => { j.WriteStartObject(); j.WriteString("opened", path); j.WriteEndObject(); }));
        else
            Out.WriteLine(path);
        return ExitOk;
    }

    private static int Monitors(string[] args)
    {
        Options options = Options.Parse(args, [], ["json"]);
        options.NoPositionals();
        // Monitors are listed in OrderedMonitors order so the printed numbers match --monitor;
        // each one has its 1-based index, primary flag and bounds.
        List<MonitorBounds> monitors = OrderedMonitors();
        if (options.Has("json"))
            Out.WriteLine(Json(j =>
            {
                j.WriteStartObject();
                j.WriteStartArray("monitors");
                for (int i = 0; i < monitors.Count; i++)
                {
                    j.WriteStartObject();
                    j.WriteNumber("index", i + 1);
                    j.WriteBoolean("primary", monitors[i].Primary);
                    WriteBounds(j, monitors[i].Bounds);
                    j.WriteEndObject();
                }
                j.WriteEndArray();
                j.WriteEndObject();
            }));
        else
            for (int i = 0; i < monitors.Count; i++)
            {
                Win32.RECT b = monitors[i].Bounds;
                Out.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{i + 1}  {(monitors[i].Primary ? "primary" : "       ")}  {b.Left},{b.Top}  {b.Width}x{b.Height}"));
            }
        return ExitOk;
    }

    private static int Windows(string[] args)
    {
        Options options = Options.Parse(args, ["limit"], ["json"]);
        options.NoPositionals();
        // windows lists up to 100 by default and at most 500; limitReached in JSON says more
        // windows exist than were shown.
        int limit = options.Int("limit", 1, 500) ?? 100;
        IReadOnlyList<WindowBounds> all = FrozenDesktop.EnumerateWindows();
        List<WindowBounds> shown = [.. all.Take(limit)];
        // Handles are printed in the same 0x hex form that --window accepts.
        if (options.Has("json"))
            Out.WriteLine(Json(j =>
            {
                j.WriteStartObject();
                j.WriteStartArray("windows");
                foreach (WindowBounds window in shown)
                {
                    j.WriteStartObject();
                    j.WriteString("handle", Handle(window.Handle));
                    j.WriteString("title", Win32.WindowTitle(window.Handle));
                    j.WriteString("process", ProcessName(window.Handle));
                    WriteBounds(j, window.Bounds);
                    j.WriteEndObject();
                }
                j.WriteEndArray();
                j.WriteBoolean("limitReached", all.Count > shown.Count);
                j.WriteEndObject();
            }));
        else
            foreach (WindowBounds window in shown)
                Out.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{Handle(window.Handle),-12}{window.Bounds.Width,5}x{window.Bounds.Height,-5}  {ProcessName(window.Handle),-20}  {Win32.WindowTitle(window.Handle)}"));
        return ExitOk;
    }

    private static int SettingsCommand(string[] args)
    {
        Options options = Options.Parse(args, ["set"], ["json"]);
        options.NoPositionals();
        // --set hands off to SetSetting; without it every setting is printed as section.name =
        // value, with the same names --set accepts.
        if (options.Value("set") is { } assignment) return SetSetting(assignment, options.Has("json"));
        (string, object)[] capture =
        [
            ("lastMode", ModeName(CaptureSettings.LastMode)),
            ("copyToClipboard", CaptureSettings.CopyToClipboard),
            ("saveToFolder", CaptureSettings.SaveToFolder),
            ("outputFolder", CaptureSettings.OutputFolder),
            ("fileNamePattern", CaptureSettings.FileNamePattern),
            ("format", CaptureSettings.Format),
            ("jpegQuality", CaptureSettings.JpegQuality),
            ("delaySeconds", CaptureSettings.DelaySeconds),
            ("includeCursor", CaptureSettings.IncludeCursor),
            ("playSound", CaptureSettings.PlaySound),
            ("pickWindow", CaptureSettings.PickWindow),
            ("askToSave", CaptureSettings.AskToSave),
            ("openEditorAfterCapture", CaptureSettings.OpenEditorAfterCapture),
            ("notify", CaptureSettings.Notify),
            ("reviewFirst", CaptureSettings.ReviewFirst),
            ("copyFilePath", CaptureSettings.CopyFilePath),
            ("openWithApps", CaptureSettings.OpenWithApps),
            ("email", CaptureSettings.EmailCapture),
            ("printShrink", CaptureSettings.PrintShrink),
            ("printEnlarge", CaptureSettings.PrintEnlarge),
            ("printRotate", CaptureSettings.PrintRotate),
        ];
        (string, object)[] video =
        [
            ("format", VideoSettings.Format),
            ("mp4Fps", VideoSettings.Mp4Fps),
            ("mp4Quality", VideoSettings.Mp4Quality == 0 ? "small" : VideoSettings.Mp4Quality == 2 ? "high" : "balanced"),
            ("gifFps", VideoSettings.GifFps),
            ("gifColors", VideoSettings.GifColors),
            ("gifSize", VideoSettings.GifSize),
            ("gifLoop", VideoSettings.GifLoop),
            ("sound", SoundName(VideoSettings.Sound)),
            ("audioKbps", VideoSettings.AudioKbps),
            ("includeCursor", VideoSettings.IncludeCursor),
            ("countdown", VideoSettings.Countdown),
            ("copyFile", VideoSettings.CopyFile),
            ("notify", VideoSettings.Notify),
            ("outputFolder", VideoSettings.OutputFolder),
            ("fileNamePattern", VideoSettings.FileNamePattern),
        ];
        (string, object)[] shortcuts = [.. Enum.GetValues<ShortcutAction>().Select(
            a => (ShortcutName(a), (object)CaptureSettings.ShortcutText(a)))];
        (string, object)[] text = [("language", TextRecognition.LanguageTag ?? "windows")];
        // Sections and entries print in this order. An unset text language shows as windows, and
        // shortcuts are listed for reference but SetSetting has no names for them.
        var sections = new[]
        {
            ("capture", capture),
            ("recording", video),
            ("text", text),
            ("shortcuts", shortcuts),
        };
        // In JSON, booleans and integers keep their types and every other value is written through
        // ToString.
        if (options.Has("json"))
            Out.WriteLine(Json(j =>
            {
                j.WriteStartObject();
                foreach (var (section, values) in sections)
                {
                    j.WriteStartObject(section);
                    foreach (var (name, value) in values)
                    {
                        switch (value)
                        {
                            case bool b: j.WriteBoolean(name, b); break;
                            case int i: j.WriteNumber(name, i); break;
                            default: j.WriteString(name, value.ToString()); break;
                        }
                    }
                    j.WriteEndObject();
                }
                j.WriteEndObject();
            }));
        else
            foreach (var (section, values) in sections)
                foreach (var (name, value) in values) Out.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{section}.{name} = {(value is bool b ? (b ? "true" : "false") : value)}"));
        return ExitOk;
    }

    private static int SetSetting(string assignment, bool json)
    {
        // The split is at the first =, so a value may itself contain =; a missing = or an empty
        // name is a usage error.
        int split = assignment.IndexOf('=');
        if (split <= 0)
            throw new CliException("--set takes name=value, for example capture.copyToClipboard=false.", ExitUsage);
        // Name and value are trimmed, and the name is matched ignoring case, so
        // Capture.JpegQuality = 85 sets capture.jpegquality to 85.
        string name = assignment[..split].Trim(), raw = assignment[(split + 1)..].Trim();
        // Each arm builds an assignment that checks raw before storing it. An unknown name throws
        // while the switch itself is evaluated, outside the try below, so its message reaches the
        // user unprefixed.
        Action assign = name.ToLowerInvariant() switch
        {
            "capture.copytoclipboard" => () => CaptureSettings.CopyToClipboard = Boolean(raw),
            "capture.savetofolder" => () => CaptureSettings.SaveToFolder = Boolean(raw),
            "capture.outputfolder" => () => CaptureSettings.OutputFolder = ExistingFolder(raw),
            "capture.filenamepattern" => () => { if (raw.Length == 0) throw new CliException("The pattern cannot be empty.", ExitUsage); CaptureSettings.FileNamePattern = raw; },
            "capture.format" => () => CaptureSettings.Format = OneOf(raw, "png", "jpg"),
            "capture.jpegquality" => () => CaptureSettings.JpegQuality = Whole(raw, 10, 100),
            "capture.delayseconds" => () => CaptureSettings.DelaySeconds = Whole(raw, 0, 30),
            "capture.includecursor" => () => CaptureSettings.IncludeCursor = Boolean(raw),
            "capture.playsound" => () => CaptureSettings.PlaySound = Boolean(raw),
            "capture.pickwindow" => () => CaptureSettings.PickWindow = Boolean(raw),
            "capture.asktosave" => () => CaptureSettings.AskToSave = Boolean(raw),
            "capture.openeditoraftercapture" => () => CaptureSettings.OpenEditorAfterCapture = Boolean(raw),
            "capture.notify" => () => CaptureSettings.Notify = Boolean(raw),
            "capture.reviewfirst" => () => CaptureSettings.ReviewFirst = Boolean(raw),
            "capture.copyfilepath" => () => CaptureSettings.CopyFilePath = Boolean(raw),
            "capture.openwithapps" => () => CaptureSettings.OpenWithApps = Boolean(raw),
            "capture.email" => () => CaptureSettings.EmailCapture = Boolean(raw),
            "capture.printshrink" => () => CaptureSettings.PrintShrink = Boolean(raw),
            "capture.printenlarge" => () => CaptureSettings.PrintEnlarge = Boolean(raw),
            "capture.printrotate" => () => CaptureSettings.PrintRotate = Boolean(raw),
            "recording.format" => () => VideoSettings.Format = OneOf(raw, "mp4", "gif"),
            "recording.mp4fps" => () => VideoSettings.Mp4Fps = Choice(raw, VideoSettings.Mp4FpsChoices),
            "recording.mp4quality" => () => VideoSettings.Mp4Quality =
                OneOf(raw, "small", "balanced", "high") is "small" ? 0 : raw.ToLowerInvariant() == "high" ? 2 : 1,
            "recording.giffps" => () => VideoSettings.GifFps = Choice(raw, VideoSettings.GifFpsChoices),
            "recording.gifcolors" => () => VideoSettings.GifColors = Choice(raw, VideoSettings.GifColorChoices),
            "recording.gifsize" => () => VideoSettings.GifSize = Choice(raw, VideoSettings.GifSizeChoices),
            "recording.gifloop" => () => VideoSettings.GifLoop = Boolean(raw),
            "recording.sound" => () => VideoSettings.Sound = ParseSound(raw),
            "recording.audiokbps" => () => VideoSettings.AudioKbps = Choice(raw, VideoSettings.AudioKbpsChoices),
            "recording.includecursor" => () => VideoSettings.IncludeCursor = Boolean(raw),
            "recording.countdown" => () => VideoSettings.Countdown = Boolean(raw),
            "recording.copyfile" => () => VideoSettings.CopyFile = Boolean(raw),
            "recording.notify" => () => VideoSettings.Notify = Boolean(raw),
            "recording.outputfolder" => () => VideoSettings.OutputFolder = ExistingFolder(raw),
            "recording.filenamepattern" => () => { if (raw.Length == 0) throw new CliException("The pattern cannot be empty.", ExitUsage); VideoSettings.FileNamePattern = raw; },
            "text.language" => () => TextRecognition.LanguageTag =
                raw.Length == 0 || raw.Equals("windows", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : TextRecognition.Languages.Any(l => l.Tag.Equals(raw, StringComparison.OrdinalIgnoreCase))
                        ? raw
                        : throw new CliException("That language is not installed; see zalvodor text --languages.", ExitUsage),
            _ => throw new CliException($"Unknown setting {name}. The settings command lists the names; shortcuts are set in the app.", ExitUsage),
        };
        // Usage errors from the checks are prefixed with the setting name as typed, for example
        // capture.jpegQuality: Use a whole number from 10 to 100.; the exit 1 failure from
        // ExistingFolder passes through unprefixed.
        try { assign(); }
        catch (CliException error) when (!error.Message.StartsWith("Unknown", StringComparison.Ordinal) && error.Code == ExitUsage)
        { throw new CliException($"{name}: {error.Message}", ExitUsage); }
        if (json)
            Out.WriteLine(Json(j =>
            {
                j.WriteStartObject();
                j.WriteString("set", name);
                // The echoed value is the trimmed raw text, not the normalized stored value.
                j.WriteString("value", raw);
                j.WriteEndObject();
            }));
        else
            Out.WriteLine($"{name} = {raw}");
        return ExitOk;
    }

    /// <summary>
    /// Options that imply a mode are collected in a fixed order: --rect means region, --window and
    /// --pick mean window, --monitor means monitor.
    /// </summary>
    private static CaptureMode ModeFor(Options o, CaptureMode fallback)
    {
        List<(string Name, CaptureMode Mode)> implied = [];
        if (o.Has("rect")) implied.Add(("rect", CaptureMode.Region));
        if (o.Has("window")) implied.Add(("window", CaptureMode.Window));
        if (o.Has("pick")) implied.Add(("pick", CaptureMode.Window));
        if (o.Has("monitor")) implied.Add(("monitor", CaptureMode.Monitor));
        // Two implied modes that differ conflict, and the message names the first option and the
        // first one that disagrees with it: --monitor 2 --rect 0,0,10,10 reports --rect and
        // --monitor.
        if (implied.Select(i => i.Mode).Distinct().Count() > 1)
            throw new CliException(
                $"--{implied[0].Name} and --{implied.First(i => i.Mode != implied[0].Mode).Name} cannot be combined.", ExitUsage);
        // --window and --pick imply the same mode, so their conflict needs its own check.
        if (o.Has("window") && o.Has("pick"))
            throw new CliException("--window and --pick cannot be combined.", ExitUsage);
        if (o.Value("mode") is { } m)
        {
            CaptureMode explicitMode = ParseMode(m);
            // An explicit --mode must agree with any implied mode, so --mode all --monitor 2 is
            // rejected; with no --mode the first implied mode wins, and without one the fallback.
            if (implied.Count > 0 && implied[0].Mode != explicitMode)
                throw new CliException($"--{implied[0].Name} does not apply to --mode {m}.", ExitUsage);
            return explicitMode;
        }
        return implied.Count > 0 ? implied[0].Mode : fallback;
    }

    private static CaptureMode ParseMode(string text) =>
        text.ToLowerInvariant() switch
        {
            "region" => CaptureMode.Region,
            "window" => CaptureMode.Window,
            "monitor" => CaptureMode.Monitor,
            "all" => CaptureMode.AllMonitors,
            _ => throw new CliException("--mode must be region, window, monitor or all.", ExitUsage),
        };

    /// <summary>
    /// Anything other than the four named modes is reported as all.
    /// </summary>
    private static string ModeName(CaptureMode mode) =>
        mode == CaptureMode.Qr ? "qr"
        : mode == CaptureMode.Region ? "region"
        : mode == CaptureMode.Window ? "window"
        : mode == CaptureMode.Monitor ? "monitor"
        : "all";

    /// <summary>
    /// jpeg is accepted and normalized to jpg.
    /// </summary>
    private static string ImageFormat(string text) =>
        text.ToLowerInvariant() switch { "png" => "png", "jpg" or "jpeg" => "jpg", _ => throw new CliException("--format must be png or jpg.", ExitUsage) };

    private static string VideoFormat(string text) =>
        text.ToLowerInvariant() switch { "mp4" => "mp4", "gif" => "gif", _ => throw new CliException("--format must be mp4 or gif.", ExitUsage) };

    /// <summary>
    /// mic and microphone are both accepted.
    /// </summary>
    private static SoundSource ParseSound(string text) =>
        text.ToLowerInvariant() switch
        {
            "none" => SoundSource.None,
            "system" => SoundSource.System,
            "mic" or "microphone" => SoundSource.Microphone,
            "both" => SoundSource.Both,
            _ => throw new CliException("--sound must be none, system, mic or both.", ExitUsage),
        };

    private static string SoundName(SoundSource sound) =>
        sound == SoundSource.System ? "system"
        : sound == SoundSource.Microphone ? "mic"
        : sound == SoundSource.Both ? "both" : "none";

    /// <summary>
    /// Named MP4 qualities map to fixed values that the encoder receives as bits per pixel.
    /// </summary>
    private static double Mp4Quality(string text) =>
        text.ToLowerInvariant() switch { "small" => .04, "balanced" => .09, "high" => .2,
            _ => throw new CliException("--quality must be small, balanced or high.", ExitUsage) };

    /// <summary>
    /// Shortcut actions without a special name are listed under their enum name.
    /// </summary>
    private static string ShortcutName(ShortcutAction action) =>
        action switch
        {
            ShortcutAction.LastMode => "lastMode",
            ShortcutAction.Window => "window",
            ShortcutAction.Monitor => "monitor",
            ShortcutAction.AllMonitors => "all",
            ShortcutAction.Video => "record",
            ShortcutAction.RepeatRegion => "repeatRegion",
            ShortcutAction.Interval => "interval",
            _ => action.ToString(),
        };

    /// <summary>
    /// Accepts true, on, yes or 1 and false, off, no or 0, in any letter case.
    /// </summary>
    internal static bool Boolean(string v) => v.ToLowerInvariant() switch { "true" or "on" or "yes" or "1" => true, "false" or "off" or "no" or "0" => false, _ => throw new CliException("Use true or false.", ExitUsage) };
    /// <summary>
    /// NumberStyles.None allows digits only, so signs, spaces and separators are rejected; both
    /// ends of the range are allowed.
    /// </summary>
    internal static int Whole(string v, int min, int max) => int.TryParse(v, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n) && n >= min && n <= max ? n : throw new CliException($"Use a whole number from {min} to {max}.", ExitUsage);
    /// <summary>
    /// Only values from the offered list are accepted, and the message lists them.
    /// </summary>
    internal static int Choice(string v, int[] choices) => int.TryParse(v, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n) && choices.Contains(n) ? n : throw new CliException($"Use one of {string.Join(", ", choices)}.", ExitUsage);
    /// <summary>
    /// The folder is made absolute and must already exist; a missing folder is exit 1, not a usage
    /// error.
    /// </summary>
    internal static string ExistingFolder(string v) { string path = Path.GetFullPath(v); return Directory.Exists(path) ? path : throw new CliException($"That folder does not exist: {path}", ExitFailed); }
    /// <summary>
    /// Returns the allowed spelling rather than the input, so a setting stores the normalized form,
    /// jpg for JPG.
    /// </summary>
    internal static string OneOf(string v, params string[] allowed) => allowed.FirstOrDefault(a => a.Equals(v, StringComparison.OrdinalIgnoreCase)) ?? throw new CliException("Use " + string.Join(", ", allowed) + ".", ExitUsage);

    /// <summary>
    /// Parses x,y,width,height into a RECT of edges: 10,20,300,200 becomes left 10, top 20, right
    /// 310, bottom 220. Negative x and y are allowed, width and height must be positive, and spaces
    /// around the parts are ignored.
    /// </summary>
    private static Win32.RECT ParseRect(string text)
    {
        string[] parts = text.Split(',');
        if (parts.Length == 4
            && int.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int x)
            && int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int y)
            && int.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int width)
            && int.TryParse(parts[3].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int height)
            && width > 0 && height > 0)
            return new(x, y, x + width, y + height);
        throw new CliException("--rect must be x,y,width,height in screen pixels, for example 0,0,800,600.", ExitUsage);
    }

    /// <summary>
    /// A numeric spec is always taken as a handle, never as a title; decimal and 0x hex are both
    /// accepted, matching the form Handle prints.
    /// </summary>
    private static IntPtr ResolveWindow(string spec)
    {
        // active maps to IntPtr.Zero, which the callers treat as use the front window.
        if (spec.Equals("active", StringComparison.OrdinalIgnoreCase)) return IntPtr.Zero;
        if ((spec.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? long.TryParse(spec[2..], System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out long asHex)
                : long.TryParse(spec, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out asHex)))
        {
            IntPtr handle = new(asHex);
            if (!Win32.IsWindow(handle))
                throw new CliException($"No window has the handle {spec}.", ExitFailed);
            // A handle is replaced by its capturable root window; a live handle without one is
            // minimized, hidden or otherwise not capturable.
            IntPtr root = WindowCapture.CapturableRoot(handle);
            if (root == IntPtr.Zero)
                throw new CliException($"Window {spec} is minimized, hidden or cannot be captured.", ExitFailed);
            return root;
        }
        // Titles are searched in two passes, an exact match ignoring case first and then a
        // substring match, so notes picks a window titled Notes even when Notes draft comes
        // earlier. Title matches are returned as listed, without CapturableRoot.
        IReadOnlyList<WindowBounds> windows = FrozenDesktop.EnumerateWindows();
        foreach (WindowBounds window in windows)
            if (Win32.WindowTitle(window.Handle).Equals(spec, StringComparison.OrdinalIgnoreCase))
                return window.Handle;
        foreach (WindowBounds window in windows)
            if (Win32.WindowTitle(window.Handle).Contains(spec, StringComparison.OrdinalIgnoreCase))
                return window.Handle;
        throw new CliException($"No capturable window title contains '{spec}'. Run zalvodor windows to list them.", ExitFailed);
    }

    /// Null follows the pointer at capture time.
    private static MonitorBounds? ResolveMonitor(string? spec)
    {
        if (spec is null || spec.Equals("pointer", StringComparison.OrdinalIgnoreCase)) return null;
        List<MonitorBounds> monitors = OrderedMonitors();
        // primary falls back to the first monitor in order when none is flagged primary.
        if (spec.Equals("primary", StringComparison.OrdinalIgnoreCase))
            return monitors.FirstOrDefault(m => m.Primary) ?? monitors[0];
        // Numbers are 1-based positions in OrderedMonitors: with monitors whose left edges are
        // -1920 and 0, number 1 is the one at -1920.
        if (int.TryParse(spec, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int number)
            && number >= 1 && number <= monitors.Count)
            return monitors[number - 1];
        throw new CliException($"--monitor must be primary, pointer or a number from 1 to {monitors.Count}.", ExitUsage);
    }

    /// The order the monitors command prints, so both commands share numbers.
    private static List<MonitorBounds> OrderedMonitors() =>
        [.. FrozenDesktop.EnumerateMonitors().OrderBy(m => m.Bounds.Left).ThenBy(m => m.Bounds.Top)];

    /// <summary>
    /// Returns the 1-based number by matching handles; a monitor that is not found gives FindIndex
    /// -1 and so 0.
    /// </summary>
    private static int MonitorNumber(MonitorBounds monitor)
        => OrderedMonitors().FindIndex(m => m.Handle == monitor.Handle) + 1;

    /// <summary>
    /// The virtual desktop is the bounding rectangle of all monitors, from system metrics: with a
    /// 1920-wide monitor at -1920 and another at 0, left is -1920 and right 1920.
    /// </summary>
    private static Win32.RECT VirtualDesktop()
    {
        int left = Win32.GetSystemMetrics(Win32.SM_XVIRTUALSCREEN);
        int top = Win32.GetSystemMetrics(Win32.SM_YVIRTUALSCREEN);
        return new(left, top, left + Win32.GetSystemMetrics(Win32.SM_CXVIRTUALSCREEN),
            top + Win32.GetSystemMetrics(Win32.SM_CYVIRTUALSCREEN));
    }

    /// Opens the path in the ZalvoDor editor by starting ZalvoDor.exe with "--open".
    private static void OpenInEditor(string path)
    {
        // When this process is itself the app executable it starts another copy of that file;
        // otherwise the executable is expected in the application's base directory.
        string exe = Environment.ProcessPath is { } p
            && Path.GetFileName(p).Equals("ZalvoDor.exe", StringComparison.OrdinalIgnoreCase)
            ? p : Path.Combine(AppContext.BaseDirectory, "ZalvoDor.exe");
        if (!File.Exists(exe))
            throw new CliException("ZalvoDor.exe was not found beside the command line tool.", ExitFailed);
        // The path is passed as a separate argument after --open, so spaces in it need no quoting;
        // the started process is not waited for, and its handle is disposed at once.
        var info = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false };
        info.ArgumentList.Add("--open");
        info.ArgumentList.Add(path);
        using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(info);
    }

    /// Retried because another process might be holding the clipboard for a moment.
    private static bool CopyFileDrop(string path)
    {
        // Up to ten attempts, 50 ms apart, about half a second of waiting in total, before giving
        // up with false.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try { WpfClipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { path }); return true; }
            catch { Thread.Sleep(50); }
        }
        return false;
    }

    private static (int width, int height) ImageSize(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            return (decoder.Frames[0].PixelWidth, decoder.Frames[0].PixelHeight);
        }
        catch { return (0, 0); }
    }

    /// <summary>
    /// Returns an empty string when the process cannot be looked up, for example after it has
    /// exited.
    /// </summary>
    private static string ProcessName(IntPtr hwnd)
    {
        try
        {
            Win32.GetWindowThreadProcessId(hwnd, out uint pid);
            using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Formats handles as 0x plus upper-case hex, such as 0x1A2B, which ResolveWindow parses back.
    /// </summary>
    private static string Handle(IntPtr hwnd) => "0x" + hwnd.ToInt64().ToString("X", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes bounds as left, top, width and height properties into the current JSON object.
    /// </summary>
    private static void WriteBounds(Utf8JsonWriter j, Win32.RECT b)
    {
        j.WriteNumber("left", b.Left);
        j.WriteNumber("top", b.Top);
        j.WriteNumber("width", b.Width);
        j.WriteNumber("height", b.Height);
    }

    /// <summary>
    /// Used while a failure is being handled, so its own errors are ignored and never replace the
    /// original exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// Keeps the output line-oriented.
    private static string OneLine(string text) => text.Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>
    /// Builds a complete JSON document as a string. The writer is disposed before the stream is
    /// read, which flushes its buffered bytes; UnsafeRelaxedJsonEscaping leaves non-ASCII text and
    /// characters such as &lt; unescaped, so titles and paths stay readable.
    /// </summary>
    private static string Json(Action<Utf8JsonWriter> write)
    {
        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
            write(writer);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// Attaches to the parent's console unless output is redirected, then writes
    /// UTF-8 without a byte order mark.
    private static void OpenConsole(bool attach)
    {
        // Any failure leaves both writers as TextWriter.Null, so commands still run but print
        // nothing.
        try
        {
            // Attaching is skipped when either stream is redirected, so output piped to a file or
            // program goes there rather than to the parent console.
            if (attach && !IsRedirected(Win32.STD_OUTPUT_HANDLE) && !IsRedirected(Win32.STD_ERROR_HANDLE))
                Win32.AttachConsole(Win32.ATTACH_PARENT_PROCESS);
            // AutoFlush writes each line out at once, so output already written survives an abrupt
            // exit.
            StreamWriter outStream = new(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            StreamWriter errStream = new(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(outStream);
            Console.SetError(errStream);
            Out = outStream;
            Err = errStream;
        }
        catch { Out = Err = TextWriter.Null; }
    }

    private static bool IsRedirected(int which)
    {
        // A handle counts as redirected when it is valid (neither zero nor -1) and is not a
        // character device; a console is a character device, while a file or pipe is not.
        IntPtr handle = Win32.GetStdHandle(which);
        return handle != IntPtr.Zero && handle != new IntPtr(-1)
            && Win32.GetFileType(handle) != Win32.FILE_TYPE_CHAR;
    }

    private static void PrintUsage(TextWriter w) => w.Write(Usage);

    /// Thrown for command line mistakes (exit 2) and refusals (exit 1).
    private sealed class CliException(string message, int code = ExitUsage) : Exception(message)
    {
        /// <summary>
        /// Defaults to a usage error (2); refusals pass ExitFailed.
        /// </summary>
        public int Code { get; } = code;
    }

    /// Minimal parser for --name, --name value and --name=value. Long names only.
    private sealed class Options
    {
        /// <summary>
        /// Maps option names to values, ignoring case. Flags store null, so Has checks presence
        /// while Value returns null for both flags and missing options.
        /// </summary>
        private readonly Dictionary<string, string?> _items = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Positionals { get; } = [];

        public static Options Parse(string[] args, string[] values, string[] flags)
        {
            Options options = new();
            for (int i = 0; i < args.Length; i++)
            {
                string raw = args[i];
                // Anything not starting with --, and a bare --, is a positional; single-dash words
                // such as -x count as positionals, not options.
                if (!raw.StartsWith("--", StringComparison.Ordinal) || raw.Length == 2)
                {
                    options.Positionals.Add(raw);
                    continue;
                }
                string name = raw[2..];
                string? attached = null;
                int assign = name.IndexOf('=');
                // --name=value splits at the first =; a leading = keeps the whole text as the
                // name, which is then unknown.
                if (assign > 0) { attached = name[(assign + 1)..]; name = name[..assign]; }
                name = name.ToLowerInvariant();
                // Repeating any option, even with the same value, is a usage error.
                if (options._items.ContainsKey(name))
                    throw new CliException($"--{name} was given more than once.", ExitUsage);
                if (Array.IndexOf(values, name) >= 0)
                {
                    // A value option without = takes the next argument whatever it is, so --out
                    // --json stores --json as the path; at the end of the arguments there is no
                    // value, which is an error.
                    string? value = attached ?? (i + 1 < args.Length ? args[++i] : null);
                    // Blank values are refused except for text, which lets an empty --text clear a
                    // note.
                    if (value is null || name != "text" && string.IsNullOrWhiteSpace(value))
                        throw new CliException($"--{name} needs a value.", ExitUsage);
                    options._items[name] = value;
                }
                else if (Array.IndexOf(flags, name) >= 0 && attached is null)
                {
                    // A flag written as --flag=value does not match here and falls through to the
                    // unknown-option error.
                    options._items[name] = null;
                }
                else
                {
                    throw new CliException($"Unknown option --{name}.", ExitUsage);
                }
            }
            return options;
        }

        public bool Has(string name) => _items.ContainsKey(name);

        public string? Value(string name) => _items.TryGetValue(name, out string? value) ? value : null;

        /// True/false when exactly one of on/off was given, else null.
        public bool? Switch(string on, string off)
        {
            bool isOn = Has(on);
            bool isOff = Has(off);
            if (isOn && isOff) throw new CliException($"--{on} and --{off} cannot be combined.", ExitUsage);
            return isOn ? true : isOff ? false : null;
        }

        /// <summary>
        /// NumberStyles.Integer allows a sign and surrounding spaces; non-numeric or out-of-range
        /// text is a usage error naming the option and the allowed range.
        /// </summary>
        public int? Int(string name, int min, int max)
        {
            string? text = Value(name);
            if (text is null) return null;
            if (!int.TryParse(text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int value)
                || value < min || value > max)
                throw new CliException($"--{name} must be a whole number from {min} to {max}.", ExitUsage);
            return value;
        }

        /// <summary>
        /// Only the first unexpected argument is reported.
        /// </summary>
        public void NoPositionals()
        {
            if (Positionals.Count > 0)
                throw new CliException($"Unexpected argument '{Positionals[0]}'.", ExitUsage);
        }
    }

    /// <summary>
    /// Describes --out: exactly one of File and Folder is set, and Format is the detected format
    /// for a file or the requested --format for a folder.
    /// </summary>
    private sealed record OutputTarget(string? File, string? Folder, string? Format)
    {
        /// <summary>
        /// ForImage and ForVideo differ only in the extension table and the wording of the error.
        /// </summary>
        public static OutputTarget ForImage(string value, string? format, bool overwrite)
            => Resolve(value, format, overwrite, ext => ext switch { ".png" => "png", ".jpg" or ".jpeg" => "jpg", _ => null }, ".png, .jpg or .jpeg");

        public static OutputTarget ForVideo(string value, string? format, bool overwrite)
            => Resolve(value, format, overwrite, ext => ext switch { ".mp4" => "mp4", ".gif" => "gif", _ => null }, ".mp4 or .gif");

        private static OutputTarget Resolve(string value, string? format, bool overwrite,
            Func<string, string?> formatOf, string allowed)
        {
            string path;
            // GetFullPath rejects malformed paths, which is reported as a usage error.
            try { path = Path.GetFullPath(value); }
            catch (Exception error) { throw new CliException($"--out is not a valid path: {OneLine(error.Message)}", ExitUsage); }
            // An existing directory, or a value ending in a slash or backslash, is a folder target
            // even if that folder does not exist yet; no extension or existence checks are made
            // for it.
            if (Directory.Exists(path) || value.EndsWith('\\') || value.EndsWith('/'))
                return new OutputTarget(null, path, format);
            // Otherwise the extension, lowercased, decides the format: out.JPEG gives jpg, and
            // out.bmp is a usage error.
            string detected = formatOf(Path.GetExtension(path).ToLowerInvariant())
                ?? throw new CliException($"The --out file must end in {allowed}.", ExitUsage);
            if (format is not null && format != detected)
                throw new CliException($"--format {format} does not match the --out file's extension.", ExitUsage);
            // The parent folder must exist, and an existing file needs --overwrite; both failures
            // are exit 1.
            string? folder = Path.GetDirectoryName(path);
            if (folder is null || !Directory.Exists(folder))
                throw new CliException($"The folder for --out does not exist: {folder}", ExitFailed);
            if (System.IO.File.Exists(path) && !overwrite)
                throw new CliException("The --out file already exists. Pass --overwrite to replace it.", ExitFailed);
            return new OutputTarget(path, null, detected);
        }
    }
}
