// Stand-in for the installer's bundled Python runtime (runtime\python.exe): runs the machine's
// python3 with the same arguments. Standard input, output and error are inherited, so they pass
// straight through, and python3's exit code is returned.
using System;
using System.Diagnostics;

static class Program
{
    static int Main(string[] args)
    {
        // Mono splits the argument string as a POSIX shell does inside double quotes.
        string arguments = string.Join(" ", Array.ConvertAll(args, arg => "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        using (Process python = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false }))
        {
            python.WaitForExit();
            return python.ExitCode;
        }
    }
}
