using System.Diagnostics;
using System.Globalization;

namespace SelleLia;

/// <summary>
/// Pulls still frames out of a saved clip with ffmpeg, run as a child process from PATH.
/// </summary>
internal static class ReplayClipComposer
{
    /// <summary>
    /// Returns up to count JPEG frames spread evenly through the clip, each with its time in
    /// seconds. A missing clip, a missing ffmpeg or an unreadable file gives an empty list.
    /// </summary>
    public static async Task<List<(double, byte[])>> ExtractFramesAsync(string path, int count)
    {
        var frames = new List<(double, byte[])>();
        if (count <= 0 || !File.Exists(path)) return frames;
        try
        {
            var probe = await RunAsync("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + path + "\"");
            double.TryParse(System.Text.Encoding.UTF8.GetString(probe).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var duration);
            for (var i = 0; i < count; i++)
            {
                // Frames are taken from the middle of equal slices, so the first is never a black
                // opening frame; an unknown duration takes the first frame.
                var at = duration > 0 ? duration * (i + 0.5) / count : 0;
                var jpeg = await RunAsync("ffmpeg", "-v error -ss " + at.ToString("0.###", CultureInfo.InvariantCulture) +
                    " -i \"" + path + "\" -frames:v 1 -f image2pipe -vcodec mjpeg -");
                if (jpeg.Length > 0) frames.Add((at, jpeg));
            }
        }
        catch
        {
            frames.Clear();
        }
        return frames;
    }

    private static async Task<byte[]> RunAsync(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
        })!;
        using var output = new MemoryStream();
        var errors = process.StandardError.ReadToEndAsync();
        await process.StandardOutput.BaseStream.CopyToAsync(output);
        await errors;
        process.WaitForExit();
        return process.ExitCode == 0 ? output.ToArray() : Array.Empty<byte>();
    }
}
