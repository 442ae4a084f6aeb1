/*
 * Runs the launcher's client operations: the window's commands, the update run and its file check,
 * the game start and the hand-over to the self-update helper. UpdateStart works off the UI thread
 * under a per-root lock and pushes each text and progress change back through Dispatcher.Invoke;
 * UpdateEnd then settles the busy, pause and result state from the finished task. The commands and
 * the worker share _cts, _pauseGate and _hasError: cancel signals _cts, the pause gate is waited
 * on before each file and between hash chunks, and _hasError, cleared when a run starts, decides
 * whether the client is marked current.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Updater.DataContractModels;
using Updater.Localization;
using Updater.Models;
using Updater.Properties;
using Updater.UtilsClasses;

namespace Updater
{
    /// <summary>
    /// Commands, the client update and check steps, starting the game, pause and the launcher's
    /// own update.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Per-root gates keyed by full path without a trailing separator, compared
        /// case-insensitively. CancelCommand stays enabled while any gate is held (CurrentCount 0),
        /// even when IsBusy is false.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _operationRootLocks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetLanguage()
        {
            int saved = Settings.Default.Lang;
            // A stored int outside the enum, for example 7 in a hand-edited user.config, falls
            // back to English instead of being cast to an undefined Languages value.
            LangInfo.Lang = Enum.IsDefined(typeof(Languages), saved) ? (Languages)saved : Languages.Eng;
        }

        /// <summary>
        /// Like CanStartOperation, without its maintenance notice, for the commands' CanExecute.
        /// </summary>
        private bool CanRunClientOperation => _isInitialized && !IsBusy && !_isClosingRequested;

        private void CreateCommands()
        {
            ExitCommand = new RelayCommand(_ => ShutdownLauncher(), _ => !_isClosingRequested);
            TrayCommand = new RelayCommand(_ => MinimizeToTray(), _ => !_isClosingRequested);
            OpenFromTrayCommand = new RelayCommand(_ => RestoreFromTray(), _ => !_isClosingRequested);
            // Cancel signals whichever operation currently owns _cts; the null check covers a
            // click before any operation has created one.
            CancelCommand = new RelayCommand(_ => _cts?.Cancel(),
                _ => !_isClosingRequested && (IsBusy || _operationRootLocks.Values.Any(gate => gate.CurrentCount == 0)));
            // Quick runs with the default useHashCache of true, so files the verification cache
            // vouches for are not re-hashed.
            QuickCommand = new RelayCommand(_ => StartUpdateTask(UpdateTypes.Quick), _ => CanRunClientOperation);
            // A full check re-hashes every file rather than trusting the verification cache.
            FullCommand = new RelayCommand(_ => StartUpdateTask(UpdateTypes.Full, false), _ => CanRunClientOperation);
            // _isGameStarting keeps a second click from launching another game process while
            // StartGame is still running.
            StartCommand = new RelayCommand(_ => StartOrInstall(), _ => CanRunClientOperation && !_isGameStarting);
            // Verify calls StartCheck directly rather than StartUpdateTask, and its CanExecute
            // also blocks it while IsEssenceFolderPending is set.
            VerifyCommand = new RelayCommand(_ =>
            {
                if (!CanStartOperation())
                    return;
                // A verify after a cancelled update gets a live token, and one after a failed
                // repair starts without its error.
                if (_cts == null || _cts.IsCancellationRequested)
                {
                    _cts?.Dispose();
                    _cts = new CancellationTokenSource();
                }
                _hasError = false;
                StartCheck();
            }, _ => CanRunClientOperation && !IsEssenceFolderPending);
        }

        /// <summary>
        /// Essence has its own patch URL; PvP takes UpdateConfig.PatchPath when it is an absolute
        /// http(s) URL without user info, else the public patch URL.
        /// </summary>
        private string GetPatchPath()
        {
            if (IsEssenceActive)
                return GetEssencePatchPath();

            string configuredUrl = _updateConfig?.PatchPath?.Trim();
            // A URL with a user:password part, a scheme other than http or https such as ftp, or a
            // relative path falls through to PublicPatchUrl; an accepted URL is returned trimmed.
            if (!string.IsNullOrWhiteSpace(configuredUrl) &&
                Uri.TryCreate(configuredUrl, UriKind.Absolute, out Uri parsedUrl) &&
                (parsedUrl.Scheme == Uri.UriSchemeHttps || parsedUrl.Scheme == Uri.UriSchemeHttp) &&
                string.IsNullOrEmpty(parsedUrl.UserInfo))
                return configuredUrl;

            return PublicPatchUrl;
        }

        private string GetGameExecutablePath(string root)
        {
            return SafeFileSystem.GetChildPath(root, EssenceGameStartPath);
        }

        /// <summary>
        /// The update run, on a worker thread: manifest, folders, file check, download and install
        /// of the broken files, obsolete-file cleanup, then the client is marked current.
        /// </summary>
        private void UpdateStart(UpdateTypes type, string patchUrl, CancellationToken token, bool useHashCache = true)
        {
            // ActiveGameRoot is read once on the UI thread, so every step of this run uses the
            // same root.
            string root = Dispatcher.Invoke(() => ActiveGameRoot);
            // The lock covers the whole run, including cleanup and MarkCurrent, and the using
            // releases it even when a step throws.
            using (ClientOperationLock.Acquire(root))
            {
                // Anything during the run may set _hasError; it then blocks MarkCurrent and
                // selects the error text.
                _hasError = false;
                SetStep(_getUpdateInfo);
                // The out argument overwrites patchUrl with the URL that actually served the
                // manifest, so both download URLs below are derived from that one.
                var updateInfo = GetUpdateInfoWithFallback(patchUrl, token, out patchUrl);
                _patchDownloadUrl = ResolvePatchDownloadUrl(patchUrl, updateInfo);
                _archiveDownloadUrl = ResolveArchiveDownloadUrl(updateInfo);
                _rootFolderName = updateInfo.Folder.Name;
                // Files are always collected in Full mode; the requested type only takes effect
                // later, in CheckFiles.
                var files = UpdateUtils.GetAllFileInfos(updateInfo.Folder, UpdateTypes.Full, updateInfo.Folder.Name);
                token.ThrowIfCancellationRequested();

                SetStep(_createFolders);
                // Folders are created before any file is checked or downloaded, so unpacked files
                // have somewhere to land.
                FolderUtils.CheckOrCreateFolders(updateInfo.Folder, root);

                SetStep(_checkFiles);
                var brokenFiles = CheckFiles(files, root, type, token, useHashCache);
                // The download step runs only when something is broken; an empty array goes
                // straight on to cleanup.
                if (brokenFiles.Length > 0)
                    DownloadAndUnpacking(brokenFiles, token, root);
                // Checked again after the download, so a cancel requested by then stops the run
                // before cleanup and MarkCurrent.
                token.ThrowIfCancellationRequested();

                int deletedFiles = CleanClientFiles(updateInfo.Folder, root, token);
                // MarkCurrent records the version, download URL and manifest hash only for a run
                // with no error; a run with errors still deletes obsolete files and reports.
                if (!_hasError)
                    LocalPatchState.MarkCurrent(root, updateInfo.Version, _patchDownloadUrl, updateInfo.ManifestSha256);
                // The bar is set to 100 of 100 for both outcomes; the text alone tells success
                // from error.
                Dispatcher.Invoke(() =>
                {
                    Info = _hasError ? _updateError : GetUpdateSuccessText(deletedFiles);
                    MaxProgressFull = 100;
                    ProgressFull = 100;
                });
            }
        }

        /// <summary>
        /// Each step shows its text and resets the bar to 0; the maximum stays as it was until a
        /// step sets its own, as CheckFiles does.
        /// </summary>
        private void SetStep(LocString step)
        {
            Dispatcher.Invoke(() =>
            {
                Info = step;
                ProgressFull = 0;
            });
        }

        /// <summary>
        /// A cancel counts whether the task ended Canceled or faulted with an
        /// OperationCanceledException as its base exception, so ThrowIfCancellationRequested inside
        /// the run reads as a cancel, not an error.
        /// </summary>
        private void UpdateEnd(Task task)
        {
            IsBusy = false;
            _isPauseSupported = false;
            IsPaused = false;
            if (task.IsCanceled || task.Exception?.GetBaseException() is OperationCanceledException)
            {
                Info = _cancelText;
                IsUpdateCompleted = false;
            }
            else if (task.IsFaulted)
            {
                IsUpdateCompleted = false;
                Info = _updateError;
                // No error box is shown while the launcher is closing.
                if (!_isClosingRequested)
                    ShowLauncherError(task.Exception.GetBaseException().Message, T("Обновление", "Update", "อัปเดต"));
            }
            else
            {
                // A task that ran to the end counts as a completed update only if no step set
                // _hasError.
                IsUpdateCompleted = !_hasError;
            }

            // The deferred update check resumes at Background priority, after pending UI work, and
            // never once closing has begun.
            if (!_isClosingRequested)
                Dispatcher.BeginInvoke(new Action(ResumeDeferredClientUpdateCheck), DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns the files that UpdateUtils.IsFileBroken rejects. The verification cache is loaded
        /// and saved either way; it vouches for unchanged files only while useHashCache is set.
        /// </summary>
        private FileModel[] CheckFiles(System.Collections.Generic.IList<FileModel> files, string root, UpdateTypes type, CancellationToken token, bool useHashCache = true)
        {
            var cache = FileVerificationCache.Load(root);
            var brokenFiles = new System.Collections.Generic.List<FileModel>();
            Dispatcher.Invoke(() =>
            {
                MaxProgressFull = files.Count;
                ProgressFull = 0;
            });
            // The cache is saved in finally, so results gathered before a cancel or an exception
            // are kept for the next run.
            try
            {
                for (int index = 0; index < files.Count; index++)
                {
                    WaitIfPaused(token);
                    token.ThrowIfCancellationRequested();
                    if (UpdateUtils.IsFileBroken(root, files[index], type, cache, useHashCache, token, WaitIfPaused))
                        brokenFiles.Add(files[index]);
                    // Progress counts checked files, for example 3 of 10 after the third.
                    int done = index + 1;
                    Dispatcher.Invoke(() => ProgressFull = done);
                }
            }
            finally
            {
                cache.Save();
            }

            return brokenFiles.ToArray();
        }

        private int CleanClientFiles(FolderModel folder, string root, CancellationToken token)
        {
            Dispatcher.Invoke(() => Info = _cleanExtraFiles);
            // The returned count of deleted files selects the success text.
            return UpdateUtils.DeleteObsoleteFiles(folder, root, token);
        }

        private LocString GetUpdateSuccessText(int deletedFiles)
        {
            // Zero deletions keep the fixed success text; otherwise the count goes into a new
            // localized string, for example 3 gives "Obsolete files removed: 3".
            if (deletedFiles == 0)
                return _updateSuccess;

            return Loc(
                $"Обновление завершено успешно. Удалено устаревших файлов: {deletedFiles}",
                $"Update completed successfully. Obsolete files removed: {deletedFiles}",
                $"อัปเดตเสร็จสมบูรณ์ ลบไฟล์ที่ไม่จำเป็นแล้ว: {deletedFiles}");
        }

        private void WaitIfPaused(CancellationToken token)
        {
            // Called before each file and handed to the hasher, so a pause takes effect between
            // files and between hash chunks.
            _pauseGate.Wait(token);
        }

        private void UpdatePauseButtonText()
        {
            if (PauseButton != null)
                PauseButton.Content = IsPaused ? T("ПРОДОЛЖИТЬ", "RESUME", "ทำต่อ") : T("ПАУЗА", "PAUSE", "หยุดชั่วคราว");
        }

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while the running step cannot be paused; UpdateEnd clears both flags when a
            // run ends.
            if (_isPauseSupported)
                IsPaused = !IsPaused;
        }

        /// <summary>
        /// Every label is read through T, so this must run again after LangInfo.Lang changes for
        /// the window to show the new language.
        /// </summary>
        private void UpdateUITexts()
        {
            UpdateTrayMenu();
            UpdatePauseButtonText();
            RefreshStartButtonText();
            QuickButton.Content = T("БЫСТРОЕ ОБНОВЛЕНИЕ", "QUICK UPDATE", "อัปเดตด่วน");
            FullCheck.Content = T("ПОЛНАЯ ПРОВЕРКА", "FULL CHECK", "ตรวจสอบทั้งหมด");
            VerifyButton.Content = T("ПРОВЕРИТЬ ФАЙЛЫ", "VERIFY FILES", "ตรวจสอบไฟล์");
            CancelButton.Content = T("ОТМЕНА", "CANCEL", "ยกเลิก");
            FeatureMoreButton.Content = T("ПОДРОБНЕЕ", "LEARN MORE", "ดูเพิ่มเติม");
            NewsTitleText.Text = T("НОВОСТИ", "NEWS", "ข่าว");
            NewsErrorText.Text = T("Новости временно недоступны", "News is temporarily unavailable", "ข่าวไม่พร้อมใช้งานชั่วคราว");
            SettingsTitleText.Text = T("НАСТРОЙКИ", "SETTINGS", "การตั้งค่า");
            LanguageLabelText.Text = T("ЯЗЫК", "LANGUAGE", "ภาษา");
            LauncherPathLabelText.Text = T("ПАПКА ЛАУНЧЕРА", "LAUNCHER PATH", "ตำแหน่งลอนเชอร์");
            InstallPathLabelText.Text = T("ПАПКА ИГРЫ", "GAME FOLDER", "โฟลเดอร์เกม");
            BrowsePathButton.Content = T("ОБЗОР", "BROWSE", "เลือก");
            SaveSettingsButton.Content = T("СОХРАНИТЬ", "SAVE", "บันทึก");
        }

        /// <summary>
        /// Starts system/l2.exe under the active root from its own folder; once the game runs, the
        /// launcher waits in the tray.
        /// </summary>
        private void StartGame()
        {
            // Returns at once if another start is in progress; finally clears the flag whether or
            // not the start worked.
            if (!CanStartOperation() || _isGameStarting)
                return;

            _isGameStarting = true;
            try
            {
                string executable = GetGameExecutablePath(ActiveGameRoot);
                // A missing executable is reported as an error telling the user to update the
                // client, rather than attempting a start.
                if (!File.Exists(executable))
                    throw new FileNotFoundException(T("Файл игры не найден. Обновите клиент.", "The game file was not found. Update the client.", "ไม่พบไฟล์เกม โปรดอัปเดตไคลเอนต์"), executable);

                // UseShellExecute false starts the exe directly; disposing the Process object only
                // frees its handle and leaves the game running.
                using (Process game = Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    WorkingDirectory = Path.GetDirectoryName(executable),
                    UseShellExecute = false
                }))
                {
                    // A null result is treated as a failed start and reported like any other
                    // exception.
                    if (game == null)
                        throw new IOException(T("Игра не запустилась.", "The game did not start.", "เกมไม่เริ่มทำงาน"));
                }

                // The window hides only after a successful start; on failure it stays visible with
                // the error message.
                Hide();
                if (_trayIcon != null)
                    _trayIcon.Visible = true;
            }
            catch (Exception ex)
            {
                ShowLauncherError(T("Не удалось запустить игру:\n", "Could not start the game:\n", "เริ่มเกมไม่สำเร็จ:\n") + ex.Message);
            }
            finally
            {
                _isGameStarting = false;
            }
        }

        /// <summary>
        /// One in-process lock per normalized root; null when it is not free within the timeout.
        /// The returned lock may be disposed more than once.
        /// </summary>
        private async Task<IDisposable> TryAcquireOperationRootLockAsync(string root, TimeSpan timeout)
        {
            // Two spellings of one root, one with a trailing separator and different letter case,
            // map to one key, since the separator is trimmed and the dictionary ignores case.
            string key = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A semaphore is created once per key and never removed, so every later call for that
            // root shares it.
            SemaphoreSlim gate = _operationRootLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            // Null on timeout lets the caller decide what to do instead of waiting indefinitely.
            if (!await gate.WaitAsync(timeout))
                return null;
            return new OperationRootLock(gate);
        }

        private sealed class OperationRootLock : IDisposable
        {
            private SemaphoreSlim _gate;

            public OperationRootLock(SemaphoreSlim gate)
            {
                _gate = gate;
            }

            public void Dispose()
            {
                // Interlocked.Exchange hands the gate to the first Dispose only; a later Dispose
                // finds null and releases nothing, so the count never exceeds 1.
                Interlocked.Exchange(ref _gate, null)?.Release();
            }
        }

        /// <summary>
        /// The launcher runs as one file: the DLLs it needs are embedded in it and loaded from
        /// there; any other name resolves to null.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The resource name is the simple assembly name plus ".dll"; a full name with version,
            // culture and key looks up only its first part.
            using (Stream stream = typeof(MainWindow).Assembly.GetManifestResourceStream(new AssemblyName(args.Name).Name + ".dll"))
            {
                if (stream == null)
                    return null;
                // The array is sized from stream.Length and filled by copying through a
                // MemoryStream that wraps it.
                var bytes = new byte[stream.Length];
                using (var buffer = new MemoryStream(bytes))
                    stream.CopyTo(buffer);
                return Assembly.Load(bytes);
            }
        }

        /// <summary>
        /// Hands over to RaldaRa.SelfUpdater.exe when UpdateConfig offers a newer launcher. Returns
        /// true only when the helper was started and this launcher is shutting down; any failure
        /// is shown and false lets this launcher go on.
        /// </summary>
        private async Task<bool> TryStartLauncherSelfUpdateAsync()
        {
            // With --self-update-failed on the command line, no new attempt is made in this run;
            // the error is shown and the current version carries on.
            if (Environment.GetCommandLineArgs().Contains("--self-update-failed"))
            {
                ShowLauncherError(T("Не удалось обновить лаунчер. Запущена текущая версия.",
                    "The launcher update failed. The current version was started.",
                    "อัปเดตลอนเชอร์ไม่สำเร็จ เปิดเวอร์ชันปัจจุบันแทน"));
                return false;
            }

            // Only a strictly greater UpdaterVersion starts an update; an equal or lower one is
            // ignored.
            if (_updateConfig.UpdaterVersion <= VERSION)
                return false;

            try
            {
                string sha256 = _updateConfig.UpdaterSha256?.Trim();
                // The hash must be exactly 64 hex digits with nothing before or after (\A, \z),
                // since it is placed unquoted on the helper's command line.
                if (sha256 == null || !Regex.IsMatch(sha256, "\\A[0-9a-fA-F]{64}\\z"))
                    throw new InvalidDataException("UpdateConfig.xml has no valid UpdaterSha256.");

                string launcherDirectory = Path.GetDirectoryName(GetCurrentLauncherPath());
                string helper;
                // When no valid helper sits beside the running launcher, the folder saved in
                // install_dir.txt is tried; a null folder or a second failure throws to the outer
                // catch.
                try
                {
                    helper = LauncherSelfUpdateService.EnsureInstalledSelfUpdater(launcherDirectory);
                }
                catch (Exception)
                {
                    helper = LauncherSelfUpdateService.EnsureInstalledSelfUpdater(LauncherSelfUpdateService.GetPersistedInstallDirectory());
                }

                Info = _selfUpdateStr;
                string updaterUrl = _updateUrl;
                int version = _updateConfig.UpdaterVersion;
                // The process id is passed so the helper can wait for this launcher to exit before
                // replacing it.
                int processId;
                using (Process current = Process.GetCurrentProcess())
                    processId = current.Id;
                await Task.Run(() => LauncherSelfUpdateService.StageAndStartUpdate(
                    launcherDirectory, updaterUrl, version, sha256, helper, processId, _lifetimeCts.Token));
                // Shutdown follows only once the helper has started; any throw while staging skips
                // it.
                ShutdownForSelfUpdate();
                return true;
            }
            catch (Exception ex)
            {
                // During shutdown the failure is dropped without a message, so the window is not
                // touched while closing.
                if (_isClosingRequested)
                    return false;
                Info = _initText;
                ShowLauncherError(T("Не удалось обновить лаунчер:\n", "Could not update the launcher:\n", "อัปเดตลอนเชอร์ไม่สำเร็จ:\n") + ex.Message);
                return false;
            }
        }
    }
}
