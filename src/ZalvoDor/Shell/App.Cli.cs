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
}
