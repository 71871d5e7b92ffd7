/*
 * Updates an installed IxneLin application from a ZIP file, showing each step in a small window.
 * The update starts when the form is first shown. It signals a shutdown event and then polls until
 * the main process has exited. Next it copies the install folder to a timestamped backup, extracts
 * the ZIP to a temporary folder, and copies the folder that holds the main EXE over the install
 * directory. Finally it checks the EXE and relaunches it. On any failure it restores the backup if
 * one was made, tries to restart the app, logs the error and shows a message box.
 */
namespace BrasaLor
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using System.Diagnostics;

    using DevExpress.Extention.Infra;

    /// <summary>
    /// The window is built by hand in InitializeUI. The fields below are filled by StartUpdate
    /// before any other step reads them.
    /// </summary>
    public class UpdateForm : Form
    {
        private const string ShutdownEventName = @"Global\IxneLin_Update_Shutdown";

        private Label lblStatus;
        private ProgressBar progressBar;

        private string installDirectory;
        private string updateZip;
        private string mainExe;
        /// <summary>
        /// Stays null until CreateBackup returns, so a rollback is only tried for failures that
        /// happen after the backup exists.
        /// </summary>
        private string backupDirectory;

        private IContainer components;

        public UpdateForm(string[] args)
        {
            InitializeUI();

            // The update runs from the Shown event rather than the constructor so the window is
            // visible while the status changes. Awaiting here keeps continuations on the UI
            // thread.
            Shown += async (sender, e) =>
            {
                await StartUpdate(args);
            };
        }

        private void InitializeUI()
        {
            Text = "IxneLin Update";
            Width = 500;
            Height = 180;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle =
                FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            lblStatus = new Label();
            lblStatus.Left = 25;
            lblStatus.Top = 20;
            lblStatus.Width = 430;
            lblStatus.Height = 40;
            lblStatus.Text =
                "Preparing IxneLin update...";

            progressBar = new ProgressBar();
            progressBar.Left = 25;
            progressBar.Top = 70;
            progressBar.Width = 430;
            progressBar.Height = 25;
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;

            Controls.Add(lblStatus);
            Controls.Add(progressBar);
        }

        /// <summary>
        /// The step order matters: the process must be gone before files are overwritten, and the
        /// backup must exist before the install starts. Progress values climb from 10 to 100, and
        /// each one must stay within the bar's range of 0 to 100.
        /// </summary>
        private async Task StartUpdate(string[] args)
        {
            try
            {
                // The arguments are read by position: the install directory comes first, then the
                // ZIP path, and any extra arguments are ignored.
                if (args == null || args.Length < 2)
                {
                    throw new Exception(
                        "Invalid updater parameters.\r\n\r\nRequired:\r\nInstallation Directory\r\nUpdate ZIP");
                }

                installDirectory = args[0];
                updateZip = args[1];
                mainExe = "IxneLinTallyConnect.exe";

                ValidateParameters();

                SetStatus("Requesting IxneLin shutdown...", 10);
                RequestIxneLinShutdown();

                SetStatus("Waiting for IxneLin to close...", 20);
                await WaitForIxneLinToExit();

                SetStatus("IxneLin closed successfully.", 30);
                await Task.Delay(500);

                SetStatus("Creating backup...", 40);
                backupDirectory = CreateBackup();

                SetStatus("Installing update...", 55);
                InstallUpdate();

                SetStatus("Verifying installation...", 80);
                VerifyInstallation();

                SetStatus("Starting IxneLin...", 90);
                StartIxneLin();

                SetStatus("Update completed successfully.", 100);

                await Task.Delay(1500);
                Application.Exit();
            }
            catch (Exception ex)
            {
                // A restart is attempted for every failure, including failures before the backup
                // or the shutdown wait. If the EXE cannot be launched, that error is only logged.
                try
                {
                    if (!string.IsNullOrWhiteSpace(backupDirectory) && Directory.Exists(backupDirectory))
                    {
                        Rollback(backupDirectory);
                    }
                }
                catch (Exception rollbackEx)
                {
                    LogManagerTally.Write($"Rollback Error: {rollbackEx}", LogType.Error);
                }

                try
                {
                    StartIxneLin();
                }
                catch (Exception restartEx)
                {
                    LogManagerTally.Write($"IxneLin Restart Error: {restartEx}", LogType.Error);
                }

                // On this path the form stays open after the message box, unlike the
                // Application.Exit on success.
                progressBar.Value = 0;

                LogManagerTally.Write($"Update Error: {ex}", LogType.Error);

                MessageBox.Show(
                    "Update failed.\r\n\r\n" + ex.Message,
                    "IxneLin Update",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the backup over the install directory, overwriting files with the same relative
        /// path. Errors are reported to the user here and not rethrown to the caller.
        /// </summary>
        private void Rollback(string backupDirectory)
        {
            try
            {
                SetStatus("Rolling back update...", 70);
                if (string.IsNullOrWhiteSpace(backupDirectory) || !Directory.Exists(backupDirectory))
                {
                    throw new Exception("Backup directory was not found:\r\n" + backupDirectory);
                }
                CopyDirectory(backupDirectory, installDirectory);
                SetStatus("Rollback completed successfully.", 85);
            }
            catch (Exception ex)
            {
                SetStatus("Rollback failed.", 90);

                MessageBox.Show(
                    "Update failed and rollback also failed.\r\n\r\n" + ex.Message,
                    "IxneLin Update",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void ValidateParameters()
        {
            if (!Directory.Exists(installDirectory))
            {
                throw new DirectoryNotFoundException(
                    "IxneLin installation directory was not found:\r\n" + installDirectory);
            }

            if (!File.Exists(updateZip))
            {
                throw new FileNotFoundException(
                    "Update ZIP was not found:\r\n" + updateZip);
            }

            string mainExePath = Path.Combine(installDirectory, mainExe);

            if (!File.Exists(mainExePath))
            {
                throw new FileNotFoundException(
                    "IxneLin EXE was not found:\r\n" + mainExePath);
            }
        }

        /// <summary>
        /// Signals a named event in the Global namespace that the running app may be waiting on. If
        /// the event does not exist, only the polling in WaitForIxneLinToExit is relied on. Other
        /// errors from OpenExisting, such as access denied, reach StartUpdate's catch.
        /// </summary>
        private void RequestIxneLinShutdown()
        {
            try
            {
                using (EventWaitHandle shutdownEvent = EventWaitHandle.OpenExisting(ShutdownEventName))
                {
                    shutdownEvent.Set();
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Event not available. Continue to process checking.
            }
        }

        private async Task WaitForIxneLinToExit()
        {
            // GetProcessesByName expects the name without the ".exe" extension.
            string processName = Path.GetFileNameWithoutExtension(mainExe);

            // 300 polls with a 100 ms delay give a timeout of about 30 seconds, matching the
            // message below.
            for (int i = 0; i < 300; i++)
            {
                Process[] processes = Process.GetProcessesByName(processName);

                bool exists = processes.Any(p =>
                {
                    try
                    {
                        // HasExited can throw, for example when the process cannot be queried.
                        // Such a process is counted as not running so it cannot stall the wait.
                        return !p.HasExited;
                    }
                    catch
                    {
                        return false;
                    }
                });

                // Each poll returns new Process objects, so they are disposed every iteration to
                // release their handles.
                foreach (Process process in processes)
                {
                    process.Dispose();
                }

                if (!exists)
                {
                    return;
                }

                await Task.Delay(100);
            }

            throw new Exception(
                "IxneLinTallyConnect.exe did not close within 30 seconds.\r\n\r\nPlease close IxneLin manually and try again.");
        }

        private string CreateBackup()
        {
            string backupRoot = Path.Combine(installDirectory, "IxneLinBackup");
            // Folder names are formatted to the second. Two runs in the same second share one
            // folder, and overwrite true on File.Copy lets that still succeed.
            string backupFolder = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(backupFolder);

            // The backup root sits inside the install directory, so it is filtered out. Without
            // the filter, earlier backups and the new folder would be copied into themselves.
            string[] filesToBackup = Directory.GetFiles(installDirectory, "*.*", SearchOption.AllDirectories)
                .Where(file =>
                    !file.StartsWith(backupRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            foreach (string file in filesToBackup)
            {
                // For example, install "C:\App" and file "C:\App\sub\a.dll" give "\sub\a.dll"
                // after Substring(6). Trimming the separator gives "sub\a.dll", because
                // Path.Combine would otherwise treat the leading slash as rooted.
                string relativePath = file.Substring(installDirectory.Length).TrimStart(Path.DirectorySeparatorChar);
                string destinationFile = Path.Combine(backupFolder, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                File.Copy(file, destinationFile, true);
            }

            return backupFolder;
        }

        private void InstallUpdate()
        {
            // A GUID in "N" format (32 hex digits) gives each run its own extraction folder. The
            // finally block removes it whether the copy succeeds or throws.
            string temporaryDirectory = Path.Combine(Path.GetTempPath(), "BrasaLor_" + Guid.NewGuid().ToString("N"));

            try
            {
                Directory.CreateDirectory(temporaryDirectory);

                ZipFile.ExtractToDirectory(updateZip, temporaryDirectory);

                string updateSourceDirectory = FindUpdateDirectory(temporaryDirectory);

                CopyDirectory(updateSourceDirectory, installDirectory);
            }
            finally
            {
                try
                {
                    if (Directory.Exists(temporaryDirectory))
                    {
                        Directory.Delete(temporaryDirectory, true);
                    }
                }
                catch
                {
                    // Ignore cleanup failure.
                }
            }
        }

        /// <summary>
        /// Uses the folder holding the first matching EXE that GetFiles returns, so a ZIP with a
        /// wrapping top-level folder still works. Files outside that folder are not installed.
        /// </summary>
        private string FindUpdateDirectory(string temporaryDirectory)
        {
            string[] exeFiles = Directory.GetFiles(
                temporaryDirectory,
                mainExe,
                SearchOption.AllDirectories);

            if (exeFiles.Length == 0)
            {
                throw new Exception(
                    "The update ZIP does not contain:\r\n" + mainExe);
            }

            return Path.GetDirectoryName(exeFiles[0]);
        }

        private void CopyDirectory(string sourceDirectory, string destinationDirectory)
        {
            // Files are only added or overwritten; nothing in the destination is deleted. Relative
            // paths are derived as in CreateBackup.
            Directory.CreateDirectory(destinationDirectory);

            string[] files = Directory.GetFiles(sourceDirectory, "*.*", SearchOption.AllDirectories);

            foreach (string sourceFile in files)
            {
                string relativePath = sourceFile.Substring(sourceDirectory.Length)
                    .TrimStart(Path.DirectorySeparatorChar);

                string destinationFile = Path.Combine(destinationDirectory, relativePath);

                Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));

                File.Copy(sourceFile, destinationFile, true);
            }
        }

        private void VerifyInstallation()
        {
            string mainExePath = Path.Combine(installDirectory, mainExe);

            if (!File.Exists(mainExePath))
            {
                throw new Exception(
                    "Updated application EXE was not found:\r\n" + mainExePath);
            }

            FileInfo fileInfo = new FileInfo(mainExePath);

            if (fileInfo.Length <= 0)
            {
                throw new Exception(
                    "Updated application EXE is empty:\r\n" + mainExePath);
            }

            // Opening the file for reading confirms it can be read. Every exception here,
            // including the "invalid" one thrown inside, is rewrapped with the "Unable to verify"
            // message.
            try
            {
                using (FileStream stream = new FileStream(mainExePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length <= 0)
                    {
                        throw new Exception("Updated application EXE is invalid.");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(
                    "Unable to verify updated application EXE.\r\n\r\n" + ex.Message);
            }
        }

        private void StartIxneLin()
        {
            string mainExePath = Path.Combine(installDirectory, mainExe);

            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = mainExePath,
                WorkingDirectory = installDirectory,
                UseShellExecute = true
            };

            Process.Start(processStartInfo);
        }

        /// <summary>
        /// Marshals to the UI thread when called from another thread. A progress value outside 0 to
        /// 100 would make the ProgressBar throw.
        /// </summary>
        private void SetStatus(string message, int progress)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() =>
                {
                    lblStatus.Text = message;
                    progressBar.Value = progress;
                }));
                return;
            }

            lblStatus.Text = message;
            progressBar.Value = progress;
        }

        protected override void Dispose(bool disposing)
        {
            // The container is disposed only when one was created, then the base form releases its
            // controls.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "UpdateForm";
        }
    }
}
