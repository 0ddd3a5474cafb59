/*
 * Checks model-output cleaning, the repetition and copy checks, game-research source matching, and
 * the freshness wording for timestamped data, each called directly with literal inputs.
 */
namespace SelleLia.Tests.Rules;

public class OutputGuardRuleTests
{
    /// <summary>
    /// Text before a closing think tag or after an opening one is dropped, header lines and bold
    /// answer labels are stripped, and speaker prefixes go from every line. Runs of blank lines
    /// collapse to one, and a label inside a sentence is kept.
    /// </summary>
    [Theory]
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
        // Two repeats of a long sentence, or four of a very short one, are not enough; three
        // repeats of an eight-word phrase are.
        const string sentence = "This sentence is long enough to count. ";
        Assert.False(PridanorModelOutputGuard.IsRepetitive(string.Concat(Enumerable.Repeat(sentence, 2))));
        Assert.False(PridanorModelOutputGuard.IsRepetitive("Yes. Yes. Yes. Yes."));
        Assert.True(PridanorModelOutputGuard.IsRepetitive("one two three four five six seven eight, one two three four five six seven eight; one two three four five six seven eight"));
    }

    [Fact]
    public void CopyIsTheSameFirstCharactersOfAnEarlierAnswer()
    {
        // A reply under 60 characters never counts as a copy, and a null history gives false.
        // Changing one word near the start, GPU to CPU, breaks the match.
        var prior = "Your GPU is nearly fully occupied in this scene, which is normal for an uncapped game.";
        Assert.False(PridanorModelOutputGuard.CopiesPriorAnswer("Short reply that is not sixty characters.", new[] { "Short reply that is not sixty characters." }));
        Assert.False(PridanorModelOutputGuard.CopiesPriorAnswer(prior, null!));
        Assert.False(PridanorModelOutputGuard.CopiesPriorAnswer(prior.Replace("GPU", "CPU"), new[] { prior }));
    }
}

public class SmallPolicyRuleTests
{
    [Theory]
    [InlineData("NONE", "R.E.P.O. patch", false)]
    [InlineData("", "anything", false)]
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
        // An age of exactly 5 seconds is fresh and 5.1 s is stale. DateTime.MinValue returns the
        // supplied fallback text, and a timestamp 3 s ahead reads as 0.0 seconds old.
        var now = new DateTime(2026, 12, 1, 12, 0, 0);
        Assert.Equal("n/a", PridanorDiagnosticPolicy.Freshness(DateTime.MinValue, now, 5, "n/a"));
        Assert.Equal("fresh (5.0 seconds old)", PridanorDiagnosticPolicy.Freshness(now.AddSeconds(-5), now, 5, "n/a"));
        Assert.StartsWith("stale (5.1 seconds old;", PridanorDiagnosticPolicy.Freshness(now.AddSeconds(-5.1), now, 5, "n/a"));
        Assert.Equal("fresh (0.0 seconds old)", PridanorDiagnosticPolicy.Freshness(now.AddSeconds(3), now, 5, "n/a"));
    }
}
