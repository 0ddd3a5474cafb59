/*
 * Checks the language rules. A calculator pulls an arithmetic expression out of a question, and
 * the router maps a question and the active game to an intent and each intent to a tool. The
 * presenter turns an intent and two labels into a headline, next steps and a diagnostic flag. The
 * presenter cases also require that flag to match the router's RequiresDeviceEvidence for the same
 * intent.
 */
namespace SelleLia.Tests.Rules;

public class CalculatorRuleTests
{
    /// <summary>
    /// The shown expression is normalised: leading words and a trailing = are dropped, number words
    /// become operators, the thousands comma is removed and × becomes *. 2^3^2 gives 512, so ^
    /// groups to the right (2^9), and -2^2 gives 4, so unary minus binds before ^. 10% acts as 0.1,
    /// pi prints to 11 decimals, and 0.1+0.2-0.3 prints 0.
    /// </summary>
    [Theory]
    [InlineData("what is 3 times 4 plus 2", "3 * 4 + 2", "14")]
    [InlineData("10 divided by 4", "10 / 4", "2.5")]
    [InlineData("1,000 minus 1", "1000 - 1", "999")]
    [InlineData("calculate 6 × 7 =", "6 * 7", "42")]
    [InlineData("2+3*4", "2+3*4", "14")]
    [InlineData("2^3^2", "2^3^2", "512")]
    [InlineData("-2^2", "-2^2", "4")]
    [InlineData("200*10%", "200*10%", "20")]
    [InlineData("(1+2)*3", "(1+2)*3", "9")]
    [InlineData("sqrt(16)+abs(-3)", "sqrt(16)+abs(-3)", "7")]
    [InlineData("pi", "pi", "3.14159265359")]
    [InlineData("0.1+0.2-0.3", "0.1+0.2-0.3", "0")]
    public void CalculatesSupportedGrammar(string question, string expression, string result)
    {
        Assert.True(PridanorCalculator.TryCalculate(question, out var shown, out var value));
        Assert.Equal(expression, shown);
        Assert.Equal(result, value);
    }

    /// <summary>
    /// Every rejection clears both outputs to empty strings.
    /// </summary>
    [Theory]
    [InlineData("what is the weather today")]
    [InlineData("2 3")]
    [InlineData("1/0")]
    [InlineData("sqrt(-1)")]
    [InlineData("(1+2")]
    [InlineData("")]
    public void RejectsProseTrailingTextAndInvalidMaths(string question)
    {
        Assert.False(PridanorCalculator.TryCalculate(question, out var expression, out var result));
        Assert.Equal("", expression);
        Assert.Equal("", result);
    }

    [Fact]
    public void RejectsInputOver240Characters()
    {
        // 120 ones joined by + make 239 characters, so the Substring is the whole sum and is
        // accepted. Appending +1 gives 241 characters, which is rejected.
        var sum = string.Join("+", Enumerable.Repeat("1", 120));
        Assert.True(PridanorCalculator.TryCalculate(sum.Substring(0, 239), out _, out _));
        Assert.False(PridanorCalculator.TryCalculate(sum + "+1", out _, out _));
    }
}

public class RouterRuleTests
{
    /// <summary>
    /// The cases use phrasings where rules overlap. Latest driver news goes to general-current,
    /// while asking whether my gpu driver is the latest goes to driver.
    /// </summary>
    [Theory]
    [InlineData("check my pc for crashes", "full-review")]
    [InlineData("uninstall the driver", "driver")]
    [InlineData("gpu memory error", "memory-diagnostic")]
    [InlineData("my gpu is overheating", "gpu-diagnostic")]
    [InlineData("what's my ping", "live-lag")]
    [InlineData("is my latency high", "live-lag")]
    [InlineData("am i lagging right now", "live-lag")]
    [InlineData("why does my connection drop", "network")]
    [InlineData("latest driver release news", "general-current")]
    [InlineData("is my gpu driver the latest", "driver")]
    [InlineData("did my fps drop earlier", "performance")]
    [InlineData("what does the refresh button do", "app-refresh")]
    public void RulesRunInTheirStatedOrder(string question, string intent)
    {
        Assert.Equal(intent, PridanorAssistantRouter.Intent(question, "NONE"));
    }

    /// <summary>
    /// Active-game terms count only with four or more letters: elden matches Elden Ring, while Go
    /// and Now are too short. NONE disables game matching, and mentioning the app yields app even
    /// when the game term matches.
    /// </summary>
    [Theory]
    [InlineData("tips for elden", "Elden Ring", "game-current")]
    [InlineData("go now tips", "Go Now", "general")]
    [InlineData("tips for elden", "NONE", "general")]
    [InlineData("tips for elden in the app", "Elden Ring", "app")]
    public void ActiveGameTermsNeedFourCharacters(string question, string game, string intent)
    {
        Assert.Equal(intent, PridanorAssistantRouter.Intent(question, game));
    }

    [Fact]
    public void RefreshRateIsNotAnAppRefresh()
    {
        Assert.NotEqual("app-refresh", PridanorAssistantRouter.Intent("what is a good refresh rate", "NONE"));
        Assert.NotEqual("app-refresh", PridanorAssistantRouter.Intent("what does a monitor refresh rate mean", "NONE"));
    }

    /// <summary>
    /// Tools can be shared: hardware and tuning use one tool, app and app-refresh another, and
    /// storage-diagnostic and full-review a third.
    /// </summary>
    [Theory]
    [InlineData("saved-performance", "pridanor.performance.saved-event")]
    [InlineData("crash", "pridanor.crash.review")]
    [InlineData("driver", "pridanor.driver.review")]
    [InlineData("hardware", "pridanor.hardware.review")]
    [InlineData("tuning", "pridanor.hardware.review")]
    [InlineData("storage-diagnostic", "pridanor.hardware.component-diagnosis")]
    [InlineData("network", "pridanor.network.review")]
    [InlineData("live-lag", "pridanor.network.lag-attribution")]
    [InlineData("game-current", "pridanor.game.research")]
    [InlineData("general-current", "pridanor.web.research")]
    [InlineData("math", "pridanor.math.calculate")]
    [InlineData("app", "pridanor.app.knowledge")]
    [InlineData("app-refresh", "pridanor.app.knowledge")]
    [InlineData("full-review", "pridanor.hardware.component-diagnosis")]
    public void EveryIntentHasATool(string intent, string tool)
    {
        Assert.Equal(tool, PridanorAssistantRouter.Tool(intent));
    }
}

public class PresenterRuleTests
{
    /// <summary>
    /// Device-diagnosis families get two next steps and research intents none. An unlisted intent
    /// falls back to the generic headline.
    /// </summary>
    [Theory]
    [InlineData("full-review", "PC health review", 2)]
    [InlineData("driver", "Driver diagnosis", 2)]
    [InlineData("live-lag", "Lag and network diagnosis", 2)]
    [InlineData("tuning", "Hardware and tuning diagnosis", 2)]
    [InlineData("memory-diagnostic", "RAM and memory diagnosis", 2)]
    [InlineData("gpu-diagnostic", "GPU and graphics diagnosis", 2)]
    [InlineData("cpu-diagnostic", "CPU and platform diagnosis", 2)]
    [InlineData("bios-diagnostic", "BIOS and firmware diagnosis", 2)]
    [InlineData("storage-diagnostic", "Storage diagnosis", 2)]
    [InlineData("general-current", "Current researched answer", 0)]
    [InlineData("game-current", "Current game research", 0)]
    [InlineData("fan-diagnostic", "Pridanor answer", 0)]
    public void EachFamilyHasItsHeadlineAndSteps(string intent, string headline, int steps)
    {
        var presentation = PridanorAssistantPresenter.Build(intent, "", "");
        Assert.Equal(headline, presentation.Headline);
        Assert.Equal(steps, presentation.NextSteps.Count);
        Assert.Equal(PridanorAssistantRouter.RequiresDeviceEvidence(intent), presentation.Diagnostic);
    }

    [Fact]
    public void IntentIsNormalisedAndLabelsDefault()
    {
        // The intent is trimmed and matched regardless of case. Null inputs fall back to the
        // generic headline, LIMITED and "Pridanor evidence". A given confidence is trimmed and
        // upper-cased, while the evidence label is only trimmed.
        Assert.Equal("Crash and stability diagnosis", PridanorAssistantPresenter.Build(" CRASH ", "", "").Headline);
        var none = PridanorAssistantPresenter.Build(null!, null!, null!);
        Assert.Equal("Pridanor answer", none.Headline);
        Assert.False(none.Diagnostic);
        Assert.Equal("LIMITED", none.ConfidenceLabel);
        Assert.Equal("Pridanor evidence", none.EvidenceLabel);
        var labelled = PridanorAssistantPresenter.Build("math", " moderate ", " Live Telemetry ");
        Assert.Equal("MODERATE", labelled.ConfidenceLabel);
        Assert.Equal("Live Telemetry", labelled.EvidenceLabel);
    }
}
