using System.Diagnostics;

namespace SelleLia.Tests;

internal static class TestSupport
{
    public static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "sellelia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A one-second test clip made by ffmpeg's own test source.</summary>
    public static void MakeClip(string path)
    {
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y -f lavfi -i testsrc=size=160x120:rate=10 -t 1 -pix_fmt yuv420p \"" + path + "\"") { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
    }
}
