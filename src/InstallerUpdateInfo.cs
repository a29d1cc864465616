/*
 * Plain result of CheckForInstallerUpdate: whether an update exists, plus the new version and URL.
 */
namespace EagleInstaller
{
    public class InstallerUpdateInfo
    {
        public bool InstallerNeedsUpdate { get; set; }
        public string NewInstallerVersion { get; set; }
        public string NewInstallerUrl { get; set; }
    }
}
