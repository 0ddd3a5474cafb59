/*
 * Pins the rule-based outputs of four components: crash-report classification, PC evidence
 * reasoning, the focused-answer text builder and knowledge-catalog retrieval. Each test builds a
 * small input, calls one static entry point and checks exact families, confidence labels or answer
 * wording. That makes these tests sensitive to any change in thresholds, keyword matching or
 * sentence text. The focused-answer tests share a live telemetry snapshot and build saved-incident
 * JSON with timestamps relative to the current time, so the age filters are tested against the
 * real clock.
 */
using System.Globalization;

namespace SelleLia.Tests.Rules;

public class CrashDiagnosisRuleTests
{
    /// <summary>
    /// The two WHEA rows show the order of checks. A report that names WHEA_UNCORRECTABLE_ERROR is
    /// classed as WHEA and rated SUPPORTED even though it also contains the graphics stop code
    /// 0x116. Stop code 0x124 on its own gives the WHEA family only at MODERATE. An unrecognised
    /// stop code is LIMITED, and a report with no stop code at all is INSUFFICIENT.
    /// </summary>
    [Theory]
    [InlineData("stop code 0x00000116", "graphics timeout/reset", "MODERATE")]
    [InlineData("nvlddmkm stopped responding", "graphics timeout/reset", "MODERATE")]
    [InlineData("bugcheck 0x0000001A", "memory access/corruption", "MODERATE")]
    [InlineData("IRQL_NOT_LESS_OR_EQUAL", "memory access/corruption", "MODERATE")]
    [InlineData("DPC_WATCHDOG_VIOLATION", "kernel driver/timing", "MODERATE")]
    [InlineData("DRIVER_IRQL_NOT_LESS_OR_EQUAL", "kernel driver/timing", "MODERATE")]
    [InlineData("0x0000009f on sleep", "kernel driver/timing", "MODERATE")]
    [InlineData("HYPERVISOR_ERROR", "hypervisor/firmware", "MODERATE")]
    [InlineData("0x00020001", "hypervisor/firmware", "MODERATE")]
    [InlineData("stop code 0x12345678", "unclassified bugcheck", "LIMITED")]
    [InlineData("it just restarted", "unclassified bugcheck", "INSUFFICIENT")]
    [InlineData("WHEA_UNCORRECTABLE_ERROR 0x00000116", "WHEA hardware/firmware report", "SUPPORTED")]
    [InlineData("stop code 0x00000124", "WHEA hardware/firmware report", "MODERATE")]
    public void EachFamilyWithWheaFirst(string report, string family, string confidence)
    {
        var result = PridanorCrashDiagnosis.Assess(new PridanorCrashCase { Report = report });
        Assert.Equal(family, result.Family);
        Assert.Equal(confidence, result.Confidence);
        // Every family and confidence level in the rows above yields exactly three next checks.
        Assert.Equal(3, result.NextChecks.Count);
    }

    [Fact]
    public void EvidenceShowsDumpPathAndUnavailableFields()
    {
        // The report has no stop code and names two dump files, and only the first appears in the
        // evidence. The GPU value is padded with spaces.
        var result = PridanorCrashDiagnosis.Assess(new PridanorCrashCase { Report = "Dump saved to C:\\Windows\\Minidump\\120126-1.dmp and C:\\other.dmp\nnext", Gpu = " GPU X " });
        Assert.Equal("unavailable", result.StopCode);
        // The trailing newline shows the dump line ends right after the first path, with the
        // second path left out.
        Assert.Contains("Dump file: C:\\Windows\\Minidump\\120126-1.dmp\n", result.Evidence);
        // The GPU name is trimmed, and the missing driver version is filled with "unavailable", as
        // the missing BIOS field is.
        Assert.Contains("GPU / driver: GPU X / unavailable", result.Evidence);
        Assert.Contains("BIOS: unavailable", result.Evidence);
    }
}

public class EvidenceReasonerRuleTests
{
    /// <summary>
    /// Builds a structured case marked FOCUSED for the given intent and question, then lets the
    /// caller override fields before assessing. Each test starts from a focused sample unless it
    /// changes FocusState itself.
    /// </summary>
    private static PridanorPcEvidenceAssessment Measured(string intent, string question, Action<PridanorPcEvidenceCase> set)
    {
        var input = new PridanorPcEvidenceCase { Intent = intent, Question = question, Structured = true, FocusState = "FOCUSED" };
        set(input);
        return PridanorPcEvidenceReasoner.Assess(input);
    }

    /// <summary>
    /// An unfocused sample is rejected for a performance intent or an empty intent. A full-review
    /// intent ignores focus, so the same 97% GPU reading comes back unclassified instead of
    /// rejected.
    /// </summary>
    [Theory]
    [InlineData("UNFOCUSED", "performance", "invalid-performance-sample")]
    [InlineData("UNFOCUSED", "", "invalid-performance-sample")]
    [InlineData("UNFOCUSED", "full-review", "unclassified")]
    public void StructuredFocusGatesPerformanceOnly(string focus, string intent, string family)
    {
        Assert.Equal(family, Measured(intent, "why is my fps low", c => { c.FocusState = focus; c.GpuPercent = 97; }).Family);
    }

    /// <summary>
    /// At 92% RAM, memory pressure is reported only when VRAM is low (60%). When VRAM is also at
    /// 95%, the case stays unclassified. RAM at 87% stays unclassified even with no VRAM reading.
    /// </summary>
    [Theory]
    [InlineData(92d, 60d, "system-memory-pressure", "SUPPORTED")]
    [InlineData(92d, 95d, "unclassified", "INSUFFICIENT")]
    [InlineData(87d, null, "unclassified", "INSUFFICIENT")]
    public void MemoryPressureUnlessVramIsTheFullPool(double ram, double? vram, string family, string confidence)
    {
        var result = Measured("memory-diagnostic", "is my memory ok", c => { c.RamPercent = ram; c.VramPercent = vram; });
        Assert.Equal(family, result.Family);
        Assert.Equal(confidence, result.Confidence);
    }

    [Fact]
    public void VideoMemoryIsNotReadAsSystemRam()
    {
        // Free-text evidence with no structured fields. A "Video memory: 89%" line must not be
        // taken as the RAM percentage, since RAM reads 40%.
        var result = PridanorPcEvidenceReasoner.Assess(new PridanorPcEvidenceCase { Intent = "memory-diagnostic", Question = "is my memory ok", Evidence = "Video memory: 89%. RAM: 40%." });
        Assert.NotEqual("system-memory-pressure", result.Family);
    }

    [Fact]
    public void ThermalFlagOutranksTemperature()
    {
        // With the GPU thermal-limit flag set, a GPU question is a measured throttle even at 60 C.
        // A temperature of 90 C without the flag only reaches the weaker "without proof" family at
        // LIMITED confidence.
        Assert.Equal("measured-thermal-throttle", Measured("gpu-diagnostic", "why slow", c => { c.GpuThermalLimitActive = true; c.GpuTemperatureC = 60; }).Family);
        var hot = Measured("gpu-diagnostic", "is it throttling", c => c.GpuTemperatureC = 90);
        Assert.Equal("temperature-without-throttle-proof", hot.Family);
        Assert.Equal("LIMITED", hot.Confidence);
        Assert.Contains("GPU temperature is 90 C", hot.Facts[0]);
        // A hot reading is only reported when the question asks about heat.
        Assert.False(Measured("gpu-diagnostic", "why slow", c => c.GpuTemperatureC = 90).Applicable);
        // The GPU flag never answers a CPU question.
        Assert.Equal("temperature-without-throttle-proof", Measured("cpu-diagnostic", "is it overheating", c => { c.GpuThermalLimitActive = true; c.GpuTemperatureC = 90; }).Family);
    }

    /// <summary>
    /// GPU at 97% is GPU-bound when the CPU is at 70% or has no reading, but not when the CPU is
    /// also at 92%. With the GPU at 60%, a hottest thread at 96% gives a CPU limit at SUPPORTED.
    /// Total CPU at 91% alone gives only MODERATE. With no GPU reading, nothing is classified, even
    /// with high CPU and thread values.
    /// </summary>
    [Theory]
    [InlineData(97d, 70d, null, "gpu-bound-workload", "SUPPORTED")]
    [InlineData(97d, null, null, "gpu-bound-workload", "SUPPORTED")]
    [InlineData(97d, 92d, null, "unclassified", "INSUFFICIENT")]
    [InlineData(60d, 50d, 96d, "cpu-thread-or-background-limit", "SUPPORTED")]
    [InlineData(60d, 91d, null, "cpu-thread-or-background-limit", "MODERATE")]
    [InlineData(null, 95d, 99d, "unclassified", "INSUFFICIENT")]
    public void GpuBoundVersusCpuLimit(double? gpu, double? cpu, double? thread, string family, string confidence)
    {
        var result = Measured("performance", "why is my fps low", c => { c.GpuPercent = gpu; c.CpuPercent = cpu; c.HottestCpuThreadPercent = thread; });
        Assert.Equal(family, result.Family);
        Assert.Equal(confidence, result.Confidence);
    }

    /// <summary>
    /// Capacity pressure needs two things: a health check that passed and less than 10% free.
    /// Exactly 10.0% does not count, and an unknown health result (null) blocks the finding even at
    /// 5% free.
    /// </summary>
    [Theory]
    [InlineData(9.5, true, "storage-capacity-pressure")]
    [InlineData(10.0, true, "unclassified")]
    [InlineData(5.0, null, "unclassified")]
    public void StorageNeedsPassingHealthAndUnderTenPercentFree(double free, bool? healthy, string family)
    {
        Assert.Equal(family, Measured("storage-diagnostic", "is my ssd failing", c => { c.StorageFreePercent = free; c.StorageHealthPassed = healthy; }).Family);
    }

    /// <summary>
    /// Any one reading past its limit is enough: 2% loss, 21 ms jitter or 101 ms latency. The last
    /// row shows that 1%, 20 ms and 100 ms together still count as stable, so each limit is strict.
    /// </summary>
    [Theory]
    [InlineData(2d, null, null, "measured-network-instability")]
    [InlineData(null, 21d, null, "measured-network-instability")]
    [InlineData(null, null, 101d, "measured-network-instability")]
    [InlineData(1d, 20d, 100d, "unclassified")]
    public void NetworkInstabilityByAnySingleThreshold(double? loss, double? jitter, double? latency, string family)
    {
        Assert.Equal(family, Measured("network", "why do i lag", c => { c.InternetLossPercent = loss; c.InternetJitterMs = jitter; c.InternetLatencyMs = latency; }).Family);
    }

    [Fact]
    public void PsuAndDriverQuestions()
    {
        // Both questions get a fixed family with no measurements set: a PSU question is answered
        // as unsupported, and a driver question is sent to current-driver research.
        Assert.Equal("psu-claim-unsupported", Measured("hardware", "is my psu failing", _ => { }).Family);
        Assert.Equal("current-driver-research", Measured("driver", "is my driver up to date", _ => { }).Family);
    }
}

public class FocusedAnswerRuleTests
{
    /// <summary>
    /// A focused, freshly sampled snapshot with 100 FPS and a 74 FPS 1% low. xUnit makes a new
    /// class instance for each test, so the changes made in the live-branch tests do not carry over
    /// to other tests.
    /// </summary>
    private readonly PridanorTelemetrySnapshot live = new()
    {
        ActiveGame = "Game", FocusState = "FOCUSED", Fps = 100, OnePercentLow = 74, FrameTimeMs = 10, StutterRatePercent = 0, FramesSampledAtUtc = DateTime.UtcNow,
        InternetLatencyMs = 30, InternetJitterMs = 5, InternetLossPercent = 0, GatewayLatencyMs = 2, GatewayJitterMs = 1, GatewayLossPercent = 0, NetworkSampledAtUtc = DateTime.UtcNow,
        CpuPercent = 40, GpuPercent = 70, RamPercent = 50, GpuTemperatureC = 70, GpuThermalLimitActive = false, SystemSampledAtUtc = DateTime.UtcNow
    };

    /// <summary>
    /// Builds an incident as raw JSON dated secondsAgo before now. Every incident has the same
    /// measurement: 100 FPS baseline, 60 FPS current, a 180 ms frame and 1500 ms duration. The
    /// extra text is pasted in as is, so it must start with a comma.
    /// </summary>
    private static string Incident(string kind, int secondsAgo, string game = "Game", string focus = "FOCUSED", string extra = "") =>
        "{\"id\":\"x\",\"createdAt\":\"" + DateTime.UtcNow.AddSeconds(-secondsAgo).ToString("o", CultureInfo.InvariantCulture) + "\",\"game\":\"" + game + "\",\"focus\":\"" + focus +
        "\",\"kind\":\"" + kind + "\",\"measurement\":{\"baselineFps\":100,\"currentFps\":60,\"frameTimeMs\":180,\"durationMs\":1500}" + extra + "}";

    /// <summary>
    /// Wraps the incident strings in the {"incidents":[...]} shape that Performance reads.
    /// </summary>
    private static string Saved(params string[] items) => "{\"incidents\":[" + string.Join(",", items) + "]}";

    /// <summary>
    /// Normalisation trims the outer spaces and corrects known typos, such as "fos" to "FPS" and
    /// "perfomance" to "performance".
    /// </summary>
    [Theory]
    [InlineData("my fos is low", "my FPS is low")]
    [InlineData("  bad perfomance ", "bad performance")]
    public void NormalizeRewritesMisspellings(string question, string normalized)
    {
        Assert.Equal(normalized, PridanorFocusedAnswer.NormalizeQuestion(question));
    }

    /// <summary>
    /// A plain "what's my fps" is neither an explanation nor history. Words such as "stutter" and
    /// "hitches" mark a question as both, even when asked in the present tense.
    /// </summary>
    [Theory]
    [InlineData("why is it slow", true, false)]
    [InlineData("low fps", true, false)]
    [InlineData("what's my fps", false, false)]
    [InlineData("did I stutter", true, true)]
    [InlineData("how many hitches", true, true)]
    [InlineData("I've been having hitches all day", true, true)]
    public void ExplanationAndHistoryWording(string question, bool explanation, bool historical)
    {
        Assert.Equal(explanation, PridanorFocusedAnswer.WantsExplanation(question));
        Assert.Equal(historical, PridanorFocusedAnswer.IsHistorical(question));
    }

    /// <summary>
    /// None of these cases borrows from the earlier turn. A complete question stays as it is,
    /// "hello there" does not relate to the follow-up, a prior question over 500 characters is too
    /// long, and a null history leaves the question unchanged.
    /// </summary>
    [Fact]
    public void FollowUpBorrowsOnlyARelevantShortUserQuestion()
    {
        Dictionary<string, string> Turn(string role, string content) => new() { ["role"] = role, ["content"] = content };
        Assert.Equal("why is my game slow?", PridanorFocusedAnswer.ResolveFollowUp("why is my game slow?", new[] { Turn("user", "what's my fps") }));
        Assert.Equal("tell me more", PridanorFocusedAnswer.ResolveFollowUp("tell me more", new[] { Turn("user", "hello there") }));
        Assert.Equal("why?", PridanorFocusedAnswer.ResolveFollowUp("why?", new[] { Turn("user", "fps " + new string('x', 500)) }));
        Assert.Equal("why?", PridanorFocusedAnswer.ResolveFollowUp("why?", null));
    }

    /// <summary>
    /// An incident 3600 seconds old is reported, but one 90000 seconds old is not. Incidents from
    /// another game, an unfocused one, a Crash kind or saved text that is not JSON also give the
    /// "no matching event" reply.
    /// </summary>
    [Fact]
    public void SavedEventsAreFilteredByAgeGameFocusAndKind()
    {
        const string question = "did I have hitches";
        Assert.StartsWith("Pridanor recorded this in Game", PridanorFocusedAnswer.Performance(question, live, Saved(Incident("FrameTimeSpike", 3600))));
        Assert.StartsWith("I don't have a matching saved performance event", PridanorFocusedAnswer.Performance(question, live, Saved(Incident("FrameTimeSpike", 90000))));
        Assert.StartsWith("I don't have a matching", PridanorFocusedAnswer.Performance(question, live, Saved(Incident("FrameTimeSpike", 60, "Other"))));
        Assert.StartsWith("I don't have a matching", PridanorFocusedAnswer.Performance(question, live, Saved(Incident("FrameTimeSpike", 60, focus: "UNFOCUSED"))));
        Assert.StartsWith("I don't have a matching", PridanorFocusedAnswer.Performance(question, live, Saved(Incident("Crash", 60))));
        Assert.StartsWith("I don't have a matching", PridanorFocusedAnswer.Performance(question, live, "not json"));
        // A saved label with stray spaces or a line break is the same game once cleaned.
        Assert.StartsWith("Pridanor recorded this in Game", PridanorFocusedAnswer.Performance(question, live, Saved(Incident("FrameTimeSpike", 60, " Game\\n"))));
        // A session recap, or a game named in the question, looks past the active game.
        Assert.StartsWith("Pridanor recorded this in Other", PridanorFocusedAnswer.Performance("recap my session", live, Saved(Incident("FrameTimeSpike", 60, "Other"))));
        // Naming Valorant in the question selects its incident even though the incident from the
        // active game is newer (30 s against 60 s).
        Assert.StartsWith("Pridanor recorded this in Valorant", PridanorFocusedAnswer.Performance("did Valorant hitch", live, Saved(Incident("FrameTimeSpike", 30), Incident("FrameTimeSpike", 60, "Valorant"))));
        Assert.Contains("a GPU clock-limit event was recorded", PridanorFocusedAnswer.Performance(question, live, Saved(Incident("GpuLimit", 60))));
        // Kind narrowing: a drop question picks the drop even when a hitch is newer.
        Assert.Contains("FPS fell from about 100 to 60", PridanorFocusedAnswer.Performance("did my fps drop", live, Saved(Incident("FrameTimeSpike", 30), Incident("SustainedFpsDrop", 60))));
    }

    /// <summary>
    /// A hitch 240 seconds old is used to explain the stutter, quoting its 180 ms frame. At 360
    /// seconds it is outside the five-minute window, and the answer falls back to the live FPS
    /// reading.
    /// </summary>
    [Fact]
    public void LiveExplanationsUseOnlyTheLastFiveMinutes()
    {
        const string question = "why is it stuttering";
        Assert.Contains("one frame took 180 ms", PridanorFocusedAnswer.Performance(question, live, Saved(Incident("FrameTimeSpike", 240))));
        Assert.StartsWith("Pridanor is measuring about 100 FPS in Game.", PridanorFocusedAnswer.Performance(question, live, Saved(Incident("FrameTimeSpike", 360))));
    }

    /// <summary>
    /// A memory or storage reading counts as a lead only when it repeats. Two hitches with 90% RAM
    /// and 150 hard page reads per second give the memory lead and a fix step, while the same
    /// reading on one hitch does not.
    /// </summary>
    [Fact]
    public void RepeatedMemoryOrStorageReadingsBecomeTheLead()
    {
        var memory = ",\"ramPercent\":90,\"hardPageReadsPerSecond\":150";
        var answer = PridanorFocusedAnswer.Performance("why did I keep getting hitches, how do I fix it", live, Saved(Incident("FrameTimeSpike", 60, extra: memory), Incident("FrameTimeSpike", 120, extra: memory)));
        Assert.Contains("Memory or file-loading pressure is the strongest recorded lead", answer);
        Assert.Contains("Close the largest unnecessary memory user", answer);
        var storage = ",\"diskLatencyMs\":50";
        Assert.Contains("Storage delay repeated near multiple saved hitches, making", PridanorFocusedAnswer.Performance("why did I keep getting hitches", live, Saved(Incident("FrameTimeSpike", 60, extra: storage), Incident("FrameTimeSpike", 120, extra: storage))));
        Assert.DoesNotContain("strongest recorded lead", PridanorFocusedAnswer.Performance("why did I keep getting hitches", live, Saved(Incident("FrameTimeSpike", 60, extra: memory))));
    }

    /// <summary>
    /// A 1% low of 74 at 100 FPS, a ratio of 0.74, adds the uneven-pacing remark, while 75 (0.75)
    /// does not. Setting the focus to UNFOCUSED then stops the game's FPS from being used at all.
    /// </summary>
    [Fact]
    public void LiveFpsBranches()
    {
        Assert.Equal("Pridanor is measuring about 100 FPS in Game. The slowest 1% of frames average 74 FPS, showing uneven frame pacing in this window.", PridanorFocusedAnswer.Performance("how is my performance", live, null));
        live.OnePercentLow = 75;
        Assert.Equal("Pridanor is measuring about 100 FPS in Game. The slowest 1% of frames average 75 FPS.", PridanorFocusedAnswer.Performance("how is my performance", live, null));
        Assert.Equal("Your measured frame time is 10 ms in this window.", PridanorFocusedAnswer.Performance("what's my frame time", live, null));
        live.FocusState = "UNFOCUSED";
        Assert.StartsWith("Pridanor isn't using this game's FPS", PridanorFocusedAnswer.Performance("what's my fps", live, null));
    }

    /// <summary>
    /// A question about "yesterday" cannot be answered from current probes. Setting internet loss
    /// to 2% and gateway loss to 3% adds both loss sentences to a lag answer. A sample taken 20
    /// seconds ago already counts as stale for a latency question.
    /// </summary>
    [Fact]
    public void NetworkBranches()
    {
        Assert.StartsWith("Current network probes can't establish", PridanorFocusedAnswer.Network("why did I lag yesterday", live));
        Assert.Equal("Internet-probe delay variation is 5 ms. This isn't a direct game-server measurement.", PridanorFocusedAnswer.Network("what's my jitter", live));
        Assert.Equal("The Internet probe shows 0% lost replies in its recent window. This isn't a measurement of every game packet.", PridanorFocusedAnswer.Network("any packet loss", live));
        Assert.Equal("The Internet probe is responding in 30 ms. That is not your game's server ping.", PridanorFocusedAnswer.Network("what's my latency", live));
        live.InternetLossPercent = 2; live.GatewayLossPercent = 3;
        var lag = PridanorFocusedAnswer.Network("why do I lag", live);
        Assert.Contains("It also shows 2% lost replies", lag);
        Assert.Contains("The router probe also loses replies", lag);
        live.NetworkSampledAtUtc = DateTime.UtcNow.AddSeconds(-20);
        Assert.StartsWith("I don't have a fresh Internet-delay reading yet.", PridanorFocusedAnswer.Network("what's my latency", live));
    }

    /// <summary>
    /// Usage and temperature questions quote the snapshot: 40% CPU and 70°C GPU. There is no CPU
    /// temperature reading to quote. An overheating question also reports that the thermal-limit
    /// flag is off, and the BIOS and SSD questions get fixed cautionary openings.
    /// </summary>
    [Theory]
    [InlineData("what is my cpu usage", "cpu-diagnostic", "Your CPU use is 40%.")]
    [InlineData("is my cpu too hot", "cpu-diagnostic", "Pridanor doesn't have a CPU temperature")]
    [InlineData("gpu temperature", "gpu-diagnostic", "Your GPU is at 70°C.")]
    [InlineData("is my gpu overheating", "gpu-diagnostic", "Your GPU is at 70°C. No GPU thermal-limit flag is active")]
    [InlineData("should I update bios", "bios-diagnostic", "A BIOS update is not the first fix")]
    [InlineData("is my ssd bad", "storage-diagnostic", "A slow transfer alone doesn't prove")]
    public void ComponentBranches(string question, string intent, string answer)
    {
        Assert.StartsWith(answer, PridanorFocusedAnswer.Component(question, intent, live));
    }
}

public class KnowledgeCatalogRuleTests
{
    [Fact]
    public void QuestionHitsOutweighCappedEvidenceHits()
    {
        // "what is ram" gives a single match, memory-basics, scored 4.
        var match = Assert.Single(PridanorPcKnowledgeCatalog.Retrieve("what is ram", ""));
        Assert.Equal("memory-basics", match.Id);
        Assert.Equal(4, match.Score);
        // Three terms from the evidence alone give the BSOD topic a score of 3. The same topic
        // with only two evidence terms, "bsod and a stop code", returns nothing.
        var fromEvidence = Assert.Single(PridanorPcKnowledgeCatalog.Retrieve("", "bsod with stop code, minidump kept, memory dump too"));
        Assert.Equal("bsod-stop-code", fromEvidence.Id);
        Assert.Equal(3, fromEvidence.Score);
        Assert.Empty(PridanorPcKnowledgeCatalog.Retrieve("", "bsod and a stop code"));
    }

    [Fact]
    public void RankedByScoreThenIdAndCutToTwo()
    {
        // This question names several topics. Only the top two are kept, ordered by score and then
        // by id, and memory-basics leads with 8 because both RAM and VRAM are asked about.
        const string question = "what is ram and what is vram, what is a gpu, what is a cpu, what is an ssd";
        var top = PridanorPcKnowledgeCatalog.Retrieve(question, "");
        Assert.Equal(new[] { "memory-basics", "cpu-basics" }, top.Select(m => m.Id));
        Assert.Equal(8, top[0].Score);
    }

    [Fact]
    public void EvidenceBlockOnlyWithMatches()
    {
        // With no match, both the block and the topic list are empty strings. With a match, the
        // block opens with the catalog header and revision, then each topic's title and general
        // guidance.
        Assert.Equal("", PridanorPcKnowledgeCatalog.Evidence("hello", "", out var none));
        Assert.Equal("", none);
        var block = PridanorPcKnowledgeCatalog.Evidence("what is ram", "", out var topics);
        Assert.Equal("memory-basics", topics);
        Assert.StartsWith("PRIDANOR PC KNOWLEDGE\nRevision: " + PridanorPcKnowledgeCatalog.Revision, block);
        Assert.Contains("\n\nRAM and VRAM fundamentals\n- General guidance: ", block);
    }
}
