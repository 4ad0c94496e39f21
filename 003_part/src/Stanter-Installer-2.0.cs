/*
 * Three Windows Forms dialogs edit JSON settings files kept in a data directory. PointLabelsWindow
 * edits local channel names and opens the other two dialogs from its buttons. It picks a per-site
 * subfolder when site.json holds a matching cloud_url. MachineProfileWindow saves a PT100 UART
 * note and exports a new machine profile that copies the port and DI extension start from
 * site.json. SpeedProfileWindow stores a channel and two scale points for a 4–20 mA speed input.
 * All three write through PointLabelsWindow.SaveJson, which writes a temporary file and then
 * replaces or moves it over the target.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

internal sealed class PointLabelsWindow : Form {
    /// <summary>
    /// Writes UTF-8 without a byte order mark to a temporary file first. It then swaps that file in
    /// with File.Replace when the target exists, or File.Move when it does not, without keeping a
    /// backup. Exceptions still reach the caller.
    /// </summary>
    internal static void SaveJson(string path, string json) {
        // The temporary file sits beside the target so the replace or move stays in one directory,
        // for example "x.json" becomes "x.json.<32 hex digits>.tmp".
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temporary, json, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally {
            // After a successful replace or move the temporary name no longer exists, so this only
            // removes a leftover from a failed write, replace or move.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal PointLabelsWindow(string dataDirectory) {
        var serializer = new JavaScriptSerializer();
        // Labels stay in the data directory unless site.json names a recognised cloud site.
        var labelsDirectory = dataDirectory; var siteFile = Path.Combine(dataDirectory, "site.json");
        if (File.Exists(siteFile)) {
            var site = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(siteFile, Encoding.UTF8));
            object cloud;
            if (site != null && site.TryGetValue("cloud_url", out cloud)) {
                // The pattern is anchored at both ends and captures exactly 24 lowercase hex
                // digits. That id becomes the folder name under managed-sites. Any other URL, or a
                // missing key, keeps dataDirectory.
                var match = Regex.Match(Convert.ToString(cloud), @"\Ahttps://cloud-portal\.example/key_manager/sites/([a-f0-9]{24})/usr/stanter-api\.php\z");
                if (match.Success) labelsDirectory = Path.Combine(dataDirectory, "managed-sites", match.Groups[1].Value);
            }
        }
        var path = Path.Combine(labelsDirectory, "point-labels.json");
        // A file whose JSON is null leaves labels null, which the row loop below checks for.
        var labels = File.Exists(path) ? serializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path, Encoding.UTF8)) : new Dictionary<string, string>();
        Text = "Nama I/O lokal"; StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10.0F); AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(590, 490); MinimumSize = new Size(440, 300);
        var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Kanal", ReadOnly = true, FillWeight = 32F, SortMode = DataGridViewColumnSortMode.NotSortable });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nama lokal (maks. 64 karakter)", MaxInputLength = 64, SortMode = DataGridViewColumnSortMode.NotSortable });
        // di and do get 2 channels each and ext and pt100 get 8 each, 20 rows in all. Keys are
        // kind plus number, so PT100 channel 3 is stored as "pt1003" and shown as "PT100 · CH3".
        foreach (var kind in new[] { "di", "do", "ext", "pt100" }) for (int channel = 1; channel <= (kind == "di" || kind == "do" ? 2 : 8); channel++) {
            var key = kind + channel; var displayKind = kind == "ext" ? "IO8000 · D" : kind == "pt100" ? "PT100 · CH" : "M100 · " + kind.ToUpperInvariant();
            // Rows.Add returns the new row index, and the row's Tag keeps the key used on save.
            // Keys in the file that match no row are not shown and are dropped at the next save.
            string value; grid.Rows[grid.Rows.Add(displayKind + channel, labels != null && labels.TryGetValue(key, out value) ? value : "")].Tag = key;
        }
        var help = new Label { Dock = DockStyle.Top, Height = 56, Padding = new Padding(12, 6, 12, 2), Text = "Nama ini tampil pada monitoring. Nama yang diatur di Cloud diprioritaskan setelah dipasangkan. D1-D8 adalah input digital." };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 51, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var save = new Button { Text = "Simpan nama", AutoSize = true }; var cancel = new Button { Text = "Batal", DialogResult = DialogResult.Cancel, AutoSize = true };
        // Both child dialogs get dataDirectory, not labelsDirectory. Constructor failures, such as
        // a missing site.json for the profile window, appear in a message box instead of escaping.
        var speed = new Button { Text = "Atur speed", AutoSize = true }; speed.Click += delegate { try { using (var window = new SpeedProfileWindow(dataDirectory)) window.ShowDialog(this); } catch (Exception error) { MessageBox.Show(this, error.Message, "Pengaturan speed"); } };
        var profile = new Button { Text = "Profil & UART", AutoSize = true }; profile.Click += delegate { try { using (var window = new MachineProfileWindow(dataDirectory)) window.ShowDialog(this); } catch (Exception error) { MessageBox.Show(this, error.Message, "Profil mesin"); } };
        // WinForms docks the last-added control first, so help and buttons take the top and bottom
        // edges and the grid, added first, fills what remains.
        CancelButton = cancel; buttons.Controls.Add(save); buttons.Controls.Add(cancel); buttons.Controls.Add(speed); buttons.Controls.Add(profile); Controls.AddRange(new Control[] { grid, buttons, help });
        save.Click += delegate {
            // EndEdit commits a cell still being edited; if it cannot, nothing is saved.
            if (!grid.EndEdit()) return;
            try {
                var output = new Dictionary<string, string>();
                foreach (DataGridViewRow row in grid.Rows) {
                    // An empty cell converts to "", so blank names are left out and clearing a
                    // name removes its key from the file.
                    var text = Convert.ToString(row.Cells[1].Value).Trim();
                    // A single invalid row throws before anything is written, so the file stays
                    // unchanged. char.IsControl rejects newlines and tabs as well.
                    if (text.Length != 0) { if (text.Length > 64 || Array.Exists(text.ToCharArray(), char.IsControl)) throw new InvalidDataException("Periksa nama kanal. Gunakan maksimal 64 karakter tanpa baris baru."); output.Add((string)row.Tag, text); }
                }
                // The managed-sites subfolder may not exist yet. Setting DialogResult closes the
                // modal dialog.
                Directory.CreateDirectory(labelsDirectory); SaveJson(path, serializer.Serialize(output)); DialogResult = DialogResult.OK;
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Nama belum tersimpan", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
    }
}

internal sealed class MachineProfileWindow : Form {
    /// <summary>
    /// Strips dashes and colons, lowercases, and requires 12 hex digits that are not all zero, with
    /// the low bit of the first octet clear. "AA-BB-CC-DD-EE-FF" becomes "aabbccddeeff" (0xaa is
    /// even, accepted), while "01:00:5e:00:00:01" is rejected because 0x01 is odd.
    /// </summary>
    internal static string NormalizeMac(string input) {
        var value = input.Trim().Replace("-", "").Replace(":", "").ToLowerInvariant();
        if (!Regex.IsMatch(value, @"\A[0-9a-f]{12}\z") || value == "000000000000" || (Convert.ToInt32(value.Substring(0, 2), 16) & 1) != 0) throw new ArgumentException("Masukkan MAC perangkat yang valid sesuai label M100.");
        return value;
    }
    /// <summary>
    /// An exported profile: the file is at most 4096 bytes and carries format "prirezo-machine-1",
    /// else null. A file that is not JSON throws from Deserialize.
    /// </summary>
    internal static Dictionary<string, object> ReadExport(string path) {
        // The length check runs before the file is read, so larger files are never parsed. The
        // caller reaches this only after File.Exists.
        object format; var file = new FileInfo(path).Length <= 4096L ? new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : null;
        return file != null && file.TryGetValue("format", out format) && object.Equals(format, "prirezo-machine-1") ? file : null;
    }
    internal MachineProfileWindow(string directory) {
        var json = new JavaScriptSerializer();
        // site.json must exist; otherwise ReadAllText throws out of the constructor.
        var site = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(directory, "site.json")));
        var path = Path.Combine(directory, "uart-profile.json");
        // The UART note is read from uart-profile.json when present, else from site.json.
        var settings = File.Exists(path) ? json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : site;
        Text = "Profil mesin dan UART"; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10F); ClientSize = new Size(525, 350);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1 };
        var uart = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top }; uart.Items.AddRange(new object[] { "Belum dikonfirmasi", "UART 1", "UART 2" });
        // Only an int 1 or 2 selects a UART, and the combo index equals the UART number. Any other
        // value or type falls back to index 0.
        object selected; uart.SelectedIndex = settings.TryGetValue("pt100_uart", out selected) && selected is int && (int)selected >= 1 && (int)selected <= 2 ? (int)selected : 0;
        var save = new Button { Text = "Simpan catatan UART", AutoSize = true };
        var name = new TextBox { Text = "Stanter 02", MaxLength = 64, Dock = DockStyle.Top };
        var mac = new TextBox { MaxLength = 17, Dock = DockStyle.Top };
        var export = new Button { Text = "Ekspor profil mesin baru", AutoSize = true };
        panel.Controls.Add(new Label { Text = "Port serial PT100 eksternal", AutoSize = true }); panel.Controls.Add(uart);
        panel.Controls.Add(new Label { Text = "Catatan ini tampil di dashboard. AI1 dan DI1/DI2 dibaca langsung dari M100. Menyimpan catatan tidak mengubah gateway.", AutoSize = true, MaximumSize = new Size(480, 0) });
        panel.Controls.Add(save); panel.Controls.Add(new Label { Text = "Nama profil baru", AutoSize = true }); panel.Controls.Add(name);
        panel.Controls.Add(new Label { Text = "MAC gateway baru", AutoSize = true }); panel.Controls.Add(mac); panel.Controls.Add(export);
        panel.Controls.Add(new Label { Text = "Impor melalui Atur koneksi pada instalasi baru. Profil memakai port Modbus dan alamat DI ekstensi yang sama.", AutoSize = true, MaximumSize = new Size(480, 0) });
        Controls.Add(panel);
        // Rewrites uart-profile.json with only pt100_uart, 0 to 2, and leaves the dialog open.
        save.Click += delegate { try { PointLabelsWindow.SaveJson(path, json.Serialize(new { pt100_uart = uart.SelectedIndex })); MessageBox.Show(this, "Catatan UART tersimpan."); } catch (Exception error) { MessageBox.Show(this, error.Message, "Catatan belum tersimpan"); } };
        export.Click += delegate {
            try {
                var displayName = name.Text.Trim();
                if (displayName.Length == 0 || Array.Exists(displayName.ToCharArray(), char.IsControl)) throw new ArgumentException("Isi nama profil mesin.");
                // Both MACs are normalised before comparing. An invalid or missing site mac
                // throws, and its message is shown below.
                var newMac = NormalizeMac(mac.Text); if (newMac == NormalizeMac(Convert.ToString(site["mac"]))) throw new ArgumentException("Gunakan MAC gateway mesin baru.");
                using (var dialog = new SaveFileDialog { Filter = "Profil mesin PrireZo (*.json)|*.json", FileName = "PrireZo-" + newMac + ".json" }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // Overwriting is allowed only when the existing file is at most 4096 bytes and
                    // already carries format "prirezo-machine-1". Any other file, including one
                    // that is not JSON and makes Deserialize throw, aborts the export.
                    if (File.Exists(dialog.FileName) && ReadExport(dialog.FileName) == null) throw new IOException("Pilih nama file baru agar file lama tetap aman.");
                    // port and di_extension_start are copied from site.json unchanged; a missing
                    // key throws KeyNotFoundException.
                    PointLabelsWindow.SaveJson(dialog.FileName, json.Serialize(new { format = "prirezo-machine-1", name = displayName, mac = newMac, port = site["port"], di_extension_start = site["di_extension_start"] }));
                    MessageBox.Show(this, "Profil siap diimpor pada instalasi baru.");
                }
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Profil belum tersimpan"); }
        };
    }
}

internal sealed class SpeedProfileWindow : Form {
    /// <summary>
    /// Commas become dots so "12,5" parses as 12.5 in any culture. Only a decimal point is allowed,
    /// so "-1" and "1.000,5" (which becomes "1.000.5") fail.
    /// </summary>
    static bool ParseSpeed(string text, out decimal value) { return decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value); }
    internal SpeedProfileWindow(string directory) {
        var serializer = new JavaScriptSerializer(); var path = Path.Combine(directory, "speed-profile.json");
        var current = File.Exists(path) ? serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8)) : new Dictionary<string, object>();
        Text = "Speed aktual dari USR-M100"; Font = new Font("Segoe UI", 10F); AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(480, 285); MinimumSize = new Size(440, 315);
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1 };
        var help = new Label { AutoSize = true, MaximumSize = new Size(425, 0), Text = "Rotary atau injektor memakai AI1 bawaan M100 (4–20 mA). Isi kedua titik skala dalam m/menit sesuai transmitter. Cocokkan dengan indikator mesin." };
        var channel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top }; channel.Items.AddRange(new object[] { "Belum dikalibrasi / nonaktif", "AI1 M100", "AI2 M100" });
        // With no file or an invalid value AI1 (index 1) is chosen. A saved 0 reopens as disabled.
        object savedChannel; channel.SelectedIndex = current != null && current.TryGetValue("channel", out savedChannel) && savedChannel is int && (int)savedChannel >= 0 && (int)savedChannel <= 2 ? (int)savedChannel : 1;
        var at4 = new TextBox { Dock = DockStyle.Top, MaxLength = 12 }; var at20 = new TextBox { Dock = DockStyle.Top, MaxLength = 12 };
        object value4, value20;
        // Shown in the current culture. A value written with a comma decimal separator still
        // parses through ParseSpeed.
        if (current != null && current.TryGetValue("speed_at_4", out value4)) at4.Text = Convert.ToString(value4, CultureInfo.CurrentCulture);
        if (current != null && current.TryGetValue("speed_at_20", out value20)) at20.Text = Convert.ToString(value20, CultureInfo.CurrentCulture);
        // toggle runs once here so the boxes start in the right state; index 0 disables both scale
        // fields.
        Action toggle = delegate { at4.Enabled = at20.Enabled = channel.SelectedIndex > 0; }; channel.SelectedIndexChanged += delegate { toggle(); }; toggle();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var save = new Button { Text = "Simpan skala", AutoSize = true }; var cancel = new Button { Text = "Batal", DialogResult = DialogResult.Cancel, AutoSize = true }; buttons.Controls.Add(save); buttons.Controls.Add(cancel); CancelButton = cancel;
        foreach (var control in new Control[] { help, channel, new Label { Text = "Speed pada 4 mA (m/menit)", AutoSize = true }, at4, new Label { Text = "Speed pada 20 mA (m/menit)", AutoSize = true }, at20, buttons }) form.Controls.Add(control);
        Controls.Add(form);
        save.Click += delegate {
            var selected = channel.SelectedIndex; decimal low = 0, high = 0;
            // Requires 0 ≤ low < high ≤ 10000, for example 0 and 120 pass while 50 and 50 fail.
            // With channel 0 no check runs and both points are saved as 0.
            if (selected > 0 && (!ParseSpeed(at4.Text, out low) || !ParseSpeed(at20.Text, out high) || low < 0 || high <= low || high > 10000)) { MessageBox.Show(this, "Isi kedua nilai skala. Nilai 20 mA harus lebih besar, maksimal 10.000 m/menit."); return; }
            try { PointLabelsWindow.SaveJson(path, serializer.Serialize(new { channel = selected, speed_at_4 = low, speed_at_20 = high })); DialogResult = DialogResult.OK; }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Skala belum tersimpan"); }
        };
    }
}
