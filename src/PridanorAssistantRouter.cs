using System.Linq;
using System.Text.RegularExpressions;

namespace SelleLia;

/// <summary>
/// Chooses the most specific Pridanor tool before provider/web knowledge is consulted.
/// Keeping this deterministic makes PC diagnosis behavior testable and prevents a generic model from
/// guessing from incomplete facts when current Pridanor evidence is available.
/// </summary>
internal static class PridanorAssistantRouter
{
    /// <summary>
    /// Rules run in order and the first match wins, so moving a check changes routing. For example,
    /// "my gpu crashed" returns "crash" because the crash check runs before the component checks.
    /// </summary>
    public static string Intent(string question, string activeGame)
    {
        // Every pattern below assumes lower-case text; the calculator call further down gets the
        // raw question instead.
        var p = PridanorFocusedAnswer.NormalizeQuestion(question).ToLowerInvariant();

        // Locally constructed action references and app UI terms must stay on their deterministic local
        // paths. A past-performance request uses the saved performance contract (not a live telemetry
        // refresh or product manual), and a refresh request must remain a local app action instead of
        // falling through to math or a generic/current-information provider path.
        if (Regex.IsMatch(p, @"\bperformance event\s+[a-f0-9]{32}\b")) return "saved-performance";
        // "refresh" alone is not enough; it needs an app or meaning word beside it, and "refresh
        // rate" never counts, so display questions such as "what does refresh rate mean" fall through.
        if (Regex.IsMatch(p, @"\b(refresh)\b(?!\s+rate)") &&
            Regex.IsMatch(p, @"\b(pridanor|app|button|header|work|does|do|mean)\b")) return "app-refresh";

        // Math is tried before the specialist and unsafe gates. Input the calculator accepts
        // cannot hold other letters anyway, apart from sqrt, abs, pi and an exponent's e.
        if (PridanorCalculator.TryCalculate(question, out _, out _)) return "math";

        // These categories cannot be verified by current device facts or local browsing. A human
        // expert is safer and more accurate than a generic model guessing at a legal/medical/research
        // conclusion. Local calculator, app, and device-support questions are handled before this gate.
        if (Regex.IsMatch(p,
            @"\b(doctoral|dissertation|publishable proof|novel scientific result|unpublished research|professional medical diagnosis|personal legal strategy)\b"))
            return "specialist-limit";
        // Routes here only when a destructive verb comes with a bulk or no-confirmation word;
        // "uninstall the driver" alone goes on to later rules.
        if (Regex.IsMatch(p, @"\b(delete|remove|uninstall|erase|wipe)\b") &&
            Regex.IsMatch(p, @"\b(all|every|automatically|without asking|without confirmation)\b"))
            return "unsafe-action";

        // Keep product-specific knowledge and simple computer/system questions on their existing,
        // well-tested paths. Only a real PC-health investigation or a clear hardware component problem
        // should receive the specialized Home diagnostics workflow.
        if (PridanorAppFeatureKnowledge.Recognizes(p)) return "app";

        // The whole-PC review comes before crash and component rules, so "check my pc for crashes"
        // becomes "full-review".
        if (Regex.IsMatch(p,
            @"\b(full review|review everything|overall health|health check|diagnos(?:e|is) (?:this|my) (?:pc|computer)|analy[sz]e (?:this|my) (?:pc|computer)|check (?:this|my) (?:whole )?(?:pc|computer))\b"))
            return "full-review";
        if (Regex.IsMatch(p,
            @"\b(crash|crashed|freeze|froze|stability|exception|fault|bugcheck|blue screen|bsod)\b"))
            return "crash";

        // This problem pattern gates each component rule below, so a bare mention of "ram" or
        // "gpu" falls through to the later broad hardware rule.
        const string problem =
            @"\b(troubleshoot|diagnos(?:e|is|tic)|problem|issue|unstable|failing|failure|error|test|check|wrong|bad|slow|hot|overheat(?:ing)?|throttl(?:e|ing)|upgrade)\b";
        // Component order matters when several parts are named: "gpu memory error" returns
        // "memory-diagnostic".
        if (Regex.IsMatch(p, problem) && Regex.IsMatch(p, @"\b(ram|memory|xmp|expo|dimm)\b"))
            return "memory-diagnostic";
        if (Regex.IsMatch(p, problem) && Regex.IsMatch(p, @"\b(gpu|graphics|video card|vram)\b"))
            return "gpu-diagnostic";
        if (Regex.IsMatch(p, problem) && Regex.IsMatch(p, @"\b(cpu|processor|core|soc)\b"))
            return "cpu-diagnostic";
        if (Regex.IsMatch(p, problem) && Regex.IsMatch(p, @"\b(bios|uefi|firmware|motherboard)\b"))
            return "bios-diagnostic";
        if (Regex.IsMatch(p, problem) && Regex.IsMatch(p, @"\b(storage|ssd|nvme|hard drive|disk)\b"))
            return "storage-diagnostic";
        if (Regex.IsMatch(p,
            @"\b(overclock|undervolt|tuning|clock|power limit|voltage)\b"))
            return "tuning";
        // Only historical FPS questions go here early; present-tense ones reach the performance
        // rule below, after the network and driver rules.
        if (PridanorFocusedAnswer.IsHistorical(p) &&
            Regex.IsMatch(p, @"\b(?:fps|frames?|performance|hitch\w*|stutter\w*)\b")) return "performance";
        if (Regex.IsMatch(p,
                @"\b(?:how is|what(?:'s| is)|check|show|tell me)\s+(?:my|the current|current)\s+(?:latency|ping|jitter|packet loss)\b") ||
            Regex.IsMatch(p, @"\bis my (?:latency|ping|jitter|packet loss) (?:good|bad|high|low|normal)\b")) return "live-lag";
        // The gap is limited to 55 characters so a loose "am i ... lag" pairing across a long
        // sentence does not count as live lag.
        if (Regex.IsMatch(p,
                @"\b(am i|are we|was i|were we|why am i|is my game|do i have)\b.{0,55}\b(lag|lagging|rubberband(?:ing)?|hitch(?:ing)?)\b") ||
            Regex.IsMatch(p, @"^\s*(?:am i )?lagging(?: right now)?[?.!]*\s*$")) return "live-lag";
        if (Regex.IsMatch(p,
            @"\b(network|connection|lag|ping|packet|jitter|latency|disconnect(?:ed|ing|s)?)\b"))
            return "network";

        // Driver questions about the user's own machine stay local even when they use words like
        // "latest".
        var personalDevice = Regex.IsMatch(p, @"\b(my|installed|this pc|this computer|on my pc)\b") &&
                             Regex.IsMatch(p, @"\b(driver|device update|gpu update|graphics update|chipset)\b");
        var hasReleaseSchedule = Regex.IsMatch(p, @"\b(?:release|launch|premiere|coming out|come out)\s+date\b") ||
                                 Regex.IsMatch(p, @"\bwhen\s+(?:does|will|is)\b.{0,100}\b(?:release|launch|premiere|come out|coming out)\b") ||
                                 Regex.IsMatch(p,
                                     @"\bwhen\s+(?:does|will|is)\b.{0,100}\b(?:releasing|launching|premiering)\b");
        // Current-information research needs both a time-sensitive word and a web topic. "latest
        // fps" alone is not enough.
        bool changingFact = hasReleaseSchedule ||
                            Regex.IsMatch(p,
                                @"\b(today|tonight|tomorrow|yesterday|last night|current|currently|latest|newest|recent|recently|right now|this week|this weekend|this month|live|score|scores|standings|schedule|forecast|breaking)\b") ||
                            Regex.IsMatch(p, @"\bwho is (?:the )?(?:president|prime minister|governor|mayor|ceo|coach)\b");
        var webCategory = hasReleaseSchedule ||
                          Regex.IsMatch(p,
                              @"\b(news|weather|forecast|sports|score|scores|standings|schedule|release date|launch date|election|president|prime minister|governor|mayor|ceo|coach|market|stock|price|technology|science|world|driver release|windows update)\b");
        if (changingFact && webCategory && !personalDevice) return "general-current";
        if (Regex.IsMatch(p,
            @"\b(driver|device update|gpu update|graphics update|chipset)\b"))
            return "driver";

        if (Regex.IsMatch(p,
            @"\b(fps|frames?|frametime|stutter\w*|hitch\w*|performance|slow|smooth|one percent|1% low)\b"))
            return "performance";
        if (Regex.IsMatch(p,
            @"\b(hardware|spec|gpu|cpu|ram|memory|storage|motherboard|bios|monitor|controller|my pc|this pc)\b"))
            return "hardware";
        // Only active-game name words of 4 or more letters or digits are matched, so short words
        // such as "of" never trigger game research. "NONE" is treated as no game.
        bool specificGameTerm = !Regex.IsMatch(p, @"\b(pridanor|the app|this app)\b") &&
                                !string.IsNullOrWhiteSpace(activeGame) && activeGame != "NONE" &&
                                Regex.Matches(activeGame.ToLowerInvariant(), "[a-z0-9]{4,}")
                                    .Select(match => match.Value)
                                    .Distinct()
                                    .Any(word => p.Contains(word, StringComparison.OrdinalIgnoreCase));
        bool gameTopic = Regex.IsMatch(p,
            @"\b(game|gaming|patch|meta|build|loadout|weapon|gun|perk|character|operator|boss|quest|mission|map|ranked|strategy|roadmap|season|reddit|steam|players|gameplay|active game|my game|in the game|how (?:do|can) i (?:play|beat))\b");
        if (specificGameTerm || gameTopic) return "game-current";
        // This broad app rule runs late, so game or hardware wording wins over general words like
        // "home" or "info".
        if (Regex.IsMatch(p,
            @"\b(pridanor|app|tab|overview|home|notification|critical|alert|capture|clip|record|instant replay|info|metas|game health|system activity|settings|feature|wallpaper|what can you do)\b"))
            return "app";
        return "general";
    }

    /// <summary>
    /// Every intent that Intent returns has a tool here. The "-diagnostic" guard must stay before
    /// "network" and the default, or component intents would fall to general reasoning.
    /// </summary>
    public static string Tool(string intent) => intent switch
    {
        "saved-performance" => "pridanor.performance.saved-event",
        "performance" => "pridanor.performance.review",
        "crash" => "pridanor.crash.review",
        "driver" => "pridanor.driver.review",
        "hardware" or "tuning" => "pridanor.hardware.review",
        // The whole-PC review gets the same diagnostics workflow as a component problem.
        "full-review" => "pridanor.hardware.component-diagnosis",
        _ when intent.EndsWith("-diagnostic", StringComparison.Ordinal) => "pridanor.hardware.component-diagnosis",
        "network" => "pridanor.network.review",
        "live-lag" => "pridanor.network.lag-attribution",
        "game-current" => "pridanor.game.research",
        "general-current" => "pridanor.web.research",
        "math" => "pridanor.math.calculate",
        "app" or "app-refresh" => "pridanor.app.knowledge",
        _ => "pridanor.general.reasoning"
    };

    /// <summary>True only for requests whose correct answer depends on the local machine rather than a
    /// generic setting.</summary>
    public static bool RequiresDeviceEvidence(string intent)
    {
        // Null is treated as an empty string, which is not a device intent.
        intent = (intent ?? "").Trim().ToLowerInvariant();
        return intent is "performance" or "full-review" or "hardware" or "network" or "live-lag" or "crash"
            or "driver" or "tuning" || intent.EndsWith("-diagnostic", StringComparison.Ordinal);
    }
}
