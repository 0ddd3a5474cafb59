// Stand-in for the cloud services that selleLia talks to and that cannot be had here: the sign-in
// service (/auth/v1), the cloud gateway (/v1/account, /v1/openai/research) and the device relay
// (the desktop's WebSocket at /v1/desktop/connect/{deviceId}, and /v1/phone/* for what a phone app
// would call: pair with the QR code's device id and code, then send requests to the desktop).
// It keeps its own state in memory, checks users against users.json beside it, never answers a
// paid plan, and is only ever bound to 127.0.0.1 (start it with --urls http://127.0.0.1:18080).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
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

// ---- Device relay ----
var secrets = new ConcurrentDictionary<string, string>();      // device id -> pinned desktop secret
var desktops = new ConcurrentDictionary<string, Desktop>();    // device id -> connected desktop
var phones = new ConcurrentDictionary<string, string>();       // phone token -> device id
app.UseWebSockets();

app.Map("/v1/desktop/connect/{deviceId}", async (HttpContext context, string deviceId) =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    var secret = context.Request.Headers["X-Pridanor-Desktop-Secret"].ToString();
    // The first secret seen for a device is pinned; another desktop claiming that id is refused.
    if (secret.Length == 0 || secrets.GetOrAdd(deviceId, secret) != secret) { context.Response.StatusCode = 403; return; }
    var desktop = new Desktop(await context.WebSockets.AcceptWebSocketAsync(), context.Request.Headers["X-Pridanor-Pairing-Code"].ToString());
    desktops[deviceId] = desktop;
    try { await desktop.Receive(); }
    finally { desktops.TryRemove(new KeyValuePair<string, Desktop>(deviceId, desktop)); }
});

app.MapPost("/v1/phone/pair", async (HttpRequest request) =>
{
    using var body = await JsonDocument.ParseAsync(request.Body);
    var device = body.RootElement.TryGetProperty("device", out var d) ? d.GetString() ?? "" : "";
    var code = body.RootElement.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
    // The desktop's code is good for the 10 minutes after it connected with it.
    if (!desktops.TryGetValue(device, out var desktop) || desktop.Code.Length != 6 || desktop.Code != code || DateTime.UtcNow - desktop.ConnectedAt > TimeSpan.FromMinutes(10))
        return Results.Json(new { error = "pairing_refused" }, statusCode: 403);
    var token = NewToken();
    phones[token] = device;
    return Results.Json(new { token, device });
});

app.MapPost("/v1/phone/request", async (HttpRequest request) =>
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !phones.TryGetValue(header[7..], out var device))
        return Results.Json(new { error = "not_paired" }, statusCode: 401);
    if (!desktops.TryGetValue(device, out var desktop)) return Results.Json(new { error = "desktop_not_connected" }, statusCode: 503);
    using var body = await JsonDocument.ParseAsync(request.Body);
    string? Field(string name) => body.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    var reply = await desktop.Send(new { id = Guid.NewGuid().ToString("N"), route = Field("route") ?? "", method = Field("method") ?? "GET", range = Field("range") });
    return reply == null ? Results.Json(new { error = "desktop_timeout" }, statusCode: 504) : Results.Text(reply, "application/json");
});

app.Run();

record User(string Email, string Password, string FullName);

/// <summary>One connected desktop: requests go out on its socket and replies come back by id.</summary>
sealed class Desktop(WebSocket socket, string code)
{
    public string Code { get; } = code;
    public DateTime ConnectedAt { get; } = DateTime.UtcNow;
    private readonly SemaphoreSlim sending = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> pending = new();

    public async Task<string?> Send(object request)
    {
        var json = JsonSerializer.Serialize(request);
        var id = JsonDocument.Parse(json).RootElement.GetProperty("id").GetString()!;
        var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = reply;
        try
        {
            await sending.WaitAsync();
            try { await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sending.Release(); }
            return await Task.WhenAny(reply.Task, Task.Delay(TimeSpan.FromSeconds(15))) == reply.Task ? reply.Task.Result : null;
        }
        catch (WebSocketException) { return null; }
        finally { pending.TryRemove(id, out _); }
    }

    public async Task Receive()
    {
        var buffer = new byte[64 * 1024];
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            var text = Encoding.UTF8.GetString(message.ToArray());
            try
            {
                var id = JsonDocument.Parse(text).RootElement.GetProperty("id").GetString() ?? "";
                if (pending.TryGetValue(id, out var reply)) reply.TrySetResult(text);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
        }
    }
}
