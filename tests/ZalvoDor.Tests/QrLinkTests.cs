using EvriFen.Qr;

namespace ZalvoDor.Tests;

public sealed class QrLinkTests
{
    /// <summary>
    /// The warnings column is the result's warnings joined by single spaces, in the order Check
    /// reports them. An empty string means there are none.
    /// </summary>
    [Theory]
    [InlineData("https://zalvodor.example/qr", QrLinkDisposition.SafeWeb, "")]
    [InlineData("http://bit.ly/code", QrLinkDisposition.NeedsConfirmation, "PlainHttp Shortener")]
    [InlineData("https://example.com/?url=https%3A%2F%2Fother.example%2Flogin", QrLinkDisposition.NeedsConfirmation, "EmbeddedDestination")]
    [InlineData("https://example.com/invoice.exe.jpg", QrLinkDisposition.NeedsConfirmation, "DisguisedDownload")]
    [InlineData("https://example.com/setup.msi", QrLinkDisposition.NeedsConfirmation, "DirectDownload")]
    [InlineData("https://user@example.com:8443/", QrLinkDisposition.NeedsConfirmation, "UnusualPort UserInfo")]
    [InlineData("https://example.com/%E2%80%AEgnp.exe", QrLinkDisposition.Blocked, "HiddenCharacters")]
    [InlineData("javascript:alert(1)", QrLinkDisposition.Blocked, "")]
    [InlineData("http://exa mple.com", QrLinkDisposition.Blocked, "")]
    [InlineData("A note to copy", QrLinkDisposition.DisplayOnly, "")]
    [InlineData("WIFI:S:Shop;P:secret;;", QrLinkDisposition.DisplayOnly, "")]
    [InlineData("BEGIN:VCARD\nFN:Someone\nEND:VCARD", QrLinkDisposition.DisplayOnly, "")]
    public void ChecksEachKindOfPayload(string text, QrLinkDisposition disposition, string warnings)
    {
        QrLinkResult result = QrLink.Check(text);

        Assert.Equal(disposition, result.Disposition);
        Assert.Equal(warnings, string.Join(' ', result.Warnings));
        // Only the two dispositions that may be opened carry a Url. Blocked and DisplayOnly
        // results never do.
        Assert.Equal(disposition is QrLinkDisposition.SafeWeb or QrLinkDisposition.NeedsConfirmation, result.Url is not null);
    }

    /// <summary>
    /// An escaped semicolon stays in the password. A repeated P field, an open network or a payload
    /// that is not Wi-Fi gives null.
    /// </summary>
    [Theory]
    [InlineData(@"WIFI:S:Shop;P:p@ss\;word;;", "p@ss;word")]
    [InlineData("WIFI:S:Shop;P:one;P:two;;", null)]
    [InlineData("WIFI:S:Open;T:nopass;;", null)]
    [InlineData("https://example.com/", null)]
    public void WifiPasswordFollowsTheEscapes(string text, string? password) =>
        Assert.Equal(password, QrPayload.WifiPassword(text));
}
