namespace ZalvoDor.Features.About;

/// Optional About surfaces.
internal interface IAboutExtras
{
    void SyncExtraRows();
}
