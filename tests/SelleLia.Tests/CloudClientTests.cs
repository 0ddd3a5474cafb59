/*
 * Drives PridanorCloudClient through an in-memory HttpMessageHandler that answers each request by
 * its path and records every path it sees. The tests cover a session kept in a file, subscription
 * entitlement, mapping of errors to user messages, a response size limit and sign-out. Each test
 * builds its client over its own temp path, so no session carries from one test to another.
 */
using System.Net;
using System.Text;

namespace SelleLia.Tests;

public class CloudClientTests
{
    /// <summary>
    /// Answers the client's calls from the test itself, by path; this is the only place where an
    /// account may be answered as paid.
    /// </summary>
    private sealed class Cloud : HttpMessageHandler
    {
        /// <summary>
        /// Free and inactive unless a test sets another subscription when it builds the Cloud.
        /// </summary>
        public string Subscription = "{\"plan_code\":\"free\",\"status\":\"inactive\",\"current_period_end\":null}";
        /// <summary>
        /// Hooks that replace the research and logout answers. When a hook is null, the default
        /// reply in SendAsync is used.
        /// </summary>
        public Func<HttpRequestMessage, HttpResponseMessage>? Research, Logout;
        /// <summary>
        /// Lets a test check which endpoints were hit, and how many times.
        /// </summary>
        public readonly List<string> Calls = new();

        public static HttpResponseMessage Json(HttpStatusCode status, string json) => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            Calls.Add(path);
            // Any path not listed gives 404.
            return Task.FromResult(path switch
            {
                "/auth/v1/token" => Json(HttpStatusCode.OK, "{\"access_token\":\"a\",\"refresh_token\":\"r\",\"expires_in\":3600,\"user\":{\"email\":\"player@example.com\",\"user_metadata\":{\"full_name\":\"Player\"}}}"),
                "/auth/v1/logout" => Logout?.Invoke(request) ?? new HttpResponseMessage(HttpStatusCode.NoContent),
                "/v1/account" => Json(HttpStatusCode.OK, "{\"subscription\":" + Subscription + "}"),
                "/v1/devices/register" => Json(HttpStatusCode.OK, "{\"allowed\":true}"),
                "/v1/openai/chat" => Json(HttpStatusCode.OK, "{\"answer\":\"cloud answer\"}"),
                "/v1/openai/research" => Research?.Invoke(request) ?? Json(HttpStatusCode.OK, "{\"answer\":\"found\",\"records\":[]}"),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound)
            });
        }
    }

    private static List<Dictionary<string, string>> Question(string text) => new() { new() { ["role"] = "user", ["content"] = text } };

    [Fact]
    public void SignInSessionSurvivesANewClientOnTheSameStorage()
    {
        // The second client, built on the same path, must read back the session that the first one
        // stored.
        var path = Path.Combine(TestSupport.TempDirectory(), "cloud-session.dpapi");
        var first = new PridanorCloudClient(new Cloud(), path);
        // The spaces around the email are trimmed; the profile check below expects the bare
        // address.
        first.SignIn(" player@example.com ", "secret");
        var second = new PridanorCloudClient(new Cloud(), path);
        Assert.True(second.SignedIn);
        Assert.Contains("\"email\":\"player@example.com\",\"displayName\":\"Player\"", second.ProfileJson());
    }

    [Fact]
    public void PaidActiveAccountIsEntitledAndRegistersOnce()
    {
        // The plan is active with a period ending 10 days ahead, so the account is entitled.
        var cloud = new Cloud { Subscription = "{\"plan_code\":\"pro\",\"status\":\"active\",\"current_period_end\":\"" + DateTime.UtcNow.AddDays(10).ToString("o") + "\"}" };
        var client = new PridanorCloudClient(cloud, Path.Combine(TestSupport.TempDirectory(), "s"));
        client.SignIn("player@example.com", "secret");
        Assert.True(client.HasSubscription());
        Assert.Contains("cloud answer", client.Chat(Question("write me a poem")));
        // Exactly one device registration over sign-in, the entitlement check and chat.
        Assert.Single(cloud.Calls, "/v1/devices/register");
    }

    /// <summary>
    /// Three refused cases: a free plan, an active plan whose period ended in 2020, and a canceled
    /// plan.
    /// </summary>
    [Theory]
    [InlineData("{\"plan_code\":\"free\",\"status\":\"inactive\",\"current_period_end\":null}")]
    [InlineData("{\"plan_code\":\"pro\",\"status\":\"active\",\"current_period_end\":\"2020-01-01T00:00:00Z\"}")]
    [InlineData("{\"plan_code\":\"pro\",\"status\":\"canceled\",\"current_period_end\":null}")]
    public void UnpaidOrLapsedAccountIsRefusedChatButMayResearch(string subscription)
    {
        var cloud = new Cloud { Subscription = subscription };
        var client = new PridanorCloudClient(cloud, Path.Combine(TestSupport.TempDirectory(), "s"));
        client.SignIn("player@example.com", "secret");
        Assert.False(client.HasSubscription());
        Assert.Contains("\"entitled\":false", client.ProfileJson());
        var refused = Assert.Throws<InvalidOperationException>(() => client.Chat(Question("write me a poem")));
        Assert.Equal("An active Pridanor subscription is required to use cloud AI.", refused.Message);
        Assert.Contains("found", client.Research("latest news"));
        // Chat is refused before any request is sent, and no device is registered.
        Assert.DoesNotContain("/v1/openai/chat", cloud.Calls);
        Assert.DoesNotContain("/v1/devices/register", cloud.Calls);
    }

    [Fact]
    public void CloudCallsNeedASignIn()
    {
        var client = new PridanorCloudClient(new Cloud(), Path.Combine(TestSupport.TempDirectory(), "s"));
        // Without a sign-in, the call throws before it reaches the handler.
        Assert.StartsWith("Open Cloud account from the Pridanor tray icon", Assert.Throws<InvalidOperationException>(() => client.Research("latest news")).Message);
    }

    /// <summary>
    /// The error code in the body refines the message for a status. A plain 429 and
    /// research_daily_limit give different texts, while 404 and openai_not_configured give the same
    /// text. A body that is not JSON falls back to the status number.
    /// </summary>
    [Theory]
    [InlineData(401, "{}", "Sign in again to your Pridanor account.")]
    [InlineData(403, "{}", "Cloud access was denied.")]
    [InlineData(404, "{}", "The OpenAI edition is not activated")]
    [InlineData(400, "{\"error\":\"openai_not_configured\"}", "The OpenAI edition is not activated")]
    [InlineData(429, "{}", "Your request limit was reached.")]
    [InlineData(429, "{\"error\":\"research_daily_limit\"}", "Today's research allowance is used.")]
    [InlineData(409, "{\"error\":\"duplicate_request\"}", "This request was already submitted.")]
    [InlineData(500, "not json", "Cloud request failed (HTTP 500).")]
    public void SendMapsErrorsToUserMessages(int status, string body, string message)
    {
        var cloud = new Cloud { Research = _ => Cloud.Json((HttpStatusCode)status, body) };
        var client = new PridanorCloudClient(cloud, Path.Combine(TestSupport.TempDirectory(), "s"));
        client.SignIn("player@example.com", "secret");
        Assert.StartsWith(message, Assert.Throws<InvalidOperationException>(() => client.Research("latest news")).Message);
    }

    [Fact]
    public void OversizeResponseIsRefused()
    {
        // The body is a JSON string of 1,048,577 characters plus two quotes, or 1,048,579 bytes,
        // which is more than 1 MiB.
        var cloud = new Cloud { Research = _ => Cloud.Json(HttpStatusCode.OK, "\"" + new string('x', 1_048_577) + "\"") };
        var client = new PridanorCloudClient(cloud, Path.Combine(TestSupport.TempDirectory(), "s"));
        client.SignIn("player@example.com", "secret");
        Assert.Equal("The cloud response exceeded the safe size limit.", Assert.Throws<InvalidOperationException>(() => client.Research("latest news")).Message);
    }

    [Fact]
    public void SignOutClearsTheSessionEvenWhenLogoutFails()
    {
        var path = Path.Combine(TestSupport.TempDirectory(), "s");
        // The logout call fails, but sign-out must still clear the session in memory and on disk.
        var cloud = new Cloud { Logout = _ => throw new HttpRequestException("offline") };
        var client = new PridanorCloudClient(cloud, path);
        client.SignIn("player@example.com", "secret");
        client.SignOut();
        Assert.Contains("/auth/v1/logout", cloud.Calls);
        Assert.False(client.SignedIn);
        // A new client built on the same path shows that the stored session was removed.
        Assert.False(new PridanorCloudClient(new Cloud(), path).SignedIn);
        Assert.StartsWith("{\"signedIn\":false,\"email\":\"\"", client.ProfileJson());
    }
}
