/*
 * Runs an installer and settings window: install, reconfigure, uninstall and maintenance actions
 * each run on a background worker through Setup.Run, and marker tokens in their output are turned
 * into status and log text. The constructor builds a nine-row table inside a scrolling panel. When
 * root matches Setup.Root, a three-second timer polls a loopback HTTP status service to fill a
 * live preview and learn the LAN link. The shared running flag is set for each background job,
 * blocks closing and keeps buttons disabled, while RefreshState rebuilds button visibility from
 * whether an App folder exists under root. A first-time install first scans for reachable gateways
 * with a bundled Python script, may ask the user to pick one by MAC, writes that MAC into the
 * generated profile and then installs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Main setup form; every button handler ends either in a modal dialog or in RunAction, which owns
/// the busy state until its worker completes.
/// </summary>
internal sealed class InstallerWindow : Form
{
    /// <summary>
    /// Unpacked package directory: it holds the Python runtime, the network script, the UI assets
    /// and the temporary profile JSON files handed to Setup.Run.
    /// </summary>
    private readonly string work;
    /// <summary>
    /// Installation root; an App subfolder marks the application as installed, and site.json in
    /// Setup.DataDirectory(root) decides between Install and Configure.
    /// </summary>
    private readonly string root;
    private readonly Label status = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button configure = new Button();
    private readonly Button open = new Button();
    private readonly Button copyLan = new Button();
    private readonly Button details = new Button();
    private readonly Button maintenance = new Button();
    private readonly Button configureCloud = new Button();
    private readonly Label cloudSummary = new Label();
    private readonly Label versionCaption = new Label();
    private readonly TextBox log = new TextBox();
    /// <summary>
    /// True while a background job runs; FormClosing cancels while it is set, and the preview
    /// callback keeps the LAN copy button disabled.
    /// </summary>
    private bool running;
    /// <summary>
    /// Written only by the live preview callback; null keeps the copy button disabled and makes its
    /// click do nothing.
    /// </summary>
    private string lanUrl;
    /// <summary>
    /// Gateway discovery text from the last preview, passed to ConnectionWindow; null until a
    /// preview succeeds.
    /// </summary>
    private string discoverySummary;
    /// <summary>
    /// When true, a successful Install closes the window from the worker's completion handler.
    /// </summary>
    private readonly bool closeAfterInstall;
    internal readonly Button MainAction = new Button();

    internal InstallerWindow(string work, string root, bool closeAfterInstall = false)
    {
        this.work = work; this.closeAfterInstall = closeAfterInstall; this.root = root;
        Text = "TexSync Stanter · Instalasi dan pengaturan"; Icon = Setup.BrandIcon; Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(242, 247, 250); ForeColor = Color.FromArgb(31, 66, 84);
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(710, 510); MinimumSize = new Size(465, 320);
        // Dpi scaling scales the absolute sizes below with the display DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        // The table is docked to the top of a scrolling panel rather than filling the form, so a
        // short window scrolls instead of squeezing the fixed-height rows.
        Panel viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; Controls.Add(viewport);
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Top, Padding = new Padding(22), ColumnCount = 1, RowCount = 9 };
        // Six fixed rows in order: header, section caption, status, main buttons, progress and
        // cloud panel, live preview.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); foreach (int h in new[] { 78, 29, 54, 52, 66, 84 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        // The percent row takes the leftover height for the log box; the last two fixed rows hold
        // the secondary buttons and the footer hint.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 49)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); viewport.Controls.Add(layout);
        Action resizeContent = delegate {
            // The table is never shorter than the content needs: 655 with the log shown and 505
            // without it. With a 400-pixel viewport and a hidden log, the height becomes 505 and
            // the panel scrolls over 105 pixels.
            layout.Height = Math.Max(viewport.ClientSize.Height, log.Visible ? 655 : 505);
            viewport.AutoScrollMinSize = new Size(0, layout.Height);
        };
        // Recomputed on viewport resize and when the log is toggled, because only those two inputs
        // change the needed height.
        viewport.Resize += delegate { resizeContent(); };
        log.VisibleChanged += delegate { resizeContent(); };
        Shown += delegate {
            // Sizing is redone after FitWindow so the scroll range matches the fitted client size.
            Setup.FitWindow(this);
            resizeContent();
        };

        TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 }; header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        PictureBox logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 14, 10) };
        // Image.FromFile keeps the file locked until disposed, so the image is copied into a new
        // Bitmap and the original is released by the using block.
        using (Image brand = Image.FromFile(Path.Combine(work, "texsync-ui", "usr", "stanter-assets", "assets", "texsync-mark.png"))) logo.Image = new Bitmap(brand);
        Label title = new Label { Text = "TexSync Stanter", Font = new Font("Segoe UI", 23F, FontStyle.Bold), AutoSize = true, Dock = DockStyle.Top };
        versionCaption.Dock = DockStyle.Fill;
        versionCaption.ForeColor = Color.FromArgb(70, 101, 118);
        TableLayoutPanel titleStack = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 }; titleStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 49)); titleStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); titleStack.Controls.Add(title, 0, 0); titleStack.Controls.Add(versionCaption, 0, 1);
        header.Controls.Add(logo, 0, 0); header.Controls.Add(titleStack, 1, 0);
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(new Label { Text = "PENYIAPAN STANTER 01", Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(0, 108, 137), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);

        status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft; status.BackColor = Color.White; status.Padding = new Padding(12, 0, 12, 0); layout.Controls.Add(status, 0, 2);

        TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(0, 7, 0, 2) };
        // Column percentages add up to 100, so the three buttons share the full row width.
        foreach (float w in new float[] { 37f, 34f, 29f }) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, w));
        // Widths set by Style are superseded when AddButton docks each button to fill its table
        // cell.
        Style(MainAction, true, 185); Style(configure, false, 150); configure.Text = "Atur koneksi"; maintenance.Text = "Pemeliharaan"; Style(maintenance, false, 150);
        AddButton(buttons, MainAction, 0, 0); AddButton(buttons, configure, 1, 0); AddButton(buttons, maintenance, 2, 0);
        layout.Controls.Add(buttons, 0, 3);
        // The progress bar starts hidden; RunAction shows it as a marquee only while a job runs.
        progress.Dock = DockStyle.Top; progress.Height = 6; progress.Visible = false;
        Panel progressHost = new Panel { Dock = DockStyle.Fill }; progressHost.Controls.Add(progress);
        TableLayoutPanel cloud = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, ColumnCount = 2, RowCount = 1, Padding = new Padding(12, 8, 0, 4) };
        cloud.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68)); cloud.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        cloudSummary.Dock = DockStyle.Fill; cloudSummary.TextAlign = ContentAlignment.MiddleLeft; cloud.Controls.Add(cloudSummary, 0, 0);
        configureCloud.Text = "Atur Cloud"; Style(configureCloud, false, 130); AddButton(cloud, configureCloud, 1, 0);
        progressHost.Controls.Add(cloud);
        // Index 0 is the front of the z-order, so the progress bar draws over the cloud panel that
        // shares the host.
        progressHost.Controls.SetChildIndex(progress, 0);
        layout.Controls.Add(progressHost, 0, 4);
        log.Dock = DockStyle.Fill; log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.Visible = false; log.BackColor = Color.White;
        Label livePreview = new Label { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12, 5, 12, 0), Margin = new Padding(0, 6, 9, 3), Text = "STATUS STANTER 01\nSetelah server aktif, pembacaan 8 kanal akan tampil di sini.", Name = "stanter-live-preview" };
        layout.Controls.Add(livePreview, 0, 5);
        layout.Controls.Add(log, 0, 6);
        // The live preview polls only for the default install root, compared case-insensitively;
        // other roots keep the static placeholder text.
        if (string.Equals(root, Setup.Root, StringComparison.OrdinalIgnoreCase))
        {
            // A Windows Forms timer, so Tick runs on the UI thread and can check the worker
            // safely.
            Timer previewTimer = new Timer { Interval = 3000 };
            BackgroundWorker reader = new BackgroundWorker();
            // Runs on a pool thread; a server that is down makes ReadLivePreview throw, and the
            // exception arrives as e.Error.
            reader.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = ReadLivePreview(); };
            reader.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
                // The worker can finish after the form has closed, so controls are not touched
                // once disposed.
                if (IsDisposed || livePreview.IsDisposed) return;
                LivePreview preview = e.Error == null ? (LivePreview)e.Result : null;
                livePreview.Text = preview != null
                    ? preview.Summary
                    : (open.Visible ? "STATUS STANTER 01\nServer belum merespons. Periksa melalui Pemeliharaan."
                        : "STATUS STANTER 01\nSetelah server aktif, pembacaan 8 kanal akan tampil di sini.");
                // The pale green background appears only when fresh readings arrived; otherwise
                // the background goes back to white.
                livePreview.BackColor = preview != null && preview.Fresh ? Color.FromArgb(233, 249, 245) : Color.White;
                // Both fields are cleared on failure, so a LAN link from an older poll cannot be
                // copied after the server stops answering.
                lanUrl = preview == null ? null : preview.LanUrl; discoverySummary = preview == null ? null : preview.Discovery;
                // Copying stays disabled during a job even when a link is known.
                copyLan.Enabled = !running && lanUrl != null;
            };
            // Ticks are skipped while a read is still in progress, because RunWorkerAsync throws
            // on a busy worker.
            previewTimer.Tick += delegate { if (!reader.IsBusy) reader.RunWorkerAsync(); };
            // The first read starts on Shown instead of waiting three seconds for the first tick.
            Shown += delegate { reader.RunWorkerAsync(); previewTimer.Start(); };
            FormClosed += delegate { previewTimer.Dispose(); reader.Dispose(); };
        }
        TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(0, 5, 0, 0) };
        foreach (float w in new[] { 34f, 33f, 33f }) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, w));
        // Copy and details start disabled until a LAN link or log text exists.
        open.Text = "Buka dashboard"; copyLan.Text = "Salin tautan LAN"; copyLan.Enabled = false; details.Text = "Lihat detail"; details.Enabled = false;
        Style(open, false, 145); Style(copyLan, false, 148); Style(details, false, 130); AddButton(actions, open, 0, 0); AddButton(actions, copyLan, 1, 0); AddButton(actions, details, 2, 0);
        layout.Controls.Add(actions, 0, 7);
        layout.Controls.Add(new Label { Text = "Setelah jendela ditutup, buka TexSync dari ikon ^ di taskbar Windows.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(70, 101, 118), TextAlign = ContentAlignment.MiddleLeft }, 0, 8);

        // With site.json present, Install reuses the stored settings (null profile); without it,
        // the gateway scan and factory profile path runs first.
        MainAction.Click += delegate { if (File.Exists(Path.Combine(Setup.DataDirectory(root), "site.json"))) RunAction("Install", null); else PrepareFactoryInstall(); };
        // A null profile means the editor was cancelled or failed, so nothing runs; otherwise the
        // edited profile is applied as Configure or, before any data exists, as Install.
        configure.Click += delegate { string profile = EditProfile(); if (profile != null) RunAction(File.Exists(Path.Combine(Setup.DataDirectory(root), "site.json")) ? "Configure" : "Install", profile); };
        configureCloud.Click += delegate { OpenCloudSettings(); };
        maintenance.Click += delegate { OpenMaintenance(); };
        details.Click += delegate { log.Visible = !log.Visible; details.Text = log.Visible ? "Tutup detail" : "Lihat detail"; };
        open.Click += delegate { Setup.OpenTray(true); };
        // Clipboard.SetText raises ExternalException when another process holds the clipboard; the
        // user is told to try again.
        copyLan.Click += delegate { if (lanUrl == null) return; try { Clipboard.SetText(lanUrl); status.Text = "Tautan LAN disalin. Buka dari perangkat di jaringan pabrik yang sama."; } catch (System.Runtime.InteropServices.ExternalException) { status.Text = "Papan klip sedang dipakai. Coba salin lagi."; } };
        // Closing is blocked while a job runs so its completion handler never works on a closed
        // form.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running) e.Cancel = true; };
        // Sets button visibility and texts from the install state before the first layout pass.
        RefreshState();
        resizeContent();
    }

    /// <summary>
    /// Shared look for primary and secondary buttons, also used by the dialogs opened here.
    /// </summary>
    internal static void Style(Button button, bool primary, int width)
    {
        button.Width = width; button.Height = 38; button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(192, 216, 227);
        button.BackColor = primary ? Color.FromArgb(0, 132, 165) : Color.White; button.ForeColor = primary ? Color.White : Color.FromArgb(31, 66, 84);
        button.Margin = new Padding(0, 0, 9, 0); button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Docks the button to fill its cell and replaces the margin set by Style.
    /// </summary>
    internal static void AddButton(TableLayoutPanel layout, Button button, int column, int row)
    {
        button.Dock = DockStyle.Fill; button.Margin = new Padding(0, 4, 8, 4); layout.Controls.Add(button, column, row);
    }

    /// <summary>
    /// Scans for gateways in the background, then builds the factory profile, lets the user pick a
    /// gateway when the scan disagrees with the profile's MAC, and starts Install with that
    /// profile.
    /// </summary>
    private void PrepareFactoryInstall()
    {
        // Only the two buttons that can start this flow are disabled; running also blocks closing
        // during the scan.
        running = true; MainAction.Enabled = false; configure.Enabled = false; status.Text = "Mencari USR-M100 berdasarkan MAC…";
        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = ScanGateways(); };
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
            // Controls are re-enabled before the decision; RunAction disables them again if the
            // install goes ahead.
            running = false; MainAction.Enabled = true; worker.Dispose();
            try
            {
                string profile = Setup.CreateFactoryProfile(work);
                Dictionary<string, object> data = Setup.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(profile));
                // A failed or timed-out scan gives null devices, which skips the selection and
                // installs with the profile's default MAC.
                List<Dictionary<string, object>> devices = e.Error == null ? (List<Dictionary<string, object>>)e.Result : null;
                // Only entries whose reachable value is the boolean true are kept.
                if (devices != null) devices = devices.FindAll(delegate(Dictionary<string, object> device) { return object.Equals(device["reachable"], true); });
                if (NeedsGatewaySelection(devices, Convert.ToString(data["mac"])))
                {
                    string mac = ChooseGateway(devices);
                    // Cancelling the picker restores the idle state and installs nothing.
                    if (mac == null) { RefreshState(); return; }
                    // The chosen MAC is written back without a byte order mark before the profile
                    // is handed to Setup.Run.
                    data["mac"] = mac; File.WriteAllText(profile, Setup.Json.Serialize(data), new UTF8Encoding(false));
                }
                RunAction("Install", profile);
            }
            catch (IOException error) { MessageBox.Show(this, error.Message, "Profil Stanter belum dapat dibuka", MessageBoxButtons.OK, MessageBoxIcon.Error); RefreshState(); }
        };
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Selection is needed only when at least one reachable device exists and it is not just the
    /// default. Examples: null or empty gives false; one device whose MAC equals the default,
    /// ignoring case, gives false; one different device or any two devices give true.
    /// </summary>
    internal static bool NeedsGatewaySelection(List<Dictionary<string, object>> devices, string defaultMac)
    {
        return devices != null && devices.Count != 0 && (devices.Count != 1 || !string.Equals(Convert.ToString(devices[0]["mac"]), defaultMac, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the script's JSON device list, or null when the scan failed or timed out.
    /// </summary>
    private List<Dictionary<string, object>> ScanGateways()
    {
        string output = RunGatewayScan("--scan-m100");
        return output == null ? null : new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(output);
    }

    /// <summary>
    /// Expects an object with an interface count and a device list; zero interfaces throws with a
    /// message asking the user to connect to the local network and scan again.
    /// </summary>
    private List<Dictionary<string, object>> ScanInventory() {
        string output = RunGatewayScan("--scan-usr");
        if (output == null) return null;
        Dictionary<string, object> result = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output);
        if (Convert.ToInt32(result["interfaces"]) == 0) throw new InvalidOperationException("Sambungkan laptop ke jaringan lokal USR, lalu pindai ulang.");
        // ConvertToType turns the deserialized array into the typed list of device dictionaries.
        return new System.Web.Script.Serialization.JavaScriptSerializer().ConvertToType<List<Dictionary<string, object>>>(result["devices"]);
    }

    private string RunGatewayScan(string command) {
        // -B stops Python from writing bytecode files; output is redirected so the JSON can be
        // read back.
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(work, @"runtime\python.exe"), "-B " + Setup.Quote(Path.Combine(work, "stanter_network.py")) + " " + command) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        using (Process process = Process.Start(info))
        {
            // Standard output is read asynchronously before waiting, so a full pipe buffer cannot
            // stall the child while WaitForExit blocks.
            var read = process.StandardOutput.ReadToEndAsync();
            // After 35 seconds the process is killed and the scan counts as failed.
            if (!process.WaitForExit(35000)) { process.Kill(); return null; }
            // A nonzero exit code also counts as failure, whatever was printed.
            return process.ExitCode == 0 ? read.Result : null;
        }
    }

    /// <summary>
    /// Modal picker that returns the chosen gateway's MAC, or null when cancelled.
    /// </summary>
    private string ChooseGateway(List<Dictionary<string, object>> devices)
    {
        using (Form dialog = new Form { Text = "Pilih gateway Stanter", ClientSize = new Size(530, 166), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, Font = Font, AutoScaleMode = AutoScaleMode.Dpi, MaximizeBox = false, MinimizeBox = false })
        {
            Label prompt = new Label { Left = 16, Top = 13, Width = 498, Height = 43, Text = "Cocokkan MAC di label perangkat, lalu pilih M100 yang benar untuk Stanter." };
            ComboBox list = new ComboBox { Left = 16, Top = 61, Width = 498, DropDownStyle = ComboBoxStyle.DropDownList };
            // Items are added in device order, so SelectedIndex maps straight back to the devices
            // list.
            foreach (Dictionary<string, object> device in devices) list.Items.Add(device["mac"] + "  ·  " + device["ip"]);
            // Accept stays disabled until an item is chosen, so an OK result always has an index
            // of zero or more.
            Button accept = new Button { Left = 282, Top = 111, Text = "Pakai M100 ini", DialogResult = DialogResult.OK, Enabled = false };
            Button cancel = new Button { Left = 421, Top = 111, Text = "Batal", DialogResult = DialogResult.Cancel };
            Style(accept, true, 132); Style(cancel, false, 93);
            list.SelectedIndexChanged += delegate { accept.Enabled = list.SelectedIndex >= 0; };
            dialog.Controls.AddRange(new Control[] { prompt, list, accept, cancel }); dialog.AcceptButton = accept; dialog.CancelButton = cancel;
            dialog.Shown += delegate { Setup.FitWindow(dialog); };
            return dialog.ShowDialog(this) == DialogResult.OK ? Convert.ToString(devices[list.SelectedIndex]["mac"]) : null;
        }
    }

    /// <summary>
    /// Rebuilds the idle UI from the disk state; RunAction calls it after every job.
    /// </summary>
    private void RefreshState()
    {
        bool installed = Directory.Exists(Path.Combine(root, "App"));
        string versionMarker = Path.Combine(root, "App", "version.txt");
        versionCaption.Text = "Java Syvalia  |  Installer v1.8.65";
        // If the installed version file cannot be read, the package-only caption set above stays.
        try { if (installed && File.Exists(versionMarker)) versionCaption.Text = "Terpasang v" + File.ReadAllText(versionMarker).Trim() + "  |  Paket v1.8.65"; }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        MainAction.Text = installed ? "Perbarui TexSync" : "Pasang dan Sambungkan";
        // Before install, dashboard, LAN copy, maintenance and cloud buttons are hidden.
        configure.Visible = true; open.Visible = installed; copyLan.Visible = installed; copyLan.Enabled = installed && lanUrl != null; maintenance.Visible = installed; configureCloud.Visible = installed;
        ((TableLayoutPanel)configure.Parent).SetColumnSpan(configure, installed ? 1 : 2);
        ((TableLayoutPanel)cloudSummary.Parent).SetColumnSpan(cloudSummary, installed ? 1 : 2);
        configure.Enabled = true; open.Enabled = installed; maintenance.Enabled = installed; configureCloud.Enabled = installed;
        try {
            object url;
            // A URL counts as stored only when cloud_url exists and is not blank.
            bool hasUrl = Setup.ReadProfile(root).TryGetValue("cloud_url", out url) && !string.IsNullOrWhiteSpace(Convert.ToString(url));
            cloudSummary.Text = !installed ? "Stanter\nPencarian USR dan pengaturan sensor otomatis."
                : (hasUrl ? "Cloud\nAlamat pengiriman sudah tersimpan." : "Cloud Stanter\nAlamat siap. Kunci collector diperlukan.");
        } catch (Exception) { cloudSummary.Text = "Cloud\nProfil koneksi perlu diperiksa."; }
        status.Text = installed ? "Pembaruan menyimpan pengaturan, akun, dan histori yang sudah ada." : "Nyalakan USR, colok kabel Ethernet ke router, lalu klik Pasang dan Sambungkan dari PC di jaringan yang sama.";
    }

    /// <summary>
    /// Shows the connection editor and writes its result to gui-profile.json in the work folder,
    /// returning that path; RunAction deletes the file after the job. Returns null on cancel or on
    /// any error, which is shown in a message box.
    /// </summary>
    private string EditProfile(bool cloud = false)
    {
        try
        {
            // Cloud mode also passes the selected cloud settings; ScanInventory is handed over so
            // the editor can start scans itself.
            using (ConnectionWindow editor = new ConnectionWindow(Setup.ReadProfile(root), cloud, discoverySummary, ScanInventory, cloud ? Setup.ReadSelectedCloud() : null))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return null;
                string profile = Path.Combine(work, "gui-profile.json");
                File.WriteAllText(profile, Setup.Json.Serialize(editor.Profile), new UTF8Encoding(false));
                return profile;
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Pengaturan belum dapat dibuka", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
    }

    internal void OpenCloudSettings() {
        // Cloud settings apply only to an existing installation with site.json.
        if (!File.Exists(Path.Combine(Setup.DataDirectory(root), "site.json"))) return;
        string profile = EditProfile(true);
        if (profile != null) RunAction("Configure", profile);
    }
    internal void RequestUninstall() {
        // Uninstall runs only after an explicit Yes.
        if (MessageBox.Show(this, "Lepas aplikasi TexSync?\nPengaturan dan histori tetap tersimpan untuk pemasangan berikutnya.", "Uninstall TexSync", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) RunAction("Uninstall", null);
    }

    /// <summary>
    /// Dispatches the action picked in the maintenance window: some open their own dialogs, some
    /// collect extra input, and the rest go straight to RunAction.
    /// </summary>
    private void OpenMaintenance() {
        using (MaintenanceWindow window = new MaintenanceWindow(Setup.DataDirectory(root))) {
            if (window.ShowDialog(this) != DialogResult.OK) return;
            string action = window.SelectedAction;
            if (action == "Uninstall") { RequestUninstall(); return; }
            if (action == "LocalIO") { using (LocalOutputWindow local = new LocalOutputWindow(Setup.DataDirectory(root))) local.ShowDialog(this); return; }
            if (action == "PointLabels") { try { using (PointLabelsWindow names = new PointLabelsWindow(Setup.DataDirectory(root))) names.ShowDialog(this); } catch (Exception error) { MessageBox.Show(this, error.Message, "Nama I/O lokal", MessageBoxButtons.OK, MessageBoxIcon.Error); } return; }
            if (action == "CleanHistory")
            {
                using (Form retention = new Form { Text = "Pangkas histori suhu", ClientSize = new Size(410, 145), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 10F) })
                {
                    Label message = new Label { Left = 14, Top = 10, Width = 381, Height = 52, Text = "Sampel suhu di luar periode yang dipilih akan dihapus. Data batch dan akun dipertahankan." };
                    ComboBox days = new ComboBox { Left = 14, Top = 65, Width = 154, DropDownStyle = ComboBoxStyle.DropDownList };
                    // The default is index 2, 7 days; the array passed below lists the day counts
                    // in the same order as these items.
                    days.Items.AddRange(new object[] { "1 hari", "3 hari", "7 hari" }); days.SelectedIndex = 2;
                    Button accept = new Button { Left = 180, Top = 63, Width = 110, Height = 30, Text = "Pangkas", DialogResult = DialogResult.OK };
                    Button cancel = new Button { Left = 296, Top = 63, Width = 98, Height = 30, Text = "Batal", DialogResult = DialogResult.Cancel };
                    retention.Controls.AddRange(new Control[] { message, days, accept, cancel }); retention.CancelButton = cancel;
                    if (retention.ShowDialog(this) == DialogResult.OK) RunAction(action, null, null, null, new[] { 1, 3, 7 }[days.SelectedIndex]);
                }
                return;
            }
            // Batch settings go to Setup.Run as its input argument.
            if (action == "ConfigureBatch") { using (BatchSetupWindow batch = new BatchSetupWindow()) if (batch.ShowDialog(this) == DialogResult.OK) RunAction(action, null, null, batch.Settings); return; }
            // Actions with no extra input run directly.
            if (action != "MoveData") { RunAction(action, null); return; }
            using (FolderBrowserDialog picker = new FolderBrowserDialog { Description = "Pilih folder induk pada drive tujuan", ShowNewFolderButton = true })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                // Data goes into a TexSyncStanter-Data folder created under the chosen parent, not
                // into the parent itself.
                string target = Path.Combine(picker.SelectedPath, "TexSyncStanter-Data");
                if (MessageBox.Show(this, "Pindahkan data ke " + target + "? Server berhenti sebentar dan salinan lama disimpan.", "Pindahkan data", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) RunAction(action, null, target, null);
            }
        }
    }

    /// <summary>
    /// Issues a GET on the loopback status server with no proxy and 1.3-second connect and read
    /// timeouts, and parses the JSON body; network failures surface as WebException.
    /// </summary>
    private static Dictionary<string, object> ReadLocalStatus(string path) {
        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:8770" + path);
        request.Proxy = null; request.Timeout = 1300; request.ReadWriteTimeout = 1300;
        using (var response = request.GetResponse())
        using (var body = new StreamReader(response.GetResponseStream()))
        return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body.ReadToEnd());
    }

    /// <summary>
    /// Result of one preview poll, built on the worker thread and read in the completion handler.
    /// </summary>
    private sealed class LivePreview { internal string Summary, LanUrl, Discovery; internal bool Fresh; }
    private static LivePreview ReadLivePreview() {
        var state = ReadLocalStatus("/usr/stanter-monitor?action=state");
        var channels = (System.Collections.IList)state["channels"];
        var updated = state["updated"] as Dictionary<string, object>;
        var cloud = state["cloud"] as Dictionary<string, object>;
        var errors = state["errors"] as Dictionary<string, object>; object err, connectedValue, value;
        // Readings count as live when the temperature update time is at most 15 behind the
        // server's now value and no temperature error text is set. Example: now 1000 and updated
        // 990 give 10, so live.
        bool live = updated != null && updated.TryGetValue("temperature", out value) && value != null && Convert.ToDouble(state["now"]) - Convert.ToDouble(value) <= 15 && (errors == null || !errors.TryGetValue("temperature", out err) || string.IsNullOrWhiteSpace(Convert.ToString(err)));
        // Cloud counts as connected only when the value is a real boolean true.
        bool connected = cloud != null && cloud.TryGetValue("connected", out connectedValue) && connectedValue is bool && (bool)connectedValue;
        var values = new List<string>(); int count = 0;
        // At most eight channels are shown; a null channel or stale data shows a dash. Example:
        // live with [25.04, null] gives "1 25.0°" and "2 —" with a count of 1. The decimal
        // separator follows the current culture.
        for (int i = 0; i < Math.Min(channels.Count, 8); i++) { bool ready = live && channels[i] != null; if (ready) count++; values.Add((i + 1) + " " + (ready ? Convert.ToDouble(channels[i]).ToString("0.0") + "°" : "—")); }
        string lanUrl = null, machine = null, discovery = null; bool publicNetwork;
        // Network details are optional: a WebException leaves the link, machine and discovery
        // empty while the temperature summary is still returned.
        try {
            var network = ReadLocalStatus("/usr/stanter-network");
            object url; Uri parsed;
            // A LAN link is accepted only if it is absolute, not loopback, HTTP or HTTPS, and
            // points exactly at the dashboard page path.
            if (network.TryGetValue("lan", out url) && Uri.TryCreate(Convert.ToString(url), UriKind.Absolute, out parsed) && !parsed.IsLoopback && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps) && parsed.AbsolutePath == "/usr/stanter.html")
                lanUrl = parsed.AbsoluteUri;
            if (network.TryGetValue("usr", out url) && Uri.TryCreate(Convert.ToString(url), UriKind.Absolute, out parsed)) machine = parsed.Host;
            if (network.TryGetValue("gateway_discovery", out url)) discovery = Convert.ToString(url);
            // Detects the Windows Public network profile text so the summary can say why the LAN
            // is off.
            publicNetwork = network.TryGetValue("lan_status", out url) && Convert.ToString(url).Contains("Windows Public");
        } catch (System.Net.WebException) { publicNetwork = false; }
        // Fresh needs live data with at least one channel read.
        return new LivePreview { Fresh = live && count > 0, LanUrl = lanUrl, Discovery = discovery, Summary = "STANTER 01  ·  " + (live ? count + "/8 kanal terbaca" : "Menunggu sampel") + "  ·  " + (lanUrl != null ? "LAN siap" : publicNetwork ? "LAN nonaktif (Public)" : "LAN belum siap") + "  ·  " + (connected ? "Cloud terhubung" : "Data lokal") + "\nPT100  " + string.Join("   ", values) + "\n" + (machine != null ? "M100 terverifikasi: " + machine : (string.IsNullOrWhiteSpace(discovery) ? "Mencari M100 berdasarkan MAC." : discovery)) };
    }

    /// <summary>
    /// Runs one Setup.Run action in the background with the busy state set, then refreshes the UI,
    /// shows the translated log and picks a status message from the action and the output markers.
    /// </summary>
    private void RunAction(string action, string profile, string destination = null, string input = null, int keepDays = 7)
    {
        // All job-starting and navigation buttons are disabled until completion.
        running = true; foreach (Control control in new[] { MainAction, configure, open, copyLan, maintenance, configureCloud }) control.Enabled = false;
        status.Text = action == "Uninstall" ? "Melepas aplikasi…" : (action == "Configure" ? "Menyimpan koneksi…" : "Menyiapkan TexSync…");
        progress.Style = ProgressBarStyle.Marquee; progress.Visible = true;
        BackgroundWorker worker = new BackgroundWorker();
        // The exit code and output travel back as one pair; an exception from Setup.Run becomes
        // e.Error instead.
        worker.DoWork += delegate(object sender, DoWorkEventArgs e) { int code; string output = Setup.Run(work, action, profile, null, out code, destination, input, keepDays); e.Result = new KeyValuePair<int, string>(code, output); };
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only MainAction is re-enabled directly; RefreshState restores the rest based on the
            // install state.
            running = false; progress.Visible = false; MainAction.Enabled = true; RefreshState();
            bool ok = e.Error == null && ((KeyValuePair<int, string>)e.Result).Key == 0;
            string text = e.Error != null ? e.Error.Message : ((KeyValuePair<int, string>)e.Result).Value;
            // Markers are replaced only in the displayed log; text keeps the raw markers for the
            // checks below. The archived marker becomes a phrase that the following path
            // completes.
            log.Text = text.Replace("TEXSYNC_CLOUD_READY", "Cloud Stanter menerima sampel baru.").Replace("TEXSYNC_CLOUD_WAITING", "Cloud belum menerima sampel baru. Periksa koneksi dan status M100.").Replace("TEXSYNC_SERVER_STOPPED", "Server masih dihentikan. Pilih Mulai server jika siap.").Replace("TEXSYNC_PROFILE_PRESERVED", "Konfigurasi sebelumnya terverifikasi utuh.").Replace("TEXSYNC_PREVIOUS_ARCHIVED", "Salinan aplikasi lama disimpan di").Replace("TEXSYNC_MACHINE_READY", "Stanter terhubung. Delapan kanal terbaca.").Replace("TEXSYNC_MACHINE_PARTIAL", "USR ditemukan. Sebagian kanal belum terbaca.").Replace("TEXSYNC_MACHINE_WAITING", "USR belum ditemukan. Periksa daya, kabel, dan IP dari USR-MXX.");
            details.Enabled = !string.IsNullOrWhiteSpace(log.Text);
            // The temporary profile is deleted whether or not the job succeeded, including one
            // made by the factory flow.
            if (profile != null && File.Exists(profile)) File.Delete(profile);
            if (ok) {
                // Later matches overwrite earlier ones, so the last matching marker wins and
                // action-specific texts win over markers. Example: Install output with both
                // CLOUD_READY and MACHINE_WAITING ends with the waiting message.
                status.Text = action == "Uninstall" ? "Selesai. Aplikasi dilepas dan data tersimpan." : (action == "Configure" ? "Selesai. Koneksi telah disimpan." : "Selesai. TexSync siap dibuka.");
                if (text.Contains("TEXSYNC_CLOUD_READY")) status.Text = "Cloud Stanter sudah menerima sampel baru.";
                if (text.Contains("TEXSYNC_CLOUD_WAITING")) status.Text = "Pengaturan tersimpan. Sampel Cloud masih menunggu.";
                if (text.Contains("TEXSYNC_SERVER_STOPPED")) status.Text = "Perubahan tersimpan. Server masih dihentikan.";
                if (text.Contains("TEXSYNC_PREVIOUS_ARCHIVED")) status.Text = "TexSync 1.8.65 siap. Salinan aplikasi lama tersimpan.";
                if (text.Contains("TEXSYNC_MACHINE_READY")) status.Text = "Stanter terhubung. 8/8 kanal terbaca.";
                if (text.Contains("TEXSYNC_MACHINE_PARTIAL")) status.Text = "USR terhubung. Sebagian kanal belum terbaca. Lihat Live Machine.";
                if (text.Contains("TEXSYNC_MACHINE_WAITING")) status.Text = "Server siap dan terus mencari USR. Periksa daya, kabel, dan IP dari USR-MXX.";
                if (action == "Start") status.Text = "Server TexSync siap.";
                if (action == "Stop") status.Text = "Server TexSync dihentikan.";
                if (action == "MoveData") status.Text = "Lokasi data aktif sudah dipindahkan.";
                if (action == "Clean") status.Text = "File sementara dan log lama dibersihkan.";
                if (action == "CheckDatabase") status.Text = "Pemeriksaan database selesai.";
                if (action == "CheckServer") status.Text = "Pemeriksaan server selesai.";
                if (action == "ConfigureBatch") status.Text = "Akun batch tersimpan. Pilih Batch lokal di dashboard.";
                // Diagnostic and storage actions show their log right away, because their output
                // is the result.
                if (action == "CheckServer" || action == "CheckDatabase" || action == "MoveData" || action == "Storage" || action == "CleanHistory") { log.Visible = true; details.Text = "Tutup detail"; }
            } else { status.Text = "Proses belum selesai. Periksa pesan di bawah."; log.Visible = true; details.Text = "Tutup detail"; }
            worker.Dispose();
            // Auto-close happens only after a successful Install when the window was opened with
            // closeAfterInstall.
            if (ok && action == "Install" && closeAfterInstall) Close();
        };
        worker.RunWorkerAsync();
    }
}
