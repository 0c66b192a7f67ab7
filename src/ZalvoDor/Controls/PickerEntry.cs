namespace ZalvoDor.Controls;

/// One row of the file dialog's listing: a file or a folder.
internal sealed record PickerEntry(string Name, string Path, bool IsFolder, long Size, DateTime Modified);
