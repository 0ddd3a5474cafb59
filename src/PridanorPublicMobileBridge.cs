/*
 * Turns the phone connection on and off and keeps that choice across restarts with a marker file
 * in local application data. SetEnabled always stops the current data API and relay, then either
 * deletes the marker or starts both and writes it. A failed start tears both down and keeps an
 * error for StatusJson. Every public member takes the same lock, so enabling, status, QR retrieval
 * and rotation never interleave.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace SelleLia;

/// <summary>
/// Owns the phone pairing, the data bridge, the relay, and the pairing QR.
/// </summary>
internal sealed class PridanorPublicMobileBridge : IDisposable
{
    private readonly object gate = new();
    private readonly string directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PridanorOpenAiControl", "MobileBridge");
    private string EnabledPath => Path.Combine(directory, "enabled.txt");
    private readonly int bridgePort;
    private readonly CaptureManager capture;
    private PridanorPrivateInferenceApi? dataApi;
    private PridanorMobileRelayClient? relay;
    private string error = "";

    public PridanorPublicMobileBridge(int bridgePort, CaptureManager capture)
    {
        this.bridgePort = bridgePort;
        this.capture = capture;
    }
    /// <summary>
    /// Re-enables only when the marker from an earlier SetEnabled(true) exists.
    /// </summary>
    public void Restore() { if (File.Exists(EnabledPath)) SetEnabled(true); }

    public void SetEnabled(bool enabled)
    {
        lock (gate)
        {
            Stop();
            error = "";
            if (!enabled) { if (File.Exists(EnabledPath)) File.Delete(EnabledPath); return; }
            try
            {
                Directory.CreateDirectory(directory);
                // Binding the shared web port first proves there are not concurrently running Pridanor
                // public instances splitting pairings between suffixed data directories.
                dataApi = new PridanorPrivateInferenceApi(directory, bridgePort, null, null, capture, 17972);
                dataApi.Start();
                relay = new PridanorMobileRelayClient(directory, 17972);
                relay.Start();
                // The marker is written only after both services start, so a failed start is not
                // restored later.
                File.WriteAllText(EnabledPath, "enabled");
            }
            catch { Stop(); error = "Could not start phone connection. Close other public Control instances and retry."; }
        }
    }

    public string StatusJson()
    {
        // With no relay, an OFF status is returned that still carries the last start error.
        lock (gate)
            return relay?.StatusJson() ?? JsonSerializer.Serialize(new {
                enabled = false, connected = false, ready = false, response = false,
                phase = "OFF", wallClockConfirmed = false, error
            });
    }

    public byte[]? Qr()
    {
        lock (gate)
        {
            if (relay is null) return null;
            using var document = JsonDocument.Parse(relay.StatusJson());
            // An expired pairing is replaced before the image is made. Calling Rotate while
            // holding gate is allowed because Monitor locks are reentrant.
            if (document.RootElement.GetProperty("pairingExpiresAt").GetString() is { } expires &&
                DateTime.TryParse(expires, out var expiry) && expiry.ToUniversalTime() <= DateTime.UtcNow)
                Rotate();
            return relay.PairingQrPng();
        }
    }

    public void Rotate()
    {
        lock (gate)
        {
            if (relay is null) return;
            relay.Dispose();
            relay = new PridanorMobileRelayClient(directory, 17972);
            relay.Start();
        }
    }

    private void Stop()
    {
        // The relay is disposed before the data API it was started after.
        relay?.Dispose(); relay = null;
        dataApi?.Dispose(); dataApi = null;
    }

    public void Dispose() { lock (gate) Stop(); }
}
