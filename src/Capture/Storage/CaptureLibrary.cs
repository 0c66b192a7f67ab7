namespace ZalvoDor.Services;

/// <param name="Version">How often the capture's picture changed in this run (marks saved): a view reuses a card only
/// for an equal item, so a changed picture is drawn again.</param>
internal sealed record CaptureItem(long Id, DateTime Taken, int Width, int Height,
    string Mode, string Window, string Process = "", long? CollectionId = null, string Note = "",
    bool HasQr = false, long Session = 0, int Version = 0)
{
    /// <summary>
    /// A plain string comparison: the Mode must equal VideoMode exactly, including case.
    /// </summary>
    public bool IsVideo => Mode == CaptureStore.VideoMode;
}

internal sealed record CaptureCollection(long Id, string Name, int Count, long Session = 0);
