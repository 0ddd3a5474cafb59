/*
 * Reports update status as a fixed JSON object that says no update is available or required, along
 * with the preview channel and the running assembly's version.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelleLia;

internal static class PridanorReleaseCheck
{
    public static string Status()
    {
        return JsonSerializer.Serialize(new
        {
            available = false,
            required = false,
            releaseChannel = "openai-preview",
            installedVersion = typeof(PridanorReleaseCheck).Assembly.GetName().Version!.ToString(),
            message = "Preview updates are installed from this workspace until its own release channel is published."
        });
    }

    private static readonly object Gate = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static DateTime nextCheck = DateTime.MinValue;
    /// <summary>
    /// Starts as a no-update result with the same first two fields as Status.
    /// </summary>
    private static string cached = "{\"available\":false,\"required\":false}";
}
