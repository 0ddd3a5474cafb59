/*
 * Holds one sampled set of game, frame, network and system readings as nullable values, with each
 * group stamped with the UTC time it was sampled. Normalize cleans a snapshot in place. A blank
 * game name resets the game and focus labels, any reading that is NaN, infinite or negative
 * becomes null, and a group whose sample time falls outside its window is cleared as a whole.
 * ToEvidenceCase renders the readings as text and copies them into a PridanorPcEvidenceCase. It
 * does not call Normalize itself, so the readings go out exactly as they stand at the time of the
 * call.
 */
using System.Globalization;
using System.Text;

namespace SelleLia;

/// <summary>
/// One moment of live readings, filled once a second by PridanorTelemetryMonitor. A null reading
/// means it was not measured; each group of readings carries the UTC time it was sampled so that an
/// old value is never presented as a current one.
/// </summary>
internal sealed class PridanorTelemetrySnapshot
{
    /// <summary>
    /// Freshness windows in seconds, one per reading group. The bound is inclusive: frames sampled
    /// exactly 5 seconds ago are still fresh, while frames sampled 6 seconds ago are cleared.
    /// </summary>
    public const double FramesFreshSeconds = 5, NetworkFreshSeconds = 15, SystemFreshSeconds = 10;

    /// <summary>
    /// Normalize restores both of these defaults together whenever ActiveGame is blank.
    /// </summary>
    public string ActiveGame = "NONE";
    public string FocusState = "NO ACTIVE GAME";
    /// <summary>
    /// Set when the object is constructed and kept by Copy. Freshness checks never read it.
    /// </summary>
    public DateTime CapturedAtUtc = DateTime.UtcNow;
    /// <summary>
    /// MinValue marks a group that was never sampled; Fresh treats it as stale whatever the clock
    /// says.
    /// </summary>
    public DateTime FramesSampledAtUtc = DateTime.MinValue;
    public DateTime NetworkSampledAtUtc = DateTime.MinValue;
    public DateTime SystemSampledAtUtc = DateTime.MinValue;
    /// <summary>
    /// Neither Normalize nor ToEvidenceCase reads or changes GpuName or GpuDriver, so they pass
    /// through unchanged.
    /// </summary>
    public string GpuName = "";
    public string GpuDriver = "";

    // Frames.
    public double? Fps, FrameTimeMs, OnePercentLow, StutterRatePercent;
    // Network.
    public double? InternetLatencyMs, InternetJitterMs, InternetLossPercent, GatewayLatencyMs, GatewayJitterMs, GatewayLossPercent;
    // System.
    public double? CpuPercent, HottestCpuThreadPercent, GpuPercent, RamPercent, VramPercent, GpuTemperatureC, StorageFreePercent;
    /// <summary>
    /// Null means unknown. Valid does not filter this field; it is cleared only together with a
    /// stale system group.
    /// </summary>
    public bool? GpuThermalLimitActive;

    /// <summary>
    /// A shallow clone. Every field is a string, DateTime or nullable value type, so changes to the
    /// copy's fields never reach the original.
    /// </summary>
    public PridanorTelemetrySnapshot Copy() => (PridanorTelemetrySnapshot)MemberwiseClone();

    /// <summary>
    /// Keeps finite values of zero or more. For example, -1 becomes null, NaN becomes null and 0
    /// stays 0. There is no upper bound, so a value of 150 is kept.
    /// </summary>
    static double? Valid(double? value) => value is double v && double.IsFinite(v) && v >= 0 ? v : null;

    /// <summary>
    /// For example, a sample taken 4.9 seconds ago against a 5-second window gives 4.9 &lt;= 5,
    /// which counts as fresh.
    /// </summary>
    static bool Fresh(DateTime sampledAt, DateTime now, double seconds) =>
        sampledAt != DateTime.MinValue && (now - sampledAt).TotalSeconds <= seconds;

    public void Normalize()
    {
        // A whitespace-only name also overwrites FocusState, even when FocusState was "FOCUSED".
        if (string.IsNullOrWhiteSpace(ActiveGame)) { ActiveGame = "NONE"; FocusState = "NO ACTIVE GAME"; }
        // Bad values are nulled before the freshness checks run. Either step alone can leave a
        // reading null.
        Fps = Valid(Fps); FrameTimeMs = Valid(FrameTimeMs); OnePercentLow = Valid(OnePercentLow); StutterRatePercent = Valid(StutterRatePercent);
        InternetLatencyMs = Valid(InternetLatencyMs); InternetJitterMs = Valid(InternetJitterMs); InternetLossPercent = Valid(InternetLossPercent);
        GatewayLatencyMs = Valid(GatewayLatencyMs); GatewayJitterMs = Valid(GatewayJitterMs); GatewayLossPercent = Valid(GatewayLossPercent);
        CpuPercent = Valid(CpuPercent); HottestCpuThreadPercent = Valid(HottestCpuThreadPercent); GpuPercent = Valid(GpuPercent); RamPercent = Valid(RamPercent);
        VramPercent = Valid(VramPercent); GpuTemperatureC = Valid(GpuTemperatureC); StorageFreePercent = Valid(StorageFreePercent);
        // Freshness is judged against the clock now, not against CapturedAtUtc, so a snapshot that
        // was itself kept too long cannot make its readings look current.
        var now = DateTime.UtcNow;
        // The chained assignment nulls all four frame readings at once, so no part of a stale
        // frame group survives.
        if (!Fresh(FramesSampledAtUtc, now, FramesFreshSeconds)) Fps = FrameTimeMs = OnePercentLow = StutterRatePercent = null;
        if (!Fresh(NetworkSampledAtUtc, now, NetworkFreshSeconds))
            InternetLatencyMs = InternetJitterMs = InternetLossPercent = GatewayLatencyMs = GatewayJitterMs = GatewayLossPercent = null;
        if (!Fresh(SystemSampledAtUtc, now, SystemFreshSeconds))
        {
            CpuPercent = HottestCpuThreadPercent = GpuPercent = RamPercent = VramPercent = GpuTemperatureC = StorageFreePercent = null;
            // The thermal-limit flag belongs to the system group and is cleared with it.
            GpuThermalLimitActive = null;
        }
    }

    /// <summary>
    /// Builds a text block with a header line, a game line, and then one line each for Frames,
    /// System and Network. Any null reading prints as "unavailable".
    /// </summary>
    public PridanorPcEvidenceCase ToEvidenceCase(string intent, string question)
    {
        // Formats with at most one decimal place in the invariant culture and adds the unit. For
        // example, 59.94 becomes "59.9", 16.66 with " ms" becomes "16.7 ms", and 12 becomes "12".
        // Null gives "unavailable" without the unit.
        static string N(double? value, string unit) => value is double v ? v.ToString("0.#", CultureInfo.InvariantCulture) + unit : "unavailable";
        // The time is taken once, so all three freshness labels are judged against the same
        // instant.
        var now = DateTime.UtcNow;
        var text = new StringBuilder()
            .Append("PRIDANOR LIVE TELEMETRY\nGame: ").Append(ActiveGame).Append(" (").Append(FocusState).Append(")\n")
            .Append("Frames: ").Append(PridanorDiagnosticPolicy.Freshness(FramesSampledAtUtc, now, FramesFreshSeconds, "unavailable"))
            .Append("; FPS ").Append(N(Fps, "")).Append(", 1% low ").Append(N(OnePercentLow, "")).Append(", frame time ").Append(N(FrameTimeMs, " ms"))
            .Append(", stutter rate ").Append(N(StutterRatePercent, "%")).Append('\n')
            .Append("System: ").Append(PridanorDiagnosticPolicy.Freshness(SystemSampledAtUtc, now, SystemFreshSeconds, "unavailable"))
            .Append("; CPU ").Append(N(CpuPercent, "%")).Append(", busiest thread ").Append(N(HottestCpuThreadPercent, "%"))
            .Append(", GPU ").Append(N(GpuPercent, "%")).Append(", RAM ").Append(N(RamPercent, "%")).Append(", VRAM ").Append(N(VramPercent, "%"))
            .Append(", GPU temperature ").Append(N(GpuTemperatureC, " C")).Append(", GPU thermal limit ")
            .Append(GpuThermalLimitActive is bool limit ? (limit ? "active" : "not active") : "unavailable")
            .Append(", storage free ").Append(N(StorageFreePercent, "%")).Append('\n')
            .Append("Network: ").Append(PridanorDiagnosticPolicy.Freshness(NetworkSampledAtUtc, now, NetworkFreshSeconds, "unavailable"))
            .Append("; Internet probe ").Append(N(InternetLatencyMs, " ms")).Append(" latency, ").Append(N(InternetJitterMs, " ms")).Append(" jitter, ")
            .Append(N(InternetLossPercent, "%")).Append(" loss; gateway ").Append(N(GatewayLatencyMs, " ms")).Append(" latency, ")
            .Append(N(GatewayJitterMs, " ms")).Append(" jitter, ").Append(N(GatewayLossPercent, "%")).Append(" loss");
        // The numbers are carried again beside the text, and null intent or question becomes "".
        // GpuName, GpuDriver and the three sample times are not set on the case here.
        return new PridanorPcEvidenceCase
        {
            Intent = intent ?? "", Question = question ?? "", Evidence = text.ToString(), Structured = true,
            CpuPercent = CpuPercent, HottestCpuThreadPercent = HottestCpuThreadPercent, GpuPercent = GpuPercent, RamPercent = RamPercent,
            VramPercent = VramPercent, GpuTemperatureC = GpuTemperatureC, GpuThermalLimitActive = GpuThermalLimitActive,
            Fps = Fps, FrameTimeMs = FrameTimeMs, OnePercentLow = OnePercentLow, StutterRatePercent = StutterRatePercent,
            InternetLatencyMs = InternetLatencyMs, InternetJitterMs = InternetJitterMs, InternetLossPercent = InternetLossPercent,
            GatewayLatencyMs = GatewayLatencyMs, GatewayJitterMs = GatewayJitterMs, GatewayLossPercent = GatewayLossPercent,
            StorageFreePercent = StorageFreePercent,
            CapturedAtUtc = CapturedAtUtc, FocusState = FocusState
        };
    }
}
