/*
 * Turns a textual throttle-reason value into a PridanorGpuLimitState with tri-state flags and a
 * readable summary. Decode does all the parsing. Each static helper below calls Decode afresh and
 * returns one field, so a caller that needs several fields should decode once and keep the state.
 * Text that does not parse as a number leaves the state at its defaults: a null mask, null flags
 * and the unavailable summary.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SelleLia
{
    /// <summary>
    /// Decoded view of an NVML clock-throttle-reason bitmask.
    ///
    /// Bit meanings:
    ///   0 GPU_IDLE              1 APPLICATION_CLOCKS_SETTING  2 SW_POWER_CAP
    ///   3 HW_SLOWDOWN           4 SYNC_BOOST                  5 SW_THERMAL_SLOWDOWN
    ///   6 HW_THERMAL_SLOWDOWN   7 HW_POWER_BRAKE              8 DISPLAY_CLOCK_SETTING
    /// </summary>
    internal sealed class PridanorGpuLimitState
    {
        /// <summary>
        /// Null until the input parses, so callers can tell unknown input apart from a zero mask.
        /// </summary>
        public ulong? Mask;
        /// <summary>
        /// Holds the bits outside the nine decoded ones; any nonzero value here turns every unset
        /// flag into null instead of false.
        /// </summary>
        public ulong UnknownMask;
        public bool? ThermalActive;
        public bool? PowerCapActive;
        public bool? PowerBrakeActive;
        public bool? HardwareSlowdownActive;
        public bool? IdleActive;
        public bool? PerformanceLimitActive;
        public string Summary = "GPU limit reasons unavailable";
    }

    internal static class PridanorGpuLimitReasons
    {
        private const ulong KnownMask = 1UL | 2UL | 4UL | 8UL | 16UL | 32UL | 64UL | 128UL | 256UL;
        private const ulong ThermalMask = 32UL | 64UL;
        /// <summary>
        /// Covers power cap, hardware slowdown, both thermal bits and power brake; idle,
        /// application clock, sync boost and display clock do not count as a performance limit.
        /// </summary>
        private const ulong PerformanceMask = 4UL | 8UL | 32UL | 64UL | 128UL;
        /// <summary>
        /// True if any bit of flag is set, even when unknown bits are present; otherwise false only
        /// when there are no unknown bits, else null. Example: mask 0x400 gives UnknownMask 0x400,
        /// so ThermalActive is null rather than false.
        /// </summary>
        private static bool? Flag(ulong mask, ulong flag, ulong unknown) => (mask & flag) != 0 ? true : unknown == 0 ? false : (bool?)null;
        public static PridanorGpuLimitState Decode(string raw)
        {
            var state = new PridanorGpuLimitState();
            // Null input becomes empty text, which matches neither keyword and fails the decimal
            // parse, so it yields the default state.
            string value = (raw ?? "").Trim();
            ulong mask;
            // "None" and "Not Active" mean a zero mask. Anything else must be 0x-prefixed hex or
            // plain decimal digits, because NumberStyles.None rejects signs, spaces and
            // separators.
            if (value.Equals("None", System.StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Not Active", System.StringComparison.OrdinalIgnoreCase)) mask = 0UL;
            else if (value.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
            {
                // For example, "0x24" parses to 36, which sets the power cap and software thermal
                // bits; a bare "0x" or a value wider than 64 bits returns the default state.
                if (!ulong.TryParse(value.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out mask)) return state;
            }
            else if (!ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out mask)) return state;
            state.Mask = mask;
            state.UnknownMask = mask & ~KnownMask;
            state.ThermalActive = Flag(mask, ThermalMask, state.UnknownMask);
            state.PowerCapActive = Flag(mask, 4UL, state.UnknownMask);
            state.PowerBrakeActive = Flag(mask, 128UL, state.UnknownMask);
            state.HardwareSlowdownActive = Flag(mask, 8UL, state.UnknownMask);
            state.IdleActive = Flag(mask, 1UL, state.UnknownMask);
            state.PerformanceLimitActive = Flag(mask, PerformanceMask, state.UnknownMask);
            var reasons = new List<string>();
            if ((mask & 1UL) != 0) reasons.Add("GPU idle");
            if ((mask & 2UL) != 0) reasons.Add("application clock setting");
            if ((mask & 4UL) != 0) reasons.Add("software power cap");
            if ((mask & 8UL) != 0) reasons.Add("hardware slowdown (cause unspecified)");
            if ((mask & 16UL) != 0) reasons.Add("sync boost clock limit");
            if ((mask & 32UL) != 0) reasons.Add("software thermal limit");
            if ((mask & 64UL) != 0) reasons.Add("hardware thermal slowdown");
            if ((mask & 128UL) != 0) reasons.Add("hardware power brake");
            if ((mask & 256UL) != 0) reasons.Add("display clock setting");
            // Unknown bits are reported in hex after the named reasons; for example, mask 0x500
            // yields "display clock setting; unknown reason bits 0x400".
            if (state.UnknownMask != 0) reasons.Add("unknown reason bits 0x" + state.UnknownMask.ToString("X", CultureInfo.InvariantCulture));
            // A zero mask gives the no-active-reason text, which differs from the default text
            // kept for unparseable input.
            state.Summary = reasons.Count == 0 ? "No active GPU limit reason" : string.Join("; ", reasons);
            return state;
        }
        public static bool? ThermalActive(string raw) { return Decode(raw).ThermalActive; }
        public static bool? PowerCapActive(string raw) { return Decode(raw).PowerCapActive; }
        public static bool? PowerBrakeActive(string raw) { return Decode(raw).PowerBrakeActive; }
        public static bool? HasPerformanceLimit(string raw) { return Decode(raw).PerformanceLimitActive; }
        public static string Describe(string raw) { return Decode(raw).Summary; }
    }
}
