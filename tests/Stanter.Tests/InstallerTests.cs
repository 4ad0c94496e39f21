extern alias installer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ConnectionWindow = installer::ConnectionWindow;
using InstallerWindow = installer::InstallerWindow;
using PointLabelsWindow = installer::PointLabelsWindow;
using Setup = installer::Setup;

[Collection("machine")]
public class InstallerTests
{
    static readonly string Program = Machine.Built("003_part", "PrireZo-Stanter-Setup.exe");
    readonly Machine machine;
    public InstallerTests(Machine machine) { this.machine = machine; }
    static Dictionary<string, object> Site() { return Setup.ReadProfile(Machine.Root); }

    static InstallerWindow Open(Machine machine, bool closeAfterInstall = false)
    {
        return Ui.Show(new InstallerWindow(machine.Work, Machine.Root, closeAfterInstall));
    }

    /// <summary>Clicks and waits until the action it starts has finished.</summary>
    static void Act(InstallerWindow window, Action click)
    {
        var status = Ui.Field<Label>(window, "status");
        click();
        // In update mode the action closes the window, so a disposed window also counts as
        // finished.
        Ui.Until(() => window.IsDisposed || !Ui.Field<bool>(window, "running"), () => status.Text);
    }

    [Fact]
    public void FreshMachineInstallsWithTheChosenGatewayThenUpdatesWithItsProfile()
    {
        machine.Reset();
        using (var window = Open(machine)) {
            var caption = Ui.Field<Label>(window, "versionCaption");
            Assert.Equal("Java Syvalia  |  Installer v1.8.65", caption.Text);
            Assert.Equal("Pasang dan Sambungkan", window.MainAction.Text);
            // Two gateways answer, so the installer asks which one is the Stanter's.
            Ui.Answer(dialog => { Ui.Find<ComboBox>(dialog).SelectedIndex = 1; dialog.DialogResult = DialogResult.OK; });
            Act(window, () => { window.MainAction.PerformClick(); Ui.Until(() => File.Exists(Path.Combine(Machine.Root, "App", "version.txt"))); });
            Assert.Equal("9ca525a10002", Site()["mac"]);
            Assert.Equal("USR terhubung. Sebagian kanal belum terbaca. Lihat Live Machine.", Ui.Field<Label>(window, "status").Text);
            Assert.Equal("Terpasang v1.8.65  |  Paket v1.8.65", caption.Text);
            Assert.Equal("Perbarui TexSync", window.MainAction.Text);
            var preview = Ui.Find<Label>(window, label => label.Name == "stanter-live-preview");
            Ui.Until(() => preview.Text.Contains("2/8 kanal terbaca"), () => preview.Text);
            Assert.Contains("M100 terverifikasi: 192.0.2.22", preview.Text);
            // The second click is the update. It must keep the chosen MAC and verify the earlier
            // configuration.
            Act(window, window.MainAction.PerformClick);
            Assert.Contains("Konfigurasi sebelumnya terverifikasi utuh.", Ui.Field<TextBox>(window, "log").Text);
            Assert.Equal("9ca525a10002", Site()["mac"]);
        }
        machine.Reset();
    }

    [Fact]
    public void ConnectionAndCloudSettingsAreConfiguredIntoSiteJson()
    {
        machine.Install();
        using (var window = Open(machine)) {
            Ui.Answer(dialog => {
                // The connection fields are ordered MAC, port, DI start, so index 1 is the port.
                // It comes back as the int 1502.
                Ui.All<TextBox>(dialog)[1].Text = "1502";
                Ui.Click(dialog, "Simpan");
            });
            Act(window, Ui.Field<Button>(window, "configure").PerformClick);
            Assert.Equal(1502, Site()["port"]);
            Assert.Equal("Stanter terhubung. 8/8 kanal terbaca.", Ui.Field<Label>(window, "status").Text);
            // Matches the address form Apply requires: https, this path and 24 lowercase hex
            // characters.
            string cloud = "https://cloud-portal.example/key_manager/sites/0123456789abcdef01234567/usr/stanter-api.php";
            Ui.Answer(dialog => {
                var fields = Ui.All<TextBox>(dialog);
                // Cloud mode shows only the address and the key fields.
                fields[0].Text = cloud; fields[1].Text = "kunci-collector";
                Ui.Click(dialog, "Simpan");
            });
            Act(window, window.OpenCloudSettings);
            Assert.Equal(cloud, Site()["cloud_url"]);
            Assert.Equal("kunci-collector", Site()["collector_key"]);
            Assert.Contains("Cloud belum menerima sampel baru.", Ui.Field<TextBox>(window, "log").Text);
            Assert.Equal("Cloud\nAlamat pengiriman sudah tersimpan.", Ui.Field<Label>(window, "cloudSummary").Text);
        }
    }

    [Fact]
    public void DashboardLanLinkAndDetailsButtons()
    {
        machine.Install();
        string pem = Path.Combine(Machine.Temp(), "lan.pem");
        File.WriteAllText(pem, "-----BEGIN CERTIFICATE-----\n-----END CERTIFICATE-----\n");
        var batch = machine.Run("ConfigureBatch", input: "{\"name\":\"operator\",\"password\":\"kata-sandi-panjang\",\"host\":\"192.0.2.10\",\"cert\":\"" + pem + "\",\"key\":\"" + pem + "\"}");
        Assert.True(batch.Item1 == 0, batch.Item2);
        using (var window = Open(machine)) {
            var copy = Ui.Field<Button>(window, "copyLan");
            Ui.Until(() => copy.Enabled);
            copy.PerformClick();
            // The LAN link is built from the host given to ConfigureBatch.
            Assert.Equal("https://192.0.2.10/usr/stanter.html", Clipboard.GetText());
            Ui.Click(window, "Buka dashboard");
            Ui.Until(() => Directory.Exists(Path.Combine(machine.Home, "PrireZo", "StanterDesktop", "WebView")));
            Ui.Answer(dialog => Ui.Click(dialog, "Mulai server"));
            Act(window, Ui.Field<Button>(window, "maintenance").PerformClick);
            Assert.Equal("Server TexSync siap.", Ui.Field<Label>(window, "status").Text);
            var log = Ui.Field<TextBox>(window, "log");
            Assert.False(log.Visible);
            Ui.Click(window, "Lihat detail");
            Assert.True(log.Visible);
            Assert.Equal("Server TexSync aktif.", log.Text);
        }
        // The dashboard opened above keeps running after the window is disposed.
        Machine.Start("pkill", "-f", "App/StanterDesktop.exe");
        Directory.Delete(Path.GetDirectoryName(pem), true);
    }

    [Fact]
    public void UpdateModeClosesAfterTheInstallAndQuietModeNeedsThePackagedVersion()
    {
        machine.Install();
        using (var window = Open(machine, true)) {
            Act(window, window.MainAction.PerformClick);
            Assert.True(window.IsDisposed);
        }
        // An older installed version makes the quiet update actually replace the app.
        File.WriteAllText(Path.Combine(Machine.Root, "App", "version.txt"), "1.8.0");
        var run = Machine.Start(Program, "--update-quiet", "1.8.65");
        Assert.True(run.Item1 == 0, run.Item2);
        Assert.Equal("1.8.65", File.ReadAllText(Path.Combine(Machine.Root, "App", "version.txt")).Trim());
        run = Machine.Start(Program, "--update-quiet", "9.9.9");
        Assert.NotEqual(0, run.Item1);
        Assert.Contains("Paket ini berisi versi 1.8.65, bukan 9.9.9.", run.Item2);
        Assert.Equal(2, Machine.Start(Program, "--repair").Item1);
    }

    [Fact]
    public void DataDirectoryFollowsDataLocationAndProfileIsEmptyWithoutSiteJson()
    {
        string root = Machine.Temp(), moved = Machine.Temp();
        Assert.Equal(Path.Combine(root, "Data"), Setup.DataDirectory(root));
        Assert.Empty(Setup.ReadProfile(root));
        // The trailing newline in Data.location is ignored.
        File.WriteAllText(Path.Combine(root, "Data.location"), moved + "\n");
        Assert.Equal(moved, Setup.DataDirectory(root));
        Directory.Delete(root, true); Directory.Delete(moved, true);
    }

    [Theory]
    [InlineData(false, "01:00:5E:00:00:01", "502", "0", "Masukkan MAC perangkat yang valid sesuai label M100.")]
    [InlineData(false, "9c:a5:25:a1:00:01", "0", "0", "Port Modbus harus 1 sampai 65535.")]
    [InlineData(false, "9c:a5:25:a1:00:01", "502", "-1", "Alamat awal DI ekstensi harus 0 atau lebih.")]
    [InlineData(true, "", "", "", "Alamat Cloud tidak sesuai. Salin alamat dari portal Cloud PrireZo.")]
    public void ConnectionSaveRefusesABadField(bool cloud, string mac, string port, string diStart, string message)
    {
        var profile = new Dictionary<string, object> { { "name", "Stanter 01" } };
        // This cloud address is http and lacks the site path, so the cloud row fails. The other
        // rows ignore it.
        var error = Assert.Throws<ArgumentException>(() => ConnectionWindow.Apply(profile, cloud, mac, port, diStart, "http://cloud-portal.example/", ""));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void ConnectionSaveKeepsTheOtherKeys()
    {
        var profile = new Dictionary<string, object> { { "name", "Stanter 01" }, { "cloud_url", "" } };
        // Dashes, uppercase and spaces are normalized, and cloud_url stays as it was.
        var saved = ConnectionWindow.Apply(profile, false, "9C-A5-25-A1-00-01", " 1502 ", "16", "", "");
        Assert.Equal(new object[] { "Stanter 01", "", "9ca525a10001", 1502, 16 }, new[] { "name", "cloud_url", "mac", "port", "di_extension_start" }.Select(key => saved[key]));
    }

    [Fact]
    public void ConnectionImportsAnExportedMachineProfileAndRefusesAnotherFormat()
    {
        string folder = Machine.Temp(), exported = Path.Combine(folder, "PrireZo-9ca525a10002.json"), other = Path.Combine(folder, "other.json");
        // Written as MachineProfileWindow's export writes it.
        PointLabelsWindow.SaveJson(exported, Setup.Json.Serialize(new { format = "prirezo-machine-1", name = "Stanter 02", mac = "9ca525a10002", port = 1502, di_extension_start = 16 }));
        PointLabelsWindow.SaveJson(other, "{\"format\":\"prirezo-machine-2\",\"mac\":\"9ca525a10003\"}");
        var profile = new Dictionary<string, object> { { "name", "Stanter 01" }, { "mac", "9ca525a10001" }, { "port", 502 }, { "di_extension_start", 0 } };
        using (var editor = Ui.Show(new ConnectionWindow(profile, false, null, null, null))) {
            var fields = Ui.All<TextBox>(editor).Take(3).ToList();
            // A refused import must leave all three fields unchanged.
            Assert.Throws<ArgumentException>(() => editor.Import(other));
            Assert.Equal(new[] { "9ca525a10001", "502", "0" }, fields.Select(field => field.Text));
            editor.Import(exported);
            Ui.Click(editor, "Simpan");
            // The name comes from the import and replaces "Stanter 01".
            Assert.Equal(new object[] { "Stanter 02", "9ca525a10002", 1502, 16 }, new[] { "name", "mac", "port", "di_extension_start" }.Select(key => editor.Profile[key]));
        }
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("C:\\Program Data\\Stanter", "\"C:\\Program Data\\Stanter\"")]
    [InlineData("C:\\Data\\", "\"C:\\Data\\\\\"")]
    [InlineData("say \"hi\\\"", "\"say \\\"hi\\\\\\\"\"")]
    public void QuoteKeepsOneWindowsArgument(string value, string quoted)
    {
        Assert.Equal(quoted, Setup.Quote(value));
    }
}
