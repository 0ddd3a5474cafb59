/*
 * Builds a fixed, plain-language explanation of one saved performance incident from its JSON
 * record, using only fields stored in that record. Answer parses the object and uses Text and
 * Number to read cleaned strings and valid numbers. It then adds sections in order: event kind and
 * time, measured FPS or frame time, nearby sensor readings, GPU limit flags, up to six saved
 * observations, and a RAM-based lead with a next step. Blank, non-object and malformed JSON all
 * get the same missing-record reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SelleLia;

/// <summary>
/// Deterministically explains one saved incident. It intentionally does not sample current hardware:
/// the selected card contains the evidence that was true when that incident was created.
/// </summary>
public static class PridanorPerformanceEventAnswer
{
    /// <summary>
    /// Returns an empty string when the key is absent or is not a JSON string, so callers test
    /// Length instead of null. Line breaks become spaces so the value stays inside one sentence.
    /// </summary>
    private static string Text(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var property) ||
            property.ValueKind != JsonValueKind.String)
            return "";
        return (property.GetString() ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>
    /// Yields null unless the value is a finite, non-negative JSON number. Later checks such as
    /// baselineFps &gt; 0 or ram &gt;= 88 are then false for missing or bad data. It also checks
    /// for an object because it is called on the nested measurement element.
    /// </summary>
    private static double? Number(JsonElement root, string key)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty(key, out var property) ||
            property.ValueKind != JsonValueKind.Number ||
            !property.TryGetDouble(out var value) ||
            !double.IsFinite(value) ||
            value < 0)
            return null;
        return value;
    }

    /// <summary>
    /// Uses invariant culture and at most one decimal, dropping a trailing .0: 59.96 becomes 60 and
    /// 12.34 becomes 12.3.
    /// </summary>
    private static string Format(double value)
    {
        return value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts the JSON object for one incident. Returns bounded, plain-language guidance.
    /// </summary>
    public static string Answer(string json)
    {
        // The recursive Answer(null) calls below also land here, so this is the only
        // missing-record message.
        if (string.IsNullOrWhiteSpace(json))
            return
                "I couldn't find that saved performance event. " +
                "Open Game Health and select an event still in the recent history. " +
                "I won't substitute current readings for a missing record.";

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Answer(null);

            var game = Text(root, "game");
            var kind = Text(root, "kind");
            // Caps the game name at 200 characters so an oversized field cannot swamp the first
            // sentence.
            if (game.Length > 200)
                game = game[..200];
            // Any other kind, including an empty one, is described as a GPU clock limit.
            var eventLabel = kind == "SustainedFpsDrop"
                ? "A sustained FPS drop was recorded"
                : kind == "FrameTimeSpike"
                    ? "A severe hitch was recorded"
                    : "A GPU clock limit was reported";

            var whenText = Text(root, "createdAt");
            // TryParse uses the current culture, and the result is shown in the machine's local
            // time. A missing or unparsable createdAt still yields a complete sentence.
            if (DateTimeOffset.TryParse(whenText, out var parsedWhen))
                whenText = parsedWhen.ToLocalTime().ToString(
                    "MMM d, h:mm:ss tt", CultureInfo.InvariantCulture);
            else
                whenText = "an unavailable time";

            var parts = new List<string>
            {
                eventLabel + " in " + (game.Length > 0 ? game : "the game") +
                    " at " + whenText + ". This is a saved event, not a live reading."
            };

            // Details appear only when the kind matches and the needed numbers are valid. For
            // example, baselineFps 60, currentFps 38 and durationMs 2500 give "FPS fell from about
            // 60 to 38 for at least 2.5 seconds."
            if (root.TryGetProperty("measurement", out var measurement) &&
                measurement.ValueKind == JsonValueKind.Object)
            {
                var baselineFps = Number(measurement, "baselineFps");
                var currentFps = Number(measurement, "currentFps");
                var frameTime = Number(measurement, "frameTimeMs");
                var durationMilliseconds = Number(measurement, "durationMs");
                if (kind == "SustainedFpsDrop" && baselineFps > 0 && currentFps != null)
                    parts.Add("FPS fell from about " + Format(baselineFps.Value) +
                        " to " + Format(currentFps.Value) + (durationMilliseconds != null
                            ? " for at least " + Format(durationMilliseconds.Value / 1000d) + " seconds"
                            : "") + ".");
                else if (kind == "FrameTimeSpike" && frameTime != null)
                    parts.Add("One frame took " + Format(frameTime.Value) +
                        " ms" + (baselineFps > 0
                            ? "; recent gameplay was around " + Format(baselineFps.Value) + " FPS"
                            : "") + ".");
            }

            // Each reading is listed in a fixed order only if it is valid, and the sentence is
            // left out when none are. The temperature reuses the GPU label and is told apart by
            // its unit.
            var cpu = Number(root, "cpuPercent");
            var ram = Number(root, "ramPercent");
            var gpu = Number(root, "gpuPercent");
            var hardFaults = Number(root, "hardPageReadsPerSecond");
            var diskLatency = Number(root, "diskLatencyMs");
            var temperature = Number(root, "gpuTemperatureC");
            var readings = new List<string>();
            if (cpu != null) readings.Add("CPU " + Format(cpu.Value) + "%");
            if (gpu != null) readings.Add("GPU " + Format(gpu.Value) + "%");
            if (ram != null) readings.Add("RAM " + Format(ram.Value) + "%");
            if (hardFaults != null) readings.Add("hard-page reads " + Format(hardFaults.Value) + "/s");
            if (diskLatency != null) readings.Add("disk response " + Format(diskLatency.Value) + " ms");
            if (temperature != null) readings.Add("GPU " + Format(temperature.Value) + "°C");
            if (readings.Count > 0)
                parts.Add("At the nearby sensor reading: " + string.Join(", ", readings) + ".");

            // Only a literal JSON true counts as a limit; false, null or a string do not.
            var hasLimit =
                root.TryGetProperty("gpuThermalLimit", out var thermalLimit) &&
                thermalLimit.ValueKind == JsonValueKind.True;
            var hasPowerLimit =
                root.TryGetProperty("gpuPowerLimit", out var powerLimit) &&
                powerLimit.ValueKind == JsonValueKind.True;
            var hasPowerBrake =
                root.TryGetProperty("gpuPowerBrake", out var powerBrake) &&
                powerBrake.ValueKind == JsonValueKind.True;
            // The "no limit" sentence needs gpuThermalLimit to be present with any value. A record
            // that never captured limit data says nothing about limits rather than claiming none
            // occurred.
            if (!hasLimit && !hasPowerLimit && !hasPowerBrake &&
                root.TryGetProperty("gpuThermalLimit", out _))
                parts.Add("The capture did not report a GPU thermal, power, or power-brake limit.");

            if (root.TryGetProperty("observations", out var observations) &&
                observations.ValueKind == JsonValueKind.Array)
            {
                // Non-string entries are skipped before taking six, so up to six text observations
                // are kept. Each is flattened to one line and bulleted, and together they form a
                // single section.
                var saved = observations.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Take(6)
                    .Select(x => "- " + (x.GetString() ?? "").Replace('\r', ' ').Replace('\n', ' '))
                    .ToArray();
                if (saved.Length > 0) parts.Add(string.Join("\n", saved));
            }

            // A missing RAM reading leaves ram null, and a lifted comparison with null is false,
            // so it takes the "no single cause" branch. The same 88 percent test picks the
            // matching next-step advice.
            if (ram >= 88)
                parts.Add("The strongest lead in this event is memory or file-loading pressure " +
                          "because RAM was nearly full. That is a correlation, not proof of the cause.");
            else
                parts.Add("The captured hardware readings do not prove one cause. " +
                          "A menu, loading screen, asset load, or frame cap can also lower FPS.");
            parts.Add(ram >= 88
                ? "Safe next check: close the largest unnecessary memory user, keep the Windows page file " +
                  "system-managed, then replay the same scene and compare hitch frequency. " +
                  "Don't raise voltage or disable thermal protection."
                : "Next: repeat the same scene while focused. Compare one setting or background app at a time. " +
                  "Don't raise voltage or disable thermal protection.");
            return string.Join("\n\n", parts);
        }
        catch (JsonException)
        {
            // Malformed JSON gets the same reply as blank input.
            return Answer(null);
        }
    }
}
