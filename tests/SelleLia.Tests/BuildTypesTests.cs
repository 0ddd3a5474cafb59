/*
 * Checks that PridanorFocusedAnswer.Performance answers from a fresh snapshot, refuses frames
 * older than the window, and handles a blank game.
 */
namespace SelleLia.Tests;

public class BuildTypesTests
{
    [Fact]
    public void FocusedAnswerReadsFreshSnapshotAndDropsStaleFrames()
    {
        var snapshot = new PridanorTelemetrySnapshot { ActiveGame = "Game", FocusState = "FOCUSED", Fps = 61.96, OnePercentLow = 40, FramesSampledAtUtc = DateTime.UtcNow };
        Assert.StartsWith("Your 1% low is 40 FPS", PridanorFocusedAnswer.Performance("what is my 1% low", snapshot, null));

        // Six seconds falls past the 5-second frames window.
        snapshot.FramesSampledAtUtc = DateTime.UtcNow.AddSeconds(-6);
        Assert.StartsWith("I don't have a fresh FPS reading yet", PridanorFocusedAnswer.Performance("what's my fps", snapshot, null));

        var blank = new PridanorTelemetrySnapshot { ActiveGame = " ", FocusState = "FOCUSED", Fps = 60, FramesSampledAtUtc = DateTime.UtcNow };
        Assert.StartsWith("No game is active", PridanorFocusedAnswer.Performance("what's my fps", blank, null));
        // The passed snapshot itself has been normalized in place.
        Assert.Equal("NONE", blank.ActiveGame);
    }
}
