/*
 * Links a desktop app to a remote relay over a WebSocket so that mobile devices can read a small
 * set of local API routes. Start launches a background loop that connects with a persisted device
 * id, a persisted secret and a rotating pairing code, then reconnects after close or failure. Each
 * inbound text message is parsed as a request envelope, checked against a route allow-list,
 * forwarded to the local HTTP API with a bearer token read from disk, and answered with a JSON
 * response envelope. Connection state, the pairing code and the last error are shared under one
 * lock with StatusJson and the QR code generator.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QRCoder;

namespace SelleLia;

internal sealed class PridanorMobileRelayClient : IDisposable
{
    /// <summary>
    /// Cap on one reassembled relay message (1 MiB); going over it drops the connection.
    /// </summary>
    private const int MaximumMessageBytes = 1024 * 1024;
    private readonly string dataDirectory;
    private readonly int privateApiPort;
    private CancellationTokenSource? cancellation;
    private Task? worker;
    /// <summary>
    /// Allows long local calls; a relay request waits at most 185 s for the local API.
    /// </summary>
    private readonly HttpClient loopback = new() { Timeout = TimeSpan.FromSeconds(185) };
    /// <summary>
    /// Guards pairingCode, pairingExpiresAt, state, lastError and lastConnectedAt, which the worker
    /// and the public methods touch from different threads.
    /// </summary>
    private readonly object stateLock = new();
    private string pairingCode = "";
    private string lastError = "";
    private string state = "NOT CONFIGURED";
    /// <summary>
    /// DateTime.MinValue means no code has been issued yet, so it reads as already expired.
    /// </summary>
    private DateTime pairingExpiresAt = DateTime.MinValue;
    private DateTime lastConnectedAt = DateTime.MinValue;

    public PridanorMobileRelayClient(string dataDirectory, int privateApiPort = 17871)
    {
        this.dataDirectory = dataDirectory;
        this.privateApiPort = privateApiPort;
    }

    private string DeviceIdPath => Path.Combine(dataDirectory, "mobile-relay-device-id.txt");
    private string SecretPath => Path.Combine(dataDirectory, "mobile-relay-desktop-secret.txt");
    private string RelayUrlPath => Path.Combine(dataDirectory, "mobile-relay-url.txt");
    private string PrivateTokenPath => Path.Combine(dataDirectory, "mobile-bridge-token.txt");
    /// <summary>
    /// A random GUID in "D" format, created on first use and then read back from the data
    /// directory.
    /// </summary>
    public string DeviceId => LoadOrCreate(DeviceIdPath, () => Guid.NewGuid().ToString("D"));
    public string RelayUrl => PridanorSettings.Read("PRIDANOR_RELAY_URL", "https://pridanor-device-relay.example");

    public void Start()
    {
        // A second call is ignored while a worker exists; Dispose does not clear it, so the client
        // cannot be restarted.
        if (worker != null) return;
        cancellation = new CancellationTokenSource();
        RotatePairingCode();
        worker = Task.Run(() => Run(cancellation.Token));
    }

    public void RotatePairingCode()
    {
        lock (stateLock)
        {
            // Upper bound is exclusive, giving 0..999999; "D6" zero-pads, so 4217 becomes
            // "004217".
            pairingCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            pairingExpiresAt = DateTime.UtcNow.AddMinutes(10);
        }
    }

    public string StatusJson()
    {
        lock (stateLock)
        {
            // configured and managedRelayAvailable both just mean that RelayUrl is not blank;
            // lastConnectedAt is empty until the first successful connect.
            return JsonSerializer.Serialize(new
            {
                ok = true,
                configured = !string.IsNullOrWhiteSpace(RelayUrl),
                connected = state == "CONNECTED",
                state,
                pairingExpiresAt = pairingExpiresAt.ToString("o"),
                lastConnectedAt = lastConnectedAt == DateTime.MinValue ? "" : lastConnectedAt.ToString("o"),
                lastError,
                managedRelayAvailable = !string.IsNullOrWhiteSpace(RelayUrl)
            });
        }
    }

    public byte[] PairingQrPng()
    {
        string code;
        // Monitor locks are reentrant, so RotatePairingCode can take stateLock again here; an
        // expired code is renewed before it goes into the QR image.
        lock (stateLock) { if (pairingExpiresAt <= DateTime.UtcNow) RotatePairingCode(); code = pairingCode; }
        var payload = $"pridanor://pair?v=1&device={Uri.EscapeDataString(DeviceId)}&code={Uri.EscapeDataString(code)}";
        using var data = QRCodeGenerator.GenerateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        using var png = new PngByteQRCode(data);
        // Renders 8 pixels per module using the given RGB colors and returns PNG bytes.
        return png.GetGraphic(8, new byte[] { 165, 255, 79 }, new byte[] { 9, 11, 13 }, true);
    }

    private async Task Run(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            var relayUrl = RelayUrl;
            // Without a relay URL the loop polls every 5 s until one is set or the client stops.
            if (string.IsNullOrWhiteSpace(relayUrl)) { SetState("NOT CONFIGURED", ""); await Delay(5000, stop); continue; }
            if (pairingExpiresAt <= DateTime.UtcNow) RotatePairingCode();
            try
            {
                using var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("X-Pridanor-Desktop-Secret", LoadOrCreate(SecretPath, CreateSecret));
                // The pairing code is read once, at connect time; a code rotated later is not sent
                // until the next reconnect.
                lock (stateLock) socket.Options.SetRequestHeader("X-Pridanor-Pairing-Code", pairingCode);
                var relayWebSocketUrl = new Uri((relayUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" : relayUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws://" : "wss://") + relayUrl.Replace("https://", "").Replace("http://", "").TrimEnd('/') + "/v1/desktop/connect/" + DeviceId);
                SetState("CONNECTING", "");
                await socket.ConnectAsync(relayWebSocketUrl, stop);
                lock (stateLock) { state = "CONNECTED"; lastError = ""; lastConnectedAt = DateTime.UtcNow; }
                // A normal close returns here and the loop reconnects at once; any other failure
                // lands in the catch below, which sets RECONNECTING with the message and waits 3
                // s.
                await Receive(socket, stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception ex) { SetState("RECONNECTING", ex.Message); await Delay(3000, stop); }
        }
    }

    private async Task Receive(ClientWebSocket socket, CancellationToken stop)
    {
        var buffer = new byte[8192];
        while (socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                // Fragments are gathered 8 KB at a time until EndOfMessage, so one request may
                // take several reads.
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop);
                if (result.MessageType == WebSocketMessageType.Close) return;
                // Throwing rather than truncating ends Receive, so the connection is rebuilt
                // through Run's catch.
                if (message.Length + result.Count > MaximumMessageBytes) throw new InvalidOperationException("Relay request exceeded the safe size limit.");
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            var response = await Proxy(Encoding.UTF8.GetString(message.ToArray()), stop);
            var bytes = Encoding.UTF8.GetBytes(response);
            // Requests are handled one at a time: the next message is not read until this reply is
            // sent.
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, stop);
        }
    }

    private async Task<string> Proxy(string json, CancellationToken stop)
    {
        string id = "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            var value = doc.RootElement;
            // id is captured first so that a later failure can still be answered with the right
            // id; a missing id or route throws and comes back as a 502.
            id = value.GetProperty("id").GetString() ?? "";
            string route = value.GetProperty("route").GetString() ?? "";
            string method = value.TryGetProperty("method", out var httpMethod) ? httpMethod.GetString() ?? "GET" : "GET";
            // Clip media routes need a 32-character hex id followed by /stream or /thumbnail,
            // matched case-insensitively.
            bool clipMedia = route == "/v1/mobile/clips" || route == "/v1/clips" || Regex.IsMatch(route, "^/v1/mobile/clips/[a-f0-9]{32}/(?:stream|thumbnail)$", RegexOptions.IgnoreCase);
            bool sessionRead = route == "/v1/mobile/sessions" || route == "/v1/sessions";
            // Only exact "GET" passes, and only for health, live, clip list or media, and session
            // list routes; anything else gets 403 without touching the local API.
            if (method != "GET" || (route != "/health" && route != "/v1/mobile/live" && !clipMedia && !sessionRead)) return Reply(id, 403, "{\"error\":\"route_not_allowed\"}");
            if (route != "/health" && route != "/v1/mobile/live" && route != "/v1/chat" && route != "/v1/model/health" && !clipMedia && !sessionRead) return Reply(id, 403, "{\"ok\":false,\"error\":\"route_not_allowed\"}");
            using var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{privateApiPort}{route}");
            if (route != "/health")
            {
                // Every route except /health sends the bearer token from disk; a missing token
                // file throws and becomes a 502 reply.
                var token = File.ReadAllText(PrivateTokenPath).Trim();
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (value.TryGetProperty("range", out var range) && range.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(range.GetString()))
                request.Headers.TryAddWithoutValidation("Range", range.GetString());
            if (method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                var body = value.TryGetProperty("body", out var node) ? node.GetRawText() : "{}";
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            using var result = await loopback.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop);
            // Media bodies are binary and cannot go into JSON as text, so they are sent
            // base64-encoded along with their content type and range headers.
            if (route.EndsWith("/stream", StringComparison.OrdinalIgnoreCase) || route.EndsWith("/thumbnail", StringComparison.OrdinalIgnoreCase))
            {
                var binary = await result.Content.ReadAsByteArrayAsync(stop);
                var contentRange = result.Content.Headers.ContentRange?.ToString() ?? "";
                var type = result.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
                return JsonSerializer.Serialize(new { type = "response", id, status = (int)result.StatusCode, bodyBase64 = Convert.ToBase64String(binary), contentType = type, contentRange, acceptRanges = "bytes", contentLength = binary.Length });
            }
            var text = await result.Content.ReadAsStringAsync(stop);
            return Reply(id, (int)result.StatusCode, text);
        }
        catch (Exception ex) { return Reply(id, 502, JsonSerializer.Serialize(new { ok = false, error = "Pridanor desktop request failed: " + ex.Message })); }
    }

    private static string Reply(string id, int status, string body)
    {
        object payload;
        // A JSON body is embedded as structured JSON; non-JSON text, including an empty body, is
        // wrapped as { text = body }.
        try { payload = JsonSerializer.Deserialize<object>(body) ?? new { }; } catch { payload = new { text = body }; }
        return JsonSerializer.Serialize(new { type = "response", id, status, body = payload });
    }

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters with one pad; trimming and the URL-safe swaps
    /// give 43 characters.
    /// </summary>
    private static string CreateSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string LoadOrCreate(string path, Func<string> create)
    {
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                if (!string.IsNullOrWhiteSpace(existing)) return existing;
            }
            var created = create();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, created + Environment.NewLine);
            return created;
        }
        catch { return create(); }
    }

    private void SetState(string value, string error)
    {
        lock (stateLock) { state = value; lastError = error ?? ""; }
    }

    private static async Task Delay(int milliseconds, CancellationToken stop)
    {
        // Cancellation is swallowed so that the caller's loop condition decides whether to stop.
        try { await Task.Delay(milliseconds, stop); } catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        try { cancellation?.Cancel(); } catch { }
        // Waits at most 1.5 s for the loop to exit, ignoring any errors, before releasing the
        // token source and the HTTP client.
        try { worker?.Wait(1500); } catch { }
        cancellation?.Dispose();
        loopback.Dispose();
    }
}
