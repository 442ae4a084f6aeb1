/*
 * Handles the second, Essence game client: its screen texts, switching the active client, picking
 * and checking its own install folder, and downloading and installing patch archives.
 * StartOrInstall sends an Essence client with no folder or no game executable to
 * BeginEssenceInstall, which may run the folder prompt in ChooseEssenceDirectory and
 * PrepareEssenceDirectory before starting a full update. DownloadAndUnpacking spreads files over
 * parallel workers running DownloadAndInstallFile. The workers share the _allBytes counter, which
 * a one-second timer reads for the speed display. Only one worker at a time installs an archive,
 * because each install runs under _unpackingLock.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Models;
using Updater.Properties;
using Updater.UtilsClasses;
using WpfTabControl = System.Windows.Controls.TabControl;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace Updater
{
    public partial class MainWindow
    {
        /// <summary>
        /// Every text has three language variants passed to T. ClearValue removes any locally set
        /// IsEnabled, so the Start and full-check buttons take their enabled state from
        /// lower-precedence sources again.
        /// </summary>
        private void ApplyEssenceClientUi()
        {
            HeroSubtitleText.Text = T(
                "LINEAGE II ESSENCE · ОТКРЫТЫЙ БЕТА-ТЕСТ",
                "LINEAGE II ESSENCE · OPEN BETA",
                "LINEAGE II ESSENCE · เบต้าเปิด");
            HeroDescriptionText.Text = T(
                "Второй сервер RaldaRa на основе Lineage II Essence. Клиент устанавливается в отдельную папку и не затрагивает клиент PvP.",
                "The second RaldaRa server, built on Lineage II Essence. Its client installs into a separate folder and does not touch the PvP client.",
                "เซิร์ฟเวอร์ที่สองของ RaldaRa บนพื้นฐาน Lineage II Essence ไคลเอนต์จะติดตั้งในโฟลเดอร์แยกและไม่กระทบไคลเอนต์ PvP");
            HeroServerStateText.Text = GetEssenceStateLabel();
            EssenceInfoBadgeText.Text = GetEssenceStateLabel();
            EssenceInfoLine2.Text = T(
                "Клиент Essence хранится в своей папке — её можно изменить в настройках. Мастер-аккаунт общий для обоих серверов.",
                "The Essence client is kept in its own folder; you can change it in the settings. One master account works for both servers.",
                "ไคลเอนต์ Essence เก็บในโฟลเดอร์ของตัวเอง เปลี่ยนได้ในการตั้งค่า บัญชีหลักเดียวใช้ได้กับทั้งสองเซิร์ฟเวอร์");

            StartButton.ClearValue(IsEnabledProperty);
            FullCheck.ClearValue(IsEnabledProperty);
        }

        /// <summary>
        /// Increments _clientOperationGeneration and clears _pendingClientUpdate before refreshing,
        /// so an update queued for the previously active client does not carry over to the new one.
        /// </summary>
        private void OnActiveClientChanged()
        {
            _clientOperationGeneration++;
            _pendingClientUpdate = null;

            OnPropertyChanged(nameof(GameClientPath));
            RefreshPathFields();
            // The client counts as up to date here only if a game executable exists under the new
            // active root.
            IsUpdateCompleted = HasGameExecutable(ActiveGameRoot);
            ApplySelectedServerUi();

            // With no Essence folder chosen yet there is nothing to check, so it shows the
            // not-installed message and skips the update check.
            if (IsEssenceFolderPending)
            {
                Info = Loc(
                    "Клиент SG Essence не установлен",
                    "The SG Essence client is not installed",
                    "ยังไม่ได้ติดตั้งไคลเอนต์ SG Essence");
                return;
            }

            Info = _startText;
            RequestClientUpdateCheck(false);
        }

        private void StartOrInstall()
        {
            // The PvP client always launches. The Essence client installs instead when its folder
            // is unset or its executable was not found.
            if (IsEssenceActive && (IsEssenceFolderPending || !IsUpdateCompleted))
            {
                BeginEssenceInstall();
            }
            else
            {
                StartGame();
            }
        }

        private void BeginEssenceInstall()
        {
            if (!CanStartOperation() || !IsEssenceActive) return;
            // The folder prompt appears only while no folder is set. If the user cancels it, no
            // update starts.
            if (IsEssenceFolderPending && !ChooseEssenceDirectory()) return;

            StartUpdateTask(UpdateTypes.Full, true);
        }

        private void ChooseEssenceFolder()
        {
            if (!ChooseEssenceDirectory()) return;
            // Reruns the client-switch logic so paths, the installed flag and the update check
            // reflect the newly chosen folder.
            OnActiveClientChanged();
        }

        private bool ChooseEssenceDirectory()
        {
            var suggestion = _essenceSavePath;

            // Loops until a usable folder is prepared, the prompt is cancelled or the window is
            // closing. A prompt that throws ends the loop at once and returns false.
            while (!_isClosingRequested)
            {
                string selected;
                try
                {
                    selected = PromptGameDirectory(
                        string.IsNullOrWhiteSpace(suggestion)
                            ? GetDefaultEssenceDirectory()
                            : suggestion);
                }
                catch (Exception error)
                {
                    ShowGameDirectoryError(suggestion, error);
                    return false;
                }

                // A blank selection is treated as cancel.
                if (string.IsNullOrWhiteSpace(selected)) return false;

                try
                {
                    _essenceSavePath = PrepareEssenceDirectory(selected);
                    SaveEssenceState();
                    OnPropertyChanged(nameof(GameClientPath));
                    RefreshPathFields();
                    return true;
                }
                catch (Exception error)
                {
                    ShowGameDirectoryError(selected, error);
                    // The chosen folder failed preparation, so the next prompt suggests the
                    // default folder instead of repeating the rejected one.
                    suggestion = null;
                }
            }

            return false;
        }

        /// <summary>
        /// Suggests a sibling of the PvP folder, falling back to the user profile. For example,
        /// SavePath "C:\Games\L2\" is trimmed to "C:\Games\L2", whose parent "C:\Games" gets
        /// EssenceDefaultDirectoryName appended. The trim matters: for a path ending in a
        /// separator, GetDirectoryName returns that folder itself instead of its parent.
        /// </summary>
        private string GetDefaultEssenceDirectory()
        {
            try
            {
                var pvpRoot = string.IsNullOrWhiteSpace(SavePath)
                    ? null
                    : Path.GetDirectoryName(Path.GetFullPath(SavePath)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (!string.IsNullOrWhiteSpace(pvpRoot))
                {
                    var candidate = Path.Combine(pvpRoot, EssenceDefaultDirectoryName);
                    if (!IsUnsafeGameDirectory(candidate)) return candidate;
                }
            }
            catch
            {
                // Fall back to the profile folder below.
            }

            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // An empty result is returned when no profile folder is known, which makes the prompt
            // start without a suggestion.
            return string.IsNullOrWhiteSpace(userProfile)
                ? string.Empty
                : Path.Combine(userProfile, EssenceDefaultDirectoryName);
        }

        private string PrepareEssenceDirectory(string directory)
        {
            // Environment variables such as %USERPROFILE% are expanded before the path is made
            // absolute. Any exception here propagates to ChooseEssenceDirectory, which shows it
            // and prompts again.
            var expanded = Environment.ExpandEnvironmentVariables(directory.Trim());
            var safeDirectory = Path.GetFullPath(expanded);
            SafeFileSystem.EnsureNoReparsePoints(safeDirectory);

            // A disallowed choice gets one retry with the default subfolder appended. For example,
            // picking a disallowed root becomes root plus EssenceDefaultDirectoryName, and the
            // method throws only if that is still disallowed.
            if (IsUnsafeGameDirectory(safeDirectory))
            {
                safeDirectory = Path.Combine(safeDirectory, EssenceDefaultDirectoryName);
                if (IsUnsafeGameDirectory(safeDirectory))
                    throw new InvalidDataException("Windows, Program Files and linked folders cannot be used for game files.");
            }

            // Runs before CreateDirectory, so a folder that overlaps the PvP client is never
            // created.
            EnsureSeparateClientFolders(SavePath, safeDirectory);
            Directory.CreateDirectory(safeDirectory);
            // Checked again because the folder now exists, and it may not have existed at the
            // first check.
            SafeFileSystem.EnsureNoReparsePoints(safeDirectory);

            // Write probe: a uniquely named file is created with CreateNew, written with one byte
            // and deleted on close. Failure throws before the folder is accepted.
            var markerPath = Path.Combine(safeDirectory, ".sg-write-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (var marker = new FileStream(
                markerPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                1,
                FileOptions.DeleteOnClose))
            {
                marker.WriteByte(0);
                marker.Flush();
            }

            return safeDirectory;
        }

        private void EnsureSeparateClientFolders(string pvpFolder, string essenceFolder)
        {
            // If either path is blank there is nothing to compare, so the check is skipped.
            if (string.IsNullOrWhiteSpace(pvpFolder) || string.IsNullOrWhiteSpace(essenceFolder)) return;
            var pvp = Path.GetFullPath(pvpFolder);
            var essence = Path.GetFullPath(essenceFolder);
            // Checked in both directions, so the same folder, Essence inside PvP and PvP inside
            // Essence are all rejected.
            if (IsSameOrChildPath(pvp, essence) || IsSameOrChildPath(essence, pvp))
                throw new InvalidDataException(T(
                    "Клиенты PvP и Essence должны находиться в разных папках.",
                    "The PvP and Essence clients must be in different folders.",
                    "ไคลเอนต์ PvP และ Essence ต้องอยู่คนละโฟลเดอร์"));
        }

        private void DownloadAndUnpacking(FileModel[] files, System.Threading.CancellationToken token, string root)
        {
            var errors = new System.Collections.Concurrent.ConcurrentQueue<string>();
            int completed = 0;
            // unchecked keeps a wraparound of the counter from throwing. Timer ticks left over
            // from an earlier run see a different generation and leave the speed text alone.
            var generation = unchecked(++_downloadGeneration);
            System.Threading.Interlocked.Exchange(ref _allBytes, 0L);

            IsDownload = true;
            Dispatcher.Invoke(() =>
            {
                Info = _downloadAndInstallFiles;
                MaxProgressFull = files.Length;
                ProgressFull = 0;
            });

            var speedTimer = new System.Timers.Timer(1000);
            long lastBytes = 0;
            long lastTick = System.Diagnostics.Stopwatch.GetTimestamp();
            // Each tick divides the byte delta by the Stopwatch seconds since the last tick. For
            // example, 5,242,880 bytes over 1.0 s shows "5.00 MiB/s". The 0.001 floor prevents
            // division by zero.
            speedTimer.Elapsed += (sender, args) =>
            {
                var current = System.Threading.Interlocked.Read(ref _allBytes);
                var previous = System.Threading.Interlocked.Exchange(ref lastBytes, current);
                var now = System.Diagnostics.Stopwatch.GetTimestamp();
                var elapsed = Math.Max(0.001,
                    (now - System.Threading.Interlocked.Exchange(ref lastTick, now))
                    / (double)System.Diagnostics.Stopwatch.Frequency);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (generation == _downloadGeneration && IsDownload)
                        DownloadSpeed = string.Format("{0:0.00} MiB/s", (current - previous) / elapsed / 1024 / 1024);
                }));
            };
            speedTimer.Start();

            try
            {
                var threadCount = SettingsThreadCount();
                System.Threading.Tasks.Parallel.ForEach(files, new System.Threading.Tasks.ParallelOptions
                {
                    MaxDegreeOfParallelism = threadCount,
                    CancellationToken = token
                }, file =>
                {
                    // Cancellation escapes and stops the whole loop, while other per-file errors
                    // are only collected, so one bad file does not stop the rest.
                    try
                    {
                        DownloadAndInstallFile(root, file, token);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception error)
                    {
                        errors.Enqueue(file.Name + ": " + error.Message);
                    }

                    // Failed files are counted too, so the overall progress reaches files.Length.
                    var count = System.Threading.Interlocked.Increment(ref completed);
                    Dispatcher.Invoke(() => ProgressFull = count);
                });

                // Cancellation is reported before collected errors. If there are errors, the
                // message gives their count followed by at most five of them.
                token.ThrowIfCancellationRequested();
                if (!errors.IsEmpty)
                {
                    _hasError = true;
                    throw new IOException(T(
                        $"Не удалось обновить файлов: {errors.Count}.",
                        $"Files that could not be updated: {errors.Count}.",
                        $"จำนวนไฟล์ที่อัปเดตไม่สำเร็จ: {errors.Count}") + Environment.NewLine
                        + string.Join(Environment.NewLine, System.Linq.Enumerable.Take(errors, 5)));
                }
            }
            finally
            {
                // The finally block resets the download state and stops the timer whether the run
                // ends by success, error or cancellation.
                IsDownload = false;
                speedTimer.Stop();
                speedTimer.Dispose();
                Dispatcher.Invoke(() => DownloadSpeed = string.Empty);
            }
        }

        private static int SettingsThreadCount()
        {
            // Clamps the setting to 1–12 workers. For example, 0 becomes 1 and 20 becomes 12.
            return Math.Max(1, Math.Min(12, Settings.Default.DownloadThreadCount));
        }

        private void DownloadAndInstallFile(string root, FileModel file, System.Threading.CancellationToken token)
        {
            var archiveDirectory = Path.GetDirectoryName(UpdateUtils.GetFilePath(root, file));
            Directory.CreateDirectory(archiveDirectory);
            // The temporary archive gets a unique name inside the target folder and is created
            // with CreateNew, so a worker never reuses another worker's file.
            var archivePath = Path.Combine(archiveDirectory, ".sg-" + Guid.NewGuid().ToString("N") + ".zip");
            using (new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }

            try
            {
                // Either separator splits the path, and each segment is URL-escaped and joined
                // with "/". For example, "data\a b" with name "x" gives "data/a%20b/x.zip".
                var remoteFile = string.Join("/", Path.Combine(file.SavePath, file.Name + ".zip")
                    .Split('\\', '/')
                    .Select(Uri.EscapeDataString));
                var releasesUrl = AddDownloadCacheBuster(
                    _patchDownloadUrl.TrimEnd('/') + "/" + remoteFile, file);
                var immutableUrl = ResolveImmutableArchiveUrl(_archiveDownloadUrl, file) ?? releasesUrl;
                var originUrl = IsEssencePatchUrl(releasesUrl)
                    ? ToEssenceOriginUrl(releasesUrl)
                    : ReplaceKnownBaseUrl(releasesUrl, OriginPatchReleasesUrl);
                Exception lastError = null;
                // Tries the immutable, releases and origin URLs in that order. Distinct drops
                // duplicates, such as when no immutable URL resolves and it falls back to the
                // releases URL.
                foreach (var candidate in new[] { immutableUrl, releasesUrl, originUrl }.Distinct(StringComparer.Ordinal))
                {
                    var installationStarted = false;
                    try
                    {
                        var lastUiTick = 0L;
                        // The download cap is the file size plus 1% plus 1 MiB. For example, a
                        // size of 100,000,000 gives 102,048,576. Very large sizes skip the sum so
                        // it cannot overflow.
                        var maxPatchBytes = file.Size > long.MaxValue / 2L
                            ? long.MaxValue
                            : file.Size + (file.Size / 100L) + 1048576L;
                        PatchDownloader.Download(
                            candidate,
                            archivePath,
                            maxPatchBytes,
                            token,
                            (received, total, count) =>
                            {
                                System.Threading.Interlocked.Add(ref _allBytes, count);
                                var now = DateTime.UtcNow.Ticks;
                                // Bytes are counted on every chunk, but the UI updates at most
                                // every 3,000,000 ticks, which is 0.3 s.
                                if (now - lastUiTick < 3000000) return;
                                lastUiTick = now;
                                Dispatcher.Invoke(() =>
                                {
                                    var downloadPercent = CalculateBoundedPercentage(received, total, false);
                                    MaxProgressFile = 100;
                                    ProgressFile = downloadPercent;
                                    DownloadInfo = Loc(
                                        $"Загрузка {file.Name} {downloadPercent}%",
                                        $"Downloading {file.Name} {downloadPercent}%",
                                        $"กำลังดาวน์โหลด {file.Name} {downloadPercent}%");
                                });
                            },
                            WaitIfPaused);
                        installationStarted = true;
                        lock (_unpackingLock)
                        {
                            // The lock lets only one worker install at a time, while downloads
                            // continue in parallel.
                            PatchInstaller.Install(archivePath, root, file, token, WaitIfPaused);
                        }
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception error) when (
                        error is System.Net.WebException
                        || error is InvalidDataException
                        || (error is IOException && !installationStarted))
                    {
                        lastError = error;
                    }
                }
                throw new IOException("All patch mirrors failed.", lastError);
            }
            finally
            {
                // The finally block deletes the temporary archive after success, failure and
                // cancellation alike.
                SafeFileSystem.DeleteOwnedFile(archivePath);
            }
        }

        private static string AddDownloadCacheBuster(string url, FileModel file)
        {
            // Appends the escaped file hash as "v", using "&" if the URL already has a query. For
            // example, ".../a.zip" becomes ".../a.zip?v=" plus the hash.
            return url + (url.Contains("?") ? "&" : "?") + "v=" + Uri.EscapeDataString(file.Hash);
        }
    }
}
