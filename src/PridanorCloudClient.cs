/*
 * Keeps a cloud account session for the current Windows user, uses it to check the account's
 * subscription and to send AI chat and research requests to a gateway, and shows a WinForms dialog
 * for signing in and out. Tokens, the device id and profile names are stored in a file encrypted
 * with DPAPI for the current user. The constructor loads that file and Save rewrites it. Work that
 * changes the session runs under one lock: EnsureSession renews the access token when it is close
 * to expiry, CheckSubscription queries the account endpoint, and Register records this PC once per
 * sign-in. HasSubscription answers from cached results and starts a background recheck, while
 * OpenAi checks synchronously before sending through Send, which caps response size and turns
 * error codes into user-facing messages.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace SelleLia;

internal sealed class PridanorCloudClient
{
    /// <summary>
    /// Shared instance used by ShowAccount; the internal constructor also accepts a message handler
    /// and a storage path, so a separate instance can use its own transport and file.
    /// </summary>
    public static readonly PridanorCloudClient Instance = new();
    /// <summary>
    /// Gateway serves the account, device and AI endpoints; Auth serves the token and logout
    /// endpoints.
    /// </summary>
    public static readonly string Gateway = PridanorSettings.Read("PRIDANOR_CLOUD_GATEWAY", "https://api.assistant-cloud.example");
    static readonly string Auth = PridanorSettings.Read("PRIDANOR_CLOUD_AUTH", "https://auth.assistant-cloud.example/auth/v1");
    /// <summary>
    /// Sent as the apikey header only when Send is called with auth set, which the token and logout
    /// requests do.
    /// </summary>
    const string PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
    /// <summary>
    /// Serializes sign-in, sign-out, token renewal and subscription checks, so token rotation and
    /// Save never interleave.
    /// </summary>
    readonly object gate = new();
    readonly HttpClient http;
    readonly string sessionPath;
    /// <summary>
    /// access is the short-lived bearer token and refresh renews it; an empty refresh means signed
    /// out. device is a 64-hex-character random id, created at the first sign-in and then kept.
    /// </summary>
    string access = "", refresh = "", device = "";
    /// <summary>
    /// Not persisted and reset on every sign-in and sign-out, so each process and each new session
    /// registers the PC again.
    /// </summary>
    bool deviceRegistered;
    string accountEmail = "";
    string displayName = "";
    /// <summary>
    /// volatile because the background check writes these while ProfileJson reads them on other
    /// threads.
    /// </summary>
    volatile string profilePlan = "", profileStatus = "unverified";
    /// <summary>
    /// Unix seconds at which access expires, set in AcceptSession from expires_in.
    /// </summary>
    long expires;
    volatile bool subscriptionAllowed;
    /// <summary>
    /// Unix-second stamps for the last completed check, the last successful verification and the
    /// paid period end; long.MaxValue means no end date, so the period end never limits
    /// HasSubscription.
    /// </summary>
    long subscriptionChecked, subscriptionVerified, subscriptionPeriodEnd = long.MaxValue;
    /// <summary>
    /// 0/1 flag claimed with CompareExchange so at most one background check runs at a time.
    /// </summary>
    int subscriptionChecking;

    internal PridanorCloudClient(HttpMessageHandler? handler = null, string? storagePath = null)
    {
        // When no handler is supplied, redirects are not followed, so a redirect comes back as a
        // non-success status. Per-request tokens of 10 s and 125 s normally cancel before the 180
        // s client timeout.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(180) };
        sessionPath = storagePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PridanorOpenAiControl", "cloud-session.dpapi");
        try
        {
            if (File.Exists(sessionPath))
            {
                // CurrentUser scope decrypts only for the same Windows user. A decrypt failure,
                // bad JSON or a missing required property falls to the catch and leaves the client
                // signed out.
                var raw = ProtectedData.Unprotect(File.ReadAllBytes(sessionPath), null, DataProtectionScope.CurrentUser);
                // access, refresh, device and expires are required; email and displayName go
                // through Field, so a file without them loads them as empty strings.
                try { using var doc = JsonDocument.Parse(raw); var root = doc.RootElement; access = root.GetProperty("access").GetString()!; refresh = root.GetProperty("refresh").GetString()!; device = root.GetProperty("device").GetString()!; expires = root.GetProperty("expires").GetInt64(); accountEmail = Field(root, "email"); displayName = Field(root, "displayName"); }
                finally { Array.Clear(raw); }
            }
        }
        catch { access = refresh = device = ""; expires = 0; }
    }
    /// <summary>
    /// Called while gate is held by every caller, through AcceptSession or SignOut.
    /// </summary>
    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);
        var raw = JsonSerializer.SerializeToUtf8Bytes(new { access, refresh, device, expires, email = accountEmail, displayName });
        try
        {
            File.WriteAllBytes(sessionPath + ".tmp", ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser));
            // The write goes to .tmp first and is then moved over the real file, so an interrupted
            // write leaves the previous session file in place.
            File.Move(sessionPath + ".tmp", sessionPath, true);
        }
        finally { Array.Clear(raw); }
    }
    /// <summary>
    /// Tests only that a refresh token exists, not whether the server still accepts it.
    /// </summary>
    public bool SignedIn => !string.IsNullOrEmpty(refresh);
    /// <summary>
    /// plan is filled only when HasSubscription verifies. If the last check allowed access but that
    /// result is stale or past its period end, status reads "unverified". For example, a
    /// verification 150 s old gives plan "" and status "unverified".
    /// </summary>
    public string ProfileJson()
    {
        var verified = HasSubscription();
        return JsonSerializer.Serialize(new { signedIn = !string.IsNullOrEmpty(refresh), email = accountEmail, displayName, plan = verified ? profilePlan : "", status = verified ? profileStatus : subscriptionAllowed ? "unverified" : profileStatus, entitled = verified });
    }
    /// <summary>
    /// True only when plan_code is plus, pro or platinum, status is active or trialing, and
    /// current_period_end is present. That end date must be null, meaning open-ended, or parse to a
    /// future time. Malformed JSON or a missing subscription object returns false through the
    /// catch.
    /// </summary>
    internal static bool ActiveSubscription(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var sub = doc.RootElement.GetProperty("subscription");
            var plan = Field(sub, "plan_code");
            var status = Field(sub, "status");
            if (plan is not ("plus" or "pro" or "platinum") || status is not ("active" or "trialing")) return false;
            if (!sub.TryGetProperty("current_period_end", out var end)) return false;
            return end.ValueKind == JsonValueKind.Null || DateTimeOffset.TryParse(Field(sub, "current_period_end"), out var when) && when > DateTimeOffset.UtcNow;
        }
        catch { return false; }
    }
    /// <summary>
    /// Returns "" for an absent or non-string value, never null; root must be a JSON object, since
    /// TryGetProperty throws on other kinds.
    /// </summary>
    static string Field(JsonElement root, string key) => root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    public bool HasSubscription()
    {
        // Never block the caller on the network. The verified cache remains usable briefly when the
        // network is temporarily unavailable; a background check keeps the account state fresh.
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Interlocked.Read(ref subscriptionChecked) > 30
            && Interlocked.CompareExchange(ref subscriptionChecking, 1, 0) == 0)
        {
            // The check holds gate, so it waits behind any sign-in in progress. A failure sets
            // "retrying" but leaves subscriptionAllowed as it was. The finally block stamps the
            // time, so a failing network is retried only after another 30 s.
            _ = Task.Run(() =>
            {
                try { lock (gate) CheckSubscription(); }
                catch { profileStatus = "retrying"; }
                finally { Interlocked.Exchange(ref subscriptionChecked, DateTimeOffset.UtcNow.ToUnixTimeSeconds()); Interlocked.Exchange(ref subscriptionChecking, 0); }
            });
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Verified at t=1000: at t=1100 the gap is 100 ≤ 120, so the result is true; at t=1130 it
        // is false until a check succeeds. Even inside that window, access ends at the period end.
        return SignedIn && subscriptionAllowed && now - Interlocked.Read(ref subscriptionVerified) <= 120 && now < Interlocked.Read(ref subscriptionPeriodEnd);
    }
    /// <summary>
    /// Must run with gate held. On success it updates plan, status, period end and allowance. A 401
    /// or 403 revokes access. Any other status throws and keeps the earlier values, which expire
    /// through the 120 s rule. EnsureSession may also throw or renew tokens here.
    /// </summary>
    void CheckSubscription()
    {
        if (refresh.Length == 0) { subscriptionAllowed = false; profilePlan = ""; profileStatus = "signed-out"; return; }
        EnsureSession();
        using var req = new HttpRequestMessage(HttpMethod.Get, Gateway + "/v1/account");
        req.Headers.Authorization = new("Bearer", access);
        // A short timeout limits how long gate stays held during the network call.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var resp = http.SendAsync(req, cts.Token).GetAwaiter().GetResult();
        if (resp.IsSuccessStatusCode)
        {
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            { using var doc = JsonDocument.Parse(body);
            // A missing subscription property is treated as an error, while a null or non-object
            // value means free: plan "", status "free" and no period end.
            if (!doc.RootElement.TryGetProperty("subscription", out var sub)) throw new InvalidOperationException("Account response incomplete");
            profilePlan = sub.ValueKind == JsonValueKind.Object ? Field(sub, "plan_code") : "";
            profileStatus = sub.ValueKind == JsonValueKind.Object ? Field(sub, "status") : "free";
            subscriptionPeriodEnd = sub.ValueKind == JsonValueKind.Object && DateTimeOffset.TryParse(Field(sub, "current_period_end"), out var end) ? end.ToUnixTimeSeconds() : long.MaxValue; }
            // The allowance is decided separately by ActiveSubscription, which parses the body
            // again with the stricter plan, status and date rules.
            subscriptionAllowed = ActiveSubscription(body);
            Interlocked.Exchange(ref subscriptionVerified, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        else if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) { subscriptionAllowed = false; profilePlan = ""; profileStatus = "sign-in-required"; }
        else throw new InvalidOperationException("Account verification temporarily unavailable");
        // Reached only after success or 401/403; it stops HasSubscription from starting a
        // background check right after a synchronous one.
        Interlocked.Exchange(ref subscriptionChecked, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }
    string Send(string url, object body, string bearer = "", bool auth = false)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        if (auth) req.Headers.Add("apikey", PublishableKey);
        if (bearer.Length > 0) req.Headers.Authorization = new("Bearer", bearer);
        // Adds the assembly version to every request.
        req.Headers.Add("x-pridanor-version", typeof(PridanorCloudClient).Assembly.GetName().Version!.ToString());
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // One 125 s budget covers both waiting for headers and reading the whole body.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(125));
        // ResponseHeadersRead streams the body, so the loop below can stop an oversized response
        // before it is fully buffered.
        using var resp = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
        string text;
        using (var stream = resp.Content.ReadAsStreamAsync(cts.Token).GetAwaiter().GetResult())
        using (var output = new MemoryStream())
        {
            var buffer = new byte[16_384]; int count;
            while ((count = stream.ReadAsync(buffer, 0, buffer.Length, cts.Token).GetAwaiter().GetResult()) > 0)
            {
                // Checked before each write: with 1,040,000 bytes buffered, a further 16,384-byte
                // read exceeds 1,048,576 and throws. Error bodies are capped the same way.
                if (output.Length + count > 1_048_576) throw new InvalidOperationException("The cloud response exceeded the safe size limit.");
                output.Write(buffer, 0, count);
            }
            text = Encoding.UTF8.GetString(output.ToArray());
        }
        if (!resp.IsSuccessStatusCode)
        {
            var err = "";
            // A body that is not JSON leaves err empty, so only the status-code checks below
            // apply.
            try { using var e = JsonDocument.Parse(text); err = Field(e.RootElement, "error"); } catch {}
            // Error codes are tested before status codes, so a specific code such as
            // research_daily_limit wins over a generic 403 or 429 message; any 404 is reported as
            // the edition not being activated.
            if (err == "openai_not_configured" || resp.StatusCode == HttpStatusCode.NotFound)
                throw new InvalidOperationException("The OpenAI edition is not activated in the cloud yet. The owner needs to deploy its gateway and add the OpenAI key. No local AI fallback was used.");
            if (err == "research_daily_limit")
                throw new InvalidOperationException("Today's research allowance is used. Saved results remain available. Free research resets at midnight UTC.");
            if (err == "duplicate_request")
                throw new InvalidOperationException("This request was already submitted. Check its answer before starting another request.");
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                throw new InvalidOperationException("Sign in again to your Pridanor account.");
            if (resp.StatusCode == HttpStatusCode.Forbidden)
                throw new InvalidOperationException("Cloud access was denied. Check your plan and registered PC limit on your Pridanor account.");
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                throw new InvalidOperationException("Your request limit was reached. Please wait and try again.");

            throw new InvalidOperationException($"Cloud request failed (HTTP {(int)resp.StatusCode}). No local AI fallback was used.");
        }
        return text;
    }
    /// <summary>
    /// Both tokens must be non-empty before anything changes. Without a user object, the previous
    /// email and name stay. The name is the first non-blank of full_name, name and first_name,
    /// trimmed and cut to 100 characters. expires_in is required; if it is missing, GetProperty
    /// throws before the tokens are assigned.
    /// </summary>
    void AcceptSession(string raw)
    {
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        var a = Field(root, "access_token");
        var r = Field(root, "refresh_token");
        if (a.Length == 0 || r.Length == 0) throw new InvalidOperationException("Sign-in did not return a session.");
        if (root.TryGetProperty("user", out var user))
        {
            accountEmail = Field(user, "email"); displayName = "";
            if (user.TryGetProperty("user_metadata", out var md))
                foreach (var key in new[] { "full_name", "name", "first_name" })
                {
                    var value = Field(md, key).Trim();
                    if (value.Length > 0) { displayName = value.Length > 100 ? value[..100] : value; break; }
                }
        }
        access = a; refresh = r; expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + root.GetProperty("expires_in").GetInt64();
        Save();
    }
    public void SignIn(string email, string password)
    {
        lock (gate)
        {
            // Clears the allowance and registration before any network call, so a failed sign-in
            // leaves no allowance from earlier.
            subscriptionAllowed = false; subscriptionChecked = 0; deviceRegistered = false;
            if (device.Length == 0) device = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            AcceptSession(Send($"{Auth}/token?grant_type=password", new { email = email.Trim(), password = password }, auth: true));
            // Register runs only with an active subscription; a free account signs in without
            // registering this PC.
            CheckSubscription();
            if (subscriptionAllowed) Register();
        }
    }
    /// <summary>
    /// Renews when fewer than 90 s remain: with expires 1000 and now 920, 1000 &lt; 1010, so the
    /// refresh grant runs and AcceptSession saves the new tokens.
    /// </summary>
    void EnsureSession()
    {
        if (refresh.Length == 0) throw new InvalidOperationException("Open Cloud account from the Pridanor tray icon and sign in first.");
        if (expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 90)
            AcceptSession(Send($"{Auth}/token?grant_type=refresh_token", new { refresh_token = refresh }, auth: true));
    }
    /// <summary>
    /// The gateway must answer allowed:true. Otherwise this throws and deviceRegistered stays
    /// false, so the next call tries again.
    /// </summary>
    void Register()
    {
        if (deviceRegistered) return;
        EnsureSession();
        using var doc = JsonDocument.Parse(Send(Gateway + "/v1/devices/register", new { deviceId = device, deviceName = "SelleLia Windows PC" }, access));
        if (!doc.RootElement.TryGetProperty("allowed", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw new InvalidOperationException("This account could not register this PC.");
        deviceRegistered = true;
    }
    public void SignOut()
    {
        lock (gate)
        {
            subscriptionAllowed = false; subscriptionChecked = 0; deviceRegistered = false;
            try { if (access.Length > 0) Send($"{Auth}/logout?scope=local", new { }, access, true); }
            catch { /* Local session removal remains mandatory even if revocation is temporarily unavailable. */ }
            // The tokens are cleared and saved whether or not the server logout succeeded.
            access = refresh = ""; expires = 0;
            Save();
            accountEmail = ""; displayName = ""; profilePlan = ""; profileStatus = "signed-out"; Save();
        }
    }
    /// <summary>
    /// The inputs are trimmed before the lock is taken. Research needs no subscription, but chat
    /// does. The token and device id are copied under gate, and Send runs outside it, so a long AI
    /// call does not block other work. The refresh parameter shadows the token field, so the
    /// request's refresh member is this flag.
    /// </summary>
    public string OpenAi(string question, string intent, string evidence, List<Dictionary<string, string>> conversation, List<string> memory, bool research = false, string? requestId = null, string? gameName = null, bool refresh = false)
    {
        question = Bounded(question, research ? 700 : 3000);
        evidence = Bounded(evidence, 16_000);
        // Drops system and unknown roles, keeps only the last 8 messages and cuts each to 1,200
        // characters. Ten messages with one system message leave nine, of which the last eight are
        // sent.
        conversation = conversation.Where(m => m.ContainsKey("role") && m.ContainsKey("content") && (m["role"] == "user" || m["role"] == "assistant")).TakeLast(8).Select(m => new Dictionary<string, string> { ["role"] = m["role"], ["content"] = Bounded(m["content"], 1200) }).ToList();
        memory = memory.Take(6).Select(m => Bounded(m, 400)).ToList();
        string bearer, id;
        lock (gate)
        {
            EnsureSession();
            CheckSubscription();
            if (!research && !subscriptionAllowed) throw new InvalidOperationException("An active Pridanor subscription is required to use cloud AI.");
            if (subscriptionAllowed) Register();
            bearer = access;
            id = device;
        }
        // Without a requestId, a new 32-hex-character GUID is used; resending with the same id
        // lets the gateway report duplicate_request.
        return Send(Gateway + (research ? "/v1/openai/research" : "/v1/openai/chat"), new { deviceId = id, requestId = string.IsNullOrWhiteSpace(requestId) ? Guid.NewGuid().ToString("N") : requestId, question, intent, evidence, conversation, memory, gameName, refresh }, bearer);
    }
    /// <summary>
    /// Sends no evidence, conversation or memory, and asks the gateway to refresh by default.
    /// </summary>
    public string Research(string question, string intent = "game-research", string? gameName = null, bool refresh = true) => OpenAi(question, intent, "", [], [], true, gameName: gameName, refresh: refresh);
    /// <summary>
    /// The last system content becomes evidence, and the last user content becomes the question. A
    /// trailing user message is removed so it is not sent twice: [system S, user A, assistant B,
    /// user C] gives question C, evidence S and conversation [A, B].
    /// </summary>
    public string Chat(List<Dictionary<string, string>> messages, string? requestId = null)
    {
        var user = ""; var system = ""; var conversation = new List<Dictionary<string, string>>();
        foreach (var m in messages) if (m.TryGetValue("role", out var role) && m.TryGetValue("content", out var content)) { if (role == "system") system = content; else { if (role == "user") user = content; if (role == "user" || role == "assistant") conversation.Add(m); } }
        if (conversation.Count > 0 && conversation[^1]["role"] == "user") conversation.RemoveAt(conversation.Count - 1);
        return OpenAi(user, "general", system, conversation, [], requestId: requestId);
    }

    /// <summary>
    /// Null becomes ""; longer text is cut to the first length UTF-16 characters.
    /// </summary>
    internal static string Bounded(string? text, int length) => (text ?? "").Length <= length ? text ?? "" : text![..length];

    /// <summary>
    /// Opens a modal dialog that stacks its controls in a single-column table inside a scrolling
    /// panel; sign-in and sign-out run on the thread pool.
    /// </summary>
    public static void ShowAccount()
    {
        Label Copy(string text, int size, Color color) => new() { Text = text, AutoSize = true, MaximumSize = new(410, 0), ForeColor = color, Font = new("Segoe UI", size) };
        var black = Color.FromArgb(12, 17, 15); var white = Color.FromArgb(233, 240, 235); var muted = Color.FromArgb(162, 177, 166); var green = Color.FromArgb(176, 255, 75);
        using var form = new Form { Text = "pridanor · Account", ClientSize = new(480, 660), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = black, ForeColor = white, Font = new("Segoe UI", 10), AutoScaleMode = AutoScaleMode.Font };
        var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(30, 24, 30, 24) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 0 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        void Add(Control control)
        {
            control.Dock = DockStyle.Top;
            control.Margin = new(0, 0, 0, 12);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // RowCount++ gives each control its own new auto-sized row, in the order the controls
            // are added.
            layout.Controls.Add(control, 0, layout.RowCount++);
        }
        Add(Copy("pridanor  /  ACCOUNT", 11, green)); Add(Copy("Your account. Your PC.", 25, white)); Add(Copy("Connect your Pridanor account to unlock the features included in your subscription.", 10, muted));
        Add(Copy("Email address", 10, white));
        var email = new TextBox { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(25, 33, 28), ForeColor = white, Font = new("Segoe UI", 12), AccessibleName = "Email address" }; Add(email);
        Add(Copy("Password", 10, white)); var password = new TextBox { UseSystemPasswordChar = true, BorderStyle = BorderStyle.FixedSingle, BackColor = email.BackColor, ForeColor = white, Font = email.Font, AccessibleName = "Password" }; Add(password);
        var show = new CheckBox { Text = "Show password", AutoSize = true, ForeColor = muted }; show.CheckedChanged += (_, _) => password.UseSystemPasswordChar = !show.Checked; Add(show);
        var signup = new LinkLabel { Text = "New here or need a password? Open your account", AutoSize = true, LinkColor = green, ActiveLinkColor = white, VisitedLinkColor = green }; signup.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo("https://account.assistant-cloud.example/account.html") { UseShellExecute = true }); Add(signup);
        var consent = new CheckBox { Text = "Allow cloud AI to process my questions and relevant PC evidence when I ask for help.", AutoSize = true, MaximumSize = new(410, 0), ForeColor = muted }; Add(consent);
        var login = new Button { Text = "Connect account", Height = 44, FlatStyle = FlatStyle.Flat, BackColor = green, ForeColor = black, Font = new("Segoe UI", 11, FontStyle.Bold) }; login.FlatAppearance.BorderSize = 0; Add(login);
        var status = Copy(Instance.SignedIn ? "Signed in · Your subscription controls feature access." : "Not connected · Sign in to check your subscription.", 10, muted); status.AccessibleName = "Account status"; Add(status);
        var logout = new Button { Text = "Sign out of this PC", Height = 36, FlatStyle = FlatStyle.Flat, BackColor = black, ForeColor = muted, Enabled = Instance.SignedIn }; logout.FlatAppearance.BorderColor = Color.FromArgb(51, 67, 56); Add(logout);
        Add(Copy("Your password is not saved on this PC. Sign-in tokens are protected by your Windows account.", 9, muted));
        var busy = false;
        // Stops the dialog from closing while a sign-in or sign-out task is still running.
        form.FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        login.Click += async (_, _) =>
        {
            if (busy) return;
            status.ForeColor = Color.FromArgb(255, 181, 120);
            // Checks only that the email contains '@', the password is not blank and consent is
            // given; nothing reaches the network until these pass.
            if (!email.Text.Contains('@') || string.IsNullOrWhiteSpace(password.Text)) { status.Text = "Enter your email address and password."; return; }
            if (!consent.Checked) { status.Text = "Please allow cloud processing to connect your account."; return; }
            busy = true; login.Enabled = logout.Enabled = false; email.Enabled = password.Enabled = false;
            // The password is copied and the box cleared before the network call; p is blanked
            // again in finally.
            var p = password.Text; var mail = email.Text; password.Clear(); login.Text = "Connecting…";
            status.Text = "Checking your account and subscription…"; status.ForeColor = muted;
            // SignIn blocks on HTTP, so it runs off the UI thread. subscriptionAllowed is read
            // afterwards to reflect the check done inside SignIn, and exception messages from Send
            // are shown as they are.
            try { await Task.Run(() => Instance.SignIn(mail, p)); status.ForeColor = green; status.Text = Instance.subscriptionAllowed ? "Connected · Your subscription is active. Return to pridanorAi to begin." : "Account connected · No active subscription detected. Open your account to view plans."; }
            catch (Exception ex) { status.ForeColor = Color.FromArgb(255, 181, 120); status.Text = ex.Message; }
            finally { p = ""; busy = false; login.Text = "Connect account"; login.Enabled = true; logout.Enabled = Instance.SignedIn; email.Enabled = password.Enabled = true; }
        };
        // Mirrors sign-in: busy blocks reentry and closing, and the sign-out button is re-enabled
        // only if a session somehow remains.
        logout.Click += async (_, _) => { if (busy) return; busy = true; login.Enabled = logout.Enabled = false; try { await Task.Run(Instance.SignOut); status.ForeColor = muted; status.Text = "Signed out · Subscription features are locked."; } finally { busy = false; login.Enabled = true; logout.Enabled = Instance.SignedIn; } };
        form.AcceptButton = login;
        // ShowDialog blocks until the dialog closes, and the using declaration then disposes the
        // form.
        scroller.Controls.Add(layout); form.Controls.Add(scroller); form.ShowDialog();
    }
}
