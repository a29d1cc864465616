using System.Net.Http;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Resources = System.Collections.Generic.Dictionary<string, string>;
using ShaDictionary = System.Collections.Generic.Dictionary<string, string>;
using Task = System.Threading.Tasks.Task;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using File = System.IO.File;
using HttpClient = System.Net.Http.HttpClient;
using Stream = System.IO.Stream;
using StreamReader = System.IO.StreamReader;
using UTF8Encoding = System.Text.UTF8Encoding;
using JsonSerializer = System.Text.Json.JsonSerializer;


namespace EagleInstaller
{
    /// <summary>
    /// Result of CheckForInstallerUpdate. When InstallerNeedsUpdate is false, the other two
    /// properties stay null. NewInstallerVersion is compared with the running executable's SHA-256
    /// hex.
    /// </summary>
    public class InstallerUpdateInfo
    {
        public bool InstallerNeedsUpdate { get; set; }
        public string NewInstallerVersion { get; set; }
        public string NewInstallerUrl { get; set; }
    }
}
