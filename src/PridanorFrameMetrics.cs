using System;
using System.Collections.Generic;

namespace SelleLia {
    /// <summary>
    /// Pure frame-time math: mean FPS, 1% low FPS and stutter count.
    ///
    /// A frame counts as a stutter when it exceeds twice the median frame time,
    /// with a minimum boundary of 33.3 ms (30 FPS).
    /// </summary>
    public sealed class PridanorFrameMetrics {
        public int SampleCount { get; private set; }
        public double Fps { get; private set; }
        public double OnePercentLowFps { get; private set; }
        public double MeanFrameTimeMs { get; private set; }
        public int StutterCount { get; private set; }
        public double StutterRatePercent { get; private set; }

        private PridanorFrameMetrics() {
        }

        public static PridanorFrameMetrics Calculate(IEnumerable<double> frameTimesMs) {
            if (frameTimesMs == null) return null;

            var samples = new List<double>();
            double total = 0.0;
            foreach (double frameTime in frameTimesMs) {
                // Reject non-finite / non-positive and anything above 10 s: nothing
                // legitimate remains up there, and the value would poison the mean.
                if (!double.IsFinite(frameTime) || frameTime <= 0.0 || frameTime > 10000.0 ||
                    !double.IsFinite(1000.0 / frameTime)) continue;
                samples.Add(frameTime);
                total += frameTime;
            }
            // When every input is rejected or the input is empty, the result is null rather than
            // zero metrics.
            if (samples.Count == 0) return null;

            samples.Sort();
            int count = samples.Count;
            // The 1% low uses at least one sample and rounds up, e.g. 250 samples gives ceil(2.5)
            // = 3 slowest frames.
            int lowSampleCount = Math.Max(1, (int)Math.Ceiling(count * 0.01));
            double lowTotal = 0.0;
            // The list is sorted ascending, so the last lowSampleCount entries are the slowest
            // frames.
            for (int i = count - lowSampleCount; i < count; i++) lowTotal += samples[i];

            // For an even count this takes the upper of the two middle values. Example: a 10 ms
            // median gives 20 ms, so the 33.3 ms floor applies; a 20 ms median gives 40 ms.
            double stutterThreshold = Math.Max(33.3, samples[count / 2] * 2.0);
            int stutters = 0;
            // Walks down from the slowest frame and stops at the first one not above the
            // threshold, which is valid only because the samples are sorted.
            for (int i = count - 1; i >= 0 && samples[i] > stutterThreshold; i--) stutters++;
            double mean = total / count;

            return new PridanorFrameMetrics {
                SampleCount = count,
                Fps = 1000.0 / mean,
                MeanFrameTimeMs = mean,
                OnePercentLowFps = 1000.0 / (lowTotal / lowSampleCount),
                StutterCount = stutters,
                StutterRatePercent = 100.0 * stutters / count
            };
        }
    }
}
