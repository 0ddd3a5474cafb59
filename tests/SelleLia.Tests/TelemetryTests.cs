using System.Globalization;
using System.Text.Json;

namespace SelleLia.Tests;

public class TelemetryTests
{
    private static async Task<T> Eventually<T>(Func<T> read, Func<T, bool> done, int seconds)
    {
        // The deadline is fixed once, so a slow read shortens the remaining wait rather than
        // extending it.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        var value = read();
        // Polls every 250 ms and returns the last value even when the deadline passes, so the
        // caller's assertion fails on the real reading instead of a timeout.
        while (!done(value) && DateTime.UtcNow < until) { await Task.Delay(250); value = read(); }
        return value;
    }

    /// <summary>
    /// The monitor, started as MainForm starts it, on the stand-ins: PresentMon replays a game at
    /// 60 FPS with one 150 ms hitch after the detector has learned, then a 5-second drop to 30 FPS.
    /// </summary>
    [Fact]
    public async Task MonitorMeasuresFocusedGameRecordsIncidentsAndWritesLogs()
    {
        var data = TestSupport.TempDirectory();
        // An earlier focused session of the same game is the baseline that incidents compare with.
        var earlier = DateTime.Now.AddMinutes(-10);
        // Twelve rows one second apart, ten minutes back, give AnalyzeFiles below a prior session
        // of "Game" to compare with.
        File.WriteAllLines(Path.Combine(data, "performance.csv"), Enumerable.Range(0, 12).Select(i =>
            earlier.AddSeconds(i).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + ",Game,30,2000,60,16.7,70,,,FOCUSED,abc,,,,,58,0,60,0x0"));
        var frames = new List<string> { "Application,ProcessID,msBetweenPresents" };
        // Builds about 42 seconds of frame times: 16.7 ms normally and 33.3 ms from 28 s to 33 s.
        for (double t = 0; t < 42_000;)
        {
            var ms = t >= 28_000 && t < 33_000 ? 33.3 : 16.7;
            // Count includes the header, so the 1560th frame becomes the 150 ms hitch. At 1560 ×
            // 16.7 ms that is about 26 s in, before the drop.
            if (frames.Count == 1561) ms = 150;
            frames.Add("Game.exe,4242," + ms.ToString(CultureInfo.InvariantCulture));
            t += ms;
        }
        // 4000 of 8000 gives the 50 percent VRAM asserted below.
        File.WriteAllText(Path.Combine(TestSupport.StubData, "gpu.txt"), "Stand-in GPU, 560.94, 71, 63, 0x0000000000000000, 4000, 8000\n");
        // An empty foreground file means no process has focus yet.
        File.WriteAllText(Path.Combine(TestSupport.StubData, "foreground.txt"), "");

        using var monitor = new PridanorTelemetryMonitor(new PridanorProcessNetworkMonitor(), data);
        monitor.Start();
        // Nothing has presented yet, and the desktop has the focus.
        await Task.Delay(1500);
        Assert.Equal("NO ACTIVE GAME", monitor.Snapshot().FocusState);
        // 4242 matches the ProcessID column of frames.csv, which makes Game.exe the focused game.
        File.WriteAllText(Path.Combine(TestSupport.StubData, "foreground.txt"), "4242");
        File.WriteAllLines(Path.Combine(TestSupport.StubData, "frames.csv"), frames);
        var live = await Eventually(monitor.Snapshot, s => s.Fps.HasValue, 15);
        Assert.Equal("Game", live.ActiveGame);
        Assert.Equal("FOCUSED", live.FocusState);
        Assert.InRange(live.Fps!.Value, 55, 65);
        Assert.InRange(live.OnePercentLow!.Value, 55, 65);
        Assert.Equal(71, live.GpuPercent);
        Assert.Equal(50, live.VramPercent);
        Assert.Equal(false, live.GpuThermalLimitActive);
        using (var performance = JsonDocument.Parse(monitor.PerformanceJson()))
            Assert.Equal("Stand-in GPU", performance.RootElement.GetProperty("gpu").GetString());

        // Allows 40 s because the drop begins about 28 s into the replay and must last before it
        // is recorded.
        var saved = await Eventually(() => JsonDocument.Parse(monitor.IncidentsJson()).RootElement.GetProperty("incidents").EnumerateArray().ToList(), list => list.Count >= 2, 40);
        var kinds = saved.Select(item => item.GetProperty("kind").GetString()).ToList();
        Assert.Contains("FrameTimeSpike", kinds);
        Assert.Contains("SustainedFpsDrop", kinds);
        foreach (var item in saved)
        {
            Assert.Matches("^[a-f0-9]{32}$", item.GetProperty("id").GetString());
            Assert.Equal("FOCUSED", item.GetProperty("focus").GetString());
            Assert.InRange(item.GetProperty("measurement").GetProperty("baselineFps").GetDouble(), 55, 65);
            Assert.NotEmpty(item.GetProperty("observations").EnumerateArray());
            Assert.Equal(71, item.GetProperty("gpuPercent").GetDouble());
        }
        var spike = saved.First(item => item.GetProperty("kind").GetString() == "FrameTimeSpike");
        Assert.Equal(150, spike.GetProperty("measurement").GetProperty("frameTimeMs").GetDouble());

        // The logs parse back: the new focused rows compare with the earlier session.
        Assert.True(PridanorIncidentCorrelation.AnalyzeFiles(data, DateTime.UtcNow, "Game").Comparable);
        var network = File.ReadAllLines(Path.Combine(data, "network.csv"));
        Assert.True(network.Length >= 10);
        Assert.All(network, row => Assert.Equal(12, row.Split(',').Length));
        // Each row is that second's own probe reading: a reply and loss 0 from the first second on.
        Assert.All(network, row => { Assert.NotEqual("", row.Split(',')[7]); Assert.Equal("0", row.Split(',')[9]); });
        Assert.Contains(network, row => row.EndsWith(",GOOD"));
        Assert.All(File.ReadAllLines(Path.Combine(data, "system-load.csv")), row => Assert.Equal(5, row.Split(',').Length));
        using (var history = JsonDocument.Parse(monitor.HistoryJson()))
            Assert.Contains(history.RootElement.EnumerateArray(), row => row.GetProperty("fps").GetDouble() > 50);

        // A foreground id that matches no game should flip focus to UNFOCUSED.
        File.WriteAllText(Path.Combine(TestSupport.StubData, "foreground.txt"), "0");
        Assert.Equal("UNFOCUSED", (await Eventually(monitor.Snapshot, s => s.FocusState == "UNFOCUSED", 5)).FocusState);
    }

    private static PridanorProbeWindow? Window(params double[]? replies)
    {
        // A null array yields a null window, which is the case with no router to probe.
        if (replies == null) return null;
        var window = new PridanorProbeWindow();
        // NaN in the arrays marks a timeout and is stored as a null reply.
        foreach (var reply in replies) window.Add(double.IsNaN(reply) ? null : reply);
        return window;
    }

    private static readonly double[] Steady = Enumerable.Repeat(10.0, 20).ToArray();
    /// <summary>
    /// Alternates 10 ms and 40 ms replies, so the mean stays low while the spread is large.
    /// </summary>
    private static readonly double[] Jittery = Enumerable.Range(0, 20).Select(i => i % 2 == 0 ? 10.0 : 40).ToArray();
    /// <summary>
    /// Appends the given replies after the twenty steady ones, so a single late or lost reply is
    /// judged against a learned baseline.
    /// </summary>
    private static double[] With(params double[] tail) => Steady.Concat(tail).ToArray();

    /// <summary>
    /// Each case is the Internet replies, the router replies or null, the frame stutter value or
    /// null, and the expected state.
    /// </summary>
    public static TheoryData<double[], double[]?, double?, string> LagCases => new()
    {
        { new[] { 10.0, 10, 10, 10 }, Steady, null, "LEARNING" },
        { Steady, With(double.NaN), null, "LOCAL NETWORK" },
        // Five timeouts are enough: a router that stops answering is not still learning.
        { Steady, new[] { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN }, null, "LOCAL NETWORK" },
        // With no router to probe, the Internet probe alone is judged.
        { Steady, null, null, "GOOD" },
        { With(200), Jittery, null, "LOCAL NETWORK" },
        { With(double.NaN), Steady, null, "INTERNET" },
        { Jittery, Steady, null, "INTERNET" },
        { Enumerable.Repeat(120.0, 20).ToArray(), Steady, null, "INTERNET" },
        { Enumerable.Repeat(100.0, 20).ToArray(), Steady, 3.0, "GOOD" },
        { Steady, Steady, 3.5, "FRAME STUTTER" },
        { With(double.NaN), Steady, 3.5, "MIXED" },
    };

    [Theory]
    [MemberData(nameof(LagCases))]
    public void LagStateFollowsEachThreshold(double[] internet, double[]? gateway, double? stutter, string state)
    {
        // Every case supplies Internet replies, so only the gateway window can be null.
        Assert.Equal(state, PridanorTelemetryMonitor.LagState(Window(internet)!, Window(gateway), stutter).State);
    }
}
