using System.Net;
using System.Text.Json;

namespace SelleLia.Tests;

public class BuildTypesTests
{
    [Fact]
    public void FocusedAnswerReadsFreshSnapshotAndDropsStaleFrames()
    {
        var snapshot = new PridanorTelemetrySnapshot { ActiveGame = "Game", FocusState = "FOCUSED", Fps = 61.96, OnePercentLow = 40, FramesSampledAtUtc = DateTime.UtcNow };
        Assert.Equal("Pridanor is measuring about 62 FPS in Game.", PridanorFocusedAnswer.Performance("what's my fps", snapshot, null));
        Assert.StartsWith("Your 1% low is 40 FPS", PridanorFocusedAnswer.Performance("what is my 1% low", snapshot, null));

        snapshot.FramesSampledAtUtc = DateTime.UtcNow.AddSeconds(-6);
        Assert.StartsWith("I don't have a fresh FPS reading yet", PridanorFocusedAnswer.Performance("what's my fps", snapshot, null));

        var blank = new PridanorTelemetrySnapshot { ActiveGame = " ", FocusState = "FOCUSED", Fps = 60, FramesSampledAtUtc = DateTime.UtcNow };
        Assert.StartsWith("No game is active", PridanorFocusedAnswer.Performance("what's my fps", blank, null));
        Assert.Equal("NONE", blank.ActiveGame);
    }

    [Fact]
    public void SnapshotEvidenceCaseIsStructuredAndDropsBadReadings()
    {
        var snapshot = new PridanorTelemetrySnapshot { ActiveGame = "Game", FocusState = "FOCUSED", GpuPercent = 97, CpuPercent = double.NaN, RamPercent = -1, SystemSampledAtUtc = DateTime.UtcNow, InternetLatencyMs = 20, NetworkSampledAtUtc = DateTime.UtcNow.AddSeconds(-16) };
        snapshot.Normalize();
        var evidence = snapshot.ToEvidenceCase("performance", "why is my fps low");
        Assert.True(evidence.Structured);
        Assert.Equal(97, evidence.GpuPercent);
        Assert.Null(evidence.CpuPercent);
        Assert.Null(evidence.RamPercent);
        Assert.Null(evidence.InternetLatencyMs);
        Assert.Contains("System: fresh (", evidence.Evidence);
        Assert.Contains("Network: stale (", evidence.Evidence);
        Assert.Equal("gpu-bound-workload", PridanorPcEvidenceReasoner.Assess(evidence).Family);
    }

    [Fact]
    public void RouterSendsAppQuestionsToAppKnowledge()
    {
        var intent = PridanorAssistantRouter.Intent("How does the phone connection in Pridanor work?", "NONE");
        Assert.Equal("app", intent);
        Assert.Equal("pridanor.app.knowledge", PridanorAssistantRouter.Tool(intent));
        Assert.StartsWith("Phone connection:", PridanorAppFeatureKnowledge.Answer("how does the phone connection work"));
        Assert.Equal("performance", PridanorAssistantRouter.Intent("why is my fps low", "NONE"));
    }

    [Fact]
    public async Task PrivateApiListsClipAndServesThumbnail()
    {
        var root = TestSupport.TempDirectory();
        var clips = Directory.CreateDirectory(Path.Combine(root, "Clips")).FullName;
        TestSupport.MakeClip(Path.Combine(clips, "match.mp4"));
        using var api = new PridanorPrivateInferenceApi(root, 1, null, null, new CaptureManager(clips), 17981);
        api.Start();
        var token = File.ReadAllText(api.TokenPath).Trim();
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);

        using var list = JsonDocument.Parse(await http.GetStringAsync(api.Endpoint + "/v1/mobile/clips"));
        var clip = Assert.Single(list.RootElement.EnumerateArray().ToList());
        Assert.Equal("match", clip.GetProperty("title").GetString());
        var id = clip.GetProperty("id").GetString()!;
        Assert.Matches("^[a-f0-9]{32}$", id);

        using var thumbnail = await http.GetAsync(api.Endpoint + clip.GetProperty("thumbnail").GetString());
        Assert.Equal(HttpStatusCode.OK, thumbnail.StatusCode);
        Assert.Equal("image/jpeg", thumbnail.Content.Headers.ContentType!.MediaType);
        var jpeg = await thumbnail.Content.ReadAsByteArrayAsync();
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2).ToArray());

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(api.Endpoint + "/v1/mobile/clips/" + new string('0', 32) + "/thumbnail")).StatusCode);
    }
}
