using System.IO;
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
                Assert.Equal(File.ReadAllBytes(site.Served(file)), File.ReadAllBytes(site.Installed(file)));
            }
            Assert.True(File.Exists(site.Installed("manifest.txt")));
            Assert.Equal("{\"invitation_code\":\"AB12\"}", File.ReadAllText(site.Installed("invitation.json")));
            Assert.Contains("Eagle0 stand-in started", output);
        }
    }
}
