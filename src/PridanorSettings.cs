namespace SelleLia;

/// <summary>
/// Addresses that a run may point elsewhere, read from PRIDANOR_ environment variables the way
/// PridanorModelRuntime reads its own: trimmed, and whitespace-only counts as unset.
/// </summary>
internal static class PridanorSettings
{
    public static string Read(string name, string fallback)
    {
        var value = (Environment.GetEnvironmentVariable(name) ?? "").Trim();
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }
}
