using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// The launcher's side of its self-update: it stages RaldaRa.zip beside a copy of
    /// RaldaRa.SelfUpdater.exe and starts that helper, which swaps the launcher and restarts it;
    /// the restarted launcher then cleans up after it.
    /// </summary>
    public static class LauncherSelfUpdateService
    {
        private const string LauncherName = "RaldaRa.exe";
        private const string HelperName = "RaldaRa.SelfUpdater.exe";
        private const string PackageName = "RaldaRa.zip";
        private const string InstallStateFileName = "install_dir.txt";
        private const long MaximumPackageBytes = 512L * 1024 * 1024;

        /// <summary>
        /// Waits for the helper that restarted this launcher, then removes finished stages and all
        /// backups but one.
        /// </summary>
        public static void CleanupAfterLauncherStart(string launcherDirectory, string[] args, CancellationToken token)
        {
            SelfUpdateStorage.WaitForHelperExit(launcherDirectory, args, token);
            SelfUpdateStorage.Cleanup(launcherDirectory, token);
        }

        /// <summary>
        /// The folder where the launcher was first run beside its helper, or null.
        /// </summary>
        public static string GetPersistedInstallDirectory()
        {
            try
            {
                string statePath = GetInstallStatePath();
                return File.Exists(statePath) ? File.ReadAllText(statePath, Encoding.UTF8).Trim() : null;
            }
            catch
            {
                return null;
            }
        }

        public static void SavePersistedInstallDirectory(string directory)
        {
            string statePath = GetInstallStatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            File.WriteAllText(statePath, directory ?? string.Empty, Encoding.UTF8);
        }

        /// <summary>
        /// Returns the path of the helper in the folder: a regular file with no link on its path
        /// and an MZ header. Throws otherwise.
        /// </summary>
        public static string EnsureInstalledSelfUpdater(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new FileNotFoundException("No launcher install folder is known.", HelperName);

            string helper = Path.Combine(Path.GetFullPath(directory), HelperName);
            SafeFileSystem.EnsureNoReparsePoints(helper);
            if (!File.Exists(helper))
                throw new FileNotFoundException("The launcher update helper is missing.", helper);
            using (FileStream input = File.OpenRead(helper))
                if (input.ReadByte() != 'M' || input.ReadByte() != 'Z')
                    throw new InvalidDataException("The launcher update helper is not a Windows executable: " + helper);
            return helper;
        }

        /// <summary>
        /// Stages version's RaldaRa.zip from the updater URL and a copy of the helper in a new stage
        /// under the launcher folder, then starts that copy to replace the launcher once the process
        /// processId has exited. A stage left by a failure is marked finished for cleanup.
        /// </summary>
        public static void StageAndStartUpdate(string launcherDirectory, string updaterUrl, int version, string sha256, string helperPath, int processId, CancellationToken token)
        {
            string target = Path.GetFullPath(launcherDirectory);
            string stage = Path.Combine(target, ".selfupdate", "staging", "v" + version + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N"));
            SafeFileSystem.EnsureNoReparsePoints(stage);
            Directory.CreateDirectory(stage);
            try
            {
                SelfUpdateStorage.MarkStageActive(target, stage);
                string package = Path.Combine(stage, PackageName);
                PatchDownloader.Download(updaterUrl + PackageName, package, MaximumPackageBytes, token);

                string stagedHelper = Path.Combine(stage, HelperName);
                File.Copy(helperPath, stagedHelper);
                if (File.Exists(helperPath + ".config"))
                    File.Copy(helperPath + ".config", stagedHelper + ".config");
                token.ThrowIfCancellationRequested();

                using (Process helper = Process.Start(new ProcessStartInfo
                {
                    FileName = stagedHelper,
                    WorkingDirectory = stage,
                    Arguments = "--package " + Quote(package) + " --target " + Quote(target) + " --sha256 " + sha256
                        + " --launcher " + LauncherName + " --restart " + LauncherName + " --pid " + processId,
                    UseShellExecute = false
                }))
                {
                    if (helper == null)
                        throw new IOException("Could not start the launcher update helper.");
                }
            }
            catch
            {
                try { SelfUpdateStorage.MarkStageFinished(target, stage); } catch { }
                throw;
            }
        }

        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        private static string GetInstallStatePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaRa", InstallStateFileName);
        }
    }
}
