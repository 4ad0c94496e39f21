/*
 * Tests the updater assembly: UpdateWindow's status texts, the --auto, --verify-fixture and other
 * command lines of the built manual-update.exe, UpdateRelease parsing and downloading, and three
 * settings windows that save JSON files. Serve starts a Server on the address and path that
 * Machine puts in PRIREZO_UPDATE_ORIGIN, answering only the release index and the installer. Index
 * signs, with RSA and SHA-256, a four-line text of a fixed tag, version, size and hash, then
 * serves those fields beside the signature. Its optional arguments change one signed or served
 * field, giving forged or malformed releases. The package bytes are the payload's runtime
 * python.exe under Machine.Work.
 */
extern alias updater;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using MachineProfileWindow = updater::MachineProfileWindow;
using PointLabelsWindow = updater::PointLabelsWindow;
using SpeedProfileWindow = updater::SpeedProfileWindow;
using UpdateRelease = updater::UpdateRelease;
using UpdateWindow = updater::UpdateWindow;

[Collection("machine")]
public class UpdaterTests
{
    static readonly string Program = Machine.Built("002_part", "manual-update.exe");
    readonly Machine machine;
    readonly byte[] package;
    /// <summary>
    /// Read again for every test instance, since VerifyFixtureAcceptsOnlyTheSignedPair flips a byte
    /// in this array.
    /// </summary>
    public UpdaterTests(Machine machine) { this.machine = machine; package = File.ReadAllBytes(Path.Combine(machine.Work, "runtime", "python.exe")); }

    /// <summary>A release index signed with the stand-in key over the given (or other) fields.</summary>
    static string Index(string version, byte[] package, string signedVersion = null, int? bytes = null, string hash = null)
    {
        // bytes and hash replace both the signed and the served value, so the pair stays
        // consistent; signedVersion changes only the signed text, e.g. Index("1.9.0", p, "1.9.1")
        // serves 1.9.0 but signs 1.9.1, and the signature no longer matches.
        int size = bytes ?? package.Length;
        string sha = hash ?? BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "").ToLowerInvariant();
        string signed = "prirezo-stanter-windows-x64-v1\n" + (signedVersion ?? version) + "\n" + size + "\n" + sha + "\n";
        using (var rsa = new RSACryptoServiceProvider()) {
            // Keeps the imported key out of the machine's key container once the provider is
            // disposed.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(File.ReadAllText(Path.Combine(Machine.Repo, "stubs", "update-signing-key.xml")));
            string signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(signed), SHA256.Create()));
            return new JavaScriptSerializer().Serialize(new { version, bytes = size, sha256 = sha, signature });
        }
    }

    static Server Serve(string index, byte[] package)
    {
        // A null index makes the Server answer 404, as does any path other than the two listed.
        return new Server("http://127.0.0.1:8771/", path => path == "/usr/downloads/stanter-update.json" ? (index == null ? null : Encoding.UTF8.GetBytes(index))
            : path == "/usr/downloads/PrireZo-Stanter-Setup.exe" ? package : null);
    }

    static string Check(string installVersion)
    {
        // The window believes version 1.8.65 is installed; Check returns null when the window has
        // closed itself after starting an installer, otherwise "status|button text".
        using (var window = Ui.Show(new UpdateWindow(new Version(1, 8, 65), installVersion))) {
            var status = Ui.Field<Label>(window, "status");
            // Until the check that Shown starts has finished; its waiting texts end with "…".
            Ui.Until(() => window.IsDisposed || (Ui.Field<Button>(window, "primary").Enabled && status.Text != "" && !status.Text.EndsWith("…")), () => status.Text);
            return window.IsDisposed ? null : status.Text + "|" + Ui.Field<Button>(window, "primary").Text;
        }
    }

    [Theory]
    [InlineData("1.8.65", "PrireZo sudah memakai versi terbaru.|Periksa lagi")]
    [InlineData("1.9.0", "Versi 1.9.0 tersedia. Server akan berhenti sebentar saat pembaruan.|Pasang 1.9.0")]
    [InlineData("missing", "Daftar pembaruan belum tersedia di server PrireZo.|Periksa lagi")]
    [InlineData("forged", "Pembaruan tidak dipasang. Tanda tangan pembaruan tidak valid.|Periksa lagi")]
    [InlineData(null, "Server pembaruan tidak dapat dihubungi. Coba lagi nanti.|Periksa lagi")]
    public void WindowReportsWhatTheServerHolds(string served, string shown)
    {
        // "missing" serves no index (404), "forged" signs 1.9.1 while serving 1.9.0, null starts
        // no server so the connection fails, and any other value is served correctly signed;
        // 1.8.65 equals the window's own version.
        string index = served == "missing" ? null : served == "forged" ? Index("1.9.0", package, "1.9.1") : Index(served ?? "1.9.0", package);
        // using accepts a null resource and disposes nothing, so the no-server row shares the same
        // line.
        using (served == null ? null : Serve(index, package)) Assert.Equal(shown, Check(null));
    }

    [Fact]
    public void InstallWindowRefusesAChangedVersionElseStartsTheVerifiedInstallerAndCloses()
    {
        using (Serve(Index("1.9.0", package), package)) {
            // An install request for 1.9.1 against a served 1.9.0 is refused; a matching 1.9.0
            // starts the installer and closes the window.
            Assert.Equal("Pembaruan tidak dipasang. Versi rilis berubah. Periksa ulang dari menu pembaruan.|Periksa lagi", Check("1.9.1"));
            Assert.Null(Check("1.9.0"));
        }
    }

    [Fact]
    public void AutoRunsTheServedInstallerUntilTheMachineHasTheNewVersion()
    {
        machine.Install();
        string installed = Path.Combine(Machine.Root, "App", "version.txt"), updater = Path.Combine(Machine.Root, "App", "manual-update.exe");
        // Marks the machine as 1.8.0, older than the 1.8.65 that will be served.
        File.WriteAllText(installed, "1.8.0");
        var setup = File.ReadAllBytes(Machine.Built("003_part", "PrireZo-Stanter-Setup.exe"));
        // The first index signs 1.8.66 while serving 1.8.65, so --auto must stop with exit code 1
        // and the signature message.
        using (var server = Serve(Index("1.8.65", setup, "1.8.66"), setup)) {
            var run = Machine.Start(updater, "--auto");
            Assert.Equal(1, run.Item1);
            Assert.Contains("Tanda tangan pembaruan tidak valid.", run.Item2);
            // The Server reads Answer on every request, so swapping it serves a correctly signed
            // index without restarting; any path not ending in .json gets the installer.
            server.Answer = path => path.EndsWith(".json") ? Encoding.UTF8.GetBytes(Index("1.8.65", setup)) : setup;
            run = Machine.Start(updater, "--auto");
            Assert.True(run.Item1 == 0, run.Item2);
            Assert.Contains("Pembaruan otomatis selesai ke v1.8.65.", run.Item2);
            Assert.Equal("1.8.65", File.ReadAllText(installed).Trim());
            // A third run finds the new version already installed and exits 0 without updating.
            run = Machine.Start(updater, "--auto");
            Assert.Equal(0, run.Item1);
            Assert.Contains("Pembaruan tidak diperlukan.", run.Item2);
        }
    }

    [Fact]
    public void VerifyFixtureAcceptsOnlyTheSignedPair()
    {
        string folder = Machine.Temp(), index = Path.Combine(folder, "index.json"), file = Path.Combine(folder, "setup.exe");
        File.WriteAllBytes(file, package);
        // Writes the JSON to the index file and returns the exit code of the program checking that
        // index against the file.
        Func<string, int> verify = json => { File.WriteAllText(index, json); return Machine.Start(Program, "--verify-fixture", index, file).Item1; };
        Assert.Equal(0, verify(Index("1.9.0", package)));
        Assert.Equal(1, verify(Index("1.9.0", package, bytes: package.Length + 1)));
        Assert.Equal(1, verify(Index("1.9.0", package, "1.9.1")));
        package[100] ^= 1;
        File.WriteAllBytes(file, package);
        Assert.Equal(1, verify(Index("1.9.0", File.ReadAllBytes(Path.Combine(machine.Work, "runtime", "python.exe")))));
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("1.08.0", 2048, null)]
    [InlineData("1.8.0", 1023, null)]
    [InlineData("1.8.0", 2048, "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789")]
    public void ParseRefusesAnIndexOutsideItsForm(string version, int bytes, string hash)
    {
        // Each row changes one field of an otherwise valid index: version 1.08.0, size 1023, or an
        // uppercase hash. The signature covers those very values, so the refusal rests on the
        // fields.
        var error = Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Index(version, package, bytes: bytes, hash: hash)));
        Assert.Equal("Informasi pembaruan tidak valid.", error.Message);
    }

    [Fact]
    public void ShortDownloadWithoutALengthIsRefused()
    {
        using (var server = Serve(Index("1.9.0", package), package.Take(3000).ToArray())) {
            // Only the first 3000 bytes are served and chunked sending omits Content-Length, so
            // Download must notice the short body against the index size.
            server.Chunked = true;
            var release = UpdateRelease.Check();
            Assert.Equal("Unduhan installer belum lengkap.", Assert.Throws<InvalidDataException>(() => release.Download(new MemoryStream())).Message);
        }
    }

    [Fact]
    public void OtherArgumentsExitTwo()
    {
        // Any argument it does not recognize ends with exit code 2.
        Assert.Equal(2, Machine.Start(Program, "--install").Item1);
    }

    [Fact]
    public void PointLabelsSpeedAndUartSaveTheirFiles()
    {
        string data = Machine.Temp(), site = "{\"mac\":\"9ca525a10001\",\"port\":502,\"di_extension_start\":0,\"cloud_url\":\"\"}";
        File.WriteAllText(Path.Combine(data, "site.json"), site);
        // Opens the labels window, names the first row's point, saves, disposes it, and returns
        // the JSON expected in the file.
        Func<string> label = () => {
            using (var names = Ui.Show(new PointLabelsWindow(data))) {
                Ui.Find<DataGridView>(names).Rows[0].Cells[1].Value = "Pintu masuk";
                Ui.Click(names, "Simpan nama");
            }
            return "{\"di1\":\"Pintu masuk\"}";
        };
        // Arguments are evaluated left to right, so label() saves before the file is read.
        Assert.Equal(label(), File.ReadAllText(Path.Combine(data, "point-labels.json")));
        const string id = "0123456789abcdef01234567";
        // Once cloud_url carries a site id in its path, the labels are saved under
        // managed-sites/<id> instead of the data folder.
        File.WriteAllText(Path.Combine(data, "site.json"), site.Replace("\"cloud_url\":\"\"", "\"cloud_url\":\"https://cloud-portal.example/key_manager/sites/" + id + "/usr/stanter-api.php\""));
        Assert.Equal(label(), File.ReadAllText(Path.Combine(data, "managed-sites", id, "point-labels.json")));
        using (var speed = Ui.Show(new SpeedProfileWindow(data))) {
            var scale = Ui.All<TextBox>(speed);
            // The comma in "120,5" is saved as 120.5, and the channel is written as 1.
            scale[0].Text = "0"; scale[1].Text = "120,5";
            Ui.Click(speed, "Simpan skala");
        }
        Assert.Equal("{\"channel\":1,\"speed_at_4\":0,\"speed_at_20\":120.5}", File.ReadAllText(Path.Combine(data, "speed-profile.json")));
        using (var profile = Ui.Show(new MachineProfileWindow(data))) {
            Ui.Find<ComboBox>(profile).SelectedIndex = 2;
            // Closes the message shown after saving, which would otherwise block the click.
            Ui.Answer(message => message.Close());
            Ui.Click(profile, "Simpan catatan UART");
        }
        Assert.Equal("{\"pt100_uart\":2}", File.ReadAllText(Path.Combine(data, "uart-profile.json")));
        Directory.Delete(data, true);
    }
}
