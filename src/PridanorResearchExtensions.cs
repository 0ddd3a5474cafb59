/*
 * Holds two research helpers: a relevance filter that checks search hits against the active game,
 * and a search wrapper that turns the cloud client's JSON reply into a PridanorResearchReport with
 * answer text and attributed sources. Search does not let exceptions escape; any failure is folded
 * into the report's status and evidence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SelleLia {
    internal static class PridanorGameResearchPolicy {
        /// <summary>
        /// An empty, whitespace-only or NONE game rejects every hit. For two spellings of one
        /// specific title, a hit must mention the title (dots optional) and a gaming word. Any
        /// other game accepts every hit without checking the text.
        /// </summary>
        public static bool MatchesActiveGame(string activeGame, string title, string summary, string source, string url) {
            string active = (activeGame ?? "").Trim();
            if (string.IsNullOrWhiteSpace(active) || string.Equals(active, "NONE", StringComparison.OrdinalIgnoreCase)) return false;
            // Null parts concatenate as empty strings, so building the combined text cannot throw.
            string text = (title + " " + summary + " " + source + " " + url).ToLowerInvariant();
            if (string.Equals(active, "REPO", StringComparison.OrdinalIgnoreCase) || string.Equals(active, "R.E.P.O.", StringComparison.OrdinalIgnoreCase)) {
                // Dots between letters are optional, so both spellings match; the word boundaries
                // stop the name matching inside longer words.
                bool repo = Regex.IsMatch(text, @"\br\.?e\.?p\.?o\.?\b", RegexOptions.IgnoreCase);
                bool gaming = Regex.IsMatch(text, @"\b(game|gaming|steam|horror|monster|co-op|coop|multiplayer|gameplay|player|fps|patch notes?)\b", RegexOptions.IgnoreCase);
                return repo && gaming;
            }
            return true;
        }
    }

    internal sealed class PridanorResearchSource {
        public string title { get; set; } = "";
        public string summary { get; set; } = "";
        public string source { get; set; } = "";
        public string published { get; set; } = "";
        public string url { get; set; } = "";
        public string trust { get; set; } = "INDEXED";
    }

    /// <summary>
    /// The defaults describe a search that never ran: not ok, UNAVAILABLE and no sources.
    /// </summary>
    internal sealed class PridanorResearchReport {
        public bool ok = false;
        public string status = "UNAVAILABLE";
        public string evidence = "";
        public List<PridanorResearchSource> sources = new();
    }

    internal static class PridanorGeneralResearch {
        private static string Clean(string value, int maximum) {
            // Tags are replaced with spaces before entity decoding, so "<b>a</b>b" becomes "a b"
            // rather than "ab"; whitespace runs then collapse to one space.
            string text = System.Net.WebUtility.HtmlDecode(Regex.Replace(value ?? "", "<[^>]+>", " "));
            text = Regex.Replace(text, @"\s+", " ").Trim();
            // Longer text is cut at maximum characters, trimmed and given an ellipsis, so the
            // result can be one character longer than maximum.
            return text.Length <= maximum ? text : text[..maximum].Trim() + "…";
        }
        /// <summary>
        /// Matches child element names case-insensitively on the local name, ignoring namespaces,
        /// and returns empty when no match exists.
        /// </summary>
        private static string Node(XElement item, string name) => item.Elements().FirstOrDefault(element => string.Equals(element.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
        /// <summary>
        /// The label depends only on the host suffix, and .gov or .mil is checked before .edu.
        /// </summary>
        private static string TrustFor(Uri uri) {
            string host = uri.Host.ToLowerInvariant();
            if (host.EndsWith(".gov") || host.EndsWith(".mil")) return "GOVERNMENT SOURCE";
            if (host.EndsWith(".edu")) return "EDUCATIONAL SOURCE";
            return "INDEXED WEB SOURCE";
        }
        public static PridanorResearchReport Search(string question, int limit = 8) {
            var report = new PridanorResearchReport();
            try {
                // The reply must be a JSON object with a string "answer"; if it is missing,
                // GetProperty throws and the catch below records the failure.
                string raw = PridanorCloudClient.Instance.Research(question, "game-research", null, true);
                using var document = JsonDocument.Parse(raw);
                var root = document.RootElement;
                report.evidence = root.GetProperty("answer").GetString() ?? "";
                if (root.TryGetProperty("records", out var records)) {
                    // The limit is clamped to 1–10, so a limit of 0 still reads one record and a
                    // limit of 25 reads ten.
                    foreach (var row in records.EnumerateArray().Take(Math.Max(1, Math.Min(10, limit)))) {
                        // Missing or non-string fields become empty strings instead of throwing.
                        string Read(string key) => row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
                        report.sources.Add(new PridanorResearchSource {
                            title = Read("title"),
                            summary = Read("summary"),
                            source = Read("source"),
                            published = Read("published"),
                            url = Read("url"),
                            trust = "OPENAI WEB SEARCH · ATTRIBUTED SOURCE"
                        });
                    }
                }
                // Success requires at least one record; an answer with no records still reports NO
                // VERIFIED SOURCES.
                report.ok = report.sources.Count > 0;
                report.status = report.ok ? "SOURCED RESULTS" : "NO VERIFIED SOURCES";
            } catch (Exception ex) { report.status = "RESEARCH UNAVAILABLE"; report.evidence = ex.Message; }
            // On failure, evidence holds the exception message, so callers can show why research
            // was unavailable.
            return report;
        }
    }
}
