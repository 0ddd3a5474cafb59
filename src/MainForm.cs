using System.Text.Json;

namespace SelleLia;

/// <summary>
/// The hidden tray host: it starts every part of the program, owns the tray icon and its menu, and
/// disposes what it started on Exit.
/// </summary>
internal partial class MainForm
{
    public const int BridgePort = 17870;
    private readonly CaptureManager capture = new();
    private readonly PridanorProcessNetworkMonitor networkMonitor = new();
    private readonly PridanorTelemetryMonitor telemetry;
    private readonly PridanorPublicMobileBridge mobile;
    private readonly PridanorDesktopBridge bridge;
    private readonly NotifyIcon tray;
    private readonly ToolStripMenuItem phoneItem;
    private PridanorDesktopWindow? window;
    private bool exiting;

    public MainForm()
    {
        ShowInTaskbar = false;
        // The handle is made now so that listener threads can BeginInvoke onto this UI thread
        // before the form would otherwise ever be shown.
        CreateHandle();
        telemetry = new PridanorTelemetryMonitor(networkMonitor);
        mobile = new PridanorPublicMobileBridge(BridgePort, capture);
        var assistant = new PridanorAssistant(telemetry.Snapshot, telemetry.LagSnapshot, telemetry.IncidentsJson);
        bridge = new PridanorDesktopBridge(BridgePort, mobile, telemetry, assistant, () => BeginInvoke(new Action(ShowAccount)));
        bridge.Start();
        networkMonitor.Start();
        telemetry.Start();
        mobile.Restore();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open selleLia", null, (_, _) => ShowWindow());
        menu.Items.Add("Cloud account", null, (_, _) => ShowAccount());
        phoneItem = new ToolStripMenuItem("Phone connection");
        phoneItem.Click += (_, _) => mobile.SetEnabled(!phoneItem.Checked);
        menu.Items.Add(phoneItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitProgram());
        // The page can switch the phone too (POST /api/mobile), so the mark is read before each showing.
        menu.Opening += (_, _) => phoneItem.Checked = MobileEnabled();
        tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "selleLia", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (_, _) => ShowWindow();
        ShowWindow();
    }

    // The form itself is only the tray host and never appears.
    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(false);

    private bool MobileEnabled()
    {
        using var status = JsonDocument.Parse(mobile.StatusJson());
        return !status.RootElement.TryGetProperty("enabled", out var enabled) || enabled.ValueKind != JsonValueKind.False;
    }

    private PridanorDesktopWindow ShowWindow()
    {
        if (window == null || window.IsDisposed) window = new PridanorDesktopWindow("http://127.0.0.1:" + BridgePort + "/");
        window.Show();
        if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
        window.Activate();
        return window;
    }

    private void ShowAccount()
    {
        PridanorCloudClient.ShowAccount();
        // Exit from the tray also ends the dialog's own message loop, and only that one, so the exit
        // is finished here once the dialog has returned, and no window is opened again.
        if (exiting) Application.Exit();
        else ShowWindow().OpenAccount();
    }

    private void ExitProgram()
    {
        exiting = true;
        tray.Visible = false;
        window?.Close();
        bridge.Dispose();
        mobile.Dispose();
        telemetry.Dispose();
        networkMonitor.Dispose();
        tray.Dispose();
        Application.Exit();
    }
}
