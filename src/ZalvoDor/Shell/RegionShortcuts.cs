using System.Windows.Interop;
using ZalvoDor.Native;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>Alt+1 … Alt+9 capture the first nine saved regions, in the order `regions` lists them.</summary>
internal sealed class RegionShortcuts : IDisposable
{
    private const int FirstId = 23600;
    private const int Count = 9;

    private readonly Action<RegionPreset> _capture;
    private readonly HwndSource _keys;
    private readonly List<int> _registered = [];

    public RegionShortcuts(Action<RegionPreset> capture)
    {
        _capture = capture;
        // HWND_MESSAGE: a window that only receives the hotkeys.
        _keys = new HwndSource(new HwndSourceParameters("ZalvoDor saved regions")
        {
            ParentWindow = new IntPtr(-3),
            Width = 0,
            Height = 0,
        });
        _keys.AddHook(WindowProc);
        Register();
        RegionMemory.PresetsChanged += Register;
    }

    /// Takes Alt+N only for the slots that hold a saved region, so other programs keep the rest.
    public void Register()
    {
        Unregister();
        int saved = Math.Min(Count, RegionMemory.Presets.Count);
        for (int i = 0; i < saved; i++)
        {
            if (Win32.RegisterHotKey(_keys.Handle, FirstId + i, Win32.MOD_ALT | Win32.MOD_NOREPEAT, (uint)('1' + i)))
                _registered.Add(FirstId + i);
        }
    }

    private void Unregister()
    {
        foreach (int id in _registered) Win32.UnregisterHotKey(_keys.Handle, id);
        _registered.Clear();
    }

    private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        int index = wParam.ToInt32() - FirstId;
        if (msg != Win32.WM_HOTKEY || index is < 0 or >= Count) return IntPtr.Zero;
        handled = true;
        // Read now, not at start: the tray and the command line add and remove saved regions at any time.
        IReadOnlyList<RegionPreset> presets = RegionMemory.Presets;
        if (index < presets.Count) _capture(presets[index]);
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        RegionMemory.PresetsChanged -= Register;
        Unregister();
        _keys.Dispose();
    }
}
