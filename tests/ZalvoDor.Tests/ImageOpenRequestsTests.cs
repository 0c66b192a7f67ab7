using ZalvoDor.Services;

namespace ZalvoDor.Tests;

public sealed class ImageOpenRequestsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zd-requests-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void DrainOpensRequestsInOrderAcknowledgesAndRemovesThem()
    {
        var requests = new ImageOpenRequests(Path.Combine(_dir, "queue"));
        var published = new List<string>();
        foreach (var name in new[] { "first.png", "second.png", "third.png" })
        {
            published.Add(requests.Publish(name));
            // The pauses keep the publications apart in time, because this test checks the order
            // in which they are opened.
            Thread.Sleep(2);
        }
        Assert.True(requests.HasPending);

        var opened = new List<string>();
        requests.Drain(opened.Add);

        Assert.Equal(["first.png", "second.png", "third.png"], opened);
        Assert.False(requests.HasPending);
        Assert.All(published, request =>
        {
            Assert.False(File.Exists(request));
            // Each delivered request leaves an acknowledgement file beside the removed request.
            Assert.Equal("delivered", File.ReadAllText(request + ".ack"));
        });
    }

    [Fact]
    public void ADrainStartedWhileDrainingDoesNothing()
    {
        var requests = new ImageOpenRequests(_dir);
        requests.Publish("one.png");
        Thread.Sleep(2);
        requests.Publish("two.png");

        var opened = new List<string>();
        requests.Drain(path =>
        {
            Assert.True(requests.IsDraining);
            // A nested Drain returns without opening anything.
            requests.Drain(nested => opened.Add("nested " + nested));
            opened.Add(path);
        });

        Assert.Equal(["one.png", "two.png"], opened);
        Assert.False(requests.IsDraining);
    }

    [Fact]
    public void OneDrainOpensAtMost64()
    {
        var requests = new ImageOpenRequests(_dir);
        for (var i = 0; i < 66; i++) requests.Publish($"{i}.png");

        var count = 0;
        requests.Drain(_ => count++);
        // One drain stops after 64 requests, and the remaining two wait for the next drain.
        Assert.Equal(64, count);
        Assert.True(requests.HasPending);

        requests.Drain(_ => count++);
        Assert.Equal(66, count);
    }

    [Fact]
    public void AFailingOpenKeepsTheRequestAndEndsTheDrain()
    {
        var requests = new ImageOpenRequests(_dir);
        var request = requests.Publish("broken.png");

        Assert.Throws<InvalidOperationException>(() => requests.Drain(_ => throw new InvalidOperationException()));

        Assert.False(requests.IsDraining);
        // The request whose open threw stays on disk for a later drain, and the draining flag is
        // cleared.
        Assert.True(File.Exists(request));
    }
}
