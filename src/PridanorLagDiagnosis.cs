/*
 * Turns a lag snapshot into a user-facing assessment. The snapshot's State text is matched against
 * keywords in a fixed priority order to choose a category, verdict and explanation. The measured
 * values are then formatted into a bulleted block, and a next-step hint is picked. Missing
 * Internet and gateway latency samples override the next-check text and force LEARNING confidence.
 * The returned Answer joins verdict, meaning, measurements and next checks in that order.
 */
using System;
using System.Globalization;

namespace SelleLia
{
    internal static class PridanorLagDiagnosis
    {
        /// <summary>
        /// Negative values mean the sample has not been collected, so they print as "not ready"
        /// instead of a number. Otherwise the value gets one decimal in invariant culture, e.g.
        /// 12.345 becomes "12.3 ms", or 0.5 with "%" becomes "0.5%".
        /// </summary>
        private static string Metric(double value, string suffix = " ms")
        {
            return value < 0 ? "not ready" : value.ToString("0.0", CultureInfo.InvariantCulture) + suffix;
        }

        /// <summary>
        /// Case-insensitive substring test; a null value is treated as empty, so it never matches a
        /// token.
        /// </summary>
        private static bool Has(string value, string token)
        {
            return (value ?? "").IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static PridanorLagAssessment Assess(PridanorLagSnapshot snapshot)
        {
            // A null snapshot is replaced by an empty one so the rest of the method can read its
            // fields without null checks.
            snapshot = snapshot ?? new PridanorLagSnapshot();
            // A missing State falls back to LEARNING, which contains none of the tokens tested
            // below, so the learning defaults set next stay in place.
            string state = (snapshot.State ?? "LEARNING").Trim();
            string category = "learning";
            string verdict = "Pridanor needs more evidence before deciding what caused the lag.";
            string meaning = "The router, Internet path, and frame-time samples are not ready yet.";
            // Blank values and the placeholders "NONE" and "No active game", compared
            // case-insensitively, all count as no game.
            bool hasApplication = !string.IsNullOrWhiteSpace(snapshot.ActiveGame)
                && !string.Equals(snapshot.ActiveGame, "NONE", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(snapshot.ActiveGame, "No active game", StringComparison.OrdinalIgnoreCase);
            // Either latency being non-negative is enough; negative values follow the same
            // not-collected convention that Metric prints as "not ready".
            bool hasNetwork = snapshot.InternetLatencyMs >= 0 || snapshot.GatewayLatencyMs >= 0;

            // Order decides ties: a state containing MIXED is mixed even if it also names another
            // cause, and LOCAL NETWORK is checked before INTERNET. GOOD counts only when a network
            // sample exists; otherwise the learning defaults remain.
            if (Has(state, "MIXED")) {
                category = "mixed";
                verdict = "Pridanor detected both connection lag and a PC/game rendering hitch.";
                meaning = "Network instability and rendered-frame stutters happened together, so this was not a single-cause event.";
            } else if (Has(state, "LOCAL NETWORK")) {
                category = "local-network";
                verdict = "The lag is coming from this PC's connection to the router or local network.";
                meaning = "The gateway path was already unstable before traffic reached the wider Internet. That points to Wi-Fi, Ethernet, the router, or local congestion—not the game server.";
            } else if (Has(state, "INTERNET")) {
                category = "internet";
                verdict = "The lag is on the Internet path beyond the router.";
                meaning = "The router path is steadier than the outside Internet probe. That points to the ISP, routing, VPN, or connection congestion; it does not prove the game server is at fault.";
            } else if (Has(state, "HARDWARE") || Has(state, "FRAME STUTTER") || Has(state, "GAME / FRAME")) {
                category = "pc-hitch";
                verdict = "This looks like a PC or game-rendering hitch, not Internet lag.";
                meaning = "Rendered frames are stuttering while the measured network path is stable. Pridanor can separate the hitch from network lag, but one sample cannot prove whether the exact cause is the game engine, a driver, a background task, or hardware pressure.";
            } else if (Has(state, "GOOD") && hasNetwork) {
                // With a game running, a stable picture leaves the game server or its route as the
                // remaining suspect; without one the result is simply clear.
                category = hasApplication ? "server-or-game-route" : "clear";
                verdict = "Pridanor is not detecting local-network, Internet-path, or rendered-frame lag right now.";
                meaning = hasApplication
                    ? "If the game still feels delayed while these measurements remain stable, the game server or the route specific to that server becomes the leading remaining possibility. Pridanor labels that as likely—not proven—because the current probe is not the game's private server telemetry."
                    : "The measured connection and rendered-frame evidence are stable, and no active game is available for a server-side comparison.";
            }

            string application = hasApplication ? snapshot.ActiveGame : "No active game detected";
            string measurements =
                "- Game: " + application + "\n" +
                "- Internet path: " + Metric(snapshot.InternetLatencyMs) + " latency, " + Metric(snapshot.InternetJitterMs) + " jitter, " + Metric(snapshot.InternetLossPct, "%") + " loss\n" +
                "- Router path: " + Metric(snapshot.GatewayLatencyMs) + " latency, " + Metric(snapshot.GatewayJitterMs) + " jitter, " + Metric(snapshot.GatewayLossPct, "%") + " loss\n" +
                "- Rendering: " + (snapshot.Fps ?? "N/A") + " FPS, " + (snapshot.OnePercentLow ?? "N/A") + " 1% low, " + Metric(snapshot.StutterRatePct, "%") + " stutter rate\n" +
                "- System load: CPU " + (snapshot.Cpu ?? "N/A") + ", GPU " + (snapshot.Gpu ?? "N/A");

            // The two overrides below never both fire, because server-or-game-route is only chosen
            // when hasNetwork is true.
            string nextChecks = string.IsNullOrWhiteSpace(snapshot.Recommendation)
                ? "Keep Pridanor open while the problem is happening, then ask again."
                : snapshot.Recommendation.Trim();
            if (!hasNetwork) {
                nextChecks = "Keep Pridanor open for about 15 seconds while the network monitor collects successful router and Internet-path samples, then ask again.";
            }
            if (category == "server-or-game-route") {
                nextChecks = "Keep Pridanor open until the delay happens, then ask again. Compare another match or game region and check the game's official service status. If only that server or region lags while Pridanor continues to show a stable router, Internet path, and frame time, the server-side explanation becomes stronger.";
            }

            // Without network samples, confidence is LEARNING regardless of the snapshot; a blank
            // supplied confidence becomes LIMITED.
            string confidence = !hasNetwork ? "LEARNING" : string.IsNullOrWhiteSpace(snapshot.Confidence) ? "LIMITED" : snapshot.Confidence.Trim();
            return new PridanorLagAssessment {
                Category = category,
                Verdict = verdict,
                Confidence = confidence,
                Answer = verdict + " " + meaning + "\n\n" + measurements + "\n\n" + nextChecks
            };
        }
    }
}
