// Stand-in for aria2c.exe, the aria2 download utility that the program embeds and runs on
// Windows. It hands its arguments on to Debian's aria2c (package aria2), passes aria2c's output
// through as its own, and returns aria2c's exit code. aria2c writes only to this process and is
// told to stop with it, so killing the stand-in ends the output and the download at once, as
// killing aria2c.exe would. Debian's aria2c allows at most 16 connections per server (-x), where
// the program asks for up to 32: more are given as 16.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

internal static class Program
{
    private static int Main(string[] args)
    {
        var arguments = args.Select(a => a.StartsWith("-x") && int.TryParse(a.Substring(2), out int x) && x > 16 ? "-x16" : a)
            .Concat(new[] { "--stop-with-process=" + Process.GetCurrentProcess().Id });
        var psi = new ProcessStartInfo("aria2c", string.Join(" ", arguments.Select(Quote)))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using (var aria2c = Process.Start(psi))
        {
            var errors = Task.Run(() => aria2c.StandardError.BaseStream.CopyTo(Console.OpenStandardError()));
            aria2c.StandardOutput.BaseStream.CopyTo(Console.OpenStandardOutput());
            errors.Wait();
            aria2c.WaitForExit();
            return aria2c.ExitCode;
        }
    }

    private static string Quote(string arg)
    {
        return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
