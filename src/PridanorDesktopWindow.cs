/*
 * Hosts the local app URL in a WinForms window with a WebView2 control. The constructor restores
 * saved bounds; on Shown it creates a WebView2 environment under the per-user data folder and
 * disables dev tools, host objects and default menus. Navigation outside the app's scheme, host
 * and port goes to the system browser, which only opens https links. Permission requests are
 * denied and downloads are cancelled. Placement is saved to window.json on resize end and on
 * close, then read back at startup and clamped to a current screen; if WebView2 fails, a message
 * and download button replace the view.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace SelleLia;

// A native WebView2 shell for the exact local Pridanor appearance, with app-only
// navigation, closed permissions, and persistent window placement.
sealed class PridanorDesktopWindow : Form
{
    readonly WebView2 view = new() { Dock = DockStyle.Fill };
    readonly Uri origin;
    /// <summary>
    /// Shared root for both the WebView2 user data folder and window.json.
    /// </summary>
    readonly string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PridanorOpenAiControl");
    /// <summary>
    /// SavePlacement does nothing until ready is set at the end of the constructor.
    /// accountRequested remembers an OpenAccount call made before the WebView core exists.
    /// </summary>
    bool ready, accountRequested;
    public sealed class Placement { public int X { get; set; } public int Y { get; set; } public int Width { get; set; } public int Height { get; set; } public string Monitor { get; set; } public bool Maximized { get; set; } }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            // In COLORREF order the black value gives red 12, green 17, blue 15, the same color as
            // BackColor.
            int dark = 1, black = 0x0f110c, border = 0xe8f3ea; // COLORREF is 0x00BBGGRR
            // Return codes are ignored, and the catches below let a missing DLL or export pass
            // without stopping handle creation.
            DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
            DwmSetWindowAttribute(Handle, 35, ref black, sizeof(int));
            DwmSetWindowAttribute(Handle, 34, ref border, sizeof(int));
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    public PridanorDesktopWindow(string url)
    {
        origin = new Uri(url);
        Text = "selleLia";
        BackColor = Color.FromArgb(12, 17, 15);
        MinimumSize = new Size(640, 480);
        Size = new Size(1200, 800);
        StartPosition = FormStartPosition.Manual;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // Runs before the handle exists, so the saved bounds are in place when the window first
        // appears; StartPosition Manual keeps WinForms from repositioning it.
        RestorePlacement();
        Controls.Add(view);

        Shown += async (_, _) =>
        {
            try
            {
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "WebView2"));
                // The form can close during either await, so each await is followed by a disposal
                // check before the control is touched.
                if (IsDisposed) return;
                await view.EnsureCoreWebView2Async(environment);
                if (IsDisposed) return;
                view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                // The filters are attached before Source is set, so the very first navigation is
                // already checked.
                view.CoreWebView2.NavigationStarting += (_, args) => { if (!IsApp(args.Uri)) { args.Cancel = true; OpenExternal(args.Uri); } };
                view.CoreWebView2.NewWindowRequested += (_, args) => { args.Handled = true; OpenExternal(args.Uri); };
                view.CoreWebView2.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
                view.CoreWebView2.DownloadStarting += (_, args) => args.Cancel = true;
                // Uses the account query only if OpenAccount ran before the core was ready.
                view.Source = accountRequested ? new Uri(origin, "?account=1") : origin;
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                view.Visible = false;
                Label label = new() { Dock = DockStyle.Fill, ForeColor = Color.White, Padding = new Padding(28), Text = "The app window could not start.\n\nInstall or repair Microsoft Edge WebView2 Runtime, then reopen selleLia.\n\n" + ex.Message };
                Controls.Add(label); label.BringToFront();
                Button install = new() { Text = "Get WebView2 Runtime", Dock = DockStyle.Bottom, Height = 48 };
                install.Click += (_, _) => OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
                Controls.Add(install);
            }
        };
        ready = true;
        ResizeEnd += (_, _) => SavePlacement();
        FormClosing += (_, _) => SavePlacement();
    }

    /// <summary>
    /// If the core is not ready yet, only the flag is set and the Shown handler applies it.
    /// </summary>
    public void OpenAccount() { accountRequested = true; if (view.CoreWebView2 != null) view.CoreWebView2.Navigate(new Uri(origin, "?account=1").AbsoluteUri); }
    bool IsApp(string value) { return Uri.TryCreate(value, UriKind.Absolute, out Uri? candidate) && candidate.Scheme == origin.Scheme && candidate.Host == origin.Host && candidate.Port == origin.Port && string.IsNullOrEmpty(candidate.UserInfo); }
    /// <summary>
    /// Anything that is not an absolute https URI is dropped silently, so http or file links
    /// leaving the app open nowhere.
    /// </summary>
    static void OpenExternal(string value) { if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? target) || target.Scheme != Uri.UriSchemeHttps) return; try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); } catch { } }

    void RestorePlacement()
    {
        Placement? saved = null;
        try { saved = JsonSerializer.Deserialize<Placement>(File.ReadAllText(Path.Combine(data, "window.json"))); } catch { }
        // Falls back to the primary screen, then the first screen, when nothing was saved or the
        // saved monitor name is no longer present.
        Rectangle area = (Screen.AllScreens.FirstOrDefault(s => s.DeviceName == saved?.Monitor) ?? Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
        // The lower bound is 640 unless the working area is narrower, which keeps Clamp's minimum
        // at or below its maximum; a saved width of 3000 on a 1920-wide area becomes 1920.
        int width = Math.Clamp(saved?.Width ?? 1200, Math.Min(640, area.Width), area.Width);
        int height = Math.Clamp(saved?.Height ?? 800, Math.Min(480, area.Height), area.Height);
        // Each coordinate is clamped so the whole window stays inside the area; for example, X
        // ranges from Left to Right minus width.
        Bounds = new Rectangle(Math.Clamp(saved?.X ?? area.X, area.Left, area.Right - width), Math.Clamp(saved?.Y ?? area.Y, area.Top, area.Bottom - height), width, height);
        if (saved?.Maximized == true) WindowState = FormWindowState.Maximized;
    }
    void SavePlacement()
    {
        if (!ready || WindowState == FormWindowState.Minimized) return;
        // While maximized, RestoreBounds holds the normal-size rectangle, so the next start opens
        // at the pre-maximize size and then maximizes.
        Rectangle normal = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        try
        {
            Directory.CreateDirectory(data);
            Placement item = new() { X = normal.X, Y = normal.Y, Width = normal.Width, Height = normal.Height, Monitor = Screen.FromRectangle(normal).DeviceName, Maximized = WindowState == FormWindowState.Maximized };
            // Writes a temp file, then moves it over the old one, so a failed write leaves the
            // previous placement intact.
            string path = Path.Combine(data, "window.json"); File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(item)); File.Move(path + ".tmp", path, true);
        }
        catch { }
    }
}
