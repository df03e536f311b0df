/*
 * Prepares the test environment once per process. The static initializers locate the repository
 * root and the built helper executables. The static constructor then lays out sample data with
 * layout.py, starts the python server, points http_proxy and https_proxy at it, starts the engine
 * preloader and resets installs. Tests change what is served with SetEngine, WithServedFile and
 * WithServerDown. They change the HKCU Uninstall entries, the download folder and the portable
 * records with ResetInstalls, Install and Uninstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SoftwareManager.Services;
using SoftwareManager.Utils;

namespace SoftwareManager.Tests
{
    /// <summary>
    /// The stand-ins of stubs/ as start.sh sets them up: the sample data laid out, the stub server
    /// as the http(s) proxy of this process and its children, the engine preloader started.
    /// </summary>
    public static class Stub
    {
        public static readonly string Root = FindRoot();
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "softwaremanager-tests");
        public static readonly string Work = Path.Combine(Dir, "work");
        /// <summary>
        /// The server's www root holds this folder, and WithServedFile changes what is served by
        /// editing files here, so edits reach the next request without restarting anything.
        /// </summary>
        public static readonly string Mirror = Path.Combine(Dir, "www", "soft.mirror-b.example", "rjgj");
        public static readonly string InstallerExe = StubExe("installer");
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private static Process _server;
        /// <summary>
        /// Stays 0 until the first StartServer. After that it holds the port the server reported,
        /// and restarts pass it back so the proxy variables, set only once, keep pointing at the
        /// server.
        /// </summary>
        private static int _port;

        static Stub()
        {
            // layout.py receives the paths of the built installer and opener executables. Run
            // throws on a non-zero exit, which fails the type initializer and so every test that
            // touches Stub.
            Run("python3", $"\"{Path.Combine(Root, "stubs", "layout.py")}\" --out \"{Dir}\" --installer \"{InstallerExe}\" --opener \"{StubExe("opener")}\"");
            StartServer();
            // Set after StartServer because _port is only known once the server has printed it;
            // child processes started later inherit these variables.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + _port);
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + _port);
            EnginePreloader.Start();
            // Runs last because it reads the laid-out config.json and runs the installer copied
            // into Dir.
            ResetInstalls();
        }

        /// <summary>Sets the catalogue's downloadComponent, as start.sh's engine setting does.</summary>
        public static void SetEngine(string engine)
        {
            // The change stays on disk until the next SetEngine call; nothing here restores it.
            string path = Path.Combine(Mirror, "config.json");
            var config = JObject.Parse(File.ReadAllText(path));
            config["downloadComponent"] = engine;
            File.WriteAllText(path, config.ToString());
        }

        /// <summary>Serves other content at a path of the mirror while the action runs.</summary>
        public static void WithServedFile(string name, string content, Action action)
        {
            string path = Path.Combine(Mirror, name);
            // The current content is read first, so the file must already exist; the finally block
            // writes it back even when the action throws.
            string saved = File.ReadAllText(path);
            File.WriteAllText(path, content);
            try { action(); }
            finally { File.WriteAllText(path, saved); }
        }

        /// <summary>No mirror answers while the action runs.</summary>
        public static void WithServerDown(Action action)
        {
            // StartServer in finally passes the same _port again, so the proxy variables stay
            // valid after the action.
            StopServer();
            try { action(); }
            finally { StartServer(); }
        }

        public static void StopServer()
        {
            // WaitForExit after Kill makes sure the old process has ended before StartServer asks
            // for the same port.
            _server.Kill();
            _server.WaitForExit();
        }

        public static void StartServer()
        {
            // -u makes python write unbuffered, so the first line reaches ReadLine below at once;
            // on the very first call the port passed is 0.
            _server = Process.Start(new ProcessStartInfo("python3",
                $"-u \"{Path.Combine(Root, "stubs", "server.py")}\" --root \"{Path.Combine(Dir, "www")}\" --port {_port} --rate 2000000")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server prints its first line; for example, "listening on 8123"
            // leaves "8123", which becomes the port.
            _port = int.Parse(_server.StandardOutput.ReadLine().Replace("listening on ", ""));
        }

        /// <summary>Nothing of the catalogue installed, downloaded or recorded; UpTool 1.0.0 installed.</summary>
        public static void ResetInstalls()
        {
            // The names are the "name" values of the "software" entries in the mirror's
            // config.json.
            string[] names = JObject.Parse(File.ReadAllText(Path.Combine(Mirror, "config.json")))["software"].Select(s => (string)s["name"]).ToArray();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                // With false, DeleteSubKeyTree does nothing for a name that has no key.
                foreach (string name in names)
                    key.DeleteSubKeyTree(name, false);
            }
            // The pattern also matches names that continue after ".exe". A file is deleted only
            // when it starts with a catalogue name and an underscore, so "UpTool_1.0.0.exe" goes
            // for UpTool while unrelated files stay.
            foreach (string file in Directory.GetFiles(DownloadUtils.GetDownloadDir(), "*.exe*"))
            {
                if (names.Any(n => Path.GetFileName(file).StartsWith(n + "_")))
                    File.Delete(file);
            }
            foreach (string name in names)
                PortableStateService.RemoveRecord(name);
            // Ends with UpTool 1.0.0 installed again through the same path a test uses.
            Install("UpTool_1.0.0");
        }

        /// <summary>Runs the installer stand-in as the named installer, as a user would.</summary>
        public static void Install(string installerName)
        {
            string path = Path.Combine(Dir, installerName + ".exe");
            // The copy takes the installer's name, for example Dir/UpTool_1.0.0.exe, and
            // overwrites any earlier copy. The binary is the same for every name; only the file
            // name differs.
            File.Copy(InstallerExe, path, true);
            Run("mono", $"\"{path}\"");
            InstalledDetectionService.Detect(installerName, forceRefresh: true);
        }

        public static string InstalledVersion(string name)
        {
            // Returns null when the Uninstall key is missing or when DisplayVersion is not a
            // string.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey + "\\" + name))
                return key?.GetValue("DisplayVersion") as string;
        }

        public static void Uninstall(string name)
        {
            // With false, no exception is thrown when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + "\\" + name, false);
        }

        private static void Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                // Waits for the child to exit, then turns a non-zero exit code into an exception
                // naming the command.
                if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args} exited {p.ExitCode}");
            }
        }

        private static string StubExe(string name)
        {
            // Takes the folder above the output folder as the build configuration. For example, a
            // base directory ending in bin/Debug/net48/ gives Debug once the trailing separator is
            // trimmed.
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            // With Debug this gives stubs/opener/bin/Debug/net48/opener.exe under Root.
            return Path.Combine(Root, "stubs", name, "bin", configuration, "net48", name + ".exe");
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the output folder until it finds a directory holding stubs/server.py;
            // that directory is the root.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "server.py")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
