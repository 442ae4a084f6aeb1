/*
 * Verifies the selected game folder. It takes the launcher's operation lock and a cross-process
 * mutex on the folder, then loads the patch manifest and passes its full file list to CheckFiles.
 * If nothing is broken it records the folder as current, and otherwise it asks the user whether to
 * re-download the broken files. The manifest, scan, repair and cleanup run on a thread-pool task,
 * and every change to Info, ProgressFull, MaxProgressFull or IsUpdateCompleted is marshalled
 * through Dispatcher.Invoke.
 */
using System;

using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Ink;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using Updater.DataContractModels;
using Updater.UtilsClasses;
using Updater.Models;
using Updater.Localization;
using K4os.Hash.xxHash;


namespace Updater
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Verifies the active client's files and offers to download the broken ones again.
        /// </summary>
        private async void StartCheck()
        {
            // The selected server's folder is the game root.
            string operationRoot = Path.GetFullPath(ActiveGameRoot);
            // The wait is one second; a null result means another operation already holds this
            // folder, so the method shows a busy message and returns without touching any files.
            var operationLock = await TryAcquireOperationRootLockAsync(operationRoot, TimeSpan.FromSeconds(1));
            if (operationLock == null)
            {
                Info = Loc(
                    "Лаунчер уже занят этой версией игры. Дождитесь завершения операции или закройте другое окно.",
                    "The launcher is already operating on this game version. Wait for it to finish or close the other window.",
                    "ตัวเรียกเกมกำลังทำงานกับเวอร์ชันนี้อยู่แล้ว โปรดรอให้เสร็จหรือปิดหน้าต่างอื่น");
                return;
            }

            string patchUrl = GetPatchPath();
            // The token is captured once; cancelling _cts stops the work only at the
            // ThrowIfCancellationRequested checks and inside the calls that receive the token.
            CancellationToken token = _cts.Token;

            try
            {
                // The lock stays held until the awaited task finishes, so it covers the whole scan
                // and repair.
                using (operationLock)
                {
                await Task.Run(() =>
                {
                    try
                    {
                        // The mutex is taken inside the worker delegate and released by the using
                        // at its end, which keeps Acquire and ReleaseMutex on the same thread, as
                        // Mutex ownership requires.
                        using (ClientOperationLock.Acquire(operationRoot))
                        {
                        Dispatcher.Invoke(() =>
                        {
                            ProgressFull = 0;
                            Info = Loc("Проверка целостности файлов...", "Verifying file integrity...", "กำลังตรวจสอบความสมบูรณ์ของไฟล์...");
                        });

                        // The out argument overwrites patchUrl with the address
                        // GetUpdateInfoWithFallback reports, so the download URL below is resolved
                        // from that address rather than the one first requested.
                        var updateInfo = GetUpdateInfoWithFallback(patchUrl, token, out patchUrl);
                        _patchDownloadUrl = ResolvePatchDownloadUrl(patchUrl, updateInfo);
                        _archiveDownloadUrl = ResolveArchiveDownloadUrl(updateInfo);
                        _rootFolderName = updateInfo.Folder.Name;

                        var allFilesInfo = UpdateUtils.GetAllFileInfos(updateInfo.Folder, UpdateTypes.Full, updateInfo.Folder.Name);
                        // An empty file list is treated as a bad manifest; the exception ends in
                        // the general catch below, which shows the error dialog.
                        if (allFilesInfo.Count == 0)
                        {
                            throw new InvalidDataException("The patch manifest is empty.");
                        }

                        foreach (var fileInfo in allFilesInfo)
                        {
                            UpdateUtils.GetFilePath(operationRoot, fileInfo);
                        }

                        token.ThrowIfCancellationRequested();

                        Dispatcher.Invoke(() =>
                        {
                            Info = _checkFiles;
                        });

                        // Only the returned array is used afterwards; its length decides between
                        // the clean path, the repair prompt and the summary message.
                        var brokenFiles = CheckFiles(allFilesInfo, operationRoot, UpdateTypes.Full, token);
                        token.ThrowIfCancellationRequested();

                        if (brokenFiles.Length == 0)
                        {
                            // With nothing broken, cleanup still runs, and its count picks the
                            // message: 0 gives the all-OK text, while for example 3 gives the
                            // success text for three deleted files.
                            int deletedFiles = CleanClientFiles(updateInfo.Folder, operationRoot, token);
                            // The version, resolved patch URL and manifest hash are recorded only
                            // after the scan passed and cleanup finished.
                            LocalPatchState.MarkCurrent(operationRoot, updateInfo.Version, _patchDownloadUrl, updateInfo.ManifestSha256);
                            Dispatcher.Invoke(() =>
                            {
                                Info = deletedFiles == 0 ? Loc("Все файлы в порядке!", "All files are OK!", "ไฟล์ทั้งหมดถูกต้อง") : GetUpdateSuccessText(deletedFiles);
                                MaxProgressFull = 100;
                                ProgressFull = 100;
                                IsUpdateCompleted = true;
                            });
                        }
                        else
                        {
                            // Dispatcher.Invoke is synchronous, so the answer written inside the
                            // UI callback is already set when the next line reads it.
                            bool shouldRepair = false;
                            Dispatcher.Invoke(() =>
                            {
                                string message = T(
                                    $"Найдено {brokenFiles.Length} повреждённых/отсутствующих файлов.\nСкачать их заново?",
                                    $"Found {brokenFiles.Length} corrupted/missing files.\nRe-download them?",
                                    $"พบไฟล์เสียหาย/หายไป {brokenFiles.Length} ไฟล์\nดาวน์โหลดใหม่หรือไม่?");
                                shouldRepair = AskLauncherYesNo(message, T("Проверка", "Verify", "ตรวจสอบ"));
                            });

                            if (shouldRepair)
                            {
                                // The download reports failure through the _hasError field rather
                                // than a return value, and that field is read only after cleanup.
                                DownloadAndUnpacking(brokenFiles, token, operationRoot);
                                token.ThrowIfCancellationRequested();

                                // Cleanup runs whether or not the repair succeeded; only the
                                // current-version record and the completed state depend on
                                // success.
                                int deletedFiles = CleanClientFiles(updateInfo.Folder, operationRoot, token);
                                bool success = !_hasError;
                                if (success)
                                {
                                    LocalPatchState.MarkCurrent(operationRoot, updateInfo.Version, _patchDownloadUrl, updateInfo.ManifestSha256);
                                }
                                Dispatcher.Invoke(() =>
                                {
                                    Info = success ? GetUpdateSuccessText(deletedFiles) : _updateError;
                                    if (success)
                                    {
                                        MaxProgressFull = 100;
                                        ProgressFull = 100;
                                    }
                                    IsUpdateCompleted = success;
                                });
                            }
                            else
                            {
                                // When the user declines, no files are changed and only the count
                                // of problem files is shown.
                                Dispatcher.Invoke(() =>
                                {
                                    Info = Loc(
                                        $"Обнаружено {brokenFiles.Length} проблемных файлов",
                                        $"Found {brokenFiles.Length} problematic files",
                                        $"พบไฟล์ที่มีปัญหา {brokenFiles.Length} ไฟล์");
                                });
                            }
                        }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is reported as a plain status message without an error
                        // dialog.
                        Dispatcher.Invoke(() => { Info = _cancelText; });
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            string message = T(
                                $"Ошибка проверки: {ex.Message}",
                                $"Verify error: {ex.Message}",
                                $"เกิดข้อผิดพลาดในการตรวจสอบ: {ex.Message}");
                            ShowLauncherError(message, T("Проверка", "Verify", "ตรวจสอบ"));
                            Info = _updateError;
                        });
                    }
                }, token);
                }
            }
            finally
            {
                operationLock?.Dispose();
            }
        }
    }
}
