/*
 * Edits text and callout marks in place through one text box on the canvas, tracked in _edit, so
 * only one can be open at a time. OpenTextEditor builds the box, adds it as a child, positions and
 * focuses it. In the box, Enter without modifiers calls CommitText and Escape calls
 * CloseTextEditor. CommitText closes the box first and then adds a new mark or replaces the one
 * being re-edited. Closing always removes the box and clears _edit, whether or not the text is
 * kept.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalvoDor.Services;

namespace ZalvoDor.Editor;

internal sealed partial class EditorCanvas
{
    /// <summary>The open text box: where the mark goes, the callout's tip, and the mark being re-edited, if any.</summary>
    private sealed record TextEdit(TextBox Box, Point Origin, Point? Tip, Annotation? Existing, double Size, Color Ink);

    private TextEdit? _edit;

    /// <summary>
    /// Turns the typed text into a mark: a new one, or the re-edited one replaced at its own layer (a callout keeps
    /// its tip). The mark is selected and focus comes back to the picture.
    /// </summary>
    public void CommitText()
    {
        if (_edit is not { } edit) return;
        // The text and focus state are read first, because closing removes the box and clears
        // _edit.
        string text = edit.Box.Text;
        bool hadFocus = edit.Box.IsKeyboardFocusWithin;
        CloseTextEditor(hadFocus);
        // Blank or whitespace-only text leaves no new mark, and leaves a re-edited mark exactly as
        // it was.
        if (_document is not { } doc || string.IsNullOrWhiteSpace(text)) return;
        Annotation? mark;
        if (edit.Existing is { } old)
        {
            mark = old switch
            {
                TextAnnotation t => t with { Text = text },
                CalloutAnnotation c => c with { Text = text },
                _ => old,
            };
            // If the old mark is no longer among the document's items, nothing is replaced or
            // selected.
            if (IndexOf(doc.State.Items, old) < 0) return;
            // When Same finds no change, the old instance is kept and the document is not touched.
            if (Same(old, mark)) mark = old;
            else doc.Replace(old, mark);
        }
        else
        {
            mark = edit.Tip is { } tip
                ? new CalloutAnnotation(tip, edit.Origin, text, edit.Ink, edit.Size)
                : new TextAnnotation(edit.Origin, text, edit.Ink, edit.Size);
            doc.Add(mark);
        }
        Select(mark);
    }

    /// <summary>Opens the selected text or callout for typing.</summary>
    public bool EditSelectedText()
    {
        switch (Selected)
        {
            case TextAnnotation text:
                OpenTextEditor(text.Origin, null, text, text.Text, text.Width, text.Color);
                return true;
            case CalloutAnnotation callout:
                OpenTextEditor(callout.Origin, callout.Tip, callout, callout.Text, callout.Width, callout.Color);
                return true;
            default:
                return false;
        }
    }

    private void OpenTextEditor(Point origin, Point? tip, Annotation? existing, string text, double size, Color ink)
    {
        // Any box already open is closed without committing its text, so its typing is dropped and
        // focus can move straight to the new box.
        CloseTextEditor(refocus: false);
        var box = new TextBox
        {
            Text = text,
            FontFamily = TextAnnotation.Face.FontFamily,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(tip is null ? ink : Color.FromRgb(26, 26, 26)),
            Background = tip is null ? Brushes.Transparent : Brushes.White,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0),
            MinWidth = 40,
            AcceptsReturn = false,
        };
        box.SetResourceReference(Control.BorderBrushProperty, "SelectionAccent");
        AutomationProperties.SetName(box, LocaleManager.Loc(tip is null ? "Str_Editor_TextBox" : "Str_Editor_CalloutBox"));
        box.PreviewKeyDown += OnTextKey;
        _edit = new TextEdit(box, origin, tip, existing, size, ink);
        Children.Add(box);
        PositionChildren();
        // The layout pass places the box before it is focused, and the caret then goes to the end
        // of the existing text.
        UpdateLayout();
        box.Focus();
        Keyboard.Focus(box);
        box.CaretIndex = text.Length;
        Refresh();
    }

    private void OnTextKey(object sender, KeyEventArgs e)
    {
        // Only the bare Enter and Escape keys are handled; Shift+Enter and other modified keys
        // pass through to the box.
        if (e.KeyboardDevice.Modifiers != ModifierKeys.None) return;
        if (e.Key == Key.Enter)
        {
            CommitText();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseTextEditor(refocus: true);
            e.Handled = true;
        }
    }

    private void CloseTextEditor(bool refocus)
    {
        if (_edit is not { } edit) return;
        // _edit is cleared before the box is detached and removed, so any call made during removal
        // finds no open edit.
        _edit = null;
        edit.Box.PreviewKeyDown -= OnTextKey;
        if (refocus)
        {
            Focus();
            Keyboard.Focus(this);
        }
        Children.Remove(edit.Box);
        Refresh();
    }

    // The callout's words sit inside its padding; this is the bubble's own inset.
    private static double CalloutPad(double size) => Math.Max(6, size * 0.45);
}
