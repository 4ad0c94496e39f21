/*
 * Reads the states of two physical digital outputs from a local HTTP service and lets the user
 * flip either one after a confirmation. It also copies a one-time browser code to the clipboard
 * and opens a speed-profile dialog. Request makes each blocking HTTP call with a token read from a
 * file in the data directory. UpdateOutputs runs those calls off the UI thread, optionally sends a
 * command first, then always re-reads the states and rebuilds the output buttons. Each button's
 * Tag holds the command that SendOutput hands back to UpdateOutputs. The shared running flag
 * blocks overlapping reads, commands and closing the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class LocalOutputWindow : Form {
    private readonly string tokenFile;
    /// <summary>
    /// A maximum height of 0 leaves the height unbounded, so long status text wraps at 450 pixels
    /// instead of being cut off.
    /// </summary>
    private readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(450, 0) };
    private readonly Button refresh = new Button { Text = "Baca ulang", AutoSize = true };
    /// <summary>
    /// The two buttons map to DO1 and DO2, and UpdateOutputs only accepts a state array of the same
    /// length.
    /// </summary>
    private readonly Button[] outputs = { new Button(), new Button() };
    /// <summary>
    /// Set only by UpdateOutputs; while it is true, refresh, SendOutput and closing the form do
    /// nothing.
    /// </summary>
    private bool running;
    internal LocalOutputWindow(string dataDirectory) {
        tokenFile = Path.Combine(dataDirectory, "local-io.token");
        Text = "Kendali lokal USR-M100";
        Font = new Font("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(530, 230);
        FlowLayoutPanel root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
        root.Controls.Add(new Label { AutoSize = true, Text = "DO1 dan DO2 fisik · Administrator Windows" });
        root.Controls.Add(status);
        FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true };
        // Buttons stay disabled until a verified read gives them a state.
        foreach (Button output in outputs) { output.Width = 140; output.Height = 38; output.Enabled = false; actions.Controls.Add(output); }
        actions.Controls.Add(refresh); root.Controls.Add(actions);
        Button grant = new Button { Text = "Salin kode browser", AutoSize = true };
        grant.Click += async delegate(object sender, EventArgs args) {
            Dictionary<string, object> result;
            grant.Enabled = false;
            try {
                result = await Task.Run(delegate {
                    // A non-null empty object makes Request send a POST with an empty JSON body to
                    // the grant endpoint.
                    return Request(new object(), true);
                });
                object value;
                string code = result.TryGetValue("code", out value) ? Convert.ToString(value) : "";
                // A missing "code" key becomes an empty string, which fails this 16-lowercase-hex
                // check and ends up in the catch's message box.
                if (!Regex.IsMatch(code, "\\A[a-f0-9]{16}\\z")) throw new IOException("Kode belum tersedia. Periksa apakah Server Center sudah diperbarui dan aktif.");
                Clipboard.SetText(code);
                // The window may have been closed while the request was pending; the code is copied
                // all the same, with no message box on a disposed window.
                if (!IsDisposed) MessageBox.Show(this, "Kode disalin. Tempel ke konfirmasi DO di browser localhost dalam 2 menit. Kode berlaku untuk satu perintah.", "Izin browser localhost", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception error) { if (!IsDisposed) MessageBox.Show(this, error.Message, "Kode browser belum tersedia"); }
            finally { if (!IsDisposed) grant.Enabled = true; }
        };
        root.Controls.Add(grant);
        Button profile = new Button { Text = "AI1 · Skala rotary / injektor", AutoSize = true };
        profile.Click += delegate { using (SpeedProfileWindow window = new SpeedProfileWindow(dataDirectory)) window.ShowDialog(this); }; root.Controls.Add(profile);
        // The first read starts when the window is shown, not in the constructor, so the controls
        // exist on screen before results arrive.
        Controls.Add(root); refresh.Click += async delegate { await UpdateOutputs(); }; Shown += async delegate { await UpdateOutputs(); };
        // Closing is cancelled while a request is pending, because the awaited continuation still
        // writes to these controls.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running) e.Cancel = true; };
    }
    private Dictionary<string, object> Request(object body = null, bool grant = false) {
        // The token is re-read on every call, so replacing the file takes effect without reopening
        // the window; a missing file throws here and is caught by the caller.
        string token = File.ReadAllText(tokenFile, Encoding.ASCII).Trim();
        if (!Regex.IsMatch(token, "\\A[A-Za-z0-9_-]{43}\\z")) throw new IOException("Izin kendali lokal belum tersedia.");
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        // The grant flag switches both the origin and the path.
        string origin = grant ? "http://127.0.0.1:8770" : "http://127.0.0.1:8768", path = grant ? "/usr/stanter-local-relay?action=grant" : "/api/local-io";
        // No proxy, no followed redirects and 18-second timeouts keep the call on the loopback
        // address.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(origin + path); request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = 18000; request.ReadWriteTimeout = 18000; request.Headers["X-TexSync-Local-IO"] = token;
        if (body != null) {
            // Origin is sent only with POST bodies and equals the target origin.
            byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(body)); request.Method = "POST"; request.ContentType = "application/json"; request.Headers["Origin"] = origin; request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        // HTTP error statuses still carry a response, so the server's JSON (for example its
        // "message") is parsed. Only failures with no response at all, such as a refused
        // connection or a timeout, are rethrown.
        WebResponse response; try { response = request.GetResponse(); } catch (WebException error) { if (error.Response == null) throw; response = error.Response; }
        using (response) using (StreamReader reader = new StreamReader(response.GetResponseStream())) return serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
    }
    // Membaca status M100 tanpa memalsukan hasil; pengguna harus membaca ulang bila Server Center belum aktif.
    private async Task UpdateOutputs(object command = null) {
        if (running) return; running = true; refresh.Enabled = false;
        foreach (Button button in outputs) { button.Enabled = false; button.Text = "Menunggu…"; }
        status.Text = "Membaca M100 di laptop ini…";
        string result = "";
        try {
            if (command != null) {
                Dictionary<string, object> response = await Task.Run(delegate { return Request(command); });
                // The command's message is kept as the first status line, above the fresh read's
                // result.
                object message; result = (response.TryGetValue("message", out message) ? Convert.ToString(message) : "Hasil belum terkonfirmasi.") + "\n";
            }
            // The state is always read again after a command, so the buttons show what the device
            // reports rather than what was requested.
            Dictionary<string, object> values = await Task.Run(delegate { return Request(); });
            string host = Convert.ToString(values["host"]);
            bool?[] states = new JavaScriptSerializer().ConvertToType<bool?[]>(values["do"]);
            // Equals requires a boxed boolean true, so a missing or non-boolean "ready" disables
            // both buttons. Example: ready true with do [true, null] gives "DO1 ON → OFF" enabled
            // and "DO2 —" disabled.
            bool ready = Equals(values["ready"], true) && states.Length == outputs.Length;
            status.Text = result + (ready ? "M100 " + host + " · status terverifikasi" : "Menunggu status DO segar dari M100.");
            for (int index = 0; index < outputs.Length; index++) {
                bool? state = ready ? states[index] : null; Button button = outputs[index];
                button.Text = "DO" + (index + 1) + (state == null ? " —" : state.Value ? " ON → OFF" : " OFF → ON");
                button.Enabled = state != null;
                // For DO1 currently ON, the Tag becomes {output = 0, value = false, confirmValue =
                // true, link = the read's link}, which Request serializes as the POST body.
                button.Tag = state == null ? null : new { output = index, value = !state.Value, confirmValue = state.Value, link = values["link"] };
                // Removing before adding leaves exactly one handler, however many refreshes have
                // run.
                button.Click -= SendOutput; button.Click += SendOutput;
            }
        } catch (Exception) { status.Text = result + "Belum terkonfirmasi. Pastikan Server Center aktif dan baca ulang sebelum mengirim perintah."; }
        finally { running = false; refresh.Enabled = true; }
    }
    private async void SendOutput(object sender, EventArgs args) {
        // Clicks are ignored while a request runs or when the last read gave this output no state.
        Button button = (Button)sender; if (running || button.Tag == null) return;
        // Button2 makes "No" the default answer, so pressing Enter does not switch a physical
        // output.
        if (MessageBox.Show(this, "Pastikan area dan mesin aman sebelum menjalankan " + button.Text + ".", "Konfirmasi DO fisik", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        await UpdateOutputs(button.Tag);
    }
}
