using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.VisualBasic.Devices;

namespace SelleLia;

/// <summary>
/// A rolling window of one probe target's samples: loss is the share of timeouts, latency the mean
/// reply time and jitter the mean change between consecutive replies.
/// </summary>
internal sealed class PridanorProbeWindow
{
    public const int Size = 30;
    private readonly Queue<double?> samples = new();

    public void Add(double? replyMilliseconds)
    {
        samples.Enqueue(replyMilliseconds);
        while (samples.Count > Size) samples.Dequeue();
    }

    public int Samples => samples.Count;
    public int Replies => samples.Count(sample => sample.HasValue);
    /// <summary>
    /// Five samples, replies or timeouts, are needed before any figure is reported, so a target that
    /// never answers still reads as 100% loss.
    /// </summary>
    public bool Ready => Samples >= 5;
    public double? LatencyMs => Ready && Replies > 0 ? samples.Where(s => s.HasValue).Average(s => s!.Value) : null;
    public double? LossPercent => Ready ? 100.0 * (Samples - Replies) / Samples : null;
    public double? JitterMs
    {
        get
        {
            if (!Ready || Replies < 2) return null;
            var replies = samples.Where(s => s.HasValue).Select(s => s!.Value).ToArray();
            return Enumerable.Range(1, replies.Length - 1).Average(i => Math.Abs(replies[i] - replies[i - 1]));
        }
    }
}

/// <summary>
/// Measures the focused game, the PC and the network once a second, writes the three logs, records
/// performance incidents, and hands the latest readings to the bridge and the assistant.
/// </summary>
internal sealed class PridanorTelemetryMonitor : IDisposable
{
    private const int HistoryRows = 3600;
    private readonly string dataDirectory;
    private readonly PridanorProcessNetworkMonitor processNetwork;
    private readonly object gate = new();
    private readonly object incidentsGate = new();
    // The three logs are appended and read back for an incident's correlation under this gate, since
    // the two opens conflict on Windows.
    private readonly object logsGate = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly ForegroundFrameGate frameGate = new();
    private readonly PridanorProbeWindow internetProbe = new(), gatewayProbe = new();
    private readonly Queue<object> history = new();
    private readonly Dictionary<int, TimeSpan> processTimes = new();
    private volatile bool stopping;
    private Thread? framesThread, sampleThread;
    private Process? presentMon;

    // Frame state, shared between the PresentMon reader and the sampler under gate.
    private string game = "NONE";
    private int gameProcessId;
    private long lastFrameAt;
    private readonly List<double> secondFrames = new();
    private PridanorPerformanceIncidentDetector? detector;

    // The latest readings, replaced whole once a second.
    private PridanorTelemetrySnapshot current = new();
    private PridanorLagSnapshot lag = new();
    private string adapterName = "Unavailable", adapterStatus = "Unavailable", topTrafficProcess = "";
    private double downMbps, upMbps, ramTotalMb, ramUsedMb, busiestProcessCpu;
    private string busiestProcess = "", gpuLimitMask = "";
    private PridanorGpuLimitState gpuLimit = new();
    // name, driver, utilization, temperature, VRAM percent, thermal limit: nvidia-smi is read every 2 s.
    private (string, string, double?, double?, double?, bool?) gpuReading = ("", "", null, null, null, null);
    private double? hardPageReads, diskLatencyMs, gameWorkingSetMb;

    private PerformanceCounter? cpuTotal, pageReads, diskLatency;
    private PerformanceCounter[] cpuCores = Array.Empty<PerformanceCounter>();
    private IEnumerable<PerformanceCounter?> Counters() => cpuCores.Append(cpuTotal).Append(pageReads).Append(diskLatency);
    private long lastAdapterBytesIn = -1, lastAdapterBytesOut = -1, lastAdapterAt;
    private string lastAdapterId = "";
    // That second's own probe readings for network.csv; the live figures keep the rolling windows.
    private double? internetReply, internetChange, lastInternetReply, gatewayReply;
    private bool probeTimedOut;
    private DateTime lastProcessSample = DateTime.MinValue, lastGpuSample = DateTime.MinValue;
    private string fingerprint = "", fingerprintSource = "";

    public PridanorTelemetryMonitor(PridanorProcessNetworkMonitor processNetwork, string? dataDirectory = null)
    {
        this.processNetwork = processNetwork;
        this.dataDirectory = dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PridanorOpenAiControl");
    }

    private string IncidentsPath => Path.Combine(dataDirectory, "performance-incidents.json");
    private DriveInfo DataDrive() => new(Path.GetPathRoot(Path.GetFullPath(dataDirectory))!);

    public void Start()
    {
        if (sampleThread != null) return;
        Directory.CreateDirectory(dataDirectory);
        framesThread = new Thread(ReadFrames) { IsBackground = true, Name = "Pridanor frame capture" };
        sampleThread = new Thread(SampleLoop) { IsBackground = true, Name = "Pridanor telemetry" };
        framesThread.Start();
        sampleThread.Start();
    }

    public PridanorTelemetrySnapshot Snapshot()
    {
        lock (gate)
        {
            var copy = current.Copy();
            copy.CapturedAtUtc = DateTime.UtcNow;
            return copy;
        }
    }

    public PridanorLagSnapshot LagSnapshot() { lock (gate) return lag; }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    private static int ForegroundProcessId()
    {
        try
        {
            var window = GetForegroundWindow();
            return window != IntPtr.Zero && GetWindowThreadProcessId(window, out var id) != 0 ? (int)id : 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return 0; }
    }

    private static string Number(double? value) => value is double v ? v.ToString("0.#", CultureInfo.InvariantCulture) : "";

    // System.Text.Json on .NET Framework writes a double with all its digits (0.1 as
    // 0.10000000000000001), so rounded figures are handed to it as decimals.
    private static decimal Round(double value, int digits = 1) => Math.Round((decimal)value, digits);

    private void ReadFrames()
    {
        while (!stopping)
        {
            var started = clock.ElapsedMilliseconds;
            try
            {
                using var process = Process.Start(new ProcessStartInfo("PresentMon.exe", "--output_stdout --no_console_stats --v1_metrics")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true })!;
                presentMon = process;
                int application = -1, processId = -1, frameTime = -1;
                string? line;
                while (!stopping && (line = process.StandardOutput.ReadLine()) != null)
                {
                    var parts = line.Split(',');
                    // The header names the columns, so their order may differ between versions.
                    if (frameTime < 0)
                    {
                        application = Array.IndexOf(parts, "Application");
                        processId = Array.IndexOf(parts, "ProcessID");
                        frameTime = Array.IndexOf(parts, "msBetweenPresents");
                        continue;
                    }
                    if (application < 0 || processId < 0 || parts.Length <= Math.Max(application, Math.Max(processId, frameTime)) ||
                        !int.TryParse(parts[processId], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ||
                        !double.TryParse(parts[frameTime], NumberStyles.Float, CultureInfo.InvariantCulture, out var milliseconds)) continue;
                    var name = parts[application].Trim();
                    if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
                    OnFrame(name, id, milliseconds);
                }
                // The capture has ended, so frames after a restart are not joined to these.
                lock (gate) detector?.MarkUnavailable();
                try { if (!process.HasExited) process.Kill(); } catch { }
            }
            catch
            {
                // No PresentMon on PATH: frame readings stay unavailable and the start is retried.
            }
            // PresentMon is restarted at most every 5 seconds.
            while (!stopping && clock.ElapsedMilliseconds - started < 5000) Thread.Sleep(200);
        }
    }

    private void OnFrame(string application, int processId, double milliseconds)
    {
        if (string.IsNullOrWhiteSpace(application)) return;
        var focused = ForegroundProcessId() == processId;
        PridanorPerformanceIncident? incident;
        lock (gate)
        {
            var now = clock.ElapsedMilliseconds;
            if (!string.Equals(application, game, StringComparison.Ordinal) || detector == null)
            {
                // Another presenting process takes over only when it has the focus or the current
                // game has stopped presenting, so a background window cannot steal the game.
                if (detector != null && !focused && now - lastFrameAt < 2000) return;
                game = application;
                detector = new PridanorPerformanceIncidentDetector(application);
                secondFrames.Clear();
            }
            gameProcessId = processId;
            lastFrameAt = now;
            if (frameGate.Accept(focused, now)) secondFrames.Add(milliseconds);
            incident = detector.Observe(milliseconds, now, focused);
        }
        if (incident != null) ThreadPool.QueueUserWorkItem(_ => RecordIncident(incident));
    }

    private void SampleLoop()
    {
        while (!stopping)
        {
            var started = clock.ElapsedMilliseconds;
            try { Sample(); } catch { }
            var wait = 1000 - (clock.ElapsedMilliseconds - started);
            if (wait > 0) Thread.Sleep((int)wait);
        }
    }

    private void Sample()
    {
        var now = DateTime.UtcNow;
        var foreground = ForegroundProcessId();
        string activeGame, focus;
        int processId;
        List<double> frames;
        lock (gate)
        {
            // A game that has not presented for 2 seconds is no longer active.
            var presenting = detector != null && clock.ElapsedMilliseconds - lastFrameAt <= 2000;
            activeGame = presenting ? game : "NONE";
            processId = gameProcessId;
            focus = !presenting ? "NO ACTIVE GAME" : foreground == processId ? "FOCUSED" : "UNFOCUSED";
            // Focus is also fed to the gate here, so a loss of focus between frames restarts its
            // three seconds.
            frameGate.Accept(focus == "FOCUSED", clock.ElapsedMilliseconds);
            frames = new List<double>(secondFrames);
            secondFrames.Clear();
        }
        var metrics = PridanorFrameMetrics.Calculate(frames);

        var snapshot = new PridanorTelemetrySnapshot { ActiveGame = activeGame, FocusState = focus };
        if (metrics != null)
        {
            snapshot.Fps = metrics.Fps; snapshot.OnePercentLow = metrics.OnePercentLowFps;
            snapshot.FrameTimeMs = metrics.MeanFrameTimeMs; snapshot.StutterRatePercent = metrics.StutterRatePercent;
            snapshot.FramesSampledAtUtc = now;
        }
        SampleSystem(snapshot, activeGame == "NONE" ? 0 : processId, now);
        var gateway = SampleNetwork(snapshot, now);

        var stutter = focus == "FOCUSED" ? snapshot.StutterRatePercent : null;
        var (state, cause, recommendation) = LagState(internetProbe, gateway, stutter);
        var confidence = !internetProbe.Ready || gateway is { Ready: false } ? "LEARNING"
            : Math.Min(internetProbe.Samples, gateway?.Samples ?? internetProbe.Samples) < 20 ? "LIMITED" : "SUPPORTED";
        var lagSnapshot = new PridanorLagSnapshot
        {
            ActiveGame = activeGame, State = state, Cause = cause, Recommendation = recommendation, Confidence = confidence,
            InternetLatencyMs = internetProbe.LatencyMs ?? -1, InternetJitterMs = internetProbe.JitterMs ?? -1, InternetLossPct = internetProbe.LossPercent ?? -1,
            GatewayLatencyMs = gateway?.LatencyMs ?? -1, GatewayJitterMs = gateway?.JitterMs ?? -1, GatewayLossPct = gateway?.LossPercent ?? -1,
            StutterRatePct = stutter ?? -1,
            Fps = snapshot.Fps is double fps ? Number(fps) : "N/A", OnePercentLow = snapshot.OnePercentLow is double low ? Number(low) : "N/A",
            Cpu = snapshot.CpuPercent is double cpu ? Number(cpu) + "%" : "N/A", Gpu = snapshot.GpuPercent is double gpu ? Number(gpu) + "%" : "N/A"
        };

        lock (gate)
        {
            current = snapshot;
            lag = lagSnapshot;
            if (activeGame != "NONE")
            {
                history.Enqueue(new { at = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), game = activeGame, driver = snapshot.GpuDriver,
                    fps = Round(snapshot.Fps ?? 0), frame = Round(snapshot.FrameTimeMs ?? 0, 2), stutter = metrics?.StutterCount ?? 0 });
                while (history.Count > HistoryRows) history.Dequeue();
            }
        }
        WriteLogs(snapshot, metrics, lagSnapshot);
    }

    private void SampleSystem(PridanorTelemetrySnapshot snapshot, int gameProcess, DateTime now)
    {
        try
        {
            if (cpuTotal == null)
            {
                cpuTotal = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                cpuCores = new PerformanceCounterCategory("Processor").GetInstanceNames().Where(name => name != "_Total")
                    .Select(name => new PerformanceCounter("Processor", "% Processor Time", name)).ToArray();
                // Page reads and disk latency are Windows counters; other systems report none.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    pageReads = new PerformanceCounter("Memory", "Page Reads/sec");
                    diskLatency = new PerformanceCounter("PhysicalDisk", "Avg. Disk sec/Transfer", "_Total");
                }
                // A rate counter's first value is always 0, so each is primed now and first read a
                // second later; until then the readings stay unmeasured.
                foreach (var counter in Counters()) counter?.NextValue();
            }
            else
            {
                snapshot.CpuPercent = cpuTotal.NextValue();
                snapshot.HottestCpuThreadPercent = cpuCores.Length == 0 ? null : cpuCores.Max(core => core.NextValue());
                hardPageReads = pageReads?.NextValue();
                diskLatencyMs = diskLatency == null ? null : diskLatency.NextValue() * 1000;
            }
        }
        catch { snapshot.CpuPercent = snapshot.HottestCpuThreadPercent = null; }

        try
        {
            var info = new ComputerInfo();
            ramTotalMb = info.TotalPhysicalMemory / 1048576.0;
            ramUsedMb = ramTotalMb - info.AvailablePhysicalMemory / 1048576.0;
            snapshot.RamPercent = ramTotalMb > 0 ? 100 * ramUsedMb / ramTotalMb : null;
        }
        catch { snapshot.RamPercent = null; }

        try
        {
            var drive = DataDrive();
            snapshot.StorageFreePercent = 100.0 * drive.AvailableFreeSpace / drive.TotalSize;
        }
        catch { snapshot.StorageFreePercent = null; }

        SampleProcesses(gameProcess, now);
        if ((now - lastGpuSample).TotalSeconds >= 2) SampleGpu(now);
        lock (gate) (snapshot.GpuName, snapshot.GpuDriver, snapshot.GpuPercent, snapshot.GpuTemperatureC, snapshot.VramPercent, snapshot.GpuThermalLimitActive) = gpuReading;
        snapshot.SystemSampledAtUtc = now;
    }

    private void SampleGpu(DateTime now)
    {
        (string, string, double?, double?, double?, bool?) reading = ("", "", null, null, null, null);
        var mask = "";
        var limit = new PridanorGpuLimitState();
        try
        {
            using var process = Process.Start(new ProcessStartInfo("nvidia-smi",
                "--query-gpu=name,driver_version,utilization.gpu,temperature.gpu,clocks_throttle_reasons.active,memory.used,memory.total --format=csv,noheader,nounits")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true })!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(2000);
            var parts = (output.Split('\n').FirstOrDefault() ?? "").Split(',').Select(part => part.Trim()).ToArray();
            if (process.ExitCode == 0 && parts.Length >= 7)
            {
                static double? Parse(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
                double? used = Parse(parts[5]), total = Parse(parts[6]);
                mask = parts[4];
                limit = PridanorGpuLimitReasons.Decode(mask);
                reading = (parts[0], parts[1], Parse(parts[2]), Parse(parts[3]), total > 0 ? 100 * used / total : null, limit.ThermalActive);
            }
        }
        catch
        {
            // No nvidia-smi: every GPU reading stays unavailable.
        }
        lock (gate)
        {
            gpuReading = reading;
            gpuLimitMask = mask;
            gpuLimit = limit;
            lastGpuSample = now;
        }
    }

    private void SampleProcesses(int gameProcess, DateTime now)
    {
        var elapsed = (now - lastProcessSample).TotalMilliseconds;
        lastProcessSample = now;
        string top = ""; double topPercent = 0;
        var seen = new Dictionary<int, TimeSpan>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id == 0) continue;
                    var used = process.TotalProcessorTime;
                    seen[process.Id] = used;
                    if (process.Id == gameProcess) gameWorkingSetMb = process.WorkingSet64 / 1048576.0;
                    // A process's share is its CPU time since the last sample over all cores' time.
                    if (elapsed > 0 && elapsed < 10000 && processTimes.TryGetValue(process.Id, out var before))
                    {
                        var percent = (used - before).TotalMilliseconds * 100 / (elapsed * Environment.ProcessorCount);
                        if (percent > topPercent) { topPercent = percent; top = process.ProcessName; }
                    }
                }
                catch
                {
                    // A process can exit or deny access while it is read.
                }
            }
        }
        if (!seen.ContainsKey(gameProcess)) gameWorkingSetMb = null;
        processTimes.Clear();
        foreach (var pair in seen) processTimes[pair.Key] = pair.Value;
        busiestProcess = top; busiestProcessCpu = topPercent;
    }

    /// <summary>Probes both targets and reads the adapter; returns the router's window, or null when there is no router to probe.</summary>
    private PridanorProbeWindow? SampleNetwork(PridanorTelemetrySnapshot snapshot, DateTime now)
    {
        // The adapters are searched for the default gateway only when no setting names the target.
        var gatewayTarget = PridanorSettings.Read("PRIDANOR_GATEWAY_PROBE", "") is { Length: > 0 } named ? named : DefaultGateway();
        var gatewayWindow = gatewayTarget == null ? null : gatewayProbe;
        var internetTarget = PridanorSettings.Read("PRIDANOR_INTERNET_PROBE", "www.msftconnecttest.com");
        var internet = Probe(internetTarget);
        var gateway = gatewayTarget == null ? null : Probe(gatewayTarget);
        internetReply = internet.Result;
        internetChange = internetReply - lastInternetReply is double change ? Math.Abs(change) : null;
        if (internetReply != null) lastInternetReply = internetReply;
        gatewayReply = gateway?.Result;
        // That second's loss counts a timeout of either probe, so a router that stops answering is
        // logged as loss too.
        probeTimedOut = internetReply == null || (gateway != null && gatewayReply == null);
        internetProbe.Add(internetReply);
        gatewayWindow?.Add(gatewayReply);
        snapshot.InternetLatencyMs = internetProbe.LatencyMs; snapshot.InternetJitterMs = internetProbe.JitterMs; snapshot.InternetLossPercent = internetProbe.LossPercent;
        snapshot.GatewayLatencyMs = gatewayWindow?.LatencyMs; snapshot.GatewayJitterMs = gatewayWindow?.JitterMs; snapshot.GatewayLossPercent = gatewayWindow?.LossPercent;
        if (internetProbe.Ready || gatewayWindow?.Ready == true) snapshot.NetworkSampledAtUtc = now;

        try
        {
            // The adapter is the busiest interface that is up and not loopback.
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)
                .OrderByDescending(n => n.GetIPv4Statistics().BytesReceived).FirstOrDefault();
            adapterName = adapter?.Name ?? "Unavailable";
            adapterStatus = adapter == null ? "DISCONNECTED" : "CONNECTED";
            if (adapter != null)
            {
                var statistics = adapter.GetIPv4Statistics();
                // The byte change is over the seconds since the last reading, and another adapter
                // starts afresh.
                var at = clock.ElapsedMilliseconds;
                var seconds = (at - lastAdapterAt) / 1000.0;
                if (adapter.Id != lastAdapterId) lastAdapterBytesIn = lastAdapterBytesOut = -1;
                downMbps = lastAdapterBytesIn < 0 || seconds <= 0 ? 0 : Math.Max(0, statistics.BytesReceived - lastAdapterBytesIn) * 8 / 1_000_000.0 / seconds;
                upMbps = lastAdapterBytesOut < 0 || seconds <= 0 ? 0 : Math.Max(0, statistics.BytesSent - lastAdapterBytesOut) * 8 / 1_000_000.0 / seconds;
                lastAdapterBytesIn = statistics.BytesReceived; lastAdapterBytesOut = statistics.BytesSent; lastAdapterAt = at; lastAdapterId = adapter.Id;
            }
        }
        catch { adapterName = adapterStatus = "Unavailable"; }
        topTrafficProcess = processNetwork.Status is "MEASURING" or "ADMIN REQUIRED" ? processNetwork.TopProcess(out _, out _, out _) : "UNAVAILABLE";
        return gatewayWindow;
    }

    private static Task<double?> Probe(string target) => Task.Run<double?>(() =>
    {
        try
        {
            using var ping = new Ping();
            var reply = ping.Send(target, 900);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch { return null; }
    });

    /// <summary>The adapters' IPv4 default gateway, or null when there is none: then the router is not probed.</summary>
    private static string? DefaultGateway()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses).Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString();
        }
        catch { return null; }
    }

    /// <summary>
    /// The lag state and its one-sentence cause and recommendation. The local link is judged first,
    /// since an unsteady gateway also disturbs every probe beyond it; with no gateway (null) the
    /// Internet probe alone is judged.
    /// </summary>
    internal static (string State, string Cause, string Recommendation) LagState(PridanorProbeWindow internet, PridanorProbeWindow? gateway, double? focusedStutterRatePercent)
    {
        if (!internet.Ready || gateway is { Ready: false })
            return ("LEARNING", "Pridanor is still collecting router and Internet probe replies.", "Keep Pridanor open for about 15 seconds, then check again.");
        var local = gateway?.LossPercent > 1 || gateway?.JitterMs > 20;
        var outside = !local && (internet.LossPercent > 1 || internet.JitterMs > 20 || internet.LatencyMs > 100);
        var stutter = focusedStutterRatePercent > 3;
        if ((local || outside) && stutter)
            return ("MIXED", "The network probes are unstable while the focused game's frames also stutter.", "Pause background transfers, then retest the same scene to separate the network from the rendering hitch.");
        if (local)
            return ("LOCAL NETWORK", "The router probe is losing replies or varying in delay, so the local link is unstable.", "Check Wi-Fi signal or the Ethernet cable and router, or test closer to the router.");
        if (outside)
            return ("INTERNET", "The Internet probe is losing replies, varying or slow while the router stays steady.", "Pause downloads and VPN traffic, and check the provider's status if it continues.");
        if (stutter)
            return ("FRAME STUTTER", "The focused game's frames stutter while both network probes are steady.", "Look for a background task, driver or setting that stalls rendering rather than the network.");
        return ("GOOD", "Router and Internet probes are steady and no frame stutter is measured.", "If the game still feels delayed, compare another server or region.");
    }

    private static string Field(string value) => (value ?? "").Replace(',', ' ').Replace('\r', ' ').Replace('\n', ' ');

    // The fingerprint is made again only when the GPU name, the driver or the display mode changes.
    private string Fingerprint()
    {
        string mode;
        try { var bounds = Screen.PrimaryScreen!.Bounds; mode = bounds.Width + "x" + bounds.Height; } catch { mode = ""; }
        lock (gate)
        {
            var source = gpuReading.Item1 + "|" + gpuReading.Item2 + "|" + mode;
            if (source == fingerprintSource) return fingerprint;
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
            fingerprintSource = source;
            return fingerprint = BitConverter.ToString(hash, 0, 4).Replace("-", "").ToLowerInvariant();
        }
    }

    private void WriteLogs(PridanorTelemetrySnapshot s, PridanorFrameMetrics? metrics, PridanorLagSnapshot lagSnapshot)
    {
        var at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        try
        {
            lock (logsGate)
            {
                if (s.ActiveGame != "NONE")
                    File.AppendAllText(Path.Combine(dataDirectory, "performance.csv"), string.Join(",", new[]
                    {
                        at, Field(s.ActiveGame), Number(s.CpuPercent), Number(gameWorkingSetMb), Number(s.Fps), Number(s.FrameTimeMs), Number(s.GpuPercent),
                        "", "", s.FocusState, Fingerprint(), "", "", "", "", Number(s.OnePercentLow), metrics == null ? "" : metrics.StutterCount.ToString(CultureInfo.InvariantCulture),
                        Number(s.GpuTemperatureC), Field(gpuLimitMask)
                    }) + "\n");
                File.AppendAllText(Path.Combine(dataDirectory, "network.csv"), string.Join(",", new[]
                {
                    at, Field(adapterName), Field(adapterStatus), Number(downMbps), Number(upMbps), Field(topTrafficProcess), Field(s.ActiveGame),
                    Number(internetReply), Number(internetChange), probeTimedOut ? "100" : "0", Number(gatewayReply), lagSnapshot.State
                }) + "\n");
                File.AppendAllText(Path.Combine(dataDirectory, "system-load.csv"), string.Join(",", new[]
                {
                    at, Number(s.CpuPercent), Number(s.RamPercent), Field(busiestProcess), Number(busiestProcessCpu)
                }) + "\n");
            }
        }
        catch
        {
            // A full or locked disk loses these rows but never stops the measurements.
        }
    }

    private void RecordIncident(PridanorPerformanceIncident incident)
    {
        try
        {
            var s = Snapshot();
            PridanorGpuLimitState limit;
            double? pages, disk;
            lock (gate) { limit = gpuLimit; pages = hardPageReads; disk = diskLatencyMs; }
            var item = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"),
                ["createdAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                ["game"] = incident.Game,
                ["focus"] = s.FocusState,
                ["kind"] = incident.Kind.ToString(),
                ["measurement"] = new JsonObject
                {
                    ["baselineFps"] = Round(incident.BaselineFps),
                    ["currentFps"] = Round(incident.CurrentFps),
                    ["frameTimeMs"] = Round(incident.FrameTimeMs),
                    ["durationMs"] = incident.DurationMilliseconds
                }
            };
            // Each reading is written only when it was measured, so a missing sensor is never
            // read back as a zero.
            void Add(string name, double? value) { if (value is double v) item[name] = Round(v); }
            void Flag(string name, bool? value) { if (value is bool b) item[name] = b; }
            Add("cpuPercent", s.CpuPercent); Add("gpuPercent", s.GpuPercent); Add("ramPercent", s.RamPercent); Add("gpuTemperatureC", s.GpuTemperatureC);
            Flag("gpuThermalLimit", limit.ThermalActive); Flag("gpuPowerLimit", limit.PowerCapActive); Flag("gpuPowerBrake", limit.PowerBrakeActive);
            Add("hardPageReadsPerSecond", pages); Add("diskLatencyMs", disk);
            var observations = new JsonArray();
            PridanorIncidentCorrelationResult correlation;
            lock (logsGate) correlation = PridanorIncidentCorrelation.AnalyzeFiles(dataDirectory, DateTime.UtcNow, incident.Game ?? "");
            if (correlation.Comparable)
            {
                observations.Add(correlation.StrongestLead);
                foreach (var change in correlation.Changes) observations.Add(change);
            }
            item["observations"] = observations;

            lock (incidentsGate)
            {
                var incidents = new JsonArray();
                try { if (JsonNode.Parse(File.ReadAllText(IncidentsPath))?["incidents"] is JsonArray saved) incidents = saved; } catch { }
                incidents.Insert(0, item);
                while (incidents.Count > 200) incidents.RemoveAt(incidents.Count - 1);
                var text = new JsonObject { ["incidents"] = incidents.DeepClone() }.ToJsonString();
                File.WriteAllText(IncidentsPath + ".tmp", text);
                File.Move(IncidentsPath + ".tmp", IncidentsPath, true);
            }
        }
        catch
        {
            // An incident that cannot be saved is dropped; measuring continues.
        }
    }

    public string IncidentsJson()
    {
        lock (incidentsGate)
        {
            try { return File.ReadAllText(IncidentsPath); } catch { return "{\"incidents\":[]}"; }
        }
    }

    public string PerformanceJson()
    {
        var s = Snapshot();
        string Percent(double? value) => value is double v ? Number(Math.Round(v)) + "%" : "N/A";
        string Text(double? value) => value is double v ? Number(v) : "N/A";
        lock (gate)
            return JsonSerializer.Serialize(new
            {
                gameName = s.ActiveGame, focusState = s.FocusState, cpu = Percent(s.CpuPercent), gpuLoad = Percent(s.GpuPercent), memory = Percent(s.RamPercent),
                fps = Text(s.Fps), low = Text(s.OnePercentLow), frametime = Text(s.FrameTimeMs), stutter = Text(s.StutterRatePercent),
                gpu = s.GpuName.Length > 0 ? s.GpuName : "Unavailable", gpuDriver = s.GpuDriver.Length > 0 ? s.GpuDriver : "Unavailable",
                networkAdapter = adapterName, networkStatus = adapterStatus, networkDownMbps = Round(downMbps, 2), networkUpMbps = Round(upMbps, 2)
            });
    }

    public string NetworkJson()
    {
        lock (gate)
            return JsonSerializer.Serialize(new
            {
                latencyMs = Round(lag.InternetLatencyMs), jitterMs = Round(lag.InternetJitterMs), packetLossPct = Round(lag.InternetLossPct),
                gatewayLatencyMs = Round(lag.GatewayLatencyMs), gatewayJitterMs = Round(lag.GatewayJitterMs), gatewayLossPct = Round(lag.GatewayLossPct),
                lagState = lag.State, lagCause = lag.Cause, lagRecommendation = lag.Recommendation, lagConfidence = lag.Confidence,
                topProcess = topTrafficProcess
            });
    }

    public string SystemLoadJson()
    {
        lock (gate)
            return JsonSerializer.Serialize(new
            {
                ramTotalMb = Math.Round(ramTotalMb), ramUsedMb = Math.Round(ramUsedMb), gpuTemperature = Round(current.GpuTemperatureC ?? -1)
            });
    }

    public string HistoryJson() { lock (gate) return JsonSerializer.Serialize(history.ToArray()); }

    public string MobileHardwareJson()
    {
        static string? Registry(string key, string name)
        {
            try { return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, name, null) as string; } catch { return null; }
        }
        static T? Try<T>(Func<T> read) where T : class { try { return read(); } catch { return null; } }
        decimal? storageTotal = null, storageFree = null;
        try
        {
            var drive = DataDrive();
            storageTotal = Round(drive.TotalSize / 1e9); storageFree = Round(drive.AvailableFreeSpace / 1e9);
        }
        catch { }
        var screen = Try(() => Screen.PrimaryScreen);
        string gpu;
        lock (gate) gpu = gpuReading.Item1;
        return JsonSerializer.Serialize(new
        {
            cpuModel = Registry(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim(),
            gpuModel = gpu.Length > 0 ? gpu : null,
            displayName = screen?.DeviceName,
            displayResolution = screen == null ? null : screen.Bounds.Width + "x" + screen.Bounds.Height,
            displayRefreshHz = (double?)null,
            storageTotalGB = storageTotal, storageFreeGB = storageFree,
            storageModel = (string?)null,
            motherboard = Registry(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct"),
            osName = Try(() => new ComputerInfo().OSFullName),
            osVersion = Try(() => new ComputerInfo().OSVersion)
        });
    }

    public void Dispose()
    {
        stopping = true;
        try { if (presentMon is { HasExited: false }) presentMon.Kill(); } catch { }
        sampleThread?.Join(2500);
        foreach (var counter in Counters()) counter?.Dispose();
    }
}
