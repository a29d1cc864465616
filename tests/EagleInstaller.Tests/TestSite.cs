using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EagleInstaller.Tests
{
    /// <summary>
    /// A temporary site served by the stand-in content server on a free port, holding the stand-in
    /// game and two other files, with a temporary HOME and TMPDIR for the installer.
    /// </summary>
    sealed class TestSite : IDisposable
    {
        public static readonly string InstallerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EagleInstaller.exe");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "eagle0-test-" + Guid.NewGuid().ToString("N"));
        public string Site => Path.Combine(Root, "site");
        public string Home => Path.Combine(Root, "home");
        public string Temp => Path.Combine(Root, "tmp");
        public string GameDir => Path.Combine(Home, ".local", "share", "eagle0");
        public string Url { get; }
        private readonly HttpListener _listener;

        public TestSite()
        {
            Directory.CreateDirectory(Path.Combine(Site, "files", "data"));
            Directory.CreateDirectory(Temp);
            File.Copy(Path.Combine(Path.GetDirectoryName(InstallerPath), "eagle0.exe"), Served("eagle0.exe"));
            File.WriteAllText(Served("readme.txt"), "Welcome to Eagle0");
            File.WriteAllText(Served("data/level1.dat"), "level one");
            Cdn.Program.Publish(Site);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener = Cdn.Program.Serve(Site, port);
            Url = $"http://127.0.0.1:{port}/";
        }

        public string Served(string path) => Path.Combine(Site, "files", path);

        public string Installed(string path) => Path.Combine(GameDir, path);

        public string Manifest => Path.Combine(Site, "manifests", "manifest.txt");

        /// <summary>
        /// Serves bytes as the new installer and republishes, so the manifest advertises it.
        /// </summary>
        public void OfferInstaller(byte[] bytes)
        {
            Directory.CreateDirectory(Path.Combine(Site, "assets"));
            File.WriteAllBytes(Path.Combine(Site, "assets", "EagleInstaller.exe"), bytes);
            Cdn.Program.Publish(Site);
        }

        /// <summary>
        /// Runs an installer with mono against serverUrl, by default this site, and returns its exit
        /// code and all that it, and every process that inherited its output, printed before closing
        /// that output.
        /// </summary>
        public (int ExitCode, string Output) RunInstaller(string exePath, string arguments, string serverUrl = null)
        {
            var startInfo = new ProcessStartInfo("mono", $"\"{exePath}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.EnvironmentVariables["HOME"] = Home;
            startInfo.EnvironmentVariables["TMPDIR"] = Temp;
            startInfo.EnvironmentVariables["EAGLE0_SERVER_URL"] = serverUrl ?? Url;
            startInfo.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using var process = Process.Start(startInfo);
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            if (!Task.WaitAll(new Task[] { output, errors }, TimeSpan.FromSeconds(90)) || !process.WaitForExit(10000))
            {
                throw new TimeoutException($"The installer did not finish: {(output.IsCompleted ? output.Result : "")}");
            }
            return (process.ExitCode, output.Result + errors.Result);
        }

        public void Dispose()
        {
            _listener.Stop();
            // Ends whatever the installer started and left running: every such command line names a
            // path under Root.
            Process.Start("pkill", $"-f {Root}")?.WaitForExit();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
