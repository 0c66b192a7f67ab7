using ZalvoDor.Controls;

namespace ZalvoDor.Tests;

public class CoverFlowMathTests
{
    /// <summary>
    /// The index is zero-based, so index 5 is spoken as position 6.
    /// </summary>
    [Fact]
    public void ItemNameSpeaksPosition() =>
        Assert.Equal("Picture 5, 6 / 80", CoverFlowMath.ItemName("Picture 5", 5, 80));

    [Fact]
    public void SelectionFollowsCaptureAcrossReversedSubset()
    {
        // The ids are the even numbers 78 down to 0. The selection must follow capture 10 to its
        // new index, not stay at old index 10.
        var ids = Enumerable.Range(0, 80).Where(i => i % 2 == 0).Reverse().Select(i => (long)i).ToList();
        Assert.Equal(ids.IndexOf(10), CoverFlowMath.KeptIndex(ids, 10, 10));
    }

    [Fact]
    public void SelectionOfRemovedCaptureClampsToList()
    {
        // A missing id clamps the old index to the last item. An empty list gives 0.
        Assert.Equal(2, CoverFlowMath.KeptIndex([1, 2, 3], 99, 7));
        Assert.Equal(0, CoverFlowMath.KeptIndex([], 1, 4));
    }

    [Fact]
    public void WideShelfBuildsEnoughCardsToReachBothEnds()
    {
        // 2560x280 shelf, view height 1.52: the side plane sits 0.5 behind the front card.
        var distance = 0.76 / Math.Tan(15 * Math.PI / 180) + 0.5;
        var side = CoverFlowMath.SideCount(distance, 30, 2560.0 / 280, 0.75, 0.3);
        var (first, last) = CoverFlowMath.VisibleRange(30, side, 60);
        Assert.True(last - first + 1 > 19);
        // Half the visible width at that distance is tan 15° times the 2560/280 aspect.
        var halfWidth = distance * Math.Tan(15 * Math.PI / 180) * 2560 / 280;
        // The outermost card that is built must start beyond that edge.
        Assert.True(CoverFlowMath.Placement(side, 0.75, 0.3, 62, -0.5, 0).X > halfWidth);
    }

    /// <summary>
    /// Centre 1.5 ± 3 spans −1.5 to 4.5, which clamps to indices 0 to 4.
    /// </summary>
    [Fact]
    public void VisibleRangeStaysInsideList() =>
        Assert.Equal((0, 4), CoverFlowMath.VisibleRange(1.5, 3, 5));

    [Fact]
    public void FrontCardFacesViewerAndSidesMirror()
    {
        Assert.Equal((0.0, 0.25, 0.0), CoverFlowMath.Placement(0, 0.75, 0.3, 62, -0.5, 0.25));
        var left = CoverFlowMath.Placement(-3, 0.75, 0.3, 62, -0.5, 0.25);
        var right = CoverFlowMath.Placement(3, 0.75, 0.3, 62, -0.5, 0.25);
        Assert.Equal(-left.X, right.X, 9);
        Assert.Equal(-left.Angle, right.Angle, 9);
        // No jump where a card leaves the front gap for the side row.
        Assert.Equal(CoverFlowMath.Placement(0.999999, 0.75, 0.3, 62, -0.5, 0).X, CoverFlowMath.Placement(1, 0.75, 0.3, 62, -0.5, 0).X, 5);
    }

    [Fact]
    public void ExtremeShapesKeepVisibleCard()
    {
        // Very narrow shapes keep a minimum width of 0.02. A shape of 1.6 gets width 1 and height
        // 1/1.6. NaN falls back to the 1.5 shape.
        Assert.Equal((0.02, 1.0), CoverFlowMath.CardSize(1.0 / 4000));
        Assert.Equal((1.0, 0.625), CoverFlowMath.CardSize(1.6));
        Assert.Equal(CoverFlowMath.CardSize(1.5), CoverFlowMath.CardSize(double.NaN));
    }
}
