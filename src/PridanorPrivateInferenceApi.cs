/*
 * Runs a loopback-only HTTP listener that serves bearer-token-protected JSON status, live
 * telemetry, gameplay session summaries, recorded clips and thumbnails, and server-sent event
 * streams. Most data comes from a local bridge service on another port through BridgeGet, which
 * returns a fixed `{"available":false}` object on any failure. Start loads or creates the token
 * file before the listener starts. A background thread then accepts requests and queues each one
 * to the thread pool, where Handle checks the path, method and token before dispatching to a
 * snapshot builder or file writer. Hardware details are cached for five minutes, and Dispose stops
 * the listener, which ends both the accept loop and any running event streams.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelleLia;

sealed class PridanorPrivateInferenceApi : IDisposable
{
    /// <summary>
    /// Body cap used by ReadBody, 64 × 1024 = 65,536 bytes; a declared or actual body above it
    /// makes ReadBody return null.
    /// </summary>
    private const int MaximumRequestBytes = 64 * 1024;
    private readonly string dataDirectory;
    private readonly int bridgePort;
    private readonly int port;
    private readonly Func<string> modelHealth;
    private readonly Func<byte[], string> modelChat;
    /// <summary>
    /// Shared client for every bridge call; BridgeGet also cancels each call after at most a few
    /// seconds, so that shorter limit normally fires before this 180-second timeout.
    /// </summary>
    private readonly HttpClient proxyClient = new() { Timeout = TimeSpan.FromSeconds(180) };
    private readonly SemaphoreSlim requestSlot = new(1, 1);
    private readonly CaptureManager capture;
    /// <summary>
    /// Set by AttachMobileRelay; while null, the pairing routes answer `{"available":false}` and
    /// rotation does nothing.
    /// </summary>
    private Func<string>? mobileRelayStatus;
    private Action? mobileRelayRotate;
    private HttpListener? listener;
    private Thread? listenerThread;
    /// <summary>
    /// Filled by Start through LoadOrCreateToken; Authorized compares every supplied bearer token
    /// against this value.
    /// </summary>
    private string accessToken = "";
    /// <summary>
    /// Last accepted hardware JSON and the UTC time it was stored; MinValue means never filled, so
    /// the first MobileHardwareSnapshot call always asks the bridge.
    /// </summary>
    private string mobileHardwareCache = "{}";
    private DateTime mobileHardwareCachedAt = DateTime.MinValue;

    /// <summary>
    /// Only stores its arguments; nothing listens and no token exists until Start runs.
    /// </summary>
    public PridanorPrivateInferenceApi(string dataDirectory, int bridgePort, Func<string> modelHealth, Func<byte[], string> modelChat, CaptureManager capture, int port = 17871)
    {
        this.dataDirectory = dataDirectory;
        this.bridgePort = bridgePort;
        this.modelHealth = modelHealth;
        this.modelChat = modelChat;
        this.capture = capture;
        this.port = port;
    }

    public static bool IncludedInThisBuild => true;

    public string Endpoint => "http://127.0.0.1:" + port;
    public string TokenPath => Path.Combine(dataDirectory, "mobile-bridge-token.txt");

    /// <summary>
    /// The status delegate's string is written straight out as a JSON response body, so it has to
    /// return JSON text.
    /// </summary>
    public void AttachMobileRelay(Func<string> status, Action rotate)
    {
        mobileRelayStatus = status;
        mobileRelayRotate = rotate;
    }

    public void Start()
    {
        // Calling Start again while a listener exists does nothing.
        if (listener != null) return;
        // Rejects ports below 1024 as well as values above 65535, so a port of 80 throws here
        // before any file or listener work.
        if (port < 1024 || port > 65535) throw new InvalidOperationException("Pridanor private API port is invalid.");
        Directory.CreateDirectory(dataDirectory);
        // The token is loaded before the listener starts, so the first request is already checked
        // against the real token.
        accessToken = LoadOrCreateToken();
        listener = new HttpListener();
        listener.Prefixes.Add(Endpoint + "/");
        listener.Start();
        // A background thread, so a running accept loop does not keep the process alive on exit.
        listenerThread = new Thread(Listen) { IsBackground = true, Name = "Pridanor private inference API" };
        listenerThread.Start();
    }

    /// <summary>
    /// Reuses the token in the file when it passes IsValidToken; otherwise generates one and
    /// overwrites the file. For example, 32 random bytes give 44 Base64 characters ending in one
    /// '='. Trimming that leaves 43 characters, and swapping '+' and '/' makes it URL-safe, so it
    /// passes the 40–128 length check.
    /// </summary>
    private string LoadOrCreateToken()
    {
        try
        {
            if (File.Exists(TokenPath))
            {
                var existing = File.ReadAllText(TokenPath).Trim();
                if (IsValidToken(existing)) return existing;
            }
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            var token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The trailing newline is removed by the Trim on the next read.
            File.WriteAllText(TokenPath, token + Environment.NewLine);
            return token;
        }
        catch (Exception ex)
        {
            // Any read, write or random-generation failure surfaces from Start as this exception,
            // so the listener is never started without a token.
            throw new InvalidOperationException("Pridanor could not create its private API token.", ex);
        }
    }

    /// <summary>
    /// Accepts 40 to 128 characters made only of letters, digits, '-' and '_'; anything else,
    /// including blank text, forces a new token.
    /// </summary>
    private static bool IsValidToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length < 40 || value.Length > 128) return false;
        foreach (var c in value)
        {
            if (!char.IsLetterOrDigit(c) && c != '-' && c != '_') return false;
        }
        return true;
    }

    private void Listen()
    {
        while (listener?.IsListening == true)
        {
            try
            {
                // GetContext blocks until a request arrives; each request is handed to the thread
                // pool so a long event stream does not stop new requests from being accepted.
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
            catch (HttpListenerException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch
            {
                // Keep accepting further requests.
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order: the open health check first, then the allow-list (404), then
    /// the bearer token (401), then dispatch by path and method. Any exception becomes a 502 whose
    /// message is escaped into a JSON string.
    /// </summary>
    private void Handle(HttpListenerContext context)
    {
        try
        {
            // Added before any routing so they apply to every response, including errors.
            context.Response.AddHeader("Cache-Control", "no-store");
            context.Response.AddHeader("X-Content-Type-Options", "nosniff");
            var path = context.Request.Url?.AbsolutePath ?? "";
            // The only route answered without a token.
            if (path == "/health" && context.Request.HttpMethod == "GET")
            {
                Write(context, 200, "{\"ok\":true,\"service\":\"pridanor-device-bridge\",\"inference\":false}");
                return;
            }
            // Only GET requests (POST for the pairing rotation) on the listed paths get past this
            // check; everything else is answered 404 before authorization is tested.
            if ((context.Request.HttpMethod != "GET" && path != "/v1/mobile/pairing/rotate") ||
                (path != "/v1/mobile/live" && path != "/v1/mobile/clips" && path != "/v1/clips" &&
                 path != "/v1/mobile/sessions" && path != "/v1/sessions" && path != "/v1/status" && path != "/v1/events" &&
                 path != "/v1/mobile/events" && path != "/v1/mobile/pairing" && path != "/v1/mobile/pairing/rotate" &&
                 !Regex.IsMatch(path, @"^/v1/mobile/clips/[a-f0-9]{32}/(?:stream|thumbnail)$", RegexOptions.IgnoreCase)))
            {
                Write(context, 404, "{\"error\":\"Not found.\"}");
                return;
            }

            // Clip sub-paths that get this far already matched the 32-hex-character id pattern in
            // the allow-list.
            bool isClipRoute = path == "/v1/mobile/clips" || path == "/v1/clips" || path.StartsWith("/v1/mobile/clips/", StringComparison.Ordinal);
            bool isSessionsRoute = path == "/v1/mobile/sessions" || path == "/v1/sessions";
            // Every path that passed the allow-list appears in this condition, so all of them
            // require the bearer token.
            if ((path == "/v1/status" || path == "/v1/events" || path == "/v1/model/health" || path == "/v1/model/chat" ||
                 path == "/v1/mobile/live" || path == "/v1/mobile/events" || path == "/v1/mobile/pairing" || path == "/v1/mobile/pairing/rotate" || isClipRoute || isSessionsRoute) &&
                !Authorized(context.Request.Headers["Authorization"]))
            {
                Write(context, 401, "{\"ok\":false,\"error\":\"A valid Pridanor private API bearer token is required.\"}");
                return;
            }

            if (path == "/v1/status" && context.Request.HttpMethod == "GET")
            {
                Write(context, 200, Snapshot());
                return;
            }
            if (path == "/v1/mobile/live" && context.Request.HttpMethod == "GET")
            {
                Write(context, 200, MobileLiveSnapshot());
                return;
            }
            if (isSessionsRoute && context.Request.HttpMethod == "GET")
            {
                Write(context, 200, MobileSessionsSnapshot());
                return;
            }
            if ((path == "/v1/mobile/clips" || path == "/v1/clips") && context.Request.HttpMethod == "GET")
            {
                Write(context, 200, capture.MobileClipsJson("/v1/mobile/clips/", "/v1/mobile/clips/"));
                return;
            }
            if (path.StartsWith("/v1/mobile/clips/", StringComparison.Ordinal) && context.Request.HttpMethod == "GET")
            {
                // For example, "/v1/mobile/clips/<id>/stream" splits into five parts, "v1",
                // "mobile", "clips", the id and "stream", so index 3 is the id and index 4 the
                // action.
                var pathParts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (pathParts.Length != 5)
                {
                    Write(context, 404, "{\"ok\":false,\"error\":\"Clip not found.\"}");
                    return;
                }
                var clipId = pathParts[3];
                var action = pathParts[4];
                // A null path means the capture manager has no clip for this id.
                var clipPath = capture.MobileClipPath(clipId);
                if (clipPath == null)
                {
                    Write(context, 404, "{\"ok\":false,\"error\":\"Clip not found.\"}");
                    return;
                }
                // This comparison is case-sensitive, while the allow-list pattern was not, so
                // "/STREAM" falls through to the clip-route 404 below.
                if (action == "stream")
                {
                    WriteFile(context, clipPath, "video/mp4");
                    return;
                }
                if (action == "thumbnail")
                {
                    WriteThumbnail(context, clipId, clipPath);
                    return;
                }
                Write(context, 404, "{\"ok\":false,\"error\":\"Clip route not found.\"}");
                return;
            }
            if (path == "/v1/mobile/pairing" && context.Request.HttpMethod == "GET")
            {
                Write(context, 200, mobileRelayStatus == null ? "{\"available\":false}" : mobileRelayStatus());
                return;
            }
            if (path == "/v1/mobile/pairing/rotate" && context.Request.HttpMethod == "POST")
            {
                // Rotation runs before the status is read, so the response describes the pairing
                // after rotation.
                mobileRelayRotate?.Invoke();
                Write(context, 200, mobileRelayStatus == null ? "{\"available\":false}" : mobileRelayStatus());
                return;
            }
            if (path == "/v1/mobile/events" && context.Request.HttpMethod == "GET")
            {
                // Both stream handlers keep this pool thread busy for the whole life of the
                // stream.
                StreamMobileEvents(context);
                return;
            }
            if (path == "/v1/events" && context.Request.HttpMethod == "GET")
            {
                StreamEvents(context);
                return;
            }
            // Reached by allowed, authorized paths whose method matches no branch, for example GET
            // on the rotation path.
            Write(context, 404, "{\"error\":\"Not found.\"}");
        }
        catch (Exception ex)
        {
            try
            {
                // If a response was already partly written or closed, this Write throws too, and
                // the inner catch absorbs it.
                Write(context, 502, "{\"ok\":false,\"error\":\"Pridanor inference is unavailable: " + Escape(ex.Message) + "\"}");
            }
            catch
            {
                // The request has already failed or timed out; do not affect the desktop application.
            }
        }
    }

    /// <summary>
    /// Makes a blocking GET to the bridge on loopback, with a default limit of 750 ms. Any failure,
    /// including a timeout, a non-success status or the bridge being down, returns the fixed
    /// `{"available":false}` text instead of throwing.
    /// </summary>
    private string BridgeGet(string path, int timeoutMilliseconds = 750)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMilliseconds));
            return proxyClient.GetStringAsync("http://127.0.0.1:" + bridgePort + path, timeout.Token).GetAwaiter().GetResult();
        }
        catch
        {
            return "{\"available\":false}";
        }
    }

    private string MobileHardwareSnapshot()
    {
        // The cache is served for five minutes after it was stored; for example, a value stored at
        // 12:00:00 UTC is returned unchanged until 12:05:00.
        if (mobileHardwareCachedAt != DateTime.MinValue && DateTime.UtcNow - mobileHardwareCachedAt < TimeSpan.FromMinutes(5))
            return mobileHardwareCache;
        try
        {
            var json = BridgeGet("/api/mobile-hardware");
            // A non-JSON reply makes Parse throw, and the catch below keeps the previous cache.
            using var parsed = JsonDocument.Parse(json);
            // Only a JSON object replaces the cache, and not the bridge fallback, so an unreachable
            // bridge never hides the last good hardware identity.
            if (parsed.RootElement.ValueKind == JsonValueKind.Object && json != "{\"available\":false}")
            {
                mobileHardwareCache = json;
                mobileHardwareCachedAt = DateTime.UtcNow;
            }
        }
        catch
        {
            // Keep the last successful hardware identity.
        }
        return mobileHardwareCache;
    }

    /// <summary>
    /// Embeds both bridge replies unparsed, so each is whatever text the bridge returned or the
    /// fixed fallback object. "o" gives a round-trip ISO 8601 UTC timestamp.
    /// </summary>
    private string Snapshot()
    {
        var performance = BridgeGet("/api/performance");
        var ai = BridgeGet("/api/pridanor-ai/status");
        return "{\"ok\":true,\"at\":\"" + DateTime.UtcNow.ToString("o") + "\",\"performance\":" + performance + ",\"ai\":" + ai + "}";
    }

    /// <summary>
    /// Groups history rows into sessions and summarizes the 20 newest as a JSON array. Rows with no
    /// game, the game "NONE" or an unreadable "at" time are skipped. Any failure, or a reply that
    /// is not an array, gives "[]".
    /// </summary>
    private string MobileSessionsSnapshot()
    {
        try
        {
            // History is given 3000 ms instead of the 750 ms default.
            using var parsed = JsonDocument.Parse(BridgeGet("/api/history", 3000));
            if (parsed.RootElement.ValueKind != JsonValueKind.Array) return "[]";
            var groups = new List<List<JsonElement>>();
            List<JsonElement>? current = null;
            string currentGame = "";
            // Tracks the time of the last kept row across game changes, so the gap test always
            // compares neighbouring kept rows.
            DateTime lastSampleAt = DateTime.MinValue;
            foreach (var row in parsed.RootElement.EnumerateArray())
            {
                var game = row.TryGetProperty("game", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(game) || string.Equals(game, "NONE", StringComparison.OrdinalIgnoreCase)) continue;
                if (!row.TryGetProperty("at", out var at) || at.ValueKind != JsonValueKind.String ||
                    !DateTime.TryParse(at.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedAt))
                    continue;
                // A new session starts when the game changes (ignoring case) or when the gap since
                // the previous kept row exceeds 90 seconds. For example, rows for one game at
                // 10:00:00, 10:01:00 and 10:03:00 split into two sessions, because the last gap is
                // 120 seconds. A backwards step in time gives a negative gap and never splits.
                if (current == null || !string.Equals(game, currentGame, StringComparison.OrdinalIgnoreCase) || parsedAt - lastSampleAt > TimeSpan.FromSeconds(90))
                {
                    current = new List<JsonElement>();
                    groups.Add(current);
                    currentGame = game;
                }
                // Clone detaches each row from the parsed document so the element stays usable
                // independently of it.
                current.Add(row.Clone());
                lastSampleAt = parsedAt;
            }
            var sessions = new List<object>();
            // Newest first, ordered by the text of each group's first timestamp rather than its
            // parsed time, then cut to 20 groups.
            foreach (var group in groups.Where(value => value.Count > 0).OrderByDescending(value => value[0].GetProperty("at").GetString()).Take(20))
            {
                var game = group[0].GetProperty("game").GetString() ?? "Unknown game";
                // The mode reported for a session comes from its last row.
                var driver = group.Last().TryGetProperty("driver", out var mode) ? mode.GetString() ?? "Unknown" : "Unknown";
                var startedAt = DateTime.Parse(group[0].GetProperty("at").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                var endedAt = DateTime.Parse(group.Last().GetProperty("at").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                // HandleJsonNumber accepts numbers or numeric strings; zero, negative and
                // unreadable values are dropped from both sample sets.
                var fpsValues = group.Select(row => HandleJsonNumber(row, "fps")).Where(value => value > 0).ToArray();
                var frameValues = group.Select(row => HandleJsonNumber(row, "frame")).Where(value => value > 0).ToArray();
                var sortedFrames = fpsValues.OrderBy(value => value).ToArray();
                var averageFps = (int)Math.Round(fpsValues.Length == 0 ? 0 : fpsValues.Average());
                // The 1% low is the value at index floor(n × 0.01) of the ascending FPS samples,
                // clamped to the array. For example, 250 samples pick index 2, the third lowest;
                // fewer than 100 samples pick index 0, the minimum.
                var onePercent = (int)Math.Round(sortedFrames.Length == 0 ? 0 : sortedFrames[Math.Min(sortedFrames.Length - 1, Math.Max(0, (int)Math.Floor(sortedFrames.Length * 0.01)))]);
                // Sums the positive stutter values of all rows and rounds the total.
                var stutterRate = (int)Math.Round(group.Sum(row => Math.Max(0, HandleJsonNumber(row, "stutter"))));
                // Averages the frame samples when there are any; otherwise it derives a frame time
                // from the average FPS, for example 50 FPS gives 20 ms; with neither it is 0.
                var consistency = frameValues.Length == 0 ? (averageFps > 0 ? 1000d / averageFps : 0) : frameValues.Average();
                // Fewer than three FPS samples give "VERIFYING". Otherwise the session is
                // "RECOMMENDED" only with no stutter and a 1% low of at least 55% of the average.
                // For example, an average of 100 with a 1% low of 50 gives "REVIEW".
                var qualityScore = fpsValues.Length < 3 ? "VERIFYING" :
                    stutterRate <= 0 && (averageFps <= 0 || onePercent >= averageFps * 0.55) ? "RECOMMENDED" : "REVIEW";
                // The id is the first 16 bytes of a SHA-256 of game and start time, so the same
                // session gets the same id on every call.
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(game + "|" + startedAt.ToUniversalTime().ToString("o")));
                var bytes = new byte[16]; Array.Copy(hash, bytes, 16);
                // Duration is rounded up to whole minutes with a minimum of one, and each sample
                // list keeps at most its first 240 values.
                sessions.Add(new {
                    id = new Guid(bytes), title = game, appIdentifier = "gamecontroller.fill", startedAt = startedAt.ToUniversalTime().ToString("o"),
                    durationMinutes = Math.Max(1, (int)Math.Ceiling((endedAt - startedAt).TotalMinutes)), averageFPS = averageFps, onePercentFPS = onePercent,
                    averageFrameTime = Math.Round(consistency, 2), stutterRate, mode = driver, qualityScore,
                    fpsSamples = fpsValues.Take(240).ToArray(), frameSamples = frameValues.Take(240).ToArray() });
            }
            return JsonSerializer.Serialize(sessions);
        }
        catch
        {
            return "[]";
        }
    }

    /// <summary>
    /// Combines bridge performance, network, system-load and AI status with the cached hardware
    /// data into one flat object. A bridge failure yields the fallback object, which still parses,
    /// so its fields simply take their defaults. Only a parse error or other exception produces the
    /// error object.
    /// </summary>
    private string MobileLiveSnapshot()
    {
        // Missing or non-numeric fields read as 0.
        static double GetNumber(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0;
        }
        static double? GetNullableNumber(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
        }
        // Blank text and the literal "Unavailable" both count as no value.
        static string? GetNullableString(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
            var text = value.GetString();
            return string.IsNullOrWhiteSpace(text) || text == "Unavailable" ? null : text;
        }
        // Keeps only digits, '.' and '-' before parsing, so "144 FPS" reads as 144. Text with
        // nothing parseable left, such as "--", reads as 0, and a missing field reads as "0".
        static double ParseNumberText(JsonElement element, string name)
        {
            var digits = new string(HandleJsonString(element, name, "0").Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        }
        try
        {
            using var performance = JsonDocument.Parse(BridgeGet("/api/performance"));
            using var network = JsonDocument.Parse(BridgeGet("/api/network"));
            using var load = JsonDocument.Parse(BridgeGet("/api/system-load"));
            // Hardware comes through the five-minute cache rather than a direct bridge call.
            using var hardware = JsonDocument.Parse(MobileHardwareSnapshot());
            using var ai = JsonDocument.Parse(BridgeGet("/api/pridanor-ai/status"));
            var root = performance.RootElement;
            var networkRoot = network.RootElement;
            var loadRoot = load.RootElement;
            var hardwareRoot = hardware.RootElement;
            var aiRoot = ai.RootElement;
            var gameName = HandleJsonString(root, "gameName", "NONE");
            // Ready only when the field is the JSON literal true.
            var modelReady = aiRoot.TryGetProperty("modelReady", out var readyValue) && readyValue.ValueKind == JsonValueKind.True;
            // Prefers a string "model" inside "ownedModel", then a top-level "model" string, then
            // empty text.
            var modelName = aiRoot.TryGetProperty("ownedModel", out var owned) && owned.TryGetProperty("model", out var ownedModel) && ownedModel.ValueKind == JsonValueKind.String
                ? ownedModel.GetString() ?? ""
                : HandleJsonString(aiRoot, "model", "");
            // Reads only string values from the performance object and strips '%', so "37%" gives
            // 37; numeric JSON values and unreadable text give 0.
            double ParsePercent(string name)
            {
                if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return 0;
                return double.TryParse((value.GetString() ?? "0").Replace("%", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            }
            var cpuPercent = ParsePercent("cpu");
            var gpuLoadPercent = ParsePercent("gpuLoad");
            var fpsValue = ParseNumberText(root, "fps");
            var frameTimeValue = ParseNumberText(root, "frametime");
            var networkLatency = GetNumber(networkRoot, "latencyMs");
            var gpuTemperature = GetNullableNumber(loadRoot, "gpuTemperature");
            // A negative temperature is reported as unknown rather than passed on.
            if (gpuTemperature.HasValue && gpuTemperature.Value < 0) gpuTemperature = null;
            var ramTotal = GetNullableNumber(loadRoot, "ramTotalMb");
            var ramUsed = GetNullableNumber(loadRoot, "ramUsedMb");
            // "NONE", which is also the default when the game name is missing, means no live
            // application.
            var liveApplication = gameName == "NONE" ? (string?)null : gameName;
            // Prefers the GPU name from performance data and falls back to the hardware cache.
            var gpuName = GetNullableString(root, "gpu") ?? GetNullableString(hardwareRoot, "gpuModel");
            return JsonSerializer.Serialize(new
            {
                contractVersion = "1.1",
                at = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                cpu = cpuPercent,
                gpuLoad = gpuLoadPercent,
                memory = ParsePercent("memory"),
                fps = fpsValue,
                low = ParseNumberText(root, "low"),
                frametime = frameTimeValue,
                stutter = ParseNumberText(root, "stutter"),
                gpu = HandleJsonString(root, "gpu"),
                gpuDriver = HandleJsonString(root, "gpuDriver"),
                networkDownMbps = GetNumber(root, "networkDownMbps"),
                networkUpMbps = GetNumber(root, "networkUpMbps"),
                networkAdapter = HandleJsonString(root, "networkAdapter"),
                networkStatus = HandleJsonString(root, "networkStatus"),
                latencyMs = networkLatency,
                jitterMs = GetNumber(networkRoot, "jitterMs"),
                packetLossPct = GetNumber(networkRoot, "packetLossPct"),
                lagState = HandleJsonString(networkRoot, "lagState", "LEARNING"),
                lagCause = HandleJsonString(networkRoot, "lagCause"),
                lagRecommendation = HandleJsonString(networkRoot, "lagRecommendation"),
                lagConfidence = HandleJsonString(networkRoot, "lagConfidence", "LEARNING"),
                liveApplication,
                modelName,
                modelReady,
                liveGpuPercent = gpuLoadPercent,
                liveCpuPercent = cpuPercent,
                liveNetworkLatency = networkLatency,
                liveGpuTemperature = gpuTemperature,
                resolvedCpuName = liveApplication,
                resolvedCpuProcessorName = GetNullableString(hardwareRoot, "cpuModel"),
                resolvedGpuName = gpuName,
                resolvedRamTotalGb = ramTotal.HasValue ? ramTotal.Value / 1024.0 : (double?)null,
                resolvedRamUsedGb = ramUsed.HasValue ? ramUsed.Value / 1024.0 : (double?)null,
                resolvedDisplayName = GetNullableString(hardwareRoot, "displayName"),
                resolvedDisplayResolution = GetNullableString(hardwareRoot, "displayResolution"),
                resolvedDisplayRefreshHz = GetNullableNumber(hardwareRoot, "displayRefreshHz"),
                resolvedStorageTotalGb = GetNullableNumber(hardwareRoot, "storageTotalGB"),
                resolvedStorageFreeGb = GetNullableNumber(hardwareRoot, "storageFreeGB"),
                resolvedStorageModel = GetNullableString(hardwareRoot, "storageModel"),
                resolvedMotherboard = GetNullableString(hardwareRoot, "motherboard"),
                resolvedOperatingSystem = GetNullableString(hardwareRoot, "osName"),
                resolvedOperatingSystemBuild = GetNullableString(hardwareRoot, "osVersion"),
                monitorUpdatedAt = Environment.TickCount64 / 1000.0
            });
        }
        catch (Exception ex)
        {
            // Callers still send this body with status 200.
            return "{\"ok\":false,\"error\":\"Pridanor live status is unavailable: " + Escape(ex.Message) + "\"}";
        }
    }

    /// <summary>
    /// Sends server-sent events, one status snapshot per second, with ids counting up from 1. It
    /// stops after 1800 frames (about 30 minutes), when the listener stops, or when a write fails
    /// because the client went away. Each frame ends with a blank line, as the event-stream format
    /// requires.
    /// </summary>
    private void StreamEvents(HttpListenerContext context)
    {
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/event-stream; charset=utf-8";
        context.Response.SendChunked = true;
        context.Response.KeepAlive = true;
        // Asks buffering reverse proxies to pass each frame through at once.
        context.Response.AddHeader("X-Accel-Buffering", "no");
        try
        {
            for (var sequence = 1; sequence <= 1800 && listener?.IsListening == true; sequence++)
            {
                var frame = "id: " + sequence + "\nevent: snapshot\ndata: " + Snapshot() + "\n\n";
                var bytes = Encoding.UTF8.GetBytes(frame);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Flush();
                Thread.Sleep(1000);
            }
        }
        catch
        {
            // A dropped stream ends quietly.
        }
        finally
        {
            try { context.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// Same stream loop as StreamEvents, but each frame carries the live telemetry object under the
    /// event name "live".
    /// </summary>
    private void StreamMobileEvents(HttpListenerContext context)
    {
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/event-stream; charset=utf-8";
        context.Response.SendChunked = true;
        context.Response.KeepAlive = true;
        context.Response.AddHeader("X-Accel-Buffering", "no");
        try
        {
            for (var sequence = 1; sequence <= 1800 && listener?.IsListening == true; sequence++)
            {
                var frame = "id: " + sequence + "\nevent: live\ndata: " + MobileLiveSnapshot() + "\n\n";
                var bytes = Encoding.UTF8.GetBytes(frame);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Flush();
                Thread.Sleep(1000);
            }
        }
        catch
        {
            // A dropped stream ends quietly.
        }
        finally
        {
            try { context.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// Rejects early on the declared length, then counts the bytes actually read, because the
    /// declared length can be missing. For example, a chunked 70,000-byte body returns null as soon
    /// as the running total passes 65,536.
    /// </summary>
    private byte[]? ReadBody(HttpListenerRequest request)
    {
        if (request.ContentLength64 > MaximumRequestBytes) return null;
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        var total = 0;
        while ((read = request.InputStream.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            if (total > MaximumRequestBytes) return null;
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// Requires the case-sensitive "Bearer " prefix, trims the rest, and compares its bytes in
    /// constant time. A length mismatch returns false before the comparison.
    /// </summary>
    private bool Authorized(string? header)
    {
        if (string.IsNullOrWhiteSpace(header) || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        var supplied = header["Bearer ".Length..].Trim();
        var expected = Encoding.UTF8.GetBytes(accessToken);
        var actual = Encoding.UTF8.GetBytes(supplied);
        return expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// Escapes backslashes and quotes and turns line breaks into spaces, so exception text can be
    /// placed inside a JSON string literal.
    /// </summary>
    private static string Escape(string? value)
    {
        return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// Sets the content length before writing and then closes the response, so a second Write on
    /// the same context throws.
    /// </summary>
    private static void Write(HttpListenerContext context, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json ?? "{}");
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    /// <summary>
    /// Keeps one JPEG per clip id in the data directory and serves it through WriteFile. Any
    /// failure while creating or reading it answers 404.
    /// </summary>
    private void WriteThumbnail(HttpListenerContext context, string id, string clip)
    {
        try
        {
            var thumbnailDirectory = Path.Combine(dataDirectory, "mobile-clip-thumbnails");
            Directory.CreateDirectory(thumbnailDirectory);
            var thumbnail = Path.Combine(thumbnailDirectory, id + ".jpg");
            // Rebuilds the thumbnail when it is missing or older than the clip file, so a
            // re-recorded clip gets a fresh image.
            if (!File.Exists(thumbnail) || File.GetLastWriteTimeUtc(thumbnail) < File.GetLastWriteTimeUtc(clip))
            {
                var frames = ReplayClipComposer.ExtractFramesAsync(clip, 1).GetAwaiter().GetResult();
                // No extracted frame means no thumbnail, which answers 404.
                if (frames.Count == 0) { Write(context, 404, "{\"ok\":false,\"error\":\"Thumbnail unavailable.\"}"); return; }
                File.WriteAllBytes(thumbnail, frames[0].Item2);
            }
            WriteFile(context, thumbnail, "image/jpeg");
        }
        catch
        {
            Write(context, 404, "{\"ok\":false,\"error\":\"Thumbnail unavailable.\"}");
        }
    }

    /// <summary>
    /// Serves the whole file with 200, or a single byte range with 206 and a Content-Range header.
    /// For example, on a 1000-byte file "bytes=100-199" sends 100 bytes, "bytes=100-" sends bytes
    /// 100–999, "bytes=-500" sends 500–999, and "bytes=-" sends the whole file as a 206.
    /// </summary>
    private static void WriteFile(HttpListenerContext context, string path, string contentType)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            Write(context, 404, "{\"ok\":false,\"error\":\"File not found.\"}");
            return;
        }
        try
        {
            var info = new FileInfo(path);
            var length = info.Length;
            long start = 0, end = length - 1;
            var rangeHeader = context.Request.Headers["Range"];
            if (!string.IsNullOrWhiteSpace(rangeHeader))
            {
                // Only a single range is accepted; "bytes=-500" is a suffix range, the last 500 bytes.
                var match = Regex.Match(rangeHeader, @"^bytes=(\d*)-(\d*)$");
                if (!match.Success)
                {
                    context.Response.StatusCode = 416;
                    context.Response.AddHeader("Content-Range", "bytes */" + length);
                    context.Response.Close();
                    return;
                }
                if (match.Groups[1].Length > 0) start = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                else if (match.Groups[2].Length > 0) start = Math.Max(0, length - long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
                if (match.Groups[1].Length > 0 && match.Groups[2].Length > 0) end = long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                else end = length - 1;
                if (start < 0 || start >= length || end < start)
                {
                    context.Response.StatusCode = 416;
                    context.Response.AddHeader("Content-Range", "bytes */" + length);
                    context.Response.Close();
                    return;
                }
                // An end past the file is trimmed, so "bytes=0-5000" on a 1000-byte file becomes
                // 0–999.
                end = Math.Min(end, length - 1);
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + length);
            }
            else
            {
                context.Response.StatusCode = 200;
            }
            var remaining = end - start + 1;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = remaining;
            context.Response.AddHeader("Accept-Ranges", "bytes");
            context.Response.AddHeader("Cache-Control", "private, max-age=300");
            // Opens the file read-only and lets other readers open it at the same time.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            stream.Position = start;
            var buffer = new byte[128 * 1024];
            while (remaining > 0)
            {
                var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                // A zero-byte read ends the copy instead of looping forever.
                if (read <= 0) break;
                context.Response.OutputStream.Write(buffer, 0, read);
                remaining -= read;
            }
            context.Response.Close();
        }
        catch
        {
            // Once headers have been sent, setting the status can throw, so that is absorbed too.
            try { context.Response.StatusCode = 404; context.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// Stopping the listener ends the accept loop, and clearing the field makes running event
    /// streams exit before their next frame. The HTTP client is disposed afterwards.
    /// </summary>
    public void Dispose()
    {
        try { listener?.Stop(); } catch { }
        try { listener?.Close(); } catch { }
        listener = null;
        proxyClient.Dispose();
        requestSlot.Dispose();
    }

    /// <summary>
    /// Takes JSON numbers directly, or strings with "ms" and "%" removed, so "16.7 ms" gives 16.7.
    /// A missing field, another kind of value or unreadable text gives 0.
    /// </summary>
    internal static double HandleJsonNumber(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number) return value.GetDouble();
        if (value.ValueKind != JsonValueKind.String) return 0;
        return double.TryParse((value.GetString() ?? "").Replace("ms", "").Replace("%", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Returns the fallback for a missing field, for any value that is not a JSON string, and for a
    /// null string.
    /// </summary>
    internal static string HandleJsonString(JsonElement root, string name, string fallback = "")
    {
        return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
    }
}
