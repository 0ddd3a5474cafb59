/*
 * Checks frame-time processing: a per-game incident detector fed frame by frame on a simulated
 * millisecond clock, the frame-metrics calculator, and a gate that admits frames only after
 * sustained focus. The detector tests share one detector and one clock field. Each Play or Learn
 * call continues where the last one stopped, so the learned baseline and any cooldowns carry
 * across calls. Learn walks the detector through warm-up and baseline learning into monitoring
 * before most assertions.
 */
namespace SelleLia.Tests.Rules;

public class IncidentDetectorRuleTests
{
    private readonly PridanorPerformanceIncidentDetector detector = new("Game");
    /// <summary>
    /// Simulated time in milliseconds, advanced by Play and by direct edits in the tests.
    /// </summary>
    private double now;

    /// <summary>Feeds frames of one length for a span of time; returns the incidents raised.</summary>
    private List<PridanorPerformanceIncident> Play(double frameMs, double spanMs, bool focused = true)
    {
        var incidents = new List<PridanorPerformanceIncident>();
        // Each frame advances the clock by its own length, so the last frame can overshoot the
        // span end. The clock is truncated to whole milliseconds for Observe.
        for (var end = now + spanMs; now < end;)
        {
            now += frameMs;
            if (detector.Observe(frameMs, (long)now, focused) is { } incident) incidents.Add(incident);
        }
        return incidents;
    }

    private void Learn()
    {
        // 4900 ms of 60 FPS frames leave it warming up and a further 20000 ms leave it learning.
        // 500 ms more, about 25.4 s in all, make it ready.
        Assert.Empty(Play(16.7, 4900));
        Assert.Equal(PridanorPerformanceDetectorState.WarmingUp, detector.State);
        Assert.Empty(Play(16.7, 20000));
        Assert.Equal(PridanorPerformanceDetectorState.LearningBaseline, detector.State);
        Assert.Empty(Play(16.7, 500));
        Assert.True(detector.IsReady);
        Assert.Equal(PridanorPerformanceDetectorState.Monitoring, detector.State);
    }

    [Fact]
    public void WarmsUpLearnsThenReportsOneSustainedDropAndRecovers()
    {
        Learn();
        Assert.InRange(detector.BaselineFps, 59, 61);
        // 33.3 ms frames are about 30 FPS, roughly half the learned 60.
        var drop = Assert.Single(Play(33.3, 4000));
        Assert.Equal(PridanorPerformanceIncidentKind.SustainedFpsDrop, drop.Kind);
        Assert.True(drop.DurationMilliseconds >= PridanorPerformanceIncidentDetector.SustainedDropMilliseconds);
        Assert.InRange(drop.CurrentFps, 29, 31);
        Assert.InRange(drop.DropPercent, 45, 55);
        Assert.Equal(PridanorPerformanceDetectorState.Degraded, detector.State);
        // 1500 ms of normal frames moves it to Recovering, and another 1500 ms moves it back to
        // Monitoring.
        Play(16.7, 1500);
        Assert.Equal(PridanorPerformanceDetectorState.Recovering, detector.State);
        Play(16.7, 1500);
        Assert.Equal(PridanorPerformanceDetectorState.Monitoring, detector.State);
        // A second drop inside the 30-second cooldown is not reported.
        Assert.Empty(Play(33.3, 4000));
    }

    [Fact]
    public void DropNeedsThirtyPercentAndTwentyFpsLost()
    {
        Learn();
        // 41 FPS is a 31.7% drop from 60 but only 19 FPS lost, so the 20 FPS condition keeps it
        // from being reported.
        Assert.Empty(Play(1000.0 / 41, 5000));
    }

    [Fact]
    public void HitchNeedsHundredMillisecondsAndFourTimesBaselineWithCooldown()
    {
        Learn();
        // 99 ms misses the 100 ms floor. 100 ms clears both that floor and four times the 16.7 ms
        // baseline (66.8 ms).
        Assert.Empty(Play(99, 99));
        Play(16.7, 1000);
        var hitch = Assert.Single(Play(100, 100));
        Assert.Equal(PridanorPerformanceIncidentKind.FrameTimeSpike, hitch.Kind);
        Assert.Equal(100, hitch.DurationMilliseconds);
        // About 10 s after the hitch a second one is still in cooldown; after a further 20 s it is
        // reported.
        Play(16.7, 10000);
        Assert.Empty(Play(150, 150));
        Play(16.7, 20000);
        Assert.Single(Play(150, 150));
    }

    [Fact]
    public void SlowBaselineRaisesTheHitchThreshold()
    {
        // A 30 FPS baseline gives a four-times threshold of 133.2 ms, so 120 ms is no hitch
        // despite passing the 100 ms floor, while 140 ms is.
        Assert.Empty(Play(33.3, 25500));
        Assert.True(detector.IsReady);
        Assert.Empty(Play(120, 120));
        Play(33.3, 1000);
        Assert.Single(Play(140, 140));
    }

    [Fact]
    public void GapsFocusLossAndBadSamplesRestartMeasurement()
    {
        Learn();
        // A 2500 ms gap between frames restarts warm-up.
        now += 2500;
        Assert.Null(detector.Observe(16.7, (long)now, true));
        Assert.Equal(PridanorPerformanceDetectorState.WarmingUp, detector.State);
        Learn();
        // A timestamp earlier than the last one is ignored without changing state.
        Assert.Null(detector.Observe(500, (long)now - 100, true));
        Assert.Equal(PridanorPerformanceDetectorState.Monitoring, detector.State);
        Assert.Null(detector.Observe(16.7, (long)now, false));
        Assert.Equal(PridanorPerformanceDetectorState.Unfocused, detector.State);
        Assert.False(detector.IsReady);
        Assert.Null(detector.Observe(double.NaN, (long)now, true));
        Assert.Equal(PridanorPerformanceDetectorState.Unavailable, detector.State);
    }

    [Fact]
    public void CooldownOutlivesMarkUnavailable()
    {
        // The hitch cooldown survives MarkUnavailable and the roughly 25 s of relearning, so the
        // second 150 ms frame is suppressed.
        Learn();
        Assert.Single(Play(150, 150));
        detector.MarkUnavailable();
        Learn();
        Assert.Empty(Play(150, 150));
    }
}

public class FrameMetricsRuleTests
{
    [Fact]
    public void OnePercentLowAveragesTheSlowestRoundedUp()
    {
        // 247 frames of 10 ms plus three of 50 ms give a mean of (2470 + 150) / 250 = 10.48 ms. 1%
        // of 250 is 2.5, rounded up to the 3 slowest frames, which average 50 ms, or 20 FPS. Each
        // 50 ms frame exceeds twice the 10 ms median, so there are 3 stutters: 3/250 = 1.2%.
        var metrics = PridanorFrameMetrics.Calculate(Enumerable.Repeat(10.0, 247).Concat(new[] { 50.0, 50, 50 }))!;
        Assert.Equal(250, metrics.SampleCount);
        Assert.Equal(20, metrics.OnePercentLowFps, 6);
        Assert.Equal(1000 / 10.48, metrics.Fps, 6);
        Assert.Equal(10.48, metrics.MeanFrameTimeMs, 6);
        Assert.Equal(3, metrics.StutterCount);
        Assert.Equal(1.2, metrics.StutterRatePercent, 6);
    }

    /// <summary>
    /// 41 counts over a median of 20 but 40 does not. 34 passes the floor but 33.3 does not. For
    /// 10, 10, 30, 59 the expected zero holds only if the median taken is the upper middle value
    /// 30, which makes the threshold 60.
    /// </summary>
    [Theory]
    [InlineData(new[] { 20.0, 20, 20, 20, 20, 20, 20, 20, 20, 41 }, 1)]
    [InlineData(new[] { 20.0, 20, 20, 20, 20, 20, 20, 20, 20, 40 }, 0)]
    [InlineData(new[] { 10.0, 10, 10, 34 }, 1)]
    [InlineData(new[] { 10.0, 10, 10, 33.3 }, 0)]
    [InlineData(new[] { 10.0, 10, 30, 59 }, 0)]
    public void StutterIsOverTwiceTheMedianWithA33MillisecondFloor(double[] frames, int stutters)
    {
        Assert.Equal(stutters, PridanorFrameMetrics.Calculate(frames)!.StutterCount);
    }

    [Fact]
    public void RejectedSamplesAreLeftOut()
    {
        // NaN, infinity, negative, zero and 20000 ms samples are dropped, leaving 10 and 20. When
        // nothing remains the result is null.
        Assert.Equal(2, PridanorFrameMetrics.Calculate(new[] { double.NaN, double.PositiveInfinity, -1, 0, 20000, 10, 20 })!.SampleCount);
        Assert.Null(PridanorFrameMetrics.Calculate(new[] { double.NaN, 0 }));
    }
}

public class ForegroundFrameGateRuleTests
{
    [Fact]
    public void AcceptsAfterThreeUnbrokenSecondsOfFocus()
    {
        // Focus is first seen at 10000 ms, and acceptance begins exactly 3000 ms later. Losing
        // focus at 14000 resets the run, so the clock restarts at 15000 and acceptance returns at
        // 18000.
        var gate = new ForegroundFrameGate();
        Assert.False(gate.Accept(true, 10000));
        Assert.False(gate.Accept(true, 12999));
        Assert.True(gate.Accept(true, 13000));
        Assert.False(gate.Accept(false, 14000));
        Assert.False(gate.Accept(true, 15000));
        Assert.False(gate.Accept(true, 17999));
        Assert.True(gate.Accept(true, 18000));
    }
}
