using System.Printing;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using ZalvoDor.Controls;

namespace ZalvoDor.Services;

/// Prints a picture through WPF: a preview with the print settings first, then one page on the chosen printer.
internal static class PrintOutput
{
    /// Shows the preview over the active window; prints when the user confirms. Throws when the job fails.
    public static void Print(BitmapSource image, string title)
    {
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        var preview = new PrintPreviewWindow(owner, image, title);
        preview.ShowDialog();
        if (preview.Failure is { } failure) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// Sends one page holding the picture: turned to the page's orientation when <paramref name="rotate"/>,
    /// shrunk to the printable area or enlarged to fill it as allowed, and centred inside the margin.
    public static void Send(PrintQueue queue, BitmapSource image, string title, int copies, double margin,
        bool shrink, bool enlarge, bool rotate)
    {
        var ticket = queue.UserPrintTicket?.Clone() ?? queue.DefaultPrintTicket.Clone();
        ticket.CopyCount = copies;
        var width = image.PixelWidth * 96.0 / (image.DpiX > 0 ? image.DpiX : 96);
        var height = image.PixelHeight * 96.0 / (image.DpiY > 0 ? image.DpiY : 96);
        if (rotate) ticket.PageOrientation = width > height ? PageOrientation.Landscape : PageOrientation.Portrait;

        var capabilities = queue.GetPrintCapabilities(ticket);
        var pageWidth = capabilities.OrientedPageMediaWidth ?? 816;
        var pageHeight = capabilities.OrientedPageMediaHeight ?? 1056;
        var printable = new Rect(0, 0, pageWidth, pageHeight);
        if (capabilities.PageImageableArea is { } area)
        {
            var landscape = pageWidth > pageHeight != area.ExtentWidth > area.ExtentHeight;
            printable = landscape
                ? new Rect(area.OriginHeight, area.OriginWidth, area.ExtentHeight, area.ExtentWidth)
                : new Rect(area.OriginWidth, area.OriginHeight, area.ExtentWidth, area.ExtentHeight);
        }
        var inner = new Rect(margin, margin, Math.Max(1, pageWidth - 2 * margin), Math.Max(1, pageHeight - 2 * margin));
        inner.Intersect(printable);
        if (inner.IsEmpty) inner = printable;

        var fit = Math.Min(inner.Width / width, inner.Height / height);
        var scale = fit < 1 && shrink || fit > 1 && enlarge ? fit : 1;
        var picture = new Image { Source = image, Stretch = System.Windows.Media.Stretch.Fill, Width = width * scale, Height = height * scale };
        FixedPage.SetLeft(picture, inner.Left + (inner.Width - picture.Width) / 2);
        FixedPage.SetTop(picture, inner.Top + (inner.Height - picture.Height) / 2);
        var page = new FixedPage { Width = pageWidth, Height = pageHeight };
        page.Children.Add(picture);
        var content = new PageContent();
        ((System.Windows.Markup.IAddChild)content).AddChild(page);
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);
        document.Pages.Add(content);

        queue.CurrentJobSettings.Description = title;
        XpsDocumentWriter writer = PrintQueue.CreateXpsDocumentWriter(queue);
        writer.Write(document, ticket);
    }
}
