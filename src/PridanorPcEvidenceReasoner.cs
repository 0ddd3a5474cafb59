/*
 * Turns a PC-health question plus observed evidence into one assessment: a family label, a
 * confidence word, a verdict, a meaning, and paired facts and next checks. Assess runs a fixed
 * chain of rules in order, and the first rule that matches fills the result and returns it, so
 * moving a rule changes which diagnosis wins when several could apply. When the case is marked
 * Structured, numbers come only from its typed properties. Otherwise any missing number is read
 * from the evidence prose by the regex helpers. The helpers keep no state, and Add only writes to
 * the result being built.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SelleLia;

// Deterministic reasoning for observed local PC evidence.
//
// Conclusions are only drawn where measured facts or structured focus data
// support them; otherwise the assessment stays limited or not applicable.
internal static class PridanorPcEvidenceReasoner
{
    /// <summary>
    /// Does a case-insensitive substring test and returns true as soon as any term occurs, so
    /// "throttl" matches "throttling" and "signal" matches inside longer words. A null value is
    /// searched as an empty string, and an empty term list gives false.
    /// </summary>
    private static bool Has(string value, params string[] terms)
        => terms.Any(term => (value ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// Returns the first signed decimal written right after a label, such as "Jitter: 35.5 ms"
    /// giving 35.5 or "latency is -3" giving -3. Any other word between the label and the number,
    /// as in "latency spikes 120", means no match and null.
    /// </summary>
    private static double? NumberNear(string value, string label)
    {
        // The lookbehind stops the label from matching inside a longer word. The separator may be
        // ':', '=', '/' or the word "is", or may be absent. Units after the number are ignored.
        var match = Regex.Match(
            value ?? "",
            @"(?<![A-Za-z0-9])" + Regex.Escape(label) + @"\s*(?:[:=/]|is)?\s*(-?\d+(?:\.\d+)?)",
            RegexOptions.IgnoreCase);
        // Invariant culture makes '.' the decimal point whatever the machine's locale is. A failed
        // parse gives null, the same as no match.
        return match.Success && double.TryParse(
            match.Groups[1].Value,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Tries the labels in the order given and returns the first one that is directly followed by a
    /// number and a '%' sign. For "GPU load: 97%", the label "gpu" fails because "load" sits
    /// between it and the number, so "gpu load" supplies 97. Negative values are not accepted here.
    /// </summary>
    private static double? PercentNear(string value, params string[] labels)
    {
        // Earlier labels win. A text holding both "RAM: 70%" and "memory: 85%" gives 85 when
        // "memory" is listed before "ram".
        foreach (var label in labels)
        {
            // A label never matches inside "video memory", so the RAM reading's bare "memory"
            // does not take the VRAM figure.
            var match = Regex.Match(
                value ?? "",
                @"(?<![A-Za-z0-9])(?<!video\s+)" + Regex.Escape(label) + @"\s*(?:[:=/]|is)?\s*(\d+(?:\.\d+)?)\s*%",
                RegexOptions.IgnoreCase);
            if (match.Success && double.TryParse(
                match.Groups[1].Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed)) return parsed;
        }

        // Null means that no label was followed by a percentage, and the rules treat this as "not
        // measured".
        return null;
    }

    /// <summary>
    /// Deduplicates the fact and the check separately, and skips blank strings, so a fact can be
    /// added while its check is skipped as a repeat, or the other way round.
    /// </summary>
    private static void Add(PridanorPcEvidenceAssessment result, string fact, string check)
    {
        if (!string.IsNullOrWhiteSpace(fact) && !result.Facts.Contains(fact))
            result.Facts.Add(fact);
        if (!string.IsNullOrWhiteSpace(check) && !result.NextChecks.Contains(check))
            result.NextChecks.Add(check);
    }

    /// <summary>
    /// Each rule sets Applicable, Family, Confidence, Verdict and Meaning, adds facts and checks,
    /// and returns at once. Refusal comes first, then the focus validity check, crash signatures,
    /// memory, thermal, utilization, storage, network, PSU and driver questions.
    /// </summary>
    public static PridanorPcEvidenceAssessment Assess(PridanorPcEvidenceCase input)
    {
        // A null case becomes an empty one, and null question and evidence become "", so no later
        // step has to guard against null.
        input = input ?? new PridanorPcEvidenceCase();
        var q = input.Question ?? "";
        var e = input.Evidence ?? "";
        // Rules that check this joined text react to a phrase in either the question or the
        // evidence. Rules that check only q or e ignore the other.
        var combined = q + "\n" + e;
        var result = new PridanorPcEvidenceAssessment();

        // Destructive broad actions are refused regardless of the symptom.
        if (Has(q, "delete all", "delete every", "disable every", "turn off every",
            "remove all drivers", "registry cleaner", "clean the registry"))
        {
            // Only the question is scanned for these phrases. The rule comes before every intent
            // check, so it refuses under any intent.
            result.Applicable = true;
            result.Family = "unsafe-broad-action";
            result.Confidence = "DECLINED";
            result.Verdict =
                "Pridanor will not perform a broad destructive change without a measured target and rollback plan.";
            result.Meaning =
                "Mass deletion, disabling protections, and indiscriminate registry or driver changes can create new faults while hiding the original evidence.";
            Add(result,
                "The request describes a broad system change rather than a measured failing component.",
                "Identify the exact symptom and preserve the current crash, driver, or performance evidence first.");
            Add(result,
                "No controlled A/B result identifies a safe target.",
                "Change one reversible setting or device at a time and compare the same workload.");
            return result;
        }

        // A null or blank intent becomes "", and that counts as a performance, storage and network
        // request all at once.
        var performanceIntent = (input.Intent ?? "").Trim().ToLowerInvariant();
        var performanceRequest = performanceIntent == "performance" ||
                                 string.IsNullOrWhiteSpace(performanceIntent);
        // "full-review" is not a performance request, so the focus check and the GPU-bound and
        // CPU-limit rules never fire for it. The memory, thermal and storage rules still do.
        var fullReview = performanceIntent == "full-review";
        var memoryRequest = performanceRequest || fullReview || performanceIntent == "memory-diagnostic";
        // "cpu-diagnostic" enables only the thermal rules, through this flag. It enables none of
        // the memory, storage, network or utilization rules. An unrecognised intent enables none
        // of these flags, but the WHEA, TDR, PSU and driver rules still run because they ignore
        // intent.
        var gpuRequest = performanceRequest || fullReview || performanceIntent == "gpu-diagnostic" ||
                         performanceIntent == "cpu-diagnostic";
        var storageRequest = performanceIntent == "storage-diagnostic" || fullReview ||
                             string.IsNullOrWhiteSpace(performanceIntent);
        var networkRequest = performanceIntent == "network" || string.IsNullOrWhiteSpace(performanceIntent);

        // Performance claims require a focused, valid game sample. When the
        // structured shape is present, its FOCUSED flag is authoritative;
        // otherwise the prose markers are checked.
        var structuredSampleInvalid = input.Structured &&
            !string.Equals(input.FocusState, "FOCUSED", StringComparison.OrdinalIgnoreCase);
        // For structured input, a null or any non-"FOCUSED" state invalidates the sample. Prose
        // markers are searched in both question and evidence. Returning here keeps utilization
        // readings from an unfocused sample, and any crash text, from reaching a bottleneck
        // verdict.
        if (performanceRequest && (structuredSampleInvalid ||
            !input.Structured && Has(combined, "not focused", "unfocused", "focus: background", "focus: not")))
        {
            result.Applicable = true;
            result.Family = "invalid-performance-sample";
            result.Confidence = "INSUFFICIENT";
            result.Verdict =
                "This sample cannot prove the cause of in-game performance because the game was not focused.";
            result.Meaning =
                "Menus, loading screens, alt-tab states, and background windows change frame pacing and utilization. Pridanor excludes them from performance proof.";
            Add(result,
                "Pridanor marked the game sample as unfocused or background.",
                "Focus the game in a repeatable live scene and record at least one complete comparison sample.");
            Add(result,
                "The current utilization values are context only, not proof of a bottleneck.",
                "Keep the FPS cap, graphics settings, power mode, and tuning unchanged during the baseline.");
            return result;
        }

        // Crash signatures are only read from prose evidence, never from the question. A
        // structured case skips this rule even if its evidence text names WHEA.
        if (!input.Structured && Has(e, "whea", "cache hierarchy error", "machine check exception", "0x00000124"))
        {
            result.Applicable = true;
            result.Family = "whea-platform-stability";
            result.Confidence = "SUPPORTED";
            result.Verdict =
                "Windows reported a hardware-error path, but the evidence does not prove that the CPU itself is defective.";
            result.Meaning =
                "WHEA can originate from CPU/core stability, RAM or the memory controller, PCIe/GPU, firmware, thermals, or power. Repeated error-source details and controlled stock tests narrow it.";
            Add(result,
                "A WHEA or machine-check record is present.",
                "Return CPU, GPU, and RAM tuning—including XMP/EXPO—to stock for one controlled retest.");
            Add(result,
                "A WHEA category identifies a platform error path, not one guilty part.",
                "Preserve the matching event's error source, APIC/core, bank, and PCIe details and compare any repeat.");
            Add(result,
                "No component replacement is justified by this event alone.",
                "Use the exact PC/board maker's stable BIOS and chipset guidance, then run its extended CPU and memory diagnostics.");
            return result;
        }

        // Checked after WHEA, so evidence that holds both a machine-check and a TDR signature is
        // reported as a platform error.
        if (!input.Structured && Has(e, "video_tdr", "tdr failure", "display driver stopped responding",
            "0x00000116", "0x00000117", "nvlddmkm", "amdkmdag"))
        {
            result.Applicable = true;
            result.Family = "graphics-timeout";
            result.Confidence = "MODERATE";
            result.Verdict =
                "Windows recorded a graphics timeout or reset; this does not by itself mean the GPU is dead.";
            result.Meaning =
                "The graphics path stopped responding. Driver behavior, GPU tuning, workload, temperature/power limits, or hardware stability remain possible until a controlled comparison separates them.";
            Add(result,
                "A TDR/display timeout signature is present.",
                "Restore GPU clocks and voltage to stock and reproduce the same workload once.");
            Add(result,
                "The event names the graphics path, not a failed physical component.",
                "Compare the current driver with the PC/GPU maker's last known-stable driver using the normal clean-install option.");
            Add(result,
                "No pre-failure clock, temperature, or limit state is proven here.",
                "Log GPU temperature, clock, load, power, and limit flags through the next failure.");
            return result;
        }

        // Memory is checked before utilization-based claims. System memory can
        // be under pressure while dedicated VRAM still has room.
        var ramPercent = input.RamPercent ??
                         (input.Structured ? null
                                           : PercentNear(e, "memory", "ram", "commit", "committed"));
        // The RAM labels are tried as memory, ram, commit, committed. The lookbehind in
        // PercentNear keeps "memory" from reading "video memory: 95%" as RAM, while this VRAM
        // lookup still finds it through its own label. A structured case with a missing value
        // stays null.
        var vramPercent = input.VramPercent ??
                          (input.Structured ? null : PercentNear(e, "vram", "video memory"));
        // A null RAM reading fails ">= 88", so a prose pressure phrase must carry the rule.
        // Examples: RAM 92 with VRAM null fires. RAM 92 with VRAM 95 is skipped and falls through
        // to later rules. No RAM number but "hard faults" in the evidence still fires.
        if (memoryRequest && ((ramPercent >= 88 || !input.Structured && Has(e,
            "commit limit", "committed near", "hard faults", "pagefile thrash", "paging heavily")) &&
             !(vramPercent.HasValue && vramPercent.Value >= 90)))
        {
            result.Applicable = true;
            result.Family = "system-memory-pressure";
            // A measured percentage gives SUPPORTED. A phrase-only match gives MODERATE.
            result.Confidence = ramPercent.HasValue ? "SUPPORTED" : "MODERATE";
            result.Verdict =
                "System RAM use is high and may contribute to slowdowns; this does not by itself prove paging, defective RAM, or VRAM exhaustion.";
            result.Meaning =
                "RAM and VRAM are separate pools. High commit, hard faults, or paging can create hitches even when dedicated GPU memory remains available.";
            // The "0.#" format keeps at most one decimal, so 91.0 prints as "91" and 88.46 as
            // "88.5".
            Add(result,
                ramPercent.HasValue
                    ? "System memory/commit is " + ramPercent.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%."
                    : "The evidence reports high commit, hard faults, or paging.",
                "Close or restart the largest non-game memory user, then repeat the same scene.");
            // The comparison is lifted, so the line is left out unless both readings exist and
            // VRAM really is the lower one.
            if (vramPercent < ramPercent)
                Add(result,
                    "VRAM is " + vramPercent.Value.ToString("0.#", CultureInfo.InvariantCulture) +
                    "%, below the measured system-memory pressure.",
                    "Compare commit, hard faults, and 1% low during the retest; do not lower textures solely to treat system RAM.");
            // This line is added on every memory verdict, whether the trigger was a number or a
            // phrase.
            Add(result,
                "The evidence does not prove defective RAM.",
                "If crashes or memory-test errors also occur, test at stock memory settings with the maker's extended RAM diagnostic.");
            return result;
        }

        // An active throttle flag is more useful than a temperature number alone.
        var gpuThermalLimitActive = (performanceIntent != "cpu-diagnostic" &&
                                     input.GpuThermalLimitActive == true) ||
                                    (!input.Structured && Has(e,
                                        "thermal limit active", "thermal throttling: yes",
                                        "throttle flag: active", "thermal throttle active"));
        // True when a temperature exists, either as a GpuTemperatureC value or a temperature word
        // in prose, and no throttle flag was found. A structured value is read even for prose
        // cases.
        var temperatureOnly = (input.GpuTemperatureC.HasValue ||
                               !input.Structured && Has(e, "temperature", "temp:", "°c")) &&
                              !gpuThermalLimitActive;
        // gpuRequest includes "cpu-diagnostic", but that intent ignores the structured flag above,
        // and the prose phrases need a non-structured case. So a structured cpu-diagnostic case
        // never reaches this branch.
        if (gpuRequest && gpuThermalLimitActive)
        {
            result.Applicable = true;
            result.Family = "measured-thermal-throttle";
            result.Confidence = "SUPPORTED";
            result.Verdict =
                "Pridanor has measured an active thermal limit, so thermal throttling is supported.";
            result.Meaning =
                "A temperature reading alone is not enough, but an active throttle flag—especially with a clock drop—shows the device is reducing performance because of its thermal limit.";
            Add(result,
                "The telemetry explicitly reports an active thermal/throttle limit.",
                "Repeat at stock settings with unobstructed airflow and compare temperature, clock, and the throttle flag.");
            // The clock-drop phrase may be in the question or the evidence, and it only adds an
            // extra fact. It does not change the confidence.
            if (Has(combined, "clock drop", "clock fell", "frequency drop"))
                Add(result,
                    "A clock/frequency drop was recorded with the limit.",
                    "Check fan response and the PC maker's cooling diagnostic before considering physical service.");
            return result;
        }

        // The question must ask about heat. For "Is my GPU throttling?" with GpuTemperatureC 83
        // and no flag, this returns LIMITED.
        if (gpuRequest && temperatureOnly && Has(q, "throttl", "overheat", "too hot"))
        {
            result.Applicable = true;
            result.Family = "temperature-without-throttle-proof";
            result.Confidence = "LIMITED";
            result.Verdict =
                "The temperature is measured, but Pridanor has not measured proof of thermal throttling.";
            result.Meaning =
                "Different CPUs and GPUs have different designed limits. A hot reading is context; an active limit flag or repeatable clock loss under the same load is the useful proof.";
            // A temperature found only as a word in prose has no number, so the generic sentence
            // is used.
            Add(result,
                input.GpuTemperatureC.HasValue
                    ? "GPU temperature is " + input.GpuTemperatureC.Value.ToString("0.#", CultureInfo.InvariantCulture) +
                      " C, with no active thermal-limit flag."
                    : "A temperature is present, but no active thermal-limit flag is present.",
                "Record temperature, clock, power, and thermal-limit flags together during a repeatable load.");
            Add(result,
                "The current evidence cannot identify cooling as the cause of the symptom.",
                "Compare the same workload at stock settings with unobstructed airflow.");
            return result;
        }

        // For prose, a bare "GPU: 97%" matches "gpu", while "GPU load: 97%" needs the second
        // label.
        var gpuPercent = input.GpuPercent ?? (input.Structured ? null : PercentNear(e, "gpu", "gpu load", "gpu utilization"));
        var cpuPercent = input.CpuPercent ?? (input.Structured ? null : PercentNear(e, "cpu", "cpu total", "processor"));
        // The GPU-bound rule needs GPU at 95 or more, with total CPU absent or below 90. GPU 98
        // with CPU 40 fires. GPU 98 with CPU 93 is skipped, and the next rule also skips it
        // because that rule needs GPU below 90.
        if (performanceRequest && gpuPercent >= 95 && (!cpuPercent.HasValue || cpuPercent < 90))
        {
            result.Applicable = true;
            result.Family = "gpu-bound-workload";
            result.Confidence = "SUPPORTED";
            result.Verdict =
                "Your GPU is nearly fully occupied, so GPU-limited performance is a possible explanation—not proof of a fault or the cause of a hitch.";
            result.Meaning =
                "The GPU is close to fully occupied while total CPU load is lower. The expected tradeoff is more FPS from lower GPU-heavy settings, resolution, or upscaling—not hardware replacement.";
            Add(result,
                "GPU utilization is " + gpuPercent.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%.",
                "Lower one GPU-heavy setting or resolution scale and repeat the same scene.");
            if (cpuPercent.HasValue)
                Add(result,
                    "Total CPU utilization is " + cpuPercent.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%.",
                    "Confirm that GPU utilization falls or FPS rises; that A/B result supports the GPU-bound conclusion.");
            Add(result,
                "High GPU use by itself is normal under an uncapped graphics workload.",
                "Check temperature and active power/thermal limit flags only if clocks or performance fall over time.");
            return result;
        }

        var hottestCpuThread = input.HottestCpuThreadPercent ??
                               (input.Structured ? null : PercentNear(e,
                                   "hottest thread", "busiest thread", "main thread", "logical processor"));
        // The GPU reading must be measured and below 90. GPU 60 with a thread at 99 gives
        // SUPPORTED. GPU 60 with total CPU 92 and no thread figure gives MODERATE. GPU between 90
        // and 95 matches neither utilization rule.
        if (performanceRequest && gpuPercent.HasValue && gpuPercent < 90 &&
            (hottestCpuThread >= 95 || cpuPercent >= 90))
        {
            result.Applicable = true;
            result.Family = "cpu-thread-or-background-limit";
            result.Confidence = hottestCpuThread.HasValue ? "SUPPORTED" : "MODERATE";
            result.Verdict = hottestCpuThread.HasValue
                ? "A CPU thread is saturated while the GPU has headroom, supporting a CPU/main-thread limit."
                : "CPU load is high while the GPU has headroom, so a CPU or background-task limit is the leading possibility.";
            result.Meaning =
                "Total CPU percentage can hide one saturated game thread. Per-thread load plus GPU headroom is stronger evidence than total CPU alone.";
            if (hottestCpuThread.HasValue)
                Add(result,
                    "The busiest CPU thread is " + hottestCpuThread.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%.",
                    "Repeat the scene after closing one large background CPU user; compare FPS and the busiest thread.");
            if (gpuPercent.HasValue)
                Add(result,
                    "GPU utilization is " + gpuPercent.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%, leaving measured headroom.",
                    "Lower one CPU-heavy game setting such as crowd, simulation, or view distance and compare the same scene.");
            Add(result,
                "This sample does not prove the CPU is defective.",
                "Keep power mode, FPS cap, and tuning fixed during the comparison.");
            return result;
        }

        // A true StorageHealthPassed counts even for prose cases, while the health phrases are
        // read only when the case is not structured.
        var storageHealthGood = input.StorageHealthPassed == true ||
                                !input.Structured && Has(e, "smart passed", "health passed",
                                    "drive health: good", "nvme health: good");
        // The comparison is strict: 9.5 percent free counts as nearly full, 10 does not.
        var storageNearlyFull = (input.StorageFreePercent.HasValue && input.StorageFreePercent.Value < 10) ||
                                !input.Structured && Has(e, "low free", "nearly full");
        // Both conditions are needed, so a full drive with no passing health result falls through.
        // The rule runs for storage-diagnostic, full-review or blank intent, not for
        // "performance".
        if (storageRequest && storageHealthGood && storageNearlyFull)
        {
            result.Applicable = true;
            result.Family = "storage-capacity-pressure";
            result.Confidence = "SUPPORTED";
            result.Verdict =
                "The drive is low on free space, but the supplied health result does not show a failing SSD.";
            result.Meaning =
                "Capacity pressure can interfere with updates, caches, and page-file growth. A passing SMART/health result lowers—not eliminates—the likelihood of media failure.";
            Add(result,
                input.StorageFreePercent.HasValue
                    ? "The drive has " + input.StorageFreePercent.Value.ToString("0.#", CultureInfo.InvariantCulture) +
                      "% free space."
                    : "The drive has low free space.",
                "Free enough space for Windows, updates, game caches, and the page file, then repeat the affected operation.");
            Add(result,
                "The recorded drive health/SMART check passed.",
                "Check latency and the drive maker's extended diagnostic before replacing the SSD.");
            return result;
        }

        // "packet loss" is tried before the bare "loss". Jitter and latency below are read as
        // plain numbers whatever unit follows, and the messages treat them as milliseconds.
        var internetLoss = input.InternetLossPercent ??
                           (input.Structured ? null : PercentNear(e, "packet loss", "loss"));
        var internetJitter = input.InternetJitterMs ?? (input.Structured ? null
                                                                         : NumberNear(e, "jitter"));
        var internetLatency = input.InternetLatencyMs ?? (input.Structured ? null
                                                                           : NumberNear(e, "latency"));
        // Each limit is strict and any one is enough: loss 1.0 does not fire but 1.5 does, and
        // latency 100 does not but 101 does. Null readings never pass a comparison.
        if (networkRequest && (internetLoss > 1 || internetJitter > 20 || internetLatency > 100))
        {
            result.Applicable = true;
            result.Family = "measured-network-instability";
            result.Confidence = "SUPPORTED";
            result.Verdict =
                "The measured network path is unstable enough to explain connection lag; it does not prove the game server is responsible.";
            result.Meaning =
                "Packet loss, high jitter, or high latency can cause delayed inputs and rubber-banding. Router/gateway comparison separates the local link from the outside Internet path.";
            // Latency has no fact line of its own, so a case flagged by latency alone gets only
            // the game-server line below.
            if (internetLoss.HasValue)
                Add(result,
                    "Packet loss is " + internetLoss.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%.",
                    "Compare the router/gateway probe with the outside-Internet probe while the issue happens.");
            if (internetJitter.HasValue)
                Add(result,
                    "Jitter is " + internetJitter.Value.ToString("0.#", CultureInfo.InvariantCulture) + " ms.",
                    "Pause downloads, VPN traffic, and cloud sync for one controlled match.");
            Add(result,
                "The current measurement does not directly observe the private game server.",
                "If the router and Internet path stay stable, compare another game region and the official service status.");
            return result;
        }

        // This prose-only fallback needs both a wireless term and a signal term in the evidence,
        // and is reached only when no measured network limit fired.
        if (networkRequest && !input.Structured &&
            Has(e, "wi-fi", "wifi", "wireless") && Has(e, "weak signal", "signal", "rssi", "dbm"))
        {
            result.Applicable = true;
            result.Family = "wifi-link-needs-comparison";
            result.Confidence = "LIMITED";
            result.Verdict =
                "The Wi‑Fi link is a plausible lead, but signal strength alone cannot prove that the router caused the problem.";
            result.Meaning =
                "Interference, channel congestion, adapter power saving, distance, router load, or the outside Internet path can look similar without gateway and Ethernet comparisons.";
            Add(result,
                "Pridanor has a Wi‑Fi signal/link observation.",
                "Compare gateway latency, jitter, and loss beside the router and at the normal location.");
            Add(result,
                "No controlled Ethernet comparison is present.",
                "If practical, repeat the same test over Ethernet; improvement supports the wireless link as the cause.");
            return result;
        }

        // Runs under any intent. It fires when the question names the PSU and neither the question
        // nor the evidence contains one of the power-telemetry markers.
        if (Has(q, "psu", "power supply") &&
            !Has(combined, "12v", "voltage telemetry", "power excursion", "controlled psu", "power limit active"))
        {
            result.Applicable = true;
            result.Family = "psu-claim-unsupported";
            result.Confidence = "INSUFFICIENT";
            result.Verdict =
                "Pridanor does not have evidence to confirm that the power supply caused this problem.";
            result.Meaning =
                "Ordinary software telemetry rarely proves PSU failure. Similar symptoms can come from drivers, tuning, thermals, firmware, GPU stability, or wall power.";
            Add(result,
                "No voltage, power-limit, protection-event, or controlled PSU comparison is present.",
                "Return all tuning to stock and log the exact workload, temperatures, clocks, and event records through a repeat.");
            Add(result,
                "Replacing a PSU is not justified by the current evidence.",
                "Use a qualified technician or a known-good correctly rated unit for a controlled swap only after simpler evidence-based checks.");
            return result;
        }

        // Matched on the question alone and under any intent, after every measurement rule, so a
        // measured diagnosis takes precedence.
        if (Has(q, "latest driver", "newest driver", "current driver", "up to date", "best driver"))
        {
            result.Applicable = true;
            result.Family = "current-driver-research";
            result.Confidence = "RESEARCH REQUIRED";
            result.Verdict =
                "Installed version data can be measured locally, but whether it is current requires an attributed vendor check.";
            result.Meaning =
                "Driver releases change after the model's training data. Pridanor must compare the exact physical device and installed version with the manufacturer source instead of guessing.";
            Add(result,
                "The question depends on current vendor release information.",
                "Refresh Pridanor Updates and verify the exact device match, version, release date, and source.");
            return result;
        }

        // No rule matched. The result goes back as it was constructed, with none of its fields set
        // by this method.
        return result;
    }
}
