namespace ZalvoDor.Services;

internal sealed record CaptureItem(long Id, DateTime Taken, int Width, int Height,
    string Mode, string Window, string Process = "", long? CollectionId = null, string Note = "",
    bool HasQr = false, long Session = 0)
{
    public bool IsVideo => Mode == CaptureStore.VideoMode;
}

internal sealed record CaptureCollection(long Id, string Name, int Count, long Session = 0);
