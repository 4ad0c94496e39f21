/*
 * Hosts a local or hosted web dashboard in a WebView2 window, restricting navigation to its own
 * pages and sending other links to the system shell. Main either writes a validated ID file and
 * exits, or takes a per-session mutex so only one window runs, then starts the form. Open builds
 * the WebView once, wires its events and injects a script that reports the page theme back through
 * web messages, which ReceiveTheme turns into dark or light caption colours. A logout mode opens
 * the local dashboard hidden, runs a device-deactivation call and reports the outcome through the
 * process exit code.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class StanterDesktop : Form
{
    private const string Title = "PrireZo Stanter";
    private const string Home = "http://localhost:8770/usr/stanter.html#dashboard";
    /// <summary>
    /// Three of these are DWM window-attribute IDs passed to DwmSetWindowAttribute. SettingChanged
    /// is the window message that WndProc watches for system setting changes.
    /// </summary>
    private const int DarkCaption = 20, CaptionColor = 35, CaptionTextColor = 36, SettingChanged = 0x001A;
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindow(string className, string caption);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    /// <summary>
    /// Runs in every new document, but only in the top frame and only on known dashboard pages.
    /// BOOKMARK, WORKSPACE_ID and PANEL_ID are replaced in Open with values that ReadBookmark has
    /// checked to be 24 lowercase hex characters or else left empty. An empty value makes its
    /// quoted check falsy, so that dataset attribute is not set. The theme is posted at once and
    /// again whenever data-theme or the system colour scheme changes. On hosted pages from one
    /// specific server version, download prompts are removed, and panel pages get extension items
    /// stripped and a wiring note added, repeated whenever #content children change.
    /// </summary>
    private const string ThemeBridge = @"
        (() => {
            if (window !== window.top) return;
            const local = ['localhost','127.0.0.1'].includes(location.hostname)
                && location.protocol === 'http:' && location.port === '8770'
                && ['/usr/stanter.html','/usr/stanter-batch.html','/demo/'].includes(location.pathname);
            const managed = location.origin === 'https://prirezo.example'
                && /^\/(?:w\/stanter-[a-f0-9]{24}\/(?:stanter\.html)?|key_manager\/sites\/[a-f0-9]{24}\/usr\/stanter\.html)$/.test(location.pathname);
            if (!local && !managed) return;
            const panel = managed && /^[a-f0-9]{24}$/.test('PANEL_ID') &&
                ['/w/stanter-PANEL_ID/','/w/stanter-PANEL_ID/stanter.html','/key_manager/sites/PANEL_ID/usr/stanter.html'].includes(location.pathname);
            const sync = () => {
                const html = document.documentElement;
                const dark = matchMedia('(prefers-color-scheme: dark)');
                if (local && location.pathname === '/usr/stanter.html' && 'BOOKMARK') html.dataset.prirezoLicenseBookmark = 'BOOKMARK';
                if (local && location.pathname === '/usr/stanter.html' && 'WORKSPACE_ID') html.dataset.prirezoWorkspace = 'WORKSPACE_ID';
                if (panel) html.dataset.prirezoPanel = 'm100-ebyte-rtc';
                const send = () => {
                    const theme = html.dataset.theme || (dark.matches ? 'dark' : 'light');
                    window.chrome.webview.postMessage('stanter-theme:' + theme);
                };
                const observer = new MutationObserver(send);
                observer.observe(html, {attributes:true, attributeFilter:['data-theme']});
                dark.addEventListener('change', send);
                send();
            };
            if (document.documentElement) sync();
            else {
                const ready = new MutationObserver(() => {
                    if (!document.documentElement) return;
                    ready.disconnect();
                    sync();
                });
                ready.observe(document, {childList:true});
            }
            if (managed) document.addEventListener('DOMContentLoaded', () => {
                const version = document.querySelector('meta[name=prirezo-server-version]');
                if (!version || version.content !== '1.8.6') return;
                document.querySelectorAll('.stanter-download-gate,.stanter-setup-download').forEach(node => node.remove());
                if (!panel) return;
                const root = document.getElementById('content');
                if (!root) return;
                const clean = () => {
                    root.querySelectorAll('[data-machine-demo],section[aria-label=""Input ekstensi USR-IO8000""]').forEach(node => node.remove());
                    root.querySelectorAll('.ops-status small').forEach(node => {
                        if (node.textContent.trim() === 'DI IO8000') node.parentElement.remove();
                    });
                    root.querySelectorAll('.stanter-warning').forEach(node => {
                        const original = node.textContent;
                        const cleaned = original.split(' · ').filter(item => !item.startsWith('DI IO8000')).join(' · ');
                        if (!cleaned) node.remove();
                        else if (original !== cleaned) node.textContent = cleaned;
                    });
                    const heading = root.querySelector('.tx-section-head h2');
                    if (heading && heading.textContent === 'Mesin Stanter' && !root.querySelector('[data-panel-wiring]')) {
                        const wiring = document.createElement('p');
                        wiring.dataset.panelWiring = '';
                        wiring.textContent = 'USR-M100 · Port 1/A: Ebyte PT100 8 kanal · Port 2/B: RTC RS-485';
                        heading.parentElement.append(wiring);
                    }
                };
                clean();
                new MutationObserver(clean).observe(root, {childList:true});
            }, {once:true});
        })();";
    /// <summary>
    /// The WebView stays hidden until a navigation succeeds, while the status panel underneath
    /// shows progress, errors and the retry button.
    /// </summary>
    private readonly WebView2 view = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Panel status = new() { Dock = DockStyle.Fill };
    private readonly Label message = new() { AutoSize = false, Dock = DockStyle.Top, Height = 56 };
    private readonly Button retry = new() { Text = "Coba lagi", AutoSize = true };
    private CoreWebView2 web;
    private FormWindowState previousState;
    /// <summary>
    /// loading blocks a second Open from running while one is still awaiting. fullscreen records
    /// that the border and state were changed for page fullscreen.
    /// </summary>
    private bool fullscreen, loading;
    /// <summary>
    /// null means the caption follows the Windows app theme. A value means the dashboard page has
    /// reported its own theme.
    /// </summary>
    private bool? dashboardDark;
    private readonly bool resetLocalDevice;
    /// <summary>
    /// Random token built per logout run, so that only the deactivation script's own reply can end
    /// the run.
    /// </summary>
    private string resetNonce;
    /// <summary>
    /// In logout mode the form closes after 22 seconds if no reply arrives, leaving exit code 3.
    /// </summary>
    private readonly System.Windows.Forms.Timer resetDeadline = new() { Interval = 22000 };

    [STAThread]
    private static void Main(string[] args)
    {
        // Exactly one argument equal to the logout flag selects logout mode. Any other non-empty
        // argument list is treated as an ID-setting command, exiting with code 0 on success or 1
        // on failure, without taking the mutex.
        bool resetLocalDevice = args.Length == 1 && args[0] == "--logout-local-device";
        if (args.Length != 0 && !resetLocalDevice) {
            Environment.ExitCode = SetWorkspaceBookmark(args) ? 0 : 1;
            return;
        }
        // The Local\ prefix scopes the single-instance lock to the current login session.
        using var mutex = new Mutex(false, @"Local\PrireZo-Stanter-Desktop");
        bool owned;
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned) {
            if (resetLocalDevice) {
                // A logout run cannot proceed while a window already holds the mutex, and exit
                // code 2 reports that.
                Environment.ExitCode = 2;
                return;
            }
            var existing = FindWindow(null, Title);
            // A second normal launch only restores and raises the existing window, found by its
            // exact title, then exits.
            if (existing != IntPtr.Zero) { ShowWindow(existing, 9); SetForegroundWindow(existing); }
            return;
        }
        try {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using var app = new StanterDesktop(resetLocalDevice);
            Application.Run(app);
        } finally { mutex.ReleaseMutex(); }
    }

    private StanterDesktop(bool reset)
    {
        resetLocalDevice = reset;
        if (reset) {
            // Exit code 3 stands unless ReceiveDeviceLogout later sees a "ready" reply and sets 0.
            // The window is invisible and kept off the taskbar.
            Environment.ExitCode = 3;
            ShowInTaskbar = false;
            Opacity = 0;
            resetDeadline.Tick += (_, __) => Close();
            FormClosed += (_, __) => resetDeadline.Dispose();
        }
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Title;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(400, 420);
        Size = new Size(1310, 850);
        var screen = Screen.PrimaryScreen.WorkingArea;
        // Clamps the default size to the primary screen's working area. For example, 1310x850 on a
        // 1280x720 working area becomes 1280x720.
        Size = new Size(Math.Min(screen.Width, Width), Math.Min(screen.Height, Height));
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        actions.Controls.Add(retry);
        status.Padding = new Padding(24);
        status.Controls.Add(actions);
        status.Controls.Add(message);
        Controls.Add(view);
        Controls.Add(status);
        // Retry and Shown both call Open. The loading flag in Open turns a click during an active
        // load into a no-op.
        retry.Click += async (_, __) => await Open();
        Shown += async (_, __) => { if (resetLocalDevice) resetDeadline.Start(); await Open(); };
    }

    private async Task Open()
    {
        // Returning here skips the finally block, so the flag and the button set by the running
        // call stay as they are.
        if (loading) return;
        loading = true; retry.Enabled = false;
        message.Text = "Membuka dashboard Stanter...";
        try {
            // The WebView is set up only once. Later retries reuse it and only navigate again.
            if (web == null) {
                // The browser profile lives under the per-user local application data folder, next
                // to the ID files.
                var data = Path.Combine(DesktopData(), "WebView");
                var environment = await CoreWebView2Environment.CreateAsync(null, data);
                // The form can be closed while an await is pending. Each IsDisposed check stops
                // setup from touching a disposed form.
                if (IsDisposed) return;
                await view.EnsureCoreWebView2Async(environment);
                if (IsDisposed) return;
                web = view.CoreWebView2;
                web.Settings.AreDevToolsEnabled = false;
                web.Settings.AreDefaultContextMenusEnabled = false;
                // Every permission request from web content, such as camera or location, is
                // refused.
                web.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
                web.NewWindowRequested += OpenLink;
                web.NavigationStarting += RestrictNavigation;
                web.NavigationCompleted += NavigationCompleted;
                web.ContainsFullScreenElementChanged += FullscreenChanged;
                web.WebMessageReceived += ReceiveTheme;
                // The logout handler is attached only in logout mode. ReceiveTheme runs for every
                // message but ignores anything that is not a theme string.
                if (resetLocalDevice) web.WebMessageReceived += ReceiveDeviceLogout;
                await web.AddScriptToExecuteOnDocumentCreatedAsync(
                    ThemeBridge.Replace("BOOKMARK", ReadLicenseBookmark())
                        .Replace("WORKSPACE_ID", ReadBookmark("workspace-id.txt"))
                        .Replace("PANEL_ID", ReadBookmark("panel-id.txt")));
                if (IsDisposed) return;
            }
            web.Navigate(Home);
        } catch (WebView2RuntimeNotFoundException) {
            message.Text = "Microsoft Edge WebView2 Runtime diperlukan untuk membuka Stanter.";
        } catch (Exception) {
            if (!IsDisposed) message.Text = "Jendela Stanter belum dapat dibuka. Coba kembali.";
        } finally { loading = false; if (!IsDisposed) retry.Enabled = true; }
    }

    private static string DesktopData() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrireZo", "StanterDesktop"); }
    private static string ReadLicenseBookmark() { return ReadBookmark("license-id.txt"); }
    private static bool IsWorkspaceId(string value) { return Regex.IsMatch(value, @"\A[a-f0-9]{24}\z"); }

    /// <summary>
    /// Accepts exactly two arguments: a known flag and a 24-character lowercase hex ID. The flag
    /// selects which file in the data folder the ID is written to, replacing its content.
    /// </summary>
    private static bool SetWorkspaceBookmark(string[] args)
    {
        if (args.Length != 2 || !IsWorkspaceId(args[1])) return false;
        string name = args[0] == "--set-workspace" ? "workspace-id.txt"
            : args[0] == "--set-panel-layout" ? "panel-id.txt" : null;
        if (name == null) return false;
        try {
            Directory.CreateDirectory(DesktopData());
            File.WriteAllText(Path.Combine(DesktopData(), name), args[1]);
            return true;
        } catch (IOException) {
            return false;
        } catch (UnauthorizedAccessException) {
            return false;
        }
    }

    /// <summary>
    /// Returns "" for a missing file, a file over 64 bytes, unreadable content or anything that is
    /// not a valid ID after trimming. This keeps the value inserted into the script limited to hex
    /// characters.
    /// </summary>
    private static string ReadBookmark(string name)
    {
        try {
            string path = Path.Combine(DesktopData(), name);
            if (!File.Exists(path) || new FileInfo(path).Length > 64L) return "";
            string value = File.ReadAllText(path).Trim();
            return IsWorkspaceId(value) ? value : "";
        } catch (IOException) {
            return "";
        } catch (UnauthorizedAccessException) {
            return "";
        }
    }

    private static bool IsLocalDashboard(Uri uri)
    {
        // Matches only the three dashboard paths on loopback port 8770 over plain HTTP, with no
        // user info. This is narrower than InWorkspace, which allows any path on that port.
        return uri.IsLoopback && uri.Scheme == "http" && uri.Port == 8770 &&
               (uri.AbsolutePath == "/usr/stanter.html" || uri.AbsolutePath == "/usr/stanter-batch.html" || uri.AbsolutePath == "/demo/") &&
               uri.UserInfo.Length == 0;
    }

    private static bool IsManagedDashboard(Uri uri)
    {
        // The path pattern mirrors the managed check in the injected script, so C# and the page
        // agree on which hosted pages count as dashboards.
        return uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 &&
            uri.Host == "prirezo.example" &&
            uri.UserInfo.Length == 0 &&
            Regex.IsMatch(uri.AbsolutePath, @"\A/(?:w/stanter-[a-f0-9]{24}/(?:stanter\.html)?|key_manager/sites/[a-f0-9]{24}/usr/stanter\.html)\z");
    }

    private void ApplyCaption()
    {
        if (!IsHandleCreated) return;
        // With no page theme, dark is chosen only when the registry value is the integer 0. A
        // missing value defaults to 1, which means light.
        bool dark = dashboardDark ?? Equals(Microsoft.Win32.Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1), 0);
        int enabled = dark ? 1 : 0;
        // A non-zero HRESULT means the attribute was not accepted, so the same flag is retried
        // with another attribute ID.
        if (DwmSetWindowAttribute(Handle, DarkCaption, ref enabled, 4) != 0)
            DwmSetWindowAttribute(Handle, 19, ref enabled, 4);
        int caption = ColorTranslator.ToWin32(dark ? Color.FromArgb(19, 33, 44) : Color.FromArgb(242, 247, 250));
        int text = ColorTranslator.ToWin32(dark ? Color.FromArgb(233, 243, 250) : Color.FromArgb(27, 46, 62));
        DwmSetWindowAttribute(Handle, CaptionColor, ref caption, 4);
        DwmSetWindowAttribute(Handle, CaptionTextColor, ref text, 4);
        // The status panel takes the caption colours, so error screens match the title bar.
        status.BackColor = ColorTranslator.FromWin32(caption);
        status.ForeColor = ColorTranslator.FromWin32(text);
        retry.ForeColor = SystemColors.ControlText;
    }

    /// <summary>
    /// Caption attributes need a window handle, so they are applied as soon as one exists.
    /// ApplyCaption returns early before that.
    /// </summary>
    protected override void OnHandleCreated(EventArgs args) { base.OnHandleCreated(args); ApplyCaption(); }

    protected override void WndProc(ref Message message)
    {
        base.WndProc(ref message);
        // A system setting change only repaints the caption while it follows Windows. A
        // page-reported theme takes priority.
        if (message.Msg == SettingChanged && !dashboardDark.HasValue) ApplyCaption();
    }

    private void ReceiveTheme(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        Uri source;
        // Only messages from dashboard pages may change the caption. Any other source, or a
        // message that is not a string, is ignored.
        if (!Uri.TryCreate(args.Source, UriKind.Absolute, out source) ||
            (!IsLocalDashboard(source) && !IsManagedDashboard(source))) return;
        string value;
        try { value = args.TryGetWebMessageAsString(); } catch (ArgumentException) { return; }
        if (value != "stanter-theme:dark" && value != "stanter-theme:light") return;
        bool dark = value == "stanter-theme:dark";
        // Repeated reports of the same theme skip the DWM calls.
        if (dashboardDark == dark) return;
        dashboardDark = dark; ApplyCaption();
    }

    private static bool InWorkspace(Uri uri)
    {
        // Any path counts as inside the workspace if it is loopback HTTP on port 8770 or HTTPS on
        // port 443 of the managed host, with no user info.
        bool local = uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback && uri.Port == 8770;
        bool managed = uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 &&
            string.Equals(uri.Host, "prirezo.example", StringComparison.OrdinalIgnoreCase);
        return uri.UserInfo.Length == 0 && (local || managed);
    }

    private static void OpenExternal(Uri uri)
    {
        // System.Uri places the part before @ of a mailto address in UserInfo, so mailto is exempt
        // from the user-info rejection.
        if (uri.UserInfo.Length != 0 && uri.Scheme != Uri.UriSchemeMailto) return;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeMailto) return;
        try {
            var startInfo = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
            // The returned process, if any, is disposed at once. The shell handler owns the opened
            // page.
            using (Process.Start(startInfo)) { }
        } catch (Win32Exception) {
            // No handler may be available for the link.
        }
    }

    private void RestrictNavigation(object sender, CoreWebView2NavigationStartingEventArgs args)
    {
        Uri uri;
        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out uri) && InWorkspace(uri)) {
            // Each allowed navigation clears the page theme and falls back to the Windows theme
            // until the new page posts its own.
            dashboardDark = null;
            ApplyCaption();
            return;
        }
        args.Cancel = true;
        // Blocked URLs open externally only when the user clicked them directly. Redirects and
        // script-started navigations are simply dropped.
        if (uri != null && args.IsUserInitiated && !args.IsRedirected) OpenExternal(uri);
    }

    private void OpenLink(object sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Setting Handled prevents any popup window. Every new-window request is either opened in
        // the shell, shown in the same view or dropped.
        args.Handled = true;
        Uri uri;
        if (!args.IsUserInitiated || !Uri.TryCreate(args.Uri, UriKind.Absolute, out uri)) return;
        // The licence page on the managed host is inside the workspace, yet it still goes to the
        // external browser.
        if (uri.Scheme == Uri.UriSchemeHttps && uri.Host == "prirezo.example" && uri.AbsolutePath == "/key_manager/lisensi.php")
            OpenExternal(uri);
        else if (InWorkspace(uri))
            web.Navigate(uri.AbsoluteUri);
        else
            OpenExternal(uri);
    }

    private async void NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // In logout mode, only a successful load of the local main dashboard starts deactivation.
        // Any other completed navigation closes the window with the current exit code.
        if (resetLocalDevice) {
            Uri current;
            if (args.IsSuccess && Uri.TryCreate(web.Source, UriKind.Absolute, out current) &&
                IsLocalDashboard(current) && current.AbsolutePath == "/usr/stanter.html") {
                // The script runs only on the first qualifying load. Later completions just return
                // while the reply or the deadline is pending.
                if (resetNonce == null) {
                    resetNonce = Guid.NewGuid().ToString("N");
                    try {
                        await web.ExecuteScriptAsync(
                            @"(async () => {
                                let result = 'failed';
                                try {
                                    await window.StanterAccount.endDeviceActivation();
                                    result = 'ready';
                                } catch {}
                                window.chrome.webview.postMessage('stanter-device:" + resetNonce + @":' + result); })()");
                    } catch (InvalidOperationException) {
                        // If the script cannot be started, the window closes and the exit code
                        // stays at 3.
                        if (!IsDisposed) Close();
                    }
                }
                return;
            }
            Close();
            return;
        }
        // A canceled navigation, for example one blocked by RestrictNavigation, leaves the current
        // page and status panel as they are.
        if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
        view.Visible = args.IsSuccess;
        status.Visible = !args.IsSuccess;
        if (!args.IsSuccess) message.Text = "Dashboard belum terhubung. Periksa server Stanter, lalu pilih Coba lagi.";
    }

    private void ReceiveDeviceLogout(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        Uri source;
        // The reply must come from the local main dashboard after the nonce exists. Otherwise the
        // message is left for ReceiveTheme alone.
        if (!resetLocalDevice || resetNonce == null ||
            !Uri.TryCreate(args.Source, UriKind.Absolute, out source) ||
            !IsLocalDashboard(source) || source.AbsolutePath != "/usr/stanter.html")
            return;
        string result;
        try { result = args.TryGetWebMessageAsString(); } catch (ArgumentException) { return; }
        string prefix = "stanter-device:" + resetNonce + ":";
        if (!result.StartsWith(prefix, StringComparison.Ordinal)) return;
        // Only "ready" with the matching nonce sets success. A "failed" reply with the right nonce
        // still closes, leaving exit code 3.
        if (result == prefix + "ready") Environment.ExitCode = 0;
        Close();
    }

    private void FullscreenChanged(object sender, object args)
    {
        // The fullscreen flag makes repeated change events with the same state do nothing, and
        // lets the exit branch restore the state saved on entry.
        if (web.ContainsFullScreenElement && !fullscreen) {
            previousState = WindowState; fullscreen = true;
            // Normal first, so a window that was already maximized is sized again for its new
            // border, here and on the way back.
            FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized;
        } else if (!web.ContainsFullScreenElement && fullscreen) {
            // Switching to Normal before restoring the saved state mirrors the entry sequence, so
            // a window that was maximized is laid out again with its normal border.
            fullscreen = false; FormBorderStyle = FormBorderStyle.Sizable; WindowState = FormWindowState.Normal; WindowState = previousState;
        }
    }
}
