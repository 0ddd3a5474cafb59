/*
 * Holds a PC evidence case whose optional measurements use null for a metric that was not
 * captured. Alongside it is an assessment that renders its verdict, facts, next checks and
 * confidence as a plain-text block. The assessment starts from insufficient-evidence defaults, so
 * an instance marked applicable but never filled still renders a cautious message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelleLia
{
    internal sealed class PridanorPcEvidenceCase
    {
        public string Intent = "";
        public string Question = "";
        public string Evidence = "";
        public bool Structured;
        public double? CpuPercent;
        public double? HottestCpuThreadPercent;
        public double? GpuPercent;
        public double? RamPercent;
        public double? VramPercent;
        public double? GpuTemperatureC;
        public bool? GpuThermalLimitActive;
        public double? Fps;
        public double? FrameTimeMs;
        public double? OnePercentLow;
        public double? StutterRatePercent;
        public double? InternetLatencyMs;
        public double? InternetJitterMs;
        public double? InternetLossPercent;
        public double? GatewayLatencyMs;
        public double? GatewayJitterMs;
        public double? GatewayLossPercent;
        public double? StorageFreePercent;
        public bool? StorageHealthPassed;
        public DateTime? CapturedAtUtc;
        public string FocusState = "UNKNOWN";
    }

    internal sealed class PridanorPcEvidenceAssessment
    {
        public bool Applicable;
        /// <summary>
        /// Returns an empty string unless Applicable is set. Otherwise it shows at most five facts
        /// and three next checks, with a fallback line when either list is empty.
        /// </summary>
        public string ToEvidence()
        {
            if (!Applicable) return "";
            string facts = Facts.Count == 0 ? "- No decisive measurement was supplied." : "- " + string.Join("\n- ", Facts.Take(5));
            string checks = NextChecks.Count == 0 ? "- Capture the problem while Pridanor is open, then ask again." : "- " + string.Join("\n- ", NextChecks.Take(3));
            return Verdict + " " + Meaning + "\n\nRelevant Pridanor measurements:\n" + facts +
                "\n\nRecommended actions:\n" + checks +
                "\n\nConfidence: " + Confidence;
        }
        public string Family = "unclassified";
        public string Confidence = "INSUFFICIENT";
        public string Verdict = "Pridanor does not have enough measured evidence to identify a cause.";
        public string Meaning = "The available measurements do not support a reliable component-level conclusion.";
        /// <summary>
        /// Both lists are readonly references, so callers add entries to them rather than replacing
        /// them.
        /// </summary>
        public readonly List<string> Facts = new List<string>();
        public readonly List<string> NextChecks = new List<string>();
    }
}
