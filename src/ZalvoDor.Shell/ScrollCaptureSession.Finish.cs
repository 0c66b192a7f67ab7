using System.Windows.Media.Imaging;

namespace ZalvoDor.Shell;

internal sealed partial class ScrollCaptureSession
{
    /// <summary>
    /// Ends the session once: stops sampling, frees the hotkeys, closes the chrome and releases the grabber,
    /// each step guarded, and only then completes the result. Without an error, a stitch still running is
    /// let finish first (AfterAdd calls back here).
    /// </summary>
    private void Finish(bool keep, Exception? error)
    {
        if (_finished) return;
        if (error is null && _adding is { IsCompleted: false })
        {
            _finishRequested = keep;
            return;
        }
        _finished = true;

        Guard(() => _timer?.Stop());
        if (_keys is not null)
        {
            Guard(UnregisterHotKeyDone);
            Guard(UnregisterHotKeyCancel);
            Guard(_keys.Dispose);
        }
        Guard(CloseFrame);
        Guard(CloseBar);
        Guard(DisposeGrabber);

        if (error is not null)
        {
            _result.TrySetException(error);
            return;
        }
        if (_failure is not null)
        {
            _result.TrySetException(_failure);
            return;
        }
        try
        {
            BitmapSource? image = keep && _stitcher is not null && _adding is { IsCompletedSuccessfully: true }
                ? _stitcher.Result()
                : null;
            _result.TrySetResult(image);
        }
        catch (Exception ex)
        {
            _result.TrySetException(ex);
        }
    }
}
