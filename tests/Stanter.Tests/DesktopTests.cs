extern alias desktop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;
using StanterDesktop = desktop::StanterDesktop;

[Collection("machine")]
public class DesktopTests
{
    const string Id = "0123456789abcdef01234567";
    static readonly string Program = Machine.Built("001_part", "StanterDesktop.exe");
    readonly Machine machine;
    public DesktopTests(Machine machine) { this.machine = machine; }
    string Stored(string name) { return Path.Combine(machine.Home, "PrireZo", "StanterDesktop", name); }

    [Fact]
    public void WindowShowsTheDashboardOnceTheServerAnswersAndInjectsTheStoredIds()
    {
        // With the server stopped, the first load fails, so the retry path is what brings the
        // dashboard up.
        machine.Run("Stop");
        Assert.Equal(0, Machine.Start(Program, "--set-workspace", Id).Item1);
        Assert.Equal(0, Machine.Start(Program, "--set-panel-layout", Id).Item1);
        Assert.Equal(Id, File.ReadAllText(Stored("workspace-id.txt")));
        Assert.Equal(Id, File.ReadAllText(Stored("panel-id.txt")));
        using (var window = (Form)Activator.CreateInstance(typeof(StanterDesktop), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { false }, null))
        {
            var message = Ui.Field<Label>(window, "message");
            var view = Ui.Field<Control>(window, "view");
            Ui.Show(window);
            Ui.Until(() => message.Text == "Dashboard belum terhubung. Periksa server Stanter, lalu pilih Coba lagi.", () => message.Text);
            Assert.False(view.Visible);
            // Only the dashboard page is served. Any other path gets no body.
            using (new Server("http://localhost:8770/", path => path == "/usr/stanter.html" ? Encoding.UTF8.GetBytes("<h1>Dashboard Stanter</h1>") : null))
            {
                Ui.Field<Button>(window, "retry").PerformClick();
                Ui.Until(() => view.Visible);
            }
            // The stub shows the page text with its tags stripped, so "<h1>Dashboard Stanter</h1>"
            // reads "Dashboard Stanter".
            Assert.Equal("Dashboard Stanter", view.Text);
            var web = Ui.Field<object>(window, "web");
            var scripts = Ui.Field<List<string>>(web, "documentScripts");
            Assert.Contains("'" + Id + "'", scripts[0]);
            Assert.Contains("/w/stanter-" + Id + "/", scripts[0]);
            // The placeholder must have been replaced by the stored id, both quoted and in the
            // workspace path.
            Assert.DoesNotContain("WORKSPACE_ID", scripts[0]);
        }
    }

    [Theory]
    [InlineData("--set-workspace", "0123456789ABCDEF01234567")]
    [InlineData("--set-workspace", Id + "\n")]
    [InlineData("--set-license", Id)]
    [InlineData("--set-panel-layout", Id, "--again")]
    [InlineData("--set-workspace")]
    public void BadIdOrArgumentsExitOneAndWriteNothing(params string[] args)
    {
        // The folder is removed first, so the check below proves that a refused call wrote
        // nothing. Uppercase hex and a trailing newline count as bad ids.
        if (Directory.Exists(Path.Combine(machine.Home, "PrireZo"))) Directory.Delete(Path.Combine(machine.Home, "PrireZo"), true);
        var set = typeof(StanterDesktop).GetMethod("SetWorkspaceBookmark", BindingFlags.NonPublic | BindingFlags.Static);
        // The same arguments are checked in-process and through the exe, where they must give exit
        // code 1.
        Assert.False((bool)set.Invoke(null, new object[] { args }));
        Assert.False(Directory.Exists(Path.Combine(machine.Home, "PrireZo")));
        Assert.Equal(1, Machine.Start(Program, args).Item1);
    }

    [Fact]
    public void LogoutWithoutADashboardEndsWithCodeThree()
    {
        machine.Run("Stop");
        Assert.Equal(3, Machine.Start(Program, "--logout-local-device").Item1);
    }
}
