// Stand-in for the installers and portable programs that the sample catalogue serves. The same
// program is served under each of their file names, "<Name>_<Version>.exe", and installs what its
// own file name says: like a real installer it records that name and version as an uninstall
// entry in the registry (under Mono, the file-backed registry), then exits 0. Any arguments, such
// as the silent-install /S, are accepted and ignored.
using System;
using System.IO;
using Microsoft.Win32;

internal static class Program
{
    private static int Main()
    {
        string file = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
        int separator = file.LastIndexOf('_');
        string name = separator > 0 ? file.Substring(0, separator) : file;
        string version = separator > 0 ? file.Substring(separator + 1) : "1.0";
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name))
        {
            key.SetValue("DisplayName", name);
            key.SetValue("DisplayVersion", version);
        }
        Console.WriteLine("installed " + name + " " + version);
        return 0;
    }
}
