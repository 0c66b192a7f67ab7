using System.ComponentModel;
using System.Globalization;
using ZalvoDor.Services;

namespace ZalvoDor.Shell;

/// <summary>One row of the collection sidebar: a source, its name, its newest photos and its count.</summary>
internal sealed class CollectionChoice(string source, string name, IReadOnlyList<CaptureItem> preview, int count, string style)
    : INotifyPropertyChanged
{
    private string _name = name;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>all, c{id}, c0, folder or a linked folder's source.</summary>
    public string Source { get; } = source;

    /// <summary>The shown name; renamed in place when the language changes.</summary>
    public string Name
    {
        get => _name;
        set
        {
            if (_name == value) return;
            _name = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccessibleName)));
        }
    }

    /// <summary>The newest photos first; empty for rows and for an empty album.</summary>
    public IReadOnlyList<CaptureItem> Preview { get; } = preview;

    public int Count { get; } = count;

    /// <summary>stack, grid, mini, pile or rows.</summary>
    public string Style { get; } = style;

    /// <summary>A linked or Screenshots folder's path, shown in the tooltip.</summary>
    public string? Path { get; init; }

    public string Detail => string.Format(CultureInfo.CurrentCulture,
        LocaleManager.Loc(Count == 1 ? "Str_Lib_CountOne" : "Str_Lib_Count"), Count);

    public string AccessibleName => Name + ", " + Detail;
}
