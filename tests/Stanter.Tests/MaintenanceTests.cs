/*
 * Drives the installer's maintenance actions through Machine.Run, checking exit codes and exact
 * output texts against the installed root that the shared Machine fixture holds. The constructor
 * calls Install before every test, so the server is back up and the app present whatever the
 * previous test left. Tests that move data or change files undo it themselves. The last test opens
 * LocalOutputWindow, calls its private Request method by reflection and reads the copied LAN file
 * to see whether an output really switched.
 */
extern alias installer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using LocalOutputWindow = installer::LocalOutputWindow;

/// <summary>The Pemeliharaan actions, as InstallerWindow runs them through Setup.Run.</summary>
[Collection("machine")]
public class MaintenanceTests
{
    readonly Machine machine;
    /// <summary>
    /// xUnit builds a new instance per test, so this runs each time; Install returns early when
    /// version.txt exists and Start succeeds, and reinstalls after Uninstall has removed App.
    /// </summary>
    public MaintenanceTests(Machine machine) { this.machine = machine; machine.Install(); }

    /// <summary>
    /// Runs with no profile and fails with the action name and its output when the exit code is not
    /// 0; returns the output for exact comparison.
    /// </summary>
    string Ok(string action, string destination = null, string input = null, int keepDays = 7)
    {
        var result = machine.Run(action, null, destination, input, keepDays);
        Assert.True(result.Item1 == 0, action + ": " + result.Item2);
        return result.Item2;
    }

    [Fact]
    public void ServerStopsStartsAndIsChecked()
    {
        Assert.Equal("Server TexSync dihentikan.", Ok("Stop"));
        // While stopped, CheckServer must fail with exit code 1 rather than print an error with
        // code 0.
        var check = machine.Run("CheckServer");
        Assert.Equal(1, check.Item1);
        Assert.Equal("Server tidak merespons di 127.0.0.1:8770.", check.Item2);
        Assert.Equal("Server TexSync aktif.", Ok("Start"));
        Assert.Contains("Kanal terbaca: 8/8.", Ok("CheckServer"));
    }

    [Fact]
    public void DatabaseIsCheckedAndTrimmed()
    {
        var database = Path.Combine(Machine.Data, "history.sqlite3");
        // The row inserted here through python3's sqlite3 is the single sample that CleanHistory
        // with keepDays 1 is expected to delete below.
        Assert.Equal(0, Machine.Start("python3", "-c", "import sqlite3,sys; c=sqlite3.connect(sys.argv[1]); c.execute('INSERT INTO samples VALUES (1, \"[]\")'); c.commit()", database).Item1);
        Assert.Contains("Pemeriksaan integritas: ok", Ok("CheckDatabase"));
        Assert.Equal("Sampel lebih lama dari 1 hari dihapus: 1", Ok("CleanHistory", keepDays: 1));
    }

    [Fact]
    public void DataMovesOnlyIntoAnEmptyFolder()
    {
        string parent = Machine.Temp(), target = Path.Combine(parent, "TexSyncStanter-Data"), old = Machine.Data;
        File.WriteAllText(Path.Combine(parent, "lain.txt"), "");
        // The parent holds lain.txt, so it is refused with code 1; the fresh subfolder target does
        // not exist yet and is accepted.
        var refused = machine.Run("MoveData", destination: parent);
        Assert.Equal(1, refused.Item1);
        Assert.Contains("Folder tujuan tidak kosong", refused.Item2);
        Ok("MoveData", target);
        Assert.Equal(target, Machine.Data);
        Assert.True(File.Exists(Path.Combine(target, "site.json")));
        // site.json remaining in the old folder shows the move copies the data rather than moving
        // it away.
        Assert.True(File.Exists(Path.Combine(old, "site.json")));
        Assert.Contains("Kanal terbaca", Ok("CheckServer"));
        // Stops the server running on the moved folder, then removes Data.location and the
        // temporary parent, undoing the move for later tests in the shared fixture.
        Ok("Stop");
        File.Delete(Path.Combine(Machine.Root, "Data.location"));
        Directory.Delete(parent, true);
    }

    [Fact]
    public void CleanRemovesTemporaryFilesAndOldLogsAndStorageIsReported()
    {
        File.WriteAllText(Path.Combine(Machine.Data, "sisa.tmp"), "");
        string log = Path.Combine(Machine.Data, "logs", "lama.log");
        File.WriteAllText(log, "");
        File.SetLastWriteTime(log, DateTime.Now.AddDays(-30));
        // One .tmp file and one log dated 30 days back give a count of 1 on each line.
        Assert.Equal("File sementara dihapus: 1\nLog lama dihapus: 1", Ok("Clean"));
        Assert.False(File.Exists(log));
        Assert.Contains("Ukuran data:", Ok("Storage"));
    }

    [Fact]
    public void BatchAccountKeepsOnlyAHashAndRefusesAShortPassword()
    {
        // An 11-character password is refused, while the 18-character one below is accepted; the
        // stored account must carry a 64-digit lowercase hex hash and never the plain text.
        var refused = machine.Run("ConfigureBatch", input: "{\"name\":\"operator\",\"password\":\"pendek12345\",\"host\":\"\",\"cert\":\"\",\"key\":\"\"}");
        Assert.Equal(1, refused.Item1);
        Ok("ConfigureBatch", input: "{\"name\":\"operator\",\"password\":\"kata-sandi-panjang\",\"host\":\"\",\"cert\":\"\",\"key\":\"\"}");
        var account = File.ReadAllText(Path.Combine(Machine.Data, "batch-account.json"));
        Assert.DoesNotContain("kata-sandi-panjang", account);
        Assert.Matches("\"hash\": \"[0-9a-f]{64}\"", account);
    }

    [Fact]
    public void UninstallRemovesTheAppAndKeepsTheData()
    {
        Assert.Contains("Aplikasi dilepas.", Ok("Uninstall"));
        Assert.False(Directory.Exists(Path.Combine(Machine.Root, "App")));
        Assert.True(File.Exists(Path.Combine(Machine.Data, "site.json")));
    }

    /// <summary>
    /// Invokes the window's private instance Request with the given body and grant flag; an
    /// exception it throws arrives wrapped in TargetInvocationException.
    /// </summary>
    static Dictionary<string, object> Request(LocalOutputWindow window, object body = null, bool grant = false)
    {
        var request = typeof(LocalOutputWindow).GetMethod("Request", BindingFlags.NonPublic | BindingFlags.Instance);
        return (Dictionary<string, object>)request.Invoke(window, new[] { body, grant });
    }

    /// <summary>The window's context, keeping what an async handler throws after its await.</summary>
    sealed class Watched : SynchronizationContext
    {
        readonly SynchronizationContext windows = new WindowsFormsSynchronizationContext();
        internal readonly List<Exception> Thrown = new List<Exception>();
        /// <summary>
        /// Only Post is wrapped, so continuations queued on the WinForms context record their
        /// exceptions in Thrown instead of raising them in the message loop.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object state) { windows.Post(delegate { try { callback(state); } catch (Exception error) { Thrown.Add(error); } }, null); }
    }

    [Fact]
    public void LocalOutputSwitchesOnlyWithTheStateAndTokenItRead()
    {
        using (var window = Ui.Show(new LocalOutputWindow(Machine.Data))) {
            var outputs = Ui.Field<Button[]>(window, "outputs");
            var status = Ui.Field<Label>(window, "status");
            // The first output button is enabled only after the window has read the device state,
            // so the texts below are settled.
            Ui.Until(() => outputs[0].Enabled, () => status.Text);
            Assert.Equal("DO1 OFF → ON", outputs[0].Text);
            Assert.Equal("DO2 ON → OFF", outputs[1].Text);
            Assert.Equal("M100 192.0.2.21 · status terverifikasi", status.Text);
            // A body that does not match the state and link the window read is refused with the
            // re-read message, without switching anything.
            var stale = Request(window, new { output = 1, value = false, confirmValue = false, link = "9ca525a10001@192.0.2.21" });
            Assert.Equal("Status DO berubah atau M100 terputus. Baca ulang sebelum mengirim perintah.", stale["message"]);
            // Armed before the click, because the click opens a modal confirmation whose loop
            // would otherwise block; the timer answers it with Yes.
            Ui.Answer(confirm => confirm.DialogResult = DialogResult.Yes);
            outputs[0].PerformClick();
            Ui.Until(() => outputs[0].Text == "DO1 ON → OFF", () => status.Text);
            Assert.StartsWith("DO1 sekarang ON.\n", status.Text);
            dynamic lan = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(machine.Lan));
            // After the switch, both outputs of the first device in the LAN file are on.
            Assert.Equal(new object[] { true, true }, lan["devices"][0]["do"]);
            Assert.Matches("\\A[a-f0-9]{16}\\z", (string)Request(window, new object(), true)["code"]);
            string token = Path.Combine(Machine.Data, "local-io.token"), kept = File.ReadAllText(token);
            // With the token file altered, the same window is refused permission; the original
            // token is written back afterwards.
            File.WriteAllText(token, new string('A', 43));
            Assert.Equal("Izin kendali lokal ditolak.", Request(window)["message"]);
            File.WriteAllText(token, kept);
            // Closing the window while the browser code is pending still copies it, with no
            // message box on the disposed window and nothing thrown after.
            var watched = new Watched();
            // Set before the click, so the handler's await resumes through Watched; DoEvents after
            // the clipboard check drains any post still queued before Thrown is inspected.
            SynchronizationContext.SetSynchronizationContext(watched);
            Ui.Click(window, "Salin kode browser");
            window.Close();
            Ui.Until(() => Regex.IsMatch(Clipboard.GetText(), "\\A[a-f0-9]{16}\\z"));
            Application.DoEvents();
            Assert.Empty(watched.Thrown);
        }
    }
}
