using System.Diagnostics;

namespace SelleLia.Tests;

internal static class TestSupport
{
    public const int RelayPort = 18091;
    /// <summary>Where the stand-ins of stubs/ read the files that a test writes for them.</summary>
    public static readonly string StubData = TempDirectory();

    /// <summary>
    /// Runs before any test: the program's data directory (LocalApplicationData, which Mono takes
    /// from XDG_DATA_HOME) goes to a fresh temporary folder, so tests never touch a user's data, and
    /// every address setting points at this machine before any class reads it.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void IsolateDataDirectory()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDirectory());
        Environment.SetEnvironmentVariable("SELLELIA_STUB_DATA", StubData);
        Environment.SetEnvironmentVariable("PRIDANOR_CLOUD_GATEWAY", "http://127.0.0.1:18090");
        Environment.SetEnvironmentVariable("PRIDANOR_CLOUD_AUTH", "http://127.0.0.1:18090/auth/v1");
        Environment.SetEnvironmentVariable("PRIDANOR_RELAY_URL", "http://127.0.0.1:" + RelayPort);
        Environment.SetEnvironmentVariable("PRIDANOR_GATEWAY_PROBE", "127.0.0.1");
        Environment.SetEnvironmentVariable("PRIDANOR_INTERNET_PROBE", "127.0.0.1");
    }

    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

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
