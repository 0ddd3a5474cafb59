/*
 * Tests the mobile bridge and the private HTTP API against one generated clip in a temporary
 * folder. In the first test, the desktop bridge dials out to RelayPeer, an in-test WebSocket
 * server. RelayPeer then sends JSON requests down that socket and reads the JSON replies, checking
 * routing, the GET-only gate, the route allow-list and ranged clip reads. The second test calls
 * the private API over HTTP. It reads the bearer token from the file the API names and checks the
 * auth, routing, thumbnail and Range rules.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelleLia.Tests;

public class PhoneTests
{
    /// <summary>
    /// The test's own relay peer on the address that PRIDANOR_RELAY_URL names. Mono's HttpListener
    /// has no server WebSockets, so it answers the handshake and speaks the frames (RFC 6455) itself,
    /// sending requests down the desktop's socket as the relay would.
    /// </summary>
    private sealed class RelayPeer : IDisposable
    {
        /// <summary>
        /// Listens only on loopback, at the port the test support code also uses to build the relay
        /// address, so the bridge reaches this listener.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, TestSupport.RelayPort);
        private TcpClient? client;
        private NetworkStream? stream;
        /// <summary>
        /// Request headers from the upgrade request. Lookups ignore case, so "Sec-WebSocket-Key"
        /// matches however the client spells it.
        /// </summary>
        public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
        public string Path = "";

        public RelayPeer() => listener.Start();

        /// <summary>
        /// Accepts one connection, reads the request line and headers, and answers with a 101
        /// upgrade. Request can only run after this completes, because it needs the stream set
        /// here.
        /// </summary>
        public async Task Accept()
        {
            client = await listener.AcceptTcpClientAsync();
            stream = client.GetStream();
            // The one-byte buffer keeps the reader from pulling WebSocket frame bytes off the
            // stream past the blank line that ends the headers. The last argument leaves the
            // stream open when the reader goes away.
            var reader = new StreamReader(stream, Encoding.ASCII, false, 1, true);
            // The request line has the form "GET <path> HTTP/1.1", so the second space-separated
            // token is the path that the test checks later.
            Path = (await reader.ReadLineAsync())!.Split(' ')[1];
            for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                Headers[line!.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
            using var sha = SHA1.Create();
            // The accept value is the Base64 of the SHA-1 of the client key joined to the
            // protocol's fixed GUID. A client that checks the handshake rejects any other value.
            var accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(Headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            await stream.WriteAsync(response, 0, response.Length);
        }

        private async Task<byte[]> Read(int count)
        {
            var buffer = new byte[count];
            // Loops because ReadAsync may return fewer bytes than asked for; it keeps reading
            // until exactly count bytes are in.
            for (var read = 0; read < count;) read += await stream!.ReadAsync(buffer, read, count - read);
            return buffer;
        }

        /// <summary>
        /// Sends one request and reads exactly one reply frame. This assumes the bridge answers
        /// each request with a single unfragmented text frame before the next request is sent.
        /// </summary>
        public async Task<JsonElement> Request(object request)
        {
            // A server frame: FIN + text, unmasked, with a 16-bit length.
            var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request));
            // The length-126 marker is followed by a big-endian 16-bit length, so this frame holds
            // payloads of up to 65535 bytes.
            var frame = new List<byte> { 0x81, 126, (byte)(payload.Length >> 8), (byte)payload.Length };
            frame.AddRange(payload);
            await stream!.WriteAsync(frame.ToArray(), 0, frame.Count);
            // The client's frame is masked; its length may take 7, 16 or 64 bits.
            var head = await Read(2);
            // The top bit of the second byte is the mask flag, and masking it off leaves the 7-bit
            // length. For example, 0xFE gives 126, which means a 16-bit length follows.
            long length = head[1] & 0x7f;
            if (length == 126) { var b = await Read(2); length = (b[0] << 8) | b[1]; }
            else if (length == 127) { var b = await Read(8); length = b.Aggregate(0L, (value, next) => (value << 8) | next); }
            var mask = await Read(4);
            var body = await Read((int)length);
            for (var i = 0; i < body.Length; i++) body[i] ^= mask[i % 4];
            // Clone gives an element that stays valid apart from the parsed document it came from.
            return JsonDocument.Parse(body).RootElement.Clone();
        }

        public void Dispose() { client?.Close(); listener.Stop(); }
    }

    [Fact]
    public async Task PhoneRequestsTravelOverTheRelaySocket()
    {
        var clips = TestSupport.TempDirectory();
        TestSupport.MakeClip(Path.Combine(clips, "match.mp4"));
        using var relay = new RelayPeer();
        using var mobile = new PridanorPublicMobileBridge(17971, new CaptureManager(clips));
        // Starts the accept before enabling the bridge, so the handshake is already in progress
        // when the bridge dials out.
        var accepted = relay.Accept();
        mobile.SetEnabled(true);
        // WhenAny with a delay gives a 10-second limit without throwing. The assertion that
        // follows reports a timeout, and the await then rethrows any handshake failure.
        await Task.WhenAny(accepted, Task.Delay(10000));
        Assert.True(accepted.IsCompleted, "the desktop never connected to the relay");
        await accepted;
        Assert.StartsWith("/v1/desktop/connect/", relay.Path);
        Assert.Matches("^[0-9]{6}$", relay.Headers["X-Pridanor-Pairing-Code"]);
        // The test checks only the length of the secret, not its contents.
        Assert.Equal(43, relay.Headers["X-Pridanor-Desktop-Secret"].Length);

        var health = await relay.Request(new { id = "1", route = "/health", method = "GET" });
        Assert.Equal("1", health.GetProperty("id").GetString());
        Assert.Equal(200, health.GetProperty("status").GetInt32());
        Assert.Equal("pridanor-device-bridge", health.GetProperty("body").GetProperty("service").GetString());

        var live = await relay.Request(new { id = "2", route = "/v1/mobile/live", method = "GET" });
        Assert.Equal(200, live.GetProperty("status").GetInt32());
        Assert.Equal("1.1", live.GetProperty("body").GetProperty("contractVersion").GetString());

        // The relay client's own gate: only GET, only the listed routes.
        Assert.Equal(403, (await relay.Request(new { id = "3", route = "/v1/mobile/live", method = "POST" })).GetProperty("status").GetInt32());
        Assert.Equal(403, (await relay.Request(new { id = "4", route = "/v1/status", method = "GET" })).GetProperty("status").GetInt32());

        var list = await relay.Request(new { id = "5", route = "/v1/mobile/clips", method = "GET" });
        // The stream route from the first clip in the list is sent back as a relay route, so the
        // clip routes must pass the relay's allow-list.
        var stream = list.GetProperty("body")[0].GetProperty("stream").GetString();
        // A byte range is inclusive at both ends, so "bytes=10-19" asks for 10 bytes. The Base64
        // body must decode to exactly that many.
        var part = await relay.Request(new { id = "6", route = stream, method = "GET", range = "bytes=10-19" });
        Assert.Equal(206, part.GetProperty("status").GetInt32());
        Assert.Equal(10, Convert.FromBase64String(part.GetProperty("bodyBase64").GetString()!).Length);
        Assert.StartsWith("bytes 10-19/", part.GetProperty("contentRange").GetString());

        Assert.Contains("\"connected\":true", mobile.StatusJson());
        // Turning the bridge off should leave it in phase OFF and not ready.
        mobile.SetEnabled(false);
        Assert.Contains("\"phase\":\"OFF\"", mobile.StatusJson());
        Assert.Contains("\"ready\":false", mobile.StatusJson());
    }

    [Fact]
    public async Task PrivateApiGatesTokenRoutesRangesAndThumbnails()
    {
        var root = TestSupport.TempDirectory();
        var clips = Directory.CreateDirectory(Path.Combine(root, "Clips")).FullName;
        TestSupport.MakeClip(Path.Combine(clips, "match.mp4"));
        using var api = new PridanorPrivateInferenceApi(root, 1, null, null, new CaptureManager(clips), 17982);
        api.Start();
        var http = TestSupport.Http;
        // Without a token the clip list is refused with 401. An unknown route gives 404 even
        // without a token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(api.Endpoint + "/v1/mobile/clips")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(api.Endpoint + "/v1/other")).StatusCode);

        // Reads the token file on every call and trims it, so a trailing newline in the file does
        // not end up in the header. POST requests get an empty body.
        async Task<HttpResponseMessage> Get(string path, string? range = null, string method = "GET")
        {
            var request = new HttpRequestMessage(new HttpMethod(method), api.Endpoint + path) { Content = method == "POST" ? new StringContent("") : null };
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + File.ReadAllText(api.TokenPath).Trim());
            if (range != null) request.Headers.TryAddWithoutValidation("Range", range);
            return await http.SendAsync(request);
        }
        // The status and pairing routes have handlers behind the gate; no relay is attached here.
        Assert.Equal(HttpStatusCode.OK, (await Get("/v1/status")).StatusCode);
        // With no relay attached, the rotate handler reports that pairing is unavailable and does
        // not fail.
        Assert.Equal("{\"available\":false}", await (await Get("/v1/mobile/pairing/rotate", method: "POST")).Content.ReadAsStringAsync());
        using var list = JsonDocument.Parse(await (await Get("/v1/mobile/clips")).Content.ReadAsStringAsync());
        var stream = list.RootElement[0].GetProperty("stream").GetString()!;
        var size = list.RootElement[0].GetProperty("size").GetInt64();

        using var thumbnail = await Get(list.RootElement[0].GetProperty("thumbnail").GetString()!);
        Assert.Equal(HttpStatusCode.OK, thumbnail.StatusCode);
        Assert.Equal("image/jpeg", thumbnail.Content.Headers.ContentType!.MediaType);
        // A JPEG begins with the bytes FF D8, which shows a real thumbnail image was returned.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, (await thumbnail.Content.ReadAsByteArrayAsync()).Take(2).ToArray());
        // A well-formed but unknown clip id of 32 zeros gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/v1/mobile/clips/" + new string('0', 32) + "/thumbnail")).StatusCode);

        using var whole = await Get(stream);
        Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
        Assert.Equal(size, (await whole.Content.ReadAsByteArrayAsync()).Length);
        // An open range runs to the last byte. For a 1000-byte clip, "bytes=100-" returns "bytes
        // 100-999/1000".
        using var part = await Get(stream, "bytes=100-");
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("bytes 100-" + (size - 1) + "/" + size, part.Content.Headers.ContentRange!.ToString());
        // A range that starts at the file size is past the last byte (size - 1), so it gets 416. A
        // request for more than one range gets 416 as well.
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await Get(stream, "bytes=" + size + "-")).StatusCode);
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await Get(stream, "bytes=0-1,5-9")).StatusCode);
    }
}
