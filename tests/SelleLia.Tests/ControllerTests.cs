/*
 * Runs the check end to end through its static Start and Json calls. It starts a run and samples
 * the JSON status while the run is going. It confirms that a second Start leaves the run going,
 * polls every 250 ms until "running" turns false, and then checks the final status, slot and
 * median packet gap.
 */
using System.Text.Json;

namespace SelleLia.Tests;

public class ControllerTests
{
    /// <summary>Runs the real 15-second check on the stand-in controller of stubs/native.</summary>
    [Fact]
    public async Task CheckCompletesOnMovingStandInController()
    {
        SelleLialerCheck.Start();
        await Task.Delay(2000);
        using (var running = JsonDocument.Parse(SelleLialerCheck.Json()))
        {
            var packets = running.RootElement.GetProperty("packets").GetInt32();
            Assert.Equal("RUNNING", running.RootElement.GetProperty("status").GetString());
            // A second Start while running changes nothing: the counters keep growing.
            SelleLialerCheck.Start();
            using var again = JsonDocument.Parse(SelleLialerCheck.Json());
            Assert.True(again.RootElement.GetProperty("packets").GetInt32() >= packets);
            // Two seconds passed after the first Start, so an elapsed time of at least 1.5 seconds
            // shows the second Start did not restart the clock.
            Assert.True(again.RootElement.GetProperty("elapsedSeconds").GetDouble() >= 1.5);
        }
        while (JsonDocument.Parse(SelleLialerCheck.Json()).RootElement.GetProperty("running").GetBoolean()) await Task.Delay(250);

        using var done = JsonDocument.Parse(SelleLialerCheck.Json());
        var root = done.RootElement;
        Assert.Equal("COMPLETE", root.GetProperty("status").GetString());
        Assert.Equal(0, root.GetProperty("slot").GetInt32());
        Assert.InRange(root.GetProperty("packetGapP50Milliseconds").GetDouble(), 1, 40);
    }
}
