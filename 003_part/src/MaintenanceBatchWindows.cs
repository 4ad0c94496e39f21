using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

/// <summary>
/// A modal menu of maintenance actions. Each action button stores its key in SelectedAction and
/// closes the form with OK. The close button, Escape or the window's close box ends it with Cancel,
/// so the caller should read SelectedAction only after an OK result.
/// </summary>
internal sealed class MaintenanceWindow : Form
{
    /// <summary>
    /// Stays null unless an action button was clicked. A later click overwrites it, but the first
    /// click already closes the dialog.
    /// </summary>
    internal string SelectedAction { get; private set; }

    internal MaintenanceWindow(string dataDirectory)
    {
        Text = "Pemeliharaan TexSync";
        Font = new Font("Segoe UI", 10f);
        BackColor = Color.FromArgb(242, 247, 250);
        ForeColor = Color.FromArgb(31, 66, 84);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(572, 445);
        MinimumSize = new Size(440, 260);
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimizeBox = false;

        // The fill panel is added before the bottom footer so that the footer claims its strip
        // first and the scroll area gets only the space left above it.
        var scroll = new Panel { Name = "maintenance-scroll", Dock = DockStyle.Fill, AutoScroll = true };
        Controls.Add(scroll);
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White, Padding = new Padding(18, 9, 18, 9) };
        var close = new Button { Text = "Tutup", DialogResult = DialogResult.Cancel };
        InstallerWindow.Style(close, false, 112);
        close.Dock = DockStyle.Right;
        footer.Controls.Add(close);
        Controls.Add(footer);
        CancelButton = close;
        // The grid has a fixed height rather than AutoSize. Its rows add up to 500 px, plus 26 px
        // of vertical padding, which fits inside 528. If rows are added, this height and the
        // RowCount must grow with them.
        var grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 528, Padding = new Padding(20, 16, 12, 10), ColumnCount = 2, RowCount = 12 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Each height belongs to a row index used below: 41 for the title, 53 for the two-line
        // location, 25 for section headings and 51 for button rows.
        foreach (int height in new[] { 41, 53, 25, 51, 25, 51, 25, 51, 51, 25, 51, 51 })
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        scroll.Controls.Add(grid);
        // The footer takes 58 px, so the default 445 px client leaves 387 px for the scroll panel.
        // That is less than 528, so a vertical scrollbar appears at the default size.
        scroll.AutoScrollMinSize = new Size(0, grid.Height);
        AddHeading(grid, "Kelola server dan data", 0, 18);
        AddHeading(grid, "Lokasi aktif" + "\n" + dataDirectory, 1, 10);
        AddHeading(grid, "SERVER", 2, 10);
        AddAction(grid, "Start", "Mulai server", 0, 3, true);
        AddAction(grid, "Stop", "Hentikan server", 1, 3);
        AddHeading(grid, "PEMERIKSAAN", 4, 10);
        AddAction(grid, "CheckServer", "Cek server", 0, 5);
        AddAction(grid, "CheckDatabase", "Cek database", 1, 5);
        AddHeading(grid, "PENYIMPANAN", 6, 10);
        AddAction(grid, "MoveData", "Pindahkan data", 0, 7);
        AddAction(grid, "Clean", "Bersihkan file sementara", 1, 7);
        AddAction(grid, "Storage", "Cek kapasitas", 0, 8);
        AddAction(grid, "CleanHistory", "Pangkas histori suhu", 1, 8);
        AddHeading(grid, "OPERASIONAL", 9, 10);
        AddAction(grid, "ConfigureBatch", "Atur batch lokal", 0, 10);
        AddAction(grid, "PointLabels", "Nama I/O lokal", 1, 10);
        AddAction(grid, "LocalIO", "Kendali DO1 / DO2", 0, 11);
        AddAction(grid, "Uninstall", "Lepas aplikasi", 1, 11);
        // Runs on Shown, once the form has a handle and its first layout.
        Shown += (_, __) => Setup.FitWindow(this);
    }

    /// <summary>
    /// Every heading spans both columns. Only row 1, the active location, is drawn in a regular
    /// rather than a bold font.
    /// </summary>
    static void AddHeading(TableLayoutPanel grid, string text, int row, int size) {
        var label = new Label { Text = text, Font = new Font("Segoe UI", size, row == 1 ? FontStyle.Regular : FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
        grid.Controls.Add(label, 0, row);
        grid.SetColumnSpan(label, 2);
    }
    /// <summary>
    /// This is an instance method because its click handler writes this form's SelectedAction and
    /// DialogResult. Setting DialogResult on a modal form closes it.
    /// </summary>
    void AddAction(TableLayoutPanel grid, string action, string text, int column, int row, bool primary = false) {
        var button = new Button { Name = "maintenance-" + action, Text = text };
        InstallerWindow.Style(button, primary, 150);
        InstallerWindow.AddButton(grid, button, column, row);
        button.Click += (_, __) => { SelectedAction = action; DialogResult = DialogResult.OK; };
    }
}

/// <summary>
/// Collects an operator account and optional LAN settings. On a valid save, it packs them into the
/// JSON string Settings and closes with OK.
/// </summary>
internal sealed class BatchSetupWindow : Form
{
    private readonly TextBox name = new TextBox { MaxLength = 32 };
    private readonly TextBox password = new TextBox { UseSystemPasswordChar = true, MaxLength = 128 };
    /// <summary>
    /// Fifteen characters is the length of the longest dotted IPv4 address, 255.255.255.255.
    /// </summary>
    private readonly TextBox address = new TextBox { MaxLength = 15 };
    /// <summary>
    /// The cert and key boxes are read-only. The only way to fill them is the browse button, which
    /// puts in the chosen file's path, not its contents.
    /// </summary>
    private readonly TextBox cert = new TextBox { ReadOnly = true };
    private readonly TextBox key = new TextBox { ReadOnly = true };
    internal string Settings { get; private set; }

    internal BatchSetupWindow()
    {
        Text = "Atur batch lokal";
        Font = new Font("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(575, 460);
        MinimumSize = new Size(430, 260);
        AutoScaleMode = AutoScaleMode.Dpi;
        var footer = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
        var save = new Button { Text = "Simpan akun" }; var cancel = new Button { Text = "Batal", DialogResult = DialogResult.Cancel };
        InstallerWindow.Style(save, true, 136); InstallerWindow.Style(cancel, false, 100);
        footer.Controls.AddRange(new Control[] { save, cancel });
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        // AutoSize lets the grid grow with its wrapped headings, and the scroll panel scrolls once
        // the grid is taller than the panel.
        var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(16), ColumnCount = 3 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86));
        scroll.Controls.Add(grid); Controls.Add(scroll); Controls.Add(footer);
        Heading(grid, "Akun operator untuk batch di PC Stanter", 0);
        Field(grid, "Nama akun", name, 1); Field(grid, "Kata sandi (min. 12)", password, 2);
        Heading(grid, "Akses dari perangkat LAN (opsional untuk IT)", 3);
        Field(grid, "IP PC Stanter", address, 4); Field(grid, "Sertifikat PEM", cert, 5, true); Field(grid, "Kunci sertifikat PEM", key, 6, true);
        Heading(grid, "Kosongkan bagian LAN jika operator hanya memakai PC Stanter. Untuk LAN, gunakan sertifikat sesuai IP yang dipercaya perangkat operator.", 7);
        AcceptButton = save; CancelButton = cancel;
        Shown += (_, __) => Setup.FitWindow(this);
        save.Click += (_, __) => {
            if (name.Text.Trim().Length < 3 || password.Text.Length < 12 || ((address.TextLength > 0) && (cert.TextLength == 0 || key.TextLength == 0)) || (address.TextLength == 0 && (cert.TextLength > 0 || key.TextLength > 0)))
                { MessageBox.Show(this, "Isi nama dan kata sandi operator. Untuk LAN, isi IP dan kedua berkas PEM.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The name and host are stored trimmed and the password untrimmed. The cert and key
            // are stored as file paths, and empty LAN fields become empty strings.
            Settings = Setup.Json.Serialize(new Dictionary<string,string>{{ "name", name.Text.Trim() },{ "password", password.Text },{ "host", address.Text.Trim() },{ "cert", cert.Text },{ "key", key.Text }});
            DialogResult = DialogResult.OK;
        };
    }
    static void Heading(TableLayoutPanel grid, string text, int row) {
        // With AutoSize and a 380 px maximum width, long heading text wraps onto more lines and
        // the row grows to fit.
        var label = new Label { Text = text, Dock = DockStyle.Fill, AutoSize = true, MaximumSize = new Size(380, 0), Margin = new Padding(3, 10, 3, 8) };
        grid.Controls.Add(label, 0, row); grid.SetColumnSpan(label, 3);
    }
    static void Field(TableLayoutPanel grid, string label, TextBox input, int row, bool choose = false) {
        grid.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill }, 0, row);
        input.Dock = DockStyle.Fill; input.Margin = new Padding(4, 9, 4, 9); grid.Controls.Add(input, 1, row);
        // Plain fields span the input and button columns. Fields that can be chosen get a browse
        // button in the third column.
        if (!choose) { grid.SetColumnSpan(input, 2); return; }
        var browse = new Button { Text = "Pilih…", Dock = DockStyle.Fill }; grid.Controls.Add(browse, 2, row);
        // Cancelling the dialog leaves the existing text unchanged. The using block disposes the
        // dialog after each use.
        browse.Click += (_, __) => { using (var dialog = new OpenFileDialog { Filter = "Berkas PEM|*.pem|Semua berkas|*.*" }) if (dialog.ShowDialog() == DialogResult.OK) input.Text = dialog.FileName; };
    }
}
