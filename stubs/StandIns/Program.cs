// Stand-in for the cloud services that selleLia talks to and that cannot be had here: the sign-in
// service (/auth/v1), the cloud gateway (/v1/account, /v1/openai/research) and the device relay.
// It keeps its own state in memory, checks users against users.json beside it, never answers a
// paid plan, and is only ever bound to 127.0.0.1 (start it with --urls http://127.0.0.1:18080).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
var accessTokens = new ConcurrentDictionary<string, string>();   // access token -> email
var refreshTokens = new ConcurrentDictionary<string, string>();  // refresh token -> email
var research = new ConcurrentDictionary<string, int>();          // email|UTC day -> requests
const int ResearchDailyLimit = 3;

static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
string? Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) && accessTokens.TryGetValue(header[7..], out var email) ? email : null;
}
IResult Session(User user)
{
    var access = NewToken(); var refresh = NewToken();
    accessTokens[access] = user.Email; refreshTokens[refresh] = user.Email;
    return Results.Json(new { access_token = access, refresh_token = refresh, token_type = "bearer", expires_in = 3600,
        user = new { email = user.Email, user_metadata = new { full_name = user.FullName } } });
}
IResult AuthError() => Results.Json(new { error = "invalid_grant", error_description = "Invalid login credentials" }, statusCode: 400);

app.MapPost("/auth/v1/token", async (HttpRequest request, string grant_type) =>
{
    if (string.IsNullOrWhiteSpace(request.Headers["apikey"])) return Results.Json(new { error = "no_api_key" }, statusCode: 401);
    using var body = await JsonDocument.ParseAsync(request.Body);
    string Field(string name) => body.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
    if (grant_type == "password")
    {
        var user = users.FirstOrDefault(u => string.Equals(u.Email, Field("email"), StringComparison.OrdinalIgnoreCase) && u.Password == Field("password"));
        return user == null ? AuthError() : Session(user);
    }
    // A refresh token is used once: the new session replaces it.
    if (grant_type == "refresh_token" && refreshTokens.TryRemove(Field("refresh_token"), out var email))
        return Session(users.First(u => u.Email == email));
    return AuthError();
});

app.MapPost("/auth/v1/logout", (HttpRequest request) =>
{
    if (Bearer(request) is not { } email) return Results.Json(new { error = "invalid_token" }, statusCode: 401);
    foreach (var pair in accessTokens.Where(p => p.Value == email).ToList()) accessTokens.TryRemove(pair.Key, out _);
    foreach (var pair in refreshTokens.Where(p => p.Value == email).ToList()) refreshTokens.TryRemove(pair.Key, out _);
    return Results.NoContent();
});

// Every account here is on the unpaid plan; nothing in this stand-in can make it paid.
app.MapGet("/v1/account", (HttpRequest request) =>
    Bearer(request) is { } email
        ? Results.Json(new { email, subscription = new { plan_code = "free", status = "inactive", current_period_end = (string?)null } })
        : Results.Json(new { error = "invalid_token" }, statusCode: 401));

app.MapPost("/v1/openai/research", async (HttpRequest request) =>
{
    if (Bearer(request) is not { } email) return Results.Json(new { error = "invalid_token" }, statusCode: 401);
    var count = research.AddOrUpdate(email + "|" + DateTime.UtcNow.ToString("yyyy-MM-dd"), 1, (_, n) => n + 1);
    if (count > ResearchDailyLimit) return Results.Json(new { error = "research_daily_limit" }, statusCode: 429);
    using var body = await JsonDocument.ParseAsync(request.Body);
    var question = body.RootElement.GetProperty("question").GetString() ?? "";
    var game = body.RootElement.TryGetProperty("gameName", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString() : null;
    var topic = string.IsNullOrWhiteSpace(game) ? question : game + ": " + question;
    return Results.Json(new
    {
        answer = "Stand-in research result for \"" + question + "\". This text comes from the local stand-in cloud, not from the web.",
        records = new[] { new { title = "Stand-in record: " + topic, summary = "A record made by the local stand-in for: " + question,
            source = "selleLia stand-in cloud", published = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            url = "http://127.0.0.1:18080/stand-in/research?q=" + Uri.EscapeDataString(question) } }
    });
});

app.Run();

record User(string Email, string Password, string FullName);
