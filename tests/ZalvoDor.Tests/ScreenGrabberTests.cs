using ZalvoDor.Capture;
using ZalvoDor.Native;

namespace ZalvoDor.Tests;

public sealed class ScreenGrabberTests
{
    /// Screen DC 1, memory DC 2, bitmap 3 and the memory DC's original object 4; the named stage fails.
    private sealed class FakeGdi(string failure) : ScreenGrabber.GdiResources
    {
        public readonly List<string> Calls = [];
        public readonly HashSet<nint> Live = [];
        /// <summary>
        /// The failing stage gets 0, as the GDI calls give on failure. A handle taken twice fails
        /// the test.
        /// </summary>
        private nint Take(string stage, nint handle)
        {
            if (failure == stage) return 0;
            Assert.True(Live.Add(handle), $"{handle} taken twice");
            return handle;
        }
        private void Give(string call, nint handle)
        {
            Calls.Add(call);
            // Releasing a handle that is not held fails the test, so a double release is caught.
            Assert.True(Live.Remove(handle), $"{call} of {handle} that was not held");
        }
        internal override nint GetScreen() => Take("screen", 1);
        internal override nint CreateMemory(nint screen) => Take("memory", 2);
        internal override nint CreateBitmap(nint screen, ref Win32.BITMAPINFOHEADER info, out nint bits)
        {
            Assert.Equal(32, info.biBitCount);
            Assert.True(info.biHeight < 0, "rows must be top-down");
            // Under "bits" the bitmap handle exists but its bits are null, so that bitmap must
            // still be deleted.
            bits = failure == "bits" ? 0 : 5;
            return Take("bitmap", 3);
        }
        internal override nint Select(nint memory, nint obj)
        {
            Calls.Add("select " + obj);
            // Selecting the original object 4 gives back the bitmap 3. The select failures make
            // selecting the bitmap return 0 or -1.
            return obj == 4 ? 3 : failure == "select-zero" ? 0 : failure == "select-error" ? -1 : 4;
        }
        internal override void DeleteBitmap(nint bitmap) => Give("bitmap", bitmap);
        internal override void DeleteMemory(nint memory) => Give("memory", memory);
        internal override void ReleaseScreen(nint screen) => Give("screen", screen);
    }

    /// <summary>
    /// Each expected list is the releases after that stage fails, newest first. A failed select
    /// releases without reselecting.
    /// </summary>
    [Theory]
    [InlineData("screen", "")]
    [InlineData("memory", "screen")]
    [InlineData("bitmap", "memory screen")]
    [InlineData("bits", "bitmap memory screen")]
    [InlineData("select-zero", "select 3 bitmap memory screen")]
    public void FailedStageGivesBackWhatWasTakenInReverse(string failure, string released)
    {
        var gdi = new FakeGdi(failure);
        // The rect (-2, -2, 2, 2) is 4x4 and starts at negative coordinates.
        Assert.Throws<InvalidOperationException>(() => new ScreenGrabber(new Win32.RECT(-2, -2, 2, 2), false, gdi));
        Assert.Empty(gdi.Live);
        Assert.Equal(released, string.Join(" ", gdi.Calls));
    }

    [Fact]
    public void DisposeReselectsThenReleasesOnceAndReportsTheRectSize()
    {
        var gdi = new FakeGdi("none");
        var grabber = new ScreenGrabber(new Win32.RECT(-50, 10, 30, 70), false, gdi);
        // 30 - (-50) = 80 wide and 70 - 10 = 60 high.
        Assert.Equal((80, 60), (grabber.Width, grabber.Height));
        grabber.Dispose();
        grabber.Dispose();
        Assert.Empty(gdi.Live);
        // Dispose reselects the original object before the bitmap is deleted. The second Dispose
        // releases nothing more.
        Assert.Equal("select 3 select 4 bitmap memory screen", string.Join(" ", gdi.Calls));
    }
}
