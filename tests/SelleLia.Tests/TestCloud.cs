using System.Net;
using System.Text;

namespace SelleLia.Tests;

/// <summary>
/// The tests' own cloud on 127.0.0.1:18090, where the module initializer points
/// PridanorCloudClient.Instance: sign-in, account (unpaid unless a test sets Paid), chat and research
/// answers that the test chooses.
/// </summary>
internal static class TestCloud
{
    /// <summary>
    /// The test classes that sign the shared client in or read its state run in this one collection,
    /// so never in parallel with each other.
    /// </summary>
    public const string Collection = "Shared cloud client";
    public static volatile bool Paid;
    public static volatile string ChatAnswer = "cloud answer";
    public static volatile string ResearchJson = "{\"answer\":\"found\",\"records\":[]}";
    private static HttpListener? listener;

    public static void SignIn()
    {
        lock (typeof(TestCloud))
        {
            if (listener == null)
            {
                listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:18090/");
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }
            if (!PridanorCloudClient.Instance.SignedIn) PridanorCloudClient.Instance.SignIn("player@example.com", "secret");
        }
    }

    private static void Serve()
    {
        while (true)
        {
            var context = listener!.GetContext();
            var json = context.Request.Url!.AbsolutePath switch
            {
                "/auth/v1/token" => "{\"access_token\":\"a\",\"refresh_token\":\"r\",\"expires_in\":3600,\"user\":{\"email\":\"player@example.com\"}}",
                "/v1/account" => Paid
                    ? "{\"subscription\":{\"plan_code\":\"pro\",\"status\":\"active\",\"current_period_end\":null}}"
                    : "{\"subscription\":{\"plan_code\":\"free\",\"status\":\"inactive\",\"current_period_end\":null}}",
                "/v1/devices/register" => "{\"allowed\":true}",
                "/v1/openai/chat" => "{\"answer\":" + System.Text.Json.JsonSerializer.Serialize(ChatAnswer) + "}",
                "/v1/openai/research" => ResearchJson,
                _ => "{}"
            };
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
