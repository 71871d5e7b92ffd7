/*
 * Runs the BrasaLor updater as a separate mono process against a fresh temporary install folder,
 * then judges it only by the files it leaves. Each test builds an update zip, starts a copied
 * updater with the install folder and zip as arguments, and either waits for it to exit or waits
 * for an error in the updater's log and kills it.
 */
namespace BrasaLor.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;
    using Xunit;

    // One class: while one updater waits for IxneLin, every other updater would wait too.
    public class UpdateTests : IDisposable
    {
        private const string MainExe = "IxneLinTallyConnect.exe";

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own GUID-named folder;
        /// Dispose removes it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "BrasaLorTest_" + Guid.NewGuid().ToString("N"));
        private readonly string installDirectory;
        private readonly string standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MainExe);

        public UpdateTests()
        {
            installDirectory = Path.Combine(root, "install");
            Directory.CreateDirectory(installDirectory);
            // Every test starts with Lib.dll holding "old", so any other text afterwards shows the
            // update touched it.
            File.WriteAllText(Path.Combine(installDirectory, "Lib.dll"), "old");
        }

        [Fact]
        public void AppliesUpdateAndRestartsIxneLin()
        {
            File.Copy(standIn, Path.Combine(installDirectory, MainExe));
            string zip = MakeZip(standIn, "new");

            using (Process updater = StartUpdater(zip))
            {
                // A successful updater must close itself with exit code 0 within 60 seconds.
                Assert.True(updater.WaitForExit(60000), "the updater did not close by itself");
                Assert.Equal(0, updater.ExitCode);
            }

            Assert.Equal("new", File.ReadAllText(Path.Combine(installDirectory, "Lib.dll")));
            Assert.True(File.Exists(Path.Combine(installDirectory, "sub", "readme.txt")));
            // Assert.Single fails unless exactly one backup folder exists; its name must be eight
            // digits, an underscore and six digits.
            string backup = Assert.Single(Directory.GetDirectories(Path.Combine(installDirectory, "IxneLinBackup")));
            Assert.Matches(@"^\d{8}_\d{6}$", Path.GetFileName(backup));
            Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "Lib.dll")));
            // The pre-update EXE and the zipped one come from the same file, so the backup must
            // match it byte for byte.
            Assert.Equal(File.ReadAllBytes(standIn), File.ReadAllBytes(Path.Combine(backup, MainExe)));
            // The started program logs its current directory, so this also checks it was started
            // with the install folder as working directory.
            Assert.Contains("IxneLinTallyConnect started in " + installDirectory, WaitForText(Path.Combine(installDirectory, "IxneLinTallyConnect.log"), "started"));
        }

        [Fact]
        public void RefusesInstallFolderWithoutIxneLin()
        {
            // No EXE is copied into the install folder here, so the updater must refuse before
            // changing anything.
            string log = RunUntilFailure(MakeZip(standIn, "new"));

            Assert.Contains("IxneLin EXE was not found", log);
            // Only the original Lib.dll may remain: no backup folder and no extracted files.
            Assert.Equal(new[] { "Lib.dll" }, Directory.GetFileSystemEntries(installDirectory).Select(Path.GetFileName));
            Assert.Equal("old", File.ReadAllText(Path.Combine(installDirectory, "Lib.dll")));
        }

        [Fact]
        public void RollsBackWhenUpdatedExeIsEmpty()
        {
            File.Copy(standIn, Path.Combine(installDirectory, MainExe));
            string emptyExe = Path.Combine(root, "empty.exe");
            File.WriteAllBytes(emptyExe, new byte[0]);
            Directory.CreateDirectory(Path.Combine(installDirectory, "sub"));
            // The zip writes "readme" here, so finding "old" afterwards shows that overwritten
            // files in subfolders are restored too.
            File.WriteAllText(Path.Combine(installDirectory, "sub", "readme.txt"), "old");

            string log = RunUntilFailure(MakeZip(emptyExe, "new"));

            Assert.Contains("Updated application EXE is empty", log);
            Assert.Equal("old", File.ReadAllText(Path.Combine(installDirectory, "Lib.dll")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(installDirectory, "sub", "readme.txt")));
            Assert.Equal(File.ReadAllBytes(standIn), File.ReadAllBytes(Path.Combine(installDirectory, MainExe)));
            // Even after a rollback the original program must be started again; WaitForText throws
            // if its log never says so.
            WaitForText(Path.Combine(installDirectory, "IxneLinTallyConnect.log"), "started");
        }

        [Fact]
        public void GivesUpWhenIxneLinKeepsRunning()
        {
            File.Copy(standIn, Path.Combine(installDirectory, MainExe));
            string running = Path.Combine(root, MainExe);
            // Copying /bin/sleep under the EXE's name gives a long-lived process the updater
            // should treat as IxneLin still running; this needs a Unix-like host.
            File.Copy("/bin/sleep", running);

            // 120 seconds outlasts the updater's 30-second wait, so the wait must time out.
            using (Process ixneLin = Process.Start(running, "120"))
            {
                try
                {
                    string log = RunUntilFailure(MakeZip(standIn, "new"));

                    Assert.Contains("did not close within 30 seconds", log);
                    // No backup folder means the updater gave up before copying anything.
                    Assert.False(Directory.Exists(Path.Combine(installDirectory, "IxneLinBackup")));
                    Assert.Equal("old", File.ReadAllText(Path.Combine(installDirectory, "Lib.dll")));
                    WaitForText(Path.Combine(installDirectory, "IxneLinTallyConnect.log"), "started");
                }
                finally
                {
                    // Kill the sleeping process even when an assertion fails, so it does not
                    // outlive the test.
                    ixneLin.Kill();
                }
            }
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Zips root/zip, so every entry lies under app/; the success test expects those contents
        /// directly in the install folder. A second call in one test would fail, as the copied EXE
        /// and the zip already exist.
        /// </summary>
        private string MakeZip(string exe, string libText)
        {
            string content = Path.Combine(root, "zip", "app");
            Directory.CreateDirectory(Path.Combine(content, "sub"));
            File.Copy(exe, Path.Combine(content, MainExe));
            File.WriteAllText(Path.Combine(content, "Lib.dll"), libText);
            File.WriteAllText(Path.Combine(content, "sub", "readme.txt"), "readme");

            string zip = Path.Combine(root, "update.zip");
            ZipFile.CreateFromDirectory(Path.Combine(root, "zip"), zip);
            return zip;
        }

        private Process StartUpdater(string zip)
        {
            // A private copy makes the updater's BrasaLor.log land in root/updater, where
            // RunUntilFailure reads it.
            string updaterDirectory = Path.Combine(root, "updater");
            Directory.CreateDirectory(updaterDirectory);
            string updater = Path.Combine(updaterDirectory, "BrasaLor.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrasaLor.exe"), updater);

            // Each path is quoted because temp paths may contain spaces.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", $"\"{updater}\" \"{installDirectory}\" \"{zip}\"");
            startInfo.UseShellExecute = false;
            return Process.Start(startInfo);
        }

        // After a failure the window stays open: wait for the error in the log, then end the updater.
        private string RunUntilFailure(string zip)
        {
            using (Process updater = StartUpdater(zip))
            {
                try
                {
                    return WaitForText(Path.Combine(root, "updater", "BrasaLor.log"), "Update Error");
                }
                finally
                {
                    // Waiting after Kill ensures the process has ended before Dispose deletes
                    // root.
                    updater.Kill();
                    updater.WaitForExit();
                }
            }
        }

        private static string WaitForText(string file, string text)
        {
            // 900 polls 100 ms apart allow about 90 seconds; a missing file counts as empty text.
            for (int i = 0; i < 900; i++)
            {
                string content = File.Exists(file) ? File.ReadAllText(file) : string.Empty;
                if (content.Contains(text))
                {
                    return content;
                }

                Thread.Sleep(100);
            }

            throw new Exception(text + " was not found in " + file);
        }
    }
}
