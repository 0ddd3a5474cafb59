/*
 * Attributes TCP and UDP traffic to processes through a kernel ETW session on a background thread.
 * Start launches Run, which creates the session and subscribes send and receive events that feed
 * Record. Run then blocks in Process until the session stops. Record adds byte counts per process
 * ID under a lock. TopProcess picks the busiest recent process, converts its bytes since the
 * previous call to megabits per second, and empties the counters. Dispose sets the stopping flag,
 * stops the session and briefly waits for the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace SelleLia;

internal sealed class PridanorProcessNetworkMonitor : IDisposable
{
    private TraceEventSession? session;
    private Thread? worker;
    private volatile bool stopping;
    public string Status { get; private set; } = "STARTING";

    public void Start()
    {
        // A second Start call is ignored, so each instance has at most one worker.
        if (worker != null) return;
        worker = new Thread(Run) { IsBackground = true, Name = "Pridanor process network attribution" };
        worker.Start();
    }

    private void Run()
    {
        try
        {
            // The session name includes this process's ID, so separate instances use separate
            // sessions.
            var name = "PridanorProcessNetwork-" + Process.GetCurrentProcess().Id;
            session = new TraceEventSession(name, null, TraceEventSessionOptions.Create)
            {
                StopOnDispose = true
            };
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
            session.Source.Kernel.TcpIpRecv += data => Record(data.ProcessID, data.size, true);
            session.Source.Kernel.TcpIpSend += data => Record(data.ProcessID, data.size, false);
            session.Source.Kernel.UdpIpRecv += data => Record(data.ProcessID, data.size, true);
            session.Source.Kernel.UdpIpSend += data => Record(data.ProcessID, data.size, false);
            Status = "MEASURING";
            // A Dispose that ran before the session existed could not stop it, so it is stopped
            // here by the finally block instead of being processed.
            if (stopping) return;
            session.Source.Process();
        }
        catch (Exception ex)
        {
            // Creating a kernel session needs administrator rights, and that failure gets its own
            // status.
            Status = ex is UnauthorizedAccessException ? "ADMIN REQUIRED" : "UNAVAILABLE";
        }
        finally
        {
            try { session?.Dispose(); } catch { }
            session = null;
        }
    }

    private sealed class Usage
    {
        public long Received;
        public long Sent;
        public DateTime LastSeen;
    }

    private readonly object sync = new();
    private readonly Dictionary<int, Usage> current = new();
    private readonly Dictionary<int, string> names = new();
    private DateTime lastReadAt = DateTime.UtcNow;

    private void Record(int pid, int bytes, bool received)
    {
        // Events after stopping, and records with no process or no bytes, are dropped.
        if (stopping || pid <= 0 || bytes <= 0) return;
        lock (sync)
        {
            if (!current.TryGetValue(pid, out var usage)) current[pid] = usage = new Usage();
            if (received) usage.Received += bytes; else usage.Sent += bytes;
            usage.LastSeen = DateTime.UtcNow;
            // The name is resolved once, on the first packet seen for a PID. TopProcess forgets the
            // names of PIDs that went quiet, so a reused PID gets its new process's name.
            if (!names.ContainsKey(pid)) names[pid] = ProcessName(pid);
        }
    }

    private static string ProcessName(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return string.IsNullOrWhiteSpace(process.ProcessName) ? "PID " + pid : process.ProcessName;
        }
        catch
        {
            return "PID " + pid;
        }
    }

    public string TopProcess(out string confidence, out double downMbps, out double upMbps)
    {
        confidence = "NONE";
        downMbps = upMbps = 0;
        lock (sync)
        {
            var now = DateTime.UtcNow;
            var cutoff = now.AddSeconds(-10);
            // Rates are averaged over the time since the previous call, floored at 0.25 s so a
            // quick re-read cannot inflate them. For example, 2,500,000 bytes received over 2 s
            // gives 2.5e6 * 8 / 2 / 1e6 = 10 Mbps down.
            var elapsed = Math.Max(0.25, (now - lastReadAt).TotalSeconds);
            lastReadAt = now;
            var ranked = current.Where(x => x.Value.LastSeen >= cutoff)
                .Select(x => new { Pid = x.Key, Usage = x.Value, Total = x.Value.Received + x.Value.Sent })
                .OrderByDescending(x => x.Total)
                .ToList();
            // Names are pruned to processes with traffic since the last read, then the counters
            // are emptied, so each call covers only the interval since the previous one.
            foreach (var pid in names.Keys.Where(pid => !current.ContainsKey(pid)).ToList()) names.Remove(pid);
            current.Clear();
            if (ranked.Count == 0)
                return Status == "ADMIN REQUIRED" ? "Process tracking needs administrator access" : "No process traffic detected";
            var top = ranked[0];
            downMbps = top.Usage.Received * 8d / elapsed / 1_000_000;
            upMbps = top.Usage.Sent * 8d / elapsed / 1_000_000;
            confidence = "MEASURED";
            return names.TryGetValue(top.Pid, out var name) ? name : "PID " + top.Pid;
        }
    }

    public void Dispose()
    {
        stopping = true;
        // Stopping the session ends the blocking Process call in Run, and Join waits at most 1.5 s
        // for it.
        try { session?.Stop(noThrow: false); } catch { }
        try { session?.Dispose(); } catch { }
        try { worker?.Join(1500); } catch { }
    }
}
