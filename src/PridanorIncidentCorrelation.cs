/*
 * Turns CSV lines from performance, network and system-load logs into typed sample points and
 * compares the final 45 seconds before an incident with an earlier baseline of focused performance
 * samples. Analyze keeps only rows for the requested game from the seven days before the incident.
 * It then averages each metric while skipping missing values, and turns threshold crossings into
 * Changes messages. Network and CPU rows from the same final window add their own findings, and a
 * fixed priority order picks a single StrongestLead. AnalyzeFiles feeds Analyze with only the
 * newest lines of each log, which Tail collects. The snapshot and assessment classes are property
 * bags with preset defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SelleLia
{
    internal static class PridanorIncidentCorrelation
    {
        /// <summary>
        /// One focused performance row. NaN marks a column that was absent or did not parse, so Sum
        /// leaves it out instead of averaging it as zero. The three nullable flags stay null when
        /// the row has no limit-reason column, and NewLimit reads null as "not measured".
        /// </summary>
        private sealed class PerformancePoint
        {
            public DateTime At;
            public string Game = "";
            public string Configuration = "";
            public string Capture = "";
            public double Cpu = double.NaN;
            public double RamMb = double.NaN;
            public double Fps = double.NaN;
            public double FrameMs = double.NaN;
            public double Gpu = double.NaN;
            public double Low = double.NaN;
            public double Stutter = double.NaN;
            public double Temperature = double.NaN;
            public bool? ThermalLimit;
            public bool? PowerCap;
            public bool? PowerBrake;
        }

        /// <summary>
        /// One network probe row. A value stays NaN unless it parsed and is finite and nonnegative;
        /// loss must also be at most 100.
        /// </summary>
        private sealed class NetworkPoint
        {
            public DateTime At;
            public string Game = "";
            public double Latency = double.NaN;
            public double Jitter = double.NaN;
            public double Loss = double.NaN;
            public double Gateway = double.NaN;
        }

        /// <summary>
        /// One system-load row: total CPU, plus the busiest sampled process and its CPU share when
        /// those columns exist.
        /// </summary>
        private sealed class SystemPoint
        {
            public DateTime At;
            public double Cpu = double.NaN;
            public double TopCpu = double.NaN;
            public string TopProcess = "";
        }

        /// <summary>
        /// Removes every "ms" and "%" anywhere in the text, trims it, then parses with invariant
        /// culture, so "12.5ms" gives 12.5 and "40%" gives 40. Null becomes an empty string and
        /// fails to parse.
        /// </summary>
        private static bool ParseNumber(string value, out double result)
        {
            return double.TryParse((value ?? "").Replace("ms", "").Replace("%", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// AssumeLocal reads timestamps without an offset as local time, which matches Analyze
        /// converting incidentAt to local time before comparing.
        /// </summary>
        private static bool ParseAt(string value, out DateTime at)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out at);
        }

        private static bool SameGame(string actual, string requested)
        {
            // A blank or "NONE" request matches any row that has a game, but never a "NONE" row.
            // Otherwise the match is case-insensitive and works in either direction, so "Foo" and
            // "Foo Deluxe" match each other; a row with no game is never part of a named one.
            if (string.IsNullOrWhiteSpace(requested) || requested == "NONE") return actual != "NONE";
            return string.Equals(actual, requested, StringComparison.OrdinalIgnoreCase)
                || actual.IndexOf(requested, StringComparison.OrdinalIgnoreCase) >= 0
                || !string.IsNullOrWhiteSpace(actual) && requested.IndexOf(actual, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reads time from column 0, game from column 1, CPU, RAM, FPS, frame time and GPU from
        /// columns 2 to 6, and requires column 9 to be FOCUSED. Columns 10, 11 and 15 to 18 are
        /// optional and read only when the row is long enough.
        /// </summary>
        private static PerformancePoint Performance(string line)
        {
            var parts = (line ?? "").Split(',');
            DateTime at;
            // Short rows, unfocused rows and rows with an unparsable timestamp give null, and
            // Analyze drops them.
            if (parts.Length < 10 || !parts[9].Equals("FOCUSED", StringComparison.OrdinalIgnoreCase) || !ParseAt(parts[0], out at)) return null;
            var p = new PerformancePoint { At = at, Game = parts[1] };
            double value;
            if (ParseNumber(parts[2], out value)) p.Cpu = value;
            if (ParseNumber(parts[3], out value)) p.RamMb = value;
            if (ParseNumber(parts[4], out value)) p.Fps = value;
            if (ParseNumber(parts[5], out value)) p.FrameMs = value;
            if (ParseNumber(parts[6], out value)) p.Gpu = value;
            if (parts.Length > 10) p.Configuration = parts[10];
            if (parts.Length > 11) p.Capture = parts[11];
            if (parts.Length > 15 && ParseNumber(parts[15], out value)) p.Low = value;
            if (parts.Length > 16 && ParseNumber(parts[16], out value)) p.Stutter = value;
            if (parts.Length > 17 && ParseNumber(parts[17], out value)) p.Temperature = value;
            // The limit flags are set only when column 18 exists; otherwise they keep their null
            // "unknown" state.
            if (parts.Length > 18)
            {
                var state = PridanorGpuLimitReasons.Decode(parts[18]);
                p.ThermalLimit = state.ThermalActive;
                p.PowerCap = state.PowerCapActive;
                p.PowerBrake = state.PowerBrakeActive;
            }
            return p;
        }

        /// <summary>
        /// The split stops at 12 pieces, so anything after the eleventh comma stays in the last
        /// piece. At least 11 pieces are needed; game is column 6 and the four metrics are columns
        /// 7 to 10.
        /// </summary>
        private static NetworkPoint Network(string line)
        {
            var parts = (line ?? "").Split(new[] { ',' }, 12);
            DateTime at;
            if (parts.Length < 11 || !ParseAt(parts[0], out at)) return null;
            var p = new NetworkPoint { At = at, Game = parts.Length > 6 ? parts[6] : "" };
            double value;
            if (parts.Length > 7 && ParseNumber(parts[7], out value) && FiniteNonnegative(value)) p.Latency = value;
            if (parts.Length > 8 && ParseNumber(parts[8], out value) && FiniteNonnegative(value)) p.Jitter = value;
            // Loss is a percentage, so a value above 100 is rejected and stays NaN.
            if (parts.Length > 9 && ParseNumber(parts[9], out value) && FiniteNonnegative(value) && value <= 100) p.Loss = value;
            if (parts.Length > 10 && ParseNumber(parts[10], out value) && FiniteNonnegative(value)) p.Gateway = value;
            return p;
        }

        /// <summary>
        /// The split stops at 5 pieces, so column 4 holds the rest of the line. Only time and total
        /// CPU are required; column 3 is the top process name, and column 2 is not read.
        /// </summary>
        private static SystemPoint SystemLoad(string line)
        {
            var parts = (line ?? "").Split(new[] { ',' }, 5);
            DateTime at;
            if (parts.Length < 2 || !ParseAt(parts[0], out at)) return null;
            var p = new SystemPoint { At = at, TopProcess = parts.Length > 3 ? parts[3] : "" };
            double value;
            if (ParseNumber(parts[1], out value)) p.Cpu = value;
            if (parts.Length > 4 && ParseNumber(parts[4], out value)) p.TopCpu = value;
            return p;
        }

        /// <summary>
        /// Keeps a running sum and a separate count of usable values per metric, so each average
        /// covers only the samples that had that value. V gives NaN when the count is zero; for
        /// example, a sum of 180 over 3 values gives 60.
        /// </summary>
        private sealed class Aggregate
        {
            public int Count;
            public double Cpu, Ram, Fps, Frame, Gpu, Low, Stutter, Temperature;
            public int CpuN, RamN, FpsN, FrameN, GpuN, LowN, StutterN, TemperatureN;
            public int Thermal;
            public double V(double sum, int count) { return count == 0 ? double.NaN : sum / count; }
        }

        /// <summary>
        /// Single pass over the points. Count includes every point, even those with no usable
        /// metrics.
        /// </summary>
        private static Aggregate Sum(IEnumerable<PerformancePoint> points)
        {
            var a = new Aggregate();
            foreach (var p in points)
            {
                a.Count++;
                Add(p.Cpu, ref a.Cpu, ref a.CpuN);
                Add(p.RamMb, ref a.Ram, ref a.RamN);
                Add(p.Fps, ref a.Fps, ref a.FpsN);
                Add(p.FrameMs, ref a.Frame, ref a.FrameN);
                Add(p.Gpu, ref a.Gpu, ref a.GpuN);
                Add(p.Low, ref a.Low, ref a.LowN);
                Add(p.Stutter, ref a.Stutter, ref a.StutterN);
                Add(p.Temperature, ref a.Temperature, ref a.TemperatureN);
                if (p.ThermalLimit == true) a.Thermal++;
            }
            return a;
        }

        private static bool FiniteNonnegative(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0; }

        /// <summary>
        /// A limit counts as new only if at least five baseline samples reported the flag, none of
        /// them reported it as true, and at least one final sample did. Eight false baseline flags
        /// plus one true final flag give true. Only three reported baseline flags give false,
        /// whatever the final window shows.
        /// </summary>
        private static bool NewLimit(List<PerformancePoint> baseline, List<PerformancePoint> final, Func<PerformancePoint, bool?> selector)
        {
            return baseline.Count(p => selector(p) != null) >= 5
                && !baseline.Any(p => selector(p) == true)
                && final.Any(p => selector(p) == true);
        }

        /// <summary>
        /// NaN and infinite values are skipped, so neither the sum nor the count changes for them.
        /// </summary>
        private static void Add(double value, ref double sum, ref int count)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            sum += value; count++;
        }

        /// <summary>
        /// One decimal with invariant culture, so 59.96 becomes "60.0" whatever the machine locale.
        /// </summary>
        private static string N(double value, string unit = "")
        {
            return value.ToString("0.0", CultureInfo.InvariantCulture) + unit;
        }

        /// <summary>
        /// Percentage change relative to the size of before; 60 to 48 gives -20. It gives NaN when
        /// either side is NaN or before is within .001 of zero, which keeps the division away from
        /// near-zero bases.
        /// </summary>
        private static double Change(double before, double after)
        {
            return !double.IsNaN(before) && !double.IsNaN(after) && Math.Abs(before) >= .001 ? ((after - before) * 100.0) / Math.Abs(before) : double.NaN;
        }

        public static PridanorIncidentCorrelationResult Analyze(IEnumerable<string> performanceLines, IEnumerable<string> networkLines, IEnumerable<string> systemLines, DateTime incidentAt, string game)
        {
            var r = new PridanorIncidentCorrelationResult();
            // A DateTime of Unspecified kind is treated as UTC by ToLocalTime, and a Local one is
            // unchanged.
            incidentAt = incidentAt.ToLocalTime();
            // Sorting by time puts the newest samples last, which the TakeLast calls below rely
            // on.
            var perf = (performanceLines ?? new string[0]).Select(Performance).Where(p => p != null && SameGame(p.Game, game) && p.At <= incidentAt && p.At >= incidentAt.AddDays(-7)).OrderBy(p => p.At).ToList();
            var finalPoints = perf.Where(p => p.At >= incidentAt.AddSeconds(-45)).ToList();
            // For an incident at 12:00:00, the final window is 11:59:15 to 12:00:00 and the
            // baseline is 11:45:00 up to before 11:58:45. Samples in the 30 seconds between them
            // belong to neither window. Only the newest 120 baseline samples are kept.
            var baseline = perf.Where(p => p.At < incidentAt.AddSeconds(-75) && p.At >= incidentAt.AddMinutes(-15)).TakeLast(120).ToList();
            // Fallback when the 15-minute window has too few samples: the newest 60 samples from
            // more than 75 seconds earlier, reaching back as far as the seven-day filter allows.
            if (baseline.Count < 5) baseline = perf.Where(p => p.At < incidentAt.AddSeconds(-75)).TakeLast(60).ToList();
            r.BaselineSamples = baseline.Count; r.IncidentSamples = finalPoints.Count;
            // Returns with Comparable false and Confidence still "INSUFFICIENT".
            if (baseline.Count < 5 || finalPoints.Count < 3)
            {
                r.Boundaries.Add("Pridanor needs at least five earlier focused samples and three samples in the final 45 seconds before it can compare the incident.");
                return r;
            }

            r.Comparable = true;
            r.Confidence = baseline.Count >= 10 && finalPoints.Count >= 5 ? "SUPPORTED" : "LIMITED";
            var before = Sum(baseline); var after = Sum(finalPoints);
            double fpsBefore = before.V(before.Fps, before.FpsN), fpsAfter = after.V(after.Fps, after.FpsN), fpsDrop = Change(fpsBefore, fpsAfter);
            double lowBefore = before.V(before.Low, before.LowN), lowAfter = after.V(after.Low, after.LowN), lowDrop = Change(lowBefore, lowAfter);
            double stutterBefore = before.V(before.Stutter, before.StutterN), stutterAfter = after.V(after.Stutter, after.StutterN);
            double tempBefore = before.V(before.Temperature, before.TemperatureN), tempAfter = after.V(after.Temperature, after.TemperatureN);
            // Frame pacing counts as worse on an FPS drop of 15% or more, a 1% low drop of 20% or
            // more, or a stutter average of at least max(3, before + 2). Stutter going from 0.5 to
            // 3 qualifies; going from 4 to 5.5 does not, because it needs 6.
            bool frame = (!double.IsNaN(fpsDrop) && fpsDrop <= -15) || (!double.IsNaN(lowDrop) && lowDrop <= -20) || (!double.IsNaN(stutterAfter) && !double.IsNaN(stutterBefore) && stutterAfter >= Math.Max(3, stutterBefore + 2));
            // Reports moves of at least 10% in either direction, increases included, so a Change
            // can appear even when frame is false.
            if (!double.IsNaN(fpsDrop) && Math.Abs(fpsDrop) >= 10) r.Changes.Add("Average FPS moved from " + N(fpsBefore) + " to " + N(fpsAfter) + " (" + N(fpsDrop, "%") + ").");
            if (!double.IsNaN(lowDrop) && Math.Abs(lowDrop) >= 12) r.Changes.Add("1% low moved from " + N(lowBefore) + " to " + N(lowAfter) + " (" + N(lowDrop, "%") + ").");
            if (!double.IsNaN(stutterAfter) && !double.IsNaN(stutterBefore) && stutterAfter >= stutterBefore + 1) r.Changes.Add("Stutter count rose from " + N(stutterBefore) + " to " + N(stutterAfter) + " per recorded sample window; this legacy field is a count, not a percentage.");
            bool thermalLimit = NewLimit(baseline, finalPoints, p => p.ThermalLimit);
            bool powerCap = NewLimit(baseline, finalPoints, p => p.PowerCap);
            bool powerBrake = NewLimit(baseline, finalPoints, p => p.PowerBrake);
            if (thermalLimit) r.Changes.Add("A GPU thermal-limit flag appeared in the final window after measured baseline samples reported no thermal limit.");
            if (powerCap) r.Changes.Add("A GPU software power-cap flag appeared; this identifies the configured power ceiling, not a thermal limit.");
            if (powerBrake) r.Changes.Add("A GPU hardware power-brake flag appeared; this is separate from a thermal-limit flag and does not identify a failed power supply.");
            if (!double.IsNaN(tempAfter) && !double.IsNaN(tempBefore) && tempAfter >= tempBefore + 8) r.Changes.Add("GPU temperature rose from " + N(tempBefore) + " C to " + N(tempAfter) + " C.");
            double ramBefore = before.V(before.Ram, before.RamN), ramAfter = after.V(after.Ram, after.RamN);
            // Both conditions must hold: going from 4000 to 4500 MB adds 500 MB but only 12.5%, so
            // it is not reported.
            if (!double.IsNaN(ramBefore) && !double.IsNaN(ramAfter) && ramAfter >= ramBefore + 500 && Change(ramBefore, ramAfter) >= 15) r.Changes.Add("The game working set rose from " + N(ramBefore) + " MB to " + N(ramAfter) + " MB.");
            // Picks the most frequent usable value in each window. GroupBy keeps first-seen order
            // and OrderByDescending is stable, so on a tie the value seen earliest wins.
            string baselineConfiguration = baseline.Select(p => p.Configuration).Where(value => !string.IsNullOrWhiteSpace(value) && value != "UNKNOWN").GroupBy(value => value).OrderByDescending(group => group.Count()).Select(group => group.Key).FirstOrDefault();
            string finalConfiguration = finalPoints.Select(p => p.Configuration).Where(value => !string.IsNullOrWhiteSpace(value) && value != "UNKNOWN").GroupBy(value => value).OrderByDescending(group => group.Count()).Select(group => group.Key).FirstOrDefault();
            // Compared only when both windows have a value, and the comparison ignores case.
            bool configChanged = !string.IsNullOrWhiteSpace(baselineConfiguration) && !string.IsNullOrWhiteSpace(finalConfiguration) && !string.Equals(baselineConfiguration, finalConfiguration, StringComparison.OrdinalIgnoreCase);
            // Unlike configuration, capture keeps "UNKNOWN" as a real value.
            string baselineCapture = baseline.Select(p => p.Capture).Where(value => !string.IsNullOrWhiteSpace(value)).GroupBy(value => value).OrderByDescending(group => group.Count()).Select(group => group.Key).FirstOrDefault();
            string finalCapture = finalPoints.Select(p => p.Capture).Where(value => !string.IsNullOrWhiteSpace(value)).GroupBy(value => value).OrderByDescending(group => group.Count()).Select(group => group.Key).FirstOrDefault();
            bool captureChanged = !string.IsNullOrWhiteSpace(baselineCapture) && !string.IsNullOrWhiteSpace(finalCapture) && !string.Equals(baselineCapture, finalCapture, StringComparison.OrdinalIgnoreCase);
            if (configChanged) r.Changes.Add("The hardware/settings fingerprint changed between the baseline and final window.");
            if (captureChanged) r.Changes.Add("Capture state changed from " + baselineCapture + " to " + finalCapture + " between the baseline and final window.");

            // Network rows are limited to the final 45 seconds and kept when they match the game
            // or were recorded with game "NONE".
            var network = (networkLines ?? new string[0]).Select(Network).Where(p => p != null && p.At <= incidentAt && p.At >= incidentAt.AddSeconds(-45) && (SameGame(p.Game, game) || p.Game == "NONE")).ToList();
            // Needs at least two rows that each cross some threshold: loss of 3 or more, jitter of
            // 20 or more, or latency of 100 or more.
            bool netProblem = network.Count >= 2 && network.Count(p => (!double.IsNaN(p.Loss) && p.Loss >= 3) || (!double.IsNaN(p.Jitter) && p.Jitter >= 20) || (!double.IsNaN(p.Latency) && p.Latency >= 100)) >= 2;
            var gatewaySamples = network.Where(p => FiniteNonnegative(p.Gateway)).ToList();
            // The gateway counts as stable only with at least two valid gateway readings, all
            // below 25.
            bool gatewayStable = gatewaySamples.Count >= 2 && gatewaySamples.All(p => p.Gateway < 25);
            if (netProblem) r.Changes.Add(gatewayStable ? "Internet-path loss, jitter, or latency was elevated while the gateway remained comparatively stable." : "Network loss, jitter, or latency was elevated in the final window.");
            // Takes the single system row with the highest total CPU in the final 45 seconds; rows
            // whose CPU did not parse sort after all numbers.
            var topLoad = (systemLines ?? new string[0]).Select(SystemLoad).Where(p => p != null && p.At <= incidentAt && p.At >= incidentAt.AddSeconds(-45)).OrderByDescending(p => p.Cpu).FirstOrDefault();
            bool systemLoad = topLoad != null && !double.IsNaN(topLoad.Cpu) && topLoad.Cpu >= 92;
            if (systemLoad) r.Changes.Add("Total CPU reached " + N(topLoad.Cpu, "%") + (string.IsNullOrWhiteSpace(topLoad.TopProcess) ? "" : "; the largest sampled process was " + topLoad.TopProcess + " at " + N(topLoad.TopCpu, "%")) + ".");

            // Only the first matching lead is used, in this order: thermal limit, power brake,
            // power cap, network, CPU spike, capture change with worse frame pacing, configuration
            // change, worse frame pacing alone, then a fallback.
            if (thermalLimit) r.StrongestLead = "A GPU thermal-limit flag aligned with the incident; compare cooling and clock behavior under the same load before attributing the incident to heat.";
            else if (powerBrake) r.StrongestLead = "A GPU limit flag (hardware power brake) aligned with the incident; inspect power delivery evidence without assuming that the power supply failed.";
            else if (powerCap) r.StrongestLead = "A GPU limit flag (software power cap) aligned with the incident; it marks the configured power ceiling and does not establish overheating or hardware failure.";
            else if (netProblem) r.StrongestLead = gatewayStable ? "The outside Internet path was unstable while the local gateway was steadier." : "Measured network instability aligned with the incident.";
            else if (systemLoad) r.StrongestLead = "A system-wide CPU spike aligned with the incident window.";
            else if (captureChanged && frame) r.StrongestLead = "Capture state changed while frame pacing deteriorated; an otherwise identical capture-off/capture-on retest can confirm or weaken that lead.";
            else if (configChanged) r.StrongestLead = "The system or game configuration changed before the incident, so the comparison is not controlled.";
            else if (frame) r.StrongestLead = "Frame pacing deteriorated before the incident, but the retained data does not identify one responsible component.";
            else r.StrongestLead = "The retained measurements did not show a large qualifying change before the incident.";
            // These two boundaries are added on every comparable result.
            r.Boundaries.Add("These values changed in the same time window; they do not prove that one caused the crash or hitch.");
            r.Boundaries.Add("Pridanor compares only focused retained samples and does not infer missing sensor values.");
            if (configChanged || captureChanged) r.Boundaries.Add("A configuration or capture change is a confounder until the same workload is repeated with only that one variable changed.");
            if (netProblem && gatewayStable) r.Boundaries.Add("A general Internet probe does not directly measure the private game server.");
            return r;
        }

        /// <summary>
        /// Streams the file and keeps only the last limit lines in a queue, so at most limit lines
        /// are held at once. A missing file gives an empty sequence.
        /// </summary>
        private static IEnumerable<string> Tail(string path, int limit)
        {
            if (!File.Exists(path)) return new string[0];
            var q = new Queue<string>(limit);
            foreach (string line in File.ReadLines(path))
            {
                if (q.Count == limit) q.Dequeue();
                q.Enqueue(line);
            }
            return q.ToArray();
        }

        /// <summary>
        /// Reads fixed file names in dataDirectory, taking the newest 20000 performance lines and
        /// the newest 5000 network and system lines each. Rows older than those tails are never
        /// seen, even when they fall inside the seven-day window.
        /// </summary>
        public static PridanorIncidentCorrelationResult AnalyzeFiles(string dataDirectory, DateTime incidentAt, string game)
        {
            return Analyze(Tail(Path.Combine(dataDirectory, "performance.csv"), 20000), Tail(Path.Combine(dataDirectory, "network.csv"), 5000), Tail(Path.Combine(dataDirectory, "system-load.csv"), 5000), incidentAt, game);
        }
    }

    /// <summary>
    /// Numeric fields start at -1, and text fields start at "N/A", "NONE" or learning messages
    /// until assigned.
    /// </summary>
    internal sealed class PridanorLagSnapshot
    {
        public string ActiveGame { get; set; } = "NONE";
        public string State { get; set; } = "LEARNING";
        public string Cause { get; set; } = "Pridanor is still collecting evidence.";
        public string Recommendation { get; set; } = "Keep Pridanor open while the problem is happening.";
        public string Confidence { get; set; } = "LEARNING";
        public double InternetLatencyMs { get; set; } = -1;
        public double InternetJitterMs { get; set; } = -1;
        public double InternetLossPct { get; set; } = -1;
        public double GatewayLatencyMs { get; set; } = -1;
        public double GatewayJitterMs { get; set; } = -1;
        public double GatewayLossPct { get; set; } = -1;
        public double StutterRatePct { get; set; } = -1;
        public string Fps { get; set; } = "N/A";
        public string OnePercentLow { get; set; } = "N/A";
        public string Cpu { get; set; } = "N/A";
        public string Gpu { get; set; } = "N/A";
    }

    /// <summary>
    /// Defaults describe a still-learning assessment with an empty answer.
    /// </summary>
    internal sealed class PridanorLagAssessment
    {
        public string Category { get; set; } = "learning";
        public string Verdict { get; set; } = "Pridanor needs more evidence.";
        public string Confidence { get; set; } = "LEARNING";
        public string Answer { get; set; } = "";
    }

    /// <summary>
    /// The outcome of comparing an incident window with its focused baseline. Comparable stays false,
    /// and only Boundaries are filled, while there are too few samples to compare.
    /// </summary>
    internal sealed class PridanorIncidentCorrelationResult
    {
        public bool Comparable { get; set; }
        /// <summary>
        /// Stays "INSUFFICIENT" unless Analyze finds enough samples; it then becomes "SUPPORTED" or
        /// "LIMITED".
        /// </summary>
        public string Confidence { get; set; } = "INSUFFICIENT";
        public int BaselineSamples { get; set; }
        public int IncidentSamples { get; set; }
        /// <summary>
        /// Messages appear in the order Analyze checks them: frame metrics, limit flags,
        /// temperature, RAM, configuration, capture, network, CPU.
        /// </summary>
        public List<string> Changes { get; } = new List<string>();
        public List<string> Boundaries { get; } = new List<string>();
        /// <summary>
        /// Left empty when the result is not comparable.
        /// </summary>
        public string StrongestLead { get; set; } = "";
    }
}
