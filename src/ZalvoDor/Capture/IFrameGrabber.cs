namespace ZalvoDor.Capture;

internal interface IFrameGrabber : IDisposable
{
    int Width { get; }
    int Height { get; }
    bool Grab(byte[] bgra);   // returns false when no new frame is available
}
