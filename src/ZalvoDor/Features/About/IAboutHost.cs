using ZalvoDor.Services;

namespace ZalvoDor.Features.About;

/// Narrow host for the About controller: it pushes UI state through these members.
internal interface IAboutHost : IShellServices
{
    string Version { set; }
    string ReleaseDate { set; }
    string Publisher { set; }
    string Alias { set; }
    bool AliasVisible { set; }
    string Thumbprint { set; }
    string Sha256 { set; }
    string UpdateText { set; }
    bool UpdateVisible { set; }
    bool UpdateEnabled { set; }
    bool StartupUpdateCheck { set; }
    void ShowCard();
}
