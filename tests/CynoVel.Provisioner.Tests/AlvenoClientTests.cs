using CynoVel.Provisioner.Core;
using Xunit;

namespace CynoVel.Provisioner.Tests;

public class AlvenoClientTests
{
    [Fact]
    public async Task PublishedVersion_IsThePanelsOrNullWhenItHasNone()
    {
        await using (await StandIns.StartAsync("--Panel:PublishedVersion=1.10.0"))
            Assert.Equal("1.10.0", await new AlvenoClient(StandIns.BackendUrl).GetPublishedVersionAsync());

        // An empty PublishedVersion makes the panel answer 404, which the client turns into null.
        await using (await StandIns.StartAsync("--Panel:PublishedVersion="))
            Assert.Null(await new AlvenoClient(StandIns.BackendUrl).GetPublishedVersionAsync());
    }
}
