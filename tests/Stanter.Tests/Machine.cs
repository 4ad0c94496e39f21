extern alias installer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Setup = installer::Setup;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("machine")]
public class MachineCollection : ICollectionFixture<Machine> { }

/// <summary>
/// The real root, the unpacked payload, a copy of the plant LAN and a desktop data folder, shared
/// by every test. The root is removed and the server stopped at the end.
/// </summary>
public sealed class Machine : IDisposable
{
    internal static readonly string Repo = Ancestor(AppDomain.CurrentDomain.BaseDirectory);
    internal readonly string Work = Temp(), Home = Temp(), Lan = Path.Combine(Temp(), "lan.json");

    public Machine()
    {
        File.Copy(Path.Combine(Repo, "stubs", "lan.json"), Lan);
        Environment.SetEnvironmentVariable("STANTER_LAN", Lan);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        Environment.SetEnvironmentVariable("PRIREZO_UPDATE_ORIGIN", "http://127.0.0.1:8771/usr/downloads/");
        Directory.Delete(Work);
        using (var archive = new ZipArchive(typeof(Setup).Assembly.GetManifestResourceStream("payload.zip"))) archive.ExtractToDirectory(Work);
        Reset();
    }

    internal static string Root { get { return Setup.Root; } }
    internal static string Data { get { return Setup.DataDirectory(Root); } }
    internal static string Built(string part, string file) { return Path.Combine(Repo, part, "bin", "Debug", "net48", file); }
    internal static string Temp() { string path = Path.Combine(Path.GetTempPath(), "stanter-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }

    static string Ancestor(string folder)
    {
        while (!File.Exists(Path.Combine(folder, "Stanter.sln"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return folder;
    }

    /// <summary>Runs one setup action as InstallerWindow does and returns its code and output.</summary>
    internal Tuple<int, string> Run(string action, string profile = null, string destination = null, string input = null, int keepDays = 7, string version = null)
    {
        int code;
        string output = Setup.Run(Work, action, profile, version, out code, destination, input, keepDays);
        return Tuple.Create(code, output);
    }

    /// <summary>Installed from the factory profile, with the server answering.</summary>
    internal void Install()
    {
        if (File.Exists(Path.Combine(Root, "App", "version.txt")) && Run("Start").Item1 == 0) return;
        var result = Run("Install", Setup.CreateFactoryProfile(Work));
        Assert.True(result.Item1 == 0, result.Item2);
    }

    internal void Reset()
    {
        Run("Stop");
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        File.Copy(Path.Combine(Repo, "stubs", "lan.json"), Lan, true);
    }

    public void Dispose()
    {
        Reset();
        foreach (var folder in new[] { Work, Home, Path.GetDirectoryName(Lan) }) Directory.Delete(folder, true);
    }

    /// <summary>Runs a built program under Mono and returns its exit code and output.</summary>
    internal static Tuple<int, string> Start(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program, string.Join(" ", args.Select(Setup.Quote))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(info))
        {
            var output = process.StandardOutput.ReadToEndAsync(); var errors = process.StandardError.ReadToEndAsync();
            Assert.True(process.WaitForExit(120000), program + " did not end");
            return Tuple.Create(process.ExitCode, output.Result + errors.Result);
        }
    }
}

/// <summary>A small HTTP server on this machine that answers each path from a table.</summary>
internal sealed class Server : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    internal Func<string, byte[]> Answer;
    internal bool Chunked;

    internal Server(string prefix, Func<string, byte[]> answer)
    {
        Answer = answer;
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(() => {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                byte[] body = Answer(context.Request.Url.AbsolutePath);
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.SendChunked = Chunked;
                if (!Chunked) context.Response.ContentLength64 = body == null ? 0 : body.Length;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { listener.Close(); }
}

internal static class Ui
{
    /// <summary>
    /// Shows the window with the WinForms context in place of the test runner's, so awaits in the
    /// window resume on this thread, as they do in the program.
    /// </summary>
    internal static T Show<T>(T window) where T : Form
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        window.Show();
        return window;
    }

    /// <summary>Pumps the window's messages until done holds.</summary>
    internal static void Until(Func<bool> done, Func<string> shown = null, int seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out; the window shows: " + (shown == null ? "" : shown()));
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Answers the next modal dialog, a message box or a form, once it is shown.</summary>
    internal static void Answer(Action<Form> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && form.Visible);
            if (dialog == null) return;
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
    }

    internal static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    internal static List<T> All<T>(Control root) where T : Control
    {
        var found = new List<T>();
        foreach (Control child in root.Controls) {
            if (child is T) found.Add((T)child);
            found.AddRange(All<T>(child));
        }
        return found;
    }

    internal static T Find<T>(Control root, Func<T, bool> match = null) where T : Control { return All<T>(root).First(match ?? (_ => true)); }

    internal static void Click(Control root, string text) { Find<Button>(root, button => button.Text == text).PerformClick(); }
}
