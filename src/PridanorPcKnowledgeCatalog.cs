/*
 * Answers a free-text PC troubleshooting question from a fixed, in-memory set of knowledge cards.
 * Each card pairs a list of trigger phrases with a general explanation, a statement of what the
 * evidence cannot prove, and a cautious next comparison. Retrieve scores every card by counting
 * which of its phrases occur, ignoring case, inside the question and inside a separate evidence
 * text. It keeps only cards that reach a minimum score and returns the best few in a deterministic
 * order. Evidence calls Retrieve with its default limit, turns the winning cards into one labeled
 * text block headed by the catalog revision, and reports the chosen card ids through an out
 * parameter. The only shared state is the static card array, which is built once by its
 * initializer and only read afterwards, so the methods need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelleLia {
    // Offline curated snapshot: evaluating a diagnostic question uses only this
    // built-in catalog and performs no network transfer.
    internal static class PridanorPcKnowledgeCatalog {
        /// <summary>
        /// Revision label copied verbatim into the header of every non-empty text that Evidence
        /// returns, so that text can be tied to the card wording that produced it. Because this is
        /// a public const, C# compiles its value into any other assembly that reads it, and such
        /// code sees a changed value only after it is rebuilt. Inside this class the header always
        /// uses the current value, because the concatenation in Evidence is compiled from this same
        /// declaration.
        /// </summary>
        public const string Revision = "pridanor-pc-knowledge-2026.08.26.1";
        /// <summary>
        /// Catalog that Retrieve scans in full on every call, so the work per call grows with the
        /// number of cards times their phrases. Array position does not affect results, because
        /// ties are ordered by Id and every Id shown here is different. Each entry is created
        /// through C with its arguments in the order id, title, trigger phrases, guidance, evidence
        /// boundary and safe check. The phrases are written in lower case, but matching ignores
        /// case, so a question typed in capitals still matches. Punctuation and spacing, as in
        /// "v-sync" or "1% low", must appear in the text exactly as written here.
        /// </summary>
        static readonly Card[] Cards = new[] {
            C("cpu-basics", "CPU fundamentals", new[] { "what is a cpu", "what is cpu", "what does the cpu do", "what does a processor do", "cpu cores and threads" },
              "The CPU executes general program instructions. Cores can work on separate tasks, while threads are schedulable execution paths; games often depend heavily on a few latency-sensitive threads.",
              "Core count, clock, and utilization are not directly comparable across different architectures, and one number does not determine gaming performance.",
              "For a real performance question, compare per-thread load, effective clock, power/thermal limits, and GPU headroom in the same workload."),
            C("gpu-basics", "GPU fundamentals", new[] { "what is a gpu", "what is gpu", "what does the gpu do", "graphics card do", "integrated vs dedicated gpu" },
              "The GPU performs highly parallel graphics and compute work. A dedicated GPU has its own processor and usually dedicated VRAM; an integrated GPU shares more resources with the CPU/system.",
              "High GPU use is often expected in games, and model names alone do not establish current performance or suitability.",
              "For a real limit, compare GPU utilization, VRAM, clock, power/thermal flags, resolution, settings, FPS, and CPU-thread headroom."),
            C("memory-basics", "RAM and VRAM fundamentals", new[] { "what is ram", "what does ram do", "ram vs vram", "difference between ram and vram", "what is vram" },
              "System RAM holds active program and Windows data. VRAM holds graphics resources for the GPU. Windows commit describes promised virtual memory backed by RAM or the page file.",
              "RAM use, commit, and VRAM are separate measurements; a high value in one pool does not prove another pool is full.",
              "Check available RAM, commit versus its limit, hard faults, dedicated/shared GPU memory, and whether changes align with the symptom."),
            C("storage-basics", "SSD, HDD, and storage fundamentals", new[] { "what is an ssd", "ssd vs hdd", "difference between ssd and hdd", "what does storage do", "nvme vs sata" },
              "Storage keeps files after power is removed. HDDs use rotating media; SATA SSDs use flash behind the SATA interface; NVMe SSDs use a PCIe-based protocol designed for parallel low-latency access.",
              "Interface or advertised peak speed alone does not determine game FPS, reliability, or real workload latency.",
              "Compare free capacity, active time, response time, queue depth, errors, temperature, and the maker's diagnostic for an actual problem."),
            C("network-basics", "Latency, jitter, loss, and bandwidth", new[] { "what is ping", "what is latency", "what is jitter", "what is packet loss", "bandwidth vs latency" },
              "Latency is travel time, jitter is variation in that time, packet loss is missing traffic, and bandwidth is transfer capacity. Games can feel unstable with low average ping when jitter or loss is high.",
              "A general Internet probe does not directly observe a private game server, and download speed alone does not establish gaming latency.",
              "Compare gateway and Internet latency, jitter, and loss while the issue occurs, then control transfers, VPN use, Wi-Fi, and server region one at a time."),
            C("cpu-thread-limit", "CPU and game-thread limits", new[] { "cpu bottleneck", "cpu limit", "main thread", "game thread", "single thread", "logical processor", "cpu holding back" },
              "Total CPU use can look moderate while one game or render thread is saturated. A busy thread plus GPU headroom supports a CPU-side limit.",
              "It does not prove the CPU is defective or overheating.",
              "Close one major background CPU user or lower one CPU-heavy setting, then repeat the same focused scene."),
            C("gpu-workload-limit", "GPU-bound workloads", new[] { "gpu bottleneck", "gpu bound", "gpu limit", "gpu 98", "gpu 99", "graphics settings", "resolution scale" },
              "Near-sustained GPU utilization with CPU headroom is consistent with a GPU-bound workload. Resolution, ray tracing, shadows, and upscaling change GPU work.",
              "High GPU utilization is normal under an uncapped workload and is not a hardware-failure verdict.",
              "Change one GPU-heavy setting and compare FPS, 1% low, utilization, clock, and limit flags in the same scene."),
            C("vram-pressure", "Dedicated GPU-memory pressure", new[] { "vram", "video memory", "dedicated gpu memory", "shared gpu memory", "texture stutter" },
              "When dedicated VRAM is near its budget and shared GPU memory or storage traffic rises, asset migration can cause traversal stutter and falling 1% lows.",
              "VRAM pressure is not the same as defective VRAM or high system-RAM commit.",
              "Lower texture quality first, restart the game to clear allocations, and repeat the same route."),
            C("ram-commit-pressure", "System RAM, commit, and paging", new[] { "ram usage", "memory pressure", "committed memory", "commit limit", "hard fault", "page file", "pagefile", "whole pc hitch" },
              "Physical RAM use, committed memory, available memory, and hard faults describe different parts of Windows memory pressure. Paging aligned with hitches is stronger evidence than a percentage alone.",
              "Do not confuse system commit with GPU VRAM, and do not disable the page file as a general fix.",
              "Close the largest unnecessary memory user and compare available memory, commit, hard faults, and the original symptom."),
            C("thermal-proof", "Thermal-throttling evidence", new[] { "overheating", "thermal throttle", "thermal limit", "clock drop", "too hot", "temperature" },
              "A measured temperature becomes throttle evidence when an active thermal-limit flag or a repeatable temperature-aligned clock and performance reduction is also present.",
              "Temperature or fan speed alone does not prove throttling; designed limits vary by exact component.",
              "At stock settings, record temperature, effective clock, power, fan response, and limit flags during the same load."),
            C("fan-stop", "Zero-RPM fan-stop behavior", new[] { "0 rpm", "zero rpm", "fan not spinning", "gpu fan", "fan stop" },
              "Many GPUs intentionally stop fans at low load until a configured temperature threshold is reached.",
              "An idle zero-RPM reading does not prove a failed fan.",
              "Observe fan response during a safe load; stop the load if temperature passes the configured start point and the fans remain stopped."),
            C("storage-capacity", "Storage capacity and update space", new[] { "low disk space", "low storage", "drive full", "free space", "update space", "insufficient space" },
              "Windows, game updates, caches, and the page file can need substantial temporary space beyond the final download size.",
              "Low free space does not by itself prove drive failure, and system folders should not be deleted manually.",
              "Use Windows Storage categories to identify a specific safe target, free space, and retry the same operation."),
            C("storage-latency", "Storage saturation and latency", new[] { "disk 100", "drive 100", "active time", "write latency", "response time", "queue length", "loading freeze", "storage limited" },
              "A healthy SMART result does not guarantee low latency. High active time, response time, or queue depth aligned with a freeze supports a storage-path bottleneck.",
              "Storage saturation can come from another process, connection, firmware, or workload and does not automatically mean the SSD is failing.",
              "Pause one competing scan/download and repeat; if latency persists, use the drive maker's extended diagnostic."),
            C("display-tdr", "Graphics timeout and driver reset", new[] { "tdr", "display driver stopped", "screen went black", "black screen", "nvlddmkm", "0x00000116", "gpu reset" },
              "A TDR means Windows reset an unresponsive graphics path. Driver behavior, tuning, workload, thermals/power, and hardware stability remain possible.",
              "A display reset does not by itself prove a defective GPU or a bad driver package.",
              "Return GPU settings to stock, preserve the matching event, and compare one known-stable official driver."),
            C("bsod-stop-code", "Blue screens, stop codes, and crash dumps", new[] { "blue screen", "bsod", "stop code", "bugcheck", "minidump", "memory dump" },
              "A Windows stop code identifies the fault class, while the matching minidump can show the failing thread, module, and stack. Repeated matching codes and dumps are stronger evidence than the blue-screen text alone.",
              "A module named in a dump can be where corruption surfaced rather than the component that caused it; one crash cannot prove failed RAM, CPU, GPU, storage, or a driver.",
              "Preserve the exact stop code and dump, note what changed, return tuning to stock, and compare repeated crashes before replacing hardware."),
            C("kernel-power-41", "Kernel-Power event 41", new[] { "kernel power 41", "kernel-power 41", "event 41", "unexpected shutdown", "unexpected reboot", "lost power" },
              "Kernel-Power 41 records that Windows restarted without a clean shutdown. It confirms the outcome, not whether power delivery, a crash, firmware, thermals, tuning, or the power button caused it.",
              "Event 41 alone is not a PSU diagnosis and can appear after holding the power button or any hard reset.",
              "Check for a preceding bugcheck, WHEA, thermal, or device event; return tuning to stock and isolate CPU-only versus GPU-only load if the shutdown repeats."),
            C("memory-test-evidence", "Interpreting RAM diagnostics", new[] { "memory diagnostic", "memtest", "memory test", "ram test", "ram error", "memory error" },
              "A reproducible memory-test error proves the tested memory path produced incorrect data. The path includes the module, slot, board traces, CPU memory controller, firmware, voltage, and profile settings.",
              "A failing test does not automatically identify one RAM stick, and one clean short pass cannot guarantee memory stability.",
              "Retest at stock with XMP/EXPO off, then follow the board manual to isolate one approved module and slot at a time while preserving the failing address and test pattern."),
            C("no-post-boundary", "No POST, no boot, and no display", new[] { "no post", "won't post", "does not post", "no display after build", "debug led", "motherboard debug light" },
              "No POST means firmware did not complete its initial hardware checks; no boot means POST completed but Windows or the boot device did not load; no display can also be a monitor, cable, output, or GPU-selection issue.",
              "A black screen alone does not prove the motherboard, CPU, RAM, or GPU is dead.",
              "Remove AC power, verify external display input and required power connectors, then use the board or PC maker's documented debug LEDs/beeps and minimum supported configuration."),
            C("boot-device-path", "Boot device and Windows startup", new[] { "no boot device", "boot device not found", "inaccessible boot device", "windows won't boot", "stuck booting", "boot loop" },
              "A missing boot device can involve boot order, storage detection, controller mode, filesystem/boot records, a Windows update, or a failing drive. Firmware detection and Windows startup are separate stages.",
              "Do not initialize, format, or repeatedly repair a drive that contains needed data before checking its health and backup options.",
              "Confirm the exact drive appears in firmware, preserve any storage warning, disconnect unrelated external drives, and use Windows Recovery or the maker's diagnostic only after protecting important data."),
            C("app-access-violation", "Application access violations", new[] { "0xc0000005", "access violation", "application error 1000", "faulting module", "game keeps crashing" },
              "Exception 0xc0000005 means a process attempted invalid memory access. Bad application state, overlays, drivers, unstable CPU/RAM/GPU tuning, corrupted files, or hardware errors can all surface this way.",
              "The faulting module identifies where Windows observed the exception, not necessarily the root cause.",
              "Preserve the event and dump, verify game files, test at stock settings with overlays disabled, and compare whether the same module and code repeat."),
            C("gpu-artifacts", "Graphics artifacts and visual corruption", new[] { "gpu artifacts", "artifacting", "visual artifacts", "colored squares", "checkerboard", "screen artifacts", "texture corruption" },
              "Repeatable corruption captured in a screenshot points toward the render or software path; corruption visible only on the physical display can also involve the cable, port, monitor, link, or output timing.",
              "Artifacts do not by themselves prove defective GPU memory, and screenshots cannot capture faults introduced after the rendered frame leaves the GPU.",
              "Return GPU/VRAM tuning to stock, compare a screenshot with a phone photo, test another certified cable/port, and preserve temperature and reset events."),
            C("pcie-link-stability", "PCIe links, slots, and riser cables", new[] { "pcie error", "pci express error", "riser cable", "gpu riser", "link width", "pcie whea", "bus interface" },
              "PCIe instability can cause WHEA bus errors, device resets, reduced negotiated width, or intermittent detection. Slot contact, risers, firmware, generation settings, power, and the device remain possible.",
              "A lower link speed at idle can be normal power saving, and one bus error does not prove the GPU or motherboard failed.",
              "Record the negotiated link under load, remove tuning, reseat only with power disconnected, and compare without the riser or at the maker-supported generation when practical."),
            C("usb-disconnect", "USB disconnects and power management", new[] { "usb disconnect", "usb keeps disconnecting", "device descriptor failed", "unknown usb device", "usb reset", "controller disconnect" },
              "Repeated USB resets can involve the device, cable, hub, port, controller driver, firmware, power budget, or selective-suspend behavior.",
              "A Device Descriptor Failed message does not identify whether the peripheral or host path is defective.",
              "Test the device directly on another known-good port without a hub, replace only the cable if detachable, preserve Device Manager/Event Viewer codes, and compare another PC if available."),
            C("dpc-audio-latency", "DPC latency and audio crackle", new[] { "dpc latency", "audio crackle", "audio popping", "sound stutter", "latencymon", "isr latency" },
              "Long deferred-procedure or interrupt service times can delay real-time audio. Network, storage, graphics, USB, audio drivers, firmware, and power-state transitions can contribute.",
              "A single driver name in a latency sample can represent work performed on behalf of another device and is not automatic proof that the driver package is bad.",
              "Record the spike during the symptom, disconnect optional USB devices, compare network and graphics activity, and change only one official driver or power setting per retest."),
            C("windows-component-repair", "Windows component and system-file repair", new[] { "sfc scannow", "dism restorehealth", "corrupt windows files", "system file corruption", "windows corruption", "component store" },
              "SFC verifies protected Windows files; DISM can repair the component store that SFC uses. Their exact final messages and logs matter.",
              "These tools do not repair third-party drivers, applications, unstable hardware, or every boot failure, and repeating them indefinitely is not diagnosis.",
              "Back up important data, run the supported elevated commands once, preserve CBS/DISM results, restart, and retest the original symptom before taking broader recovery steps."),
            C("drive-health-signals", "SMART, NVMe health, and media errors", new[] { "smart warning", "smart failure", "nvme critical warning", "bad sector", "media error", "drive health", "ssd health" },
              "SMART/NVMe critical warnings, growing media errors, uncorrectable errors, or a failed maker diagnostic are strong reasons to protect data immediately.",
              "A normal percentage does not rule out latency, controller, cable, firmware, or intermittent problems, while low remaining life does not predict the exact failure date.",
              "Back up important files first, preserve raw health values and Windows storage events, then run the exact drive maker's non-destructive diagnostic."),
            C("ethernet-negotiation", "Ethernet link speed and negotiation", new[] { "ethernet stuck at 100", "link speed 100", "ethernet link speed", "gigabit not working", "speed duplex", "network cable speed" },
              "An Ethernet link negotiated at 100 Mbps instead of 1 Gbps commonly points to cable pairs, connectors, switch/router port capability, adapter settings, or driver/firmware behavior.",
              "Internet plan speed and Ethernet link speed are different, and forcing duplex can create mismatch problems.",
              "Keep auto-negotiation enabled, compare a known-good Cat5e-or-better cable and gigabit-capable port, then verify the adapter's reported link speed."),
            C("dns-vs-connectivity", "DNS failures versus Internet connectivity", new[] { "dns not working", "dns error", "server not found", "can ping ip not website", "internet works no websites", "name resolution" },
              "DNS translates names to addresses. If a known IP path works while names fail, name resolution is the stronger lead; if neither works, the problem is broader than DNS.",
              "Changing DNS does not repair Wi-Fi signal, packet loss, routing, an offline modem, or a blocked destination.",
              "Compare gateway reachability, a trusted IP target, and a name lookup; then inspect the configured DNS source and VPN/security filtering before changing providers."),
            C("laptop-hybrid-graphics", "Laptop hybrid and discrete graphics", new[] { "hybrid graphics", "optimus", "mux switch", "integrated gpu used", "wrong gpu laptop", "dedicated gpu not used", "igpu gaming" },
              "Hybrid laptops may render on the discrete GPU while the integrated GPU presents the frame, so both engines can show activity. MUX and OEM modes change the path, power use, and restart requirements.",
              "Seeing integrated-GPU activity does not prove the game ignored the dedicated GPU, and forcing every app to the high-performance GPU can waste battery.",
              "Verify the game's per-process GPU engine, Windows graphics preference, OEM MUX mode, and AC power state, then compare the same scene after the required restart."),
            C("battery-health", "Laptop battery health and wear", new[] { "battery health", "battery wear", "battery report", "battery capacity", "battery drains fast", "battery swollen" },
              "Battery wear can be estimated by comparing full-charge capacity with design capacity over multiple reports. Workload, brightness, power mode, temperature, and background activity affect runtime.",
              "One short runtime estimate is not a reliable health measurement, and software cannot safely validate a physically swollen or damaged battery.",
              "Generate the Windows battery report and compare capacity history; if the battery is swollen, unusually hot, leaking, or distorting the case, stop using the device and seek qualified service."),
            C("cmos-settings-reset", "CMOS and firmware settings resets", new[] { "cmos reset", "clear cmos", "bios settings reset", "time keeps resetting", "cmos battery", "lost bios settings" },
              "Clearing CMOS returns firmware settings to defaults and can help recover from an invalid configuration. Repeatedly lost time or settings after full power removal can indicate a depleted coin-cell battery on serviceable systems.",
              "A CMOS reset does not update firmware, repair corrupted Windows files, or prove the motherboard is faulty.",
              "Record important settings first, use the exact maker procedure with power disconnected, then restore only required boot and security settings before re-enabling performance profiles."),
            C("whea-platform", "WHEA hardware-error events", new[] { "whea", "machine check", "cache hierarchy", "hardware error", "0x00000124", "apic id" },
              "WHEA reports a hardware/firmware error path that can involve CPU/core stability, memory controller/RAM, PCIe/GPU, power, thermals, or firmware.",
              "One WHEA event does not identify a guilty physical component.",
              "Return CPU, GPU, RAM, XMP/EXPO, undervolt, and overclock settings to stock and compare repeated error-source details."),
            C("memory-profile", "XMP/EXPO stability", new[] { "xmp", "expo", "memory profile", "memory overclock", "ram speed", "memory errors" },
              "XMP and EXPO are performance memory profiles and can expose CPU memory-controller, board, firmware, module, or configuration instability.",
              "A profile-related crash does not automatically mean the game or RAM module is defective.",
              "Disable the profile for one controlled retest; disappearance of matching errors supports configuration instability."),
            C("bios-boundary", "BIOS and firmware decisions", new[] { "bios update", "update bios", "firmware update", "flash bios", "uefi update" },
              "A BIOS update should match the exact PC or board revision and address a relevant stability, compatibility, or security need in official release notes.",
              "A newer version is not automatically necessary, and firmware for a similar-looking model is unsafe.",
              "Identify the exact model and installed version, read the maker's notes and recovery procedure, and use stable AC power."),
            C("driver-version", "Driver version and regression checks", new[] { "latest driver", "new driver", "graphics driver", "driver update", "driver rollback", "driver crash" },
              "Installed driver data is local; whether it is current requires an official vendor lookup for the exact physical device. A controlled before/after comparison is stronger than recency.",
              "A crash after an update is correlation unless matching resets, dumps, or repeatable version comparisons support it.",
              "Preserve the current version, compare one official known-stable version, and keep game settings and tuning unchanged."),
            C("frametime-consistency", "Frame time, average FPS, and 1% lows", new[] { "1% low", "one percent low", "frametime", "frame time", "fps feels bad", "fps average", "stutter" },
              "Average FPS describes level; 1% lows and the frame-time graph describe short-window consistency. Periodic spikes can be hidden by a high average.",
              "A low 1% value alone does not identify CPU, GPU, storage, network, or a background process as the cause.",
              "Repeat a focused scene and align frame spikes with CPU threads, GPU use, memory, storage, capture, and background processes."),
            C("vsync-refresh", "V-Sync, FPS caps, and refresh rate", new[] { "stuck at 60", "locked at 60", "vsync", "v-sync", "refresh rate", "165 hz", "144 hz", "monitor feels 60" },
              "An exact stable FPS near display refresh with matching frame time is consistent with V-Sync or a cap. Windows must actively drive the selected refresh mode.",
              "Rendering above 60 FPS does not make a display present 165 updates per second when Windows is set to 60 Hz.",
              "Check Windows Advanced display, the monitor on-screen display, the game cap, and V-Sync before changing hardware."),
            C("network-bufferbloat", "Latency under upload or download load", new[] { "bufferbloat", "upload lag", "download lag", "latency under load", "ping spikes", "network queue" },
              "When latency rises sharply only while an upload or download saturates the link, queueing/bufferbloat is a strong lead.",
              "This pattern is not fixed by graphics settings and does not by itself prove an ISP or game-server fault.",
              "Pause the transfer and repeat the same probe; improvement supports traffic shaping or a sensible bandwidth limit."),
            C("network-loss-jitter", "Packet loss, jitter, and Wi-Fi", new[] { "packet loss", "jitter", "players teleport", "rubber band", "rubberband", "wifi signal", "wi-fi signal", "router broken" },
              "Low median ping can hide packet loss and jitter. Weak Wi-Fi is a plausible contributor when loss changes with location or Ethernet comparison.",
              "Signal strength alone cannot prove the router, ISP, or game server is defective.",
              "Compare gateway and Internet probes, then repeat over Ethernet or closer to the access point with transfers paused."),
            C("telemetry-zero", "Misleading zero utilization or traffic", new[] { "0% gpu", "zero gpu", "0 kb/s", "zero network", "not updating", "wrong adapter", "counter reset", "monitoring error" },
              "A zero can be a telemetry failure when another validated source shows activity, the wrong adapter/device is selected, or the counter provider reset.",
              "Pridanor should label unavailable or conflicting data rather than interpreting a failed counter as real idleness.",
              "Verify the physical device/default-route adapter, compare a second local counter, and reinitialize the provider."),
            C("psu-boundary", "Power-supply evidence limits", new[] { "psu", "power supply", "instant shutdown", "powers off", "power delivery" },
              "Sudden loss under combined load can make power delivery a lead, but ordinary software telemetry rarely proves PSU failure.",
              "Do not open a PSU. Lack of a bugcheck or normal temperatures is not proof of a bad unit.",
              "Return tuning to stock, inspect external power connections, isolate CPU-only versus GPU-only load, then use qualified controlled substitution if needed."),
            C("laptop-power", "Gaming-laptop battery limits", new[] { "laptop slow on battery", "gaming laptop battery", "battery performance", "plugged in faster", "power adapter" },
              "Gaming laptops usually enforce a much lower CPU/GPU power budget on battery, so lower clocks and FPS can be expected even with normal temperatures.",
              "A battery power limit is not thermal throttling.",
              "Use the correct manufacturer-rated adapter and intended Windows/OEM performance mode, then compare the same workload."),
            C("capture-pressure", "Capture encoder, GPU, VRAM, and drive pressure", new[] { "recording stutter", "capture stutter", "dropped recording frames", "encoder overloaded", "recording lag", "capture drive" },
              "Capture can add encoder, GPU, VRAM, memory, and storage pressure. Game frame drops and recording-only frame drops are separate symptoms.",
              "Do not blame the encoder when the capture drive is saturated, or the drive when encoder-overload evidence is present.",
              "Compare capture off/on in the same scene, then lower capture resolution/frame rate or isolate the capture drive based on the measured pressure."),
            C("security-process", "Unknown processes and malware evidence", new[] { "is this malware", "unknown process", "unsigned process", "random process", "suspicious process" },
              "An unusual name, unsigned file, user-profile path, or high usage can justify investigation but does not prove malware.",
              "Do not upload private files blindly or quarantine solely from appearance.",
              "Check file properties/signature, run Windows Security, record the hash, and research that hash through a trusted service if privacy policy permits."),
            C("browser-game-detection", "Browser and streamed-game detection", new[] { "chrome game", "edge game", "browser game", "game not detected", "didn't detect my game", "streaming game" },
              "Executable-based detection sees the browser rather than a native game process when a game runs or streams inside Chrome or Edge.",
              "Browser choice should not change core PC monitoring, and every browser window must not be classified as a game.",
              "Add an explicit browser-game/site profile and verify the intended window and capture permission."),
            C("desktop-icon-layout", "Windows desktop icon placement", new[] { "move a folder on my desktop", "move an icon on my desktop", "desktop icons are stuck", "desktop icons stuck", "icons won't stay where", "icons do not stay where", "goes to the end of the line", "auto arrange icons", "apps are stuck together" },
              "When every desktop icon snaps back into an ordered line after it is moved, Windows desktop Auto arrange icons is the direct matching cause. Right-click an empty desktop area, open View, and turn off Auto arrange icons. Keep Align icons to grid on if evenly spaced free placement is preferred.",
              "This is icon-layout behavior, not a physical file-move failure. A folder's Hidden or Read-only attribute does not control its desktop position and should not be changed for this symptom.",
              "Move one icon after disabling Auto arrange icons. If it stays where placed, the cause is confirmed; only restart Windows Explorer or inspect layout policy if it still snaps back."),
            C("explorer-sort-order", "File Explorer sorting and grouping", new[] { "files keep sorting", "folder keeps sorting", "file goes to the bottom", "file goes to the end", "explorer sort order", "group by in file explorer", "can't arrange files in folder" },
              "File Explorer normally presents folder contents according to Sort by and Group by rather than storing arbitrary visual positions. Change Sort by or Group by from the folder's context menu or View menu to get the intended order.",
              "Desktop icon placement is separate and uses Auto arrange icons. Renaming, Hidden, and Read-only attributes are not general layout controls.",
              "Note the current Sort by and Group by values, change one, and confirm whether the item moves according to that rule."),
            C("app-launch-failure", "Windows application launch failures", new[] { "app won't open", "app will not open", "program won't start", "program will not start", "nothing happens when i open", "application failed to start" },
              "A launch failure can come from a stuck existing process, missing runtime or dependency, corrupted app files, blocked permissions, or a recorded application fault. The exact error and Windows event are more useful than repeated reinstall attempts.",
              "A program that displays a missing-runtime message needs that named supported dependency; a silent exit is a different failure and does not prove Windows itself is corrupt.",
              "End only the confirmed stuck app process, launch once, preserve the exact message and matching Application event, then use the app maker's repair or verified installer if its files are implicated."),
            C("windows-update-recovery", "Windows Update failures", new[] { "windows update failed", "windows update stuck", "update keeps failing", "update error", "windows update loop", "can't install windows update" },
              "Windows Update failures should be separated by the exact KB number, error code, installation stage, free space, and whether Windows is asking for a restart. One failed update can be a temporary servicing or compatibility issue.",
              "Do not delete servicing folders or edit the registry as the first response, and do not repeatedly force the same update without preserving its error.",
              "Restart once if pending, confirm system-drive free space, run the built-in Windows Update troubleshooter, and preserve the KB and error before using supported SFC or DISM repair."),
            C("display-mode", "Resolution, scaling, and refresh configuration", new[] { "screen looks blurry", "wrong resolution", "refresh rate wrong", "monitor stuck at 60", "display scaling", "text too small", "text too large" },
              "Windows resolution, scaling, and active refresh rate are separate controls. Use the display's native resolution, a readable scaling value, and verify the active mode under Settings > System > Display > Advanced display.",
              "An advertised monitor refresh rate may be unavailable because of the selected resolution, cable, port, GPU path, or monitor mode; rendering high FPS does not prove Windows is presenting that refresh.",
              "Select the exact display, record its active signal mode, then change only resolution, scaling, or refresh and confirm the monitor on-screen display agrees."),
            C("bluetooth-device", "Bluetooth connection and input problems", new[] { "bluetooth keeps disconnecting", "bluetooth controller keeps disconnecting", "bluetooth won't connect", "bluetooth will not connect", "controller bluetooth lag", "bluetooth audio stutter", "bluetooth device missing" },
              "Bluetooth problems can involve pairing state, radio power management, interference, battery level, the device profile, or the PC maker's Bluetooth driver. Remove-and-repair is useful only after confirming the correct device and preserving any error.",
              "Bluetooth audio quality and controller input latency are different profiles and workloads. Disabling security or installing unrelated generic drivers is not a first step.",
              "Charge the device, test it close to the PC with USB 3 devices and hubs moved away, toggle Bluetooth once, then re-pair only that device if the symptom remains."),
            C("startup-load", "Slow Windows startup and background load", new[] { "pc slow after startup", "windows starts slow", "slow boot", "too many startup apps", "high cpu after login", "cpu high after login", "high disk after login", "disk high after login" },
              "Windows can remain busy after sign-in while startup applications, updates, indexing, cloud sync, and security scanning initialize. The leading process and how long the load persists matter.",
              "A short post-login spike does not prove malware, a failing SSD, or inadequate hardware.",
              "Wait for one measured baseline, identify the top signed process, disable only one unnecessary startup item through Settings or Task Manager, and compare the next boot."),
            C("sleep-wake", "Sleep, wake, and unexpected resume", new[] { "pc wakes from sleep", "pc wake from sleep", "computer wakes itself", "won't stay asleep", "will not stay asleep", "black screen after sleep", "doesn't wake from sleep" },
              "Sleep problems can involve a permitted wake device or timer, modern standby behavior, graphics resume, USB devices, firmware, or an application preventing sleep. Windows power reports and the most recent wake source narrow the cause.",
              "Randomly disabling every wake device or changing firmware settings can break intended keyboard, network, or maintenance behavior.",
              "Run powercfg /lastwake and powercfg /requests, preserve the named source, then change only that device's supported wake setting or the identified application's behavior."),
            C("measurement-quality", "Evidence required before replacing hardware", new[] { "what should i replace", "replace hardware", "one fps drop", "dropped once", "one sample", "which part is bad" },
              "A useful performance diagnosis needs a focused repeatable scene, duration, target, frame times, CPU threads, GPU, memory, storage, temperature, and limit context.",
              "One short or unfocused sample cannot justify buying or replacing hardware.",
              "Capture at least one repeatable focused baseline and change only one variable per comparison.")
        };
        /// <summary>
        /// Shorthand factory that keeps the long table above readable by taking the six card values
        /// positionally and assigning each to the field of the same meaning. The terms array is
        /// stored by reference, not copied, so the card holds the very array created in the table
        /// literal; nothing in this class modifies it afterwards. No argument is checked, so
        /// whatever is passed here, including a null, replaces the default value that the field
        /// initializer in Card would otherwise leave in place.
        /// </summary>
        static Card C(string id, string title, string[] terms, string guidance, string boundary, string safeCheck) {
            return new Card { Id = id, Title = title, Terms = terms, Guidance = guidance, Boundary = boundary, SafeCheck = safeCheck };
        }
        /// <summary>
        /// Private record of one catalog entry, visible only inside this class. Retrieve copies the
        /// text fields into a new PridanorPcKnowledgeMatch, so callers never receive a Card or a
        /// reference to its Terms array. The field initializers give every string an empty value
        /// and Terms an empty array, so a Card created without C still has non-null members. A card
        /// with no terms always counts zero hits in both texts and therefore can never reach the
        /// score threshold in Retrieve.
        /// </summary>
        sealed class Card { public string Id = "", Title = "", Guidance = "", Boundary = "", SafeCheck = ""; public string[] Terms = new string[0]; }
        /// <summary>
        /// Case-insensitive substring test used for every phrase check in Retrieve. A null text is
        /// treated as an empty string, so it simply contains no phrase instead of failing.
        /// OrdinalIgnoreCase compares characters without regard to the current culture, so the same
        /// question matches the same cards whatever language settings the machine has. Matching is
        /// by substring, not by whole words, so a phrase also matches inside a longer word or
        /// sentence; for example, "gpu fan" is found in "my gpu fans are quiet".
        /// </summary>
        static bool Has(string text, string term) { return (text ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// Ranks cards against the question and an optional evidence text and returns at most limit
        /// matches, never more than three, best first. Each match carries the card's id, title, the
        /// three text fields and its score, so callers such as Evidence need no access to Card.
        /// Worked example: the question "What is VRAM" with empty evidence gives memory-basics a
        /// score of 4 through its phrase "what is vram", and vram-pressure a score of 4 through
        /// "vram". No other card matches, the tie is ordered by Id, and with the default limit of
        /// two the result is memory-basics followed by vram-pressure.
        /// </summary>
        public static List<PridanorPcKnowledgeMatch> Retrieve(string question, string evidence, int limit = 2) {
            // Null inputs become empty strings, so either argument may be omitted. With an empty
            // question every card has zero question hits, and ranking rests entirely on evidence
            // hits; one card then needs at least three different phrases in the evidence to pass
            // the threshold. With empty evidence only the question counts, and any card with one
            // matching phrase qualifies.
            string q = question ?? "", e = evidence ?? "";
            // Collects only the cards that pass the threshold, in catalog order. The sort at the
            // end replaces that order completely, because ties are broken by the distinct Ids
            // rather than left in insertion order.
            var scored = new List<PridanorPcKnowledgeMatch>();
            // Every card is scored on its own from the two texts alone. No card's result
            // influences another, and nothing is cached between calls, so the same inputs always
            // produce the same list.
            foreach (Card card in Cards) {
                // Counts how many distinct phrases of this card appear in the question, not how
                // many times they appear. A phrase repeated three times still adds one, while two
                // different phrases of the same card add two. Example: "gpu fan at 0 rpm" contains
                // fan-stop's "gpu fan" and "0 rpm" but none of its other phrases, giving two
                // question hits.
                int queryHits = card.Terms.Count(term => Has(q, term));
                // The same distinct-phrase count, taken over the evidence text. It is kept
                // separate from the question count because the next line weights the two
                // differently and caps this one.
                int evidenceHits = card.Terms.Count(term => Has(e, term));
                // One question hit is worth 4 and evidence adds at most 3, so any card that the
                // question itself matches, at 4 or more, outranks every card supported by evidence
                // alone, at 3 or less. With the threshold of 3, a single question hit always
                // qualifies, while evidence alone needs three distinct phrases. Worked numbers:
                // the fan-stop question above gives 2 × 4 = 8, and evidence that also mentions
                // "fan stop" makes it 9. Evidence naming "whea", "machine check", "hardware error"
                // and "apic id" with no question hit gives min(3, 4) = 3 and is kept. Only two of
                // those phrases would give 2, and the card would be dropped.
                int score = queryHits * 4 + Math.Min(3, evidenceHits);
                // Prevent a broad sentence from cheaply matching unrelated topics.
                if (score >= 3) scored.Add(new PridanorPcKnowledgeMatch { Id = card.Id, Title = card.Title, Guidance = card.Guidance, Boundary = card.Boundary, SafeCheck = card.SafeCheck, Score = score });
            }
            // Sorts by score, highest first, then by Id using ordinal comparison, so ties come out
            // in the same order on every machine and wherever a card sits in the array. The limit
            // is clamped to the range 0 to 3. A zero or negative limit returns an empty list, the
            // default of 2 returns up to two cards, and any larger value, such as 10, still
            // returns at most three. ToList builds a new list of new match objects, so a caller
            // may change the result without touching the catalog.
            return scored.OrderByDescending(match => match.Score).ThenBy(match => match.Id, StringComparer.Ordinal).Take(Math.Max(0, Math.Min(3, limit))).ToList();
        }
        /// <summary>
        /// Produces the knowledge text for a question, or an empty string when no card qualifies.
        /// It also reports through topics the comma-separated ids of the cards used, in rank order.
        /// It always uses Retrieve's default limit, so the text contains at most two card blocks
        /// and topics at most two ids. Example: for the question "What is VRAM" with no evidence,
        /// topics becomes "memory-basics,vram-pressure". The text then holds the header, the
        /// memory-basics block and the vram-pressure block, in that order.
        /// </summary>
        public static string Evidence(string question, string evidence, out string topics) {
            // The matches arrive already ranked and limited. Both the topics string and the loop
            // below keep that order, so the first id and the first card block are always the
            // highest-scoring card.
            List<PridanorPcKnowledgeMatch> matches = Retrieve(question, evidence);
            // Assigned before the early return so the out parameter is set on every path, as C#
            // requires. When there are no matches, string.Join over an empty sequence yields an
            // empty string, so topics is "" in that case.
            topics = string.Join(",", matches.Select(match => match.Id));
            // No header is produced without matches, so an empty return value means exactly that
            // no card reached the threshold. Callers can test for the empty string instead of
            // inspecting the text, and the topics value is empty at the same time.
            if (matches.Count == 0) return "";
            // Header block naming the catalog, its Revision and its provenance. It tells a reader
            // of the combined text that these lines are authored guidance rather than a live
            // measurement or a current vendor advisory. It is always the first element, and its
            // three lines are separated by single newlines, unlike the blank lines that separate
            // whole blocks.
            var parts = new List<string> {
                "PRIDANOR PC KNOWLEDGE\nRevision: " + Revision + "\nProvenance: selleLia project-authored diagnostic guidance; not a live measurement or current vendor advisory."
            };
            // Each card becomes one block: its title on the first line, followed by three
            // dash-prefixed lines labeled General guidance, Evidence boundary and Safe comparison,
            // always in that order. The score is not written out, so the text shows rank only
            // through the order of the blocks.
            foreach (PridanorPcKnowledgeMatch match in matches)
                parts.Add(match.Title + "\n- General guidance: " + match.Guidance + "\n- Evidence boundary: " + match.Boundary + "\n- Safe comparison: " + match.SafeCheck);
            // Blocks are joined with one blank line between them: the header, then a blank line,
            // then the first card, and so on. No separator is added after the last block, so the
            // text ends with the last card's Safe comparison line.
            return string.Join("\n\n", parts);
        }
    }
}
