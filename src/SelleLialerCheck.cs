/*
 * Runs a 15-second read-only XInput poll on a background thread and reports packet timing as JSON.
 * Start resets the shared counters under the lock and launches Run, which picks the first
 * connected slot of four. Run then counts reads, packet-number changes, the gaps between changes
 * and disconnects. Json snapshots the same fields under the lock, so it can be called while Run is
 * still active.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace SelleLia;

static class SelleLialerCheck
{
    /// <summary>
    /// Every static field below is read and written only while holding this lock.
    /// </summary>
    static readonly object gate = new();
    static bool running; static int reads, changes, disconnects; static int? slot; static double elapsed;
    static string status = "NOT_STARTED", error = "";
    static readonly List<double> gaps = new();

    [StructLayout(LayoutKind.Sequential)] struct Gamepad { public ushort Buttons; public byte LT, RT; public short LX, LY, RX, RY; }
    [StructLayout(LayoutKind.Sequential)] struct State { public uint Packet; public Gamepad Gamepad; }
    [DllImport("xinput1_4.dll")] static extern uint XInputGetState(uint index, out State state);

    /// <summary>
    /// A second Start while a run is active returns without resetting counters or starting another
    /// thread.
    /// </summary>
    public static void Start() { lock (gate) { if (running) return; running = true; status = "RUNNING"; error = ""; reads = changes = disconnects = 0; elapsed = 0; slot = null; gaps.Clear(); } new Thread(Run) { IsBackground = true, Name = "Pridanor read-only controller check" }.Start(); }
    static void Run()
    {
        Stopwatch watch = Stopwatch.StartNew(); uint last = 0; bool have = false, wasPresent = false; double previous = -1;
        try
        {
            // After 15 seconds the finally block picks the status in this order: an error gives
            // UNAVAILABLE, no reads gives NO_XINPUT_CONTROLLER, fewer than 20 changes gives
            // NOT_ENOUGH_MOVEMENT, and anything else gives COMPLETE.
            while (watch.Elapsed.TotalSeconds < 15)
            {
                State state = new(); bool present = false; int? selected; lock (gate) selected = slot;
                // Once a slot is chosen it stays fixed for the rest of the run; a zero return
                // means the controller answered.
                if (selected != null) present = XInputGetState((uint)selected.Value, out state) == 0;
                else for (uint i = 0; i < 4; i++) if (XInputGetState(i, out state) == 0) { lock (gate) slot = (int)i; present = true; break; }
                double now = watch.Elapsed.TotalMilliseconds;
                lock (gate)
                {
                    elapsed = now / 1000.0;
                    // A gap is recorded only between two consecutive changes with no disconnect
                    // between them, so the first change after connecting only sets previous.
                    if (present) { reads++; if (have && state.Packet != last) { changes++; if (previous >= 0) gaps.Add(now - previous); previous = now; } last = state.Packet; have = true; }
                    else { if (wasPresent) disconnects++; have = false; previous = -1; }
                    wasPresent = present;
                }
                Thread.Sleep(1);
            }
        }
        catch { lock (gate) error = "Windows could not read this controller through XInput."; }
        finally { lock (gate) { elapsed = watch.Elapsed.TotalSeconds; running = false; status = error.Length > 0 ? "UNAVAILABLE" : reads == 0 ? "NO_XINPUT_CONTROLLER" : changes < 20 ? "NOT_ENOUGH_MOVEMENT" : "COMPLETE"; } }
    }

    public static string Json()
    {
        lock (gate)
        {
            double[] ordered = gaps.OrderBy(x => x).ToArray(); bool ready = ordered.Length >= 20;
            string statusText = status, err = error; bool isRunning = running; double seconds = Math.Round(elapsed, 1); int? activeSlot = slot; int observed = reads, observedChanges = changes, retained = disconnects;
            // Percentiles need at least 20 gaps. The median uses index Length/2 and p95 uses
            // floor((Length-1)*0.95), so 40 gaps give indexes 20 and 37.
            double? median = ready ? Math.Round(ordered[ordered.Length / 2], 2) : null, p95 = ready ? Math.Round(ordered[(int)Math.Floor((ordered.Length - 1) * .95)], 2) : null;
            return JsonSerializer.Serialize(new { status = statusText, running = isRunning, elapsedSeconds = seconds, slot = activeSlot, packets = observed, packetChanges = observedChanges, physicalDisconnects = retained, packetGapP50Milliseconds = median, packetGapP95Milliseconds = p95, usbPollMilliseconds = (double?)null, reportRatePerSecond = (double?)null, latestTapLatencyMilliseconds = (bool?)null, error = err, measurementSource = "Windows XInput state observations", limit = "Move a stick continuously for 15 seconds. Timing includes hand movement and Windows scheduling; it is not USB polling rate, proof of overclocking, or input-to-screen delay. Native HID-only controllers require a separate collector. No inputs are injected or saved." });
        }
    }
}
