using System.Text.RegularExpressions;

namespace SelleLia;

/// <summary>
/// Local answers about selleLia's own features, so questions about the app never reach a generic
/// model that would have to guess. Only features that this program actually has are listed.
/// </summary>
internal static class PridanorAppFeatureKnowledge
{
    sealed class Feature
    {
        public string Terms = "";
        public string Text = "";
    }

    static readonly Feature[] Features =
    {
        new() { Terms = @"assistant|pridanorai|ask|question", Text = "Assistant: type a PC or gaming question in Ask. Calculations, live readings, saved performance events, crash reports and lag questions are answered by selleLia's local rules; other questions go to the cloud AI, which needs a signed-in account with an active subscription." },
        new() { Terms = @"live|reading|telemetry|refresh|overview|bridge", Text = "Live readings: selleLia measures the focused game's FPS, 1% low, frame time and stutter, plus CPU, GPU, RAM and the network probes. The page reads them from selleLia's own local bridge and refreshes them every 2 seconds; reloading the page refreshes every section at once." },
        new() { Terms = @"performance watch|incident|event|hitch|game health", Text = "Performance Watch: while a game is focused, selleLia learns its normal frame rate and saves sustained FPS drops and single-frame hitches as incidents, with the readings of that moment and what changed before it. Each incident can be explained from the Incidents section." },
        new() { Terms = @"network|probe|lag state|latency|jitter|packet loss", Text = "Network probes: selleLia pings your router and an Internet host every second and reports latency, jitter and loss for both, then labels the lag state (LOCAL NETWORK, INTERNET, FRAME STUTTER, MIXED or GOOD) so local, Internet and rendering lag can be told apart." },
        new() { Terms = @"account|sign in|sign out|subscription|plan|cloud", Text = "Cloud account: open Cloud account in the Pridanor tray menu, or Connect account on the page, to sign in. The plan decides cloud AI access; research works without a subscription within a daily allowance. Sign out removes the session from this PC." },
        new() { Terms = @"phone|mobile|pair|qr", Text = "Phone connection: turn it on from the tray menu or the page, then scan the QR code with the phone app to pair. The phone reads live readings, sessions and saved clips through the relay; Rotate issues a new pairing code, and turning it off ends the connection." },
        new() { Terms = @"controller|gamepad|xinput", Text = "Controller check: start it and move a stick for 15 seconds. selleLia reads the controller through XInput and reports packet changes and the gaps between them; it is not USB polling rate or input lag." },
        new() { Terms = @"update|version|release", Text = "Updates: the Updates section shows the installed version, whether a release is available, and the cloud model's status." },
    };

    static bool Mentions(string question, Feature feature) =>
        Regex.IsMatch(question ?? "", @"\b(?:" + feature.Terms + @")\w*", RegexOptions.IgnoreCase);

    /// <summary>
    /// True for a question about this app: it names the app, or a feature that exists only here,
    /// together with one of the app's features.
    /// </summary>
    public static bool Recognizes(string question)
    {
        var q = question ?? "";
        var namesApp = Regex.IsMatch(q, @"\b(?:pridanor|sellelia|this app|the app)\b", RegexOptions.IgnoreCase) ||
                       Regex.IsMatch(q, @"\b(?:performance watch|phone connection|controller check|cloud account|lag state)\b", RegexOptions.IgnoreCase);
        return namesApp && Features.Any(feature => Mentions(q, feature));
    }

    /// <summary>
    /// The entries that the question mentions, or an overview of every feature when it names none.
    /// </summary>
    public static string Answer(string question)
    {
        var matched = Features.Where(feature => Mentions(question, feature)).Select(feature => feature.Text).ToList();
        if (matched.Count == 0) return "selleLia can help with:\n- " + string.Join("\n- ", Features.Select(feature => feature.Text));
        return string.Join("\n\n", matched);
    }
}
