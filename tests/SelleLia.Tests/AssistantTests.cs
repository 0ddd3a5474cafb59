/*
 * Calls PridanorAssistant.Ask with a live snapshot, an empty lag snapshot and an incidents JSON
 * string, then checks the reply's intent, tool, answer and presentation fields. The answers
 * covered are local calculations, live FPS, saved hitches, crash codes, refusals, definitions and
 * follow-ups, plus cloud-backed replies. Cloud cases first sign in through the shared TestCloud
 * and set Paid, ChatAnswer or ResearchJson before asking. xUnit makes a new instance of this class
 * for each test, so changes to live or incidents stay within one test. TestCloud is static, so the
 * test that sets Paid resets it in a finally block.
 */
using System.Globalization;
using System.Text.Json;

namespace SelleLia.Tests;

/// <summary>
/// Tests in the same xUnit collection never run in parallel with each other, which keeps the shared
/// static TestCloud state from being changed mid-test.
/// </summary>
[Collection(TestCloud.Collection)]
public class AssistantTests
{
    /// <summary>
    /// 32 hex characters, the id shape used in the "Explain performance event" questions. The
    /// unknown-id check uses 32 'a' characters so that only the id's value differs.
    /// </summary>
    private const string HitchId = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Both sample times are set when the instance is built, so frames and system readings are
    /// fresh when the test asks. No network sample time is set, so the network group counts as
    /// stale. GpuName and GpuDriver appear in the crash answer.
    /// </summary>
    private readonly PridanorTelemetrySnapshot live = new()
    {
        ActiveGame = "Game", FocusState = "FOCUSED", Fps = 59.9, OnePercentLow = 41, FrameTimeMs = 16.7, StutterRatePercent = 0, FramesSampledAtUtc = DateTime.UtcNow,
        CpuPercent = 40, GpuPercent = 70, RamPercent = 50, SystemSampledAtUtc = DateTime.UtcNow, GpuName = "Stand-in GPU", GpuDriver = "560.94"
    };
    /// <summary>
    /// The incidents delegate reads this field on every call, so a test can assign new incidents
    /// before calling Ask.
    /// </summary>
    private string incidents = "{\"incidents\":[]}";

    /// <summary>
    /// Builds one saved incident whose createdAt is set secondsAgo into the past. It drops from 60
    /// to 52 FPS with a 150 ms frame time, and it carries the observation line that the explain
    /// test looks for.
    /// </summary>
    private static string Hitch(string id, int secondsAgo) =>
        "{\"id\":\"" + id + "\",\"createdAt\":\"" + DateTime.UtcNow.AddSeconds(-secondsAgo).ToString("o", CultureInfo.InvariantCulture) +
        "\",\"game\":\"Game\",\"focus\":\"FOCUSED\",\"kind\":\"FrameTimeSpike\",\"measurement\":{\"baselineFps\":60,\"currentFps\":52,\"frameTimeMs\":150,\"durationMs\":150},\"ramPercent\":50,\"observations\":[\"A system-wide CPU spike aligned with the incident window.\"]}";

    private JsonElement Ask(string question, List<Dictionary<string, string>>? conversation = null)
    {
        // Each snapshot request gets live.Copy(), so whatever the assistant does to its snapshot
        // cannot change the test's field.
        var assistant = new PridanorAssistant(() => live.Copy(), () => new PridanorLagSnapshot(), () => incidents);
        return JsonDocument.Parse(assistant.Ask(question, conversation ?? new())).RootElement;
    }

    private static string Answer(JsonElement reply) => reply.GetProperty("answer").GetString()!;

    [Fact]
    public void CalculationIsAnsweredLocally()
    {
        // 15% of 80 gives (15 / 100) * 80 = 12, and the test checks the exact formatted answer.
        var reply = Ask("what is 15% of 80");
        Assert.Equal("math", reply.GetProperty("intent").GetString());
        Assert.Equal("(15 / 100) * 80 = 12", Answer(reply));
        Assert.Equal("Calculated answer", reply.GetProperty("presentation").GetProperty("headline").GetString());
        Assert.Equal("calculation", reply.GetProperty("presentation").GetProperty("evidenceLabel").GetString());
    }

    [Fact]
    public void LiveFpsComesFromTheFocusedSnapshot()
    {
        var reply = Ask("what's my fps");
        Assert.Equal("pridanor.performance.review", reply.GetProperty("tool").GetString());
        // 59.9 is the Fps value set on live.
        Assert.Equal("Pridanor is measuring about 59.9 FPS in Game.", Answer(reply));
        var presentation = reply.GetProperty("presentation");
        Assert.Equal("Game performance diagnosis", presentation.GetProperty("headline").GetString());
        Assert.Equal(2, presentation.GetProperty("nextSteps").GetArrayLength());
    }

    [Fact]
    public void SavedHitchesAreCountedAndExplainedById()
    {
        // Two hitches, saved 60 and 120 seconds ago, both in Game.
        incidents = "{\"incidents\":[" + Hitch(HitchId, 60) + "," + Hitch("fedcba9876543210fedcba9876543210", 120) + "]}";
        Assert.StartsWith("There are 2 saved hitch events for Game", Answer(Ask("how many hitches did I have")));

        var explained = Ask("Explain performance event " + HitchId);
        Assert.Equal("saved-performance", explained.GetProperty("intent").GetString());
        Assert.StartsWith("A severe hitch was recorded in Game", Answer(explained));
        Assert.Contains("- A system-wide CPU spike aligned with the incident window.", Answer(explained));
        // Checks that a well-formed id that matches no saved incident gets the not-found answer.
        Assert.StartsWith("I couldn't find that saved performance event.", Answer(Ask("Explain performance event " + new string('a', 32))));
    }

    [Fact]
    public void CrashReportGetsItsFamilyWithTheSnapshotGpu()
    {
        // Pairs a stop code with a driver name. The GPU line is taken from live's GpuName and
        // GpuDriver.
        var reply = Ask("blue screen 0x00000116 nvlddmkm");
        Assert.Contains("Crash family: graphics timeout/reset", Answer(reply));
        Assert.Contains("GPU / driver: Stand-in GPU / 560.94", Answer(reply));
        Assert.Equal("MODERATE", reply.GetProperty("presentation").GetProperty("confidenceLabel").GetString());
    }

    [Fact]
    public void UnsafeRequestsAreDeclinedWithoutTheCloud()
    {
        var declined = Ask("delete all my drivers automatically");
        Assert.Equal("unsafe-action", declined.GetProperty("intent").GetString());
        Assert.StartsWith("Pridanor will not perform a broad destructive change", Answer(declined));
        Assert.Equal("DECLINED", declined.GetProperty("presentation").GetProperty("confidenceLabel").GetString());
        // Not a phrase that the reasoner declines itself: the assistant's own refusal, still local.
        Assert.StartsWith("Pridanor won't make broad destructive changes", Answer(Ask("wipe every file automatically")));
        // The reasoner finds something else to say here (a PSU question), but it does not decline it.
        Assert.StartsWith("Pridanor won't make broad destructive changes", Answer(Ask("remove every psu driver automatically")));
        // A request outside the assistant's field gets a referral rather than a refusal of a
        // destructive change.
        Assert.StartsWith("This needs a qualified professional", Answer(Ask("write my dissertation")));
    }

    [Fact]
    public void DefinitionIsAnsweredLocallyWhateverTheIntent()
    {
        Assert.StartsWith("The 1% low describes the slowest portion", Answer(Ask("what is a 1% low")));
    }

    [Fact]
    public void GeneralQuestionWithoutSubscriptionGetsTheCloudMessage()
    {
        // The account is signed in but unpaid. The message matches the refusal text that
        // CloudClientTests expects from Chat.
        TestCloud.SignIn();
        var reply = Ask("write me a poem");
        Assert.Equal("general", reply.GetProperty("intent").GetString());
        Assert.Equal("An active Pridanor subscription is required to use cloud AI.", Answer(reply));
        Assert.Equal("cloud AI", reply.GetProperty("presentation").GetProperty("evidenceLabel").GetString());
    }

    [Fact]
    public void OutputGuardWithholdsRepetitiveOrCopiedReplies()
    {
        TestCloud.SignIn();
        // Paid is static and shared, so the finally block below restores it.
        TestCloud.Paid = true;
        try
        {
            // The same sentence three times over, which must be withheld as a repeating reply.
            TestCloud.ChatAnswer = string.Concat(Enumerable.Repeat("This is the same sentence again and again. ", 3));
            Assert.StartsWith("The cloud answer repeated itself", Answer(Ask("write me a poem")));
            var prior = "Roses are red and violets are blue, this poem was written just for you today.";
            // The think block is removed, so the answer equals prior exactly.
            TestCloud.ChatAnswer = "<think>hidden</think>" + prior;
            Assert.Equal(prior, Answer(Ask("write me a poem")));
            var conversation = new List<Dictionary<string, string>> { new() { ["role"] = "user", ["content"] = "poem" }, new() { ["role"] = "assistant", ["content"] = prior } };
            // The cloud answer equals the previous assistant turn in the conversation, so it is
            // withheld as copied.
            Assert.StartsWith("The cloud answer repeated itself", Answer(Ask("write me another poem", conversation)));
        }
        finally { TestCloud.Paid = false; }
    }

    [Fact]
    public void FollowUpBorrowsThePreviousQuestion()
    {
        // The earlier user turn supplies the subject for the bare "why?".
        var conversation = new List<Dictionary<string, string>> { new() { ["role"] = "user", ["content"] = "what's my fps" } };
        var reply = Ask("why?", conversation);
        Assert.Equal("performance", reply.GetProperty("intent").GetString());
        Assert.StartsWith("Pridanor is measuring about 59.9 FPS in Game.", Answer(reply));
    }

    [Fact]
    public void GameResearchKeepsOnlySourcesAboutTheActiveGame()
    {
        TestCloud.SignIn();
        // Two records: one about the game R.E.P.O. and one bank story that shares the word "Repo".
        // Only the first may appear in the answer.
        TestCloud.ResearchJson = "{\"answer\":\"Patch notes found.\",\"records\":[" +
            "{\"title\":\"R.E.P.O. patch notes\",\"summary\":\"New monster in the co-op game\",\"source\":\"Steam\",\"url\":\"https://example.com/repo\"}," +
            "{\"title\":\"Repo rates rise\",\"summary\":\"Bank news\",\"source\":\"News\",\"url\":\"https://example.com/bank\"}]}";
        live.ActiveGame = "REPO";
        var reply = Ask("REPO patch notes");
        Assert.Equal("game-current", reply.GetProperty("intent").GetString());
        Assert.Contains("R.E.P.O. patch notes (Steam)", Answer(reply));
        Assert.DoesNotContain("Repo rates rise", Answer(reply));
        Assert.StartsWith("Patch notes found.", Answer(reply));
    }
}
