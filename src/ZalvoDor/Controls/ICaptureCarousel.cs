using ZalvoDor.Services;

namespace ZalvoDor.Controls;

internal interface ICaptureCarousel
{
    IReadOnlyList<CaptureItem> Items { get; }
    int SelectedIndex { get; set; }
    Func<CaptureItem, string> Describe { get; }   // accessible NAME + tooltip (speaks position)
    void Activate(CaptureItem item);
}
