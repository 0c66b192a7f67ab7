using System.Windows.Media.Imaging;
using ZalvoDor.Editor;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

internal partial class App
{
    /// Opens a picture file another copy asked for (zalvodor print) in the print preview; a failure shows on the tray.
    private void PrintFile(string path)
    {
        try { PrintOutput.Print(ImageOutput.Load(path), Path.GetFileName(path)); }
        catch (Exception ex) { _tray?.ShowWarning(LocaleManager.Loc("Str_Tray_PrintFailedTitle"), ex.Message); }
    }

    /// Opens the clipboard's picture in the editor (zalvodor paste); no picture or a busy clipboard shows on the tray.
    private void OpenClipboardPicture()
    {
        BitmapSource? image;
        try { image = ClipboardImages.FromClipboard(); }
        catch (ImageTooLargeException ex)
        {
            _tray?.ShowWarning(LocaleManager.Loc("Str_Cli_PasteFailedTitle"), ex.Message);
            return;
        }
        if (image is null) _tray?.ShowWarning(LocaleManager.Loc("Str_Cli_PasteFailedTitle"), LocaleManager.Loc("Str_Cli_PasteEmpty"));
        else if (SetDocument(new EditorDocument(image))) ShowEditor();
    }
}
