using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelleLia;

/// <summary>
/// Answers one typed question: the router picks the intent, the deterministic local rules answer
/// what they can from the live readings and saved incidents, and only what no rule answers goes to
/// the cloud model, whose reply passes the output guard.
/// </summary>
internal sealed class PridanorAssistant
{
    private readonly Func<PridanorTelemetrySnapshot> snapshot;
    private readonly Func<PridanorLagSnapshot> lag;
    private readonly Func<string> incidents;
    private readonly PridanorModelRuntime model = new();

    public PridanorAssistant(Func<PridanorTelemetrySnapshot> snapshot, Func<PridanorLagSnapshot> lag, Func<string> incidents)
    {
        this.snapshot = snapshot;
        this.lag = lag;
        this.incidents = incidents;
    }

    /// <summary>
    /// Returns the answer as the bridge serves it: intent, tool, answer and presentation.
    /// </summary>
    public string Ask(string question, List<Dictionary<string, string>> conversation)
    {
        conversation ??= new List<Dictionary<string, string>>();
        var live = snapshot();
        question = PridanorFocusedAnswer.ResolveFollowUp(question, conversation);
        var intent = PridanorAssistantRouter.Intent(question, live.ActiveGame);
        var tool = PridanorAssistantRouter.Tool(intent);
        string confidence = "", scope = "live telemetry";
        var answer = PridanorFocusedAnswer.Concept(question);
        if (answer != null) scope = "Pridanor definitions";
        else
        {
            switch (intent)
            {
                case "saved-performance":
                    scope = "saved event";
                    var id = Regex.Match(question.ToLowerInvariant(), @"\bperformance event\s+([a-f0-9]{32})\b").Groups[1].Value;
                    answer = PridanorPerformanceEventAnswer.Answer(SavedIncident(id));
                    break;
                case "app":
                case "app-refresh":
                    scope = "app knowledge";
                    answer = PridanorAppFeatureKnowledge.Answer(question);
                    break;
                case "math":
                    scope = "calculation";
                    if (PridanorCalculator.TryCalculate(question, out var expression, out var result)) answer = expression + " = " + result;
                    break;
                case "performance":
                    scope = "live telemetry and saved events";
                    answer = PridanorFocusedAnswer.Performance(question, live, incidents());
                    break;
                case "network":
                    answer = PridanorFocusedAnswer.Network(question, live);
                    break;
                case "live-lag":
                    var lagAssessment = PridanorLagDiagnosis.Assess(lag());
                    answer = lagAssessment.Answer;
                    confidence = lagAssessment.Confidence;
                    break;
                case "crash":
                    scope = "crash report and live telemetry";
                    var crash = PridanorCrashDiagnosis.Assess(new PridanorCrashCase { Report = question, Gpu = live.GpuName, GpuDriver = live.GpuDriver });
                    answer = crash.ToEvidence();
                    confidence = crash.Confidence;
                    break;
                case "full-review":
                case "hardware":
                case "tuning":
                case "driver":
                case "unsafe-action":
                    live.Normalize();
                    var assessment = PridanorPcEvidenceReasoner.Assess(live.ToEvidenceCase(intent, question));
                    // An unsafe request is answered by the reasoner only when it declines it.
                    if (assessment.Applicable && (intent != "unsafe-action" || assessment.Confidence == "DECLINED"))
                    { answer = PridanorFocusedAnswer.Assessment(assessment); confidence = assessment.Confidence; }
                    else if (intent == "unsafe-action") answer = Refusal(intent);
                    break;
                case "specialist-limit":
                    answer = Refusal(intent);
                    break;
                case "general-current":
                case "game-current":
                    scope = "cloud research";
                    answer = Research(question, intent == "game-current" ? live.ActiveGame : null);
                    break;
                default:
                    if (intent.EndsWith("-diagnostic", StringComparison.Ordinal)) answer = PridanorFocusedAnswer.Component(question, intent, live);
                    break;
            }
        }
        if (answer == null)
        {
            scope = "cloud AI";
            answer = Cloud(question, intent, conversation, live);
        }
        var presentation = PridanorAssistantPresenter.Build(intent, confidence, scope);
        return JsonSerializer.Serialize(new
        {
            intent, tool, answer,
            presentation = new
            {
                headline = presentation.Headline, diagnostic = presentation.Diagnostic,
                confidenceLabel = presentation.ConfidenceLabel, evidenceLabel = presentation.EvidenceLabel,
                nextSteps = presentation.NextSteps.Select(step => new { title = step.Title, detail = step.Detail })
            }
        });
    }

    private string? SavedIncident(string id)
    {
        if (id.Length == 0) return null;
        try
        {
            using var document = JsonDocument.Parse(incidents());
            foreach (var item in document.RootElement.GetProperty("incidents").EnumerateArray())
                if (item.TryGetProperty("id", out var value) && value.GetString() == id) return item.GetRawText();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
        return null;
    }

    /// <summary>
    /// Requests that selleLia must not carry out or judge get one plain answer that says who can
    /// help, and nothing goes to the cloud.
    /// </summary>
    private static string Refusal(string intent) => intent == "unsafe-action"
        ? "Pridanor won't make broad destructive changes such as deleting or removing everything at once. Name the one device, driver or file that is causing a problem and what happened; the device or PC maker's support can help with a supervised clean-up."
        : "This needs a qualified professional (a doctor, lawyer or subject expert) rather than Pridanor, which only has this PC's measurements to go on.";

    private static string Research(string question, string? activeGame)
    {
        var report = PridanorGeneralResearch.Search(question);
        if (!report.ok) return report.status + ": " + (report.evidence.Length > 0 ? report.evidence : "no sources were returned.");
        // Game research keeps only the sources that the research policy ties to the active game.
        var sources = activeGame == null ? report.sources
            : report.sources.Where(s => PridanorGameResearchPolicy.MatchesActiveGame(activeGame, s.title, s.summary, s.source, s.url)).ToList();
        if (sources.Count == 0) return "NO VERIFIED SOURCES: none of the research sources were about " + (activeGame is null or "NONE" ? "an active game" : activeGame) + ".";
        var text = new StringBuilder(report.evidence).Append("\n\nSources:");
        foreach (var source in sources)
            text.Append("\n- ").Append(source.title).Append(" (").Append(source.source).Append(source.published.Length > 0 ? ", " + source.published : "").Append(") ").Append(source.url);
        return text.ToString();
    }

    private string Cloud(string question, string intent, List<Dictionary<string, string>> conversation, PridanorTelemetrySnapshot live)
    {
        const string confidence = "LIMITED", scope = "cloud AI";
        live.Normalize();
        var evidence = live.ToEvidenceCase(intent, question).Evidence;
        var knowledge = PridanorPcKnowledgeCatalog.Evidence(question, evidence, out _);
        if (knowledge.Length > 0) evidence += "\n\n" + knowledge;
        var messages = new List<Dictionary<string, string>>
        {
            new() { ["role"] = "system", ["content"] = PridanorDiagnosticPolicy.Instructions(intent, confidence, scope) + "\n\n" + PridanorDiagnosticPolicy.EvidenceEnvelope(intent, confidence, scope, evidence) }
        };
        messages.AddRange(conversation.Where(m => m.TryGetValue("role", out var role) && role is "user" or "assistant" && m.ContainsKey("content")));
        messages.Add(new() { ["role"] = "user", ["content"] = question });
        try
        {
            var reply = PridanorModelOutputGuard.CleanFinalAnswer(model.ChatDetailed(messages, PridanorDiagnosticPolicy.AnswerTokenBudget(intent), 0.2).Answer);
            var prior = conversation.Where(m => m.TryGetValue("role", out var role) && role == "assistant" && m.ContainsKey("content")).Select(m => m["content"]);
            if (reply.Length == 0 || PridanorModelOutputGuard.IsRepetitive(reply) || PridanorModelOutputGuard.CopiesPriorAnswer(reply, prior))
                return "The cloud answer repeated itself or an earlier reply, so Pridanor withheld it. Please ask again in other words.";
            return reply;
        }
        catch (Exception ex)
        {
            // The cloud's refusals (not signed in, no subscription, no gateway) are written for users.
            return ex.Message;
        }
    }
}
