/*
 * Defines the detector's monitoring states and the two kinds of performance incidents it reports.
 */
namespace SelleLia;

public enum PridanorPerformanceDetectorState
{
    Unavailable,
    Disabled,
    Unfocused,
    WarmingUp,
    LearningBaseline,
    Monitoring,
    Degraded,
    Recovering
}

public enum PridanorPerformanceIncidentKind
{
    SustainedFpsDrop,
    FrameTimeSpike
}
