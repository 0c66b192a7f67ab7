namespace ZalvoDor.Features.About;

internal interface IAboutTray
{
    bool CloseToTray { set; }
}
