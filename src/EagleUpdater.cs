/*
 * Keeps a local install directory in step with a signed remote manifest of SHA-256 hashes, and
 * checks for and launches a newer installer. The remote manifest is fetched, and its Ed25519
 * signature is checked against a key from an embedded configuration resource. Its "hash  path"
 * lines are parsed into a path-to-hash dictionary, and comparing that with the local manifest's
 * dictionary gives the files to download and the files to delete. Downloads run concurrently under
 * a shared static semaphore, each into a temporary file that is moved into place only when its
 * hash matches. Up to three attempts are made, and after each failed one the local manifest is
 * rewritten to describe what is verified on disk.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ShaDictionary = System.Collections.Generic.Dictionary<string, string>;
using System.Diagnostics;
using System.Reflection;
using NSec.Cryptography;

namespace EagleInstaller
{
    class EagleUpdater
    {
        /// <summary>
        /// Result of one download. Kvp holds the remote path and its verified hash and is filled
        /// only when Success is true, so failures carry the default pair.
        /// </summary>
        struct FetchAttempt
        {
            public bool Success;
            public KeyValuePair<string, string> Kvp;
        }
        
        /// <summary>
        /// Compared against the manifest's installer_version value, so that value is matched
        /// against the SHA-256 hex of the running executable. "unknown" can never equal a
        /// 64-character hash.
        /// </summary>
        private static readonly string CurrentInstallerVersion = GetCurrentInstallerSHA();
        /// <summary>
        /// Static initializers run in textual order, so this dictionary is filled before the three
        /// fields below index into it. A missing manifest_name, remote_manifest_prefix or
        /// remote_asset_prefix key throws KeyNotFoundException, which surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        private static readonly Dictionary<string, string> ConfigFileEntries = ReadConfiguration();
        
        private static readonly string ManifestName = ConfigFileEntries["manifest_name"];
        /// <summary>
        /// Relative path of the remote manifest, resolved against ServiceUrl; e.g. prefix
        /// "manifests/" and name "files.sha" give "manifests/files.sha".
        /// </summary>
        private static readonly string RemoteManifestName = ConfigFileEntries["remote_manifest_prefix"] + ManifestName;
        private static readonly string RemotePrefix = ConfigFileEntries["remote_asset_prefix"];

        private readonly HttpClient _httpClient;
        /// <summary>
        /// Shared by all instances, so at most DownloadSlots file downloads run at once in the
        /// process. DownloadSlots is a compile-time const, so it can be used here before its
        /// declaration.
        /// </summary>
        private static readonly SemaphoreSlim Pool = new SemaphoreSlim(DownloadSlots, DownloadSlots);
        private const int DownloadSlots = 8;
        /// <summary>
        /// Number of full update passes MaybePerformUpdateWithRetries makes before it reports
        /// failure.
        /// </summary>
        private const int RetryCount = 3;
        
        private static readonly string ManifestPublicKeyB64;
        
        /// <summary>
        /// Runs after all static field initializers, so ConfigFileEntries is already loaded. An
        /// absent key leaves the public key null, and every manifest verification then throws.
        /// </summary>
        static EagleUpdater()
        {
            ManifestPublicKeyB64 = ConfigFileEntries.TryGetValue("manifest_public_key", out string key) ? key : null;
        }

        /// <summary>
        /// Base address that every relative download path is resolved against by standard URI
        /// rules, so a base path without a trailing slash loses its last segment.
        /// </summary>
        Uri ServiceUrl { get; set; }

        #region Installer self-update check

        /// <summary>
        /// Hashes the running executable's file with SHA-256 and returns 64 lowercase hex
        /// characters. Any failure, such as an unreadable path, yields "unknown".
        /// </summary>
        private static string GetCurrentInstallerSHA()
        {
            try
            {
                // Falls back to EagleInstaller.exe in the app base directory only when there is no
                // entry assembly.
                string exePath = Assembly.GetEntryAssembly()?.Location ?? Path.Combine(AppContext.BaseDirectory, "EagleInstaller.exe");
                using var sha256 = SHA256.Create();
                using var stream = File.OpenRead(exePath);
                var hash = sha256.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        #endregion

        #region Private

        /// Returns a list of resource paths to write
        private List<string> Discrepancies(ShaDictionary desired, ShaDictionary present)
        {
            // Returns the desired paths whose hash is absent or different in present, and ignores
            // paths that exist only in present. E.g. desired {a:1, b:2} and present {a:1, b:3,
            // c:4} give [b].
            return new List<string>(desired
                .Where((kvp) => !present.ContainsKey(kvp.Key) || !present[kvp.Key].Equals(kvp.Value))
                .Select((kvp) => kvp.Key));
        }
        
        /// <summary>
        /// Parses the embedded configuration.txt resource into key/value pairs. A missing resource
        /// gives a null stream, which makes the StreamReader constructor throw.
        /// </summary>
        private static Dictionary<string, string> ReadConfiguration()
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("EagleInstaller.configuration.txt");
            using var reader = new StreamReader(stream);
            var s = reader.ReadToEnd();
            if (string.IsNullOrEmpty(s))
            {
                return new Dictionary<string, string>();
            }

            var result = new Dictionary<string, string>();
            using (var lineReader = new StringReader(s))
            {
                string line;
                while ((line = lineReader.ReadLine()) != null)
                {
                    // Blank lines, and lines whose first non-space character is '#', are skipped.
                    if (!string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#"))
                    {
                        // Splits on the first " = " with spaces on both sides, and keys and values
                        // are not trimmed. "a = b = c" gives key "a" and value "b = c". "a=b" is
                        // ignored, and a line starting with " = " is skipped because the index
                        // must be above zero. Later duplicate keys overwrite earlier ones.
                        var equalsIndex = line.IndexOf(" = ");
                        if (equalsIndex > 0)
                        {
                            var key = line.Substring(0, equalsIndex);
                            var value = line.Substring(equalsIndex + 3);
                            result[key] = value;
                        }
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Returns null when there is no local manifest. ShasFromText treats null as an empty set,
        /// so every remote file is then downloaded.
        /// </summary>
        private static async Task<string> LocalManifestText(string existingManifestPath)
        {
            return !File.Exists(existingManifestPath)
                ? null
                : await Task.Run(() => File.ReadAllText(existingManifestPath));
        }
        
        private async Task<string> RemoteManifestText()
        {
            // Throws on a failed request or a non-success status. MaybePerformUpdateWithRetries
            // lets this propagate, while CheckForInstallerUpdate catches it.
            using var response = await _httpClient.GetAsync(new Uri(ServiceUrl, RemoteManifestName));
            response.EnsureSuccessStatusCode();
            using var responseStream = await response.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(responseStream);
            var manifestContent = await reader.ReadToEndAsync();
            // Returns the manifest without its signature line, and that stripped text is what gets
            // compared with and written to the local manifest.
            return VerifyManifestSignature(manifestContent);
        }
        
        /// <summary>
        /// Expects the first line to be "# signature=&lt;base64&gt;" and the Ed25519 signature to
        /// cover the UTF-8 bytes of all following lines rejoined with "\n". Returns that content,
        /// or throws ManifestSecurityException.
        /// </summary>
        private static string VerifyManifestSignature(string manifestText)
        {
            if (string.IsNullOrEmpty(manifestText))
            {
                throw new ManifestSecurityException("Manifest is empty");
            }
            
            if (string.IsNullOrEmpty(ManifestPublicKeyB64))
            {
                Logger.WriteError("SECURITY ERROR: No public key configured for manifest verification");
                throw new ManifestSecurityException("No public key configured for manifest verification");
            }
            
            var lines = manifestText.Split('\n');
            if (lines.Length == 0 || !lines[0].TrimStart().StartsWith("# signature="))
            {
                Logger.WriteError("SECURITY ERROR: Manifest is not signed");
                throw new ManifestSecurityException("Manifest is not signed");
            }
            
            var signatureLine = lines[0];
            // Takes everything after the first '=', so trailing base64 padding '=' characters
            // survive.
            var signatureB64 = signatureLine.Substring(signatureLine.IndexOf('=') + 1).Trim();
            // Rejoining with "\n" reproduces the exact text after the first newline, including any
            // trailing newline, and the signature is checked over exactly these bytes.
            var content = string.Join("\n", lines.Skip(1));
            
            try
            {
                var signatureBytes = Convert.FromBase64String(signatureB64);
                var publicKeyBytes = Convert.FromBase64String(ManifestPublicKeyB64);
                var contentBytes = Encoding.UTF8.GetBytes(content);

                if (VerifyEd25519Signature(publicKeyBytes, contentBytes, signatureBytes))
                {
                    Logger.WriteLine("Manifest signature verified successfully");
                    return content;
                }
                else
                {
                    Logger.WriteError("SECURITY ERROR: Manifest signature is INVALID!");
                    Logger.WriteError("This could indicate a compromised or tampered manifest.");
                    throw new ManifestSecurityException("Manifest signature verification failed");
                }
            }
            catch (ManifestSecurityException)
            {
                // Rethrown unchanged so the generic handler below does not wrap it a second time.
                throw;
            }
            catch (Exception ex)
            {
                // Base64 decoding errors and any other failure land here and become a
                // ManifestSecurityException.
                Logger.WriteError($"SECURITY ERROR: Failed to verify manifest signature: {ex.Message}");
                throw new ManifestSecurityException($"Manifest signature verification error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Imports the key as a raw 32-byte Ed25519 public key with NSec. A malformed key or any
        /// other exception is logged and reported as a failed verification instead of being thrown.
        /// </summary>
        private static bool VerifyEd25519Signature(byte[] publicKeyBytes, byte[] data, byte[] signature)
        {
            try
            {
                var algorithm = SignatureAlgorithm.Ed25519;
                var publicKey = PublicKey.Import(algorithm, publicKeyBytes, KeyBlobFormat.RawPublicKey);
                return algorithm.Verify(publicKey, data, signature);
            }
            catch (Exception ex)
            {
                Logger.WriteError($"Ed25519 verification error: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Parses lines split on two spaces into a path-to-hash dictionary, skipping empty lines
        /// and lines starting with '#', including the installer_version and installer_url headers.
        /// E.g. "ab12  data/x.bin" maps "data/x.bin" to "ab12". A repeated path makes ToDictionary
        /// throw, and so does a line without a double space, because its second part is missing.
        /// </summary>
        private static ShaDictionary ShasFromText(string text)
        {
            return text == null || text.Length == 0
                ? new ShaDictionary()
                : new List<string>(text.Split('\n')
                        .Where(str => str.Length > 0 && str[0] != '#').ToList())
                    .Select(str => str.Split(new[] { "  " }, StringSplitOptions.None))
                    .ToDictionary(strs => strs[1], strs => strs[0]);
        }
        
        /// <summary>
        /// Produces the format ShasFromText reads: one "hash  path" line per entry, each ending in
        /// a newline, with no signature line. Lines follow dictionary enumeration order.
        /// </summary>
        private static string TextFromShas(ShaDictionary shas)
        {
            var result = "";
            foreach (var kvp in shas)
            {
                result += kvp.Value + "  " + kvp.Key + "\n";
            }

            return result;
        }

        /// <summary>
        /// Maps a '/'-separated manifest path onto localDir. Throws UpdaterFailureException when
        /// the resolved full path is not inside localDir, which rejects ".." segments and rooted
        /// parts that Path.Combine would otherwise let escape. E.g. localDir C:\Game with
        /// "a/../../x" resolves to C:\x and is refused.
        /// </summary>
        private static string WritePathFromRemotePath(string remotePath, string localDir)
        {
            var parts = remotePath.Split('/');
            var dir = localDir;
            foreach (var part in parts)
            {
                dir = Path.Combine(dir, part);
            }

            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(localDir) ? "." : localDir);
            // The trailing separator keeps a sibling such as C:\Game2 from passing the prefix test
            // for C:\Game.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            var targetFull = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
            if (!targetFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdaterFailureException($"Manifest entry points outside the install directory: {remotePath}");
            }

            return dir;
        }

        /// <summary>
        /// Downloads one file into "&lt;target&gt;.downloading", hashing it while writing, and
        /// replaces the target only when the lowercase hex hash equals expectedSha exactly, so
        /// manifest hashes must be lowercase. Errors inside the try delete the temp file and return
        /// a failed attempt. An escaping path throws before the try and faults the task instead.
        /// </summary>
        private async Task<FetchAttempt> FetchAndWriteOne(string remotePath, string localDir, string expectedSha)
        {
            var writePath = WritePathFromRemotePath(remotePath, localDir);
            var tempPath = writePath + ".downloading";

            Directory.CreateDirectory(Path.GetDirectoryName(writePath));

            // Awaited outside the try, so the Release in finally runs only for a slot that was
            // actually taken.
            await Pool.WaitAsync();

            try
            {
                using var response = await _httpClient.GetAsync(new Uri(ServiceUrl, RemotePrefix + remotePath));
                response.EnsureSuccessStatusCode();
                using var responseStream = await response.Content.ReadAsStreamAsync();
                using var sha = SHA256.Create();
                using (var fileStream = File.Create(tempPath))
                {
                    var buffer = new byte[81920];
                    int bytesRead;
                    while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        // Hashing each buffer as it is written avoids reading the file back
                        // afterwards.
                        sha.TransformBlock(buffer, 0, bytesRead, null, 0);
                    }
                }

                // Finalizing with an empty block is required before Hash can be read.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                var hash = sha.Hash;

                var toCompare = BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
                if (toCompare.Equals(expectedSha))
                {
                    // File.Move does not overwrite an existing file, so the old target is deleted
                    // first.
                    if (File.Exists(writePath))
                    {
                        File.Delete(writePath);
                    }
                    File.Move(tempPath, writePath);
                    Logger.WriteLine($"✓ Verified and saved: {remotePath}");
                    return new FetchAttempt { Success = true, Kvp = new KeyValuePair<string, string>(remotePath, toCompare) };
                }
                else
                {
                    try { File.Delete(tempPath); } catch { }
                    Logger.WriteError($"✗ SHA mismatch for {remotePath}");
                }

                return new FetchAttempt { Success = false };
            }
            catch (TaskCanceledException ex)
            {
                try { File.Delete(tempPath); } catch { }
                Logger.WriteError($"Download cancelled: {ex.Message}");
                return new FetchAttempt { Success = false };
            }
            catch (HttpRequestException ex)
            {
                try { File.Delete(tempPath); } catch { }
                Logger.WriteError($"Network error: {ex.Message}");
                return new FetchAttempt { Success = false };
            }
            catch (Exception ex)
            {
                try { File.Delete(tempPath); } catch { }
                Logger.WriteError($"Download failed: {ex.Message}");
                return new FetchAttempt { Success = false };
            }
            finally
            {
                Pool.Release();
            }
        }
        #endregion

        #region Public interface
        
        /// <summary>
        /// Reads the installer_version and installer_url header lines from the verified manifest
        /// and reports an update when the version differs from this executable's hash. Only the
        /// first occurrence of each header counts. A missing header, or any failure including a bad
        /// signature, reports no update.
        /// </summary>
        public async Task<InstallerUpdateInfo> CheckForInstallerUpdate()
        {
            try
            {
                Logger.WriteLine("Checking for installer updates...");
                
                var manifestText = await RemoteManifestText();
                var lines = manifestText.Split('\n');
                
                var versionLine = lines.FirstOrDefault(l => l.TrimStart().StartsWith("# installer_version="));
                var urlLine = lines.FirstOrDefault(l => l.TrimStart().StartsWith("# installer_url="));

                if (versionLine != null && urlLine != null)
                {
                    // Splitting into at most two parts keeps any later '=' inside the value, e.g.
                    // in a URL query string.
                    var newVersion = versionLine.Split(new[] { '=' }, 2)[1].Trim();
                    var newUrl = urlLine.Split(new[] { '=' }, 2)[1].Trim();

                    // When hashing the executable failed, CurrentInstallerVersion is "unknown",
                    // and any published version then counts as new.
                    if (newVersion != CurrentInstallerVersion)
                    {
                        Logger.WriteLine($"New installer version available: {newVersion} (current: {CurrentInstallerVersion})");
                        return new InstallerUpdateInfo
                        {
                            InstallerNeedsUpdate = true,
                            NewInstallerVersion = newVersion,
                            NewInstallerUrl = newUrl
                        };
                    }
                }
                
                Logger.WriteLine("Installer is up to date");
                return new InstallerUpdateInfo { InstallerNeedsUpdate = false };
            }
            catch (Exception ex)
            {
                Logger.WriteError($"Failed to check for installer updates: {ex.Message}");
                return new InstallerUpdateInfo { InstallerNeedsUpdate = false };
            }
        }
        
        /// <summary>
        /// Brings localPath in line with the remote manifest and returns true once no desired file
        /// differs, or false after RetryCount attempts. Errors fetching or verifying the manifest
        /// are not caught here.
        /// </summary>
        public async Task<bool> MaybePerformUpdateWithRetries(string localPath)
        {
            var existingManifestPath = Path.Combine(localPath, ManifestName);
            
            Logger.UpdateStatus("Loading old manifest...");
            var existingText = await LocalManifestText(existingManifestPath);
            
            Logger.UpdateStatus("Fetching new manifest...");
            var newText = await RemoteManifestText();
            
            // The local manifest is only ever written from stripped content or TextFromShas, so
            // equal text means every file already matches.
            if (existingText != null && existingText.Equals(newText))
            {
                Logger.UpdateStatus("Files are up to date!");
                return true;
            }

            var existingFiles = ShasFromText(existingText);
            var desiredFiles = ShasFromText(newText);
            // Used only to measure progress between attempts, since AttemptUpdate works out its
            // own download list.
            var discrepancies = Discrepancies(desiredFiles, existingFiles);
            
            for (int retry = 0; retry < RetryCount; ++retry)
            {
                Logger.UpdateStatus($"Update attempt {retry + 1} of {RetryCount}...");
                // AttemptUpdate mutates and returns the dictionary it is given, so existingFiles
                // keeps tracking what is verified on disk across retries.
                var newExisting = await AttemptUpdate(localPath, desiredFiles, existingFiles);
                var newDiscrepancies = Discrepancies(desiredFiles, newExisting);
                if (newDiscrepancies.Count == 0)
                {
                    Logger.UpdateStatus("Update completed successfully!");
                    Logger.WriteLine("Writing downloaded manifest...");
                    // The downloaded text is saved only after every file matches, so the equality
                    // check above short-circuits on the next run.
                    File.WriteAllText(existingManifestPath, newText);
                    return true;
                }

                Logger.WriteLine("There are still some discrepancies.");
                // Progress is judged by count alone, and discrepancies is replaced only when that
                // count changed.
                if (newDiscrepancies.Count == discrepancies.Count)
                {
                    Logger.WriteLine("We don't seem to be making progress.");
                }
                else
                {
                    Logger.WriteLine("Some progress made. Remaining discrepancies:");
                    newDiscrepancies.ForEach((s) => { Logger.WriteLine("   " + s); });
                    discrepancies = newDiscrepancies;
                }
                
                Logger.WriteLine("Writing out the current state.");
                // Records the verified state, so a later attempt or run downloads only the files
                // that still differ.
                File.WriteAllText(existingManifestPath, TextFromShas(newExisting));
                existingFiles = newExisting;
            }
            
            Logger.WriteError($"Exhausted {RetryCount} attempts. Update failed.");
            return false;
        }

        /// <summary>
        /// Deletes local files missing from desiredFiles and concurrently downloads those whose
        /// hash is missing or different. Returns existingFiles, updated in place with each removal
        /// and each verified download. Any exception is logged, and the dictionary is returned as
        /// far as it was updated.
        /// </summary>
        public async Task<ShaDictionary> AttemptUpdate(string localPath, ShaDictionary desiredFiles, ShaDictionary existingFiles)
        {
            try
            {
                // The query is lazy: the async lambdas start only when Task.WhenAll enumerates it
                // below. As a result, deletions and up-to-date logging happen first, and the
                // filter sees existingFiles after removals.
                var downloadTasks = desiredFiles
                    .Where(newItem => !existingFiles.ContainsKey(newItem.Key) ||
                                      !existingFiles[newItem.Key].Equals(newItem.Value))
                    .Select(async remotePathAndSha =>
                {
                    Logger.WriteLine($"Downloading: {remotePathAndSha.Key}");
                    return await FetchAndWriteOne(remotePathAndSha.Key, localPath, remotePathAndSha.Value);
                });

                // ToList materializes the keys before ForEach removes them, so the dictionary is
                // not modified while being enumerated. File.Delete does not throw when the file is
                // already gone.
                existingFiles.Where(oldItem => !desiredFiles.ContainsKey(oldItem.Key))
                    .Select(oldItem => oldItem.Key)
                    .ToList()
                    .ForEach(path =>
                    {
                        var deletePath = WritePathFromRemotePath(path, localPath);
                        Logger.WriteLine($"Deleting: {deletePath}");
                        File.Delete(deletePath);
                        existingFiles.Remove(path);
                    });

                desiredFiles.Where(newItem => existingFiles.ContainsKey(newItem.Key) && 
                                              existingFiles[newItem.Key].Equals(newItem.Value))
                    .Select(newItem => newItem.Key)
                    .ToList()
                    .ForEach(path => Logger.WriteLine($"Up to date: {path}"));

                // If any download task faulted, WhenAll rethrows and control goes to the catch
                // below before results are recorded.
                var downloadResults = await Task.WhenAll(downloadTasks);
                // Only successful attempts carry a meaningful Kvp. Failed paths stay absent or
                // keep their old hash, so Discrepancies still reports them.
                downloadResults.Where(fa => fa.Success)
                    .Select(fa => fa.Kvp)
                    .ToList()
                    .ForEach(kvp => existingFiles[kvp.Key] = kvp.Value);

                if (downloadResults.ToList().TrueForAll(fa => fa.Success))
                {
                    Logger.WriteLine("All downloads completed successfully.");
                }
                else
                {
                    Logger.WriteError("Some file downloads failed!");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"Unexpected exception: {ex}");
            }
            
            return existingFiles;
        }
        
        #endregion

        /// <summary>
        /// Empty strings are also rejected with ArgumentNullException. Each instance owns its own
        /// HttpClient, while the download semaphore is shared.
        /// </summary>
        public EagleUpdater(string serverUrl)
        {    
            if (string.IsNullOrEmpty(serverUrl))
            {
                throw new ArgumentNullException(nameof(serverUrl));
            }
            ServiceUrl = new Uri(serverUrl);
            _httpClient = new HttpClient();
        }

        #region Download and launch new installer

        /// <summary>
        /// Downloads "assets/" plus installerUrl, relative to ServiceUrl, into a fixed temp file
        /// and checks its SHA-256 against expectedSha ignoring case. Then starts it with
        /// --replace-installer and the current executable path. Returns true only when the new
        /// process is still running half a second after starting, and false on any exception.
        /// </summary>
        public async Task<bool> DownloadAndLaunchNewInstaller(string installerUrl, string expectedSha)
        {
            try
            {
                Logger.UpdateStatus("Downloading new installer...");
                
                var tempDir = Path.Combine(Path.GetTempPath(), "fendatix_installer_update");
                Directory.CreateDirectory(tempDir);
                
                var newInstallerPath = Path.Combine(tempDir, "EagleInstaller_new.exe");
                
                using (var response = await _httpClient.GetAsync(new Uri(ServiceUrl, "assets/" + installerUrl)))
                {
                    response.EnsureSuccessStatusCode();
                    var totalBytes = response.Content.Headers.ContentLength;
                    using var responseStream = await response.Content.ReadAsStreamAsync();
                    using var fileStream = File.Create(newInstallerPath);

                    var buffer = new byte[8192];
                    long totalBytesRead = 0;
                    int bytesRead;
                    int lastProgressDots = 0;
                    
                    while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalBytesRead += bytesRead;
                        
                        if (totalBytes.HasValue)
                        {
                            // Percent of the Content-Length read so far; e.g. 5,242,880 of
                            // 20,971,520 bytes gives 25.
                            var percent = (int)((totalBytesRead * 100) / totalBytes.Value);
                            Logger.UpdateStatus($"Downloading new installer... {percent}%");
                        }
                        else
                        {
                            // Without a length, progress advances one step per 10,240 bytes, and
                            // dots % 20 cycles the dot count from 0 to 19. E.g. 215,040 bytes is
                            // step 21 and shows one dot.
                            var dots = (int)(totalBytesRead / 10240);
                            if (dots > lastProgressDots)
                            {
                                lastProgressDots = dots;
                                var progressDots = new string('.', Math.Min(dots % 20, 20));
                                Logger.UpdateStatus($"Downloading new installer{progressDots}");
                            }
                        }
                    }
                }

                Logger.UpdateStatus("Verifying installer integrity...");
                string actualSha;
                using (var sha256 = SHA256.Create())
                using (var stream = File.OpenRead(newInstallerPath))
                {
                    var hash = sha256.ComputeHash(stream);
                    actualSha = BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
                }
                
                // Compared ignoring case, unlike the exact match in FetchAndWriteOne.
                if (!actualSha.Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.WriteError($"SECURITY ERROR: Installer SHA mismatch!");
                    Logger.WriteError($"  Expected: {expectedSha}");
                    Logger.WriteError($"  Got:      {actualSha}");
                    try { File.Delete(newInstallerPath); } catch { }
                    return false;
                }
                
                Logger.WriteLine("✓ Installer verified: SHA256 matches");
                await Task.Delay(500);
                
                Logger.WriteLine("New installer downloaded successfully");
                
                var currentExePath = Assembly.GetEntryAssembly()?.Location ?? Path.Combine(AppContext.BaseDirectory, "EagleInstaller.exe");
                // The current executable path is quoted so a path with spaces stays one argument.
                // UseShellExecute lets the shell start the file.
                var startInfo = new ProcessStartInfo
                {
                    FileName = newInstallerPath,
                    Arguments = $"--replace-installer \"{currentExePath}\"",
                    UseShellExecute = true
                };
                
                Logger.WriteLine($"About to launch: {newInstallerPath}");
                Logger.WriteLine($"With arguments: {startInfo.Arguments}");
                Logger.WriteLine($"File exists: {File.Exists(newInstallerPath)}");
		
                Logger.UpdateStatus("Launching new installer...");
                var process = Process.Start(startInfo);
                if (process == null)
                {
                    Logger.WriteError("Failed to start new installer process");
                    return false;
                }
                
                Logger.WriteLine($"New installer process started with ID: {process.Id}");
                await Task.Delay(500);
                
                // A process that has exited within 500 ms counts as a failed launch. One still
                // running is reported as success without further checks.
                if (process.HasExited)
                {
                    Logger.WriteError($"New installer process exited immediately with code: {process.ExitCode}");
                    return false;
                }
                
                Logger.WriteLine("New installer appears to be running successfully");
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteError($"Failed to download or launch new installer: {ex}");
                return false;
            }
        }
        #endregion
    }
}
