using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;

namespace SelleLia;

/// <summary>
/// .NET Framework 4.8 lacks these newer members, which the rest of the program calls as if they
/// were built in; Polyfill does not add them, so they are declared here as C# 14 extension members.
/// </summary>
internal static class FrameworkCompat
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(Environment)
    {
        // Stopwatch is monotonic and 64-bit, so unlike Environment.TickCount it never wraps.
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    // Newer frameworks make MatchCollection an IEnumerable<Match>; here it is only non-generic.
    extension(MatchCollection matches)
    {
        public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => matches.Cast<Match>().Select(selector);
    }
}
