/*
 * Turns a user's question, a telemetry snapshot and an optional JSON list of saved incidents into
 * a plain-language answer about game performance, network delay or a single component. Questions
 * are normalized for common misspellings and then classified with regex predicates. A bare
 * follow-up such as "why?" can be expanded with the previous user turn. Performance sends
 * past-tense and hitch-cause questions to the saved-incident search first and falls back to live
 * evidence built by snapshot.Normalize and ToEvidenceCase. When the evidence reasoner says its
 * result applies, Assessment condenses it into at most three sentences.
 */
namespace SelleLia;

using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

internal static class PridanorFocusedAnswer
{
    /// <summary>
    /// A null text is treated as empty, and every match ignores case, so no pattern in this class
    /// has to account for capitalization.
    /// </summary>
    private static bool Has(string text, string pattern) => Regex.IsMatch(text ?? "", pattern, RegexOptions.IgnoreCase);

    /// <summary>
    /// Formats with at most one decimal place and the invariant culture, so 16.66 becomes "16.7"
    /// and 60.0 becomes "60" whatever the machine's locale is.
    /// </summary>
    private static string N(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    public static string NormalizeQuestion(string question)
    {
        var normalized = (question ?? "").Trim();
        // The replacement works on whole words only, so "fos" and "framerate" become "FPS" but
        // words that merely contain them are left alone. Later checks use a case-insensitive
        // \bfps\b, so the uppercase result still matches.
        normalized = Regex.Replace(normalized, @"\b(?:fos|fops|framerate)\b", "FPS", RegexOptions.IgnoreCase);
        // Maps a few misspellings, for example "perfomance", to "performance" so that the
        // performance keyword checks elsewhere still match.
        normalized = Regex.Replace(normalized, @"\b(?:performancne|performanc[e]?e|perfomance|perfromance)\b", "performance", RegexOptions.IgnoreCase);
        return normalized;
    }
    /// <summary>
    /// Returns true for explicit whole-system wording, or for a specs request that names no single
    /// component. "What are my specs" returns true, and "gpu specs" returns false.
    /// </summary>
    public static bool WantsInventory(string question) =>
        Has(question, @"\b(?:hardware inventory|hardware (?:is )?installed|all (?:my |the )?(?:hardware|components)|full (?:pc |hardware |system )?(?:review|breakdown)|review everything)\b") ||
        (Has(question, @"\b(?:specs?|specifications)\b") && !Has(question, @"\b(?:gpu|cpu|ram|memory|motherboard|storage|display)\b"));
    public static bool WantsExplanation(string question) =>
        Has(question, @"\b(?:why|fix|improve|boost|slow|bad|drop\w*|stutter\w*|hitch\w*|bottleneck|limiting|throttl\w*|problem|issue|cause\w*)\b|\bwhat (?:should|can) i do\b|\blow (?:fps|frames?|performance)\b");
    public static bool IsHistorical(string question) =>
        Has(question, @"\b(?:did|was|were|earlier|previous|last|recent|recorded|saved|happened|yesterday|recap|summary|session|after playing|after i played)\b" +
                      @"|\b(?:i(?:'ve| have)|we(?:'ve| have)|have) been\b.{0,65}\b(?:hitch\w*|stutter\w*|performance|lag\w*)\b" +
                      @"|\bkeep (?:having|getting|seeing)\b.{0,45}\b(?:hitch\w*|stutter\w*|drops?|lag)\b" +
                      @"|\bhow many\b.{0,35}\b(?:hitch\w*|stutter\w*)\b");
    /// <summary>
    /// Returns a fixed definition only for generic "what is", "define" or "explain" questions. It
    /// returns null for anything else so that the caller can answer from live data.
    /// </summary>
    public static string? Concept(string question)
    {
        var normalized = NormalizeQuestion(question);
        // "What is my fps" returns null because of "my", and "how is fps" returns null because it
        // does not begin with a definition phrase.
        if (Has(normalized, @"\b(?:my|mine|current|right now|this pc|fix|cause\w*|drop\w*|hitch\w*|stutter\w*)\b") || !Has(normalized, @"^(?:what (?:is|are|does)|define|explain)\b")) return null;
        // The checks run in order and the first match wins. "What is the 1% low fps" therefore
        // gets the 1% low text, not the FPS text.
        if (Has(normalized, @"\b1% low\b|\bone percent low\b")) return "The 1% low describes the slowest portion of the game's frames. A value much lower than average FPS suggests uneven delivery that can feel like stuttering; it doesn't identify the cause on its own.";
        // The quoted numbers are 1000 ms divided by the rate: 1000/60 ≈ 16.7 and 1000/144 ≈ 6.9.
        if (Has(normalized, @"\b(?:frametime|frame time)\b")) return "Frame time is how long one frame takes. Lower, steadier times usually feel smoother: 60 FPS corresponds to about 16.7 ms per frame, while 144 FPS is about 6.9 ms.";
        if (Has(normalized, @"\bfps\b")) return "FPS means frames per second—how many frames the game produces each second. Higher FPS can feel more responsive, but steady frame delivery matters too; a high average can still hide hitches.";
        if (Has(normalized, @"\bthermal throttling\b")) return "Thermal throttling is when a component reduces its speed to stay within its temperature limit. A hot reading alone doesn't prove it; a thermal-limit signal is stronger evidence.";
        if (Has(normalized, @"\bram\b")) return "RAM is your PC's short-term working memory for running games and apps. It is different from drive storage and GPU video memory. High usage alone doesn't mean the RAM is faulty.";
        if (Has(normalized, @"\bgpu\b")) return "The GPU is the graphics processor. It draws game frames and handles other parallel work. High GPU usage is often normal during gaming, not proof of a problem.";
        if (Has(normalized, @"\bcpu\b")) return "The CPU is the main processor. It handles game logic, app instructions and background work. One busy game thread can limit FPS even when total CPU usage looks moderate.";
        return null;
    }

    /// <summary>
    /// Expands a bare follow-up such as "why?" or "fix it" with the most recent user message, so
    /// that later keyword checks can see which topic the follow-up refers to.
    /// </summary>
    public static string ResolveFollowUp(string question, System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, string>>? conversation)
    {
        var normalized = NormalizeQuestion(question);
        // The pattern is anchored to the whole question. "why is that?" matches, while "why is my
        // fps low" does not and is returned only normalized.
        if (!Has(normalized, @"^\s*(?:why(?: is that)?|what (?:should|can|could) I do(?: next)?|how (?:do I|can I|could I|to) (?:fix|improve|reduce|stop) (?:it|that)|(?:fix|improve|reduce|stop) (?:it|that)|what caused (?:it|that)|and now|what about now|is that (?:good|bad|normal)|tell me more)[?!.\s]*$")) return normalized;
        // A null conversation is treated as empty. Only entries whose role is "user" and that have
        // a content key are considered, and the last such entry is taken.
        var previous = (conversation ?? System.Linq.Enumerable.Empty<System.Collections.Generic.Dictionary<string, string>>())
            .Where(x => x.TryGetValue("role", out var role) && role == "user" && x.ContainsKey("content"))
            .Select(x => x["content"])
            .LastOrDefault();
        if (string.IsNullOrWhiteSpace(previous)) return normalized;
        previous = NormalizeQuestion(previous!);
        // No expansion happens if the earlier message is over 500 characters or has no performance
        // or hardware keyword. For example, "why?" after "my framerate is low" becomes "why?
        // (Follow-up about: my FPS is low)".
        if (previous.Length > 500 || !Has(previous, @"\b(?:fps|performance|hitch\w*|stutter\w*|latency|ping|temperature|ram|gpu|cpu|memory)\b")) return normalized;
        return normalized + " (Follow-up about: " + previous + ")";
    }

    /// <summary>
    /// Returns "" rather than null for a non-object element, a missing property or a non-string
    /// value. Callers can therefore compare the result directly with literals.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private static double? Number(JsonElement element, string name)
    {
        // Missing, non-numeric, non-finite and negative values all become null. A comparison such
        // as ">= 85d" against null is false, so such values never count toward a threshold.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number) || number < 0) return null;
        return number;
    }

    /// <summary>
    /// Carriage returns and line feeds become spaces, the remaining control characters from 0x00 to
    /// 0x1F are removed, and the result is trimmed. A null value gives "".
    /// </summary>
    private static string CleanLabel(string value) => Regex.Replace((value ?? "").Replace('\r', ' ').Replace('\n', ' '), @"[\x00-\x1f]", "").Trim();

    /// <summary>
    /// True when ActiveGame is null, empty, "NONE", "No active game" or "DESKTOP" (the whole value,
    /// ignoring case), or when the focus state is exactly "NO ACTIVE GAME".
    /// </summary>
    private static bool NoGame(PridanorTelemetrySnapshot snapshot) =>
        Has(snapshot.ActiveGame, @"^(?:NONE|No active game|DESKTOP)?$") || snapshot.FocusState == "NO ACTIVE GAME";

    /// <summary>
    /// Searches the saved incidents for one matching the question. When required is true the window
    /// is 86400 s (24 h); otherwise it is 300 s (5 min). Returns null when nothing usable is found,
    /// so callers can fall back.
    /// </summary>
    private static string? Saved(string question, PridanorTelemetrySnapshot snapshot, string? json, bool required)
    {
        try
        {
            // A blank input is parsed as "{}", which has no incidents array and so returns null.
            // Malformed JSON throws JsonException, which is caught below and also gives null.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("incidents", out var incidents) || incidents.ValueKind != JsonValueKind.Array) return null;
            // Finds the first saved game name of 3 to 160 characters that appears in the question.
            // Regex.Escape makes symbols in the name match literally. The lookarounds work even
            // when the name starts or ends with a non-word character, where \b would fail.
            var detectedGame = incidents.EnumerateArray()
                .Select(row => CleanLabel(Text(row, "game")))
                .FirstOrDefault(game => game.Length >= 3 && game.Length <= 160 && Has(question, @"(?<!\w)" + Regex.Escape(game) + @"(?!\w)"));
            var sessionQuestion = Has(question, @"\b(?:recap|summary|session|yesterday|after playing|after i played)\b");
            var selected = new System.Collections.Generic.List<(JsonElement item, DateTimeOffset when)>();
            // Only the first 200 array entries are examined.
            foreach (var item in incidents.EnumerateArray().Take(200))
            {
                // A timestamp without an offset is taken as UTC. An unparseable timestamp skips
                // the entry.
                if (!DateTimeOffset.TryParse(Text(item, "createdAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)) continue;
                // Age is measured from the snapshot's capture time, and future-dated entries
                // (negative age) are skipped. An entry 600 s old passes the 24-hour window but
                // fails the 5-minute one.
                var age = (snapshot.CapturedAtUtc - when.UtcDateTime).TotalSeconds;
                if (age < 0 || age > (required ? 86400 : 300)) continue;
                var game = CleanLabel(Text(item, "game"));
                // A game named in the question takes priority. Without one, an entry must match
                // the active game, unless this is a session question or no game is active, in
                // which case any game passes.
                if (!string.IsNullOrEmpty(detectedGame))
                {
                    if (!string.Equals(game, detectedGame, StringComparison.OrdinalIgnoreCase)) continue;
                }
                else if (!sessionQuestion && !NoGame(snapshot) && !string.Equals(game, snapshot.ActiveGame, StringComparison.OrdinalIgnoreCase)) continue;
                if (Text(item, "focus") != "FOCUSED") continue;
                var incidentKind = Text(item, "kind");
                if (incidentKind != "FrameTimeSpike" && incidentKind != "SustainedFpsDrop" && incidentKind != "GpuLimit") continue;
                selected.Add((item, when));
            }
            // The list is sorted newest first. The newest entry's game then narrows the list to
            // that single game.
            selected = selected.OrderByDescending(x => x.when).ToList();
            if (selected.Count == 0) return null;
            var selectedGame = CleanLabel(Text(selected[0].item, "game"));
            selected = selected.Where(x => string.Equals(CleanLabel(Text(x.item, "game")), selectedGame, StringComparison.OrdinalIgnoreCase)).ToList();
            // Hitch words keep only FrameTimeSpike entries, and drop words keep only
            // SustainedFpsDrop entries, but only if such entries exist. Where preserves order, so
            // selected[0] is still the newest remaining entry.
            if (Has(question, @"\b(?:hitch\w*|stutter\w*)\b") && selected.Any(x => Text(x.item, "kind") == "FrameTimeSpike"))
                selected = selected.Where(x => Text(x.item, "kind") == "FrameTimeSpike").ToList();
            else if (Has(question, @"\b(?:drop\w*|fell)\b") && selected.Any(x => Text(x.item, "kind") == "SustainedFpsDrop"))
                selected = selected.Where(x => Text(x.item, "kind") == "SustainedFpsDrop").ToList();
            var selectedIncident = selected[0];
            var selectedKind = Text(selectedIncident.item, "kind");
            if (!selectedIncident.item.TryGetProperty("measurement", out var measurement) || measurement.ValueKind != JsonValueKind.Object) return null;
            string? result = null;
            var baseline = Number(measurement, "baselineFps");
            var current = Number(measurement, "currentFps");
            var frameTime = Number(measurement, "frameTimeMs");
            // Comparisons on null values are false, so a missing baseline leaves result null. For
            // example, a baseline of 144 and a current value of 58 give "FPS fell from about 144
            // to 58".
            if (selectedKind == "SustainedFpsDrop" && baseline > 0 && baseline <= 2000 && current <= 2000 && current.HasValue) result = "FPS fell from about " + N(baseline.Value) + " to " + N(current.Value);
            if (selectedKind == "FrameTimeSpike" && frameTime > 0 && frameTime <= 10000) result = "one frame took " + N(frameTime.Value) + " ms—a noticeable hitch";
            if (selectedKind == "GpuLimit") result = "a GPU clock-limit event was recorded";
            // If the newest entry's measurement is unusable, the whole search returns null, even
            // when older entries might be valid.
            if (result is null) return null;
            // The time is shown in the machine's local time zone, using invariant-culture month
            // names.
            var summary = "Pridanor recorded this in " + selectedGame + " at " + selectedIncident.when.ToLocalTime().ToString("MMM d, h:mm:ss tt", CultureInfo.InvariantCulture) + ": " + result + ". This is a saved reading, not your current FPS.";
            // The count is the size of the list after the game and kind filters have been applied,
            // not the size of the raw array.
            if (Has(question, @"\bhow many\b") && selectedKind == "FrameTimeSpike") summary = "There are " + selected.Count + " saved hitch events for " + selectedGame + " in the returned recent history (up to 24 hours). Similar events are grouped, so this isn't a count of every slow frame.\n\n" + summary;
            if (WantsExplanation(question) || Has(question, @"\bcause\b"))
            {
                var cause = "";
                // The first string observation is used as the cause text. Text longer than 650
                // characters is replaced with a pointer to where the details are shown.
                if (selectedIncident.item.TryGetProperty("observations", out var causeItems) && causeItems.ValueKind == JsonValueKind.Array)
                    cause = causeItems.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => CleanLabel(x.GetString())).FirstOrDefault() ?? "";
                if (cause.Length > 650) cause = "The recorded context is available in Game Health → Performance Watch.";
                // Aggregate the saved events without implying that nearby symptoms prove causation.
                var memoryPressureCount = selected.Count(x => Number(x.item, "ramPercent") >= 85d);
                var hardPageCount = selected.Count(x => Number(x.item, "hardPageReadsPerSecond") >= 100d);
                var storageLatencyCount = selected.Count(x => Number(x.item, "diskLatencyMs") >= 40d);
                summary += "\n\n" + (cause.Length > 0 ? cause + " " : "") + "The cause isn't proven by nearby readings alone.";
                if (selected.Count >= 2 && memoryPressureCount >= 2 && hardPageCount >= 2)
                {
                    summary += " Across these saved events, high memory use and bursts of Windows hard-page reads repeated near multiple hitches. Memory or file-loading pressure is the strongest recorded lead, but the counters do not prove which process or file caused it.";
                }
                else if (storageLatencyCount >= 2)
                {
                    summary += " Storage delay repeated near multiple saved hitches, making competing or delayed storage work the strongest recorded lead—not a proven cause.";
                }
                // The advice follows whichever lead applied above. With neither lead, a generic
                // replay-and-compare step is given.
                if (Has(question, @"\b(?:fix|do|improve|stop|help)\b"))
                {
                    if (selected.Count >= 2 && memoryPressureCount >= 2 && hardPageCount >= 2)
                        summary += " Close the largest unnecessary memory user, leave the Windows page file system-managed, replay the same area, and compare whether both hitch frequency and hard-page reads fall.";
                    else if (storageLatencyCount >= 2)
                        summary += " Storage delay repeated near multiple saved hitches. Close competing downloads or recording writes, replay the same area, and compare the next storage-latency and frametime records.";
                    else summary += " Repeat the same scene with nonessential background work paused, and compare the new record.";
                }
            }
            return summary;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The checks run in a fixed order: historical questions, then hitch-cause questions against
    /// recent saves, then game and focus state, then fresh FPS, direct metrics, and finally the
    /// general answer.
    /// </summary>
    public static string Performance(string question, PridanorTelemetrySnapshot snapshot, string? incidents)
    {
        question = NormalizeQuestion(question);
        // Normalize runs before Saved or NoGame read any snapshot field.
        snapshot.Normalize();
        // Historical questions use the 24-hour window and never fall back to live readings.
        if (IsHistorical(question))
        {
            var saved = Saved(question, snapshot, incidents, true);
            if (saved != null) return saved;
            return "I don't have a matching saved performance event from the last 24 hours. That doesn't rule out a hitch. Keep the game focused while Pridanor records; new events appear in Game Health → Performance Watch.";
        }
        // Hitch-cause questions try the 5-minute window before the active-game check, so a recent
        // save is reported even when no game is running.
        if (WantsExplanation(question) && Has(question, @"\b(?:hitch\w*|stutter\w*)\b"))
        {
            var exact = Saved(question, snapshot, incidents, false);
            if (exact != null) return exact;
        }
        if (NoGame(snapshot)) return "No game is active, so I don't have live game FPS to report. Start your game and keep it focused; Pridanor will measure it automatically. You can still ask about a recent saved hitch.";
        if (!string.Equals(snapshot.FocusState, "FOCUSED", StringComparison.OrdinalIgnoreCase))
            return "Pridanor isn't using this game's FPS to judge performance while it is unfocused or settling after a switch. Return to the game and let the focused readings settle.";
        var evidence = snapshot.ToEvidenceCase("performance", question);
        // !(Fps > 0) rejects null, zero, negative and NaN readings in one test.
        if (!(evidence.Fps > 0))
            return "I don't have a fresh FPS reading yet, so I can't judge the game's performance. Keep it focused and check the tracking status in Game Health; an old or missing reading isn't a current slowdown.";

        // A direct metric question is answered alone only when it does not also ask why.
        if (!WantsExplanation(question) && Has(question, @"\b1% low\b|\bone percent low\b"))
        {
            if (!evidence.OnePercentLow.HasValue) return "I don't have a fresh 1% low reading yet.";
            return "Your 1% low is " + N(evidence.OnePercentLow.Value) + " FPS—the average for the slowest 1% of frames in this window.";
        }
        if (!WantsExplanation(question) && Has(question, @"\b(?:frametime|frame time)\b"))
        {
            if (!evidence.FrameTimeMs.HasValue) return "I don't have a fresh measured frame time yet.";
            return "Your measured frame time is " + N(evidence.FrameTimeMs.Value) + " ms in this window.";
        }
        // Fps is known to be non-null here because of the check above.
        var answer = "Pridanor is measuring about " + N(evidence.Fps!.Value) + " FPS in " + snapshot.ActiveGame + ".";
        var asksCause = WantsExplanation(question);
        // Uneven pacing is flagged when the 1% low falls below 75% of the average. With 100 FPS, a
        // low of 70 is flagged and a low of 80 is not.
        if (evidence.OnePercentLow is double low && Has(question, @"\b(?:performance|smooth\w*|consistent|consistency|low|stutter\w*|hitch\w*)\b"))
        {
            answer += " The slowest 1% of frames average " + N(low) + " FPS" + (low < evidence.Fps * 0.75 ? ", showing uneven frame pacing in this window." : ".");
        }
        if (asksCause)
        {
            // For drop and hitch cause questions, a recent saved incident takes precedence over
            // the evidence reasoner.
            if (Has(question, @"\b(?:drop\w*|hitch\w*|stutter\w*)\b") && Saved(question, snapshot, incidents, false) is { } exactSaved) return answer + "\n\n" + exactSaved;
            var assessment = PridanorPcEvidenceReasoner.Assess(evidence);
            // If the reasoner's result does not apply, a recent save is used; if there is none, a
            // generic comparison message is given.
            if (assessment.Applicable) answer += "\n\n" + Assessment(assessment); else
            {
                var saved = Saved(question, snapshot, incidents, false);
                answer += "\n\n" + (saved ?? "These readings don't identify the cause of a slowdown. A focused before-and-after comparison is needed before blaming a component.");
            }
        }
        else if (Has(question, @"\b(?:good|bad|normal|enough|should|expected)\b"))
        {
            answer += " Whether that's enough depends on your FPS target and game settings; Pridanor doesn't have a target configured.";
        }
        return answer;
    }

    /// <summary>
    /// A null or non-applicable result gives a fixed fallback. Otherwise the answer is the verdict,
    /// plus the first fact and the first next check when they exist.
    /// </summary>
    public static string Assessment(PridanorPcEvidenceAssessment result)
    {
        if (result is null || !result.Applicable) return "The available readings don't identify a cause yet.";
        var lines = new System.Collections.Generic.List<string> { result.Verdict };
        if (result.Facts.Count > 0) lines.Add(result.Facts[0]);
        if (result.NextChecks.Count > 0) lines.Add(result.NextChecks[0]);
        return string.Join(" ", lines);
    }

    /// <summary>
    /// Historical questions are declined before any reading is taken, so current probe values are
    /// never presented as past causes.
    /// </summary>
    public static string Network(string question, PridanorTelemetrySnapshot snapshot)
    {
        if (IsHistorical(question))
            return "Current network probes can't establish what caused an earlier lag event. Give the event's time so its saved network and frame records can be compared; I won't substitute current readings.";
        snapshot.Normalize();
        var evidence = snapshot.ToEvidenceCase("network", question);
        // Direct jitter and packet-loss questions are answered with that single figure, or with a
        // missing-reading message.
        if (Has(question, @"\bjitter\b") && !WantsExplanation(question))
        {
            if (!evidence.InternetJitterMs.HasValue) return "I don't have a fresh delay-variation reading yet.";
            return "Internet-probe delay variation is " + N(evidence.InternetJitterMs.Value) + " ms. This isn't a direct game-server measurement.";
        }
        if (Has(question, @"\b(?:packet loss|lost data)\b") && !WantsExplanation(question))
        {
            if (!evidence.InternetLossPercent.HasValue) return "I don't have a fresh packet-loss reading yet.";
            return "The Internet probe shows " + N(evidence.InternetLossPercent.Value) + "% lost replies in its recent window. This isn't a measurement of every game packet.";
        }
        if (!evidence.InternetLatencyMs.HasValue)
            return "I don't have a fresh Internet-delay reading yet. Low download activity doesn't prove low latency; check the live probes in Network.";
        var answer = "The Internet probe is responding in " + N(evidence.InternetLatencyMs.Value) + " ms. That is not your game's server ping.";
        // A plain delay question gets only the latency. Lag and cause questions get the extra
        // context below.
        if (!WantsExplanation(question) && !Has(question, @"\blag\w*\b")) return answer;
        // Loss above 1% takes priority over jitter above 20 ms, and only one of the two is
        // mentioned. The "no substantial loss" line requires both readings to be present.
        if (evidence.InternetLossPercent > 1)
            answer += " It also shows " + N(evidence.InternetLossPercent.Value) + "% lost replies, which can contribute to connection lag.";
        else if (evidence.InternetJitterMs > 20)
            answer += " Delay variation is " + N(evidence.InternetJitterMs.Value) + " ms, which can contribute to inconsistent response.";
        else if (evidence.InternetLossPercent.HasValue && evidence.InternetJitterMs.HasValue)
            answer += " No substantial probe loss or delay variation is present in this window; that doesn't rule out the game's route or a rendering hitch.";
        if (evidence.GatewayLossPercent > 1)
            answer += " The router probe also loses replies, so the local link is worth checking first.";
        // A slow-frame note is added only when the game is focused, FPS is live and the stutter
        // rate is above 3%.
        if (snapshot.FocusState == "FOCUSED" && evidence.Fps > 0 && evidence.StutterRatePercent > 3)
            answer += " Focused rendering also has slow-frame spikes; a game/system hitch may be occurring alongside network activity.";
        if (WantsExplanation(question)) answer += " Compare the router and Internet readings while the problem occurs, with nonessential transfers paused.";
        return answer;
    }

    /// <summary>
    /// Returns null when the intent is not recognized and the reasoner's result does not apply, so
    /// callers must handle null.
    /// </summary>
    public static string? Component(string question, string intent, PridanorTelemetrySnapshot snapshot)
    {
        snapshot.Normalize();
        var evidence = snapshot.ToEvidenceCase(intent, question);
        // For intents other than CPU, GPU and memory, value stays null and nothing is returned, so
        // control falls through to the checks below.
        if (!WantsExplanation(question) && Has(question, @"\b(?:use|used|usage|load|percent)\b"))
        {
            var value = intent == "cpu-diagnostic" ? evidence.CpuPercent : intent == "gpu-diagnostic" ? evidence.GpuPercent : intent == "memory-diagnostic" ? evidence.RamPercent : (double?)null;
            var name = intent == "cpu-diagnostic" ? "CPU" : intent == "gpu-diagnostic" ? "GPU" : "RAM";
            if (intent == "cpu-diagnostic" || intent == "gpu-diagnostic" || intent == "memory-diagnostic")
                return value.HasValue ? "Your " + name + " use is " + N(value.Value) + "%." : "I don't have a fresh " + name + " usage reading.";
        }
        var asksTemperature = Has(question, @"\b(?:temp\w*|hot|heat|overheat\w*|throttl\w*)\b");
        if (intent == "cpu-diagnostic" && asksTemperature)
            return "Pridanor doesn't have a CPU temperature or CPU thermal-limit sensor here, so I can't confirm CPU overheating or throttling. GPU temperature is not CPU temperature. Record the CPU's temperature and effective clock during the problem before changing settings.";
        if (intent == "gpu-diagnostic" && asksTemperature)
        {
            var temperature = evidence.GpuTemperatureC.HasValue ? "Your GPU is at " + N(evidence.GpuTemperatureC.Value) + "°C." : "I don't have a fresh GPU temperature reading.";
            if (!WantsExplanation(question) && !Has(question, @"\b(?:too hot|overheat\w*|heat problem|throttl\w*)\b")) return temperature;
            // The three states of the nullable flag each produce a different sentence: true,
            // false, or unavailable (null).
            var status = evidence.GpuThermalLimitActive == true ? " Its thermal-limit flag is active, which supports GPU thermal throttling. Check airflow and fan operation at stock settings." :
                evidence.GpuThermalLimitActive == false ? " No GPU thermal-limit flag is active in this reading; temperature alone doesn't prove the cause of a hitch." : " The thermal-limit flag is unavailable, so I can't confirm throttling.";
            return temperature + status;
        }

        // The reasoner runs for every intent that reaches this point. Its answer takes precedence
        // over the intent-specific text below.
        var assessment = PridanorPcEvidenceReasoner.Assess(evidence);
        if (assessment.Applicable) return Assessment(assessment);
        if (intent == "memory-diagnostic")
            return (evidence.RamPercent.HasValue ? "RAM use is " + N(evidence.RamPercent.Value) + "%. " : "") + "Usage alone doesn't show defective RAM. If you are seeing crashes or memory errors, preserve the exact error or memory-test result so we can distinguish a faulty module from ordinary memory pressure.";
        if (intent == "cpu-diagnostic")
            return (evidence.CpuPercent.HasValue ? "CPU use is " + N(evidence.CpuPercent.Value) + "%. " : "") + "Total usage doesn't identify a failing CPU or a saturated game thread. Compare the same game scene with one nonessential background app closed before changing hardware.";
        if (intent == "gpu-diagnostic")
            return (evidence.GpuPercent.HasValue ? "GPU use is " + N(evidence.GpuPercent.Value) + "%. " : "") + "That doesn't by itself explain a graphics fault. Does the problem show as a hitch, visual artifacts, or a driver reset? That determines the useful next check.";
        if (intent == "bios-diagnostic")
            return "A BIOS update is not the first fix for an unexplained slowdown. First identify the exact PC or motherboard and the symptom; update only if its manufacturer's release notes address that issue, following its power and recovery instructions.";
        if (intent == "storage-diagnostic")
            return "A slow transfer alone doesn't prove a failing drive. Check the affected drive's free space and exact health/error result first. Back up important data before running repair or stress tests if errors are reported.";
        return null;
    }
}
