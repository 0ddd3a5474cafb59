using System.Text.Json;

namespace SelleLia.Tests.Rules;

public class OutputGuardRuleTests
{
    [Theory]
    [InlineData("<think>plan</think>Answer.", "Answer.")]
    [InlineData("a</think>b", "b")]
    [InlineData("b<think>x", "b")]
    [InlineData("Verdict:\nYour GPU is busy.", "Your GPU is busy.")]
    [InlineData("**Final answer:** Yes.", "Yes.")]
    [InlineData("pridanorAi: one\nAssistant - two", "one\ntwo")]
    [InlineData("one\n\n\n\ntwo", "one\n\ntwo")]
    [InlineData("The Verdict: is in", "The Verdict: is in")]
    public void CleansReasoningHeadersAndPrefixes(string raw, string clean)
    {
        Assert.Equal(clean, PridanorModelOutputGuard.CleanFinalAnswer(raw));
    }

    [Fact]
    public void RepetitionNeedsThreeRepeatsInLongEnoughText()
    {
        const string sentence = "This sentence is long enough to count. ";
        Assert.True(PridanorModelOutputGuard.IsRepetitive(string.Concat(Enumerable.Repeat(sentence, 3))));
        Assert.False(PridanorModelOutputGuard.IsRepetitive(string.Concat(Enumerable.Repeat(sentence, 2))));
        Assert.False(PridanorModelOutputGuard.IsRepetitive("Yes. Yes. Yes. Yes."));
        Assert.True(PridanorModelOutputGuard.IsRepetitive("one two three four five six seven eight, one two three four five six seven eight; one two three four five six seven eight"));
    }

    [Fact]
    public void CopyIsTheSameFirstCharactersOfAnEarlierAnswer()
    {
        var prior = "Your GPU is nearly fully occupied in this scene, which is normal for an uncapped game.";
        Assert.True(PridanorModelOutputGuard.CopiesPriorAnswer("  YOUR GPU is nearly   fully occupied in this scene, which is normal for an uncapped game. Then more words follow here.", new[] { prior }));
        Assert.False(PridanorModelOutputGuard.CopiesPriorAnswer("Short reply that is not sixty characters.", new[] { "Short reply that is not sixty characters." }));
        Assert.False(PridanorModelOutputGuard.CopiesPriorAnswer(prior, null!));
        Assert.False(PridanorModelOutputGuard.CopiesPriorAnswer(prior.Replace("GPU", "CPU"), new[] { prior }));
    }
}

public class ModelAncestryRuleTests
{
    [Theory]
    [InlineData("Microsoft", "Phi-4-mini-instruct", PridanorModelAncestry.PhiRevision, "MIT", true)]
    [InlineData("microsoft", "Phi-4-mini-instruct", PridanorModelAncestry.PhiRevision, "MIT", false)]
    [InlineData("Microsoft", "Phi-4-mini-instruct", PridanorModelAncestry.PhiRevision, "mit", false)]
    [InlineData("Microsoft", "Phi-4-mini-instruct", PridanorModelAncestry.MinistralRevision, "MIT", false)]
    public void PhiFoundationMatchesExactly(string publisher, string model, string revision, string license, bool pinned)
    {
        Assert.Equal(pinned, PridanorModelAncestry.IsPinnedPhiFoundation(publisher, model, revision, license));
    }

    [Theory]
    [InlineData("pridanor-lora-continued-on-licensed-pretrained-base", "Mistral AI", "Ministral-3-8B-Instruct-2512", PridanorModelAncestry.MinistralRevision, "Apache-2.0", true)]
    [InlineData("licensed-pretrained-base", "Microsoft", "Phi-4-mini-instruct", PridanorModelAncestry.PhiRevision, "MIT", true)]
    [InlineData("scraped-weights", "Microsoft", "Phi-4-mini-instruct", PridanorModelAncestry.PhiRevision, "MIT", false)]
    [InlineData("licensed-pretrained-base", "Mistral AI", "Ministral-3-8B-Instruct-2512", PridanorModelAncestry.PhiRevision, "Apache-2.0", false)]
    public void OriginAndFoundationAreCheckedIndependently(string origin, string publisher, string model, string revision, string license, bool supported)
    {
        Assert.Equal(supported, PridanorModelAncestry.IsSupportedLicensedFoundation(origin, publisher, model, revision, license));
    }

    [Fact]
    public void DerivativeOriginsIncludeEveryPhiOrigin()
    {
        Assert.True(PridanorModelAncestry.IsLicensedDerivativeOrigin("pridanor-lora-on-licensed-pretrained-base"));
        Assert.True(PridanorModelAncestry.IsLicensedDerivativeOrigin("pridanor-preference-adapter-on-licensed-pretrained-base"));
        Assert.False(PridanorModelAncestry.IsLicensedPhiOrigin("pridanor-preference-adapter-on-licensed-pretrained-base"));
    }
}

public class SmallPolicyRuleTests
{
    [Theory]
    [InlineData(null, true)]
    [InlineData("  ", true)]
    [InlineData(" PRIDANOR-GAMING-AI ", true)]
    [InlineData("pridanor-optimized-phi:1.0", true)]
    [InlineData("pridanor-optimized-phi:2.0", false)]
    public void PhiProductRequestAliases(string? value, bool product)
    {
        Assert.Equal(product, PridanorPhiPackage.IsProductRequest(value!));
    }

    [Fact]
    public void PhiDownloadRangeMatchesItsEstimates()
    {
        Assert.Equal((PridanorPhiPackage.EstimatedDownloadMinimum / 1e9).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "–" +
                     (PridanorPhiPackage.EstimatedDownloadMaximum / 1e9).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB", PridanorPhiPackage.DownloadRange());
    }

    [Theory]
    [InlineData(false, false, false, false, "Enable gameplay reviews first.")]
    [InlineData(true, false, false, false, "Allow sending extracted clip frames for this feature before requesting a cloud review.")]
    [InlineData(true, true, false, false, "Start the game that the clip belongs to before requesting a review.")]
    [InlineData(true, true, true, false, "Save an Instant Replay clip first.")]
    [InlineData(true, true, true, true, "READY")]
    public void ClipConsentNamesTheFirstMissingRequirement(bool analysis, bool permission, bool game, bool clip, string reason)
    {
        Assert.Equal(reason == "READY", PridanorGameplayPrivacy.CanSendClip(analysis, permission, game, clip, out var actual));
        Assert.Equal(reason, actual);
    }

    [Theory]
    [InlineData("NVIDIA", "551.61", "551.86", "https://www.nvidia.com/download", "EXACT", true)]
    [InlineData("NVIDIA", "551.61", "551.61", "https://www.nvidia.com/download", "EXACT", false)]
    [InlineData("NVIDIA", "551.61", "551", "https://www.nvidia.com/download", "EXACT", false)]
    [InlineData("NVIDIA", "551.61", "551.86", "http://www.nvidia.com/download", "EXACT", false)]
    [InlineData("NVIDIA", "551.61", "551.86", "https://user@www.nvidia.com/download", "EXACT", false)]
    [InlineData("NVIDIA", "551.61", "551.86", "https://evilnvidia.com/download", "EXACT", false)]
    [InlineData("nvidia", "551.61", "551.86", "https://nvidia.com/download", "FAMILY", false)]
    [InlineData("AMD", "24.1.1", "24.2.1", "https://drivers.amd.com/x", "FAMILY", true)]
    [InlineData("INTEL", "31.0.101", "31.0.102", "https://intel.com/x", "GUESS", false)]
    public void OfficialDriverMustBeNewerHttpsAndFromTheVendor(string vendor, string installed, string candidate, string url, string match, bool official)
    {
        Assert.Equal(official, PridanorOpenAiResearchPolicy.OfficialNewerGpuDriver(vendor, installed, candidate, url, match));
    }

    [Theory]
    [InlineData("NONE", "R.E.P.O. patch", false)]
    [InlineData("", "anything", false)]
    [InlineData("REPO", "R.E.P.O. patch notes for the co-op game", true)]
    [InlineData("R.E.P.O.", "repo rates rise at the bank", false)]
    [InlineData("Elden Ring", "stock market news", true)]
    public void GameResearchAcceptsOnlySourcesForTheActiveGame(string game, string title, bool accepted)
    {
        Assert.Equal(accepted, PridanorGameResearchPolicy.MatchesActiveGame(game, title, "", "", ""));
    }
}

public class DiagnosticPolicyRuleTests
{
    [Fact]
    public void FreshnessByAge()
    {
        var now = new DateTime(2026, 12, 1, 12, 0, 0);
        Assert.Equal("n/a", PridanorDiagnosticPolicy.Freshness(DateTime.MinValue, now, 5, "n/a"));
        Assert.Equal("fresh (5.0 seconds old)", PridanorDiagnosticPolicy.Freshness(now.AddSeconds(-5), now, 5, "n/a"));
        Assert.StartsWith("stale (5.1 seconds old;", PridanorDiagnosticPolicy.Freshness(now.AddSeconds(-5.1), now, 5, "n/a"));
        Assert.Equal("fresh (0.0 seconds old)", PridanorDiagnosticPolicy.Freshness(now.AddSeconds(3), now, 5, "n/a"));
    }

    [Theory]
    [InlineData("performance", 480)]
    [InlineData("storage-diagnostic", 480)]
    [InlineData("crash", 320)]
    [InlineData(null, 320)]
    public void AnswerBudgetIsLargerForDiagnosis(string? intent, int tokens)
    {
        Assert.Equal(tokens, PridanorDiagnosticPolicy.AnswerTokenBudget(intent!));
    }

    [Fact]
    public void EnvelopeTruncatesAndDefaults()
    {
        using var envelope = JsonDocument.Parse(PridanorDiagnosticPolicy.EvidenceEnvelope(null!, null!, null!, "  " + new string('e', 20001) + "  "));
        var root = envelope.RootElement;
        Assert.Equal("general", root.GetProperty("intent").GetString());
        Assert.Equal("UNKNOWN", root.GetProperty("confidence").GetString());
        Assert.Equal("Pridanor evidence", root.GetProperty("scope").GetString());
        Assert.Equal(new string('e', 20000) + " [truncated by Pridanor]", root.GetProperty("evidence").GetString());
        Assert.EndsWith("Evidence intent: crash. Evidence confidence: LIMITED. Evidence scope: saved event.", PridanorDiagnosticPolicy.Instructions("crash", "LIMITED", "saved event"));
    }

    [Fact]
    public void MemoryKeepsTwelveNonBlankEntries()
    {
        Assert.Equal("", PridanorDiagnosticPolicy.ApprovedMemory(new[] { " ", "" }));
        Assert.Equal("", PridanorDiagnosticPolicy.ApprovedMemory(null!));
        var memory = PridanorDiagnosticPolicy.ApprovedMemory(new[] { "", " first " }.Concat(Enumerable.Range(2, 12).Select(i => "entry " + i)).Append(new string('x', 1200)));
        Assert.StartsWith("USER-APPROVED MEMORY", memory);
        Assert.Contains("\n- Memory 1: first\n", memory);
        Assert.Contains("- Memory 12: entry 12", memory);
        Assert.DoesNotContain("entry 13", memory);
        Assert.Equal(1000, PridanorDiagnosticPolicy.ApprovedMemory(new[] { new string('x', 1200) }).Split(new[] { ": " }, StringSplitOptions.None)[1].Length);
    }
}
