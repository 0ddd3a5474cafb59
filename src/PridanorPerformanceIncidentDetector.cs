/*
 * Turns frame-time samples into sustained-FPS-drop and frame-time-spike incidents, each sample
 * stamped with a caller-supplied monotonic time in milliseconds. Observe checks each sample for
 * tracking, focus, validity and time order, waits five seconds of focus, then learns a baseline
 * frame time as a mean over twenty seconds. After that it compares a rolling one-second window
 * kept by AddRecent against the baseline. A drop episode reports at most once and ends only after
 * a recovery hold, while CanReport adds a 30-second cooldown per incident kind. ClearMeasurement
 * wipes sample state but keeps those cooldown stamps; Reset clears them too.
 */
using System;

namespace SelleLia;

/// <summary>
/// Turns passive per-second frame-time samples into performance incidents.
/// It intentionally contains no UI, network, hardware, or game-specific code.
/// </summary>
public sealed class PridanorPerformanceIncident
{
    public string? Game { get; internal set; }
    public PridanorPerformanceIncidentKind Kind { get; internal set; }
    /// <summary>
    /// Copied from the caller's monotonic clock, not a wall-clock time.
    /// </summary>
    public long MonotonicMilliseconds { get; internal set; }
    public double BaselineFrameTimeMs { get; internal set; }
    public double BaselineFps { get; internal set; }
    public double CurrentFps { get; internal set; }
    public double FrameTimeMs { get; internal set; }
    public double DropPercent { get; internal set; }
    /// <summary>
    /// For a drop, the time since the drop began; for a spike, the frame time rounded up to whole
    /// milliseconds.
    /// </summary>
    public long DurationMilliseconds { get; internal set; }
}

public sealed class PridanorPerformanceIncidentDetector
{
    public const long FocusWarmupMilliseconds = 5_000;
    public const long BaselineLearningMilliseconds = 20_000;
    public const long MaximumDataGapMilliseconds = 2_000;
    public const long SustainedDropMilliseconds = 1_500;
    public const long RecoveryMilliseconds = 2_000;
    public const long IncidentCooldownMilliseconds = 30_000;
    public const double HitchThresholdMilliseconds = 100;

    /// <summary>
    /// A drop needs recent FPS at or below 70% of baseline and at least 20 FPS below it, so the
    /// stricter rule wins. At a baseline of 60 the limit is 40 FPS; at 100 it is 70 FPS.
    /// </summary>
    private const double DropFpsRatio = 0.70;
    private const double RecoveryFpsRatio = 0.85;
    private const double MinimumFpsDrop = 20;
    /// <summary>
    /// Ten 100 ms buckets form the roughly one-second window behind RecentFps.
    /// </summary>
    private const int BucketCount = 10;
    private const long BucketMilliseconds = 100;

    private readonly double[] recentSums = new double[BucketCount];
    private readonly int[] recentCounts = new int[BucketCount];
    /// <summary>
    /// -1 means "not set" for every timestamp and bucket field; ClearMeasurement restores it.
    /// </summary>
    private long bucketNumber = -1;
    private double recentSum;
    private int recentCount;
    private double baselineFrameTime;
    private long lastAt = -1;
    private long focusedSince = -1;
    private long learningSince = -1;
    private long dropSince = -1;
    private long recoverySince = -1;
    private long improvementSince = -1;
    /// <summary>
    /// The time of the last reported incident of each kind. These survive ClearMeasurement, so
    /// cooldowns last through focus loss and outages.
    /// </summary>
    private long lastDropAt = -1;
    private long lastHitchAt = -1;
    private double learningSum;
    private int learningCount;
    private bool ready;
    /// <summary>
    /// Set once an episode has reached the reporting point, even when the cooldown blocked the
    /// report, so one episode never reports twice.
    /// </summary>
    private bool episodeReported;

    public string Game { get; private set; }
    public bool IsReady => ready;
    public double BaselineFps => baselineFrameTime > 0 ? 1000.0 / baselineFrameTime : 0;
    /// <summary>
    /// Averages FPS over the window's total frame time: 10 frames totalling 250 ms give 1000 * 10 /
    /// 250 = 40 FPS.
    /// </summary>
    public double RecentFps => recentSum > 0 ? 1000.0 * recentCount / recentSum : 0;
    public PridanorPerformanceDetectorState State { get; private set; }

    public PridanorPerformanceIncidentDetector(string game)
    {
        if (string.IsNullOrWhiteSpace(game))
            throw new ArgumentException("A game name is required.", nameof(game));

        Game = game;
        Reset();
    }

    public void Reset()
    {
        lastDropAt = lastHitchAt = -1;
        ClearMeasurement(PridanorPerformanceDetectorState.Unavailable);
    }

    /// <summary>
    /// Clears frame history without erasing global cooldown state. The caller can use this when a GPU
    /// counter becomes unavailable so that future detection requires a fresh one-second frame sample.
    /// </summary>
    public void MarkUnavailable()
    {
        ClearMeasurement(PridanorPerformanceDetectorState.Unavailable);
    }

    /// <summary>
    /// Processes one frame sample and optionally returns an incident. The caller supplies monotonic time
    /// and clears focused only when a game owns the foreground; abrupt capture outages should first call
    /// MarkUnavailable so stale frames are not joined to reacquired readings.
    /// </summary>
    public PridanorPerformanceIncident? Observe(double frameTimeMs, long monotonicMilliseconds,
        bool focused, bool trackingEnabled = true)
    {
        // Disabled and unfocused samples discard all measurement, so the next focused sample
        // restarts warm-up and learning.
        if (!trackingEnabled)
        {
            ClearMeasurement(PridanorPerformanceDetectorState.Disabled);
            return null;
        }
        if (!focused)
        {
            ClearMeasurement(PridanorPerformanceDetectorState.Unfocused);
            return null;
        }
        // An invalid frame time or negative clock is treated as a capture outage.
        if (double.IsNaN(frameTimeMs) || double.IsInfinity(frameTimeMs) ||
            frameTimeMs <= 0 || frameTimeMs > 10_000 || monotonicMilliseconds < 0)
        {
            MarkUnavailable();
            return null;
        }
        // A timestamp earlier than the last accepted one is ignored without changing state.
        if (lastAt >= 0 && monotonicMilliseconds < lastAt)
            return null;
        // A gap over two seconds restarts everything, including warm-up; the state set here is
        // overwritten later in the same call.
        if (lastAt >= 0 && monotonicMilliseconds - lastAt > MaximumDataGapMilliseconds)
            ClearMeasurement(PridanorPerformanceDetectorState.Unavailable);
        lastAt = monotonicMilliseconds;

        if (focusedSince < 0) focusedSince = monotonicMilliseconds;
        // Warm-up samples feed neither the window nor the baseline.
        if (monotonicMilliseconds - focusedSince < FocusWarmupMilliseconds)
        {
            State = PridanorPerformanceDetectorState.WarmingUp;
            return null;
        }

        AddRecent(frameTimeMs, monotonicMilliseconds);
        if (!ready)
        {
            // During learning the baseline is the plain mean of the samples so far. The sample
            // that completes 20 seconds switches to Monitoring but is not checked for incidents.
            if (learningSince < 0) learningSince = monotonicMilliseconds;
            learningSum += frameTimeMs;
            ++learningCount;
            baselineFrameTime = learningSum / learningCount;

            if (monotonicMilliseconds - learningSince < BaselineLearningMilliseconds)
            {
                State = PridanorPerformanceDetectorState.LearningBaseline;
                return null;
            }
            ready = true;
            State = PridanorPerformanceDetectorState.Monitoring;
            return null;
        }

        var baselineFps = BaselineFps;
        var recentFps = RecentFps;
        var dropping = recentFps <= baselineFps * DropFpsRatio &&
                       baselineFps - recentFps >= MinimumFpsDrop;
        // At a 16.7 ms baseline the 100 ms floor decides; at a 30 ms baseline a hitch needs 120
        // ms.
        var hitch = frameTimeMs >= HitchThresholdMilliseconds &&
                    frameTimeMs >= baselineFrameTime * 4;
        PridanorPerformanceIncident? incident = null;

        if (dropping)
        {
            if (dropSince < 0) dropSince = monotonicMilliseconds;
            recoverySince = -1;
            State = PridanorPerformanceDetectorState.Degraded;
            if (!episodeReported && monotonicMilliseconds - dropSince >= SustainedDropMilliseconds)
            {
                episodeReported = true;
                if (CanReport(monotonicMilliseconds, PridanorPerformanceIncidentKind.SustainedFpsDrop))
                    incident = Create(PridanorPerformanceIncidentKind.SustainedFpsDrop,
                        frameTimeMs, recentFps, monotonicMilliseconds, monotonicMilliseconds - dropSince);
            }
        }
        else if (dropSince >= 0)
        {
            // The episode continues while recovering and cannot report again. It ends only after
            // recent FPS holds at 85% of baseline for two seconds, and any dip below restarts that
            // hold.
            State = PridanorPerformanceDetectorState.Recovering;
            if (recentFps >= baselineFps * RecoveryFpsRatio)
            {
                if (recoverySince < 0) recoverySince = monotonicMilliseconds;
                if (monotonicMilliseconds - recoverySince >= RecoveryMilliseconds)
                {
                    dropSince = recoverySince = -1;
                    episodeReported = false;
                    State = PridanorPerformanceDetectorState.Monitoring;
                }
            }
            else
            {
                recoverySince = -1;
            }
        }
        else
        {
            State = PridanorPerformanceDetectorState.Monitoring;
        }

        // A sample that produced a drop incident cannot also produce a spike incident.
        if (incident == null && hitch && CanReport(monotonicMilliseconds, PridanorPerformanceIncidentKind.FrameTimeSpike))
            incident = Create(PridanorPerformanceIncidentKind.FrameTimeSpike, frameTimeMs, recentFps,
                monotonicMilliseconds, (long)Math.Ceiling(frameTimeMs));

        // A faster non-hitching interval can legitimately raise the baseline once it has held
        // for two seconds.
        if (dropSince < 0 && !hitch && recentFps >= baselineFps * 1.2)
        {
            // Example: with a 50 FPS baseline and 65 FPS held for two seconds, the baseline frame
            // time becomes 1000 / 65, about 15.4 ms.
            if (improvementSince < 0) improvementSince = monotonicMilliseconds;
            if (monotonicMilliseconds - improvementSince >= 2_000)
            {
                baselineFrameTime = 1000.0 / recentFps;
                improvementSince = -1;
            }
        }
        else improvementSince = -1;
        // Other samples above drop level nudge the baseline by a moving average with weight b /
        // (20000 + b). At b = 16.7 ms the weight is about 0.00083 per sample.
        if (dropSince < 0 && !hitch && 1_000.0 / frameTimeMs > baselineFps * DropFpsRatio)
        {
            var weight = baselineFrameTime / (20_000.0 + baselineFrameTime);
            baselineFrameTime += weight * (frameTimeMs - baselineFrameTime);
        }

        return incident;
    }

    private bool CanReport(long now, PridanorPerformanceIncidentKind kind)
    {
        // Cooldowns are kept per kind, so a drop report does not delay a spike report.
        var last = kind == PridanorPerformanceIncidentKind.SustainedFpsDrop ? lastDropAt : lastHitchAt;
        return last < 0 || now - last >= IncidentCooldownMilliseconds;
    }

    private PridanorPerformanceIncident Create(PridanorPerformanceIncidentKind kind, double frameTime,
        double currentFps, long now, long duration)
    {
        // The stamp is set only when an incident is created, so only real reports start a
        // cooldown.
        if (kind == PridanorPerformanceIncidentKind.SustainedFpsDrop) lastDropAt = now;
        else lastHitchAt = now;
        // DropPercent compares current FPS with baseline and is clamped at zero: 36 FPS against 60
        // gives 40.
        return new PridanorPerformanceIncident
        {
            Game = Game,
            Kind = kind,
            MonotonicMilliseconds = now,
            BaselineFrameTimeMs = baselineFrameTime,
            BaselineFps = BaselineFps,
            CurrentFps = currentFps,
            FrameTimeMs = frameTime,
            DropPercent = Math.Max(0, (1.0 - currentFps / BaselineFps) * 100.0),
            DurationMilliseconds = duration
        };
    }

    private void AddRecent(double frameTime, long now)
    {
        // Slots are 100 ms of the monotonic clock. The first sample, or a jump of ten or more
        // slots, empties the window; otherwise each skipped slot is subtracted and zeroed before
        // reuse. For example, moving from slot 42 to 45 clears ring indices 3, 4 and 5, then adds
        // to index 5.
        var number = now / BucketMilliseconds;
        if (bucketNumber < 0 || number - bucketNumber >= BucketCount)
        {
            Array.Clear(recentSums);
            Array.Clear(recentCounts);
            recentSum = 0;
            recentCount = 0;
        }
        else
        {
            for (var next = bucketNumber + 1; next <= number; ++next)
            {
                var index = (int)(next % BucketCount);
                recentSum -= recentSums[index];
                recentCount -= recentCounts[index];
                recentSums[index] = 0;
                recentCounts[index] = 0;
            }
        }

        bucketNumber = number;
        var current = (int)(number % BucketCount);
        recentSums[current] += frameTime;
        ++recentCounts[current];
        recentSum += frameTime;
        ++recentCount;
    }

    private void ClearMeasurement(PridanorPerformanceDetectorState state)
    {
        // The bucket arrays are not zeroed here; setting bucketNumber to -1 makes the next
        // AddRecent clear them.
        bucketNumber = lastAt = focusedSince = learningSince = dropSince =
            recoverySince = improvementSince = -1;
        recentSum = learningSum = baselineFrameTime = 0;
        recentCount = learningCount = 0;
        ready = episodeReported = false;
        State = state;
    }
}
