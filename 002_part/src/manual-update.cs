/*
 * Checks a remote JSON index for a newer signed release, downloads the installer, verifies it and
 * runs it, from either a console auto-update mode or a small Windows Forms window.
 * UpdateRelease.Check fetches the index through Fetch and hands it to Parse, which validates the
 * fields and checks an RSA signature over them using a public key embedded as a manifest resource.
 * Download then fetches exactly the signed byte count, and Verify compares the size and the
 * SHA-256 hash. Main dispatches on its arguments to the auto mode, a fixture check, a labels
 * dialog or the update window. The window's install button relaunches this program elevated with
 * --install and the version; that copy rechecks the index, requires the same version and calls
 * Install.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed class UpdateRelease
{
    // PRIREZO_UPDATE_ORIGIN points the updater at another server, such as the stand-in in stubs/.
    internal static readonly string Origin = Environment.GetEnvironmentVariable("PRIREZO_UPDATE_ORIGIN") ?? "https://downloads.example/usr/downloads/";
    /// <summary>
    /// Upper bound on the installer size, enforced both in the index and during the download; 100 *
    /// 1024 * 1024 is 104,857,600 bytes.
    /// </summary>
    const int MaxInstallerBytes = 100 * 1024 * 1024;
    /// <summary>
    /// Caps both the JSON length the serializer accepts and the number of bytes Fetch reads for the
    /// index.
    /// </summary>
    const int MaxIndexBytes = 8192;
    /// <summary>
    /// Shape the serializer maps the index onto; the lowercase property names match the JSON keys.
    /// </summary>
    private sealed class Index
    {
        public string version { get; set; }
        public int bytes { get; set; }
        public string sha256 { get; set; }
        public string signature { get; set; }
    }
    /// <summary>
    /// Validated version string, used in the download URL, in messages and as the --install
    /// argument; Version holds the parsed form used for comparisons.
    /// </summary>
    internal string VersionText;
    internal Version Version;
    /// <summary>
    /// Signed installer size and lowercase hex SHA-256, both of which Verify requires.
    /// </summary>
    internal int Bytes;
    internal string Hash;

    internal static UpdateRelease Parse(string json)
    {
        var serializer = new JavaScriptSerializer { MaxJsonLength = MaxIndexBytes };
        var meta = serializer.Deserialize<Index>(json);
        // Rejects bad input before any signature work. The version must be three dot-separated
        // numbers of up to five digits each, without leading zeros: 1.20.3 passes, while 01.2.3
        // and 1.2 fail. The size must lie between 1024 and the installer cap, the hash must be
        // exactly 64 lowercase hex digits, and a signature must be present.
        if (meta == null || meta.version == null || !Regex.IsMatch(meta.version, @"\A(0|[1-9][0-9]{0,4})(\.(0|[1-9][0-9]{0,4})){2}\z")
            || meta.bytes < 1024 || meta.bytes > MaxInstallerBytes
            || meta.sha256 == null || !Regex.IsMatch(meta.sha256, @"\A[0-9a-f]{64}\z")
            || meta.signature == null) throw new InvalidDataException("Informasi pembaruan tidak valid.");
        // The signed text joins a fixed prefix with the version, the invariant-culture size and
        // the hash, each followed by a newline. Changing any field therefore breaks the signature,
        // and the order and separators must match what the signer produced.
        string signed = "prirezo-stanter-windows-x64-v1\n" + meta.version + "\n" +
            meta.bytes.ToString(CultureInfo.InvariantCulture) + "\n" + meta.sha256 + "\n";
        using (var rsa = new RSACryptoServiceProvider())
        using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("PrireZo.Update.PublicKey")))
        {
            // Keeps the imported public key out of the persistent key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(reader.ReadToEnd());
            // Verifies an RSA signature with SHA-256 over the UTF-8 bytes. A malformed base64
            // signature throws FormatException from FromBase64String rather than this
            // InvalidDataException.
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(meta.signature)))
                throw new InvalidDataException("Tanda tangan pembaruan tidak valid.");
        }
        return new UpdateRelease { VersionText = meta.version, Version = new Version(meta.version), Bytes = meta.bytes, Hash = meta.sha256 };
    }

    internal static UpdateRelease Check()
    {
        // The tick-count query value makes each check URL distinct, which, together with the
        // no-cache policy in Fetch, prevents a cached index from being reused.
        string url = Origin + "stanter-update.json?check=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        using (MemoryStream ms = new MemoryStream())
        {
            Fetch(url, ms, MaxIndexBytes, false);
            return Parse(Encoding.UTF8.GetString(ms.ToArray()));
        }
    }
    internal void Download(Stream target)
    {
        // exact is true, so Fetch demands exactly Bytes bytes; the version query makes the URL
        // differ for each release.
        Fetch(Origin + "PrireZo-Stanter-Setup.exe?v=" + VersionText, target, Bytes, true);
        // Rewinds so that Verify hashes from the first byte; the target stream must therefore be
        // readable and seekable.
        target.Position = 0;
        Verify(target);
    }
    internal void Verify(Stream source)
    {
        // Checks the length first, so a wrong-sized file fails without being hashed. The hash is
        // computed from the stream's current position, so callers rewind or pass a freshly opened
        // stream.
        if (source.Length != Bytes) throw new InvalidDataException("Ukuran installer berbeda dari rilis resmi.");
        using (SHA256 sha = SHA256.Create())
        {
            // BitConverter produces uppercase pairs such as "AB-01"; removing the dashes and
            // lowercasing yields the same 64-character form that Parse enforced.
            string actual = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "").ToLowerInvariant();
            if (!string.Equals(actual, Hash, StringComparison.Ordinal)) throw new InvalidDataException("Isi installer berbeda dari rilis resmi.");
        }
    }
    static void Fetch(string url, Stream target, int limit, bool exact)
    {
        // Sets the process-wide protocol to TLS 1.2 only, before each request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(url);
        // Redirects are not followed, so a 3xx reply reaches the status check below and is
        // rejected there; other error statuses throw WebException from GetResponse.
        request.AllowAutoRedirect = false;
        request.Timeout = 12000;
        request.ReadWriteTimeout = 12000;
        request.UserAgent = "PrireZo-Stanter-Updater";
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        using (WebResponse response = request.GetResponse())
        using (Stream source = response.GetResponseStream())
        {
            // A declared length above the limit fails immediately. For exact downloads, any
            // declared length other than -1 (unknown) must equal the limit. For example, with
            // Bytes at 5000, a Content-Length of 4999 fails here, while a missing length passes on
            // to the loop.
            if (((HttpWebResponse)response).StatusCode != HttpStatusCode.OK
                || response.ContentLength > limit || (exact && response.ContentLength >= 0 && response.ContentLength != limit))
                throw new InvalidDataException("Server belum menyediakan paket yang sesuai.");
            byte[] buffer = new byte[65536];
            int n, total = 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // The running total is checked before writing, so at most limit bytes ever reach
            // target. The loop also aborts after five minutes overall, in addition to the
            // 12-second per-read timeout.
            while ((n = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                total += n;
                if (total > limit || stopwatch.Elapsed.TotalMinutes > 5) throw new InvalidDataException("Unduhan pembaruan melewati batas.");
                target.Write(buffer, 0, n);
            }
            // For exact fetches a short body fails here; an overlong body was already stopped
            // inside the loop.
            if (exact && total != limit) throw new InvalidDataException("Unduhan installer belum lengkap.");
        }
    }
}

/// <summary>
/// Entry point and install steps. The machine-wide folder under CommonApplicationData supplies the
/// installed version for automatic runs, while this executable's own folder supplies it for window
/// runs.
/// </summary>
internal static class UpdateProgram
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool MoveFileEx(string existingFile, string newFile, int flags);
    internal static Version MachineVersion()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrireZoStanter");
        string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrireZoStanter01");
        // Falls back to the older folder name only when the newer root lacks an App folder and the
        // older one exists. A missing or malformed version.txt throws.
        if (!Directory.Exists(Path.Combine(root, "App")) && Directory.Exists(old)) root = old;
        return new Version(File.ReadAllText(Path.Combine(root, @"App\version.txt")).Trim());
    }
    /// <summary>
    /// Version read from version.txt beside this executable, reread on every access.
    /// </summary>
    static Version Current
    {
        get { return new Version(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"version.txt")).Trim()); }
    }
    [STAThread]
    static int Main(string[] args)
    {
        // --auto writes only to the console and returns 0 when already up to date or after a
        // successful install, and 1 on any failure.
        if (args.Length == 1 && args[0] == "--auto")
        {
            try
            {
                Version installed = MachineVersion();
                UpdateRelease release = UpdateRelease.Check();
                if (release.Version <= installed)
                {
                    Console.WriteLine("Versi terpasang v" + installed + "; rilis resmi v" + release.VersionText + ". Pembaruan tidak diperlukan.");
                    return 0;
                }
                Install(release, true);
                Console.WriteLine("Pembaruan otomatis selesai ke v" + release.VersionText + ".");
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }
        // args[1] is the index JSON and args[2] the installer; the exit code is 0 only when the
        // signature, size and hash all match.
        if (args.Length == 3 && args[0] == "--verify-fixture")
        {
            try
            {
                UpdateRelease release = UpdateRelease.Parse(File.ReadAllText(args[1], Encoding.UTF8));
                using (FileStream package = File.OpenRead(args[2])) release.Verify(package);
                return 0;
            }
            catch { return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            if (args.Length == 1 && args[0] == "--point-labels")
            {
                // A non-administrator relaunches itself elevated with the same argument and exits.
                // If elevation fails, Process.Start throws and the catch below shows the message.
                bool administrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                if (!administrator)
                {
                    ProcessStartInfo start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, args[0]);
                    start.UseShellExecute = true;
                    start.Verb = "runas";
                    using (Process.Start(start)) { }
                    return 0;
                }
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrireZoStanter");
                string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrireZoStanter01");
                if (!Directory.Exists(Path.Combine(root, "App")) && Directory.Exists(old)) root = old;
                string pointer = Path.Combine(root, "Data.location");
                // Data.location, when present, holds the path of the data root; otherwise Data
                // under the chosen root is used.
                string dataRoot = File.Exists(pointer)
                    ? Path.GetFullPath(File.ReadAllText(pointer, Encoding.UTF8).Trim())
                    : Path.Combine(root, "Data");
                if (!File.Exists(Path.Combine(dataRoot, "site.json"))) throw new IOException("Profil PrireZo belum tersedia.");
                using (PointLabelsWindow window = new PointLabelsWindow(dataRoot)) window.ShowDialog();
                return 0;
            }
            bool installing = args.Length == 2 && args[0] == "--install";
            // Any other arguments return 2 without opening a window.
            if (args.Length != 0 && !installing) return 2;
            Application.Run(new UpdateWindow(Current, installing ? args[1] : null));
        }
        catch (Exception error)
        {
            MessageBox.Show("Pembaruan belum dapat dibuka. " + error.Message, "PrireZo Stanter", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
        return 0;
    }
    internal static void StartElevated(UpdateRelease release)
    {
        // The elevated copy receives only the version text, so it refetches and revalidates the
        // index itself.
        Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--install " + release.VersionText) { UseShellExecute = true, Verb = "runas" });
    }
    internal static void Install(UpdateRelease release, bool automatic = false, string localPackage = null)
    {
        bool administrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        if (!administrator) throw new InvalidOperationException("Pemasangan pembaruan memerlukan izin Administrator Windows.");
        // Automatic mode compares against the machine install's version and the window against
        // this program's own; equal or older releases are refused.
        if (release.Version <= (automatic ? MachineVersion() : Current)) throw new InvalidOperationException("Versi ini sudah terpasang atau lebih lama.");
        string directory = Path.Combine(Path.GetTempPath(), "PrireZoUpdate-" + Guid.NewGuid().ToString("N"));
        DirectorySecurity security = new DirectorySecurity();
        // Drops inherited permissions and grants full control only to Administrators and
        // LocalSystem, so other accounts get no access to the folder or to the installer written
        // into it.
        security.SetAccessRuleProtection(true, false);
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        Directory.CreateDirectory(directory, security);
        string setup = Path.Combine(directory, "PrireZo-Stanter-Setup.exe");
        bool started = false;
        try
        {
            // CreateNew fails if the file already exists. A local package is verified before it is
            // copied, then rewound for the copy.
            using (var output = new FileStream(setup, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                if (localPackage == null) release.Download(output);
                else using (FileStream source = File.OpenRead(localPackage)) { release.Verify(source); source.Position = 0; source.CopyTo(output); }
                // Flush(true) pushes the bytes to disk before the file is reopened.
                output.Flush(true);
            }
            // Reopened with read sharing only, so no writer can open the file while it is verified
            // again and launched.
            using (FileStream locked = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                release.Verify(locked);
                string arguments = automatic ? "--update-quiet " + release.VersionText : "--update";
                bool redirect = localPackage != null;
                using (Process process = Process.Start(new ProcessStartInfo(setup, arguments)
                {
                    UseShellExecute = false, CreateNoWindow = automatic,
                    RedirectStandardOutput = redirect, RedirectStandardError = redirect
                }))
                {
                    // Process.Start can return null; started decides both the error below and the
                    // cleanup in finally.
                    started = process != null;
                    if (started && automatic)
                    {
                        // Output is read asynchronously before WaitForExit, so a full pipe buffer
                        // cannot stall the installer.
                        Task<string> stdout = redirect ? process.StandardOutput.ReadToEndAsync() : null;
                        Task<string> stderr = redirect ? process.StandardError.ReadToEndAsync() : null;
                        process.WaitForExit();
                        // Success needs both a zero exit code and the machine's version.txt now
                        // matching the release. On failure, only the last 900 characters of any
                        // captured output are kept.
                        if (process.ExitCode != 0 || MachineVersion() != release.Version)
                        {
                            string details = redirect ? (stdout.Result + Environment.NewLine + stderr.Result).Trim() : "";
                            if (details.Length > 900) details = details.Substring(details.Length - 900);
                            throw new IOException("Pembaruan belum selesai. Periksa hasil pemulihan PrireZo." + (details.Length > 0 ? Environment.NewLine + Environment.NewLine + details : ""));
                        }
                    }
                }
            }
            if (!started) throw new IOException("Installer belum dapat dibuka.");
            // An interactive install leaves the installer running, so the finally block skips
            // deleting it; both paths are instead handed to MoveFileEx without a new name.
            if (!automatic) { MoveFileEx(setup, null, 4); MoveFileEx(directory, null, 4); }
        }
        finally
        {
            // Files are removed when nothing was launched, or after an automatic run has waited
            // for the installer; Directory.Delete expects the folder to hold only the setup file.
            if (!started || automatic) { File.Delete(setup); Directory.Delete(directory); }
        }
    }
}

/// <summary>
/// Shows the installed version, runs checks in the background and offers installation; when
/// installVersion is set, it downloads and installs that exact version instead.
/// </summary>
internal sealed class UpdateWindow : Form
{
    private readonly Version installed;
    private readonly string installVersion;
    private readonly Label status = new Label();
    private readonly Button primary = new Button();
    /// <summary>
    /// available is non-null only while a newer release is being offered; busy blocks closing the
    /// window during a check.
    /// </summary>
    private UpdateRelease available;
    private bool busy;

    internal UpdateWindow(Version version, string installVersion)
    {
        installed = version;
        this.installVersion = installVersion;
        Text = "Pembaruan PrireZo Stanter";
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Font = new Font("Segoe UI", 10);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(455, 240);
        MinimumSize = new Size(360, 260);
        AutoScaleMode = AutoScaleMode.Dpi;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 4, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(layout);
        layout.Controls.Add(new Label { Text = "Pembaruan PrireZo Stanter", Font = new Font("Segoe UI", 16, FontStyle.Bold), Dock = DockStyle.Fill }, 0, 0);
        layout.Controls.Add(new Label { Text = "Versi terpasang " + installed, Dock = DockStyle.Fill }, 0, 1);
        status.Dock = DockStyle.Fill;
        layout.Controls.Add(status, 0, 2);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        Button close = new Button { Text = "Tutup", Width = 82, Height = 36 };
        close.Click += (s, e) => Close();
        primary.Text = "Periksa lagi"; primary.Width = 166; primary.Height = 36;
        primary.Click += (s, e) =>
        {
            // In install mode, or when nothing is offered, the button reruns Check; otherwise it
            // starts the elevated copy and closes this window.
            if (available == null || installVersion != null) Check();
            else
            {
                try { UpdateProgram.StartElevated(available); Close(); }
                catch (Win32Exception error) { status.Text = error.NativeErrorCode == 1223 ? "Pemasangan dibatalkan." : "Pemasangan belum dapat dibuka."; }
            }
        };
        buttons.Controls.AddRange(new Control[] { close, primary });
        layout.Controls.Add(buttons, 0, 3);
        FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        Shown += (s, e) => Check();
    }
    private void Check()
    {
        busy = true; primary.Enabled = false;
        status.Text = installVersion == null ? "Memeriksa pembaruan dari server PrireZo…" : "Mengunduh dan memeriksa installer…";
        // Network and install work run on a BackgroundWorker. RunWorkerCompleted runs back on the
        // UI thread, where the controls are updated.
        var worker = new BackgroundWorker();
        worker.DoWork += delegate(object sender, DoWorkEventArgs e)
        {
            UpdateRelease release = UpdateRelease.Check();
            if (installVersion != null)
            {
                // The elevated run refuses to install if the server now lists a different version
                // from the one that was accepted.
                if (!string.Equals(release.VersionText, installVersion, StringComparison.Ordinal))
                    throw new InvalidDataException("Versi rilis berubah. Periksa ulang dari menu pembaruan.");
                UpdateProgram.Install(release);
            }
            e.Result = release;
        };
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
        {
            busy = false; primary.Enabled = true;
            worker.Dispose();
            if (e.Error != null)
            {
                available = null;
                WebException web = e.Error as WebException;
                // A WebException from an error status carries the response, which is disposed
                // here; a 404 gets its own message.
                HttpWebResponse response = web == null ? null : web.Response as HttpWebResponse;
                using (response)
                status.Text = response != null && response.StatusCode == HttpStatusCode.NotFound
                    ? "Daftar pembaruan belum tersedia di server PrireZo."
                    : (web != null ? "Server pembaruan tidak dapat dihubungi. Coba lagi nanti." : "Pembaruan tidak dipasang. " + e.Error.Message);
                primary.Text = "Periksa lagi";
                return;
            }
            // In install mode, a successful install simply closes the window.
            if (installVersion != null)
            {
                Close();
                return;
            }
            available = (UpdateRelease)e.Result;
            if (available.Version <= installed)
            {
                available = null;
                primary.Text = "Periksa lagi";
                status.Text = "PrireZo sudah memakai versi terbaru.";
                return;
            }
            primary.Text = "Pasang " + available.VersionText;
            status.Text = "Versi " + available.VersionText + " tersedia. Server akan berhenti sebentar saat pembaruan.";
        };
        worker.RunWorkerAsync();
    }
}
