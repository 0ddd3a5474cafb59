/*
 * Checks the rules that turn raw evidence into readable findings. These cover decoding a GPU
 * limit-reason mask into per-flag states, and correlating performance, network and system CSV
 * samples around an incident into leads, changes and boundaries. They also cover mapping lag
 * snapshots to a category and answer, and wording a saved performance-event JSON record. The
 * correlation cases build CSV rows in memory, split into a baseline window well before the
 * incident and a final window just before it, then vary one field in one window to show which
 * change becomes the strongest lead. Expected text is matched by prefix or containment, so only
 * the asserted part of each message is fixed.
 */
using System.Globalization;

namespace SelleLia.Tests.Rules;

public class GpuLimitReasonsRuleTests
{
    /// <summary>
    /// 0x204 sets the software power-cap bit 0x4 plus 0x200, which is unrecognised. Power cap reads
    /// true, the other flags become null rather than false, and 0x200 lands in UnknownMask. Decimal
    /// text is also accepted: "64" decodes like a hex mask. "None" and "Not Active" give an
    /// all-clear result.
    /// </summary>
    [Theory]
    [InlineData("0x204", true, null, null, 0x200UL)]
    [InlineData("0x20", false, true, false, 0UL)]
    [InlineData("64", false, true, false, 0UL)]
    [InlineData("0x0000000000000080", false, false, true, 0UL)]
    [InlineData("None", false, false, false, 0UL)]
    [InlineData("Not Active", false, false, false, 0UL)]
    public void DecodesMaskWithUnknownBitsMakingClearFlagsUnknown(string raw, bool? powerCap, bool? thermal, bool? brake, ulong unknown)
    {
        var state = PridanorGpuLimitReasons.Decode(raw);
        Assert.Equal(powerCap, state.PowerCapActive);
        Assert.Equal(thermal, state.ThermalActive);
        Assert.Equal(brake, state.PowerBrakeActive);
        Assert.Equal(unknown, state.UnknownMask);
    }

    /// <summary>
    /// Unparsable text, including the empty string, yields no mask at all, every flag null and the
    /// fixed unavailable summary.
    /// </summary>
    [Theory]
    [InlineData("0xZZ")]
    [InlineData("")]
    public void UnreadableMaskLeavesEverythingUnknown(string raw)
    {
        var state = PridanorGpuLimitReasons.Decode(raw);
        Assert.Null(state.Mask);
        Assert.Null(state.ThermalActive);
        Assert.Equal("GPU limit reasons unavailable", state.Summary);
    }
}

public class IncidentCorrelationRuleTests
{
    /// <summary>
    /// Local wall-clock time. Analyze receives it unchanged, while the file-based test converts it
    /// to UTC for AnalyzeFiles.
    /// </summary>
    private static readonly DateTime Incident = DateTime.Now;

    /// <summary>
    /// Mutable template for one performance CSV row. Its defaults form a steady focused sample: 60
    /// FPS, 55 FPS low, no stutter, 60 C, 3000 MB and a clear mask. Tests override single fields
    /// per window.
    /// </summary>
    private sealed class Row
    {
        public int SecondsBefore; public double Fps = 60, Low = 55, Stutter = 0, Temperature = 60, Ram = 3000;
        public string Mask = "0x0", Config = "cfg", Capture = "", Focus = "FOCUSED", Game = "Game";
        /// <summary>
        /// Column order matters to the parser: timestamp, game, RAM and FPS at fixed positions,
        /// focus, config and capture in the middle, then the 1% low, stutter, temperature and limit
        /// mask at the end. The literal and empty columns fill positions the tests never vary.
        /// Invariant culture keeps decimals from turning into commas that would split a field.
        /// </summary>
        public override string ToString() => string.Join(",", Incident.AddSeconds(-SecondsBefore).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), Game, "40",
            Ram.ToString(CultureInfo.InvariantCulture), Fps.ToString(CultureInfo.InvariantCulture), "16", "70", "", "", Focus, Config, Capture, "", "", "",
            Low.ToString(CultureInfo.InvariantCulture), Stutter.ToString(CultureInfo.InvariantCulture), Temperature.ToString(CultureInfo.InvariantCulture), Mask);
    }

    /// <summary>Ten baseline rows 90 to 99 seconds before the incident and five in its last 45 seconds.</summary>
    private static List<string> Rows(Action<Row>? baseline = null, Action<Row>? final = null, int baselineCount = 10, int finalCount = 5)
    {
        var rows = new List<string>();
        // With the default count, baseline rows sit 99 down to 90 seconds before the incident,
        // each passed through the baseline mutator.
        for (var i = 0; i < baselineCount; i++) { var row = new Row { SecondsBefore = 99 - i }; baseline?.Invoke(row); rows.Add(row.ToString()); }
        // Final rows sit 10 down to 6 seconds before the incident, so the two windows never
        // overlap.
        for (var i = 0; i < finalCount; i++) { var row = new Row { SecondsBefore = 10 - i }; final?.Invoke(row); rows.Add(row.ToString()); }
        return rows;
    }

    private static PridanorIncidentCorrelationResult Analyze(List<string> performance, IEnumerable<string>? network = null, IEnumerable<string>? system = null, string game = "Game") =>
        PridanorIncidentCorrelation.Analyze(performance, network, system, Incident, game);

    /// <summary>
    /// Formats a timestamp the same way as the performance rows, for building network and system
    /// rows.
    /// </summary>
    private static string At(int secondsBefore) => Incident.AddSeconds(-secondsBefore).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    [Fact]
    public void WindowsNeedFiveBaselineAndThreeFinalSamples()
    {
        // Four baseline rows or two final rows fall below the minimum. The minimum pair of 5 and 3
        // is comparable but only LIMITED, while the default 10 and 5 reach SUPPORTED.
        Assert.False(Analyze(Rows(baselineCount: 4)).Comparable);
        Assert.False(Analyze(Rows(finalCount: 2)).Comparable);
        Assert.Equal("LIMITED", Analyze(Rows(baselineCount: 5, finalCount: 3)).Confidence);
        Assert.Equal("SUPPORTED", Analyze(Rows()).Confidence);
        // Unfocused rows and other games' rows do not count; a game name matches in either direction.
        Assert.False(Analyze(Rows(final: r => r.Focus = "UNFOCUSED")).Comparable);
        Assert.False(Analyze(Rows(), game: "Another").Comparable);
        Assert.True(Analyze(Rows(), game: "Game Deluxe").Comparable);
        // An empty directory has no performance data, and the result is simply not comparable.
        Assert.False(PridanorIncidentCorrelation.AnalyzeFiles(TestSupport.TempDirectory(), DateTime.UtcNow, "Game").Comparable);
    }

    /// <summary>
    /// Against the 60 FPS, 55 low, 0 stutter baseline: 51 FPS is a 15% drop and leads, while 52.8
    /// is 12% and does not, so the FPS threshold lies between the two. A low of 44 is a 20% fall
    /// and leads. Three stutters lead where two do not.
    /// </summary>
    [Theory]
    [InlineData(51d, 55d, 0d, "Frame pacing deteriorated")]
    [InlineData(52.8d, 55d, 0d, "The retained measurements did not show")]
    [InlineData(60d, 44d, 0d, "Frame pacing deteriorated")]
    [InlineData(60d, 55d, 3d, "Frame pacing deteriorated")]
    [InlineData(60d, 55d, 2d, "The retained measurements did not show")]
    public void FramePacingThresholds(double fps, double low, double stutter, string lead)
    {
        var result = Analyze(Rows(final: r => { r.Fps = fps; r.Low = low; r.Stutter = stutter; }));
        Assert.StartsWith(lead, result.StrongestLead);
    }

    [Fact]
    public void ReportedChangesUseLooserThresholds()
    {
        // 53.4 FPS is an 11% fall, below the lead threshold above, yet it is still listed as a
        // change. So are +8 C and +500 MB on 3000 (16.7%). In the second case, +500 MB on 8000 is
        // only 6.25% and +7 C is not listed, so nothing is reported.
        var result = Analyze(Rows(final: r => { r.Fps = 53.4; r.Temperature = 68; r.Ram = 3500; }));
        Assert.Contains("Average FPS moved from 60.0 to 53.4 (-11.0%).", result.Changes);
        Assert.Contains("GPU temperature rose from 60.0 C to 68.0 C.", result.Changes);
        Assert.Contains("The game working set rose from 3000.0 MB to 3500.0 MB.", result.Changes);
        var small = Analyze(Rows(baseline: r => r.Ram = 8000, final: r => { r.Ram = 8500; r.Temperature = 67; }));
        Assert.Empty(small.Changes);
    }

    /// <summary>
    /// 0x40 is thermal, 0x80 the hardware power brake and 0x4 the software power cap. 0xC4 sets all
    /// three, and the thermal wording still wins.
    /// </summary>
    [Theory]
    [InlineData("0x40", "A GPU thermal-limit flag aligned")]
    [InlineData("0x80", "A GPU limit flag (hardware power brake)")]
    [InlineData("0x4", "A GPU limit flag (software power cap)")]
    [InlineData("0xC4", "A GPU thermal-limit flag aligned")]
    public void NewLimitFlagsLeadInOrder(string mask, string lead)
    {
        Assert.StartsWith(lead, Analyze(Rows(final: r => r.Mask = mask)).StrongestLead);
    }

    [Fact]
    public void LimitIsNewOnlyAgainstAMeasuredClearBaseline()
    {
        // A blank baseline mask counts as unmeasured, and a flag already set in the baseline is
        // not new, so neither produces a limit lead.
        Assert.StartsWith("The retained", Analyze(Rows(baseline: r => r.Mask = "", final: r => r.Mask = "0x40")).StrongestLead);
        Assert.StartsWith("The retained", Analyze(Rows(baseline: r => r.Mask = "0x40", final: r => r.Mask = "0x40")).StrongestLead);
    }

    [Fact]
    public void NetworkCpuCaptureAndConfigurationLeads()
    {
        // Builds one network CSV row at the given seconds before the incident, with the game name
        // seventh and the loss and gateway values tenth and eleventh.
        string Net(int s, double loss, double gateway, string game = "Game") => At(s) + ",eth0,UP,1,1,app," + game + ",30,2," + loss.ToString(CultureInfo.InvariantCulture) + "," + gateway.ToString(CultureInfo.InvariantCulture) + ",INTERNET";
        // Loss 5 with a gateway value of 3 in both samples points past the router. The sample
        // tagged NONE instead of the game still counts.
        var steadyGateway = Analyze(Rows(), new[] { Net(20, 5, 3), Net(10, 5, 3, "NONE") });
        Assert.StartsWith("The outside Internet path was unstable", steadyGateway.StrongestLead);
        Assert.Contains("A general Internet probe does not directly measure the private game server.", steadyGateway.Boundaries);
        // Raising the gateway value to 30 shifts the lead to generic network instability. A single
        // sample produces no lead.
        Assert.StartsWith("Measured network instability", Analyze(Rows(), new[] { Net(20, 5, 30), Net(10, 5, 30) }).StrongestLead);
        Assert.StartsWith("The retained", Analyze(Rows(), new[] { Net(20, 5, 3) }).StrongestLead);

        // System rows hold timestamp, total CPU, a middle value, the top process name and its CPU.
        // The 95% row with a 40% row alongside leads, while a lone 91% row does not.
        var cpu = Analyze(Rows(), null, new[] { At(20) + ",95,50,encoder,60", At(30) + ",40,50,idle,1" });
        Assert.StartsWith("A system-wide CPU spike", cpu.StrongestLead);
        Assert.Contains("Total CPU reached 95.0%; the largest sampled process was encoder at 60.0%.", cpu.Changes);
        Assert.StartsWith("The retained", Analyze(Rows(), null, new[] { At(20) + ",91,50,encoder,60" }).StrongestLead);

        // Capture switching from OFF to ON leads only together with the fall to 40 FPS; the switch
        // alone leaves no lead.
        Assert.StartsWith("Capture state changed", Analyze(Rows(baseline: r => r.Capture = "OFF", final: r => { r.Capture = "ON"; r.Fps = 40; })).StrongestLead);
        Assert.StartsWith("The retained", Analyze(Rows(baseline: r => r.Capture = "OFF", final: r => r.Capture = "ON")).StrongestLead);
        var config = Analyze(Rows(final: r => r.Config = "other"));
        Assert.StartsWith("The system or game configuration changed", config.StrongestLead);
        Assert.Contains("A configuration or capture change is a confounder until the same workload is repeated with only that one variable changed.", config.Boundaries);
        // A config value of UNKNOWN is not treated as a change from cfg.
        Assert.StartsWith("The retained", Analyze(Rows(final: r => r.Config = "UNKNOWN")).StrongestLead);
    }

    [Fact]
    public void FilesAreReadFromTheirTails()
    {
        var directory = TestSupport.TempDirectory();
        // 25000 unparsable lines come before the real rows. The test expects them skipped and the
        // trailing rows still read, with the 30 FPS final window leading.
        File.WriteAllLines(Path.Combine(directory, "performance.csv"), Enumerable.Repeat("garbage", 25000).Concat(Rows(final: r => r.Fps = 30)));
        var result = PridanorIncidentCorrelation.AnalyzeFiles(directory, Incident.ToUniversalTime(), "Game");
        Assert.True(result.Comparable);
        Assert.StartsWith("Frame pacing deteriorated", result.StrongestLead);
    }
}

public class LagDiagnosisRuleTests
{
    /// <summary>
    /// Each state string maps to one category. GOOD splits three ways: with an active game and a
    /// measured latency it points at the server or game route, with "No active game" it is clear,
    /// and a negative latency makes it learning.
    /// </summary>
    [Theory]
    [InlineData("MIXED LOCAL NETWORK", "Game", 10d, "mixed")]
    [InlineData("LOCAL NETWORK / INTERNET", "Game", 10d, "local-network")]
    [InlineData("INTERNET", "Game", 10d, "internet")]
    [InlineData("FRAME STUTTER", "Game", 10d, "pc-hitch")]
    [InlineData("GOOD", "Game", 10d, "server-or-game-route")]
    [InlineData("GOOD", "No active game", 10d, "clear")]
    [InlineData("GOOD", "Game", -1d, "learning")]
    [InlineData("LEARNING", "Game", 10d, "learning")]
    public void StatesTakePrecedenceInOrder(string state, string game, double latency, string category)
    {
        Assert.Equal(category, PridanorLagDiagnosis.Assess(new PridanorLagSnapshot { State = state, ActiveGame = game, InternetLatencyMs = latency }).Category);
    }

    [Fact]
    public void ConfidenceAndMeasurements()
    {
        // An empty snapshot is still learning. The supplied SUPPORTED confidence and
        // recommendation are replaced by LEARNING and the fixed wait-and-retry text, and every
        // path measurement reads not ready.
        var learning = PridanorLagDiagnosis.Assess(new PridanorLagSnapshot { Confidence = "SUPPORTED", Recommendation = "do this" });
        Assert.Equal("LEARNING", learning.Confidence);
        Assert.Contains("Internet path: not ready latency, not ready jitter, not ready loss", learning.Answer);
        Assert.EndsWith("Keep Pridanor open for about 15 seconds while the network monitor collects successful router and Internet-path samples, then ask again.", learning.Answer);
        // Once measured, a blank confidence falls back to LIMITED. The 2.345 gateway latency is
        // shown to one decimal as 2.3 ms, and the trimmed recommendation follows a blank line.
        var measured = PridanorLagDiagnosis.Assess(new PridanorLagSnapshot { State = "INTERNET", GatewayLatencyMs = 2.345, Confidence = " ", Recommendation = " Pause downloads. " });
        Assert.Equal("LIMITED", measured.Confidence);
        Assert.Contains("Router path: 2.3 ms latency", measured.Answer);
        Assert.EndsWith("\n\nPause downloads.", measured.Answer);
        // A non-blank confidence is only trimmed and keeps its case.
        Assert.Equal("supported", PridanorLagDiagnosis.Assess(new PridanorLagSnapshot { GatewayLatencyMs = 1, Confidence = " supported " }).Confidence);
    }
}

public class PerformanceEventAnswerRuleTests
{
    /// <summary>
    /// Builds event JSON with a default measurement of 60 to 30 FPS over 1500 ms. The extra text is
    /// spliced in right after the measurement object, so it must start with a comma.
    /// </summary>
    private static string Event(string kind, string extra = "", string measurement = "{\"baselineFps\":60,\"currentFps\":30,\"frameTimeMs\":150,\"durationMs\":1500}") =>
        "{\"game\":\"Game\",\"kind\":\"" + kind + "\",\"createdAt\":\"2026-12-01T20:00:00Z\",\"measurement\":" + measurement + extra + "}";

    [Theory]
    [InlineData("SustainedFpsDrop", "A sustained FPS drop was recorded in Game", "FPS fell from about 60 to 30 for at least 1.5 seconds.")]
    [InlineData("Other", "A GPU clock limit was reported in Game", null)]
    public void EachKindHasItsWording(string kind, string opening, string? measurement)
    {
        // The answer is paragraphs separated by blank lines, with the opening first and the
        // measurement sentence second. 1500 ms renders as 1.5 seconds. The kind Other gets the GPU
        // clock-limit wording and no FPS sentence.
        var parts = PridanorPerformanceEventAnswer.Answer(Event(kind)).Split(new[] { "\n\n" }, StringSplitOptions.None);
        Assert.StartsWith(opening, parts[0]);
        if (measurement != null) Assert.Equal(measurement, parts[1]);
        else Assert.DoesNotContain("FPS fell", string.Join(" ", parts));
    }

    [Fact]
    public void ReadingsLimitsAndObservations()
    {
        // The negative GPU percent is left out of the reading line and 3.25 ms rounds to 3.3. The
        // non-string observation 1 is skipped and only the first six strings are listed, so g is
        // dropped.
        var answer = PridanorPerformanceEventAnswer.Answer(Event("FrameTimeSpike",
            ",\"cpuPercent\":40,\"gpuPercent\":-5,\"ramPercent\":50,\"hardPageReadsPerSecond\":12,\"diskLatencyMs\":3.25,\"gpuTemperatureC\":70,\"gpuThermalLimit\":false,\"observations\":[\"a\",1,\"b\",\"c\",\"d\",\"e\",\"f\",\"g\"]"));
        Assert.Contains("At the nearby sensor reading: CPU 40%, RAM 50%, hard-page reads 12/s, disk response 3.3 ms, GPU 70°C.", answer);
        Assert.Contains("The capture did not report a GPU thermal, power, or power-brake limit.", answer);
        Assert.Contains("- a\n- b\n- c\n- d\n- e\n- f\n\n", answer);
        Assert.DoesNotContain("- g", answer);
        // The no-limit sentence appears only when gpuThermalLimit is present and false.
        Assert.DoesNotContain("did not report", PridanorPerformanceEventAnswer.Answer(Event("FrameTimeSpike")));
        Assert.DoesNotContain("did not report", PridanorPerformanceEventAnswer.Answer(Event("FrameTimeSpike", ",\"gpuThermalLimit\":true")));
    }

    [Theory]
    [InlineData(88, "The strongest lead in this event is memory or file-loading pressure")]
    [InlineData(87.9, "The captured hardware readings do not prove one cause.")]
    public void MemoryLeadAtEightyEightPercent(double ram, string lead)
    {
        // 88% RAM is the inclusive cutoff: 88 gives the memory lead, and 87.9 gives the
        // no-single-cause sentence.
        Assert.Contains(lead, PridanorPerformanceEventAnswer.Answer(Event("FrameTimeSpike", ",\"ramPercent\":" + ram.ToString(CultureInfo.InvariantCulture))));
    }

    [Theory]
    [InlineData("[1,2]")]
    [InlineData("{bad")]
    public void MissingOrBadRecordGivesTheSameMessage(string? json)
    {
        // A JSON array and malformed JSON both end in the same not-found message.
        Assert.StartsWith("I couldn't find that saved performance event.", PridanorPerformanceEventAnswer.Answer(json!));
    }

    [Fact]
    public void LongGameNameAndBadTimeAreBounded()
    {
        // A 250-character game name is cut to 200 characters, and an unparsable createdAt becomes
        // an unavailable time.
        var answer = PridanorPerformanceEventAnswer.Answer("{\"game\":\"" + new string('g', 250) + "\",\"kind\":\"FrameTimeSpike\",\"createdAt\":\"soon\"}");
        Assert.StartsWith("A severe hitch was recorded in " + new string('g', 200) + " at an unavailable time.", answer);
    }
}
