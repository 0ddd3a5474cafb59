/*
 * Maps an intent label, such as those PridanorAssistantRouter.Intent returns, to display facts: a
 * headline, a diagnostic flag, confidence and evidence labels, and, for device-related intents,
 * two ordered next-step actions. Build is the only entry point and keeps no state between calls,
 * so equal inputs give equal content. The Step helper only packs a title and detail into an action
 * object. The switch decides which steps appear and in what order.
 */
namespace SelleLia;

/// <summary>
/// Converts an already-approved assistant result into presentation-only facts. This cannot discover,
/// execute, or request new actions; the existing policy/measurement layer remains the only authority.
/// </summary>
internal static class PridanorAssistantPresenter
{
    public static PridanorAssistantPresentation Build(string intent, string confidence, string scope)
    {
        // A null intent becomes "general", which matches no case below and so gets the default
        // headline. Trimming and lower-casing let " Crash " select the crash case, because the
        // checks below compare ordinally against lower-case literals.
        intent = (intent ?? "general").Trim().ToLowerInvariant();
        // The flag covers the same intents for which
        // PridanorAssistantRouter.RequiresDeviceEvidence returns true, so the two lists must be
        // edited together to stay in step. Any "-diagnostic" suffix counts, even one the switch
        // does not name: "network-diagnostic" is diagnostic yet falls to the default headline with
        // no steps.
        var diagnostic = intent == "full-review" || intent == "performance" || intent == "crash" ||
                         intent == "driver" || intent == "hardware" || intent == "tuning" ||
                         intent == "network" || intent == "live-lag" ||
                         intent.EndsWith("-diagnostic", StringComparison.Ordinal);
        // A blank confidence shows as "LIMITED" and a blank scope as "Pridanor evidence". Non-blank
        // confidence is upper-cased, but scope keeps its case after trimming.
        var presentation = new PridanorAssistantPresentation
        {
            Diagnostic = diagnostic,
            ConfidenceLabel = string.IsNullOrWhiteSpace(confidence) ? "LIMITED" : confidence.Trim().ToUpperInvariant(),
            EvidenceLabel = string.IsNullOrWhiteSpace(scope) ? "Pridanor evidence" : scope.Trim()
        };

        // Each device case sets a headline and appends exactly two steps in display order. The
        // research case, the math case and the default set only a headline, so NextSteps gains
        // nothing from them here.
        switch (intent)
        {
            case "full-review":
                presentation.Headline = "PC health review";
                presentation.NextSteps.Add(Step("Start with the highest-confidence finding", "Address one measured warning at a time; do not apply a group of unrelated tweaks."));
                presentation.NextSteps.Add(Step("Remeasure", "Repeat the same workload and compare Pridanor measurements before deciding whether the change helped."));
                break;
            case "performance":
                presentation.Headline = "Game performance diagnosis";
                presentation.NextSteps.Add(Step("Collect a focused sample", "Play the same scene for several minutes so average FPS, 1% low, frametime, and focus state can be compared."));
                presentation.NextSteps.Add(Step("Change one variable", "Test one graphics, background-app, driver, or capture change at a time, then compare the new sample."));
                break;
            case "crash":
                presentation.Headline = "Crash and stability diagnosis";
                presentation.NextSteps.Add(Step("Preserve the recorded error", "Keep the exact Windows event, application name, and time before changing settings."));
                presentation.NextSteps.Add(Step("Run the safest isolation test", "Return recent tuning to stock and test one driver, overlay, or game-file change at a time."));
                break;
            case "driver":
                presentation.Headline = "Driver diagnosis";
                presentation.NextSteps.Add(Step("Verify the exact device", "Match the installed device and driver version before downloading anything."));
                presentation.NextSteps.Add(Step("Use the official manufacturer source", "Create a restore point or keep the previous stable package available, then retest the same game scene."));
                break;
            // Live-lag and general network intents share one headline and step list, so the
            // presentation does not show which of the two produced it.
            case "network":
            case "live-lag":
                presentation.Headline = "Lag and network diagnosis";
                presentation.NextSteps.Add(Step("Separate local and Internet lag", "Compare gateway latency with the external probe while the problem is happening."));
                presentation.NextSteps.Add(Step("Retest under the same conditions", "Pause background transfers and compare another focused gameplay sample before changing hardware."));
                break;
            // Tuning and hardware also share their text, matching the router, which sends both to
            // the same hardware review tool.
            case "tuning":
            case "hardware":
                presentation.Headline = "Hardware and tuning diagnosis";
                presentation.NextSteps.Add(Step("Protect the baseline", "Record current temperatures, clocks, power mode, and stability before making a change."));
                presentation.NextSteps.Add(Step("Test one safe change", "Use stock settings as the control and compare performance plus Windows hardware errors after each change."));
                break;
            // The five component cases that follow are the only "-diagnostic" suffixes with their
            // own headline and steps.
            case "memory-diagnostic":
                presentation.Headline = "RAM and memory diagnosis";
                presentation.NextSteps.Add(Step("Start at stock memory settings", "Disable XMP/EXPO for the control test, then run an extended memory diagnostic."));
                presentation.NextSteps.Add(Step("Prove the failing path", "Only reseat or isolate modules when the manufacturer permits it and a repeatable test justifies it."));
                break;
            case "gpu-diagnostic":
                presentation.Headline = "GPU and graphics diagnosis";
                presentation.NextSteps.Add(Step("Compare stock telemetry", "Capture temperature, clock, power/throttle flags, load, and driver version under the same workload."));
                presentation.NextSteps.Add(Step("Change one variable", "Test stock tuning, then one known-stable driver or workload change at a time."));
                break;
            case "cpu-diagnostic":
                presentation.Headline = "CPU and platform diagnosis";
                presentation.NextSteps.Add(Step("Check the measured limit", "Compare clock, utilization, temperature availability, power mode, and WHEA evidence before changing settings."));
                presentation.NextSteps.Add(Step("Use the stock baseline", "Remove tuning for one repeatable workload and use the PC maker's diagnostics if instability remains."));
                break;
            case "bios-diagnostic":
                presentation.Headline = "BIOS and firmware diagnosis";
                presentation.NextSteps.Add(Step("Verify the exact system model", "Compare installed BIOS with the PC or board maker's official support page."));
                presentation.NextSteps.Add(Step("Update only for a reason", "Do not flash merely as a guess; use stable power and follow the maker's recovery instructions exactly."));
                break;
            case "storage-diagnostic":
                presentation.Headline = "Storage diagnosis";
                presentation.NextSteps.Add(Step("Protect data first", "Back up important files before stress testing a drive that reports errors."));
                presentation.NextSteps.Add(Step("Verify the drive evidence", "Compare free space, Windows storage errors, SMART/manufacturer diagnostics, firmware, and cable/slot behavior."));
                break;
            // These three intents get a headline only, and Diagnostic is false for them. The
            // router sends them to web research, game research and the calculator.
            case "general-current":
                presentation.Headline = "Current researched answer";
                break;
            case "game-current":
                presentation.Headline = "Current game research";
                break;
            case "math":
                presentation.Headline = "Calculated answer";
                break;
            // The fallback covers "general" (including a null intent), app, app-refresh,
            // saved-performance, specialist-limit, unsafe-action, and any unknown or unnamed
            // -diagnostic intent.
            default:
                presentation.Headline = "Pridanor answer";
                break;
        }
        return presentation;
    }

    /// <summary>
    /// Wraps one title and detail into an action, passing both strings through without trimming or
    /// checks.
    /// </summary>
    private static PridanorAssistantAction Step(string title, string detail) =>
        new() { Title = title, Detail = detail };
}
