/*
 * Runs the built EagleInstaller.exe under mono through TestSite.RunInstaller, with HOME, TMPDIR
 * and EAGLE0_SERVER_URL pointing into the test site, then checks its exit code, printed output and
 * installed files. The self-update tests run a copy in the site's "old" folder so that replacing
 * it leaves the build output alone for later tests.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace EagleInstaller.Tests
{
    /// <summary>
    /// The jobs, run as a user runs them: the built EagleInstaller.exe under mono.
    /// </summary>
    public class InstallerRunTests
    {
        [Fact]
        public void HelpPrintsTheUsage()
        {
            using var site = new TestSite();
            var (exitCode, output) = site.RunInstaller(TestSite.InstallerPath, "--help");

            Assert.Equal(0, exitCode);
            Assert.Contains("USAGE:", output);
            Assert.Contains("--help, -h", output);
            Assert.Contains("--code=CODE", output);
            Assert.Contains("Run without arguments to start the normal update process.", output);
        }

        [Fact]
        public void InstallsTheGameSavesTheCodeAndLaunchesIt()
        {
            using var site = new TestSite();
            var (exitCode, output) = site.RunInstaller(TestSite.InstallerPath, "--code=AB12");

            Assert.Equal(0, exitCode);
            foreach (var file in new[] { "eagle0.exe", "readme.txt", "data/level1.dat" })
            {
                // Installed files must match the served ones byte for byte.
                Assert.Equal(File.ReadAllBytes(site.Served(file)), File.ReadAllBytes(site.Installed(file)));
            }
            Assert.True(File.Exists(site.Installed("manifest.txt")));
            Assert.Equal("{\"invitation_code\":\"AB12\"}", File.ReadAllText(site.Installed("invitation.json")));
            // The game inherits the installer's output, so its start line appears here.
            Assert.Contains("Eagle0 stand-in started", output);
        }

        [Fact]
        public void ExitDuringTheUpdateEndsTheInstaller()
        {
            using var site = new TestSite();
            // A server that takes the request and never answers keeps the update waiting.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // Started before the installer runs. xdotool waits for a visible window titled exactly
            // "Fendatix Installer" and clicks at 530,410 inside it, the point this test takes as
            // the Exit button.
            using var exitClick = Process.Start("xdotool", "search --sync --onlyvisible --name \"^Fendatix Installer$\" mousemove --window %1 530 410 click 1");

            // No arguments, and the server URL is overridden so the installer talks to the silent
            // listener.
            var (exitCode, output) = site.RunInstaller(CopyOfTheInstaller(site), "", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");
            silent.Stop();

            Assert.Equal(0, exitCode);
            Assert.Contains("Checking for installer updates...", output);
            // The game folder was never created, because no update reply ever came.
            Assert.False(Directory.Exists(site.GameDir));
        }

        [Fact]
        public void ReplacesItselfWithTheAdvertisedInstallerThenInstalls()
        {
            using var site = new TestSite();
            var oldBytes = File.ReadAllBytes(TestSite.InstallerPath);
            // Appending three bytes makes the advertised installer's hash differ from the running
            // one's.
            var newBytes = oldBytes.Concat(new byte[] { 1, 2, 3 }).ToArray();
            site.OfferInstaller(newBytes);

            var oldPath = CopyOfTheInstaller(site);
            var (_, output) = site.RunInstaller(oldPath, "");

            Assert.Equal(newBytes, File.ReadAllBytes(oldPath));
            // The old installer is kept beside the replacement as a ".backup" file.
            Assert.Equal(oldBytes, File.ReadAllBytes(oldPath + ".backup"));
            Assert.Equal(File.ReadAllBytes(site.Served("readme.txt")), File.ReadAllBytes(site.Installed("readme.txt")));
            Assert.Contains("Eagle0 stand-in started", output);
            // The temporary staging folder must be gone afterwards; output is passed as the
            // failure message.
            Assert.False(Directory.Exists(Path.Combine(site.Temp, "fendatix_installer_update")), output);
        }

        [Fact]
        public void ReplacementWaitsUntilTheOldInstallerIsFree()
        {
            using var site = new TestSite();
            var oldPath = CopyOfTheInstaller(site);
            // Out of reach for the first attempts, as while the old installer still holds it.
            File.Move(oldPath, oldPath + ".held");
            // A background task restores the file after 3 seconds, so replacement succeeds only if
            // the installer keeps retrying.
            _ = Task.Delay(3000).ContinueWith(_ => File.Move(oldPath + ".held", oldPath));

            // The built installer plays the new one, called with the path of the installer it
            // replaces.
            var (_, output) = site.RunInstaller(TestSite.InstallerPath, $"--replace-installer \"{oldPath}\"");

            Assert.True(File.Exists(oldPath + ".backup"), output);
            Assert.Equal(File.ReadAllBytes(TestSite.InstallerPath), File.ReadAllBytes(oldPath));
            Assert.Contains("Eagle0 stand-in started", output);
        }

        /// <summary>
        /// Copies the built installer and its libraries to a folder of the site and returns the
        /// copy's path.
        /// </summary>
        private static string CopyOfTheInstaller(TestSite site)
        {
            var oldDir = Path.Combine(site.Root, "old");
            Directory.CreateDirectory(oldDir);
            var builtDir = Path.GetDirectoryName(TestSite.InstallerPath);
            // Libraries are copied too, so the copy can load what it depends on from its own
            // folder.
            foreach (var file in Directory.GetFiles(builtDir).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll")))
            {
                File.Copy(file, Path.Combine(oldDir, Path.GetFileName(file)));
            }
            return Path.Combine(oldDir, "EagleInstaller.exe");
        }
    }
}
