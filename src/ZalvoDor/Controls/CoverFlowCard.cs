using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using ZalvoDor.Services;

namespace ZalvoDor.Controls;

/// <summary>One built card of a CoverFlow: its model, placement transforms and the picture it shows.</summary>
internal sealed class CoverFlowCard
{
    public CoverFlowCard(CaptureItem item)
    {
        Item = item;
        Face = new GeometryModel3D();
        Group = new Model3DGroup();
        Group.Children.Add(Face);
        var transform = new Transform3DGroup();
        transform.Children.Add(new RotateTransform3D(Turn));
        transform.Children.Add(Move);
        Group.Transform = transform;
    }

    public CaptureItem Item { get; }
    public Model3DGroup Group { get; }
    public GeometryModel3D Face { get; }
    public AxisAngleRotation3D Turn { get; } = new(new Vector3D(0, 1, 0), 0);
    public TranslateTransform3D Move { get; } = new();

    /// <summary>The picture on the card: null while the thumbnail is still loading.</summary>
    public BitmapSource? Picture { get; set; }

    /// <summary>True once Picture is the large front-card preview.</summary>
    public bool HasPreview { get; set; }

    /// <summary>True when the card was drawn as a placeholder and must ask for its thumbnail again.</summary>
    public bool Waiting => Picture is null;

    public Brush? Surface { get; set; }
}
