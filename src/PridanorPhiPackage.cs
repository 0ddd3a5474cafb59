/*
 * Holds fixed names and download-size estimates for the packaged local model, and recognizes which
 * requested model names mean this package.
 */
using System;

namespace SelleLia;

internal static class PridanorPhiPackage
{
    public const string ProductModel = "pridanor-optimized-phi:1.0";
    public const string Foundation = "Microsoft Phi-4-mini-instruct";
    public const string Quantization = "Q4_K_M";
    public const long EstimatedDownloadMinimum = 2_300_000_000;
    public const long EstimatedDownloadMaximum = 2_800_000_000;

    /// <summary>
    /// True for null or blank input and for the three listed names, compared after trimming and
    /// ignoring case.
    /// </summary>
    public static bool IsProductRequest(string value)
    {
        var normalized = (value ?? "").Trim();
        return string.IsNullOrWhiteSpace(normalized) ||
               string.Equals(normalized, "pridanor-optimized-phi", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, ProductModel, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "pridanor-gaming-ai", StringComparison.OrdinalIgnoreCase);
    }

    public static string DownloadRange()
    {
        // Fixed text that matches the two byte estimates in decimal gigabytes.
        return "2.3–2.8 GB";
    }
}
