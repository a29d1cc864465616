/*
 * Each test builds a fresh TestSite, whose constructor publishes a signed manifest of eagle0.exe,
 * readme.txt and data/level1.dat and serves it on loopback, then drives an EagleUpdater at its
 * Url. A case is broken by rewriting the manifest, re-signing a chosen body, or changing a served
 * file after publishing. Logged swaps the process-wide console writer to capture progress lines,
 * which works because TestSite's assembly attribute turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace EagleInstaller.Tests
{
    /// <summary>
    /// The rules that the update and self-update jobs rest on, driven through EagleUpdater against
    /// the stand-in server. A case is broken by editing the published manifest or a served file.
    /// </summary>
    public class EagleUpdaterTests
    {
        /// <summary>
        /// Returns what the updater logged to the console while action ran.
        /// </summary>
        private static async Task<string> Logged(Func<Task> action)
        {
            var original = Console.Out;
            var log = new StringWriter();
            // The synchronized wrapper matters because the updater may write from other threads,
            // and a bare StringWriter is not thread-safe.
            Console.SetOut(TextWriter.Synchronized(log));
            try { await action(); }
            finally { Console.SetOut(original); }
            return log.ToString();
        }

        [Fact]
        public async Task RefusesAnEditedOrUnsignedManifest()
        {
            using var site = new TestSite();
            site.OfferInstaller(Encoding.UTF8.GetBytes("new installer"));
            var signed = File.ReadAllText(site.Manifest);
            Directory.CreateDirectory(site.GameDir);
            var updater = new EagleUpdater(site.Url);

            // The first manifest keeps the signature but changes the signed body. The second drops
            // everything up to and including the first '\n', which is the whole signature line.
            foreach (var manifest in new[] { signed.Replace("readme.txt", "readme.exe"), signed.Substring(signed.IndexOf('\n') + 1) })
            {
                File.WriteAllText(site.Manifest, manifest);
                await Assert.ThrowsAsync<ManifestSecurityException>(() => updater.MaybePerformUpdateWithRetries(site.GameDir));
                Assert.Empty(Directory.EnumerateFileSystemEntries(site.GameDir));
                // The installer headers from OfferInstaller are still in the body, so an update
                // may be reported only from a manifest whose signature checks out.
                Assert.False((await updater.CheckForInstallerUpdate()).InstallerNeedsUpdate);
            }
        }

        [Fact]
        public async Task ReportsAnInstallerUpdateOnlyWithBothHeaders()
        {
            using var site = new TestSite();
            var updater = new EagleUpdater(site.Url);

            // WriteManifest signs any body, so a manifest with headers and no file lines is still
            // validly signed.
            Cdn.Program.WriteManifest(site.Site, "# installer_version=abc123\n# installer_url=New.exe\n");
            var update = await updater.CheckForInstallerUpdate();
            Assert.True(update.InstallerNeedsUpdate);
            Assert.Equal("abc123", update.NewInstallerVersion);
            Assert.Equal("New.exe", update.NewInstallerUrl);

            // Each header on its own must not count as an installer update.
            foreach (var header in new[] { "# installer_version=abc123\n", "# installer_url=New.exe\n" })
            {
                Cdn.Program.WriteManifest(site.Site, header);
                Assert.False((await updater.CheckForInstallerUpdate()).InstallerNeedsUpdate);
            }
        }

        [Fact]
        public async Task DownloadsOnlyWhatChangedAndDeletesWhatWasRemoved()
        {
            using var site = new TestSite();
            var updater = new EagleUpdater(site.Url);
            // The first run installs all three files into an empty game folder.
            Assert.True(await updater.MaybePerformUpdateWithRetries(site.GameDir));

            var log = await Logged(async () => Assert.True(await updater.MaybePerformUpdateWithRetries(site.GameDir)));
            Assert.Contains("Files are up to date!", log);
            Assert.DoesNotContain("Downloading:", log);

            File.WriteAllText(site.Served("readme.txt"), "Welcome back");
            File.Delete(site.Served("data/level1.dat"));
            // Republishing signs the new hash of readme.txt and drops level1.dat from the
            // manifest.
            Cdn.Program.Publish(site.Site);
            log = await Logged(async () => Assert.True(await updater.MaybePerformUpdateWithRetries(site.GameDir)));
            // Lines are split on '\n' and trimmed of any '\r'. Only readme.txt may be fetched,
            // because eagle0.exe is unchanged.
            Assert.Equal(new[] { "Downloading: readme.txt" }, log.Split('\n').Where(l => l.StartsWith("Downloading:")).Select(l => l.Trim()));
            Assert.Equal("Welcome back", File.ReadAllText(site.Installed("readme.txt")));
            Assert.False(File.Exists(site.Installed("data/level1.dat")));
        }

        [Fact]
        public async Task GivesUpOnAServedFileThatDoesNotMatchItsHash()
        {
            using var site = new TestSite();
            // The manifest still holds the hash of "Welcome to Eagle0", so every download of
            // readme.txt fails its check.
            File.WriteAllText(site.Served("readme.txt"), "tampered after publishing");
            var updater = new EagleUpdater(site.Url);

            var log = await Logged(async () => Assert.False(await updater.MaybePerformUpdateWithRetries(site.GameDir)));
            Assert.Contains("Update attempt 3 of 3", log);
            Assert.False(File.Exists(site.Installed("readme.txt")));
            Assert.False(File.Exists(site.Installed("readme.txt.downloading")));
            // The recorded manifest lists eagle0.exe, in the "sha  path" form with two spaces, but
            // not the file that never verified.
            var recorded = File.ReadAllText(site.Installed("manifest.txt"));
            Assert.DoesNotContain("readme.txt", recorded);
            Assert.Contains("  eagle0.exe\n", recorded);
        }

        [Fact]
        public async Task NeverWritesAnEntryThatClimbsOutOfTheInstallFolder()
        {
            using var site = new TestSite();
            var served = Path.Combine(site.Site, "outside.txt");
            File.WriteAllText(served, "escaped");
            // The hash is genuine, so only the "../" path can be the reason the entry is refused.
            Cdn.Program.WriteManifest(site.Site, $"{Cdn.Program.Sha256Hex(served)}  ../outside.txt\n");
            Directory.CreateDirectory(site.GameDir);

            Assert.False(await new EagleUpdater(site.Url).MaybePerformUpdateWithRetries(site.GameDir));
            Assert.False(File.Exists(Path.Combine(site.GameDir, "..", "outside.txt")));
        }

        [Fact]
        public async Task DiscardsADownloadedInstallerWhoseHashDoesNotMatch()
        {
            using var site = new TestSite();
            site.OfferInstaller(Encoding.UTF8.GetBytes("new installer"));

            // 64 zeros has the length of a SHA-256 hex digest but is not the hash of "new
            // installer".
            Assert.False(await new EagleUpdater(site.Url).DownloadAndLaunchNewInstaller("EagleInstaller.exe", new string('0', 64)));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "fendatix_installer_update", "EagleInstaller_new.exe")));
        }
    }
}
