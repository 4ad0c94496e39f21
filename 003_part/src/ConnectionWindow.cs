using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Edits either the gateway connection keys or the cloud keys of a profile, never both. Profile is
/// set only after Apply accepts the fields, so a cancelled dialog leaves it null.
/// </summary>
internal sealed class ConnectionWindow : Form
{
    private readonly TextBox mac = new TextBox { MaxLength = 17 };
    private readonly TextBox port = new TextBox { MaxLength = 5 };
    private readonly TextBox diStart = new TextBox { MaxLength = 5 };
    private readonly TextBox cloudUrl = new TextBox { MaxLength = 200 };
    private readonly TextBox collectorKey = new TextBox { MaxLength = 200, UseSystemPasswordChar = true };
    private readonly ComboBox devices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label scanStatus = new Label { AutoSize = true, MaximumSize = new Size(380, 0) };
    private string importedName;
    internal Dictionary<string, object> Profile { get; private set; }

    internal ConnectionWindow(Dictionary<string, object> profile, bool cloud, string discovery, Func<List<Dictionary<string, object>>> scan, string selectedCloud)
    {
        Text = cloud ? "Atur Cloud" : "Atur koneksi";
        Font = new Font("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(575, cloud ? 260 : 400);
        MinimumSize = new Size(430, 260);
        AutoScaleMode = AutoScaleMode.Dpi;
        var footer = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
        // save has no DialogResult, so a failed check keeps the dialog open.
        var save = new Button { Text = "Simpan" }; var cancel = new Button { Text = "Batal", DialogResult = DialogResult.Cancel };
        InstallerWindow.Style(save, true, 136); InstallerWindow.Style(cancel, false, 100);
        footer.Controls.AddRange(new Control[] { save, cancel });
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(16), ColumnCount = 2 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        scroll.Controls.Add(grid); Controls.Add(scroll); Controls.Add(footer);
        if (cloud)
        {
            cloudUrl.Text = Value(profile, "cloud_url");
            // The address passed in only fills an empty field. An address already stored in the
            // profile wins.
            if (cloudUrl.Text.Length == 0 && selectedCloud != null) cloudUrl.Text = selectedCloud;
            collectorKey.Text = Value(profile, "collector_key");
            Field(grid, "Alamat Cloud", cloudUrl); Field(grid, "Kunci collector", collectorKey);
        }
        else
        {
            mac.Text = Value(profile, "mac"); port.Text = Value(profile, "port"); diStart.Text = Value(profile, "di_extension_start");
            Field(grid, "MAC gateway", mac); Field(grid, "Port Modbus", port); Field(grid, "Alamat awal DI ekstensi", diStart);
            if (discovery != null) scanStatus.Text = discovery;
            var find = new Button { Text = "Pindai USR" };
            InstallerWindow.Style(find, false, 136);
            grid.Controls.Add(find); grid.Controls.Add(devices); devices.Dock = DockStyle.Fill;
            var load = new Button { Text = "Impor profil" };
            InstallerWindow.Style(load, false, 136);
            grid.Controls.Add(load); grid.SetColumnSpan(load, 2);
            grid.Controls.Add(scanStatus); grid.SetColumnSpan(scanStatus, 2);
            find.Click += async (_, __) => {
                find.Enabled = false; devices.Items.Clear(); scanStatus.Text = "Memindai USR di jaringan lokal…";
                List<Dictionary<string, object>> found = null;
                try {
                    // The scan runs off the UI thread. A null result means the scan failed, which
                    // is different from an empty list, shown as "0 USR ditemukan".
                    found = await Task.Run(scan);
                    scanStatus.Text = found == null ? "Pemindaian USR belum berhasil. Periksa jaringan lalu pindai ulang." : found.Count + " USR ditemukan. Pilih untuk mengisi MAC.";
                } catch (InvalidOperationException error) { scanStatus.Text = error.Message; }
                // The await can resume after the dialog was closed. Stop here so controls of a
                // disposed form are not touched again.
                if (IsDisposed) return;
                find.Enabled = true;
                if (found != null) foreach (var device in found) devices.Items.Add(device["mac"] + " · " + device["ip"]);
                // Tag keeps the list in the same order as Items, so a selected index points at the
                // same device in Tag.
                devices.Tag = found;
            };
            load.Click += (_, __) => {
                using (var dialog = new OpenFileDialog { Filter = "Profil mesin PrireZo (*.json)|*.json" })
                    try { if (dialog.ShowDialog(this) == DialogResult.OK) Import(dialog.FileName); }
                    catch (Exception error) { MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            // Items were cleared when the scan started, so no index can be selected until the new
            // list and Tag are in place.
            devices.SelectedIndexChanged += (_, __) => { if (devices.SelectedIndex >= 0) mac.Text = Convert.ToString(((List<Dictionary<string, object>>)devices.Tag)[devices.SelectedIndex]["mac"]); };
        }
        AcceptButton = save; CancelButton = cancel;
        Shown += (_, __) => Setup.FitWindow(this);
        save.Click += (_, __) => {
            // The imported name is applied only after Apply succeeds. A refused field leaves
            // Profile unchanged and the dialog open.
            try { Profile = Apply(profile, cloud, mac.Text, port.Text, diStart.Text, cloudUrl.Text, collectorKey.Text); if (importedName != null) Profile["name"] = importedName; DialogResult = DialogResult.OK; }
            catch (ArgumentException error) { MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        };
    }

    /// <summary>
    /// The given profile with the edited keys of one mode. A bad field throws ArgumentException
    /// with the text to show, and nothing is changed.
    /// </summary>
    internal static Dictionary<string, object> Apply(Dictionary<string, object> profile, bool cloud, string mac, string port, string diStart, string cloudUrl, string collectorKey)
    {
        // Works on a copy, so a throw leaves the caller's dictionary as it was. Keys of the other
        // mode are carried over untouched.
        var result = new Dictionary<string, object>(profile);
        if (cloud)
        {
            // An empty address is accepted and stored empty. The collector key is only trimmed,
            // never checked.
            cloudUrl = cloudUrl.Trim();
            // The same address form that PointLabelsWindow reads for the managed-sites folder.
            if (cloudUrl.Length != 0 && !Regex.IsMatch(cloudUrl, @"\Ahttps://cloud-portal\.example/key_manager/sites/[a-f0-9]{24}/usr/stanter-api\.php\z")) throw new ArgumentException("Alamat Cloud tidak sesuai. Salin alamat dari portal Cloud PrireZo.");
            result["cloud_url"] = cloudUrl; result["collector_key"] = collectorKey.Trim();
            return result;
        }
        int modbus, start;
        // The MAC is checked first, so its message wins over a bad port. For example,
        // "9C-A5-25-A1-00-01" is stored as "9ca525a10001".
        result["mac"] = MachineProfileWindow.NormalizeMac(mac);
        // The port is stored as an int, not as the typed text. "0" and " 70000 " are both refused.
        if (!int.TryParse(port.Trim(), out modbus) || modbus < 1 || modbus > 65535) throw new ArgumentException("Port Modbus harus 1 sampai 65535.");
        // There is no upper bound. The start address is stored as an int.
        if (!int.TryParse(diStart.Trim(), out start) || start < 0) throw new ArgumentException("Alamat awal DI ekstensi harus 0 atau lebih.");
        result["port"] = modbus; result["di_extension_start"] = start;
        return result;
    }

    /// <summary>
    /// Fills the connection fields from a profile that "Profil UART" exported, read under the
    /// export's own overwrite rule (MachineProfileWindow.ReadExport). Any other file throws, and no
    /// field changes.
    /// </summary>
    internal void Import(string path)
    {
        var file = MachineProfileWindow.ReadExport(path);
        if (file == null) throw new ArgumentException("File ini bukan profil mesin PrireZo.");
        // Fields change only after ReadExport accepted the file. The name is held until Simpan, so
        // Batal drops it.
        mac.Text = Value(file, "mac"); port.Text = Value(file, "port"); diStart.Text = Value(file, "di_extension_start"); importedName = Value(file, "name");
    }

    static string Value(Dictionary<string, object> profile, string key)
    {
        object value;
        // A missing or null key shows an empty field. An int such as 502 shows as "502".
        return profile.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
    }

    static void Field(TableLayoutPanel grid, string label, TextBox input)
    {
        grid.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill });
        input.Dock = DockStyle.Fill; input.Margin = new Padding(4, 9, 4, 9); grid.Controls.Add(input);
    }
}
