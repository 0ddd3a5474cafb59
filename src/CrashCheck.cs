/*
 * Turns a pasted Windows crash report and optional context fields into a categorized assessment.
 * Assess takes the first eight-digit hex stop code and any drive-letter .dmp path from the report
 * and builds an evidence block from the context fields. It then walks an ordered chain of family
 * tests where the first match wins, setting the family, confidence, meaning and three next checks.
 * ToEvidence flattens the result into plain text with a fixed boundary sentence. Matching uses
 * case-insensitive substring or regex search, so branch order decides which family wins when names
 * overlap.
 */
using System.Text.RegularExpressions;
namespace SelleLia;

// Treats minidump and Windows Event evidence as descriptive until a symbolicated stack is reviewed.
internal sealed class PridanorCrashCase
{
    /// <summary>
    /// Every field starts as an empty string, but callers can still assign null. Assess guards
    /// Report with a null fallback, Has treats null as empty, and Value prints null or blank fields
    /// as "unavailable".
    /// </summary>
    public string Report = ""; public string RecentChange = "", HardwareAlert = "";
    public string Gpu = "", GpuDriver = "", Bios = "", LastHotfix = "";
}

internal sealed class PridanorCrashAssessment
{
    /// <summary>
    /// These defaults only show if ToEvidence runs on an object that Assess did not build, because
    /// Assess always overwrites StopCode, Family, Confidence, Meaning and Evidence.
    /// </summary>
    public string StopCode = "unavailable", Family = "unknown", Confidence = "LIMITED";
    public string Evidence = "", Meaning = "";
    public List<string> NextChecks = new();

    public string ToEvidence()
    {
        // Checks are joined with a dash at the start of each line, so an empty list leaves a lone
        // "- ". The boundary sentence is appended whatever the family.
        return "Pridanor blue-screen and stability evidence\n"
            + "Stop code: " + StopCode + "\n"
            + "Crash family: " + Family + "\n"
            + "Confidence: " + Confidence + "\n"
            + Evidence + "\n\n"
            + "What the evidence supports\n" + Meaning + "\n\n"
            + "Prioritized safe checks\n- " + string.Join("\n- ", NextChecks)
            + "\n\nBoundary: a stop code identifies a failure category, not the guilty part. A minidump or repeatable A/B test is needed before Pridanor names a driver or hardware component as the cause.";
    }
}

internal static class PridanorCrashDiagnosis
{
    static string Code(string report)
    {
        // Takes only the first match of 0x plus eight hex digits anywhere in the text. It is
        // lowercased so later comparisons against lowercase literals work; for example "STOP
        // 0x0000009F" yields "0x0000009f". A null report is searched as empty and gives
        // "unavailable".
        Match match = Regex.Match(report ?? "", @"0x[0-9a-fA-F]{8}");
        return match.Success ? match.Value.ToLowerInvariant() : "unavailable";
    }

    static bool Has(string value, params string[] terms)
    {
        // Ordinal, case-insensitive substring test that is true when any term appears; a null
        // value is searched as empty text, so it matches no term.
        return terms.Any(term => (value ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public static PridanorCrashAssessment Assess(PridanorCrashCase input)
    {
        // A null case becomes an all-empty case. The code is then "unavailable", no test matches,
        // and the result falls to the unclassified family with INSUFFICIENT confidence.
        input ??= new PridanorCrashCase();
        string report = input.Report ?? "", code = Code(report);
        PridanorCrashAssessment result = new() { StopCode = code };
        // The lazy match stops at the first .dmp on a line that starts with a drive letter and
        // backslash, such as D:\dumps\a.dmp. An empty Value means no path was found.
        string dump = Regex.Match(report, @"[A-Za-z]:\\[^\r\n]+?\.dmp", RegexOptions.IgnoreCase).Value;
        // WHEA can come from the report text or the separate hardware alert field; only the alert
        // field also accepts the spelled-out phrase.
        bool whea = Has(report, "whea") || Has(input.HardwareAlert, "whea", "windows hardware error");
        result.Evidence = "Dump file: " + (string.IsNullOrWhiteSpace(dump) ? "not recorded by Windows in this report" : dump)
            + "\nGPU / driver: " + Value(input.Gpu) + " / " + Value(input.GpuDriver)
            + "\nBIOS: " + Value(input.Bios)
            + "\nLast Windows hotfix: " + Value(input.LastHotfix)
            + "\nRecent recorded change: " + Value(input.RecentChange)
            + "\nCurrent hardware alert: " + Value(input.HardwareAlert);

        // Tested first, so a hardware-error report wins even if it also names a graphics or memory
        // stop. Text evidence of WHEA gives SUPPORTED, while the 0x00000124 code alone gives
        // MODERATE.
        if (whea || code == "0x00000124")
        {
            result.Family = "WHEA hardware/firmware report";
            result.Confidence = whea ? "SUPPORTED" : "MODERATE";
            result.Meaning = "Windows reported a hardware-error path. That can involve CPU, memory controller/RAM, PCIe/GPU, power, thermals, or firmware; the event alone does not identify which one.";
            result.NextChecks.Add("Return CPU, GPU, and RAM tuning to stock, including XMP/EXPO, for one controlled retest. Stability at stock supports a tuning or memory-profile issue; another crash weakens that explanation.");
            result.NextChecks.Add("Check Windows Event Viewer for the matching WHEA record and preserve its error source/APIC or PCIe details. A repeated identical source narrows the component; changing sources suggests broader stability or power/firmware involvement.");
            result.NextChecks.Add("Install the laptop/board maker's current stable BIOS and chipset package only after confirming the exact model and reading its instructions. If already current, do not flash again merely as a guess; run the maker's CPU and memory diagnostics instead.");
        }
        else if (Has(code, "0x00000116", "0x00000117") || Has(report, "video_tdr", "nvlddmkm", "amdkmdag", "igdkmd"))
        {
            // Reached when the stop code is 0x00000116 or 0x00000117, or when the report names a
            // TDR or one of the listed display-driver modules.
            result.Family = "graphics timeout/reset";
            result.Confidence = "MODERATE";
            result.Meaning = "The display stack stopped responding long enough for Windows to reset it. This points toward the GPU driver, GPU stability, temperature/power, or a graphics workload, but does not prove the GPU is defective.";
            result.NextChecks.Add("Restore GPU clocks and voltage to stock and reproduce the same workload. A stable stock run supports tuning instability; another timeout means continue below.");
            result.NextChecks.Add("Compare with the laptop/GPU maker's last known-stable driver using its normal installer clean-install option. A repeatable change across driver versions supports a driver regression.");
            result.NextChecks.Add("Log GPU temperature, clock, power, and load through the failure. A timeout with normal telemetry weakens a thermal theory; clock collapse or a temperature/power limit immediately beforehand strengthens it.");
        }
        // DRIVER_IRQL_NOT_LESS_OR_EQUAL contains IRQL_NOT_LESS_OR_EQUAL, so the memory branch takes
        // only the plain name and leaves the driver one to the kernel driver branch below.
        else if (Has(code, "0x0000001a", "0x00000050", "0x0000004e", "0x0000000a") || Has(report, "memory_management", "page_fault_in_nonpaged_area", "pfn_list_corrupt")
            || Regex.IsMatch(report, "(?<!driver_)irql_not_less_or_equal", RegexOptions.IgnoreCase))
        {
            // Reached for the four listed memory-related codes or the named memory bugcheck
            // strings. The branch always reports MODERATE because the same family covers RAM,
            // drivers, storage and tuning.
            result.Family = "memory access/corruption";
            result.Confidence = "MODERATE";
            result.Meaning = "Windows detected invalid or corrupted memory state. RAM is one possibility, but a driver, storage/page-file corruption, CPU memory controller, or unstable tuning can produce the same family.";
            result.NextChecks.Add("Disable XMP/EXPO and all CPU/RAM tuning, then run Windows Memory Diagnostic or the PC maker's extended memory test. Any repeatable error strongly supports RAM, slot, or memory-controller instability.");
            result.NextChecks.Add("If removable modules are supported by the manufacturer, test one module at a time in the recommended slot. An error that follows one module supports that module; an error tied to one slot points elsewhere. Skip this on sealed systems.");
            result.NextChecks.Add("Preserve the minidump and compare the crash time with recently changed chipset, storage, anti-cheat, or device drivers. The same third-party module across dumps supports a driver lead; random modules do not prove multiple drivers failed.");
        }
        else if (Has(code, "0x0000009f", "0x00000133", "0x000000d1", "0x0000003b", "0x0000007e") || Has(report, "driver_power_state_failure", "dpc_watchdog_violation", "driver_irql", "system_service_exception", "system_thread_exception"))
        {
            // Catches the driver-named IRQL variant through the driver_irql substring, plus the
            // listed power, watchdog and service or thread exception codes and names.
            result.Family = "kernel driver/timing";
            result.Confidence = "MODERATE";
            result.Meaning = "A kernel driver failed a power, timing, or memory-safety requirement. The stop code alone cannot name the driver; the dump's module and stack are the useful evidence.";
            result.NextChecks.Add("Preserve the minidump and identify the repeated third-party module with Microsoft WinDbg Preview. Do not remove a driver solely because it appears once; repeated matching stacks are stronger evidence.");
            result.NextChecks.Add("Update or roll back only the implicated device driver from the PC/device maker, then reproduce the same sleep, game, or workload transition. A clean A/B result supports the driver hypothesis.");
            result.NextChecks.Add("Disconnect nonessential USB devices and disable nonessential monitoring/overlay tools one at a time. If the crash disappears only with one item absent, retest once before treating it as causal.");
        }
        else if (code == "0x00020001" || Has(report, "hypervisor_error"))
        {
            // Needs an exact code match or the hypervisor_error name; as the last specific family,
            // any earlier match takes precedence over it.
            result.Family = "hypervisor/firmware";
            result.Confidence = "MODERATE";
            result.Meaning = "The Windows hypervisor encountered a fatal condition. Firmware, CPU/chipset support, virtualization software, memory stability, and low-level monitoring drivers are relevant leads.";
            result.NextChecks.Add("Return CPU and RAM settings to stock and install the exact PC maker's stable BIOS/chipset package after verifying the model.");
            result.NextChecks.Add("Update Windows fully, then temporarily remove one third-party hypervisor or low-level monitoring tool from the test path. A repeatable difference supports a software interaction.");
            result.NextChecks.Add("Preserve the minidump. If crashes continue at stock with current firmware, use the manufacturer CPU/memory diagnostics before changing virtualization security features.");
        }
        else
        {
            result.Family = "unclassified bugcheck";
            // An unmatched report with a parsed stop code gets LIMITED; with no stop code at all
            // it gets INSUFFICIENT.
            result.Confidence = code == "unavailable" ? "INSUFFICIENT" : "LIMITED";
            result.Meaning = "Pridanor has not matched this report to a reliable specialized family. It should not guess whether RAM, GPU, CPU, BIOS, or a driver caused it.";
            result.NextChecks.Add("Preserve the minidump and exact stop code, then compare the dump time with Pridanor hardware, driver, Windows update, and tuning changes.");
            result.NextChecks.Add("Return all tuning to stock and reproduce the same workload once. A stable stock result supports configuration instability; another crash means preserve the new dump for comparison.");
            result.NextChecks.Add("Run the PC maker's extended hardware diagnostics and Windows integrity checks before replacing parts. Replace hardware only when a repeatable diagnostic or controlled swap identifies it.");
        }
        return result;
    }

    static string Value(string value)
    {
        // Whitespace-only or null input prints as "unavailable". Other values are trimmed so stray
        // spaces do not reach the evidence block.
        return string.IsNullOrWhiteSpace(value) ? "unavailable" : value.Trim();
    }
}
