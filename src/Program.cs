using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EagleInstaller
{
    class Program
    {
        /// <summary>
        /// The game executable and the invitation file both live under this per-user folder. The
        /// normal update is also run against it.
        /// </summary>
        private static readonly string FileLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eagle0");
        private static readonly string ExeLocation = Path.Combine(FileLocation, "eagle0.exe");
        private static readonly string InvitationFilePath = Path.Combine(FileLocation, "invitation.json");

        static async Task Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            // Only args[0] is checked. The path of the installer to replace must follow as
            // args[1].
            if (args.Length > 0 && args[0] == "--replace-installer")
            {
                await HandleInstallerReplacement(args);
                return;
            }

            // Clean up any leftover temporary installer files in the temp directory
            CleanupTempInstallerFiles();

            // Handle help flag
            if (args.Length > 0 && (args[0] == "--help" || args[0] == "-h"))
            {
                ShowHelp();
                return;
            }

            // Extract invitation code from command line
            string invitationCode = ExtractInvitationCode(args);

            // Create MainForm immediately
            var mainForm = new MainForm();
            // Must come before RunInstallerLogic starts, because every status and error line there
            // goes through Logger.
            Logger.Initialize(mainForm);
            mainForm.Show();
            mainForm.CreateControl();

            // Started before Application.Run so the update work proceeds while the message loop
            // shows the form. Application.Exit inside it ends the loop, and the task is then
            // awaited. When the user closes the window first, the task can never finish, as its
            // continuations need the ended loop, so it is not awaited and the process exits.
            // RunInstallerLogic catches all exceptions itself.
            var installerTask = RunInstallerLogic(mainForm, invitationCode);
            Application.Run(mainForm);
            if (installerTask.IsCompleted)
                await installerTask;
        }

        static async Task RunInstallerLogic(MainForm mainForm, string invitationCode)
        {
            try
            {
                // Determine CDN server
                string serverUrl = mainForm.ServerUrl;
                Logger.WriteLine($"Using server: {serverUrl}");

                if (!string.IsNullOrEmpty(invitationCode))
                {
                    Logger.WriteLine("Invitation code provided");
                }

                var updater = new EagleUpdater(serverUrl);

                // Check if installer needs update first
                var installerUpdate = await updater.CheckForInstallerUpdate();
                if (installerUpdate.InstallerNeedsUpdate)
                {
                    Logger.UpdateStatus("Installer update required...");

                    var success = await updater.DownloadAndLaunchNewInstaller(
                        installerUpdate.NewInstallerUrl, 
                        installerUpdate.NewInstallerVersion);

                    // On failure this falls through and continues with the current installer
                    // instead of stopping.
                    if (success)
                    {
                        Logger.UpdateStatus("New installer launched. Exiting current version.");
                        await Task.Delay(1000); // Brief delay to ensure new process started
                        Application.Exit();
                        return;
                    }
                    else
                    {
                        Logger.WriteError("Failed to download new installer, continuing with current version...");
                    }
                }

                // Proceed with normal installation
                if (await updater.MaybePerformUpdateWithRetries(FileLocation))
                {
                    // Save invitation code only after successful game installation
                    if (!string.IsNullOrEmpty(invitationCode))
                    {
                        SaveInvitationCode(invitationCode);
                    }

                    Logger.UpdateStatus("Launching Eagle0...");
                    Process.Start(ExeLocation);
                    Application.Exit();
                    return;
                }

                Logger.WriteError("Update failed!");
            }
            catch (Exception ex)
            {
                Logger.WriteError($"Unexpected error: {ex.Message}");
            }
        }
        
        private static void CleanupTempInstallerFiles()
        {
            try
            {
                // Clean up old temporary installer files in the temp directory
                string tempInstallerDir = Path.Combine(Path.GetTempPath(), "fendatix_installer_update");
                if (Directory.Exists(tempInstallerDir))
                {
                    Directory.Delete(tempInstallerDir, true);
                }
            }
            catch (Exception)
            {
                // Ignore cleanup errors - not critical
            }
        }

        static async Task HandleInstallerReplacement(string[] args)
        {
            if (args.Length < 2)
            {
                MessageBox.Show("Error: --replace-installer requires path to old installer", "Installer Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string oldInstallerPath = args[1];
            // Assembly.GetEntryAssembly() can be null. In that case this falls back to the expected
            // executable name next to the app.
            string currentInstallerPath = Assembly.GetEntryAssembly()?.Location ?? Path.Combine(AppContext.BaseDirectory, "EagleInstaller.exe");

            var progressForm = new Form
            {
                Text = "Updating Installer",
                Size = new System.Drawing.Size(400, 150),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen
            };

            var label = new Label
            {
                Text = "Updating installer, please wait...",
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            progressForm.Controls.Add(label);
            progressForm.Show();
            Application.DoEvents();

            try
            {
                // Wait for old installer to fully exit
                label.Text = "Waiting for previous installer to close...";
                Application.DoEvents();
                
                int maxWaitSeconds = 30;
                bool oldProcessExited = false;
                // Opening with FileShare.None only succeeds once no process holds the file, which
                // is taken as the old installer having exited. There are at most 30 attempts with
                // a 1 s delay after each failure, so roughly 30 s in all. A first-try success
                // skips the delay entirely.
                for (int i = 0; i < maxWaitSeconds && !oldProcessExited; i++)
                {
                    try
                    {
                        // Try to open the file exclusively to check if it's in use
                        using (var fs = File.Open(oldInstallerPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            oldProcessExited = true;
                            label.Text = "Previous installer has exited, proceeding...";
                            Application.DoEvents();
                        }
                    }
                    catch (IOException)
                    {
                        // File still in use, wait a bit more. The wait blocks this thread: an
                        // awaited delay would resume through the form's message loop, which no
                        // one runs while Main waits for this method.
                        label.Text = $"Waiting for previous installer to close... ({i + 1}s)";
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(1000);
                    }
                }

                if (!oldProcessExited)
                {
                    // Thrown before the backup step, so the old installer is still in place and
                    // the catch block finds nothing to restore.
                    throw new Exception($"Old installer process did not exit after {maxWaitSeconds} seconds");
                }

                // Create backup of old installer
                string backupPath = oldInstallerPath + ".backup";
                label.Text = "Backing up current installer...";
                Application.DoEvents();
                
                if (File.Exists(oldInstallerPath))
                {
                    if (File.Exists(backupPath))
                        File.Delete(backupPath);
                    File.Move(oldInstallerPath, backupPath);
                }
                Application.DoEvents();

                // Copy current installer to old path
                label.Text = "Installing new version...";
                Application.DoEvents();
                // Copies the running executable over the original installer path. The relaunch
                // below then starts the updated installer from its usual location.
                File.Copy(currentInstallerPath, oldInstallerPath, true);
                Application.DoEvents();

                // Start the new installer
                label.Text = "Launching updated installer...";
                Application.DoEvents();
                Process.Start(new ProcessStartInfo
                {
                    FileName = oldInstallerPath,
                    UseShellExecute = true
                });

                label.Text = "Launching new installer...";
                Application.DoEvents();

                // Exit this process immediately
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to replace installer: {ex.Message}", "Installer Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // Try to restore backup if it exists
                string backupPath = oldInstallerPath + ".backup";
                // Restores only when nothing is at the old path, so a new installer that was
                // already copied there is never overwritten by the backup.
                if (File.Exists(backupPath) && !File.Exists(oldInstallerPath))
                {
                    try
                    {
                        File.Move(backupPath, oldInstallerPath);
                        MessageBox.Show("Installer backup restored.", "Recovery", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception restoreEx)
                    {
                        MessageBox.Show($"Failed to restore backup: {restoreEx.Message}", "Recovery Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            finally
            {
                progressForm?.Close();
            }
        }

        private static string ExtractInvitationCode(string[] args)
        {
            // The first argument with either prefix wins. "--code=" with nothing after it yields
            // an empty string, which the IsNullOrEmpty checks treat as no code.
            foreach (string arg in args)
            {
                if (arg.StartsWith("--code=", StringComparison.OrdinalIgnoreCase))
                {
                    // 7 is the length of "--code=". For example, "--code=AB12" gives "AB12".
                    return arg.Substring(7);
                }
                if (arg.StartsWith("-code=", StringComparison.OrdinalIgnoreCase))
                {
                    // 6 is the length of "-code=".
                    return arg.Substring(6);
                }
            }
            return null;
        }

        private static void SaveInvitationCode(string code)
        {
            try
            {
                // Ensure directory exists
                Directory.CreateDirectory(FileLocation);
                
                // Create simple JSON with just the invitation code
                string json = $"{{\"invitation_code\":\"{code}\"}}";
                // Overwrites any invitation file saved by an earlier run.
                File.WriteAllText(InvitationFilePath, json);
                
                Logger.WriteLine($"Saved invitation code to {InvitationFilePath}");
            }
            catch (Exception ex)
            {
                Logger.WriteError($"Failed to save invitation code: {ex.Message}");
            }
        }

        static void ShowHelp()
        {
            Console.WriteLine("Eagle0 Installer");
            Console.WriteLine();
            Console.WriteLine("USAGE:");
            Console.WriteLine("  EagleInstaller.exe [OPTIONS]");
            Console.WriteLine();
            Console.WriteLine("OPTIONS:");
            Console.WriteLine("  --help, -h       Show this help message");
            Console.WriteLine("  --code=CODE      Invitation code for new account registration");
            Console.WriteLine();
            Console.WriteLine("NORMAL OPERATION:");
            Console.WriteLine("  Run without arguments to start the normal update process.");
            Console.WriteLine("  Downloads game files from assets.gamecdn.example CDN.");
        }

    }
}
