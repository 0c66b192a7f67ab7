using System;
using System.Threading.Tasks;
using ZalvoDor.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Features.About;

/// <summary>Drives the About card: card text, update check and install, and the startup update check.</summary>
internal sealed class AboutController
{
    private readonly IAboutHost _host;
    private string? _updateTag;

    internal AboutController(IAboutHost host) => _host = host;

    // ---- Startup-update-check setting ----
    internal const string StartupCheckSetting = "CheckForUpdatesOnStartup";
    /// <summary>
    /// Any stored value other than "0" enables the check, so it stays on unless turned off.
    /// </summary>
    internal static bool StartupCheckEnabled => ThemeManager.GetSetting(StartupCheckSetting) != "0";
    /// <summary>
    /// This is static so the once-per-launch rule holds across controller instances.
    /// </summary>
    private static bool _startupCheckStarted;

    internal void SetStartupCheck(bool enabled)
    {
        ThemeManager.SetSetting(StartupCheckSetting, enabled ? "1" : "0");
        _host.StartupUpdateCheck = enabled;
    }

    // ---- Open on Windows startup ----
    internal void SetStartWithWindows(bool enabled)
    {
        TorriTor.Deployment.StartupRegistration.Set("ZalvoDor", enabled, "--minimized");
        // The registration is re-read rather than echoing `enabled`, so the toggle shows the real
        // state even if the write did not take.
        if (_host as IAboutStartup is { } s) s.StartWithWindows = TorriTor.Deployment.StartupRegistration.IsEnabled("ZalvoDor");
    }
    internal const string StartArgument = "--tray";
    /// <summary>
    /// Unlike the startup check, this is off unless explicitly set to "1".
    /// </summary>
    internal static bool CloseToTrayEnabled => ThemeManager.GetSetting("CloseToTray") == "1";
    internal void SetCloseToTray(bool enabled) { ThemeManager.SetSetting("CloseToTray", enabled ? "1" : "0"); if (_host as IAboutTray is { } t) t.CloseToTray = enabled; }
    private bool _updating;

    private void OnShow()
    {
        if (_host as IAboutExtras is { } x) x.SyncExtraRows();
    }

    internal async void CheckOnStartup()
    {
        if (_startupCheckStarted || !StartupCheckEnabled) return;
        _startupCheckStarted = true;   // once per launch (About popping up later must not re-check)
        var tag = await UpdateService.CheckAsync(AppInfo.AssemblyVersion);  // silent: null if current/offline
        // Skip when an install has already begun while the check was running.
        if (tag == null || _updating) return;
        _updateTag = tag;
        _host.UpdateText = string.Format(_host.Loc("Str_About_UpdateAvailable"), tag);  // About tab marker
        _host.UpdateVisible = true;
        // Prompt only when the app's window is up and has no owned dialog, so it can't fire on a
        // hidden window or behind another dialog.
        if (!_host.Window.IsVisible || _host.Window.OwnedWindows.Count > 0) return;
        var dlg = new ConfirmDialog(string.Format(_host.Loc("Str_About_StartupUpdateHeading"), "ZalvoDor", tag),
            _host.Loc("Str_About_StartupUpdateDetail"),
            _host.Loc("Str_About_UpdateNow"), _host.Loc("Str_About_NotNow"),
            check1: _host.Loc("Str_About_AlwaysCheckOnStartup"), check1Checked: StartupCheckEnabled) { Owner = _host.Window };
        dlg.ShowDialog();
        SetStartupCheck(dlg.Check1Checked);   // persist the checkbox on both buttons
        if (dlg.Confirmed) await InstallAsync(tag);
    }

    internal void Show()
    {
        _host.Version = "v" + AppInfo.Version;
        _host.ReleaseDate = AppInfo.ReleaseDate;
        // Flag the signer only when it is the official publisher; otherwise just show the signer
        // as Explorer → Digital Signatures would.
        var (signed, publisher, thumb) = CodeSignature.GetSignerInfo();
        _host.Publisher = signed ? publisher : _host.Loc("Str_About_Unsigned");
        // The alias row shows only for a signed binary whose publisher contains the expected name.
        bool officialSigner = signed && publisher.IndexOf("Jordan Avery", System.StringComparison.OrdinalIgnoreCase) >= 0;
        _host.Alias = "“Jay the Maker”";
        _host.AliasVisible = officialSigner;
        // The thumbprint is shown at once; the SHA-256 is computed in the background. Extra rows
        // are synced by the host in OnShow.
        _host.Thumbprint = thumb;
        _host.Sha256 = _host.Loc("Str_About_Computing");
        _host.UpdateVisible = false;
        _host.StartupUpdateCheck = StartupCheckEnabled;
        if (_host as IAboutStartup is { } s) s.StartWithWindows = TorriTor.Deployment.StartupRegistration.IsEnabled("ZalvoDor");
        if (_host as IAboutTray is { } t) t.CloseToTray = CloseToTrayEnabled;
        OnShow();
        _host.ShowCard();
        // Hashing the executable runs off the UI thread. The result is posted back through the
        // Dispatcher because host properties belong to the UI.
        System.Threading.Tasks.Task.Run(() =>
        {
            string hash = CodeSignature.ExeSha256();
            _host.Window.Dispatcher.BeginInvoke(() => { _host.Sha256 = hash; });
        });
        // Each Show re-runs the update check and refreshes the marker.
        CheckForUpdate();
    }

    internal void OpenReleaseNotes() => WebLink.Open(UpdateService.ReleaseUrl(AppInfo.Version));

    private async void CheckForUpdate()
    {
        var tag = await UpdateService.CheckAsync(AppInfo.AssemblyVersion);
        if (tag == null || _updating) return;   // current, or user already started
        _updateTag = tag;
        _host.UpdateText = string.Format(_host.Loc("Str_About_UpdateAvailable"), tag);
        _host.UpdateVisible = true;
    }

    internal async void Update()
    {
        var tag = _updateTag;
        // There is nothing to install until a check has found a tag.
        if (string.IsNullOrEmpty(tag) || _updating) return;
        var dlg = new ConfirmDialog(string.Format(_host.Loc("Str_About_UpdateHeading"), "ZalvoDor", tag),
            _host.Loc("Str_About_UpdateDetail"),
            _host.Loc("Str_About_UpdateNow"), _host.Loc("Str_Btn_Cancel")) { Owner = _host.Window };
        dlg.ShowDialog();
        if (!dlg.Confirmed) return;
        await InstallAsync(tag);
    }

    private async Task InstallAsync(string tag)
    {
        // This guards re-entry from both the startup prompt and the About button.
        if (_updating) return;
        if (!await Shell.App.Instance.CanExitAsync()) return;   // unsaved work is settled before the update closes ZalvoDor
        // Approval is taken after exit is allowed. TryCompleteRelaunch refuses it if the state
        // changed during the download.
        var approval = Shell.App.Instance.CaptureExitApproval();
        _updating = true;
        _host.UpdateEnabled = false;
        _host.UpdateText = _host.Loc("Str_About_Downloading");
        string zip;
        try { zip = await UpdateService.DownloadAsync(tag); }
        catch
        {
            _updating = false;
            _host.UpdateEnabled = true;
            _host.UpdateText = string.Format(_host.Loc("Str_About_UpdateAvailable"), tag);
            WebLink.Open(UpdateService.ReleasesUrl);
            return;
        }
        try
        {
            // The swap gets the version without leading v/V, so "v1.2.3" becomes "1.2.3". A
            // refused relaunch throws into the catch below, which restores the button.
            if (!await Task.Run(() => Shell.App.Instance.TryCompleteRelaunch(approval, () => { UpdateService.StartSwap(zip, tag.TrimStart('v', 'V')); return true; })))
                throw new OperationCanceledException("The picture changed while the update downloaded.");
            System.Windows.Application.Current.Shutdown();   // release the install root so the swap can replace it
        }
        catch
        {
            _updating = false;
            _host.UpdateEnabled = true;
            _host.UpdateText = string.Format(_host.Loc("Str_About_UpdateAvailable"), tag);
        }
    }
}
