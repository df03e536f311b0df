// Stand-in for aria2c.exe, the aria2 download utility that the program embeds and runs on
// Windows. It hands its arguments on to Debian's aria2c (package aria2), whose output goes
// straight to this program's own output, and returns aria2c's exit code. aria2c is told to stop
// with this process, so killing the stand-in cancels the download as killing aria2c.exe would.
using System;
using System.Diagnostics;
using System.Linq;

internal static class Program
{
    private static int Main(string[] args)
    {
        var arguments = args.Concat(new[] { "--stop-with-process=" + Process.GetCurrentProcess().Id });
        var psi = new ProcessStartInfo("aria2c", string.Join(" ", arguments.Select(Quote))) { UseShellExecute = false };
        using (var aria2c = Process.Start(psi))
        {
            aria2c.WaitForExit();
            return aria2c.ExitCode;
        }
    }

    private static string Quote(string arg)
    {
        return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
