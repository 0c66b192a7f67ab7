namespace ZalvoDor.Features.About;

internal interface IAboutStartup
{
    bool StartWithWindows { set; }
}
