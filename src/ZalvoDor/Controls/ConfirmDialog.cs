using System.Windows;
using System.Windows.Controls;
using ZalvoDor.Services;

namespace ZalvoDor.Controls;

/// Asks the user to confirm an action, with up to two check boxes and an optional third answer beside OK and Cancel.
internal sealed class ConfirmDialog : Window
{
    private readonly CheckBox? _check1;

    /// <param name="danger">The OK button is drawn as a destructive action.</param>
    /// <param name="cancelIsDefault">Enter and the first focus go to Cancel instead of OK.</param>
    /// <param name="alternativeText">Text of a third answer (e.g. "Don't save"); it closes the dialog with <see cref="Alternative"/> set.</param>
    public ConfirmDialog(string heading, string detail, string okText, string cancelText,
        string? check1 = null, bool check1Checked = false, string? check2 = null, bool check2Checked = false,
        bool danger = false, bool cancelIsDefault = false, string? alternativeText = null)
    {
        Title = heading;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var body = new StackPanel { Margin = new Thickness(16, 0, 16, 16) };
        var head = new TextBlock { Text = heading, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        head.SetResourceReference(TextBlock.FontFamilyProperty, "HeadingFont");
        body.Children.Add(head);
        if (detail.Length > 0)
        {
            var text = new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            text.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            body.Children.Add(text);
        }
        _check1 = Check(body, check1, check1Checked);
        Check(body, check2, check2Checked);

        var ok = DialogChrome.Named(this, "OkButton", DialogChrome.Button(okText, "PrimaryButton", (_, _) =>
        {
            Confirmed = true;
            DialogResult = true;
        }));
        if (danger) ok.SetResourceReference(BackgroundProperty, "DangerBrush");
        var cancel = DialogChrome.Named(this, "CancelButton", DialogChrome.Button(cancelText, "DefaultButton", (_, _) => DialogResult = false));
        cancel.IsCancel = true;
        ok.IsDefault = !cancelIsDefault;
        cancel.IsDefault = cancelIsDefault;

        var row = DialogChrome.Named(this, "ButtonRow", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        });
        row.Children.Add(ok);
        if (alternativeText is not null)
        {
            row.Children.Add(DialogChrome.Named(this, "AlternativeButton", DialogChrome.Button(alternativeText, "DefaultButton", (_, _) =>
            {
                Alternative = true;
                DialogResult = false;
            })));
        }
        row.Children.Add(cancel);
        body.Children.Add(row);
        DialogChrome.Frame(this, body);
        Loaded += (_, _) => (cancelIsDefault ? cancel : ok).Focus();
    }

    /// OK was chosen.
    public bool Confirmed { get; private set; }

    /// The third answer was chosen.
    public bool Alternative { get; private set; }

    public bool Check1Checked => _check1?.IsChecked == true;

    private static CheckBox? Check(Panel body, string? text, bool isChecked)
    {
        if (text is null) return null;
        var box = new CheckBox { Content = text, IsChecked = isChecked, Margin = new Thickness(0, 12, 0, 0) };
        body.Children.Add(box);
        return box;
    }
}
