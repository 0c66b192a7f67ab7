namespace ZalvoDor.Shell;

/// <summary>What one album row shows: a shelf carousel, a group heading, or a line of tiles.</summary>
internal enum LibraryRowKind
{
    Shelf,
    Header,
    Tiles
}
