using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelleLia;

/// <summary>
/// Lists the saved .mp4 clips in the data directory's Clips folder for the phone. This program
/// records no video itself; it only serves clips that are already there.
/// </summary>
internal sealed class CaptureManager
{
    private readonly string directory;

    public CaptureManager(string? directory = null)
    {
        this.directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PridanorOpenAiControl", "Clips");
    }

    /// <summary>
    /// The id is the first 16 bytes of a SHA-256 over the lower-cased file name, so a clip keeps its
    /// id across restarts and no path is ever taken from the request.
    /// </summary>
    private static string Id(string path)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFileName(path).ToLowerInvariant()));
        return BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
    }

    private IEnumerable<FileInfo> Clips() =>
        Directory.Exists(directory)
            ? new DirectoryInfo(directory).GetFiles("*.mp4").OrderByDescending(file => file.LastWriteTimeUtc)
            : Enumerable.Empty<FileInfo>();

    public string MobileClipsJson(string streamPrefix, string thumbnailPrefix)
    {
        return JsonSerializer.Serialize(Clips().Select(file =>
        {
            var id = Id(file.FullName);
            return new
            {
                id,
                title = Path.GetFileNameWithoutExtension(file.Name),
                size = file.Length,
                time = file.LastWriteTimeUtc.ToString("o"),
                stream = streamPrefix + id + "/stream",
                thumbnail = thumbnailPrefix + id + "/thumbnail"
            };
        }));
    }

    public string? MobileClipPath(string id) =>
        Clips().FirstOrDefault(file => string.Equals(Id(file.FullName), id, StringComparison.OrdinalIgnoreCase))?.FullName;
}
